// Stand-in for the engine's object model: Object (with the engine's null semantics after Destroy),
// GameObject, Component, Behaviour, MonoBehaviour and Transform. Lifecycle calls come from EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: objects read as null once marked destroyed, game objects
    /// hold their components, and behaviours get their Awake, OnEnable and OnDisable calls through
    /// EngineLoop.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
    }

    public class Object
    {
        internal bool m_Destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// A destroyed object compares equal to null, as in the engine.
        /// </summary>
        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y))
                return IsNull(x) && IsNull(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Destroyed at the end of the frame, as in the engine.
        /// </summary>
        public static void Destroy(Object obj) { EngineLoop.Destroy(obj, false); }

        public static void DestroyImmediate(Object obj) { EngineLoop.Destroy(obj, true); }

        internal virtual void OnDestroyed() { m_Destroyed = true; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Register(this);
            transform = AddComponent<Transform>();
            foreach (var type in components)
                AddComponent(type);
        }

        public Transform transform { get; }

        public static GameObject Find(string name) { return EngineLoop.Find(name); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Adds the RequireComponent types first, then calls Awake and OnEnable, as the engine does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type) == null)
                    AddComponent(required.m_Type);
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is Behaviour)
            {
                EngineLoop.Invoke(component, "Awake");
                if (((Behaviour)component).enabled && !m_Destroyed)
                    EngineLoop.Invoke(component, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var component in m_Components)
                if (type.IsInstanceOfType(component) && !component.m_Destroyed)
                    return component;
            return null;
        }

        /// <summary>
        /// Calls the named method on every MonoBehaviour of this object; an error when none has it.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            bool received = false;
            foreach (var component in m_Components.ToArray())
                if (component is MonoBehaviour && !component.m_Destroyed)
                    received |= EngineLoop.Invoke(component, methodName, value);
            if (!received)
                Debug.LogError(string.Format("SendMessage {0} has no receiver!", methodName));
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }

        public T GetComponent<T>() where T : Component { return m_GameObject.GetComponent<T>(); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (!m_Destroyed)
                    EngineLoop.Invoke(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_Owner;
        internal object m_Wait;
        internal float m_ResumeTime;
        internal bool m_Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        /// <summary>
        /// Runs the routine at once up to its first yield; EngineLoop resumes it after Update.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { m_Owner = this };
            coroutine.m_Stack.Push(routine);
            EngineLoop.StartCoroutine(coroutine);
            return coroutine;
        }
    }

    public class Transform : Component
    {
        Transform m_Parent;
        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        /// <summary>
        /// Setting the parent keeps the world position and rotation, as the engine does.
        /// </summary>
        public Transform parent
        {
            get { return m_Parent; }
            // Unlike the engine, which also adjusts the local scale so that world scale is kept,
            // this setter leaves the local scale as it is, so the world scale changes when the new
            // parent is scaled differently.
            set
            {
                var worldPosition = position;
                var worldRotation = rotation;
                m_Parent = value;
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        Vector3 TransformPoint(Vector3 point) { return position + rotation * Vector3.Scale(lossyScale, point); }

        Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public void LookAt(Transform target)
        {
            rotation = Quaternion.LookRotation(target.position - position);
        }
    }
}
