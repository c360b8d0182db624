using System;
using System.Linq;
using TortaRix.Selfie.Tools;
using UnityEngine;

namespace TortaRix.Selfie.Example
{
    /// <summary>
    /// Does the engine's part for one scene: builds it from the package's components, runs the
    /// engine loop for the frames asked for (default 8), quits, and prints what the package
    /// computed each frame.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 8;
            EngineLoop.Play();

            // Components reach the tracker through FaceTracker.instance, which creates it.
            var tracker = FaceTracker.instance;
            tracker.OnFaceDetected.AddListener(detected => Console.WriteLine("  OnFaceDetected: " + detected));

            for (int frame = 1; frame <= frames; frame++)
            {
                Console.WriteLine("frame " + frame);
                EngineLoop.RunFrames(1);
                Console.WriteLine("  tracker: initialized " + (tracker.trackingSource != null) + ", status " + tracker.trackerStatus
                    + ", translation " + tracker.translation + ", rotation " + tracker.rotation + ", camera focus " + tracker.cameraFocus);
                var units = tracker.actionUnitManager.actionUnits;
                if (units != null)
                    Console.WriteLine("  action units 4, 6, 12, 18: " + string.Join(", ", new[] { 4, 6, 12, 18 }.Select(i => units[i].normalizedValue.ToString("F3"))));
                if (tracker.faceMesh.vertices != null)
                    Console.WriteLine("  face mesh: " + tracker.faceMesh.vertices.Length + " vertices, " + tracker.faceMesh.triangles.Length / 3 + " triangles");
            }

            EngineLoop.Quit();
        }
    }
}
