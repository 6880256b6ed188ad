// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour): a plain scene graph with unique instance ids, destroyed objects that compare equal to null,
// components found by type, and MonoBehaviours handed to the engine loop (EngineLoop) when added.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private static readonly HashSet<Object> s_liveObjects = new HashSet<Object>();
        private readonly int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            lock (s_liveObjects) s_liveObjects.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        /// <summary>
        /// Destruction happens at once here, with OnDestroy called straight away; Unity's Destroy
        /// takes effect after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
        }


        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = source.Clone(null);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject ?? (copy as Component).gameObject).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            lock (s_liveObjects) s_liveObjects.Remove(this);
        }

        internal static List<T> LiveObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            lock (s_liveObjects)
                foreach (Object o in s_liveObjects)
                    if (o is T t) result.Add(t);
            result.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            return result;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.m_destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => m_name + " (" + GetType().Name + ")";
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!this || !m_activeSelf) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Deactivating calls no OnDisable here, and reactivating calls OnEnable only on
            // behaviours that were never awoken; Unity calls OnDisable and OnEnable on each
            // change.
            if (value) EngineLoop.OnHierarchyActivated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Register(behaviour);
            return component;
        }

        internal List<Component> Components => m_components;

        /// <summary>Copies this object, its components' fields (shallow) and its children; the copies wake afterwards.</summary>
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { m_activeSelf = m_activeSelf };
            copy.transform.SetParent(parent);
            // Only the position is copied; the rotation keeps its identity default, whereas
            // Unity's Instantiate copies the whole transform.
            copy.transform.position = transform.position;
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // Fields are copied by reference, so a field that points into the source hierarchy
                // still points there; Unity's Instantiate points such references at the copies.
                for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        f.SetValue(clone, f.GetValue(c));
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
            }
            foreach (Transform child in transform.Children) child.gameObject.Clone(copy.transform);
            if (parent == null) copy.RegisterBehaviours();
            return copy;
        }

        private void RegisterBehaviours()
        {
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour b) EngineLoop.Register(b);
            foreach (Transform child in transform.Children) child.gameObject.RegisterBehaviours();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (c && type.IsInstanceOfType(c)) return c;
            return null;
        }



        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!this || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in m_components)
                if (c && c is T t) results.Add(t);
            foreach (Transform child in transform.Children)
                child.gameObject.GetComponentsInChildren(includeInactive, results);
        }

        internal override void OnDestroyed()
        {
            Transform t = transform;
            base.OnDestroyed();
            foreach (Transform child in t.Children.ToArray()) Destroy(child.gameObject);
            t.parent?.Children.Remove(t);
            foreach (Component c in m_components.ToArray()) c.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            m_gameObject?.Components.Remove(this);
            if (this is MonoBehaviour b) EngineLoop.OnDestroyed(b);
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// Position and rotation are plain stored values that do not follow the parent; Unity's are
        /// world-space and move with the parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_parent)
                if (t == parent) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (m_parent is null) return;
            m_parent.Children.Remove(this);
            m_parent.Children.Add(this);
        }

        public void SetParent(Transform newParent)
        {
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            // Setting the flag calls neither OnEnable nor OnDisable; Unity calls them when enabled
            // changes.
            set => m_enabled = value;
        }

        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
