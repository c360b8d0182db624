// Stand-in for the engine's rendering API. Nothing is drawn: Shader, Material, Mesh, Camera and
// Graphics keep what the package hands them (properties, passes, matrices, blits) so that it can be
// read back; Camera's projection maths is real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Records rendering requests instead of drawing them: materials keep their properties and
    /// keywords, Graphics.calls lists passes, blits, clears and draws in order, and camera command
    /// buffers hold closures that Execute runs.
    /// </summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();

        /// <summary>
        /// STAND-IN ONLY: makes a shader object for a scene, as the engine loads a shader asset.
        /// </summary>
        public Shader(string name) { this.name = name; }

        /// <summary>
        /// The setter is stand-in only: tests make a shader the device can't run.
        /// </summary>
        public bool isSupported { get; set; } = true;

        /// <summary>
        /// Finds a shader by the name declared in a .shader file under Application.dataPath.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Directory.Exists(Application.dataPath))
                return null;
            // Each match builds a new Shader, so two finds of one name give objects that don't
            // compare equal, unlike the engine, which returns its one loaded shader; the files are
            // also reread on every call.
            foreach (var path in Directory.GetFiles(Application.dataPath, "*.shader", SearchOption.AllDirectories))
            {
                var match = Regex.Match(File.ReadAllText(path), "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
                if (match.Success && match.Groups[1].Value == name)
                    return new Shader(name);
            }
            return null;
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out var id))
                    s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            m_Properties = new Dictionary<int, object>(source.m_Properties);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        public Shader shader { get; }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Properties[nameID] = value; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { m_Properties[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Properties[nameID] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { m_Properties[Shader.PropertyToID(name)] = value; }

        public float GetFloat(string name) { return Get<float>(name); }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public Matrix4x4 GetMatrix(string name) { return Get<Matrix4x4>(name); }
        public bool HasProperty(string name) { return m_Properties.ContainsKey(Shader.PropertyToID(name)); }

        T Get<T>(string name)
        {
            return m_Properties.TryGetValue(Shader.PropertyToID(name), out var value) ? (T)value : default(T);
        }

        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }

        /// <summary>
        /// Binds the pass for the draws that follow; the call keeps a copy of the properties bound.
        /// </summary>
        public bool SetPass(int pass)
        {
            Graphics.calls.Add(new Graphics.Call { kind = "SetPass", material = new Material(this), pass = pass });
            // Always true here, where the engine returns false when the pass can't be used.
            return true;
        }
    }

    /// <summary>
    /// Checks array lengths as the engine does, logging an error instead of setting.
    /// </summary>
    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector2[] m_Uv2 = new Vector2[0];
        Vector3[] m_Normals = new Vector3[0];
        int[] m_Triangles = new int[0];

        public Vector3[] vertices { get { return m_Vertices.ToArray(); } set { m_Vertices = (value ?? new Vector3[0]).ToArray(); } }
        public Vector2[] uv { get { return m_Uv.ToArray(); } set { SetChannel(ref m_Uv, value, "uv"); } }
        public Vector2[] uv2 { get { return m_Uv2.ToArray(); } set { SetChannel(ref m_Uv2, value, "uv2"); } }
        public Vector3[] normals { get { return m_Normals.ToArray(); } set { SetChannel(ref m_Normals, value, "normals"); } }

        public int[] triangles
        {
            get { return m_Triangles.ToArray(); }
            set
            {
                if (value.Length % 3 != 0)
                    Debug.LogError("Failed setting triangles. Indices count must be a multiple of 3.");
                else if (value.Any(i => i < 0 || i >= m_Vertices.Length))
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                else
                    m_Triangles = value.ToArray();
            }
        }

        void SetChannel<T>(ref T[] channel, T[] value, string name)
        {
            // An empty or null array clears the channel.
            if (value != null && value.Length != 0 && value.Length != m_Vertices.Length)
                Debug.LogError(string.Format("Mesh.{0} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.", name));
            else
                channel = (value ?? new T[0]).ToArray();
        }

        /// <summary>
        /// Does nothing in this stub, which keeps no bounds; the engine recomputes them from the
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        Material m_Instance;

        public Material sharedMaterial { get; set; }

        /// <summary>
        /// The first read makes a copy of the shared material for this renderer alone.
        /// </summary>
        public Material material
        {
            get
            {
                if (m_Instance == null && sharedMaterial != null)
                    sharedMaterial = m_Instance = new Material(sharedMaterial);
                return m_Instance;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        internal readonly SortedDictionary<CameraEvent, List<CommandBuffer>> m_CommandBuffers = new SortedDictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        /// <summary>
        /// The near and far planes are fixed here, unlike the engine's settable nearClipPlane and
        /// farClipPlane, whose defaults these match.
        /// </summary>
        const float kNearClipPlane = 0.3f;
        const float kFarClipPlane = 1000f;

        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Always the screen's ratio here, while the engine's aspect can also be set.
        /// </summary>
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, kNearClipPlane, kFarClipPlane); } }

        /// <summary>
        /// The view matrix in OpenGL convention: camera space looks down -Z.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var flip = Matrix4x4.identity;
                flip[2, 2] = -1f;
                var inverse = Quaternion.Inverse(transform.rotation);
                return flip * Matrix4x4.TRS(inverse * -transform.position, inverse, Vector3.one);
            }
        }

        /// <summary>
        /// x and y in 0..1 across the view, z the distance in front of the camera.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint4(position);
            var clip = projectionMatrix.MultiplyPoint4(new Vector3(view.x, view.y, view.z));
            return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -view.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_CommandBuffers.ContainsKey(evt))
                m_CommandBuffers[evt] = new List<CommandBuffer>();
            m_CommandBuffers[evt].Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_CommandBuffers.ContainsKey(evt))
                m_CommandBuffers[evt].Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            return m_CommandBuffers.ContainsKey(evt) ? m_CommandBuffers[evt].ToArray() : new CommandBuffer[0];
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// STAND-IN ONLY: one call handed to the renderer this frame.
        /// </summary>
        public class Call
        {
            public string kind;
            public Texture source;
            public object target;
            public Material material;
            public int pass;
            public Mesh mesh;
            public Matrix4x4 matrix;
        }

        /// <summary>
        /// STAND-IN ONLY: what this frame asked the renderer for, in order; cleared each frame.
        /// </summary>
        public static readonly List<Call> calls = new List<Call>();

        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null, -1); }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest, mat, -1); }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            calls.Add(new Call { kind = "Blit", source = source, target = dest, material = mat, pass = pass });
        }

        public static void SetRenderTarget(RenderTexture rt) { calls.Add(new Call { kind = "SetRenderTarget", target = rt }); }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { calls.Add(new Call { kind = "DrawMeshNow", mesh = mesh, matrix = matrix }); }
    }

    public static class GL
    {
        /// <summary>
        /// Records only the kind: the clear flags and colour are dropped, where the engine clears
        /// the render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { Graphics.calls.Add(new Graphics.Call { kind = "Clear" }); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture = 0,
        BeforeForwardOpaque = 2,
        AfterForwardOpaque = 3,
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget = 2,
    }

    public enum GraphicsDeviceType
    {
        Metal = 16,
        OpenGLCore = 17,
    }

    /// <summary>
    /// STAND-IN ONLY: the signature of a native plug-in's render event function.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PluginEventFunction(int eventId);

    /// <summary>
    /// Records commands; the camera runs them each frame when it renders.
    /// </summary>
    public class CommandBuffer
    {
        readonly List<Action> m_Commands = new List<Action>();

        public string name { get; set; }

        public void Release() { m_Commands.Clear(); }

        public void IssuePluginEvent(IntPtr callback, int eventID)
        {
            var function = Marshal.GetDelegateForFunctionPointer<PluginEventFunction>(callback);
            // The engine calls the native function on its render thread; here it runs on whatever
            // thread executes the buffer for the camera.
            m_Commands.Add(() => function(eventID));
        }

        public void Blit(Texture source, BuiltinRenderTextureType dest, Material mat)
        {
            m_Commands.Add(() => Graphics.calls.Add(new Graphics.Call { kind = "Blit", source = source, target = dest, material = mat, pass = -1 }));
        }

        internal void Execute()
        {
            foreach (var command in m_Commands)
                command();
        }
    }
}
