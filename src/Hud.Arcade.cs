/*
 * Draws the HUD's IMGUI layers in two looks: Unity's shadowed labels, or a pixel-art "arcade" look
 * in which sizes snap to an integer pixel unit U and text comes from a 6×8 glyph atlas. ArcFrame
 * sets arcOn and U and swaps the shared round texture, and the Text and Measure helpers then
 * choose between GUI.Label and the atlas path. ArcText runs ArcParse and ArcWrap through ArcLayout
 * to fill the shared static lists tch, thas, tcol and tlines, then draws from them, so no other
 * layout call may run between layout and drawing. Panels, bars, glows and strokes use the U grid.
 * The inactive-stealth badge is painted into a CPU pixel canvas and uploaded as a texture.
 * GrayEdges draws a screen-edge vignette, and DrawDebug draws a text overlay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    internal static partial class Hud
    {
        /// <summary>
        /// Returns arcOn as ArcFrame last set it, not a fresh read of the config.
        /// </summary>
        internal static bool ArcadeOn { get { return arcOn; } }   // rendu arcade actif cette frame

        // GrayEdges — bordure grise de l'état caché : superellipse floue, centre transparent,
        // deux passes teintées sur tout l'écran.
        private static void GrayEdges(Rect full, float a)
        {
            // A near-zero fade skips both passes and also skips building the texture.
            if (a <= 0.01f) return;
            // The mask texture is built once and then kept, since HideAndDontSave keeps it across
            // scene loads.
            if (grayEdgeTex == null)
            {
                grayEdgeTex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                grayEdgeTex.wrapMode = TextureWrapMode.Clamp;
                grayEdgeTex.filterMode = FilterMode.Bilinear;
                grayEdgeTex.hideFlags = HideFlags.HideAndDontSave;
                var p = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float nx = (x + 0.5f) / 128f * 2f - 1f, ny = (y + 0.5f) / 128f * 2f - 1f;
                        // Superellipse radius (|nx|⁴+|ny|⁴)^¼ mapped from 0.72..1.02 onto 0..1: at
                        // the centre r=0 gives alpha 0, and at the middle of an edge r=1 gives
                        // (1−0.72)/0.30≈0.93, which smoothstep raises to about 0.99.
                        float vv = Mathf.Clamp01((Mathf.Pow(Mathf.Pow(Mathf.Abs(nx), 4f) + Mathf.Pow(Mathf.Abs(ny), 4f), 0.25f) - 0.72f) / 0.30f);
                        vv = vv * vv * (3f - 2f * vv);   // smoothstep : bord doux
                        p[y * 128 + x] = new Color32(255, 255, 255, (byte)(vv * 255f));
                    }
                grayEdgeTex.SetPixels32(p); grayEdgeTex.Apply(false, false);
            }
            // A light grey pass and then a faint dark pass share the same mask, both scaled by a,
            // so the edges fade in and out together.
            Tint(full, grayEdgeTex, new Color(0.6f, 0.6f, 0.62f, 0.55f * a));
            Tint(full, grayEdgeTex, new Color(0.05f, 0.05f, 0.06f, 0.14f * a));
        }

        /// <summary>
        /// GUI.color is reset to white after the draw so later IMGUI calls are not tinted.
        /// </summary>
        private static void Tint(Rect r, Texture tex, Color c) { GUI.color = c; GUI.DrawTexture(r, tex); GUI.color = Color.white; }
        // Sous ARCADE le texte passe par l'atlas 6×8 (ArcText), sinon label ombré.
        private static void Text(Rect r, string msg, GUIStyle style, Color color)
        {
            // In arcade mode the style contributes only its font size, alignment and wrap flag;
            // its font and colours are ignored.
            if (arcOn) { ArcText(r, msg, style.fontSize, style.alignment, style.wordWrap, color); return; }
            Color c = style.normal.textColor;
            // The shadow is drawn first, offset by 1.5·s, with 55 % of the caller's alpha, so a
            // fading label fades its shadow too.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.55f * color.a);
            GUI.Label(new Rect(r.x + 1.5f * s, r.y + 1.5f * s, r.width, r.height), msg, style);
            style.normal.textColor = color;
            GUI.Label(r, msg, style);
            // The style object is shared, so its original text colour is put back after both
            // draws.
            style.normal.textColor = c;
        }

        // -------------------------------------------------------------------------
        //                                DEBUG
        // -------------------------------------------------------------------------
        private static void DrawDebug(CreatureManager m)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Creature 3.10.1  actif={m.Active} hote={m.IsHost} seul={Net.Alone}");
            sb.AppendLine($"creature=acteur {m.CreatureActor} (moi={Net.LocalActor})");
            if (m.Monster != null)
            {
                // The robe may lack an enemy or parent; in that case the line shows presence false
                // and a wait of 0.
                var parent = (m.Monster.enemy != null) ? m.Monster.enemy.EnemyParent : null;
                sb.AppendLine($"robe: etat={m.Monster.currentState} presente={(parent != null ? parent.Spawned : false)} attente={(parent != null ? parent.DespawnedTimer : 0f):0.0}");
            }
            else sb.AppendLine("robe: introuvable");
            sb.AppendLine($"endurance={m.Stamina:0}/{m.StaminaMax:0} epuise={m.Exhaust:0.0} aveugle={m.Blind:0.0} fantomes={m.Ghosts.Count}");
            sb.AppendLine("caches=[" + string.Join(",", m.Hidden) + "] reveles=[" + string.Join(",", m.Revealed) + "]");
            if (GameDirector.instance != null)
            {
                foreach (var pl in GameDirector.instance.PlayerList)
                    if (pl != null)
                        sb.AppendLine($" - {pl.playerName} (#{Net.ActorOf(pl)}) accroupi={pl.isCrouching} rampe={pl.isCrawling} mort={pl.isDisabled}");
            }
            sb.AppendLine("F7 faux bruit | F8 infos | F9 config | F10 creature devant moi | F11 bots");
            // The panel is fixed at 640×250 scaled by s from the top-left corner, and a longer
            // report is cut off by the label.
            Rect box = new Rect(12 * s, 12 * s, 640 * s, 250 * s);
            Panel(box);
            GUI.Label(new Rect(box.x + 14 * s, box.y + 10 * s, box.width - 28 * s, box.height - 20 * s), sb.ToString(), small);
        }

        // -------------------------------------------------------------------------
        //  ARCADE — panneaux, barres et texte pixelisés à l'échelle entière U.
        // -------------------------------------------------------------------------

        private static int ArcScale(float h) { return Mathf.Max(2, Mathf.RoundToInt(h / 360f)); }

        /// <summary>
        /// Lazily creates the pixel canvas, the byte buffer sized for a StW×22 RGBA image, the
        /// point-filtered badge texture and the 2-pixel scanline texture; each is made only if
        /// missing.
        /// </summary>
        private static void InitArcade()
        {
            if (arcPix == null) arcPix = new TutoPix();
            if (arcBuf == null) arcBuf = new byte[StW * 22 * 4];
            if (!arcStealthTex)
            {
                arcStealthTex = new Texture2D(StW, 22, TextureFormat.RGBA32, false) { name = "CreatureArcStealth" };
                arcStealthTex.filterMode = FilterMode.Point; arcStealthTex.wrapMode = TextureWrapMode.Clamp; arcStealthTex.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!arcScan)
            {
                // Row 0 is dark at 22 % and row 1 is clear, and Repeat wrapping turns these two
                // texels into alternating scanlines.
                arcScan = new Texture2D(1, 2, TextureFormat.RGBA32, false);
                arcScan.filterMode = FilterMode.Point; arcScan.wrapMode = TextureWrapMode.Repeat; arcScan.hideFlags = HideFlags.HideAndDontSave;
                arcScan.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.22f));
                arcScan.SetPixel(0, 1, new Color(0f, 0f, 0f, 0f));
                arcScan.Apply();
            }
        }

        /// <summary>
        /// Uses the shared arcBuf, so w×h×4 has to equal its StW×22×4 bytes for the raw upload to
        /// match the texture.
        /// </summary>
        private static void ArcUpload(Texture2D tex, int w, int h) { ArcUpload(tex, arcBuf, w, h); }

        private static void ArcUpload(Texture2D tex, byte[] arcBuf, int w, int h)
        {
            // Zeroes only the alpha byte, with the same vertical flip as the copy, so (x,y) are
            // canvas coordinates measured from the top.
            void Cut(int x, int y) { arcBuf[((h - 1 - y) * w + x) * 4 + 3] = 0; }
            // Each canvas row is 1280 bytes apart in arcPix.Data, so w×4 must not exceed 1280.
            int srcStride = 1280, dstStride = w * 4;
            // Rows are written bottom-up because raw texture data starts at the bottom row while
            // the canvas starts at the top.
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(arcPix.Data, y * srcStride, arcBuf, (h - 1 - y) * dstStride, dstStride);
            // Every pixel gets the same alpha of 238, so the badge is slightly see-through
            // whatever the canvas held.
            for (int i = 3; i < arcBuf.Length; i += 4) arcBuf[i] = 238;
            // coins arrondis
            Cut(0, 0); Cut(1, 0); Cut(0, 1);
            // Three pixels per corner are made transparent, forming an L shape, which gives each
            // corner a one-step rounding.
            Cut(w - 1, 0); Cut(w - 2, 0); Cut(w - 1, 1);
            Cut(0, h - 1); Cut(1, h - 1); Cut(0, h - 2);
            Cut(w - 1, h - 1); Cut(w - 2, h - 1); Cut(w - 1, h - 2);
            tex.LoadRawTextureData(arcBuf);
            tex.Apply(false);
        }

        /// <summary>
        /// Returns a packed 0xRRGGBB value for zones 1 and 0, and a third value for every other
        /// zone, including negative ones.
        /// </summary>
        private static uint ZoneCol(int zone)
        {
            switch (zone)
            {
                case 1: return 0xFFA63D;
                case 0: return 0x5DFF8A;
            }
            return 0xFF4A5A;
        }

        private static void ArcFrame(float h)
        {
            // A null config entry counts as off.
            arcOn = Cfg.StyleArcade != null && Cfg.StyleArcade.Value;
            // ArcScale rounds h/360 with a minimum of 2: 1080 gives 3, 1440 gives 4, and 360 or
            // 720 give 2.
            U = ArcScale(h);
            // The first call stores the smooth round texture so that turning arcade off later can
            // restore it.
            if (!roundSmooth) roundSmooth = round;
            if (!arcDot)
            {
                // A 4×4 dot with its four corner texels transparent replaces the round texture in
                // arcade mode.
                arcDot = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                arcDot.filterMode = FilterMode.Point; arcDot.wrapMode = TextureWrapMode.Clamp; arcDot.hideFlags = HideFlags.HideAndDontSave;
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        bool corner = (x == 0 || x == 3) && (y == 0 || y == 3);
                        arcDot.SetPixel(x, y, new Color(1f, 1f, 1f, corner ? 0f : 1f));
                    }
                arcDot.Apply();
            }
            round = arcOn ? arcDot : roundSmooth;
            // The scanline strip is rebuilt only when U changes while arcade is on, and the old
            // texture is destroyed first.
            if (arcOn && arcScanFor != U)
            {
                arcScanFor = U;
                if (arcScanU) UnityEngine.Object.Destroy(arcScanU);
                arcScanU = new Texture2D(1, U, TextureFormat.RGBA32, false);
                arcScanU.filterMode = FilterMode.Point; arcScanU.wrapMode = TextureWrapMode.Repeat; arcScanU.hideFlags = HideFlags.HideAndDontSave;
                // Only row U−1 is dark at 24 %, so when tiled over U-pixel periods there is one
                // dark line per unit.
                for (int y = 0; y < U; y++)
                    arcScanU.SetPixel(0, y, new Color(0f, 0f, 0f, y == U - 1 ? 0.24f : 0f));
                arcScanU.Apply();
            }
        }

        /// <summary>
        /// Builds the glyph atlas once; every later call returns at once.
        /// </summary>
        private static void InitArcFont() {
            if (arcFont) return;
            const int W = 96, H = 48;   // grille 16×6 glyphes × 6×8 px — ASCII 32..127
            arcFont = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "CreatureArcFont" };
            arcFont.filterMode = FilterMode.Point; arcFont.wrapMode = TextureWrapMode.Clamp; arcFont.hideFlags = HideFlags.HideAndDontSave;
            var p = new Color32[W * H];
            for (int c = 32; c < 128; c++) {
                // Glyphs that TutoFont does not supply leave their cell transparent.
                var g = TutoFont.Get((char)c);
                if (g == null) continue;
                // Cell k=c−32 lies at column k%FontCols and row k/FontCols. With FontCols at 16,
                // which the 96-pixel width fits, 'A' (65) gives k=33, ox=6 and oy=16.
                int k = c - 32, ox = (k % FontCols) * 6, oy = (k / FontCols) * 8;
                // Each glyph is 7 rows of 5-bit masks, with bit 4 as the leftmost pixel, and rows
                // are flipped because texture row 0 is at the bottom.
                for (int row = 0; row < 7; row++)
                    for (int b = 0; b < 5; b++)
                        if ((g[row] & (1 << (4 - b))) != 0)
                            p[(H - 1 - (oy + row)) * W + ox + b] = new Color32(255, 255, 255, 255);
            }
            arcFont.SetPixels32(p); arcFont.Apply(false);
        }
        /// <summary>
        /// Examples: size 14 gives 2, 22 gives 3, 30 gives 4, and anything under 19 gives 2.
        /// </summary>
        private static int ArcQ(int fontSize) { return Mathf.Max(2, Mathf.RoundToInt(fontSize / 7.5f)); }   // fontSize GUI → facteur 2,3,…

        /// <summary>
        /// The three lists grow together, so index i refers to the same glyph in tch, thas and
        /// tcol.
        /// </summary>
        private static void Push(char c, bool has, Color col)
        {
            tch.Add(c);
            thas.Add(has);
            tcol.Add(col);
        }

        // Découpe le texte en glyphes majuscules ASCII avec leur couleur (balises <color> gérées,
        // <b>/<i>/<size> ignorées, accents ramenés à la lettre de base).
        private static void ArcParse(string msg)
        {
            // All three lists are cleared, so every parse replaces the previous text entirely.
            tch.Clear(); tcol.Clear(); thas.Clear();
            var stack = new List<Color>();
            for (int i = 0; i < msg.Length; i++)
            {
                char c = msg[i];
                if (c == '<')
                {
                    int end = msg.IndexOf('>', i);
                    // A '<' with no later '>' is printed as a literal character.
                    if (end > i)
                    {
                        string tag = msg.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                        bool known = true;
                        if (tag.StartsWith("color="))
                        {
                            Color col;
                            // A colour that does not parse pushes white, so the matching </color>
                            // still pops the right entry.
                            if (ColorUtility.TryParseHtmlString(tag.Substring(6).Trim('"', '\'', ' '), out col)) stack.Add(col);
                            else stack.Add(Color.white);
                        }
                        else if (tag == "/color")
                        {
                            // An extra </color> on an empty stack is ignored.
                            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                        }
                        else if (tag != "b" && tag != "/b" && tag != "i" && tag != "/i" && !tag.StartsWith("size") && tag != "/size")
                            known = false;
                        // Tags that are not recognised fall through, so their '<' and the text
                        // after it are printed.
                        if (known) { i = end; continue; }
                    }
                }
                // has marks glyphs inside a color tag; the others carry white only as a
                // placeholder, and ArcText gives them the caller's colour.
                bool has = stack.Count > 0;
                Color cur = has ? stack[stack.Count - 1] : Color.white;
                switch (c)
                {
                    // Carriage returns are dropped, while '\n' is kept for ArcWrap to split on.
                    case '\r': continue;
                    case 'È': case 'É': case 'Ê': case 'Ë':
                    case 'è': case 'é': case 'ê': case 'ë':
                        c = 'E'; break;
                    case 'À': case 'Â': case 'Ä':
                    case 'à': case 'â': case 'ä':
                        c = 'A'; break;
                    case 'Ç': case 'ç':
                        c = 'C'; break;
                    case 'Î': case 'Ï': case 'î': case 'ï':
                        c = 'I'; break;
                    case 'Ô': case 'Ö': case 'ô': case 'ö':
                        c = 'O'; break;
                    case 'Ù': case 'Û': case 'Ü':
                    case 'ù': case 'û': case 'ü':
                        c = 'U'; break;
                    case '‘': case '’':
                        c = '\''; break;
                    case '«': case '»': case '“': case '”':
                        c = '"'; break;
                    case '–': case '—':
                        c = '-'; break;
                    case '…':
                        // An ellipsis becomes three dots, and Œ becomes the two glyphs O and E, so
                        // one source character can yield several glyphs.
                        Push('.', has, cur); Push('.', has, cur); c = '.'; break;
                    case 'Œ': case 'œ':
                        Push('O', has, cur); c = 'E'; break;
                    case '\t':
                        c = ' '; break;
                }
                // Characters outside the atlas still become glyphs; ArcText leaves them undrawn
                // but keeps their width.
                Push(char.ToUpperInvariant(c), has, cur);
            }
        }

        // Coupe tch en lignes [début,fin[ dans tlines ; renvoie la plus longue ligne (en caractères).
        private static int ArcWrap(int maxChars)
        {
            tlines.Clear();
            int widest = 0;
            // Each line is stored as a start and an exclusive end pair in tlines, and widest
            // tracks the longest line.
            void EndLine(int from, int to)
            {
                tlines.Add(from); tlines.Add(to);
                if (to - from > widest) widest = to - from;
            }
            int n = tch.Count, start = 0, lastSpace = -1;
            for (int i = 0; i < n; i++)
            {
                char c = tch[i];
                if (c == '\n')
                {
                    EndLine(start, i);
                    start = i + 1;
                    lastSpace = -1;
                }
                else
                {
                    if (c == ' ') lastSpace = i;
                    // A space never triggers a break, so trailing spaces can run past maxChars,
                    // and maxChars 0 turns wrapping off.
                    if (maxChars > 0 && i - start + 1 > maxChars && c != ' ')
                    {
                        // Example with maxChars 3 on "AB CD": at 'C' the line would be 4 long, so
                        // it breaks at the space, giving "AB" and "CD" with the space dropped.
                        // With no usable space, "ABCD" breaks hard into "ABC" and "D".
                        if (lastSpace > start) { EndLine(start, lastSpace); start = lastSpace + 1; }
                        else { EndLine(start, i); start = i; }
                        lastSpace = -1;
                    }
                }
            }
            // The last line is always closed, so empty text still gives one line of 0 characters.
            EndLine(start, n);
            return widest;
        }

        /// <summary>
        /// Each glyph advances 6q, but the last one has no trailing gap: 5 characters at q=2 give
        /// 58 px.
        /// </summary>
        private static int LineW(int chars, int q) { return chars > 0 ? chars * 6 * q - q : 0; }
        /// <summary>
        /// Lines are 9q apart and the last line counts only its 7q glyph height: 2 lines at q=3
        /// give 27+21=48.
        /// </summary>
        private static int BlockH(int lines, int q) { return lines > 0 ? lines * 9 * q - 2 * q : 0; }

        // Plus grand facteur q qui fait tenir le texte dans la boîte, sinon q = 2 coupé.
        private static int ArcLayout(string msg, float width, float height, int fontSize, bool wrap)
        {
            ArcParse(msg);
            for (int q = ArcQ(fontSize); q >= 2; q--)
            {
                // Solving 6qn−q ≤ width for n gives the wrap column: width 100 at q=3 gives 5
                // characters.
                int widest = ArcWrap(wrap ? Mathf.Max(1, Mathf.FloorToInt((width + q) / (6 * q))) : 0);
                int lines = tlines.Count / 2;
                // The fit check allows one q of extra width and two q of extra height.
                if (LineW(widest, q) <= width + q && BlockH(lines, q) <= height + 2 * q) return q;
            }
            // When nothing fits, tlines is rebuilt at q=2 with wrapping forced on, even if wrap
            // was false, and the block may overflow the box.
            ArcWrap(Mathf.Max(1, Mathf.FloorToInt((width + 2f) / 12f)));
            return 2;
        }

        /// <summary>
        /// Uses the style's own factor without fitting, and overwrites the shared glyph and line
        /// lists.
        /// </summary>
        private static Vector2 ArcMeasure(string msg, GUIStyle style, float wrapWidth = 0f)
        {
            ArcParse(msg);
            int q = ArcQ(style.fontSize);
            int widest = ArcWrap(wrapWidth > 0f ? Mathf.Max(1, Mathf.FloorToInt((wrapWidth + q) / (6 * q))) : 0);
            return new Vector2(LineW(widest, q), BlockH(tlines.Count / 2, q));
        }

        private static Vector2 MeasureText(string msg, GUIStyle style)
        {
            // Measurement follows the active renderer, so sizes agree with what Text will draw.
            if (!arcOn) return style.CalcSize(new GUIContent(msg));
            return ArcMeasure(msg, style, 0f);
        }

        private static float MeasureTextH(string msg, GUIStyle style, float width)
        {
            if (!arcOn) return style.CalcHeight(new GUIContent(msg), width);
            return ArcMeasure(msg, style, width).y;
        }

        /// <summary>
        /// Texte atlas 6×8 : ombre décalée de q px d'abord, puis la couleur par-dessus.
        /// Le bloc est gardé à 4 px des bords de l'écran.
        /// </summary>
        private static void ArcText(Rect r, string msg, int fontSize, TextAnchor anchor, bool wrap, Color color)
        {
            if (string.IsNullOrEmpty(msg) || color.a <= 0.003f) return;
            // Drawing happens only on Repaint, so layout and input events produce nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            InitArcFont();
            // The layout fills tlines and tch, which the loops below read directly.
            int q = ArcLayout(msg, r.width, r.height, fontSize, wrap), nlines = tlines.Count / 2, bh = BlockH(nlines, q);
            // TextAnchor runs row by row from UpperLeft: %3 gives left, centre or right, and /3
            // gives top, middle or bottom.
            int hA = ((int)anchor) % 3, vA = ((int)anchor) / 3;
            float top = vA == 1 ? r.y + (r.height - bh) / 2f : (vA == 0 ? r.y : r.yMax - bh);
            // The lower bound keeps an extra q so the shadow stays on screen.
            top = Mathf.Round(Mathf.Clamp(top, 4f, Mathf.Max(4f, Screen.height - bh - q - 4f)));   // 4 px d'air écran
            // One cell is 6/96 wide and 8/48 tall, and only the 5×7 glyph area of each cell is
            // sampled.
            const float QW = 0.0625f, QH = 8f / 48f, PX = 5f / 96f, PY = 7f / 48f;   // 6×8 ÷ 96×48 atlas
            // All shadows are drawn before any colour, so no shadow covers a neighbouring glyph.
            for (int pass = 0; pass < 2; pass++)   // 0 = ombre x+Q,y+Q ; 1 = couleur par-dessus
                for (int l = 0; l < nlines; l++) {
                    int a = tlines[l * 2], b = tlines[l * 2 + 1];   // [a,b[
                    int lw = LineW(b - a, q);
                    // Each line is aligned and clamped on its own, so short lines can move
                    // differently from long ones.
                    float x0 = Mathf.Round(Mathf.Clamp(hA == 1 ? r.x + (r.width - lw) / 2f : (hA == 0 ? r.x : r.xMax - lw), 4f, Mathf.Max(4f, Screen.width - lw - q - 4f)));
                    float y = top + l * 9 * q;
                    for (int i = a; i < b; i++) {
                        char c = tch[i];
                        // Spaces and non-ASCII glyphs are not drawn but still advance x.
                        if (c > ' ' && c < 128) {
                            int k = c - 32;
                            // V counts from the bottom, so a glyph in atlas row r starts at
                            // 1−r/6−7/48.
                            Rect uv = new Rect((k % FontCols) * QW, 1f - (k / FontCols) * QH - PY, PX, PY);   // GUI.DrawTextureWithTexCoords : Y haut→bas
                            if (pass == 0) { GUI.color = new Color(0f, 0f, 0f, 0.85f * color.a); GUI.DrawTextureWithTexCoords(new Rect(x0 + q, y + q, 5 * q, 7 * q), arcFont, uv); }
                            else { GUI.color = thas[i] ? new Color(tcol[i].r, tcol[i].g, tcol[i].b, tcol[i].a * color.a) : color; GUI.DrawTextureWithTexCoords(new Rect(x0, y, 5 * q, 7 * q), arcFont, uv); }
                        }
                        x0 += 6 * q;
                    }
                }
            GUI.color = Color.white;
        }

        /// <summary>Étiquette arcade : texte atlas avec retour à la ligne.</summary>
        internal static void ArcLabel(Rect r, string msg, int fontSize, TextAnchor anchor, Color color)
        { ArcText(r, msg, fontSize, anchor, true, color); }

        /// <summary>Accent du HUD de chasse : cyan de base, rouge au cri.</summary>
        private static Color ArcAccent { get { return cr ? new Color(1f, 0.29f, 0.35f) : new Color(0.37f, 0.89f, 1f); } }

        /// <summary>Position arrondie au pixel, taille quantifiée en multiples de U (au moins 3 U).</summary>
        private static Rect Snap(Rect r) {
            // Example at U=3: width 100 becomes 33 units, or 99 px, and width 5 rounds to 6 but is
            // raised to the 9 px minimum.
            float x0 = Mathf.Round(r.x), y0 = Mathf.Round(r.y);
            float w = Mathf.Max(3 * U, Mathf.Round(r.width / U) * U), h = Mathf.Max(3 * U, Mathf.Round(r.height / U) * U);
            return new Rect(x0, y0, w, h);
        }
        /// <summary>
        /// Leaves GUI.color set, so callers reset it to white after their fills.
        /// </summary>
        private static void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, white); }
        /// <summary>Panneau arcade : fond sombre aux coins coupés, bord d'accent d'1 U,
        /// payline sous le haut et scanlines par-dessus.</summary>
        private static void ArcPanel(Rect r0, float a, Color accent) {
            // Depends on U as set by ArcFrame.
            if (a <= 0f) return;
            Rect r = Snap(r0);
            float blue = (float)U;
            Color fond = new Color(0.035f, 0.03f, 0.055f, 0.9f * a);
            // The body is drawn as three rectangles that leave a U×U square empty at each corner,
            // which cuts the corners.
            Fill(new Rect(r.x + blue, r.y, r.width - 2 * blue, r.height), fond);
            Fill(new Rect(r.x, r.y + blue, blue, r.height - 2 * blue), fond);
            Fill(new Rect(r.xMax - blue, r.y + blue, blue, r.height - 2 * blue), fond);
            Color barre = new Color(accent.r, accent.g, accent.b, 0.8f * a);
            Fill(new Rect(r.x + blue, r.y, r.width - 2 * blue, blue), barre);
            // The bottom border uses the accent at 60 % so the top edge reads brighter.
            Fill(new Rect(r.x + blue, r.yMax - blue, r.width - 2 * blue, blue), new Color(accent.r * 0.6f, accent.g * 0.6f, accent.b * 0.6f, 0.8f * a));
            Fill(new Rect(r.x, r.y + blue, blue, r.height - 2 * blue), barre);
            Fill(new Rect(r.xMax - blue, r.y + blue, blue, r.height - 2 * blue), barre);
            Fill(new Rect(r.x + blue, r.y + blue, r.width - 2 * blue, blue), new Color(accent.r, accent.g, accent.b, 0.16f * a));   // payline
            if (arcScanU) {   // scanlines horizontaux par-dessus le panneau
                // The scanlines start below the payline and end above the bottom border.
                Rect sl = new Rect(r.x + blue, r.y + 2f * blue, r.width - 2f * blue, r.height - 3f * blue);
                GUI.color = new Color(1f, 1f, 1f, a);
                // Repeating the V coordinate height/U times gives one period of arcScanU for each
                // unit.
                GUI.DrawTextureWithTexCoords(sl, arcScanU, new Rect(0, 0, 1f, sl.height / blue));
            }
            GUI.color = Color.white;
        }

        /// <summary>Barre en cellules 2U espacées de 3U ; la cellule entamée est à 0.35 ou 0.65
        /// d'opacité, un liseré clair coiffe chaque cellule remplie.</summary>
        private static void ArcBar(Rect r0, float k, Color c, float a)
        {
            float blue = (float)U;
            // Height is snapped to whole units, at least 2U, and stays centred on the original
            // rectangle.
            float h = Mathf.Max(2f * blue, Mathf.Round(r0.height / blue) * blue);
            float by = Mathf.Round(r0.center.y - h / 2f), x0 = Mathf.Round(r0.x);
            float cell = 2f * blue, pitch = 3f * blue;
            // Example at U=2 and width 60: the pitch is 6, giving floor(62/6)=10 cells 58 px wide,
            // shifted 1 px to centre them.
            int cells = Mathf.Max(1, Mathf.FloorToInt((r0.width + blue) / pitch));
            x0 += Mathf.Round((r0.width - (cells * pitch - blue)) / 2f);   // grille centrée dans la largeur
            // With k=0.43 and 10 cells, frac is 4.3: cells 0 to 3 are full and cell 4 shows 0.35.
            float frac = Mathf.Clamp01(k) * cells;
            for (int i = 0; i < cells; i++)
            {
                Rect cell_r = new Rect(x0 + i * pitch, by, cell, h);
                Fill(cell_r, new Color(c.r * 0.22f + 0.02f, c.g * 0.22f + 0.02f, c.b * 0.22f + 0.02f, 0.9f * a));  // cellule vide
                float cfill = Mathf.Clamp01(frac - i);
                if (cfill <= 0f) continue;
                // A partial cell shows one of two steps only, never its exact fraction.
                if (cfill < 1f) cfill = cfill < 0.5f ? 0.35f : 0.65f;
                Fill(cell_r, new Color(c.r, c.g, c.b, a * cfill));
                Fill(new Rect(cell_r.x, cell_r.y, cell, blue), new Color(Mathf.Min(1f, c.r * 1.3f + 0.15f), Mathf.Min(1f, c.g * 1.3f + 0.15f), Mathf.Min(1f, c.b * 1.3f + 0.15f), a * cfill));
            }
            GUI.color = Color.white;
        }

        /// <summary>Halo autour d'un panneau : deux anneaux d'1 U hors du cadre,
        /// à 75 % puis 35 % de l'alpha de la couleur.</summary>
        private static void ArcGlow(Rect r0, Color c)
        {
            Rect r = Snap(r0);
            float blue = U;
            // Ring 1 sits against the panel and ring 2 one unit farther out; each strip is
            // shortened by U at both ends so the corners stay cut.
            for (int k = 1; k <= 2; k++) {
                float t = k * blue;
                Color gaz = new Color(c.r, c.g, c.b, c.a * (k == 1 ? 0.75f : 0.35f));
                Fill(new Rect(r.x - t + blue, r.y - t, r.width + 2f * t - 2f * blue, blue), gaz);
                Fill(new Rect(r.x - t + blue, r.yMax + t - blue, r.width + 2f * t - 2f * blue, blue), gaz);
                Fill(new Rect(r.x - t, r.y - t + blue, blue, r.height + 2f * t - 2f * blue), gaz);
                Fill(new Rect(r.xMax + t - blue, r.y - t + blue, blue, r.height + 2f * t - 2f * blue), gaz);
            }
            GUI.color = Color.white;
        }

        /// <summary>Trait pixelisé : segment de <paramref name="len"/> px démarrant à <paramref name="gap"/> px du point,
        /// tracé en carrés alignés sur la grille U.</summary>
        private static void ArcStroke(float x, float y, float angle, float len, float gap, float thick)
        {
            // Draws with the caller's GUI.color and does not reset it.
            float blue = (float)U;
            // Thickness is rounded to whole units, with at least one U.
            float t = Mathf.Max(blue, Mathf.Round(thick / blue) * blue);
            float rad = angle * Mathf.Deg2Rad, cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            // Example at U=2 and len 10: 5 steps give 6 samples, from gap to gap+10.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / blue));
            float lastx = float.NaN, lasty = float.NaN;
            for (int i = 0; i <= steps; i++) {
                float d = gap + len * i / steps;
                // Each sample is floored to the U grid and shifted by (t−U)/2 so thicker squares
                // stay centred on the line.
                float cx = Mathf.Floor((x + cos * d) / blue) * blue - (t - blue) / 2f, cy = Mathf.Floor((y + sin * d) / blue) * blue - (t - blue) / 2f;
                // Neighbouring samples that land on the same cell are drawn only once.
                if (cx == lastx && cy == lasty) continue;
                lastx = cx; lasty = cy;
                GUI.DrawTexture(new Rect(cx, cy, t, t), white);
            }
        }

        /// <summary>
        /// Paints the badge on the CPU canvas on each Repaint and uploads it. It draws at the
        /// top-right corner, with a 20·s margin, at the integer scale ArcScale gives.
        /// </summary>
        private static void DrawStealthInactive(float w, float h)   // indicateur STEALTH INACTIF
        {
            if (Event.current.type != EventType.Repaint) return;
            InitArcade();
            int sc = ArcScale(h);
            float barre = StW * sc, grosseur = 22 * sc;
            Rect gr = new Rect(Mathf.Round(w - barre - 20f * s), Mathf.Round(20f * s), barre, grosseur);
            // The clip limits the canvas to StW×22 while painting, and it is removed again before
            // the upload.
            var px = arcPix; px.NoClip();
            px.Clip(0, 0, StW, 22);
            px.Fill(0, 0, StW, 22, ArcBg);
            px.Box(0, 0, StW, 22, 0x3A3D47);
            px.Text("INACTIF", 4, 3, 0x5C606C, 1);
            // Fifteen 3×5 cells, 4 px apart, span x=4 to 62 and stay unlit.
            for (int i = 0; i < 15; i++) px.Fill(4 + i*4, 13, 3, 5, 0x22242B);   // barre de puissance vide
            int gx = 68, gy = 11;
            // A 5×9 character mask; each '#' sets one pixel, starting 4 rows above gy.
            string[] oeil = { "....#", "...##", "#####", "#####", "#####", "#####", "#####", "...##", "....#" };
            for (int rr = 0; rr < oeil.Length; rr++)
                for (int cc = 0; cc < 5; cc++)
                    if (oeil[rr][cc] == '#') px.Put(gx + cc, gy - 4 + rr, 0x3A3D47);
            // Two 5-pixel diagonals, one down-right and one down-left, cross at column gx+10.
            for (int k = 0; k < 5; k++) { px.Put(gx + 8 + k, gy - 2 + k, 0x3A3D47); px.Put(gx + 12 - k, gy - 2 + k, 0x3A3D47); }
            px.NoClip();
            // The upload applies alpha 238 and cuts the corners.
            ArcUpload(arcStealthTex, StW, 22);
            GUI.color = new Color(1, 1, 1, 0.85f);
            GUI.DrawTexture(gr, arcStealthTex);
            // Repeating the 2-texel scanline 22 times gives each canvas row one dark and one clear
            // band.
            GUI.DrawTextureWithTexCoords(gr, arcScan, new Rect(0, 0, 1f, 22f));
            GUI.color = Color.white;
        }
    }
}
