using System;
using System.Runtime.InteropServices;

using UnityEngine;

using TortaRix.Selfie.Tools;

namespace TortaRix.Selfie.Internal 
{ 
    /// <summary>
    /// Web cam tracker based on native platform-specific code. Supports platforms that use a
    /// web cam interface known from mobile devices - capable of providing a camera texture, with direct access to its 
    /// raw pixel data capable of being provided to the native tracking functionality..
    /// </summary>
    class NativeWebCamTracking : ITrackingSource
    {
        /// <summary>
        /// Opens the native camera at once. Size and buffers are set up in Refresh once frames
        /// report a size.
        /// </summary>
        public NativeWebCamTracking(int preferredWidth, int preferredHeight, int preferredFps)
        {
            m_PreferredWidth = preferredWidth;
            m_PreferredHeight = preferredHeight;
            m_PreferredFPS = preferredFps;
            m_ScreenOrientation = Screen.orientation;
            // Clears any texture and buffer registered earlier, so native updates have no target
            // until the first sized frame.
            FaceTracker.platform.SetNativeTextureUpdateProperties(IntPtr.Zero, IntPtr.Zero, 0, 0);
            FaceTracker.platform.OpenCamera(preferredWidth, preferredHeight, preferredFps);
            // Outside Android, red and blue arrive swapped; GetPixel swaps them back.
            if (Application.platform != RuntimePlatform.Android)
                m_ColorSwizzle = true;
            m_Initialized = true;
        }

        /// <summary>
        /// Release the native tracker.
        /// </summary>
        public void Release()
        {
            // The camera closes before the buffer is unpinned, because the buffer's address was
            // handed to native code.
            FaceTracker.platform.CloseCamera();

            if (m_PixelHandle.IsAllocated) 
                m_PixelHandle.Free();
            m_Pixels = null;

            if (m_WebCamTexture != null) 
            {
                UnityEngine.Object.Destroy(m_WebCamTexture);
                m_WebCamTexture = null;
            }
        }

        /// <summary>
        /// Get a webcam pixel value.
        /// </summary>
        /// <param name="color">The color of the pixel.</param>
        /// <param name="x">The X axis coordinate of the pixel.</param>
        /// <param name="y">The Y axis coordinate of the pixel.</param>
        public void GetPixel(ref Color color, int x, int y)
        {
            // Out-of-range coordinates, or no frame yet, give white.
            if (m_Pixels != null && x < width && x >= 0 && y < height && y >= 0)
            {
                Color pixel;
                // verticalFlip is always true here, so y counts rows from the top. For width 640,
                // (10, 2) reads index 1290.
                if (verticalFlip)
                    // Y axis oriented from top to down
                    pixel = m_Pixels[width * y + x];
                else
                    // Y axis oriented from down to top
                    pixel = m_Pixels[width * (height - y - 1) + x];
                if (m_ColorSwizzle)
                {
                    color.r = pixel.b;
                    color.g = pixel.g;
                    color.b = pixel.r;
                    color.a = pixel.a;
                }
                else
                {
                    color.r = pixel.r;
                    color.g = pixel.g;
                    color.b = pixel.b;
                    color.a = pixel.a;
                }
            }
            else
                color = Color.white;
        }

        /// <summary>
        /// Exposes the current texture.
        /// </summary>
        public Texture texture { get { return m_WebCamTexture; } }

        /// <summary>
        /// Exposes the current pixels.
        /// </summary>
        public Color32[] pixels { get { return m_Pixels; } }

