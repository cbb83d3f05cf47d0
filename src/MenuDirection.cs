/// <summary>
/// Five contiguous roles numbered 0 to 4; default(MenuDirection) is Role00.
/// </summary>
public enum MenuDirection : int
{
	Role00 = 0,
	Role01 = 1,
	Role02 = 2,
	Role03 = 3,
	Role04 = 4,
}
