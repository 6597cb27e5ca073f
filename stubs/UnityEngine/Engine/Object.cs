// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Object: a destroyed object compares equal to null; Destroy runs at the end of the frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.destroyed;

        /// <summary>Destroyed at the end of the frame (the stand-in's frame loop runs pending destroys).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.destroyed) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Mathf.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// Does nothing here, so EngineLoop.Reset destroys such objects too, while Unity moves them
        /// to a scene that outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var o in Live(typeof(T))) return (T)o;
            return null;
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        /// <summary>
        /// sortMode is ignored: results come in the creation order of the game objects, then in
        /// component order, while Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        /// <summary>Live components (on active objects) and live game objects of the given type.</summary>
        private static IEnumerable<Object> Live(Type type)
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToArray())
                    if (c && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T clone = (T)Clone(original, parent, worldPositionStays);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = Clone(original, parent, false, (position, rotation));
            return (T)clone;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place = null)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // This is only a shallow copy, so reference-type fields such as lists are shared
                // with the original, while Unity copies the serialized data into the clone.
                var copy = original.CloneShallow();
                copy.name += "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = source.CloneTree(null, map);
            if (place.HasValue)
            {
                root.transform.SetParent(parent, false);
                root.transform.SetPositionAndRotation(place.Value.Item1, place.Value.Item2);
            }
            else
            {
                // The clone keeps the source's local values under the new parent, or its world values when they stay.
                if (worldPositionStays)
                {
                    root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                    root.transform.SetParent(parent, true);
                }
                else root.transform.SetParent(parent, false);
            }
            root.name = source.name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component c) RemapFields(c, map);
            root.Activated();
            return original is GameObject ? root : map[original];
        }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            copy._id = ++s_nextId;
            return copy;
        }

        /// <summary>References inside the cloned hierarchy point to the clone's own objects, as in Unity.</summary>
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            // Only fields whose declared type is an Object are remapped, while Unity also remaps
            // references held in serialized arrays and lists.
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var n))
                        f.SetValue(c, n);
        }
    }
}
