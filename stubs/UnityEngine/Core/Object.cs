// Stand-in for Unity's UnityEngine (not the real engine): Object with a registry of live objects and Unity's null semantics.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _nextId;

        private readonly int _instanceId;
        private string _name = "";
        internal bool m_Destroyed;

        public Object()
        {
            lock (Live)
            {
                _instanceId = ++_nextId;
                Live.Add(this);
            }
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        // Destruction is immediate: the object reads as null from here on and leaves the registry.
        // Destroying a GameObject destroys its children and components.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            // The engine refuses to destroy a Transform on its own.
            if (obj is Transform t && t.gameObject is not null && !t.gameObject.m_Destroyed) return;
            obj.m_Destroyed = true;
            obj.OnDestroying();
            lock (Live) RemoveRef(Live, obj);
        }


        // By reference: destroyed objects compare equal to each other, so List.Remove could take the wrong one.
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(o => ReferenceEquals(o, item));
            if (i >= 0) list.RemoveAt(i);
        }

        // Called once when the object is destroyed; GameObject and Component cascade from here.
        internal virtual void OnDestroying() { }

        // Objects on inactive GameObjects are left out, as the engine does.
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Snapshot())
            {
                if (o is not T t) continue;
                if (!includeInactive && !IsActiveObject(o)) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        internal static List<Object> Snapshot()
        {
            lock (Live) return new List<Object>(Live);
        }

        private static bool IsActiveObject(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject is not null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        private static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    public static class Resources
    {
        // Every live object, inactive ones too.
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}
