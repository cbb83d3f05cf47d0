/// <summary>
/// Six ids numbered 0 to 5; Count equals 6, the number of ids before it.
/// </summary>
public enum LoopId : int
{
	Step00 = 0,
	Step01 = 1,
	Step02 = 2,
	Step03 = 3,
	Step04 = 4,
	Step05 = 5,
	Count = 6,
}
