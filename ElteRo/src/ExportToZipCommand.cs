/*
 * Exports the document's 3D view to a single ZIP file chosen by the user, with no server involved.
 * The method asks for a save path and a level of detail, and cancelling either dialog returns
 * Cancelled. It then builds the scene into temporary Storage and writes the texture files, the
 * geometry buffer files and the scene JSON into the archive. The archive closes before the Storage
 * is disposed, so the buffer files still exist while they are copied.
 */
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElteRo
{
    /// <summary>
    /// Read-only transaction mode: this export writes no scene attributes into the document.
    /// </summary>
    [TransactionAttribute(TransactionMode.ReadOnly)]
    public class ExportToZipCommand : ExportCommand
    {
        /// <summary>
        /// Copies the rest of the stream into a new entry; disposing the entry stream finishes that
        /// entry before the next one is created.
        /// </summary>
        private static void WriteZipEntry(ZipArchive zipArchive, string entryName, Stream stream)
        {
            using (var zipStream = zipArchive.CreateEntry(entryName).Open())
            {
                stream.CopyTo(zipStream);
            }
        }

        internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
        {
            Logger.Info("Export type: to ZIP");

            backgroundTransferStarted = false;

            // For a document at C:\x\House.rvt this suggests "House.zip".
            var suggestedName = Path.GetFileNameWithoutExtension(document.PathName) + ".zip";
            string zipPath;
            if (!ExportToZipDialogs.ShowFileSaveDialog("Save ZIP", "ZIP files (*.zip)|*.zip", suggestedName, out zipPath))
            {
                // Save dialog canceled.
                return Result.Cancelled;
            }
            Logger.Info("ZIP path: " + zipPath);

            int levelOfDetail;
            if (!ExportToZipDialogs.ShowIntInputBox("Level of detail (0-15)", DefaultLevelOfDetail, out levelOfDetail))
            {
                return Result.Cancelled;
            }
            Logger.Info("Level of detail: " + levelOfDetail);

            using (var storage = new Storage())
            {
                // ZIP export always includes the sun and the view, because no scene on any server
                // is involved.
                var context = BuildScene(document, view, levelOfDetail, includeSun: true, includeView: true, storage: storage);

                Logger.Info("Compressing scene assets into ZIP: " + zipPath);

                // FileMode.Create overwrites any existing file at the chosen path.
                using (var archiveStream = new FileStream(zipPath, FileMode.Create))
                using (var zipArchive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
                {
                    foreach (var texture in context.GetTextures())
                    {
                        using (var textureStream = File.OpenRead(texture.Path))
                        {
                            // Textures go under raw/textures/ with their raw file names, and
                            // buffers go directly under raw/, so the archive mirrors the paths the
                            // scene JSON refers to.
                            WriteZipEntry(zipArchive, "raw/textures/" + texture.RawFileName, textureStream);
                        }
                    }

                    foreach (var path in context.BufferPaths)
                    {
                        using (var bufferStream = File.OpenRead(path))
                        {
                            WriteZipEntry(zipArchive, "raw/" + Path.GetFileName(path), bufferStream);
                        }
                    }

                    // scene.json is written last and sits at the archive root.
                    var sceneStream = JsonUtil.JsonToMemoryStream(context.GetJsonScene());
                    WriteZipEntry(zipArchive, "scene.json", sceneStream);
                }
            }
            return Result.Succeeded;
        }
    }
}
