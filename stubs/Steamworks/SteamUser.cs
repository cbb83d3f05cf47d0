// Stand-in for Steamworks.NET (namespace Steamworks): SteamUser, SteamUtils and SteamApps.
// Licence service, not rebuilt: every ownership question is answered "no licence", auth tickets are never issued
// (GetAuthSessionTicket gives an invalid ticket of length 0 and a GetAuthSessionTicketResponse_t with a failure
// result follows) and auth sessions never begin.
// The game language is "english" unless the GAMESYS_STEAM_LANGUAGE environment variable names another.
using System;

namespace Steamworks
{
	public static class SteamUser
	{
		/// <summary>The fixed id of the local user.</summary>
		private static readonly CSteamID s_LocalUser = new CSteamID(76561197960265729ul);

		public static CSteamID GetSteamID()
		{
			return s_LocalUser;
		}

		/// <summary>Issues no ticket: returns an invalid handle, length 0, and queues a failed response.</summary>
		public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
		{
			pcbTicket = 0;
			if (SteamAPI.IsRunning)
			{
				GetAuthSessionTicketResponse_t response = new GetAuthSessionTicketResponse_t();
				response.m_hAuthTicket = HAuthTicket.Invalid;
				response.m_eResult = EResult.k_EResultFail;
				SteamAPI.Post(response);
			}
			return HAuthTicket.Invalid;
		}

		/// <summary>No ticket is ever valid.</summary>
		public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
		{
			return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
		}

		public static void EndAuthSession(CSteamID steamID)
		{
		}

		public static void CancelAuthTicket(HAuthTicket hAuthTicket)
		{
		}

		/// <summary>Always "does not have a licence".</summary>
		public static EUserHasLicenseForAppResult UserHasLicenseForApp(CSteamID steamID, AppId_t appID)
		{
			return EUserHasLicenseForAppResult.k_EUserHasLicenseResultDoesNotHaveLicense;
		}
	}

	public static class SteamUtils
	{
		/// <summary>The app id the client was started with (0 before SteamAPI.Init).</summary>
		public static AppId_t GetAppID()
		{
			return new AppId_t(SteamAPI.AppId);
		}
	}

	public static class SteamApps
	{
		public static string GetCurrentGameLanguage()
		{
			string lang = Environment.GetEnvironmentVariable("GAMESYS_STEAM_LANGUAGE");
			return string.IsNullOrEmpty(lang) ? "english" : lang;
		}
	}
}
