/*
 * Runs an end-of-round sequence driven by a cruelty gauge (Gore.Level). Desertion.Update is called
 * with the CreatureManager, follows the current level id, and marks the exorcists as gone once the
 * gauge reaches Threshold. When the gauge is full it then starts a pyre collapse, and it plays
 * timed HUD messages and effects measured from DesertedAt. The flags, timestamps and a bit mask of
 * steps already played are static and shared; Reset clears them, removes walking NPCs and restores
 * the music. LateUpdate moves NpcExodus walkers along their paths and lowers the background music
 * sources.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix;

// Fin de manche : quand la jauge de cruaute atteint le seuil, les exorcistes s'en vont,
// le bucher s'eteint, le voile bleu tombe et la musique de fond s'eteint. Quand la jauge
// est pleine, le bucher s'effondre et un second cercle impie s'ouvre.
internal static class Desertion
{
    // Delais (s) apres le depart : bucher eteint, voile tombe ; ecart minimal avant l'effondrement.
    internal const float PyreOutDelay = 3.5f;
    /// <summary>
    /// BarrierDelay also serves as the display time of the veil message in Timeline.
    /// </summary>
    internal const float BarrierDelay = 5.5f;
    /// <summary>
    /// The collapse may only start this many seconds after the desertion; StartCollapse moves
    /// DesertedAt back by this amount when it runs without a prior desertion.
    /// </summary>
    internal const float CollapseMinGap = 8f;
    internal const float CollapseCrack = 1.8f;
    internal const float CollapseBlast = 2.5f;
    /// <summary>
    /// The collapse message (bit 64) comes CollapseReveal + 2.2 s after CollapsedAt, so a collapse
    /// at t = 100 shows it at t = 104.9.
    /// </summary>
    internal const float CollapseReveal = 2.7f;

    /// <summary>
    /// Id of the level being followed; null after Reset, so the next valid frame sets it again and
    /// restarts the 5 s wait.
    /// </summary>
    private static string level;
    /// <summary>
    /// Time the current level id was first seen; Update does nothing until 5 s after it.
    /// </summary>
    private static float levelT0;
    /// <summary>
    /// Earliest time the "pyre no longer fed" hint may show again; 0 lets it show at once.
    /// </summary>
    private static float pyreHintT;
    /// <summary>
    /// Bit mask of timeline steps already played: 1 pyre out, 2 veil fallen, 4 last hint, 64
    /// collapse message.
    /// </summary>
    private static int said;

    /// <summary>
    /// A missing DepartExorcistes setting turns the feature off.
    /// </summary>
    internal static bool Enabled =>
        Gore.Enabled && Cfg.DepartExorcistes != null && Cfg.DepartExorcistes.B;

    /// <summary>
    /// Defaults to 0.75 without a setting; otherwise clamped, so 1.2 becomes 0.99 and 0 becomes
    /// 0.05.
    /// </summary>
    internal static float Threshold =>
        Cfg.DepartSeuil == null ? 0.75f : Mathf.Clamp(Cfg.DepartSeuil.V, 0.05f, 0.99f);

    internal static bool Deserted { get; private set; }
    internal static bool Collapsed { get; private set; }
    /// <summary>
    /// -1 while no desertion has happened; Reset puts both times back to -1.
    /// </summary>
    internal static float DesertedAt = -1f;
    internal static float CollapsedAt = -1f;

    /// <summary>
    /// Both elapsed times read -1 while their flag is false.
    /// </summary>
    internal static float SinceDesert => Deserted ? Time.time - DesertedAt : -1f;
    internal static float SinceCollapse => Collapsed ? Time.time - CollapsedAt : -1f;
    /// <summary>
    /// With a desertion at t = 10, PyreDead turns true at 13.5 and BarriersDown at 15.5.
    /// </summary>
    internal static bool PyreDead => Deserted && SinceDesert >= PyreOutDelay;
    internal static bool BarriersDown => Deserted && SinceDesert >= BarrierDelay;

    // Assombrissement progressif sur 7 s apres le depart des exorcistes.
    internal static float Gloom => Deserted ? Mathf.Clamp01(SinceDesert / 7f) : 0f;

    internal static void Update(CreatureManager m)
    {
        // The sequence needs an active manager, a run inside a level and a finished level
        // generation.
        bool ok = m.Active && SemiFunc.RunIsLevel()
            && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
        if (!ok || !Enabled)
        {
            // Off a level, a non-host clears Gore.LevelId, so the gauge must report again for the
            // next level before anything fires; the host keeps its value.
            if (!ok) Gore.LevelId = m.IsHost ? Gore.LevelId : null;
            // Reset runs only when there is state to clear, so it does not log and restore music
            // on every idle frame.
            if (Deserted || Collapsed || level != null) Reset();
            return;
        }
        string id = CreatureManager.CurrentLevelId();
        // A new level id clears all state and restarts the grace clock.
        if (id != level) { Reset(); level = id; levelT0 = Time.time; }

        float now = Time.time;
        if (now - levelT0 < 5f) return;      // le rituel de commencement a son temps
        // This blocks a gauge value left from the previous level from triggering the sequence.
        if (Gore.LevelId != id) return;      // la jauge n'a pas encore rejoint cette manche

        // The 0.0005 tolerance lets a gauge at 0.7496 count for a 0.75 threshold.
        if (!Deserted && Gore.Level >= Threshold - 0.0005f) Begin(m);
        // Checked after Begin in the same frame, yet SinceDesert is then 0, so desertion and
        // collapse cannot happen together; the collapse waits at least 8 s.
        if (Deserted && !Collapsed && Gore.Full && SinceDesert >= CollapseMinGap) StartCollapse();
        // Timeline runs each frame while deserted; Say makes each step fire once.
        if (Deserted) Timeline(m, now);
    }

    internal static void Reset()
    {
        if (Deserted) Plugin.Log.LogInfo("Creature : [Desertion] nouvelle manche : exorcistes de retour");
        Collapsed = Deserted = false;
        DesertedAt = CollapsedAt = -1f;
        said = 0;
        level = null;
        pyreHintT = 0f;
        NpcExodus.Clear();
        Desertion.Music.Restore();
    }

    private static void Begin(CreatureManager m)
    {
        Deserted = true;
        DesertedAt = Time.time;
        said = 0;
        Plugin.Log.LogInfo($"Creature : [Desertion] cruaute {Gore.Level * 100f:0} % : les exorcistes s'en vont, le bucher s'eteint, le voile va tomber");
        Hud.Message("Les exorcistes : \"Ça dégénère ici, on n'a pas signé pour ça.\"", 6.5f);
        DesertSfx.Knell();
    }

    internal static void StartCollapse()
    {
        if (Collapsed) return;
        // A collapse without a desertion first marks one, dated CollapseMinGap back so PyreDead
        // and BarriersDown hold at once. said = 191 sets every low bit except 64, which skips the
        // earlier steps and leaves only the collapse message.
        if (!Deserted) { Deserted = true; DesertedAt = Time.time - CollapseMinGap; said = 191; }
        Collapsed = true;
        CollapsedAt = Time.time;
        Plugin.Log.LogInfo("Creature : [Desertion] jauge pleine : le bucher s'effondre, un second cercle impie s'ouvre");
        Pyre.BeginCollapse();
    }

    /// <summary>
    /// Fires act the first time now reaches at for a bit not yet in said; the bit is set before act
    /// runs.
    /// </summary>
    private static void Say(int bit, float at, float now, System.Action act)
    {
        if ((said & bit) != 0 || now < at) return;
        said |= bit;
        act();
    }

    // Le recit chronometre, propre aux deux audiences (creature et joueur).
    private static void Timeline(CreatureManager m, float now)
    {
        // The local creature and the players get different wording, and some messages go to
        // players only.
        bool creature = m.IsLocalCreature;
        float t0 = DesertedAt;
        // Steps are timed from DesertedAt: pyre out at +3.5 s, veil at +5.5 s, last hint at +11.5
        // s.
        Say(1, t0 + PyreOutDelay, now, () =>
        {
            Pyre.Extinguish();
            if (!creature) Hud.Message("Ce bûcher n'est plus alimenté.", 5f);
        });
        Say(2, t0 + BarrierDelay, now, () =>
        {
            DesertSfx.VeilFall();
            Hud.Message(creature
                ? "Les exorcistes ont fui : le voile bleu est tombé. Plus rien ne t'arrête."
                : "Le voile bleu est tombé. Plus aucun endroit n'est sûr.", BarrierDelay);
        });
        Say(4, t0 + BarrierDelay + 6f, now, () =>
        {
            if (!creature) Hud.Message("Il ne reste qu'une seule façon d'en finir...", 5f);
        });
        if (Collapsed)
        {
            Say(64, CollapsedAt + CollapseReveal + 2.2f, now, () =>
                Hud.Message(creature
                    ? "Leur bûcher s'est effondré : un second cercle impie s'ouvre à sa place. Tu le vois à travers les murs."
                    : "Le bûcher s'est effondré... un second cercle impie s'est ouvert à sa place.", 6f));
        }
        // The player-only repeated hint shows after step 1 while the pyre is out and not
        // collapsed, and only near a pyre.
        if (!creature && PyreDead && !Collapsed && now >= pyreHintT && (said & 1) != 0)
        {
            var lp = PlayerAvatar.instance;
            if (lp && !lp.isDisabled
                && Pyre.NearestPyre(lp.transform.position, out var pyre, out float radius))
            {
                Vector3 off = lp.transform.position - pyre;
                // Height is ignored, so only the ground distance is compared with the pyre radius
                // plus 2.2.
                off.y = 0f;
                if (off.magnitude < radius + 2.2f)
                {
                    // The next hint waits 30 s even if the player stays near the pyre.
                    pyreHintT = now + 30f;
                    Hud.Message("Ce bûcher n'est plus alimenté.", 4f);
                }
            }
        }
    }

    // Le silence actif : quand les exorcistes ont vraiment fui, la musique de la
    // maison est coupee. Jamais pendant le piege final.
    internal static void LateUpdate(CreatureManager m)
    {
        // Walkers are moved every LateUpdate, whether or not a desertion is under way.
        NpcExodus.Update();
        // The volume factor falls from 1 to 0 over 4.5 s: 0.5 at 2.25 s, 0 from 4.5 s. While
        // EndMusic.Hold is true during a desertion, the music is neither lowered nor restored.
        if (Deserted && m.Active && !EndMusic.Hold)
            Music.Duck(Mathf.Clamp01(1f - SinceDesert / 4.5f));
        else if (!Deserted)
            Music.Restore();
    }

    internal static string DebugLine()
    {
        if (!Enabled) return "Desertion : inactive (gore coupe ou reglage)";
        return $"Desertion : seuil {Threshold * 100f:0} %, " +
               (Deserted ? $"exorcistes partis depuis {SinceDesert:0} s" : "exorcistes presents") +
               (Collapsed ? $", bucher effondre depuis {SinceCollapse:0} s" : "") +
               $", {NpcExodus.Count} PNJ en route";
    }

    private static class Music
    {
        /// <summary>
        /// Base is the volume to scale from; Last is the volume this code wrote, -1 before the
        /// first write.
        /// </summary>
        private sealed class Src { public float Base, Last; }
        private static readonly Dictionary<AudioSource, Src> srcs = new();
        /// <summary>
        /// Unscaled time, so the scan rate does not depend on the game's time scale.
        /// </summary>
        private static float scanAt;

        internal static void Duck(float k)
        {
            // rescan lent : une seule fois par seconde environ
            if (Time.unscaledTime >= scanAt)
            {
                scanAt = Time.unscaledTime + 1f;
                var beds = new List<Component>();
                foreach (var x in Object.FindObjectsByType<LevelMusic>(FindObjectsSortMode.None)) beds.Add(x);
                foreach (var x in Object.FindObjectsByType<ConstantMusic>(FindObjectsSortMode.None)) beds.Add(x);
                foreach (var bed in beds)
                {
                    if (!bed) continue;
                    // Children that are turned off are included; a source already tracked keeps
                    // its Base.
                    foreach (var s in bed.GetComponentsInChildren<AudioSource>(true))
                        if (s && !srcs.ContainsKey(s))
                            srcs[s] = new Src { Base = s.volume, Last = -1f };
                }
            }
            foreach (var kv in srcs)
            {
                var s = kv.Key;
                if (!s) continue;
                var v = kv.Value;
                // A volume that differs from the last one written was changed elsewhere and
                // becomes the new base: with Base 0.8 and k 0.5 the code wrote 0.4; if the game
                // sets 0.6, Base becomes 0.6 and 0.3 is written.
                if (Mathf.Abs(s.volume - v.Last) > 0.0005f) v.Base = s.volume; // change hors de moi
                s.volume = v.Base * k;
                v.Last = s.volume;
                // Near zero the source is also muted, which Restore undoes.
                if (k <= 0.001f && !s.mute)
                {
                    s.mute = true;
                    Plugin.Log.LogInfo($"Creature : [Desertion] musique de fond '{s.name}' coupee");
                }
            }
        }

        /// <summary>
        /// Gives each tracked source back its Base volume, unmutes it and forgets it, so the next
        /// Duck builds a new list.
        /// </summary>
        internal static void Restore()
        {
            if (srcs.Count == 0) return;
            foreach (var kv in srcs)
                if (kv.Key) { kv.Key.mute = false; kv.Key.volume = kv.Value.Base; }
            srcs.Clear();
        }
    }
}

// Un PNJ qui s'en va a pied : sans controleur le jeu ne le deplace pas, on lui donne un
// itineraire. Deux sorties :
//  - par le teleporteur de la chapelle : flash local du rayon, son et eclats, puis retire ;
//  - hors de la salle : retire des qu'il n'est plus vu, ou dans une petite fumee apres 6 s.
internal static class NpcExodus
{
    /// <summary>
    /// State of one departing NPC, moved by NpcExodus.Update and removed through Kill or Clear.
    /// </summary>
    private sealed class Walker
    {
        public GameObject Root;
        public Transform Visual;
        public Animator Anim;
        public Renderer[] Rends;
        public readonly List<Vector3> Path = new();
        /// <summary>
        /// Index of the next Path point to reach.
        /// </summary>
        public int Idx;
        /// <summary>
        /// Start is when walking begins after the delay; Arrived stays -1 until the last point is
        /// reached.
        /// </summary>
        public float Start, Arrived = -1f;
        public float Speed, Yaw;
        /// <summary>
        /// Born drives the hesitation sway and the 45 s limit.
        /// </summary>
        public float VisY0, Born;
        public bool ViaPod;          // sortie par le teleporteur de la chapelle
        public Vector3 Pod;          // position du teleporteur
        public string Name;          // nom pour le journal
    }

    internal static int Count => list.Count;

    // ---- prise en charge : le PNJ devient PUREMENT visuel ----
    internal static void Take(GameObject root, Transform visual, string name, Vector3 exit, bool viaPod, float delay)
    {
        if (!root) return;
        try
        {
            // Unparented with its world position kept, so it no longer follows what held it.
            root.transform.SetParent(null, true);
            // plus un seul collider
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
                if (c) Object.Destroy(c);

            var w = new Walker
            {
                Root = root, Visual = visual, Name = name,
                Start = Time.time + delay, Born = Time.time,
                Speed = Random.Range(1.55f, 1.85f),
                ViaPod = viaPod
            };
            var anim = root.GetComponentInChildren<Animator>(true);
            w.Anim = anim;
            w.Rends = root.GetComponentsInChildren<Renderer>(true);
            w.Yaw = root.transform.eulerAngles.y;
            w.VisY0 = visual ? visual.localPosition.y : 0f;
            Vector3 from = root.transform.position;
            // With viaPod but no first telepod, the given exit is kept.
            if (viaPod && Telepods.Pods[0] != null)
            {
                w.Pod = Telepods.Pods[0].Pos;
                exit = w.Pod;
            }
            BuildPath(w, from, exit, viaPod);
            list.Add(w);
            Plugin.Log.LogInfo($"Creature : [Desertion] {name} s'en va " +
                $"({(viaPod ? "teleporteur de la chapelle" : "hors de la salle")}, {w.Path.Count} points)");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Creature : [Desertion] depart de {name} : {e.Message}");
            // When setup fails, the NPC object is destroyed instead of being left behind.
            if (root) Object.Destroy(root);
        }
    }

    // Itineraire : vers le teleporteur, trois points dans le repere du camion des exorcistes ;
    // sinon le chemin du NavMesh, ou tout droit a defaut.
    private static void BuildPath(Walker w, Vector3 from, Vector3 to, bool viaPod)
    {
        w.Path.Clear();
        var truck = ExorcistTruck.Truck;
        if (viaPod && truck)
        {
            Vector3 lf = truck.InverseTransformPoint(from);
            Vector3 lt = truck.InverseTransformPoint(to);
            w.Path.Add(truck.TransformPoint(new Vector3(lf.x, lf.y, lf.z * 0.25f)));
            w.Path.Add(truck.TransformPoint(new Vector3(lt.x, lf.y, lt.z * 0.25f)));
            w.Path.Add(to);
            return;
        }
        var nav = new NavMeshPath();
        // Both ends are snapped to the NavMesh within 2 and 3 units; corner 0 is the start, so it
        // is skipped.
        if (NavMesh.SamplePosition(from, out var h0, 2f, NavMesh.AllAreas)
            && NavMesh.SamplePosition(to, out var h1, 3f, NavMesh.AllAreas)
            && NavMesh.CalculatePath(h0.position, h1.position, NavMesh.AllAreas, nav)
            && nav.status != NavMeshPathStatus.PathInvalid && nav.corners.Length > 1)
        {
            for (int i = 1; i < nav.corners.Length; i++) w.Path.Add(nav.corners[i]);
            return;
        }
        // Without a usable NavMesh path the walker goes in a straight line.
        w.Path.Add(to);
    }

    // Avance chaque marcheur le long de son itineraire et le retire une fois arrive.
    internal static void Update()
    {
        if (list.Count == 0) return;
        float now = Time.time;
        float dt = Time.deltaTime;
        // Walks the list backwards, because Kill and broken roots remove the entry at n.
        for (int n = list.Count - 1; n >= 0; n--)
        {
            var w = list[n];
            if (!w.Root) { list.RemoveAt(n); continue; }
            Transform t = w.Root.transform;

            if (w.Visual)   // le visuel redescend doucement a sa hauteur de repos
            {
                Vector3 v = w.Visual.localPosition;
                // The visual sinks back to local height 0 at 0.4 units per second.
                v.y = Mathf.MoveTowards(v.y, 0f, dt * 0.4f);
                w.Visual.localPosition = v;
            }

            if (now < w.Start) // le petit geste d'hesitation avant le depart
            {
                // Before leaving, the NPC sways ±18° around its yaw, about once per second.
                float s = Mathf.Sin((now - w.Born) * 7f) * 18f;
                t.rotation = Quaternion.Euler(0f, w.Yaw + s, 0f);
                SetMoving(w, false);
                continue;
            }

            if (w.Arrived < 0f && w.Idx < w.Path.Count)
            {
                Vector3 tgt = w.Path[w.Idx];
                Vector3 pos = t.position;
                Vector3 d = new Vector3(tgt.x - pos.x, 0f, tgt.z - pos.z);
                float step = w.Speed * dt;
                // Within one step plus 0.05 the NPC snaps onto the point to avoid overshooting,
                // taking half the height difference.
                if (d.magnitude <= step + 0.05f)
                {
                    t.position = new Vector3(tgt.x, Mathf.Lerp(pos.y, tgt.y, 0.5f), tgt.z);
                    w.Idx++;
                }
                else
                {
                    Vector3 dir = d.normalized;
                    // Height follows at 1.5 units per second, and the heading turns at up to 360°
                    // per second.
                    float y = Mathf.MoveTowards(pos.y, tgt.y, dt * 1.5f);
                    t.position = new Vector3(pos.x + dir.x * step, y, pos.z + dir.z * step);
                    float want = Quaternion.LookRotation(dir).eulerAngles.y;
                    w.Yaw = Mathf.MoveTowardsAngle(w.Yaw, want, 360f * dt);
                    t.rotation = Quaternion.Euler(0f, w.Yaw, 0f);
                }
                SetMoving(w, true);
                if (w.Idx >= w.Path.Count) w.Arrived = now;
            }
            else if (w.Arrived < 0f) w.Arrived = now;

            if (w.Arrived >= 0f)
            {
                SetMoving(w, false);
                float waited = now - w.Arrived;
                if (w.ViaPod)
                {
                    // Arrive au teleporteur de la chapelle : flash local du rayon, son,
                    // eclats blancs, puis le PNJ est retire.
                    if (waited >= 0.7f)
                    {
                        Telepods.FlashLocal(0);
                        DesertSfx.Teleport(w.Pod);
                        Sparks(w.Root.transform.position);
                        Kill(w, n);
                    }
                }
                else if (!Seen(w) || waited > 6f)
                {
                    if (Seen(w)) HolyFire.SmokeOut(w.Root.transform.position + Vector3.up * 0.8f, 1.2f);
                    Kill(w, n);
                }
            }
            else if (now - w.Born > 45f)
            {
                Kill(w, n);          // filet de securite
            }
        }
    }

    // Visible par n'importe quelle camera.
    private static bool Seen(Walker w)
    {
        var rends = w.Rends;
        if (rends == null) return false;
        foreach (var r in rends)
            if (r && r.enabled && r.isVisible) return true;
        return false;
    }

    // Eclats gris-blanc vers le haut.
    private static void Sparks(Vector3 at)
    {
        for (int k = 0; k < 18; k++)
            HolyFire.Spark(at + Vector3.up * Random.Range(0.1f, 1.6f) + Random.insideUnitSphere * 0.25f,
                Vector3.up * Random.Range(0.4f, 1.6f) + Random.insideUnitSphere * 0.4f,
                Random.Range(0.5f, 1.2f), Random.Range(0.010f, 0.02f),
                new Color(0.75f, 0.75f, 0.8f));
    }

    /// <summary>
    /// i must be the walker's current list index, as Update passes it.
    /// </summary>
    private static void Kill(Walker w, int i)
    {
        Plugin.Log.LogInfo($"Creature : [Desertion] {w.Name} a quitte la carte");
        if (w.Root) Object.Destroy(w.Root);
        list.RemoveAt(i);
    }

    private static readonly List<Walker> list = new();
    internal static void Clear()
    {
        foreach (var w in list) if (w.Root) Object.Destroy(w.Root);
        list.Clear();
    }

    /// <summary>
    /// Sets Moving only when the controller declares a bool parameter by that name, so animators
    /// without it are left alone.
    /// </summary>
    private static void SetMoving(Walker w, bool v)
    {
        var a = w.Anim;
        if (!a || !a.runtimeAnimatorController) return;
        foreach (var p in a.parameters)
            if (p.type == AnimatorControllerParameterType.Bool && p.name == "Moving")
            {
                a.SetBool("Moving", v);
                return;
            }
    }
}
