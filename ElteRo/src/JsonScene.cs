/*
 * Defines data-contract shapes for a scene document and helpers that turn any such contract into
 * UTF-8 JSON and back through DataContractJsonSerializer. Nodes nest through their children
 * arrays, and the scene holds arrays of materials, node configs, nodes, lights and views.
 * JsonToMemoryStream wraps JsonToStream and rewinds the result for readers, while JsonFromStream
 * reads one object back.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace ElteRo {
	[DataContract]
	class JsonNode {
		[DataMember]
		internal int id;
		[DataMember]
		internal string config;
		[DataMember]
		internal bool mesh;
		/// <summary>
		/// With EmitDefaultValue off, multiMeshItem is left out when false and children when null,
		/// so leaf nodes carry no empty members.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		internal bool multiMeshItem;
		[DataMember(EmitDefaultValue = false)]
		internal JsonNode[] children;
	}

	[DataContract]
	class JsonView {
		[DataMember]
		internal int id;
		[DataMember]
		internal string name;
		[DataMember]
		internal float[] position;
		[DataMember]
		internal float[] rotation;
	}

	[DataContract]
	class JsonScene {
		/// <summary>
		/// The initializer sets the version on scenes built in code, and since EmitDefaultValue is
		/// left on it is always written out.
		/// </summary>
		[DataMember]
		internal string formatVersion = "1.5.0";
		[DataMember(EmitDefaultValue = false)]
		internal JsonMaterial[] materials;
		[DataMember(EmitDefaultValue = false)]
		internal JsonNodeConfig[] nodeConfigs;
		[DataMember(EmitDefaultValue = false)]
		internal JsonNode[] nodes;
		[DataMember(EmitDefaultValue = false)]
		internal JsonLight[] lights;
		[DataMember(EmitDefaultValue = false)]
		internal JsonView[] views;
	}

	class JsonUtil {
		/// <summary>
		/// Default quotas are used for every read, so the reader's default size limits apply to
		/// incoming JSON.
		/// </summary>
		static readonly XmlDictionaryReaderQuotas defaultReaderQuotas = new XmlDictionaryReaderQuotas();
		/// <summary>
		/// DateTime members round-trip as ISO-like text with seven fractional second digits plus
		/// the K offset.
		/// </summary>
		static readonly DataContractJsonSerializerSettings serializerSettings = new DataContractJsonSerializerSettings {
			DateTimeFormat = new DateTimeFormat("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK")
		};

		public static MemoryStream JsonToMemoryStream<JsonType>(JsonType json) where JsonType : class {
			var stream = new MemoryStream();
			JsonToStream(stream, json);
			// Rewound so that readers such as the ZIP entry copy start at the beginning.
			stream.Position = 0;
			return stream;
		}

		public static void JsonToStream<JsonType>(Stream stream, JsonType json) where JsonType : class {
			// ownsStream is true, but the writer is only flushed here and never disposed, so the
			// caller's stream stays open.
			var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, ownsStream: true, indent: false);

			var jsonSerializer = new DataContractJsonSerializer(typeof(JsonType), serializerSettings);
			jsonSerializer.WriteObject(writer, json);
			writer.Flush();
			stream.Flush();
		}

		public static JsonType JsonFromStream<JsonType>(Stream stream) where JsonType : class {
			var jsonSerializer = new DataContractJsonSerializer(typeof(JsonType), serializerSettings);
			var jsonReader = JsonReaderWriterFactory.CreateJsonReader(stream, Encoding.UTF8, defaultReaderQuotas, onClose: null);
			// The as cast yields null rather than throwing when the deserialized object is not a
			// JsonType.
			return jsonSerializer.ReadObject(jsonReader) as JsonType;
		}
	}
}
