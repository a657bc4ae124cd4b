// Stand-in for the Fennorix desktop application's local API and for Fennorix Cloud with its
// OAuth2 sign-in: scenes are folders under ScenesFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace FennorixServer
{
    /// <summary>
    /// Serves two local HTTP endpoints from one object. The first is a desktop-application API that
    /// creates, checks and deletes scene folders under ScenesFolder, copies files into them, and
    /// stores the scene JSON once every file it names is present. The second is a cloud endpoint
    /// with OAuth2 authorization-code sign-in using S256 PKCE, a bearer-token API and staged
    /// uploads. Start must run before anything is served; each request runs on its own task but
    /// inside one lock, so handlers see the shared codes, tokens and uploads one at a time. A cloud
    /// import is StartImport, then one PUT per asset URL, then CommitImport, which copies the
    /// staged files into the scene; FailUploads, RejectUploads, RefuseImport and RefuseApi make
    /// chosen requests fail.
    /// </summary>
    public class Server : IDisposable
    {
        const string ClientId = "revit-exporter";
        static readonly string[] Buffers = { "meshes.buf", "vertices.buf", "normals.buf", "uvs0.buf", "faces.buf" };

        readonly HttpListener app = new HttpListener();
        readonly HttpListener cloud = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, (string challenge, string redirectUri)> codes = new Dictionary<string, (string, string)>();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly Dictionary<string, (string scene, string[] paths)> uploads = new Dictionary<string, (string, string[])>();
        readonly object gate = new object();

        public Server(string scenesFolder, int appPort, int cloudPort)
        {
            ScenesFolder = Path.GetFullPath(scenesFolder);
            AppUrl = $"http://127.0.0.1:{appPort}";
            CloudUrl = $"http://127.0.0.1:{cloudPort}";
            var version = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VERSION");
            ExporterVersion = File.Exists(version) ? int.Parse(File.ReadAllText(version)) : 0;
        }

        public string ScenesFolder { get; }
        public string AppUrl { get; }
        public string CloudUrl { get; }
        public int ExporterVersion { get; set; }
        // The next this many uploads answer 503.
        public int FailUploads { get; set; }
        // Uploads answer 403, which is not retried.
        public bool RejectUploads { get; set; }
        // When set, import-native answers 500 with this message.
        public string RefuseImport { get; set; }
        // When set, the cloud API answers 410 with this message, as for an exporter it no longer supports.
        public string RefuseApi { get; set; }
        public int UploadAttempts { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(ScenesFolder);
            Directory.CreateDirectory(Path.Combine(ScenesFolder, ".uploads"));
            app.Prefixes.Add(AppUrl + "/");
            cloud.Prefixes.Add(CloudUrl + "/");
            app.Start();
            cloud.Start();
            Task.Run(() => Serve(app, HandleApp));
            Task.Run(() => Serve(cloud, HandleCloud));
        }

        public void Dispose()
        {
            app.Close();
            cloud.Close();
        }

        async Task Serve(HttpListener listener, Action<HttpListenerContext> handle)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() =>
                {
                    try
                    {
                        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}");
                        lock (gate)
                        {
                            handle(context);
                        }
                    }
                    catch (Exception e)
                    {
                        Reply(context, 500, new { message = e.Message });
                    }
                });
            }
        }

        string SceneFolder(string name) => Path.Combine(ScenesFolder, name);

        /// <summary>
        /// Desktop application: /status, /scenes/ and the file imports of a scene.
        /// </summary>
        void HandleApp(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var method = request.HttpMethod;
            if (method == "GET" && path == "/status")
            {
                Reply(context, 200, new { revitExporterVersion = ExporterVersion });
                return;
            }
            if (method == "POST" && path == "/scenes/")
            {
                var name = (string)Body(request)["name"];
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
                {
                    Reply(context, 400, new { message = "Invalid scene name." });
                }
                else if (Directory.Exists(SceneFolder(name)))
                {
                    Reply(context, 409, new { message = $"Scene '{name}' already exists." });
                }
                else
                {
                    Directory.CreateDirectory(SceneFolder(name));
                    Reply(context, 201, new { name });
                }
                return;
            }
            var parts = path.Split(new[] { '/' }, 4);
            if (parts.Length < 3 || parts[1] != "scenes" || parts[2] == "" || parts[2].StartsWith("."))
            {
                Reply(context, 404, new { message = "Not found: " + path });
                return;
            }
            var scene = SceneFolder(Uri.UnescapeDataString(parts[2]));
            var rest = parts.Length > 3 ? parts[3] : "";
            if (!Directory.Exists(scene))
            {
                Reply(context, 404, new { message = "Scene does not exist." });
            }
            else if (method == "HEAD" && rest == "" || method == "DELETE" && rest == "")
            {
                if (method == "DELETE")
                {
                    Directory.Delete(scene, true);
                }
                Reply(context, 200, null);
            }
            else if (method == "POST" && (rest == "raw/textures/" || rest == "raw/"))
            {
                var args = Body(request);
                CopyInto(context, (string)args["srcPath"], Path.Combine(scene, rest, Path.GetFileName((string)args["dstFileName"])));
            }
            else if (method == "POST" && rest == "photometry/")
            {
                var source = (string)Body(request)["path"];
                CopyInto(context, source, Path.Combine(scene, rest, Path.GetFileName(source)));
            }
            else if (method == "POST" && rest == "import-native" && request.QueryString["source"] == "Revit")
            {
                var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var missing = MissingFiles(scene, (Dictionary<string, object>)json.DeserializeObject(text));
                if (RefuseImport != null)
                {
                    Reply(context, 500, new { message = RefuseImport });
                }
                else if (missing != null)
                {
                    Reply(context, 400, new { message = "Scene refers to a file that was not imported: " + missing });
                }
                else
                {
                    File.WriteAllText(Path.Combine(scene, "scene.json"), text);
                    Reply(context, 200, new { });
                }
            }
            else
            {
                Reply(context, 404, new { message = "Not found: " + path });
            }
        }

        void CopyInto(HttpListenerContext context, string source, string destination)
        {
            if (!File.Exists(source))
            {
                ReplyText(context, 400, "File not found: " + source);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
            Reply(context, 200, new { });
        }

        /// <summary>
        /// The first buffer, texture or photometric profile the scene names that is not in its
        /// folder, or null.
        /// </summary>
        static string MissingFiles(string scene, Dictionary<string, object> sceneJson)
        {
            IEnumerable<Dictionary<string, object>> Items(string key) =>
                sceneJson.TryGetValue(key, out var v) && v is object[] list ? list.Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
            IEnumerable<Dictionary<string, object>> Nodes(IEnumerable<Dictionary<string, object>> nodes) =>
                nodes.SelectMany(n => new[] { n }.Concat(Nodes(n.TryGetValue("children", out var c) && c is object[] list ? list.Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>())));

            var needed = new List<string>();
            if (Nodes(Items("nodes")).Any(n => n.TryGetValue("mesh", out var mesh) && (bool)mesh))
            {
                needed.AddRange(Buffers.Select(b => "raw/" + b));
            }
            foreach (var material in Items("materials"))
            {
                foreach (var key in new[] { "baseColorTexture", "bumpTexture", "metallicTexture", "roughnessTexture" })
                {
                    if (material.TryGetValue(key, out var t) && t is Dictionary<string, object> texture)
                    {
                        needed.Add($"raw/textures/{texture["name"]}.{texture["rawExt"]}");
                    }
                }
            }
            needed.AddRange(Items("lights").Select(l => l.TryGetValue("photometricProfile", out var p) ? p as string : null).Where(p => p != null).Select(p => "photometry/" + p));
            return needed.FirstOrDefault(f => !File.Exists(Path.Combine(scene, f)));
        }

        /// <summary>
        /// Cloud: sign-in (/authorize, /oauth/token, /oauth/whoami), the API under /api/v1 and
        /// the upload URLs it hands out.
        /// </summary>
        void HandleCloud(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var method = request.HttpMethod;
            if (method == "GET" && path == "/authorize")
            {
                Authorize(context);
            }
            else if (method == "POST" && path == "/oauth/token")
            {
                Token(context);
            }
            else if (method == "GET" && path == "/oauth/whoami")
            {
                Reply(context, Authorized(request) ? 200 : 401, Authorized(request) ? new { user = "revit-user" } : null);
            }
            else if (method == "PUT" && path.StartsWith("/upload/"))
            {
                Upload(context, path.Substring("/upload/".Length));
            }
            else if (!path.StartsWith("/api/v1/"))
            {
                Reply(context, 404, new { message = "Not found: " + path });
            }
            else if (!Authorized(request))
            {
                Reply(context, 401, new { message = "Invalid or missing access token." });
            }
            else if (RefuseApi != null)
            {
                Reply(context, 410, new { message = RefuseApi });
            }
            else if (method == "GET" && path == "/api/v1/")
            {
                Reply(context, 200, new { api = "v1" });
            }
            else if (method == "POST" && path.StartsWith("/api/v1/scenes/") && path.Contains("/draft/import"))
            {
                var parts = path.Substring("/api/v1/scenes/".Length).Split('/');
                var scene = Uri.UnescapeDataString(parts[0]);
                if (parts.Length == 3)
                {
                    StartImport(context, scene);
                }
                else
                {
                    CommitImport(context, scene, parts[3]);
                }
            }
            else
            {
                Reply(context, 404, new { message = "Not found: " + path });
            }
        }

        void Authorize(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var redirectUri = query["redirect_uri"] ?? "";
            if (!redirectUri.StartsWith("http://127.0.0.1:") && !redirectUri.StartsWith("http://localhost:"))
            {
                ReplyText(context, 400, "Invalid redirect_uri");
                return;
            }
            string error = null;
            if (query["client_id"] != ClientId)
            {
                error = "unauthorized_client";
            }
            else if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
            {
                error = "invalid_request";
            }
            var answer = error == null ? "code=" + NewCode(query["code_challenge"], redirectUri) : "error=" + error;
            context.Response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + answer + "&state=" + HttpUtility.UrlEncode(query["state"] ?? ""));
            context.Response.Close();
        }

        string NewCode(string challenge, string redirectUri)
        {
            var code = Guid.NewGuid().ToString("N");
            codes[code] = (challenge, redirectUri);
            return code;
        }

        void Token(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            var code = form["code"] ?? "";
            if (form["grant_type"] != "authorization_code" || form["client_id"] != ClientId || !codes.TryGetValue(code, out var issued))
            {
                Reply(context, 400, new { error = "invalid_grant" });
                return;
            }
            codes.Remove(code);
            string challenge;
            using (var sha256 = SHA256.Create())
            {
                challenge = Convert.ToBase64String(sha256.ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
            if (challenge != issued.challenge || form["redirect_uri"] != issued.redirectUri)
            {
                Reply(context, 400, new { error = "invalid_grant" });
                return;
            }
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            // Access tokens here stay in the set for the life of the process, although the reply
            // states 3600 seconds. The refresh token is not stored, and only the
            // authorization_code grant is accepted above, so a refresh request always gets
            // invalid_grant.
            Reply(context, 200, new { access_token = token, refresh_token = Guid.NewGuid().ToString("N"), token_type = "Bearer", expires_in = 3600 });
        }

        bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") && tokens.Contains(header.Substring("Bearer ".Length));
        }

        void StartImport(HttpListenerContext context, string scene)
        {
            var assets = ((object[])Body(context.Request)["assets"]).Cast<Dictionary<string, object>>().Select(a => (string)a["path"]).ToArray();
            if (assets.Any(a => a.Split('/').Contains("..")))
            {
                Reply(context, 400, new { message = "Invalid asset path." });
                return;
            }
            var uploadId = Guid.NewGuid().ToString("N");
            uploads[uploadId] = (scene, assets);
            Directory.CreateDirectory(Path.Combine(ScenesFolder, ".uploads", uploadId));
            Reply(context, 200, new
            {
                uploadId,
                assets = assets.Select((a, i) => new { path = a, uploadUrl = $"{CloudUrl}/upload/{uploadId}/{i}" }).ToArray(),
            });
        }

        void Upload(HttpListenerContext context, string target)
        {
            UploadAttempts++;
            var parts = target.Split('/');
            if (parts.Length != 2 || !uploads.ContainsKey(parts[0]) || !int.TryParse(parts[1], out var index))
            {
                Reply(context, 404, new { message = "Unknown upload." });
                return;
            }
            if (RejectUploads)
            {
                ReplyText(context, 403, "Upload rejected.");
                return;
            }
            if (FailUploads > 0)
            {
                FailUploads--;
                ReplyText(context, 503, "Service unavailable, try again.");
                return;
            }
            using (var file = File.Create(Path.Combine(ScenesFolder, ".uploads", parts[0], index.ToString())))
            {
                context.Request.InputStream.CopyTo(file);
            }
            Reply(context, 200, new { });
        }

        void CommitImport(HttpListenerContext context, string scene, string uploadId)
        {
            if (!uploads.TryGetValue(uploadId, out var upload) || upload.scene != scene)
            {
                Reply(context, 404, new { message = "Unknown upload." });
                return;
            }
            var folder = Path.Combine(ScenesFolder, ".uploads", uploadId);
            var missing = upload.paths.Where((p, i) => !File.Exists(Path.Combine(folder, i.ToString()))).FirstOrDefault();
            if (missing != null)
            {
                Reply(context, 409, new { message = "Asset not uploaded: " + missing });
                return;
            }
            for (var i = 0; i < upload.paths.Length; i++)
            {
                var destination = Path.Combine(SceneFolder(scene), upload.paths[i].TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(Path.Combine(folder, i.ToString()), destination, true);
            }
            Directory.Delete(folder, true);
            uploads.Remove(uploadId);
            Reply(context, 200, new { });
        }

        Dictionary<string, object> Body(HttpListenerRequest request) =>
            (Dictionary<string, object>)json.DeserializeObject(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());

        void Reply(HttpListenerContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        static void ReplyText(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
