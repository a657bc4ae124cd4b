/*
 * Gives each instance its own randomly named folder under the local application data Temp tree,
 * hands out paths and new files inside it, and deletes the folder with its contents when Dispose
 * is called. Only an explicit Dispose removes the folder; the finalizer passes false and just
 * marks the object disposed.
 */
using System;
using System.IO;

namespace ElteRo
{
    // Creates a temporary directory in Local Application Data folder and makes sure that
    // it's deleted when this object is disposed
    internal class Storage : IDisposable
    {
        private string directory;
        private bool disposedValue;

        public Storage()
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The random last segment keeps separate instances from sharing a folder, and
            // CreateDirectory also creates any missing parent folders.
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
            // Returns a new random name inside the folder on each call without creating the file.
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
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
