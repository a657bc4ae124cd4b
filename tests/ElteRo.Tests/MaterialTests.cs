using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static ElteRo.Tests.Scene;

namespace ElteRo.Tests
{
    public class MaterialTests
    {
        static float Linear(float sRgb) => Util.ConvertSRgbToLinear(sRgb);

        [Fact]
        public void SchemaComesFromBaseSchemaThenUIDefinitionThenAssetName()
        {
            var model = Model(string.Join(", ",
                Material(1, "a", P("BaseSchema", "String", "'MirrorSchema'"), P("UIDefinition", "String", "'x/Generic/y'")),
                Material(2, "b", P("UIDefinition", "String", "'Assets\\\\Mirror\\\\MirrorUI.xml'")),
                $"{{'id': 3, 'class': 'Material', 'name': 'c', 'appearance': {Asset("MirrorSchema", P("x", "Double", "1"))}}}",
                Material(4, "d", P("UIDefinition", "String", "'x/Unheard/y'")),
                Drawn(10, "e", 1, 2, 3, 4)));
            using (var scene = new Scene(model))
            {
                Assert.Equal(new[] { 1f, 1f, 1f, 0f }, new[] { "a", "b", "c", "d" }.Select(n => scene.MaterialNamed(n).metallic));
                Assert.Equal(new[] { 1f, 1f, 1f }, scene.MaterialNamed("d").baseColor);
            }
        }

        [Fact]
        public void AnEmptyAssetIsReplacedByTheApplicationAssetOfTheSameName()
        {
            var model = Model($"{{'id': 1, 'class': 'Material', 'name': 'Plaster', 'appearance': {Asset("WallPaint App")}}}, " + Drawn(10, "e", 1),
                "'appearanceAssets': [" + Asset("WallPaint App", P("BaseSchema", "String", "'WallPaintSchema'"), P("wallpaint_color", "DoubleArray4d", "[0.9, 0.8, 0.7, 1]"), P("wallpaint_finish", "Integer", "2")) + "],");
            using (var scene = new Scene(model))
            {
                var plaster = scene.MaterialNamed("Plaster");
                Near(new[] { Linear(0.9f), Linear(0.8f), Linear(0.7f) }, plaster.baseColor);
                Assert.Equal(0.9f, plaster.roughness);
            }
        }

