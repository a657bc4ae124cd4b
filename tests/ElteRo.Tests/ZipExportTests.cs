/*
 * Drives the "Export to ZIP" command through scripted dialogs and checks the archive and the
 * results it returns. Host.Answer queues a handler for a named dialog before Host.Press runs the
 * command, so each test registers its answers first. ExportZip is a shared helper that exports to
 * a fresh file and returns its path.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ElteRo.Tests
{
    public class ZipExportTests
    {
        internal static string ExportZip(Document document)
        {
            // A random name keeps callers from overwriting each other's archives.
            var zipPath = Path.Combine(Host.DataHome, Path.GetRandomFileName() + ".zip");
            Host.Answer("Save ZIP", f => { Host.Type(f, zipPath); Host.Click(f, "Save"); });
            Host.Answer("Level of detail (0-15)", f => { Host.Type(f, "8"); Host.Click(f, "Ok"); });
            Assert.Equal(Result.Succeeded, Host.Press("Export to ZIP", document));
            return zipPath;
        }

        [Fact]
        public void ExportsTheModelToAZip()
        {
            string proposed = null;
            var zipPath = Path.Combine(Host.DataHome, "box.zip");
            // proposed captures the default file name the dialog offers before the test replaces
            // it.
            Host.Answer("Save ZIP", f => { proposed = Path.GetFileName(f.Controls["path"].Text); Host.Type(f, zipPath); Host.Click(f, "Save"); });
            Host.Answer("Level of detail (0-15)", f => { Host.Type(f, "5"); Host.Click(f, "Ok"); });
            Assert.Equal(Result.Succeeded, Host.Press("Export to ZIP", ModelFile.Load(Host.Data("box.json"))));
            Assert.Equal("box.zip", proposed);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Sorting makes the check independent of the order the entries are written in.
                Assert.Equal(new[] { "raw/faces.buf", "raw/meshes.buf", "raw/normals.buf", "raw/uvs0.buf", "raw/vertices.buf", "scene.json" },
                    zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                var scene = JsonUtil.JsonFromStream<JsonScene>(zip.GetEntry("scene.json").Open());
                Assert.Equal("Red paint", scene.materials.Single().name);
                // The model's colour is given in sRGB and stored in linear form.
                Assert.Equal(Util.ConvertSRgbToLinear(new[] { 0.8f, 0.1f, 0.1f }), scene.materials[0].baseColor);
                var node = scene.nodes.Single();
                Assert.Equal("Box : Box 1", node.config);
                Assert.True(node.mesh);
                Assert.Equal("{3D}", scene.views.Single().name);

                // The record layout matches the eleven-value records checked in MeshTests.
                var meshes = Scene.Ints(Bytes(zip, "raw/meshes.buf"));
                // Header, then node id, material, format, face offset and count, vertex offset and count.
                Assert.Equal(new[] { 0, 11, node.id, 0, 0, 0, 2, 0, 6 }, meshes.Take(9));
                // 6 vertices × 3 floats × 4 bytes = 72 bytes; the faces below hold 2 triangles × 3
                // ints × 4 bytes = 24.
                Assert.Equal(6 * 3 * 4, zip.GetEntry("raw/vertices.buf").Length);
                Assert.Equal(2 * 3 * 4, zip.GetEntry("raw/faces.buf").Length);
                var vertices = Scene.Floats(Bytes(zip, "raw/vertices.buf"));
                // The largest coordinate is one foot in metres.
                Assert.Equal(0.3048f, vertices.Max(), 4);
            }
            Assert.Contains("Export type: to ZIP", Host.Log);
        }

        [Fact]
        public void LevelOfDetailThatIsNoNumberCancels()
        {
            // Clicking Save without typing keeps the proposed path.
            Host.Answer("Save ZIP", f => Host.Click(f, "Save"));
            // "fine" does not parse as a number, so the command returns Cancelled rather than
            // Failed.
            Host.Answer("Level of detail (0-15)", f => { Host.Type(f, "fine"); Host.Click(f, "Ok"); });
            Assert.Equal(Result.Cancelled, Host.Press("Export to ZIP", ModelFile.Load(Host.Data("box.json"))));
        }

        [Fact]
        public void ExportStopsOutsideA3DViewAndWhileAnotherRuns()
        {
            Host.Answer("Export failed", f => Host.Click(f, "Close"));
            // plan.json yields Failed with an explanatory dialog, since it is not a 3D view.
            Assert.Equal(Result.Failed, Host.Press("Export to ZIP", ModelFile.Load(Host.Data("plan.json"))));
            Assert.Contains("You must be in 3D view to export the model.", Host.Shown.Last());

            // Holding the lock acts like an export already running.
            Assert.True(CommandLock.Acquire());
            try
            {
                Host.Answer("Export in progress", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to ZIP", ModelFile.Load(Host.Data("box.json"))));
                Assert.StartsWith("Export in progress", Host.Shown.Last());
            }
            finally
            {
                // Releasing in finally keeps a failed assertion from blocking later exports.
                CommandLock.Release();
            }
        }

        /// <summary>
        /// Reads a whole entry into an array for Scene.Ints and Scene.Floats.
        /// </summary>
        static byte[] Bytes(ZipArchive zip, string entry)
        {
            using (var stream = zip.GetEntry(entry).Open())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
