// Stand-in for Steamworks.NET (namespace Steamworks): SteamUserStats, achievements and stats of the local user.
// Kept in memory for the life of the process (there is no stats server). Any name counts as a known achievement or
// stat (locked / 0 until set). Reads and writes need the client running and the stats requested once
// (RequestCurrentStats, which queues UserStatsReceived_t). StoreStats queues UserStatsStored_t, and a
// UserAchievementStored_t for each achievement unlocked since the previous store; all with k_EResultOK and the
// app's game id.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamUserStats
	{
		private class AvgRate
		{
			public double Count;
			public double Seconds;
		}

		private static readonly object s_Lock = new object();
		private static readonly Dictionary<string, bool> s_Achievements = new Dictionary<string, bool>();
		private static readonly List<string> s_UnlockedSinceStore = new List<string>();
		private static readonly Dictionary<string, int> s_IntStats = new Dictionary<string, int>();
		private static readonly Dictionary<string, float> s_FloatStats = new Dictionary<string, float>();
		private static readonly Dictionary<string, AvgRate> s_AvgRates = new Dictionary<string, AvgRate>();
		private static bool s_Requested;

		private static bool Ready(string name)
		{
			return SteamAPI.IsRunning && s_Requested && !string.IsNullOrEmpty(name);
		}

		private static ulong GameId()
		{
			return new CGameID(SteamUtils.GetAppID()).m_GameID;
		}

		internal static void Reset()
		{
			lock (s_Lock)
			{
				s_Achievements.Clear();
				s_UnlockedSinceStore.Clear();
				s_IntStats.Clear();
				s_FloatStats.Clear();
				s_AvgRates.Clear();
				s_Requested = false;
			}
		}

		//---------------------------------------------------------------------
		public static bool RequestCurrentStats()
		{
			if (!SteamAPI.IsRunning)
				return false;
			s_Requested = true;
			UserStatsReceived_t received = new UserStatsReceived_t();
			received.m_nGameID = GameId();
			received.m_eResult = EResult.k_EResultOK;
			received.m_steamIDUser = SteamUser.GetSteamID();
			SteamAPI.Post(received);
			return true;
		}

		public static bool StoreStats()
		{
			if (!SteamAPI.IsRunning || !s_Requested)
				return false;
			ulong gameId = GameId();
			List<string> unlocked;
			lock (s_Lock)
			{
				unlocked = new List<string>(s_UnlockedSinceStore);
				s_UnlockedSinceStore.Clear();
			}
			UserStatsStored_t stored = new UserStatsStored_t();
			stored.m_nGameID = gameId;
			stored.m_eResult = EResult.k_EResultOK;
			SteamAPI.Post(stored);
			foreach (string name in unlocked)
			{
				UserAchievementStored_t achievement = new UserAchievementStored_t();
				achievement.m_nGameID = gameId;
				achievement.m_rgchAchievementName = name;
				achievement.m_nCurProgress = 0;
				achievement.m_nMaxProgress = 0;
				SteamAPI.Post(achievement);
			}
			return true;
		}

		//---------------------------------------------------------------------
		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = false;
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
				s_Achievements.TryGetValue(pchName, out pbAchieved);
			return true;
		}

		public static bool SetAchievement(string pchName)
		{
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
			{
				bool achieved;
				if (!s_Achievements.TryGetValue(pchName, out achieved) || !achieved)
				{
					s_Achievements[pchName] = true;
					if (!s_UnlockedSinceStore.Contains(pchName))
						s_UnlockedSinceStore.Add(pchName);
				}
			}
			return true;
		}

		public static bool ClearAchievement(string pchName)
		{
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
			{
				s_Achievements[pchName] = false;
				s_UnlockedSinceStore.Remove(pchName);
			}
			return true;
		}

		/// <summary>No achievement schema: "name" gives the API name, other keys an empty string.</summary>
		public static string GetAchievementDisplayAttribute(string pchName, string pchKey)
		{
			if (!Ready(pchName))
				return "";
			return pchKey == "name" ? pchName : "";
		}

		//---------------------------------------------------------------------
		public static bool GetStat(string pchName, out int pData)
		{
			pData = 0;
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
				s_IntStats.TryGetValue(pchName, out pData);
			return true;
		}

		public static bool GetStat(string pchName, out float pData)
		{
			pData = 0f;
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
				s_FloatStats.TryGetValue(pchName, out pData);
			return true;
		}

		public static bool SetStat(string pchName, int nData)
		{
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
				s_IntStats[pchName] = nData;
			return true;
		}

		public static bool SetStat(string pchName, float fData)
		{
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
				s_FloatStats[pchName] = fData;
			return true;
		}

		/// <summary>
		/// An average-rate stat: adds this session's count and length (seconds) to the totals; the stat's value
		/// (read with GetStat as a float) is total count / total seconds.
		/// </summary>
		public static bool UpdateAvgRateStat(string pchName, float flCountThisSession, double dSessionLength)
		{
			if (!Ready(pchName))
				return false;
			lock (s_Lock)
			{
				AvgRate rate;
				if (!s_AvgRates.TryGetValue(pchName, out rate))
					s_AvgRates[pchName] = rate = new AvgRate();
				rate.Count += flCountThisSession;
				rate.Seconds += dSessionLength;
				s_FloatStats[pchName] = rate.Seconds > 0 ? (float)(rate.Count / rate.Seconds) : 0f;
			}
			return true;
		}
	}
}
