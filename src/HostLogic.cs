/*
 * Runs the host side of the Robe creature mode. PrepareLevel stores the manager in M, chooses the
 * creature actor, sizes the objective and sets pending. Update is called with the manager and
 * advances every timer by Time.deltaTime. It activates the round once the level is generated, then
 * runs spawn grace, focus or the AI brain, screams, explorer stealth and noise, lamp blinding,
 * doors, extraction keep-out, objective, revives, last stand and win checks, and broadcasts state
 * through Net. Tick moves the Robe's body from the input stored by SetInput, and Action starts
 * attacks and jumps. Most state lives in countdown fields, and setting hiddenDirty makes the next
 * Update send the state message at once instead of waiting for hiddenTimer.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    /// <summary>
    /// Logique hôte : pilotage de la Robe.
    /// - joueur-créature : déplacements + attaque envoyés par le client (mouvement local)
    /// - sinon : l'IA décide (focus périodique, sprint)
    /// Règles communes :
    /// - la créature devient invisible quand elle reste immobile
    /// - elle détecte leurs bruits (course, impact, leurres)
    /// - les explorateurs peuvent l'aveugler avec leurs lampes
    /// </summary>
    internal class HostLogic
    {
        /// <summary>
        /// Countdown to the next rescan of grabbables and noiseHinges in UpdateActionNoises; each
        /// rescan resets it to 2 s.
        /// </summary>
        float scanT;
        /// <summary>
        /// Action codes that Action compares against: 1 starts an attack, 2 triggers a jump. Any
        /// other byte is ignored.
        /// </summary>
        internal const byte ActAttack = 1;
        internal const byte ActJump = 2;
        /// <summary>
        /// Static, so the scores survive across rounds and HostLogic instances; Reset never clears
        /// them. They only appear in announcement texts.
        /// </summary>
        internal static int ScoreCreature;
        internal static int ScoreExplorers;
        /// <summary>
        /// Static count of extra monsters. ExplorersWin adds one, up to RenfortsMax, and
        /// CreatureWin removes one when RenfortPerdu is on.
        /// </summary>
        internal static int Renforts;
        internal bool ExplorersWon;
        /// <summary>
        /// Countdown between objective scans; UpdateObjective rescans every 0.5 s.
        /// </summary>
        float objectiveTimer;
        /// <summary>
        /// Running sum of the point values stored in delivered; exposed through Delivered.
        /// </summary>
        int deliveredPts;
        /// <summary>
        /// Stays false until DelayCompanions finds the director's spawned list, so Update keeps
        /// retrying it.
        /// </summary>
        bool companionsDelayed;
        bool orbsSpawned;
        CreatureManager M;
        /// <summary>
        /// Set by PrepareLevel and consumed by the first Update after the level generator reports
        /// Generated; that Update activates plannedActor.
        /// </summary>
        bool pending;
        /// <summary>
        /// Static index for the "Rotation" choice. It grows by one per pick and is wrapped by the
        /// player count, so successive rounds walk through the players in actor-number order.
        /// </summary>
        static int rotationIndex;
        /// <summary>
        /// Cached result of FindCreatureSetup so the enemy tiers are searched only until a Robe
        /// setup is found.
        /// </summary>
        static EnemySetup creatureSetup;
        /// <summary>
        /// Last client input. SetInput clamps mx and my to [-1, 1]; the input counts as fresh only
        /// for 0.5 s after inputTime.
        /// </summary>
        float inMx;
        float inMy;
        float inYaw;
        bool inSprint;
        /// <summary>
        /// Stamina drains while sprinting. When it hits zero, exhaust is set to DureeEpuisement and
        /// counts down, and stamina regenerates only once exhaust is back to zero.
        /// </summary>
        float stamina;
        float exhaust;
        /// <summary>
        /// blind slows the creature and blocks focus; blindImmune blocks new exposure; exposure
        /// builds while a lamp hits the head. All three are decremented in Update or
        /// UpdateBlinding.
        /// </summary>
        float blind;
        float blindImmune;
        float exposure;
        /// <summary>
        /// attackCd is the cooldown between attacks, attackTimer the time left in the current
        /// attack, and attackElapsed the time since it began, used for the lunge and hit window.
        /// </summary>
        float attackCd;
        float attackTimer;
        float attackElapsed;
        float jumpCd;
        /// <summary>
        /// wasSpawned holds the previous Spawned value to detect spawn and despawn edges.
        /// graceApplied marks the one-time start delay. graceOver turns true at the first real
        /// spawn.
        /// </summary>
        bool wasSpawned;
        bool graceApplied;
        bool graceOver;
        /// <summary>
        /// Limit door hits and generator hits to one each per attack; Action clears both flags.
        /// </summary>
        bool attackDoorDone;
        bool attackGenDone;
        /// <summary>
        /// Static seconds the first spawn has been held back while a tutorial is watched, capped by
        /// TutoAttenteMax; Reset zeroes it.
        /// </summary>
        internal static float TutoHeld;
        float attackYaw;
        /// <summary>
        /// Counts everything struck in the current attack. It becomes -1 once the hit window
        /// closes, so the result message in Tick is sent once per attack.
        /// </summary>
        int attackHits;
        int attackPlayerHits;
        internal bool CreatureWon;
        /// <summary>
        /// Seconds the Robe has stayed spawned. On despawn, more than 4 s means a full respawn
        /// delay, and it is zeroed again.
        /// </summary>
        float spawnedFor;
        /// <summary>
        /// Incremented by every attack and passed to Bots.Hit alongside the hit data.
        /// </summary>
        int attackSerial;
        /// <summary>
        /// inFocus is the raw button from SetInput and focusing the active focus. focusLatch blocks
        /// a restart while the button is still held after a focus ended, so the player must release
        /// and press again.
        /// </summary>
        bool inFocus;
        bool focusing;
        bool focusLatch;
        /// <summary>
        /// Time since focus started. The first Preavis seconds are the warm-up (FocusWarming), the
        /// rest is active focus (Focusing).
        /// </summary>
        float focusT;
        float focusCd;
        /// <summary>
        /// Festin time left; while positive, HearAll is true.
        /// </summary>
        float festinT;
        /// <summary>
        /// Seconds Tick has seen the creature neither moving nor attacking; reset on any movement
        /// or on Spawn.
        /// </summary>
        internal float StillT;
        /// <summary>
        /// While positive with fatigue on, sprinting is allowed regardless of stamina and stamina
        /// is left untouched.
        /// </summary>
        float freeSprintT;
        /// <summary>
        /// screamT is the remaining reveal time of a scream. nextScreamAt is the scheduled time of
        /// the next one; 0 means not yet scheduled.
        /// </summary>
        float screamT;
        float nextScreamAt;
        /// <summary>
        /// AI-only schedule: times for the next focus and sprint, the sprint time left, and the
        /// nearest position heard during the current focus with its distance.
        /// </summary>
        float aiFocusAt;
        float aiSprintAt;
        float aiSprintT;
        float aiHeardDist;
        Vector3? aiHeard;
        /// <summary>
        /// Countdowns: syncTimer 3 s, statusTimer 0.1 s, hiddenTimer 0.25 or 0.5 s, winTimer 0.5 s,
        /// hingeScanTimer 5 s, presenceTimer 1 s.
        /// </summary>
        float syncTimer;
        float statusTimer;
        float hiddenTimer;
        float winTimer;
        float hingeScanTimer;
        float presenceTimer;
        bool hiddenDirty;
        /// <summary>
        /// Ping allowance for the creature player: refilled at 20 per second up to 20, and each
        /// ping sent to the creature costs 1.
        /// </summary>
        float pingBudget;
        /// <summary>
        /// Extra distance kept from extraction circles. It is used as the Clamp margin in Tick, in
        /// the anti-stuck test and when pushing the Robe out of a circle.
        /// </summary>
        internal const float ZoneMargin = 0.6f;
        /// <summary>
        /// Last agent position clear of the extraction zone and its circle margin;
        /// KeepOutOfExtraction warps back here.
        /// </summary>
        Vector3 lastOutside;
        bool hasLastOutside;
        float insideT;
        /// <summary>
        /// Until this time, Update re-runs FixSpawn every fifth frame if the agent stands on a
        /// forbidden spot.
        /// </summary>
        float spawnCheckUntil;
        /// <summary>
        /// AntiStuck checks progress against stuckRef every 0.9 s of movement input.
        /// </summary>
        Vector3 stuckRef;
        float stuckT;
        /// <summary>
        /// True once a circle grace period has been seen, so CircleGraceEnd acts once the grace is
        /// over.
        /// </summary>
        bool graceWas;
        /// <summary>
        /// Timers for OffMeshGuard: offMeshT counts time off the NavMesh, and bodyFarT counts time
        /// the rigidbody is far from the agent.
        /// </summary>
        float offMeshT;
        float bodyFarT;
        /// <summary>
        /// Horizontal body radius for door probes; penetration is this radius minus the horizontal
        /// gap to a door collider.
        /// </summary>
        const float BodyRadius = 0.38f;
        /// <summary>
        /// Time the creature has been blocked by an open door. After 0.3 s DoorClamp lets the step
        /// through.
        /// </summary>
        float ajarBlockT;
        /// <summary>
        /// Last-stand pause mode sent to clients: 0 running, 1 suspended because the creature is
        /// near a body, 2 blocked because a Veilleur is inhabited.
        /// </summary>
        int lastStandPaused;
        internal bool DebugForceLastStand;
        internal static bool DebugGod;
        /// <summary>
        /// Fake body ids are FakeIdBase - fakeSerial: -9000, -9001 and so on. IsFake recognises
        /// them by being at or below -9000.
        /// </summary>
        int fakeSerial;
        internal const int FakeIdBase = -9000;

        /// <summary>
        /// Start as empty arrays so the loops in UpdateActionNoises run safely before the first
        /// scan.
        /// </summary>
        PhysGrabObject[] grabbables = new PhysGrabObject[0];
        PhysGrabHinge[] noiseHinges = new PhysGrabHinge[0];
        /// <summary>
        /// heldBy is what each actor held on the previous call and heldNow on this call. Comparing
        /// the two finds new grabs.
        /// </summary>
        readonly Dictionary<int, PhysGrabObject> heldBy = new Dictionary<int, PhysGrabObject>();
        readonly Dictionary<int, PhysGrabObject> heldNow = new Dictionary<int, PhysGrabObject>();
        readonly Dictionary<int, bool> heldRun = new Dictionary<int, bool>();
        /// <summary>
        /// Per-actor countdown to the next carry noise.
        /// </summary>
        readonly Dictionary<int, float> carryT = new Dictionary<int, float>();
        /// <summary>
        /// Per-hinge time before that door can make another noise; set to now + 1.2 s.
        /// </summary>
        readonly Dictionary<PhysGrabHinge, float> doorCd = new Dictionary<PhysGrabHinge, float>();
        /// <summary>
        /// Keyed by ValuableObject instance id, holding the points it gave, so each banked item
        /// counts once. DebugDeliver uses negative keys that cannot clash with those ids.
        /// </summary>
        readonly Dictionary<int, int> delivered = new Dictionary<int, int>();
        internal int GoalPoints = 10;
        internal int OrbCount = 16;
        internal int ExplorerCount = 3;
        /// <summary>
        /// Revive state per downed actor: progress seconds, body position, and time of the last
        /// revive. revivedAt also grants hit protection in DoHit.
        /// </summary>
        readonly Dictionary<int, float> reviveProg = new Dictionary<int, float>();
        readonly Dictionary<int, Vector3> bodyPos = new Dictionary<int, Vector3>();
        readonly Dictionary<int, float> revivedAt = new Dictionary<int, float>();
        /// <summary>
        /// Explorers currently in the creature's sight. While watched, an explorer can neither
        /// start hiding nor keep hiding.
        /// </summary>
        readonly HashSet<int> watched = new HashSet<int>();
        /// <summary>
        /// Actor chosen by PrepareLevel; -1 means no player, so the AI drives.
        /// </summary>
        int plannedActor = -1;
        /// <summary>
        /// Starts far in the past so HasInput and the 0.5 s freshness checks are false until the
        /// first SetInput.
        /// </summary>
        float inputTime = -99f;
        readonly HashSet<int> attackHitActors = new HashSet<int>();
        readonly HashSet<PhysGrabObject> attackHitObjects = new HashSet<PhysGrabObject>();
        internal readonly ValuableRespawn Respawn = new ValuableRespawn();
        /// <summary>
        /// Per-actor countdown between focus pings (every 0.6 s). Clearing it makes every moving
        /// explorer ping at once.
        /// </summary>
        readonly Dictionary<int, float> focusPingT = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last Tick; TickFresh checks whether it is under 0.5 s old.
        /// </summary>
        internal float StillAt = -99f;
        /// <summary>
        /// Per-explorer tracking filled by UpdateExplorers: last position, smoothed horizontal
        /// speed, quiet time, reveal time left, footstep countdown, and the set of hidden actors.
        /// </summary>
        readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>();
        readonly Dictionary<int, float> speed = new Dictionary<int, float>();
        readonly Dictionary<int, float> stillTime = new Dictionary<int, float>();
        readonly Dictionary<int, float> revealT = new Dictionary<int, float>();
        readonly Dictionary<int, float> stepT = new Dictionary<int, float>();
        readonly HashSet<int> hidden = new HashSet<int>();
        /// <summary>
        /// Shared hinge list, refreshed by UpdateDoors every 5 s or by BotDoorStep when empty, and
        /// read by DoorClamp and HitDoors.
        /// </summary>
        List<PhysGrabHinge> hinges = new List<PhysGrabHinge>();
        /// <summary>
        /// Doors made kinematic near the Robe. Every entry must be set back to non-kinematic before
        /// it leaves the set, as UpdateDoors, UnlockAllDoors and Reset do.
        /// </summary>
        readonly HashSet<PhysGrabHinge> locked = new HashSet<PhysGrabHinge>();
        /// <summary>
        /// Attacks taken by each door; at CoupsPourCasser hits the door breaks.
        /// </summary>
        readonly Dictionary<PhysGrabHinge, int> doorHits = new Dictionary<PhysGrabHinge, int>();
        /// <summary>
        /// Throttles per player: noise notices at most every 0.25 s, "heard" notices at most every
        /// 0.9 s.
        /// </summary>
        readonly Dictionary<int, float> noiseSentAt = new Dictionary<int, float>();
        readonly Dictionary<int, float> heardSentAt = new Dictionary<int, float>();
        /// <summary>
        /// Cache of the solid door colliders picked by CollidersOf, kept per hinge until Reset.
        /// </summary>
        readonly Dictionary<PhysGrabHinge, Collider[]> doorColliders = new Dictionary<PhysGrabHinge, Collider[]>();
        /// <summary>
        /// Scratch list of doors within 5 m, refilled by DoorClamp and BotDoorStep before
        /// DoorPenetration reads it.
        /// </summary>
        readonly List<PhysGrabHinge> nearDoors = new List<PhysGrabHinge>();
        float doorHintAt = -99f;
        float ajarLogAt = -99f;
        float botHingeScanAt = -99f;
        /// <summary>
        /// Self-repair by a Veilleur puppet. selfRepair holds the actors being rebuilt and selfPart
        /// the progress their puppet added. selfSlot is the one actor allowed to self-repair at a
        /// time, or -1.
        /// </summary>
        readonly HashSet<int> selfRepair = new HashSet<int>();
        readonly Dictionary<int, float> selfPart = new Dictionary<int, float>();
        readonly Dictionary<int, float> selfAlertAt = new Dictionary<int, float>();
        readonly Dictionary<int, float> selfWaitMsgAt = new Dictionary<int, float>();
        int selfSlot = -1;
        /// <summary>
        /// Last-stand seconds left; -1 means the timer is off. lastStandActor is the explorer it
        /// tracks.
        /// </summary>
        float lastStandLeft = -1f;
        int lastStandActor = -1;
        /// <summary>
        /// Time when the round ends after a win; -1 means no end is scheduled.
        /// </summary>
        float endRoundAt = -1f;
        float debugNextLevelAt = -1f;
        /// <summary>
        /// Debug-only downed allies keyed by fake id, revived like real bodies in UpdateRevives.
        /// </summary>
        readonly Dictionary<int, Vector3> fakeBodies = new Dictionary<int, Vector3>();
        /// <summary>
        /// Static description and time of the latest attributed noise, written by ActionNoise and
        /// DollNoise.
        /// </summary>
        internal static string LastNoise = "";
        internal static float LastNoiseAt = -99f;
        /// <summary>
        /// Probe heights above the feet used by DoorPenetration to test the body against doors.
        /// </summary>
        static readonly float[] BodyHeights = { 0.3f, 0.9f, 1.5f };

        /// <summary>
        /// Always true, so walking without sprinting never counts as noise for carrying, footsteps
        /// or hiding.
        /// </summary>
        internal static bool WalkSilent { get { return true; } }
        internal static bool TinyRunSilent { get { return Small.Enabled && Cfg.PetitCourseSilencieuse != null && Cfg.PetitCourseSilencieuse.B; } }
        /// <summary>
        /// A small explorer runs silently when the option is on and they are not riding a rat ball.
        /// </summary>
        internal static bool TinyQuiet(int actor) { return TinyRunSilent && Small.IsSmall(actor) && !RatBalls.IsRiding(actor); }

        /// <summary>
        /// Turns explorer handling of loose objects and doors into noises. Each grabber is compared
        /// with the previous call to find new grabs, carried objects make noise at intervals while
        /// the carrier sprints, and swinging doors near an explorer make a door noise.
        /// </summary>
        void UpdateActionNoises(EnemyRobe r, float dt)
        {
            // GameDirector is needed by NearestExplorer below.
            if (!GameDirector.instance) { return; }
            scanT -= dt;
            // FindObjectsByType is costly, so the object and hinge arrays are refreshed only every
            // 2 s; entries destroyed since then are skipped by the null checks.
            if (scanT <= 0f)
            {
                scanT = 2f;
                grabbables = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None);
                noiseHinges = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
            }
            // With no Robe, robePos is zero and the "too close to the Robe" door test is skipped.
            Vector3 robePos = r ? r.transform.position : Vector3.zero;
            heldNow.Clear(); heldRun.Clear();
            // A missing config entry counts as enabled.
            if (Cfg.BruitPriseActif == null || Cfg.BruitPriseActif.B)
            {
                foreach (PhysGrabObject o in grabbables)
                {
                    // Only loose props someone is grabbing are considered; player and enemy bodies
                    // are skipped.
                    if (!o || o.isPlayer || o.isEnemy || o.playerGrabbing == null || o.playerGrabbing.Count == 0) { continue; }
                    // Door leaves are grab objects too, but their noise comes from the hinge loop
                    // below.
                    if (o.GetComponent<PhysGrabHinge>()) { continue; }
                    foreach (PhysGrabber g in o.playerGrabbing)
                    {
                        PlayerAvatar a = g ? g.playerAvatar : null;
                        if (!a || a.isDisabled) { continue; }
                        int actor = Net.ActorOf(a);
                        // The creature's own grabs are ignored.
                        if (actor <= 0 || actor == M.CreatureActor) { continue; }
                        if (Small.NoGrab && Small.IsSmall(actor)) { continue; }
                        // If one actor grabs several objects, the last one in the scan wins. The
                        // sprint flag is stored now for the carry test.
                        heldNow[actor] = o; heldRun[actor] = a.isSprinting;
                    }
                }
            }
            foreach (var kv in heldNow)
            {
                int actor = kv.Key; PhysGrabObject o = kv.Value;
                Vector3 at = o.rb ? o.rb.worldCenterOfMass : o.transform.position;
                // First call holding this object, or switching objects: a grab noise at once, and
                // the carry countdown restarts at a full interval.
                if (!heldBy.TryGetValue(actor, out PhysGrabObject prev) || prev != o)
                {
                    ActionNoise(at, actor, Cfg.BruitPrise, "attrape un objet");
                    carryT[actor] = Cfg.BruitPortIntervalle.V;
                }
                else
                {
                    // Uses the smoothed speed from UpdateExplorers; 0.6 m/s is the walking
                    // threshold used elsewhere too.
                    bool moving = speed.TryGetValue(actor, out float mv) && mv > 0.6f;
                    // Since WalkSilent is true, a carrier counts as moving only while sprinting.
                    if (WalkSilent && !(heldRun.TryGetValue(actor, out bool run) && run)) { moving = false; }
                    float t = carryT.TryGetValue(actor, out float ct) ? ct : Cfg.BruitPortIntervalle.V;
                    if (moving) { t -= dt; }
                    // Example: BruitPortIntervalle 3 s, so after 3 s of sprinting with the object
                    // a carry noise fires and the countdown restarts at 3 s. An interval under 0.5
                    // s is raised to 0.5 s.
                    if (t <= 0f)
                    {
                        t = Mathf.Max(0.5f, Cfg.BruitPortIntervalle.V);
                        ActionNoise(at, actor, Cfg.BruitPort, "porte un objet");
                    }
                    carryT[actor] = t;
                }
            }
            // heldBy is rebuilt from this call only, so an actor who lets go is forgotten and
            // grabbing the same object again is a new grab.
            heldBy.Clear();
            foreach (var kv in heldNow) { heldBy[kv.Key] = kv.Value; }
            if (Cfg.BruitPorteActif == null || Cfg.BruitPorteActif.B)
            foreach (PhysGrabHinge h in noiseHinges)
            {
                if (!h || h.broken || h.dead || !h.physGrabObject || !h.physGrabObject.rb) { continue; }
                Rigidbody rb = h.physGrabObject.rb;
                // Kinematic doors (locked by UpdateDoors) and slow swings make no noise.
                if (rb.isKinematic || rb.angularVelocity.magnitude < Cfg.BruitPorteVitesse.V) { continue; }
                if (doorCd.TryGetValue(h, out float cd) && Time.time < cd) { continue; }
                Vector3 at = rb.worldCenterOfMass;
                // Doors swinging within 2.6 m of the Robe are treated as pushed by the creature
                // and stay silent.
                if (r && Vector3.Distance(robePos, at) < 2.6f) { continue; }
                // Noise is attributed to the closest explorer or bot within 2.6 m. With nobody
                // that close the swing is silent, but the door still gets no cooldown.
                int actor = NearestExplorer(at, 2.6f);
                if (actor == 0) { continue; }
                // The 1.2 s cooldown stops a single push from making a stream of noises.
                doorCd[h] = Time.time + 1.2f;
                ActionNoise(at, actor, Cfg.BruitPorte, "pousse une porte");
            }
        }
        /// <summary>
        /// Entry point for other systems to raise an attributed noise with their own range.
        /// </summary>
        internal void ExternalNoise(Vector3 at, int who, float range, string what) { ActionNoise(at, who, range, what); }
        /// <summary>
        /// Squeak of a doll. The holder is notified and it is logged even when the creature can't
        /// hear it. The creature gets a direct kind-4 message with the doll key, which bypasses
        /// pingBudget.
        /// </summary>
        internal void DollNoise(Vector3 at, int holder, int dollKey, float range)
        {
            if (holder > 0) { NotifyNoise(holder); }
            PlayerAvatar a = holder > 0 ? Net.AvatarOf(holder) : null;
            Plugin.Log.LogInfo("Creature : [Son] poupee qui couine (portee par " + (a ? a.playerName : "?") + ")");
            HostLogic.LastNoise = "poupee qui couine (" + (a ? a.playerName : "?") + ")"; HostLogic.LastNoiseAt = Time.time;
            // No player creature, or the host possessing a doll: nothing is sent to the creature.
            if (!M || M.CreatureActor <= 0 || Dolls.HostPossessing) { return; }
            range *= Gore.HearMul;
            // Outside the scaled range the squeak is unheard unless HearAll makes range unlimited.
            if (M.Monster && !HearAll && Vector3.Distance(M.Monster.transform.position, at) > range) { return; }
            Net.Send(185, new object[] { at, (byte)4, holder, dollKey }, M.CreatureActor, false);
            if (holder > 0 && holder != M.CreatureActor) {
                // The holder learns they were heard at most once per 0.9 s.
                if (!heardSentAt.TryGetValue(holder, out float hs) || Time.time - hs > 0.9f) {
                    heardSentAt[holder] = Time.time;
                    Net.Send(184, new object[] { (byte)16, at, (byte)0 }, holder, false);
                }
            }
        }
        /// <summary>
        /// Returns the actor of the closest active explorer within radius, or 0. A bot found by
        /// Bots.NearestId within that best distance takes priority. Ties favour the later player in
        /// the list because of the &lt;= comparison.
        /// </summary>
        int NearestExplorer(Vector3 at, float radius)
        {
            int best = 0; float bestD = radius;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled) { continue; }
                int actor = Net.ActorOf(p);
                if (actor <= 0 || actor == M.CreatureActor) { continue; }
                float d = Vector3.Distance(p.transform.position, at);
                if (d <= bestD) { bestD = d; best = actor; }
            }
            int bot = M.Bots.NearestId(at, bestD);
            return bot != 0 ? bot : best;
        }
        /// <summary>
        /// Logs and records the noise, then sends it as a kind-0 ping. HearAll turns the range
        /// unlimited.
        /// </summary>
        void ActionNoise(Vector3 at, int who, float range, string what)
        {
            if (who > 0) { NotifyNoise(who); }
            PlayerAvatar p = who > 0 ? Net.AvatarOf(who) : null;
            Plugin.Log.LogInfo("Creature : [Son] " + (p ? p.playerName : "bot " + who) + " " + what);
            HostLogic.LastNoise = (p ? p.playerName : (who < 0 ? "bot" : "?")) + " " + what;
            HostLogic.LastNoiseAt = Time.time;
            SendPing(at, 0, who, HearAll ? float.MaxValue : range);
        }

        internal int Delivered { get { return deliveredPts; } }

        /// <summary>
        /// Sets explorer count, goal points and orb count. Example with ObjectifAuto: base 4 plus 2
        /// per explorer with 3 explorers gives 10 points, then MapBalance.GoalFactor scales it and
        /// the result is at least 1.
        /// </summary>
        void ComputeBalance(int explorers)
        {
            ExplorerCount = Mathf.Max(1, explorers);
            if (Cfg.ObjectifAuto.B)
            {
                GoalPoints = Mathf.Max(1, Mathf.RoundToInt(Cfg.ObjectifBase.V + Cfg.ObjectifParExplorateur.V * ExplorerCount));
                OrbCount = Mathf.Max(1, Mathf.RoundToInt(Cfg.OrbesBase.V + Cfg.OrbesParExplorateur.V * ExplorerCount));
            }
            else
            {
                // Fixed values from config; they are clamped to at least 1 only by the scaling
                // below.
                GoalPoints = Mathf.RoundToInt(Cfg.ObjectifObjets.V);
                OrbCount = Mathf.RoundToInt(Cfg.OrbesNombre.V);
            }
            GoalPoints = Mathf.Max(1, Mathf.RoundToInt(GoalPoints * MapBalance.GoalFactor));
            OrbCount = Mathf.Max(1, Mathf.RoundToInt(OrbCount * MapBalance.OrbFactor));
            // With dolls, OrbCount is replaced by the doll formula, scaled by DollFactor and
            // clamped to between 1 and PoupeesEnLiberteMax.
            if (Dolls.Enabled)
            {
                OrbCount = Mathf.Clamp(Mathf.RoundToInt((Cfg.PoupeesEnLiberteBase.V + Cfg.PoupeesEnLiberteParExplorateur.V * ExplorerCount) * MapBalance.DollFactor),
                                       1, Mathf.Max(1, Mathf.RoundToInt(Cfg.PoupeesEnLiberteMax.V)));
            }

            Plugin.Log.LogInfo(string.Format("Creature : equilibrage pour {0} explorateur(s), carte x{1:0.00} (poupees x{2:0.00}) -> objectif {3} points, {4} orbes",
                ExplorerCount, MapBalance.Factor, MapBalance.DollFactor, GoalPoints, OrbCount));
        }

        /// <summary>Apercu avant la VRAIE charge d'attention (la creature se fige et gueule, elle ne detecte pas).</summary>
        float Preavis { get { return Mathf.Max(0f, Cfg.ConcPreavis.V); } }
        /// <summary>
        /// Focus has two phases on focusT. Example with Preavis 1.5: at focusT 1.0 it is warming,
        /// at 2.0 it is focusing. Only the second phase makes HearAll true.
        /// </summary>
        internal bool FocusWarming { get { return focusing && focusT < Preavis; } }
        internal bool Focusing { get { return focusing && focusT >= Preavis; } }

        /// <summary>Festin (Veilleur) : temps restant ou la creature entend tout jusqu'au bout de la carte.</summary>
        internal float FestinLeft { get { return Mathf.Max(0f, festinT); } }
        /// <summary>
        /// True during active focus or a festin. This sends every explorer's movement with
        /// unlimited range.
        /// </summary>
        internal bool HearAll { get { return Focusing || festinT > 0f; } }

        /// <summary>
        /// True if Tick ran during the last 0.5 s.
        /// </summary>
        internal bool TickFresh { get { return Time.time - StillAt < 0.5f; } }

        /// <summary>
        /// Extends the festin and its free sprint but never shortens them. Clearing focusPingT
        /// makes every moving explorer ping straight away.
        /// </summary>
        internal void StartFestin(float sec)
        {
            festinT = Mathf.Max(festinT, sec);
            freeSprintT = Mathf.Max(freeSprintT, Cfg.VeilleurFestinSprint.V);
            hiddenDirty = true; focusPingT.Clear();
        }

        /// <summary>Position revelee pendant la duree du cri.</summary>
        internal bool Screaming { get { return screamT > 0f; } }

        /// <summary>
        /// Only lengthens the scream reveal; a shorter request is ignored.
        /// </summary>
        internal void RevealBriefly(float s) { if (s > screamT) { screamT = s; hiddenDirty = true; } }

        /// <summary>Invisible = immobile depuis le delai configure. Un angle qui change compte comme du
        /// mouvement, sauf si la creature a le droit de regarder autour d'elle.</summary>
        float stillCreatureT;
        /// <summary>
        /// Invisibility tracking read by UpdateInvisibility: yaw and agent position from the
        /// previous Tick, plus the flags broadcast in the state message.
        /// </summary>
        float lastYawSeen;
        Vector3 lastCreaturePos;
        bool invisibleFlag;
        bool sprintingFlag;
        internal bool Invisible { get { return invisibleFlag; } }
        /// <summary>
        /// Logs and marks the state dirty only on a real change, so calling it every Tick is cheap.
        /// </summary>
        void SetInvisible(bool v)
        {
            if (v == invisibleFlag) { return; }
            invisibleFlag = v; hiddenDirty = true;
            Plugin.Log.LogInfo("Creature : " + (v ? "invisible (immobile)" : "de nouveau visible"));
        }
        void SetSprinting(bool v) { if (v == sprintingFlag) { return; } sprintingFlag = v; hiddenDirty = true; }
        /// <summary>
        /// Lets other systems force the next state broadcast after bodies change.
        /// </summary>
        internal void BodiesChanged() { hiddenDirty = true; }

        /// <summary>
        /// Clears the per-round state. Locked doors are made non-kinematic before the set is
        /// cleared, or they would stay frozen. Static scores, Renforts, rotationIndex and the
        /// cached setup are kept.
        /// </summary>
        internal void Reset()
        {
            foreach (PhysGrabHinge h in locked)
            {
                if (h && h.physGrabObject && h.physGrabObject.rb) { h.physGrabObject.rb.isKinematic = false; }
            }
            locked.Clear(); doorHits.Clear(); hinges.Clear(); doorColliders.Clear(); nearDoors.Clear();
            Respawn.Clear(); Orbs.ResetRefill();
            lastPos.Clear(); speed.Clear(); stillTime.Clear(); revealT.Clear(); stepT.Clear(); hidden.Clear(); watched.Clear(); delivered.Clear(); deliveredPts = 0; reviveProg.Clear(); bodyPos.Clear(); revivedAt.Clear(); selfRepair.Clear(); selfPart.Clear(); selfAlertAt.Clear(); selfWaitMsgAt.Clear(); selfSlot = -1;
            fakeBodies.Clear(); debugNextLevelAt = -1f;
            ExplorersWon = false; endRoundAt = -1f; companionsDelayed = false; orbsSpawned = false; graceApplied = false; graceOver = false; wasSpawned = false;
            CreatureWon = false; TutoHeld = 0f; focusing = false; festinT = 0f; freeSprintT = 0f; inFocus = false; focusLatch = false; focusT = 0f; focusCd = 0f; focusPingT.Clear(); spawnedFor = 0f; hasLastOutside = false; insideT = 0f; screamT = 0f; nextScreamAt = 0f;
            aiFocusAt = 0f; aiSprintAt = 0f; aiSprintT = 0f; aiHeard = null;
            attackTimer = 0f; attackCd = 0f; blind = 0f; blindImmune = 0f; exposure = 0f; exhaust = 0f; jumpCd = 0f; inputTime = -99f;
            stillCreatureT = 0f; invisibleFlag = false;
            lastStandLeft = -1f; lastStandActor = -1; lastStandPaused = 0; DebugForceLastStand = false;
        }

        /// <summary>Ajoute la Robe a la manche. Appele par le patch du generateur de niveau.</summary>
        internal EnemySetup[] PrepareLevel(CreatureManager m)
        {
            // M is stored before the early returns so Update and other calls can use it even when
            // the mode stays off.
            M = m;
            // Each early return gives null, which the log messages describe as a normal game.
            if (Plugin.Broken || !Cfg.Actif.Value || !SemiFunc.RunIsLevel()) { return null; }
            bool alone = !Net.Multi;
            // Solo play needs DebugSolo or JouerSeul.
            if (alone && !Cfg.DebugSolo.Value && !Cfg.JouerSeul.Value) { return null; }
            // In multiplayer every player must pass Net.AllHaveMod; otherwise the missing name is
            // shown for 12 s and the level stays normal.
            if (!alone && !Net.AllHaveMod(out string missing))
            {
                string why = "Mode Creature desactive : " + missing + " n'a pas le mod (ou pas la meme version). Partie normale.";
                Hud.Message(why, 12f);
                Plugin.Log.LogWarning(why);
                return null;
            }
            EnemySetup setup = FindCreatureSetup();
            if (!setup) { Plugin.Log.LogError("Creature : monstre 'Robe' introuvable dans le jeu (mise a jour ?). Partie normale."); return null; }
            // The manager is deactivated here and activated again by Update once the level is
            // generated.
            m.Deactivate();
            Cfg.ReloadLocal();
            // Solo: the local player is the creature only when SoloCreatureRole is set, otherwise
            // -1 hands control to the AI. Multiplayer: the lobby pick wins, else ChooseCreature.
            if (Net.Alone) { Lobby.TakeSoloChoice(); plannedActor = m.SoloCreatureRole ? Net.LocalActor : -1; }
            else { int picked = Lobby.TakeChoice(System.Linq.Enumerable.ToList(Photon.Pun.PhotonNetwork.PlayerList)); plannedActor = picked > 0 ? picked : ChooseCreature(); }
            // En solo, le nombre d'explorateurs = notre choix reel (le lobby peut en etre eloigne).
            int explorers = Net.Alone ? (plannedActor > 0 ? Mathf.Max(1, Cfg.BotsNombre.Value) : 1)
                                      : Photon.Pun.PhotonNetwork.PlayerList.Length - 1;
            // MapBalance must be applied first because ComputeBalance reads its factors.
            MapBalance.Apply();
            ComputeBalance(explorers);
            pending = true;
            // The returned setups contain only the Robe.
            var list = new List<EnemySetup>();
            list.Add(setup);
            Plugin.Log.LogInfo($"Creature : manche preparee, creature = acteur {plannedActor}, mini-monstres = {Minis.PlannedCount}");
            return list.ToArray();
        }

        /// <summary>Monstres du jeu qui peuvent accompagner la creature (tout sauf la Robe).</summary>
        static List<EnemySetup> CompanionPool()
        {
            // Collects every non-Robe enemy setup from the three tiers. A setup is dropped if any
            // prefab reference is null, fails to load or contains an EnemyRobe; pool.Contains
            // stops a setup listed in two tiers from being added twice.
            var pool = new List<EnemySetup>();
            EnemyDirector dir = EnemyDirector.instance;
            if (!dir) { return pool; }
            foreach (List<EnemySetup> tier in new[] { dir.enemiesDifficulty1, dir.enemiesDifficulty2, dir.enemiesDifficulty3 })
            {
                if (tier == null) { continue; }
                foreach (EnemySetup s in tier)
                {
                    if (!s || s.spawnObjects == null || s.spawnObjects.Count == 0 || pool.Contains(s)) { continue; }
                    bool isRobe = false;
                    bool valid = true;
                    foreach (PrefabRef pr in s.spawnObjects)
                    {
                        if (pr == null) { valid = false; break; }
                        try
                        {
                            GameObject prefab = pr.Prefab;
                            if (!prefab) { valid = false; }
                            else if (prefab.GetComponentInChildren<EnemyRobe>(true)) { isRobe = true; }
                        }
                        catch { valid = false; }
                    }
                    if (valid && !isRobe) { pool.Add(s); }
                }
            }
            return pool;
        }

        /// <summary>
        /// Relies on UnityEngine.Object's implicit bool, so a destroyed or missing setup gives
        /// false.
        /// </summary>
        internal static bool CreatureSetupExists() { return FindCreatureSetup(); }

        /// <summary>
        /// Returns the first setup in tier order 1, 2, 3 that has a prefab containing EnemyRobe,
        /// including inactive children. Loading errors are swallowed. The result is cached
        /// statically; if the cached object is destroyed, Unity's bool check fails and the search
        /// runs again.
        /// </summary>
        static EnemySetup FindCreatureSetup()
        {
            if (creatureSetup) { return creatureSetup; }
            EnemyDirector dir = EnemyDirector.instance;
            if (!dir) { return null; }
            foreach (List<EnemySetup> tier in new[] { dir.enemiesDifficulty1, dir.enemiesDifficulty2, dir.enemiesDifficulty3 })
            {
                if (tier == null) { continue; }
                foreach (EnemySetup s in tier)
                {
                    if (!s || s.spawnObjects == null) { continue; }
                    foreach (PrefabRef pr in s.spawnObjects)
                    {
                        if (pr == null) { continue; }
                        bool isRobe = false;
                        try
                        {
                            GameObject prefab = pr.Prefab;
                            isRobe = prefab && prefab.GetComponentInChildren<EnemyRobe>(true);
                        }
                        catch { }
                        if (isRobe) { creatureSetup = s; return s; }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the creature from JoueurCreature: "Hote" is the master, "Aleatoire" is random,
        /// "Rotation" or empty rotates, and any other text must match a nickname ignoring case.
        /// Example rotation: actors 1, 2, 5 sorted, rotationIndex 4 gives index 1, so actor 2.
        /// </summary>
        static int ChooseCreature()
        {
            List<Player> players = PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToList();
            if (players.Count == 0) { return Net.MasterActor; }
            string choice = (Cfg.JoueurCreature.Value ?? "").Trim();
            if (choice.Equals("Hote", System.StringComparison.OrdinalIgnoreCase)) { return Net.MasterActor; }
            if (choice.Equals("Aleatoire", System.StringComparison.OrdinalIgnoreCase)) { return players[Random.Range(0, players.Count)].ActorNumber; }
            if (choice.Equals("Rotation", System.StringComparison.OrdinalIgnoreCase) || choice.Length == 0)
            {
                int actor = players[rotationIndex % players.Count].ActorNumber;
                rotationIndex++;
                return actor;
            }
            foreach (Player p in players)
            {
                if (string.Equals(p.NickName, choice, System.StringComparison.OrdinalIgnoreCase)) { return p.ActorNumber; }
            }
            // An unknown name falls back to the master client.
            Plugin.Log.LogWarning("Creature : joueur '" + choice + "' introuvable, l'hote sera la creature.");
            return Net.MasterActor;
        }

        /// <summary>
        /// The next Update sees syncTimer &lt;= 0 and broadcasts.
        /// </summary>
        internal void ForceSync() { syncTimer = 0f; }
        void BroadcastSync()
        {
            // Message 181 to target -1, carrying a fixed version string, the level id, the
            // creature actor and the packed config. Update resends it every 3 s and when the
            // creature leaves.
            Net.Send(181, new object[] { "3.10.1", CreatureManager.CurrentLevelId(), M.CreatureActor, Cfg.Pack() }, -1, true);
        }

        internal float InMx { get { return inMx; } }
        internal float InMy { get { return inMy; } }
        internal float InYaw { get { return inYaw; } }
        internal bool InSprint { get { return inSprint; } }
        /// <summary>
        /// Client input counts as live for 0.5 s after the last SetInput.
        /// </summary>
        internal bool HasInput { get { return Time.time - inputTime < 0.5f; } }
        internal bool InFocusHeld { get { return inFocus && HasInput; } }
        internal void StopFocusPublic() { StopFocus(); }
        internal void ResetFocusCd() { focusCd = 0f; }
        /// <summary>
        /// Called while focus is held to stop it from restarting until the button is released.
        /// </summary>
        internal void LatchFocus() { if (inFocus) { focusLatch = true; } }

        /// <summary>
        /// While the host possesses a doll, noise distances are measured from the doll's centre
        /// instead of the Robe.
        /// </summary>
        internal Vector3 EarPos(Vector3 robe)
        {
            return Dolls.HostPossCenter(out Vector3 center) ? center : robe;
        }

        /// <summary>
        /// Stores the client's input and its arrival time. Movement axes are clamped; yaw is stored
        /// as sent.
        /// </summary>
        internal void SetInput(float mx, float my, float yaw, bool sprint, bool focus)
        {
            inMx = Mathf.Clamp(mx, -1f, 1f);
            inMy = Mathf.Clamp(my, -1f, 1f);
            inYaw = yaw;
            inSprint = sprint;
            inFocus = focus;
            inputTime = Time.time;
        }

        /// <summary>
        /// Per-call round logic on the host, in a fixed order: activation, presence, spawn grace
        /// and transitions, timers, focus or AI, detection, doors, wins, objective, revives, last
        /// stand, then the status and state messages. The state sent at the end reflects everything
        /// computed above.
        /// </summary>
        internal void Update(CreatureManager m)
        {
            M = m;
            float dt = Time.deltaTime;
            // Activation waits for level generation, so plannedActor is applied once and the first
            // sync follows at once.
            if (pending && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
            {
                pending = false;
                m.Activate(plannedActor);
                BroadcastSync();
                if (Net.Multi && !Net.Alone)
                {
                    Player creature = PhotonNetwork.CurrentRoom?.GetPlayer(plannedActor, false);
                    string name = creature != null ? creature.NickName : "?";
                    // The score suffix appears only after at least one round has been scored; the
                    // reinforcement count is added when reinforcements are on.
                    string extra = ScoreCreature + ScoreExplorers > 0 ? string.Format("   |   Creature {0} - {1} Explorateurs", ScoreCreature, ScoreExplorers) : "";
                    if (Renforts > 0 && Cfg.RenfortsActifs.B) { extra += string.Format("   |   {0} mini-monstre(s)", Renforts); }
                    Net.Send(183, new object[] { name + " est la CREATURE" + extra, 8f }, -1, true);
                }
            }
            if (!m.Active) { return; }
            // Telepods and the initial orbs are created once per round, after generation.
            if (!orbsSpawned && Cfg.OrbesActives.B && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
            {
                orbsSpawned = true;
                Telepods.HostEnsure(m);
                Orbs.SpawnInitial(m);
            }
            if (Cfg.OrbesActives.B) { Orbs.UpdateWeights(); }
            // With dolls, orbs are topped back up to OrbCount.
            if (orbsSpawned && Dolls.Enabled) { Orbs.Refill(m, OrbCount); }
            syncTimer -= dt;
            if (syncTimer <= 0f) { syncTimer = 3f; BroadcastSync(); }
            presenceTimer -= dt;
            if (presenceTimer <= 0f)
            {
                presenceTimer = 1f;
                // Every second: if the creature player has left, control returns to the AI (-1)
                // and everyone is told.
                if (m.CreatureActor > 0 && !Net.ActorPresent(m.CreatureActor))
                {
                    m.CreatureActor = -1;
                    BroadcastSync();
                    Net.Send(183, new object[] { "Le joueur creature est parti : le monstre redevient sauvage !", 6f }, -1, true);
                }
            }
            EnemyRobe robe = m.Monster;
            // Without a live Robe and its EnemyParent, none of the round logic below runs.
            if (!robe || !robe.enemy || !robe.enemy.EnemyParent) { return; }
            EnemyParent parent = robe.enemy.EnemyParent;
            // First frame with a Robe: despawn it if needed and hold it away for DelaiDepart
            // seconds, with full stamina.
            if (!graceApplied)
            {
                if (parent.Spawned) { parent.Despawn(); }
                parent.DespawnedTimer = Cfg.DelaiDepart.V;
                graceApplied = true;
                wasSpawned = false;
                stamina = Cfg.EnduranceMax.V;
            }
            // Retried every call until the director's spawned list exists.
            if (!companionsDelayed) { DelayCompanions(parent); }
            // Before the first spawn, while a tutorial is watched, the despawn timer gets dt added
            // back and is kept at 2 s or more, for at most TutoAttenteMax seconds in total.
            if (!graceOver && !parent.Spawned && Cfg.TutoAttente.B && TutoHeld < Cfg.TutoAttenteMax.V && TutoPlayer.Watching() != null)
            {
                TutoHeld += dt;
                parent.DespawnedTimer = Mathf.Max(parent.DespawnedTimer + dt, 2f);
            }
            // While spawned, the timer is set huge and forceLeave cleared so the Robe stays in the
            // level.
            if (parent.Spawned)
            {
                parent.SpawnedTimer = 9999f;
                parent.forceLeave = false;
                graceOver = true;
                spawnedFor += dt;
            }
            // Despawn edge. Killed, or up for more than 4 s, means the full RespawnCreature delay
            // and an announcement. Otherwise it returns within 3 s, e.g. a despawn after 2 s with
            // health left. Attack and focus are cancelled.
            if (wasSpawned && !parent.Spawned)
            {
                EnemyHealth health = robe.enemy.HasHealth ? robe.enemy.Health : null;
                if ((health && health.healthCurrent <= 0) || spawnedFor > 4f)
                {
                    parent.DespawnedTimer = Cfg.RespawnCreature.V;
                    Net.Send(183, new object[] { string.Format("La creature est a terre ! Elle revient dans {0} s", Mathf.RoundToInt(Cfg.RespawnCreature.V)), 5f }, -1, true);
                }
                else
                {
                    parent.DespawnedTimer = Mathf.Min(parent.DespawnedTimer, 3f);
                }
                attackTimer = 0f;
                spawnedFor = 0f;
                if (focusing) { StopFocus(); }
            }
            // Spawn edge: the position is checked at once, and during the next 4 s every fifth
            // frame if the agent stands on a forbidden spot.
            if (parent.Spawned && !wasSpawned)
            {
                Plugin.Log.LogInfo("Creature : la Robe est apparue (" + (m.CreatureActor > 0 ? "pilotee par le joueur " + m.CreatureActor : "pilotee par l'IA") + ").");
                try { FixSpawn(robe); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Creature : verification de l'apparition impossible : " + ex.Message); }
                spawnCheckUntil = Time.time + 4f;
            }
            if (parent.Spawned && Time.time < spawnCheckUntil && Time.frameCount % 5 == 0 && robe.enemy && robe.enemy.NavMeshAgent && SpawnGuard.Forbidden(robe.enemy.NavMeshAgent.transform.position))
            {
                try { FixSpawn(robe); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Creature : verification de l'apparition impossible : " + ex.Message); }
            }
            // Updated after both edge checks so each edge is seen exactly once.
            wasSpawned = parent.Spawned;
            attackCd = Mathf.Max(0f, attackCd - dt);
            jumpCd = Mathf.Max(0f, jumpCd - dt);
            focusCd = Mathf.Max(0f, focusCd - dt);
            if (festinT > 0f)
            {
                festinT -= dt;
                if (festinT <= 0f) { hiddenDirty = true; }
            }
            if (freeSprintT > 0f) { freeSprintT -= dt; }
            if (screamT > 0f)
            {
                screamT -= dt;
                if (screamT <= 0f) { hiddenDirty = true; }
            }
            // Outside possession, invisibility is forced off with no player creature, no spawn,
            // the option off, or once explorers have won. During possession Tick sets it on.
            if (!Dolls.HostPossessing)
            {
                if (m.CreatureActor <= 0 || !parent.Spawned || !Cfg.InvisActive.B || ExplorersWon)
                {
                    stillCreatureT = 0f;
                    SetInvisible(false);
                }
            }
            // A player creature (actor > 0) uses held-button focus; 0 or -1 falls to the AI brain.
            if (m.CreatureActor > 0) { UpdateFocus(robe, parent, dt); }
            else { UpdateAiBrain(robe, parent, dt); }
            UpdateScream(robe, parent);
            blindImmune = Mathf.Max(0f, blindImmune - dt);
            blind = Mathf.Max(0f, blind - dt);
            exhaust = Mathf.Max(0f, exhaust - dt);
            UpdateExplorers(robe, dt);
            UpdateActionNoises(robe, dt);
            Respawn.Update(m);
            if (parent.Spawned)
            {
                UpdateBlinding(robe, dt);
                UpdateDoors(robe, dt);
                KeepOutOfExtraction(robe, dt);
            }
            else
            {
                UnlockAllDoors();
            }
            CheckWin();
            EndRoundTick();
            UpdateObjective(dt);
            UpdateRevives(dt);
            UpdateLastStand(dt);
            // Refills the creature's ping allowance at 20 per second, capped at 20.
            pingBudget = Mathf.Min(20f, pingBudget + dt * 20f);
            statusTimer -= dt;
            // Status at 10 Hz to the creature player only. Example focus time left: ConcDureeMax
            // 8, Preavis 1.5, focusT 4 gives 8 - 2.5 = 5.5 s. Inactive timers are sent as -1.
            if (statusTimer <= 0f && m.CreatureActor > 0)
            {
                statusTimer = 0.1f;
                Net.Send(186, new float[]
                {
                    stamina, Cfg.EnduranceMax.V, exhaust, blind, attackCd,
                    parent.Spawned ? 0f : parent.DespawnedTimer, parent.Spawned ? 1f : 0f, graceOver ? 0f : 1f, focusCd,
                    focusing ? Mathf.Clamp(Cfg.ConcDureeMax.V - (focusT - Preavis), 0f, Cfg.ConcDureeMax.V) : -1f,
                    Cfg.CriActif.B && nextScreamAt > 0f ? Mathf.Max(0f, nextScreamAt - Time.time) : -1f,
                    FocusWarming ? Preavis - focusT : -1f
                }, m.CreatureActor, false);
            }
            // State broadcast, sent early when hiddenDirty is set and otherwise every 0.5 s, or
            // every 0.25 s while bodies exist.
            hiddenTimer -= dt;
            if (hiddenDirty || hiddenTimer <= 0f)
            {
                hiddenDirty = false;
                hiddenTimer = bodyPos.Count > 0 || M.Bots.CorpseCount > 0 ? 0.25f : 0.5f;
                // Explorers with reveal time left.
                int[] revealed = revealT.Where(kv => kv.Value > 0f).Select(kv => kv.Key).ToArray();
                List<int> bodyIds = new List<int>(bodyPos.Keys);
                List<Vector3> bodyPositions = new List<Vector3>();
                List<float> bodyProgress = new List<float>();
                foreach (int id in bodyIds)
                {
                    bodyPositions.Add(bodyPos[id]);
                    bodyProgress.Add(reviveProg.TryGetValue(id, out float pr) ? pr : 0f);
                }
                List<int> selfIds = new List<int>(selfRepair);
                // Bots add their own bodies, progress and self-repair ids to the same lists before
                // they are flattened.
                M.Bots.BodiesForNet(bodyIds, bodyPositions, bodyProgress, selfIds);
                int[] ids = bodyIds.ToArray();
                // Positions are flattened as x, y, z triples: the body at index i fills coords 3i
                // to 3i+2.
                float[] coords = new float[ids.Length * 3];
                float[] progress = bodyProgress.ToArray();
                for (int i = 0; i < ids.Length; i++)
                {
                    coords[i * 3] = bodyPositions[i].x;
                    coords[i * 3 + 1] = bodyPositions[i].y;
                    coords[i * 3 + 2] = bodyPositions[i].z;
                }
                // The order of this array is the wire format; any change needs the receiving side
                // changed too.
                Net.Send(182, new object[]
                {
                    hidden.ToArray(), revealed, watched.ToArray(), Delivered, Cfg.ObjectifActif.B ? GoalPoints : 0, ExplorersWon, HearAll, screamT > 0f,
                    ids, coords, progress, sprintingFlag && parent.Spawned, invisibleFlag && parent.Spawned, lastStandLeft, lastStandActor,
                    FocusWarming ? Preavis - focusT : -1f, selfIds.ToArray(), lastStandLeft >= 0f ? lastStandPaused : 0
                }, -1, true);
            }
        }

        /// <summary>
        /// Drives the Robe's body directly. It handles the game states, then turns fresh client
        /// input into NavMeshAgent.Move steps, runs attacks, stamina, rotation and stillness, and
        /// ends with the invisibility check.
        /// </summary>
        internal void Tick(EnemyRobe r)
        {
            float dt = Time.deltaTime;
            Enemy enemy = r.enemy;
            // EndPieceLogic is called first on every Tick.
            r.EndPieceLogic();
            if (enemy.HasRigidbody)
            {
                enemy.Rigidbody.rotationSpeedIdle = 4f;
                enemy.Rigidbody.rotationSpeedChase = 4f;
            }
            // Stun and despawn from the enemy override the current Robe state.
            if (enemy.IsStunned()) { r.UpdateState(EnemyRobe.State.Stun); }
            else if (enemy.CurrentState == EnemyState.Despawn) { r.UpdateState(EnemyRobe.State.Despawn); }
            switch (r.currentState)
            {
                case EnemyRobe.State.Spawn:
                    // Spawn, Stun and Despawn return before any movement; Spawn and Stun also
                    // clear pose, sprint and invisibility.
                    StillT = 0f;
                    r.StateSpawn();
                    SetPose(r, false);
                    SetSprinting(false);
                    stillCreatureT = 0f;
                    SetInvisible(false);
                    return;
                case EnemyRobe.State.Stun:
                    r.StateStun();
                    attackTimer = 0f;
                    SetPose(r, false);
                    SetSprinting(false);
                    stillCreatureT = 0f;
                    SetInvisible(false);
                    return;
                case EnemyRobe.State.Despawn:
                    r.StateDespawn();
                    return;
            }
            // Any other state is forced back to Idle on every Tick, so the movement below is this
            // method's.
            r.UpdateState(EnemyRobe.State.Idle);
            // While the host possesses a doll, the Robe stands still and invisible with its path
            // cleared.
            if (Dolls.HostPossessing)
            {
                attackTimer = 0f;
                SetPose(r, false);
                SetSprinting(false);
                StillT = 0f;
                stillCreatureT = 0f;
                SetInvisible(true);
                if (enemy.NavMeshAgent)
                {
                    enemy.NavMeshAgent.ResetPath();
                    enemy.NavMeshAgent.Stop(0.2f);
                }
                return;
            }
            // Input older than 0.5 s counts as none, so a lost client stops the Robe instead of
            // leaving it running.
            Vector3 input = Time.time - inputTime < 0.5f ? Vector3.ClampMagnitude(new Vector3(inMx, 0f, inMy), 1f) : Vector3.zero;
            Quaternion yawQ = Quaternion.Euler(0f, inYaw, 0f);
            // Input is in the creature's view frame; the yaw rotates it into world space.
            Vector3 dir = yawQ * input;
            bool moving = dir.sqrMagnitude > 0.01f;
            bool fatigue = Cfg.FatigueActive.B;
            bool freeSprint = freeSprintT > 0f;
            // Sprinting needs the button and movement, plus either fatigue off, a free sprint, or
            // stamina left and no exhaustion.
            bool sprint = inSprint && moving && (!fatigue || freeSprint || (exhaust <= 0f && stamina > 0f));
            float spd = (sprint ? Cfg.VitesseCourse.V : Cfg.VitesseMarche.V) * Gore.SpeedMulCreature;
            if (fatigue && exhaust > 0f) { spd = Mathf.Min(spd, Cfg.VitesseEpuise.V); }
            // Example: LumiereRalentissement 0.4 leaves 60% of the speed while blind.
            if (blind > 0f) { spd *= 1f - Mathf.Clamp01(Cfg.LumiereRalentissement.V); }
            // During an attack the facing is locked to attackYaw and sprinting is off.
            if (attackTimer > 0f)
            {
                attackElapsed += dt;
                attackTimer -= dt;
                sprint = false;
                yawQ = Quaternion.Euler(0f, attackYaw, 0f);
                if (attackElapsed < Cfg.DelaiImpact.V)
                {
                    // Elan vers l'avant jusqu'a l'impact
                    dir = yawQ * Vector3.forward;
                    moving = true;
                    // Speed ramps from walk to 1.3 times run speed. Example: walk 2, run 5,
                    // DelaiImpact 0.4: at 0.2 s, Lerp(2, 6.5, 0.5) = 4.25.
                    spd = Mathf.Lerp(Cfg.VitesseMarche.V, Cfg.VitesseCourse.V * 1.3f, attackElapsed / Mathf.Max(0.05f, Cfg.DelaiImpact.V));
                }
                else
                {
                    spd *= 0.25f;
                }
                // DoHit runs on every frame of the window; attackHitActors and the done flags stop
                // repeat hits. The extra dt keeps a short window from being skipped between
                // frames.
                if (attackElapsed >= Cfg.DelaiImpact.V && attackElapsed <= Cfg.DelaiImpact.V + Cfg.FenetreCoup.V + dt)
                {
                    DoHit(r, yawQ);
                }
                // Once the window closes, the creature is told whether anything was hit (10) or
                // nothing (8), but only if no player was hit, since ConfirmVictim already reported
                // those.
                if (attackElapsed > Cfg.DelaiImpact.V + Cfg.FenetreCoup.V && attackHits >= 0)
                {
                    if (M.CreatureActor > 0 && attackPlayerHits == 0)
                    {
                        Net.Send(184, new object[] { attackHits > 0 ? (byte)10 : (byte)8, r.transform.position }, M.CreatureActor, true);
                    }
                    attackHits = -1;
                }
            }
            else if (focusing)
            {
                moving = false;
                sprint = false;
            }
            // Runs before movement so a Robe off the NavMesh is put back before Move is called.
            OffMeshGuard(enemy, dt);
            if (moving)
            {
                // The path is cleared so the agent's own pathing doesn't fight the manual step.
                enemy.NavMeshAgent.ResetPath();
                Vector3 step = dir * spd * dt;
                // The step is limited by the extraction zone first, then by solid doors, so the
                // door test starts from an already-legal step.
                if (ExtractionZone.Forbids) { step = ExtractionZone.Clamp(enemy.NavMeshAgent.transform.position, step, ZoneMargin); }
                if (Cfg.PortesActives.B && Cfg.PortesSolides.B) { step = DoorClamp(enemy.NavMeshAgent.transform.position, step, dir); }
                Generators.LetCreatureThrough(r);
                Telsarix.LetCreatureThrough(r);
                enemy.NavMeshAgent.Move(step);
                AntiStuck(enemy.NavMeshAgent.transform.position, dir, dt);
                // Keeps the rigidbody following the agent, faster at higher speed, with a floor of
                // 6.
                if (enemy.HasRigidbody) { enemy.Rigidbody.OverrideFollowPosition(0.2f, Mathf.Max(6f, spd * 2.5f), -1f); }
            }
            SetPose(r, sprint || attackTimer > 0f);
            SetSprinting(sprint && moving);
            // A free sprint with fatigue on leaves stamina unchanged.
            if (!(fatigue && freeSprint))
            {
                if (fatigue)
                {
                    if (sprint)
                    {
                        // Example: CoutCourse 20 per second from EnduranceMax 100 empties stamina
                        // after 5 s of sprinting; exhaustion then starts.
                        stamina -= Cfg.CoutCourse.V * dt;
                        if (stamina <= 0f)
                        {
                            stamina = 0f;
                            exhaust = Cfg.DureeEpuisement.V;
                        }
                    }
                    else if (exhaust <= 0f)
                    {
                        // Recovery waits for exhaustion to end and never exceeds the maximum.
                        stamina = Mathf.Min(Cfg.EnduranceMax.V, stamina + Cfg.RecupEndurance.V * dt);
                    }
                }
                else
                {
                    stamina = Cfg.EnduranceMax.V;
                }
            }
            // Rotation follows the yaw through the Robe's spring.
            r.transform.rotation = SemiFunc.SpringQuaternionGet(r.rotationSpring, yawQ, -1f);
            if (!moving && attackTimer <= 0f) { StillT += dt; }
            else { StillT = 0f; }
            StillAt = Time.time;
            // The stillness check comes last so it sees this Tick's movement and attack state.
            UpdateInvisibility(enemy, moving, dt);
        }

        /// <summary>
        /// Makes the creature invisible after InvisDelai seconds of full stillness. The agent must
        /// not move more than 3 cm (sqrMagnitude 0.0009) between Ticks and the yaw must change by
        /// no more than 0.5 degrees, unless InvisRegarder lets it look around. Attack, focus and
        /// screams also break stillness.
        /// </summary>
        void UpdateInvisibility(Enemy e, bool moving, float dt)
        {
            if (!Cfg.InvisActive.B)
            {
                stillCreatureT = 0f;
                SetInvisible(false);
                return;
            }
            Vector3 pos = e.NavMeshAgent ? e.NavMeshAgent.transform.position : e.transform.position;
            bool moved = (pos - lastCreaturePos).sqrMagnitude > 0.0009f;
            lastCreaturePos = pos;
            bool turned = !Cfg.InvisRegarder.B && Mathf.Abs(Mathf.DeltaAngle(inYaw, lastYawSeen)) > 0.5f;
            lastYawSeen = inYaw;
            bool still = !moving && !moved && !turned && attackTimer <= 0f && !focusing && screamT <= 0f;
            if (!still)
            {
                stillCreatureT = 0f;
                SetInvisible(false);
                return;
            }
            stillCreatureT += dt;
            // Example: InvisDelai 2, so two seconds of stillness hides the creature and any
            // movement shows it at once.
            if (stillCreatureT >= Cfg.InvisDelai.V) { SetInvisible(true); }
        }

        /// <summary>
        /// isOnScreen serves as the aggressive-pose flag. It is changed and sent to the other
        /// clients only when it differs.
        /// </summary>
        static void SetPose(EnemyRobe r, bool aggressive)
        {
            if (r.isOnScreen == aggressive) { return; }
            r.isOnScreen = aggressive;
            if (Net.Multi) { r.photonView.RPC("UpdateOnScreenRPC", RpcTarget.Others, aggressive); }
        }

        /// <summary>
        /// Handles creature buttons. During possession, attack and jump go to the doll. Otherwise
        /// the Robe must be spawned, Idle, and the round not won by explorers.
        /// </summary>
        internal void Action(byte act)
        {
            if (Dolls.HostPossessing && M)
            {
                if (act == ActAttack) { Dolls.HostPossAttack(M); return; }
                if (act == ActJump) { Dolls.HostPossJump(); }
                return;
            }
            EnemyRobe robe = M ? M.Monster : null;
            if (!robe || !robe.enemy || !robe.enemy.EnemyParent || !robe.enemy.EnemyParent.Spawned) { return; }
            if (robe.currentState != EnemyRobe.State.Idle || ExplorersWon) { return; }
            bool exhausted = Cfg.FatigueActive.B && exhaust > 0f;
            if (act == ActAttack)
            {
                // Attack needs the cooldown done, no attack running, no focus and no exhaustion.
                if (attackCd > 0f || attackTimer > 0f || focusing || exhausted) { return; }
                attackCd = Cfg.RecuperationAttaque.V;
                attackTimer = Cfg.DureeAttaque.V;
                attackElapsed = 0f;
                // A new attack clears the per-attack hit records and counters.
                attackSerial++;
                attackHits = 0;
                attackPlayerHits = 0;
                attackDoorDone = false;
                attackGenDone = false;
                attackHitActors.Clear();
                attackHitObjects.Clear();
                // The lunge direction is fixed now from aim assist; the player's later turning
                // doesn't change it.
                attackYaw = AimAssist(robe, inYaw);
                robe.attackImpulse = true;
                if (Net.Multi) { robe.photonView.RPC("AttackImpulseRPC", RpcTarget.Others); }
            }
            else if (act == ActJump)
            {
                // Jump has its own 1.5 s cooldown and is allowed even when exhausted.
                if (jumpCd > 0f || !robe.enemy.HasJump || !robe.enemy.Jump) { return; }
                jumpCd = 1.5f;
                robe.enemy.Jump.StuckTrigger(Quaternion.Euler(0f, inYaw, 0f) * Vector3.forward);
            }
        }

        /// <summary>
        /// Focus for a player creature. It starts when the button is held, focus is allowed, the
        /// cooldown is done and the latch is clear. It stops on release, when no longer allowed, or
        /// at Preavis + ConcDureeMax. If the button is still held at the stop, the latch forces a
        /// release first.
        /// </summary>
        void UpdateFocus(EnemyRobe r, EnemyParent parent, float dt)
        {
            bool held = inFocus && Time.time - inputTime < 0.5f;
            if (!held) { focusLatch = false; }
            bool allowed = Cfg.ConcActive.B && parent.Spawned && r.currentState == EnemyRobe.State.Idle && attackTimer <= 0f && blind <= 0f && !ExplorersWon && !Dolls.HostPossessing;
            if (focusing)
            {
                bool warming = FocusWarming;
                focusT += dt;
                // Crossing from warm-up into active focus changes HearAll, so the state is resent.
                if (warming && !FocusWarming) { hiddenDirty = true; }
                if (!held || !allowed || focusT >= Preavis + Cfg.ConcDureeMax.V)
                {
                    if (held) { focusLatch = true; }
                    StopFocus();
                }
            }
            else if (held && allowed && focusCd <= 0f && !focusLatch)
            {
                StartFocus(r);
            }
        }

        /// <summary>Chemin complet sur le NavMesh qui ne traverse pas la zone d'extraction.</summary>
        static bool FreeWalk(Vector3 from, Vector3 to)
        {
            // Returns true only for a complete NavMesh path whose segments never touch the
            // extraction zone. Each segment is sampled every 0.4 m at most; e.g. a 1.0 m segment
            // gives 3 steps, checked at 0, 1/3, 2/3 and 1.
            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path)) { return false; }
            if (path.status != NavMeshPathStatus.PathComplete) { return false; }
            Vector3[] corners = path.corners;
            for (int i = 0; i + 1 < corners.Length; i++)
            {
                float len = Vector3.Distance(corners[i], corners[i + 1]);
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.4f));
                for (int s = 0; s <= steps; s++)
                {
                    if (ExtractionZone.Inside(Vector3.Lerp(corners[i], corners[i + 1], (float)s / steps), 0f)) { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns up to count level path points, farthest from `from` first. Points in the truck,
        /// the start room, or within 3 m of the extraction zone are excluded.
        /// </summary>
        static List<Vector3> RefPoints(Vector3 from, int count)
        {
            var points = new List<Vector3>();
            LevelGenerator gen = LevelGenerator.Instance;
            if (gen && gen.LevelPathPoints != null)
            {
                foreach (LevelPoint lp in gen.LevelPathPoints)
                {
                    if (lp && !lp.Truck && !lp.inStartRoom && !ExtractionZone.Inside(lp.transform.position, 3f)) { points.Add(lp.transform.position); }
                }
            }
            // Les plus eloignes d'abord
            points.Sort((x, y) => Vector3.Distance(y, from).CompareTo(Vector3.Distance(x, from)));
            if (points.Count > count) { points.RemoveRange(count, points.Count - count); }
            return points;
        }

        /// <summary>
        /// A point is trapped if it is within 1 m of the zone or none of its three farthest
        /// reference points can be walked to without crossing the zone. With no reference points it
        /// counts as free.
        /// </summary>
        static bool Trapped(Vector3 p)
        {
            if (ExtractionZone.Inside(p, 1f)) { return true; }
            List<Vector3> refs = RefPoints(p, 3);
            if (refs.Count == 0) { return false; }
            foreach (Vector3 target in refs)
            {
                if (FreeWalk(p, target)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Moves a Robe that spawned on a forbidden spot or in a dead end. It tries up to 12 random
        /// path points that are not in the truck or start room, are 4 m or more from the zone, not
        /// forbidden, at least 15 m from every explorer and not trapped.
        /// </summary>
        void FixSpawn(EnemyRobe r)
        {
            EnemyNavMeshAgent agent = r.enemy ? r.enemy.NavMeshAgent : null;
            if (!agent) { return; }
            Vector3 pos = agent.transform.position;
            bool forbidden = SpawnGuard.Forbidden(pos);
            if (!forbidden && !Trapped(pos)) { return; }
            LevelGenerator gen = LevelGenerator.Instance;
            if (!gen || gen.LevelPathPoints == null) { return; }
            var explorers = new List<Vector3>();
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p && !p.isDisabled && Net.ActorOf(p) != M.CreatureActor) { explorers.Add(p.transform.position); }
            }
            var candidates = new List<Vector3>();
            foreach (LevelPoint lp in gen.LevelPathPoints)
            {
                if (!lp || lp.Truck || lp.inStartRoom) { continue; }
                Vector3 at = lp.transform.position;
                if (ExtractionZone.Inside(at, 4f) || SpawnGuard.Forbidden(at)) { continue; }
                bool near = false;
                foreach (Vector3 e in explorers)
                {
                    if (Vector3.Distance(e, at) < 15f) { near = true; break; }
                }
                if (!near) { candidates.Add(at); }
            }
            // Fisher-Yates shuffle so the first 12 tries are a random sample.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                Vector3 tmp = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = tmp;
            }
            int tries = 0;
            foreach (Vector3 at in candidates)
            {
                if (++tries > 12) { break; }
                if (Trapped(at)) { continue; }
                // EnemyTeleported is used when the enemy exists; otherwise the agent is warped
                // directly.
                if (r.enemy) { r.enemy.EnemyTeleported(at); }
                else { agent.Warp(at, true); }
                // The new spot becomes the fallback for KeepOutOfExtraction.
                lastOutside = at;
                hasLastOutside = true;
                insideT = 0f;
                Plugin.Log.LogInfo(string.Format("Creature : la Robe apparaissait {0} en {1} -> deplacee en {2}", forbidden ? "pres d'un teleporteur / sanctuaire" : "enfermee (cul-de-sac)", pos, at));
                return;
            }
            Plugin.Log.LogWarning("Creature : la Robe semble enfermee mais aucun autre point d'apparition libre trouve");
        }

        /// <summary>
        /// Two recoveries. After 0.8 s off the NavMesh, the Robe is warped to the nearest NavMesh
        /// point within 1.5, 3 or 6 m that is not inside the zone. After 1.2 s with the rigidbody
        /// more than 2.2 m away horizontally or 3 m vertically from the agent, the body is brought
        /// back.
        /// </summary>
        void OffMeshGuard(Enemy e, float dt)
        {
            EnemyNavMeshAgent agent = e.NavMeshAgent;
            if (!agent || agent.Agent == null)
            {
                offMeshT = 0f;
                bodyFarT = 0f;
                return;
            }
            NavMeshAgent nav = agent.Agent;
            if (nav.enabled && !nav.isOnNavMesh)
            {
                offMeshT += dt;
                if (offMeshT >= 0.8f)
                {
                    // The timer resets even when no point is found, so the search repeats every
                    // 0.8 s.
                    offMeshT = 0f;
                    Vector3 at = e.HasRigidbody && e.Rigidbody.rb ? e.Rigidbody.rb.position : agent.transform.position;
                    foreach (float radius in new[] { 1.5f, 3f, 6f })
                    {
                        if (NavMesh.SamplePosition(at, out NavMeshHit hit, radius, NavMesh.AllAreas) && (!ExtractionZone.Forbids || !ExtractionZone.Inside(hit.position, 0.2f)))
                        {
                            agent.Warp(hit.position, true);
                            Plugin.Log.LogInfo(string.Format("Creature : [Anti-blocage] Robe hors du NavMesh en {0} : reposee en {1}", at, hit.position));
                            break;
                        }
                    }
                }
            }
            else
            {
                offMeshT = 0f;
            }
            // A grabbed body is left alone; it is expected to be away from the agent.
            if (e.HasRigidbody && e.Rigidbody.rb && !e.Rigidbody.grabbed && nav.enabled && nav.isOnNavMesh)
            {
                Vector3 body = e.Rigidbody.rb.position;
                Vector3 agentPos = agent.transform.position;
                float gap = new Vector3(body.x - agentPos.x, 0f, body.z - agentPos.z).magnitude;
                if (gap > 2.2f || Mathf.Abs(body.y - agentPos.y) > 3f) { bodyFarT += dt; }
                else { bodyFarT = 0f; }
                if (bodyFarT >= 1.2f)
                {
                    bodyFarT = 0f;
                    // If the rigidbody's Teleport throws, the body is placed 0.2 m above the agent
                    // and stopped.
                    try { e.Rigidbody.Teleport(); }
                    catch
                    {
                        e.Rigidbody.rb.position = agentPos + Vector3.up * 0.2f;
                        e.Rigidbody.rb.linearVelocity = Vector3.zero;
                    }
                    Plugin.Log.LogInfo(string.Format("Creature : [Anti-blocage] corps de la Robe accroche a {0:0.0} m de son agent : ramene", gap));
                }
            }
            else
            {
                bodyFarT = 0f;
            }
        }

        /// <summary>
        /// Every 0.9 s of movement input, checks whether the Robe has moved more than 0.35 m
        /// horizontally. If not, and it is pressed against or near an extraction circle, it gets 6
        /// s to cross the circle. The message goes out only when a new grace starts; an active
        /// grace is just extended.
        /// </summary>
        void AntiStuck(Vector3 pos, Vector3 dir, float dt)
        {
            if (dir.sqrMagnitude < 0.01f)
            {
                stuckT = 0f;
                stuckRef = pos;
                return;
            }
            stuckT += dt;
            if (stuckT < 0.9f) { return; }
            float moved = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(stuckRef.x, 0f, stuckRef.z));
            stuckT = 0f;
            stuckRef = pos;
            if (moved > 0.35f || !ExtractionZone.Forbids) { return; }
            if (!ExtractionZone.InCircle(pos + dir.normalized * 0.8f, 1.2f + ZoneMargin, out _, out _) && !ExtractionZone.InCircle(pos, 2.1f, out _, out _)) { return; }
            if (Time.time >= ExtractionZone.CircleGraceUntil)
            {
                Plugin.Log.LogInfo(string.Format("Creature : [Anti-blocage] Robe coincee contre un cercle du teleporteur en {0} : elle peut le traverser 6 s", pos));
                if (M.CreatureActor > 0)
                {
                    Net.Send(183, new object[] { "Bloquee ? Tu peux traverser le cercle du teleporteur quelques secondes", 3f }, M.CreatureActor, true);
                }
            }
            ExtractionZone.CircleGraceUntil = Time.time + 6f;
        }

        /// <summary>
        /// After a circle grace ends, a Robe still inside the circle gets 2 more seconds and is
        /// then placed outside. graceWas stays set while it waits, so the check repeats each call.
        /// </summary>
        void CircleGraceEnd(EnemyNavMeshAgent agent, Vector3 pos)
        {
            if (Time.time < ExtractionZone.CircleGraceUntil)
            {
                graceWas = true;
                return;
            }
            if (!graceWas) { return; }
            if (ExtractionZone.InCircle(pos, 0f, out Vector3 center, out float radius))
            {
                if (Time.time < ExtractionZone.CircleGraceUntil + 2f) { return; }
                Vector3 away = pos - center;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) { away = agent.transform.forward; }
                away.Normalize();
                for (int i = 0; i < 12; i++)
                {
                    // Tries 12 directions around the push-out line, alternating sides in widening
                    // 15-degree steps (0, -15, 30, -45, 60 and so on), at radius + ZoneMargin +
                    // 0.5 from the centre.
                    Vector3 target = center + Quaternion.Euler(0f, i * 30f * ((i & 1) == 0 ? 1 : -1) * 0.5f, 0f) * away * (radius + ZoneMargin + 0.5f);
                    target.y = pos.y;
                    if (NavMesh.SamplePosition(target, out NavMeshHit hit, 1.5f, NavMesh.AllAreas) && !ExtractionZone.Inside(hit.position, 0.2f))
                    {
                        agent.Warp(hit.position, true);
                        lastOutside = hit.position;
                        hasLastOutside = true;
                        Plugin.Log.LogInfo(string.Format("Creature : [Anti-blocage] Robe posee hors du cercle en {0}", hit.position));
                        break;
                    }
                }
            }
            graceWas = false;
        }

        /// <summary>
        /// Keeps the Robe out of the extraction zone. Outside positions clear of the circle plus
        /// margin are remembered. After 0.2 s inside, the agent is warped back to the last one. The
        /// AI's path is also cleared so it doesn't walk straight back in.
        /// </summary>
        void KeepOutOfExtraction(EnemyRobe r, float dt)
        {
            if (!ExtractionZone.Forbids || !r.enemy.NavMeshAgent) { return; }
            EnemyNavMeshAgent agent = r.enemy.NavMeshAgent;
            Vector3 pos = agent.transform.position;
            CircleGraceEnd(agent, pos);
            // Within 0.3 m of the zone edge counts as inside.
            if (!ExtractionZone.Inside(pos, 0.3f))
            {
                if (!ExtractionZone.InCircle(pos, 0.3f + ZoneMargin, out _, out _))
                {
                    lastOutside = pos;
                    hasLastOutside = true;
                }
                insideT = 0f;
                return;
            }
            insideT += dt;
            // Without a remembered outside position the Robe can't be moved back.
            if (insideT < 0.2f || !hasLastOutside) { return; }
            insideT = 0f;
            agent.Warp(lastOutside, true);
            if (M.CreatureActor <= 0) { agent.ResetPath(); }
        }

        /// <summary>
        /// Schedules involuntary screams at random intervals between the two config values, swapped
        /// if given in reverse order. A scream reveals the Robe for CriDuree seconds and is
        /// announced at its centre.
        /// </summary>
        void UpdateScream(EnemyRobe r, EnemyParent parent)
        {
            if (!Cfg.CriActif.B || !parent.Spawned)
            {
                nextScreamAt = 0f;
                return;
            }
            float min = Mathf.Min(Cfg.CriIntervalleMin.V, Cfg.CriIntervalleMax.V);
            float max = Mathf.Max(Cfg.CriIntervalleMin.V, Cfg.CriIntervalleMax.V);
            // The first call after spawning only schedules the next scream.
            if (nextScreamAt <= 0f)
            {
                nextScreamAt = Time.time + Random.Range(min, max);
                return;
            }
            if (Dolls.HostPossessing)
            {
                // Possession postpones the scream to at least 6 s from now.
                nextScreamAt = Mathf.Max(nextScreamAt, Time.time + 6f);
                return;
            }
            if (Time.time < nextScreamAt || ExplorersWon) { return; }
            // A busy state delays the scream by 2 s instead of skipping it.
            if (r.currentState == EnemyRobe.State.Stun || r.currentState == EnemyRobe.State.Spawn || r.currentState == EnemyRobe.State.Despawn)
            {
                nextScreamAt = Time.time + 2f;
                return;
            }
            nextScreamAt = Time.time + Random.Range(min, max);
            screamT = Cfg.CriDuree.V;
            hiddenDirty = true;
            r.IdleBreak();
            Plugin.Log.LogInfo("Creature : cri involontaire (position revelee " + Cfg.CriDuree.V.ToString("0.0") + " s)");
            Vector3 at = r.enemy.CenterTransform ? r.enemy.CenterTransform.position : r.transform.position;
            Net.Send(184, new object[] { (byte)13, at }, -1, true);
        }

        /// <summary>
        /// AI behaviour when no player drives the Robe: periodic focus stops it and listens, and
        /// periodic sprints raise the agent's speed. The first focus comes 15 to 30 s after
        /// spawning and the first sprint 10 to 20 s. A focus can't start during a sprint.
        /// </summary>
        void UpdateAiBrain(EnemyRobe r, EnemyParent parent, float dt)
        {
            Enemy enemy = r.enemy;
            bool busy = r.currentState == EnemyRobe.State.Stun || r.currentState == EnemyRobe.State.Spawn || r.currentState == EnemyRobe.State.Despawn || r.currentState == EnemyRobe.State.Attack;
            // While unavailable, focus and sprint stop. After a despawn both schedules restart
            // from scratch.
            if (!parent.Spawned || busy || ExplorersWon)
            {
                if (focusing) { EndAiFocus(r); }
                aiSprintT = 0f;
                SetSprinting(false);
                if (!parent.Spawned)
                {
                    aiFocusAt = 0f;
                    aiSprintAt = 0f;
                }
                return;
            }
            if (aiFocusAt <= 0f) { aiFocusAt = Time.time + Random.Range(15f, 30f); }
            if (aiSprintAt <= 0f) { aiSprintAt = Time.time + Random.Range(10f, 20f); }
            if (focusing)
            {
                SetSprinting(false);
                bool warming = FocusWarming;
                focusT += dt;
                if (warming && !FocusWarming) { hiddenDirty = true; }
                if (enemy.NavMeshAgent) { enemy.NavMeshAgent.Stop(0.2f); }
                // AI focus ends at 80% of the maximum active time. EndAiFocus may then send the
                // Robe toward what it heard.
                if (focusT >= Preavis + Cfg.ConcDureeMax.V * 0.8f) { EndAiFocus(r); }
                return;
            }
            if (Cfg.IaConcentration.Value && Cfg.ConcActive.B && Time.time >= aiFocusAt && aiSprintT <= 0f)
            {
                aiFocusAt = Time.time + Random.Range(20f, 40f);
                aiHeard = null;
                // Resets the nearest-heard record so AiHear collects only this focus.
                aiHeardDist = float.MaxValue;
                StartFocus(r);
                Plugin.Log.LogInfo("Creature : [IA] concentration");
                return;
            }
            SetSprinting(aiSprintT > 0f);
            if (aiSprintT > 0f)
            {
                aiSprintT -= dt;
                // Sprint overrides the agent speed to 1.15 times the run speed.
                if (enemy.NavMeshAgent) { enemy.NavMeshAgent.OverrideAgent(Cfg.VitesseCourse.V * 1.15f, 30f, 0.25f); }
            }
            else if (Cfg.IaSprint.Value && Time.time >= aiSprintAt)
            {
                aiSprintAt = Time.time + Random.Range(12f, 25f);
                aiSprintT = Random.Range(2.5f, 5f);
                Plugin.Log.LogInfo("Creature : [IA] sprint");
            }
        }

        /// <summary>
        /// Ends the AI focus. If someone was heard, the director is told to investigate that spot
        /// and a 2 to 4 s sprint follows.
        /// </summary>
        void EndAiFocus(EnemyRobe r)
        {
            StopFocus();
            if (aiHeard.HasValue && EnemyDirector.instance)
            {
                float dist = Vector3.Distance(r.transform.position, aiHeard.Value);
                EnemyDirector.instance.SetInvestigate(aiHeard.Value, dist + 3f, false);
                aiSprintT = Random.Range(2f, 4f);
                Plugin.Log.LogInfo(string.Format("Creature : [IA] a entendu quelqu'un a {0:0} m, elle y va", dist));
            }
            aiHeard = null;
        }

        /// <summary>
        /// Keeps the heard position closest to the ear during the current AI focus.
        /// </summary>
        void AiHear(Vector3 pos, Vector3 monsterPos)
        {
            float dist = Vector3.Distance(pos, monsterPos);
            if (dist < aiHeardDist)
            {
                aiHeardDist = dist;
                aiHeard = pos;
            }
        }

        /// <summary>
        /// Starts focus in warm-up. The ping timers are cleared so pings start fresh, bots react at
        /// the Robe's centre, and a message announces it.
        /// </summary>
        void StartFocus(EnemyRobe r)
        {
            focusing = true;
            focusT = 0f;
            focusPingT.Clear();
            hiddenDirty = true;
            Vector3 at = r.enemy.CenterTransform ? r.enemy.CenterTransform.position : r.transform.position;
            M.Bots.OnFocus(at);
            Net.Send(184, new object[] { (byte)12, at }, -1, true);
        }

        /// <summary>
        /// The cooldown scales with the active time used. Example: ConcRecharge 20, ConcDureeMax 8,
        /// 4 s active gives 0.5 × 20 = 10 s. A stop during warm-up uses 0, so the cooldown is
        /// ConcRechargeMin.
        /// </summary>
        void StopFocus()
        {
            if (!focusing) { return; }
            focusing = false;
            float used = Mathf.Clamp01((focusT - Preavis) / Mathf.Max(0.1f, Cfg.ConcDureeMax.V));
            focusCd = Mathf.Max(Cfg.ConcRechargeMin.V, Cfg.ConcRecharge.V * used);
            hiddenDirty = true;
        }

        /// <summary>
        /// Strikes everything in the attack cone: players, then bots, puppets, valuables, doors and
        /// generators. It is called on each frame of the hit window and relies on the per-attack
        /// sets to hit each target once.
        /// </summary>
        void DoHit(EnemyRobe r, Quaternion yawQ)
        {
            Enemy enemy = r.enemy;
            Vector3 origin = enemy.CenterTransform ? enemy.CenterTransform.position : r.transform.position + Vector3.up;
            Vector3 fwd = yawQ * Vector3.forward;
            float range = Cfg.PorteeAttaque.V;
            float half = Cfg.AngleAttaque.V * 0.5f;
            int mask = LayerMask.GetMask("Default");
            int enemyIndex = -1;
            try { enemyIndex = SemiFunc.EnemyGetIndex(enemy); } catch { }
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled) { continue; }
                int actor = Net.ActorOf(p);
                // The creature itself, already-hit players, players in rat holes and players
                // revived less than ProtectionRanimation ago are skipped.
                if (actor == M.CreatureActor || attackHitActors.Contains(actor) || RatHoles.IsInside(actor)) { continue; }
                if (revivedAt.TryGetValue(actor, out float rv) && Time.time - rv < Cfg.ProtectionRanimation.V) { continue; }
                if (BehindVeil(origin, p.transform.position)) { continue; }
                Vector3 head = p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up;
                Vector3 body = p.transform.position + Vector3.up * 0.3f;
                bool small = Small.IsSmall(actor);
                Vector3 feet = p.transform.position + Vector3.up * 0.08f;
                Vector3 toHead = head - origin;
                Vector3 flat = new Vector3(toHead.x, 0f, toHead.z);
                // Small players are easier to reach: +0.5 m of reach, and +0.6 more for the 3D
                // distance.
                float reach = range + (small ? 0.5f : 0f);
                float flatDist = new Vector2(p.transform.position.x - origin.x, p.transform.position.z - origin.z).magnitude;
                if (flatDist > reach + 0.3f) { continue; }
                // The closest of head, body and feet must be in reach, and the head between 2.6 m
                // below and 1.6 m above the origin.
                if (Mathf.Min(toHead.magnitude, (body - origin).magnitude, (feet - origin).magnitude) > reach + (small ? 0.6f : 0f) || toHead.y > 1.6f || toHead.y < -2.6f) { continue; }
                // Within 1 m horizontally the cone widens to at least 120 degrees, so point-blank
                // targets beside the Robe are still hit.
                float cone = flatDist < 1f ? Mathf.Max(half, 120f) : half;
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > cone) { continue; }
                Vector3 low = origin - Vector3.up * 0.8f;
                // A player is spared only when all three lines (head, body, and from low origin to
                // feet) are blocked.
                if (Physics.Linecast(origin, head, mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(origin, body, mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(low, feet, mask, QueryTriggerInteraction.Ignore)) { continue; }
                attackHitActors.Add(actor);
                int damage = Cfg.CoupMortel.B ? 9999 : Mathf.RoundToInt(Cfg.DegatsAttaque.V);
                // Whether the hit downs the player is judged before the damage is applied.
                bool downed = p.playerHealth && p.playerHealth.health - damage <= 0;
                p.playerHealth.HurtOther(damage, Vector3.zero, false, enemyIndex, false);
                ConfirmVictim(head, p.playerName, downed);
                if (p.tumble && Cfg.ForceProjection.V > 0f)
                {
                    p.tumble.TumbleRequest(true, false);
                    p.tumble.TumbleOverrideTime(1.2f);
                    p.tumble.TumbleForce((fwd + Vector3.up * 0.35f) * Cfg.ForceProjection.V);
                }
                Reveal(actor);
                Net.Send(184, new object[] { (byte)4, p.transform.position }, -1, true);
            }
            M.Bots.Hit(origin, fwd, range, half, Cfg.CoupMortel.B ? 9999f : Cfg.DegatsAttaque.V, attackSerial, ConfirmVictim);
            attackHits += Puppets.HostClawSweep(M, origin, fwd, range, half);
            // Valuables and doors use a slightly longer reach, and doors a 15-degree wider cone.
            if (Cfg.ObjetsCassables.B) { HitValuables(origin, fwd, range + 0.4f, half); }
            if (Cfg.PortesActives.B && !attackDoorDone) { HitDoors(origin, fwd, range + 0.6f, half + 15f); }
            if (!attackGenDone && Generators.HostHit(origin, fwd, range, half))
            {
                attackGenDone = true;
                attackHits++;
            }
        }

        /// <summary>Vrai si la cible est derriere (ou dans) le voile de la zone d'extraction.</summary>
        internal static bool BehindVeil(Vector3 origin, Vector3 feet)
        {
            // True when the target's feet or a point 1 m above them lie in the zone. Otherwise the
            // line from origin to 0.8 m above the feet is sampled every 0.2 m, and any sample
            // inside blocks the hit.
            if (!ExtractionZone.Forbids) { return false; }
            if (ExtractionZone.Inside(feet, 0.4f) || ExtractionZone.Inside(feet + Vector3.up * 1f, 0.4f)) { return true; }
            Vector3 from = origin;
            Vector3 to = feet + Vector3.up * 0.8f;
            float dist = Vector3.Distance(from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 0.2f));
            for (int i = 1; i <= steps; i++)
            {
                if (ExtractionZone.Inside(Vector3.Lerp(from, to, (float)i / steps), 0f)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Also passed to Bots.Hit as its callback, so bot hits count as player hits too.
        /// </summary>
        void ConfirmVictim(Vector3 pos, string name, bool downed)
        {
            attackHits++;
            attackPlayerHits++;
            if (M.CreatureActor > 0)
            {
                Net.Send(184, new object[] { (byte)9, pos, name ?? "?", downed }, M.CreatureActor, true);
            }
        }

        /// <summary>
        /// Returns a yaw aimed at the best target within AssistanceVisee degrees of the player's
        /// yaw. The reach includes the lunge: PorteeAttaque 2, run 5, DelaiImpact 0.4 gives 4 m.
        /// </summary>
        float AimAssist(EnemyRobe r, float yaw)
        {
            float cone = Cfg.AssistanceVisee.V;
            if (cone <= 0.1f) { return yaw; }
            Vector3 origin = r.enemy.CenterTransform ? r.enemy.CenterTransform.position : r.transform.position + Vector3.up;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float reach = Cfg.PorteeAttaque.V + Cfg.VitesseCourse.V * Cfg.DelaiImpact.V;
            int mask = LayerMask.GetMask("Default");
            float bestScore = float.MaxValue;
            float bestYaw = yaw;
            void Consider(Vector3 target)
            {
                Vector3 to = target - origin;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                if (flat.magnitude > reach || flat.sqrMagnitude < 0.01f) { return; }
                float angle = Vector3.Angle(fwd, flat);
                if (angle > cone) { return; }
                if (Physics.Linecast(origin, target, mask, QueryTriggerInteraction.Ignore)) { return; }
                // Score is the angle plus 3 per metre. A target at 10 degrees and 2 m scores 16,
                // one at 2 degrees and 3 m scores 11, so the second wins.
                float score = angle + flat.magnitude * 3f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestYaw = Quaternion.LookRotation(flat).eulerAngles.y;
                }
            }
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p && !p.isDisabled && Net.ActorOf(p) != M.CreatureActor)
                {
                    // Crawling players are aimed 0.3 m up instead of 1 m.
                    Consider(p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : 1f));
                }
            }
            foreach (Vector3 t in M.Bots.Targets()) { Consider(t); }
            // With no target in the cone and in line of sight, the player's own yaw is kept.
            return bestYaw;
        }

        /// <summary>
        /// Breaks valuables in the cone. The sphere sits half the range ahead with a radius of 0.75
        /// range, and each object is then checked for distance and angle. Dolls, crosses, doll
        /// parts, banked items (when protected) and items inside the zone are not damaged. Rat
        /// balls and puppets get their own handling.
        /// </summary>
        void HitValuables(Vector3 origin, Vector3 fwd, float range, float half)
        {
            foreach (Collider col in Physics.OverlapSphere(origin + fwd * (range * 0.5f), range * 0.75f, LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject o = col.GetComponentInParent<PhysGrabObject>();
                if (!o || o.dead || !o.isValuable || attackHitObjects.Contains(o)) { continue; }
                Vector3 to = o.centerPoint - origin;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                if (to.magnitude > range) { continue; }
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > half) { continue; }
                // Recorded before the special cases, so even skipped objects are tested once per
                // attack.
                attackHitObjects.Add(o);
                if (Dolls.IsDoll(o)) { continue; }
                if (RatBalls.IsBall(o))
                {
                    if (RatBalls.HostClaw(M, o)) { attackHits++; }
                    continue;
                }
                if (Puppets.HostClaw(M, o, origin, ref attackHits) || Crosses.IsCross(o) || DollParts.IsPart(o)) { continue; }
                if (Cfg.ProtectionExtraction.B && ValuableRespawn.IsBanked(o)) { continue; }
                if (ExtractionZone.Forbids && ExtractionZone.Inside(o.centerPoint, 0f)) { continue; }
                ValuableObject v = o.GetComponent<ValuableObject>();
                PhysGrabObjectImpactDetector impact = o.impactDetector;
                if (!v || !impact) { continue; }
                // Example: original value 1000 and DegatsObjet 0.1 give a 100 loss, kept between 1
                // and the current value.
                float loss = Mathf.Clamp(Mathf.Round(v.dollarValueOriginal * Cfg.DegatsObjet.V), 1f, v.dollarValueCurrent);
                impact.Break(loss, o.centerPoint, impact.breakLevelHeavy, true);
                if (o.rb && !o.rb.isKinematic) { o.rb.AddForce((fwd + Vector3.up * 0.4f) * 4f, ForceMode.VelocityChange); }
                attackHits++;
            }
        }

        /// <summary>
        /// Shows the explorer for DureeRevele seconds and restarts their stillness, so hiding has
        /// to build up again.
        /// </summary>
        void Reveal(int actor)
        {
            revealT[actor] = Cfg.DureeRevele.V;
            stillTime[actor] = 0f;
            if (hidden.Remove(actor)) { hiddenDirty = true; }
        }

        /// <summary>
        /// Per-explorer detection. It smooths speed, counts down reveals, tracks who the creature
        /// sees, sends focus pings or footsteps, and decides who is hidden. Disabled explorers lose
        /// hidden and watched status.
        /// </summary>
        void UpdateExplorers(EnemyRobe r, float dt)
        {
            Vector3 ear = EarPos(r.transform.position);
            bool spawned = r.enemy.EnemyParent.Spawned;
            Vector3 eyes = r.robeAnim && r.robeAnim.visionTransform ? r.robeAnim.visionTransform.position : ear + Vector3.up * 1.8f;
            // Looks along the player's yaw while input is fresh, otherwise along the Robe's
            // facing.
            Vector3 look = Quaternion.Euler(0f, Time.time - inputTime < 0.5f ? inYaw : r.transform.eulerAngles.y, 0f) * Vector3.forward;
            int mask = LayerMask.GetMask("Default");
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p) { continue; }
                int actor = Net.ActorOf(p);
                if (actor <= 0 || actor == M.CreatureActor) { continue; }
                Vector3 pos = p.transform.position;
                float raw = 0f;
                if (lastPos.TryGetValue(actor, out Vector3 last) && dt > 0f)
                {
                    raw = new Vector3(pos.x - last.x, 0f, pos.z - last.z).magnitude / dt;
                }
                lastPos[actor] = pos;
                bool quiet = Telepods.HostQuiet(actor);
                if (quiet) { raw = 0f; }
                // Smoothing factor dt × 8; at 60 fps that is about 0.13 toward the new speed per
                // call. Telepod quiet zeroes the speed outright.
                float spd = speed.TryGetValue(actor, out float prev) && !quiet ? Mathf.Lerp(prev, raw, Mathf.Clamp01(dt * 8f)) : raw;
                speed[actor] = spd;
                if (revealT.TryGetValue(actor, out float rt) && rt > 0f)
                {
                    revealT[actor] = Mathf.Max(0f, rt - dt);
                    if (revealT[actor] <= 0f) { hiddenDirty = true; }
                }
                if (p.isDisabled)
                {
                    if (hidden.Remove(actor)) { hiddenDirty = true; }
                    if (watched.Remove(actor)) { hiddenDirty = true; }
                    continue;
                }
                // Add and Remove return true only when the set changes, so the state is marked
                // dirty only on a change.
                if (spawned && M.CreatureActor > 0 && Cfg.VuEmpecheCachette.B && InSight(eyes, look, p, mask) ? watched.Add(actor) : watched.Remove(actor))
                {
                    hiddenDirty = true;
                }
                // While HearAll, any explorer moving over 0.5 m/s is pinged every 0.6 s at
                // unlimited range, and the AI records the nearest.
                if (HearAll && spd > 0.5f)
                {
                    if (M.CreatureActor < 0) { AiHear(pos, ear); }
                    float t = focusPingT.TryGetValue(actor, out float fp) ? fp - dt : 0f;
                    if (t <= 0f)
                    {
                        t = 0.6f;
                        SendPing(pos, 2, actor, float.MaxValue);
                    }
                    focusPingT[actor] = t;
                }
                else if (!HearAll)
                {
                    // Footsteps come from sprinting only, since WalkSilent is true; a sprint pings
                    // every 0.8 s within EcouteCourse.
                    bool running = p.isSprinting && spd > 0.6f && !TinyQuiet(actor);
                    bool walking = !WalkSilent && spd > 0.6f && !Small.QuietMover(actor, p.isCrouching || p.isCrawling);
                    if (running || walking)
                    {
                        float t = stepT.TryGetValue(actor, out float st) ? st - dt : 0f;
                        if (t <= 0f)
                        {
                            t = running ? 0.8f : 1.2f;
                            SendPing(pos, 1, actor, running ? Cfg.EcouteCourse.V : Cfg.EcoutePas.V);
                        }
                        stepT[actor] = t;
                    }
                }
                if (!Cfg.CachetteActive.B)
                {
                    if (hidden.Remove(actor)) { hiddenDirty = true; }
                }
                else if (spawned && Cfg.DistanceFlair.V > 0.01f && Vector3.Distance(ear, pos) < Cfg.DistanceFlair.V && hidden.Contains(actor))
                {
                    Reveal(actor);
                    hiddenDirty = true;
                }
                else
                {
                    bool quietMover = Small.QuietMover(actor, p.isCrouching || p.isCrawling);
                    bool noisy = HearAll
                        ? spd > 0.5f
                        : spd > 0.6f && ((p.isSprinting && !TinyQuiet(actor)) || !(quietMover || WalkSilent) || RatBalls.IsRiding(actor));
                    bool canHide = !noisy && !watched.Contains(actor) && !(revealT.TryGetValue(actor, out float rv) && rv > 0f);
                    float still = canHide ? (stillTime.TryGetValue(actor, out float sv) ? sv + dt : dt) : 0f;
                    stillTime[actor] = still;
                    // Stillness builds only while quiet, unwatched and not revealed. A player hides after
                    // DelaiEntreeCachette seconds.
                    bool hide = canHide && still >= Cfg.DelaiEntreeCachette.V;
                    if (hide != hidden.Contains(actor))
                    {
                        if (hide) { hidden.Add(actor); }
                        else { hidden.Remove(actor); }
                        hiddenDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sees an explorer within DistanceVision and AngleVue when either the head or a point 0.35
        /// m above the feet has a clear line. Within 0.2 m horizontally the angle test is skipped.
        /// </summary>
        static bool InSight(Vector3 eyes, Vector3 look, PlayerAvatar p, int mask)
        {
            Vector3 head = p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up;
            Vector3 low = p.transform.position + Vector3.up * 0.35f;
            Vector3 to = head - eyes;
            if (to.magnitude > Cfg.DistanceVision.V) { return false; }
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.04f && Vector3.Angle(look, flat) > Cfg.AngleVue.V) { return false; }
            return !Physics.Linecast(eyes, head, mask, QueryTriggerInteraction.Ignore) || !Physics.Linecast(eyes, low, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Game noise at pos. It reveals explorers within RayonBruitRevele and attributes the noise
        /// to the closest explorer within FantomeRayon, or to a bot. A hidden explorer is
        /// considered only if they own the noise. With no culprit and decoys on, a distant thrower
        /// makes it a kind-3 ping.
        /// </summary>
        internal void OnNoise(Vector3 pos, float radius)
        {
            if (!M || !M.Active) { return; }
            int who = 0;
            float bestD = Cfg.FantomeRayon.V;
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (!p || p.isDisabled) { continue; }
                    int actor = Net.ActorOf(p);
                    if (actor <= 0 || actor == M.CreatureActor) { continue; }
                    float d = Vector3.Distance(p.transform.position, pos);
                    if (d > Cfg.FantomeRayon.V && d > Cfg.RayonBruitRevele.V) { continue; }
                    if (hidden.Contains(actor) && !OwnsNoise(p, pos)) { continue; }
                    if (d <= Cfg.RayonBruitRevele.V) { Reveal(actor); }
                    if (d <= bestD)
                    {
                        bestD = d;
                        who = actor;
                    }
                }
            }
            M.Bots.OnNoise(pos);
            // Noises within 2 m of the ear come from the creature itself: bots have been told, but
            // no ping is sent.
            if (M.Monster && Vector3.Distance(EarPos(M.Monster.transform.position), pos) < 2f) { return; }
            int bot = M.Bots.NearestId(pos, bestD);
            if (bot != 0) { who = bot; }
            if (who > 0) { NotifyNoise(who); }
            float range = HearAll ? float.MaxValue : Cfg.EcouteBruit.V;
            if (who == 0 && Cfg.LeurresActifs.B)
            {
                int thrower = FindThrower(pos);
                if (thrower > 0)
                {
                    NotifyNoise(thrower);
                    SendPing(pos, 3, thrower, range);
                    return;
                }
            }
            SendPing(pos, 0, who, range);
        }

        /// <summary>
        /// Tells the player their noise was attributed, at most once per 0.25 s. The creature
        /// itself and non-positive ids are ignored.
        /// </summary>
        void NotifyNoise(int who)
        {
            if (who <= 0 || who == M.CreatureActor) { return; }
            if (noiseSentAt.TryGetValue(who, out float at) && Time.time - at < 0.25f) { return; }
            noiseSentAt[who] = Time.time;
            PlayerAvatar p = Net.AvatarOf(who);
            Plugin.Log.LogInfo("[Son] bruit du jeu attribue a " + (p ? p.playerName : who.ToString()));
            Net.Send(184, new object[] { (byte)17, Vector3.zero, (byte)0 }, who, false);
        }

        /// <summary>
        /// An explorer owns a noise if, within 1.5 m, they are holding an object or were its last
        /// grabber. Doll and puppet objects don't count through last grabber alone.
        /// </summary>
        static bool OwnsNoise(PlayerAvatar p, Vector3 pos)
        {
            foreach (Collider col in Physics.OverlapSphere(pos, 1.5f, LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject o = col.GetComponentInParent<PhysGrabObject>();
                if (!o || o.isPlayer || o.isEnemy) { continue; }
                if (o.lastPlayerGrabbing == p && !Dolls.IsKey(Net.KeyOf(o)) && !Puppets.IsKey(Net.KeyOf(o))) { return true; }
                if (o.playerGrabbing != null)
                {
                    foreach (PhysGrabber g in o.playerGrabbing)
                    {
                        if (g && g.playerAvatar == p) { return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the last grabber of a loose object within 1.2 m if they stand beyond
        /// FantomeRayon but within LeurreDistanceMax of it; otherwise 0.
        /// </summary>
        int FindThrower(Vector3 pos)
        {
            foreach (Collider col in Physics.OverlapSphere(pos, 1.2f, LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject o = col.GetComponentInParent<PhysGrabObject>();
                if (!o || o.grabbed || o.isEnemy || o.isPlayer) { continue; }
                PlayerAvatar thrower = o.lastPlayerGrabbing;
                if (!thrower || thrower.isDisabled) { continue; }
                int actor = Net.ActorOf(thrower);
                if (actor <= 0 || actor == M.CreatureActor) { continue; }
                float d = Vector3.Distance(thrower.transform.position, pos);
                if (d > Cfg.FantomeRayon.V && d <= Cfg.LeurreDistanceMax.V) { return actor; }
            }
            return 0;
        }

        internal void SendPingPublic(Vector3 pos, byte kind, int who, float range) { SendPing(pos, kind, who, range); }

        /// <summary>
        /// Sends a ping of this kind to the creature player and tells the source player they were
        /// heard. The call sites use kind 0 for object and world noises, 1 for footsteps, 2 for
        /// focus pings and 3 for decoys.
        /// </summary>
        void SendPing(Vector3 pos, byte kind, int who, float range)
        {
            // CreatureActor 0 sends nothing. -1, the AI, skips the creature message but still
            // tells the player.
            if (!M || M.CreatureActor == 0) { return; }
            if (Dolls.HostPossessing) { return; }
            // Unlimited ranges aren't multiplied, so float.MaxValue stays finite.
            if (range < float.MaxValue / 2f) { range *= Gore.HearMul; }
            if (M.Monster && Vector3.Distance(EarPos(M.Monster.transform.position), pos) > range) { return; }
            if (M.CreatureActor > 0)
            {
                // Out of budget, the ping is dropped and the player isn't told either.
                if (pingBudget < 1f) { return; }
                pingBudget--;
                Net.Send(185, new object[] { pos, kind, who }, M.CreatureActor, false);
            }
            PlayerAvatar p = who > 0 ? Net.AvatarOf(who) : null;
            if (who > 0 && who != M.CreatureActor && p && !p.isDisabled)
            {
                if (!heardSentAt.TryGetValue(who, out float hs) || Time.time - hs > 0.9f)
                {
                    heardSentAt[who] = Time.time;
                    Net.Send(184, new object[] { (byte)16, pos, kind, HearAll }, who, false);
                }
            }
        }

        /// <summary>
        /// Lamps blind the creature. exposure grows by dt while any explorer or bot lamp reaches
        /// the head and decays at half speed otherwise. At LumiereTempsExposition the Robe is
        /// blinded and all clients are told. Invisibility stops all of this.
        /// </summary>
        void UpdateBlinding(EnemyRobe r, float dt)
        {
            if (!Cfg.LumiereActive.B || invisibleFlag)
            {
                exposure = 0f;
                return;
            }
            Enemy enemy = r.enemy;
            Vector3 head = enemy.Vision && enemy.Vision.VisionTransform ? enemy.Vision.VisionTransform.position : r.transform.position + Vector3.up * 1.6f;
            int mask = LayerMask.GetMask("Default");
            bool lit = false;
            if (blindImmune <= 0f)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (!p || p.isDisabled || Net.ActorOf(p) == M.CreatureActor) { continue; }
                    FlashlightController lamp = p.flashlightController;
                    if (lamp && lamp.LightActive && lamp.spotlight && Lit(lamp.spotlight.transform, head, mask))
                    {
                        lit = true;
                        break;
                    }
                }
                if (!lit)
                {
                    foreach (Light l in M.Bots.Lamps())
                    {
                        if (Lit(l.transform, head, mask))
                        {
                            lit = true;
                            break;
                        }
                    }
                }
            }
            // Example: threshold 1.5 s, lit 1 s then dark 1 s leaves 0.5 s, so one more second of
            // light is needed.
            exposure = lit ? exposure + dt : Mathf.Max(0f, exposure - dt * 0.5f);
            if (exposure >= Cfg.LumiereTempsExposition.V)
            {
                exposure = 0f;
                blind = Cfg.LumiereDureeAveuglement.V;
                // Immunity starts with the blindness, so it covers the blind time plus
                // LumiereImmunite.
                blindImmune = Cfg.LumiereDureeAveuglement.V + Cfg.LumiereImmunite.V;
                Net.Send(184, new object[] { (byte)3, head }, -1, true);
            }
        }

        /// <summary>
        /// A lamp hits when the head is within LumiereDistance, within LumiereAngle of its forward
        /// direction, and not blocked.
        /// </summary>
        static bool Lit(Transform lamp, Vector3 head, int mask)
        {
            Vector3 to = head - lamp.position;
            if (to.magnitude > Cfg.LumiereDistance.V || Vector3.Angle(lamp.forward, to) > Cfg.LumiereAngle.V) { return false; }
            return !Physics.Linecast(lamp.position, head, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Freezes closed, unheld, intact doors within RayonVerrouPorte of the Robe by making them
        /// kinematic, and releases those that no longer qualify. The hinge list is refreshed every
        /// 5 s and destroyed hinges are dropped from locked.
        /// </summary>
        void UpdateDoors(EnemyRobe r, float dt)
        {
            if (!Cfg.PortesActives.B)
            {
                UnlockAllDoors();
                return;
            }
            hingeScanTimer -= dt;
            if (hingeScanTimer <= 0f)
            {
                hingeScanTimer = 5f;
                hinges = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).ToList();
            }
            Vector3 robePos = r.transform.position;
            float radius = Cfg.RayonVerrouPorte.V;
            foreach (PhysGrabHinge h in hinges)
            {
                if (!h || !h.physGrabObject || !h.physGrabObject.rb) { continue; }
                Rigidbody rb = h.physGrabObject.rb;
                bool lockIt = !h.broken && !h.dead && h.closed && h.physGrabObject.playerGrabbing.Count == 0 && Vector3.Distance(h.transform.position, robePos) < radius;
                if (lockIt)
                {
                    locked.Add(h);
                    rb.isKinematic = true;
                }
                else if (locked.Remove(h))
                {
                    rb.isKinematic = false;
                }
            }
            locked.RemoveWhere(h => !h);
        }

        /// <summary>
        /// Picks the door colliders that really block. Triggers and concave mesh colliders are
        /// dropped, and so are colliders whose bounds touch no visible renderer (bounds grown by 8
        /// cm). If the door has no renderer, all remaining colliders are kept. The result is cached
        /// per hinge.
        /// </summary>
        Collider[] CollidersOf(PhysGrabHinge h)
        {
            if (doorColliders.TryGetValue(h, out Collider[] cached) && cached != null) { return cached; }
            var visible = new List<Bounds>();
            foreach (Renderer rend in h.GetComponentsInChildren<Renderer>(true))
            {
                if (!rend || !rend.enabled || rend is ParticleSystemRenderer) { continue; }
                Bounds b = rend.bounds;
                b.Expand(0.08f);
                visible.Add(b);
            }
            var result = new List<Collider>();
            foreach (Collider col in h.GetComponentsInChildren<Collider>(true))
            {
                if (!col || col.isTrigger) { continue; }
                if (col is MeshCollider mc && !mc.convex) { continue; }
                if (visible.Count > 0)
                {
                    Bounds cb = col.bounds;
                    bool touches = false;
                    foreach (Bounds vb in visible)
                    {
                        if (vb.Intersects(cb)) { touches = true; break; }
                    }
                    if (!touches)
                    {
                        Plugin.Log.LogInfo(string.Format("Creature : [Porte] collision invisible ignoree ({0}/{1}, {2:0.00})", h.name, col.name, cb.size));
                        continue;
                    }
                }
                result.Add(col);
            }
            Collider[] arr = result.ToArray();
            doorColliders[h] = arr;
            return arr;
        }

        /// <summary>
        /// Deepest horizontal overlap of the body, probed at three heights, with any collider of
        /// the doors in nearDoors. A probe inside a collider gets the full radius. Example: a gap
        /// of 0.1 m gives 0.38 - 0.1 = 0.28.
        /// </summary>
        float DoorPenetration(Vector3 basePos, out PhysGrabHinge worst, out Vector3 contact)
        {
            float max = 0f;
            worst = null;
            contact = basePos;
            foreach (PhysGrabHinge h in nearDoors)
            {
                if (!h || h.broken || h.dead) { continue; }
                foreach (Collider col in CollidersOf(h))
                {
                    if (!col || !col.enabled || !col.gameObject.activeInHierarchy) { continue; }
                    foreach (float height in BodyHeights)
                    {
                        Vector3 probe = basePos + Vector3.up * height;
                        Vector3 closest = col.ClosestPoint(probe);
                        Vector3 gap = closest - probe;
                        gap.y = 0f;
                        float pen = BodyRadius - gap.magnitude;
                        if (closest == probe) { pen = BodyRadius; }
                        if (pen > max)
                        {
                            max = pen;
                            worst = h;
                            contact = closest;
                        }
                    }
                }
            }
            return max;
        }

        /// <summary>
        /// Limits a movement step against nearby doors and returns the step, one of its axis parts,
        /// or zero.
        /// </summary>
        Vector3 DoorClamp(Vector3 from, Vector3 step, Vector3 dir)
        {
            nearDoors.Clear();
            foreach (PhysGrabHinge h in hinges)
            {
                if (h && !h.broken && !h.dead && (h.transform.position - from).sqrMagnitude < 25f) { nearDoors.Add(h); }
            }
            // No door within 5 m (squared 25) leaves the step unchanged.
            if (nearDoors.Count == 0) { return step; }
            float pen0 = DoorPenetration(from, out _, out _);
            // Un pas est libre s'il ne penetre pas une porte, ou s'il en sort
            bool Free(Vector3 s, out PhysGrabHinge blocker, out Vector3 at)
            {
                float pen = DoorPenetration(from + s, out blocker, out at);
                // Free also accepts a step that reduces the current overlap, so a Robe already
                // inside a door can work its way out.
                return pen <= 0.001f || pen < pen0 - 0.001f;
            }
            if (Free(step, out PhysGrabHinge door, out Vector3 contact))
            {
                ajarBlockT = 0f;
                return step;
            }
            if (door && !door.closed && door.physGrabObject && door.physGrabObject.rb && !door.physGrabObject.rb.isKinematic)
            {
                // A door that is open and movable is pushed along the movement at the contact
                // point.
                door.physGrabObject.rb.AddForceAtPosition(dir.normalized * 6f, contact, ForceMode.Acceleration);
            }
            if (door && !door.closed)
            {
                // After 0.3 s against an open door, the step is allowed through.
                ajarBlockT += Time.deltaTime;
                if (ajarBlockT > 0.3f)
                {
                    if (Time.time - ajarLogAt > 10f)
                    {
                        ajarLogAt = Time.time;
                        Plugin.Log.LogInfo("Creature : [Porte] Robe bloquee par une porte ouverte (" + door.name + ") : elle passe");
                    }
                    return step;
                }
            }
            else
            {
                ajarBlockT = 0f;
            }
            // Slides along X, then Z, before stopping.
            Vector3 stepX = new Vector3(step.x, 0f, 0f);
            if (stepX.sqrMagnitude > 1e-06f && Free(stepX, out _, out _)) { return stepX; }
            Vector3 stepZ = new Vector3(0f, 0f, step.z);
            if (stepZ.sqrMagnitude > 1e-06f && Free(stepZ, out _, out _)) { return stepZ; }
            return Vector3.zero;
        }

        /// <summary>
        /// Same door limit for bot steps, without the open-door pass-through. If no door list
        /// exists it rescans at most every 5 s. It shares nearDoors with DoorClamp, so the two must
        /// not interleave.
        /// </summary>
        internal Vector3 BotDoorStep(Vector3 from, Vector3 step)
        {
            if (!Cfg.PortesSolides.B || step.sqrMagnitude < 1e-08f) { return step; }
            if (hinges.Count == 0 && Time.time > botHingeScanAt)
            {
                botHingeScanAt = Time.time + 5f;
                hinges = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).ToList();
            }
            nearDoors.Clear();
            foreach (PhysGrabHinge h in hinges)
            {
                if (h && !h.broken && !h.dead && (h.transform.position - from).sqrMagnitude < 25f) { nearDoors.Add(h); }
            }
            if (nearDoors.Count == 0) { return step; }
            float pen0 = DoorPenetration(from, out _, out _);
            bool Free(Vector3 s, out PhysGrabHinge blocker, out Vector3 at)
            {
                float pen = DoorPenetration(from + s, out blocker, out at);
                return pen <= 0.001f || pen < pen0 - 0.001f;
            }
            if (Free(step, out PhysGrabHinge door, out Vector3 contact)) { return step; }
            if (door && door.physGrabObject && door.physGrabObject.rb && !door.physGrabObject.rb.isKinematic)
            {
                Rigidbody rb = door.physGrabObject.rb;
                rb.AddForceAtPosition(new Vector3(step.x, 0f, step.z).normalized * 5f, contact, ForceMode.Acceleration);
            }
            Vector3 stepX = new Vector3(step.x, 0f, 0f);
            if (stepX.sqrMagnitude > 1e-08f && Free(stepX, out _, out _)) { return stepX; }
            Vector3 stepZ = new Vector3(0f, 0f, step.z);
            if (stepZ.sqrMagnitude > 1e-08f && Free(stepZ, out _, out _)) { return stepZ; }
            return Vector3.zero;
        }

        /// <summary>
        /// Makes all locked doors movable again and empties the set.
        /// </summary>
        void UnlockAllDoors()
        {
            if (locked.Count == 0) { return; }
            foreach (PhysGrabHinge h in locked)
            {
                if (h && h.physGrabObject && h.physGrabObject.rb) { h.physGrabObject.rb.isKinematic = false; }
            }
            locked.Clear();
        }

        /// <summary>
        /// Damages the first door in the cone, once per attack. Each hit alerts the director at the
        /// door. At CoupsPourCasser hits the door breaks: its joint is destroyed and it is flung
        /// forward. Message 2 is sent for a break and 1 for a plain hit.
        /// </summary>
        void HitDoors(Vector3 origin, Vector3 fwd, float range, float half)
        {
            foreach (PhysGrabHinge h in hinges)
            {
                if (!h || h.broken || h.dead || !h.physGrabObject || !h.physGrabObject.rb) { continue; }
                Rigidbody rb = h.physGrabObject.rb;
                Vector3 center = rb.worldCenterOfMass;
                Vector3 to = center - origin;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                if (to.magnitude > range) { continue; }
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > half) { continue; }
                attackDoorDone = true;
                attackHits++;
                int hits = (doorHits.TryGetValue(h, out int prev) ? prev : 0) + 1;
                doorHits[h] = hits;
                EnemyDirector.instance?.SetInvestigate(center, 18f, false);
                if (hits >= Mathf.RoundToInt(Cfg.CoupsPourCasser.V))
                {
                    locked.Remove(h);
                    h.HingeBreakImpulse();
                    Joint joint = h.GetComponent<Joint>();
                    if (joint) { Object.Destroy(joint); }
                    rb.isKinematic = false;
                    rb.AddForce(fwd * 8f, ForceMode.VelocityChange);
                    Net.Send(184, new object[] { (byte)2, center }, -1, true);
                    return;
                }
                Net.Send(184, new object[] { (byte)1, center }, -1, true);
                return;
            }
        }

        /// <summary>
        /// Despawns every other spawned enemy and delays it until 2 to 10 s after the Robe's start
        /// delay. Existing longer timers are kept. The list of names is announced once.
        /// </summary>
        void DelayCompanions(EnemyParent robe)
        {
            EnemyDirector dir = EnemyDirector.instance;
            if (!dir || dir.enemiesSpawned == null) { return; }
            companionsDelayed = true;
            var names = new List<string>();
            foreach (EnemyParent e in dir.enemiesSpawned)
            {
                if (!e || e == robe) { continue; }
                if (e.Spawned) { e.Despawn(); }
                e.DespawnedTimer = Mathf.Max(e.DespawnedTimer, Cfg.DelaiDepart.V + Random.Range(2f, 10f));
                // Falls back to the object name stripped of "(Clone)" and "Enemy - " when no enemy
                // name is set.
                names.Add(string.IsNullOrEmpty(e.enemyName) ? e.name.Replace("(Clone)", "").Replace("Enemy - ", "").Trim() : e.enemyName);
            }
            if (names.Count == 0) { return; }
            string list = string.Join(", ", names.Distinct());
            string msg = names.Count == 1
                ? "RENFORT : la creature n'est pas seule... (" + list + ")"
                : string.Format("RENFORTS : {0} monstres accompagnent la creature ({1})", names.Count, list);
            Net.Send(183, new object[] { msg, 9f }, -1, true);
            Plugin.Log.LogInfo("Creature : " + msg);
        }

        /// <summary>
        /// Every 0.5 s, counts newly banked valuables toward the goal. Each item counts once, by
        /// instance id. Mode-specific objects and unburnable dolls are skipped. The message shows
        /// the last item found in this scan and the new total; reaching the goal ends the round.
        /// </summary>
        void UpdateObjective(float dt)
        {
            if (!Cfg.ObjectifActif.B) { return; }
            if (ExplorersWon) { return; }
            if (CreatureWon) { return; }
            objectiveTimer -= dt;
            if (objectiveTimer > 0f) { return; }
            objectiveTimer = 0.5f;
            int goal = GoalPoints;
            int before = Delivered;
            string label = null;
            int gained = 0;
            foreach (ValuableObject v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (!v) { continue; }
                int id = v.GetInstanceID();
                if (delivered.ContainsKey(id)) { continue; }
                PhysGrabObject o = v.GetComponent<PhysGrabObject>();
                if (!o || o.dead || !ValuableRespawn.IsBanked(o)) { continue; }
                string name = v.gameObject.name;
                // These objects never count toward the objective.
                if (name == "CreatureBoule" || name == "CreatureVeilleur" || name == "CreatureCrucifix" || name == "CreatureMembre") { continue; }
                if (Dolls.Enabled && Orbs.IsOrb(name) && !Dolls.Burnable(o)) { continue; }
                bool doll = Dolls.Enabled && Orbs.IsOrb(name);
                int pts = doll ? Dolls.PointsOf(o) : Orbs.PointsOf(name);
                delivered[id] = pts;
                deliveredPts += pts;
                int size = Orbs.SizeOf(name);
                label = doll ? Dolls.StateLabel(o) : size >= 0 ? Orbs.Label(size) : "Objet";
                gained = pts;
            }
            if (Delivered == before) { return; }
            hiddenDirty = true;
            if (Delivered < goal)
            {
                int left = goal - Delivered;
                Net.Send(183, new object[] { string.Format("{0} rapportee : +{1}   |   {2} / {3}   (encore {4})", label, gained, Delivered, goal, left), 4f }, -1, true);
                return;
            }
            ExplorersWin();
        }

        /// <summary>
        /// Explorer victory, applied once. It scores, may add a reinforcement for the next round,
        /// and schedules the round end after DelaiFinVictoire.
        /// </summary>
        void ExplorersWin()
        {
            if (ExplorersWon || CreatureWon) { return; }
            ExplorersWon = true;
            ScoreExplorers++;
            int max = Mathf.RoundToInt(Cfg.RenfortsMax.V);
            bool more = Cfg.RenfortsActifs.B && Renforts < max;
            if (more) { Renforts++; }
            endRoundAt = Time.time + Cfg.DelaiFinVictoire.V;
            Net.Send(183, new object[] { string.Format("LES EXPLORATEURS ONT GAGNE   |   Creature {0} - {1} Explorateurs", ScoreCreature, ScoreExplorers), 9f, true }, -1, true);
            if (more)
            {
                Net.Send(183, new object[] { string.Format("Manche suivante : {0} mini-monstre(s) roderont avec la creature... (gare a vos lampes)", Renforts), 9f, true }, -1, true);
            }
            Net.Send(184, new object[] { (byte)11, Vector3.zero }, -1, true);
            Plugin.Log.LogInfo(string.Format("[Bilan] Victoire EXPLORATEURS par l'objectif ({0}), renforts = {1}", CreatureManager.CurrentLevelId(), Renforts));
        }

        /// <summary>
        /// Fills the lists with each self-repairing player's name, progress as a 0 to 1 fraction of
        /// ReanimDuree (divisor at least 1) and body position.
        /// </summary>
        internal void VeilRebuilds(List<string> names, List<float> prog, List<Vector3> pos)
        {
            if (selfRepair.Count == 0 || !GameDirector.instance) { return; }
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p) { continue; }
                int actor = Net.ActorOf(p);
                if (selfRepair.Contains(actor) && bodyPos.TryGetValue(actor, out Vector3 at))
                {
                    names.Add(p.playerName);
                    prog.Add(Mathf.Clamp01((reviveProg.TryGetValue(actor, out float pr) ? pr : 0f) / Mathf.Max(1f, Cfg.ReanimDuree.V)));
                    pos.Add(at);
                }
            }
        }

        /// <summary>
        /// True when the actor's own free-standing Veilleur puppet is within ReanimRayon + 0.8 m
        /// horizontally and 2.5 m vertically of the body.
        /// </summary>
        static bool OwnPuppetAtBody(int actor, Vector3 body)
        {
            if (!Puppets.Enabled || Cfg.VeilleurSoigneCorps == null || !Cfg.VeilleurSoigneCorps.B) { return false; }
            Puppets.P puppet = Puppets.OwnedBy(actor);
            if (puppet == null || !puppet.Pgo || puppet.Held) { return false; }
            Vector3 to = Puppets.Center(puppet) - body;
            float dy = Mathf.Abs(to.y);
            to.y = 0f;
            return to.magnitude <= Cfg.ReanimRayon.V + 0.8f && dy < 2.5f;
        }

        /// <summary>
        /// Revives downed explorers whose death head is active. A nearby ally adds 1 second of
        /// progress per second and the owner's puppet adds the self rate. Without either, progress
        /// decays at 0.5 per second. At ReanimDuree the player is revived. Fake bodies work the
        /// same without puppets, and bodies that are no longer down are forgotten.
        /// </summary>
        void UpdateRevives(float dt)
        {
            if (!GameDirector.instance) { return; }
            if (!Cfg.ReanimActive.B)
            {
                if (bodyPos.Count > 0)
                {
                    bodyPos.Clear();
                    reviveProg.Clear();
                    selfRepair.Clear();
                    selfPart.Clear();
                    selfSlot = -1;
                    hiddenDirty = true;
                }
                return;
            }
            var down = new HashSet<int>();
            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            foreach (PlayerAvatar p in players)
            {
                if (!p) { continue; }
                int actor = Net.ActorOf(p);
                if (actor <= 0 || actor == M.CreatureActor || !p.isDisabled) { continue; }
                // A player revived less than 3 s ago is ignored while the revive settles.
                if (revivedAt.TryGetValue(actor, out float ra) && Time.time - ra < 3f) { continue; }
                PlayerDeathHead deathHead = p.playerDeathHead;
                if (!deathHead || !deathHead.gameObject.activeInHierarchy) { continue; }
                Vector3 at = deathHead.transform.position;
                down.Add(actor);
                if (!bodyPos.ContainsKey(actor))
                {
                    hiddenDirty = true;
                    Net.Send(183, new object[] { string.Format("{0} est en pieces ! Restez {1} s pres de son corps (vert) pour le reconstruire", p.playerName, Mathf.RoundToInt(Cfg.ReanimDuree.V)), 6f }, -1, true);
                }
                bodyPos[actor] = at;
                string helper = null;
                foreach (PlayerAvatar o in players)
                {
                    if (!o || o == p || o.isDisabled) { continue; }
                    int other = Net.ActorOf(o);
                    if (other > 0 && other != M.CreatureActor && Vector3.Distance(o.transform.position, at) <= Cfg.ReanimRayon.V + 0.4f)
                    {
                        helper = o.playerName;
                        break;
                    }
                }
                float prog = reviveProg.TryGetValue(actor, out float pr) ? pr : 0f;
                bool puppetHere = OwnPuppetAtBody(actor, at);
                // One actor at a time may self-repair; others with a puppet on their body get a
                // waiting message at most every 15 s.
                bool self = puppetHere && (selfSlot < 0 || selfSlot == actor);
                if (self)
                {
                    selfSlot = actor;
                }
                else if (puppetHere)
                {
                    if (!selfWaitMsgAt.TryGetValue(actor, out float wm) || Time.time - wm > 15f)
                    {
                        selfWaitMsgAt[actor] = Time.time;
                        Net.Send(183, new object[] { "Un autre Veilleur reconstruit deja son corps : attends ton tour", 4f }, actor, true);
                    }
                }
                if (!self && selfSlot == actor) { selfSlot = -1; }
                // Example: ReanimDuree 10 and VeilleurSoinDuree 20 give a self rate of 0.5. With
                // an ally as well, progress is 1.5 per second, about 6.7 s in total.
                float selfRate = self ? Cfg.ReanimDuree.V / Mathf.Max(1f, Cfg.VeilleurSoinDuree.V) : 0f;
                if (self)
                {
                    if (selfRepair.Add(actor)) { hiddenDirty = true; }
                    Puppets.MarkWorkingOwner(actor);
                    if (!selfAlertAt.TryGetValue(actor, out float sa) || Time.time - sa > 20f)
                    {
                        if (M.CreatureActor > 0)
                        {
                            Net.Send(183, new object[] { "Un Veilleur reconstruit le corps de " + p.playerName + " ! (en orange)  -  Va l'en empecher", 6f }, M.CreatureActor, true);
                        }
                        Plugin.Log.LogInfo("Creature : [Veilleur] " + p.playerName + " reconstruit son propre corps");
                    }
                    selfAlertAt[actor] = Time.time;
                    selfPart[actor] = (selfPart.TryGetValue(actor, out float sp) ? sp : 0f) + dt * selfRate;
                }
                else
                {
                    if (selfRepair.Remove(actor)) { hiddenDirty = true; }
                    // If the puppet is gone, the progress it added is taken back.
                    if (selfPart.TryGetValue(actor, out float part) && part > 0f && Puppets.OwnedBy(actor) == null)
                    {
                        prog = Mathf.Max(0f, prog - part);
                        selfPart.Remove(actor);
                        Plugin.Log.LogInfo("Creature : [Veilleur] " + p.playerName + " : Veilleur perdu, sa part de reconstruction est perdue");
                    }
                }
                float rate = (helper != null ? 1f : 0f) + selfRate;
                prog = rate > 0f ? prog + dt * rate : Mathf.Max(0f, prog - dt * 0.5f);
                if (prog >= Cfg.ReanimDuree.V)
                {
                    if (helper == null && self) { helper = "son Veilleur"; }
                    if (selfSlot == actor) { selfSlot = -1; }
                    selfRepair.Remove(actor);
                    selfPart.Remove(actor);
                    reviveProg.Remove(actor);
                    bodyPos.Remove(actor);
                    down.Remove(actor);
                    revivedAt[actor] = Time.time;
                    hiddenDirty = true;
                    // A failed revive is logged. The body has already been cleared, so it is
                    // picked up again on the next call if the player is still down.
                    try { p.Revive(false); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("Creature : ranimation impossible (" + ex.Message + ")"); }
                    Net.Send(183, new object[] { p.playerName + " a ete ranime par " + (helper ?? "un allie") + " !", 5f }, -1, true);
                    Plugin.Log.LogInfo("Creature : " + p.playerName + " ranime par " + helper);
                }
                else
                {
                    reviveProg[actor] = prog;
                }
            }
            foreach (int id in fakeBodies.Keys.ToList())
            {
                Vector3 at = fakeBodies[id];
                down.Add(id);
                if (!bodyPos.ContainsKey(id)) { hiddenDirty = true; }
                bodyPos[id] = at;
                string helper = null;
                foreach (PlayerAvatar o in players)
                {
                    if (!o || o.isDisabled) { continue; }
                    int other = Net.ActorOf(o);
                    if (other > 0 && other != M.CreatureActor && Vector3.Distance(o.transform.position, at) <= Cfg.ReanimRayon.V + 0.4f)
                    {
                        helper = o.playerName;
                        break;
                    }
                }
                float prog = reviveProg.TryGetValue(id, out float pr) ? pr : 0f;
                prog = helper != null ? prog + dt : Mathf.Max(0f, prog - dt * 0.5f);
                if (prog >= Cfg.ReanimDuree.V)
                {
                    fakeBodies.Remove(id);
                    reviveProg.Remove(id);
                    bodyPos.Remove(id);
                    down.Remove(id);
                    hiddenDirty = true;
                    Net.Send(183, new object[] { "[Test] L'allie fictif a ete ranime par " + helper + " !", 5f }, -1, true);
                }
                else
                {
                    reviveProg[id] = prog;
                }
            }
            // Bodies not seen down on this call are removed with their progress.
            foreach (int id in bodyPos.Keys.ToList())
            {
                if (down.Contains(id)) { continue; }
                bodyPos.Remove(id);
                reviveProg.Remove(id);
                selfRepair.Remove(id);
                selfPart.Remove(id);
                hiddenDirty = true;
            }
            if (selfSlot >= 0 && !down.Contains(selfSlot)) { selfSlot = -1; }
        }

        internal float LastStandLeft { get { return lastStandLeft; } }
        /// <summary>
        /// At least 10 s. Example: DernierDuree 60 and map factor 1.4 give Lerp(1, 1.4, 0.5) = 1.2,
        /// so 72 s.
        /// </summary>
        internal static float LastStandDuration { get { return Mathf.Max(10f, Cfg.DernierDuree.V * Mathf.Lerp(1f, MapBalance.Factor, 0.5f)); } }

        /// <summary>
        /// Last-stand timer. It runs when at least two explorers (or bots) exist and exactly one is
        /// standing. It restarts if the survivor changes. It pauses while a Veilleur is inhabited
        /// (2) or while the creature camps near a body (1). At zero the creature wins.
        /// </summary>
        void UpdateLastStand(float dt)
        {
            int total = 0;
            int alive = 0;
            int last = -1;
            bool bots = false;
            if (Cfg.DernierActif.B && !CreatureWon && !ExplorersWon && GameDirector.instance)
            {
                if (M.Bots.Enabled(M) && M.Bots.Total > 0)
                {
                    bots = true;
                    if (!M.Bots.Ended)
                    {
                        total = M.Bots.Total;
                        alive = M.Bots.Alive;
                        // With bots, the survivor is the first id from Bots.Ids.
                        if (alive == 1) { last = M.Bots.Ids().FirstOrDefault(); }
                    }
                }
                else
                {
                    foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    {
                        if (!p) { continue; }
                        int actor = Net.ActorOf(p);
                        if (actor <= 0 || actor == M.CreatureActor) { continue; }
                        total++;
                        if (!p.isDisabled)
                        {
                            alive++;
                            last = actor;
                        }
                    }
                    // Fake bodies count toward the total, so a single real explorer can trigger
                    // the timer in tests.
                    total += fakeBodies.Count;
                }
                if (DebugForceLastStand && alive == 1) { total = Mathf.Max(total, 2); }
            }
            // Any other count stops a running timer; it is announced only when two or more are
            // standing again.
            if (!(total >= 2 && alive == 1))
            {
                if (lastStandLeft >= 0f)
                {
                    lastStandLeft = -1f;
                    lastStandActor = -1;
                    lastStandPaused = 0;
                    hiddenDirty = true;
                    if (alive >= 2 && !CreatureWon && !ExplorersWon)
                    {
                        Net.Send(183, new object[] { "Un allie est de retour : le chrono s'arrete !", 5f }, -1, true);
                    }
                    Plugin.Log.LogInfo(string.Format("Creature : [Dernier] chrono arrete ({0} debout)", alive));
                }
                return;
            }
            // The first second of a new or changed last stand only sets the timer.
            if (lastStandLeft < 0f || last != lastStandActor)
            {
                lastStandLeft = LastStandDuration;
                lastStandActor = last;
                hiddenDirty = true;
                Plugin.Log.LogInfo(string.Format("Creature : [Dernier] {0}{1} est le dernier debout -> chrono {2:0} s", bots ? "bot " : "joueur ", last, lastStandLeft));
                return;
            }
            bool recentKill = Time.time - Puppets.LastInhabitedKillAt < Cfg.VeilleurDelaiReprise.V;
            int paused;
            // A recent kill of an inhabited puppet lifts the Veilleur block for
            // VeilleurDelaiReprise seconds.
            if (Cfg.DernierVeilleur.B && Puppets.Enabled && !recentKill && Puppets.List.Exists(pp => pp.Owner != 0 && pp.Pgo)) { paused = 2; }
            else if (Cfg.DernierAntiCamp.B && CreatureNearBody(Cfg.DernierCampRayon.V)) { paused = 1; }
            else { paused = 0; }
            if (paused != lastStandPaused)
            {
                lastStandPaused = paused;
                hiddenDirty = true;
                Plugin.Log.LogInfo("Creature : [Dernier] chrono " + (paused == 2 ? "bloque (un Veilleur est habite)" : paused == 1 ? "suspendu (la creature garde un corps)" : "repart"));
            }
            if (paused != 0) { return; }
            lastStandLeft = Mathf.Max(0f, lastStandLeft - dt);
            if (lastStandLeft > 0f) { return; }
            Plugin.Log.LogInfo("Creature : [Dernier] temps ecoule");
            if (bots)
            {
                M.Bots.ForceCreatureWin("TEMPS ECOULE");
            }
            else
            {
                Net.Send(183, new object[] { "TEMPS ECOULE : le dernier chasseur n'a pas pu s'en sortir", 6f }, -1, true);
                CreatureWin(false);
            }
            hiddenDirty = true;
        }

        /// <summary>
        /// True if the spawned Robe's agent is within radius horizontally and under 3 m vertically
        /// of any body.
        /// </summary>
        bool CreatureNearBody(float radius)
        {
            EnemyRobe robe = M ? M.Monster : null;
            if (!robe || !robe.enemy || !robe.enemy.EnemyParent || !robe.enemy.EnemyParent.Spawned || bodyPos.Count == 0) { return false; }
            Vector3 pos = robe.enemy.NavMeshAgent ? robe.enemy.NavMeshAgent.transform.position : robe.enemy.transform.position;
            foreach (Vector3 body in bodyPos.Values)
            {
                Vector3 to = body - pos;
                float dy = Mathf.Abs(to.y);
                to.y = 0f;
                if (dy < 3f && to.sqrMagnitude <= radius * radius) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Debug: shortens an active last stand to at most sec seconds.
        /// </summary>
        internal void DebugLastStandSeconds(float sec)
        {
            if (lastStandLeft > 0f)
            {
                lastStandLeft = Mathf.Min(lastStandLeft, sec);
                hiddenDirty = true;
            }
        }

        /// <summary>
        /// Multiplayer with a player creature only: every 0.5 s, the creature wins when all other
        /// players are disabled and there is at least one.
        /// </summary>
        void CheckWin()
        {
            if (!Net.Multi || CreatureWon || ExplorersWon || M.CreatureActor <= 0) { return; }
            winTimer -= Time.deltaTime;
            if (winTimer > 0f) { return; }
            winTimer = 0.5f;
            int explorers = 0;
            int downed = 0;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || Net.ActorOf(p) == M.CreatureActor) { continue; }
                explorers++;
                if (p.isDisabled) { downed++; }
            }
            if (explorers == 0 || downed < explorers) { return; }
            CreatureWin(false);
        }

        /// <summary>
        /// Creature victory, applied once. It scores, may remove a reinforcement and schedules the
        /// round end. simulated only marks the log line.
        /// </summary>
        void CreatureWin(bool simulated)
        {
            if (CreatureWon || ExplorersWon) { return; }
            CreatureWon = true;
            ScoreCreature++;
            if (Cfg.RenfortPerdu.B && Renforts > 0) { Renforts--; }
            Net.Send(184, new object[] { (byte)24, Vector3.zero }, -1, true);
            Net.Send(183, new object[] { string.Format("LA CREATURE A GAGNE   |   Creature {0} - {1} Explorateurs", ScoreCreature, ScoreExplorers), 8f }, -1, true);
            Plugin.Log.LogInfo("[Bilan] Victoire CREATURE (" + CreatureManager.CurrentLevelId() + ")" + (simulated ? " [test]" : ""));
            endRoundAt = Time.time + Cfg.DelaiFinVictoire.V;
        }

        /// <summary>
        /// At endRoundAt, requests the waiting room and changes level. A creature win first lowers
        /// the run's completed-level count by one.
        /// </summary>
        void EndRoundTick()
        {
            if (endRoundAt <= 0f || Time.time < endRoundAt) { return; }
            endRoundAt = -1f;
            if (CreatureWon && RunManager.instance && RunManager.instance.levelsCompleted > 0) { RunManager.instance.levelsCompleted--; }
            Lobby.WaitingRoomRequested = true;
            try { RunManager.instance.ChangeLevel(true, true, RunManager.ChangeLevelType.Normal); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Creature : passage a la salle d'attente impossible (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Fake body ids start at FakeIdBase and go down.
        /// </summary>
        internal static bool IsFake(int actor) { return actor <= FakeIdBase; }

        /// <summary>
        /// Debug: starts a new level once debugNextLevelAt has passed.
        /// </summary>
        internal void DebugUpdate()
        {
            if (debugNextLevelAt > 0f && Time.time >= debugNextLevelAt)
            {
                debugNextLevelAt = -1f;
                QuickStart.NewLevel();
            }
        }

        internal void DebugExplorersWin() { ExplorersWin(); }

        /// <summary>
        /// Ritual win; ExplorersWin itself also ignores repeats.
        /// </summary>
        internal void WinByRitual() { if (!ExplorersWon) { ExplorersWin(); } }

        internal void DebugCreatureWin() { CreatureWin(true); }

        /// <summary>
        /// Debug: adds one point per step until n or the goal is reached. Negative keys -100000 -
        /// count keep each entry unique. Reaching the goal ends the round.
        /// </summary>
        internal void DebugDeliver(int n)
        {
            int goal = GoalPoints;
            for (int i = 0; i < n && Delivered < goal; i++)
            {
                delivered[-100000 - delivered.Count] = 1;
                deliveredPts++;
            }
            hiddenDirty = true;
            if (Delivered >= goal)
            {
                ExplorersWin();
                return;
            }
            Net.Send(183, new object[] { string.Format("[Test] Orbes rapportees : {0} / {1}", Delivered, goal), 3f }, -1, true);
        }

        /// <summary>
        /// Debug: places a fake downed ally with ids -9000, -9001 and so on. UpdateRevives and
        /// UpdateLastStand treat it like a real body.
        /// </summary>
        internal void DebugFakeBody(Vector3 pos)
        {
            int id = FakeIdBase - fakeSerial++;
            fakeBodies[id] = pos;
            Net.Send(183, new object[] { string.Format("[Test] Un allie (fictif) est a terre ! Restez {0} s pres de son corps", Mathf.RoundToInt(Cfg.ReanimDuree.V)), 5f }, -1, true);
        }

        /// <summary>
        /// Debug: the local player dies directly; others take 9999 damage.
        /// </summary>
        internal void DebugKill(PlayerAvatar p)
        {
            if (!p || p.isDisabled) { return; }
            if (p == PlayerAvatar.instance)
            {
                p.PlayerDeath(-1);
                return;
            }
            if (p.playerHealth) { p.playerHealth.HurtOther(9999, Vector3.zero, false, -1, false); }
        }

        /// <summary>
        /// Debug: makes the next UpdateScream scream at once, if screams are on.
        /// </summary>
        internal void DebugScream() { if (Cfg.CriActif.B) { nextScreamAt = Time.time; } }

        internal void DebugAiFocus() { aiFocusAt = Time.time; }

        /// <summary>
        /// Debug: clears attack and focus cooldowns, exhaustion and blindness and refills stamina.
        /// </summary>
        internal void DebugResetCooldowns()
        {
            attackCd = 0f;
            focusCd = 0f;
            exhaust = 0f;
            stamina = Cfg.EnduranceMax.V;
            blind = 0f;
        }

        /// <summary>
        /// Debug: brings a despawned Robe back almost at once and shortens every other despawned
        /// enemy's timer to at most 1 s.
        /// </summary>
        internal void DebugSpawnRobeNow()
        {
            EnemyRobe robe = M ? M.Monster : null;
            EnemyParent parent = robe && robe.enemy ? robe.enemy.EnemyParent : null;
            if (parent && !parent.Spawned) { parent.DespawnedTimer = 0.1f; }
            EnemyDirector dir = EnemyDirector.instance;
            if (dir && dir.enemiesSpawned != null)
            {
                foreach (EnemyParent e in dir.enemiesSpawned)
                {
                    if (e && e != parent && !e.Spawned) { e.DespawnedTimer = Mathf.Min(e.DespawnedTimer, 1f); }
                }
            }
        }
    }
}
