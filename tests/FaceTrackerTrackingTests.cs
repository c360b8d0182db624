/*
 * Tests the tracking loop on the sample camera frames. Each frame, the tracker reads a camera
 * frame through its source, updates status, pose, action units and face mesh, and raises
 * OnFaceTrackerUpdated and OnFaceDetected. Some tests swap the static platform through reflection
 * or write their own frame files. They restore the platform in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TortaRix.Selfie.Internal;
using TortaRix.Selfie.Tools;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class FaceTrackerTrackingTests
    {
        /// <summary>
        /// Records the status after each single frame. The detection listener stays on the tracker
        /// for the rest of the scene.
        /// </summary>
        static List<TrackerStatus> Track(EngineScene scene, int frames, List<bool> detections)
        {
            scene.Tracker.OnFaceDetected.AddListener(detections.Add);
            var statuses = new List<TrackerStatus>();
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.RunFrames(1);
                statuses.Add(scene.Tracker.trackerStatus);
            }
            return statuses;
        }

        [Fact]
        public void TracksTheNativeCameraFrames()
        {
            using (var scene = new EngineScene())
            {
                var detections = new List<bool>();
                var xs = new List<float>();
                scene.Tracker.OnFaceTrackerUpdated.AddListener(t => xs.Add(t.translation.x));
                var statuses = Track(scene, 6, detections);

                Assert.IsType<NativeWebCamTracking>(scene.Tracker.trackingSource);
                // The fifth sample frame has no face. OnFaceDetected fires only on a change, so
                // Ok,Ok,Ok,Ok,Off,Ok yields true, false, true.
                Assert.Equal(new[] { TrackerStatus.Ok, TrackerStatus.Ok, TrackerStatus.Ok, TrackerStatus.Ok, TrackerStatus.Off, TrackerStatus.Ok }, statuses);
                Assert.Equal(new[] { true, false, true }, detections);
                // The region moves right over the first four frames.
                Assert.True(xs[0] < xs[1] && xs[1] < xs[2] && xs[2] < xs[3]);
                Assert.Equal(3f, scene.Tracker.cameraFocus);
                Assert.True(scene.Tracker.rotation.z < -5f);
                // 23 action units, 361 mesh vertices and 648 triangles are the sizes the mesh code
                // elsewhere relies on.
                Assert.Equal(23, scene.Tracker.actionUnitManager.actionUnits.Length);
                Assert.Contains(scene.Tracker.actionUnitManager.actionUnits, u => u.normalizedValue > 0f);
                Assert.Equal(361, scene.Tracker.faceMesh.vertices.Length);
                Assert.Equal(648 * 3, scene.Tracker.faceMesh.triangles.Length);
            }
        }

        [Fact]
        public void TracksTheEngineWebcamOnWindowsWithTheNativeCamerasPose()
        {
            // Each update adds two vectors, translation then rotation; index 0 holds the native
            // run, index 1 the Windows run.
            var poses = new List<Vector3>[] { new List<Vector3>(), new List<Vector3>() };
            using (var scene = new EngineScene())
            {
                scene.Tracker.OnFaceTrackerUpdated.AddListener(t => poses[0].AddRange(new[] { t.translation, t.rotation }));
                EngineLoop.RunFrames(4);
            }
            using (var scene = new EngineScene(platform: RuntimePlatform.WindowsPlayer))
            {
                var detections = new List<bool>();
                scene.Tracker.OnFaceTrackerUpdated.AddListener(t => poses[1].AddRange(new[] { t.translation, t.rotation }));
                var statuses = Track(scene, 6, detections);

                Assert.IsType<UnityWebCamTracking>(scene.Tracker.trackingSource);
                Assert.Equal(TrackerStatus.Off, statuses[4]);
                Assert.Equal(TrackerStatus.Ok, statuses[5]);
                Assert.Equal(new[] { true, false, true }, detections);
            }
            // The engine's webcam gives rows bottom to top; up is still up, so y and the roll agree.
            Assert.Equal(8, poses[0].Count);
            for (int i = 0; i < 8; i++)
                Assert.Equal(0f, Vector3.Distance(poses[0][i], poses[1][i]), 3);
        }

        [Fact]
        public void PauseStopsTrackingAndTheCameraUntilResumed()
        {
            using (var scene = new EngineScene())
            {
                EngineLoop.RunFrames(4);
                // Pausing sets timeScale to 0 at once and stops the camera, whose frame width
                // reads 0 after the next frame.
                scene.Tracker.paused = true;
                Assert.Equal(0f, Time.timeScale);
                EngineLoop.RunFrames(1);
                FaceTracker.platform.GetCameraFrameSize(out int width, out _);
                Assert.Equal(0, width);
                // Frame five has no face, but nothing was tracked.
                Assert.Equal(TrackerStatus.Ok, scene.Tracker.trackerStatus);

                scene.Tracker.paused = false;
                Assert.Equal(1f, Time.timeScale);
                EngineLoop.RunFrames(1);
                FaceTracker.platform.GetCameraFrameSize(out width, out _);
                Assert.Equal(64, width);
                Assert.Equal(TrackerStatus.Ok, scene.Tracker.trackerStatus);
            }
        }

        [Fact]
        public void ReleaseDestroysTheTrackerAndReleasesTheSource()
        {
            using (var scene = new EngineScene())
            {
                EngineLoop.RunFrames(1);
                var source = scene.Tracker.trackingSource;
                FaceTracker.Release();
                EngineLoop.RunFrames(1);

                // Compared with == rather than Assert.Null: a destroyed engine object equals null
                // while the field still holds the reference.
                Assert.True(scene.Tracker == null);
                Assert.Null(source.pixels);
                FaceTracker.platform.GetCameraFrameSize(out int width, out _);
                Assert.Equal(0, width);
            }
        }

        [Fact]
        public void WithoutACameraTheSourceNeverBecomesReady()
        {
            // An empty folder leaves no camera: the source exists but never becomes ready, and the
            // status stays Off.
            using (var scene = new EngineScene(frames: ""))
            {
                EngineLoop.RunFrames(3);
                Assert.False(scene.Tracker.trackingSource.readyToTrack);
                Assert.Equal(TrackerStatus.Off, scene.Tracker.trackerStatus);
            }
        }

        [Fact]
        public void NativeGetPixelReadsRowsFromTheTopSwizzledAndWhiteOutside()
        {
            using (var scene = new EngineScene())
            {
                EngineLoop.RunFrames(1);
                var frame = CameraDevice.ReadPpm(Path.Combine(EngineScene.Frames, "frame01.ppm"));
                var color = Color.black;
                // (20, 20) is an eye, whose mirror row is face; (5, 40) is background.
                foreach (var (x, y) in new[] { (20, 20), (5, 40) })
                {
                    scene.Tracker.trackingSource.GetPixel(ref color, x, y);
                    // The expected colour comes straight from file row y with no channel swap. For
                    // (20, 20) it starts at byte (20·64 + 20)·3 = 3900.
                    Color32 expected = new Color32(frame.rgb[(y * 64 + x) * 3], frame.rgb[(y * 64 + x) * 3 + 1], frame.rgb[(y * 64 + x) * 3 + 2], 255);
                    Assert.Equal(expected, (Color32)color);
                }
                // x = 64 is one past the 64-pixel width, so the read gives white.
                scene.Tracker.trackingSource.GetPixel(ref color, 64, 0);
                Assert.Equal((Color32)Color.white, (Color32)color);
            }
        }

        [Fact]
        public void TextureTrackingTurnsThePicture180Degrees()
        {
            var texture = new Texture2D(4, 3, TextureFormat.RGBA32, false);
            for (int i = 0; i < 12; i++)
                texture.SetPixel(i % 4, i / 4, new Color32((byte)i, 0, 0, 255));
            var source = new TextureTracking(texture);
            source.Refresh();

            // After Refresh the red values run 11 down to 0; reversing a row-major array is a 180°
            // turn.
            Assert.Equal(Enumerable.Range(0, 12).Reverse().Select(i => (byte)i), source.pixels.Select(p => p.r));
            Assert.True(source.readyToTrack);
        }

        /// <summary>
        /// A platform whose action units lie outside 0..1, some of them unused.
        /// </summary>
        class ActionUnitPlatform : DispatchProxy
        {
            /// <summary>
            /// Answers the three platform calls that ActionUnitManager.Refresh makes; any other
            /// call throws and fails the test.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case "GetActionUnitCount": return 3;
                    // Unit 2 is reported unused, so its value 0.5 must come out as 0.
                    case "GetActionUnitUsed": return (int)args[0] != 2;
                    // Copies into the caller's array and returns null for the void method.
                    case "GetActionUnitValues": new[] { -0.5f, 1.5f, 0.5f }.CopyTo((float[])args[0], 0); return null;
                    default: throw new NotSupportedException(method.Name);
                }
            }
        }

        [Fact]
        public void ActionUnitsAreClampedUnusedOnesZeroAndResetWhenTheFaceIsLost()
        {
            // The static platform field is swapped for the proxy and put back in finally, so later
            // tests see the real platform.
            var field = typeof(FaceTracker).GetField("s_Platform", BindingFlags.NonPublic | BindingFlags.Static);
            var platform = field.GetValue(null);
            var manager = new ActionUnitManager();
            try
            {
                field.SetValue(null, DispatchProxy.Create(typeof(IPlatformSpecific), typeof(ActionUnitPlatform)));
                manager.Refresh();
            }
            finally
            {
                field.SetValue(null, platform);
            }
            // -0.5 clamps to 0, 1.5 clamps to 1, and the unused unit gives 0.
            Assert.Equal(new[] { 0f, 1f, 0f }, manager.actionUnits.Select(u => u.normalizedValue));

            // A face, then a dim wall of one colour.
            var frames = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Path.Combine(EngineScene.Frames, "frame01.ppm"), Path.Combine(frames, "frame01.ppm"));
            // A 64x48 binary PPM with every byte 40: a flat grey frame without a face.
            File.WriteAllBytes(Path.Combine(frames, "frame02.ppm"), Encoding.ASCII.GetBytes("P6 64 48 255\n").Concat(Enumerable.Repeat(new byte[] { 40, 40, 40 }, 64 * 48).SelectMany(b => b)).ToArray());
            using (var scene = new EngineScene(frames: frames))
            {
                var detections = new List<bool>();
                scene.Tracker.OnFaceDetected.AddListener(detections.Add);
                EngineLoop.RunFrames(1);
                Assert.Contains(scene.Tracker.actionUnitManager.actionUnits, u => u.normalizedValue > 0f);
                EngineLoop.RunFrames(1);
                Assert.Equal(TrackerStatus.Off, scene.Tracker.trackerStatus);
                Assert.Equal(new[] { true, false }, detections);
                // Losing the face resets every action unit to 0.
                Assert.All(scene.Tracker.actionUnitManager.actionUnits, u => Assert.Equal(0f, u.normalizedValue));
            }
        }

        [Fact]
        public void FaceMeshMirrorsUReversesWindingAndComputesNormals()
        {
            using (var scene = new EngineScene())
            {
                EngineLoop.RunFrames(1);
                // Buffers sized for 361 vertices (xyz and uv) and 648 triangles, pinned so the
                // native call can write through pointers.
                float[] vertices = new float[361 * 3], texCoords = new float[361 * 2];
                int[] triangles = new int[648 * 3];
                unsafe
                {
                    fixed (float* v = vertices, t = texCoords)
                    fixed (int* tri = triangles)
                        FaceTracker.platform.GetFaceMesh((IntPtr)v, (IntPtr)tri, (IntPtr)t);
                }
                var mesh = scene.Tracker.faceMesh;

                // For vertex 100, u is mirrored as 1 - u while v is unchanged.
                Assert.Equal(1f - texCoords[2 * 100], mesh.textureCoordinates[100].x, 5);
                Assert.Equal(texCoords[2 * 100 + 1], mesh.textureCoordinates[100].y, 5);
                // The whole index array is reversed, which flips each triangle's winding and also
                // reverses the triangle order.
                Assert.Equal(triangles.Reverse(), mesh.triangles);
                // The centre of the dome faces the camera, down -z, at unit length.
                var centre = mesh.normals[180];
                Assert.Equal(-1f, centre.z, 3);
                Assert.All(mesh.normals, n => Assert.Equal(1f, n.magnitude, 3));
            }
        }
    }
}
