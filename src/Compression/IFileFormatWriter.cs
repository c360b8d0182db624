/*
 * Declares format hooks that supply header and footer bytes and see each data chunk.
 */
namespace TortaRix.Selfie.Compression 
{ 
    internal interface IFileFormatWriter
    {
        byte[] GetHeader();
        void UpdateWithBytesRead(byte[] buffer, int offset, int bytesToCopy);
        byte[] GetFooter();
    }
}
