/*
 * Data contract classes that define the JSON scene document: materials, named node configs, a tree
 * of nodes, lights and views, serialized with DataContractJsonSerializer. Members marked
 * EmitDefaultValue = false are left out of the output when they hold their default value. Nodes
 * nest through their children arrays.
 */
using System.Runtime.Serialization;

namespace ElteRo {
    [DataContract]
    class JsonMaterial {
        [DataMember] internal string name;
        /// <summary>
        /// baseColor is omitted when null, while the texture members below are still written, as
        /// null, when unset.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] internal float[] baseColor;
        [DataMember] internal JsonTexture baseColorTexture;
        [DataMember] internal JsonTexture bumpTexture;
        [DataMember] internal float bumpScale;
        [DataMember] internal JsonTexture metallicTexture;
        [DataMember] internal float metallic;
        [DataMember] internal JsonTexture roughnessTexture;
        [DataMember] internal float roughness;
        [DataMember] internal float opacity;
    }

    [DataContract]
    class JsonNodeConfig {
        [DataMember] internal string name;
        /// <summary>
        /// Nullable, so it has three states: null omits the member, and true or false is written
        /// out.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] internal bool? disableCollisions;
    }

    [DataContract]
    class JsonNode {
        [DataMember] internal int id;
        [DataMember] internal string config;
        [DataMember] internal bool mesh;
        /// <summary>
        /// Written only when true, since false is the bool default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] internal bool multiMeshItem;
        [DataMember(EmitDefaultValue = false)] internal JsonNode[] children;
    }

    [DataContract]
    class JsonView {
        [DataMember] internal int id;
        [DataMember] internal string name;
        [DataMember] internal float[] position;
        [DataMember] internal float[] rotation;
    }

    [DataContract]
    class JsonScene {
        /// <summary>
        /// Every serialized scene carries this format string unless the field is overwritten first.
        /// </summary>
        [DataMember] internal string formatVersion = "1.5.0";
        [DataMember(EmitDefaultValue = false)] internal JsonMaterial[] materials;
        [DataMember(EmitDefaultValue = false)] internal JsonNodeConfig[] nodeConfigs;
        [DataMember(EmitDefaultValue = false)] internal JsonNode[] nodes;
        [DataMember(EmitDefaultValue = false)] internal JsonLight[] lights;
        [DataMember(EmitDefaultValue = false)] internal JsonView[] views;
    }
}
