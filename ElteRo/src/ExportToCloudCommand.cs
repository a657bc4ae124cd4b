using System;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElteRo
{
    [TransactionAttribute(TransactionMode.Manual)]
    class ExportToCloudCommand : ExportToAppCommand
    {
        /// <summary>
        /// The override is returned with trailing slashes removed, so "/api/v1" is appended without
        /// a double slash. An empty variable gives a relative "/api/v1".
        /// </summary>
        protected override string RootUrl
        {
            get
            {
                // Can be overridden in environment variable, useful for debugging
                var overrideUrl = Environment.GetEnvironmentVariable("FENNORIX_REVIT_URL");
                return overrideUrl == null ? "https://cloud.fennorix.com" : overrideUrl.TrimEnd('/');
            }
        }

        protected override string ServerUrl
        {
            get { return RootUrl + "/api/v1"; }
        }

        internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
        {
            Logger.Info("Export type: to cloud");

            CloudClient client = null;
            Storage storage = null;
            backgroundTransferStarted = false;

            try
            {
                // Initialize and early check cloud connection
                client = new CloudClient(ServerUrl);
                storage = new Storage();
                string error;
                // Login must come before CheckVersion. Each early return leaves cleanup to the
                // finally block because no transfer has started.
                if (!client.Login(RootUrl, out error))
                {
                    TaskDialog.Show("Error", error);
                    return Result.Failed;
                }
                if (!client.CheckVersion(out error))
                {
                    Logger.Error(error);
                    // The detailed error goes only to the log; the user sees a fixed upgrade
                    // message.
                    TaskDialog.Show("Error", "This version of exporter plugin is not supported anymore, please upgrade to be able to export to Fennorix cloud");
                    return Result.Failed;
                }

                // Check if this export is new Revit scene, or should we update existing cloud scene.
                // By project info or family name check if this scene belongs known scenes.
                var sceneInfoElement = document.IsFamilyDocument ? (Element)document.OwnerFamily : document.ProjectInformation;
                string sceneName;
                bool updateScene;
                int levelOfDetail;
                bool includeSun;
                // Here updateScene only sets the dialog's initial choice. Unlike the local export,
                // this path never checks that the scene exists and never creates it before
                // building.
                if (Attributes.GetSceneAttributes(sceneInfoElement, out sceneName, out levelOfDetail, out includeSun))
                {
                    // Scene attributes already exist, treat this as a repeated export
                    updateScene = true;
                }
                else
                {
                    // Scene attributes don't exist, this is the first export
                    updateScene = false;
                    sceneName = Sanitize.SaneSceneName(System.IO.Path.GetFileNameWithoutExtension(document.PathName));
                    levelOfDetail = DefaultLevelOfDetail;
                    includeSun = true;
                }

                // Show export options dialog with sanitized values
                if (!ExportToAppDialog.Execute(ref updateScene, ref sceneName, ref levelOfDetail, ref includeSun)) {
                    // Canceled
                    return Result.Cancelled;
                }

                Logger.Info("Export will " + (updateScene ? "update" : "create") + " scene");
                Logger.Info("Scene name: " + sceneName);
                Logger.Info("Level of detail: " + levelOfDetail);
                Logger.Info("Include Sun: " + includeSun);

                var context = BuildScene(document, view, levelOfDetail, includeSun, !updateScene, storage);

                // If above export was successful then save export options into scene attributes
                Attributes.SetSceneAttributes(document, sceneInfoElement, sceneName, levelOfDetail, includeSun);

                var uploadWindow = new SummaryWindow();

                uploadWindow.FillFromContext(context);
                // Unlike the local export, no transfer-start call is made here; the cloud start
                // callback does it once the upload begins.
                uploadWindow.Show();

                Task.Factory.StartNew(() => BackgroundTransfer(uploadWindow, client, storage, sceneName, context), TaskCreationOptions.LongRunning);
            
                // Background transfer will handle all remaining work
                backgroundTransferStarted = true;
                return Result.Succeeded;
            }
            finally
            {
                // If background transfer started, leave all clean-up for done by it
                if (!backgroundTransferStarted)
                {
                    client?.Dispose();
                    storage?.Dispose();
                }
            }
        }

        /// <summary>
        /// On failure nothing is deleted on the server, unlike the local export's cleanup of a
        /// newly created scene.
        /// </summary>
        void BackgroundTransfer(SummaryWindow window, CloudClient client, Storage storage, string sceneName, ExportContext context)
        {
            try
            {
                // Both callbacks run on the transfer thread, so each one is marshalled to the
                // window.
                client.UploadScene(sceneName, context,
                                   progress => window.ActionFromThread(() => window.CloudTransferStart(progress)),
                                   progress => window.ActionFromThread(() => window.CloudTransferProgress(progress)));

                // RootUrl is read again here on the background thread, so a changed environment
                // variable would give a different address.
                window.ActionFromThread(() => window.CloudTransferFinish(RootUrl));
            }
            catch (Exception e)
            {
                Logger.Exception(e.Message, e);
                window.ActionFromThread(() => window.TransferFailed(e.Message));
            }
            finally
            {
                client.Dispose();
                storage.Dispose();
                Logger.Close();
                CommandLock.Release();
            }
        }
    }
}
