/*
 * Tests for the components that carry the face tracker's output into scene objects: transforms,
 * animator parameters, the camera's field of view, a face mesh, materials, lighting and a webcam
 * background. Each test opens an EngineScene, which starts a play session and exposes the
 * FaceTracker instance as scene.Tracker. It then builds GameObjects with the component under test
 * and runs a set number of engine frames. Finally it compares what the component wrote against
 * values read straight from the tracker. Disposing the scene quits the loop and asserts that no
 * exception was recorded, so a component that throws fails its test even when the assertions pass.
 */
using System;
using System.Linq;
using TortaRix.Selfie.Internal;
using TortaRix.Selfie.Tools;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class ComponentTests
    {
        /// <summary>
        /// Sets only the name and type; the animator link tests rely on those two fields alone.
        /// </summary>
        static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type)
        {
            return new AnimatorControllerParameter { name = name, type = type };
        }

        /// <summary>
        /// Gives the object's existing Animator a new controller with exactly these parameters;
        /// every test that calls this creates the object with typeof(Animator).
        /// </summary>
        static Animator AnimatorWith(GameObject gameObject, params AnimatorControllerParameter[] parameters)
        {
            var animator = gameObject.GetComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { parameters = parameters };
            return animator;
        }

        [Fact]
        public void MotionLinkFollowsTheHeadAndItsFacePoints()
        {
            using (var scene = new EngineScene())
            {
                var head = new GameObject("Head", typeof(MotionLink));
                var nose = new GameObject("Nose", typeof(MotionLink));
                // The nose object follows a face point instead of the head's origin; the expected
                // position below is mesh vertex 236.
                nose.GetComponent<MotionLink>().motionParent = MotionLink.MotionParent.NoseTip;
                // Placed at y = 5 before the link is added; with linkPositionY off, y must stay 5
                // while x and z follow the tracker.
                var fixedY = new GameObject("Fixed Y");
                fixedY.transform.position = new Vector3(0f, 5f, 0f);
                fixedY.AddComponent<MotionLink>().linkPositionY = false;
                EngineLoop.RunFrames(3);

                Vector3 t = scene.Tracker.translation, r = scene.Tracker.rotation;
                // Position is the tracker translation with x negated.
                Assert.Equal(new Vector3(-t.x, t.y, t.z), head.transform.position);
                // Roll is expected back as 360 - r.z within three decimals; for example r.z = 10
                // reads back as 350.
                Assert.Equal(360f - r.z, head.transform.rotation.eulerAngles.z, 3);
                // The nose tip is the mirrored translation plus vertex 236 rotated by the tracker
                // rotation with its y and z angles negated.
                var tip = new Vector3(-t.x, t.y, t.z) + Quaternion.Euler(r.x, -r.y, -r.z) * scene.Tracker.faceMesh.vertices[236];
                Assert.Equal(tip, nose.transform.position);
                Assert.Equal(new Vector3(-t.x, 5f, t.z), fixedY.transform.position);
            }
        }

        [Fact]
        public void AnimatorLinkSetsTheControllersParametersFromTheTracker()
        {
            using (var scene = new EngineScene())
            {
                var avatar = new GameObject("Avatar", typeof(Animator), typeof(AnimatorLink));
                // Only these four names exist on the controller, so the link can set only these
                // out of its full list.
                var animator = AnimatorWith(avatar, Parameter("Head Detected", AnimatorControllerParameterType.Bool),
                    Parameter("Rotation Y", AnimatorControllerParameterType.Float), Parameter("Mouth Open", AnimatorControllerParameterType.Float),
                    Parameter("Smile", AnimatorControllerParameterType.Float));
                EngineLoop.RunFrames(1);

                var units = scene.Tracker.actionUnitManager.actionUnits;
                Assert.True(animator.GetBool("Head Detected"));
                // Rotation Y is the tracker's y rotation offset by 180.
                Assert.Equal(180f + scene.Tracker.rotation.y, animator.GetFloat("Rotation Y"));
                Assert.Equal(units[4].normalizedValue, animator.GetFloat("Mouth Open"));
                // Smile is the mean of action units 6 and 16; for example, 0.2 and 0.6 give 0.4.
                Assert.Equal((units[6].normalizedValue + units[16].normalizedValue) / 2f, animator.GetFloat("Smile"));
            }
        }

        [Fact]
        public void AnimatorLinkNamesItsParametersAndSetsBoolsOnlyWhenOne()
        {
            using (var scene = new EngineScene())
            {
                var avatar = new GameObject("Avatar", typeof(Animator), typeof(AnimatorLink));
                var link = avatar.GetComponent<AnimatorLink>();
                // Fifteen names in a fixed order; a change of order or spelling breaks controllers
                // that use them.
                Assert.Equal(new[] { "Head Detected", "Rotation X", "Rotation Y", "Rotation Z", "Angular Velocity X", "Angular Velocity Y",
                    "Angular Velocity Z", "Angular Velocity Magnitude", "Brows Raised", "Brows Lowered", "Eyes Closed",
                    "Right Eye Closed", "Left Eye Closed", "Mouth Open", "Smile" }, link.GetTrackerParameterNames());

                // The types come from the controller: a bool is true only for a value of exactly 1.
                var animator = AnimatorWith(avatar, Parameter("Head Detected", AnimatorControllerParameterType.Float),
                    Parameter("Mouth Open", AnimatorControllerParameterType.Bool));
                // Preset to true, so the false read below shows the link wrote the value rather
                // than leaving it.
                animator.SetBool("Mouth Open", true);
                EngineLoop.RunFrames(1);

                // The mouth value is above zero but not exactly 1, so the bool goes false.
                Assert.True(scene.Tracker.actionUnitManager.actionUnits[4].normalizedValue > 0f);
                Assert.False(animator.GetBool("Mouth Open"));
                // Head Detected is declared as a float here and receives 1 for a detected head.
                Assert.Equal(1f, animator.GetFloat("Head Detected"));
            }
        }

        [Theory]
        [InlineData(FitMode.AspectFill, 1280, 720, 1f)]
        [InlineData(FitMode.AspectFit, 1280, 720, 0.75f)]
        [InlineData(FitMode.AspectFill, 720, 1280, 1.7777778f)]
        [InlineData(FitMode.AspectFit, 720, 1280, 1f)]
        public void CameraLinkFieldOfViewFollowsFrameFocusAndScreen(FitMode fitMode, int screenWidth, int screenHeight, float tanHalfFov)
        {
            // Screen size is static and shared across tests, so it is saved here and restored in
            // the finally block.
            int width = Screen.width, height = Screen.height;
            Screen.width = screenWidth;
            Screen.height = screenHeight;
            try
            {
                using (var scene = new EngineScene())
                {
                    scene.Tracker.fitMode = fitMode;
                    var camera = new GameObject("Camera", typeof(CameraLink)).GetComponent<Camera>();
                    // The expected angle is 2·atan(tanHalfFov / 3). For tanHalfFov 1 that is
                    // 2·atan(1/3) ≈ 36.87°. At 1280x720, 0.75 is (64/48)/(1280/720) and gives
                    // about 28.07°. At 720x1280, 1.7778 is 1280/720.
                    EngineLoop.RunFrames(1);
                    // Sample frames are 64x48 and the camera focus is 3.
                    Assert.Equal(2f * Mathf.Rad2Deg * (float)Math.Atan(tanHalfFov / 3f), camera.fieldOfView, 3);
                }
            }
            finally
            {
                Screen.width = width;
                Screen.height = height;
            }
        }

        [Fact]
        public void FaceMeshLinkBuildsTheMeshOnceThenUpdatesIt()
        {
            using (var scene = new EngineScene())
            {
                var face = new GameObject("Face", typeof(FaceMeshLink));
                var link = face.GetComponent<FaceMeshLink>();
                // After the first frame the link has built its mesh and placed it on the object's
                // MeshFilter.
                EngineLoop.RunFrames(1);
                var mesh = link.mesh;
                Assert.Same(mesh, face.GetComponent<MeshFilter>().mesh);
                Assert.Equal(scene.Tracker.faceMesh.triangles, mesh.triangles);
                Assert.Equal(scene.Tracker.faceMesh.normals, mesh.normals);
                // No custom texture coordinates were given, so uv stays empty.
                Assert.Empty(mesh.uv);

                EngineLoop.RunFrames(1);
                // The second frame updates the same Mesh instance instead of building a new one.
                Assert.Same(mesh, link.mesh);
                Assert.Equal(scene.Tracker.faceMesh.vertices, mesh.vertices);
                Assert.Equal(scene.Tracker.faceMesh.textureCoordinates, mesh.uv2);
            }
        }

        [Fact]
        public void FaceMeshLinkSwapsUvsAndAddsTheFills()
        {
            using (var scene = new EngineScene())
            {
                var link = new GameObject("Face", typeof(FaceMeshLink)).GetComponent<FaceMeshLink>();
                // One custom UV per vertex, 361 in all, each with a distinct x so the swap below
                // can be told apart.
                link.textureCoordinates = Enumerable.Range(0, 361).Select(i => new Vector2(i, 0f)).ToArray();
                link.swapUvs = true;
                link.fillLeftEye = link.fillRightEye = link.fillMouth = true;
                EngineLoop.RunFrames(1);

                // With swapUvs, the tracker's coordinates go to uv and the custom ones to uv2.
                Assert.Equal(scene.Tracker.faceMesh.textureCoordinates, link.mesh.uv);
                Assert.Equal(link.textureCoordinates, link.mesh.uv2);
                var triangles = link.mesh.triangles;
                // 648 tracker triangles followed by the fills: 9, 9 and 14 triangles, 680 in all.
                Assert.Equal(648 + 9 + 9 + 14, triangles.Length / 3);
                Assert.Equal(scene.Tracker.faceMesh.triangles, triangles.Take(648 * 3));
                Assert.Equal(new[] { 53, 62, 61 }, triangles.Skip(648 * 3).Take(3));
                // Index 666 = 648 + 9 + 9 is the first triangle after the two nine-triangle fills,
                // so it starts the fourteen-triangle fill.
                Assert.Equal(new[] { 166, 87, 209 }, triangles.Skip(666 * 3).Take(3));
            }
        }

        [Fact]
        public void FaceMeshTextureLinkShowsTheSourceTextureOnAMaterialInstance()
        {
            using (var scene = new EngineScene())
            {
                var face = new GameObject("Face", typeof(FaceMeshTextureLink));
                var shared = new Material(new Shader("Unlit/Texture"));
                face.GetComponent<MeshRenderer>().sharedMaterial = shared;
                EngineLoop.RunFrames(1);

                // Reading material gives a per-renderer instance; the shared material must stay
                // without a texture.
                var material = face.GetComponent<MeshRenderer>().material;
                Assert.NotSame(shared, material);
                Assert.Null(shared.mainTexture);
                Assert.Same(scene.Tracker.trackingSource.texture, material.mainTexture);
            }
        }

        [Fact]
        public void FaceBasedLightingTurnsItsLightAndOverridesTheAmbientWhileEnabled()
        {
            using (var scene = new EngineScene())
            {
                var before = RenderSettings.ambientLight;
                var lighting = new GameObject("Lighting", typeof(FaceBasedLighting)).GetComponent<FaceBasedLighting>();
                lighting.ambientColor = new Color(0.1f, 0.2f, 0.3f);
                // Two frames run before the light and ambient colour are checked.
                EngineLoop.RunFrames(2);

                // The component creates its own directional light under this fixed name.
                var light = GameObject.Find("US_DirectionalLight").GetComponent<Light>();
                Assert.Equal(LightType.Directional, light.type);
                Assert.NotEqual(Quaternion.identity.ToString(), light.transform.rotation.ToString());
                Assert.Equal(lighting.ambientColor, RenderSettings.ambientLight);
                lighting.enabled = false;
                // Disabling the component restores the saved ambient colour at once, with no frame
                // in between.
                Assert.Equal(before, RenderSettings.ambientLight);
            }
        }

        [Fact]
        public void WebCamRendererDrawsTheCameraFrameBehindTheDeepestCamera()
        {
            using (var scene = new EngineScene())
            {
                var front = new GameObject("Front", typeof(Camera), typeof(WebCamRenderer));
                var back = new GameObject("Back", typeof(WebCamRenderer));
                EngineLoop.RunFrames(2);

                // Only the object that had a Camera from the start gets a command buffer before
                // forward opaque.
                Assert.Single(front.GetComponent<Camera>().GetCommandBuffers(CameraEvent.BeforeForwardOpaque));
                Assert.Empty(back.GetComponent<Camera>().GetCommandBuffers(CameraEvent.BeforeForwardOpaque));
                // Exactly one recorded draw targets a built-in render texture: the blit of the
                // camera frame.
                var blit = Graphics.calls.Single(c => c.target is BuiltinRenderTextureType);
                Assert.True(blit.material.IsKeywordEnabled("COLOR_SWIZZLE"));
                // The native texture update put the frame's bytes (BGRA, top row first) into the texture.
                var texture = (Texture2D)scene.Tracker.trackingSource.texture;
                // Two frames have run, so the texture is expected to hold the second sample frame.
                var frame = CameraDevice.ReadPpm(System.IO.Path.Combine(EngineScene.Frames, "frame02.ppm"));
                // PPM pixels are RGB, row-major and 64 wide, so (24, 20) starts at byte (20·64 +
                // 24)·3 = 3912.
                int i = (20 * 64 + 24) * 3;
                // The expected colour is the file's pixel with red and blue exchanged and alpha
                // 255.
                Assert.Equal(new Color32(frame.rgb[i + 2], frame.rgb[i + 1], frame.rgb[i], 255), (Color32)texture.GetPixel(24, 20));
            }
        }

        [Theory]
        [InlineData(FitMode.AspectFill, RuntimePlatform.LinuxPlayer, -1f, -1.3333334f)]
        [InlineData(FitMode.AspectFit, RuntimePlatform.LinuxPlayer, -0.75f, -1f)]
        [InlineData(FitMode.AspectFill, RuntimePlatform.WindowsPlayer, -1f, 1.3333334f)]
        [InlineData(FitMode.AspectFit, RuntimePlatform.WindowsPlayer, -0.75f, 1f)]
        public void WebCamRendererSizeFollowsFitModeAndFlips(FitMode fitMode, RuntimePlatform platform, float x, float y)
        {
            using (var scene = new EngineScene(platform: platform))
            {
                scene.Tracker.fitMode = fitMode;
                new GameObject("Camera", typeof(WebCamRenderer));
                EngineLoop.RunFrames(1);
                // _Size is read from the blit's material. x is -1 for fill and -0.75 (48/64) for
                // fit. y is ±4/3 (64/48) for fill and ±1 for fit, negative on Linux and positive
                // on Windows.
                var size = Graphics.calls.Single(c => c.target is BuiltinRenderTextureType).material.GetVector("_Size");
                Assert.Equal(x, size.x, 5);
                Assert.Equal(y, size.y, 5);
            }
        }

        [Fact]
        public void LookAtTurnsTowardTheTargetAtItsSpeed()
        {
            using (new EngineScene())
            {
                var target = new GameObject("Target");
                target.transform.position = new Vector3(1f, 0f, 0f);
                var look = new GameObject("Eye", typeof(LookAt)).GetComponent<LookAt>();
                look.target = target.transform;
                look.speed = 3f;
                EngineLoop.RunFrames(1);

                // The eye starts facing +z with the target at +x. One frame turns it by speed ×
                // frame step radians rather than snapping it 90° to the target.
                Assert.Equal(3f * Time.kFrameStep, (float)Math.Acos(Vector3.Dot(look.transform.forward, Vector3.forward)), 4);
                Assert.True(look.transform.forward.x > 0f);
            }
        }

        [Fact]
        public void AnimationEventSetsOnlyATriggerOfExactlyThatName()
        {
            using (new EngineScene())
            {
                var avatar = new GameObject("Avatar", typeof(Animator), typeof(AnimationEventTrigger));
                var animator = AnimatorWith(avatar, Parameter("Jump", AnimatorControllerParameterType.Trigger),
                    Parameter("Wave", AnimatorControllerParameterType.Bool));
                // Delivered at once by SendMessage. "jump" differs in case, and "Wave" is a bool
                // rather than a trigger, so neither sets anything.
                avatar.SendMessage("OnAnimationEvent", "jump");
                avatar.SendMessage("OnAnimationEvent", "Wave");
                Assert.False(animator.GetBool("Jump"));
                Assert.False(animator.GetBool("Wave"));
                avatar.SendMessage("OnAnimationEvent", "Jump");
                Assert.True(animator.GetBool("Jump"));
            }
        }

        [Fact]
        public void DelayedAnimatorEventFiresAfterItsDelayInScaledTime()
        {
            using (new EngineScene())
            {
                int fired = 0;
                var animatorEvent = new AnimatorEvent { eventDelay = 0.15f };
                animatorEvent.onEvent.AddListener(() => fired++);
                // The delay runs in scaled time. Five frames at timeScale 0 add nothing, so the
                // event fires on the fifth scaled frame. This holds only while 0.15 s lies between
                // four and five frame steps.
                DelayedAnimatorEvent.DelayedTriggerEvent(animatorEvent);
                // Restored to 1 before the test ends, since Time.timeScale is shared.
                Time.timeScale = 0f;
                EngineLoop.RunFrames(5);
                Time.timeScale = 1f;
                EngineLoop.RunFrames(4);
                Assert.Equal(0, fired);
                EngineLoop.RunFrames(1);
                Assert.Equal(1, fired);
            }
        }
    }
}
