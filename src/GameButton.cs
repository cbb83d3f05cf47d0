/// <summary>
/// Several names share values, such as Mode00 and Mode09 at 4, so one switch cannot list both as
/// cases.
/// </summary>
public enum GameButton : int
{
	Mode00 = 4,
	Mode01 = 6,
	Mode02 = 8,
	Mode03 = 7,
	Mode04 = 3,
	Mode05 = 0,
	Mode06 = 1,
	Mode07 = 2,
	Mode08 = 3,
	Mode09 = 4,
	Mode10 = 5,
	Mode11 = 6,
	Mode12 = 7,
	Mode13 = 8,
}
