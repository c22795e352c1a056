/*
 * Places a linked pair of teleport machines on each generated level, keeps host and clients in
 * agreement about them, moves players and held orbs between them, and draws and animates them. The
 * host runs placement once per level: Place picks a home spot (a configured pose relative to the
 * truck, then beside the truck, then inside it, then the extraction room) and a far room chosen by
 * walking distance, with the grid search in FindSpot doing the fitting. The host packs the result
 * into syncData and broadcasts it with Sync as a KState message; OnEvent on each client rebuilds
 * Pods and RoomBoxes from it. A player standing on a pad charges it, the host arbitrates the
 * request in HostRequest and answers with KPass, and LocalAnswer moves the local player. Pods,
 * RoomBoxes, CircleBoxes and the cooldown fields are shared static state, and the level id stored
 * alongside them decides whether that state still applies.
 */
namespace NorteRix;

using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

// Teleporteur entre deux machines : l'une dans le camion, a cote de lui ou
// dans la salle de l'extracteur, l'autre dans une petite salle en cul-de-sac.
// Envoi : charge sur le cercle, reponse de l'hote, puis recharge.
internal static class Telepods
{
    /// <summary>
    /// First element of every object array sent by Sync and HostRequest; OnEvent dispatches on it,
    /// so the two values must stay distinct and match on every peer.
    /// </summary>
    internal const int KState = 30;
    internal const int KPass = 31;

    /// <summary>
    /// One machine. Index 0 in Pods is the home machine (beside or inside the truck, or in the
    /// extraction room) and index 1 is the far one; the host and OnEvent build both with the same
    /// rules.
    /// </summary>
    internal sealed class Pod
    {
        // Pos = socle au sol, Yaw = cap de la machine (degres)
        public Vector3 Pos;
        /// <summary>
        /// Degrees around the up axis; Fwd, Arrival, the carry drop point and the built model all
        /// derive their orientation from it.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// True for both the truck and the beside-the-truck placement, because Place stores truck |
        /// beside and OnEvent treats any placement kind above 0.5 as truck.
        /// </summary>
        public bool Truck;
        /// <summary>
        /// Horizontal unit vector for Yaw: Yaw 0 gives world forward (+Z) and Yaw 90 gives +X.
        /// </summary>
        public Vector3 Fwd => Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
        /// <summary>
        /// Radius of the charging circle on the floor, used by PadAt and LocalUpdate: 0.72 at scale
        /// 1, about 0.61 beside the truck (0.85) and about 0.49 in the truck (0.68).
        /// </summary>
        public float PadR => 0.72f * Scale;
        /// <summary>
        /// Stays 1 for the far machine and for the extraction room machine; only the home machine
        /// is shrunk.
        /// </summary>
        public float Scale = 1f;
    }

    /// <summary>
    /// Marker in slot 0 of a teleport request; HostRequest only checks that the array has at least
    /// two entries and reads the source pad from index 1.
    /// </summary>
    internal const float RReq = 30f;
    internal const float TruckScale = 0.68f;   // machine dans l'etroit du camion
    internal const float BesideScale = 0.85f;  // machine a cote du camion (sol libre)
    /// <summary>
    /// Both config entries must exist and be on. When this turns false, HostUpdate resets and
    /// broadcasts once, and LocalUpdate and LateUpdate stop charging and drawing.
    /// </summary>
    internal static bool Enabled => Cfg.TeleActif != null && Cfg.TeleActif.B && Cfg.SalleExtractionInterdite != null && Cfg.SalleExtractionInterdite.B;
    /// <summary>
    /// Place and OnEvent assign both pods together and ClearState nulls both together, so one
    /// non-null pod without the other is not an expected state.
    /// </summary>
    internal static bool Ready => Pods[0] != null && Pods[1] != null;
    /// <summary>
    /// Used to choose message wording (Home, DebugGoTo, the auto test) between truck and extraction
    /// room.
    /// </summary>
    internal static bool InTruck => Pods[0] != null && Pods[0].Truck;
    internal static string Home => InTruck ? "le camion" : "la salle de l'extracteur";

    /// <summary>
    /// Set only when the far room is left open and a spot passing the passage rules was found;
    /// stays null for sealed rooms and for loose spots.
    /// </summary>
    internal static BoxCollider FarCircle; // cercle de la machine lointaine quand sa salle reste ouverte
    /// <summary>
    /// Game objects created by MakeCircleZone; ClearState destroys them, because their colliders
    /// are also held in RoomBoxes and CircleBoxes.
    /// </summary>
    static readonly List<GameObject> circleZones = new List<GameObject>();
    internal static readonly Pod[] Pods = new Pod[2];
    /// <summary>
    /// Volumes counted as sanctuary: the far room's boxes when it is sealed, the truck boxes when
    /// the home machine is at or in the truck, plus every circle zone. ExtractionZone.Invalidate
    /// follows each change.
    /// </summary>
    internal static readonly List<BoxCollider> RoomBoxes = new List<BoxCollider>();
    /// <summary>
    /// Only the boxes made by MakeCircleZone, a subset of RoomBoxes.
    /// </summary>
    internal static readonly List<BoxCollider> CircleBoxes = new List<BoxCollider>();
    /// <summary>
    /// Level id the current client-side state was built for; LocalUpdate and LateUpdate compare it
    /// with CurrentLevelId before using any machine.
    /// </summary>
    static string level;
    /// <summary>
    /// Remaining cooldown as last reported by the host and the local time it arrived. Cooldown
    /// counts down from them, e.g. 10 s received at t=100 reads 6 s at t=104 and 0 from t=110.
    /// </summary>
    static float cdLeft, cdAt;
    internal static float Cooldown => Mathf.Max(0f, cdLeft - (Time.time - cdAt));

