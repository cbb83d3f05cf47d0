using System;
using System.IO;
using UnityEngine;
using Xunit;

// The mod and file layer: Mods.ini builds the ordered list of mod folders (local ones and the
// installed Steam workshop items), every relative file is looked up in the persistent folder, the
// working directory, each mod folder, then Resources, ini files merge the mods' "_Mod" files, a
// mod's Mod.ini names a menu item run at menu start, and encrypted menus stay shut in the trial.
public class ModTests
{
	static void WriteModsIni(TestEnv env, string load)
	{
		env.Write("Mods.ini", "[Mod]\r\nBasePath = Mods\r\nLoad = " + load + "\r\n", true);
	}

	[Fact]
	public void ModFolderOverridesDataFileAndMergesIni()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Resources/Text/Credits.txt", "Credits of the game");
			env.Write("Specifics/Ini/GameSys.ini", "[Display]\r\nWidth = 1024\r\n");
			WriteModsIni(env, "Courts");
			env.Write("Mods/Courts/Text/Credits.txt", "Credits of the mod", true);
			env.Write("Mods/Courts/Specifics/Ini/GameSys_Mod.ini", "[Display]\r\nWidth = 800\r\n\r\n[Court]\r\nGrass = 1\r\n", true);

			ModFile.InitializeMods();

