using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;

namespace NorteRix
{
    /// <summary>Peint les textures du cercle impie (couleur, relief, lueur) une seule fois, en tâche
    /// de fond. On y trouve un sol noirci et taché, trois anneaux, une étoile à cinq branches, deux
    /// traits en croix au centre et des runes dans l'anneau extérieur. Des gouttes d'encre suivent
    /// les traits et les anneaux. Le relief se déduit de la hauteur de l'encre.</summary>
    internal static class RitualArt
    {
        /// <summary>
        /// Each per-pixel array is N × N, so the bake's time and memory grow with N squared; at
        /// 1024 each Color32 array takes 4 MiB.
        /// </summary>
        internal const int N = 1024;
        /// <summary>
        /// Besides the ring radii, these two values also serve as plain factors in the ground
        /// colour, stroke widths and wobble below, so changing them changes more than the rings.
        /// </summary>
        internal const float RingOut = 0.8f, RingIn = 0.7f;
        private static Task<Baked> job;
        private static Texture2D albT, nrmT, glowT;
        private static bool failed;
        private static Mesh quad;

        /// <summary>Lance la peinture des textures maintenant (au démarrage de la partie). Elles sont
        /// ainsi déjà prêtes (<see cref="Ready"/>) au premier rituel.</summary>
        internal static void Prewarm()
        {
            // job is never cleared, so Bake runs at most once while this class is loaded, however
            // often this is called.
            if (job == null) job = Task.Run(() => Bake());
        }
        internal static bool Ready
        {
            get
            {
                if (albT) return true;
                if (failed) return false;
                Prewarm();
                // The main thread never waits on the bake; it polls on each call and reads Result
                // only once the task has finished. The textures are made here, not in Bake,
                // because Unity objects must be created on the main thread.
                if (!job.IsCompleted) return false;
                try
                {
                    // If Bake threw, Result throws here and the catch below takes it.
                    var b = job.Result;
                    albT = Tex("CreatureCercleImpie", b.Alb, false);
                    nrmT = Tex("CreatureCercleImpieRelief", b.Nrm, true);
                    glowT = Tex("CreatureCercleImpieLueur", b.Glow, false);
                    return true;
                }
                catch (Exception e)
                {
                    // failed is never cleared and the bake is not restarted, so Ready stays false
                    // for the rest of the session.
                    failed = true;
                    Plugin.Log.LogWarning("Creature : [Rituel] textures du cercle impossibles : " + e);
                    return false;
                }
            }
        }
        internal static bool Failed => failed;

