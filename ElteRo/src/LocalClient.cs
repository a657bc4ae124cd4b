/*
 * Drives a local server over HTTP through the inherited PostJson, Delete and Get calls to create,
 * delete and fill scenes and to compare versions. An upload first sends one import request per
 * texture, buffer file and photometric file, then posts the whole scene JSON to import-native once
 * every asset request has returned. Responses are disposed unread, except the status response used
 * by the version check.
 */
using System;
using System.IO;

namespace ElteRo {
	class LocalClient : BaseClient {
		public LocalClient(string serverUrl) : base(serverUrl) {
		}

		/// <summary>
		/// The server is given a local source path and a destination name rather than file
		/// contents, and the empty using block only disposes the response.
		/// </summary>
		protected void RequestFileImport(string requestPath, string srcFilePath, string dstFileName, int timeoutSecs = DefaultTimeoutSecs) {
			Logger.Debug($"Requesting { requestPath } to import file { srcFilePath } as { dstFileName }");
			var args = new JsonRequestFileImportArgs { srcPath = srcFilePath, dstFileName = dstFileName };
			using (PostJson(requestPath, args, timeoutSecs)) { }
		}

		public void DeleteScene(string sceneName) {
			Logger.Debug("Deleting scene: " + sceneName);
			using (Delete("/scenes/" + sceneName + "/")) { }
		}

		public void UploadScene(string sceneName, ExportContext context) {
			var textures = context.GetTextures();
			var bufferFiles = context.BufferPaths;
			var photometricFiles = context.photometricFiles.Values;
			var jsonScene = context.GetJsonScene();

			Logger.Info("Uploading scene assets to Fennorix");
			var path = "/scenes/" + sceneName + "/";
			// Textures go to raw/textures/ under their RawFileName, while buffer files go to raw/
			// under their own file names.
			foreach (Texture tex in textures) {
				RequestFileImport(path + "raw/textures/", tex.Path, tex.RawFileName);
			}
			foreach (string bufferPath in bufferFiles) {
				RequestFileImport(path + "raw/", bufferPath, Path.GetFileName(bufferPath));
			}
			// Photometric files are sent as a bare path with no destination name, unlike the other
			// assets.
			foreach (var photometricPath in photometricFiles) {
				Logger.Debug($"Requesting { path }photometry/ to import file { photometricPath }");
				var args = new JsonRequestPathImportArgs { path = photometricPath };
				using (PostJson(path + "photometry/", args)) { }
			}
			// The scene import gets a 1200-second timeout instead of the default used for asset
			// requests.
			using (PostJson(path + "import-native?source=Revit", jsonScene, timeoutSecs: 1200)) { }
		}

		public void CreateScene(string sceneName) {
			var args = new JsonCreateSceneArgs {
				name = sceneName
			};

			using (PostJson("/scenes/", args)) { }

		}

		int GetExpectedExporterVersion() {
			using (var response = Get("/status")) {
				// .Result blocks the calling thread until the status body stream is available.
				var status = JsonUtil.JsonFromStream<JsonStatusResponse>(response.Content.ReadAsStreamAsync().Result);

				return status.revitExporterVersion;
			}
		}

		public bool CheckVersion(out string message) {
			var expectedVersion = GetExpectedExporterVersion();
			Logger.Debug($"Exporter version = {Env.ExporterVersion}, expected version = {expectedVersion}");
			// Any mismatch fails: exporter 3 with expected 4 asks for a host restart, exporter 5
			// with expected 4 asks for a server restart, and message is null only when both are
			// equal.
			if (Env.ExporterVersion < expectedVersion) {
				message = "The Fennorix add-in has been updated. Revit restart is required.";
				return false;
			} else if (Env.ExporterVersion > expectedVersion) {
				message = $"Fennorix has been updated and needs to be restarted. ";
				return false;
			} else {
				message = null;
				return true;
			}
		}

		protected override string ExporterExceptionMessage(Exception source) {
			return "Fennorix communication error. Check if Fennorix is running.\n" +
				"\nReason: " + source.Message;
		}
	}
}
