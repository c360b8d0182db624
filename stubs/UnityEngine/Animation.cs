// Stand-in for the engine's animation API: AnimationCurve evaluates its keys for real (cubic
// Hermite on the keys' tangents), and Animator holds its controller's parameters and their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToArray(); }

        /// <summary>
        /// Before the first key and after the last the curve holds their values.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0)
                return 0f;
            if (time <= m_Keys[0].time)
                return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                if (time > m_Keys[i].time)
                    continue;
                Keyframe k0 = m_Keys[i - 1], k1 = m_Keys[i];
                float dt = k1.time - k0.time;
                float t = (time - k0.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * dt * k0.outTangent
                    + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * dt * k1.inTangent;
            }
            return m_Keys[m_Keys.Length - 1].value;
        }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>
    /// A controller is its list of parameters here; the scene sets them.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters
        {
            get { return runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0]; }
        }

        /// <summary>
        /// A parameter the controller lacks, or of another type, is not set: a warning, as in the engine.
        /// </summary>
        void Set(string name, object value, params AnimatorControllerParameterType[] types)
        {
            if (parameters.Any(p => p.name == name && types.Contains(p.type)))
                m_Values[name] = value;
            else
                Debug.LogWarning(string.Format("Parameter '{0}' does not exist.", name));
        }

        public void SetBool(string name, bool value) { Set(name, value, AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Trigger); }
        public void SetFloat(string name, float value) { Set(name, value, AnimatorControllerParameterType.Float); }
        public void SetTrigger(string name) { Set(name, true, AnimatorControllerParameterType.Trigger); }
        public bool GetBool(string name) { return m_Values.TryGetValue(name, out var v) && (bool)v; }
        public float GetFloat(string name) { return m_Values.TryGetValue(name, out var v) ? (float)v : 0f; }
    }
}
