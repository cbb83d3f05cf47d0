/*
 * Gives the game one way to reach files, whether they sit under the persistent data folder, in a
 * chain of mod folders, in Resources or in a loaded AssetBundle. InitializeMods reads Mods.ini (or
 * the file named by -ModsIni) and fills ModFolders and the ordered ModPaths list from local
 * folders and workshop items, then loads each path's bundles. Later lookups such as
 * OpenFileInternal, LoadTexture, FindExistingPath and FindFilesMulti walk ModPaths from its head
 * after trying the plain path. Static fields such as LastFileFound, LastFileInfo, LastLoadedPath
 * and LastTextureIsAsset hold side results of the latest call, so read them straight after it.
 * Each ModFile instance reads and writes values through Reader and m_Writer over BaseStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public class ModFile
{
	/// <summary>
	/// Workshop items that were not ready when asked for, in the order they were met; created on
	/// first use by AddWorkshopMod and not added to ModPaths.
	/// </summary>
	public static List<WorkshopItem> WorkshopModQueue;

	public static IniFile ModConfig;
	public static AssetBundle LoadedBundle = null;
	public static bool UseAssetBundles = false;
	public static bool BundleLoadDisabled = false;
	/// <summary>
	/// When set, ReadAllText keeps the TextAsset it loaded from Resources instead of unloading it.
	/// </summary>
	public static bool KeepAssetsLoaded;
	/// <summary>
	/// Null for files served from a TextAsset, which are read through Reader over a MemoryStream
	/// only; Seek and GetPosition need it set.
	/// </summary>
	public Stream BaseStream;
	public BinaryReader Reader;
	BinaryWriter m_Writer;
	/// <summary>
	/// Length reported by GetLength when BaseStream is null: byte count for binary assets,
	/// character count for text assets.
	/// </summary>
	long m_Size	= 0L; 
	/// <summary>
	/// Last write time of the disk file at open time; stays at its default for asset-backed or
	/// newly created files.
	/// </summary>
	System.DateTime m_DateTime;
	/// <summary>
	/// Prefix put on a Resources texture's name once a mod file has replaced it, so later mod
	/// folders skip that slot; LoadAllTextures strips it before returning.
	/// </summary>
	private const string kStrTexAreadyLoaded = "#Modded#";

	/// <summary>
	/// Whether LoadTexture's last result is an asset (Resources, bundle, Unity's white texture), which
	/// is unloaded, not destroyed; false for a texture made here from a file.
	/// </summary>
	public static bool LastTextureIsAsset;
	/// <summary>
	/// Reset to false on each OpenFileInternal call and set true once a disk file is found, even if
	/// opening it then failed.
	/// </summary>
	public static bool LastFileFound;
	public static FileInfo LastFileInfo;
	/// <summary>
	/// Full disk path of the last opened file, the "Assets/....txt" path of a bundle lookup, or
	/// null after a Resources text lookup.
	/// </summary>
	public static string LastLoadedPath;
	public static System.DateTime LastAccessTime;
	/// <summary>
	/// Lower-case names already handed out by FindFilesMulti; it lives across calls in an Append or
	/// Merge sequence.
	/// </summary>
	private static HashSet<string> m_UsedFilesInDir;
	/// <summary>
	/// Seven-byte buffer reused by CheckHeader.
	/// </summary>
	private byte[] m_ConfigOut;
	private const int kHeaderSkip = 4;
	/// <summary>
	/// Set by ReadEncryptedText from the header check of the last file it opened.
	/// </summary>
	public static bool IsEncrypted;

    public static DateTime BuildDate() {
        return new DateTime(GameUtils.BuildYear, GameUtils.BuildMonth, GameUtils.BuildDay);
    }

    /// <summary>
    /// Returns true for paths that ResolvePath places under the persistent data folder, and false
    /// for "./" paths, paths starting with '/' or '~', and drive paths whose second character is
    /// ':'. For example, "Saves/a.sav" gives true and "C:/x" gives false.
    /// </summary>
    public static bool IsAbsolutePath(string strPath) {
        char firstChar = GameUtils.CharAt(strPath, 0);
        if (firstChar == '.' && GameUtils.CharAt(strPath, 1) == '/')
            return false;
        if (firstChar == '/' || firstChar == '~')
            return false;
        return GameUtils.CharAt(strPath, 1) != ':';
	}

	/// <summary>
	/// Returns the Profile value from the mods ini, or null. Passing "-ModsIni #None#" skips all
	/// mod setup, which leaves ModPaths and ModFolders as they were.
	/// </summary>
	public static string InitializeMods(string strPrefix = "Steam->") {
        string[] cmds = Environment.GetCommandLineArgs();
		string modsIniCmd = null;

		string strProfileName=null;

        int workshopItemCount = SteamWorkshopManager.LoadSubscribedItems();
       
		if(cmds!=null)
		{
			// check if we have a command line argument that tells us to use another Mod.ini path
			for(int i=0;i<cmds.Length-1;i++)
			{
				if(string.Compare(cmds[i],"-ModsIni",true)==0)
				{
					modsIniCmd = cmds[i+1];
					break;
				}
			}
		}
        if ((modsIniCmd == null) || (string.Compare(modsIniCmd, "#None#", true) != 0))
        {
            if (modsIniCmd == null)
            {
                ModConfig = new IniFile("Mods.ini", false, false);

                // create a new mods.ini if it doesn't exist
                if (!FileExists("Mods.ini", true))
                {
                    ModConfig.SetValue("Mod", "BasePath", "Mods");
                    ModConfig.SetValue("Mod", "Load", "<All>");
                    ModConfig.Save(null);
                }
            }
            else
            {
                ModConfig = new IniFile(modsIniCmd, true, false);
            }

            string strModPath = ModConfig.GetString("Mod", "BasePath", "Mods");
			string modsIniLoad = ModConfig.GetString("Mod", "Load", "<All>");
    
			strProfileName= ModConfig.GetString("Mod","Profile", null);
   
			// A relative BasePath lands under the persistent data folder, and the folder is
			// created if absent.
			strModPath=ResolvePath(strModPath, true);
            EnsureDirectory(strModPath);
            strModPath += "/";

            // Full paths with forward slashes, since removeBaseDir is false; null if listing
            // failed.
            string[] modNames = FindDirectories(strModPath, "*.*", false, false, false);
            if ((modNames != null && modNames.Length > 0) || workshopItemCount > 0)
            {
                int localCount = modNames != null ? modNames.Length : 0;
                // workshopItemCount counts the Pending workshop items, the ones filled in below.
                ModFolders = new ModFolder[workshopItemCount + localCount];

                // add the mods from the BasePath
                if (modNames != null)
                {
                    for (int i = 0; i < modNames.Length; ++i)
                    {
                        // Local folders take indices 0 to localCount-1 and workshop folders
                        // follow. AddModPath later matches these FolderPath strings exactly.
                        ModFolders[i] = new ModFolder(modNames[i]+"/", false);
                    }
                }

                // add the mods from the steam Workshop
                if (SteamWorkshopManager.m_WorkshopItem != null)
                {
                    int itemIndex = localCount;
                    for (int i = 0; i < SteamWorkshopManager.m_WorkshopItem.Length; ++i)
                    {
                        WorkshopItem item = SteamWorkshopManager.m_WorkshopItem[i];
                        if (item.State == WorkshopItem.WorkshopItemState.Pending)
                        {
                            ModFolders[itemIndex] = new ModFolder(item.InstallFolder+"/", false);
                            ModFolders[itemIndex++].ParentSource = item;
                        }
                    }
                }
            }
            // Each comma-separated entry is handled in order. <None> is skipped, <All> adds every
            // local folder and every workshop item not in the Loaded state, an entry with the
            // prefix names one workshop item by id, and anything else names a folder under
            // BasePath. The last two pass reorder=true, so "Load=<All>,MyMod" adds MyMod through
            // <All> and then moves it again.
            if (modsIniLoad != null)
            {
                ModPaths = new NodeList();
                
				// Parse the "load" order line
				foreach(string strModName in GameUtils.SplitOn(modsIniLoad, ','))
				{
					if(string.Compare(strModName,"<None>",true)==0)
					{
						// ignore
					}
					else if(string.Compare(strModName,"<All>",true)==0)
					{
						// add the mods from the BasePath
						if(modNames!=null)
						{
							for(int i=0;i<modNames.Length;i++)	
							{
								AddModPath(modNames[i], null, false);
							}
						}

						// add the mods from the steam Workshop
						if(SteamWorkshopManager.m_WorkshopItem!=null)
						{
							for(int i=0;i<SteamWorkshopManager.m_WorkshopItem.Length;i++)
							{
								if(SteamWorkshopManager.m_WorkshopItem[i].State!=WorkshopItem.WorkshopItemState.Loaded)
								{
									AddWorkshopMod(SteamWorkshopManager.m_WorkshopItem[i], false);
								}
							}
						}
					}
					else if(GameUtils.StartsWithAt(strModName,strPrefix,0))
					{
						// this refers to a Mod on Steam
                        WorkshopItem item = SteamWorkshopManager.FindItemById(strModName.Substring(strPrefix.Length));
						if(item!=null)
						{
                            if (item.State != WorkshopItem.WorkshopItemState.Loaded)
							{
								AddWorkshopMod(item,true);
							}
							else
							{
                                // A workshop item already in the Loaded state is only logged here
                                // and not added as a mod path.
                                Debug.LogWarning( "CSteam.Item " + item.FileId + " isn't a Mod" );
							}
						}
					}
					else
					{
						AddModPath(strModName,strModPath,true);
					}
				}
			}
		}

		// Bundles load only after the list is final, so each ModFolder does so once, in list
		// order.
		if(ModPaths!=null)
		{
			// load the bundles of every mod path
			ModFolder bp = ModPaths.Head as ModFolder;
			while(bp!=null)
			{
				bp.LoadBundles();
				bp = bp.Next as ModFolder;
			}
		}

		// Return the Profile name to Open
		return strProfileName;
	}

    /// <summary>
    /// An item that is not ready is queued and not added now; a ready one is added by its install
    /// folder, and ParentSource ties the folder back to the item.
    /// </summary>
    static void AddWorkshopMod(WorkshopItem item, bool reorder = false)
    {
        if (!item.IsReady())
        {
            if (WorkshopModQueue == null)
            {
                WorkshopModQueue = new List<WorkshopItem>();
            }
            WorkshopModQueue.Add(item);
            return;
        }
        ModFolder bp = AddModPath(item.InstallFolder, null, reorder);
        bp.ParentSource = item;
    }

    /// <summary>
    /// Appends "/" and adds the folder only if no entry matches it case-insensitively. With reorder
    /// set, an existing entry that is not already the head is moved to the head (searched first).
    /// </summary>
    static ModFolder AddModPath(string stringPath, string basePath = null, bool reorder = false)
    {
        // The trailing "/" is added before comparing, so every stored FolderPath ends with one and
        // "Mods/A" matches "mods/a/".
        string cleanPath = stringPath + "/";

        if (basePath != null)
        {
            cleanPath = basePath + cleanPath;
        }

        ModFolder bp = ModPaths.Head as ModFolder;
        while (bp != null) {
            if (string.Compare(bp.FolderPath, cleanPath, true) == 0)
            {
                break;
            }
            bp = bp.Next as ModFolder;
        }
        if (bp == null)
        {
            bp = new ModFolder(cleanPath, true);
            ModPaths.Add(bp);
            UnityEngine.Debug.LogFormat("Mod Path added : {0}", cleanPath);
        }
        else if (reorder && (bp.Previous != null))
        {
            ModPaths.Remove(bp);
            ModPaths.Add(bp);
        }

        // Marks the matching ModFolders entry as AutoScan and swaps it into the slot just after
        // the last AutoScan entry before it, or slot 0, so AutoScan entries stay packed at the
        // front. For example, with [A,B,C] and none marked, adding C swaps slots 0 and 2 to give
        // [C,B,A]; adding A then swaps slots 1 and 2 to give [C,A,B].
        for (int i = 0; ModFolders != null && i < ModFolders.Length; ++i)
        {
            if (ModFolders[i].FolderPath == bp.FolderPath)
            {
                ModFolders[i].AutoScan = true;
                // j runs down to -1, which stands for "before the first slot" when no earlier
                // entry is AutoScan.
                for (int j = i - 1; j >= -1; --j)
                {
                    if (j<0 || ModFolders[j].AutoScan)
                    {
                        if (j != i - 1)
                        {
                            GameUtils.Swap<ModFolder>(ref ModFolders[j + 1], ref ModFolders[i]);
                        }
                        break;
                    }
                }
                break;
            }
        }
        return bp;
    }

    /// <summary>
    /// A 0x0 texture that ImageConversion.LoadImage or LoadTga resizes when filling it.
    /// </summary>
    public static Texture2D CreateBlankTexture(bool UseMipmaps = false, bool IsLinear = false)
    {
        Texture2D newTex = new Texture2D(0, 0, TextureFormat.RGBA32, UseMipmaps, IsLinear);
        newTex.filterMode = FilterMode.Bilinear;
        return newTex;
    }

    /// <summary>
    /// Loads all the textures at the specified path, overridden or completed by the mod folders
    /// </summary>
    public static Texture2D[] LoadAllTextures(string strPath)
    {
        // For relative paths, each mod folder's files override Resources textures of the same name
        // (case-insensitive). The first mod folder in ModPaths wins, because a replaced slot
        // carries the marker prefix. Files without a Resources match are gathered in
        // m_TexsDictionaryLinkedList and appended after the Resources textures.
        UnityEngine.Object[] loadedObj = Resources.LoadAll(strPath, typeof(Texture2D));

        if (IsAbsolutePath(strPath) && ModPaths != null) {
            ModFolder bp = ModPaths.Head as ModFolder;

            while (bp != null) {
                string fullPath = bp.FolderPath + strPath;

                for (int ext = 0; ext < TextureExtensions.Length; ++ext) {
                    string[] files = FindFiles(fullPath,"*"+TextureExtensions[ext],false,false,false,false);
                    if (files != null) {

                        for (int file=0; file< files.Length;++file) {
                            // Name with no folder and no extension, e.g. "Mods/A/ui/icon.png"
                            // gives "icon", which is how Resources names its objects.
                            string filename = EnsureExtension(GetFileNameOnly(files[file]),string.Empty);
                            string newTexName = kStrTexAreadyLoaded + filename;

                            int myTex=0;
                            for (; myTex < loadedObj.Length; ++myTex) {
                                if (string.Compare(loadedObj[myTex].name, filename, true) == 0) {
                                    Texture2D newTex = CreateBlankTexture(false, false);
                                    ModFile fileInfo = OpenFile(files[file], FileAccess.Read, false);
                                    ImageConversion.LoadImage(newTex, fileInfo.ReadRemainingBytes());
                                    newTex.name = kStrTexAreadyLoaded + loadedObj[myTex].name;
                                    loadedObj[myTex] = newTex;
                                    fileInfo.Close();
                                    break;
                                }
                                else if (string.Compare(loadedObj[myTex].name, newTexName, true) == 0) {
                                    break;
                                }
                            }

                            // No Resources texture matched. Unlike the match above, the cache key
                            // is compared case-sensitively, and an existing entry keeps the
                            // texture loaded first.
                            if (myTex >= loadedObj.Length) {
                                TextureCacheEntry curCustomTextSearched = m_TexsDictionaryLinkedList.Head as TextureCacheEntry;

                                while (curCustomTextSearched != null) {
                                    if (curCustomTextSearched.CacheKey == filename) {
                                        break;
                                    }
                                    curCustomTextSearched = curCustomTextSearched.Next as TextureCacheEntry;
                                }

                                if (curCustomTextSearched == null) {
                                    ModFile fileInfo = OpenFile(files[file], FileAccess.Read, false);
                                    curCustomTextSearched = new TextureCacheEntry();
                                    curCustomTextSearched.CacheKey = filename;
                                    curCustomTextSearched.CachedTexture = CreateBlankTexture(false, false);
                                    ImageConversion.LoadImage(curCustomTextSearched.CachedTexture, fileInfo.ReadRemainingBytes());
                                    curCustomTextSearched.CachedTexture.name = filename;
                                    m_TexsDictionaryLinkedList.Add(curCustomTextSearched);
                                    fileInfo.Close();
                                }
                            }
                        } // end of loop file in files
                    }
                } // end of loop on extensions

                bp = bp.Next as ModFolder;
            }
        }

        // Resources textures come first, then extra mod textures in cache order.
        Texture2D[] imgTexArr = new Texture2D[loadedObj.Length + m_TexsDictionaryLinkedList.ItemCount];
        for (int i = 0; i < loadedObj.Length; ++i)
        {
            if (GameUtils.StartsWithAt(loadedObj[i].name, kStrTexAreadyLoaded, 0))
            {
                loadedObj[i].name = loadedObj[i].name.Substring(kStrTexAreadyLoaded.Length);
            }
            imgTexArr[i] = loadedObj[i] as Texture2D;
            if (imgTexArr[i] == null)
            {
                Debug.LogError("Problem with " + loadedObj[i].name);
            }
        }

        if (m_TexsDictionaryLinkedList.ItemCount > 0) {
            int curTex = loadedObj.Length;
            TextureCacheEntry curCustomTextSearched = m_TexsDictionaryLinkedList.Head as TextureCacheEntry;

            while (curCustomTextSearched != null) {
                imgTexArr[curTex++] = curCustomTextSearched.CachedTexture;

                curCustomTextSearched = curCustomTextSearched.Next as TextureCacheEntry;
            }
            // The list is emptied so the next call starts fresh; the textures themselves go to the
            // caller.
            m_TexsDictionaryLinkedList.Clear();
        }
        return imgTexArr;
    }

    /// <summary>
    /// Tries strFilePath plus each of TextureExtensions in order (.jpg, .png, .tga) and returns the
    /// first one that opens. OpenFile is called without mod-folder search but may still return a
    /// Resources TextAsset's bytes. Returns null if none opens.
    /// </summary>
    public static Texture2D LoadTextureFromFile(string strFilePath, bool UseMipmaps, bool MarkNonReadable=true, bool IsLinear=false)
    {
        int exts = TextureExtensions.Length;
        for(int i=0;i<exts;++i)
        {
            string strExt = TextureExtensions[i];
            ModFile file = OpenFile(strFilePath + strExt, FileAccess.Read, false);
            if (file != null)
            {
                // An empty file ends the search with null; the remaining extensions are not tried.
                if (file.GetLength() == 0) {
                    file.Close();
                    return null;
                }

                Texture2D newTex = CreateBlankTexture(UseMipmaps, IsLinear);
                
				if(strExt==".tga")
				{
					// Load an image from a TGA			
					try { 
						// A TGA that fails to decode is only logged, and the blank texture is
						// still returned.
						GameUtils.LoadTga(newTex,file,strFilePath,MarkNonReadable);
					}
					catch(Exception ex)
					{
						Debug.LogWarningFormat("Warning: couldn't load image '{0}.tga' ({1})", strFilePath, ex);
					}
				}
				else
				{		
					// Load an image from png, jpg ...
					ImageConversion.LoadImage(newTex, file.ReadRemainingBytes(), MarkNonReadable);
				}

				// The name is the path without extension, as passed in.
				newTex.name = strFilePath;
                file.Close();
		
				// Set aniso level
				newTex.anisoLevel=6;
		
				return newTex;
            }
        }
        return null;
    }

    public static bool WriteTextFile(string filepath, string content)
    {
        // CreateTextWriter places relative paths under the persistent data folder and truncates
        // any existing file.
        ModFile file = CreateTextWriter(filepath, true);
        if(file==null)
        {
            Debug.LogWarningFormat("Warning: couldn't create file '{0}'\n", filepath);
            return false;
        }
        file.WriteStringValue(content);
        Close(ref file);
        return true;
    }

    /// <summary>
    /// Returns null when nothing is found, or an empty string if bForceLoad is set.
    /// </summary>
    public static string ReadAllText(string strFilePath, bool bForceLoad = false)
	{
		// Disable thread lock
		bool bThreadLocked = GameSystem.m_OnAnotherThread;
		// Flagging another thread makes OpenFileInternal skip its Resources fallback, so this
		// first pass looks only at disk and mod folders.
		GameSystem.m_OnAnotherThread=true;

        // This first version doesn't allow Resource access (for Thread safety)
        TextFileStream pTF = OpenTextFile(strFilePath, FileAccess.Read);

		// Re-enable Thread Locked
		GameSystem.m_OnAnotherThread=bThreadLocked;

		if (pTF!=null)
	    {
		    string strOut=pTF.ReadAll();
		    pTF.Close();
		    return strOut;
	    }

        // This second stage is only for main thread - And it will go through Resources
        if (!bThreadLocked)
        {
            TextAsset textAsset = LoadTextAsset(strFilePath, true);
            if (textAsset != null)
            {
                string strContent = textAsset.text;
                if (!KeepAssetsLoaded)
                {
                    Resources.UnloadAsset(textAsset);
                }
                return strContent;
            }
        }
        if(bForceLoad)
        {
            return string.Empty;
        }
        return null;
	}

	public static Texture2D LoadTextureWithStatus(string strFilePath, out bool isAsset, bool warnIfMissing=false, bool UseMipmaps=false, bool MarkNonReadable=true,bool IsLinear=false)
	{
        // Copies LastTextureIsAsset straight after the load, before another call can overwrite it.
        Texture2D tex = LoadTexture(strFilePath, warnIfMissing, UseMipmaps, MarkNonReadable, IsLinear);
        isAsset = LastTextureIsAsset;
        return tex;
    }

    /// <summary>
    /// Search order: the path itself (persistent folder, then as given, then a Resources TextAsset
    /// via OpenFile), then each mod folder for relative paths, then the bundle or Resources. When
    /// UseAssetBundles is set, Resources.Load is not tried.
    /// </summary>
    public static Texture2D LoadTexture(string strFilePath, bool warnIfMissing = false, bool UseMipmaps = false, bool MarkNonReadable = true,bool IsLinear=false)
	{
		// Try direct system load first
		Texture2D myTexture = LoadTextureFromFile(strFilePath, UseMipmaps, MarkNonReadable, IsLinear);
		if(myTexture!=null)
		{
			LastTextureIsAsset=false;
			return myTexture;
		}

        if (ModPaths != null && IsAbsolutePath(strFilePath))
		{
			ModFolder bp = ModPaths.Head as ModFolder;

			while(bp!=null)
			{
				myTexture = LoadTextureFromFile(bp.FolderPath + strFilePath, UseMipmaps, MarkNonReadable, IsLinear);
				if(myTexture!=null)
				{
					LastTextureIsAsset=false;
					return myTexture;
				}
				bp = bp.Next as ModFolder;
			}
		}

		if(UseAssetBundles)
		{
		    int extensionCount = TextureExtensions.Length;
		    string strPathInBundle = GetAssetsPath(strFilePath);
            
		    if(LoadedBundle != null && !BundleLoadDisabled)
		    {
                for (int i = 0; i < extensionCount; ++i)
		        {
		            // Bundle assets are named "Assets/<path><ext>", tried per extension until one
		            // loads.
		            myTexture = LoadedBundle.LoadAsset<Texture2D>(strPathInBundle + TextureExtensions[i]);
		            if(myTexture != null)
		            {
		                break;
		            }
		        }
		    }
        }
        else
		{
			myTexture = Resources.Load(strFilePath) as Texture2D;
		}

		if(warnIfMissing && myTexture==null)
		{
			Debug.LogWarningFormat("Warning: Can't find texture '{0}'\n", strFilePath);
			// With warnIfMissing set, a missing texture yields Unity's shared white texture
			// instead of null. Like an asset it is not ours, so callers unload it, never destroy it.
			LastTextureIsAsset=true;
			return Texture2D.whiteTexture;
		}
		// May return null here with LastTextureIsAsset still true.
		LastTextureIsAsset=true;
		return myTexture;
	}

	/// <summary>
	/// Inserts "_Mod" before the extension: "ui/icon.png" becomes "ui/icon_Mod.png" and "ui/icon"
	/// becomes "ui/icon_Mod".
	/// </summary>
	public static string AppendModSuffix(string strPath)
	{
        string strExt = GetFileExtension(strPath);
        return (strExt.Length>0?strPath.Substring(0,strPath.Length-strExt.Length):strPath)+"_Mod"+strExt;
	}

	public static void SetBundleFromSource(ModFolder.AssetBundleEntry baseBundle, bool externalBundle)
	{
		SetAssetBundle(baseBundle.Bundle,externalBundle);
	}

	/// <summary>
	/// externalBundle sets BundleLoadDisabled, which stops LoadAsset calls in LoadTexture,
	/// LoadTextAsset and FindFilesInBundle while UseAssetBundles still keeps lookups away from
	/// Resources.
	/// </summary>
	public static void SetAssetBundle(AssetBundle bundle, bool externalBundle)
	{
		UseAssetBundles = true;
		LoadedBundle = bundle;
		BundleLoadDisabled = externalBundle;
	}

	/// <summary>
	/// Leaves BundleLoadDisabled unchanged.
	/// </summary>
	public static void ClearAssetBundle() {
		UseAssetBundles = false;
		LoadedBundle=null;
	}

	public static string GetBundlePath(string assetBundleName)
    {
        // Bundle file names are lower-cased, so "UI" becomes "AssetBundles/ui".
        return "AssetBundles/"+assetBundleName.ToLowerInvariant();
    }

	/// <summary>
	/// Looks at the path relative to the working folder first and then one folder up
	/// ("../AssetBundles/ui"). Returns null if neither exists or the load fails.
	/// </summary>
	public static AssetBundle LoadAssetBundle(string assetBundleName, bool errorIfNotExists =true) {
        string strFilePath = GetBundlePath(assetBundleName);
        bool found = FileExists(strFilePath,false);
        
        if (!found) {
			string strExternalFilePath = "../"+strFilePath;
			found=FileExists(strExternalFilePath,false);
			if(found)
			{
				strFilePath=strExternalFilePath;
			}
        }

        if (found == false) {
            if (errorIfNotExists) {
                Debug.LogErrorFormat("Error: couldn't find the bundle '{0}' !\n", strFilePath);
            }
            return null;
        }
        
        AssetBundle bundleToLoad = AssetBundle.LoadFromFile(strFilePath);
        if(bundleToLoad==null)
        {
            Debug.LogErrorFormat("Error: could find the bundle '{0}' but couldn't load it ?!?\n", strFilePath);
        }

        return bundleToLoad;
    }

    public ModFile() {
		BaseStream=null;
		m_Size=0;
	}
	~ModFile()
	{
		// A flush that fails here (its stream already finalized, a full disk) would end the process.
		try { Close(); } catch { }
    }
    /// <summary>
    /// The writer is flushed before the streams close so buffered data reaches the file; each field
    /// is nulled, so a second Close does nothing.
    /// </summary>
    public virtual void Close()
    {
        if (m_Writer != null)
        {
            m_Writer.Flush();
            m_Writer.Close();
            m_Writer = null;
        }
        if (Reader != null)
        {
            Reader.Close();
            Reader = null;
        }
        if (BaseStream != null)
        {
            BaseStream.Close();
            BaseStream = null;
        }
    }
    /// <summary>
    /// Flush failures are logged, not thrown.
    /// </summary>
    public virtual void FlushWriter()
    {
        try { 
            if (m_Writer != null) {
                m_Writer.Flush();
            }
        } catch (Exception ex) {
            Debug.LogWarningFormat("Warning: couldn't flush the file => {0}\n", ex);
        }
    }

    /// <summary>
    /// allowFolderShare=false skips the mod-folder search but keeps the persistent-folder,
    /// plain-path and Resources fallbacks.
    /// </summary>
    public static ModFile OpenFile(string strFilePath, FileAccess Mode = FileAccess.Read, bool allowFolderShare = true)
    {
        return OpenFileInternal(strFilePath, false, Mode, allowFolderShare, FileShare.Read);
    }

    public static TextFileStream OpenTextFile(string strFilePath, FileAccess Mode = FileAccess.Read)
	{	
		// Always searches mod folders; the result is null if the open failed or did not produce a
		// TextFileStream.
		return OpenFileInternal(strFilePath, true, Mode, true, FileShare.Read) as TextFileStream;
	}

	public static string GetPersistentDataPath()
	{
		return Application.persistentDataPath+"/";
	}

	/// <summary>
	/// Strips the last ".ext", resolves the rest and appends a counter padded to three digits.
	/// "shot.png" tries "&lt;persistent&gt;/shot001.png", then "shot002.png", and so on; 1000
	/// becomes "1000". If all maxCount names exist, the resolved name without counter or extension
	/// is returned.
	/// </summary>
	public static string GetUniqueFileName(string strFilePath, int maxCount = 9999)
	{
		string ext = string.Empty;
		int lastIndexOf = strFilePath.LastIndexOf(".");
		if(lastIndexOf>=0)
		{
			ext=strFilePath.Substring(lastIndexOf);
			strFilePath = strFilePath.Substring(0,lastIndexOf);
		}

        string resolvedPath = ResolvePath(strFilePath, true);

        for (int i=1;i<=maxCount;i++)
		{
			string newPath = resolvedPath+ i.ToString("D3") + ext;
			if(!FileExists(newPath,false))
			{
				return newPath;
			}
		}
        return resolvedPath;
    }

    /// <summary>
    /// Returns the first existing path among the persistent-folder path, the path as given
    /// (persistent prefix included when relative) and each mod folder's copy, or null.
    /// </summary>
    public static string FindExistingPath(string strFilePath)
    {
        bool inSystem = IsAbsolutePath(strFilePath);
        if (inSystem)
        {
            string resolvedPath = ResolvePath(strFilePath, true);
            if (FileExists(resolvedPath, true))
                return resolvedPath;
        }

        if (FileExists(strFilePath, true))
            return strFilePath;

        if (inSystem && ModPaths != null)
        {
            ModFolder bp = ModPaths.Head as ModFolder;

            while (bp != null)
            {
                string testPath = bp.FolderPath + strFilePath;

                if (FileExists(testPath, true))
                    return testPath;

                bp = bp.Next as ModFolder;
            }
        }
        return null;
    }

    public static FileInfo TryGetFileInfo(string strFilePath)
    {
		// The Exists check first means a returned FileInfo existed when it was built.
		if(!File.Exists(strFilePath)) {
			return null;
		}
	
		try {
			return new FileInfo(strFilePath);
        } catch (Exception ex) {
            Debug.LogWarningFormat("Warning: Couldn't get FileInfo for {0} (=> {1})", strFilePath, ex);
			return null;
		}
	}

	// General Open() which internally calls the others opens
	public static ModFile OpenFileInternal(string strFilePath, bool isTextFile, FileAccess Mode, bool allowFolderShare=true, FileShare shareMode = FileShare.Read)
	{
		// Disk search order: the persistent-folder path for relative names, then the path as
		// given, then each mod folder in ModPaths order if allowFolderShare is set. Failing all
		// that, a Resources TextAsset is wrapped in memory. Returns null when nothing matches or
		// the open throws.
		LastFileFound=false;

		ModFile outFile=null;

		bool inSystem = IsAbsolutePath(strFilePath);
		LastFileInfo = inSystem?TryGetFileInfo(ResolvePath(strFilePath, true)):null;

        if (LastFileInfo==null || LastFileInfo.Exists==false) {
            LastFileInfo = TryGetFileInfo(strFilePath);

            if ((LastFileInfo == null || LastFileInfo.Exists == false) && inSystem && allowFolderShare && ModPaths != null) {
                ModFolder bp = ModPaths.Head as ModFolder;

                while (bp != null) {
                    LastFileInfo = TryGetFileInfo(bp.FolderPath + strFilePath);
                    if (LastFileInfo != null && LastFileInfo.Exists) {
                        break;
                    }
                    bp = bp.Next as ModFolder;
                }
            }
        }

        if (LastFileInfo!=null && LastFileInfo.Exists) 
		{
            LastLoadedPath = LastFileInfo.FullName;

            try
			{
				// FileMode.Open never creates a file; share mode defaults to Read.
				FileStream f = LastFileInfo.Open(FileMode.Open,Mode, shareMode);
					
				if(isTextFile)
				{
					TextFileStream textFile = new TextFileStream();
					if(Mode==FileAccess.ReadWrite || Mode==FileAccess.Read)
					{
						textFile.TextReader = new StreamReader(f);
					}
					if(Mode==FileAccess.ReadWrite || Mode==FileAccess.Write)
					{
						textFile.Writer = new StreamWriter(f);
					}
					outFile=textFile;
				}
				else
				{
					outFile = new ModFile();
					if (Mode == FileAccess.ReadWrite || Mode == FileAccess.Read)
					{
						outFile.Reader = new BinaryReader(f);
					}
                    if (Mode == FileAccess.ReadWrite || Mode == FileAccess.Write)
					{
						outFile.m_Writer = new BinaryWriter(f);
					}
				}
                outFile.BaseStream = f;
                // Both the shared LastAccessTime and this file's cached time take the file's last
                // write time.
                LastAccessTime = outFile.m_DateTime = LastFileInfo.LastWriteTime;
			}
			catch(IOException ex)
			{
				Debug.Log(ex);
                outFile = null;
            }
			catch(Exception ex)
			{
				Debug.Log(ex);
				outFile = null;
            }
			if(outFile==null)
			{
				// in case of failure
				LastAccessTime = DateTime.Now; // Force an update
			}
			// Set even when outFile is null, so callers can tell "found but couldn't open" from
			// "missing".
			LastFileFound = true;
			return outFile;
		}

		// Specific for Text! since we can also load text in Resources
		if(!GameSystem.m_OnAnotherThread && GameUtils.CharAt(strFilePath,1)!=':' ) {
			TextAsset textAsset = LoadTextAsset(strFilePath, isTextFile);
			if (textAsset!=null) {
				ModFile file;
				if(isTextFile) {
					file = new TextFileStream();
					// BaseStream stays null, so GetLength relies on m_Size and all reads go
					// through Reader.
					file.m_Size = textAsset.text.Length;
					(file as TextFileStream).TextReader = new StringReader(textAsset.text);
				} else {
					file = new ModFile();
					file.m_Size = textAsset.bytes.Length;
					file.Reader = new BinaryReader(new MemoryStream(textAsset.bytes));
				}
				// if not needed anymore, we free it
				Resources.UnloadAsset(textAsset);
				return file;
			}
		}

		return null;
	}

	///--- returns the path to use inside the bundle
	public static string GetAssetsPath(string strFilePath)
	{
        return "Assets/"+strFilePath;
    }

    /// <summary>
    /// With bundles, looks up "Assets/&lt;path&gt;.txt" in LoadedBundle (unless blocked), adding
    /// ".txt" if missing. Otherwise it strips ".txt" because Resources.Load takes paths without
    /// extension: "Data/items.txt" becomes "Data/items".
    /// </summary>
    public static TextAsset LoadTextAsset(string strFilePath, bool bIsTextFile)
    {
        if (UseAssetBundles)
		{
			strFilePath=GetAssetsPath(strFilePath);
			if(!GameUtils.EndsWithIgnoreCase(strFilePath,".txt")) {strFilePath+=".txt";}

            TextAsset FileOut =null;

		    if(LoadedBundle != null && !BundleLoadDisabled)
		    {
                FileOut=LoadedBundle.LoadAsset<TextAsset>(strFilePath);
		    }

            LastLoadedPath = strFilePath;

            return FileOut;
		}

		LastLoadedPath = null;
        if (strFilePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
		{
			strFilePath = strFilePath.Substring(0, strFilePath.Length - 4);
		}
		return Resources.Load(strFilePath, typeof(TextAsset)) as TextAsset;
	}

    public static string SanitizeFileName(string input)
    {
        // Removes every character the platform forbids in a file name; '/' is among them, so
        // folder parts are removed too.
        return GameUtils.RemoveChars(input, System.IO.Path.GetInvalidFileNameChars());
    }

    /// <summary>
    /// Returns paths with forward slashes, relative to strDirPath when removeBaseDir is set and
    /// without extensions when removeExtension is set. Any failure, such as a missing folder,
    /// yields the shared empty array, whereas FindDirectories yields null.
    /// </summary>
    public static string[] FindFiles(string strDirPath, string filter = "*.*", bool AddBarOnFolder = true, bool recursive =false, bool removeBaseDir = false, bool removeExtension=false)
    {
        try {
            strDirPath = ResolvePath(strDirPath, AddBarOnFolder);

            string[] filesList = Directory.GetFiles(strDirPath, filter, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            for (int i = 0; i < filesList.Length; ++i) {
                filesList[i] = filesList[i].Replace('\\', '/');
            }
            if (removeBaseDir)
            {
                StripBasePath(filesList, strDirPath);
            }

            if (removeExtension)
            {
                for (int i = 0; i < filesList.Length; ++i)
                {
                    filesList[i] = EnsureExtension(filesList[i], string.Empty);
                }
            }
            return filesList;
        }
        catch (Exception) {
            return m_EmptyArray;
        }
    }

    /// <summary>
    /// Removes strDirPath and its separator from each entry, in place. With base "Mods/a" (6 chars,
    /// no trailing slash), baseLen becomes 7 and "Mods/a/x.png" becomes "x.png".
    /// </summary>
    internal static string[] StripBasePath(string[] filesList, string strDirPath)
    {
        int baseLen = strDirPath.Length;
        if (GameUtils.CharAt(strDirPath, strDirPath.Length - 1) != '/')
        {
            baseLen++;
        }
        for (int i = 0; i < filesList.Length; ++i)
        {
            filesList[i] = filesList[i].Substring(baseLen);
        }

        return filesList;
    }

    public static string[] FindFilesInBundle(ModFolder.AssetBundleEntry bundle, string strDirPath, string filter = "*.*", bool AddBarOnFolder = true, bool recursive = false, MultiFindSequence multiSeq = MultiFindSequence.Default, bool removeExtension = false)
    {
        // Drive or rooted paths are not resolved and are listed with full paths.
        if (GameUtils.CharAt(strDirPath, 0) == '/' || (GameUtils.CharAt(strDirPath, 1) == ':'))
        {
            AddBarOnFolder = false;
        }

        // The bundle's matches are passed as otherFiles, so they come first in the merged result.
        string[] files = bundle.FindAssets(strDirPath,filter,recursive,AddBarOnFolder,removeExtension,BundleLoadDisabled);
        return FindFilesMulti(strDirPath, filter, AddBarOnFolder, recursive, files, multiSeq, removeExtension, false);
    }

    /// <summary>
    /// Merges listings of strDirPath, each mod folder and otherFiles into one array with no
    /// case-insensitive duplicates. The first source wins: otherFiles, then the base folder, then
    /// mod folders in ModPaths order. Used names persist in m_UsedFilesInDir while multiSeq is
    /// Append or Merge, so a run such as Append, Append, Reset never returns a name twice; Default
    /// or Reset clears it at the end.
    /// </summary>
    public static string[] FindFilesMulti(string strDirPath, string filter = "*.*", bool AddBarOnFolder = true, bool recursive = false, string[] otherFiles=null, MultiFindSequence multiSeq = MultiFindSequence.Default, bool removeExtension = false, bool findDirectories=false)
	{
        if (GameUtils.CharAt(strDirPath, 0) == '/' || (GameUtils.CharAt(strDirPath, 1) == ':'))
        {
            AddBarOnFolder = false;
        }

        // Starting a sequence (mode Default) needs Default or Append; once in Append or Merge
        // mode, any value is accepted.
        CAssert.Check(multiSeq <= MultiFindSequence.Append && MultiFindMode == MultiFindSequence.Default ||
            MultiFindMode == MultiFindSequence.Append || MultiFindMode == MultiFindSequence.Merge, "Wrong MultiFind sequencing");

        MultiFindMode = multiSeq;

        bool foundMultiFiles = false;
        // For relative paths, each listing is made relative to its own root so names from the base
        // and mod folders compare equal.
        bool removeBaseDir = AddBarOnFolder;
        // The mods' folders are searched too, unless the mod setup was skipped and left ModPaths unset.
        bool searchMods = AddBarOnFolder && ModPaths != null;
        if (searchMods)
        {
            ModFolder bp = ModPaths.Head as ModFolder;
            while (bp != null)
            {
                // Results are parked on each ModFolder and cleared again before returning.
                bp.FoundFiles=findDirectories? FindDirectories(bp.FolderPath + strDirPath, filter, AddBarOnFolder, recursive, removeBaseDir):
                   FindFiles(bp.FolderPath + strDirPath, filter, AddBarOnFolder, recursive, removeBaseDir, removeExtension);
                if (bp.FoundFiles != null && bp.FoundFiles.Length > 0)
                {
                    bp.FoundFilesLower = GameUtils.LowerCopy(bp.FoundFiles);
                    bp.FoundDuplicates = new bool[bp.FoundFiles.Length];
                    foundMultiFiles = true;
                }
                bp = bp.Next as ModFolder;
            }
        }

        string[] thisDirFiles = findDirectories ? FindDirectories(strDirPath, filter, AddBarOnFolder, recursive, removeBaseDir) : FindFiles(strDirPath, filter, AddBarOnFolder, recursive, removeBaseDir, removeExtension);

        // MultiFindMode has already been set to multiSeq; this early return leaves
        // m_UsedFilesInDir untouched.
        if (otherFiles == null && foundMultiFiles == false)
        {
            return thisDirFiles;
        }

        if (m_UsedFilesInDir == null)
        {
            m_UsedFilesInDir = new HashSet<string>();
        }

        // Lower-case copies are used only for comparison; the output keeps the original case.
        string[] basePathEntryUsed = thisDirFiles != null ? GameUtils.LowerCopy(thisDirFiles) : null; // we must make sure all files loaded are unique
        string[] previousOtherFiles = otherFiles;
        bool[] thisDirFilesAdded = thisDirFiles != null ? new bool[thisDirFiles.Length] : null;

        // Only Default and Append record otherFiles as used; with Merge or Reset they are counted
        // and copied but hide no later entries.
        if (multiSeq <= MultiFindSequence.Append)
        {
            otherFiles = GameUtils.LowerCopy(otherFiles);
            if (otherFiles != null)
            {
                for (int i = 0; i < otherFiles.Length; ++i)
                {
                    if (removeExtension)
                    {
                        // With removeExtension the other listings are extensionless too, so the
                        // recorded copies are stripped to match.
                        otherFiles[i] = EnsureExtension(otherFiles[i], string.Empty);
                    }
                    m_UsedFilesInDir.Add(otherFiles[i]);
                }
            }
        }

        int foundCount = 0;
        int totalCountWithoutDups = otherFiles?.Length ?? 0;

        // now filters out file entries already used
        if (basePathEntryUsed != null && basePathEntryUsed.Length > 0)
        {
            if (otherFiles != null)
            {
                // Each flag set in thisDirFilesAdded marks an entry as already used, which
                // appendUnusedEntries skips.
                foundCount += filterUsedFileEntries(basePathEntryUsed, m_UsedFilesInDir, thisDirFilesAdded);
            }
            else
            {
                for (int i = 0; i < basePathEntryUsed.Length; ++i)
                {
                    m_UsedFilesInDir.Add(basePathEntryUsed[i]);
                }
            }
            totalCountWithoutDups += basePathEntryUsed.Length;
        }
        if (searchMods)
        {
            ModFolder bp = ModPaths.Head as ModFolder;
            while (bp != null)
            {
                if (bp.FoundFilesLower != null)
                {
                    foundCount += filterUsedFileEntries(bp.FoundFilesLower, m_UsedFilesInDir, bp.FoundDuplicates);
                    totalCountWithoutDups += bp.FoundFilesLower.Length;
                }
                bp = bp.Next as ModFolder;
            }
        }

        // create a new string() with all the values
        string[] outFiles = new string[totalCountWithoutDups - foundCount];
        // otherFiles are copied first, unchanged, so appending starts right after them.
        int addCount = otherFiles?.Length ?? 0;

        if (previousOtherFiles != null)
        {
            ArrayExtensions.CopyInto<string>(outFiles, previousOtherFiles, 0);
        }
        if (thisDirFiles != null && thisDirFiles.Length > 0)
        {
            addCount = appendUnusedEntries(outFiles, addCount, thisDirFiles, thisDirFilesAdded);
        }
        if (searchMods)
        {
            ModFolder bp = ModPaths.Head as ModFolder;
            while (bp != null)
            {
                if (bp.FoundFiles != null)
                {
                    addCount = appendUnusedEntries(outFiles, addCount, bp.FoundFiles, bp.FoundDuplicates);
                }
                bp = bp.Next as ModFolder;
            }
        }
        CAssert.Check(addCount == outFiles.Length, "");

        // reset to null the Mods dir list
        if (searchMods)
        {
            ModFolder bp = ModPaths.Head as ModFolder;
            while (bp != null)
            {
                bp.FoundFiles = null;
                bp.FoundFilesLower = null;
                bp.FoundDuplicates = null;

                bp = bp.Next as ModFolder;
            }
        }

        if (multiSeq == MultiFindSequence.Default || multiSeq == MultiFindSequence.Reset)
        {
            m_UsedFilesInDir.Clear();
            MultiFindMode = MultiFindSequence.Default;
        }

        return outFiles;
    }

    /// <summary>
    /// Flags entries already in the set and counts them; new names are added, so a later list sees
    /// them too. With the set {"a.png"} and list ["a.png","c.png"], the flags become [true,false],
    /// the result is 1 and "c.png" joins the set.
    /// </summary>
    private static int filterUsedFileEntries(string[] fileList, HashSet<string> usedFilesInDir, bool[] filesAdded)
    {
        int foundCount = 0;

        for (int i = 0; i < fileList.Length; ++i)
        {
            if (usedFilesInDir.Contains(fileList[i]))
            {
                filesAdded[i] = true;
                foundCount++;
            }
            else
            {
                usedFilesInDir.Add(fileList[i]);
            }
        }
        return foundCount;
    }

    /// <summary>
    /// Copies only entries whose flag is false; the flag array must have the same length as
    /// fileList.
    /// </summary>
    private static int appendUnusedEntries(string[] outFiles, int addCount, string[] fileList, bool[] thisDirFilesAdded)
    {
        for (int i = 0; i < fileList.Length; ++i)
        {
            if (!thisDirFilesAdded[i])
            {
                outFiles[addCount++] = fileList[i];
            }
        }
        return addCount;
    }

    /// <summary>
    /// Same resolution and slash handling as FindFiles, but returns null on failure.
    /// </summary>
    public static string[] FindDirectories(string strDirPath, string filter = "*.*", bool AddBarOnFolder = true, bool recursive = false, bool removeBaseDir = false)
	{
        try {
            strDirPath = ResolvePath(strDirPath, AddBarOnFolder);
            
			SearchOption opt = recursive?SearchOption.AllDirectories:SearchOption.TopDirectoryOnly;
            string[] dirsList = Directory.GetDirectories(strDirPath, filter, opt);
            for (int i = 0; i < dirsList.Length; ++i) {
                dirsList[i] = dirsList[i].Replace('\\', '/');
            }

            if (removeBaseDir)
            {
                StripBasePath(dirsList, strDirPath);
            }
            return dirsList;
        }
        catch (Exception) {
            return null;
        }
	}

	public static DirectoryInfo EnsureDirectory(string strDirPath)
	{
        // Creates every missing folder on the path; an existing folder is left as is.
        return Directory.CreateDirectory(strDirPath);
	}

	// General create Outfile
	public static ModFile CreateWriteFile(string strFilePath)
	{ 
		// Unlike CreateTextWriter, the path is used as given, without persistent-folder
		// resolution.
		return ModFile.CreateFileStream(strFilePath,false, FileAccess.Write, 0, -1);
	}

	// text file create Outfile
	public static TextFileStream CreateTextWriter(string strFilePath, bool AddBarOnFolder = true)
	{
		strFilePath = ResolvePath(strFilePath, AddBarOnFolder);
		return CreateFileStream(strFilePath,true, FileAccess.Write, 0, -1) as TextFileStream;
	}

	// a positive bufferLength writes into a memory stream of that size instead of a file
	public static ModFile CreateFileStream(string strFilePath, bool isTextFile, FileAccess FileAccessFlags = FileAccess.Write, int bufferLength = 0, int blockSize=-1)
	{
		ModFile outFile = null;

		try {
			Stream baseStream;
			if (bufferLength <= 0) {
				if (blockSize < 0) {
					baseStream = new FileStream(strFilePath, FileMode.Create, FileAccessFlags, FileShare.Read);
				} else {
					baseStream = new FileStream(strFilePath, FileMode.Create, FileAccessFlags, FileShare.Read,blockSize);
				}
			} else {
				baseStream = new MemoryStream(bufferLength);
			}
			Stream f = baseStream;

			if (isTextFile) {
				outFile = new TextFileStream {
					Writer = new StreamWriter(f,System.Text.Encoding.UTF8)
				};
			} else {
				outFile = new ModFile {
					m_Writer = new BinaryWriter(f)
				};
			}
			outFile.BaseStream = f;
		}
		catch(IOException ex) {
			Debug.LogWarning(ex);
			outFile = null;
		}
		catch (Exception ex) {
			Debug.LogWarning(ex);
			outFile = null;
		}
		return outFile;
	}

	/// <summary>
	/// Writes "&lt;path&gt;.gz" beside the source, overwriting an earlier one.
	/// </summary>
	public static void CompressFile(string inFile, bool AddBarOnFolder = true) {
		inFile = ResolvePath(inFile, AddBarOnFolder);
		ModFile bak = ModFile.CreateWriteFile(inFile+".gz");
		ModFile.CompressStreamToFile(inFile,bak,false);
		bak.Close();
	}

	public static byte[] CompressToBytes(string inFile, bool AddBarOnFolder = true, int initialSize = 1024) {
		inFile = ResolvePath(inFile, AddBarOnFolder);
		// 1024*initialSize bytes of starting capacity (1 MB by default), which grows as needed;
		// nothing touches the disk on the output side.
		ModFile bak = ModFile.CreateFileStream(inFile+".gz",false, FileAccess.Write,1024*initialSize, -1);
		ModFile.CompressStreamToFile(inFile,bak,false);

		MemoryStream stream = bak.BaseStream as MemoryStream;
		byte[] compressedBytes = stream.ToArray();
		bak.Close();
		return compressedBytes;
	}

	public static void CompressStreamToFile(string inFile, ModFile bak, bool AddBarOnFolder = true)
	{
		inFile = ResolvePath(inFile, AddBarOnFolder);

        // FileShare.ReadWrite allows reading a file that another handle has open for writing.
        FileStream compressedFile = File.Open(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long inputLength = compressedFile.Length;
		long outputLength = 0;

		// bak's stream stays open, so its length is read once the GZipStream has written its
		// end; the caller closes bak.
		using (GZipStream zipStream = new GZipStream(bak.BaseStream, CompressionMode.Compress, true))
		{
			StreamExtensions.CopyStreamTo(compressedFile, zipStream, -1);
		}
		outputLength = bak.GetLength();
		compressedFile.Close();
        
		// (n+512)/1024 rounds to the nearest KB: 1536 bytes shows as 2KB and 1535 as 1KB.
		Debug.LogFormat("Compressed {0} from {1}KB to {2}KB", inFile, ((inputLength + 512) / 1024), ((outputLength + 512) / 1024));
	}

	// save compressed data to a memory buffer
	public static byte[] GzipBytes(byte[] data) {
		using (MemoryStream ms = new MemoryStream()) {
			using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) {
				gz.Write(data, 0, data.Length);
				// Closing the GZipStream writes the gzip footer before ToArray copies the bytes
				// out.
				gz.Close();
				return ms.ToArray();
			}
		}
	}

    /// <summary>
    /// A relative name such as "Saves/a.sav" becomes "&lt;persistentDataPath&gt;/Saves/a.sav";
    /// other paths, or AddBarOnFolder=false, pass through unchanged.
    /// </summary>
    public static string ResolvePath(string strFilePath, bool AddBarOnFolder = true)
	{
		if(AddBarOnFolder && IsAbsolutePath(strFilePath)) {
			return GetPersistentDataPath()+strFilePath;
		}
		return strFilePath;
    }

    public static bool FileExists(string strFilePath, bool alsoCheckPersistent = true)
    {
        // With alsoCheckPersistent=false only the path as given is checked.
        return File.Exists(ResolvePath(strFilePath, alsoCheckPersistent));
    }

    public static void DeleteFile(string strFilePath)
	{
		// delete a file
		try
		{
			// The path is used as given, and failures are logged rather than thrown.
			File.Delete(strFilePath);
		}
		catch(Exception ex)
		{
            Debug.LogWarningFormat("Info: Couldn't delete file '{0}' => {1}", strFilePath, ex);
		}
	} 

	public static void DeleteDirectory(string strDirPath, bool recursive)
	{
		// delete a Dir
		try
		{
			Directory.Delete(strDirPath,recursive);
		}
		catch(Exception ex)
		{
            Debug.LogWarningFormat("Info: Couldn't delete directory '{0}' => {1}", strDirPath, ex);
		}
	}

	public static DateTime GetFileWriteTime(string strFilePath)
	{
		FileInfo fileInfo = new FileInfo(ResolvePath(strFilePath, true));
		if(!fileInfo.Exists)
		{
			// Missing files report DateTime ticks 0 rather than throwing.
			return new DateTime(0);
		}
		return fileInfo.LastWriteTime;
	}

	public static string GetFileWriteTimeString(string strFilePath)
	{
		FileInfo fileInfo = new FileInfo(ResolvePath(strFilePath, true));
		// Null for a missing file; otherwise the time is formatted with the current culture.
		return !fileInfo.Exists?null:fileInfo.LastWriteTime.ToString();
	}

	public static string NormalizeSlashes(string strFilePath)
	{
		return strFilePath.Replace('\\','/');
	}

    /// <summary>
    /// "a/b.c/d" gives "" because a '/' follows the dot, and "x.tar.gz" gives ".gz". The dot index
    /// stays valid after slash normalization since the length doesn't change.
    /// </summary>
    public static string GetFileExtension(string strFilePath)
    {
        int indLastSepDot = strFilePath.LastIndexOf(".");
        if (indLastSepDot == -1)
            return string.Empty;

        // Try to see if a '/' is after the dot (=> not an extension)
        strFilePath = NormalizeSlashes(strFilePath);

        if (strFilePath.LastIndexOf("/") > indLastSepDot)
            return string.Empty;

        return strFilePath.Substring(indLastSepDot);
    }

    /// <summary>
    /// Replaces the last extension with strUsedExt or appends it, and returns the path unchanged if
    /// it already ends with strUsedExt. ("a/b.txt", ".bak") gives "a/b.bak", ("a.b/c", ".bak")
    /// gives "a.b/c.bak", and ("x.png", "") gives "x".
    /// </summary>
    public static string EnsureExtension(string strFilePath, string strUsedExt)
    {
        strFilePath = NormalizeSlashes(strFilePath);

        int indLastSepDot = strFilePath.LastIndexOf(strUsedExt);
        if (strUsedExt.Length > 0 && indLastSepDot >= 0 && indLastSepDot == strFilePath.Length - strUsedExt.Length)
            return strFilePath;

        // Try to see if a '/' is after the dot (=> not an extension)
        indLastSepDot = strFilePath.LastIndexOf(".");
        if (indLastSepDot == -1)
            return strFilePath + strUsedExt;

        if (strFilePath.LastIndexOf("/") > indLastSepDot)
            return strFilePath + strUsedExt;

        return strFilePath.Substring(0, indLastSepDot) + strUsedExt;
    }

    /// <summary>
    /// Replaces everything after the last '/' with newExt; with no '/', newExt is appended, so
    /// "f.txt" plus "g" gives "f.txtg".
    /// </summary>
    public static string ReplaceFileName(string strFilePath, string newExt)
    {
        strFilePath = NormalizeSlashes(strFilePath);

        int indLastSep = strFilePath.LastIndexOf("/");
        if (indLastSep == -1)
            return strFilePath + newExt;

        return strFilePath.Substring(0, indLastSep + 1) + newExt;
    }

    /// <summary>
    /// Returns the last path segment: "a/b/c.png" gives "c.png", "a/b/" gives "b/" with its slash,
    /// and "/" gives "".
    /// </summary>
    public static string GetFileNameOnly(string input) {
        string output = NormalizeSlashes(input);

        int indLastSep = output.LastIndexOf("/");
        if (indLastSep == -1)
            return output;
        if (indLastSep == output.Length - 1 && indLastSep > 0)
        {
            indLastSep = output.LastIndexOf("/", indLastSep-1);
        }

        return output.Substring(indLastSep + 1);
    }

    public static string EnsureTrailingSlash(string strDirPath)
    {
        // Null or empty input is returned unchanged.
        if (!string.IsNullOrEmpty(strDirPath))
        {
            strDirPath = strDirPath.Replace('\\', '/');

            if (!GameUtils.EndsWithAt(strDirPath, "/"))
            {
                strDirPath += "/";
            }
        }
        return strDirPath;
    }

    public static void SafeRenameFile(string sourceFile, string destFile)
	{
		// Equal strings (compared case-sensitively) leave the file alone, and a missing source
		// does nothing.
		if(sourceFile==destFile)
		{
			return;
		}
		if(File.Exists(sourceFile))
		{
			// The existing destination is moved to "<dest>.ToDelete" and deleted before the move.
			// Each step logs its own failure and the next one still runs.
			if(File.Exists(destFile))
			{
				// case insensitive bug

				string strToDelete=destFile+".ToDelete";
				if(File.Exists(strToDelete))
				{
					try
					{
						File.Delete(strToDelete);
                    }
					catch(Exception ex)
					{
						Debug.LogWarningFormat("Couldn't delete {0} ; Error = '{1}'", strToDelete, ex);
					}
				}
				try
				{
					File.Move(destFile,strToDelete);
				}
				catch(Exception ex)
				{
					Debug.LogWarningFormat("Couldn't rename {0} to {1} ; Error = '{2}'",destFile,strToDelete,ex);
				}

				try
				{
					File.Delete(strToDelete);
				}
				catch(Exception ex)
				{
					Debug.LogWarningFormat("Couldn't delete {0} ; Error = '{1}'", strToDelete,ex);
				}
			}
            try
            {
				File.Move(sourceFile,destFile);
			}
			catch(Exception ex)
			{
				Debug.LogWarningFormat("Couldn't rename {0} to {1} ; Error = '{2}'",sourceFile,destFile,ex);
			}
		}
	}

	/// <summary>
	/// "save.dat" is renamed to "save.bak", replacing any earlier backup.
	/// </summary>
	public static void BackupFile(string strFilePath)
	{
		strFilePath=ResolvePath(strFilePath, true);
		SafeRenameFile(strFilePath, EnsureExtension(strFilePath, ".bak"));
	}

	/// <summary>
	/// Asset-backed files have no BaseStream and are read byte by byte through Reader, always
	/// returning count. Otherwise Stream.Read's count is returned, which may be less than
	/// requested.
	/// </summary>
	public int ReadBytesInto(byte[] array, int count)
	{
		if (BaseStream==null)
		{	
			for(int i=0;i<count;i++)
				array[i] = Reader.ReadByte();
			return count;
		}
		CAssert.Check(BaseStream.CanRead, "Trying to read from unreadable file!");
		if(count ==0) return (0);
		return (BaseStream.Read(array,0,count));
    }

    /// <summary>
    /// Writes an int32 length and then the raw bytes, the layout ReadByteArray expects.
    /// </summary>
    public void WriteLengthAndBytes(byte[] array)
	{
        WriteInt(array.Length);
        BaseStream.Write(array, 0, array.Length);
	}

	public void WriteBytes(byte[] array, int length) // write a part only of the array (byte array only)
	{
		CAssert.Check(BaseStream.CanWrite, "Trying to write to unwriteable file!");
		BaseStream.Write(array,0,length);
    }

	public byte[] ReadByteArray()
	{
		int Length=ReadInt();
		// Rejects a negative length or one longer than the bytes left, so corrupt data can't force
		// a huge allocation.
		if (Length < 0 || Length > GetLength() - GetCurrentPosition())
		{
			throw new InvalidDataException("Invalid byte array length: " + Length);
		}
		return ReadByteArrayOfLength(Length);
	}

	public byte[] ReadByteArrayOfLength(int Count)
	{
		if (BaseStream==null)
		{
			return Reader.ReadBytes(Count);
		}
		CAssert.Check(BaseStream.CanRead, "Trying to read from unreadable file!");
		byte[] array = new byte[Count];
		if(Count!=0) {
			BaseStream.Read(array,0,Count);
		}
		return array;
    }

    /// <summary>
    /// Needs BaseStream, so it does not work on asset-backed files.
    /// </summary>
    public long Seek(long offset, SeekOrigin origin = SeekOrigin.Begin)
	{
        return BaseStream.Seek(offset, origin);
	}

    public long GetPosition()
    {
        return BaseStream.Position;
    }

    /// <summary>
    /// Sets the caller's variable to null so it can't be closed or used again.
    /// </summary>
    public static void Close(ref ModFile file)
	{
        if (file!=null) {
			file.Close();
		}
		file=null;
	}
    public static void Close(ref TextFileStream file)
    {
        if (file != null)
        {
            file.Close();
        }
        file = null;
    }

    public long GetLength()
	{
		if (BaseStream!=null)
		{
			return BaseStream.Length;
		}
		else
		{
			return m_Size;
		}
	}

    /// <summary>
    /// Falls back to Reader's stream for asset-backed files and returns 0 when neither stream is
    /// set.
    /// </summary>
    public long GetCurrentPosition()
    {
        if (BaseStream!=null)
        {
            return BaseStream.Position;
        }
        if (Reader!=null) {
            return Reader.BaseStream.Position;
        }
        return 0;
    }

    public void SetPosition(long newPos)
    {
        if (BaseStream!=null)
        {
            BaseStream.Position = newPos;
        } else if (Reader!=null) {
            Reader.BaseStream.Seek(newPos, SeekOrigin.Begin);
        }
    }

    public static DateTime GetLastWriteTime(string strFilePath) {
        return File.GetLastWriteTime(strFilePath);
	}

	/// <summary>
	/// Filled by OpenFileInternal when the file came from disk.
	/// </summary>
	public DateTime GetLastWriteTimeCached() {
		return m_DateTime;
	}

    /// <summary>
    /// Reads seven bytes and compares them, as ASCII, ordinally with the expected header. The bytes
    /// are consumed either way, so after a false result the position is 7.
    /// </summary>
    public bool CheckHeader()
    {
        if (m_ConfigOut == null)
        {
            m_ConfigOut = new byte[7];
        }

        ReadBytesInto(m_ConfigOut,m_ConfigOut.Length);
        return (string.CompareOrdinal("TooDCex",System.Text.Encoding.ASCII.GetString(m_ConfigOut)) == 0);
    }

	/// <summary>
	/// Consumes two bytes after the header; the first must be below 14 to pass the check. The rest
	/// is read into a buffer with 7 spare bytes so the last 8-byte block is complete. Each block is
	/// XORed with the key's bytes, low byte first, and the key then grows by a value taken from the
	/// block's bytes before XOR plus i*77. Finally 4 leading bytes and the 7 spare bytes are
	/// removed. For example, 20 payload bytes give a 27-byte buffer, 3 blocks and a 16-byte result.
	/// </summary>
	public byte[] ReadDecryptedPayload() {
		CAssert.Check(ReadByteValue() - 10 < 4, "");

        ReadByteValue();

		ulong keycrypt = GameSystem.m_KeyCrypt ^ 4864669501481883154UL;

		int size = (int)(GetLength() - GetCurrentPosition());

		byte[] arrayOut = new byte[size+7];

		ReadBytesInto(arrayOut, size);

        int keyOffset=0;
		int LoopSize = arrayOut.Length/sizeof(ulong);

        int i = 0;
        while (i < LoopSize) {
			// Computed before the XOR below, so the key step depends on the stored bytes, not the
			// decoded ones.
			int CurKey = ((arrayOut[keyOffset+0] + arrayOut[keyOffset+1] + arrayOut[keyOffset+2]) ^ arrayOut[keyOffset+3]) +
                        (((arrayOut[keyOffset+4] + arrayOut[keyOffset+5] + arrayOut[keyOffset+6]) ^ arrayOut[keyOffset+7]) << 8);

			for(int j=0;j<8;j++) {
				byte key = (byte)(keycrypt>>(j*8));
				arrayOut[keyOffset+j]^=key;
			}

			keycrypt+=(ulong)(CurKey+i*77);
            ++i;
			keyOffset+=8;
		}

		// Drops kHeaderSkip leading bytes; the resize then removes those 4 plus the 7 padding
		// bytes.
		Array.Copy(arrayOut, kHeaderSkip,  arrayOut, 0, arrayOut.Length - kHeaderSkip);
		Array.Resize(ref arrayOut, arrayOut.Length -11);

		return arrayOut;
	}

	/// <summary>
	/// Plain files are reread through ReadAllText and yield an empty string if that fails.
	/// Encrypted files yield null in trial mode, or when bCheckAuthCode is set and the text doesn't
	/// end with m_TrialCheckCode.
	/// </summary>
	public static string ReadEncryptedText(string fileName, bool bCheckAuthCode = false) {
		ModFile file = ModFile.OpenFile(fileName, FileAccess.Read, true);
		IsEncrypted=false;
		if(file==null) {
			return null;
		}
		IsEncrypted=file.CheckHeader();
		string strInfo;
		if (!IsEncrypted) {
			file.Close();
			file = null;
			strInfo = ReadAllText(fileName, true);
		} else {
			if (GameSystem.m_Trial) {
				file.Close();
				return null;
			}
            strInfo = System.Text.Encoding.UTF8.GetString(file.ReadDecryptedPayload());
			file.Close();
			if (bCheckAuthCode && !GameUtils.EndsWithAt(strInfo, GameSystem.m_TrialCheckCode)) {
				return null;
			}
		}
		return strInfo;
    }

    #region VIRTUAL
    /// <summary>
    /// Each read uses BinaryReader's little-endian layout and matches the Write method of the same
    /// type.
    /// </summary>
    public virtual double ReadDouble()
    {
        return (Reader.ReadDouble());
    }

    public virtual float ReadFloat()
    {
        return (Reader.ReadSingle());
    }

    public virtual Int16 ReadShort()
    {
        return (Reader.ReadInt16());
    }
    public virtual ushort ReadUShort()
    {
        return (Reader.ReadUInt16());
    }

    public virtual int ReadInt()
    {
        return (Reader.ReadInt32());
    }
    public virtual UInt32 ReadUInt()
    {
        return (Reader.ReadUInt32());
    }
    public virtual bool ReadBool()
    {
        return (Reader.ReadBoolean());
    }

    public virtual Int64 ReadLong()
    {
        return (Reader.ReadInt64());
    }
    public virtual UInt64 ReadULong()
    {
        return (Reader.ReadUInt64());
    }

    public virtual FixedPoint ReadUniqueId()
    {
        return new FixedPoint(Reader.ReadInt64());
    }

    public virtual byte ReadByteValue()
    {
        return (Reader.ReadByte());
    }
    public virtual sbyte ReadSByte()
    {
        return (Reader.ReadSByte());
    }

    public virtual string ReadStringValue() {
        return Reader.ReadString();
    }

    /// <summary>
    /// The base class stores no extra string: this returns empty and WriteExtraString writes
    /// nothing, so both sides stay in step.
    /// </summary>
    public virtual string ReadExtraString()
    {
        return string.Empty;
    }

    /// <summary>
    /// Asks for as many bytes as the whole length; BinaryReader.ReadBytes returns fewer if the
    /// stream ends first.
    /// </summary>
    public byte[] ReadRemainingBytes() {
        return Reader.ReadBytes((int)GetLength());
	}

	public virtual Vector3 ReadVector3() {
        // Initializers run in source order, so floats are read x, y, z as WriteVector3 writes
        // them.
        return new Vector3 {
            x = ReadFloat()
			,y = ReadFloat()
			,z = ReadFloat()
		};
	}

	public virtual Quaternion ReadQuaternion() {
        // Order is w, x, y, z, matching WriteQuaternion rather than Unity's x, y, z, w.
        return new Quaternion {
            w = ReadFloat()
                , x = ReadFloat()
                ,y = ReadFloat()
			,z = ReadFloat()
		};
	}
	#endregion

	#region VIRTUAL
	// Write methods
	public virtual void WriteDouble(double var)
    {
        m_Writer.Write(var);
	}

	public virtual void WriteFloat(float var)
    {
        m_Writer.Write(var);
	}

	public virtual void WriteShort(Int16 var)
    {
        m_Writer.Write(var);
	}
	public virtual void WriteUShort(ushort var)
    {
        m_Writer.Write(var);
    }

	public virtual void WriteInt(int var)
    {
        m_Writer.Write(var);
    }
	public virtual void WriteUInt(UInt32 var)
    {
        m_Writer.Write(var);
	}
	public virtual void WriteBool(bool var)
    {
        m_Writer.Write(var);
	}

	public virtual void WriteLong(Int64 var)
    {
        m_Writer.Write(var);
	}
	public virtual void WriteULong(UInt64 var)
    {
        m_Writer.Write(var);
	}

	public virtual void WriteUniqueId(FixedPoint var)
	{
        m_Writer.Write(var.RawValue);
    }

    public virtual void WriteByteValue(byte var)
    {
        m_Writer.Write(var);
    }
	public virtual void WriteSByte(sbyte var)
    {
        m_Writer.Write(var);
    }
	public virtual void WriteChar(char var)
    {
        m_Writer.Write(var);
    }
	public virtual void WriteStringValue(string var)
    {
        m_Writer.Write(var);
    }
    public virtual void WriteExtraString(string var)
    {
    }

    public virtual void WriteVector3(Vector3 var)
    {
        WriteFloat(var.x);
        WriteFloat(var.y);
        WriteFloat(var.z);
    }

    public virtual void WriteQuaternion(Quaternion var)
    {
        WriteFloat(var.w);
        WriteFloat(var.x);
        WriteFloat(var.y);
        WriteFloat(var.z);
    }
    #endregion

    #region Convenient Array
    /// <summary>
    /// No count is stored; the caller must pass the same count that WriteUniqueIds was given as
    /// array length.
    /// </summary>
    public FixedPoint[] ReadUniqueIds(int count)
	{
		FixedPoint[] ids = new FixedPoint[count];
		for(int i=0;i<count;i++)
		{
			ids[i].RawValue = Reader.ReadInt64();
		}
		return ids;
	}

    public void WriteUniqueIds(FixedPoint[] array)
	{
		int LoopCount= array.Length;
		for(int i=0;i<LoopCount;i++)
		{
			m_Writer.Write(array[i].RawValue);
		}
	}

	/// <summary>
	/// Fills the caller's array in place, so its length sets how many ints are read.
	/// </summary>
	public int[] ReadIntArrayInto(int[] data)
	{
		int LoopCount= data.Length;
		for(int i=0;i<LoopCount;i++)
		{
			data[i] = Reader.ReadInt32();
		}
		return data;
	}

	public int[] ReadIntArray(int count)
	{
		return ReadIntArrayInto(new int[count]);
	}

	public void WriteIntArray(int[] array)
	{
		int LoopCount= array.Length;
		for(int i=0;i<LoopCount;i++)
		{
			m_Writer.Write(array[i]);
		}
	}

	/// <summary>
	/// Reads row by row, each row taking its own length from the given array, the same order
	/// WriteJaggedIntArray writes.
	/// </summary>
	public int[][] ReadJaggedIntsInto(int[][] data)
	{
		int LoopCount0= data.Length;
		for(int i=0;i<LoopCount0;i++)
		{
			int LoopCount1= data[i].Length;
			for(int j=0;j<LoopCount1;j++)
			{
				data[i][j] = Reader.ReadInt32();
			}
		}
		return data;
	}

	public int[][] ReadJaggedIntArray(int countX, int countY)
	{
		return ReadJaggedIntsInto(ArrayExtensions.NewJaggedArray2D<int>(countX,countY,true));
	}

	public void WriteJaggedIntArray(int[][] array)
	{
		int LoopCount0= array.Length;
		for(int i=0;i<LoopCount0;i++)
		{
			int LoopCount1= array[i].Length;
			for(int j=0;j<LoopCount1;j++)
			{
				m_Writer.Write(array[i][j]);
			}
		}
	}
	#endregion

    #region Packets
    public int ReadPacketPlaceholder(ushort ExitCode, int iLenOut, byte[] inbuf)
    {
        return 0;
    }

    /// <summary>
    /// Header layout is a ushort code, an int32 length and one byte. Code 0 ends the stream with
    /// false, and any read error (such as end of stream) also returns false with all outputs 0.
    /// </summary>
    public bool TryReadPacketHeader(out ushort outCode, out int packetLength, out int yearAndMonth) {
		try {
            outCode = ReadUShort();
			if(outCode==0) {
				packetLength=0;
				yearAndMonth = 0;
				return false;
			}

			packetLength = ReadInt();
			yearAndMonth = ReadByteValue();

			return true;
		} catch {
			outCode=0;
			packetLength = 0;
			yearAndMonth =0;
			return false;
		}
	}

    public int ReadPacketRef(ref ushort outCode, ref int length, byte[] buffer) {
        return ReadPacketRefSized(ref outCode,ref length,buffer,-1);
    }

    public int ReadPacketRefSized(ref ushort outCode, ref int length, byte[] buffer, int maxIni)
    {
        return 0;
    }
    #endregion

    /// <summary>
    /// Null until InitializeMods builds it; lookups then skip the mod-folder search.
    /// </summary>
    public static NodeList ModPaths = null;
    public static ModFolder[] ModFolders = null;

	/// <summary>
	/// Order sets search priority: .jpg before .png before .tga.
	/// </summary>
	public static readonly string[] TextureExtensions = { ".jpg", ".png", ".tga"};
	/// <summary>
	/// Scratch list used only inside LoadAllTextures and emptied before it returns.
	/// </summary>
	private static NodeList m_TexsDictionaryLinkedList = new NodeList();
    /// <summary>
    /// Shared by every failed FindFiles call, so callers must not write into it.
    /// </summary>
    private static readonly string[] m_EmptyArray = new string[0];
    public static MultiFindSequence MultiFindMode = MultiFindSequence.Default;

    public class TextureCacheEntry : ListNode {
        public string CacheKey;
        public Texture2D CachedTexture;
    }
    /// <summary>
    /// Order matters: FindFilesMulti treats values up to Append as recording otherFiles and as
    /// valid for starting a sequence.
    /// </summary>
    public enum MultiFindSequence
    {
        Default = 0,
        Append = 1,
        Merge = 2,
        Reset = 3,
    };
}
