using System.Reflection;
using Steamworks;
using UnityEngine;
using Xunit;

// Achievements and stats go through the Steam client stand-in's callbacks; every ownership
// question stays refused, so the trial stays the trial.
public class SteamTests
{
	// As a Steam build starts it: GameSystem.EnableSteam adds SteamManager and SteamWorkshopManager.
	static GameObject StartSteam()
	{
		SteamAPI.ResetStandIn();
		GameSystem.m_Steam = false;
		GameSystem.EnableSteam(true, 480);
		Assert.True(SteamManager.Initialized);
		return GameObject.Find("SteamManager");
	}

	[Fact]
	public void AchievementSetAndStatsStoredComeBackThroughCallbacks()
	{
		using (TestEnv env = new TestEnv())
		{
			GameObject go = StartSteam();
			SteamAchievementManager.Initialize(0, new[] { "ACH_WIN", "ACH_LOSE" }, new[] { "Kills" }, new[] { SteamAchievementManager.StatType.Integer });
			EngineLoop.RunFrame();
			Assert.Contains("Received stats and achievements from Steam", env.Log);

			SteamAchievementManager.UnlockAchievement(EAchievement.Achievement01);
			SteamAchievementManager.SetIntStat(EAchievementStat.Stat00, 12, true);
			EngineLoop.RunFrame();
			EngineLoop.RunFrame();

			Assert.Contains("Achievement 'ACH_LOSE' unlocked!", env.Log);
			bool unlocked;
			Assert.True(SteamUserStats.GetAchievement("ACH_LOSE", out unlocked) && unlocked);
			Assert.True(SteamUserStats.GetAchievement("ACH_WIN", out unlocked) && !unlocked);
			int kills;
			Assert.True(SteamUserStats.GetStat("Kills", out kills));
			Assert.Equal(12, kills);
			Assert.Equal(12, SteamAchievementManager.GetIntStat(EAchievementStat.Stat00));
			UnityEngine.Object.DestroyImmediate(go);
		}
	}

	// With no achievement names the stats still load, and an old StatsVersion is repaired.
	[Fact]
	public void StatsWithoutAchievementsLoadAndRepairVersion()
	{
		using (TestEnv env = new TestEnv())
		{
			GameObject go = StartSteam();
			// As in a fresh process: no achievements left by an earlier Initialize.
			typeof(SteamAchievementManager).GetField("m_Achievement", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			int repairedFrom = -1;
			SteamAchievementManager.Initialize(2, null, new[] { "StatsVersion" }, new[] { SteamAchievementManager.StatType.Integer }, version => repairedFrom = version);
			EngineLoop.RunFrame();

			Assert.Equal(0, repairedFrom);
			Assert.Equal(2, SteamAchievementManager.GetIntStat(EAchievementStat.Stat00));
			UnityEngine.Object.DestroyImmediate(go);
		}
	}

	[Fact]
	public void OwnershipCheckStaysRefusedAndTrialStays()
	{
		using (TestEnv env = new TestEnv())
		{
			GameObject go = StartSteam();
			bool trial = GameSystem.m_Trial;
			SteamWorkshopManager.RequestAuthTicket();
			EngineLoop.RunFrame();

			Assert.Contains("Auth Wrong Ticket", env.Log);
			Assert.Contains("Auth NoTicket", env.Log);
			Assert.DoesNotContain("Auth Direct", env.Log);
			Assert.Equal(trial, GameSystem.m_Trial);
			Assert.True(GameSystem.m_Trial);
			UnityEngine.Object.DestroyImmediate(go);
		}
	}

	// A Steam build's start: SteamAppIdValidator enables Steam only when KeyStore.txt holds the
	// store line on a line of its own after the first.
	[Fact]
	public void KeyStoreStoreLineEnablesSteamAtStart()
	{
		foreach (bool storeLine in new[] { false, true })
		{
			using (TestEnv env = new TestEnv())
			{
				GameStart.CopyRepoData(env);
				// No daily review check: it would ask the Steam web site.
				env.Write("MyGame.ini", "[Menu]\r\nSteamSupport = 0\r\n", true);
				env.Write("KeyStore.txt", storeLine ? "Keys\r\nstore.steampowered.com\r\n" : "store.steampowered.com\r\n");
				SteamAPI.ResetStandIn();
				GameSystem.m_Steam = false;
				GameStart.Run();
				Assert.Equal(storeLine, GameSystem.m_Steam);
				Assert.Equal(storeLine, SteamManager.Initialized);
				Assert.True(GameSystem.m_Trial);
				GameStart.Stop();
			}
		}
	}
}
