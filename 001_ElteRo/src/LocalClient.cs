/*
 * Client that drives a local server through BaseClient requests: it creates and deletes scenes,
 * uploads scene assets and checks exporter version compatibility. UploadScene imports textures,
 * then buffers, then photometric files, and posts the scene JSON last with a 20-minute timeout.
 * Each response is disposed without its body being read.
 */
using System;
using System.IO;

namespace ElteRo {
    class LocalClient : BaseClient {
        public LocalClient(string serverUrl) : base(serverUrl) { }

        // POST /scenes/<scene name>/<requestPath>, make sure file is imported otherwise throw exception
        protected void RequestFileImport(string requestPath, string srcFilePath, string dstFileName, int timeoutSecs = DefaultTimeoutSecs) {
            Logger.Debug($"Requesting {requestPath} to import file {srcFilePath} as {dstFileName}");
            // Only the source path and the target file name are sent, not the file content.
            var args = new JsonRequestFileImportArgs {
                srcPath = srcFilePath,
                dstFileName = dstFileName
            };
            using (var response = PostJson(requestPath, args, timeoutSecs)) {
            }
        }

        public void DeleteScene(string sceneName) {
            Logger.Debug($"Deleting scene: {sceneName}");
            using (var response = Delete($"/scenes/{sceneName}/", timeoutSecs: DefaultTimeoutSecs)) {
            }
        }

        public void UploadScene(string sceneName, ExportContext context) {
            var textures = context.GetTextures();
            var bufferPaths = context.BufferPaths;
            var photometricFiles = context.photometricFiles.Values;
            var jsonScene = context.GetJsonScene();

            Logger.Info("Uploading scene assets to Fennorix");
            string sceneUrl = $"/scenes/{sceneName}/";

            foreach (var texture in textures) {
                // Textures go under raw/textures/ with their RawFileName.
                RequestFileImport(sceneUrl + "raw/textures/", texture.Path, texture.RawFileName);
            }
            foreach (var bufferPath in bufferPaths) {
                // Buffers keep their own file name under raw/, e.g. a path ending in a.bin is
                // imported as a.bin.
                RequestFileImport(sceneUrl + "raw/", bufferPath, Path.GetFileName(bufferPath));
            }
            foreach (var filePath in photometricFiles) {
                string requestPath = sceneUrl + "photometry/";
                Logger.Debug($"Requesting {requestPath} to import file {filePath}");
                // Photometric files send just a path, with no destination name.
                var args = new JsonRequestPathImportArgs {
                    path = filePath
                };
                using (var response = PostJson(requestPath, args, timeoutSecs: DefaultTimeoutSecs)) {
                }
            }

            // Posted after all asset imports, with a timeout of 20 * 60 = 1200 seconds.
            using (var response = PostJson($"{sceneUrl}import-native?source=Revit",
                                              jsonScene,
                                              timeoutSecs: 20 * 60)) {
            }
        }

        public void CreateScene(string sceneName) {
            var args = new JsonCreateSceneArgs { name = sceneName };
            using (var response = PostJson($"/scenes/", args, timeoutSecs: DefaultTimeoutSecs)) {
            }
        }

        private int GetExpectedExporterVersion() {
            using (var response = Get($"/status", timeoutSecs: DefaultTimeoutSecs)) {
                // .Result blocks until the body stream is available.
                var resp = JsonUtil.JsonFromStream<JsonStatusResponse>(response.Content.ReadAsStreamAsync().Result);
                return resp.revitExporterVersion;
            }
        }

        /// <summary>
        /// Any mismatch fails. If this exporter's version is 3 and the server expects 4, the first
        /// message is returned. If it expects 2, the second is returned. The message is null only
        /// on success.
        /// </summary>
        public bool CheckVersion(out string message) {
            int expectedVersion = GetExpectedExporterVersion();
            Logger.Debug($"Exporter version = {Env.ExporterVersion}, expected version = {expectedVersion}");
            if (Env.ExporterVersion < expectedVersion) {
                message = "The Fennorix add-in has been updated. Revit restart is required.";
                return false;
            }
            if (Env.ExporterVersion > expectedVersion) {
                message = "Fennorix has been updated and needs to be restarted. ";
                return false;
            }
            message = null;
            return true;
        }

        /// <summary>
        /// Wraps the source exception's message in a user-facing text that tells the user to check
        /// whether the server is running.
        /// </summary>
        protected override string ExporterExceptionMessage(Exception source) {
            return $"Fennorix communication error. Check if Fennorix is running.\n\nReason: {source.Message}";
        }
    }
}
