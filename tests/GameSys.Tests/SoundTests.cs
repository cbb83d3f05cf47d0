using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

// The sound jobs: effects named in Sound.ini played on the sound engine's channels, music playlists
// from Music.ini, the speaker mode setting and the sound state of a save, as GameSystem starts and
// drives them. Files are tiny WAV files; the engine stand-in keeps what each AudioSource plays.
public class SoundTests
{
	// What InitializeGame does for sound: the settings, the sound engine (its channel prefab found
	// by Resources.Load), the music categories, then InitSound. The GameSystem object (not started)
	// runs the coroutines, as it does in the game.
	static void StartSound(string gameIni)
	{
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "MyGame.ini"), gameIni);
		GameObject prefab = new GameObject("AudioSource");
		prefab.AddComponent<AudioSource>();
		Resources.RegisterPrefab("Specifics/Data/AudioSource", prefab);
		GameSystem game = new GameObject("GameSystem").AddComponent<GameSystem>();
		game.enabled = false;
		GameSystem.m_pCurrent = game;
		GameUtils.CoroutineRunner = game;
		GameUtils.IniConfig = GameSystem.CreateIni();
		EngineLoop.FixedFrameTime = 0.1f;

		SoundManager.SoundIni = null;
		SoundManager.Initialize(16);
		GameSystem.m_NbMusic = 5;
		GameSystem.m_pMusicMask = GameSystem.g_pDefaultMusicFolder;
		GameSystem.m_pMusicFile = new string[5][];
		GameSystem.m_MusicOn = false;
		GameSystem.m_CurrentMusic = MusicCategory.Unknown;
		GameSystem.InitSound();
	}

	// A silent 8 kHz 8-bit mono WAV file of this length, under the persistent folder.
	static void WriteWav(string relativePath, float seconds)
	{
		string path = Path.Combine(Application.persistentDataPath, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		int size = (int)(8000 * seconds);
		using (BinaryWriter w = new BinaryWriter(File.Create(path)))
		{
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			w.Write(36 + size);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)1);
			w.Write(8000);
			w.Write(8000);
			w.Write((short)1);
			w.Write((short)8);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(size);
			w.Write(new byte[size]);
		}
	}

	// Frames as the game runs them: a non-looping track that ended is followed by another
	// (GameSystem.Update -> UpdateInputAndMusic).
	static void RunFrames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			EngineLoop.RunFrame();
			if (GameSystem.m_MusicOn && GameSystem.m_CurrentMusic != MusicCategory.Unknown && !SoundManager.IsMusicPlaying())
				GameSystem.RestartMusic(GameSystem.m_CurrentMusic);
		}
	}

	[Fact]
	public void EffectNamedInSoundIniPlaysOnAChannelWithItsVolume()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nBoom = Blast 0.5\r\n");
			env.Write("Sounds/Crowd/Sound.ini", "[SoundFxAc]\r\nCheer = Roar\r\n", true);
			WriteWav("Sounds/Blast.wav", 0.3f);
			WriteWav("Sounds/Crowd/Roar.wav", 1f);
			WriteWav("Sounds/Crowd/Blast.wav", 1f);
			StartSound("[Sound]\r\nFxVolume = 0.8\r\n");

			Assert.Equal(0, GameSystem.PlayFxSound("Boom", pan: 128));
			GameSystem.PlayFxSound("Cheer", subPath: "Crowd");
			GameSystem.PlayFxSound("Boom", subPath: "Crowd");
			RunFrames(1);

			AudioSource boom = SoundManager.Channels[0].Source;
			Assert.Equal("Channel#0", boom.name);
			Assert.EndsWith("/Sounds/Blast.wav", boom.clip.name);
			Assert.True(boom.isPlaying);
			Assert.Equal(0.4, boom.volume, 3);
			Assert.Equal(0.5, boom.panStereo, 3);
			// A folder's Sound.ini names its own sounds; the global one (its parent) serves the rest,
			// with the files taken from the folder.
			Assert.EndsWith("/Sounds/Crowd/Roar.wav", SoundManager.Channels[1].Source.clip.name);
			Assert.Equal(0.8, SoundManager.Channels[1].Source.volume, 3);
			Assert.EndsWith("/Sounds/Crowd/Blast.wav", SoundManager.Channels[2].Source.clip.name);
			Assert.True(SoundManager.Channels[2].Source.isPlaying);

			// Once the 0.3 s effect has ended its channel is free again for the next sound.
			RunFrames(3);
			Assert.False(boom.isPlaying);
			GameSystem.PlayFxSound("Cheer", subPath: "Crowd");
			RunFrames(1);
			Assert.EndsWith("/Sounds/Crowd/Roar.wav", boom.clip.name);
			Assert.True(boom.isPlaying);
		}
	}

	// An .ogg effect (looked for before .wav) frees its channel once its 0.3 s have passed, so sixteen
	// plays in a row leave a later sound a channel.
	[Fact]
	public void OggEffectFreesItsChannelAtItsEnd()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nBoom = Blast\r\n");
			Directory.CreateDirectory(Path.Combine(env.Persistent, "Sounds"));
			File.Copy(Path.Combine(Path.GetDirectoryName(typeof(SoundTests).Assembly.Location), "Data", "Short.ogg"), Path.Combine(env.Persistent, "Sounds", "Blast.ogg"));
			StartSound("");

			for (int i = 0; i < 16; i++)
				GameSystem.PlayFxSound("Boom");
			RunFrames(1);
			Assert.Equal(16, Array.FindAll(SoundManager.Channels, c => c.Source.isPlaying).Length);
			Assert.EndsWith("/Sounds/Blast.ogg", SoundManager.Channels[15].Source.clip.name);
			Assert.Equal(0.3, SoundManager.Channels[15].Source.clip.length, 2);
			RunFrames(3);
			Assert.All(SoundManager.Channels, c => Assert.False(c.Source.isPlaying));
			GameSystem.PlayFxSound("Boom");
			RunFrames(1);
			Assert.True(SoundManager.Channels[0].Source.isPlaying);
		}
	}

	// A file in which no sound can be read (an .ogg of its headers alone, a .wav of text) loads as
	// failed: the game warns, goes on to the next extension and plays nothing, so no channel is held.
	[Fact]
	public void UnreadableEffectHoldsNoChannel()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nBoom = Blast\r\nCheer = Short\r\n");
			string sounds = Path.Combine(env.Persistent, "Sounds");
			string data = Path.Combine(Path.GetDirectoryName(typeof(SoundTests).Assembly.Location), "Data");
			Directory.CreateDirectory(sounds);
			File.Copy(Path.Combine(data, "HeadersOnly.ogg"), Path.Combine(sounds, "Blast.ogg"));
			File.WriteAllText(Path.Combine(sounds, "Blast.wav"), "not a sound");
			File.Copy(Path.Combine(data, "Short.ogg"), Path.Combine(sounds, "Short.ogg"));
			StartSound("");

			for (int i = 0; i < 16; i++)
				GameSystem.PlayFxSound("Boom");
			RunFrames(1);
			Assert.Contains("/Sounds/Blast.ogg but couldn't load it!", env.Log);
			Assert.Contains("/Sounds/Blast.wav but couldn't load it!", env.Log);
			Assert.All(SoundManager.Channels, c => Assert.False(c.Source.isPlaying));
			GameSystem.PlayFxSound("Cheer");
			RunFrames(1);
			Assert.EndsWith("/Sounds/Short.ogg", SoundManager.Channels[0].Source.clip.name);
			Assert.True(SoundManager.Channels[0].Source.isPlaying);
		}
	}

	[Fact]
	public void MusicCategoryStartsAFileAndAnotherAfterItEnds()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Music.ini", "[Game]\r\nList = Theme\r\n[Win]\r\nList = +,Fanfare,Cheer\r\n[Menu]\r\nList = Theme\r\n");
			WriteWav("Music/Theme.wav", 0.25f);
			WriteWav("Music/Win/Fanfare.wav", 0.25f);
			WriteWav("Music/Win/Cheer.wav", 0.25f);
			StartSound("[Sound]\r\nMusicOn = 1\r\nMusicVolume = 0.5\r\nAmbienceVol = 0.3\r\n");
			Assert.True(GameSystem.PlayMusic(MusicCategory.State01, false));
			AudioSource music = SoundManager.GetMusicChannel().Source;
			AudioClip first = music.clip;
			Assert.Equal("Ambience", music.name);
			Assert.Matches("/Music/Win/(Fanfare|Cheer)\\.wav$", first.name);
			Assert.True(music.isPlaying);
			Assert.False(music.loop);
			Assert.Equal(0.5, music.volume, 3);

			RunFrames(3);
			Assert.NotSame(first, music.clip);
			Assert.Matches("/Music/Win/(Fanfare|Cheer)\\.wav$", music.clip.name);
			Assert.True(music.isPlaying);

			// A looped track plays on past its end; music off stops it.
			GameSystem.PlayMusic(MusicCategory.State03);
			AudioClip theme = music.clip;
			RunFrames(5);
			Assert.Same(theme, music.clip);
			Assert.True(music.isPlaying && music.loop);
			GameUtils.IniConfig.SetValue("Sound", "MusicOn", false);
			GameSystem.InitSound();
			Assert.False(SoundManager.IsMusicPlaying());

			// Ambience plays at its own volume.
			SoundManager.PlayMusic("Theme", SoundManager.MusicMode.Ambience, true, false);
			Assert.True(SoundManager.IsMusicPlaying());
			Assert.Equal(0.3, music.volume, 3);
		}
	}

	// The shipped main menu plays the [Menu] music (ForceMusic) when it is entered.
	[Fact]
	public void MainMenuPlaysMenuMusic()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			env.Write("Specifics/Ini/Music.ini", "[Menu]\r\nList = Theme\r\n");
			WriteWav("Music/Theme.wav", 1f);
			GameStart.Run();
			try
			{
				Assert.Equal(MusicCategory.State03, GameSystem.m_CurrentMusic);
				Assert.EndsWith("/Music/Theme.wav", SoundManager.GetMusicChannel().Source.clip.name);
				Assert.True(SoundManager.IsMusicPlaying());
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	[Fact]
	public void MissingSoundFilesAreReported()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nGhost = Nothing\r\nQuiet = <None>\r\n");
			env.Write("Specifics/Ini/Music.ini", "[Lost]\r\nList = Gone\r\n");
			StartSound("[Sound]\r\nMusicOn = 1\r\n");

			// A missing effect is reported once, a silent one never; neither plays.
			Assert.Equal(-1, GameSystem.PlayFxSound("Ghost"));
			GameSystem.PlayFxSound("Ghost");
			GameSystem.PlayFxSound("Quiet");
			RunFrames(1);
			string warning = "Warning: Can't find AudioClip 'Nothing' (/SoundFxAc/Ghost)";
			Assert.Equal(env.Log.IndexOf(warning), env.Log.LastIndexOf(warning));
			Assert.Contains(warning, env.Log);
			Assert.DoesNotContain("Quiet", env.Log);
			Assert.All(SoundManager.Channels, c => Assert.False(c.IsActive()));

			GameSystem.PlayMusic(MusicCategory.State02);
			Assert.Contains("Warning: can't find AudioClip Music/Gone", env.Log);
			Assert.Contains("Couldn't load music 'Gone'", env.Log);
			Assert.False(SoundManager.IsMusicPlaying());
		}
	}

	[Fact]
	public void SpeakerModeFromIniUpmixesMusicFromQuad()
	{
		using (TestEnv env = new TestEnv())
		{
			StartSound("[Audio]\r\nSpeakerMode = 2\r\n");
			Assert.Equal(AudioSpeakerMode.Quad, AudioSettings.GetConfiguration().speakerMode);
			Assert.Contains("Change to Speaker Mode Quad: Success", env.Log);
			Assert.NotNull(SoundManager.GetMusicChannel().Source.GetComponent<CDspStereoUpmix>());
			Assert.NotNull(SoundManager.GetFadeChannel().Source.GetComponent<CDspStereoUpmix>());
			Assert.Null(SoundManager.Channels[0].Source.GetComponent<CDspStereoUpmix>());

			SoundManager.SetSpeakerMode(1);
			Assert.Equal(AudioSpeakerMode.Stereo, AudioSettings.GetConfiguration().speakerMode);
			Assert.Equal(1, GameUtils.IniConfig.GetInt("Audio", "SpeakerMode", -1));
			Assert.Null(SoundManager.GetMusicChannel().Source.GetComponent<CDspStereoUpmix>());
			Assert.Null(SoundManager.GetFadeChannel().Source.GetComponent<CDspStereoUpmix>());
		}
	}

	// A speaker mode chosen while music plays restarts it with a crossfade: once the fade is over
	// the music is at its volume and the old source has stopped.
	[Fact]
	public void SpeakerModeChangeCrossfadesMusic()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Music.ini", "[Game]\r\nList = Theme\r\n");
			WriteWav("Music/Theme.wav", 10f);
			StartSound("[Sound]\r\nMusicOn = 1\r\nMusicVolume = 0.5\r\n");
			GameSystem.PlayMusic(MusicCategory.State00);
			SoundManager.SetSpeakerMode(2);
			RunFrames(40);
			Assert.True(SoundManager.IsMusicPlaying());
			Assert.Equal(0.5, SoundManager.GetMusicChannel().Source.volume, 3);
			Assert.False(SoundManager.GetFadeChannel().Source.isPlaying);
		}
	}

	[Fact]
	public void SavedSoundStateIsRestored()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nCheer = Roar 0.5\r\n");
			env.Write("Specifics/Ini/Music.ini", "[Game]\r\nList = Theme\r\n");
			WriteWav("Sounds/Crowd/Roar.wav", 1f);
			WriteWav("Music/Theme.wav", 2f);
			StartSound("[Sound]\r\nMusicOn = 1\r\nMusicVolume = 0.5\r\n");
			GameSystem.PlayFxSound("Cheer", subPath: "Crowd");
			GameSystem.PlayMusic(MusicCategory.State00);
			RunFrames(3);
			string save = Path.Combine(env.Persistent, "Sound.sav");
			ModFile file = ModFile.CreateWriteFile(save);
			SoundManager.SaveState(file);
			file.Close();

			// A new session: the sound engine is built again, then the save is read.
			SoundManager.Initialize(16);
			file = ModFile.OpenFile(save);
			SoundManager.Load(file);
			file.Close();
			AudioSource effect = SoundManager.Channels[0].Source;
			Assert.EndsWith("/Sounds/Crowd/Roar.wav", effect.clip.name);
			Assert.True(effect.isPlaying);
			Assert.Equal(0.5, effect.volume, 3);
			Assert.Equal(0.3, effect.time, 3);
			AudioSource music = SoundManager.GetMusicChannel().Source;
			Assert.Equal(SoundManager.MusicMode.Music, SoundManager.CurrentMusicMode);
			Assert.EndsWith("/Music/Theme.wav", music.clip.name);
			Assert.True(music.isPlaying);
			Assert.Equal(0.5, music.volume, 3);
			Assert.Equal(0.3, music.time, 3);
		}
	}
}
