// Stand-in for Unity's Texture, Texture2D and RenderTexture (UnityEngine): real pixel arrays, row 0 at the bottom.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public partial class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU;
        public TextureWrapMode wrapModeV;

        public TextureWrapMode wrapMode
        {
            set { wrapModeU = value; wrapModeV = value; }
        }
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// textureFormat and mipChain are ignored and no mip levels exist, unlike Unity, which
        /// keeps the format and builds mips when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            pixels = new Color32[width * height];
        }

        internal override Object Duplicate()
        {
            var copy = (Texture2D)ShallowCopy();
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }

        static Texture2D white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }

        // Nothing is uploaded; the pixels stay as they are. A texture made unreadable can no longer be read back.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture every copied pixel is all zero here, whereas Unity
            // reads from the screen.
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height) continue;
                    int fx = sx + x, fy = sy + y;
                    Color32 c = default(Color32);
                    if (from != null && fx >= 0 && fy >= 0 && fx < from.width && fy < from.height)
                        c = from.StandInPixels[fy * from.width + fx];
                    pixels[ty * m_Width + tx] = c;
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        Color32[] pixels;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// depth is ignored here, while Unity gives the texture a depth buffer of that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
        }

        public bool IsCreated() => pixels != null;

        public bool Create()
        {
            if (pixels == null) pixels = new Color32[m_Width * m_Height];
            return true;
        }

        // The texture's pixels (row 0 at the bottom), for the stand-ins that paint into it; using it creates it, as in Unity.
        public Color32[] StandInPixels
        {
            get
            {
                Create();
                return pixels;
            }
        }
    }
}
