/*
 * Builds small models as single-quoted JSON through Scene's static helpers, exports each one with
 * a Scene and checks the scene JSON and buffers that result. LightTests cover fixtures becoming
 * point, spot and photometric lights; SunAndCameraTests cover the sun's rotation and cameras;
 * ModelStructureTests cover the node tree of groups, instances and links, and a decal quad. Model
 * lengths are in feet, and expected positions are multiplied by 0.3048 to give metres.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static ElteRo.Tests.Scene;

namespace ElteRo.Tests
{
    public class LightTests
    {
        /// <summary>
        /// Builds a family instance of the given type with one light placed 0.5 feet below the
        /// instance origin, so an origin of [2, 2, 8] puts the light at [2, 2, 7.5] feet.
        /// </summary>
        static string Fixture(int id, string name, int type, string asset, string origin) =>
            $"{{'id': {id}, 'class': 'FamilyInstance', 'name': '{name}', 'typeId': {type}, 'instances': [{{'symbolId': {type}, 'transform': {{'origin': {origin}}}, " +
            $"'lights': [{{'asset': {asset}, 'transform': {{'origin': [0, 0, -0.5]}}}}]}}]}}";

        /// <summary>
        /// Lights are named by this family name and the instance name, as in 'Pendant : Lamp 1'.
        /// </summary>
        static string Type(int id, string family) => $"{{'id': {id}, 'class': 'ElementType', 'name': 't{id}', 'familyName': '{family}'}}";

        /// <summary>
        /// The profile text as the asset holds it: its bytes two to a UTF-16 character.
        /// </summary>
        static string Packed(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return "'" + string.Concat(Enumerable.Range(0, bytes.Length / 2).Select(i => $"\\u{bytes[2 * i] | bytes[2 * i + 1] << 8:x4}")) + "'";
        }

        [Fact]
        public void PointAndSpotLightsTakeColourStrengthAndAngleAndEveryFixtureIsPlaced()
        {
            var point = Asset("p", P("lightTemperature", "Float", "3000"), P("filterColor", "DoubleArray3d", "[1, 0.5, 0.25]"),
                P("intensityUnits", "Enum", "1"), P("intensityValue", "Float", "800"), P("lightLossFactor", "Float", "0.9"));
            var spot = Asset("s", P("hotSpot", "Float", "0.5"), P("fallOff", "Float", "0.7"), P("intensityUnits", "Enum", "3"),
                P("intensityValue", "Float", "100"), P("electricalEfficiency", "Float", "10"), P("lightLossFactor", "Float", "1"));
            // Lamp 1 and Lamp 2 share type 12 and the same asset, so they become one light, named
            // after Lamp 1, with two instances.
            var model = Model(string.Join(", ", Type(12, "Pendant"), Type(13, "Spot"),
                Fixture(52, "Lamp 1", 12, point, "[2, 2, 8]"), Fixture(53, "Lamp 2", 12, point, "[6, 2, 8]"), Fixture(54, "Spot 1", 13, spot, "[1, 1, 9]")));
            using (var scene = new Scene(model, includeSun: false))
            {
                var lamp = scene.Json.lights.Single(l => l.name == "Pendant : Lamp 1");
                Assert.Equal("point", lamp.type);
                var warm = Util.LightTemperatureToColor(3000);
                // The colour is the 3000 K colour scaled channel by channel by the filter [1, 0.5,
                // 0.25].
                Assert.Equal(new[] { warm[0], warm[1] * 0.5f, warm[2] * 0.25f }, lamp.color);
                Assert.Equal(2.88f, lamp.strength.Value, 4);
                Assert.Equal(0.01f, lamp.size);
                // The position is the instance origin plus the light offset: 7.5 feet is 2.286 m.
                Assert.Equal(new[] { 2 * 0.3048f, 0.6096f, 7.5f * 0.3048f }, lamp.instances[0].position);
                Assert.Equal(6 * 0.3048f, lamp.instances[1].position[0], 4);
                Assert.Equal(new[] { 0f, -90f, -90f }, lamp.instances[0].rotation);

                var spotLight = scene.Json.lights.Single(l => l.name == "Spot : Spot 1");
                Assert.Equal("spot", spotLight.type);
                Assert.Equal(34f, spotLight.angle);
                Assert.Equal(448f, spotLight.strength);
                // Only the point light has a size. The spot has neither a temperature nor a
                // filter, so its colour is white.
                Assert.Null(spotLight.size);
                Assert.Equal(new[] { 1f, 1f, 1f }, spotLight.color);
            }
        }

        [Fact]
        public void EachPhotometricProfileIsWrittenOnce()
        {
            const string profile = "IESNA:LM-63-2002\nTILT=NONE\n1 1000 1 3 1 1 2 0 0 0\n";
            const string other = "IESNA:LM-63-2002\nTILT=NONE\n1 2000 1 3 1 1 2 0 0 0\n";
            string Photometric(string text) => Asset("ies", P("lightProfileCacheData", "String", Packed(text)), P("lightProfileFileName", "String", "'Down Light.IES'"),
                P("hotSpot", "Float", "0.5"), P("intensityUnits", "Enum", "0"));
            // Fixtures a and b share type 14 and merge into one light. Fixture c has the same
            // profile under type 15, and d a different one under type 16, which gives three lights
            // but only two files.
            var model = Model(string.Join(", ", Type(14, "Downlight"), Type(15, "Copy"), Type(16, "Brighter"),
                Fixture(55, "a", 14, Photometric(profile), "[3, 3, 9]"), Fixture(56, "b", 14, Photometric(profile), "[5, 3, 9]"),
                Fixture(57, "c", 15, Photometric(profile), "[5, 3, 9]"), Fixture(58, "d", 16, Photometric(other), "[5, 3, 9]")));
            using (var scene = new Scene(model, includeSun: false))
            {
                // 'Down Light.IES' is written with an underscore and a lower-case extension. The
                // same text reuses that file name, while different text under the same name gets
                // .001.
                Assert.Equal(new[] { "Down_Light.ies", "Down_Light.ies", "Down_Light.001.ies" }, scene.Json.lights.Select(l => l.photometricProfile));
                Assert.All(scene.Json.lights, l => Assert.Equal("point", l.type));
                Assert.Equal(0.5f, scene.Json.lights[0].strength);
                Assert.Equal(2, scene.Context.photometricFiles.Values.Distinct().Count());
                // The files hold the unpacked original text, so Packed round-trips.
                Assert.Equal(profile, File.ReadAllText(scene.Context.storage.GetPath("Down_Light.ies")));
                Assert.Equal(other, File.ReadAllText(scene.Context.storage.GetPath("Down_Light.001.ies")));
            }
        }
    }

    public class SunAndCameraTests
    {
        static Rotation Sun(string sun, string extra = "")
        {
            // A parallel view looking along +Y with +Z up. The sun JSON is added to the view, and
            // extra, such as a project angle, goes into the model.
            var view = "{'name': 'v', 'perspective': false, 'forward': [0, 1, 0], 'up': [0, 0, 1]" + (sun == null ? "" : ", 'sun': " + sun) + "}";
            using (var scene = new Scene(Model("", extra, view)))
            {
                var rotation = scene.Json.lights.Single(l => l.type == "sun").instances.Single().rotation;
                return new Rotation { Yaw = rotation[0], Pitch = rotation[1] };
            }
        }

        struct Rotation
        {
            public float Yaw, Pitch;
        }

        static float Deg(double rad) => (float)(rad * 180 / Math.PI);

        [Fact]
        public void TheSunFollowsTheViewsSunSettings()
        {
            var none = Sun(null);
            Assert.Equal(45f, none.Yaw, 3);
            Assert.Equal(-45f, none.Pitch, 3);

            var still = Sun("{'type': 'StillImage', 'azimuth': 1.0, 'altitude': 0.5}", "'projectAngle': 0.25,");
            // Yaw is pi minus the project angle minus the azimuth: pi - 0.25 - 1.0 = 1.8916 rad,
            // about 108.38 degrees. Pitch is the negated altitude, about -28.65 degrees.
            Assert.Equal(Deg(Math.PI - 0.25 - 1.0), still.Yaw, 3);
            Assert.Equal(Deg(-0.5), still.Pitch, 3);

            // For a study the azimuth 9 is ignored, and activeFrame 2 picks the second frame,
            // [1.0, 0.4], read as azimuth and altitude.
            var study = Sun("{'type': 'MultiDayStudy', 'azimuth': 9, 'frames': [[0.1, 0.2], [1.0, 0.4]], 'activeFrame': 2}");
            Assert.Equal(Deg(Math.PI - 1.0), study.Yaw, 3);
            Assert.Equal(Deg(-0.4), study.Pitch, 3);

            var lighting = Sun("{'type': 'Lighting', 'azimuth': 1.0, 'altitude': 0.5}");
            Assert.Equal(Deg(Math.PI - 1.0), lighting.Yaw, 3);

            var relative = Sun("{'type': 'Lighting', 'azimuth': 0, 'altitude': 0.5, 'relativeToView': true}");
            // Abs accepts either -180 or 180, which are the same heading.
            Assert.Equal(180f, Math.Abs(relative.Yaw), 3);
            Assert.Equal(Deg(-0.5), relative.Pitch, 3);

            using (var scene = new Scene(Model(""), includeSun: false))
            {
                Assert.Empty(scene.Json.lights);
            }
        }

        [Fact]
        public void OnlyAPerspectiveViewGivesACamera()
        {
            var view = "{'name': 'Camera 1', 'perspective': true, 'eye': [10, 0, 5], 'forward': [0, 1, 0], 'up': [0, 0, 1]}";
            using (var scene = new Scene(Model("", "", view)))
            {
                var camera = scene.Json.views.Single();
                Assert.Equal("Camera 1", camera.name);
                // The eye at [10, 0, 5] feet becomes [3.048, 0, 1.524] m, and looking along +Y
                // with +Z up gives a rotation of zero.
                Assert.Equal(new[] { 3.048f, 0f, 1.524f }, camera.position);
                Assert.Equal(new[] { 0f, 0f, 0f }, camera.rotation);
            }
            using (var scene = new Scene(Model("")))
            {
                // Without a perspective view, views is null rather than empty.
                Assert.Null(scene.Json.views);
            }
        }
    }

    public class ModelStructureTests
    {
        [Fact]
        public void GroupsLinksAndInstancesNestAsInTheModel()
        {
            // The linked file reuses the host's ids, material 20 and element 10. They stay apart:
            // Annex paint is listed as its own material, and the annex floor hangs under the link
            // node.
            File.WriteAllText(Path.Combine(Host.DataHome, "annex.json"), Model(Material(20, "Annex paint") + ", {'id': 10, 'name': 'Annex floor', 'meshes': [{'material': 20, " + Square + "}]}"));
            var model = Model(string.Join(", ",
                Material(20, "Host paint"),
                "{'id': 11, 'class': 'ElementType', 'name': 'Door type', 'familyName': 'Single-Flush'}",
                "{'id': 15, 'class': 'ElementType', 'name': 'Chair type', 'familyName': 'Chair'}",
                "{'id': 10, 'class': 'FamilyInstance', 'name': 'Door 1', 'typeId': 11, 'category': -2000023, 'meshes': [{'material': 20, " + Square + "}]}",
                "{'id': 41, 'class': 'Group', 'name': 'Group B', 'groupId': 40}",
                "{'id': 40, 'class': 'Group', 'name': 'Group A'}",
                "{'id': 42, 'class': 'Group', 'name': 'Empty group'}",
                "{'id': 50, 'name': 'Wall', 'groupId': 41, 'meshes': [{" + Square + "}]}",
                "{'id': 51, 'name': 'Floor', 'groupId': 40, 'meshes': [{" + Square + "}]}",
                "{'id': 57, 'name': 'Chair 1', 'typeId': 15, 'instances': [{'symbolId': 15, 'transform': {'origin': [10, 0, 0]}, 'instances': [{'symbolId': 15, 'transform': {'origin': [0, 0, 1]}, 'meshes': [{" + Square + "}]}]}]}",
                "{'id': 58, 'name': 'Broken', 'instances': [{'symbolId': -1, 'meshes': [{" + Square + "}]}]}",
                "{'id': 59, 'class': 'Level', 'name': 'Level 1', 'meshes': [{" + Square + "}]}",
                "{'id': 60, 'class': 'RevitLinkInstance', 'name': 'Annex : 1 : location', 'link': 'annex.json', 'transform': {'origin': [20, 0, 0]}}"));
            using (var scene = new Scene(model))
            {
                var roots = scene.Json.nodes;
                // Wall sits in Group B and Floor in Group A. The empty group, the Broken instance
                // with symbolId -1 and the level give no root. The link's name is cut at its first
                // colon and keeps the trailing space.
                Assert.Equal(new[] { "Group : Group A", "Single-Flush : Door 1", "Chair : Chair 1", "RevitLinkInstance : Annex " }, roots.Select(n => n.config));
                Assert.Equal(new[] { "Group : Group B", "Element : Floor" }, roots[0].children.Select(n => n.config));
                Assert.Equal("Element : Wall", roots[0].children[0].children.Single().config);
                // The door's category sets disableCollisions, which other elements leave null.
                Assert.True(scene.Json.nodeConfigs.Single(c => c.name == "Single-Flush : Door 1").disableCollisions);
                Assert.Null(scene.Json.nodeConfigs.Single(c => c.name == "Element : Wall").disableCollisions);

                var annexFloor = roots[3].children.Single();
                Assert.Equal("Element : Annex floor", annexFloor.config);
                // Meshes without a material share the default material, which is listed between
                // the host's and the link's.
                Assert.Equal(new[] { "Host paint", "Default (no Revit material)", "Annex paint" }, scene.Json.materials.Select(m => m.name));

                var vertices = scene.Floats("vertices.buf");
                var meshes = scene.Meshes;
                // A mesh row holds the node id at index 0 and a byte offset into vertices.buf at
                // index 5. Dividing that offset by 4 gives the first vertex's float index, and
                // index + 2 is its z.
                float FirstX(string config) => vertices[meshes.Single(m => m[0] == Find(roots, config).id)[5] / 4];
                float FirstZ(string config) => vertices[meshes.Single(m => m[0] == Find(roots, config).id)[5] / 4 + 2];
                // The chair's outer instance at x 10 and its nested one at z 1 add up. The link's
                // origin shifts the annex floor by 20 feet.
                Assert.Equal(10 * 0.3048f, FirstX("Chair : Chair 1"), 4);
                Assert.Equal(1 * 0.3048f, FirstZ("Chair : Chair 1"), 4);
                Assert.Equal(20 * 0.3048f, FirstX("Element : Annex floor"), 4);
                // The door, wall, floor, chair and annex floor give five meshes, and the broken
                // instance and the level add none.
                Assert.Equal(5, meshes.Length);
            }
        }

        /// <summary>
        /// Searches depth-first with parents before their children, giving null when nothing
        /// matches or the array is null.
        /// </summary>
        static JsonNode Find(JsonNode[] nodes, string config) =>
            nodes?.SelectMany(n => n.config == config ? new[] { n } : new[] { Find(n.children, config) }).FirstOrDefault(n => n != null);

        [Fact]
        public void ADecalLayerAddsAQuadWithItsOwnMaterialAndMapping()
        {
            // The decal's corners are given in the surface's uv, and decalelementId 70 names the
            // element Poster, whose name the decal material takes.
            var layer = Asset("layer",
                P("decal-1", "Reference", "null", Asset("Poster look", P("BaseSchema", "String", "'DecalAppearanceSchema'"), P("decApp_diffuse", "DoubleArray4d", "[1, 1, 0, 1]"))),
                P("decalelementId", "Integer", "70"),
                P("top_left-1", "DoubleArray2d", "[1, 3]"), P("top_right-1", "DoubleArray2d", "[3, 3]"),
                P("bottom_right-1", "DoubleArray2d", "[3, 1]"), P("bottom_left-1", "DoubleArray2d", "[1, 1]"),
                P("surface_material", "Reference", "null", Asset("base")));
            var model = Model(string.Join(", ", Material(20, "Wall paint"),
                "{'id': 61, 'name': 'Decorated wall', 'meshes': [{'material': 20, 'appearanceOverride': " + layer + ", 'uvs': [[0,0],[4,0],[4,4],[0,4]], " + Square + "}]}",
                "{'id': 70, 'name': 'Poster'}"));
            using (var scene = new Scene(model))
            {
                Assert.Equal(new[] { "{Decal}Poster", "Wall paint" }, scene.Json.materials.Select(m => m.name));
                // The mesh splits into one child node per material, and each config is prefixed
                // with its material name in braces.
                Assert.Equal(new[] { "{Wall paint}Element : Decorated wall", "{{Decal}Poster}Element : Decorated wall" }, scene.Json.nodes.Single().children.Select(c => c.config));
                // Index 1 of a mesh row is the material index, where 0 is the decal material
                // listed first.
                var decal = scene.Meshes.Single(m => m[1] == 0);
                Assert.Equal(2, decal[4]);
                Assert.Equal(4, decal[6]);
                // The quad spans the decal's corners, uv 1 to 3 of the 1-foot square's 0 to 4, lifted 0.01 along the normal.
                var vertices = scene.Floats("vertices.buf").Skip(decal[5] / 4).Take(12).ToArray();
                // top_left [1, 3] over the uv range of 4 gives x 0.25 and y 0.75 feet.
                Near(new[] { 0.25f, 0.75f, 0.01f / 0.3048f, 0.25f, 0.25f, 0.01f / 0.3048f, 0.75f, 0.25f, 0.01f / 0.3048f, 0.75f, 0.75f, 0.01f / 0.3048f }.Select(v => v * 0.3048f).ToArray(), vertices);
                // Index 8 is the byte offset into uvs0.buf. The quad's own uvs run from 0 to 1 in
                // the same corner order as the vertices: top-left, bottom-left, bottom-right,
                // top-right.
                var uvs = scene.Floats("uvs0.buf").Skip(decal[8] / 4).Take(8);
                Assert.Equal(new[] { 0f, 1f, 0f, 0f, 1f, 0f, 1f, 1f }, uvs);
            }
        }
    }
}
