// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, Sprite and ImageConversion (Unity is not available here).
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// Holds its pixels in memory, bottom row first as in Unity.
    public partial class Texture2D : Texture
    {
        /// <summary>
        /// Pixels are always kept as Color32, whatever the format; Unity stores data in the given
        /// format, compressed ones such as DXT1 included.
        /// </summary>
        internal Color32[] _pixels;

        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true here, while Unity reports false once Apply was called with
        /// makeNoLongerReadable set.
        /// </summary>
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear flags are ignored; Unity builds mip levels when mipChain is
        /// true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int w, int h)
        {
            this.width = w;
            this.height = h;
            _pixels = new Color32[Math.Max(0, w) * Math.Max(0, h)];
            return true;
        }
        public bool Reinitialize(int w, int h, TextureFormat f, bool hasMipMap) { format = f; return Reinitialize(w, h); }
        public bool Resize(int w, int h) => Reinitialize(w, h);

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }

        public Color GetPixel(int x, int y) => width > 0 && height > 0 ? (Color)_pixels[Index(x, y)] : Color.clear;
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public Color[] GetPixels() => Array.ConvertAll(_pixels, c => (Color)c);
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    _pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }

        /// <summary>
        /// Apply does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Reading back from the GPU: there is no GPU, so the pixels stay as they are.
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        private bool _created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }
        public bool IsCreated() => _created;
        /// <summary>
        /// Always makes a new texture; Unity reuses pooled ones, and ReleaseTemporary, empty here,
        /// returns them to the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// The pivot in pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public SpriteMeshType meshType { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit, meshType = meshType, border = border, name = "",
            };
        }
    }

    /// PNG and JPEG decoding through SixLabors.ImageSharp.
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored; Unity drops the CPU copy of the pixels when it is true.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !(IsPng(data) || IsJpeg(data))) return false;
            try
            {
                using (Image<Rgba32> image = Image.Load<Rgba32>(data))
                {
                    int w = image.Width, h = image.Height;
                    var rgba = new Rgba32[w * h];
                    image.CopyPixelDataTo(rgba);
                    tex.Reinitialize(w, h);
                    // Image rows run top-down; Unity's run bottom-up.
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Rgba32 p = rgba[y * w + x];
                            tex._pixels[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, p.A);
                        }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsPng(byte[] d) => d.Length > 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47;
        private static bool IsJpeg(byte[] d) => d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
    }
}
