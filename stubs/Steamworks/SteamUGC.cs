// Stand-in for Steamworks.NET (namespace Steamworks): SteamUGC, the Steam Workshop subscriptions of the local user.
// Subscribed items are read from the folder named by the GAMESYS_STEAM_WORKSHOP environment variable: each
// sub-folder whose name is a number is one subscribed, installed item with that id, and its files are the
// installed content. An optional "item.txt" in it holds the title on its first line, then the description lines;
// a line "tag: Key=Value" there is a key-value tag instead of description. Without item.txt the title is the
// folder name, the description empty and there are no tags. Nothing is ever downloading or out of date.
// Needs the client running (SteamAPI.Init); the query result arrives through SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
	public static class SteamUGC
	{
		private class Item
		{
			public ulong Id;
			public string Folder;
			public string Title;
			public string Description;
			public List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
		}

		private class Query
		{
			public PublishedFileId_t[] Ids;
			public bool ReturnKeyValueTags;
		}

		private static readonly object s_Lock = new object();
		private static readonly Dictionary<UGCQueryHandle_t, Query> s_Queries = new Dictionary<UGCQueryHandle_t, Query>();
		private static ulong s_NextQuery = 1;

		internal static void Reset()
		{
			lock (s_Lock)
				s_Queries.Clear();
		}

		//---------------------------------------------------------------------
		/// <summary>The subscribed items on disk, by ascending id.</summary>
		private static List<Item> ReadItems()
		{
			List<Item> items = new List<Item>();
			string root = Environment.GetEnvironmentVariable("GAMESYS_STEAM_WORKSHOP");
			if (!SteamAPI.IsRunning || string.IsNullOrEmpty(root) || !Directory.Exists(root))
				return items;
			foreach (string dir in Directory.GetDirectories(root))
			{
				ulong id;
				if (!ulong.TryParse(Path.GetFileName(dir), out id) || id == 0)
					continue;
				Item item = new Item();
				item.Id = id;
				item.Folder = Path.GetFullPath(dir);
				item.Title = Path.GetFileName(dir);
				item.Description = "";
				items.Add(item);
			}
			items.Sort((a, b) => a.Id.CompareTo(b.Id));
			return items;
		}

		private static Item FindItem(PublishedFileId_t id)
		{
			foreach (Item item in ReadItems())
				if (item.Id == id.m_PublishedFileId)
					return item;
			return null;
		}

		/// <summary>Fills title, description and tags from item.txt when the item has one.</summary>
		private static void ReadDetails(Item item)
		{
			string file = Path.Combine(item.Folder, "item.txt");
			if (!File.Exists(file))
				return;
			string[] lines = File.ReadAllLines(file);
			if (lines.Length == 0)
				return;
			item.Title = lines[0].Trim();
			List<string> description = new List<string>();
			for (int i = 1; i < lines.Length; i++)
			{
				string line = lines[i];
				if (line.StartsWith("tag:", StringComparison.Ordinal))
				{
					string tag = line.Substring(4).Trim();
					int eq = tag.IndexOf('=');
					if (eq > 0)
						item.Tags.Add(new KeyValuePair<string, string>(tag.Substring(0, eq).Trim(), tag.Substring(eq + 1).Trim()));
				}
				else
					description.Add(line);
			}
			item.Description = string.Join("\n", description).Trim();
		}

		/// <summary>Cuts text to a buffer of cch characters, the last one being the terminator.</summary>
		private static string Fit(string text, uint cch)
		{
			if (text == null)
				return null;
			if (cch == 0)
				return "";
			return text.Length > cch - 1 ? text.Substring(0, (int)cch - 1) : text;
		}

		//---------------------------------------------------------------------
		public static uint GetNumSubscribedItems()
		{
			return (uint)ReadItems().Count;
		}

		/// <summary>Writes up to cMaxEntries subscribed ids; returns how many were written.</summary>
		public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
		{
			List<Item> items = ReadItems();
			uint count = (uint)Math.Min(items.Count, Math.Min(cMaxEntries, (uint)pvecPublishedFileID.Length));
			for (int i = 0; i < count; i++)
				pvecPublishedFileID[i] = new PublishedFileId_t(items[i].Id);
			return count;
		}

		/// <summary>Subscribed | Installed for an item on disk, else None.</summary>
		public static uint GetItemState(PublishedFileId_t nPublishedFileID)
		{
			if (FindItem(nPublishedFileID) == null)
				return (uint)EItemState.k_EItemStateNone;
			return (uint)(EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled);
		}

		/// <summary>Size on disk, install folder (at most cchFolderSize - 1 characters) and time (Unix seconds) of an item.</summary>
		public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
		{
			punSizeOnDisk = 0;
			pchFolder = null;
			punTimeStamp = 0;
			Item item = FindItem(nPublishedFileID);
			if (item == null)
				return false;
			foreach (string file in Directory.GetFiles(item.Folder, "*", SearchOption.AllDirectories))
				punSizeOnDisk += (ulong)new FileInfo(file).Length;
			pchFolder = Fit(item.Folder, cchFolderSize);
			long seconds = new DateTimeOffset(Directory.GetLastWriteTimeUtc(item.Folder)).ToUnixTimeSeconds();
			punTimeStamp = seconds > 0 && seconds <= uint.MaxValue ? (uint)seconds : 0;
			return true;
		}

		/// <summary>Installed items are fully downloaded: downloaded = total = size on disk.</summary>
		public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
		{
			punBytesDownloaded = punBytesTotal = 0;
			ulong size;
			string folder;
			uint timeStamp;
			if (!GetItemInstallInfo(nPublishedFileID, out size, out folder, 4096, out timeStamp))
				return false;
			punBytesDownloaded = punBytesTotal = size;
			return true;
		}

		//---------------------------------------------------------------------
		public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
		{
			if (!SteamAPI.IsRunning || pvecPublishedFileID == null)
				return UGCQueryHandle_t.Invalid;
			Query query = new Query();
			query.Ids = new PublishedFileId_t[Math.Min(unNumPublishedFileIDs, (uint)pvecPublishedFileID.Length)];
			Array.Copy(pvecPublishedFileID, query.Ids, query.Ids.Length);
			lock (s_Lock)
			{
				UGCQueryHandle_t handle = new UGCQueryHandle_t(s_NextQuery++);
				s_Queries[handle] = query;
				return handle;
			}
		}

		private static Query FindQuery(UGCQueryHandle_t handle)
		{
			Query query;
			lock (s_Lock)
				s_Queries.TryGetValue(handle, out query);
			return query;
		}

		public static bool SetReturnKeyValueTags(UGCQueryHandle_t handle, bool bReturnKeyValueTags)
		{
			Query query = FindQuery(handle);
			if (query == null)
				return false;
			query.ReturnKeyValueTags = bReturnKeyValueTags;
			return true;
		}

		/// <summary>Sends the query; its SteamUGCQueryCompleted_t comes with the next SteamAPI.RunCallbacks.</summary>
		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
		{
			Query query = FindQuery(handle);
			if (query == null || !SteamAPI.IsRunning)
				return SteamAPICall_t.Invalid;
			SteamUGCQueryCompleted_t completed = new SteamUGCQueryCompleted_t();
			completed.m_handle = handle;
			completed.m_eResult = EResult.k_EResultOK;
			completed.m_unNumResultsReturned = (uint)query.Ids.Length;
			completed.m_unTotalMatchingResults = (uint)query.Ids.Length;
			return SteamAPI.PostCallResult(completed);
		}

		private static Item QueryItem(UGCQueryHandle_t handle, uint index)
		{
			Query query = FindQuery(handle);
			if (query == null || index >= query.Ids.Length)
				return null;
			Item item = FindItem(query.Ids[index]);
			if (item != null)
				ReadDetails(item);
			return item;
		}

		/// <summary>Title and description of the index-th item of a completed query; false for an item not subscribed.</summary>
		public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
		{
			pDetails = new SteamUGCDetails_t();
			Item item = QueryItem(handle, index);
			if (item == null)
				return false;
			pDetails.m_nPublishedFileId = new PublishedFileId_t(item.Id);
			pDetails.m_eResult = EResult.k_EResultOK;
			pDetails.m_rgchTitle = item.Title;
			pDetails.m_rgchDescription = item.Description;
			return true;
		}

		/// <summary>Number of key-value tags of the index-th item (0 unless the query asked for them).</summary>
		public static uint GetQueryUGCNumKeyValueTags(UGCQueryHandle_t handle, uint index)
		{
			Query query = FindQuery(handle);
			if (query == null || !query.ReturnKeyValueTags)
				return 0;
			Item item = QueryItem(handle, index);
			return item == null ? 0 : (uint)item.Tags.Count;
		}

		/// <summary>One key-value tag, key and value cut to their buffer sizes (cch - 1 characters).</summary>
		public static bool GetQueryUGCKeyValueTag(UGCQueryHandle_t handle, uint index, uint keyValueTagIndex, out string pchKey, uint cchKeySize, out string pchValue, uint cchValueSize)
		{
			pchKey = pchValue = null;
			Query query = FindQuery(handle);
			if (query == null || !query.ReturnKeyValueTags)
				return false;
			Item item = QueryItem(handle, index);
			if (item == null || keyValueTagIndex >= item.Tags.Count)
				return false;
			pchKey = Fit(item.Tags[(int)keyValueTagIndex].Key, cchKeySize);
			pchValue = Fit(item.Tags[(int)keyValueTagIndex].Value, cchValueSize);
			return true;
		}

		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
		{
			lock (s_Lock)
				return s_Queries.Remove(handle);
		}
	}
}
