/*
 * Places eyes on walls and ceilings near the players, keeps every client's copy in step, and draws
 * and animates those eyes locally. On the host, HostUpdate schedules spawns while the level is at
 * or above the configured threshold and a monster is present. HostTrySpawn looks for a flat wall
 * or ceiling spot that no explorer is facing and HostAdd records it in the host list, which
 * Broadcast sends as packed arrays. Clients merge each state message in OnEvent, and LateUpdate
 * builds the visuals lazily and moves the lids, gaze and pupil. When the local player stares at an
 * eye for half a second, Gaze sends a request; HostRequest marks the eye seen and queues a Reveal
 * that streams that player's position to the creature actor. All materials and meshes are
 * generated procedurally on first use and shared by every eye.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// YEUX DES MURS : tant que la creature est presente et la cruaute assez haute, des yeux
    /// s'ouvrent sur les murs et le plafond pres des explorateurs, hors de leur vue. Chaque oeil
    /// regarde le joueur le plus proche : s'il le fixe assez longtemps, la creature apprend ou il
    /// est pendant quelques secondes, puis l'oeil se referme. Host : tout le monde voit les memes yeux.
    /// </summary>
    internal static class WallEyes
    {
        /// <summary>
        /// Tag at index 0 of every state broadcast; OnEvent drops any message whose first element
        /// is not this value.
        /// </summary>
        internal const int KState = 63;            // host -> clients : etat des yeux
        /// <summary>
        /// First float of a client's "seen" request; HostRequest ignores arrays whose first
        /// element, cast to int, is not 90.
        /// </summary>
        internal const float RSeen = 90f;          // client -> host : Send(199, {90, id})

        /// <summary>
        /// Countdown to the next Broadcast. Any change to the host list sets it to 0 so the change
        /// goes out on the very next HostUpdate.
        /// </summary>
        static float syncT;
        // Rayon du globe.
        const float EyeR = 0.15f;
        // Paupiere : rayon un peu plus grand que le globe -> elle passe devant.
        const float LidR = 0.168f;
        // Recul du globe et des paupieres dans l'orbite.
        const float EyeZ = 0.02f;

        /// <summary>
        /// Shared by all eyes and created once by Mats, which treats a non-null white as proof that
        /// the whole set exists.
        /// </summary>
        static Material white, lidMat, socketMat, lashMat, black, cornea, stain;
        /// <summary>
        /// Built once by Meshes, which checks sphereMesh in the same way. Per-eye lashes are not
        /// stored here because Build generates them for each eye.
        /// </summary>
        static Mesh sphereMesh, corneaMesh, upLidMesh, downLidMesh, socketMesh, pupilMesh, stainMesh;

        /// <summary>
        /// Authoritative eye list on the host. It carries position, normal, seen flag and expiry
        /// time, but no visuals.
        /// </summary>
        static readonly List<Eye> host = new List<Eye>();
        /// <summary>
        /// Eyes this machine draws, filled from broadcasts. They hold the scene objects and all
        /// animation state.
        /// </summary>
        static readonly List<Eye> shown = new List<Eye>();
        /// <summary>
        /// Increases on every HostAdd and is left unchanged by HostReset, so an id seen after a
        /// reset never matches an eye from before it.
        /// </summary>
        static int nextId = 1;
        /// <summary>
        /// A negative value means no spawn is scheduled. The first eligible HostUpdate then picks a
        /// fresh 6 to 14 second delay.
        /// </summary>
        static float spawnT = -1f;
        /// <summary>
        /// One entry per revealed player at most, because HostRequest removes the old entry for
        /// that actor before adding a new one.
        /// </summary>
        static readonly List<Reveal> reveals = new List<Reveal>();

        /// <summary>
        /// The config entry must exist and be on, and the gore system must be enabled too.
        /// </summary>
        internal static bool Enabled
        {
            get { return Cfg.YeuxMursActifs != null && Cfg.YeuxMursActifs.B && Gore.Enabled; }
        }
        /// <summary>
        /// Takes the larger of the real level and the debug level, so a debug override can raise
        /// cruelty but never lower it.
        /// </summary>
        static float HostLevel { get { return Mathf.Max(Gore.Level, RedEyes.DebugLevel); } }

        /// <summary>
        /// Runs the spawn schedule, expiry, reveal streaming and periodic sync in that order.
        /// Expiry comes before the sync so that removals set syncT to 0 and go out in the same
        /// frame.
        /// </summary>
        internal static void HostUpdate(CreatureManager m, float dt)
        {
            if (!Enabled || m == null) return;
            float t = Time.time, lv = HostLevel;
            float seuil = Cfg.YeuxMursSeuil.V;
            if (lv >= seuil && m.MonsterPresent)
            {
                // Maps the level above the threshold onto 0..1. With threshold 0.5 and level 0.75
                // this gives 0.25 / 0.5 = 0.5. The 0.01 floor prevents a division by zero when the
                // threshold is 1.
                float p = Mathf.Clamp01((lv - seuil) / Mathf.Max(0.01f, 1f - seuil));
                // The first spawn waits 6 to 14 seconds after the conditions become true.
                if (spawnT < 0f) spawnT = t + Random.Range(6f, 14f);
                if (t >= spawnT)
                {
                    // The interval shrinks from the configured maximum toward the minimum as p
                    // rises, and the next line adds ±25% jitter.
                    float coupe = Mathf.Lerp(Cfg.YeuxMursIntervalleMax.V, Cfg.YeuxMursIntervalleMin.V, p);
                    spawnT = t + coupe * Random.Range(0.75f, 1.25f);
                    // The cap on open eyes grows from 2 at p = 0 to the configured maximum at p =
                    // 1. With a maximum of 6 and p = 0.5, Lerp gives 4.
                    int maxHere = Mathf.RoundToInt(Mathf.Lerp(2f, Cfg.YeuxMursMax.V, p));
                    // Only unseen eyes count toward the cap. A failed attempt waits a full
                    // interval, because spawnT has already moved forward.
                    if (OpenCount() < maxHere) HostTrySpawn(m, null);
                }
            }
            else spawnT = -1f;
            // Eyes past their End are dropped, and syncT = 0 forces a broadcast so clients notice
            // the missing ids and close them.
            for (int i = host.Count - 1; i >= 0; i--)
                if (t >= host[i].End) { host.RemoveAt(i); syncT = 0f; }
            // Reveals : la position du joueur vu part vers la creature tant que ca dure.
            for (int i = reveals.Count - 1; i >= 0; i--)
            {
                var rv = reveals[i];
                // A reveal ends when its time runs out or when there is no creature actor to
                // receive it.
                if (t >= rv.Until || m.CreatureActor <= 0) { reveals.RemoveAt(i); continue; }
                if (t < rv.Next) continue;
                // Limits sends to one every 0.35 s. A new Reveal has Next = 0, so its first
                // position goes out at once.
                rv.Next = t + 0.35f;
                var av = Net.AvatarOf(rv.Actor);
                // A player whose avatar is missing or disabled can no longer be tracked, so the
                // reveal is dropped.
                if (!av || av.isDisabled) { reveals.RemoveAt(i); continue; }
                // Sends the revealed player's current position, a zero byte and the actor id to
                // the creature actor only.
                Net.Send(185, new object[] { av.transform.position, (byte)0, rv.Actor }, m.CreatureActor, false);
            }
            // Broadcast sets syncT back to 2, so with no changes clients still get the full state
            // every 2 seconds.
            syncT -= dt;
            if (syncT <= 0f) Broadcast();
        }
        /// <summary>
        /// Eyes already seen are still in the list while they close, but they do not count against
        /// the spawn cap.
        /// </summary>
        static int OpenCount()
        {
            int n = 0;
            foreach (var a in host) if (!a.Seen) n++;
            return n;
        }
        /// <summary>
        /// Builds a list of live players, leaving out the one whose actor is the creature. It
        /// returns an empty list when there is no GameDirector.
        /// </summary>
        static List<PlayerAvatar> Explorers(CreatureManager m)
        {
            var l = new List<PlayerAvatar>();
            if (!GameDirector.instance) return l;
            foreach (var p in GameDirector.instance.PlayerList)
                if (p && !p.isDisabled && Net.ActorOf(p) != m.CreatureActor) l.Add(p);
            return l;
        }
        // Hote : cherche un mur / le plafond pres d'un explorateur, hors de sa vue.
        static bool HostTrySpawn(CreatureManager m, PlayerAvatar near)
        {
            // When near is null the anchor is a random explorer. A false result means no spot
            // passed the checks in 30 tries, or the preconditions below failed.
            var ex = Explorers(m);
            if (ex.Count == 0 || !LevelGenerator.Instance || LevelGenerator.Instance.LevelPathPoints == null) return false;
            // Spawn anchor: the player given in near (or, without one, the random explorer) whose
            // position every candidate cell distance below is measured from.
            Vector3 home = (near ? near : ex[Random.Range(0, ex.Count)]).transform.position;
            var cells = new List<Vector3>();
            foreach (var lp in LevelGenerator.Instance.LevelPathPoints)
            {
                if (!lp) continue;
                float d = Vector3.Distance(lp.transform.position, home);
                // Keeps only path points between 4 and 15 m from the anchor, which is close enough
                // to matter but not right beside the player.
                if (d >= 4f && d <= 15f) cells.Add(lp.transform.position);
            }
            if (cells.Count == 0) return false;
            int mask = LayerMask.GetMask("Default");
            // Each try starts 1.2 m above a random cell. About 35% of tries cast straight up 4 m
            // for a ceiling; the others cast 7 m in a random horizontal direction for a wall.
            for (int tries = 0; tries < 30; tries++)
            {
                Vector3 from = cells[Random.Range(0, cells.Count)] + Vector3.up * 1.2f;
                bool ceil = Random.value < 0.35f;
                // The direction is a random yaw applied to forward, so it stays horizontal.
                Vector3 dir = ceil ? Vector3.up : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                RaycastHit h;
                if (!Physics.Raycast(from, dir, out h, ceil ? 4f : 7f, mask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 n = h.normal;
                // A ceiling hit needs a normal pointing mostly down (y ≤ -0.8). A wall hit needs a
                // near-horizontal normal (|y| ≤ 0.25); floors and slopes are rejected.
                if (ceil ? n.y > -0.8f : Mathf.Abs(n.y) > 0.25f) continue;
                // Jamais sur un objet qu'on peut saisir ou qui bouge.
                if (h.collider.GetComponentInParent<PhysGrabObject>() != null || h.collider.attachedRigidbody != null) continue;
                if (!ceil)
                {
                    // Mur : a hauteur d'homme au-dessus du sol.
                    RaycastHit sol;
                    // Casts down 4 m from a point 0.3 m in front of the wall to find the floor.
                    // The eye is accepted only between 0.8 and 2.6 m above it.
                    if (!Physics.Raycast(h.point + n * 0.3f, Vector3.down, out sol, 4f, mask, QueryTriggerInteraction.Ignore)) continue;
                    float haut = h.point.y - sol.point.y;
                    if (haut < 0.8f || haut > 2.6f) continue;
                }
                // Rejects edges, corners and small props that cannot hold the whole eye and
                // socket.
                if (!Flat(h.point, n, mask)) continue;
                // The eye sits 1 cm off the surface so the stain and socket do not z-fight with
                // the wall.
                Vector3 pos = h.point + n * 0.01f;
                bool libre = true;
                // Keeps eyes at least 6 m apart. Seen eyes still in the list also block nearby
                // spots until they expire.
                foreach (var o in host) if (Vector3.Distance(o.Pos, pos) < 6f) { libre = false; break; }
                // The eye is placed only if no explorer is looking at the spot right now, so it
                // opens out of sight.
                if (libre && !SeenByAnyone(ex, pos, n, mask)) { HostAdd(pos, n); return true; }
            }
            return false;
        }

        /// <summary>
        /// Builds a tangent frame on the surface and probes four points 0.28 m out along ±t and ±b.
        /// Each probe casts back from EyeR above the surface over 0.3 m, so it must hit a face at
        /// most about 0.15 m behind the plane. The hit's normal must be within the dot-0.9 limit of
        /// n.
        /// </summary>
        static bool Flat(Vector3 p, Vector3 n, int mask)
        {
            // Crossing a vertical normal with up would give a zero vector, so a ceiling normal
            // uses forward as the reference instead.
            Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 b = Vector3.Cross(n, t);
            for (int i = 0; i < 4; i++)
            {
                // Index 0 to 3 select +t, -t, +b and -b in turn.
                Vector3 d = (i == 0 ? t : i == 1 ? -t : i == 2 ? b : -b) * 0.28f;
                RaycastHit h;
                if (!Physics.Raycast(p + n * EyeR + d, -n, out h, 0.3f, mask, QueryTriggerInteraction.Ignore)) return false;
                if (Vector3.Dot(h.normal, n) < 0.9f) return false;   // bord ou angle : pas une surface plane
            }
            return true;
        }

        static bool SeenByAnyone(List<PlayerAvatar> ex, Vector3 pos, Vector3 n, int mask)
        {
            // Uses a point 1.5 m above each avatar's position and that avatar's forward, not the
            // local camera.
            foreach (var p in ex)
            {
                Vector3 eyes = p.transform.position + Vector3.up * 1.5f;
                Vector3 to = pos - eyes;
                // Players more than 18 m away do not count.
                if (to.magnitude > 18f) continue;
                // A surface facing away from the player cannot show the eye.
                if (Vector3.Dot(n, -to.normalized) < 0f) continue;          // on voit son dos
                // Requires a dot of at least 0.25 between facing and direction, a wide cone around
                // where the avatar faces.
                if (Vector3.Dot(p.transform.forward, to.normalized) < 0.25f) continue;  // hors champ
                // The line ends 0.1 m in front of the surface so the wall holding the eye does not
                // block the check. Any clear line means the spot is visible.
                if (!Physics.Linecast(eyes, pos + n * 0.1f, mask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        /// <summary>
        /// Also used by DebugHere, which adds an eye directly with no placement checks.
        /// </summary>
        static void HostAdd(Vector3 pos, Vector3 n)
        {
            // Each eye lives 30 to 45 seconds unless it is seen first.
            var e = new Eye { Id = nextId++, Pos = pos, N = n, End = Time.time + Random.Range(30f, 45f) };
            host.Add(e);
            syncT = 0f;
            Plugin.Log.LogInfo(string.Format("Creature : [Yeux des murs] un oeil s'ouvre en {0} ({1}), cruaute {2:0} %",
                pos, n.y < -0.8f ? "plafond" : "mur", HostLevel * 100f));
        }

        // Un client a croise le regard d'un oeil : la creature apprend ou il est.
        internal static void HostRequest(CreatureManager m, int actor, float[] rq)
        {
            // The request is [90, id] as floats, and the id is cast back to int.
            if (rq.Length < 2 || (int)rq[0] != 90) return;
            int id = (int)rq[1];
            // Looks up the eye by the id sent in the request.
            var e = host.Find(x => x.Id == id);
            // Unknown or already-seen ids are ignored, so when several players stare at one eye
            // only the first request reveals anyone.
            if (e == null || e.Seen) return;
            e.Seen = true;
            // Shortens the remaining life to 2.2 s. Clients widen the eye for 1.3 s after it is
            // seen and then close it before the id disappears.
            e.End = Time.time + 2.2f;
            syncT = 0f;
            var av = Net.AvatarOf(actor);
            string nom = av ? av.playerName : "?";
            Plugin.Log.LogInfo(string.Format("Creature : [Yeux des murs] {0} a croise le regard de l'oeil {1} : la creature sait ou il est ({2:0.#} s)",
                nom, id, Cfg.YeuxMursRevele.V));
            if (m.CreatureActor <= 0) return;
            // Replaces any running reveal for this actor, so a second sighting restarts the full
            // configured duration.
            reveals.RemoveAll(r => r.Actor == actor);
            reveals.Add(new Reveal { Actor = actor, Until = Time.time + Cfg.YeuxMursRevele.V });
            // Sends the notice only to the creature actor.
            Net.Send(183, new object[] { "Les murs l'ont vu. Tu sais ou il est...", 3f }, m.CreatureActor, true);
        }

        /// <summary>
        /// Resets the countdown to 2 s and packs the host list as a parallel id array plus a float
        /// array.
        /// </summary>
        static void Broadcast()
        {
            syncT = 2f;
            var ids = new int[host.Count];
            // Seven floats per eye: position xyz, normal xyz, then 1 or 0 for seen. Eye 2's normal
            // y, for example, is at index 2 × 7 + 4 = 18.
            var da = new float[host.Count * 7];
            for (int i = 0; i < host.Count; i++)
            {
                var a = host[i];
                ids[i] = a.Id;
                da[i * 7] = a.Pos.x; da[i * 7 + 1] = a.Pos.y; da[i * 7 + 2] = a.Pos.z;
                da[i * 7 + 3] = a.N.x; da[i * 7 + 4] = a.N.y; da[i * 7 + 5] = a.N.z;
                da[i * 7 + 6] = a.Seen ? 1f : 0f;
            }
            // Sent with target -1 and tagged with the current level id, so clients discard state
            // that belongs to another level.
            Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), ids, da }, -1, false);
        }

        /// <summary>
        /// Clears everything and broadcasts an empty list at once, so clients mark every shown eye
        /// as gone and close it.
        /// </summary>
        internal static void HostReset()
        {
            host.Clear();
            reveals.Clear();
            spawnT = -1f;
            syncT = 0f;
            Broadcast();
        }

        // Cote client : etat recu de l'hote.
        internal static void OnEvent(CreatureManager m, object[] a)
        {
            // Expects [tag, level id, int[] ids, float[] data] in the layout Broadcast builds;
            // other tags or levels are ignored.
            if ((int)a[0] != KState || (string)a[1] != CreatureManager.CurrentLevelId()) return;
            var ids = (int[])a[2];
            var da = (float[])a[3];
            // Ids missing from this message are eyes the host has removed.
            var vivants = new HashSet<int>(ids);
            // Gone keeps the time of the first absence only, so repeated messages do not restart
            // the close.
            foreach (var e in shown) if (!vivants.Contains(e.Id) && e.Gone < 0f) e.Gone = Time.time;
            for (int i = 0; i < ids.Length; i++)
            {
                int id = ids[i];
                var e = shown.Find(x => x.Id == id);
                if (e == null)
                {
                    // A new eye is created with no scene objects; LateUpdate builds them on its
                    // next pass.
                    e = new Eye
                    {
                        Id = id,
                        Pos = new Vector3(da[i * 7], da[i * 7 + 1], da[i * 7 + 2]),
                        N = new Vector3(da[i * 7 + 3], da[i * 7 + 4], da[i * 7 + 5]),
                        Born = Time.time
                    };
                    e.NextBlink = Time.time + Random.Range(3f, 8f);
                    shown.Add(e);
                }
                // The seen flag travels as a float, so it is tested against 0.5.
                if (da[i * 7 + 6] > 0.5f && !e.Seen)
                {
                    e.Seen = true;
                    // If this client is the one that stared, Gaze has already set SeenAt. The
                    // host's confirmation then does not restart the widen animation.
                    if (e.SeenAt < 0f) e.SeenAt = Time.time;
                }
            }
        }

        /// <summary>
        /// Drives every shown eye each frame: blinking, opening and closing, gaze target, saccades,
        /// pupil and the local stare test.
        /// </summary>
        internal static void LateUpdate(CreatureManager m)
        {
            // Also skips the camera and player lookups when there is nothing to draw.
            if (shown.Count == 0) return;
            // Eyes are never shown on an inactive manager or to the player who is the creature.
            // Their visuals are destroyed.
            if (!m.Active || m.IsLocalCreature) { ClearAll(); return; }
            float dt = Time.deltaTime, t = Time.time;
            Camera cam = Camera.main;
            PlayerAvatar me = PlayerAvatar.instance;
            bool canLook = cam && me && !me.isDisabled;
            int mask = LayerMask.GetMask("Default");
            for (int k = shown.Count - 1; k >= 0; k--)
            {
                var e = shown[k];
                // A failed Build leaves Root null, and the eye is then dropped from the list
                // instead of retrying every frame.
                if (!e.Root) Build(e);
                if (!e.Root) { shown.RemoveAt(k); continue; }
                // An eye closes once the host has removed it, or 1.3 s after it was seen.
                bool fermer = e.Gone >= 0f || e.SeenAt >= 0f && t - e.SeenAt > 1.3f;
                float but = fermer ? 0f : 1f;
                // Clignement
                if (t >= e.NextBlink) { e.Blink = 0.25f; e.NextBlink = t + Random.Range(4f, 10f); }
                if (e.Blink > 0f) { e.Blink -= dt; but = Mathf.Min(but, 0.1f); }
                // Closing is fast during a blink (9 per second) and slow otherwise (1.6). Opening
                // runs at 0.55 per second, so a new eye needs about 1.8 s to open from 0 to 1.
                float vit = but < e.Open ? (e.Blink > 0f ? 9f : 1.6f) : 0.55f;
                // Tout juste vu : l'oeil s'ecarquille.
                if (e.SeenAt >= 0f && t - e.SeenAt <= 1.3f) { but = 1.35f; vit = 6f; }
                e.Open = Mathf.MoveTowards(e.Open, but, dt * vit);
                float o = Mathf.Clamp(e.Open, 0f, 1.35f);
                // Lid angles grow linearly to 38° and 25° at o = 1, then faster past that. At o =
                // 1.35 they reach 38 + 0.35 × 42 = 52.7° and 25 + 0.35 × 32 = 36.2°.
                float haut = o <= 1f ? Mathf.Lerp(0f, 38f, o) : 38f + (o - 1f) * 42f;
                float bas = o <= 1f ? Mathf.Lerp(0f, 25f, o) : 25f + (o - 1f) * 32f;
                e.LidUp.localRotation = Quaternion.Euler(-haut, 0f, 0f);
                e.LidDown.localRotation = Quaternion.Euler(bas, 0f, 0f);
                // A slow pulse of ±1.2% on the body scale, phase-shifted by Id so neighbouring
                // eyes do not pulse together.
                if (e.Body) e.Body.localScale = Vector3.one * e.S * (1f + 0.012f * Mathf.Sin(t * 1.6f + e.Id));

                // Cible du regard : le joueur le plus proche (camera locale comprise).
                Vector3 cible = e.Pos + e.N;
                float best = 15f;
                if (canLook)
                {
                    // The local camera is taken first at any distance. Other players replace it
                    // only if their head, 1.5 m up, is closer.
                    best = Vector3.Distance(cam.transform.position, e.Pos);
                    cible = cam.transform.position;
                }
                if (GameDirector.instance)
                    foreach (var p in GameDirector.instance.PlayerList)
                    {
                        if (!p || p.isDisabled || p == me || Net.ActorOf(p) == m.CreatureActor) continue;
                        Vector3 tete = p.transform.position + Vector3.up * 1.5f;
                        float d = Vector3.Distance(tete, e.Pos);
                        if (d < best) { best = d; cible = tete; }
                    }
                // Converts the target direction into root space, where +Z points out of the wall
                // because Build aims the root along N.
                Vector3 look = e.Root.transform.InverseTransformDirection((cible - e.Pivot.position).normalized);
                // Saccades
                if (t >= e.NextSac)
                {
                    // Small random offsets make the gaze jitter. Once the eye has been seen they
                    // shrink from 0.07 to 0.015, so it locks on.
                    e.Sac = Random.insideUnitSphere * (e.SeenAt >= 0f ? 0.015f : 0.07f);
                    e.NextSac = t + Random.Range(0.25f, 1.4f);
                }
                look = (look + e.Sac).normalized;
                // Keeps the forward component at 0.35 or more, so the eye never turns far enough
                // to face into the wall.
                if (look.z < 0.35f) { look.z = 0.35f; look.Normalize(); }
                // The blend factor 1 - exp(-11 dt) makes the smoothing rate the same at any frame
                // rate.
                e.Pivot.localRotation = Quaternion.Slerp(e.Pivot.localRotation, Quaternion.LookRotation(look), 1f - Mathf.Exp(-dt * 11f));

                // Pupille : se contracte quand on la fixe, fente une fois vu.
                float dil = Mathf.Lerp(1f, 0.62f, Mathf.Clamp01(e.Dwell / 0.5f)) * (1f + 0.04f * Mathf.Sin(t * 3.1f + e.Id));
                // After a sighting the pupil becomes a slit: its width is 0.28 of the base 0.036
                // (0.01008) and its height is 1.3 times it (0.0468).
                Vector3 pup = e.SeenAt >= 0f ? new Vector3(0.01008f, 0.0468f, 0.036f) : new Vector3(0.036f * dil, 0.036f * dil, 0.036f);
                e.Pupil.localScale = Vector3.Lerp(e.Pupil.localScale, pup, 1f - Mathf.Exp(-dt * 10f));

                // Ferme : l'oeil se resorbe dans le mur.
                if (fermer && e.Open <= 0.02f)
                {
                    // Once the lids are nearly shut, the root shrinks by 1.5 per second, about
                    // 0.66 s from full size. At 0.01 the eye is destroyed and removed.
                    float sc = Mathf.Clamp01(e.Root.transform.localScale.x - dt * 1.5f);
                    e.Root.transform.localScale = Vector3.one * sc;
                    if (sc <= 0.01f) { Kill(e); shown.RemoveAt(k); continue; }
                }
                // Tested only for eyes this client has not reported, that are not yet seen or
                // gone, and that are more than 0.6 open.
                if (canLook && !e.Sent && !e.Seen && e.Gone < 0f && e.Open > 0.6f) Gaze(e, cam, dt, mask);
            }
        }

        // Le joueur local fixe-t-il l'oeil assez longtemps ?
        static void Gaze(Eye e, Camera cam, float dt, int mask)
        {
            // Dwell grows while the local camera holds the eye and drains twice as fast otherwise.
            // Half a second of net staring triggers the report once.
            Vector3 from = cam.transform.position;
            Vector3 to = e.Pos - from;
            float dist = to.magnitude;
            // The angle tolerance is max(4°, 9° - 0.3 × distance): 7.5° at 5 m and the 4° floor
            // from 17 m on. The eye must also face the camera and have a clear line to 0.12 m in
            // front of it.
            bool fixe = dist <= Cfg.YeuxMursPortee.V
                && Vector3.Angle(cam.transform.forward, to) <= Mathf.Max(4f, 9f - dist * 0.3f)
                && Vector3.Dot(e.N, -to.normalized) > 0.15f
                && !Physics.Linecast(from, e.Pos + e.N * 0.12f, mask, QueryTriggerInteraction.Ignore);
            // Drains at 2 × dt but never below zero, so a brief glance away costs twice its
            // length.
            e.Dwell = fixe ? e.Dwell + dt : Mathf.Max(0f, e.Dwell - dt * 2f);
            if (e.Dwell < 0.5f) return;
            // Sent blocks any repeat request, even if the host's confirmation is slow to arrive.
            e.Sent = true;
            // Set locally so this player sees the widen and slit at once instead of waiting for
            // the broadcast.
            e.SeenAt = Time.time;
            Net.Send(199, new float[] { RSeen, e.Id }, 0, true);
            GoreHud.Seen();
            try { Sfx.Play(Sfx.Thud, 0.9f); } catch { }
            // The squelch and whisper sounds are played at the eye's position.
            GoreSfx.Squelch(e.Pos, 1f, 0.6f);
            GoreSfx.Whisper(e.Pos);
            Hud.Message("IL T'A VU... elle sait ou tu es.", 3f);
        }

        /// <summary>
        /// Creates the shared materials once, using the Standard shader's standard keyword and
        /// property setup.
        /// </summary>
        static void Mats()
        {
            if (white) return;
            Shader std = Shader.Find("Standard");
            Texture2D alb, nrm, em;
            ScleraTex(out alb, out nrm, out em);
            white = Lit(std, alb, nrm, 0.6f, 0.82f);
            white.EnableKeyword("_EMISSION");
            white.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            white.SetTexture("_EmissionMap", em);
            white.SetColor("_EmissionColor", Color.white);
            LidTex(out alb, out nrm);
            lidMat = Lit(std, alb, nrm, 1.1f, 0.55f);
            SocketTex(out alb, out nrm);
            socketMat = Lit(std, alb, nrm, 1.2f, 0.6f);
            // Solid near-black for the lashes, with moderate gloss.
            lashMat = new Material(std) { hideFlags = HideFlags.DontSave, color = new Color(0.03f, 0.02f, 0.02f) };
            lashMat.SetFloat("_Glossiness", 0.35f);
            black = new Material(std) { hideFlags = HideFlags.DontSave, color = new Color(0.005f, 0f, 0f) };
            black.SetFloat("_Glossiness", 0.97f);
            cornea = new Material(std) { hideFlags = HideFlags.DontSave, color = new Color(1f, 1f, 1f, 0.06f) };
            // Transparent mode with One / OneMinusSrcAlpha premultiplied blending and no depth
            // writes, so the cornea adds only a faint highlight over the globe.
            cornea.SetFloat("_Mode", 3f);
            cornea.SetInt("_SrcBlend", 1);
            cornea.SetInt("_DstBlend", 10);
            cornea.SetInt("_ZWrite", 0);
            cornea.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            // Queue 3001 draws the cornea after the default transparent queue (3000), over the
            // opaque globe.
            cornea.renderQueue = 3001;
            cornea.SetFloat("_Glossiness", 0.99f);
            stain = new Material(std) { hideFlags = HideFlags.DontSave, mainTexture = StainTex() };
            stain.SetFloat("_Mode", 2f);
            stain.SetInt("_SrcBlend", 5);
            stain.SetInt("_DstBlend", 10);
            stain.SetInt("_ZWrite", 0);
            stain.EnableKeyword("_ALPHABLEND_ON");
            // The stain uses Fade mode (SrcAlpha / OneMinusSrcAlpha) at queue 2999, so it blends
            // over the wall before other transparent objects.
            stain.renderQueue = 2999;
            stain.SetFloat("_Glossiness", 0.7f);
        }
        /// <summary>
        /// Opaque, non-metallic Standard material with the albedo and normal map given and a chosen
        /// bump strength.
        /// </summary>
        static Material Lit(Shader std, Texture2D alb, Texture2D nrm, float bump, float gloss)
        {
            var mat = new Material(std) { hideFlags = HideFlags.DontSave, color = Color.white, mainTexture = alb };
            mat.SetFloat("_Glossiness", gloss);
            mat.SetFloat("_Metallic", 0f);
            mat.SetTexture("_BumpMap", nrm);
            mat.SetFloat("_BumpScale", bump);
            mat.EnableKeyword("_NORMALMAP");
            return mat;
        }
        /// <summary>
        /// Empty transform under parent, used as a pivot for the body, globe and lids.
        /// </summary>
        static Transform Node(Transform parent, string name, Vector3 pos)
        {
            Transform tr = new GameObject(name).transform;
            tr.SetParent(parent, false);
            tr.localPosition = pos;
            return tr;
        }
        /// <summary>
        /// One mesh renderer with shadows off, so the eye's parts do not darken each other or the
        /// wall.
        /// </summary>
        static GameObject Piece(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject("CreatureOeil" + name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Turns off shadow casting for this piece.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Builds all shared meshes once. The globe, cornea and pupil all use pk or +Z as
        /// "forward", which matches the root facing out of the wall.
        /// </summary>
        static void Meshes()
        {
            if (sphereMesh) return;
            // Theta runs 0..π over 33 rows and phi 0..2π over 49 columns. UV v = i / 32 is 0 at
            // the front pole, where ScleraTex paints the iris (v < 0.142).
            sphereMesh = Grid(33, 48, (i, k) =>
                (pk(i / 32f * Mathf.PI, k / 48f * Mathf.PI * 2f, EyeR), new Vector2(k / 48f, i / 32f)), false);
            // Cornee : calotte un peu bombee devant l'iris.
            corneaMesh = Grid(9, 32, (i, k) =>
            {
                // The cap reaches 0.62 rad from the pole, slightly wider than the iris band, so
                // the iris and its rim sit under the cornea.
                float th = i / 8f * 0.62f;
                float ph = k / 32f * Mathf.PI * 2f;
                // Bulge of 0.0085 at the centre falling to 0 at the rim, on top of 2 mm above the
                // globe so the cap never dips into it.
                float bombe = 0.0085f * Mathf.Cos(Mathf.Clamp01(th / 0.62f) * Mathf.PI * 0.5f);
                return (pk(th, ph, EyeR + 0.002f + bombe), new Vector2(k / 32f, i / 8f));
            }, false);
            pupilMesh = Grid(5, 24, (i, k) =>
            {
                // Unit disc that Build scales to 0.036. The -0.15 r² dip pushes the rim back, so
                // the centre sits forward against the globe.
                float r = i / 4f;
                float ph = k / 24f * Mathf.PI * 2f;
                return (new Vector3(Mathf.Cos(ph) * r, Mathf.Sin(ph) * r, -0.15f * r * r), new Vector2(k / 24f, r));
            }, false, true);
            // The lower lid is the same surface as the upper one, mirrored in y by the sign
            // argument.
            upLidMesh = LidMesh(1f);
            downLidMesh = LidMesh(-1f);
            // Orbite de chair autour du globe.
            socketMesh = Grid(16, 48, (i, k) =>
            {
                // Ring from radius 0.11 to 0.36 with Perlin wobble of ±10%, stretched 1.12 wide
                // and 0.92 tall, so the socket is a slightly irregular oval.
                float f = i / 15f;
                float ph = k / 48f * Mathf.PI * 2f;
                float r = Mathf.Lerp(0.11f, 0.36f, f);
                float n = Mathf.PerlinNoise(Mathf.Cos(ph) * 1.7f + 3f, Mathf.Sin(ph) * 1.7f + 5f);
                r *= 0.9f + 0.2f * n;
                // Depth rises to 0.075 at 30% of the way out and then falls to -0.018, forming a
                // raised lip that sinks back into the wall.
                float z = f < 0.3f
                    ? Mathf.Lerp(-0.01f, 0.075f, Mathf.Sin(f / 0.3f * Mathf.PI * 0.5f))
                    : Mathf.Lerp(0.075f, -0.018f, Mathf.Pow((f - 0.3f) / 0.7f, 0.8f));
                z += 0.012f * (n - 0.5f) * f;
                return (new Vector3(Mathf.Cos(ph) * r * 1.12f, Mathf.Sin(ph) * r * 0.92f, z), new Vector2(k / 48f, f));
            }, false, true);
            // A 1.25 m square. The (i - 0.6) offset puts texture row 0.6 at the eye centre, which
            // matches StainTex's blot centre at 0.6 × S.
            stainMesh = Grid(2, 1, (i, k) =>
                (new Vector3((k - 0.5f) * 1.25f, (i - 0.6f) * 1.25f, 0.004f), new Vector2(k, i)), false, true);
        }
        /// <summary>
        /// s = 1 builds the upper lid and s = -1 the lower. Rows 0 and 1 form the rim that hugs the
        /// globe; rows 2 to 13 sweep the skin back over it.
        /// </summary>
        static Mesh LidMesh(float s)
        {
            // Two-sided, so the lid's inner face also renders from behind.
            return Grid(14, 26, (i, k) =>
            {
                float a = Mathf.Lerp(-1.53f, 1.53f, k / 26f);
                float th, r, v;
                // The rim starts at 0.1515, just inside the globe radius 0.15 plus EyeZ offset,
                // and steps out to 0.166 so the edge looks thick.
                if (i == 0) { th = 0f; r = 0.1515f; v = 0f; }
                else if (i == 1) { th = 0.012f; r = 0.166f; v = 0.05f; }
                else
                {
                    // Skin rows run from 0 to 1 and move back over the globe to 1.95 rad.
                    float e = (i - 2) / 11f;
                    th = Mathf.Lerp(0.05f, 1.95f, e);
                    float bourrelet = s > 0f
                        ? 0.012f * Mathf.Exp(-(e - 0.32f) * (e - 0.32f) / 0.01f)
                        : 0.007f * Mathf.Exp(-(e - 0.18f) * (e - 0.18f) / 0.008f);
                    // Adds a Gaussian fold, larger and farther back on the upper lid. Scaling it
                    // by cos(a) fades it toward the corners.
                    r = LidR + bourrelet * Mathf.Cos(a);
                    v = Mathf.Lerp(0.09f, 1f, e);
                }
                // The arc angle a spans ±1.53 rad across the eye, and th lifts the point toward +y
                // or -y by the sign s.
                return (new Vector3(Mathf.Sin(a), Mathf.Cos(a) * Mathf.Sin(th) * s, Mathf.Cos(a) * Mathf.Cos(th)) * r, new Vector2(k / 26f, v));
            }, true);
        }
        /// <summary>
        /// Builds count lashes, each a tapering strip of 4 segments. The rnd passed in is seeded
        /// from the eye id, so an eye gets the same lashes wherever it is built.
        /// </summary>
        static Mesh Lashes(float s, int count, float len, System.Random rnd)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int c = 0; c < count; c++)
            {
                // Lashes are spaced evenly across ±1.15 rad, with up to 0.6 of a slot of jitter
                // each.
                float ang = Mathf.Lerp(-1.15f, 1.15f, (c + (float)rnd.NextDouble() * 0.6f) / count);
                float l = len * (0.7f + 0.3f * Mathf.Cos(ang)) * (0.8f + 0.4f * (float)rnd.NextDouble());
                Vector3 outw = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 up = new Vector3(0f, s, 0f);
                Vector3 side = new Vector3(Mathf.Cos(ang), 0f, -Mathf.Sin(ang));
                // Each lash roots at radius 0.167, just outside the lid surface at LidR.
                Vector3 p = outw * 0.167f;
                float w = 0.0028f;
                int b0 = verts.Count;
                for (int k = 0; k <= 4; k++)
                {
                    float f = k / 4f;
                    // Each lash bends from mostly outward at its root to mostly up (or down for
                    // the lower lid) at its tip.
                    Vector3 dir = (outw * Mathf.Lerp(1f, 0.35f, f) + up * Mathf.Lerp(0.35f, 1.1f, f)).normalized;
                    if (k > 0) p += dir * (l / 4f);
                    // Width shrinks from 0.0028 to 15% of that at the tip.
                    float hw = w * (1f - f * 0.85f);
                    verts.Add(p - side * hw);
                    verts.Add(p + side * hw);
                }
                for (int k = 0; k < 4; k++)
                {
                    int t = b0 + k * 2;
                    // Les deux faces du cil.
                    tris.Add(t); tris.Add(t + 2); tris.Add(t + 1);
                    // Each quad is added with both windings, so the thin strip is visible from
                    // either side.
                    tris.Add(t + 1); tris.Add(t + 2); tris.Add(t + 3);
                    tris.Add(t); tris.Add(t + 1); tris.Add(t + 2);
                    tris.Add(t + 1); tris.Add(t + 3); tris.Add(t + 2);
                }
            }
            var mesh = new Mesh { name = "CreatureCils", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Samples f on a rows × (cols + 1) grid; the extra column repeats the first for a clean UV
        /// seam. It then makes the normals point out, optionally doubles the faces, and computes
        /// tangents for the normal maps.
        /// </summary>
        static Mesh Grid(int rows, int cols, System.Func<int, int, (Vector3, Vector2)> f, bool twoSided, bool frontZ = false)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Each row has cols + 1 vertices.
            int stride = cols + 1;
            for (int i = 0; i < rows; i++)
                for (int k = 0; k <= cols; k++)
                {
                    var vu = f(i, k);
                    verts.Add(vu.Item1);
                    uvs.Add(vu.Item2);
                }
            // Two triangles per grid cell, between row i and row i + 1.
            for (int i = 0; i + 1 < rows; i++)
                for (int k = 0; k < cols; k++)
                {
                    // a and b are neighbours in row i, and c and d are directly below them in the
                    // next row.
                    int a = i * stride + k, b = a + 1, c = a + stride, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh { name = "CreatureOeil", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var nrm = new List<Vector3>();
            mesh.GetNormals(nrm);
            // Normales vers l'exterieur (ou vers +Z) : sinon on retourne les faces.
            float sum = 0f;
            // Curved shells test normals against vertex position (outward). Flat shapes passed
            // with frontZ test normal.z instead, where position says nothing.
            for (int i = 0; i < verts.Count; i++) sum += frontZ ? nrm[i].z : Vector3.Dot(nrm[i], verts[i]);
            // A negative sum means most faces point inward, so every triangle's winding and every
            // normal is flipped.
            if (sum < 0f)
            {
                for (int t = 0; t < tris.Count; t += 3) { int tmp = tris[t + 1]; tris[t + 1] = tris[t + 2]; tris[t + 2] = tmp; }
                for (int i = 0; i < nrm.Count; i++) nrm[i] = -nrm[i];
            }
            // The back copy reuses positions and UVs with negated normals and reversed winding, so
            // each side lights correctly.
            if (twoSided)
            {
                int nv = verts.Count;
                // Duplicates the vertices and UVs, flipping normals for the back face.
                for (int i = 0; i < nv; i++) { verts.Add(verts[i]); uvs.Add(uvs[i]); nrm.Add(-nrm[i]); }
                int nt = tris.Count;
                for (int t = 0; t < nt; t += 3) { tris.Add(tris[t] + nv); tris.Add(tris[t + 2] + nv); tris.Add(tris[t + 1] + nv); }
            }
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.SetNormals(nrm);
            // Tangents are computed after the final normals, which the normal-mapped materials
            // need.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Assembles the eye's objects under one root and stores their transforms in e. Any
        /// exception is logged and leaves e.Root null, which LateUpdate treats as a failed build.
        /// </summary>
        static void Build(Eye e)
        {
            try
            {
                Mats();
                Meshes();
                // The seed depends only on the id, so lashes match on every client. Roll and size
                // below use UnityEngine.Random and may differ between clients.
                var rnd = new System.Random(e.Id * 7919 + 13);
                var root = new GameObject("CreatureOeilDuMur");
                // LookRotation needs an up vector not parallel to N, so ceiling eyes use forward.
                Vector3 up = Mathf.Abs(e.N.y) > 0.9f ? Vector3.forward : Vector3.up;
                // Aims +Z out of the surface, plus up to ±10° of random roll.
                root.transform.SetPositionAndRotation(e.Pos, Quaternion.LookRotation(e.N, up) * Quaternion.Euler(0f, 0f, Random.Range(-10f, 10f)));
                root.transform.localScale = Vector3.one;
                // Size factor of 0.85 to 1.2. LateUpdate reuses it for the breathing scale.
                e.S = Random.Range(0.85f, 1.2f);
                Transform body = Node(root.transform, "Corps", Vector3.zero);
                body.localScale = Vector3.one * e.S;
                Piece(body, "Tache", stainMesh, stain);
                Piece(body, "Chair", socketMesh, socketMat);
                // The globe pivot and both lid nodes sit EyeZ out from the body, so the lids
                // rotate about the globe's centre.
                Transform pivot = Node(body, "Pivot", new Vector3(0f, 0f, EyeZ));
                Piece(pivot, "Globe", sphereMesh, white);
                GameObject pupil = Piece(pivot, "Pupille", pupilMesh, black);
                // Just past the globe radius of 0.15, so the pupil sits on the front of the
                // sphere, under the cornea.
                pupil.transform.localPosition = new Vector3(0f, 0f, 0.1508f);
                pupil.transform.localScale = new Vector3(0.036f, 0.036f, 0.036f);
                Piece(pivot, "Cornee", corneaMesh, cornea);
                Transform lidUp = Node(body, "PaupiereHaut", new Vector3(0f, 0f, EyeZ));
                Transform lidDown = Node(body, "PaupiereBas", new Vector3(0f, 0f, EyeZ));
                Piece(lidUp, "Paupiere", upLidMesh, lidMat);
                Piece(lidDown, "Paupiere", downLidMesh, lidMat);
                Piece(lidUp, "Cils", Lashes(1f, 26, 0.05f, rnd), lashMat);
                Piece(lidDown, "Cils", Lashes(-1f, 14, 0.026f, rnd), lashMat);
                e.Root = root;
                e.Body = body;
                e.Pivot = pivot;
                e.Pupil = pupil.transform;
                e.LidUp = lidUp;
                e.LidDown = lidDown;
                // Starts shut, so each eye opens gradually in LateUpdate.
                e.Open = 0f;
                e.NextSac = Time.time + 0.5f;
                GoreSfx.Squelch(e.Pos, 0.35f, 0.7f);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Yeux des murs] oeil impossible : " + ex.Message);
            }
        }

        /// <summary>
        /// RGBA32 with mipmaps. linear is true only for normal maps, so they are not
        /// gamma-corrected.
        /// </summary>
        static Texture2D MakeTex(int w, int h, Color[] px, bool linear, TextureWrapMode wu, TextureWrapMode wv)
        {
            // Creates the RGBA32 texture with mipmaps.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { hideFlags = HideFlags.DontSave };
            tex.anisoLevel = 4;
            tex.wrapModeU = wu;
            tex.wrapModeV = wv;
            tex.SetPixels(px);
            // Apply(true) uploads the pixels and builds the mip chain.
            tex.Apply(true);
            return tex;
        }
        /// <summary>
        /// Hermite smoothstep. For example, SS(0, 1, 0.5) = 0.5, and any x ≤ a gives 0 while x ≥ b
        /// gives 1.
        /// </summary>
        static float SS(float a, float b, float x)
        {
            // Clamps the input position to 0..1 before the curve is applied.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        // Vaisseau sanguin : marche aleatoire qui s'amincit et se ramifie.
        static void Vessel(float[] mask, int W, int H, System.Random rnd, float x, float y, float ang, float width, int len,
            bool wrapX, System.Func<float, float, float> pref, float jitter, int depth)
        {
            // Walks one pixel per step, turning 8% toward pref(x, y) plus random jitter. Each step
            // stamps a soft disc into mask, keeping the largest value, and the width tapers to 30%
            // by the end.
            for (int s = 0; s < len; s++)
            {
                float want = pref(x, y);
                // DeltaAngle works in degrees, so the turn is converted from radians and back.
                ang += Mathf.DeltaAngle(ang * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad * 0.08f + ((float)rnd.NextDouble() - 0.5f) * jitter;
                x += Mathf.Cos(ang);
                y += Mathf.Sin(ang);
                // The walk ends at the top or bottom edge, and at the sides too unless wrapX is
                // set.
                if (y < 0f || y >= H || !wrapX && (x < 0f || x >= W)) return;
                // The stroke width narrows linearly to 30% of its start over len steps.
                float w = width * (1f - 0.7f * s / len);
                int r = Mathf.CeilToInt(w + 1f);
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Pixel coordinate of each stamp cell around the current point.
                        int px = (int)x + dx, py = (int)y + dy;
                        if (py < 0 || py >= H) continue;
                        // The double modulo keeps negative x inside 0..W-1 when wrapping.
                        if (wrapX) px = (px % W + W) % W;
                        else if (px < 0 || px >= W) continue;
                        float d = Mathf.Sqrt((float)(dx * dx + dy * dy));
                        // Soft edge: with w = 1.5, offsets of 0 to 1 give 1 and an offset of 2
                        // gives 0.
                        float v = Mathf.Clamp01(w + 0.5f - d);
                        if (v > mask[py * W + px]) mask[py * W + px] = v;
                    }
                // A 3.5% chance each step starts a branch at 0.7 of the width, with 60% of the
                // remaining length. It veers 0.5 to 1.1 rad to either side and has one less depth.
                if (depth > 0 && rnd.NextDouble() < 0.035)
                    Vessel(mask, W, H, rnd, x, y, ang + ((float)rnd.NextDouble() < 0.5 ? -1f : 1f) * (0.5f + (float)rnd.NextDouble() * 0.6f),
                        w * 0.7f, (int)((len - s) * 0.6f), wrapX, pref, jitter, depth - 1);
            }
        }
        // Globe : iris orange/rouge vers l'avant, sclere jaunie et veinee.
        static void ScleraTex(out Texture2D alb, out Texture2D nrm, out Texture2D em)
        {
            // Fixed seed 11 makes every eye's globe texture the same. U wraps around the globe and
            // v runs from the front pole (0) to the back (1).
            const int W = 512, H = 256;
            var veins = new float[W * H];
            // Fixed seed, so the vein pattern is the same on every run.
            var rnd = new System.Random(11);
            for (int s = 0; s < 20; s++)
                Vessel(veins, W, H, rnd, (s + (float)rnd.NextDouble() * 0.7f) * W / 20f, H * (0.5f + 0.4f * (float)rnd.NextDouble()),
                    -Mathf.PI / 2f, 0.8f + (float)rnd.NextDouble() * 0.9f, 80 + rnd.Next(90), true, (lx, ly) => -Mathf.PI / 2f, 0.5f, 2);
            var col = new Color[W * H];
            var emi = new Color[W * H];
            var hgt = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Each texel is sampled at its centre.
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    int i = y * W + x;
                    // Perlin is sampled on a circle of cos and sin of u, so the texture has no
                    // seam where u wraps.
                    float cu = Mathf.Cos(u * Mathf.PI * 2f), su = Mathf.Sin(u * Mathf.PI * 2f);
                    Color c;
                    Color glow = Color.black;
                    float h;
                    // Rows with v < 0.142 are the iris, and r runs 0 to 1 from the pupil to the
                    // limbus.
                    if (v < 0.142f)
                    {
                        // Iris
                        float r = v / 0.142f;
                        // Two octaves of fibre noise; the second stretches with r, so fibres run
                        // outward from the pupil.
                        float fib = Mathf.PerlinNoise(cu * 9f + 20f + r * 1.5f, su * 9f + 20f) * 0.55f
                            + Mathf.PerlinNoise(cu * 22f + 50f, su * 22f + 50f + r * 4f) * 0.45f;
                        c = Color.Lerp(new Color(0.95f, 0.52f, 0.1f), new Color(0.42f, 0.03f, 0.02f), SS(0.2f, 0.95f, r)) * (0.55f + 0.7f * fib);
                        // A bright collarette ring at about r = 0.42, wavy with 14 lobes around.
                        float ring = 0.42f + 0.05f * Mathf.Sin(u * Mathf.PI * 2f * 14f) + 0.03f * Mathf.PerlinNoise(u * 40f, 3f);
                        float cr = 1f - Mathf.Clamp01(Mathf.Abs(r - ring) / 0.045f);
                        c = Color.Lerp(c, new Color(1f, 0.75f, 0.35f), cr * 0.6f);
                        if (Mathf.PerlinNoise(cu * 5f + 40f + r * 6f, su * 5f + 40f + r * 6f) > 0.66f && r > 0.5f) c *= 0.7f;
                        // The iris darkens toward its outer edge from r = 0.82.
                        c = Color.Lerp(c, new Color(0.04f, 0f, 0f), SS(0.82f, 1f, r));
                        // Emission is half the iris colour and fades out at the rim, so only the
                        // iris glows.
                        glow = c * 0.5f * (1f - SS(0.8f, 1f, r));
                        h = fib * 0.6f + cr * 0.4f;
                    }
                    else
                    {
                        // Sclere
                        float w = (v - 0.142f) / 0.858f;
                        // The sclera shades from pale at the limbus to yellowed toward the back.
                        c = Color.Lerp(new Color(0.9f, 0.84f, 0.76f), new Color(0.7f, 0.58f, 0.42f), SS(0.1f, 0.8f, w));
                        c = Color.Lerp(c, new Color(0.88f, 0.5f, 0.46f), (1f - SS(0f, 0.12f, w)) * 0.55f);
                        float tache = Mathf.PerlinNoise(cu * 3f + 7f + v * 8f, su * 3f + 7f);
                        c = Color.Lerp(c, new Color(0.8f, 0.4f, 0.32f), SS(0.66f, 0.82f, tache) * 0.2f);
                        float vein = veins[i];
                        c = Color.Lerp(c, new Color(0.6f, 0.06f, 0.06f), vein * 0.75f);
                        // A dark limbal ring over the first 2% of the sclera band.
                        float limbe = 1f - SS(0f, 0.02f, w);
                        c = Color.Lerp(c, new Color(0.08f, 0.02f, 0.02f), limbe * 0.8f);
                        h = vein * 0.7f + tache * 0.1f;
                    }
                    c.a = 1f;
                    glow.a = 1f;
                    col[i] = c;
                    emi[i] = glow;
                    hgt[i] = h;
                }
            // U repeats because the sphere wraps; V clamps because the poles must not bleed into
            // each other.
            alb = MakeTex(W, H, col, false, TextureWrapMode.Repeat, TextureWrapMode.Clamp);
            em = MakeTex(W, H, emi, false, TextureWrapMode.Repeat, TextureWrapMode.Clamp);
            // The normal map is derived from the height field h.
            nrm = MakeTex(W, H, ChapelPaint.Normal(W, H, hgt, 1.6f, false), true, TextureWrapMode.Repeat, TextureWrapMode.Clamp);
        }
        static void LidTex(out Texture2D alb, out Texture2D nrm)
        {
            // Seed 23 and clamped UVs. v runs from the lid margin (LidMesh v = 0) to the far edge
            // of the skin.
            const int W = 128, H = 96;
            var veins = new float[W * H];
            // Fixed seed, so the lid veins are the same on every run.
            var rnd = new System.Random(23);
            for (int s = 0; s < 14; s++)
                Vessel(veins, W, H, rnd, rnd.Next(W), H * (0.4f + 0.55f * (float)rnd.NextDouble()),
                    -Mathf.PI / 2f + ((float)rnd.NextDouble() - 0.5f) * 1.5f, 0.8f, 30 + rnd.Next(40), false, (lx, ly) => -Mathf.PI / 2f, 0.7f, 2);
            var col = new Color[W * H];
            var hgt = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    int i = y * W + x;
                    float n = Mathf.PerlinNoise(u * 12f, v * 9f);
                    // Colour shifts from pink skin to a darker shade as v increases, with the
                    // boundary moved by noise.
                    Color c = Color.Lerp(new Color(0.66f, 0.38f, 0.34f), new Color(0.3f, 0.12f, 0.15f), SS(0.35f, 0.95f, v + (n - 0.5f) * 0.2f));
                    // Plis de la paupiere
                    float pli = Mathf.Pow(Mathf.Clamp01(Mathf.Sin((v * 34f + Mathf.PerlinNoise(u * 4f, v * 2f) * 3f) * Mathf.PI * 2f)), 6f)
                        * SS(0.08f, 0.2f, v) * (1f - SS(0.6f, 0.9f, v));
                    // The lid folds darken the colour by up to 35%.
                    c *= 1f - 0.35f * pli;
                    // Scattered single-pixel pores where the hash exceeds 0.97.
                    float pore = ChapelPaint.Hash(x * 13 + 1, y * 29 + 5) > 0.97f ? 1f : 0f;
                    c *= 1f - 0.18f * pore;
                    c = Color.Lerp(c, new Color(0.35f, 0.1f, 0.25f), veins[i] * 0.7f);
                    // A red band along the first few percent of v marks the wet lid margin.
                    float bord = 1f - SS(0.03f, 0.08f, v);
                    c = Color.Lerp(c, new Color(0.62f, 0.1f, 0.1f), bord);
                    c.a = 1f;
                    col[i] = c;
                    // Folds and pores are recessed and veins raised in the height map.
                    hgt[i] = -pli * 0.6f - pore * 0.3f + veins[i] * 0.3f + n * 0.2f;
                }
            alb = MakeTex(W, H, col, false, TextureWrapMode.Clamp, TextureWrapMode.Clamp);
            nrm = MakeTex(W, H, ChapelPaint.Normal(W, H, hgt, 2.2f, false), true, TextureWrapMode.Clamp, TextureWrapMode.Clamp);
        }
        static void SocketTex(out Texture2D alb, out Texture2D nrm)
        {
            // Seed 37. v runs from the inner edge by the globe (0) to the outer lip. Veins start
            // near v < 0.15 and head outward (+π/2).
            const int W = 256, H = 96;
            var veins = new float[W * H];
            var rnd = new System.Random(37);
            // Thirty veins start near the globe and are pulled outward.
            for (int s = 0; s < 30; s++)
                Vessel(veins, W, H, rnd, rnd.Next(W), H * 0.15f * (float)rnd.NextDouble(), Mathf.PI / 2f,
                    1.2f + (float)rnd.NextDouble(), 50 + rnd.Next(50), true, (lx, ly) => Mathf.PI / 2f, 0.6f, 3);
            var col = new Color[W * H];
            var hgt = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    int i = y * W + x;
                    float cu = Mathf.Cos(u * Mathf.PI * 2f), su = Mathf.Sin(u * Mathf.PI * 2f);
                    float grain = Mathf.PerlinNoise(u * 90f, v * 6f);
                    float n = Mathf.PerlinNoise(cu * 3f + 9f + v * 4f, su * 3f + 9f);
                    Color vif = new Color(0.5f, 0.07f, 0.07f) * (0.7f + 0.5f * grain);
                    Color peau = new Color(0.58f, 0.3f, 0.28f) * (0.85f + 0.3f * n);
                    Color fond = new Color(0.12f, 0.05f, 0.07f) * (0.8f + 0.4f * n);
                    // Raw red near the globe shades to skin and then dark flesh at the outer edge.
                    // Veins fade out over the last 30%.
                    Color c = Color.Lerp(vif, peau, SS(0.12f, 0.3f, v + (n - 0.5f) * 0.15f));
                    c = Color.Lerp(c, fond, SS(0.6f, 0.95f, v + (n - 0.5f) * 0.25f));
                    c = Color.Lerp(c, new Color(0.38f, 0.04f, 0.06f), veins[i] * 0.85f * (1f - SS(0.7f, 1f, v)));
                    // Thin creases where the noise is close to 0.5, only in the outer half.
                    float fente = Mathf.Abs(Mathf.PerlinNoise(cu * 6f + 30f, su * 6f + 30f + v * 3f) - 0.5f);
                    bool ride = fente < 0.018f && v > 0.5f;
                    if (ride) c *= 0.35f;
                    c.a = 1f;
                    col[i] = c;
                    hgt[i] = (v < 0.2f ? grain * 0.5f : n * 0.4f) + veins[i] * 0.5f - (ride ? 0.4f : 0f);
                }
            alb = MakeTex(W, H, col, false, TextureWrapMode.Repeat, TextureWrapMode.Clamp);
            nrm = MakeTex(W, H, ChapelPaint.Normal(W, H, hgt, 2.4f, false), true, TextureWrapMode.Repeat, TextureWrapMode.Clamp);
        }
        // Tache de sang autour de l'oeil : flaque, veines, filets et coulures vers le bas.
        static Texture2D StainTex()
        {
            // Stain texture centred at (128, 153.6). The veins are pulled away from the centre by
            // fuite, and the fine threads spread freely.
            const int S = 256;
            var veins = new float[S * S];
            var fins = new float[S * S];
            var drips = new float[S * S];
            var rnd = new System.Random(5);
            // Centre column of the blot. With cy = 0.6 × S, it lines up with the stain quad's
            // offset.
            float cx = 128f;
            float cy = S * 0.6f;
            // Preferred direction points straight away from the centre, so veins radiate outward.
            System.Func<float, float, float> fuite = (lx, ly) => Mathf.Atan2(ly - cy, lx - cx);
            for (int s = 0; s < 26; s++)
            {
                float a = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                Vessel(veins, S, S, rnd, cx + Mathf.Cos(a) * 40f, cy + Mathf.Sin(a) * 34f, a, 1.6f + (float)rnd.NextDouble(), 40 + rnd.Next(60), false, fuite, 0.5f, 3);
            }
            // Seven thin dark threads start a little farther out than the veins and wander more.
            for (int s = 0; s < 7; s++)
            {
                // Start angle around the centre, in radians.
                float a = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                Vessel(fins, S, S, rnd, cx + Mathf.Cos(a) * 46f, cy + Mathf.Sin(a) * 40f, a, 0.7f, 50 + rnd.Next(70), false, fuite, 1.1f, 2);
            }
            // Four drips start 36 px below the centre row and step toward row 0, which is the
            // bottom of a Unity texture.
            for (int s = 0; s < 4; s++)
            {
                float x = cx + (float)(rnd.NextDouble() - 0.5) * 70f;
                // The start row lies 36 px below the centre.
                float y = cy - 36f;
                float w = 1.6f + (float)rnd.NextDouble() * 1.6f;
                int len = 30 + rnd.Next(70);
                for (int k = 0; k < len; k++)
                {
                    // Moves down one row per step.
                    y--;
                    x += ((float)rnd.NextDouble() - 0.5f) * 0.5f;
                    // The drip thins by up to 30% along its length. Its last step adds 1.5 px,
                    // leaving a drop at the end.
                    float r = w * (1f - 0.3f * k / len) + (k == len - 1 ? 1.5f : 0f);
                    for (int oy = -4; oy <= 4; oy++)
                        for (int ox = -4; ox <= 4; ox++)
                        {
                            int qx = (int)x + ox, qy = (int)y + oy;
                            if (qx < 0 || qy < 0 || qx >= S || qy >= S) continue;
                            float z = Mathf.Clamp01(r + 0.5f - Mathf.Sqrt((float)(ox * ox + oy * oy)));
                            if (z > drips[qy * S + qx]) drips[qy * S + qx] = z;
                        }
                }
            }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontSave };
            // Clamped so the blot edge does not repeat on the quad.
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    int i = y * S + x;
                    // Ellipse radius, normalised by 128 across and 115.2 down, so r = 1 touches
                    // the texture edge horizontally.
                    float dx = (x - cx) / 128f, dy = (y - cy) / 115.2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float n = Mathf.PerlinNoise(x * 0.03f + 2f, y * 0.03f + 7f);
                    // Pool alpha is 0.85 inside r ≈ 0.25 and fades out by r ≈ 0.75, with a noisy
                    // edge.
                    float flaque = (1f - SS(0.25f, 0.75f, r + (n - 0.5f) * 0.35f)) * 0.85f;
                    float dedans = 1f - SS(0.7f, 1f, r);
                    Color c = Color.Lerp(new Color(0.22f, 0.04f, 0.07f), new Color(0.08f, 0.02f, 0.05f), SS(0.2f, 0.6f, r));
                    float alpha = flaque;
                    c = Color.Lerp(c, new Color(0.18f, 0f, 0.02f), veins[i]);
                    // Vein opacity is cut off outside r = 1, but threads and drips keep their
                    // alpha anywhere.
                    alpha = Mathf.Max(alpha, veins[i] * 0.9f * dedans);
                    c = Color.Lerp(c, new Color(0.02f, 0.01f, 0.01f), fins[i]);
                    alpha = Mathf.Max(alpha, fins[i] * 0.95f);
                    c = Color.Lerp(c, new Color(0.3f, 0f, 0.01f), drips[i]);
                    alpha = Mathf.Max(alpha, drips[i] * 0.92f);
                    c.a = Mathf.Clamp01(alpha);
                    pixels[i] = c;
                }
            tex.SetPixels(pixels);
            tex.Apply(true);
            return tex;
        }

        static void Kill(Eye e)
        {
            // Root is set to null as well, so the eye counts as unbuilt.
            if (e.Root) Object.Destroy(e.Root);
            e.Root = null;
        }
        internal static void ClearAll()
        {
            // Destroys every shown eye's objects and empties the list.
            foreach (var e in shown) Kill(e);
            shown.Clear();
        }
        internal static string DebugLine()
        {
            // Reports the number of eyes this machine is drawing and the threshold as a
            // percentage.
            return string.Format("Yeux des murs : {0} visible(s), apparition des {1:0} % de cruaute", shown.Count, Cfg.YeuxMursSeuil.V * 100f);
        }
        internal static string DebugHere()
        {
            Camera cam = Camera.main;
            if (!cam) return "pas de camera";
            RaycastHit h;
            // Aims from the camera up to 20 m on the Default layer.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out h, 20f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                return "vise un mur ou le plafond";
            // Adds an eye where the camera points, skipping the floor-height, flatness, spacing
            // and visibility checks.
            HostAdd(h.point + h.normal * 0.01f, h.normal);
            return "un oeil s'ouvre... ne le fixe pas";
        }
        internal static string DebugNear(CreatureManager m)
        {
            // Runs the normal placement search around the local avatar.
            if (!HostTrySpawn(m, PlayerAvatar.instance)) return "aucun mur libre trouve";
            return "un oeil s'est ouvert quelque part pres de toi (retourne-toi)";
        }

        internal static Vector3 pk(float th, float ph, float r)
        {
            // Spherical to Cartesian with the pole on +Z: th = 0 gives (0, 0, r), and th = π/2
            // with ph = 0 gives (r, 0, 0).
            return new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Sin(th) * Mathf.Sin(ph), Mathf.Cos(th)) * r;
        }

        sealed class Eye
        {
            /// <summary>
            /// Unique per host session and matched between host and clients by value.
            /// </summary>
            public int Id;
            public Vector3 Pos;
            public Vector3 N;
            /// <summary>
            /// Host: set by HostRequest. Client: copied from the broadcast flag.
            /// </summary>
            public bool Seen;
            /// <summary>
            /// Host-only expiry time, checked in HostUpdate.
            /// </summary>
            public float End;
            public GameObject Root;
            public Transform Body;
            public Transform Pivot;
            public Transform LidUp;
            public Transform LidDown;
            public Transform Pupil;
            public float NextSac;
            /// <summary>
            /// Current saccade offset, added to the look direction before normalising.
            /// </summary>
            public Vector3 Sac;
            public float Born;
            public float Open;
            public float Dwell;
            public float NextBlink;
            public float Blink;
            /// <summary>
            /// Client-only flag: this machine has already sent its request for this eye.
            /// </summary>
            public bool Sent;
            public float S = 1f;
            /// <summary>
            /// Time of the sighting on this client, or -1 if not yet seen.
            /// </summary>
            public float SeenAt = -1f;
            /// <summary>
            /// Time the id first went missing from a broadcast, or -1 while the host still lists
            /// it.
            /// </summary>
            public float Gone = -1f;
        }
        sealed class Reveal
        {
            /// <summary>
            /// Actor of the player whose position is streamed.
            /// </summary>
            public int Actor;
            public float Until;
            /// <summary>
            /// Time of the next position send. It starts at 0, so the first send is immediate.
            /// </summary>
            public float Next;
        }
    }
}
