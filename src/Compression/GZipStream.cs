using System.IO;

namespace TortaRix.Selfie.Compression
{
    /// <summary>
    /// The framework's gzip stream, opened with the package's CompressionMode.
    /// </summary>
    internal class GZipStream : System.IO.Compression.GZipStream
    {
        public GZipStream(Stream stream, CompressionMode mode)
            : base(stream, mode == CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress)
        {
        }
    }
}
