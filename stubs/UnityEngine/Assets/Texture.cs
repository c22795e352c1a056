// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture, ImageConversion, ScreenCapture):
// textures keep their pixels on the CPU; PNG encoding/decoding is real, nothing is drawn on a GPU.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        protected int _width, _height;
        public virtual int width { get => _width; set => throw new NotSupportedException("Texture.width can not be set"); }
        public virtual int height { get => _height; set => throw new NotSupportedException("Texture.height can not be set"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(_width > 0 ? 1f / _width : 0f, _height > 0 ? 1f / _height : 0f);
        public virtual bool isReadable => false;
        public uint updateCount { get; protected set; }
        public void IncrementUpdateCount() => updateCount++;
    }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;
        bool _readable = true;
        int _mips;

        public TextureFormat format { get; private set; }
        public override int mipmapCount => _mips;
        public override bool isReadable => _readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            Init(width, height, textureFormat, mipChain);
            this.linear = linear;
            name = "";
        }
        /// <summary>
        /// Any mipCount other than 1 gives the full mip chain here, unlike Unity, which creates
        /// exactly the requested number of levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear) { }

        public bool linear { get; private set; }

        void Init(int w, int h, TextureFormat f, bool mipChain)
        {
            _width = w; _height = h; format = f;
            _mips = mipChain ? (int)Math.Floor(Math.Log2(Math.Max(w, h))) + 1 : 1;
            _pixels = new Color[w * h];
            // Unity remplit une texture neuve de blanc transparent ou gris; ici blanc opaque.
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        static Texture2D _white, _black, _gray;
        static Texture2D Solid(ref Texture2D t, Color c, string n)
        {
            if (t == null) { t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; var p = t._pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref _white, Color.white, "UnityWhite");
        public static Texture2D blackTexture => Solid(ref _black, new Color(0, 0, 0, 0), "UnityBlack");
        public static Texture2D grayTexture => Solid(ref _gray, new Color(0.5f, 0.5f, 0.5f, 0.5f), "UnityGrey");

        void CheckReadable() { if (!_readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        // Stocke la couleur telle que le format la garde (octets arrondis, canaux absents).
        Color Quantize(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: return (Color)(Color32)c;
                case TextureFormat.RGB24: { Color q = (Color32)c; q.a = 1f; return q; }
                case TextureFormat.Alpha8: { Color32 q = c; return new Color(1f, 1f, 1f, q.a / 255f); }
                case TextureFormat.R8: { Color32 q = c; return new Color(q.r / 255f, 0f, 0f, 1f); }
                // Other formats keep full float precision in this stub, while Unity stores them at
                // the format's own precision, so RGB565 or half-float values would come back
                // rounded there.
                default: return c;
            }
        }

        public Color GetPixel(int x, int y) => GetPixel(x, y, 0);
        /// <summary>
        /// mipLevel is ignored and level 0 is always read, whereas Unity reads the requested mip
        /// level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel)
        {
            CheckReadable();
            x = Wrap(x, _width, wrapModeU); y = Wrap(y, _height, wrapModeV);
            return _pixels[y * _width + x];
        }
        static int Wrap(int v, int n, TextureWrapMode m)
        {
            if (m == TextureWrapMode.Repeat) { v %= n; return v < 0 ? v + n : v; }
            return v < 0 ? 0 : v >= n ? n - 1 : v;
        }
        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);
        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            CheckReadable();
            // Writes to any mip level above 0 are silently dropped here, whereas Unity writes into
            // that level.
            if (mipLevel != 0 || x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = Quantize(color);
        }
        public Color GetPixelBilinear(float u, float v) => GetPixelBilinear(u, v, 0);
        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            CheckReadable();
            float fx = u * _width - 0.5f, fy = v * _height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public Color[] GetPixels() => GetPixels(0);
        /// <summary>
        /// miplevel is ignored and the whole of level 0 is returned, unlike Unity, which returns
        /// the requested level.
        /// </summary>
        public Color[] GetPixels(int miplevel) { CheckReadable(); return (Color[])_pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(_pixels, (y + j) * _width + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Quantize(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            CheckReadable();
            if (miplevel != 0) return;
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) _pixels[(y + j) * _width + x + i] = Quantize(colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            var r = new Color32[_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = _pixels[i];
            return r;
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Quantize(colors[i]);
        }

        /// <summary>
        /// Unlisted formats count as four bytes laid out as RGBA32 here, while in Unity RGB565 and
        /// RHalf take two bytes per pixel and RGBAHalf takes eight.
        /// </summary>
        int BytesPerPixel => format switch
        {
            TextureFormat.RGB24 => 3, TextureFormat.Alpha8 => 1, TextureFormat.R8 => 1,
            TextureFormat.RGBAFloat => 16, TextureFormat.RFloat => 4, _ => 4
        };

        // Données brutes du niveau 0, rangées comme le format (RGBA32, ARGB32, BGRA32, RGB24, Alpha8, R8, RGBAFloat, RFloat).
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            if (data == null || data.Length < _pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _pixels.Length; i++)
            {
                int o = i * bpp;
                _pixels[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    TextureFormat.Alpha8 => new Color(1f, 1f, 1f, data[o] / 255f),
                    TextureFormat.R8 => new Color(data[o] / 255f, 0f, 0f, 1f),
                    TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8), BitConverter.ToSingle(data, o + 12)),
                    TextureFormat.RFloat => new Color(BitConverter.ToSingle(data, o), 0f, 0f, 1f),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
            }
        }
        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel;
            var r = new byte[_pixels.Length * bpp];
            for (int i = 0; i < _pixels.Length; i++)
            {
                int o = i * bpp; Color c = _pixels[i]; Color32 b = c;
                switch (format)
                {
                    case TextureFormat.RGB24: r[o] = b.r; r[o + 1] = b.g; r[o + 2] = b.b; break;
                    case TextureFormat.ARGB32: r[o] = b.a; r[o + 1] = b.r; r[o + 2] = b.g; r[o + 3] = b.b; break;
                    case TextureFormat.BGRA32: r[o] = b.b; r[o + 1] = b.g; r[o + 2] = b.r; r[o + 3] = b.a; break;
                    case TextureFormat.Alpha8: r[o] = b.a; break;
                    case TextureFormat.R8: r[o] = b.r; break;
                    case TextureFormat.RGBAFloat: BitConverter.TryWriteBytes(new Span<byte>(r, o, 4), c.r); BitConverter.TryWriteBytes(new Span<byte>(r, o + 4, 4), c.g); BitConverter.TryWriteBytes(new Span<byte>(r, o + 8, 4), c.b); BitConverter.TryWriteBytes(new Span<byte>(r, o + 12, 4), c.a); break;
                    case TextureFormat.RFloat: BitConverter.TryWriteBytes(new Span<byte>(r, o, 4), c.r); break;
                    default: r[o] = b.r; r[o + 1] = b.g; r[o + 2] = b.b; r[o + 3] = b.a; break;
                }
            }
            return r;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// This only counts the update and may clear readability; no mip levels are built from the
        /// pixels, unlike Unity, which regenerates them when updateMipmaps is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) _readable = false;
        }

        public void Compress(bool highQuality)
        {
            CheckReadable();
            bool alpha = format != TextureFormat.RGB24;
            // Only the format label changes: the pixels stay as they were and raw data keeps four
            // bytes per pixel, whereas Unity replaces them with lossy DXT blocks.
            format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, _mips > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Init(width, height, format, hasMipMap);
            return true;
        }

        // Copie la zone de RenderTexture.active (ou de l'écran, noir: rien n'y est dessiné) vers (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    Color c = rt != null ? rt.ReadTexel(sx + i, sy + j) : new Color(0f, 0f, 0f, 1f);
                    _pixels[dy * _width + dx] = Quantize(c);
                }
        }

        internal void LoadDecoded(int w, int h, Color32[] px)
        {
            _width = w; _height = h;
            if (format != TextureFormat.RGB24 && format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32 && format != TextureFormat.BGRA32) format = TextureFormat.RGBA32;
            _mips = _mips > 1 ? (int)Math.Floor(Math.Log2(Math.Max(w, h))) + 1 : 1;
            _pixels = new Color[w * h];
            for (int i = 0; i < px.Length; i++) _pixels[i] = Quantize(px[i]);
            _readable = true;
        }

        internal override Object StandInClone()
        {
            var t = (Texture2D)base.StandInClone();
            t._pixels = (Color[])_pixels.Clone();
            return t;
        }

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        internal Color[] RawPixels { get { CheckReadable(); return _pixels; } }
        internal bool Readable { set => _readable = value; }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        Color[] _buffer;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width; _height = height; this.depth = depth; this.format = format; name = "";
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public override int width { get => _width; set { _width = value; _buffer = null; } }
        public override int height { get => _height; set { _height = value; _buffer = null; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        internal override Object StandInClone()
        {
            var t = (RenderTexture)base.StandInClone();
            t._buffer = null;
            return t;
        }

        public bool IsCreated() => _buffer != null;
        public bool Create() { if (_buffer == null || _buffer.Length != _width * _height) _buffer = new Color[_width * _height]; return true; }
        public void Release() { _buffer = null; }
        public void DiscardContents() { }

        // Effacement fait par une caméra (Camera.Render avec SolidColor): seul « dessin » possible ici.
        internal void Fill(Color c) { Create(); for (int i = 0; i < _buffer.Length; i++) _buffer[i] = c; }
        internal Color ReadTexel(int x, int y)
        {
            if (_buffer == null || x < 0 || y < 0 || x >= _width || y >= _height) return new Color(0f, 0f, 0f, 0f);
            return _buffer[y * _width + x];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // This always allocates a new texture, and ReleaseTemporary only drops its buffer,
            // whereas Unity keeps a pool and reuses released temporaries.
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Encode(tex.width, tex.height, tex.GetPixels32(), tex.format != TextureFormat.RGB24);

        // Décode PNG, JPEG et les autres formats de StbImageSharp.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] px)) return false;
            tex.LoadDecoded(w, h, px);
            if (markNonReadable) tex.Readable = false;
            return true;
        }
    }

    public static class ScreenCapture
    {
        // Rien n'est dessiné: écrit un PNG valide d'un écran noir de Screen.width x Screen.height.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            int w = Math.Max(1, Screen.width * s), h = Math.Max(1, Screen.height * s);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written immediately here; Unity writes it at the end of the frame, so in
            // Unity it may not exist right after the call.
            File.WriteAllBytes(filename, Png.Encode(w, h, px, false));
        }
        public static Texture2D CaptureScreenshotAsTexture()
        {
            // The texture is always screen-sized opaque black, because nothing is drawn, unlike
            // Unity, which copies the rendered frame.
            var t = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
            var px = new Color32[t.width * t.height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
            t.SetPixels32(px);
            return t;
        }
    }
}
