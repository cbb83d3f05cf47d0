/// <summary>
/// Three sizes numbered 0 to 2; Count is 3 and can bound loops over them.
/// </summary>
public enum GuiFontSize : int
{
	Stage00 = 0,
	Stage01 = 1,
	Stage02 = 2,
	Count = 3,
}
