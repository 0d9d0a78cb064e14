// Stand-in for Unity's Texture, Texture2D, RenderTexture, Graphics.Blit, ImageConversion.EncodeToPNG,
// Sprite, Font and GraphicsFormatUtility: only the members the plugin calls. Pixels are kept for
// real, row-major y*w+x with row 0 at v = 0; Blit resamples bilinearly to any size; EncodeToPNG
// writes a real PNG file (top row first, so it shows upright).
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering {
  public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }

  public static class GraphicsFormatUtility {
    public static bool IsSRGBFormat(GraphicsFormat format) => format == GraphicsFormat.R8G8B8A8_SRGB;
  }
}

namespace UnityEngine {
  public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
  public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
  public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
  public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

  public class Sprite : Object { }
  public class Font : Object { }

  public class Texture : Object {
    internal Color32[] Pixels = new Color32[0];
    internal int W, H;
    public int width => W;
    public int height => H;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public GraphicsFormat graphicsFormat { get; protected set; } = GraphicsFormat.R8G8B8A8_SRGB;

    internal void Allocate(int w, int h) {
      if (w <= 0 || h <= 0) throw new ArgumentException("Texture size must be positive.");
      W = w; H = h;
      Pixels = new Color32[w * h];
    }

    internal override Object CloneAsset() {
      Texture copy = (Texture)base.CloneAsset();
      copy.Pixels = (Color32[])Pixels.Clone();
      return copy;
    }
  }

  public class Texture2D : Texture {
    private static Texture2D _white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

    /// <summary>
    /// mipChain is ignored and no mip levels are kept; only the full-size pixels exist.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
      Allocate(width, height);
      format = textureFormat;
      graphicsFormat = linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
      name = "";
    }

    public TextureFormat format { get; }
    public bool isReadable { get; private set; } = true;

    // Unity's built-in 4×4 white texture.
    public static Texture2D whiteTexture {
      get {
        if (_white == null) {
          _white = new Texture2D(4, 4) { name = "UnityWhite" };
          for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = new Color32(255, 255, 255, 255);
        }
        return _white;
      }
    }

    public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

