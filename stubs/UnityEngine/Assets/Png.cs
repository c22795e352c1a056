// Stand-in helper for Unity's ImageConversion: images are encoded and decoded by StbImageWriteSharp
// and StbImageSharp (PNG out; PNG, JPEG and the other stb formats in).
// Texture rows run bottom-up as in Unity; image rows run top-down.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    internal static class Png
    {
        public static byte[] Encode(int w, int h, Color32[] px, bool alpha)
        {
            int bpp = alpha ? 4 : 3;
            var raw = new byte[w * h * bpp];
            for (int y = 0, o = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; if (alpha) raw[o++] = c.a;
                }
            var ms = new MemoryStream();
            new ImageWriter().WritePng(raw, w, h, alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
            return ms.ToArray();
        }

        public static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            ImageResult img;
            try { img = ImageResult.FromMemory(d, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            w = img.Width; h = img.Height; px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            return true;
        }
    }
}
