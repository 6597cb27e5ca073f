// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// GameObject and Component: components, activation down the hierarchy, destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>
    /// Only the one-type constructor exists here, while Unity's attribute also takes two or three
    /// types at once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type required;
        public RequireComponent(Type requiredComponent) { required = requiredComponent; }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType);
            Attach(transform);
            all.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        /// <summary>Unity adds a mesh, a renderer and a collider; the visual half of the stand-in supplies them here.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            AddPrimitiveParts(go, type);
            return go;
        }
        static partial void AddPrimitiveParts(GameObject go, PrimitiveType type);

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A call on a destroyed object returns quietly here, while Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (_activeSelf == value || destroyed) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before == activeInHierarchy) return;
            if (value) Activated(); else Deactivated();
        }

        /// <summary>Awake/OnEnable for every behaviour that has just become active in the hierarchy.</summary>
        internal void Activated()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (!c.destroyed && activeInHierarchy) c.Activate();
            foreach (var child in transform.children.ToArray()) if (child.gameObject._activeSelf) child.gameObject.Activated();
        }

        internal void Deactivated()
        {
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Deactivate();
            foreach (var child in transform.children.ToArray()) if (child.gameObject._activeSelf) child.gameObject.Deactivated();
        }

        private void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.required != null && GetComponent(req.required) == null) AddComponent(req.required);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(includeInactive, list);
            return list.ToArray();
        }
        private void Collect<T>(bool includeInactive, List<T> list)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t) list.Add(t);
            foreach (var child in transform.children) child.gameObject.Collect(includeInactive, list);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            transform.parent?.children.Remove(transform);
            Teardown(activeInHierarchy);
        }

        /// <summary>OnDisable then OnDestroy for each behaviour, children after their parent.</summary>
        private void Teardown(bool wasActive)
        {
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Teardown(wasActive);
            foreach (var child in transform.children.ToArray())
                child.gameObject.Teardown(wasActive && child.gameObject._activeSelf);
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            components.Clear();
            all.Remove(this);
        }

        /// <summary>Copies this object, its components and children (for Instantiate); the clone starts inactive-silent.</summary>
        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { layer = layer, hideFlags = hideFlags, _activeSelf = _activeSelf };
            clone.components.Clear();
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneShallow();
                copy.ResetForClone();
                clone.Attach(copy);
                if (copy is MonoBehaviour mb) EngineLoop.Register(mb);
                map[c] = copy;
            }
            var t = (Transform)transform.CloneShallow();
            t.children = new List<Transform>();
            t.parentTransform = null;
            clone.transform = t;
            t.go = clone;
            clone.components.Insert(0, t);
            map[this] = clone;
            map[transform] = t;
            if (parent != null) t.SetParent(parent, false);
            foreach (var child in transform.children) child.gameObject.CloneTree(t, map);
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        /// <summary>The object has become active in the hierarchy (or the component was added to an active one).</summary>
        internal virtual void Activate() { }
        internal virtual void Deactivate() { }
        internal virtual void Teardown(bool wasActive) { destroyed = true; }
        internal virtual void ResetForClone() { }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity refuses it too, but logs an
            // error saying to destroy the GameObject instead.
            if (destroyed || this is Transform) return;
            Teardown(go != null && go.activeInHierarchy);
            destroyed = true;
            go?.components.Remove(this);
        }
    }
}
