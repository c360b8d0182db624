/*
 * Builds one scene from the package's tracking components and camera effects, then steps the
 * engine loop one frame per iteration and, after each frame, prints the tracker's pose, action
 * units and mesh. It also prints what each component wrote to transforms, animator parameters,
 * lights and materials. The effect printouts read Graphics.calls, the recorded draw and blit
 * calls, and find an effect's material by its shader name. Play runs before the scene is built,
 * and Quit runs after the last frame.
 */
using System;
using System.Linq;
using TortaRix.Selfie.Tools;
using UnityEngine;
using UnityEngine.Rendering;

namespace TortaRix.Selfie.Example
{
    /// <summary>
    /// Does the engine's part for one scene: builds it from the package's components, runs the
    /// engine loop for the frames asked for (default 8), quits, and prints what the package
    /// computed each frame.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The Animator keeps a value only for a parameter its controller lists with a matching
        /// type, so every name printed below must be declared through this helper; otherwise
        /// GetBool reads false and GetFloat reads 0.
        /// </summary>
        static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type)
        {
            return new AnimatorControllerParameter { name = name, type = type };
        }

        /// <summary>
        /// The passes this frame ran with a material, as "pass (source size -> target size)".
        /// </summary>
        static string Passes(Material material)
        {
            // The material check sits inside the filter, so a null material matches no call and
            // yields an empty string. A call with pass 1 from a 640x480 source to a
            // non-RenderTexture target prints "1 (640x480 -> screen)".
            return string.Join(", ", Graphics.calls.Where(c => c.material == material && material != null).Select(c => c.pass + " ("
                + (c.source == null ? "none" : c.source.width + "x" + c.source.height) + " -> "
                + (c.target is RenderTexture ? ((RenderTexture)c.target).width + "x" + ((RenderTexture)c.target).height : "screen") + ")"));
        }

        static Material EffectMaterial(string shaderName)
        {
            // Returns null when no call this frame used a material with that shader, which makes
            // the matching printout below skip the effect.
            var call = Graphics.calls.FirstOrDefault(c => c.material != null && c.material.shader.name == shaderName);
            return call == null ? null : call.material;
        }

        static void Main(string[] args)
        {
            // The first argument, if given, must parse as an integer; zero or a negative count
            // runs no frames, so only Play and Quit happen.
            int frames = args.Length > 0 ? int.Parse(args[0]) : 8;
            EngineLoop.Play();

            // Components reach the tracker through FaceTracker.instance, which creates it.
            var tracker = FaceTracker.instance;
            tracker.OnFaceDetected.AddListener(detected => Console.WriteLine("  OnFaceDetected: " + detected));

            var head = new GameObject("Head", typeof(MotionLink));
            var nose = new GameObject("Nose", typeof(MotionLink));
            // Only the nose is given a motion parent here; the head keeps the component's default.
            nose.GetComponent<MotionLink>().motionParent = MotionLink.MotionParent.NoseTip;

            // The Animator, AnimatorLink and AnimationEventTrigger share one object, so the
            // SendMessage on frame 2 reaches this object's components.
            var avatar = new GameObject("Avatar", typeof(Animator), typeof(AnimatorLink), typeof(AnimationEventTrigger));
            var animator = avatar.GetComponent<Animator>();
            // Blink is a Trigger, and the Animator's SetBool accepts Bool or Trigger parameters,
            // so GetBool("Blink") can read it.
            animator.runtimeAnimatorController = new RuntimeAnimatorController
            {
                parameters = new[]
                {
                    Parameter("Head Detected", AnimatorControllerParameterType.Bool),
                    Parameter("Rotation Z", AnimatorControllerParameterType.Float),
                    Parameter("Mouth Open", AnimatorControllerParameterType.Float),
                    Parameter("Smile", AnimatorControllerParameterType.Float),
                    Parameter("Blink", AnimatorControllerParameterType.Trigger),
                }
            };

            var mainCamera = new GameObject("Main Camera", typeof(CameraLink), typeof(WebCamRenderer));
            var background = new GameObject("Background", typeof(WebCamRenderer));

            var face = new GameObject("Face", typeof(FaceMeshLink), typeof(FaceMeshTextureLink));
            face.GetComponent<FaceMeshLink>().fillMouth = true;
            // The printout later reads this renderer's material.mainTexture and prints nothing
            // while it is not a Texture2D.
            face.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Unlit/Texture"));

            // Image effects on the main camera, run in this order after its command buffers.
            var colorCurves = mainCamera.AddComponent<ColorCorrectionCurves>();
            colorCurves.saturation = 0.8f;
            mainCamera.AddComponent<DistortEffect>();
            // Two points sit 0.3 to either side of the centre at z 2, one with Depth 1 and one
            // with Depth 0; both aim their direction at the head.
            foreach (var (x, depth) in new[] { (0.3f, 1f), (-0.3f, 0f) })
            {
                var point = new GameObject("Distort Point", typeof(DistortControlPoint)).GetComponent<DistortControlPoint>();
                point.transform.position = new Vector3(x, 0f, 2f);
                point.Depth = depth;
                point.Strength = 1.5f;
                point.DirectionStrength = 0.5f;
                point.DirectionTarget = head.transform;
            }
            var beauty = mainCamera.AddComponent<BeautyFilter>();
            beauty.faceMeshLink = face.GetComponent<FaceMeshLink>();
            beauty.blurShader = new Shader("Hidden/TortaRix/Selfie/Blur");
            beauty.effectShader = new Shader("Hidden/TortaRix/Selfie/BeautyFilter");
            beauty.maskShader = new Shader("Hidden/TortaRix/Selfie/FaceMask");
            var backgroundBlur = mainCamera.AddComponent<SelectiveBackgroundBlur>();
            backgroundBlur.faceMeshLink = face.GetComponent<FaceMeshLink>();
            backgroundBlur.effectShader = new Shader("Hidden/TortaRix/Selfie/SelectiveBlur");
            backgroundBlur.maskShader = new Shader("Hidden/TortaRix/Selfie/FaceMask");
            var customEffect = mainCamera.AddComponent<TortaRix.Tools.CustomImageEffect>();
            customEffect.material = new Material(new Shader("Hidden/TortaRix/Selfie/Sepia"));

            var lighting = new GameObject("Lighting", typeof(FaceBasedLighting));

            var eye = new GameObject("Eye", typeof(LookAt));
            eye.transform.position = new Vector3(0f, 0f, -1f);
            eye.GetComponent<LookAt>().target = head.transform;
            eye.GetComponent<LookAt>().speed = 2f;

            // The handler prints Time.time when it runs, so comparing that with the frame lines
            // shows the 0.1 s delay in scaled time.
            var delayed = new AnimatorEvent { eventDelay = 0.1f };
            delayed.onEvent.AddListener(() => Console.WriteLine("  DelayedAnimatorEvent: fired at " + Time.time.ToString("F3") + " s"));
            DelayedAnimatorEvent.DelayedTriggerEvent(delayed);

            for (int frame = 1; frame <= frames; frame++)
            {
                Console.WriteLine("frame " + frame);
                // Sent before the frame runs, so the Blink value printed for frame 2 reflects it.
                if (frame == 2)
                    avatar.SendMessage("OnAnimationEvent", "Blink");
                EngineLoop.RunFrames(1);

                // "initialized" means only that the tracker holds a tracking source.
                Console.WriteLine("  tracker: initialized " + (tracker.trackingSource != null) + ", status " + tracker.trackerStatus
                    + ", translation " + tracker.translation + ", rotation " + tracker.rotation + ", camera focus " + tracker.cameraFocus);
                // Null until the manager's first Refresh; the indices read go up to 18, so the
                // platform must report at least 19 units.
                var units = tracker.actionUnitManager.actionUnits;
                if (units != null)
                    Console.WriteLine("  action units 4, 6, 12, 18: " + string.Join(", ", new[] { 4, 6, 12, 18 }.Select(i => units[i].normalizedValue.ToString("F3"))));
                if (tracker.faceMesh.vertices != null)
                    Console.WriteLine("  face mesh: " + tracker.faceMesh.vertices.Length + " vertices, " + tracker.faceMesh.triangles.Length / 3 + " triangles");

                Console.WriteLine("  MotionLink: head " + head.transform.position + " " + head.transform.rotation.eulerAngles + ", nose tip " + nose.transform.position);
                Console.WriteLine("  AnimatorLink: Head Detected " + animator.GetBool("Head Detected") + ", Rotation Z " + animator.GetFloat("Rotation Z").ToString("F3")
                    + ", Mouth Open " + animator.GetFloat("Mouth Open").ToString("F3") + ", Smile " + animator.GetFloat("Smile").ToString("F3"));
                Console.WriteLine("  AnimationEventTrigger: Blink " + animator.GetBool("Blink"));
                Console.WriteLine("  CameraLink: field of view " + mainCamera.GetComponent<Camera>().fieldOfView.ToString("F3"));
                var mesh = face.GetComponent<FaceMeshLink>().mesh;
                if (mesh != null)
                    Console.WriteLine("  FaceMeshLink: " + mesh.vertices.Length + " vertices, " + mesh.triangles.Length / 3 + " triangles, uv2[180] " + mesh.uv2[180]);
                var texture = face.GetComponent<MeshRenderer>().material.mainTexture as Texture2D;
                if (texture != null)
                    Console.WriteLine("  FaceMeshTextureLink: " + texture.width + "x" + texture.height + ", centre pixel " + texture.GetPixel(texture.width / 2, texture.height / 2));
                // Looked up by name every frame, and printed as "none" while no object has that
                // name.
                var light = GameObject.Find("US_DirectionalLight");
                Console.WriteLine("  FaceBasedLighting: light " + (light != null ? light.transform.rotation.eulerAngles + " " + light.GetComponent<Light>().color : "none")
                    + ", ambient " + RenderSettings.ambientLight);
                foreach (var renderer in new[] { mainCamera, background })
                {
                    var buffers = renderer.GetComponent<Camera>().GetCommandBuffers(CameraEvent.BeforeForwardOpaque);
                    // The blit is looked up only when this camera has a command buffer at
                    // BeforeForwardOpaque. It is the first recorded call whose target is a
                    // built-in render target, and its material's _Size and COLOR_SWIZZLE are
                    // printed.
                    var blit = buffers.Length > 0 ? Graphics.calls.FirstOrDefault(c => c.target is BuiltinRenderTextureType) : null;
                    Console.WriteLine("  WebCamRenderer on " + renderer.name + ": " + buffers.Length + " command buffer(s)"
                        + (blit != null ? ", _Size " + blit.material.GetVector("_Size") + ", COLOR_SWIZZLE " + blit.material.IsKeywordEnabled("COLOR_SWIZZLE") : ""));
                }
                Console.WriteLine("  LookAt: eye forward " + eye.transform.forward);

                var curves = EffectMaterial("Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves");
                if (curves != null)
                {
                    // The red channel is sampled at x 64, 128 and 192 of the lookup's first row.
                    var lookup = (Texture2D)curves.GetTexture("_RgbTex");
                    Console.WriteLine("  ColorCorrectionCurves: _Saturation " + curves.GetFloat("_Saturation") + ", _RgbTex " + lookup.width + "x" + lookup.height
                        + ", red row at 64, 128, 192: " + string.Join(", ", new[] { 64, 128, 192 }.Select(i => lookup.GetPixel(i, 0).r.ToString("F3"))) + ", passes " + Passes(curves));
                }
                var distort = EffectMaterial("Hidden/Unlit/TortaRix/Selfie/DistortImageEffect");
                if (distort != null)
                    Console.WriteLine("  DistortEffect: _NumDistortPoints " + distort.GetFloat("_NumDistortPoints") + ", _AspectRatio " + distort.GetFloat("_AspectRatio").ToString("F3")
                        + ", _DrRadius0/1/2 " + string.Join("/", Enumerable.Range(0, 3).Select(i => distort.GetFloat("_DrRadius" + i).ToString("F3")))
                        + ", _DrStrength0 " + distort.GetFloat("_DrStrength0") + ", _DrCenter01 " + distort.GetVector("_DrCenter01")
                        + ", _DrCurrentDirection01 " + distort.GetVector("_DrCurrentDirection01") + ", passes " + Passes(distort));
                // Without _Intensity on the material, the filter is reported as copying its input
                // through. The count of temporary render textures still held after the frame is
                // printed either way.
                Console.WriteLine("  BeautyFilter: " + (beauty.material.HasProperty("_Intensity") ? "_Intensity " + beauty.material.GetFloat("_Intensity")
                    + ", _MaskContrastBoost " + beauty.material.GetFloat("_MaskContrastBoost") + ", effect passes " + Passes(beauty.material)
                    + ", blur passes " + Passes(beauty.blurMaterial) : "copied through") + ", temporaries held " + RenderTexture.activeTemporaryCount);
                // Any DrawMeshNow call this frame counts as the face mask being drawn.
                Console.WriteLine("  SelectiveBackgroundBlur: face mask drawn " + Graphics.calls.Any(c => c.kind == "DrawMeshNow")
                    + ", _BlurTexelSize " + backgroundBlur.material.GetVector("_BlurTexelSize") + ", passes " + Passes(backgroundBlur.material));
                Console.WriteLine("  CustomImageEffect: passes " + Passes(customEffect.material));
            }

            EngineLoop.Quit();
        }
    }
}
