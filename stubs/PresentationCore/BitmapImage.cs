// Stand-in for WPF's BitmapImage (PresentationCore), which Mono does not have. It keeps the
// image bytes read from the stream; nothing is decoded or drawn.
using System.IO;

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        Default,
        OnDemand,
        OnLoad,
        None,
    }

    public class BitmapImage
    {
        bool initializing;

        public Stream StreamSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public byte[] Bytes { get; private set; }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            if (!initializing || StreamSource == null)
            {
                throw new InvalidOperationException("BeginInit and StreamSource must come before EndInit.");
            }
            initializing = false;
            // OnLoad reads the whole stream now, so the caller may dispose it.
            var copy = new MemoryStream();
            StreamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }
}
