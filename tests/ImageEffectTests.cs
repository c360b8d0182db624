/*
 * Drives camera image effects through whole engine frames and checks the results by reading the
 * calls logged in Graphics.calls, which holds only the latest frame's calls. Each test opens an
 * EngineScene, builds a camera carrying the effect components, sets fields, runs frames, and then
 * inspects the materials, passes, render targets and lookup textures the effects produced. The
 * static helpers pick calls by material, find an effect's material by shader name, and build
 * cameras and distortion points so the tests share one setup.
 */
using System;
using System.Linq;
using TortaRix.Selfie.Tools;
using TortaRix.Tools;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class ImageEffectTests
    {
        /// <summary>
        /// Calls whose material is this one; a null material matches nothing, rather than matching
        /// every material-less blit.
        /// </summary>
        static Graphics.Call[] CallsWith(Material material)
        {
            return Graphics.calls.Where(c => c.material == material && material != null).ToArray();
        }

        /// <summary>
        /// Finds the first logged call whose material uses the named shader; throws if no effect
        /// rendered with it this frame.
        /// </summary>
        static Material MaterialOf(string shaderName)
        {
            return Graphics.calls.First(c => c.material != null && c.material.shader.name == shaderName).material;
        }

        /// <summary>
        /// The camera comes first in the component list, and the requested effect types follow so
        /// they attach to the same object.
        /// </summary>
        static Camera EffectCamera(params Type[] effects)
        {
            return new GameObject("Camera", new[] { typeof(Camera) }.Concat(effects).ToArray()).GetComponent<Camera>();
        }

        [Fact]
        public void ColorCorrectionCurvesBuildsItsLookupOnceAndSetsSaturation()
        {
            using (new EngineScene())
            {
                var curves = EffectCamera(typeof(ColorCorrectionCurves)).GetComponent<ColorCorrectionCurves>();
                curves.saturation = 0.6f;
                EngineLoop.RunFrames(1);
                var material = MaterialOf("Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves");
                // The effect stores its generated lookup on the material, so the test reads it
                // back from there.
                var lookup = (Texture2D)material.GetTexture("_RgbTex");
                Assert.Equal(0.6f, material.GetFloat("_Saturation"));
                // 256 columns, one per input level; the rows are read below as red, green and
                // blue, with row 3 also allocated.
                Assert.Equal((256, 4), (lookup.width, lookup.height));
                // The default curves ease in and out: 3t^2 - 2t^3.
                Assert.Equal(0.5f, lookup.GetPixel(128, 1).g, 2);

                curves.redChannel = new AnimationCurve(new Keyframe(0f, 1f));
                EngineLoop.RunFrames(1);
                // Row 0 still holds the eased 0.5 at column 128 even though red is now constant 1,
                // so changing a curve after the first frame does not rebuild the lookup.
                Assert.Equal(0.5f, lookup.GetPixel(128, 0).r, 2);
                // Graphics.calls holds only the second frame, and that frame has exactly one call
                // with the material.
                Assert.Single(CallsWith(material));
            }
        }

        [Fact]
        public void ImageEffectsCopyTheFrameWithoutASupportedShader()
        {
            using (new EngineScene())
            {
                var curves = EffectCamera(typeof(ColorCorrectionCurves)).GetComponent<ColorCorrectionCurves>();
                // Overriding the shader with an unsupported one makes the effect fall back to a
                // single plain copy: no material and no render target.
                curves.simpleColorCorrectionCurvesShader = new Shader("Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves") { isSupported = false };
                EngineLoop.RunFrames(1);
                var blit = Graphics.calls.Single();
                Assert.Null(blit.material);
                Assert.Null(blit.target);

                // A build without the shaders: the lookups by name find none, and no shader is assigned.
                var dataPath = Application.dataPath;
                Application.dataPath = System.IO.Directory.CreateTempSubdirectory().FullName;
                curves.simpleColorCorrectionCurvesShader = null;
                EffectCamera(typeof(DistortEffect), typeof(SelectiveBackgroundBlur), typeof(BeautyFilter));
                EngineLoop.RunFrames(1);
                Application.dataPath = dataPath;
                // One blit for the curves camera plus one for each of the three effects on the
                // second camera, all falling back to copies.
                Assert.Equal(4, Graphics.calls.Count(c => c.kind == "Blit"));
                Assert.All(Graphics.calls, c => Assert.Null(c.material));
            }
        }

        [Theory]
        [InlineData(ColorCorrectionCurves.ColorCorrectionMode.Color, new[] { 0.1f, 0.2f, 0.3f, 0.1f, 0.2f, 0.3f })]
        [InlineData(ColorCorrectionCurves.ColorCorrectionMode.Monochromatic, new[] { 0.9f, 0.9f, 0.9f, 1f, 1f, 1f })]
        public void ColorCorrectionCurvesLookupRows(ColorCorrectionCurves.ColorCorrectionMode mode, float[] rowsAtColumns0And128)
        {
            using (new EngineScene())
            {
                var curves = EffectCamera(typeof(ColorCorrectionCurves)).GetComponent<ColorCorrectionCurves>();
                curves.mode = mode;
                curves.redChannel = new AnimationCurve(new Keyframe(0f, 0.1f));
                curves.greenChannel = new AnimationCurve(new Keyframe(0f, 0.2f));
                curves.blueChannel = new AnimationCurve(new Keyframe(0f, 0.3f));
                // Past 1 the value curve is clamped.
                curves.valueChannel = new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(1f, 1.8f));
                EngineLoop.RunFrames(1);
                var lookup = (Texture2D)MaterialOf("Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves").GetTexture("_RgbTex");

                // Pixels are read in the order (0,row0), (0,row1), (0,row2), then column 128. In
                // Color mode the rows take the constant 0.1/0.2/0.3 curves at both columns. In
                // Monochromatic mode every row takes the value curve: 0.9 at column 0, and about
                // 1.35 midway, clamped to 1.
                Assert.Equal(rowsAtColumns0And128, new[] { 0, 128 }.SelectMany(x => Enumerable.Range(0, 3).Select(row => lookup.GetPixel(x, row).r)));
            }
        }

        static DistortControlPoint Point(Vector3 position, float depth, float strength)
        {
            var point = new GameObject("Point", typeof(DistortControlPoint)).GetComponent<DistortControlPoint>();
            point.transform.position = position;
            point.Depth = depth;
            point.Strength = strength;
            // A fixed direction strength gives the direction vector checked below a known length.
            point.DirectionStrength = 0.5f;
            return point;
        }

        [Fact]
        public void DistortEffectPacksItsPointsInDepthOrder()
        {
            using (new EngineScene())
            {
                EffectCamera(typeof(DistortEffect));
                // Depth decides slot order, so "ahead" (depth 0) lands in slot 0 and "right"
                // (depth 1) in slot 1, although "right" is created first.
                var right = Point(new Vector3(0.5f, 0f, 2f), 1f, 1.5f);
                var ahead = Point(new Vector3(0f, 0f, 2f), 0f, 0.5f);
                ahead.DistortCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                ahead.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                EngineLoop.RunFrames(1);
                var material = MaterialOf("Hidden/Unlit/TortaRix/Selfie/DistortImageEffect");

                Assert.Equal(2f, material.GetFloat("_NumDistortPoints"));
                Assert.Equal(1280f / 720f, material.GetFloat("_AspectRatio"), 5);
                // Radius 1 at distance 2 is half a radian, over the 60 degree field of view.
                Assert.Equal(0.5f * Mathf.Rad2Deg / 60f, material.GetFloat("_DrRadius0"), 4);
                // The stored strength is Strength minus 1: 0.5 becomes −0.5 for slot 0 and 1.5
                // becomes 0.5 for slot 1.
                Assert.Equal(-0.5f, material.GetFloat("_DrStrength0"));
                Assert.Equal(0.5f, material.GetFloat("_DrStrength1"));
                // The right point sits a quarter of the half-width to the right: mirrored, 0.378.
                var centre = material.GetVector("_DrCenter01");
                Assert.Equal(0.5f, centre.x, 4);
                Assert.Equal(0.5f, centre.y, 4);
                Assert.Equal(0.5f - 0.5f * 0.25f / (float)Math.Tan(Math.PI / 6) / (1280f / 720f), centre.z, 4);
                Assert.Equal(0.5f, centre.w, 4);
                var direction = material.GetVector("_DrCurrentDirection01");
                // "ahead" is turned 90 degrees about y and so faces +x, giving 0.5 from its
                // direction strength; "right" is unrotated, so slot 1's x is 0.
                Assert.Equal(0.5f, direction.x, 4);
                Assert.Equal(0f, direction.z, 4);
                var curve = (Texture2D)material.GetTexture("_CurveTex0");
                // The material holds the point's own curve texture, the same object, sampled at 64
                // steps; the 1→0 curve shows as alpha 1 at the first texel and 0 at the last.
                Assert.Same(ahead.CurveTexture, curve);
                Assert.Equal((64, 1), (curve.width, curve.height));
                Assert.Equal(1f, curve.GetPixel(0, 0).a);
                Assert.Equal(0f, curve.GetPixel(63, 0).a);
                // Unused slots up to the maximum must have radius 0.
                for (int i = 2; i < DistortEffect.MAX_DISTORT_POINTS; i++)
                    Assert.Equal(0f, material.GetFloat("_DrRadius" + i));

                right.enabled = false;
                EngineLoop.RunFrames(1);
                Assert.Equal(1f, material.GetFloat("_NumDistortPoints"));
                // Disabling a point drops the count and clears the slot it vacated.
                Assert.Equal(0f, material.GetFloat("_DrRadius1"));
            }
        }

        [Fact]
        public void DistortEffectWritesEachCamerasMaterialAndKeepsItsPointsWhenAnotherIsDestroyed()
        {
            using (new EngineScene())
            {
                var first = EffectCamera(typeof(DistortEffect));
                EffectCamera(typeof(DistortEffect));
                Point(new Vector3(0f, 0f, 2f), 1f, 1.5f);
                EngineLoop.RunFrames(1);
                // Each camera owns its own material, so one point must reach both; both show
                // strength 1.5 − 1 = 0.5.
                var materials = Graphics.calls.Select(c => c.material).Distinct().ToArray();
                Assert.Equal(2, materials.Length);
                Assert.All(materials, m => Assert.Equal(1f, m.GetFloat("_NumDistortPoints")));
                Assert.All(materials, m => Assert.Equal(0.5f, m.GetFloat("_DrStrength0")));

                UnityEngine.Object.Destroy(first.gameObject);
                EngineLoop.RunFrames(1);
                // Only the surviving camera renders, and it still carries the point, so destroying
                // the other camera's effect must not clear the shared points.
                var remaining = Graphics.calls.Single().material;
                Assert.Equal(1f, remaining.GetFloat("_NumDistortPoints"));
                Assert.NotEqual(0f, remaining.GetFloat("_DrRadius0"));
            }
        }

        /// <summary>
        /// Gives the filter a face link and its three shaders by name, so it has everything it
        /// needs to render.
        /// </summary>
        static BeautyFilter Beauty(FaceMeshLink link)
        {
            var beauty = EffectCamera(typeof(BeautyFilter)).GetComponent<BeautyFilter>();
            beauty.faceMeshLink = link;
            beauty.blurShader = new Shader("Blur");
            beauty.effectShader = new Shader("Beauty");
            beauty.maskShader = new Shader("Mask");
            return beauty;
        }

        [Fact]
        public void BeautyFilterRunsItsPassesOnDownsampledTemporaries()
        {
            using (new EngineScene())
            {
                var beauty = Beauty(new GameObject("Face", typeof(FaceMeshLink)).GetComponent<FaceMeshLink>());
                EngineLoop.RunFrames(1);

                Assert.Equal(0.28f, beauty.material.GetFloat("_Intensity"));
                Assert.Equal(-0.5f, beauty.material.GetFloat("_MaskExposure"));
                Assert.Equal(0.93f, beauty.material.GetFloat("_CorrectionSaturation"));
                // The main material runs passes 0, 3 and 4 in that order, and the last one writes
                // straight to the screen (null target).
                Assert.Equal(new[] { 0, 3, 4 }, CallsWith(beauty.material).Select(c => c.pass));
                var blurs = CallsWith(beauty.blurMaterial);
                Assert.Equal(4, blurs.Length);
                // The blur runs on temporaries at half of the 1280-wide frame.
                Assert.All(blurs, c => Assert.Equal(640, ((RenderTexture)c.target).width));
                Assert.Null(CallsWith(beauty.material).Last().target);
                // Every temporary render texture taken during the frame has been released.
                Assert.Equal(0, RenderTexture.activeTemporaryCount);
            }
        }

        [Fact]
        public void BeautyFilterCopiesTheFrameWhileTheFaceMeshIsMissing()
        {
            using (new EngineScene(frames: ""))
            {
                Beauty(new GameObject("Face", typeof(FaceMeshLink)).GetComponent<FaceMeshLink>());
                EngineLoop.RunFrames(1);
                // The scene is built with an empty frames argument, and the filter then issues one
                // call without a material.
                Assert.Null(Graphics.calls.Single().material);
            }
        }

        [Theory]
        [InlineData(null, 640, 360)]
        [InlineData(2, 320, 180)]
        public void SelectiveBackgroundBlurMasksTheFaceAndBlursDownsampled(int? downsampleFactor, int width, int height)
        {
            using (new EngineScene())
            {
                var face = new GameObject("Face", typeof(FaceMeshLink));
                var camera = EffectCamera(typeof(SelectiveBackgroundBlur));
                var blur = camera.GetComponent<SelectiveBackgroundBlur>();
                blur.faceMeshLink = face.GetComponent<FaceMeshLink>();
                blur.effectShader = new Shader("Blur");
                blur.maskShader = new Shader("Mask");
                // By default the blur runs at half size.
                if (downsampleFactor.HasValue)
                    blur.downsampleFactor = downsampleFactor.Value;
                EngineLoop.RunFrames(1);

                // The expected face transform is projection × view × model for the face object.
                var mvp = camera.projectionMatrix * camera.worldToCameraMatrix * face.transform.localToWorldMatrix;
                var draw = Graphics.calls.Single(c => c.kind == "DrawMeshNow");
                Assert.Same(blur.faceMeshLink.mesh, draw.mesh);
                // Matrices are compared as strings, so tiny float differences below the printed
                // precision don't fail the test.
                Assert.Equal(mvp.ToString(), draw.matrix.ToString());
                var bound = Graphics.calls.Single(c => c.kind == "SetPass");
                Assert.Equal(mvp.ToString(), bound.material.GetMatrix("_MVP").ToString());
                // The mask material must be bound before the mesh is drawn, or the draw would use
                // the wrong pass.
                Assert.True(Graphics.calls.IndexOf(bound) < Graphics.calls.IndexOf(draw));
                var passes = CallsWith(blur.material);
                // Four blur passes at the reduced size, then pass 1 composites at full size.
                Assert.Equal(new[] { 0, 0, 0, 0, 1 }, passes.Select(c => c.pass));
                Assert.All(passes.Take(4), c => Assert.Equal((width, height), (((RenderTexture)c.target).width, ((RenderTexture)c.target).height)));
                // Texel size follows the (1/w, 1/h, w, h) layout, e.g. (1/640, 1/360, 640, 360) by
                // default.
                Assert.Equal(new Vector4(1f / width, 1f / height, width, height).ToString(), blur.material.GetVector("_BlurTexelSize").ToString());
                Assert.Equal(0, RenderTexture.activeTemporaryCount);
                Assert.Equal(0, Debug.errorCount);
            }
        }

        [Fact]
        public void CustomImageEffectBlitsTheFrameThroughItsMaterial()
        {
            using (new EngineScene())
            {
                var effect = EffectCamera(typeof(CustomImageEffect)).GetComponent<CustomImageEffect>();
                effect.material = new Material(new Shader("Sepia"));
                EngineLoop.RunFrames(1);
                var blit = CallsWith(effect.material).Single();
                // The source is the full 1280×720 camera frame, and the target is null, meaning
                // the screen.
                Assert.Equal((1280, 720), (blit.source.width, blit.source.height));
                Assert.Null(blit.target);
            }
        }
    }
}
