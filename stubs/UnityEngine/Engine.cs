// Stand-in for part of the Unity engine: Application, Time, Screen, Cursor, QualitySettings, SystemInfo and Debug.
// Values come from the OS where that is easy; Debug writes to standard output; Application.Quit asks the host's
// frame loop (EngineLoop) to end; persistentDataPath comes from the environment variable GAMESYS_PERSISTENT_DATA,
// else the folder "PersistentData" under the working directory.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public static class Application
	{
		const string PersistentDataVariable = "GAMESYS_PERSISTENT_DATA";

		public static bool isPlaying { get { return true; } }
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;

		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable(PersistentDataVariable);
				if (string.IsNullOrEmpty(path))
					path = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
				path = Path.GetFullPath(path);
				Directory.CreateDirectory(path);
				return path.Replace('\\', '/');
			}
		}

		// The player writes its log to standard output here: there is no log file.
		public static string consoleLogPath { get { return ""; } }

		// The language of the user interface culture (an invariant culture counts as English).
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo c = CultureInfo.CurrentUICulture;
				switch (c.TwoLetterISOLanguageName)
				{
					case "iv":
					case "en": return SystemLanguage.English;
					case "fr": return SystemLanguage.French;
					case "de": return SystemLanguage.German;
					case "nl": return SystemLanguage.Dutch;
					case "pl": return SystemLanguage.Polish;
					case "es": return SystemLanguage.Spanish;
					case "it": return SystemLanguage.Italian;
					case "hu": return SystemLanguage.Hungarian;
					case "pt": return SystemLanguage.Portuguese;
					case "sk": return SystemLanguage.Slovak;
					case "ro": return SystemLanguage.Romanian;
					case "ru": return SystemLanguage.Russian;
					case "sr":
					case "hr":
					case "bs": return SystemLanguage.SerboCroatian;
					case "zh": return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
					default: return SystemLanguage.Unknown;
				}
			}
		}

		/// <summary>
		/// Ignores both arguments, so log lines never gain stack traces; in Unity this sets how
		/// much stack trace each message of that type carries.
		/// </summary>
		public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }

		public static void Quit() { EngineLoop.QuitRequested = true; }

		// No browser here: the URL is logged.
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

		internal static void ResetState()
		{
			runInBackground = false;
			targetFrameRate = -1;
		}
	}

	/// <summary>
	/// Lists only the languages mapped above, in its own order, so the numeric values differ from
	/// Unity's SystemLanguage, which has many more languages and starts with Afrikaans at 0.
	/// </summary>
	public enum SystemLanguage
	{
		ChineseSimplified, ChineseTraditional, Dutch, English, French, German, Hungarian, Italian, Polish, Portuguese,
		Romanian, Russian, SerboCroatian, Slovak, Spanish, Unknown
	}

	public enum LogType { Error, Assert, Warning, Log, Exception }

	public enum StackTraceLogType { None, ScriptOnly, Full }

	//---------------------------------------------------------------------------
	// Advanced by EngineLoop.RunFrame: by real elapsed time, or by EngineLoop.FixedFrameTime when set.
	public static class Time
	{
		static float s_Time, s_UnscaledTime, s_DeltaTime, s_UnscaledDeltaTime, s_FixedRealtime;
		static bool s_Fixed;

		public static float time { get { return s_Time; } }
		public static float unscaledTime { get { return s_UnscaledTime; } }
		public static float deltaTime { get { return s_DeltaTime; } }
		public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
		public static int frameCount { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;

		/// <summary>
		/// With a fixed step this gives the sum of the steps so far, not the wall clock that Unity
		/// reports.
		/// </summary>
		public static float realtimeSinceStartup { get { return s_Fixed ? s_FixedRealtime : (float)EngineLoop.RealClock; } }

		internal static void Advance(float dt, bool fixedStep)
		{
			s_Fixed = fixedStep;
			frameCount++;
			s_UnscaledDeltaTime = dt;
			s_DeltaTime = dt * timeScale;
			s_UnscaledTime += dt;
			s_Time += s_DeltaTime;
			s_FixedRealtime += dt;
		}

		internal static void ResetState()
		{
			s_Time = s_UnscaledTime = s_DeltaTime = s_UnscaledDeltaTime = s_FixedRealtime = 0f;
			s_Fixed = false;
			frameCount = 0;
			timeScale = 1f;
			fixedDeltaTime = 0.02f;
		}
	}

	//---------------------------------------------------------------------------
	public static class Screen
	{
		static readonly Resolution[] s_DefaultModes = { new Resolution(1280, 720, 60), new Resolution(1600, 900, 60), new Resolution(1920, 1080, 60), new Resolution(1920, 1080, 144) };
		static int s_RefreshRate = 60;

		public static int width { get; private set; } = 1280;
		public static int height { get; private set; } = 720;
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

		// The modes of the display: there is none here, so a plain list that tests may replace (the setter is not Unity's).
		public static Resolution[] resolutions { get; set; } = s_DefaultModes;
		public static Resolution currentResolution { get { return new Resolution(width, height, s_RefreshRate); } }

		/// <summary>
		/// Takes effect at once and the sizes are not checked, whereas Unity applies a change only
		/// when the current frame ends.
		/// </summary>
		public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreenMode = fullscreenMode;
			s_RefreshRate = preferredRefreshRate > 0 ? preferredRefreshRate : 60;
		}

		internal static void ResetState()
		{
			width = 1280;
			height = 720;
			fullScreenMode = FullScreenMode.Windowed;
			resolutions = s_DefaultModes;
			s_RefreshRate = 60;
		}
	}

	public struct Resolution
	{
		public int width;
		public int height;
		public int refreshRate;

		public Resolution(int width, int height, int refreshRate)
		{
			this.width = width;
			this.height = height;
			this.refreshRate = refreshRate;
		}

		public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
	}

	public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

	//---------------------------------------------------------------------------
	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }

		internal static void ResetState()
		{
			visible = true;
			lockState = CursorLockMode.None;
		}
	}

	public enum CursorLockMode { None, Locked, Confined }

	//---------------------------------------------------------------------------
	public static class QualitySettings
	{
		static int s_Level = 3;

		public static float shadowDistance { get; set; } = 150f;
		public static int vSyncCount { get; set; } = 1;
		public static int maxQueuedFrames { get; set; } = 2;

		public static int GetQualityLevel() { return s_Level; }
		public static void SetQualityLevel(int index) { s_Level = Math.Max(0, Math.Min(5, index)); }

		internal static void ResetState()
		{
			s_Level = 3;
			shadowDistance = 150f;
			vSyncCount = 1;
			maxQueuedFrames = 2;
		}
	}

	//---------------------------------------------------------------------------
	// The machine as the OS reports it; no graphics device here.
	public static class SystemInfo
	{
		public static string deviceModel { get { return Environment.MachineName; } }
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		/// <summary>
		/// Gives the process architecture name (such as X64), not the processor model name that
		/// Unity gives; processorFrequency below is a fixed 0, not a speed in MHz.
		/// </summary>
		public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
		public static int processorFrequency { get { return 0; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static int graphicsShaderLevel { get { return 0; } }
	}

	//---------------------------------------------------------------------------
	// Writes to standard output, each message as given.
	public static class Debug
	{
		static readonly object s_Lock = new object();

		static void Write(object message)
		{
			lock (s_Lock)
				Console.Out.WriteLine(message != null ? message.ToString() : "Null");
		}

		public static void Log(object message) { Write(message); }
		public static void LogWarning(object message) { Write(message); }
		public static void LogError(object message) { Write(message); }
		public static void LogFormat(string format, params object[] args) { Write(string.Format(format, args)); }
		public static void LogWarningFormat(string format, params object[] args) { Write(string.Format(format, args)); }
		public static void LogErrorFormat(string format, params object[] args) { Write(string.Format(format, args)); }
	}
}

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType { Null = 4 }
}
