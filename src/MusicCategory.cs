/// <summary>
/// Selects a music playlist: by default State00 to State04 are the sections [Game] [Win] [Lost] [Menu]
/// [Menu_Ingame] of Music.ini (GameSystem.g_pDefaultMusicFolder).
/// </summary>
public enum MusicCategory : int
{
	/// <summary>
	/// Invalid and Unknown are negative so checks for zero or above select only the real states.
	/// </summary>
	Invalid = -2,
	Unknown = -1,
	State00 = 0,
	State01 = 1,
	State02 = 2,
	State03 = 3,
	State04 = 4,
	State05 = 5,
}
