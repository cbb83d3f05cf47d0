/// <summary>
/// Slot02 to Slot20 run 8 to 26 in order; Slot00 repeats Slot06 (12) and Slot01 repeats Slot15
/// (21).
/// </summary>
public enum KeyCodeRange : int
{
	Slot00 = 12,
	Slot01 = 21,
	Slot02 = 8,
	Slot03 = 9,
	Slot04 = 10,
	Slot05 = 11,
	Slot06 = 12,
	Slot07 = 13,
	Slot08 = 14,
	Slot09 = 15,
	Slot10 = 16,
	Slot11 = 17,
	Slot12 = 18,
	Slot13 = 19,
	Slot14 = 20,
	Slot15 = 21,
	Slot16 = 22,
	Slot17 = 23,
	Slot18 = 24,
	Slot19 = 25,
	Slot20 = 26,
}