        [Fact]
        public void SchemaBranchesGiveLinearColoursOpacityRoughnessAndBump()
        {
            var model = Model(string.Join(", ",
                Material(1, "generic", P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse", "DoubleArray4d", "[0.5, 0.5, 0.5, 1]"),
                    P("generic_glossiness", "Double", "0.5"), P("generic_reflectivity_at_0deg", "Double", "0.8"), P("generic_transparency", "Double", "0.25"),
                    P("generic_bump_amount", "Double", "0.5"), P("generic_is_metal", "Boolean", "true")),
                Material(2, "solid glass", P("BaseSchema", "String", "'SolidGlassSchema'"), P("solidglass_transmittance", "Integer", "6"),
                    P("solidglass_transmittance_custom_color", "DoubleArray4d", "[1, 0.5, 1, 1]"), P("solidglass_reflectance", "Double", "0.3"), P("solidglass_glossiness", "Double", "0.1")),
                Material(3, "glazing", P("BaseSchema", "String", "'GlazingSchema'"), P("glazing_transmittance_color", "Integer", "0"), P("glazing_reflectance", "Double", "0.2"), P("glazing_no_levels", "Integer", "3")),
                Material(4, "prism", P("BaseSchema", "String", "'PrismTransparentSchema'"), P("transparent_ior", "Double", "1.5"), P("surface_roughness", "Double", "0.3")),
                Material(5, "metal", P("BaseSchema", "String", "'MetalSchema'"), P("metal_type", "Integer", "1"), P("metal_color", "DoubleArray4d", "[0.5, 0.5, 0.5, 1]"), P("metal_pattern_height", "Double", "1")),
                Drawn(10, "e", 1, 2, 3, 4, 5)));
            using (var scene = new Scene(model))
            {
                var generic = scene.MaterialNamed("generic");
                Near(new[] { Linear(0.5f), Linear(0.5f), Linear(0.5f) }, generic.baseColor);
                Assert.Equal(0.6f, generic.roughness, 5);
                Assert.Equal(0.75f, generic.opacity);
                Assert.Equal(0.003f, generic.bumpScale, 6);
                Assert.Equal(1f, generic.metallic);

                var solidGlass = scene.MaterialNamed("solid glass");
                Assert.Equal(0.3f, solidGlass.opacity, 5);
                Assert.Equal(0.1f, solidGlass.roughness, 5);
                Near(new[] { 1f, Linear(0.5f), 1f }, solidGlass.baseColor);

                var glazing = scene.MaterialNamed("glazing");
                Assert.Equal(0.2f, glazing.opacity, 5);
                var iron = Util.ConvertSRgbIntToLinear(218, 227, 224);
                var lift = 1 - (float)Math.Exp(-1);
                Near(iron.Select(x => x + (1 - x) * lift).ToArray(), glazing.baseColor);

                Assert.Equal(0.04f, scene.MaterialNamed("prism").opacity, 5);
                Assert.Equal(0.3f, scene.MaterialNamed("prism").roughness, 5);

                var metal = scene.MaterialNamed("metal");
                Assert.Equal(0.8f, metal.metallic);
                Assert.Equal(0.99f, metal.roughness);
                Assert.Equal(0.03f, metal.bumpScale, 5);
                Near(new[] { Linear(0.5f), Linear(0.5f), Linear(0.5f) }, metal.baseColor);
            }
        }

        [Fact]
        public void TintMultipliesTheColourAsStoredInSRgb()
        {
            var tint = new[] { P("common_Tint_toggle", "Boolean", "true"), P("common_Tint_color", "DoubleArray4d", "[0.5, 0.25, 1, 1]") };
            var model = Model(string.Join(", ",
                Material(1, "flat", new[] { P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse", "DoubleArray4d", "[1, 1, 1, 1]") }.Concat(tint).ToArray()),
                Material(2, "textured", new[] { P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse", "DoubleArray4d", "[1, 1, 1, 1]", Bitmap("bricks.png")),
                    P("generic_diffuse_image_fade", "Double", "1") }.Concat(tint).ToArray()),
                Drawn(10, "e", 1, 2)));
            using (var scene = new Scene(model))
            {
                Near(new[] { Linear(0.5f), Linear(0.25f), 1f }, scene.MaterialNamed("flat").baseColor);
                var texture = scene.Context.GetTextures().Single();
                Assert.StartsWith("bricks_tint_", texture.RawFileName);
                using (var image = new Bitmap(texture.Path))
                {
                    var pixel = image.GetPixel(0, 0);
                    Assert.Equal(new[] { 90, 15, 40 }, new int[] { pixel.R, pixel.G, pixel.B });
                }
            }
        }

        [Fact]
        public void TexturesAreFoundByPathOrThroughRevitIniAndLandInTheZip()
        {
            var model = Model(string.Join(", ",
                Material(1, "absolute", P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse", "DoubleArray4d", "[1, 1, 1, 1]", Bitmap(Host.Data("textures/checker.png").Replace("\\", "/") + "|extra")),
                    P("generic_diffuse_image_fade", "Double", "1")),
                Material(2, "unknown schema", P("pattern", "Reference", "null", Bitmap("bricks.png"))),
                Drawn(10, "e", 1, 2)));
            var path = Path.Combine(Host.DataHome, "textured.json");
            File.WriteAllText(path, model);
            var zipPath = ZipExportTests.ExportZip(Autodesk.Revit.DB.ModelFile.Load(path));
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                Assert.Equal(new[] { "raw/textures/bricks.png", "raw/textures/checker.png" },
                    zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("raw/textures/")).OrderBy(n => n));
                var scene = JsonUtil.JsonFromStream<JsonScene>(zip.GetEntry("scene.json").Open());
                Assert.Equal("checker", scene.materials[0].baseColorTexture.name);
                Assert.Equal("png", scene.materials[1].baseColorTexture.rawExt);
            }
        }

