using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace ElteRo.Tests
{
    /// <summary>
    /// Builds a scene from a model the way every export does (ExportCommand.BuildScene).
    /// </summary>
    sealed class Scene : IDisposable
    {
        readonly Storage storage = new Storage();
        public readonly ExportContext Context;
        public readonly JsonScene Json;

        public Scene(string modelJson, int levelOfDetail = 8, bool includeSun = true)
        {
            var path = Path.Combine(Host.DataHome, Path.GetRandomFileName() + ".json");
            File.WriteAllText(path, modelJson);
            var document = ModelFile.Load(path);
            Context = new ExportToZipCommand().BuildScene(document, (View3D)document.ActiveView, levelOfDetail, includeSun, true, storage);
            Json = Context.GetJsonScene();
        }

        public byte[] Buffer(string name) => File.ReadAllBytes(Context.BufferPaths.Single(p => Path.GetFileName(p) == name));

        public int[] Ints(string name) => Ints(Buffer(name));
        public float[] Floats(string name) => Floats(Buffer(name));

        public static int[] Ints(byte[] bytes) => Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4)).ToArray();
        public static float[] Floats(byte[] bytes) => Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToArray();

        /// <summary>
        /// Mesh records after the 8-byte header: 11 ints each.
        /// </summary>
        public int[][] Meshes => Ints("meshes.buf").Skip(2).Select((v, i) => (v, i)).GroupBy(x => x.i / 11, x => x.v).Select(g => g.ToArray()).ToArray();

        public void Dispose() => storage.Dispose();

        public const string Square = "'points': [[0,0,0],[1,0,0],[1,1,0],[0,1,0]], 'normals': [[0,0,1]], 'distribution': 'OnePerFace', 'facets': [[0,1,2],[0,2,3]]";

        public static string Model(string elements, string extra = "", string view = "{'name': 'v', 'perspective': false}") =>
            "{'view': " + view + ", " + extra + " 'elements': [" + elements + "]}";

        /// <summary>
        /// A material element with an appearance asset made of the given properties.
        /// </summary>
        public static string Material(int id, string name, params string[] properties) =>
            $"{{'id': {id}, 'class': 'Material', 'name': '{name}', 'appearance': {Asset(name, properties)}}}";

        public static string Asset(string name, params string[] properties) => $"{{'name': '{name}', 'properties': [{string.Join(", ", properties)}]}}";

        public static string P(string name, string type, string value, params string[] connected) =>
            $"{{'name': '{name}', 'type': '{type}', 'value': {value}, 'connected': [{string.Join(", ", connected)}]}}";

        public static string Bitmap(string file, params string[] properties) =>
            Asset("UnifiedBitmapSchema", new[] { P("unifiedbitmap_Bitmap", "String", $"'{file}'") }.Concat(properties).ToArray());

        /// <summary>
        /// An element drawing the square with each of the materials.
        /// </summary>
        public static string Drawn(int id, string name, params int[] materials) =>
            $"{{'id': {id}, 'name': '{name}', 'meshes': [{string.Join(", ", materials.Select(m => "{'material': " + m + ", 'uvs': [[0,0],[4,0],[4,4],[0,4]], " + Square + "}"))}]}}";

        /// <summary>
        /// The arrays agree to four decimals.
        /// </summary>
        public static void Near(float[] expected, float[] actual)
        {
            Xunit.Assert.Equal(expected.Length, actual.Length);
            for (var i = 0; i < expected.Length; i++)
            {
                Xunit.Assert.Equal(expected[i], actual[i], 4);
            }
        }

        public JsonMaterial MaterialNamed(string name) => Json.materials.Single(m => m.name == name);

        /// <summary>
        /// The scene's summary window, filled as the exports fill it.
        /// </summary>
        public SummaryWindow Summary()
        {
            var window = new SummaryWindow();
            window.FillFromContext(Context);
            return window;
        }
    }
}
