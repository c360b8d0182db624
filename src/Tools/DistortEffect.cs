/*
 * Bends the rendered frame around up to six control points. Each OnRenderImage projects every
 * listed DistortControlPoint into viewport space and turns its radius into a screen-space size. It
 * writes radius, strength, curve texture, center and direction into per-point shader properties,
 * then makes one blit through the distort material. Values go through SetField overloads that
 * compare against the last written value, so unchanged values make no material call. Points 2k and
 * 2k+1 share one Vector4 property for center and one for direction: x/y for the even point, z/w
 * for the odd one. Init must run before any SetField, since it builds the property ids and caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [ExecuteInEditMode]
    [AddComponentMenu("TortaRix/Selfie/Image Effects/Distort Effect")]
    [RequireComponent(typeof (Camera))]
    public class DistortEffect : MonoBehaviour
    {
        /// <summary>
        /// List entries past this count are not sent to the shader, though _NumDistortPoints still
        /// receives the full list count.
        /// </summary>
        public const int MAX_DISTORT_POINTS = 6;
        public Shader shader;

        private Camera m_Camera;
        private Material m_Material;

        bool m_Inited = false;
        /// <summary>
        /// Last values written, indexed [point][(int)ShaderFields]. The NaN start values never
        /// compare equal, so the first write of each field always reaches the material.
        /// </summary>
        private float[][] m_CachedValuesFloat = null;
        private Vector4[][] m_CachedValuesVector = null;
        /// <summary>
        /// Held weakly so the cache does not keep a texture alive; a missing or dead entry forces
        /// the texture to be set again.
        /// </summary>
        private WeakReference[][] m_CachedValuesTexture = null;
        private int m_ScreenWidth = 0;
        private int m_ScreenHeight = 0;
        /// <summary>
        /// Static and shared by all instances, yet rebuilt by each instance's Init.
        /// </summary>
        private static int[][] s_FieldIds = null;
        /// <summary>
        /// Last count sent as _NumDistortPoints; starting at 0 means an empty list sends nothing.
        /// </summary>
        private int m_NumDistortPointsSet = 0;

        public static List<DistortControlPoint> controlPoints
        {
            get { return s_ControlPoints; }
        }

        private Shader distortShader
        {
            get
            {
                if (!shader)
                {
                    shader = Shader.Find("Hidden/Unlit/TortaRix/Selfie/DistortImageEffect");
                }
                return shader;
            }
        }

        private Camera distortCamera
        {
            get
            {
                if (!m_Camera)
                {
                    m_Camera = GetComponent<Camera>();
                }

                return m_Camera;
            }
        }
        
        /// <summary>
        /// DontSave keeps the runtime material out of saved scenes and out of automatic unloading,
        /// so OnDestroy destroys it itself.
        /// </summary>
        private Material distortMaterial
        {
            get
            {
                if (m_Material == null && distortShader != null)
                {
                    m_Material = new Material(distortShader);
                    m_Material.hideFlags = HideFlags.DontSave;
                }

                return m_Material;
            }
        }

        private void Init()
        {
            s_FieldIds = new int[MAX_DISTORT_POINTS][];
            for (var i = 0; i < MAX_DISTORT_POINTS; ++i)
            {
                // Rounds down to the start of the pair. Points 4 and 5 both get the center id for
                // "_DrCenter45", while radius, strength and curve ids such as "_DrRadius5" stay
                // per point.
                var even = i - (i % 2);
                s_FieldIds[i] = new int[]
                                {
                                    Shader.PropertyToID(string.Format("_{0}{1}", ShaderFields.DrRadius, i)),
                                    Shader.PropertyToID(string.Format("_{0}{1}", ShaderFields.DrStrength, i)),
                                    Shader.PropertyToID(string.Format("_{0}{1}{2}",
                                                                      ShaderFields.DrCenter, even, even + 1)),
                                    Shader.PropertyToID(string.Format("_{0}{1}{2}",
                                                                      ShaderFields.DrCurrentDirection, even, even + 1)),					
                                    Shader.PropertyToID(string.Format("_{0}{1}", ShaderFields.CurveTex, i))
                                };
            }

            m_CachedValuesFloat = new float[MAX_DISTORT_POINTS][];
            m_CachedValuesVector = new Vector4[MAX_DISTORT_POINTS][];
            m_CachedValuesTexture = new WeakReference[MAX_DISTORT_POINTS][];
            for (var i = 0; i < MAX_DISTORT_POINTS; ++i)
            {
                // Five entries, one per ShaderFields value, in each cache row.
                var fieldMax = Enum.GetValues(typeof (ShaderFields)).Length;
                m_CachedValuesFloat[i] = new float[fieldMax];
                m_CachedValuesVector[i] = new Vector4[fieldMax];
                m_CachedValuesTexture[i] = new WeakReference[fieldMax];
                for (var j = 0; j < fieldMax; ++j)
                {
                    m_CachedValuesFloat[i][j] = Single.NaN;
                    m_CachedValuesVector[i][j] = new Vector4(Single.NaN, Single.NaN, Single.NaN, Single.NaN);
                }
            }

            m_Inited = true;
        }

        /// <summary>
        /// Runs Init on first use so that SetField can look up ids before OnRenderImage has
        /// initialized.
        /// </summary>
        private int[][] fieldIds
        {
            get
            {
                if (!m_Inited)
                {
                    Init();
                }

                return s_FieldIds;
            }
        }

        private void SetField(int i, ShaderFields field, float value)
        {
            if (m_CachedValuesFloat[i][(int)field] == value)
            {
                return;
            }
            m_CachedValuesFloat[i][(int)field] = value;
            distortMaterial.SetFloat(fieldIds[i][(int)field], value);
        }

        private bool Vec4Equals(Vector4 l, Vector4 r)
        {
            return l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        }

        /// <summary>
        /// Writes the cache entry for both points of the pair because they share one property. Both
        /// entries are always written together, so comparing against point i's entry also covers
        /// its partner.
        /// </summary>
        private void SetField(int i, ShaderFields field, Vector4 value)
        {
            if (Vec4Equals(m_CachedValuesVector[i][(int)field], value))
            {
                return;
            }
            var even = i - (i % 2);
            var odd = even + 1;
            m_CachedValuesVector[even][(int)field] = value;
            m_CachedValuesVector[odd][(int)field] = value;
            distortMaterial.SetVector(fieldIds[i][(int)field], value);
        }

        private void SetField(int i, ShaderFields field, Texture value)
        {
            if (null != m_CachedValuesTexture[i][(int)field]
                && m_CachedValuesTexture[i][(int)field].IsAlive
                && m_CachedValuesTexture[i][(int)field].Target as Texture == value)
            {
                return;
            }
            m_CachedValuesTexture[i][(int)field] = new WeakReference(value);
            distortMaterial.SetTexture(fieldIds[i][(int)field], value);
        }

        /// <summary>
        /// The order matters, since these values index both the caches and each row of s_FieldIds,
        /// which Init fills in the same order.
        /// </summary>
        enum ShaderFields
        {
            DrRadius,
            DrStrength,
            DrCenter,
            DrCurrentDirection,
            CurveTex
        }

        /// <summary>
        /// Called by camera to apply image effect
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            if (distortShader == null)
            {
                Debug.Log("Distort shader was not defined");
                // The frame is copied through unchanged, so it is not lost.
                Graphics.Blit(src, dest);
                return;
            }

            if (!m_Inited)
            {
                Init();
            }
            
            // The zeroed start size makes the aspect ratio go out on the first frame; after that
            // it is resent only when the screen size changes.
            if (m_ScreenWidth != Screen.width || m_ScreenHeight != Screen.height)
            {
                distortMaterial.SetFloat("_AspectRatio", (float)Screen.width/Screen.height);
                m_ScreenWidth = Screen.width;
                m_ScreenHeight = Screen.height;
            }

            if (m_NumDistortPointsSet != controlPoints.Count)
            {
                m_NumDistortPointsSet = controlPoints.Count;
                distortMaterial.SetInt("_NumDistortPoints", m_NumDistortPointsSet);
            }

            // Degrees per radian divided by the FOV in degrees, which is 1 over the FOV in
            // radians. A 60 degree FOV gives about 0.955.
            var inversedFov = Mathf.Rad2Deg / distortCamera.fieldOfView;
            // Loop through controlpoints and set all shader params that determines distort points

            for (var i = 0; i < MAX_DISTORT_POINTS; i++)
            {
                // Unused slots get radius 0, while their other properties keep whatever was last
                // written.
                if (i >= controlPoints.Count)
                {
                    SetField(i, ShaderFields.DrRadius, 0f);
                    continue;
                }
                var point = controlPoints[i];

                // Calculate normalized distort point relative to screen
                var worldPos = point.transform.position;
                var viewPos = distortCamera.WorldToViewportPoint(worldPos);
                var currentDir = (point.transform.forward.normalized * point.DirectionStrength);

                // Radius over distance from this camera, scaled by the FOV factor. Radius 1 at
                // distance 10 with a 60 degree FOV gives 0.1 * 0.955 = 0.0955. A point at the
                // camera's position gives an infinite value.
                var screenSpaceRadius = point.radius / Vector3.Distance(worldPos, transform.position) * inversedFov;
                // Both viewport coordinates are mirrored, so viewport (0.2, 0.7) becomes (0.8,
                // 0.3).
                var u = 1f - viewPos.x;
                var v = 1f - viewPos.y;

                // Sent offset by one: the default Strength 0 becomes -1, and Strength 1 becomes 0.
                SetField(i, ShaderFields.DrStrength, point.Strength - 1f);
                SetField(i, ShaderFields.DrRadius, screenSpaceRadius);
                SetField(i, ShaderFields.CurveTex, point.CurveTexture);

                // Starts from the cached pair vector so that the partner point's half is kept when
                // only this point's half changes.
                var drCenter = m_CachedValuesVector[i][(int)ShaderFields.DrCenter];
                var drCurrentDirection = m_CachedValuesVector[i][(int)ShaderFields.DrCurrentDirection];

                if (i % 2 == 0) // we cache per two so each set has i % 2 == 0
                {
                    drCenter.x = u;
                    drCenter.y = v;

                    drCurrentDirection.x = currentDir.x;
                    drCurrentDirection.y = currentDir.y;
                }
                else
                {
                    drCenter.z = u;
                    drCenter.w = v;

                    drCurrentDirection.z = currentDir.x;
                    drCurrentDirection.w = currentDir.y;
                }

                SetField(i, ShaderFields.DrCenter, drCenter);
                SetField(i, ShaderFields.DrCurrentDirection, drCurrentDirection);
            }
            // Run Distort Image shader
            Graphics.Blit(src, dest, distortMaterial);
        }

        /// <summary>
        /// The control point list is static and shared by every instance, so this only drops
        /// points that no longer exist; enabled points stay for the other and later instances.
        /// </summary>
        void OnDestroy()
        {
            s_ControlPoints.RemoveAll(point => point == null);
            if (distortMaterial != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(distortMaterial);
                }
                else
                {
                    DestroyImmediate(distortMaterial);
                }
            }
            // Resetting these forces every field to be rewritten into a new material.
            m_Inited = false;
            m_ScreenWidth = 0;
            m_ScreenHeight = 0;
            m_NumDistortPointsSet = 0;
        }

        /// <summary>
        /// Static and created with the type, so control points can register in OnEnable before any
        /// DistortEffect exists.
        /// </summary>
        private static List<DistortControlPoint> s_ControlPoints = new List<DistortControlPoint>();
    }
}
