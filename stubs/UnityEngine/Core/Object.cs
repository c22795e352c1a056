// Stand-in for Unity's UnityEngine.Object: identity, Unity's null rule, Destroy/Instantiate/Find over a registry of live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int s_NextId;
        static long s_NextSeq;
        internal int m_InstanceID;
        internal long m_Seq;
        internal bool m_Destroyed;
        internal bool m_DontDestroyOnLoad;
        string m_Name = "";

        public Object() { Register(this); }

        internal static void Register(Object o)
        {
            o.m_InstanceID = Interlocked.Decrement(ref s_NextId) * 2;
            o.m_Seq = Interlocked.Increment(ref s_NextSeq);
            o.m_Destroyed = false;
            ObjectRegistry.Add(o);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive(this);
        }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;
        public static implicit operator bool(Object exists) => IsAlive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x), yNull = !IsAlive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- Destroy -------------------------------------------------------------------------

        static readonly object s_DestroyGate = new object();
        static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            lock (s_DestroyGate) s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// This stub ignores allowDestroyingAssets and treats every object the same, whereas Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            DestroyNow(obj);
        }
        public static void DestroyObject(Object obj, float t = 0f) => Destroy(obj, t);

        // Appelé par EngineLoop en fin d'image : détruit ce qui est échu.
        internal static void ProcessPendingDestroys()
        {
            List<Object> due = new List<Object>();
            lock (s_DestroyGate)
            {
                float now = Time.time;
                for (int i = 0; i < s_PendingDestroy.Count; i++)
                {
                    if (s_PendingDestroy[i].time <= now + 1e-6f)
                    {
                        due.Add(s_PendingDestroy[i].obj);
                        s_PendingDestroy.RemoveAt(i);
                        i--;
                    }
                }
            }
            foreach (var o in due) if (IsAlive(o)) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            try { StandInDestroyed(); } catch (Exception e) { Debug.LogException(e); }
            m_Destroyed = true;
            ObjectRegistry.Remove(this);
        }

        // Crochet pour les autres stand-ins (même assemblage) : appelé juste avant qu'un objet soit marqué détruit.
        internal virtual void StandInDestroyed() { }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            else target.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ---------------------------------------------------------------------

        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        // Copie "moteur" d'un objet du stand-in (Material, Mesh...) : les stand-ins peuvent la redéfinir pour copier en profondeur.
        internal virtual Object StandInClone()
        {
            var copy = (Object)MemberwiseClone();
            Register(copy);
            return copy;
        }

        static Object CloneObject(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
                GameObject clone = InstantiateHierarchy.Clone(srcGo, parent, worldSpace, position, rotation, out var map);
                if (original is GameObject) return clone;
                return map.TryGetValue(original, out var mapped) ? mapped : clone;
            }
            Object copy = original.StandInClone();
            copy.m_Name = original.name + "(Clone)";
            copy.m_DontDestroyOnLoad = false;
            return copy;
        }

        // ---- Find ----------------------------------------------------------------------------

        static bool IsLoaded(Object o, bool includeInactive)
        {
            if (!IsAlive(o)) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return IsAlive(c.m_GameObject) && c.m_GameObject.activeInHierarchy;
            return true;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive, bool sortById)
        {
            var list = new List<Object>();
            foreach (var o in ObjectRegistry.OfType(type))
                if (IsLoaded(o, includeInactive)) list.Add(o);
            if (sortById) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list;
        }
        static T[] Cast<T>(List<Object> list) where T : Object
        {
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)list[i];
            return arr;
        }
        static Object[] ToTypedArray(List<Object> list, Type type)
        {
            var arr = (Object[])Array.CreateInstance(type, list.Count);
            for (int i = 0; i < arr.Length; i++) arr[i] = list[i];
            return arr;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false, false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindAll(typeof(T), includeInactive, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindAll(type, false, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindAll(type, includeInactive, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(FindAll(typeof(T), false, false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Cast<T>(FindAll(typeof(T), includeInactive, false));
        public static Object[] FindObjectsOfType(Type type) => ToTypedArray(FindAll(type, false, false), type);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => ToTypedArray(FindAll(type, includeInactive, false), type);

        /// <summary>
        /// With FindObjectsSortMode.None this stub still returns objects in creation order, because
        /// the registry keeps them that way; Unity leaves that order unspecified, so callers should
        /// not rely on it.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Cast<T>(FindAll(typeof(T), false, sortMode == FindObjectsSortMode.InstanceID));
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Cast<T>(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID));
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => ToTypedArray(FindAll(type, false, sortMode == FindObjectsSortMode.InstanceID), type);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => ToTypedArray(FindAll(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID), type);

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false, true).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => FindAll(type, false, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => FindAll(type, findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false, false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => FindAll(type, false, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => FindAll(type, findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
    }

    // Registre des objets vivants (sûr entre threads), dans l'ordre de création.
    internal static class ObjectRegistry
    {
        static readonly object gate = new object();
        static readonly HashSet<Object> live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly List<Object> items = new List<Object>();
        static int removed;
        static long version;
        static Object[] snapshot;
        static readonly Dictionary<Type, (long ver, Object[] items)> byType = new Dictionary<Type, (long, Object[])>();

        public static void Add(Object o) { lock (gate) { if (live.Add(o)) { items.Add(o); snapshot = null; version++; } } }
        public static void Remove(Object o) { lock (gate) { if (live.Remove(o)) { removed++; snapshot = null; version++; } } }
        public static Object[] Snapshot()
        {
            lock (gate)
            {
                if (snapshot == null)
                {
                    if (removed > 0) { items.RemoveAll(x => !live.Contains(x)); removed = 0; }
                    snapshot = items.ToArray();
                }
                return snapshot;
            }
        }
        // Objets vivants d'un type (mis en cache jusqu'au prochain ajout ou retrait).
        public static Object[] OfType(Type type)
        {
            lock (gate)
            {
                if (byType.TryGetValue(type, out var c) && c.ver == version) return c.items;
                var all = Snapshot();
                var list = new List<Object>();
                foreach (var o in all) if (type.IsInstanceOfType(o)) list.Add(o);
                var arr = list.ToArray();
                byType[type] = (version, arr);
                return arr;
            }
        }
    }
}
