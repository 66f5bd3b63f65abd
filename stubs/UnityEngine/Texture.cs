// Stand-in for the Unity engine: textures and render textures holding real pixels, Graphics.Blit,
// sprites, PNG encoding, materials and shaders, the camera (which only clears, there is no
// rasteriser) and lights. Own code, written from what the plug-in and the game stand-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        Vulkan = 21
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public static class SystemInfo
    {
        /// <summary>A device is reported, so the plug-in's texture work runs.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    /// <summary>Base of the textures: width x height colours, row 0 at the bottom.</summary>
    public class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color[w * h];
        }

        private Color Texel(int x, int y)
        {
            bool repeat = wrapMode == TextureWrapMode.Repeat;
            x = repeat ? (x % width + width) % width : Mathf.Clamp(x, 0, width - 1);
            y = repeat ? (y % height + height) % height : Mathf.Clamp(y, 0, height - 1);
            return m_pixels[y * width + x];
        }

        /// <summary>Bilinear sample at (u, v), texel centres at half-pixels, wrapped by wrapMode.</summary>
        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            Color bottom = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), x - x0);
            Color top = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), x - x0);
            return Color.LerpUnclamped(bottom, top, y - y0);
        }

        internal override Object CloneObject()
        {
            Texture copy = (Texture)base.CloneObject();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored. No mip levels are kept, and colours are stored as
        /// given, whereas in Unity the linear flag marks the data as linear rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_white.SetPixels(Array.ConvertAll(new Color[16], c => Color.white));
                }
                return s_white;
            }
        }

        /// <summary>The 8-bit formats keep what 8 bits per channel hold (RGB24 has no alpha).</summary>
        private Color Store(Color c)
        {
            Color stored = (Color32)c;
            stored.a = format == TextureFormat.RGB24 ? 1f : stored.a;
            return stored;
        }

        /// <summary>
        /// Coordinates outside the texture are always clamped here, whereas Unity's GetPixel clamps
        /// or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_pixels[y * width + x] = Store(color);
            }
        }

        public Color GetPixelBilinear(float u, float v) => Sample(u, v);

        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds.");
            }
            Color[] result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(m_pixels, (y + row) * width + x, result, row * blockWidth, blockWidth);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_pixels.Length)
            {
                throw new ArgumentException("SetPixels needs width * height colours.");
            }
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Store(colors[i]);
            }
        }

        public Color32[] GetPixels32() => Array.ConvertAll(m_pixels, c => (Color32)c);

        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));

        /// <summary>Pixels are always on the CPU here, so there is nothing to upload.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs RenderTexture.active (there is no screen).");
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            for (int row = 0; row < Mathf.RoundToInt(source.height); row++)
            {
                for (int col = 0; col < Mathf.RoundToInt(source.width); col++)
                {
                    if (sx + col >= 0 && sy + row >= 0 && sx + col < active.width && sy + row < active.height)
                    {
                        SetPixel(destX + col, destY + row, active.m_pixels[(sy + row) * active.width + sx + col]);
                    }
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are ignored. Every render texture holds plain Color pixels, width x
        /// height of them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            Allocate(width, height);
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Unity keeps a pool and hands back a released buffer of matching size. Here each call
        /// allocates a new texture and ReleaseTemporary does nothing, so nothing is reused.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into dest, resampled bilinearly when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity blits to the screen when dest is null. Here dest must be a texture.
            bool same = source.width == dest.width && source.height == dest.height;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.m_pixels[y * dest.width + x] = same ? source.m_pixels[y * source.width + x]
                        : source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        /// <summary>Pivot in pixels, as Unity keeps it.</summary>
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        /// <summary>RGBA 8-bit PNG, top row first, in one zlib-wrapped deflate stream.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, k = 0;
            byte[] raw = new byte[(w * 4 + 1) * h];
            for (int y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_pixels[y * w + x];
                    raw[k++] = c.r;
                    raw[k++] = c.g;
                    raw[k++] = c.b;
                    raw[k++] = c.a;
                }
            }
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            uint a = 1, b = 0;
            foreach (byte value in raw)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            WriteUInt(zlib, (b << 16) | a);

            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            MemoryStream header = new MemoryStream();
            WriteUInt(header, (uint)w);
            WriteUInt(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteUInt(Stream stream, uint value)
        {
            for (int shift = 24; shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(value >> shift));
            }
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] chunk = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 0);
            data.CopyTo(chunk, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte value in chunk)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            WriteUInt(png, (uint)data.Length);
            png.Write(chunk, 0, chunk.Length);
            WriteUInt(png, ~crc);
        }
    }

    /// <summary>A shader is known by its name only.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Unity's Shader.Find returns null for a name it does not know. Here any name, even a
        /// misspelt one, yields a shader, so a null check after Find never fires.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                s_shaders[name] = shader = new Shader { name = name };
            }
            return shader;
        }
    }

    /// <summary>A bag of named colours, floats and textures. Every shader declares the common
    /// Standard properties (_Color white, _MainTex, _BumpMap, _Metallic, _Glossiness).</summary>
    public class Material : Object
    {
        private static Material s_default;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_colors["_Color"] = Color.white;
            m_floats["_Metallic"] = 0f;
            m_floats["_Glossiness"] = 0.5f;
            m_textures["_MainTex"] = null;
            m_textures["_BumpMap"] = null;
        }

        public Material(Material source)
        {
            m_name = source.m_name;
            shader = source.shader;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }

        internal static Material Default => s_default ?? (s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color value) ? value : default;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture value) ? value : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;

        internal override Object CloneObject() => new Material(this);
    }

    /// <summary>Camera settings; Render only clears the target texture to the background colour.</summary>
    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
            // Skybox clears to backgroundColor just as SolidColor does, since no skybox is drawn.
            // With no targetTexture nothing happens, whereas Unity would render to the screen.
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
            {
                for (int i = 0; i < targetTexture.m_pixels.Length; i++)
                {
                    targetTexture.m_pixels[i] = backgroundColor;
                }
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}
