/*
 * Exports the model to a locally running server. Export checks the server version, reads the scene
 * settings stored on the document or falls back to defaults, and lets the user confirm them in
 * ExportToAppDialog. It then creates or checks the scene, builds it into temporary storage and
 * starts BackgroundTransfer on a worker task. Once that task starts it owns the client and
 * storage: it disposes them, closes the logger and releases CommandLock.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ElteRo
{
	[Transaction(TransactionMode.Manual)]
	public class ExportToAppCommand : ExportCommand
	{
		protected virtual string ServerUrl => "http://127.0.0.1:5000";

		protected virtual string RootUrl => ServerUrl;

		internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
		{
			Logger.Info("Export type: to app");

			backgroundTransferStarted = false;

			// The store build cannot export locally. The user may open the download page, but the
			// command fails either way.
			if (Env.IsStoreAddIn)
			{
				if (TaskDialog.Show("Fennorix", "The Fennorix desktop application is required for local export.\n\nWould you like to download the application now?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) == TaskDialogResult.Yes)
				{
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cloud.example/#download") { UseShellExecute = true });
					TaskDialog.Show("Fennorix", "The Fennorix download page has been opened in your web browser.\n\nOnce the installation is complete, restart Revit to enable local export.", TaskDialogCommonButtons.Ok);
				}
				return Result.Failed;
			}

			LocalClient client = null;
			Storage storage = null;
			try
			{
				client = new LocalClient(ServerUrl);
				storage = new Storage();
				if (!client.CheckVersion(out string message))
				{
					TaskDialog.Show("Error", message);
					return Result.Failed;
				}

				// Family documents keep scene settings on the family, and projects keep them on
				// the project information. The same element is written back after building.
				Element element = document.IsFamilyDocument ? document.OwnerFamily : (Element)document.ProjectInformation;
				bool existentScene;
				string sceneName;
				int lod;
				bool includeSun;
				if (Attributes.GetSceneAttributes(element, out sceneName, out lod, out includeSun))
				{
					existentScene = true;
				}
				else
				{
					existentScene = false;
					// With no stored settings, the dialog proposes a new scene named from the
					// sanitized file name, with the default level of detail and the sun on.
					sceneName = Sanitize.SaneSceneName(Path.GetFileNameWithoutExtension(document.PathName));
					lod = DefaultLevelOfDetail;
					includeSun = true;
				}
				if (!ExportToAppDialog.Execute(ref existentScene, ref sceneName, ref lod, ref includeSun))
				{
					return Result.Cancelled;
				}

				Logger.Info($"Export will {(existentScene ? "update" : "create")} scene");
				Logger.Info($"Scene name: {sceneName}");
				Logger.Info($"Level of detail: {lod}");
				Logger.Info($"Include Sun: {includeSun}");
				if (existentScene)
				{
					if (!client.DoesSceneExist(sceneName))
					{
						throw new ExporterException($"Scene '{sceneName}' does not exist.");
					}
				}
				else
				{
					Logger.Info("Creating scene");
					// The scene is created before building, so a failed upload can delete it again
					// in BackgroundTransfer.
					client.CreateScene(sceneName);
					Logger.Info("Created scene");
				}
				ExportContext context = BuildScene(document, view, lod, includeSun, !existentScene, storage);
				Attributes.SetSceneAttributes(document, element, sceneName, lod, includeSun);

				SummaryWindow window = new SummaryWindow();
				window.FillFromContext(context);
				window.LocalTransferStart();
				window.Show();

				Task.Factory.StartNew(() => BackgroundTransfer(window, client, storage, sceneName, context, existentScene), TaskCreationOptions.LongRunning);
				// This is set only after the task is queued, so if StartNew throws, the finally
				// block below still disposes client and storage.
				backgroundTransferStarted = true;
				return Result.Succeeded;
			}
			finally
			{
				if (!backgroundTransferStarted)
				{
					client?.Dispose();
					storage?.Dispose();
				}
			}
		}

		private void BackgroundTransfer(SummaryWindow window, LocalClient client, Storage storage, string sceneName, ExportContext context, bool existentScene)
		{
			try
			{
				client.UploadScene(sceneName, context);
				window.ActionFromThread(window.LocalTransferFinish);
			}
			catch (Exception exception)
			{
				Logger.Exception(exception.Message, exception);
				window.ActionFromThread(() => window.TransferFailed(exception.Message));
				// On failure, only a scene that this export created is removed; an existing scene
				// chosen for update is kept. A failed delete is only logged, so the cleanup in
				// finally still runs.
				if (!existentScene)
				{
					try
					{
						client.DeleteScene(sceneName);
						Logger.Info("Removed scene that has been exported only partially because of an error.");
					}
					catch (Exception deleteException)
					{
						Logger.Exception("Removing partially exported scene failed.", deleteException);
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
