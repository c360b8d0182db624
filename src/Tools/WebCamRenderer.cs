/*
 * Draws the face tracker's source image behind a camera by attaching a command buffer that blits
 * that texture to the camera target before opaque geometry. Each enabled renderer registers in a
 * static list sorted by camera depth, and on each tracker update only the first entry keeps its
 * blit while the others drop theirs. When the tracker's texture changes the command buffer is
 * rebuilt, and when the texture or screen size changes a scale vector is recomputed and passed to
 * the shader as _Size, with the fit mode and source flips folded in.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/WebCam Renderer")]
    public class WebCamRenderer : MonoBehaviour
    {
        public Shader shader;

        Vector2 m_TextureSize = Vector2.zero;
        Vector2 m_ScreenSize = Vector2.zero;
        /// <summary>
        /// Only x and y are ever written; the Vector4 literal converts to Vector3 and loses its
        /// fourth component.
        /// </summary>
        Vector3 m_BlitSize = new Vector4(1.0f, 1.0f, 0.0f, 0.0f);

        Camera m_Camera;
        Texture m_TrackerTexture;
        Material m_Material;
        FaceTracker m_Tracker;
        CommandBuffer m_TrackerTextureBlitBuffer;

        int m_BlitSizeProperty;

        /// <summary>
        /// Shared by all instances; it is set when a renderer picks up a new texture, and the
        /// plugin event is only added to a command buffer once this pointer is non-zero.
        /// </summary>
        static System.IntPtr s_TextureUpdatePtr = System.IntPtr.Zero;
        static List<WebCamRenderer> s_activeWebCamRenderers = new List<WebCamRenderer>();

        bool m_IsMetal;

        /// <summary>
        /// Built on first use from the assigned shader or the hidden fallback found by name; if
        /// neither exists it stays null and FaceTrackerUpdated stops early.
        /// </summary>
        Material material
        {
            get
            {
                if (m_Material == null)
                {
                    if (shader == null)
                    {
                        shader = Shader.Find("Hidden/Unlit/TortaRix/Selfie/WebCam");
                    }
                    if (shader != null)
                    {
                        m_Material = new Material(shader);
                    }
                    else
                    {
                        Debug.Log("Failed to find shader for the selfie webcam renderer");
                    }
                }
                return m_Material;
            }
        }

        /// <summary>
        /// Any previous blit buffer is taken off the camera, and a non-null texture gets a new one;
        /// null also zeroes the cached texture size so the next valid update recomputes the scale.
        /// </summary>
        Texture trackerTexture
        {
            set
            {
                m_TrackerTexture = value;

                if (m_TrackerTexture == null)
                {
                    m_TextureSize = Vector2.zero;
                }

                if (m_Camera != null)
                {
                    if (m_TrackerTextureBlitBuffer != null)
                    {
                        // The old buffer is removed and released first so the camera never holds two
                        // blits and no native buffer is left behind.
                        m_Camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, m_TrackerTextureBlitBuffer);
                        m_TrackerTextureBlitBuffer.Release();
                        m_TrackerTextureBlitBuffer = null;
                    }

                    if (m_TrackerTexture != null)
                    {
                        m_TrackerTexture.wrapMode = TextureWrapMode.Clamp;

                        m_TrackerTextureBlitBuffer = new CommandBuffer();
                        m_TrackerTextureBlitBuffer.name = "Tracker Texture Blit Buffer";

                        // The plugin event sits before the blit in the same buffer, so the native
                        // texture update is issued ahead of the draw; Metal uses its own event id.
                        if (s_TextureUpdatePtr != System.IntPtr.Zero)
                        {
                            m_TrackerTextureBlitBuffer.IssuePluginEvent(s_TextureUpdatePtr, m_IsMetal ? (int)FaceTracker.RenderEvent.UpdateTextureBegin_Metal : (int)FaceTracker.RenderEvent.UpdateTextureBegin);
                        }

                        m_TrackerTextureBlitBuffer.Blit(m_TrackerTexture, BuiltinRenderTextureType.CameraTarget, material);

                        m_Camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, m_TrackerTextureBlitBuffer);
                    }
                }
            }
        }

        void Awake()
        {
            m_BlitSizeProperty = Shader.PropertyToID("_Size");
            m_Camera = GetComponent<Camera>();
            if (m_Camera == null)
            {
                // A camera created here sits at depth -100 and renders no layers, so it only
                // clears to grey and shows the blit.
                m_Camera = gameObject.AddComponent<Camera>();
                m_Camera.depth = -100.0f;
                m_Camera.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1.0f);
                m_Camera.clearFlags = CameraClearFlags.Color;
                m_Camera.cullingMask = 0;
            }
            m_IsMetal = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Metal;
        }

        void OnEnable()
        {
            // Re-sorting puts the renderer whose camera had the highest depth at sort time at
            // index 0.
            if (!s_activeWebCamRenderers.Contains(this))
            {
                s_activeWebCamRenderers.Add(this);
                SortActiveWebCamRenderers();
            }
            if (FaceTracker.instance != null)
            {
                FaceTracker.instance.OnBeforeFaceTrackerUpdated.AddListener(FaceTrackerUpdated);
            }
        }

        void OnDestroy()
        {
            if (m_Material != null)
            {
                Destroy(m_Material);
            }
        }

        void OnDisable()
        {
            if (s_activeWebCamRenderers.Contains(this))
            {
                s_activeWebCamRenderers.Remove(this);
                SortActiveWebCamRenderers();
            }
            if (FaceTracker.instance != null)
            {
                FaceTracker.instance.OnBeforeFaceTrackerUpdated.RemoveListener(FaceTrackerUpdated);
            }
            // Clearing the texture removes this renderer's command buffer from its camera.
            trackerTexture = null;
        }

        static void SortActiveWebCamRenderers()
        {
            if(s_activeWebCamRenderers != null)
            {
                // Comparing b to a sorts by descending depth; depths 0 and -100 put the depth-0
                // renderer first.
                s_activeWebCamRenderers.Sort((WebCamRenderer a, WebCamRenderer b) => { return b.GetCameraDepth().CompareTo(a.GetCameraDepth()); });
            }
        }

        void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (s_activeWebCamRenderers == null || s_activeWebCamRenderers.Count < 1)
            {
                return;
            }

            // Any renderer other than the first drops its blit, so one camera draws the tracker
            // image.
            if(s_activeWebCamRenderers[0] != this)
            {
                this.trackerTexture = null;
                return;
            }
            
            if (material == null || m_Camera == null)
            {
                return;
            }

            // The command buffer is rebuilt only when the tracker switches textures, not on every
            // update.
            if (tracker.trackingSource.texture != m_TrackerTexture)
            {

                m_Tracker = tracker;

                s_TextureUpdatePtr = m_Tracker.trackingSource.textureUpdatePtr;

                trackerTexture = tracker.trackingSource.texture;

                if (tracker.trackingSource.colorSwizzle)
                {
                    m_Material.EnableKeyword("COLOR_SWIZZLE");
                }
                else
                {
                    m_Material.DisableKeyword("COLOR_SWIZZLE");
                }
            }

            // Skips the scale computation when texture and screen sizes match the cached ones.
            if (m_Tracker == null || (m_TextureSize.x == m_Tracker.trackingSource.width && m_TextureSize.y == m_Tracker.trackingSource.height && m_ScreenSize.x == Screen.width && m_ScreenSize.y == Screen.height))
            {
                return;
            }

            m_TextureSize.x = m_Tracker.trackingSource.width;
            m_TextureSize.y = m_Tracker.trackingSource.height;

            m_ScreenSize.x = Screen.width;
            m_ScreenSize.y = Screen.height;

            float screenAspect = m_ScreenSize.x / m_ScreenSize.y;
            float textureAspect = m_TextureSize.x / m_TextureSize.y;

            // Example: screen 1920x1080 (aspect 1.78) and texture 640x480 (1.33). With AspectFit
            // the comparison is true on both sides, so the else branch gives x = 1.33 / 1.78 =
            // 0.75, y = 1. With any other fit mode the first branch gives x = 1, y = 1.78 / 1.33 =
            // 1.33.
            if((FaceTracker.instance.fitMode == FitMode.AspectFit) != (screenAspect > textureAspect))
            {
                m_BlitSize.x = 1.0f;
                m_BlitSize.y = screenAspect * (1 / textureAspect);
            }
            else
            {
                m_BlitSize.x = 1 / screenAspect * textureAspect;
                m_BlitSize.y = 1.0f;
            }

            // Flips are encoded as negative scale components.
            if (m_Tracker.trackingSource.horizontalFlip)
            {
                m_BlitSize.x *= -1.0f;
            }

            if(m_Tracker.trackingSource.verticalFlip)
            {
                m_BlitSize.y *= -1.0f;
            }

            material.SetVector(m_BlitSizeProperty, m_BlitSize);
        }
        
        /// <summary>
        /// Serves as the sort key for the active list; a renderer without a camera counts as depth
        /// 0.
        /// </summary>
        public float GetCameraDepth()
        {
            if (m_Camera)
            {
                return m_Camera.depth;
            }
            else
            {
                return 0;
            }
        }
    }
}
