/*
 * Represents one mod folder. It loads the Unity asset bundles found in each subfolder named in
 * BundleFolders, reads and writes the folder's Desc.ini for the item name and Steam id, and builds
 * a cached display name. AssetBundleEntry wraps one loaded bundle and keeps its asset names
 * without the "Assets/" prefix. FindAssets filters those names by folder and wildcard pattern
 * through MatchesPattern, using a static bit buffer shared by all entries. SaveDescription writes
 * nothing until LoadDescription or GetItemName has opened the ini.
 */
using System;
using Steamworks;
using UnityEngine;

/// <summary>
/// One mod folder (FolderPath ends with '/'): a node of ModFile.ModPaths, searched for game files and
/// bundles, or an entry of ModFile.ModFolders, the list of every mod found. A workshop item's install
/// folder keeps that item in ParentSource.
/// </summary>
public class ModFolder : ListNode
{
	public enum BundleState
	{
		Default,
		Primary
	}

	public class AssetBundleEntry
	{
		/// <summary>
		/// Scratch bitmask with one bit per asset name, reused across FindAssets calls and only
		/// reallocated when it is too short.
		/// </summary>
		public static int[] MatchBits;

		public string BundlePath;

		public AssetBundle Bundle;

		public string[] AssetNames;

		/// <summary>
		/// With resolvePath the path first goes through ModFile.GetBundlePath. If loading fails,
		/// Bundle and AssetNames stay null and only the warning text differs.
		/// </summary>
		public AssetBundleEntry(string path, bool resolvePath = true)
		{
			if (resolvePath)
			{
				path = ModFile.GetBundlePath(path);
			}
			BundlePath = path;
			Bundle = AssetBundle.LoadFromFile(path);
			if (Bundle == null)
			{
				if (resolvePath)
				{
					Debug.LogWarningFormat("Warning: couldn't find the bundle '{0}'\n", path);
					return;
				}
				Debug.LogWarningFormat("Warning: found the bundle '{0}' but couldn't load it !\n", path);
			}
			else
			{
				AssetNames = Bundle.GetAllAssetNames();
				for (int i = 0; i < AssetNames.Length; i++)
				{
					// Drops the first seven characters, so "Assets/anims/walk.anim" becomes
					// "anims/walk.anim".
					AssetNames[i] = AssetNames[i].Substring("Assets/".Length);
				}
			}
		}

		public string[] FindAssets(string folder, string pattern = "*.*", bool recursive = false, bool stripFolder = false, bool ensureExtension = false, bool searchAssetsFolder = false)
		{
			string[] result = null;
			// The Assets-folder search only runs in the Default multi-find mode. The "Assets/"
			// prefix it adds to folder also lengthens the stripFolder cut below. A null result
			// falls through to the bundle's own names.
			if (searchAssetsFolder)
			{
				if (ModFile.MultiFindMode == ModFile.MultiFindSequence.Default)
				{
					folder = "Assets/" + folder;
					result = ModFile.FindFilesMulti(folder, pattern, false, recursive, null, ModFile.MultiFindSequence.Default, ensureExtension, false);
				}
				else
				{
					Debug.LogWarning("Warning: can't load for files directly in the Assets folder during a MultiFind !\n");
				}
			}
			if (result == null)
			{
				CAssert.Check(!recursive, "Recursive isn't implemented !");
				if (folder.Length > 0 && folder[folder.Length - 1] != '/')
				{
					folder += "/";
				}
				// Matching is ordinal, so this lowercased pattern only matches names stored in
				// lowercase.
				pattern = (folder + pattern).ToLowerInvariant();
				int wildcardStart = 0;
				while (wildcardStart < pattern.Length && pattern[wildcardStart] != '*' && pattern[wildcardStart] != '?')
				{
					wildcardStart++;
				}
				int wordCount = (AssetNames.Length + 31) / 32;
				if (MatchBits == null || MatchBits.Length < wordCount)
				{
					MatchBits = new int[wordCount];
				}
				else
				{
					Array.Clear(MatchBits, 0, wordCount);
				}
				// The first pass sets a bit for each match and counts them. The second pass fills
				// an array of exactly that size. Index 37 maps to word 1, bit 5.
				for (int pass = 0; pass < 2; pass++)
				{
					int count = 0;
					for (int j = 0; j < AssetNames.Length; j++)
					{
						int word = j >> 5;
						int bit = 1 << (j & 0x1F);
						if (pass == 0)
						{
							if (MatchesPattern(AssetNames[j], pattern, wildcardStart))
							{
								MatchBits[word] |= bit;
								count++;
							}
						}
						else if ((MatchBits[word] & bit) != 0)
						{
							result[count++] = AssetNames[j];
						}
					}
					if (pass == 0)
					{
						result = new string[count];
					}
					else
					{
						CAssert.Check(count == result.Length, "");
					}
				}
			}
			if (stripFolder)
			{
				int cut = folder.Length;
				// The cut also covers a '/' separator that the folder string lacks.
				if (GameUtils.CharAt(folder, folder.Length - 1) != '/')
				{
					cut++;
				}
				for (int k = 0; k < result.Length; k++)
				{
					result[k] = result[k].Substring(cut);
				}
			}
			if (ensureExtension)
			{
				for (int l = 0; l < result.Length; l++)
				{
					result[l] = ModFile.EnsureExtension(result[l], string.Empty);
				}
			}
			return result;
		}

