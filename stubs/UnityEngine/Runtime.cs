// Stand-in for the engine's runtime services: Application, Screen, Time, Debug, SystemInfo, WWW,
// WaitForSeconds and the script attributes. The settings of the engine's player are read once from
// the environment (UNITY_PLATFORM, UNITY_DATA_PATH, UNITY_STREAMING_ASSETS, UNITY_PERSISTENT_DATA,
// UNITY_SCREEN); their setters are stand-in only, for tests.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        LandscapeLeft = 3,
    }

    public static class Application
    {
        static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// The checkout's src folder: the nearest folder above the program holding src/TortaRix.Selfie.csproj.
        /// </summary>
        static string FindDataPath()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "TortaRix.Selfie.csproj")))
                    return Path.Combine(dir.FullName, "src");
            return AppContext.BaseDirectory;
        }

        public static RuntimePlatform platform { get; set; } = Enum.Parse<RuntimePlatform>(Setting("UNITY_PLATFORM", "LinuxPlayer"));
        public static string dataPath { get; set; } = Setting("UNITY_DATA_PATH", FindDataPath());
        public static string streamingAssetsPath { get; set; } = Setting("UNITY_STREAMING_ASSETS", Path.Combine(dataPath, "StreamingAssets"));
        public static string persistentDataPath { get; set; } = Setting("UNITY_PERSISTENT_DATA", Path.Combine(Path.GetTempPath(), "unity3d", "TortaRix", "Selfie"));
        public static bool isPlaying { get; internal set; }
        public static bool isEditor { get { return platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor; } }
    }

    public static class Screen
    {
        static readonly string[] s_Size = (Environment.GetEnvironmentVariable("UNITY_SCREEN") ?? "1280x720").Split('x');

        public static int width { get; set; } = int.Parse(s_Size[0]);
        public static int height { get; set; } = int.Parse(s_Size[1]);
        public static ScreenOrientation orientation { get { return height > width ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft; } }
    }

    public static class Time
    {
        /// <summary>
        /// The engine loop's fixed frame step in seconds, before timeScale.
        /// </summary>
        public const float kFrameStep = 1f / 30f;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get { return kFrameStep * timeScale; } }
        /// <summary>
        /// Scaled seconds since play started.
        /// </summary>
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }

        /// <summary>
        /// Errors are printed and counted; the count is stand-in only, for tests.
        /// </summary>
        public static void LogError(object message)
        {
            errorCount++;
            Console.WriteLine("Error: " + message);
        }

        public static int errorCount { get; set; }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.OpenGLCore; } }
    }

    /// <summary>
    /// The package names the engine's random generator but calls nothing on it.
    /// </summary>
    public static class Random
    {
    }

    public class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>
    /// Reads a file:// URL or a plain path; error is set when it can't be read.
    /// </summary>
    public class WWW : IDisposable
    {
        public WWW(string url)
        {
            try
            {
                bytes = File.ReadAllBytes(url.Contains("://") ? new Uri(url).LocalPath : url);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public byte[] bytes { get; }
        public string error { get; }
        public bool isDone { get { return true; } }

        public void Dispose() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        internal readonly Type m_Type;

        public RequireComponent(Type requiredComponent) { m_Type = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ImageEffectOpaque : Attribute
    {
    }
}
