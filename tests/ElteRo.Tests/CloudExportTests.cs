using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace ElteRo.Tests
{
    public class CloudExportTests
    {
        [Fact]
        public void UploadsTheSceneWithASavedSignIn()
        {
            using (var fennorix = new Fennorix())
            {
                Fennorix.SaveToken();
                var proposed = Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to Cloud", Fennorix.Model("cloud box")));
                Assert.Equal("Create a new scene | cloud_box | 8 | True", proposed());
                var summary = Fennorix.Summary();
                Assert.Contains("All files uploaded", summary);
                Assert.Contains("you can edit and publish the scene at " + Fennorix.CloudUrl, summary);
                Assert.True(File.Exists(fennorix.Scene("cloud_box", "scene.json")));
                Assert.True(File.Exists(fennorix.Scene("cloud_box", "raw/faces.buf")));
                Assert.Contains("Export type: to cloud", Host.Log);
            }
        }

        [Fact]
        public void ARejectedTokenLeadsToASignInThatFailsAtTheBrowserStepOrIsCancelled()
        {
            using (new Fennorix())
            {
                Fennorix.SaveToken("not-a-token");
                // Mono fails to open the browser, which usually ends the wait before Cancel can be pressed.
                Host.Answer("Waiting for login", f => Host.Click(f, "Cancel"));
                Host.Answer("Error", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to Cloud", Fennorix.Model("x")));
                var shown = Host.Shown.Last();
                // Either outcome passes: the Cancel answer gives 'Export cancelled', and a browser
                // that could not open is logged as a sign-in error.
                Assert.True(shown == "Error: Export cancelled" || Host.Log.Contains("Error during OAuth2 sign in"), shown);
                Assert.Contains("checking if access token is valid", Host.Log);
            }
        }

        [Fact]
        public void AFailingApiCheckAsksForAnUpgrade()
        {
            using (var fennorix = new Fennorix())
            {
                Fennorix.SaveToken();
                fennorix.Server.RefuseApi = "Exporter too old";
                Host.Answer("Error", f => Host.Click(f, "Close"));
                Assert.Equal(Result.Failed, Host.Press("Export to Cloud", Fennorix.Model("x")));
                Assert.Contains("not supported anymore", Host.Shown.Last());
                Assert.Contains("Exporter too old", Host.Log);
            }
        }

        [Fact]
        public void AnUploadAnswered503IsRetried()
        {
            using (var fennorix = new Fennorix())
            {
                Fennorix.SaveToken();
                // One upload is answered 503 and then succeeds when it is retried.
                fennorix.Server.FailUploads = 1;
                Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to Cloud", Fennorix.Model("retried")));
                // Press returns while the upload still runs in the background, so the command lock
                // is still held and cannot be acquired.
                Assert.False(CommandLock.Acquire());
                // Closing the window while the retry waits asks first; No keeps it open.
                SummaryWindow window = null;
                // Five of six files finished means the retried file is still pending, and during
                // that wait closing the window asks for confirmation first.
                Host.PumpUntil(() => (window = System.Windows.Forms.Application.OpenForms.OfType<SummaryWindow>().FirstOrDefault()) != null
                    && Host.TextOf(window).Contains("Uploading files (5/6 finished)"));
                Host.Answer("Transfer in progress", f => Host.Click(f, "No"));
                window.Close();
                Assert.True(window.Visible);
                Assert.Contains("Are you sure you want to close this window", Host.Shown.Last());
                Assert.Contains("All files uploaded", Fennorix.Summary());
                // Five buffers and scene.json, one of them twice.
                Assert.Equal(7, fennorix.Server.UploadAttempts);
                Assert.True(File.Exists(fennorix.Scene("retried", "scene.json")));
            }
        }

        [Fact]
        public void ARefusedUploadFailsTheExportBeforeTheCommit()
        {
            using (var fennorix = new Fennorix())
            {
                Fennorix.SaveToken();
                // Uploads are answered 403. The failure shows in the summary, and no scene.json
                // reaches the scene folder.
                fennorix.Server.RejectUploads = true;
                Fennorix.AcceptExportDialog();
                Assert.Equal(Result.Succeeded, Host.Press("Export to Cloud", Fennorix.Model("refused")));
                var summary = Fennorix.Summary();
                Assert.Contains("Export failed", summary);
                Assert.Contains("403", summary);
                Assert.False(File.Exists(fennorix.Scene("refused", "scene.json")));
            }
        }
    }
}
