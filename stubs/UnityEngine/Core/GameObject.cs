// Stand-in for Unity's UnityEngine (not the real engine): GameObject, Component, Behaviour and MonoBehaviour with a real hierarchy.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, while the engine's tag setter throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. In the engine, activating or deactivating also sends
        /// OnEnable or OnDisable to the behaviours on this object and its children.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            return Attach(type);
        }

        // The component's base constructor picks up its owner from here, so it knows its
        // gameObject while it is being built.
        [ThreadStatic] internal static GameObject t_Constructing;

        private Component Attach(Type type)
        {
            GameObject previous = t_Constructing;
            t_Constructing = this;
            Component c;
            // Only the constructor runs here. The engine's AddComponent also calls Awake, and
            // OnEnable when the object is active, on a new MonoBehaviour.
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { t_Constructing = previous; }
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        private void Collect<T>(List<T> list)
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) list.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Il2CppArrayBase<T> all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        // Depth first, this object first, as the engine orders them.
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(transform, list, includeInactive);
            return list.ToArray();
        }

        private static void CollectChildren<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            t.gameObject.Collect(list);
            for (int i = 0; i < t.childCount; i++) CollectChildren(t.GetChild(i), list, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Il2CppArrayBase<T> all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transform; t is not null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) t.gameObject.Collect(list);
            }
            return list.ToArray();
        }

        // Children go first, then this object's components; the transform leaves its parent.
        internal override void OnDestroying()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            transform.DetachFromParent();
            foreach (Component c in m_Components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component() { m_GameObject = GameObject.t_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject is not null ? m_GameObject.name : base.name;
            set { if (m_GameObject is not null) m_GameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        // A destroyed component leaves its GameObject.
        internal override void OnDestroying()
        {
            if (m_GameObject is not null) RemoveRef(m_GameObject.m_Components, this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
