/// <summary>
/// Nine contiguous ids, Step00 = 0 through Step08 = 8; the default is Step00.
/// </summary>
public enum InputInterfaceId : int
{
	Step00 = 0,
	Step01 = 1,
	Step02 = 2,
	Step03 = 3,
	Step04 = 4,
	Step05 = 5,
	Step06 = 6,
	Step07 = 7,
	Step08 = 8,
}
