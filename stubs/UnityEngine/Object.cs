// Stand-in for UnityEngine.Object (the real engine cannot be had here): a destroyed object compares equal
// to null and converts to false; Destroy is deferred to the end of the frame (or timed, in scaled time),
// DestroyImmediate is not; Instantiate copies a GameObject with its children and components;
// FindAnyObjectByType looks only at live, active objects.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed, _dying;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object exists) => exists != null;

        /// <summary>True when both are the same object, or both are null or destroyed.</summary>
        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y._destroyed;
            if (y is null) return x._destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the current frame (or of the next one when called between frames).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object at the end of the first frame that is at least t scaled seconds later.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj != null) EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        /// <summary>Keeps the root object holding target alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._kept = true;
        }

        /// <summary>The first live object of type T on an active GameObject (the GameObject itself or one of its components).</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in EngineLoop.s_objects)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T found) return found;
                foreach (Component c in go._components)
                    if (c is T comp) return comp;
            }
            return null;
        }

        /// <summary>A copy at the original's world pose, with no parent.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>A copy under parent; worldPositionStays keeps the original's world pose, otherwise its local pose.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        internal virtual void DestroyNow() => _destroyed = true;

        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._destroyed = copy._dying = false;
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return original.CloneObject();

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(go, map, pairs);
            copy.name = go.name + "(Clone)";
            Transform src = go.transform, dst = copy.transform;
            if (worldPositionStays)
            {
                dst._lp = src.position;
                dst._lr = src.rotation;
                dst._ls = src.lossyScale;
            }
            if (parent != null) dst.SetParent(parent, worldPositionStays);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            foreach (var (_, to) in pairs)
                if (to is MonoBehaviour mb) mb.Send("Awake");
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { _active = src._active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform._lp = src.transform._lp;
            go.transform._lr = src.transform._lr;
            go.transform._ls = src.transform._ls;
            foreach (Component c in src._components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._go = go;
                go._components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform._children)
            {
                Transform t = CloneTree(child.gameObject, map, pairs).transform;
                t._parent = go.transform;
                go.transform._children.Add(t);
            }
            return go;
        }

        // Shallow copy of the instance fields declared below Component; references to objects inside the
        // copied tree are pointed at their copies, and arrays are copied so the two do not share them.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    else if (v is Array a) v = a.Clone();
                    f.SetValue(to, v);
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }
    }
}
