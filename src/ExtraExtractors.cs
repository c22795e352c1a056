using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // Extracteurs en trop : pendant une manche Creature, un seul extracteur reste, donc un seul
    // bucher. Les autres sont desactives (leur objet entier : plus d'extraction, plus de bucher,
    // Pyre retire celui deja construit) et leur salle sort de la zone d'extraction
    // (ExtractionZone les saute). On garde l'extracteur le plus proche du camion : la carte est
    // la meme sur toutes les machines, donc le choix aussi, sans reseau. Tout est rendu a la fin
    // de la manche ou au changement de niveau.
    internal static class ExtraExtractors
    {
        private sealed class Culled
        {
            public ExtractionPoint E;
            public bool WasActive;
        }

        private static readonly List<Culled> culled = new List<Culled>();
        private static readonly HashSet<RoomVolume> rooms = new HashSet<RoomVolume>();
        private static string level;
        private static float scanT;

        internal static bool IsCulled(ExtractionPoint e)
        {
            if (!e) return false;
            foreach (var c in culled) if (c.E == e) return true;
            return false;
        }

        /// <summary>Salle d'un extracteur ecarte : elle ne compte plus comme salle d'extraction.</summary>
        internal static bool IsCulled(RoomVolume rv) => rv && rooms.Contains(rv);

        internal static void Update(CreatureManager m)
        {
            string id = CreatureManager.CurrentLevelId();
            bool want = m.Active && id == m.LevelId && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
            if (!want)
            {
                if (culled.Count > 0 || rooms.Count > 0) RestoreAll();
                level = null;
                return;
            }
            // nouveau niveau : on repart de zero, tout de suite
            if (id != level) { RestoreAll(); level = id; scanT = 0f; }

            // toutes les 2 s : un extracteur apparu apres coup est ecarte a son tour
            scanT -= Time.deltaTime;
            if (scanT > 0f) return;
            scanT = 2f;
            Cull();
        }

        private static void Cull()
        {
            // objets actifs seulement : ceux deja ecartes ne reviennent pas ici
            var eps = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            var live = new List<ExtractionPoint>();
            foreach (var e in eps) if (e && !IsCulled(e)) live.Add(e);
            if (live.Count <= 1) return;

            bool hasTruck = TruckPos(out Vector3 truck);
            ExtractionPoint keep = null;
            foreach (var e in live)
                if (keep == null || Better(e.transform.position, keep.transform.position, hasTruck, truck)) keep = e;

            var keepModule = keep.GetComponentInParent<Module>(true);
            var keepP = keep.transform.position + Vector3.up * 0.5f;
            var all = Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var e in live)
            {
                if (e == keep) continue;
                // les salles d'abord : l'objet desactive, ses enfants le seraient aussi
                var module = e.GetComponentInParent<Module>(true);
                var p = e.transform.position + Vector3.up * 0.5f;
                foreach (var rv in all)
                {
                    if (!rv || rv.Truck || rooms.Contains(rv)) continue;
                    if (OwnRoom(rv, e, module, keep, keepModule, p, keepP)) rooms.Add(rv);
                }
                culled.Add(new Culled { E = e, WasActive = e.gameObject.activeSelf });
                e.gameObject.SetActive(false);
                Plugin.Log.LogInfo($"Creature : [Extracteurs] extracteur en trop ecarte ({e.transform.position}), garde celui de {keep.transform.position}");
            }
            Plugin.Log.LogInfo($"Creature : [Extracteurs] {culled.Count} extracteur(s) ecarte(s), {rooms.Count} salle(s) hors de la zone d'extraction");
            ExtractionZone.Invalidate();
        }

        /// <summary>
        /// La salle de l'extracteur e : sous lui ou sous sa zone de depot, dans son module, ou une
        /// boite qui le contient ; jamais une salle qui tient aussi l'extracteur garde.
        /// </summary>
        private static bool OwnRoom(RoomVolume rv, ExtractionPoint e, Module module, ExtractionPoint keep, Module keepModule, Vector3 p, Vector3 keepP)
        {
            var boxes = rv.GetComponentsInChildren<BoxCollider>(true);
            if (rv.transform.IsChildOf(keep.transform)) return false;
            foreach (var b in boxes)
                if (ExtractionZone.BoxHas(b, keepP, 0f)) return false;
            if (rv.transform.IsChildOf(e.transform)) return true;
            if (e.roomVolume && (rv.gameObject == e.roomVolume || rv.transform.IsChildOf(e.roomVolume.transform))) return true;
            if (module && rv.Module == module && module != keepModule) return true;
            foreach (var b in boxes)
                if (ExtractionZone.BoxHas(b, p, 0f)) return true;
            return false;
        }

        /// <summary>Plus pres du camion ; sans camion, le plus petit x puis z (meme ordre partout).</summary>
        private static bool Better(Vector3 a, Vector3 b, bool hasTruck, Vector3 truck)
        {
            if (hasTruck)
            {
                float da = (a - truck).sqrMagnitude, db = (b - truck).sqrMagnitude;
                if (Mathf.Abs(da - db) > 0.01f) return da < db;
            }
            if (Mathf.Abs(a.x - b.x) > 0.01f) return a.x < b.x;
            return a.z < b.z;
        }

        /// <summary>Centre des salles du camion, sinon des points de depart du niveau.</summary>
        private static bool TruckPos(out Vector3 pos)
        {
            pos = Vector3.zero;
            int n = 0;
            foreach (var rv in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (rv && rv.Truck) { pos += rv.transform.position; n++; }
            if (n == 0 && LevelGenerator.Instance && LevelGenerator.Instance.LevelPathPoints != null)
                foreach (var lp in LevelGenerator.Instance.LevelPathPoints)
                    if (lp && (lp.Truck || lp.inStartRoom)) { pos += lp.transform.position; n++; }
            if (n == 0) return false;
            pos /= n;
            return true;
        }

        private static void RestoreAll()
        {
            foreach (var c in culled)
                if (c.E) c.E.gameObject.SetActive(c.WasActive);
            if (culled.Count > 0) Plugin.Log.LogInfo($"Creature : [Extracteurs] {culled.Count} extracteur(s) rendu(s)");
            culled.Clear();
            rooms.Clear();
            ExtractionZone.Invalidate();
        }
    }
}
