// Stand-in for the game engine: GameObject, Component, Behaviour and MonoBehaviour with the engine's messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every GameObject not yet destroyed, in creation order: what the frame loop and the finders walk.
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        /// <summary>
        /// A plain field here, so any number is stored; Unity's layer setter accepts only 0 to 31
        /// and logs an error for anything else.
        /// </summary>
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = typeof(Transform);
            foreach (Type t in components) if (typeof(Transform).IsAssignableFrom(t)) tt = t;
            Transform tr = (Transform)Activator.CreateInstance(tt, true);
            tr.m_gameObject = this;
            m_components.Add(tr);
            s_live.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        private GameObject(bool shell) { }

        // A copy of one object and its children, with its components made but not yet filled in.
        internal static GameObject Shell(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true);
            go.name = src.name;
            go.layer = src.layer;
            go.tag = src.tag;
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (!Alive(c)) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = go;
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cg = Shell(child.gameObject, map);
                cg.transform.m_parent = go.transform;
                go.transform.m_children.Add(cg.transform);
            }
            return go;
        }

        internal void RegisterTree()
        {
            s_live.Add(this);
            foreach (Transform c in transform.m_children) c.gameObject.RegisterTree();
        }

        public Transform transform => m_components.Count > 0 ? (Transform)m_components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent) if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Any string is compared as it is; Unity logs an error when the tag is not defined in the
        /// project. Setting the tag likewise takes any string here, where Unity throws for an
        /// undefined tag.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) ActivateTree(); else DeactivateTree();
        }

        // Awake (once) and OnEnable on every component of the tree that is now active, parents first.
        internal void ActivateTree()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!Alive(c) || !activeInHierarchy) continue;
                c.Wake();
            }
            foreach (Transform t in transform.m_children.ToArray())
            {
                if (Alive(t) && t.gameObject.m_activeSelf && activeInHierarchy) t.gameObject.ActivateTree();
            }
        }

        internal void DeactivateTree()
        {
            foreach (Component c in m_components.ToArray()) if (Alive(c)) c.Sleep();
            foreach (Transform t in transform.m_children.ToArray())
            {
                if (Alive(t) && t.gameObject.m_activeSelf) t.gameObject.DeactivateTree();
            }
        }

        internal void DestroyTree(bool detach)
        {
            if (m_destroyed) return;
            if (detach && activeInHierarchy) DeactivateTree();
            foreach (Transform t in transform.m_children.ToArray()) t.gameObject.DestroyTree(false);
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && b.m_awoken) Behaviour.Send(b, "OnDestroy");
                c.m_destroyed = true;
            }
            m_destroyed = true;
            s_live.Remove(this);
            if (detach && transform.m_parent != null) transform.m_parent.m_children.Remove(transform);
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return null;
                // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
                var rt = (Transform)Activator.CreateInstance(type, true);
                rt.m_gameObject = this;
                rt.TakeOver(transform);
                m_components[0] = rt;
                return rt;
            }
            // Attributes such as RequireComponent and DisallowMultipleComponent are ignored in
            // this stub, so no required component is added and duplicates are allowed, unlike
            // Unity.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (Alive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(results); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform t in transform.m_children)
            {
                c = t.gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            CollectTree(l, includeInactive);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectTree(results, includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive)) if (type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        private void Collect<T>(List<T> l)
        {
            foreach (Component c in m_components) if (Alive(c) && c is T t) l.Add(t);
        }
        private void CollectTree<T>(List<T> l, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            Collect(l);
            foreach (Transform t in transform.m_children) t.gameObject.CollectTree(l, includeInactive);
        }

        // ---- Finding ----

        public static GameObject Find(string name)
        {
            // The name is matched whole against each object's own name; Unity also takes a path
            // with '/' and searches down the hierarchy.
            foreach (GameObject go in s_live) if (Alive(go) && go.activeInHierarchy && go.name == name) return go;
            return null;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject != null ? m_gameObject.transform : null;
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : "";
        internal override void SetName(string n) { if (m_gameObject != null) m_gameObject.name = n; }
        public bool CompareTag(string t) => m_gameObject.tag == t;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) { m_gameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_gameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) { return m_gameObject.GetComponentInParent(type, includeInactive); }

        // The engine's own side of a component: what it does when its object wakes, sleeps or goes.
        internal virtual void Wake() { }
        internal virtual void Sleep() { }

        internal void DestroyComponent()
        {
            // Throws in this stub, while Unity logs this as an error and leaves the component in
            // place without throwing.
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + name + "'.");
            Sleep();
            if (this is Behaviour b && b.m_awoken) Behaviour.Send(b, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_enableSent;
        [NonSerialized] internal bool m_started;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken) return;
                if (value) Enable(); else Disable();
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_awoken && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal override void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Send(this, "Awake");
                if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            }
            if (m_enabled) Enable();
        }
        internal override void Sleep()
        {
            if (m_enableSent) Disable();
        }
        private void Enable()
        {
            if (m_enableSent) return;
            m_enableSent = true;
            OnEngineEnable();
            Send(this, "OnEnable");
        }
        private void Disable()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            Send(this, "OnDisable");
            OnEngineDisable();
        }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }

        // ---- Messages: non-public or public methods found by name, cached per type ----

        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Message(Type type, string name)
        {
            if (!s_messages.TryGetValue(type, out var byName)) s_messages[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(Behaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            return byName[name] = m;
        }

        // Only scripts get messages; the engine's own components act through their overrides.
        internal static void Send(Object target, string name)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject)) return;
            MethodInfo m = Message(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }
}
