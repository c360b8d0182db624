using System;

using UnityEngine;

namespace TortaRix.Selfie.Internal 
{ 
    /// <summary>
    /// Interface for input data provider to a webcam.
    /// </summary>
    interface ITrackingSource
    {
        /// <summary>
        /// Call once per frame; size, buffers and readiness change only here.
        /// </summary>
        void Refresh();
        Texture texture { get; }
        Color32[] pixels { get; } // CPU request
        /// <summary>
        /// Zero until pixels exist; the address stays valid only while the buffer remains pinned.
        /// </summary>
        IntPtr pixelPtr { get; } // CPU request
        int width { get; }
        int height { get; }
        bool readyToTrack { get; }
        bool horizontalFlip { get; } // used only if textures are needed (visualization, render target)
        bool verticalFlip { get; } // used only if textures are needed (visualization, render target)
        /// <summary>
        /// Color is byte array [BGRA] or [RGBA] - right layout is result of visage SDK initialization. Value of colorSwizzle is used only to correct GetColor function.
        /// </summary>
        bool colorSwizzle { get; } 
        IntPtr textureUpdatePtr { get; }	// GPU request
        bool paused { get; set; }
        void GetPixel(ref Color color, int x, int y);
        void Release();
    }
}
