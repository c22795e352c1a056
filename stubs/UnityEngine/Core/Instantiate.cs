// Stand-in helper for Unity's Object.Instantiate: clones a GameObject hierarchy and remaps references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class InstantiateHierarchy
    {
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        public static GameObject Clone(GameObject src, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneNode(src, map, pairs);
            root.name = src.name + "(Clone)";

            // Champs : copie puis remappage des références internes à la hiérarchie.
            foreach (var (s, d) in pairs) CopyFields(s, d, map);

            // Placement.
            Transform rt = root.transform, st = src.transform;
            if (position.HasValue)
            {
                if (parent != null) rt.SetParentRaw(parent);
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                if (worldSpace)
                {
                    Vector3 wp = st.position; Quaternion wr = st.rotation; Vector3 ws = st.lossyScale;
                    rt.SetParentRaw(parent);
                    rt.position = wp; rt.rotation = wr;
                    Vector3 ps = parent.lossyScale;
                    rt.localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
                else rt.SetParentRaw(parent);
            }
            else if (st.parent != null)
            {
                // Sans parent : le clone reprend la pose monde de l'original.
                rt.position = st.position; rt.rotation = st.rotation; rt.localScale = st.lossyScale;
            }

            // Réveil des clones actifs (Awake puis OnEnable, parents d'abord).
            if (root.activeInHierarchy) root.PropagateActive(true);
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, src.transform.GetType(), default(GameObject.InternalCtor));
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            if (st is RectTransform srt && dt is RectTransform drt)
            {
                drt.anchorMin = srt.anchorMin; drt.anchorMax = srt.anchorMax; drt.sizeDelta = srt.sizeDelta; drt.pivot = srt.pivot;
            }
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                Component copy;
                if (c.GetType().Assembly == s_Engine)
                {
                    // Composant du stand-in : copie membre à membre.
                    copy = (Component)s_MemberwiseClone.Invoke(c, null);
                    Object.Register(copy);
                    copy.ResetForClone();
                }
                else
                {
                    // Script : instance neuve (initialiseurs) puis copie des champs sérialisés, comme Unity.
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                }
                copy.m_GameObject = dst;
                dst.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.m_Children)
            {
                if (!Object.IsAlive(child)) continue;
                var cc = CloneNode(child.m_GameObject, map, pairs);
                cc.transform.SetParentRaw(dt);
            }
            return dst;
        }

        static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            bool engine = s.GetType().Assembly == s_Engine;
            for (Type t = s.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine)
                    {
                        // Déjà copié : seules les références vers la hiérarchie source sont remappées.
                        if (typeof(Object).IsAssignableFrom(f.FieldType))
                        {
                            var v = (Object)f.GetValue(d);
                            if ((object)v != null && map.TryGetValue(v, out var m)) f.SetValue(d, m);
                        }
                        continue;
                    }
                    if (!IsSerialized(f)) continue;
                    f.SetValue(d, CopyValue(f.GetValue(s), f.FieldType, map, 0));
                }
            }
            if (s is Behaviour sb && d is Behaviour db) db.m_Enabled = sb.m_Enabled;
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            // Fields of interface or abstract type fail the check below even with
            // [SerializeReference], so the clone keeps whatever its constructor set; Unity's
            // SerializeReference does copy such fields.
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true) && !f.IsDefined(typeof(SerializeReference), true)) return false;
            return IsSerializableType(f.FieldType, 0);
        }

        static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 3) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            // Nested containers such as List<List<int>> or int[][] pass this check, so the stub
            // copies them; Unity does not serialize nested container types.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.Assembly == s_Engine) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (depth > 10) return v;
            if (v is Array arr)
            {
                var et = t.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), et, map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(CopyValue(e, et, map, depth + 1));
                return list;
            }
            if (t.Assembly == s_Engine)
                return t.IsValueType ? v : s_MemberwiseClone.Invoke(v, null);
            // Classe ou structure [Serializable] du jeu : copie de ses champs sérialisés.
            object dst = t.IsValueType ? v : s_MemberwiseClone.Invoke(v, null);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsStatic || f.IsLiteral) continue;
                var fv = f.GetValue(v);
                if (fv == null || fv.GetType().IsPrimitive || fv is string) continue;
                f.SetValue(dst, CopyValue(fv, f.FieldType, map, depth + 1));
            }
            return dst;
        }
    }

    public partial class Component
    {
        // Remet à zéro l'état "moteur" d'un composant copié membre à membre.
        internal virtual void ResetForClone() { }
    }
    public partial class MonoBehaviour
    {
        internal override void ResetForClone() { m_Awoken = m_Started = m_OnEnableCalled = m_DestroyCalled = false; }
    }
    public partial class Transform
    {
        // Rattache sans recalcul de pose ni propagation d'activation (construction de clones).
        internal void SetParentRaw(Transform p)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            ForceChanged();
        }
    }
}
