/// <summary>
/// Error00 is 0 and Error01 is 1; the other three codes are negative.
/// </summary>
public enum ErrorCode : int
{
	Error00 = 0,
	Error01 = 1,
	Error02 = -10000,
	Error03 = -741,
	Error04 = -371,
}
