/*
 * Tests how the tracker gets its data files at start. From a local streaming assets path it
 * unpacks them into persistent data on the first frame, and leaves an existing unpack alone. From
 * a URL a coroutine takes one more frame. Without the package the tracker stays off.
 */
using System;
using System.IO;
using TortaRix.Selfie.Tools;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class FaceTrackerStartTests
    {
        [Fact]
        public void StartUnpacksTrackerDataThenASecondStartSkipsTheUnpack()
        {
            // Kept so the second session reuses the same persistent folder.
            string persistent;
            using (var scene = new EngineScene())
            {
                persistent = Application.persistentDataPath;
                EngineLoop.RunFrames(1);
                Assert.NotNull(scene.Tracker.trackingSource);
                Assert.True(TrackerDependencies.ValidateDependencies());
            }
            var marker = Path.Combine(Path.GetDirectoryName(TrackerDependencies.GetDefaultConfigFile()), "marker");
            // An unpack on the second start that replaced the folder's files would remove this
            // marker.
            File.WriteAllText(marker, "kept");
            using (var scene = new EngineScene(persistentData: persistent))
            {
                EngineLoop.RunFrames(1);
                Assert.NotNull(scene.Tracker.trackingSource);
                Assert.True(File.Exists(marker));
            }
        }

        [Fact]
        public void StartFromAUrlGoesThroughTheCoroutine()
        {
            // The URL form delays the source by one frame: null after the first, set after the
            // second.
            using (var scene = new EngineScene(new Uri(EngineScene.StreamingAssets).AbsoluteUri))
            {
                EngineLoop.RunFrames(1);
                Assert.Null(scene.Tracker.trackingSource);
                EngineLoop.RunFrames(1);
                Assert.NotNull(scene.Tracker.trackingSource);
                Assert.True(TrackerDependencies.ValidateDependencies());
            }
        }

        [Fact]
        public void WithoutThePackageTheTrackerStaysIdle()
        {
            // An empty temporary folder stands as streaming assets, so no package is found.
            using (var scene = new EngineScene(Directory.CreateTempSubdirectory().FullName))
            {
                EngineLoop.RunFrames(3);
                Assert.Null(scene.Tracker.trackingSource);
                Assert.Equal(TrackerStatus.Off, scene.Tracker.trackerStatus);
            }
        }

        [Fact]
        public void AUrlToAMissingFileCompletesWithFalse()
        {
            using (var scene = new EngineScene("file:///nonexistent/StreamingAssets"))
            {
                // Starts null, so Assert.False fails as well if the callback is never called.
                bool? result = null;
                scene.Tracker.StartCoroutine(TrackerDependencies.GetDependenciesFromStreamingAssets(success => result = success));
                EngineLoop.RunFrames(2);
                Assert.False(result);
                Assert.Null(scene.Tracker.trackingSource);
            }
        }
    }
}
