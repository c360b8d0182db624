/*
 * Holds gzip header constants: the two magic bytes, deflate method code 8, and the XFL byte at
 * offset 8 with its fastest and maximum-compression flags.
 */
namespace TortaRix.Selfie.Compression 
{ 
    internal static class GZipConstants
    {
        internal const int CompressionLevel_3 = 3;
        internal const int CompressionLevel_10 = 10;
        /// <summary>
        /// The gzip footer stores the uncompressed length modulo 2^32, so counted lengths wrap at
        /// this value.
        /// </summary>
        internal const long FileLengthModulo = 1L << 32;

        internal const byte ID1 = 0x1f;
        internal const byte ID2 = 0x8b;
        internal const byte Deflate = 8;
        internal const int Xfl_HeaderPos = 8;
        internal const byte Xfl_FastestAlgorithm = 4;
        internal const byte Xfl_MaxCompressionSlowestAlgorithm = 2;
    }
}
