/// <summary>
/// Three formats numbered 0 to 2; an unassigned field holds Kind00.
/// </summary>
public enum QueryValueFormat : int
{
	Kind00 = 0,
	Kind01 = 1,
	Kind02 = 2,
}
