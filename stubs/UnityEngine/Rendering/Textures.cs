// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture): sizes, names and settings kept,
// pixels not drawn. A texture loads from a .png in Resources; missing art loads as a blank placeholder.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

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
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        /// <summary>Pixels are not drawn, so they are not kept.</summary>
        public void SetPixels(Color[] colors) { }

        /// <summary>Uploads the pixels to the GPU: nothing to do here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Reads a .png's size from its header; a missing file gives a blank 1x1 placeholder.</summary>
        internal static Texture2D LoadFromFile(string file, string resourcesPath)
        {
            var texture = new Texture2D(1, 1) { name = System.IO.Path.GetFileName(resourcesPath) };
            if (file == null) return texture;
            byte[] head = new byte[24];
            using (var stream = System.IO.File.OpenRead(file)) stream.Read(head, 0, head.Length);
            texture.width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            texture.height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            return texture;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }

        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>Creates the GPU texture: nothing to create here.</summary>
        public bool Create() => true;

        public void Release() { }

        public void GenerateMips() { }
    }
}
