// Stand-in for the Unity engine: textures and sprites as plain data. Nothing is drawn; a texture
// keeps the pixels it is given; art the game loads is a blank placeholder. Nothing here is Unity's
// own code.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get; set; } = 1;
        public virtual int height { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;

        public Texture2D() { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>A 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    white.SetPixels32(px);
                }
                return white;
            }
        }

        /// <summary>Rows from the bottom up; a texture never given pixels is clear.</summary>
        public Color32[] GetPixels32() => (Color32[])(pixels ?? new Color32[width * height]).Clone();

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public void SetPixels(Color[] colors)
        {
            pixels = new Color32[colors.Length];
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Copies a block of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            if (pixels == null) pixels = new Color32[width * height];
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>Sprites made here are never packed into an atlas.</summary>
        public bool packed => false;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    /// <summary>A render target as plain pixels (what Graphics.Blit copies into).</summary>
    public class RenderTexture : Texture
    {
        internal Color32[] pixels;

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, pixels = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Fills the target from the part of the source given by scale and offset (in UVs), nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            Color32[] src = (source as Texture2D)?.GetPixels32();
            if (src == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Mathf.Clamp((int)((offset.x + scale.x * (x + 0.5f) / dest.width) * source.width), 0, source.width - 1);
                    int sy = Mathf.Clamp((int)((offset.y + scale.y * (y + 0.5f) / dest.height) * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = src[sy * source.width + sx];
                }
        }
    }
}
