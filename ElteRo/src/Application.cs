/*
 * Registers a Revit ribbon panel with push buttons that launch the export commands, and fails
 * startup when the environment could not be initialized.
 */
using System.Reflection;
using Autodesk.Revit.UI;

namespace ElteRo
{
	class Application : IExternalApplication
	{

		/// <summary>
		/// Adds the export buttons to the ribbon; the ZIP export is offered in development builds
		/// only.
		/// </summary>
		public Result OnStartup(UIControlledApplication app)
		{
			// Returning Failed here means no panel is created when Env's static constructor caught
			// an error.
			if (!Env.InitSucceeded)
			{
				return Result.Failed;
			}
			var panel = app.CreateRibbonPanel("Fennorix");
			AddButton(panel, "Export to Cloud", typeof(ExportToCloudCommand), Env.ButtonImageCloud);
			AddButton(panel, "Export to App", typeof(ExportToAppCommand), Env.ButtonImageComputer);
			if (Env.IsDevel)
			{
				AddButton(panel, "Export to ZIP", typeof(ExportToZipCommand), Env.ButtonImageComputer);
			}
			return Result.Succeeded;
		}

		static void AddButton(RibbonPanel panel, string text, System.Type command, object image)
		{
			// Each button runs the command class by its full name from this same assembly file.
			// The short class name is the button's internal name, so it must be unique within the
			// panel.
			panel.AddItem(new PushButtonData(command.Name, text, Assembly.GetExecutingAssembly().Location, command.FullName)
			{
				LargeImage = image,
			});
		}

		public Result OnShutdown(UIControlledApplication app)
		{
			return Result.Succeeded;
		}

	}

}
