// Stand-in for Steamworks.NET (namespace Steamworks): the id structs, result enums and callback structs that the
// game's Steam code uses. See SteamAPI.cs for what the stand-in client does.
using System;

namespace Steamworks
{
	/// <summary>
	/// Only the ids, result codes, state bits and callback fields that the game reads are declared
	/// here. Steamworks.NET's enums, such as EResult, have many more members, and its callback
	/// structs also carry a k_iCallback constant that these lack.
	/// </summary>
	public enum EResult
	{
		k_EResultNone = 0,
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultNoConnection = 3,
		k_EResultInvalidParam = 8,
		k_EResultFileNotFound = 9,
		k_EResultAccessDenied = 15,
	}

	public enum EBeginAuthSessionResult
	{
		k_EBeginAuthSessionResultOK = 0,
		k_EBeginAuthSessionResultInvalidTicket = 1,
		k_EBeginAuthSessionResultDuplicateRequest = 2,
		k_EBeginAuthSessionResultInvalidVersion = 3,
		k_EBeginAuthSessionResultGameMismatch = 4,
		k_EBeginAuthSessionResultExpiredTicket = 5,
	}

	public enum EUserHasLicenseForAppResult
	{
		k_EUserHasLicenseResultHasLicense = 0,
		k_EUserHasLicenseResultDoesNotHaveLicense = 1,
		k_EUserHasLicenseResultNoAuth = 2,
	}

	/// <summary>Workshop item state bits, as GetItemState returns them (as a uint).</summary>
	[Flags]
	public enum EItemState
	{
		k_EItemStateNone = 0,
		k_EItemStateSubscribed = 1,
		k_EItemStateLegacyItem = 2,
		k_EItemStateInstalled = 4,
		k_EItemStateNeedsUpdate = 8,
		k_EItemStateDownloading = 16,
		k_EItemStateDownloadPending = 32,
	}

	/// <summary>
	/// Unlike Steamworks.NET, this AppId_t defines no == or != operators, so comparing two values
	/// with == does not compile here.
	/// </summary>
	public struct AppId_t : IEquatable<AppId_t>
	{
		public uint m_AppId;

		public AppId_t(uint value) { m_AppId = value; }
		public override string ToString() { return m_AppId.ToString(); }
		public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
		public override bool Equals(object other) { return other is AppId_t && Equals((AppId_t)other); }
		public override int GetHashCode() { return m_AppId.GetHashCode(); }
	}

	/// <summary>A game id; for a plain app it is the app id itself.</summary>
	public struct CGameID : IEquatable<CGameID>
	{
		public ulong m_GameID;

		public CGameID(ulong GameID) { m_GameID = GameID; }
		public CGameID(AppId_t nAppID) { m_GameID = nAppID.m_AppId & 0xFFFFFFul; }
		public override string ToString() { return m_GameID.ToString(); }
		public bool Equals(CGameID other) { return m_GameID == other.m_GameID; }
		public override bool Equals(object other) { return other is CGameID && Equals((CGameID)other); }
		public override int GetHashCode() { return m_GameID.GetHashCode(); }
		public static bool operator ==(CGameID x, CGameID y) { return x.m_GameID == y.m_GameID; }
		public static bool operator !=(CGameID x, CGameID y) { return x.m_GameID != y.m_GameID; }
	}

	/// <summary>
	/// Unlike Steamworks.NET, this CSteamID defines no == or != operators, so use Equals to compare
	/// two ids.
	/// </summary>
	public struct CSteamID : IEquatable<CSteamID>
	{
		public ulong m_SteamID;

		public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }
		public override string ToString() { return m_SteamID.ToString(); }
		public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
		public override bool Equals(object other) { return other is CSteamID && Equals((CSteamID)other); }
		public override int GetHashCode() { return m_SteamID.GetHashCode(); }
	}

	public struct HAuthTicket
	{
		public static readonly HAuthTicket Invalid = new HAuthTicket(0);
		public uint m_HAuthTicket;

		public HAuthTicket(uint value) { m_HAuthTicket = value; }
		public override string ToString() { return m_HAuthTicket.ToString(); }
	}

	public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
	{
		public ulong m_PublishedFileId;

		public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }
		public override string ToString() { return m_PublishedFileId.ToString(); }
		public bool Equals(PublishedFileId_t other) { return m_PublishedFileId == other.m_PublishedFileId; }
		public override bool Equals(object other) { return other is PublishedFileId_t && Equals((PublishedFileId_t)other); }
		public override int GetHashCode() { return m_PublishedFileId.GetHashCode(); }
		public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y) { return x.m_PublishedFileId == y.m_PublishedFileId; }
		public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y) { return x.m_PublishedFileId != y.m_PublishedFileId; }
	}

	public struct UGCQueryHandle_t : IEquatable<UGCQueryHandle_t>
	{
		public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(0xffffffffffffffff);
		public ulong m_UGCQueryHandle;

		public UGCQueryHandle_t(ulong value) { m_UGCQueryHandle = value; }
		public override string ToString() { return m_UGCQueryHandle.ToString(); }
		public bool Equals(UGCQueryHandle_t other) { return m_UGCQueryHandle == other.m_UGCQueryHandle; }
		public override bool Equals(object other) { return other is UGCQueryHandle_t && Equals((UGCQueryHandle_t)other); }
		public override int GetHashCode() { return m_UGCQueryHandle.GetHashCode(); }
	}

	/// <summary>Handle of an asynchronous call whose result a CallResult receives.</summary>
	public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
	{
		public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
		public ulong m_SteamAPICall;

		public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
		public override string ToString() { return m_SteamAPICall.ToString(); }
		public bool Equals(SteamAPICall_t other) { return m_SteamAPICall == other.m_SteamAPICall; }
		public override bool Equals(object other) { return other is SteamAPICall_t && Equals((SteamAPICall_t)other); }
		public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
		public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall == y.m_SteamAPICall; }
		public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall != y.m_SteamAPICall; }
	}

	// Callback structs

	/// <summary>The overlay opened (m_bActive != 0) or closed. The stand-in has no overlay: never sent.</summary>
	public struct GameOverlayActivated_t
	{
		public byte m_bActive;
	}

	public struct GetAuthSessionTicketResponse_t
	{
		public HAuthTicket m_hAuthTicket;
		public EResult m_eResult;
	}

	public struct UserStatsReceived_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
		public CSteamID m_steamIDUser;
	}

	public struct UserStatsStored_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserAchievementStored_t
	{
		public ulong m_nGameID;
		public string m_rgchAchievementName;
		public uint m_nCurProgress;
		public uint m_nMaxProgress;
	}

	public struct SteamUGCQueryCompleted_t
	{
		public UGCQueryHandle_t m_handle;
		public EResult m_eResult;
		public uint m_unNumResultsReturned;
		public uint m_unTotalMatchingResults;
	}

	/// <summary>
	/// Steamworks.NET's SteamUGCDetails_t has many more fields, such as the owner, creator app and
	/// tags. Here only the id, result, title and description exist.
	/// </summary>
	public struct SteamUGCDetails_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public EResult m_eResult;
		public string m_rgchTitle;
		public string m_rgchDescription;
	}
}
