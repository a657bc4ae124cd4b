/*
 * Exports to the cloud service by reusing the local command's settings flow with a different
 * client. Export logs in, checks the plugin version, reads or defaults the scene settings,
 * confirms them in ExportToAppDialog and builds the scene. It then hands client and storage to
 * BackgroundTransfer on a worker task, which reports upload progress to the SummaryWindow and then
 * disposes everything, closes the logger and releases CommandLock.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ElteRo
{
	[Transaction(TransactionMode.Manual)]
	class ExportToCloudCommand : ExportToAppCommand
	{
		/// <summary>
		/// An environment variable can replace the default address. Trailing slashes are trimmed,
		/// so a value ending in "/" still gives a single separator when ServerUrl appends
		/// "/api/v1".
		/// </summary>
		protected override string RootUrl
		{
			get
			{
				string env = Environment.GetEnvironmentVariable("FENNORIX_REVIT_URL");
				return env != null ? env.TrimEnd('/') : "https://cloud.example";
			}
		}

		protected override string ServerUrl => RootUrl + "/api/v1";

		internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
		{
			Logger.Info("Export type: to cloud");

			CloudClient client = null;
			Storage storage = null;
			backgroundTransferStarted = false;
			try
			{
				client = new CloudClient(ServerUrl);
				storage = new Storage();
				if (!client.Login(RootUrl, out string message))
				{
					TaskDialog.Show("Error", message);
					return Result.Failed;
				}

				// The server's message goes only to the log; the user sees a fixed upgrade prompt
				// instead.
				if (!client.CheckVersion(out message))
				{
					Logger.Error(message);
					TaskDialog.Show("Error", "This version of exporter plugin is not supported anymore, please upgrade to be able to export to Fennorix cloud");
					return Result.Failed;
				}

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
					sceneName = Sanitize.SaneSceneName(System.IO.Path.GetFileNameWithoutExtension(document.PathName));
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
				// Unlike the local command, the scene is neither checked nor created here before
				// building.
				ExportContext context = BuildScene(document, view, lod, includeSun, !existentScene, storage);
				Attributes.SetSceneAttributes(document, element, sceneName, lod, includeSun);

				SummaryWindow window = new SummaryWindow();
				window.FillFromContext(context);
				window.Show();

				System.Threading.Tasks.Task.Factory.StartNew(() => BackgroundTransfer(window, client, storage, sceneName, context),
																System.Threading.Tasks.TaskCreationOptions.LongRunning);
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

		private void BackgroundTransfer(SummaryWindow window, CloudClient client, Storage storage, string sceneName, ExportContext context)
		{
			try
			{
				// The first callback switches the window into upload mode and the second reports
				// each progress step. The finish call receives RootUrl rather than the API
				// address.
				client.UploadScene(sceneName, context,
					progress => window.ActionFromThread(() => window.CloudTransferStart(progress)),
					progress => window.ActionFromThread(() => window.CloudTransferProgress(progress)));

				window.ActionFromThread(() => window.CloudTransferFinish(RootUrl));
			}
			catch (Exception exception)
			{
				Logger.Exception(exception.Message, exception);
				window.ActionFromThread(() => window.TransferFailed(exception.Message));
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
