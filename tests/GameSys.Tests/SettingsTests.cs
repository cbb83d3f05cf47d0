using System.IO;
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
}
