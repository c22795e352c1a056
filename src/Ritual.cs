/*
 * Runs a two-circle ritual in which a player standing inside a floor circle fills a progress
 * value, and the creature is banished when it reaches 1. On the host, HostUpdate places circle 0
 * once the level has been generated for 7 s and opens circle 1 on the pyre site after the
 * collapse. HostCircle then advances or drains each circle's progress and Broadcast sends its
 * state, which OnEvent applies on clients. LateUpdate on every peer rebuilds a circle's scenery
 * through Build and BuildCandles whenever its position or radius changes, then Animate drives
 * flames, lights, particles, the X-ray copy and the drone from stage, progress and reveal. Static
 * state is shared across all of these and is cleared by HostReset and Reset, while Draw shows the
 * prompt and gauge to a non-creature player inside a fully revealed circle.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace NorteRix;

internal static class Ritual
{
    /// <summary>
    /// Holds one circle's gameplay state (placement, progress, performer, timers) together with
    /// handles to the scene objects built for it. Each 5-element array has one slot per star
    /// branch.
    /// </summary>
    private sealed class Circle
    {
        public int Index;
        /// <summary>
        /// Defaults to 1.5 m and is restored by HostReset. Place may lower it to 1.25, 1 or 0.8,
        /// and circle 1 takes its radius from Pyre.
        /// </summary>
        public float R = 1.5f;
        public bool Has;
        public Vector3 Pos;
        public float Yaw;
        public float Progress;
        /// <summary>
        /// Actor id of the player currently driving the ritual, or 0 when nobody is. It also
        /// selects the broadcast interval in HostUpdate.
        /// </summary>
        public int Performer;
        public float PingT;
        /// <summary>
        /// Countdown to the next Broadcast. Setting it to 0 makes the host send on its next update.
        /// </summary>
        public float SyncT;
        /// <summary>
        /// A value of -1 means no health sample has been taken yet, so the first reading for a new
        /// performer can never count as a hit.
        /// </summary>
        public int LastHp = -1;
        public GameObject Root;
        public GameObject Xray;
        /// <summary>
        /// Position and radius the scenery was built for. LateUpdate rebuilds when Pos drifts more
        /// than 0.1 m (squared 0.01) or R changes by more than 0.01.
        /// </summary>
        public Vector3 BuiltAt;
        public float BuiltR;
        public Material Decal;
        public Material Glow;
        public Material Xmat;
        public Light Core;
        public AudioSource Drone;
        /// <summary>
        /// Carry fractional particle counts from frame to frame so spawn rates stay steady at any
        /// frame time.
        /// </summary>
        public float EmberAcc;
        public float SmokeAcc;
        /// <summary>
        /// Per branch, the three candles made by BuildCandles. WaxH keeps each candle's full height
        /// so Animate can grow it from the floor during a reveal.
        /// </summary>
        public readonly Transform[][] Flames = new Transform[5][];
        public readonly Transform[][] Wax = new Transform[5][];
        public readonly float[][] WaxH = new float[5][];
        public readonly Light[] Lights = new Light[5];
        /// <summary>
        /// Time each branch first lit, or -1 while unlit. It drives the 0.5 s flame growth and the
        /// one-time spark burst.
        /// </summary>
        public readonly float[] LitAt = { -1f, -1f, -1f, -1f, -1f };
    }

    /// <summary>
    /// Circle 0 is found by Place's map search, and circle 1 opens on the pyre ruins after the
    /// collapse.
    /// </summary>
    private static readonly Circle[] circles = { new() { Index = 0 }, new() { Index = 1 } };

    /// <summary>
    /// Sub-codes carried as the first element of message 198: full circle state versus completion.
    /// </summary>
    internal const int KState = 64;
    internal const int KDone = 65;

    /// <summary>
    /// Set once a circle completes. It stops HostCircle from running and switches Animate to full
    /// lighting.
    /// </summary>
    private static bool done;
    /// <summary>
    /// Time the banish flash started, or -1 when none is running. LateUpdate uses it to flare core
    /// lights near banishAt for 6 s.
    /// </summary>
    private static float banishT = -1f;
    private static Vector3 banishAt;
    /// <summary>
    /// The host places circle 0 only once, after levelT has counted 7 s of a generated level.
    /// </summary>
    private static bool placed;
    private static float levelT;
    /// <summary>
    /// Actors already claimed as performer this frame, so one player standing in both circles
    /// drives only the first.
    /// </summary>
    private static readonly HashSet<int> taken = new();
    /// <summary>
    /// Horizontal bounds of flat, low renderers gathered by CollectCovers and tested by Covered.
    /// </summary>
    private static readonly List<Bounds> covers = new();
    private static Material waxMat;
    private static AudioClip droneClip;
    private static GUIStyle st;

    internal static bool Enabled => Gore.Enabled;

    /// <summary>
    /// Resets host placement and progress only. Built scenery, banishT and Gore.RitualWin are left
    /// to Reset.
    /// </summary>
    internal static void HostReset()
    {
        placed = false;
        levelT = 0f;
        done = false;
        foreach (var c in circles)
        {
            c.Has = false;
            c.R = 1.5f;
            c.Progress = 0f;
            c.Performer = 0;
            c.LastHp = -1;
            c.SyncT = 0f;
        }
    }

    /// <summary>
    /// Host simulation step, called from LateUpdate. It does nothing until the level is generated,
    /// and only the host calls it.
    /// </summary>
    internal static void HostUpdate(CreatureManager m, float dt)
    {
        if (!Enabled) return;
        var lg = LevelGenerator.Instance; if (!lg || !lg.Generated) return;
        levelT += dt;
        RitualArt.Prewarm();     // pret avant que la creature n'y touche
        if (!placed)
        {
            // levelT advances only while a generated level exists, so the circle appears 7 s into
            // that level.
            if (levelT < 7f) return;
            placed = true;
            Place(circles[0]);
            circles[0].SyncT = 0f;   // diffuse tout de suite
        }
        var c2 = circles[1];
        // The second circle opens only once, at least 2.8 s after the pyre collapse, and only if
        // Pyre reports a site. Its radius comes from Pyre.CircleRadiusAt, with no Clear or Covered
        // check.
        if (!c2.Has && Desertion.Collapsed && Desertion.SinceCollapse >= 2.8f
            && Pyre.FirstSite(out var rp, out var ry, out var rr))
        {
            c2.Pos = rp;
            c2.Yaw = Random.Range(0f, 360f);
            c2.R = Pyre.CircleRadiusAt(rp);
            c2.Has = true;
            c2.Progress = 0f;
            c2.SyncT = 0f;
            Plugin.Log.LogInfo($"Creature : [Rituel] second cercle impie ouvert sur les ruines du bucher en {rp} (rayon {c2.R:0.00} m)");
        }

        // Cleared each frame before circles are processed in array order, so circle 0 gets first
        // claim on a player.
        taken.Clear();
        foreach (var c in circles)
        {
            if (!c.Has) continue;
            // Progress changes only while the gauge is full and the ritual is not done, but
            // broadcasts keep going regardless.
            if (!done && Gore.Full) HostCircle(m, c, dt, taken);
            c.SyncT -= dt;
            if (c.SyncT <= 0f)
            {
                // With a performer, state goes out every 0.3 s so clients' gauges move smoothly;
                // otherwise every 2 s.
                c.SyncT = c.Performer > 0 ? 0.3f : 2f;
                Broadcast(c);
            }
        }
    }

    // Un joueur dans le cercle fait avancer le rituel ; sans personne, il
    // retombe lentement. La creature dans le cercle le fait reculer.
    private static void HostCircle(CreatureManager m, Circle c, float dt,
        HashSet<int> taken)
    {
        // The first eligible player found inside becomes the performer. The creature's own player,
        // disabled players and players taken by an earlier circle are skipped.
        PlayerAvatar performer = null;
        if (GameDirector.instance)
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled || Net.ActorOf(p) == m.CreatureActor || taken.Contains(Net.ActorOf(p))) continue;
                var o = p.transform.position - c.Pos;
                // Inside means a horizontal distance of at most R and a vertical offset under 1.5
                // m, so a player on a floor above or below does not count.
                if (new Vector2(o.x, o.z).magnitude <= c.R && Mathf.Abs(o.y) < 1.5f)
                    { performer = p; break; }
            }
        int pid = performer ? Net.ActorOf(performer) : 0;
        if (pid > 0) taken.Add(pid);

        // On a change of performer, LastHp is reset so the new player's first health reading is
        // not taken as a hit, and SyncT is zeroed to broadcast at once.
        if (pid != c.Performer)
        {
            c.Performer = pid;
            c.LastHp = -1;
            c.SyncT = 0f;
            if (pid > 0) Plugin.Log.LogInfo($"Creature : [Rituel] {performer.playerName} entame le rituel au cercle {c.Index} ({c.Progress * 100f:0} %)");
        }

        // Seconds needed to fill from 0 to 1 without setbacks, floored at 3. With a setting of 20,
        // each second adds 0.05; a setting of 1 still gives 3 s.
        float apprend = Mathf.Max(3f, Cfg.GoreRituel.V);

        // With no performer, progress instead decays at 0.02 per second, so a full gauge takes 50
        // s to empty.
        if (performer)
        {
            c.Progress += dt / apprend;
            int hp = performer.playerHealth ? performer.playerHealth.health : 0;
            // Any drop in health since the previous frame halves progress, for example 0.8 to 0.4.
            // Gaining health is ignored.
            if (c.LastHp >= 0 && hp < c.LastHp)
            {
                // Un coup : le rituel perd la moitie de son avancee.
                c.Progress *= 0.5f;
                Net.Send(183, new object[] { "Le rituel est brisé ! Recommence...", 3f }, pid, true);
                Plugin.Log.LogInfo($"Creature : [Rituel] cercle {c.Index} interrompu par un coup ({c.Progress * 100f:0} %)");
            }
            c.LastHp = hp;
            // While someone performs, a map ping is sent at the circle every 2 s.
            c.PingT -= dt;
            if (c.PingT <= 0f)
            {
                c.PingT = 2f;
                m.Host.SendPingPublic(c.Pos, 0, pid, float.MaxValue);
            }
        }
        else c.Progress = Mathf.Max(0f, c.Progress - dt * 0.02f);

        // The creature within R + 0.4 m horizontally and 2 m vertically drains 0.15 per second on
        // top of any gain. With apprend 20 and a performer, the net change is 0.05 - 0.15 = -0.1
        // per second.
        if (m.Monster)
        {
            var o = m.Monster.transform.position - c.Pos;
            if (new Vector2(o.x, o.z).magnitude <= c.R + 0.4f && Mathf.Abs(o.y) < 2f)
                c.Progress = Mathf.Max(0f, c.Progress - dt * 0.15f);
        }

        // At 1, progress is clamped and done is set. KDone is sent with the level id and circle
        // position, and OnEvent answers it with Banish.
        if (c.Progress >= 1f)
        {
            c.Progress = 1f;
            done = true;
            Gore.RitualWin = true;
            Plugin.Log.LogInfo($"Creature : [Rituel] ACCOMPLI au cercle {c.Index} par {(performer ? performer.playerName : "?")} : la creature est bannie");
            Net.Send(198, new object[] { KDone, CreatureManager.CurrentLevelId(), c.Pos }, -1, true);
            m.Host.WinByRitual();
        }
    }

    /// <summary>
    /// Payload read back by OnEvent: [KState, level id, float[6] of x, y, z, yaw, progress, R,
    /// performer, done flag, has flag, circle index].
    /// </summary>
    private static void Broadcast(Circle c)
    {
        Net.Send(198,
            new object[]
            {
                KState, CreatureManager.CurrentLevelId(),
                new[] { c.Pos.x, c.Pos.y, c.Pos.z, c.Yaw, c.Progress, c.R },
                c.Performer, done ? 1 : 0, c.Has ? 1 : 0, c.Index
            }, -1, false);
    }

    // L'endroit le plus eloigne des sanctuaires, sur un sol plat,
    // degage et libre de ce qui est pose dans le niveau
    private static void Place(Circle c)
    {
        var lg = LevelGenerator.Instance;
        // Ground and clearance tests use only the Default layer.
        int mask = LayerMask.GetMask("Default");
        // Candidats autour des points de passage, tries du plus eloigne
        // des sanctuaires au plus proche.
        var cands = new List<KeyValuePair<float, Vector3>>();
        if (lg && lg.LevelPathPoints != null)
            foreach (var lp in lg.LevelPathPoints)
            {
                // Truck and module-connection points are skipped. Each other path point gives 5
                // random samples within ±2 m.
                if (!lp || lp.Truck || lp.ModuleConnect) continue;
                for (int i = 0; i < 5; i++)
                {
                    var p = lp.transform.position
                        + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f));
                    // Each sample is snapped to the navmesh within 1.5 m, then a ray is cast from
                    // 0.5 m above it down 1.5 m. A normal with y below 0.9 (a slope steeper than
                    // about 26°) rejects the sample.
                    if (!NavMesh.SamplePosition(p, out var h, 1.5f, NavMesh.AllAreas)) continue;
                    if (!Physics.Raycast(h.position + Vector3.up * 0.5f, Vector3.down, out var hit, 1.5f, mask,
                            QueryTriggerInteraction.Ignore) || hit.normal.y < 0.9f) continue;
                    // Score is the distance to the sanctuaries plus 0 to 4 m of random jitter, so
                    // near-equal spots vary between rounds.
                    cands.Add(new(Dolls.ZoneDist(hit.point) + Random.Range(0f, 4f), hit.point));
                }
            }
        // Sorts by descending score, so the farthest spots come first.
        cands.Sort((a, b) => b.Key.CompareTo(a.Key));
        // Covers are refreshed before testing. Radii are then tried in the order 1.5, 1.25, 1,
        // 0.8, and for each radius every candidate farthest-first. The first spot with clear
        // ground at r + 0.1 and nothing covering within r + 0.25 wins, so any usable 1.5 m spot
        // beats a farther 1.25 m one.
        CollectCovers();
        // d'abord un emplacement comme il faut (grand, ecarte, plancher normal) ;
        // puis on relache les exigences pour la carte ou il n'en existe pas
        foreach (float r in new[] { 1.5f, 1.25f, 1f, 0.8f })
            foreach (var kv in cands)
                if (Clear(kv.Value, mask, r + 0.1f) && !Covered(kv.Value, r + 0.25f))
                {
                    c.Pos = kv.Value; c.Yaw = Random.Range(0f, 360f); c.R = r; c.Has = true;
                    Plugin.Log.LogInfo($"Creature : [Rituel] cercle impie (rayon {c.R:0.00} m) pose en {c.Pos} (a ~{kv.Key:0} m des sanctuaires, {cands.Count} endroits examines)");
                    return;
                }
        // Etouffe malgre tout : un petit cercle sur un endroit non recouvert,
        // sinon sur le meilleur candidat.
        int safe = cands.FindIndex(k => !Covered(k.Value, 0.9f));
        // Last resort at radius 0.8 without the Clear test: the first candidate not covered within
        // 0.9 m, else the farthest candidate. With no candidates at all, Has stays false.
        if (safe >= 0)
        {
            c.Pos = cands[safe].Value; c.Yaw = Random.Range(0f, 360f); c.R = 0.8f; c.Has = true;
            Plugin.Log.LogWarning($"Creature : [Rituel] aucun endroit vraiment degage ({cands.Count} examines) : petit cercle pose quand meme en {c.Pos}");
        }
        else if (cands.Count > 0)
        {
            c.Pos = cands[0].Value; c.Yaw = Random.Range(0f, 360f); c.R = 0.8f; c.Has = true;
            Plugin.Log.LogWarning($"Creature : [Rituel] aucun endroit vraiment degage ({cands.Count} examines) : petit cercle pose quand meme en {c.Pos}");
        }
        else Plugin.Log.LogWarning("Creature : [Rituel] aucun point de la carte utilisable pour le cercle");
    }

    /// <summary>
    /// Keeps enabled, active mesh and skinned renderers whose bounds are at most 0.25 m tall and at
    /// least 0.3 m wide in x or z. Anything under a PhysGrabObject is skipped.
    /// </summary>
    internal static void CollectCovers()
    {
        covers.Clear();
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (r is not MeshRenderer && r is not SkinnedMeshRenderer) continue;
            var b = r.bounds;
            if (b.size.y > 0.25f || (b.size.x < 0.3f && b.size.z < 0.3f)) continue;
            if (r.GetComponentInParent<PhysGrabObject>()) continue;
            covers.Add(b);
        }
    }

    // Recouvert par un objet plat pose au sol (boites relevees) ou par un
    // obstacle fixe bas touche par les sondes verticales.
    internal static bool Covered(Vector3 c, float r)
    {
        foreach (var b in covers)
        {
            // A box counts only if it reaches into the band from 6 mm to 30 cm above the circle's
            // floor height.
            if (b.max.y < c.y + 0.006f || b.min.y > c.y + 0.3f) continue;
            // dx and dz are the per-axis distances from the centre to the box, zero when the
            // centre lies within that axis's extent. For example, a centre 1 m past the box in x
            // and within it in z gives dx 1 and dz 0, which is covered only if r > 1.
            float dx = Mathf.Max(0f, b.min.x - c.x, c.x - b.max.x), dz = Mathf.Max(0f, b.min.z - c.z, c.z - b.max.z);
            if (dx * dx + dz * dz < r * r) return true;   // chevauche le disque
        }
        // 13 probes: the centre (k = 0), then 12 points around it, with odd k at 0.55 r and even k
        // at the full radius.
        for (int k = 0; k <= 12; k++)
        {
            var o = c;
            if (k > 0)
            {
                float a = k * Mathf.PI * 2f / 12f;
                o += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r * (k % 2 == 0 ? 1f : 0.55f);
            }
            // Casts over all layers from 0.5 m above, down 0.6 m. Any hit without a rigidbody that
            // lands in the same 6 mm to 30 cm band marks the spot covered.
            foreach (var hit in Physics.RaycastAll(o + Vector3.up * 0.5f, Vector3.down, 0.6f,
                         ~0, QueryTriggerInteraction.Ignore))
                if (!hit.collider.attachedRigidbody && hit.point.y > c.y + 0.006f && hit.point.y < c.y + 0.3f)
                    return true;
        }
        return false;
    }

    // Sol plat tout autour du cercle et rien dans le volume au-dessus
    private static bool Clear(Vector3 c, int mask, float r)
    {
        // Casts 10 rays around the rim at radius r, from 0.6 m up and 1.2 m down. Each must hit
        // Default ground within 0.1 m of the centre's height with normal y of at least 0.9.
        for (int k = 0; k < 10; k++)
        {
            float a = k * Mathf.PI * 2f / 10f;
            var o = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r + Vector3.up * 0.6f;
            if (!Physics.Raycast(o, Vector3.down, out var hit, 1.2f, mask,
                    QueryTriggerInteraction.Ignore)) return false;
            if (Mathf.Abs(hit.point.y - c.y) > 0.1f || hit.normal.y < 0.9f) return false;
        }
        // The box sits 0.9 m up with half extents of 0.7 r by 0.6 by 0.7 r, so it spans 0.3 to 1.5
        // m above the floor. Any Default collider inside it rejects the spot.
        return !Physics.CheckBox(c + Vector3.up * 0.9f, new Vector3(r * 0.7f, 0.6f, r * 0.7f), Quaternion.identity,
                    mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// a[0] is the sub-code and a[1] the level id. Messages for any other level are ignored.
    /// </summary>
    internal static void OnEvent(CreatureManager m, object[] a)
    {
        int sub = (int)a[0];
        if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
        // KDone is applied before the host check, so the host also plays Banish when it receives
        // it.
        if (sub == KDone) { Gore.RitualWin = true; done = true; Banish(m, (Vector3)a[2]); return; }
        if (m.IsHost) return;     // l'hote est sa propre source de verite
        // A payload of 6 or fewer elements applies to circle 0, and the index is clamped to the
        // array. R is read only when the float array has a sixth entry.
        int idx = a.Length > 6 ? Mathf.Clamp((int)a[6], 0, circles.Length - 1) : 0;
        var f = circles[idx];
        var v = (float[])a[2];
        f.Pos = new Vector3(v[0], v[1], v[2]); f.Yaw = v[3]; f.Progress = v[4];
        if (v.Length > 5) f.R = v[5];
        f.Performer = (int)a[3]; done = (int)a[4] != 0; f.Has = (int)a[5] != 0;
        if (done) Gore.RitualWin = true;
        // chez le joueur, le second cercle ne se montre que quand le bucher
        // s'effondre (son annonce peut arriver apres l'etat du cercle)
        if (idx == 1 && f.Has && !Desertion.Collapsed) Desertion.StartCollapse();
    }

    // Les drones des cercles se taisent
    internal static void SilenceDrone(float dt)
    {
        foreach (var c in circles)
            if (c.Drone && c.Drone.isPlaying)
            {
                c.Drone.volume = Mathf.MoveTowards(c.Drone.volume, 0f, dt * 0.8f);
                if (c.Drone.volume <= 0.001f) c.Drone.Stop();
            }
    }

    // Le second cercle ne se montre que quand le bucher s'effondre, un
    // instant apres : peinture qui venait de la ruine, lueurs d'abord
    private static float Reveal(Circle c)
    {
        if (c.Index == 0) return 1f;
        if (!Desertion.Collapsed) return 0f;
        return Mathf.Clamp01((Desertion.SinceCollapse - 2.7f) / 1.8f);
    }

    // Late : apres le placement de la camera dans l'Update
    internal static void LateUpdate(CreatureManager m)
    {
        // While the manager is inactive or the feature is disabled, all scenery is destroyed.
        if (!m.Active || !Enabled) { ClearAll(); return; }
        // Only the host simulates. Clients just prewarm the art and display the state received in
        // OnEvent.
        if (m.IsHost) HostUpdate(m, Time.deltaTime);
        else RitualArt.Prewarm();

        foreach (var c in circles)
        {
            // A circle whose Has is false loses its scenery.
            if (!c.Has) { if (c.Root) Kill(c); continue; }
            // Reconstruit si le cercle a bouge ou change de rayon
            if (!c.Root
                || (c.BuiltAt - c.Pos).sqrMagnitude > 0.01f
                || Mathf.Abs(c.BuiltR - c.R) > 0.01f)
            {
                // Waits while the art is neither ready nor failed. After a failure, Build draws
                // the line-mesh fallback instead.
                if (!RitualArt.Ready && !RitualArt.Failed) continue;   // on patiente pour la peinture
                Build(c);
            }
            // Animate runs only if Build produced a Root, since Build catches its own exceptions.
            if (c.Root) Animate(m, c);
        }

        // Banish flash: core lights of circles within 2 m (squared 4) of banishAt are forced on at
        // intensity 8, falling linearly to 0 over 4 s; at t = 1 s it is 6. The flash is cleared
        // after 6 s.
        if (banishT >= 0f)
        {
            float t = Time.time - banishT;
            foreach (var c in circles)
                if (c.Core && (c.Pos - banishAt).sqrMagnitude < 4f)
                {
                    c.Core.enabled = true;
                    c.Core.intensity = Mathf.Max(0f, 8f * (1f - t / 4f));
                }
            if (t > 6f) banishT = -1f;
        }
    }

    /// <summary>
    /// Per-frame visuals for one built circle, read from shared state and never writing gameplay
    /// values.
    /// </summary>
    private static void Animate(CreatureManager m, Circle c)
    {
        float now = Time.time, dt = Time.deltaTime;
        float reveal = Reveal(c);
        // Number of lit branches: 5 when done; for circle 1 all or none depending on reveal; for
        // circle 0 Gore.Stage clamped to 0 through 5.
        int stage = done ? 5
            : c.Index == 1 ? (reveal > 0f ? 5 : 0)
            : Mathf.Clamp(Gore.Stage, 0, 5);
        bool working = c.Performer > 0 && !done;

        // Pas encore revele : tout reste cache
        if (c.Root.activeSelf != (reveal > 0.001f)) c.Root.SetActive(reveal > 0.001f);
        if (reveal <= 0.001f)
        {
            if (c.Xray) c.Xray.SetActive(false);
            return;
        }
        // The decal's alpha eases in along a smoothstep of reveal.
        if (c.Decal) c.Decal.color = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, reveal));

        // Intensite des lueurs : peinture + bougies allumees + officiant + fin
        float voulu = Mathf.Clamp01(Gore.Level * 0.45f + (Gore.Full ? 0.15f : 0f)
            + (working ? 0.35f + 0.2f * Mathf.Sin(now * 6f) + 0.4f * c.Progress : 0f)
            + (done ? 1f : 0f));
        // Example: Gore.Level 1, gauge full, performing at progress 0.5 with the sine at 0 gives
        // 0.45 + 0.15 + 0.35 + 0.2 = 1.15, clamped to 1. The noise then scales it between 0.85 and
        // 1.
        voulu *= 0.85f + 0.15f * Mathf.PerlinNoise(now * 1.7f, c.Index * 5f); // vacillement doux

        // During circle 1's reveal the glow swells and fades: at reveal 0.5, sin(π/2) × 1.2 = 1.2,
        // dropping back to 0 as reveal reaches 1.
        if (c.Index == 1 && reveal < 1f)
            voulu = Mathf.Max(voulu, Mathf.Sin(reveal * Mathf.PI) * 1.2f);
        // Glow alpha is capped at 0.9 and multiplied by reveal.
        if (c.Glow) c.Glow.color = new Color(1f, 0.12f, 0.06f, Mathf.Clamp01(voulu) * 0.9f * reveal);

        // Etoile qui s'allume branche par branche
        for (int p = 0; p < 5; p++)
        {
            // Branches 0 up to stage - 1 are the lit ones.
            bool lit = p < stage;
            // le second cercle fait sortir ses bougies du sol branche par
            // branche a la revelation
            float armement = c.Index == 1
                ? Mathf.Clamp01(reveal * 1.6f - p * 0.12f) : 1f;
            // For circle 1, branch p starts growing once reveal exceeds 0.075 p and is full at (1
            // + 0.12 p) / 1.6, so branch 4 completes at reveal 0.925. Wax y-scale is WaxH times a
            // smoothstep of that growth, kept above 0.001.
            if (c.Wax[p] != null)
                for (int k = 0; k < c.Wax[p].Length; k++)
                    if (c.Wax[p][k])
                    {
                        float d = c.WaxH[p][k] * Mathf.SmoothStep(0f, 1f, armement);
                        c.Wax[p][k].localScale = new Vector3(1f, Mathf.Max(0.001f, d), 1f);
                    }
            // A branch cannot light until its candles have fully grown.
            lit &= armement >= 1f;
            // Premier allumage : gerbe d'etincelles et crepitement
            if (lit && c.LitAt[p] < 0f)
            {
                c.LitAt[p] = now;
                var f0 = c.Flames[p] != null && c.Flames[p].Length > 0 && c.Flames[p][0] ? c.Flames[p][0].position : c.Pos;
                for (int s = 0; s < 8; s++)
                    HolyFire.Spark(f0, Vector3.up * Random.Range(0.4f, 1f) + Random.insideUnitSphere * 0.3f,
                        Random.Range(0.3f, 0.7f), 0.010f, new Color(1f, 0.5f, 0.15f));
                if (Vector3.Distance(f0, Camera.main ? Camera.main.transform.position : f0) < 14f)
                    HolyFire.LogCrackle(f0);                   // une fois par allumage
            }
            // Resetting LitAt when a branch is unlit makes the sparks and flame growth replay if
            // it lights again.
            if (!lit) c.LitAt[p] = -1f;
            // Rises from 0 to 1 over 0.5 s after lighting and scales both flame height and light.
            float armed = lit ? Mathf.Clamp01((now - c.LitAt[p]) / 0.5f) : 0f;
            if (c.Flames[p] != null)
                for (int k = 0; k < c.Flames[p].Length; k++)
                {
                    var t = c.Flames[p][k];
                    if (!t) continue;
                    t.gameObject.SetActive(lit);
                    if (!lit) continue;
                    // Flame height is a 0.8 to 1 noise flicker, times 1.5 while someone performs,
                    // times armed. Later candles are drawn larger by 0.9 + 0.15 k.
                    float tremble = 0.80f + 0.2f * Mathf.PerlinNoise(now * 8f, p * 3.1f + k);
                    float h = (working ? 1.5f : 1f) * armed;
                    t.localScale = new Vector3(1f, tremble * h, 1f) * (0.9f + 0.15f * k);
                    var w = c.Wax[p] != null && k < c.Wax[p].Length ? c.Wax[p][k] : null;
                    // Keeps the flame on the wax top with the same 0.15 per unit of scale plus 12
                    // mm that BuildCandles uses, so flames ride the candles as they grow.
                    if (w) t.localPosition = w.localPosition + Vector3.up * (0.15f * w.localScale.y + 0.012f);
                }
            var lgt = c.Lights[p];
            if (lgt)
            {
                lgt.enabled = lit;
                // Branch light intensity is 0.85, or 1.5 while performing, times armed, times a
                // 0.78 to 1 noise flicker.
                lgt.intensity = (working ? 1.5f : 0.85f) * armed * (0.78f + 0.22f * Mathf.PerlinNoise(now * 9f, p));
            }
        }
        if (c.Core)
        {
            // The core is on while performing, when done, during circle 1's reveal, or during a
            // banish. While banishT is set, its intensity is left to the flash in LateUpdate.
            bool any = working || done || (c.Index == 1 && reveal < 1f);
            c.Core.enabled = any || banishT >= 0f;
            if (banishT < 0f)
                c.Core.intensity = (working ? 1.5f + 3f * c.Progress : 0f) + (done ? 6f : 0f)
                    + (c.Index == 1 && reveal < 1f ? 4f * Mathf.Sin(reveal * Mathf.PI) : 0f);
        }

        if (working)
        {
            // braises et fumee continues pendant l'incantation
            c.EmberAcc += dt * (14f + 30f * c.Progress);
            while (c.EmberAcc >= 1f)
            {
                c.EmberAcc -= 1f;
                // Embers spawn on a ring between 0.75 R and R and move tangentially, slightly
                // inward and upward, so they swirl around the rim.
                float ang = Random.Range(0f, Mathf.PI * 2f), rr = c.R * Random.Range(0.75f, 1f);
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var side = new Vector3(-dir.z, 0f, dir.x);
                HolyFire.Spark(c.Pos + dir * rr + Vector3.up * 0.03f,
                    side * Random.Range(0.6f, 1.4f) - dir * 0.35f + Vector3.up * Random.Range(0.5f, 1.4f),
                    Random.Range(0.8f, 1.6f), Random.Range(0.008f, 0.018f), new Color(1f, Random.Range(0.06f, 0.25f), 0.03f));
            }
            // Four smoke puffs per second spawn just outside the rim at 1.05 R and drift inward
            // and up.
            c.SmokeAcc += dt * 4f;
            while (c.SmokeAcc >= 1f)
            {
                c.SmokeAcc -= 1f;
                float ang = Random.Range(0f, Mathf.PI * 2f);
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                HolyFire.Puff(c.Pos + dir * c.R * 1.05f + Vector3.up * 0.05f,
                    -dir * 0.15f + Vector3.up * 0.08f, Random.Range(1.8f, 2.8f), Random.Range(0.18f, 0.30f),
                    new Color(0.08f, 0.04f, 0.04f, 0.12f));
            }
        }

        // creer la copie X-ray d'un cercle impie a chaque rafraichissement venait avec du lag. on cree la copie une fois + on met a jour le transform.
        if (c.Xray)
        {
            // The X-ray copy shows only to the local creature, when the gauge is full or the
            // ritual is done, and once reveal passes half.
            bool show = m.IsLocalCreature && (Gore.Full || done) && reveal > 0.5f;
            if (c.Xray.activeSelf != show) c.Xray.SetActive(show);
            if (show)
            {
                var cam = Camera.main;
                c.Xmat.SetColor("_Color", new Color(1f, 0.05f, 0.03f, working ? 0.6f + 0.35f * Mathf.Sin(now * 8f) : 0.45f));
                if (cam)
                {
                    var cp = cam.transform.position; float ddist = Vector3.Distance(cp, c.Pos);
                    // Keeps the copy within 80% of the far clip plane (and at least 2 m) by
                    // pulling it along the camera ray and shrinking it by the same factor, so it
                    // looks unchanged. With a far plane of 100 and a circle 200 m away, it sits 80
                    // m away at scale 0.4.
                    float dlimit = Mathf.Max(2f, cam.farClipPlane * 0.8f);
                    float dscale = ddist > dlimit ? dlimit / ddist : 1f;
                    c.Xray.transform.position = cp + (c.Pos + Vector3.up * 0.05f - cp) * dscale;
                    c.Xray.transform.localScale = Vector3.one * dscale;
                }
            }
        }

        if (c.Drone)
        {
            // Target volume is 0.25 to 0.75 with progress, times the master level, or 0 while the
            // end music holds. Volume moves toward it at 0.5 per second, and pitch rises from 0.8
            // to 1.2 with progress.
            float want = working ? (0.25f + 0.5f * c.Progress) * HolyFire.Master() : 0f;
            if (EndMusic.Hold) want = 0f;
            c.Drone.volume = Mathf.MoveTowards(c.Drone.volume, want, dt * 0.5f);
            c.Drone.pitch = 0.8f + 0.4f * c.Progress;
            if (c.Drone.volume > 0.001f && !c.Drone.isPlaying && !EndMusic.Hold) c.Drone.Play();
            if (c.Drone.volume <= 0.001f && c.Drone.isPlaying) c.Drone.Stop();
        }
    }

    // Chez tous : gerbe d'etincelles, fumee noire, dechirure et cri
    private static void Banish(CreatureManager m, Vector3 at)
    {
        banishT = Time.time;
        banishAt = at;
        try
        {
            for (int i = 0; i < 40; i++)
                HolyFire.Spark(at + Random.insideUnitSphere * 1.2f + Vector3.up * 0.2f,
                    Vector3.up * Random.Range(1.5f, 4f) + Random.insideUnitSphere,
                    Random.Range(0.8f, 1.8f), Random.Range(0.015f, 0.03f), new Color(1f, 0.15f, 0.05f));
            HolyFire.SmokeOut(at + Vector3.up * 0.5f, 2f);
            GoreSfx.Rip(at, true);
            DollSfx.Play(2, null, at, 2);
        }
        catch { }
        // Si une fin va etre jouee, pas de bandeau en concurrence
        if (!Hud.EndingWillPlay)
            Hud.Message(m.IsLocalCreature
                ? "LE RITUEL EST ACCOMPLI. TU ES BANNIE."
                : "LE RITUEL EST ACCOMPLI : LA CRÉATURE EST BANNIE.", 6f);
    }

    // ---- construction ------------------------------------------------------

    private static void Build(Circle c)
    {
        Kill(c);
        try
        {
            c.BuiltAt = c.Pos;
            c.BuiltR = c.R;
            c.Root = new GameObject("CreatureCercleImpie" + c.Index);
            // Lifted 4 mm above the floor; the glow quad sits another 3 mm above the decal.
            c.Root.transform.SetPositionAndRotation(c.Pos + Vector3.up * 0.004f, Quaternion.Euler(0f, c.Yaw, 0f));
            float s = c.R / 0.8f;

            if (RitualArt.Ready)
            {
                c.Decal = RitualArt.NewDecal();
                var tr = new GameObject("Peinture");
                tr.transform.SetParent(c.Root.transform, false);
                tr.transform.localScale = new Vector3(s, 1f, s);
                tr.AddComponent<MeshFilter>().sharedMesh = RitualArt.Quad();
                var mr = tr.AddComponent<MeshRenderer>();
                mr.sharedMaterial = c.Decal; mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = true;
                c.Glow = RitualArt.NewGlow();
                if (c.Glow)
                {
                    var g = new GameObject("Lueur");
                    g.transform.SetParent(c.Root.transform, false);
                    g.transform.localPosition = Vector3.up * 0.003f;
                    g.transform.localScale = new Vector3(s, 1f, s);
                    g.AddComponent<MeshFilter>().sharedMesh = RitualArt.Quad();
                    var mg = g.AddComponent<MeshRenderer>();
                    mg.sharedMaterial = c.Glow; mg.shadowCastingMode = ShadowCastingMode.Off;
                    mg.receiveShadows = false;
                }
            }
            else
            {
                // repli si le materiau nest pas dispo au moment de l'etat on devine la forme avec des traits simples
                var simple = new Material(Shader.Find("Standard"))
                    { color = new Color(0.32f, 0.02f, 0.02f), hideFlags = HideFlags.HideAndDontSave };
                // Without the art, the rings and star from LinesMesh are drawn in a flat dark red
                // Standard material.
                Flat(c.Root.transform, "Peinture", LinesMesh(c.R), simple);
            }

            // -- bougies aux pointes de l'etoile
            BuildCandles(c);

            // -- le coeur du cercle et son drone
            var co = new GameObject("Coeur");
            // The core light sits 0.4 m above the centre and stays off until Animate or a banish
            // enables it.
            co.transform.SetParent(c.Root.transform, false);
            co.transform.localPosition = Vector3.up * 0.4f;
            c.Core = co.AddComponent<Light>();
            c.Core.type = LightType.Point; c.Core.color = new Color(1f, 0.08f, 0.04f);
            c.Core.range = 6f; c.Core.intensity = 0f; c.Core.shadows = LightShadows.None;
            c.Core.enabled = false;
            // A looping fully 3D drone with linear falloff from 2 to 22 m. It starts silent, and
            // Animate raises its volume.
            c.Drone = c.Root.AddComponent<AudioSource>();
            c.Drone.clip = DroneClip();
            c.Drone.loop = true; c.Drone.spatialBlend = 1f;
            c.Drone.rolloffMode = AudioRolloffMode.Linear;
            c.Drone.minDistance = 2f; c.Drone.maxDistance = 22f; c.Drone.volume = 0f;
            c.Drone.outputAudioMixerGroup = GeneratorModel.Mixer();

            // -- copie X-ray : le meme cercle, en rouge visible a travers les murs
            c.Xmat = HolyFire.NewMat(true, 3220);
            // ZTest Always makes the red line copy draw through walls. It is a separate,
            // unparented object that Animate moves each frame.
            if (c.Xmat) c.Xmat.SetInt("_ZTest", (int)CompareFunction.Always);
            c.Xray = new GameObject("CreatureCercleRayonX" + c.Index);
            c.Xray.transform.SetPositionAndRotation(c.Pos + Vector3.up * 0.05f, Quaternion.Euler(0f, c.Yaw, 0f));
            if (c.Xmat) Flat(c.Xray.transform, "Trait", HolyFire.White(LinesMesh(c.R)), c.Xmat);
            c.Xray.SetActive(false);

            // Clearing LitAt lets the spark burst replay on the freshly built candles.
            for (int i = 0; i < 5; i++) c.LitAt[i] = -1f;
            Plugin.Log.LogInfo($"Creature : [Rituel] decor du cercle {c.Index} construit ({(RitualArt.Ready ? "peinture" : "traits simples")}, rayon {c.R:0.00} m)");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Creature : [Rituel] decor impossible : " + e); }
    }

    /// <summary>
    /// Three candles per star point, using the game's candle, puddle and flame meshes when loaded,
    /// otherwise scaled primitive shapes. waxMat is created once and shared by every circle.
    /// </summary>
    private static void BuildCandles(Circle c)
    {
        // modele du jeu s'il est charge, sinon des cylindres simples
        bool real = GeneratorModel.Ready && GeneratorModel.CandleMesh
            && GeneratorModel.FlameMesh;
        if (real && !waxMat)
        {
            waxMat = new Material(GeneratorModel.DecorMat)
                { hideFlags = HideFlags.HideAndDontSave, color = new Color(0.12f, 0.1f, 0.1f) };
            waxMat.SetFloat("_Glossiness", 0.45f);
        }
        // The seed comes from the synced position and index, so every peer gets the same candle
        // layout. For example, Pos (1, 0, 2) with index 0 gives seed 65.
        var rnd = new System.Random(Mathf.RoundToInt(c.Pos.x * 31f + c.Pos.z * 17f) + c.Index);
        float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
        var standard = Shader.Find("Standard");
        Material wick = null;
        for (int i = 0; i < 5; i++)
        {
            var sv = RitualArt.StarPoint(i, 1f);
            var u = new Vector3(sv.x, 0f, sv.y);
            // The tip lies 0.875 R + 0.07 m from the centre along the star direction; for R 0.8
            // that is 0.77 m.
            var tip = u * (c.R * 0.875f + 0.07f);
            int n = 3;
            c.Wax[i] = new Transform[n]; c.Flames[i] = new Transform[n]; c.WaxH[i] = new float[n];
            for (int k = 0; k < n; k++)
            {
                // Candle 0 stands at the tip. Candles 1 and 2 are set 6 to 9 cm away, at ±70°
                // (with ±20° jitter) from the outward direction.
                var off = k == 0 ? Vector3.zero
                    : Quaternion.Euler(0f, (k == 1 ? 70f : -70f) + Rf(-20f, 20f), 0f) * u * Rf(0.06f, 0.09f);
                Vector3 pos = tip + off;
                // Y-scales run from tallest to shortest: 1.2 to 1.6, then 0.7 to 0.95, then 0.4 to
                // 0.6.
                float wh = k == 0 ? Rf(1.2f, 1.6f) : k == 1 ? Rf(0.7f, 0.95f) : Rf(0.4f, 0.6f);
                Transform wax; GameObject fo;
                if (real)
                {
                    var cd = new GameObject("Bougie"); cd.transform.SetParent(c.Root.transform, false);
                    cd.transform.localPosition = pos;
                    cd.transform.localRotation = Quaternion.Euler(Rf(-4f, 4f), Rf(0f, 360f), Rf(-4f, 4f));
                    cd.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.CandleMesh;
                    cd.AddComponent<MeshRenderer>().sharedMaterial = waxMat;
                    wax = cd.transform;
                    var ce = new GameObject("Cire"); ce.transform.SetParent(c.Root.transform, false);
                    ce.transform.localPosition = pos + Vector3.up * 0.001f;
                    ce.transform.localScale = Vector3.one * Rf(1.0f, 1.6f);
                    ce.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.PuddleMesh;
                    ce.AddComponent<MeshRenderer>().sharedMaterial = waxMat;
                    fo = new GameObject("Flamme"); fo.transform.SetParent(c.Root.transform, false);
                    fo.AddComponent<MeshFilter>().sharedMesh = GeneratorModel.FlameMesh;
                    var fmr = fo.AddComponent<MeshRenderer>();
                    fmr.sharedMaterial = GeneratorModel.FlameMat; fmr.shadowCastingMode = ShadowCastingMode.Off;
                }
                else
                { // repli si le modele nest pas la
                    // The fallback material is created lazily within this call and shared by its
                    // fallback candles.
                    if (!wick) wick = new Material(standard)
                        { color = new Color(0.12f, 0.1f, 0.1f), hideFlags = HideFlags.HideAndDontSave };
                    var cy = new GameObject("Bougie"); cy.transform.SetParent(c.Root.transform, false);
                    cy.transform.localPosition = pos;
                    var sh = new GameObject("Cylindre"); sh.transform.SetParent(cy.transform, false);
                    sh.transform.localPosition = Vector3.up * (0.15f * 0.5f);
                    sh.transform.localScale = new Vector3(0.045f, 0.075f, 0.045f);
                    sh.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(2);
                    sh.AddComponent<MeshRenderer>().sharedMaterial = wick;
                    wax = cy.transform;
                    fo = new GameObject("Flamme"); fo.transform.SetParent(c.Root.transform, false);
                    var fi = new GameObject("F"); fi.transform.SetParent(fo.transform, false);
                    fi.transform.localScale = new Vector3(0.02f, 0.05f, 0.02f);
                    fi.transform.localPosition = Vector3.up * 0.025f;
                    fi.AddComponent<MeshFilter>().sharedMesh = HolyFire.White(DollVisual.Mesh(1));
                    var fm = HolyFire.NewMat(true, 3070);
                    if (fm) fm.SetColor("_Color", new Color(1f, 0.55f, 0.15f, 0.95f));
                    var rr = fi.AddComponent<MeshRenderer>(); rr.sharedMaterial = fm; rr.shadowCastingMode = ShadowCastingMode.Off;
                }
                c.Wax[i][k] = wax;
                c.WaxH[i][k] = wh;
                c.Flames[i][k] = fo.transform;
                wax.localScale = new Vector3(1f, wh, 1f);
                // The flame sits 0.15 per unit of wax scale above the base plus 12 mm, the same
                // offset Animate applies.
                fo.transform.localPosition = pos + Vector3.up * (0.15f * wh + 0.012f);
            }
            // une lueur par branche
            var lo = new GameObject("Lumiere"); lo.transform.SetParent(c.Root.transform, false);
            // One point light per branch, 0.3 m above the tip, disabled until Animate lights that
            // branch.
            lo.transform.localPosition = tip + Vector3.up * 0.3f;
            var lg = lo.AddComponent<Light>();
            lg.type = LightType.Point; lg.color = new Color(1f, 0.42f, 0.18f);
            lg.range = 2.8f; lg.intensity = 0.85f; lg.shadows = LightShadows.None;
            lg.enabled = false;
            c.Lights[i] = lg;
        }
    }

    /// <summary>
    /// Adds a named child carrying the mesh and material with shadow casting off, raised by lift.
    /// </summary>
    private static void Flat(Transform parent, string name, Mesh mesh, Material mat, float lift = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * lift;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// Builds flat strips for an outer ring at R and an inner ring at 0.875 R (0.7 m for R 0.8), 48
    /// segments each, plus a pentagram on the inner ring. Each segment is a rectangle extended by
    /// its width past both ends, with both windings so it shows from either side.
    /// </summary>
    private static Mesh LinesMesh(float R)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        void Seg(Vector3 a, Vector3 b, float w)
        {
            var d = b - a;
            // Zero-length segments add nothing, since they have no direction for a side vector.
            if (d.sqrMagnitude < 1e-6f) return;
            var side = new Vector3(-d.z, 0f, d.x).normalized * w;
            var ext = d.normalized * w;
            int i = verts.Count;
            verts.Add(a - side - ext); verts.Add(a + side - ext);
            verts.Add(b - side + ext); verts.Add(b + side + ext);
            tris.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3, i, i + 1, i + 2, i + 1, i + 3, i + 2 });
        }
        const int N = 48;
        float inner = R * 0.7f / 0.8f;
        foreach (float rr in new[] { R, inner })
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N, b = (i + 1) * Mathf.PI * 2f / N;
                Seg(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr,
                    new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * rr, 0.025f);
            }
        var ps = new Vector3[5];
        for (int i = 0; i < 5; i++)
        {
            var sv = RitualArt.StarPoint(i, inner);
            ps[i] = new Vector3(sv.x, 0f, sv.y);
        }
        // Joining each star point to the one two steps ahead draws the five star lines.
        for (int i = 0; i < 5; i++) Seg(ps[i], ps[(i + 2) % 5], 0.03f);
        var mesh = new Mesh { name = "CreatureCercleImpieTraits", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(verts); mesh.SetTriangles(tris, 0);
        var nn = new Vector3[verts.Count];
        // All normals point up because the mesh lies flat.
        for (int i = 0; i < nn.Length; i++) nn[i] = Vector3.up;
        mesh.normals = nn; mesh.RecalculateBounds();
        return mesh;
    }

    // Incantation synthetisee : accord sombre, battements lents, grain de braises
    private static AudioClip DroneClip()
    {
        if (droneClip) return droneClip;
        const float len = 4f;
        var d = new float[(int)(44100 * len)];
        var rnd = new System.Random(66);
        float noise = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / 44100f;
            float tone = Mathf.Sin(t * 2f * Mathf.PI * 55f) * 0.5f + Mathf.Sin(t * 2f * Mathf.PI * 55.7f) * 0.4f
                + Mathf.Sin(t * 2f * Mathf.PI * 82.4f) * 0.25f + Mathf.Sin(t * 2f * Mathf.PI * 110.3f) * 0.15f;
            // One-pole low-pass: each sample moves noise 5% of the way toward a fresh random value
            // in -1 to 1.
            noise += ((float)rnd.NextDouble() * 2f - 1f - noise) * 0.05f;       // braises sourdes
            d[i] = tone * 0.6f + noise * 0.8f * (0.6f + 0.4f * Mathf.Sin(t * 2f * Mathf.PI * 0.5f));
        }
        // Starting at 0.001 keeps the divisor non-zero; samples are then scaled so the peak sits
        // at 0.8.
        float mx = 0.001f;
        foreach (var v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
        for (int i = 0; i < d.Length; i++) d[i] = d[i] / mx * 0.8f;
        droneClip = AudioClip.Create("CreatureIncantation", d.Length, 1, 44100, false);
        droneClip.SetData(d, 0);
        return droneClip;
    }

    /// <summary>
    /// Destroys the root, the X-ray copy and the three per-circle materials, and nulls every
    /// handle. Child lights and audio go with Root, while waxMat and droneClip are kept.
    /// </summary>
    private static void Kill(Circle c)
    {
        if (c.Root) Object.Destroy(c.Root);
        if (c.Xray) Object.Destroy(c.Xray);
        if (c.Decal) Object.Destroy(c.Decal);
        if (c.Glow) Object.Destroy(c.Glow);
        if (c.Xmat) Object.Destroy(c.Xmat);
        c.Root = null; c.Xray = null; c.Core = null; c.Drone = null;
        c.Decal = c.Glow = c.Xmat = null;
        for (int i = 0; i < 5; i++)
        {
            c.Flames[i] = null; c.Wax[i] = null; c.WaxH[i] = null; c.Lights[i] = null; c.LitAt[i] = -1f;
        }
    }

    internal static void ClearAll()
    {
        foreach (var c in circles)
            if (c.Root || c.Xray) Kill(c);
    }

    /// <summary>
    /// Full reset: scenery, done, the banish flash and RitualWin, plus each circle's Has, progress
    /// and performer. Positions, radii and placed are left untouched.
    /// </summary>
    internal static void Reset()
    {
        ClearAll();
        done = false; banishT = -1f;
        Gore.RitualWin = false;
        foreach (var c in circles)
        {
            c.Has = false; c.Progress = 0f; c.Performer = 0;
        }
    }

    /// <summary>
    /// IMGUI prompt drawn only on Repaint, for a non-creature player while the gauge is full and
    /// the ritual is unfinished. The circle must be fully revealed and the player within R + 0.3 m
    /// and 1.5 m vertically.
    /// </summary>
    internal static void Draw(CreatureManager m)
    {
        if (!m.Active || m.IsLocalCreature || done || !Gore.Full || Event.current.type != EventType.Repaint) return;
        var av = PlayerAvatar.instance;
        if (!av || av.isDisabled) return;
        Circle c = null;
        foreach (var f in circles)
        {
            if (!f.Has || Reveal(f) < 1f) continue;
            var dv = av.transform.position - f.Pos;
            if (new Vector2(dv.x, dv.z).magnitude <= f.R + 0.3f && Mathf.Abs(dv.y) <= 1.5f) { c = f; break; }
        }
        if (c == null) return;
        // Sizes are scaled against a 1080-pixel-high reference.
        float scale = Screen.height / 1080f;
        st ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        st.fontSize = Mathf.RoundToInt(20f * scale);
        // The text depends on whether the local player is the synced performer.
        string txt = c.Performer == Net.LocalActor
            ? "Le rituel... ne sors pas du cercle"
            : "Reste dans le cercle pour entamer le rituel";
        var rect = new Rect(Screen.width * 0.25f, Screen.height * 0.66f, Screen.width * 0.5f, 30f * scale);
        // A black copy offset by 2 scaled pixels is drawn first to act as a shadow.
        GUI.color = new Color(0f, 0f, 0f, 0.8f);
        GUI.Label(new Rect(rect.x + 2f * scale, rect.y + 2f * scale, rect.width, rect.height), txt, st);
        GUI.color = new Color(1f, 0.35f, 0.3f, 1f);
        GUI.Label(rect, txt, st);

        // jauge du rituel
        float bw = 320f * scale, bh = 9f * scale;
        float bx = (Screen.width - bw) * 0.5f, by = rect.yMax + 6f * scale;
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(new Rect(bx, by, bw, bh), Texture2D.whiteTexture);
        GUI.color = new Color(0.85f, 0.05f, 0.05f, 1f);
        // The fill width is 320 × scale × Progress, so 0.5 fills half the bar.
        GUI.DrawTexture(new Rect(bx, by, bw * c.Progress, bh), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// One summary line per circle, plus the art status when it is not ready.
    /// </summary>
    internal static string DebugLine()
    {
        var sb = new StringBuilder("Rituel : ");
        foreach (var c in circles)
        {
            if (c.Index > 0) sb.Append(" | ");
            sb.Append(!c.Has ? $"cercle {c.Index} absent"
                : $"cercle {c.Index} en {c.Pos} (r {c.R:0.0}), {(done ? "ACCOMPLI" : $"{c.Progress * 100f:0} %")}{(c.Performer > 0 ? $" (executant {c.Performer})" : "")}");
        }
        if (!RitualArt.Ready) sb.Append(RitualArt.Failed ? " [peinture impossible]" : " [peinture en cours]");
        return sb.ToString();
    }

    /// <summary>
    /// Reports circle 0 only.
    /// </summary>
    internal static bool DebugWhere(out Vector3 p)
    {
        p = circles[0].Pos;
        return circles[0].Has;
    }

    // Tirage neuf sur la carte (ecran Dev). N'agit que chez l'hote.
    // On tente d'abord les grands rayons et on ne relache qu'en
    // dernier recours.
    internal static string DebugReplace()
    {
        var m = CreatureManager.I;
        if (m == null || !m.IsHost) return "hote seulement";
        var c = circles[0];
        c.Has = false; Kill(c);
        Place(c);                       // gere « rien trouve » en interne
        placed = true; c.SyncT = 0f;    // diffuse tout de suite
        if (!c.Has) return "aucun endroit trouve";
        return $"cercle impie replace (rayon {c.R:0.00} m)";
    }

    internal static string DebugGo() { return DebugGo(0); }

    /// <summary>
    /// Teleports the local player just outside the chosen circle and aims them at its centre. The
    /// index is clamped to the array.
    /// </summary>
    internal static string DebugGo(int i)
    {
        var c = circles[Mathf.Clamp(i, 0, circles.Length - 1)];
        if (!c.Has)
            return i == 0
                ? "pas encore de cercle impie (il apparait environ 7 s apres le debut de la manche ; voir LogOutput.log : [Rituel])"
                : "pas de second cercle (il s'ouvre quand le bucher s'effondre : jauge pleine, exorcistes partis)";
        var pc = PlayerController.instance;
        if (!pc) return "pas de joueur";
        var o = Quaternion.Euler(0f, c.Yaw, 0f) * Vector3.back;
        // The spot is R + 0.9 m behind the centre relative to its yaw and is snapped to the
        // navmesh within 1.5 m. Without a navmesh hit, the player lands 0.3 m above the centre.
        var pos = c.Pos + o * (c.R + 0.9f) + Vector3.up * 0.15f;
        if (NavMesh.SamplePosition(pos, out var hit, 1.5f, NavMesh.AllAreas)) pos = hit.position + Vector3.up * 0.15f;
        else pos = c.Pos + Vector3.up * 0.3f;
        pc.transform.position = pos;
        // The rigidbody is moved and its velocity cleared too, so physics does not pull the player
        // back or keep them moving.
        if (pc.rb) { pc.rb.position = pos; pc.rb.linearVelocity = Vector3.zero; }
        // The aim is taken from an eye height of 1.45 m toward the centre, and any failure is
        // ignored.
        try { if (CameraAim.Instance) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(c.Pos - (pos + Vector3.up * 1.45f)), true); } catch { }
        return $"au bord du cercle impie {i} (bougies {Mathf.Clamp(Gore.Stage, 0, 5)}/5{(Gore.Full ? ", jauge pleine : entre dans le cercle" : "")})";
    }
}
