// Stand-in for part of the Unity engine: SceneManager, which records the scene asked for (no scene content is
// loaded here), and Analytics / DataPrivacy, plain switches without any network.
using System;

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public static class SceneManager
	{
		static string s_Active = "";

		public static Scene GetActiveScene() { return new Scene { name = s_Active }; }

		public static void LoadScene(string sceneName)
		{
			Debug.Log("SceneManager.LoadScene: " + sceneName);
			s_Active = sceneName;
		}

		internal static void ResetState() { s_Active = ""; }
	}
}

namespace UnityEngine.Analytics
{
	public static class Analytics
	{
		public static bool deviceStatsEnabled { get; set; }
	}

	// No analytics service here: fetching the privacy page fails at once.
	public static class DataPrivacy
	{
		public static void FetchPrivacyUrl(Action<string> success, Action<string> failure = null)
		{
			if (failure != null)
				failure("No analytics service");
			else
				Debug.LogWarning("DataPrivacy: no analytics service");
		}
	}
}
