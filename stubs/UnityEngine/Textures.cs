// Stand-in for the game engine: textures that hold their pixels, render textures, Blit, PNG in and out, sprites.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        // Rows run bottom to top, as the engine stores them: pixel (0, 0) is the lower left.
        [NonSerialized] internal Color32[] m_pixels = new Color32[0];
        internal int m_width, m_height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public int width => m_width;
        public int height => m_height;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
        public virtual bool isReadable => true;

        internal void Resize(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }

        // Nearest texel at a normalised position, for copies between sizes.
        internal Color32 Sample(float u, float v)
        {
            int x = Mathf.Clamp((int)(u * m_width), 0, m_width - 1);
            int y = Mathf.Clamp((int)(v * m_height), 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }

        internal override Object CloneAsset()
        {
            var t = (Texture)base.CloneAsset();
            t.m_pixels = (Color32[])m_pixels.Clone();
            return t;
        }
    }

    public partial class Texture2D : Texture
    {
        [NonSerialized] private bool m_readable = true;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format;
            Resize(width, height);
        }

        public override bool isReadable => m_readable;

        private void Readable()
        {
            if (!m_readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32() { Readable(); return (Color32[])m_pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        // Uploading changes nothing here; no longer readable keeps the pixels for Blit only.
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Readable();
            if (makeNoLongerReadable) m_readable = false;
        }

        // Copies from the active render texture; its rect is in that texture's pixels, from the lower left.
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        /// <summary>
        /// Source or destination pixels out of range are skipped silently here, where Unity reports
        /// reading out of bounds.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new UnityException("ReadPixels needs an active RenderTexture here: there is no screen.");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.m_width || sy >= rt.m_height || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.m_width + sx];
                }
            }
        }

        internal void LoadRgba(byte[] rgba, int w, int h, bool flip)
        {
            Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int row = flip ? h - 1 - y : y;
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    m_pixels[row * w + x] = new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
                }
            }
        }

        internal static byte[] ToBytes(Color32[] px)
        {
            var b = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            {
                b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a;
            }
            return b;
        }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth;
            this.format = format;
            Resize(width, height);
        }

        /// <summary>
        /// The pixels already exist from the constructor, so nothing is allocated and this always
        /// returns true.
        /// </summary>
        public bool Create() => true;

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        /// <summary>
        /// The pool is matched on size and format only, unlike Unity, whose pool also keys on depth
        /// and read-write mode. Released textures stay in the pool for good, where Unity frees
        /// temporaries left unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < s_free.Count; i++)
            {
                RenderTexture rt = s_free[i];
                if (rt.m_width == width && rt.m_height == height && rt.format == format && Alive(rt))
                {
                    s_free.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depth, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !s_free.Contains(temp)) s_free.Add(temp); }
    }

    public static partial class Graphics
    {
        // Copies the source's pixels, readable or not, scaled to the target by nearest texel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) return;
            RenderTexture dst = dest ?? RenderTexture.active;
            if (dst == null) return;
            if (source.m_width == dst.m_width && source.m_height == dst.m_height)
            {
                Array.Copy(source.m_pixels, dst.m_pixels, dst.m_pixels.Length);
                return;
            }
            for (int y = 0; y < dst.m_height; y++)
            {
                for (int x = 0; x < dst.m_width; x++)
                {
                    dst.m_pixels[y * dst.m_width + x] = source.Sample((x + 0.5f) / dst.m_width, (y + 0.5f) / dst.m_height);
                }
            }
        }
        /// <summary>
        /// The material is ignored and a plain copy is made, where Unity draws the source through
        /// the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
    }

    public static partial class ImageConversion
    {
        // PNG (or any format the decoder reads) into the texture, resized to the picture.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// The format property is left as it was, where Unity changes the texture's format to match
        /// the loaded image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.LoadRgba(img.Data, img.Width, img.Height, true);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new UnityException("Texture '" + tex.name + "' is not readable.");
            int w = tex.m_width, h = tex.m_height;
            var flipped = new Color32[w * h];
            for (int y = 0; y < h; y++) Array.Copy(tex.m_pixels, y * w, flipped, (h - 1 - y) * w, w);
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(Texture2D.ToBytes(flipped), w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // In pixels from the rect's lower left.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);
        // The pivot is given as a share of the rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name,
            };
        }
    }
}
