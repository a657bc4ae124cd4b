/*
 * Immutable pair of a full path and a file name without extension, with value equality and a
 * matching hash so equal textures work as dictionary or set keys.
 */
namespace ElteRo
{
	class Texture
	{
		readonly string path; //full path name
		readonly string rawFileName; //file name without extension

		public Texture(string path, string rawFileName)
		{
			this.path = path;
			this.rawFileName = rawFileName;
		}

		public string Path { get => path; }
		public string RawFileName { get => rawFileName; }

		public override bool Equals(object obj)
		{
			var texture = obj as Texture;
			return texture != null &&
					path == texture.path &&
					rawFileName == texture.rawFileName;
		}

		public override int GetHashCode()
		{
			// Both fields must be non-null here; equal textures always yield equal hashes.
			return path.GetHashCode() * 1001 * rawFileName.GetHashCode();
		}

		public override string ToString()
		{
			return $"Texture(\"{path}\",\"{rawFileName}\")";
		}
	}
}
