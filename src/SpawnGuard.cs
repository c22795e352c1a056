/*
 * Forbidden rejects a point inside the extraction zone with its grace period suspended, a point
 * within PadKeep horizontally and 5 m vertically of any pod, and a point in the same room as a
 * non-truck pod. SafePoint scans level path points for a NavMesh-snapped point that passes
 * Forbidden, preferring points far from other players. A Harmony postfix on Enemy.TeleportToPoint
 * runs only on the host. It checks where the creature's EnemyRobe landed and moves it to a
 * SafePoint when that spot is forbidden.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace NorteRix
{
    internal static class SpawnGuard
    {
        internal const float PadKeep = 9f;

        // Interdit : la zone d'extraction (sans délai de grâce), les abords d'un téléporteur et sa pièce.
        internal static bool Forbidden(Vector3 p)
        {
            // The grace value is set to -1 only for the Inside test and restored in finally, on
            // either return path or an exception.
            float kept = ExtractionZone.CircleGraceUntil;
            ExtractionZone.CircleGraceUntil = -1f;
            try { if (ExtractionZone.Inside(p, 3f)) return true; }
            finally { ExtractionZone.CircleGraceUntil = kept; }

            foreach (Telepods.Pod g in Telepods.Pods)
            {
                if (g == null) continue;
                Vector3 d = p - g.Pos;
                // For example, a pod 6 m away horizontally and 2 m below counts as too close.
                if (Mathf.Abs(d.y) < 5f && new Vector3(d.x, 0f, d.z).magnitude < PadKeep)
                    return true;
                // The room check applies only to pods outside the truck, and both rooms must be
                // found for a match.
                if (!g.Truck)
                {
                    UnityEngine.Object rp = Rooms.RoomOf(p, 0f);
                    UnityEngine.Object gp = Rooms.RoomOf(g.Pos + Vector3.up * 0.5f, 0f);
                    if (rp != null && gp != null && rp == gp) return true;
                }
            }
            return false;
        }

        // Alternative : point valide sur le NavMesh, loin des joueurs.
        internal static Vector3? SafePoint(Vector3 from, int creatureActor)
        {
            LevelGenerator lvl = LevelGenerator.Instance;
            // Returns null when there is no level or no path points.
            if (!lvl || lvl.LevelPathPoints == null) return null;

            var spots = new List<Vector3>();
            // Collects the positions of enabled players other than the creature's own actor.
            if (GameDirector.instance)
                foreach (PlayerAvatar pl in GameDirector.instance.PlayerList)
                    if (pl && !pl.isDisabled && Net.ActorOf(pl) != creatureActor)
                        spots.Add(pl.transform.position);

            Vector3? best = null;
            float bestScore = float.MinValue;
            foreach (LevelPoint lp in lvl.LevelPathPoints)
            {
                if (!lp || lp.Truck || lp.inStartRoom) continue;
                Vector3 cand = lp.transform.position;
                // Both the raw point and its NavMesh-snapped position must pass Forbidden.
                if (Forbidden(cand)) continue;
                if (!NavMesh.SamplePosition(cand, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) continue;
                if (Forbidden(hit.position)) continue;

                float nearest = float.MaxValue;
                foreach (Vector3 s in spots) nearest = Mathf.Min(nearest, Vector3.Distance(s, hit.position));
                // Points under 15 m from a player score below 40, while points 15 m or more from
                // every player score 100 to 125, so distant points always win. With no other
                // players, every point scores at least 100.
                float score = (nearest >= 15f ? 100f : nearest) + UnityEngine.Random.Range(0f, 25f);
                if (score > bestScore) { bestScore = score; best = hit.position; }
            }
            return best;
        }

        // Postfix sur TeleportToPoint : l'hôte remplace une destination interdite.
        [HarmonyPatch(typeof(Enemy), "TeleportToPoint")]
        private static class P_TeleportToPoint
        {
            private static void Postfix(Enemy __instance)
            {
                try
                {
                    CreatureManager g = CreatureManager.I;
                    // Acts only when the manager is active and this is the host or single-player.
                    if (g == null || !g.Active || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                    if (!__instance) return;
                    EnemyRobe grade = __instance.GetComponent<EnemyRobe>() ?? __instance.GetComponentInParent<EnemyRobe>();
                    // Only an EnemyRobe on the enemy or a parent is handled; when g.Monster is
                    // set, it must be that one.
                    if (!grade || (g.Monster && grade != g.Monster)) return;

                    // The landing spot is read from the NavMeshAgent's transform when there is
                    // one.
                    Vector3 dest = __instance.NavMeshAgent ? __instance.NavMeshAgent.transform.position : __instance.transform.position;
                    if (!Forbidden(dest)) return;

                    Vector3? alt = SpawnGuard.SafePoint(dest, g.CreatureActor);
                    if (!alt.HasValue)
                    {
                        Plugin.Log.LogWarning($"Creature : [Apparition] point refuse en {dest} (teleporteur/sanctuaire) mais aucun autre point sur");
                        return;
                    }
                    __instance.EnemyTeleported(alt.Value);
                    Plugin.Log.LogInfo($"Creature : [Apparition] point pres d'un teleporteur/sanctuaire refuse ({dest}) -> {alt.Value}");
                }
                catch (Exception e)
                {
                    // Exceptions are caught and reported here so they do not escape the patched
                    // method.
                    Safe.Report("Apparition de la Robe", e);
                }
            }
        }
    }
}
