public enum ItemSlot : int
{
	/// <summary>
	/// Unset is -1 so it never collides with a real slot index.
	/// </summary>
	Unset = -1,
	Frame00 = 0,
	Frame01 = 1,
	Frame02 = 2,
	Frame03 = 3,
	Frame04 = 4,
	Frame05 = 5,
	Frame06 = 6,
}
