/// <summary>
/// Twenty stats numbered 0 to 19; Count is 20, the number of stats, so it can size per-stat arrays
/// or bound loops.
/// </summary>
[OPS.Obfuscator.Attribute.DoNotRename]
public enum EAchievementStat : int
{
	Stat00 = 0,
	Stat01 = 1,
	Stat02 = 2,
	Stat03 = 3,
	Stat04 = 4,
	Stat05 = 5,
	Stat06 = 6,
	Stat07 = 7,
	Stat08 = 8,
	Stat09 = 9,
	Stat10 = 10,
	Stat11 = 11,
	Stat12 = 12,
	Stat13 = 13,
	Stat14 = 14,
	Stat15 = 15,
	Stat16 = 16,
	Stat17 = 17,
	Stat18 = 18,
	Stat19 = 19,
	Count = 20,
}
