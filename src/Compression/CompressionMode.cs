/*
 * Chooses between decompressing and compressing; Decompress is the default value 0.
 */
namespace TortaRix.Selfie.Compression 
{ 
    internal enum CompressionMode
    {
        Decompress,
        Compress,
    }
}
