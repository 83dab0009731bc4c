// Stand-in for UnityEngine's GameObject and Component (the real engine cannot be had here): a GameObject holds
// its Transform and components; AddComponent calls Awake at once; lookups match by subtype; destroying a
// GameObject calls OnDestroy on its components, then destroys its children.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true, _kept;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { _go = this };
            _components.Add(transform);
            EngineLoop.s_objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
        /// object's behaviours when it switches state.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>A plain GameObject named after the shape (a capsule also gets its CapsuleCollider).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Only the capsule gets anything here; Unity gives every primitive a MeshFilter, a
            // MeshRenderer and a matching collider.
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates and attaches a component, calling its Awake at once.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent needs a concrete Component type, not " + componentType);
            if (componentType == typeof(Transform)) return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T found) return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
                if (c is T found) list.Add(found);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Matching components on this object and all its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
                if (c is T found) into.Add(found);
            foreach (Transform child in go.transform._children)
                Collect(child.gameObject, includeInactive, into);
        }

        internal override void DestroyNow()
        {
            if (_destroyed || _dying) return;
            _dying = true;
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed) mb.Send("OnDestroy");
            foreach (Transform child in transform._children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in _components) c._destroyed = true;
            _components.Clear();
            transform._parent?._children.Remove(transform);
            EngineLoop.s_objects.Remove(this);
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;

        public override string name
        {
            get => _go?.name;
            set { if (_go != null) _go.name = value; }
        }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed || _dying) return;
            if (this is Transform)
            {
                EngineLoop.Log("Destroying the transform component is not allowed.");
                return;
            }
            _dying = true;
            (this as MonoBehaviour)?.Send("OnDestroy");
            _go?._components.Remove(this);
            _destroyed = true;
        }
    }
}
