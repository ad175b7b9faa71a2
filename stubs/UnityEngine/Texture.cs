// Stand-in for the Unity engine (UnityEngine): Texture, Texture2D (pixels, raw data, mip chain, readability) and Sprite.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4, DXT1 = 10, DXT5 = 12, BGRA32 = 14
    }

    public enum TextureWrapMode
    {
        Repeat, Clamp, Mirror, MirrorOnce
    }

    public enum FilterMode
    {
        Point, Bilinear, Trilinear
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int mipmapCount { get; protected set; } = 1;
        public virtual bool isReadable => false;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        // Every mip level one after another, largest first, laid out in the texture's format.
        private byte[] data;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
            data = new byte[TotalSize()];
        }

        public TextureFormat format { get; }
        public override bool isReadable => readable;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Color32[] pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = new Color32(255, 255, 255, 255);
                    }
                    white.SetPixels32(pixels);
                    white.Apply(false, true);
                }
                return white;
            }
        }

        private bool Compressed => format == TextureFormat.DXT1 || format == TextureFormat.DXT5;
        private const int PixelSize = 4;

        private int LevelSize(int level)
        {
            int w = Math.Max(1, width >> level), h = Math.Max(1, height >> level);
            return Compressed ? ((w + 3) / 4) * ((h + 3) / 4) * (format == TextureFormat.DXT1 ? 8 : 16) : w * h * PixelSize;
        }

        private int TotalSize()
        {
            int total = 0;
            for (int level = 0; level < mipmapCount; level++)
            {
                total += LevelSize(level);
            }
            return total;
        }

        private void CheckReadable()
        {
            if (!readable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }

        private void CheckPixelFormat()
        {
            if (Compressed)
            {
                throw new UnityException("Unsupported texture format - Texture2D::SetPixels32 needs an uncompressed format (" + format + ").");
            }
        }

        public void LoadRawTextureData(byte[] rawData)
        {
            CheckReadable();
            if (rawData.Length < TotalSize())
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            Array.Copy(rawData, data, data.Length);
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return (byte[])data.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckPixelFormat();
            if (colors.Length != width * height)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                Write(i, colors[i]);
            }
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            CheckPixelFormat();
            Color32[] colors = new Color32[width * height];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Read(i);
            }
            return colors;
        }

        // Uploads in Unity; here it rebuilds the mip chain from level 0 and, if asked, drops the CPU copy.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (updateMipmaps && !Compressed)
            {
                int offset = 0;
                for (int level = 1; level < mipmapCount; level++)
                {
                    Downsample(level, offset);
                    offset += LevelSize(level - 1);
                }
            }
            if (makeNoLongerReadable)
            {
                readable = false;
                data = null;
            }
        }

        // Each texel of a level is the average of the 2x2 texels under it one level up.
        private void Downsample(int level, int sourceOffset)
        {
            int sw = Math.Max(1, width >> (level - 1)), sh = Math.Max(1, height >> (level - 1));
            int w = Math.Max(1, width >> level), h = Math.Max(1, height >> level);
            int targetOffset = sourceOffset + LevelSize(level - 1);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int sx = Math.Min(sw - 1, x * 2 + (i & 1)), sy = Math.Min(sh - 1, y * 2 + (i >> 1));
                        Color32 c = Read(sourceOffset / PixelSize + sy * sw + sx);
                        r += c.r;
                        g += c.g;
                        b += c.b;
                        a += c.a;
                    }
                    Write(targetOffset / PixelSize + y * w + x, new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4)));
                }
            }
        }

        // Pixel index over the whole chain. RGBA32 stores r, g, b, a; BGRA32 swaps r and b.
        private Color32 Read(int index)
        {
            int o = index * PixelSize, r = format == TextureFormat.BGRA32 ? 2 : 0;
            return new Color32(data[o + r], data[o + 1], data[o + 2 - r], data[o + 3]);
        }

        private void Write(int index, Color32 c)
        {
            int o = index * PixelSize, r = format == TextureFormat.BGRA32 ? 2 : 0;
            data[o + r] = c.r;
            data[o + 1] = c.g;
            data[o + 2 - r] = c.b;
            data[o + 3] = c.a;
        }

        internal override Object CloneAsset()
        {
            Texture2D copy = (Texture2D)MemberwiseClone();
            copy.ResetIdentity();
            copy.data = data == null ? null : (byte[])data.Clone();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's corner, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // In world units: the rect's size over pixelsPerUnit, centred so the pivot sits at the origin.
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(center, new Vector3(size.x, size.y, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
