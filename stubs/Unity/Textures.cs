// Stand-in for the Unity engine's textures and drawing (UnityEngine: Texture, Texture2D, RenderTexture,
// RenderTextureDescriptor, Sprite, Material, Shader, Font, Graphics, GL, ImageConversion;
// UnityEngine.Rendering; UnityEngine.Experimental.Rendering). Textures keep their pixels per mip level
// (row 0 is the bottom row); PNG files are written and read through BigGustave. Nothing is drawn:
// GL and Material keep what is set on them.
using System;
using System.Runtime.InteropServices;
using BigGustave;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int _width, _height;
        internal Color32[][] _levels;

        public int width => _width;
        public int height => _height;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public GraphicsFormat graphicsFormat { get; internal set; } = GraphicsFormat.R8G8B8A8_SRGB;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        internal static int FullChain(int w, int h) { int n = 1; for (int s = Math.Max(w, h); s > 1; s >>= 1) n++; return n; }
        internal int LevelWidth(int mip) => Math.Max(1, _width >> mip);
        internal int LevelHeight(int mip) => Math.Max(1, _height >> mip);

        internal Color32[] Level(int mip)
        {
            if (mip < 0 || mip >= mipmapCount) throw new ArgumentException($"Invalid mip level {mip} for texture '{name}' with {mipmapCount} levels.");
            if (_levels == null || _levels.Length != mipmapCount)
            {
                _levels = new Color32[mipmapCount][];
                for (int i = 0; i < _levels.Length; i++) _levels[i] = new Color32[LevelWidth(i) * LevelHeight(i)];
            }
            return _levels[mip];
        }

        internal void Free() => _levels = null;
    }

    public sealed class Texture2D : Texture
    {
        int _mips;
        bool _readable = true;
        static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            graphicsFormat = linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            Init(width, height, mipChain);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.format = TextureFormat.RGBA32;
            graphicsFormat = format;
            Init(width, height, (flags & TextureCreationFlags.MipChain) != 0);
        }

        void Init(int width, int height, bool mipChain)
        {
            _width = width; _height = height;
            _mips = mipChain ? FullChain(width, height) : 1;
            _levels = null;
        }

        public TextureFormat format { get; private set; }
        public override int mipmapCount => _mips;
        public override bool isReadable => _readable;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(_white.Level(0), new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        Color32[] Readable(int mip)
        {
            if (!_readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            return Level(mip);
        }

        int Index(int x, int y, int mip)
        {
            int w = LevelWidth(mip), h = LevelHeight(mip);
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }

        public Color GetPixel(int x, int y) => GetPixel(x, y, 0);
        public Color GetPixel(int x, int y, int mipLevel) => Readable(mipLevel)[Index(x, y, mipLevel)];
        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);
        public void SetPixel(int x, int y, Color color, int mipLevel) => Readable(mipLevel)[Index(x, y, mipLevel)] = color;

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => (Color32[])Readable(miplevel).Clone();
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            var level = Readable(miplevel);
            if (colors == null || colors.Length < level.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, level, level.Length);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            var level = Readable(mipLevel);
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            var target = MemoryMarshal.AsBytes(level.AsSpan());
            if (bytes.Length < target.Length) throw new ArgumentException($"SetPixelData: not enough data for mip level {mipLevel} ({bytes.Length} bytes given, {target.Length} needed)");
            bytes.Slice(0, target.Length).CopyTo(target);
        }

        // Apply uploads nothing (there is no GPU); it builds the mip levels by a 2x2 box filter when asked.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!_readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            if (updateMipmaps)
                for (int mip = 1; mip < _mips; mip++) BoxFilter(Level(mip - 1), LevelWidth(mip - 1), LevelHeight(mip - 1), Level(mip), LevelWidth(mip), LevelHeight(mip));
            if (makeNoLongerReadable) _readable = false;
        }

        static void BoxFilter(Color32[] src, int sw, int sh, Color32[] dst, int dw, int dh)
        {
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    int x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1), y0 = Math.Min(2 * y, sh - 1), y1 = Math.Min(2 * y + 1, sh - 1);
                    Color32 a = src[y0 * sw + x0], b = src[y0 * sw + x1], c = src[y1 * sw + x0], d = src[y1 * sw + x1];
                    dst[y * dw + x] = new Color32((byte)((a.r + b.r + c.r + d.r + 2) / 4), (byte)((a.g + b.g + c.g + d.g + 2) / 4),
                        (byte)((a.b + b.b + c.b + d.b + 2) / 4), (byte)((a.a + b.a + c.a + d.a + 2) / 4));
                }
        }

        // Copies a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture (there is no screen to read).");
            var src = rt.Level(0);
            var dst = Readable(0);
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= _width || ty >= _height || fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height) continue;
                    dst[ty * _width + tx] = src[fy * rt.width + fx];
                }
            if (recalculateMipMaps) for (int mip = 1; mip < _mips; mip++) BoxFilter(Level(mip - 1), LevelWidth(mip - 1), LevelHeight(mip - 1), Level(mip), LevelWidth(mip), LevelHeight(mip));
        }

        internal void Load(int width, int height, Color32[] pixels, bool markNonReadable)
        {
            Init(width, height, _mips > 1);
            format = TextureFormat.RGBA32;
            _readable = true;
            Array.Copy(pixels, Level(0), pixels.Length);
            Apply(true, markNonReadable);
        }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor _desc;
        bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = readWrite != RenderTextureReadWrite.Linear }) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            _desc = desc;
            _width = desc.width; _height = desc.height;
            graphicsFormat = desc.graphicsFormat;
        }

        public static RenderTexture active { get; set; }
        public bool sRGB => _desc.sRGB;
        public bool useMipMap { get => _desc.useMipMap; set => _desc.useMipMap = value; }
        public override int mipmapCount => !_desc.useMipMap ? 1 : _desc.mipCount > 0 ? Math.Min(_desc.mipCount, FullChain(_width, _height)) : FullChain(_width, _height);

        /// <summary>
        /// Create always returns true here and only allocates the pixel arrays, where Unity returns
        /// false when the texture cannot be made.
        /// </summary>
        public bool Create() { _created = true; Level(0); return true; }
        public void Release() { _created = false; Free(); }
        public bool IsCreated() => _created;
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; mipCount = -1; useMipMap = false; autoGenerateMips = true;
            sRGB = colorFormat == GraphicsFormat.R8G8B8A8_SRGB;
        }
        /// <summary>
        /// The colour format argument is ignored in this stub and the descriptor is always
        /// R8G8B8A8_SRGB, unlike Unity, which maps the RenderTextureFormat to its matching graphics
        /// format.
        /// </summary>
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
            : this(width, height, GraphicsFormat.R8G8B8A8_SRGB, depthBufferBits) { }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public int mipCount { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// The full overload below keeps neither extrude nor meshType, so they have no effect in
        /// this stub, while Unity uses them to build the sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        // pivot is given normalised and kept in pixels, as Unity's Sprite.pivot reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader with that name in this stub, unlike Unity, which returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { if (source is null) return; shader = source.shader; mainTexture = source.mainTexture; color = source.color; name = source.name; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// SetPass always returns true and sets nothing, unlike Unity, which returns false when the
        /// pass cannot be used.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Font : Object
    {
        public Font() { }
    }

    public static class Graphics
    {
        // Copies a region of one mip level into another texture's mip level, the pixels as they are.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (srcElement != 0 || dstElement != 0) throw new ArgumentException("CopyTexture: only element 0 of a 2D texture exists");
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.LevelWidth(srcMip) || srcY + srcHeight > src.LevelHeight(srcMip)
                || dstX < 0 || dstY < 0 || dstX + srcWidth > dst.LevelWidth(dstMip) || dstY + srcHeight > dst.LevelHeight(dstMip))
                throw new ArgumentException($"CopyTexture: region ({srcX},{srcY} {srcWidth}x{srcHeight}) to ({dstX},{dstY}) is out of bounds (src mip {srcMip}, dst mip {dstMip})");
            Color32[] from = src.Level(srcMip), to = dst.Level(dstMip);
            int sw = src.LevelWidth(srcMip), dw = dst.LevelWidth(dstMip);
            for (int row = 0; row < srcHeight; row++)
                Array.Copy(from, (srcY + row) * sw + srcX, to, (dstY + row) * dw + dstX, srcWidth);
        }
    }

    // Immediate-mode drawing with no renderer: Clear really clears the active render texture; the rest
    // keeps state and draws nothing.
    public static class GL
    {
        public const int QUADS = 7;
        public static bool sRGBWrite { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
        /// <summary>
        /// The depth arguments are ignored and, with no active render texture, nothing is cleared,
        /// where Unity clears the screen.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) Array.Fill(RenderTexture.active.Level(0), (Color32)backgroundColor);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable");
            return Encode(MemoryMarshal.AsBytes(tex.Level(0).AsSpan()), tex.width, tex.height, tex.width * 4);
        }

        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (format != GraphicsFormat.R8G8B8A8_SRGB && format != GraphicsFormat.R8G8B8A8_UNorm) throw new ArgumentException("EncodeArrayToPNG: unsupported format " + format);
            ReadOnlySpan<byte> bytes = array switch
            {
                Color32[] c => MemoryMarshal.AsBytes(c.AsSpan()),
                byte[] b => b,
                _ => throw new ArgumentException("EncodeArrayToPNG: unsupported array type " + array.GetType()),
            };
            int stride = rowBytes == 0 ? (int)width * 4 : (int)rowBytes;
            if (bytes.Length < stride * ((int)height - 1) + (int)width * 4) throw new ArgumentException("EncodeArrayToPNG: array too small");
            return Encode(bytes, (int)width, (int)height, stride);
        }

        // Row 0 of the data is the bottom row; PNG stores the top row first.
        static byte[] Encode(ReadOnlySpan<byte> rgba, int width, int height, int stride)
        {
            var png = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
            {
                int row = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = row + x * 4;
                    png.SetPixel(new Pixel(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3], false), x, height - 1 - y);
                }
            }
            return png.Save();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG data is read here: anything Png.Open rejects, JPG included, gives false, unlike
        /// Unity's LoadImage, which also decodes JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            int w = png.Width, h = png.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = png.GetPixel(x, h - 1 - y);
                    pixels[y * w + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            tex.Load(w, h, pixels, markNonReadable);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}
