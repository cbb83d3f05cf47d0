/// <summary>
/// Virtual screen of a menu: Mode00 FullScreen (4:3), Mode01 WideScreen (16:9), Mode02 FitScreen.
/// </summary>
public enum ScreenMode : int
{
	Mode00 = 0,
	Mode01 = 1,
	Mode02 = 2,
	/// <summary>
	/// Count is 3; AliasMode01 below shares value 1 and is not counted.
	/// </summary>
	Count = 3,
	AliasMode01 = 1,
}
