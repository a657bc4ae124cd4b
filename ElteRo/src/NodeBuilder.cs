/*
 * Gathers the geometry and child nodes of one scene node and turns them into a JsonNode tree.
 * Geometry is split by material index, with one MeshBuilder per material. Finish writes every
 * builder to the shared context buffers and decides whether the mesh sits on this node itself or
 * on per-material child items. Node ids come from the context counter, and configs are registered
 * by name in context.NodeConfigs, where builders with the same configName share one entry.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace ElteRo
{
  class NodeBuilder
  {
    private readonly ExportContext context;
    internal readonly string configName;
    private readonly int id;

    private readonly Dictionary<int, MeshBuilder> materialIdxToMeshBuilder = new Dictionary<int, MeshBuilder>();
    private readonly List<JsonNode> childJsonNodes = new List<JsonNode>();

    internal NodeBuilder(ExportContext context, string configName, bool disableCollisions)
    {
      this.context = context;
      this.configName = configName;

      // The id is reserved at construction, so it precedes the ids that Finish reserves for
      // per-material items.
      id = context.NextNodeId();

      // A config is created once per name, and later builders with the same name reuse it.
      if (!context.NodeConfigs.ContainsKey(configName))
      {
        context.NodeConfigs[configName] = new JsonNodeConfig { name = configName };
      }
      // The flag is only ever set here, never cleared, so one request for disableCollisions sticks
      // for every node using this config name.
      if (disableCollisions)
      {
        context.NodeConfigs[configName].disableCollisions = true;
      }
    }

    internal void ProcessPolymesh(Transform transform, UvTransform uvTransform, int materialIdx, PolymeshTopology polymesh)
    {
      // Creates the per-material builder lazily on first use.
      if (!materialIdxToMeshBuilder.TryGetValue(materialIdx, out MeshBuilder meshBuilder))
      {
        meshBuilder = new MeshBuilder();
        materialIdxToMeshBuilder[materialIdx] = meshBuilder;
      }
      meshBuilder.ProcessPolymesh(transform, uvTransform, polymesh);
    }

    internal void ExtractDecal(Transform transform, UvTransform uvTransform, int materialIdx, PolymeshTopology polymesh)
    {
      if (!materialIdxToMeshBuilder.TryGetValue(materialIdx, out MeshBuilder meshBuilder))
      {
        meshBuilder = new MeshBuilder();
        materialIdxToMeshBuilder[materialIdx] = meshBuilder;
      }
      // Decals go to the same builder as regular polymeshes of this material, so both end up in
      // one mesh.
      meshBuilder.ExtractDecal(transform, uvTransform, polymesh);

    }

    internal void AddChildJsonNode(JsonNode childJsonNode)
    {
      childJsonNodes.Add(childJsonNode);
    }

    internal JsonNode Finish()
    {
      // Returns null when neither geometry nor children were added.
      if (materialIdxToMeshBuilder.Count + childJsonNodes.Count == 0)
      {
        return null;
      }

      var multiMeshItemJsonNodes = new List<JsonNode>();

      // If the node uses only one material, then the materialIdxToMeshBuilder has only one entry and we
      // write the mesh data to the same node that the multiMeshItem references
      //
      // if there are multiple, we write the mesh data to separate nodes, and the multiMeshItem nodes reference them

      bool singleMaterial = materialIdxToMeshBuilder.Count == 1;

      foreach (var entry in materialIdxToMeshBuilder)
      {
        int materialIdx = entry.Key;
        var meshBuilder = entry.Value;
        // A single material writes its mesh under the node's own id; otherwise each material gets
        // a fresh id.
        int nodeId = singleMaterial ? id : context.NextNodeId();
        meshBuilder.WriteToBuffers(nodeId, materialIdx, context.Buffers);

        if (!singleMaterial)
        {
          // create a multiMeshItem that contains the mesh data
          var multiMeshItemConfigName = "{" + context.GetMaterialName(materialIdx) + "}" + configName;
          if (!context.NodeConfigs.ContainsKey(multiMeshItemConfigName))
          {
            context.NodeConfigs[multiMeshItemConfigName] = new JsonNodeConfig { name = multiMeshItemConfigName };
          }
          var multiMeshItemJsonNode = new JsonNode
          {
            id = nodeId, // nodeId is a node that contains the mesh data
            config = multiMeshItemConfigName,
            mesh = true,
            multiMeshItem = true
          };
          multiMeshItemJsonNodes.Add(multiMeshItemJsonNode);
        }
      }

      // mesh is false when there are several materials, or none but children are present.
      var jsonNode = new JsonNode
      {
        id = id,
        config = configName,
        mesh = singleMaterial
      };

      // Per-material items come first, followed by the added children.
      var childJsonNodeSeq = multiMeshItemJsonNodes.Concat(childJsonNodes);
      // children is left unset when the sequence is empty.
      if (childJsonNodeSeq.Count() > 0)
      {
        jsonNode.children = childJsonNodeSeq.ToArray(); // appends childJsonNodes
      }

      return jsonNode;
    }

  }
}