    // ---- Hote : poupees emmenees par le transport (elles suivent 0,35 s apres) ----
    static float lastPassAt = -99f;
    /// <summary>
    /// With lastPassAt: the source machine and time of the last pass that started the cooldown. A
    /// second request from that same machine within 1.5 s is accepted despite the cooldown and does
    /// not restart it.
    /// </summary>
    static int lastFrom = -1;
    /// <summary>
    /// Orb held by a player who was just teleported, queued for HostUpdate to move to machine To
    /// once Time.time reaches At; Slot spreads several orbs sideways.
    /// </summary>
    sealed class Carry
    {
        public PhysGrabObject Pgo;
        public int To;
        public float At;
        public int Slot;
    }
    /// <summary>
    /// Host-only queue drained in HostUpdate; entries whose object died in the meantime are dropped
    /// without moving.
    /// </summary>
    static readonly List<Carry> carries = new List<Carry>();
    /// <summary>
    /// Per actor, the time until which HostDetectRemote treats that player as off every pad, so a
    /// remote player who arrives on the far circle does not charge straight back.
    /// </summary>
    static readonly Dictionary<int, float> quietUntil = new Dictionary<int, float>(); // pas de double passage
    /// <summary>
    /// Sleep flag from the last KState, read by clients through Asleep.
    /// </summary>
    static bool asleepNet;
    /// <summary>
    /// Host's previous Asleep value; a change forces an immediate Sync in HostUpdate so clients see
    /// the machines wake without waiting 3 s.
    /// </summary>
    static bool asleepLast;
    // Pendant la scene d'ouverture les machines dorment
    internal static bool Asleep
    {
        // The host reads the intro state directly, clients only know what the last KState told
        // them.
        get
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return asleepNet;
            return Dolls.IntroPending;
        }
    }

    /// <summary>
    /// False for an actor with no entry as well as for one whose deadline has passed.
    /// </summary>
    internal static bool HostQuiet(int actor)
    {
        return quietUntil.TryGetValue(actor, out float q) && Time.time < q;
    }

    /// <summary>
    /// Forgets the placement and all host arbitration (cooldown end, ping-pong window, carries,
    /// quiet windows, remote charges), so the next HostEnsure places the machines again. It does
    /// not broadcast; HostUpdate calls Sync right after when disabling.
    /// </summary>
    internal static void HostReset()
    {
        placed = false;
        cdUntil = 0f;
        lastPassAt = -99f;
        lastFrom = -1;
        carries.Clear();
        quietUntil.Clear();
        syncData = null;
        hostCharge.Clear();
        hostDisarmed.Clear();
        ClearState();
    }

    /// <summary>
    /// Places the machines at most once per level. A level change resets first. placed is set
    /// before Place runs so a throwing placement is not retried every frame, and Sync is sent even
    /// when nothing was placed so clients clear their copy.
    /// </summary>
    internal static void HostEnsure(CreatureManager m)
    {
        string lv = CreatureManager.CurrentLevelId();
        if (placed && placedLevel != lv)
            HostReset();
        // Returns without setting placed while the level is not generated yet, so the attempt
        // repeats on the next frame.
        if (placed || !Enabled || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            return;
        placed = true;
        placedLevel = lv;
        try
        {
            Place();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] placement impossible : " + e);
            // Leaves no half-built pods or zones behind after a failed placement.
            ClearState();
        }
        Sync();
    }

    /// <summary>
    /// Host per-frame tick: keeps placement current, rebroadcasts state, charges remote players and
    /// delivers queued orbs.
    /// </summary>
    internal static void HostUpdate(CreatureManager m, float dt)
    {
        if (!Enabled)
        {
            // The placed guard makes the reset and broadcast happen once when the teleporter is
            // switched off, not every frame.
            if (placed)
            {
                HostReset();
                Sync();
            }
            return;
        }
        HostEnsure(m);
        if (!Ready)
            return;
        // Countdown to the next periodic broadcast; state is sent every 3 s, and at once when the
        // sleep state flips.
        resync -= dt;
        // le sanctuaire se leve a la fin de l'ouverture : machines reveillees
        bool asleep = Asleep;
        if (asleep != asleepLast)
        {
            asleepLast = asleep;
            resync = 0f;
            if (!asleep)
                Plugin.Log.LogInfo("Creature : [Teleporteur] scene d'ouverture vue : machines reveillees");
        }
        if (resync <= 0f)
        {
            resync = 3f;
            Sync();
        }
        HostDetectRemote(m, dt);
        // Walks backwards because entries are removed while iterating.
        for (int i = carries.Count - 1; i >= 0; i--)
        {
            Carry c = carries[i];
            // Each orb waits until 0.35 s after the pass that queued it.
            if (Time.time < c.At)
                continue;
            carries.RemoveAt(i);
            if (c.Pgo && !c.Pgo.dead)
            {
                Pod dest = Pods[c.To];
                Vector3 side = Vector3.Cross(Vector3.up, dest.Fwd);
                // Drop point 1.35*Scale+0.1 m in front of the destination and 0.55 m up, e.g. 1.45
                // m ahead at scale 1. (Slot % 3) - 1 gives sideways offsets of -0.45, 0 and +0.45
                // m for slots 0, 1, 2, then repeats for later slots.
                Vector3 p = dest.Pos + dest.Fwd * (1.35f * dest.Scale + 0.1f) + side * ((c.Slot % 3) - 1) * 0.45f + Vector3.up * 0.55f;
                try
                {
                    // Rotated 180 degrees from the machine yaw so the orb faces back toward the
                    // machine; both velocities are zeroed right after so it lands still.
                    c.Pgo.Teleport(p, Quaternion.Euler(0f, dest.Yaw + 180f, 0f));
                    if (c.Pgo.rb)
                    {
                        c.Pgo.rb.linearVelocity = Vector3.zero;
                        c.Pgo.rb.angularVelocity = Vector3.zero;
                    }
                    Plugin.Log.LogInfo("Creature : [Teleporteur] " + c.Pgo.name + " emmene(e) vers la machine " + c.To);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Creature : [Teleporteur] poupee non teleportee : " + e.Message);
                }
            }
        }
    }

    // A quelle machine est pose un joueur (cercle + hauteur du socle)
    static int PadAt(Vector3 p)
    {
        // Returns the first pod whose circle contains the point, or -1; the vertical band of -0.45
        // to 0.8 m above the base matches the one LocalUpdate uses.
        for (int m = 0; m < 2; m++)
        {
            if (Pods[m] == null)
                continue;
            Vector3 d = p - Pods[m].Pos;
            if (d.y <= -0.45f || d.y >= 0.8f)
                continue;
            d.y = 0f;
            if (d.magnitude < Pods[m].PadR)
                return m;
        }
        return -1;
    }

    // Hote : chaque joueur distant pose sur un cercle charge pour son compte ;
    // charge pleine, l'hote demande le passage en son nom. Il reste desarme
    // jusqu'a ce qu'il quitte le cercle.
    static readonly Dictionary<int, float> hostCharge = new Dictionary<int, float>();
    /// <summary>
    /// Actors who already fired a request from a pad; they are removed only when they step off (pod
    /// &lt; 0), which makes them leave the circle before charging again.
    /// </summary>
    static readonly HashSet<int> hostDisarmed = new HashSet<int>();
    /// <summary>
    /// Host-side charging for remote players, who never send a request themselves: each frame it
    /// checks where every remote avatar stands and fills their charge like LocalUpdate does for the
    /// local player.
    /// </summary>
    static void HostDetectRemote(CreatureManager m, float dt)
    {
        // Solo play has no remote players; the local player is handled by LocalUpdate.
        if (!Net.Multi || !GameDirector.instance)
            return;
        float now = Time.time;
        var list = GameDirector.instance.PlayerList;
        for (int i = 0; i < list.Count; i++)
        {
            PlayerAvatar pa = list[i];
            if (!pa)
                continue;
            int a = Net.ActorOf(pa);
            // Actor 0 or below has no usable id; the host's own player is skipped here and goes
            // through LocalUpdate.
            if (a <= 0 || a == Net.LocalActor)
                continue; // moi : detecte en local
            // A disabled player, the creature's player, a player in a rat hole or riding a rat
            // ball, and one still in a quiet window all count as off every pad, which clears their
            // charge and re-arms them.
            int pod = pa.isDisabled || a == m.CreatureActor || RatHoles.IsInside(a) || RatBalls.IsRiding(a) || HostQuiet(a) ? -1 : PadAt(pa.transform.position);
            if (pod < 0)
            {
                hostCharge.Remove(a);
                hostDisarmed.Remove(a);
                continue;
            }
            if (hostDisarmed.Contains(a))
                continue;
            // While asleep the charge is held at zero but the player stays armed, so charging
            // starts once the machines wake.
            if (Asleep)
            {
                hostCharge[a] = 0f;
                continue;
            }
            // Same ping-pong rule as HostRequest: a player on the machine that just sent someone
            // may go within 1.5 s even though the cooldown is running.
            bool pingPong = pod == lastFrom && now - lastPassAt < 1.5f;
            if (now < cdUntil && !pingPong)
            {
                hostCharge[a] = 0f;
                continue;
            }
            hostCharge.TryGetValue(a, out float ch);
            // Fills in TeleCharge seconds, never faster than 0.3 s. Example: TeleCharge 2 and dt
            // 0.02 add 0.01 per frame, so 100 frames to fire.
            ch += dt / Mathf.Max(0.3f, Cfg.TeleCharge.V);
            if (ch < 1f)
            {
                hostCharge[a] = ch;
                continue;
            }
            hostCharge.Remove(a);
            hostDisarmed.Add(a);
            // Builds the same two-float request a local client would send, so HostRequest handles
            // both paths alike.
            HostRequest(m, a, new[] { RReq, (float)pod });
        }
    }

    // Point de sortie devant la machine, un peu decale de cote, pose sur la
    // navmesh hors camion.
    static Vector3 Arrival(int podIndex)
    {
        Pod pod = Pods[podIndex];
        Vector3 side = Vector3.Cross(Vector3.up, pod.Fwd);
        // Exit point 1.15*Scale+0.15 m in front of the machine (1.3 m at scale 1), with a random
        // sideways shift of up to 0.25*Scale m.
        Vector3 a = pod.Pos + pod.Fwd * (1.15f * pod.Scale + 0.15f) + side * UnityEngine.Random.Range(-0.25f, 0.25f) * pod.Scale;
        // Outside the truck the point snaps to navmesh within 0.8 m; inside the truck it is used
        // as computed. The final 0.15 m lift is added in both cases.
        if (!pod.Truck && NavMesh.SamplePosition(a, out NavMeshHit h, 0.8f, -1))
            a = h.position;
        return a + Vector3.up * 0.15f;
    }

    /// <summary>
    /// Decides one pass request and always answers with a KPass message, accepted or refused. a[1]
    /// is the source machine, 0 or 1; asleep machines, an unready pair, an out-of-range index and
    /// the creature's own player are refused before the cooldown is checked.
    /// </summary>
    internal static void HostRequest(CreatureManager m, int actor, float[] a)
    {
        if (a == null || a.Length < 2)
            return;
        int from = Mathf.RoundToInt(a[1]);
        bool ok = Enabled && Ready && !Asleep && (from == 0 || from == 1) && actor != m.CreatureActor;
        float now = Time.time;
        if (ok)
        {
            // A ping-pong pass is accepted regardless of cooldown and, below, leaves cdUntil and
            // lastPassAt untouched, so it cannot extend the window indefinitely.
            bool pingPong = from == lastFrom && now - lastPassAt < 1.5f;
            ok = pingPong || now >= cdUntil;
            if (ok && !pingPong)
            {
                // A negative recharge setting is clamped to zero, so the cooldown ends at once.
                cdUntil = now + Mathf.Max(0f, Cfg.TeleRecharge.V);
                lastPassAt = now;
                lastFrom = from;
            }
        }
        Vector3 dest = Vector3.zero;
        if (ok)
        {
            // Blocks this actor from re-triggering on the arrival machine for 2.5 s in
            // HostDetectRemote.
            quietUntil[actor] = now + 2.5f; // pas de double passage a l'arrivee
            int to = 1 - from;
            // Counts the orbs queued below and gives each a different Slot.
            int slot = 0;
            dest = Arrival(to);
            PlayerAvatar pa = Net.AvatarOf(actor);
            // le joueur distant est replace par le jeu lui-meme
            if (pa && Net.Multi && actor != Net.LocalActor && pa.photonView)
            {
                try
                {
                    // Only remote players are repositioned here. The local player's own move
                    // happens in LocalAnswer when the KPass answer reaches OnEvent.
                    pa.photonView.RPC("SpawnRPC", RpcTarget.All, dest, Quaternion.Euler(0f, Pods[to].Yaw, 0f), false);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Creature : [Teleporteur] SpawnRPC impossible : " + e.Message);
                }
            }
            if (pa)
            {
                // Scans every live PhysGrabObject for orbs with a grabber belonging to this
                // player; the Exists check keeps an orb from being queued twice.
                foreach (PhysGrabObject pgo in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
                {
                    if (!pgo || pgo.dead || !Orbs.IsOrb(pgo.name) || pgo.playerGrabbing == null)
                        continue;
                    bool held = false;
                    foreach (PhysGrabber g in pgo.playerGrabbing)
                        if (g && g.playerAvatar == pa)
                        {
                            held = true;
                            break;
                        }
                    if (held && !carries.Exists(x => x.Pgo == pgo))
                        carries.Add(new Carry { Pgo = pgo, To = to, At = now + 0.35f, Slot = slot++ });
                }
            }
            Plugin.Log.LogInfo("Creature : [Teleporteur] " + (pa ? pa.playerName : "#" + actor) + " : machine " + from + " -> " + to + (slot > 0 ? " avec " + slot + " poupee(s)" : ""));
        }
        else
            Plugin.Log.LogInfo("Creature : [Teleporteur] #" + actor + " refuse (machine " + from + ", recharge " + Mathf.Max(0f, cdUntil - now).ToString("0") + " s)");
        // Answer layout read by OnEvent by index: code, actor, source machine, 1 or 0 for
        // accepted, remaining cooldown, destination (Vector3.zero when refused).
        Net.Send(198, new object[] { KPass, actor, from, ok ? 1 : 0, Mathf.Max(0f, cdUntil - now), dest }, -1, true);
    }

    /// <summary>
    /// Layout read by OnEvent by index: code, level id, syncData or an empty array when nothing is
    /// placed, remaining cooldown, and 1 or 0 for asleep. An empty array makes clients clear their
    /// machines.
    /// </summary>
    static void Sync()
    {
        float left = Mathf.Max(0f, cdUntil - Time.time);
        Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), syncData ?? new float[0], left, Asleep ? 1 : 0 }, -1, true);
    }

    // Renvoie l'etat des machines aux clients.
    internal static void ForceSync()
    {
        if (placed)
            Sync();
    }

    // ---- Placement ----
    static bool placed;
    /// <summary>
    /// Seconds until HostUpdate's next periodic Sync.
    /// </summary>
    static float resync;
    /// <summary>
    /// Absolute Time.time at which the host's cooldown ends; 0 means none running.
    /// </summary>
    static float cdUntil;
    /// <summary>
    /// Thirteen floats: 0-2 home position, 3 home yaw, 4-6 far position, 7 far yaw, 8-10 far room
    /// position used by FindRoom, 11 placement kind (0 extraction room, 1 truck, 2 beside), 12 far
    /// room mode (0 sealed, 1 open with circle, 2 open without circle).
    /// </summary>
    static float[] syncData;
    static string placedLevel;
    /// <summary>
    /// -1 means not built yet; FindSpot fills it on first use.
    /// </summary>
    static int clearMask = -1;
    /// <summary>
    /// Minimum distance from an opening, raised while scoring open rooms; 0 leaves FindSpot's own
    /// value.
    /// </summary>
    static float openMinOverride;
    /// <summary>
    /// Optional score that replaces FindSpot's default; returning float.MaxValue rejects the spot.
    /// Place sets it before a FindSpot call and clears it after.
    /// </summary>
    static Func<Vector3, float> spotScore;
    /// <summary>
    /// Reference point the machine turns away from when FindSpot has no openings to face; Place
    /// sets it only for the beside-the-truck search.
    /// </summary>
    static Vector3? faceFrom;

    /// <summary>
    /// A far room that passed the filters of the current rule, with its chosen spot, walking
    /// distance from home and total floor area. Loose marks a spot found only after dropping the
    /// passage rules.
    /// </summary>
    sealed class Cand
    {
        public Vector3 Key;
        public List<BoxCollider> Boxes;
        public Vector3 Spot;
        public float Yaw;
        public float Walk;
        public float Area;
        public bool Loose;
    }

    // Machine de depart (pose choisie, a cote du camion, dans le camion ou
    // dans la salle de l'extracteur), puis la salle en cul-de-sac la plus
    // eloignee a pied pour la seconde.
    static void Place()
    {
        // Starts from an empty state so a re-placement does not keep the old pods, zones or boxes.
        ClearState();
        // Includes inactive room volumes, so rooms not currently active are also candidates.
        RoomVolume[] rooms = UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        List<Vector3> exts = new List<Vector3>();
        foreach (ExtractionPoint ep in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (ep)
                exts.Add(ep.transform.position);
        // Without an extraction point no machine is placed and Pods stay null.
        if (exts.Count == 0)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] aucun extracteur.");
            return;
        }
        List<Vector3> trucks = new List<Vector3>();
        foreach (RoomVolume r in rooms)
            if (r && r.Truck)
                trucks.Add(r.transform.position);
        // Start room and truck path points. Rooms containing one are excluded below, and
        // WalkFromAnyStart uses them when home is off the navmesh.
        List<Vector3> starts = new List<Vector3>();
        LevelGenerator gen = LevelGenerator.Instance;
        if (gen && gen.LevelPathPoints != null)
            foreach (LevelPoint lp in gen.LevelPathPoints)
                if (lp && (lp.inStartRoom || lp.Truck))
                    starts.Add(lp.transform.position);
        List<BoxCollider> truckBoxes = TruckBoxes();
        List<ExtractionZone.Vol> truckVols = new List<ExtractionZone.Vol>();
        foreach (BoxCollider bc in truckBoxes)
            truckVols.Add(ExtractionZone.ToVol(bc));
        // Point-in-truck test with no margin, used to keep truck spots inside the truck volumes.
        Func<Vector3, bool> inTruck = p =>
        {
            foreach (BoxCollider c in truckBoxes)
                if (ExtractionZone.BoxHas(c, p, 0f))
                    return true;
            return false;
        };
        bool truck = false;
        bool beside = false;
        Vector3 homePos = Vector3.zero;
        float homeYaw = 0f;
        Transform truckRef = TruckRef(truckBoxes);
        // pose choisie par l'hote, relative au camion
        if (Cfg.TelePoseActive != null && Cfg.TelePoseActive.B && truckRef)
        {
            // The saved pose is a local offset in the frame of the largest truck box, so the same
            // pose follows the truck on every map. The ray starts 1.2 m above and reaches 2.5 m
            // down on the Default layer.
            Vector3 want = truckRef.TransformPoint(new Vector3(Cfg.TelePoseX.V, Cfg.TelePoseY.V, Cfg.TelePoseZ.V));
            int mask = LayerMask.GetMask("Default");
            if (Physics.Raycast(want + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore))
            {
                homePos = hit.point;
                homeYaw = truckRef.eulerAngles.y + Cfg.TelePoseYaw.V;
                beside = true;
                Plugin.Log.LogInfo("Creature : [Teleporteur] machine du camion a l'endroit choisi : " + homePos);
            }
            else
                Plugin.Log.LogWarning("Creature : [Teleporteur] endroit choisi sans sol sur cette carte : placement automatique.");
        }
        // a cote du camion : dans les volumes voisins, hors du camion
        if (!beside && truckVols.Count > 0)
        {
            // The truck volume with the largest footprint serves as reference for the beside
            // search and its score.
            ExtractionZone.Vol main = truckVols[0];
            foreach (ExtractionZone.Vol v in truckVols)
                if (v.Half.x * v.Half.z > main.Half.x * main.Half.z)
                    main = v;
            List<BoxCollider> near = new List<BoxCollider>();
            foreach (RoomVolume r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!r || r.Truck || r.Extraction)
                    continue;
                foreach (BoxCollider bc in r.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (!bc)
                        continue;
                    ExtractionZone.Vol v = ExtractionZone.ToVol(bc);
                    Vector3 off = v.C - main.C;
                    off.y = 0f;
                    // A room box counts as near when its horizontal center distance minus its
                    // larger half extent is under 16 m and its center is within 6 m vertically;
                    // e.g. 20 m away with a 5 m half extent gives 15, so it is kept.
                    if (off.magnitude - Mathf.Max(v.Half.x, v.Half.z) < 16f && Mathf.Abs(v.C.y - main.C.y) < 6f)
                        near.Add(bc);
                }
            }
            List<ExtractionZone.Vol> nearVols = new List<ExtractionZone.Vol>();
            foreach (BoxCollider bc in near)
                nearVols.Add(ExtractionZone.ToVol(bc));
            // A spot must lie in one of the near boxes and not within 0.4 m of any truck box, so
            // it stands on open ground beside the truck.
            Func<Vector3, bool> inNear = p =>
            {
                foreach (BoxCollider c in truckBoxes)
                    if (ExtractionZone.BoxHas(c, p, 0.4f))
                        return false;
                foreach (BoxCollider c in near)
                    if (ExtractionZone.BoxHas(c, p, 0f))
                        return true;
                return false;
            };
            List<Vector3> doors = new List<Vector3>();
            if (gen && gen.LevelPathPoints != null)
                foreach (LevelPoint lp in gen.LevelPathPoints)
                    if (lp && lp.ModuleConnect)
                        doors.Add(lp.transform.position);
            // au plus pres du camion, loin des portes et des extracteurs
            spotScore = f =>
            {
                // Gap is the horizontal distance from the spot to the main truck box's footprint,
                // measured along its own axes. Spots closer than 1.25 m, within 2.8 m of a door
                // point or 4.5 m of an extractor are rejected; otherwise lower is better, with 4
                // added past the box's Z ends and half the height difference from the truck floor
                // added.
                Vector3 rel = f - main.C;
                float ox = Mathf.Abs(Vector3.Dot(rel, main.X)) - main.Half.x;
                float oz = Mathf.Abs(Vector3.Dot(rel, main.Z)) - main.Half.z;
                float gap = Mathf.Sqrt(Mathf.Max(ox, 0f) * Mathf.Max(ox, 0f) + Mathf.Max(oz, 0f) * Mathf.Max(oz, 0f));
                if (gap < 1.25f)
                    return float.MaxValue;
                foreach (Vector3 dp in doors)
                    if (Vector3.Distance(new Vector3(dp.x, f.y, dp.z), f) < 2.8f)
                        return float.MaxValue;
                foreach (Vector3 xp in exts)
                    if (Vector3.Distance(new Vector3(xp.x, f.y, xp.z), f) < 4.5f)
                        return float.MaxValue;
                return gap + (oz > 0f ? 4f : 0f) + Mathf.Abs(f.y - main.C.y + main.Half.y) * 0.5f;
            };
            // The beside search passes no openings, so FindSpot turns each candidate away from the
            // truck center through OpenDir.
            faceFrom = main.C;
            beside = nearVols.Count > 0 && FindSpot(nearVols, inNear, new List<Sanctuary.Opening>(), null, 0f, out homePos, out homeYaw, BesideScale, true);
            // Cleared right after the call so the truck and room searches below use FindSpot's
            // default scoring.
            spotScore = null;
            faceFrom = null;
            Plugin.Log.LogInfo("Creature : [Teleporteur] a cote du camion : " + near.Count + " volume(s) autour -> " + (beside ? "machine au sol en " + homePos : "pas de place (" + LastSpotStats + ")"));
        }
        // dans le camion
        if (!beside && truckVols.Count > 0)
        {
            // Inside the truck the spot faces the nearest truck opening, at TruckScale, and needs
            // no navmesh.
            List<Sanctuary.Opening> truckOpen = Sanctuary.FindOpenings(truckVols, inTruck);
            truck = FindSpot(truckVols, inTruck, truckOpen, null, 0f, out homePos, out homeYaw, TruckScale, false);
            string sizes = "";
            foreach (ExtractionZone.Vol v in truckVols)
                sizes += (v.Half * 2f).ToString("0.0") + " ";
            Plugin.Log.LogInfo("Creature : [Teleporteur] camion : " + truckVols.Count + " volume(s) [" + sizes + "], " + truckOpen.Count + " entree(s) -> " + (truck ? "machine dans le camion" : "pas de place (" + LastSpotStats + ")"));
        }
        // sinon dans la salle de l'extracteur
        if (!truck && !beside)
        {
            // Last resort for the home machine: the extraction volumes, keeping at least 4.5 m
            // from each extraction point.
            List<ExtractionZone.Vol> extVols = ExtractionZone.Volumes(true);
            Func<Vector3, bool> inExt = p => ExtractionZone.InsideExtraction(p, 0f);
            List<Sanctuary.Opening> extOpen = Sanctuary.FindOpenings(extVols, inExt);
            if (!FindSpot(extVols, inExt, extOpen, exts, 4.5f, out homePos, out homeYaw, 1f, true))
            {
                // Without a home spot there is no second machine either; Pods stay null.
                Plugin.Log.LogWarning("Creature : [Teleporteur] pas de place libre dans la salle de l'extracteur (" + extVols.Count + " volume(s), " + extOpen.Count + " entree(s) ; " + LastSpotStats + ").");
                return;
            }
        }
        // salles candidates pour la seconde machine
        List<List<BoxCollider>> roomSets = new List<List<BoxCollider>>();
        List<Vector3> roomKeys = new List<Vector3>();
        foreach (RoomVolume r in rooms)
        {
            if (!r || r.Truck || r.Extraction)
                continue;
            List<BoxCollider> set = new List<BoxCollider>();
            foreach (BoxCollider bc in r.GetComponentsInChildren<BoxCollider>(true))
                if (bc)
                    set.Add(bc);
            if (set.Count > 0)
            {
                roomSets.Add(set);
                roomKeys.Add(r.transform.position);
            }
        }
        if (MapBalance.Area <= 1f)
            MapBalance.Measure();
        // A configured maximum below 20 m² is raised to 20.
        float maxArea = Mathf.Max(20f, Cfg.TeleSurfaceMax.V);
        List<Cand> cands = new List<Cand>();
        int nChecked = 0, nDoors = 0, nSize = 0, nNear = 0, nNoSpot = 0, nFar = 0;
        bool sealRoom = Cfg.TeleBloquerSalle != null && Cfg.TeleBloquerSalle.B;
        // regles de plus en plus souples : surface maxi, entrees maxi
        float[] areaMax = sealRoom ? new[] { maxArea, maxArea * 2.5f, float.MaxValue, maxArea * 2.5f, float.MaxValue } : new[] { float.MaxValue };
        int[] doorsMax = sealRoom ? new[] { 1, 1, 1, 2, 99 } : new[] { 99 };
        int rule = 0;
        for (; rule < areaMax.Length && cands.Count == 0; rule++)
        {
            // Counters restart for each rule, so the final log describes the last rule tried.
            nChecked = nDoors = nSize = nNear = nNoSpot = nFar = 0;
            for (int ri = 0; ri < roomSets.Count; ri++)
            {
                List<BoxCollider> boxes = roomSets[ri];
                if (boxes.Count == 0)
                    continue;
                List<ExtractionZone.Vol> vols = new List<ExtractionZone.Vol>();
                float area = 0f;
                Vector3 bigC = Vector3.zero;
                float bigA = -1f;
                foreach (BoxCollider bc in boxes)
                {
                    ExtractionZone.Vol v = ExtractionZone.ToVol(bc);
                    vols.Add(v);
                    // Footprint of one box, four half extents multiplied: a box with halves 1.5
                    // and 2 m adds 12 m². The largest box's center stands for the room below.
                    float va = 4f * v.Half.x * v.Half.z;
                    area += va;
                    if (va > bigA)
                    {
                        bigA = va;
                        bigC = v.C;
                    }
                }
                // Rooms under 9 m² are rejected under every rule.
                if (area < 9f || area > areaMax[rule])
                {
                    nSize++;
                    continue;
                }
                Func<Vector3, bool> inRoom = p =>
                {
                    foreach (BoxCollider c in boxes)
                        if (ExtractionZone.BoxHas(c, p, 0f))
                            return true;
                    return false;
                };
                // A room is excluded when it contains an extraction point, its largest box's
                // center is inside extraction, that center is within 16 m of a truck, or it
                // contains a start point.
                bool taken = false;
                foreach (Vector3 xp in exts)
                    if (inRoom(xp + Vector3.up * 0.5f) || ExtractionZone.Inside(bigC, 0f))
                    {
                        taken = true;
                        break;
                    }
                foreach (Vector3 tp in trucks)
                    if (Vector3.Distance(tp, bigC) < 16f)
                    {
                        taken = true;
                        break;
                    }
                foreach (Vector3 sp in starts)
                    if (inRoom(sp + Vector3.up * 0.3f))
                    {
                        taken = true;
                        break;
                    }
                if (taken)
                {
                    nNear++;
                    continue;
                }
                nChecked++;
                List<Sanctuary.Opening> openings = Sanctuary.FindOpenings(vols, inRoom);
                // Rooms with no detected opening are rejected under every rule.
                if (openings.Count < 1 || openings.Count > doorsMax[rule])
                {
                    nDoors++;
                    continue;
                }
                bool loose = false;
                bool found;
                Vector3 spot;
                float yaw;
                if (!sealRoom)
                {
                    // salle ouverte : le cercle ne doit barrer aucun passage
                    List<Vector3> openPts = new List<Vector3>();
                    // Opening centers snapped to navmesh within 1.5 m; BlocksPassage paths between
                    // these.
                    foreach (Sanctuary.Opening o in openings)
                        if (NavMesh.SamplePosition(o.Center, out NavMeshHit nh, 1.5f, -1))
                            openPts.Add(nh.position);
                    Vector3 ctr = Vector3.zero;
                    foreach (ExtractionZone.Vol v in vols)
                        ctr += v.C;
                    ctr /= Mathf.Max(1, vols.Count);
                    // CircleRadius(1) is 1.9, so keepR is 3.7 m: the circle half width plus
                    // clearance.
                    float keepR = CircleRadius(1f) + 0.6f + 1.2f;
                    List<Vector3> doorPts = new List<Vector3>();
                    if (gen && gen.LevelPathPoints != null)
                        foreach (LevelPoint lp in gen.LevelPathPoints)
                            if (lp && lp.ModuleConnect)
                                doorPts.Add(lp.transform.position);
                    // Rejects spots within keepR+1 (4.7 m) horizontally of a door point less than
                    // 2.5 m above or below, and spots whose keepR disc touches a navmesh path
                    // between two openings; otherwise the score is the horizontal distance to the
                    // room's center.
                    spotScore = f =>
                    {
                        foreach (Vector3 dp in doorPts)
                            if (Mathf.Abs(dp.y - f.y) < 2.5f && Vector3.Distance(new Vector3(dp.x, f.y, dp.z), f) < keepR + 1f)
                                return float.MaxValue;
                        if (BlocksPassage(f, keepR, openPts))
                            return float.MaxValue;
                        return Vector3.Distance(new Vector3(ctr.x, f.y, ctr.z), f);
                    };
                    // Forces at least 4.3 m from every opening at the first try, 0.3 m less at
                    // each relaxed try.
                    openMinOverride = keepR + 0.6f;
                    // The finally block restores the defaults even if FindSpot throws, so no later
                    // search inherits these rules.
                    try
                    {
                        found = FindSpot(vols, inRoom, openings, null, 0f, out spot, out yaw, 1f, true);
                    }
                    finally
                    {
                        spotScore = null;
                        openMinOverride = 0f;
                    }
                    // Second try without the passage rules. A spot found this way is marked Loose
                    // and gets no circle that stops the creature.
                    if (!found && FindSpot(vols, inRoom, openings, null, 0f, out spot, out yaw, 1f, true))
                    {
                        found = true;
                        loose = true;
                    }
                }
                else
                    found = FindSpot(vols, inRoom, openings, null, 0f, out spot, out yaw, 1f, true);
                if (!found)
                {
                    nNoSpot++;
                    continue;
                }
                // Walking distance from the nearest extraction point; rooms with no navmesh path,
                // or at distance 0, count as unreachable.
                float fromExt = float.MaxValue;
                foreach (Vector3 xp in exts)
                    fromExt = Mathf.Min(fromExt, WalkDist(xp, spot));
                if (fromExt == float.MaxValue || fromExt <= 0f)
                {
                    nFar++;
                    continue;
                }
                // When home itself cannot be pathed from (e.g. in the truck), the distance goes
                // through the start points instead.
                float walk = WalkDist(homePos, spot);
                if (walk == float.MaxValue)
                    walk = WalkFromAnyStart(starts, spot, homePos);
                cands.Add(new Cand { Key = roomKeys[ri], Boxes = boxes, Spot = spot, Yaw = yaw, Walk = walk, Area = area, Loose = loose });
            }
            if (cands.Count == 0 && rule + 1 < areaMax.Length)
                Plugin.Log.LogInfo("Creature : [Teleporteur] regle " + rule + " : aucune salle (" + nSize + " taille, " + nNear + " extracteur/camion/depart, " + nDoors + " entrees, " + nNoSpot + " sans place, " + nFar + " inaccessibles) -> regle plus souple");
        }
        // The loop increments once past the rule that produced candidates, so this brings rule
        // back to it for the log.
        rule--;
        if (cands.Count == 0)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] aucune petite salle en cul-de-sac sur cette carte (" + roomSets.Count + " pieces : " + nSize + " trop grandes/petites, " + nNear + " extracteur/camion/depart, " + nDoors + " avec 0 ou plusieurs entrees, " + nNoSpot + " sans place, " + nFar + " inaccessibles) : pas de teleporteur.");
            return;
        }
        // Includes loose candidates even when they are later skipped.
        float maxWalk = 0f;
        foreach (Cand c in cands)
            maxWalk = Mathf.Max(maxWalk, c.Walk);
        Cand pick = null;
        // A loose candidate is considered only when no candidate passed the passage rules.
        bool anyTight = cands.Exists(x => !x.Loose);
        foreach (Cand c in cands)
        {
            if (anyTight && c.Loose)
                continue;
            // Sealed: among rooms at least 80% as far on foot as the farthest, the smallest wins;
            // e.g. walks 100, 90, 60 with areas 30, 15, 10 pick the 15 m² room. Open: the longest
            // walk wins.
            if (sealRoom ? c.Walk >= maxWalk * 0.8f && (pick == null || c.Area < pick.Area) : pick == null || c.Walk > pick.Walk)
                pick = c;
        }
        // A sealed far room counts as sanctuary through its own boxes; an open one only through
        // its circle zone, if any.
        if (sealRoom)
            RoomBoxes.AddRange(pick.Boxes);
        if (truck | beside)
            RoomBoxes.AddRange(truckBoxes);
        // Home scale: 0.85 beside the truck, 0.68 inside it, 1 in the extraction room.
        Pods[0] = new Pod { Pos = homePos, Yaw = homeYaw, Truck = truck | beside, Scale = beside ? BesideScale : truck ? TruckScale : 1f };
        // The beside machine stands outside the truck volumes, so it gets its own circle zone.
        if (beside)
            MakeCircleZone(Pods[0]);
        Pods[1] = new Pod { Pos = pick.Spot, Yaw = pick.Yaw };
        // Sealed rooms need no circle; an open room gets one only when its spot is not loose.
        bool farCircle = !sealRoom && !pick.Loose;
        if (farCircle)
            FarCircle = MakeCircleZone(Pods[1]);
        else if (!sealRoom)
            Plugin.Log.LogWarning("Creature : [Teleporteur] machine lointaine trop pres d'un passage : son cercle n'arrete PAS la creature (anti-blocage)");
        syncData = new float[] { homePos.x, homePos.y, homePos.z, homeYaw, pick.Spot.x, pick.Spot.y, pick.Spot.z, pick.Yaw, pick.Key.x, pick.Key.y, pick.Key.z, beside ? 2f : truck ? 1f : 0f, sealRoom ? 0f : farCircle ? 1f : 2f };
        level = CreatureManager.CurrentLevelId();
        // Tells ExtractionZone that RoomBoxes changed.
        ExtractionZone.Invalidate();
        float extDist = float.MaxValue;
        foreach (Vector3 xp in exts)
            extDist = Mathf.Min(extDist, Vector3.Distance(xp, homePos));
        Plugin.Log.LogInfo("Creature : [Teleporteur] machine " + (beside ? "a cote du camion" : truck ? "dans le camion" : "de la salle de l'extracteur") + " a " + extDist.ToString("0.0") + " m de l'extracteur");
        Plugin.Log.LogInfo(string.Format("Creature : [Teleporteur] ({0} pieces : {1} trop grandes/petites, {2} extracteur/camion/depart, {3} avec 0 ou plusieurs entrees, {4} sans place, {5} inaccessibles) salle choisie ({6}) : {7:0} m2, {8:0} m a pied de l'autre machine (max {9:0}) ({10} candidate(s) sur {11}) ; machines {12} et {13}", roomSets.Count, nSize, nNear, nDoors, nNoSpot, nFar, sealRoom ? "bloquee, regle " + rule : "ouverte", pick.Area, pick.Walk, maxWalk, cands.Count, nChecked, homePos, pick.Spot));
    }

    // Repere du camion : son plus grand volume.
    static Transform TruckRef(List<BoxCollider> truckBoxes)
    {
        // Picks by footprint only (half x times half z); returns null when there are no truck
        // boxes, which disables the saved pose.
        BoxCollider best = null;
        float bestA = -1f;
        foreach (BoxCollider bc in truckBoxes)
        {
            if (!bc)
                continue;
            ExtractionZone.Vol v = ExtractionZone.ToVol(bc);
            float a = v.Half.x * v.Half.z;
            if (a > bestA)
            {
                bestA = a;
                best = bc;
            }
        }
        return best ? best.transform : null;
    }

    // Debug : la machine du camion est posee la ou se tient le joueur.
    internal static string DebugPoseHere()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return "reserve a l'hote";
        PlayerController pc = PlayerController.instance;
        Camera cam = Camera.main;
        Transform tr = TruckRef(TruckBoxes());
        if (!pc || !tr)
            return "camion introuvable";
        // Stores the player's position in the truck box's local frame and the camera yaw relative
        // to the truck, so Place can rebuild the same pose with TransformPoint.
        Vector3 local = tr.InverseTransformPoint(pc.transform.position);
        float yaw = (cam ? cam.transform.eulerAngles.y : pc.transform.eulerAngles.y) - tr.eulerAngles.y;
        Cfg.TelePoseX.Save(local.x);
        Cfg.TelePoseY.Save(local.y);
        Cfg.TelePoseZ.Save(local.z);
        Cfg.TelePoseYaw.Save(yaw);
        Cfg.TelePoseActive.Save(1f);
        Cfg.File?.Save();
        // Clearing placed lets HostEnsure place again immediately on the same level, now using the
        // saved pose.
        placed = false;
        HostEnsure(CreatureManager.I);
        return string.Format("machine du camion placee ici (enregistre : {0:0.0} / {1:0.0} / {2:0.0}, face a ton regard)", local.x, local.y, local.z);
    }

    // Debug : plan bleu de la machine, Confirmer enregistre la pose.
    internal static string DebugPosePlan()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return "reserve a l'hote";
        if (!TruckRef(TruckBoxes()))
            return "camion introuvable";
        // Preview uses the beside-the-truck scale, since a saved pose is always built at
        // BesideScale.
        float s = BesideScale;
        // Vertical scale moves 60% of the way toward the horizontal one, as in the built model:
        // 0.85 gives 0.91.
        float sy = Mathf.Lerp(1f, s, 0.6f);
        Blueprint.Spec spec = new Blueprint.Spec
        {
            Name = "Machine du camion",
            CheckCenter = new Vector3(0f, 1.2f * sy, 0f),
            CheckHalf = new Vector3(1.05f * s, 1.1f * sy, 1.05f * s),
            Build = (t, mat) =>
            {
                Blueprint.Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0.03f, 0f), new Vector3(2.1f * s, 0.03f, 2.1f * s), mat, Vector3.zero);
                float cr = CircleRadius(s);
                Blueprint.Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0.005f, 0f), new Vector3(cr * 2f, 0.004f, cr * 2f), mat, Vector3.zero);
                Vector3[] tops = new Vector3[3];
                for (int i = 0; i < 3; i++)
                {
                    // Pillars sit at 60, 180 and 300 degrees, so the one at 180 is straight behind
                    // the machine and the front stays open.
                    float a = 180f + (i - 1) * 120f;
                    Vector3 off = Quaternion.Euler(0f, a, 0f) * Vector3.forward * 1f * s;
                    Blueprint.Part(t, PrimitiveType.Cube, off + Vector3.up * 1.1f * sy, new Vector3(0.13f * s, 2.2f * sy, 0.13f * s), mat, new Vector3(0f, a, 0f));
                    tops[i] = off + Vector3.up * 2.2f * sy;
                }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = tops[i];
                    Vector3 b = tops[(i + 1) % 3];
                    Blueprint.Part(t, PrimitiveType.Cube, (a + b) * 0.5f, new Vector3(0.09f, 0.09f, Vector3.Distance(a, b)), mat, Vector3.zero).transform.localRotation = Quaternion.LookRotation(b - a);
                }
            },
            Confirm = (pos, yaw) =>
            {
                Transform tr = TruckRef(TruckBoxes());
                if (!tr)
                    return "camion introuvable";
                // Same conversion as DebugPoseHere, with the yaw wrapped into 0 to 360.
                Vector3 local = tr.InverseTransformPoint(pos);
                float rel = yaw - tr.eulerAngles.y;
                Cfg.TelePoseX.Save(local.x);
                Cfg.TelePoseY.Save(local.y);
                Cfg.TelePoseZ.Save(local.z);
                Cfg.TelePoseYaw.Save(Mathf.Repeat(rel, 360f));
                Cfg.TelePoseActive.Save(1f);
                Cfg.File?.Save();
                placed = false;
                HostEnsure(CreatureManager.I);
                return string.Format("machine du camion posee (enregistre : {0:0.00} / {1:0.00} / {2:0.00}, angle {3:0})", local.x, local.y, local.z, Mathf.Repeat(rel, 360f));
            }
        };
        // The current home machine's model is added to the preview's ignore list.
        if (views[0] != null && views[0].Root)
            spec.Ignore.Add(views[0].Root.transform);
        Blueprint.Start(spec);
        return "plan bleu : vise l'endroit voulu";
    }

    internal static string DebugPoseAuto()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return "reserve a l'hote";
        // Turns the saved pose off without deleting it, then places automatically at once.
        Cfg.TelePoseActive.Save(0f);
        Cfg.File?.Save();
        placed = false;
        HostEnsure(CreatureManager.I);
        return "machine du camion : placement automatique";
    }

    static List<BoxCollider> TruckBoxes()
    {
        // Collects every box under every truck room, including inactive ones.
        List<BoxCollider> list = new List<BoxCollider>();
        foreach (RoomVolume r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!r || !r.Truck)
                continue;
            foreach (BoxCollider bc in r.GetComponentsInChildren<BoxCollider>(true))
                if (bc)
                    list.Add(bc);
        }
        return list;
    }

    static float WalkFromAnyStart(List<Vector3> starts, Vector3 spot, Vector3 e0)
    {
        // Shortest walk from some start point to the spot, plus the straight-line distance from
        // that start point to home; e.g. a 40 m path with a start 5 m from home gives 45. With no
        // reachable start, the straight distance from home to the spot is used.
        float best = float.MaxValue;
        foreach (Vector3 s in starts)
        {
            float d1 = WalkDist(s, spot);
            if (d1 >= float.MaxValue)
                continue;
            best = Mathf.Min(best, d1 + Vector3.Distance(s, e0));
        }
        return best < float.MaxValue ? best : Vector3.Distance(e0, spot);
    }

    static float WalkDist(Vector3 a, Vector3 b)
    {
        // Both ends are snapped to navmesh (3 m for the first, 2 m for the second) and only a
        // complete path counts; any failure returns float.MaxValue. The result is the sum of the
        // path's corner-to-corner lengths.
        NavMeshPath path = new NavMeshPath();
        if (!NavMesh.SamplePosition(a, out NavMeshHit ha, 3f, -1) || !NavMesh.SamplePosition(b, out NavMeshHit hb, 2f, -1))
            return float.MaxValue;
        if (!NavMesh.CalculatePath(ha.position, hb.position, -1, path) || path.status != NavMeshPathStatus.PathComplete)
            return float.MaxValue;
        float total = 0f;
        for (int i = 1; i < path.corners.Length; i++)
            total += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        return total;
    }

    /// <summary>
    /// Counters from the last FindSpot try, used only in log lines.
    /// </summary>
    internal static string LastSpotStats = "";
    /// <summary>
    /// Tries relax levels 0, 1 and 2 in order and stops at the first that finds a spot; on total
    /// failure the outputs are zero.
    /// </summary>
    static bool FindSpot(List<ExtractionZone.Vol> vols, Func<Vector3, bool> inside, List<Sanctuary.Opening> openings, List<Vector3> avoid, float avoidR, out Vector3 spot, out float yaw, float sc = 1f, bool needNav = true)
    {
        // trois essais, du plus exigeant au plus souple
        for (int relax = 0; relax < 3; relax++)
            if (FindSpot(vols, inside, openings, avoid, avoidR, relax, sc, needNav, out spot, out yaw))
                return true;
        spot = Vector3.zero;
        yaw = 0f;
        return false;
    }

    // Demi-largeur de la zone du cercle d'une machine
    internal static float CircleRadius(float scale)
    {
        // Half width of a machine's circle zone: 1.9 m at scale 1, about 1.64 m at 0.85.
        return 1.75f * scale + 0.15f;
    }

    static bool BlocksPassage(Vector3 f, float r, List<Vector3> openPts)
    {
        // With fewer than two openings no path runs through the room, so nothing can be blocked.
        if (openPts == null || openPts.Count < 2)
            return false;
        NavMeshPath p = new NavMeshPath();
        for (int i = 0; i < openPts.Count; i++)
            for (int j = i + 1; j < openPts.Count; j++)
            {
                if (!NavMesh.CalculatePath(openPts[i], openPts[j], -1, p) || p.status != NavMeshPathStatus.PathComplete)
                    continue;
                // Each path segment is sampled at most every 0.4 m: a 1 m segment gives n=3 and
                // four samples. A sample more than 2 m above or below the spot is ignored;
                // otherwise being within r horizontally counts as blocking.
                Vector3[] c = p.corners;
                for (int k = 0; k + 1 < c.Length; k++)
                {
                    float len = Vector3.Distance(c[k], c[k + 1]);
                    int n = Mathf.Max(1, Mathf.CeilToInt(len / 0.4f));
                    for (int s = 0; s <= n; s++)
                    {
                        Vector3 q = Vector3.Lerp(c[k], c[k + 1], s / (float)n);
                        if (Mathf.Abs(q.y - f.y) > 2f)
                            continue;
                        q.y = f.y;
                        if (Vector3.Distance(q, f) < r)
                            return true;
                    }
                }
            }
        return false;
    }

    static Vector3 OpenDir(Vector3 f, Vector3 from)
    {
        // The base direction points away from the reference; when the spot is within 0.1 m of it,
        // world forward is used.
        Vector3 fwd = f - from;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
        int mask = LayerMask.GetMask("Default");
        Vector3 best = fwd;
        float bestScore = -1f;
        for (int i = 0; i < 8; i++)
        {
            Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * fwd;
            // Each of eight directions, 45 degrees apart, scores its free distance at 1.1 m height
            // (capped at 6 m) plus 0.8 times its alignment with the base: straight away with 3 m
            // free scores 3.8, straight back with 6 m free scores 5.2 and wins.
            float clear = (Physics.Raycast(f + Vector3.up * 1.1f, d, out RaycastHit h, 6f, mask, QueryTriggerInteraction.Ignore) ? h.distance : 6f) + Vector3.Dot(d, fwd) * 0.8f;
            if (clear > bestScore)
            {
                bestScore = clear;
                best = d;
            }
        }
        return best;
    }

    static bool FindSpot(List<ExtractionZone.Vol> vols, Func<Vector3, bool> inside, List<Sanctuary.Opening> openings, List<Vector3> avoid, float avoidR, int relax, float sc, bool needNav, out Vector3 spot, out float yaw)
    {
        // Thresholds loosen with relax: capsule radius, radius of the ring that must stay inside,
        // edge margin of the grid and minimum distance from an opening. At relax 0 and scale 1
        // they are 1, 1.25, 1.1 and 2.2 m.
        float pasY = relax == 1 ? BesideScale : relax == 0 ? 1f : 0.7f; // rayon du volume libre de la machine
        float tolY = relax == 1 ? 1f : relax == 0 ? 1.25f : 0.8f;        // rayon qui doit rester dans la salle
        float footM = relax == 0 ? 1.1f : 0.8f;    // marge des pieds : cercle sur sol complet
        float ecartM = relax == 0 ? 2.2f : relax == 1 ? 1.7f : 1.3f; // distance mini a une entree
        pasY *= sc;
        tolY *= sc;
        footM *= sc;
        ecartM *= sc;
        // Never lowers the opening distance below the caller's override minus 0.3 m per relax
        // step.
        if (openMinOverride > 0f)
            ecartM = Mathf.Max(ecartM, openMinOverride - relax * 0.3f);
        // Top of the clearance capsule: 2 m at scale 1, about 1.62 m at 0.68.
        float haloR = 2f * Mathf.Lerp(1f, sc, 0.6f);
        // Distance from the avoid points shrinks with relax: 4.5 m gives 4.5, 3.825 and 3.15.
        float keepR = avoidR * (relax == 0 ? 1f : relax == 1 ? BesideScale : 0.7f);
        int nGrid = 0, nSol = 0, nInside = 0, nMarge = 0, nNav = 0, nClear = 0, nEcart = 0, nLoin = 0, nFace = 0;
        spot = Vector3.zero;
        yaw = 0f;
        // Built once. It covers grabbable object layers as well as Default, so props on the floor
        // also make a spot unusable.
        if (clearMask == -1)
            clearMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
        int mask = LayerMask.GetMask("Default");
        float best = float.MaxValue;
        bool found = false;
        // centre des volumes et sol le plus bas
        Vector3 mean = Vector3.zero;
        foreach (ExtractionZone.Vol v in vols)
            mean += v.C;
        mean /= Mathf.Max(1, vols.Count);
        // Lowest floor among the volumes, used below to prefer low spots when no navmesh is
        // required.
        float floorY = float.MaxValue;
        foreach (ExtractionZone.Vol v in vols)
        {
            ExtractionZone.Vol v0 = v;
            floorY = Mathf.Min(floorY, v0.C.y - v0.Half.y);
        }
        foreach (ExtractionZone.Vol v in vols)
        {
            ExtractionZone.Vol v0 = v;
            float y0 = v0.C.y - v0.Half.y;
            // Grid with 0.4 m steps, inset by footM from every box edge; a box narrower than
            // 2*footM along an axis yields no points there. The 0.001 lets the last step land
            // exactly on the inset edge.
            for (float x = -v0.Half.x + footM; x <= v0.Half.x - footM + 0.001f; x += 0.4f)
                for (float z = -v0.Half.z + footM; z <= v0.Half.z - footM + 0.001f; z += 0.4f)
                {
                    nGrid++;
                    Vector3 from = v0.C + v0.X * x + v0.Z * z;
                    // Ray from 1.4 m above the box bottom, 2.4 m long; a hit more than 0.9 m from
                    // the box bottom, or tilted more than 10 degrees, is skipped.
                    from.y = y0 + 1.4f;
                    if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 2.4f, mask, QueryTriggerInteraction.Ignore))
                        continue;
                    Vector3 f = hit.point;
                    if (Mathf.Abs(f.y - y0) > 0.9f || Vector3.Angle(hit.normal, Vector3.up) > 10f)
                        continue;
                    nSol++;
                    // Inside tests are made 0.5 m above the floor, first at the center and then at
                    // eight points on a ring of radius tolY.
                    if (!inside(f + Vector3.up * 0.5f))
                        continue;
                    nInside++;
                    bool allIn = true;
                    for (int d = 0; d < 8 && allIn; d++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward * tolY;
                        if (!inside(f + dir + Vector3.up * 0.5f))
                            allIn = false;
                    }
                    if (!allIn)
                        continue;
                    // sol plat sous tout le socle
                    bool dalle = true;
                    // Flat floor: rays at 0.575 and 1.15 m (times sc) in twelve directions, 30
                    // degrees apart, must all hit within 4 cm of the center height, 24 rays in
                    // all.
                    for (int p = 0; p < 12 && dalle; p++)
                    {
                        Vector3 o = Quaternion.Euler(0f, p * 30f, 0f) * Vector3.forward * (1.15f * sc);
                        for (float w = 0.5f; w <= 1.001f && dalle; w += 0.5f)
                        {
                            Vector3 pt = f + o * w + Vector3.up * 0.6f;
                            if (!Physics.Raycast(pt, Vector3.down, out RaycastHit ihh, 1.2f, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(ihh.point.y - f.y) > 0.04f)
                                dalle = false;
                        }
                    }
                    if (!dalle)
                        continue;
                    nMarge++;
                    // Required for the extraction room, beside-truck and far-room spots; the truck
                    // search turns it off.
                    if (needNav && !NavMesh.SamplePosition(f, out NavMeshHit nh, 0.5f, -1))
                        continue;
                    nNav++;
                    // le volume de la machine ne touche rien
                    if (Physics.CheckCapsule(f + Vector3.up * (0.15f + pasY), f + Vector3.up * haloR, pasY, clearMask, QueryTriggerInteraction.Ignore))
                        continue;
                    nClear++;
                    float doorDist = 99f;
                    Vector3 openDir = Vector3.forward;
                    // The nearest opening, measured horizontally, both sets the distance check and
                    // becomes the direction the machine faces.
                    foreach (Sanctuary.Opening o in openings)
                    {
                        Sanctuary.Opening o0 = o;
                        float d0 = Vector3.Distance(new Vector3(o0.Center.x, f.y, o0.Center.z), f);
                        if (d0 < doorDist)
                        {
                            doorDist = d0;
                            openDir = o0.Center - f;
                        }
                    }
                    if (doorDist < ecartM)
                        continue;
                    nEcart++;
                    // Every avoid point must be at least keepR away horizontally.
                    if (avoid != null)
                    {
                        bool bloque = false;
                        foreach (Vector3 a in avoid)
                            if (Vector3.Distance(new Vector3(a.x, f.y, a.z), f) < keepR)
                            {
                                bloque = true;
                                break;
                            }
                        if (bloque)
                            continue;
                    }
                    nLoin++;
                    openDir.y = 0f;
                    Vector3 fwd = openDir.sqrMagnitude > 0.01f ? openDir.normalized : Vector3.forward;
                    if (faceFrom.HasValue && openings.Count == 0)
                        fwd = OpenDir(f, faceFrom.Value); // pas d'entree comptee : dos au point de reference
                    // The point where a player stands in front of the machine, at the same
                    // distance used for dropped orbs.
                    Vector3 ext = f + fwd * (1.35f * sc + 0.1f);
                    // With navmesh it must lie on navmesh within 0.6 m; without it, it must be
                    // inside the volumes with a free 0.3 m capsule from 0.5 to 1.6 m.
                    bool porte2 = needNav ? !NavMesh.SamplePosition(ext, out nh, 0.6f, -1) : !inside(ext + Vector3.up * 0.5f) || Physics.CheckCapsule(ext + Vector3.up * 0.5f, ext + Vector3.up * 1.6f, 0.3f, clearMask, QueryTriggerInteraction.Ignore);
                    if (porte2) // il faut pouvoir se tenir devant la machine
                        continue;
                    nFace++;
                    // preference : pres du centre (et au plus bas sans nav)
                    float score = Vector3.Distance(new Vector3(mean.x, f.y, mean.z), f);
                    // Without navmesh, every metre above the lowest floor adds 20: a spot on a 0.5
                    // m step costs 10, more than sitting 10 m from the center would add.
                    if (!needNav)
                        score += (f.y - floorY) * 20f;
                    if (spotScore != null)
                    {
                        // score impose par l'appelant
                        score = spotScore(f);
                        // A caller's score replaces the default one, height term included.
                        if (score == float.MaxValue)
                            continue;
                    }
                    if (avoid != null && avoid.Count > 0)
                    {
                        float dmin = float.MaxValue;
                        foreach (Vector3 a in avoid)
                            dmin = Mathf.Min(dmin, Vector3.Distance(new Vector3(a.x, f.y, a.z), f));
                        // With avoid points, distance from the nearest one dominates and the base
                        // score becomes a small tie-break: at 6 m from center and 5 m from an
                        // extractor the score is -4.1, at 2 m and 8 m it is -7.7, so the second
                        // wins.
                        score = -dmin + score * 0.15f;
                    }
                    if (score < best)
                    {
                        best = score;
                        spot = f;
                        // Yaw of the facing direction, matching what Pod.Fwd rebuilds from it.
                        yaw = Quaternion.LookRotation(fwd).eulerAngles.y;
                        found = true;
                    }
                }
        }
        // Overwritten by each try, so after the wrapper the stats describe the last try made.
        LastSpotStats = "essai " + relax + " : grille " + nGrid + ", sol " + nSol + ", dans " + nInside + ", marge " + nMarge + ", nav " + nNav + ", degage " + nClear + ", loin entree " + nEcart + ", loin extracteur " + nLoin + ", devant " + nFace;
        return found;
    }

    static void ClearState()
    {
        // Clears placement and visuals on host and client alike, but not host arbitration (placed,
        // cdUntil, carries); ExtractionZone is refreshed only if some boxes were registered.
        bool hadBoxes = RoomBoxes.Count > 0;
        Pods[0] = Pods[1] = null;
        RoomBoxes.Clear();
        CircleBoxes.Clear();
        FarCircle = null;
        foreach (GameObject z in circleZones)
            if (z)
                UnityEngine.Object.Destroy(z);
        circleZones.Clear();
        cdLeft = 0f;
        DestroyViews();
        // RoomBoxes has already been emptied, so hadBoxes records its state from before the clear.
        if (hadBoxes)
            ExtractionZone.Invalidate();
    }

    // Retour au hub : tout efface, machines remises a zero
    internal static void ClearAll()
    {
        // Resets the local charge first, so no request is pending across the hub.
        AbortLocal();
        ClearState();
        level = null;
        // Only the host forgets placement, so the next level gets a fresh placement instead of the
        // old one.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            placed = false;
            carries.Clear();
            quietUntil.Clear();
            syncData = null;
        }
    }

    // ---- Evenement ----
    internal static void OnEvent(CreatureManager m, object[] a)
    {
        // a[0] is the code; KState carries placement and cooldown, KPass carries one pass
        // decision. Messages for another level are ignored.
        int code = (int)a[0];
        if (code == KState)
        {
            string lv = (string)a[1];
            if (lv != CreatureManager.CurrentLevelId())
                return;
            float[] d = (float[])a[2];
            cdLeft = (float)a[3];
            cdAt = Time.time;
            // The sleep flag is optional and read only when it arrives as an int equal to 1;
            // otherwise the machines count as awake.
            asleepNet = a.Length > 4 && a[4] is int ina && ina == 1;
            // The host owns Pods already, so it only records the level and keeps its own state.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                level = lv;
                return;
            }
            // Fewer than eight floats means nothing is placed, so any previous machines are
            // removed.
            if (d.Length < 8)
            {
                if (Ready || RoomBoxes.Count > 0)
                    ClearState();
                level = lv;
                return;
            }
            Vector3 posK = new Vector3(d[0], d[1], d[2]);
            Vector3 posV = new Vector3(d[4], d[5], d[6]);
            // Same level and the same positions and home yaw means the machines are already
            // built, so nothing is rebuilt. The cooldown above was still refreshed.
            if (level == lv && Ready && (Pods[1].Pos - posV).sqrMagnitude < 0.01f && (Pods[0].Pos - posK).sqrMagnitude < 0.01f && Mathf.Abs(Mathf.DeltaAngle(Pods[0].Yaw, d[3])) < 0.01f)
                return; // deja les memes ; le chrono reste a jour
            // Anything that differs from the built pair is rebuilt from scratch.
            ClearState();
            level = lv;
            // Kind 1 (truck) and 2 (beside) both make truck true; only 2 makes beside true,
            // matching syncData[11].
            bool truck = d.Length >= 12 && d[11] > 0.5f;
            bool beside = d.Length >= 12 && d[11] > 1.5f;
            Pods[0] = new Pod { Pos = posK, Yaw = d[3], Truck = truck, Scale = beside ? BesideScale : truck ? TruckScale : 1f };
            Pods[1] = new Pod { Pos = posV, Yaw = d[7] };
            // Mode 0 or a short array rebuilds a sealed far room through FindRoom, mode 1 only
            // adds the far circle, and mode 2 adds nothing for the far room.
            if (d.Length < 13 || d[12] <= 1.5f)
            {
                if (d.Length >= 13 && d[12] > 0.5f)
                    FarCircle = MakeCircleZone(Pods[1]); // salle ouverte : seul le cercle compte
                else
                    FindRoom(posV, d.Length >= 11 ? new Vector3(d[8], d[9], d[10]) : posV);
            }
            // The same truck boxes the host added, found locally.
            if (truck)
                RoomBoxes.AddRange(TruckBoxes());
            if (beside)
                MakeCircleZone(Pods[0]);
            ExtractionZone.Invalidate();
        }
        else if (code == KPass)
        {
            // Visual and sound effects are skipped on the creature's own client; the answer is
            // applied to the local player only when the actor is this client.
            int actor = (int)a[1];
            int from = (int)a[2];
            bool ok = (int)a[3] == 1;
            cdLeft = (float)a[4];
            cdAt = Time.time;
            if (ok && Ready && from >= 0 && from < 2 && !m.IsLocalCreature)
            {
                // les deux machines s'illuminent au passage
                Burst(from);
                Burst(1 - from);
                // The player who passed gets a non-positional whoosh in LocalAnswer instead of
                // these two 3D ones.
                if (actor != Net.LocalActor)
                {
                    Sfx3D.Play(Sfx.Whoosh, Pods[from].Pos + Vector3.up, 0.8f, 10f);
                    Sfx3D.Play(Sfx.Whoosh, Pods[1 - from].Pos + Vector3.up, 0.8f, 10f);
                }
            }
            // The destination is optional; without it LocalAnswer computes its own exit point.
            if (actor == Net.LocalActor)
                LocalAnswer(m, from, ok, a.Length > 5 && a[5] is Vector3 dv ? dv : (Vector3?)null);
        }
    }

    static void FindRoom(Vector3 spot, Vector3 keyPos)
    {
        // Rebuilds RoomBoxes from the room that contains the far spot and whose position is
        // closest to the host's room key; if none contains the spot, RoomBoxes stays empty and a
        // warning is logged.
        RoomBoxes.Clear();
        RoomVolume best = null;
        float bestD = float.MaxValue;
        foreach (RoomVolume r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!r || r.Truck || r.Extraction)
                continue;
            bool inRoom = false;
            foreach (BoxCollider bc in r.GetComponentsInChildren<BoxCollider>(true))
                if (ExtractionZone.BoxHas(bc, spot + Vector3.up * 0.5f, 0f))
                {
                    inRoom = true;
                    break;
                }
            if (!inRoom)
                continue;
            // Several rooms may contain the spot; the key chooses between them.
            float d = (r.transform.position - keyPos).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = r;
            }
        }
        if (!best)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] salle de la machine introuvable chez moi.");
            return;
        }
        foreach (BoxCollider bc in best.GetComponentsInChildren<BoxCollider>(true))
            if (bc)
                RoomBoxes.Add(bc);
    }

    // ---- Joueur ----
    internal static int OnPad = -1;
    /// <summary>
    /// Nearest pad within 3.5 m, or the pad stood on; NearDist is its horizontal distance, 99 when
    /// none.
    /// </summary>
    internal static int NearPod = -1;
    internal static float NearDist = 99f;
    /// <summary>
    /// Local charge from 0 to 1, also read by LateUpdate to brighten the machine being charged.
    /// </summary>
    internal static float Charge;
    /// <summary>
    /// True between firing a request and receiving the answer.
    /// </summary>
    static bool waiting;
    static float requestAt = -9f;
    /// <summary>
    /// False after a pass or a refusal; LocalUpdate re-arms only when the player is off every pad.
    /// </summary>
    static bool armed = true;

    /// <summary>
    /// AutoRoleWas holds the SoloHumain value restored when the test ends.
    /// </summary>
    internal static bool AutoTest;
    internal static bool AutoRoleWas;
    static float autoT0 = -1f;
    static float autoNext;
    /// <summary>
    /// Steps run in the order 0, 10, 1, 2, 3, 4, 5, 6, 7, 8, 11, 12, 15, 13, 14, then any value
    /// with no case, such as 9, ends the test.
    /// </summary>
    static int autoStep;
    static bool autoArrived;

    // Scenes du test automatique : devant la 2e machine, passage, arrivee,
    // retour dans un cercle pendant la recharge, ecran de l'extracteur, livre, fin.
    static void Auto(CreatureManager m)
    {
        // Runs only for a non-creature player with machines ready; the tutorial is stopped first
        // and the sequence resumes on a later frame.
        if (!AutoTest || !m.Active || !Ready || m.IsLocalCreature)
            return;
        PlayerController pc = PlayerController.instance;
        if (!pc)
            return;
        // le tutoriel s'arrete d'abord
        if (TutoPlayer.Playing)
        {
            TutoPlayer.Stop();
            return;
        }
        float now = Time.time;
        // The first call only starts the clock; the first step runs 12 s later.
        if (autoT0 < 0f)
        {
            autoT0 = now;
            autoNext = now + 12f;
            Plugin.Log.LogInfo("Creature : [test tele] debut : " + DebugLine());
        }
        // En attente du passage : le joueur reste sur le cercle de la 2e machine.
        if (autoStep == 2 && !autoArrived)
        {
            // The player is pinned on the far circle every frame so LocalUpdate keeps charging,
            // until LocalAnswer sets autoArrived.
            Vector3 hold = Pods[1].Pos + Vector3.up * 0.1f;
            pc.transform.position = hold;
            if (pc.rb)
            {
                pc.rb.position = hold;
                pc.rb.linearVelocity = Vector3.zero;
            }
            // Gives up 8 s after the step was due and jumps to the ending.
            if (now > autoNext + 8f)
            {
                Plugin.Log.LogWarning("Creature : [test tele] ECHEC : pas parti (charge " + Charge.ToString("0.00") + ", cercle " + OnPad + ", recharge " + Cooldown.ToString("0") + ")");
                autoStep = 9;
            }
            return;
        }
        if (now < autoNext)
            return;
        // Cases are listed in code order, not in run order; each sets the next step and its delay.
        switch (autoStep)
        {
            case 0:
                {
                    // quelques pas devant la machine du 2e sanctuaire
                    Vector3 pos = Pods[1].Pos + Pods[1].Fwd * 2.6f + Vector3.up * 0.2f;
                    pc.transform.position = pos;
                    if (pc.rb)
                    {
                        pc.rb.position = pos;
                        pc.rb.linearVelocity = Vector3.zero;
                    }
                    // regard sur le socle
                    Vector3 to = Pods[1].Pos + Vector3.up * 0.1f - (pos + Vector3.up * 1.5f);
                    try
                    {
                        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(to.normalized), true);
                    }
                    catch
                    {
                    }
                    autoStep = 10;
                    autoNext = now + 2.5f;
                    return;
                }
            case 10:
                QuickStart.Shot("tele_0_socle");
                DebugGoTo(1);
                Aim(-Pods[1].Fwd);
                Plugin.Log.LogInfo("Creature : [test tele] devant la machine du 2e sanctuaire");
                autoStep = 1;
                autoNext = now + 3f;
                return;
            case 1:
                QuickStart.Shot("tele_1_machine_salle");
                autoStep = 2;
                autoNext = now + 1f;
                autoArrived = false;
                return;
            case 3:
                Plugin.Log.LogInfo("Creature : [test tele] arrive a " + pc.transform.position + ", a " + Vector3.Distance(pc.transform.position, Pods[0].Pos).ToString("0.0") + " m de la machine " + (InTruck ? "du camion" : "de l'extracteur") + ", cercle " + OnPad + " ; recharge " + Cooldown.ToString("0") + " s");
                QuickStart.Shot("tele_2_arrivee_extracteur");
                autoStep = 4;
                autoNext = now + 1f;
                return;
            case 4:
                Aim(-Pods[0].Fwd);
                autoStep = 5;
                autoNext = now + 1.5f;
                return;
            case 5:
                QuickStart.Shot("tele_3_machine_extracteur");
                {
                    // rentrer dans le cercle pendant la recharge : pas de depart
                    Vector3 pos = Pods[0].Pos + Vector3.up * 0.1f;
                    pc.transform.position = pos;
                    if (pc.rb)
                    {
                        pc.rb.position = pos;
                        pc.rb.linearVelocity = Vector3.zero;
                    }
                }
                autoStep = 6;
                autoNext = now + 2f;
                return;
            case 6:
                Plugin.Log.LogInfo("Creature : [test tele] de retour dans un cercle pendant la recharge : cercle " + OnPad + ", charge " + Charge.ToString("0.00") + ", recharge " + Cooldown.ToString("0") + " s (attendu : pas de depart)");
                QuickStart.Shot("tele_4_recharge");
                autoStep = 7;
                autoNext = now + 0.5f;
                return;
            case 7:
                // l'ecran de l'extracteur : devant le panneau, regard sur lui
                if (ExtractorFace.DebugView(out Vector3 tp, out Vector3 tl))
                {
                    pc.transform.position = tp;
                    if (pc.rb)
                    {
                        pc.rb.position = tp;
                        pc.rb.linearVelocity = Vector3.zero;
                    }
                    try
                    {
                        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation((tl - (tp + Vector3.up * 1.5f)).normalized), true);
                    }
                    catch
                    {
                    }
                }
                else
                    Plugin.Log.LogWarning("Creature : [test tele] pas d'ecran d'extracteur trouve");
                autoStep = 8;
                autoNext = now + 2.5f;
                return;
            case 8:
                QuickStart.Shot("tele_5_ecran_extracteur");
                autoStep = 11;
                autoNext = now + 0.5f;
                return;
            case 11:
                // devant le livre du niveau
                if (LoreBook.Has)
                {
                    Vector3 dir = Quaternion.Euler(0f, LoreBook.Yaw, 0f) * Vector3.forward;
                    Vector3 pos = LoreBook.Pos + dir * 1.3f + Vector3.up * 0.1f;
                    pc.transform.position = pos;
                    if (pc.rb)
                    {
                        pc.rb.position = pos;
                        pc.rb.linearVelocity = Vector3.zero;
                    }
                    try
                    {
                        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation((LoreBook.BookPoint - (pos + Vector3.up * 1.5f)).normalized), true);
                    }
                    catch
                    {
                    }
                    autoStep = 12;
                    autoNext = now + 2.5f;
                }
                else
                {
                    Plugin.Log.LogWarning("Creature : [test tele] pas de livre sur cette carte");
                    autoStep = 9;
                    autoNext = now;
                }
                return;
            case 12:
                QuickStart.Shot("tele_6_livre");
                Plugin.Log.LogInfo("Creature : [test tele] devant le livre : invite " + LoreBook.CanOpen);
                autoStep = 15;
                autoNext = now + 1f;
                return;
            case 15:
                // Opens the book directly with timestamps one second in the past so its opening
                // animation is already complete.
                LoreBook.Reading = true;
                LoreBook.Spread = 0;
                LoreBook.OpenedAt = LoreBook.TurnedAt = Time.unscaledTime - 1f;
                autoStep = 13;
                autoNext = now + 1f;
                return;
            case 13:
                QuickStart.Shot("tele_7_livre_ouvert");
                LoreBook.Spread = 4;
                LoreBook.TurnedAt = Time.unscaledTime - 1f;
                autoStep = 14;
                autoNext = now + 1f;
                return;
            case 14:
                QuickStart.Shot("tele_8_livre_fin");
                LoreBook.Close();
                autoStep = 9;
                autoNext = now + 0.5f;
                return;
            // Reached from step 9 and ends the test.
            default:
                Plugin.Log.LogInfo("Creature : [test tele] FIN");
                AutoTest = false;
                if (Cfg.SoloHumain != null)
                    Cfg.SoloHumain.Value = AutoRoleWas;
                return;
        }
    }

    internal static void LocalUpdate(CreatureManager m)
    {
        try
        {
            // A failing test step only stops the test; the normal pad logic below still runs.
            Auto(m);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [test tele] " + e.Message);
            AutoTest = false;
        }
        // Recomputed every frame; they stay reset when the teleporter is unusable.
        OnPad = NearPod = -1;
        NearDist = 99f;
        PlayerAvatar player = PlayerAvatar.instance;
        PlayerController pc = PlayerController.instance;
        // Unusable while the level id differs from the one the machines were built for, which
        // covers a client whose state has not caught up yet.
        bool usable = m.Active && Enabled && Ready && !m.IsLocalCreature && player && pc && !player.isDisabled && !RatHoles.Busy && !RatBalls.IsRiding(Net.LocalActor) && level == CreatureManager.CurrentLevelId();
        if (!usable)
        {
            Charge = 0f;
            StopHum();
            return;
        }
        Vector3 bp = pc.transform.position;
        // Pads more than 1.4 m above or below are ignored. Inside PadR and within the -0.45 to 0.8
        // m band the player is on that pad; otherwise the nearest pad within 3.5 m is remembered.
        for (int i = 0; i < 2; i++)
        {
            Vector3 d = bp - Pods[i].Pos;
            bool inBand = d.y > -0.45f && d.y < 0.8f;
            if (Mathf.Abs(d.y) > 1.4f)
                continue;
            d.y = 0f;
            float h = d.magnitude;
            if (h < Pods[i].PadR && inBand)
            {
                OnPad = i;
                NearDist = h;
            }
            else if (h < 3.5f && h < NearDist)
            {
                NearPod = i;
                NearDist = h;
            }
        }
        // Off every pad: re-armed, any pending request dropped, and the charge drains at 3 per
        // second, so 0.6 empties in 0.2 s while the hum fades with it.
        if (OnPad < 0)
        {
            armed = true;
            waiting = false;
            Charge = Mathf.MoveTowards(Charge, 0f, Time.deltaTime * 3f);
            if (Charge <= 0f)
                StopHum();
            else
                Hum(Charge);
            return;
        }
        NearPod = OnPad;
        // Disarmed players, a running cooldown or sleeping machines hold the charge at zero.
        if (!armed || Cooldown > 0f || Asleep)
        {
            Charge = 0f;
            StopHum();
            return;
        }
        // Remote clients wait for the host's answer for as long as it takes; the host and solo
        // play give up after 2.5 s and can charge again.
        bool needAck = Net.Multi && !m.IsHost;
        if (waiting && (needAck || Time.time - requestAt < 2.5f))
        {
            Hum(1f);
            return;
        }
        waiting = false; // delai depasse : de nouveau pret (evite le gel)
        // Same rate as HostDetectRemote: TeleCharge seconds, at least 0.3.
        Charge = Mathf.MoveTowards(Charge, 1f, Time.deltaTime / Mathf.Max(0.3f, Cfg.TeleCharge.V));
        Hum(Charge);
        if (Charge >= 1f)
        {
            waiting = true;
            requestAt = Time.time;
            // Only the host or solo game sends the request; a remote client fires nothing because
            // the host already charges it through HostDetectRemote.
            if (!needAck)
                Net.Send(199, new float[] { RReq, OnPad }, 0, true);
            else
                Plugin.Log.LogInfo("Creature : [Teleporteur] cercle charge, j'attends l'hote");
        }
    }

    static void LocalAnswer(CreatureManager m, int from, bool ok, Vector3? dest)
    {
        Plugin.Log.LogInfo("Creature : [Teleporteur] reponse de l'hote : machine " + from + ", " + (ok ? "OK" : "refuse"));
        // The answer ends the wait whatever it says.
        waiting = false;
        Charge = 0f;
        StopHum();
        // A refusal disarms the player until they leave the circle, so no new charge starts while
        // the cooldown runs.
        if (!ok)
        {
            armed = false;
            Hud.Message("Le teleporteur se recharge...", 2f);
            return;
        }
        PlayerAvatar player = PlayerAvatar.instance;
        PlayerController pc = PlayerController.instance;
        if (!player || !pc || !Ready)
            return;
        // L'objet tenu est lache avant le transfert (l'hote emmene les poupees).

        PhysGrabber pg = player.physGrabber;
        // The held object is released before the move; if it is an orb, the host already queued it
        // for delivery 0.35 s later.
        PhysGrabObject gr = pg && pg.grabbed ? pg.grabbedPhysGrabObject : null;
        if (gr)
        {
            try
            {
                pg.ReleaseObject(gr.photonView ? gr.photonView.ViewID : -1, 0.1f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Teleporteur] lacher impossible : " + e.Message);
            }
        }
        // The exit machine, used for the facing direction.
        Pod dest2 = Pods[1 - from];
        // sortie donnee par l'hote, sinon calculee ici
        Vector3 env = dest.HasValue ? dest.Value : Arrival(1 - from);
        // Moves both the transform and the rigidbody so physics does not pull the player back.
        pc.transform.position = env;
        if (pc.rb)
        {
            pc.rb.position = env;
            pc.rb.linearVelocity = Vector3.zero;
        }
        // Keeps the arrival circle from charging until the player steps off it.
        armed = false; // desarme jusqu'a sortir du nouveau cercle
        Aim(dest2.Fwd); // regard dans l'axe de la machine de sortie
        FlashAt = Time.unscaledTime;
        // Lets the auto test continue to its arrival step.
        if (AutoTest && autoStep == 2)
        {
            autoArrived = true;
            autoStep = 3;
            autoNext = Time.time + 1.5f;
        }
        Sfx.Play(Sfx.Whoosh, 0.9f);
        // The doll note is added only when the released object was an orb.
        bool carried = gr && Orbs.IsOrb(gr.name);
        Hud.Message(from == 0 ? "Teleporte dans l'autre sanctuaire" + (carried ? " (ta " + Dolls.Word(false) + " est devant toi)" : "") : "Teleporte dans " + Home + (carried ? " : ta " + Dolls.Word(false) + " est devant toi" : ""), 3f);
    }

    static void Aim(Vector3 dir)
    {
        // Horizontal only; near-zero directions and a missing camera aim are ignored, and a
        // failing aim call is swallowed.
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f || !CameraAim.Instance)
            return;
        try
        {
            CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(dir.normalized), true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears any pending request and leaves the player armed.
    /// </summary>
    internal static void AbortLocal()
    {
        waiting = false;
        Charge = 0f;
        armed = true;
        StopHum();
    }

    // ---- Son : bourdonnement pendant la charge ----
    static AudioSource hum;
    /// <summary>
    /// Built once and kept for the rest of the session.
    /// </summary>
    static AudioClip humClip;

    /// <summary>
    /// k from 0 to 1 sets pitch 0.7 to 1.6 and volume 0.12 to 0.42. The source is created on first
    /// use, kept across scenes, looping and non-spatial; if creating it fails, no sound plays this
    /// call.
    /// </summary>
    static void Hum(float k)
    {
        if (!hum)
        {
            try
            {
                if (!humClip)
                    humClip = MakeHum();
                GameObject go = new GameObject("CreatureTeleporteurCharge");
                UnityEngine.Object.DontDestroyOnLoad(go);
                hum = go.AddComponent<AudioSource>();
                hum.clip = humClip;
                hum.loop = true;
                hum.spatialBlend = 0f;
                hum.playOnAwake = false;
                hum.outputAudioMixerGroup = GeneratorModel.Mixer();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Teleporteur] son impossible : " + e.Message);
                return;
            }
        }
        if (!hum.isPlaying)
            hum.Play();
        hum.pitch = 0.7f + k * 0.9f;
        hum.volume = 0.12f + k * 0.3f;
    }

    /// <summary>
    /// Stops playback but keeps the source for the next charge.
    /// </summary>
    static void StopHum()
    {
        if (hum && hum.isPlaying)
            hum.Stop();
    }

    /// <summary>
    /// One second of mono samples at 44100 Hz: four sines with weights 0.45, 0.25, 0.12 and 0.06
    /// (peak at most 0.88), a slow gain swing between 0.6 and 1.0, then a factor of 0.6.
    /// </summary>
    static AudioClip MakeHum()
    {
        int n = 44100;
        float[] s = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / 44100f;
            float v = Mathf.Sin(691.1504f * t) * 0.45f + Mathf.Sin(1382.3008f * t) * 0.25f + Mathf.Sin(2079.7344f * t) * 0.12f + Mathf.Sin(4159.4688f * t) * 0.06f; // 110 Hz et ses harmoniques
            v *= 0.8f + 0.2f * Mathf.Sin(37.699112f * t);
            s[i] = v * 0.6f;
        }
        AudioClip c = AudioClip.Create("creature_teleporteur", n, 1, 44100, false);
        c.SetData(s, 0);
        c.hideFlags = HideFlags.HideAndDontSave;
        return c;
    }

    // ---- Vue : socle de pierre, trois piliers de bois, anneau dore ----
    static readonly View[] views = new View[2];

    /// <summary>
    /// One View per pod, same index as Pods.
    /// </summary>
    static View Build(Pod pod, bool dark = false)
    {
        // The textured model is preferred; on any failure the primitive fallback below is built,
        // and if that throws too the result is null and LateUpdate tries again next frame.
        if (TeleArt.Ready)
        {
            View a = BuildArt(pod, dark);
            if (a != null)
                return a;
        }
        try
        {
            if (!stoneMat)
                stoneMat = Std(new Color(0.24f, 0.23f, 0.22f), 0.15f, 0f);
            if (!woodMat)
                woodMat = Std(new Color(0.36f, 0.22f, 0.12f), 0.2f, 0f);
            if (!brassMat)
                brassMat = Std(new Color(0.78f, 0.6f, 0.3f), 0.65f, 0.8f);
            View v = new View();
            GameObject root = new GameObject("CreatureTeleporteur");
            // racine a l'echelle de la machine
            root.transform.SetPositionAndRotation(pod.Pos, Quaternion.Euler(0f, pod.Yaw, 0f));
            // Same scaling as BuildArt: full scale across, 60% of it in height, e.g. 0.68 across
            // gives 0.808 in height.
            root.transform.localScale = new Vector3(pod.Scale, Mathf.Lerp(1f, pod.Scale, 0.6f), pod.Scale);
            v.Root = root;
            Transform r = root.transform;
            // socle : disque de pierre, une gravure de cuivre, disque lumineux
            Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 0.03f, 0f), new Vector3(2.1f, 0.03f, 2.1f), stoneMat);
            Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 0.045f, 0f), new Vector3(1.86f, 0.02f, 1.86f), brassMat);
            // A new glow material per build, so each machine's emission can change on its own.
            Material glow = Std(new Color(0.25f, 0.2f, 0.12f), 0.4f, 0f);
            if (glow)
            {
                glow.EnableKeyword("_EMISSION");
                glow.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 0.05f, 0f), new Vector3(1.62f, 0.02f, 1.62f), glow);
            Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 0.055f, 0f), new Vector3(1.2f, 0.02f, 1.2f), stoneMat);
            Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 0.06f, 0f), new Vector3(0.5f, 0.02f, 0.5f), glow);
            v.Glow = glow;
            // trois piliers a 120 deg : fut de bois, pied de pierre, tige et
            // barrette de cuivre, relies en haut par des traverses
            Vector3[] platBase = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                // Same pillar angles as the preview: 60, 180 and 300 degrees.
                float a = 180f + (i - 1) * 120f;
                Vector3 off = Quaternion.Euler(0f, a, 0f) * Vector3.forward * 1f;
                Prim(PrimitiveType.Cube, r, off + Vector3.up * 1.1f, new Vector3(0.13f, 2.2f, 0.13f), woodMat, true, a);
                Prim(PrimitiveType.Cube, r, off + Vector3.up * 0.06f, new Vector3(0.26f, 0.12f, 0.26f), stoneMat, false, a);
                Prim(PrimitiveType.Cube, r, off + Vector3.up * 2.42f, new Vector3(0.05f, 0.44f, 0.05f), brassMat, false, a);
                Prim(PrimitiveType.Cube, r, off + Vector3.up * 2.50f, new Vector3(0.26f, 0.05f, 0.05f), brassMat, false, a);
                platBase[i] = off + Vector3.up * 2.2f;
            }
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = platBase[i];
                Vector3 b = platBase[(i + 1) % 3];
                Prim(PrimitiveType.Cube, r, (a + b) * 0.5f, new Vector3(0.09f, 0.09f, Vector3.Distance(a, b)), woodMat).transform.localRotation = Quaternion.LookRotation(b - a);
            }
            // colonne de lumiere translucide
            Shader glass = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (glass)
            {
                Material gm = new Material(glass) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3010, color = new Color(1f, 0.85f, 0.5f, 0.1f) };
                var box = Prim(PrimitiveType.Cylinder, r, new Vector3(0f, 1.15f, 0f), new Vector3(1.5f, 1.1f, 1.5f), gm);
                box.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                v.Column = gm;
            }
            // lumiere douce
            GameObject lo = new GameObject("CreatureTeleporteurLumiere");
            lo.transform.SetParent(r, false);
            lo.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            v.L = lo.AddComponent<Light>();
            v.L.type = LightType.Point;
            v.L.range = 5f;
            v.L.shadows = LightShadows.None;
            v.L.color = new Color(1f, 0.82f, 0.48f);
            // bougies du jeu entre les piliers
            List<Light> cl = new List<Light>();
            if (GeneratorModel.Ready && GeneratorModel.CandleMesh)
            {
                // Seeded from the position, so the candle heights come out the same each time this
                // machine is rebuilt.
                System.Random rnd = new System.Random(pod.Pos.GetHashCode());
                for (int b = 0; b < 3; b++)
                {
                    float ba = 180f + (b - 1) * 120f + 22f; // entre les piliers
                    Vector3 cp = Quaternion.Euler(0f, ba, 0f) * Vector3.forward * 1.28f;
                    float sy = 0.8f + (float)rnd.NextDouble() * 0.6f;
                    GameObject cg = new GameObject("CreatureBougie");
                    cg.transform.SetParent(r, false);
                    cg.transform.localPosition = cp;
                    cg.transform.localScale = new Vector3(1f, sy, 1f);
                    cg.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.CandleMesh;
                    cg.AddComponent<MeshRenderer>().sharedMaterial = GeneratorModel.DecorMat;
                    GameObject fg = new GameObject("CreatureFlamme");
                    fg.transform.SetParent(r, false);
                    fg.transform.localPosition = cp + Vector3.up * (0.15f * sy + 0.012f);
                    fg.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.FlameMesh;
                    MeshRenderer fr = fg.AddComponent<MeshRenderer>();
                    fr.sharedMaterial = GeneratorModel.FlameMat;
                    fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // One candle light per machine for the three candles.
                    if (b == 1) // une lueur chaude pour les trois
                    {
                        GameObject lg = new GameObject("CreatureLueurBougie");
                        lg.transform.SetParent(r, false);
                        lg.transform.localPosition = cp + Vector3.up * 0.4f;
                        Light l = lg.AddComponent<Light>();
                        l.type = LightType.Point;
                        l.color = new Color(1f, 0.66f, 0.32f);
                        l.range = 2.4f;
                        l.shadows = LightShadows.None;
                        cl.Add(l);
                    }
                }
            }
            v.Candles = cl.ToArray();
            return v;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] machine non construite : " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Built on first fallback build and shared by every later one.
    /// </summary>
    static Material stoneMat, woodMat, brassMat;

    /// <summary>
    /// Mesh child with shared materials; shadow casting can be turned off per part.
    /// </summary>
    static GameObject Part(string name, Transform parent, Vector3 lp, Quaternion lr, Mesh mesh, Material[] mats, bool shadows = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = lp;
        go.transform.localRotation = lr;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;
        mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    // Modele texture (TeleArt) ; version eteinte si dark.
    static View BuildArt(Pod pod, bool dark = false)
    {
        GameObject root = null;
        try
        {
            // The dark variant swaps in the dark materials, tilts the brass pieces, shrinks
            // candles to 35% and drops every flame and candle light.
            View v = new View { Dark = dark };
            Material top = dark ? TeleArt.DarkTop : TeleArt.StoneTop;
            Material side = dark ? TeleArt.DarkSide : TeleArt.StoneSide;
            Material wood = dark ? TeleArt.DarkWood : TeleArt.Wood;
            Material brass = dark ? TeleArt.DarkBrass : TeleArt.Brass;
            root = new GameObject("CreatureTeleporteur");
            root.transform.SetPositionAndRotation(pod.Pos, Quaternion.Euler(0f, pod.Yaw, 0f));
            root.transform.localScale = new Vector3(pod.Scale, Mathf.Lerp(1f, pod.Scale, 0.6f), pod.Scale);
            v.Root = root;
            Transform r = root.transform;
            // copie du dessus du socle : c'est elle qui s'allume
            v.Glow = new Material(top) { hideFlags = HideFlags.HideAndDontSave };
            // The plinth's top uses v.Glow, a copy of the top material, so the emission set by
            // LateUpdate lights only this machine.
            Part("Socle", r, Vector3.zero, Quaternion.identity, TeleArt.Plinth, new[] { v.Glow, side });
            for (int i = 0; i < 3; i++)
            {
                float a = 180f + (i - 1) * 120f;
                Vector3 off = Quaternion.Euler(0f, a, 0f) * Vector3.forward * 0.98f;
                GameObject pil = Part("Pilier", r, off, Quaternion.Euler(0f, a, 0f), TeleArt.Pillar, new[] { wood, brass, side });
                // Each pillar keeps a box collider, 0.2 by 2.2 by 0.2 m.
                BoxCollider pc = pil.AddComponent<BoxCollider>();
                pc.center = new Vector3(0f, 1.2f, 0f);
                pc.size = new Vector3(0.2f, 2.2f, 0.2f);
                // tige et barrette de cuivre au sommet du pilier
                GameObject brace = Prim(PrimitiveType.Cube, pil.transform, new Vector3(0f, 2.52f, 0f), new Vector3(0.05f, 0.42f, 0.05f), brass);
                GameObject plate = Prim(PrimitiveType.Cube, pil.transform, new Vector3(0f, dark ? 2.44f : 2.6f, 0f), new Vector3(0.24f, 0.05f, 0.05f), brass);
                plate.transform.localRotation = Quaternion.identity;
                brace.transform.localRotation = Quaternion.identity;
                // Each pillar's brass pieces lean differently in the dark variant: -3, 4 and 11
                // degrees.
                if (dark)
                {
                    Quaternion tilt = Quaternion.Euler(0f, 0f, (i - 1) * 7f + 4f);
                    plate.transform.localRotation = tilt;
                    brace.transform.localRotation = tilt;
                }
            }
            Part("Anneau", r, new Vector3(0f, 2.32f, 0f), Quaternion.identity, TeleArt.Ring, new[] { brass });
            // The inner ring is the transform LateUpdate and AnimateDark spin.
            v.Spin = Part("AnneauTournant", r, new Vector3(0f, 2.05f, 0f), Quaternion.identity, TeleArt.InnerRing, new[] { brass }).transform;
            if (TeleArt.Column)
            {
                v.Column = new Material(TeleArt.Column) { hideFlags = HideFlags.HideAndDontSave };
                Part("Colonne", r, Vector3.zero, Quaternion.identity, TeleArt.Tube, new[] { v.Column }, false);
            }
            GameObject lo = new GameObject("CreatureTeleporteurLumiere");
            lo.transform.SetParent(r, false);
            lo.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            v.L = lo.AddComponent<Light>();
            v.L.type = LightType.Point;
            v.L.range = 5f;
            v.L.shadows = LightShadows.None;
            v.L.color = new Color(1f, 0.82f, 0.48f);
            if (TeleArt.Mote)
            {
                GameObject pg = new GameObject("CreatureTeleporteurPoussieres");
                pg.transform.SetParent(r, false);
                pg.transform.localPosition = new Vector3(0f, 0.185f, 0f);
                pg.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                // The object stays inactive while the particle system is configured and is
                // activated before Play.
                pg.SetActive(false);
                ParticleSystem pp = pg.AddComponent<ParticleSystem>();
                pp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = pp.main;
                main.loop = true;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.maxParticles = 80;
                main.startColor = new Color(1f, 0.85f, 0.5f, 0.85f);
                var em = pp.emission;
                em.rateOverTime = 5f;
                var shape = pp.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.6f;
                shape.radiusThickness = 1f;
                var col = pp.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // Alpha ramps from 0 to full in the first 20% of a particle's life and back to 0
                // at its end.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var np = pp.noise;
                np.enabled = true;
                np.strength = 0.08f;
                np.frequency = 0.6f;
                ParticleSystemRenderer pr = pg.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = TeleArt.Mote;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
                pg.SetActive(true);
                pp.Play();
                v.Motes = pp;
            }
            // bougies du jeu de part et d'autre de chaque pilier
            List<Light> cl = new List<Light>();
            if (GeneratorModel.Ready && GeneratorModel.CandleMesh)
            {
                // Seeded from the position, as in the fallback build.
                System.Random rnd = new System.Random(pod.Pos.GetHashCode());
                for (int b = 0; b < 3; b++)
                {
                    float ba = 180f + (b - 1) * 120f;
                    foreach (float aw in new[] { -16f, 16f })
                    {
                        Vector3 cp = Quaternion.Euler(0f, ba + aw, 0f) * Vector3.forward * 1.16f + Vector3.up * 0.06f;
                        // Candle heights from 0.7 to 1.4 times their base, cut to 35% in the dark
                        // variant.
                        float sy = (0.7f + (float)rnd.NextDouble() * 0.7f) * (dark ? 0.35f : 1f);
                        GameObject candle = Part("CreatureBougie", r, cp, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), GeneratorModel.CandleMesh, new[] { GeneratorModel.DecorMat });
                        candle.transform.localScale = new Vector3(1f, sy, 1f);
                        if (dark)
                        {
                            // bougies eteintes, penchees
                            candle.transform.localRotation *= Quaternion.Euler((float)rnd.NextDouble() * 30f - 15f, 0f, (float)rnd.NextDouble() * 30f - 15f);
                        }
                        else
                        {
                            Part("CreatureFlamme", r, cp + Vector3.up * (0.15f * sy + 0.012f), Quaternion.identity, GeneratorModel.FlameMesh, new[] { GeneratorModel.FlameMat }, false);
                            // Lights only on the positive-side candle of pillars 0 and 2, so two
                            // candle lights per lit machine.
                            if (aw > 0f && b != 1)
                            {
                                GameObject lg = new GameObject("CreatureLueurBougie");
                                lg.transform.SetParent(r, false);
                                lg.transform.localPosition = cp + Vector3.up * 0.3f;
                                Light l = lg.AddComponent<Light>();
                                l.type = LightType.Point;
                                l.color = new Color(1f, 0.66f, 0.32f);
                                l.range = 2.2f;
                                l.shadows = LightShadows.None;
                                cl.Add(l);
                            }
                        }
                    }
                }
            }
            v.Candles = cl.ToArray();
            return v;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Creature : [Teleporteur] modele texture impossible : " + e.Message);
            // A failed build leaves no partial object in the scene.
            if (root)
                UnityEngine.Object.Destroy(root);
            return null;
        }
    }

    /// <summary>
    /// Returns null when the Standard shader is not found; Prim then keeps the primitive's default
    /// material.
    /// </summary>
    static Material Std(Color col, float smooth, float metal)
    {
        Shader sh = Shader.Find("Standard");
        if (!sh)
            return null;
        Material m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, color = col };
        m.SetFloat("_Glossiness", smooth);
        m.SetFloat("_Metallic", metal);
        return m;
    }

    /// <summary>
    /// Default primitive colliders are removed unless asked for; in the fallback only the wooden
    /// pillar shafts keep theirs.
    /// </summary>
    static GameObject Prim(PrimitiveType t, Transform parent, Vector3 lp, Vector3 scale, Material mat, bool keepCollider = false, float yaw = 0f)
    {
        GameObject go = GameObject.CreatePrimitive(t);
        go.name = "CreatureTeleporteurPiece";
        if (!keepCollider)
        {
            Collider c = go.GetComponent<Collider>();
            if (c)
                UnityEngine.Object.Destroy(c);
        }
        go.transform.SetParent(parent, false);
        go.transform.localPosition = lp;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        go.transform.localScale = scale;
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr && mat)
            mr.sharedMaterial = mat;
        return go;
    }

    /// <summary>
    /// Dim red animation for the dark variant. The base glow is 0.25 to 0.4, plus 0.25 whenever
    /// fast noise rises above 0.82. During cooldown it is scaled from 0.4 up to 1 as the cooldown
    /// ends: 5 s left of 10 gives 0.7.
    /// </summary>
    static void AnimateDark(View v, int i, float now, float cd, float rech)
    {
        // lueur d'enclume diffuse : respiration lente + couronne a peine vive.
        float vary = 0.25f + 0.15f * Mathf.PerlinNoise(now * 0.7f, i * 3.3f) + (Mathf.PerlinNoise(now * 9f, i) > 0.82f ? 0.25f : 0f);
        if (cd > 0f)
            vary *= 0.4f + 0.6f * (1f - cd / rech); // la porte dort pendant son cooldown
        Color col = new Color(0.55f, 0.06f, 0.04f);
        if (OnPad == i && Charge > 0f)
        {
            vary += Charge * 1.4f;
            col = Color.Lerp(col, new Color(BesideScale, 0.15f, 0.08f), Charge);
        }
        // v.Burst starts at -9, so no flash shows until a pass sets it.
        float age = now - v.Burst;
        if (age >= 0f && age < 1.2f)
        {
            float k = 1f - age / 1.2f;
            vary += 2f * k * k;
            col = Color.Lerp(col, new Color(1f, 0.55f, 0.45f), k);
        }
        if (v.Glow)
            v.Glow.SetColor("_EmissionColor", col * (0.3f + vary * 1.3f));
        if (v.Spin)
        {
            // Spin speed grows with the glow, and slow noise flips the direction between forward
            // and 0.6 times backward.
            v.SpinA += Time.deltaTime * (3f + vary * 18f) * (Mathf.PerlinNoise(now * 0.5f, i) > 0.5f ? 1f : -0.6f);
            v.Spin.localRotation = Quaternion.Euler(0f, v.SpinA, 0f) * Quaternion.Euler(14f, 0f, 0f);
            v.Spin.localPosition = new Vector3(0f, 1.98f, 0f);
        }
        if (v.Motes)
        {
            var em = v.Motes.emission;
            em.rateOverTime = 2f + vary * 6f;
            var main = v.Motes.main;
            main.startColor = new Color(0.32f, 0.3f, 0.3f, 0.7f);
        }
        if (v.Column)
            v.Column.color = new Color(0.45f, 0.08f, 0.06f, Mathf.Clamp(0.015f + vary * 0.04f, 0f, 0.25f));
        if (v.L)
        {
            v.L.color = col;
            v.L.intensity = 0.25f + vary * 1.1f;
        }
    }

    // ---- Animation : respiration de la lueur, couronne qui tourne, lumiere
    //      chaude, machines illuminees au passage, eclat pendant la charge ----
    internal static float FlashAt = -9f;
    /// <summary>
    /// Timestamps a flash; the animation adds it for 1.2 s.
    /// </summary>
    static void Burst(int i)
    {
        if (views[i] != null)
            views[i].Burst = Time.time;
    }

    /// <summary>
    /// Ignores indexes other than 0 and 1.
    /// </summary>
    internal static void FlashLocal(int i)
    {
        if (i >= 0 && i < 2)
            Burst(i);
    }

    /// <summary>
    /// Builds the views on demand, swaps them for the dark variant when barriers fall, and animates
    /// glow, ring, particles, column, light and candles from the sleep, cooldown, charge and flash
    /// state.
    /// </summary>
    internal static void LateUpdate(CreatureManager m)
    {
        // A client whose level changed before a new KState arrived drops its stale machines here.
        if (!SemiFunc.IsMasterClientOrSingleplayer() && (Ready || RoomBoxes.Count > 0) && level != CreatureManager.CurrentLevelId())
            ClearState(); // filet : niveau change sans nouvel etat de l'hote
        // Without a view for the current level, any existing models are destroyed.
        bool show = m.Active && Enabled && Ready && level == CreatureManager.CurrentLevelId();
        if (!show)
        {
            if (views[0] != null || views[1] != null)
                DestroyViews();
            return;
        }
        float now = Time.time;
        float cd = Cooldown;
        float rech = Mathf.Max(0.01f, Cfg.TeleRecharge.V);
        // The dark version is used only once barriers are down and TeleArt reports its bake step
        // done; while deserted, the bake advances one step per frame in advance.
        bool bake = Desertion.BarriersDown && TeleArt.Ready && TeleArt.BakeDarkStep();
        if (Desertion.Deserted && !Desertion.BarriersDown && TeleArt.Ready)
            TeleArt.BakeDarkStep(); // prepare la version eteinte a l'avance
        for (int i = 0; i < 2; i++)
        {
            // A lit model is destroyed in smoke and sparks once, and the dark one is built in the
            // same frame.
            if (views[i] != null && views[i].Root && bake && !views[i].Dark)
            {
                // barrieres tombees : la machine s'efface en fumee et etincelles,
                // la version eteinte la remplace.
                Vector3 at = Pods[i].Pos;
                HolyFire.SmokeOut(at + Vector3.up * 0.4f, 3f);
                HolyFire.SmokeOut(at + Vector3.up * 1.6f, 2.5f);
                for (int s = 0; s < 14; s++)
                    HolyFire.Spark(at + UnityEngine.Random.insideUnitSphere * 0.9f + Vector3.up * 1.2f, UnityEngine.Random.insideUnitSphere * 1.2f, UnityEngine.Random.Range(0.4f, 1f), UnityEngine.Random.Range(0.01f, 0.02f), new Color(1f, 0.2f, 0.08f));
                UnityEngine.Object.Destroy(views[i].Root);
                views[i] = null;
            }
            // Also rebuilds views destroyed by the scene or never built.
            if (views[i] == null || !views[i].Root)
                views[i] = Build(Pods[i], bake);
            View v = views[i];
            if (v == null)
                continue;
            if (v.Dark)
            {
                AnimateDark(v, i, now, cd, rech);
                continue;
            }
            float vary;
            Color col;
            if (Asleep)
            {
                vary = 0.04f + 0.03f * Mathf.Sin(now * 0.6f + i); // dort : lueur a peine
                col = new Color(0.45f, 0.42f, 0.4f);
            }
            else if (cd > 0f)
            {
                // k runs from 0 at the start of the cooldown to 1 at its end, shifting the color
                // from orange-red toward warm gold; 3 s left of 10 gives k 0.7 and vary 0.36.
                float k = 1f - cd / rech;
                vary = 0.15f + 0.3f * k;
                col = Color.Lerp(new Color(1f, 0.3f, 0.12f), new Color(1f, 0.78f, 0.4f), k);
            }
            else
            {
                vary = 0.55f + 0.12f * Mathf.Sin(now * 2.2f + i);
                col = new Color(1f, 0.82f, 0.48f);
            }
            if (OnPad == i && Charge > 0f)
            {
                vary += Charge * 1.3f;
                col = Color.Lerp(col, new Color(0.9f, 0.95f, 1f), Charge * 0.6f);
            }
            // The flash fades quadratically over 1.2 s: at 0.6 s k is 0.5 and adds 0.55.
            float age = now - v.Burst;
            if (age >= 0f && age < 1.2f)
            {
                float k = 1f - age / 1.2f;
                vary += 2.2f * k * k;
                col = Color.Lerp(col, Color.white, k);
            }
            if (v.Glow)
                v.Glow.SetColor("_EmissionColor", col * (0.6f + vary * 1.6f));
            if (v.Spin)
            {
                // Degrees per second: 0 asleep, 6 during cooldown, otherwise 14 plus 40 times the
                // glow.
                v.SpinA += Time.deltaTime * (Asleep ? 0f : cd > 0f ? 6f : 14f + vary * 40f);
                v.Spin.localRotation = Quaternion.Euler(0f, v.SpinA, 0f) * Quaternion.Euler(9f, 0f, 0f);
                v.Spin.localPosition = new Vector3(0f, 2.05f + 0.03f * Mathf.Sin(now * 1.3f + i), 0f);
            }
            if (v.Motes)
            {
                var em = v.Motes.emission;
                em.rateOverTime = Asleep ? 0f : cd > 0f ? 1.5f : 4f + vary * 10f;
                var main = v.Motes.main;
                main.startColor = new Color(col.r, col.g * 0.95f, col.b * 0.8f, 0.85f);
            }
            // Column alpha is multiplied by 2.4 when the model has particles, and capped at 0.45.
            if (v.Column)
                v.Column.color = new Color(col.r, col.g, col.b, Mathf.Clamp((0.025f + vary * 0.055f) * (v.Motes ? 2.4f : 1f), 0f, 0.45f));
            if (v.L)
            {
                v.L.color = col;
                v.L.intensity = 0.6f + vary * 1.6f;
            }
            // Each candle flickers between 0.63 and 0.9 intensity.
            if (v.Candles != null)
                for (int b = 0; b < v.Candles.Length; b++)
                    if (v.Candles[b])
                        v.Candles[b].intensity = 0.9f * (0.85f + 0.1f * Mathf.Sin(now * 7.3f + b * 3f + i) + 0.05f * Mathf.Sin(now * 13.1f + b));
        }
    }

    /// <summary>
    /// Destroys both models if present and empties both slots.
    /// </summary>
    static void DestroyViews()
    {
        for (int i = 0; i < 2; i++)
        {
            if (views[i] != null && views[i].Root)
                UnityEngine.Object.Destroy(views[i].Root);
            views[i] = null;
        }
    }

    /// <summary>
    /// Handles to one machine's model and the per-machine animation state; SpinA accumulates the
    /// ring's angle across frames.
    /// </summary>
    sealed class View
    {
        public GameObject Root;
        public Material Glow;       // lueur du socle
        public Material Column;     // colonne de lumiere
        public Light L;
        public Light[] Candles;     // lueurs des bougies
        public Transform Spin;      // anneau tournant
        public float SpinA;
        public ParticleSystem Motes;
        public float Burst = -9f;   // passage : la machine s'illumine
        public bool Dark;
    }

    // Volume autour du cercle d'une machine, compte avec les volumes de la
    // salle (collider desactive, teste par calcul).
    static BoxCollider MakeCircleZone(Pod pod)
    {
        // Tracked for destruction in ClearState.
        GameObject go = new GameObject("CreatureSanctuaireTeleporteur");
        circleZones.Add(go);
        // Box centered 1.5 m above the base and 3.2 m tall, so it spans from 0.1 m below the floor
        // to 3.1 m above it.
        go.transform.SetPositionAndRotation(pod.Pos + Vector3.up * 1.5f, Quaternion.Euler(0f, pod.Yaw, 0f));
        BoxCollider bc = go.AddComponent<BoxCollider>();
        // Full width is twice CircleRadius: a 3.8 m square at scale 1.
        float half = CircleRadius(pod.Scale);
        bc.size = new Vector3(half * 2f, 3.2f, half * 2f);
        bc.isTrigger = true;
        // Kept disabled; the registration in RoomBoxes and CircleBoxes is what makes it count.
        bc.enabled = false;
        RoomBoxes.Add(bc);
        CircleBoxes.Add(bc);
        return bc;
    }
    /// <summary>
    /// One-line status for debug display, checking enabled, then ready, then cooldown.
    /// </summary>
    internal static string DebugLine()
    {
        if (!Enabled)
            return "Teleporteur desactive (8e/Actif)";
        if (!Ready)
            return "Aucun teleporteur sur cette carte";
        return "Machines pretes" + (Cooldown > 0f ? string.Format(" dans {0:0} s", Cooldown) : "") + "  -  salle : " + RoomBoxes.Count + " volume(s)";
    }

    /// <summary>
    /// Puts the player 2.2*Scale m in front of machine i, facing unchanged.
    /// </summary>
    internal static void DebugGoTo(int i)
    {
        PlayerController pc = PlayerController.instance;
        if (!pc || !Ready)
        {
            Hud.Message("[Test] aucun teleporteur sur ce niveau", 2f);
            return;
        }
        Pod pod = Pods[i];
        Vector3 pos = pod.Pos + pod.Fwd * (2.2f * pod.Scale) + Vector3.up * 0.2f;
        pc.transform.position = pos;
        if (pc.rb)
        {
            pc.rb.position = pos;
            pc.rb.linearVelocity = Vector3.zero;
        }
        Hud.Message("[Test] " + (i == 0 ? InTruck ? "machine du camion" : "machine de la salle de l'extracteur" : "machine du 2e sanctuaire"), 3f);
    }

    /// <summary>
    /// Host only: ends the cooldown and broadcasts it at once.
    /// </summary>
    internal static void DebugResetCooldown()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        cdUntil = 0f;
        Sync();
    }

    /// <summary>
    /// Host only: places again on the same level, so a new random layout can be tried.
    /// </summary>
    internal static void DebugReplace()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        placed = false;
        HostEnsure(CreatureManager.I);
        Hud.Message("[Test] " + DebugLine(), 3f);
    }
}
