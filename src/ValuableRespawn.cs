using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    // =====================================================================
    // Reapparition des objets detruits (case "ReapparitionObjets")
    // On note les ValuableObject detruits (casses, detruits par le
    // monstre...). Apres une pause, on respawn le meme objet en un endroit
    // eloigne des joueurs.
    // =====================================================================
    internal class ValuableRespawn
    {
        // Un objet a refaire apparaitre
        private struct Pending
        {
            /// <summary>
            /// Prefab name with "(Clone)" removed, matched against PrefabName in FindPrefab.
            /// </summary>
            public string Name;
            public ValuableVolume.Type Type;
            /// <summary>
            /// Time.time when the entry becomes due; pushed back 5 s after each failed attempt.
            /// </summary>
            public float At;
        }

        /// <summary>
        /// Order is not kept: Update walks it backwards and re-appends retries at the end.
        /// </summary>
        private readonly List<Pending> queue = new List<Pending>();

        // Vide la file (quand on quitte le lobby)
        internal void Clear() { queue.Clear(); }

        // true si l'objet a ete banque (engage dans l'extraction, dans une
        // zone d'extraction ou pose sur la pyre). Pyre morte : rien n'est
        // considere comme banque.
        internal static bool IsBanked(PhysGrabObject pgo)
        {
            if (!pgo) return false;
            // While the pyre is dead even objects sitting on it or in extraction count as
            // unbanked.
            if (Desertion.PyreDead) return false;
            var vo = pgo.GetComponent<ValuableObject>();
            if (vo && vo.committedToExtraction) return true;
            if (pgo.roomVolumeCheck && pgo.roomVolumeCheck.inExtractionPoint) return true;
            // Prefers the rigidbody's centre of mass, since the transform pivot can sit off the
            // visible object.
            return Pyre.OnPyre(pgo.rb ? pgo.rb.worldCenterOfMass : pgo.transform.position);
        }

        // Appele quand un ValuableObject est detruit : on memorise pour recreer.
        internal void OnValuableDestroyed(ValuableObject vo)
        {
            if (!vo) return;
            if (!Cfg.ReapparitionObjets.B) return;
            var n = vo.gameObject.name;
            // Les joueurs-poupees ne reapparaissent jamais comme objets.
            if (n == "CreatureBoule" || n == "CreatureVeilleur" || n == "CreatureCrucifix" || n == "CreatureMembre") return;
            // Orbs are skipped only in doll mode; otherwise they are queued and recreated through
            // Orbs.Respawn.
            if (Dolls.Enabled && Orbs.IsOrb(n)) return;     // les orbes sont gerees a part

            // For example "Vase(Clone)" becomes "Vase", the form PrefabName uses.
            string name = n.Replace("(Clone)", "").Trim();
            queue.Add(new Pending
            {
                Name = name,
                Type = vo.volumeType,
                At = Time.time + (float)Cfg.DelaiReapparition
            });
        }

        // Appele chaque Update : respawn les objets dont le delai est passe.
        internal void Update(CreatureManager m)
        {
            if (queue.Count == 0) return;
            // Nothing is spawned before the level exists; due entries simply wait in the queue.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;

            // Walking backwards keeps RemoveAt from skipping entries, and a re-appended retry
            // lands past i, so it is not tried again in the same pass.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (Time.time < queue[i].At) continue;
                var p = queue[i];
                queue.RemoveAt(i);
                // Pending is a struct, so p is a copy; changing At and re-adding is what schedules
                // the retry. An entry that never succeeds is retried every 5 s indefinitely.
                if (!TrySpawn(m, p)) { p.At = Time.time + 5f; queue.Add(p); }
            }
        }

        private bool TrySpawn(CreatureManager m, Pending p)
        {
            // Reapparition d'une orbe (mode orbes) : on recree l'orbe seule.
            if (Orbs.IsOrb(p.Name))
            {
                // An orb that cannot be placed yet is kept and retried later.
                if (!Orbs.Respawn(m, p.Name)) return false;
                Net.Send(183, new object[] { Dolls.Enabled
                    ? "Une poupee est reapparue quelque part..."
                    : "Une orbe est reapparue quelque part...",
                    4f }, -1, true);
                return true;
            }

            var pref = FindPrefab(p.Name);
            if (pref == null)
            {
                // Objet inconnu du jeu -> on abandonne
                Plugin.Log.LogWarning($"Creature : objet '{p.Name}' introuvable, pas de reapparition.");
                // Returning true drops the entry for good. This also happens when ValuableDirector
                // is absent, because FindPrefab then returns null.
                return true;
            }

            var vol = PickVolume(m, p.Type);
            // Returning false makes Update retry the same entry in 5 s.
            if (!vol) return false; // pas de place maintenant, on reessaie plus tard

            GameObject go;
            // In multiplayer the object is created as a Photon room object from its resource path,
            // so it belongs to the room rather than to one player. Solo uses the prefab directly.
            if (Net.Multi)
                go = PhotonNetwork.InstantiateRoomObject(
                    pref.ResourcePath, vol.transform.position, vol.transform.rotation, 0);
            else
                go = UnityEngine.Object.Instantiate(
                    pref.Prefab, vol.transform.position, vol.transform.rotation);

            if (go)
            {
                var vo = go.GetComponent<ValuableObject>();
                if (vo) vo.DollarValueSetLogic();
                // On ne dit pas quel objet : le joueur doit le chercher
                Net.Send(183, new object[] { "Un objet de valeur est reapparu quelque part...", 4f },
                    -1, true);
                Plugin.Log.LogInfo($"Creature : '{p.Name}' reapparu.");
            }
            return true;
        }

        // Retrouve le prefab d'un objet precieux par son nom
        private static PrefabRef FindPrefab(string name)
        {
            // Searches every size list, and the first name match wins.
            var vd = ValuableDirector.instance;
            if (!vd) return null;
            var lists = new[] {
                vd.tinyValuables, vd.smallValuables, vd.mediumValuables,
                vd.bigValuables, vd.wideValuables, vd.tallValuables, vd.veryTallValuables };
            foreach (var list in lists)
            {
                if (list == null) continue;
                foreach (var r in list)
                    if (r != null && r.PrefabName == name) return r;
            }
            return null;
        }

        // Choisit une salle du bon format, loin des joueurs ET du monstre
        private static ValuableVolume PickVolume(CreatureManager m, ValuableVolume.Type type)
        {
            var all = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
            var good = new List<ValuableVolume>();

            // Positions a eviter : les joueurs (hors createur) + le monstre
            var avoid = new List<Vector3>();
            if (GameDirector.instance)
            {
                foreach (var p in GameDirector.instance.PlayerList)
                {
                    // Disabled players and the creature's own player are not avoided.
                    if (p && !p.isDisabled && Net.ActorOf(p) != m.CreatureActor)
                        avoid.Add(p.transform.position);
                }
            }
            // The monster is avoided only while it is present.
            if (m.MonsterPresent) avoid.Add(m.Monster.transform.position);

            var exits = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            int objLayer = LayerMask.GetMask("PhysGrabObject");

            foreach (var v in all)
            {
                // Only volumes of the original size type are used, so the object fits its slot.
                if (!v || v.VolumeType != type) continue;
                var pos = v.transform.position;
                bool ok = true;
                foreach (var a in avoid)
                    if (Vector3.Distance(a, pos) < (float)Cfg.DistanceReapparition) { ok = false; break; }
                // Pas dans une zone d'extraction (l'objet y serait banque)
                if (ok)
                    foreach (var ex in exits)
                        if (ex && Vector3.Distance(ex.transform.position, pos) < 8f) { ok = false; break; }
                // Volume de salle libre (pas deja occupe par un objet)
                if (ok && Physics.OverlapSphere(pos, 0.4f, objLayer, QueryTriggerInteraction.Ignore).Length > 0)
                    ok = false;
                if (ok) good.Add(v);
            }

            if (good.Count == 0) return null;
            // Range with int arguments excludes the upper bound, so every index up to Count-1 can
            // be picked.
            return good[UnityEngine.Random.Range(0, good.Count)];
        }
    }
}
