public enum ConnectionState2 : int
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
