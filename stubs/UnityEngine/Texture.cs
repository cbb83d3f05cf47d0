// Stand-in for part of the Unity engine: Texture, Texture2D and ImageConversion.
// A Texture2D keeps its pixels in its format's bytes, the mips packed one after the other (mip 0 first, mip i of
// size max(1, w >> i) x max(1, h >> i)), rows from the bottom up as in Unity. LoadImage and EncodeToPNG/JPG hand
// on to StbImageSharp / StbImageWriteSharp. Nothing is uploaded or drawn.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
		RGBAHalf = 17, RGBAFloat = 20, BC7 = 25, DXT5Crunched = 29, PVRTC_RGBA2 = 31, PVRTC_RGBA4 = 33,
		ETC2_RGBA1 = 46, ETC2_RGBA8 = 47, ASTC_RGBA_4x4 = 54, ASTC_RGBA_5x5 = 55, ASTC_RGBA_6x6 = 56,
		ASTC_RGBA_8x8 = 57, ASTC_RGBA_10x10 = 58, ASTC_RGBA_12x12 = 59
	}

	public enum TextureWrapMode { Repeat, Clamp }

	public enum FilterMode { Point, Bilinear, Trilinear }

	//---------------------------------------------------------------------------
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public int anisoLevel { get; set; } = 1;

		/// <summary>
		/// Empty body: this stub neither stores nor applies the limits, whereas Unity changes the
		/// anisotropic filtering range used by every texture.
		/// </summary>
		public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }
	}

	//---------------------------------------------------------------------------
	public sealed class Texture2D : Texture
	{
		int m_Width, m_Height, m_MipCount;
		TextureFormat m_Format;
		byte[] m_Data;
		static Texture2D s_White, s_Black;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain ? -1 : 1, false) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

		// mipCount -1: the full chain.
		public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
		{
			// The linear argument is dropped here, so a linear texture reads and writes exactly
			// like an sRGB one; in Unity the flag makes sampling skip the sRGB-to-linear
			// conversion.
			m_Format = textureFormat;
			Allocate(width, height, mipCount);
		}

		void Allocate(int w, int h, int mipCount)
		{
			m_Width = Math.Max(0, w);
			m_Height = Math.Max(0, h);
			int full = FullMipCount(m_Width, m_Height);
			m_MipCount = mipCount < 0 ? full : Math.Max(1, Math.Min(mipCount, full));
			m_Data = new byte[MipOffset(m_MipCount)];
		}

		static int FullMipCount(int w, int h)
		{
			int n = 1;
			for (int s = Math.Max(w, h); s > 1; s >>= 1)
				n++;
			return n;
		}

		public override int width { get { return m_Width; } set { throw new InvalidOperationException("Texture2D.width cannot be set"); } }
		public override int height { get { return m_Height; } set { throw new InvalidOperationException("Texture2D.height cannot be set"); } }
		public TextureFormat format { get { return m_Format; } }
		public int mipmapCount { get { return m_MipCount; } }

		static Texture2D Filled(string name, Color32 c)
		{
			Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
			Color32[] px = new Color32[16];
			for (int i = 0; i < px.Length; i++)
				px[i] = c;
			t.SetPixels32(px);
			return t;
		}

		public static Texture2D whiteTexture { get { return s_White ?? (s_White = Filled("UnityWhite", new Color32(255, 255, 255, 255))); } }
		public static Texture2D blackTexture { get { return s_Black ?? (s_Black = Filled("UnityBlack", new Color32(0, 0, 0, 0))); } }

		//---------------------------------------------------------------------------
		// Layout of the pixel bytes.
		int BytesPerPixel
		{
			get
			{
				switch (m_Format)
				{
					case TextureFormat.Alpha8: return 1;
					case TextureFormat.ARGB4444:
					case TextureFormat.RGBA4444: return 2;
					case TextureFormat.RGB24: return 3;
					case TextureFormat.RGBAHalf: return 8;
					case TextureFormat.RGBAFloat: return 16;
					default: return 4; // RGBA32, ARGB32, BGRA32; compressed formats are kept as RGBA32 here
				}
			}
		}

		int MipWidth(int mip) { return Math.Max(1, m_Width >> mip); }
		int MipHeight(int mip) { return Math.Max(1, m_Height >> mip); }

		int MipOffset(int mip)
		{
			if (m_Width == 0 || m_Height == 0)
				return 0;
			int offset = 0;
			for (int i = 0; i < mip; i++)
				offset += MipWidth(i) * MipHeight(i) * BytesPerPixel;
			return offset;
		}

		Color ReadAt(int offset)
		{
			byte[] d = m_Data;
			switch (m_Format)
			{
				case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, d[offset] / 255f);
				case TextureFormat.RGB24: return new Color32(d[offset], d[offset + 1], d[offset + 2], 255);
				case TextureFormat.ARGB32: return new Color32(d[offset + 1], d[offset + 2], d[offset + 3], d[offset]);
				case TextureFormat.BGRA32: return new Color32(d[offset + 2], d[offset + 1], d[offset], d[offset + 3]);
				case TextureFormat.RGBA4444:
				{
					int v = d[offset] | (d[offset + 1] << 8);
					return new Color(((v >> 12) & 15) / 15f, ((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f);
				}
				case TextureFormat.ARGB4444:
				{
					int v = d[offset] | (d[offset + 1] << 8);
					return new Color(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, ((v >> 12) & 15) / 15f);
				}
				case TextureFormat.RGBAHalf:
				{
					Span<Half> h = MemoryMarshal.Cast<byte, Half>(new Span<byte>(d, offset, 8));
					return new Color((float)h[0], (float)h[1], (float)h[2], (float)h[3]);
				}
				case TextureFormat.RGBAFloat:
				{
					Span<float> f = MemoryMarshal.Cast<byte, float>(new Span<byte>(d, offset, 16));
					return new Color(f[0], f[1], f[2], f[3]);
				}
				default: return new Color32(d[offset], d[offset + 1], d[offset + 2], d[offset + 3]);
			}
		}

		void WriteAt(int offset, Color c)
		{
			byte[] d = m_Data;
			Color32 b = c;
			switch (m_Format)
			{
				case TextureFormat.Alpha8: d[offset] = b.a; break;
				case TextureFormat.RGB24: d[offset] = b.r; d[offset + 1] = b.g; d[offset + 2] = b.b; break;
				case TextureFormat.ARGB32: d[offset] = b.a; d[offset + 1] = b.r; d[offset + 2] = b.g; d[offset + 3] = b.b; break;
				case TextureFormat.BGRA32: d[offset] = b.b; d[offset + 1] = b.g; d[offset + 2] = b.r; d[offset + 3] = b.a; break;
				case TextureFormat.RGBA4444:
				case TextureFormat.ARGB4444:
				{
					int r = Nibble(c.r), g = Nibble(c.g), bl = Nibble(c.b), a = Nibble(c.a);
					int v = m_Format == TextureFormat.RGBA4444 ? (r << 12) | (g << 8) | (bl << 4) | a : (a << 12) | (r << 8) | (g << 4) | bl;
					d[offset] = (byte)v;
					d[offset + 1] = (byte)(v >> 8);
					break;
				}
				case TextureFormat.RGBAHalf:
				{
					Span<Half> h = MemoryMarshal.Cast<byte, Half>(new Span<byte>(d, offset, 8));
					h[0] = (Half)c.r; h[1] = (Half)c.g; h[2] = (Half)c.b; h[3] = (Half)c.a;
					break;
				}
				case TextureFormat.RGBAFloat:
				{
					Span<float> f = MemoryMarshal.Cast<byte, float>(new Span<byte>(d, offset, 16));
					f[0] = c.r; f[1] = c.g; f[2] = c.b; f[3] = c.a;
					break;
				}
				default: d[offset] = b.r; d[offset + 1] = b.g; d[offset + 2] = b.b; d[offset + 3] = b.a; break;
			}
		}

		static int Nibble(float v) { return (int)Math.Round(Mathf.Clamp01(v) * 15f); }

		//---------------------------------------------------------------------------
		// The wrap mode places coordinates outside the texture.
		public Color GetPixel(int x, int y)
		{
			if (m_Width == 0 || m_Height == 0)
				return new Color(0f, 0f, 0f, 0f);
			if (wrapMode == TextureWrapMode.Repeat)
			{
				x = ((x % m_Width) + m_Width) % m_Width;
				y = ((y % m_Height) + m_Height) % m_Height;
			}
			else
			{
				x = Mathf.Clamp(x, 0, m_Width - 1);
				y = Mathf.Clamp(y, 0, m_Height - 1);
			}
			return ReadAt((y * m_Width + x) * BytesPerPixel);
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
				return;
			WriteAt((y * m_Width + x) * BytesPerPixel, color);
		}

		public Color[] GetPixels() { return GetPixels(0); }

		public Color[] GetPixels(int miplevel)
		{
			int n = MipWidth(miplevel) * MipHeight(miplevel), offset = MipOffset(miplevel), bpp = BytesPerPixel;
			if (m_Width == 0 || m_Height == 0)
				n = 0;
			Color[] px = new Color[n];
			for (int i = 0; i < n; i++)
				px[i] = ReadAt(offset + i * bpp);
			return px;
		}

		public void SetPixels(Color[] colors) { SetPixels(colors, 0); }

		public void SetPixels(Color[] colors, int miplevel)
		{
			int n = MipWidth(miplevel) * MipHeight(miplevel), offset = MipOffset(miplevel), bpp = BytesPerPixel;
			if (colors.Length < n)
				throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the array.");
			for (int i = 0; i < n; i++)
				WriteAt(offset + i * bpp, colors[i]);
		}

		public void SetPixels32(Color32[] colors)
		{
			int n = m_Width * m_Height, bpp = BytesPerPixel;
			if (colors.Length < n)
				throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the array.");
			for (int i = 0; i < n; i++)
				WriteAt(i * bpp, colors[i]);
		}

		// Nothing is rendered here: the area read from the screen comes back opaque black.
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
					SetPixel(destX + x, destY + y, Color.black);
			if (recalculateMipMaps)
				Apply(true, false);
		}

		//---------------------------------------------------------------------------
		// The texture's own bytes, seen as T (no copy).
		public NativeArray<T> GetRawTextureData<T>() where T : struct
		{
			// For a compressed format this view holds four bytes a pixel, as BytesPerPixel gives,
			// so its length differs from Unity's, which returns the format's compressed blocks (16
			// bytes per 4x4 block for DXT5, that is one byte a pixel).
			return new NativeArray<T>(m_Data, 0, m_Data.Length / Unsafe.SizeOf<T>());
		}

		public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
		{
			Span<byte> bytes = data.Bytes;
			if (bytes.Length < m_Data.Length)
				throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
			bytes.Slice(0, m_Data.Length).CopyTo(m_Data);
		}

		// Rebuilds the mips from mip 0 (2x2 box filter) when updateMipmaps; nothing is uploaded.
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
		{
			// makeNoLongerReadable is ignored: GetPixels, GetRawTextureData and the rest keep
			// working afterwards, while Unity drops the readable copy and later reads of the
			// pixels throw.
			if (!updateMipmaps || m_Width == 0 || m_Height == 0)
				return;
			for (int mip = 1; mip < m_MipCount; mip++)
			{
				int pw = MipWidth(mip - 1), ph = MipHeight(mip - 1), w = MipWidth(mip), h = MipHeight(mip);
				int prev = MipOffset(mip - 1), cur = MipOffset(mip), bpp = BytesPerPixel;
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
					{
						int x0 = Math.Min(x * 2, pw - 1), x1 = Math.Min(x * 2 + 1, pw - 1);
						int y0 = Math.Min(y * 2, ph - 1), y1 = Math.Min(y * 2 + 1, ph - 1);
						Color c = (ReadAt(prev + (y0 * pw + x0) * bpp) + ReadAt(prev + (y0 * pw + x1) * bpp)
							+ ReadAt(prev + (y1 * pw + x0) * bpp) + ReadAt(prev + (y1 * pw + x1) * bpp)) * 0.25f;
						WriteAt(cur + (y * w + x) * bpp, c);
					}
			}
		}

		// New size, same format and mip choice; the pixels are cleared.
		public bool Resize(int width, int height)
		{
			Allocate(width, height, m_MipCount > 1 ? -1 : 1);
			return true;
		}

		internal void Replace(int width, int height, TextureFormat format, byte[] data)
		{
			bool mips = m_MipCount > 1;
			m_Format = format;
			Allocate(width, height, mips ? -1 : 1);
			Buffer.BlockCopy(data, 0, m_Data, 0, Math.Min(data.Length, m_Data.Length));
			Apply(true, false);
		}
	}

	//---------------------------------------------------------------------------
	public static class ImageConversion
	{
		// Decodes a PNG/JPG/... file into the texture: RGB24 when the image has no alpha, else RGBA32.
		public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
		{
			StbImageSharp.ImageResult img;
			try
			{
				// markNonReadable is ignored here. The format is chosen from the image's source
				// channels, so a PNG without alpha ends up RGB24 in this stub, whereas Unity loads
				// every PNG into a four-channel 32-bit format.
				img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception)
			{
				return false;
			}
			bool alpha = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
			int bpp = alpha ? 4 : 3;
			byte[] pixels = new byte[img.Width * img.Height * bpp];
			for (int y = 0; y < img.Height; y++)
			{
				int srcRow = (img.Height - 1 - y) * img.Width * 4;
				for (int x = 0; x < img.Width; x++)
					for (int k = 0; k < bpp; k++)
						pixels[(y * img.Width + x) * bpp + k] = img.Data[srcRow + x * 4 + k];
			}
			tex.Replace(img.Width, img.Height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, pixels);
			return true;
		}

		// Mip 0 as top-down RGBA (or RGB when the texture has no alpha channel).
		static byte[] TopDown(Texture2D tex, out bool alpha)
		{
			alpha = tex.format != TextureFormat.RGB24;
			int bpp = alpha ? 4 : 3, w = tex.width, h = tex.height;
			Color[] px = tex.GetPixels();
			byte[] data = new byte[w * h * bpp];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Color32 c = px[(h - 1 - y) * w + x];
					int o = (y * w + x) * bpp;
					data[o] = c.r;
					data[o + 1] = c.g;
					data[o + 2] = c.b;
					if (alpha)
						data[o + 3] = c.a;
				}
			return data;
		}

		public static byte[] EncodeToPNG(this Texture2D tex)
		{
			bool alpha;
			byte[] data = TopDown(tex, out alpha);
			using (MemoryStream ms = new MemoryStream())
			{
				new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height,
					alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
				return ms.ToArray();
			}
		}

		public static byte[] EncodeToJPG(this Texture2D tex) { return EncodeToJPG(tex, 75); }

		// JPG has no alpha: the colour channels are written.
		public static byte[] EncodeToJPG(this Texture2D tex, int quality)
		{
			bool alpha;
			byte[] data = TopDown(tex, out alpha);
			using (MemoryStream ms = new MemoryStream())
			{
				new StbImageWriteSharp.ImageWriter().WriteJpg(data, tex.width, tex.height,
					alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Mathf.Clamp(quality, 1, 100));
				return ms.ToArray();
			}
		}
	}
}
