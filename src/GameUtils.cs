/*
 * Static helpers and extension methods for a Unity game: coroutine forwarding, opening links and
 * files, random numbers, frame timers, number and text formatting, string tokenizing and parsing,
 * texture pixel access, TGA loading, and reflection-based member copying. Most methods are
 * independent of each other. The shared state is a handful of static fields: the CoroutineRunner
 * that StartRoutine and StopRoutine forward to, the clock totals that UpdateTimers advances on
 * each call, CurrentCulture set by SetCulture and read by ToUpperCulture, the RandomSource behind
 * the Next* helpers, and one reused builder for WrapText. ReadToken, ReadUntil and ReadLine move a
 * ref index past what they read and set it to -1 once the string runs out, so a line can be read
 * token by token. CopyMembersFiltered, InterpreteObject and InterpreteArray call one another
 * recursively to copy nested properties.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Networking;

static public class GameUtils
{
	public const string SteamPrefix = "Steam->";
	public const char CaretChar = '^';

	/// <summary>
	/// Must be set to an active MonoBehaviour before StartRoutine or StopRoutine is called; both
	/// dereference it with no null check, and the coroutines run on that component.
	/// </summary>
	static public MonoBehaviour CoroutineRunner;
	static public IniFile IniConfig;
	static public bool InBrowser;
	static public uint UniqueId;

	static public Coroutine StartRoutine (IEnumerator coroutine)
	{
		return CoroutineRunner.StartCoroutine(coroutine);
	}

	static public void StopRoutine (Coroutine coroutine)
	{
		CoroutineRunner.StopCoroutine(coroutine);
	}

	/// <summary>
	/// Paths starting with "DirectLink-" open as given; http links open only when the host is
	/// solrovia.example or one subdomain of it; anything else is treated as a local file, with "~/"
	/// expanded to the Documents folder.
	/// </summary>
	static public void OpenPath (string path, bool useFullPath = true)
	{
		// The prefix test is case-sensitive and runs first, so a "DirectLink-" path skips the host
		// check below entirely.
		if (StartsWithAt(path, "DirectLink-"))
		{
			path = path.Substring("DirectLink-".Length);
			Debug.Log("Direct-ShellOpen: " + path);
			Application.OpenURL(path);
			return;
		}
		if (StartsWithAt(path, "http"))
		{
			// The host text starts after "://" and ends at the next '/' or at the end of the
			// string; a link with no "://" is refused.
			int hostStart = path.IndexOf("://");
			bool opened = false;
			if (hostStart >= 0)
			{
				hostStart += "://".Length;
				int hostEnd = path.IndexOf("/", hostStart + 1);
				if (hostEnd < 0)
				{
					hostEnd = path.Length;
				}
				// Lowercasing makes the host compare case-insensitively, and SplitOn with '.' also
				// trims each label; a host like a.b.c gives three parts, checked against the two
				// accepted shapes below.
				string[] hostParts = path.Substring(hostStart, hostEnd - hostStart).ToLowerInvariant().SplitOn('.');
				// Accepts "solrovia.example" and "x.solrovia.example" only; deeper subdomains and
				// other domains are logged and ignored.
				if ((hostParts.Length == 2 && hostParts[0] == "solrovia" && hostParts[1] == "example") ||
					(hostParts.Length == 3 && hostParts[1] == "solrovia" && hostParts[2] == "example"))
				{
					Debug.Log("ShellOpen: " + path);
					Application.OpenURL(path);
					opened = true;
				}
			}
			// A refused link is only logged as a warning; nothing is opened.
			if (!opened)
			{
				Debug.LogWarningFormat("Warning: trying to open an URL outside of solrovia.example => '{0}' ! ; contact DraroLix to see if this URL could be added to 'www.solrovia.example/Redir.php'\n", path);
				return;
			}
		}
		else
		{
			// CharAt returns '\0' for indexes past the end, so a path of zero or one character
			// reaches these tests without an exception.
			if (path.CharAt(0) == '~' && path.CharAt(1) == '/')
			{
				string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
				Debug.LogFormat("Documents Path = {0}\n", documents);
				// Substring(1) keeps the slash, so "~/notes.txt" becomes the Documents folder
				// followed by "/notes.txt".
				path = documents + path.Substring(1);
			}
			else if (path.CharAt(0) != '/' && path.CharAt(1) != ':')
			{
				// Reached for paths that neither start with '/' nor have ':' as their second
				// character, as in a drive letter; with useFullPath the path is resolved against
				// the current working directory and its slashes normalized.
				if (useFullPath)
				{
					Debug.LogFormat("Current Working Directory = {0}\n", System.IO.Directory.GetCurrentDirectory());
					path = ModFile.NormalizeSlashes(System.IO.Path.GetFullPath(path));
				}
			}
			// The extension test ignores ASCII case, so "Page.HTML" also takes the browser route.
			if (EndsWithIgnoreCase(path, ".html") || EndsWithIgnoreCase(path, ".htm"))
			{
				path = "file:///" + path;
				Debug.Log("FileOpen: " + path);
				Application.OpenURL(path.Replace(" ", "%20"));
				return;
			}
			Debug.Log("Process.Start: " + path);
			// Any other local file is handed to Process.Start with the path as the file name.
			System.Diagnostics.Process.Start(path);
		}
	}

	static public float RandomSymmetric (float range)
	{
		// The float overload of Random.Range includes both ends, so the result lies in [-range,
		// range].
		return UnityEngine.Random.Range(-range, range);
	}

	static public float RandomUpTo (float max)
	{
		// Random.value lies in [0, 1] inclusive, so the result can equal max.
		return UnityEngine.Random.value * max;
	}

	static public int RandomIndex (int max)
	{
		// The int overload of Random.Range excludes its upper bound, giving 0 to max - 1, which
		// suits array indexes.
		return UnityEngine.Random.Range(0, max);
	}

	static public float RandomUnit ()
	{
		return UnityEngine.Random.value;
	}

	static public float RandomBetween (float min, float max, float v)
	{
		// Draws from the shared RandomSource rather than UnityEngine.Random, passing max, v and
		// min in that order.
		return RandomSource.NextSymmetricPowerDistributed(max, v, min);
	}

	static public int NextRandomInt (int max)
	{
		return RandomSource.NextInt(max);
	}

	static public float NextRandomFloat ()
	{
		return RandomSource.NextFloat();
	}

	static public float HashToFloat (int seed)
	{
		// One linear-congruential step on the seed, with int overflow wrapping in the default
		// unchecked context; the shift and the 0x7FFF mask keep bits 8 to 22, so the result is one
		// of 32768 steps in [0, 1) and equal seeds give equal values. The mask also drops the sign
		// bits of a negative intermediate.
		seed = (214013 * seed) + 2531011; return ((seed >> 8) & 0x7FFF) / 32768.0f;
	}

	// -------------------------------------------------------------------------
	// Time

	static public void UpdateTimers (bool bLogicTime = true)
	{
		// Each call adds a whole frame's dt, so calling it twice in one frame counts that frame
		// twice whenever deltaTime is nonzero.
		float dt;

		// deltaTime may be zero, fall back on real time then
		if (MathUtils.ApproximatelyEqual(Time.deltaTime, 0f))
		{
			// m_realTime holds the real time of the previous call, so this is the real time
			// elapsed since then; on the first call it is 0 and dt becomes the whole time since
			// startup.
			dt = Time.realtimeSinceStartup - m_realTime;
		}
		else
		{
			dt = Time.deltaTime;
		}
		// Recorded on every call, even when deltaTime was used, so the fallback above always
		// measures from the latest call.
		m_realTime = Time.realtimeSinceStartup;

		TotalSeconds += dt;
		TotalMilliseconds += dt * 1000f;

		if (bLogicTime)
		{
			// Passing false holds back only GameTime; TotalSeconds and TotalMilliseconds keep
			// running.
			GameTime += dt;
		}
	}

	// elapsed time, in seconds
	static public double TotalSeconds;

	// elapsed time, in ms
	static public double TotalMilliseconds;

	// logic time, in seconds
	static public double GameTime;

	/// <summary>
	/// Real time since startup at the previous UpdateTimers call.
	/// </summary>
	static float m_realTime;

	static public long TimeMillis ()
	{
		// Ticks count 100 ns units since year 1 in local time, so this is local wall-clock
		// milliseconds; it is not monotonic and jumps when the clock or time zone changes.
		return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
	}

	static public void LogTimestamp (string type)
	{
		System.DateTime local = System.DateTime.Now;
		// Only seconds and milliseconds are printed, e.g. 7"042 for 7.042 seconds past the minute.
		Debug.LogFormat("On {0} : Now = {1}\"{2:000}\n", type, local.Second, local.Millisecond);
	}

	// -------------------------------------------------------------------------
	// Swaps

	/// <summary>
	/// Swaps the objects a and b.
	/// </summary>
	static public void Swap<T>(ref T a, ref T b)
	{
		T tmp = a;
		a = b;
		b = tmp;
	}

	// -------------------------------------------------------------------------
	// int / bool conversions

	static public bool IsNonZero (this int tag)
	{
		return (tag != 0);
	}

	static public int IsZero (this int tag)
	{
		// Returns an int rather than a bool, 1 for zero and 0 otherwise, so it can be used
		// directly in arithmetic.
		return (tag == 0) ? 1 : 0;
	}

	static public int ToInt (this bool tag)
	{
		return (!tag) ? 0 : 1;
	}

	static public int ToInvertedInt (this bool tag)
	{
		return (!tag) ? 1 : 0;
	}

	// -------------------------------------------------------------------------
	// To thousands (to verify size)

	static public string FormatThousands(int number, string units = null)
	{
		// The "D" format gives plain digits with a leading '-' for negatives.
		string output = string.Format("{0:D}", number);

		// Up to three digits, plus an optional '-', need no separator and return at once.
		if (output.Length <= 3 || (output[0] == '-' && output.Length <= 4))
		{
			if (units == null)
			{
				return output;
			}
			return output + units;
		}

		// l is the length of the first digit group, sign included: "1234567" has l = 1, giving
		// "1", then "'234" and "'567", so 1'234'567; "-1234" has l = 2, giving "-1" then "'234".
		int l = output.Length % 3;
		char c0 = output.CharAt(0);
		int negSign = ((c0 == '-') || (c0 == '+')) ? 1 : 0;

		string result = output.Substring(0, l);

		for (l += 3; l <= output.Length; l += 3)
		{
			// negSign stops a separator right after the sign: "-123456" has l = 1, so the prefix
			// is just "-", the first group is added without a separator, and the result is
			// -123'456; an unsigned "123456" has an empty prefix and gives 123'456.
			if (result.Length > negSign)
			{
				result += "'";
			}
			result += output.Substring(l - 3, 3);
		}
		if (units != null)
			result += units;
		return result;
	}

	static public string GetPlatform ()
	{
		// A fixed value whatever platform the build runs on; GetPlatformCode is likewise fixed at
		// 0.
		return "Win";
	}

	static public int GetPlatformCode ()
	{
		return 0;
	}

	/// <summary>
	/// Values from 100000 up print with no decimals to avoid exponent notation.
	/// </summary>
	const float kHundredThousand = 100000f;
	const string k0digits = "F0";
	const string kDefaultFormat = "G";

	/// <summary>
	/// Formats with the current culture; F0 rounds to a whole number, so 123456.7 prints as 123457,
	/// while smaller values use the general format, e.g. 0.5.
	/// </summary>
	static public string FormatNumber (double value)
	{
		// to avoid exponential format 1.0E+005
		return value.ToString(value >= kHundredThousand ? k0digits : kDefaultFormat);
	}

	static public void Crash()
	{
		// Reading b[0] of an empty array throws IndexOutOfRangeException, so a call never returns
		// normally.
		int[] b = new int[0];
		b[1] = b[0];
	}

	static public string GetConsoleLogPath ()
	{
		return Application.consoleLogPath;
	}

	// -------------------------------------------------------------------------
	// Rect

	static public void EncapsulateRect (ref Rect rect, ref Rect rectAdd)
	{
		// The Rect.min and Rect.max setters move one corner and keep the other, so taking the
		// smaller min and then the larger max grows rect to the union of both; rectAdd is only
		// read.
		rect.min = Vector2.Min(rect.min, rectAdd.min);
		rect.max = Vector2.Max(rect.max, rectAdd.max);
	}

	// -------------------------------------------------------------------------
	// Object

	static public void DestroyGameObject (ref GameObject gameObject)
	{
		// Unity's overloaded != also treats an already destroyed object as null. Destroy takes
		// effect at the end of the frame, but the caller's reference is cleared at once.
		if (gameObject != null)
		{
			UnityEngine.Object.Destroy(gameObject);
			gameObject = null;
		}
	}

	static public void DestroyTransform (ref Transform transform)
	{
		if (transform != null)
		{
			// Destroys the whole GameObject owning the transform, children included, not only the
			// component.
			UnityEngine.Object.Destroy(transform.gameObject);
			transform = null;
		}
	}

	static public void Free (ref UnityEngine.Texture2D t, bool bUnloadAsset)
	{
		if (t != null)
		{
			// bUnloadAsset picks Resources.UnloadAsset instead of Object.Destroy; either way the
			// caller's reference is set to null.
			if (bUnloadAsset)
			{
				Resources.UnloadAsset(t);
			}
			else
			{
				UnityEngine.Object.Destroy(t);
			}
			t = null;
		}
	}

	static public void SetLayerRecursive (this Transform tr, int layer)
	{
		// Recursion goes as deep as the hierarchy; every descendant, active or inactive, gets the
		// layer.
		int count = tr.childCount;
		tr.gameObject.layer = layer;
		for (int i = 0; i < count; i++)
		{
			SetLayerRecursive(tr.GetChild(i), layer);
		}
	}

	static public Vector3 GetRenderedSize (this GameObject gameObject)
	{
		// GetComponentsInChildren skips inactive objects by default, so their renderers don't
		// count.
		Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();
		// Becomes true once bounds has been seeded from the first renderer; seeding from a
		// renderer instead of the zero box keeps the world origin out of the result. With no
		// renderers the size is zero.
		bool first = false;
		Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
		int Count = renderers.Length;

		for (int i = 0; i < Count; i++)
		{
			Renderer child = renderers[i];
			if (first)
			{
				bounds.Encapsulate(child.bounds);
			}
			else
			{
				bounds = child.bounds;
				first = true;
			}
		}
		return bounds.size;
	}

	static public void SetProbeUsageRecursive (this Transform tr, UnityEngine.Rendering.LightProbeUsage lightUsage, UnityEngine.Rendering.ReflectionProbeUsage reflectUsage)
	{
		int count = tr.childCount;
		// Only the first Renderer on each object is changed; objects without one are still walked
		// for their children.
		UnityEngine.Renderer r = tr.GetComponent<UnityEngine.Renderer>();

		if (r != null)
		{
			r.lightProbeUsage = lightUsage;
			r.reflectionProbeUsage = reflectUsage;
		}

		for (int i = 0; i < count; i++)
		{
			SetProbeUsageRecursive(tr.GetChild(i), lightUsage, reflectUsage);
		}
	}

	static public GameObject[] CreateGameObjects (int count, Transform parent)
	{
		GameObject[] gameObjects = ArrayExtensions.NewArray<GameObject>(count, true);

		// SetParent with worldPositionStays false keeps each object's local values, so the new
		// objects sit at the parent's origin.
		if (parent != null)
			for (int i = 0; i < count; i++)
				gameObjects[i].transform.SetParent(parent, false);

		return gameObjects;
	}

	/// <summary>
	/// Puts into row descending value.
	/// </summary>
	/// <returns>The position.</returns>
	/// <param name="value">Value.</param>
	/// <param name="collumnCount">Collumn count.</param>
	/// <param name="rowCount">Row count.</param>
	/// <param name="positionXraisingThenPositionYdescending">If set to <c>true</c> return sequentially, sorted by position X raising, then sorted by position Y descending.</param>
	static public int FlipIndex (int value, int collumnCount, int rowCount, bool positionXraisingThenPositionYdescending)
	{
		// With 4 columns and 3 rows, index 1 (row 0, column 1) maps to (3 - 1 - 0) * 4 + 1 = 9 in
		// the last row, while index 5 in the middle row stays 5; columns keep their order. LoadTga
		// uses this to turn top-down file order into bottom-up rows.
		if (positionXraisingThenPositionYdescending)
		{
			int yIndex = value / collumnCount;
			int xIndex = value % collumnCount;
			return((rowCount - 1 - yIndex) * collumnCount) + xIndex;
		}
		return value;
	}

	static public void CopyColorProperty (this Material tomat, Material frommat, string propertyName)
	{
		tomat.SetColor(propertyName, frommat.GetColor(propertyName));
	}

	static public void CopyFloatProperty (this Material tomat, Material frommat, string propertyName)
	{
		tomat.SetFloat(propertyName, frommat.GetFloat(propertyName));
	}

	static public void CopyTextureProperty (this Material tomat, Material frommat, string propertyName)
	{
		tomat.SetTexture(propertyName, frommat.GetTexture(propertyName));
	}

	// -------------------------------------------------------------------------
	// Texture

	static public Color GetPixelColor (this Texture2D t, Color32[] a, int x, int y)
	{
		// GetPixels32 arrays are row-major from the bottom row, so (x, y) sits at y * width + x,
		// with width taken from the texture's top mip level.
		Color32 c = a[(y * t.width) + x];
		return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
	}

	static public Color GetPixelFromColors (this Texture2D t, Color[] a, int x, int y, int mipmapLevel = 0)
	{
		// Shifting the width right by mipmapLevel gives that level's row width, e.g. 256 >> 2 = 64
		// at level 2; the array must start with that level's pixels.
		return a[(y * (t.width >> mipmapLevel)) + x];
	}

	static public Color32 GetPixel32 (this Texture2D t, Color32[] a, int x, int y)
	{
		return a[(y * t.width) + x];
	}

	static public void SetPixel32 (this Texture2D t, Color32[] a, int x, int y, Color32 v)
	{
		a[(y * t.width) + x] = v;
	}

	static public Color GetMipColor (this TextureInfo ti, NativeArray<Color32> a, int x, int y, int mipmapLevel = 0)
	{
		// Width is taken as the level-0 width and halved once per mip level, as in
		// GetPixelFromColors.
		return a[(y * (ti.Width >> mipmapLevel)) + x];
	}

	static public Color GetMipColorSlice (this TextureInfo ti, NativeSlice<Color32> a, int x, int y, int mipmapLevel = 0)
	{
		return a[(y * (ti.Width >> mipmapLevel)) + x];
	}

	static public Color GetColorFromByteSlice (this TextureInfo ti, NativeSlice<byte> a, int x, int y, int mipmapLevel = 0)
	{
		// Byte offset of the pixel in a tightly packed buffer; Width is used as the row width at mip
		// 0 and halved once per mip level.
		int offset = ((y * (ti.Width >> mipmapLevel)) + x) * ti.Channels;
		// Single-channel data is spread to all four components, alpha included.
		if (ti.Channels == 1)
		{
			float f = a[offset] / 255f;
			return new Color(f, f, f, f);
		}
		// ARGB32 stores alpha first, so bytes 1, 2 and 3 give red, green and blue and byte 0 gives
		// alpha.
		if (ti.Format == TextureFormat.ARGB32)
		{
			return new Color(a[offset + 1] / 255f, a[offset + 2] / 255f, a[offset + 3] / 255f, a[offset] / 255f);
		}
		// The three-argument Color constructor sets alpha to 1; a fourth channel overrides it
		// below.
		Color result = new Color(a[offset] / 255f, a[offset + 1] / 255f, a[offset + 2] / 255f);
		if (ti.Channels >= 4)
		{
			result.a = a[offset + 3] / 255f;
		}
		return result;
	}

	static public Color32 GetColor32FromBytes (this TextureInfo ti, NativeArray<byte> a, int x, int y, int mipmapLevel = 0)
	{
		int offset = ((y * (ti.Width >> mipmapLevel)) + x) * ti.Channels;
		if (ti.Channels == 1)
		{
			byte gray = a[offset];
			return new Color32(gray, gray, gray, gray);
		}
		if (ti.Format == TextureFormat.ARGB32)
		{
			return new Color32(a[offset + 1], a[offset + 2], a[offset + 3], a[offset]);
		}
		// Without a fourth channel alpha is full, 0xFF.
		byte alpha = ti.Channels >= 4 ? a[offset + 3] : (byte)0xFF;
		return new Color32(a[offset], a[offset + 1], a[offset + 2], alpha);
	}

	static public Color32 GetPixel32Native (this TextureInfo ti, NativeArray<Color32> a, int x, int y)
	{
		return (a[(y * ti.Width) + x]);
	}

	static public void SetPixel32Native (this TextureInfo ti, NativeArray<Color32> a, int x, int y, Color32 v)
	{
		a[(y * ti.Width) + x] = v;
	}

	static public void DisposeArray<T> (ref NativeArray<T> nativeArray) where T : struct
	{
		// IsCreated is false for a default-constructed array, which is left alone.
		if (nativeArray.IsCreated)
		{
			nativeArray.Dispose();
		}
	}

	/// <summary>
	/// Sums each mip level's pixels: a 4x4 texture with 3 mips gives 16 + 4 + 1 = 21. A side
	/// never goes below 1, as Unity sizes mips: 8x2 gives 16 + 4 + 2 + 1.
	/// </summary>
	static public int GetTotalPixelCount (this Texture2D t)
	{
		int count = 0;
		for (int m = 0; m < t.mipmapCount; m++)
		{
			count += Mathf.Max(1, t.width >> m) * Mathf.Max(1, t.height >> m);
		}
		return count;
	}

	/// <summary>
	/// Reads a TGA image from the file's current position into tex, resizing it and writing rows
	/// bottom-up; it returns false only for a non-positive width or height. Handled layouts:
	/// grayscale (type 3, one byte per pixel), RLE true color (type 10), uncompressed 24 or 32-bit
	/// true color, and indexed colors with a 24 or 32-bit palette, either RLE (type 9) or raw.
	/// True-color pixels are stored blue, green, red, then alpha when the depth is 32.
	/// </summary>
	static public bool LoadTga (this Texture2D tex, ModFile file, string filePath, bool updateImmediately = true)
	{
		// 18 bytes = Header
		//	b0:id length
		int offset = file.ReadByteValue();
		//	b1:color map type
		int colormaptype = file.ReadByteValue();
		//	b2:image type (1=uncompressed CLUT, 2=uncompressed true color, 3=grayscale, 9=RLE CLUT, 10=RLE true color)
		int imageType = file.ReadByteValue();
		//	b3-4:CLUT offset ; b5-6:CLUT number ; b7:CLUT channel depth
		int CLUT_offset = file.ReadShort();
		// The cast through ushort keeps a palette count above 32767 positive.
		int CLUT_count = (ushort)file.ReadShort();
		int CLUTdepth = file.ReadByteValue();
		//	b8-9:x origin : b10-11:y origin
		file.Seek(4, SeekOrigin.Current);
		//	b12-13:width: b14-15:height: b16:pixel depth
		short width = file.ReadShort();
		short height = file.ReadShort();
		int depth = file.ReadByteValue();
		//	b17:image descriptor
		byte descriptor = file.ReadByteValue();

		// The size check comes before Resize, so tex is left untouched on failure.
		if (width <= 0 || height <= 0)
		{
			Debug.LogWarningFormat("TGA texture '{0}' has invalid size {1}x{2}", filePath, width, height);
			return false;
		}

		// Skips the image ID field, whose length was the first header byte.
		file.Seek(offset, SeekOrigin.Current);

		// Descriptor bit 5 (value 32) marks a top-left origin; Unity textures start at the bottom
		// row, so such images have their rows reversed on the way in.
		bool flipped = ((descriptor & 32) != 0);

		if (imageType == 3)
		{
			// grayscale (type 3)
			Color32[] colors = new Color32[width * height];

			tex.Resize(width, height);

			for (int y = 0; y < height; y++)
			{
				// cx starts at the destination row, reversed when flipped, and each row is read
				// left to right.
				int cx = (flipped ? height - 1 - y : y) * width;
				for (int x = 0; x < width; x++)
				{
					byte a = file.ReadByteValue();
					// The gray value fills red, green and blue; alpha is opaque.
					colors[cx++] = new Color32(a, a, a, 0xFF);
				}
			}
			tex.SetPixels32(colors);
		}
		else
		{
			Color32[] colors = new Color32[width * height];

			tex.Resize(width, height);

			// Type 10 takes this branch whatever the depth; each pixel reads three bytes plus an
			// alpha byte unless the depth is 24.
			if (imageType == 10)
			{
				int index = 0;
				while (index < width * height)
				{
					byte h = file.ReadByteValue();
					// A packet header with bit 7 clear starts a raw packet of literal pixels; with
					// bit 7 set, one pixel is repeated. The low 7 bits plus one give 1 to 128
					// pixels, e.g. 0x83 is a run of 4.
					bool raw = ((h & 0x80) == 0);
					// Clamped to the pixels left, so a packet reaching past the end can't write
					// beyond colors.
					int workingcount = Mathf.Min((h & 0x7F) + 1, (width * height) - index);
					if (raw)
					{
						for (int i = 0; i < workingcount; i++)
						{
							byte b = file.ReadByteValue();
							byte g = file.ReadByteValue();
							byte r = file.ReadByteValue();
							byte a = depth == 24 ? (byte)0xFF : file.ReadByteValue();
							colors[FlipIndex(index++, width, height, flipped)] = new Color32(r, g, b, a);
						}
					}
					else
					{
						byte b = file.ReadByteValue();
						byte g = file.ReadByteValue();
						byte r = file.ReadByteValue();
						byte a = depth == 24 ? (byte)0xFF : file.ReadByteValue();
						Color32 c = new Color32(r, g, b, a);
						for (int i = 0; i < workingcount; i++)
						{
							colors[FlipIndex(index++, width, height, flipped)] = c;
						}
					}
				}
				// The clamp above makes index finish exactly at width * height, which this checks.
				CAssert.Check(index == width * height, "");
			}
			else if (depth == 24 || depth == 32)
			{
				// none compressed (type 2) (true color)
				for (int y = 0; y < height; y++)
				{
					// Any image type other than 3 and 10 with a 24 or 32-bit depth lands here and
					// is read as uncompressed true color, row by row in file order, reversed when
					// flipped.
					int row = ((flipped ? height - 1 - y : y) * width);
					for (int x = 0; x < width; x++)
					{
						byte b = file.ReadByteValue();
						byte g = file.ReadByteValue();
						byte r = file.ReadByteValue();
						byte a = depth == 24 ? (byte)0xFF : file.ReadByteValue();
						colors[row++] = new Color32(r, g, b, a);
					}
				}
			}
			else
			{
				//Indexed Colors (1)
				Color32[] clut = new Color32[CLUT_count];

				// Palette entries are blue, green, red, plus a fourth byte for 32-bit entries that
				// is read and discarded, so every palette color is opaque.
				if (CLUTdepth == 32)
				{
					for (int i = 0; i < CLUT_count; i++)
					{
						byte b = file.ReadByteValue();
						byte g = file.ReadByteValue();
						byte r = file.ReadByteValue();
						file.ReadByteValue();//reserved/alpha
						clut[i] = new Color32(r, g, b, 0xFF);
					}
				}
				else if (CLUTdepth == 24)
				{
					for (int i = 0; i < CLUT_count; i++)
					{
						byte b = file.ReadByteValue();
						byte g = file.ReadByteValue();
						byte r = file.ReadByteValue();
						clut[i] = new Color32(r, g, b, 0xFF);
					}
				}
				else
				{
					Debug.LogWarningFormat("TGA texture '{0}' has non 32/24 bit depth ColorMap", filePath, colormaptype, CLUT_offset);
				}

				if (imageType == 9)
				{
					// rle compressed indexed colors (type 9)
					int index = 0;
					while (index < width * height)
					{
						byte h = file.ReadByteValue();
						bool raw = ((h & 0x80) == 0);
						int workingcount = Mathf.Min((h & 0x7F) + 1, (width * height) - index);
						if (raw)
						{
							for (int i = 0; i < workingcount; i++)
							{
								// Each index is one byte, so at most the first 256 palette entries
								// can be reached; ClutEntry handles indexes past the palette.
								colors[FlipIndex(index++, width, height, flipped)] = ClutEntry(clut, file.ReadByteValue());
							}
						}
						else
						{
							byte b = file.ReadByteValue();
							for (int i = 0; i < workingcount; i++)
							{
								colors[FlipIndex(index++, width, height, flipped)] = ClutEntry(clut, b);
							}
						}
					}
					CAssert.Check(index == width * height, "");
				}
				else
				{
					for (int y = 0; y < height; y++)
					{
						int pixel = ((flipped ? height - 1 - y : y) * width);
						for (int x = 0; x < width; x++)
						{
							colors[pixel++] = ClutEntry(clut, file.ReadByteValue());
						}
					}
				}
			}
			tex.SetPixels32(colors);
		}
		// Apply with true as the first argument regenerates mipmaps before upload; true as the
		// second argument also makes the texture no longer readable from script.
		tex.Apply(true, updateImmediately);
		return true;
	}

	static Color32 ClutEntry (Color32[] clut, int i)
	{
		// Indexes outside the palette, including every index when the palette is empty, give
		// opaque black.
		return i < clut.Length ? clut[i] : new Color32(0, 0, 0, 0xFF);
	}

	static public Texture2D FillColor (this Texture2D tex, Color32 color)
	{
		return FillRect(tex, color, 0, 0, tex.width, tex.height);
	}

	static public Texture2D FillRect (this Texture2D tex, Color32 color, int sx, int sy, int ex, int ey)
	{
		// End coordinates are exclusive. SetPixel edits only the CPU copy, so the caller must call
		// Apply for the change to show.
		for (int y = sy; y < ey; y++)
		{
			for (int x = sx; x < ex; x++)
			{
				tex.SetPixel(x, y, color);
			}
		}
		return tex;
	}

	static public Texture2D MultiplyRect (this Texture2D tex, Color32 color, int sx, int sy, int ex, int ey)
	{
		for (int y = sy; y < ey; y++)
		{
			for (int x = sx; x < ex; x++)
			{
				// Multiplies every channel, alpha included, by color converted from 0-255 to 0-1;
				// a Color32 channel of 128 roughly halves the matching channel.
				tex.SetPixel(x, y, tex.GetPixel(x, y) * color);
			}
		}
		return tex;
	}

	static public Texture2D CloneTexture (this Texture2D tex, TextureFormat format, bool makeNoLongerReadable = true, bool updateImmediately = true, bool linear = true)
	{
		// Same size and mip count as the source, which must be readable for GetPixels. Only
		// level-0 pixels are copied; the first Apply argument decides whether the other levels are
		// regenerated from them.
		Texture2D result = new Texture2D(tex.width, tex.height, format, tex.mipmapCount, linear);
		result.SetPixels(tex.GetPixels());
		result.Apply(updateImmediately, makeNoLongerReadable);
		return result;
	}

	// -------------------------------------------------------------------------
	// Arrays

	static public bool ArrayEquals (this int[] a, int[] b)
	{
		// Equal lengths with element-wise equal values return true, so two empty arrays compare
		// equal.
		int length = a.Length;
		if (length != b.Length)
		{
			return false;
		}
		for (int i = 0; i < length; i++)
		{
			if (a[i] != b[i])
			{
				return false;
			}
		}
		return true;
	}

	// -------------------------------------------------------------------------
	// String

	static public readonly char[] QuoteOrLineEndChars = { '"', '\r', '\n' };
	static public readonly char[] WhitespaceChars = { ' ', '\t', '\r', '\n' };
	static public readonly char[] LineEndChars = { '\r', '\n' };

	static public string StripComments (this string s, bool removeEmptyLines, bool removeWhitespace, bool removeLineComments = true, bool punctuationSpaceLinebreak = false)
	{
		bool isInString = false;
		bool bFirstCharacter = true;
		string sLF = "\n";
		StringBuilder sb = new StringBuilder(s.Length);

		char c;
		for (int i = 0; i < s.Length; i++)
		{
			c = s[i];
			if (c == '\n' || c == '\r')
			{
				if (!bFirstCharacter || !removeEmptyLines)
				{
					// A two-character line end is consumed whole and remembered as the separator
					// style for later lines.
					if (c == '\r' && (i < s.Length - 1) && (s[i + 1] == '\n'))
					{
						sLF = "\r\n";
						i++;
					}
					else if (c == '\n' && (i < s.Length - 1) && (s[i + 1] == '\r'))
					{
						sLF = "\n\r";
						i++;
					}
					// A blank line is kept only once something has been written, so leading blank
					// lines are dropped even when empty lines are kept.
					if (bFirstCharacter && !removeEmptyLines && sb.Length > 0)
					{
						// keep empty line, but not as first line
						sb.Append(sLF);
					}
				}
				bFirstCharacter = true;
				// A quote never carries past a line end, so an unclosed quote affects only its own
				// line.
				isInString = false;
				continue;
			}
			if (c == '"')
			{
				// Inside quotes slashes are plain text, so a quoted a//b survives intact.
				isInString = !isInString;
			}
			else if (!isInString)
			{
				if (c == '/')
				{
					char c2 = (i < s.Length - 1 ? s[i + 1] : '\0');
					if (c2 == '*')
					{
						// multi-line comment
						if (i >= s.Length - 2)
						{
							break;
						}
						i = s.IndexOf("*/", i + 2);
						if (i < 0)
						{
							break;
						}
						i++;
						continue;
					}
					if (c2 == '/' && !(i != 0 && s[i - 1] == ':'))
					{
						// single line comment
						if (removeLineComments)
						{
							if (i >= s.Length - 2)
							{
								break;
							}
							// Stops on the line end and steps back one, so the next iteration
							// handles that line end normally.
							i = s.IndexOfAny(LineEndChars, i + 2);
							if (i < 0)
							{
								break;
							}
							i--;
							continue;
						}
						// With removeLineComments false the comment is copied through to the line
						// end.
						int j = s.IndexOfAny(LineEndChars, i);
						if (j < 0)
						{
							break;
						}
						if (bFirstCharacter && (sb.Length > 0))
						{
							sb.Append(sLF);
						}
						bFirstCharacter = false;
						sb.Append(s.Substring(i, j - i));
						i = j - 1;
						continue;
					}
				}
				else if ((bFirstCharacter & removeWhitespace) && (c == ' ' || c == '\t'))
				{
					// remove space or tab at the start of the line
					continue;
				}
			}
			// First kept character of a line: write the separator for the previous line, unless
			// nothing has been output yet.
			if (bFirstCharacter && (sb.Length > 0))
			{
				sb.Append(sLF);
			}
			if (punctuationSpaceLinebreak && c == ' ')
			{
				char c2 = (i < s.Length - 1 ? s[i + 1] : '\0');
				// A space before !, ;, : or ? becomes a no-break space (U+00A0), so the mark stays
				// on the same line when text wraps.
				if ("!;:?".IndexOf(c2) >= 0)
				{
					c = '\u00A0';
				}
			}
			bFirstCharacter = false;
			sb.Append(c);
		}
		// A trailing line end is kept as a final separator when empty lines are kept: "a\n"
		// returns "a\n", while "a" returns "a".
		if (bFirstCharacter && !removeEmptyLines && s.Length > 0)
		{
			sb.Append(sLF);
		}
		return sb.ToString();
	}

	// return number of occurence of c in string that finish before index = last
	static public int CountChar (this string s, char c, int start = 0, int last = -1)
	{
		// For "a,b,c" counting ',' with last 3, the commas at 1 and 3 both count, giving 2.
		int count = 0;
		// last is inclusive: a match exactly at last still counts, and -1 means no limit.
		while ((start = s.IndexOf(c, start)) != -1)
		{
			if (last != -1 && start > last)
			{
				break;
			}
			count++;
			start++;
		}
		return count;
	}

	static public char CharAt (this string s, int index = 0)
	{
		// Out-of-range indexes, negative ones included, give '\0' instead of throwing, which lets
		// callers peek ahead without length checks.
		if (index < 0 || index >= s.Length)
		{
			return '\0';
		}
		return s[index];
	}

	// skip spaces and tabs, -1 if the end of the string is reached
	static public int SkipBlanks (this string s, int startIndex = 0)
	{
		// A negative start, such as -1 from an earlier helper, passes through as -1, so calls can
		// be chained.
		if (startIndex < 0)
		{
			return -1;
		}
		while (startIndex < s.Length)
		{
			char c = s[startIndex];
			if (c != ' ' && c != '\t')
			{
				return startIndex;
			}
			startIndex++;
		}
		return -1;
	}

	// to get the position of character that follow the '\n'
	static public int NextLineStart (this string s, int startIndex = 0)
	{
		if (startIndex < 0)
		{
			return -1;
		}
		// The search starts at a position clamped to the last character. A '\r' right after the
		// '\n' is skipped too, and -1 is returned when no '\n' follows or nothing comes after it;
		// for "ab\ncd" from 0 the result is 3.
		int newLineIndex = s.IndexOf('\n', Mathf.Min(s.Length - 1, startIndex));
		if (newLineIndex >= 0)
		{
			++newLineIndex;
			if (newLineIndex >= s.Length)
			{
				newLineIndex = -1;
			}
			else if (s[newLineIndex] == '\r')
			{
				++newLineIndex;
				if (newLineIndex >= s.Length)
				{
					newLineIndex = -1;
				}
			}
		}
		return newLineIndex;
	}

	static public int FindOpenBrace (this string s, int startIndex)
	{
		int hookIndex;
		while (true)
		{
			// Only the first non-blank character of each line is tested, so a '{' later on a line
			// is not found; a -1 from SkipBlanks or NextLineStart ends the search.
			hookIndex = s.SkipBlanks(startIndex);
			if (hookIndex < 0)
			{
				return -1;
			}
			if (s[hookIndex] == '{')
			{
				return hookIndex;
			}
			startIndex = s.NextLineStart(hookIndex);
		}
	}

	static public int ParseInt (this string s)
	{
		int value = 0;
		// On failure TryParse sets value to 0, so non-numbers, null and out-of-range text all
		// return 0; parsing follows the current culture's integer rules.
		int.TryParse(s, out value);
		return value;
	}

	static public string ReadTokenLower (this string s, ref int index, bool bIgnoreHeadingSpaces = true, bool warnIfMissing = false)
	{
		return s.ReadToken(ref index, bIgnoreHeadingSpaces, warnIfMissing).ToLowerInvariant();
	}

	static public string ReadToken (this string s, ref int index, bool bIgnoreHeadingSpaces = true, bool warnIfMissing = false)
	{
		if (bIgnoreHeadingSpaces)
		{
			index = s.SkipBlanks(index);
		}
		string param;
		if (index >= s.Length || index < 0)
		{
			return string.Empty;
		}
		// A token starting with '"' runs to the closing quote or the line end and may hold spaces;
		// otherwise it ends at a space, tab or line end.
		bool quoted = (s[index] == '"');
		if (quoted)
		{
			++index;
		}
		int start = index;
		// index is left on the terminator, past a closing quote, or at -1 when the token ran to
		// the end of s, after which every call returns empty. For the text a "b c" d, successive
		// calls yield a (index 1), b c (index 7) and d (index -1).
		index = s.IndexOfAny(quoted ? QuoteOrLineEndChars : WhitespaceChars, start);
		int end = index < 0 ? s.Length : index;
		param = s.Substring(start, end - start);
		if (quoted && s.CharAt(end) == '"')
		{
			++index;
		}
		if (warnIfMissing && param.Length == 0)
		{
			Debug.LogWarning("Not enough parameters in '" + s + "'");
		}
		return param;
	}

	static public string ReadUntil (this string s, ref int index, char parameterSeparator = '<')
	{
		string param;
		// index becomes the separator's position, not past it, so the caller must step over the
		// separator; with none left the rest of s is returned and index is -1. For "x<y" from 0
		// the result is "x" with index 1.
		int param_end = s.IndexOf(parameterSeparator, index);
		if (param_end < 0)
		{
			param = s.Substring(index);
		}
		else
		{
			param = s.Substring(index, param_end - index);
		}
		index = param_end;
		return param;
	}

	static public string ReadLine (this string s, ref int index, bool bIgnoreHeadingSpaces = true, char bIgnoreAfterThisCharacter = '\uFFFF', bool takePunctuationSpaceLinebreakWithoutCommand = false)
	{
		// Stops before a line end, before a "//" comment (unless the slashes follow ':' after the
		// first character, as in a URL), or at bIgnoreAfterThisCharacter, whose default never
		// occurs in normal text. index stays on the stopping character, or becomes -1 when the
		// string ran out.
		int begin = index;
		if (bIgnoreHeadingSpaces)
		{
			index = s.SkipBlanks(index);
			if (index < 0)
			{
				return string.Empty;
			}
		}
		while (index < s.Length)
		{
			char c = s[index];
			if (c == bIgnoreAfterThisCharacter)
			{
				// In this mode the stop character ends the line only when an ASCII letter follows
				// it; followed by anything else it is kept as text.
				if (!takePunctuationSpaceLinebreakWithoutCommand)
				{
					break;
				}

				char cLower = s.CharAt(index + 1).ToLowerAscii();
				if (cLower >= 'a' && cLower <= 'z')
				{
					break;
				}
			}
			if (c == '\n' || c == '\r')
			{
				break;
			}
			if (c == '/')
			{
				char c2 = s.CharAt(index + 1);
				if (c2 == '/')
				{
					// ignore comment
					if (!(index != begin && s[index - 1] == ':'))
					{
						break;
					}
				}
			}
			index++;
		}
		string result = s.Substring(begin, index - begin);
		if (index >= s.Length)
		{
			index = -1;
		}
		return result;
	}

	static public string[] SplitOn (this string s, char parameterSeparator = ' ')
	{
		// Empty entries are kept: "a  b" split on space gives a, an empty string and b. Any other
		// separator also trims each entry, so "a, b" on ',' gives a and b.
		string[] list = s.Split(parameterSeparator);
		// trim if spaces
		if (parameterSeparator != ' ')
		{
			for (int i = 0; i < list.Length; i++)
			{
				list[i] = list[i].Trim();
			}
		}
		return list;
	}

	/// <summary>
	/// Splits lines separated by '\r' and '\n', but ignore empty lines.
	/// </summary>
	/// <param name="s">The string to split.</param>
	/// <returns>The string list split on '\r' and '\n'.</returns>
	static public string[] SplitLines (this string s)
	{
		return s.Split(LineEndChars, StringSplitOptions.RemoveEmptyEntries);
	}

	static public string[] SplitTrimmed (this string s, char[] parameterSeparator)
	{
		// Empty entries are removed before trimming, so an entry of only spaces survives as an
		// empty string: "a, ,b" on ',' gives a, an empty string and b.
		string[] list = s.Split(parameterSeparator, StringSplitOptions.RemoveEmptyEntries);
		// trim if spaces
		if (parameterSeparator.Length != 1 || parameterSeparator[0] != ' ')
		{
			for (int i = 0; i < list.Length; i++)
			{
				list[i] = list[i].Trim();
			}
		}
		return list;
	}

	static public string[] SplitTrimmedChar (this string s, char parameterSeparator)
	{
		string[] list = s.Split(new char[] { parameterSeparator }, StringSplitOptions.RemoveEmptyEntries);
		if (parameterSeparator != ' ')
		{
			for (int i = 0; i < list.Length; i++)
			{
				list[i] = list[i].Trim();
			}
		}
		return list;
	}

	static public int[] ParseIntArray (this string s, char parameterSeparator = ' ')
	{
		string[] ss = s.SplitOn(parameterSeparator);
		int[] values = new int[ss.Length];
		for (int i = 0; i < ss.Length; i++)
		{
			// A token that doesn't parse logs a warning and leaves 0 in its slot; the array length
			// always equals the token count.
			if (!int.TryParse(ss[i], out values[i]))
			{
				Debug.LogWarningFormat("Token #{0} '{1}' in '{2}' isn't a number", i, ss[i], s);
			}
		}
		return values;
	}

	static public string[] LowerCopy (this string[] sa)
	{
		if (sa == null)
		{
			return null;
		}
		// Returns a new array and leaves the input as it was, unlike LowerInPlace.
		string[] result = new string[sa.Length];
		for (int i = 0; i < sa.Length; i++)
		{
			result[i] = sa[i].ToLowerInvariant();
		}
		return result;
	}

	static public string[] LowerInPlace (this string[] sa)
	{
		if (sa == null)
		{
			return null;
		}
		for (int i = 0; i < sa.Length; i++)
		{
			sa[i] = sa[i].ToLowerInvariant();
		}
		return sa;
	}

	static public bool StartsWithNumber (this string s)
	{
		if (s.Length == 0)
			return false;
		char c = s[0];
		// Only the first character is tested, so "-" alone or "-x" counts as a number, while a
		// leading '+' or '.' doesn't.
		return (c >= '0' && c <= '9') || c == '-';
	}

	static public bool TryParseHexUInt (this string s, out uint v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		// The narrowing casts here and below keep only the low bits of the 64-bit result: "0x1FF"
		// gives 0xFF as a byte, and "0xFF" gives -1 as an sbyte. v is set even when parsing fails,
		// to whatever had been accumulated.
		v = (uint)v_;
		return result;
	}

	static public bool TryParseHexInt (this string s, out int v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		v = (int)v_;
		return result;
	}

	static public bool TryParseHexUShort (this string s, out ushort v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		v = (ushort)v_;
		return result;
	}

	static public bool TryParseHexShort (this string s, out short v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		v = (short)v_;
		return result;
	}

	static public bool TryParseHexSByte (this string s, out sbyte v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		v = (sbyte)v_;
		return result;
	}

	static public bool TryParseHexByte (this string s, out byte v, bool requirePrefix = true)
	{
		long v_;
		bool result = s.TryParseHex(out v_, requirePrefix);
		v = (byte)v_;
		return result;
	}

	static public bool TryParseHex (this string s, out long v, bool requirePrefix = true)
	{
		// Both "0x" alone and an empty string without the prefix requirement return true with 0.
		// Each digit shifts in four bits: "0x1A" gives 1, then 16 + 10 = 26.
		v = 0;
		if (requirePrefix)
		{
			// The prefix must be a lowercase "0x"; "0X" is rejected.
			if (s.Length < 2 || s[0] != '0' || s[1] != 'x')
			{
				return false;
			}
		}
		int i = requirePrefix ? 2 : 0;
		while (i < s.Length)
		{
			uint c = (uint)s[i++];
			if (c >= '0' && c <= '9')
			{
				v <<= 4;
				v += c - '0';
			}
			else
			{
				// Setting bit 0x20 folds upper case to lower. More than 16 digits shift high digits
				// out.
				c |= 0x20;
				if (c >= 'a' && c <= 'f')
				{
					v <<= 4;
					v += (c - 'a') + 10;
				}
				else
				{
					return false;
				}
			}
		}
		return true;
	}

	static public int ParseIntFast (this string s, int index = 0)
	{
		if (s.Length <= index)
		{
			return 0;
		}

		int done = 0;
		// Reads only the leading digits after an optional '-' and stops at the first other
		// character: "42px" gives 42, while "abc" and "+5" give 0.
		bool negative = (s[index] == '-');

		if (negative)
		{
			// A lone "-" returns 0.
			if (s.Length == index + 1)
				return 0;
			++index;
		}
		for (; ; )
		{
			// The unsigned subtraction wraps characters below '0' to large values, so one
			// comparison rejects everything but 0 to 9.
			uint c = (uint)(s[index] - '0');
			if (c > 9)
				break;

			// The shifts compute done * 10 as 8x + 2x; there is no overflow check, so values
			// beyond the int range wrap around.
			done = (done << 3) + (done << 1);
			done += (int)c;

			if (++index >= s.Length)
				break;
		}

		if (negative)
			done = -done;

		return done;
	}

	// like ParseInt but continue index, (eg: use parameter as index variable)
	static public int ParseIntAdvance (this string s, ref int index)
	{
		if (s.Length <= index)
		{
			return 0;
		}

		int done = 0;
		bool negative = s[index] == '-';

		if (negative)
		{
			if (s.Length == index + 1)
				return 0;
			++index;
		}
		for (; ;)
		{
			uint c = (uint)(s[index] - '0');
			if (c > 9)
				break;

			done = ((done << 3) + (done << 1));
			done += (int)c;

			// index is left on the first non-digit, or at s.Length after the last digit, so
			// "12,34" from 0 returns 12 with index 2 on the comma; an index already at the end
			// returns 0 and is left as it was.
			if (++index >= s.Length)
				break;
		}

		if (negative)
			done = -done;

		return done;
	}

	static public float ParseFloat (this string s)
	{
		float result;
		// Any text MathUtils.TryParseFloat rejects becomes 0.
		if (MathUtils.TryParseFloat(s, out result))
		{
			return result;
		}
		return 0;
	}

	static public double ParseDouble (this string s, int index = 0)
	{
		if (s.Length <= index)
		{
			return 0;
		}

		double done = 0;
		double power = 0;
		// Plain decimal only: an optional '-', digits and one '.', with no exponent or grouping
		// and '.' whatever the culture. Parsing stops at any other character or a second '.', so
		// "-3.5x" gives -3.5 and "1.2.3" gives 1.2.
		bool negative = (s[index] == '-');

		if (negative)
		{
			if (s.Length == index + 1)
				return 0;
			++index;
		}
		for (; ;)
		{
			char cc = s[index];
			if (cc == '.')
			{
				// power is 0 before the point and afterwards the place value of the latest
				// fractional digit, so a second '.' shows up as power being nonzero.
				if (power != 0)
				{
					break;
				}
				power = 1;
			}
			else
			{
				uint c = (uint)(cc - '0');
				if (c > 9)
					break;

				// Each fractional digit is one tenth of the last: "2.25" adds 0.2 then 0.05.
				if (power != 0)
					power *= 0.1;

				if (power == 0)
				{
					done *= 10;
					done += (int)c;
				}
				else
				{
					done += power * (int)c;
				}
			}

			if (++index >= s.Length)
				break;
		}

		if (negative)
			done = -done;

		return done;
	}

	static public Vector3 ParseVector3 (this string s)
	{
		// "1 2 3" value = axix
		string[] Strings = s.Trim().SplitOn(' ');
		if (Strings.Length != 3)
		{
			Debug.LogWarningFormat("'{0}' isn't a Vector3 (required separator is space)\n", s);
			return Vector3.zero;
		}
		Vector3 v = new Vector3();
		for (int i = 0; i < 3; i++)
		{
			float f;
			if (MathUtils.TryParseFloat(Strings[i], out f))
			{
				// A bad component logs a warning and stays 0, while the other components are still
				// set.
				v[i] = f;
			}
			else
			{
				Debug.LogWarningFormat("'{0}' for Vector3 '{1}' isn't a float\n", Strings[i], s);
			}
		}
		return v;
	}

	static public Vector3Fixed ParseGenericVector (this string s)
	{
		// "1 2 3" value = axix
		string[] Strings = s.Trim().SplitOn(' ');
		Vector3Fixed v = new Vector3Fixed();
		if (Strings.Length != 3)
		{
			Debug.LogWarningFormat("'{0}' isn't a Vector3 (required separator is space)\n", s);
			return v;
		}
		for (int i = 0; i < 3; i++)
		{
			// Each token goes to the FixedPoint string constructor; a wrong token count returns a
			// default vector.
			v[i] = new FixedPoint(Strings[i]);
		}
		return v;
	}

	static public int LastIndexOfAny (this string s, string[] listing, int startIndex, out int length)
	{
		int result = -1;
		length = 0;
		for (int i = 0; i < listing.Length; i++)
		{
			// LastIndexOf searches backward from startIndex. The latest start wins, and on equal
			// starts the earlier entry of listing is kept because the test is strict; for "a+b-c"
			// with + and - from index 4, the result is 3 with length 1.
			int position = s.LastIndexOf(listing[i], startIndex);
			if (position >= 0 && position > result)
			{
				length = listing[i].Length;
				result = position;
			}
		}
		return result;
	}

	static public bool EndsWithAt (string s, string rvalue)
	{
		// Ordinal, case-sensitive comparison of the last rvalue.Length characters; an empty rvalue
		// always matches.
		int rLength = rvalue.Length;
		if (rLength > s.Length)
		{
			return false;
		}
		int index = s.Length - rLength;
		for (int i = 0; i < rLength; i++)
		{
			if (s[index] != rvalue[i])
			{
				return false;
			}
			index++;
		}
		return true;
	}

	static public bool StartsWithAt (string s, string rvalue, int index = 0)
	{
		int rLength = rvalue.Length;
		// index is the start offset in s, so the text only has to fit after it.
		if (rLength > s.Length - index)
		{
			return false;
		}
		// Compares char by char, case-sensitive: StartsWithAt("xhttp", "http", 1) is true.
		for (int i = 0; i < rLength; i++)
		{
			if (s[index] != rvalue[i])
			{
				return false;
			}
			index++;
		}
		return true;
	}

	static public char ToLowerAscii (this char c)
	{
		// Only A to Z change; accented and other non-ASCII letters pass through, so the result
		// doesn't depend on culture.
		if (c >= 'A' && c <= 'Z')
		{
			return (char)(c + ('a' - 'A'));
		}
		return c;
	}

	static public char ToUpperAscii (this char c)
	{
		if (c >= 'a' && c <= 'z')
		{
			return (char)(c + ('A' - 'a'));
		}
		return c;
	}

	static public bool IsUpperAscii (this char c)
	{
		return (c >= 'A' && c <= 'Z');
	}

	static public bool EndsWithIgnoreCase (string s, string rvalue)
	{
		int rLength = rvalue.Length;
		if (rLength > s.Length)
		{
			return false;
		}
		int index = s.Length - rLength;
		for (int i = 0; i < rLength; i++)
		{
			char c = s[index];
			char cr = rvalue[i];
			// Case folding is ASCII only, so ".HTML" matches ".html", but non-ASCII letters must
			// match exactly.
			if (c != cr && c.ToLowerAscii() != cr.ToLowerAscii())
			{
				return false;
			}
			index++;
		}
		return true;
	}

	static public bool StartsWithIgnoreCase (string s, string rvalue, int index = 0)
	{
		int rLength = rvalue.Length;
		// As in StartsWithAt, index is where the comparison begins in s.
		if (rLength > s.Length - index)
		{
			return false;
		}
		for (int i = 0; i < rLength; i++)
		{
			char c = s[index];
			char cr = rvalue[i];
			if (c != cr && c.ToLowerAscii() != cr.ToLowerAscii())
			{
				return false;
			}
			index++;
		}
		return true;
	}

	static public string WrapText (this string s, int columnBreak, CStringBuilder cStringBuilderNoAlloc = null)
	{
		bool bAlloc = false;
		// Without a caller builder, short text returns as it is, and the shared s_WrapBuilder is
		// cleared and reused, with the result copied out by ToString at the end. With a caller
		// builder the text is appended to it and null is returned.
		if (cStringBuilderNoAlloc == null)
		{
			if (s.Length < columnBreak)
			{
				return s;
			}
			bAlloc = true;

			// shared builder to avoid Garbage Collection allocations
			if (s_WrapBuilder == null)
			{
				s_WrapBuilder = new CStringBuilder(1024);
			}
			cStringBuilderNoAlloc = s_WrapBuilder;
			cStringBuilderNoAlloc.Length = 0;
		}

		int column = 0;
		int lastWordBegin = 0;
		int lastWordEnd = -1;
		int lastWordBeginColumnDecrement = 0;
		// lastWordEnd is the latest space where a break may go, or -1;
		// lastWordBeginColumnDecrement counts the visible characters since that space, so the next
		// line's column can start at the length already carried onto it.
		bool bInCommand = false;

		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (bInCommand)
			{
				if (c == '>')
				{
					bInCommand = false;
				}
				continue;
			}
			// '<' followed by '/' or a lowercase letter opens a tag, skipped up to '>' without
			// counting columns; the tag itself stays in the copied text.
			if (c == '<')
			{
				if (i < s.Length - 1)
				{
					char c2 = s[i + 1];
					if (c2 == '/' || (c2 >= 'a' && c2 <= 'z'))
					{
						bInCommand = true;
						i++;
						continue;
					}
				}
			}
			else if (c == ' ')
			{
				// A space before a character in PunctuationChars is not a break point, so a mark
				// such as ? or ! never starts a line.
				if (i >= s.Length - 1 || PunctuationChars.IndexOf(s[i + 1]) < 0)
				{
					lastWordEnd = i;
					lastWordBeginColumnDecrement = 0;
				}
			}
			else if (c == '\n')
			{
				// An existing line end flushes everything up to and including it and restarts the
				// column count.
				cStringBuilderNoAlloc += s.Substring(lastWordBegin, i - lastWordBegin + 1);
				lastWordEnd = -1;
				lastWordBegin = i + 1;
				column = 0;
				continue;
			}
			// With columnBreak 5, "ab cd ef" breaks at its spaces into ab, cd and ef on three
			// lines, the spaces dropped; "abcdefgh" has no space and is cut as abcde- followed by
			// fgh.
			if ((++column) == columnBreak)
			{
				if (lastWordEnd < 0)
				{
					// add '-' at cut position
					cStringBuilderNoAlloc += s.Substring(lastWordBegin, i - lastWordBegin + 1);
					cStringBuilderNoAlloc += "-";
					lastWordBegin = i + 1;
					column = 0;
				}
				else
				{
					cStringBuilderNoAlloc += s.Substring(lastWordBegin, lastWordEnd - lastWordBegin);
					lastWordBegin = lastWordEnd + 1;
					// The new line already holds the characters after the break space, so column
					// restarts at that count rather than 0.
					column = lastWordBeginColumnDecrement;
				}
				cStringBuilderNoAlloc += "\n";
				lastWordEnd = -1;
			}
			lastWordBeginColumnDecrement++;
		}
		cStringBuilderNoAlloc += s.Substring(lastWordBegin, s.Length - lastWordBegin);

		return bAlloc ? cStringBuilderNoAlloc.ToString() : null;
	}

	static public string FormatSigned (float value, bool useInteger = false)
	{
		if (useInteger)
		{
			// Sections give positive, negative and zero formats: 3.6 rounds to 4 and prints +4, -2
			// prints -2, and 0 prints 0 without a sign.
			return Mathf.RoundToInt(value).ToString("+#;-#;0");
		}
		// One decimal, with the current culture's separator: 2.5 prints +2.5.
		return value.ToString("+0.0;-0.0;0");
	}

	static public string AppendContext (string t, string contextualize)
	{
		if (contextualize != null)
		{
			t += " (in " + contextualize + ")";
		}
		return t;
	}

	static public int ValidateOption (string s, string[] ls, string name, string contextualize = null, int defaultValue = 0)
	{
		if (s == null)
		{
			return defaultValue;
		}
		// Matching is exact and case-sensitive, and the index of the first equal entry is
		// returned. A null s returns defaultValue without a warning; an unknown value warns, lists
		// the allowed values and also returns defaultValue.
		for (int i = 0; i < ls.Length; i++)
		{
			if (ls[i] == s)
			{
				return i;
			}
		}
		Debug.LogWarning(AppendContext("'" + s + "' isn't a " + name, contextualize));

		string possibilities = "Possible Values: ";
		for (int i = 0; i < ls.Length; i++)
		{
			possibilities += " " + ls[i];
		}
		Debug.Log(possibilities);
		return defaultValue;
	}

	static public string ExpandPathPlus (this string command)
	{
		// Rewrites "/group/name+rest" as "{group.name}+rest", e.g. "/a/b+1" becomes "{a.b}+1"; '+'
		// is searched for first, then '-'. With no sign after the second slash, or no second
		// slash, the command comes back unchanged. command must not be empty.
		if (command[0] == '/')
		{
			int slash = command.IndexOf('/', 1);
			if (slash >= 0)
			{
				int sign = command.IndexOf('+', slash);
				if (sign < 0)
				{
					sign = command.IndexOf('-', slash);
				}
				if (sign >= 0)
				{
					if (sign > slash)
					{
						command = "{" + command.Substring(1, slash - 1) + "." + command.Substring(slash + 1, sign - (slash + 1)) + "}" + command.Substring(sign);
					}
				}
			}
		}
		return command;
	}

	static public string ExpandPathSuffix (this string command)
	{
		// The same rewrite, with the sign optional: "/a/b" becomes "{a.b}" and "/a/b-2" becomes
		// "{a.b}-2".
		if (command[0] == '/')
		{
			int slash = command.IndexOf('/', 1);
			if (slash >= 0)
			{
				int index = command.IndexOf('+', slash);
				if (index < 0)
				{
					index = command.IndexOf('-', slash);
				}
				if (index < 0)
				{
					index = command.Length;
				}
				command = "{" + command.Substring(1, slash - 1) + "." + command.Substring(slash + 1, index - (slash + 1)) + "}" + command.Substring(index);
			}
		}
		return command;
	}

	static public string[] GetBracedParts (this string s)
	{
		// Takes s to start with '{' and reads up to the first '}': "{a.b}+1" gives a and b, each
		// trimmed by SplitOn; with no '}' the result is null.
		int end = s.IndexOf('}', 1);
		if (end >= 0)
		{
			return s.Substring(1, end - 1).SplitOn('.');
		}
		return null;
	}

	// add tabs to reach a min length
	static public string PadTabsTo (this string s, int size)
	{
		if (s.Length >= size)
			return s;

		// Adds one tab per started 8 characters missing: length 5 padded to size 16 lacks 11,
		// giving (11 + 7) / 8 = 2 tabs.
		for (int tabs = (size - s.Length + 7) / 8, i = 0; i < tabs; i++)
		{
			s += "\t";
		}
		return s;
	}

	static public string ReverseString (this string s)
	{
		char[] value = new char[s.Length];

		for (int i = 0; i < s.Length; i++)
		{
			value[i] = s[s.Length - i - 1];
		}
		return new string(value);
	}

	static public string SetCharAt (this string value, int index, char v)
	{
		char[] tmp = value.ToCharArray();
		tmp[index] = v;
		return new string(tmp);
	}

	static public string OffsetCharAt (this string value, int index, int addU16)
	{
		char[] tmp = value.ToCharArray();
		char tmp16 = tmp[index];
		tmp16 = (char) (tmp16 + addU16);
		tmp[index] = tmp16;
		return new string(tmp);
	}

	static public string PadToTabStop (this string s, int minSize = 0)
	{
		// Adds tabs while the counted length stays below 24, stepping by 8: length 5 gets 3 tabs,
		// 20 gets 1, and 24 or more gets none; minSize is added to the counted length.
		for (int i = s.Length + minSize; i < 24; i += 8)
		{
			s += "\t";
		}
		return s;
	}

	static public string FormatKeyValue (this string s, string v, int add = 0)
	{
		// The same idea with a limit of 16: a key of length 5 gets 2 tabs, 10 gets 1, 16 or more
		// none; the line then ends with "=", a tab, the value and '\n'.
		for (int i = s.Length + add; i < 16; i += 8)
		{
			s += "\t";
		}
		return s + "=\t" + v + "\n";
	}

	static public string FormatKeyFloat (this string s, float v, int add = 0)
	{
		// Invariant culture and up to three decimals with trailing zeros dropped: 1.23456 gives
		// 1.235 and 2 gives 2.
		return s.FormatKeyValue(v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), add);
	}

	static public string RemoveChars (this string s, params char[] removed)
	{
		int length = s.Length;
		int count = 0;
		int removedCount = removed.Length;
		char[] kept = new char[length];
		// Each character is checked against every removed char; j reaching removedCount means no
		// match, so the character is kept. The buffer is sized for the case where nothing is
		// removed.
		for (int i = 0; i < length; i++)
		{
			char c = s[i];
			int j = 0;
			for (; j < removedCount; j++)
			{
				if (c == removed[j])
				{
					break;
				}
			}
			if (j == removedCount)
			{
				kept[count++] = c;
			}
		}
		return new string(kept, 0, count);
	}

	static public string RemoveChar (this string s, char c)
	{
		return s.RemoveChars(new char[] { c });
	}

	static public string ReplaceFirst (this string s, string a, string b)
	{
		// Only the first occurrence is replaced; when there is none, s itself is returned.
		int index = s.IndexOf(a);
		if (index < 0)
			return s;
		return s.Substring(0, index) + b + s.Substring(index + a.Length);
	}

	static public void SetCulture (string localizationCode)
	{
		// sets CultureInfo for Upper() calls, depending on localization code
		if (string.IsNullOrEmpty(localizationCode) || localizationCode == "LanguageCode")
		{
			CurrentCulture = new CultureInfo("fr-FR");
			return;
		}
		try
		{
			CurrentCulture = new CultureInfo(localizationCode);
		}
		catch (Exception e)
		{
			Debug.LogWarningFormat("Warning: culture '{0}' doesn't exist ? Error = '{1}'", localizationCode, e);
		}
	}

	static public string ToUpperCulture (this string s)
	{
		// Culture matters for letters such as i, which uppercases to a dotted capital in Turkish;
		// until SetCulture sets a culture, invariant rules are used.
		if (CurrentCulture != null)
		{
			return s.ToUpper(CurrentCulture);
		}
		return s.ToUpperInvariant();
	}

	static public bool IsSpecialPrefix (this char c)
	{
		return (c == '/' || c == '$' || c == '{');
	}

	// search offset of end of substring
	static public int IndexAfter (this string s, string substring, int index = 0)
	{
		int end = s.IndexOf(substring, index);
		if (end >= 0)
		{
			// For "key=value" and "=", the result is 4, the start of value; -1 when the substring
			// is absent.
			end += substring.Length;
		}
		return end;
	}

	static public int IndexOfNth (this string s, string substring, int iMax, int index = 0)
	{
		for (int i = 0; i < iMax; i++)
		{
			// Each hit moves index one past the match start before the next search, and that is
			// also what is returned: in "a,b,c" with "," and iMax 2, the result is 4, one past the
			// second comma at 3. Fewer than iMax matches give -1, and iMax 0 returns index
			// unchanged.
			index = s.IndexOf(substring, index);
			if (index < 0)
			{
				break;
			}
			index++;
		}
		return index;
	}

	static public bool Match (this byte[] rawSample, byte[] rawPattern, int index = 0)
	{
		// True when rawPattern occurs in rawSample starting exactly at index; a pattern longer
		// than the remaining bytes fails at once.
		if (rawSample.Length - index < rawPattern.Length)
		{
			return false;
		}
		for (int i = 0; i < rawPattern.Length; ++i)
		{
			if (rawPattern[i] != rawSample[i + index])
			{
				return false;
			}
		}
		return true;
	}

	static public string RemoveRegex (this string s, string match)
	{
		// match is a regular expression, so characters such as '.' or '(' must be escaped to be
		// taken literally.
		return Regex.Replace(s, match, string.Empty);
	}

	static public string ReplaceRegex (this string s, string match, string replace)
	{
		return Regex.Replace(s, match, replace);
	}

	static public string EscapeUrl (this string s)
	{
		return UnityWebRequest.EscapeURL(s);
	}

	static public string GetDownloadText (this UnityWebRequest w)
	{
		// Returns null when the request has no download handler.
		if (w.downloadHandler == null)
			return null;
		return w.downloadHandler.text;
	}

	// destination members are updated from source
	static public void CopyMembers (object source, object destination)
	{
		// Covers the destination's public instance and static members, with nothing skipped.
		CopyMembersFiltered(source, destination, string.Empty, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
	}

	/// <summary>
	/// skippedNames is a comma list of member names to skip. Fields are read from the source by
	/// public name only; properties use the given flags.
	/// </summary>
	static public void CopyMembersFiltered (object source, object destination, string skippedNames, BindingFlags forPresentAndParentClasses)
	{
		string[] skipped = null;
		if (!string.IsNullOrEmpty(skippedNames))
		{
			// Names are split on ',' without trimming and compared exactly, so "a, b" skips a and
			// " b" with its leading space.
			skipped = skippedNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		// Destination members drive the copy; one with no same-named source member is skipped.
		foreach (MemberInfo dstMemberInfo in destination.GetType().GetMembers(forPresentAndParentClasses))
		{
			string field_name = dstMemberInfo.Name;
			if (!string.IsNullOrEmpty(skippedNames))
			{
				bool skip = false;
				foreach (string s in skipped)
				{
					if (s == field_name)
					{
						skip = true;
						break;
					}
				}
				if (skip)
					continue;
			}
			if (dstMemberInfo.MemberType == MemberTypes.Field)
			{
				// GetField without flags finds only public fields. The value is assigned as it is,
				// so a reference-type field ends up pointing at the same object in source and
				// destination.
				FieldInfo srcFieldInfo = source.GetType().GetField(field_name);
				if (srcFieldInfo == null)
					continue;
				object dstvalue = srcFieldInfo.GetValue(source);
				FieldInfo dstFieldInfo = (dstMemberInfo as FieldInfo);
				dstFieldInfo.SetValue(destination, dstvalue);
			}
			else if (dstMemberInfo.MemberType == MemberTypes.Property)
			{
				PropertyInfo dstPropertyInfo = dstMemberInfo as PropertyInfo;
				PropertyInfo srcPropertyInfo = source.GetType().GetProperty(field_name, forPresentAndParentClasses);
				// Read-only destination properties and write-only source properties are passed
				// over.
				if (srcPropertyInfo == null ||
					dstPropertyInfo.CanWrite == false ||
					srcPropertyInfo.CanRead == false)
					continue;

				// Arrays on both sides go to InterpreteArray; everything else goes to
				// InterpreteObject, which can fill the existing dstValue in place.
				object dstValue = dstPropertyInfo.GetValue(destination, null);
				object srcValue = srcPropertyInfo.GetValue(source, null);
				if (srcValue != null) // can only update if source is set
				{
					if (srcPropertyInfo.PropertyType.IsArray && dstPropertyInfo.PropertyType.IsArray && (srcValue != null))
					{
						InterpreteArray(source, destination, forPresentAndParentClasses, dstPropertyInfo, srcPropertyInfo, srcValue);
					}
					else
					{
						InterpreteObject(source, destination, forPresentAndParentClasses, dstPropertyInfo, srcPropertyInfo, dstValue, srcValue);
					}
				}
			}
		}
	}

	static void InterpreteObject (object source, object destination, BindingFlags forPresentAndParentClasses, PropertyInfo dstPropertyInfo, PropertyInfo srcPropertyInfo, object dstValue, object srcValue)
	{
		// A null class-typed destination gets a new instance from its parameterless constructor,
		// so nested members have somewhere to go; strings are not created.
		if (dstValue == null)
		{
			if (!dstPropertyInfo.PropertyType.IsValueType && dstPropertyInfo.PropertyType != typeof(string))
			{
				if (dstPropertyInfo.PropertyType.IsArray)
				{
					dstValue = Activator.CreateInstance(dstPropertyInfo.PropertyType.GetElementType());
				}
				else
				{
					dstValue = Activator.CreateInstance(dstPropertyInfo.PropertyType);
				}
			}
		}
		// Class types other than string are filled member by member through CopyMembersFiltered
		// with nothing skipped, and the property is then set to the filled object.
		if (!dstPropertyInfo.PropertyType.IsValueType && dstPropertyInfo.PropertyType != typeof(string))
		{
			// need to copy all members deeper
			GameUtils.CopyMembersFiltered(srcValue, dstValue, "", forPresentAndParentClasses);
			dstPropertyInfo.SetValue(destination, dstValue, null);
		}
		else
		if (dstPropertyInfo.PropertyType.FullName == srcPropertyInfo.PropertyType.FullName)
		{
			// Value types and strings with the same full type name are copied directly, reading
			// the source property again.
			object value = srcPropertyInfo.GetValue(source, null);
			dstPropertyInfo.SetValue(destination, value, null);
		}
		else if (dstValue != null)
		{
			// Differing value types get a member copy into the boxed destination value, which is
			// then written back.
			GameUtils.CopyMembersFiltered(srcValue, dstValue, "", forPresentAndParentClasses);
			dstPropertyInfo.SetValue(destination, dstValue, null);
		}
	}

	static void InterpreteArray (object source, object destination, BindingFlags forPresentAndParentClasses, PropertyInfo dstPropertyInfo, PropertyInfo srcPropertyInfo, object srcValue)
	{
		// The new array matches the source length. Strings and values of the source's own element
		// type are copied as they are; any other element is a fresh instance filled by member copy,
		// so those element types must be constructible.
		int dstArrayLength = (int) srcValue.GetType().InvokeMember("Length", BindingFlags.GetProperty, null, srcValue, null);
		System.Array dstArray = System.Array.CreateInstance(dstPropertyInfo.PropertyType.GetElementType(), dstArrayLength);
		System.Array srcArray = (System.Array) srcPropertyInfo.GetValue(source, null);
		Type elementType = dstPropertyInfo.PropertyType.GetElementType();
		// copyAsIs needs exactly matching element types, so an int[] source into a long[]
		// destination takes the member-copy path instead.
		bool copyAsIs = (elementType.IsValueType || elementType == typeof(string)) && elementType == srcPropertyInfo.PropertyType.GetElementType();

		for (int i = 0; i < srcArray.Length; i++)
		{
			object srcv = srcArray.GetValue(i);
			object dstv = srcv;
			if (!copyAsIs)
			{
				dstv = System.Activator.CreateInstance(dstPropertyInfo.PropertyType.GetElementType());
				GameUtils.CopyMembersFiltered(srcv, dstv, "", forPresentAndParentClasses);
			}
			dstArray.SetValue(dstv, i);
		}
		dstPropertyInfo.SetValue(destination, dstArray, null);
	}

	static public void QuitApplication ()
	{
		Application.runInBackground = true;
		// The flag is set before Application.Quit is called; Quit has no effect in the editor.
		GameSystem.m_Quitted = true;
		Application.Quit();
	}

	static public int BuildYear = 2018;
	static public int BuildMonth = 12;
	static public int BuildDay = 0;

	static public StopwatchTimer LoadTimer = new StopwatchTimer();

	static public string[] NameList = null;
	static public string[] SecondaryNameList = null;

	static public SteamAchievementManager.StatType[] CatalogEntries = null;

	/// <summary>
	/// Shared by every WrapText call made without a caller builder; created on first use with
	/// capacity 1024.
	/// </summary>
	static CStringBuilder s_WrapBuilder;

	/// <summary>
	/// Null until SetCulture first runs; ToUpperCulture falls back to invariant rules while it is
	/// null.
	/// </summary>
	static public CultureInfo CurrentCulture;

	/// <summary>
	/// A space before any of these characters is not a WrapText break point.
	/// </summary>
	static public string PunctuationChars = "?!;:";
	/// <summary>
	/// The generator behind RandomBetween, NextRandomInt and NextRandomFloat; the other Random*
	/// helpers use UnityEngine.Random.
	/// </summary>
	static public XorShiftRandom RandomSource = new XorShiftRandom();
}
