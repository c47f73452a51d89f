// Stand-in for Unity's textures: Texture, Texture2D (CPU pixels, row 0 at the bottom, readable flag),
// RenderTexture with GetTemporary/active, Graphics.Blit, and Sprite.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Every texture holds a plain Color32 array whatever format, mip or linear argument it is
    /// given, so an Alpha8 texture keeps full colour where Unity keeps alpha only, and nothing is
    /// uploaded to a GPU.
    /// </summary>
    public enum TextureFormat { Alpha8, RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear }

    public class Texture : Object
    {
        // Pixel rows run from the bottom row up, width * height entries.
        internal Color32[] Pixels = new Color32[0];
        internal int W, H;

        public int width => W;
        public int height => H;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            W = w;
            H = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Allocate(width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(_white.Pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // Out-of-range coordinates repeat or clamp by wrapMode.
        private int Index(int x, int y) => Wrap(y, H) * W + Wrap(x, W);
        private int Wrap(int c, int size) =>
            wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(c, 0, size - 1) : (c % size + size) % size;

        public void SetPixel(int x, int y, Color color) { CheckReadable(); Pixels[Index(x, y)] = color; }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])Pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != Pixels.Length)
                throw new ArgumentException("SetPixels32 needs exactly width * height colors.");
            Array.Copy(colors, Pixels, colors.Length);
        }

        /// <summary>Uploads the pixels; with makeNoLongerReadable the CPU copy is gone afterwards.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Resizes to a fresh, cleared, readable pixel buffer.</summary>
        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            isReadable = true;
            return true;
        }

        /// <summary>Copies a block of RenderTexture.active (bottom-left origin) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new UnityException("ReadPixels needs an active RenderTexture.");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx >= 0 && ry >= 0 && rx < rt.W && ry < rt.H && dx >= 0 && dy >= 0 && dx < W && dy < H)
                        Pixels[dy * W + dx] = rt.Pixels[ry * rt.W + rx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) => Allocate(width, height);

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call allocates a fresh texture and ReleaseTemporary destroys it at once, where
        /// Unity pools temporary render textures for reuse; the depth, format and read-write
        /// arguments are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws <paramref name="source"/> over all of <paramref name="dest"/> (nearest texel, raw bytes: no
        /// colour-space conversion) and leaves dest as the active render target, as Unity does. Readability
        /// does not matter: this is the GPU's copy.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.H; y++)
                for (int x = 0; x < dest.W; x++)
                    dest.Pixels[y * dest.W + x] =
                        source.Pixels[(2 * y + 1) * source.H / (2 * dest.H) * source.W + (2 * x + 1) * source.W / (2 * dest.W)];
            RenderTexture.active = dest;
        }
    }

    public class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect };
    }
}
