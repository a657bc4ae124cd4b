using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElteRo
{
    /// <summary>
    /// The command opens its own transactions; BuildScene and SetSceneAttributes run outside any
    /// transaction started by Revit.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class ExportToAppCommand : ExportCommand
    {
        /// <summary>
        /// Base address of the local desktop application; the cloud command overrides it to point
        /// at its API path.
        /// </summary>
        protected virtual string ServerUrl
        {
            get { return "http://127.0.0.1:5000"; }
        }

        /// <summary>
        /// Address shown to the user or used for login; here the same as ServerUrl, the cloud
        /// command gives them different values.
        /// </summary>
        protected virtual string RootUrl
        {
            get { return ServerUrl; }
        }

        /// <summary>
        /// Returns before the upload finishes. backgroundTransferStarted tells the caller that the
        /// client, storage, logger and command lock now belong to the background task.
        /// </summary>
        internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
        {
            bool updateScene;
            string sceneName;
            int levelOfDetail;
            bool includeSun;
            
            Logger.Info("Export type: to app");

            backgroundTransferStarted = false;

            // Check for Fennorix desktop app.
            if (Env.IsStoreAddIn)
            {
                // The store build always stops here with Failed, whatever the user answers; local
                // export never continues in this build.
                var downloadFennorix = TaskDialog.Show("Fennorix", "The Fennorix desktop application is required for local export.\n\nWould you like to download the application now?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);

                if (downloadFennorix == TaskDialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo("https://cloud.fennorix.com/#download") { UseShellExecute = true });
                    TaskDialog.Show("Fennorix", "The Fennorix download page has been opened in your web browser.\n\nOnce the installation is complete, restart Revit to enable local export.", TaskDialogCommonButtons.Ok);
                }
                
                return Result.Failed;
            }

            LocalClient client = null;
            Storage storage = null;

            try
            {
                // Initialize and early check fennorix connection
                client = new LocalClient(ServerUrl);
                string error;
                storage = new Storage();

                // Check if app is up and version is compatible
                if (!client.CheckVersion(out error)) {
                    TaskDialog.Show("Error", error);
                    return Result.Failed;
                }

                // Families have no ProjectInformation, so their scene settings are stored on the
                // owner family instead.
                var sceneInfoElement = document.IsFamilyDocument ? (Element)document.OwnerFamily : document.ProjectInformation;
                if (Attributes.GetSceneAttributes(sceneInfoElement, out sceneName, out levelOfDetail, out includeSun))
                {
                    // Scene attributes already exist, treat this as a repeated export
                    updateScene = true;
                }
                else
                {
                    // Scene attributes don't exist, this is the first export
                    updateScene = false;
                    // First export takes its default name from the file name. An unsaved document
                    // has an empty PathName, so the suggested name may be empty and the dialog
                    // will then block OK.
                    sceneName = Sanitize.SaneSceneName(System.IO.Path.GetFileNameWithoutExtension(document.PathName));
                    // Defaults sit in the middle of the dialog's 0 to 15 range.
                    levelOfDetail = DefaultLevelOfDetail;
                    includeSun = true;
                }

                // Show export options dialog with sanitized values
                if (!ExportToAppDialog.Execute(ref updateScene, ref sceneName, ref levelOfDetail, ref includeSun))
                {
                    // Canceled
                    return Result.Cancelled;
                }

                Logger.Info("Export will " + (updateScene ? "update" : "create") + " scene");
                Logger.Info("Scene name: " + sceneName);
                Logger.Info("Level of detail: " + levelOfDetail);
                Logger.Info("Include Sun: " + includeSun);

                if (updateScene)
                {
                    // Check that the scene that they want to update actually exists
                    if (!client.DoesSceneExist(sceneName))
                    {
                        // Thrown rather than returned, so the finally block still disposes the
                        // client and storage because no transfer has started.
                        throw new ExporterException("Scene '" + sceneName + "' does not exist.");
                    }
                }
                else
                {
                    Logger.Info("Creating scene");

                    // The actual scene is created here, it is done before export is done
                    // because of the API design i.e. scene cannot be created on "file commit"
                    client.CreateScene(sceneName);
                    
                    Logger.Info("Created scene");
                }

                // includeView is true only for a new scene, so an update does not replace the
                // scene's view.
                var context = BuildScene(document, view, levelOfDetail, includeSun, !updateScene, storage);

                // If above export was successful then save export options into scene attributes
                Attributes.SetSceneAttributes(document, sceneInfoElement, sceneName, levelOfDetail, includeSun);

                var uploadWindow = new SummaryWindow();

                uploadWindow.FillFromContext(context);
                uploadWindow.LocalTransferStart();
                uploadWindow.Show();

                // Runs on a dedicated thread so Revit stays responsive. Every UI change from that
                // thread has to go through ActionFromThread.
                Task.Factory.StartNew(() => BackgroundTransfer(uploadWindow, client, storage, sceneName, context, updateScene), TaskCreationOptions.LongRunning);

                // Set only after StartNew has queued the task, so the finally block cannot dispose
                // objects the task is still using.
                backgroundTransferStarted = true;
                return Result.Succeeded;
            }
            finally
            {
                // If background transfer has started, it will handle all clean-up.
                if (!backgroundTransferStarted)
                {
                    client?.Dispose();
                    storage?.Dispose();
                }
            }
        }

        /// <summary>
        /// Owns cleanup of everything Export handed over. The finally block releases CommandLock,
        /// so another export can start only after the upload ends.
        /// </summary>
        private void BackgroundTransfer(SummaryWindow window, LocalClient client, Storage storage, string sceneName, ExportContext context, bool updateScene)
        {
            try
            {
                client.UploadScene(sceneName, context);

                window.ActionFromThread(window.LocalTransferFinish);
            }
            catch (Exception e)
            {
                Logger.Exception(e.Message, e);
                window.ActionFromThread(() => window.TransferFailed(e.Message));

                // Only scenes created by this run are deleted. An existing scene that was being
                // updated is kept even when the upload fails.
                if (!updateScene)
                {
                    // If transferring failed because of some relatively trivial reason, initial export should be
                    // tried again instead of forcing them to give new name to the scene.
                    try
                    {
                        client.DeleteScene(sceneName);
                        Logger.Info("Removed scene that has been exported only partially because of an error.");
                    }
                    catch (Exception exception)
                    {
                        // Errors from the delete are logged and swallowed so they cannot hide the
                        // upload error already reported to the user.
                        Logger.Exception("Removing partially exported scene failed.", exception);
                    }
                }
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
