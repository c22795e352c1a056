using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace NorteRix;

// Où le Creature n'a pas le droit d'aller.
//
// On construit la zone d'extraction à partir des volumes de salle : les
// RoomVolume marqués Extraction, ceux qui contiennent un extracteur, et les
// autres volumes de leurs modules au même étage, plus les salles des
// téléporteurs. Deux usages :
//  - bloquer le Creature quand la règle est cochée (ExtractionWall, Clamp) ;
//  - fournir les volumes de la salle (Volumes).
internal static class ExtractionZone
{
    private static string level;
    private static readonly List<BoxCollider> boxes = new List<BoxCollider>();
    private static readonly List<Collider> others = new List<Collider>();
    private static readonly List<Vector3> fallback = new List<Vector3>();
    private static float refreshTimer;
    // Bande verticale de l'étage des extracteurs (avec marge) : un volume hors
    // de cette bande ne compte pas.
    private static float bandLo = float.NegativeInfinity;
    private static float bandHi = float.PositiveInfinity;
    // Incrémenté quand l'ensemble des volumes retenus change.
    internal static int Revision;
    private static int lastSig = -1;

    /// <summary>
    /// This is per thread, so InsideNoCircle on one thread does not hide circles from another.
    /// </summary>
    [System.ThreadStatic] private static bool IgnoreCircles;
    internal static float CircleGraceUntil = -1f;
    /// <summary>
    /// This forces a rebuild on the next query.
    /// </summary>
    internal static void Invalidate() { refreshTimer = 0f; }

    internal struct Vol
    {
        public Vector3 C, X, Y, Z, Half;
    }

    /// <summary>
    /// This is false while the config entry is missing or the barriers are down.
    /// </summary>
    internal static bool Forbids => Cfg.SalleExtractionInterdite != null && Cfg.SalleExtractionInterdite.B && !Desertion.BarriersDown;

    internal static bool InsideNoCircle(Vector3 p, float margin)
    {
        IgnoreCircles = true;
        // finally restores the flag even if Inside throws.
        try { return Inside(p, margin); }
        finally { IgnoreCircles = false; }
    }

    // Le cercle de téléporteur qui contient p, avec son centre et son rayon.
    internal static bool InCircle(Vector3 p, float margin, out Vector3 c, out float r)
    {
        c = Vector3.zero; r = 0f;
        foreach (var b in Telepods.CircleBoxes)
        {
            if (!b) continue;
            var t = b.transform;
            var local = t.InverseTransformPoint(p) - b.center;
            // This is the same cylinder test as BoxContains, but IgnoreCircles and the grace delay
            // never skip it.
            var rad = b.size.x * 0.5f + Mathf.Min(margin, 0.2f);
            if (Mathf.Abs(local.y) > b.size.y * 0.5f + margin) continue;
            if (local.x * local.x + local.z * local.z <= rad * rad)
            {
                c = t.TransformPoint(b.center); r = rad; return true;
            }
        }
        return false;
    }

