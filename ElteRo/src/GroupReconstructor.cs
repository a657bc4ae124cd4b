/*
 * Rebuilds group hierarchy as a JSON node tree. Callers register groups and attach element nodes
 * in any order; a shared dictionary creates an entry the first time any group id is mentioned.
 * CreateRootGroupNodes then walks from groups without a parent and recursively builds child nodes.
 * A group without a registered name, or one with no members, yields no node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ElteRo
{
    class GroupReconstructor
    {
        /// <summary>
        /// Collects one group's data; the entry may be filled in over several calls, as parent,
        /// child or owner.
        /// </summary>
        private class GroupInfo
        {
            internal string name = null;
            internal int nodeId = 0;
            internal ElementId parentGroupId = null;
            internal List<GroupInfo> childGroups = new List<GroupInfo>();
            internal List<JsonNode> childJsonNodesElements = new List<JsonNode>();
        };

        private readonly Dictionary<ElementId, GroupInfo> groupIdToGroupInfo;

        internal GroupReconstructor()
        {
            this.groupIdToGroupInfo = new Dictionary<ElementId, GroupInfo>();
        }

        /// <summary>
        /// Returns the existing entry or adds an empty one, so a child can refer to a parent that
        /// is registered later.
        /// </summary>
        private GroupInfo GetOrCreateGroupInfo(ElementId groupId)
        {
            GroupInfo groupInfo;
            if (!this.groupIdToGroupInfo.TryGetValue(groupId, out groupInfo))
            {
                groupInfo = new GroupInfo();
                this.groupIdToGroupInfo[groupId] = groupInfo;
            }
            return groupInfo;
        }

        internal void RegisterGroup(ElementId groupId, string name, ElementId parentGroupId, int nodeId)
        {
            var groupInfo = GetOrCreateGroupInfo(groupId);
            groupInfo.name = name;
            groupInfo.nodeId = nodeId ;
            groupInfo.parentGroupId = parentGroupId;

            // A group whose parent is InvalidElementId becomes a root and is attached to no other
            // group.
            if (parentGroupId != ElementId.InvalidElementId)
            {
                GetOrCreateGroupInfo(parentGroupId).childGroups.Add(groupInfo);
            }
        }

        internal void AddJsonNodeToGroup(ElementId parentGroupId, JsonNode jsonNode)
        {
            var groupInfo = GetOrCreateGroupInfo(parentGroupId);
            groupInfo.childJsonNodesElements.Add(jsonNode);
        }

        private JsonNode CreateGroupNode(GroupInfo groupInfo)
        {
            // An empty name means the group was only ever referenced as a parent or container and
            // never registered. Its members are logged by count and left out of the tree.
            if (String.IsNullOrEmpty(groupInfo.name))
            {
                Logger.Error("Not registered group: " + $"{groupInfo.childGroups.Count + groupInfo.childJsonNodesElements.Count} members");
                return null;
            }

            if (groupInfo.childGroups.Count == 0 && groupInfo.childJsonNodesElements.Count == 0)
            {
                Logger.Info("Empty group: " + groupInfo.name);
                return null;
            }

            // Child groups come first, then element nodes. Union also drops repeated entries under
            // default equality, and ToArray builds the whole subtree immediately.
            return new JsonNode
            {
                id = groupInfo.nodeId,
                config = groupInfo.name,
                children = groupInfo.childGroups.Select((childGroupInfo) => {
                    return CreateGroupNode(childGroupInfo);
                }).Where((jsonGroupNode) => {
                    return jsonGroupNode != null;
                }).Union(groupInfo.childJsonNodesElements).ToArray(),
        };
        }

        internal IEnumerable<JsonNode> CreateRootGroupNodes()
        {
            // ToList fixes the set of roots at call time; building each root node stays deferred
            // until the result is enumerated.
            return this.groupIdToGroupInfo.Values
                .Where((groupInfo) => groupInfo.parentGroupId == ElementId.InvalidElementId)
                .ToList()
                .Select((groupData) => CreateGroupNode(groupData))
                .Where((node) => node != null);
        }
    }
}
