/*
 * Generates pseudo-random numbers from three 32-bit components, each advanced by a shift-xor-mask
 * step and combined by xor, in the manner of a combined Tausworthe generator. The masks and tail
 * shifts are static and are set only by Seed, so Seed must run on some instance before any draw;
 * until then they are zero and the steps give a different sequence. SaveState and
 * RestoreSavedState snapshot the three components, and the four serializers move all seven
 * instance fields in one fixed order.
 */
using UnityEngine;

public class XorShiftRandom {
	/// <summary>
	/// Seed sets these from widths 31, 29 and 28: MaskA 0xFFFFFFFE, MaskB 0xFFFFFFF8, MaskC
	/// 0xFFFFFFF0, and tail shifts 19, 25 and 11.
	/// </summary>
	public static uint MaskA, MaskB, MaskC;
	public static int TailShiftA, TailShiftB, TailShiftC;
	public static int XorShiftA = 13, XorShiftB = 2, XorShiftC = 3,
			MaskShiftA = 12, MaskShiftB = 4, MaskShiftC = 17;
	public uint StateA, StateB, StateC, SavedStateA, SavedStateB, SavedStateC;
	/// <summary>
	/// Counts draws; SaveState and RestoreSavedState leave it unchanged.
	/// </summary>
	public int Counter;
	
	public XorShiftRandom() {
		StateA = 390451501U;
		StateB = 613566701U;
		StateC = 858993401U;
		Counter = 0;
	}
	
	/// <summary>
	/// The order must match Load and ReadState: three live components, then three saved ones, then
	/// Counter.
	/// </summary>
	public int WriteState(ModFile file) {
		file.WriteUInt(StateA);
		file.WriteUInt(StateB);
		file.WriteUInt(StateC);
		file.WriteUInt(SavedStateA);
		file.WriteUInt(SavedStateB);
		file.WriteUInt(SavedStateC);
		file.WriteInt(Counter);
		return 0;
	}
	
	public void Load(ModFile file, int version) {
		StateA = file.ReadUInt();
		StateB = file.ReadUInt();
		StateC = file.ReadUInt();
		SavedStateA = file.ReadUInt();
		SavedStateB = file.ReadUInt();
		SavedStateC = file.ReadUInt();
		Counter = file.ReadInt();
	}
	
	public void ReadState(NetworkMessage message) {
		StateA = message.ReadUInt();
		StateB = message.ReadUInt();
		StateC = message.ReadUInt();
		SavedStateA = message.ReadUInt();
		SavedStateB = message.ReadUInt();
		SavedStateC = message.ReadUInt();
		Counter = message.ReadInt();
	}
	
	public void WriteStateTo(MessageWriter writer) {
		writer.PutUInt(StateA);
		writer.PutUInt(StateB);
		writer.PutUInt(StateC);
		writer.PutUInt(SavedStateA);
		writer.PutUInt(SavedStateB);
		writer.PutUInt(SavedStateC);
		writer.PutInt(Counter);
	}
	
	public void CopyFrom(XorShiftRandom other) {
		StateA = other.StateA;
		StateB = other.StateB;
		StateC = other.StateC;
		SavedStateA = other.SavedStateA;
		SavedStateB = other.SavedStateB;
		SavedStateC = other.SavedStateC;
		Counter = other.Counter;
	}
	
	public float NextFloat() {
		Counter++;
		// Each component is shifted left and xored with itself, its low TailShift bits are
		// dropped, and the result is xored with the masked state shifted up by MaskShift.
		uint shifted = (StateA << XorShiftA ^ StateA) >> TailShiftA;
		StateA = (StateA & MaskA) << MaskShiftA ^ shifted;
		shifted = (StateB << XorShiftB ^ StateB) >> TailShiftB;
		StateB = (StateB & MaskB) << MaskShiftB ^ shifted;
		shifted = (StateC << XorShiftC ^ StateC) >> TailShiftC;
		StateC = (StateC & MaskC) << MaskShiftC ^ shifted;
		shifted = StateA ^ StateB ^ StateC;
		// The top 22 bits (0..4194303) divided by 2^22 give a float in [0, 1); an all-ones xor
		// gives 4194303/4194304, about 0.99999976.
		return (shifted >> 10) / 4.194304e+06f;
	}
	
