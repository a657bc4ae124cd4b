/*
 * Builds scenes from small JSON models and checks the exported mesh records, face indices, vertex
 * positions and node tree. Each test passes a model string to Scene, then reads the result back
 * through Meshes, the raw buffers (Ints, Floats, Buffer) and Json.
 */
using System.Linq;
using Xunit;

namespace ElteRo.Tests
{
    public class MeshTests
    {
        const string Mat = "{'id': 50, 'class': 'Material', 'name': 'm1'}, {'id': 51, 'class': 'Material', 'name': 'm2'}";

        [Fact]
        public void MeshesOfOneMaterialShareARecordWithOffsetIndices()
        {
            // Element a has two squares of material 50 and b has one, so a gets one record with
            // four triangles and eight vertices, and b gets a second record.
            var model = Scene.Model(Mat + ", {'id': 1, 'name': 'a', 'meshes': [{'material': 50, " + Scene.Square + "}, {'material': 50, " + Scene.Square + "}]}"
                + ", {'id': 2, 'name': 'b', 'meshes': [{'material': 50, " + Scene.Square + "}]}");
            using (var scene = new Scene(model))
            {
                var meshes = scene.Meshes;
                Assert.Equal(2, meshes.Length);
                // node, material, format, face offset, face count, vertex offset, vertex count, normal and uv offsets, -1, -1
                Assert.Equal(new[] { 0, 0, 0, 0, 4, 0, 8, 0, 0, -1, -1 }, meshes[0]);
                // The offsets are in bytes, worked from the first record: 4 triangles × 3 ints × 4
                // bytes = 48, 8 vertices × 3 floats × 4 bytes = 96, and 8 normals × 2 bytes = 16.
                Assert.Equal(new[] { 1, 0, 0, 48, 2, 96, 4, 16, 0, -1, -1 }, meshes[1]);
                // The second square of element a is shifted by 4 to follow the first square's
                // vertices, while b's record starts again from 0.
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7, 0, 1, 2, 0, 2, 3 }, scene.Ints("faces.buf"));
                Assert.Equal(6, scene.Context.buffers.TriangleCount);
                // Nodes are numbered 0 and 1 in output order, not by the element ids 1 and 2.
                Assert.Equal(new[] { 0, 1 }, scene.Json.nodes.Select(n => n.id));
            }
        }

        [Fact]
        public void AReflectingInstanceReversesTheWinding()
        {
            // basisX of [-1,0,0] mirrors x, so the transform reflects and the faces must flip to
            // keep facing outward.
            var model = Scene.Model("{'id': 9, 'class': 'ElementType', 'name': 't'}, {'id': 1, 'name': 'a', 'instances': [{'symbolId': 9, 'transform': {'basisX': [-1,0,0], 'origin': [10,0,0]}, 'meshes': [{" + Scene.Square + "}]}]}");
            using (var scene = new Scene(model))
            {
                // Points 0, 2, 1 become vertices 0, 1, 2 in the order they are written.
                Assert.Equal(new[] { 0, 1, 2, 0, 3, 1 }, scene.Ints("faces.buf"));
                // Index 3 is the x of the second written vertex, which is expected to be mirrored
                // to -1, moved by the origin to 9, and scaled by 0.3048 from feet to metres.
                var x = scene.Floats("vertices.buf")[3];
                Assert.Equal((10 - 1) * 0.3048f, x, 4);
            }
        }

        [Fact]
        public void NormalsAreStoredAsTwoAngles()
        {
            var model = Scene.Model("{'id': 1, 'name': 'a', 'meshes': [{'points': [[0,0,0],[1,0,0],[0,1,0]], 'normals': [[0,0,1],[1,0,0],[0,1,0]], 'distribution': 'AtEachPoint', 'facets': [[0,1,2]]}]}");
            using (var scene = new Scene(model))
            {
                // Each normal takes two signed bytes, so three normals fill six bytes: +Z gives
                // 127,0, +X gives 0,0 and +Y gives 0,64.
                Assert.Equal(new sbyte[] { 127, 0, 0, 0, 0, 64 }, scene.Buffer("normals.buf").Select(b => (sbyte)b));
            }
        }

        [Fact]
        public void AnElementWithSeveralMaterialsIsSplitIntoMultiMeshItems()
        {
            var model = Scene.Model(Mat + ", {'id': 1, 'name': 'a', 'meshes': [{'material': 50, " + Scene.Square + "}, {'material': 51, " + Scene.Square + "}]}");
            using (var scene = new Scene(model))
            {
                var node = scene.Json.nodes.Single();
                // The parent carries no mesh itself; its geometry moves to one child per material,
                // each tagged with the material name.
                Assert.False(node.mesh);
                Assert.Equal(new[] { "{m1}Element : a", "{m2}Element : a" }, node.children.Select(c => c.config));
                Assert.All(node.children, c => Assert.True(c.multiMeshItem && c.mesh));
                Assert.Equal(node.children.Select(c => c.id), scene.Meshes.Select(m => m[0]));
                // The material column holds the index in the material list, not the ids 50 and 51.
                Assert.Equal(new[] { 0, 1 }, scene.Meshes.Select(m => m[1]));
            }
        }
    }
}
