// Stand-in for Steamworks.NET (namespace Steamworks): SteamAPI (client start, callback pump, shut down),
// Callback<T> and CallResult<T>.
// The Steam client is a sign-in and licence service and is not rebuilt here. The stand-in client "runs" once
// SteamAPI.Init is called: it keeps workshop subscriptions (read from disk, see SteamUGC.cs), stats and
// achievements (in memory, see SteamUserStats.cs), and queues callbacks that SteamAPI.RunCallbacks delivers.
// Every ownership and licence answer is a refusal (see SteamUser.cs).
// The app id is the one the client is started with: the SteamAppId environment variable, else the first line of
// steam_appid.txt in the working directory, else 0.
// Stand-in only: SteamAPI.ResetStandIn() clears all state (for tests).
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
	public static class SteamAPI
	{
		private static readonly object s_Lock = new object();
		private static readonly Queue<Action> s_Pending = new Queue<Action>();
		private static ulong s_NextCall = 1;

		internal static bool IsRunning { get; private set; }
		internal static uint AppId { get; private set; }

		/// <summary>Starts the client; succeeds (the stand-in client is always there).</summary>
		public static bool Init()
		{
			AppId = ReadAppId();
			IsRunning = true;
			return true;
		}

		public static void Shutdown()
		{
			IsRunning = false;
			lock (s_Lock)
				s_Pending.Clear();
			CallResultRegistry.Clear();
		}

		/// <summary>Delivers the callbacks and call results queued since the last call, in order.</summary>
		public static void RunCallbacks()
		{
			if (!IsRunning)
				return;
			List<Action> batch;
			lock (s_Lock)
			{
				batch = new List<Action>(s_Pending);
				s_Pending.Clear();
			}
			foreach (Action action in batch)
				action();
		}

		/// <summary>Stand-in only: stops the client and forgets every queued callback, stat, achievement and query.</summary>
		public static void ResetStandIn()
		{
			Shutdown();
			AppId = 0;
			SteamUserStats.Reset();
			SteamUGC.Reset();
		}

		//---------------------------------------------------------------------
		private static uint ReadAppId()
		{
			uint appId;
			string env = Environment.GetEnvironmentVariable("SteamAppId");
			if (env != null && uint.TryParse(env.Trim(), out appId))
				return appId;
			try
			{
				if (File.Exists("steam_appid.txt"))
				{
					string[] lines = File.ReadAllLines("steam_appid.txt");
					if (lines.Length > 0 && uint.TryParse(lines[0].Trim(), out appId))
						return appId;
				}
			}
			catch (IOException)
			{
			}
			return 0;
		}

		/// <summary>Queues a callback of type T for every live Callback&lt;T&gt;.</summary>
		internal static void Post<T>(T data) where T : struct
		{
			lock (s_Lock)
				s_Pending.Enqueue(() => Callback<T>.Dispatch(data));
		}

		/// <summary>Starts an asynchronous call whose result (data) is delivered to the CallResult set on it.</summary>
		internal static SteamAPICall_t PostCallResult<T>(T data) where T : struct
		{
			SteamAPICall_t call;
			lock (s_Lock)
			{
				call = new SteamAPICall_t(s_NextCall++);
				s_Pending.Enqueue(() => CallResultRegistry.Complete(call, data));
			}
			return call;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>Receives every callback of type T while the object is alive (the caller keeps a reference).</summary>
	public sealed class Callback<T> where T : struct
	{
		public delegate void DispatchDelegate(T param);

		private static readonly List<WeakReference<Callback<T>>> s_Live = new List<WeakReference<Callback<T>>>();
		private DispatchDelegate m_Func;

		public static Callback<T> Create(DispatchDelegate func)
		{
			Callback<T> callback = new Callback<T>();
			callback.m_Func = func;
			lock (s_Live)
				s_Live.Add(new WeakReference<Callback<T>>(callback));
			return callback;
		}

		internal static void Dispatch(T data)
		{
			List<Callback<T>> targets = new List<Callback<T>>();
			lock (s_Live)
			{
				for (int i = s_Live.Count - 1; i >= 0; i--)
				{
					Callback<T> callback;
					if (!s_Live[i].TryGetTarget(out callback) || callback.m_Func == null)
						s_Live.RemoveAt(i);
					else
						targets.Insert(0, callback);
				}
			}
			foreach (Callback<T> callback in targets)
				if (callback.m_Func != null)
					callback.m_Func(data);
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>Receives the result of one asynchronous call, named with Set.</summary>
	public sealed class CallResult<T> where T : struct
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private APIDispatchDelegate m_Func;
		private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

		public static CallResult<T> Create(APIDispatchDelegate func = null)
		{
			CallResult<T> result = new CallResult<T>();
			result.m_Func = func;
			return result;
		}

		/// <summary>Waits for the result of hAPICall (a previous wait is dropped); func, when given, replaces the handler.</summary>
		public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
		{
			if (func != null)
				m_Func = func;
			if (m_hAPICall != SteamAPICall_t.Invalid)
				CallResultRegistry.Remove(m_hAPICall);
			m_hAPICall = hAPICall;
			if (hAPICall != SteamAPICall_t.Invalid)
				CallResultRegistry.Add(hAPICall, this);
		}

		internal void Complete(SteamAPICall_t call, T data)
		{
			if (call != m_hAPICall)
				return;
			m_hAPICall = SteamAPICall_t.Invalid;
			if (m_Func != null)
				m_Func(data, false);
		}
	}

	//-------------------------------------------------------------------------
	internal static class CallResultRegistry
	{
		private static readonly Dictionary<SteamAPICall_t, object> s_Waiting = new Dictionary<SteamAPICall_t, object>();

		internal static void Add(SteamAPICall_t call, object callResult)
		{
			lock (s_Waiting)
				s_Waiting[call] = callResult;
		}

		internal static void Remove(SteamAPICall_t call)
		{
			lock (s_Waiting)
				s_Waiting.Remove(call);
		}

		internal static void Clear()
		{
			lock (s_Waiting)
				s_Waiting.Clear();
		}

		internal static void Complete<T>(SteamAPICall_t call, T data) where T : struct
		{
			object target;
			lock (s_Waiting)
			{
				if (!s_Waiting.TryGetValue(call, out target))
					return;
				s_Waiting.Remove(call);
			}
			CallResult<T> callResult = target as CallResult<T>;
			if (callResult != null)
				callResult.Complete(call, data);
		}
	}
}
