using System;
using System.Runtime.InteropServices;

using UnityEngine;

namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// TrackingSource for picture tracking. 
    /// </summary>
    class TextureTracking : ITrackingSource
    {
        /// <summary>
        /// Nothing is read here. The first Refresh reads the pixels, so the texture must be
        /// readable by then.
        /// </summary>
        public TextureTracking(Texture2D texture)
        {
            m_Texture = texture;
        }

        /// <summary>
        /// Release the texture.
        /// </summary>
        public void Release()
        {
            // The texture is only dropped, not destroyed.
            if (m_PixelHandle.IsAllocated)
                m_PixelHandle.Free();
            m_Texture = null;
        }

        /// <summary>
        /// Get pixel from the buffer that the tracker reads, which Refresh turned 180 degrees, so
        /// the tracker's UVs sample the pixel they were found at.
        /// </summary>
        /// <param name="color">Color of the pixel.</param>
        /// <param name="x">X axis coordinate (the texture's right to left).</param>
        /// <param name="y">Y axis coordinate (the texture's top to bottom).</param>
        public void GetPixel(ref UnityEngine.Color color, int x, int y)
        {
            // Out-of-range coordinates leave color unchanged.
            if (m_Pixels != null && x < width && x >= 0 && y < height && y >= 0)
                color = m_Pixels[width * y + x];
        }

        /// <summary>
        /// Exposes the texture
        /// </summary>
        public Texture texture { get { return m_Texture; } }

        /// <summary>
        /// Exposes the pixels
        /// </summary>
        public Color32[] pixels { get { return m_Pixels; } }

        /// <summary>
        /// Exposes the pointer to the pixels buffer (which is the tracking input data buffer).
        /// </summary>
        public IntPtr pixelPtr
        {
            get
            {
                if (m_Pixels != null && m_PixelHandle.IsAllocated)
                    return m_PixelHandle.AddrOfPinnedObject();
                else
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The width of the texture
        /// </summary>
        public int width { get { return m_Width; } }

        /// <summary>
        /// The height of the texture
        /// </summary>
        public int height { get { return m_Height; } }

        /// <summary>
        /// True once the texture pixels have been read and the size is known.
        /// </summary>
        public bool readyToTrack { get { return m_Initialized && m_Width != 0 && m_Height != 0; } }

        public bool horizontalFlip { get { return false; } }

        public bool verticalFlip { get { return false; } }

        public bool colorSwizzle { get { return false; } }

        public IntPtr textureUpdatePtr { get { return IntPtr.Zero; } }

        public void Refresh()
        {
            // Runs once; later edits to the texture are not picked up.
            if (m_Texture != null && !m_Initialized)
            {
                m_Width = m_Texture.width;
                m_Height = m_Texture.height;
                m_Initialized = true;
                m_Pixels = m_Texture.GetPixels32();

                // Swaps each pixel with its mirror through the image centre, turning the image 180
                // degrees. For 4x3, index 0 swaps with 11 and index 1 with 10.
                for (int row = 0; row < m_Height / 2; row++)
                    for (int column = 0; column < m_Width; column++)
                    {
                        int frontIndex = row * m_Width + column;
                        int backIndex = (m_Height - row - 1) * m_Width + (this.width - column - 1);
                        Color32 color = m_Pixels[frontIndex];
                        m_Pixels[frontIndex] = m_Pixels[backIndex];
                        m_Pixels[backIndex] = color;
                    }

                // With an odd height the middle row only needs a left-right mirror. An odd width
                // leaves its centre pixel in place.
                if (m_Height % 2 == 1)
                {
                    int middleRow = (m_Height / 2) * m_Width;
                    for (int column = 0; column < m_Width / 2; column++)
                    {
                        int frontIndex = middleRow + column;
                        int backIndex = middleRow + (m_Width - column - 1);
                        Color32 color = m_Pixels[frontIndex];
                        m_Pixels[frontIndex] = m_Pixels[backIndex];
                        m_Pixels[backIndex] = color;
                    }
                }

                // Pinned after rearranging, so the address given out covers the final layout;
                // freed in Release.
                m_PixelHandle = GCHandle.Alloc(m_Pixels, GCHandleType.Pinned);
            }
        }

        public bool paused
        {
            get
            {
                return m_Paused;
            }
            set
            {
                // Only stored; Refresh ignores it.
                m_Paused = value;
            }
        }

        Texture2D m_Texture;

        GCHandle m_PixelHandle;

        int m_Width;

        int m_Height;

        Color32[] m_Pixels = null;

        bool m_Initialized = false;

        bool m_Paused = false;
    }
}
