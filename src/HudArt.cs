using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Images procedurales du HUD, sans fichier : chaque fonction rend une composition RGBA 0-1
    /// (4 flottants par pixel, rangees depuis le bas, ordre de SetPixels32), identique a chaque
    /// appel. Panneaux 9-slice des deux camps, chair tuilable, toile de veines, balayage, etoile.
    /// </summary>
    internal static class HudArt
    {
        /// <summary>Panneau explorateur 64x64 : verre sombre de visiere, coins arrondis, fin
        /// liseré cyan et equerres plus vives aux coins (bord 9-slice de 18 px).</summary>
        internal static float[] ExplorerPanel()
        {
            const int n = 64;
            var a = new float[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float px = x + 0.5f - n / 2f, py = y + 0.5f - n / 2f;
                    float d = RoundBox(px, py, n / 2f - 0.5f, n / 2f - 0.5f, 14f);
                    float cover = Mathf.Clamp01(0.5f - d);
                    if (cover <= 0f) continue;
                    // Verre : un peu plus clair en haut (y compte depuis le haut ici).
                    float t = y / (float)(n - 1);
                    float r = Mathf.Lerp(0.06f, 0.025f, t), g = Mathf.Lerp(0.085f, 0.035f, t), b = Mathf.Lerp(0.11f, 0.05f, t);
                    float al = 0.82f;
                    // Double liseré : net au bord, tres discret 5 px plus loin.
                    Over(ref r, ref g, ref b, ref al, 0.55f, 0.92f, 1f, 0.5f * Mathf.Clamp01(1.3f - Mathf.Abs(d + 1.2f)));
                    Over(ref r, ref g, ref b, ref al, 0.55f, 0.92f, 1f, 0.12f * Mathf.Clamp01(0.7f - Mathf.Abs(d + 5f)));
                    // Equerres : le liseré renforce dans les coins seulement (hors zone etiree).
                    bool corner = Mathf.Min(x, n - 1 - x) < 15 && Mathf.Min(y, n - 1 - y) < 15;
                    if (corner)
                        Over(ref r, ref g, ref b, ref al, 0.7f, 0.97f, 1f, 0.9f * Mathf.Clamp01(1.1f - Mathf.Abs(d + 3f)));
                    Set(a, n, n, x, y, r, g, b, al * cover);
                }
            return a;
        }

        /// <summary>Panneau creature 96x96 : chair sombre marbree, rebord de chair bossele et
        /// veine, reflet humide a l'interieur du rebord (bord 9-slice de 30 px).</summary>
        internal static float[] CreaturePanel()
        {
            const int n = 96;
            var a = new float[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float px = x + 0.5f - n / 2f, py = y + 0.5f - n / 2f;
                    // Bord bossele : la distance est perturbee par un bruit lent.
                    float d = RoundBox(px, py, n / 2f - 2f, n / 2f - 2f, 22f) + (Noise(x * 0.16f, y * 0.16f, 0, 3) - 0.5f) * 3f;
                    float cover = Mathf.Clamp01(0.5f - d);
                    if (cover <= 0f) continue;
                    float m = Fbm(x / 10f, y / 10f, 0, 7, 3);
                    float r = Mathf.Lerp(0.07f, 0.16f, m), g = Mathf.Lerp(0.01f, 0.035f, m), b = Mathf.Lerp(0.015f, 0.04f, m);
                    float al = 0.9f;
                    // Rebord de chair, plus clair vers l'interieur (reflet).
                    float rim = Mathf.Clamp01(1f - Mathf.Abs(d + 3f) / 3f);
                    Over(ref r, ref g, ref b, ref al, 0.42f, 0.07f, 0.08f, rim * 0.95f);
                    Over(ref r, ref g, ref b, ref al, 0.72f, 0.2f, 0.17f, 0.6f * Mathf.Clamp01(1f - Mathf.Abs(d + 5.5f) / 1.2f));
                    // Veines sombres qui partent du rebord vers l'interieur.
                    float v = 1f - Mathf.Abs(Noise(x / 7f, y / 7f, 0, 11) * 2f - 1f);
                    float vein = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 0.97f, v)) * Mathf.Clamp01((d + 15f) / 8f);
                    Over(ref r, ref g, ref b, ref al, 0.28f, 0f, 0.02f, 0.7f * vein);
                    Set(a, n, n, x, y, r, g, b, al * cover);
                }
            return a;
        }

        /// <summary>Chair organique 128x128 tuilable (bruit periodique) : marbrure rose-rouge et
        /// veines sombres, opaque.</summary>
        internal static float[] Flesh()
        {
            const int n = 128;
            var a = new float[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Chaque octave a une periode entiere sur 128 px : la tuile se raccorde.
                    float m = 0.5f * Noise(x / 16f, y / 16f, 8, 21) + 0.3f * Noise(x / 8f, y / 8f, 16, 22) + 0.2f * Noise(x / 4f, y / 4f, 32, 23);
                    float w = 0.6f * Noise(x / 32f, y / 32f, 4, 24) + 0.4f * Noise(x / 16f, y / 16f, 8, 25);
                    float vein = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.87f, 0.975f, 1f - Mathf.Abs(w * 2f - 1f)));
                    float r = Mathf.Lerp(0.38f, 0.78f, m), g = Mathf.Lerp(0.07f, 0.36f, m), b = Mathf.Lerp(0.08f, 0.34f, m);
                    r = Mathf.Lerp(r, 0.3f, vein * 0.8f); g = Mathf.Lerp(g, 0.02f, vein * 0.8f); b = Mathf.Lerp(b, 0.06f, vein * 0.8f);
                    Set(a, n, n, x, y, r, g, b, 1f);
                }
            return a;
        }

        /// <summary>Toile de veines 512x512 plein ecran : veines rouges qui partent des bords,
        /// bords assombris, centre transparent.</summary>
        internal static float[] Veins()
        {
            const int n = 512;
            var a = new float[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // e : 0 au bord, 1 au centre ; edge : poids des bords (1 au bord).
                    float e = Mathf.Min(Mathf.Min(x, n - 1 - x), Mathf.Min(y, n - 1 - y)) / (n / 2f);
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.6f, e));
                    if (edge <= 0.001f) continue;
                    // Crete du bruit = veine ; plus epaisse pres du bord.
                    float r1 = 1f - Mathf.Abs(Fbm(x / 60f, y / 60f, 0, 31, 3) * 2f - 1f);
                    float v1 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.935f - 0.06f * edge, 0.985f, r1));
                    float r2 = 1f - Mathf.Abs(Fbm(x / 22f, y / 22f, 0, 37, 2) * 2f - 1f);
                    float v2 = 0.7f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.95f, 0.99f, r2)) * edge;
                    float dark = 0.35f * Mathf.Pow(1f - Mathf.Clamp01(e / 0.25f), 2f);
                    float r = 0.12f, g = 0f, b = 0.01f, al = dark;
                    Over(ref r, ref g, ref b, ref al, 0.55f, 0.03f, 0.06f, Mathf.Max(v1, v2) * edge);
                    Set(a, n, n, x, y, r, g, b, al);
                }
            return a;
        }

        /// <summary>Balayage 1x3 : une ligne claire toutes les 3 px, le reste transparent.</summary>
        internal static float[] Scanlines()
        {
            var a = new float[1 * 3 * 4];
            Set(a, 1, 3, 0, 0, 1f, 1f, 1f, 0.06f);
            return a;
        }

        /// <summary>Etoile 64x64 blanche : coeur doux, halo, quatre branches et quatre petites
        /// diagonales ; alpha nul au bord.</summary>
        internal static float[] Star()
        {
            const int n = 64;
            var a = new float[n * n * 4];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float core = Mathf.Exp(-(d / 3.5f) * (d / 3.5f));
                    float halo = 0.35f * Mathf.Exp(-d / 9f);
                    // Branches : fines le long des axes, effilees jusqu'au bord.
                    float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                    float len = 1f - Mathf.Clamp01(d / (c - 1f));
                    float rays = (Mathf.Exp(-ay / 1.1f) + Mathf.Exp(-ax / 1.1f)) * len * len;
                    // Diagonales : plus courtes et plus faibles.
                    float u = Mathf.Abs(dx - dy) * 0.7071f, v = Mathf.Abs(dx + dy) * 0.7071f;
                    float shortLen = 1f - Mathf.Clamp01(d / (c * 0.45f));
                    float diag = 0.4f * (Mathf.Exp(-u / 0.9f) + Mathf.Exp(-v / 0.9f)) * shortLen * shortLen;
                    float al = Mathf.Clamp01(core + halo * len + rays + diag);
                    Set(a, n, n, x, y, 1f, 1f, 1f, al);
                }
            return a;
        }

        // ------------------------------------------------------------------ outils

        /// <summary>Ecrit un pixel ; y compte depuis le haut, la rangee est retournee.</summary>
        private static void Set(float[] a, int w, int h, int x, int yTop, float r, float g, float b, float al)
        {
            int i = ((h - 1 - yTop) * w + x) * 4;
            a[i] = r; a[i + 1] = g; a[i + 2] = b; a[i + 3] = Mathf.Clamp01(al);
        }

        /// <summary>Couleur (cr, cg, cb) d'opacite ca posee par-dessus (r, g, b, a).</summary>
        private static void Over(ref float r, ref float g, ref float b, ref float a, float cr, float cg, float cb, float ca)
        {
            if (ca <= 0f) return;
            ca = Mathf.Clamp01(ca);
            float oa = ca + a * (1f - ca);
            float k = a * (1f - ca);
            r = (cr * ca + r * k) / oa;
            g = (cg * ca + g * k) / oa;
            b = (cb * ca + b * k) / oa;
            a = oa;
        }

        /// <summary>Distance signee a un rectangle arrondi centre (negative dedans).</summary>
        private static float RoundBox(float px, float py, float hw, float hh, float rad)
        {
            float qx = Mathf.Abs(px) - (hw - rad), qy = Mathf.Abs(py) - (hh - rad);
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            return outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - rad;
        }

        /// <summary>Valeur pseudo-aleatoire 0..1 d'un noeud de grille (graine comprise).</summary>
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        /// <summary>Bruit de valeur lisse 0..1 ; period &gt; 0 le rend periodique (en cases).</summary>
        private static float Noise(float x, float y, int period, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            int x1 = x0 + 1, y1 = y0 + 1;
            if (period > 0)
            {
                x0 = Mod(x0, period); x1 = Mod(x1, period);
                y0 = Mod(y0, period); y1 = Mod(y1, period);
            }
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy);
            float a = Mathf.Lerp(Hash(x0, y0, seed), Hash(x1, y0, seed), u);
            float b = Mathf.Lerp(Hash(x0, y1, seed), Hash(x1, y1, seed), u);
            return Mathf.Lerp(a, b, v);
        }

        /// <summary>Somme d'octaves (poids 1/2, 1/4...) ramenee a 0..1.</summary>
        private static float Fbm(float x, float y, int period, int seed, int octaves)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(x, y, period, seed + o * 101) * amp;
                norm += amp;
                x *= 2f; y *= 2f; amp *= 0.5f;
                if (period > 0) period *= 2;
            }
            return sum / norm;
        }

        private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }
    }
}
