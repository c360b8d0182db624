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
        /// Number of slots the shader is given fields for.
        /// </summary>
        public const int MAX_DISTORT_POINTS = 6;
        public Shader shader;

        private Camera m_Camera;
        private Material m_Material;

        static bool s_Inited = false;
        private static float[][] s_CachedValuesFloat = null;
        private static Vector4[][] s_CachedValuesVector = null;
        private static WeakReference[][] s_CachedValuesTexture = null;
        private int m_ScreenWidth = 0;
        private int m_ScreenHeight = 0;
        private static int[][] s_FieldIds = null;
        private static int s_NumDistortPointsSet = 0;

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

        private static void Init()
        {
            // Radius, strength and curve texture are stored per point. Centre and direction are
            // packed two points per Vector4. For example, i = 3 uses even = 2 and the property
            // named with "23".
            s_FieldIds = new int[MAX_DISTORT_POINTS][];
            for (var i = 0; i < MAX_DISTORT_POINTS; ++i)
            {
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

            // Caches start as NaN. NaN never compares equal, so the first write of each field
            // always reaches the material.
            s_CachedValuesFloat = new float[MAX_DISTORT_POINTS][];
            s_CachedValuesVector = new Vector4[MAX_DISTORT_POINTS][];
            s_CachedValuesTexture = new WeakReference[MAX_DISTORT_POINTS][];
            for (var i = 0; i < MAX_DISTORT_POINTS; ++i)
            {
                var fieldMax = Enum.GetValues(typeof (ShaderFields)).Length;
                s_CachedValuesFloat[i] = new float[fieldMax];
                s_CachedValuesVector[i] = new Vector4[fieldMax];
                s_CachedValuesTexture[i] = new WeakReference[fieldMax];
                for (var j = 0; j < fieldMax; ++j)
                {
                    s_CachedValuesFloat[i][j] = Single.NaN;
                    s_CachedValuesVector[i][j] = new Vector4(Single.NaN, Single.NaN, Single.NaN, Single.NaN);
                }
            }

            s_Inited = true;
        }

        private static int[][] fieldIds
        {
            get
            {
                if (!s_Inited)
                {
                    Init();
                }

                return s_FieldIds;
            }
        }

        /// <summary>
        /// Skips the material call when the value has not changed since the last write.
        /// </summary>
        private void SetField(int i, ShaderFields field, float value)
        {
            if (s_CachedValuesFloat[i][(int)field] == value)
            {
                return;
            }
            s_CachedValuesFloat[i][(int)field] = value;
            distortMaterial.SetFloat(fieldIds[i][(int)field], value);
        }

        private bool Vec4Equals(Vector4 l, Vector4 r)
        {
            return l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        }

        /// <summary>
        /// Points 2k and 2k+1 share one shader vector, so both cache entries are updated together.
        /// </summary>
        private void SetField(int i, ShaderFields field, Vector4 value)
        {
            if (Vec4Equals(s_CachedValuesVector[i][(int)field], value))
            {
                return;
            }
            var even = i - (i % 2);
            var odd = even + 1;
            s_CachedValuesVector[even][(int)field] = value;
            s_CachedValuesVector[odd][(int)field] = value;
            distortMaterial.SetVector(fieldIds[i][(int)field], value);
        }

        /// <summary>
        /// A weak reference lets the cache hold a texture without keeping it alive. A dead or
        /// different reference causes the texture to be set again.
        /// </summary>
        private void SetField(int i, ShaderFields field, Texture value)
        {
            if (null != s_CachedValuesTexture[i][(int)field]
                && s_CachedValuesTexture[i][(int)field].IsAlive
                && s_CachedValuesTexture[i][(int)field].Target as Texture == value)
            {
                return;
            }
            s_CachedValuesTexture[i][(int)field] = new WeakReference(value);
            distortMaterial.SetTexture(fieldIds[i][(int)field], value);
        }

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
                return;
            }

            if (!s_Inited)
            {
                Init();
            }
            
            // Aspect ratio is sent only when the screen size changes.
            if (m_ScreenWidth != Screen.width || m_ScreenHeight != Screen.height)
            {
                distortMaterial.SetFloat("_AspectRatio", (float)Screen.width/Screen.height);
                m_ScreenWidth = Screen.width;
                m_ScreenHeight = Screen.height;
            }

            if (s_NumDistortPointsSet != controlPoints.Count)
            {
                s_NumDistortPointsSet = controlPoints.Count;
                distortMaterial.SetInt("_NumDistortPoints", s_NumDistortPointsSet);
            }

            // Degrees-per-radian over the field of view. At 60 degrees this is about 0.955.
            var inversedFov = Mathf.Rad2Deg / distortCamera.fieldOfView;
            // Loop through controlpoints and set all shader params that determines distort points

            for (var i = 0; i < MAX_DISTORT_POINTS; i++)
            {
                // Unused slots only get radius 0; their other fields keep their last values.
                if (i >= controlPoints.Count)
                {
                    SetField(i, ShaderFields.DrRadius, 0f);
                    continue;
                }
                var point = controlPoints[i];

                // Calculate normalized distort point relative to screen
                var worldPos = point.transform.position;
                var viewPos = distortCamera.WorldToViewportPoint(worldPos);
                // World-space forward scaled by DirectionStrength. Only x and y are sent.
                var currentDir = (point.transform.forward.normalized * point.DirectionStrength);

                // Radius over distance approximates an angle in radians, which becomes a fraction
                // of the field of view. For example, radius 1 at distance 10 with a 60-degree
                // field of view gives about 0.095.
                var screenSpaceRadius = point.radius / Vector3.Distance(worldPos, transform.position) * inversedFov;
                // Both viewport axes are mirrored before being sent.
                var u = 1f - viewPos.x;
                var v = 1f - viewPos.y;

                // Strength is sent offset by one, so 1 is sent as 0.
                SetField(i, ShaderFields.DrStrength, point.Strength - 1f);
                SetField(i, ShaderFields.DrRadius, screenSpaceRadius);
                SetField(i, ShaderFields.CurveTex, point.CurveTexture);

                // Starting from the cached pair keeps the partner point's half of the vector.
                var drCenter = s_CachedValuesVector[i][(int)ShaderFields.DrCenter];
                var drCurrentDirection = s_CachedValuesVector[i][(int)ShaderFields.DrCurrentDirection];

                // Even points fill xy and odd points fill zw.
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
        /// The control point list is static, so this empties it for every instance.
        /// </summary>
        void OnDestroy()
        {
            s_ControlPoints.Clear();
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
            // Resetting these forces every field to be rewritten into the next material.
            s_Inited = false;
            m_ScreenWidth = 0;
            m_ScreenHeight = 0;
            s_NumDistortPointsSet = 0;
        }

        private static List<DistortControlPoint> s_ControlPoints = new List<DistortControlPoint>();
    }
}
