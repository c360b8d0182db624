namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// The platform-specific layer that fires when a platform is not supported.
    /// </summary>
    partial class PlatformNotSupported : IPlatformSpecific
    {
        /// <summary>
        /// Holds no state; interface members live in other parts of this partial class.
        /// </summary>
        public PlatformNotSupported()
        {
        }
    }
}
