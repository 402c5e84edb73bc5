// Stands in for Unity's textures: Texture, Texture2D (a plain pixel buffer, nothing is uploaded
// anywhere), RenderTexture and their enums. No rendering.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        protected int w, h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A pixel buffer of width × height colours, row 0 at the bottom as in Unity.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; private set; }
        /// <summary>Stand-in: how many times Apply was called (a test can see that the picture was pushed).</summary>
        public int applyCount { get; private set; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative");
            w = width; h = height; format = textureFormat;
            pixels = new Color[width * height];
        }

        int Index(int x, int y)
        {
            // Unity clamps or repeats out-of-range coordinates by the wrap mode.
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? default : pixels[Index(x, y)];
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels: {colors?.Length ?? 0} colours given for {pixels.Length} pixels");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() => applyCount++;
    }
}
