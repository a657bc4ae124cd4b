/*
 * Uploads an exported scene to the cloud service in three phases. First it maps each local
 * texture, buffer and photometric file, plus the written scene JSON, to a cloud path. Next it
 * posts the list of cloud paths to start an import and receives an upload URL for each asset.
 * Finally it uploads all files in parallel and posts the upload id to commit the import. File
 * uploads use a separate HttpClient that carries neither the authorization header nor the shared
 * request header, retry transient failures with doubling delays, and report progress through
 * callbacks. Login must succeed first, so that the main client sends the OAuth token on the start
 * and commit requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace ElteRo
{

	internal class CloudClient : BaseClient
	{
		private readonly HttpClient uploadClient = new HttpClient();
		private readonly MediaTypeHeaderValue uploadMimeType = MediaTypeHeaderValue.Parse("application/binary");
		/// <summary>
		/// Total number of attempts per file, including the first one.
		/// </summary>
		private const int UploadRetries = 3;
		/// <summary>
		/// Base of the backoff delay, which doubles with each failed attempt.
		/// </summary>
		private TimeSpan initialDelay = TimeSpan.FromSeconds(5);
		private const string jsonFileName = "scene.json";

		[DataContract]
		private class AssetRequest
		{
			[DataMember(Name = "path")]
			public string path;
		}

		[DataContract]
		private  class SceneUploadRequest
		{
			[DataMember(Name = "assets")]
			public AssetRequest[] assets;
		}

		[DataContract]
		private class AssetResponse
		{
			[DataMember(Name = "path")]
			public string path;

			[DataMember(Name = "uploadUrl")]
			public string uploadUrl;
		}

		[DataContract]
		private class SceneUploadResponse
		{
			[DataMember(Name = "uploadId")]
			public string uploadId;

			[DataMember(Name = "assets")]
			public AssetResponse[] assets;
		}

		public CloudClient(string serverUrl) : base(serverUrl)
		{
		}

		protected async Task UploadFileAsync(string srcFilePath, string dstUrl, Action<UploadProgress> addProgress)
		{
			Logger.Debug("Uploading " + srcFilePath + " to " + dstUrl);
			FileInfo fileInfo = new FileInfo(srcFilePath);
			using (FileStream file = File.OpenRead(srcFilePath))
			{
				StreamContent content = new StreamContent(file);
				content.Headers.ContentType = uploadMimeType;
				content.Headers.ContentLength = fileInfo.Length;

				int attempt = 0;
				bool retry = true;
				while (retry)
				{
					attempt++;
					// retry is decided before each attempt: with 3 attempts, failures on attempts
					// 1 and 2 are retried and attempt 3 is the last.
					retry = attempt < UploadRetries;
					try
					{
						using (var res = await uploadClient.PutAsync(dstUrl, content))
						{
							if (res.IsSuccessStatusCode)
							{
								Logger.Debug("Upload " + srcFilePath + " finished.");
								// Progress is reported once per file, and only after that file has
								// fully succeeded.
								addProgress(new UploadProgress { Files = 1, Bytes = fileInfo.Length });
								break;
							}
							else
							{
								// All server errors (5xx) are considered to be transient. Our server uses 503
								// when something goes wrong. In addition to those also 408 (Request Timeout) and
								// 409 (Conflict) are retried.
								int statusCode = (int)res.StatusCode;
								// Other 4xx codes stop retrying; EnsureSuccessStatusCode then
								// throws into the catch below, which logs and rethrows.
								if (!(statusCode == 408 || statusCode == 409 || statusCode >= 500))
								{
									retry = false;
								}
								res.EnsureSuccessStatusCode();
							}
						}
					}
					catch (HttpRequestException ex)
					{
						// Backoff doubles from initialDelay: attempt 1 waits 10 s, 2 waits 20 s.
						TimeSpan delay = TimeSpan.FromTicks((long)(Math.Pow(2.0, attempt) * initialDelay.Ticks));
						string reason = retry ? $"will retry after {delay}" : "giving up";
						Logger.Exception($"Uploading {srcFilePath} failed (attempt {attempt}/{UploadRetries}, {reason}.", ex);
						// The last failure is rethrown, so the upload task fails and the import is
						// not committed.
						if (!retry)
						{
							throw;
						}
						// The delay is awaited, so no thread is blocked between attempts.
						await Task.Delay(delay);
					}
				}
			}
		}

		public void UploadScene(string sceneName, ExportContext context, Action<UploadProgress> reportFileCount, Action<UploadProgress> addProgress)
		{
			Texture[] textures = context.GetTextures();
			string[] buffers = context.BufferPaths;
			Dictionary<Tuple<string, string>, string>.ValueCollection photometric = context.photometricFiles.Values;
			JsonScene jsonScene = context.GetJsonScene();

			string scenePath = "/scenes/" + sceneName + "/draft/import";
			Logger.Info("Uploading scene assets to Fennorix cloud (" + scenePath + ")");

			Dictionary<string, string> assetsMapping = new Dictionary<string, string>();

			// Keeps the first local path for a cloud path and logs later duplicates, so of two
			// textures with the same RawFileName only the first is uploaded.
			void tryAddMapping(string cloudPath, string localPath)
			{
				if (assetsMapping.ContainsKey(cloudPath))
				{
					Logger.Warn("asset mapping already contains " + cloudPath + "! Old value: " + assetsMapping[cloudPath] + " New Value: " + localPath);
					return;
				}
				Logger.Debug("adding " + cloudPath+ " => " + localPath + " to asset mapping");
				assetsMapping.Add(cloudPath, localPath);
			}

			foreach (Texture texture in textures)
			{
				string cloudPath = "/raw/textures/" + texture.RawFileName;
				string localPath = texture.Path;
				tryAddMapping(cloudPath, localPath);
			}
			foreach (string buffer in buffers)
			{
				// Buffers and photometric files are keyed by file name alone, so same-named files
				// from different folders fall under the duplicate rule above.
				string cloudPath = "/raw/" + Path.GetFileName(buffer);
				string localPath =  buffer;
				tryAddMapping(cloudPath, localPath);
			}
			foreach (string photometricPath in photometric)
			{
				string cloudPath = "/photometry/" + Path.GetFileName(photometricPath);
				string localPath = photometricPath;
				tryAddMapping(cloudPath, localPath);
			}
			// The scene JSON is written to storage first, so it can be measured and uploaded like
			// any other asset.
			using (FileStream jsonSceneFile = context.storage.CreateFile(jsonFileName))
			{
				JsonUtil.JsonToStream(jsonSceneFile, jsonScene);
			}
			// Add is used directly because this key cannot clash with the /raw, /raw/textures and
			// /photometry paths above.
			assetsMapping.Add("/scene.json", context.storage.GetPath(jsonFileName));

			AssetRequest[] assetRequests = assetsMapping
				.Keys
				.Select(path => new AssetRequest { path = path })
				.ToArray();

			SceneUploadResponse startUploadResponse = null;

			Logger.Debug("Sending scene start upload request");
			using (HttpResponseMessage res = PostJson(scenePath, new SceneUploadRequest
			{
				assets = assetRequests
			}))
			{
				// The response lists the assets to upload with their URLs. Each asset is later
				// looked up by its returned path, so a path that was not in the request throws
				// KeyNotFoundException.
				startUploadResponse = JsonUtil.JsonFromStream<SceneUploadResponse>(res.Content.ReadAsStreamAsync().Result);
			}
			List<AssetResponse> assets = startUploadResponse.assets.ToList();
			Logger.Debug(string.Format("Received response, starting to upload {0} assets", assets.Count));

			// The byte total is the sum of the local file sizes of the assets the server asked
			// for, computed before any upload starts.
			reportFileCount(new UploadProgress
			{
				Files = assets.Count,
				Bytes = assets.Select(asset => new FileInfo(assetsMapping[asset.path]).Length).Sum()
			});

			// Every upload starts at once as its own task, with no limit on parallelism.
			Task[] uploadTasks = assets
				.Select(asset => Task.Run(() => UploadFileAsync(assetsMapping[asset.path], asset.uploadUrl, addProgress)))
				.ToArray();
			Logger.Debug("Wainting for all uploads to finish");

			// WaitAll throws AggregateException if any upload failed and returns false only after
			// 60 minutes, so the commit below runs only when every file has uploaded.
			if (!Task.WaitAll(uploadTasks, TimeSpan.FromMinutes(60)))
			{
				throw new Exception("Not all uploads finished successfully");
			}

			// Commits the import by posting the upload id with no body and a 120-second timeout.
			// The response is disposed at once.
			using (MakeHttpRequestAndEnsureSuccess(() => httpClient.PostAsync(this.ServerUrl + scenePath + "/" + startUploadResponse.uploadId, null), 120))
			{
			}
		}

		/// <summary>
		/// Returns true if login process succeeded.
		/// </summary>
		public bool Login(string rootUrl, out string message)
		{
			string saveFilename = Env.PrepareOAuth2KeySaveFilename();
			try
			{
				OAuth2 oauth = null;
				try
				{
					// A missing or unreadable token file falls through to a fresh sign-in.
					if (File.Exists(saveFilename))
					{
						oauth = OAuth2.LoadFromFile(saveFilename);
					}
				}
				catch
				{
					// ignore
					oauth = null;
				}
				// Saved tokens that belong to a different root URL are discarded.
				if (oauth == null || oauth.rootUrl != rootUrl)
				{
					oauth = new OAuth2(rootUrl);
				}
				// SignIn returning false is reported as a cancelled export.
				if (!oauth.SignIn())
				{
					message = "Export cancelled";
					return false;
				}
				// The token goes on the shared client, so later Get, PostJson and commit calls are
				// authenticated. The upload client does not receive it.
				this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(oauth.TokenType, oauth.AccessToken);
				Logger.Info("Setting authorization header and saving tokens");
				oauth.SaveToFile(saveFilename);
				message = "";
				return true;
			}
			catch (Exception ex)
			{
				// Any failure, including one while saving tokens, returns false with the
				// exception's message.
				message = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Returns true if server API version is compatible with the exporter.
		/// </summary>
		public bool CheckVersion(out string message)
		{
			try
			{
				// A successful GET on the root path counts as compatible, and no version value is
				// compared.
				using (this.Get("/"))
				{
					message = "";
					return true;
				}
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}
		}

		protected override string ExporterExceptionMessage(Exception source)
		{
			return "Fennorix Cloud network communication error. \n\nReason: " + source.Message;
		}
	}

}
