using System.IO;
using UnityEngine;
using Xunit;

// The settings job: the game's ini read, changed with the setters the program uses, saved in the
// persistent folder and read back, with the fallback ini serving what the local file lacks.
public class SettingsTests
{
	[Fact]
	public void IniIsReadChangedSavedAndReadBackWithFallback()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("MyGame.ini", "[Game]\r\nProfile = Default\r\nLives = 3\r\n\r\n[Display]\r\nWindow = 1\r\n", true);
			env.Write("Specifics/Ini/GameSys.ini", "[Display]\r\nWidth = 1024\r\n");

			IniFile ini = new IniFile("MyGame.ini", true, false);
			Assert.True(ini.Good());
			Assert.Equal(3, ini.GetInt("Game", "Lives", 0));
			Assert.Equal(0, ini.GetInt("Display", "Width", 0));

			ini.m_sCopyIni = new IniFile("Specifics/Ini/GameSys.ini", true, false);
			Assert.Equal(1024, ini.GetInt("Display", "Width", 0));

			ini.SetValue("Game", "Lives", 5.0);
			ini.SetValue("Game", "Profile", "Second");
			ini.SetValue("Display", "Window", false);
			ini.SetValue("Sound", "Music", 0.5);
			Assert.True(ini.Save());

			IniFile back = new IniFile("MyGame.ini", true, false);
			Assert.Equal(5, back.GetInt("Game", "Lives", 0));
			Assert.Equal("Second", back.GetString("Game", "Profile", ""));
			Assert.False(back.GetBool("Display", "Window", true));
			Assert.Equal(0.5, back.GetDouble("Sound", "Music", 0));
			Assert.Equal(0, back.GetInt("Display", "Width", 0, false));
		}
	}

	[Fact]
	public void MissingIniIsNotGoodAndModdedIniIsNotSaved()
	{
		using (TestEnv env = new TestEnv())
		{
			IniFile missing = new IniFile("Nowhere.ini", false, false);
			Assert.False(missing.Good());
			Assert.Equal(7, missing.GetInt("Game", "Lives", 7));

			string path = env.Write("MyGame.ini", "[Game]\r\nLives = 3\r\n", true);
			env.Write("Mod/MyGame_Mod.ini", "[Game]\r\nLives = 9\r\n");
			IniFile ini = new IniFile("MyGame.ini", true, false);
			Assert.True(ini.Load("Mod/MyGame_Mod.ini", true, true));
			Assert.Equal(9, ini.GetInt("Game", "Lives", 0));
			Assert.False(ini.Save());
			Assert.Equal("[Game]\r\nLives = 3\r\n", File.ReadAllText(path));
		}
	}

	// A key with no '=' gets an empty value; the line after it is read (line ends of one character,
	// and a last line with no line end).
	[Fact]
	public void KeyWithoutEqualsKeepsTheNextLine()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("MyGame.ini", "[Game]\nFlag\nLives = 3\nHidden\n[Display]\nWidth = 800\nLast", true);
			IniFile ini = new IniFile("MyGame.ini", true, false);
			Assert.Equal("", ini.GetString("Game", "Flag", null));
			Assert.Equal(3, ini.GetInt("Game", "Lives", 0));
			Assert.Equal(800, ini.GetInt("Display", "Width", 0));
			Assert.Equal("", ini.GetString("Display", "Last", null));
		}
	}

	// The start reads the profile that MyGame.ini names from Profiles/, merges Default.ini into it,
	// keeps GameSys.ini as its fallback, writes the frame rate each half second and saves it on quit.
	[Fact]
	public void StartLoadsNamedProfileWritesFpsAndSavesProfile()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			env.Write("MyGame.ini", "[Game]\r\nProfile = Second\r\n", true);
			env.Write("Profiles/Second.ini", "[Game]\r\nProfile = Second\r\nDifficulty = 2\r\n", true);
			EngineLoop.FixedFrameTime = 1f / 60f;
			GameStart.Run();
			IniFile config = GameUtils.IniConfig;
			Assert.EndsWith("Profiles/Second.ini", config.m_sFilename);
			Assert.Equal(2, config.GetInt("Game", "Difficulty", 0));
			Assert.Equal(1280, config.GetInt("Display", "Width", 0, false));
			Assert.Equal(1, config.GetInt("Game", "MaxPlayers", 0, false));

			for (int i = 0; i < 70; i++)
				EngineLoop.RunFrame();
			Assert.Equal("60.0", config.GetString("Intern", "Fps", ""));
			GameStart.Stop();

			IniFile saved = new IniFile(env.Persistent + "/Profiles/Second.ini", true, false);
			Assert.Equal(2, saved.GetInt("Game", "Difficulty", 0));
			Assert.Equal(4321, saved.GetInt("Network", "Port", 0));
		}
	}

	// General helpers: member copy between objects, and a texture clone.
	public struct Pair { public int A; public int B; }
	public struct Triple { public int A; public int B; public int C; }
	public class CopySource { public Pair Size { get; set; } public int[] Counts { get; set; } public string[] Names { get; set; } }
	public class CopyTarget { public Triple Size { get; set; } public string Name { get; set; } = "Keep"; public int[] Counts { get; set; } public string[] Names { get; set; } }

	// A value of another type gets the source's members of the same names; the rest stays.
	[Fact]
	public void CopyMembersFillsValueOfAnotherType()
	{
		CopyTarget target = new CopyTarget { Size = new Triple { C = 7 } };
		GameUtils.CopyMembers(new CopySource { Size = new Pair { A = 1, B = 2 } }, target);
		Assert.Equal("Keep", target.Name);
		Assert.Equal(new Triple { A = 1, B = 2, C = 7 }, target.Size);
	}

	[Fact]
	public void CopyMembersCopiesNumberAndTextArrays()
	{
		CopyTarget target = new CopyTarget();
		GameUtils.CopyMembers(new CopySource { Counts = new[] { 1, 2 }, Names = new[] { "a", null } }, target);
		Assert.Equal(new[] { 1, 2 }, target.Counts);
		Assert.Equal(new[] { "a", null }, target.Names);
	}

	// A clone that stays readable has its mipmaps built from its pixels.
	[Fact]
	public void ClonedTextureHasItsMipmaps()
	{
		Texture2D texture = new Texture2D(4, 4).FillColor(new Color32(255, 0, 0, 255));
		Texture2D clone = texture.CloneTexture(TextureFormat.RGBA32, false);
		Assert.Equal(1f, clone.GetPixels(1)[0].r);
	}
}
