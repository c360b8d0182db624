/*
 * Runs AnimatorEvent callbacks after their eventDelay seconds by starting coroutines on one
 * shared, lazily created host object. The static entry point creates a GameObject carrying this
 * component on first use and keeps it in s_Instance. Each event gets its own coroutine, so several
 * delays can run at once.
 */
using System.Collections;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("")]
    public class DelayedAnimatorEvent : MonoBehaviour
    {
        static DelayedAnimatorEvent s_Instance = null;
        
        internal static void DelayedTriggerEvent(AnimatorEvent animatorEvent)
        {
            if(animatorEvent != null)
            {
                // A destroyed host compares equal to null under Unity's overloaded operator, so a
                // new host is created on the next call.
                if(s_Instance == null)
                {
                    GameObject delayAnimEventObject = new GameObject("DelaydAnimatorEvent", new System.Type[] { typeof(DelayedAnimatorEvent) });
                    s_Instance = delayAnimEventObject.GetComponent<DelayedAnimatorEvent>();
                }

                if(s_Instance != null)
                {
                    s_Instance.TriggerEvent(animatorEvent);
                }
            }
        }

        internal void TriggerEvent(AnimatorEvent animatorEvent)
        {
            StartCoroutine(TriggerEventAfterDelay(animatorEvent));
        }

        IEnumerator TriggerEventAfterDelay(AnimatorEvent animatorEvent)
        {
            // WaitForSeconds uses scaled time, so a timeScale of zero holds the event back.
            yield return new WaitForSeconds(animatorEvent.eventDelay);
            animatorEvent.TriggerEvent();
        }
    }
}
