public enum TemplateMode : int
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
