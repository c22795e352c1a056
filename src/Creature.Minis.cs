/*
 * Runs a pool of small hunters that the host simulates and every client only copies and draws. On
 * the host, HostUpdate moves each entry through Away, Wander, Chase and Carry. It places the entry
 * on the NavMesh, walks it corner by corner, and senses players and bots. When a target is close
 * enough it builds a carry polyline, and HostFixedUpdate drags the victim's rigidbody along it on
 * every physics step. The static List is the shared state: the host broadcasts it every 0.1 s and
 * reliably on each transition, OnSync replaces the client copy, and LateUpdate, OnFx and OnGUI
 * render models, flashes, aura, the possession screen and a debug radar from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace NorteRix
{
    // ═══════════════════════════════════════════════════════════════════════
    //  MINIS - LES CHASSEURS ORANGE
    //  Des mini-monstres laches dans la carte en renfort (config).
    //  Chacun rode la carte: s'il repere un explorateur il le chasse, le
    //  chope et l'emmene le long d'un trajet NavMesh, puis le relache.
    //  La victime perd ses controles (ecran orange).
    //  Lueur orange sur la victime = apercu reserve a la creature et a la
    //  vue debug.  Une lampe torche braquee assez longtemps les dissipe;
    //  ils reviennent plus tard.
    //  Tout l'etat est dans la liste de l'hote: les autres machines ne font
    //  que copier et dessiner (rotation EnemyRobe, yeux orange, ecran).
    // ═══════════════════════════════════════════════════════════════════════
    internal static class Minis
    {
        /// <summary>
        /// Byte-backed so Broadcast can pack states into a byte array; OnSync casts the bytes back,
        /// so the numeric order of these values is part of the network format.
        /// </summary>
        internal enum St : byte { Away = 0, Wander, Chase, Carry }

        /// <summary>
        /// One hunter. Fields up to the "local" marker are host simulation state, of which only Id,
        /// Pos, Yaw, State and Carry are replicated; the fields after it are per-client rendering
        /// state that the network never touches.
        /// </summary>
        internal class Mini
        {
            /// <summary>
            /// Issued by the host from nextId; clients match their entries to incoming sync data by
            /// this value alone.
            /// </summary>
            public int Id;
            public St State = St.Away;
            public Vector3 Pos;
            public float Yaw;
            public int Carry;            // actor (> 0) ou bot (< 0) emmene, 0 = personne
            /// <summary>
            /// Id being chased (actor above 0, bot below 0), or 0; every exit from Chase sets it
            /// back to 0.
            /// </summary>
            public int Target;
            /// <summary>
            /// NavMesh corners still to walk, without the start corner; PathI indexes the next one
            /// and Move advances it.
            /// </summary>
            public readonly List<Vector3> Path = new List<Vector3>();
            public int PathI;
            public float T;              // timer provisoire (errance)
            /// <summary>
            /// Countdown to the next path recomputation toward the moving target while chasing,
            /// reset to 0.4 s.
            /// </summary>
            public float RepathT;
            /// <summary>
            /// Seconds without sensing the target, added in 0.2 s steps at each sense check; above
            /// 4 the chase is abandoned.
            /// </summary>
            public float LostT;
            /// <summary>
            /// Time.time at which an Away entry tries to place itself again; Dispel sets it from
            /// its back delay.
            /// </summary>
            public float BackAt;
            public float LampT;          // cumul de lampe braquee
            /// <summary>
            /// Throttles Detect and Senses to one check every 0.2 s instead of every frame.
            /// </summary>
            public float SenseT;
            public float CarryT;         // duree totale de la prise
            /// <summary>
            /// Every 4 s of carry the body position is compared with StuckRef; if it moved less
            /// than 0.6 m the carry ends as blocked.
            /// </summary>
            public float StuckT;
            public Vector3 StuckRef;
            /// <summary>
            /// Final sampled point of the current path or the carry destination; only read by the
            /// debug drawing.
            /// </summary>
            public Vector3 Dest;
            // couloir de transport (hote): polyligne suivie par le point de
            // traction; la progression avance tant que le corps suit.
            public readonly List<Vector3> CarryLine = new List<Vector3>();
            /// <summary>
            /// Traction point at distance CarryS along CarryLine; CarryDir is the direction of the
            /// segment it lies on and is used to turn the body.
            /// </summary>
            public Vector3 CarryPoint;
            public Vector3 CarryDir;
            /// <summary>
            /// Distance already covered along CarryLine, kept between 0 and CarryLen.
            /// </summary>
            public float CarryS;
            public float CarryLen;
            // local
            public GameObject Vis;
            public Animator Anim;
            public Light Eye;
            /// <summary>
            /// Rotation of the source model root relative to its monster, applied after the yaw so
            /// the copy faces the way the original does.
            /// </summary>
            public Quaternion RotOffset = Quaternion.identity;
            /// <summary>
            /// Full-size scale computed in Build; the shown scale is this times a smoothstep of
            /// VisK, so the model grows in and shrinks out.
            /// </summary>
            public Vector3 BaseScale;
            /// <summary>
            /// Height from the model's feet to its lowest renderer bound, scaled, so the bottom of
            /// the scaled model sits on Pos.
            /// </summary>
            public float FootLift;
            /// <summary>
            /// Fade factor from 0 to 1 that drives scale, activation and eye intensity.
            /// </summary>
            public float VisK;
            public float ShownYaw;
            /// <summary>
            /// MiniTaille at build time; if the config later differs by more than 0.01 the model is
            /// rebuilt.
            /// </summary>
            public float BuiltSize;
            /// <summary>
            /// Smoothed displayed position; when ShownInit is false the next frame snaps it to Pos
            /// instead of easing.
            /// </summary>
            public Vector3 ShownPos;
            public bool ShownInit;
            /// <summary>
            /// Last state seen by the visuals, so the animator trigger fires once on entering Chase
            /// rather than every frame.
            /// </summary>
            public St ShownState = St.Away;
        }

        /// <summary>
        /// Authoritative on the host; on clients OnSync overwrites it from broadcasts.
        /// </summary>
        internal static readonly List<Mini> List = new List<Mini>();
        private static int nextId = 1;
        /// <summary>
        /// Id to Time.time before which that explorer cannot be chosen again; EndCarry writes it
        /// and Catchable reads it.
        /// </summary>
        private static readonly Dictionary<int, float> immuneUntil = new Dictionary<int, float>();
        /// <summary>
        /// levelT counts active-level seconds to gate the first spawn; syncT counts down to the
        /// next 10 Hz broadcast.
        /// </summary>
        private static float levelT, syncT;
        private static bool spawnedForLevel;
        /// <summary>
        /// Throttles aura captures in UpdateAura to one every 0.08 s.
        /// </summary>
        private static float auraT;
        /// <summary>
        /// Orange glow drawn around possessed victims; UpdateAura clears it unless the local player
        /// is the creature or the debug creature view is allowed.
        /// </summary>
        private static readonly GhostManager aura = new GhostManager(
            new Color(1f, 0.50f, 0.08f), () => 1.2f);
        internal static bool DebugView;       // apercu local des Minis (vue debug)
        internal static bool DebugFreeze;     // elles cessent de rechercher un trajet
        /// <summary>
        /// Reused by SetPath to avoid allocating a path per call; PickDestination uses its own
        /// instance.
        /// </summary>
        private static readonly NavMeshPath tmpPath = new NavMeshPath();
        private static Texture2D vignette;
        /// <summary>
        /// Time the local player was last grabbed; starting at -99 makes the grab flash in OnGUI
        /// zero until a real grab happens.
        /// </summary>
        private static float grabbedAt = -99f;
        /// <summary>
        /// Short-lived point lights from OnFx, faded and destroyed in LateUpdate.
        /// </summary>
        private static readonly List<Flash> flashes = new List<Flash>();
        /// <summary>
        /// T0 is the spawn time, Life the duration in seconds and Peak the starting intensity.
        /// </summary>
        private struct Flash { public Light L; public float T0, Life, Peak; }

        // ----------- nombre selon les renforts ---------
        // Renforts actives: autant de Minis que HostLogic.Renforts, plafonne
        // par la config.
        internal static int PlannedCount
        {
            // Returns 0 when the reinforcement toggle is missing or off; otherwise Renforts
            // clamped to 0..round(RenfortsMax), for example 5 reinforcements with a max of 3.4
            // gives 3.
            get
            {
                if (Cfg.RenfortsActifs == null || !Cfg.RenfortsActifs.B) return 0;
                return Mathf.Clamp(HostLogic.Renforts, 0, Mathf.RoundToInt(Cfg.RenfortsMax));
            }
        }
        /// <summary>
        /// Counts every entry not in Away, whether wandering, chasing or carrying.
        /// </summary>
        internal static int Present { get { int n = 0; foreach (var x in List) if (x.State != St.Away) n++; return n; } }

        /// <summary>
        /// True only when some entry in Carry holds this id; 0 is rejected first because Carry uses
        /// 0 for nobody.
        /// </summary>
        internal static bool IsPossessed(int id)
        {
            if (id == 0) return false;
            foreach (var x in List) if (x.State == St.Carry && x.Carry == id) return true;
            return false;
        }
        internal static bool LocalPossessed
        {
            // Also requires the local avatar to exist and be enabled, so a downed player is no
            // longer treated as possessed.
            get { return IsPossessed(Net.LocalActor) && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled; }
        }

        // ======================== reset / hote =================================

        internal static void Reset()
        {
            // Models are destroyed before the list is cleared; resetting spawnedForLevel lets the
            // next level spawn its first wave again.
            foreach (var x in List) DestroyVis(x);
            List.Clear(); levelT = syncT = 0f; spawnedForLevel = false;
            immuneUntil.Clear(); DebugView = false;
            aura.Clear();
            // Flash lights are scene objects, so they are destroyed here rather than just dropped
            // from the list.
            foreach (var f in flashes) if (f.L) UnityEngine.Object.Destroy(f.L.gameObject);
            flashes.Clear();
        }
        /// <summary>
        /// Clearing ShownInit and VisK means a rebuilt model starts invisible and snaps to its
        /// position instead of easing in from a stale one.
        /// </summary>
        private static void DestroyVis(Mini x)
        {
            if (x.Vis) UnityEngine.Object.Destroy(x.Vis);
            x.Vis = null; x.Anim = null; x.Eye = null; x.ShownInit = false; x.VisK = 0f;
        }

        // ======================== boucle hote ==================================

        internal static void HostUpdate(CreatureManager m, float dt)
        {
            // When the manager goes inactive the host empties its list and sends a reliable empty
            // sync, which makes OnSync on each client drop all its entries.
            if (!m.Active) { if (List.Count > 0) { Reset(); Broadcast(true); } return; }
            var lev = LevelGenerator.Instance;
            // Nothing runs until the level exists, since spawning needs its path points and
            // NavMesh.
            if (!lev || !lev.Generated) return;

            levelT += dt;
            // spawn initial des Minis apres le depart
            if (!spawnedForLevel && levelT >= Cfg.DelaiDepart + HostLogic.TutoHeld)
            {
                spawnedForLevel = true;
                int n = PlannedCount;
                for (int i = 0; i < n; i++) Add(m, null);
                if (n > 0)
                {
                    // Code 183 carries a text and a display time; the same code is sent to single
                    // actors elsewhere, here with target -1.
                    Net.Send(183, new object[] {
                        string.Format("{0} mini-monstre(s) rodent... S'ils t'attrapent, ils te possedent. Ta lampe les dissipe !", n),
                        7f }, -1, true);
                    Plugin.Log.LogInfo("Creature : [Mini] " + n + " mini-monstre(s) lache(s) dans la carte");
                }
            }

            // Read once per update; Wander and Chase entries vanish at round end, Carry entries
            // end their carry inside UpdateCarry.
            bool roundOver = m.Host.ExplorersWon || m.Host.CreatureWon;
            for (int i = List.Count - 1; i >= 0; i--)
            {
                var x = List[i];
                switch (x.State)
                {
                    case St.Away:
                        // Away entries retry placement once BackAt passes, but not after the round
                        // is decided.
                        if (!roundOver && Time.time >= x.BackAt) TryPlace(m, x, null);
                        break;
                    case St.Wander:
                    case St.Chase:
                        // fin de manche: ils disparaissent (sans conséquence)
                        if (roundOver) { Dispel(m, x, 9999f, "fin de manche", -1); break; }
                        // A lamp dispel consumes the whole update for that entry, so it neither
                        // moves nor senses that frame.
                        if (CheckLamps(m, x, dt)) break;
                        if (x.State == St.Wander) Wander(m, x, dt);
                        else Chase(m, x, dt);
                        break;
                    case St.Carry:
                        UpdateCarry(m, x, dt, roundOver);
                        break;
                }
            }

            syncT -= dt;
            // Unreliable state sync at 10 Hz, on top of the reliable sends made at each spawn,
            // dispel and grab.
            if (syncT <= 0f) { syncT = 0.1f; Broadcast(false); }
        }

        /// <summary>
        /// With a position it is placed at once or retried after 1 s; with null it stays Away and
        /// HostUpdate places it at a random spawn point.
        /// </summary>
        internal static Mini Add(CreatureManager m, Vector3? at)
        {
            var x = new Mini { Id = nextId++, State = St.Away, BackAt = Time.time };
            List.Add(x);
            if (at.HasValue) TryPlace(m, x, at);
            return x;
        }

        /// <summary>
        /// A requested point must have NavMesh within 4 m or placement is retried after 1 s; a
        /// failed random spawn is retried after 2 s. On success, chase, carry and lamp state are
        /// reset and the spawn effect and a reliable sync are sent.
        /// </summary>
        private static void TryPlace(CreatureManager m, Mini x, Vector3? at)
        {
            Vector3 pos;
            if (at.HasValue)
            {
                NavMeshHit h;
                if (!NavMesh.SamplePosition(at.Value, out h, 4f, Filter(m))) { x.BackAt = Time.time + 1f; return; }
                pos = h.position;
            }
            else if (!SpawnPoint(m, out pos)) { x.BackAt = Time.time + 2f; return; }
            x.Pos = pos; x.Yaw = UnityEngine.Random.Range(0f, 360f);
            x.State = St.Wander; x.T = 0f; x.Path.Clear(); x.PathI = 0;
            x.Target = 0; x.Carry = 0; x.LampT = 0f; x.LostT = 0f;
            // Effect kind 23 is drawn by OnFx as the small spawn glow.
            Net.Send(184, new object[] { (byte)23, pos, x.Id }, -1, true);
            Broadcast(true);
            Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " apparait en " + pos);
        }

        /// <summary>
        /// Sends the entry Away for back seconds and emits the dispel effect at half its height.
        /// The lamp message goes only to byActor when it is a player; bot lamps and other causes
        /// pass -1 or 0.
        /// </summary>
        private static void Dispel(CreatureManager m, Mini x, float back, string why, int byActor)
        {
            var at = x.Pos + Vector3.up * (Cfg.MiniTaille * 0.5f);
            x.State = St.Away; x.BackAt = Time.time + back; x.Path.Clear(); x.PathI = 0;
            x.Target = 0; x.Carry = 0; x.LampT = 0f;
            Net.Send(184, new object[] { (byte)21, at, x.Id }, -1, true);
            if (byActor > 0) Net.Send(183, new object[] { "Mini-monstre dissipe par ta lampe !", 2.5f }, byActor, true);
            Broadcast(true);
            Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " disparait (" + why + "), retour dans " + (back > 9000f ? "-" : back.ToString("0") + " s"));
        }

        /// <summary>
        /// Scores each level path point by the nearest explorer and the nearest present entry, with
        /// entry distances doubled. Points at or beyond MiniApparitionDistance are eligible; if
        /// none qualify the farthest-scoring point is used instead.
        /// </summary>
        private static bool SpawnPoint(CreatureManager m, out Vector3 pos)
        {
            pos = Vector3.zero;
            var lev = LevelGenerator.Instance;
            if (!lev || lev.LevelPathPoints == null || lev.LevelPathPoints.Count == 0) return false;
            var explorers = ExplorerPositions(m);
            var good = new List<Vector3>();
            Vector3 farRoom = Vector3.zero; float farD = -1f;
            for (int s = 0; s < lev.LevelPathPoints.Count; s++)
            {
                var lp = lev.LevelPathPoints[s];
                // The truck and the start room are never spawn points.
                if (!lp || lp.Truck || lp.inStartRoom) continue;
                var p = lp.transform.position;
                // pas dans la zone d'extraction
                if (ExtractionZone.Inside(p, 2f)) continue;
                float dMin = 9999f;
                for (int i = 0; i < explorers.Count; i++) dMin = Mathf.Min(dMin, Vector3.Distance(explorers[i], p));
                // A present entry 5 m away counts as 10 m, so other entries push spawns away less
                // strongly than explorers at the same distance.
                for (int i = 0; i < List.Count; i++) if (List[i].State != St.Away) dMin = Mathf.Min(dMin, Vector3.Distance(List[i].Pos, p) * 2f); // eviter de se regrouper
                if (dMin >= Cfg.MiniApparitionDistance) good.Add(p);
                if (dMin > farD) { farD = dMin; farRoom = p; }
            }
            // farD stays -1 only when every path point was filtered out, so this fails just when
            // no candidate exists at all.
            if (good.Count == 0 && farD < 0f) return false;
            Vector3 pick = good.Count > 0 ? good[UnityEngine.Random.Range(0, good.Count)] : farRoom;
            NavMeshHit h;
            // First tries a point jittered up to 1.5 m and sampled within 3 m, then falls back to
            // the path point itself within 5 m.
            if (!NavMesh.SamplePosition(pick + UnityEngine.Random.insideUnitSphere * 1.5f, out h, 3f, Filter(m)) &&
                !NavMesh.SamplePosition(pick, out h, 5f, Filter(m))) return false;
            pos = h.position;
            return true;
        }

        /// <summary>
        /// Positions of enabled players other than the creature player, plus every bot that TryGet
        /// still reports.
        /// </summary>
        private static List<Vector3> ExplorerPositions(CreatureManager m)
        {
            var l = new List<Vector3>();
            if (GameDirector.instance)
                foreach (var pa in GameDirector.instance.PlayerList)
                    if (pa && !pa.isDisabled && !(m.CreatureActor > 0 && Net.ActorOf(pa) == m.CreatureActor))
                        l.Add(pa.transform.position);
            foreach (int id in m.Bots.Ids())
            {
                Vector3 p; bool ck;
                if (m.Bots.TryGet(id, out p, out ck)) l.Add(p);
            }
            return l;
        }

        // ---------------------------- errance -----------------------------------

        private static void Wander(CreatureManager m, Mini x, float dt)
        {
            // DebugFreeze stops both moving and sensing while wandering.
            if (DebugFreeze) return;
            x.T -= dt;
            // Picks a new destination when the 8 to 16 s timer expires or the path is used up; a
            // failed path retries after 1 s.
            if (x.T <= 0f || x.PathI >= x.Path.Count)
            {
                x.T = UnityEngine.Random.Range(8f, 16f);
                if (!SetPath(m, x, WanderPoint(m, x.Pos))) x.T = 1f;
            }
            Move(m, x, Cfg.MiniVitesse * Puppets.MiniSlow(x.Id), dt);
            // ouie / vue
            x.SenseT -= dt;
            if (x.SenseT <= 0f)
            {
                x.SenseT = 0.2f;
                // Detect returns the nearest catchable id this entry senses, or 0.
                int id = Detect(m, x);
                if (id != 0)
                {
                    x.State = St.Chase; x.Target = id; x.LostT = 0f; x.RepathT = 0f;
                    Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " repere " + NameOf(m, id));
                }
            }
        }

        private static void Chase(CreatureManager m, Mini x, float dt)
        {
            Vector3 tp;
            // Drops back to Wander with T at 0, forcing a fresh wander path next update, when the
            // target turned immune, was grabbed by another entry, went into a rat hole or
            // disappeared.
            if (!Catchable(m, x.Target, x) || !PosOf(m, x.Target, out tp))
            {
                x.State = St.Wander; x.T = 0f; x.Target = 0; return;
            }
            x.SenseT -= dt;
            if (x.SenseT <= 0f)
            {
                x.SenseT = 0.2f;
                // chasing is true here, so the view cone is skipped and a chaser sees behind
                // itself as long as the line is clear.
                if (Senses(m, x, x.Target, tp, true)) x.LostT = 0f; else x.LostT += 0.2f;
            }
            // LostT grows by 0.2 per failed check, so it needs 21 consecutive failures, about 4.2
            // s, to exceed 4.
            if (x.LostT > 4f)
            {
                Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " a perdu " + NameOf(m, x.Target));
                x.State = St.Wander; x.T = 0f; x.Target = 0; return;
            }
            // The freeze check comes after sensing, so a frozen chaser can still lose its target.
            if (DebugFreeze) return;
            x.RepathT -= dt;
            // Repaths every 0.4 s toward the target's current feet position.
            if (x.RepathT <= 0f) { x.RepathT = 0.4f; SetPath(m, x, tp); }
            Move(m, x, Cfg.MiniVitesseChasse * Puppets.MiniSlow(x.Id), dt);
            // capture
            var d = tp - x.Pos;
            // Capture needs a horizontal gap within MiniCapture and less than 1.6 m of height
            // difference, so targets on another floor are not grabbed.
            if (new Vector3(d.x, 0, d.z).magnitude <= Cfg.MiniCapture && Mathf.Abs(d.y) < 1.6f)
                StartCarry(m, x, x.Target);
        }

        /// <summary>
        /// Players are scanned first, then bots; a candidate replaces the current best only when it
        /// is strictly closer and also sensed.
        /// </summary>
        private static int Detect(CreatureManager m, Mini x)
        {
            int best = 0; float bestD = 9999f;
            if (GameDirector.instance)
                foreach (var pa in GameDirector.instance.PlayerList)
                {
                    if (!pa) continue;
                    int id = Net.ActorOf(pa);
                    if (!Catchable(m, id, x)) continue;
                    var p = pa.transform.position;
                    float d = Vector3.Distance(p, x.Pos);
                    if (d < bestD && Senses(m, x, id, p, false)) { best = id; bestD = d; }
                }
            foreach (int id in m.Bots.Ids())
            {
                if (!Catchable(m, id, x)) continue;
                Vector3 p; bool ck;
                if (!m.Bots.TryGet(id, out p, out ck)) continue;
                float d = Vector3.Distance(p, x.Pos);
                if (d < bestD && Senses(m, x, id, p, false)) { best = id; bestD = d; }
            }
            return best;
        }

        // l'OUIE porte jusqu'a MiniOuie, sauf sur une cible cachee;
        // la VUE porte jusqu'a MiniVue: cone devant (hors chasse) + ligne degagee.
        private static bool Senses(CreatureManager m, Mini x, int id, Vector3 pos, bool chasing)
        {
            // Eye at 0.85 of the entry height, aimed at 0.8 m above the target's feet.
            var eye = x.Pos + Vector3.up * (Cfg.MiniTaille * 0.85f);
            var tgt = pos + Vector3.up * 0.8f;
            float dist = Vector3.Distance(eye, tgt);
            bool ducked;
            if (id > 0) ducked = m.Hidden.Contains(id);
            else { Vector3 d2; m.Bots.TryGet(id, out d2, out ducked); }
            // Hearing wins first: an unhidden target within MiniOuie is sensed even through walls.
            if (!ducked && dist <= Cfg.MiniOuie) return true;
            if (dist > Cfg.MiniVue) return false;
            // Small players can only be seen within 2.5 m, but hearing above still applies to them
            // if unhidden.
            if (id > 0 && Small.IsSmall(id) && dist > 2.5f) return false;   // de petite taille: quasi indetectable
            if (!chasing)
            {
                // cone: un chasseur ne voit pas ce qui passe dans son dos
                Vector3 fwd = Quaternion.Euler(0f, x.Yaw, 0f) * Vector3.forward;
                Vector3 to = tgt - eye; to.y = 0f;
                // A target less than 0.1 m away horizontally skips the cone test, since its flat
                // direction has no usable angle.
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > 70f) return false;
            }
            int mask = UnityEngine.LayerMask.GetMask("Default");
            return !Physics.Linecast(eye, tgt, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Rejections in order: id 0, rat hole, immunity, already carried by another entry, then
        /// kind-specific checks. DebugCatch passes null as self, so then every carrying entry
        /// counts.
        /// </summary>
        private static bool Catchable(CreatureManager m, int id, Mini self)
        {
            if (id == 0) return false;
            if (RatHoles.IsInside(id)) return false; // le joueur a filé dans un trou de rat: le mini perd sa piste
            float t;
            if (immuneUntil.TryGetValue(id, out t) && Time.time < t) return false;
            foreach (var x in List)
                if (!ReferenceEquals(x, self) && x.State == St.Carry && x.Carry == id) return false;
            if (id > 0)
            {
                if (m.CreatureActor > 0 && id == m.CreatureActor) return false;
                var p = Net.AvatarOf(id);
                // Players must exist, be enabled and have a tumble component, since the carry
                // works through it.
                return p && !p.isDisabled && p.tumble;
            }
            Vector3 p2; bool ck;
            // Bots must be known and not already under control.
            if (m.Bots.TryGet(id, out p2, out ck)) return !m.Bots.IsControlled(id);
            return false;
        }

        /// <summary>
        /// Feet position, used for chasing and distance checks, whereas BodyOf gives the point the
        /// carry works on.
        /// </summary>
        private static bool PosOf(CreatureManager m, int id, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (id > 0)
            {
                var p = Net.AvatarOf(id);
                if (!p) return false;
                pos = p.transform.position; return true;
            }
            bool ck; return m.Bots.TryGet(id, out pos, out ck);
        }

        // position du corps s'il est en tumble (rigidbody), sinon 0.8 m au-dessus des pieds
        private static bool BodyOf(CreatureManager m, int id, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (id > 0)
            {
                var p = Net.AvatarOf(id);
                if (!p) return false;
                pos = (p.tumble && p.tumble.isTumbling && p.tumble.rb) ? p.tumble.rb.position : p.transform.position + Vector3.up * 0.8f;
                return true;
            }
            bool ck;
            if (!m.Bots.TryGet(id, out pos, out ck)) return false;
            // Bots have no rigidbody here, so they always get the fixed 0.8 m lift.
            pos += Vector3.up * 0.8f;
            return true;
        }

        private static string NameOf(CreatureManager m, int id)
        {
            // Falls back to "joueur" plus the id when the avatar is gone.
            if (id > 0) { var p = Net.AvatarOf(id); return p ? p.playerName : ("joueur " + id); }
            return m.Bots.NameOf(id);
        }

        // ---------------------------- lampes ------------------------------------

        private static bool CheckLamps(CreatureManager m, Mini x, float dt)
        {
            int who = 0;
            bool lit = false;
            var eye = x.Pos + Vector3.up * (Cfg.MiniTaille * 0.5f);
            var fig = x.Pos + Vector3.up * (Cfg.MiniTaille * 0.85f);   // meme torse que la vue
            int mask = UnityEngine.LayerMask.GetMask("Default");
            if (GameDirector.instance)
                foreach (var pa in GameDirector.instance.PlayerList)
                {
                    if (!pa || pa.isDisabled) continue;
                    int id = Net.ActorOf(pa);
                    if (m.CreatureActor > 0 && id == m.CreatureActor) continue;
                    // un joueur possede ne dissipe rien avec sa lampe
                    if (IsPossessed(id)) continue;
                    var fl = pa.flashlightController;
                    if (!fl || !fl.LightActive || !fl.spotlight || !fl.spotlight.enabled) continue;
                    if (InBeam(fl.spotlight, eye, fig, mask)) { lit = true; who = id; break; }
                }
            // Bot lamps leave who at 0, so no player gets the dispel message.
            if (!lit)
                foreach (var l in m.Bots.Lamps())
                    if (InBeam(l, eye, fig, mask)) { lit = true; break; }
            x.LampT = lit ? x.LampT + dt : 0f;
            if (x.LampT < Cfg.MiniLampeTemps) return false;
            Dispel(m, x, Cfg.MiniRetourLampe, "lampe torche", who);
            return true;
        }

        /// <summary>
        /// Range falls back to 12 m when the light's range is 0.5 or less. The half-angle is at
        /// least 12 degrees: a 40 degree spot gives 20, a 16 degree spot gives 12, and non-spot
        /// lights use 25.
        /// </summary>
        private static bool InBeam(Light l, Vector3 a, Vector3 b, int mask)
        {
            if (!l) return false;
            float range = l.range > 0.5f ? l.range : 12f;
            float half = Mathf.Max(12f, l.type == LightType.Spot ? l.spotAngle * 0.5f : 25f);
            Vector3 o = l.transform.position, fwd = l.transform.forward;
            for (int i = 0; i < 2; i++)
            {
                var t = (i == 0 ? a : b);
                var to = t - o;
                if (to.magnitude > range) continue;
                if (Vector3.Angle(fwd, to) > half) continue;
                // A point behind a wall is skipped, but the other point can still count.
                if (Physics.Linecast(o, t, mask, QueryTriggerInteraction.Ignore)) continue; // un mur coupe le rayon
                return true;
            }
            return false;
        }

        // ======================== possession (hote) ============================

        private static void StartCarry(CreatureManager m, Mini x, int id)
        {
            Vector3 from;
            if (!BodyOf(m, id, out from)) return;
            Vector3 dest; Vector3[] corners;
            if (!PickDestination(m, from, out dest, out corners))
            {
                Plugin.Log.LogWarning("Creature : [Mini] #" + x.Id + " : aucun trajet trouve pour emmener " + NameOf(m, id));
                Dispel(m, x, Cfg.MiniRetour, "pas de trajet", -1);
                return;
            }
            if (id < 0 && !m.Bots.Control(id, dest)) { Dispel(m, x, Cfg.MiniRetour, "bot hors NavMesh", -1); return; }
            x.State = St.Carry; x.Carry = id; x.Target = 0; x.CarryT = 0f;
            x.StuckT = 0f; x.StuckRef = from; x.Dest = dest;
            // la ligne de transport part du corps puis suit les coins du
            // trajet, 0.9 m au-dessus du sol
            x.CarryLine.Clear();
            x.CarryLine.Add(from);
            // Example: body (0,0.8,0) and corners (0,0,0),(10,0,0),(10,0,5) give a line
            // (0,0.8,0),(10,0.9,0),(10,0.9,5) about 15 m long.
            for (int i = 1; i < corners.Length; i++) x.CarryLine.Add(corners[i] + Vector3.up * 0.9f);
            x.CarryLen = 0f;
            for (int i = 1; i < x.CarryLine.Count; i++)
                x.CarryLen += Vector3.Distance(x.CarryLine[i - 1], x.CarryLine[i]);
            x.CarryS = 0f;
            x.CarryPoint = from; x.CarryDir = Vector3.forward;
            x.Path.Clear(); x.PathI = 0;
            string who = NameOf(m, id);
            // Effect kind 22 carries the victim id so the victim's own client can play the impact.
            Net.Send(184, new object[] { (byte)22, from, id }, -1, true);
            if (id > 0) Net.Send(183, new object[] { "Un mini-monstre te POSSEDE ! Il t'emmene quelque part...", 4f }, id, true);
            // The creature player is told which explorer is taken, unless it is the victim itself.
            if (m.CreatureActor > 0 && m.CreatureActor != id)
                Net.Send(183, new object[] { "Un mini-monstre possede " + who + " : suis l'aura orange !", 4f }, m.CreatureActor, true);
            Broadcast(true);
            Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " POSSEDE " + who + ", trajet " + x.CarryLen.ToString("0") + " m vers " + dest);
        }

        // vrai si le trajet passe dans la zone d'extraction (quand elle est interdite)
        private static bool CrossesZone(Vector3[] c)
        {
            // Only matters while the extraction zone is forbidden; otherwise every path passes.
            if (c == null || !ExtractionZone.Forbids) return false;
            for (int i = 0; i + 1 < c.Length; i++)
            {
                float seg = Vector3.Distance(c[i], c[i + 1]);
                // Samples every 0.4 m or less; a 1 m segment gives 3 steps and 4 sampled points
                // including both ends.
                int steps = Mathf.Max(1, Mathf.CeilToInt(seg / 0.4f));
                for (int k = 0; k <= steps; k++)
                    if (ExtractionZone.Inside(Vector3.Lerp(c[i], c[i + 1], k / (float)steps), 0.3f)) return true;
            }
            return false;
        }

        // Destination de possession: un point du parcours entre MiniTrajetMin et
        // MiniTrajetMax, hors extraction, atteignable par un trajet complet.
        // La premiere passe refuse un trajet qui traverse l'extraction; la
        // seconde elargit la bande de distance et l'accepte.
        private static bool PickDestination(CreatureManager m, Vector3 from, out Vector3 dest, out Vector3[] corners)
        {
            // The start must have NavMesh within 3 m of the body. Each tier makes up to 14 random
            // picks, and a pick must yield a complete path with at least two corners.
            dest = from; corners = null;
            int area = Filter(m);
            NavMeshHit a;
            if (!NavMesh.SamplePosition(from, out a, 3f, area)) return false;
            var lev = LevelGenerator.Instance;
            var pts = lev ? lev.LevelPathPoints : null;
            var path = new NavMeshPath();
            float minD = Cfg.MiniTrajetMin;
            // maxD is kept at least 1 m above minD so the band is never empty.
            float maxD = Mathf.Max(Cfg.MiniTrajetMin + 1f, Cfg.MiniTrajetMax);
            for (int tier = 0; tier < 2; tier++) // deuxieme passe: quasi n'importe quoi d'accessible
            {
                for (int tries = 0; tries < 14 && pts != null && pts.Count > 0; tries++)
                {
                    var lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                    if (!lp || lp.Truck) continue;
                    float d = Vector3.Distance(lp.transform.position, from);
                    if (d < minD || d > maxD) continue;
                    if (ExtractionZone.Inside(lp.transform.position, 1f)) continue;
                    NavMeshHit b;
                    if (!NavMesh.SamplePosition(lp.transform.position + UnityEngine.Random.insideUnitSphere * 1.5f, out b, 3f, area)) continue;
                    if (!NavMesh.CalculatePath(a.position, b.position, area, path) ||
                        path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) continue;
                    // Only the first tier rejects paths crossing the forbidden zone.
                    if (tier == 0 && CrossesZone(path.corners)) continue;
                    dest = b.position; corners = path.corners;
                    return true;
                }
                // Widens the band between tiers, for example 20..40 m becomes 8..60 m.
                minD *= 0.4f; maxD *= 1.5f;
            }
            return false;
        }

        // ------- transport (hote): lie au rigidbody, jamais au transform --------

        private static void UpdateCarry(CreatureManager m, Mini x, float dt, bool roundOver)
        {
            // Players are driven by the traction point below and HostFixedUpdate; bots are moved
            // by Bots.Control and report arrival through ControlDone.
            int id = x.Carry;
            string end = null;
            x.CarryT += dt;

            Vector3 body;
            if (!BodyOf(m, id, out body)) { end = "victime disparue"; }
            else if (id > 0)
            {
                var pa = Net.AvatarOf(id);
                if (!pa || pa.isDisabled) end = "victime a terre";
                else
                {
                    // le point de traction n'avance que si le corps le suit;
                    // arrivee quand le bout du couloir est atteint
                    if (Vector3.Distance(body, x.CarryPoint) < 2.2f)
                        x.CarryS = Mathf.Min(x.CarryLen, x.CarryS + Cfg.MiniVitessePossession * dt);
                    x.CarryPoint = PointAt(x.CarryLine, x.CarryS, out x.CarryDir);
                    // Arrival needs the point at the end of the line and the body within 1.6 m of
                    // it.
                    if (x.CarryS >= x.CarryLen - 0.01f && Vector3.Distance(body, x.CarryPoint) < 1.6f)
                        end = "arrive";
                }
            }
            else if (m.Bots.ControlDone(id)) end = "arrive";

            if (end == null)
            {
                // le mini se tient aux pieds du ballot (corps 0.8 m au-dessus)
                x.Pos = body - Vector3.up * 0.8f;
                x.StuckT += dt;
                if (x.StuckT >= 4f)
                {
                    // The reference moves to the current body every 4 s, so each window is judged
                    // on its own movement.
                    if (Vector3.Distance(body, x.StuckRef) < 0.6f) end = "bloque";
                    x.StuckT = 0f; x.StuckRef = body;
                }
                // HostFixedUpdate sets CarryT to 9999 on an exception, so a failing physics grab
                // ends here on the next update.
                if (x.CarryT > Cfg.MiniDureeMax) end = "trop long";
                // Assigned last, so round end takes precedence over any other reason found this
                // update.
                if (roundOver) end = "fin de manche";
            }
            if (end != null) EndCarry(m, x, end);
        }

        /// <summary>
        /// Players still tumbling are told to stand and get a release message; bots are handed
        /// back. Both get MiniImmunite seconds of immunity. Carry is cleared before Dispel sends
        /// the entry Away for MiniRetour seconds.
        /// </summary>
        private static void EndCarry(CreatureManager m, Mini x, string why)
        {
            int id = x.Carry;
            if (id > 0)
            {
                var pa = Net.AvatarOf(id);
                if (pa && !pa.isDisabled && pa.tumble && pa.tumble.isTumbling) pa.tumble.TumbleRequest(false, false);
                if (pa && !pa.isDisabled)
                    Net.Send(183, new object[] { "Le mini-monstre te relache...", 3f }, id, true);
            }
            else if (id < 0) m.Bots.Release(id);
            immuneUntil[id] = Time.time + Cfg.MiniImmunite;
            Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " relache " + NameOf(m, id) + " (" + why + ", " + x.CarryT.ToString("0.0") + " s)");
            x.Carry = 0;
            Dispel(m, x, Cfg.MiniRetour, "possession terminee", -1);
        }

        // point + direction le long d'une polyligne a la distance curviligne s
        private static Vector3 PointAt(List<Vector3> line, float s, out Vector3 dir)
        {
            dir = Vector3.forward;
            if (line.Count == 0) return Vector3.zero;
            if (line.Count == 1) return line[0];
            for (int i = 1; i < line.Count; i++)
            {
                Vector3 a = line[i - 1], b = line[i];
                float seg = Vector3.Distance(a, b);
                if (seg > 0.001f) dir = (b - a) / seg;
                if (s <= seg || i == line.Count - 1)
                    return Vector3.Lerp(a, b, seg > 0.001f ? Mathf.Clamp01(s / seg) : 1f);
                s -= seg;
            }
            return line[line.Count - 1];
        }

        // LA "prise": a chaque pas physique (hote) la victime reste en tumble,
        // sans gravite, et son rigidbody est tire vers le point de traction puis
        // oriente dans le sens du trajet.
        internal static void HostFixedUpdate(CreatureManager m)
        {
            // Only player victims are handled here; bots are moved by Bots.Control. Each override
            // is given a 0.1 s duration and is renewed on every physics step while the carry
            // lasts.
            for (int i = 0; i < List.Count; i++)
            {
                var x = List[i];
                if (x.State != St.Carry || x.Carry <= 0) continue;
                var pa = Net.AvatarOf(x.Carry);
                if (!pa || pa.isDisabled || !pa.tumble) continue;
                var t = pa.tumble;
                try
                {
                    // Puts the victim back into tumble if it got out of it.
                    if (!t.isTumbling) t.TumbleRequest(true, false);
                    t.TumbleOverrideTime(1f);
                    pa.FallDamageResetSet(0.1f);
                    var pgo = t.physGrabObject;
                    if (pgo) { pgo.OverrideMass(1f, 0.1f); pgo.OverrideAngularDrag(2f, 0.1f); pgo.OverrideDrag(1f, 0.1f); pgo.OverrideZeroGravity(0.1f); }
                    t.OverrideEnemyHurt(0.1f);
                    var rb = t.rb;
                    // A missing or kinematic rigidbody cannot take forces, so this step is skipped
                    // for it.
                    if (!rb || rb.isKinematic) continue;
                    Vector3 pull = SemiFunc.PhysFollowPosition(t.transform.position, x.CarryPoint, rb.linearVelocity, 10f);
                    // The follow vector is scaled by fixedDeltaTime and applied as an impulse, so
                    // the pull per second does not depend on the physics rate.
                    rb.AddForce(pull * (10f * Time.fixedDeltaTime), ForceMode.Impulse);
                    // orientation dans le sens du trajet
                    Vector3 face = new Vector3(x.CarryDir.x, 0f, x.CarryDir.z);
                    // Orientation is skipped when the segment is nearly vertical and has no usable
                    // horizontal direction.
                    if (face.sqrMagnitude > 0.01f)
                    {
                        Vector3 angVel = SemiFunc.PhysFollowRotation(t.transform, Quaternion.LookRotation(face), rb, 0.2f);
                        rb.AddTorque(angVel * (1f * Time.fixedDeltaTime), ForceMode.Impulse);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Creature : [Mini] possession physique impossible (" + e.Message + ")");
                    x.CarryT = 9999f;
                }
            }
        }

        // ---------------------------- navigation --------------------------------

        private static int Filter(CreatureManager m) { return -1; } // toutes les zones: les Mini vont partout

        /// <summary>
        /// The target must have NavMesh within 3 m. Partial paths are accepted, only invalid ones
        /// rejected. The first corner is the current position and is dropped; if nothing remains,
        /// the sampled point becomes the single waypoint.
        /// </summary>
        private static bool SetPath(CreatureManager m, Mini x, Vector3 to)
        {
            int a = Filter(m);
            NavMeshHit h;
            if (!NavMesh.SamplePosition(to, out h, 3f, a)) return false;
            if (!NavMesh.CalculatePath(x.Pos, h.position, a, tmpPath) ||
                tmpPath.status == NavMeshPathStatus.PathInvalid || tmpPath.corners.Length == 0) return false;
            x.Path.Clear();
            var c = tmpPath.corners;
            for (int i = 1; i < c.Length; i++) x.Path.Add(c[i]);
            if (x.Path.Count == 0) x.Path.Add(h.position);
            x.PathI = 0; x.Dest = h.position;
            return true;
        }

        /// <summary>
        /// Tries up to 12 random path points between 6 and 35 m away, jittered by up to 1.5 m. The
        /// fallback is a random point within 10 m, which SetPath may then fail to sample.
        /// </summary>
        private static Vector3 WanderPoint(CreatureManager m, Vector3 from)
        {
            var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            for (int t = 0; t < 12 && pts != null && pts.Count > 0; t++)
            {
                var lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                if (!lp || lp.Truck) continue;
                float d = Vector3.Distance(lp.transform.position, from);
                if (d < 6f || d > 35f) continue;
                return lp.transform.position + UnityEngine.Random.insideUnitSphere * 1.5f;
            }
            return from + UnityEngine.Random.insideUnitSphere * 10f;
        }

        /// <summary>
        /// Spends a distance budget of speed times dt across corners, with at most 8 iterations per
        /// call. Corners within 0.05 m horizontally are reached: height snaps to them and the index
        /// advances. Height is interpolated by the fraction of the remaining horizontal distance
        /// covered.
        /// </summary>
        private static void Move(CreatureManager m, Mini x, float speed, float dt)
        {
            float left = speed * dt;
            float yaw = x.Yaw;
            int guard = 0;
            while (left > 0.0001f && x.PathI < x.Path.Count && guard++ < 8)
            {
                Vector3 corner = x.Path[x.PathI];
                var to = corner - x.Pos;
                var flat = new Vector3(to.x, 0f, to.z);
                float dist = flat.magnitude;
                if (dist < 0.05f) { x.Pos = new Vector3(x.Pos.x, corner.y, x.Pos.z); x.PathI++; continue; }
                float step = Mathf.Min(left, dist);
                var dir = flat / dist;
                var delta = dir * step;
                delta = m.Host.BotDoorStep(x.Pos, delta); // s'ecarte des portes qui se referment
                // The door and extraction adjustments may shorten or bend the step, but height and
                // remaining budget still use the intended step.
                if (ExtractionZone.Forbids) delta = ExtractionZone.Clamp(x.Pos, delta, 0.6f); // jamais dans l'extraction
                float ratio = step / dist;
                x.Pos = new Vector3(x.Pos.x + delta.x, Mathf.Lerp(x.Pos.y, corner.y, ratio), x.Pos.z + delta.z);
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                left -= step;
                // The squared test means the adjusted step was under about 45% of the intended
                // length. The entry then stops for this frame and its wander timer drops to at
                // most 1.5 s so it soon picks another route.
                if (delta.sqrMagnitude < (dir * step).sqrMagnitude * 0.2f)
                {
                    x.T = Mathf.Min(x.T, 1.5f); // mur/porte: nouveau choix bientot
                    break;
                }
            }
            // Turns toward the last walked direction at up to 300 degrees per second, so the yaw
            // does not flip instantly at corners.
            x.Yaw = Mathf.MoveTowardsAngle(x.Yaw, yaw, 300f * dt);
        }

        // ---------------------------- reseau (etat) -----------------------------

        // [ids[], floats(pos3 pieds, yaw), states[], carry[]]
        private static void Broadcast(bool reliable)
        {
            // Parallel arrays; entry i has its position and yaw at fl[4i] through fl[4i+3].
            var ids = new int[List.Count];
            var fl = new float[List.Count * 4];
            var st = new byte[List.Count];
            var carry = new int[List.Count];
            for (int i = 0; i < List.Count; i++)
            {
                var x = List[i];
                ids[i] = x.Id; st[i] = (byte)x.State; carry[i] = x.Carry;
                fl[i * 4] = x.Pos.x; fl[i * 4 + 1] = x.Pos.y; fl[i * 4 + 2] = x.Pos.z; fl[i * 4 + 3] = x.Yaw;
            }
            Net.Send(194, new object[] { ids, fl, st, carry }, -1, reliable);
        }

        /// <summary>
        /// Drops local entries whose id is absent, destroying their models, then updates or creates
        /// the rest. The loop bound stops at the shortest array. Client copies never get paths or
        /// carry lines, so route drawing is host-only.
        /// </summary>
        internal static void OnSync(CreatureManager m, object[] a)
        {
            var ids = (int[])a[0]; var fl = (float[])a[1]; var st = (byte[])a[2]; var carry = (int[])a[3];
            for (int i = List.Count - 1; i >= 0; i--)
                if (Array.IndexOf(ids, List[i].Id) < 0) { DestroyVis(List[i]); List.RemoveAt(i); }
            for (int i = 0; i < ids.Length && i * 4 + 3 < fl.Length && i < st.Length && i < carry.Length; i++)
            {
                Mini x = null;
                foreach (var v in List) if (v.Id == ids[i]) { x = v; break; }
                if (x == null) { x = new Mini { Id = ids[i] }; List.Add(x); }
                x.Pos = new Vector3(fl[i * 4], fl[i * 4 + 1], fl[i * 4 + 2]);
                x.Yaw = fl[i * 4 + 3];
                x.State = (St)st[i]; x.Carry = carry[i];
            }
        }

        // ======================== effets partages ==============================

        internal static void OnFx(CreatureManager m, byte kind, Vector3 pos, object[] a)
        {
            switch (kind)
            {
                // dissipation: le flash + le souffle
                case 21: AddFlash(pos, new Color(1f, 0.55f, 0.15f), 3.5f, 0.6f, 5f); PlayAt(Sfx.Whoosh, pos, 0.9f); break;
                // apparition: petite lueur
                case 23: AddFlash(pos + Vector3.up * 0.8f, new Color(1f, 0.45f, 0.10f), 1.5f, 0.8f, 3f); break;
                // saisie: flash + choc; la victime locale sent l'impact
                case 22:
                {
                    AddFlash(pos, new Color(1f, 0.50f, 0.10f), 4f, 0.5f, 4f); PlayAt(Sfx.Thud, pos, 1f);
                    int target = a.Length > 2 && a[2] is int ? (int)a[2] : 0;
                    var me = PlayerAvatar.instance;
                    if (target == Net.LocalActor && me && !m.IsLocalCreature)
                    {
                        grabbedAt = Time.time;
                        GameDirector.instance?.CameraImpact.Shake(3f, 0.2f);
                        if (AudioScare.instance) AudioScare.instance.PlayImpact();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed; PlayClipAtPoint plays the clip at a world position.
        /// </summary>
        private static void PlayAt(AudioClip clip, Vector3 pos, float vol)
        {
            try
            {
                Sfx.Play(null, 0f);
                if (clip) AudioSource.PlayClipAtPoint(clip, pos, vol);        // 3D spatialise
            }
            catch { }
        }

        /// <summary>
        /// Shadowless point light, recorded with its spawn time so LateUpdate can fade it out.
        /// </summary>
        private static void AddFlash(Vector3 pos, Color c, float intensity, float life, float range)
        {
            var go = new GameObject("MiniFlash");
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            flashes.Add(new Flash { L = l, T0 = Time.time, Life = life, Peak = intensity });
        }

        // ======================== rendu local (chaque client) ==================

        internal static void LateUpdate(CreatureManager m)
        {
            float dt = Time.deltaTime;
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                var f = flashes[i];
                float t = (Time.time - f.T0) / f.Life;
                if (!f.L || t >= 1f) { if (f.L) UnityEngine.Object.Destroy(f.L.gameObject); flashes.RemoveAt(i); continue; }
                f.L.intensity = f.Peak * (1f - t) * (1f - t);
            }
            if (!m.Active)
            {
                if (List.Count > 0 && !m.IsHost) Reset();
                aura.Clear();
                return;
            }
            for (int i = 0; i < List.Count; i++) UpdateVisual(m, List[i], dt);
            if (LocalPossessed && !m.IsLocalCreature)
            {
                // le joueur possede perd ses controles
                var p = PlayerAvatar.instance;
                if (p.physGrabber) p.physGrabber.OverrideDisableSpecialGrabPowers(0.2f);
                if (PlayerController.instance) PlayerController.instance.InputDisable(0.2f);
            }
            UpdateAura(m);
        }

        private static void UpdateAura(CreatureManager m)
        {
            // The aura is shown only to the creature player or in the allowed debug creature view.
            bool debug = m.IsLocalCreature || (Generators.DebugCreatureView && DebugMenu.Allowed(m));
            if (!debug) { if (aura.Count > 0) aura.Clear(); return; }
            // Auras of released victims are removed every frame, while new captures are throttled
            // to every 0.08 s.
            foreach (var id in aura.Ids())
                if (!IsPossessed(id)) aura.Remove(id);
            auraT -= Time.deltaTime;
            if (auraT <= 0f)
            {
                auraT = 0.08f;
                foreach (var x in List)
                {
                    if (x.State != St.Carry || x.Carry == 0) continue;
                    if (x.Carry > 0)
                    {
                        var pa = Net.AvatarOf(x.Carry);
                        if (pa && !pa.isDisabled && pa.playerAvatarVisuals)
                            aura.Capture(x.Carry, pa.playerAvatarVisuals.gameObject, m.OriginalEnabled);
                    }
                    else
                    {
                        // Bots provide their own visual root and renderer filter; players use the
                        // manager's OriginalEnabled filter.
                        System.Func<Renderer, bool> f;
                        var root = m.Bots.VisualOf(x.Carry, out f);
                        if (root) aura.Capture(x.Carry, root, f);
                    }
                }
            }
            aura.Update(Camera.main, true);
        }

        /// <summary>
        /// Models are wanted only in Wander and Chase; in Carry and Away they fade out.
        /// </summary>
        private static void UpdateVisual(CreatureManager m, Mini x, float dt)
        {
            bool want = x.State == St.Wander || x.State == St.Chase;
            if (x.Vis && Mathf.Abs(x.BuiltSize - Cfg.MiniTaille) > 0.01f) DestroyVis(x);
            if (!x.Vis)
            {
                if (!want) return;
                Build(m, x);
                if (!x.Vis) return;
            }
            // position affichee: directe sur l'hote, lissee sur les clients
            if (!x.ShownInit || x.VisK <= 0.01f || (x.ShownPos - x.Pos).sqrMagnitude > 16f)
            {
                x.ShownPos = x.Pos; x.ShownYaw = x.Yaw; x.ShownInit = true;
            }
            else
            {
                // The host shows the exact position; clients ease toward it, with k about 0.18 per
                // frame at 60 fps.
                float k = m.IsHost ? 1f : 1f - Mathf.Exp(-dt * 12f);
                x.ShownPos = Vector3.Lerp(x.ShownPos, x.Pos, k);
                x.ShownYaw = Mathf.LerpAngle(x.ShownYaw, x.Yaw, 1f - Mathf.Exp(-dt * 10f));
            }

            float targetK = want ? 1f : 0f;
            // Fades in at 2.5 per second (0.4 s) and out at 6 per second (about 0.17 s).
            x.VisK = Mathf.MoveTowards(x.VisK, targetK, dt * (want ? 2.5f : 6f));
            bool show = x.VisK > 0.001f;
            if (x.Vis.activeSelf != show) x.Vis.SetActive(show);
            if (!show) return;

            // Smoothstep on the fade gives an ease-in growth from zero scale.
            float s = Mathf.SmoothStep(0f, 1f, x.VisK);
            x.Vis.transform.position = x.ShownPos + Vector3.up * (x.FootLift * s);
            x.Vis.transform.rotation = Quaternion.Euler(0f, x.ShownYaw, 0f) * x.RotOffset;
            x.Vis.transform.localScale = x.BaseScale * s;

            if (x.State != x.ShownState)
            {
                // Fires the trigger once when a Chase state is first seen; animator errors are
                // ignored.
                if (x.State == St.Chase && x.Anim) { try { x.Anim.SetTrigger("idleBreak"); } catch { } } // eveil!
                x.ShownState = x.State;
            }
            if (x.Eye)
            {
                bool angry = x.State == St.Chase;
                x.Eye.transform.position = x.ShownPos + Vector3.up * (Cfg.MiniTaille * 0.85f * s);
                x.Eye.color = angry ? new Color(1f, 0.32f, 0.05f) : new Color(1f, 0.55f, 0.15f);
                // Base intensity is 1.6 when chasing or 0.9 otherwise, varied by a 15% sine at 9
                // or 2.5 rad/s; the Id offsets the phase between entries.
                x.Eye.intensity = (angry ? 1.6f : 0.9f) * s * (0.85f + Mathf.Sin(Time.time * (angry ? 9f : 2.5f) + x.Id) * 0.15f);
            }
        }

        /// <summary>
        /// Clones the creature's animated model under an inactive holder, strips everything but
        /// renderers and the animator, and scales it to MiniTaille. If the source monster or its
        /// model is missing nothing is built, and UpdateVisual tries again next frame.
        /// </summary>
        private static void Build(CreatureManager m, Mini x)
        {
            if (!m.Monster) m.Monster = CreatureManager.FindCreature();
            var src = m.Monster;
            if (!src || !src.robeAnim) return;
            var srcRoot = src.robeAnim.animator ? src.robeAnim.animator.gameObject : src.robeAnim.gameObject;
            if (!srcRoot) return;
            try
            {
                var holder = new GameObject("MiniHolder");
                holder.SetActive(false);
                var inst = UnityEngine.Object.Instantiate(srcRoot, holder.transform);
                // reprendre l'etat visible/cache des renderers d'origine
                var srcRends = srcRoot.GetComponentsInChildren<Renderer>(true);
                var dstRends = inst.GetComponentsInChildren<Renderer>(true);
                // Visibility is copied by index and only when both renderer counts match.
                if (srcRends.Length == dstRends.Length)
                    for (int i = 0; i < srcRends.Length; i++)
                        if (srcRends[i] && dstRends[i]) dstRends[i].enabled = m.OriginalEnabled(srcRends[i]);
                // copie purement visuelle
                for (int pass = 0; pass < 4; pass++)
                {
                    foreach (var j in inst.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                    foreach (var mb in inst.GetComponentsInChildren<MonoBehaviour>(true)) if (mb) UnityEngine.Object.DestroyImmediate(mb);
                    foreach (var c in inst.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                    foreach (var r in inst.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
                    foreach (var s in inst.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(s);
                    foreach (var l in inst.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
                    foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(ps);
                    foreach (var pr in inst.GetComponentsInChildren<ParticleSystemRenderer>(true)) UnityEngine.Object.DestroyImmediate(pr);
                }
                var anim = inst.GetComponent<Animator>();
                if (!anim) anim = inst.GetComponentInChildren<Animator>(true);
                if (anim)
                {
                    // les AnimationEvent de la robe (Footsteps) appellent EnemyRobe.Footsteps
                    // sur le script supprime -> "Animation event calls non existing function". OFF.
                    anim.fireEvents = false;
                    anim.applyRootMotion = false;
                    // Keeps animating while offscreen.
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    anim.speed = 1.15f;
                }
                int layer = UnityEngine.LayerMask.NameToLayer("Default");
                // Every child goes on the Default layer.
                foreach (var t in inst.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                    if (r is SkinnedMeshRenderer sm) sm.updateWhenOffscreen = true;
                }
                // The copy is detached before the holder is destroyed, so it survives.
                inst.transform.SetParent(null, false);
                inst.name = "CreatureMiniMonstre#" + x.Id;
                UnityEngine.Object.Destroy(holder);
                // Offset between the monster's rotation and its model root, reused each frame in
                // UpdateVisual.
                x.RotOffset = Quaternion.Inverse(src.transform.rotation) * srcRoot.transform.rotation;
                inst.transform.position = x.Pos;
                inst.transform.rotation = x.RotOffset;
                var monsterScale = srcRoot.transform.lossyScale;
                inst.transform.localScale = monsterScale;
                inst.SetActive(true);
                bool any = false;
                Bounds b = default(Bounds);
                foreach (var r in inst.GetComponentsInChildren<Renderer>(false))
                {
                    if (!r.enabled) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // Height comes from enabled renderer bounds at the monster's scale, with 2.2 m
                // used when none exist or the result lies outside 0.3 to 8 m. Example: a raw
                // height of 2.4 m and MiniTaille 0.9 gives factor 0.375.
                float rawH = any ? b.size.y : 2.2f;
                if (rawH < 0.3f || rawH > 8f) rawH = 2.2f;
                float factor = Mathf.Clamp(Cfg.MiniTaille / rawH, 0.10f, 3f);
                x.BaseScale = monsterScale * factor;
                // FootLift is the gap from x.Pos down to the lowest bound, scaled by the same
                // factor.
                x.FootLift = any ? (x.Pos.y - b.min.y) * factor : 0f;
                inst.transform.localScale = x.BaseScale;
                x.Vis = inst; x.Anim = anim; x.VisK = 0f; x.ShownInit = false; x.ShownState = x.State;
                x.BuiltSize = Cfg.MiniTaille;
                // les yeux orange
                var eyeGo = new GameObject("Yeux");
                eyeGo.transform.SetParent(inst.transform, false);
                x.Eye = eyeGo.AddComponent<Light>();
                x.Eye.type = LightType.Point; x.Eye.range = 2.6f; x.Eye.shadows = LightShadows.None;
                x.Eye.color = new Color(1f, 0.55f, 0.15f);
                Plugin.Log.LogInfo("Creature : [Mini] #" + x.Id + " visuel cree (Robe " + rawH.ToString("0.00") + " m -> " + Cfg.MiniTaille.V.ToString("0.00") + " m, echelle x" + factor.ToString("0.00") + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Mini] visuel impossible (" + e.Message + ")");
                if (x.Vis) UnityEngine.Object.Destroy(x.Vis);
                x.Vis = null;
            }
        }

        // ======================== ecran de possession + vue debug ==============

        internal static void OnGUI(CreatureManager m)
        {
            // Draws only on repaint events while the manager is active. Sizes scale with screen
            // height relative to 1080, never below 0.6.
            if (Event.current.type != EventType.Repaint || !m.Active) return;
            float w = UnityEngine.Screen.width, h = UnityEngine.Screen.height;
            float s = Mathf.Max(0.6f, h / 1080f);
            if (LocalPossessed && !m.IsLocalCreature)
            {
                if (!vignette) vignette = MakeVignette();
                // Vignette alpha pulses between 0.63 and 0.87, plus up to 0.3 extra right after a
                // grab that decays over 0.6 s.
                float pulse = 0.75f + Mathf.Sin(Time.time * 3f) * 0.12f;
                float hit = Mathf.Clamp01(1f - (Time.time - grabbedAt) / 0.6f);
                GUI.color = new Color(1f, 0.45f, 0.08f, Mathf.Clamp01(pulse + hit * 0.3f));
                GUI.DrawTexture(new Rect(0, 0, w, h), vignette, ScaleMode.StretchToFill);
                var big = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(34f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                var small = new GUIStyle(big) { fontSize = Mathf.RoundToInt(17f * s), fontStyle = FontStyle.Normal };
                Shadowed(new Rect(0, h * 0.18f, w, 50 * s), "POSSEDE", big, new Color(1f, 0.6f, 0.2f, 0.95f));
                Shadowed(new Rect(0, h * 0.18f + 46 * s, w, 30 * s), "Un mini-monstre t'emmene... impossible de resister", small, new Color(1f, 0.85f, 0.7f, 0.9f));
                GUI.color = Color.white;
            }
            if (DebugView && DebugMenu.Allowed(m)) DrawDebug(m, w, h, s);
        }

        /// <summary>
        /// The host also draws each route: the remaining Path from PathI, or the whole CarryLine
        /// with its traction point, then the destination. Labels show id, state and distance, and
        /// the radar plots the monster, players, bots and entries.
        /// </summary>
        private static void DrawDebug(CreatureManager m, float w, float h, float s)
        {
            var cam = Camera.main;
            if (!cam) return;
            var small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(13f * s), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            var me = cam.transform.position;
            // labels + lignes itineraire (hote)
            foreach (var x in List)
            {
                if (x.State == St.Away) continue;
                var col = StateColor(x.State);
                if (m.IsHost)
                {
                    var prev = x.Pos;
                    var path = x.State == St.Carry ? x.CarryLine : x.Path;
                    for (int i = x.State == St.Carry ? 0 : x.PathI; i < path.Count; i++)
                    { DrawWorldLine(cam, prev + Vector3.up * 0.1f, path[i] + Vector3.up * 0.1f, new Color(col.r, col.g, col.b, 0.55f), 2f * s); prev = path[i]; }
                    if (x.State == St.Carry) DrawWorldDot(cam, x.CarryPoint, new Color(1f, 1f, 1f, 0.9f), 7f * s);
                    if (path.Count > 0) DrawWorldDot(cam, x.Dest, new Color(col.r, col.g, col.b, 0.9f), 9f * s);
                }
                // The label follows the smoothed model when it is mostly visible, otherwise the
                // raw position; carried entries sit lower since their Pos is at the victim's feet.
                var anchor = (x.Vis && x.VisK > 0.5f ? x.ShownPos : x.Pos) + Vector3.up * (x.State == St.Carry ? 1.4f : Cfg.MiniTaille + 0.25f);
                var sp = cam.WorldToScreenPoint(anchor);
                // Points behind the camera are skipped.
                if (sp.z <= 0f) continue;
                float y = h - sp.y;
                DrawWorldDot(cam, anchor - Vector3.up * 0.2f, col, 12f * s);
                string txt = "#" + x.Id + " " + StateName(x.State) + "  " + Vector3.Distance(me, x.Pos).ToString("0") + " m";
                if (x.State == St.Carry) txt += "\n" + NameOf(m, x.Carry);
                else if (x.State == St.Chase && x.Target != 0 && m.IsHost) txt += "\n-> " + NameOf(m, x.Target);
                Shadowed(new Rect(sp.x - 120f * s, y - 44f * s, 240f * s, 36f * s), txt, small, col);
            }
            // radar 40 m (centre = joueur, haut = devant)
            float sz = 230f * s, rPix = sz * 0.5f;
            var rect = new Rect(16f * s, h * 0.32f, sz, sz + 22f * s);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            var rc = new Vector2(rect.x + rPix, rect.y + rPix);
            var fwd = cam.transform.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            // Horizontal perpendicular of the flattened camera forward, used as the radar x axis.
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            const float range = 40f;
            Vector2 ToRadar(Vector3 wp)
            {
                var rel = wp - me;
                // Forward is negated because GUI y grows downward, which puts points ahead at the
                // top. Points beyond the rim are clamped 5 px inside it.
                var p = new Vector2(Vector3.Dot(rel, right), -Vector3.Dot(rel, fwd)) * (rPix / range);
                if (p.magnitude > rPix - 5f) p = p.normalized * (rPix - 5f);
                return rc + p;
            }
            Dot(rc, 7f * s, Color.white);
            if (m.MonsterPresent) Dot(ToRadar(m.Monster.transform.position), 8f * s, new Color(1f, 0.15f, 0.12f));
            if (GameDirector.instance)
                foreach (var pa in GameDirector.instance.PlayerList)
                {
                    if (!pa || pa.isDisabled || pa == PlayerAvatar.instance) continue;
                    Dot(ToRadar(pa.transform.position), 5f * s, new Color(0.7f, 0.9f, 1f));
                }
            foreach (int id in m.Bots.Ids())
            {
                Vector3 p; bool ck;
                if (m.Bots.TryGet(id, out p, out ck)) Dot(ToRadar(p), 5f * s, new Color(0.7f, 0.9f, 1f));
            }
            int away = 0;
            foreach (var x in List)
            {
                // Away entries are only counted for the legend.
                if (x.State == St.Away) { away++; continue; }
                var c = StateColor(x.State);
                if (m.IsHost && x.State != St.Carry && x.Path.Count > 0)
                    Dot(ToRadar(x.Dest), 4f * s, new Color(c.r, c.g, c.b, 0.6f));
                Dot(ToRadar(x.Pos), 9f * s, c);
            }
            GUI.color = Color.white;
            var small2 = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11f * s), alignment = TextAnchor.MiddleCenter };
            string leg = "Mini-monstres : " + Present + " sur la carte" + (away > 0 ? ", " + away + " en attente" : "") + "   (rayon 40 m)";
            Shadowed(new Rect(rect.x, rect.y + sz, sz, 22f * s), leg, small2, new Color(1f, 0.8f, 0.6f));
        }

        /// <summary>
        /// Away and Wander share the same pale colour; only Chase and Carry stand out.
        /// </summary>
        internal static Color StateColor(St st)
        {
            switch (st) { case St.Chase: return new Color(1f, 0.30f, 0.10f); case St.Carry: return new Color(1f, 0.62f, 0.10f); default: return new Color(1f, 0.85f, 0.5f); }
        }
        internal static string StateName(St st)
        {
            switch (st) { case St.Chase: return "CHASSE"; case St.Carry: return "POSSESSION"; case St.Wander: return "balade"; default: return "absent"; }
        }
        /// <summary>
        /// GUI.color is left as set, so callers reset it to white after drawing.
        /// </summary>
        private static void Dot(Vector2 c, float size, Color col)
        {
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), Texture2D.whiteTexture);
        }
        private static void DrawWorldDot(Camera cam, Vector3 p, Color col, float size)
        {
            var sp = cam.WorldToScreenPoint(p);
            if (sp.z <= 0f) return;
            Dot(new Vector2(sp.x, UnityEngine.Screen.height - sp.y), size, col);
        }
        /// <summary>
        /// Rotates the GUI matrix around the start point, draws a thin rectangle, then restores the
        /// matrix. Lines with an end behind the camera, or shorter than 1 px or longer than 4000 px
        /// on screen, are skipped.
        /// </summary>
        private static void DrawWorldLine(Camera cam, Vector3 a, Vector3 b, Color col, float thick)
        {
            var sa = cam.WorldToScreenPoint(a); var sb = cam.WorldToScreenPoint(b);
            if (sa.z <= 0f || sb.z <= 0f) return;
            var pa = new Vector2(sa.x, UnityEngine.Screen.height - sa.y);
            var pb = new Vector2(sb.x, UnityEngine.Screen.height - sb.y);
            float len = (pb - pa).magnitude;
            if (len < 1f || len > 4000f) return;
            float ang = Mathf.Atan2(pb.y - pa.y, pb.x - pa.x) * Mathf.Rad2Deg;
            var mat = GUI.matrix;
            GUIUtility.RotateAroundPivot(ang, pa);
            GUI.color = col;
            GUI.DrawTexture(new Rect(pa.x, pa.y - thick * 0.5f, len, thick), Texture2D.whiteTexture);
            GUI.matrix = mat;
        }
        private static void Shadowed(Rect r, string t, GUIStyle st, Color c)
        {
            // Arcade HUD mode draws through Hud instead; otherwise a shadow copy is drawn offset
            // by 1.5 px at 80% of the colour's alpha.
            if (Hud.ArcadeOn) { Hud.ArcLabel(r, t, st.fontSize, st.alignment, c); return; }
            GUI.color = new Color(0f, 0f, 0f, c.a * 0.8f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), t, st);
            GUI.color = c; GUI.Label(r, t, st);
        }

        /// <summary>
        /// White texture whose alpha rises with distance from the centre, normalised by 1.414 so
        /// corners reach 1. It is clear inside 0.35 and reaches 0.85 in the corners. At an edge
        /// midpoint (d about 0.707) alpha is about 0.49.
        /// </summary>
        private static Texture2D MakeVignette()
        {
            const int size = 128;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the cached texture out of the hierarchy and out of scene
            // unloads, so it is built once.
            t.hideFlags = HideFlags.HideAndDontSave;
            var cols = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = (x + 0.5f) / size * 2f - 1f, fy = (y + 0.5f) / size * 2f - 1f;
                    float d = Mathf.Clamp01(Mathf.Sqrt(fx * fx + fy * fy) / 1.414f);
                    cols[y * size + x] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, d)) * 0.85f);
                }
            t.SetPixels(cols); t.Apply();
            return t;
        }

        // ---------------------------- commandes de debug ------------------------

        internal static string DebugSpawnInFront(CreatureManager m)
        {
            var cam = Camera.main;
            if (!cam) return "pas de camera";
            var f = cam.transform.forward; f.y = 0f; f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
            var at = cam.transform.position + f * 6f;
            RaycastHit hit;
            if (UnityEngine.Physics.Linecast(cam.transform.position, at, out hit, UnityEngine.LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                at = hit.point - f * 0.5f;
            var x = Add(m, at);
            return x.State != St.Away ? "mini-monstre #" + x.Id + " apparu devant toi" : "mini-monstre #" + x.Id + " : pas de sol praticable ici, il apparaitra ailleurs";
        }

        /// <summary>
        /// Add with null only queues the entry; TryPlace is called here so the result can be
        /// reported at once.
        /// </summary>
        internal static string DebugSpawnRandom(CreatureManager m)
        {
            var x = Add(m, null);
            TryPlace(m, x, null);
            return x.State != St.Away ? "mini-monstre #" + x.Id + " apparu loin des explorateurs" : "mini-monstre #" + x.Id + " ajoute (place introuvable pour l'instant)";
        }

        /// <summary>
        /// A carrying entry releases its victim first; EndCarry already emits the dispel effect and
        /// sets Away, so the second effect is only sent for wandering or chasing entries. Removal
        /// is then broadcast so clients drop it.
        /// </summary>
        internal static void DebugRemove(CreatureManager m, Mini x)
        {
            if (x == null) return;
            if (x.State == St.Carry) EndCarry(m, x, "retire (test)");
            if (x.State != St.Away) Net.Send(184, new object[] { (byte)21, x.Pos + Vector3.up * 0.7f, x.Id }, -1, true);
            DestroyVis(x);
            List.Remove(x);
            Broadcast(true);
        }
        /// <summary>
        /// Away entries get a 1e9 distance, so without presentOnly they are chosen only when
        /// nothing present exists.
        /// </summary>
        internal static Mini Nearest(Vector3 p, bool presentOnly)
        {
            Mini best = null; float bd = float.MaxValue;
            foreach (var x in List) { if (presentOnly && x.State == St.Away) continue; float d = x.State == St.Away ? 1e9f : Vector3.Distance(p, x.Pos); if (d < bd) { bd = d; best = x; } }
            return best;
        }
        internal static void DebugRemoveAll(CreatureManager m)
        {
            // Backward iteration because DebugRemove removes entries from List.
            for (int i = List.Count - 1; i >= 0; i--) DebugRemove(m, List[i]);
        }

        // debug: possede le joueur local s'il est attrapable, sinon l'explorateur attrapable le plus proche
        internal static string DebugCatch(CreatureManager m)
        {
            var p = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero;
            int target = 0;
            // The local player is taken first when catchable and not the creature; otherwise the
            // nearest catchable bot or player to the local avatar. With self null, any carrying
            // entry blocks its own victim.
            if (!m.IsLocalCreature && Catchable(m, Net.LocalActor, null)) target = Net.LocalActor;
            else
            {
                float best = float.MaxValue;
                foreach (int id in m.Bots.Ids())
                {
                    Vector3 bp; bool ck;
                    if (Catchable(m, id, null) && m.Bots.TryGet(id, out bp, out ck) && Vector3.Distance(bp, p) < best) { best = Vector3.Distance(bp, p); target = id; }
                }
                if (GameDirector.instance)
                    foreach (var pa in GameDirector.instance.PlayerList)
                    {
                        int id = Net.ActorOf(pa);
                        if (pa && Catchable(m, id, null) && Vector3.Distance(pa.transform.position, p) < best)
                        { best = Vector3.Distance(pa.transform.position, p); target = id; }
                    }
            }
            if (target == 0) return "aucun explorateur attrapable (immunise ou deja possede ?)";
            // Immunity is cleared only for the chosen target.
            immuneUntil.Remove(target);
            // un mini present est reaffecte, sinon on en fait naitre un au pied de la victime
            var x = Nearest(p, true);
            // A new entry is set straight to Wander, skipping TryPlace, since its position is
            // overwritten next.
            if (x == null || x.State == St.Carry) { x = Add(m, null); x.State = St.Wander; }
            Vector3 tp; PosOf(m, target, out tp);
            // The entry is moved onto the victim before StartCarry, which may still fail and send
            // it Away through Dispel.
            x.Pos = tp;
            StartCarry(m, x, target);
            return x.State == St.Carry ? "#" + x.Id + " possede " + NameOf(m, target) + " (" + x.CarryLen.ToString("0") + " m de trajet)" : "possession impossible (pas de trajet ?)";
        }
    }
}
