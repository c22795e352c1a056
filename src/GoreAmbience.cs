/*
 * Drives the ambient horror effects that grow with the gore level: falling ash and ember flakes
 * around the camera, blood drops on the ceiling above, seated dolls that watch the player, a
 * detuned music box, and flashlight flicker. The caller runs Update once per frame, which reads
 * Gore.Level and the main camera and then steps each effect in turn. Each effect keeps its own
 * static timer, where a negative value means not yet scheduled. The effects share static lists of
 * flakes, watchers and recent spawn spots. Clear destroys every spawned object and resets the
 * timers and spawn memory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    internal static class GoreAmbience
    {
        /// <summary>
        /// Live flakes, grown to the level's target count and recycled around the camera rather
        /// than recreated.
        /// </summary>
        private static readonly List<Flake> flakes = new List<Flake>();
        private static readonly List<Watcher> watchers = new List<Watcher>();
        /// <summary>
        /// Countdown to the next watcher spawn attempt; a negative value means it is set fresh from
        /// the level on the next call.
        /// </summary>
        private static float watchT = -1f;
        private static readonly List<Spot> recentSpots = new List<Spot>();
        /// <summary>
        /// Starts far away so the first spawn always passes the camera-distance check in
        /// UpdateWatchers.
        /// </summary>
        private static Vector3 lastSpawnCam = new Vector3(9999f, 9999f, 9999f);
        /// <summary>
        /// lampT is the time of the next flicker, or negative when unscheduled; lampFlickEnd is
        /// when the current flicker stops.
        /// </summary>
        private static float lampT = -1f, lampFlickEnd = -1f;
        private static float dripT;
        private const float SpotMemory = 240f;   // ne retombe pas deux fois au meme endroit en 4 min
        private const float SpotGap = 12f;       // ni a moins de 12 m l'un de l'autre
        private const float CamGap = 10f;        // ni a moins de 10 m de la ou l'on a regarde
        /// <summary>
        /// T is the flake's object, V its fall velocity, Ph the phase of its sideways sway, S its
        /// size.
        /// </summary>
        private class Flake { public Transform T; public Vector3 V; public float Ph, S; }
        /// <summary>
        /// Seen is the total time spent in view, Born the spawn time, and Yaw the body heading in
        /// degrees, which turns separately from the head.
        /// </summary>
        private class Watcher { public DollVisual V; public float Seen, Born, Yaw; public bool WasSeen; }
        /// <summary>
        /// Created on first use in UpdateFlakes and kept for every flake after that.
        /// </summary>
        private static Material ashMat, redMat;
        private static AudioSource box;
        private static AudioClip boxClip;
        /// <summary>
        /// Time the music box may next start; a negative value means it is picked again on the next
        /// call.
        /// </summary>
        private static float boxNext = -1f;

        internal static void Update(CreatureManager m, float dt)
        {
            // Level is used here as a 0 to 1 scale: every threshold below compares it against
            // fractions such as 0.08, 0.25 or 0.35.
            float L = Gore.Level;
            var cam = Camera.main;
            // Every effect places things relative to the camera, so without one nothing is updated
            // that frame.
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            UpdateFlakes(L, cp, dt);
            UpdateDrips(L, cp, dt);
            UpdateWatchers(m, L, cam, dt);
            UpdateBox(L, dt);
            UpdateLamp(m, dt);
        }
        // ---------- 6) les lumieres clignotent ----------
        private static void UpdateLamp(CreatureManager m, float dt)
        {
            var pa = PlayerAvatar.instance;
            var fl = pa ? pa.flashlightController : null;
            if (fl == null || fl.spotlight == null) return;
            float t = Time.time;
            bool off = false;
            // Flicker needs stage 2 or more, a non-creature player who is not disabled, and a lit,
            // visible flashlight; if any of these fails, the schedule is dropped.
            if (Gore.Stage >= 2 && !m.IsLocalCreature && !pa.isDisabled && fl.LightActive && !fl.hideFlashlight)
            {
                // Stage 4 and above waits 10 to 22 s between flickers; lower stages wait 22 to 45
                // s.
                if (lampT < 0f) lampT = t + (Gore.Stage >= 4 ? UnityEngine.Random.Range(CamGap, 22f) : UnityEngine.Random.Range(22f, 45f));
                // The lampFlickEnd < t test stops a new flicker from starting while one is still
                // running.
                if (t >= lampT && lampFlickEnd < t)
                {
                    lampFlickT0 = t;
                    lampFlickEnd = t + UnityEngine.Random.Range(1.2f, 2.8f);
                    // The next flicker is counted from the end of this one, not from its start.
                    lampT = lampFlickEnd + (Gore.Stage >= 4 ? UnityEngine.Random.Range(CamGap, 22f) : UnityEngine.Random.Range(22f, 45f));
                    try
                    {
                        var lm = LightManager.instance;
                        // An exception from the sound call is swallowed, so the flicker still runs
                        // without its sound.
                        if (lm != null && lm.lampFlickerSound != null) lm.lampFlickerSound.Play(fl.transform.position, 0.6f, 1f, 1f, 1f);
                    }
                    catch { }
                }
                if (t < lampFlickEnd)
                {
                    float k = t - lampFlickT0, n = lampFlickEnd - lampFlickT0;
                    // The light stays dark for the final 0.7 s, and before that Perlin noise
                    // switches it on and off. Example: start 100, end 102, so n=2; at t=101.5,
                    // k=1.5 is above 1.3, so it is off.
                    off = k > n - 0.7f || UnityEngine.Mathf.PerlinNoise(k * 11f, 3.7f) < 0.5f;
                }
            }
            else lampT = -1f;
            // lampKilled records that this code, not the player, turned the light off, so only
            // that case is undone below.
            if (off) { fl.spotlight.enabled = false; lampKilled = true; }
            else if (lampKilled)
            {
                lampKilled = false;
                // The light is restored only if the player still has it switched on and visible.
                if (fl.LightActive && !fl.hideFlashlight) fl.spotlight.enabled = true;   // elle s'etait eteinte toute seule
            }
        }
        private static float lampFlickT0;
        private static bool lampKilled;

        // ---------- 4) la cendre ----------
        private static void UpdateFlakes(float L, Vector3 cp, float dt)
        {
            // Below 0.08 there are no flakes; above that, the count is the rounded lerp of 20 to
            // 160 flakes. Example: L=0.5 gives 90.
            int target = L < 0.08f ? 0 : Mathf.RoundToInt(Mathf.Lerp(20f, 160f, L));
            if (ashMat == null)
            {
                ashMat = HolyFire.NewMat(false, 3040);
                redMat = HolyFire.NewMat(false, 3041);
                if (ashMat) ashMat.SetColor("_Color", new Color(0.35f, 0.33f, 0.32f, 0.55f));
                if (redMat) redMat.SetColor("_Color", new Color(0.55f, 0.03f, 0.03f, 0.65f));
            }
            // If material creation failed, no flakes are made.
            if (ashMat == null) return;
            while (flakes.Count < target) flakes.Add(NewFlake(cp, true));
            // The loop runs backwards so RemoveAt does not skip the next flake.
            for (int i = flakes.Count - 1; i >= 0; i--)
            {
                var f = flakes[i];
                if (f.T == null) { flakes.RemoveAt(i); continue; }
                // When there are too many flakes, each one has a dt chance per frame of being
                // removed, so the extra flakes thin out over about a second instead of vanishing
                // all at once.
                if (flakes.Count > target && UnityEngine.Random.value < dt)   // le niveau a baisse (clair de lune) : elles disparaissent
                { UnityEngine.Object.Destroy(f.T.gameObject); flakes.RemoveAt(i); continue; }
                f.Ph += dt;
                // Adds a 0.12 m/s sideways sway to the straight fall, with different X and Z rates
                // so the path is not a circle.
                f.T.position += (f.V + new Vector3(Mathf.Sin(f.Ph * 1.3f) * 0.12f, 0f, Mathf.Cos(f.Ph * 1.1f) * 0.12f)) * dt;
                f.T.Rotate(40f * dt, 25f * dt, 0f);
                Vector3 rel = f.T.position - cp;
                // Flakes more than 2 m below the camera or more than 8 m away horizontally are
                // moved back to the top of the cloud.
                if (rel.y < -2f || new Vector2(rel.x, rel.z).magnitude > 8f) Respawn(f, cp, false);
                else if (rel.sqrMagnitude < 0.25f) Respawn(f, cp, false);   // passee devant le visage
            }
        }
        private static Flake NewFlake(Vector3 cp, bool anywhere)
        {
            var go = new GameObject("CreatureCendre");
            go.AddComponent<MeshFilter>().sharedMesh = HolyFire.White(DollVisual.Mesh(3));   // cube plat : un eclat de bois brule
            var mr = go.AddComponent<MeshRenderer>();
            // About 30% of flakes use the red material.
            bool red = UnityEngine.Random.value < 0.3f;
            mr.sharedMaterial = red ? redMat : ashMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var f = new Flake { T = go.transform, Ph = UnityEngine.Random.Range(0f, 10f), S = UnityEngine.Random.Range(0.008f, 0.02f) };
            // The Y axis is scaled to a fifth of the size, which makes the cube a thin flat chip.
            go.transform.localScale = new Vector3(f.S, f.S * 0.2f, f.S);
            Respawn(f, cp, anywhere);
            return f;
        }
        private static void Respawn(Flake f, Vector3 cp, bool anywhere)
        {
            // Picks a point on a horizontal disk of radius 7 m around the camera; points within 1
            // m are pushed out to 1.5 m.
            Vector2 c = UnityEngine.Random.insideUnitCircle * 7f;
            if (c.magnitude < 1f) c = c.normalized * 1.5f;   // jamais pile dans le visage
            // New flakes may appear anywhere from 1.5 m below to 3 m above the camera, which fills
            // the cloud at once. Recycled flakes only appear 1.5 to 3 m above, so they fall in
            // from overhead.
            f.T.position = cp + new Vector3(c.x, anywhere ? UnityEngine.Random.Range(-1.5f, 3f) : UnityEngine.Random.Range(1.5f, 3f),
                c.y);
            // Falls straight down at 0.15 to 0.45 m/s, with no horizontal drift apart from the
            // sway.
            f.V = new Vector3(0f, -UnityEngine.Random.Range(0.15f, 0.45f), 0f);
        }

        // ---------- 7) le sang au plafond ----------
        private static void UpdateDrips(float L, Vector3 cp, float dt)
        {
            // There are no drops below level 0.35.
            if (L < 0.35f) return;
            dripT -= dt;
            if (dripT > 0f) return;
            // The interval shrinks from 2.5 s at L=0.35 to 0.35 s at L=1, with ±40% jitter.
            // Example: L=0.675 gives a base of 1.425 s.
            dripT = Mathf.Lerp(2.5f, 0.35f, (L - 0.35f) / 0.65f) * UnityEngine.Random.Range(0.6f, 1.4f);
            Vector2 o = UnityEngine.Random.insideUnitCircle * 5f;
            if (o.magnitude < 1.2f) o = o.normalized * 1.5f;
            // Casts up to 5 m from a point 1.5 to 5 m away on the Default layer. With no ceiling,
            // this drop is skipped, but the timer has already been reset.
            if (!Physics.Raycast(cp + new Vector3(o.x, 0f, o.y), Vector3.up, out var hit, 5f,
                UnityEngine.LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) return;
            // Placed 2 cm below the surface that was hit.
            GoreArt.CeilingDrop(hit.point - Vector3.up * 0.02f);
        }

        // ---------- 8) la spectatrice ----------
        private static void UpdateWatchers(CreatureManager m, float L, Camera cam, float dt)
        {
            Vector3 camP = cam.transform.position;
            float tnow = Time.time;
            // The loop runs backwards so watchers can be removed during it; watchers whose visual
            // is gone are dropped.
            for (int i = watchers.Count - 1; i >= 0; i--)
            {
                var w = watchers[i];
                if (w.V == null || w.V.Root == null) { watchers.RemoveAt(i); continue; }
                Transform t = w.V.Root.transform;
                Vector3 head = t.position + Vector3.up * w.V.H * 0.8f;
                bool vis = InView(cam, head);
                // WasSeen becomes true once the watcher has spent a total of more than 0.6 s in
                // view.
                if (vis) { w.Seen += dt; if (w.Seen > 0.6f) w.WasSeen = true; }
                // The lamp test checks a low body point and the head, and either one is enough.
                bool lit = LitByMyLamp(t.position + Vector3.up * w.V.H * 0.3f, head);
                bool near = (camP - t.position).sqrMagnitude < 3.5f * 3.5f;
                // 10) partir : la lampe l'eclaire, elle a vu la lumiere, on s'est approche, ou on l'a simplement oubliee tournee
                if (lit || near || tnow - w.Born > 120f && !vis)
                {
                    if (lit || near) HolyFire.SmokeOut(t.position + Vector3.up * w.V.H * 0.4f, 0.3f);
                    Plugin.Log.LogInfo("Creature : [Gore] la spectatrice disparait (" + (lit ? "eclairee par la lampe" : near ? "trop pres" : "oubliee") + ")");
                    w.V.Destroy(); watchers.RemoveAt(i);
                    // After a departure, the next spawn is pushed back to at least 22 to 45 s,
                    // scaled by level with jitter. Max keeps a longer wait that is already
                    // pending.
                    watchT = Mathf.Max(watchT, Mathf.Lerp(45f, 22f, L) * UnityEngine.Random.Range(0.8f, 1.3f));
                    continue;
                }
                // 9) elle regarde la ou tu es, jusqu'a 70 degres de chaque cote, sans jamais se retourner
                Vector3 to = cam.transform.position - t.position; to.y = 0f;
                float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                float dhead = Mathf.DeltaAngle(w.Yaw, want);
                // The body turns, at 25 degrees/s, only when the player is more than 70 degrees
                // off its heading. The head covers the rest. Example: yaw 0 and want 100 turn the
                // body slowly while the head holds at 70.
                if (Mathf.Abs(dhead) > 70f) { w.Yaw = Mathf.MoveTowardsAngle(w.Yaw, want, 25f * dt); dhead = Mathf.DeltaAngle(w.Yaw, want); }
                t.rotation = Quaternion.Euler(0f, w.Yaw, 0f);
                var p = new DollVisual.Pose
                {
                    Sit = 1f, LegLX = -84f, LegRX = -84f, LegLZ = 10f, LegRZ = -10f, Lean = 4f, ArmLX = 8f, ArmRX = 8f, ArmLZ = 10f, ArmRZ = -10f,
                    HeadYaw = Mathf.Clamp(dhead, -70f, 70f), HeadPitch = -8f, HeadRoll = 12f + Mathf.Sin(tnow * 0.4f) * 4f
                };
                w.V.Apply(p, dt * 0.35f);
            }
            // Existing watchers are still updated above; only new spawns need level 0.3 and a
            // player who is not the creature.
            if (L < 0.3f || m.IsLocalCreature) return;
            if (watchT < 0f) watchT = Mathf.Lerp(30f, 10f, L);
            watchT -= dt; if (watchT > 0f) return;
            // The timer resets before the cap and distance checks, so a blocked attempt still
            // waits a full interval.
            watchT = Mathf.Lerp(30f, 10f, L) * UnityEngine.Random.Range(0.7f, 1.3f);
            // The cap is 1 plus 3L rounded. Example: L=0.3 allows 2 and L=1 allows 4.
            if (watchers.Count >= 1 + Mathf.RoundToInt(L * 3f)) return;
            // No spawn until the camera has moved 10 m horizontally, or 3 m vertically, from where
            // the last one appeared.
            if (new Vector2(camP.x - lastSpawnCam.x, camP.z - lastSpawnCam.z).magnitude < CamGap && Mathf.Abs(camP.y - lastSpawnCam.y) < 3f) return;
            TrySpawnWatcher(cam);
        }
        private static bool TooCloseToOthers(Vector3 feet)
        {
            // A spot is rejected within 12 m of any remembered spot or any living watcher.
            foreach (var s in recentSpots) if ((s.P - feet).sqrMagnitude < SpotGap * SpotGap) return true;
            foreach (var w in watchers) if (w.V != null && w.V.Root != null && (w.V.Root.transform.position - feet).sqrMagnitude < SpotGap * SpotGap) return true;
            return false;
        }
        private static bool LitByMyLamp(Vector3 a, Vector3 b)
        {
            var pa = PlayerAvatar.instance;
            var fl = pa ? pa.flashlightController : null;
            if (fl == null || !fl.LightActive || fl.hideFlashlight || fl.spotlight == null || !fl.spotlight.enabled) return false;
            var sp = fl.spotlight;
            // Spotlights with a range of 0.5 or less are treated as reaching 12 m.
            float range = sp.range > 0.5f ? sp.range : 12f;
            // Example: a 60 degree spot gives a 30 degree half-angle, reduced to 24. Non-spot
            // lights use 25 degrees, and the result is never below 8.
            float halfAngle = Mathf.Max(10f, sp.type == LightType.Spot ? sp.spotAngle * 0.5f : 25f) * 0.8f;   // un peu moins : il faut etre vraiment dans le faisceau
            Vector3 o = sp.transform.position, fwd = sp.transform.forward;
            int mask = UnityEngine.LayerMask.GetMask("Default");
            foreach (var p in new[] { a, b })
            {
                Vector3 d = p - o;
                if (d.magnitude > range || Vector3.Angle(fwd, d) > halfAngle) continue;
                // The line stops 0.1 m short of the point, so a surface right at the point does
                // not count as blocking.
                if (!Physics.Linecast(o, p + (o - p).normalized * 0.1f, mask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }
        private static bool InView(Camera cam, Vector3 p)
        {
            Vector3 vp = cam.WorldToViewportPoint(p);
            // Behind the camera, or within 2% of a screen edge, does not count as in view.
            if (vp.z <= 0f || vp.x < 0.02f || vp.x > 0.98f || vp.y < 0.02f || vp.y > 0.98f) return false;
            // The sight line also stops 0.2 m short, for the same reason as in LitByMyLamp.
            return !Physics.Linecast(cam.transform.position, p + (cam.transform.position - p).normalized * 0.2f,
                UnityEngine.LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        }
        private static void TrySpawnWatcher(Camera cam)
        {
            Vector3 camP = cam.transform.position;
            int mask = UnityEngine.LayerMask.GetMask("Default");
            float tnow = Time.time;
            // Spots older than 240 s are forgotten, so those places can be used again.
            recentSpots.RemoveAll(s => tnow - s.T > SpotMemory);
            // Makes up to 24 random attempts and stops at the first success; if all fail, nothing
            // is spawned.
            for (int tries = 0; tries < 24; tries++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                float dist = UnityEngine.Random.Range(5f, 12f);
                if (Physics.Raycast(camP, dir, out var wall, dist, mask, QueryTriggerInteraction.Ignore))
                    dist = wall.distance - 0.35f;
                if (dist < 4f) continue;
                if (!Physics.Raycast(camP + dir * dist, Vector3.down, out var sol, 3f, mask, QueryTriggerInteraction.Ignore)) continue;
                // A normal Y of 0.8 or more limits spawns to floors no steeper than about 37
                // degrees.
                if (sol.normal.y < 0.8f) continue;
                Vector3 pos = sol.point;
                // Requires free space at seat height so the doll does not overlap geometry.
                if (Physics.CheckSphere(pos + Vector3.up * 0.35f, 0.18f, mask, QueryTriggerInteraction.Ignore)) continue;
                var vp = cam.WorldToViewportPoint(pos + Vector3.up * 0.3f);
                // The spot must be behind the camera or outside a view widened by 10% on each
                // side, so she never appears on screen.
                if (vp.z > 0f && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f) continue;
                if (TooCloseToOthers(pos)) continue;
                int male = UnityEngine.Random.value < 0.6f ? 0 : 1;
                var v = DollVisual.Build(UnityEngine.Random.Range(1, 99999), male, male == 0 ? 0.4f : 0.55f);
                Vector3 to = camP - pos; to.y = 0f;
                // Faces the camera, give or take 40 degrees, so she is not looking straight at it.
                float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-40f, 40f);
                v.Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
                // Half the time one of four gore bits is set at random; otherwise none.
                int bits = UnityEngine.Random.value < 0.5f ? (1 << UnityEngine.Random.Range(0, 4)) : 0;
                v.SetGore(bits, Gore.BloodG > 0.2f, Gore.BloodG > 0.2f ? UnityEngine.Random.Range(1, 5) : 0);
                v.SetSoul(0.55f, 0.7f, 0f);
                v.Apply(new DollVisual.Pose { Sit = 1f, LegLX = -84f, LegRX = -84f, HeadPitch = -8f }, 100f);
                watchers.Add(new Watcher { V = v, Born = Time.time, Yaw = yaw });
                // Both the spot and the camera position are recorded for the distance checks on
                // later spawns.
                recentSpots.Add(new Spot { P = pos, T = tnow });
                lastSpawnCam = camP;
                Plugin.Log.LogInfo("Creature : [Gore] une poupee spectatrice s'est assise");
                return;
            }
        }
        private class Spot { public Vector3 P; public float T; }

        // ---------- la boite a musique ----------
        private static void UpdateBox(float L, float dt)
        {
            // Without the config entry, a volume of 0.8 is assumed.
            float vol = Cfg.SourisVolume != null ? Cfg.SourisVolume.Value : 0.8f;
            if (EndMusic.Hold) { SilenceBox(dt); return; }              // la boite du level 5 l'a remplacee
            if (L < 0.25f)
            {
                // Below level 0.25 a playing box fades out at 0.2 per second, and the next play is
                // unscheduled.
                if (box != null && box.isPlaying) box.volume = Mathf.MoveTowards(box.volume, 0f, dt * 0.2f);
                boxNext = -1f;
                return;
            }
            if (box == null)
            {
                if (boxClip == null) boxClip = MusicBox();
                var go = new GameObject("CreatureBoiteAMusique");
                // Kept across scene loads, so only Clear destroys it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                box = go.AddComponent<AudioSource>();
                // 2D and not looping; each play is started here after a pause.
                box.clip = boxClip; box.loop = false; box.spatialBlend = 0f; box.volume = 0f;
                box.outputAudioMixerGroup = GeneratorModel.Mixer();
            }
            float t = Time.time;
            // The first play comes 20 to 60 s after the box first becomes active.
            if (boxNext < 0f) boxNext = t + UnityEngine.Random.Range(20f, 60f);
            if (!box.isPlaying && t >= boxNext)
            {
                // Example: L=1 and vol=0.8 give 0.30 × 0.8 = 0.24.
                box.volume = Mathf.Lerp(0.06f, 0.30f, (L - 0.25f) / 0.75f) * vol;
                // 6) avec le gore la mélodie ralentit (comme le monstre qui marche plus lentement)
                box.pitch = 0.94f + UnityEngine.Random.Range(-0.03f, 0.03f) - 0.04f * L;
                box.Play();
                // The next start waits for the clip at its current pitch (at least 0.5) plus a
                // rest of 240 s at L=0 down to 90 s at L=1, ±25%. The clip is 32 × 0.42 = 13.44 s
                // long.
                boxNext = t + boxClip.length / Mathf.Max(0.5f, box.pitch)
                            + Mathf.Lerp(SpotMemory, 90f, L) * UnityEngine.Random.Range(0.75f, 1.25f);   // 5) rares, 1 min 30 a 4 min
                Plugin.Log.LogInfo("Creature : [Gore] la boite a musique joue");
            }
            // While playing, the pitch keeps dropping by 0.002 per second.
            if (box.isPlaying) box.pitch -= dt * 0.002f;   // 6) et encore un peu plus lent avec le temps
        }
        // avec la boite du level 5 : silence, mais on note le moment pour ne pas repartir tout de suite apres
        internal static void SilenceBox(float dt)
        {
            // Does nothing unless a box is playing, so boxNext is moved only while there is
            // something to silence.
            if (box == null || !box.isPlaying) return;
            box.volume = Mathf.MoveTowards(box.volume, 0f, dt * 0.6f);
            // Fades at 0.6 per second and stops once it is nearly silent.
            if (box.volume <= 0.001f) box.Stop();
            // Set again on each call, so the box can restart no sooner than 60 s after the last
            // frame it was silenced.
            boxNext = Time.time + 60f;
        }
        // une comptine (mi re do re mi), un peu detimbree
        private static AudioClip MusicBox()
        {
            float[] mel = { 659.3f, 587.3f, 523.3f, 587.3f, 659.3f, 659.3f, 659.3f, 0f,
                            587.3f, 587.3f, 587.3f, 0f, 659.3f, 784f, 784f, 0f,
                            659.3f, 587.3f, 523.3f, 587.3f, 659.3f, 659.3f, 659.3f, 659.3f,
                            587.3f, 587.3f, 659.3f, 587.3f, 523.3f * 0.985f, 0f, 0f, 0f };
            // Each of the 32 steps lasts 0.42 s; a zero entry is a rest.
            float dur = 0.42f;
            int srate = 44100;
            // 44100 × 0.42 × 32 = 592704 mono samples.
            var s = new float[(int)(srate * dur * mel.Length)];
            // A fixed seed makes the detuning and timing the same every time the clip is built.
            var rng = new System.Random(77);
            for (int n = 0; n < mel.Length; n++)
            {
                if (mel[n] <= 0f) continue;
                // Each note is detuned by up to ±0.6% and starts up to 20 ms late.
                float f0 = mel[n] * (1f + 0.012f * ((float)rng.NextDouble() - 0.5f));
                int o = (int)(srate * (n * dur + 0.02f * (float)rng.NextDouble()));
                // Each note rings for 1.6 s, overlapping the following notes, and is cut off at
                // the end of the buffer.
                int len = (int)(srate * 1.6f);
                for (int i = 0; o + i < s.Length && i < len; i++)
                {
                    float t = i / (float)srate;
                    // A 2 ms attack, then exponential decay.
                    float env = Mathf.Clamp01(t / 0.002f) * Mathf.Exp(-t * 3.2f);
                    // Two slightly sharp overtones at 2.01× and 3.02× decay faster than the base
                    // tone.
                    float v = Mathf.Sin(t * 2f * Mathf.PI * f0) + 0.3f * Mathf.Sin(t * 2f * Mathf.PI * f0 * 2.01f) * Mathf.Exp(-t * 8f)
                              + 0.10f * Mathf.Sin(t * 2f * Mathf.PI * f0 * 3.02f) * Mathf.Exp(-t * 12f);
                    s[o + i] += v * env * 0.30f;
                }
            }
            // The peak starts at 0.001, so silence cannot cause a division by zero; the whole clip
            // is then scaled so its peak is 0.8.
            float peak = 0.001f; foreach (float x in s) peak = Mathf.Max(peak, Mathf.Abs(x));
            for (int i = 0; i < s.Length; i++) s[i] = s[i] / peak * 0.8f;
            var c = AudioClip.Create("CreatureComptine", s.Length, 1, srate, false);
            c.SetData(s, 0);
            return c;
        }

        /// <summary>
        /// True while any spawned ambient object exists, including the music box source.
        /// </summary>
        internal static bool Busy => box != null || flakes.Count > 0 || watchers.Count > 0;

        internal static void Clear()
        {
            foreach (var f in flakes) if (f.T) UnityEngine.Object.Destroy(f.T.gameObject);
            flakes.Clear();
            foreach (var w in watchers) w.V?.Destroy();
            watchers.Clear(); watchT = -1f;
            boxNext = -1f;
            // The camera marker goes back far away, so the first spawn after a clear is not
            // blocked by the distance check.
            recentSpots.Clear(); lastSpawnCam = new Vector3(9999f, 9999f, 9999f);
            if (box) { UnityEngine.Object.Destroy(box.gameObject); box = null; }
        }

        internal static string DebugWatcher()
        {
            var cam = Camera.main;
            if (cam == null) return "pas de camera";
            int before = watchers.Count;
            // Calls the placement search directly, skipping the level, timer, cap and
            // camera-distance checks; success is detected by the watcher count going up.
            TrySpawnWatcher(cam);
            return watchers.Count > before ? "une spectatrice s'est assise derriere toi : retourne-toi (eteins ta lampe)" : "pas de place";
        }
    }
}
