/*
 * Counts files and bytes; KBytes truncates, e.g. 1535 bytes gives 1.
 */
namespace ElteRo
{
	public class UploadProgress
	{
		public int Files { get; set; }
		public long Bytes { get; set; }
		public long KBytes { get { return Bytes / 1024; } }
	}
}
