public enum CursorMode : int
{
	/// <summary>
	/// Declared out of order, but values still cover 0 to 4 without gaps.
	/// </summary>
	Item04 = 4,
	Item01 = 1,
	Item02 = 2,
	Item00 = 0,
	Item03 = 3,
}
