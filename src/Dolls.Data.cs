/*
 * Holds the shared state of the doll creatures: one mutable Doll record per doll in List, several
 * side tables keyed by int for effects, impacts, hunters, knife state and minds, a pose-jitter
 * routine, and host-only debug commands. The static collections belong to the partial class, so
 * any of its methods can read or change them. Spasm keeps a ten-slot timer array per doll and adds
 * random offsets to a pose passed by reference. Each debug command first checks that a
 * CreatureManager exists and that this client is the host, then works on List or Telsarix.Chests
 * and returns a short French status string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    internal static partial class Dolls
    {
        /// <summary>
        /// Seventeen state labels at indices 0 to 16; any lookup outside that range throws.
        /// </summary>
        private static readonly string[] StName = {
            "libre", "promenade", "fuite", "essoufflee", "portee", "endormie (salle de l'extracteur)", "capturee",
            "sans ame (simple objet)", "sans ame, portee", "brule sur le bucher",
            "maintenue sous l'eau benite (se debat)", "possedante : son ame est sortie, le corps pourrit",
            "petrifiee d'horreur (elle a vu une autre se faire dechirer)", "tapie dans une cachette",
            "immobile, elle observe un chasseur", "s'eloigne a pas de loup", "suit un chasseur de loin"
        };

        /// <summary>
        /// One record per doll lives in List; its Key ties it to the per-key dictionaries below,
        /// such as spasms.
        /// </summary>
        internal sealed class Doll
        {
            public int Key;
            public float R = 0.15f;
            public int Size;
            public int St;
            public float TiredEnd;
            public float Stamina = -1f;
            public float StunUntil;
            public float IdleUntil;
            public float RepathAt;
            public float ThinkAt;
            public float NextSqueak;
            public float NextGiggle;
            public float LastShriek;
            public readonly List<Vector3> Path = new List<Vector3>();
            public int PathI;
            public Vector3 Desired;
            public Vector3 ProgPos;
            public float ProgT;
            public PhysGrabObject Pgo;
            public Vector3 LocalCenter;
            public Renderer[] Hidden;
            public Light[] Lights;
            public bool Scared;
            public bool Captured;
            public bool NearExt;
            public bool Soulless;
            public Vector3 Threat;
            public int Holder;
            public bool InTele;
            public float FleeBias;
            public float DashUntil;
            public int StuckFlee;
            public Vector3 Goal;
            public bool HasGoal;
            public float BurnUntil;
            /// <summary>
            /// The time markers that start below zero (PyreT0, RotT0, RotLocalT0, SoulT0,
            /// PyreLocalT0 at -1, BiteT0 and WatchedAt at -9) lie before Time.time's start at zero,
            /// so they can never equal a real timestamp and read as long past.
            /// </summary>
            public float PyreT0 = -1f;
            public float RotT0 = -1f;
            public float RotLocalT0 = -1f;
            public float BiteT0 = -9f;
            public float WatchedAt = -9f;
            /// <summary>
            /// Starts at -2, a value no array index can take.
            /// </summary>
            public int PrevSt = -2;
            public float SoulT0 = -1f;
            public float PyreLocalT0 = -1f;
            public float NextShriek;
            public bool BurnWas;
            public bool DestroySent;
            public bool Cursed;
            public bool Rotten;
            public float Drown;
            public float NextEscape;
            public float NextGurgle;
            public int DrownPct;
            public float DrownShown;
            public float FxAcc;
            public float RingAt;

            public bool Armed;          // the knife is in hand (host flag)
            public bool Locked;         // shut in a Telsarix chest (host flag)
            public bool Fury;
            public bool Possessed;
            public bool Watched;
            public DollVisual Vis;
            public Vector3 LastCenter;
            public bool HasLast;
            public Vector3 Vel;
            public float Yaw;
            public float Phase;
            public float StepPhase;
            public bool Drained;
            public bool BurnNet;
            public bool BurnShown;
            public bool Ashed;
            public float Soot;
            public HolyFire.Fire Fire;
        }

        private sealed class AuraFx
        {
            public GameObject Go;
            public Material Mat;
            public Vector3 Pos;
            public Vector3 Scale;
            public float T0;
        }
        private static readonly Color AuraCol = new Color(1f, 0.55f, 0.12f);
        private static readonly List<AuraFx> auras = new List<AuraFx>();
        private static int debugHoldKey = int.MinValue;

        private static readonly Dictionary<int, GoreImpact> probes = new Dictionary<int, GoreImpact>();
        /// <summary>
        /// ImpactEv, Atrocity, Hunter and Danger are structs, so reading an entry from their lists
        /// gives a copy; changing one means writing it back by index.
        /// </summary>
        private struct ImpactEv { public int Key; public float Dv; public Vector3 P; public Vector3 N; }
        private static readonly List<ImpactEv> impacts = new List<ImpactEv>();
        private struct Atrocity { public int Key; public Vector3 P; public float T; }
        private static readonly List<Atrocity> atrocities = new List<Atrocity>();
        private static readonly Dictionary<int, float> monsterTouch = new Dictionary<int, float>();
        private struct Hunter { public int Id; public Vector3 P; public Vector3 Fwd; public Vector3 V; public bool Small; }
        private static readonly List<Hunter> hunters = new List<Hunter>();
        /// <summary>
        /// Track is a class, so entries in tracks can be changed in place, unlike the struct lists.
        /// </summary>
        private sealed class Track { public Vector3 P; public Vector3 V; public float T; }
        private static readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        /// <summary>
        /// Starts at -1, before any Time.time value.
        /// </summary>
        private static float huntersT = -1f;
        private static readonly List<Danger> dangers = new List<Danger>();

        private struct Danger { public Vector3 P; public float T; }
        private static readonly List<Vector3> hostSpots = new List<Vector3>();
        private static readonly List<Sanctuary.Opening> introOpenings = new List<Sanctuary.Opening>();
        private static readonly List<KeyValuePair<int, float>> pendingMouseKills = new List<KeyValuePair<int, float>>();

        private sealed class SenseFx
        {
            public GameObject Go;
            public Material Mat;
            public Transform[] Src;
            public Transform[] Dst;
            public float A;
            public float Seed;
            public Vector3 Scale;
            public Color Col;
        }
        private static readonly Color SenseCol = new Color(0.25f, 1f, 0.38f);
        private static readonly Dictionary<int, SenseFx> senses = new Dictionary<int, SenseFx>();

        /// <summary>
        /// Per-doll knife state, fetched through Td(d) in the debug commands below; LastHit starts
        /// at -99 so it reads as far in the past.
        /// </summary>
        private sealed class TD
        {
            public float NextStab;
            public float FleeUntil;
            public float FuryUntil;
            public float NextScrape;
            public float NextHum;
            public float NextPick;
            public float NextSlip;
            public float RepathAt;
            public float VengefulUntil;
            public int Avenge;
            public int Victim;
            public int Hits;
            public Vector3 VictimP;
            public float LastHit = -99f;
        }
        private static readonly Dictionary<int, TD> tds = new Dictionary<int, TD>();
        /// <summary>
        /// Ten floats per doll for Spasm: slot 0 is when the current roll expires, slots 1 to 8 are
        /// angle offsets, slot 9 is the bob strength.
        /// </summary>
        private static readonly Dictionary<int, float[]> spasms = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, Vector3> armedLast = new Dictionary<int, Vector3>();
        private static readonly List<KeyValuePair<Vector3, float>> pendingArmed = new List<KeyValuePair<Vector3, float>>();

        private static readonly Dictionary<int, int> netStates = new Dictionary<int, int>();

        internal static readonly List<Doll> List = new List<Doll>();

        /// <summary>
        /// One instance shared by every caller, so each path computed into it overwrites the last
        /// one.
        /// </summary>
        private static readonly NavMeshPath navPath = new NavMeshPath();
        private static readonly List<float> pointsZd = new List<float>();
        private static int pointsRev = -1;
        /// <summary>
        /// Nineteen ascending steps whose gaps widen from 1 to 15.
        /// </summary>
        private static readonly float[] zdSteps = { 0f, 1f, 2f, 3f, 4f, 5f, 6f, 8f, 10f, 12f, 14f, 16f, 18f, 21f, 25f, 30f, 36f, 45f, 60f };
        private static readonly List<Vector3> avoidSpots = new List<Vector3>();

        private static readonly float[] Heights = { 0.4f, 0.55f, 0.85f };

        /// <summary>
        /// Per-doll decision state kept in minds; LostSightT starts at -99 so it reads as long
        /// past.
        /// </summary>
        private sealed class Mind
        {
            public float Bold, Curious, Nervous;
            public int Intent;
            public float AlertUntil;
            public Vector3 AlertFrom;
            public float HideUntil;
            public float NextHideTry;
            public float WatchSince;
            public float NextJuke;
            public float StalkUntil;
            public float NextStalk;
            public float NextTaunt;
            public float LastStartle;
            public bool Has;
            public Vector3 T;
            public Vector3 TFwd;
            public float TDist;
            public bool TLos;
            public bool TLooking;
            public bool TRunning;
            public bool TClosing;
            public bool TSmall;
            public float LostSightT = -99f;
            public bool HideGoing;
            public Vector3 HideSpot;
        }
        private static readonly Dictionary<int, Mind> minds = new Dictionary<int, Mind>();

        /// <summary>Jerky twitching laid over a pose: a random jolt or slow drift is held for a short while,
        /// then re-rolled; a fast tremor rides on top.</summary>
        private static void Spasm(Doll d, ref DollVisual.Pose p, bool right)
        {
            float now = Time.time;
            // A new array is all zeros, so s[0] is at or below now and the first call rolls at
            // once.
            if (!spasms.TryGetValue(d.Key, out float[] s))
            {
                s = new float[10];
                spasms[d.Key] = s;
            }
            if (now >= s[0])
            {
                // A 35% jolt uses full strength and is held 0.08 to 0.22 s; otherwise a slow drift
                // at a quarter of the strength is held 0.25 to 0.9 s.
                bool jolt = Random.value < 0.35f;
                float k = jolt ? 1f : 0.25f;
                s[0] = now + (jolt ? Random.Range(0.08f, 0.22f) : Random.Range(0.25f, 0.9f));
                // Example: a jolt with a roll of 0.5 gives 0.5 * 55 = 27.5 degrees of head roll;
                // the same roll in a drift gives 6.875.
                s[1] = Random.Range(-1f, 1f) * 55f * k;
                s[2] = Random.Range(-1f, 1f) * 70f * k;
                // Head pitch ranges from -35 to +14 at full strength and lean from -7.2 to +18, so
                // both lean to one side instead of being centred.
                s[3] = Random.Range(-1f, 0.4f) * 35f * k;
                s[4] = Random.Range(-1f, 1f) * 25f * k;
                s[5] = Random.Range(-0.4f, 1f) * 18f * k;
                s[6] = Random.Range(-1f, 1f) * 60f * k;
                s[7] = Random.Range(-1f, 1f) * 30f * k;
                s[8] = Random.Range(-1f, 1f) * 20f * k;
                // Only jolts get a bob, which is what makes them visibly jump.
                s[9] = jolt ? 0.02f : 0f;
            }
            // 61 rad/s is about 9.7 Hz, a fast shiver of up to 2.5 degrees, recomputed every call
            // rather than held.
            float tremor = Mathf.Sin(now * 61f) * 2.5f;
            p.HeadRoll += s[1] + tremor;
            p.HeadYaw += s[2];
            p.HeadPitch += s[3];
            p.Twist += s[4];
            p.Lean += s[5];
            // right picks which arm takes the big swing s[6]; the other arm takes s[7] plus the
            // tremor.
            if (right)
            {
                p.ArmLX += s[6];
                // The outward Z offset uses the swing's size only, added on the left and
                // subtracted on the right, so both arms flare the same way relative to the body.
                p.ArmLZ += Mathf.Abs(s[6]) * 0.4f;
                p.ArmRX += s[7] + tremor;
            }
            else
            {
                p.ArmRX += s[6];
                p.ArmRZ -= Mathf.Abs(s[6]) * 0.4f;
                p.ArmLX += s[7] + tremor;
            }
            // Legs move in opposition, the right at 70% of the left.
            p.LegLX += s[8];
            p.LegRX -= s[8] * 0.7f;
            // The bob shrinks as the hold runs out: with 0.1 s left it adds 0.02 * 0.1 * 8 =
            // 0.016, reaching zero at expiry.
            p.Bob += s[9] * Mathf.Max(0f, s[0] - now) * 8f;
            // Breath is set, not added, so any breath value already in the pose is replaced.
            p.Breath = 0.03f * Mathf.Sin(now * 9f);
        }

        internal static string DebugArmNearest()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            if (!Telsarix.Enabled) return "telsarix desactivee (8i/Actif, gore)";
            Doll best = null;
            float bestDist = float.MaxValue;
            foreach (Doll d in List)
            {
                // Nearest by distance from Me to the doll's centre among those CanArm accepts; on
                // a tie the earlier doll in List wins.
                if (!CanArm(d)) continue;
                float dist = Vector3.Distance(Me, Center(d));
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            if (best == null) return "aucune poupee qui peut s'armer";
            Arm(best, "menu de test");
            // Holds off the first stab for 3 s after arming.
            Td(best).NextStab = Time.time + 3f;
            return "la plus proche est armee";
        }

        internal static string DebugDisarmAll()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            int n = 0;
            foreach (Doll d in List)
            {
                // Locked dolls keep their knife; only armed dolls not shut in a chest are
                // disarmed.
                if (d.Armed && !d.Locked)
                {
                    TelsarixDisarm(cm, d, Center(d), false);
                    n++;
                }
            }
            return n + " poupee(s) desarmee(s)";
        }

        internal static string DebugTelsarixReady()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            int n = 0;
            foreach (Doll d in List)
            {
                if (!d.Armed) continue;
                TD td = Td(d);
                // Moves the stab timer to the present and clears the flee deadline for every armed
                // doll.
                td.NextStab = Time.time;
                td.FleeUntil = 0f;
                n++;
            }
            return n + " poupee(s) prete(s) a frapper";
        }

        internal static string DebugLockNearest()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            Telsarix.Chest chest = null;
            float chestDist = float.MaxValue;
            foreach (Telsarix.Chest c in Telsarix.Chests)
            {
                if (c.Closed) continue;
                float dist = Vector3.Distance(Me, c.Pos);
                if (dist < chestDist) { chestDist = dist; chest = c; }
            }
            if (chest == null) return "aucun coffre ouvert";
            Doll doll = null;
            float dollDist = float.MaxValue;
            foreach (Doll d in List)
            {
                // Only an armed doll that is not already locked and has a PhysGrabObject can be
                // shut away.
                if (!d.Armed || d.Locked || !d.Pgo) continue;
                float dist = Vector3.Distance(Me, Center(d));
                if (dist < dollDist) { dollDist = dist; doll = d; }
            }
            if (doll == null) return "aucune poupee armee";
            // Records the local player as the doll's holder before the lock call.
            doll.Holder = Net.LocalActor;
            TelsarixLock(cm, doll, chest);
            return "la plus proche est enfermee dans le coffre le plus proche";
        }

        internal static string DebugChestAlmost()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            int n = 0;
            foreach (Telsarix.Chest c in Telsarix.Chests)
            {
                if (!c.Closed) continue;
                // Backdates the lock so LockedAt + LockDuration lands 12 s from now; with a
                // LockDuration of 60, LockedAt becomes now - 48.
                c.LockedAt = Time.time - Telsarix.LockDuration + 12f;
                n++;
            }
            // Runs even when no chest was closed.
            Telsarix.HostMarkDirty();
            return n > 0 ? "coffre(s) : plus que 12 s" : "aucun coffre ferme";
        }

        internal static string DebugChestOpen()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            foreach (Telsarix.Chest c in Telsarix.Chests)
            {
                if (!c.Closed) continue;
                // A closed chest whose Key matches no doll in List is skipped.
                Doll d = Find(c.Key);
                if (d == null) continue;
                TelsarixUnlock(cm, d, c, true);
                // Only the first closed chest with a matching doll is opened per call.
                return "coffre ouvert (comme par la creature)";
            }
            return "aucun coffre ferme";
        }

        internal static string DebugKnifeHere()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            Camera cam = Camera.main;
            // Flattening the camera direction keeps the knife at the player's height when looking
            // up or down; straight up or down makes the projection zero, normalized then yields
            // zero, and the knife lands at Me. Without a main camera, world forward is used.
            Vector3 fwd = cam ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
            Telsarix.HostDropKnife(Me + fwd * SenseDrift, 0f);
            return "couteau de l'ombre pose devant toi";
        }

        internal static string DebugReplaceTelsarix()
        {
            CreatureManager cm = CreatureManager.I;
            if (!cm || !cm.IsHost) return "hote seulement";
            foreach (Doll d in List)
            {
                if (!d.Locked) continue;
                // Every locked doll is released and its rigidbody made non-kinematic again before
                // the chests and knives are placed anew.
                d.Locked = false;
                if (d.Pgo && d.Pgo.rb) d.Pgo.rb.isKinematic = false;
            }
            Telsarix.HostPlace(cm);
            return string.Format("{0} coffre(s), {1} couteau(x)", Telsarix.Chests.Count, Telsarix.Knives.Count);
        }
    }
}
