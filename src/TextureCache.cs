/*
 * Keeps a fixed number of loaded textures keyed by name, evicting the least recently used on a
 * miss. Each slot records whether its texture came from an asset, so GameUtils.Free releases it
 * the matching way. Load cannot follow Release, which drops the array.
 */
using UnityEngine;

public class TextureCache
{
	public class CacheSlot
	{
		public Texture2D Texture;
		public string Key;
		public int LastUsed;
		public bool IsAsset;
	}

	public CacheSlot[] Entries;

	public int AccessCounter;

	public TextureCache(int size = 6)
	{
		Entries = ArrayExtensions.NewArray<CacheSlot>(size, true);
	}

	public void Release()
	{
		if (Entries != null)
		{
			for (int i = 0; i < Entries.Length; i++)
			{
				CacheSlot slot = Entries[i];
				GameUtils.Free(ref slot.Texture, slot.IsAsset);
			}
			Entries = null;
		}
	}

	public Texture2D Load(string name, bool isReadBack)
	{
		int oldest = 0;
		for (int i = 0; i < Entries.Length; i++)
		{
			CacheSlot slot = Entries[i];
			if (slot.Key == name)
			{
				slot.LastUsed = ++AccessCounter;
				return slot.Texture;
			}
			// The strict comparison keeps the earliest slot on ties.
			if (slot.LastUsed < Entries[oldest].LastUsed)
			{
				oldest = i;
			}
		}
		CacheSlot target = Entries[oldest];
		// The old texture is freed with its stored IsAsset flag before the slot is reused.
		GameUtils.Free(ref target.Texture, target.IsAsset);
		target.Texture = ModFile.LoadTexture(name, isReadBack, false, true, false);
		// Read right after the load it describes.
		target.IsAsset = ModFile.LastTextureIsAsset;
		target.Key = name;
		target.LastUsed = ++AccessCounter;
		return target.Texture;
	}
}
