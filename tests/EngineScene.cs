using System;
using System.IO;
using System.Reflection;
using TortaRix.Selfie.Tools;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaRix.Selfie.Tests
{
    /// <summary>
    /// One play session of the engine stand-in, with fresh persistent data and the sample frames;
    /// disposing it quits.
    /// </summary>
    sealed class EngineScene : IDisposable
    {
        public static readonly string Frames = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "stubs", "frames"));
        public static readonly string StreamingAssets = Path.Combine(Application.dataPath, "StreamingAssets");

        public EngineScene(string streamingAssets = null, string frames = null, RuntimePlatform platform = RuntimePlatform.LinuxPlayer, string persistentData = null)
        {
            // The engine reloads scripts between play sessions; here the quit flag is cleared instead.
            typeof(FaceTracker).GetField("s_AppIsClosing", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Application.persistentDataPath = persistentData ?? Directory.CreateTempSubdirectory().FullName;
            Application.streamingAssetsPath = streamingAssets ?? StreamingAssets;
            Application.platform = platform;
            CameraDevice.folder = frames ?? Frames;
            Debug.errorCount = 0;
            EngineLoop.Play();
            Tracker = FaceTracker.instance;
        }

        public readonly FaceTracker Tracker;

        public void Dispose()
        {
            EngineLoop.Quit();
            Assert.Empty(EngineLoop.exceptions);
        }
    }
}
