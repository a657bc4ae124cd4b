/*
 * Generic helpers that turn data contract objects into UTF-8 JSON and back with
 * DataContractJsonSerializer, sharing one settings object. JsonToMemoryStream writes into a new
 * MemoryStream, and JsonFromStream reads an object from any stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace ElteRo {
    class JsonUtil {
        /// <summary>
        /// Default quotas cap the depth and sizes the JSON reader accepts, and input beyond them
        /// fails the read.
        /// </summary>
        private static readonly XmlDictionaryReaderQuotas defaultReaderQuotas = new XmlDictionaryReaderQuotas();
        /// <summary>
        /// Dates round-trip with seven fractional second digits and the K offset specifier.
        /// </summary>
        private static readonly DataContractJsonSerializerSettings serializerSettings = new DataContractJsonSerializerSettings {
            DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK")
        };

        /// <summary>
        /// The returned stream's Position is left at the end of the written JSON, so readers must
        /// seek back to 0 first.
        /// </summary>
        public static MemoryStream JsonToMemoryStream<JsonType>(JsonType json) where JsonType : class {
            var stream = new MemoryStream();
            JsonToStream(stream, json);
            return stream;
        }

        public static void JsonToStream<JsonType>(Stream stream, JsonType json) where JsonType : class {
            XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(
                stream,
                Encoding.UTF8,
                ownsStream: true,
                indent: false);
            var serializer = new DataContractJsonSerializer(typeof(JsonType), serializerSettings);
            serializer.WriteObject(writer, json);
            // The writer is flushed before the stream so buffered JSON reaches it.
            writer.Flush();
            stream.Flush();
        }

        public static JsonType JsonFromStream<JsonType>(Stream stream) where JsonType : class {
            var serializer = new DataContractJsonSerializer(typeof(JsonType), serializerSettings);
            XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                stream,
                Encoding.UTF8,
                defaultReaderQuotas,
                null
            );
            // Yields null, not an exception, if the deserialized object is not a JsonType.
            return serializer.ReadObject(reader) as JsonType;
        }
    }
}
