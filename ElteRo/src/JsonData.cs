/*
 * Data-contract types for the scene JSON: lights with their instances, textures, materials and
 * node configuration. Each [DataMember] field is serialized under its own name.
 */
using System.Runtime.Serialization;

namespace ElteRo
{
    [DataContract]
    internal class JsonLightInstance
    {
        [DataMember]
        internal float[] position;

        [DataMember]
        internal float[] rotation;
    }

    [DataContract]
    internal class JsonLight
    {
        [DataMember]
        internal string name;

        [DataMember]
        internal string type;

        /// <summary>
        /// Nullable, so a light can leave strength, angle and size unset instead of reporting 0.
        /// </summary>
        [DataMember]
        internal float? strength;

        [DataMember]
        internal float[] color;

        [DataMember]
        internal float? angle;

        [DataMember]
        internal string photometricProfile;

        [DataMember]
        internal float? size;

        [DataMember]
        internal JsonLightInstance[] instances;
    }

    [DataContract]
    internal class JsonTexture
    {
        [DataMember]
        internal string id;

        [DataMember]
        internal string name;

        /// <summary>
        /// Stored together with the id and name, so the texture file's extension is known.
        /// </summary>
        [DataMember]
        internal string rawExt;
    }

    [DataContract]
    internal class JsonMaterial
    {
        [DataMember]
        internal string name;

        /// <summary>
        /// With EmitDefaultValue false, a null base color leaves the key out of the JSON instead of
        /// writing null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        internal float[] baseColor;

        [DataMember]
        internal JsonTexture baseColorTexture;

        [DataMember]
        internal JsonTexture bumpTexture;

        /// <summary>
        /// Plain floats are always written, so a value that was never set appears as 0.
        /// </summary>
        [DataMember]
        internal float bumpScale;

        [DataMember]
        internal JsonTexture metallicTexture;

        [DataMember]
        internal float metallic;

        [DataMember]
        internal JsonTexture roughnessTexture;

        [DataMember]
        internal float roughness;

        [DataMember]
        internal float opacity;
    }

    [DataContract]
    internal class JsonNodeConfig
    {
        [DataMember]
        internal string name;

        /// <summary>
        /// Left out of the JSON while null; only an explicit true or false is written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        internal bool? disableCollisions;
    }
}
