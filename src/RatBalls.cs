/*
 * Runs rolling glass balls built on spawned game orbs. The host picks floor spots from the level
 * path points and keeps a count scaled by map area. It spawns the orbs and drives them in fixed
 * steps while ridden. It breaks them on a hard throw, a wall hit, claws or a lost rider, and
 * schedules respawns, broadcasting the list and each entry or break. Every peer mirrors the shared
 * static List from those broadcasts, hides each orb and draws a vertex-shaded glass sphere in its
 * place in LateUpdate. A shrunk local player asks the host to enter a nearby ball and later
 * reports its own wall hit or regrowth as a break request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    /// <summary>
    /// Boules de verre qui roulent, construites sur les orbes du jeu. Le rat,
    /// rapetisse, entre dedans et la boule suit ses deplacements. Un choc dans
    /// un mur, un lancer trop fort ou des griffes la brisent (bruit) ; elle
    /// reapparait plus loin. Le nombre de boules depend de la surface de la carte.
    /// </summary>
    internal static class RatBalls
    {
        /// <summary>
        /// Per-ball state used by both host and clients: Key names the networked orb, Rider is the
        /// actor inside (0 when free), and the rest caches the glass bubble and the smoothing,
        /// rolling and noise trackers the update loops read and write.
        /// </summary>
        internal sealed class Ball
        {
            /// <summary>
            /// Set from Net.KeyOf on the host and from sync messages on clients; LateUpdate also
            /// passes it to PhotonView.Find to recover the orb on clients.
            /// </summary>
            public int Key;
            public PhysGrabObject Pgo;
            /// <summary>
            /// 0 means free; HostRequest refuses an entry if the actor already rides another ball,
            /// so an actor appears as Rider on at most one ball.
            /// </summary>
            public int Rider;
            /// <summary>
            /// Set by Dress; LocalUpdate never offers an undressed ball for entry.
            /// </summary>
            public bool Dressed;
            /// <summary>
            /// Collider bounds centre in the orb's local space, so Center keeps following the orb
            /// as it moves and turns.
            /// </summary>
            public Vector3 LocalCenter;
            /// <summary>
            /// Every collider under the orb, triggers included; LateUpdate turns them off while
            /// ridden and back on when free.
            /// </summary>
            public Collider[] Cols;
            /// <summary>
            /// Placeholder radius until Dress measures the colliders and clamps the result to
            /// 0.08–0.6 m.
            /// </summary>
            public float R = 0.15f;
            public GameObject Bubble;
            public Mesh Mesh;
            /// <summary>
            /// Last free-roll velocity for throw detection; zeroed every ridden step, so the first
            /// free step after a ride starts from 0 and cannot look like a sudden stop.
            /// </summary>
            public Vector3 PrevVel;
            /// <summary>
            /// Previous drawn centre; used as the blend start when a ride begins and as the origin
            /// of each rolling step.
            /// </summary>
            public Vector3 LastPos;
            public bool HasLast;
            /// <summary>
            /// Visual orientation accumulated while ridden; overwritten with the orb's rotation
            /// whenever the ball is free.
            /// </summary>
            public Quaternion Roll = Quaternion.identity;
            /// <summary>
            /// Blend factor 0..1 that moves the drawn centre from the orb to the rider over 0.18 s
            /// at the start of a ride.
            /// </summary>
            public float RideK;
            /// <summary>
            /// Countdown to the next rolling noise; it only runs down while the rider moves.
            /// </summary>
            public float RollT;
            /// <summary>
            /// Rider position at the previous noise sample; RollHas false means no sample yet.
            /// </summary>
            public Vector3 RollFrom;
            public bool RollHas;
        }

        /// <summary>
        /// Shared by host and clients; the host owns it, clients rebuild it from sync messages.
        /// </summary>
        internal static readonly List<Ball> List = new List<Ball>();
        /// <summary>
        /// Candidate floor points, filled once per level by FindSpots; spawning never removes a
        /// spot, so it can be reused.
        /// </summary>
        private static readonly List<Vector3> spots = new List<Vector3>();
        /// <summary>
        /// Game times at which a replacement ball should appear; an entry stays until a spawn
        /// actually succeeds.
        /// </summary>
        private static readonly List<float> respawnAt = new List<float>();
        /// <summary>
        /// True once the level's initial spawn ran; HostReset clears it so placement runs again.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Countdown to the periodic full Sync, every 3 s.
        /// </summary>
        private static float resync;
        /// <summary>
        /// Countdown to the once-per-second check that schedules respawns for missing balls.
        /// </summary>
        private static float countT;
        /// <summary>
        /// Target count from WantedCount; debug spawns raise it by one each.
        /// </summary>
        private static int wanted;
        /// <summary>
        /// Dress renames the orb to this, and IsBall relies on that rename, so an orb that was
        /// never dressed is not recognised.
        /// </summary>
        internal const string BallName = "CreatureBoule";

        internal static bool IsRiding(int actor)
        {
            // Actor 0 never counts as riding, since 0 marks a free ball.
            return actor != 0 && List.Exists(b => b.Rider == actor);
        }

        /// <summary>
        /// Treated as enabled when the setting object is null.
        /// </summary>
        internal static bool Enabled => Cfg.BoulesActives == null || Cfg.BoulesActives.B;

        internal static bool IsBall(Component c) { return c && c.gameObject.name == BallName; }

        private static int KeyOf(PhysGrabObject p) { return Net.KeyOf(p); }

        /// <summary>
        /// Linear search returning the first ball with the key, or null.
        /// </summary>
        private static Ball Find(int key) { return List.Find(b => b.Key == key); }

        // ========================= hote =========================

        internal static void HostReset()
        {
            // Forgets the level's spots and schedule so the next HostUpdate runs FindSpots and the
            // initial spawn again; orbs are destroyed over the network before their bubbles are
            // removed. It does not broadcast, so callers Sync.
            placed = false;
            spots.Clear();
            respawnAt.Clear();
            wanted = 0;
            foreach (var b in List) { DestroyNet(b); Undress(b); }
            List.Clear();
        }

        internal static void HostUpdate(CreatureManager m, float dt)
        {
            // Turning the feature off tears everything down once and broadcasts the empty list;
            // later frames return early because List is empty.
            if (!Enabled)
            {
                if (List.Count > 0) { HostReset(); Sync(); }
                return;
            }
            // Waits for the generated level; placed is set first so the initial placement runs
            // only once per level.
            if (!placed && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
            {
                placed = true;
                FindSpots();
                wanted = WantedCount();
                // Each spawn can fail (no spots, or every candidate closer than 4 m to an existing
                // ball), so fewer than wanted may appear; the deficit check below schedules the
                // rest.
                for (int i = 0; i < wanted; i++) SpawnAtFreeSpot(initial: true);
                Plugin.Log.LogInfo($"Creature : {List.Count} boule(s) a rat (voulu {wanted}, {spots.Count} emplacements possibles).");
                Sync();
            }
            if (!placed) return;

            // Iterates over a copy because removal here and in HostBreak changes List.
            foreach (var b in List.ToArray())
            {
                // An orb that is gone or has fallen below -60 m is dropped without break noise;
                // the deficit check later schedules its replacement.
                if (!b.Pgo || b.Pgo.transform.position.y < -60f)
                {
                    if (b.Pgo) DestroyNet(b);
                    Undress(b);
                    List.Remove(b);
                    Plugin.Log.LogInfo("Creature : [Boule] perdue, une autre reapparaitra");
                    Sync();
                    continue;
                }
                // A free ball clears its noise sampling so the next ride starts with a fresh first
                // sample.
                if (b.Rider == 0) { b.RollHas = false; continue; }
                var rider = Net.AvatarOf(b.Rider);
                // The ride ends with a break when the rider left the room, has no avatar, is
                // disabled, has become the creature actor, or RatHoles.IsInside reports them.
                if ((Net.Multi && !Net.ActorPresent(b.Rider)) || !rider || rider.isDisabled || b.Rider == m.CreatureActor || RatHoles.IsInside(b.Rider))
                {
                    HostBreak(m, b, Center(b), b.Rider, "passager perdu");
                    continue;
                }
                RollNoise(m, b, rider, dt);
            }

            // Once per second: needed = wanted - live - already scheduled. Example: wanted 5, 3
            // live, 1 pending gives 1 new entry due at now + max(3, setting) s, 30 s by default.
            countT -= dt;
            if (countT <= 0f)
            {
                countT = 1f;
                int needed = wanted - List.Count - respawnAt.Count;
                for (int i = 0; i < needed; i++)
                    respawnAt.Add(Time.time + Mathf.Max(3f, Cfg.BoulesReapparition != null ? Cfg.BoulesReapparition.V : 30f));
            }
            // Walks backwards so RemoveAt keeps the remaining indices valid; an entry whose spawn
            // fails stays and is retried next frame.
            for (int i = respawnAt.Count - 1; i >= 0; i--)
                if (Time.time >= respawnAt[i] && SpawnAtFreeSpot(initial: false))
                { respawnAt.RemoveAt(i); Sync(); }

            resync -= dt;
            if (resync <= 0f) { resync = 3f; Sync(); }
        }

        /// <summary>
        /// Physique a pas fixe : c'est la que la boule bouge, comme une vraie
        /// boule. Rider : l'execution vise pos+haut R, on la laisse tenir (la
        /// vitesse du rat borne deja le mouvement, on plafonne a 25 m/s).
        /// Libre : on garde la vitesse pour detecter un arret brutal apres un lancer.
        /// </summary>
        internal static void HostFixedUpdate(CreatureManager m)
        {
            // Ridden balls are pushed toward the rider each fixed step; free balls are watched for
            // an abrupt stop after a throw.
            float dt = Time.fixedDeltaTime;
            foreach (var b in List.ToArray())
            {
                if (!b.Pgo || !b.Pgo.rb) continue;
                var rb = b.Pgo.rb;
                if (b.Rider != 0)
                {
                    var rider = Net.AvatarOf(b.Rider);
                    if (!rider) continue;
                    // Velocity that would reach rider + R up in one step, capped at 25 m/s.
                    // Example: 0.1 m away with dt 0.02 gives 5 m/s.
                    Vector3 vel = Vector3.ClampMagnitude((rider.transform.position + Vector3.up * b.R - Center(b)) / dt, 25f);
                    b.Pgo.OverrideZeroGravity(0.2f);
                    rb.linearVelocity = vel;
                    {
                        Vector3 flat = new Vector3(vel.x, 0f, vel.z);
                        // Rolling without slip: ω = up × v / R, with R floored at 0.05. Example: v
                        // = (2,0,0), R = 0.15 gives (0,0,-13.3) rad/s. Below 0.01 m/s the spin is
                        // zeroed.
                        rb.angularVelocity = flat.sqrMagnitude > 0.0001f
                            ? Vector3.Cross(Vector3.up, flat) / Mathf.Max(0.05f, b.R)
                            : Vector3.zero;
                    }
                    b.PrevVel = Vector3.zero;
                    continue;
                }
                // Throw break: the previous step exceeded the cap (default 7 m/s) and this one is
                // under 40% of it while nobody holds the ball. Example: 8 m/s then 3 m/s (< 3.2)
                // breaks it and blames the last holder.
                Vector3 v = rb.linearVelocity;
                float prev = b.PrevVel.magnitude;
                float cap = Cfg.BoulesCasseLancer != null ? Cfg.BoulesCasseLancer.V : 7f;
                if (prev > cap && v.magnitude < prev * 0.4f && !Held(b))
                {
                    HostBreak(m, b, Center(b), LastHolder(b), "lancee trop fort");
                    continue;
                }
                b.PrevVel = v;
            }
        }

        /// <summary>
        /// Bruit qui roule : portee ~10 m, a intervalle regulier tant que la
        /// boule avance.
        /// </summary>
        private static void RollNoise(CreatureManager m, Ball b, PlayerAvatar p, float dt)
        {
            // The first call only seeds the sample. Afterwards the timer runs down only while
            // horizontal speed exceeds 0.6 m/s, so with the default 1.5 s interval a noise fires
            // after each 1.5 s of actual movement. The interval is floored at 0.3 s.
            Vector3 now = p.transform.position;
            float reach = Cfg.BoulesRoulement != null ? Cfg.BoulesRoulement.V : 10f;
            float interval = Mathf.Max(0.3f, Cfg.BoulesRoulementIntervalle != null ? Cfg.BoulesRoulementIntervalle.V : 1.5f);
            if (!b.RollHas) { b.RollHas = true; b.RollFrom = now; b.RollT = interval; return; }
            Vector3 step = now - b.RollFrom;
            step.y = 0f;
            // Updated before the speed test so standing still does not pile up into one large step
            // later.
            b.RollFrom = now;
            if (dt <= 0f || step.magnitude / dt <= 0.6f || reach <= 0.01f || m.Host == null) return;
            b.RollT -= dt;
            if (b.RollT > 0f) return;
            b.RollT = interval;
            m.Host.ExternalNoise(now, b.Rider, reach, "roule dans une boule");
        }

        private static bool Held(Ball b)
        {
            return b.Pgo.playerGrabbing != null && b.Pgo.playerGrabbing.Count > 0;
        }

        private static int LastHolder(Ball b)
        {
            // 0 when the orb is gone or nobody has grabbed it.
            var last = b.Pgo ? b.Pgo.lastPlayerGrabbing : null;
            return last ? Net.ActorOf(last) : 0;
        }

        // ========================= par niveau =========================

        private static int WantedCount()
        {
            // Scales the base count by the square root of area / 1300, clamped between min(base,
            // 3) and 10. Example with base 5: area 2600 gives round(7.07) = 7, area 500 gives 3,
            // and area 5200 or more hits the cap of 10.
            if (MapBalance.Area <= 1f) MapBalance.Measure();
            int baseCount = Mathf.RoundToInt(Cfg.BoulesNombre != null ? Cfg.BoulesNombre.V : 5f);
            int n = Mathf.RoundToInt(baseCount * Mathf.Sqrt(Mathf.Max(1f, MapBalance.Area) / 1300f));
            return Mathf.Clamp(n, Mathf.Min(baseCount, 3), 10);
        }

        private static void FindSpots()
        {
            // Builds candidate spots from path points: each is jittered by up to 1.2 m, snapped to
            // the NavMesh within 1.5 m and rejected near extraction zones or within 14 m of truck
            // room volumes. It is then dropped onto a Default-layer floor below and rejected if
            // anything overlaps a 0.2 m sphere just above it. The jitter makes each call give
            // different points.
            spots.Clear();
            var gen = LevelGenerator.Instance;
            if (!gen || gen.LevelPathPoints == null) return;
            var forbidden = new List<Vector3>();
            foreach (var rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                if (rv && rv.Truck) forbidden.Add(rv.transform.position);
            int mask = LayerMask.GetMask("Default");
            foreach (var lp in gen.LevelPathPoints)
            {
                if (!lp || lp.Truck || lp.inStartRoom || lp.ModuleConnect) continue;
                Vector3 p = lp.transform.position + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
                if (!NavMesh.SamplePosition(p, out var hit, 1.5f, NavMesh.AllAreas)) continue;
                p = hit.position;
                if (ExtractionZone.Inside(p, 4f)) continue;
                bool bad = false;
                foreach (var f in forbidden) if (Vector3.Distance(f, p) < 14f) { bad = true; break; }
                if (bad) continue;
                // Casts from 0.6 m above down to 1.5 m, so the floor must lie within 0.9 m below
                // the NavMesh point.
                if (!Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out var sol, 1.5f, mask, QueryTriggerInteraction.Ignore)) continue;
                p = sol.point;
                if (Physics.CheckSphere(p + Vector3.up * 0.25f, 0.2f, mask, QueryTriggerInteraction.Ignore)) continue;
                spots.Add(p);
            }
        }

        private static bool SpawnAtFreeSpot(bool initial)
        {
            // Scores each spot by distance to the nearest live ball plus 0–2 m of noise and takes
            // the highest. After the initial placement, a spot within 10 m of an active player
            // scores at most 0.5 before noise. With an empty List every unblocked spot scores near
            // float.MaxValue.
            if (spots.Count == 0) return false;
            float best = -1f;
            Vector3 pick = default;
            foreach (var s in spots)
            {
                float d = float.MaxValue;
                foreach (var b in List)
                    if (b.Pgo) d = Mathf.Min(d, Vector3.Distance(s, b.Pgo.transform.position));
                if (!initial && GameDirector.instance)
                    foreach (var p in GameDirector.instance.PlayerList)
                        if (p && !p.isDisabled && Vector3.Distance(p.transform.position, s) < 10f) d = Mathf.Min(d, 0.5f);
                d += UnityEngine.Random.Range(0f, 2f);
                if (d > best) { best = d; pick = s; }
            }
            // Refuses a pick under 4 m while other balls exist. Example: if the best spot is 3 m
            // from a ball it passes only when the noise adds at least 1 m.
            if (best < 4f && List.Count > 0) return false;
            return Spawn(pick) != null;
        }

        private static Ball Spawn(Vector3 floor)
        {
            // Uses the game's small enemy valuable orb; in multiplayer it is created as a room
            // object from the "Valuables/" resource path, 0.35 m above the floor with a random
            // rotation.
            var assets = AssetManager.instance;
            var prefab = assets ? assets.enemyValuableSmall : null;
            if (!prefab)
            {
                Plugin.Log.LogWarning("Creature : [Boule] orbe du jeu introuvable");
                return null;
            }
            try
            {
                Vector3 pos = floor + Vector3.up * 0.35f;
                GameObject go = Net.Multi
                    ? Photon.Pun.PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, pos, UnityEngine.Random.rotation)
                    : UnityEngine.Object.Instantiate(prefab, pos, UnityEngine.Random.rotation);
                var pgo = go ? go.GetComponent<PhysGrabObject>() : null;
                if (!pgo)
                {
                    // An object without PhysGrabObject cannot be tracked, so it is discarded.
                    if (go) UnityEngine.Object.Destroy(go);
                    return null;
                }
                // Registered and dressed at once; callers broadcast the change.
                var b = new Ball { Key = KeyOf(pgo), Pgo = pgo };
                List.Add(b);
                Dress(b);
                return b;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Boule] creation impossible (" + e.Message + ")");
                return null;
            }
        }

        private static void DestroyNet(Ball b)
        {
            if (!b.Pgo) return;
            try
            {
                // Networked orbs go through Photon so every peer loses them; in single player a
                // plain Destroy suffices.
                if (Net.Multi) Photon.Pun.PhotonNetwork.Destroy(b.Pgo.gameObject);
                else UnityEngine.Object.Destroy(b.Pgo.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Boule] suppression impossible (" + e.Message + ")");
            }
        }

        private static void Sync()
        {
            // Sends the whole ball list as parallel key and rider arrays tagged with the level id;
            // clients use that tag to ignore lists from another level.
            int[] keys = new int[List.Count], riders = new int[List.Count];
            for (int i = 0; i < List.Count; i++)
            {
                keys[i] = List[i].Key;
                riders[i] = List[i].Rider;
            }
            Net.Send(198, new object[] { 0, CreatureManager.CurrentLevelId(), keys, riders }, -1, true);
        }

        /// <summary>Demande du rat : sel=0 entrer, sinon la briser.</summary>
        internal static void HostRequest(CreatureManager m, int actor, float[] a)
        {
            // Payload layout is [selector, key, x, y, z], as sent by LocalUpdate and SendBreak;
            // shorter or null arrays, unknown keys and missing orbs are ignored.
            if (a == null || a.Length < 5 || !Enabled) return;
            int sel = (int)a[0];
            var b = Find((int)a[1]);
            var at = new Vector3(a[2], a[3], a[4]);
            if (b == null || !b.Pgo) return;
            if (sel == 0)
            {
                // Entry requires a free, unheld ball and a requester who is not the creature and
                // not already riding.
                if (b.Rider != 0 || actor == m.CreatureActor
                    || List.Exists(x => x.Rider == actor) || Held(b)) return;
                b.Rider = actor;
                // Announces the entry with the ball centre so peers can play the pop there, then
                // broadcasts the full list.
                Net.Send(198, new object[] { 1, b.Key, actor, Center(b) }, -1, true);
                Sync();
            }
            else if (b.Rider == actor)
            {
                // Only the current rider may break its own ball; the break point comes from the
                // request.
                HostBreak(m, b, at, actor, "brisee");
            }
        }

        /// <summary>Les griffes percent une boule.</summary>
        internal static bool HostClaw(CreatureManager m, PhysGrabObject pgo)
        {
            // Returns false for objects that are not tracked balls; the break is blamed on the
            // rider, or else the last holder.
            var b = List.Find(x => x.Pgo == pgo);
            if (b == null) return false;
            HostBreak(m, b, Center(b), b.Rider != 0 ? b.Rider : LastHolder(b), "griffes");
            return true;
        }

        private static void HostBreak(CreatureManager m, Ball b, Vector3 at, int who, string why)
        {
            // Announces the break first so peers shatter at 'at', then destroys the orb, removes
            // it, raises noise of reach 18 by default and broadcasts the shorter list; the deficit
            // check later schedules a replacement.
            Plugin.Log.LogInfo("Creature : [Boule] brisee (" + why + ")");
            Net.Send(198, new object[] { 2, b.Key, who, at }, -1, true);
            DestroyNet(b);
            Undress(b);
            List.Remove(b);
            m.Host.ExternalNoise(at, who, Cfg.BoulesBruit != null ? Cfg.BoulesBruit.V : 18f, "brise une boule (" + why + ")");
            Sync();
        }

        // ========================= tous =========================

        internal static void OnEvent(CreatureManager m, object[] a)
        {
            // Selector 0 is the full list, 1 a ride entry, 2 a break.
            int sel = (int)a[0];
            if (sel == 0)
            {
                // The host owns List, so it ignores its own broadcast; lists tagged with another
                // level id are dropped too.
                if (m.IsHost) return;
                if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
                var keys = (int[])a[2];
                var riders = (int[])a[3];
                var keep = new HashSet<int>(keys);
                foreach (var b in List.ToArray())
                    if (!keep.Contains(b.Key)) { Undress(b); List.Remove(b); }
                for (int i = 0; i < keys.Length; i++)
                {
                    var b = Find(keys[i]);
                    // New keys become placeholder balls without an orb; LateUpdate binds the orb
                    // once it is found.
                    if (b == null) { b = new Ball { Key = keys[i] }; List.Add(b); }
                    b.Rider = riders[i];
                }
            }
            else if (sel == 1)
            {
                int key = (int)a[1], who = (int)a[2];
                var b = Find(key);
                if (b != null) b.Rider = who;
                // Only the entering player records the ball as its own and gets the HUD prompt;
                // everyone hears the pop.
                if (who == Net.LocalActor)
                {
                    myBall = key;
                    Hud.Message("Dans la boule ! Fonce... mais pas dans les murs", 2.5f);
                    Plugin.Log.LogInfo($"Creature : [Boule] entree dans la boule {key}");
                }
                Sfx3D.Play(Sfx3D.Pop, (Vector3)a[3], 0.6f, 10f);
            }
            else if (sel == 2)
            {
                int key = (int)a[1], who = (int)a[2];
                var b = Find(key);
                // Removes the ball and spawns shards at the sent point on every peer.
                if (b != null) { Undress(b); List.Remove(b); }
                Shatter((Vector3)a[3]);
                // Clear local ride state if this was our ball. This also
                // re-arms SendBreak.
                if (key == myBall)
                {
                    myBall = 0;
                    breakSent = false;
                }
            }
        }

        // ========================= toi, boule =========================

        private static int myBall;
        internal static bool Riding => myBall != 0;
        /// <summary>
        /// Throttle between entry requests, 0.5 s after each one sent.
        /// </summary>
        private static float reqT;
        /// <summary>
        /// Previous frame's horizontal controller velocity, compared with the current one by
        /// HitWall.
        /// </summary>
        private static Vector3 lastVel;

        internal static void LocalUpdate(CreatureManager m)
        {
            var p = PlayerAvatar.instance;
            var pc = PlayerController.instance;
            // Inactive, disabled or playing the creature: forget any ride and do nothing.
            if (!m.Active || !Enabled || !p || !pc || m.IsLocalCreature)
            { myBall = 0; return; }
            float dt = Time.deltaTime;
            // Target small scale clamped to 0.03–0.95; shrunk counts once the scale is within 0.03
            // above it. Example: 0.25 counts as shrunk at 0.28 or less.
            float small = Mathf.Clamp((float)Cfg.PetitTaille, 0.03f, 0.95f);
            bool shrunk = Small.LocalWant && Small.LocalScale <= small + 0.03f;

            if (myBall != 0)
            {
                var b = Find(myBall);
                // The ball left List (for example by a sync), so the ride is over locally.
                if (b == null) { myBall = 0; return; }
                // After a break request nothing runs until the host's break event or AbortLocal
                // clears breakSent.
                if (breakSent) return;
                // vitesse forcee jusqu'a l'impact reel (le joueur de boule
                // garde les touches pour diriger)
                pc.OverrideSpeed(Mathf.Max(1f, Cfg.BoulesVitesse != null ? Cfg.BoulesVitesse.V : 2.4f), 0.2f, 0f);
                Vector3 v = pc.rb ? pc.rb.linearVelocity : Vector3.zero;
                v.y = 0f;
                Vector3 center = p.transform.position + Vector3.up * b.R;
                string reason = null;
                // Growing back, being disabled or RatHoles.Busy ends the ride; otherwise a wall
                // hit does.
                if (!Small.LocalWant || p.isDisabled || RatHoles.Busy)
                    reason = "regrandit";
                else if (HitWall(center, b.R, lastVel, v, dt))
                    reason = "mur";
                // Kept every frame, so HitWall always compares two consecutive frames.
                lastVel = v;
                if (reason != null) SendBreak(center, reason);
                return;
            }
            // Not riding: reset the wall tracker, then try to enter only when shrunk, free, not
            // busy and not grabbing anything.
            lastVel = Vector3.zero;
            if (!shrunk || RatHoles.Busy || p.isDisabled) return;
            if (p.physGrabber && p.physGrabber.grabbed) return;
            reqT -= dt;
            if (reqT > 0f) return;
            Vector3 me = p.transform.position;
            foreach (var b in List)
            {
                if (b.Rider != 0 || !b.Pgo || !b.Dressed) continue;
                Vector3 c = Center(b);
                // Offset from the player's would-be ball centre to the orb centre, with the
                // vertical part halved. Example R 0.15: within 0.35 m horizontally, or up to 0.7 m
                // straight above or below.
                Vector3 d = (c - (me + Vector3.up * b.R));
                d.y *= 0.5f;
                if (d.magnitude > b.R + 0.2f) continue;
                if (b.Pgo.playerGrabbing != null && b.Pgo.playerGrabbing.Count > 0) continue;
                reqT = 0.5f;
                // Requests only the first eligible ball, then waits 0.5 s so repeated frames do
                // not flood the host before it answers.
                Net.Send(199, new float[] { 0, b.Key, c.x, c.y, c.z }, 0, true);
                return;
            }
        }

        /// <summary>
        /// True between sending a break request and the ride being cleared, so only one request
        /// goes out per ride.
        /// </summary>
        private static bool breakSent;

        /// <summary>Mur quand la vitesse chute fort alors que l'axe du mouvement
        /// est bloque. Un mur oblique en pente doit rester glissant : la boule n'a pas
        /// a sauter. SphereCast, pas Raycast : le rayon etait plus fin que le verre
        /// (il traversait de petits joints sans jamais signaler).</summary>
        private static bool HitWall(Vector3 center, float r, Vector3 before, Vector3 now, float dt)
        {
            // Needs speed at or above the trigger (default 2.6 m/s) and a drop to 45% or less.
            // Example: 3 then 1 m/s with R 0.15 and dt 0.016 casts a 0.105 m sphere 0.448 m ahead.
            // Only hits steeper than about 53° (|normal.y| < 0.6) count.
            float b = before.magnitude;
            float trig = Cfg.BoulesVitesseChoc != null ? Cfg.BoulesVitesseChoc.V : 2.6f;
            if (b < trig) return false;
            if (now.magnitude > b * 0.45f) return false;
            // Hinged grab objects count as walls too.
            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            if (!Physics.SphereCast(center - before.normalized * 0.05f, r * 0.7f, before.normalized,
                out var hit, r + 0.25f + b * dt, mask, QueryTriggerInteraction.Ignore)) return false;
            // mur franc (axe horizontal) seulement : ni pente, ni sol.
            return Mathf.Abs(hit.normal.y) < 0.6f;
        }

        internal static void AbortLocal()
        {
            // Clears the local ride without telling the host.
            myBall = 0;
            breakSent = false;
        }

        private static void SendBreak(Vector3 center, string why)
        {
            // Set before sending so LocalUpdate stops at once; cleared when the break event for
            // this ball arrives or by AbortLocal.
            breakSent = true;
            Plugin.Log.LogInfo($"Creature : [Boule] se brise ({why}, vitesse {lastVel.magnitude:0.0})");
            Net.Send(199, new float[] { 1, myBall, center.x, center.y, center.z }, 0, true);
        }

        // ========================= visuel (tout le monde) =========================

        internal static void LateUpdate(CreatureManager m)
        {
            // When inactive, clients drop their mirrored balls; the host keeps its authoritative
            // list.
            if (!m.Active)
            {
                if (List.Count > 0 && !m.IsHost) ClearAll();
                return;
            }
            var cam = Camera.main;
            var me = PlayerAvatar.instance;
            foreach (var b in List.ToArray())
            {
                if (!b.Pgo)
                {
                    // Clients bind the orb by looking up the key as a PhotonView id; until it
                    // exists the bubble stays hidden.
                    if (!m.IsHost && Net.Multi)
                    {
                        var v = Photon.Pun.PhotonView.Find(b.Key);
                        if (v) b.Pgo = v.GetComponent<PhysGrabObject>();
                    }
                    if (!b.Pgo) { if (b.Bubble) b.Bubble.SetActive(false); continue; }
                }
                // Dresses on the first frame the orb is available, which on clients is after it
                // replicates.
                if (!b.Dressed) Dress(b);
                bool ridden = b.Rider != 0;
                // Colliders are off while ridden and on while free; each is touched only when its
                // state differs.
                if (b.Cols != null)
                    foreach (var c in b.Cols) if (c && c.enabled == ridden) c.enabled = !ridden;

                // POSITION : au depart, le centre glisse de l'orbe vers le rat
                // (RideK monte en 0,18 s), puis le suit rigidement.
                // ROTATION : roulis calcule sur le trajet parcouru.
                var pa = ridden ? (b.Rider == Net.LocalActor ? me : Net.AvatarOf(b.Rider)) : null;
                Vector3 cur;
                Quaternion item;
                if (pa)
                {
                    var tgt = pa.transform.position + Vector3.up * b.R;
                    // Rises by dt / 0.18 per frame, so about 11 frames at 60 fps; until it reaches
                    // 1 the centre is SmoothStep-blended from the last drawn point.
                    b.RideK = Mathf.MoveTowards(b.RideK, 1f, Time.deltaTime / 0.18f);
                    cur = b.RideK < 1f
                        ? Vector3.Lerp(b.HasLast ? b.LastPos : Center(b), tgt, Mathf.SmoothStep(0f, 1f, b.RideK))
                        : tgt;
                    if (b.HasLast)
                    {
                        // roulis : rotation de d / R radians autour de l'axe
                        // horizontal perpendiculaire au trajet
                        Vector3 step = cur - b.LastPos;
                        step.y = 0f;
                        float d = step.magnitude;
                        // Steps under 0.5 mm are ignored and jumps of 3 m or more are treated as
                        // teleports. Example: 0.1 m with R 0.15 rotates 38.2°.
                        if (d > 0.0005f && d < 3f)
                            b.Roll = Quaternion.AngleAxis(d / b.R * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, step / d)) * b.Roll;
                    }
                    item = b.Roll;
                }
                else
                {
                    // Free balls show the orb's own pose, and Roll copies it so a new ride
                    // continues from that orientation.
                    b.RideK = 0f;
                    cur = Center(b);
                    item = b.Pgo.transform.rotation;
                    b.Roll = item;
                }
                b.LastPos = cur;
                b.HasLast = true;

                if (!b.Bubble.activeSelf) b.Bubble.SetActive(true);
                b.Bubble.transform.SetPositionAndRotation(cur, item);
                // Vertex shading is refreshed only within 35 m of the camera; farther bubbles keep
                // their last colours.
                if (cam && (cur - cam.transform.position).sqrMagnitude < 35f * 35f)
                    Shade(b, cam.transform.position);
            }
        }

        /// <summary>Centre de la sphere = centre du collider dans l'orbe.</summary>
        private static Vector3 Center(Ball b)
        {
            // Returns the origin when the orb is gone.
            if (!b.Pgo) return Vector3.zero;
            return b.Pgo.transform.TransformPoint(b.LocalCenter);
        }

        /// <summary>Cache l'orbe et construit la sphere de verre autour.</summary>
        private static void Dress(Ball b)
        {
            // Hides every renderer, light and particle system on the orb, marks its impact
            // detector indestructible and renames it so IsBall recognises it.
            var go = b.Pgo;
            if (!go) return;
            b.Dressed = true;
            go.gameObject.name = BallName;
            if (go.impactDetector) go.impactDetector.isIndestructible = true;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            b.Cols = go.GetComponentsInChildren<Collider>(true);

            // rayon = plus grande demi-dimension des colliders de l'orbe,
            // borne entre 0,08 et 0,6 m.
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool has = false;
            foreach (var c in b.Cols)
            {
                if (!c || c.isTrigger) continue;
                if (!has) { bounds = c.bounds; has = true; }
                else bounds.Encapsulate(c.bounds);
            }
            // Radius is the largest half-extent of the non-trigger colliders. Example: extents
            // (0.10, 0.12, 0.10) give 0.12 m. With none found, 0.15 m centred on the orb pivot.
            b.R = has ? Mathf.Clamp(Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)), 0.08f, 0.6f) : 0.15f;
            b.LocalCenter = go.transform.InverseTransformPoint(has ? bounds.center : go.transform.position);

            // Each dress creates a new bubble and mesh; Undress destroys both.
            MakeBubble(b);
            Plugin.Log.LogInfo($"Creature : [Boule] {b.Key} prete (rayon {b.R:0.00} m, {b.Cols.Length} collider(s))");
        }

        private static void MakeBubble(Ball b)
        {
            // Each ball gets its own mesh because Shade writes per-ball vertex colours into it.
            b.Bubble = new GameObject("CreatureBulleDeVerre");
            b.Mesh = SphereMesh();
            var mf = b.Bubble.AddComponent<MeshFilter>();
            mf.sharedMesh = b.Mesh;
            var mr = b.Bubble.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GlassMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The mesh has diameter 1, so scaling by 2.05R makes the glass slightly larger than
            // the collider sphere. Example: R 0.15 gives a 0.3075 m bubble.
            b.Bubble.transform.localScale = Vector3.one * (b.R * 2.05f);
        }

        // ========================= apercu de position =========================
        // Une boule fantome (sans orbe) suit l'emplacement choisi pour montrer
        // quelle taille de boule serait posee la.

        private static Ball preview;

        internal static void PreviewBall(Vector3 feet, bool show)
        {
            // The preview is a ball outside List with no orb, so only its bubble exists.
            if (!show)
            {
                if (preview != null) { Undress(preview); preview = null; }
                return;
            }
            if (preview == null)
            {
                float r = 0.16f;
                // Borrows the radius of the first dressed ball so the preview matches real balls,
                // 0.16 m otherwise.
                foreach (var b in List) if (b.Dressed) { r = b.R; break; }
                preview = new Ball { R = r };
                MakeBubble(preview);
            }
            var center = feet + Vector3.up * preview.R;
            if (preview.HasLast)
            {
                var step = center - preview.LastPos;
                step.y = 0f;
                float d = step.magnitude;
                if (d > 0.0005f && d < 3f)
                    preview.Roll = Quaternion.AngleAxis(d / preview.R * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, step / d)) * preview.Roll;
            }
            preview.LastPos = center;
            preview.HasLast = true;
            preview.Bubble.transform.SetPositionAndRotation(center, preview.Roll);
            var cam = Camera.main;
            if (cam) Shade(preview, cam.transform.position);
        }

        private static void Undress(Ball b)
        {
            // Removes only visuals; Pgo, Key and Dressed stay as they were.
            if (b.Bubble) UnityEngine.Object.Destroy(b.Bubble);
            if (b.Mesh) UnityEngine.Object.Destroy(b.Mesh);
            b.Bubble = null;
            b.Mesh = null;
        }

        internal static void Clear()
        {
            // On the host only the local ride is cleared, so the authoritative list survives;
            // other peers drop everything.
            if (CreatureManager.I && CreatureManager.I.IsHost) { AbortLocal(); return; }
            foreach (var b in List) Undress(b);
            List.Clear();
            AbortLocal();
        }

        internal static void ClearAll()
        {
            foreach (var b in List) Undress(b);
            List.Clear();
            AbortLocal();
        }

        // ---- geometrie : sphere UV, teinte par sommet ----

        private const int Lat = 18, Lon = 32;

        private static Mesh SphereMesh()
        {
            // Builds a UV sphere of radius 0.5 ring by ring from the top pole.
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int i = 0; i <= Lat; i++)
            {
                float a1 = Mathf.PI * i / Lat;
                for (int j = 0; j <= Lon; j++)
                {
                    float a2 = Mathf.PI * 2f * j / Lon;
                    v.Add(new Vector3(Mathf.Sin(a1) * Mathf.Cos(a2), Mathf.Cos(a1), Mathf.Sin(a1) * Mathf.Sin(a2)) * 0.5f);
                }
            }
            for (int i = 0; i < Lat; i++)
                for (int j = 0; j < Lon; j++)
                {
                    // a is the vertex on this ring, b the one below it. Example: i = 0, j = 0
                    // gives a = 0, b = 33.
                    int a = i * (Lon + 1) + j, b = a + Lon + 1;
                    Tri(t, v, a, b, a + 1);
                    Tri(t, v, a + 1, b, b + 1);
                }
            // Hidden and never saved; marked dynamic because Shade rewrites its colours often.
            var mesh = new Mesh { name = "CreatureBulle", hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            // Colours start at zero alpha, so the bubble stays transparent until Shade first runs.
            mesh.colors = new Color[v.Count];
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Tri(List<int> t, List<Vector3> v, int a, int b, int c)
        {
            // Swaps two indices when the face normal points inward (negative dot with the
            // centroid), keeping every face outward; degenerate pole faces have a zero normal and
            // are left as they are.
            var n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            var ctr = (v[a] + v[b] + v[c]) / 3f;
            if (Vector3.Dot(n, ctr) < 0f) { int x = b; b = c; c = x; }
            t.Add(a); t.Add(b); t.Add(c);
        }

        /// <summary>
        /// Filled once from the first shaded mesh; every SphereMesh has the same vertex layout, so
        /// they serve all bubbles.
        /// </summary>
        private static Vector3[] unitN;
        private static float[] band;
        private static Color[] cols;
        private static readonly Color Glass = new Color(0.8f, 0.92f, 1f);

        /// <summary>
        /// Recolours each vertex from the camera direction: a rim that brightens toward the
        /// silhouette, two fixed bands, and a sharp highlight.
        /// </summary>
        private static void Shade(Ball b, Vector3 camPos)
        {
            var mesh = b.Mesh;
            if (!mesh) return;
            if (unitN == null)
            {
                var verts = mesh.vertices;
                unitN = new Vector3[verts.Length];
                band = new float[verts.Length];
                cols = new Color[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    unitN[i] = verts[i].normalized;
                    // Bands lie within 0.05 of the y = 0 and x = 0 planes. Example: unit y of 0.02
                    // gives an inner weight of 0.6.
                    float inner = Mathf.Clamp01(1f - Mathf.Abs(unitN[i].y) / 0.05f);
                    float cut = Mathf.Clamp01(1f - Mathf.Abs(unitN[i].x) / 0.05f);
                    band[i] = Mathf.Max(inner, cut);
                }
            }
            var tr = b.Bubble.transform;
            // Directions are moved into bubble space so bands and highlight turn with the rolling
            // bubble while the view terms follow the camera.
            var toCam = tr.InverseTransformDirection((camPos - tr.position).normalized);
            var lampe = tr.InverseTransformDirection(new Vector3(-0.4f, 0.8f, -0.3f).normalized);
            for (int i = 0; i < unitN.Length; i++)
            {
                float n = Mathf.Abs(Vector3.Dot(unitN[i], toCam));
                float rim = Mathf.Pow(1f - n, 2.4f);
                float hi = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(unitN[i], (lampe + toCam).normalized)), 40f);
                // Alpha mixes base, rim, band and highlight. Example: a vertex facing the camera
                // with no band or highlight gets 0.03, nearly clear; a silhouette vertex gets
                // 0.45.
                float a = 0.03f + 0.42f * rim + 0.45f * band[i] * (0.35f + 0.65f * n) + 0.6f * hi;
                // Highlight and bands pull the tint toward white.
                float white = Mathf.Clamp01(hi * 1.5f + band[i] * 0.2f);
                cols[i] = new Color(
                    Mathf.Lerp(Glass.r, 1f, white),
                    Mathf.Lerp(Glass.g, 1f, white),
                    Mathf.Lerp(Glass.b, 1f, white),
                    Mathf.Clamp01(a));
            }
            mesh.colors = cols;
        }

        private static Material glassMat;

        private static Material GlassMat()
        {
            // One shared material, created lazily: alpha blending, no depth writes, back-face
            // culling, queue 3000.
            if (glassMat) return glassMat;
            glassMat = new Material(Shader.Find("Hidden/Internal-Colored"))
            {
                hideFlags = HideFlags.DontSave,
                renderQueue = 3000
            };
            glassMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            glassMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            glassMat.SetInt("_ZWrite", 0);
            glassMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            glassMat.SetColor("_Color", Color.white);
            return glassMat;
        }

        // ========================= bris =========================

        private static Mesh shard;

        private static void Shatter(Vector3 at)
        {
            // Purely local effect: the glass sound (reach 22) and 14 shards flying outward and
            // upward with random spin.
            Sfx3D.Play(Sfx3D.Glass, at, 1f, 22f);
            const float rr = 0.06f;
            for (int i = 0; i < 14; i++)
            {
                var go = new GameObject("CreatureEclat");
                go.transform.position = at + UnityEngine.Random.insideUnitSphere * 0.1f;
                go.transform.rotation = UnityEngine.Random.rotation;
                go.transform.localScale = Vector3.one * rr * UnityEngine.Random.Range(0.5f, 1.2f);
                go.AddComponent<MeshFilter>().sharedMesh = ShardMesh();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = GlassMat();
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = 0.02f;
                rb.linearVelocity = (go.transform.position - at).normalized * UnityEngine.Random.Range(1.2f, 3f)
                    + Vector3.up * UnityEngine.Random.Range(0.5f, 2f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 15f;
                // Flat box matching the thin shard shape.
                go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.15f, 1f);
                // Ignore Raycast layer when it exists, else layer 0.
                go.layer = LayerMask.NameToLayer("Ignore Raycast") >= 0 ? LayerMask.NameToLayer("Ignore Raycast") : 0;
                // Each shard removes itself after 1.6–2.6 s.
                UnityEngine.Object.Destroy(go, UnityEngine.Random.Range(1.6f, 2.6f));
            }
        }

        private static Mesh ShardMesh()
        {
            // One cached four-vertex, four-face shard shared by all shards; the raised top vertex
            // is whiter and more opaque.
            if (shard) return shard;
            shard = new Mesh { name = "CreatureEclatVerre", hideFlags = HideFlags.HideAndDontSave };
            shard.vertices = new Vector3[]
            {
                new Vector3(-0.5f, 0f, -0.3f), new Vector3(0.5f, 0f, -0.4f),
                new Vector3(0.1f, 0f, 0.6f),   new Vector3(0f, 0.08f, 0f)
            };
            shard.triangles = new int[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 };
            Color c = new Color(0.85f, 0.94f, 1f, 0.55f);
            shard.colors = new Color[] { c, c, c, new Color(1f, 1f, 1f, 0.8f) };
            shard.RecalculateNormals();
            shard.RecalculateBounds();
            return shard;
        }

        // ========================= menu de test =========================
        // Gestes de l'hote pour tester : poser une boule devant soi, les
        // replacer, les briser.

        /// <summary>Pose une boule juste devant le regard de l'hote.</summary>
        internal static string DebugSpawnInFront(CreatureManager m, Vector3 at)
        {
            // Marks the level as placed so the automatic placement will not run later, and raises
            // wanted so the respawn logic keeps this extra ball.
            if (!m.IsHost) return "hote seulement";
            var b = Spawn(at);
            if (b == null) return "impossible (voir le journal)";
            placed = true;
            wanted++;
            Sync();
            return "boule posee devant toi";
        }

        /// <summary>Retire toutes les boules ; elles sont replacees au prochain
        /// passage, avec des emplacements recalcules.</summary>
        internal static string DebugReplace(CreatureManager m)
        {
            if (!m.IsHost) return "hote seulement";
            // The next HostUpdate sees placed false and redoes FindSpots and the initial spawn.
            HostReset();
            Sync();
            return "boules replacees";
        }

        /// <summary>Brise toutes les boules, chacune par HostBreak.</summary>
        internal static string DebugBreakAll(CreatureManager m)
        {
            if (!m.IsHost) return "hote seulement";
            int n = 0;
            // Breaks are blamed on actor 0; replacements come through the normal deficit check.
            foreach (var b in List.ToArray()) { HostBreak(m, b, Center(b), 0, "menu de test"); n++; }
            return n + " boule(s) brisee(s) : elles reviendront ailleurs";
        }

        /// <summary>L'hote se teleporte a cote de la boule libre la plus proche,
        /// un peu decale pour ne pas se retrouver dans la sphere.</summary>
        internal static void DebugGoNearest()
        {
            // Picks the nearest free ball with an orb, offsets 1.2 m sideways and 0.2 m up, snaps
            // to the NavMesh within 2 m, then moves the avatar, the controller transform and its
            // rigidbody together.
            var p = PlayerAvatar.instance;
            if (!p || List.Count == 0) return;
            Ball best = null;
            float bd = float.MaxValue;
            foreach (var b in List)
            {
                if (!b.Pgo) continue;
                float d = Vector3.Distance(Center(b), p.transform.position);
                if (b.Rider == 0 && d < bd) { bd = d; best = b; }
            }
            if (best == null) return;
            Vector3 t = Center(best) + new Vector3(1.2f, 0.2f, 0f);
            if (NavMesh.SamplePosition(t, out var hit, 2f, NavMesh.AllAreas)) t = hit.position + Vector3.up * 0.1f;
            p.transform.position = t;
            if (PlayerController.instance)
            {
                PlayerController.instance.transform.position = t;
                if (PlayerController.instance.rb) PlayerController.instance.rb.position = t;
            }
        }

        /// <summary>Brise notre propre boule (rat-boule).</summary>
        internal static void DebugBreakMine()
        {
            // Skipped when not riding or already sent; the break point is the player's feet, or
            // the origin without an avatar.
            if (myBall == 0 || breakSent) return;
            var p = PlayerAvatar.instance;
            SendBreak(p ? p.transform.position : Vector3.zero, "menu de test");
        }

        /// <summary>Restantes a replacer (menu de test).</summary>
        internal static int Pending => respawnAt.Count;

    }
}
