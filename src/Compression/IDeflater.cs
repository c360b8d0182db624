/*
 * Declares a disposable compressor that takes input through SetInput and gives compressed bytes
 * through GetDeflateOutput and Finish.
 */
using System;

namespace TortaRix.Selfie.Compression
{
    internal interface IDeflater : IDisposable
    {
        bool NeedsInput();
        void SetInput(byte[] inputBuffer, int startIndex, int count);
        int GetDeflateOutput(byte[] outputBuffer);
        bool Finish(byte[] outputBuffer, out int bytesRead);
    }
}
