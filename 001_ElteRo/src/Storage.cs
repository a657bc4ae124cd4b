/*
 * Creates a randomly named scratch directory under the local application data Temp folder at
 * construction, hands out paths and new files inside it, and deletes the whole directory
 * recursively when disposed. The finalizer passes false, so an undisposed instance only marks
 * itself disposed and leaves its directory on disk.
 */
using System;
using System.IO;

namespace ElteRo
{
	class Storage : IDisposable
	{
		#region IDisposable Support
		private string directory;
		private bool disposedValue = false; // Detects redundant calls

		public Storage()
		{
			string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		directory = Path.Combine(localAppDataPath, "Temp", "Fennorix", "revit-exporter", Path.GetRandomFileName());
		Directory.CreateDirectory(directory);
		}

		public string GetPath(string name)
		{
			return Path.Combine(directory, name);
		}

		public FileStream CreateFile(string name)
		{
			return File.Create(GetPath(name));
		}

		public string GetTempTexturePath()
		{
			// Only builds a fresh random name inside the directory; no file is created here.
			return Path.Combine(directory, Path.GetRandomFileName());
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					try
					{
						// Recursive delete; any failure is logged rather than thrown, so disposing
						// never raises.
						Directory.Delete(directory, true);
					}
					catch (Exception e)
					{
						Logger.Exception("Error deleting storage directory: " + directory, e);
					}
					directory = null;
				}

				disposedValue = true;
			}
		}

		~Storage()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
