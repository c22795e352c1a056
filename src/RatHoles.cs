/*
 * Finds rat holes in the level's walls on the host and shares their positions and blocked timers
 * with the other clients. Each client then draws holes, rubble, dust and sounds, and runs the
 * local player's enter, map and exit sequence. A small player near an open hole sends an enter
 * request. HostRequest checks it, blocks the hole and answers. OnAnswer updates who is hidden and,
 * for the local player, LocalAnswer starts the phases that LocalUpdate animates. The hole index is
 * the shared key across List, blockUntil, left, views and MapPos. Blocked state is always read
 * through left and leftAt, never through the host's absolute deadlines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace NorteRix;

/// <summary>
/// Les trous de rat : des cavites creusees dans les murs du niveau. Les joueurs rapetisses s'y faufilent sans etre vus
/// et ressortent par un autre trou ; le monstre part enqueter devant le trou d'entree.
/// Un trou se bouche un moment une fois utilise.
/// Le passage se gere cote hote, qui envoie la liste des trous aux autres joueurs.
/// </summary>
internal static class RatHoles
{
    /// <summary>
    /// One hole: Pos is the wall hit point dropped to floor height, Normal is a horizontal unit
    /// vector (its y is zeroed in TryWall and in OnSync).
    /// </summary>
    internal sealed class Hole
    {
        public Vector3 Pos;
        public Vector3 Normal; // sortant du mur, a plat
    }

    /// <summary>
    /// Rendering state for one hole, kept at the same index as List; LateUpdate compares Blocked
    /// with BlockLeft to start the rubble animations.
    /// </summary>
    private sealed class View
    {
        public GameObject Hole;   // modele du trou
        public GameObject Rubble; // bloc de gravats qui bouche le trou
        public bool Blocked;      // etat affiche (pour detecter les changements et jouer l'animation)
        /// <summary>
        /// No idle dust mote is emitted for this hole before this time.
        /// </summary>
        public float NextMote;
        public bool Shown;        // gravats actuellement affiches (animation en cours ou bloque)
        public float ChangedAt = -99f;
    }

    /// <summary>
    /// Filled by Place on the host and by OnSync on the other clients; every per-hole array and
    /// view list is indexed like this list.
    /// </summary>
    internal static readonly List<Hole> List = new();
    /// <summary>
    /// Relative durations taken from the last Sync or OnSync; BlockLeft subtracts the time elapsed
    /// since leftAt from them.
    /// </summary>
    private static float[] left = new float[0]; // secondes restantes avant qu'un trou sorte du bouchon
    private static float leftAt;                // instant auquel ont ete lues les secondes restantes
    /// <summary>
    /// Host only: absolute Time.time deadlines, where 0 or any past time means open; code that
    /// indexes it first resizes it to List.Count.
    /// </summary>
    private static float[] blockUntil = new float[0]; // instant auquel un trou sort du bouchon (hote)
    /// <summary>
    /// Level id recorded with the last list sent or received.
    /// </summary>
    private static string level;
    /// <summary>
    /// Set once per HostReset so that Place runs a single time after level generation.
    /// </summary>
    private static bool placed;

    // Passage en cours, cote hote : acteur -> trou
    private static readonly Dictionary<int, int> inside = new();
    /// <summary>
    /// Time each actor entered, used by HostUpdate to force out actors that stay too long.
    /// </summary>
    private static readonly Dictionary<int, float> insideSince = new();
    /// <summary>
    /// Countdown in seconds to the next periodic Sync.
    /// </summary>
    private static float resync;

    // Rendu
    private static readonly List<View> views = new();
    /// <summary>
    /// Actors this client believes are inside a hole, built from accepted answers in OnAnswer; it
    /// drives avatar hiding and IsInside.
    /// </summary>
    private static readonly HashSet<int> tunnelers = new();
    /// <summary>
    /// Only the renderers this code itself turned off, per actor, so ShowAvatar never enables a
    /// renderer that was already off.
    /// </summary>
    private static readonly Dictionary<int, List<Renderer>> hiddenAvatars = new();
    /// <summary>
    /// Level the current views were built for; a mismatch makes LateUpdate rebuild them.
    /// </summary>
    private static string viewLevel;
    internal static bool DebugTrack;
    /// <summary>
    /// Next index for DebugTeleport; DebugGoTo also sets it so cycling continues after the hole it
    /// chose.
    /// </summary>
    private static int debugNext;
    private static ParticleSystem dust;
    private static AudioClip scratch;
    private static AudioClip crumble;
    private static Material grimeMat;
    private static Mesh decalMesh;
    /// <summary>
    /// Set when no usable shader is found, so GrimeMat stops retrying and returns null.
    /// </summary>
    private static bool grimeFailed;

    // --- Transition locale ---
    internal enum Phase
    {
        /// <summary>
        /// None: not in a hole; LocalUpdate looks for a nearby hole and may send an enter request.
        /// </summary>
        None,
        Entering,   // plonge dans le trou
        Map,        // en route : on choisit la ressortie
        Exiting,    // ressort
    }

    /// <summary>
    /// Moves None to Entering (LocalAnswer accepts an entry), Entering to Map (0.8 s in
    /// LocalUpdate), Map to Exiting (LocalAnswer accepts an exit), then Exiting to None (0.75 s);
    /// AbortLocal returns to None from any phase.
    /// </summary>
    internal static Phase LocalPhase = Phase.None;
    /// <summary>
    /// Seconds since the current phase began, reset at each phase change.
    /// </summary>
    internal static float PhaseT;
    /// <summary>
    /// When this time passes in the Map phase, LocalUpdate picks a random exit.
    /// </summary>
    internal static float MapUntil;
    internal static int EntryHole = -1;
    internal static int ExitHole = -1;
    /// <summary>
    /// Set when a request is sent and cleared by LocalAnswer or AbortLocal; LocalUpdate stops
    /// honouring it after 2 s in the None phase.
    /// </summary>
    internal static bool WaitingAnswer;
    /// <summary>
    /// Starts in the past so the 1 s gap between requests does not delay the first one.
    /// </summary>
    private static float requestAt = -9f;
    /// <summary>
    /// Keeps Small.ForceTiny on for 2 s after the exit animation ends.
    /// </summary>
    private static float tinyUntil;
    /// <summary>
    /// Position the player is held at during Entering and Map; LocalAnswer sets it to the exit spot
    /// when an exit is accepted.
    /// </summary>
    private static Vector3 pinPos;
    /// <summary>
    /// Camera position at the moment of entry, the start point of the dive animation.
    /// </summary>
    private static Vector3 camFrom;

    /// <summary>
    /// Nearest hole at about the player's height, recomputed every frame in the None phase; -1 and
    /// 99 mean none found.
    /// </summary>
    internal static int NearHole = -1;
    internal static float NearDist = 99f;
    /// <summary>
    /// Hole index under the map pointer, -1 when none is within reach.
    /// </summary>
    internal static int Hover = -1;
    /// <summary>
    /// Sideways tolerance: the player must stand within 0.17 m of the hole's centre line along the
    /// wall.
    /// </summary>
    private const float HoleHalfWidth = 0.17f;
    /// <summary>
    /// Screen position of each hole on the map, by hole index; UpdatePointer measures pointer
    /// distances against these.
    /// </summary>
    internal static Vector2[] MapPos = new Vector2[0];
    /// <summary>
    /// Screen coordinates with y growing downward, since the mouse's vertical delta is negated.
    /// </summary>
    internal static Vector2 Pointer;
    /// <summary>
    /// Cleared on entering the Map phase so that UpdatePointer recentres the pointer.
    /// </summary>
    private static bool pointerInit;

    /// <summary>
    /// Needs both the holes setting and the shrinking feature; when false, the host drops its holes
    /// and LocalUpdate aborts any passage.
    /// </summary>
    internal static bool Enabled =>
        Cfg.TrousActifs != null && Cfg.TrousActifs.B && Small.Enabled;

    // Duree restante du bouchon d'un trou depuis qu'il a ete utilise (0 : il est utilisable)
    internal static float BlockLeft(int i)
    {
        // Out-of-range indexes count as unblocked. Example: left[i]=10 read at leftAt=100 gives 6
        // at time 104 and 0 (clamped) from time 110 on.
        if (i < 0 || i >= left.Length) return 0f;
        return Mathf.Max(0f, left[i] - (Time.time - leftAt));
    }

    // Trou existant et debouche
    internal static bool Open(int i) =>
        i >= 0 && i < List.Count && BlockLeft(i) <= 0f;

    /// <summary>
    /// Client-side view from accepted answers, not the host's inside table.
    /// </summary>
    internal static bool IsInside(int actor) => tunnelers.Contains(actor);

    // =============================================================== partie hote / commune

    internal static void HostReset()
    {
        // Clearing placed makes the next HostUpdate place holes again once the level is generated.
        placed = false;
        List.Clear();
        blockUntil = new float[0];
        left = new float[0];
        inside.Clear();
        insideSince.Clear();
    }

    /// <summary>
    /// Host tick: removes holes when disabled, places them once per generated level, resends the
    /// list every 3 s and releases stuck actors.
    /// </summary>
    internal static void HostUpdate(CreatureManager m, float dt)
    {
        if (!Enabled)
        {
            // Syncing the emptied list makes clients clear theirs too; because List is then empty,
            // this runs only once.
            if (List.Count > 0) { HostReset(); Sync(); }
            return;
        }
        // Placement waits for the generator to finish; placed keeps it to once per reset.
        if (!placed && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
        {
            placed = true;
            Place();
            Sync();
        }
        if (List.Count == 0) return;

        // Les invites qui arrivent apres voient les trous
        resync -= dt;
        // Periodic resend so guests who join later receive the holes and current timers.
        if (resync <= 0f) { resync = 3f; Sync(); }

        // Filet de securite : un acteur parti ou reste trop longtemps dans la carte est libere de force
        foreach (var kv in new List<KeyValuePair<int, int>>(inside))
        {
            // Only positive actor ids are checked for presence, and only in multiplayer; any actor
            // is released after TrousChoix plus 25 s. The broadcast is an accepted exit through
            // the entry hole, so clients unhide the actor. The entry hole keeps its deadline.
            if (((kv.Key > 0 && Net.Multi && !Net.ActorPresent(kv.Key)) ||
                (Time.time - insideSince[kv.Key]) > Cfg.TrousChoix + 25f))
            {
                inside.Remove(kv.Key);
                insideSince.Remove(kv.Key);
                Net.Send(197, new[] { kv.Key, 1, 1, kv.Value }, -1, true);
            }
        }
    }

    /// <summary>
    /// a holds {kind, hole}, with kind 0 for enter and anything else for exit; every handled
    /// request gets an Answer sent to all.
    /// </summary>
    internal static void HostRequest(CreatureManager m, int actor, int[] a)
    {
        if (a == null || a.Length < 2 || !Enabled) return;
        int kind = a[0], hole = a[1];
        // An unknown hole index is refused with the kind that was asked.
        if (hole < 0 || hole >= List.Count) { Answer(actor, kind, false, hole); return; }
        if (blockUntil.Length != List.Count) blockUntil = new float[List.Count];

        if (kind == 0) // entrer
        {
            // Entrer bouche ce trou un moment...
            // mais seulement s'il restera au moins un trou debouche
            bool aUneSortie = false;
            for (int i = 0; i < List.Count; i++)
                if (i != hole && Time.time >= blockUntil[i]) { aUneSortie = true; break; }
            // Refused if the actor is already inside, the hole is still blocked, no other exit is
            // open, or the actor is the creature.
            bool ok = !inside.ContainsKey(actor) && Time.time >= blockUntil[hole]
                      && aUneSortie
                      && actor != m.CreatureActor; // jamais le monstre
            if (ok)
            {
                inside[actor] = hole;
                insideSince[actor] = Time.time;
                // The entry hole becomes blocked for TrousBouchage seconds from now.
                blockUntil[hole] = Time.time + Cfg.TrousBouchage;
                // Le monstre vient voir devant le trou
                EnemyDirector.instance?.SetInvestigate(List[hole].Pos + List[hole].Normal * 0.3f, 12f, false);
                // Sync runs before Answer so clients see the hole blocked by the time they handle
                // the acceptance.
                Sync();
            }
            Answer(actor, 0, ok, hole);
        }
        else // sortir
        {
            // An exit from an actor with no recorded entry is refused.
            if (!inside.TryGetValue(actor, out var entry)) { Answer(actor, 1, false, hole); return; }
            // The entry hole is always accepted as an exit even though entering blocked it; any
            // other hole must have passed its deadline.
            bool ok = hole == entry || Time.time >= blockUntil[hole];
            if (ok)
            {
                inside.Remove(actor);
                insideSince.Remove(actor);
                // Only a different exit hole gets a new block; the entry hole keeps the deadline
                // it got at entry.
                if (hole != entry) blockUntil[hole] = Time.time + Cfg.TrousBouchage;
                Sync();
            }
            Answer(actor, 1, ok, hole);
        }
    }

    /// <summary>
    /// Layout {actor, kind, ok as 1 or 0, hole}, which OnAnswer reads back in the same order.
    /// </summary>
    private static void Answer(int actor, int kind, bool ok, int hole)
    {
        Net.Send(197, new[] { actor, kind, ok ? 1 : 0, hole }, -1, true);
    }

    /// <summary>
    /// Packs 5 floats per hole: Pos x, y, z and Normal x, z, with the normal's y left out because
    /// it is horizontal. Example: 3 holes give 15 floats and 3 remaining times. It also resets the
    /// host's own left and leftAt, so BlockLeft works the same on the host.
    /// </summary>
    private static void Sync()
    {
        var pos = new float[List.Count * 5];
        // Deadline -> "restant" : on envoie une duree relative que les invites rebranchent sur LEUR horloge
        // (Time.time n'est pas le meme d'une machine a l'autre)
        var arr = new float[List.Count];
        // Deadlines may not have been sized yet, for example after HostReset.
        if (blockUntil.Length != List.Count) blockUntil = new float[List.Count];
        for (int i = 0; i < List.Count; i++)
        {
            var h = List[i];
            pos[i * 5] = h.Pos.x; pos[i * 5 + 1] = h.Pos.y; pos[i * 5 + 2] = h.Pos.z;
            pos[i * 5 + 3] = h.Normal.x; pos[i * 5 + 4] = h.Normal.z;
            arr[i] = Mathf.Max(0f, blockUntil[i] - Time.time);
        }
        left = arr;
        leftAt = Time.time;
        // The level id travels with the list so OnSync can ignore a list for a different level.
        level = CreatureManager.CurrentLevelId();
        Net.Send(195, new object[] { level, pos, arr }, -1, true);
    }

    // On renvoie la liste aux autres joueurs sans la changer
    internal static void ForceSync()
    {
        // Before placement there is nothing valid to send.
        if (placed) Sync();
    }

    // Noms de ceux qui sont actuellement dans un trou
    internal static string InsideNames()
    {
        // Built from tunnelers; an actor whose avatar is missing is shown as "#" followed by its
        // id.
        var names = new List<string>();
        foreach (var actor in tunnelers)
        {
            var av = Net.AvatarOf(actor);
            names.Add(av ? av.playerName : ("#" + actor));
        }
        return string.Join(", ", names);
    }

    // --- outils de test (hote) ---
    internal static int DebugNearest()
    {
        // Linear scan for the hole closest to the main camera; -1 when there is no camera or no
        // hole.
        var cam = Camera.main;
        if (!cam || List.Count == 0) return -1;
        int best = 0;
        for (int i = 1; i < List.Count; i++)
            if (Vector3.Distance(cam.transform.position, List[i].Pos) < Vector3.Distance(cam.transform.position, List[best].Pos)) best = i;
        return best;
    }

    /// <summary>
    /// Puts the player 1.2 m out from the hole and 0.2 m up, and makes DebugTeleport continue with
    /// the next hole.
    /// </summary>
    internal static void DebugGoTo(int i)
    {
        var pc = PlayerController.instance;
        if (!pc || i < 0 || i >= List.Count) return;
        var h = List[i];
        var p = h.Pos + h.Normal * 1.2f + Vector3.up * 0.2f;
        pc.transform.position = p;
        // The rigidbody is moved and stopped too, so physics does not carry the player back.
        if (pc.rb) { pc.rb.position = p; pc.rb.linearVelocity = Vector3.zero; }
        debugNext = i + 1;
        Hud.Message($"[Test] devant le trou #{i + 1} : retourne-toi vers le mur, CTRL puis avance", 4f);
    }

    internal static void DebugBlock(int i, bool block)
    {
        // Host or single player only, because only there are the deadlines authoritative;
        // unblocking writes 0, which means open.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || i < 0 || i >= List.Count) return;
        if (blockUntil.Length != List.Count) blockUntil = new float[List.Count];
        blockUntil[i] = block ? Time.time + Cfg.TrousBouchage : 0f;
        Sync();
    }

    internal static void DebugBlockAll()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Each DebugBlock call runs its own Sync.
        for (int i = 0; i < List.Count; i++) DebugBlock(i, true);
    }

    internal static void DebugReplace()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Place also resets every deadline, so all replaced holes start open.
        Place();
        Sync();
        Hud.Message($"[Test] {List.Count} trou(s) replaces", 2f);
    }

    internal static void DebugTeleport()
    {
        var pc = PlayerController.instance;
        if (!pc || List.Count == 0) { Hud.Message("[Test] aucun trou de rat sur ce niveau", 2f); return; }
        // Example with 3 holes and debugNext 4: hole index 1 is used and the message shows 2/3.
        int i = (debugNext++) % List.Count;
        var h = List[i];
        var p = h.Pos + h.Normal * 1.2f + Vector3.up * 0.2f;
        pc.transform.position = p;
        if (pc.rb) { pc.rb.position = p; pc.rb.linearVelocity = Vector3.zero; }
        Hud.Message($"[Test] trou {(debugNext - 1) % List.Count + 1}/{List.Count} : retourne-toi vers le mur, CTRL puis avance", 4f);
    }

    internal static void DebugClearRubble()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Setting every deadline to 0 opens all holes; Sync then sends zero remaining time.
        for (int i = 0; i < blockUntil.Length; i++) blockUntil[i] = 0f;
        Sync();
    }

    /// <summary>
    /// a holds {level id, packed positions, remaining times} as written by Sync; a list for another
    /// level is ignored.
    /// </summary>
    internal static void OnSync(object[] a)
    {
        if ((string)a[0] != CreatureManager.CurrentLevelId()) return;
        var pos = (float[])a[1];
        List.Clear();
        // Reads only whole groups of 5 floats; a partial group at the end is skipped.
        for (int i = 0; i + 4 < pos.Length; i += 5)
            List.Add(new Hole
            {
                Pos = new Vector3(pos[i], pos[i + 1], pos[i + 2]),
                Normal = new Vector3(pos[i + 3], 0f, pos[i + 4]).normalized,
            });
        // Remaining times are rebased on this machine's clock at the moment of receipt.
        left = (float[])a[2];
        leftAt = Time.time;
        level = (string)a[0];
    }

    // =============================================================== placement

    private static void Place()
    {
        // Clearing first means that a failed search leaves no holes, and HostUpdate then does
        // nothing more.
        List.Clear();
        var gen = LevelGenerator.Instance;
        if (!gen || gen.LevelPathPoints == null) return;

        // On cherche pres des points du niveau et des objets a valeur, en dehors du camion et de l'extraction.
        var truck = new List<Vector3>();
        // Truck room positions, used below to keep holes 14 m away from them.
        foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (r && r.Truck) truck.Add(r.transform.position);

        // Wall rays only hit colliders on the Default layer.
        int mask = LayerMask.GetMask("Default");
        var found = new List<Hole>();
        var spots = new List<Vector3>();
        // Path points inside the truck, the start room or module connections are not used as
        // spots.
        foreach (var p in gen.LevelPathPoints)
            if (p && !p.Truck && !p.inStartRoom && !p.ModuleConnect) spots.Add(p.transform.position);
        // Les emplacements des objets a valeur, ramenes sur le NavMesh
        foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            if (v && NavMesh.SamplePosition(v.transform.position, out var vh, 1.5f, NavMesh.AllAreas))
                spots.Add(vh.position);
        foreach (var c in spots)
        {
            if (ExtractionZone.Inside(c, 4f)) continue;
            // A spot within 14 m of any truck room is skipped.
            bool gardeTable = false;
            foreach (var t in truck)
                if (Vector3.Distance(t, c) < 14f) { gardeTable = true; break; }
            if (gardeTable) continue;
            // 12 rays every 30 degrees with up to 8 degrees of jitter, so one spot can give up to
            // 12 candidates, often on the same wall.
            for (int k = 0; k < 12; k++)
            {
                Vector3 dir = Quaternion.Euler(0f, k * 30f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward;
                if (TryWall(c, dir, mask, out var hole))
                    found.Add(hole);
            }
        }

        // With no usable wall, List stays empty.
        if (found.Count == 0) { Plugin.Log.LogWarning("Creature : aucun mur pour les trous de rat."); return; }

        // Nombre selon la surface de la map
        if (MapBalance.Area <= 1f) MapBalance.Measure();
        int n = Mathf.RoundToInt(Cfg.TrousNombre);
        // Example with TrousNombre 4: an area of 5200 gives 4·sqrt(4)=8 holes, and an area of 650
        // gives 2.83, rounded to 3, then raised to the minimum of 4; the cap is 12.
        int wanted = Mathf.Clamp(Mathf.RoundToInt(n * Mathf.Sqrt(Mathf.Max(1f, MapBalance.Area) / 1300f)), n, 12);

        // Repartis au hasard mais jamais deux cote a cote
        var chosen = new List<Hole> { found[UnityEngine.Random.Range(0, found.Count)] };
        // Each round adds the candidate farthest from its nearest chosen hole. The loop stops
        // early when that gap drops below 3 m, so fewer than wanted holes can be placed. Example:
        // if every remaining candidate is within 2 m of a chosen hole, placement ends there.
        while (chosen.Count < wanted)
        {
            float bestScore = -1f;
            Hole best = null;
            foreach (var h in found)
            {
                float near = float.MaxValue;
                foreach (var c in chosen) near = Mathf.Min(near, Vector3.Distance(h.Pos, c.Pos));
                if (near > bestScore) { bestScore = near; best = h; }
            }
            if (best == null || bestScore < 3f) break;
            chosen.Add(best);
        }
        List.AddRange(chosen);
        // New deadlines all at 0, so every placed hole starts open.
        blockUntil = new float[List.Count];
        Plugin.Log.LogInfo($"Creature : {List.Count} trou(s) de rat (voulu {wanted}, surface {MapBalance.Area:0} m2, {found.Count} murs possibles).");
    }

    // Un mur exploitable : vertical, assez profond, devant lequel on peut se tenir
    private static bool TryWall(Vector3 c, Vector3 dir, int mask, out Hole hole)
    {
        // The first ray starts 12 cm above the spot and reaches 3.5 m; a wall closer than 0.5 m is
        // rejected.
        hole = null;
        var eye = c + Vector3.up * 0.12f;
        if (!Physics.Raycast(eye, dir, out var hit, 3.5f, mask, QueryTriggerInteraction.Ignore))
            return false;
        if (hit.distance < 0.5f) return false;

        var n = hit.normal;
        // Surfaces tilted more than slightly are treated as floor or ceiling; the normal is then
        // flattened to horizontal.
        if (Mathf.Abs(n.y) > 0.15f) return false; // plafond/sol
        n.y = 0f;
        n.Normalize();
        // A cosine of 0.6 rejects walls hit more than about 53 degrees away from head-on.
        if (Vector3.Dot(n, -dir) < 0.6f) return false; // face oblique

        // Epais sur toute la hauteur du trou (pas de fenetre)
        if (!Physics.Raycast(c + Vector3.up * 1f, dir, out var hit2, hit.distance + 0.5f, mask, QueryTriggerInteraction.Ignore)
            || Mathf.Abs(hit2.distance - hit.distance) > 0.2f)
            return false;

        // Mur plein : plusieurs rayons doivent heurter la meme face plate
        var along = Vector3.Cross(Vector3.up, n);
        // Rays 0.2 m to each side must agree within 6 cm, which requires a flat face at least 0.4
        // m wide.
        foreach (float off in new[] { -0.2f, 0.2f })
        {
            if (!Physics.Raycast(eye + along * off, dir, out var side, hit.distance + 0.4f, mask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(side.distance - hit.distance) > 0.06f)
                return false;
        }

        // Sol aligne sous le mur
        if (!Physics.Raycast(hit.point + n * 0.15f + Vector3.up * 0.5f, Vector3.down, out var floor, 1.2f, mask, QueryTriggerInteraction.Ignore)
            || Mathf.Abs(floor.point.y - c.y) > 0.5f)
            return false;

        var pos = new Vector3(hit.point.x, floor.point.y, hit.point.z);
        // A 0.14 m sphere just in front of the mouth must touch no geometry, so clutter does not
        // block the hole.
        if (Physics.CheckSphere(pos + n * 0.35f + Vector3.up * 0.18f, 0.14f, mask, QueryTriggerInteraction.Ignore))
            return false;

        // Et on peut s'y tenir en NavMesh
        if (!NavMesh.SamplePosition(pos + n * 0.45f, out _, 0.5f, NavMesh.AllAreas))
            return false;

        // Pas a cote d'un generateur
        foreach (var o in Generators.Pos)
            if (Vector3.Distance(o, pos) < 2.5f) return false;

        hole = new Hole { Pos = pos, Normal = n };
        return true;
    }

    // =============================================================== rendu

    internal static void Clear()
    {
        // Destroys every built object, puts back hidden avatars and forgets who is inside;
        // LateUpdate rebuilds on its next pass.
        foreach (var v in views)
        {
            if (v.Hole) UnityEngine.Object.Destroy(v.Hole);
            if (v.Rubble) UnityEngine.Object.Destroy(v.Rubble);
        }
        views.Clear();
        viewLevel = null;
        // Iterates over a copy of the keys because ShowAvatar removes them.
        foreach (var kv in new List<int>(hiddenAvatars.Keys)) ShowAvatar(kv);
        tunnelers.Clear();
    }

    internal static void ClearAll()
    {
        Clear();
        // The local passage is aborted too, and it sends an exit request through the entry hole if
        // one was under way.
        AbortLocal();
        // Cote invite, sans liste officielle : on repart de zero en attendant la prochaine sync
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { List.Clear(); left = new float[0]; }
    }

    internal static void LateUpdate(CreatureManager m)
    {
        // With the feature off, the manager inactive or no holes, the views are removed and
        // nothing is drawn.
        if (!(m.Active && Enabled && List.Count > 0)) { if (views.Count > 0) Clear(); return; }
        var level = CreatureManager.CurrentLevelId();
        // A changed level or hole count rebuilds every view, because views are matched to holes by
        // index.
        if (viewLevel != level || views.Count != List.Count) { Clear(); Build(); viewLevel = level; }
        float now = Time.time;

        for (int i = 0; i < views.Count; i++)
        {
            var v = views[i];
            bool blocked = BlockLeft(i) > 0f;
            // A state change restarts the animation clock for this hole.
            if (blocked != v.Blocked) { v.Blocked = blocked; v.ChangedAt = now; }

            // Gravats : ils se forment dans un nuage de poussiere, et s'affaissent dans la fumee
            // quand ils disparaissent (pas de pop)
            if (v.Rubble)
            {
                var h = List[i];
                float age = now - v.ChangedAt;
                // Blocking: nothing for 0.9 s, then dust and the crumble sound once, then 0.35 s
                // of the block sliding down while it grows. Example: at age 1.075, f=0.5,
                // arrive=0.25, bomb=1.06, so the y scale is about 0.265 and the block sits 0.125 m
                // above the mouth.
                if (blocked)
                {
                    const float stack = 0.9f;
                    if (age < stack)
                    {
                        // Rien d'affiche avant la chute
                        if (v.Rubble.activeSelf && !v.Shown) v.Rubble.SetActive(false);
                    }
                    else
                    {
                        if (!v.Shown)
                        {
                            // D'abord la poussiere, puis le bloc qui descend
                            v.Shown = true;
                            v.Rubble.SetActive(true);
                            Dust(Mouth(h) + h.Normal * 0.12f + Vector3.up * 0.08f, 18, 0.9f);
                            PlayAt(Crumble(), h.Pos + Vector3.up * 0.1f, 0.9f, 16f);
                        }
                        float f = Mathf.Clamp01((age - stack) / 0.35f);
                        // Le gravat descend le long du mur en prenant sa hauteur
                        float arrive = f * f;
                        // Leger rebond en cours de chute
                        float bomb = 1f + Mathf.Sin(f * Mathf.PI) * 0.12f * (1f - f);
                        // A 0.02 floor keeps the scale from reaching zero.
                        v.Rubble.transform.localScale = new Vector3(1f, Mathf.Max(0.02f, arrive * bomb), 1f);
                        v.Rubble.transform.position = Mouth(h) + Vector3.up * (0.25f * (1f - f));
                    }
                }
                else if (v.Shown)
                {
                    // Clearing: over 1.2 s the block spreads to 1.2 in width, flattens and sinks 4
                    // cm, then is hidden; dust is emitted only on frames in the first 0.05 s.
                    const float leave = 1.2f;
                    if (age < 0.05f) Dust(Mouth(h) + h.Normal * 0.12f + Vector3.up * 0.06f, 14, 0.6f);
                    float f = Mathf.Clamp01(age / leave);
                    // s'affaisse en s'etalant puis disparait
                    v.Rubble.transform.localScale = new Vector3(1f + 0.2f * f, Mathf.Max(0.02f, 1f - f), 1f + 0.2f * f);
                    v.Rubble.transform.position = Mouth(h) - Vector3.up * 0.04f * f;
                    if (f >= 1f) { v.Shown = false; v.Rubble.SetActive(false); }
                }
            }
        }

        // Des particules de poussiere qui flottent devant les trous ouverts
        var camP = Camera.main;
        // Only open holes get motes; holes more than 25 m from the camera are checked again after
        // 1 s, nearer ones every 0.35 to 0.9 s.
        for (int i = 0; i < views.Count && camP; i++)
        {
            var curView = views[i];
            if (curView.Blocked || now < curView.NextMote) continue;
            var h = List[i];
            // Pas de particules dans des salles loin du joueur
            if ((camP.transform.position - h.Pos).sqrMagnitude > 25f * 25f)
                { curView.NextMote = now + 1f; continue; }
            curView.NextMote = now + UnityEngine.Random.Range(0.35f, 0.9f);
            // Placed 1 cm out from the mouth, 3 to 15 cm up and up to 7 cm to either side along
            // the wall, drifting outward along the normal.
            Mote(Mouth(h) + h.Normal * 0.01f + Vector3.up * UnityEngine.Random.Range(0.03f, 0.15f)
                 + Vector3.Cross(Vector3.up, h.Normal) * UnityEngine.Random.Range(-0.070f, 0.070f),
                 h.Normal);
        }

        // Ceux qui sont dans un trou sont caches, les autres reapparaissent
        foreach (var actor in tunnelers)
            if (actor != Net.LocalActor) HideAvatar(actor);
        // Copy of the keys, because ShowAvatar removes entries.
        foreach (var kv in new List<int>(hiddenAvatars.Keys))
            if (!tunnelers.Contains(kv)) ShowAvatar(kv);
    }

    private static void Build()
    {
        // If the models are not ready, nothing is built; views.Count then stays below List.Count,
        // so LateUpdate tries again next frame.
        if (!GeneratorModel.Ready || !GeneratorModel.HoleMesh) return;
        for (int i = 0; i < List.Count; i++)
        {
            var h = List[i];
            // Local +z points out of the wall, so the decal z offsets below are distances from the
            // wall surface.
            var rot = Quaternion.LookRotation(h.Normal);
            var v = new View();

            v.Hole = Piece("CreatureTrouDeRat", GeneratorModel.HoleMesh, h.Pos, rot);
            // The marks are parented with their world pose kept, so destroying the hole object
            // removes them too.
            if (GeneratorModel.HoleMarksMesh) { // traces autour du trou, sans ombre
                var marks = Piece("CreatureTrouMarques", GeneratorModel.HoleMarksMesh, h.Pos, rot);
                marks.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                marks.transform.SetParent(v.Hole.transform, true);
            }
            // Crasse autour du trou
            var grime = GrimeMat();
            if (grime)
            {
                // Sur le mur, autour de l'ouverture
                Decal(v.Hole.transform, grime, new Vector3(0f, 0.20f, +0.0015f), Quaternion.identity, new Vector2(0.90f, 0.62f));
                // Au sol, devant le trou
                Decal(v.Hole.transform, grime, new Vector3(0f, 0.0015f, 0.226f), Quaternion.Euler(-90f, 0f, 0f), new Vector2(0.95f, 0.5f));
            }

            // Bloc de gravats, cache tant que le trou est ouvert
            v.Rubble = Piece("CreatureGravats", GeneratorModel.RubbleMeshes[i % GeneratorModel.RubbleMeshes.Length], Mouth(h), rot);
            v.Rubble.SetActive(false);

            v.Blocked = false;
            views.Add(v);
        }
    }

    private static Material GrimeMat()
    {
        // Built once and cached; a failed shader lookup is also remembered, so later calls return
        // null at once.
        if (grimeMat || grimeFailed) return grimeMat;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (!shader) { grimeFailed = true; return null; }

        // Taches irregulieres adoucies sur les bords : jamais un carre net, meme vu de tres pres
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "CreatureCrasse", hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // u and w run from -1 to 1 at pixel centres; r is the distance from the centre.
                float u = (x + 0.5f) / 128f * 2f - 1f, w = (y + 0.5f) / 128f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + w * w);
                // Two noise octaves move the edge in and out, and the alpha fades between r of
                // about 0.25 and 1, so corners are transparent.
                float n = Mathf.PerlinNoise(x * 0.07f + 3f, y * 0.07f) * 0.6f
                        + Mathf.PerlinNoise(x * 0.20f, y * 0.20f + 7f) * 0.4f;
                float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0.25f, 1f, r + (n - 0.5f) * 0.35f))
                          * (0.55f + 0.45f * n);
                // Dark brown, with alpha capped at 0.62 of full.
                px[y * 128 + x] = new Color32(18, 14, 10, (byte)(a * 0.62f * 255f));
            }
        tex.SetPixels32(px);
        // Builds mipmaps, then frees the CPU copy of the pixels.
        tex.Apply(true, true);

        // Dessine apres les objets opaques
        grimeMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, mainTexture = tex, renderQueue = 2460 };
        decalMesh = new Mesh { name = "CreatureDecalque", hideFlags = HideFlags.HideAndDontSave };
        // A unit quad centred in the xy plane; Decal scales it to size in x and y.
        decalMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                                     new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
        decalMesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        decalMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        decalMesh.RecalculateNormals();
        decalMesh.RecalculateBounds();
        return grimeMat;
    }

    /// <summary>
    /// Builds a child quad under the hole with no shadows; its position and rotation are relative
    /// to the hole object.
    /// </summary>
    private static void Decal(Transform parent, Material mat, Vector3 localPos, Quaternion localRot, Vector2 size)
    {
        var go = new GameObject("CreatureCrasse");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = localRot;
        go.transform.localScale = new Vector3(size.x, size.y, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = decalMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    private static void Mote(Vector3 at, Vector3 n)
    {
        // Calling Dust with zero particles only creates the shared particle system if it is
        // missing.
        if (!dust) Dust(at, 0, 0f);
        if (!dust) return;
        // Motes are dimmer in dark areas: ambient grayscale times 3 plus 0.15, kept between 0.15
        // and 1.
        float a = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 3f + 0.15f, 0.15f, 1f);
        dust.Emit(new ParticleSystem.EmitParams
        {
            position = at,
            velocity = n * UnityEngine.Random.Range(0.06f, 0.16f) + Vector3.up * UnityEngine.Random.Range(-0.01f, 0.03f),
            startSize = UnityEngine.Random.Range(0.03f, 0.07f),
            startLifetime = UnityEngine.Random.Range(1.6f, 2.8f),
            startColor = new Color(0.6f * a, 0.55f * a, 0.48f * a, UnityEngine.Random.Range(0.18f, 0.32f)),
            rotation = UnityEngine.Random.Range(0f, 360f),
            applyShapeToPosition = false,
        }, 1);
    }

    /// <summary>
    /// Every hole, mark and rubble object uses the shared decor material and casts shadows.
    /// </summary>
    private static GameObject Piece(string name, Mesh mesh, Vector3 pos, Quaternion rot)
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(pos, rot);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GeneratorModel.DecorMat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return go;
    }

    // =============================================================== avatars qui disparaissent

    private static void HideAvatar(int actor)
    {
        // Renderers under the avatar visuals and flashlight, inactive ones included, are turned
        // off; only those that were on are recorded.
        if (hiddenAvatars.ContainsKey(actor)) return;
        var av = Net.AvatarOf(actor);
        if (!av) return;
        var list = new List<Renderer>();
        if (av.playerAvatarVisuals)
            foreach (var r in av.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
                if (r && r.enabled) { r.enabled = false; list.Add(r); }
        if (av.flashlightController)
            foreach (var r in av.flashlightController.GetComponentsInChildren<Renderer>(true))
                if (r && r.enabled) { r.enabled = false; list.Add(r); }
        hiddenAvatars[actor] = list;
    }

    private static void ShowAvatar(int actor)
    {
        // The null check covers renderers destroyed while they were hidden.
        if (hiddenAvatars.TryGetValue(actor, out var list))
            foreach (var r in list) if (r) r.enabled = true;
        hiddenAvatars.Remove(actor);
    }

    // =============================================================== reponse de l'hote

    internal static void OnAnswer(CreatureManager m, int[] a)
    {
        // a holds {actor, kind, ok, hole} as sent by Answer, and every client applies it.
        if (a == null || a.Length < 4) return;
        int actor = a[0], kind = a[1], ok = a[2], hole = a[3];
        if (ok == 1 && hole >= 0 && hole < List.Count)
        {
            var h = List[hole];
            if (kind == 0)
            {
                tunnelers.Add(actor);
                PlayAt(Scratch(), h.Pos + Vector3.up * 0.1f, 1f, 22f);
                Dust(Mouth(h) + h.Normal * 0.1f + Vector3.up * 0.05f, 6, 0.3f);
                var camP = Camera.main;
                // Without a camera, the distance is set to 99, which is beyond the 22 m message
                // range.
                float d = camP ? Vector3.Distance(camP.transform.position, h.Pos) : 99f;
                if (actor != Net.LocalActor && d < 22f)
                {
                    // The creature player gets a message that does not name anyone.
                    if (m.IsLocalCreature) Hud.Message("Un grattement... il s'est enfui par un trou", 3f);
                    else
                    {
                        var av = Net.AvatarOf(actor);
                        Hud.Message((av ? av.playerName : "Quelqu'un") + " s'est faufile dans un trou", 2.5f);
                    }
                }
            }
            else
            {
                tunnelers.Remove(actor);
                Dust(Mouth(h) + h.Normal * 0.15f + Vector3.up * 0.05f, 8, 0.4f);
            }
        }

        // The local player's own answer is handled even when refused, so WaitingAnswer is cleared.
        if (actor == Net.LocalActor) LocalAnswer(kind, ok == 1, hole);
    }

    // =============================================================== sons et poussiere

    // Grattement : bruit filtre, hache en petits coups reguliers
    private static AudioClip Scratch()
    {
        // Cached: 1.6 s at 44100 Hz is 70560 samples, and the fixed seed 55 gives the same clip
        // every time.
        if (scratch) return scratch;
        int n = 44100 * 16 / 10;
        var d = new float[n];
        var rng = new System.Random(55);
        float lp = 0f, slow = 0f;
        const float PI = Mathf.PI;
        for (int i = 0; i < n; i++)
        {
            float t = i / 44100f;
            // 11 bursts per second, each a half-sine envelope over the first 55% of its period,
            // then silence.
            float g = (t * 11f) % 1f;
            float env = g < 0.55f ? Mathf.Sin(g / 0.55f * PI) : 0f;
            // Vibrato rapide autour de 95 Hz
            float mod = 0.55f + 0.45f * Mathf.Sin(t * 2f * PI * 95f);
            float white = (float)(rng.NextDouble() * 2 - 1);
            // A fast low-pass minus a slower one keeps a middle band of the noise.
            lp += (white - lp) * 0.35f;
            slow += (lp - slow) * 0.08f;
            float s = (lp - slow) * env * mod * 1.6f;
            // De temps en temps une petite accroche plus rude
            if (rng.NextDouble() < 0.0006) s += 0.6f;
            // 50 ms fade-in, and a fade-out over the last 0.3 s ending at 1.6 s.
            float inRamp = Mathf.Clamp01(t / 0.05f), o = Mathf.Clamp01((1.6f - t) / 0.3f);
            d[i] = Mathf.Clamp(s * inRamp * o, -1f, 1f);
        }
        scratch = AudioClip.Create("creature_grattement", n, 1, 44100, false);
        scratch.SetData(d, 0);
        scratch.hideFlags = HideFlags.HideAndDontSave;
        return scratch;
    }

    // Gravats : beaucoup de petits eclats qui roulent et se cognent
    private static AudioClip Crumble()
    {
        if (crumble) return crumble;
        // 1.1 s is 48510 samples, with the fixed seed 77.
        int n = 44100 * 11 / 10;
        var d = new float[n];
        var rng = new System.Random(77);
        var bits = new List<float[]>(); // { debut, frequence, volume }
        // 26 clicks: start times are skewed toward the beginning by the 1.7 power, frequency is
        // 900 to 3500 Hz, volume 0.25 to 0.85.
        for (int b = 0; b < 26; b++)
            bits.Add(new[] { (float)Math.Pow(rng.NextDouble(), 1.7) * 0.9f, 900f + (float)rng.NextDouble() * 2600f, 0.25f + (float)rng.NextDouble() * 0.6f });
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / 44100f;
            float sVal = 0f;
            float white = (float)rng.NextDouble() * 2f - 1f;
            lp += (white - lp) * 0.04f; // le frottement de fond, grave
            // A low rumble that decays with exp(-4t), so it has mostly faded after about half a
            // second.
            sVal += lp * Mathf.Exp(-t * 4f) * 2.2f;
            foreach (var b in bits)
            {
                float dt = t - b[0];
                // Each click rings for only 60 ms after its start, decaying with exp(-90 dt).
                if (dt < 0f || dt > 0.06f) continue;
                sVal += Mathf.Sin(dt * 2f * Mathf.PI * b[1]) * Mathf.Exp(-dt * 90f) * b[2];
            }
            // Fades to silence over the last 0.2 s.
            d[i] = Mathf.Clamp(sVal * Mathf.Clamp01((1.1f - t) / 0.2f), -1f, 1f);
        }
        crumble = AudioClip.Create("creature_eboulement", n, 1, 44100, false);
        crumble.SetData(d, 0);
        crumble.hideFlags = HideFlags.HideAndDontSave;
        return crumble;
    }

    /// <summary>Bruit diffuse depuis un point precis (grattement dans le trou, eboulement devant le mur...).</summary>
    private static void PlayAt(AudioClip clip, Vector3 pos, float vol, float maxDist)
    {
        if (!clip) return;
        try
        {
            // A temporary object destroyed 0.2 s after the clip ends; volume falls linearly from
            // 1.5 m out to maxDist.
            var go = new GameObject("CreatureSonTrou") { transform = { position = pos } };
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f; // sinon le son monte et descend en tournant autour du trou
            src.volume = vol;
            src.outputAudioMixerGroup = GeneratorModel.Mixer();
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Creature : son du trou impossible (" + ex.Message + ")"); }
    }

    // Petit nuage de poussiere devant un trou, teinte selon la lumiere ambiante de la zone.
    private static void Dust(Vector3 at, int n, float spread)
    {
        // Builds, once, a shared particle system kept across scene loads; Mote uses it too.
        if (!dust)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (!shader) return;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32f * 2 - 1, dy = (y + 0.5f) / 32f * 2 - 1;
                    float dd = Mathf.Sqrt(dx * dx + dy * dy);
                    // Soft round sprite whose alpha falls off as (1 - d) squared from the centre
                    // to the edge.
                    float aa = Mathf.Clamp01(1f - dd) * Mathf.Clamp01(1f - dd);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(aa * 255));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            var gO = new GameObject("CreaturePoussiere");
            UnityEngine.Object.DontDestroyOnLoad(gO);
            // Inactive while configuring, so it does not play before its settings are in place.
            gO.SetActive(false); // configure pendant qu'il est inactif
            dust = gO.AddComponent<ParticleSystem>();
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = dust.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.gravityModifier = -0.02f;
            // Emission and shape are off, so particles only appear through Emit calls.
            var em = dust.emission; em.enabled = false;
            var sh = dust.shape; sh.enabled = false;
            var col = dust.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var so = dust.sizeOverLifetime; so.enabled = true; so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.2f)); // la fumee grossit en s'evaporant
            var lv = dust.limitVelocityOverLifetime;
            lv.enabled = true; lv.dampen = 0.1f; lv.limit = new ParticleSystem.MinMaxCurve(0.1f);
            var rend = gO.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, mainTexture = tex, renderQueue = 3050 };
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            gO.SetActive(true);
            dust.Play();
        }

        // Couleur de la zone : plus claire dans les salles eclairees, plancher a 0,2.
        float light = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 3f + 0.2f, 0.2f, 1f);
        // n = 0 emits nothing, which Mote relies on to create the system only.
        for (int i = 0; i < n; i++)
            dust.Emit(new ParticleSystem.EmitParams
            {
                position = at + UnityEngine.Random.insideUnitSphere * 0.05f,
                velocity = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0.1f, 0.6f), UnityEngine.Random.Range(-1f, 1f)) * spread,
                startSize = UnityEngine.Random.Range(0.06f, 0.16f),
                startLifetime = UnityEngine.Random.Range(0.8f, 1.6f),
                startColor = new Color(0.55f * light, 0.5f * light, 0.44f * light, UnityEngine.Random.Range(0.35f, 0.6f)),
                rotation = UnityEngine.Random.Range(0f, 360f),
                applyShapeToPosition = false,
            }, 1);
    }

    // =============================================================== transition locale

    internal static bool InMap => LocalPhase == Phase.Map;
    internal static bool Busy => LocalPhase != Phase.None;

    // Point de vue un peu dans le mur, au fond du trou
    private static Vector3 Inside(Hole h) => h.Pos - h.Normal * 0.03f + Vector3.up * 0.07f;
    // Devant le trou, a la distance d du mur
    private static Vector3 Front(Hole h, float d) => h.Pos + h.Normal * d + Vector3.up * 0.04f;
    // Bouche du trou, juste devant le mur
    private static Vector3 Mouth(Hole h) => h.Pos + h.Normal * 0.11f;

    // Tick local : detection du trou proche, puis entree, choix de la sortie et sortie
    internal static void LocalUpdate(CreatureManager m)
    {
        float dt = Time.deltaTime;
        float now = Time.time;
        var av = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        // The creature player never uses holes; when any condition fails, a passage in progress is
        // aborted.
        if (!(m.Active && Enabled && !m.IsLocalCreature && av && pc && !av.isDisabled && List.Count > 0))
        {
            if (Busy) AbortLocal();
            NearHole = -1;
            return;
        }
        // The player stays tiny during the whole passage and for the 2 s after it.
        Small.ForceTiny = Busy || now < tinyUntil;

        if (LocalPhase == Phase.None)
        {
            // Trou le plus proche, a peu pres a la meme hauteur
            NearHole = -1; NearDist = 99f;
            var pp = pc.transform.position;
            for (int i = 0; i < List.Count; i++)
            {
                var h = List[i];
                var d = pp - h.Pos;
                // Holes more than 1 m above or below are ignored; the distance compares only
                // horizontal positions.
                if (Mathf.Abs(d.y) > 1f) continue;
                d.y = 0f;
                float dist = d.magnitude;
                if (dist < NearDist) { NearDist = dist; NearHole = i; }
            }
            if (NearHole < 0 || NearDist > 0.6f) return;
            // While an answer is pending, no new request is sent for up to 2 s; after that the
            // request counts as lost.
            if (WaitingAnswer && now - requestAt < 2f) return;

            var h2 = List[NearHole];
            var d2 = pp - h2.Pos; d2.y = 0f;
            // Devant le mur et dans la largeur du trou
            bool devant = Vector3.Dot(d2, h2.Normal) > -0.05f
                          && Mathf.Abs(Vector3.Dot(d2, Vector3.Cross(Vector3.up, h2.Normal))) < HoleHalfWidth;
            // Requires the player to want to be small and to be below 0.35 scale.
            bool petit = Small.LocalWant && Small.LocalScale < 0.35f;
            bool main_libre = !av.physGrabber || !av.physGrabber.grabbed;

            // Requests need the hole open on this client, a distance under 0.43 m and 1 s since
            // the last request; Enabled was already checked above.
            if (devant && petit && main_libre && Open(NearHole) && NearDist < 0.43f && now - requestAt > 1f)
            {
                WaitingAnswer = true;
                requestAt = now;
                Net.Send(196, new[] { 0, NearHole }, 0, true);
            }
            return;
        }

        // --- Blocages pendant la scene
        pc.InputDisable(0.25f);
        if (InputManager.instance) InputManager.instance.DisableMovement(0.25f);

        // The player is held in place while entering and on the map; while exiting, the camera
        // moves but the player is not held.
        if (LocalPhase != Phase.Exiting)
            Pin(pc, pinPos);

        PhaseT += dt;

        if (LocalPhase == Phase.Entering)
        {
            var h = List[EntryHole];
            float t = Mathf.Clamp01(PhaseT / 0.7f);
            // Smoothstep over 0.7 s; the phase lasts 0.8 s, so the camera rests for a moment
            // inside.
            Cam(Vector3.Lerp(camFrom, Inside(h), t * t * (3f - 2f * t)));
            if (PhaseT >= 0.8f)
            {
                LocalPhase = Phase.Map;
                PhaseT = 0f;
                MapUntil = now + Cfg.TrousChoix;
                pointerInit = false;
            }
        }
        else if (LocalPhase == Phase.Map)
        {
            if (EntryHole >= 0 && EntryHole < List.Count) Cam(Inside(List[EntryHole]));
            if (CursorManager.instance) CursorManager.instance.Unlock(0.2f);
            if (InputManager.instance) InputManager.instance.DisableAiming(0.1f);
            UpdatePointer();
            // When time runs out, a random open exit is chosen; if none is open, RandomExit gives
            // the entry hole.
            if (now >= MapUntil && !WaitingAnswer) Choose(RandomExit());
        }
        else if (LocalPhase == Phase.Exiting)
        {
            var h = List[ExitHole];
            float t = Mathf.Clamp01(PhaseT / 0.7f);
            // The camera travels from inside the exit hole to 8 cm above the player, who was
            // already moved there.
            var outside = pc.transform.position + Vector3.up * 0.08f;
            Cam(Vector3.Lerp(Inside(h), outside, t * t * (3f - 2f * t)));
            if (PhaseT >= 0.75f)
            {
                LocalPhase = Phase.None;
                ExitHole = EntryHole = -1;
                tinyUntil = now + 2f; // on reste petit encore un instant apres la sortie
            }
        }
    }

    // Pointeur de la carte : deplace par la souris ou les touches
    private static void UpdatePointer()
    {
        // ui scales pixel values from a 1080-pixel-high screen; mouse speed never drops below 0.6.
        float ui = Screen.height / 1080f;
        if (!pointerInit)
        {
            pointerInit = true;
            Pointer = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Hover = -1; // la souris ne pointe rien tant qu'elle n'a pas bouge
        }
        var mouse = Mouse.current;
        var kb = Keyboard.current;
        if (mouse != null)
        {
            var d = mouse.delta.ReadValue();
            Pointer += new Vector2(d.x, -d.y) * Mathf.Max(0.6f, ui);
        }
        Pointer.x = Mathf.Clamp(Pointer.x, 0f, Screen.width);
        Pointer.y = Mathf.Clamp(Pointer.y, 0f, Screen.height);

        Hover = -1;
        // Only holes within 70 pixels at 1080p can be hovered, and the nearest one wins.
        float best = 70f * ui;
        for (int i = 0; i < MapPos.Length && i < List.Count; i++)
        {
            if (i == EntryHole || !Open(i)) continue; // on ne ressort pas par le trou par lequel on est entre
            var dd = (MapPos[i] - Pointer).magnitude;
            if (dd < best) { best = dd; Hover = i; }
        }

        // Tabulation / fleches : on tourne dans les trous debouches ;
        // puis Entree / Espace / clic gauche
        int step = 0;
        if (kb != null && (kb.tabKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame)) step = 1;
        if (kb != null && (kb.leftArrowKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame)) step = -1;
        if (step != 0 && MapPos.Length > 0)
        {
            // With nothing hovered, stepping forward starts at index 0 and stepping back starts at
            // the last index. Example with 5 holes: cur 0, step -1 gives ((−1 % 5)+5)%5 = 4.
            int cur = Hover >= 0 ? Hover : (step > 0 ? -1 : 0);
            for (int k = 1; k <= List.Count; k++)
            {
                // The double modulo keeps negative indexes in range.
                int j = ((cur + step * k) % List.Count + List.Count) % List.Count;
                // Skips the entry hole, blocked holes and holes with no map position; if all are
                // skipped, nothing changes.
                if (j == EntryHole || !Open(j) || j >= MapPos.Length) continue;
                Pointer = MapPos[j];
                Hover = j;
                break;
            }
        }

        bool click = (mouse != null && mouse.leftButton.wasPressedThisFrame)
                     || (kb != null && (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame));
        // A click or key only counts while a hole is hovered and no answer is pending.
        if (click && Hover >= 0 && !WaitingAnswer)
            Choose(Hover);
    }

    private static void Pin(PlayerController pc, Vector3 at)
    {
        pc.transform.position = at;
        if (pc.rb) { pc.rb.position = at; pc.rb.linearVelocity = Vector3.zero; }
    }

    private static void Cam(Vector3 pos)
    {
        if (CameraPosition.instance)
            CameraPosition.instance.OverridePosition(pos, 0.2f);
    }

    internal static void Choose(int hole)
    {
        // Only accepted in the Map phase; the entry hole is always allowed, while other holes must
        // be open on this client.
        if (LocalPhase != Phase.Map || hole < 0 || hole >= List.Count) return;
        if (hole != EntryHole && !Open(hole)) return;
        WaitingAnswer = true;
        requestAt = Time.time;
        Net.Send(196, new[] { 1, hole }, 0, true);
    }

    private static int RandomExit()
    {
        var ok = new List<int>();
        for (int i = 0; i < List.Count; i++)
            if (i != EntryHole && Open(i))
                ok.Add(i);
        // Falls back to the entry hole, which the host always accepts as an exit.
        if (ok.Count <= 0) return EntryHole;
        return ok[UnityEngine.Random.Range(0, ok.Count)];
    }

    private static void LocalAnswer(int kind, bool ok, int hole)
    {
        // Any answer clears the pending flag, including a refusal.
        WaitingAnswer = false;
        var pc = PlayerController.instance;
        if (!pc) return;

        if (kind == 0)
        {
            if (!ok) { Hud.Message("Ce trou est bouche", 2f); return; }
            EntryHole = hole;
            LocalPhase = Phase.Entering;
            PhaseT = 0f;
            // Holds the player where they stood, and starts the camera from the current view, or
            // 10 cm above the player if there is no camera.
            pinPos = pc.transform.position;
            camFrom = Camera.main ? Camera.main.transform.position : pinPos + Vector3.up * 0.1f;
            Small.ForceTiny = true;
        }
        else
        {
            // Exit answers outside Entering or Map are ignored; an accepted exit during Entering
            // jumps straight to Exiting.
            if (LocalPhase != Phase.Map && LocalPhase != Phase.Entering) return;
            if (!ok)
            {
                if (LocalPhase == Phase.Map)
                    Hud.Message("Ce trou vient d'etre bouche : choisis-en un autre", 2.5f);
                return;
            }
            ExitHole = hole;
            LocalPhase = Phase.Exiting;
            PhaseT = 0f;
            // Le joueur est pose devant le trou de sortie
            var outP = Front(List[hole], 0.335f);
            pc.transform.position = outP;
            if (pc.rb) { pc.rb.position = outP; pc.rb.linearVelocity = Vector3.zero; }
            pinPos = outP;
        }
    }

    // Passage interrompu (changement de map) : on demande a ressortir par le trou d'entree
    internal static void AbortLocal()
    {
        // Asks to leave through the entry hole but does not wait for the answer; while exiting,
        // nothing is sent because the host has already released the player.
        if (LocalPhase == Phase.Entering || LocalPhase == Phase.Map)
        {
            if (EntryHole >= 0) Net.Send(196, new[] { 1, EntryHole }, 0, true);
        }
        LocalPhase = Phase.None;
        EntryHole = ExitHole = -1;
        WaitingAnswer = false;
        Small.ForceTiny = false;
        tinyUntil = 0f;
    }

}
