/*
 * Replaces each extraction point with a procedurally built bonfire and places a holy-water font
 * beside it. The extractor's renderers, colliders, lights and canvases are hidden, but its deposit
 * zone stays active. Update drives everything: every two seconds it scans extractors, builds or
 * removes sites and re-hides extractors, then builds fonts from fontData and animates fires, water
 * and ash piles. fontData stays null until HostEnsure (on the host) or OnSync sets it, and several
 * queries read null as "not decided yet". Extinguish and BeginCollapse start the timed death and
 * collapse of every bonfire; Clear, run on level change, undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NorteRix
{
    // Un bucher construit a la place de chaque extracteur (l'extracteur est cache,
    // rendu + collisions), et un benitier d'eau benite a cote : l'hote choisit les
    // places des benitiers et les partage, chacun les construit chez lui.
    static class Pyre
    {
        /// <summary>
        /// Basin radius: the horizontal reach in Dipped, the spread of glints and bubbles, and the
        /// distance of the flatness probes when a font spot is chosen.
        /// </summary>
        internal const float BasinR = 0.42f;
        /// <summary>
        /// Water surface height above a font's stored base point; WaterY and every water test add
        /// it, so a font based at y 2.0 has its water at 2.885.
        /// </summary>
        internal const float WaterH = 0.885f;

        /// <summary>
        /// Id of the level the current sites belong to; Update clears everything as soon as
        /// CurrentLevelId returns something else.
        /// </summary>
        static string level;
        /// <summary>
        /// scanT counts down to the next extractor scan, hintT is the earliest time LocalHint may
        /// speak again, and hostTryAt is the earliest time HostEnsure may search again.
        /// </summary>
        static float scanT, hintT, hostTryAt;
        // Positions des benitiers (x, y, z, yaw), partagees par toute la session.
        static float[] fontData;
        /// <summary>
        /// Built once by QuadMesh and shared by every monitor screen; DontSave keeps it out of
        /// scene saving.
        /// </summary>
        static Mesh quadMesh;
        /// <summary>
        /// Cached result of Shader.Find so Std looks the shader up only once.
        /// </summary>
        static Shader standard;
        /// <summary>
        /// Reused property block, so Tint allocates nothing per renderer.
        /// </summary>
        static MaterialPropertyBlock tintMpb;

        /// <summary>
        /// Extra height above a site's Top that still counts as standing on the bonfire in OnPyre.
        /// </summary>
        const float CircHalt = 1.8f;
        /// <summary>
        /// True when p lies inside the hearth cylinder of a built site: horizontally within Hearth
        /// of the center, vertically from 0.3 m below the floor up to CircHalt above the boards.
        /// Example with Hearth 1.25, Y 0, Top 0.709: a point 1 m out at height 2.4 is inside, and
        /// at 2.6 it is not, since the limit is 2.509. Sites whose build left no Root are skipped.
        /// </summary>
        internal static bool OnPyre(Vector3 p)
        {
            foreach (var s in sites)
            {
                if (!s.Root) continue;
                float dx = p.x - s.C.x, dz = p.z - s.C.z;
                if (dx * dx + dz * dz > s.Hearth * s.Hearth) continue;
                if (p.y < s.Y - 0.3f || p.y > s.Top + CircHalt) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only for a live extractor that HideExtractor has dressed as a bonfire and that
        /// RestoreExtractor or Clear has not yet released.
        /// </summary>
        internal static bool Replaced(ExtractionPoint e)
        {
            return e && replaced.Contains(e);
        }

        /// <summary>
        /// Never null: callers get an empty array until positions are known.
        /// </summary>
        internal static float[] FontData => fontData ?? new float[0];
        /// <summary>
        /// True once a font object exists or at least one full four-float record has arrived; an
        /// empty array from a host that found no spot counts as no font.
        /// </summary>
        internal static bool HasFont => fonts.Count > 0 || (fontData != null && fontData.Length >= 4);

        // Le loose elargit la cuve et laisse depasser le haut du corps au-dessus de l'eau.
        const float DipLoose = 0.16f;
        /// <summary>
        /// Extra radius of the strict test, giving 0.46 m in all.
        /// </summary>
        const float DipSnap = 0.04f;
        /// <summary>
        /// Strict form: basin radius plus DipSnap, and no headroom above the water line.
        /// </summary>
        internal static bool Dipped(Vector3 c, float h) { return Dipped(c, h, false); }
        /// <summary>
        /// A body centered at c with height h is dipped in a font when it lies within r
        /// horizontally, its bottom (c.y − h/2) is below the water line plus pad, and its center is
        /// above 0.45 m under the water. Strict: r 0.46, pad 0; loose: r 0.58, pad 0.16. Example:
        /// water at 0.885, body center 1.2, height 0.6: the bottom at 0.9 fails the strict test but
        /// passes the loose one (0.9 &lt; 1.045). False with no positions or once
        /// Desertion.PyreDead is set.
        /// </summary>
        internal static bool Dipped(Vector3 c, float h, bool loose)
        {
            float r = BasinR + (loose ? 0.16f : DipSnap), pad = loose ? DipLoose : 0f;
            var f = fontData;
            if (f == null || Desertion.PyreDead) return false;
            // Records are read four floats at a time; a trailing partial record is ignored because
            // i + 3 must stay inside the array.
            for (int i = 0; i + 3 < f.Length; i += 4)
            {
                float wy = f[i + 1] + WaterH, dx = c.x - f[i], dz = c.z - f[i + 2];
                if (dx * dx + dz * dz > r * r) continue;
                if (c.y - h * 0.5f >= wy + pad || c.y <= wy - 0.45f) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the water-surface point closest to p, if it is strictly closer than maxD. water
        /// stays at zero and the result is false when none qualifies, when positions are still
        /// unknown, or once the pyre is dead.
        /// </summary>
        internal static bool NearestWater(Vector3 p, float maxD, out Vector3 water)
        {
            water = Vector3.zero; float best = maxD;
            var f = fontData;
            if (f == null || Desertion.PyreDead) return false;
            for (int i = 0; i + 3 < f.Length; i += 4)
            {
                var w = new Vector3(f[i], f[i + 1] + WaterH, f[i + 2]);
                float d = Vector3.Distance(w, p);
                if (d < best) { best = d; water = w; }
            }
            return best < maxD;
        }

        /// <summary>
        /// Reports the first successfully built site's center, radius and top. When none exists,
        /// the result is false and the outputs keep the fallback values: zero center, 1.3 m radius,
        /// 0.7 m top.
        /// </summary>
        internal static bool FirstSite(out Vector3 c, out float r, out float top)
        {
            c = Vector3.zero; r = 1.3f; top = 0.7f;
            foreach (var s in sites)
            {
                if (!s.Root) continue;
                c = s.C; r = s.R; top = s.Top; return true;
            }
            return false;
        }
        // Le bucher le plus proche - ou a defaut l'extracteur le plus proche, mesure.
        internal static bool NearestPyre(Vector3 p, out Vector3 c, out float r)
        {
            // Sites are tried first; this loop does not test Root, so every listed site counts.
            // Only with an empty site list are all extractors measured instead, which also fills
            // the spots cache through MeasureSpot. The result is false only when there is neither
            // a site nor an extractor.
            c = Vector3.zero; r = 1.3f;
            float best = float.MaxValue;
            foreach (var s in sites)
            {
                float d = Vector3.Distance(s.C, p);
                if (d < best) { best = d; c = s.C; r = s.R; }
            }
            if (best < float.MaxValue) return true;
            foreach (var ep in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                if (!ep) continue;
                Measure(ep, out var cc, out var r2, out _);
                float d = Vector3.Distance(cc, p);
                if (d < best) { best = d; c = cc; r = r2; }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Raises the agitation of each font whose water point lies within 0.6 m of water to at
        /// least k. Update lets it decay at 0.35 per second, so k = 1 fades out in about 2.9 s.
        /// </summary>
        internal static void Churn(Vector3 water, float k)
        {
            foreach (var f in fonts)
                if (Vector3.Distance(new Vector3(f.P.x, f.WaterY, f.P.z), water) < 0.6f)
                    f.Churn = Mathf.Max(f.Churn, k);
        }

        /// <summary>
        /// Every site whose center is within its radius plus 3 m of at burns at full power until
        /// seconds from now. A later call sets a new end time, which can also shorten a running
        /// flare.
        /// </summary>
        internal static void Flare(Vector3 at, float seconds)
        {
            foreach (var s in sites)
                if (Vector3.Distance(s.C, at) < s.R + 3f)
                    s.FlareUntil = Time.time + seconds;
        }

        /// <summary>
        /// Hands the screen of the closest site within 12 m of at to ExtractorFace.Approve. Sites
        /// without a placed screen are skipped, and nothing happens when no site qualifies.
        /// </summary>
        internal static void Approve(Vector3 at)
        {
            Site best = null; float bestD = 12f;
            foreach (var s in sites)
            {
                float d = Vector3.Distance(s.C, at);
                if (d < bestD && s.Screen != null) { bestD = d; best = s; }
            }
            if (best != null) ExtractorFace.Approve(best.Screen);
        }

        // Valeurs courantes, pour le debug des distances d'apparition.
        internal static float DebugTop => sites.Count > 0 ? sites[0].Top : 0.8f;
        /// <summary>
        /// Describes only the first site, and only while it still has its extractor and a root.
        /// away is the flat direction from that center toward the first font, turned 35 degrees
        /// about the vertical; without a font it stays world forward.
        /// </summary>
        internal static bool DebugSite(out Vector3 c, out float r, out Vector3 away)
        {
            c = Vector3.zero; r = 0f; away = Vector3.forward;
            if (sites.Count == 0 || !sites[0].E || !sites[0].Root) return false;
            c = sites[0].C; r = sites[0].R;
            if (fonts.Count > 0)
            {
                away = fonts[0].P - c; away.y = 0f;
                away = Quaternion.Euler(0f, 35f, 0f) * away.normalized;
            }
            return true;
        }
        /// <summary>
        /// Position and yaw of the first font; false until one has been built with a root.
        /// </summary>
        internal static bool DebugFont(out Vector3 p, out float yaw)
        {
            p = Vector3.zero; yaw = 0f;
            if (fonts.Count == 0 || !fonts[0].Root) return false;
            p = fonts[0].P; yaw = fonts[0].Yaw;
            return true;
        }

        // ---------- l'hote construit les positions ----------

        internal static void HostEnsure()
        {
            // Runs at most once per three seconds, and stops for good once fontData is set, even
            // to an empty array. The guards make it wait rather than fail. The level must be
            // generated, and every site with a live extractor must have its root, because IsOurs
            // only recognises the colliders of built roots when the wall and floor probes run.
            if (fontData != null || Time.time < hostTryAt) return;
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
            // Tous les buchers doivent etre construits avant de chercher les places.
            if (sites.Count == 0 || sites.Exists(x => x.E && !x.Root)) return;
            // The retry clock starts before the search. When no extractor exists, the method
            // returns with fontData still null, so it tries again three seconds later.
            hostTryAt = Time.time + 3f;
            var eps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            if (eps.Length == 0) return;
            // Each found spot appends x, y, z and yaw, the layout that Dipped, NearestWater and
            // Update read back four floats at a time. An extractor without a spot adds nothing and
            // only logs a warning.
            var list = new List<float>();
            foreach (var ep in eps)
            {
                if (!ep) continue;
                if (FindFontSpot(ep, out var pos, out float yaw, out var how))
                {
                    list.Add(pos.x); list.Add(pos.y); list.Add(pos.z); list.Add(yaw);
                    Plugin.Log.LogInfo($"Creature : [Benitier] pose pres de l'extracteur a {pos} ({how})");
                }
                else Plugin.Log.LogWarning("Creature : [Benitier] aucune place pres d'un extracteur : les poupees y brulent sans eau benite.");
            }
            // Publishing the array, even an empty one, ends host searching; Update builds the font
            // objects from it on its next frame.
            fontData = list.ToArray();
        }

        /// <summary>
        /// Three answers: false while positions are still unknown, true when the decided list holds
        /// no complete record, and otherwise true only if no water surface lies within 30 m of p.
        /// NearestWater also fails once Desertion.PyreDead is set, so that state reads as no font
        /// here too.
        /// </summary>
        internal static bool NoFontAt(Vector3 p)
        {
            if (fontData == null) return false;
            if (fontData.Length < 4) return true;
            return !NearestWater(p, 30f, out _);
        }

        // Le dernier emplacement mesure pour chaque extracteur.
        static readonly Dictionary<ExtractionPoint, Spot> spots = new Dictionary<ExtractionPoint, Spot>();
        // Les extracteurs qu'on a habilles en bucher.
        static readonly HashSet<ExtractionPoint> replaced = new HashSet<ExtractionPoint>();
        /// <summary>
        /// Built bonfires. An entry stays even when its build threw, with Root left null, which is
        /// why many queries test Root.
        /// </summary>
        static readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Font objects built from fontData; OnSync and Clear empty the list, and Update then
        /// rebuilds it from the current data.
        /// </summary>
        static readonly List<Font> fonts = new List<Font>();
        /// <summary>
        /// Ash piles whose ember glow Update fades; an entry is dropped once its object is gone.
        /// </summary>
        static readonly List<Ash> ashes = new List<Ash>();
        /// <summary>
        /// Colour that the dead bonfire and its debris fade toward; Tint multiplies each material's
        /// base colour by it.
        /// </summary>
        static readonly Color DeadTint = new Color(0.5f, 0.47f, 0.45f);    // bois mort / fer brule

        /// <summary>
        /// Thin wrapper that returns the cached spot's center, radius and floor height.
        /// </summary>
        static void Measure(ExtractionPoint e, out Vector3 c, out float r, out float y)
        {
            var s = MeasureSpot(e); c = s.C; r = s.R; y = s.Y;
        }

        // Le centre et le rayon du bucher (zone de depot du jeu, sinon la plateforme),
        // le sens de l'acces et le sol.
        static Spot MeasureSpot(ExtractionPoint e)
        {
            // Results are cached per extractor until Clear, so an extractor is measured once per
            // level. The center starts on the platform transform, or on the extractor itself
            // without one, with a 1.3 m radius and the default How marker.
            if (spots.TryGetValue(e, out var sp)) return sp;
            var s = new Spot { C = e.platform ? e.platform.position : e.transform.position, R = 1.3f, How = "defaut" };
            // ZONE DE DEPOT DU JEU d'abord : centre ET rayon.
            try
            {
                // Only boxes whose half sizes lie between 0.4 and 6 m are accepted, and the first
                // such box wins. Example: a 3 by 5 m box gives half sizes 1.5 and 2.5, so R = 1.5;
                // a 1.6 m square gives 0.8, clamped up to 1. Any exception while reading the room
                // volume is swallowed and leaves the defaults.
                if (e.roomVolume)
                    foreach (var b in e.roomVolume.GetComponentsInChildren<BoxCollider>(true))
                    {
                        if (!b) continue;
                        var t = b.transform; var sc = t.lossyScale;
                        float hx = Mathf.Abs(b.size.x * sc.x) * 0.5f, hz = Mathf.Abs(b.size.z * sc.z) * 0.5f;
                        if (hx < 0.4f || hz < 0.4f || hx > 6f || hz > 6f) continue;
                        var cc = t.TransformPoint(b.center);
                        // Only x and z move to the box center; the height stays at the platform's
                        // until the floor probe below replaces it.
                        s.C = new Vector3(cc.x, s.C.y, cc.z);
                        s.R = Mathf.Clamp(Mathf.Min(hx, hz), 1f, 2.6f);
                        s.How = $"zone de depot {hx * 2:0.0} x {hz * 2:0.0} m, du jeu : hauteur {Mathf.Abs(b.size.y * sc.y):0.00} m a partir de y {cc.y - Mathf.Abs(b.size.y * sc.y) * 0.5f:0.00}";
                        break;
                    }
            }
            catch { }
            // Sinon : la bordure reelle de la plateforme.
            if (s.How == "defaut" && e.platform && MeshBounds(e.platform, out var fb) && fb.size.x > 0.3f && fb.size.z > 0.3f)
            {
                // Reached only when no deposit box matched, which is detected by How still holding
                // its default text. The platform's mesh bounds then give the center and a radius
                // clamped the same way, to 1..2.6 m, provided both horizontal sizes exceed 0.3 m.
                s.R = Mathf.Clamp(Mathf.Min(fb.extents.x, fb.extents.z), 1f, 2.6f);
                s.C = new Vector3(fb.center.x, s.C.y, fb.center.z);
                s.How = "plateforme";
            }
            // Sens de l'acces : VERS LA RAMPE (sinon le sens du bloc).
            Vector3 fwd = Vector3.zero;
            // The ramp counts only when it is more than 0.2 m away horizontally. Otherwise the
            // extractor's flattened forward is used, and world forward when that is nearly
            // vertical too.
            try { if (e.ramp) { fwd = e.ramp.position - s.C; fwd.y = 0f; } } catch { }
            if (fwd.sqrMagnitude < 0.04f) { fwd = e.transform.forward; fwd.y = 0f; }
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            s.Front = fwd.normalized;
            // SOL : le plus bas des douze rayons autour du bucher.
            float floor = float.MaxValue;
            // Probes start 2 m above the current center height and reach 5 m down, so a floor more
            // than 3 m below the platform is not found.
            float top = s.C.y + 2f;
            for (int i = 0; i < 12; i++)
            {
                // Twelve points every 30 degrees on a circle 0.8 m past the radius; the minimum of
                // their floor hits becomes the floor height.
                var d = s.C + Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * (s.R + 0.8f);
                if (FloorAt(new Vector3(d.x, top, d.z), 5f, e.transform, out float f))
                    floor = Mathf.Min(floor, f);
            }
            // With no hit at all, the platform height is kept as the floor.
            if (floor == float.MaxValue) floor = s.C.y;
            // Son PIED : le sol directement sous le bucher, s'il est a peu pres au meme niveau.
            if (FloorAt(new Vector3(s.C.x, top, s.C.z), 5f, e.transform, out float pied) && Mathf.Abs(pied - floor) < 0.3f)
                floor = pied;
            // The floor height becomes both Y and the center's y, so C lies on the ground.
            // Example: ring minimum 0.00 and a hit of 0.12 straight below: 0.12 replaces it. A hit
            // of 0.5 there is rejected, and 0.00 stays.
            s.Y = floor; s.C.y = floor;
            spots[e] = s;
            return s;
        }

        // Le vrai sol sous un point : on trie les touches et on saute l'extracteur
        // et nos propres pieces.
        static bool FloorAt(Vector3 from, float maxD, Transform ignore, out float y)
        {
            // RaycastAll returns hits in no guaranteed order, hence the sort. The nearest hit that
            // is neither under ignore nor part of a built pyre gives y. Only Default-layer,
            // non-trigger colliders count.
            y = 0f;
            var hits = Physics.RaycastAll(from, Vector3.down, maxD, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                if (!h.collider) continue;
                if (ignore && h.collider.transform.IsChildOf(ignore)) continue;
                if (IsOurs(h.collider)) continue;
                y = h.point.y;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for colliders inside the root of any built site. The monitor lives under that root
        /// and counts, while fonts have their own roots and do not.
        /// </summary>
        static bool IsOurs(Collider c)
        {
            if (!c) return false;
            foreach (var s in sites)
                if (s.Root && c.transform.IsChildOf(s.Root.transform)) return true;
            return false;
        }

        /// <summary>
        /// World box around every MeshFilter under root, inactive ones included. It is built from
        /// mesh bounds rather than renderers, so it still measures while renderers are disabled.
        /// False when no filter has a mesh.
        /// </summary>
        static bool MeshBounds(Transform root, out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf || !mf.sharedMesh) continue;
                var wb = WorldBox(mf.sharedMesh.bounds, mf.transform.localToWorldMatrix);
                if (!any) { b = wb; any = true; }
                else b.Encapsulate(wb);
            }
            return any;
        }

        /// <summary>
        /// Transforms the eight corners of a local box and encloses them, so a rotated or scaled
        /// part still yields an axis-aligned world box that covers it. Corner i takes −1 or +1 on
        /// x, y and z from bits 0, 1 and 2.
        /// </summary>
        static Bounds WorldBox(Bounds lb, Matrix4x4 m)
        {
            var w = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                w.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return w;
        }

        /// <summary>
        /// Bounds of one renderer. Skinned and mesh-filter parts use their mesh bounds and
        /// transform, so disabled parts still measure. Other renderers fall back to Renderer.bounds
        /// only while active and non-empty. Any exception gives false.
        /// </summary>
        static bool PartBounds(Renderer r, out Bounds b)
        {
            b = default;
            try
            {
                if (r is SkinnedMeshRenderer sk && sk.sharedMesh)
                {
                    b = WorldBox(sk.sharedMesh.bounds, sk.transform.localToWorldMatrix);
                    return true;
                }
                var mf = r.GetComponent<MeshFilter>();
                if (mf && mf.sharedMesh)
                {
                    b = WorldBox(mf.sharedMesh.bounds, r.transform.localToWorldMatrix);
                    return true;
                }
                if (r.gameObject.activeInHierarchy && r.bounds.size.sqrMagnitude > 0f)
                {
                    b = r.bounds;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collider counterpart, computed from each shape's own center and size, so disabled
        /// colliders also measure; the capsule box puts its height along local y. Other shapes use
        /// Collider.bounds only while enabled and active.
        /// </summary>
        static bool PartBounds(Collider c, out Bounds b)
        {
            b = default;
            try
            {
                var m = c.transform.localToWorldMatrix;
                if (c is BoxCollider bc)
                {
                    b = WorldBox(new Bounds(bc.center, bc.size), m);
                    return true;
                }
                if (c is MeshCollider mc && mc.sharedMesh)
                {
                    b = WorldBox(mc.sharedMesh.bounds, m);
                    return true;
                }
                if (c is SphereCollider sc)
                {
                    b = WorldBox(new Bounds(sc.center, Vector3.one * sc.radius * 2f), m);
                    return true;
                }
                if (c is CapsuleCollider cc)
                {
                    b = WorldBox(new Bounds(cc.center, new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f)), m);
                    return true;
                }
                if (c.enabled && c.gameObject.activeInHierarchy)
                {
                    b = c.bounds;
                    return true;
                }
            }
            catch { }
            return false;
        }

        // Garde les pieces plates au ras du sol et celles du plafond.
        static bool KeepPart(Bounds b, float floorY)
        {
            // Example with floor 0: a 0.05 m plate whose top is at 0.04 is kept, a 0.4 m tall box
            // is hidden, and anything whose bottom is 3.3 m up or higher is kept.
            return (b.max.y <= floorY + 0.06f && b.size.y < 0.3f) || b.min.y >= floorY + 3.3f;
        }

        /// <summary>
        /// Parts under the room volume are never touched, so the deposit zone keeps working. Each
        /// component this method disables is recorded in the site's lists, so RestoreExtractor
        /// re-enables exactly those. Parts that were already disabled stay off the lists.
        /// </summary>
        static void HideExtractor(Site s)
        {
            var e = s.E;
            var room = e.roomVolume ? e.roomVolume.transform : null;
            var kept = new StringBuilder();
            int keptN = 0;
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                if (room && r.transform.IsChildOf(room)) continue;
                if (PartBounds(r, out var b) && KeepPart(b, s.Y))
                {
                    // keptN counts every kept part, but only the first eight renderers are named
                    // in the log line.
                    if (keptN++ < 8) kept.Append($" {r.name}[y {b.min.y - s.Y:0.00}..{b.max.y - s.Y:0.00}]");
                }
                else if (r.enabled) { r.enabled = false; s.OffR.Add(r); }
            }
            foreach (var c in e.GetComponentsInChildren<Collider>(true))
            {
                if (!c) continue;
                if (room && c.transform.IsChildOf(room)) continue;
                // Triggers are never kept: a collider survives only if it is solid and its bounds
                // pass KeepPart.
                if (!c.isTrigger && PartBounds(c, out var b) && KeepPart(b, s.Y)) keptN++;
                else if (c.enabled) { c.enabled = false; s.OffC.Add(c); }
            }
            foreach (var l in e.GetComponentsInChildren<Light>(true))
            {
                if (!l || !l.enabled) continue;
                if (room && l.transform.IsChildOf(room)) continue;
                l.enabled = false; s.OffB.Add(l);
            }
            foreach (var cv in e.GetComponentsInChildren<Canvas>(true))
            {
                if (!cv || !cv.enabled) continue;
                if (room && cv.transform.IsChildOf(room)) continue;
                cv.enabled = false; s.OffB.Add(cv);
            }
            // The room volume is forced active, and its previous state is remembered for
            // RestoreExtractor.
            if (e.roomVolume)
            {
                s.RoomVol = e.roomVolume;
                s.RoomVolWas = e.roomVolume.activeSelf;
                e.roomVolume.SetActive(true);
            }
            // Marking the extractor afterwards makes Replaced true only for extractors that
            // actually went through hiding.
            replaced.Add(e);
            Plugin.Log.LogInfo($"Creature : [Bucher] extracteur masque : {s.OffR.Count} rendu(s), {s.OffC.Count} collision(s), {s.OffB.Count} lumiere(s)/ecran(s) ; "
                + $"{keptN} piece(s) gardee(s) (sol / plafond){kept} ; zone de depot {(e.roomVolume ? "active" : "ABSENTE")}");
        }

        /// <summary>
        /// Runs after every two-second scan. Any recorded part that has been switched back on is
        /// turned off again, and the room volume is reactivated. Destroyed parts are skipped.
        /// </summary>
        static void KeepHidden(Site s)
        {
            foreach (var r in s.OffR) if (r && r.enabled) r.enabled = false;
            foreach (var c in s.OffC) if (c && c.enabled) c.enabled = false;
            foreach (var b in s.OffB) if (b && b.enabled) b.enabled = false;
            if (s.RoomVol && !s.RoomVol.activeSelf) s.RoomVol.SetActive(true);
        }

        /// <summary>
        /// Re-enables only the recorded parts and empties the lists, so a second call changes
        /// nothing more. The room volume returns to the state it had before HideExtractor.
        /// </summary>
        static void RestoreExtractor(Site s)
        {
            foreach (var r in s.OffR) if (r) r.enabled = true;
            foreach (var c in s.OffC) if (c) c.enabled = true;
            foreach (var b in s.OffB) if (b) b.enabled = true;
            s.OffR.Clear(); s.OffC.Clear(); s.OffB.Clear();
            if (s.RoomVol) s.RoomVol.SetActive(s.RoomVolWas);
            if (s.E) replaced.Remove(s.E);
        }

        // Les passages a laisser libres : la rampe et le bouton de l'extracteur.
        static List<Vector3> Gaps(ExtractionPoint e, Vector3 c)
        {
            // Directions are flat unit vectors from c. A ramp or button within 0.2 m of c
            // horizontally gives no direction, since its flattened offset has no usable heading.
            // An exception leaves whatever was collected before it.
            var list = new List<Vector3>();
            try
            {
                if (e.ramp)
                {
                    var d = e.ramp.position - c; d.y = 0f;
                    if (d.sqrMagnitude > 0.04f) list.Add(d.normalized);
                }
                if (e.buttonGrabObject)
                {
                    var d = e.buttonGrabObject.transform.position - c; d.y = 0f;
                    if (d.sqrMagnitude > 0.04f) list.Add(d.normalized);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// True when dir is within deg degrees of any gap; an empty list never blocks.
        /// </summary>
        static bool InGap(List<Vector3> gaps, Vector3 dir, float deg)
        {
            foreach (var g in gaps)
                if (Vector3.Angle(g, dir) < deg) return true;
            return false;
        }

        // Une place pour le benitier autour du bucher : sol au niveau, libre,
        // dans la zone de depot, sans mur entre lui et le bucher, loin des teleporteurs.
        // Trois regles de plus en plus souples.
        static bool FindFontSpot(ExtractionPoint e, out Vector3 best, out float bestYaw, out string how)
        {
            // Candidates are tried rule by rule, then angle by angle in list order (nearest the
            // access first, alternating sides), then from the shortest distance outward; the first
            // that passes every test wins. Rule 0 demands the floor within 0.12 m and a flat basin
            // footprint. Rule 1 allows 0.3 m and skips the flatness test. Rule 2 also tries the
            // angles beyond 90 degrees, behind the bonfire.
            best = Vector3.zero; bestYaw = 0f; how = "";
            Measure(e, out var c, out var r, out var y);
            var gaps = Gaps(e, c);
            int ground = LayerMask.GetMask("Default");
            int blockers = LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
            // Reference floor: the lowest hit of twelve rays 0.8 m past the edge, cast from 1.2 m
            // above the measured floor, or that floor when none hit. This probe uses a plain
            // Raycast, so the extractor and the pyre are not skipped.
            float floor = float.MaxValue;
            for (int i = 0; i < 12; i++)
            {
                var dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                var at = c + dir * (r + 0.8f);
                if (Physics.Raycast(new Vector3(at.x, y + 1.2f, at.z), Vector3.down, out var hit, 3.5f, ground, QueryTriggerInteraction.Ignore))
                    floor = Mathf.Min(floor, hit.point.y);
            }
            if (floor == float.MaxValue) floor = y;
            Vector3 front = Vector3.zero;
            try { if (e.ramp) { front = e.ramp.position - c; front.y = 0f; } } catch { }
            if (front.sqrMagnitude < 0.04f) { front = e.transform.forward; front.y = 0f; }
            if (front.sqrMagnitude < 0.01f) front = Vector3.forward;
            front.Normalize();
            // Distances are added to the radius, so with r 1.3 the nearest candidate lies 2.2 m
            // from the center and the farthest 5.1 m.
            float[] dists = { 0.9f, 1.2f, 1.5f, 1.85f, 2.25f, 2.7f, 3.2f, 3.8f };
            // Degrees from the access direction; positive and negative values alternate so both
            // sides are tried at each step.
            float[] angles = { 38f, -38f, 52f, -52f, 26f, -26f, 68f, -68f, 85f, -85f, 105f, -105f, 130f, -130f, 160f, -160f, 180f };
            // Rejection counters add up across all three rules and appear only in the final
            // warning.
            int badFloor = 0, notFlat = 0, cluttered = 0, outside = 0, walled = 0, pods = 0;
            for (int rule = 0; rule < 3; rule++)
                foreach (float ang in angles)
                {
                    if (rule < 2 && Mathf.Abs(ang) > 90f) continue;
                    foreach (float dist in dists)
                    {
                        var dir = Quaternion.Euler(0f, ang, 0f) * front;
                        // Headings within 20 degrees of the ramp or button are skipped.
                        if (InGap(gaps, dir, 20f)) continue;
                        var at = c + dir * (r + dist);
                        // Downward ray from 1.5 m above the reference floor, reaching 3 m; a miss
                        // is dropped without being counted.
                        if (!Physics.Raycast(new Vector3(at.x, floor + 1.5f, at.z), Vector3.down, out var hit, 3f, ground, QueryTriggerInteraction.Ignore)) continue;
                        if (Mathf.Abs(hit.point.y - floor) > (rule == 0 ? 0.12f : 0.3f)) { badFloor++; continue; }
                        var pos = hit.point;
                        if (rule == 0)
                        {
                            bool flat = true;
                            // Four probes at the basin radius on the diagonals must all land
                            // within 5 cm of the candidate's height.
                            for (int k = 0; k < 4 && flat; k++)
                                if (!Physics.Raycast(pos + Quaternion.Euler(0f, 45f + k * 90f, 0f) * Vector3.forward * BasinR + Vector3.up * 0.5f, Vector3.down, out var h2, 1f, ground, QueryTriggerInteraction.Ignore)
                                    || Mathf.Abs(h2.point.y - pos.y) > 0.05f)
                                    flat = false;
                            if (!flat) { notFlat++; continue; }
                        }
                        // Yaw that turns the font's local forward toward the bonfire center, from
                        // Atan2 of the x and z offsets. Example: a spot straight south of the
                        // center (offset 0, +2) gives 0 degrees, facing +z.
                        float yaw = Mathf.Atan2(c.x - pos.x, c.z - pos.z) * Mathf.Rad2Deg;
                        // The box is 0.76 m square and spans 0.12 to 1.12 m above the floor,
                        // turned by the yaw. Any collider of the listed layers inside it rejects
                        // the spot, loose objects and carts included.
                        if (Physics.CheckBox(pos + Vector3.up * 0.62f, new Vector3(0.38f, 0.5f, 0.38f), Quaternion.Euler(0f, yaw, 0f), blockers, QueryTriggerInteraction.Ignore))
                        { cluttered++; continue; }
                        // The point 0.5 m up and four points 0.6 m around it must all lie inside
                        // an extraction zone.
                        bool inside = ExtractionZone.InsideExtraction(pos + Vector3.up * 0.5f, 0f);
                        for (int k = 0; k < 4 && inside; k++)
                            if (!ExtractionZone.InsideExtraction(pos + Vector3.up * 0.5f + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * 0.6f, 0f))
                                inside = false;
                        if (!inside) { outside++; continue; }
                        // Rays at 1.1 and 1.6 m run toward the center's vertical line. Any hit
                        // that is neither the extractor nor the pyre means a wall stands in
                        // between.
                        bool clear = true;
                        foreach (float hgt in new[] { 1.1f, 1.6f })
                        {
                            var from = pos + Vector3.up * hgt;
                            var to = new Vector3(c.x, pos.y + hgt, c.z);
                            foreach (var wh in Physics.RaycastAll(from, (to - from).normalized, (to - from).magnitude, ground, QueryTriggerInteraction.Ignore))
                                if (wh.collider && !wh.collider.transform.IsChildOf(e.transform) && !IsOurs(wh.collider)) { clear = false; break; }
                        }
                        if (!clear) { walled++; continue; }
                        bool nearPod = false;
                        // A pod is too close when it lies, horizontally, within 2.6 m times its
                        // scale, with the scale counted as at least 0.6, so the limit is never
                        // below 1.56 m.
                        foreach (var pod in Telepods.Pods)
                            if (pod != null && Vector3.Distance(new Vector3(pod.Pos.x, pos.y, pod.Pos.z), pos) < 2.6f * Mathf.Max(0.6f, pod.Scale))
                                nearPod = true;
                        if (nearPod) { pods++; continue; }
                        // The first success returns at once; the How text only feeds the host's
                        // log.
                        best = pos; bestYaw = yaw;
                        how = $"regle {rule}, {ang:0} deg de l'avant, {dist:0.0} m du bord (plateforme {r:0.0} m)";
                        return true;
                    }
                }
            Plugin.Log.LogWarning($"Creature : [Benitier] refus : {badFloor} sol, {notFlat} pas plat, {cluttered} encombre, {outside} hors salle, {walled} mur entre, {pods} teleporteur (avant {front}, plateforme {r:0.0} m, sol {floor:0.00})");
            return false;
        }

        // ---------- les benitiers ----------

        internal static void OnSync(float[] data)
        {
            // Null is ignored. Data within 0.01 of the current positions, element by element,
            // counts as a repeat and keeps the existing fonts. Otherwise the array is adopted as
            // given and every built font destroyed; Update rebuilds them on its next frame.
            if (data == null) return;
            if (fontData != null && SameData(fontData, data)) return;
            fontData = data;
            foreach (var f in fonts) if (f.Root) UnityEngine.Object.Destroy(f.Root);
            fonts.Clear();
        }
        /// <summary>
        /// Arrays of different lengths always differ; otherwise every element must match within
        /// 0.01.
        /// </summary>
        static bool SameData(float[] a, float[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (Mathf.Abs(a[i] - b[i]) > 0.01f) return false;
            return true;
        }

        /// <summary>
        /// Per-frame driver. A level id change clears everything first, and nothing else runs until
        /// the level generator reports the level as generated.
        /// </summary>
        internal static void Update(CreatureManager m, float dt)
        {
            string id = CreatureManager.CurrentLevelId();
            if (id != level) { Clear(); level = id; }
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;

            scanT -= dt;
            if (scanT <= 0f)
            {
                // Resetting to two seconds limits the scene-wide FindObjectsByType search to one
                // every two seconds; Clear sets scanT to 0, so a new level is scanned on its first
                // generated frame.
                scanT = 2f;
                var eps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
                for (int i = 0; i < eps.Length; i++)
                {
                    var ep = eps[i];
                    if (!ep) continue;
                    if (ExtraExtractors.IsCulled(ep)) continue;
                    // An extractor gets one site for as long as it stays in the list, whether or
                    // not the build succeeded, because BuildSite adds the entry before building.
                    if (!sites.Exists(s => s.E == ep)) BuildSite(ep);
                }
                // Sites go when their extractor is destroyed, inactive or culled, and Kill gives
                // the extractor back its hidden parts before the entry is removed.
                sites.RemoveAll(s =>
                {
                    if (s.E && s.E.gameObject.activeInHierarchy && !ExtraExtractors.IsCulled(s.E)) return false;
                    if (s.E) Plugin.Log.LogInfo($"Creature : [Bucher] bucher en trop retire ({s.E.transform.position})");
                    Kill(s); return true;
                });
                foreach (var s in sites) KeepHidden(s);
            }

            // Fonts are built lazily whenever the list is empty and positions exist, so emptying
            // the list is enough to rebuild. With an empty array, this loop adds nothing and
            // simply reruns each frame.
            if (fonts.Count == 0 && fontData != null)
                for (int i = 0; i + 3 < fontData.Length; i += 4)
                    fonts.Add(BuildFont(new Vector3(fontData[i], fontData[i + 1], fontData[i + 2]),
                                        fontData[i + 3]));

            float now = Time.time;
            foreach (var s in sites)
            {
                // Dead sites follow DeadUpdate and skip the live flicker below.
                if (s.DeadAt >= 0f) { DeadUpdate(s, now, dt); continue; }
                bool flare = now < s.FlareUntil;
                // Fire power is 1 during a flare and 0.65 otherwise.
                foreach (var f in s.Fires) f.Power = flare ? 1f : 0.65f;
                if (s.Embers)
                {
                    // Ember brightness runs from 1.1 to 1.8 with Perlin noise over time, plus 1.2
                    // while flaring; Seed keeps sites out of step.
                    float e = 1.1f + 0.7f * Mathf.PerlinNoise(s.Seed, now * 1.3f) + (flare ? 1.2f : 0f);
                    s.Embers.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.06f) * e);
                }
            }
            foreach (var f in fonts)
            {
                if (!f.Root) continue;
                if (f.DrainAt >= 0f) { DrainUpdate(f, now, dt); continue; }
                // Churn decays toward 0 at 0.35 per second, and it speeds the texture scroll up to
                // 19 times at full churn.
                f.Churn = Mathf.MoveTowards(f.Churn, 0f, dt * 0.35f);
                f.Phase += dt * (1f + f.Churn * 18f);
                if (f.Water)
                {
                    // Churn adds a fast sideways wobble and darkens the water. At churn 1, the
                    // emission lies about 68 to 85 percent of the way toward near black, and the
                    // albedo 70 percent of the way toward grey.
                    f.Water.mainTextureOffset = new Vector2(f.Phase * 0.013f + Mathf.Sin(now * 9f) * 0.02f * f.Churn, f.Phase * 0.009f);
                    float g = 0.85f + 0.15f * Mathf.Sin(now * 1.1f);
                    f.Water.SetColor("_EmissionColor", Color.Lerp(new Color(0.13f, 0.3f, 0.45f) * g,
                                                                  new Color(0.03f, 0.05f, 0.06f),
                                                                  f.Churn * 0.85f * (0.8f + 0.2f * Mathf.PerlinNoise(now * 6f, 1f))));
                    f.Water.color = Color.Lerp(new Color(0.32f, 0.52f, 0.64f), new Color(0.2f, 0.27f, 0.3f), f.Churn * 0.7f);
                }
                // The light breathes around 0.65 and, under churn, flickers down by up to 55
                // percent.
                if (f.L) f.L.intensity = (0.65f + 0.12f * Mathf.Sin(now * 1.1f)) * (1f - 0.55f * f.Churn * Mathf.PerlinNoise(now * 11f, 3f));
                // Glints appear every 0.18 to 0.4 s at random points within 85 percent of the
                // basin radius, just above the water.
                if (now >= f.NextGlint)
                {
                    f.NextGlint = now + UnityEngine.Random.Range(0.18f, 0.4f);
                    Vector2 d = UnityEngine.Random.insideUnitCircle * BasinR * 0.85f;
                    HolyFire.Glint(new Vector3(f.P.x + d.x, f.WaterY + 0.02f, f.P.z + d.y), Vector3.up * UnityEngine.Random.Range(0.08f, 0.2f),
                                   UnityEngine.Random.Range(1.4f, 2.4f), UnityEngine.Random.Range(0.006f, 0.012f),
                                   new Color(0.72f, 0.9f, 1f, 0.9f));
                }
            }

            // Les braises des tas de cendres s'eteignent en 25 s.
            for (int i = ashes.Count - 1; i >= 0; i--)
            {
                var a = ashes[i];
                // Entries whose object was destroyed elsewhere, such as by a collapse blast, are
                // dropped here; iterating backward keeps removal safe.
                if (!a.Go) { ashes.RemoveAt(i); continue; }
                // Glow falls linearly from 1.6 to 0 over 25 s from the pile's creation, scaled by
                // noise between 0.7 and 1; the list index feeds the noise, so piles flicker
                // differently.
                if (a.Glow) a.Glow.SetColor("_EmissionColor",
                    new Color(1f, 0.3f, 0.05f) * (1.6f * Mathf.Clamp01(1f - (now - a.T0) / 25f) * (0.7f + 0.3f * Mathf.PerlinNoise(i, now * 2f))));
            }

            LocalHint(m);
        }

        /// <summary>
        /// Shown only when the local player is not flagged by IsLocalCreature, at most once per 25
        /// s, while fonts exist and the pyre is alive. It fires when the player holds a doll that
        /// Dolls.IsAliveDoll accepts within 2.2 m beyond a site's radius, measured horizontally.
        /// The message tells them to drown it in the holy water first.
        /// </summary>
        static void LocalHint(CreatureManager m)
        {
            if (m.IsLocalCreature || Time.time < hintT || fonts.Count == 0 || Desertion.PyreDead) return;
            var pa = PlayerAvatar.instance;
            if (!pa || !pa.physGrabber) return;
            var pg = pa.physGrabber;
            var o = pg.grabbed ? pg.grabbedPhysGrabObject : null;
            if (!o || !Dolls.IsAliveDoll(o)) return;
            var pos = o.transform.position;
            foreach (var s in sites)
            {
                var d = pos - s.C; d.y = 0f;
                if (d.magnitude > s.R + 2.2f) continue;
                // The cooldown starts only when the message is actually shown.
                hintT = Time.time + 25f;
                Hud.Message("Elle a encore son ame... Noie-la d'abord dans l'EAU BENITE (tiens-la sous l'eau), sinon elle s'enfuira en flammes !", 4.5f);
                return;
            }
        }

        // ---------- nettoyage ----------

        internal static void Clear()
        {
            // Full reset for a new level. Sites are killed, so extractors get their parts back;
            // fonts and ash piles are destroyed along with the ash glow materials; caches are
            // emptied. Zeroing hostTryAt and scanT lets the host search and the next scan run
            // without delay.
            foreach (var s in sites) Kill(s);
            sites.Clear();
            foreach (var f in fonts) if (f.Root) UnityEngine.Object.Destroy(f.Root);
            fonts.Clear();
            foreach (var a in ashes)
            {
                if (a.Go) UnityEngine.Object.Destroy(a.Go);
                if (a.Glow) UnityEngine.Object.Destroy(a.Glow);
            }
            ashes.Clear();
            fontData = null;
            hostTryAt = 0f;
            scanT = 0f;
            spots.Clear();
            replaced.Clear();
        }

        /// <summary>
        /// Undoes one site: it stops the fires, gives the extractor back its hidden parts,
        /// unregisters the screen, and destroys the root, the ember material and the debris. The
        /// ruins and the collapse light live outside the root, hence their own destroys.
        /// </summary>
        static void Kill(Site s)
        {
            foreach (var f in s.Fires) f.Stop();
            s.Fires.Clear();
            RestoreExtractor(s);
            if (s.Screen != null)
            {
                ExtractorFace.Unregister(s.Screen);
                s.Screen = null;
            }
            if (s.Root) UnityEngine.Object.Destroy(s.Root);
            if (s.Embers) UnityEngine.Object.Destroy(s.Embers);
            if (s.Ruin) UnityEngine.Object.Destroy(s.Ruin);
            if (s.Under) UnityEngine.Object.Destroy(s.Under.gameObject);
            s.Bits.Clear();
        }

        // ---------- le bucher ----------

        static void BuildSite(ExtractionPoint e)
        {
            // The site enters the list before anything can fail, so a failed build is not retried
            // each scan; a throw leaves a site with no Root and a logged warning. Inside, the
            // order matters. The spot must be measured before HideExtractor, which reads the floor
            // height Y, and the seeded generator can exist only once the center is known.
            var s = new Site { E = e, Seed = UnityEngine.Random.Range(0f, 50f) };
            sites.Add(s);
            System.Random rnd = null;
            Vector3 fwd = Vector3.zero, right = Vector3.zero;
            MeshB bark = null, ends = null, charred = null;

            // Rf and the Log helper read rnd, which is assigned only inside the try block, so they
            // can be called only after that point.
            float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // Un point dans le repere du bucher : x a droite, y en haut, z vers l'acces.
            Vector3 At(float x, float y, float z) => s.C + right * x + Vector3.up * y + fwd * z;
            // Une buche : l'ecorce, et les bouts sur la surface reelle de l'ecorce.
            void Log(Vector3 a, Vector3 b, float rad, bool withEnds = true, bool burnt = false)
            {
                var dir = (b - a).normalized;
                // Each log is recorded as a kind 0 piece with its ends, radius and burnt flag, so
                // BreakApart can rebuild it as debris.
                s.Pieces.Add(new Piece { Kind = 0, A = a, B = b, R = rad, Burnt = burnt, Seed = rnd.Next(1000) });
                (burnt ? charred : bark).Tube(a, b, rad, burnt ? 0.3f : 0.35f, burnt ? 0.3f : 0.7f, 10, 0.07f, rnd.Next(1000),
                    Rf(0f, 1f), Rf(0f, 1f), false);
                if (!withEnds) return;
                // Burnt logs put both bark and caps into the charred mesh. The caps use 1.075
                // times the log radius.
                var cm = burnt ? charred : ends;
                float capR = rad * 1.075f;
                float capV = burnt ? 0.5f : 1f;
                cm.Disc(a, -dir, capR, 12, Rf(0f, 360f), new Vector2(Rf(-0.04f, 0.04f), Rf(-0.04f, 0.04f)), capV);
                cm.Disc(b, dir, capR, 12, Rf(0f, 360f), new Vector2(Rf(-0.04f, 0.04f), Rf(-0.04f, 0.04f)), capV);
            }

            try
            {
                var sp = MeasureSpot(e);
                s.C = sp.C; s.R = sp.R; s.Y = sp.Y;
                HideExtractor(s);
                // Seeding from the rounded center (13x + 7z) gives the same pile layout whenever
                // the same position is built, for example seed 47 for a center at (2, 0, 3). The
                // twig jitter further down draws from UnityEngine.Random instead and varies.
                rnd = new System.Random(Mathf.RoundToInt(s.C.x * 13f + s.C.z * 7f));
                fwd = sp.Front;
                // Up × forward gives the direction 90 degrees clockwise of fwd seen from above: +x
                // when fwd is +z, which is the x axis of At.
                right = Vector3.Cross(Vector3.up, fwd);
                PyreArt.Ensure();
                bark = new MeshB();
                ends = new MeshB();
                charred = new MeshB();
                var boards = new MeshB();
                var coal = new MeshB();
                var embers = new MeshB();
                var stones = new MeshB();
                var ash = new MeshB();
                var rope = new MeshB();
                var twigs = new MeshB();
                var rot = Quaternion.LookRotation(fwd, Vector3.up);
                // Examples: R 1.3 gives 1.235, raised to 1.25; R 2.6 gives 2.47, capped at 2.1.
                // OnPyre and CircleRadiusAt read the stored value.
                float hearth = Mathf.Clamp(s.R * 0.95f, 1.25f, 2.1f);
                s.Hearth = hearth;

                // Le lit de cendre, le charbon et les plaques de cendre.
                ash.Flat(s.C + Vector3.up * 0.012f, hearth + 0.04f, 40, 1f, new Vector2(Rf(0f, 1f), Rf(0f, 1f)));
                // The square root of a uniform value spreads the 26 coal lumps evenly over the
                // disc area instead of bunching them at the middle, and they stay at least 0.2 m
                // inside the hearth edge.
                for (int i = 0; i < 26; i++)
                {
                    float ang = Rf(0f, 360f);
                    float dist = Mathf.Sqrt(Rf(0.05f, 1f)) * (hearth - 0.2f);
                    var at = s.C + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * dist + Vector3.up * 0.025f;
                    float sz = Rf(0.04f, 0.1f);
                    coal.Blob(at, Quaternion.Euler(Rf(-20f, 20f), Rf(0f, 360f), Rf(-20f, 20f)), new Vector3(sz, sz * 0.5f, sz * 0.8f), 0.35f, rnd.Next(1000), 8, 0.5f);
                }
                // Nine flat ash patches, placed between about 0.52 m and hearth − 0.25 m from the
                // center.
                for (int i = 0; i < 9; i++)
                {
                    float ang = Rf(0f, 360f);
                    float dist = Rf(0.95f, 1f) * Rf(0.55f, hearth - 0.25f);
                    var at = s.C + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * dist + Vector3.up * 0.012f;
                    float sz = Rf(0.18f, 0.36f);
                    ash.Blob(at, Quaternion.Euler(0f, Rf(0f, 360f), 0f), new Vector3(sz, sz * 0.16f, sz * Rf(0.6f, 0.9f)), 0.3f, rnd.Next(1000), 10, 1f);
                }

                // Le cercle de pierres du foyer, pose sur le sol reel.
                int count = Mathf.Clamp(Mathf.RoundToInt(6.2831855f * hearth / 0.34f), 18, 44);
                // About one stone per 0.34 m of circumference, clamped to 18..44: hearth 1.25
                // gives round(23.1) = 23, and hearth 2.1 gives 39.
                for (int i = 0; i < count; i++)
                {
                    float ang = i * 360f / count + Rf(-3f, 3f);
                    var dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    var at = s.C + dir * (hearth + Rf(-0.04f, 0.04f));
                    float y = s.Y;
                    // A stone sits on the floor probed under it when that floor is within 0.25 m
                    // of the site floor, and on the site floor otherwise.
                    if (FloorAt(new Vector3(at.x, s.Y + 1.5f, at.z), 3f, e.transform, out float fy) && Mathf.Abs(fy - s.Y) < 0.25f)
                        y = fy;
                    float w = Rf(0.24f, 0.34f);
                    float hgt = Rf(0.11f, 0.17f);
                    stones.Blob(new Vector3(at.x, y + hgt * 0.3f, at.z),
                        Quaternion.LookRotation(dir) * Quaternion.Euler(Rf(-8f, 8f), Rf(-15f, 15f), Rf(-8f, 8f)),
                        new Vector3(w, hgt, w * Rf(0.65f, 0.85f)), 0.22f, rnd.Next(1000), 12, 1f);
                }

                // Cinq couches de buches croisees ; la premiere surtout carbonisee.
                for (int layer = 0; layer < 5; layer++)
                {
                    // Even layers run along right and odd ones along fwd, so the layers cross.
                    // Heights go from 0.068 to 0.596 in steps of 0.132.
                    bool across = layer % 2 == 0;
                    float ly = 0.068f + layer * 0.132f;
                    for (int j = 0; j < 4; j++)
                    {
                        // Four logs per layer at offsets from −0.62 to 0.62, about 0.41 m apart,
                        // each with a half-length of 0.78 to 0.88 m.
                        float off = -0.62f + j * 1.24f / 3f + Rf(-0.03f, 0.03f);
                        float half = 0.72f + Rf(0.06f, 0.16f);
                        float skew = Rf(-0.05f, 0.05f);
                        float rad = Rf(0.058f, 0.075f);
                        var a = across ? At(-half, ly, off - skew) : At(off - skew, ly, -half);
                        var b = across ? At(half, ly + Rf(-0.01f, 0.01f), off + skew) : At(off + skew, ly + Rf(-0.01f, 0.01f), half);
                        // Bottom-layer logs are burnt three times out of four, when rnd.Next(4) is
                        // not 0.
                        Log(a, b, rad, true, layer == 0 && rnd.Next(4) != 0);
                    }
                }

                // Les planches du dessus.
                float top = 0.66400003f;
                // The boards rest on 0.664, the last log layer's 0.596 plus 0.068. Six boards at
                // 0.248 m steps cover −0.62 to 0.62.
                for (int i = 0; i < 6; i++)
                {
                    float x = -0.62f + i * 0.248f + Rf(-0.015f, 0.015f);
                    float len = Rf(1.38f, 1.52f);
                    var at = At(x, top + 0.022f, Rf(-0.04f, 0.04f));
                    var q = rot * Quaternion.Euler(Rf(-1.5f, 1.5f), Rf(-3f, 3f), Rf(-1.5f, 1.5f));
                    var size = new Vector3(0.22f, 0.04f, len);
                    var uv = new Vector2(0f, Rf(0f, 1f));
                    boards.Box(at, q, size, 0.22f, 1.5f, uv);
                    // A kind 1 record keeps the board's center, rotation and size for BreakApart.
                    s.Pieces.Add(new Piece { Kind = 1, A = at, Rot = q, Size = size, Seed = rnd.Next(1000) });
                }
                // Absolute height of the board surface, floor plus 0.709, used by OnPyre, smoke
                // placement and the collapse.
                s.Top = s.Y + top + 0.045f;

                // Les fagots appuyes sur les quatre cotes, lies d'une corde, des braises au pied.
                for (int side = 0; side < 4; side++)
                {
                    // The four sides face outward along fwd turned by 0, 90, 180 and 270 degrees.
                    var outD = Quaternion.AngleAxis(side * 90f, Vector3.up) * fwd;
                    var across = Vector3.Cross(Vector3.up, outD);
                    for (int j = 0; j < 4; j++)
                    {
                        float off = -0.55f + j * 0.37f + Rf(-0.06f, 0.06f);
                        // The foot lies 1.04 to 1.14 m from the center on the ground and the tip
                        // 0.70 m out at 0.46 to 0.60 m height, so each bundle leans on the pile's
                        // side.
                        var foot = s.C + outD * (0.72f + Rf(0.32f, 0.42f)) + across * off + Vector3.up * 0.02f;
                        var tip = s.C + outD * 0.70000005f + across * (off * 0.92f) + Vector3.up * Rf(0.46f, 0.6f);
                        var along = (tip - foot).normalized;
                        var lift = Vector3.Cross(along, across).normalized;
                        // One kind 2 record per bundle; the debris version redraws its own six
                        // twigs from the piece's seed.
                        s.Pieces.Add(new Piece { Kind = 2, A = foot, B = tip, R = 0.07f, Seed = rnd.Next(1000) });
                        for (int t = 0; t < 7; t++)
                        {
                            // This jitter comes from UnityEngine.Random, so twig placement differs
                            // between builds even with the same seed.
                            var jit = UnityEngine.Random.insideUnitCircle * 0.065f;
                            var o = across * jit.x + lift * jit.y;
                            twigs.Tube(foot + o - along * Rf(0f, 0.08f), tip + o * 1.3f + along * Rf(0f, 0.12f), Rf(0.011f, 0.018f),
                                0.1f, 0.35f, 6, 0.1f, rnd.Next(1000), Rf(0f, 1f), Rf(0f, 1f), false);
                        }
                        var knot = Vector3.Lerp(foot, tip, 0.45f);
                        rope.Tube(knot - along * 0.013f, knot + along * 0.013f, 0.087f, 0.08f, 0.013f, 14, 0.04f, rnd.Next(1000), 0f, Rf(0f, 1f), true);
                        for (int k = 0; k < 2; k++)
                        {
                            var at = foot + across * Rf(-0.12f, 0.12f) + outD * Rf(-0.05f, 0.08f) + Vector3.up * 0.01f;
                            float sz = Rf(0.04f, 0.07f);
                            embers.Blob(at, Quaternion.Euler(0f, Rf(0f, 360f), 0f), new Vector3(sz, sz * 0.45f, sz * 0.8f), 0.35f, rnd.Next(1000), 8, 0.5f);
                        }
                    }
                }
                // Fourteen embers scattered inside the pile's footprint, up to 0.2 m high.
                for (int i = 0; i < 14; i++)
                {
                    var at = At(Rf(-0.72f, 0.72f), Rf(0.02f, 0.2f), Rf(-0.72f, 0.72f));
                    float sz = Rf(0.05f, 0.09f);
                    embers.Blob(at, Quaternion.Euler(0f, Rf(0f, 360f), 0f), new Vector3(sz, sz * 0.5f, sz * 0.8f), 0.35f, rnd.Next(1000), 8, 0.6f);
                }

                // Le poteau, carbonise en haut, avec ses tours de corde.
                var postFoot = At(0f, 0f, -0.18f);
                // The axis leans 0.03 back from vertical, against fwd.
                var axis = (Vector3.up - fwd * 0.03f).normalized;
                // The post is drawn through Log, and its kind 0 record is then swapped for a kind
                // 3 record running 2.45 m, which covers the bark plus the charred top drawn below.
                Log(postFoot, postFoot + axis * 1.95f, 0.085f, false, false);
                s.Pieces.RemoveAt(s.Pieces.Count - 1);
                s.Pieces.Add(new Piece { Kind = 3, A = postFoot, B = postFoot + axis * 2.45f, R = 0.085f, Seed = rnd.Next(1000) });
                // Same value MeasureSpot gave; BreakApart uses it as the post's fallback fall
                // direction.
                s.Front = fwd;
                charred.Tube(postFoot + axis * 1.9300001f, postFoot + axis * 2.43f, 0.083f, 0.3f, 0.3f, 10, 0.06f, rnd.Next(1000), 0f, 0f, false);
                charred.Blob(postFoot + axis * 2.42f, Quaternion.FromToRotation(Vector3.up, axis), new Vector3(0.165f, 0.11f, 0.165f), 0.3f, rnd.Next(1000), 10, 0.6f);
                for (int i = 0; i < 4; i++)
                {
                    // Four rope turns up the post: two at 0.55 m above the board height, 0.055 m
                    // apart, and two more lifted another 0.35 m.
                    var at = postFoot + axis * (top + 0.55f + i * 0.055f + (i > 1 ? 0.35f : 0f));
                    var ax = Quaternion.Euler(Rf(-6f, 6f), 0f, Rf(-6f, 6f)) * axis;
                    rope.Tube(at - ax * 0.014f, at + ax * 0.014f, 0.1f, 0.08f, 0.014f, 16, 0.03f, rnd.Next(1000), 0f, Rf(0f, 1f), true);
                }
                // A loose rope end hanging from the lower turns toward the access side.
                rope.Tube(postFoot + axis * (top + 0.6f) + fwd * 0.09f, postFoot + axis * (top + 0.25f) + fwd * 0.13f + right * 0.04f,
                    0.012f, 0.08f, 0.08f, 6, 0f, rnd.Next(1000), 0f, 0f, false);

                // The root stays at the world origin with no rotation, so children built from
                // world-space points land in place. CollapseUpdate relies on this when it shakes
                // the root around zero.
                s.Root = new GameObject("CreatureBucher");
                PyreArt.Emit(s.Root.transform, "Cendre", ash, PyreArt.Ash, false);
                PyreArt.Emit(s.Root.transform, "Pierres", stones, PyreArt.Field, true);
                PyreArt.Emit(s.Root.transform, "Ecorce", bark, PyreArt.Bark, true);
                PyreArt.Emit(s.Root.transform, "Bois", ends, PyreArt.EndGrain, true);
                PyreArt.Emit(s.Root.transform, "Planches", boards, PyreArt.Board, true);
                PyreArt.Emit(s.Root.transform, "PetitBois", twigs, PyreArt.Twig, true);
                PyreArt.Emit(s.Root.transform, "Corde", rope, PyreArt.Rope, true);
                PyreArt.Emit(s.Root.transform, "Carbonise", charred, PyreArt.Char, true);
                PyreArt.Emit(s.Root.transform, "Charbon", coal, PyreArt.Char, true);
                // Each site gets its own copy of the ember material, so Update and DeadUpdate can
                // drive its emission independently.
                s.Embers = new Material(PyreArt.Embers) { hideFlags = HideFlags.DontSave };
                PyreArt.Emit(s.Root.transform, "Braises", embers, s.Embers, false);

                // The pile collider is 1.49 m square and 0.709 m tall, centered halfway up and
                // turned with the pile.
                var pileCol = new GameObject("BucherCollision");
                pileCol.transform.SetParent(s.Root.transform, false);
                pileCol.transform.SetPositionAndRotation(s.C + Vector3.up * (top + 0.045f) * 0.5f, rot);
                pileCol.AddComponent<BoxCollider>().size = new Vector3(1.49f, top + 0.045f, 1.49f);
                var postCol = new GameObject("PoteauCollision");
                postCol.transform.SetParent(s.Root.transform, false);
                // The post collider is centered halfway along the tilted axis and is 2.45 m long.
                postCol.transform.SetPositionAndRotation(postFoot + axis * 2.45f * 0.5f, Quaternion.FromToRotation(Vector3.up, axis));
                postCol.AddComponent<BoxCollider>().size = new Vector3(0.17f, 2.45f, 0.17f);

                // Four fires on the diagonals, 0.9 m out and 0.12 m up, kept in Fires so Update
                // can set their power and Kill or Extinguish can stop them.
                for (int i = 0; i < 4; i++)
                {
                    var dir = Quaternion.AngleAxis(i * 90f + 45f, Vector3.up) * fwd;
                    var at = s.C + dir * 0.90000004f + Vector3.up * 0.12f;
                    var fire = HolyFire.Ignite(null, Vector3.zero, at, 0.2f, 0.5f, 5, 0.65f, i % 2 == 0, i == 0 ? 0.35f : 0f);
                    fire.Smoke = 0.4f;
                    s.Fires.Add(fire);
                }
                BuildScreen(s, sp, 0.72f);
                Plugin.Log.LogInfo($"Creature : [Bucher] a la place de l'extracteur {s.C} ({sp.How}) : foyer {hearth:0.00} m, dessus a {top + 0.045f:0.00} m, ecran {(s.Screen != null ? "pose" : "AUCUNE place")}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Bucher] construction impossible : " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // L'ecran de l'extracteur, remonte sur pied a cote du bucher, tourne vers l'acces.
        static void BuildScreen(Site s, Spot sp, float L)
        {
            // Tries ten headings relative to the access, starting behind the bonfire at 145
            // degrees and moving toward the sides, at L·1.414 + 0.3 from the center (1.32 m for L
            // 0.72). A spot needs floor within 0.3 m of the site floor, a clear 0.6 m square box
            // from 0.15 to 2.25 m up, and its point 0.5 m up inside an extraction zone; the first
            // spot that passes gets the monitor.
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject", "PhysGrabObjectHinge");
            float[] angles = { 145f, -145f, 120f, -120f, 170f, -170f, 95f, -95f, 60f, -60f };
            float dist = L * 1.414f + 0.3f;
            foreach (float ang in angles)
            {
                var dir = Quaternion.Euler(0f, ang, 0f) * sp.Front;
                var at = s.C + dir * dist;
                if (!FloorAt(new Vector3(at.x, s.Y + 1.5f, at.z), 3f, s.E.transform, out float fy) || Mathf.Abs(fy - s.Y) > 0.3f) continue;
                // The monitor faces a point 3.5 m out along the access direction, or the access
                // direction itself when that point lies straight above.
                var look = s.C + sp.Front * 3.5f - at; look.y = 0f;
                if (look.sqrMagnitude < 0.01f) look = sp.Front;
                var rot = Quaternion.LookRotation(look.normalized, Vector3.up);
                var foot = new Vector3(at.x, fy, at.z);
                if (Physics.CheckBox(foot + Vector3.up * 1.2f, new Vector3(0.3f, 1.05f, 0.3f), rot, mask, QueryTriggerInteraction.Ignore)) continue;
                if (!ExtractionZone.InsideExtraction(foot + Vector3.up * 0.5f, 0f)) continue;
                MakeMonitor(s, foot, rot);
                return;
            }
            Plugin.Log.LogWarning("Creature : [Bucher] pas de place pour l'ecran a cote du bucher");
        }

        /// <summary>
        /// Assembles the monitor from boxes and a lathe base under the site root, so destroying the
        /// root removes it. Each call makes fresh Standard materials. The screen transform, its
        /// material from ExtractorFace.NewScreenMaterial, the point light and the LED material are
        /// handed to ExtractorFace as one Screen and registered.
        /// </summary>
        static void MakeMonitor(Site s, Vector3 foot, Quaternion rot)
        {
            var root = new GameObject("BucherEcran");
            root.transform.SetParent(s.Root.transform, false);
            root.transform.SetPositionAndRotation(foot, rot);
            var metal = Std(new Color(0.13f, 0.13f, 0.14f), 0.35f);
            metal.SetFloat("_Metallic", 0.6f);
            var casing = Std(new Color(0.56f, 0.53f, 0.46f), 0.22f);
            var dark = Std(new Color(0.12f, 0.12f, 0.12f), 0.3f);
            var cable = Std(new Color(0.03f, 0.03f, 0.03f), 0.4f);
            Part(root.transform, "Platine", Lathe(new[] { V(0f, 0f), V(0.24f, 0f), V(0.24f, 0.025f), V(0.08f, 0.05f), V(0f, 0.05f) }, 6, 0f), metal);
            Box(root.transform, metal, new Vector3(0f, 0.9f, 0f), new Vector3(0.06f, 1.75f, 0.06f));
            Box(root.transform, cable, new Vector3(0.045f, 0.85f, -0.03f), new Vector3(0.016f, 1.7f, 0.016f));
            var head = new GameObject("Tete").transform;
            head.SetParent(root.transform, false);
            head.localPosition = new Vector3(0f, 1.98f, 0f);
            // The head sits on top of the pole, tilted 12 degrees about its x axis.
            head.localRotation = Quaternion.Euler(12f, 0f, 0f);
            Box(root.transform, metal, new Vector3(0f, 1.79f, -0.02f), new Vector3(0.16f, 0.06f, 0.2f));
            Box(head, casing, Vector3.zero, new Vector3(0.56f, 0.5f, 0.36f));
            Box(head, casing, new Vector3(0f, -0.01f, -0.29f), new Vector3(0.4f, 0.36f, 0.24f));
            Box(head, dark, new Vector3(0f, 0.02f, 0.182f), new Vector3(0.48f, 0.42f, 0.01f));
            Box(head, casing, new Vector3(0f, -0.215f, 0.183f), new Vector3(0.56f, 0.07f, 0.012f));
            Box(head, dark, new Vector3(0.19f, -0.215f, 0.19f), new Vector3(0.05f, 0.025f, 0.01f));
            // Five thin dark bars across the back of the head's top.
            for (int i = 0; i < 5; i++)
                Box(head, dark, new Vector3(-0.2f + i * 0.04f, 0.2f, -0.12f), new Vector3(0.012f, 0.012f, 0.16f));

            var led = Std(new Color(0.2f, 0.02f, 0.02f), 0.8f);
            led.EnableKeyword("_EMISSION");
            led.SetColor("_EmissionColor", new Color(1f, 0.12f, 0.08f));
            var ledGo = new GameObject("Voyant");
            ledGo.transform.SetParent(head, false);
            ledGo.transform.localPosition = new Vector3(0.12f, -0.215f, 0.19f);
            ledGo.transform.localScale = new Vector3(0.018f, 0.018f, 0.012f);
            ledGo.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(1);
            ledGo.AddComponent<MeshRenderer>().sharedMaterial = led;

            var screen = new GameObject("Ecran");
            screen.transform.SetParent(head, false);
            screen.transform.localPosition = new Vector3(0f, 0.025f, 0.189f);
            // The quad is scaled to 0.36 m and placed 2 mm in front of the dark panel's front face
            // (0.182 + 0.005), turned half round about y.
            screen.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            screen.transform.localScale = new Vector3(0.36f, 0.36f, 1f);
            screen.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            var sr = screen.AddComponent<MeshRenderer>();
            var sm = ExtractorFace.NewScreenMaterial();
            sr.sharedMaterial = sm;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;

            var lightGo = new GameObject("EcranLumiere");
            lightGo.transform.SetParent(head, false);
            lightGo.transform.localPosition = new Vector3(0f, 0f, 0.45f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 2.4f;
            light.intensity = 0.35f;
            light.color = new Color(0.85f, 0.85f, 0.82f);
            light.shadows = LightShadows.None;

            var poleCol = new GameObject("EcranCollision");
            poleCol.transform.SetParent(root.transform, false);
            poleCol.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            // Colliders only for the pole and the head; the base plate and small details have
            // none.
            poleCol.AddComponent<BoxCollider>().size = new Vector3(0.12f, 1.8f, 0.12f);
            var headCol = new GameObject("EcranCollision");
            headCol.transform.SetParent(head, false);
            headCol.transform.localPosition = new Vector3(0f, 0f, -0.08f);
            headCol.AddComponent<BoxCollider>().size = new Vector3(0.56f, 0.5f, 0.6f);

            // Registering makes the screen known to ExtractorFace; Kill unregisters it.
            s.Screen = new ExtractorFace.Screen { T = screen.transform, M = sm, L = light, Led = led };
            ExtractorFace.Register(s.Screen);
        }

        /// <summary>
        /// Unit quad in the XY plane centered on the origin, built on first use and then reused; it
        /// is never destroyed here.
        /// </summary>
        static Mesh QuadMesh()
        {
            if (quadMesh) return quadMesh;
            quadMesh = new Mesh { name = "CreatureQuad", hideFlags = HideFlags.DontSave };
            quadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            quadMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            quadMesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            quadMesh.RecalculateNormals();
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        /// <summary>
        /// Builds one font at p turned by yaw. The Font is returned even if construction throws,
        /// with whatever was assigned. Update skips it without a Root, and the null checks on
        /// Water, WaterT and L cover a partial build.
        /// </summary>
        static Font BuildFont(Vector3 p, float yaw)
        {
            var f = new Font { P = p, Yaw = yaw, WaterY = p.y + WaterH };
            try
            {
                var root = new GameObject("CreatureBenitier");
                root.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, yaw, 0f));
                f.Root = root;
                PyreArt.Ensure();
                var stone = PyreArt.FontOut;
                var dark = PyreArt.FontDark;
                var inner = PyreArt.FontIn;
                var gold = PyreArt.Gold;
                // Profiles are (radius, height) pairs from bottom to top. The outer bowl ends at
                // 0.955 m and radius 0.43, exactly where the inner bowl starts, and the inner bowl
                // descends to 0.79 at the center.
                Part(root.transform, "Socle", Lathe(new[] { V(0f, 0f), V(0.42f, 0f), V(0.42f, 0.08f), V(0.36f, 0.1f), V(0.35f, 0.16f), V(0.29f, 0.18f), V(0f, 0.18f) }, 8, 22.5f), dark);
                Part(root.transform, "Colonne", Lathe(new[] { V(0f, 0.18f), V(0.15f, 0.18f), V(0.15f, 0.21f), V(0.115f, 0.24f), V(0.1f, 0.4f), V(0.1f, 0.6f), V(0.13f, 0.63f), V(0.15f, 0.66f), V(0f, 0.68f) }, 18, 0f), stone);
                Part(root.transform, "Vasque", Lathe(new[] { V(0f, 0.65f), V(0.17f, 0.66f), V(0.31f, 0.72f), V(0.42f, 0.81f), V(0.47f, 0.89f), V(0.485f, 0.935f), V(0.47f, 0.955f), V(0.43f, 0.955f) }, 30, 0f), stone);
                Part(root.transform, "VasqueInterieur", Lathe(new[] { V(0.43f, 0.955f), V(0.415f, 0.93f), V(0.38f, 0.86f), V(0.26f, 0.81f), V(0f, 0.79f) }, 30, 0f, 0.6f, 0.78f, 0.18f), inner);
                // Thirteen points on a 0.016 m circle centered at radius 0.478 and height 0.915.
                // The last point repeats the first and closes the ring, which Lathe spins into a
                // torus.
                var ring = new Vector2[13];
                for (int i = 0; i < 13; i++)
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    ring[i] = V(0.478f + Mathf.Cos(a) * 0.016f, 0.915f + Mathf.Sin(a) * 0.016f);
                }
                Part(root.transform, "AnneauOr", Lathe(ring, 30, 0f, 0.12f, 0f, 0.12f), gold);

                var water = new Material(PyreArt.Water) { hideFlags = HideFlags.DontSave };
                water.mainTextureScale = new Vector2(1.5f, 1.5f);
                f.Water = water;
                var wm = new MeshB();
                // Water disc at local height 0.887, just above WaterH, with radius 0.425, inside
                // the inner rim at 0.43.
                wm.Flat(new Vector3(0f, 0.88699996f, 0f), 0.425f, 40, 0.85f, new Vector2(0.5f, 0.5f));
                PyreArt.Emit(root.transform, "Eau", wm, water, false);
                // Found by the name passed to PyreArt.Emit; DrainUpdate lowers and shrinks this
                // transform.
                f.WaterT = root.transform.Find("Eau");

                // La croix d'or et la petite plaque.
                Box(root.transform, gold, new Vector3(0f, 1.13f, -0.455f), new Vector3(0.035f, 0.4f, 0.03f));
                Box(root.transform, gold, new Vector3(0f, 1.21f, -0.455f), new Vector3(0.2f, 0.035f, 0.03f));
                Box(root.transform, gold, new Vector3(0f, 0.935f, -0.455f), new Vector3(0.07f, 0.03f, 0.05f));
                Box(root.transform, gold, new Vector3(0f, 0.85f, 0.452f), new Vector3(0.018f, 0.085f, 0.01f), Quaternion.Euler(-28f, 0f, 0f));
                Box(root.transform, gold, new Vector3(0f, 0.862f, 0.448f), new Vector3(0.055f, 0.016f, 0.01f), Quaternion.Euler(-28f, 0f, 0f));

                var lg = new GameObject("BenitierLumiere");
                lg.transform.SetParent(root.transform, false);
                lg.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                f.L = lg.AddComponent<Light>();
                f.L.type = LightType.Point;
                f.L.color = new Color(0.62f, 0.82f, 1f);
                f.L.range = 2.6f;
                f.L.intensity = 0.7f;
                f.L.shadows = LightShadows.None;

                // Three stacked colliders for base, column and bowl underside; the bowl collider
                // tops out at 0.79 m.
                Col(root.transform, new Vector3(0f, 0.09f, 0f), new Vector3(0.8f, 0.18f, 0.8f));
                Col(root.transform, new Vector3(0f, 0.44f, 0f), new Vector3(0.28f, 0.5f, 0.28f));
                Col(root.transform, new Vector3(0f, 0.73f, 0f), new Vector3(0.62f, 0.12f, 0.62f));
                // Eight 0.38 m panels at 45-degree steps, 0.45 m from the axis and 0.87 m up, ring
                // the bowl, so no collider covers the basin itself above 0.79 m.
                for (int i = 0; i < 8; i++)
                {
                    var rim = new GameObject("BenitierRebord").transform;
                    rim.SetParent(root.transform, false);
                    rim.localRotation = Quaternion.Euler(0f, i * 45f, 0f);
                    // The position is rotated with the panel, so each panel stands on the rim
                    // facing outward.
                    rim.localPosition = rim.localRotation * new Vector3(0f, 0.87f, 0.45f);
                    rim.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.38f, 0.17f, 0.05f);
                }
                Plugin.Log.LogInfo($"Creature : [Benitier] construit a {p}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Benitier] construction impossible : " + ex.Message);
            }
            return f;
        }

        // Un petit tas de cendres, deux boutons et quelques braises.
        internal static void AshPile(Vector3 at, float h)
        {
            // h sets the size: Lerp clamps it to 0..1, so k runs from 0.6 to 1.2. With h 0.5, k is
            // 0.9 and the ash lumps measure 0.072 to 0.135 m. The pile goes into ashes so Update
            // fades its glow and a collapse blast within 3 m can scatter it. Exceptions are logged
            // and leave no entry.
            try
            {
                var go = new GameObject("CreatureCendres");
                go.transform.position = at;
                var button = DollVisual.Mesh(2);
                PyreArt.Ensure();
                var ash = new MeshB();
                var buttons = new List<CombineInstance>();
                var glow = new MeshB();
                float k = Mathf.Lerp(0.6f, 1.2f, h);
                for (int i = 0; i < 7; i++)
                {
                    var d = UnityEngine.Random.insideUnitCircle * 0.11f * k;
                    float sz = UnityEngine.Random.Range(0.08f, 0.15f) * k;
                    ash.Blob(new Vector3(d.x, 0.01f, d.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                        new Vector3(sz, sz * 0.32f, sz * 0.85f), 0.3f, UnityEngine.Random.Range(0, 1000), 10, 0.3f);
                }
                for (int i = 0; i < 2; i++)
                {
                    // Two copies of DollVisual.Mesh(2), flattened to 6 mm, placed left and right
                    // of the middle and tilted up to 25 degrees.
                    var pos = new Vector3((i == 0 ? -1f : 1f) * 0.045f * k + UnityEngine.Random.Range(-0.02f, 0.02f), 0.035f * k, UnityEngine.Random.Range(-0.03f, 0.03f));
                    buttons.Add(new CombineInstance
                    {
                        mesh = button,
                        transform = Matrix4x4.TRS(pos, Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f), 0f, UnityEngine.Random.Range(-25f, 25f)),
                                                  new Vector3(0.05f * k, 0.006f, 0.05f * k))
                    });
                }
                for (int i = 0; i < 5; i++)
                {
                    var d = UnityEngine.Random.insideUnitCircle * 0.09f * k;
                    float sz = UnityEngine.Random.Range(0.015f, 0.03f);
                    glow.Blob(new Vector3(d.x, 0.03f * k, d.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                        new Vector3(sz, sz * 0.5f, sz), 0.3f, UnityEngine.Random.Range(0, 1000), 8, 0.2f);
                }
                PyreArt.Emit(go.transform, "Cendre", ash, PyreArt.Ash, true);
                Combine(go.transform, "Boutons", buttons, Std(new Color(0.03f, 0.03f, 0.035f), 0.6f), true);
                // The pile owns its glow material, so its fade is independent; Clear and the blast
                // destroy it together with the pile.
                var mat = new Material(PyreArt.Embers) { hideFlags = HideFlags.DontSave };
                mat.SetColor("_EmissionColor", new Color(1f, 0.3f, 0.05f) * 1.6f);
                PyreArt.Emit(go.transform, "Braises", glow, mat, false);
                ashes.Add(new Ash { Go = go, Glow = mat, T0 = Time.time });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Bucher] cendres impossibles : " + ex.Message);
            }
        }

        // ---------- petites briques de modelage ----------

        static Vector2 V(float r, float y) => new Vector2(r, y);

        /// <summary>
        /// Each call makes a new material on the cached Standard shader with the given colour and
        /// smoothness and zero metallic, marked DontSave; the caller owns it.
        /// </summary>
        static Material Std(Color c, float gloss)
        {
            if (!standard) standard = Shader.Find("Standard");
            var m = new Material(standard) { color = c, hideFlags = HideFlags.DontSave };
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// Bakes the instances into one mesh with 32-bit indices, so the vertex count may exceed
        /// 65535, and hangs it under parent with one material. An empty list adds nothing.
        /// </summary>
        static void Combine(Transform parent, string name, List<CombineInstance> parts, Material mat, bool shadows = true)
        {
            if (parts.Count == 0) return;
            var mesh = new Mesh { name = "Creature" + name, hideFlags = HideFlags.DontSave, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(parts.ToArray(), true, true);
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        /// <summary>
        /// Mesh child under parent; shadow casting is optional, while shadow receiving is always
        /// on.
        /// </summary>
        static void Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        /// <summary>
        /// Places DollVisual.Mesh(3) under parent with localScale set to size and an optional local
        /// rotation; it adds no collider.
        /// </summary>
        static void Box(Transform parent, Material mat, Vector3 pos, Vector3 size, Quaternion? rot = null)
        {
            var go = new GameObject("Piece");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot ?? Quaternion.identity;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(3);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Collider-only child with the given local center and size.
        /// </summary>
        static void Col(Transform parent, Vector3 center, Vector3 size)
        {
            var go = new GameObject("BenitierCollision");
            go.transform.SetParent(parent, false);
            var bc = go.AddComponent<BoxCollider>();
            bc.center = center;
            bc.size = size;
        }

        // Un solide de revolution a partir d'un profil (rayon, hauteur).
        static Mesh Lathe(Vector2[] prof, int seg, float startDeg,
                          float tileU = 0.6f, float v0 = 0f, float vH = 1f)
        {
            // Spins each profile segment around y into a band of seg quads. Each band has its own
            // seg + 1 vertex pairs, repeating the seam for UV wrap, so bands share no vertices and
            // normals are smoothed only within a band.
            var V = new List<Vector3>(); var U = new List<Vector2>(); var T = new List<int>();
            for (int s = 0; s + 1 < prof.Length; s++)
            {
                int b = V.Count;
                // Les faces plates prennent leur V le long du rayon.
                float rMid = (prof[s].x + prof[s + 1].x) * 0.5f, yMid = (prof[s].y + prof[s + 1].y) * 0.5f;
                // A segment counts as flat when it rises less than half its radial run. Its V then
                // follows the radius offset from the segment's midpoint, so the texture runs
                // outward across tops and undersides.
                bool flat = Mathf.Abs(prof[s + 1].y - prof[s].y) < Mathf.Abs(prof[s + 1].x - prof[s].x) * 0.5f;
                float Vv(Vector2 p) => ((flat ? yMid + (p.x - rMid) : p.y) - v0) / vH;
                // U repeats laps times around: the circumference over tileU, rounded, at least 1.
                // A radius of 0.42 with tileU 0.6 gives 2π·0.42/0.6 ≈ 4.4, so 4 laps.
                float laps = Mathf.Max(1, Mathf.RoundToInt(6.2831855f * Mathf.Max(rMid, 0.03f) / tileU));
                for (int i = 0; i <= seg; i++)
                {
                    float a = (startDeg + i * 360f / seg) * Mathf.Deg2Rad, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    V.Add(new Vector3(prof[s].x * ca, prof[s].y, prof[s].x * sa));
                    U.Add(new Vector2(i / (float)seg * laps, Vv(prof[s])));
                    V.Add(new Vector3(prof[s + 1].x * ca, prof[s + 1].y, prof[s + 1].x * sa));
                    U.Add(new Vector2(i / (float)seg * laps, Vv(prof[s + 1])));
                }
                for (int i = 0; i < seg; i++)
                {
                    // Vertices alternate inner and outer profile point per step, so k and k + 1
                    // form one edge and k + 2, k + 3 the next; two triangles close the quad.
                    int k = b + i * 2;
                    T.Add(k); T.Add(k + 1); T.Add(k + 2);
                    T.Add(k + 1); T.Add(k + 3); T.Add(k + 2);
                }
            }
            var m = new Mesh { name = "CreatureTour", hideFlags = HideFlags.DontSave };
            m.SetVertices(V); m.SetUVs(0, U); m.SetTriangles(T, 0);
            m.RecalculateNormals(); m.RecalculateBounds(); m.RecalculateTangents();
            return m;
        }

        /// <summary>
        /// Near a built site (within 1 m of its center horizontally), returns the hearth radius
        /// minus 0.12, clamped to 0.9..1.5; a hearth of 1.25 gives 1.13. Elsewhere it returns 1.3.
        /// </summary>
        internal static float CircleRadiusAt(Vector3 p)
        {
            foreach (var s in sites)
            {
                if (!s.Root) continue;
                if (new Vector2(s.C.x - p.x, s.C.z - p.z).magnitude < 1f)
                    return Mathf.Clamp(s.Hearth - 0.12f, 0.9f, 1.5f);
            }
            return 1.3f;
        }

        // ---------- la mort du bucher ----------

        internal static void Extinguish()
        {
            // Marks each live site dead once by setting DeadAt, which hands it to DeadUpdate, then
            // stops its fires and releases smoke around and above the pile. Each font with a root
            // starts draining and gurgles. Repeat calls skip sites already dead and fonts already
            // draining.
            float now = Time.time;
            foreach (var s in sites)
            {
                if (s.DeadAt >= 0f) continue;
                s.DeadAt = now;
                foreach (var f in s.Fires) f.Stop();
                for (int i = 0; i < 4; i++)
                    HolyFire.SmokeOut(s.C + Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward * 0.9f + Vector3.up * 0.3f, 2.2f);
                HolyFire.SmokeOut(new Vector3(s.C.x, s.Top + 0.2f, s.C.z), 3f);
                Plugin.Log.LogInfo($"Creature : [Bucher] plus alimente : le feu meurt en {s.C}");
            }
            foreach (var f in fonts)
            {
                if (f.DrainAt >= 0f || !f.Root) continue;
                f.DrainAt = now;
                DesertSfx.Gurgle(new Vector3(f.P.x, f.WaterY, f.P.z));
                Plugin.Log.LogInfo($"Creature : [Benitier] il se vide ({f.P})");
            }
        }

        /// <summary>
        /// Drives a dead site. Embers fade as the square of the remaining fraction of 25 s, smoke
        /// puffs rise, and the wood fades toward DeadTint; once a collapse has started, it is
        /// advanced here as well.
        /// </summary>
        static void DeadUpdate(Site s, float now, float dt)
        {
            float t = now - s.DeadAt;
            if (s.Embers)
            {
                float k = Mathf.Clamp01(1f - t / 25f);
                k *= k;
                float e = (1.1f + 0.7f * Mathf.PerlinNoise(s.Seed, now * 1.3f)) * k;
                s.Embers.SetColor("_EmissionColor", new Color(1f, 0.28f, 0.05f) * e);
                s.SmokeT -= dt;
                // Puffs come every 0.6 to 1.6 s while k exceeds 0.05, that is for about the first
                // 19.4 s, and stop once a collapse begins.
                if (k > 0.05f && s.SmokeT <= 0f && s.CollapseAt < 0f)
                {
                    s.SmokeT = UnityEngine.Random.Range(0.6f, 1.6f);
                    var d = UnityEngine.Random.insideUnitCircle * 0.7f;
                    HolyFire.Puff(s.C + new Vector3(d.x, UnityEngine.Random.Range(0.1f, 0.5f), d.y),
                        new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f), UnityEngine.Random.Range(0.25f, 0.45f), UnityEngine.Random.Range(-0.05f, 0.05f)),
                        UnityEngine.Random.Range(2f, 3.2f), UnityEngine.Random.Range(0.18f, 0.32f), new Color(0.3f, 0.29f, 0.28f, 0.06f * k + 0.02f));
                }
            }
            // Share of Gore.Level above Desertion.Threshold, over the rest of the range. Example:
            // threshold 0.5, level 0.75 gives gore 0.5, and the tint reaches 0.675 after 4 s. The
            // 0.01 floor keeps the division finite at threshold 1.
            float gore = Mathf.Clamp01((Gore.Level - Desertion.Threshold) / Mathf.Max(0.01f, 1f - Desertion.Threshold));
            float tint = Mathf.Clamp01(0.35f + 0.65f * gore) * Mathf.Clamp01(t / 4f);
            // Repainted only when the tint moves by more than 0.01, and only for direct children
            // of the root other than the stones, so the stone ring and the monitor's parts keep
            // their colours.
            if (Mathf.Abs(tint - s.TintK) > 0.01f && s.Root)
            {
                s.TintK = tint;
                var col = Color.Lerp(Color.white, DeadTint, tint);
                foreach (var r in s.Root.GetComponentsInChildren<MeshRenderer>(true))
                    if (r && r.transform.parent == s.Root.transform && r.name != "Pierres") Tint(r, col);
            }
            if (s.CollapseAt >= 0f) CollapseUpdate(s, now);
        }

        /// <summary>
        /// Writes the base colour times c into the renderer's property block, keeping the
        /// material's alpha. Reading the block first preserves its other values, and the shared
        /// material is untouched. Materials without _Color are tinted from white.
        /// </summary>
        static void Tint(Renderer r, Color c)
        {
            if (!r || !r.sharedMaterial) return;
            if (tintMpb == null) tintMpb = new MaterialPropertyBlock();
            r.GetPropertyBlock(tintMpb);
            var baseC = r.sharedMaterial.HasProperty("_Color") ? r.sharedMaterial.color : Color.white;
            tintMpb.SetColor("_Color", new Color(baseC.r * c.r, baseC.g * c.g, baseC.b * c.b, baseC.a));
            r.SetPropertyBlock(tintMpb);
        }

        // Le benitier se vide en six secondes, en bouillonnant.
        static void DrainUpdate(Font f, float now, float dt)
        {
            // Over six seconds, smoothstepped, the water disc sinks 0.15 m and shrinks to 55
            // percent, and its renderer is hidden at the end. Emission darkens within the first
            // three seconds, because k is doubled, and the light fades with the level.
            float k = Mathf.Clamp01((now - f.DrainAt) / 6f);
            float e = k * k * (3f - 2f * k);
            if (f.WaterT)
            {
                f.WaterT.localPosition = new Vector3(0f, -0.15f * e, 0f);
                float sc = Mathf.Lerp(1f, 0.55f, e);
                f.WaterT.localScale = new Vector3(sc, 1f, sc);
                var r = f.WaterT.GetComponent<Renderer>();
                if (r) r.enabled = k < 0.999f;
            }
            if (f.Water)
            {
                f.Phase += dt * 6f;
                f.Water.mainTextureOffset = new Vector2(f.Phase * 0.02f, f.Phase * 0.013f);
                f.Water.SetColor("_EmissionColor", Color.Lerp(new Color(0.13f, 0.3f, 0.45f), new Color(0.02f, 0.03f, 0.03f), Mathf.Clamp01(k * 2f)));
                f.Water.color = Color.Lerp(new Color(0.32f, 0.52f, 0.64f), new Color(0.12f, 0.14f, 0.13f), k);
            }
            if (f.L) f.L.intensity = 0.7f * (1f - e);
            f.BubbleT -= dt;
            // Bubbles spawn every 0.04 to 0.14 s while k is below 0.92, that is for about 5.5 s,
            // closer to the middle as the level drops; 15 percent of them also spawn rings.
            if (k < 0.92f && f.BubbleT <= 0f)
            {
                f.BubbleT = UnityEngine.Random.Range(0.04f, 0.14f);
                var d = UnityEngine.Random.insideUnitCircle * BasinR * 0.5f * (1f - e * 0.6f);
                float y = f.WaterY - 0.15f * e;
                HolyFire.Bubble(new Vector3(f.P.x + d.x, y + 0.01f, f.P.z + d.y), UnityEngine.Random.Range(0.012f, 0.035f));
                if (UnityEngine.Random.value < 0.15f)
                    HolyFire.Rings(new Vector3(f.P.x, y, f.P.z), new Vector3(f.P.x + d.x, y, f.P.z + d.y), 0.2f, 1);
            }
        }

        /// <summary>
        /// Extinguish comes first so every site has DeadAt set, because CollapseUpdate is reached
        /// only through DeadUpdate. Each built site not yet collapsing gets CollapseAt, cleared
        /// one-shot flags, and a red point light 0.25 m above its center that starts dark. The
        /// light has no parent, so Kill destroys it separately.
        /// </summary>
        internal static void BeginCollapse()
        {
            Extinguish();
            foreach (var s in sites)
            {
                if (!s.Root || s.CollapseAt >= 0f) continue;
                s.CollapseAt = Time.time;
                s.Fx = 0;
                var go = new GameObject("CreatureBucherLueurDessous");
                go.transform.position = s.C + Vector3.up * 0.25f;
                s.Under = go.AddComponent<Light>();
                s.Under.type = LightType.Point;
                s.Under.color = new Color(1f, 0.1f, 0.04f);
                s.Under.range = 5f;
                s.Under.intensity = 0f;
                s.Under.shadows = LightShadows.None;
                Plugin.Log.LogInfo($"Creature : [Bucher] effondrement ({s.Pieces.Count} pieces)");
            }
        }

        /// <summary>
        /// True only the first time a bit is asked for on a site. Bits 1, 2, 4, 8 and 16 each mark
        /// one collapse stage, so each stage's effects fire once even though this runs every frame.
        /// </summary>
        static bool Once(Site s, int bit)
        {
            if ((s.Fx & bit) != 0) return false;
            s.Fx |= bit;
            return true;
        }

        // Tremblement, craquement a 1,8 s, explosion de debris a 2,5 s.
        static void CollapseUpdate(Site s, float now)
        {
            // Runs every frame once a collapse has started. The light below ramps up to 2.2 by the
            // crack, flickers between 2.6 and 4.6 until the blast, then decays from 9 at a rate of
            // e^−1.6 per second and is destroyed 4 s after the blast. The ash bed disappears at
            // 3.6 s.
            float t = now - s.CollapseAt;
            float crack = 1.8f, blast = 2.5f;
            var top = new Vector3(s.C.x, s.Top, s.C.z);
            if (Once(s, 1)) { DesertSfx.Creak(top); DesertSfx.Rumble(s.C); }
            if (t > 0.95f && Once(s, 2)) DesertSfx.Creak(top + Vector3.up * 0.5f);
            if (t < crack && s.Root)
            {
                // Before the crack, the root jitters about the world origin with an amplitude
                // growing from 4 to 26 mm, half as much vertically.
                float amp = 0.004f + 0.022f * (t / crack);
                s.Root.transform.position = new Vector3((Mathf.PerlinNoise(now * 31f, 1f) - 0.5f) * amp,
                                                        (Mathf.PerlinNoise(now * 27f, 4f) - 0.5f) * amp * 0.5f,
                                                        (Mathf.PerlinNoise(now * 29f, 7f) - 0.5f) * amp);
                // The per-frame chance of deltaTime × 14 gives roughly fourteen dust puffs per
                // second falling from the top.
                if (UnityEngine.Random.value < Time.deltaTime * 14f)
                {
                    var d = UnityEngine.Random.insideUnitCircle * 0.7f;
                    HolyFire.Puff(new Vector3(s.C.x + d.x, s.Top - UnityEngine.Random.Range(0f, 0.5f), s.C.z + d.y), new Vector3(0f, -0.35f, 0f),
                        UnityEngine.Random.Range(1f, 1.8f), UnityEngine.Random.Range(0.06f, 0.14f), new Color(0.35f, 0.34f, 0.33f, 0.14f));
                }
            }
            if (s.Under)
            {
                float k = t < crack ? t / crack * 2.2f
                        : t < blast ? 2.6f + 2f * Mathf.PerlinNoise(now * 20f, 0f)
                        : Mathf.Max(0f, 9f * Mathf.Exp(-(t - blast) * 1.6f));
                s.Under.intensity = k * (0.85f + 0.15f * Mathf.PerlinNoise(now * 13f, 3f));
                if (t > blast + 4f)
                {
                    UnityEngine.Object.Destroy(s.Under.gameObject);
                    s.Under = null;
                }
            }
            if (t >= crack && Once(s, 4))
            {
                // The root is put back at zero so the hidden originals stay exactly where they
                // were built.
                if (s.Root) s.Root.transform.position = Vector3.zero;
                DesertSfx.Crack(top);
                try
                {
                    GameDirector.instance?.CameraShake.ShakeDistance(5f, 3f, 16f, s.C, 0.7f);
                    GameDirector.instance?.CameraImpact.ShakeDistance(4f, 3f, 14f, s.C, 0.15f);
                }
                catch { }
                // At the crack, the pile is split into debris, and a ring of sixteen dust puffs
                // goes out at ground level.
                BreakApart(s);
                for (int i = 0; i < 16; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                    HolyFire.Puff(s.C + dir * 0.8f + Vector3.up * 0.15f, dir * UnityEngine.Random.Range(0.4f, 0.9f) + Vector3.up * 0.15f,
                        UnityEngine.Random.Range(1.5f, 2.5f), UnityEngine.Random.Range(0.25f, 0.45f), new Color(0.32f, 0.31f, 0.3f, 0.16f));
                }
            }
            if (t >= blast && Once(s, 8))
            {
                try { GameDirector.instance?.CameraImpact.ShakeDistance(6f, 3f, 16f, s.C, 0.2f); } catch { }
                DesertSfx.Rumble(s.C);
                // At the blast: 46 sparks, 24 outward smoke puffs, and the scattering of ash piles
                // within 3 m (squared distance 9).
                for (int i = 0; i < 46; i++)
                    HolyFire.Spark(s.C + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.3f,
                        new Vector3(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(1.5f, 4.5f), UnityEngine.Random.Range(-3f, 3f)),
                        UnityEngine.Random.Range(0.6f, 1.5f), UnityEngine.Random.Range(0.012f, 0.03f), new Color(1f, UnityEngine.Random.Range(0.08f, 0.3f), 0.04f));
                for (int i = 0; i < 24; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 15f + UnityEngine.Random.Range(-6f, 6f), 0f) * Vector3.forward;
                    HolyFire.Puff(s.C + dir * 0.6f + Vector3.up * 0.1f, dir * UnityEngine.Random.Range(2f, 3.4f) + Vector3.up * 0.1f,
                        UnityEngine.Random.Range(1.8f, 3f), UnityEngine.Random.Range(0.3f, 0.55f), new Color(0.27f, 0.25f, 0.24f, 0.18f));
                }
                // Le souffle disperse les tas de cendres tout proches.
                for (int i = ashes.Count - 1; i >= 0; i--)
                {
                    var a = ashes[i];
                    if (!a.Go) continue;
                    if ((a.Go.transform.position - s.C).sqrMagnitude > 9f) continue;
                    HolyFire.SmokeOut(a.Go.transform.position, 0.8f);
                    UnityEngine.Object.Destroy(a.Go);
                    if (a.Glow) UnityEngine.Object.Destroy(a.Glow);
                    ashes.RemoveAt(i);
                }
            }
            // Only the ash bed is found and hidden by name; the stone ring stays.
            if (t >= 3.6f && Once(s, 16) && s.Root)
            {
                var ash = s.Root.transform.Find("Cendre");
                if (ash)
                {
                    var r = ash.GetComponent<Renderer>();
                    if (r) r.enabled = false;
                }
                HolyFire.SmokeOut(s.C + Vector3.up * 0.1f, 2.5f);
            }
            AnimateDebris(s, t, crack, blast);
        }

        // Le bucher eclate : chaque piece devient un debris avec sa trajectoire ;
        // le poteau tombe du cote le plus degage.
        static void BreakApart(Site s)
        {
            // Hides the renderers and destroys the colliders on the root's direct children, except
            // the ash bed and stones. It then builds one debris object per recorded piece under a
            // separate ruins root. Each piece is rebuilt around a pivot and tinted dead, and a
            // piece that throws is logged and skipped.
            if (!s.Root) return;
            foreach (Transform t in s.Root.transform)
            {
                if (t.name == "Cendre" || t.name == "Pierres") continue;
                var r = t.GetComponent<Renderer>();
                if (r) r.enabled = false;
                var col = t.GetComponent<Collider>();
                if (col) UnityEngine.Object.Destroy(col);
            }
            s.Ruin = new GameObject("CreatureBucherRuines");
            // Seeded from the center (17x + 5z), so the same site scatters the same way.
            var rnd = new System.Random(Mathf.RoundToInt(s.C.x * 17f + s.C.z * 5f));
            float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // Same radius as CircleRadiusAt, 0.9 to 1.5 m.
            float reach = Mathf.Clamp(s.Hearth - 0.12f, 0.9f, 1.5f);
            var tint = DeadTint;
            foreach (var p in s.Pieces)
            {
                try
                {
                    var d = new Debris { P = p };
                    var go = new GameObject("Debris");
                    go.transform.SetParent(s.Ruin.transform, false);
                    d.T = go.transform;
                    // Pivot: the board center for boards, the foot for the post, and the midpoint
                    // of the two ends otherwise.
                    var c = p.Kind == 1 ? p.A : p.Kind == 3 ? p.A : (p.A + p.B) * 0.5f;
                    BuildPieceMesh(go.transform, p, c);
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true)) Tint(r, tint);
                    d.P0 = c;
                    d.Q0 = Quaternion.identity;
                    go.transform.SetPositionAndRotation(c, Quaternion.identity);
                    var jolt = new Vector3(Rf(-1f, 1f), 0f, Rf(-1f, 1f));
                    if (p.Kind == 3)
                    {
                        d.Len = Vector3.Distance(p.A, p.B);
                        d.Foot0 = p.A;
                        // The post tests twelve jittered headings for the longest clear run, up to
                        // reach + length + 0.6 m, and falls toward the best one, or toward Front
                        // if every ray reports nothing clear.
                        float bestClear = -1f;
                        var fall = s.Front;
                        for (int i = 0; i < 12; i++)
                        {
                            var dir = Quaternion.Euler(0f, i * 30f + Rf(-8f, 8f), 0f) * Vector3.forward;
                            float cl = Clearance(s, s.C, dir, reach + d.Len + 0.6f);
                            if (cl > bestClear) { bestClear = cl; fall = dir; }
                        }
                        d.FallDir = fall;
                        // The foot slides clearance − length − 0.25, clamped to 0..reach + 0.15.
                        // Example: clearance 4, length 2.45, reach 1.13: 1.3 is capped to 1.28.
                        float slide = Mathf.Clamp(bestClear - d.Len - 0.25f, 0f, reach + 0.15f);
                        d.Foot2 = s.C + fall * slide;
                        d.Foot2.y = FloorY(s, d.Foot2) + p.R;
                        d.Flight = 0.95f;
                    }
                    else
                    {
                        // Other pieces fly outward from the center, turned up to 30 degrees; a
                        // piece whose pivot is within 0.1 m of the center's vertical uses the
                        // random jolt instead.
                        var outDir = new Vector3(c.x - s.C.x, 0f, c.z - s.C.z);
                        if (outDir.sqrMagnitude < 0.01f) outDir = jolt;
                        outDir = Quaternion.Euler(0f, Rf(-30f, 30f), 0f) * outDir.normalized;
                        float want = Rf(reach + 0.2f, reach + 1.25f);
                        // A random want between reach + 0.2 and reach + 1.25 is cut to clearance −
                        // 0.35, never below 0.3. Example: reach 1.13, want 2.0, clearance 1.5
                        // gives 1.15.
                        float dist = Mathf.Max(0.3f, Mathf.Min(want, Clearance(s, s.C, outDir, want + 0.5f) - 0.35f));
                        var land = s.C + outDir * dist;
                        float rest = p.Kind == 1 ? 0.02f : p.R;
                        // The resting height is the floor plus about the piece's thickness (0.02
                        // for boards, the radius otherwise), with up to 5 cm of randomness.
                        land.y = FloorY(s, land) + rest * 0.95f + Rf(0f, 0.05f);
                        d.P2 = land;
                        // Board meshes are baked with p.Rot, so Inverse(p.Rot) first undoes it;
                        // then comes a random yaw, a 6-degree wobble, and a flip one time in four.
                        if (p.Kind == 1)
                            d.Q2 = Quaternion.Euler(Rf(-6f, 6f), Rf(0f, 360f), (rnd.Next(4) == 0 ? 180f : 0f) + Rf(-6f, 6f)) * Quaternion.Inverse(p.Rot);
                        else
                        {
                            // Rods swing their axis onto a random horizontal direction and then
                            // roll around it.
                            var axis = (p.B - p.A).normalized;
                            var lay = Quaternion.Euler(0f, Rf(0f, 360f), 0f) * Vector3.forward;
                            d.Q2 = Quaternion.AngleAxis(Rf(0f, 360f), lay) * Quaternion.FromToRotation(axis, lay);
                        }
                        // P1 is the sag before the blast: a drop of up to 0.55 m of the pivot's
                        // height above floor + 0.1, scaled by 0.4..0.9, with a small outward
                        // shift.
                        float drop = Mathf.Clamp(c.y - (s.Y + 0.1f), 0f, 0.55f) * Rf(0.4f, 0.9f);
                        d.P1 = c + Vector3.down * drop + outDir * Rf(0.02f, 0.12f);
                        // A tilt of up to 14 degrees about the horizontal line perpendicular to
                        // the jolt; the tiny x term keeps the axis from being zero when the jolt
                        // is.
                        d.Q1 = Quaternion.AngleAxis(Rf(-14f, 14f), new Vector3(jolt.z, 0f, -jolt.x).normalized + Vector3.right * 0.001f);
                        // Flight time of 0.55 to 0.95 s, scaled from 0.8 to 1.2 with distance, so
                        // farther pieces stay airborne longer.
                        d.Flight = Rf(0.55f, 0.95f) * Mathf.Lerp(0.8f, 1.2f, dist / (reach + 1.25f));
                        // Arc height of 0.25 to 0.9 m, plus 0.4 times the pivot's height above the
                        // floor.
                        d.Hump = Rf(0.25f, 0.9f) + Mathf.Max(0f, c.y - s.Y) * 0.4f;
                        d.Spin = Rf(90f, 420f) * (rnd.Next(2) == 0 ? -1f : 1f);
                        d.SpinAxis = new Vector3(Rf(-1f, 1f), Rf(-0.3f, 0.3f), Rf(-1f, 1f)).normalized;
                    }
                    s.Bits.Add(d);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Creature : [Bucher] debris : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The floor under p if found within 0.6 m of the site floor, otherwise the site floor; the
        /// probe skips the extractor when it still exists.
        /// </summary>
        static float FloorY(Site s, Vector3 p)
        {
            if (FloorAt(new Vector3(p.x, s.Y + 1.2f, p.z), 2.6f, s.E ? s.E.transform : null, out float y) && Mathf.Abs(y - s.Y) < 0.6f)
                return y;
            return s.Y;
        }

        // La place libre dans une direction, a hauteur de genou (les objets mobiles ne comptent pas).
        static float Clearance(Site s, Vector3 from, Vector3 dir, float max)
        {
            // The ray runs at 0.35 m above the site floor and ignores the pyre's own colliders and
            // non-kinematic rigidbodies; with no hit, it returns max.
            var o = new Vector3(from.x, s.Y + 0.35f, from.z);
            float best = max;
            foreach (var h in Physics.RaycastAll(o, dir, max, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                if (!h.collider || IsOurs(h.collider)) continue;
                if (h.collider.attachedRigidbody && !h.collider.attachedRigidbody.isKinematic) continue;
                if (h.distance < best) best = h.distance;
            }
            return best;
        }

        /// <summary>
        /// Rebuilds one recorded piece relative to the pivot c, with texture offsets u and v taken
        /// from the piece's seed, so the debris matches the built shape within a few details.
        /// </summary>
        static void BuildPieceMesh(Transform parent, Piece p, Vector3 c)
        {
            float u = p.Seed % 97 / 97f;
            float v = p.Seed % 53 / 53f;
            switch (p.Kind)
            {
                case 0:
                {
                    var bark = new MeshB();
                    var ends = new MeshB();
                    var a = p.A - c;
                    var b = p.B - c;
                    var dir = (b - a).normalized;
                    bark.Tube(a, b, p.R, p.Burnt ? 0.3f : 0.35f, p.Burnt ? 0.3f : 0.7f, 10, 0.07f, p.Seed, u, v, false);
                    float capR = p.R * 1.075f;
                    ends.Disc(a, -dir, capR, 12, p.Seed % 360, Vector2.zero, p.Burnt ? 0.5f : 1f);
                    ends.Disc(b, dir, capR, 12, p.Seed * 7 % 360, Vector2.zero, p.Burnt ? 0.5f : 1f);
                    PyreArt.Emit(parent, "Ecorce", bark, p.Burnt ? PyreArt.Char : PyreArt.Bark, true);
                    PyreArt.Emit(parent, "Bout", ends, p.Burnt ? PyreArt.Char : PyreArt.EndGrain, true);
                    return;
                }
                case 1:
                {
                    var board = new MeshB();
                    board.Box(Vector3.zero, p.Rot, p.Size, 0.22f, 1.5f, new Vector2(0f, v));
                    PyreArt.Emit(parent, "Planche", board, PyreArt.Board, true);
                    return;
                }
                case 2:
                {
                    var twigs = new MeshB();
                    var rope = new MeshB();
                    var a = p.A - c;
                    var b = p.B - c;
                    var along = (b - a).normalized;
                    // A bundle lying almost vertical falls back to world right for its side axis.
                    var side = Vector3.Cross(along, Vector3.up);
                    if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                    side.Normalize();
                    var lift = Vector3.Cross(along, side).normalized;
                    var rnd = new System.Random(p.Seed);
                    for (int i = 0; i < 6; i++)
                    {
                        var o = side * ((float)rnd.NextDouble() - 0.5f) * 0.12f + lift * ((float)rnd.NextDouble() - 0.5f) * 0.12f;
                        twigs.Tube(a + o - along * 0.05f, b + o * 1.3f + along * 0.08f, 0.012f + (float)rnd.NextDouble() * 0.006f,
                            0.1f, 0.35f, 6, 0.1f, rnd.Next(1000), u, v, false);
                    }
                    var knot = Vector3.Lerp(a, b, 0.45f);
                    rope.Tube(knot - along * 0.013f, knot + along * 0.013f, 0.087f, 0.08f, 0.013f, 14, 0.04f, p.Seed, 0f, v, true);
                    PyreArt.Emit(parent, "PetitBois", twigs, PyreArt.Twig, true);
                    PyreArt.Emit(parent, "Corde", rope, PyreArt.Rope, true);
                    return;
                }
                case 3:
                {
                    var pole = new MeshB();
                    var burnt = new MeshB();
                    var tip = p.B - c;
                    var dir = tip.normalized;
                    float len = tip.magnitude;
                    // From the foot at the origin, the bark runs to len − 0.5 and the charred part
                    // from len − 0.52 to len − 0.02; for 2.45 m that is 1.95 and 1.93 to 2.43,
                    // matching the built post.
                    pole.Tube(Vector3.zero, dir * (len - 0.5f), p.R, 0.35f, 0.7f, 10, 0.07f, p.Seed, u, v, false);
                    burnt.Tube(dir * (len - 0.52f), dir * (len - 0.02f), p.R * 0.98f, 0.3f, 0.3f, 10, 0.06f, p.Seed + 1, 0f, 0f, false);
                    burnt.Blob(dir * (len - 0.03f), Quaternion.FromToRotation(Vector3.up, dir), new Vector3(0.165f, 0.11f, 0.165f), 0.3f, p.Seed + 2, 10, 0.6f);
                    burnt.Disc(Vector3.zero, -dir, p.R * 1.05f, 12, 0f, Vector2.zero, 0.5f);
                    PyreArt.Emit(parent, "Poteau", pole, PyreArt.Bark, true);
                    PyreArt.Emit(parent, "PoteauCarbonise", burnt, PyreArt.Char, true);
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Smoothstep on [0, 1]: 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Moves every debris piece from the crack onward. The post tilts about its foot and
        /// slides, while other pieces sag until the blast, fly along an arc and bounce where they
        /// land.
        /// </summary>
        static void AnimateDebris(Site s, float t, float crack, float blast)
        {
            if (s.Bits.Count == 0 || t < crack) return;
            foreach (var d in s.Bits)
            {
                if (!d.T) continue;
                if (d.P.Kind == 3)
                {
                    // Le poteau bascule autour de son pied, puis glisse et rebondit.
                    float tilt, slide;
                    if (t < blast)
                    {
                        float k = (t - crack) / (blast - crack);
                        // The post leans to 22 degrees by the blast, then to 88 degrees by the end
                        // of its flight.
                        tilt = 22f * k * k;
                        slide = 0f;
                    }
                    else
                    {
                        float k = Mathf.Clamp01((t - blast) / d.Flight);
                        tilt = 22f + 66f * k * k;
                        slide = Ease(k);
                    }
                    // Landing is marked once, with dust 0.6 of the post's length out along the
                    // fall.
                    if (t >= blast + d.Flight && d.Landed < 0f)
                    {
                        d.Landed = t;
                        Land(s, d.Foot2 + d.FallDir * d.Len * 0.6f, 1.6f);
                    }
                    // A bounce of about 6 cm with 0.22 s periods that dies out quickly after
                    // landing.
                    float bounce = d.Landed >= 0f ? Mathf.Abs(Mathf.Sin((t - d.Landed) * Mathf.PI / 0.22f)) * 0.06f * Mathf.Exp(-(t - d.Landed) * 9f) : 0f;
                    var hinge = Vector3.Cross(Vector3.up, d.FallDir).normalized;
                    var pos = Vector3.Lerp(d.Foot0, d.Foot2, slide);
                    // The height goes from the foot's start height toward Foot2 in step with the
                    // tilt, reaching Foot2.y at 88 degrees.
                    pos.y = Mathf.Lerp(d.Foot0.y, d.Foot2.y, Mathf.Clamp01(tilt / 88f)) + bounce;
                    var axis = (d.P.B - d.P.A).normalized;
                    // Tilts about the horizontal hinge perpendicular to the fall direction.
                    d.T.SetPositionAndRotation(pos, Quaternion.AngleAxis(tilt, hinge) * Quaternion.FromToRotation(axis, Vector3.up) * Quaternion.FromToRotation(Vector3.up, axis));
                }
                else if (t < blast)
                {
                    // Before the blast, the piece eases into its sag pose, with a shake shrinking
                    // from 1 cm to nothing.
                    float k = Ease((t - crack) / (blast - crack));
                    float shake = (1f - k) * 0.01f;
                    d.T.SetPositionAndRotation(Vector3.Lerp(d.P0, d.P1, k * k) + UnityEngine.Random.insideUnitSphere * shake, Quaternion.Slerp(d.Q0, d.Q1, k));
                }
                else
                {
                    float k = Mathf.Clamp01((t - blast) / d.Flight);
                    if (k < 1f)
                    {
                        // Straight line from P1 to P2 plus a parabola 4k(1 − k) that peaks at Hump
                        // when k is 0.5.
                        var pos = Vector3.Lerp(d.P1, d.P2, k) + Vector3.up * d.Hump * 4f * k * (1f - k);
                        // The extra spin follows sin(kπ), so it is back to zero on landing and the
                        // piece rests exactly at Q2.
                        var rot = Quaternion.Slerp(d.Q1, d.Q2, Ease(k)) * Quaternion.AngleAxis(Mathf.Sin(k * Mathf.PI) * d.Spin, d.SpinAxis);
                        d.T.SetPositionAndRotation(pos, rot);
                    }
                    else
                    {
                        if (d.Landed < 0f)
                        {
                            d.Landed = t;
                            // Logs land with full-size effects and boards with 0.6; bundles
                            // trigger effects only 40 percent of the time.
                            if (d.P.Kind != 2 || UnityEngine.Random.value < 0.4f)
                                Land(s, d.P2, d.P.Kind == 0 ? 1f : 0.6f);
                        }
                        float since = t - d.Landed;
                        // Bounce of up to 7 cm with 0.2 s periods, damped and stopped after 0.5 s.
                        float bounce = since < 0.5f ? Mathf.Abs(Mathf.Sin(since * Mathf.PI / 0.2f)) * 0.07f * Mathf.Exp(-since * 8f) : 0f;
                        d.T.SetPositionAndRotation(d.P2 + Vector3.up * bounce, d.Q2);
                    }
                }
            }
        }

        /// <summary>
        /// Landing effect: a dust puff scaled by size, a spark half the time, and a crackle 35
        /// percent of the time.
        /// </summary>
        static void Land(Site s, Vector3 at, float size)
        {
            HolyFire.Puff(at, new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0.25f, UnityEngine.Random.Range(-0.2f, 0.2f)),
                UnityEngine.Random.Range(1.2f, 2f), 0.22f * size, new Color(0.3f, 0.29f, 0.28f, 0.14f));
            if (UnityEngine.Random.value < 0.5f)
                HolyFire.Spark(at + Vector3.up * 0.05f, Vector3.up * UnityEngine.Random.Range(0.6f, 1.4f) + UnityEngine.Random.insideUnitSphere * 0.5f,
                    UnityEngine.Random.Range(0.4f, 0.9f), 0.012f, new Color(1f, 0.3f, 0.06f));
            if (UnityEngine.Random.value < 0.35f)
                HolyFire.LogCrackle(at);
        }

        /// <summary>
        /// State of one bonfire from build to collapse.
        /// </summary>
        sealed class Site
        {
            public ExtractionPoint E;
            /// <summary>
            /// Center on the floor; its y equals Y after MeasureSpot.
            /// </summary>
            public Vector3 C;
            public float R;
            public float Y;
            /// <summary>
            /// Absolute height of the board surface.
            /// </summary>
            public float Top;
            /// <summary>
            /// Radius of the ash bed and stone ring.
            /// </summary>
            public float Hearth;
            public GameObject Root;
            public Material Embers;
            public float Seed;
            /// <summary>
            /// Time until which the fires burn at full power; 0 means no flare.
            /// </summary>
            public float FlareUntil;
            public GameObject RoomVol;
            public bool RoomVolWas;
            public ExtractorFace.Screen Screen;
            /// <summary>
            /// Flat unit direction toward the access.
            /// </summary>
            public Vector3 Front;
            public float SmokeT;
            public GameObject Ruin;
            public Light Under;
            /// <summary>
            /// Bit set of collapse stages already run; see Once.
            /// </summary>
            public int Fx;
            public readonly List<HolyFire.Fire> Fires = new List<HolyFire.Fire>();
            /// <summary>
            /// Renderers, colliders and behaviours disabled by HideExtractor, kept so KeepHidden
            /// and RestoreExtractor act on exactly those.
            /// </summary>
            public readonly List<Renderer> OffR = new List<Renderer>();
            public readonly List<Collider> OffC = new List<Collider>();
            public readonly List<Behaviour> OffB = new List<Behaviour>();
            /// <summary>
            /// Geometry records, with Kind 0 log, 1 board, 2 bundle, 3 post, that BreakApart turns
            /// into debris.
            /// </summary>
            public readonly List<Piece> Pieces = new List<Piece>();
            /// <summary>
            /// Time of death, −1 while alive; a value of 0 or more hands the site to DeadUpdate.
            /// </summary>
            public float DeadAt = -1f;
            /// <summary>
            /// Start of the collapse, −1 when none has begun.
            /// </summary>
            public float CollapseAt = -1f;
            /// <summary>
            /// Last tint applied; −1 forces the first repaint.
            /// </summary>
            public float TintK = -1f;
            /// <summary>
            /// Debris built by BreakApart, animated by AnimateDebris.
            /// </summary>
            public readonly List<Debris> Bits = new List<Debris>();
        }

        /// <summary>
        /// One holy-water font and its animation state.
        /// </summary>
        sealed class Font
        {
            public Vector3 P;
            public float Yaw;
            public GameObject Root;
            public Material Water;
            public Light L;
            /// <summary>
            /// Absolute water surface height, base y plus WaterH.
            /// </summary>
            public float WaterY;
            public float NextGlint;
            /// <summary>
            /// Agitation from 0 upward, set by Churn and decaying in Update.
            /// </summary>
            public float Churn;
            public float Phase;
            public Transform WaterT;
            public float BubbleT;
            /// <summary>
            /// Time draining began, −1 while full.
            /// </summary>
            public float DrainAt = -1f;
        }

        /// <summary>
        /// One ash pile, its glow material, and its creation time for the 25 s fade.
        /// </summary>
        sealed class Ash
        {
            public GameObject Go;
            public Material Glow;
            public float T0;
        }

        /// <summary>
        /// Cached result of MeasureSpot; being a struct, each read from the dictionary is a copy.
        /// </summary>
        struct Spot
        {
            public Vector3 C;
            public float R;
            public float Y;
            public Vector3 Front;
            /// <summary>
            /// Text naming where the center and radius came from; MeasureSpot compares it with its
            /// default marker to pick the platform fallback.
            /// </summary>
            public string How;
        }
    }
}
