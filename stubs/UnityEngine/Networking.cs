// Stand-in for part of the Unity engine: UnityWebRequest, handed on to System.Net.Http.HttpClient.
// SendWebRequest starts the HTTP call in the background; isDone turns true when it ends (a coroutine can wait for it
// or yield the returned operation); result, error and downloadHandler then hold the outcome.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	//---------------------------------------------------------------------------
	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

		static readonly HttpClient s_Client = new HttpClient();

		readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
		Task m_Task;
		volatile bool m_Done;
		Result m_Result = Result.InProgress;
		string m_Error;

		public string url { get; set; }
		public DownloadHandler downloadHandler { get; set; }

		public bool isDone { get { return m_Done; } }
		public Result result { get { return m_Result; } }
		public string error { get { return m_Error; } }

		public static UnityWebRequest Get(string uri)
		{
			return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandler() };
		}

		/// <summary>
		/// A second call here reuses the running request and returns a new operation for it, unlike
		/// Unity, which throws InvalidOperationException when a request is sent again.
		/// </summary>
		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			if (m_Task == null)
				m_Task = Run();
			return new UnityWebRequestAsyncOperation(this);
		}

		async Task Run()
		{
			try
			{
				using (HttpResponseMessage response = await s_Client.GetAsync(url, m_Cancel.Token).ConfigureAwait(false))
				{
					byte[] body = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token).ConfigureAwait(false);
					if (downloadHandler != null)
						downloadHandler.m_Data = body;
					if (response.IsSuccessStatusCode)
						m_Result = Result.Success;
					else
					{
						m_Error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
						m_Result = Result.ProtocolError;
					}
				}
			}
			catch (Exception e)
			{
				m_Error = e is OperationCanceledException ? "Request aborted" : (e.InnerException ?? e).Message;
				m_Result = Result.ConnectionError;
			}
			m_Done = true;
		}

		// Form-style escaping (space as '+').
		public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }

		public void Dispose()
		{
			if (!m_Done)
				m_Cancel.Cancel();
		}
	}

	//---------------------------------------------------------------------------
	public class DownloadHandler
	{
		internal volatile byte[] m_Data = new byte[0];

		/// <summary>
		/// This stub always decodes as UTF-8, unlike Unity, which takes the charset from the
		/// Content-Type header when it has one.
		/// </summary>
		public string text { get { return System.Text.Encoding.UTF8.GetString(m_Data); } }
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		readonly UnityWebRequest m_Request;

		internal UnityWebRequestAsyncOperation(UnityWebRequest request) { m_Request = request; }

		public override bool isDone { get { return m_Request.isDone; } }
	}
}
