using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// HTTP GET requests run as coroutines on GameUtils.CoroutineRunner. The returned Coroutine can be
/// waited on with "yield return" or left to run; the callback gets the finished request, failed or not.
/// </summary>
public static class WebHelper
{
	public delegate void RequestCallback(UnityWebRequest request);

	// Requests that must finish even while the session closes (counted by the caller).
	public static int PendingRequests;

//----------------------------------------------------------------------------
	// Appends the parameters as a query ("?" first, then "&"), sends the request and calls the
	// callback (if any) once it ends. The request stays readable after the callback unless
	// disposeAfterCallback is set.
	public static Coroutine Get(string url, RequestCallback callback, QueryParameter[] parameters, bool disposeAfterCallback)
	{
		if(parameters != null)
		{
			for(int i = 0; i < parameters.Length; i++)
				url = NetworkHost.AppendQueryParam(url, parameters[i], url.IndexOf('?') < 0);
		}
		return GameUtils.StartRoutine(GetRoutine(url, callback, disposeAfterCallback));
	}

//----------------------------------------------------------------------------
	// Sends a request the caller built and waits until it is done.
	public static Coroutine Send(UnityWebRequest request)
	{
		return GameUtils.StartRoutine(SendRoutine(request));
	}

//----------------------------------------------------------------------------
	public static bool HasError(UnityWebRequest request)
	{
		return request == null || request.result != UnityWebRequest.Result.Success;
	}

//----------------------------------------------------------------------------
	private static IEnumerator GetRoutine(string url, RequestCallback callback, bool disposeAfterCallback)
	{
		UnityWebRequest request = UnityWebRequest.Get(url);
		yield return SendRoutine(request);
		if(callback != null)
			callback(request);
		if(disposeAfterCallback)
			request.Dispose();
	}

//----------------------------------------------------------------------------
	private static IEnumerator SendRoutine(UnityWebRequest request)
	{
		request.SendWebRequest();
		while(!request.isDone)
			yield return null;
		if(HasError(request))
			Debug.LogWarningFormat("[Web] {0} failed: {1}\n", request.url, request.error);
	}
}
