using System;
using System.Runtime.InteropServices;

using UnityEngine;

namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// Web cam tracking source using Unity webcam API
    /// </summary>
    class UnityWebCamTracking : ITrackingSource
    {
        public UnityWebCamTracking(int preferredWidth, int preferredHeight, int preferredFps)
        {
            // Prefers a front-facing camera, else the first device. With no device there is no
            // texture and the source never becomes ready.
            string name = GetWebCamDeviceName(true /* frontFacing */, true);
            if (name != null)
            {
                // Requested size and rate are hints; the actual size is read in Refresh.
                m_WebCamTexture = new WebCamTexture(name, preferredWidth, preferredHeight, preferredFps);
                m_WebCamTexture.wrapMode = TextureWrapMode.Repeat;
                m_WebCamTexture.Play();
            }

            // Zero size keeps readyToTrack false until a frame arrives.
            m_Width = 0;                    // No frame yet
            m_Height = 0;
        }

        /// <summary>
        /// Release web cam tracking source and stop web cam if is playing.
        /// </summary>
        public void Release()
        {
            // Stopped before the buffer is unpinned; the texture is only dropped, not destroyed.
            if (m_WebCamTexture != null && m_WebCamTexture.isPlaying)
                m_WebCamTexture.Stop();

            if (m_PixelHandle.IsAllocated)
                m_PixelHandle.Free();
            m_Pixels = null;

            if (m_WebCamTexture != null)
            {
                m_WebCamTexture = null;
            }
        }

        /// <summary>
        /// Get web cam pixel at (x, y).
        /// </summary>
        /// <param name="color">Color of the pixel.</param>
        /// <param name="x">X axis.</param>
        /// <param name="y">Y axis.</param>
        public void GetPixel(ref UnityEngine.Color color, int x, int y)
        {
            // Out-of-range coordinates leave color unchanged. Rows count from the bottom; for
            // width 640, (3, 1) reads index 643.
            if (m_Pixels != null && x < width && x >= 0 && y < height && y >= 0)
                color = m_Pixels[width * y + x];
        }

        /// <summary>
        /// Exposes the texture
        /// </summary>
        public Texture texture { get { return m_WebCamTexture; } }

        /// <summary>
        /// Exposes the pixels
        /// </summary>
        public Color32[] pixels { get { return m_Pixels; } }

        /// <summary>
        /// Exposes the pixel pointer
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
        /// Exposes the width of the web cam stream
        /// </summary>
        public int width { get { return m_Width; } }

        /// <summary>
        /// Exposes the height of the web cam stream
        /// </summary>
        public int height { get { return m_Height; } }

        /// <summary>
        /// Exposes when the web cam stream is ready to be tracked.
        /// </summary>
        public bool readyToTrack { get { return m_Initialized && m_Width != 0 && m_Height != 0; } }

        public bool horizontalFlip { get { return true; } }

        public bool verticalFlip { get { return false; } }

        public bool colorSwizzle { get { return false; } }

        public IntPtr textureUpdatePtr { get { return IntPtr.Zero; } }

        /// <summary>
        /// Update tracking source - should be called once per game loop.
        /// </summary>
        public void Refresh()
        {
            // The WebCamTexture.didUpdateThisFrame Indicates whether new video frame was received during the last Unity's frame.
            // If you'd like to only use the frame when it's updated, check for this property before you call GetPixels.
            if (m_WebCamTexture != null)
            {
                if (m_WebCamTexture.didUpdateThisFrame)
                {
                    // for late initialization - webcam is inatializing itself sometimes
                    if (!m_Initialized)
                    {
                        // Size is taken from the first updated frame, as the texture may report a
                        // placeholder size before that. The buffer is allocated and pinned only
                        // once.
                        m_Width = m_WebCamTexture.width;
                        m_Height = m_WebCamTexture.height;
                        m_Pixels = new Color32[m_Width * m_Height];
                        m_PixelHandle = GCHandle.Alloc(m_Pixels, GCHandleType.Pinned);
                        m_Initialized = true;
                    }

                    // With readPixelsEveryFrame off, pixels are copied only on frames with new
                    // camera data.
                    if (!readPixelsEveryFrame && m_Initialized && m_Pixels != null)
                        m_WebCamTexture.GetPixels32(m_Pixels);
                }

                // With it on, pixels are copied on every call, even without new data.
                if ((readPixelsEveryFrame) && (m_Initialized) && (m_Pixels != null))
                    m_WebCamTexture.GetPixels32(m_Pixels);
            }
        }

        /// <summary>
        /// Get first webcam device name. 
        /// </summary>
        /// <param name="frontFacing">Filter `front facing` device.</param>
        /// <param name="anyIfNotFound"> If filtered webcam device not avaliable return first webcam device.</param>
        /// <returns> Webcam device name.</returns>
        private string GetWebCamDeviceName(bool frontFacing, bool anyIfNotFound)
        {
            WebCamDevice[] devices = WebCamTexture.devices;
            if (devices != null && devices.Length > 0)
            {
                // The first matching device wins.
                for (int i = 0; i < devices.Length; i++)
                {
                    if (devices[i].isFrontFacing == frontFacing)
                        return devices[i].name;
                }
                if (anyIfNotFound)
                    return devices[0].name;
            }
            return null;
        }

        public bool paused
        {
            get
            {
                return m_Paused;
            }
            set
            {
                // Without a texture only the flag changes.
                if (m_WebCamTexture != null)
                {
                    if (value && !m_Paused)
                        m_WebCamTexture.Pause();
                    else if (!value && m_Paused)
                        m_WebCamTexture.Play();
                }
                m_Paused = value;
            }
        }

        WebCamTexture m_WebCamTexture;

        GCHandle m_PixelHandle;

        Color32[] m_Pixels = null;

        bool m_Initialized = false;

        int m_Width;

        int m_Height;

        bool m_Paused = false;

        public bool readPixelsEveryFrame = true;
    }
}
