// Stand-in for the engine's textures (see README.md): pixels held on the CPU as float RGBA (row 0 at the bottom),
// stored as their format keeps them; PNG and JPG go through System.Drawing. No colour-space conversion is made.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGFloat = 12, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Data; // null until first written: reads as clear
        internal int m_Channels = 4;
        internal bool m_Bytes; // 8 bits a channel

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }

        internal virtual void Touch() { }

        internal Color[] Pixels()
        {
            Touch();
            if (m_Data == null || m_Data.Length != m_Width * m_Height) m_Data = new Color[m_Width * m_Height];
            return m_Data;
        }

        // What the format keeps of a colour: missing channels read (., 0, 0, 1), 8-bit ones are quantised.
        internal Color Fix(Color c)
        {
            if (m_Channels < 2) c.g = 0f;
            if (m_Channels < 3) c.b = 0f;
            if (m_Channels < 4) c.a = 1f;
            if (m_Bytes)
            {
                c.r = Q(c.r); c.g = Q(c.g); c.b = Q(c.b); c.a = Q(c.a);
            }
            return c;
        }

        static float Q(float v) { return (float)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f) / 255f; }

        internal Color Texel(int x, int y, Color[] data)
        {
            x = Wrap(x, m_Width, wrapModeU);
            y = Wrap(y, m_Height, wrapModeV);
            return data == null ? new Color(0f, 0f, 0f, 0f) : data[y * m_Width + x];
        }

        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return i < 0 ? 0 : i >= n ? n - 1 : i;
            i %= n;
            return i < 0 ? i + n : i;
        }

        // Samples at uv (0..1 over the texture) as the filter mode does.
        internal Color Sample(float u, float v, Color[] data)
        {
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(x + 0.5f), (int)Math.Floor(y + 0.5f), data);
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Lerp(Texel(x0, y0, data), Texel(x0 + 1, y0, data), fx);
            Color b = Lerp(Texel(x0, y0 + 1, data), Texel(x0 + 1, y0 + 1, data), fx);
            return Lerp(a, b, fy);
        }

        static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        internal void Fill(Color c)
        {
            var data = Pixels();
            c = Fix(c);
            for (int i = 0; i < data.Length; i++) data[i] = c;
        }
    }

    public class Texture2D : Texture
    {
        TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored here, so no mip levels exist and no linear
        /// flag is kept; Unity builds a mip chain when asked and marks the texture as linear.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            SetFormat(textureFormat);
        }

        public TextureFormat format { get { return m_Format; } }

        void SetFormat(TextureFormat f)
        {
            m_Format = f;
            m_Channels = f == TextureFormat.RFloat || f == TextureFormat.RHalf ? 1
                : f == TextureFormat.RGFloat || f == TextureFormat.RGHalf ? 2 : f == TextureFormat.RGB24 ? 3 : 4;
            m_Bytes = f == TextureFormat.RGB24 || f == TextureFormat.RGBA32 || f == TextureFormat.ARGB32;
        }

        public Color GetPixel(int x, int y) { return Texel(x, y, m_Data); }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels()[y * m_Width + x] = Fix(color);
        }

        public Color[] GetPixels() { return (Color[])Pixels().Clone(); }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must be width*height of the texture.");
            var data = Pixels();
            for (int i = 0; i < data.Length; i++) data[i] = Fix(colors[i]);
        }

        public void Apply() { Apply(true); }
        public void Apply(bool updateMipmaps) { } // the pixels already are where they are read from

        // Copies the rect (from the bottom left) of RenderTexture.active to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return; // the screen: nothing is drawn there
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            var data = Pixels();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height || fx < 0 || fy < 0 || fx >= src.width || fy >= src.height) continue;
                    data[ty * m_Width + tx] = Fix(src.m_Data == null ? new Color(0f, 0f, 0f, 0f) : src.m_Data[fy * src.width + fx]);
                }
            }
        }

        // Raw data in the texture's format, rows from the bottom.
        public void LoadRawTextureData(byte[] data)
        {
            int size = m_Format == TextureFormat.RFloat || m_Format == TextureFormat.RGFloat || m_Format == TextureFormat.RGBAFloat ? 4
                : m_Format == TextureFormat.RHalf || m_Format == TextureFormat.RGHalf || m_Format == TextureFormat.RGBAHalf ? 2 : 1;
            int bpp = size * m_Channels;
            if (data == null || data.Length < m_Width * m_Height * bpp)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            var pixels = Pixels();
            var ch = new float[4];
            for (int i = 0; i < pixels.Length; i++)
            {
                ch[1] = ch[2] = 0f;
                ch[3] = 1f;
                for (int c = 0; c < m_Channels; c++)
                {
                    int at = i * bpp + c * size;
                    ch[c] = size == 4 ? BitConverter.ToSingle(data, at) : size == 2 ? HalfToFloat(BitConverter.ToUInt16(data, at)) : data[at] / 255f;
                }
                pixels[i] = m_Format == TextureFormat.ARGB32 ? new Color(ch[1], ch[2], ch[3], ch[0]) : new Color(ch[0], ch[1], ch[2], ch[3]);
            }
        }

        static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 31, man = h & 1023;
            double v = exp == 0 ? man * Math.Pow(2, -24) : exp == 31 ? (man == 0 ? double.PositiveInfinity : double.NaN) : (1 + man / 1024.0) * Math.Pow(2, exp - 15);
            return (float)(sign == 1 ? -v : v);
        }

        // Resizes the texture to the PNG or JPG given; false when the bytes are no image.
        public bool LoadImage(byte[] data)
        {
            int w, h;
            bool jpg;
            byte[] bytes;
            try
            {
                using (var bmp = new Bitmap(new MemoryStream(data)))
                {
                    w = bmp.Width;
                    h = bmp.Height;
                    jpg = bmp.RawFormat.Guid == ImageFormat.Jpeg.Guid;
                    bytes = Lock(bmp, ImageLockMode.ReadOnly, null);
                }
            }
            catch (Exception)
            {
                return false;
            }
            m_Width = w;
            m_Height = h;
            SetFormat(jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32);
            var pixels = Pixels();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int at = ((h - 1 - y) * w + x) * 4; // BGRA, top row first
                    pixels[y * w + x] = Fix(new Color(bytes[at + 2] / 255f, bytes[at + 1] / 255f, bytes[at] / 255f, bytes[at + 3] / 255f));
                }
            }
            return true;
        }

        public byte[] EncodeToPNG() { return Encode(ImageFormat.Png, null); }

        public byte[] EncodeToJPG() { return EncodeToJPG(75); }
        public byte[] EncodeToJPG(int quality)
        {
            var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            return Encode(ImageFormat.Jpeg, ps);
        }

        byte[] Encode(ImageFormat format, EncoderParameters ps)
        {
            var bytes = new byte[m_Width * m_Height * 4];
            for (int y = 0; y < m_Height; y++)
            {
                for (int x = 0; x < m_Width; x++)
                {
                    Color c = Texel(x, y, m_Data);
                    int at = ((m_Height - 1 - y) * m_Width + x) * 4;
                    bytes[at] = B(c.b);
                    bytes[at + 1] = B(c.g);
                    bytes[at + 2] = B(c.r);
                    bytes[at + 3] = format == ImageFormat.Jpeg ? (byte)255 : B(c.a);
                }
            }
            // An RGB texture gives an image without alpha, as in the engine.
            using (var bmp = new Bitmap(m_Width, m_Height, m_Channels == 3 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                Lock(bmp, ImageLockMode.WriteOnly, bytes);
                if (ps == null)
                {
                    bmp.Save(ms, format);
                }
                else
                {
                    ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.FormatID == format.Guid);
                    bmp.Save(ms, codec, ps);
                }
                return ms.ToArray();
            }
        }

        static byte B(float v) { return (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f); }

        // Reads (bytes null) or writes a 32bpp bitmap's rows, top row first, with no stride padding.
        static byte[] Lock(Bitmap bmp, ImageLockMode mode, byte[] bytes)
        {
            int w = bmp.Width * 4;
            if (bytes == null) bytes = new byte[w * bmp.Height];
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), mode, PixelFormat.Format32bppArgb);
            for (int y = 0; y < bmp.Height; y++)
            {
                IntPtr row = new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride);
                if (mode == ImageLockMode.ReadOnly) Marshal.Copy(row, bytes, y * w, w);
                else Marshal.Copy(bytes, y * w, row, w);
            }
            bmp.UnlockBits(d);
            return bytes;
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            autoGenerateMips = true;
            sRGB = RenderTexture.DefaultSRGB(colorFormat);
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor m_Desc;
        bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(Desc(width, height, depth, format, readWrite, 1)) { }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }
        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }

        static RenderTextureDescriptor Desc(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var d = new RenderTextureDescriptor(width, height, format, depth) { msaaSamples = antiAliasing };
            if (readWrite != RenderTextureReadWrite.Default) d.sRGB = readWrite == RenderTextureReadWrite.sRGB;
            return d;
        }

        // In a linear-space project the 8-bit formats are sRGB by default.
        internal static bool DefaultSRGB(RenderTextureFormat f) { return f == RenderTextureFormat.ARGB32 || f == RenderTextureFormat.Default; }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor
        {
            get { return m_Desc; }
            set
            {
                m_Desc = value;
                m_Width = value.width;
                m_Height = value.height;
                var f = value.colorFormat;
                m_Channels = f == RenderTextureFormat.RFloat || f == RenderTextureFormat.RHalf || f == RenderTextureFormat.R8 ? 1 : f == RenderTextureFormat.RGFloat ? 2 : 4;
                m_Bytes = f == RenderTextureFormat.ARGB32 || f == RenderTextureFormat.Default || f == RenderTextureFormat.R8;
            }
        }

        public RenderTextureFormat format { get { return m_Desc.colorFormat; } }
        public bool sRGB { get { return m_Desc.sRGB; } }
        public bool autoGenerateMips { get { return m_Desc.autoGenerateMips; } set { m_Desc.autoGenerateMips = value; } }
        public bool useMipMap
        {
            get { return m_Desc.useMipMap; }
            set
            {
                if (m_Created && value != m_Desc.useMipMap) Debug.LogError("Setting mipmap mode of already created render texture is not supported!");
                else m_Desc.useMipMap = value;
            }
        }

        internal override void Touch() { m_Created = true; }
        public bool Create() { m_Created = true; return true; }
        public bool IsCreated() { return m_Created; }
        public void Release() { m_Created = false; m_Data = null; }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return GetTemporary(width, height, depthBuffer, format, readWrite, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            return GetTemporary(Desc(width, height, depthBuffer, format, readWrite, antiAliasing));
        }
        /// <summary>
        /// Each call makes a new texture whose pixels read as clear until written, whereas Unity
        /// may hand back a pooled texture that still holds earlier contents.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { return new RenderTexture(desc) { name = "TempBuffer" }; }

        // No pool: a released temporary gives its pixels up.
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public class Cubemap : Texture
    {
        /// <summary>
        /// The mipChain argument is ignored here and no mip levels are made, unlike Unity.
        /// </summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = m_Height = width;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped, unlike Unity, which keeps it as the sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect }; }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }

        public string text { get; private set; }
    }
}