    private static void Refresh()
    {
        var id = CreatureManager.CurrentLevelId();
        refreshTimer -= Time.deltaTime;
        // A rebuild happens on a level change, after Invalidate, or when the 10 s countdown runs
        // out. The countdown drops by Time.deltaTime on every call.
        if (id == level && refreshTimer > 0f) return;
        bool levelChanged = id != level;
        level = id;
        refreshTimer = 10f;

        boxes.Clear();
        others.Clear();
        fallback.Clear();

        var rooms = Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Salles marquées Extraction (hors extracteurs écartés) et leurs modules.
        var extModules = new HashSet<Module>();
        var extSpace = new HashSet<RoomVolume>();
        foreach (var rv in rooms)
        {
            if (!rv || !rv.Extraction) continue;
            if (ExtraExtractors.IsCulled(rv)) continue;
            extSpace.Add(rv);
            if (rv.Module) extModules.Add(rv.Module);
        }
        var points = new List<Vector3>();
        foreach (var p in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
        {
            if (!p) continue;
            // Points sit 0.5 m up so the containment tests land inside the room; floor heights
            // subtract it back.
            points.Add(p.transform.position + Vector3.up * 0.5f);
        }
        // Bande calée sur les extracteurs seuls.
        bandLo = float.NegativeInfinity;
        bandHi = float.PositiveInfinity;
        if (points.Count > 0)
        {
            // For example, extractors on floors at 10 and 14 give a band from 6.5 to 19.
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            foreach (var q in points) { lo = Mathf.Min(lo, q.y - 0.5f); hi = Mathf.Max(hi, q.y - 0.5f); }
            // Descente : 3,5 m sous l'étage le plus bas ; remontée : 5 m au-dessus du plus haut.
            bandLo = lo - 3.5f;
            bandHi = hi + 5f;
        }
        // Salles non marquées qui contiennent un extracteur : prises aussi, avec leur module.
        foreach (var rv in rooms)
        {
            // Marked rooms were already taken above, and the truck is never included.
            if (!rv || rv.Truck || rv.Extraction) continue;
            foreach (var bc in rv.GetComponentsInChildren<BoxCollider>(true))
            {
                bool touches = false;
                foreach (var p in points)
                {
                    if (BoxContains(bc, p, 0f)) { touches = true; break; }
                }
                if (!touches) continue;
                extSpace.Add(rv);
                // One matching box is enough for the whole room.
                if (!rv.Module) break;
                extModules.Add(rv.Module);
                break;
            }
        }
        foreach (var rv in rooms)
        {
            if (!rv || rv.Truck) continue;
            // Rooms taken directly are never filtered by floor. skippedFloors only counts during a
            // refresh that follows a level change.
            if (!extSpace.Contains(rv) && !(rv.Module && extModules.Contains(rv.Module))) continue;
            // Retenu par son module seul, mais à un autre étage que les extracteurs : écarté.
            if (!extSpace.Contains(rv) && !SameFloor(rv, points)) { if (levelChanged) skippedFloors++; continue; }
            foreach (var c in rv.GetComponentsInChildren<Collider>(true))
            {
                if (c is BoxCollider bc) boxes.Add(bc);
                else if (c) others.Add(c);
            }
        }
        // This is measured before the telepod rooms are added, so those rooms never turn off the
        // fallback.
        bool noVolume = boxes.Count == 0 && others.Count == 0;
        // Salles des téléporteurs.
        foreach (var b in Telepods.RoomBoxes) if (b) boxes.Add(b);

        // Revision follows the counts only. For example, 3 boxes and 1 other give 94, and swapping
        // volumes while the counts stay equal keeps the same Revision.
        int sig = boxes.Count * 31 + others.Count;
        if (sig != lastSig) { lastSig = sig; Revision++; }

        // Sans aucun volume de salle : repli sur un rayon autour de chaque extracteur.
        if (noVolume)
        {
            foreach (var p in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                if (!p) continue;
                fallback.Add(p.transform.position);
            }
        }

        if (levelChanged)
        {
            var sb = new List<string>();
            foreach (var b in boxes)
            {
                if (!b) continue;
                sb.Add(Vector3.Scale(b.size, b.transform.lossyScale).ToString("0.0") + (b.enabled ? "" : " (desactive)"));
            }
            foreach (var c in others) if (c) sb.Add(c.bounds.size.ToString("0.0"));
            int allPoints = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length;
            Plugin.Log.LogInfo(string.Format(
                "Creature : salle(s) d'extraction interdite(s) : {0} volume(s) [{1}] pour {2} extracteur(s){3}{4}",
                boxes.Count + others.Count, string.Join(" ", sb), allPoints,
                fallback.Count > 0 ? ", repli sur " + fallback.Count + " rayon(s) de 5 m" : "",
                skippedFloors > 0 ? string.Format(", {0} volume(s) d'un autre etage du module ignore(s)", skippedFloors) : ""));
            skippedFloors = 0;
        }
    }

    // Un point compte dans un volume s'il est dans la bande de l'étage des
    // extracteurs ; les salles des téléporteurs n'ont pas de bande.
    private static int skippedFloors;
    private static bool InBand(BoxCollider b, Vector3 p, float margin)
    {
        // Telepod room boxes pass at any height.
        return Telepods.RoomBoxes.Contains(b) || (p.y >= bandLo - margin && p.y <= bandHi + margin);
    }

    // Une salle n'appartient à la zone que si l'un de ses volumes chevauche
    // l'étage d'un extracteur (±3,5 m).
    private static bool SameFloor(RoomVolume rv, List<Vector3> points)
    {
        // With no extractors there is no floor to compare against, so every module room passes.
        if (points.Count == 0) return true;
        bool any = false;
        foreach (var b in rv.GetComponentsInChildren<BoxCollider>(true))
        {
            if (!b) continue;
            any = true;
            // Enveloppe verticale de la boîte orientée, pas l'AABB monde.
            var vb = ToVol(b);
            // This is the vertical half-extent of the rotated box: each axis adds its y component
            // times its half size.
            float hy = Mathf.Abs(vb.Y.y) * vb.Half.y + Mathf.Abs(vb.X.y) * vb.Half.x + Mathf.Abs(vb.Z.y) * vb.Half.z;
            float blo = vb.C.y - hy, bhi = vb.C.y + hy;
            // The box must overlap the extractor floor ±3.5 m; the points carry +0.5 m, which is
            // removed here.
            foreach (var q in points)
                if (bhi >= q.y - 0.5f - 3.5f && blo <= q.y - 0.5f + 3.5f) return true;
        }
        return !any;   // pas de volume : on laisse passer
    }

    // Dans n'importe quel volume de la zone, salles des téléporteurs comprises.
    internal static bool Inside(Vector3 p, float margin)
    {
        Refresh();
        foreach (var b in boxes)
            if (b && InBand(b, p, margin) && BoxContains(b, p, margin)) return true;
        return InsideOthers(p, margin);
    }

    // Comme Inside, sans les salles des téléporteurs.
    internal static bool InsideExtraction(Vector3 p, float margin = 0f)
    {
        Refresh();
        foreach (var b in boxes)
            if (b && !Telepods.RoomBoxes.Contains(b) && InBand(b, p, margin) && BoxContains(b, p, margin)) return true;
        return InsideOthers(p, margin);
    }

    /// <summary>
    /// This gives world-space centre, axes and half sizes, with the scale sign dropped.
    /// </summary>
    internal static Vol ToVol(BoxCollider b)
    {
        var tr = b.transform;
        var ls = tr.lossyScale;
        return new Vol {
            C = tr.TransformPoint(b.center),
            X = tr.right, Y = tr.up, Z = tr.forward,
            Half = new Vector3(Mathf.Abs(b.size.x * ls.x), Mathf.Abs(b.size.y * ls.y), Mathf.Abs(b.size.z * ls.z)) * 0.5f,
        };
    }

    internal static bool BoxHas(BoxCollider b, Vector3 p, float margin) => b && BoxContains(b, p, margin);

    private static bool InsideOthers(Vector3 p, float margin)
    {
        foreach (var c in others)
        {
            if (!c) continue;
            var b = c.bounds;
            // Expand grows the total size, so doubling the margin adds it on each side.
            b.Expand(margin * 2f);
            if (b.Contains(p)) return true;
        }
        foreach (var f in fallback)
        {
            // The fallback is a 5 m sphere around each extractor, widened by margin.
            if (Vector3.Distance(f, p) <= 5f + margin) return true;
        }
        return false;
    }

    // Dans la boîte orientée, marge ramenée à l'échelle locale. Un cercle de
    // téléporteur se teste comme un cylindre ; il est ignoré sur demande ou
    // pendant le délai de grâce.
    private static bool BoxContains(BoxCollider b, Vector3 p, float margin)
    {
        var tr = b.transform;
        var l = tr.InverseTransformPoint(p) - b.center;
        var ls = tr.lossyScale;
        var half = b.size * 0.5f;
        if (Telepods.CircleBoxes.Contains(b))
        {
            // Circles are ignored while InsideNoCircle runs and until CircleGraceUntil.
            if (IgnoreCircles || Time.time < CircleGraceUntil) return false;
            // The vertical axis takes the full margin, while the radius takes at most 0.2 m.
            float rad = half.x + Mathf.Min(margin, 0.2f);
            return Mathf.Abs(l.y) - (half.y + margin) <= 0 && l.x * l.x + l.z * l.z <= rad * rad;
        }
        // Margin is in world metres, so it is divided by scale to get local units. The 0.001 floor
        // keeps a zero scale from dividing by zero.
        return Mathf.Abs(l.x) <= half.x + margin / Mathf.Max(0.001f, Mathf.Abs(ls.x))
            && Mathf.Abs(l.y) <= half.y + margin / Mathf.Max(0.001f, Mathf.Abs(ls.y))
            && Mathf.Abs(l.z) <= half.z + margin / Mathf.Max(0.001f, Mathf.Abs(ls.z));
    }

    internal static List<Vol> Volumes() => Volumes(false);

    // Une copie par appel. Avec onlyExtraction, sans les salles des téléporteurs.
    internal static List<Vol> Volumes(bool onlyExtraction)
    {
        Refresh();
        // Each call returns a new list, so callers may keep or change it.
        var v = new List<Vol>();
        foreach (var b in boxes)
        {
            if (!b) continue;
            if (onlyExtraction && Telepods.RoomBoxes.Contains(b)) continue;
            var tr = b.transform;
            var ls = tr.lossyScale;
            v.Add(new Vol {
                C = tr.TransformPoint(b.center),
                X = tr.right, Y = tr.up, Z = tr.forward,
                Half = new Vector3(Mathf.Abs(b.size.x * ls.x), Mathf.Abs(b.size.y * ls.y), Mathf.Abs(b.size.z * ls.z)) * 0.5f,
            });
        }
        return v;
    }

    // Paroi la plus proche (dans le plan horizontal) d'un volume dont p est
    // dehors, et sa normale sortante, pour le mur visible.
    internal static bool NearestWall(Vector3 p, float margin, out Vector3 point, out Vector3 normal, out float dist)
    {
        Refresh();
        point = normal = Vector3.zero;
        dist = float.MaxValue;
        bool any = false;

        foreach (var b in boxes)
        {
            // The band is checked 0.5 m wider than for containment, so the wall can show slightly
            // outside the band.
            if (!b || !InBand(b, p, margin + 0.5f)) continue;
            var t = b.transform;
            var ls = t.lossyScale;
            var half = new Vector3(Mathf.Abs(b.size.x * ls.x), Mathf.Abs(b.size.y * ls.y), Mathf.Abs(b.size.z * ls.z)) * 0.5f
                     + Vector3.one * margin;
            var c = t.TransformPoint(b.center);
            var x = t.right; var y = t.up; var z = t.forward;

            var d = p - c;
            float ax = Vector3.Dot(d, x), ay = Vector3.Dot(d, y), az = Vector3.Dot(d, z);
            // Hors de la hauteur du volume (étage voisin), ou déjà dedans : ignoré.
            if (Mathf.Abs(ay) > half.y + 0.5f) continue;
            // Horizontally inside the expanded box there is no outside wall to show.
            if (Mathf.Abs(ax) <= half.x && Mathf.Abs(az) <= half.z) continue;

            var cx = Mathf.Clamp(ax, -half.x, half.x);
            var cz = Mathf.Clamp(az, -half.z, half.z);
            // This is horizontal distance only, measured to the margin-expanded box.
            var dist2 = Mathf.Sqrt((ax - cx) * (ax - cx) + (az - cz) * (az - cz));
            if (dist2 >= dist) continue;

            dist = dist2;
            // The face that p lies furthest beyond wins; y is dropped so the wall stays upright.
            normal = Mathf.Abs(ax) - half.x > Mathf.Abs(az) - half.z ? x * Mathf.Sign(ax) : z * Mathf.Sign(az);
            normal.y = 0f;
            // If the chosen axis is vertical on a tilted box, no horizontal part remains and
            // forward is used instead.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.forward;
            point = c + x * cx + y * Mathf.Clamp(ay, -half.y, half.y) + z * cz;
            any = true;
        }
        return any;
    }

    // Retient le mouvement du Creature pour qu'il n'entre pas dans la zone.
    //  - déjà dedans, ou pas qui reste dehors : mouvement libre ;
    //  - sinon, on garde le seul axe X ou Z qui reste dehors (il glisse le long
    //    du mur) ;
    //  - sinon, on essaie un pas de biais à droite et à gauche, raccourci selon
    //    l'angle ;
    //  - s'il n'y en a aucun, il ne bouge pas.
    internal static Vector3 Clamp(Vector3 from, Vector3 step, float margin)
    {
        // Already inside means movement is free, so the creature can walk out.
        if (Inside(from, margin)) return step;
        if (!Inside(from + step, margin)) return step;

        var x = new Vector3(step.x, 0, 0);
        // X is tried before Z, so when both stay outside the slide follows X.
        if (x.sqrMagnitude > 1e-6f && !Inside(from + x, margin)) return x;

        var z = new Vector3(0, 0, step.z);
        if (z.sqrMagnitude > 1e-6f && !Inside(from + z, margin)) return z;

        // -a is tried before +a at each angle, and the first step that stays outside wins.
        foreach (var a in new[] { 20f, 40f, 60f, 80f, 100f })
        {
            for (int s = -1; s <= 1; s += 2)
            {
                // The step is shortened by cos(angle) but never below 0.35: at 20° it keeps 0.94
                // of the step, and at 80° or 100° it keeps 0.35.
                var v = Quaternion.Euler(0, a * s, 0) * step * Mathf.Max(0.35f, Mathf.Cos(a * Mathf.Deg2Rad));
                if (!Inside(from + v, margin)) return v;
            }
        }
        return Vector3.zero;
    }
}
