// Stand-in for the Unity engine (UnityEngine): textures with real pixels (rows bottom-up), sprites and render textures.
using System;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC7 = 25, RG16 = 62, R8 = 63
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int _width, _height;
        // Pixel storage: row y starts at y * width, row 0 is the bottom row, as in Unity.
        internal Color[] _pixels = Array.Empty<Color>();

        public virtual int width { get => _width; set => throw new NotSupportedException("width can't be set on this texture"); }
        public virtual int height { get => _height; set => throw new NotSupportedException("height can't be set on this texture"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int w, int h)
        {
            _width = w;
            _height = h;
            _pixels = new Color[Math.Max(0, w) * Math.Max(0, h)];
        }

        internal int Index(int x, int y)
        {
            x = Wrap(x, _width);
            y = Wrap(y, _height);
            return y * _width + x;
        }

        int Wrap(int v, int size) => wrapMode switch
        {
            TextureWrapMode.Repeat => (v % size + size) % size,
            TextureWrapMode.Mirror => MirrorIndex(v, size),
            _ => Math.Clamp(v, 0, size - 1),
        };

        static int MirrorIndex(int v, int size)
        {
            int period = size * 2;
            int m = (v % period + period) % period;
            return m < size ? m : period - 1 - m;
        }

        internal Color ReadPixel(int x, int y) => _pixels[Index(x, y)];
    }

    public class Texture2D : Texture
    {
        TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored, so only one level of pixels is ever kept; in Unity,
        /// mipChain set to true allocates the further mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _format = textureFormat;
            Allocate(width, height);
        }

        // 8-bit formats keep what fits in a byte per channel; float formats keep the value.
        Color Store(Color c)
        {
            switch (_format)
            {
                case TextureFormat.RHalf: case TextureFormat.RGHalf: case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat: case TextureFormat.RGFloat: case TextureFormat.RGBAFloat:
                    return c;
            }
            Color q = (Color)(Color32)c;
            if (_format == TextureFormat.RGB24 || _format == TextureFormat.RGB565) q.a = 1f;
            return q;
        }

        public Color GetPixel(int x, int y) => ReadPixel(x, y);

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel = 0)
        {
            if (x < 0 || y < 0 || x + blockWidth > _width || y + blockHeight > _height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(_pixels, (y + row) * _width + x, result, row * blockWidth, blockWidth);
            return result;
        }

        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = Store(color);
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>
        /// Empty here because reads go straight to the pixel array; in Unity, Apply uploads the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            _format = format;
            Allocate(width, height);
            return true;
        }

        // Decodes PNG/JPG/etc. into RGBA; the file's top row becomes the last row here.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, so the pixels stay readable; in Unity, true frees the
            // CPU copy after upload.
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            Reinitialize(img.Width, img.Height, TextureFormat.RGBA32, false);
            var src = img.Data;
            for (int y = 0; y < img.Height; y++)
            {
                int srcRow = (img.Height - 1 - y) * img.Width * 4;
                for (int x = 0; x < img.Width; x++)
                {
                    int i = srcRow + x * 4;
                    _pixels[y * img.Width + x] = new Color32(src[i], src[i + 1], src[i + 2], src[i + 3]);
                }
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height)
        {
            Allocate(width, height);
        }

        public override int width { get => _width; set => Resize(value, _height); }
        public override int height { get => _height; set => Resize(_width, value); }

        void Resize(int w, int h)
        {
            var old = _pixels;
            int ow = _width, oh = _height;
            Allocate(w, h);
            for (int y = 0; y < Math.Min(h, oh); y++)
                for (int x = 0; x < Math.Min(w, ow); x++)
                    _pixels[y * w + x] = old[y * ow + x];
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The texture, rect, pivot and pixelsPerUnit are all ignored and an empty sprite comes
        /// back, unlike Unity, which builds a sprite from that region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new();
    }
}
