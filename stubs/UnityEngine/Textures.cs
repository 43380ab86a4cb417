// Stand-in for the engine's textures (Texture, Texture2D, RenderTexture, TextAsset) and image API
// (ImageConversion, ScreenCapture): sizes and written pixels are kept, and PNGs are real files, so a
// screenshot is a blank image of the right size.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Pixel layouts of a texture.</summary>
    public enum TextureFormat { RGBA32, RFloat }

    /// <summary>What sampling does past a texture's edge.</summary>
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>How a texture is sampled between pixels.</summary>
    public enum FilterMode { Bilinear, Trilinear }

    /// <summary>Pixel layouts of a render texture.</summary>
    public enum RenderTextureFormat { R8 }

    /// <summary>Colour space of a render texture.</summary>
    public enum RenderTextureReadWrite { Linear }

    /// <summary>Base of every texture: a size and sampling settings.</summary>
    public class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public int width { get; internal set; }
        /// <summary>Height in pixels.</summary>
        public int height { get; internal set; }
        /// <summary>Anisotropic filtering level.</summary>
        public int anisoLevel { get; set; } = 1;
        /// <summary>Sampling between pixels.</summary>
        public FilterMode filterMode { get; set; }
        /// <summary>Sampling past the edge.</summary>
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A picture in memory; written pixels are kept until Apply makes it unreadable.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D _white, _gray;

        // Rows from the bottom, as the engine stores them; null until a pixel is written.
        Color32[] _pixels;

        /// <summary>An RGBA texture with mipmaps.</summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>A texture in the given layout.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>A texture in the given layout and colour space.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>A shared small white texture.</summary>
        public static Texture2D whiteTexture => _white != null ? _white : _white = Solid(new Color32(255, 255, 255, 255));

        /// <summary>A shared small grey texture.</summary>
        public static Texture2D grayTexture => _gray != null ? _gray : _gray = Solid(new Color32(128, 128, 128, 255));

        static Texture2D Solid(Color32 c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels32(new[] { c, c, c, c, c, c, c, c, c, c, c, c, c, c, c, c });
            return t;
        }

        Color32[] Pixels() => _pixels ??= new Color32[width * height];

        /// <summary>Sets one pixel (y counts from the bottom).</summary>
        public void SetPixel(int x, int y, Color c) => Pixels()[y * width + x] = c;

        /// <summary>Sets every pixel.</summary>
        public void SetPixels(Color[] c)
        {
            var p = Pixels();
            for (var i = 0; i < p.Length && i < c.Length; i++) p[i] = c[i];
        }

        /// <summary>Sets every pixel.</summary>
        public void SetPixels32(Color32[] c) => _pixels = (Color32[])c.Clone();

        /// <summary>Nothing to upload.</summary>
        public void Apply() { }

        /// <summary>Nothing to upload; makeNoLongerReadable drops the kept pixels, as the engine frees its copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _pixels = null; }

        // The pixels as RGBA bytes, rows from the bottom; blank when none were written.
        internal byte[] Bytes()
        {
            var b = new byte[width * height * 4];
            if (_pixels != null)
                for (var i = 0; i < _pixels.Length; i++)
                {
                    b[i * 4] = _pixels[i].r; b[i * 4 + 1] = _pixels[i].g; b[i * 4 + 2] = _pixels[i].b; b[i * 4 + 3] = _pixels[i].a;
                }
            return b;
        }
    }

    /// <summary>A texture a camera can draw into; only its size is kept.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>A render texture of the given size and layout.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        RenderTexture(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Samples per pixel.</summary>
        public int antiAliasing { get; set; } = 1;
        /// <summary>Whether mipmaps are made on their own.</summary>
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>Whether it has mipmaps.</summary>
        public bool useMipMap { get; set; }

        /// <summary>Nothing to make; true.</summary>
        public bool Create() => true;

        /// <summary>A new render texture of the given size.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height);

        /// <summary>No-op.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    /// <summary>Text from an asset; none ship, so none are ever loaded.</summary>
    public class TextAsset : Object
    {
        /// <summary>The text.</summary>
        public string text { get; internal set; } = "";
    }

    /// <summary>Screen capture; the screen here is blank.</summary>
    public static class ScreenCapture
    {
        /// <summary>A blank texture the size of the screen.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    /// <summary>Image encoding: real PNG files (8-bit RGBA, no filtering), safe from any thread.</summary>
    public static class ImageConversion
    {
        static readonly uint[] _crcTable = MakeCrcTable();

        /// <summary>PNG bytes of a texture's pixels.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Png(tex.Bytes(), tex.width, tex.height, tex.width * 4);

        /// <summary>PNG bytes of raw 4-byte pixels (rows from the bottom), such as a readback gives.</summary>
        public static byte[] EncodeArrayToPNG(Array array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var src = new byte[Buffer.ByteLength(array)];
            Buffer.BlockCopy(array, 0, src, 0, src.Length);
            return Png(src, (int)width, (int)height, rowBytes == 0 ? (int)width * 4 : (int)rowBytes);
        }

        static byte[] Png(byte[] rgba, int w, int h, int stride)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                // Each row starts with filter type 0; the bottom row comes last in a PNG.
                for (var y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(rgba, y * stride, w * 4);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var head = new byte[13];
            BigEndian(head, 0, (uint)w);
            BigEndian(head, 4, (uint)h);
            head[8] = 8;  // bits per channel
            head[9] = 6;  // colour type RGBA
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            for (var i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            // The CRC covers the type and the data.
            BigEndian(b, 8 + data.Length, Crc32(b, 4, 4 + data.Length));
            s.Write(b);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        /// <summary>The CRC-32 that PNG uses.</summary>
        internal static uint Crc32(byte[] b, int start, int count)
        {
            var c = 0xFFFFFFFFu;
            for (var i = start; i < start + count; i++) c = _crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }
}
