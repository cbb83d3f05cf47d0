using Steamworks;
using UnityEngine;

/// <summary>
/// Owns the Steam client for the session: starts it in Awake, delivers its callbacks every frame and
/// shuts it down when destroyed. GameSystem.EnableSteam adds it next to the SteamWorkshopManager.
/// </summary>
public class SteamManager : MonoBehaviour
{
	/// <summary>
	/// Set by GameSystem.EnableSteam once the component is added.
	/// </summary>
	public static bool m_ThisFileNeedToBeUpdatedByCheckingForTooDoubleDotInThePreviousVersion;

	private static SteamManager s_Instance;

	private bool m_bInitialized;

	/// <summary>
	/// True once a SteamManager started the client. Reading it has no side effect, so code that runs
	/// without Steam may read it freely.
	/// </summary>
	public static bool Initialized
	{
		get { return s_Instance != null && s_Instance.m_bInitialized; }
	}

	//----------------------------------------------------------------------------
	// The client has to be up before SteamWorkshopManager.OnEnable and GameSystem.Start read
	// Initialized, so it starts here rather than in Start.
	private void Awake()
	{
		if (s_Instance != null)
			return;
		s_Instance = this;
		// Scenes change through GameSystem.LoadScene; the Steam object stays.
		DontDestroyOnLoad(gameObject);

		m_bInitialized = SteamAPI.Init();
		if (!m_bInitialized)
			Debug.LogError("SteamAPI.Init() failed\n");
	}

	//----------------------------------------------------------------------------
	private void Update()
	{
		if (m_bInitialized)
			SteamAPI.RunCallbacks();
	}

	//----------------------------------------------------------------------------
	private void OnDestroy()
	{
		if (s_Instance != this)
			return;
		s_Instance = null;
		if (m_bInitialized)
			SteamAPI.Shutdown();
		m_bInitialized = false;
	}
}
