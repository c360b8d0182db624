/*
 * Keeps a camera's field of view matched to the tracking source after each tracker update. The
 * angle is computed from the source frame size, the screen size, the tracker's camera focus and
 * the tracker singleton's fit mode.
 */
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Camera Link")]
    [RequireComponent(typeof(Camera))]
    public class CameraLink : MonoBehaviour
    {
        private Camera m_Camera;

        private void Start()
        {
            m_Camera = GetComponent<Camera>();
        }

        private void OnEnable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnAfterFaceTrackerUpdated
                    .AddListener(FaceTrackerUpdated);
        }

        private void OnDisable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnAfterFaceTrackerUpdated
                    .RemoveListener(FaceTrackerUpdated);
        }

        /// <summary>
        /// Only updates with Ok status and a tracking source change the field of view; on any other
        /// update, the last value stays.
        /// </summary>
        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (tracker == null || tracker.trackingSource == null ||
                tracker.trackerStatus != TrackerStatus.Ok)
                return;

            m_Camera.fieldOfView = CalculateFieldOfView(tracker.trackingSource.width,
                tracker.trackingSource.height, tracker.cameraFocus);
        }

        /// <summary>
        /// Chooses the tangent of the half angle by comparing the frame and screen aspect ratios
        /// under the fit mode, then returns 2·atan(tanHalfFov / focus) in degrees. Example with
        /// AspectFit, a 640x480 frame (1.333) and a 1920x1080 screen (1.778): the screen is wider
        /// and landscape, so tanHalfFov = 1.333 / 1.778 = 0.75. With focus 1, the result is
        /// 2·atan(0.75) ≈ 73.7°.
        /// </summary>
        private float CalculateFieldOfView(int frameWidth, int frameHeight,
            float focus)
        {
            var frameAspectRatio = (float)frameWidth / frameHeight;
            var outputAspectRatio = (float)Screen.width / Screen.height;
            // Stays 1 when no branch changes it, for example under AspectFit with a landscape
            // frame at least as wide as the screen.
            var tanHalfFov = 1.0f;

            if (FaceTracker.instance.fitMode == FitMode.AspectFit)
            {
                if (outputAspectRatio > frameAspectRatio)
                {
                    if (outputAspectRatio > 1.0)
                        tanHalfFov = frameAspectRatio / outputAspectRatio;
                    else
                        tanHalfFov = 1.0f / outputAspectRatio;
                }
                else
                {
                    if (frameAspectRatio < 1.0)
                        tanHalfFov = 1.0f / frameAspectRatio;
                }
            }
            else
            {
                // Any fit mode other than AspectFit uses the reversed comparison. For example, a
                // 1.333 frame on a 1080x1920 portrait screen (0.5625) gives tanHalfFov = 1 /
                // 0.5625 ≈ 1.78.
                if (outputAspectRatio < frameAspectRatio)
                {
                    if (outputAspectRatio > 1.0)
                        tanHalfFov = frameAspectRatio / outputAspectRatio;
                    else
                        tanHalfFov = 1.0f / outputAspectRatio;
                }
                else
                {
                    if (outputAspectRatio < 1.0)
                        tanHalfFov = 1.0f / frameAspectRatio;
                }
            }

            return (Mathf.Rad2Deg * 2.0f) * Mathf.Atan(tanHalfFov / focus);
        }
    }
}
