using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Xunit;

namespace ElteRo.Tests
{
    public class AppExportTests
    {
        [Fact]
        public void CreatesASceneThenUpdatesIt()
        {
            using (var fennorix = new Fennorix())
            {
                // The model file 'Two Rooms.json' leads to the proposed scene name two_rooms,
                // lower-cased and with the space turned into an underscore.
                var document = Fennorix.Model("Two Rooms");
                var proposed = Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to App", document));
                Assert.Equal("Create a new scene | two_rooms | 8 | True", proposed());
                var summary = Fennorix.Summary();
                Assert.Contains("Scene converted without warnings", summary);
                Assert.Contains("Scene import finished", summary);
                Assert.True(File.Exists(fennorix.Scene("two_rooms", "scene.json")));
                Assert.True(File.Exists(fennorix.Scene("two_rooms", "raw/meshes.buf")));

                // Deleting scene.json shows that the second export writes it again. The dialog now
                // proposes an update of two_rooms, because the first export ran on this same
                // Document.
                File.Delete(fennorix.Scene("two_rooms", "scene.json"));
                proposed = Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to App", document));
                Assert.Equal("Update an existing scene | two_rooms | 8 | True", proposed());
                Assert.Contains("Scene import finished", Fennorix.Summary());
                Assert.True(File.Exists(fennorix.Scene("two_rooms", "scene.json")));
                Assert.Contains("Export will update scene", Host.Log);
            }
        }

        [Fact]
        public void AnEmptySuggestedSceneNameCannotBeConfirmed()
        {
            using (new Fennorix())
            {
                // A model file named ".json" gets the empty name of a document never saved.
                var okEnabled = true;
                Host.Answer("Export to Fennorix", f =>
                {
                    // The OK state is read before the dialog is cancelled. Host records the
                    // dialog's label text when it answers, and the last assert checks that this
                    // text ends with the empty-name message.
                    okEnabled = f.Controls.OfType<Button>().Single(b => b.Text == "OK").Enabled;
                    Host.Click(f, "Cancel");
                });
                Assert.Equal(Result.Cancelled, Host.Press("Export to App", Fennorix.Model("")));
                Assert.False(okEnabled);
                Assert.EndsWith("Empty scene name", Host.Shown.Last());
            }
        }

        [Fact]
        public void AVersionOtherThanTheAppsStopsTheExport()
        {
            using (var fennorix = new Fennorix())
            {
                // A server version one above Env.ExporterVersion asks for a Revit restart, and one
                // below says Fennorix must be restarted. The second message keeps its trailing
                // space.
                fennorix.Server.ExporterVersion = Env.ExporterVersion + 1;
                Host.Answer("Error", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to App", Fennorix.Model("v")));
                Assert.EndsWith("Revit restart is required.", Host.Shown.Last());

                fennorix.Server.ExporterVersion = Env.ExporterVersion - 1;
                Host.Answer("Error", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to App", Fennorix.Model("v")));
                Assert.EndsWith("Fennorix has been updated and needs to be restarted. ", Host.Shown.Last());
            }
            Host.Answer("Export failed", f => Host.Click(f, "Close"));
            Assert.Equal(Result.Failed, Host.Press("Export to App", Fennorix.Model("v")));
            Assert.Contains("Fennorix communication error. Check if Fennorix is running.", Host.Shown.Last());
        }

        [Fact]
        public void UpdatingASceneTheAppNoLongerHasFails()
        {
            using (new Fennorix())
            {
                var document = Fennorix.Model("gone");
                // Storing scene gone with the values 3 and false makes the dialog propose an
                // update with them, yet this test's scenes folder has no such scene.
                Attributes.SetSceneAttributes(document, document.ProjectInformation, "gone", 3, false);
                var proposed = Fennorix.AcceptExportDialog();
                Host.Answer("Export failed", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to App", document));
                Assert.Equal("Update an existing scene | gone | 3 | False", proposed());
                Assert.EndsWith("Scene 'gone' does not exist.", Host.Shown.Last());
            }
        }

        [Fact]
        public void AFailedImportDeletesOnlyASceneThisExportCreated()
        {
            using (var fennorix = new Fennorix())
            {
                fennorix.Server.RefuseImport = "Import broke";
                var document = Fennorix.Model("broken");
                Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to App", document));
                Assert.Contains("Export failed: Import broke", Fennorix.Summary());
                Assert.False(Directory.Exists(Path.Combine(fennorix.Server.ScenesFolder, "broken")));

                // With the folder already there and the document set to update broken, the same
                // failure leaves the folder in place.
                Directory.CreateDirectory(Path.Combine(fennorix.Server.ScenesFolder, "broken"));
                Attributes.SetSceneAttributes(document, document.ProjectInformation, "broken", 8, true);
                Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to App", document));
                Assert.Contains("Export failed: Import broke", Fennorix.Summary());
                Assert.True(Directory.Exists(Path.Combine(fennorix.Server.ScenesFolder, "broken")));
            }
        }
    }
}