        [Fact]
        public void BrightnessInvertAndFadeWriteNewImages()
        {
            var model = Model(string.Join(", ",
                Material(1, "adjusted", P("pattern", "Reference", "null", Bitmap("bricks.png", P("unifiedbitmap_RGBAmount", "Double", "0.5"), P("unifiedbitmap_Invert", "Boolean", "true")))),
                Material(2, "faded", P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse", "DoubleArray4d", "[0, 0, 0, 1]", Bitmap("bricks.png")),
                    P("generic_diffuse_image_fade", "Double", "0.5")),
                Drawn(10, "e", 1, 2)));
            using (var scene = new Scene(model))
            {
                int[] FirstPixel(string name)
                {
                    var texture = scene.Context.GetTextures().Single(t => t.RawFileName == name);
                    using (var image = new Bitmap(texture.Path))
                    {
                        var pixel = image.GetPixel(0, 0);
                        return new int[] { pixel.R, pixel.G, pixel.B };
                    }
                }
                Assert.Equal(new[] { 165, 225, 235 }, FirstPixel("bricks_brightness_0.50_invert.png"));
                Assert.Equal(new[] { 90, 30, 20 }, FirstPixel("bricks_fade_0.50_0.00_0.00_0.00.png"));
            }
        }

        [Fact]
        public void RealWorldScaleOffsetAndAnglePlaceTheUvs()
        {
            var model = Model(string.Join(", ",
                Material(1, "placed", P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse_image_fade", "Double", "1"),
                    P("generic_diffuse", "DoubleArray4d", "[1, 1, 1, 1]", Bitmap("checker.png",
                        "{'name': 'texture_RealWorldScaleX', 'type': 'Distance', 'value': 0.6096, 'unit': 'DUT_METERS'}",
                        "{'name': 'texture_RealWorldScaleY', 'type': 'Distance', 'value': 2}",
                        "{'name': 'texture_RealWorldOffsetX', 'type': 'Distance', 'value': 12, 'unit': 'DUT_DECIMAL_INCHES'}",
                        P("unifiedbitmap_UScale", "Double", "100"), P("texture_WAngle", "Double", "90")))),
                Drawn(10, "e", 1)));
            using (var scene = new Scene(model))
            {
                Near(new[] { 0f, -0.5f, 0f, 1.5f, -2f, 1.5f, -2f, -0.5f }, scene.Floats("uvs0.buf"));
            }
        }

        [Fact]
        public void MissingAndUnknownTexturesAreWarningsTheSummaryLists()
        {
            var model = Model(string.Join(", ",
                Material(1, "missing", P("BaseSchema", "String", "'GenericSchema'"), P("generic_diffuse_image_fade", "Double", "1"),
                    P("generic_diffuse", "DoubleArray4d", "[0.5, 0.5, 0.5, 1]", Bitmap("nowhere.png"), Bitmap("poster.gif"))),
                Drawn(10, "e", 1)));
            using (var scene = new Scene(model))
            using (var window = scene.Summary())
            {
                Assert.Empty(scene.Context.GetTextures());
                Near(new[] { Linear(0.5f), Linear(0.5f), Linear(0.5f) }, scene.MaterialNamed("missing").baseColor);
                Assert.Contains("Scene converted with warnings (2)", Host.TextOf(window));
                var tree = window.Controls.OfType<TreeView>().Single();
                Assert.Equal(new[] { "Texture not found: nowhere.png", "Unrecognized texture extension: poster.gif", "Statistics" },
                    tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Contains("Materials (1)", tree.Nodes[2].Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }
    }
}
