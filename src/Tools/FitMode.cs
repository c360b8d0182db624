namespace TortaRix.Selfie.Tools 
{ 
    /// <summary>
    /// Defines the overflow behaviour of the aligned 2D display component in case of different canvas and texture aspect ratios.
    /// </summary>
    public enum FitMode
    {
        /// <summary>
        /// Stretches the texture to fill canvas completely, overflowing on one axis if necessary.
        /// </summary>
        AspectFill, 

        /// <summary>
        /// Scales the texture to fill the canvas completely with possible empty areas adjusting the canvas size to match texture aspect ratio.
        /// </summary>
        AspectFit,
    }
}
