/*
 * Names the three DEFLATE block kinds by their header type codes 0, 1 and 2.
 */
namespace TortaRix.Selfie.Compression 
{ 
    internal enum BlockType
    {
        Uncompressed = 0,
        Static = 1,
        Dynamic = 2,
    }
}
