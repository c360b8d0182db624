// Stand-in for the native camera and face tracking engine that the package drives through
// IPlatformSpecific. It is not a face tracker: the camera plays the engine stand-in's CameraDevice
// (CAMERA_FRAMES), and the "face" is the region of the frame brighter than the frame's mean. Every
// figure it reports (pose, action units, face mesh) is computed from the frame it was given.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TortaRix.Selfie.Internal;
using TortaRix.Selfie.Tools;
using UnityEngine;
using UnityEngine.Rendering;

namespace NativeTracker
{
    [PlatformSpecificExterns]
    class NativeTracker : IPlatformSpecific
    {
        const int kActionUnitCount = 23;
        const int kGridSize = 19;
        /// <summary>
        /// The region must cover at least this share of the frame to count as a face.
        /// </summary>
        const float kMinFaceShare = 0.01f;
        /// <summary>
        /// Distance in metres of a region that fills the whole frame; z grows as the region shrinks.
        /// </summary>
        const float kFullFrameDistance = 0.2f;
        /// <summary>
        /// Depth in metres of the face mesh's dome, from its centre to its corners.
        /// </summary>
        const float kMeshDepth = 0.04f;

        static readonly PluginEventFunction s_UpdateTexture = UpdateTexture;
        static IntPtr s_TextureHandle;
        static IntPtr s_PixelBuffer;
        static int s_TextureWidth;
        static int s_TextureHeight;

        float m_CameraFocus;
        bool m_CameraOpen;
        bool m_Found;
        float m_Tx, m_Ty, m_Tz, m_Roll;
        readonly float[] m_ActionUnits = new float[kActionUnitCount];
        readonly float[] m_Vertices = new float[kGridSize * kGridSize * 3];
        readonly float[] m_TexCoords = new float[kGridSize * kGridSize * 2];
        readonly int[] m_Triangles = Grid();

        public bool IsSupported() { return true; }

        public string GetVisageVersion() { return "native tracker stand-in"; }