	/// <summary>
	/// Repeats the NextFloat step and returns the raw 32-bit xor instead of a float.
	/// </summary>
	public uint NextUInt() {
		Counter++;
		uint shifted = (StateA << XorShiftA ^ StateA) >> TailShiftA;
		StateA = (StateA & MaskA) << MaskShiftA ^ shifted;
		shifted = (StateB << XorShiftB ^ StateB) >> TailShiftB;
		StateB = (StateB & MaskB) << MaskShiftB ^ shifted;
		shifted = (StateC << XorShiftC ^ StateC) >> TailShiftC;
		StateC = (StateC & MaskC) << MaskShiftC ^ shifted;
		shifted = StateA ^ StateB ^ StateC;
		return shifted;
	}

	/// <summary>
	/// Floors a scaled draw, so a positive range gives 0..range-1; for example, range 6 with a draw
	/// of 0.999 gives 5.
	/// </summary>
	public int NextInt(int range)
		{return Mathf.FloorToInt(NextFloat() * range);}

	/// <summary>
	/// The magnitude is scale * u^e with e = log(limit/scale)/log(0.5), so u = 0.5 yields limit,
	/// which is therefore the median magnitude. For example, scale 1 and limit 0.25 give e = 2, so
	/// the magnitude is u squared. Each call uses two draws, one for the magnitude and one for the
	/// sign.
	/// </summary>
	public float NextPowerDistributed(float scale, float limit, float offset = 0f) {
		float exponent = Mathf.Log(limit / scale) / Mathf.Log(0.5f);
		float sample = NextFloat();
		float result = scale * Mathf.Pow(sample, exponent);
		if (NextFloat() < 0.5F) {
			result = -result;
		}
		return offset + result;
	}

	public float NextSymmetricPowerDistributed(float scale, float limit, float offset = 0f) {
		// Flips the sign again with a third draw, so each call advances Counter by three.
		float result = NextPowerDistributed(scale, limit, 0f);
		if (NextFloat() < 0.5F) {
			result = -result;
		}
		return offset + result;
	}

	public void Seed(uint seedA = 390451501U,
			uint seedB = 613566701U,
			uint seedC = 858993401U) {
		uint allBits = uint.MaxValue;
		int widthA = 31, widthB = 29, widthC = 28;
		TailShiftA = widthA - MaskShiftA;
		TailShiftB = widthB - MaskShiftB;
		TailShiftC = widthC - MaskShiftC;
		// Shift binds more loosely than subtraction, so this is allBits << (32 - widthA), which is
		// a shift by 1.
		MaskA = allBits << 32 - widthA;
		MaskB = allBits << 32 - widthB;
		MaskC = allBits << 32 - widthC;
		// Grows a small seed as s*2+1 until it exceeds 1 << TailShiftA. Seed 5 goes 11, 23, ...
		// and stops at 786431, the first value above 524288. The default seeds already exceed
		// every threshold.
		while (seedA <= 1 << TailShiftA) {
			seedA = (seedA << 1) + 1U;
		}
		while (seedB <= 1 << TailShiftB) {
			seedB = (seedB << 1) + 1U;
		}
		while (seedC <= 1 << TailShiftC) {
			seedC = (seedC << 1) + 1U;
		}

		CAssert.Check(seedA > 1 << TailShiftA, "");
		StateA = seedA;
		CAssert.Check(seedB > 1 << TailShiftB, "");
		StateB = seedB;
		CAssert.Check(seedC > 1 << TailShiftC, "");
		StateC = seedC;
	}

	/// <summary>
	/// Restores the components saved by the last SaveState. Counter is not rewound, so it still
	/// includes draws made since the save.
	/// </summary>
	public void RestoreSavedState() {
		StateA = SavedStateA;
		StateB = SavedStateB;
		StateC = SavedStateC;
	}

	public void SaveState() {
		SavedStateA = StateA;
		SavedStateB = StateB;
		SavedStateC = StateC;
	}
}
