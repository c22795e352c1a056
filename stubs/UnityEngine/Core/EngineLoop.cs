// Stand-in for Unity's player loop (not a Unity API): EngineLoop.Step runs one frame in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Messages Unity trouvés par réflexion (publics ou privés), mis en cache par type.
    internal static class Messages
    {
        static readonly object gate = new object();
        static readonly Dictionary<(Type, string), MethodInfo> noArg = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> withArg = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static MethodInfo Find(Type type, string name)
        {
            lock (gate)
            {
                if (noArg.TryGetValue((type, name), out var mi)) return mi;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    mi = t.GetMethods(Flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition);
                    if (mi != null) break;
                }
                noArg[(type, name)] = mi;
                return mi;
            }
        }
        static MethodInfo FindWithArg(Type type, string name, Type argType)
        {
            lock (gate)
            {
                if (withArg.TryGetValue((type, name, argType), out var mi)) return mi;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                    mi = t.GetMethods(Flags).FirstOrDefault(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == 1
                        && (argType == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsAssignableFrom(argType)));
                withArg[(type, name, argType)] = mi;
                return mi;
            }
        }
        public static int ExecutionOrder(Type type)
        {
            lock (gate)
            {
                if (order.TryGetValue(type, out int o)) return o;
                var a = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
                o = a?.order ?? 0;
                order[type] = o;
                return o;
            }
        }

        public static bool Send(Object target, string name)
        {
            var mi = Find(target.GetType(), name);
            if (mi == null) return false;
            // The method is invoked and its return value is discarded, so an IEnumerator message
            // such as IEnumerator Start never runs its body; Unity starts such a method as a
            // coroutine.
            Call(target, mi, null);
            return true;
        }
        // Message avec un argument (SendMessage, collisions...) ; sans argument si la méthode n'en prend pas.
        public static bool SendWithArg(MonoBehaviour target, string name, object arg)
        {
            var mi = FindWithArg(target.GetType(), name, arg?.GetType());
            if (mi != null) { Call(target, mi, new[] { arg }); return true; }
            mi = Find(target.GetType(), name);
            if (mi == null) return false;
            Call(target, mi, null);
            return true;
        }
        static void Call(Object target, MethodInfo mi, object[] args)
        {
            try { mi.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }
        static void Report(Exception e)
        {
            if (IsExitGUI(e)) return;
            Debug.LogException(e);
        }
        internal static bool IsExitGUI(Exception e)
        {
            for (; e != null; e = e.InnerException) if (e.GetType().Name == "ExitGUIException") return true;
            return false;
        }
    }

    public static class EngineLoop
    {
        static readonly object gate = new object();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        /// <summary>Levé au début de chaque image, avant tout message (l'hôte y presse des touches). Argument : Time.frameCount de l'image.</summary>
        public static event Action<int> BeforeFrame;
        /// <summary>Levé à chaque pas fixe, avant FixedUpdate (stand-ins de physique). Argument : Time.fixedDeltaTime.</summary>
        public static event Action<float> FixedStep;
        /// <summary>Levé après Update et avant LateUpdate (stand-ins d'animation, particules...). Argument : Time.deltaTime.</summary>
        public static event Action<float> AfterUpdate;
        /// <summary>Levé en toute fin d'image, après les destructions différées.</summary>
        public static event Action<int> AfterFrame;

        static MonoBehaviour[] ordered = new MonoBehaviour[0];
        static bool orderDirty;

        internal static void Track(MonoBehaviour mb) { lock (gate) { behaviours.Add(mb); orderDirty = true; } }

        // Comportements suivis, triés par [DefaultExecutionOrder] puis par ordre d'éveil (tri mis en cache).
        static MonoBehaviour[] Ordered()
        {
            lock (gate)
            {
                foreach (var b in behaviours) if (b.m_Destroyed) { behaviours.RemoveAll(x => x.m_Destroyed); orderDirty = true; break; }
                if (orderDirty)
                {
                    ordered = behaviours.Select((b, i) => (b, i)).OrderBy(p => Messages.ExecutionOrder(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b).ToArray();
                    orderDirty = false;
                }
                return ordered;
            }
        }

        static void Broadcast(MonoBehaviour[] list, string message)
        {
            foreach (var b in list)
                if (b.isActiveAndEnabled && b.m_Started) Messages.Send(b, message);
        }

        static void RunStarts()
        {
            // Les Start ajoutés pendant un Start sont aussi exécutés avant Update.
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var b in Ordered())
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    any = true;
                    Messages.Send(b, "Start");
                }
                if (!any) break;
            }
        }

        /// <summary>Exécute une image complète dans l'ordre de Unity.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            try { BeforeFrame?.Invoke(Time.frameCount); } catch (Exception e) { Debug.LogException(e); }
            Input.LatchFrame();

            RunStarts();

            // Pas fixes accumulés.
            int steps = 0;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f && steps < 50)
            {
                Time.BeginFixedStep();
                try { FixedStep?.Invoke(Time.fixedDeltaTime); } catch (Exception e) { Debug.LogException(e); }
                Broadcast(Ordered(), "FixedUpdate");
                Time.EndFixedStep();
                steps++;
            }

            RunInvokes();
            Broadcast(Ordered(), "Update");
            try { AfterUpdate?.Invoke(Time.deltaTime); } catch (Exception e) { Debug.LogException(e); }
            Broadcast(Ordered(), "LateUpdate");

            RunOnGUI();

            Object.ProcessPendingDestroys();
            try { AfterFrame?.Invoke(Time.frameCount); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Exécute plusieurs images.</summary>
        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        static void RunOnGUI()
        {
            var list = Ordered().Where(b => Messages.Find(b.GetType(), "OnGUI") != null).ToArray();
            if (list.Length == 0) { Input.ConsumeGuiEvents(); return; }
            var events = Input.ConsumeGuiEvents();
            var mp = Input.mousePosition;
            events.Add(new Event { type = EventType.Repaint, mousePosition = new Vector2(mp.x, Screen.height - mp.y) });
            foreach (var ev in events)
            {
                foreach (var b in list)
                {
                    if (!b.isActiveAndEnabled || !b.m_Started) continue;
                    if (b.useGUILayout)
                    {
                        Event.current = new Event(ev) { type = EventType.Layout };
                        Messages.Send(b, "OnGUI");
                        if (!b.isActiveAndEnabled) continue;
                    }
                    if (ev.type == EventType.Used) continue;
                    Event.current = ev;
                    Messages.Send(b, "OnGUI");
                }
            }
            Event.current = null;
        }

        /// <summary>Détruit chaque GameObject racine non marqué DontDestroyOnLoad ni HideFlags.DontSave (changement de scène).</summary>
        public static void UnloadScene()
        {
            foreach (var o in ObjectRegistry.OfType(typeof(GameObject)))
                if (o is GameObject g && Object.IsAlive(g) && g.transform.parent == null && !g.m_DontDestroyOnLoad
                    && (g.hideFlags & (HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild)) == 0)
                    Object.DestroyNow(g);
            Time.MarkLevelLoad();
        }

        /// <summary>Remet le moteur à zéro (tests) : détruit tout, temps et entrées remis à l'origine.</summary>
        public static void Reset()
        {
            foreach (var o in ObjectRegistry.OfType(typeof(GameObject)))
                if (o is GameObject g && Object.IsAlive(g) && g.transform.parent == null) Object.DestroyNow(g);
            lock (gate) { behaviours.Clear(); invokes.Clear(); orderDirty = true; }
            Time.Reset();
            Input.Reset();
        }

        /// <summary>Envoie un message à un argument à un MonoBehaviour (OnTriggerEnter(Collider), OnCollisionEnter(Collision)...), s'il l'implémente ; comme Unity, aussi aux composants désactivés d'un GameObject actif.</summary>
        public static bool SendMessage(Component target, string methodName, object argument)
        {
            if (target is MonoBehaviour mb && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy) return Messages.SendWithArg(mb, methodName, argument);
            return false;
        }
        /// <summary>Envoie ce message à tous les MonoBehaviour actifs d'un GameObject.</summary>
        public static void SendMessageToAll(GameObject target, string methodName, object argument)
        {
            if (!Object.IsAlive(target)) return;
            foreach (var c in target.m_Components.ToArray())
                if (c is MonoBehaviour mb && Object.IsAlive(mb) && target.activeInHierarchy) Messages.SendWithArg(mb, methodName, argument);
        }

        // ---- Invoke ------------------------------------------------------------------------
        class PendingInvoke { public MonoBehaviour target; public string method; public float time; public float repeat; }
        static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay, float repeat)
        {
            lock (gate) invokes.Add(new PendingInvoke { target = mb, method = method, time = Time.time + Math.Max(0f, delay), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            lock (gate) invokes.RemoveAll(i => ReferenceEquals(i.target, mb) && (method == null || i.method == method));
        }
        internal static bool IsInvoking(MonoBehaviour mb, string method)
        {
            lock (gate) return invokes.Any(i => ReferenceEquals(i.target, mb) && (method == null || i.method == method));
        }
        static void RunInvokes()
        {
            PendingInvoke[] due;
            lock (gate)
            {
                invokes.RemoveAll(i => i.target.m_Destroyed);
                due = invokes.Where(i => i.time <= Time.time + 1e-6f).ToArray();
            }
            foreach (var i in due)
            {
                if (i.repeat > 0f) i.time += i.repeat;
                else lock (gate) invokes.Remove(i);
                if (i.target.isActiveAndEnabled || i.repeat <= 0f) Messages.Send(i.target, i.method);
            }
        }
    }
}
