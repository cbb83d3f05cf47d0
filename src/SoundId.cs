/// <summary>
/// Level00 to Level04 are 0 to 4; None is -1, so default(SoundId) is Level00, not None.
/// </summary>
public enum SoundId : int
{
	None = -1,
	Level00 = 0,
	Level01 = 1,
	Level02 = 2,
	Level03 = 3,
	Level04 = 4,
}