    public void SetPixels32(Color32[] colors) {
      if (colors == null || colors.Length < Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
      Array.Copy(colors, Pixels, Pixels.Length);
    }

    public Color[] GetPixels() {
      Color[] c = new Color[Pixels.Length];
      for (int i = 0; i < c.Length; i++) c[i] = Pixels[i];
      return c;
    }

    public void SetPixels(Color[] colors) {
      if (colors == null || colors.Length < Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
      for (int i = 0; i < Pixels.Length; i++) Pixels[i] = colors[i];
    }

    /// <summary>
    /// Empty here, while Unity uploads the pixel array to the GPU; in this stub the pixels written
    /// are already the ones Blit and EncodeToPNG read.
    /// </summary>
    public void Apply() { }
    /// <summary>
    /// Only the flag changes; GetPixels and GetPixels32 still return data afterwards, whereas Unity
    /// throws on a texture that is no longer readable.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

    // Copies the given rectangle of RenderTexture.active to (destX, destY); nothing happens without one.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) {
      RenderTexture rt = RenderTexture.active;
      if (rt == null) return;
      int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
          int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
          if (fx < 0 || fy < 0 || fx >= rt.W || fy >= rt.H || tx < 0 || ty < 0 || tx >= W || ty >= H) continue;
          Pixels[ty * W + tx] = rt.Pixels[fy * rt.W + fx];
        }
    }
  }

  public class RenderTexture : Texture {
    /// <summary>
    /// depth is ignored; no depth buffer is kept, only colour pixels.
    /// </summary>
    public RenderTexture(int width, int height, int depth) { Allocate(width, height); name = ""; }

    public static RenderTexture active { get; set; }

    /// <summary>
    /// A new texture is allocated on every call and format is ignored, while Unity hands out pooled
    /// textures that ReleaseTemporary returns for reuse; here ReleaseTemporary destroys the
    /// texture.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
      RenderTexture rt = new RenderTexture(width, height, depthBuffer);
      rt.graphicsFormat = readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
      return rt;
    }

    public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
  }

  public static class Graphics {
    // Bilinear resampling of the source (with its wrap mode) onto the whole target.
    public static void Blit(Texture source, RenderTexture dest) {
      if (source == null || dest == null) return;
      int sw = source.W, sh = source.H, dw = dest.W, dh = dest.H;
      if (sw == dw && sh == dh) { Array.Copy(source.Pixels, dest.Pixels, dest.Pixels.Length); return; }
      bool repeat = source.wrapMode == TextureWrapMode.Repeat;
      for (int y = 0; y < dh; y++) {
        double fy = (y + 0.5) * sh / dh - 0.5;
        int y0 = (int)Math.Floor(fy);
        double ty = fy - y0;
        for (int x = 0; x < dw; x++) {
          double fx = (x + 0.5) * sw / dw - 0.5;
          int x0 = (int)Math.Floor(fx);
          double tx = fx - x0;
          Color32 a = At(source, x0, y0, repeat), b = At(source, x0 + 1, y0, repeat);
          Color32 c = At(source, x0, y0 + 1, repeat), d = At(source, x0 + 1, y0 + 1, repeat);
          dest.Pixels[y * dw + x] = new Color32(
            Mix(a.r, b.r, c.r, d.r, tx, ty), Mix(a.g, b.g, c.g, d.g, tx, ty),
            Mix(a.b, b.b, c.b, d.b, tx, ty), Mix(a.a, b.a, c.a, d.a, tx, ty));
        }
      }
    }

    private static Color32 At(Texture t, int x, int y, bool repeat) {
      if (repeat) { x = ((x % t.W) + t.W) % t.W; y = ((y % t.H) + t.H) % t.H; }
      else { x = Math.Max(0, Math.Min(t.W - 1, x)); y = Math.Max(0, Math.Min(t.H - 1, y)); }
      return t.Pixels[y * t.W + x];
    }

    private static byte Mix(byte a, byte b, byte c, byte d, double tx, double ty) {
      double top = a + (b - a) * tx, bottom = c + (d - c) * tx;
      return (byte)Math.Max(0, Math.Min(255, Math.Round(top + (bottom - top) * ty)));
    }
  }

  public static class ImageConversion {
    // RGBA, 8 bits per channel, one zlib-compressed IDAT chunk.
    public static byte[] EncodeToPNG(this Texture2D tex) {
      int w = tex.W, h = tex.H;
      byte[] raw = new byte[h * (1 + w * 4)];
      int o = 0;
      for (int y = h - 1; y >= 0; y--) {
        raw[o++] = 0;
        for (int x = 0; x < w; x++) {
          Color32 c = tex.Pixels[y * w + x];
          raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
        }
      }
      MemoryStream idat = new MemoryStream();
      using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
      MemoryStream png = new MemoryStream();
      png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
      byte[] ihdr = new byte[13];
      BigEndian(ihdr, 0, (uint)w);
      BigEndian(ihdr, 4, (uint)h);
      ihdr[8] = 8; ihdr[9] = 6;
      Chunk(png, "IHDR", ihdr);
      Chunk(png, "IDAT", idat.ToArray());
      Chunk(png, "IEND", new byte[0]);
      return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data) {
      byte[] head = new byte[8];
      BigEndian(head, 0, (uint)data.Length);
      for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
      s.Write(head, 0, 8);
      s.Write(data, 0, data.Length);
      uint crc = 0xFFFFFFFFu;
      crc = Crc(crc, head, 4, 4);
      crc = Crc(crc, data, 0, data.Length);
      byte[] tail = new byte[4];
      BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
      s.Write(tail, 0, 4);
    }

    private static readonly uint[] CrcTable = MakeTable();

    private static uint[] MakeTable() {
      uint[] t = new uint[256];
      for (uint n = 0; n < 256; n++) {
        uint c = n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        t[n] = c;
      }
      return t;
    }

    private static uint Crc(uint crc, byte[] data, int offset, int count) {
      for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
      return crc;
    }

    private static void BigEndian(byte[] b, int at, uint v) {
      b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }
  }
}
