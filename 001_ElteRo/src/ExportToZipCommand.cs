/*
 * Exports the scene into a single ZIP file chosen by the user. It asks for a save path and then a
 * level of detail, and cancelling either prompt cancels the command. The scene is built into
 * temporary storage with the sun included. Its files are copied into the archive before the
 * storage is disposed.
 */
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElteRo
{
	/// <summary>
	/// Because the transaction is ReadOnly, no scene settings are written back to the document,
	/// unlike the app and cloud commands.
	/// </summary>
	[Transaction(TransactionMode.ReadOnly)]
	public class ExportToZipCommand : ExportCommand
	{
		/// <summary>
		/// Copies the stream from its current position into a new entry. The entry stream is closed
		/// before the next entry is created.
		/// </summary>
		private static void WriteZipEntry(ZipArchive zipArchive, string entryName, Stream stream)
		{
			using (Stream zipEntryStream = zipArchive.CreateEntry(entryName).Open())
			{
				stream.CopyTo(zipEntryStream);
			}
		}

        internal override Result Export(Document document, View3D view, out bool backgroundTransferStarted)
		{
			Logger.Info("Export type: to ZIP");

			backgroundTransferStarted = false;
			string initialFileName = Path.GetFileNameWithoutExtension(document.PathName) + ".zip";
			if (!ExportToZipDialogs.ShowFileSaveDialog("Save ZIP", "ZIP files (*.zip)|*.zip", initialFileName, out string zipPath))
			{
				return Result.Cancelled;
			}
			Logger.Info($"ZIP path: {zipPath}");

			int lod;
			if (!ExportToZipDialogs.ShowIntInputBox("Level of detail (0-15)", DefaultLevelOfDetail, out lod))
			{
				return Result.Cancelled;
			}
			Logger.Info($"Level of detail: {lod}");

			using (var storage = new Storage())
			{
				ExportContext context = BuildScene(document, view, lod, true, true, storage);

				Logger.Info($"Compressing scene assets into ZIP: {zipPath}");
				// FileMode.Create overwrites an existing file. Textures go under raw/textures/,
				// geometry buffers under raw/ by file name, and scene.json at the root.
				using (FileStream fileStream = new FileStream(zipPath, FileMode.Create))
				{
					using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
					{
						foreach (Texture texture in context.GetTextures())
						{
							using (Stream textureStream = File.OpenRead(texture.Path))
							{
								WriteZipEntry(zipArchive, "raw/textures/" + texture.RawFileName, textureStream);
							}
						}
						foreach (string path in context.BufferPaths)
						{
							using (Stream bufferStream = File.OpenRead(path))
							{
								WriteZipEntry(zipArchive, "raw/" + Path.GetFileName(path), bufferStream);
							}
						}
						Stream stream = JsonUtil.JsonToMemoryStream(context.GetJsonScene());
						WriteZipEntry(zipArchive, "scene.json", stream);
					}
				}
			}
			return Result.Succeeded;
		}
	}
}
