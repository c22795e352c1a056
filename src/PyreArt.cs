/*
 * Builds the pyre's textured materials and the procedural meshes that use them. Prewarm starts
 * Bake on a thread-pool task that paints colour and height arrays through ChapelPaint and turns
 * the heights into normal maps. Ensure later waits on that task if needed and wraps each layer in
 * a Standard-shader material, falling back to plain colours when the task failed. The materials
 * live in static fields for the session and are rebuilt only once Bark no longer exists. MeshB
 * collects vertices, normals, UVs and indices from its shape builders, Build turns them into a
 * Mesh, and Emit attaches that mesh and a material under a parent transform.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace NorteRix
{
    // Les textures en relief du Bûcher. Même rôle que ChapelArt : produire des
    // matériaux à partir des pixels de ChapelPaint, UNE fois, puis les garder en
    // cache pour toute la session.
    //
    // Elles sont calculées sur un FIL DE FOND pendant l'écran titre (Plugin.Awake
    // appelle Prewarm).
    internal static class PyreArt
    {
        /// <summary>
        /// Slots filled by Ensure and null until it has run once. Twig reuses the bark layer,
        /// FontDark the outer font layer and Embers the char layer, while Gold comes from ChapelArt
        /// or a hand-made fallback.
        /// </summary>
        internal static Material Bark, Twig, Char, Embers, EndGrain, Board, Rope, Ash, Field,
                                 FontOut, FontDark, FontIn, Water, Gold;

        /// <summary>
        /// Set on the first Ensure call; together with the Bark check it stops later calls from
        /// rebuilding the materials.
        /// </summary>
        static bool ready;
        /// <summary>
        /// Shared by Prewarm and Ensure and assigned only in Prewarm, so the pixels are computed at
        /// most once per process even when Ensure rebuilds the materials.
        /// </summary>
        static Task<Baked> job;

        // Lance le calcul sur un thread du pool. ChapelPaint ne touche à aucun
        // objet Unity, uniquement Mathf et les structures C#, donc le calcul
        // est sûr hors du fil principal. Appelé dès le démarrage du mod.
        internal static void Prewarm()
        {
            // A second call keeps the running or finished task instead of starting another bake.
            if (job != null) return;
            job = Task.Run(() => Bake());
        }

        /// <summary>
        /// Raw pixel arrays produced off the main thread; no Unity object exists until Ensure turns
        /// them into textures.
        /// </summary>
        sealed class Baked
        {
            public Layer Bark, Char, End, Board, Rope, Ash, Field, FontOut, FontIn, Water;
        }

        sealed class Layer
        {
            public int W, H;
            /// <summary>
            /// Alb and Nrm each hold W*H colours; Emi is filled only for the char layer and stays
            /// null in layers made by Paint.
            /// </summary>
            public Color[] Alb, Nrm, Emi;
            public bool Wrap;       // false pour les faces coupées ;
        }                            // les autres se répètent dans les deux sens

        /// <summary>
        /// The painter fills albedo and a height field of the same size, then ChapelPaint.Normal
        /// derives the normal map from those heights, receiving bump and the wrap flag.
        /// </summary>
        static Layer Paint(int w, int h, ChapelPaint.Painter p, float bump, bool wrap = true)
        {
            var l = new Layer { W = w, H = h, Alb = new Color[w * h], Wrap = wrap };
            // The height buffer is needed only to compute normals and is dropped once Paint
            // returns.
            var hei = new float[w * h];
            p(w, h, l.Alb, hei);
            l.Nrm = ChapelPaint.Normal(w, h, hei, bump, wrap);
            return l;
        }

        static Baked Bake()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Sizes are width by height in pixels. The bark layer, for example, is 256 by 512, so
            // each of its arrays holds 131072 entries. End grain is the only layer here painted
            // without wrapping.
            var B = new Baked
            {
                Bark = Paint(256, 512, ChapelPaint.Bark, 7f),
                End = Paint(256, 256, ChapelPaint.EndGrain, 5f, false),
                Board = Paint(128, 512, ChapelPaint.Board, 5f),
                Rope = Paint(64, 128, ChapelPaint.Rope, 5f),
                Ash = Paint(256, 256, ChapelPaint.Ash, 5f),
                Field = Paint(256, 256, ChapelPaint.Field, 5f),
                FontOut = Paint(256, 512, ChapelPaint.FontOuter, 4f),
                FontIn = Paint(256, 128, ChapelPaint.FontInner, 4f),
                Water = Paint(256, 256, ChapelPaint.Water, 3f),
            };

            // The char layer is painted separately because its painter also writes an emission
            // array, which the ember glow uses.
            var ch = new Layer { W = 256, H = 256, Alb = new Color[256 * 256], Emi = new Color[256 * 256], Wrap = true };
            var che = new float[256 * 256];
            ChapelPaint.Char(256, 256, ch.Alb, che, ch.Emi);
            ch.Nrm = ChapelPaint.Normal(256, 256, che, 6f, true);
            B.Char = ch;

            Plugin.Log.LogInfo($"Creature : [Bucher] textures en relief calculees en {sw.ElapsedMilliseconds} ms (tache de fond)");
            return B;
        }

        // Appelée par ChapelPoseur le premier lancer et conservée pour la session.
        // Si le fil de fond a déjà fini (ce qui est le cas, de très loin, en cours
        // de partie) on ne bloque rien et les matériaux partent directement.
        internal static void Ensure()
        {
            if (ready && Bark) return; // strictement, pas "ready" tout seul : si Unity a détruit
            ready = true;              // les matériaux (fin de session), on les recrée

            // Stays null if the task throws, and every Mat call below then takes its plain-colour
            // branch.
            Baked B = null;
            try
            {
                // Starts the bake here if Prewarm was never called, so job is not null on the next
                // line.
                Prewarm();
                if (!job.IsCompleted)
                    Plugin.Log.LogInfo("Creature : [Bucher] textures pas encore pretes : on attend la fin du calcul");
                // Result blocks the main thread until the bake ends. An exception inside the task
                // surfaces here wrapped in an AggregateException and is caught below.
                B = job.Result;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature : [Bucher] textures en relief impossibles, couleurs unies a la place : " + e);
            }

            var std = Shader.Find("Standard");
            // The last two arguments are glossiness and normal-map strength. The fallback colour
            // is used only when there is no layer.
            Bark = Mat(std, B?.Bark, new Color(0.25f, 0.16f, 0.095f), 0.08f, 1.0f);
            Twig = Mat(std, B?.Bark, new Color(0.36f, 0.26f, 0.15f), 0.06f, 0.6f);
            // With a texture, Mat sets color to white. Overriding it here tints the shared bark
            // pixels lighter for twigs, because the Standard shader multiplies _Color by the
            // albedo map.
            if (B != null) Twig.color = new Color(1.25f, 1.15f, 1.0f);
            EndGrain = Mat(std, B?.End, new Color(0.55f, 0.4f, 0.25f), 0.10f, 1.0f);
            Board = Mat(std, B?.Board, new Color(0.55f, 0.4f, 0.25f), 0.10f, 1.0f);
            Rope = Mat(std, B?.Rope, new Color(0.62f, 0.52f, 0.33f), 0.05f, 1.0f);
            Ash = Mat(std, B?.Ash, new Color(0.09f, 0.085f, 0.08f), 0.03f, 1.0f);
            Field = Mat(std, B?.Field, new Color(0.42f, 0.40f, 0.37f), 0.12f, 1.0f);
            FontOut = Mat(std, B?.FontOut, new Color(0.63f, 0.61f, 0.57f), 0.16f, 1.0f);
            FontDark = Mat(std, B?.FontOut, new Color(0.47f, 0.45f, 0.42f), 0.12f, 1.0f);
            // Same approach as Twig: the outer font pixels are multiplied by a grey below 1 to
            // give a darker stone.
            if (B != null) FontDark.color = new Color(0.8f, 0.78f, 0.75f);
            FontIn = Mat(std, B?.FontIn, new Color(0.55f, 0.55f, 0.5f), 0.30f, 1.0f);
            Water = Mat(std, B?.Water, new Color(0.32f, 0.52f, 0.64f), 0.97f, 0.55f);
            // Water glows with a fixed blue emission whether or not it is textured.
            Water.EnableKeyword("_EMISSION");
            Water.SetColor("_EmissionColor", new Color(0.13f, 0.30f, 0.45f));

            Char = Mat(std, B?.Char, new Color(0.05f, 0.045f, 0.04f), 0.2f, 1.0f);
            Embers = Mat(std, B?.Char, new Color(0.2f, 0.05f, 0.02f), 0.25f, 1.0f);
            Embers.EnableKeyword("_EMISSION");
            // RealtimeEmissive lets the ember glow contribute to realtime global illumination.
            Embers.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // The emission map comes from the char layer's Emi array, treated as sRGB and
            // repeating. Without a bake, the embers glow with the flat emission colour alone.
            if (B?.Char != null)
                Embers.SetTexture("_EmissionMap", Tex("CreatureBraiseLueur", B.Char.W, B.Char.H, B.Char.Emi, false, true));
            Embers.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.06f));

            // Gold is taken from ChapelArt so both use one material. Any exception there is
            // swallowed, and the check below supplies a replacement.
            try
            {
                ChapelArt.Ensure();
                Gold = ChapelArt.Gold;
            }
            catch { }
            // Filet si la chapelle a planté : un doré à la main.
            if (!Gold)
            {
                // A null or destroyed Gold tests false under Unity's object check, so this branch
                // also runs when ChapelArt left Gold unset.
                Gold = new Material(std) { hideFlags = HideFlags.DontSave, color = new Color(0.95f, 0.76f, 0.33f) };
                Gold.SetFloat("_Glossiness", 0.75f);
                Gold.SetFloat("_Metallic", 0.85f);
            }
        }

        /// <summary>
        /// Each call creates a new non-metallic Standard material with its own textures, so Bark
        /// and Twig upload separate copies of the same pixels.
        /// </summary>
        static Material Mat(Shader std, Layer l, Color fallback, float gloss, float bumpScale)
        {
            var m = new Material(std) { hideFlags = HideFlags.DontSave };
            if (l != null)
            {
                // Les pixels passent dans _Color ET dans la map : si _Color restait teinté,
                // les deux se multiplieraient.
                m.color = Color.white;
                m.mainTexture = Tex("CreatureBucher", l.W, l.H, l.Alb, false, l.Wrap);
                // The normal map is created linear so its vector data is not gamma-converted.
                m.SetTexture("_BumpMap", Tex("CreatureBucherRelief", l.W, l.H, l.Nrm, true, l.Wrap));
                m.SetFloat("_BumpScale", bumpScale);
                m.EnableKeyword("_NORMALMAP");
            }
            else m.color = fallback;
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        static Texture2D Tex(string name, int w, int h, Color[] px, bool linear, bool repeat)
        {
            // R8G8B8A8, pas DXT5 : les trous y ont un alpha de 0 pour de vrai, on ne
            // l'écrase alors pas en compressant.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = name, hideFlags = HideFlags.DontSave };
            // Repeat is used for tiling layers and Clamp for end grain, so that edge pixels do not
            // sample the opposite side.
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            t.SetPixels(px);
            // Apply(true, true) builds the mipmaps and then makes the texture non-readable, which
            // frees the CPU copy; SetPixels cannot be used on it afterwards.
            t.Apply(true, true);
            return t;
        }

        // ------------------------------------------------------------------ emit

        // Un objet = un mesh + un MeshRenderer.
        internal static void Emit(Transform parent, string name, MeshB mb, Material mat, bool shadows = true)
        {
            // Nothing is created for an empty builder or a missing material, so callers can pass
            // optional parts without checking them first.
            if (mb == null || mb.Empty || !mat) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mb.Build("Creature" + name);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? Rendering.ShadowCastingMode.On : Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
        }
    }

    // Le maillage procédural.
    internal sealed class MeshB
    {
        /// <summary>
        /// Parallel lists: index k in v, n and uv describes one vertex, and t holds triangle
        /// indices, three per triangle.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Vector3> n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> t = new List<int>();
        /// <summary>
        /// Tests triangles rather than vertices, so a builder that has only added vertices still
        /// counts as empty.
        /// </summary>
        internal bool Empty => t.Count == 0;

        /// <summary>
        /// Returns the new vertex's index, which the shape builders use to wire triangles.
        /// </summary>
        int Add(Vector3 p, Vector3 nn, Vector2 q)
        {
            v.Add(p); n.Add(nn); uv.Add(q);
            return v.Count - 1;
        }

        // L'ordre des points suit la normale moyenne.
        void Tri(int a, int b, int c)
        {
            // Dots the face normal with the summed vertex normals. A negative result means the
            // winding faces against them, so b and c are swapped.
            float s = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), n[a] + n[b] + n[c]);
            if (s < 0f) { t.Add(a); t.Add(c); t.Add(b); }
            else { t.Add(a); t.Add(b); t.Add(c); }
        }

        void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            // a-b lie on one row and c-d on the next; the two triangles share edge b-c.
            Tri(b, d, c);
        }

        static float H(int a, int b) => ChapelPaint.Hash(a, b);

        // Tuyau de longueur variable entre deux points. `tileA` est la taille d'un
        // repère sur le pourtour, `tileL` sur la longueur.
        internal void Tube(Vector3 a, Vector3 b, float r, float tileA, float tileL,
                           int seg, float bump, int seed, float uOff, float vOff, bool swap = false)
        {
            Vector3 d = b - a;
            float L = d.magnitude;
            if (L < 0.0001f || r <= 0f) return;
            d /= L;
            // Chooses a reference axis that is not parallel to d (right when d is nearly vertical)
            // so the cross product does not collapse; u and w then span the ring plane.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(d, u);

            // Number of texture repeats around the tube, at least one. Example: r = 0.1 and tileA
            // = 0.3 give 2π·0.1/0.3 ≈ 2.09, which rounds to 2.
            int nA = Mathf.Max(1, Mathf.RoundToInt(2f * Mathf.PI * r / tileA));
            // Roughly one ring every 0.2 units, clamped to 1–10 segments; a tube 1.05 long gets
            // ceil(5.25) = 6.
            int nL = Mathf.Clamp(Mathf.CeilToInt(L / 0.2f), 1, 10);
            int baseI = v.Count;
            for (int j = 0; j <= nL; j++)
            {
                float fl = (float)j / nL;
                for (int i = 0; i <= seg; i++)
                {
                    float ang = (float)i / seg * Mathf.PI * 2f;
                    // The seam vertex i = seg reuses the noise of i = 0, so the ring closes
                    // without a gap in radius while its UV continues up to nA.
                    int si = i % seg;
                    // The radius jitter is a per-column value from ChapelPaint.Hash plus a lobed
                    // sine that drifts along the length, all scaled by bump; with bump 0, rr
                    // equals r and the tube is a plain cylinder.
                    float rr = r * (1f + bump * ((H(seed, si) - 0.5f) * 1.2f
                                   + 0.4f * Mathf.Sin(ang * 3f + seed) * (0.6f + 0.4f * Mathf.Sin(fl * 5f + si))));
                    Vector3 rad = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                    float up = (float)i / seg * nA;
                    float lp = L * fl / tileL;
                    // The normal is the undistorted radial direction, so shading does not follow
                    // the radius noise. swap exchanges the two UV axes.
                    Add(a + d * (L * fl) + rad * rr, rad,
                        swap ? new Vector2(lp + uOff, up + vOff) : new Vector2(up + uOff, lp + vOff));
                }
            }
            for (int j = 0; j < nL; j++)
                for (int i = 0; i < seg; i++)
                {
                    // Ring j starts at j*(seg+1) because every ring carries seg+1 vertices,
                    // including the seam duplicate.
                    int k = baseI + j * (seg + 1) + i;
                    Quad(k, k + 1, k + seg + 1, k + seg + 2);
                }
        }

        // Rond couché, EN ÉVENTAIL autour de son centre. `rotDeg` tourne les repères
        // d'UV autour du centre et `uvOff` décale l'ensemble.
        // `scale < 1` rend le motif plus petit.
        internal void Disc(Vector3 c, Vector3 nrm, float r, int seg, float rotDeg, Vector2 uvOff, float scale = 1f)
        {
            nrm.Normalize();
            Vector3 u = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(nrm, u);
            // Centre vertex at the UV midpoint, shared by every fan triangle.
            int ci = Add(c, nrm, new Vector2(0.5f, 0.5f) + uvOff);
            int baseI = v.Count;
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                // Only the UV angle is rotated; the rim geometry keeps its orientation.
                float ra = ang + rotDeg * Mathf.Deg2Rad;
                Add(c + (u * Mathf.Cos(ang) + w * Mathf.Sin(ang)) * r, nrm,
                    new Vector2(0.5f + 0.5f * scale * Mathf.Cos(ra), 0.5f + 0.5f * scale * Mathf.Sin(ra)) + uvOff);
            }
            // The seg+1 rim vertices close the fan, since the last one lands on the first.
            for (int i = 0; i < seg; i++) Tri(ci, baseI + i, baseI + i + 1);
        }

        // Disque plein regardé d'en haut, normale vers le haut.
        internal void Flat(Vector3 c, float r, int seg, float tile, Vector2 uvC)
        {
            int ci = Add(c, Vector3.up, uvC);
            int baseI = v.Count;
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                // UVs are planar: uvC plus x and z divided by tile, so texture density depends on
                // tile and not on r.
                Add(c + new Vector3(x, 0f, z), Vector3.up, uvC + new Vector2(x / tile, z / tile));
            }
            for (int i = 0; i < seg; i++) Tri(ci, baseI + i, baseI + i + 1);
        }

        // Volume carré, 12 triangles. Les UV suivent le plus long côté de chaque
        // face et tournent d'un quart avec lui, sans quoi des boîtes anisotropes
        // font une paroi latérale étirée dans le sens de son relief.
        internal void Box(Vector3 c, Quaternion rot, Vector3 size, float tileU, float tileV, Vector2 off)
        {
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // a and b are the two axes that span the face perpendicular to axis.
                    int a = (axis + 1) % 3, b = (axis + 2) % 3;
                    float fa = size[a], fb = size[b];
                    // When the a side is at least as long as b, U follows b and V follows a.
                    // Example: size (1, 0.2, 2) on axis 0 gives fa 0.2 < fb 2, so U runs along a
                    // and V along b.
                    bool worldU = fa >= fb;
                    Vector3 no = Vector3.zero; no[axis] = sign;
                    Vector3 nm = rot * no;
                    int bi = v.Count;
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < 2; i++)
                        {
                            Vector3 q = Vector3.zero;
                            q[axis] = sign * 0.5f * size[axis];
                            q[a] = (i - 0.5f) * fa;
                            q[b] = (j - 0.5f) * fb;
                            // UV coordinates are distances in local units along the face, divided
                            // by the tile sizes.
                            float ua = i * fa, vb = j * fb;
                            Vector2 uv2 = worldU
                                ? new Vector2(vb / tileU, ua / tileV)
                                : new Vector2(ua / tileU, vb / tileV);
                            Add(c + rot * q, nm, uv2 + off);
                        }
                    // Vertex order is (0,0), (1,0), (0,1), (1,1), which matches Quad's two-row
                    // layout; Tri sets the winding for each face.
                    Quad(bi, bi + 1, bi + 2, bi + 3);
                }
        }

        // Surface fermée bosselée de `lump` autour d'une boîte de taille `size`.
        internal void Blob(Vector3 c, Quaternion rot, Vector3 size, float lump, int seed, int seg = 10, float uvScale = 1f)
        {
            // Half as many latitude bands as longitude segments, with a minimum of three; seg 10
            // gives 5.
            int stacks = Mathf.Max(3, seg / 2);
            // Four noise phases in radians, taken from the seed through the hash.
            float ph1 = H(seed, 1) * 6.28f, ph2 = H(seed, 2) * 6.28f, ph3 = H(seed, 3) * 6.28f, ph4 = H(seed, 4) * 6.28f;
            var pos = new Vector3[(stacks + 1) * (seg + 1)];
            var dir = new Vector3[pos.Length];
            for (int j = 0; j <= stacks; j++)
            {
                float lat = (float)j / stacks * Mathf.PI;
                for (int i = 0; i <= seg; i++)
                {
                    float lon = (float)(i % seg) / seg * Mathf.PI * 2f;
                    // Unit direction running from the bottom pole (j = 0, y = -1) to the top pole
                    // (j = stacks).
                    Vector3 dd = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), -Mathf.Cos(lat),
                                             Mathf.Sin(lat) * Mathf.Sin(lon));
                    // The sines sum to at most 1+1+1+0.6 = 3.6 in magnitude, so n stays within
                    // [-1, 1] and the radius changes by at most a fraction lump.
                    float n = (Mathf.Sin(dd.x * 3.1f + ph1) + Mathf.Sin(dd.y * 3.7f + ph2) + Mathf.Sin(dd.z * 2.9f + ph3)
                              + 0.6f * Mathf.Sin((dd.x + dd.z) * 6.3f + ph4)) / 3.6f;
                    // Scaling by half the size turns the unit sphere into an ellipsoid that fills
                    // the box.
                    Vector3 rad = Vector3.Scale(dd * (1f + lump * n), size * 0.5f);
                    int k = j * (seg + 1) + i;
                    pos[k] = c + rot * rad;
                    // The direction divided by the size is proportional to the ellipsoid's
                    // gradient. It serves as the fallback normal and orients the computed one,
                    // with sizes clamped away from zero so the division is always defined.
                    dir[k] = rot * new Vector3(dd.x / Mathf.Max(size.x, 0.0001f),
                                               dd.y / Mathf.Max(size.y, 0.0001f),
                                               dd.z / Mathf.Max(size.z, 0.0001f));
                }
            }
            int baseI = v.Count;
            for (int j = 0; j <= stacks; j++)
                for (int i = 0; i <= seg; i++)
                {
                    int k = j * (seg + 1) + i;
                    Vector3 nn;
                    // At the poles the ring shrinks to a point, so neighbour differences are
                    // meaningless and the ellipsoid direction is used instead.
                    if (j == 0 || j == stacks)
                        nn = dir[k].normalized;
                    else
                    {
                        // Neighbours wrap modulo seg, so the seam column uses the same neighbours
                        // as column 0.
                        int im = (i - 1 + seg) % seg, ip = (i + 1) % seg;
                        Vector3 tLon = pos[j * (seg + 1) + ip] - pos[j * (seg + 1) + im];
                        Vector3 tLat = pos[(j + 1) * (seg + 1) + i] - pos[(j - 1) * (seg + 1) + i];
                        nn = Vector3.Cross(tLon, tLat).normalized;
                        if (Vector3.Dot(nn, dir[k]) < 0f) nn = -nn;
                        // A degenerate cross product normalizes to zero, and the squared-length
                        // check catches that case.
                        if (nn.sqrMagnitude < 0.5f) nn = dir[k].normalized;
                    }
                    // uvScale repeats the texture around the blob; V runs from 0 to 1, pole to
                    // pole.
                    Add(pos[k], nn, new Vector2(i / (float)seg * uvScale, j / (float)stacks));
                }
            for (int j = 0; j < stacks; j++)
                for (int i = 0; i < seg; i++)
                {
                    int k = baseI + j * (seg + 1) + i;
                    Quad(k, k + 1, k + seg + 1, k + seg + 2);
                }
        }

        internal Mesh Build(string name)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            // 16-bit indices reach at most 65535 vertices, so past 65000 the mesh switches to
            // 32-bit indices.
            if (v.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            // Les tangentes servent au normal map.
            m.RecalculateTangents();
            return m;
        }
    }
}
