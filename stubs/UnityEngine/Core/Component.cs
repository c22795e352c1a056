// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (lifecycle messages driven by EngineLoop).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t, false);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t) => m_GameObject.GetComponentsInParent(t, false);
        public Component[] GetComponentsInParent(Type t, bool includeInactive) => m_GameObject.GetComponentsInParent(t, includeInactive);

        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => m_GameObject.BroadcastMessage(methodName, parameter, options);

        // Crochets de cycle de vie (redéfinis par Behaviour/MonoBehaviour).
        internal virtual void OnHierarchyActivated() { }
        internal virtual void OnHierarchyDeactivated() { }

        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (this is Behaviour b && m_GameObject != null && m_GameObject.activeInHierarchy) b.OnHierarchyDeactivated();
            if (this is MonoBehaviour mb && mb.m_Awoken && !mb.m_DestroyCalled)
            {
                mb.m_DestroyCalled = true;
                Messages.Send(mb, "OnDestroy");
            }
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                // The new value is stored even on a destroyed behaviour, and no message is sent.
                // Unity instead throws MissingReferenceException when a destroyed object is used.
                if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed) return;
                if (value) OnBecameEnabled(); else OnBecameDisabled();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal virtual void OnBecameEnabled() { }
        internal virtual void OnBecameDisabled() { }
        internal override void OnHierarchyActivated() { if (m_Enabled) OnBecameEnabled(); }
        internal override void OnHierarchyDeactivated() { if (m_Enabled) OnBecameDisabled(); }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableCalled, m_DestroyCalled;

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        internal override void OnHierarchyActivated()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Track(this);
                Messages.Send(this, "Awake");
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
            }
            if (m_Enabled) OnBecameEnabled();
        }
        internal override void OnBecameEnabled()
        {
            if (!m_Awoken) { OnHierarchyActivated(); return; }
            if (m_OnEnableCalled) return;
            m_OnEnableCalled = true;
            Messages.Send(this, "OnEnable");
        }
        internal override void OnBecameDisabled()
        {
            if (!m_OnEnableCalled) return;
            m_OnEnableCalled = false;
            Messages.Send(this, "OnDisable");
        }

        // ---- Invoke (temporisé par EngineLoop) ------------------------------------------------
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }
}