        /// <summary>
        /// Fails when the config file is missing; else reads the camera focus from its
        /// "camera_focus VALUE" line.
        /// </summary>
        public bool InitTracker(string config)
        {
            if (!File.Exists(config))
                return false;
            var line = File.ReadAllLines(config).FirstOrDefault(l => l.StartsWith("camera_focus"));
            if (line == null)
                return false;
            m_CameraFocus = float.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], System.Globalization.CultureInfo.InvariantCulture);
            UnityEngine.Debug.Log(string.Format("{0}: initialized with camera focus {1} from {2}", GetVisageVersion(), m_CameraFocus, config));
            return true;
        }

        public void ReleaseTracker() { m_Found = false; }

        public float GetCameraFocus() { return m_CameraFocus; }

        public void OpenCamera(int preferredWidth, int preferredHeight, int preferredFPS) { m_CameraOpen = true; }

        public void CloseCamera() { m_CameraOpen = false; }

        public void GetCameraFrameSize(out int actualWidth, out int actualHeight)
        {
            bool playing = m_CameraOpen && CameraDevice.available;
            actualWidth = playing ? CameraDevice.current.width : 0;
            actualHeight = playing ? CameraDevice.current.height : 0;
        }

        /// <summary>
        /// Four bytes a pixel, rows top to bottom: BGRA, or RGBA on Android.
        /// </summary>
        public bool GetCameraFrame(IntPtr array, int length)
        {
            if (!m_CameraOpen || !CameraDevice.available || array == IntPtr.Zero)
                return false;
            var frame = CameraDevice.current;
            bool rgba = Application.platform == RuntimePlatform.Android;
            var bytes = new byte[frame.width * frame.height * 4];
            for (int i = 0; i < frame.width * frame.height; i++)
            {
                bytes[i * 4] = frame.rgb[i * 3 + (rgba ? 0 : 2)];
                bytes[i * 4 + 1] = frame.rgb[i * 3 + 1];
                bytes[i * 4 + 2] = frame.rgb[i * 3 + (rgba ? 2 : 0)];
                bytes[i * 4 + 3] = 255;
            }
            Marshal.Copy(bytes, 0, array, Math.Min(length, bytes.Length));
            return true;
        }

        /// <summary>
        /// The face is the pixels brighter than the frame's mean brightness (the sum of the three
        /// colour bytes, compared exactly, so a plain frame has none); found when they cover at
        /// least 1 % of the frame. The rows come bottom to top from the engine's webcam, which
        /// FaceTracker uses on Windows; the texture coordinates keep the buffer's row order.
        /// </summary>
        public int Track(IntPtr ptr, int width, int height)
        {
            int count = width * height;
            var bytes = new byte[count * 4];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
            var brightness = new int[count];
            long total = 0;
            for (int i = 0; i < count; i++)
            {
                brightness[i] = bytes[i * 4] + bytes[i * 4 + 1] + bytes[i * 4 + 2];
                total += brightness[i];
            }
            bool bottomUp = Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer;

            var face = new bool[count];
            int area = 0, x0 = width, y0 = height, x1 = -1, y1 = -1;
            double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if ((long)brightness[(bottomUp ? height - 1 - y : y) * width + x] * count <= total)
                        continue;
                    face[y * width + x] = true;
                    area++;
                    sx += x; sy += y; sxx += x * x; syy += y * y; sxy += x * y;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }

            m_Found = area >= kMinFaceShare * count;
            if (!m_Found)
            {
                m_Tx = m_Ty = m_Tz = m_Roll = 0f;
                return (int)TrackerStatus.Off;
            }

            // Pose: the centroid's offset from the frame centre, in metres at the distance z, with
            // the camera focus as focal length in half frame heights.
            double cx = sx / area, cy = sy / area;
            m_Tz = kFullFrameDistance / (float)Math.Sqrt((double)area / count);
            float metresPerPixel = m_Tz / (m_CameraFocus * height * 0.5f);
            m_Tx = (float)(cx - width * 0.5) * metresPerPixel;
            m_Ty = (float)(height * 0.5 - cy) * metresPerPixel;
            // Roll: the principal axis's angle from the vertical, from the second central moments.
            double mu20 = sxx / area - cx * cx, mu02 = syy / area - cy * cy, mu11 = sxy / area - cx * cy;
            m_Roll = (float)(0.5 * Math.Atan2(-2 * mu11, mu02 - mu20) * Mathf.Rad2Deg);

            // Action unit i: the share of non-face pixels in the i-th of 23 horizontal bands of the
            // region's bounding box.
            int boxHeight = y1 - y0 + 1;
            for (int i = 0; i < kActionUnitCount; i++)
            {
                int top = y0 + i * boxHeight / kActionUnitCount, bottom = y0 + (i + 1) * boxHeight / kActionUnitCount;
                int inBand = 0, background = 0;
                for (int y = top; y < bottom; y++)
                    for (int x = x0; x <= x1; x++)
                    {
                        inBand++;
                        background += face[y * width + x] ? 0 : 1;
                    }
                m_ActionUnits[i] = inBand == 0 ? 0f : (float)background / inBand;
            }

            // Face mesh: a grid over the bounding box, a shallow dome in head-local metres, with
            // texture coordinates at each vertex's place in the frame.
            for (int gy = 0; gy < kGridSize; gy++)
                for (int gx = 0; gx < kGridSize; gx++)
                {
                    int v = gy * kGridSize + gx;
                    float px = x0 + (x1 - x0) * gx / (kGridSize - 1f), py = y0 + (y1 - y0) * gy / (kGridSize - 1f);
                    float nx = 2f * gx / (kGridSize - 1f) - 1f, ny = 2f * gy / (kGridSize - 1f) - 1f;
                    m_Vertices[v * 3] = (float)(px - cx) * metresPerPixel;
                    m_Vertices[v * 3 + 1] = (float)(cy - py) * metresPerPixel;
                    m_Vertices[v * 3 + 2] = kMeshDepth * (0.5f * (nx * nx + ny * ny) - 1f);
                    m_TexCoords[v * 2] = px / width;
                    m_TexCoords[v * 2 + 1] = (bottomUp ? height - 1 - py : py) / height;
                }
            return (int)TrackerStatus.Ok;
        }

        static int[] Grid()
        {
            var triangles = new int[(kGridSize - 1) * (kGridSize - 1) * 6];
            int t = 0;
            for (int gy = 0; gy < kGridSize - 1; gy++)
                for (int gx = 0; gx < kGridSize - 1; gx++)
                {
                    int i0 = gy * kGridSize + gx, i1 = i0 + 1, i2 = i0 + kGridSize, i3 = i2 + 1;
                    foreach (var index in new[] { i0, i2, i1, i1, i2, i3 })
                        triangles[t++] = index;
                }
            return triangles;
        }

        public void Get3DData(out float tx, out float ty, out float tz, out float rx, out float ry, out float rz)
        {
            tx = m_Tx;
            ty = m_Ty;
            tz = m_Tz;
            rx = 0f;
            ry = 0f;
            rz = m_Roll;
        }

        public int GetActionUnitCount() { return kActionUnitCount; }

        public bool GetActionUnitUsed(int index) { return true; }

        public void GetActionUnitValues(float[] values) { Array.Copy(m_ActionUnits, values, Math.Min(values.Length, kActionUnitCount)); }

        public bool GetFaceMeshDescription(out int vertexNumber, out int triangleNumber)
        {
            vertexNumber = m_Found ? kGridSize * kGridSize : 0;
            triangleNumber = m_Found ? m_Triangles.Length / 3 : 0;
            return m_Found;
        }

        public bool GetFaceMesh(IntPtr vertices, IntPtr triangles, IntPtr texCoords)
        {
            if (!m_Found)
                return false;
            Marshal.Copy(m_Vertices, 0, vertices, m_Vertices.Length);
            Marshal.Copy(m_Triangles, 0, triangles, m_Triangles.Length);
            Marshal.Copy(m_TexCoords, 0, texCoords, m_TexCoords.Length);
            return true;
        }

        public bool GetFeaturePoints2D(int number, int[] groups, int[] indices, float[] positions) { return false; }

        public bool GetFeaturePoints3D(int number, int[] groups, int[] indices, float[] positions) { return false; }

        public bool GetFeaturePoints3DRel(int number, int[] groups, int[] indices, float[] positions) { return false; }

        /// <summary>
        /// The texture and pixel buffer that the render event copies between; zero detaches them.
        /// </summary>
        public void SetNativeTextureUpdateProperties(IntPtr textureHandle, IntPtr pixelBuffer, int width, int height)
        {
            s_TextureHandle = textureHandle;
            s_PixelBuffer = pixelBuffer;
            s_TextureWidth = width;
            s_TextureHeight = height;
        }

        public IntPtr GetNativeTextureUpdatePtr() { return Marshal.GetFunctionPointerForDelegate(s_UpdateTexture); }

        /// <summary>
        /// The render event: copies the pixel buffer into the texture byte for byte, as a texture
        /// upload does.
        /// </summary>
        static void UpdateTexture(int eventId)
        {
            if (s_TextureHandle == IntPtr.Zero || s_PixelBuffer == IntPtr.Zero)
                return;
            var texture = GCHandle.FromIntPtr(s_TextureHandle).Target as Texture2D;
            if (texture == null || texture.width != s_TextureWidth || texture.height != s_TextureHeight)
                return;
            var bytes = new byte[s_TextureWidth * s_TextureHeight * 4];
            Marshal.Copy(s_PixelBuffer, bytes, 0, bytes.Length);
            var pixels = new Color32[s_TextureWidth * s_TextureHeight];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
            texture.SetPixels32(pixels);
        }

        /// <summary>
        /// Seconds for 100 runs of a loop of the given number of steps.
        /// </summary>
        public float GetCpuScore(int iterations)
        {
            var watch = Stopwatch.StartNew();
            double sink = 0;
            for (int run = 0; run < 100; run++)
                for (int i = 0; i < iterations; i++)
                    sink += Math.Sqrt(i + run);
            watch.Stop();
            return sink < 0 ? float.MaxValue : (float)watch.Elapsed.TotalSeconds;
        }
    }
}
