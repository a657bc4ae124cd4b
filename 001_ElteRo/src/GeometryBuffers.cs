/*
 * Streams mesh data into five binary files in temporary storage: one table of per-mesh records,
 * and one file each for vertices, normals, the first UV set and face indices. A caller writes a
 * mesh's record first, while the stream positions still mark where its data will start, then
 * writes its byte arrays, and finally calls Close. Paths lists the files in the order meshes,
 * vertices, normals, uvs0, faces.
 */
using System.IO;

namespace ElteRo
{
    /// <summary>
    /// Writes mesh parts into separate binary buffers. Paths to buffers can be added into JSON scene file saved after export so buffers can be easily read by importer.
    /// </summary>
    class GeometryBuffers
    {
        private readonly BinaryWriter meshesFile;
        private readonly BinaryWriter facesFile;
        private readonly BinaryWriter verticesFile;
        private readonly BinaryWriter normalsFile;
        private readonly BinaryWriter uvs0File;

        private readonly string[] paths;

        public int TriangleCount { get; private set; }

        public GeometryBuffers(Storage storage)
        {
            meshesFile = new BinaryWriter(storage.CreateFile("meshes.buf"));
            verticesFile = new BinaryWriter(storage.CreateFile("vertices.buf"));
            normalsFile = new BinaryWriter(storage.CreateFile("normals.buf"));
            uvs0File = new BinaryWriter(storage.CreateFile("uvs0.buf"));
            facesFile = new BinaryWriter(storage.CreateFile("faces.buf"));

            paths = new string[]
            {
                ((FileStream)meshesFile.BaseStream).Name,
                ((FileStream)verticesFile.BaseStream).Name,
                ((FileStream)normalsFile.BaseStream).Name,
                ((FileStream)uvs0File.BaseStream).Name,
                ((FileStream)facesFile.BaseStream).Name,
            };

            // First mesh is always an empty mesh which stands for unassigned node
            meshesFile.Write(0); // nodeId
            meshesFile.Write(11); // materialIdx
        }

        /// <summary>
        /// Records byte offsets, not element counts, taken from the current position of each data
        /// file, so it must be called before that mesh's bytes are written. The third value is
        /// always 0, and the two -1 values mark absent uvs1 and tangents.
        /// </summary>
        public void WriteMeshProps(int nodeId, int materialIdx, int faceCount, int vertexCount)
        {
            meshesFile.Write(nodeId);
            meshesFile.Write(materialIdx);
            meshesFile.Write(0);
            meshesFile.Write((int)facesFile.BaseStream.Position);
            meshesFile.Write(faceCount);
            meshesFile.Write((int)verticesFile.BaseStream.Position);
            meshesFile.Write(vertexCount);
            meshesFile.Write((int)normalsFile.BaseStream.Position);
            meshesFile.Write((int)uvs0File.BaseStream.Position);
            meshesFile.Write(-1); // uvs1Offset
            meshesFile.Write(-1); // tangentsOffset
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
            // Face data holds 4-byte indices, three per triangle, so 36 bytes add 3 triangles.
            // Integer division drops any partial triangle.
            TriangleCount += count / 4 / 3;
        }

        /// <summary>
        /// Closing each writer also closes its file stream, which flushes the buffered data so the
        /// files are complete.
        /// </summary>
        public void Close()
        {
            meshesFile.Close();
            verticesFile.Close();
            normalsFile.Close();
            uvs0File.Close();
            facesFile.Close();
        }

        public string[] Paths => this.paths;
    }
}
