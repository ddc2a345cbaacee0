// Stand-in for the game engine: Object identity, destruction and Instantiate (deep copy of a hierarchy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Fields Instantiate copies: the engine's own serialisation rule, plus private fields as callers expect.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        private static int s_nextId;
        [NonSerialized] internal int m_id;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";

        public Object()
        {
            m_id = ++s_nextId;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => m_name;
        internal virtual void SetName(string n) { m_name = n ?? ""; }

        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        // By reference, so lists and sets find a destroyed object too; only a comparison with null sees it gone.
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        // A destroyed object equals null, as the engine's native side is gone.
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) => Alive(o);

        // ---- Destruction ----

        private static readonly List<KeyValuePair<Object, float>> s_pending = new List<KeyValuePair<Object, float>>();

        // Deferred to the end of the current frame (EngineLoop.Frame), or later with a delay.
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            s_pending.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }
        /// <summary>
        /// The flag is ignored, so assets are destroyed like anything else; Unity refuses to
        /// destroy an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub; Unity moves the target's root object into a scene that is
        /// kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void FlushDestroyed(bool all)
        {
            for (int i = 0; i < s_pending.Count; i++)
            {
                var e = s_pending[i];
                if (!all && e.Value > Time.time) continue;
                s_pending.RemoveAt(i--);
                DestroyNow(e.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays, null, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, false, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, position, rotation);
        }
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        private static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = original.CloneAsset();
                copy.m_id = ++s_nextId;
                copy.m_destroyed = false;
                copy.m_name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = GameObject.Shell(src, map);
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
            {
                if (kv.Key is Component c) CopyFields(c, (Component)kv.Value, map);
            }
            root.name = src.name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            if (pos.HasValue)
            {
                rt.Attach(parent);
                rt.position = pos.Value;
                rt.rotation = rot.Value;
            }
            else if (parent != null && stays)
            {
                Vector3 p = st.position, s = st.lossyScale;
                Quaternion q = st.rotation;
                rt.Attach(parent);
                rt.position = p;
                rt.rotation = q;
                rt.localScale = Div(s, parent.lossyScale);
            }
            else
            {
                rt.Attach(parent);
            }
            root.RegisterTree();
            if (root.activeInHierarchy) root.ActivateTree();
            return map.TryGetValue(original, out object r) ? (Object)r : root;
        }

        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        // A memberwise copy; assets with arrays override this to copy their data.
        internal virtual Object CloneAsset() => (Object)MemberwiseClone();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // The fields a copy takes over: instance fields that are not readonly nor marked [NonSerialized],
        // down to (not including) Component, whose fields are the engine's bookkeeping.
        private static FieldInfo[] Copied(Type type, Type stop)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != stop && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Copied(from.GetType(), typeof(Component)))
            {
                object v = f.GetValue(from);
                if (Copy(v, map, out object c)) f.SetValue(to, c);
            }
        }

        // The copy of a field's value, with references into the copied hierarchy pointing at their copies.
        // False where the engine would not copy the value (dictionaries, sets, other runtime objects).
        private static bool Copy(object v, Dictionary<object, object> map, out object copy)
        {
            copy = v;
            if (v == null || v is string || v is Type) return true;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return true;
            if (v is Object o)
            {
                if (map.TryGetValue(o, out object m)) copy = m;
                return true;
            }
            if (map.TryGetValue(v, out object done)) { copy = done; return true; }
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) if (Copy(a.GetValue(i), map, out object e)) na.SetValue(e, i);
                copy = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) nl.Add(Copy(e, map, out object ec) ? ec : null);
                copy = nl;
                return true;
            }
            if (v is Events.UnityEventBase ev)
            {
                copy = map[v] = ev.CloneEvent();
                return true;
            }
            if (t.IsValueType)
            {
                if (!NeedsDeep(t)) return true;
                // v is a fresh box of the value, so its fields can be rewritten in place.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (Copy(f.GetValue(v), map, out object fc)) f.SetValue(v, fc);
                }
                return true;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is IEnumerable))
            {
                object nc = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = nc;
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                {
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (Copy(f.GetValue(v), map, out object fc)) f.SetValue(nc, fc);
                    }
                }
                copy = nc;
                return true;
            }
            // Other collections and runtime objects are not the engine's to copy: the copy keeps its own.
            if (v is IEnumerable) return false;
            return true;
        }

        private static readonly Dictionary<Type, bool> s_deep = new Dictionary<Type, bool>();

        // Structs holding references (a navigation's targets) need their fields remapped; plain data does not.
        private static bool NeedsDeep(Type t)
        {
            if (s_deep.TryGetValue(t, out bool d)) return d;
            s_deep[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && NeedsDeep(ft))) d = true;
            }
            return s_deep[t] = d;
        }

        // ---- Finding ----

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live(typeof(T), false)) return (T)o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var l = new List<T>();
            foreach (Object o in Live(typeof(T), includeInactive)) l.Add((T)o);
            return l.ToArray();
        }

        // Every live GameObject and component of the type, in creation order.
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.m_components.ToArray()) if (Alive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            Behaviour.Send(so, "Awake");
            Behaviour.Send(so, "OnEnable");
            return so;
        }
    }
}
