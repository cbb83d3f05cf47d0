/// <summary>
/// Two states, 0 and 1; default(ToggleState) is Flag00.
/// </summary>
public enum ToggleState : int
{
	Flag00 = 0,
	Flag01 = 1,
}
