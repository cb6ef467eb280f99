// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture) and GL.Clear: sizes, names,
// formats and settings kept, nothing drawn. A Texture2D keeps the pixels the code gives it (SetPixels,
// SetPixels32, LoadRawTextureData) so it can read them back; a render texture's contents are not kept.
// A texture loads from a .png in Resources (its size read from the header, pixels not decoded); missing art
// loads as a blank placeholder.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }

    public enum RenderTextureFormat { ARGB32 = 0, RGB565 = 4, Default = 7 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        static Texture2D black;

        // What the code wrote: Color32 pixels, or raw bytes from LoadRawTextureData. Null until written.
        Color32[] pixels;
        byte[] raw;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        /// <summary>A shared 4x4 opaque black texture.</summary>
        public static Texture2D blackTexture
        {
            get
            {
                if (black == null)
                {
                    black = new Texture2D(4, 4) { name = "UnityBlack" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
                    black.SetPixels32(px);
                }
                return black;
            }
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors?.Length ?? -1);
            var px = new Color32[colors.Length];
            for (int i = 0; i < colors.Length; i++) px[i] = ToColor32(colors[i]);
            pixels = px;
            raw = null;
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors?.Length ?? -1);
            pixels = (Color32[])colors.Clone();
            raw = null;
        }

        /// <summary>The pixels, bottom row first: those written, else transparent black (a loaded .png is not decoded).</summary>
        public Color32[] GetPixels32()
        {
            if (pixels != null) return (Color32[])pixels.Clone();
            var result = new Color32[Math.Max(0, width * height)];
            if (raw != null && raw.Length >= result.Length * 4)
                for (int i = 0; i < result.Length; i++)
                {
                    int o = i * 4;
                    result[i] = format switch
                    {
                        TextureFormat.BGRA32 => new Color32(raw[o + 2], raw[o + 1], raw[o], raw[o + 3]),
                        TextureFormat.ARGB32 => new Color32(raw[o + 1], raw[o + 2], raw[o + 3], raw[o]),
                        _ => new Color32(raw[o], raw[o + 1], raw[o + 2], raw[o + 3]),
                    };
                }
            return result;
        }

        /// <summary>Copies <paramref name="size"/> bytes of pixel data in the texture's format from native memory.</summary>
        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (data == IntPtr.Zero || size < 0) throw new ArgumentException("LoadRawTextureData: invalid data");
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            raw = bytes;
            pixels = null;
        }

        /// <summary>Uploads the pixels to the GPU: nothing to do here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        static Color32 ToColor32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        void CheckLength(int length)
        {
            if (length != width * height)
                throw new ArgumentException($"Texture2D.SetPixels: size of data to be filled was larger than the texture ({length} for {width}x{height})");
        }

        /// <summary>Reads a .png's size from its header; a missing file gives a blank 1x1 placeholder.</summary>
        internal static Texture2D LoadFromFile(string file, string resourcesPath)
        {
            var texture = new Texture2D(1, 1) { name = System.IO.Path.GetFileName(resourcesPath) };
            if (file == null) return texture;
            byte[] head = new byte[24];
            using (var stream = System.IO.File.OpenRead(file)) stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            texture.width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            texture.height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            return texture;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>The render texture GL calls draw into; null for the screen.</summary>
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>Creates the GPU texture: nothing to create here.</summary>
        public bool Create() => true;

        public void Release() { }

        public void GenerateMips() { }

        internal override void OnDestroyed()
        {
            if (active == this) active = null;
        }
    }

    /// <summary>Stand-in for UnityEngine.GL: immediate-mode drawing, of which the game clears a render texture.</summary>
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }
}
