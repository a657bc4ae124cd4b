using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FennorixServer;
using Xunit;

namespace ElteRo.Tests
{
    /// <summary>
    /// The Fennorix stand-in, started afresh for each test, and what the jobs need around it.
    /// </summary>
    class Fennorix : IDisposable
    {
        public const string CloudUrl = "http://127.0.0.1:5187";
        /// <summary>
        /// Each fixture gets its own random scenes folder under Host.DataHome, so scenes from
        /// earlier tests never count as existing. The second port is the one in CloudUrl.
        /// </summary>
        public readonly Server Server = new Server(Path.Combine(Host.DataHome, "scenes-" + Path.GetRandomFileName()), 5000, 5187);

        public Fennorix()
        {
            Server.Start();
            Environment.SetEnvironmentVariable("FENNORIX_REVIT_URL", CloudUrl);
            // Tests start signed out, and only SaveToken writes this file again.
            File.Delete(Env.PrepareOAuth2KeySaveFilename());
        }

        public void Dispose() => Server.Dispose();

        public string Scene(string name, string file) => Path.Combine(Server.ScenesFolder, name, file);

        /// <summary>
        /// A model file named so that its scene is called sceneName.
        /// </summary>
        public static Document Model(string sceneName)
        {
            var path = Path.Combine(Host.DataHome, sceneName + ".json");
            // Every model has box.json's content and only the file name differs. The add-in takes
            // the scene name from that name, so 'Two Rooms' becomes two_rooms. Overwriting lets
            // tests reuse a name.
            File.Copy(Host.Data("box.json"), path, true);
            return ModelFile.Load(path);
        }

        /// <summary>
        /// Answers the export dialog with OK and returns what it proposed.
        /// </summary>
        public static Func<string> AcceptExportDialog()
        {
            string proposed = null;
            Host.Answer("Export to Fennorix", f =>
            {
                // Reads the combo box, text box, track bar and check box in that order, giving for
                // example 'Create a new scene | two_rooms | 8 | True'.
                proposed = string.Join(" | ", f.Controls.OfType<ComboBox>().Single().Text, f.Controls.OfType<TextBox>().Single().Text,
                    f.Controls.OfType<TrackBar>().Single().Value, f.Controls.OfType<CheckBox>().Single().Checked);
                Host.Click(f, "OK");
            });
            // The dialog is answered during Press, so the value is read through this function
            // afterwards. It stays null if the dialog never opened.
            return () => proposed;
        }

        /// <summary>
        /// Waits for the background transfer to end and returns the summary window's text.
        /// </summary>
        public static string Summary()
        {
            SummaryWindow window = null;
            // An enabled close button marks the end of the transfer. Also waiting until the
            // command lock can be taken, and releasing it at once, keeps the next Press from
            // finding the lock held.
            Host.PumpUntil(() => (window = System.Windows.Forms.Application.OpenForms.OfType<SummaryWindow>().FirstOrDefault()) != null && window.closeButton.Enabled);
            Host.PumpUntil(() =>
            {
                var free = CommandLock.Acquire();
                if (free)
                {
                    CommandLock.Release();
                }
                return free;
            });
            var text = Host.TextOf(window);
            window.Close();
            return text;
        }

        /// <summary>
        /// Signs in as a browser would (authorize, then the code exchange) and saves the tokens
        /// where the add-in keeps them.
        /// </summary>
        public static string SaveToken()
        {
            // PKCE with S256: a random verifier from 32 bytes, and as the challenge the base64url
            // SHA-256 of its text.
            var verifier = Util.Base64UrlEncode(Util.RandomBytes(32));
            string challenge;
            using (var sha256 = SHA256.Create())
            {
                challenge = Util.Base64UrlEncode(sha256.ComputeHash(Encoding.UTF8.GetBytes(verifier)));
            }
            const string redirect = "http://127.0.0.1:49999/";
            // Redirects are not followed, so the code is read from the Location header of the
            // authorize answer and nothing needs to listen on the redirect port.
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var authorized = browser.GetAsync($"{CloudUrl}/authorize?client_id=revit-exporter&response_type=code&scope=profile&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}&code_challenge_method=S256&state=s1").Result;
                var location = authorized.Headers.Location.ToString();
                Assert.StartsWith(redirect + "?code=", location);
                // The code runs from after 'code=' to the next '&' or the end, so any later
                // parameter such as state is cut off.
                var code = location.Substring(location.IndexOf("code=") + 5).Split('&')[0];
                var token = browser.PostAsync(CloudUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier,
                    ["client_id"] = "revit-exporter", ["redirect_uri"] = redirect,
                })).Result;
                Assert.True(token.IsSuccessStatusCode);
                var json = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(token.Content.ReadAsStringAsync().Result);
                SaveToken((string)json["access_token"]);
                return (string)json["access_token"];
            }
        }

        public static void SaveToken(string accessToken)
        {
            // The token expires an hour ahead, written in local time with its offset. The refresh
            // token is the fixed value r.
            var expires = DateTime.Now.AddHours(1).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK");
            File.WriteAllText(Env.PrepareOAuth2KeySaveFilename(),
                $"{{\"accessToken\":\"{accessToken}\",\"expires\":\"{expires}\",\"refreshToken\":\"r\",\"rootUrl\":\"{CloudUrl}\",\"tokenType\":\"Bearer\"}}");
        }
    }
}
