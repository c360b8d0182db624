using System;
using UnityEngine.Events;

namespace TortaRix.Selfie.Tools
{
    /// <summary>
    /// An event that DelayedAnimatorEvent fires after eventDelay seconds of scaled time.
    /// </summary>
    [Serializable]
    public class AnimatorEvent
    {
        public float eventDelay;
        public UnityEvent onEvent = new UnityEvent();

        public void TriggerEvent()
        {
            onEvent.Invoke();
        }
    }
}
