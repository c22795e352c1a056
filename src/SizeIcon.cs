using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NorteRix
{
    // Repère de taille : silhouette en pied au trait, à laquelle se substitue peu à
    // peu une souris pleine, plus petite, à mesure que la taille du joueur descend.
    // Les dessins sont fabriqués en mémoire, sans ressource embarquée.
    internal static class SizeIcon
    {
        /// <summary>
        /// Keys are the labels, so each element is logged once per session.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        private static readonly Color Ink = new Color(0.92f, 0.93f, 0.96f);
        private static readonly Color Calm = new Color(0.45f, 0.82f, 0.62f);

        private static float s;

        private static int texKey = -1;
        private static Texture2D texSolid;
        private static Texture2D texDashed;
        private static Texture2D texSmall;
        private static Texture2D glowBig;
        private static Texture2D glowSmall;

        private static List<Vector2> outline;
        // Rectangle occupé par l'icône à la dernière image, en coordonnées d'interface.
        internal static Rect LastBox;

        // Souris : silhouette complétée d'oreilles et d'une queue. Coordonnées en
        // fraction de la hauteur du dessin.
        private const float MouseTop = 0.10f;
        private const float MouseHalfW = 0.43f;

        internal static void Draw(CreatureManager m)
        {
            // Reset on every call, so any early return leaves an empty box.
            LastBox = new Rect();

            if (!Small.Enabled || !m.Active || m.IsLocalCreature) return;

            PlayerAvatar a = PlayerAvatar.instance;
            if (!a || a.isDisabled) return;

            // Scale relative to 1080 rows: 1440p gives 1.333 and 720p gives 0.667.
            s = Screen.height / 1080f;

            // Hauteur de la figure : 82 px à 1080p, 32 px au minimum.
            int figH = Mathf.Max(32, Mathf.RoundToInt(82f * s));
            EnsureTextures(figH);

            float w = texSolid.width;
            float h = texSolid.height;

            // Références d'interface : bord droit de l'affichage d'énergie, et centre
            // de son chiffre.
            EnergyUI ui = EnergyUI.instance;
            Rect energy = UiRect(ui ? ui.Text : null, ui ? ui.textEnergyMax : null, "energie");
            // Width over 1 marks a usable rect; the empty Rect has width 0.
            bool midArcade = Hud.ArcadeOn && Hud.VitalsRect.width > 1f;

            float fx, fy;
            Color halo = Ink;
            if (midArcade)
            {
                // Colonne des caractéristiques du mode arcade : c'est elle qui affiche
                // l'énergie.
                fx = Hud.VitalsRect.xMax + 6f * s;
                fy = Hud.VitalsRect.center.y - h / 2f;
            }
            else if (energy.width > 1f)
            {
                fx = energy.xMax + 4f * s;

                // Alignement vertical sur le centre du chiffre d'énergie.
                Rect num = UiRect(ui.Text, null, "chiffre energie");
                // ui is non-null here: with two null texts UiRect returns an empty rect, so
                // energy.width > 1 needs ui.
                fy = (num.height > 1f ? num.center.y : energy.center.y) - h / 2f;
            }
            else
            {
                // Repli : en haut à gauche (40, 70).
                fx = 40f * s;
                fy = 70f * s;
            }

            // Offsets are in 1080p pixels, scaled with s. 0 applies when an entry is not bound.
            fx += (Cfg.RepereDecalageX != null ? Cfg.RepereDecalageX.Value : 0f) * s;
            fy += (Cfg.RepereDecalageY != null ? Cfg.RepereDecalageY.Value : 0f) * s;
            // Keeps the icon at least 2 px from the left and top edges and fully on screen.
            fx = Mathf.Clamp(fx, 2f, Screen.width - w);
            fy = Mathf.Clamp(fy, 2f, Screen.height - h);

            if (midArcade)
            {
                halo = new Color(0.37f, 0.89f, 1f, 1f);
            }
            else if (ui && ui.Text)
            {
                // On reprend la teinte et l'alpha du texte d'énergie, qui passe à zéro
                // quand l'énergie s'efface ; un texte inactif compte comme invisible.
                Color tc = ui.Text.color;
                halo = new Color(tc.r, tc.g, tc.b,
                    ui.Text.gameObject.activeInHierarchy ? tc.a : 0f);
                // Hidden energy text means no icon, and LastBox stays empty.
                if (halo.a < 0.02f) return;
            }

            // L'icône passe d'un contour (trait) à une souris pleine plus petite,
            // à mesure que la taille s'approche de PetitTaille.
            float thr = Mathf.Clamp((float)Cfg.PetitTaille, 0.03f, 0.95f);
            // 0 at full size, 1 once LocalScale reaches thr. Example: thr 0.5 and scale 0.75 give
            // 0.25 / 0.5 = 0.5.
            float morph = Mathf.Clamp01((1f - Small.LocalScale)
                / Mathf.Max(0.01f, 1f - thr));

            // Round : les positions sont calculées en flottant, et sans ça deux halos
            // normalement alignés au pixel se retrouvent à cheval entre deux lignes.
            Rect r = new Rect(Mathf.Round(fx), Mathf.Round(fy), w, h);
            LastBox = r;

            // Halo de la silhouette entière, de plus en plus discret à mesure que la
            // taille diminue.
            Tint(r, glowBig, new Color(halo.r, halo.g, halo.b, halo.a * Mathf.Lerp(0.32f, 0.03f, morph)));

            if (morph < 1f)
                Blit(r, texSolid, new Color(halo.r, halo.g, halo.b, halo.a * (1f - morph)));
            if (morph > 0f)
                Blit(r, texDashed, new Color(halo.r, halo.g, halo.b, halo.a * 0.16f * morph));

            // Version réduite : apparaît à mesure que la taille baisse.
            if (morph > 0.02f)
            {
                // The height runs from h at morph 0 down to texSmall's own height at 1. At 1080p:
                // h = 98, the small texture is 55, and morph 0.5 gives 76.5.
                float sh = texSmall.height * Mathf.Lerp(h / (float)texSmall.height, 1f, morph);
                float sw = sh * texSmall.width / texSmall.height;

                // Posée au bas du cadre, centrée sur la silhouette, arrondie au pixel.
                float sx = Mathf.Round(r.center.x - sw / 2f);
                float sy = Mathf.Round(r.yMax - sh);
                Rect sr = new Rect(sx, sy, sw, sh);

                Tint(sr, glowSmall, new Color(halo.r, halo.g, halo.b, halo.a * 0.45f * morph));
                Blit(sr, texSmall, new Color(halo.r, halo.g, halo.b, halo.a * morph));
            }

            // Restores the IMGUI tint so later GUI drawing is not coloured.
            GUI.color = Color.white;
        }

        private static void Tint(Rect r, Texture2D t, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, t);
        }

        private static void Blit(Rect r, Texture2D t, Color c)
        {
            float shift = Mathf.Max(1f, Mathf.Round(1.2f * s));
            // The drop shadow is at 30% of the colour's alpha, offset by at least one pixel.
            GUI.color = new Color(0f, 0f, 0f, c.a * 0.3f);
            GUI.DrawTexture(new Rect(r.x + shift, r.y + shift, r.width, r.height), t);

            GUI.color = c;
            GUI.DrawTexture(r, t);
        }

        // Silhouette en pied, symétrique. Coordonnées en fraction de la hauteur du
        // dessin, tête en y = 0, pieds en bas.
        private static List<Vector2> Outline()
        {
            List<Vector2> o = new List<Vector2>();

            // Tête : quart de cercle de rayon 0.12, du sommet jusqu'au côté droit.
            for (int i = 0; i <= 10; i++)
            {
                // From 270 to 360 degrees, cos goes 0 to 1 and sin goes -1 to 0, giving a path
                // from (0, 0) to (0.12, 0.12).
                float ang = Mathf.Lerp(270f, 360f, i / 10f) * Mathf.Deg2Rad;
                o.Add(new Vector2(Mathf.Cos(ang) * 0.12f, 0.12f + Mathf.Sin(ang) * 0.12f));
            }

            // Demi-contour droit, de la tête jusqu'à l'axe entre les jambes.
            foreach (Vector2 p in new[]
            {
                new Vector2(0.120f, 0.265f),
                new Vector2(0.100f, 0.265f),  // cou
                new Vector2(0.100f, 0.335f),
                new Vector2(0.150f, 0.335f),  // épaule
                new Vector2(0.215f, 0.343f),
                new Vector2(0.240f, 0.375f),
                new Vector2(0.228f, 0.64f),   // bras
                new Vector2(0.218f, 0.662f),  // main
                new Vector2(0.208f, 0.64f),
                new Vector2(0.198f, 0.405f),  // aisselle
                new Vector2(0.150f, 0.400f),
                new Vector2(0.150f, 0.555f),  // flanc
                new Vector2(0.163f, 0.565f),  // hanche
                new Vector2(0.163f, 0.72f),
                new Vector2(0.090f, 0.72f),
                new Vector2(0.076f, 0.915f),  // jambe
                new Vector2(0.092f, 0.92f),   // pied
                new Vector2(0.092f, 0.99f),
                new Vector2(0.018f, 0.99f),
                new Vector2(0.018f, 0.92f),
                new Vector2(0.034f, 0.915f),
                new Vector2(0.028f, 0.735f),  // intérieur de la jambe
                new Vector2(0.000f, 0.735f),  // entrejambe, centré en x = 0
            })
                o.Add(p);

            // Silhouette complète : on double le contour vers les x < 0.
            List<Vector2> full = new List<Vector2>(o);
            // The two ends, o[0] at the head top and the last point at the crotch, both have x =
            // 0, so mirroring runs from Count - 2 down to 1 and leaves no duplicate points on the
            // axis.
            for (int i = o.Count - 2; i >= 1; i--)
                full.Add(new Vector2(-o[i].x, o[i].y));
            return full;
        }

        // Rasterisation : segmentation antialiasée des bords, longueur cumulée le
        // long du contour pour les tirets.
        private enum Mode { Line, Fill, Glow }

        private static void EnsureTextures(int figH)
        {
            // The cache key is figH alone; textures Unity has destroyed also force a rebuild.
            if (texKey == figH && texSolid && texDashed && texSmall && glowBig && glowSmall) return;
            texKey = figH;

            if (outline == null) outline = Outline();

            // Unity textures are not freed by garbage collection, so the old set is destroyed
            // before it is replaced.
            foreach (Texture2D t in new[] { texSolid, texDashed, texSmall, glowBig, glowSmall })
                if (t) Object.Destroy(t);

            // The stroke is 2.3 px at 1080p, never below 1.5.
            float T = Mathf.Max(1.5f, 2.3f * s);
            float glowR = Mathf.Max(3f, 6f * s);
            // Leaves room for the glow beyond the outline: glowR 6 at 1080p gives pad 8.
            int pad = Mathf.CeilToInt(glowR) + 2;

            texSolid = Render(figH, T, 0f, 0f, Mode.Line, pad);
            texDashed = Render(figH, T,
                Mathf.Max(3f, 5f * s), Mathf.Max(2.5f, 3.5f * s), Mode.Line, pad);
            glowBig = Render(figH, glowR, 0f, 0f, Mode.Glow, pad);

            // Souris : un peu moins de la moitié de la hauteur, halo réduit.
            int smallH = Mathf.Max(16, Mathf.RoundToInt(figH * 0.48f));
            // The small glow radius is 60% of the large one: 3.6 at 1080p gives pad 6.
            int smallPad = Mathf.CeilToInt(glowR * 0.6f) + 2;
            texSmall = RenderMouse(smallH, 0f, smallPad);
            glowSmall = RenderMouse(smallH, glowR * 0.6f, smallPad);
        }

        private static Texture2D Render(int figH, float th, float dash, float gap, Mode mode, int pad)
        {
            float H = figH;
            // The silhouette spans x up to ±0.24H at the arms, so 0.5H plus padding holds it.
            int w = Mathf.CeilToInt(0.5f * H) + pad * 2;
            int hTex = figH + pad * 2;
            float cx = w / 2f;
            float bottom = pad;             // marge au-dessus de la tête

            int n = outline.Count;
            Vector2[] pts = new Vector2[n + 1];
            float[] acc = new float[n + 1];
            // pts and acc hold n + 1 entries, the last repeating the first through i % n, so the
            // closing segment is included and acc[n] is the whole perimeter.
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = outline[i % n];
                pts[i] = new Vector2(cx + p.x * H, bottom + p.y * H);
                if (i > 0) acc[i] = acc[i - 1] + Vector2.Distance(pts[i - 1], pts[i]);
            }

            float cycle = dash + gap;
            Texture2D t = new Texture2D(w, hTex, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear  // lissage léger
            };
            Color32[] px = new Color32[w * hTex];
            float half = th / 2f;

            for (int py = 0; py < hTex; py++)
            {
                for (int px_ = 0; px_ < w; px_++)
                {
                    Vector2 q = new Vector2(px_ + 0.5f, py + 0.5f);

                    float bestD = float.MaxValue;
                    float bestS = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 p0 = pts[i];
                        Vector2 seg = pts[i + 1] - p0;
                        float len2 = seg.sqrMagnitude;
                        // A zero-length segment takes u = 0, avoiding a division by zero.
                        float u = len2 > 0f ? Mathf.Clamp01(Vector2.Dot(q - p0, seg) / len2) : 0f;
                        float d2 = (p0 + seg * u - q).sqrMagnitude;
                        if (d2 < bestD)
                        {
                            bestD = d2;
                            // Arc length from the start of the contour to the nearest point, which
                            // sets the dash phase.
                            bestS = acc[i] + Mathf.Sqrt(len2) * u;
                        }
                    }

                    float d = Mathf.Sqrt(bestD);
                    float a;
                    if (mode == Mode.Glow)
                    {
                        // Aura large et molle : intensité décroît avec la distance au bord
                        // (intérieur compris, pour adoucir le trait du dessus).
                        float u = Mathf.Clamp01(1f - d / th);
                        // Squared falloff: at half the radius the alpha is 0.25.
                        a = u * u;
                    }
                    else if (mode == Mode.Fill)
                    {
                        a = Inside(q, pts, n) ? 1f : Mathf.Clamp01(1f - d);
                    }
                    else
                    {
                        // Full alpha within half the thickness, then a 1 px falloff. At th 2.3 it
                        // is solid to 0.65 and clear past 1.65.
                        a = Mathf.Clamp01(half + 0.5f - d);
                    }

                    // texSolid is rendered with dash and gap at 0, so cycle 0 means no dashing,
                    // and Repeat is never called with a zero length.
                    if (a > 0f && cycle > 0f)
                    {
                        float rem = Mathf.Repeat(bestS, cycle);
                        // min(rem, dash - rem) is the distance to the nearer dash end, plus a
                        // half-pixel fade; in the gap rem exceeds dash and the factor drops to 0.
                        // Example at 1080p: dash 5, gap 3.5, cycle 8.5; rem 2.5 gives 1, rem 6
                        // gives 0.
                        a *= Mathf.Clamp01(Mathf.Min(rem, dash - rem) + 0.5f);
                    }

                    // Unity texture rows run bottom-up, but pts put y = 0 at the top of the
                    // drawing, so row py is stored at row hTex - 1 - py to keep the head at the
                    // top of the image.
                    px[(hTex - 1 - py) * w + px_] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // Queue de la souris : courbe de Bézier cubique, u de 0 à 1.
        private static Vector2 TailAt(float u)
        {
            Vector2 P0 = new Vector2(0.15f, 0.68f);
            Vector2 P1 = new Vector2(0.34f, 0.80f);
            Vector2 P2 = new Vector2(0.44f, 0.56f);
            Vector2 P3 = new Vector2(0.33f, 0.45f);
            float u1 = 1f - u;
            return u1 * u1 * u1 * P0 + 3f * u1 * u1 * u * P1 + 3f * u1 * u * u * P2
                + u * u * u * P3;
        }

        private static Texture2D RenderMouse(int figH, float glowR, int pad)
        {
            float H = figH;
            int w = Mathf.CeilToInt(0.86f * H) + pad * 2;
            // The 1.10H height covers the 0.10H top margin for the disks plus a figure reaching
            // about 0.99H. The 0.86H width covers the tail out to about x = 0.43.
            int hTex = Mathf.CeilToInt(1.10f * H) + pad * 2;
            float cx = w / 2f;
            float top = pad + MouseTop * H;

            Vector2 P(Vector2 b) => new Vector2(cx + b.x * H, top + b.y * H);

            int n = outline.Count;
            Vector2[] sil = new Vector2[n + 1];
            for (int i = 0; i <= n; i++) sil[i] = P(outline[i % n]);

            // The curve is approximated by 28 straight pieces.
            const int SEG = 28;
            Vector2[] tail = new Vector2[SEG + 1];
            for (int i = 0; i <= SEG; i++) tail[i] = P(TailAt(i / (float)SEG));

            // Queue effilée : plus épaisse à la base qu'à la pointe.
            float tw1 = Mathf.Max(1.1f, 0.022f * H);
            float tw2 = Mathf.Max(0.55f, 0.009f * H);
            // The centre of the silhouette's head circle.
            Vector2 nut = P(new Vector2(0f, 0.12f));
            float scroll = 0.12f * H;
            float side = 0.088f * H;
            float clickR = 0.05f * H;
            Vector2[] rows =
            {
                P(new Vector2(-0.13f, -0.008f)), P(new Vector2(0.13f, -0.008f))
            };
            Vector2[] clicks =
            {
                P(new Vector2(-0.138f, -0.016f)), P(new Vector2(0.138f, -0.016f))
            };

            Texture2D t = new Texture2D(w, hTex, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] C = new Color32[w * hTex];

            for (int py = 0; py < hTex; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    Vector2 q = new Vector2(px + 0.5f, py + 0.5f);
                    // An inside pixel gets -1, so it counts as fully covered in both the solid and
                    // the glow rendering.
                    float dSil = Inside(q, sil, n) ? -1f : Mathf.Sqrt(SegDist2(q, sil, n));

                    // Oreilles : deux disques ajoutés en haut de la silhouette.
                    float dIn = dSil;
                    foreach (Vector2 r in rows)
                    {
                        // Distance to the disk edge, negative inside; taking Min forms the union
                        // of the shapes.
                        float dr = Vector2.Distance(q, r) - side;
                        dIn = Mathf.Min(dIn, dr);
                    }

                    float dCord = float.MaxValue;
                    for (int i = 0; i < SEG; i++)
                    {
                        Vector2 p0 = tail[i];
                        Vector2 seg = tail[i + 1] - p0;
                        float u = Mathf.Clamp01(
                            Vector2.Dot(q - p0, seg) / Mathf.Max(1e-6f, seg.sqrMagnitude));
                        // The radius tapers from tw1 at the base to tw2 at the tip across the
                        // whole curve.
                        float r = Mathf.Lerp(tw1, tw2, (i + u) / SEG);
                        dCord = Mathf.Min(dCord, Vector2.Distance(q, p0 + seg * u) - r);
                    }
                    dIn = Mathf.Min(dIn, dCord);

                    float a;
                    if (glowR > 0f)
                    {
                        // Distance is clamped at 0, so the inside is at full glow.
                        float u = Mathf.Clamp01(1f - Mathf.Max(0f, dIn) / glowR);
                        a = u * u;
                    }
                    else
                    {
                        // Solid inside, with a half-pixel soft edge.
                        a = Mathf.Clamp01(0.5f - dIn);
                        // Pixels farther than scroll from nut and near either point in clicks are
                        // dimmed, down to 42% opacity at the centre with a half-pixel edge.
                        if (a > 0f && Vector2.Distance(q, nut) > scroll + 0.5f)
                            foreach (Vector2 c in clicks)
                            {
                                float ring = Mathf.Clamp01(
                                    clickR + 0.5f - Vector2.Distance(q, c));
                                a = Mathf.Min(a, Mathf.Lerp(1f, 0.42f, ring));
                            }
                    }

                    C[(hTex - 1 - py) * w + px] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            t.SetPixels32(C);
            t.Apply(false, true);
            return t;
        }

        private static float SegDist2(Vector2 q, Vector2[] pts, int n)
        {
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = pts[i], seg = pts[i + 1] - a;
                float t = seg.sqrMagnitude > 0f
                    ? Mathf.Clamp01(Vector2.Dot(q - a, seg) / seg.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (a + seg * t - q).sqrMagnitude);
            }
            return best;
        }

        private static bool Inside(Vector2 q, Vector2[] pts, int n)
        {
            bool inside = false;
            // j trails i, so the edge from the last point back to the first is tested and pts[n]
            // is never read.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = pts[i], b = pts[j];
                // This is an even-odd crossing test. The first condition makes a.y differ from
                // b.y, so the division never hits zero.
                if ((a.y > q.y) != (b.y > q.y) &&
                    q.x < a.x + (q.y - a.y) * (b.x - a.x) / (b.y - a.y))
                    inside = !inside;
            }
            return inside;
        }

        // Emprise écran réelle des textes d'interface : les cadres de glyphes des
        // deux textes, pris coin à coin car l'affichage peut être tourné.
        private static Rect UiRect(TMPro.TextMeshProUGUI a, TMPro.TextMeshProUGUI b, string what)
        {
            Camera cam = CameraOverlay.instance ? CameraOverlay.instance.overlayCamera : null;
            // With no overlay camera every rect is empty and Draw uses its fallbacks.
            if (!cam) return new Rect();

            // Un texte inactif dans la hiérarchie ou vide est ignoré.
            bool any = false;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (TMPro.TextMeshProUGUI t in new[] { a, b })
            {
                if (!t || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text)) continue;

                // textBounds : cadre des glyphes du texte rendu.
                Bounds tb = t.textBounds;
                if (tb.size.x <= 0f) continue;

                RectTransform rt = t.rectTransform;
                for (int i = 0; i < 4; i++)
                {
                    // Bit 0 picks min or max x and bit 1 picks min or max y, giving the four
                    // corners.
                    Vector3 local = new Vector3(
                        (i & 1) == 0 ? tb.min.x : tb.max.x,
                        (i & 2) == 0 ? tb.min.y : tb.max.y,
                        0f);
                    Vector3 vp = cam.WorldToViewportPoint(rt.TransformPoint(local));
                    if (vp.z < 0f) continue;   // coin derrière la caméra, ignoré

                    float x = vp.x * Screen.width;
                    // Viewport y grows upward while GUI y grows downward.
                    float y = (1f - vp.y) * Screen.height;
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                    any = true;
                }
            }
            if (!any) return new Rect();

            Rect r = Rect.MinMaxRect(minX, minY, maxX, maxY);

            // Journalisé une fois par élément ; un repère aberrant est ignoré.
            if (logged.Add(what))
                Plugin.Log.LogInfo($"Creature : [Repere taille] {what} a l'ecran {r} (camera {cam.name}, ecran {Screen.width}x{Screen.height})");
            // This runs after logging, so a rejected rectangle is still logged once. Anything off
            // screen, starting past 60% of the width, or wider than half the screen returns empty,
            // and the caller falls back.
            if (r.xMax < 0f || r.x > Screen.width * 0.6f || r.yMax < 0f || r.y > Screen.height
                || r.width > Screen.width * 0.5f)
                return new Rect();
            return r;
        }
    }
}