        /// <summary>
        /// Exposes the pointer to the current pixels (as buffer).
        /// </summary>
        public IntPtr pixelPtr
        {
            get
            {
                // Zero until the first sized frame has pinned a buffer.
                if (m_Pixels != null && m_PixelHandle.IsAllocated)
                    return m_PixelHandle.AddrOfPinnedObject();
                else
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Provides pixel buffer width 
        /// </summary>
        public int width { get { return m_Width; } }

        /// <summary>
        /// Provides pixel buffer height 
        /// </summary>
        public int height { get { return m_Height; } }

        /// <summary>
        /// The tracker returns true if next call to Track will correctly track input from tracking source.
        /// When return value is false there will be no tracking. Typicall usage is before Track call or unwanted
        /// work in tracking loop.
        /// </summary>
        public bool readyToTrack { get { return m_Initialized && m_Width != 0 && m_Height != 0; } }

        public bool horizontalFlip { get { return true; } }

        public bool verticalFlip { get { return true; } }

        public bool colorSwizzle { get { return m_ColorSwizzle; } }

        public IntPtr textureUpdatePtr { get { return FaceTracker.platform.GetNativeTextureUpdatePtr(); } }

        /// <summary>
        /// Refreshes tracking source. Needs to be called once per Update in service.
        /// </summary>
        public void Refresh()
        {
            // ignore if streaming paused from code
            if (m_Paused)
                return;

            if (m_ScreenOrientation != Screen.orientation)
            {
                m_ScreenOrientation = Screen.orientation;
                // Only iOS reopens the camera when orientation changes; elsewhere the new
                // orientation is just recorded.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    FaceTracker.platform.SetNativeTextureUpdateProperties(IntPtr.Zero, IntPtr.Zero, 0, 0);
                    FaceTracker.platform.OpenCamera(m_PreferredWidth, m_PreferredHeight, m_PreferredFPS);
                }
            }

            int actualWidth;
            int actualHeight;
            FaceTracker.platform.GetCameraFrameSize(out actualWidth, out actualHeight);

            // With no frame yet, native texture updates are detached and the copy is skipped.
            if (actualWidth == 0 || actualHeight == 0)
            {
                FaceTracker.platform.SetNativeTextureUpdateProperties(IntPtr.Zero, IntPtr.Zero, 0, 0);
                return;
            }

            if (actualWidth != m_Width || actualHeight != m_Height)
            {
                // Detach before the texture and buffer are resized. They are reattached on a later
                // Refresh whose size matches.
                FaceTracker.platform.SetNativeTextureUpdateProperties(IntPtr.Zero, IntPtr.Zero, 0, 0);

                m_Width = actualWidth;
                m_Height = actualHeight;

                var format = TextureFormat.RGBA32;

                // Counted in pixels; 1280x720 gives 921600 entries.
                int length = m_Width * m_Height;
                if (m_WebCamTexture != null)
                {
                    // The same length keeps the existing pinned array; only a replaced array needs
                    // unpinning.
                    if (length != m_Pixels.Length && m_PixelHandle.IsAllocated)
                        m_PixelHandle.Free();
                    m_WebCamTexture.Resize(m_Width, m_Height, format, false);
                    m_WebCamTexture.Apply();
                }
                else
                {
                    m_WebCamTexture = new Texture2D(m_Width, m_Height, format, false);
                    m_WebCamTexture.wrapMode = TextureWrapMode.Repeat;
                }

                if (m_Pixels == null || length != m_Pixels.Length)
                {
                    m_Pixels = new Color32[length];
                    // Each new array is pinned so its address stays fixed for native reads.
                    m_PixelHandle = GCHandle.Alloc(m_Pixels, GCHandleType.Pinned);
                }
            }
            else
            {
                // The native texture pointer may still be zero; registering waits until it exists.
                if (m_WebCamTexture != null && m_WebCamTexture.GetNativeTexturePtr() != IntPtr.Zero)
                    FaceTracker.platform.SetNativeTextureUpdateProperties(m_WebCamTexture.GetNativeTexturePtr(), pixelPtr, m_Width, m_Height);
            }

            // Length is in bytes, four per Color32; 640x480 gives 1228800.
            if (m_WebCamTexture != null)
                FaceTracker.platform.GetCameraFrame(m_PixelHandle.AddrOfPinnedObject(), m_Pixels.Length * 4);
        }

        /// <summary>
        /// Stops input stream.
        /// </summary>
        public bool paused
        {
            get
            {
                return m_Paused;
            }
            set
            {
                // Pausing detaches updates and closes the camera. Resuming only reopens it, and
                // Refresh reattaches. Setting the current value again does nothing.
                if (value && !m_Paused)
                { 
                    FaceTracker.platform.SetNativeTextureUpdateProperties(IntPtr.Zero, IntPtr.Zero, 0, 0);
                    FaceTracker.platform.CloseCamera();
                }
                else if (!value && m_Paused)
                {
                    FaceTracker.platform.OpenCamera(m_PreferredWidth, m_PreferredHeight, m_PreferredFPS);
                }
                m_Paused = value;
            }
        }

        Texture2D m_WebCamTexture;

        GCHandle m_PixelHandle;

        Color32[] m_Pixels = null;

        bool m_Initialized = false;

        bool m_ColorSwizzle = false;

        int m_PreferredWidth;

        int m_PreferredHeight;

        int m_PreferredFPS;

        int m_Width = 0;

        int m_Height = 0;

        bool m_Paused = false;

        ScreenOrientation m_ScreenOrientation;

        public bool readPixelsEveryFrame = true;
    }
}
