using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace ElteRo
{
	// This class holds group hierarchy and allows to traverse it
	class GroupReconstructor
	{
		private class GroupInfo
		{
			internal string name;
			internal int nodeId;
			internal ElementId parentGroupId;
			internal List<GroupInfo> childGroups = new List<GroupInfo>();
			internal List<JsonNode> childJsonNodesElements = new List<JsonNode>();
		}

		// Maps element IDs of groups to their group info
		// It is main storage that is used to build the hierarchy
		private readonly Dictionary<ElementId, GroupInfo> groupIdToGroupInfo;

		internal GroupReconstructor()
		{
			groupIdToGroupInfo = new Dictionary<ElementId, GroupInfo>();
		}

		/// <summary>
		/// A parent can be referenced before it is registered, so an entry is created empty and
		/// filled in later by RegisterGroup.
		/// </summary>
		private GroupInfo GetOrCreateGroupInfo(ElementId groupId)
		{
			if (!groupIdToGroupInfo.TryGetValue(groupId, out GroupInfo groupInfo))
			{
				groupInfo = new GroupInfo();
				groupIdToGroupInfo[groupId] = groupInfo;
			}
			return groupInfo;
		}

		// Called for every group even if the group has not been exported as node but it has been visited
		internal void RegisterGroup(ElementId groupId, string name, ElementId parentGroupId, int nodeId)
		{
			GroupInfo groupInfo = GetOrCreateGroupInfo(groupId);
			groupInfo.name = name;
			groupInfo.nodeId = nodeId;
			groupInfo.parentGroupId = parentGroupId;
			// A group with no parent becomes a root in CreateRootGroupNodes.
			if (parentGroupId != ElementId.InvalidElementId)
			{
				GroupInfo parentGroupInfo = GetOrCreateGroupInfo(parentGroupId);
				parentGroupInfo.childGroups.Add(groupInfo);
			}
		}

		// Called only for group members that can be represented by JSON node (not another group and not member the export is unable to export)
		internal void AddJsonNodeToGroup(ElementId parentGroupId, JsonNode jsonNode)
		{
			GetOrCreateGroupInfo(parentGroupId).childJsonNodesElements.Add(jsonNode);
		}

		private JsonNode CreateGroupNode(GroupInfo groupInfo)
		{
			// A group that was only referenced and never registered has no name, and it is dropped
			// together with all of its members.
			if (string.IsNullOrEmpty(groupInfo.name))
			{
				// E.g. the group has not been visited or registered because it is outside bounding box
				Logger.Error("Not registered group: " + $"{groupInfo.childGroups.Count + groupInfo.childJsonNodesElements.Count} members");
				return null;
			}
			if (groupInfo.childGroups.Count == 0 && groupInfo.childJsonNodesElements.Count == 0)
			{
				Logger.Info("Empty group: " + groupInfo.name);
				return null;
			}
			return new JsonNode
			{
				id = groupInfo.nodeId,
				config = groupInfo.name,
				children = groupInfo.childGroups.Select((childGroupInfo) => CreateGroupNode(childGroupInfo))
										.Where((jsonGroupNode) => jsonGroupNode != null)
										.Union(groupInfo.childJsonNodesElements)
										.ToArray()
			};
		}

		// Creates groups hierarchy root
		internal IEnumerable<JsonNode> CreateRootGroupNodes()
		{
			// ToList takes a snapshot of the roots, which are then built lazily on each
			// enumeration, so every call creates new node objects.
			return groupIdToGroupInfo.Values.Where((groupInfo) => groupInfo.parentGroupId == ElementId.InvalidElementId)
											.ToList()
											.Select((groupData) => CreateGroupNode(groupData))
											.Where((node) => node != null);
		}
	}
}
