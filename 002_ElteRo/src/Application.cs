using Autodesk.Revit.UI;

namespace ElteRo
{
	/// <summary>
	/// Revit add-in entry point; shutdown has nothing to release.
	/// </summary>
	class Application : IExternalApplication
	{

		public Result OnShutdown(UIControlledApplication app)
		{
			return Result.Succeeded;
		}

	}

}
