// Plain stand-in for Unity's object model written for this project; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppObjectBase
    {
        private static readonly object registryLock = new();
        private static readonly List<Object> registry = new();
        private static int destroyedInRegistry;
        private static int lastId;

        private readonly int instanceId;
        private string objectName = "";

        public Object()
        {
            lock (registryLock)
            {
                instanceId = ++lastId;
                registry.Add(this);
            }
        }

        public bool IsDestroyed { get; private set; }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        internal void MarkDestroyed()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            lock (registryLock)
            {
                destroyedInRegistry++;
                if (destroyedInRegistry > 64 && destroyedInRegistry * 2 > registry.Count)
                {
                    registry.RemoveAll(o => o.IsDestroyed);
                    destroyedInRegistry = 0;
                }
            }
        }

        internal static T[] LiveObjects<T>() where T : Object
        {
            var result = new List<T>();
            lock (registryLock)
            {
                foreach (var o in registry)
                    if (!o.IsDestroyed && o is T t) result.Add(t);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Destruction happens at once, and children and components are marked before this call
        /// returns. In Unity, Destroy is put off until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.IsDestroyed) return;
            switch (o)
            {
                case GameObject go:
                    go.DestroyTree(true);
                    break;
                case Transform:
                    // The engine refuses to destroy a Transform on its own; so does this stand-in.
                    break;
                case Component c:
                    c.gameObject?.RemoveComponent(c);
                    c.MarkDestroyed();
                    break;
                default:
                    o.MarkDestroyed();
                    break;
            }
        }

        public static implicit operator bool(Object o) => o is not null && !o.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.IsDestroyed;
            bool bNull = b is null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives only the name. Unity's ToString also adds the type in parentheses after the name.
        /// </summary>
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !active) return false;
                Transform p = transform.parent;
                return p is null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only stores the flag. Unity also runs OnEnable or OnDisable on the object's behaviours,
        /// and this stub has neither.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            components.Add(c);
            c.Awake();
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        /// <summary>
        /// Walks every parent whether active or not. Unity's GetComponentInParent skips inactive
        /// objects unless told to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive, false);
            return list.ToArray();
        }

        private bool Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            foreach (var c in components)
            {
                if (c is T t)
                {
                    into.Add(t);
                    if (firstOnly) return true;
                }
            }
            foreach (var child in transform.children)
            {
                GameObject g = child.gameObject;
                if (!includeInactive && !g.activeSelf) continue;
                if (g.Collect(into, includeInactive, firstOnly)) return true;
            }
            return false;
        }

        internal void DestroyTree(bool detach)
        {
            if (IsDestroyed) return;
            if (detach) transform.Detach();
            foreach (var child in transform.children.ToArray())
                child.gameObject.DestroyTree(false);
            transform.children.Clear();
            foreach (var c in components)
                c.MarkDestroyed();
            components.Clear();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject is not null ? gameObject.name : base.name;
            set { if (gameObject is not null) gameObject.name = value; else base.name = value; }
        }

        protected internal virtual void Awake() { }

        public T GetComponent<T>() => gameObject is null ? default : gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject is null ? default : gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            gameObject is null ? default : gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject is null ? new T[0] : gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects<T>();
    }

    public static class Time
    {
        /// <summary>
        /// Both values stay at zero unless the host sets them. In Unity they are read-only and the
        /// engine advances them each frame.
        /// </summary>
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
    }
}
