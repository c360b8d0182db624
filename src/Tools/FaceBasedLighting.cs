/*
 * Estimates a directional light from the camera image by reading pixel colors under a fixed set of
 * face-mesh vertices and splitting them into brighter and darker groups. Each tracker update first
 * samples colors and adjusted normals at those vertices. It then averages the normals of each
 * group to aim a child directional light toward the bright side, easing both rotation and angle
 * over time. While enabled, it replaces the scene's ambient color and intensity, and on disable it
 * restores the values captured on enable. Sample arrays are allocated in Start.
 */
using System.Linq;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Face Based Lighting")]
    public class FaceBasedLighting : MonoBehaviour
    {
        /// <summary>
        /// Applied to each sampled normal: negates x and stretches y by 1.5 before the normal is
        /// biased toward -Z.
        /// </summary>
        private static Vector3 s_NormalSampleScale = new Vector3(-1, 1.5f, 1);

        public float lightIntensity = 1f;
        public Color ambientColor = Color.black;

        private float m_AmbientIntensity = 1f;

        /// <summary>
        /// Vertex indices sampled on the tracker mesh. The color, lerp, normal and UV arrays are
        /// all sized to this count and share its indexing. Indices at or above the mesh's normal
        /// count are skipped with a log message.
        /// </summary>
        private readonly int[] m_VertexSamples = {
            45, 22, 204, 119, 257, 186, 163, 126, 146,
            59, 231, 96, 294, 274, 261, 235, 31, 8, 214,
            149, 241, 170, 44, 21, 100, 48, 215, 46, 288
        };

        /// <summary>
        /// Rate for time-based easing. It is multiplied by deltaTime, so at 60 fps each update
        /// moves about 0.13 of the way to the target.
        /// </summary>
        private float m_LightLerpSpeed = 8f;
        private float m_OriginalAmbientIntensity;
        private Color m_OriginalAmbientColor;
        private Color[] m_ColorSamples; 
        /// <summary>
        /// Smoothed colors kept across updates. They start black, so early samples fade in at 20%
        /// per update.
        /// </summary>
        private Color[] m_ColorLerps; 
        private Vector3[] m_NormSamples; 
        private Vector2[] m_UvCoords; 

        private GameObject m_LightParent;
        private Light m_DirectionalLight;
        private Color m_DirectionalLightColor = Color.white;
        private Color m_LightColor;
        private Color m_LightMaxColor;
        private Color m_ShadowColor;
        private float m_LightDegrees = 0f;

        private void Start()
        {
            m_ColorSamples = new Color[m_VertexSamples.Length];
            m_ColorLerps = new Color[m_VertexSamples.Length];
            m_NormSamples = new Vector3[m_VertexSamples.Length];
            m_UvCoords = new Vector2[m_VertexSamples.Length];

            InitLights();
        }

        private void OnEnable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.AddListener(FaceTrackerUpdated);

            // The original ambient settings are captured before being replaced, so OnDisable can
            // restore them.
            m_OriginalAmbientIntensity = RenderSettings.ambientIntensity;
            m_OriginalAmbientColor = RenderSettings.ambientLight;
            RenderSettings.ambientLight = ambientColor;
            RenderSettings.ambientIntensity = m_AmbientIntensity;
         }

        private void OnDisable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.RemoveListener(FaceTrackerUpdated);

            RenderSettings.ambientLight = m_OriginalAmbientColor;
            RenderSettings.ambientIntensity = m_OriginalAmbientIntensity;
        }

        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (tracker == null || tracker.trackingSource == null ||
                tracker.trackerStatus != TrackerStatus.Ok)
                return;

            SampleFacialPoints(tracker);
            UpdateLighting();
        }

        private void InitLights()
        {
            // The light hangs under an intermediate parent: the parent turns toward the estimated
            // direction, and the light adds its own yaw on top. The 0.2 intensity is replaced by
            // lightIntensity on the first lighting update.
            m_LightParent = new GameObject("US_DirectionalLights");
            m_LightParent.transform.parent = transform;
            var lightObject = new GameObject("US_DirectionalLight", typeof(Light));
            m_DirectionalLight = lightObject.GetComponent<Light>();
            m_DirectionalLight.type = LightType.Directional;
            m_DirectionalLight.intensity = 0.2f;
            lightObject.transform.parent = m_LightParent.transform;
        }

        private void UpdateLighting()
        {
            var sum = Color.black;
            var max = Vector3.zero;
            // min starts at zero, so with non-negative channels it stays zero and colorMean comes
            // out as half the per-channel maximum.
            var min = Vector3.zero;

            for (var i = 0;
                i < m_ColorSamples.Length;
                i++)
            {
                sum += m_ColorSamples[i];

                var colorVal = new Vector3(m_ColorSamples[i].r,
                    m_ColorSamples[i].g, m_ColorSamples[i].b);
                max = Vector3.Max(colorVal, max);
                min = Vector3.Min(colorVal, min);
            }

            var colorMean = min + (max - min) * .5f;

            var lightNormal = Vector3.zero;
            var shadowNormal = Vector3.zero;
            m_ShadowColor = Color.black;
            m_LightColor = Color.black;
            m_LightMaxColor = Color.black;
            var shadowCount = 0;
            var lightCount = 0;

            for (var i = 0;
                i < m_VertexSamples.Length;
                i++)
            {
                // A sample counts as shadow when its grayscale is below the squared length of
                // colorMean. For example, colorMean (0.4, 0.3, 0.2) gives 0.16 + 0.09 + 0.04 =
                // 0.29, so a sample with grayscale 0.25 is shadow and one with 0.35 is lit.
                if (m_ColorSamples[i].grayscale < colorMean.sqrMagnitude)
                {
                    shadowNormal += m_NormSamples[i];
                    shadowCount++;
                    m_ShadowColor += m_ColorSamples[i];
                }
                else
                {
                    lightNormal += m_NormSamples[i];
                    lightCount++;
                    m_LightColor += m_ColorSamples[i];

                    // Keeps the brightest lit sample, compared by grayscale.
                    if (m_ColorSamples[i].grayscale > m_LightMaxColor.grayscale)
                        m_LightMaxColor = m_ColorSamples[i];
                }
            }

            lightNormal = (lightNormal / lightCount).normalized;
            m_LightColor = m_LightColor / lightCount;
            shadowNormal = (shadowNormal / shadowCount).normalized;
            m_ShadowColor = m_ShadowColor / shadowCount;

            // Pushes each group's direction 20% toward the opposite of the other group. The shadow
            // step uses the already-blended light normal, so these two statements must stay in
            // this order.
            lightNormal = Vector3.Lerp(shadowNormal * -1f,
                lightNormal, .8f).normalized;

            shadowNormal = Vector3.Lerp(lightNormal * -1f,
                shadowNormal, .8f).normalized;


            // The parent faces opposite the lit-side normal and is eased toward it by
            // m_LightLerpSpeed·deltaTime rather than snapped.
            var lookRotation = Quaternion.LookRotation(-lightNormal);
            m_LightParent.transform.rotation = Quaternion.Lerp(
                m_LightParent.transform.rotation, lookRotation,
                m_LightLerpSpeed * Time.deltaTime
            );

            // maxDot is the largest alignment of any sample with the negated normal of its own
            // group. It starts at 0, so negative dot products never raise it.
            var maxDot = 0f;
            for (var i = 0;
                i < m_VertexSamples.Length;
                i++)
            {
                if (m_ColorSamples[i].grayscale < colorMean.sqrMagnitude)
                {
                    var dot = Vector3.Dot(-shadowNormal, m_NormSamples[i]);
                    if (dot > maxDot)
                        maxDot = dot;
                }
                else
                {
                    var dot = Vector3.Dot(-lightNormal, m_NormSamples[i]);
                    if (dot > maxDot)
                        maxDot = dot;
                }
            }

            // maxDot is multiplied by Rad2Deg, so a value of 0.5 targets about 28.6 degrees of
            // yaw, which is eased in like the parent rotation.
            m_LightDegrees = Mathf.Lerp(m_LightDegrees, maxDot * Mathf.Rad2Deg,
                m_LightLerpSpeed * Time.deltaTime);

            m_DirectionalLight.transform.rotation = m_LightParent.transform.rotation *
                                                    Quaternion.Euler(0, m_LightDegrees, 0);

            // The color is the fixed base color scaled by lightIntensity and converted with
            // .gamma.
            m_DirectionalLight.color = (m_DirectionalLightColor * lightIntensity)
                .gamma;
            m_DirectionalLight.intensity = lightIntensity;
        }


        /// <summary>
        /// Fills the sample arrays from the tracker's mesh and camera frame. It returns without
        /// changes when the mesh, its normals or its UVs are missing, leaving the previous samples
        /// for UpdateLighting.
        /// </summary>
        private void SampleFacialPoints(FaceTracker tracker)
        {
            if (tracker.faceMesh == null)
                return;
            
            var normals = tracker.faceMesh.normals;
            if (normals == null || normals.Length < 1)
            {
                Debug.Log("FaceMesh did not contain normals");
                return;
            }

            var uvs = tracker.faceMesh.textureCoordinates;
            if (uvs == null || uvs.Length < 1)
            {
                Debug.Log("FaceMesh did not contain uvs");
                return;
            }

            for (var i = 0;
                i < m_VertexSamples.Length;
                i++)
            {
                var vIndex = m_VertexSamples[i];
                if (vIndex < normals.Length)
                {
                    var normal = normals[m_VertexSamples[i]];
                    var scaledNormal = Vector3.Scale(normal, s_NormalSampleScale);
                    // Adds -Z and renormalizes. For example, a normal (1, 0, 0) scales to (-1, 0,
                    // 0), biases to (-1, 0, -1) and normalizes to about (-0.707, 0, -0.707).
                    var biasedNormal = -Vector3.forward + scaledNormal;
                    var newNorm = biasedNormal.normalized;

                    m_UvCoords[i] = uvs[m_VertexSamples[i]];
                    var color = Color.white;
                    // UVs are mapped to pixel coordinates by flooring u·width and v·height; uv
                    // (0.5, 0.25) on a 640x480 source reads pixel (320, 120).
                    tracker.trackingSource.GetPixel(ref color,
                        Mathf.FloorToInt(m_UvCoords[i].x *
                                         tracker.trackingSource.width),
                        Mathf.FloorToInt(m_UvCoords[i].y *
                                         tracker.trackingSource.height));
                    // Converted to linear space before smoothing, so the averages and grayscale
                    // tests in UpdateLighting run on linear values.
                    color = color.linear;

                    m_ColorLerps[i] = Color.Lerp(m_ColorLerps[i], color, .2f);
                    m_ColorSamples[i] = m_ColorLerps[i];
                    m_NormSamples[i] = newNorm;
                }
                else
                    Debug.Log(
                        $"FaceMesh did not contain vertex index {vIndex}. FaceMesh contains {normals.Length} normals");
                    
            }

            // Reapplies the configured ambient on every sampling pass, so ambient changes made
            // elsewhere are overwritten while this component runs.
            RenderSettings.ambientLight = ambientColor;
            RenderSettings.ambientIntensity = m_AmbientIntensity;
        }
    }
}
