/*
 * Keeps a fixed number of loaded images keyed by name. A hit bumps the entry's LastUsed; a miss
 * releases the entry with the lowest LastUsed and loads into it. Release frees all entries and
 * drops the array, so Load cannot follow it.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectCache
{
	public class CacheEntry
	{
		public Image Resource;
		public string Key;
		public int LastUsed;
	}

	public CacheEntry[] Entries;

	public int AccessCounter;

	public ObjectCache(int size = 6)
	{
		Entries = ArrayExtensions.CreateCacheEntries(size);
	}

	public void Release()
	{
		if (Entries != null)
		{
			for (int i = 0; i < Entries.Length; i++)
			{
				Entries[i].Resource?.Release();
			}
			Entries = null;
		}
	}

	public Image Load(string name, bool isScript)
	{
		int oldest = 0;
		for (int i = 0; i < Entries.Length; i++)
		{
			CacheEntry entry = Entries[i];
			if (entry.Key == name)
			{
				entry.LastUsed = ++AccessCounter;
				return entry.Resource;
			}
			// The strict comparison keeps the earliest entry on ties.
			if (entry.LastUsed < Entries[oldest].LastUsed)
			{
				oldest = i;
			}
		}
		CacheEntry target = Entries[oldest];
		target.Resource?.Release();
		target.Resource = Image.GetOrCreate(name, isScript, false);
		target.Key = name;
		target.LastUsed = ++AccessCounter;
		return target.Resource;
	}
}
