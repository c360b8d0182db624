namespace TortaRix.Selfie.Compression
{
    /// <summary>
    /// The input that IFileFormatReader reads headers and footers from; nothing reads one yet.
    /// </summary>
    internal class InputBuffer
    {
    }
}
