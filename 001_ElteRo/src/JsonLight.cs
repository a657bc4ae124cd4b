/*
 * Describes one light type and all its placed instances for the JSON scene. Position and rotation
 * are stored per instance, while the nullable fields may stay null.
 */
using System.Runtime.Serialization;

namespace ElteRo
{
	[DataContract]
	class JsonLightInstance
	{
		[DataMember]
		internal float[] position;
		[DataMember]
		internal float[] rotation;
	}

	[DataContract]
	class JsonLight
	{
		[DataMember]
		internal string name;
		[DataMember]
		internal string type;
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
}
