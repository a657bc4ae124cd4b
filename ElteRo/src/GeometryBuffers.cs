/*
 * Streams triangle mesh geometry into five binary files in Storage: a mesh table plus separate
 * vertex, normal, UV and face data. For each mesh, the caller must call WriteMeshProps before
 * writing that mesh's data, because the table records each data file's current position as the
 * mesh's offset. Close must run before the files are read; Paths then lists the five files in the
 * order they were created.
 */
using System.IO;

namespace ElteRo
{
    internal class GeometryBuffers
    {
        private readonly BinaryWriter meshesFile;
        private readonly BinaryWriter facesFile;
        private readonly BinaryWriter verticesFile;
        private readonly BinaryWriter normalsFile;
        private readonly BinaryWriter uvs0File;
        /// <summary>
        /// File paths taken from the underlying FileStreams, so consumers such as the ZIP export
        /// can read them once the writers are closed.
        /// </summary>
        private readonly string[] paths;

        public int TriangleCount { get; private set; }

        public GeometryBuffers(Storage storage)
        {
            meshesFile = new BinaryWriter(storage.CreateFile("meshes.buf"));
            verticesFile = new BinaryWriter(storage.CreateFile("vertices.buf"));
            normalsFile = new BinaryWriter(storage.CreateFile("normals.buf"));
            uvs0File = new BinaryWriter(storage.CreateFile("uvs0.buf"));
            facesFile = new BinaryWriter(storage.CreateFile("faces.buf"));

            paths = new[] {
                ((FileStream) meshesFile.BaseStream).Name,
                ((FileStream) verticesFile.BaseStream).Name,
                ((FileStream) normalsFile.BaseStream).Name,
                ((FileStream) uvs0File.BaseStream).Name,
                ((FileStream) facesFile.BaseStream).Name,
            };

            // Write header for buf version 0
            meshesFile.Write(0);                                        // Reserved
            // The mesh file opens with two ints ahead of the per-mesh records.
            meshesFile.Write(11);                                       // Supported optional vertex attrs
        }

        /// <summary>
        /// Writes a record of eleven ints. Offsets are the byte positions each data file has
        /// reached so far, so calling this before the mesh's data sets each offset to where that
        /// data begins.
        /// </summary>
        public void WriteMeshProps(int nodeId, int materialIdx, int faceCount, int vertexCount)
        {
            // Marks an attribute this writer never produces: the uvs1 and color offsets are always
            // -1.
            const int noAttrOffset = -1;

            meshesFile.Write(nodeId);
            meshesFile.Write(materialIdx);
            meshesFile.Write(0);                            // vertexFormat: we only write triangles
            meshesFile.Write((int) facesFile.BaseStream.Position);        // faceOffset
            meshesFile.Write(faceCount);                    // faceCount
            meshesFile.Write((int) verticesFile.BaseStream.Position);     // vertexOffset
            meshesFile.Write(vertexCount);                  // vertexCount
            meshesFile.Write((int) normalsFile.BaseStream.Position);      // normalOffset
            meshesFile.Write((int) uvs0File.BaseStream.Position);         // uvs0Offset
            meshesFile.Write(noAttrOffset);                 // uvs1Offset
            meshesFile.Write(noAttrOffset);                 // colorsOffset
        }

        public void WriteVerticesBytes(byte[] data, int index, int count)
        {
            verticesFile.Write(data, index, count);
        }

        public void WriteNormalsBytes(byte[] data, int index, int count)
        {
            normalsFile.Write(data, index, count);
        }

        public void WriteUvs0Bytes(byte[] data, int index, int count)
        {
            uvs0File.Write(data, index, count);
        }

        public void WriteFacesBytes(byte[] data, int index, int count)
        {
            facesFile.Write(data, index, count);
            // Every 12 bytes of face data counts as one triangle: writing 36 bytes adds 3 to
            // TriangleCount.
            TriangleCount += count / 12;
        }

        /// <summary>
        /// Closing flushes buffered data, which must happen before the files in Paths are copied or
        /// uploaded.
        /// </summary>
        public void Close()
        {
            meshesFile.Close();
            verticesFile.Close();
            normalsFile.Close();
            uvs0File.Close();
            facesFile.Close();
        }

        public string[] Paths { get { return paths; } }
    }
}
