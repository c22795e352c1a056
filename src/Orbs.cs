/*
 * Manages the game's enemy-valuable orbs for the creature mode: it decides whether the mode
 * applies to the current level, reads an orb's size and point value from its object name, adjusts
 * how heavy orbs feel while carried, and spawns them across the map. SpawnInitial, Refill, Respawn
 * and SpawnAt all end in Spawn, and all but SpawnAt first ask PickSpots for positions. PickSpots
 * filters candidates with Ground and ranks them with WalkFromExtraction. Refill works from
 * timestamps queued in refillAt, and its top-up check is held back by refillCheckAfter, which
 * SpawnInitial and ResetRefill also set. UpdateWeights keeps its own cached list of orbs,
 * refreshed every 1.5 seconds, and must be called every frame because each mass override lasts
 * only 0.2 seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LevelGeneration;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    // Les orbes de valeur du jeu ("Enemy Valuable ..."), dispersees sur la
    // carte loin des extracteurs et loin les unes des autres. On en reveille
    // une nouvelle a chaque fois qu'il en reste moins que demande.
    internal static class Orbs
    {
        internal const string NamePrefix = "Enemy Valuable";

        // ---------------------------------------------------------- detection

        // Le mode orbes est-il actif pour ce niveau ?
        internal static bool ModeForLevel()
        {
            // Checks run cheapest first and stop at the first failure, so the network and asset
            // checks are reached only on a real level with the mode switched on.
            if (Plugin.Broken || !Cfg.Actif.Value || !Cfg.OrbesActives.B || !SemiFunc.RunIsLevel()) return false;
            var multi = Net.Multi;
            // Solo play counts only when one of the two solo settings is on, while multiplayer
            // needs every player to have the mod.
            if (!multi && !Cfg.DebugSolo.Value && !Cfg.JouerSeul.Value) return false;
            if (multi && !Net.AllHaveMod(out _)) return false;
            if (!HostLogic.CreatureSetupExists()) return false;
            // A missing small-orb prefab, including the case where no AssetManager exists yet,
            // turns the mode off for the level.
            if (!Prefab(0)) return false;
            return true;
        }

        /// <summary>
        /// A null name is not an orb; otherwise the test is a case-sensitive prefix match on
        /// NamePrefix.
        /// </summary>
        internal static bool IsOrb(string objectName) => objectName != null && objectName.StartsWith(NamePrefix);

        // 0 petite, 1 moyenne, 2 grosse. -1 si ce n'est pas une orbe.
        internal static int SizeOf(string objectName)
        {
            if (!IsOrb(objectName)) return -1;
            // "Big" is checked before "Medium", so a name containing both counts as large, and any
            // other orb name falls through to small.
            if (objectName.Contains("Big")) return 2;
            if (objectName.Contains("Medium")) return 1;
            return 0;
        }

        /// <summary>
        /// Rounds the configured point value for the orb's size to an integer; a name that is not
        /// an orb is worth 1.
        /// </summary>
        internal static int PointsOf(string objectName)
        {
            switch (SizeOf(objectName))
            {
                case 2: return Mathf.RoundToInt(Cfg.PointsGrosse);
                case 1: return Mathf.RoundToInt(Cfg.PointsMoyenne);
                case 0: return Mathf.RoundToInt(Cfg.PointsPetite);
                default: return 1;
            }
        }

        internal static string Label(int size) { return Dolls.Label(size); }

        // L'inventaire des orbes en liberte.
        private static readonly List<PhysGrabObject> live = new List<PhysGrabObject>();
        /// <summary>
        /// Timestamps (in Time.time seconds) at which a doll should be respawned; Refill removes
        /// each entry only when the spawn succeeds.
        /// </summary>
        private static readonly List<int> liveSize = new List<int>();
        private static readonly List<float> refillAt = new List<float>();
        /// <summary>
        /// Counts down to the next full scene scan in UpdateWeights.
        /// </summary>
        private static float scanTimer;
        /// <summary>
        /// Static and never reset in this class, so the original masses are logged once per
        /// session, not once per level.
        /// </summary>
        private static bool massLogged;

        // ------------------------------------------------------- poids et prise

        // La PriseGrosseSeul rend la grosse lourde pour un seul porteur.
        // Les reglages sont repris a chaque frame pour une courte duree :
        // ils partent de la masse d'origine et ne se cumulent pas.
        internal static void UpdateWeights()
        {
            // On the first call scanTimer is 0, so the scan runs at once, and after that every 1.5
            // seconds.
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 1.5f;
                live.Clear();
                liveSize.Clear();
                // A full scan of every ValuableObject is costly, which is why it is throttled
                // rather than done each frame.
                var all = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
                for (var i = 0; i < all.Length; i++)
                {
                    var v = all[i];
                    if (!v) continue;
                    var size = SizeOf(v.gameObject.name);
                    if (size < 0) continue;
                    var pgo = v.GetComponent<PhysGrabObject>();
                    if (!pgo) continue;
                    live.Add(pgo);
                    liveSize.Add(size);
                }
                // Les masses d'origine du jeu, vues une fois par taille.
                if (!massLogged && live.Count > 0)
                {
                    massLogged = true;
                    var seen = new HashSet<int>();
                    for (var i = 0; i < live.Count; i++)
                    {
                        // The HashSet keeps only the first orb of each size, so at most three
                        // lines are logged.
                        if (!seen.Add(liveSize[i])) continue;
                        if (live[i]) Plugin.Log.LogInfo($"Creature : {Label(liveSize[i])} = masse d'origine {live[i].massOriginal:0.00}");
                    }
                }
            }
            for (var i = 0; i < live.Count; i++)
            {
                var pgo = live[i];
                // Orbs destroyed between scans stay in the list until the next rescan; the Unity
                // null check and the dead flag skip them.
                if (!pgo || pgo.dead) continue;
                // The multiplier is always applied to the original mass, falling back to the
                // rigidbody mass and then to 1. Because every override lasts 0.2 s and is renewed
                // each frame, repeated calls never stack.
                var baseMass = pgo.massOriginal > 0f ? pgo.massOriginal : (pgo.rb ? pgo.rb.mass : 1f);
                // For example, a large orb with base mass 2 and a solo weight factor of 3 is held
                // at 6 while one player carries it; the two-player factor applies from two
                // carriers up.
                var porteurs = pgo.playerGrabbing != null ? pgo.playerGrabbing.Count : 0;
                switch (liveSize[i])
                {
                    // Small orbs get no override, and a large orb with no carrier keeps its normal
                    // mass.
                    case 1:
                        pgo.OverrideMass(baseMass * Cfg.PoidsMoyenne, 0.2f);
                        break;
                    case 2:
                        if (porteurs == 1)        // lourde : le poids "une seule main"
                        {
                            pgo.OverrideMass(baseMass * Cfg.PoidsGrosseSeul, 0.2f);
                            pgo.OverrideGrabStrength(Cfg.PriseGrosseSeul, 0.2f);
                        }
                        else if (porteurs >= 2)    // reduit : le poids "a deux"
                        {
                            pgo.OverrideMass(baseMass * Cfg.PoidsGrosseDuo, 0.2f);
                        }
                        break;
                }
            }
        }

        // ----------------------------------------------------------- apparition

        private static GameObject Prefab(int size)
        {
            // The Unity null check covers the case where no AssetManager instance exists yet;
            // callers then get null and Spawn refuses it.
            var am = AssetManager.instance;
            if (!am) return null;
            switch (size)
            {
                case 2: return am.enemyValuableBig;
                case 1: return am.enemyValuableMedium;
                // Any size other than 1 or 2, including negatives, maps to the small prefab.
                default: return am.enemyValuableSmall;
            }
        }

        private static GameObject PrefabByName(string name)
        {
            // Compares against the names of the three prefabs and falls back to the small one when
            // nothing matches.
            for (var i = 0; i < 3; i++) { var p = Prefab(i); if (p && p.name == name) return p; }
            return Prefab(0);
        }

        // On tire une des trois tailles selon les proportions reglees.
        // Avec les poupees, seules les petites, sauf reglage contraire.
        private static readonly UnityEngine.AI.NavMeshPath walkPath = new UnityEngine.AI.NavMeshPath();
        private static int RandomSize()
        {
            // With dolls enabled, a missing setting counts as "small only"; only an explicit false
            // lets other sizes through.
            if (Dolls.Enabled && (Cfg.PoupeesSeulementPetites == null || Cfg.PoupeesSeulementPetites.B)) return 0;
            // r is uniform in [0, 1). With 0.2 large and 0.3 medium, r below 0.2 gives large, r
            // below 0.5 gives medium, and anything else gives small. If the two shares add up to 1
            // or more, small is never chosen.
            var r = UnityEngine.Random.value;
            if (r < Cfg.OrbesGrosses) return 2;
            if (r < Cfg.OrbesGrosses + Cfg.OrbesMoyennes) return 1;
            return 0;
        }

        internal static void SpawnInitial(CreatureManager m)
        {
            var want = m.Host.OrbCount;
            var spawned = 0;
            if (Dolls.Enabled) Dolls.IntroPlan();
            // Spots can come back fewer than requested, and a spot can still fail in Spawn, so
            // spawned may end up below want.
            var spots = PickSpots(m, want, Cfg.OrbesEcart, initial: true);
            foreach (var p in spots)
            {
                if (Spawn(Prefab(RandomSize()), p)) spawned++;
            }
            Plugin.Log.LogInfo($"Creature : {spawned} orbes dispersees sur la carte (demande : {want}, emplacements trouves : {spots.Count}).");
            // Spawning from scratch drops any pending respawn times left over from before.
            refillAt.Clear();
            refillCheckAfter = Time.time + 6f;         // laisser les poupees se poser avant de juger
            if (spawned < want)
                Plugin.Log.LogWarning("Creature : moins d'orbes que prevu (carte trop petite ou emplacements trop proches).");
        }

        // ---------------------------------------------------------- repeuplement
        // [Poupee] Garder un nombre constant de poupees en liberte.

        private static float refillCheckAfter;

        internal static void ResetRefill()
        {
            // Setting refillCheckAfter to 0 lets the next Refill call run its top-up check at
            // once.
            refillAt.Clear();
            refillCheckAfter = 0f;
        }

        /// <summary>
        /// Every queued respawn waits at least one second, even for a zero or negative delay.
        /// </summary>
        internal static void QueueRefill(float delay) { refillAt.Add(Time.time + Mathf.Max(1f, delay)); }

        internal static void Refill(CreatureManager m, int cap)
        {
            var now = Time.time;
            // The loop runs backward so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = refillAt.Count - 1; i >= 0; i--)
            {
                if (now < refillAt[i]) continue;
                var spot = PickSpots(m, 1, Cfg.OrbesEcart, initial: false);
                if (spot.Count == 0 || !Spawn(Prefab(RandomSize()), spot[0]))
                {
                    // A failed attempt keeps its entry and moves it 5 s later instead of dropping
                    // it, so the target count is never silently lowered.
                    refillAt[i] = now + 5f;                 // pas de place tout de suite, on reessaiera
                    continue;
                }
                refillAt.RemoveAt(i);
                // Each success holds off the top-up check for 4 s, which gives the new doll time
                // to be counted by Dolls.FreeCount.
                refillCheckAfter = now + 4f;
                Plugin.Log.LogInfo($"Creature : [Poupee] une nouvelle poupee se reveille ({Dolls.FreeCount()} en liberte + 1, cible {cap})");
            }
            if (now < refillCheckAfter) return;
            // Pending entries count as dolls already on the way. For example, with cap 5, 2 free
            // and 1 pending, 2 more are queued, at now+D and now+1.25D where D is
            // PoupeeDelaiNouvelle. A zero or negative result queues nothing.
            var missing = cap - Dolls.FreeCount() - refillAt.Count;
            for (var j = 0; j < missing; j++)
            {
                // Un par un, pas tous a la fois.
                refillAt.Add(now + Cfg.PoupeeDelaiNouvelle * (1f + 0.25f * j));
            }
        }

        // Remet une orbe du meme modele ailleurs sur la carte, sans ecart impose.
        internal static bool Respawn(CreatureManager m, string prefabName)
        {
            // With spacing 0 the spacing test in PickSpots can never reject a candidate, but the
            // distance, extraction, truck and player filters still apply.
            var spot = PickSpots(m, 1, spacing: 0f, initial: false);
            if (spot.Count == 0) return false;
            return Spawn(PrefabByName(prefabName), spot[0]);
        }

        /// <summary>
        /// Applies the same small-only doll rule as RandomSize, and clamps any other size into the
        /// range 0 to 2 before choosing the prefab.
        /// </summary>
        internal static bool SpawnAt(int size, Vector3 pos) { return Spawn(Prefab(Dolls.Enabled && (Cfg.PoupeesSeulementPetites == null || Cfg.PoupeesSeulementPetites.B) ? 0 : Mathf.Clamp(size, 0, 2)), pos); }

        private static bool Spawn(GameObject prefab, Vector3 pos)
        {
            if (!prefab) return false;
            try
            {
                // In multiplayer the orb is created as a Photon room object from the "Valuables/"
                // resource path, so the prefab name must exist there; solo play instantiates the
                // prefab locally.
                var go = Net.Multi
                    ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, pos, Quaternion.identity)
                    : UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                return go != null;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as a failed spawn, which Refill then
                // retries later.
                Plugin.Log.LogWarning("Creature : orbe impossible a creer (" + ex.Message + ")");
                return false;
            }
        }

        // Choisit des emplacements parmi les volumes de valeur de la carte,
        // loin des extracteurs en distance a pied, loin du camion et, a la
        // relance, loin des joueurs et du monstre. Quatre passes qui
        // relachent peu a peu les exigences, et a chaque passe on prend
        // l'emplacement le plus eloigne de ceux deja retenus.
        private static List<Vector3> PickSpots(CreatureManager m, int count, float spacing, bool initial)
        {
            var spots = new List<Vector3>();

            // Toutes les candidates, dans un ordre melange.
            var all = new List<ValuableVolume>(UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None));
            // A Fisher-Yates shuffle, so ties and equal scores do not always favour the same
            // volumes.
            for (var i = all.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                var tmp = all[i]; all[i] = all[j]; all[j] = tmp;
            }

            var extractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            var trucks = new List<Vector3>();
            var rooms = UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            for (var i = 0; i < rooms.Length; i++) if (rooms[i] && rooms[i].Truck) trucks.Add(rooms[i].transform.position);

            // A la relance, on s'ecarte des autres joueurs et du monstre.
            var others = new List<Vector3>();
            if (!initial)
            {
                if (GameDirector.instance)
                {
                    foreach (var pl in GameDirector.instance.PlayerList)
                    {
                        if (!pl || pl.isDisabled) continue;
                        // The creature's own player is skipped, so only the other players push
                        // spots away.
                        if (Net.ActorOf(pl) == m.CreatureActor) continue;
                        others.Add(pl.transform.position);
                    }
                }
                if (m.MonsterPresent) others.Add(m.Monster.transform.position);
            }
            var mask = LayerMask.GetMask("PhysGrabObject");

            // La distance a pied de chaque candidate a l'extracteur le plus proche.
            var dYmax = new Dictionary<ValuableVolume, float>();
            var dMax = 0f;
            foreach (var v in all)
            {
                if (!v) continue;
                // Volumes with no reachable extraction get 9999; values of 9000 and above are left
                // out of dMax so they do not inflate the threshold.
                var d = WalkFromExtraction(extractions, v.transform.position);
                dYmax[v] = d;
                if (d < 9000f) dMax = Mathf.Max(dMax, d);
            }
            // Le seuil : au moins la distance reglee, au moins 30 % du plus
            // loin possible, mais jamais plus de 60 % de celui-ci.
            var tMin = Mathf.Min(Mathf.Max((float)Cfg.OrbesDistanceExtraction, dMax * 0.3f), dMax * 0.6f);

            // Les positions des poupees deja libres.
            var doll = new List<Vector3>();
            if (!initial && Dolls.Enabled) doll.AddRange(Dolls.LivePositions());

            // Les facteurs de chaque passe.
            var atLarge = new[] { 1.00f, 0.80f, 0.60f, 0.45f };          // seuil de distance a l'extracteur
            var extractMul = new[] { 1.00f, 0.70f, 0.50f, 0.35f };        // ecart entre orbes
            var livesMul = new[] { 1.00f, 0.75f, 0.50f, 0.30f };          // zone d'extraction

            var pullAway = Dolls.Enabled && Cfg.PoupeeEloignementExtracteur != null ? (float)Cfg.PoupeeEloignementExtracteur.V : 3f;
            // Volumes picked in an earlier pass are never offered again, so passes only add spots
            // and never duplicate one.
            var used = new HashSet<ValuableVolume>();
            for (var pass = 0; pass < atLarge.Length && spots.Count < count; pass++)
            {
                var effSpacing = spacing * extractMul[pass];
                // Over the four passes the walking threshold falls to 100, 80, 60 and 45 percent
                // of tMin, and the spacing and extraction-zone radius shrink the same way.
                var cap = tMin * atLarge[pass];
                var mins = new List<KeyValuePair<ValuableVolume, Vector3>>();
                foreach (var v in all)
                {
                    if (!v || used.Contains(v)) continue;
                    if (!Ground(v.transform.position, pass, out var pos)) continue;
                    if (dYmax.TryGetValue(v, out var d) && d < cap) continue;
                    // The extraction-zone margin never drops below 4, however small the pass
                    // factor.
                    if (ExtractionZone.Inside(pos, Mathf.Max(4f, pullAway * livesMul[pass]))) continue;
                    var ok = true;
                    for (var i = 0; i < extractions.Length; i++)
                    {
                        // The 12 m limits around extractors and trucks are straight-line distances
                        // and stay fixed in every pass.
                        if (extractions[i] && Vector3.Distance(extractions[i].transform.position, pos) < 12f) { ok = false; break; }
                    }
                    if (ok)
                    {
                        for (var i = 0; i < trucks.Count; i++)
                        {
                            if (Vector3.Distance(trucks[i], pos) < 12f) { ok = false; break; }
                        }
                    }
                    if (ok)
                    {
                        for (var i = 0; i < others.Count; i++)
                        {
                            if (Vector3.Distance(others[i], pos) < Cfg.DistanceReapparition) { ok = false; break; }
                        }
                    }
                    if (!ok) continue;
                    // The 0.35 sphere matches the height Ground lifts the spot by, so a candidate
                    // is rejected when any physics-grabbable object already sits there.
                    if (Physics.OverlapSphere(pos, 0.35f, mask, QueryTriggerInteraction.Ignore).Length > 0) continue;
                    mins.Add(new KeyValuePair<ValuableVolume, Vector3>(v, pos));
                }

                while (spots.Count < count && mins.Count > 0)
                {
                    var scored = new List<KeyValuePair<float, int>>();
                    for (var i = 0; i < mins.Count; i++)
                    {
                        var pos = mins[i].Value;
                        var best = 9999f;
                        // Height differences are counted three times in total (once inside the
                        // distance and twice more), so spots on different floors count as farther
                        // apart.
                        for (var k = 0; k < spots.Count; k++) best = Mathf.Min(best, Vector3.Distance(spots[k], pos) + Mathf.Abs(spots[k].y - pos.y) * 2f);
                        for (var k = 0; k < doll.Count; k++) best = Mathf.Min(best, Vector3.Distance(doll[k], pos) + Mathf.Abs(doll[k].y - pos.y) * 2f);
                        // Candidates closer than the pass spacing to any chosen spot or free doll
                        // are dropped for this round only, since they stay in mins.
                        if (best < effSpacing) continue;
                        // Before anything is chosen, best stays 9999 and the score is random in 0
                        // to 100, so the first spot is random. After that, the farthest candidates
                        // score highest, with up to 15 percent jitter.
                        scored.Add(new KeyValuePair<float, int>((best >= 9999f ? UnityEngine.Random.Range(0f, 100f) : best) * UnityEngine.Random.Range(0.85f, 1.0f), i));
                    }
                    if (scored.Count == 0) break;
                    scored.Sort((a, b) => b.Key.CompareTo(a.Key));
                    // Picks at random among the top three scores rather than always the single
                    // best; the stored value is an index into mins.
                    var pick = scored[UnityEngine.Random.Range(0, Mathf.Min(3, scored.Count))].Value;
                    spots.Add(mins[pick].Value);
                    used.Add(mins[pick].Key);
                    mins.RemoveAt(pick);
                }
            }

            // Au depart, un bilan des distances a pied retenues.
            if (initial && spots.Count > 0)
            {
                var min = float.MaxValue;
                var sum = 0f;
                var n = 0;
                foreach (var v in used)
                {
                    // The summary only counts volumes whose walking distance was actually
                    // measured.
                    if (v && dYmax.TryGetValue(v, out var d) && d < 9000f) { min = Mathf.Min(min, d); sum += d; n++; }
                }
                if (n > 0) Plugin.Log.LogInfo($"Creature : orbes a {min:0} m minimum a pied de l'extracteur (moyenne {sum / n:0} m, seuil {tMin:0} m, le plus loin possible {dMax:0} m).");
            }

            return spots;
        }

        // Pose l'emplacement sur le sol du NavMesh et verifie la place autour.
        private static bool Ground(Vector3 spot, int pass, out Vector3 pos)
        {
            pos = spot;
            // Snaps to the NavMesh within 3 m, and rejects the spot if the NavMesh point lies more
            // than 0.3 above the volume.
            if (!NavMesh.SamplePosition(spot, out var nav, 3f, NavMesh.AllAreas)) return false;
            var p = nav.position;
            if (p.y > spot.y + 0.3f) return false;

            var def = LayerMask.GetMask("Default");
            // Looks for ground from 0.4 above down to 1.1 below the NavMesh point. If there is a
            // hit, the spot takes its height; if there is none, the NavMesh height is kept.
            if (Physics.Raycast(p + Vector3.up * 0.4f, Vector3.down, out var hit, 1.5f, def, QueryTriggerInteraction.Ignore))
            {
                if (p.y - hit.point.y > 0.5f) return false;   // le bord d'une falaise
                p.y = hit.point.y;
            }
            // Only passes 0 and 1 require about a metre of clear space overhead; later passes
            // accept low ceilings.
            if (pass < 2 && Physics.Raycast(p + Vector3.up * 0.15f, Vector3.up, 1.1f, def, QueryTriggerInteraction.Ignore)) return false;
            pos = p + Vector3.up * 0.35f;
            return true;
        }

        // La distance la plus courte entre un extracteur et la position, en
        // marchant. Sans chemin complet, on prend la distance directe x 1,4.
        private static float WalkFromExtraction(ExtractionPoint[] extractions, Vector3 pos)
        {
            // With no extractors at all, the result stays 9999, the value PickSpots treats as
            // unreachable.
            var best = 9999f;
            var posNav = NavMesh.SamplePosition(pos, out var npos, 2.5f, NavMesh.AllAreas);
            for (var i = 0; i < extractions.Length; i++)
            {
                var e = extractions[i];
                if (!e) continue;
                var direct = Vector3.Distance(e.transform.position, pos);
                // The straight-line distance times 1.4 is used whenever the position or the
                // extractor cannot be snapped to the NavMesh, or the path is incomplete.
                var walk = direct * 1.4f;
                if (posNav && NavMesh.SamplePosition(e.transform.position, out var npe, 4f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(npe.position, npos.position, NavMesh.AllAreas, walkPath)
                    && walkPath.status == NavMeshPathStatus.PathComplete)
                {
                    var len = 0f;
                    var corners = walkPath.corners;
                    for (var c = 1; c < corners.Length; c++) len += Vector3.Distance(corners[c - 1], corners[c]);
                    // The path length is the sum of its corner-to-corner segments, and it is never
                    // taken as shorter than the straight-line distance.
                    walk = Mathf.Max(len, direct);
                }
                best = Mathf.Min(best, walk);
            }
            return best;
        }
    }
}