        private static Texture2D Tex(string name, Color32[] px, bool linear)
        {
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true, linear)
                { name = name, hideFlags = HideFlags.DontSave };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 8;
            // Apply(true, true) builds the mipmaps and then drops the CPU copy, so these pixels
            // cannot be read or changed afterwards.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }
        /// <summary>Matériau Standard transparent (mode de rendu Fade) avec relief : le sol reste
        /// visible là où le décalque n'a pas d'encre.</summary>
        internal static Material NewDecal()
        {
            var m = new Material(Shader.Find("Standard"))
            {
                hideFlags = HideFlags.DontSave, mainTexture = albT, color = Color.white,
                name = "CreatureCercleImpie",
            };
            // Setting _Mode alone does not switch the Standard shader to Fade at runtime; the
            // blend factors, ZWrite and keyword below must be set to match. With ZWrite off the
            // decal does not hide what is drawn after it.
            m.SetFloat("_Mode", 2f);            // Fade
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.SetTexture("_BumpMap", nrmT);
            m.SetFloat("_BumpScale", 1.2f);
            m.EnableKeyword("_NORMALMAP");
            m.SetFloat("_Glossiness", 0.42f);
            m.SetFloat("_Metallic", 0f);
            m.renderQueue = 2998;               // juste sous la géométrie transparente
            return m;
        }
        /// <summary>Matériau de lueur : unlit, additif (rien à éclairer ni à cacher).</summary>
        internal static Material NewGlow()
        {
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // null is returned when neither shader exists, so callers must handle a missing glow
            // material.
            if (!sh) return null;
            return new Material(sh)
            {
                hideFlags = HideFlags.DontSave, mainTexture = glowT,
                color = new Color(1f, 0.10f, 0.05f, 0f), renderQueue = 3005,
                name = "CreatureCercleImpieLueur",
            };
        }
        /// <summary>Un carré de -1 à 1 dans le plan XZ, UV 0..1, tangentes pour le relief.</summary>
        internal static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "CreatureCercleCarre", hideFlags = HideFlags.DontSave };
            quad.vertices = new[]
            {
                new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1)
            };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // With w = -1 the bitangent, cross(normal, tangent) * w, points along +Z, the
            // direction in which v grows.
            quad.tangents = new[]
            {
                new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1)
            };
            // Both triangles are clockwise seen from above, which Unity treats as the front face,
            // matching the up normals.
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.RecalculateBounds();
            return quad;
        }
        /// <summary>Le point i d'une étoile à 5 branches de rayon r, premier en haut.</summary>
        internal static Vector2 StarPoint(int i, float r)
        {
            float a = Mathf.PI / 2 + i * Mathf.PI * 2 / 5;
            // For i = 0, a = π/2, which gives (0, -r); each next point turns by 72°.
            return new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * r;
        }

        /// <summary>Bruit de base pour le bruit de valeur + FBM.</summary>
        private static float Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                return (float)((h ^ (h >> 16)) & 0xFFFFFF) / 0xFFFFFF;
            }
        }
        private static float VN(float x, float y)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }
        private static float Fbm(float x, float y, int oct)
        {
            float s = 0, amp = 0.5f, mx = 0;
            for (int i = 0; i < oct; i++)
            {
                s += amp * VN(x, y); mx += amp;
                x = x * 2.03f + 17.1f; y = y * 2.03f + 9.7f; amp *= 0.5f;
            }
            // Dividing by the sum of the amplitudes keeps the result between 0 and 1. oct must be
            // at least 1, or this is 0 / 0.
            return s / mx;
        }

        /// <summary>
        /// e0 may be larger than e1 for a falling edge: Sm(0.95f, 0.6f, r) is 1 for r ≤ 0.6 and 0
        /// for r ≥ 0.95. The two edges must differ.
        /// </summary>
        private static float Sm(float e0, float e1, float x) { float t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }
        private static float Clamp01(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

        private static float SegDist(Vector2 p, Seg s, out float along)
        {
            var d = s.B - s.A;
            // The floor keeps a zero-length segment from dividing by zero; its distance is then
            // the distance to A.
            float l2 = Mathf.Max(1e-8f, d.x * d.x + d.y * d.y);
            float t = Clamp01(((p.x - s.A.x) * d.x + (p.y - s.A.y) * d.y) / l2);
            along = t;
            float ex = p.x - (s.A.x + d.x * t), ey = p.y - (s.A.y + d.y * t);
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>La peinture, une seule fois par partie (<see cref="job"/>) : la couleur, la
        /// hauteur de l'encre (d'où le relief) et la lueur le long des traits.</summary>
        private static Baked Bake()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Every random draw below comes from this one generator in a fixed order, so adding,
            // removing or reordering any draw changes the whole drawing, not only one part of it.
            var rnd = new System.Random(666);         // graine fixe : le même rituel, la même main
            var segs = new List<Seg>();
            var pts = new Vector2[5];
            for (int i = 0; i < 5; i++) pts[i] = StarPoint(i, RingIn);
            // --- L'étoile à cinq branches : cinq traits ---
            for (int i = 0; i < 5; i++) segs.Add(new Seg { A = pts[i], B = pts[(i + 2) % 5], W = 0.0125f, Seed = Lu(0, 100, ref rnd) });
            // --- Deux traits en croix au centre ---
            segs.Add(new Seg { A = new Vector2(0, 0.15f), B = new Vector2(0, -0.15f), W = 0.011f, Seed = Lu(0, 100, ref rnd) });
            segs.Add(new Seg { A = new Vector2(-0.075f, -0.07f), B = new Vector2(0.075f, -0.07f), W = 0.010f, Seed = Lu(0, 100, ref rnd) });
            // --- Les runes : quelques traits dans l'anneau extérieur ---
            const int Runes = 22; const float RingR = 0.75f; const float RuneD = 0.032000005f;
            var runes = new List<Seg>[Runes];
            for (int k = 0; k < Runes; k++)
            {
                runes[k] = new List<Seg>();
                // The + 0.5 centres each rune in its sector of 2π / 22; the pixel loop finds the
                // same sector from a pixel's angle.
                float a = (k + 0.5f) * Mathf.PI * 2 / Runes;
                Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * RingR;
                Vector2 r = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), t = new Vector2(-r.y, r.x);
                int nl = 2 + rnd.Next(3);
                var pool = new List<Vector2>();
                for (int i = 0; i < 6; i++) pool.Add(new Vector2(Lu(-1, 1, ref rnd) * 0.75f, Lu(-1, 1, ref rnd)));
                for (int l = 0; l < nl; l++)
                {
                    var A = pool[rnd.Next(pool.Count)]; var B = pool[rnd.Next(pool.Count)];
                    var dd = A - B;
                    // Ends that are too close, including the same point drawn twice, would give a
                    // dot rather than a stroke, so B is mirrored through the rune centre.
                    if (dd.sqrMagnitude < 0.3f) B = new Vector2(-A.x, -A.y);
                    runes[k].Add(new Seg { A = o + (t * A.x + r * A.y) * RuneD, B = o + (t * B.x + r * B.y) * RuneD,
                        W = 0.0045f, Seed = Lu(0, 100, ref rnd) });
                }
                if ((rnd.Next(3) == 0)) // un trait de plus, vers le centre de la rune
                { var q = pool[0]; runes[k].Add(new Seg { A = o + (t * q.x + r * q.y) * RuneD, B = o + (t * q.x + r * q.y) * RuneD * 0.6f, W = 0.005f, Seed = Lu(0, 100, ref rnd) }); }
            }
            // --- Les gouttes : chaque trait laisse, en plus du trait, des taches ---
            var dots = new List<Dot>();
            foreach (var s in segs)
            {
                Dots(s, 26, 0.030f, 0.0025f, 0.0090f);
                Dots(s, 40, 0.090f, 0.0008f, 0.0035f);
            }
            for (int k = 0; k < 220; k++)                         // éclaboussures le long des anneaux
            {
                float ang = Lu(0, Mathf.PI * 2, ref rnd);
                // The product of two draws biases the offset toward 0, so most splashes sit on a
                // ring.
                float rr = (rnd.Next(2) == 0 ? RingOut : RingIn) + Lu(-0.05f, 0.05f, ref rnd) * Lu(0, 1, ref rnd);
                dots.Add(new Dot { P = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rr, R = Lu(0.0008f, 0.006f, ref rnd) });
            }
            for (int i = 0; i < 5; i++)
                for (int k = 0; k < 5; k++)
                    dots.Add(new Dot { P = pts[i] * Lu(0.96f, 1.03f, ref rnd) + new Vector2(Lu(-0.02f, 0.02f, ref rnd), Lu(-0.02f, 0.02f, ref rnd)), R = Lu(0.006f, 0.016f, ref rnd) });
            for (int k = 0; k < 7; k++)
                dots.Add(new Dot { P = new Vector2(Lu(-0.03f, 0.03f, ref rnd), Lu(-0.03f, 0.03f, ref rnd)), R = Lu(0.008f, 0.020f, ref rnd) });
            // --- Grille pour ne pas tester toutes les gouttes à chaque pixel ---
            const int G = 48; var bucketOf = new List<int>[G * G];
            for (int i = 0; i < dots.Count; i++)
            {
                var d = dots[i];
                // A drop is listed in every cell its square from P - R to P + R touches, so a
                // pixel only needs the list of its own cell. Each cell is 2 / 48 ≈ 0.042 wide.
                int x0 = Mathf.Clamp((int)(((d.P.x - d.R) + 1) * 0.5f * G), 0, G - 1), x1 = Mathf.Clamp((int)(((d.P.x + d.R) + 1) * 0.5f * G), 0, G - 1);
                int y0 = Mathf.Clamp((int)(((d.P.y - d.R) + 1) * 0.5f * G), 0, G - 1), y1 = Mathf.Clamp((int)(((d.P.y + d.R) + 1) * 0.5f * G), 0, G - 1);
                for (int yy = y0; yy <= y1; yy++) for (int xx = x0; xx <= x1; xx++)
                    (bucketOf[yy * G + xx] ?? (bucketOf[yy * G + xx] = new List<int>())).Add(i);
            }
            // --- Pixels ---
            var alb = new Color32[N * N]; var glo = new Color32[N * N];
            var height = new float[N * N];                  // hauteur de l'encre sur le sol
            // About 1.2 pixels in p units (2 / 1024 * 1.2 ≈ 0.0023); the ink edge is smoothed over
            // that width.
            float aa = 2f / N * 1.2f;
            for (int py = 0; py < N; py++)
            {
                for (int px = 0; px < N; px++)
                {
                    // p runs from -1 to 1 across the texture and matches the quad's x and z:
                    // SetPixels32 fills rows from v = 0, and the quad puts v = 0 at z = -1. At px
                    // = 0, p.x = 0.5 / 1024 * 2 - 1 ≈ -0.999.
                    var p = new Vector2((px + 0.5f) / N * 2 - 1, (py + 0.5f) / N * 2 - 1);
                    float r = (float)Math.Sqrt(p.x * p.x + p.y * p.y);
                    float ang = (float)Math.Atan2(p.y, p.x);
                    // --- Le sol noirci : un disque au bord irrégulier, grainé, taché, avec du sel ---
                    float bz = (Fbm(p.x * 3 + 4, p.y * 3 + 9, 4) - 0.5f) * 0.28f;
                    float ki = 1f - Sm(0.55f + bz, 1.0f + bz * 0.6f, r);
                    float gr = Fbm(p.x * 11f, p.y * 11f, 4);
                    ki *= 0.55f + 0.45f * gr;
                    float st = Mathf.Abs(Fbm(p.x * 4.5f + 31, p.y * 4.5f + 2, 4) - 0.5f);
                    float stain = (1 - Sm(0f, 0.012f, st)) * Sm(0.95f, 0.6f, r);
                    // Halving px and py makes each grain of salt 2 × 2 pixels; about 1.5 % of them
                    // show, and only on darkened ground.
                    float salt = (Hash(px / 2 + 999, py / 2) > 0.985f && ki > 0.2f) ? 1f : 0f;
                    var paper = new Color(0.04f, 0.033f, 0.028f) * (RingIn + 0.6f * gr);
                    paper = Color.Lerp(paper, new Color(0.012f, 0.008f, 0.006f), stain * RingOut);
                    paper = Color.Lerp(paper, new Color(0.42f, 0.41f, 0.39f), salt * RingIn);
                    float cover = Clamp01(ki * 0.86f + stain * 0.15f * ki + salt * 0.2f);
                    float h = -stain * 0.35f * ki + gr * 0.12f * ki;
                    // --- Les traits : une main qui tremble un peu, la même pour tous ---
                    float wob = (Fbm(p.x * 26f + 3, p.y * 26f + 7, 3) - 0.5f) * 0.012f;
                    // Distances below are signed and negative inside a stroke; 9 is larger than
                    // any distance in the square, so it means no stroke yet.
                    float line = 9f;
                    // les trois anneaux, d'épaisseur variable
                    float w0 = 0.75f + 0.5f * Fbm(Mathf.Cos(ang) * 6f + 2, Mathf.Sin(ang) * 6f + 1.3f, 3);
                    float w1 = 0.75f + 0.5f * Fbm(Mathf.Cos(ang) * 7f + 9, Mathf.Sin(ang) * 7f + 4.1f, 3);
                    // |r - R| minus a half-width: with w0 between 0.75 and 1.25, the outer ring
                    // reaches 0.011 to 0.019 on each side.
                    float ro = Mathf.Abs(r - RingOut + wob) - 0.015f * w0;
                    float ri = Mathf.Abs(r - RingIn + wob * RingOut) - 0.011f * w1;
                    float rc = Mathf.Abs(r - 0.2674f + wob * 0.6f) - 0.0075f;
                    line = Mathf.Min(line, Mathf.Min(ro, Mathf.Min(ri, rc)));
                    // l'étoile et la croix, plus épaisses aux bouts
                    foreach (var s in segs)
                    {
                        float d = SegDist(p, s, out float along) - s.W * (RingIn + 0.55f * Fbm(along * 9f + s.Seed, s.Seed, 3)) * (along < 0.04f || along > 0.96f ? 1.25f : 1f);
                        d += wob;
                        if (d < line) line = d;
                    }
                    // les runes voisines dans l'anneau extérieur
                    if (r > 0.68f && r < 0.82f)
                    {
                        int rk = (int)((ang < 0 ? ang + Mathf.PI * 2 : ang) / (Mathf.PI * 2) * Runes);
                        // A rune's strokes can cross its sector edge, so both neighbouring sectors
                        // are tested too; the modulo wraps -1 to 21 and 22 to 0.
                        for (int j = rk - 1; j <= rk + 1; j++)
                        {
                            int a = ((j % Runes) + Runes) % Runes;
                            foreach (var s in runes[a])
                            {
                                float d = SegDist(p, s, out _) - s.W + wob * 0.4f;
                                if (d < line) line = d;
                            }
                        }
                    }
                    // Only strokes, not drops, feed the glow.
                    float dLine = line;
                    // --- Les gouttes : chaque goutte a un contour qui gribouille ---
                    float dot = 9f;
                    // These 48 and 47 must stay equal to G and G - 1, or pixels look in the wrong
                    // cell.
                    var bk = bucketOf[Mathf.Clamp((int)(((p.y + 1f) * 0.5f) * 48), 0, 47) * 48 + Mathf.Clamp((int)(((p.x + 1f) * 0.5f) * 48), 0, 47)];
                    if (bk != null)
                        foreach (int i in bk)
                        {
                            var D = dots[i]; var dd = p - D.P;
                            float dUn = dd.magnitude - D.R * (0.85f + 0.3f * VN(p.x * 400f, p.y * 400f));
                            if (dUn < dot) dot = dUn;
                        }
                    // --- L'encre : rouge sombre, plus épaisse au cœur du trait ---
                    float ic = Mathf.Min(line, dot);
                    float ink = 1f - Sm(-aa, aa, ic);
                    // gut grows from 0 at the ink edge to 1 at 0.009 inside it; deeper ink turns
                    // redder and stands higher.
                    float gut = Clamp01(-ic / 0.009f);
                    float roc = Fbm(p.x * 40f + 1, p.y * 40f + 5, 3);
                    var coul = new Color(0.26f, 0.008f, 0.008f) * (RingOut + 0.35f * roc);
                    var col = Color.Lerp(new Color(0.13f, 0.025f, 0.012f) * (0.85f + 0.3f * roc), coul, Sm(0.05f, 0.6f, gut));
                    var c = Color.Lerp(paper, col, ink);
                    float alpha = Mathf.Max(cover, ink * 0.97f);
                    h += ink * (0.25f + 0.6f * gut) + ink * roc * 0.08f;
                    alb[py * N + px] = new Color32((byte)(Clamp01(c.r) * 255), (byte)(Clamp01(c.g) * 255), (byte)(Clamp01(c.b) * 255), (byte)(Clamp01(alpha) * 255));
                    height[py * N + px] = h;
                    // --- La lueur : sur les traits et les anneaux, qui s'estompe à côté ---
                    float fresh = dLine <= 0 ? 1 : (float)Math.Exp(-(dLine * dLine) / 0.000121f);
                    fresh = Clamp01(fresh) * (0.75f + 0.25f * roc);
                    glo[py * N + px] = new Color32(255, (byte)(150f + 105f * fresh), (byte)(140f + 115f * fresh), (byte)(fresh * 255));
                }
            }
            // --- Le relief : les normales se tirent des pentes de la hauteur de l'encre ---
            var nrm = new Color32[N * N];
            for (int py = 0; py < N; py++)
                for (int px = 0; px < N; px++)
                {
                    // At the border the missing neighbour is the pixel itself, so the slope there
                    // spans a single step.
                    int xm = px > 0 ? px - 1 : px, xp = px < N - 1 ? px + 1 : px, ym = py > 0 ? py - 1 : py, yp = py < N - 1 ? py + 1 : py;
                    float dx = (height[py * N + xp] - height[py * N + xm]) * 5.5f, dy = (height[yp * N + px] - height[ym * N + px]) * 5.5f;
                    float ilen = (float)Math.Sqrt(dx * dx + dy * dy + 1);
                    // A flat spot gives (127, 127, 255). This texture is built linear, so these
                    // values are not gamma converted.
                    nrm[py * N + px] = new Color32((byte)((0.5f - 0.5f * dx / ilen) * 255), (byte)((0.5f - 0.5f * dy / ilen) * 255), (byte)((0.5f + 0.5f / ilen) * 255), 255);
                }
            Plugin.Log.LogInfo($"Creature : [Rituel] cercle impie peint en {sw.ElapsedMilliseconds} ms (tache de fond, {dots.Count} gouttes)");
            return new Baked { Alb = alb, Nrm = nrm, Glow = glo };

            // Des gouttes le long d'un trait : surtout tout contre lui, plus petites à l'écart.
            void Dots(Seg s, int n, float spread, float r0, float r1)
            {
                for (int k = 0; k < n; k++)
                {
                    float t = Lu(0, 1, ref rnd);
                    var p = Vector2.Lerp(s.A, s.B, t);
                    var d = s.B - s.A; var u = d.normalized; var per = new Vector2(-u.y, u.x);
                    // Cubing keeps most drops close to the stroke. A drop at the full spread
                    // shrinks to about 0.42 of its drawn size: with spread 0.03, 1 - 0.6 * 0.03 /
                    // 0.031 ≈ 0.42.
                    float sd = Lu(-1f, 1f, ref rnd); sd = sd * sd * sd * spread;   // plutôt le long du trait que partout
                    dots.Add(new Dot { P = p + per * sd + u * Lu(-0.010f, 0.010f, ref rnd), R = Lu(r0, r1, ref rnd) * (1f - Mathf.Abs(sd) / (spread + 0.001f) * 0.6f) });
                }
            }
        }
        private static float Lu(float a, float b, ref System.Random r) { return a + (float)r.NextDouble() * (b - a); }
        private sealed class Baked { public Color32[] Alb, Nrm, Glow; }
        private struct Dot { public Vector2 P; public float R; }
        private struct Seg { public Vector2 A, B; public float W, Seed; }
    }
}
