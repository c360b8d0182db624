/*
 * Shows the tracking source's camera texture on the face mesh. On every Ok tracker update, it sets
 * that texture as the main texture of this object's renderer material.
 */
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    /// <summary>
    /// Requiring FaceMeshLink also brings in its MeshRenderer, which is the Renderer fetched in
    /// Start.
    /// </summary>
    [AddComponentMenu("TortaRix/Selfie/Face Mesh Texture Link")]
    [RequireComponent(typeof(FaceMeshLink))]
    public class FaceMeshTextureLink : MonoBehaviour
    {
        private Renderer m_Renderer;

        private Material m_Material;

        private void Start()
        {
            m_Renderer = GetComponent<Renderer>();
        }

        private void OnEnable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.AddListener(
                    FaceTrackerUpdated);
        }

        private void OnDisable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.RemoveListener(
                    FaceTrackerUpdated);
        }

        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (tracker == null || tracker.trackerStatus != TrackerStatus.Ok ||
                m_Renderer == null || tracker.trackingSource == null ||
                tracker.trackingSource.texture == null)
                return;

            // Accessing Renderer.material creates a per-renderer material instance, so the shared
            // material asset is left unchanged. The instance is destroyed with this component.
            m_Material = m_Renderer.material;
            // Reassigned on every update, so whatever texture the source holds at that moment is
            // shown from then on.
            m_Material.mainTexture = tracker.trackingSource.texture;
        }

        private void OnDestroy()
        {
            if (m_Material != null)
                Destroy(m_Material);
        }
    }
}
