// Stand-in helper for Unity's ImageConversion: a plain PNG encoder/decoder (zlib from System.IO.Compression).
// Texture rows run bottom-up as in Unity; PNG rows run top-down.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] _crc;

        static uint Crc(byte[] type, byte[] data)
        {
            if (_crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                _crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in type) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint BE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            BE(s, (uint)data.Length); s.Write(t); s.Write(data); BE(s, Crc(t, data));
        }

        public static byte[] Encode(int w, int h, Color32[] px, bool alpha)
        {
            int bpp = alpha ? 4 : 3, stride = w * bpp + 1;
            var raw = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w, o = y * stride; raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[row + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; if (alpha) raw[o++] = c.a;
                }
            }
            var ms = new MemoryStream();
            ms.Write(Signature);
            var ihdr = new MemoryStream();
            BE(ihdr, (uint)w); BE(ihdr, (uint)h); ihdr.WriteByte(8); ihdr.WriteByte((byte)(alpha ? 6 : 2)); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(ms, "IHDR", ihdr.ToArray());
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        // 8 bits par canal (gris, gris+alpha, RVB, RVBA, palette 1/2/4/8 bits), sans entrelacement.
        public static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d == null || d.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
            int depth = 0, ctype = 0, interlace = 0; byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            try
            {
                while (p + 8 <= d.Length)
                {
                    int len = (int)BE(d, p); string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int o = p + 8;
                    if (type == "IHDR") { w = (int)BE(d, o); h = (int)BE(d, o + 4); depth = d[o + 8]; ctype = d[o + 9]; interlace = d[o + 12]; }
                    else if (type == "PLTE") { pal = new byte[len]; Array.Copy(d, o, pal, 0, len); }
                    else if (type == "tRNS") { trns = new byte[len]; Array.Copy(d, o, trns, 0, len); }
                    else if (type == "IDAT") idat.Write(d, o, len);
                    else if (type == "IEND") break;
                    p = o + len + 4;
                }
                if (w <= 0 || h <= 0 || interlace != 0) return false;
                int ch = ctype switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (ch == 0 || (depth != 8 && !(ctype == 3 && depth < 8))) return false;
                int bitsPerPixel = ch * depth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (w * bitsPerPixel + 7) / 8;
                var raw = new byte[(stride + 1) * h];
                idat.Position = 0;
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.ReadExactly(raw);
                var prev = new byte[stride]; var cur = new byte[stride];
                px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int v = f switch { 1 => a, 2 => b, 3 => (a + b) >> 1, 4 => Paeth(a, b, c), _ => 0 };
                        cur[i] = (byte)(cur[i] + v);
                    }
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        Color32 col;
                        switch (ctype)
                        {
                            case 0: { byte g = cur[x]; col = new Color32(g, g, g, 255); break; }
                            case 4: { byte g = cur[x * 2]; col = new Color32(g, g, g, cur[x * 2 + 1]); break; }
                            case 2: col = new Color32(cur[x * 3], cur[x * 3 + 1], cur[x * 3 + 2], 255); break;
                            case 6: col = new Color32(cur[x * 4], cur[x * 4 + 1], cur[x * 4 + 2], cur[x * 4 + 3]); break;
                            default:
                                {
                                    int bit = x * depth, idx = (cur[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                                    if (pal == null || idx * 3 + 2 >= pal.Length) return false;
                                    col = new Color32(pal[idx * 3], pal[idx * 3 + 1], pal[idx * 3 + 2], trns != null && idx < trns.Length ? trns[idx] : (byte)255);
                                    break;
                                }
                        }
                        px[row + x] = col;
                    }
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            catch (Exception) { px = null; return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
