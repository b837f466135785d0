// Stand-in for Unity's textures, sprites and fonts: a Texture2D holds its pixels, a Sprite
// its texture and rectangle. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// The mipChain argument is ignored: only one level of pixels is kept, where Unity would
        /// also allocate mipmap levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels.");
            pixels = (Color[])colors.Clone();
        }

        // Rows run bottom up.
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        // The pixels stay here for the host to read; a texture made unreadable takes no more writes.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }
}
