// Stand-in of the Unity engine (UnityEngine): UnityEngine.Object (fake null, instance ids, Destroy deferred
// to the end of the frame, DestroyImmediate, Instantiate cloning a hierarchy with serialized fields, finding
// objects), ScriptableObject and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        internal static readonly SortedDictionary<int, Object> s_live = new();
        internal static readonly object s_lock = new();

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal HideFlags m_HideFlags;

        public Object() { Register(); }

        static int s_Version;
        static readonly Dictionary<Type, (int version, List<Object> list)> s_ByType = new();

        internal void Register()
        {
            lock (s_lock)
            {
                m_InstanceID = ++s_nextId;
                s_live[m_InstanceID] = this;
                s_Version++;
            }
            m_Name ??= "";
        }

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            lock (s_lock) { s_live.Remove(m_InstanceID); s_Version++; }
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;

        static bool IsNullOrDead(Object o) => (object)o == null || o.m_Destroyed;
        static bool CompareBaseObjects(Object a, Object b)
        {
            bool an = IsNullOrDead(a), bn = IsNullOrDead(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }
        public override bool Equals(object other)
        {
            if (other != null && other is not Object) return false;
            return CompareBaseObjects(this, other as Object);
        }
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !IsNullOrDead(exists);
        public override string ToString() => IsNullOrDead(this) ? "null" : $"{name} ({GetType().FullName})";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDead(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once. Unity
        /// instead refuses to destroy an asset unless this flag is true, and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDead(obj)) return;
            DestroyNow(obj);
        }
        // One scene is ever loaded here, so no object is unloaded with it.
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNullOrDead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c: c.gameObject.DestroyComponent(c); break;
                default:
                    if (obj is ScriptableObject so) EngineLoop.SendMessage(so, "OnDisable");
                    if (obj is ScriptableObject so2) EngineLoop.SendMessage(so2, "OnDestroy");
                    obj.MarkDestroyed();
                    break;
            }
        }

        // ---- instantiation ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, false, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, true, position, rotation);

        // ---- finding ----
        static List<Object> OfType(Type type)
        {
            lock (s_lock)
            {
                if (s_ByType.TryGetValue(type, out var c) && c.version == s_Version) return c.list;
                var list = s_live.Values.Where(type.IsInstanceOfType).ToList();
                s_ByType[type] = (s_Version, list);
                return list;
            }
        }
        internal static IEnumerable<Object> FindImpl(Type type, bool includeInactive)
        {
            foreach (Object o in OfType(type))
            {
                if (o.m_Destroyed) continue;
                if (!type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindImpl(typeof(T), false).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored in this stub. Results always come in ascending instance-id order,
        /// because OfType walks the SortedDictionary s_live. In Unity, FindObjectsSortMode.None
        /// gives no defined order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindImpl(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindImpl(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindImpl(typeof(T), false).FirstOrDefault();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.SendMessage(so, "Awake");
            EngineLoop.SendMessage(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindImpl(typeof(T), true).Cast<T>().ToArray();
    }

    /// <summary>Copies objects the way Instantiate does: serialized fields, with references inside the copied hierarchy re-pointed.</summary>
    internal static class Cloner
    {
        static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneHierarchy(go, parent, worldStays, hasPose, pos, rot, null);
            if (original is Component c)
            {
                Object found = null;
                CloneHierarchy(c.gameObject, parent, worldStays, hasPose, pos, rot, map => found = map[c]);
                return found;
            }
            var map2 = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy = NewInstance(original.GetType());
            CopyFields(original, copy, map2, o => o);
            copy.m_Name = original.name + "(Clone)";
            if (copy is ScriptableObject so) { EngineLoop.SendMessage(so, "Awake"); EngineLoop.SendMessage(so, "OnEnable"); }
            return copy;
        }

        static Object NewInstance(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(t, true);
            var o = (Object)RuntimeHelpers.GetUninitializedObject(t);
            o.Register();
            return o;
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot, Action<Dictionary<Object, Object>> lookup)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject root = CreateCopy(src, null, map, pairs, true);
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Func<Object, Object> remap = o => (object)o != null && map.TryGetValue(o, out var c) ? c : o;
            foreach (var (a, b) in pairs) CopyFields(a, b, seen, remap);
            root.m_Name = src.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null)
            {
                if (hasPose)
                {
                    rt.SetParent(parent, false);
                    rt.SetPositionAndRotation(pos, rot);
                }
                else if (worldStays)
                {
                    rt.SetParent(parent, false);
                    rt.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                    rt.localScale = Transform.Div(src.transform.lossyScale, parent.lossyScale);
                }
                else rt.SetParent(parent, false);
            }
            else if (hasPose) rt.SetPositionAndRotation(pos, rot);
            else rt.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            lookup?.Invoke(map);
            root.SetActive(src.activeSelf);
            return root;
        }

        static GameObject CreateCopy(GameObject src, Transform parentCopy, Dictionary<Object, Object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            Type tt = src.transform.GetType();
            var go = new GameObject(src.name, tt, isRoot ? false : src.activeSelf);
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            if (parentCopy != null) go.transform.AttachTo(parentCopy);
            foreach (Component c in src.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)NewInstance(c.GetType());
                go.AttachComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
                CreateCopy(child.gameObject, go.transform, map, pairs, false);
            return go;
        }

        static bool IsSerialized(FieldInfo f, bool engine)
        {
            if (f.IsStatic || f.IsNotSerialized || f.IsLiteral) return false;
            if (engine) return true;
            if (f.IsInitOnly) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> seen, Func<Object, Object> remap)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f, engine)) continue;
                    object v = f.GetValue(src);
                    if (!engine && !CanSerialize(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(v, seen, remap, engine));
                }
            }
        }

        static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return CanSerialize(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return CanSerialize(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == Engine) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return t.IsValueType;
            return true;
        }

        static object CopyValue(object v, Dictionary<object, object> seen, Func<Object, Object> remap, bool engine)
        {
            if (v == null) return null;
            if (v is Object uo) return remap(uo);
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (t.IsValueType)
            {
                if (t.Assembly == Engine || t.Namespace != null && t.Namespace.StartsWith("System")) return v;
                CopyFields(v, v, seen, remap); // v is a fresh box
                return v;
            }
            if (seen.TryGetValue(v, out object done)) return done;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                seen[v] = na;
                if (et.IsPrimitive || et.IsEnum || (et.IsValueType && (et.Assembly == Engine || et.Namespace?.StartsWith("System") == true)))
                    Array.Copy(arr, na, arr.Length);
                else
                    for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), seen, remap, engine), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                seen[v] = nl;
                foreach (object e in (IList)v) nl.Add(CopyValue(e, seen, remap, engine));
                return nl;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                object copy = Activator.CreateInstance(t, v);
                seen[v] = copy;
                return copy;
            }
            if (v is Delegate || t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            // In Unity, a field whose class type is neither [Serializable] nor an engine type is
            // not serialized, so the clone keeps its own initializer value. In this stub the clone
            // and the original share the same instance. For example, a field of a plain class
            // holding a list ends up with both objects writing into one list.
            if (!t.IsSerializable && t.Assembly != Engine) return v; // not serialized by value: keep the reference
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            seen[v] = n;
            CopyFields(v, n, seen, remap);
            return n;
        }
    }
}
