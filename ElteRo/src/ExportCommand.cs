using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElteRo
{

    /// <summary>
    /// The Revit API provides an interface for external commands to interact with the Revit database.
    /// It provides three levels of interface for external commands: 
    /// IExternalCommand, IExternalApplication and IExternalDBApplication. Our plugin simply implements 
    /// IExternalCommand that is identified as an external command by Revit.
    /// 
    /// This class is the command that will be initiated when the user click our plugin from Revit Add-In menu.
    /// 
    /// if Result.Failed/Cancelled is returned, Revit will roll back any change made by the command,
    /// as if the command was never run. Otherwise commited changes to database are saved into Revit model.
    /// </summary>
    public abstract class ExportCommand : IExternalCommand
    {
        /// <summary>
        /// Used when no level of detail has been stored for the project.
        /// </summary>
        internal const int DefaultLevelOfDetail = 8;

        internal abstract Result Export(Document document, View3D view, out bool backgroundTransferStarted);

		internal ExportContext BuildScene(Document document, View3D view, int levelOfDetail, bool includeSun, bool includeView, Storage storage)
        {
            Logger.Info("Building scene in Fennorix format");

			// Collection of warnings starts before the custom export runs.
			Logger.StartCollectingWarnings();

            ExportContext context = new ExportContext(document, view, levelOfDetail, includeSun, includeView, storage);
            CustomExporter exporter = new CustomExporter(document, context);
            //Normally, you want to include the geometric objects for custom export; otherwise only pure 
            //non-geometric filtering results will be exported.
            exporter.IncludeGeometricObjects = true;
            //Set to false to cause the export to keep exporting even if errors occur.
            exporter.ShouldStopOnError = false;
            //Export model using exporter.
            exporter.Export(view);

			Logger.Info("Scene built");

            return context;
        }

        #region Exit code handlers

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			// Only one export at a time; a second invocation fails without touching the lock.
			if (!CommandLock.Acquire())
			{
				Autodesk.Revit.UI.TaskDialog.Show("Export in progress", "An export is currently in progress. Wait for it to complete before starting a new one.");
				return Result.Failed;
			}
			bool backgroundTransferStarted = false;
			bool loggerOpened = false;
			try
			{
				// Set up logging
				Logger.Open();
				loggerOpened = true;

				// Check Revit state
				Document document = commandData.Application.ActiveUIDocument.Document;
				// Only a 3D active view can be exported.
				if (!(document.ActiveView is View3D view))
				{
					throw new ExporterException("You must be in 3D view to export the model.");
				}

				// Initial log message
				Logger.Info("Export command initiated, Revit " + document.Application.VersionNumber + ", project: " + document.PathName);
				Logger.Info("Fennorix version: " + Env.AppVersion + ", exporter version: " + Env.ExporterVersion.ToString() + ", exporter source: " + (Env.IsStoreAddIn ? "store" : "app"));

				// Background job will keep CommandLock locked and release it when the job is done.
				return Export(document, view, out backgroundTransferStarted);
            }
            catch (ExporterException ex)
			{
				Logger.Exception(ex.Message, ex);
				TaskDialog.Show("Export failed", "Export failed.\n\n" + ex.Message);
			}
			catch (Exception ex)
            {
				Logger.Exception(ex.Message, ex);
				TaskDialog.Show("Internal exporter error", "Export has encountered an internal error.\n\n" +
				                                              "Please report this error using the \"Help & Support\" tab of the Fennorix desktop application.\n\n" +
				                                              "Error: " + ex.Message);
            }
			finally
			{
				// Once a background transfer has started, the logger and lock are left for that
				// job to close and release.
				if (!backgroundTransferStarted)
				{
					if (loggerOpened)
					{
						Logger.Close();
					}
					CommandLock.Release();
				}
			}
			// Reached only after an exception was reported to the user.
			return Result.Failed;
		}

        #endregion
    }
}
