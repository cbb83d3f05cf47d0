/// <summary>
/// Option01 and Option02 both equal 4, so they cannot be separate case labels in one switch.
/// </summary>
public enum BufferSizeOption : int
{
	Option00 = 2,
	Option01 = 4,
	Option02 = 4,
	Option03 = 100,
	Option04 = 3,
	Option05 = 6000,
	Option06 = 256,
}
