using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // =====================================================================
    // Detection de salle par le jeu lui-meme : l'ensemble des boites des
    // RoomVolume du niveau (BoxCollider), recalcule a chaque nouveau
    // niveau genere. Un point est dans une salle ssi il est dans une de ces
    // boites. Truck exclu.
    // =====================================================================
    internal static class Rooms
    {
        private struct Box
        {
            public BoxCollider B;
            public Object Key;   // la salle : module parent, sinon le volume
        }

        private static readonly List<Box> boxes = new List<Box>();
        private static string level;

        private static void Refresh()
        {
            string lvl = CreatureManager.CurrentLevelId();
            // The cached list is kept while the level id is unchanged; an empty list is rebuilt on
            // every call.
            if (lvl == level && boxes.Count > 0) return;
            // Until generation finishes nothing is rebuilt, and lookups use whatever list is
            // cached.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
            level = lvl;
            boxes.Clear();
            // RoomVolume n'a pas de Bounds : les BoxCollider sont pris dans
            // ses enfants, volumes inactifs compris.
            foreach (var rv in Object.FindObjectsByType<RoomVolume>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!rv || rv.Truck) continue;
                // Boxes of one module share its key, so comparing keys tells whether two points
                // are in the same room.
                Object key = rv.Module ? (Object)rv.Module : rv;
                foreach (var bc in rv.GetComponentsInChildren<BoxCollider>(true))
                    if (bc) boxes.Add(new Box { B = bc, Key = key });
            }
        }

        internal static Object RoomOf(Vector3 p, float margin = 0f)
        {
            Refresh();
            foreach (var bz in boxes)
                if (bz.B && Contains(bz.B, p, margin)) return bz.Key;
            // Null means outside every box, or no boxes built yet.
            return null;
        }

        internal static void Clear() { boxes.Clear(); level = null; }

        private static bool Contains(BoxCollider b, Vector3 p, float margin)
        {
            var t = b.transform;
            // The point in the box's local frame, relative to its centre.
            Vector3 local = t.InverseTransformPoint(p) - b.center;
            var s = t.lossyScale;
            Vector3 half = b.size * 0.5f;
            // Margin is in world units; dividing by the axis scale converts it to local units.
            // Example: scale 2, margin 0.5 gives 0.25 local. The 0.001 floor avoids division by
            // zero on a flat axis.
            return Mathf.Abs(local.x) <= half.x + margin / Mathf.Max(0.001f, Mathf.Abs(s.x))
                && Mathf.Abs(local.y) <= half.y + margin / Mathf.Max(0.001f, Mathf.Abs(s.y))
                && Mathf.Abs(local.z) <= half.z + margin / Mathf.Max(0.001f, Mathf.Abs(s.z));
        }

        // Empreinte au sol des boites (pour les tests visuels : base du brouillard)
        internal struct Foot { public Vector3 A, B, C, D; public float Y; }
        internal static List<Foot> Footprints()
        {
            Refresh();
            var outl = new List<Foot>();
            foreach (var bz in boxes)
            {
                var bc = bz.B;
                if (!bc) continue;
                var t = bc.transform;
                Vector3 sc = t.lossyScale;
                Vector3 c = t.TransformPoint(bc.center);
                // Extents follow the transform's right and forward, so rotated boxes keep their
                // shape. Abs absorbs mirrored scale.
                Vector3 right = t.right * (Mathf.Abs(bc.size.x * sc.x) * 0.5f);
                Vector3 fwd   = t.forward * (Mathf.Abs(bc.size.z * sc.z) * 0.5f);
                // The corners sit at centre height; Y carries the height of the bottom face.
                float y = c.y - Mathf.Abs(bc.size.y * sc.y) * 0.5f;
                outl.Add(new Foot { A = c - right - fwd, B = c + right - fwd, C = c + right + fwd, D = c - right + fwd, Y = y });
            }
            return outl;
        }
    }
}
