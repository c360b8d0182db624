/*
 * Drives Animator parameters from face tracking results after every tracker update. Each enum
 * member maps to an Animator parameter whose name is the member name split at capital letters. On
 * each update, the matching tracker value is written as a bool or a float, depending on the type
 * the parameter declares. Names are built on the first update and the Animator's parameter types
 * are cached on the first successful lookup, and both are reused afterwards. Parameters the
 * controller lacks are skipped, so a controller may declare any subset of them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Animator Link")]
    public class AnimatorLink : MonoBehaviour
    {
        /// <summary>
        /// Member order matters: the update loop casts each name's array index back to this enum.
        /// That cast is correct only while members keep their implicit 0-based values in
        /// declaration order.
        /// </summary>
        public enum TrackerParameters
        {
            HeadDetected,
            RotationX,
            RotationY,
            RotationZ,
            AngularVelocityX,
            AngularVelocityY,
            AngularVelocityZ,
            AngularVelocityMagnitude,
            BrowsRaised,
            BrowsLowered,
            EyesClosed,
            RightEyeClosed,
            LeftEyeClosed,
            MouthOpen,
            Smile
        }

        private Animator m_Animator;

        /// <summary>
        /// Name-to-type cache, filled from the Animator on the first lookup that finds a
        /// controller. It is not rebuilt afterwards, so parameters added to the controller later
        /// are not seen.
        /// </summary>
        private Dictionary<string, AnimatorControllerParameterType>
            m_AnimatorParameterTypes;

        private string[] m_TrackerParameterNames;

        /// <summary>
        /// No Animator is required on this object; without one, every tracker update returns at
        /// once.
        /// </summary>
        private void Awake()
        {
            m_Animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Subscription happens only if the tracker singleton exists when this component is
        /// enabled; otherwise no updates arrive until the component is enabled again.
        /// </summary>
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
        /// Called after each tracker update. The names array is built on the first call that
        /// reaches this point and reused on every later call.
        /// </summary>
        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (m_Animator == null || tracker == null)
                return;

            if (m_TrackerParameterNames == null)
                m_TrackerParameterNames = GetTrackerParameterNames();

            if (m_TrackerParameterNames == null ||
                m_TrackerParameterNames.Length < 1)
                return;

            for (var i = 0;
                i < m_TrackerParameterNames.Length;
                i++)
            {
                if (!AnimatorHasParameter(m_TrackerParameterNames[i]))
                    continue;

                var value =
                    GetTrackerParameterValue(tracker, (TrackerParameters)i);
                // The type lookup cannot miss here, because AnimatorHasParameter just confirmed
                // the key in the cache it built. Bool parameters become true only for a value of
                // exactly 1, which HeadDetected gives for a detected face; any other parameter
                // type receives the value through SetFloat.
                if (m_AnimatorParameterTypes[m_TrackerParameterNames[i]] ==
                    AnimatorControllerParameterType.Bool)
                    m_Animator.SetBool(m_TrackerParameterNames[i], value == 1f);
                else
                    m_Animator.SetFloat(m_TrackerParameterNames[i], value);
            }
        }

        /// <summary>
        /// Returns false without building the cache when there is no Animator, no controller or no
        /// name, so the cache is filled only once a controller is assigned.
        /// </summary>
        private bool AnimatorHasParameter(string paramName)
        {
            if (m_Animator == null ||
                m_Animator.runtimeAnimatorController == null ||
                paramName == null)
                return false;

            if (m_AnimatorParameterTypes == null)
            {
                m_AnimatorParameterTypes =
                    new Dictionary<string, AnimatorControllerParameterType>();
                foreach (var param in m_Animator.parameters)
                    m_AnimatorParameterTypes.Add(param.name, param.type);
            }

            return m_AnimatorParameterTypes != null &&
                   m_AnimatorParameterTypes.ContainsKey(paramName);
        }

        /// <summary>
        /// Members with no case here, such as the angular velocity ones, fall through to 0. The
        /// same 0 is returned when the tracker or its action unit list is missing. Paired cases
        /// average two action units; for example, normalized values 0.6 and 0.2 give 0.4.
        /// </summary>
        public float GetTrackerParameterValue(FaceTracker tracker,
            TrackerParameters parameter)
        {
            if (tracker == null || tracker.actionUnitManager == null ||
                tracker.actionUnitManager.actionUnits == null) return 0f;

            switch (parameter)
            {
                case TrackerParameters.HeadDetected:
                    return tracker.isFaceDetected ? 1f : 0f;
                case TrackerParameters.RotationX:
                    return tracker.rotation.x;
                case TrackerParameters.RotationY:
                    // Y rotation is offset by 180, so a reading of 0 is reported as 180 and a
                    // reading of -30 as 150.
                    return tracker.rotation.y + 180f;
                case TrackerParameters.RotationZ:
                    return tracker.rotation.z;
                case TrackerParameters.BrowsRaised:
                    return (tracker.actionUnitManager
                                .actionUnits[9]
                                .normalizedValue +
                            tracker.actionUnitManager
                                .actionUnits[19]
                                .normalizedValue) / 2f;
                case TrackerParameters.BrowsLowered:
                    return (tracker.actionUnitManager
                                .actionUnits[11]
                                .normalizedValue +
                            tracker.actionUnitManager
                                .actionUnits[21]
                                .normalizedValue) / 2f;
                // Averages the same two units that RightEyeClosed and LeftEyeClosed report one at
                // a time.
                case TrackerParameters.EyesClosed:
                    return (tracker.actionUnitManager
                                .actionUnits[12]
                                .normalizedValue +
                            tracker.actionUnitManager
                                .actionUnits[22]
                                .normalizedValue) / 2f;
                case TrackerParameters.RightEyeClosed:
                    return tracker.actionUnitManager
                        .actionUnits[22]
                        .normalizedValue;
                case TrackerParameters.LeftEyeClosed:
                    return tracker.actionUnitManager
                        .actionUnits[12]
                        .normalizedValue;
                case TrackerParameters.Smile:
                    return (tracker.actionUnitManager
                                .actionUnits[6]
                                .normalizedValue +
                            tracker.actionUnitManager
                                .actionUnits[16]
                                .normalizedValue) / 2f;
                case TrackerParameters.MouthOpen:
                    return tracker.actionUnitManager
                        .actionUnits[4]
                        .normalizedValue;
            }

            return 0f;
        }

        /// <summary>
        /// Inserts a space before every capital letter and trims the leading one, so "HeadDetected"
        /// becomes "Head Detected" and "RotationX" becomes "Rotation X". These spaced strings are
        /// the Animator parameter names that get looked up. Output order follows Enum.GetNames,
        /// which lists members by value.
        /// </summary>
        public string[] GetTrackerParameterNames()
        {
            var enumNames =
                Enum.GetNames(typeof(TrackerParameters));
            if (enumNames != null && enumNames.Length > 0)
            {
                var parameters = new string[enumNames.Length];
                for (var i = 0;
                    i < enumNames.Length;
                    i++)
                    parameters[i] = Regex
                        .Replace(enumNames[i],
                            "[A-Z]", " $0")
                        .Trim();
                return parameters;
            }

            return null;
        }
    }
}
