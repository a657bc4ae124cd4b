/*
 * Names a texture in the JSON scene along with its raw file extension.
 */
using System.Runtime.Serialization;

namespace ElteRo
{
	[DataContract]
	class JsonTexture
	{
		[DataMember]
		internal string id;
		[DataMember]
		internal string name;
		[DataMember]
		internal string rawExt;
	}
}
