// Stand-in for Unity's engine: textures keep their pixels; PNG reading and writing is handed to
// StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>An RGB24 texture has no alpha channel: every pixel is stored fully opaque.</summary>
        readonly bool opaque;
        static Texture2D white;

        /// <summary>A 4x4 white texture, as Unity's.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4);
                white.Fill(0, 0, 4, 4, Color.white);
                return white;
            }
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            pixels = new Color[this.width * this.height];
            opaque = textureFormat == TextureFormat.RGB24;
            if (opaque) Array.Fill(pixels, Color.black);
        }

        Color Stored(Color c) => opaque ? new Color(c.r, c.g, c.b, 1f) : c;

        /// <summary>Row 0 is the bottom row, as in Unity.</summary>
        public Color GetPixel(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? Mod(x, width) : Math.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? Mod(y, height) : Math.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        static int Mod(int a, int n) => ((a % n) + n) % n;

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float tx = x - x0, ty = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Stored(color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }

        /// <summary>Copies the source rectangle of RenderTexture.active (or the screen) here. Nothing is drawn, so both are one plain colour.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color c = RenderTexture.active != null ? RenderTexture.active.color : Camera.ScreenColor();
            // Only the source rectangle's width and height are used here; its x and y are ignored,
            // whereas Unity reads the pixels starting at that position.
            Fill(destX, destY, (int)source.width, (int)source.height, c);
        }

        internal void Fill(int x0, int y0, int w, int h, Color c)
        {
            c = Stored(c);
            for (int y = Math.Max(0, y0); y < Math.Min(height, y0 + h); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(width, x0 + w); x++) pixels[y * width + x] = c;
        }

        /// <summary>Pixels are used as they are set; there is no GPU copy to upload.</summary>
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // PNG rows run top to bottom.
                    Color c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = ToByte(c.r); data[i + 1] = ToByte(c.g); data[i + 2] = ToByte(c.b); data[i + 3] = ToByte(c.a);
                }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

        /// <summary>Replaces the texture with the decoded PNG or JPG; false (texture unchanged) when the data is not an image.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width;
            height = image.Height;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            return true;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }
}
