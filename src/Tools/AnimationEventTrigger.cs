/*
 * Forwards a string from an animation event to an Animator as a trigger, but only when that
 * Animator's controller declares a trigger parameter with exactly that name, so other names are
 * ignored.
 */
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Tools/Animation Event Trigger")]
    public class AnimationEventTrigger : MonoBehaviour
    {
        public Animator targetAnimator;

        /// <summary>
        /// Falls back to an Animator on the same GameObject only when none was assigned in the
        /// inspector.
        /// </summary>
        void Awake()
        {
            if(targetAnimator == null)
            {
                targetAnimator = GetComponent<Animator>();
            }
        }

        void OnAnimationEvent(string value)
        {
            if (targetAnimator != null && value != null && AnimatorHasTrigger(value))
            {
                targetAnimator.SetTrigger(value);
            }
        }

        /// <summary>
        /// Searches the parameters one by one with a case-sensitive name match; a name that exists
        /// but belongs to a bool, float or int parameter yields false.
        /// </summary>
        bool AnimatorHasTrigger(string paramName)
        {
            if (targetAnimator != null && paramName != null)
            {
                foreach (AnimatorControllerParameter parameter in targetAnimator.parameters)
                {
                    if (parameter.name.Equals(paramName))
                    {
                        if (parameter.type == AnimatorControllerParameterType.Trigger)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
