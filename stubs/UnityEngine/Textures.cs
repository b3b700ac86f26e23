// Stand-in for the Unity engine: textures, sprites, shaders and materials as plain holders (values kept; pixels kept where the code reads them; no drawing).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RGB9e5Float = 22, BC4 = 26, BC5 = 27,
        BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, EAC_R = 41, ETC2_RGB = 45, ETC2_RGBA8 = 47,
        ASTC_4x4 = 48, ASTC_5x5 = 49, ASTC_6x6 = 50, ASTC_8x8 = 51, ASTC_10x10 = 52, ASTC_12x12 = 53, ETC2_RGBA1 = 46, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4Crunched = 64, ETC2_RGBA8Crunched = 65, RG16 = 62, R8 = 63, RGBA64 = 74,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8,
        DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17,
        RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum RenderTextureMemoryless
    {
        None = 0,
        Color = 1,
        Depth = 2,
        MSAA = 4,
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public enum SpritePackingMode
    {
        Tight = 0,
        Rectangle = 1,
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        public virtual Experimental.Rendering.GraphicsFormat graphicsFormat => Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
        public Hash128 imageContentsHash { get; set; }
        public uint updateCount { get; private set; }
        public static int masterTextureLimit { get; set; }
        public static bool allowThreadedTextureCreation { get; set; }
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public void IncrementUpdateCount() => updateCount++;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_MipChain = mipChain;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear, bool createUninitialized) : this(width, height, textureFormat, mipCount > 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized) : this(width, height, textureFormat, mipChain, linear)
        {
        }

        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, Experimental.Rendering.TextureCreationFlags flags) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        private readonly bool m_MipChain;

        public TextureFormat format { get; private set; }

        public override int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1;

        public bool alphaIsTransparency { get; set; }

        public int requestedMipmapLevel { get; set; }

        public bool streamingMipmaps { get; set; }

        public int desiredMipmapLevel => 0;

        public int loadedMipmapLevel => 0;

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            byte[] bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex)).ToArray();
            if (mipLevel == 0) LoadRawTextureData(bytes);
        }

        public void SetPixelData<T>(Unity.Collections.NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
            => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);

        public static Texture2D whiteTexture => Filled(Color.white);

        public static Texture2D blackTexture => Filled(Color.black);

        public static Texture2D grayTexture => Filled(Color.gray);

        public static Texture2D redTexture => Filled(Color.red);

        public static Texture2D normalTexture => Filled(new Color(0.5f, 0.5f, 1f, 0.5f));

        private static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels32(Enumerable.Repeat((Color32)c, 16).ToArray());
            return t;
        }

        private Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height)
                {
                    m_Pixels = new Color32[Math.Max(0, m_Width * m_Height)];
                }

                return m_Pixels;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = null;
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return Pixels[y * m_Width + x];
        }

        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_Width), (int)(v * m_Height));

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels[y * m_Width + x] = color;
        }

        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() => Pixels.Select(p => (Color)p).ToArray();

        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors)
        {
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length && i < colors.Length; i++) p[i] = colors[i];
        }

        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] p = Pixels;
            Array.Copy(colors, p, Math.Min(colors.Length, p.Length));
        }

        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public byte[] GetRawTextureData()
        {
            Color32[] p = Pixels;
            var bytes = new byte[p.Length * 4];
            for (int i = 0; i < p.Length; i++)
            {
                bytes[i * 4] = p[i].r;
                bytes[i * 4 + 1] = p[i].g;
                bytes[i * 4 + 2] = p[i].b;
                bytes[i * 4 + 3] = p[i].a;
            }

            return bytes;
        }

        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
            => new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray(), Unity.Collections.Allocator.None);

        public void LoadRawTextureData(byte[] data)
        {
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length && i * 4 + 3 < data.Length; i++)
            {
                p[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        public void Apply()
        {
            IncrementUpdateCount();
        }

        public void Apply(bool updateMipmaps)
        {
            IncrementUpdateCount();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            IncrementUpdateCount();
        }

        public void Compress(bool highQuality)
        {
        }

        /// <summary>Reads the picture's size from a PNG or JPEG header; the pixels stay blank (no image decoder here).</summary>
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);

        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }

        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);

        public byte[] EncodeToJPG() => ImageConversion.EncodeToPNG(this);

        public byte[] EncodeToJPG(int quality) => ImageConversion.EncodeToPNG(this);

        public static Rect[] GenerateAtlas(Vector2[] sizes, int padding, int atlasMaximumSize, List<Rect> results) => Array.Empty<Rect>();

        public Rect[] PackTextures(Texture2D[] textures, int padding) => PackTextures(textures, padding, 2048);

        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize)
        {
            var rects = new Rect[textures.Length];
            for (int i = 0; i < rects.Length; i++) rects[i] = new Rect(0f, 0f, 1f, 1f);
            return rects;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }

            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                Color32[] pixels;
                try
                {
                    pixels = Png.Decode(data, w, h);
                }
                catch (Exception)
                {
                    return false;
                }

                if (pixels == null)
                {
                    return false;
                }

                tex.Reinitialize(w, h);
                tex.SetPixels32(pixels);
                return true;
            }

            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int length = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        int h = (data[i + 5] << 8) | data[i + 6];
                        int w = (data[i + 7] << 8) | data[i + 8];
                        tex.Reinitialize(w, h);
                        return true;
                    }

                    i += 2 + length;
                }
            }

            return false;
        }

        /// <summary>PNG decoding (8 and 16 bits, grey, RGB, palette, with alpha; not interlaced), bottom row first as textures hold them.</summary>
        private static class Png
        {
            public static Color32[] Decode(byte[] data, int width, int height)
            {
                int pos = 8;
                int bitDepth = 0, colorType = 0, interlace = 0;
                byte[] palette = null, transparency = null;
                var idat = new System.IO.MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (length < 0 || body + length > data.Length) return null;
                    switch (type)
                    {
                        case "IHDR": bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12]; break;
                        case "PLTE": palette = new byte[length]; Array.Copy(data, body, palette, 0, length); break;
                        case "tRNS": transparency = new byte[length]; Array.Copy(data, body, transparency, 0, length); break;
                        case "IDAT": idat.Write(data, body, length); break;
                    }

                    if (type == "IEND") break;
                    pos = body + length + 4;
                }

                if (interlace != 0 || (bitDepth != 8 && bitDepth != 16)) return null;
                int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                if (channels == 0) return null;
                int bytesPerSample = bitDepth / 8;
                int bpp = channels * bytesPerSample;
                int stride = width * bpp;
                var raw = new byte[(stride + 1) * height];
                idat.Position = 0;
                using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return null;
                }

                var prev = new byte[stride];
                var line = new byte[stride];
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    int filter = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int p;
                        switch (filter)
                        {
                            case 1: p = a; break;
                            case 2: p = b; break;
                            case 3: p = (a + b) / 2; break;
                            case 4:
                                int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                                p = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                                break;
                            default: p = 0; break;
                        }

                        line[i] = (byte)(line[i] + p);
                    }

                    int row = height - 1 - y;
                    for (int x = 0; x < width; x++)
                    {
                        int o = x * bpp;
                        byte S(int k) => line[o + k * bytesPerSample];
                        Color32 px;
                        switch (colorType)
                        {
                            case 0: px = new Color32(S(0), S(0), S(0), 255); break;
                            case 2: px = new Color32(S(0), S(1), S(2), 255); break;
                            case 3:
                                int idx = line[o];
                                px = palette != null && idx * 3 + 2 < palette.Length ? new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], transparency != null && idx < transparency.Length ? transparency[idx] : (byte)255) : new Color32(0, 0, 0, 255);
                                break;
                            case 4: px = new Color32(S(0), S(0), S(0), S(1)); break;
                            default: px = new Color32(S(0), S(1), S(2), S(3)); break;
                        }

                        pixels[row * width + x] = px;
                    }

                    byte[] t = prev;
                    prev = line;
                    line = t;
                }

                return pixels;
            }
        }

        /// <summary>A PNG of the texture's size (stored, uncompressed deflate blocks) from the kept pixels.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = Math.Max(1, tex.width), h = Math.Max(1, tex.height);
            Color32[] pixels = tex.GetPixels32();
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = y * w + x < pixels.Length ? pixels[y * w + x] : default;
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }

            byte[] body = raw.ToArray();
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                zs.Write(body, 0, body.Length);
            }

            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, w);
            WriteBE(ihdr, 4, h);
            ihdr[8] = 8;
            ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToPNG(tex);

        public static byte[] EncodeArrayToPNG(Array array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var tex = new Texture2D((int)width, (int)height);
            if (array is byte[] bytes) tex.LoadRawTextureData(bytes);
            else if (array is Color32[] colors) tex.SetPixels32(colors);
            return EncodeToPNG(tex);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => EncodeToPNG(tex);

        private static void WriteBE(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, data.Length);
            s.Write(len, 0, 4);
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(t, 0xFFFFFFFFu);
            crc = Crc(data, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            WriteBE(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        private static uint Crc(byte[] data, uint crc)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }

            return crc;
        }
    }

    public class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain) { m_Width = width; m_Height = height; this.depth = depth; }
        public int depth { get; }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public class Cubemap : Texture
    {
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        private ulong m_U64_0;
        private ulong m_U64_1;

        public Hash128(ulong u64_0, ulong u64_1) { m_U64_0 = u64_0; m_U64_1 = u64_1; }

        public bool isValid => m_U64_0 != 0 || m_U64_1 != 0;

        public static Hash128 Compute(string data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data ?? string.Empty));
                return new Hash128(BitConverter.ToUInt64(h, 0), BitConverter.ToUInt64(h, 8));
            }
        }

        public static Hash128 Parse(string hashString)
        {
            if (string.IsNullOrEmpty(hashString) || hashString.Length < 32) return default;
            return new Hash128(Convert.ToUInt64(hashString.Substring(0, 16), 16), Convert.ToUInt64(hashString.Substring(16, 16), 16));
        }

        public bool Equals(Hash128 other) => m_U64_0 == other.m_U64_0 && m_U64_1 == other.m_U64_1;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => m_U64_0.GetHashCode() ^ m_U64_1.GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
        public override string ToString() => m_U64_0.ToString("x16") + m_U64_1.ToString("x16");
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            volumeDepth = 1;
            sRGB = true;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
            dimension = Rendering.TextureDimension.Tex2D;
            graphicsFormat = default;
            mipCount = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public Rendering.TextureDimension dimension { get; set; }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public RenderTexture(int width, int height, int depth, Experimental.Rendering.GraphicsFormat format) : this(width, height, depth, RenderTextureFormat.Default) { graphicsFormat = format; }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { descriptor = desc; }

        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }

        public static RenderTexture active
        {
            get => s_Active;
            set => s_Active = value;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public new Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB => true;
        public int volumeDepth { get; set; } = 1;
        public RenderTextureMemoryless memorylessMode { get; set; }
        public RenderTextureDescriptor descriptor { get; set; }
        public bool useDynamicScale { get; set; }
        public bool IsCreated() => m_Created;
        private bool m_Created;
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void MarkRestoreExpected() { }
        public void GenerateMips() { }

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, Experimental.Rendering.GraphicsFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public Texture2D associatedAlphaSplitTexture => null;
        public Vector2[] vertices => new[] { new Vector2(0f, 0f), new Vector2(0f, rect.height), new Vector2(rect.width, rect.height), new Vector2(rect.width, 0f) }.Select(v => (v - pivot) / pixelsPerUnit).ToArray();
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f;
                float h = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[] { new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h) };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null)
            {
                return null;
            }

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

        public void OverrideGeometry(Vector2[] vertices, ushort[] triangles) { }
        public int GetPhysicsShapeCount() => 0;
    }
}
