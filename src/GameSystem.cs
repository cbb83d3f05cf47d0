/*
 * Boots and runs the game's shared services from one Unity component. Start calls LoadSettings,
 * which picks the profile, builds GameUtils.IniConfig and applies display, language and controller
 * options, then InitializeGame, which reads that config to set up timing, random sources, sound,
 * network, input interfaces and menus. Nearly all state is static, so other code reaches the
 * running instance through m_pCurrent and the settings through GameUtils.IniConfig. Each frame
 * Update flushes the network, starts a buffered screenshot and, while the game is active, polls
 * input, keeps music going and runs the menus, which OnGUI draws. Quitting saves keys, settings,
 * statistics and mod descriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Rewired;

/// <summary>
/// Most members are static; the instance holds the scene objects assigned to its fields, the time
/// scale saved on focus loss and the coroutines it starts. Virtual members whose bodies are empty
/// or return a constant here only change behaviour through overrides.
/// </summary>
public class GameSystem : MonoBehaviour
{
	public const float es_NoMusic = -1.0f;
	public const string es_GameSysVersion = "2022.1.1";
	/// <summary>
	/// PlayFxSound divides its integer pan by this value, so a pan of 128 becomes 0.5 and 256
	/// becomes 1.
	/// </summary>
	public const int es_MaxPan = 256;
	/// <summary>
	/// Each element is kept across scene loads by InitializeGame, and the mesh of the first one's
	/// MeshFilter becomes m_Quad.
	/// </summary>
	public GameObject[] m_Background3D;
	public Camera m_CameraBackground;
	/// <summary>
	/// LoadSettings adds a disabled CMenuObject3d to this camera, and InitializeGame deactivates
	/// its GameObject once setup ends.
	/// </summary>
	public Camera m_CameraMenu3D;
	public Light m_MenuLight;
	/// <summary>
	/// Reset to 0 and then read from [Game] LogGamePlay on each completed InitializeGame.
	/// </summary>
	public int m_LogGameplay;
	/// <summary>
	/// Deactivated by LoadSettings when [Controller] Rewired is false, so Rewired does not run at
	/// all.
	/// </summary>
	public GameObject m_RewiredInputManager; 

	/// <summary>
	/// Set by the first LoadSettings call and overwritten by InitializeGame; static methods such as
	/// InitSound, SyncDefaultIni and InitMenus call through it, so they need a live instance.
	/// </summary>
	public static GameSystem m_pCurrent;
    public static double m_FixedTime;
    public static double m_ProcessTime;
    /// <summary>
    /// Milliseconds per fixed process step, 1000 / m_ProcessFps; the default 30 steps per second
    /// gives about 33.3.
    /// </summary>
    public static float m_TimeByFrame;
    /// <summary>
    /// The same step in seconds, about 0.0333 at 30 steps per second.
    /// </summary>
    public static float m_SecondByFrame;
    /// <summary>
    /// From [Controller] MouseSensibility; zero or negative falls back to 1, other values are
    /// clamped to 0.001..30.
    /// </summary>
    public static float m_MouseSens;
    public static float m_LastFixedTime;
    public static BigFontStyle m_DefaultFont;
    public static TextStyle m_DefaultFontParam;
    public static Mesh m_Quad;
    public static CMenuObject3d m_VisibilityCameraMenu3D;
    
    public static SFps m_Fps;
    public static SSmoothFps m_SmoothFps;
    /// <summary>
    /// Mouse filter level from [Controller] MouseFilter, clamped to 0..2.
    /// </summary>
    public static int m_SmoothMouse;
    /// <summary>
    /// One entry per player; each points at one of the m_pAttachedInput objects, so several players
    /// may share an interface.
    /// </summary>
    public static CTooInterface[] m_pInput;
    /// <summary>
    /// Read from the ini only while still zero, so the first value read holds for the session.
    /// </summary>
    public static int m_MaxPlayers;
    /// <summary>
    /// InitMenus shows a trial day menu only when this is not -1.
    /// </summary>
    public static int m_MaxDayTrial;
    /// <summary>
    /// With DevMode on and this above zero, OnApplicationFocus keeps m_Active true when focus is
    /// lost.
    /// </summary>
    public static int m_DevModeTest;
    public static ToggleState m_DemoStreaming;
    /// <summary>
    /// Menu state: Update and OnGUI run and draw menus only while this is Succeeded, dropping it to
    /// Idle when the menu process or rendering reports nothing left to do.
    /// </summary>
    public static LoadResult m_Menu;

    /// <summary>
    /// Set by MarkFirstRun; InitMenus uses it to offer the profile menu when profile files already
    /// exist.
    /// </summary>
    public static bool m_1stTimeRun;
    public static bool m_Pause;
    /// <summary>
    /// While false, Update only services the network and screenshots; set by the first-pass
    /// InitMenus and by focus changes.
    /// </summary>
    public static bool m_Active;
    public static bool m_SoundFx;
    /// <summary>
    /// While set, screenshot, sound and music requests are stored or skipped instead of calling
    /// Unity.
    /// </summary>
    public static bool m_OnAnotherThread;
    public static bool m_PausedFromSteamOverlay;

    /// <summary>
    /// The fx sound section of SoundManager's ini, fetched once SoundManager.Initialize has run.
    /// </summary>
    public static IniFile.CSection m_pFxSection;
    /// <summary>
    /// Tracked [3dEngine] DevMode entry, rebound by RefreshTrackedEntries.
    /// </summary>
    public static CIniEntry m_pDevMode;
    /// <summary>
    /// Tracked [Intern] Fps entry; Update writes the measured rate into it with one decimal.
    /// </summary>
    public static CIniEntry m_FpsEntry;
    public static BigFontStyle m_pBigFont;
    public static KeyboardHook m_KeyboardHook;
	/// <summary>
	/// Loaded from Mod.ini by InitMenus; its [Mod] Name is copied to [Intern] Mod, "-1" when
	/// absent.
	/// </summary>
	public static IniFile	m_ModIni;

	public const string	m_DefaultIni = "MyGame.ini";
	public static MenuManager	m_pMenuManager;
	/// <summary>
	/// Null when ResetChat fails, and Update skips all network work in that case.
	/// </summary>
	public static NetworkHost	m_pNetworkHost;
	public GUISkin		m_MyGuiSkin;

	public static Steamworks.AppId_t	m_SteamAppID;
	public static string	m_TrialRegKey;
	public static string	m_DemoName;
	/// <summary>
	/// Profile path without extension, such as &lt;persistent path&gt;Profiles/Default; the
	/// profile's own settings file is this path plus ".ini".
	/// </summary>
	public static string	m_Profile;
	public static string	m_DataFolder;
	/// <summary>
	/// Name of the ini LoadSettings started from; OnApplicationQuit compares it with the file
	/// finally used to decide whether to update the default ini too.
	/// </summary>
	public static string	m_pIniDft;
	/// <summary>
	/// True when mod paths or mod folders exist, or when a "Menu" folder sits in the data folder.
	/// </summary>
	public static bool		m_Modded;
	public static int		m_NbKeys;
	/// <summary>
	/// From [3dEngine] MeshLOD, 0 by default.
	/// </summary>
	public static int		m_MeshLod;

	// Music
	public static string[]		m_pMusicMask;
	/// <summary>
	/// One file list per music category, indexed by (int)MusicCategory and filled by
	/// LoadMusicFileList.
	/// </summary>
	public static string[][]	m_pMusicFile;
	/// <summary>
	/// Remembered even while music is off, so InitSound can start it when music is switched back
	/// on.
	/// </summary>
	public static MusicCategory	m_CurrentMusic = MusicCategory.Unknown;
	public static int			m_NbSound; 
	public static int			m_NbMusic;
	public static float			m_FxVolume;
	public static float			m_MenuVolume;
	public static bool			m_MusicOn;
	public static bool			m_MusicLoop;

	public const int	es_NbJoyButton = 20;
	public const int	es_NbJoystick = 4;
	public const int	es_NbJoystickAxis = 12;
	/// <summary>
	/// Size of m_pAttachedInput; the joystick loops run from Step03 up to below this bound.
	/// </summary>
	public const int	es_MaxAttachedInterface = 7;

	/// <summary>
	/// Created on the first scene change through LoadScene and cleared on each later one.
	/// </summary>
	public static Dictionary<string, HoverHighlight>	m_StringToSceneGameObject;

	/// <summary>
	/// These three fields hold a screenshot request made while m_OnAnotherThread was set; Update
	/// starts it on the main thread.
	/// </summary>
	public static string m_ScreenShotFileName;
	public static bool m_DoScreenShot;
	public static bool m_ScreenShotForCrashLog;
	/// <summary>
	/// JPG bytes of the last crash screenshot, kept in memory rather than written to disk.
	/// </summary>
	public static byte[] m_CrashScreenshot;

	/// <summary>
	/// Time scale saved when focus is lost while active, restored when focus returns.
	/// </summary>
	private float	timeScaleSaveFocus;
	private bool	hasTimeScaleSave;

	public static bool	m_BufferSoundAllowDuplicate;
	/// <summary>
	/// Section of SoundManager's ini that PlayFxSound plays every fx sound from.
	/// </summary>
	public const string	es_FxSection = "SoundFxAc";
	public static bool	m_InvalidKey;
	public static bool	m_Store;

	/// <summary>
	/// Thin wrapper over Time.timeScale; 0 freezes scaled time, which SetPaused relies on.
	/// </summary>
	public static float GameTimeScale
	{
		get {
				return UnityEngine.Time.timeScale;
		}
		set {
				UnityEngine.Time.timeScale = value;
			}
	}

//----------------------------------------------------------------------------
	private void Awake()
	{
        // The handlers are static, so connection events act on the static input table rather than
        // on this instance.
        Rewired.ReInput.ControllerConnectedEvent += OnControllerConnected;
		Rewired.ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
    }

//----------------------------------------------------------------------------
	void Start()
	{
        UnityEngine.Debug.Log("Start - CGameSys");

        // LoadSettings must run first, since InitializeGame reads GameUtils.IniConfig, which
        // LoadSettings creates.
        this.LoadSettings(m_DefaultIni);
		// The string becomes m_GameName, and a non-null m_GameName makes any later InitializeGame
		// call return at once.
		this.InitializeGame("ProutoZor");
	}

//----------------------------------------------------------------------------
	public void LoadSettings(string iniPath = m_DefaultIni)
	{
		// The load timer is stopped at the end of this method only when EnsureStarted returned
		// true, so a timer already running for a longer measurement keeps going.
		bool	bWasStarted = GameUtils.LoadTimer.EnsureStarted();

		// Only the first instance to load settings claims m_pCurrent here; InitializeGame takes it
		// unconditionally.
		if(m_pCurrent == null)
			m_pCurrent 	= this;
		
		CAssert.Check(4 == sizeof(int), "Int size isn't 4-byte ?!?");

		// so that parsing from db/txt is consistent (ex: 100.52, not 100,52) 
		CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
		ci.NumberFormat.NumberDecimalSeparator = ".";
		Thread.CurrentThread.CurrentCulture = ci;

		MenuManager.SetCursorState(MenuManager.CursorState.Visible, true);

		// Plain Log messages carry no stack trace, which keeps the log short; warnings and errors
		// keep theirs.
		Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);

		Image.InitShaderIds();
		GuiManager.InitRenderState();

		// DefaultFont
		m_DefaultFont = new BigFontStyle("HugeChars");
		m_DefaultFont.TextColor = Color.white;
		m_DefaultFont.ImageColor = GuiManager.MakeColor(0.0f, 0.0f, 0.0f, 0.5f);
		m_DefaultFont.FontSize = 8.0f;
		m_DefaultFont.BaseSize = 12.0f;
		m_DefaultFont.LineHeight = 10.4f;
		m_DefaultFont.HorizontalAlign = GuiManager.TextAlign.Start2;
		m_DefaultFont.Overflow = TextStyle.OverflowMode.Clip;
		// A plain TextStyle copy of the default font settings, for callers that need the
		// parameters without the big font.
		m_DefaultFontParam = new TextStyle();
		m_DefaultFontParam.CopyFrom(m_DefaultFont);

		// determine and store settings file info
		bool profileStartUp = false;

		String	firstPassIni = iniPath;
		m_pIniDft = iniPath;

		// Returns the profile chosen through the mod setup, or null or "<None>" when there is
		// none.
		String	steamProfile = ModFile.InitializeMods(GameUtils.SteamPrefix);

		// The first pass reads the ini given by the caller, MyGame.ini by default, to learn the
		// profile before loading that profile's file.
		GameUtils.IniConfig	= CreateIni(firstPassIni);

		m_Profile	= ModFile.GetPersistentDataPath();
		m_Profile	+= "Profiles";
		ModFile.EnsureDirectory(m_Profile);
		m_Profile += "/";
		// A profile from the mod setup wins over [Game] Profile in the ini, which defaults to
		// "Default".
		if (steamProfile != null && !steamProfile.Equals("<None>", StringComparison.OrdinalIgnoreCase))
			m_Profile += steamProfile;
		else
			m_Profile += GameUtils.IniConfig.GetString("Game", "Profile", "Default");

		profileStartUp = GameUtils.IniConfig.GetBool("Game", "ProfileStartUp", false);
		// An empty profile name leaves the path ending in "/", e.g. ".../Profiles/" becomes
		// ".../Profiles/Default".
		if(m_Profile.EndsWith("/"))
			m_Profile += "Default";

		// For any profile other than Default the settings come from the profile's own ini.
		if(!string.Equals(ModFile.GetFileNameOnly(m_Profile), "Default", StringComparison.InvariantCultureIgnoreCase)) {
			firstPassIni = m_Profile +".ini";
			if (ModFile.FileExists(firstPassIni, true)) {
				GameUtils.IniConfig = new IniFile(firstPassIni, true, false);
				Debug.LogFormat("\tLoading {0}\n", m_Profile);
			} else {
				Debug.LogFormat("\tWarning: {0} doesn't exist\n", firstPassIni);
				// The settings already loaded stay in use but the filename now points at the
				// profile's ini, so the next Save creates that file.
				GameUtils.IniConfig.m_sFilename = firstPassIni;
			}
		}

		// Runs after the final config file is chosen, so defaults are merged into the file the
		// user will actually save.
		SyncDefaultIni();

		// The profile name and start-up flag are written back so they persist into the profile's
		// file.
		GameUtils.IniConfig.SetValue("Game", "Profile", ModFile.GetFileNameOnly(m_Profile));
		GameUtils.IniConfig.SetValue("Game", "ProfileStartUp", profileStartUp);
		// ----
		m_pDevMode = CreateTrackedEntry("3dEngine", "DevMode");
		m_DevModeTest = GameUtils.IniConfig.GetInt("3dEngine", "DevModeTest", 0, true);
		// When [Display] Window is 0 or this is the first run while Unity starts in a full-screen
		// window, the window setting is forced to 0 and applied with a resolution change;
		// otherwise ApplyScreenMode(true) only changes resolution for exclusive mode.
		if ((GameUtils.IniConfig.GetInt("Display", "Window", 1, true) == 0 || GameUtils.IniConfig.GetBool("3dEngine", "1stTime", true)) && Screen.fullScreenMode == FullScreenMode.FullScreenWindow)
		{
			GameUtils.IniConfig.SetValue("Display", "Window", 0);
			ApplyScreenMode(false);
		} else {
			ApplyScreenMode(true);
		}

		// GameSys.ini becomes the secondary ini that GetOrCreateEntry and ApplyStartupSettings
		// fall back to for values absent from the user's file.
		GameUtils.IniConfig.m_sCopyIni = new IniFile("Specifics/Ini/GameSys.ini", true, false);
		string language = GetLanguage();
		Debug.LogFormat("\tLanguage = {0}\n", language);
		int alternateText = GameUtils.IniConfig.GetInt(m_AlternateTextEntry, m_AlternateTextSection, 0, true);
		// The language must be known before menus load, since MenuManager's texts come from it.
		MenuManager.SetLanguage(language, alternateText, "Text");

		// CAMERA: Menu -------------------------------------------------------
		if (m_CameraMenu3D != null) {
			m_VisibilityCameraMenu3D = m_CameraMenu3D.gameObject.AddComponent<CMenuObject3d>();
			m_VisibilityCameraMenu3D.enabled = false;
		}
		// With bInit true this records Unity's current quality level in [3dEngine] Quality instead
		// of applying the stored one.
		ApplyQualitySettings(true);

		if(bWasStarted)
			GameUtils.LoadTimer.Stop();

		// [Controller] Rewired false turns off joystick handling through Rewired; RewiredX false
		// disables its XInput use and RewiredByUnity routes it through Unity's input.
		CTooInterface.UseJoysticks = GameUtils.IniConfig.GetBool("Controller", "Rewired", true);
		if(!CTooInterface.UseJoysticks)
		{
			if(m_RewiredInputManager)
				m_RewiredInputManager.SetActive(false);
		}
		else
		{
			bool	withXInput = GameUtils.IniConfig.GetBool("Controller", "RewiredX", true);
			ReInput.configuration.alwaysUseUnityInput = GameUtils.IniConfig.GetBool("Controller", "RewiredByUnity", false);
			if(true != withXInput)
				ReInput.configuration.useXInput = false;
		}
	}

//----------------------------------------------------------------------------
    public bool InitializeGame(string additionalCode)
	{
        // if already called before, get out
        if (m_GameName != null)
			return true;

		// Reached only on the first call, since m_GameName is set just below; everything after
		// runs once per session.
		m_pCurrent = this;

		// So that they don't get destroyed when loading scene
		GameObject.DontDestroyOnLoad(this);
		// These objects and this component survive scene loads, so menus, cameras and the
		// background stay alive between scenes.
		if(m_Background3D != null)
			for(int i = 0; i < m_Background3D.Length; i++)
				GameObject.DontDestroyOnLoad(m_Background3D[i]);
		GameObject.DontDestroyOnLoad(m_CameraBackground);
		GameObject.DontDestroyOnLoad(m_CameraMenu3D);
		if(m_MenuLight != null)
			GameObject.DontDestroyOnLoad(m_MenuLight);

        m_GameName = additionalCode;

        // INIT		-------------------------------------------------------------
        m_NbKeys = 0;
		// Memory is logged in whole gigabytes rounded to nearest, e.g. 16282 MB gives (16282 +
		// 256) / 1024 = 16.
		Debug.LogFormat("Device Model : {0}\nOS : {1}\nCPU : {2} @{3} x {4} ; RAM: {5}GB\n" +
						  "GPU : {6} - {7} - {8}MB ({9} / Shader Level {10} / Graphics {11})",
						  SystemInfo.deviceModel,
						  SystemInfo.operatingSystem,
						  SystemInfo.processorType,
						  SystemInfo.processorFrequency, SystemInfo.processorCount, (SystemInfo.systemMemorySize + 256) / 1024,
						  SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceType, SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVersion, SystemInfo.graphicsShaderLevel, Graphics.activeTier
						  );
		// The placeholder stays when GetCurrentDirectory throws; the empty catch keeps startup
		// going with it.
		string	currentPath	= "<GetCurrentDirectory() Crashed>";

		try
		{
			currentPath = Directory.GetCurrentDirectory();
		}
		catch(Exception)
		{
		}

		Debug.LogFormat("maxQueuedFrames = {0} ; Current Working Dir = {1}\n", QualitySettings.maxQueuedFrames, currentPath);
		// When the working directory is one of three fixed development folders, the process moves
		// into their Build subfolder so relative data paths resolve there.
		if(currentPath == @"D:\Unity - All Versions\Projects\Tennis Elbow 4" ||
		   currentPath == @"D:\Unity - All Versions\Projects\TE4.Demo" ||
		   currentPath == @"D:\Unity5\Project\Tennis Elbow Manager 2")
		{
			Directory.SetCurrentDirectory(currentPath + "/Build");
		}

		double	timeTicks;

		// When LoadTimer was not running, timeTicks = -1 tells InitMenus to stop it and measure
		// from zero.
		if(!GameUtils.LoadTimer.IsRunning()) {
			GameUtils.LoadTimer.Start(true);
			timeTicks = -1.0;
		} else
			timeTicks = GameUtils.LoadTimer.ElapsedMilliseconds();

		// Static helpers use this component to start coroutines.
		GameUtils.CoroutineRunner = this;
		// The gameplay generator is seeded from a value of the general random source and its state
		// saved at once, so OpenMenu and others can save and restore it.
		m_Random.Seed((uint) GameUtils.RandomUpTo(uint.MaxValue + 1.0f), 613566701u, 858993401u);
		m_Random.SaveState();
		// The general random source is reseeded from the clock, so it differs between sessions.
		GameUtils.RandomSource.Seed((uint) GameUtils.TimeMillis(), 613566701u, 858993401u);
		GameUtils.UniqueId = (uint) GameUtils.RandomUpTo(uint.MaxValue + 1.0f);
		// Tracked so Update can write the current frame rate into [Intern] Fps.
		m_FpsEntry	= CreateTrackedEntry("Intern", "Fps");

		GameUtils.InBrowser = GameUtils.IniConfig.GetBool("3dEngine", "InBrowser", false);
		DataPrivacyHelper.SetDeviceStatsEnabled(GameUtils.IniConfig.GetBool("Game", "Analytics", false));

		// ForceTrial sets m_Trial to true whatever its argument.
		ForceTrial(false);

		if(m_GameNameShort == null)
			m_GameNameShort = m_GameNameNoVersion;
		
		m_DataFolder	= ModFile.GetPersistentDataPath();

		// [Intern] entries publish runtime facts such as names, folders and log path for menus to
		// read; they are rewritten each launch.
		GameUtils.IniConfig.SetValue("Intern", "GameNameVersion", m_GameName);
		GameUtils.IniConfig.SetValue("Intern", "GameNameNoVersion", m_GameNameNoVersion);
		GameUtils.IniConfig.SetValue("Intern", "GameNameShort", m_GameNameShort);
		GameUtils.IniConfig.SetValue("Intern", "UserFolder", m_Profile);
		GameUtils.IniConfig.SetValue("Intern", "DataFolder", m_DataFolder);
		GameUtils.IniConfig.SetValue("Intern", "Log", GameUtils.GetConsoleLogPath());

		GameUtils.IniConfig.SetValue("Display", "Width", Screen.width);
		GameUtils.IniConfig.SetValue("Display", "Height", Screen.height);

		m_LogGameplay = 0;
		m_LogGameplay = GameUtils.IniConfig.GetInt("Game", "LogGamePlay", m_LogGameplay, true);
		// [Display] Window is written back from the real mode: 0 exclusive full screen, 1
		// windowed, 2 any other, matching how ApplyScreenMode reads it.
		GameUtils.IniConfig.SetValue("Display", "Window", Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen ? 0 : Screen.fullScreenMode == FullScreenMode.Windowed ? 1 : 2);
		if (GameUtils.IniConfig.GetBool("3dEngine", "1stTime", true))
			MarkFirstRun();

		Debug.LogFormat("===> GameSys Init <=== (core version: {0}; for: {1})\n", es_GameSysVersion, additionalCode);

		m_MeshLod = GameUtils.IniConfig.GetInt("3dEngine", "MeshLOD", 0, true);

		// Mod detection: registered mod paths or mod folders count, and a "Menu" folder in the
		// data folder counts too.
		m_Modded	= (ModFile.ModPaths != null && ModFile.ModPaths.ItemCount > 0) ||
		              (ModFile.ModFolders != null) && (ModFile.ModFolders.Length > 0);
		if(ModFile.FileExists(m_DataFolder + "Menu", true)) {
			Debug.Log("'Menu' folder exists");
			m_Modded = true;
		}

		KeyboardInput.LoadDefaultIniKeys(GameUtils.IniConfig);
		// SoundManager must be initialized before its ini can provide the fx section just below.
		SoundManager.Initialize(16);
		m_pFxSection = SoundManager.SoundIni.GetOrigSection(es_FxSection, true, false);
		if(m_pMenuManager == null)
			m_pMenuManager = new MenuManager();
		// Network play: the interfaces are listed before ResetChat starts the NAT discovery; a modded trial gets none.
		NetworkHost.EnsureNetworkInterfaces();
		// A host whose ResetChat fails is dropped, leaving m_pNetworkHost null so Update skips
		// networking.
		m_pNetworkHost = new NetworkHost();
		if(!m_pNetworkHost.ResetChat())
			m_pNetworkHost = null;

		// read this only once for all the session
		if(m_MaxPlayers == 0)
			m_MaxPlayers = GameUtils.IniConfig.GetInt("Game", "MaxPlayers", 1, true);

		// Read only while zero; the ini default is 10 days.
		if(m_MaxDayTrial == 0)
			m_MaxDayTrial = GameUtils.IniConfig.GetInt("Game", "MaxDayTrial", 10, true);

		// Advertises that all data is signed only when no mod is active.
		GameUtils.IniConfig.SetValue("Intern", "PakAllSigned", !m_Modded);

		if(m_Trial)
			Debug.Log("\tTrial version\n");
		else {
			// Only the part of the e-mail before '@' is logged, plus the Steam ID when Steam is
			// running; m_UserEmail must be non-null here.
			int emailN = m_UserEmail.IndexOf('@');
			string emailA = emailN >= 0 ? m_UserEmail.Substring(0, emailN) : m_UserEmail;
			if(m_Steam && SteamManager.Initialized)
				emailA += " - " + Steamworks.SteamUser.GetSteamID();
			Debug.LogFormat("\tFull version ( {0} )\n", emailA);
		}

		if(m_SteamAppIdNum != 0) {
			m_SteamAppID = new Steamworks.AppId_t(m_SteamAppIdNum);

			if(m_Steam && SteamManager.Initialized) {
				// Checks happen when a support need is already flagged, or, with [Menu]
				// SteamSupport on, when at least 1 day has passed, or 5 after a negative review.
				// The day difference is negative across a year change, e.g. day 3 after day 360
				// gives -357, which also triggers; the default -10 triggers on first use.
				int	newDay = DateTime.Now.DayOfYear;
				int	elapsedDays = newDay - GameUtils.IniConfig.GetInt("Menu", "LastSteamCheck", -10, true);
				bool negRev = GameUtils.IniConfig.GetBool("Menu", "SteamNegReview", false);

				if(GameUtils.IniConfig.GetBool("Menu", "NeedSteamSupport", false) ||
				   GameUtils.IniConfig.GetBool("Menu", "SteamSupport", true) &&
				   (elapsedDays >= (negRev ? 5 : 1) || elapsedDays < 0)) {
					CheckSteamSupport();
					GameUtils.IniConfig.SetValue("Menu", "LastSteamCheck", newDay);
				}
			}
		}

		// Unity's joystick names decide which joystick slots have a real device of their own.
		String[]	pJoyName = UnityEngine.Input.GetJoystickNames();

		// Builds all interfaces: Step02 inherits Step01's setup, and a joystick slot past Step03
		// inherits Step03's when Unity lists no joystick for it. With one joystick name, slot
		// Step03 + 1 has index 1 >= 1 and inherits.
		for(int i = 0; i < m_pAttachedInput.Length; i++) {
			CTooInterface	parent = null;
			InputInterfaceId	input = ( InputInterfaceId ) i;

			if(input == InputInterfaceId.Step02)
				parent = m_pAttachedInput[(int)InputInterfaceId.Step01];
			else
			if(input > InputInterfaceId.Step03 && i < es_MaxAttachedInterface && (i - (int)InputInterfaceId.Step03) >= pJoyName.Length) {
				parent = m_pAttachedInput[(int)InputInterfaceId.Step03];
			}

			m_pAttachedInput[i]	= new CTooInterface(input, m_NbInputButtons, 2, parent);
		}
		// The first interface gets no dead zone.
		m_pAttachedInput[0].DeadZone = 0.0f;
		// Players start mapped one-to-one onto the attached interfaces; InitInputInterfaces remaps
		// them from the ini.
		m_pInput = new CTooInterface[m_pAttachedInput.Length];
		for(int i = 0; i < m_pInput.Length; i++)
			m_pInput[i] = m_pAttachedInput[i];

		m_SmoothMouse = Mathf.Clamp(GameUtils.IniConfig.GetInt("Controller", "MouseFilter", 1, true), 0, 2);

		InitInputInterfaces();

		// Without a configured count there are five categories, matching the five default folder
		// names in g_pDefaultMusicFolder, which the assert checks.
		if(m_NbMusic == 0)
			m_NbMusic = 5;
		m_pMusicFile = new string[m_NbMusic][];
		if(m_pMusicMask == null) {
			CAssert.Check(m_NbMusic == 5, "");
			m_pMusicMask = g_pDefaultMusicFolder;
		}

		// Sound					-------------------------------------------------
		InitSound();

		m_SmoothFps.Init(10);
		m_Fps = new SFps(0.5f);

		// Process Rate - Set time step to 1 / FPS
		m_ProcessFps = Mathf.Clamp(GameUtils.IniConfig.GetFloat("Game", "FrameBySecond", 30), 10, 2000);
		// [Game] FrameBySecond, clamped to 10..2000, sets Unity's fixed step; the default 30 gives
		// 1/30 s per fixed update.
		UnityEngine.Time.fixedDeltaTime = 1.0f / m_ProcessFps;

		// Target Frame Rate
		Application.targetFrameRate = Mathf.Clamp(GameUtils.IniConfig.GetInt("3dEngine", "MaxFps", 144, true), 5, 2000);

		// A frame cap below 60 turns vertical sync off, since Unity ignores targetFrameRate while
		// vSyncCount is nonzero.
		if(Application.targetFrameRate < 60 && Application.targetFrameRate > 0)
			QualitySettings.vSyncCount = 0;

		m_TimeByFrame = ( 1000.0f / m_ProcessFps ) ;
		m_SecondByFrame = (1.0f / m_ProcessFps);

		m_MouseSens		 = GameUtils.IniConfig.GetFloat("Controller", "MouseSensibility", 1.0f);
		// A zero or negative sensitivity falls back to 1 instead of being clamped up to 0.001.
		if(m_MouseSens <= 0.0f)
			m_MouseSens = 1.0f;
		else
			m_MouseSens		 = Mathf.Clamp(m_MouseSens, 0.001f, 30.0f);

		// [Game] TimeScale is clamped to 0.001..1000, so a stored 0 cannot freeze the game at
		// start.
		GameTimeScale		= Mathf.Clamp(GameUtils.IniConfig.GetFloat("Game", "TimeScale", 1.0f), 0.001f, 1000.0f);

		// User							----------------------------------
		m_Active = false;
		// Menus load here only when m_GameNameNoVersion is empty, its default; otherwise m_Menu is
		// Failed and OpenMenu does not load them.
		if(m_GameNameNoVersion.Length == 0) {
			InitMenus(timeTicks, true);
			m_Menu	= LoadResult.Succeeded;
		} else
			m_Menu = LoadResult.Failed;

		GameUtils.IniConfig.SetValue("Intern", "OsTag", GameUtils.GetPlatform());
		GameUtils.IniConfig.SetValue("Intern", "OsNum", GameUtils.GetPlatformCode());
		GameUtils.IniConfig.SetValue("Intern", GameUtils.GetPlatform(), true);
		ResetMenuTimer();

		// The first background object must carry a MeshFilter, since its mesh is reused as the
		// shared quad.
		if(m_Background3D.Length > 0)
			m_Quad = m_Background3D[0].GetComponent<MeshFilter>().mesh;
		// Crash guard for the keyboard hook: state 0 is saved as 2 before installing and as 1 once
		// installing returns. A launch that dies in between leaves 2, so the next launch skips the
		// hook until the user resets it; state 1 installs without this bookkeeping.
		int hookState = GameUtils.IniConfig.GetInt("Controller", "KeyboardHook", 0, true);
		if(hookState == 0) {	// Set to 2 temporarily in case of an unsuccessful start
			GameUtils.IniConfig.SetValue("Controller", "KeyboardHook", 2);
			GameUtils.IniConfig.Save(null);
		}
		if(hookState != 2)
			m_KeyboardHook = new KeyboardHook(KeyboardHook.HookCommand.Install);
		else
			Debug.Log("KeyboardHook crashed so skipping it this launch. Set [Controller] KeyboardHook to 0 in your Tennis.ini to retry.\n");
		if(hookState == 0) {	// Set back to 1 if we can reach this line
			GameUtils.IniConfig.SetValue("Controller", "KeyboardHook", 1);
			GameUtils.IniConfig.Save(null);
		}
		m_CameraMenu3D.gameObject.SetActive(false);
		// From here OnControllerConnected handles events, and RefreshControllerList stops logging
		// the controller list.
		m_Initializing = InitStage.None;

		return true;
	}

//----------------------------------------------------------------------------
	private void CheckSteamSupport()
	{
		// Fetches the user's recommendation page for this app from the Steam community site; the
		// reply arrives in OnSteamSupportResponse.
		WebHelper.Get(string.Format("https://steamcommunity.com/profiles/{0}/recommended/{1}/", Steamworks.SteamUser.GetSteamID(), m_SteamAppID), new WebHelper.RequestCallback(OnSteamSupportResponse), null, false);
	}

//----------------------------------------------------------------------------
	private void OnSteamSupportResponse(UnityWebRequest w)
	{
		// A failed request changes nothing, so the stored flags and the last check day stay as
		// they were.
		if(!WebHelper.HasError(w))
		{
			bool	require = false;
			String	content = w.downloadHandler.text;
			// The page counts as a negative review of this app when it links to the app, shows the
			// thumbs-down icon and lacks one marker string.
			bool	appReview = content.Contains(string.Format("/apps/{0}/", m_SteamAppID)) && content.Contains("/icon_thumbsDown.png") && !content.Contains("#--##");	// second check just in case
			if(appReview) {
				// A support request is needed only with a negative review that also carries
				// another marker; a negative review opens the support page in the browser either
				// way.
				require	= content.Contains ("#---#") && !content.Contains("#--##"); // second check just in case
				GameUtils.OpenPath(string.Format("http://support.example/SteamSupport.php?Game={0}&Id={1}", m_SteamAppID, Steamworks.SteamUser.GetSteamID()), true);
			}

			bool prevRequire = GameUtils.IniConfig.GetBool ("Menu", "NeedSteamSupport", false);
			GameUtils.IniConfig.SetValue ("Menu", "SteamNegReview", appReview);
			GameUtils.IniConfig.SetValue ("Menu", "NeedSteamSupport", require);
			// Saved at once only when the need drops from true to false; other changes wait for
			// the next Save.
			if (prevRequire && !require) GameUtils.IniConfig.Save (null);
		}
	}

//----------------------------------------------------------------------------
	public static bool SetKeyBinding(string iniSection, string keyJoy, string oldReplacement, string newReplacement, bool bEvenIfSameName)
	{
		// Section "Keys0" uses KeyboardInput's old key name table and stops at the first entry
		// bound to oldReplacement, unlike SetBindingValue, which rebinds every match. An entry
		// with no stored value is compared through its default.
		if(iniSection == "Keys0") {
			for(int i = 0; i < KeyboardInput.OldKeyNames.Length; i++)
				if(GameUtils.IniConfig.GetString(iniSection, KeyboardInput.OldKeyNames[ i ], KeyboardInput.KeyIniStrings[ i * 2 ]).Equals(oldReplacement, StringComparison.OrdinalIgnoreCase))
					if(bEvenIfSameName || !KeyboardInput.OldKeyNames[ i ].Equals(keyJoy, StringComparison.OrdinalIgnoreCase)) {
						GameUtils.IniConfig.SetValue(iniSection, KeyboardInput.OldKeyNames[ i ], newReplacement);
						return true;
					}
			return false;
		}
		// Other sections use the pair table m_pKeyIniString: even slots hold entry names, odd
		// slots their default bindings.
		return SetBindingValue(iniSection, keyJoy, oldReplacement, newReplacement, m_pKeyIniString, bEvenIfSameName);
	}

	//----------------------------------------------------------------------------
	public static bool SetBindingValue(string iniSection, string keyJoy, string oldReplacement, string newReplacement, string[] pString = null, bool bEvenIfSameName = false)
	{
		// If keyJoy names no entry in the table, the search range is chosen as for Mode05.
		GameButton	joyKeyIndex = GameButton.Mode05;
		if(pString == null)
			pString = m_pJoyIniString;
		for(int i = 0; i < pString.Length; i += 2) {
			if(pString[ i ] == keyJoy) {
				joyKeyIndex = ( GameButton ) ( i / 2 );
				break;
			}
		}
		// Index groups decide which entries may be rebound. 4-6 search only the first 7 pairs.
		// 8-11 search the first 12 pairs. 21 and up search from pair 21 to the end of the table.
		// Everything else searches the first 21 pairs. A shorter table is searched to its end.
		bool lower = (int)joyKeyIndex >= 4 && (int)joyKeyIndex <= 6;
		bool action = (int)joyKeyIndex > 6 && (int)joyKeyIndex <= 21;
		// Index 21 is both an action and an old button, so it searches from pair 21 with the
		// action filter.
		bool oldButton = (int)joyKeyIndex >= 21;
		bool tennisButton = (int)joyKeyIndex >= 8 && (int)joyKeyIndex <= 11;
		// key tracks the button index of pair j, starting at 21 when the scan starts at pair 21,
		// so the filter below tests the right button.
		GameButton key = ( GameButton ) ( oldButton ? 21 : 0 );
		bool			bChanged = false;

		int jstart = oldButton ? 7 * 6 : 0;
		// E.g. with the eight-pair default table and keyJoy at pair 7, action is true and jend is
		// min(16, 42) = 16, so pairs 0..7 are scanned, skipping 4..6 and, not being in 8..11, any
		// pair 8..11.
		int jend = Mathf.Min(pString.Length, lower ? 14 : tennisButton ? 24 : oldButton ? pString.Length : 7 * 6);

		for(int j = jstart; j < jend; j += 2) {
			// Action buttons never take bindings from pairs 4..6, and take them from pairs 8..11
			// only when keyJoy is itself in 8..11.
			if(!action || ( (int)key < 4 || (int)key > 6 ) &&
			  ( tennisButton || (int)key < 8 || (int)key > 11 )) {
				// An entry with no stored value is compared through its default, so an unset
				// binding equal to oldReplacement is also rebound.
				if(GameUtils.IniConfig.GetString(iniSection, pString[ j ], pString[ j + 1 ]).Equals(oldReplacement, StringComparison.OrdinalIgnoreCase)) {
					if(bEvenIfSameName || !pString[ j ].Equals(keyJoy, StringComparison.OrdinalIgnoreCase)) {
						GameUtils.IniConfig.SetValue(iniSection, pString[ j ], newReplacement);
						bChanged = true;
					}
				}
			}
			key++;
		}
		return bChanged;
	}

	//----------------------------------------------------------------------------
	public virtual InputSlot.BindingOptions ButtonInfo(GameButton button)
	{
		// Buttons 0..3 toggle and the two named buttons are exclusive; the assert fires on every
		// call, so only overrides are expected to reach this.
		InputSlot.BindingOptions	def = 0;

		CAssert.Check(false, "CGameTe. should be called instead !");
		if(button == GameButton.Mode07 || button == GameButton.Mode04)
			def |= InputSlot.BindingOptions.Exclusive;

		if((int)button <= 3)
			def |= InputSlot.BindingOptions.Toggle;

		return def;
	}

	//----------------------------------------------------------------------------
	public virtual int GetButtonExtra(GameButton button)
	{
		CAssert.Check(false, "CGameTe. should be called instead !");
		return 0;
	}

	//----------------------------------------------------------------------------
	public virtual int GetButtonCount()
	{
		// Base button count; the mouse's extra buttons are bound from this index, entries 8, 9 and
		// 10 here.
		return 8;
	}

	//----------------------------------------------------------------------------
	public static string GetInputSection(InputInterfaceId input)
	{
		// Step00 maps to "Mouse", Step01 and Step02 to "KeysN" plus a digit, and Step03 and beyond
		// to "JoyN" plus 1 + their offset from Step03, e.g. Step03 gives "JoyN1".
		switch(input) {
			case InputInterfaceId.Step00:
				return "Mouse";
			case InputInterfaceId.Step01:
			case InputInterfaceId.Step02:
				return es_KeyboardSection + ( char ) ( '1' + (int)input - 1 );
			case InputInterfaceId.Step03:
			default: {
					int	index = ( int ) input - ( int ) InputInterfaceId.Step03;
					return es_JoystickSection + ( char ) ( '1' + index );
				}
		}
	}

	//----------------------------------------------------------------------------
	// Loads the ini input config into an interface
	private void LoadInputConfig(CTooInterface pInputCI, InputInterfaceId input)
	{
		// The section name is used by the keyboard and joystick cases; the mouse bindings are
		// fixed.
		string		iniCfgName = GetInputSection(input);

		switch (input) {
		case InputInterfaceId.Step00:
			// Mouse
			pInputCI.SetAxisBinding(0, "Mouse Y", true, ButtonInfo(GameButton.Mode05), 0);
			pInputCI.SetAxisBinding(1, "Mouse Y", false, ButtonInfo(GameButton.Mode06), 0);
			pInputCI.SetAxisBinding(2, "Mouse X", true, ButtonInfo(GameButton.Mode07), 0);
			pInputCI.SetAxisBinding(3, "Mouse X", false, ButtonInfo(GameButton.Mode04), 0);

			// Entries 4..7 get mouse buttons 0, 1, 3 and 4: count jumps from 2 to 3 on the third
			// pass.
			int	count = 0;
			for(int i = 0; i < 4; i++, count++) {
				if(count == 2)	// skip the right-mouse button
					count++;
				GameButton	entry = ( GameButton ) ( 4 + i );
				pInputCI.SetBinding(( int ) entry, new InputBinding(count), ButtonInfo(entry) | InputSlot.BindingOptions.Exclusive, 0);
			}
			// Entries from GetButtonCount onward get mouse buttons 0, 1 and 2, so an override of
			// GetButtonCount moves them.
			int	buttonCount = GetButtonCount();
			for(int i = 0; i < 3; i++) {
				GameButton	entry = ( GameButton ) ( buttonCount + i );
				pInputCI.SetBinding(( int ) entry, new InputBinding(i), ButtonInfo(entry) | InputSlot.BindingOptions.Exclusive, 0);
			}
			break;
		case InputInterfaceId.Step01:
		case InputInterfaceId.Step02:
			// Keyboard
			int	keyButton;
			// Each entry's ini value is split on '+', and each known key name fills one slot of
			// Keys. Step 0 counts valid names and sizes the array, step 1 fills it, e.g.
			// "LeftAlt+bogus" warns once and yields one key.
			for(keyButton = 0; keyButton < m_NbInputButtons; keyButton++) {
				string[]	spl = GameUtils.SplitOn(GameUtils.IniConfig.GetString(iniCfgName, m_pKeyIniString[keyButton * 2], m_pKeyIniString[keyButton * 2 + 1]), '+');
				InputBinding	button = new InputBinding();
				for (int step = 0; step < 2; ++step)
				{
					int nKeys = 0;
					for (int i = 0; i < spl.Length; ++i)
					{
						string keyString = spl[i];
						KeyCode key;
						if (!KeyboardInput.KeyNameToCode.TryGetValue (keyString, out key))
						{
							if (step == 0) Debug.LogWarningFormat ("Warning: '{0}' isn't a key name (for [{1}]->{2})", keyString, iniCfgName, m_pKeyIniString [keyButton * 2]);
							continue;
						}
						if(step == 1)
						button.Keys [nKeys] = (int)key;
						nKeys++;
					}
					// When no name is valid, the table's default name is looked up instead; an
					// unknown default leaves the default KeyCode value.
					if (step == 0)
					{
						if(nKeys > 0)
							button.Keys = new int[nKeys];
						else
						{
							KeyCode key;
							KeyboardInput.KeyNameToCode.TryGetValue (m_pKeyIniString [keyButton * 2 + 1], out key);
							button.Set (key);
							break;
						}
					}
				}
				pInputCI.SetBinding(keyButton, button, ButtonInfo((GameButton)keyButton), GetButtonExtra((GameButton)keyButton));
			}
			break;
		case InputInterfaceId.Step03:
		default:
			// Joystick interfaces are always activated here; RefreshControllerList may deactivate
			// them later.
			pInputCI.IsActive = true;
			for(int joyButton = 0; joyButton < m_NbInputButtons; joyButton++) {
				string	keyName = m_pJoyIniString[joyButton * 2];
				string	keyValue = GameUtils.IniConfig.GetString(iniCfgName, keyName, m_pJoyIniString[joyButton * 2 + 1]);
				// A stored "0" means unset and falls back to the table default.
				if (keyValue == "0") keyValue = m_pJoyIniString [joyButton * 2 + 1];
				string[]				spl = GameUtils.SplitOn (keyValue, '+');
				InputBinding		button = new InputBinding();
				for (int step = 0; step < 2; ++step)
				{
					int orIndex = 0;
					int axisIndex = 0;
					for (int i = 0; i < spl.Length; ++i)
					{
						string keyString = spl[i];
						// "Button N" becomes key N-1, "AnalogAxeNeg N" axis -N and "AnalogAxePos
						// N" axis N; e.g. "Button 1+AnalogAxePos 2" gives Keys {0} and Axes {2}.
						// Other tokens warn on step 0 and take no slot, since axisIndex is
						// decremented before the shared increment.
						if (GameUtils.StartsWithAt (keyString, "Button ", 0))
						{
							if (step == 1)
								button.Keys[orIndex] = GameUtils.ParseIntFast (keyString, "Button ".Length) - 1;
							orIndex++;
						}
						else
						{
							if (GameUtils.StartsWithAt (keyString, "AnalogAxeNeg ", 0))
							{
								if (step == 1)
									button.Axes[axisIndex] = -GameUtils.ParseIntFast (keyString, "AnalogAxeNeg ".Length);
							}
							else
							if (GameUtils.StartsWithAt (keyString, "AnalogAxePos ", 0))
							{
								if (step == 1)
									button.Axes[axisIndex] = GameUtils.ParseIntFast (keyString, "AnalogAxePos ".Length);
							}
							else
							{
								if (step == 0)
									Debug.LogWarningFormat ("Warning: '{0}' in '{1}/{2}' is not a Type of axis", keyString, iniCfgName, keyName);
								axisIndex--;
							}
							axisIndex++;
						}
					}
					// Arrays are sized only for kinds that were found, so a binding without
					// buttons keeps the Keys that InputBinding's constructor gave it.
					if (step == 0)
					{
						if(orIndex > 0)
							button.Keys = new int[orIndex];
						if(axisIndex > 0)
							button.Axes = new int[axisIndex];
					}
				}
				pInputCI.SetBinding(joyButton, button, ButtonInfo((GameButton)joyButton), GetButtonExtra((GameButton)joyButton));
			}
			break;
		}
		// The interface rebuilds its state from the bindings just set.
		pInputCI.UpdateBindings();
	}

	//-------------------------------------------------------------------------
	public static void SetDeadZones(float value = -1.0f)
	{
		// A negative value reads each joystick's [JoyNX] section, e.g. "Joy1X" for Step03:
		// DeadZone and AimDeadZone are percentages, so the defaults 35 and 50 give 0.35 and 0.5.
		// Any other value sets only the dead zone of every joystick slot.
		for(InputInterfaceId joy = InputInterfaceId.Step03; (int)joy < es_MaxAttachedInterface; joy++) {
			if(value < 0) {
				string	sec = "Joy" + ( ( ( int ) joy - ( int ) InputInterfaceId.Step03 ) + 1 ) + "X";
				m_pAttachedInput[ ( int ) joy ].DeadZone = GameUtils.IniConfig.GetFloat(sec, "DeadZone", 35.0f) * 0.01f;
				m_pAttachedInput[ ( int ) joy ].Sensitivity = GameUtils.IniConfig.GetFloat(sec, "AimDeadZone", 50.0f) * 0.01f;
			}
			else
				m_pAttachedInput[(int)joy].DeadZone = value;
		}
	}

	//----------------------------------------------------------------------------
	public static void OnControllerConnected(ControllerStatusChangedEventArgs args)
	{
		Debug.LogFormat("Info: the controller '{0}' was just connected (Id = {1} ; Type = {2})", args.name, args.controllerId,args.controllerType);

		// Ignored until InitializeGame has finished, since the interfaces and menus it touches may
		// not exist yet.
		if(m_Initializing != InitStage.None)
			return;

		string[] pJoyName = UnityEngine.Input.GetJoystickNames();
		// Reapplies the same inheritance rule as InitializeGame, so slots without a Unity joystick
		// name follow Step03 again.
		for(InputInterfaceId joy = InputInterfaceId.Step03; (int)joy < es_MaxAttachedInterface; joy++) {
			CTooInterface	parent = null;
			if(joy > InputInterfaceId.Step03 && ( int ) joy - ( int ) InputInterfaceId.Step03 >= pJoyName.Length) {
				parent = m_pAttachedInput[ ( int ) InputInterfaceId.Step03 ];
			}
			m_pAttachedInput[ ( int ) joy ].InheritFrom(parent);
			m_pAttachedInput[ ( int ) joy ].UpdateBindings();
		}

		RefreshControllerList();

		// A message menu opens for five seconds when exactly one joystick is present and the main
		// menus are loaded with no submenu open.
		if (m_Menu == LoadResult.Succeeded && !MenuManager.IsSubMenuActive && CTooInterface.JoystickCount == 1)
			MenuManager.OpenMenuWithParams ("MessageGeneric", 5.0f, 0.0f, 0.0f, 0.0f, 0.0f, MenuManager.MenuOpenFlags.DefaultFlags);
	}

	//----------------------------------------------------------------------------
	public static void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
	{
		Debug.LogFormat("Info: the controller '{0}' was just disconnected (Id = {1} ; Type = {2})", args.name, args.controllerId, args.controllerType);
	}

	//-------------------------------------------------------------------------
	public static void RefreshControllerList()
	{
		String[] pJoyName = UnityEngine.Input.GetJoystickNames();

		string	controllers = "Controllers found: ";
		// The count comes from Rewired when it drives joysticks, otherwise from Unity's name list,
		// 0 when that is null.
		CTooInterface.JoystickCount = CTooInterface.UseJoysticks ? ReInput.controllers.Joysticks.Count : (pJoyName != null ? pJoyName.Length : 0);
		if(CTooInterface.JoystickCount == 0)
			controllers += "None";

		// Any joystick whose lowercase name contains one of the space-separated words of
		// [Controller] Ignore is deactivated; by default these are wheel, pedal, handbrake and
		// throttle.
		string[]	joyNameBlackList	= GameUtils.SplitOn(GameUtils.IniConfig.GetString("Controller", "Ignore", "wheel pedal handbrake throttle").ToLowerInvariant(), ' ');
		string		noController		= MenuManager.GetLocalizedText("NoController", true, false);

		for(int i = 0; i < es_NbJoystick; i++) {
			CTooInterface	joyInput = m_pAttachedInput[i + (int)InputInterfaceId.Step03];
			// The name comes from the slot's Rewired device when it has one, otherwise from
			// Unity's list, using the first name for slots beyond it.
			String joyName = CTooInterface.UseJoysticks && joyInput.UsesJoystick
					? joyInput.Joystick.Device.name
					: CTooInterface.JoystickCount > 0 ? pJoyName[i < pJoyName.Length ? i : 0] : null;
			if(joyName != null) {
				bool	connected = CTooInterface.UseJoysticks ? i < ReInput.controllers.Joysticks.Count : i < pJoyName.Length;
				string joyNameIni = joyName;
				// A short generic "xinput gamepad" name is replaced by Unity's name for the slot
				// when non-empty; otherwise, under Steam, the localized "NoController" text is
				// shown.
				if(joyName.ToLowerInvariant().Contains("xinput gamepad") && joyName.Length < ("xinput gamepad".Length + 5))
				{
					if(pJoyName.Length == 0)
					{
						if(m_Steam)
							joyName = noController;
					}
					else
					{
						string	fetchJoyName = pJoyName[i < pJoyName.Length ? i : 0];
						if(fetchJoyName.Length > 0)
							joyNameIni = joyName = fetchJoyName;
						else
						if(m_Steam)
							joyName = noController;
					}
				}

				joyInput.ControllerName = joyName;

				if (connected) {
					if(i > 0)
						controllers += " - ";
					controllers += string.Format("#{0} {1}", i + 1, joyName);
					if (CTooInterface.UseJoysticks && i < pJoyName.Length)
						controllers += string.Format(" ({0})", pJoyName[i]);
				}

				// Blacklist matching uses joyNameIni, the name before any "NoController"
				// substitution.
				string	compareJoyName = joyNameIni.ToLowerInvariant();
				joyInput.IsActive	= true;
				for (int j = 0; j < joyNameBlackList.Length; ++j)
				{
					if (compareJoyName.Contains(joyNameBlackList[j]))
					{
						joyInput.IsActive	= false;
						// A disconnected slot is still deactivated but not listed as ignored.
						if (!connected)
							break;
						controllers += " [Ignored]";
						break;
					}
				}
			} else
				joyName = noController;

			char	idx = ( char ) ( '1' + i );
			// Publishes each slot's name as [Intern] JoyName1..4 and stores the detected type in
			// [JoyN#] TypeUsed.
			GameUtils.IniConfig.SetValue("Intern", "JoyName" + idx, joyName);

			int userType = joyInput.DetectJoyType(GameUtils.IniConfig.GetInt(es_JoystickSection + idx, "Type", 0, true), "JoyTypeTag", "JoyTypeAuto");
			GameUtils.IniConfig.SetValue(es_JoystickSection + idx, "TypeUsed", userType);
		}

		// The list is logged only while initialization is still running.
		if(m_Initializing != InitStage.None)
			Debug.Log(controllers);
	}

	//----------------------------------------------------------------------------
	public void InitInputInterfaces()
	{
		// With m_CanInitInterface false, bindings, player mapping and dead zones stay untouched.
		if(!m_CanInitInterface)
			return;
		for(InputInterfaceId i = InputInterfaceId.Step00; (int)i < es_MaxAttachedInterface; i++)
			LoadInputConfig(m_pAttachedInput[( int ) i], i);

		for(int p = 0; p < m_pInput.Length; p++) {
			string	iniPlayerKey = "Player" + ( char ) ( '1' + p );
			// [Controller] PlayerN picks each player's interface, clamped to a valid slot; the
			// default p + 1 maps player 1 to slot 1.
			int	slot = Mathf.Clamp(GameUtils.IniConfig.GetInt("Controller", iniPlayerKey, p + 1, true), 0, es_MaxAttachedInterface - 1);
			m_pInput[p] = m_pAttachedInput[slot];
		}

		// Dead zones are reloaded from the ini only while the menus are not running.
		if(m_Menu != LoadResult.Succeeded)
			SetDeadZones();

		RefreshControllerList();

		KeyboardInput.ApplyRewired(GameUtils.IniConfig);
	}

	//------------------------------------------------------------------------
	public static void RefreshTrackedEntries()
	{
		// Each tracked entry is bound again to the current config's entry, created if absent, so
		// tracked values keep pointing at the live settings.
		CIniEntry	entry = m_pTrackEntryStack.Head as CIniEntry;
		while(entry != null) {
			entry.IniValue = GetOrCreateEntry(entry.SectionName, entry.EntryName, 0.0, true);
			entry = entry.Next as CIniEntry;
		}
	}

	//------------------------------------------------------------------------
	public static void InitSound()
	{
		Debug.Log("\n=====> Sound init <=====\n");

		m_SoundFx = false;
		m_NbSound = 0;
		m_SoundFx = GameUtils.IniConfig.GetBool("Sound", "SoundOn", true);

		// Music file lists are read from Music.ini only once, the first time this runs.
		if(m_pMusicFile[0] == null) {
			IniFile ini = new IniFile("Specifics/Ini/Music.ini", true, false);
			for(int i = 0; i < m_NbMusic; i++)
				LoadMusicFileList(i, ini);
		}
		m_pCurrent.UpdateVolumes();

		bool before = m_MusicOn;
		m_MusicOn = GameUtils.IniConfig.GetBool("Sound", "MusicOn", true);
		// Music is started or stopped only when [Sound] MusicOn actually changed; starting needs a
		// category already requested.
		if(m_MusicOn ^ before) {
			if(m_MusicOn) {
				if(m_CurrentMusic != MusicCategory.Unknown)
					PlayMusic(m_CurrentMusic, m_MusicLoop);
			} else
				StopMusic();
		}		
	}

	//------------------------------------------------------------------------
	public virtual void OnLateInit()
	{
	}

	//------------------------------------------------------------------------
	public virtual void UpdateVolumes()
	{
		// Both volumes are clamped to 0..1 with a default of 1.
		m_FxVolume	  = Mathf.Clamp01(GameUtils.IniConfig.GetFloat("Sound", "FxVolume", 1));
		m_MenuVolume  = Mathf.Clamp01(GameUtils.IniConfig.GetFloat("Sound", "MenuVolume", 1));
	}

	//------------------------------------------------------------------------
	public static void ApplyMusicVolume()
	{
		// With music off the music channel is stopped; otherwise the stored volume, 0.8 by
		// default, goes to SoundManager and straight onto the playing source.
		if(m_MusicOn == false)
			SoundManager.StopMusic();
		else {
			SoundManager.MusicVolume = GameUtils.IniConfig.GetFloat("Sound", "MusicVolume", 0.8f);
			SoundManager.GetMusicChannel().Source.volume = SoundManager.GetMusicVolume();
		}
	}

	//------------------------------------------------------------------------
	public virtual bool ApplyWindowMode()
	{
		// Calls ApplyScreenMode outside init, so the resolution is always set.
		return ApplyScreenMode(false);
	}

	//------------------------------------------------------------------------
	public bool ApplyScreenMode(bool bInit = false)
	{
		FullScreenMode	mode;

		// [Display] Window 0 selects exclusive full screen, 2 a full-screen window, and 1 or any
		// other value a window.
		switch((WindowMode)GameUtils.IniConfig.GetInt("Display", "Window", 1, true)) {
			case WindowMode.Windowed:
				mode = FullScreenMode.ExclusiveFullScreen;
				break;
			case WindowMode.BorderlessFullscreen:
			default:
				mode = FullScreenMode.Windowed;
				break;
			case WindowMode.ExclusiveFullscreen:
				mode = FullScreenMode.FullScreenWindow;
				break;
		}
		// During init only exclusive full screen changes the resolution; otherwise [Display]
		// Width, Height and RefreshRate, 1280, 720 and 60 by default, are always applied.
		if(!bInit || mode == FullScreenMode.ExclusiveFullScreen)
			Screen.SetResolution(GameUtils.IniConfig.GetInt("Display", "Width", 1280, true), GameUtils.IniConfig.GetInt("Display", "Height", 720, true), mode, GameUtils.IniConfig.GetInt("Display", "RefreshRate", 60, true));
		return true;
	}

//------------------------------------------------------------------------
	public virtual bool ApplyQualitySettings(bool bInit = false, int forcedQuality = -1)
	{
		if(bInit)
			GameUtils.IniConfig.SetValue("3dEngine", "Quality", QualitySettings.GetQualityLevel());
		else {
			// The shadow distance is kept across the quality change, which would otherwise reset
			// it.
			float shadowDistance = QualitySettings.shadowDistance;
			QualitySettings.SetQualityLevel(forcedQuality >= 0 ? forcedQuality : GameUtils.IniConfig.GetInt("3dEngine", "Quality", 4, true));
			QualitySettings.shadowDistance = shadowDistance;
		}

		
		// The anisotropic minimum grows with quality, e.g. level 4 gives 1 + 4 / 2 = 3, with 16 as
		// the maximum.
		Texture.SetGlobalAnisotropicFilteringLimits(1 + QualitySettings.GetQualityLevel() / 2, 16);

		// Vertical sync follows [Display] VSync only when the frame cap is at least 60 or unset
		// (negative), the same rule InitializeGame applies.
		if (Application.targetFrameRate >= 60 || Application.targetFrameRate < 0)
			QualitySettings.vSyncCount = GameUtils.IniConfig.GetBool ("Display", "VSync", true) ? 1 : 0;

		return true;
	}

	//-------------------------------------------------------------------------
	public virtual void OnPostLoad()
	{
	}

	//-------------------------------------------------------------------------
	public virtual bool LoadScene(string Scene)
	{
		// Asking for the active scene does nothing and returns false; otherwise the hover lookup
		// table is emptied before the switch.
		if(SceneManager.GetActiveScene().name != Scene) {
			if(m_StringToSceneGameObject == null)
				m_StringToSceneGameObject = new Dictionary<string, HoverHighlight>();
			else
				m_StringToSceneGameObject.Clear();
			StartCoroutine(LoadSceneRoutine(Scene));
			return true;
		}
		return	false;
	}

//-------------------------------------------------------------------------
	public virtual void OnSceneLoaded(string scene)
	{
	}

	//-------------------------------------------------------------------------
	public IEnumerator LoadSceneRoutine(string Name)
	{
		// The load waits one frame before SceneManager.LoadScene runs.
		yield return null;
		SceneManager.LoadScene(Name);
	}

	//-------------------------------------------------------------------------
	public static void UpdateInputAndMusic(bool always = false)
	{
		// Skipped while menus lock input unless always is set.
		if(MenuManager.InputLocked && !always)
			return;

		KeyboardInput.BeginCheckInput();
		for(InputInterfaceId i = InputInterfaceId.Step00; (int)i < es_MaxAttachedInterface; i++) {
			CTooInterface	ci = m_pAttachedInput[( int ) i];
			if(ci.IsActive)
				ci.Evaluate();
		}

		// A track that stopped is replaced only for non-looping music, since RestartMusic ignores
		// looping categories.
		if(m_MusicOn && m_CurrentMusic != MusicCategory.Unknown && !SoundManager.IsMusicPlaying())
			RestartMusic(m_CurrentMusic);
	}

	//------------------------------------------------------------------------
	public static IniFile CreateIni(string iniPath = m_DefaultIni)
	{
		// The user's settings are loaded without the mods' "_Mod" files, which would make them
		// unsavable.
		IniFile ini = new IniFile(null, true, false);
		// The user's settings file must exist for this to fill the returned object; otherwise it
		// stays empty, which SyncDefaultIni treats as a new file.
		ini.Load(iniPath, true, false, false);
		return ini;
	}

	//------------------------------------------------------------------------
	public static bool ApplyStartupSettings(IniFile defaultIni, IniSetting[] settings, uint version, string versionKey)
	{
		// Applies each startup setting once per version: nothing happens when the stored [Menu]
		// version key is already at or past version.
		int	lastVersion = GameUtils.IniConfig.GetInt("Menu", versionKey, 0, true);
		if(lastVersion >= version)
			return false;

		bool	bChanged = false;
		string	section = null;
		string	entry = null;

		// Stored versions above 23450101 are divided by ten, e.g. 123456780 becomes 12345678,
		// before being compared with thresholds.
		if(lastVersion > 23450101)
			lastVersion /= 10;
		for(int i = 0; i < settings.Length; i++) {
			IniSetting	setting = settings[i];
			// A row with a Section starts a group for that entry; rows without one add further
			// thresholds for it.
			if(setting.Section != null) {
				section = setting.Section;
				entry = setting.Entry;
			}
			if(lastVersion <= setting.Threshold) {
				// Within a group the applied row is the one with the smallest threshold still at
				// or above the stored version. With thresholds 300 then 200, version 250 applies
				// the 300 row, since 250 > 200, while version 150 applies only the 200 row.
				if(i >= settings.Length - 1 || settings[i + 1].Threshold < 0 || settings[i + 1].Section != null || lastVersion > settings[i + 1].Threshold) {
					string	current = GameUtils.IniConfig.GetString(section, entry, null);
					// A value is replaced only when it is absent, the row has no default, or it
					// still equals the row's default, so user edits survive.
					if(current == null || setting.DefaultValue == null || current.Equals(setting.DefaultValue, StringComparison.OrdinalIgnoreCase)) {
						if(setting.UseSecondaryIni) {
							// Secondary-ini rows never add absent entries.
							if(current == null)
								continue;
							if(GameUtils.IniConfig.m_sCopyIni == null)
								GameUtils.IniConfig.m_sCopyIni = new IniFile("Specifics/Ini/GameSys.ini", true, false);
						}
						string	value = (setting.UseSecondaryIni ? GameUtils.IniConfig.m_sCopyIni : defaultIni).GetString(section, entry, null);
						GameUtils.IniConfig.SetValue(section, entry, value ?? setting.DefaultValue);
						bChanged = true;
					}
				}
			}
		}
		// The version is stored even when nothing changed, so the pass does not run again for it.
		GameUtils.IniConfig.SetValue("Menu", versionKey, version);
		return bChanged;
	}

	//------------------------------------------------------------------------
	public virtual bool ApplyDefaults(IniFile defaultIni)
	{
		return false;
	}

	//------------------------------------------------------------------------
	public static void SyncDefaultIni()
	{
		// An empty config is filled with Default.ini's full text, written to the config's path and
		// reloaded.
		if(GameUtils.IniConfig.m_SectionsHeadTail.ItemCount == 0) {
			ModFile	writer = ModFile.CreateTextWriter(ModFile.ResolvePath(GameUtils.IniConfig.m_sFilename, true), true);
			writer.WriteStringValue(ModFile.ReadAllText("Specifics/Ini/Default.ini", false));
			ModFile.Close(ref writer);
			GameUtils.IniConfig.Load(GameUtils.IniConfig.m_sFilename, true, false, false);
			return;
		}

		IniFile	defaultIni = new IniFile("Specifics/Ini/Default.ini", true, false);
		bool	bChanged = false;

		IniFile.CSection	section = defaultIni.FirstSection();
		while(section != null) {
			IniFile.CSection	current = GameUtils.IniConfig.GetOrigSection(section.m_key, false, true);
			IniFile.CEntry		entry = section.m_headEntry;
			while(entry != null) {
				// Otherwise each Default.ini entry absent from the user's file is added with its
				// string or numeric value; entries added to sections marked m_Erase do not alone
				// cause a save.
				if((current != null ? current.GetOrigEntry(entry.m_key, false) : null) == null) {
					if(entry.m_strValue != null)
						GameUtils.IniConfig.SetValue(section.m_key, entry.m_key, entry.m_strValue);
					else
						GameUtils.IniConfig.SetValue(section.m_key, entry.m_key, entry.m_dvalue);
					if(current == null || !current.m_Erase)
						bChanged = true;
				}
				entry = entry.Next as IniFile.CEntry;
			}
			// Sections are walked through Next, from the head to the end of the list.
			section = section.Next as IniFile.CSection;
		}
		// The instance may add its own defaults; any change is saved and reloaded so the object
		// matches the file.
		bChanged |= m_pCurrent.ApplyDefaults(defaultIni);
		if(bChanged) {
			GameUtils.IniConfig.Save(null);
			GameUtils.IniConfig.Load(GameUtils.IniConfig.m_sFilename, true, false, false);
		}
	}

	//------------------------------------------------------------------------
	public static int LoadMusicFileList(int musicId, IniFile ini)
	{
		// The category's section in Music.ini is read in two passes: the first counts files, the
		// second fills the array. Each entry value is a comma list, and a leading "+" prefixes the
		// names with the folder, e.g. "+,a.ogg,b.ogg" in section Win gives "Win/a.ogg" and
		// "Win/b.ogg" and counts 3 - 1 = 2.
		IniFile.CSection	section = ini.GetOrigSection(m_pMusicMask[musicId], false, false);

		m_pMusicFile[musicId] = null;
		for(int step = 0; step < 2; step++) {
			int	count = 0;
			if(section != null) {
				for(IniFile.CEntry entry = section.m_headEntry; entry != null; entry = entry.Next as IniFile.CEntry) {
					if(entry.m_strValue != null && entry.m_strValue.Length > 0) {
						string[]	files = GameUtils.SplitOn(entry.m_strValue, ',');
						if(step == 1) {
							string	prefix = string.Empty;
							int		first = 0;
							if(files.Length != 0 && files[0] == "+") {
								first = 1;
								prefix = m_pMusicMask[musicId] + "/";
							}
							for(int f = first; f < files.Length; f++)
								m_pMusicFile[musicId][count++] = prefix + files[f];
						} else {
							count += files.Length;
							if(files.Length != 0 && files[0] == "+")
								count--;
						}
					}
				}
			}
			if(step == 0)
				m_pMusicFile[musicId] = new string[count];
		}
		if(m_pMusicFile[musicId] == null)
			m_pMusicFile[musicId] = new string[0];
		return m_pMusicFile[musicId].Length;
	}

	//------------------------------------------------------------------------
	public virtual bool IsLocalPlayerInput(int player = 0)
	{
		// True when any of the first m_NbPlayer players uses the first attached interface, and
		// never in demo Phase02.
		if(m_DemoMode == DemoMode.Phase02)
			return false;
		for(int i = 0; i < m_NbPlayer; i++) {
			if(m_pInput[i] == m_pAttachedInput[0])
				return true;
		}
		return false;
	}

	//------------------------------------------------------------------------
	public static bool OpenMenu(string menuName = "InGame", float delay = 0.0f)
	{
		// Menus still pending load without the first-run steps.
		if(m_Menu == LoadResult.Pending)
			InitMenus(0.0, false);

		CMenu	menu = MenuManager.FindMenu(menuName);
		if(menu != null) {
			m_Menu = LoadResult.Succeeded;
			// The gameplay random state is saved only when not already paused.
			if(!m_Pause)
				m_Random.SaveState();
			menu.AcquireStackSlot();
			// The delay is stored in the menu's stack slot number 0.
			menu.StackSlot.SetNumber(0, delay);
			menu.Options |= CMenu.MenuOptions.Reserved;
			MenuManager.SwitchToMenu(menu, MenuManager.MenuOpenFlags.DefaultFlags);
			// The last action time is set half a second ahead, so menu timers count from slightly
			// after opening.
			MenuManager.LastActionTime = GameUtils.TotalSeconds + 0.5;
			UpdateInputAndMusic(false);
			UnityEngine.Input.ResetInputAxes();
			return true;
		}
		return false;
	}

	//------------------------------------------------------------------------
	public static void ResetMenuTimer()
	{
		MenuManager.LastActionTime = GameUtils.TotalSeconds;
	}

	//------------------------------------------------------------------------
	public virtual void MarkFirstRun()
	{
		m_1stTimeRun = true;
		GameUtils.IniConfig.SetValue("3dEngine", "1stTime", false);
		GameUtils.IniConfig.SetValue("Intern", "1stLaunch", true);
	}

	//------------------------------------------------------------------------
	public virtual void OnBeforeQuit()
	{
	}

	//------------------------------------------------------------------------
	public virtual bool ShouldRun(string a = null, string b = null, bool c = true)
	{
		return true;
	}

	//------------------------------------------------------------------------
	public virtual bool Stop(string extra = null)
	{	// returns true if the end isn't managed elsewhere
		return true;
	}

	//------------------------------------------------------------------------
	public virtual bool CanQuit()
	{
		return true;
	}

	//-------------------------------------------------------------------------
	public static string GetProfilePath(string fileName, string subFolder = null)
	{
		// Each folder on the path is created on demand, e.g. ("a.txt", "Saves") gives
		// "<profile>/Saves/a.txt".
		string finalPath = m_Profile;
		ModFile.EnsureDirectory(finalPath);
		finalPath += "/";
		if(subFolder != null && subFolder.Length > 0) {
			finalPath += subFolder;
			ModFile.EnsureDirectory(finalPath);
			finalPath += "/";
		}
		finalPath += fileName;
		return finalPath;
	}

	public string m_MenuPath = "Menu";

//------------------------------------------------------------------------
	public void ReleaseMenuManager()
	{
		// The menu manager is dropped after destroying its menus, so InitMenus needs a new one
		// before menus can load again.
		MenuManager.RevertPendingEdits();
		if(m_pMenuManager != null)
			m_pMenuManager.DestroyMenus();
		m_pMenuManager = null;
	}

	//-------------------------------------------------------------------------
	public virtual void OnExit()
	{
	}

	//------------------------------------------------------------------------
	public static string GetLanguage()
	{
		bool	steam = m_Steam && SteamManager.Initialized;
		string lang = GameUtils.IniConfig.GetString("Menu", "Language", null);
		string steamLang = GameUtils.IniConfig.GetString("Menu", "SteamLang", null);
		string curSteamLang = steam ? Steamworks.SteamApps.GetCurrentGameLanguage() : null;
		// A stored language other than "0" is kept when the Steam language is unchanged, when
		// Steam reports "english" and none was stored, or when Steam is not running.
		bool   hasLang = lang != null && lang != "0";
		if(hasLang) {
			if(curSteamLang == steamLang || curSteamLang == "english" && steamLang == null || curSteamLang == null)
				return lang;
		}
		// Otherwise English is the fallback, Unity's system language overrides it, and a matching
		// Steam language overrides both. The Steam choice is applied and remembered when it is not
		// English, or when Steam's language differs from a stored one.
		if (!hasLang)
			lang = "English";
		Debug.Log("Application.systemLanguage = " + Application.systemLanguage + "\n");
		string langToSet = null;
		// The last matching row wins; rows without a Steam code can only match through the system
		// language.
		foreach (UnityLanguage i in m_LanguagesList) {
			if (i.Unity == Application.systemLanguage)
				lang = i.Game;
			if (steam && i.Steam == curSteamLang)
				langToSet = i.Game;
		}
		if (langToSet != null && (langToSet != "English" || curSteamLang != steamLang && steamLang != null)) {
			GameUtils.IniConfig.SetValue("Menu", "SteamLang", curSteamLang);
			lang = langToSet;
		}
		GameUtils.IniConfig.SetValue("Menu", "Language", lang);
		return lang;
	}

	public static uint NormalizeBuild(uint subBuild)
	{
		// Eight-digit builds gain a trailing zero, e.g. 12345678 becomes 123456780, so both forms
		// compare on one scale.
		if (subBuild < 90001231)
			return subBuild * 10;
		return subBuild;
	}
	public static string GetBuildString()
	{
		uint subBuild = m_GameSubBuild;
		// A nine-digit build ending in 0 is divided back, e.g. 123456780 gives 12345678, which
		// then uses the short form "B-1234.56.78". A build such as 123456789 keeps the long form
		// "B-1234.56.78-9", B being m_GameBuild.
		if (subBuild % 10 == 0 && subBuild > 90001231)
			subBuild /= 10;
		if (subBuild >= 90001231) {
			return string.Format("{0:D}-{1:D}.{2:D}.{3:D}-{4:D}"
		   , m_GameBuild
		   , subBuild / 100000
		   , subBuild / 1000 % 100
		   , subBuild / 10 % 100
		   , subBuild % 10
		   );
		} else {
			return string.Format("{0:D}-{1:D}.{2:D}.{3:D}"
		   , m_GameBuild
		   , subBuild / 10000
		   , subBuild / 100 % 100
		   , subBuild % 100
		   );
		}
	}

	//------------------------------------------------------------------------
	public static void InitMenus(double timeTicks = 0.0, bool bFrom_1stPassInit = true)
	{
		// Pending marks menus as loading; OpenMenu loads them itself when it finds this state.
		m_Menu = LoadResult.Pending;

		GameUtils.IniConfig.SetValue("Intern", "GameVersion", m_GameVersion);
		GameUtils.IniConfig.SetValue("Intern", "GameUnityName", m_GameUnityName);

		GameUtils.IniConfig.SetValue("Intern", "GameBuild", GetBuildString());
        GameUtils.IniConfig.SetValue("NW_Intern", "LocalGameBuild", m_GameBuild);
        GameUtils.IniConfig.SetValue("Intern", "Trial", m_Trial);
		GameUtils.IniConfig.SetValue("Intern", "DemoVersion", m_Trial);

		// Mod.ini is read from the root folder; its [Mod] Name is published as [Intern] Mod.
		m_ModIni =  new IniFile("Mod.ini", false, false);
		GameUtils.IniConfig.SetValue("Intern", "Mod", m_ModIni.GetString("Mod", "Name", "-1"));
		Debug.Log("\n=====> Menu init <=====\n");
		
		m_pBigFont = new BigFontStyle("HugeChars");
		m_pBigFont.Overflow	  = TextStyle.OverflowMode.Clip;
		GuiManager.SetFont(m_pBigFont);

		// Init Menu
		if(m_pMenuManager.LoadMenus(m_pCurrent.m_MenuPath, "None")) {
			// The first pass starts the menu process, turns the game active and may open the
			// profile menu or a trial menu.
			if(bFrom_1stPassInit) {
				m_DemoMode = DemoMode.Phase00;
				m_Menu = LoadResult.Succeeded;

				MenuManager.RunMenuProcess();

				m_Active = true;

				bool showConfirm = GameUtils.IniConfig.GetBool("Game", "ProfileStartUp", false);
				if(m_Steam) {
					// Under Steam, every profile folder except Default and Demos that has no ini
					// receives a copy of the current settings.
					foreach(String profileName in ModFile.FindDirectories("Profiles", "*", true, false, false)) {
						String	profileNameNoPath = ModFile.GetFileNameOnly(profileName);
						if(!profileNameNoPath.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
							!profileNameNoPath.Equals("Demos", StringComparison.OrdinalIgnoreCase)) {
							String	profileFullPath = profileName + ".ini";
							if(ModFile.FileExists(profileFullPath, true) == false)
								GameUtils.IniConfig.Save(profileFullPath);
						}
					}
				}
				// On a first run that finds existing profile files, the profile menu is shown and
				// [Menu] Adv is set to 1.
				if(!showConfirm && m_1stTimeRun && ModFile.FindFilesMulti(m_DataFolder + "Profiles", "*.ini", true, false, null, ModFile.MultiFindSequence.Default, false, false).Length != 0) {
					showConfirm = true;
					GameUtils.IniConfig.SetValue("Menu", "Adv", 1.0);
				}
				if(showConfirm) {
					CMenu menuSet = MenuManager.FindMenu("Profile");
					if(menuSet == null) {
						// Without a Profile menu, the Settings menu opens on tab 5.
						menuSet = MenuManager.FindMenu("Settings");
						GameUtils.IniConfig.SetValue("Menu", "SettingsTab", 5);
					}
					if(menuSet != null)
						MenuManager.SwitchToMenu(menuSet, MenuManager.MenuOpenFlags.DefaultFlags);
					else
						Debug.LogWarning("Warning: menu 'Profile' not found\n");
				}
				if(m_Trial && m_MaxDayTrial != -1) {
					// A trial shows NagDayLeft while days remain (m_DayLeft >= 0) and TrialOver
					// after, unless m_MaxDayTrial is -1.
					CMenu	menuDay = MenuManager.FindMenu(m_DayLeft >= 0 ? "NagDayLeft" : "TrialOver");
					if(menuDay != null)
						MenuManager.SwitchToMenu(menuDay, MenuManager.MenuOpenFlags.DefaultFlags);
				}
			} else {
				// Later passes go idle and only re-enter the main menu.
				CMenu	menu = MenuManager.FindMenu(MenuManager.MainMenuName);
				m_Menu = LoadResult.Idle;
				if(menu != null)
					menu.OnEnter(false);
			}

			// Each mod's MenuInitFunction item runs after menus load, walking mod folders from the
			// last registered back to the first.
			if(ModFile.ModPaths != null) {
				ModFolder m = ModFile.ModPaths.GetLast() as ModFolder;
				while(m != null) {
					string modIniPath = m.FolderPath + "/Mod.ini";
					if(ModFile.FileExists(modIniPath, false)) {
						IniFile Ini = new IniFile(modIniPath, true, false);
						string InitModFunction = Ini.GetString("Mod", "MenuInitFunction", null);
						if(InitModFunction != null) {
							MenuItem modFct = MenuManager.FindMenuItemByName(InitModFunction);
							if(modFct != null)
								MenuManager.ProcessItems(modFct, ItemSlot.Unset, 0, MenuItem.ItemFlagBits.ScrollOnly, null, 0);
							else
								Debug.LogWarningFormat("Warning: cannot find item '{0}' to init menus of Mod '{1}'\n", InitModFunction, ModFile.GetFileNameOnly(m.FolderPath));
						}
					}
					m = m.Previous as ModFolder;
				}
			}
		}

		// A negative timeTicks means LoadTimer was started by InitializeGame, so it is stopped and
		// the time is measured from zero.
		if(timeTicks < 0) {
			// timeTicks becomes zero, so the log shows the whole elapsed load time.
			GameUtils.LoadTimer.Stop();
			timeTicks = 0;
		}
		Debug.Log("CGameInit = " + ( GameUtils.LoadTimer.ElapsedMilliseconds() - timeTicks ).ToString("f1") + "ms\n");
	}

	//-------------------------------------------------------------------------
	public virtual void CaptureCrashScreenshot()
	{
		CaptureScreenshot(null, true);
	}

	//-------------------------------------------------------------------------
	public virtual string GetExtraLog()
	{
		return string.Empty;
	}

	//-------------------------------------------------------------------------
	public void CaptureScreenshot(string fileName = null, bool crashReport = false)
	{
		// Off the main thread only the request is stored; Update starts the capture.
		if(m_OnAnotherThread) {
			m_DoScreenShot			   = true;
			m_ScreenShotFileName	   = fileName;
			m_ScreenShotForCrashLog	   = crashReport;
			return;
		}
		StartCoroutine(CaptureScreenshotRoutine(fileName, crashReport));
	}

	//-------------------------------------------------------------------------
	public IEnumerator CaptureScreenshotRoutine(string fileName = null, bool crashReport = false)
	{
		// ReadPixels runs after rendering ends, so it copies the finished frame.
		yield return new WaitForEndOfFrame();

		Texture2D	screenImage = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
		screenImage.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);

		yield return null;

		// A normal capture is written to fileName with the default JPG quality; a crash capture is
		// kept in memory at quality 90.
		if(!crashReport) {
			File.WriteAllBytes(fileName, screenImage.EncodeToJPG());
		} else {
			m_CrashScreenshot = screenImage.EncodeToJPG(90);
		}

		Destroy(screenImage);
	}

	//------------------------------------------------------------------------
	public virtual void SetPaused(bool bPause, int eventTarget = 1)
	{
		m_Pause = bPause;

		// A nonzero scale is saved first, so pausing twice keeps the scale from before. E.g. scale
		// 2: pausing saves 2 and sets 0; resuming restores 2, and with no saved scale a zero scale
		// becomes 1.
		if(GameTimeScale != 0)
			MenuManager.SavedTimeScale = GameTimeScale;
		if(bPause)
			GameTimeScale = 0;
		else
		if(MenuManager.SavedTimeScale != 0)
			GameTimeScale = MenuManager.SavedTimeScale;
		else
		if(GameTimeScale == 0.0f)
			GameTimeScale = 1.0f;

		SoundManager.Pause(bPause);
	}

	//------------------------------------------------------------------------
	public virtual void Update()
	{
		// The network runs with or without the focus: a connection that goes down in this flush is a lost one.
		if(m_pNetworkHost != null) {
			// A drop from some connections to none during this flush is handled as a lost
			// connection.
			int peers = NetworkBase.ConnectionCount;
			m_pNetworkHost.FlushMessages(true);
			if(peers > 0 && NetworkBase.ConnectionCount == 0)
				NetworkHost.HandleConnectionLost();
			NetworkHost.SendHostRegistration(false, null, null);
		}
		// A screenshot asked for off the main thread runs here.
		if(m_DoScreenShot) {
			// The flag is cleared before starting, so a stored request runs once.
			m_DoScreenShot = false;
			StartCoroutine(CaptureScreenshotRoutine(m_ScreenShotFileName, m_ScreenShotForCrashLog));
		}
		if(!m_Active)
			return;

		m_NbFrame++;

		if(m_Fps.Update())
			m_FpsEntry.SetString(m_Fps.Get().ToString("f1"));

		UpdateInputAndMusic(false);

		GameUtils.UpdateTimers(m_Active);
		// The menus turn idle once their process reports nothing left to run.
		if(m_Menu == LoadResult.Succeeded && !MenuManager.RunMenuProcess())
			m_Menu = LoadResult.Idle;
	}

	//------------------------------------------------------------------------
	public virtual void OnPreRender()
	{
		GuiManager.OnPreRender();
	}

	//------------------------------------------------------------------------
	public void OnGUI()
	{
		// Drawing stops only when rendering fails with no active menu or the in-game menu active.
		if(m_Menu == LoadResult.Succeeded && !m_pMenuManager.RenderMenus()) {
			if(MenuManager.ActiveMenu == null || MenuManager.IsInGameMenu())
				m_Menu = LoadResult.Idle;
		}
	}

	//------------------------------------------------------------------------
	public virtual void OnApplicationFocus(bool hasFocus)
	{
		OnApplicationFocus(hasFocus, false);
	}

	//-------------------------------------------------------------------------
	public void OnApplicationFocus(bool hasFocus, bool keepRunInBackground)
	{
		if(!enabled)
			return;

		if(hasFocus) {

			MenuManager.MenuReloadRequested = true;

			// The time scale saved on focus loss is restored, and play time counts again from now.
			if(hasTimeScaleSave) 
				UnityEngine.Time.timeScale = timeScaleSaveFocus;

			playTimeStart = UnityEngine.Time.unscaledTime;
			DataPrivacyHelper.OnApplicationFocus();
		} else {
			// Losing focus saves the scale and records usage time only while active, then freezes
			// time either way.
			if(m_Active) {
				timeScaleSaveFocus = UnityEngine.Time.timeScale;
				hasTimeScaleSave = true;
				SaveUsageTime();
			}

			UnityEngine.Time.timeScale = 0f;
		}

		// Active when focused, when asked to keep running, or in dev-mode test; the
		// non-short-circuit "|" evaluates both sides.
		m_Active 	= (keepRunInBackground || m_pDevMode != null && m_pDevMode.GetBool() && m_DevModeTest > 0) | hasFocus;

		m_HasFocus		= hasFocus;
		Application.runInBackground = keepRunInBackground;

		// Focus regained restores the menu cursor mode; focus lost shows the system cursor.
		if(hasFocus)
			MenuManager.SetCursorState(MenuManager.CursorMode, true);
		else
			Cursor.visible	= !hasFocus;
	}

	//-------------------------------------------------------------------------
	public void OnApplicationQuit()
	{
		if(!enabled)
			return;

		// The keyboard hook is released first.
		if(m_KeyboardHook != null)
		{
			m_KeyboardHook.Dispose();
			m_KeyboardHook = null;
		}
		// The network ends: the master server hears the session's end, the peer the socket closing.
		NetworkHost.ResetNetwork();
		Application.runInBackground = true;
		// Difficulty statistics are stored only when a level was set, 0 or more.
		if (m_DifficultyLevel >= 0) SteamAchievementManager.SetIntStat(EAchievementStat.Stat02, m_DifficultyLevel, true);
		if (m_Difficulty3dLevel >= 0) SteamAchievementManager.SetIntStat(EAchievementStat.Stat03, m_Difficulty3dLevel, true);

		SaveUsageTime();
		SteamAchievementManager.StoreStats();
		ModFolder item = ModFile.ModPaths != null ? ModFile.ModPaths.Head as ModFolder : null;
		while(item != null) {
			item.SaveDescription();
			item = item.Next as ModFolder;
		}

		// Marks the exit as done, so OnDestroy does not record the statistics again.
		m_Quitted = true;
		MenuManager.CloseAllMenus();
		Debug.Log("\n=====> Exit GameSys <=====\n");

		bool bShowHtmlPageOnExit = GameUtils.IniConfig.GetBool("Intern", "ShowPageOnExit", true);
		// Keys are written into the config before it is saved.
		KeyboardInput.SaveKeys(GameUtils.IniConfig);
		GameUtils.IniConfig.Save(null);
		// When the session ended on a profile file rather than the start-up ini, the default ini
		// gets the ProfileStartUp flag too, since the next launch reads it first.
		if(m_pIniDft != null && !m_pIniDft.Equals(ModFile.GetFileNameOnly(GameUtils.IniConfig.m_sFilename), StringComparison.OrdinalIgnoreCase)) {
			IniFile	ini = CreateIni(m_DefaultIni);
			ini.SetValue("Game", "ProfileStartUp", GameUtils.IniConfig.GetInt("Game", "ProfileStartUp", 0, true));
			ini.Save(null);
		}
		// Open HTML Instructions File
		if(m_Trial & bShowHtmlPageOnExit) {
			GameUtils.IniConfig.SetValue("Intern", "ShowPageOnExit", false);
			GameUtils.OpenPath("Doc/" + MenuManager.GetLocalizedText("Doc_Order", true, false) + ".html", true);
		}
		OnExit();
	}

	//------------------------------------------------------------------------
	private void OnDestroy()
	{
		// Records difficulty and usage time only when OnApplicationQuit has not already done so.
		if(!m_Quitted) {
			SteamAchievementManager.SetIntStat(EAchievementStat.Stat02, m_DifficultyLevel, true);
			SaveUsageTime();
		}
	}

	//-------------------------------------------------------------------------
	public static void NotifyPlayer(int dispId)
	{
		m_pCurrent.OnPlayerEvent(dispId);
	}

	//-------------------------------------------------------------------------
	public virtual void OnPlayerEvent(int dispId)
	{
	}

	//-------------------------------------------------------------------------
	public void SaveUsageTime()
	{
		DateTime	dt = DateTime.UtcNow;

		// The UTC time is packed in mixed radix: minutes base 60, hours 24, days 32, months 13,
		// then the year.
		int		packedMinutes = dt.Minute + 60 * (dt.Hour + 24 * (dt.Day + 32 * (dt.Month + 13 * dt.Year)));

		SteamAchievementManager.SetIntStat(EAchievementStat.Stat01, packedMinutes, true);

		ComputePlayingTime();
	}
	
	//-------------------------------------------------------------------------
	private void ComputePlayingTime()
	{
		// Adds the rounded seconds played since playTimeStart, then restarts the count, so no
		// interval is counted twice.
		SteamAchievementManager.IncrementIntStat(EAchievementStat.Stat04, Mathf.RoundToInt(UnityEngine.Time.unscaledTime - playTimeStart), true);
		playTimeStart = UnityEngine.Time.unscaledTime;
	}

	//-------------------------------------------------------------------------
	public void ResetGameState(ErrorCode error = ErrorCode.Error00)
	{
		GameUtils.QuitApplication();
	}

	//-------------------------------------------------------------------------
	public static int PlaySound(SoundId sound, bool allowDuplicate = true, int priority = 0, int pan = 0, int delay = 0, float volume = 1.0f, int channel = -1, string subPath = null)
	{
		// The first four sound ids are menu sounds, scaled by the menu volume and then by the fx
		// volume in PlayFxSound.
		if((int)sound < 4)
			volume *= m_MenuVolume;
		return PlayFxSound(soundNames[(int)sound], channel, subPath, allowDuplicate, priority, pan, delay, volume);
	}

	//-------------------------------------------------------------------------
	public static int PlayFxSound(string soundName, int channel = -1, string subPath = null, bool allowDuplicate = true, int priority = 0, int pan = 0, int delay = 0, float volume = 1.0f)
	{
		// Off the main thread only one sound is stored, the latest replacing any earlier one, and
		// -1 is returned.
		if(m_OnAnotherThread) {
			m_BufferedSound = soundName;
			m_BufferedSoundSubPath = subPath;
			m_BufferSoundAllowDuplicate = allowDuplicate;
			return -1;
		}
		volume *= m_FxVolume;
		return SoundManager.PlaySound(es_FxSection, soundName, null, subPath, volume, true, pan / (float)es_MaxPan, channel, allowDuplicate);
	}

	//-------------------------------------------------------------------------
	public static bool PlayMusic(MusicCategory music, bool loop = true)
	{
		// The category and loop flag are stored before the checks, so music can resume once
		// switched on.
		m_CurrentMusic = music;
		m_MusicLoop = loop;
		if(!m_MusicOn)
			return false;
		// An empty category stops the current music instead of leaving it playing.
		if(m_pMusicFile[(int)music].Length == 0) {
			StopMusic();
			return false;
		}
		if(m_OnAnotherThread)
			return true;
		// A random file of the category is picked on each start.
		int	index = GameUtils.RandomIndex(m_pMusicFile[(int)music].Length);
		SoundManager.PlayMusic(m_pMusicFile[(int)music][index], SoundManager.MusicMode.Music, loop, false, false);
		return true;
	}

	//-------------------------------------------------------------------------
	public static void StopMusic()
	{
		SoundManager.StopMusic();
	}

	//-------------------------------------------------------------------------
	public static void RestartMusic(MusicCategory music)
	{
		if(!m_MusicLoop)
			PlayMusic(music, false);
	}

	//------------------------------------------------------------------------
	public virtual void OnGameEvent(int a, int b, int c, bool d = false, bool e = false, bool f = false)
	{
	}

	//------------------------------------------------------------------------
	public static IniFile.CEntry GetOrCreateEntry(string section, string entryName, double defaultValue = 0.0, bool create = true)
	{
		// Lookup order: the user's config, then the secondary ini's value copied over the default,
		// then a detached empty entry with an error logged. The detached entry keeps callers
		// working but its changes never reach a file.
		IniFile.CEntry	entry = GameUtils.IniConfig.GetEntry(section, entryName, create);
		if(entry == null) {
			GameUtils.IniConfig.SetValue(section, entryName, defaultValue);
			if(GameUtils.IniConfig.m_sCopyIni != null) {
				entry = GameUtils.IniConfig.m_sCopyIni.GetEntry(section, entryName, create);
				if(entry != null & create) {
					if(entry.m_strValue != null)
						GameUtils.IniConfig.SetValue(section, entryName, entry.m_strValue);
					else
						GameUtils.IniConfig.SetValue(section, entryName, entry.m_dvalue);
				}
			}
			entry = GameUtils.IniConfig.GetEntry(section, entryName, create);
			CAssert.Check(entry != null, "");
			if(entry == null) {
				Debug.LogError(string.Format("Error: can't create new entry '{0}/{1}' in {2} !?!?!\n", section, entryName, GameUtils.IniConfig.m_sFilename));
				entry = new IniFile.CEntry();
			}
		}
		return entry;
	}

	//------------------------------------------------------------------------
	public static CIniEntry CreateTrackedEntry(string section, string entryName, float defaultValue = 0.0f)
	{
		CIniEntry	entry = new CIniEntry();
		entry.IniValue = GetOrCreateEntry(section, entryName, defaultValue, true);
		entry.SectionName = section;
		entry.EntryName = entryName;
		// Registered so RefreshTrackedEntries can rebind it later.
		m_pTrackEntryStack.Add(entry);
		return entry;
	}

	//------------------------------------------------------------------------
	public static void HandleForcedTrial(bool bForce = false)
	{
		// [Menu] ForceT counts forced calls: an unforced call only sets it to 1 when still 0. A
		// forced call increments it; the call that finds 6 switches to trial, resets the count to
		// 3 and, outside a store build, writes name, e-mail and code to Key.txt.
		int	forceCount = GameUtils.IniConfig.GetInt("Menu", "ForceT", 0, true);
		if(!bForce) {
			if(forceCount == 0)
				GameUtils.IniConfig.SetValue("Menu", "ForceT", 1);
			return;
		}
		if(forceCount < 7) {
			GameUtils.IniConfig.SetValue("Menu", "ForceT", forceCount + 1);
			if(forceCount == 6) {
				m_ForcedTrial = true;
				GameUtils.IniConfig.SetValue("Menu", "ForceT", 3);
				if(!m_Store) {
					GameUtils.IniConfig.SetValue("Menu", "CheckNewVersion", true);
					GameUtils.IniConfig.SetValue("Intern", "Trial", true);
					m_Trial = true;
					TextFileStream	writer = ModFile.CreateTextWriter("Key.txt", true);
					string			newLine = "\r\n";
					writer.WriteStringValue(m_UserName + newLine);
					writer.WriteStringValue(m_UserEmail + newLine);
					writer.WriteStringValue(m_UserCode + newLine);
					writer.Close();
				}
			}
		} else if(!m_Store)
			m_Trial = true;
	}

	//------------------------------------------------------------------------
	public static bool CheckKeyCode(string code, int length, int key, int digits = 1)
	{
		// The first length characters form a base-3 hash of their digit values, kept to 28 bits.
		// The next digits characters are a base-62 number, least significant first, with 0-9, A-Z
		// as 10-35 and a-z as 36-61. E.g. "12A" with length 2 gives hash 5 and value 10, checked
		// as (5 ^ key) % 62 == 10.
		int	hash = 0;
		for(int i = 0; i < length; i++)
			hash = (hash * 3 + code[i] - '0') & 0x0FFFFFFF;

		int	mod = 1;
		int	value = 0;
		for(int i = 0; i < digits; i++) {
			int	c = code[length++];
			if(c >= 'a')
				c = c - 'a' + 36;
			else if(c >= 'A')
				c = c - 'A' + 10;
			else
				c -= '0';
			value += c * mod;
			mod *= 62;
		}
		return (hash ^ key) % mod == value;
	}

	//------------------------------------------------------------------------
	public static bool ForceTrial(bool bForce = false)
	{
		m_Trial = true;
		return true;
	}

	//------------------------------------------------------------------------
	public static void EnableSteam(bool bSetAppId = false, uint appId = 0)
	{
		// Without an app id this marks the session as a Steam shop build and expects m_Steam
		// already set; with one it stores the app id.
		if(!bSetAppId) {
			GameUtils.IniConfig.SetValue("Intern", "Shop", true);
			GameUtils.IniConfig.SetValue("Intern", "Steam", true);
			GameUtils.IniConfig.SetValue("Intern", "ShopName", "Steam");
			NetworkHost.ClientKey = m_UserCode = "0steam";
			CAssert.Check(m_Steam, "SetSteam() should be called by CSteamEarlyInit first !");
		} else
			m_SteamAppIdNum = appId;

		// The first enabling exports the app id to the environment and creates the Steam manager
		// objects.
		if(!m_Steam) {
			Environment.SetEnvironmentVariable("SteamAppId", m_SteamAppIdNum.ToString());
			GameObject	steamObject = new GameObject("SteamManager");
			steamObject.AddComponent<SteamManager>();
			steamObject.AddComponent<SteamWorkshopManager>();
			SteamManager.m_ThisFileNeedToBeUpdatedByCheckingForTooDoubleDotInThePreviousVersion = true;
		}
		m_Steam = true;
	}

	//------------------------------------------------------------------------
	public static GameObject LoadModel(string modelName, ModelFolder folder = ModelFolder.Root, bool useFallback = true)
	{
		// The path is the folder prefix plus "Models/" plus the name, e.g. CourtFolder and "Net"
		// give "Courts/Models/Net". A missing model falls back to Models/Cube when useFallback is
		// set.
		GameObject	model = Resources.Load(m_ModelFolders[(int)folder] + "Models/" + modelName, typeof(GameObject)) as GameObject;
		if(model == null & useFallback) {
			Debug.LogWarningFormat("Can't find 3D model '{0}'", modelName);
			model = Resources.Load("Models/Cube", typeof(GameObject)) as GameObject;
		}
		return model;
	}

	//------------------------------------------------------------------------
	public static GameObject InstantiateModel(string modelName, ModelFolder folder = ModelFolder.Root)
	{
		GameObject	model = UnityEngine.Object.Instantiate(LoadModel(modelName, folder, true));
		// Instances survive scene loads, so callers destroy them themselves.
		GameObject.DontDestroyOnLoad(model);
		return model;
	}

	/// <summary>
	/// Starts at Starting and becomes None at the end of InitializeGame, which gates controller
	/// events and controller logging.
	/// </summary>
	public static InitStage	m_Initializing		= InitStage.Starting;
	public static float		m_ProcessFps		= 1.0f;
	public static XorShiftRandom	m_Random	= new XorShiftRandom();
	public static long		m_NbFrame			= 0;
	public static int		m_NbPlayer			= 1;
	/// <summary>
	/// One interface per slot; InitializeGame fills every slot before input is read.
	/// </summary>
	public static CTooInterface[]	m_pAttachedInput = new CTooInterface[es_MaxAttachedInterface];
	public static DemoMode	m_DemoMode		= DemoMode.Phase00;
	public static bool		m_Trial				= true;
	public static bool		m_ForcedTrial		= false;
	public static bool		m_LoadingScreen43	= true;
	public static bool		m_HasFocus			= true;
	public static bool		m_CanInitInterface	= true;
	public static NodeList	m_pTrackEntryStack	= new NodeList();
	public static ModFile	m_pDemoFile			= null;
	public static int		m_DemoRename		= -1;

	/// <summary>
	/// Pairs of entry name and default binding; the pair index is the button index used by the
	/// binding code.
	/// </summary>
	public static string[]	DftJoyIniString	= {	"Up",     "AnalogAxeNeg 2",
												"Down",   "AnalogAxePos 2",
												"Left",   "AnalogAxeNeg 1",
												"Right",  "AnalogAxePos 1",
												"MenuAction",  "Button 1",
												"MenuBack",  "Button 2",
												"MenuLower",  "Button 3",
												"Menu",  "Button 6"
											  };
	public static string[]	DftKeyIniString	= {	"Up",     "UpArrow",
												"Down",   "DownArrow",
												"Left",   "LeftArrow",
												"Right",  "RightArrow",
												"MenuAction",  "LeftAlt",
												"MenuBack",  "LeftControl",
												"MenuLower",  "x",
												"Menu",  "Return"
											  };

	public static string[]	m_pJoyIniString	= DftJoyIniString;
	public static string[]	m_pKeyIniString	= DftKeyIniString;

	public static uint		m_SteamAppIdNum = 10;
	public static string	m_TrialOverMenu	= "TrialOver.menu";
	public static string	m_UserName		= null;
	public static string	m_UserEmail		= null;
	public static string	m_UserCode		= null;
	public static string	m_pScreenshot	= null;
	public static int		m_DayLeft		= 0;
	public static bool		m_Steam			= false;
	public static int		m_NbInputButtons = 8;
	public static string[]	g_pDefaultMusicFolder = { "Game", "Win", "Lost", "Menu", "Menu_Ingame" };

	public static string[]	m_pKeyForbidList	= null;
	public static string	m_TrialCheckFile	= null;
	public static string	m_GameVersion		= "0";
	public static string		m_AlternateTextEntry = null;
	public static string		m_AlternateTextSection = null;
	public static string	m_GameName			= null;
	public static string   m_GameNameNoVersion	= string.Empty;
	public static string   m_GameNameShort		= string.Empty;
	public static string	m_GameUnityName		= string.Empty;
	public static string	m_pTrialAccount		= null;
	public static string	m_pInstallFolderFileCheck = null;
	public static uint		m_GameBuild			= 0;
	public static uint		m_GameSubBuild		= 0;
	/// <summary>
	/// m_pJoyIniString and m_pKeyIniString above point at these tables unless replaced.
	/// </summary>
	public static string	m_TrialCheckCode	= "//";

	// Misc
	public static readonly string	es_JoystickSection	= "JoyN";
	public static readonly string	es_KeyboardSection	= "KeysN";

	/// <summary>
	/// Maps Unity's system language and Steam's language code to the game's language name;
	/// GetLanguage scans it in order.
	/// </summary>
	private static readonly UnityLanguage[]	m_LanguagesList   = 
		{
			new UnityLanguage() { Unity = SystemLanguage.English,    Game = "English",    	Steam = "english"  },
			new UnityLanguage() { Unity = SystemLanguage.French,     Game = "Fran\u00E7ais", Steam = "french"  },
			new UnityLanguage() { Unity = SystemLanguage.German,     Game = "Deutsch",    	Steam = "german"  },
			new UnityLanguage() { Unity = SystemLanguage.Dutch,      Game = "Nederlands", 	Steam = "dutch"  },
			new UnityLanguage() { Unity = SystemLanguage.Polish,     Game = "Polski",		    Steam = "polish"  },
			new UnityLanguage() { Unity = SystemLanguage.SerboCroatian,   Game = "Croatian"		    },
			new UnityLanguage() { Unity = SystemLanguage.Spanish,    Game = "Espa\u00F1ol",	Steam = "spanish"  },
			new UnityLanguage() { Unity = SystemLanguage.Italian,    Game = "Italiano",   	Steam = "italian"  },
			new UnityLanguage() { Unity = SystemLanguage.Hungarian,  Game = "Magyar",    		Steam = "hungarian"  },
			new UnityLanguage() { Unity = SystemLanguage.Portuguese, Game = "Portugu\u00EAs-BR", Steam = "brazilian"  },
			new UnityLanguage() { Unity = SystemLanguage.Portuguese, Game = "Portugu\u00EAs-BR", Steam = "portuguese"  },
			new UnityLanguage() { Unity = SystemLanguage.Slovak,     Game = "Slovak"     	    },
			new UnityLanguage() { Unity = SystemLanguage.Romanian,   Game = "Romanian",	  	Steam = "romanian"  },
			new UnityLanguage() { Unity = SystemLanguage.Russian, 	 Game = "\u0420\u0443\u0441\u0441\u043A\u0438\u0439", 		Steam = "russian"  },
			new UnityLanguage() { Unity = SystemLanguage.ChineseSimplified,    Game = "\u7B80\u4F53\u4E2D\u6587",       Steam = "schinese"  },
			new UnityLanguage() { Unity = SystemLanguage.ChineseTraditional,   Game = "\u7E41\u9AD4\u4E2D\u6587", 	 Steam = "tchinese"  }
		};

	public static bool	m_Quitted					= false;	// Avoid to 'double-quit'
	public static int	m_DifficultyLevel			= -1;
	public static int	m_Difficulty3dLevel			= -1;
	private static float playTimeStart = 0;
	public static string m_BufferedSound			= null;
	public static string m_BufferedSoundSubPath		= null;
	public static CMenu[]	m_BufferedMenu			= new CMenu[5];

	/// <summary>
	/// Indexed by SoundId in PlaySound; the first four are menu sounds.
	/// </summary>
	internal static string[] soundNames			= {	"MenuIn", "MenuMove", "MenuOut", "MenuBuzz",									// Menu
														"Hit_Soft", "Hit_Medium", "Hit_Strong", "Bounce", "Fault", "Service_Soft", "Service_Medium", "Service_Strong", "Net",		// Tennis
														"Applause0", "Applause1", "Applause2", "Applause3", "Skid",												// Crowd Others
														"Score_0_15", "Score_0_30", "Score_0_40",																// Score
														"Score_15_0", "Score_15_15", "Score_15_30", "Score_15_40",												//
														"Score_30_0", "Score_30_15", "Score_30_30", "Score_30_40",												//
														"Score_40_0", "Score_40_15", "Score_40_30", "Score_40_40",												// Score
														"Score_Adv1", "Score_Adv2", "Score_Game1", "Score_Game2", "Score_Set1", "Score_Set2", "Score_Match1", "Score_Match2",	//
														"Score_1stService", "Score_2ndService", "Warning", "Crowd_Woho", "Crowd_Disappoint", "Crowd_Waha", "Grunt"				// Score Others
													};

	public static ulong m_KeyCrypt = 0;

	/// <summary>
	/// Indexed by ModelFolder to prefix model paths in LoadModel.
	/// </summary>
	private static readonly string[] m_ModelFolders = { "", "Menu/", "Courts/" };

	//------------------------------------------------------------------------
	public class IniSetting
	{
		/// <summary>
		/// A row applies only while the stored version is at most this value; a negative value on
		/// the next row ends the group.
		/// </summary>
		public int		Threshold;
		/// <summary>
		/// Non-null starts a new group and sets the entry; rows with null reuse the previous
		/// group's section and entry.
		/// </summary>
		public string	Section;
		public string	Entry;
		public string	DefaultValue;
		/// <summary>
		/// Takes the value from the secondary ini, and never adds an entry the user's file lacks.
		/// </summary>
		public bool		UseSecondaryIni;
	}

	//------------------------------------------------------------------------
	public class CIniEntry : ListNode
	{
		/// <summary>
		/// Names kept so RefreshTrackedEntries can rebind IniValue after the config changes.
		/// </summary>
		public string			SectionName;
		public string			EntryName;
		public IniFile.CEntry	IniValue;

		public CIniEntry()
		{
			IniValue = null;
		}

		public double GetDouble()
		{
			// Every getter returns 0, false or an empty string while unbound, and every setter
			// does nothing.
			if(IniValue == null)
				return 0.0;
			return IniValue.GetValueDouble(false);
		}

		public float GetFloat()
		{
			if(IniValue == null)
				return 0.0f;
			return IniValue.GetValueFloat();
		}

		public int GetInt()
		{
			if(IniValue == null)
				return 0;
			return IniValue.GetValueInt(true);
		}

		public bool GetBool()
		{
			if(IniValue == null)
				return false;
			return IniValue.GetValueBool();
		}

		public string GetString()
		{
			if(IniValue == null)
				return string.Empty;
			return IniValue.GetValueString("", false);
		}

		public void SetDouble(double value)
		{
			if(IniValue != null)
				IniValue.SetValue(value);
		}

		public void SetBool(bool value)
		{
			if(IniValue != null)
				IniValue.SetValue(value);
		}

		public void SetString(string value)
		{
			if(IniValue != null)
				IniValue.SetValue(value);
		}
	}

	/// <summary>
	/// Stage of startup held in m_Initializing.
	/// </summary>
	public enum InitStage
	{
		None = 0,
		Starting = 1,
		Loading = 2,
		Running = 3,
		Stopping = 4,
		Closed = 5,
	}

	private enum LoopPhase
	{
		Idle = 0,
		Busy = 1,
		Done = 2,
	}

	/// <summary>
	/// Values of [Display] Window as read by ApplyScreenMode.
	/// </summary>
	private enum WindowMode
	{
		Windowed = 0,
		BorderlessFullscreen = 1,
		ExclusiveFullscreen = 2,
	}

	/// <summary>
	/// One row of m_LanguagesList; rows without a Steam code leave it null.
	/// </summary>
	private struct UnityLanguage
	{
		public SystemLanguage	Unity;
		public string			Game;
		public string			Steam;
	}

	public enum ModelFolder
	{
		Root = 0,
		MenuFolder = 1,
		CourtFolder = 2,
	}
}
