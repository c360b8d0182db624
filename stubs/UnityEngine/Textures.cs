// Stand-in for the engine's textures: Texture2D keeps its pixels for real; RenderTexture has only a
// size and format (nothing is rendered); WebCamTexture plays the camera device of CAMERA_FRAMES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    public class Texture : Object
    {
        GCHandle m_Handle;

        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// The handle that native code gets for this texture; it resolves back to the object.
        /// </summary>
        public IntPtr GetNativeTexturePtr()
        {
            if (!m_Handle.IsAllocated)
                m_Handle = GCHandle.Alloc(this, GCHandleType.Weak);
            return GCHandle.ToIntPtr(m_Handle);
        }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height, textureFormat, mipChain);
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
            return true;
        }

        /// <summary>
        /// Rows run bottom to top, as in the engine.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { m_Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) { return m_Pixels[y * width + x]; }
        public Color32[] GetPixels32() { return m_Pixels.Select(c => (Color32)c).ToArray(); }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = colors[i];
        }

        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Temporaries = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }

        /// <summary>
        /// Temporaries handed out and not yet released; stand-in only, for tests.
        /// </summary>
        public static int activeTemporaryCount { get { return s_Temporaries.Count; } }

        /// <summary>
        /// A zero or negative size is refused with an error, as the engine does.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            if (width <= 0 || height <= 0)
            {
                Debug.LogError("RenderTexture.Create failed: width & height must be larger than 0");
                return null;
            }
            var texture = new RenderTexture(width, height, depthBuffer, format);
            s_Temporaries.Add(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) { s_Temporaries.Remove(temp); }

        public void DiscardContents() { }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) { }

        /// <summary>
        /// One front-facing device while there is a camera.
        /// </summary>
        public static WebCamDevice[] devices
        {
            get { return CameraDevice.available ? new[] { new WebCamDevice { name = "Camera", isFrontFacing = true } } : new WebCamDevice[0]; }
        }

        public bool isPlaying { get; private set; }
        public bool didUpdateThisFrame { get { return isPlaying && CameraDevice.available; } }
        public override int width { get { return isPlaying && CameraDevice.available ? CameraDevice.current.width : 16; } }
        public override int height { get { return isPlaying && CameraDevice.available ? CameraDevice.current.height : 16; } }

        public void Play() { isPlaying = true; }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; }

        /// <summary>
        /// RGBA with rows bottom to top, as the engine gives them.
        /// </summary>
        public Color32[] GetPixels32(Color32[] colors)
        {
            var frame = CameraDevice.current;
            for (int y = 0; y < frame.height; y++)
                for (int x = 0; x < frame.width; x++)
                {
                    int source = ((frame.height - 1 - y) * frame.width + x) * 3;
                    colors[y * frame.width + x] = new Color32(frame.rgb[source], frame.rgb[source + 1], frame.rgb[source + 2], 255);
                }
            return colors;
        }
    }

    /// <summary>
    /// STAND-IN ONLY: the camera device, shared by WebCamTexture and the native camera stand-in.
    /// CAMERA_FRAMES names a folder of binary PPM (P6) frames, played one per engine frame in name
    /// order, the last one held; unset means there is no camera.
    /// </summary>
    public static class CameraDevice
    {
        public class Frame
        {
            public int width;
            public int height;
            /// <summary>
            /// Three bytes a pixel, red first, rows top to bottom.
            /// </summary>
            public byte[] rgb;
        }

        static string s_Folder;
        static List<Frame> s_Frames;

        /// <summary>
        /// The frames folder; set from CAMERA_FRAMES at start, settable by tests.
        /// </summary>
        public static string folder
        {
            get { return s_Folder; }
            set { s_Folder = value; s_Frames = null; }
        }

        static CameraDevice() { folder = Environment.GetEnvironmentVariable("CAMERA_FRAMES"); }

        static List<Frame> frames
        {
            get
            {
                if (s_Frames == null)
                    s_Frames = string.IsNullOrEmpty(s_Folder) || !Directory.Exists(s_Folder) ? new List<Frame>()
                        : Directory.GetFiles(s_Folder, "*.ppm").OrderBy(p => p, StringComparer.Ordinal).Select(ReadPpm).ToList();
                return s_Frames;
            }
        }

        public static bool available { get { return frames.Count > 0; } }

        public static Frame current { get { return frames[Math.Clamp(Time.frameCount - 1, 0, frames.Count - 1)]; } }

        public static Frame ReadPpm(string path)
        {
            var data = File.ReadAllBytes(path);
            int position = 0;
            var fields = new string[4];
            for (int i = 0; i < 4; i++)
            {
                // Whitespace and # comments separate the header fields.
                while (char.IsWhiteSpace((char)data[position]) || data[position] == '#')
                {
                    if (data[position] == '#')
                        while (data[position] != '\n')
                            position++;
                    position++;
                }
                int start = position;
                while (!char.IsWhiteSpace((char)data[position]))
                    position++;
                fields[i] = System.Text.Encoding.ASCII.GetString(data, start, position - start);
            }
            if (fields[0] != "P6" || fields[3] != "255")
                throw new InvalidDataException(path + " is not a binary 8-bit PPM");
            var frame = new Frame { width = int.Parse(fields[1]), height = int.Parse(fields[2]) };
            frame.rgb = new byte[frame.width * frame.height * 3];
            Array.Copy(data, position + 1, frame.rgb, 0, frame.rgb.Length);
            return frame;
        }
    }
}