			Assert.Equal("Credits of the mod", ModFile.ReadAllText("Text/Credits.txt"));
			IniFile ini = new IniFile("Specifics/Ini/GameSys.ini", true, false);
			Assert.Equal(800, ini.GetInt("Display", "Width", 0));
			Assert.Equal(1, ini.GetInt("Court", "Grass", 0));
		}
	}

	// Search order: persistent folder, working directory, mods (the last listed in Load= first),
	// Resources; the last listed mod also wins the _Mod.ini merge. A MyGame_Mod.ini does not stop
	// the settings from being saved.
	[Fact]
	public void LookupOrderAndModPriority()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Resources/Text/Credits.txt", "resources");
			WriteModsIni(env, "A,B");
			env.Write("Mods/A/Text/Credits.txt", "mod A", true);
			env.Write("Mods/B/Text/Credits.txt", "mod B", true);
			env.Write("Mods/A/Specifics/Ini/GameSys_Mod.ini", "[Court]\r\nGrass = 1\r\n", true);
			env.Write("Mods/B/Specifics/Ini/GameSys_Mod.ini", "[Court]\r\nGrass = 2\r\n", true);
			env.Write("Mods/A/MyGame_Mod.ini", "[Game]\r\nLives = 9\r\n", true);
			env.Write("MyGame.ini", "[Game]\r\nLives = 3\r\n", true);

			ModFile.InitializeMods();

			Assert.Equal("mod B", ModFile.ReadAllText("Text/Credits.txt"));
			Assert.Equal(2, new IniFile("Specifics/Ini/GameSys.ini", false, false).GetInt("Court", "Grass", 0));
			env.Write("Text/Credits.txt", "working directory");
			Assert.Equal("working directory", ModFile.ReadAllText("Text/Credits.txt"));
			env.Write("Text/Credits.txt", "persistent", true);
			Assert.Equal("persistent", ModFile.ReadAllText("Text/Credits.txt"));

			IniFile settings = GameSystem.CreateIni("MyGame.ini");
			settings.SetValue("Game", "Lives", 4.0);
			Assert.True(settings.Save(null));
			Assert.Equal("[Game]\r\nLives = 4\r\n", env.Read("MyGame.ini"));
		}
	}

	// A texture in a mod folder comes through TextureCache and the image decoder; a missing one
	// gives the shared white texture, which survives its eviction from the cache.
	[Fact]
	public void TextureFromModFolderThroughCache()
	{
		using (TestEnv env = new TestEnv())
		{
			Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			source.SetPixels32(new Color32[] { new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 255), new Color32(255, 255, 255, 255) });
			WriteModsIni(env, "Courts");
			string png = env.Write("Mods/Courts/Gui/Logo.png", "", true);
			File.WriteAllBytes(png, source.EncodeToPNG());
			ModFile.InitializeMods();

			TextureCache cache = new TextureCache(1);
			Texture2D logo = cache.Load("Gui/Logo", false);
			Assert.Equal(2, logo.width);
			Assert.Equal(new Color32(0, 0, 255, 255), (Color32)logo.GetPixel(0, 1));
			Assert.Same(logo, cache.Load("Gui/Logo", false));

			Texture2D missing = cache.Load("Gui/Missing", true);
			Assert.Same(Texture2D.whiteTexture, missing);
			cache.Load("Gui/Logo", false);
			Assert.True(Texture2D.whiteTexture != null);
		}
	}

	// "-ModsIni #None#" skips the mod setup and leaves ModPaths unset, as in a fresh test: a search
	// over the folder and the mods then lists the folder alone.
	[Fact]
	public void SearchWithModsSkippedListsFolder()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Profiles/Court.ini", "", true);
			Assert.Equal(new[] { "Court.ini" }, ModFile.FindFilesMulti("Profiles", "*.ini", true, false, null, ModFile.MultiFindSequence.Default, false, false));
		}
	}

	// A bundle's asset names (lower case, as the engine gives them) filtered by a '?' pattern.
	[Fact]
	public void BundleAssetsMatchSingleCharWildcard()
	{
		using (TestEnv env = new TestEnv())
		{
			ModFolder.AssetBundleEntry bundle = new ModFolder.AssetBundleEntry("Anims", false);
			bundle.AssetNames = new[] { "anims/walk", "anims/walk1", "anims/walk12" };
			Assert.Equal(new[] { "walk1" }, ModFile.FindFilesInBundle(bundle, "Anims", "walk?"));
		}
	}

	[Fact]
	public void ModMenuInitFunctionRunsAtMenuStart()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			WriteModsIni(env, "Courts");
			env.Write("Mods/Courts/Mod.ini", "[Mod]\r\nName = Court Pack\r\nMenuInitFunction = CourtsInit\r\n", true);
			env.Write("Mods/Courts/Menu/Courts.menu", "Item CourtsInit\r\n{\r\nOnAction\r\n{\r\nSetCfg /Courts/Ready 1\r\n}\r\n}\r\n", true);
			try
			{
				GameStart.Run();

				Assert.Equal("Court Pack", GameUtils.IniConfig.GetString("Intern", "Mod", null));
				Assert.Equal(1, GameUtils.IniConfig.GetInt("Courts", "Ready", 0));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	[Fact]
	public void EncryptedMenuStaysUnreadInTrial()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			byte[] locked = new byte[64];
			new System.Random(7).NextBytes(locked);
			System.Text.Encoding.ASCII.GetBytes("TooDCex").CopyTo(locked, 0);
			locked[7] = 11;
			File.WriteAllBytes(env.Write("Menu/Locked.menu", ""), locked);
			try
			{
				GameStart.Run();

				Assert.True(GameSystem.m_Trial);
				CMenu menu = MenuManager.FindMenu("Locked");
				Assert.True((menu.Options & CMenu.MenuOptions.TrialLimited) != 0);
				Assert.Equal(0, menu.ItemCount);
				Assert.Null(ModFile.ReadEncryptedText("Menu/Locked.menu"));
				Assert.True(ModFile.IsEncrypted);
				Assert.Contains("Item Options", ModFile.ReadEncryptedText("Menu/Main.menu"));
				Assert.False(ModFile.IsEncrypted);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// Workshop items read from the workshop folder: an installed item with a Desc.ini becomes a mod
	// path, one without is not a mod, and a subscribed item not installed is queued, never added.
	[Fact]
	public void InstalledWorkshopItemsBecomeModPaths()
	{
		using (TestEnv env = new TestEnv())
		{
			string workshop = Path.Combine(env.Root, "workshop");
			env.Write(Path.Combine(workshop, "2000000001/Desc.ini"), "[Desc]\r\nName = Court Pack\r\n");
			env.Write(Path.Combine(workshop, "2000000001/item.txt"), "Court Pack\r\nNew courts\r\n");
			env.Write(Path.Combine(workshop, "2000000001/Text/Credits.txt"), "workshop credits");
			env.Write(Path.Combine(workshop, "2000000002/item.txt"), "Not a mod\r\n");
			Environment.SetEnvironmentVariable("GAMESYS_STEAM_WORKSHOP", workshop);
			GameObject steam = new GameObject("SteamManager");
			steam.AddComponent<SteamManager>();
			try
			{
				ModFile.InitializeMods();
				Steamworks.SteamAPI.RunCallbacks();

				ModFolder mod = ModFile.ModPaths.Head as ModFolder;
				Assert.Equal(1, ModFile.ModPaths.ItemCount);
				Assert.Equal(Path.GetFullPath(Path.Combine(workshop, "2000000001")) + "/", mod.FolderPath);
				Assert.Equal("Steam->Court Pack", mod.GetDisplayName("Steam->"));
				Assert.Equal("workshop credits", ModFile.ReadAllText("Text/Credits.txt"));

				// A subscribed item not on disk, as LoadSubscribedItems leaves it: Idle, no folder.
				UnityEngine.Object.DestroyImmediate(steam);
				SteamWorkshopManager.m_WorkshopItem = new WorkshopItem[] { new WorkshopItem { FileId = new Steamworks.PublishedFileId_t(2000000003) } };
				ModFile.WorkshopModQueue = null;
				ModFile.InitializeMods();
				Assert.Equal(0, ModFile.ModPaths.ItemCount);
				Assert.Single(ModFile.WorkshopModQueue);
			}
			finally
			{
				UnityEngine.Object.DestroyImmediate(steam);
				Steamworks.SteamAPI.ResetStandIn();
				Environment.SetEnvironmentVariable("GAMESYS_STEAM_WORKSHOP", null);
				SteamWorkshopManager.m_WorkshopItem = null;
				ModFile.WorkshopModQueue = null;
			}
		}
	}
}
