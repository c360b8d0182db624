// Stand-in for the engine's UnityEvent types and JsonUtility: listeners are called in the order added;
// JsonUtility serializes public fields, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_Listeners.Add(call); }
        public void RemoveListener(UnityAction call) { m_Listeners.Remove(call); }

        public void Invoke()
        {
            foreach (var listener in m_Listeners.ToArray())
                listener();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_Listeners.Remove(call); }
        public void RemoveAllListeners() { m_Listeners.Clear(); }

        public void Invoke(T0 arg0)
        {
            foreach (var listener in m_Listeners.ToArray())
                listener(arg0);
        }
    }
}

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        // Public fields only, as the engine's serializer.
                        if (info.Kind == JsonTypeInfoKind.Object)
                            for (int i = info.Properties.Count - 1; i >= 0; i--)
                                if (!(info.Properties[i].AttributeProvider is FieldInfo))
                                    info.Properties.RemoveAt(i);
                    }
                }
            }
        };

        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), s_Options); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_Options); }
    }
}
