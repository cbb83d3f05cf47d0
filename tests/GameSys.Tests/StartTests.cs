using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// The start as the host program does it: the scene built, the frame loop run, the keys typed on
// standard input pressed; the trial menu first, then the main menu, and the settings saved on quit.
public class StartTests
{
	[Fact]
	public void HostStartsShowsTrialThenMainMenuSetsValueAndSaves()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			string hostDll = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "Host.dll");
			ProcessStartInfo info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
			info.ArgumentList.Add(hostDll);
			info.ArgumentList.Add(env.Data);
			info.Environment["GAMESYS_PERSISTENT_DATA"] = env.Persistent;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.UseShellExecute = false;

			string output;
			using (Process host = Process.Start(info))
			{
				Task<string> stdout = host.StandardOutput.ReadToEndAsync();
				Task<string> stderr = host.StandardError.ReadToEndAsync();
				// Print the trial menu, leave it, print the main menu, open "Options" (selected
				// first), take its first item (difficulty easy), print again, type a wrong key
				// name, quit.
				host.StandardInput.Write("\nReturn\n\nReturn\nReturn\n\nNoSuchKey\nquit\n");
				host.StandardInput.Close();
				if (!host.WaitForExit(60000))
				{
					host.Kill(true);
					Assert.Fail("The host did not quit within 60 s");
				}
				output = stdout.Result + stderr.Result;
				Assert.True(host.ExitCode == 0, "Exit code " + host.ExitCode + "\n" + output);
			}

			Assert.DoesNotContain("Exception", output);
			int trial = output.IndexOf("This is the trial version of the game.");
			int main = output.IndexOf("Sound effects: 1", Math.Max(trial, 0));
			int set = output.IndexOf("Current difficulty: 1", Math.Max(main, 0));
			Assert.True(trial >= 0 && main > trial && set > main, output);
			Assert.Contains("Unknown key name 'NoSuchKey'", output);
			Assert.Contains("=====> Exit GameSys <=====", output);

			IniFile saved = new IniFile("MyGame.ini", true, false);
			Assert.True(saved.Good());
			Assert.Equal(1, saved.GetInt("Game", "Difficulty", 0));
			Assert.Equal(1, saved.GetInt("Intern", "Trial", 0));
		}
	}

	// A screenshot asked for off the main thread is taken by the main loop.
	[Fact]
	public void ScreenshotAskedOffTheMainThreadIsTakenByTheMainLoop()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			GameStart.Run();
			string file = Path.Combine(env.Persistent, "shot.jpg");
			GameSystem.m_OnAnotherThread = true;
			GameSystem.m_pCurrent.CaptureScreenshot(file);
			GameSystem.m_OnAnotherThread = false;
			for (int i = 0; i < 3; i++)
				EngineLoop.RunFrame();
			GameStart.Stop();
			Assert.True(File.Exists(file), env.Log);
		}
	}
}

// The start in this process, as the host's Main does it: its own BuildScene, one frame (Start),
// then the focus; and its end (Shutdown: OnApplicationQuit, the settings saved).
static class GameStart
{
	// The repository's data folder (found above the test assembly) copied into the test's data folder.
	public static void CopyRepoData(TestEnv env)
	{
		DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(typeof(GameStart).Assembly.Location));
		while (dir != null && !(Directory.Exists(Path.Combine(dir.FullName, "data")) && Directory.Exists(Path.Combine(dir.FullName, "src"))))
			dir = dir.Parent;
		Assert.NotNull(dir);
		CopyDirectory(Path.Combine(dir.FullName, "data"), env.Data);
	}

	static void CopyDirectory(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from))
			File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
		foreach (string sub in Directory.GetDirectories(from))
			CopyDirectory(sub, Path.Combine(to, Path.GetFileName(sub)));
	}

	// The statics a previous start in this process left behind, set back to what a fresh process has.
	public static void Run()
	{
		GameSystem.m_GameName = null;
		GameSystem.m_pCurrent = null;
		GameSystem.m_Initializing = GameSystem.InitStage.Starting;
		Image.textureFormatSupport.Clear();
		Program.BuildScene();
		EngineLoop.RunFrame();
		EngineLoop.Broadcast("OnApplicationFocus", true);
	}

	public static void Stop()
	{
		EngineLoop.Shutdown();
		Rewired.ReInput.ControllerConnectedEvent -= GameSystem.OnControllerConnected;
		Rewired.ReInput.ControllerDisconnectedEvent -= GameSystem.OnControllerDisconnected;
		Rewired.ReInput.Reset();
	}
}