		/// <summary>
		/// The name must start with the first prefixLength characters of pattern. After that, each
		/// wildcard begins a segment that runs to the next wildcard.
		/// </summary>
		public static bool MatchesPattern(string name, string pattern, int prefixLength)
		{
			int namePos;
			int patternPos;
			namePos = patternPos = prefixLength;
			if (string.CompareOrdinal(name, 0, pattern, 0, prefixLength) == 0)
			{
				while (patternPos < pattern.Length)
				{
					int segmentEnd;
					for (segmentEnd = patternPos + 1; segmentEnd < pattern.Length; segmentEnd++)
					{
						if (pattern[segmentEnd] == '*' || pattern[segmentEnd] == '?')
						{
							break;
						}
					}
					if (pattern[patternPos] == '?')
					{
						if (namePos >= name.Length)
						{
							return false;
						}
						namePos++;
						patternPos++;
					}
					else
					{
						patternPos++;
						if (patternPos == pattern.Length)
						{
							return true;
						}
						// '*' jumps to the first later occurrence of its literal segment and never
						// retries a later one.
						namePos = name.IndexOf(pattern.Substring(patternPos, segmentEnd - patternPos), namePos);
						if (namePos < 0)
						{
							// A failed '.' segment still matches names with no dot when only
							// wildcards follow it. So "*.*" matches "readme".
							if (pattern[patternPos] != '.')
							{
								break;
							}
							patternPos++;
							if (segmentEnd > patternPos)
							{
								return false;
							}
							for (segmentEnd = patternPos; segmentEnd < pattern.Length; segmentEnd++)
							{
								if (pattern[segmentEnd] != '*' && pattern[segmentEnd] != '?')
								{
									return false;
								}
							}
							return true;
						}
					}
					if (string.CompareOrdinal(name, namePos, pattern, patternPos, segmentEnd - patternPos) == 0)
					{
						namePos += segmentEnd - patternPos;
						patternPos = segmentEnd;
					}
					else
					{
						return false;
					}
				}
				// Succeeds only when both the pattern and the whole name are consumed.
				if (patternPos >= pattern.Length && namePos >= name.Length)
				{
					return true;
				}
			}
			return false;
		}
	}

	public string FolderPath;

	public string ItemName;

	public string DisplayName;

	public static string[] BundleFolders = new string[1] { "AnimationBundles" };

	public WorkshopItem ParentSource;

	public IniFile DescIni;

	public PublishedFileId_t ItemId;

	public bool AutoScan;

	public string[] FoundFiles;

	public string[] FoundFilesLower;

	public bool[] FoundDuplicates;

	/// <summary>
	/// One array per BundleFolders entry at the same index, null until LoadBundles runs.
	/// </summary>
	public AssetBundleEntry[][] BundlesByFolder = new AssetBundleEntry[BundleFolders.Length][];

	public ModFolder(string folderPath, bool autoScan = true)
	{
		FolderPath = folderPath;
		AutoScan = autoScan;
	}

	/// <summary>
	/// Does nothing when AutoScan is false.
	/// </summary>
	public void LoadBundles()
	{
		if (!AutoScan)
		{
			return;
		}
		for (int i = 0; i < BundlesByFolder.Length; i++)
		{
			string[] files = ModFile.FindFiles(FolderPath + BundleFolders[i] + "/", "*.");
			if (files.Length != 0)
			{
				Debug.LogFormat("\tFound {0} AssetBundle(s) in {1}\n", files.Length, FolderPath + BundleFolders[i] + "/");
			}
			int loaded = 0;
			BundlesByFolder[i] = new AssetBundleEntry[files.Length];
			for (int j = 0; j < files.Length; j++)
			{
				Debug.LogFormat("\t{0}- Opening {1}\n", j, files[j]);
				// A failed load is overwritten by the next file, so loaded entries stay packed at
				// the front.
				BundlesByFolder[i][loaded] = new AssetBundleEntry(files[j], false);
				if (BundlesByFolder[i][loaded] != null && BundlesByFolder[i][loaded].Bundle != null)
				{
					loaded++;
				}
			}
			if (loaded != files.Length)
			{
				// Trims failed slots, so three files with one failure leave two entries.
				Array.Resize(ref BundlesByFolder[i], loaded);
			}
		}
	}

	/// <summary>
	/// Writes Name and SteamID to the Desc section and saves. Does nothing before LoadDescription.
	/// </summary>
	public void SaveDescription()
	{
		if (DescIni != null)
		{
			DescIni.SetValue("Desc", "Name", ItemName);
			DescIni.SetValue("Desc", "SteamID", ItemId.m_PublishedFileId);
			DescIni.Save();
		}
	}

	/// <summary>
	/// Caches the first result, so a different prefix on later calls has no effect. Local folders
	/// use their last path part without the trailing '/'. Workshop items use prefix plus Title, or
	/// FileId when Title is empty.
	/// </summary>
	public string GetDisplayName(string prefix)
	{
		if (DisplayName == null)
		{
			if (ParentSource == null)
			{
				DisplayName = ModFile.GetFileNameOnly(FolderPath);
				if (GameUtils.EndsWithAt(DisplayName, "/"))
				{
					DisplayName = DisplayName.Substring(0, DisplayName.Length - 1);
				}
			}
			else
			{
				DisplayName = prefix + ((ParentSource.Title != null && ParentSource.Title.Length > 0) ? ParentSource.Title : ParentSource.FileId.ToString());
			}
		}
		return DisplayName;
	}

	/// <summary>
	/// Opens Desc.ini once; createNew is passed to IniFile. Missing keys default to "NoName" and id
	/// 0.
	/// </summary>
	public void LoadDescription(bool createNew = false)
	{
		if (DescIni == null)
		{
			DescIni = new IniFile(FolderPath + "Desc.ini", createNew);
			ItemName = DescIni.GetString("Desc", "Name", "NoName");
			ItemId = new PublishedFileId_t((ulong)DescIni.GetLong("Desc", "SteamID", 0L));
		}
	}

	public string GetItemName()
	{
		LoadDescription();
		return ItemName;
	}
}
