/*
 * Software drawing into one 320x180 RGBA byte buffer, plus a 5x7 bitmap font for on-screen text.
 * Every shape, text and sprite call ends in Put, Blend or Add, which check the current clip
 * rectangle, so that rectangle stays in force until Clip or NoClip changes it. Shapes scan a
 * padded bounding box and test each pixel centre (x+0.5, y+0.5). Text goes through Wrap and TextW
 * for layout, then Text, which takes 5x7 bit rows from TutoFont and colours runs enclosed by mark
 * characters. Spr paints character-grid sprites, with TutoSprites supplying the palette.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorteRix
{
    // Dessin en pixels : un buffer RGBA 320x180.
    internal sealed class TutoPix
    {
        /// <summary>
        /// Pixels are stored row by row, 4 bytes each in R,G,B,A order at index (y*W+x)*4; for
        /// example, pixel (10,2) starts at (2*320+10)*4 = 2600.
        /// </summary>
        internal const int W = 320, H = 180;
        internal readonly byte[] Data = new byte[W * H * 4];
        /// <summary>
        /// Colours here and in every method are packed 0xRRGGBB, and the top byte is ignored; Text
        /// switches to these four colours inside its mark pairs.
        /// </summary>
        internal uint MarkAccent = 0x5FE3FF, MarkRed = 0xFF4A5A, MarkGreen = 0x5DFF8A, MarkOrange = 0xFFA63D;
        /// <summary>
        /// Half-open rectangle [cx0,cx1) x [cy0,cy1); it starts as the whole buffer.
        /// </summary>
        private int cx0, cy0, cx1 = W, cy1 = H;       // zone de découpe courante

        /// <summary>
        /// Clamps to the buffer but does not order the corners; if x0 &gt;= x1 or y0 &gt;= y1,
        /// every clipped write is skipped until NoClip.
        /// </summary>
        internal void Clip(int x0, int y0, int x1, int y1)
        {
            cx0 = Math.Max(0, x0); cy0 = Math.Max(0, y0);
            cx1 = Math.Min(W, x1); cy1 = Math.Min(H, y1);
        }

        internal void NoClip()
        {
            cx0 = 0; cy0 = 0; cx1 = W; cy1 = H;
        }

        /// <summary>
        /// Ignores the clip rectangle and sets every alpha byte to 255.
        /// </summary>
        internal void Clear(uint c)
        {
            byte r = (byte)(c >> 16), g = (byte)(c >> 8), b = (byte)c;
            for (int i = 0; i < Data.Length; i += 4) { Data[i] = r; Data[i + 1] = g; Data[i + 2] = b; Data[i + 3] = 255; }
        }

        internal void Put(int x, int y, uint c)
        {
            // The same clip test guards Blend and Add, so every drawing primitive clips one pixel
            // at a time.
            if (x < cx0 || y < cy0 || x >= cx1 || y >= cy1) return;
            int i = (y * W + x) * 4;
            Data[i] = (byte)(c >> 16); Data[i + 1] = (byte)(c >> 8); Data[i + 2] = (byte)c; Data[i + 3] = 255;
        }

        /// <summary>
        /// Linear blend toward c by a, per channel; the alpha byte is left alone. Example: dest
        /// 100, source 200, a=0.5 gives 100+100*0.5 = 150, and the byte cast truncates fractions.
        /// </summary>
        internal void Blend(int x, int y, uint c, float a)
        {
            // Coverage below about 1/255 changes nothing visible and above about 254/255 is
            // treated as opaque, so both ends skip the float maths.
            if (a <= 0.004f) return;
            if (a >= 0.996f) { Put(x, y, c); return; }
            if (x < cx0 || y < cy0 || x >= cx1 || y >= cy1) return;
            int i = (y * W + x) * 4;
            Data[i] = (byte)(Data[i] + ((int)((c >> 16) & 255) - Data[i]) * a);
            Data[i + 1] = (byte)(Data[i + 1] + ((int)((c >> 8) & 255) - Data[i + 1]) * a);
            Data[i + 2] = (byte)(Data[i + 2] + ((int)(c & 255) - Data[i + 2]) * a);
        }

        /// <summary>
        /// Additive light: each channel gains source*a and is capped at 255; for example, 200 +
        /// 255*0.4 = 302 becomes 255.
        /// </summary>
        internal void Add(int x, int y, uint c, float a)
        {
            if (a <= 0.004f) return;
            if (x < cx0 || y < cy0 || x >= cx1 || y >= cy1) return;
            int i = (y * W + x) * 4;
            Data[i] = (byte)Math.Min(255f, Data[i] + ((c >> 16) & 255) * a);
            Data[i + 1] = (byte)Math.Min(255f, Data[i + 1] + ((c >> 8) & 255) * a);
            Data[i + 2] = (byte)Math.Min(255f, Data[i + 2] + (c & 255) * a);
        }

        /// <summary>
        /// A width or height of zero or less draws nothing.
        /// </summary>
        internal void Fill(int x, int y, int w, int h, uint c, float a = 1f)
        {
            for (int yy = y; yy < y + h; yy++)
                for (int xx = x; xx < x + w; xx++)
                    Blend(xx, yy, c, a);
        }

        internal void Box(int x, int y, int w, int h, uint c, float a = 1f)
        {
            // The top and bottom rows span the full width, while the side columns skip the corner
            // rows, so with a < 1 a corner is blended once rather than twice.
            for (int xx = x; xx < x + w; xx++) { Blend(xx, y, c, a); Blend(xx, y + h - 1, c, a); }
            for (int yy = y + 1; yy < y + h - 1; yy++) { Blend(x, yy, c, a); Blend(x + w - 1, yy, c, a); }
        }

        /// <summary>
        /// Darkens by multiplying RGB by 1-k; for example, k=0.25 keeps 75%, and any k &gt;= 1
        /// turns the area black.
        /// </summary>
        internal void Shade(int x, int y, int w, int h, float k)
        {
            if (k <= 0) return;
            float f = 1f - Math.Min(1f, k);
            // This loop writes Data directly instead of going through Put, so it bounds itself to
            // the intersection with the clip rectangle.
            for (int yy = Math.Max(cy0, y); yy < Math.Min(cy1, y + h); yy++)
                for (int xx = Math.Max(cx0, x); xx < Math.Min(cx1, x + w); xx++)
                {
                    int i = (yy * W + xx) * 4;
                    Data[i] = (byte)(Data[i] * f); Data[i + 1] = (byte)(Data[i + 1] * f); Data[i + 2] = (byte)(Data[i + 2] * f);
                }
        }

        internal void Disc(float cx, float cy, float r, uint c, float a = 1f)
        {
            // The bounding box is padded by one pixel so that rounding can never leave out a pixel
            // whose centre lies inside the radius.
            int minX = (int)Math.Floor(cx - r - 1), maxX = (int)Math.Ceiling(cx + r + 1);
            int minY = (int)Math.Floor(cy - r - 1), maxY = (int)Math.Ceiling(cy + r + 1);
            float r2 = r * r;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    // Hard edge: a pixel is either fully blended or skipped, with no partial
                    // coverage.
                    if (dx * dx + dy * dy <= r2) Blend(x, y, c, a);
                }
        }

        /// <summary>
        /// Draws a band th wide centred on radius r; for example, r=10 and th=2 keep pixels whose
        /// centre distance is between 9 and 11.
        /// </summary>
        internal void Ring(float cx, float cy, float r, float th, uint c, float a = 1f)
        {
            int minX = (int)Math.Floor(cx - r - th - 1), maxX = (int)Math.Ceiling(cx + r + th + 1);
            int minY = (int)Math.Floor(cy - r - th - 1), maxY = (int)Math.Ceiling(cy + r + th + 1);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    float d = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (Math.Abs(d - r) <= th * 0.5f) Blend(x, y, c, a);
                }
        }

        internal void Glow(float cx, float cy, float r, uint c, float a)
        {
            if (r <= 0 || a <= 0) return;
            int minX = (int)Math.Floor(cx - r), maxX = (int)Math.Ceiling(cx + r);
            int minY = (int)Math.Floor(cy - r), maxY = (int)Math.Ceiling(cy + r);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    // The distance is normalised so that d runs from 0 at the centre to 1 at the
                    // edge.
                    float d = (float)Math.Sqrt(dx * dx + dy * dy) / r;
                    if (d >= 1f) continue;
                    float k = 1f - d;
                    // Quadratic falloff, added on top of the existing colour: at half the radius
                    // k=0.5 and the weight is a*0.25.
                    Add(x, y, c, a * k * k);
                }
        }

        internal void Line(float x0, float y0, float x1, float y1, uint c, float a = 1f)
        {
            float dx = x1 - x0, dy = y1 - y0;
            // One step per pixel along the longer axis, with at least one step, and steps+1
            // samples so both endpoints are drawn. Example: from (0,0) to (3,1), steps=3 and k
            // takes 0, 1/3, 2/3 and 1.
            int steps = (int)Math.Max(1, Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy))));
            for (int i = 0; i <= steps; i++)
            {
                float k = i / (float)steps;
                Blend((int)Math.Floor(x0 + dx * k), (int)Math.Floor(y0 + dy * k), c, a);
            }
        }

        internal void Tri(float ax, float ay, float bx, float by, float qx, float qy, uint c, float a, bool add)
        {
            int minX = (int)Math.Floor(Math.Min(ax, Math.Min(bx, qx))), maxX = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, qx)));
            int minY = (int)Math.Floor(Math.Min(ay, Math.Min(by, qy))), maxY = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, qy)));
            // Twice the signed area; near zero the triangle is degenerate and nothing is drawn.
            // Dividing by den makes u and v correct for either vertex winding.
            float den = (by - qy) * (ax - qx) + (qx - bx) * (ay - qy);
            if (Math.Abs(den) < 1e-5f) return;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // u is the barycentric weight of vertex a (1 at a, 0 on edge b-q), and v is
                    // the weight of b.
                    float u = ((by - qy) * (px - qx) + (qx - bx) * (py - qy)) / den;
                    float v = ((qy - ay) * (px - qx) + (ax - qx) * (py - qy)) / den;
                    float w = 1f - u - v;
                    if (u < 0 || v < 0 || w < 0) continue;
                    // In additive mode brightness ramps from 0.35*a on edge b-q to the full a at
                    // vertex a.
                    if (add) Add(x, y, c, a * (0.35f + 0.65f * u));
                    else Blend(x, y, c, a);
                }
        }

        // ---- texte pixel ----
        internal static string Norm(string s)
        {
            // Upper-cases with the invariant culture and folds the listed accented capitals to
            // plain letters; every other character passes through unchanged, so the length is
            // preserved.
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Text does not call this itself, so lowercase letters reaching Text, except 'x',
                // find no glyph and draw the '?' glyph.
                char u = char.ToUpperInvariant(ch);
                switch (u)
                {
                    case 'È': case 'É': case 'Ê': case 'Ë': u = 'E'; break;
                    case 'À': case 'Â': case 'Ä': u = 'A'; break;
                    case 'Ç': u = 'C'; break;
                    case 'Î': case 'Ï': u = 'I'; break;
                    case 'Ô': case 'Ö': u = 'O'; break;
                    case 'Ù': case 'Û': case 'Ü': u = 'U'; break;
                }
                sb.Append(u);
            }
            return sb.ToString();
        }

        /// <summary>
        /// These four characters only toggle colour in Text; they are never drawn and take no
        /// width.
        /// </summary>
        internal static bool IsMark(char ch) { return ch == '*' || ch == '~' || ch == '^' || ch == '$'; }

        internal static int Visible(string s)
        {
            int n = 0;
            // Spaces count as visible because Text advances the cursor for them.
            foreach (char c in s) if (!IsMark(c)) n++;
            return n;
        }

        internal static int TextW(string s, int scale = 1)
        {
            int n = Visible(s);
            // Each character advances 6*scale pixels, and the gap after the last one is removed;
            // for example, "AB" at scale 2 gives 2*6*2-2 = 22.
            return n > 0 ? n * 6 * scale - scale : 0;
        }

        // balises : *texte* en couleur d'accent ; ~texte~ en rouge ; ^texte^ en vert ; $texte$ en orange.
        // Retourne le nombre de caractères réellement dessinés (pour les apparitions au fil du temps).
        internal int Text(string s, int x, int y, uint col, int scale = 1, float a = 1f, int reveal = int.MaxValue, bool shadow = false)
        {
            uint c = col;
            char mark = '\0';
            int drawn = 0;
            foreach (char ch in s)
            {
                if (IsMark(ch))
                {
                    // The same mark again closes the run and restores col. A different mark while
                    // one is open switches straight to its colour, so runs do not nest.
                    if (mark == ch) { mark = '\0'; c = col; }
                    else { mark = ch; c = (ch == '*' ? MarkAccent : ch == '~' ? MarkRed : ch == '^' ? MarkGreen : MarkOrange); }
                    continue;
                }
                // reveal counts visible characters, spaces included, while marks are free, so a
                // reveal of 3 on "*AB* C" draws A, B and the space.
                if (drawn >= reveal) break;
                if (ch != ' ')
                {
                    byte[] g = TutoFont.Get(ch);
                    if (g != null)
                        for (int row = 0; row < 7; row++)
                            for (int px = 0; px < 5; px++)
                                if ((g[row] & (1 << (4 - px))) != 0)
                                    for (int yy = 0; yy < scale; yy++)
                                        for (int xx = 0; xx < scale; xx++)
                                        {
                                            int tx = x + px * scale + xx, ty = y + row * scale + yy;
                                            // The shadow is offset by one scaled pixel down and
                                            // right, and each shadow pixel is laid down just
                                            // before its glyph pixel.
                                            if (shadow) Blend(tx + scale, ty + scale, 0x000000, a * 0.85f);
                                            Blend(tx, ty, c, a);
                                        }
                }
                x += 6 * scale;
                drawn++;
            }
            return drawn;
        }

        internal void TextC(string s, int cx, int y, uint col, int scale = 1, float a = 1f, bool shadow = false)
        {
            // Integer halving centres the text; an odd width puts the extra pixel on the right.
            Text(s, cx - TextW(s, scale) / 2, y, col, scale, a, int.MaxValue, shadow);
        }

        internal void Label(string s, int cx, int y, uint col, float a = 1f)
        {
            // The backing plate is 3 pixels wider than the text on each side and 11 pixels tall
            // from y-2, which frames the 7-row glyphs.
            int w = TextW(s) + 6;
            Fill(cx - w / 2, y - 2, w, 11, 0x05040A, 0.78f * a);
            Text(s, cx - w / 2 + 3, y, col, 1, a);
        }

        /// <summary>
        /// Lengths are measured with Visible, so marks never force a break. A word longer than
        /// maxChars is kept whole on its own line, and an empty paragraph still yields one empty
        /// line.
        /// </summary>
        internal static List<string> Wrap(string s, int maxChars)
        {
            List<string> lines = new List<string>();
            foreach (string para in s.Split('\n'))
            {
                StringBuilder cur = new StringBuilder();
                int curLen = 0;
                foreach (string word in para.Split(' '))
                {
                    // Consecutive spaces produce empty words, which are skipped, so extra spaces
                    // collapse to one.
                    if (word.Length == 0) continue;
                    int wl = Visible(word);
                    if (curLen > 0 && curLen + 1 + wl > maxChars) { lines.Add(cur.ToString()); cur.Clear(); curLen = 0; }
                    if (curLen > 0) { cur.Append(' '); curLen++; }
                    cur.Append(word);
                    curLen += wl;
                }
                lines.Add(cur.ToString());
            }
            // une balise ouverte ne survit pas à un retour à la ligne : on la ferme et on la rouvre
            for (int i = 0; i < lines.Count - 1; i++)
            {
                char open = '\0';
                // Toggles by mark the same way Text does, leaving the mark still open at the end
                // of the line.
                foreach (char ch in lines[i]) if (IsMark(ch)) open = open == ch ? '\0' : ch;
                // The loop runs forward, so the line that just gained an opening mark is scanned
                // next with it included. Example: "*AB CD*" with maxChars 2 becomes "*AB*" and
                // "*CD*".
                if (open != '\0') { lines[i] += open; lines[i + 1] = open + lines[i + 1]; }
            }
            return lines;
        }

        // ---- sprite pixel (palette de TutoSprites) ----
        internal void Spr(string[] rows, int cx, int by, bool flip, uint accent = 0xFFFFFF, float a = 1f, int scale = 1, uint? flat = null)
        {
            // The width comes from the first row. (cx, by) is the horizontal centre and the bottom
            // edge: the last sprite row ends at by-1.
            int h = rows.Length, w = rows[0].Length;
            // Example: a 10x8 sprite at scale 2 with cx=100 and by=120 starts at x0=90, y0=104.
            int x0 = cx - w * scale / 2, y0 = by - h * scale;
            uint accentSh = Mul(accent, 0.62f);
            for (int row = 0; row < h; row++)
            {
                string line = rows[row];
                for (int i = 0; i < w; i++)
                {
                    // A short row is mirrored across the whole width; past its end is transparent.
                    int j = flip ? w - 1 - i : i;
                    if (j >= line.Length || line[j] == '.') continue;
                    char ch = line[j];
                    // A flat value overrides every opaque pixel. Otherwise 'a' takes the accent
                    // colour, 'A' takes the accent at 62% brightness, and any other character is
                    // looked up with TutoSprites.Pal.
                    uint col = flat.HasValue ? flat.Value : ch == 'a' ? accent : ch == 'A' ? accentSh : TutoSprites.Pal(ch);
                    for (int yy = 0; yy < scale; yy++)
                        for (int xx = 0; xx < scale; xx++)
                            Blend(x0 + i * scale + xx, y0 + row * scale + yy, col, a);
                }
            }
        }

        /// <summary>
        /// Scales each channel by k and caps it at 255, so k &gt; 1 brightens; for example,
        /// Mul(0xFFFFFF, 0.62) gives 158 per channel.
        /// </summary>
        internal static uint Mul(uint c, float k)
        {
            int r = (int)Math.Min(255, ((c >> 16) & 255) * k), g = (int)Math.Min(255, ((c >> 8) & 255) * k), b = (int)Math.Min(255, (c & 255) * k);
            return (uint)((r << 16) | (g << 8) | b);
        }

        internal static uint Mix(uint a, uint b, float k)
        {
            // k is clamped to [0,1]: 0 returns a's channels, 1 returns b's, and 0.5 the truncated
            // midpoint.
            k = Math.Max(0, Math.Min(1f, k));
            int r = (int)(((a >> 16) & 255) + ((int)((b >> 16) & 255) - (int)((a >> 16) & 255)) * k);
            int g = (int)(((a >> 8) & 255) + ((int)((b >> 8) & 255) - (int)((a >> 8) & 255)) * k);
            int bl = (int)((a & 255) + ((int)(b & 255) - (int)(a & 255)) * k);
            return (uint)((r << 16) | (g << 8) | bl);
        }
    }

    // Police pixel 5x7 (A-Z, 0-9, ponctuation de base). Un glyphe inconnu = '?'.
    internal static class TutoFont
    {
        /// <summary>
        /// Built on the first call to Get and then reused; each entry holds 7 row bytes that use
        /// the low 5 bits.
        /// </summary>
        private static Dictionary<char, byte[]> glyphs;

        internal static byte[] Get(char ch)
        {
            if (glyphs == null) Build();
            byte[] g;
            // An unknown character falls back to the '?' entry, so a missing glyph never makes
            // this return nothing.
            return glyphs.TryGetValue(ch, out g) ? g : glyphs['?'];
        }

        private static void Def(char ch, string rows)
        {
            // Expects at least 7 '|'-separated rows of binary digits, and each row becomes one
            // byte through base-2 parsing; defining a character again replaces its entry.
            string[] r = rows.Split('|');
            byte[] g = new byte[7];
            for (int i = 0; i < 7; i++) g[i] = Convert.ToByte(r[i], 2);
            glyphs[ch] = g;
        }

        private static void Build()
        {
            // Only capitals, digits, the listed punctuation and a single lowercase 'x' get entries
            // here.
            glyphs = new Dictionary<char, byte[]>();
            Def('A', "01110|10001|10001|11111|10001|10001|10001");
            Def('B', "11110|10001|10001|11110|10001|10001|11110");
            Def('C', "01110|10001|10000|10000|10000|10001|01110");
            Def('D', "11110|10001|10001|10001|10001|10001|11110");
            Def('E', "11111|10000|10000|11110|10000|10000|11111");
            Def('F', "11111|10000|10000|11110|10000|10000|10000");
            Def('G', "01110|10001|10000|10111|10001|10001|01111");
            Def('H', "10001|10001|10001|11111|10001|10001|10001");
            Def('I', "01110|00100|00100|00100|00100|00100|01110");
            Def('J', "00111|00010|00010|00010|00010|10010|01100");
            Def('K', "10001|10010|10100|11000|10100|10010|10001");
            Def('L', "10000|10000|10000|10000|10000|10000|11111");
            Def('M', "10001|11011|10101|10101|10001|10001|10001");
            Def('N', "10001|10001|11001|10101|10011|10001|10001");
            Def('O', "01110|10001|10001|10001|10001|10001|01110");
            Def('P', "11110|10001|10001|11110|10000|10000|10000");
            Def('Q', "01110|10001|10001|10001|10101|10010|01101");
            Def('R', "11110|10001|10001|11110|10100|10010|10001");
            Def('S', "01111|10000|10000|01110|00001|00001|11110");
            Def('T', "11111|00100|00100|00100|00100|00100|00100");
            Def('U', "10001|10001|10001|10001|10001|10001|01110");
            Def('V', "10001|10001|10001|10001|10001|01010|00100");
            Def('W', "10001|10001|10001|10101|10101|10101|01010");
            Def('X', "10001|10001|01010|00100|01010|10001|10001");
            Def('Y', "10001|10001|01010|00100|00100|00100|00100");
            Def('Z', "11111|00001|00010|00100|01000|10000|11111");
            Def('0', "01110|10001|10011|10101|11001|10001|01110");
            Def('1', "00100|01100|00100|00100|00100|00100|01110");
            Def('2', "01110|10001|00001|00010|00100|01000|11111");
            Def('3', "11111|00010|00100|00010|00001|10001|01110");
            Def('4', "00010|00110|01010|10010|11111|00010|00010");
            Def('5', "11111|10000|11110|00001|00001|10001|01110");
            Def('6', "00110|01000|10000|11110|10001|10001|01110");
            Def('7', "11111|00001|00010|00100|01000|01000|01000");
            Def('8', "01110|10001|10001|01110|10001|10001|01110");
            Def('9', "01110|10001|10001|01111|00001|00010|01100");
            Def('.', "00000|00000|00000|00000|00000|01100|01100");
            Def(',', "00000|00000|00000|00000|01100|00100|01000");
            Def(':', "00000|01100|01100|00000|01100|01100|00000");
            Def(';', "00000|01100|01100|00000|01100|00100|01000");
            Def('!', "00100|00100|00100|00100|00100|00000|00100");
            Def('?', "01110|10001|00001|00010|00100|00000|00100");
            Def('\'', "00100|00100|01000|00000|00000|00000|00000");
            Def('"', "01010|01010|00000|00000|00000|00000|00000");
            Def('-', "00000|00000|00000|11111|00000|00000|00000");
            Def('+', "00000|00100|00100|11111|00100|00100|00000");
            Def('/', "00001|00010|00010|00100|01000|01000|10000");
            Def('%', "11001|11010|00010|00100|01000|01011|10011");
            Def('(', "00010|00100|01000|01000|01000|00100|00010");
            Def(')', "01000|00100|00010|00010|00010|00100|01000");
            Def('[', "01110|01000|01000|01000|01000|01000|01110");
            Def(']', "01110|00010|00010|00010|00010|00010|01110");
            Def('=', "00000|00000|11111|00000|11111|00000|00000");
            Def('>', "01000|00100|00010|00001|00010|00100|01000");
            Def('<', "00010|00100|01000|10000|01000|00100|00010");
            Def('#', "01010|11111|01010|01010|01010|11111|01010");
            Def('_', "00000|00000|00000|00000|00000|00000|11111");
            Def('x', "00000|10001|01010|00100|01010|10001|00000");
            Def('@', "00000|01010|11111|11111|01110|00100|00000");
            Def('{', "00000|00100|01000|11111|01000|00100|00000");
            Def('}', "00000|00100|00010|11111|00010|00100|00000");
            Def('&', "00100|01110|11111|00100|00100|00100|00000");
            Def('|', "00100|00100|00100|00100|00100|00100|00100");
        }
    }
}
