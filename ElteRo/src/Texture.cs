/*
 * Immutable value pairing a file path with a raw file name, compared by both strings so that equal
 * pairs act as the same dictionary or set key.
 */
namespace ElteRo
{
    internal class Texture
    {
        private readonly string path;
        private readonly string rawFileName;

        public Texture(string path, string rawFileName)
        {
            this.path = path;
            this.rawFileName = rawFileName;
        }

        public string Path { get { return path; } }
        public string RawFileName { get { return rawFileName; } }

        public override bool Equals(object obj)
        {
            var texture = obj as Texture;
            return texture != null &&
                   path == texture.path &&
                   rawFileName == texture.rawFileName;
        }

        public override int GetHashCode()
        {
            // Equal textures give equal products, so hashing stays consistent with Equals; both
            // strings must be non-null here.
            return path.GetHashCode() * 1001 * rawFileName.GetHashCode();
        }

        public override string ToString()
        {
            return "Texture(\"" + path + "\",\"" + rawFileName + "\")";
        }
    }
}
