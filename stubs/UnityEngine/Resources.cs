// Stand-in for part of the Unity engine: Resources, TextAsset and AssetBundle.
// Resources.Load finds the objects the host or a test registered with Resources.RegisterPrefab (a member Unity does
// not have: prefabs, materials ... that a Unity build would hold), else files in the folder Resources.RootPath
// (default: "Resources" under the working directory): text files as TextAsset, images as Texture2D, sounds as
// AudioClip. Asset bundles are never found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public static class Resources
	{
		static readonly string[] s_TextExtensions = { ".txt", ".bytes", ".html", ".htm", ".xml", ".json", ".csv", ".yaml", ".fnt" };
		static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };
		static readonly string[] s_AudioExtensions = { ".wav", ".ogg", ".mp3" };
		static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

		// Folder that stands for the game's Resources; null means "Resources" under the working directory.
		public static string RootPath { get; set; }

		// Host and tests: makes obj the asset found at this path (no extension, '/' separators).
		public static void RegisterPrefab(string path, Object obj) { s_Registered[Normalize(path)] = obj; }

		static string Root { get { return RootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "Resources"); } }

		static string Normalize(string path) { return path.Replace('\\', '/').Trim('/'); }

		static bool Fits(Object o, Type type) { return o != null && (type == null || type.IsInstanceOfType(o)); }

		public static Object Load(string path) { return Load(path, null); }

		public static Object Load(string path, Type systemTypeInstance)
		{
			string key = Normalize(path);
			Object found;
			if (s_Registered.TryGetValue(key, out found) && Fits(found, systemTypeInstance))
				return found;
			if (s_Loaded.TryGetValue(key, out found) && found && Fits(found, systemTypeInstance))
				return found;
			string dir = Path.Combine(Root, Path.GetDirectoryName(key) ?? "");
			if (!Directory.Exists(dir))
				return null;
			string name = Path.GetFileName(key);
			foreach (string file in Directory.GetFiles(dir))
			{
				if (!string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
					continue;
				Object asset = LoadFile(file, systemTypeInstance);
				if (asset != null)
				{
					s_Loaded[key] = asset;
					return asset;
				}
			}
			return null;
		}

		static bool HasExtension(string file, string[] extensions)
		{
			return Array.IndexOf(extensions, Path.GetExtension(file).ToLowerInvariant()) >= 0;
		}

		static Object LoadFile(string file, Type type)
		{
			Object asset = null;
			if (HasExtension(file, s_TextExtensions))
				asset = new TextAsset(File.ReadAllBytes(file));
			else if (HasExtension(file, s_ImageExtensions))
			{
				Texture2D tex = new Texture2D(2, 2);
				if (ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
					asset = tex;
			}
			else if (HasExtension(file, s_AudioExtensions))
				asset = AudioClip.FromFile(file);
			if (!Fits(asset, type))
				return null;
			asset.name = Path.GetFileNameWithoutExtension(file);
			return asset;
		}

		// Everything registered under the folder, then the files in it (and its subfolders).
		public static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			string key = Normalize(path);
			List<Object> list = new List<Object>();
			foreach (KeyValuePair<string, Object> p in s_Registered)
				if ((key.Length == 0 || p.Key.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase)) && Fits(p.Value, systemTypeInstance))
					list.Add(p.Value);
			string dir = Path.Combine(Root, key);
			if (Directory.Exists(dir))
				foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
				{
					string rel = Path.GetRelativePath(Root, file).Replace('\\', '/');
					string assetKey = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
					Object asset = Load(assetKey, systemTypeInstance);
					if (asset != null && !list.Contains(asset))
						list.Add(asset);
				}
			return list.ToArray();
		}

		// The asset is dropped from the cache; a later Load reads it again.
		public static void UnloadAsset(Object assetToUnload)
		{
			foreach (KeyValuePair<string, Object> p in new List<KeyValuePair<string, Object>>(s_Loaded))
				if (ReferenceEquals(p.Value, assetToUnload))
					s_Loaded.Remove(p.Key);
		}

		internal static void ResetState()
		{
			s_Registered.Clear();
			s_Loaded.Clear();
			RootPath = null;
		}
	}

	//---------------------------------------------------------------------------
	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;

		internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

		public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }

		// UTF-8, without a byte order mark.
		public string text
		{
			get
			{
				int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
			}
		}

		public override string ToString() { return text; }
	}

	//---------------------------------------------------------------------------
	// No asset bundles here: LoadFromFile finds none.
	public class AssetBundle : Object
	{
		AssetBundle() { }

		public static AssetBundle LoadFromFile(string path) { return null; }

		public T LoadAsset<T>(string name) where T : Object { return null; }

		public string[] GetAllAssetNames() { return new string[0]; }
	}
}
