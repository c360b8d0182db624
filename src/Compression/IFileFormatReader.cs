/*
 * Declares format hooks that parse a header and footer from an InputBuffer, tally the data bytes,
 * and validate them.
 */
namespace TortaRix.Selfie.Compression 
{ 
    internal interface IFileFormatReader
    {
        bool ReadHeader(InputBuffer input);
        bool ReadFooter(InputBuffer input);
        void UpdateWithBytesRead(byte[] buffer, int offset, int bytesToCopy);
        void Validate();
    }
}
