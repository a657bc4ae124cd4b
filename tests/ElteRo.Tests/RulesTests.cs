/*
 * Unit tests for the exporter's helpers: name sanitizing and uniquifying, Euler angles from view
 * vectors, UV transforms, colour transfer and light temperature, group reconstruction, log
 * rotation and JSON writing. Each test builds its inputs directly and checks exact values or
 * values near to a set number of decimals. Only the log test touches shared state: it opens and
 * closes the static Logger in the user data folder, so it must leave the logger closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Xunit;

namespace ElteRo.Tests
{
    public class NameTests
    {
        [Fact]
        public void SceneNamesKeepLowercaseLettersDigitsUnderscoresAndInnerDashes()
        {
            // The name is lowercased, the space becomes an underscore, and the leading dash
            // becomes an underscore while the inner dash in "2-b" stays.
            Assert.Equal("_my_house_2-b", Sanitize.SaneSceneName("-My House 2-b"));
            // One ligature character comes out as the three letters "ffi", so the name is expanded
            // before any characters are filtered.
            Assert.Equal("ffi_a", Sanitize.SaneSceneName("\uFB03 A"));
        }

        [Fact]
        public void FileNamesAreMadeSafe()
        {
            Assert.Equal("_", Sanitize.SaneFileName(""));
            // Worked example: the leading dot and two of the three inner dots become underscores,
            // the space becomes an underscore, and the extension is lowercased.
            Assert.Equal("_a__.b_.png", Sanitize.SaneFileName(".a...b .PNG"));
            Assert.Equal("_", Sanitize.SaneFileName("."));
            // The root "con" gets an underscore prefix; it is a reserved device name on Windows.
            Assert.Equal("_con.jpg", Sanitize.SaneFileName("con.jpg"));
            var longName = Sanitize.SaneFileName(new string('x', 100) + ".png");
            // A 100-character root is cut to 80 characters, with the last one replaced by an
            // underscore, and ".png" is kept.
            Assert.Equal(new string('x', 79) + "_.png", longName);
        }

        [Fact]
        public void FileNameUniquifierNumbersCollidingRoots()
        {
            var uniquifier = new FileNameUniquifier();
            Assert.Equal("Wood.png", uniquifier.GetUniqueSaneFileName("/a/Wood.png"));
            // Asking again for the same path returns the name it already has, not a new number.
            Assert.Equal("Wood.png", uniquifier.GetUniqueSaneFileName("/a/Wood.png"));
            // Roots collide regardless of case or extension, so "wood.jpg" clashes with "Wood.png"
            // and takes the number 001.
            Assert.Equal("wood.001.jpg", uniquifier.GetUniqueSaneFileName("/b/wood.jpg"));
            // A root already taken by a numbered name is skipped.
            Assert.Equal("wood.002.png", uniquifier.GetUniqueSaneFileName("/c/wood.002.png"));
            // Numbers 001 and 002 are both taken, so the next clash on this root gets 003.
            Assert.Equal("Wood.003.png", uniquifier.GetUniqueSaneFileName("/d/Wood.png"));
        }

        [Fact]
        public void NameUniquifierNeverRepeatsAName()
        {
            var uniquifier = new NameUniquifier();
            Assert.Equal("Lamp", uniquifier.GetUniqueName("Lamp"));
            Assert.Equal("Lamp.001", uniquifier.GetUniqueName("Lamp"));
            Assert.Equal("Lamp.002", uniquifier.GetUniqueName("Lamp.002"));
            Assert.Equal("Lamp.003", uniquifier.GetUniqueName("Lamp"));
        }
    }

    public class MathTests
    {
        /// <summary>
        /// Angles are compared to three decimals.
        /// </summary>
        static void Near(float expected, float actual) => Assert.Equal(expected, actual, 3);

        [Fact]
        public void EulerAnglesFromViewVectors()
        {
            // Looking along -X with Z up gives a yaw of π/2 with no pitch or roll.
            var level = Euler.FromOrientationVectors(new XYZ(-1, 0, 0), XYZ.BasisZ);
            Near((float)(Math.PI / 2), level.Yaw);
            Near(0, level.Pitch);
            Near(0, level.Roll);

            var s = Math.Sqrt(0.5);
            var rolled = Euler.FromOrientationVectors(XYZ.BasisY, new XYZ(s, 0, s));
            Near((float)(Math.PI / 4), rolled.Roll);

            // A direction 45° below level in the Y–Z plane has yaw 0 and pitch -π/4.
            var sun = Euler.FromDirectionVector(new XYZ(0, s, -s));
            Near(0, sun.Yaw);
            Near((float)(-Math.PI / 4), sun.Pitch);
        }

        [Fact]
        public void EulerAnglesAtThePolesPutTheTurnIntoRoll()
        {
            // Looking straight up leaves yaw undefined, so yaw is 0 and the up vector's turn about
            // the view axis shows up as a roll of π/2.
            var up = Euler.FromOrientationVectors(XYZ.BasisZ, new XYZ(1, 0, 0));
            Near(0, up.Yaw);
            Near((float)(Math.PI / 2), up.Pitch);
            Near((float)(Math.PI / 2), up.Roll);

            var down = Euler.FromOrientationVectors(-XYZ.BasisZ, new XYZ(0, 1, 0));
            Near((float)(-Math.PI / 2), down.Pitch);
            Near(0, down.Roll);
        }

        [Fact]
        public void UvTransformScalesOffsetsAndRotates()
        {
            // Scale divides the coordinates: (4, 4) with scale (2, 4) becomes (2, 1).
            var scaled = new UvTransform(2, 4, 0, 0, 0).OfPoint(new UV(4, 4));
            Assert.Equal(2, scaled.U, 6);
            Assert.Equal(1, scaled.V, 6);

            // The offset is subtracted: (1, 1) minus (0.5, 0.25) gives (0.5, 0.75).
            var shifted = new UvTransform(1, 1, 0.5, 0.25, 0).OfPoint(new UV(1, 1));
            Assert.Equal(0.5, shifted.U, 6);
            Assert.Equal(0.75, shifted.V, 6);

            // A positive angle of π/2 turns (1, 0) counter-clockwise onto (0, 1).
            var turned = new UvTransform(1, 1, 0, 0, Math.PI / 2).OfPoint(new UV(1, 0));
            Assert.Equal(0, turned.U, 6);
            Assert.Equal(1, turned.V, 6);

            var identity = UvTransform.Identity.OfPoint(new UV(0.3, 0.7));
            Assert.Equal(0.3, identity.U, 6);
        }

        [Fact]
        public void ColourTransfersBetweenLinearAndSRgb()
        {
            Near(0.735f, Util.ConvertLinearToSRgb(0.5f));
            Near(0.5f, Util.ConvertSRgbToLinear(0.735357f));
            // Near zero the sRGB curve is linear, so the value is simply multiplied by 12.92.
            Near(0.002f * 12.92f, Util.ConvertLinearToSRgb(0.002f));
            // 0.5 linear is about 0.735 in sRGB, and 0.735 × 255 = 187.5 rounds to 188.
            Assert.Equal(new[] { 188, 0, 255 }, Util.ConvertLinearToSRgbInt(new[] { 0.5f, 0f, 1f }));
            Near(0.2158f, Util.ConvertSRgbIntToLinear(128, 0, 0)[0]);
        }

        [Fact]
        public void LightTemperatureGivesWarmToColdColours()
        {
            var candle = Util.LightTemperatureToColor(1900);
            Assert.Equal(1f, candle[0]);
            Assert.Equal(0f, candle[2]);
            var daylight = Util.LightTemperatureToColor(6500);
            Assert.Equal(1f, daylight[0]);
            Assert.InRange(daylight[2], 0.9f, 1f);
            var sky = Util.LightTemperatureToColor(10000);
            Assert.InRange(sky[0], 0.5f, 0.9f);
            Assert.Equal(1f, sky[2]);
        }
    }

    public class StructureTests
    {
        static ElementId Id(int id) => new ElementId(id);
        static JsonNode Node(int id) => new JsonNode { id = id, config = "e" + id, mesh = true };

        [Fact]
        public void GroupsAreRebuiltFromRegistrationsInAnyOrder()
        {
            var groups = new GroupReconstructor();
            // Node 10 goes into group 2 before group 2 or its parent 1 are registered, which shows
            // that registration order does not matter.
            groups.AddJsonNodeToGroup(Id(2), Node(10));
            groups.RegisterGroup(Id(2), "inner", Id(1), 5);
            groups.RegisterGroup(Id(1), "outer", ElementId.InvalidElementId, 4);
            groups.AddJsonNodeToGroup(Id(1), Node(11));
            // Group 3 gets no nodes and node 12's group 9 is never registered; neither one reaches
            // the output.
            groups.RegisterGroup(Id(3), "empty", ElementId.InvalidElementId, 6);
            groups.AddJsonNodeToGroup(Id(9), Node(12));

            var outer = groups.CreateRootGroupNodes().Single();
            Assert.Equal("outer", outer.config);
            Assert.Equal(4, outer.id);
            // The root takes the node id passed at registration (4), not the element id; its
            // children are the inner group's node 5 followed by node 11.
            Assert.Equal(new[] { 5, 11 }, outer.children.Select(c => c.id));
            Assert.Equal(10, outer.children[0].children.Single().id);
        }

        [Fact]
        public void EmptyAndNeverRegisteredGroupsAreDropped()
        {
            var groups = new GroupReconstructor();
            groups.RegisterGroup(Id(1), "outer", ElementId.InvalidElementId, 1);
            groups.RegisterGroup(Id(2), "ghost's parent", Id(1), 2);
            groups.AddJsonNodeToGroup(Id(3), Node(7));
            groups.RegisterGroup(Id(4), "orphan", Id(3), 3);
            var roots = groups.CreateRootGroupNodes().ToList();
            // Group 2 holds no nodes, and group 4 hangs under group 3, which is never registered;
            // neither appears under the outer root.
            Assert.Empty(roots.Single().children);
        }
    }

    public class FileTests
    {
        [Fact]
        public void LogRotatesPastTwoMebibytesAtOpen()
        {
            var dir = Path.Combine(Host.DataHome, "Fennorix", "log");
            Directory.CreateDirectory(dir);
            var log = Path.Combine(dir, "revit-exporter.log");
            File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));
            // Opening a log larger than 2 MiB moves it to ".1", and writing then starts a fresh
            // file.
            Logger.Open();
            Logger.Info("after rotation");
            Logger.Close();
            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(log + ".1").Length);
            Assert.EndsWith("[INFO] after rotation" + Environment.NewLine, File.ReadAllText(log));

            // A second open with a small log leaves ".1" untouched.
            Logger.Open();
            Logger.Close();
            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(log + ".1").Length);
            // Opening an already open logger throws.
            Assert.Throws<Exception>(() => { Logger.Open(); Logger.Open(); });
            // The logger is closed so that it is not left open after the test.
            Logger.Close();
        }

        [Fact]
        public void JsonLeavesOutUnsetArraysAndFalseFlags()
        {
            string Write<T>(T json) where T : class => Encoding.UTF8.GetString(JsonUtil.JsonToMemoryStream(json).ToArray());

            // An empty scene writes only its format version.
            Assert.Equal("{\"formatVersion\":\"1.5.0\"}", Write(new JsonScene()));
            // "mesh" is written even when false, while "multiMeshItem" appears only when true.
            Assert.Equal("{\"config\":\"a\",\"id\":3,\"mesh\":false}", Write(new JsonNode { id = 3, config = "a" }));
            Assert.Contains("\"multiMeshItem\":true", Write(new JsonNode { multiMeshItem = true }));
            // An unset light strength is written as an explicit null.
            Assert.Contains("\"strength\":null", Write(new JsonLight()));
            Assert.Equal("{\"name\":\"d\"}", Write(new JsonNodeConfig { name = "d" }));
        }
    }
}
