/*
 * Runs a set of generators that the creature can sabotage. The host picks floor spots spread
 * across the level, counts the creature's hits, and tracks which generator is broken. It also
 * tracks repair progress from nearby players, bots and Veilleur puppets, plus a lockout after each
 * repair, and broadcasts all of this in Sync. Other machines rebuild that state in OnSync and
 * replay hit, break and repair effects in OnFx. Every machine's LateUpdate turns the shared state
 * into local scene objects (model or fallback blocks, status light, see-through ghost, beacon
 * column) and darkens ambient light and fog for explorers during a breakdown. Pos, yaw, hits, Hits
 * and views are parallel by index, so index i is the same generator in each; Place and OnSync
 * refill Pos and yaw, and LateUpdate rebuilds views whenever the count, the level or the first
 * position no longer match.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorteRix;

// Générateurs sabotables. Le niveau en contient plusieurs ; un seul à la fois peut tomber en panne, les
// autres sont alors verrouillés. La créature les casse à coups ; en panne, la lumière du niveau s'éteint
// chez les explorateurs. La réparation vient d'eux (jauge). Minuterie entre deux pannes.
internal static class Generators
{
    /// <summary>
    /// Index i in this list matches yaw[i], hits[i], Hits[i] and views[i]. Place refills it on the
    /// host and OnSync refills it elsewhere.
    /// </summary>
    internal static readonly List<Vector3> Pos = new();     // position au sol de chaque générateur
    static readonly List<float> yaw = new();                // orientation (yaw) de chaque générateur
    /// <summary>
    /// Index of the single generator out of service. Blackout also requires it to be below
    /// Pos.Count, so a leftover index after the list is cleared does not darken anything.
    /// </summary>
    internal static int Broken = -1;           // -1 = tous en bon état
    /// <summary>
    /// Repair fraction of the broken generator. When it reaches 1 in HostUpdate, the breakdown ends
    /// and every counter is reset.
    /// </summary>
    internal static float Progress;                    // 0..1
    /// <summary>
    /// Lockout seconds that were left at the moment lockReceivedAt was stamped. Read LockNow for
    /// the current value.
    /// </summary>
    internal static float LockLeft;                    // minuterie maître, locale (les clients la déduisent)
    internal static int Repairers;                     // explorateurs près du générateur en panne (affichage)
    /// <summary>
    /// Copy of the host's hit counters that the rest of the code reads. The host refreshes it with
    /// Clone so that changes here never reach hits; clients get it from OnSync and raise it early
    /// from hit effects in OnFx.
    /// </summary>
    internal static int[] Hits = new int[0];           // coups portés sur chaque générateur
    /// <summary>
    /// Host-only hit counters. They are reallocated to Pos.Count whenever the lengths differ, which
    /// drops any old counts.
    /// </summary>
    static int[] hits = new int[0];
    /// <summary>
    /// Time.time at which LockLeft was last set, either by Sync or OnSync; LockNow counts down from
    /// this moment.
    /// </summary>
    static float lockReceivedAt;
    /// <summary>
    /// Lets HostPuppetDestroyed subtract exactly what one Veilleur added. The shares are scaled
    /// together with Progress during decay, so each one stays proportional.
    /// </summary>
    static readonly Dictionary<int, float> veilShare = new(); // Veilleur key -> part de progression apportée
    internal static int VeilleursRepairing;                  // Veilleurs réparant en ce moment (affichage)
    /// <summary>
    /// Keys of the Veilleurs within repair range, rebuilt on every host tick while a generator is
    /// broken.
    /// </summary>
    static readonly List<int> veilNear = new();
    /// <summary>
    /// Local scene objects per generator. Built by Build and destroyed by Clear.
    /// </summary>
    static readonly List<View> views = new();
    /// <summary>
    /// Heights above a foot position, in metres, at which Penetration probes the crates.
    /// </summary>
    static readonly float[] SolidHeights = { 0.3f, 0.9f };
    /// <summary>
    /// Keys built from two collider instance ids, so Physics.IgnoreCollision runs once per pair.
    /// Clear empties the set together with the colliders.
    /// </summary>
    static readonly HashSet<long> throughPairs = new();
    /// <summary>
    /// Level id the current views were built for. A different id forces a rebuild in LateUpdate.
    /// </summary>
    static string level;
    /// <summary>
    /// Host Time.time before which creature hits land but do not count. It is set when a repair
    /// completes.
    /// </summary>
    static float cooldownUntil;
    /// <summary>
    /// syncTimer limits repair-progress broadcasts to one every 0.2 s. resyncTimer forces a full
    /// broadcast every 3 s.
    /// </summary>
    static float syncTimer, resyncTimer;
    /// <summary>
    /// Set once placement has been attempted for the current level. Only HostReset clears it, so a
    /// level with no valid spot is not retried.
    /// </summary>
    static bool placed;
    /// <summary>
    /// When set, a non-creature player also sees the creature's ghost colours in LateUpdate.
    /// </summary>
    internal static bool DebugCreatureView;
    /// <summary>
    /// Unity's cylinder primitive is 2 units tall, so a y scale of half this height, centred at
    /// half this height, gives a column of this height standing on the floor.
    /// </summary>
    const float BeamHeight = 8f;

    /// <summary>
    /// Horizontal distance only. Callers pair it with a vertical check under 2.5 m so a generator
    /// on another floor is not treated as close.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    /// <summary>
    /// True only while the feature is on and Broken is a valid index into Pos.
    /// </summary>
    internal static bool Blackout => Enabled && Broken >= 0 && Broken < Pos.Count;

    /// <summary>
    /// Example: LockLeft 10 received at t=100 gives 6 at t=104 and 0 from t=110 onward, never below
    /// zero.
    /// </summary>
    internal static float LockNow => Mathf.Max(0f, LockLeft - (Time.time - lockReceivedAt));

    /// <summary>
    /// Clears host state so the next HostUpdate places the generators again. Views are not touched
    /// here; LateUpdate tears them down once Pos is empty.
    /// </summary>
    internal static void HostReset()
    {
        placed = false;
        Broken = -1;
        Progress = 0f;
        LockLeft = 0f;
        Repairers = 0;
        VeilleursRepairing = 0;
        hits = new int[0];
        cooldownUntil = 0f;
        veilShare.Clear();
        Pos.Clear();
        yaw.Clear();
    }

    /// <summary>
    /// Collects candidate spots from the level path points, spreads up to count of them apart, then
    /// backs each one against the nearest wall and drops it to the floor. If no candidate exists,
    /// it logs a warning and leaves Pos empty, which makes HostUpdate return early.
    /// </summary>
    static void Place(int count)
    {
        Pos.Clear();
        yaw.Clear();
        LevelGenerator gen = LevelGenerator.Instance;
        List<Vector3> spots = new();
        List<Vector3> trucks = new();
        // Truck room positions, used below to keep generators out of a 14 m radius around them.
        foreach (RoomVolume volume in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (volume && volume.Truck)
                trucks.Add(volume.transform.position);
        }

        if (gen && gen.LevelPathPoints != null)
        {
            foreach (LevelPoint point in gen.LevelPathPoints)
            {
                // Skips path points that belong to the truck, lie in the start room or are module
                // connection points.
                if (!point || point.Truck || point.inStartRoom || point.ModuleConnect)
                    continue;
                Vector3 p = point.transform.position;
                // Points inside the extraction zone, with a 2 m margin, are not eligible.
                if (ExtractionZone.Inside(p, 2f))
                    continue;
                bool nearTruck = false;
                foreach (Vector3 t in trucks)
                {
                    if (Vector3.Distance(t, p) < 14f)
                    {
                        nearTruck = true;
                        break;
                    }
                }
                if (!nearTruck)
                    spots.Add(p);
            }
        }
        // Pos and yaw were cleared above, so an empty candidate list leaves no generators at all.
        if (spots.Count == 0)
        {
            Plugin.Log.LogWarning("Creature : aucun emplacement pour les generateurs.");
            return;
        }
        // emplacements espacés : le premier est tiré au sort, chaque point suivant est le plus éloigné
        // de ceux déjà retenus.
        List<Vector3> want = new()
        {
            spots[UnityEngine.Random.Range(0, spots.Count)],
        };
        // Farthest-point selection. Example: spots at x=0, 5 and 20 with 0 drawn first; the
        // minimum distances are 0, 5 and 20, so 20 is picked; next they are 0, 5 and 0, so 5 is
        // picked. Even with count 0 or less, the randomly drawn first spot is still kept.
        while (want.Count < count && want.Count < spots.Count)
        {
            float bestD = -1f;
            Vector3 best = Vector3.zero;
            foreach (Vector3 s in spots)
            {
                // d becomes the distance to the nearest spot already chosen, so spots already
                // taken score 0 and are never picked again.
                float d = float.MaxValue;
                foreach (Vector3 w in want)
                    d = Mathf.Min(d, Vector3.Distance(s, w));
                if (d > bestD) { bestD = d; best = s; }
            }
            // If even the farthest remaining spot is under 3 m from a chosen one, stop early with
            // fewer generators.
            if (bestD < 3f) // level too small/cramped : don't pile them up
                break;
            want.Add(best);
        }
        int layer = LayerMask.GetMask("Default");
        foreach (Vector3 w0 in want)
        {
            // Casts 12 rays, 30 degrees apart, from 0.8 m above the spot. They reach 4 m, use the
            // Default layer only and ignore triggers. The shortest hit is taken as the nearest
            // wall.
            Vector3 from = w0 + Vector3.up * 0.8f;
            float best = 99f;
            Vector3 outward = Vector3.forward;
            bool wall = false;
            for (int i = 0; i < 12; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                if (Physics.Raycast(from, d, out RaycastHit hit, 4f, layer, QueryTriggerInteraction.Ignore) && hit.distance < best)
                {
                    best = hit.distance;
                    outward = d;
                    wall = true;
                }
            }
            // Moves to 0.45 m short of that wall. Example: a wall hit at 2.0 m moves the point
            // 1.55 m toward it. With no hit, the point stays raised by 0.8 m until the floor ray
            // below.
            Vector3 w = wall ? from + outward * Mathf.Max(0f, best - 0.45f) : from;
            // Looks up to 3 m down for the floor. If nothing is found, the original path-point
            // height is restored.
            if (Physics.Raycast(w, Vector3.down, out RaycastHit floor, 3f, layer, QueryTriggerInteraction.Ignore))
                w = floor.point;
            else
                w.y = w0.y;
            // adossé au mur le plus proche, face tournée vers la pièce
            Pos.Add(w);
            // With a wall, the generator faces away from it, toward the room; without one, it
            // faces world forward.
            yaw.Add(Quaternion.LookRotation(wall ? -outward : Vector3.forward).eulerAngles.y);
        }
        // Fresh counters sized to the new set, so old hit counts never carry over.
        hits = new int[Pos.Count];
        Plugin.Log.LogInfo($"Creature : {Pos.Count} generateur(s) places ({spots.Count} emplacements possibles).");
    }

    /// <summary>
    /// Host tick. It handles a feature switched off mid-game, places the generators once the level
    /// has finished generating, rebroadcasts every 3 s, and advances or decays the repair while a
    /// generator is broken.
    /// </summary>
    internal static void HostUpdate(CreatureManager m, float dt)
    {
        if (!Enabled)
        {
            // Generators exist while the feature is off: reset, then broadcast the empty state so
            // clients drop theirs too.
            if (Pos.Count > 0) // désactivé en cours de partie
            {
                HostReset();
                Sync();
            }
            return;
        }
        // Placement waits for LevelGenerator.Generated and runs once per reset because of placed.
        if (!placed && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
        {
            placed = true;
            Place(Mathf.RoundToInt(Cfg.GenNombre));
            Sync();
        }
        if (Pos.Count == 0)
            return;
        // resyncTimer only counts down once generators exist, because of the early return above.
        resyncTimer -= dt;
        if (resyncTimer <= 0f)
        {
            resyncTimer = 3f;
            Sync(); // rattrape une présence (élection de l'hôte en cours de partie)
        }
        // réparation : chaque explorateur près du générateur cassé l'avance ; oubli quand personne
        if (Broken >= 0)
        {
            Vector3 g = Pos[Broken];
            float r = Cfg.GenRayon;
            // Counts explorers within GenRayon horizontally and under 2.5 m vertically. Disabled
            // avatars are skipped, and so is the creature's own actor when CreatureActor is set (a
            // value above 0).
            int workers = 0;
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar pa in GameDirector.instance.PlayerList)
                {
                    if (!pa || pa.isDisabled)
                        continue;
                    int actor = Net.ActorOf(pa);
                    if (m.CreatureActor > 0 && actor == m.CreatureActor)
                        continue; // la créature ne répare pas
                    if (Flat(pa.transform.position, g) <= r && Mathf.Abs(pa.transform.position.y - g.y) < 2.5f)
                        workers++;
                }
            }
            // Bots use the same radius and height test. A bot whose position cannot be read is
            // skipped.
            foreach (int id in m.Bots.Ids()) // les IA réparent elles aussi
            {
                if (m.Bots.TryGet(id, out Vector3 bp, out _) && Flat(bp, g) <= r && Mathf.Abs(bp.y - g.y) < 2.5f)
                    workers++;
            }
            // chaque Veilleur placé près du générateur en panne répare à sa propre allure
            veilNear.Clear();
            // Veilleurs count only when puppets are enabled and the repair option is on. Puppets
            // with Owner 0, with no object, or currently held are skipped.
            if (Puppets.Enabled && Cfg.VeilleurRepare != null && Cfg.VeilleurRepare.B)
            {
                foreach (Puppets.P vp in Puppets.List)
                {
                    if (vp.Owner == 0 || !vp.Pgo || vp.Held)
                        continue;
                    Vector3 vc = Puppets.Center(vp);
                    if (Flat(vc, g) <= r && Mathf.Abs(vc.y - g.y) < 2.5f)
                        veilNear.Add(vp.Key);
                }
            }
            // Example: VeilleurRepareLenteur 4 gives 0.25, so a Veilleur works at a quarter of an
            // explorer's speed. Values below 1 are clamped to 1, so a Veilleur is never faster
            // than an explorer.
            float rate = 1f / Mathf.Max(1f, Cfg.VeilleurRepareLenteur.V); // un Veilleur compte pour 1 / lenteur explorateur
            // With one explorer, a repair takes denom seconds. Example: GenReparation 20 with two
            // explorers and one Veilleur at rate 0.25 gives 2.25/20 per second, so about 8.9 s.
            float denom = Mathf.Max(0.5f, Cfg.GenReparation);
            float workerRate = workers + veilNear.Count * rate;
            float last = Progress;
            if (workerRate > 0f)
            {
                Progress += dt * workerRate / denom;
                foreach (int key in veilNear)
                {
                    // Each Veilleur's share grows by its own part of this tick's increment, which
                    // is what HostPuppetDestroyed later removes.
                    veilShare[key] = (veilShare.TryGetValue(key, out float sh) ? sh : 0f) + (dt * rate / denom);
                    Puppets.MarkWorkingKey(key);
                }
            }
            else
            {
                // With no workers, progress drains at GenOubli per second and stops at zero.
                float decayed = Mathf.Max(0f, Progress - dt * Cfg.GenOubli);
                if (veilShare.Count > 0 && Progress > 0f) // les parts restent proportionnelles
                {
                    // Example: Progress 0.5 decays to 0.4, so scale is 0.8 and a share of 0.1
                    // becomes 0.08. The guard on Progress > 0 avoids dividing by zero.
                    float scale = decayed / Progress;
                    foreach (int key in new List<int>(veilShare.Keys))
                        veilShare[key] *= scale;
                }
                Progress = decayed;
            }
            // Logs only on the tick when Veilleurs start repairing, because VeilleursRepairing
            // still holds the previous tick's count here.
            if (veilNear.Count > 0 && VeilleursRepairing == 0)
                Plugin.Log.LogInfo($"Creature : [Veilleur] {veilNear.Count} Veilleur(s) reparent le generateur {Broken} (alerte creature)");
            // Compared before the counters are overwritten below, so any change in workers,
            // Veilleurs or progress marks the state for a broadcast.
            bool changed = workers != Repairers || veilNear.Count != VeilleursRepairing || Mathf.Abs(Progress - last) > 0f;
            Repairers = workers;
            VeilleursRepairing = veilNear.Count;
            // Completion: clear the breakdown, start the GenDelai lockout, send effect kind 20
            // with the repaired position, then broadcast the full state.
            if (Progress >= 1f)
            {
                int repaired = Broken;
                Broken = -1;
                Progress = 0f;
                Repairers = 0;
                VeilleursRepairing = 0;
                veilShare.Clear();
                // This loop zeroes the counter of every generator, not only the repaired one.
                for (int z = 0; z < hits.Length; z++) // le générateur réparé repart à zéro coup
                    hits[z] = 0;
                cooldownUntil = Time.time + Cfg.GenDelai;
                Plugin.Log.LogInfo($"Creature : generateur {repaired} repare, la lumiere revient.");
                Net.Send(184, new object[] { (byte)20, Pos[repaired], repaired }, -1, true); // 20 = réparé
                Sync();
            }
            else
            {
                syncTimer -= dt;
                // While the state keeps changing, broadcasts go out at most every 0.2 s. When
                // nothing changes, only the 3 s resync sends anything.
                if (changed && syncTimer <= 0f)
                {
                    syncTimer = 0.2f;
                    Sync();
                }
            }
        }
    }

    /// <summary>
    /// Off when the option object is missing.
    /// </summary>
    internal static bool Enabled => Cfg.GenActifs != null && Cfg.GenActifs.B;

    // coup de la créature : retourne vrai si un générateur dans le cône a été touché
    internal static bool HostHit(Vector3 origin, Vector3 fwd, float range, float half)
    {
        if (!Enabled || Pos.Count == 0)
            return false;
        for (int i = 0; i < Pos.Count; i++)
        {
            // Aims at the crate body, 0.42 m above its floor point, which matches the height used
            // in Break and the effects.
            Vector3 body = Pos[i] + Vector3.up * 0.42f;
            Vector3 to = body - origin;
            Vector3 flat = new(to.x, 0f, to.z);
            // Tolerance of 0.5 m on range and 15 degrees on the half-angle. When the target is
            // almost straight above or below (under 0.1 m horizontally), the angle test is
            // skipped.
            if (to.magnitude > range + 0.5f || (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > half + 15f))
                continue;
            // le coup doit atteindre la caisse sans obstacle : par sa face côté joueur, son centre ou son haut
            Vector3 h = flat.sqrMagnitude > 0.01f ? flat.normalized : fwd;
            // Point on the face nearest the attacker: 0.33 m from the centre toward the attacker
            // and 0.15 m up. It is also where effects and the investigate noise are placed.
            Vector3 hit = body - h * 0.33f + Vector3.up * 0.15f;
            if (!ClearTo(origin, hit) && !ClearTo(origin, body) && !ClearTo(origin, body + Vector3.up * 0.3f))
                continue;
            // Every landed blow makes noise at the impact point, even one that does not count.
            EnemyDirector.instance?.SetInvestigate(hit, 14f, false); // coups sourds : les sons attirent
            if (Broken >= 0) // un générateur est déjà en panne : le coup ne porte pas
            {
                Net.Send(184, new object[] { (byte)18, hit, i, Broken == i ? 2 : 1 }, -1, true); // 1 = verrouillé, 2 = déjà hors service
                return true;
            }
            if (Time.time < cooldownUntil) // tout juste réparé : le coup arrive mais ne porte pas
            {
                Net.Send(184, new object[] { (byte)18, hit, i, 3 }, -1, true);
                return true;
            }
            // Resizes the counters if Pos changed since they were last sized. This drops earlier
            // counts.
            if (hits.Length != Pos.Count)
                hits = new int[Pos.Count];
            hits[i]++;
            Hits = (int[])hits.Clone();
            // The hit threshold is at least 1, so a config of 0 still needs one blow.
            int cn = Mathf.Max(1, Mathf.RoundToInt((float)Cfg.GenCoups)); // coups pour mettre une caisse en panne
            if (hits[i] >= cn)
                Break(i);
            else
                Net.Send(184, new object[] { (byte)18, hit, i, 0, hits[i], cn }, -1, true);
            return true;
        }
        return false;
    }

    // Le segment from -> to est-il libre ? Tout ce qui est dur et n'appartient pas à un générateur
    // bloque. Triggers ignorés.
    static bool ClearTo(Vector3 from, Vector3 to)
    {
        // Segments shorter than 5 cm count as clear.
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.05f)
            return true;
        int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        // Every collider along the ray is checked, so hit order does not matter. A single collider
        // that is not part of a generator blocks the line.
        foreach (RaycastHit rh in Physics.RaycastAll(from, d / len, len, mask, QueryTriggerInteraction.Ignore))
        {
            Collider c = rh.collider;
            if (!c)
                continue;
            bool isGen = false;
            // Walks up the hierarchy to a name starting with CreatureGenerateur. Build names roots
            // this way, and the debris, spark, ghost and column objects share the prefix.
            for (Transform t = c.transform; t; t = t.parent)
            {
                if (t.name.StartsWith("CreatureGenerateur"))
                {
                    isGen = true; // la caisse elle-même (ou une de ses pièces)
                    break;
                }
            }
            if (!isGen)
                return false; // un mur/sol se trouve sur le chemin
        }
        return true;
    }

    // mort permanente d'un Veilleur près du générateur en panne : sa part est perdue
    internal static void HostPuppetDestroyed(int key)
    {
        // The share is removed whether or not a penalty applies, so it can never be subtracted
        // twice.
        if (!veilShare.TryGetValue(key, out float share))
            return;
        veilShare.Remove(key);
        // A penalty applies only during a breakdown, with the loss option on and a share above
        // 0.001.
        if (Broken < 0 || Cfg.VeilleurReparePerte == null || !Cfg.VeilleurReparePerte.B || share <= 0.001f)
            return;
        float before = Progress;
        // Example: progress 0.60 with a share of 0.15 drops to 0.45, lost is 15, and the message
        // shows -15 %. A loss that rounds to 0 % sends no message.
        Progress = Mathf.Max(0f, Progress - share);
        int lost = Mathf.RoundToInt((before - Progress) * 100f);
        Plugin.Log.LogInfo($"Creature : [Veilleur] {key} detruit -> reparation {Mathf.RoundToInt(before * 100f)} % -> {Mathf.RoundToInt(Progress * 100f)} %");
        if (lost > 0)
            Net.Send(183, new object[] { $"Un Veilleur a ete detruit : sa reparation est perdue (-{lost} %)", 3.5f }, -1, true);
        Sync();
    }

    internal static void HostPuppetReleased(int key)
    {
        // A released Veilleur keeps its contribution in Progress, but it can no longer be taken
        // back if the puppet is destroyed later.
        veilShare.Remove(key);
    }

    /// <summary>
    /// Ignores an out-of-range index. It resets repair progress but leaves hit counters and the
    /// lockout unchanged; HostHit and DebugBreakNearest call it.
    /// </summary>
    internal static void Break(int i)
    {
        if (i < 0 || i >= Pos.Count)
            return;
        Broken = i;
        Progress = 0f;
        Repairers = 0;
        VeilleursRepairing = 0;
        veilShare.Clear();
        Plugin.Log.LogInfo($"Creature : generateur {i} detruit -> NOIR TOTAL chez les explorateurs.");
        Net.Send(184, new object[] { (byte)19, Pos[i] + Vector3.up * 0.42f, i }, -1, true); // 19 = en panne
        Sync();
    }

    /// <summary>
    /// Packs four floats per generator (x, y, z, yaw) and sends them with the rest of the state.
    /// The payload order must match the indices read in OnSync.
    /// </summary>
    static void Sync()
    {
        float[] packed = new float[Pos.Count * 4];
        for (int i = 0; i < Pos.Count; i++)
        {
            packed[i * 4] = Pos[i].x;
            packed[i * 4 + 1] = Pos[i].y;
            packed[i * 4 + 2] = Pos[i].z;
            packed[i * 4 + 3] = yaw[i];
        }
        // LockLeft is recomputed from cooldownUntil at send time, and both host and clients then
        // count down from their own receipt or send time.
        LockLeft = Mathf.Max(0f, cooldownUntil - Time.time);
        lockReceivedAt = Time.time;
        if (hits.Length != Pos.Count)
            hits = new int[Pos.Count];
        Hits = (int[])hits.Clone(); // l'hôte lui-même voit ses coups
        Net.Send(193, new object[] { CreatureManager.CurrentLevelId(), packed, Broken, Progress, LockLeft, Repairers, Hits, VeilleursRepairing }, -1, true);
    }

    internal static void ForceSync() { if (placed) Sync(); }

    // réception de l'état de l'hôte (ignoré s'il concerne un autre niveau)
    internal static void OnSync(object[] a)
    {
        // State stamped with a different level id is dropped, so a broadcast that arrives late
        // from the previous level does not place generators here.
        if ((string)a[0] != CreatureManager.CurrentLevelId())
            return;
        float[] packed = (float[])a[1];
        Pos.Clear();
        yaw.Clear();
        // Reads full groups of four only; a trailing partial group is ignored.
        for (int i = 0; i + 3 < packed.Length; i += 4)
        {
            Pos.Add(new Vector3(packed[i], packed[i + 1], packed[i + 2]));
            yaw.Add(packed[i + 3]);
        }
        Broken = (int)a[2];
        Progress = (float)a[3];
        LockLeft = (float)a[4];
        Repairers = (int)a[5];
        // Hits and VeilleursRepairing are optional at the end of the payload and default to empty
        // and 0.
        Hits = a.Length > 6 && a[6] is int[] h ? h : new int[0];
        VeilleursRepairing = a.Length > 7 && a[7] is int vr ? vr : 0;
        // LockNow now counts down locally from the moment of receipt.
        lockReceivedAt = Time.time;
    }

    internal static bool PuppetNearBroken(Puppets.P p)
    {
        // Same radius and 2.5 m vertical test as the host's repair count, applied to a Veilleur's
        // centre.
        if (!Blackout || p == null || !p.Pgo)
            return false;
        Vector3 c = Puppets.Center(p);
        Vector3 g = Pos[Broken];
        return Flat(c, g) <= Cfg.GenRayon && Mathf.Abs(c.y - g.y) < 2.5f;
    }

    internal static bool LocalNearBroken()
    {
        // Same test for the local player's avatar. It is false whenever there is no breakdown.
        if (!Blackout || !PlayerAvatar.instance)
            return false;
        Vector3 c = PlayerAvatar.instance.transform.position;
        Vector3 g = Pos[Broken];
        return Flat(c, g) <= Cfg.GenRayon && Mathf.Abs(c.y - g.y) < 2.5f;
    }

    /// <summary>
    /// True while a breakdown is being repaired by at least one Veilleur and the alert option is
    /// on. LateUpdate then shows the creature orange instead of green.
    /// </summary>
    internal static bool VeilleurAlert => Blackout && VeilleursRepairing > 0 && Cfg.VeilleurRepareAlerte != null && Cfg.VeilleurRepareAlerte.B;

    // ===================== DEBUG =====================

    // casse le générateur le plus proche du point donné
    internal static void DebugBreakNearest(Vector3 from)
    {
        // Does nothing while a generator is already broken. Uses full 3D distance, unlike the flat
        // tests elsewhere.
        if (Broken >= 0 || Pos.Count == 0)
            return;
        int best = 0;
        for (int i = 1; i < Pos.Count; i++)
        {
            if (Vector3.Distance(from, Pos[i]) < Vector3.Distance(from, Pos[best]))
                best = i;
        }
        Break(best);
    }

    internal static void DebugAddProgress(float k) // +k réparé d'un coup (0,2 ≈ +20 %)
    {
        if (Broken < 0)
            return;
        // Capped at 0.999, so completion still happens through the host tick and its repair
        // broadcast.
        Progress = Mathf.Min(0.999f, Progress + k);
        Sync();
    }

    internal static void DebugResetLock()
    {
        cooldownUntil = 0f;
        Sync();
    }

    internal static void DebugReplace() // re-place les générateurs
    {
        if (Broken >= 0) // déjà en panne : on ne déplace pas
            return;
        // Re-runs placement on this machine and clears the lockout. The new positions differ from
        // the current views, so the next LateUpdate rebuilds them.
        Place(Mathf.RoundToInt(Cfg.GenNombre));
        cooldownUntil = 0f;
        Sync();
        Hud.Message($"[Test] {Pos.Count} generateur(s) replaces", 2f);
    }

    internal static void DebugRepair()
    {
        if (Broken < 0)
        {
            Hud.Message("[Test] aucun generateur casse", 2f);
            return;
        }
        // No Sync here; the next host tick sees Progress at or above 1 and runs the normal
        // completion, including the GenDelai lockout.
        Progress = 2f; // réparé au prochain tick de l'hôte (au-delà de 1 : l'oubli sans réparateur ne le fait pas retomber)
        cooldownUntil = 0f;
    }

    // se téléporte devant un générateur (le cassé, sinon le plus proche)
    internal static void DebugTeleport(int forced = -1)
    {
        PlayerController pc = PlayerController.instance;
        if (!pc || Pos.Count == 0)
            return;
        // A valid forced index wins, then the broken generator, then the nearest one by 3D
        // distance.
        int target = forced >= 0 && forced < Pos.Count ? forced : Broken;
        if (target < 0)
        {
            float best = float.MaxValue;
            for (int i = 0; i < Pos.Count; i++)
            {
                float d = Vector3.Distance(pc.transform.position, Pos[i]);
                if (d < best)
                {
                    best = d;
                    target = i;
                }
            }
        }
        Vector3 face = Quaternion.Euler(0f, target < yaw.Count ? yaw[target] : 0f, 0f) * Vector3.forward;
        // Example: yaw 90 puts the player 1.3 m along +x from the generator and 0.3 m up, in front
        // of its face.
        Vector3 at = Pos[target] + face * 1.3f + Vector3.up * 0.3f; // devant la face
        pc.transform.position = at;
        // The rigidbody position is set and its velocity zeroed, so physics does not pull the
        // player back or keep earlier momentum.
        if (pc.rb)
        {
            pc.rb.position = at;
            pc.rb.linearVelocity = Vector3.zero;
        }
        Hud.Message($"[Test] generateur {target}", 2f);
    }

    // Un joueur mort (hors créature) ne subit pas la panne.
    internal static bool LocalDead(CreatureManager m)
    {
        // The local creature never counts as dead here. Anyone else counts as dead while Souls is
        // active or while their avatar is disabled.
        return !m.IsLocalCreature && (Souls.Active || (PlayerAvatar.instance && PlayerAvatar.instance.isDisabled));
    }

    static void HitFx(int i, Vector3 at, bool big)
    {
        // Ignored for an invalid index or a view without a root, such as before views are built.
        if (i < 0 || i >= views.Count || views[i] == null || !views[i].Root)
            return;
        View v = views[i];
        // recul léger dans l'axe entre le générateur et le point d'impact + flash
        Vector3 from = at - (v.Pos + Vector3.up * 0.42f);
        // from becomes the horizontal direction from the body to the impact, or the generator's
        // facing if the impact is almost at its centre.
        from.y = 0f;
        from = from.sqrMagnitude > 0.0001f ? from.normalized : v.Rot * Vector3.forward;
        float now = Time.time;
        v.JoltT = now;
        // The recoil pushes away from the impact side. LateUpdate plays it over 0.35 s and the
        // light flash over 0.12 s.
        v.JoltDir = -from;
        v.FlashT = now;
        // éclats : l'effet de particules physiques du jeu
        if (!debrisFailed)
        {
            try
            {
                // The prefab is looked up once. A missing prefab or any exception turns the debris
                // off for the rest of the session, leaving only the sparks.
                if (!debrisSearched)
                {
                    debrisSearched = true;
                    debrisPrefab = Resources.Load<GameObject>("Phys Object Particles");
                    if (!debrisPrefab)
                    {
                        debrisFailed = true;
                        Plugin.Log.LogWarning("Creature : prefab d'eclats introuvable, etincelles seules.");
                    }
                }
                // One debris object per view, created on first hit and reused for later hits.
                if (debrisPrefab && !v.Debris)
                {
                    GameObject go = UnityEngine.Object.Instantiate(debrisPrefab, at, Quaternion.identity);
                    go.name = "CreatureGenerateurEclats";
                    v.Debris = go.GetComponent<PhysObjectParticles>();
                    if (v.Debris)
                    {
                        v.Debris.multiplier = 1f;
                        // gris tôle puis orange
                        Gradient g = new();
                        g.SetKeys(
                            new[]
                            {
                                new GradientColorKey(new(0.2f, 0.21f, 0.23f), 0f),
                                new GradientColorKey(new(0.45f, 0.45f, 0.47f), 0.6f),
                                new GradientColorKey(Orange, 1f),
                            },
                            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                        v.Debris.gradient = g;
                    }
                }
                if (v.Debris)
                {
                    v.Debris.transform.position = at;
                    // A break (big) throws 26 larger, faster fragments; an ordinary hit throws 9.
                    v.Debris.SpawnParticles(big ? 26 : 9, big ? 0.7f : 0.35f, at, Vector3.one * (big ? 0.5f : 0.2f),
                        ParticleSystemShapeType.Box, Quaternion.LookRotation(from), from * (big ? 4f : 2.5f) + Vector3.up * 1.5f);
                    v.Debris.ImpactSmoke(big ? 14 : 4, at, big ? 1.2f : 0.6f); // petite fumée
                }
            }
            catch (Exception e)
            {
                debrisFailed = true;
                Plugin.Log.LogWarning("Creature : eclats du jeu indisponibles (" + e.Message + "), etincelles seules.");
            }
        }
        // étincelles propres au mod
        if (!v.Sparks)
            v.Sparks = MakeSparks();
        if (v.Sparks)
        {
            v.Sparks.transform.SetPositionAndRotation(at, Quaternion.LookRotation(from + Vector3.up * 0.35f));
            v.Sparks.Emit(big ? 90 : 32);
        }
    }

    // marque de coup sur le modèle, du côté du point touché
    static void MarkFx(int i, Vector3 at)
    {
        // Needs a real model; the fallback blocks carry no marks.
        if (i < 0 || i >= views.Count || views[i] == null || views[i].Model == null || !views[i].Root)
            return;
        View v = views[i];
        Vector3 from = at - (v.Pos + Vector3.up * 0.42f);
        from.y = 0f;
        if (from.sqrMagnitude < 0.0001f)
            from = v.Rot * Vector3.forward;
        GeneratorModel.AddMark(v.Model, v.Root.transform, from.normalized);
        // Resets the lag so LateUpdate does not immediately reconcile the mark count against a
        // Hits value that has not caught up yet.
        v.Model.MarkLag = 0f;
    }

    internal static void LetCreatureThrough(Component creature)
    {
        // Runs at most once per second per call site through throughAt, so newly spawned colliders
        // on either side are eventually included.
        if (!creature || views.Count == 0 || Time.time < throughAt) // re-vérifié périodiquement
            return;
        throughAt = Time.time + 1f;
        EnemyParent ep = creature.GetComponentInParent<EnemyParent>();
        // Uses the EnemyParent root when there is one, otherwise the parent, otherwise the
        // component itself, so every collider of the enemy is covered.
        Transform rootOf = ep ? ep.transform : creature.transform.parent ? creature.transform.parent : creature.transform;
        Collider[] levelCols = rootOf.GetComponentsInChildren<Collider>(true);
        foreach (View v in views)
        {
            if (!v.Root)
                continue;
            foreach (Collider gc in v.Root.GetComponentsInChildren<Collider>(true))
            {
                foreach (Collider lc in levelCols)
                {
                    if (!gc || !lc)
                        continue;
                    // Instance id of the generator collider in the high 32 bits, xor the other id
                    // in the low 32. Clear empties the set, because rebuilt views bring new
                    // colliders.
                    long k = ((long)gc.GetInstanceID() << 32) ^ (uint)lc.GetInstanceID();
                    if (throughPairs.Add(k)) // exactement une fois par paire
                        Physics.IgnoreCollision(gc, lc, true);
                }
            }
        }
    }

    // Les collisions physiques avec la créature sont ignorées (LetCreatureThrough) ; son déplacement
    // est redressé à la main par ClampStep : un pas qui enfonce dans une caisse est réduit axe par axe.
    static float throughAt;

    // pénétration de la pire des caisses au point basePos (rayon r) : > 0 = dedans
    static float Penetration(Vector3 basePos, float radius)
    {
        // Returns the deepest horizontal overlap across crates within 4 m. Zero or less means the
        // position is outside all of them.
        float worst = 0f;
        foreach (View v in views)
        {
            if (!v.Root || (v.Pos - basePos).sqrMagnitude > 16f) // seulement les caisses à moins de 4 m
                continue;
            // Triggers and non-convex mesh colliders are left out, because Collider.ClosestPoint
            // does not support non-convex meshes.
            if (v.Solid == null) // liste figée à la première utilisation (les pièces ne bougent pas)
            {
                var list = new List<Collider>();
                foreach (Collider c in v.Root.GetComponentsInChildren<Collider>(true))
                {
                    if (!c || c.isTrigger || (c is MeshCollider mc && !mc.convex))
                        continue;
                    list.Add(c);
                }
                v.Solid = list.ToArray();
            }
            foreach (Collider c in v.Solid)
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy)
                    continue;
                foreach (float fh in SolidHeights)
                {
                    Vector3 probe = basePos + Vector3.up * fh; // bas et mi-hauteur
                    Vector3 cp = c.ClosestPoint(probe);
                    Vector3 d = cp - probe;
                    d.y = 0f;
                    // When the probe is inside a collider, ClosestPoint returns the probe itself,
                    // which counts as full depth. Example: radius 0.5 with the closest point 0.2 m
                    // away gives 0.3.
                    float pen = cp == probe ? radius : radius - d.magnitude;
                    if (pen > worst)
                        worst = pen;
                }
            }
        }
        return worst;
    }

    // Un pas est accepté s'il ne fait pas entrer dans une caisse, ou s'il en fait sortir ;
    // sinon on essaie l'axe x seul, puis l'axe z seul, sinon le pas est annulé.
    internal static Vector3 ClampStep(Vector3 from, Vector3 step, float radius)
    {
        // A zero-length step, or no views at all, passes unchanged.
        if (views.Count == 0 || step.sqrMagnitude < 1e-8f)
            return step;
        bool near = false;
        foreach (View v in views)
        {
            if (!v.Root || (v.Pos - from).sqrMagnitude >= 16f)
                continue;
            near = true;
            break;
        }
        // Skips the probes entirely when no crate is within 4 m.
        if (!near)
            return step;
        float pen0 = Penetration(from, radius);
        bool Ok(Vector3 s)
        {
            float p = Penetration(from + s, radius);
            // Example: already 0.10 inside, a step ending at 0.05 is accepted because it leads
            // out. A step that stays at 0.10 is refused.
            return p <= 0.001f || p < pen0 - 0.001f; // jamais plus enfoncé qu'on ne l'est
        }
        if (Ok(step))
            return step;
        // The axis fallbacks drop the step's vertical part, and x is tried before z.
        Vector3 x = new(step.x, 0f, 0f);
        if (x.sqrMagnitude > 1e-8f && Ok(x))
            return x;
        Vector3 z = new(0f, 0f, step.z);
        if (z.sqrMagnitude > 1e-8f && Ok(z))
            return z;
        return Vector3.zero;
    }

    /// <summary>
    /// Destroys every per-view object, including the materials each view created. The shared spark
    /// material is kept. Resetting level forces a rebuild.
    /// </summary>
    internal static void Clear()
    {
        foreach (View v in views)
        {
            if (v.Root)
                UnityEngine.Object.Destroy(v.Root);
            if (v.Ghost)
                UnityEngine.Object.Destroy(v.Ghost);
            if (v.Debris)
                UnityEngine.Object.Destroy(v.Debris.gameObject);
            if (v.Sparks)
                UnityEngine.Object.Destroy(v.Sparks.gameObject);
            if (v.Beam)
                UnityEngine.Object.Destroy(v.Beam);
            if (v.GhostMat)
                UnityEngine.Object.Destroy(v.GhostMat);
            if (v.BeamMat)
                UnityEngine.Object.Destroy(v.BeamMat);
            if (v.StripeMat)
                UnityEngine.Object.Destroy(v.StripeMat);
            GeneratorModel.Destroy(v.Model);
        }
        views.Clear();
        throughPairs.Clear();
        level = null;
    }

    // retour au menu : les vues disparaissent ; chez un invité, l'état reçu est oublié
    internal static void ClearAll()
    {
        Clear();
        // The host keeps its state for HostUpdate. Clients forget what they received, so nothing
        // from the previous game is shown.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            Pos.Clear();
            yaw.Clear();
            Broken = -1;
            Progress = 0f;
            LockLeft = 0f;
        }
    }

    internal static void LateUpdate(CreatureManager m)
    {
        // Set on every frame, before the early return, so leaving the game or a repair also turns
        // the shadow blackout off.
        ShadowLights.Blackout = m.Active && Blackout && !LocalDead(m);
        if (!m.Active || !Enabled || Pos.Count == 0)
        {
            if (views.Count > 0)
                Clear();
            return;
        }
        string id = CreatureManager.CurrentLevelId();
        // Rebuilds when the level changes, the count differs or the first position moved, for
        // example after DebugReplace or a new Sync.
        if (level != id || views.Count != Pos.Count || (views.Count > 0 && views[0].Pos != Pos[0]))
        {
            Clear();
            Build();
            level = id;
        }
        Camera cam = Camera.main;
        bool debugView = m.IsLocalCreature || DebugCreatureView;
        float now = Time.time;
        for (int i = 0; i < views.Count; i++)
        {
            View v = views[i];
            if (!v.Root)
                continue;
            bool broken = i == Broken;
            // Every working generator shows as locked while another is broken or while the
            // post-repair lockout runs.
            bool locked = !broken && (Broken >= 0 || LockNow > 0f);
            int cn = Mathf.Max(1, Mathf.RoundToInt(Cfg.GenCoups));
            // Damage is the fraction of required hits, for example 2 of 4 gives 0.5. It reads 0 on
            // a broken or locked generator.
            v.Damage = broken || locked ? 0f : Mathf.Clamp01((float)(i < Hits.Length ? Hits[i] : 0) / cn);
            // Random flicker each frame, with a chance of 12 % times damage; at full damage that
            // is 12 %.
            bool flick = v.Damage > 0f && UnityEngine.Random.value < v.Damage * 0.12f;
            float flash = v.FlashT >= 0f ? Mathf.Clamp01(1f - (now - v.FlashT) / 0.12f) : 0f;
            // A broken generator sparks with a 3.5 % chance per frame. A working one sparks only
            // from half damage up, with a chance of 1 % times damage.
            bool spark = broken ? UnityEngine.Random.value < 0.035f : v.Damage >= 0.5f && UnityEngine.Random.value < 0.01f * v.Damage;
            if (spark && v.Model != null)
            {
                if (!v.Sparks)
                    v.Sparks = MakeSparks();
                if (v.Sparks && v.Root)
                {
                    v.Sparks.transform.SetPositionAndRotation(
                        v.Root.transform.TransformPoint(GeneratorModel.SmokeLocal),
                        v.Rot * Quaternion.Euler(-35f, UnityEngine.Random.Range(-40f, 40f), 0f));
                    v.Sparks.Emit(UnityEngine.Random.Range(5, 14));
                }
            }
            if (v.Light)
            {
                if (broken) // en panne : éteint, sauf quelques étincelles fugaces
                    v.Light.intensity = spark ? 2.5f : 0f;
                else
                    v.Light.intensity = (flick ? 0.05f : (locked ? 0.4f : 1.1f) * (0.75f + 0.25f * Mathf.Sin(now * 3f + i))) + (spark ? 2f : 0f);
                v.Light.color = broken ? new Color(0.6f, 0.8f, 1f) : Orange;
                if (flash > 0f) // éclair bref au moment du coup
                {
                    v.Light.intensity += 5f * flash;
                    v.Light.color = Color.Lerp(v.Light.color, new Color(1f, 0.9f, 0.7f), flash);
                }
            }
            if (v.StripeMat)
                v.StripeMat.color = (broken || flick) ? new Color(0.12f, 0.1f, 0.1f) : Color.Lerp(Orange * 0.6f, Orange, 0.5f + 0.5f * Mathf.Sin(now * 3f + i));
            Vector3 jolt = Vector3.zero;
            Quaternion tilt = Quaternion.identity;
            if (v.JoltT >= 0f)
            {
                // recul de coup : mini-secousse amortie, un pas dans la direction du recul puis retour (~0,35 s)
                float prog = (now - v.JoltT) / 0.35f;
                if (prog >= 1f)
                    v.JoltT = -1f;
                else
                {
                    float f = (1f - prog) * (1f - prog);
                    float wob = Mathf.Sin(prog * 38f) * f;
                    Vector3 side = Vector3.Cross(Vector3.up, v.JoltDir);
                    // Rotated into the generator's local frame, because the fallback applies it as
                    // v.Rot * jolt and the model update receives it the same way.
                    jolt = Quaternion.Inverse(v.Rot) * (v.JoltDir * (0.07f * f) + side * (0.025f * wob));
                    tilt = Quaternion.Euler(wob * 4f, 0f, wob * 3f);
                }
            }
            if (v.Model != null) // modèle réel : état (0 normal, 1 verrouillé, 2 en panne), dégâts, secousse
            {
                GeneratorModel.Update(v.Model, broken ? 2 : (locked ? 1 : 0), v.Damage, flick, jolt, tilt, now, Time.deltaTime);
                // Expected marks: the full threshold on the broken generator, otherwise its
                // current hit count.
                int want = broken ? cn : (i < Hits.Length ? Hits[i] : 0);
                // les marques suivent le nombre de coups ; en cas d'écart prolongé, on les recale
                if (v.Model.Marks.Count != want)
                    v.Model.MarkLag += Time.deltaTime;
                else
                    v.Model.MarkLag = 0f;
                // Reconciles only after a mismatch lasting more than 1.5 s, so marks added by
                // MarkFx ahead of a sync are not wiped.
                if (v.Model.MarkLag > 1.5f)
                {
                    v.Model.MarkLag = 0f;
                    if (v.Model.Marks.Count > want) // trop de marques : on repart de zéro
                        GeneratorModel.ClearMarks(v.Model);
                    // Adds marks facing within 70 degrees of the front, up to 10, and stops as
                    // soon as AddMark adds nothing.
                    while (v.Model.Marks.Count < want && v.Model.Marks.Count < 10)
                    {
                        // si une marque ne peut pas être ajoutée, on s'arrête
                        int before = v.Model.Marks.Count;
                        GeneratorModel.AddMark(v.Model, v.Root.transform, v.Rot * Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * Vector3.forward);
                        if (v.Model.Marks.Count == before)
                            break;
                    }
                }
            }
            else
                v.Root.transform.SetPositionAndRotation(v.Pos + v.Rot * jolt, v.Rot * tilt);
            if (v.Ghost && v.GhostMat)
            {
                float alpha = 0f;
                Color color = Orange;
                float dist = cam ? Vector3.Distance(cam.transform.position, v.Pos) : 10f;
                // 0 at 4 m, rising to 1 at 29 m, so ghosts get stronger with distance. Example:
                // 16.5 m gives 0.5.
                float near = Mathf.Clamp01((dist - 4f) / 25f);
                float breathe = 0.85f + 0.15f * Mathf.Sin(now * 2.2f + i);
                if (debugView)
                {
                    if (broken && VeilleurAlert)
                    {
                        color = Orange; // un Veilleur répare : la créature le voit en orange
                        alpha = Mathf.Lerp(0.2f, 0.45f, near) * (0.75f + 0.25f * Mathf.Sin(now * 2.2f));
                    }
                    else if (broken)
                    {
                        color = Green;
                        alpha = Mathf.Lerp(0.08f, 0.22f, near);
                    }
                    else if (locked)
                    {
                        color = Grey;
                        alpha = Mathf.Lerp(0.03f, 0.08f, near);
                    }
                    else
                    {
                        color = Orange;
                        alpha = Mathf.Lerp(0.06f, 0.2f, near) * breathe;
                    }
                    // GenVisibilite scales only the creature view. Explorers see a ghost only on
                    // the broken generator.
                    alpha *= (float)Cfg.GenVisibilite;
                }
                else if (broken) // pour les explorateurs : la caisse en panne reste repérable
                {
                    color = Green;
                    alpha = Mathf.Lerp(0.35f, 0.75f, near) * (0.8f + 0.2f * Mathf.Sin(now * 4f));
                }
                // The ghost stays inactive below a tiny alpha or without a camera, so hidden
                // ghosts cost no draw.
                bool on = alpha > 0.005f && cam;
                if (v.Ghost.activeSelf != on)
                    v.Ghost.SetActive(on);
                if (on)
                {
                    v.GhostMat.SetColor("_Color", new Color(color.r, color.g, color.b, alpha));
                    Project(cam, v.Ghost.transform, v.GhostCenter, v.GhostScale, v.GhostExtent);
                }
                // balise colonne : générateur en panne uniquement
                if (v.Beam && v.BeamMat)
                {
                    // The column shows only on the broken generator: orange for the creature
                    // during a Veilleur alert, dimmer for the creature otherwise, brightest for
                    // explorers.
                    bool beam = broken && cam;
                    if (v.Beam.activeSelf != beam)
                        v.Beam.SetActive(beam);
                    if (beam)
                    {
                        bool veil = debugView && VeilleurAlert;
                        float ba = (veil ? 0.22f : debugView ? 0.12f : 0.3f) * (0.8f + 0.2f * Mathf.Sin(now * 2.5f));
                        Color bc = veil ? Orange : Green;
                        v.BeamMat.SetColor("_Color", new Color(bc.r, bc.g, bc.b, ba));
                        Project(cam, v.Beam.transform, v.Pos + Vector3.up * (BeamHeight * 0.5f), v.BeamScale, BeamHeight * 0.5f);
                    }
                }
            }
        }
        // Darkens for explorers, and for the creature only when it controls a doll; a player
        // counted as dead is spared.
        if (Blackout && (!m.IsLocalCreature || Telsarix.LocalDoll() != null) && !LocalDead(m)) // explorateur ou poupard
            if (EnvironmentDirector.Instance)
            {
                EnvironmentDirector ed = EnvironmentDirector.Instance;
                // presque noir, jamais le noir absolu
                float dark = Mathf.Clamp01((float)Cfg.GenNoirceur);
                ed.OverrideAmbientColor(Color.Lerp(new Color(0.08f, 0.08f, 0.1f), new Color(0.004f, 0.004f, 0.006f), dark), 0.3f);
                ed.OverrideFogColor(new Color(0, 0, 0), 0.3f);
            }
    }

    // effets reçus : 18 = coup, 19 = générateur en panne, 20 = générateur réparé
    internal static void OnFx(CreatureManager m, byte kind, Vector3 pos, object[] a)
    {
        switch (kind)
        {
            case 18:
            {
                // Fields are read by type with defaults, so a shorter or differently typed payload
                // degrades to no count and index -1.
                int how = a.Length > 3 && a[3] is int p ? p : 0; // 0 = coup qui compte, 1 = verrouillé, 2 = hors service, 3 = tout juste réparé
                int i = a.Length > 2 && a[2] is int j ? j : -1;
                HitFx(i, pos, false);
                if (how == 0)
                {
                    if (i >= 0 && a.Length > 4 && a[4] is int cp && i < Pos.Count)
                    {
                        // If the sync has not arrived yet, Hits is resized to match Pos. Existing
                        // counts are kept and new slots start at 0.
                        if (Hits.Length != Pos.Count) // compteur pas encore reçu de l'hôte
                        {
                            int[] synced = new int[Pos.Count];
                            Array.Copy(Hits, synced, Mathf.Min(Hits.Length, synced.Length));
                            Hits = synced;
                        }
                        // Takes the larger count, so a late or repeated effect never lowers a
                        // value that was already synced.
                        Hits[i] = Mathf.Max(Hits[i], cp);
                    }
                    MarkFx(i, pos);
                }
                if (!m.IsLocalCreature && PlayerAvatar.instance) // bruit sourd, portée 30 m
                {
                    // Explorers hear the thud fading linearly over 30 m. Example: 15 m gives 0.9 ×
                    // 0.5 = 0.45 volume.
                    float dist = Vector3.Distance(PlayerAvatar.instance.transform.position, pos);
                    if (dist < 30f)
                        Sfx.Play(Sfx.Thud, 0.9f * (1f - dist / 30f));
                }
                if (m.IsLocalCreature)
                {
                    if (how == 1)
                        Hud.Message("Verrouille : un generateur est deja casse", 2f);
                    else if (how == 2)
                        Hud.Message("Ce generateur est deja hors service", 2f);
                    else if (how == 3)
                        Hud.Message($"Tout juste repare : encore {Mathf.CeilToInt(LockNow)} s", 2f);
                    Sfx.Play(Sfx.Thud, 0.8f);
                }
                else if (PlayerAvatar.instance && Vector3.Distance(PlayerAvatar.instance.transform.position, pos) < 30f)
                    Hud.Message("Des coups sourds... la creature s'acharne sur un generateur !", 2.5f);
                break;
            }
            case 19:
            {
                int i = a.Length > 2 && a[2] is int q ? q : -1;
                HitFx(i, pos, true);
                MarkFx(i, pos);
                if (m.IsLocalCreature)
                    Sfx.Play(Sfx.Thud, 1f);
                if (m.IsLocalCreature)
                    Hud.Message("Generateur detruit : NOIR TOTAL chez les explorateurs. Les autres sont verrouilles.", 5f);
                else
                {
                    Hud.Message("Un generateur a saute : NOIR TOTAL ! Reparez-le (il brille en vert)", 6f);
                    if (AudioScare.instance && PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
                        AudioScare.instance.PlayImpact();
                }
                // The lamp flicker sound is optional. Any failure here is swallowed so the break
                // is still shown.
                try
                {
                    LightManager lm = LightManager.instance;
                    if (lm != null && lm.lampFlickerSound != null)
                        lm.lampFlickerSound.Play(pos, 1f, 1f, 1f, 1f);
                }
                catch
                {
                    // audio de lumière indisponible : la panne n'en dépend pas
                }
                break;
            }
            case 20:
                // Zeroes every counter and clears the marks on every model, matching the host's
                // reset on repair.
                for (int z = 0; z < Hits.Length; z++) // le compteur repart à zéro avec la caisse réparée
                    Hits[z] = 0;
                foreach (View v in views) // les marques repartent aussi
                {
                    if (v.Model != null)
                    {
                        GeneratorModel.ClearMarks(v.Model);
                        v.Model.MarkLag = 0f;
                    }
                }
                Hud.Message(m.IsLocalCreature ? "Ils ont repare le generateur : la lumiere revient." : "Generateur repare : la lumiere revient !", 4f);
                break;
        }
    }

    /// <summary>
    /// Loaded once by HitFx and reused by every view.
    /// </summary>
    static GameObject? debrisPrefab;
    static bool debrisSearched, debrisFailed;
    static Material? sparkMat; // un seul matériau d'étincelles pour tous les générateurs
    /// <summary>
    /// Looked up once and shared by Build, GhostPart and MakeSparks through shaderSearched. It
    /// stays null if the shader is missing.
    /// </summary>
    static Shader? ghostShader;
    static bool shaderSearched;
    static readonly Color Orange = new(1f, 0.55f, 0.12f);
    static readonly Color Green = new(0.3f, 1f, 0.45f);
    static readonly Color Grey = new(0.6f, 0.62f, 0.66f);

    // étincelles : jaillissent en cône et rebondissent sur le sol
    static ParticleSystem MakeSparks()
    {
        // Returns null when the shader is missing; every caller checks the result before use.
        if (!shaderSearched)
        {
            shaderSearched = true;
            ghostShader = Shader.Find("Hidden/Internal-Colored");
        }
        if (!ghostShader)
            return null;
        if (!sparkMat)
        {
            // additif : les étincelles se voient dans le noir
            sparkMat = new Material(ghostShader) { hideFlags = HideFlags.HideAndDontSave };
            sparkMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            sparkMat.SetInt("_DstBlend", (int)BlendMode.One);
            sparkMat.SetInt("_Cull", (int)CullMode.Off);
            sparkMat.SetInt("_ZWrite", 0);
            sparkMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            sparkMat.SetColor("_Color", Color.white);
            sparkMat.renderQueue = 3100;
        }
        GameObject go = new("CreatureGenerateurEtincelles");
        // The object is created inactive so the new ParticleSystem cannot start before playOnAwake
        // and emission are switched off below.
        go.SetActive(false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3.0f, 8.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.03f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.45f), new Color(1f, 0.45f, 0.08f));
        main.gravityModifier = 1.6f; // redescendent vite
        main.maxParticles = 300;
        var emission = ps.emission;
        // With emission off, particles appear only through Emit calls in HitFx and LateUpdate.
        emission.enabled = false; // uniquement des explosions à la demande
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 38f;
        shape.radius = 0.06f;
        var col = ps.colorOverLifetime;
        col.enabled = true; // éclair blanc puis braise orange
        Gradient fade = new();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.4f, 0.05f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = fade;
        var coll = ps.collision;
        coll.enabled = true; // rebond sur le monde
        coll.type = ParticleSystemCollisionType.World;
        coll.mode = ParticleSystemCollisionMode.Collision3D;
        coll.bounce = 0.35f;
        coll.dampen = 0.4f;
        coll.lifetimeLoss = 0.25f;
        coll.collidesWith = LayerMask.GetMask("Default");
        coll.quality = ParticleSystemCollisionQuality.Low;
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Stretch;
        rend.velocityScale = 0.035f;
        rend.lengthScale = 1.5f;
        rend.sharedMaterial = sparkMat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        go.SetActive(true);
        return ps;
    }

    // invite de coup : visible SEULEMENT pour la créature, près d'un générateur.
    // Retourne l'index du générateur visé (-1 si aucun).
    internal static int CreaturePrompt(CreatureManager m, out int done, out int need, out int state)
    {
        // The outputs are filled before any early return, so callers always get a defined need and
        // state even when -1 is returned.
        done = 0;
        need = Mathf.Max(1, Mathf.RoundToInt(Cfg.GenCoups));
        state = 0; // 0 normal, 1 en panne, 2 verrouillé (fenêtre de grâce)
        if (!Enabled || Pos.Count == 0 || m == null || !m.IsLocalCreature || !m.MonsterPresent)
            return -1;
        Vector3 origin = m.Monster.transform.position;
        float reach = Cfg.PorteeAttaque + 0.9f;
        int best = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < Pos.Count; i++)
        {
            // The broken generator is never prompted. Among the others, the nearest reachable one
            // with a clear line wins.
            if (i == Broken)
                continue;
            float d = Flat(origin, Pos[i]);
            // Reach is the attack range plus 0.9 m horizontally, with a vertical gap under 2.2 m.
            if (d > reach || Mathf.Abs(origin.y - Pos[i].y) >= 2.2f || d >= bestD)
                continue;
            // pas de ligne dégagée -> pas d'invite
            Vector3 fromG = origin + Vector3.up * 1.4f;
            Vector3 toG = Pos[i] + Vector3.up * 0.42f;
            if (!ClearTo(fromG, toG) && !ClearTo(fromG, toG + Vector3.up * 0.3f))
                continue;
            bestD = d;
            best = i;
        }
        if (best < 0)
            return -1;
        // state 1 means another generator is broken, so a blow here would be locked; 2 means the
        // post-repair lockout is running.
        if (Broken >= 0)
            state = 1;
        else if (LockNow > 0f)
            state = 2;
        done = best < Hits.Length ? Hits[best] : 0;
        return best;
    }

    // Rapproche un objet trop lointain en deçà du plan lointain de la caméra, en réduisant son
    // échelle d'autant pour garder la même taille apparente.
    static void Project(Camera cam, Transform tr, Vector3 center, Vector3 baseScale, float extent)
    {
        Vector3 eye = cam.transform.position;
        float dist = Vector3.Distance(eye, center);
        // The limit is 80 % of the far clip plane and never below 2 m.
        float far = Mathf.Max(2f, cam.farClipPlane * 0.8f);
        if (dist + extent > far && dist > 0.01f)
        {
            // Example: far 80, distance 100, extent 4 gives ratio 0.76; the object is drawn 76 m
            // away at 0.76 scale, so it keeps the same apparent size. The ratio is kept between
            // 0.02 and 1.
            float ratio = Mathf.Max(0.02f, (far - Mathf.Min(extent, far * 0.5f)) / dist);
            ratio = Mathf.Min(1f, ratio);
            tr.position = eye + (center - eye) * ratio;
            tr.localScale = baseScale * ratio;
        }
        else
        {
            tr.position = center;
            tr.localScale = baseScale;
        }
    }

    static void Build()
    {
        if (!shaderSearched)
        {
            shaderSearched = true;
            ghostShader = Shader.Find("Hidden/Internal-Colored");
        }
        // caisses : le modèle réel du jeu. Sans lui : blocs gris 0,75×1,1×0,5 + bandeau orange.
        bool model = GeneratorModel.Ready;
        for (int i = 0; i < Pos.Count; i++)
        {
            View v = new()
            {
                Pos = Pos[i],
                Rot = Quaternion.Euler(0f, i < yaw.Count ? yaw[i] : 0f, 0f),
            };
            v.Root = new GameObject("CreatureGenerateur" + i);
            v.Root.transform.SetPositionAndRotation(Pos[i], v.Rot);
            if (model)
            {
                try
                {
                    // The box collider sits on the root, so ClearTo and Penetration treat it as
                    // part of the generator through its name.
                    BoxCollider bc = v.Root.AddComponent<BoxCollider>();
                    bc.center = GeneratorModel.BoxCenter;
                    bc.size = GeneratorModel.BoxSize;
                    v.Model = GeneratorModel.Create(v.Root.transform);
                    GameObject vy = new("Voyant");
                    vy.transform.SetParent(v.Model.Body.transform, false);
                    vy.transform.localPosition = GeneratorModel.LensLocal + new Vector3(0f, 0.05f, 0.25f);
                    v.Light = vy.AddComponent<Light>();
                    v.Light.type = LightType.Point;
                    v.Light.range = 3.5f;
                    v.Light.color = Orange;
                    v.Light.shadows = LightShadows.None;
                    // fantôme de visualisation : le mesh réel de la boîte
                    if (ghostShader && GeneratorModel.GhostMesh)
                    {
                        v.GhostCenter = Pos[i];
                        v.GhostScale = Vector3.one * 1.05f;
                        v.GhostExtent = 0.6f;
                        v.Ghost = GhostPart(PrimitiveType.Cube, "CreatureGenerateurFantome", v.GhostCenter, v.Rot, v.GhostScale, out v.GhostMat);
                        // A cube primitive is created for its renderer, then its mesh is swapped
                        // for the model's ghost mesh.
                        v.Ghost.GetComponent<MeshFilter>().sharedMesh = GeneratorModel.GhostMesh;
                        v.BeamScale = new Vector3(0.35f, BeamHeight * 0.5f, 0.35f);
                        v.Beam = GhostPart(PrimitiveType.Cylinder, "CreatureGenerateurColonne", Pos[i] + Vector3.up * (BeamHeight * 0.5f), Quaternion.identity, v.BeamScale, out v.BeamMat);
                    }
                    views.Add(v);
                    continue;
                }
                catch (Exception e)
                {
                    // le modèle du jeu a échoué : on retombe sur les blocs
                    Plugin.Log.LogWarning($"Creature : generateur texture impossible, blocs simples ({e.Message})");
                    // Partial objects are destroyed and a fresh View is built, so the fallback
                    // starts from an empty root.
                    if (v.Model != null)
                        GeneratorModel.Destroy(v.Model);
                    v.Model = null;
                    UnityEngine.Object.Destroy(v.Root);
                    if (v.Ghost)
                        UnityEngine.Object.Destroy(v.Ghost);
                    if (v.Beam)
                        UnityEngine.Object.Destroy(v.Beam);
                    v = new View { Pos = Pos[i], Rot = Quaternion.Euler(0f, i < yaw.Count ? yaw[i] : 0f, 0f) };
                    v.Root = new GameObject("CreatureGenerateur" + i);
                    v.Root.transform.SetPositionAndRotation(Pos[i], v.Rot);
                }
            }
            // repli : blocs simples
            Part(v.Root, PrimitiveType.Cube, new Vector3(0f, 0.55f, 0f), new Vector3(0.75f, 1.1f, 0.5f), new Color(0.16f, 0.17f, 0.19f), true);
            Part(v.Root, PrimitiveType.Cube, new Vector3(0f, 0.04f, 0f), new Vector3(0.9f, 0.08f, 0.62f), new Color(0.1f, 0.1f, 0.11f), false);
            // bandeau orange sur la face avant
            GameObject stripe = Part(v.Root, PrimitiveType.Cube, new Vector3(0f, 0.8f, 0.255f), new Vector3(0.55f, 0.08f, 0.02f), Orange, false);
            Part(v.Root, PrimitiveType.Cylinder, new Vector3(0.22f, 1.17f, 0f), new Vector3(0.08f, 0.06f, 0.08f), new Color(0.3f, 0.3f, 0.3f), false);
            v.Stripe = stripe.GetComponent<Renderer>();
            // Reading .material gives this stripe its own instance, so LateUpdate can recolour
            // each generator separately; Clear destroys it.
            v.StripeMat = v.Stripe ? v.Stripe.material : null;
            GameObject go = new("Voyant");
            go.transform.SetParent(v.Root.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.85f, 0.6f);
            v.Light = go.AddComponent<Light>();
            v.Light.type = LightType.Point;
            v.Light.range = 3.5f;
            v.Light.color = Orange;
            v.Light.shadows = LightShadows.None;
            // Without the shader there is no ghost or column, and LateUpdate skips both.
            if (ghostShader) // fantôme visible de loin + colonne repérable
            {
                v.GhostCenter = Pos[i] + v.Rot * new Vector3(0f, 0.6f, 0f);
                v.GhostScale = new Vector3(0.85f, 1.25f, 0.6f);
                v.Ghost = GhostPart(PrimitiveType.Cube, "CreatureGenerateurFantome", v.GhostCenter, v.Rot, v.GhostScale, out v.GhostMat);
                v.BeamScale = new Vector3(0.35f, BeamHeight * 0.5f, 0.35f);
                v.Beam = GhostPart(PrimitiveType.Cylinder, "CreatureGenerateurColonne", Pos[i] + Vector3.up * (BeamHeight * 0.5f), Quaternion.identity, v.BeamScale, out v.BeamMat);
            }
            views.Add(v);
        }
    }

    static GameObject GhostPart(PrimitiveType type, string name, Vector3 pos, Quaternion rot, Vector3 scale, out Material mat)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        // A ghost must block nothing. It is placed at world level, not under the root, and Project
        // moves it.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>()); // un fantôme ne doit rien bloquer
        go.name = name;
        go.layer = LayerMask.NameToLayer("Default");
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = scale;
        mat = new Material(ghostShader) { hideFlags = HideFlags.HideAndDontSave };
        mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)BlendMode.One); // additif
        mat.SetInt("_Cull", (int)CullMode.Back);
        mat.SetInt("_ZWrite", 0);
        // ZTest Always with render queue 4000 draws the ghost over walls, so it stays visible
        // through geometry.
        mat.SetInt("_ZTest", (int)CompareFunction.Always); // toujours visible
        mat.renderQueue = 4000;
        Renderer rend = go.GetComponent<Renderer>();
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // Created inactive; LateUpdate activates it only while its alpha is visible.
        go.SetActive(false);
        return go;
    }

    static GameObject Part(GameObject root, PrimitiveType type, Vector3 pos, Vector3 scale, Color color, bool solid)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        // Non-solid parts lose their colliders, so only the solid body blocks rays and movement.
        if (!solid)
        {
            Collider c = go.GetComponent<Collider>();
            if (c)
                UnityEngine.Object.Destroy(c);
        }
        Renderer r = go.GetComponent<Renderer>();
        // Reading .material creates a per-object copy of the material so the colour applies to
        // this part alone.
        if (r)
            r.material.color = color;
        return go;
    }

    /// <summary>
    /// Scene objects and animation state of one generator, for local display only and never sent
    /// over the network.
    /// </summary>
    sealed class View
    {
        public GameObject Root;
        public GameObject Ghost;
        public GameObject Beam;
        public Light Light;
        public Renderer Stripe;
        public Material GhostMat;
        public Material StripeMat;
        public Material BeamMat;
        public Vector3 Pos;
        public Vector3 GhostCenter;
        public Vector3 GhostScale;
        public Vector3 BeamScale;
        public Quaternion Rot;
        public PhysObjectParticles Debris;
        public ParticleSystem Sparks;
        public float Damage;
        public float GhostExtent;
        public Vector3 JoltDir;
        public GenModel Model;
        public Collider[] Solid;
        /// <summary>
        /// JoltT and FlashT hold -1 when no recoil or flash is running; HitFx stamps them with
        /// Time.time.
        /// </summary>
        public float JoltT = -1f;
        public float FlashT = -1f;
    }
}
