/*
 * Runs the "Veilleur" puppets: small physics objects that the host places around the level and
 * that dead players, test AI or the souls of dead bots can inhabit and steer. The host decides
 * everything. HostUpdate places and respawns puppets, runs timers, drives AI owners and kills
 * puppets that fall, burn, get trampled or get clawed. HostFixedUpdate turns each puppet's Desired
 * vector into rigidbody velocity. Changes set the shared dirty flag, which makes Broadcast send a
 * compact state snapshot that OnEvent copies into List and the client timer tables on every peer,
 * alongside one-shot kill, feast, lure, spawn and rebuild events. LateUpdate and OnGUI then draw
 * procedural models, auras, wisps and reveal markers from that client-side copy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    /// <summary>
    /// All state is static, so one set of puppets exists per process, shared by the host logic and
    /// the client rendering.
    /// </summary>
    internal static class Puppets
    {
        /// <summary>
        /// Dress gives the grab object this name, and IsPuppet and LateUpdate test it to recognise
        /// a dressed puppet or notice one that was renamed and must be dressed again.
        /// </summary>
        internal const string Name = "CreatureVeilleur";

        // evenements reseau des Veilleurs (hote -> tous). a[0] = type
        internal const int KState = 20,
                           KKill = 21,
                           KFestin = 22,
                           KLure = 23,
                           KSpawn = 24,
                           KRebuild = 25;
        // RPC demandes (client -> hote). a[1..] selon le type
        internal const int RPossess = 20,     // int key
                           RLeave = 21,
                           RInput = 22,       // float mx, mz, yaw, pitch
                           RLure = 23,
                           REyes = 24;        // float on

        // Veilleurs habites par l'IA (tests)
        internal const int AiOwnerBase = -9100;

        // ===== ames des bots morts (hote) =====
        internal const int BotOwnerBase = -9500;
        /// <summary>
        /// Dead-bot souls that are still waiting or travelling toward a free puppet; an entry is
        /// removed as soon as it takes one.
        /// </summary>
        private static readonly List<BotSoul> botSouls = new List<BotSoul>();
        /// <summary>
        /// Owner id to bot name; a key here is what makes IsBotSoul true, and the count feeds
        /// Wanted through BotDeadCount.
        /// </summary>
        private static readonly Dictionary<int, string> botNames = new Dictionary<int, string>();
        /// <summary>
        /// Owners already announced as rebuilding a corpse, so the warning to the creature player
        /// goes out once until the entry is removed.
        /// </summary>
        private static readonly HashSet<int> rebuildWarned = new HashSet<int>();
        /// <summary>
        /// Incremented on each bot death so that every soul gets a distinct negative owner: the
        /// first is BotOwnerBase - 1, that is -9501.
        /// </summary>
        private static int botSoulSerial;

        // Tout le monde le lit (valeur partagee par cle)
        private static readonly Dictionary<int, float> cdEnd = new Dictionary<int, float>();
        /// <summary>
        /// Client copy of capture end times per actor, rebuilt from every state snapshot;
        /// CaptiveLeft reads it.
        /// </summary>
        private static readonly Dictionary<int, float> captiveEnd = new Dictionary<int, float>();
        /// <summary>
        /// Mini ids revealed in the last snapshot, read by MiniRevealed and OnGUI.
        /// </summary>
        private static readonly HashSet<int> revealed = new HashSet<int>();

        // ===== emplacements connus (hote) =====
        private static readonly List<Vector3> spots = new List<Vector3>();
        /// <summary>
        /// Facing yaw for the spot at the same index in spots; the two lists are filled and cleared
        /// together.
        /// </summary>
        private static readonly List<float> spotYaw = new List<float>();
        /// <summary>
        /// Pending respawn times; their count is subtracted when computing missing puppets, so a
        /// pending request is not queued twice.
        /// </summary>
        private static readonly List<float> respawnAt = new List<float>();
        // delais de reprise et ames capturees par le festin (hote) : acteur -> fin
        private static readonly Dictionary<int, float> hostCd = new Dictionary<int, float>();
        /// <summary>
        /// When an entry here expires, HostUpdate removes it and starts an hostCd cooldown for the
        /// same actor.
        /// </summary>
        private static readonly Dictionary<int, float> hostCaptive = new Dictionary<int, float>();
        // minis vus par un Veilleur, id -> fin de revelation (hote)
        private static readonly Dictionary<int, float> hostReveal = new Dictionary<int, float>();

        // ===== vitesse du joueur (hote) : est-il en chute libre ? =====
        private static readonly Dictionary<PlayerAvatar, Vector3> lastPlayerPos = new Dictionary<PlayerAvatar, Vector3>();
        /// <summary>
        /// isDisabled from the previous TrackPlayers pass, so a death is seen once, on the
        /// alive-to-dead transition.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, bool> lastPlayerDead = new Dictionary<PlayerAvatar, bool>();
        /// <summary>
        /// Smoothed vertical speed per avatar, negative while falling; CheckTrample uses it to tell
        /// a jump onto a puppet from standing beside it.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, float> playerVy = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// Time of the last destruction of an inhabited puppet, set in HostKill; -999 means none
        /// since the last reset.
        /// </summary>
        internal static float LastInhabitedKillAt = -999f;

        // ===== cote client : les Veilleurs =====
        internal sealed class P
        {
            /// <summary>
            /// Network key from Net.KeyOf; it is the identity of a puppet across peers, and clients
            /// look the object up with it as a PhotonView id.
            /// </summary>
            public int Key;
            /// <summary>
            /// Null on a client until LateUpdate finds the view, and null after DestroyNet.
            /// </summary>
            public PhysGrabObject Pgo;
            /// <summary>
            /// Body radius, replaced by Dress with the largest collider extent clamped to
            /// 0.06..0.5.
            /// </summary>
            public float R = 0.12f;
            /// <summary>
            /// 0 means free; positive values are player actors, values below AiOwnerBase or
            /// BotOwnerBase are test AI or bot souls.
            /// </summary>
            public int Owner;
            public bool Eyes;
            /// <summary>
            /// Set on the host while any player grabs the object and sent as flag bit 2.
            /// </summary>
            public bool Held;
            public float Yaw;
            public float Pitch;
            /// <summary>
            /// Seconds until the lure is ready, as received in the last snapshot.
            /// </summary>
            public float LureLeft;
            /// <summary>
            /// True once Dress has run on the current Pgo.
            /// </summary>
            public bool Dressed;
            /// <summary>
            /// Collider bounds centre in the object's local space, so Center follows the object as
            /// it rolls.
            /// </summary>
            public Vector3 LocalCenter;

            // rendu
            public PuppetVis Vis;
            public Vector3 Feet;        // position des pieds (interpolee)
            public bool HasFeet;
            public float ShownYaw;
            public float StandK;        // 0 assis, 1 debout
            public float Phase;         // marche
            public float KeyAngle;      // cle qui tourne
            /// <summary>
            /// -9 keeps Animate's 1.6 s spawn window closed; a real time opens it.
            /// </summary>
            public float SpawnT = -9f;
            /// <summary>
            /// Start of the lure arm animation, played for 1.1 s.
            /// </summary>
            public float LureT = -9f;
            /// <summary>
            /// On the host, input older than 0.6 s is ignored; -9 means no input yet.
            /// </summary>
            public float InT = -9f;     // reception de l'entree par l'hote
            /// <summary>
            /// Working is true for 0.5 s after this time.
            /// </summary>
            public float WorkT = -9f;   // dernier moment ou le joueur a travaille
            public float WorkPulseT = -9f; // dernier bip de travail
            /// <summary>
            /// Derived on the host from WorkT and sent as flag bit 8.
            /// </summary>
            public bool Working;        // en train de travailler

            /// <summary>
            /// Smoothed horizontal speed of the rendered feet, capped at 4, which drives the walk
            /// blend.
            /// </summary>
            public float Speed;
            /// <summary>
            /// 0..1 fade of the eye glow, moving toward 1 only while owned with eyes on.
            /// </summary>
            public float EyesK;

            /// <summary>
            /// Feet position on the previous frame, used to measure Speed.
            /// </summary>
            public Vector3 LastFeet;
            /// <summary>
            /// World velocity wanted this frame; HostUpdate sets it and HostFixedUpdate applies it.
            /// </summary>
            public Vector3 Desired;     // mouvement issu du joystick
            /// <summary>
            /// Stick input in -1..1, from the player's request or from the AI drivers.
            /// </summary>
            public float InMx, InMz;    // entree du joueur reseau (hote)

            /// <summary>
            /// LureReadyAt is the host time before which lures are refused; movement input is
            /// ignored until Time.time reaches Stun.
            /// </summary>
            public float LureReadyAt, Stun;

            // ame prete : joue le clignement et reapparait partout
            public bool SpawnAnim;

            // habite par une ame errante : agit comme une creature IA
            public bool Ai;
            /// <summary>
            /// Host time at which the navmesh path is computed again, 1.5 s after the last one.
            /// </summary>
            public float AiRepath;
            /// <summary>
            /// Corners of the current path, or null to force a new path.
            /// </summary>
            public Vector3[] AiCorners;
            /// <summary>
            /// Corner being aimed at; it starts at 1 because corner 0 is the start point.
            /// </summary>
            public int AiIdx;
        }

        /// <summary>
        /// On the host this list is the authority; on clients OnEvent rebuilds it from each
        /// snapshot.
        /// </summary>
        internal static readonly List<P> List = new List<P>();
        /// <summary>
        /// False until the first placement after level generation; HostReset sets it false again.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Countdown timers for broadcasting, mini reveals and the once-per-second missing-object
        /// check.
        /// </summary>
        private static float syncT, revealT, checkT;
        /// <summary>
        /// Set by any change that clients must see; it makes Broadcast run sooner.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// LateUpdate looks up missing objects and re-hides visuals when this reaches 0, every 0.5
        /// s.
        /// </summary>
        private static float findT;

        // Veilleurs detruits (morceaux qui retombent)
        private static readonly List<PuppetVis> broken = new List<PuppetVis>();
        // orbe qui aspire l'ame du mort, une fois a l'ecart
        private sealed class Wisp
        {
            /// <summary>
            /// Position where the inhabited puppet died; the wisp starts 0.5 m above it.
            /// </summary>
            public Vector3 From;
            /// <summary>
            /// Start time; the flight lasts 1.4 s and the wisp is removed after 1.7 s.
            /// </summary>
            public float T0;
            public int Actor;
            /// <summary>
            /// Set once the wisp reaches the head, so the absorb sound and burst play a single
            /// time.
            /// </summary>
            public bool Gulped;      // derniere lueur engloutie par l'oeil
        }
        /// <summary>
        /// Wisps in flight toward the creature's head, ticked by TickWisps.
        /// </summary>
        private static readonly List<Wisp> wisps = new List<Wisp>();

        // ame d'un bot mort qui cherche un Veilleur libre
        private sealed class BotSoul
        {
            /// <summary>
            /// Negative owner id also stored as a key in botNames.
            /// </summary>
            public int Owner;
            /// <summary>
            /// Search origin; after a target is chosen it becomes that puppet's centre.
            /// </summary>
            public Vector3 At;
            /// <summary>
            /// Time of the next step: when the search starts, or when the chosen puppet is claimed
            /// after the travel delay.
            /// </summary>
            public float ReadyAt;
            /// <summary>
            /// Key of the chosen puppet; int.MinValue means none chosen yet.
            /// </summary>
            public int Target = int.MinValue;
        }

        // festin d'une ame capturee
        internal static float FestinEnd = -1f;
        // sprint libre apres le festin
        internal static float FreeSprintEnd = -1f;

        // couleurs
        internal static readonly Color Orange = new Color(1f, 0.55f, 0.12f);

        // voyant : marteau en mouvement (creature) / pulsation orange (Veilleur)
        private const float WorkPeriod = 1.3f;
        /// <summary>
        /// Built on first use by MakeWorkPulse and reused.
        /// </summary>
        private static AudioClip workPulse;
        /// <summary>
        /// Built on first use by Label.
        /// </summary>
        private static GUIStyle label;

        /// <summary>
        /// Time of the last soul-view diagnostic log line.
        /// </summary>
        private static float diagAt = -99f;
        /// <summary>
        /// Built on first use by MakeAbsorb when a wisp is swallowed.
        /// </summary>
        private static AudioClip absorbClip;

        /// <summary>
        /// False while the config entry does not exist yet, so every public entry point stays idle.
        /// </summary>
        internal static bool Enabled => Cfg.AmesActives != null && Cfg.AmesActives.B;

        // =====================================================================
        //  HOTE : logique
        // =====================================================================

        internal static void MarkWorking(P p)
        {
            // Working stays true for 0.5 s after this call, so callers must keep calling it while
            // the work lasts.
            if (p != null) p.WorkT = Time.time;
        }

        // marque un Veilleur au travail par sa cle
        internal static void MarkWorkingKey(int key)
        {
            // Does nothing when the key is unknown, because MarkWorking ignores null.
            MarkWorking(Find(key));
        }

        /// <summary>
        /// Actor 0 is excluded because it would match every free puppet.
        /// </summary>
        internal static void MarkWorkingOwner(int actor)
        {
            foreach (P p in List)
                if (p.Owner == actor && actor != 0) p.WorkT = Time.time;
        }

        /// <summary>
        /// Linear search; returns null when the key is unknown.
        /// </summary>
        internal static P Find(int key) => List.Find(p => p.Key == key);
        internal static bool IsKey(int key) => List.Exists(p => p.Key == key);
        /// <summary>
        /// Relies on the name given by Dress.
        /// </summary>
        internal static bool IsPuppet(Component c) => c != null && c.gameObject.name == Name;

        private static int KeyOf(PhysGrabObject p) => Net.KeyOf(p);

        // secondes restantes avant de pouvoir reprendre un Veilleur
        internal static float CooldownLeft(int actor)
        {
            // Reads the client copy; with an end of 50 s and now 47 s it returns 3, and it never
            // returns a negative value.
            if (!cdEnd.TryGetValue(actor, out float e)) return 0f;
            return Mathf.Max(0f, e - Time.time);
        }

        /// <summary>
        /// Same as CooldownLeft but for the capture window.
        /// </summary>
        internal static float CaptiveLeft(int actor)
        {
            if (!captiveEnd.TryGetValue(actor, out float e)) return 0f;
            return Mathf.Max(0f, e - Time.time);
        }

        /// <summary>
        /// -1 means no feast; otherwise the remaining seconds, floored at 0.
        /// </summary>
        internal static float FestinLeft =>
            FestinEnd < 0f ? 0f : Mathf.Max(0f, FestinEnd - Time.time);

        internal static float FreeSprintLeft =>
            FreeSprintEnd < 0f ? 0f : Mathf.Max(0f, FreeSprintEnd - Time.time);

        internal static bool MiniRevealed(int id) => revealed.Contains(id);

        /// <summary>
        /// Null when the local actor is not known (0 or less).
        /// </summary>
        internal static P Mine => Net.LocalActor <= 0
            ? null : List.Find(p => p.Owner == Net.LocalActor);

        /// <summary>
        /// Actor 0 is rejected because free puppets carry owner 0.
        /// </summary>
        internal static P OwnedBy(int actor)
        {
            if (actor == 0) return null;
            return List.Find(p => p.Owner == actor);
        }

        // facteur de ralentissement quand un Veilleur voit le mini
        internal static float MiniSlow(int id)
        {
            // Host-side factor; a config of 0.02 is clamped to 0.05, and when there is no live
            // reveal for the id it returns 1, meaning no slowdown.
            return Enabled && hostReveal.TryGetValue(id, out float e) && e > Time.time
                ? Mathf.Clamp(Cfg.VeilleurRalentitMinis.V, 0.05f, 1f) : 1f;
        }

        /// <summary>
        /// Destroys the networked objects, drops every host timer and table and sets dirty, so the
        /// next broadcast sends an empty list.
        /// </summary>
        internal static void HostReset()
        {
            placed = false;
            spots.Clear(); spotYaw.Clear(); respawnAt.Clear();
            LastInhabitedKillAt = -999f;
            hostCd.Clear(); hostCaptive.Clear(); hostReveal.Clear();
            lastPlayerPos.Clear(); lastPlayerDead.Clear(); playerVy.Clear();
            BotSoulsReset();
            RebuildReset();
            foreach (P p in List)
            {
                DestroyNet(p);
                p.Vis?.Destroy();
            }
            List.Clear();
            dirty = true;
        }

        /// <summary>
        /// Counts disabled avatars with a real actor, leaving out the creature player.
        /// </summary>
        private static int DeadCount(CreatureManager m)
        {
            int n = 0;
            // Returns 0 when there is no GameDirector.
            if (GameDirector.instance) foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
                if (a && a.isDisabled)
                {
                    int actor = Net.ActorOf(a);
                    if (actor > 0 && actor != m.CreatureActor) n++;
                }
            return n;
        }

        /// <summary>
        /// Target puppet count. With VeilleurNombre 3 and an area of 5200, sqrt(5200/1300) is 2,
        /// giving 6, kept within 1..10; with 4 dead players and 1 dead bot the floor is 4+1+1 = 6;
        /// the larger value is then clamped to 1..12.
        /// </summary>
        private static int Wanted(CreatureManager m)
        {
            // An area of 1 or less is treated as not measured yet.
            if (MapBalance.Area <= 1f) MapBalance.Measure();
            return Mathf.Clamp(Mathf.Max(
                Mathf.Clamp(Mathf.RoundToInt(Mathf.RoundToInt(Cfg.VeilleurNombre.V) * Mathf.Sqrt(Mathf.Max(1f, MapBalance.Area) / 1300f)), 1, 10),
                DeadCount(m) + BotDeadCount + 1), 1, 12);
        }

        /// <summary>
        /// Host tick, called every frame before the fixed-step movement; the order inside is
        /// placement, missing checks, respawns, timers, per-puppet rules, reveals, then broadcast.
        /// </summary>
        internal static void HostUpdate(CreatureManager m, float dt)
        {
            // Turning the feature off tears down every puppet once, and later calls return early.
            if (!Enabled)
            {
                if (List.Count > 0) HostReset();
                return;
            }
            LevelGenerator gen = LevelGenerator.Instance;
            // Spots come from the level path points, so nothing runs until generation has
            // finished.
            if (!gen || !gen.Generated) return;
            float now = Time.time;

            if (!placed)
            {
                // Set before placement, so a placement that finds no spot is not retried here;
                // missing puppets are queued by the once-per-second check below.
                placed = true;
                FindSpots();
                int wanted = Wanted(m);
                for (int i = 0; i < wanted; i++) SpawnAtFreeSpot(false);
                Plugin.Log.LogInfo(
                    $"Creature : [Veilleur] {List.Count} Veilleur(s) places ({spots.Count} emplacements possibles)");
                dirty = true;
            }

            // Veilleurs dont l'objet a disparu : on les retire et on en repose
            checkT -= dt;
            if (checkT <= 0f)
            {
                checkT = 1f;
                // Removes puppets whose object has vanished, for example destroyed or removed
                // elsewhere.
                List.RemoveAll(p =>
                {
                    if (p.Pgo) return false;
                    p.Vis?.Destroy();
                    dirty = true;
                    return true;
                });
                // With 6 wanted, 4 alive and 1 respawn pending, one more respawn is queued at
                // now+4; further ones are spaced 2 s apart.
                int missing = Wanted(m) - List.Count - respawnAt.Count;
                for (int i = 0; i < missing; i++)
                    respawnAt.Add(now + 4f + i * 2f);
            }

            // Walks backward because of RemoveAt; a failed spawn is re-added at the end, past the
            // current index, so it waits 3 s instead of retrying in the same pass.
            for (int i = respawnAt.Count - 1; i >= 0; i--)
                if (now >= respawnAt[i])
                {
                    respawnAt.RemoveAt(i);
                    if (!SpawnAtFreeSpot(true)) respawnAt.Add(now + 3f);
                }

            // capture finie
            foreach (int a in new List<int>(hostCaptive.Keys))
                if (now >= hostCaptive[a])
                { hostCaptive.Remove(a); hostCd[a] = now + Cfg.VeilleurDelaiReprise.V; dirty = true; }

            // Updates fall speeds before the per-puppet trample checks that read them.
            TrackPlayers(dt);
            BotSoulsUpdate(m, now);

            EnemyRobe crea = m.MonsterPresent ? m.Monster : null;

            // Iterates over a copy because HostKill removes entries from List.
            foreach (P p in List.ToArray())
            {
                if (!p.Pgo) continue;
                Vector3 c = Center(p);

                // tombe dans le vide
                if (c.y < -60f)
                {
                    HostKill(m, p, 3, false, Vector3.zero);
                    continue;
                }

                // The grab list can be null, and then the puppet counts as not held.
                bool held = p.Pgo.playerGrabbing != null && p.Pgo.playerGrabbing.Count > 0;
                if (held != p.Held) { p.Held = held; dirty = true; }
                // Only owned puppets count as working, inside the 0.5 s window after the last
                // MarkWorking.
                bool working = p.Owner != 0 && now - p.WorkT < 0.5f;
                if (working != p.Working) { p.Working = working; dirty = true; }

                // habite par un joueur mais il n'est plus la : c'etait une sortie
                if (p.Owner != 0 && !p.Ai)
                {
                    PlayerAvatar who = Net.AvatarOf(p.Owner);
                    if (!who || !who.isDisabled || !Net.ActorPresent(p.Owner))
                        { Release(p, "son ame est repartie"); continue; }
                }

                // habite par une ame errante : l'IA le guide pour reparer les generateurs
                if (p.Ai && p.Owner != 0)
                {
                    // Bot souls get the full bot behaviour, other AI owners only the generator
                    // repair.
                    if (IsBotSoul(p.Owner)) BotDrive(m, p, c, now);
                    else AiDrive(p, c, now);
                }

                // zone sacree : l'ame ou le Veilleur qui y entre meurt
                if (p.Owner != 0 && Cfg.VeilleurBrule.B && InSacred(c))
                {
                    HostKill(m, p, 4, false, Vector3.up * 2.5f);
                    continue;
                }

                // objet intouchable : ni impacts ni bruit pour les ennemis
                NoImpacts(p);

                // mene par une ame : il suit son entree
                p.Desired = Vector3.zero;
                if (p.Owner != 0 && !held && now - p.InT < 0.6f && now >= p.Stun)
                {
                    Vector3 mv = new Vector3(p.InMx, 0f, p.InMz);
                    // Only vectors longer than 1 are scaled down: a diagonal (1,1) becomes length
                    // 1, while a half-pushed stick stays slow.
                    if (mv.sqrMagnitude > 1f) mv.Normalize();
                    p.Desired = mv * Cfg.VeilleurVitesse.V;
                    // refuse d'entrer dans la zone sacree
                    if (ExtractionZone.Forbids && ExtractionZone.Inside(c + p.Desired * 0.5f, 0f) && !ExtractionZone.Inside(c, 0f))
                        p.Desired = Vector3.zero;
                }

                // marche dessus et l'ecrase
                if (p.Owner != 0 && Cfg.VeilleurEcrasement.B && !held)
                    CheckTrample(m, p, c, crea);
            }

            // Reveal checks run every 0.2 s rather than every frame.
            revealT -= dt;
            if (revealT <= 0f) { revealT = 0.2f; RevealMinis(now); }

            syncT -= dt;
            // Busy while any puppet is owned or any capture or cooldown runs.
            bool busy = List.Exists(p => p.Owner != 0) || hostCaptive.Count > 0 || hostCd.Count > 0;
            // When busy, Broadcast resets syncT to 0.1, so state goes out every 0.1 s; when idle
            // the heartbeat is every 1.5 s, and a dirty change goes out once syncT drops to 0.5,
            // at most 1 s after the previous send.
            if ((dirty && syncT <= (busy ? 0f : 0.5f)) || syncT <= 0f)
                Broadcast(m, busy);
        }

        // =====================================================================
        //  MVT PHYSIQUE (hote, FixedUpdate)
        // =====================================================================

        internal static void HostFixedUpdate(CreatureManager m)
        {
            // Runs on the fixed physics step and applies the Desired vector that HostUpdate
            // computed.
            if (!Enabled) return;
            foreach (P p in List)
            {
                // Held and kinematic bodies are left to their holder.
                if (!p.Pgo || !p.Pgo.rb || p.Pgo.rb.isKinematic || p.Held) continue;
                Rigidbody rb = p.Pgo.rb;

                if (p.Desired.sqrMagnitude > 0.0001f)
                {
                    Vector3 cur = rb.linearVelocity;
                    // Vertical speed is kept, so gravity and falls continue while walking.
                    float vy = cur.y;
                    // un mur devant et rien au-dessus : il monte dessus tout seul
                    Vector3 c0 = Center(p) + Vector3.up * 0.05f;
                    int layers = LayerMask.GetMask("Default");
                    if (Physics.Raycast(c0, p.Desired.normalized, p.R + 0.25f, layers, QueryTriggerInteraction.Ignore))
                    {
                        Vector3 hCur = new Vector3(cur.x, 0f, cur.z);
                        if (!Physics.Raycast(Center(p) + Vector3.up * 0.45f, p.Desired.normalized, p.R + 0.3f, layers, QueryTriggerInteraction.Ignore)
                            && hCur.magnitude < p.Desired.magnitude * 0.4f)
                            vy = Mathf.Max(vy, 2.4f);
                    }
                    rb.linearVelocity = new Vector3(p.Desired.x, vy, p.Desired.z);
                }
                else
                {
                    // frottement horizontal, la chute continue
                    Vector3 cur = rb.linearVelocity;
                    // Without input, horizontal speed is multiplied by 0.6 each physics step, so
                    // it stops within a few steps while falling is untouched.
                    rb.linearVelocity = new Vector3(cur.x * 0.6f, cur.y, cur.z * 0.6f);
                }
                // le couple de rotation du corps physique, pour qu'il ne se mette pas de travers
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Refreshes, for 0.3 s, both the impact handling and the enemy investigation from impacts
        /// on the puppet object.
        /// </summary>
        private static void NoImpacts(P p)
        {
            PhysGrabObjectImpactDetector d = p.Pgo.impactDetector;
            if (!d) return;
            d.ImpactDisable(0.3f);
            d.OverrideEnemyInvestigateDisable(0.3f);
        }

        // vitesse verticale des joueurs, pour reperer la chute libre
        private static void TrackPlayers(float dt)
        {
            // A zero dt would divide by zero in the speed estimate.
            if (!GameDirector.instance || dt <= 0f) return;
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
            {
                if (!a) continue;
                Vector3 pos = a.transform.position;
                if (lastPlayerPos.TryGetValue(a, out Vector3 prev))
                {
                    // Falling 0.05 m in a 0.02 s step gives -2.5; it is averaged half and half
                    // with the previous estimate, and the first sample uses itself as the old
                    // value.
                    float inst = (pos.y - prev.y) / dt;
                    float old = playerVy.TryGetValue(a, out float o) ? o : inst;
                    playerVy[a] = Mathf.Lerp(old, inst, 0.5f);
                }
                lastPlayerPos[a] = pos;

                bool dead = a.isDisabled;
                // Needs a previous entry, so an avatar first seen already dead starts no cooldown.
                if (dead && lastPlayerDead.TryGetValue(a, out bool wasDead) && !wasDead)
                {
                    int actor = Net.ActorOf(a);
                    CreatureManager m = CreatureManager.I;
                    float delay = Cfg.VeilleurDelaiMort != null ? Cfg.VeilleurDelaiMort.V : 40f;
                    // The creature player, unknown actors and delays of 0.05 s or less are
                    // skipped; 40 s is used when the config entry does not exist.
                    if (actor != 0 && (m == null || actor != m.CreatureActor) && delay > 0.05f)
                    {
                        float end = Time.time + delay;
                        // An existing later end is kept, so a death never shortens a longer
                        // cooldown.
                        if (!hostCd.TryGetValue(actor, out float cur) || cur < end)
                        {
                            hostCd[actor] = end;
                            dirty = true;
                        }
                        Plugin.Log.LogInfo(
                            $"Creature : [Veilleur] {a.playerName} est mort : attente {delay:0} s avant de pouvoir habiter un Veilleur");
                    }
                }
                lastPlayerDead[a] = dead;
            }
        }

        // la creature ecrase un Veilleur en marchant dessus, ou un chasseur qui tombe dessus
        private static void CheckTrample(CreatureManager m, P p, Vector3 c, EnemyRobe monster)
        {
            // Feet are the centre minus the radius; both the creature and the players are tested
            // against this point.
            Vector3 feet = new Vector3(c.x, c.y - p.R, c.z);
            if (monster && monster.enemy && monster.enemy.NavMeshAgent)
            {
                Vector3 cc = monster.enemy.NavMeshAgent.transform.position;
                Vector3 d = cc - feet;
                float dy = d.y;
                d.y = 0f;
                // The creature counts when its agent stands within 0.6 m horizontally and between
                // 0.6 m below and 1.4 m above the feet; this cause can start a feast.
                if (d.magnitude < 0.6f && dy > -0.6f && dy < 1.4f)
                { HostKill(m, p, 1, true, (feet - cc).normalized * 2f); return; }
            }
            if (!GameDirector.instance) return;
            foreach (PlayerAvatar pl in GameDirector.instance.PlayerList)
            {
                if (!pl || pl.isDisabled) continue;
                int actor = Net.ActorOf(pl);
                if (actor <= 0 || actor == m.CreatureActor) continue;
                Vector3 pp = pl.transform.position;
                Vector3 d = pp - feet;
                float dy = d.y;
                d.y = 0f;
                float h = d.magnitude;
                float vy = playerVy.TryGetValue(pl, out float v) ? v : 0f;
                // saute dessus en chute, ou arrive en courant
                bool falling = h < 0.42f && dy > 0.05f && dy < 0.95f && vy < -1.2f;
                // Sprinting into it counts within 0.5 m horizontally and 0.8 m vertically.
                bool sprinting = pl.isSprinting && h < 0.5f && Mathf.Abs(dy) < 0.8f;
                if (falling || sprinting)
                {
                    // Only the first trampling player is handled, since HostKill has already
                    // removed the puppet.
                    HostKill(m, p, 2, false, (feet - pp).normalized * 2f);
                    Net.Send(183, new object[] { pl.playerName + " a ecrase un Veilleur !", 3f }, -1, true);
                    return;
                }
            }
        }

        /// <summary>
        /// A mini is revealed when it is wandering or chasing, lies within VeilleurYeuxPortee and
        /// VeilleurYeuxAngle of the owner's gaze from 0.55 m above the centre, and no Default
        /// geometry lies between.
        /// </summary>
        private static void RevealMinis(float now)
        {
            bool changed = false;
            int blocker = LayerMask.GetMask("Default");
            foreach (P p in List)
            {
                if (p.Owner == 0 || !p.Eyes || !p.Pgo) continue;
                Vector3 eye = Center(p) + Vector3.up * 0.55f;
                Vector3 fwd = Quaternion.Euler(p.Pitch, p.Yaw, 0f) * Vector3.forward;
                foreach (Minis.Mini m in Minis.List)
                {
                    if (m.State != Minis.St.Wander && m.State != Minis.St.Chase) continue;
                    Vector3 mp = m.Pos + Vector3.up * 0.6f;
                    Vector3 d = mp - eye;
                    if (d.magnitude > Cfg.VeilleurYeuxPortee.V) continue;
                    if (Vector3.Angle(fwd, d) > Cfg.VeilleurYeuxAngle.V) continue;
                    if (Physics.Linecast(eye, mp, blocker, QueryTriggerInteraction.Ignore)) continue;
                    // Each sighting extends the reveal to now+0.6; only a new or lapsed reveal
                    // logs and marks the state changed.
                    bool fresh = !hostReveal.TryGetValue(m.Id, out float end) || end < now;
                    hostReveal[m.Id] = now + 0.6f;
                    if (fresh)
                    {
                        changed = true;
                        Plugin.Log.LogInfo(
                            $"Creature : [Veilleur] mini-monstre {m.Id} repere par un Veilleur");
                    }
                }
            }
            // Entries more than 1 s past their end are removed, and removing one also changes the
            // state.
            foreach (int id in new List<int>(hostReveal.Keys))
                if (hostReveal[id] < now - 1f) { hostReveal.Remove(id); changed = true; }
            if (changed) dirty = true;
        }

        // =====================================================================
        //  ETAT RESEAU
        // =====================================================================

        private static void Broadcast(CreatureManager m, bool busy)
        {
            // Clears dirty and sets the next heartbeat: 0.1 s when busy, 1.5 s when idle.
            dirty = false;
            syncT = busy ? 0.1f : 1.5f;
            float now = Time.time;
            int n = List.Count;
            var keys = new int[n]; var owners = new int[n]; var flags = new int[n];
            var yaws = new float[n]; var pitches = new float[n]; var lures = new float[n];
            for (int i = 0; i < n; i++)
            {
                P p = List[i];
                keys[i] = p.Key;
                owners[i] = p.Owner;
                // Flag bits: 1 eyes, 2 held, 4 spawn animation, 8 working.
                flags[i] = (p.Eyes ? 1 : 0) | (p.Held ? 2 : 0) | (p.SpawnAnim ? 4 : 0) | (p.Working ? 8 : 0);
                yaws[i] = p.Yaw;
                pitches[i] = p.Pitch;
                // Timers are sent as remaining seconds, because each peer has its own Time.time;
                // receivers add them to their clock.
                lures[i] = Mathf.Max(0f, p.LureReadyAt - now);
                // SpawnAnim is cleared after one send, so bit 4 reaches clients in one snapshot
                // only.
                p.SpawnAnim = false;
            }

            var cdA = new List<int>(); var cdV = new List<float>();
            foreach (var kv in hostCd)
                if (kv.Value > now) { cdA.Add(kv.Key); cdV.Add(kv.Value - now); }
            foreach (int a in new List<int>(hostCd.Keys)) if (hostCd[a] <= now) hostCd.Remove(a);

            var capA = new List<int>(); var capV = new List<float>();
            foreach (var kv in hostCaptive) { capA.Add(kv.Key); capV.Add(Mathf.Max(0f, kv.Value - now)); }

            var revA = new List<int>();
            foreach (var kv in hostReveal) if (kv.Value > now) revA.Add(kv.Key);

            // Field order must match the indices read in OnEvent's KState case; the level id lets
            // receivers drop snapshots from another level.
            Net.Send(198, new object[] {
                KState, CreatureManager.CurrentLevelId(),
                keys, owners, flags, yaws, pitches, lures,
                cdA.ToArray(), cdV.ToArray(), capA.ToArray(), capV.ToArray(), revA.ToArray(),
                m.Host.FestinLeft }, -1, false);
        }

        // emplacements au pied des murs, loin du camion et de l'extraction
        private static void FindSpots()
        {
            // Builds spots from the level path points, each nudged up to 1 m, snapped to the
            // navmesh and to the floor, and pushed against the nearest wall when one is close.
            spots.Clear(); spotYaw.Clear();
            LevelGenerator gen = LevelGenerator.Instance;
            if (!gen || gen.LevelPathPoints == null) return;

            var trucks = new List<Vector3>();
            foreach (RoomVolume rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                if (rv && rv.Truck) trucks.Add(rv.transform.position);

            int layers = LayerMask.GetMask("Default");
            foreach (LevelPoint lp in gen.LevelPathPoints)
            {
                // Truck points and module connection points are never used.
                if (!lp || lp.Truck || lp.ModuleConnect) continue;
                Vector3 at = lp.transform.position
                    + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                // Points with no navmesh within 1.5 m are dropped.
                if (!NavMesh.SamplePosition(at, out NavMeshHit nh, 1.5f, -1)) continue;
                at = nh.position;
                // Points inside the extraction zone or within 3 m of it are dropped, as are points
                // within 12 m of a truck room.
                if (ExtractionZone.Inside(at, 3f)) continue;

                bool nearTruck = false;
                foreach (Vector3 t in trucks)
                    if (Vector3.Distance(t, at) < 12f) { nearTruck = true; break; }
                if (nearTruck) continue;

                // Needs a Default floor within 0.9 m below the point.
                if (!Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out RaycastHit floor, 1.5f, layers, QueryTriggerInteraction.Ignore))
                    continue;
                at = floor.point;

                // le mur le plus proche, assez haut pour s'y adosser
                float bestD = 2.2f;
                Vector3 wall = default, normal = default;
                bool hasWall = false;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    if (Physics.Raycast(at + Vector3.up * 0.3f, dir, out RaycastHit w, bestD, layers, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(w.normal.y) < 0.3f
                        && Physics.Raycast(at + Vector3.up * 0.9f, dir, w.distance + 0.3f, layers, QueryTriggerInteraction.Ignore))
                    {
                        bestD = w.distance;
                        wall = w.point;
                        normal = new Vector3(w.normal.x, 0f, w.normal.z).normalized;
                        hasWall = true;
                    }
                }

                float yaw = UnityEngine.Random.Range(0f, 360f);
                // The spot moves to the floor 0.2 m out from the wall only when that floor is
                // within 0.3 m of the original height; the yaw then faces away from the wall.
                if (hasWall
                    && Physics.Raycast(new Vector3(wall.x, at.y, wall.z) + normal * 0.2f + Vector3.up * 0.5f, Vector3.down,
                        out RaycastHit back, 1.2f, layers, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(back.point.y - at.y) < 0.3f)
                {
                    at = back.point;
                    yaw = Mathf.Atan2(normal.x, normal.z) * Mathf.Rad2Deg;
                }

                // Spots where a 0.15 m sphere 0.3 m up overlaps geometry are dropped.
                if (Physics.CheckSphere(at + Vector3.up * 0.3f, 0.15f, layers, QueryTriggerInteraction.Ignore)) continue;
                spots.Add(at);
                spotYaw.Add(yaw);
            }
        }

        // pose un Veilleur sur l'emplacement le plus a l'ecart des autres
        private static bool SpawnAtFreeSpot(bool respawn)
        {
            // An empty spot list is rebuilt once before giving up.
            if (spots.Count == 0) FindSpots();
            if (spots.Count == 0) return false;

            float bestScore = -1f;
            int best = -1;
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 s = spots[i];
                // The score is the distance to the nearest existing puppet, capped at 60; a
                // respawn within 8 m of a living player drops to 0.5; 0..3 of random jitter
                // follows, so a spot 20 m away beats one 10 m away unless the random draws close
                // the gap.
                float score = 60f;
                foreach (P p in List)
                    if (p.Pgo) score = Mathf.Min(score, Vector3.Distance(s, Center(p)));
                // pas sous les yeux d'un vivant
                if (respawn && GameDirector.instance)
                    foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
                        if (a && !a.isDisabled && Vector3.Distance(a.transform.position, s) < 8f)
                            score = Mathf.Min(score, 0.5f);
                score += UnityEngine.Random.Range(0f, 3f);
                if (score > bestScore) { bestScore = score; best = i; }
            }
            if (best < 0) return false;

            P np = Spawn(spots[best], spotYaw[best]);
            if (np == null) return false;
            np.SpawnAnim = respawn;
            // Only respawns send KSpawn; the first placement reaches clients through the next
            // snapshot.
            if (respawn) Net.Send(198, new object[] { KSpawn, np.Key, spots[best] }, -1, true);
            dirty = true;
            return true;
        }

        /// <summary>
        /// Builds the puppet from the game's small enemy valuable prefab; in multiplayer it is
        /// created as a room object under the Valuables path, so the room owns it.
        /// </summary>
        private static P Spawn(Vector3 floor, float yaw)
        {
            AssetManager am = AssetManager.instance;
            GameObject prefab = am ? am.enemyValuableSmall : null;
            if (!prefab)
            {
                Plugin.Log.LogWarning("Creature : [Veilleur] orbe du jeu introuvable");
                return null;
            }
            try
            {
                Vector3 at = floor + Vector3.up * 0.25f;
                GameObject go = Net.Multi
                    ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, at, Quaternion.identity, 0, null)
                    : UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                PhysGrabObject pgo = go ? go.GetComponent<PhysGrabObject>() : null;
                // An object without PhysGrabObject is destroyed and counts as a failure.
                if (!pgo)
                {
                    if (go) UnityEngine.Object.Destroy(go);
                    return null;
                }
                P p = new P { Key = KeyOf(pgo), Pgo = pgo, Yaw = yaw };
                List.Add(p);
                // Dressing right away hides the prefab's own visuals and sets the radius before
                // anything else reads it.
                Dress(p);
                return p;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Veilleur] creation impossible (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Uses PhotonNetwork.Destroy in multiplayer so every peer loses the object; Pgo is set to
        /// null even when destruction throws.
        /// </summary>
        private static void DestroyNet(P p)
        {
            if (!p.Pgo) return;
            try
            {
                if (Net.Multi) PhotonNetwork.Destroy(p.Pgo.gameObject);
                else UnityEngine.Object.Destroy(p.Pgo.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Veilleur] suppression impossible (" + e.Message + ")");
            }
            p.Pgo = null;
        }

        /// <summary>
        /// Callers that drive AI clear Ai before calling this, since Release resets only the owner,
        /// eyes and movement.
        /// </summary>
        private static void Release(P p, string why)
        {
            if (p.Owner == 0) return;
            Plugin.Log.LogInfo($"Creature : [Veilleur] {p.Key} relache ({why})");
            Generators.HostPuppetReleased(p.Key);
            p.Owner = 0;
            p.Eyes = false;
            p.Desired = Vector3.zero;
            dirty = true;
        }

        // zone sacree, sans tenir compte du delai de grace du cercle
        private static bool InSacred(Vector3 c)
        {
            float grace = ExtractionZone.CircleGraceUntil;
            ExtractionZone.CircleGraceUntil = -1f;
            try { return ExtractionZone.Inside(c, 0f); }
            finally { ExtractionZone.CircleGraceUntil = grace; }
        }

        // cause : 0 griffes, 1 ecrase par la creature, 2 par un chasseur, 3 perdu, 4 brule
        private static void HostKill(CreatureManager m, P p, int cause, bool byCreature, Vector3 push)
        {
            Vector3 at = Center(p);
            int owner = p.Owner;
            string[] causes = { "griffes", "ecrase par la creature", "ecrase par un chasseur", "perdu", "brule par une barriere sacree" };
            Plugin.Log.LogInfo(
                $"Creature : [Veilleur] {p.Key} detruit ({causes[Mathf.Clamp(cause, 0, 4)]}){(owner != 0 ? " - habite par " + owner : "")}");
            Net.Send(198, new object[] { KKill, p.Key, owner, at, cause, push, p.Yaw }, -1, true);
            if (owner != 0)
            {
                LastInhabitedKillAt = Time.time;
                Generators.HostPuppetDestroyed(p.Key);
            }
            DestroyNet(p);
            p.Vis?.Destroy();
            p.Vis = null;
            List.Remove(p);
            respawnAt.Add(Time.time + 5f);
            dirty = true;
            if (owner == 0) return;

            PlayerAvatar who = Net.AvatarOf(owner);
            float festin = Cfg.VeilleurFestin.V;
            // A feast needs a creature kill (claw or creature trample) and a VeilleurFestin above
            // 0.05 s.
            bool feast = byCreature && festin > 0.05f;
            // A bot soul waits the retake delay, plus the feast when there is one, before looking
            // for another puppet.
            BotSoulKilled(owner, at, Cfg.VeilleurDelaiReprise.V + (feast ? festin : 0f));
            if (feast)
            {
                // l'ame est avalee : captive le temps du festin
                hostCaptive[owner] = Time.time + festin;
                m.Host.StartFestin(festin);
                Net.Send(198, new object[] { KFestin, owner, festin, at }, -1, true);
                // The announcement goes only to a real creature player.
                if (m.CreatureActor > 0)
                {
                    string soul = who ? who.playerName : (BotSoulName(owner) ?? "?");
                    string sprint = Cfg.VeilleurFestinSprint.V > 0.05f
                        ? $" + sprint gratuit {Mathf.RoundToInt(Cfg.VeilleurFestinSprint.V)} s" : "";
                    Net.Send(183, new object[] {
                        $"FESTIN D'AME : tu as avale l'ame de {soul} ! Tu entends tout pendant {Mathf.RoundToInt(festin)} s{sprint}", 4f },
                        m.CreatureActor, true);
                }
            }
            else
            {
                hostCd[owner] = Time.time + Cfg.VeilleurDelaiReprise.V;
                // Creature trampling sends its short notice only when feasts are turned off.
                if (cause == 1 && festin <= 0.05f && m.CreatureActor > 0)
                    Net.Send(183, new object[] { "Tu as ecrase un Veilleur", 2.5f }, m.CreatureActor, true);
            }
        }

        // coup de griffes de la creature : detruit les Veilleurs habites dans l'arc
        internal static int HostClawSweep(CreatureManager m, Vector3 origin, Vector3 fwd, float range, float half)
        {
            if (!Enabled) return 0;
            int hits = 0;
            int layers = LayerMask.GetMask("Default");
            foreach (P p in List.ToArray())
            {
                if (p.Owner == 0 || !p.Pgo) continue;
                Vector3 c = Center(p);
                Vector3 d = c - origin;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                if (flat.magnitude > range + 0.6f || d.y < -2.6f || d.y > 1.2f) continue;
                // A puppet almost straight below or above has no usable direction, so the angle
                // test is skipped.
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > half + 15f) continue;
                if (HostLogic.BehindVeil(origin, c)) continue;
                // visible depuis la tete ou depuis un metre plus bas
                if (Physics.Linecast(origin, c + Vector3.up * 0.3f, layers, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(origin + Vector3.down * 1f, c + Vector3.up * 0.3f, layers, QueryTriggerInteraction.Ignore))
                    continue;
                HostKill(m, p, 0, true, flat.sqrMagnitude > 0.01f ? flat.normalized * 3f : fwd * 3f);
                hits++;
            }
            return hits;
        }

        // l'objet touche est-il un Veilleur ? (habite : il est detruit)
        internal static bool HostClaw(CreatureManager m, PhysGrabObject pgo, Vector3 from, ref int hits)
        {
            P p = List.Find(x => x.Pgo == pgo);
            if (p == null) return false;
            if (p.Owner != 0)
            {
                HostKill(m, p, 0, true, (Center(p) - from).normalized * 3f);
                hits++;
            }
            return true;
        }

        internal static void HostRequest(CreatureManager m, int actor, float[] a)
        {
            // a[0] is the request type, and the other fields depend on it.
            if (!Enabled || a == null || a.Length < 1) return;
            int t = (int)a[0];
            float now = Time.time;

            if (t == RPossess && a.Length >= 2)
            {
                P p = Find((int)a[1]);
                PlayerAvatar who = Net.AvatarOf(actor);
                // A possess needs a free, unheld, existing puppet and a dead, non-creature
                // requester that is not already inside one, captive or in cooldown.
                if (p == null || !p.Pgo || p.Owner != 0 || p.Held
                    || actor == m.CreatureActor
                    || !who || !who.isDisabled) return;
                if (OwnedBy(actor) != null || hostCaptive.ContainsKey(actor)) return;
                if (hostCd.TryGetValue(actor, out float wait) && wait > now) return;
                // verifie la distance (l'hote aussi peut etre mort et regarder de loin)
                if (Souls.TryPos(actor, out Vector3 ap) && Vector3.Distance(ap, Center(p)) > Cfg.VeilleurPorteeAppel.V + 3f)
                    return;
                p.Owner = actor;
                p.Eyes = true;
                // -9 keeps the puppet still until the first input arrives.
                p.InT = -9f;
                // The new owner cannot lure during the first 2 s, or longer if a lure recharge was
                // already running.
                p.LureReadyAt = Mathf.Max(p.LureReadyAt, now + 2f);
                Plugin.Log.LogInfo(
                    $"Creature : [Veilleur] {p.Key} habite par {(who ? who.playerName : actor.ToString())}");
                dirty = true;
                return;
            }

            // le reste ne vaut que pour le Veilleur mene par cette ame
            P mine = OwnedBy(actor);
            if (mine == null) return;

            // Leaving is not done on request: HostUpdate releases the puppet when the owner is
            // revived or gone.
            if (t == RLeave) return; // la sortie se commande, elle ne se devine pas

            if (t == RInput && a.Length >= 5)
            {
                mine.InMx = Mathf.Clamp(a[1], -1f, 1f);
                mine.InMz = Mathf.Clamp(a[2], -1f, 1f);
                // Only a turn of more than 2 degrees marks the state dirty, so small jitter does
                // not trigger broadcasts.
                if (Mathf.Abs(Mathf.DeltaAngle(mine.Yaw, a[3])) > 2f ||
                    Mathf.Abs(mine.Pitch - a[4]) > 2f) dirty = true;
                mine.Yaw = a[3];
                mine.Pitch = Mathf.Clamp(a[4], -60f, 60f);
                mine.InT = now;
                return;
            }

            if (t == RLure)
            {
                // Requests before LureReadyAt are dropped silently.
                if (now < mine.LureReadyAt || !mine.Pgo) return;
                mine.LureReadyAt = now + Cfg.VeilleurRechargeLeurre.V;
                Vector3 at = Center(mine) + Vector3.up * 0.4f;
                Net.Send(198, new object[] { KLure, mine.Key, at }, -1, true);
                // Makes a noise at the lure position credited to the requesting actor.
                m.Host.ExternalNoise(at, actor, Cfg.VeilleurBruitLeurre.V, "leurre d'un Veilleur");
                dirty = true;
                return;
            }

            if (t == REyes && a.Length >= 2)
            {
                mine.Eyes = a[1] > 0.5f;
                dirty = true;
                return;
            }
        }

        /// <summary>
        /// Handles host events on every peer, the host included, which already owns the real state
        /// and so only takes the shared parts.
        /// </summary>
        internal static void OnEvent(CreatureManager m, object[] a)
        {
            int t = (int)a[0];
            switch (t)
            {
                case KState:
                {
                    // Snapshots from another level are ignored.
                    if ((string)a[1] != CreatureManager.CurrentLevelId()) break;
                    int[] keys = (int[])a[2]; int[] owners = (int[])a[3]; int[] flags = (int[])a[4];
                    float[] yaws = (float[])a[5]; float[] pitches = (float[])a[6]; float[] lures = (float[])a[7];
                    // On clients, puppets missing from the snapshot are removed with their model,
                    // because the snapshot is the full list.
                    if (!m.IsHost)
                    {
                        // les Veilleurs absents de l'etat ont vraiment disparu (ramasses, detruits)
                        var have = new HashSet<int>(keys);
                        foreach (P old in List.ToArray())
                            if (!have.Contains(old.Key)) { old.Vis?.Destroy(); List.Remove(old); }
                    }
                    for (int i = 0; i < keys.Length; i++)
                    {
                        P p = Find(keys[i]);
                        if (p == null)
                        {
                            if (m.IsHost) continue; // l'hote les connait deja
                            p = new P { Key = keys[i], Yaw = yaws[i] };
                            List.Add(p);
                        }
                        if (!m.IsHost)
                        {
                            p.Owner = owners[i];
                            p.Eyes = (flags[i] & 1) != 0;
                            p.Held = (flags[i] & 2) != 0;
                            p.Working = (flags[i] & 8) != 0;
                            // The local owner keeps its own yaw and pitch, which SendInput already
                            // set, so network lag does not snap its view back.
                            if (p.Owner != Net.LocalActor)
                            { p.Yaw = yaws[i]; p.Pitch = pitches[i]; }
                        }
                        p.LureLeft = lures[i];
                        // A spawn flag starts the appear animation only if none has played yet,
                        // since SpawnT starts at -9.
                        if ((flags[i] & 4) != 0 && p.SpawnT < 0f) p.SpawnT = Time.time;
                    }
                    // Cooldowns, captures and reveals are replaced, not merged; a remaining time
                    // of 3 becomes local now+3.
                    cdEnd.Clear(); captiveEnd.Clear(); revealed.Clear();
                    int[] cdA = (int[])a[8]; float[] cdV = (float[])a[9];
                    for (int i = 0; i < cdA.Length; i++) cdEnd[cdA[i]] = Time.time + cdV[i];
                    int[] capA = (int[])a[10]; float[] capV = (float[])a[11];
                    for (int i = 0; i < capA.Length; i++) captiveEnd[capA[i]] = Time.time + capV[i];
                    foreach (int id in (int[])a[12]) revealed.Add(id);
                    float fe = (float)a[13];
                    // A feast time of 0 or less clears the feast.
                    FestinEnd = fe > 0f ? Time.time + fe : -1f;
                    break;
                }
                // un Veilleur vient de tomber en poussiere
                case KKill:
                {
                    int key = (int)a[1];
                    int owner = (int)a[2];
                    Vector3 at = (Vector3)a[3];
                    int cause = (int)a[4];
                    Vector3 push = (Vector3)a[5];
                    P p = Find(key);
                    if (p != null)
                    {
                        if (p.Vis != null)
                        {
                            // The model falls apart and moves to broken, so the pieces keep
                            // falling after the puppet is gone.
                            p.Vis.Dislocate(push);
                            broken.Add(p.Vis);
                            p.Vis = null;
                        }
                        List.Remove(p);
                    }
                    Sfx3D.Play(PuppetModel.Clatter, at, 0.9f, 22f);
                    if (cause == 4) Burn(at);
                    // message pour celui qui le vivait
                    if (owner == Net.LocalActor && cause != 1 && cause != 0)
                    {
                        string why = cause == 4
                            ? "Ton Veilleur a brule : une ame errante ne passe pas les barrieres sacrees !"
                            : cause == 2 ? "Un chasseur t'a ecrase... Attends un peu avant de reprendre un Veilleur"
                            : "Ton Veilleur est perdu";
                        Hud.Message(why, 3.5f);
                    }
                    else if (cause == 4 && owner != 0 && !m.IsLocalCreature)
                        Hud.Message("Un Veilleur a brule en passant une barriere sacree", 3f);
                    break;
                }
                // l'ame vient d'etre prise : la creature entend tout et peut achever
                case KFestin:
                {
                    int owner = (int)a[1];
                    float dur = (float)a[2];
                    Vector3 at = (Vector3)a[3];
                    captiveEnd[owner] = Time.time + dur;
                    // Other peers only extend an existing feast; the local creature sets it
                    // exactly and starts the free sprint when configured.
                    if (!m.IsLocalCreature) FestinEnd = Mathf.Max(FestinEnd, Time.time + dur);
                    else
                    {
                        FestinEnd = Time.time + dur;
                        if (Cfg.VeilleurFestinSprint.V > 0.05f)
                            FreeSprintEnd = Time.time + Cfg.VeilleurFestinSprint.V;
                    }
                    // The wisp flies from the death point to the creature's head.
                    wisps.Add(new Wisp { From = at, T0 = Time.time, Actor = owner });
                    break;
                }
                case KLure:
                {
                    P p = Find((int)a[1]);
                    if (p != null) p.LureT = Time.time;
                    Sfx3D.Play(PuppetModel.Knock, (Vector3)a[2], 1f, 30f);
                    break;
                }
                case KRebuild:
                {
                    RecvRebuilds(a);
                    break;
                }
                // un Veilleur vient de surgir : on l'allume tout de suite
                case KSpawn:
                {
                    int key = (int)a[1];
                    P p = Find(key);
                    // A client may learn of a respawn before the snapshot that lists it, so it
                    // creates the entry now; the host already has it.
                    if (p == null && !m.IsHost)
                    {
                        p = new P { Key = key };
                        List.Add(p);
                    }
                    if (p != null) p.SpawnT = Time.time;
                    Sfx3D.Play(PuppetModel.Chime, (Vector3)a[2], 0.6f, 16f);
                    break;
                }
            }
        }

        // --- actions (clients) ---
        internal static void RequestPossess(int key) => Net.Send(199, new float[] { RPossess, key }, 0, true);
        /// <summary>
        /// The host handles this in HostRequest, where it is ignored.
        /// </summary>
        internal static void RequestLeave() => Net.Send(199, new float[] { RLeave }, 0, true);
        internal static void RequestLure() => Net.Send(199, new float[] { RLure }, 0, true);
        /// <summary>
        /// The local copy changes at once so the owner's view reacts before the next snapshot
        /// confirms it.
        /// </summary>
        internal static void RequestEyes(bool on)
        {
            P mine = Mine;
            if (mine != null) mine.Eyes = on;
            Net.Send(199, new float[] { REyes, on ? 1f : 0f }, 0, true);
        }

        /// <summary>
        /// Yaw and pitch are applied locally first; the snapshot handler leaves them alone for the
        /// local owner.
        /// </summary>
        internal static void SendInput(Vector3 worldMove, float yaw, float pitch)
        {
            P mine = Mine;
            if (mine != null) { mine.Yaw = yaw; mine.Pitch = pitch; }
            Net.Send(199, new float[] { RInput, worldMove.x, worldMove.z, yaw, pitch }, 0, false);
        }

        // =====================================================================
        //  RENDU
        // =====================================================================

        internal static Vector3 Center(P p)
        {
            // Without an object, the centre comes from the interpolated feet plus the radius.
            if (!p.Pgo) return p.Feet + Vector3.up * p.R;
            return p.Pgo.transform.TransformPoint(p.LocalCenter);
        }

        /// <summary>
        /// Hides every renderer, light and particle of the prefab, makes it indestructible, and
        /// takes the radius and centre from the non-trigger colliders: extents (0.1, 0.2, 0.1) give
        /// R = 0.2.
        /// </summary>
        private static void Dress(P p)
        {
            PhysGrabObject pgo = p.Pgo;
            if (!pgo) return;
            p.Dressed = true;
            pgo.gameObject.name = Name;
            if (pgo.impactDetector) pgo.impactDetector.isIndestructible = true;
            foreach (Renderer r in pgo.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in pgo.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (ParticleSystem ps in pgo.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            Bounds b = new Bounds(pgo.transform.position, Vector3.zero);
            bool has = false;
            foreach (Collider col in pgo.GetComponentsInChildren<Collider>(true))
            {
                if (!col || col.isTrigger) continue;
                if (!has) { b = col.bounds; has = true; } else b.Encapsulate(col.bounds);
            }
            // With no solid collider the default 0.12 radius and the object origin are used.
            p.R = has ? Mathf.Clamp(Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)), 0.06f, 0.5f) : 0.12f;
            p.LocalCenter = pgo.transform.InverseTransformPoint(has ? b.center : pgo.transform.position);
        }

        /// <summary>
        /// Only active children are visited, and each one re-enabled since the last scan is turned
        /// off again.
        /// </summary>
        private static void Rehide(P p)
        {
            if (!p.Pgo) return;
            foreach (Renderer r in p.Pgo.GetComponentsInChildren<Renderer>(false))
                if (r.enabled) r.enabled = false;
            foreach (Light l in p.Pgo.GetComponentsInChildren<Light>(false))
                if (l.enabled) l.enabled = false;
        }

        /// <summary>
        /// Client-side frame tick on every peer: ticks broken pieces, finds and dresses objects,
        /// animates models, then draws wisps, work alerts and auras.
        /// </summary>
        internal static void LateUpdate(CreatureManager m)
        {
            float dt = Time.deltaTime;

            // Broken pieces are ticked before the early return so they finish falling even after
            // the mode ends.
            for (int i = broken.Count - 1; i >= 0; i--)
                if (!broken[i].TickBroken(dt)) broken.RemoveAt(i);

            if (!m.Active || !Enabled)
            {
                // hote : on garde les Veilleurs pretes (utile pour finir en mode creature)
                if (List.Count > 0 && !m.IsHost) ClearAll();
                TickWisps(m);
                return;
            }

            findT -= dt;
            bool scan = findT <= 0f;
            if (scan) findT = 0.5f;

            Camera cam = Camera.main;
            SpectateCamera sp = SpectateCamera.instance;
            // While the soul view is active, the spectate camera is used for effects.
            if (Souls.Active && sp && sp.MainCamera) cam = sp.MainCamera;

            foreach (P p in List)
            {
                // Clients find the object through the PhotonView whose id is the key, at most
                // every 0.5 s.
                if (!p.Pgo && scan && Net.Multi)
                {
                    PhotonView pv = PhotonView.Find(p.Key);
                    if (pv) p.Pgo = pv.GetComponent<PhysGrabObject>();
                }
                if (!p.Pgo) continue;
                // A renamed object (for example a reused view) is dressed again; otherwise scans
                // re-hide visuals turned back on.
                if (!p.Dressed || p.Pgo.gameObject.name != Name) Dress(p);
                else if (scan) Rehide(p);

                if (p.Vis == null)
                {
                    p.Vis = PuppetModel.Create();
                    // If the model cannot be built, the puppet is skipped this frame and retried
                    // on the next.
                    if (p.Vis == null) continue;
                    p.ShownYaw = p.Yaw;
                    p.HasFeet = false;
                }
                Animate(m, p, dt, cam);
            }

            TickWisps(m);
            TickWorkAlerts(m);

            DrawEffects(m, cam);
        }

        /// <summary>
        /// Feet hang 0.62 m below the centre while held, and otherwise rest on the Default floor
        /// found within R+0.4 below.
        /// </summary>
        private static void Animate(CreatureManager m, P p, float dt, Camera cam)
        {
            PuppetVis v = p.Vis;

            Vector3 c = Center(p);
            Vector3 wantedFeet;
            if (p.Held) wantedFeet = c - Vector3.up * 0.62f;
            else
            {
                wantedFeet = new Vector3(c.x, c.y - p.R, c.z);
                if (Physics.Raycast(c + Vector3.up * 0.05f, Vector3.down, out RaycastHit h, p.R + 0.4f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    wantedFeet.y = h.point.y;
            }

            if (!p.HasFeet)
            {
                p.Feet = wantedFeet;
                p.LastFeet = wantedFeet;
                p.HasFeet = true;
            }
            // Eases toward the target at a rate of 18 per second, smoothing network jumps.
            p.Feet = Vector3.Lerp(p.Feet, wantedFeet, Mathf.Clamp01(dt * 18f));

            // vitesse reelle
            Vector3 d = p.Feet - p.LastFeet;
            d.y = 0f;
            p.LastFeet = p.Feet;
            // Horizontal feet speed, then smoothed at rate 6 and capped at 4.
            float spd = dt > 0f ? d.magnitude / dt : 0f;
            p.Speed = Mathf.Lerp(p.Speed, Mathf.Min(spd, 4f), Mathf.Clamp01(dt * 6f));

            bool owned = p.Owner != 0;
            // tourne vers le cap voulu, plus vite quand une ame le mene
            p.ShownYaw = Mathf.LerpAngle(p.ShownYaw, p.Yaw, Mathf.Clamp01(dt * (owned ? 10f : 3f)));

            // posture : assis quand il attend, debout pendant qu'une ame le mene
            float wantStand = owned && !p.Held ? 1f : 0f;
            // Standing up takes 1.1 s and sitting down 0.8 s, as a linear ramp of StandK.
            p.StandK = Mathf.MoveTowards(p.StandK, wantStand, dt / (owned ? 1.1f : 0.8f));
            float wantEyes = owned && p.Eyes ? 1f : 0f;
            p.EyesK = Mathf.MoveTowards(p.EyesK, wantEyes, dt * 4f);

            // Walk blend is full at 0.5 m/s; Phase advances one cycle per 0.42 m travelled.
            float sp = Mathf.Clamp01(p.Speed / 0.5f);
            p.Phase += dt * p.Speed / 0.42f;

            PuppetArt.Pose pose = PuppetArt.Pose.Lerp(PuppetArt.Stand(), PuppetArt.Walk(p.Phase % 1f), sp);
            // Smoothstep of StandK: 0.5 stays 0.5, 0.25 becomes 0.156, so the sit-stand blend
            // eases at both ends.
            float k = p.StandK * p.StandK * (3 - 2 * p.StandK);
            PuppetArt.Pose res = PuppetArt.Pose.Lerp(PuppetArt.Sit(), pose, k);

            // tenu par un joueur : il se debat
            if (p.Held)
            {
                res = PuppetArt.Stand();
                float t = Time.time * 5f + p.Key;
                res.R[4] = new V3(-150f + Mathf.Sin(t) * 15f, 0f, -10f);
                res.R[7] = new V3(-150f + Mathf.Sin(t + 1f) * 15f, 0f, 10f);
                res.R[10] = new V3(Mathf.Sin(t * WorkPeriod) * 20f, 0f, 0f);
                res.R[13] = new V3(-Mathf.Sin(t * WorkPeriod) * 20f, 0f, 0f);
                res.RootPos = new V3(0f, 0.368f, 0f);
            }

            // la tete suit le regard
            if (owned)
            {
                // The head turn is scaled by k, so a seated puppet barely follows the gaze.
                float pit = Mathf.Clamp(p.Pitch, -60f, 60f);
                res.R[2] = new V3(res.R[2].x + pit * 0.4f * k, res.R[2].y, res.R[2].z);
                res.R[3] = new V3(res.R[3].x + pit * 0.6f * k, res.R[3].y, res.R[3].z);

                // le leurre : il agite les bras au-dessus de la tete
                float ll = Time.time - p.LureT;
                // The lure wave runs for 1.1 s with a sine envelope peaking halfway.
                if (ll >= 0f && ll < 1.1f)
                {
                    float a = Mathf.Sin(ll / 1.1f * Mathf.PI);
                    res.R[4] = V3.Lerp(res.R[4], new V3(-165f, 0f, -25f + Mathf.Sin(ll * 30f) * 12f), a);
                    res.R[7] = V3.Lerp(res.R[7], new V3(-165f, 0f, 25f + Mathf.Sin(ll * 30f + 1f) * 12f), a);
                    res.R[3] = new V3(res.R[3].x, Mathf.Sin(ll * 26f) * 25f * a, res.R[3].z);
                }

                // The key turns 90 degrees per second at rest, plus 400 per m/s of speed, and only
                // while owned.
                p.KeyAngle += dt * (90f + p.Speed * 400f);
            }
            res.R[16] = new V3(0f, 0f, p.KeyAngle);

            v.Apply(res);
            v.Eyes(p.EyesK);

            // apparition
            float grow = 1f;
            float dSpawn = Time.time - p.SpawnT;
            // Scale rises over 1.2 s with a small overshoot: at 0.6 s the linear value 0.5 gives 1
            // - 0.125 + 0.08 = 0.955, and at 1.2 s it is exactly 1.
            if (dSpawn >= 0f && dSpawn < 1.6f)
            {
                grow = Mathf.Clamp01(dSpawn / 1.2f);
                grow = 1f - Mathf.Pow(1f - grow, 3f) + Mathf.Sin(grow * Mathf.PI) * 0.08f;
                // l'ame ramenee s'enroule autour
                for (int i = 0; i < 3; i++)
                {
                    float th = Time.time * 6f + i * 2.1f;
                    float r = 0.35f * (1f - grow * 0.6f);
                    PuppetModel.Mote(p.Feet + new Vector3(Mathf.Cos(th) * r, grow * 0.7f + UnityEngine.Random.Range(0f, 0.2f), Mathf.Sin(th) * r),
                        Vector3.up * 0.3f, UnityEngine.Random.Range(0.02f, 0.045f), 0.9f, PuppetModel.Spirit);
                }
            }
            v.Root.transform.SetPositionAndRotation(p.Feet, Quaternion.Euler(0f, p.ShownYaw, 0f));
            // Scale is kept at least 0.01 so the transform never collapses.
            v.Root.transform.localScale = Vector3.one * Mathf.Max(0.01f, grow);

            // son propre Veilleur : on n'en voit que l'ombre
            bool mine = owned && p.Owner == Net.LocalActor;
            // The owner's own puppet casts only a shadow from this part, so it does not block that
            // player's view.
            Transform plate = v.B[3];
            var mr = plate ? plate.GetComponent<MeshRenderer>() : null;
            if (mr) mr.shadowCastingMode = mine ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;

            // la voix vient de sa tete
            if (owned && p.Owner != Net.LocalActor)
            {
                PlayerAvatar a = Net.AvatarOf(p.Owner);
                // Other players hear the owner's voice from the puppet's eyes.
                if (a && a.voiceChat) a.voiceChat.OverridePosition(v.EyeCenter, 0.25f);
            }
        }

        /// <summary>
        /// Draws work auras for the creature, aura outlines of free puppets for a free soul, and
        /// eye glows of inhabited puppets for everyone but the owner.
        /// </summary>
        private static void DrawEffects(CreatureManager m, Camera cam)
        {
            if (!cam) return;
            bool souls = Souls.LocalFree;

            // diagnostic de la vue d'ame, 1 fois / 10 s
            if (souls && Time.time - diagAt > 10f)
            {
                diagAt = Time.time;
                int found = 0, built = 0, free = 0;
                foreach (P p in List)
                {
                    if (p.Pgo) found++;
                    if (p.Vis != null && p.Vis.Root) built++;
                    if (p.Owner == 0 && !p.Held) free++;
                }
                Plugin.Log.LogInfo(
                    $"Creature : [Veilleur] vue d'ame : {List.Count} Veilleur(s) connus, {found} trouves, {built} modeles, {free} libres, modele pret {PuppetModel.Ready}, camera {cam.name}");
            }

            // pulsation du halo
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f);

            float claim = 0f;
            // During the creature's last stand, every owned puppet glows for the local creature at
            // 0.7 to 1 strength, times 0.75.
            if (m.IsLocalCreature && (m.LastStandEnd > 0f || m.LastStandFreeze == 2))
                claim = 0.7f + 0.3f * Mathf.Sin(Time.time * 3f);

            foreach (P p in List)
            {
                if (p.Vis == null || !p.Vis.Root) continue;

                // aura de travail : vue par la creature seulement
                {
                    // After each work pulse the aura fades from 1 toward 0.3 at exp(-3 t); it is
                    // seen only by the local creature.
                    float w = m.IsLocalCreature && p.Working ? Mathf.Lerp(0.3f, 1f, Mathf.Exp(-WorkSince(p) * 3f)) : 0f;
                    float a = Mathf.Max(0.75f * claim, w);
                    if (a > 0.01f && p.Owner != 0)
                        PuppetModel.DrawAuraLive(cam, p.Vis,
                            new Color(Orange.r, Orange.g, Orange.b, a));
                }

                // seule l'ame libre voit les Veilleurs a habiter
                if (souls && p.Owner == 0 && !p.Held)
                {
                    bool target = Souls.Target == p;
                    float hold = target ? Souls.HoldK : 0f;
                    Color c = new Color(Orange.r, Orange.g + 0.3f * hold, Orange.b + 0.4f * hold,
                        (target ? 0.55f + 0.4f * hold : 0.22f) + 0.12f * pulse);
                    PuppetModel.DrawAura(cam, p.Feet, p.ShownYaw, p.Vis.Root.transform.localScale.x, c);
                }

                // les yeux allumes des Veilleurs habites
                if (p.EyesK > 0.02f && p.Owner != Net.LocalActor)
                {
                    PuppetModel.DrawEyeGlow(cam, p.Vis.EyeWorld(true), PuppetModel.Spirit, p.EyesK);
                    PuppetModel.DrawEyeGlow(cam, p.Vis.EyeWorld(false), PuppetModel.Spirit, p.EyesK);
                }
            }
        }

        /// <summary>
        /// Fire, sparks, smoke and motes at the burn point; an exception only logs a warning.
        /// </summary>
        private static void Burn(Vector3 at)
        {
            try
            {
                HolyFire.Whoosh(at, 1.4f);
                for (int i = 0; i < 24; i++)
                    HolyFire.Spark(at + UnityEngine.Random.insideUnitSphere * 0.3f,
                        UnityEngine.Random.insideUnitSphere * 0.8f + Vector3.up * UnityEngine.Random.Range(0.8f, 2.2f),
                        UnityEngine.Random.Range(0.8f, 1.8f), UnityEngine.Random.Range(0.015f, 0.035f),
                        new Color(1f, UnityEngine.Random.Range(0.3f, 0.7f), 0.1f));
                HolyFire.SmokeOut(at + Vector3.up * 0.3f, 1.6f);
                for (int i = 0; i < 12; i++)
                    PuppetModel.Mote(at + UnityEngine.Random.insideUnitSphere * 0.25f,
                        Vector3.up * UnityEngine.Random.Range(0.4f, 1.2f), 0.04f, 1.2f, new Color(1f, 0.45f, 0.1f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Veilleur] embrasement impossible (" + e.Message + ")"); }
        }

        /// <summary>
        /// Each wisp rises into an arc 0.8 m high and spirals in, on a radius shrinking from 0.35
        /// m, over 1.4 s; at t = 1 it plays the absorb sound and a burst once, and it is removed
        /// after 1.7 s.
        /// </summary>
        private static void TickWisps(CreatureManager m)
        {
            Camera cam = Camera.main;
            for (int i = wisps.Count - 1; i >= 0; i--)
            {
                Wisp w = wisps[i];
                float age = Time.time - w.T0;
                // vise la tete de la creature
                Vector3 head = w.From + Vector3.up * 1.5f;
                // Aims at the creature's vision transform when it exists, or else its root;
                // without a creature it aims 1.5 m above the death point.
                if (m.Monster) head = m.Monster.robeAnim && m.Monster.robeAnim.visionTransform
                    ? m.Monster.robeAnim.visionTransform.position : m.Monster.transform.position;

                float t = Mathf.Clamp01(age / 1.4f);
                // Smoothstep of t so the wisp starts and arrives gently.
                float pull = t * t * (3f - 2f * t);
                Vector3 p = Vector3.Lerp(w.From + Vector3.up * 0.5f, head, pull)
                    + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.8f;
                float wob = age * 14f;
                float r = 0.35f * (1f - pull);
                p += new Vector3(Mathf.Cos(wob) * r, 0f, Mathf.Sin(wob) * r);

                if (cam) PuppetModel.DrawWisp(cam, p, 0.18f * (1f - pull * 0.6f),
                    new Color(0.7f, 0.92f, 1f, 0.95f));
                if (UnityEngine.Random.value < 0.8f)
                    PuppetModel.Mote(p, UnityEngine.Random.insideUnitSphere * 0.2f, 0.04f, 0.6f, PuppetModel.Spirit);

                // l'oeil qui l'englobe : une lueur a chaque fois qu'elle avale quelque chose
                if (!w.Gulped && t >= 1f)
                {
                    w.Gulped = true;
                    if (!absorbClip) absorbClip = MakeAbsorb();
                    PlayEverywhere(absorbClip, head);
                    for (int b = 0; b < 20; b++)
                        PuppetModel.Mote(head, UnityEngine.Random.insideUnitSphere * 1.2f, 0.05f, 0.7f,
                            new Color(1f, 0.4f, 0.35f));
                }

                if (age > 1.7f) wisps.RemoveAt(i);
            }
        }

        // dessin des marqueurs de revelation
        internal static void OnGUI(CreatureManager m)
        {
            // Markers are shown only to living non-creature players, and drawn only during the
            // Repaint event.
            if (!m.Active || !Enabled || revealed.Count == 0 || m.IsLocalCreature) return;
            PlayerAvatar local = PlayerAvatar.instance;
            if (!local || local.isDisabled) return;
            if (Event.current.type != EventType.Repaint) return;
            Camera cam = Camera.main;
            if (!cam) return;
            // Sizes are scaled from a 1080 pixel tall screen.
            float gs = Screen.height / 1080f;
            foreach (Minis.Mini em in Minis.List)
            {
                if (!revealed.Contains(em.Id) || em.State == Minis.St.Away) continue;
                Vector3 sp = cam.WorldToViewportPoint(em.ShownPos + Vector3.up * 1.6f);
                // Points behind the camera are skipped.
                if (sp.z <= 0f) continue;
                float px = sp.x * Screen.width;
                // Viewport y goes up and GUI y goes down, hence the flip.
                float py = (1f - sp.y) * Screen.height;
                float rad = 9f * gs, t = Mathf.Max(2f, Mathf.Round(2f * gs));
                GUI.color = new Color(PuppetModel.Spirit.r, PuppetModel.Spirit.g, PuppetModel.Spirit.b, 0.85f + 0.15f * Mathf.Sin(Time.time * 6f));
                // Draws four corner squares on a circle of radius rad, with four smaller dots
                // between each pair.
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2f, cx = px + Mathf.Cos(a) * rad, cy = py + Mathf.Sin(a) * rad;
                    GUI.DrawTexture(new Rect(Mathf.Round(cx - t), Mathf.Round(cy - t), t * 2f, t * 2f), Texture2D.whiteTexture);
                    for (int s = 1; s < 5; s++)
                    {
                        float a2 = (i + 1) * Mathf.PI / 2f, f = s / 5f;
                        float mx = Mathf.Lerp(cx, px + Mathf.Cos(a2) * rad, f), my = Mathf.Lerp(cy, py + Mathf.Sin(a2) * rad, f);
                        GUI.DrawTexture(new Rect(Mathf.Round(mx - t / 2f), Mathf.Round(my - t / 2f), t, t), Texture2D.whiteTexture);
                    }
                }
                int dist = Mathf.RoundToInt(Vector3.Distance(local.transform.position, em.ShownPos));
                GUI.Label(new Rect(px - 40f * gs, py + rad + 2f * gs, 80f * gs, 20f * gs),
                    $"<size={Mathf.RoundToInt(14f * gs)}><b>MINI {dist} m</b></size>", Label());
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// The style is built once; its colour is set again on every call.
        /// </summary>
        private static GUIStyle Label()
        {
            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label);
                label.alignment = TextAnchor.UpperCenter;
                label.richText = true;
            }
            label.normal.textColor = PuppetModel.Spirit;
            return label;
        }

        internal static void Clear()
        {
            // The host keeps its puppets, because its list is the authority.
            if (CreatureManager.I && CreatureManager.I.IsHost) return; // se tient pour deja pretes
            ClearAll();
        }

        /// <summary>
        /// Drops every client-side model, list and timer, and ends the feast and free sprint.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (P p in List) p.Vis?.Destroy();
            List.Clear();
            foreach (PuppetVis b in broken) b.Destroy();
            broken.Clear();
            wisps.Clear();
            cdEnd.Clear();
            captiveEnd.Clear();
            revealed.Clear();
            FestinEnd = -1f;
            FreeSprintEnd = -1f;
        }

        // =====================================================================
        //  DEBUG : tests de l'hote
        // =====================================================================
        internal static string DebugKillNearest(CreatureManager m, Vector3 at, bool byCreature)
        {
            if (!m.IsHost) return "hote seulement";
            P best = null;
            float bd = 1e9f;
            foreach (P p in List)
            {
                if (!p.Pgo) continue;
                float d = Vector3.Distance(Center(p), at);
                if (d < bd) { bd = d; best = p; }
            }
            if (best == null) return "aucun Veilleur";
            HostKill(m, best, byCreature ? 0 : 2, byCreature, Vector3.up);
            return "Veilleur detruit" + (byCreature ? " (par la creature)" : "");
        }

        // =====================================================================
        //  AME ERRANTE : un Veilleur habite par l'IA
        // =====================================================================

        private static int aiCount;

        /// <summary>
        /// Refreshes InT every frame so the simulated input passes HostUpdate's 0.6 s freshness
        /// test; without a blackout the stick stays centred and the puppet idles.
        /// </summary>
        private static void AiDrive(P p, Vector3 c, float now)
        {
            p.InT = now;
            p.InMx = 0f;
            p.InMz = 0f;
            if (!Generators.Blackout) return; // rien a faire : veille (montre l'ame libre)

            Vector3 gen = Generators.Pos[Generators.Broken];
            Vector3 flat = new Vector3(gen.x - c.x, 0f, gen.z - c.z);
            // Stops short of the generator: with GenRayon 2 it stops at 1.1 m, never closer than
            // 0.6 m.
            float want = Mathf.Max(0.6f, Cfg.GenRayon - 0.9f);

            if (flat.magnitude <= want)
            {
                // devant le panneau : il regarde vers la generatrice
                float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                // The puppet then faces the generator and looks 15 degrees down.
                if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, yaw)) > 3f) { p.Yaw = yaw; dirty = true; }
                p.Pitch = 15f;
                return;
            }

            // trajet navmesh re-calcule de temps en temps, on suit le coin suivant
            if (p.AiCorners == null || now >= p.AiRepath)
            {
                p.AiRepath = now + 1.5f;
                p.AiCorners = null;
                if (NavMesh.SamplePosition(c, out NavMeshHit fromHit, 2f, -1) &&
                    NavMesh.SamplePosition(gen, out NavMeshHit toHit, 2.5f, -1))
                {
                    var path = new NavMeshPath();
                    if (NavMesh.CalculatePath(fromHit.position, toHit.position, -1, path) && path.corners.Length > 0)
                    {
                        p.AiCorners = path.corners;
                        p.AiIdx = Mathf.Min(1, path.corners.Length - 1);
                    }
                }
            }

            Vector3 goal = gen;
            if (p.AiCorners != null)
            {
                // Corners within 0.45 m are skipped, but never past the last one.
                while (p.AiIdx < p.AiCorners.Length - 1 &&
                    new Vector2(p.AiCorners[p.AiIdx].x - c.x, p.AiCorners[p.AiIdx].z - c.z).magnitude < 0.45f)
                    p.AiIdx++;
                goal = p.AiCorners[p.AiIdx];
            }

            Vector3 move = new Vector3(goal.x - c.x, 0f, goal.z - c.z);
            // When sitting on a corner, the straight direction to the generator is used instead.
            if (move.sqrMagnitude < 1e-4f) move = flat;
            move.Normalize();
            p.InMx = move.x;
            p.InMz = move.z;
            float yawGo = Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg;
            if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, yawGo)) > 3f) { p.Yaw = yawGo; dirty = true; }
            p.Pitch = 0f;
        }

        // Un Veilleur libre habite par le faux mort : il va reparer le generateur casse.
        internal static string DebugAiRepair(CreatureManager m, Vector3 at, float yaw, bool spawnNew)
        {
            if (!m.IsHost) return "hote seulement";
            if (!Enabled) return "ames desactivees";

            P p = null;
            if (spawnNew)
            {
                p = Spawn(at, yaw);
                if (p == null) return "impossible de poser un Veilleur";
                p.SpawnAnim = true;
                Net.Send(198, new object[] { KSpawn, p.Key, at }, -1, true);
            }
            else
            {
                float best = 1e9f;
                foreach (P q in List)
                {
                    if (!q.Pgo || q.Owner != 0 || q.Held) continue;
                    float d = Vector3.Distance(Center(q), at);
                    if (d < best) { best = d; p = q; }
                }
                if (p == null) return "aucun Veilleur libre";
            }

            // Each call makes a new negative owner, AiOwnerBase - 1 and so on, so it never matches
            // a player or a bot soul.
            p.Owner = AiOwnerBase - (++aiCount);
            p.Ai = true;
            p.Eyes = true;
            p.AiCorners = null;
            p.InT = -9f;
            dirty = true;
            Plugin.Log.LogInfo(
                $"Creature : [Test] Veilleur {p.Key} habite par un faux mort ({p.Owner}), va reparer");
            return Generators.Blackout
                ? "un faux mort habite ce Veilleur : il va reparer le generateur"
                : "Veilleur habite (IA) : il attend qu'un generateur soit casse";
        }

        // fin du test : le faux mort quitte ses Veilleurs
        internal static int DebugAiStop(CreatureManager m)
        {
            if (!m.IsHost) return 0;
            int n = 0;
            foreach (P p in List)
                if (p.Ai)
                {
                    p.Ai = false;
                    Release(p, "test termine");
                    n++;
                }
            return n;
        }

        // Veilleurs habites par l'IA
        internal static int AiCount()
        {
            int n = 0;
            foreach (P p in List)
                if (p.Ai && p.Owner != 0) n++;
            return n;
        }

        // pose un Veilleur juste devant le joueur (essai en solo)
        internal static string DebugSpawnInFront(CreatureManager m, Vector3 at, float yaw)
        {
            if (!m.IsHost) return "hote seulement";
            P p = Spawn(at, yaw);
            if (p == null) return "impossible";
            p.SpawnAnim = true;
            dirty = true;
            Net.Send(198, new object[] { KSpawn, p.Key, at }, -1, true);
            return "Veilleur pose";
        }

        // habite le Veilleur libre le plus proche (sans passer par RPC : on est l'hote)
        internal static string DebugPossessNearest(CreatureManager m, Vector3 at, int actor)
        {
            if (!m.IsHost) return "hote seulement";
            P best = null;
            float bd = 1e9f;
            foreach (P p in List)
            {
                if (!p.Pgo || p.Owner != 0) continue;
                float d = Vector3.Distance(Center(p), at);
                if (d < bd) { bd = d; best = p; }
            }
            if (best == null) return "aucun Veilleur libre";
            best.Owner = actor;
            best.Eyes = true;
            dirty = true;
            return "Veilleur habite (test)";
        }

        // --- voyant de travail : bip regulier pendant le travail ---
        private static float WorkSince(P p) => Time.time - p.WorkPulseT;

        /// <summary>
        /// Only the local creature hears work pulses, one per WorkPeriod (1.3 s) for each working
        /// owned puppet.
        /// </summary>
        private static void TickWorkAlerts(CreatureManager m)
        {
            if (!m.IsLocalCreature) return;
            foreach (P p in List)
            {
                if (!p.Working || p.Owner == 0) continue;
                if (Time.time - p.WorkPulseT < WorkPeriod) continue;
                p.WorkPulseT = Time.time;
                if (!workPulse) workPulse = MakeWorkPulse();
                PlayEverywhere(workPulse, WorkPos(p));
            }
        }

        /// <summary>
        /// Uses the rendered feet when known, then the physics centre, then the feet anyway.
        /// </summary>
        private static Vector3 WorkPos(P p) => p.HasFeet
            ? p.Feet + Vector3.up * 0.5f
            : (p.Pgo ? Center(p) : p.Feet);

        /// <summary>
        /// Volume falls linearly from 1 at the camera to 0.6 at 80 m and beyond; a spatial blend of
        /// 0.6 keeps it partly 2D so it stays audible; the temporary object is destroyed after the
        /// clip.
        /// </summary>
        private static void PlayEverywhere(AudioClip clip, Vector3 pos)
        {
            if (!clip) return;
            try
            {
                // attenue selon la distance, le son du monstre reste entendable partout
                Camera cam = Camera.main;
                float d = cam ? Vector3.Distance(cam.transform.position, pos) : 0f;
                float near = Mathf.Clamp01(d / 80f);

                GameObject go = new GameObject("CreatureVeilleurTravailSon");
                go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 0.6f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 5f;
                src.maxDistance = 100000f;
                src.dopplerLevel = 0f;
                src.volume = Mathf.Lerp(1f, 0.6f, near);
                src.pitch = 1.0f;
                // hors mix : jamais happe par le bruit ambiant
                src.outputAudioMixerGroup = GeneratorModel.Mixer();
                src.Play();
                UnityEngine.Object.Destroy(go, clip.length + 0.2f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : son du Veilleur impossible (" + e.Message + ")");
            }
        }

        // "une inspiration profonde engloutie" : aspiration grave, puis avalement bref
        private static AudioClip MakeAbsorb()
        {
            float dur = 2.2f;
            int n = (int)(dur * 44100);
            float[] s = new float[n];
            System.Random rng = new System.Random(777);
            float lp = 0f, lp2 = 0f, ph = 0f, ph2 = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float noise = (float)rng.NextDouble() * 2f - 1f;

                // aspiration : le bruit s'ouvre peu a peu vers le grave
                float sweep = Mathf.Clamp01(t / 0.9f);
                // One-pole low-pass filter on white noise whose coefficient grows from 0.01 to
                // 0.35, so the hiss brightens as it builds.
                float f = Mathf.Lerp(0.01f, 0.35f, sweep * sweep);
                lp += (noise - lp) * f;
                // The hiss fades over the 0.05 s before 0.95 s, so the cut does not click.
                float hiss = t < 0.95f ? lp * Mathf.Pow(sweep, 1.6f) * 1.4f * Mathf.Clamp01((0.95f - t) / 0.05f) : 0f;

                // grondement de fond qui monte
                ph += Mathf.Lerp(300f, 1400f, sweep * sweep) / 44100f;
                float rush = (t < 0.95f) ? Mathf.Sin(ph * 2f * Mathf.PI) * 0.12f * sweep : 0f;

                // l'avalement : une seule goulee grave qui passe
                float u = t - 0.95f;
                float gulp = 0f, gulpTone = 0f;
                if (u > 0f)
                {
                    // The gulp tone falls from 140 to 42 Hz over 0.4 s and decays as exp(-5u).
                    ph2 += Mathf.Lerp(140f, 42f, Mathf.Clamp01(u / 0.4f)) / 44100f;
                    gulp = Mathf.Sin(ph2 * 2f * Mathf.PI) * Mathf.Exp(-u * 5f) * 1.1f;
                    lp2 += (noise - lp2) * 0.02f;
                    gulpTone = lp2 * 6f * (0.6f + 0.4f * Mathf.Sin(u * 2f * Mathf.PI * 9f)) * Mathf.Exp(-u * 2.2f) * 0.5f;
                }

                s[i] = hiss + rush + gulp + gulpTone;
            }

            // Peak-normalised to 0.95.
            float mx = 0f;
            foreach (float x in s) mx = Mathf.Max(mx, Mathf.Abs(x));
            if (mx > 0f) for (int i = 0; i < n; i++) s[i] = s[i] / mx * 0.95f;

            var clip = AudioClip.Create("CreatureFestinAbsorption", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        // petit tic sec : le marteau frappe deux fois
        private static AudioClip MakeWorkPulse()
        {
            float dur = 0.9f;
            int n = (int)(dur * 44100);
            float[] s = new float[n];
            System.Random rng = new System.Random(5150);

            // deux coups rapproches
            float[] starts = { 0f, 0.20f };
            foreach (float st in starts)
            {
                int base0 = (int)(st * 44100);
                float gain = st == 0f ? 1f : 0.7f;
                for (int i = 0; base0 + i < n && i < 26460; i++)
                {
                    float t = i / 44100f;
                    // impact sec : corps grave qui descend, tintement metallique, souffle
                    float body = Mathf.Sin(t * 2f * Mathf.PI * Mathf.Lerp(90f, 48f, Mathf.Clamp01(t * 6f))) * Mathf.Exp(-t * 9f);
                    float met = Mathf.Sin(t * 2f * Mathf.PI * 240f) * Mathf.Exp(-t * 40f) * 0.55f;
                    float puff = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 350f) * 0.5f;
                    float shine = Mathf.Sin(t * 2f * Mathf.PI * 880f) * Mathf.Exp(-t * 6f) * 0.08f;
                    s[base0 + i] += gain * (body * 0.9f + met + puff + shine);
                }
            }

            float mx = 0f;
            foreach (float x in s) mx = Mathf.Max(mx, Mathf.Abs(x));
            if (mx > 0f) for (int i = 0; i < n; i++) s[i] = s[i] / mx * 0.95f;

            var clip = AudioClip.Create("CreatureVeilleurTravail", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        // =====================================================================
        //  Hote : ames des bots morts
        // =====================================================================
        internal static bool IsBotSoul(int owner) => botNames.ContainsKey(owner);

        /// <summary>
        /// Null for an owner that is not a bot soul.
        /// </summary>
        internal static string BotSoulName(int owner) =>
            botNames.TryGetValue(owner, out string n) ? n : null;

        /// <summary>Nombre de Veilleurs peuples par les ames des bots morts.</summary>
        private static int BotDeadCount => botNames.Count;

        /// <summary>
        /// Also empties rebuildWarned, so a later rebuild warns again.
        /// </summary>
        private static void BotSoulsReset()
        {
            botSouls.Clear(); botNames.Clear();
            rebuildWarned.Clear();
        }

        // un bot vient de mourir : son ame part chercher un Veilleur libre
        internal static void HostBotDied(string name, Vector3 at)
        {
            if (!Enabled) return;
            int owner = BotOwnerBase - (++botSoulSerial);
            botNames[owner] = name;
            botSouls.Add(new BotSoul
            {
                Owner = owner,
                At = at,
                // court delai avant de partir, sinon on dirait qu'il sait d'avance
                ReadyAt = Time.time + Mathf.Max(UnityEngine.Random.Range(2.5f, 5f),
                    Cfg.VeilleurDelaiMort != null ? Cfg.VeilleurDelaiMort.V : 40f),
            });
            Plugin.Log.LogInfo(
                $"Creature : [Veilleur] le bot {name} est mort : son ame ({owner}) va chercher un Veilleur");
        }

        /// <summary>
        /// Two steps per soul: pick the nearest free, unheld puppet outside the sacred zone, then
        /// after a travel time of distance / 3.2 (0.5..12 s) claim it if it is still free; 16 m
        /// gives 5 s.
        /// </summary>
        private static void BotSoulsUpdate(CreatureManager m, float now)
        {
            for (int i = botSouls.Count - 1; i >= 0; i--)
            {
                BotSoul s = botSouls[i];
                if (now < s.ReadyAt) continue;
                // le Veilleur choisi a peut-etre ete pris entre-temps : on en re-choisit un
                if (s.Target != int.MinValue)
                {
                    P t = Find(s.Target);
                    if (t != null && t.Pgo && t.Owner == 0 && !t.Held && !InSacred(Center(t)))
                    {
                        t.Owner = s.Owner;
                        t.Ai = true;
                        t.Eyes = true;
                        t.AiCorners = null;
                        t.InT = -9f;
                        // A freshly claimed puppet cannot lure for 4 s.
                        t.LureReadyAt = Mathf.Max(t.LureReadyAt, now + 4f);
                        dirty = true;
                        botSouls.RemoveAt(i);
                        Plugin.Log.LogInfo(
                            $"Creature : [Veilleur] {t.Key} habite par l'ame du bot {BotSoulName(s.Owner)}");
                        continue;
                    }
                    s.Target = int.MinValue;
                }
                P best = null; float bd = float.MaxValue;
                foreach (P p in List)
                {
                    if (!p.Pgo || p.Owner != 0 || p.Held) continue;
                    Vector3 at = Center(p);
                    if (InSacred(at)) continue;
                    float d = Vector3.Distance(at, s.At);
                    if (d < bd) { bd = d; best = p; }
                }
                // With no free puppet the soul tries again in 3 s.
                if (best == null) { s.ReadyAt = now + 3f; continue; }
                s.Target = best.Key;
                s.At = Center(best);
                s.ReadyAt = now + Mathf.Clamp(bd / 3.2f, 0.5f, 12f);
            }
        }

        // le bot est de retour : ses ames errantes sont rappelees
        internal static void HostBotRevived(string name)
        {
            int owner = 0;
            foreach (var kv in botNames) if (kv.Value == name) { owner = kv.Key; break; }
            if (owner == 0) return;
            botSouls.RemoveAll(s => s.Owner == owner);
            foreach (P p in List)
                if (p.Owner == owner)
                {
                    p.Ai = false;
                    Release(p, "le bot " + name + " est reconstruit");
                }
            botNames.Remove(owner);
            rebuildWarned.Remove(owner);
        }

        // --- le Veilleur d'un bot a ete detruit : l'ame repart en chercher un autre ---
        private static void BotSoulKilled(int owner, Vector3 at, float wait)
        {
            if (!IsBotSoul(owner)) return;
            CreatureManager.I?.Bots.LoseVeilPart(BotSoulName(owner));
            rebuildWarned.Remove(owner);
            botSouls.Add(new BotSoul
            {
                Owner = owner, At = at,
                ReadyAt = Time.time + Mathf.Max(3f, wait),
            });
        }

        // =====================================================================
        //  IA d'un Veilleur tenu par l'ame d'un bot mort
        //  Il fuit la creature toute proche, repare le generateur ou reconstruit
        //  son corps, leurre la creature quand elle approche d'un bot et rejoint
        //  les bots. Hote seulement.
        // =====================================================================
        private static void BotDrive(CreatureManager m, P p, Vector3 c, float now)
        {
            p.InT = now;
            p.InMx = 0f;
            p.InMz = 0f;

            Vector3? monster = m.MonsterPresent && m.Monster
                ? (Vector3?)m.Monster.transform.position : null;
            float dCreature = monster.HasValue ? Vector3.Distance(monster.Value, c) : 999f;

            // la creature est tout pres : il la fuit en priorite
            if (dCreature < 7f)
            {
                Vector3 away = c - monster.Value;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                // Tries straight away, then 50 and 100 degrees to each side, taking the first
                // direction with 2.5 m of clear navmesh; if none is clear it runs straight away
                // anyway.
                foreach (float off in new[] { 0f, 50f, -50f, 100f, -100f })
                {
                    Vector3 d = Quaternion.Euler(0f, off, 0f) * away;
                    if (NavMesh.SamplePosition(c, out NavMeshHit fh, 1.5f, -1) &&
                        !NavMesh.Raycast(fh.position, fh.position + d * 2.5f, out _, -1))
                    { Steer(p, d); return; }
                }
                Steer(p, away);
                return;
            }

            // son corps est a terre : il va le reconstruire
            string soulName = BotSoulName(p.Owner);
            Vector3 corpse = c;
            // Corpse rebuilding only runs when VeilleurSoigneCorps is on.
            bool hasCorpse = Cfg.VeilleurSoigneCorps.B && m.Bots.CorpseOf(soulName, out corpse);
            float dCorpse = hasCorpse ? Vector3.Distance(c, corpse) : float.MaxValue;
            float dGen = Generators.Blackout ? Vector3.Distance(c, Generators.Pos[Generators.Broken]) : float.MaxValue;
            // le generateur plus proche passe d'abord
            if (Generators.Blackout && dGen <= dCorpse) { AiDrive(p, c, now); return; }
            if (hasCorpse)
            {
                Vector3 flat = new Vector3(corpse.x - c.x, 0f, corpse.z - c.z);
                // Walks to within 1.2 m once farther than 1.5 m, then works looking 30 degrees
                // down.
                if (flat.magnitude > 1.5f)
                {
                    AiGoTo(p, c, corpse, now, 1.2f);
                    return;
                }
                float yaw0 = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, yaw0)) > 3f) { p.Yaw = yaw0; dirty = true; }
                p.Pitch = 30f;
                // Called every frame while at the corpse, and each call marks the puppet as
                // working.
                m.Bots.VeilAtCorpse(soulName);
                MarkWorking(p);
                // HashSet.Add returns true only the first time, so the log and the creature
                // warning happen once per stretch.
                if (rebuildWarned.Add(p.Owner))
                {
                    Plugin.Log.LogInfo(
                        $"Creature : [Veilleur] {p.Key} reconstruit le corps du bot {soulName}");
                    if (m.CreatureActor > 0)
                        Net.Send(183, new object[] { "Un Veilleur reconstruit le corps de " + soulName + " ! Va l'en empecher.", 4f }, m.CreatureActor, true);
                }
                if (UnityEngine.Random.value < 0.25f)
                    PuppetModel.Mote(corpse + UnityEngine.Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f,
                        Vector3.up * 0.4f, 0.035f, 0.8f, PuppetModel.Spirit);
                return;
            }

            Vector3? target = null;
            float best = float.MaxValue;
            foreach (Vector3 t in m.Bots.Targets())
            {
                float d = Vector3.Distance(t, c);
                if (d < best) { best = d; target = t; }
            }

            // la creature rode pres d'un bot : un leurre l'attire ailleurs
            if (monster.HasValue && now >= p.LureReadyAt && dCreature > 8f && dCreature < 24f)
            {
                bool worthy = false;
                foreach (Vector3 t in m.Bots.Targets())
                    if (Vector3.Distance(t, monster.Value) < 12f) { worthy = true; break; }
                if (worthy)
                {
                    p.LureReadyAt = now + Cfg.VeilleurRechargeLeurre.V;
                    Vector3 tap = c + Vector3.up * 0.4f;
                    Net.Send(198, new object[] { KLure, p.Key, tap }, -1, true);
                    // The noise is credited to actor 0, since no player made it.
                    m.Host.ExternalNoise(tap, 0, Cfg.VeilleurBruitLeurre.V, "leurre d'un Veilleur (ame de bot)");
                    dirty = true;
                    Plugin.Log.LogInfo(
                        $"Creature : [Veilleur] {p.Key} ({BotSoulName(p.Owner)}) fait un leurre pour proteger un bot");
                }
            }

            // Heads for the nearest bot when it is farther than 5 m and stops within 4 m.
            if (best < float.MaxValue && best > 5f)
            {
                // rejoint le bot le plus proche, sans aller jusqu'a lui
                AiGoTo(p, c, target.Value, now, 4.0f);
                return;
            }
            // pas de besoin : il fixe le bot sans rien faire
            if (best < float.MaxValue)
            {
                Vector3 fz = target.Value - c;
                fz.y = 0f;
                if (fz.sqrMagnitude > 0.01f)
                {
                    float yaw = Mathf.Atan2(fz.x, fz.z) * Mathf.Rad2Deg;
                    if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, yaw)) > 5f) { p.Yaw = yaw; dirty = true; }
                }
            }
        }

        // oriente l'entree simulee vers une direction
        private static void Steer(P p, Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            p.InMx = dir.x;
            p.InMz = dir.z;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, yaw)) > 3f) { p.Yaw = yaw; dirty = true; }
            p.Pitch = 0f;
        }

        // va vers un point en passant par le navmesh
        private static void AiGoTo(P p, Vector3 c, Vector3 goal, float now, float stop)
        {
            Vector3 flat = new Vector3(goal.x - c.x, 0f, goal.z - c.z);
            if (flat.magnitude <= stop) return;

            if (p.AiCorners == null || now >= p.AiRepath)
            {
                p.AiRepath = now + 1.5f;
                p.AiCorners = null;
                if (NavMesh.SamplePosition(c, out NavMeshHit fromHit, 2f, -1) &&
                    NavMesh.SamplePosition(goal, out NavMeshHit toHit, 2.5f, -1))
                {
                    var path = new NavMeshPath();
                    if (NavMesh.CalculatePath(fromHit.position, toHit.position, -1, path) && path.corners.Length > 0)
                    {
                        p.AiCorners = path.corners;
                        p.AiIdx = Mathf.Min(1, path.corners.Length - 1);
                    }
                }
            }
            Vector3 aim = goal;
            if (p.AiCorners != null)
            {
                while (p.AiIdx < p.AiCorners.Length - 1 &&
                    new Vector2(p.AiCorners[p.AiIdx].x - c.x, p.AiCorners[p.AiIdx].z - c.z).magnitude < 0.45f)
                    p.AiIdx++;
                aim = p.AiCorners[p.AiIdx];
            }
            Vector3 mv = new Vector3(aim.x - c.x, 0f, aim.z - c.z);
            Steer(p, mv.sqrMagnitude < 1e-4f ? flat : mv);
        }

        // =====================================================================
        //  Attente de reconstruction d'un mort capture
        // =====================================================================
        internal static int RebuildCount => Time.time - rbRecvAt < 1.2f ? rbNames.Count : 0;
        /// <summary>
        /// Indexes the received lists; valid for 0 up to RebuildCount - 1, and RebuildCount is 0
        /// when the last packet is older than 1.2 s.
        /// </summary>
        internal static string RebuildName(int i) => rbNames[i];
        internal static float RebuildProg(int i) => rbProg[i];
        internal static Vector3 RebuildPos(int i) => rbPos[i];

        // Copie recue, sans reference vers la verite de l'hote
        private static readonly List<string> rbNames = new List<string>();
        private static readonly List<float> rbProg = new List<float>();
        private static readonly List<Vector3> rbPos = new List<Vector3>();
        /// <summary>
        /// Time of the last rebuild packet; -9 makes RebuildCount 0.
        /// </summary>
        private static float rbRecvAt = -9f;
        // noms deja signales (un bip par nouveau mort capture, non renvoye a chaque secondes)
        private static readonly HashSet<string> rbKnown = new HashSet<string>();

        // appele par CreatureManager.Drive cote hote
        internal static void HostRebuildAlerts(CreatureManager m)
        {
            if (Time.time < rbSendAt) return;
            rbSendAt = Time.time + 0.25f;
            var names = new List<string>();
            var prog = new List<float>();
            var pos = new List<Vector3>();
            m.Host.VeilRebuilds(names, prog, pos);
            m.Bots.VeilRebuilds(names, prog, pos);
            if (names.Count == 0 && rbLastSent == 0) return;
            rbLastSent = names.Count;
            // Positions travel as a flat float array of x, y, z triples.
            var flat = new float[pos.Count * 3];
            for (int i = 0; i < pos.Count; i++)
            { flat[i * 3] = pos[i].x; flat[i * 3 + 1] = pos[i].y; flat[i * 3 + 2] = pos[i].z; }
            Net.Send(198, new object[] { KRebuild, names.ToArray(), prog.ToArray(), flat }, -1, false);
        }

        private static float rbSendAt;
        private static int rbLastSent;

        /// <summary>
        /// Replaces the received lists; on the creature's peer a name not heard before plays a work
        /// pulse at its position, and names that leave the list are forgotten so a later return
        /// beeps again.
        /// </summary>
        private static void RecvRebuilds(object[] a)
        {
            string[] names = (string[])a[1];
            float[] prog = (float[])a[2];
            float[] pos = (float[])a[3];
            rbNames.Clear(); rbProg.Clear(); rbPos.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                rbNames.Add(names[i]);
                rbProg.Add(prog[i]);
                rbPos.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
            }
            rbRecvAt = Time.time;
            CreatureManager cm = CreatureManager.I;
            // Peers that are not the creature keep no memory of names.
            if (cm == null || !cm.IsLocalCreature) { rbKnown.Clear(); return; }
            // un bip metallique par nouveau mort capture, d'un Veilleur
            foreach (string n in names)
                if (rbKnown.Add(n))
                {
                    if (!workPulse) workPulse = MakeWorkPulse();
                    // Uses the first matching index when a name appears twice.
                    int i = Array.IndexOf(names, n);
                    PlayEverywhere(workPulse, rbPos[i]);
                }
            rbKnown.RemoveWhere(n => Array.IndexOf(names, n) < 0);
        }

        /// <summary>
        /// Clears received data, known names and the send state, so the next rebuild is treated as
        /// new.
        /// </summary>
        private static void RebuildReset()
        {
            rbNames.Clear(); rbProg.Clear(); rbPos.Clear();
            rbKnown.Clear(); rbRecvAt = -9f; rbLastSent = 0;
        }
    }
}
