/*
 * Makes the object it sits on follow the tracked head or a chosen point on the face mesh. While
 * enabled, it listens to the tracker's main update event. On each tracked frame it mirrors the
 * pose for a front camera and turns the chosen mesh vertex into a world position. It then sets
 * position and rotation axis by axis, using the starting values recorded in Start for any axis
 * that isn't linked.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Motion Link")]
    public class MotionLink : MonoBehaviour
    {
        /// <summary>
        /// Each value other than Head is used as an index into the face mesh vertex array; Head
        /// uses the tracker translation itself.
        /// </summary>
        public enum MotionParent
        {
            Head = 0,
            ChinBottom = 230,
            LeftEyePupil = 355,
            RightEyePupil = 356,
            LeftEyebrowMiddle = 251,
            RightEyebrowMiddle = 181,
            LeftCheekCenter = 156,
            RightCheekCenter = 217,
            LeftCheekBone = 9,
            RightCheekBone = 33,
            LipOuterLeftCorner = 1,
            LipOuterRightCorner = 25,
            NoseTip = 236,
            HairForeheadMiddleBorder = 303,
            LipOuterUpperMiddle = 139,
            LipOuterLowerMiddle = 130
        }

        public MotionParent motionParent = MotionParent.Head;
        public bool linkPositionX = true;
        public bool linkPositionY = true;
        public bool linkPositionZ = true;
        public bool linkRotationX = true;
        public bool linkRotationY = true;
        public bool linkRotationZ = true;

        private Vector3 m_TrackerPosition;
        private Vector3 m_TrackerEulerAngles;
        /// <summary>
        /// Captured once in Start, so unlinked axes stay at the object's starting pose rather than
        /// its pose from the previous frame.
        /// </summary>
        private Vector3 m_OriginalTargetPosition;
        private Vector3 m_OriginalTargetEulerAngles;

        private Vector3 m_TargetPosition;
        private Vector3 m_TargetEulerRotation;

        private void Start()
        {
            m_OriginalTargetPosition = transform.position;
            m_OriginalTargetEulerAngles = transform.rotation.eulerAngles;
        }

        // Called from Unity, do not rename
        private void OnEnable()
        {
            // Accessing instance here creates the tracker if none exists, so in play mode adding
            // this component is enough to start tracking.
            if (FaceTracker.instance != null)
            {
                FaceTracker.instance.OnFaceTrackerUpdated.AddListener(FaceTrackerUpdated);
            }
        }

        // Called from Unity, do not rename
        private void OnDisable()
        {
            if (FaceTracker.instance != null)
            {
                FaceTracker.instance.OnFaceTrackerUpdated.RemoveListener(FaceTrackerUpdated);
            }
        }

        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            // Frames without a tracked face leave the object where it was last placed.
            if(tracker == null || tracker.trackerStatus != TrackerStatus.Ok || tracker.faceMesh == null)
            {
                return;
            }

            // If camera is mirrored (selfie cameras) it changes relative position and rotation axis
            m_TrackerPosition.x = -FaceTracker.instance.translation.x;
            m_TrackerPosition.y = FaceTracker.instance.translation.y;
            m_TrackerPosition.z = FaceTracker.instance.translation.z;
            m_TrackerEulerAngles.x = FaceTracker.instance.rotation.x;
            m_TrackerEulerAngles.y = -FaceTracker.instance.rotation.y;
            m_TrackerEulerAngles.z = -FaceTracker.instance.rotation.z;
            // For example, translation (0.1, 0.2, 0.5) and rotation (10, 20, 30) become position
            // (-0.1, 0.2, 0.5) and angles (10, -20, -30).
            Vector3 worldPosition = GetWorldPosition(tracker.faceMesh, motionParent, m_TrackerPosition, Quaternion.Euler(m_TrackerEulerAngles));

            // Each axis takes the tracked value if linked, else the starting value. For example,
            // linking only Y keeps the object's original X and Z while it rises and falls with the
            // face.
            if (linkPositionX)
            {
                m_TargetPosition.x = worldPosition.x;
            }
            else
            {
                m_TargetPosition.x = m_OriginalTargetPosition.x;
            }
            if (linkPositionY)
            {
                m_TargetPosition.y = worldPosition.y;
            }
            else
            {
                m_TargetPosition.y = m_OriginalTargetPosition.y;
            }
            if (linkPositionZ)
            {
                m_TargetPosition.z = worldPosition.z;
            }
            else
            {
                m_TargetPosition.z = m_OriginalTargetPosition.z;
            }

            // Rotation uses the mirrored head angles directly, even when the object follows a mesh
            // vertex.
            if (linkRotationX)
            {
                m_TargetEulerRotation.x = m_TrackerEulerAngles.x;
            }
            else
            {
                m_TargetEulerRotation.x = m_OriginalTargetEulerAngles.x;
            }
            if (linkRotationY)
            {
                m_TargetEulerRotation.y = m_TrackerEulerAngles.y;
            }
            else
            {
                m_TargetEulerRotation.y = m_OriginalTargetEulerAngles.y;
            }
            if (linkRotationZ)
            {
                m_TargetEulerRotation.z = m_TrackerEulerAngles.z;
            }
            else
            {
                m_TargetEulerRotation.z = m_OriginalTargetEulerAngles.z;
            }

            transform.position = m_TargetPosition;
            transform.rotation = Quaternion.Euler(m_TargetEulerRotation);
        }

        /// <summary>
        /// Rotates the vertex's mesh-local offset by the head rotation and adds the head position.
        /// For example, with no rotation, head (-0.1, 0.2, 0.5) and vertex (0, -0.1, 0) give (-0.1,
        /// 0.1, 0.5). Head, or a missing mesh or vertex array, returns the head position.
        /// </summary>
        private Vector3 GetWorldPosition(FaceMesh faceMesh, MotionParent motionParent, Vector3 trackerPosition, Quaternion trackerRotation)
        {
            if (faceMesh != null && faceMesh.vertices != null && motionParent != MotionParent.Head)
            {
                var localPosition = faceMesh.vertices[(int)motionParent];
                return trackerPosition + (trackerRotation * localPosition);
            }

            return trackerPosition;
        }
    }
}
