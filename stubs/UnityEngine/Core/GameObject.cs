// Stand-in for Unity's UnityEngine.GameObject: components, activation (Awake/OnEnable/OnDisable), tags, layers, lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal struct InternalCtor { }
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        Transform m_Transform;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), default(InternalCtor)) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), default(InternalCtor))
        {
            if (components != null)
                foreach (var t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        // Constructeur interne : choix du type de Transform (RectTransform pour l'UI et les clones).
        internal GameObject(string name, Type transformType, InternalCtor _)
        {
            this.name = name;
            var tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.m_GameObject = this;
            m_Transform = tr;
            m_Components.Add(tr);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer, whereas Unity only accepts layers 0 to 31 and logs an
        /// error for other values.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any non-empty string is stored as the tag, and null or empty becomes "Untagged"; Unity
        /// throws a UnityException when the tag is not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }
        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf) return false;
                var p = m_Transform?.m_Parent;
                return p == null || p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActive(after);
        }

        // Réveille ou endort toute la sous-hiérarchie dont l'état effectif vient de changer.
        internal void PropagateActive(bool active)
        {
            foreach (var c in m_Components.ToArray())
            {
                if (!IsAlive(c) || !IsAlive(this)) continue;
                if (active) c.OnHierarchyActivated();
                else c.OnHierarchyDeactivated();
            }
            if (m_Transform == null) return;
            foreach (var child in m_Transform.m_Children.ToArray())
                if (IsAlive(child) && child.m_GameObject.m_ActiveSelf) child.m_GameObject.PropagateActive(active);
        }

        // ---- Components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (!IsAlive(this)) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) return ReplaceTransformWithRect();
                return m_Transform;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null && !req.IsAbstract) AddComponent(req);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                var existing = GetComponent(componentType);
                if (existing != null) return existing;
            }
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.m_GameObject = this;
            m_Components.Add(comp);
            if (activeInHierarchy) comp.OnHierarchyActivated();
            return comp;
        }

        RectTransform ReplaceTransformWithRect()
        {
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.CopyFrom(old);
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        internal void SetTransformInternal(Transform t) { m_Transform = t; }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components)
                if (IsAlive(c) && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || IsAlive(o));
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (var child in m_Transform.m_Children)
            {
                if (!IsAlive(child)) continue;
                var r = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.ToArray();
        }
        void CollectInChildren(Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            foreach (var child in m_Transform.m_Children)
                if (IsAlive(child)) child.m_GameObject.CollectInChildren(type, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                list.AddRange(t.m_GameObject.GetComponents(type));
            }
            return list.ToArray();
        }

        // ---- Messages ------------------------------------------------------------------------

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) any |= Messages.SendWithArg(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        /// <summary>
        /// The options argument is ignored, so a message that no component receives passes
        /// silently; in Unity, RequireReceiver logs a "has no receiver" error.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(false))
                Messages.SendWithArg(mb, methodName, parameter);
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // Every level is sent with DontRequireReceiver and the options argument is ignored, so
            // no "has no receiver" error is ever logged here, unlike Unity with RequireReceiver.
            for (var t = m_Transform; t != null; t = t.m_Parent) t.m_GameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        // ---- Find ----------------------------------------------------------------------------

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var o in ObjectRegistry.OfType(typeof(GameObject)))
                    if (o is GameObject g && IsAlive(g) && g.activeInHierarchy && g.name == first && (!rooted || g.transform.parent == null))
                    {
                        if (slash < 0) return g;
                        var t = g.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var o in ObjectRegistry.OfType(typeof(GameObject)))
                if (o is GameObject g && IsAlive(g) && g.activeInHierarchy && g.name == name) return g;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that was never defined simply matches nothing and gives null, whereas Unity throws
        /// a UnityException for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var o in ObjectRegistry.OfType(typeof(GameObject)))
                if (o is GameObject g && IsAlive(g) && g.activeInHierarchy && g.m_Tag == tag) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => ObjectRegistry.OfType(typeof(GameObject)).OfType<GameObject>().Where(g => IsAlive(g) && g.activeInHierarchy && g.m_Tag == tag).ToArray();

        // ---- Destruction ---------------------------------------------------------------------

        internal void DestroyGameObject()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) PropagateActive(false);
            DestroySubtree();
            var p = m_Transform.m_Parent;
            if (p != null) p.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            m_Transform.ForceChanged();
        }
        void DestroySubtree()
        {
            foreach (var child in m_Transform.m_Children.ToArray())
                if (IsAlive(child)) child.m_GameObject.DestroySubtree();
            foreach (var c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_DestroyCalled)
                {
                    mb.m_DestroyCalled = true;
                    Messages.Send(mb, "OnDestroy");
                }
            }
            for (int i = m_Components.Count - 1; i >= 0; i--) m_Components[i].MarkDestroyed();
            MarkDestroyed();
        }
    }
}
