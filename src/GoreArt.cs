/*
 * Spawns and animates gore scenery: flat blood decals, drips, handprints and ooze on walls,
 * ballistic droplets and stuffing, flying severed limbs, chalk outlines, charred remains and
 * hanged dolls. Most entry points first build shared materials and procedural meshes on demand.
 * Wall and floor decals are then placed only where Fit confirms a visible, flat patch of surface,
 * attached to a moving rigidbody by Anchor, and registered in Keep's capped decal list. All state
 * lives in static lists that Update advances each frame and Clear empties. Update must run every
 * frame for droplets, limbs, drips, chalk reveal, sway and drying to progress, and Busy reports
 * whether six of those lists still hold content.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace NorteRix
{
    /// <summary>
    /// L'art du gore : tout ce qui se dessine (des morceaux de corps aux
    /// tranches de sang), tout ce qui se décolle (un bras qui roule, qui
    /// attend immobile, qui se fait mal), tout ce qui se pend, se refroidit,
    /// se regarde à travers les murs.
    /// </summary>
    internal static class GoreArt
    {
        /// <summary>
        /// Wet blood colour, internal so it can be read outside the class; DryCol is the darker,
        /// duller tone that dried decals switch to.
        /// </summary>
        internal static readonly Color BloodCol = new Color(0.30f, 0.012f, 0.018f);
        static readonly Color DryCol = new Color(0.13f, 0.02f, 0.015f);

        /// <summary>
        /// Set when a blood decal is kept or a spray is launched, and reset only by Clear.
        /// </summary>
        internal static bool AnyBlood;

        // ───────────────────────────────── matières (dans le décor) ----
        static Shader std;
        /// <summary>
        /// Shared materials, all created together by InitMats on first use and never destroyed
        /// here; wetGlow is the emissive variant WetFor returns for the local creature, and
        /// printMat colours handprints and is never swapped by drying.
        /// </summary>
        static Material wet, dry, wetGlow, chalkMat, charMat, printMat;
        /// <summary>
        /// One stuffing material per blood level 0–3, built lazily by Fluff and rebuilt if the
        /// cached one has been destroyed.
        /// </summary>
        static readonly Dictionary<int, Material> fluffMats = new Dictionary<int, Material>();

        /// <summary>
        /// Builds an opaque Standard-shader material with the given colour and smoothness and no
        /// metalness, caching the shader lookup in std; DontSave keeps it from being saved with the
        /// scene or unloaded as unused.
        /// </summary>
        static Material Std(Color c, float gloss)
        {
            if (!std) std = Shader.Find("Standard");
            Material m = new Material(std) { color = c, hideFlags = HideFlags.DontSave };
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// Guarded by wet alone, so all six materials appear together on the first call and later
        /// calls return at once.
        /// </summary>
        static void InitMats()
        {
            if (wet) return;
            wet = Std(BloodCol, 0.82f);
            dry = Std(DryCol, 0.25f);
            wetGlow = Std(BloodCol, 0.82f);
            wetGlow.EnableKeyword("_EMISSION");
            wetGlow.SetColor("_EmissionColor", new Color(0.9f, 0.04f, 0.03f) * 0.9f);
            chalkMat = Std(new Color(0.86f, 0.86f, 0.82f), 0.03f);
            charMat = Std(new Color(0.045f, 0.04f, 0.035f), 0.12f);
            printMat = Std(new Color(0.24f, 0.012f, 0.016f), 0.55f);
        }

        /// <summary>Du gore est en scène (poupées, taches, gouttes, membres, craies, restes).</summary>
        internal static bool Busy =>
            hanged.Count > 0 || decals.Count > 0 || bits.Count > 0
            || pieces.Count > 0 || chalks.Count > 0 || remains.Count > 0;

        /// <summary>
        /// Decals placed while the local client is the creature get the emissive wetGlow; all
        /// others get plain wet, and drying in Update later replaces either with dry.
        /// </summary>
        static Material WetFor()
        {
            if (CreatureManager.I != null && CreatureManager.I.IsLocalCreature) return wetGlow;
            return wet;
        }

        /// <summary>
        /// Maps blood amount to one of four colours from cream to deep red: below 0.35 gives 0,
        /// below 0.60 gives 1, below 0.85 gives 2, otherwise 3; e.g. 0.5 gives the pink level 1.
        /// Level 0 is matt at 0.05 gloss, the bloodier levels shine at 0.5.
        /// </summary>
        static Material Fluff(float blood)
        {
            int level = blood < 0.35f ? 0 : blood < 0.60f ? 1 : blood < 0.85f ? 2 : 3;
            if (fluffMats.TryGetValue(level, out Material m) && m) return m;
            Color[] cols = {
                new Color(0.96f, 0.94f, 0.88f), new Color(0.85f, 0.55f, 0.52f),
                new Color(0.60f, 0.13f, 0.12f), new Color(0.36f, 0.03f, 0.03f) };
            m = Std(cols[level], level == 0 ? 0.05f : 0.5f);
            fluffMats[level] = m;
            return m;
        }

        // ───────────────────────────────── les formes (localSpace 0,Y) -
        static Mesh[] blobs, drops, hands;
        /// <summary>
        /// Cached by Strip(); the arrays above are filled once by InitMeshes.
        /// </summary>
        static Mesh strip;

        /// <summary>
        /// Builds a flat, irregular blob in the XZ plane: a rough unit disc plus sats small
        /// satellite splashes 1.1–1.55 units out. The seed fixes the random sequence, so one seed
        /// always yields one shape; spiky is the per-vertex chance of pushing a rim point 25–75%
        /// further out, and elong stretches X only, so 1.45 gives an oval.
        /// </summary>
        static Mesh Blob(int seed, int sats, float spiky, float elong)
        {
            System.Random r = new System.Random(seed);
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();

            // Adds a fan disc at l with n rim points; Perlin noise sampled around a circle at a
            // random phase makes the rim wobble smoothly by about ±0.7·rough of the radius, and
            // the loop closes without a seam because a=0 and a=2π sample the same noise point.
            void Disc(Vector2 l, float rad, int n, float rough)
            {
                int c = v.Count;
                v.Add(new Vector3(l.x, 0f, l.y));
                float ph = (float)r.NextDouble() * 10f;
                for (int i = 0; i < n; i++)
                {
                    float a = i / (float)n * Mathf.PI * 2f;
                    float rr = 1f + rough * (Mathf.PerlinNoise(ph + Mathf.Cos(a) * 1.3f, ph + Mathf.Sin(a) * 1.3f) - 0.5f) * 1.4f;
                    if (spiky > 0f && r.NextDouble() < spiky) rr *= 1.25f + (float)r.NextDouble() * 0.5f;
                    v.Add(new Vector3(l.x + Mathf.Cos(a) * rad * rr * elong, 0f, l.y + Mathf.Sin(a) * rad * rr));
                }
                for (int i = 0; i < n; i++)
                {
                    int a = c + 1 + i, b = c + 1 + (i + 1) % n;
                    // Each fan triangle is emitted in both windings, so the decal shows from
                    // either side whichever way it ends up facing.
                    t.Add(c); t.Add(b); t.Add(a); t.Add(c); t.Add(a); t.Add(b);
                }
            }

            // Main disc of radius 1 in mesh units, so a transform X/Z scale equals the decal
            // radius in metres.
            Disc(Vector2.zero, 1f, 30, 0.6f);
            for (int s = 0; s < sats; s++)
            {
                float a = (float)r.NextDouble() * Mathf.PI * 2f;
                float d = 1.1f + (float)r.NextDouble() * 0.45f;
                // Each satellite sits at distance d along a random angle, with the same X stretch
                // as the main disc, and gets a radius of 0.05–0.19.
                Disc(new Vector2(Mathf.Cos(a) * d * elong, Mathf.Sin(a) * d), 0.05f + (float)r.NextDouble() * 0.14f, 8, 0.4f);
            }
            Mesh m = new Mesh { name = "CreatureSang", hideFlags = HideFlags.DontSave };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            // The shape is flat, so every normal is +Y; once rotated onto a surface it is lit like
            // that surface.
            Vector3[] up = new Vector3[v.Count];
            for (int i = 0; i < up.Length; i++) up[i] = Vector3.up;
            m.normals = up;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Une coulure : du col, qui s'effile le long de -Z, haute ~1.</summary>
        static Mesh Strip()
        {
            // Built once and shared by every drip; Update lengthens a drip by scaling this mesh's
            // unit length along Z.
            if (strip) return strip;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            int N = 6;
            for (int s = 0; s <= N; s++)
            {
                float z = -s / (float)N;
                // Half-width tapers from 0.5 at the top to 0.32 at the bottom, with the top row
                // widened by 1.4 to 0.7 so the drip starts as a bulge; e.g. the middle row s=3 has
                // half-width 0.41.
                float w = Mathf.Lerp(0.5f, 0.32f, s / (float)N) * (s == 0 ? 1.4f : 1f);
                v.Add(new Vector3(-w, 0f, z));
                v.Add(new Vector3(w, 0f, z));
            }
            for (int s = 0; s < N; s++)
            {
                int a = s * 2;
                // Two triangles per segment in both windings, 12 indices, so the strip shows from
                // either side.
                t.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3, a, a + 1, a + 2, a + 1, a + 3, a + 2 });
            }
            strip = new Mesh { name = "CreatureCoulure", hideFlags = HideFlags.DontSave };
            strip.SetVertices(v);
            strip.SetTriangles(t, 0);
            Vector3[] up = new Vector3[v.Count];
            for (int i = 0; i < up.Length; i++) up[i] = Vector3.up;
            strip.normals = up;
            strip.RecalculateBounds();
            return strip;
        }

        /// <summary>Une main en paume+doigts, posée à plat sur X-Z.</summary>
        static Mesh Hand(int seed)
        {
            // Seeded so each of the three hand meshes is fixed; sizes are in metres, a palm about
            // 6 cm across with fingers reaching about 8 cm forward along +Z.
            System.Random r = new System.Random(seed);
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // Adds an ellipse fan at m with radii rx and rz, rotated ang degrees about Y; each rim
            // point is scaled by a random 0.85–1.15 for a ragged print, and triangles are doubled
            // as in Blob.
            void Ell(Vector2 m, float rx, float rz, float ang, int n)
            {
                int c = v.Count;
                v.Add(new Vector3(m.x, 0f, m.y));
                Quaternion q = Quaternion.Euler(0f, ang, 0f);
                for (int i = 0; i < n; i++)
                {
                    float a = i / (float)n * Mathf.PI * 2f;
                    float rr = 0.85f + 0.30f * (float)r.NextDouble();
                    Vector3 o = q * new Vector3(Mathf.Cos(a) * rx * rr, 0f, Mathf.Sin(a) * rz * rr);
                    v.Add(new Vector3(m.x, 0f, m.y) + o);
                }
                for (int i = 0; i < n; i++)
                {
                    int a = c + 1 + i, b = c + 1 + (i + 1) % n;
                    t.Add(c); t.Add(b); t.Add(a); t.Add(c); t.Add(a); t.Add(b);
                }
            }
            Ell(Vector2.zero, 0.031f, 0.036f, 0f, 16);
            // Finger bases from left to right; the angles in fa splay the outer fingers outward,
            // and the two middle fingers reach furthest.
            float[] fx = { -0.022f, -0.0075f, 0.0075f, 0.021f };
            float[] fz = { 0.052f, 0.060f, 0.058f, 0.050f };
            float[] fa = { -12f, -4f, 3f, 11f };
            for (int i = 0; i < 4; i++) Ell(new Vector2(fx[i], fz[i]), 0.0075f, 0.019f + 0.002f * (float)r.NextDouble(), fa[i], 10);
            // pouce écarté
            Ell(new Vector2(0.038f, 0.008f), 0.008f, 0.017f, 52f, 10);
            // grumeaux
            for (int i = 0; i < 3; i++) Ell(new Vector2((float)r.NextDouble() * 0.05f - 0.025f, (float)r.NextDouble() * 0.04f - 0.030f), 0.004f, 0.012f + 0.010f * (float)r.NextDouble(), 0f, 6);
            Mesh m = new Mesh { name = "CreatureMain", hideFlags = HideFlags.DontSave };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            Vector3[] up = new Vector3[v.Count];
            for (int i = 0; i < up.Length; i++) up[i] = Vector3.up;
            m.normals = up;
            m.RecalculateBounds();
            return m;
        }

        static void InitMeshes()
        {
            // The blobs array doubles as the guard, so all three sets are built together once;
            // fixed seeds give the same shapes every session.
            if (blobs != null) return;
            blobs = new Mesh[8];
            // Blob i gets 6 + i%5 satellites (6 to 10), and blobs 0, 3 and 6 are stretched 1.45
            // along X.
            for (int i = 0; i < blobs.Length; i++) blobs[i] = Blob(900 + i, 6 + i % 5, 0.12f, i % 3 == 0 ? 1.45f : 1f);
            drops = new Mesh[5];
            // Drops have no spikes, stay round, and alternate between 0 and 1 satellite.
            for (int i = 0; i < drops.Length; i++) drops[i] = Blob(1900 + i, i % 2, 0f, 1f);
            hands = new Mesh[3];
            // Hands also use fixed seeds, so the three prints keep the same shapes every session.
            for (int i = 0; i < hands.Length; i++) hands[i] = Hand(2900 + i);
        }

        // ───────────────────────────────── décors plats ────────────────
        static GameObject NewFlat(string name, Mesh mesh, Material mat, Vector3 p, Quaternion rot, Vector3 scale)
        {
            // Creates an object with only a mesh filter and renderer, no collider, so later
            // raycasts never hit the decal itself; it casts no shadow but receives them.
            GameObject g = new GameObject(name);
            g.transform.SetPositionAndRotation(p, rot);
            g.transform.localScale = scale;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = true;
            return g;
        }

        /// <summary>
        /// One kept decoration: its root object, the renderers found under it when it was kept
        /// (Update swaps their material when drying), spawn time T0, and flags for dried, blood and
        /// small (small ones are evicted first).
        /// </summary>
        sealed class Decal
        {
            public GameObject Go;
            public Renderer[] R;
            public float T0;
            public bool Dry, Blood, Small;
        }

        /// <summary>
        /// Oldest first; a linked list lets Keep remove a small decal from the middle without
        /// shifting the rest.
        /// </summary>
        static readonly LinkedList<Decal> decals = new LinkedList<Decal>();

        /// <summary>Garde la décoration ; au-delà du plafond configuré, les
        /// plus anciennes se retirent — les petites d'abord.</summary>
        static void Keep(GameObject go, bool blood, bool small = false)
        {
            // Renderers are captured now, so children added to go afterwards are never dried;
            // AddDrip parents its strip and tip before calling Keep.
            decals.AddLast(new Decal { Go = go, R = go.GetComponentsInChildren<Renderer>(),
                T0 = Time.time, Blood = blood, Small = small });
            // The cap is the configured value but never below 20, or 250 when the setting object
            // is absent; e.g. a setting of 5 still keeps 20.
            int max = Cfg.GoreSangMax != null ? Mathf.Max(20, Cfg.GoreSangMax.Value) : 250;
            // Evicts the oldest small decal if there is one, otherwise the oldest overall;
            // destroying its object also removes children such as drip parts and x-ray copies.
            while (decals.Count > max)
            {
                LinkedListNode<Decal> el = decals.First;
                for (LinkedListNode<Decal> n = decals.First; n != null; n = n.Next)
                    if (n.Value.Small) { el = n; break; }
                if (el.Value.Go) UnityEngine.Object.Destroy(el.Value.Go);
                decals.Remove(el);
            }
            if (blood) AnyBlood = true;
        }

        /// <summary>
        /// Renderers counted as drawing each collider, cached per collider; wiped wholesale once it
        /// passes 400 entries, and by Clear.
        /// </summary>
        static readonly Dictionary<Collider, Renderer[]> visCache = new Dictionary<Collider, Renderer[]>();

        /// <summary>Le point touché appartient-il à une surface dessinée et visible ?
        /// Sans cette pierre de touche, la tache pendait en l'air dès que la planche
        /// était visuellement absente de la carte.</summary>
        static bool Visible(Collider col, Vector3 point)
        {
            // Gathers candidate renderers once per collider: on the collider's object, its
            // ancestors, up to 64 found under its parent (siblings and their children), and its
            // own children.
            if (!visCache.TryGetValue(col, out Renderer[] r))
            {
                // mesh du collider + parent + frères du parent + enfants
                List<Renderer> more = new List<Renderer>();
                more.AddRange(col.GetComponents<Renderer>());
                more.AddRange(col.GetComponentsInParent<Renderer>());
                Transform par = col.transform.parent;
                if (par)
                {
                    Renderer[] sib = par.GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < sib.Length && i < 64; i++) more.Add(sib[i]);
                }
                more.AddRange(col.GetComponentsInChildren<Renderer>());
                // Drops destroyed renderers, particle renderers, and objects whose name starts
                // with "Creature", such as the decal roots spawned here, so one decal cannot count
                // as the visible support for another.
                more.RemoveAll(x => !x || x is ParticleSystemRenderer || (x.gameObject).name.StartsWith("Creature"));
                r = more.ToArray();
                // Clearing before insertion keeps the cache at about 400 entries at most.
                if (visCache.Count > 400) visCache.Clear();
                visCache[col] = r;
            }
            foreach (Renderer x in r)
            {
                // State is re-checked on every call because the cache stores renderers, not their
                // state: a renderer disabled or hidden since caching no longer counts.
                if (!x || !x.enabled || !(x.gameObject).activeInHierarchy) continue;
                Bounds b = x.bounds;
                // Bounds.Expand grows the total size, so the box gains 4 cm on each side; a point
                // lying on the face of a thin board still counts.
                b.Expand(0.08f);
                if (b.Contains(point)) return true;
            }
            return false;
        }

        /// <summary>
        /// Diagnostic counters shown by DebugCounts: rejections for invisible support or edges,
        /// successful fits, and fits that needed shrinking; never reset in this class.
        /// </summary>
        internal static int RejInvisible, RejEdge, Fitted, Shrunk;

        /// <summary>La surface retrouvée à `q` : trouvée par la physique (joueurs
        /// et morceaux exclus) ET dessinée — sinon la tache se tenait en l'air
        /// devant un trou des cartes.</summary>
        static bool SurfaceAt(Vector3 q, Vector3 n, out RaycastHit hit)
        {
            // Casts 0.2 m along -n starting 8 cm in front of q, so it finds surfaces from 8 cm in
            // front to 12 cm behind q, on all layers, ignoring triggers.
            hit = default;
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(q + n * 0.08f, -n, 0.2f,
                -1, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll returns hits in no particular order, so the nearest accepted hit is
                // tracked by distance.
                if (!h.collider || h.distance >= best) continue;
                // Player bodies and flying gore objects are skipped, so they never count as a
                // surface.
                if (h.collider.GetComponentInParent<PlayerAvatar>()
                    || h.collider.GetComponentInParent<PlayerTumble>()
                    || h.collider.GetComponentInParent<GoreImpact>()
                    || h.collider.GetComponentInParent<PartImpact>()) continue;
                best = h.distance;
                hit = h;
                found = true;
            }
            if (!found) return false;
            // Physics alone is not enough: the hit must also lie inside the bounds of a drawn,
            // enabled renderer.
            if (!Visible(hit.collider, hit.point)) { RejInvisible++; return false; }
            return true;
        }

        /// <summary>Examine un disque sur la paroi : tout doit être sur la MÊME
        /// surface (distance à son plan nulle) et visible ; s'il ne tient pas, on
        /// diminue, puis on renonce : mieux vaut PAS de tache que de rouge qui flotte.</summary>
        static float Fit(ref Vector3 p, ref Vector3 n, float r, float minR)
        {
            // Remembers the requested radius so Shrunk counts only fits that had to be reduced.
            float full = r;
            // A near-zero normal falls back to +Y instead of failing.
            n = n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.up;
            if (!SurfaceAt(p, n, out RaycastHit ch)) return 0f;
            // Rejects a surface tilted more than 60° from the requested normal (dot below 0.5).
            if (Vector3.Dot(ch.normal, n) < 0.5f) return 0f;
            p = ch.point;      // la tache sur le mur, pas dans le mur
            n = ch.normal;
            // Builds an orthonormal basis on the surface, crossing with forward instead of up on
            // near-horizontal surfaces, where up would be almost parallel to n.
            Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            Vector3 t2 = Vector3.Cross(n, t1);
            // Up to three sizes, each 0.65 of the last, while r stays at least minR; e.g. r 0.1
            // with minR 0.035 tries 0.1, 0.065 and 0.042, while r 0.05 tries only 0.05 because
            // 0.0325 is under the minimum.
            for (int it = 0; it < 3 && r >= minR; it++, r *= 0.65f)
            {
                bool ok = true;
                for (int k = 0; k < 12 && ok; k++)
                {
                    // un anneau d'échantillons ÉLARGI (→ 1.5·r) : un support plus étroit
                    // que le quad se voit avant que la tache ne flotte
                    float a = k * Mathf.PI * 2f / 8f + (k >= 8 ? 0.4f : 0f);
                    // Samples 0–7 lie evenly around the circle at 1.05·r; samples 8–11 continue
                    // the angle sequence with a 0.4 rad offset at 1.5·r, e.g. k=9 lands at π/4+0.4
                    // rad.
                    float rr = k < 8 ? 1.05f : 1.50f;
                    Vector3 q = p + (t1 * Mathf.Cos(a) + t2 * Mathf.Sin(a)) * r * rr;
                    // Each sample must find a visible surface within 2.5 cm of the centre's plane
                    // and tilted less than about 26° from it (dot at least 0.9); the first failure
                    // ends the ring for this size.
                    if (!SurfaceAt(q, n, out RaycastHit h)
                        || Mathf.Abs(Vector3.Dot(h.point - p, n)) > 0.025f      // pas la même face que le centre
                        || Vector3.Dot(h.normal, n) < 0.9f)
                        ok = false;
                }
                if (ok)
                {
                    Fitted++;
                    if (r < full) Shrunk++;
                    return r;
                }
            }
            // Every size failed, so this counts as an edge rejection and 0 is returned, which each
            // caller treats as placing nothing.
            RejEdge++;
            return 0f;
        }

        /// <summary>La décoration SUIT son support : on retrouve ce à quoi elle
        /// appartient et, s'il bouge, elle y est attachée ; si rien du tout, elle
        /// se retire.</summary>
        static bool Anchor(GameObject go, Vector3 p, Vector3 n)
        {
            // A null or destroyed object fails with nothing to clean up.
            if (!go) return false;
            n = n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.up;
            Collider col = null;
            // Probes from 6 cm in front of p to 10 cm behind it, and takes the first acceptable
            // collider in RaycastAll's order rather than the nearest.
            foreach (RaycastHit h in Physics.RaycastAll(p + n * 0.06f, -n, 0.16f,
                -1, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider) continue;
                if (h.collider.GetComponentInParent<PlayerAvatar>()
                    || h.collider.GetComponentInParent<PlayerTumble>()
                    || h.collider.GetComponentInParent<GoreImpact>()
                    || h.collider.GetComponentInParent<PartImpact>()) continue;
                col = h.collider;
                break;
            }
            // With nothing to stick to, the decoration is destroyed here, so callers must not use
            // go after a false return.
            if (!col) { UnityEngine.Object.Destroy(go); return false; }
            // Only supports with a rigidbody become parents, keeping world pose, so the decal
            // moves with that body; on static colliders go stays at the scene root.
            if (col.attachedRigidbody) go.transform.SetParent(col.attachedRigidbody.transform, true);
            return true;
        }

        static Material xray;
        static readonly List<KeyValuePair<GameObject, float>> xrays = new List<KeyValuePair<GameObject, float>>();

        /// <summary>AU RAYON X : pour la créature locale, à partir du stade 4, la
        /// tache se double d'une copie rouge vue à travers les murs — 150 au plus,
        /// 25 secondes chacune.</summary>
        static void XRay(GameObject decal)
        {
            CreatureManager m = CreatureManager.I;
            if (m == null || !m.IsLocalCreature || Gore.Stage < 4 || !decal) return;
            // The shared x-ray material is made once; if HolyFire returns none, this copy is
            // skipped and creation is tried again on the next call.
            if (!xray)
            {
                xray = HolyFire.NewMat(true, 3210);
                if (!xray) return;
                xray.SetInt("_ZTest", 8);
                xray.SetColor("_Color", new Color(1f, 0.05f, 0.03f, 0.55f));
            }
            MeshFilter mf = decal.GetComponent<MeshFilter>();
            if (!mf) return;
            GameObject g = new GameObject("RayonX");
            // Parented without keeping world pose, so the copy inherits the decal's placement and
            // is destroyed with it; it is 1.3× larger in local space.
            g.transform.SetParent(decal.transform, false);
            g.transform.localScale = Vector3.one * 1.3f;
            g.AddComponent<MeshFilter>().sharedMesh = HolyFire.White(mf.sharedMesh);
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = xray;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The expiry time is stored with the copy; Update destroys copies past it or already
            // destroyed.
            xrays.Add(new KeyValuePair<GameObject, float>(g, Time.time + 25f));
            // Beyond the cap, copies are removed oldest first, in insertion order.
            while (xrays.Count > 150)
            {
                if (xrays[0].Key) UnityEngine.Object.Destroy(xrays[0].Key);
                xrays.RemoveAt(0);
            }
        }

        /// <summary>
        /// Turns mesh +Y onto the surface normal after spinning spin degrees about the mesh's own
        /// up axis, so decals lie flat with a random orientation in the plane.
        /// </summary>
        static Quaternion OnSurface(Vector3 n, float spin) =>
            Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0f, spin, 0f);

        /// <summary>
        /// A fresh 3–7 mm offset on every read, lifting decals off the surface; overlapping decals
        /// rarely get the same depth.
        /// </summary>
        static float Lift => Random.Range(0.003f, 0.007f);

        /// <summary>
        /// Places one blood splat: Fit finds or shrinks a supported disc (3.5 cm minimum), then the
        /// blob is created, anchored, given an x-ray copy and kept, and on walls it may start one
        /// to three drips. Exceptions are logged as warnings instead of propagating.
        /// </summary>
        internal static void Splat(Vector3 p, Vector3 n, float radius, bool drips)
        {
            try
            {
                InitMats();
                InitMeshes();
                radius = Fit(ref p, ref n, radius, 0.035f);
                // Fit returned 0: no flat, visible patch holds even the minimum size.
                if (radius <= 0f) return;
                GameObject go = NewFlat("CreatureTacheSang", blobs[Random.Range(0, blobs.Length)],
                    WetFor(), p + n * Lift, OnSurface(n, Random.Range(0f, 360f)),
                    new Vector3(radius, 1f, radius));
                if (!Anchor(go, p, n)) return;               // pendue dans le vide : retirée
                XRay(go);
                Keep(go, true);
                if (drips && Mathf.Abs(n.y) < 0.55f)          // plafond et sol : pas de coulure
                    for (int k = Random.Range(1, 4); k > 0; k--)
                    {
                        // Horizontal axis along the wall; drips start within 60% of the radius to
                        // either side and up to 0.4·radius below the centre.
                        Vector3 side = Vector3.Cross(n, Vector3.up).normalized;
                        // Drip length is 0.12–0.6 m times radius/0.15 clamped to 0.6–1.6: a 0.3 m
                        // splat gives ×1.6, a 0.06 m splat ×0.6. Speed is 0.12–0.3 m/s and width
                        // 1.2–2.2 cm.
                        AddDrip(p + side * Random.Range(-radius * 0.6f, radius * 0.6f)
                            - Vector3.up * Random.Range(0f, radius * 0.4f),
                            n, Random.Range(0.12f, 0.6f) * Mathf.Clamp(radius / 0.15f, 0.6f, 1.6f),
                            Random.Range(0.12f, 0.30f), Random.Range(0.012f, 0.022f));
                    }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] tache impossible : " + ex.Message);
            }
        }

        /// <summary>Une goutte posée sur une surface.</summary>
        internal static void Drop(Vector3 p, Vector3 n, float radius, bool trail)
        {
            try
            {
                InitMats();
                InitMeshes();
                // Minimum radius 8 mm, so small drops fit into tighter spots than splats.
                radius = Fit(ref p, ref n, radius, 0.008f);
                if (radius <= 0f) return;
                // Slightly oval: the Z scale varies by ±20% around the radius.
                GameObject go = NewFlat("CreatureGoutte", drops[Random.Range(0, drops.Length)],
                    WetFor(), p + n * Lift, OnSurface(n, Random.Range(0f, 360f)),
                    new Vector3(radius, 1f, radius * Random.Range(0.8f, 1.2f)));
                if (!Anchor(go, p, n)) return;
                XRay(go);
                // Drops under 5 cm are flagged small, and Keep evicts those first.
                Keep(go, true, radius < 0.05f);
            }
            catch { }
        }

        // ── coulures : le sang qui SUIT le mur ───────────────────────────
        static readonly List<Drip> drips = new List<Drip>();

        /// <summary>
        /// Animated state of one drip: Root carries the pose, Strip is scaled to the current length
        /// L up to Max, and Tip rides at the end, while Speed decays each frame in Update.
        /// </summary>
        sealed class Drip
        {
            public Transform Root, Strip, Tip;
            public Vector3 Start, Down, N;
            public float L, Max, Speed, W;
        }

        /// <summary>
        /// Only the Default layer, unlike SurfaceAt and Anchor, which cast against all layers; the
        /// mask is looked up again on each access.
        /// </summary>
        static int DefaultMask => LayerMask.GetMask("Default");

        /// <summary>Une coulure : le sang descend le long de la paroi, jusqu'au
        /// bord de la surface ou au-dessus du sol, avance, ralentit et s'arrête.</summary>
        static void AddDrip(Vector3 start, Vector3 n, float max, float speed, float width)
        {
            // The start must lie on a visible surface within about 37° of the given normal (dot at
            // least 0.8); position and normal are then snapped to it.
            if (!SurfaceAt(start, n, out RaycastHit h) || Vector3.Dot(h.normal, n) < 0.8f) return;
            start = h.point;
            n = h.normal;
            // Flow direction is world down projected onto the surface; on a ceiling or floor that
            // projection vanishes.
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, n);
            if (down.sqrMagnitude < 1e-4f) return;        // au plafond : pas de coulure
            down = down.normalized;
            // le sol sous le départ borne la longueur
            if (Physics.Raycast(start + n * 0.03f, Vector3.down, out RaycastHit rayCeil, max + 0.5f,
                DefaultMask, QueryTriggerInteraction.Ignore))
            {
                // Height of the start above the hit straight below it, minus 1 cm, caps the
                // length, with at least 2 cm allowed; e.g. a start 0.4 m up with max 0.6 gives max
                // 0.39.
                float yCeil = start.y - rayCeil.point.y - 0.01f;
                max = Mathf.Min(max, Mathf.Max(0.02f, yCeil));
            }
            // Walks down the surface in 5 cm steps; the first step that loses the surface, or
            // drifts more than 2.5 cm off the start's plane, caps max at the previous step. E.g.
            // max 0.3 failing at 0.15 gives 0.10, and failing at the first step gives 0.
            for (float d = 0.05f; d <= max; d += 0.05f)
            {
                if (!SurfaceAt(start + down * d, n, out RaycastHit q)
                    || Mathf.Abs(Vector3.Dot(q.point - start, n)) > 0.025f)
                {
                    max = Mathf.Max(0f, d - 0.05f);     // on ne dépasse jamais la surface
                    break;
                }
            }
            // Lengths under 3 cm, including the 0 from a first-step failure, create nothing.
            if (max < 0.03f) return;

            GameObject root = new GameObject("CreatureCoulure");
            // Root forward points up the surface and its up is the normal, so the strip mesh,
            // which extends along -Z, runs downward; it sits 1 mm above the usual 3–7 mm lift.
            root.transform.SetPositionAndRotation(start + n * (Lift + 0.001f),
                Quaternion.LookRotation(-down, n));
            // Starts at a length of 0.001; Update grows the Z scale to the current length.
            GameObject strip = NewFlat("Trait", Strip(), WetFor(), root.transform.position,
                root.transform.rotation, new Vector3(width, 1f, 0.001f));
            strip.transform.SetParent(root.transform, true);
            // Tip is a small drop 0.75× the strip width, moved to the strip's end by Update each
            // frame.
            GameObject tip = NewFlat("Bout", drops[Random.Range(0, drops.Length)], WetFor(),
                start + n * 0.006f, OnSurface(n, Random.Range(0f, 360f)), Vector3.one * width * 0.75f);
            tip.transform.SetParent(root.transform, true);
            // If nothing supports the start, Anchor destroys the root with strip and tip, and
            // nothing is recorded.
            if (!Anchor(root, start, n)) return;
            Keep(root, true);
            drips.Add(new Drip { Root = root.transform, Strip = strip.transform, Tip = tip.transform,
                Start = start, Down = down, N = n, Max = max, Speed = speed, W = width });
            // With over 60 active drips the oldest stops animating; its object stays, owned by the
            // decal list.
            if (drips.Count > 60) drips.RemoveAt(0);
        }

        /// <summary>Une gerbe : des gouttes volantes balistiques lancées depuis
        /// `at` dans la direction `dir`, plus nombreuses et rapides avec `power`.</summary>
        internal static void Spray(Vector3 at, Vector3 dir, float power)
        {
            try
            {
                InitMats();
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
                // Count grows with power: power 1 gives 14 droplets and power 0.5 gives 9; the
                // shared cap of 220 flying bits can cut the burst short.
                int n = Mathf.RoundToInt(10f * power) + 4;
                Mesh drop = DollVisual.Mesh(1);
                for (int i = 0; i < n && bits.Count < 220; i++)
                {
                    GameObject go = new GameObject("CreatureGoutteVol");
                    go.AddComponent<MeshFilter>().sharedMesh = drop;
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    // Always the plain wet material, even for the local creature; only the decals
                    // laid on landing go through WetFor.
                    r.sharedMaterial = wet;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    float s = Random.Range(0.008f, 0.022f);
                    go.transform.position = at + Random.insideUnitSphere * 0.03f;
                    go.transform.localScale = Vector3.one * s;
                    // Direction is scattered around dir by up to 0.9 of a unit sphere, with speed
                    // 1.2–4.2 m/s scaled by √power plus 0.3–1.6 m/s upward; at power 4 the
                    // sideways speed doubles.
                    Vector3 flight = (dir + Random.insideUnitSphere * 0.9f).normalized * Random.Range(1.2f, 4.2f) * Mathf.Sqrt(power)
                                     + Vector3.up * Random.Range(0.3f, 1.6f);
                    // Blood bits fly ballistically in UpdateBits and leave a decal where they hit;
                    // any not landed vanish after 2.5 s.
                    bits.Add(new Bit { T = go.transform, V = flight, Life = 2.5f, S = s, Blood = true });
                }
                AnyBlood = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] gerbe impossible : " + ex.Message);
            }
        }

        // ───────────────────────── éclaboussure de plafond ───────────────────

        /// <summary>Du sang au PLAFOND retombe : une goutte épaisse lâche, qui
        /// tombe jusqu'à toucher quelque chose.</summary>
        internal static void CeilingDrop(Vector3 at)
        {
            try
            {
                InitMats();
                // Not limited by the bit cap: the drop falls from at, starting at 0.3 m/s and
                // gaining gravity in UpdateBits, and leaves a decal on impact or vanishes after 4
                // s.
                GameObject go = new GameObject("CreatureGouttePlafond");
                go.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(1);
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = wet;
                r.shadowCastingMode = ShadowCastingMode.Off;
                float s = Random.Range(0.010f, 0.018f);
                go.transform.position = at;
                go.transform.localScale = Vector3.one * s;
                bits.Add(new Bit { T = go.transform, V = Vector3.down * 0.3f, Life = 4f, S = s, Blood = true });
            }
            catch { }
        }

        // ───────────────────────────────── la bourre qui sort ──────────────
        /// <summary>De la BOURRE qui sort d'un point, en l'air d'abord — de petits
        /// paquets de couleurs (crème, rose, rouge profond) selon le sang, qui
        /// retombent au sol puis s'effacent.</summary>
        internal static void Stuffing(Vector3 at, Vector3 dir, float blood, int n)
        {
            try
            {
                InitMats();
                // One material for the whole burst, chosen from the blood level.
                Material m = Fluff(blood);
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
                // Shares the bits list with blood under a higher cap of 260, so stuffing still
                // spawns when blood alone has filled 220.
                for (int i = 0; i < n && bits.Count < 260; i++)
                {
                    GameObject go = new GameObject("CreatureBourreGore");
                    go.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(1);
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterial = m;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    float s = Random.Range(0.025f, 0.060f);
                    go.transform.position = at + Random.insideUnitSphere * 0.05f;
                    go.transform.rotation = Random.rotation;
                    // Squashed at random along Y and Z for irregular tufts.
                    go.transform.localScale = new Vector3(s, s * Random.Range(0.6f, 1.0f), s * Random.Range(0.7f, 1.2f));
                    // Launched mostly upward: 1.2 along dir, up to 1.6 at random and 1.4 up; Blood
                    // false sends it to the soft-fall branch of UpdateBits, which never leaves
                    // decals.
                    bits.Add(new Bit
                    {
                        T = go.transform,
                        V = dir * 1.2f + Random.insideUnitSphere * 1.6f + Vector3.up * 1.4f,
                        Life = Random.Range(1.6f, 2.6f), S = s, Blood = false
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// One flying particle, blood or stuffing: transform, velocity, age and lifetime in
        /// seconds, base scale S, and which physics branch applies.
        /// </summary>
        sealed class Bit { public Transform T; public Vector3 V; public float Age, Life, S; public bool Blood; }
        static readonly List<Bit> bits = new List<Bit>();

        /// <summary>Les gouttes et la bourre en vol : le sang tombe et marque ce
        /// qu'il touche, la bourre retombe, se pose puis s'efface.</summary>
        static void UpdateBits(float dt)
        {
            // Mask is read once per update; iterating backwards lets entries be removed in place.
            int mask = DefaultMask;
            for (int i = bits.Count - 1; i >= 0; i--)
            {
                Bit b = bits[i];
                b.Age += dt;
                // Expired bits, and bits whose objects were destroyed elsewhere, are cleaned up
                // first.
                if (!b.T || b.Age >= b.Life)
                {
                    if (b.T) UnityEngine.Object.Destroy(b.T.gameObject);
                    bits.RemoveAt(i);
                    continue;
                }
                if (b.Blood)
                {
                    // Blood falls under full gravity and collides only with Default-layer
                    // colliders, probed along this frame's move plus 1 cm.
                    b.V += Vector3.down * 9.81f * dt;
                    Vector3 move = b.V * dt;
                    // A droplet over 1.6 cm hitting a wall (|normal.y| below 0.5) splats with
                    // drips 40% of the time at 3.2× its size, e.g. S 0.02 gives a 6.4 cm splat;
                    // otherwise it leaves a drop 1.4–2.4× its size, which Fit may still reject.
                    if (Physics.Raycast(b.T.position, move, out RaycastHit h, move.magnitude + 0.01f,
                        mask, QueryTriggerInteraction.Ignore))
                    {
                        // toute goutte qui touche fait sa marque ; une grosse goutte sur
                        // un mur fait parfois une tache qui coule
                        if (b.S > 0.016f && Mathf.Abs(h.normal.y) < 0.5f && Random.value < 0.4f)
                            Splat(h.point, h.normal, b.S * 3.2f, true);
                        else
                            Drop(h.point, h.normal, b.S * Random.Range(1.4f, 2.4f), false);
                        // The droplet is consumed on impact whether or not a decal was placed.
                        UnityEngine.Object.Destroy(b.T.gameObject);
                        bits.RemoveAt(i);
                    }
                    else
                    {
                        b.T.position += move;
                        if (b.V.sqrMagnitude > 0.01f) b.T.rotation = Quaternion.LookRotation(b.V);
                        // Stretched along its velocity: at 5 m/s the length is 1 + min(2.5, 1.75)
                        // = 2.75× the width.
                        b.T.localScale = new Vector3(b.S, b.S, b.S * (1f + Mathf.Min(2.5f, b.V.magnitude * 0.35f)));
                    }
                }
                else
                {
                    // Stuffing falls under weaker gravity with a 1.5 per second drag, so it drifts
                    // down.
                    b.V += Vector3.down * 3.4f * dt;
                    b.V *= 1f - 1.5f * dt;
                    Vector3 move = b.V * dt;
                    if (Physics.Raycast(b.T.position, move, out RaycastHit h, move.magnitude + 0.01f,
                        mask, QueryTriggerInteraction.Ignore))
                    {
                        // On contact it stops and sits 0.4·S off the surface; gravity builds again
                        // next frame, but the probe then hits the same surface.
                        b.V = Vector3.zero;
                        b.T.position = h.point + h.normal * b.S * 0.4f;
                    }
                    else b.T.position += move;
                    // In the last quarter of its life it shrinks each frame by 6·dt of its scale
                    // (about 10% per frame at 60 fps), so it fades before removal.
                    if (b.Age / b.Life > 0.75f) b.T.localScale *= 1f - Mathf.Clamp01(dt * 6f);
                }
            }
        }

        // ───────────────────────────────── les morceaux du corps ──────────

        /// <summary>
        /// Les MORCEAUX : un membre arraché vole, retombe, saigne, puis s'agite au
        /// sol — la main rampe vers sa poupée, le bras ou la jambe tressaille, la
        /// tête gémit. Il peut revoler jusqu'à son articulation.
        /// </summary>
        sealed class Piece
        {
            /// <summary>
            /// Key is matched against Dolls.Doll keys to find the owning doll; Limb picks the
            /// behaviour at rest: 0–1 crawl toward the doll, 2–3 twitch, 4 and above cry and sway.
            /// H is the world Y scale taken at launch.
            /// </summary>
            public GameObject Go;
            public int Key, Limb;
            public float H;
            public Vector3 V, Spin, Perp;
            public float Age, NextTwitch, NextCry;
            /// <summary>
            /// Returning overrides every other state; Done freezes the piece once its rest
            /// animation has ended.
            /// </summary>
            public bool Bloody, Returning, Done;
            public Quaternion RestRot;
            public Vector3 RetFrom, RetTo;
            public float RetT;
            public int Cries;
            /// <summary>
            /// -1 while flying; Rest and AddReturning set it to 0, after which it counts seconds on
            /// the ground.
            /// </summary>
            public float RestAge = -1f;
        }

        /// <summary>
        /// The 30-piece cap is enforced only in FlyLimb.
        /// </summary>
        static readonly List<Piece> pieces = new List<Piece>();

        internal static void FlyLimb(GameObject go, int limb, int key, Vector3 at, Vector3 dir, bool bloody)
        {
            // Launches an existing detached limb object; a near-zero direction falls back to
            // straight up.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
            // Launch velocity is 2.2–4.2 m/s along dir plus 1.5–2.8 m/s up and some jitter, with
            // spin of up to 900°/s per axis.
            Piece p = new Piece
            {
                Go = go, Key = key, Limb = limb, H = go.transform.lossyScale.y, Bloody = bloody,
                V = dir * Random.Range(2.2f, 4.2f) + Vector3.up * Random.Range(1.5f, 2.8f)
                    + Random.insideUnitSphere * 0.8f,
                Spin = Random.insideUnitSphere * 900f
            };
            pieces.Add(p);
            while (pieces.Count > 30)
            {
                // d'abord un morceau posé qui ne revient pas
                int i = pieces.FindIndex(x => x.RestAge >= 0f && !x.Returning);
                // If every piece is flying or returning, the oldest entry is destroyed, whatever
                // its state.
                if (i < 0) i = 0;
                if (pieces[i].Go) UnityEngine.Object.Destroy(pieces[i].Go);
                pieces.RemoveAt(i);
            }
        }

        /// <summary>
        /// Registers a limb that flies straight back to its doll's joint, skipping flight and rest;
        /// it is unparented first so its motion is in world space.
        /// </summary>
        internal static void AddReturning(GameObject go, int key, int limb)
        {
            if (!go) return;
            go.transform.SetParent(null, true);
            Dolls.Doll d = Dolls.List.Find(x => x.Key == key);
            // Without the doll or its visual, the target is where the limb already is, so it just
            // hops in place, shrinks and disappears.
            Vector3 to = d != null && d.Vis != null && d.Vis.Root
                ? d.Vis.JointWorld(limb) : go.transform.position;
            pieces.Add(new Piece
            {
                Go = go, Key = key, Limb = limb, H = go.transform.lossyScale.y, Returning = true,
                RetFrom = go.transform.position, RetTo = to, RestAge = 0f
            });
        }

        /// <summary>
        /// Sends back only the most recently added matching piece for this doll and limb that is
        /// not already returning. The joint given is just the first target: UpdatePieces re-reads
        /// the doll's joint each frame while it can.
        /// </summary>
        internal static void ReturnLimb(int key, int limb, Vector3 joint)
        {
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece p = pieces[i];
                if (p.Key == key && p.Limb == limb && !p.Returning && p.Go)
                {
                    p.Returning = true;
                    p.RetFrom = p.Go.transform.position;
                    p.RetTo = joint;
                    p.RetT = 0f;
                    return;
                }
            }
        }

        /// <summary>
        /// Lays a landed piece on its side at the hit point, along a random horizontal direction
        /// and rolled randomly around it, then resets the twitch and cry timers and leaves a blood
        /// drop if the piece bleeds.
        /// </summary>
        static void Rest(Piece p, RaycastHit hit)
        {
            p.RestAge = 0f;
            Vector3 flat = Random.insideUnitCircle.normalized;
            flat = new Vector3(flat.x, 0f, flat.y);
            // Height above the floor in units of H: 0.17 for the head, 0.045 for other limbs from
            // 2 up, 0.038 for 0–1; the head has its up turned onto the flat direction, the others
            // their down.
            float lift = p.Limb == 4 ? 0.17f : p.Limb >= 2 ? 0.045f : 0.038f;
            Quaternion rot = p.Limb == 4 ? Quaternion.FromToRotation(Vector3.up, flat)
                                         : Quaternion.FromToRotation(Vector3.down, flat);
            rot = Quaternion.AngleAxis(Random.Range(0f, 360f), flat) * rot;
            p.RestRot = rot;
            // Horizontal axis across the lying piece, used as the twitch and sway axis.
            p.Perp = Vector3.Cross(flat, Vector3.up).normalized;
            p.Go.transform.SetPositionAndRotation(hit.point + Vector3.up * lift * p.H, rot);
            p.NextTwitch = 0.3f;
            p.NextCry = 0.8f;
            // Bleeding pieces leave a 5–9 cm drop 2 cm beside them, 1.5× larger for the head.
            if (p.Bloody)
                Drop(hit.point + flat * 0.02f, hit.normal,
                    Random.Range(0.05f, 0.09f) * (p.Limb == 4 ? 1.5f : 1f), false);
        }

        static void UpdatePieces(float dt)
        {
            int mask = DefaultMask;
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece p = pieces[i];
                // Pieces destroyed elsewhere are dropped from the list.
                if (!p.Go) { pieces.RemoveAt(i); continue; }
                Transform t = p.Go.transform;
                p.Age += dt;
                if (p.Returning)
                {
                    // revole jusqu'à l'articulation, en cloche, en rapetissant
                    p.RetT += dt / 0.7f;
                    // The target follows the doll's joint each frame while the doll visual exists,
                    // so the limb homes onto a moving doll.
                    Dolls.Doll d = Dolls.List.Find(x => x.Key == p.Key);
                    if (d != null && d.Vis != null && d.Vis.Root) p.RetTo = d.Vis.JointWorld(p.Limb);
                    // Smoothstep of RetT for a slow start and finish: RetT 0.25 gives k 0.156 and
                    // 0.5 gives 0.5.
                    float k = p.RetT * p.RetT * (3f - 2f * p.RetT);
                    // Adds a bell-shaped 35 cm arc that peaks halfway through the 0.7 s flight.
                    t.position = Vector3.Lerp(p.RetFrom, p.RetTo, k)
                        + Vector3.up * Mathf.Sin(Mathf.Clamp01(p.RetT) * Mathf.PI) * 0.35f;
                    // Shrinks once RetT passes about 0.23, down to 0.4× at RetT 1, where the
                    // object is destroyed.
                    t.localScale = Vector3.one * p.H * Mathf.Lerp(1f, 0.4f, Mathf.Clamp01(p.RetT * 1.3f - 0.3f));
                    if (p.RetT >= 1f)
                    {
                        UnityEngine.Object.Destroy(p.Go);
                        pieces.RemoveAt(i);
                    }
                }
                else if (p.RestAge < 0f)
                {
                    // en vol
                    p.V += Vector3.down * 9.81f * dt;
                    Vector3 move = p.V * dt;
                    if (Physics.Raycast(t.position, move, out RaycastHit h, move.magnitude + 0.04f,
                        mask, QueryTriggerInteraction.Ignore))
                    {
                        // Only a bleeding piece moving over 2.2 m/s splats, with drips, on impact.
                        if (p.Bloody && p.V.magnitude > 2.2f)
                            Splat(h.point, h.normal, Random.Range(0.06f, 0.11f), true);
                        // Rests on a floor-like surface (normal.y above 0.55) when slow or after
                        // 1.5 s of flight; otherwise it bounces off at 30% speed, pushed 5 cm out,
                        // with spin halved.
                        if (h.normal.y > 0.55f && (p.V.magnitude < 2.5f || p.Age > 1.5f))
                        {
                            Rest(p, h);
                            continue;
                        }
                        p.V = Vector3.Reflect(p.V, h.normal) * 0.3f;
                        t.position = h.point + h.normal * 0.05f;
                        p.Spin *= 0.5f;
                    }
                    else t.position += move;
                    t.rotation = Quaternion.Euler(p.Spin * dt) * t.rotation;
                    // A bleeding piece drips onto whatever is below with probability dt·5 per
                    // frame, about five drops a second.
                    if (p.Bloody && Random.value < dt * 5f
                        && Physics.Raycast(t.position, Vector3.down, out RaycastHit below, 4f,
                            mask, QueryTriggerInteraction.Ignore))
                        Drop(below.point, below.normal, Random.Range(0.01f, 0.022f), false);
                    // After 4 s in the air it is forced to rest on any floor found below; with no
                    // floor within 30 m it is destroyed after 6 s.
                    if (p.Age > 4f && Physics.Raycast(t.position + Vector3.up * 0.3f, Vector3.down,
                            out RaycastHit floor, 30f, mask, QueryTriggerInteraction.Ignore))
                        Rest(p, floor);
                    else if (p.Age > 6f)
                    {
                        UnityEngine.Object.Destroy(p.Go);
                        pieces.RemoveAt(i);
                    }
                }
                else if (!p.Done)
                {
                    p.RestAge += dt;
                    float age = p.RestAge;
                    // Limbs 0 and 1 crawl for 9 s toward their doll's root, horizontally, only
                    // while it is active and between 25 cm and 7 m away.
                    if (p.Limb <= 1)
                    {
                        // la main rampe vers sa poupée
                        if (age < 9f)
                        {
                            Dolls.Doll d = Dolls.List.Find(x => x.Key == p.Key);
                            Vector3 pos = t.position;
                            if (d != null && d.Vis != null && d.Vis.Root && d.Vis.Root.activeInHierarchy)
                            {
                                Vector3 to = d.Vis.Root.transform.position - pos;
                                to.y = 0f;
                                if (to.magnitude > 0.25f && to.magnitude < 7f)
                                {
                                    // Crawl speed is 12 cm/s pulsed between 0.6× and 1.4× by
                                    // |sin(5·age)|; a step is taken only if ground lies within 30
                                    // cm above or below, so the piece stays on the floor.
                                    Vector3 next = pos + to.normalized * 0.12f * dt
                                        * (0.6f + 0.8f * Mathf.Abs(Mathf.Sin(age * 5f)));
                                    if (Physics.Raycast(next + Vector3.up * 0.3f, Vector3.down,
                                            out RaycastHit g, 0.6f, mask, QueryTriggerInteraction.Ignore))
                                        t.position = new Vector3(next.x, g.point.y + 0.038f * p.H, next.z);
                                    // Turns gradually, about 2·dt per frame, bringing the piece's
                                    // down axis toward the doll.
                                    Quaternion face = Quaternion.FromToRotation(Vector3.down, to.normalized);
                                    p.RestRot = Quaternion.Slerp(p.RestRot, face, dt * 2f);
                                }
                            }
                            // A 12° wobble at 19 rad/s that fades linearly to nothing at 9 s.
                            float wob = Mathf.Sin(age * 19f) * 12f * (1f - age / 9f);
                            t.rotation = Quaternion.AngleAxis(wob, Vector3.up) * p.RestRot;
                        }
                        else
                        {
                            t.rotation = p.RestRot;
                            p.Done = true;
                        }
                    }
                    else if (p.Limb <= 3)
                    {
                        // bras ou jambe : des tressaillements
                        if (age < 8f)
                        {
                            // A twitch begins when the countdown passes zero and lasts 0.35 s at
                            // sin(-NextTwitch/0.35·π)·32°, fading over 8 s, so at age 2 s the peak
                            // is 24°; the next wait is then 0.5–1.4 s.
                            p.NextTwitch -= dt;
                            float tw = 0f;
                            if (p.NextTwitch < 0f)
                            {
                                if (p.NextTwitch < -0.35f) p.NextTwitch = Random.Range(0.5f, 1.4f);
                                else tw = Mathf.Sin(-p.NextTwitch / 0.35f * Mathf.PI) * 32f * (1f - age / 8f);
                            }
                            t.rotation = Quaternion.AngleAxis(tw, p.Perp) * p.RestRot;
                        }
                        else
                        {
                            t.rotation = p.RestRot;
                            p.Done = true;
                        }
                    }
                    else
                    {
                        // la tête gémit trois fois au plus et se balance
                        p.NextCry -= dt;
                        // The first cry comes 0.8 s after landing, then every 2.2–3.6 s, three at
                        // most; the running count is passed to GoreSfx.Whimper.
                        if (p.NextCry <= 0f && p.Cries < 3)
                        {
                            p.Cries++;
                            p.NextCry = Random.Range(2.2f, 3.6f);
                            GoreSfx.Whimper(t.position, p.Cries);
                        }
                        // A 9° sway at 2.3 rad/s fading out over 11 s, after which the head stops
                        // in its rest pose.
                        float sway = Mathf.Sin(age * 2.3f) * 9f * Mathf.Clamp01(1f - age / 11f);
                        t.rotation = Quaternion.AngleAxis(sway, p.Perp) * p.RestRot;
                        if (age > 11f)
                        {
                            t.rotation = p.RestRot;
                            p.Done = true;
                        }
                    }
                }
            }
        }

        // ───────────────────────────────── la craie ─────────────────────

        /// <summary>
        /// Une silhouette à la CRAIE tracée au sol : le trait apparaît en 4 secondes
        /// (après 1.2 s), une goutte de sang à côté si demandé ; 12 au plus, les
        /// anciennes s'effacent.
        /// </summary>
        static readonly List<ChalkFx> chalks = new List<ChalkFx>();
        /// <summary>
        /// The outline runs from the neck down the +X side to the feet and back up the -X side;
        /// ChalkMesh closes the loop and draws the head as a separate ellipse.
        /// </summary>
        static readonly Vector2[] Body =     // des épaules aux pieds, en mètres
        {
            new Vector2(0.05f, 0.98f), new Vector2(0.17f, 0.93f), new Vector2(0.30f, 1.02f),
            new Vector2(0.41f, 1.13f), new Vector2(0.46f, 1.16f), new Vector2(0.49f, 1.12f),
            new Vector2(0.45f, 1.07f), new Vector2(0.36f, 0.97f), new Vector2(0.24f, 0.86f),
            new Vector2(0.17f, 0.80f), new Vector2(0.16f, 0.62f), new Vector2(0.18f, 0.50f),
            new Vector2(0.24f, 0.28f), new Vector2(0.27f, 0.06f), new Vector2(0.33f, 0.02f),
            new Vector2(0.31f, -0.03f), new Vector2(0.21f, -0.02f), new Vector2(0.18f, 0.10f),
            new Vector2(0.11f, 0.30f), new Vector2(0.05f, 0.44f), new Vector2(-0.04f, 0.44f),
            new Vector2(-0.10f, 0.28f), new Vector2(-0.13f, 0.08f), new Vector2(-0.12f, -0.03f),
            new Vector2(-0.21f, -0.03f), new Vector2(-0.22f, 0.03f), new Vector2(-0.18f, 0.30f),
            new Vector2(-0.17f, 0.50f), new Vector2(-0.16f, 0.62f), new Vector2(-0.21f, 0.55f),
            new Vector2(-0.25f, 0.47f), new Vector2(-0.29f, 0.42f), new Vector2(-0.33f, 0.45f),
            new Vector2(-0.30f, 0.60f), new Vector2(-0.26f, 0.78f), new Vector2(-0.18f, 0.93f),
            new Vector2(-0.05f, 0.98f)
        };

        /// <summary>
        /// Tris holds the full index list while the mesh starts empty; UpdateChalk restores it in
        /// stages from T0 and sets Full when done.
        /// </summary>
        sealed class ChalkFx
        {
            public GameObject Go;
            public Mesh M;
            public int[] Tris;
            public float T0;
            public bool Full;
        }

        static Mesh ChalkMesh(int seed)
        {
            // Seeded, so one seed always gives the same jitter and stroke widths.
            System.Random r = new System.Random(seed);
            // corps + tête, des bandes fines
            List<Vector2> pts = new List<Vector2>();
            // Each outline point is jittered by up to ±6 mm for a hand-drawn look.
            foreach (Vector2 p in Body)
                pts.Add(p + new Vector2((float)r.NextDouble() * 0.012f - 0.006f,
                                         (float)r.NextDouble() * 0.012f - 0.006f));
            // Repeating the first point closes the body loop.
            pts.Add(pts[0]);
            List<Vector2> head = new List<Vector2>();
            // 19 points close the head ellipse, radius 12 cm across by 12.5 cm tall, centred 1.11
            // m up.
            for (int k = 0; k <= 18; k++)
            {
                float a = k / 18f * Mathf.PI * 2f;
                head.Add(new Vector2(Mathf.Cos(a) * 0.12f, 1.11f + Mathf.Sin(a) * 0.125f));
            }
            // Half-width of each stroke, plus up to 3 mm at random per segment.
            const float W = 0.011f;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            void Line(List<Vector2> l)
            {
                for (int i = 0; i + 1 < l.Count; i++)
                {
                    // Shifts every point down 0.6 m so the figure is centred on the origin: feet
                    // at -0.03 move to about -0.63 and the head top at 1.235 to about 0.635.
                    const float LY = 0.6f;
                    Vector2 a = l[i] - new Vector2(0f, LY), b = l[i + 1] - new Vector2(0f, LY), d = b - a;
                    // Zero-length segments are skipped.
                    if (d.sqrMagnitude < 1e-6f) continue;
                    Vector2 s = new Vector2(-d.y, d.x).normalized * (W + (float)r.NextDouble() * 0.003f);
                    int c = v.Count;
                    // Each quad overshoots both ends by 6 mm, so consecutive strokes overlap at
                    // corners without gaps.
                    Vector2 over = d.normalized * 0.006f;
                    v.Add(new Vector3(a.x - s.x - over.x, 0f, a.y - s.y - over.y));
                    v.Add(new Vector3(a.x + s.x - over.x, 0f, a.y + s.y - over.y));
                    v.Add(new Vector3(b.x - s.x + over.x, 0f, b.y - s.y + over.y));
                    v.Add(new Vector3(b.x + s.x + over.x, 0f, b.y + s.y + over.y));
                    // Exactly 12 indices per segment (two triangles in both windings); UpdateChalk
                    // reveals the line in these 12-index units.
                    t.AddRange(new[] { c, c + 2, c + 1, c + 1, c + 2, c + 3, c, c + 1, c + 2, c + 1, c + 3, c + 2 });
                }
            }
            Line(pts);
            Line(head);
            Mesh m = new Mesh { name = "CreatureCraie", hideFlags = HideFlags.DontSave };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            Vector3[] up = new Vector3[v.Count];
            for (int i = 0; i < up.Length; i++) up[i] = Vector3.up;
            m.normals = up;
            m.RecalculateBounds();
            return m;
        }

        internal static void Chalk(Vector3 at, bool bloody, int seed)
        {
            try
            {
                InitMats();
                // Needs ground within 2.5 m below at, casting from 0.5 m above it.
                if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 3f,
                        DefaultMask, QueryTriggerInteraction.Ignore))
                    return;
                // Only nearly level ground (normal.y at least 0.8); slopes and walls get no
                // outline.
                if (h.normal.y < 0.8f) return;
                Mesh mesh = ChalkMesh(seed);
                float yaw = Random.Range(0f, 360f);
                Quaternion q = OnSurface(h.normal, yaw);
                GameObject go = NewFlat("CreatureCraie", mesh, chalkMat,
                                        h.point + h.normal * 0.004f, q, Vector3.one);
                // The triangles are copied out and then cleared, so the outline stays invisible
                // until UpdateChalk starts drawing it 1.2 s later.
                ChalkFx fx = new ChalkFx { Go = go, M = mesh, Tris = mesh.triangles,
                                           T0 = Time.time };
                mesh.SetTriangles(new int[0], 0);
                chalks.Add(fx);
                // Local z 0.5 is where the head centre (1.11 − 0.6) ends up, so the drop lands on
                // the head, 2 cm to the side.
                if (bloody) Drop(h.point + q * new Vector3(0.02f, 0f, 0.5f), h.normal, 0.13f, false);
                // Beyond 12 outlines the oldest object is destroyed first.
                while (chalks.Count > 12)
                {
                    if (chalks[0].Go) UnityEngine.Object.Destroy(chalks[0].Go);
                    chalks.RemoveAt(0);
                }
                Plugin.Log.LogInfo("Creature : [Gore] silhouette a la craie");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] craie impossible : " + ex.Message);
            }
        }

        static void UpdateChalk()
        {
            foreach (ChalkFx fx in chalks)
            {
                if (fx.Full || !fx.Go || !fx.M) continue;
                // Fraction drawn: 0 until 1.2 s, then linear over 4 s.
                float pct = Mathf.Clamp01((Time.time - fx.T0 - 1.2f) / 4f);
                // Rounded to whole segments: with 600 indices (50 segments) at pct 0.5, 25
                // segments or 300 indices show; body strokes appear first and the head last.
                int n = Mathf.RoundToInt(fx.Tris.Length / 12f * pct) * 12;
                // Once complete the full array is restored once, and the outline is skipped from
                // then on.
                if (n >= fx.Tris.Length) { fx.M.SetTriangles(fx.Tris, 0); fx.Full = true; }
                else
                {
                    int[] cut = new int[n];
                    Array.Copy(fx.Tris, cut, n);
                    fx.M.SetTriangles(cut, 0);
                }
            }
        }

        // ───────────────────── restes de CORPS au bûcher ────────────────────

        static readonly List<Remain> remains = new List<Remain>();

        /// <summary>
        /// One charred pile: its object, placement P, and the top height Top that later piles stack
        /// onto.
        /// </summary>
        sealed class Remain
        {
            public GameObject Go; public Vector3 P; public float Top;
        }

        /// <summary>
        /// Les RESTES du bûcher : le corps de la poupée recroquevillé, fondu en un
        /// seul mesh noir (jamais le rouge du sang), empilé sur les restes voisins ;
        /// 30 au plus.
        /// </summary>
        internal static void Remains(int key, int size, int missing, Vector3 at)
        {
            // Declared outside the try so finally can destroy the temporary doll visual whatever
            // happens.
            DollVisual vis = null;
            try
            {
                InitMats();
                // Size 2 gives 0.85, size 1 gives 0.55 and anything else 0.4; it scales both the
                // built doll and the final pile.
                float fit = size == 2 ? 0.85f : size == 1 ? 0.55f : 0.4f;
                // A throwaway doll built at the origin with no rotation, so its posed meshes can
                // be baked in root-local space.
                vis = DollVisual.Build(key + 7777, size, fit);
                vis.Root.transform.position = Vector3.zero;
                vis.Root.transform.rotation = Quaternion.identity;
                vis.SetGore(missing, false, 0);
                DollVisual.Pose fall = new DollVisual.Pose
                {
                    ArmLX = -110f, ArmRX = -95f, ArmLZ = 10f, ArmRZ = -14f,
                    LegLX = -95f, LegRX = -80f, LegLZ = 8f, LegRZ = -4f,
                    HeadPitch = 45f, HeadRoll = 22f, Lean = 30f, Sit = 0.3f
                };
                vis.Apply(fall, 100f);
                List<CombineInstance> parts = new List<CombineInstance>();
                // Root-local transforms make the merged mesh independent of where the temporary
                // doll stands.
                Matrix4x4 toLocal = vis.Root.transform.worldToLocalMatrix;
                foreach (MeshFilter f in vis.Root.GetComponentsInChildren<MeshFilter>(false))
                {
                    // Only active mesh filters that have a renderer are merged, so hidden parts
                    // are left out.
                    if (!f.sharedMesh || !f.GetComponent<MeshRenderer>()) continue;
                    if (!f.gameObject.activeInHierarchy) continue;
                    parts.Add(new CombineInstance
                    {
                        mesh = f.sharedMesh,
                        transform = toLocal * f.transform.localToWorldMatrix
                    });
                }
                // 32-bit indices let the merged mesh exceed 65,535 vertices.
                Mesh mesh = new Mesh { name = "CreatureRestes", hideFlags = HideFlags.DontSave,
                                       indexFormat = IndexFormat.UInt32 };
                // Merged into a single submesh with each part's transform applied, so one material
                // covers it all.
                mesh.CombineMeshes(parts.ToArray(), true, true);
                mesh.RecalculateBounds();
                float floorY = at.y;
                // Stacking: any earlier pile within 35 cm horizontally raises the base to 4 cm
                // below that pile's top.
                foreach (Remain r in remains)
                    if (r.Go && new Vector2(r.P.x - at.x, r.P.z - at.z).magnitude < 0.35f)
                        floorY = Mathf.Max(floorY, r.Top - 0.04f);

                GameObject go = new GameObject("CreatureRestes");
                float scale = fit * 0.62f;
                go.transform.position = new Vector3(
                    at.x + Random.Range(-0.08f, 0.08f),
                    floorY + 0.02f,
                    at.z + Random.Range(-0.08f, 0.08f));
                // Random yaw, then tipped -80° about X with up to ±25° roll, so the body lies
                // almost flat.
                go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                    * Quaternion.Euler(-80f, 0f, Random.Range(-25f, 25f));
                go.transform.localScale = Vector3.one * scale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = charMat;
                mr.shadowCastingMode = ShadowCastingMode.On;
                // Top estimates the pile height as base + 2 cm + 0.22·scale; for size 2, scale
                // 0.527 gives about 13.6 cm above the base.
                remains.Add(new Remain { Go = go, P = go.transform.position,
                                         Top = floorY + 0.02f + 0.22f * scale });
                // Beyond 30 piles the oldest is destroyed first.
                while (remains.Count > 30)
                {
                    if (remains[0].Go) UnityEngine.Object.Destroy(remains[0].Go);
                    remains.RemoveAt(0);
                }
                Plugin.Log.LogInfo("Creature : [Gore] restes calcines au bucher ("
                    + remains.Count + ")");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] restes impossibles : " + ex.Message);
            }
            finally { vis?.Destroy(); }
        }

        // ───────────────────────────────── les mains sur les murs ─────────

        static Vector3 lastWall, lastWallN;
        /// <summary>
        /// Last wall touched by HandTrail or Ooze, read only through DebugLastWall.
        /// </summary>
        static bool hasWall;

        /// <summary>
        /// Une série de MAINS ensanglantées sur un mur, à hauteur de main au-dessus
        /// du plancher, décalées de côté l'une après l'autre.
        /// </summary>
        internal static bool HandTrail(Vector3 wallPoint, Vector3 n, int count)
        {
            try
            {
                InitMats();
                InitMeshes();
                // The wall normal is flattened to horizontal; a vertical normal (floor or ceiling)
                // gives up at once.
                n.y = 0f;
                if (n.sqrMagnitude < 1e-4f) return false;
                n = n.normalized;
                lastWall = wallPoint;
                lastWallN = n;
                hasWall = true;
                // Prints march sideways along the wall in a randomly chosen direction.
                Vector3 side = Vector3.Cross(Vector3.up, n).normalized;
                if (UnityEngine.Random.value < 0.5f) side = -side;
                // le mur peut descendre jusqu'à quelques cm du sol : on cherche
                // AUSSI le plancher — sinon la série se pose trop bas
                float floorY = wallPoint.y - 0.8f;
                // The floor is sought 30 cm out from the wall, up to 3 m down.
                if (Physics.Raycast(wallPoint + n * 0.3f, Vector3.down, out RaycastHit fl,
                    3f, DefaultMask, QueryTriggerInteraction.Ignore))
                    floorY = fl.point.y;
                // A floor less than 20 cm or more than 2.5 m below the hit is not used; 0.8 m
                // below is assumed instead.
                if (wallPoint.y - floorY < 0.2f || wallPoint.y - floorY > 2.5f)
                    floorY = wallPoint.y - 0.8f;
                // Starting height 0.45–0.9 m above the floor.
                float h = UnityEngine.Random.Range(floorY + 0.45f, floorY + 0.9f);
                int made = 0, misses = 0;
                float accH = 0f;
                // Stops after count prints or after four misses, whichever comes first.
                for (int k = 0; k < count && misses < 4; k++)
                {
                    // Random walk of -12 to +16 cm per print, held between 0.30 and 1.25 m above
                    // the floor.
                    h = Mathf.Clamp(h + UnityEngine.Random.Range(-0.12f, 0.16f),
                                    floorY + 0.30f, floorY + 1.25f);
                    Vector3 at = new Vector3(wallPoint.x, h, wallPoint.z) + side * accH;
                    // Each print lands 22–36 cm further along the wall than the one before; the
                    // first is at the hit itself.
                    accH += UnityEngine.Random.Range(0.22f, 0.36f);
                    // retrouver le mur AU POINT VISÉ, puis à la hauteur d'origine,
                    // puis un peu en arrière
                    RaycastHit hit = new RaycastHit();
                    bool found = false;
                    for (int a = 0; a < 3 && !found; a++)
                    {
                        // Three tries: at the aimed point, at the original hit height, then 15 cm
                        // back toward the previous print; each casts 0.8 m into the wall from 35
                        // cm out and needs a near-vertical face (|normal.y| at most 0.35).
                        Vector3 o = a == 0 ? at : a == 1 ? new Vector3(at.x, wallPoint.y, at.z)
                                                         : at - side * 0.15f;
                        found = Physics.Raycast(o + n * 0.35f, -n, out hit, 0.8f,
                                    DefaultMask, QueryTriggerInteraction.Ignore)
                                && Mathf.Abs(hit.normal.y) <= 0.35f;
                    }
                    if (!found) { misses++; continue; }
                    // Up along the wall; the fingers point this way, tilted at random by ±25° plus
                    // an alternating ∓8°.
                    Vector3 up = Vector3.ProjectOnPlane(Vector3.up, hit.normal).normalized;
                    Quaternion rot = Quaternion.LookRotation(
                        Quaternion.AngleAxis(UnityEngine.Random.Range(-25f, 25f)
                            + (k % 2 == 0 ? -8f : 8f), hit.normal) * up, hit.normal);
                    float o2 = UnityEngine.Random.Range(0.85f, 1.1f);
                    Vector3 at2 = hit.point;
                    Vector3 n2 = hit.normal;
                    // With a 5 cm minimum and a 0.65 shrink, a 0.85–1.1 factor on 6 cm leaves only
                    // the full size (5.1–6.6 cm) ever tried.
                    if (Fit(ref at2, ref n2, 0.06f * o2, 0.05f) <= 0f)
                    {
                        misses++;          // bord trouvé : mieux vaut pas de main que du rouge qui flotte
                        continue;
                    }
                    // Negating X on odd prints mirrors the mesh, alternating left and right hands.
                    GameObject go = NewFlat("CreaturePetiteMain",
                        hands[UnityEngine.Random.Range(0, hands.Length)],
                        printMat, at2 + n2 * Lift, rot,
                        new Vector3(k % 2 == 0 ? o2 : -o2, 1f, o2));
                    // Anchored at the raycast hit rather than Fit's snapped point; a failed anchor
                    // destroys the print without counting as a miss.
                    if (!Anchor(go, hit.point, hit.normal)) continue;
                    Keep(go, true);
                    // About a third of prints start a thin 7 mm drip just below the palm.
                    if (UnityEngine.Random.value < 0.35f)
                        AddDrip(hit.point - up * 0.035f, hit.normal,
                            UnityEngine.Random.Range(0.05f, 0.25f), UnityEngine.Random.Range(0.05f, 0.12f), 0.007f);
                    made++;
                }
                // True when at least one print was placed.
                return made > 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] mains impossibles : " + ex.Message);
                return false;
            }
        }

        /// <summary>Le suintement : une traînée de sang sur un mur, d'où partent
        /// quelques coulures qui s'arrêtent.</summary>
        internal static void Ooze(Vector3 wallPoint, Vector3 n)
        {
            try
            {
                InitMats();
                InitMeshes();
                n.y = 0f;
                if (n.sqrMagnitude < 1e-4f) return;
                n = n.normalized;
                // Stored 30 cm above the hit for DebugLastWall.
                lastWall = wallPoint + Vector3.up * 0.3f;
                lastWallN = n;
                hasWall = true;
                // Le point touché peut être l'arête d'un obstacle (l'arrondi d'un
                // pilier, le bord d'une marche) : on retrouve le plan du mur en
                // descendant depuis 90 cm au-dessus.
                Vector3 at = wallPoint;
                // Probes at 0.9, 0.75 and so on down to 0.15 m above the hit, from 30 cm out and
                // up to 70 cm into the wall; the first near-vertical face (|normal.y| below 0.3)
                // is used, otherwise the raw hit is kept.
                for (float up = 0.9f; up > 0f; up -= 0.15f)
                {
                    if (Physics.Raycast(wallPoint + n * 0.3f + Vector3.up * up, -n,
                            out RaycastHit hit, 0.7f, DefaultMask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.normal.y) < 0.3f)
                    {
                        at = hit.point;
                        n = hit.normal;
                        break;
                    }
                }
                // An 18 cm patch with a 12 cm minimum; 0.65 × 0.18 is 0.117, under the minimum, so
                // only the full size is ever tried.
                float r = Fit(ref at, ref n, 0.18f, 0.12f);   // il peut y avoir un obstacle collé
                if (r <= 0f) return;
                Vector3 side = Vector3.Cross(Vector3.up, n).normalized;
                // A horizontal smear: local Z lies along the wall scaled 0.22 and local X runs
                // vertically scaled 0.07, so the unit blob spans about 44 by 14 cm whatever radius
                // was fitted.
                GameObject go = NewFlat("CreatureSuintement",
                    blobs[UnityEngine.Random.Range(0, blobs.Length)],
                    WetFor(), at + n * Lift,
                    Quaternion.LookRotation(side, n), new Vector3(0.07f, 1f, 0.22f));
                if (!Anchor(go, at, n)) return;
                Keep(go, true);
                // quelques coulures qui s'arrêtent
                int count = UnityEngine.Random.Range(3, 7);
                // Three to six drips spread ±20 cm along the smear, 0.6–2.2 m long before floor
                // and edge limits, at 4–11 cm/s and 1.2–3 cm wide.
                for (int i = 0; i < count; i++)
                    AddDrip(at + side * UnityEngine.Random.Range(-0.2f, 0.2f) - Vector3.up * UnityEngine.Random.Range(0f, 0.04f), n,
                        UnityEngine.Random.Range(0.6f, 2.2f), UnityEngine.Random.Range(0.04f, 0.11f),
                        UnityEngine.Random.Range(0.012f, 0.03f));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] suintement impossible : " + ex.Message);
            }
        }

        // ───────────────────────────────── chaque image ─────────────────

        static float dryT;

        internal static void Update(CreatureManager m, float dt)
        {
            float now = Time.time;
            // Each hanged doll's pivot swings on three sine waves with its own phase: pitch ±Amp,
            // yaw ±25°, roll ±0.6·Amp.
            foreach (Hanged h in hanged)
                if (h.Pivot)
                    h.Pivot.transform.rotation = Quaternion.Euler(
                        Mathf.Sin(now * 0.9f + h.Phase) * h.Amp,
                        Mathf.Sin(now * 0.23f + h.Phase) * 25f,
                        Mathf.Sin(now * 0.7f + h.Phase * 1.3f) * h.Amp * 0.6f);

            // Expired x-ray copies, and copies already destroyed, are removed; iterating backwards
            // allows removal in place.
            for (int i = xrays.Count - 1; i >= 0; i--)
            {
                if (xrays[i].Key && Time.time <= xrays[i].Value) continue;
                if (xrays[i].Key) UnityEngine.Object.Destroy(xrays[i].Key);
                xrays.RemoveAt(i);
            }

            // Bits and pieces may create decals and drips here that the drip loop below starts
            // animating in the same frame.
            UpdateBits(dt);
            UpdatePieces(dt);
            UpdateChalk();

            // les coulures avancent et ralentissent
            for (int i = drips.Count - 1; i >= 0; i--)
            {
                Drip d = drips[i];
                // Drips whose objects were destroyed, by eviction or otherwise, are dropped.
                if (!d.Strip || !d.Root) { drips.RemoveAt(i); continue; }
                // A finished drip leaves the list and keeps its last scale.
                if (d.L >= d.Max) { drips.RemoveAt(i); continue; }
                d.L = Mathf.Min(d.Max, d.L + d.Speed * dt);
                // Speed decays about 12% per second, so the total travel is at most about
                // Speed/0.12, e.g. within 1 m at 0.12 m/s; below 4 mm/s the drip freezes where it
                // is.
                d.Speed *= 1f - 0.12f * dt;
                if (d.Speed < 0.004f) d.Max = d.L;
                // The strip mesh is one unit long along -Z, so the Z scale equals the length in
                // metres.
                d.Strip.localScale = new Vector3(d.W, 1f, Mathf.Max(0.001f, d.L));
                // The tip follows the end of the strip, 5 mm off the wall.
                if (d.Tip) d.Tip.position = d.Root.position + d.Root.rotation * new Vector3(0f, 0.005f, -d.L);
            }

            // le sang sèche, plus lentement pour la créature locale
            dryT -= dt;
            // Drying is checked once a second rather than every frame.
            if (dryT <= 0f && decals.Count > 0)
            {
                dryT = 1f;
                float t = Time.time;
                // Blood dries after 45 s, or 75 s while the local client is the creature; e.g. a
                // splat laid at t=10 dries at the first check after t=55.
                float after = m.IsLocalCreature ? 75f : 45f;
                foreach (Decal d in decals)
                {
                    // Each decal is handled once: Dry is set even if none of its renderers had a
                    // wet material, as with handprints.
                    if (d.Dry || !d.Blood || t - d.T0 < after || d.R == null) continue;
                    d.Dry = true;
                    foreach (Renderer r in d.R)
                        if (r && (r.sharedMaterial == wet || r.sharedMaterial == wetGlow))
                            r.sharedMaterial = dry;
                }
            }
        }

        /// <summary>
        /// Destroys every spawned object and empties all lists and caches; drips and x-ray copies
        /// need no separate destroy because they live under decal objects. Shared materials and
        /// meshes are kept for reuse.
        /// </summary>
        internal static void Clear()
        {
            foreach (Decal d in decals)
                if (d.Go) UnityEngine.Object.Destroy(d.Go);
            decals.Clear();
            drips.Clear();
            visCache.Clear();
            xrays.Clear();
            foreach (Bit b in bits)
                if (b.T) UnityEngine.Object.Destroy(b.T.gameObject);
            bits.Clear();
            foreach (Piece p in pieces)
                if (p.Go) UnityEngine.Object.Destroy(p.Go);
            pieces.Clear();
            foreach (ChalkFx c in chalks)
            {
                if (c.Go) UnityEngine.Object.Destroy(c.Go);
                if (c.M) UnityEngine.Object.Destroy(c.M);
            }
            chalks.Clear();
            foreach (Remain r in remains)
            {
                if (!r.Go) continue;
                MeshFilter mf = r.Go.GetComponent<MeshFilter>();
                if (mf && mf.sharedMesh) UnityEngine.Object.Destroy(mf.sharedMesh);
                UnityEngine.Object.Destroy(r.Go);
            }
            remains.Clear();
            foreach (Hanged h in hanged) KillHanged(h);
            hanged.Clear();
            AnyBlood = false;
        }

        /// <summary>
        /// Returns the last wall point and normal stored by HandTrail or Ooze; false until either
        /// has run.
        /// </summary>
        internal static bool DebugLastWall(out Vector3 p, out Vector3 n)
        {
            p = lastWall;
            n = lastWallN;
            return hasWall;
        }

        // ───────────────────────────────── la poupée pendue ─────────────

        static Material ropeMat;
        static readonly List<Hanged> hanged = new List<Hanged>();

        /// <summary>
        /// One hanged doll: a pivot at the ceiling that Update swings, the doll visual to destroy
        /// with it, and its own phase and amplitude (3–9°).
        /// </summary>
        sealed class Hanged
        {
            public GameObject Pivot;
            public DollVisual Vis;
            public float Phase, Amp;
        }

        /// <summary>
        /// Une poupée PENDUE au plafond : une corde, un mannequin mutilé au bout
        /// qui se balance doucement, une tache de sang au sol dessous ; 10 au plus.
        /// </summary>
        internal static bool Hang(Vector3 ceiling, float roomH)
        {
            try
            {
                InitMats();
                if (!ropeMat)
                    ropeMat = Std(new Color(0.22f, 0.16f, 0.1f), 0.05f);

                // Visible rope length is the room height minus 2.65 m, kept within 12 cm–1.1 m; a
                // 3 m room gives 35 cm.
                float visible = Mathf.Clamp(roomH - 2.65f, 0.12f, 1.10f);
                GameObject pivot = new GameObject("CreaturePendue");
                pivot.transform.position = ceiling;
                GameObject rope = new GameObject("Corde");
                rope.transform.SetParent(pivot.transform, false);
                // Centred halfway down the visible length, with Y scale half that length.
                rope.transform.localPosition = Vector3.down * visible * 0.5f;
                rope.transform.localScale = new Vector3(0.012f, visible * 0.5f, 0.012f);
                rope.AddComponent<MeshFilter>().sharedMesh = DollVisual.Mesh(2);
                MeshRenderer cr = rope.AddComponent<MeshRenderer>();
                cr.sharedMaterial = ropeMat;

                DollVisual vis = DollVisual.Build(UnityEngine.Random.Range(1, 99999),
                    1, 0.55f);
                UnityEngine.Object.DontDestroyOnLoad(vis.Root);
                vis.Root.transform.SetParent(pivot.transform, false);
                // The doll root sits the rope length plus a fixed 0.5115 m below the pivot, turned
                // to a random yaw.
                vis.Root.transform.localPosition = Vector3.down * (visible + 0.5115f);
                vis.Root.transform.localRotation =
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                int missing = 0;
                // Each of four bits is set with a 35% chance, building the missing-parts mask
                // passed to SetGore.
                for (int i = 0; i < 4; i++)
                    if (UnityEngine.Random.value < 0.35f) missing |= 1 << i;
                vis.SetGore(missing, true, UnityEngine.Random.Range(3, 7));
                DollVisual.Pose pose = new DollVisual.Pose
                {
                    ArmLX = 4f, ArmRX = -3f, ArmLZ = 4f, ArmRZ = -6f,
                    LegLX = 3f, LegRX = -2f,
                    HeadPitch = 48f, HeadRoll = UnityEngine.Random.Range(-35f, 35f),
                    Lean = 4f
                };
                vis.Apply(pose, 100f);
                vis.SetSoul(0.8f, 0f, 0.15f);

                // A pool below: the first surface within 6 m under a point 20 cm below the ceiling
                // gets a 15–30 cm splat without drips.
                if (Physics.Raycast(ceiling - Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 6f,
                    DefaultMask, QueryTriggerInteraction.Ignore))
                    Splat(h.point, h.normal, UnityEngine.Random.Range(0.15f, 0.3f), false);
                hanged.Add(new Hanged { Pivot = pivot, Vis = vis,
                    Phase = UnityEngine.Random.Range(0f, 10f),
                    Amp = UnityEngine.Random.Range(3f, 9f) });
                // Beyond 10 the oldest doll is destroyed along with its visual.
                while (hanged.Count > 10)
                {
                    KillHanged(hanged[0]);
                    hanged.RemoveAt(0);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Creature : [Gore] pendue impossible : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Destroys the doll visual through its own Destroy, then the pivot it is parented to.
        /// </summary>
        static void KillHanged(Hanged h)
        {
            h.Vis?.Destroy();
            if (h.Pivot) UnityEngine.Object.Destroy(h.Pivot);
        }

        // ─────────────────────────────────────────── debug
        internal static string DebugHang()
        {
            PlayerController pc = PlayerController.instance;
            if (!pc) return "pas de joueur";
            // DEVANT toi, pas à ton aplomb
            Camera cam = Camera.main;
            // Horizontal camera forward, falling back to world forward with no camera or when
            // looking straight up or down.
            Vector3 fwd = cam ? cam.transform.forward : Vector3.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            // Looks for a ceiling straight above a point 2 m ahead and 0.5 m up, within 6 m; room
            // height is then measured from the player's transform height.
            if (!Physics.Raycast(pc.transform.position + fwd * 2f
                + Vector3.up * 0.5f, Vector3.up, out RaycastHit h, 6f, DefaultMask,
                QueryTriggerInteraction.Ignore))
                return "pas de plafond";
            if (!Hang(h.point, h.point.y - pc.transform.position.y)) return "impossible";
            return "une poupee pendue devant toi";
        }

        internal static string DebugCounts()
        {
            // The counters are cumulative, since nothing in this class resets them.
            return $"{decals.Count} tache(s), {pieces.Count} membre(s) par terre, "
                + $"{remains.Count} reste(s) au bucher, taches posees {Fitted} "
                + $"(dont {Shrunk} retrecies), refusees : {RejEdge} au bord, "
                + $"{RejInvisible} sur du vide/invisible ; "
                + $"{GoreWorld.PrintsMade} serie(s) de mains, {GoreWorld.OozeMade} suintement(s)";
        }
    }
}
