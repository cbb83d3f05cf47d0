/// <summary>
/// Four contiguous phases numbered 0 to 3; default(DemoMode) is Phase00.
/// </summary>
public enum DemoMode : int
{
	Phase00 = 0,
	Phase01 = 1,
	Phase02 = 2,
	Phase03 = 3,
}
