/*
 * Places glowing crucifixes on a generated level and keeps every machine's view of them in step.
 * The host spawns copies of a small game valuable (networked through Photon in multiplayer), then
 * renames them, makes them indestructible and hides them. It respawns any that are lost at their
 * stored home spot after six seconds, and broadcasts the key list with held flags. Clients rebuild
 * their list from that message and find each object by key. Every machine's LateUpdate dresses
 * each object, builds a cube-made cross with a light, and animates its pose and glow from the held
 * state. State lives in static fields: placed and levelT are cleared only by HostReset, so a new
 * level gets crosses only after HostReset has run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorteRix
{
    // Croix posées par l'hôte sur le niveau : ce sont des orbes du jeu renommées, rendues
    // indestructibles et cachées, sur lesquelles on dessine une croix de bois cerclée d'or.
    // Elle s'allume (émission, halo, lumière, étincelles) tant qu'un joueur la tient.
    internal static class Crosses
    {
        /// <summary>
        /// Written onto the spawned object's GameObject; IsCross, LocalHolding and LateUpdate
        /// recognise a cross only through this name, including on clients that did not spawn it.
        /// </summary>
        internal const string Name = "CreatureCrucifix";
        /// <summary>
        /// First element of the state payload; OnEvent ignores any payload that starts with a
        /// different value.
        /// </summary>
        internal const int KState = 51;

        /// <summary>
        /// Model sizes in local units: Len is the upright's height, Bar the crossbar's width, BarY
        /// the crossbar's centre height, Thick the beam width, Depth the beam depth. Thick and Len
        /// also bound R and the spark height.
        /// </summary>
        private const float Len = 0.46f, Bar = 0.27f, BarY = 0.31f, Thick = 0.05f, Depth = 0.035f;
        /// <summary>
        /// Set once per level when HostUpdate calls Place.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Seconds since the level reported Generated, counted only while Hantise is enabled; gates
        /// placement.
        /// </summary>
        private static float levelT;
        /// <summary>
        /// Countdown that Broadcast resets to 2, so clients get the state at least every two
        /// seconds even when nothing changes.
        /// </summary>
        private static float syncT;
        /// <summary>
        /// Raised whenever the list or a held flag changes; forces a broadcast on the next
        /// HostUpdate.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// On the host, the authoritative crosses. On clients, a mirror of the last message whose
        /// entries may have no Pgo until their PhotonView is found.
        /// </summary>
        internal static readonly List<C> List = new List<C>();
        /// <summary>
        /// Pending respawns as (time due, index into homes).
        /// </summary>
        private static readonly List<KeyValuePair<float, int>> respawn = new List<KeyValuePair<float, int>>();
        /// <summary>
        /// Floor points chosen by Place; respawn entries refer to them by index.
        /// </summary>
        private static readonly List<Vector3> homes = new List<Vector3>();
        /// <summary>
        /// Throttles the PhotonView lookup and Rehide in LateUpdate to once every 0.5 s.
        /// </summary>
        private static float findT;
        /// <summary>
        /// Shared by every model and never destroyed by KillVis, unlike the per-cross gold and halo
        /// materials.
        /// </summary>
        private static Material wood;
        /// <summary>
        /// int.MinValue means none. The cross with this key counts as held on the host, and LitNear
        /// reports it as lit with holder -1.
        /// </summary>
        internal static int DebugLitKey = int.MinValue;

        /// <summary>
        /// Per-cross record. The host sets Key, Pgo and Home at spawn; clients get only Key and
        /// Held from the network. Dress fills R and LocalCenter, Build fills Vis, Inlay, Glow and
        /// L, and LitK is the 0..1 glow level.
        /// </summary>
        internal sealed class C
        {
            public int Key;
            public PhysGrabObject Pgo;
            public bool Dressed;
            public bool Held;
            /// <summary>
            /// Stays 0.1 until Dress measures the colliders.
            /// </summary>
            public float R = 0.1f;
            public Vector3 LocalCenter;
            public Vector3 Home;
            public float Yaw;
            public GameObject Vis;
            public Material Inlay;
            public Material Glow;
            public Light L;
            public float LitK;
            /// <summary>
            /// Heading shown while held or lying flat; it starts at the spawn yaw.
            /// </summary>
            public float ShownYaw;
            /// <summary>
            /// False makes Animate snap to the target pose instead of easing toward it.
            /// </summary>
            public bool HasShown;
        }

        internal static bool IsKey(int key) => List.Exists(c => c.Key == key);
        /// <summary>
        /// Matches by name only, so any object carrying Name counts.
        /// </summary>
        internal static bool IsCross(Component c) => c && c.gameObject.name == Name;
        private static C Find(int key) => List.Find(c => c.Key == key);
        /// <summary>
        /// Clients later pass this same key to PhotonView.Find to recover the object.
        /// </summary>
        private static int KeyOf(PhysGrabObject p) => Net.KeyOf(p);
        /// <summary>
        /// Stored in local space, so the point follows the object as it moves and rotates; zero
        /// when the object is gone.
        /// </summary>
        private static Vector3 Center(C c)
            => !c.Pgo ? Vector3.zero : c.Pgo.transform.TransformPoint(c.LocalCenter);

        // ---------------- HÔTE ----------------
        internal static void HostReset()
        {
            // Destroys the networked objects and local models before clearing, so none stay behind
            // unreferenced.
            foreach (var c in List) { DestroyNet(c); KillVis(c); }
            List.Clear(); homes.Clear(); respawn.Clear();
            // dirty makes the next HostUpdate send the now empty list.
            placed = false; levelT = 0f; dirty = true;
        }

        internal static void HostUpdate(CreatureManager m, float dt)
        {
            if (!Hantise.Enabled)
            {
                // When the feature is switched off, the host tears everything down and at once
                // sends an empty key list, so clients drop their crosses.
                if (List.Count > 0) { HostReset(); Broadcast(); }
                return;
            }
            var lg = LevelGenerator.Instance;
            // Nothing runs, and levelT does not advance, until level generation has finished.
            if (!lg || !lg.Generated) return;
            levelT += dt;

            if (!placed)
            {
                // La salle du bûcher doit d'abord exister avant qu'on y pose des croix.
                if (levelT < 5f || (!Pyre.DebugSite(out _, out _, out _) && levelT < 30f)) return;
                placed = true;
                Place(m);
            }

            float now = Time.time;
            // Backwards because lost entries are removed during the loop.
            for (int i = List.Count - 1; i >= 0; i--)
            {
                var c = List[i];
                // A cross is lost when its object was destroyed, is marked dead, or has fallen
                // below y = -60.
                if (!c.Pgo || c.Pgo.dead || Center(c).y < -60f)
                {
                    // Matches the home within 0.1 m (squared distance 0.01). If no home matches,
                    // -1 is raised to index 0 below.
                    int hi = homes.FindIndex(h => (h - c.Home).sqrMagnitude < 0.01f);
                    DestroyNet(c); KillVis(c);
                    List.RemoveAt(i);
                    respawn.Add(new KeyValuePair<float, int>(now + 6f, Mathf.Max(0, hi)));
                    dirty = true;
                    Plugin.Log.LogInfo("Creature : [Crucifix] perdu : il reviendra a sa place");
                    continue;
                }
                // Held when any player is grabbing it, or when it is the debug-lit cross.
                bool held = (c.Pgo.playerGrabbing != null && c.Pgo.playerGrabbing.Count > 0) || c.Key == DebugLitKey;
                if (held != c.Held) { c.Held = held; dirty = true; }
            }

            for (int i = respawn.Count - 1; i >= 0; i--)
            {
                // Entries wait while homes is empty; the index is clamped into range before use.
                if (now < respawn[i].Key || homes.Count == 0) continue;
                int hi = Mathf.Clamp(respawn[i].Value, 0, homes.Count - 1);
                respawn.RemoveAt(i);
                // The replacement gets a new key and a random yaw, so clients see the old key
                // vanish and a new one appear.
                Spawn(homes[hi], UnityEngine.Random.Range(0f, 360f));
                dirty = true;
            }

            syncT -= dt;
            if (dirty || syncT <= 0f) Broadcast();
        }

        /// <summary>
        /// Returns true when a cross within r of p is held by a qualifying grabber, and puts that
        /// actor in holder. It skips except, the creature's actor, possessed actors and disabled
        /// avatars. It reads playerGrabbing directly instead of the Held flag, and the first match
        /// in list order wins.
        /// </summary>
        internal static bool LitNear(CreatureManager m, Vector3 p, float r, int except, out int holder)
        {
            holder = 0;
            foreach (var c in List)
            {
                // Checked before grabbers, so the debug cross counts even when nobody holds it.
                if (c.Key == DebugLitKey && c.Pgo && Vector3.Distance(Center(c), p) <= r) { holder = -1; return true; }
                if (!c.Pgo || c.Pgo.playerGrabbing == null || c.Pgo.playerGrabbing.Count == 0) continue;
                if (Vector3.Distance(Center(c), p) > r) continue;
                foreach (var g in c.Pgo.playerGrabbing)
                {
                    var pa = g ? g.playerAvatar : null;
                    if (!pa || pa.isDisabled) continue;
                    int a = Net.ActorOf(pa);
                    if (a==except || a==m.CreatureActor || Hantise.IsPossessed(a)) continue;
                    holder = a; return true;
                }
            }
            return false;
        }

        private static void Place(CreatureManager m)
        {
            // Config counts are rounded and negatives become 0; for example 2.6 gives 3.
            int nNode = Mathf.RoundToInt(Mathf.Max(0f, Cfg.HantiseCroixSalle.V));
            int nSpread = Mathf.RoundToInt(Mathf.Max(0f, Cfg.HantiseCroixAilleurs.V));
            int mask = LayerMask.GetMask("Default");

            // Autour du bûcher : trois anneaux de plus en plus larges, les deux premiers limités à la
            // zone d'extraction, à l'écart de la fosse, du camion et des autres croix.
            var homeSpots = new List<Vector3>();
            int nAtPyre = 0;
            if (Pyre.DebugSite(out var bonfire, out var pr, out _))
            {
                bool camion = Pyre.DebugFont(out var truck, out var pw);
                // Up to three rings of 260 tries each, stopping once nNode spots are found. The
                // distance range widens per ring: with pr = 2, ring 0 spans 3 to 11 and ring 2
                // spans 3 to 17.
                for (int ring = 0; ring < 3 && nAtPyre < nNode; ring++)
                    for (int tries = 0; tries < 260 && nAtPyre < nNode; tries++)
                    {
                        // Normalising turns the random point into a pure horizontal direction.
                        var rand = UnityEngine.Random.insideUnitCircle.normalized;
                        float d = UnityEngine.Random.Range(pr + 1f, pr + 9.0f + ring * 3f);
                        var pos = bonfire + new Vector3(rand.x, 0, rand.y) * d;
                        if (!UnityEngine.AI.NavMesh.SamplePosition(pos, out var nh, 1.2f, -1)) continue;
                        pos = nh.position;
                        // Rejects navmesh snaps onto another floor more than 3 m above or below
                        // the bonfire.
                        if (Mathf.Abs(pos.y - bonfire.y) > 3f) continue;
                        // Rings 0 and 1 must lie inside the extraction zone; ring 2 need not.
                        if (ring < 2 && !ExtractionZone.InsideExtraction(pos)) continue;
                        Vector3 toP = pos - bonfire; toP.y = 0;
                        // Keeps at least 0.9 beyond the pyre radius, measured horizontally.
                        if (toP.magnitude < pr + 0.9f) continue;
                        if (camion && Vector3.Distance(pos, truck) < 1.5f) continue;
                        // Needs floor within 1 m below the snapped point. The sphere 0.3 above the
                        // hit then rejects spots where geometry fills the space a cross needs.
                        if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var rh, 1.5f, mask,
                                QueryTriggerInteraction.Ignore)) continue;
                        if (Physics.CheckSphere(rh.point + Vector3.up * 0.3f, 0.22f, mask,
                                QueryTriggerInteraction.Ignore)) continue;
                        bool farEnough = true;
                        // Keeps pyre crosses at least 1.3 m apart; nodes chosen later are not
                        // checked against this.
                        foreach (Vector3 o in homeSpots) if (Vector3.Distance(o, rh.point) < 1.3f) { farEnough = false; break; }
                        if (!farEnough) continue;
                        homeSpots.Add(rh.point); nAtPyre++;
                    }
            }

            // Ailleurs : points de passage du niveau, hors camion et connexions de modules.
            var nodes = new List<Vector3>();
            var lg = LevelGenerator.Instance;
            if (lg && lg.LevelPathPoints != null)
                foreach (var lp in lg.LevelPathPoints)
                {
                    // Skips truck and module-connection path points, then jitters each candidate
                    // by up to 1 m on x and z.
                    if (!lp || lp.Truck || lp.ModuleConnect) continue;
                    var cand = lp.transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f));
                    if (ExtractionZone.Inside(cand, 3f)) continue;
                    if (!UnityEngine.AI.NavMesh.SamplePosition(cand, out var nh, 1.5f, -1)) continue;
                    if (!Physics.Raycast(nh.position + Vector3.up * 0.5f, Vector3.down, out var rh, 1.5f, mask,
                            QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.CheckSphere(rh.point + Vector3.up * 0.3f, 0.22f, mask, QueryTriggerInteraction.Ignore)) continue;
                    nodes.Add(rh.point);
                }

            var seeds = new List<Vector3>(homeSpots);
            if (seeds.Count == 0 && Pyre.DebugSite(out var bf, out _, out _)) seeds.Add(bf);
            // Farthest-point spreading: each pick is the node whose distance to its nearest seed
            // (capped at 80) plus 0 to 6 of jitter is largest. Nodes 10 m and 40 m from their
            // seeds score at most 16 and at least 40, so the far one always wins. Ties within 6 m,
            // or past the cap, are settled at random.
            for (int s = 0; s < nSpread && nodes.Count > 0; s++)
            {
                float best = -1f; int bi = -1;
                for (int i = 0; i < nodes.Count; i++)
                {
                    // With no seeds the score stays 80, so the first pick is random.
                    float d = 80f;
                    foreach (var o in seeds) d = Mathf.Min(d, Vector3.Distance(o, nodes[i]));
                    d += UnityEngine.Random.Range(0f, 6f);
                    if (d > best) { best = d; bi = i; }
                }
                if (bi < 0) break;
                homeSpots.Add(nodes[bi]); seeds.Add(nodes[bi]); nodes.RemoveAt(bi);
            }

            // homes is fixed here even for spots whose Spawn later fails.
            homes.Clear(); homes.AddRange(homeSpots);
            foreach (var p in homeSpots) Spawn(p, UnityEngine.Random.Range(0f, 360f));
            dirty = true;
            Plugin.Log.LogInfo($"Creature : [Crucifix] {List.Count} crucifix poses ({nAtPyre} dans la salle du bucher, {List.Count - nAtPyre} ailleurs)");
        }

        private static C Spawn(Vector3 floor, float yaw)
        {
            var assets = AssetManager.instance;
            var proto = assets ? assets.enemyValuableSmall : null;
            // The small enemy valuable is the prototype; without it no cross is spawned.
            if (!proto) { Plugin.Log.LogWarning("Creature : [Crucifix] orbe du jeu introuvable"); return null; }
            try
            {
                // Spawns 0.2 above the floor so the object settles onto it.
                var pos = floor + Vector3.up * 0.2f;
                // In multiplayer the object is a room object created from the "Valuables/"
                // resource path, so it belongs to the room and not to the host's player.
                GameObject go = Net.Multi
                    ? Photon.Pun.PhotonNetwork.InstantiateRoomObject("Valuables/" + proto.name, pos, Quaternion.identity)
                    : UnityEngine.Object.Instantiate(proto, pos, Quaternion.identity);
                var pgo = go ? go.GetComponent<PhysGrabObject>() : null;
                if (!pgo) { if (go) UnityEngine.Object.Destroy(go); return null; }
                // ShownYaw starts at the spawn yaw, so the lying pose begins at that random
                // heading.
                var c = new C { Key = KeyOf(pgo), Pgo = pgo, Home = floor, Yaw = yaw, ShownYaw = yaw };
                List.Add(c);
                Dress(c);
                return c;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Crucifix] creation impossible (" + e.Message + ")");
                return null;
            }
        }

        private static void DestroyNet(C c)
        {
            if (!c.Pgo) return;
            try
            {
                // Photon destroy in multiplayer, plain destroy otherwise.
                if (Net.Multi) Photon.Pun.PhotonNetwork.Destroy(c.Pgo.gameObject);
                else UnityEngine.Object.Destroy(c.Pgo.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creature : [Crucifix] suppression impossible (" + e.Message + ")"); }
            // Cleared even if the destroy threw.
            c.Pgo = null;
        }

        private static void Broadcast()
        {
            // Resets the timer and the flag first, so one send covers both causes.
            syncT = 2f; dirty = false;
            var keys = new int[List.Count];
            var held = new int[List.Count];
            // Parallel arrays: keys[i] goes with held[i], where 1 means held.
            for (int i = 0; i < List.Count; i++) { keys[i] = List[i].Key; held[i] = List[i].Held ? 1 : 0; }
            // The level id lets clients ignore state sent for another level.
            Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), keys, held }, -1, false);
        }

        internal static void OnEvent(CreatureManager m, object[] a)
        {
            // Only clients apply state; the host is the source.
            if ((int)a[0] != KState || m.IsHost) return;
            if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
            var keys = (int[])a[2]; var held = (int[])a[3];
            var on = new HashSet<int>(keys);
            // Iterates a copy because entries are removed. Keys absent from the message lose their
            // model and their entry.
            foreach (var c in List.ToArray()) if (!on.Contains(c.Key)) { KillVis(c); List.Remove(c); }
            for (int i = 0; i < keys.Length; i++)
            {
                var c = Find(keys[i]);
                // New entries carry only the key; LateUpdate later finds the object through its
                // PhotonView.
                if (c == null) { c = new C { Key = keys[i] }; List.Add(c); }
                c.Held = held[i] != 0;
            }
        }

        /// <summary>
        /// Client-side cleanup of models and list only; networked objects are left alone.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var c in List) KillVis(c);
            List.Clear();
        }

        // L'orbe du jeu prend le nom de la croix, devient indestructible, et son modèle est caché ;
        // on mesure ses colliders pour placer la croix dessinée au centre.
        private static void Dress(C c)
        {
            var p = c.Pgo;
            if (!p) return;
            // Dressed, together with the name check in LateUpdate, causes Dress to run again if
            // the object loses its name.
            c.Dressed = true;
            p.gameObject.name = Name;
            // Makes the object indestructible through its impact detector, when it has one.
            if (p.impactDetector) p.impactDetector.isIndestructible = true;
            Rehide(c);
            // Stops and clears the prototype's own particle systems, so only the drawn cross is
            // visible.
            foreach (var ps in p.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // The bounds start from the first non-trigger collider, so the object's pivot does not
            // enlarge them.
            var bounds = new Bounds(p.transform.position, Vector3.zero);
            bool any = false;
            foreach (var col in p.GetComponentsInChildren<Collider>(true))
            {
                if (!col || col.isTrigger) continue;
                if (!any) { bounds = col.bounds; any = true; }
                else bounds.Encapsulate(col.bounds);
            }
            // R is the largest half-extent, clamped to 0.05..0.4. Extents (0.12, 0.08, 0.3) give
            // 0.3; no solid colliders give 0.1.
            c.R = any ? Mathf.Clamp(Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)), Thick, 0.4f) : 0.1f;
            c.LocalCenter = p.transform.InverseTransformPoint(any ? bounds.center : p.transform.position);
        }

        private static void Rehide(C c)
        {
            if (!c.Pgo) return;
            // Writes only to parts that are still enabled, so repeat calls are cheap.
            foreach (var r in c.Pgo.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) r.enabled = false;
            foreach (var l in c.Pgo.GetComponentsInChildren<Light>(true))
                if (l.enabled) l.enabled = false;
        }

        // ---------------- Apparence ----------------
        internal static void LateUpdate(CreatureManager m)
        {
            // When inactive or disabled, clients drop their models; the host's list is handled by
            // HostUpdate.
            if (!m.Active || !Hantise.Enabled) { if (List.Count > 0 && !m.IsHost) ClearAll(); return; }
            float dt = Time.deltaTime;
            findT -= dt;
            bool rescan = findT <= 0f;
            if (rescan) findT = 0.5f;
            var pl = PlayerAvatar.instance;
            // The local player's grabbed object lights the cross at once, without waiting for the
            // host's held flag.
            var heldObj = (pl && pl.physGrabber && pl.physGrabber.grabbed) ? pl.physGrabber.grabbedPhysGrabObject : null;

            foreach (var c in List)
            {
                // Clients retry the key lookup at each rescan until the networked object exists
                // locally.
                if (!c.Pgo && rescan && Net.Multi)
                {
                    var pv = Photon.Pun.PhotonView.Find(c.Key);
                    if (pv) c.Pgo = pv.GetComponent<PhysGrabObject>();
                }
                // The model is hidden while the object is missing.
                if (!c.Pgo) { if (c.Vis) c.Vis.SetActive(false); continue; }

                // Le modèle du jeu doit rester caché : on le rhabille s'il a été recréé, sinon on le recache de temps en temps.
                if (!c.Dressed || c.Pgo.gameObject.name != Name) Dress(c);
                else if (rescan) Rehide(c);

                if (!c.Vis) Build(c);
                // Build leaves Vis null when it throws, so it is retried next frame.
                if (!c.Vis) continue;

                if (!c.Vis.activeSelf) c.Vis.SetActive(true);
                bool held = c.Held || (heldObj && heldObj == c.Pgo);
                // LitK rises at 3.5 per second and falls at 2 per second: fully lit in about 0.29
                // s, dark again in 0.5 s.
                c.LitK = Mathf.MoveTowards(c.LitK, held ? 1f : 0f, dt * (held ? 3.5f : 2f));
                Animate(c, held, dt);
            }
        }

        /// <summary>
        /// Picks one of three poses: upright facing the camera when held, following the physics
        /// rotation when moving or airborne, and lying flat on the floor otherwise. It then eases
        /// the model toward that pose and drives the glow.
        /// </summary>
        private static void Animate(C c, bool held, float dt)
        {
            var topPos = Center(c);
            var vis = c.Vis.transform;
            Vector3 pos;
            Quaternion rot;

            var rb = c.Pgo.rb;
            float speed = rb ? rb.linearVelocity.magnitude : 0f;
            if (held)
            {
                // Tenue, la croix se dresse et se tourne face à la caméra.
                var cam = Camera.main;
                if (cam)
                {
                    var to = topPos - cam.transform.position;
                    to.y = 0f;
                    // Turns toward the camera's horizontal bearing at 360 degrees per second;
                    // skipped when the camera is within 0.1 m horizontally.
                    if (to.sqrMagnitude > 0.01f)
                        c.ShownYaw = Mathf.MoveTowardsAngle(c.ShownYaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f * dt);
                }
                rot = Quaternion.Euler(0f, c.ShownYaw, 0f);
                // The upright's centre sits 0.23 up the model, so subtracting rot * up * 0.23 puts
                // the model's centre on the object's centre.
                pos = topPos - rot * Vector3.up * 0.23f;
            }
            else
            {
                RaycastHit hit;
                // Above 2.5 speed, or with no floor within R + 0.3 below the centre, the model
                // follows the physics rotation.
                if (speed > 2.5f || !Physics.Raycast(topPos, Vector3.down, out hit, c.R + 0.3f,
                        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    rot = c.Pgo.transform.rotation;
                    pos = topPos - rot * Vector3.up * 0.23f;
                }
                else
                {
                    // The 90-degree pitch after the yaw lays the cross flat. 0.0175 is half of
                    // Depth, lifting its back onto the floor, plus 0.004.
                    rot = Quaternion.Euler(0f, c.ShownYaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
                    pos = new Vector3(topPos.x, hit.point.y + 0.0175f + 0.004f, topPos.z) - rot * Vector3.up * 0.23f;
                }
            }

            // Snaps on the first frame, or when the target is more than 2 m away (squared distance
            // 4).
            if (!c.HasShown || (vis.position - pos).sqrMagnitude > 4f)
            { vis.SetPositionAndRotation(pos, rot); c.HasShown = true; }
            else
            {
                // Frame-rate independent easing: at 60 fps, dt ≈ 0.0167 gives k ≈ 0.26.
                float k = 1f - Mathf.Exp(-dt * 18f);
                vis.SetPositionAndRotation(Vector3.Lerp(vis.position, pos, k), Quaternion.Slerp(vis.rotation, rot, k));
            }

            float glow = c.LitK;
            // Shimmer between 0.9 and 1.0 from Perlin noise seeded by the key, so crosses flicker
            // out of step.
            float shim = 0.9f + 0.1f * Mathf.PerlinNoise(c.Key * 0.37f, Time.time * 3f);

            if (c.Inlay) c.Inlay.SetColor("_EmissionColor", new Color(1f, 0.82f, 0.45f) * (glow * 2.6f * shim));
            if (c.Glow) c.Glow.SetColor("_Color", new Color(1f, 0.85f, 0.5f, 0.32f * glow * shim));
            // The light is switched off once glow falls to 0.01 or below.
            if (c.L) { c.L.enabled = glow > 0.01f; c.L.intensity = 1.7f * glow * shim; }

            // Sparks appear only above 0.3 glow, about 10 × glow per second. They spawn along the
            // upright between Thick and Len with a 0.06 scatter.
            if (glow > 0.3f && UnityEngine.Random.value < dt * 10f * glow)
                HolyFire.Glint(vis.position + vis.up * UnityEngine.Random.Range(Thick, Len)
                               + UnityEngine.Random.insideUnitSphere * 0.06f, Vector3.up * 0.25f,
                    UnityEngine.Random.Range(0.5f, 0.9f), UnityEngine.Random.Range(0.006f, 0.011f), new Color(1f, 0.9f, 0.6f));
        }

        private static void Build(C c)
        {
            try
            {
                // Wood is created once; gold and the halo are made per cross, so each glows on its
                // own.
                if (!wood) wood = new Material(Shader.Find("Standard"))
                { color = new Color(0.27f, 0.16f, 0.09f), hideFlags = HideFlags.DontSave };
                wood.SetFloat("_Glossiness", 0.32f);

                var gold = new Material(Shader.Find("Standard"))
                { color = new Color(0.72f, 0.58f, 0.32f), hideFlags = HideFlags.DontSave };
                gold.SetFloat("_Metallic", 0.65f); gold.SetFloat("_Glossiness", 0.55f);
                gold.EnableKeyword("_EMISSION");
                gold.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                gold.SetColor("_EmissionColor", Color.black);

                // Can be null, in which case the halo boxes are skipped.
                var disk = HolyFire.NewMat(true, 3118);

                var root = new GameObject("CreatureCrucifixVis");
                void Box(Vector3 pos, Vector3 size, Material mat, bool white = false)
                {
                    var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    var col = b.GetComponent<Collider>();
                    // Colliders are removed so the drawn model has no physical presence.
                    if (col) UnityEngine.Object.Destroy(col);
                    b.transform.SetParent(root.transform, false);
                    b.transform.localPosition = pos; b.transform.localScale = size;
                    var r = b.GetComponent<MeshRenderer>();
                    r.sharedMaterial = mat;
                    // Halo boxes get a mesh from HolyFire.White and cast and receive no shadows.
                    if (white) { var f = b.GetComponent<MeshFilter>(); f.sharedMesh = HolyFire.White(f.sharedMesh);
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
                }
                Box(new Vector3(0f, 0.23f, 0f),  new Vector3(Thick, Len, Depth), wood);
                Box(new Vector3(0f, BarY, 0f),   new Vector3(Bar, Thick, Depth), wood);
                // The gold inlays are 0.041 deep against the wood's 0.035, so they stand proud on
                // both faces.
                Box(new Vector3(0f, 0.23f, 0f),  new Vector3(0.017f, 0.41f, 0.041f), gold);
                Box(new Vector3(0f, BarY, 0f),   new Vector3(Bar - 0.05f, 0.017f, 0.041f), gold);
                if (disk)
                {
                    Box(new Vector3(0f, 0.23f, 0f), new Vector3(Thick*2.6f, Len*1.12f, Depth*2.2f), disk, true);
                    Box(new Vector3(0f, BarY, 0f),  new Vector3(Bar*1.18f,  Thick*2.6f, Depth*2.2f), disk, true);
                    // Starts fully transparent; Animate raises the alpha with glow.
                    disk.SetColor("_Color", new Color(1f, 0.85f, 0.5f, 0f));
                }

                var li = new GameObject("Lumiere");
                li.transform.SetParent(root.transform, false);
                // The light sits in front of the crossbar, starting dark and disabled.
                li.transform.localPosition = new Vector3(0f, BarY, Thick);
                var l = li.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.88f, 0.62f);
                l.range = 4.5f; l.intensity = 0f;
                l.shadows = LightShadows.None; l.enabled = false;

                // Fields are assigned only after every part is built.
                c.Vis = root; c.Inlay = gold; c.Glow = disk;
                c.L = l; c.HasShown = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Crucifix] modele impossible (" + e.Message + ")");
            }
        }

        private static void KillVis(C c)
        {
            // Also destroys the per-cross materials; the light dies with the root and the shared
            // wood is kept.
            if (c.Vis) UnityEngine.Object.Destroy(c.Vis);
            if (c.Inlay) UnityEngine.Object.Destroy(c.Inlay);
            if (c.Glow) UnityEngine.Object.Destroy(c.Glow);
            c.Vis = null; c.Inlay = null; c.Glow = null; c.L = null;
        }

        internal static bool LocalHolding()
        {
            var pl = PlayerAvatar.instance;
            if (!pl || !pl.physGrabber || !pl.physGrabber.grabbed) return false;
            var g = pl.physGrabber.grabbedPhysGrabObject;
            // Uses the name check, so it works on clients whose list has not found the object yet.
            return g && g.gameObject.name == Name;
        }

        internal static bool DebugFirst(out Vector3 pos, out int key)
        {
            pos = Vector3.zero; key = int.MinValue;
            C best = null;
            // Prefers a live cross inside the extraction zone, otherwise the first live one.
            foreach (var c in List) if (c.Pgo && ExtractionZone.InsideExtraction(Center(c))) { best = c; break; }
            if (best == null) best = List.Find(c => c.Pgo);
            if (best == null) return false;
            pos = Center(best); key = best.Key;
            return true;
        }

        internal static string DebugLine()
        {
            int held = 0; foreach (var c in List) if (c.Held) held++;
            return $"{List.Count} crucifix ({held} tenu(s))";
        }

        internal static string DebugBring(Vector3 at) => DebugBring(at, false);
        internal static string DebugBring(Vector3 at, bool light)
        {
            C best = null; float bd = float.MaxValue;
            // Chooses the live cross nearest to the target point.
            foreach (var c in List) if (c.Pgo) { float d = Vector3.Distance(Center(c), at); if (d < bd) { bd = d; best = c; } }
            if (best == null) return "aucun crucifix";
            if (best.Pgo.rb)
            {
                // Sets both the body and the transform, and zeroes the velocity, so the cross
                // stays where it was put.
                best.Pgo.rb.position = at;
                best.Pgo.transform.position = at;
                best.Pgo.rb.linearVelocity = Vector3.zero;
            }
            // Marks the cross as debug-lit, so it counts as held until DebugLitKey changes.
            if (light) DebugLitKey = best.Key;
            // The distance is shown in whole units, measured before the move.
            return $"crucifix amene ({bd:0} m){(light ? ", allume" : "")}";
        }
    }
}
