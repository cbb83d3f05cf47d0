/*
 * Reads and writes little-endian shorts, bytes, signed bytes, bools, scaled Vector3s and
 * quaternions in a byte array. Each access goes through AdjustOffset, which adds a static base
 * offset. In sequential mode it also adds a static cursor that moves forward by each value's size
 * while the same relative offset is passed again. The cursor lives in static fields that every
 * instance shares, so sequential access to two buffers moves one cursor. ResetBase starts a new
 * record, and the At methods bypass the cursor.
 */
using UnityEngine;

public class BinaryBuffer {
	/// <summary>
	/// Static cursor: BaseOffset is the absolute start of the current record, LastOffset is the
	/// absolute position that sequential counting started from, and RepeatCount is the number of
	/// bytes consumed since then.
	/// </summary>
	public static int BaseOffset, RepeatCount, LastOffset;
	public byte[] Data;
	private const float ShortScale = 0x7FFF;
	private const float InverseShortScale = (float) 1.0 / BinaryBuffer.ShortScale;
	
	public BinaryBuffer(int size) {
		Data = new byte[size];
	}
	
	public BinaryBuffer(byte[] data) {
		Data = data;
	}
	
	public static void ResetBase(int offset) {
		BaseOffset = offset;
		RepeatCount = 0;
		LastOffset = offset;
	}
	
	/// <summary>
	/// Makes the next sequential access at relative offset 0 resume count bytes past BaseOffset, so
	/// SetLastOffset(6) followed by ReadByte() reads BaseOffset+6.
	/// </summary>
	public static void SetLastOffset(int count) {
		LastOffset = BaseOffset;
		RepeatCount = count;
	}
	
	/// <summary>
	/// After ResetBase(10), three ReadShort(0) calls land on 10, 12 and 14, because each repeat of
	/// the same position adds RepeatCount. A following ReadShort(8) resets the cursor and reads at
	/// 18. Non-sequential calls return BaseOffset plus offset and leave the cursor untouched.
	/// </summary>
	public static int AdjustOffset(int offset, bool sequential, int size = 0) {
		offset += BaseOffset;
		if (sequential) {
			if (offset != LastOffset) {
				RepeatCount = 0;
				LastOffset = offset;
			} else {
				offset += RepeatCount;
			}
			RepeatCount += size;
		}
		return offset;
	}

	public short ReadShort(int offset = 0, bool sequential = true) {
		offset = AdjustOffset(offset, sequential, 2);
		// The low byte comes first, and the sum is cast to short, so the bytes FF FF read as -1.
		return (short) (Data[offset] + (Data[offset + 1] << 8));
	}

	public short ReadShortAt(int offset, int index) {
		return ReadShort(offset + index * 2, false);
	}

	public void WriteShort(int value, int offset = 0,
			bool sequential = true) {
		offset = AdjustOffset(offset, sequential, 2);
		// Only the low 16 bits of value are stored.
		Data[offset] = (byte) (value);
		Data[offset + 1] = (byte) (value >> 8);
	}

	public void WriteShortAt(int value, int offset, int index) {
		WriteShort(value, offset + index * 2, false);
	}

	/// <summary>
	/// Scale maps units to shorts, and the cast truncates the fraction. ReadVector3 also multiplies
	/// by its scale, so reading needs the reciprocal: 1.234 written with scale 100 is stored as 123
	/// and reads back as 1.23 with scale 0.01.
	/// </summary>
	public void WriteVector3(Vector3 value, float scale, int offset = 0,
			bool sequential = true) {
		value *= scale;
		WriteShort((short) (value.x), offset, sequential);
		WriteShort((short) (value.y), offset, sequential);
		WriteShort((short) (value.z), offset, sequential);
	}

	public Vector3 ReadVector3(float scale, int offset = 0,
			bool sequential = true) {
		// C# evaluates arguments left to right, so x, y and z are read in the order WriteVector3
		// wrote them.
		return new Vector3(ReadShort(offset, sequential), ReadShort(offset, sequential),
				ReadShort(offset, sequential)) * scale;
	}

	public void WriteQuaternion(Quaternion value, int offset = 0,
			bool sequential = true) {
		// Components in -1..1 map to -32767..32767. For example, 0.5 becomes 16383 after
		// truncation and reads back as about 0.49998.
		WriteShort((short) (value.x * BinaryBuffer.ShortScale), offset, sequential);
		WriteShort((short) (value.y * BinaryBuffer.ShortScale), offset, sequential);
		WriteShort((short) (value.z * BinaryBuffer.ShortScale), offset, sequential);
		WriteShort((short) (value.w * BinaryBuffer.ShortScale), offset, sequential);
	}

	public Quaternion ReadQuaternion(int offset = 0, bool sequential = true) {
		return new Quaternion(ReadShort(offset, sequential) * BinaryBuffer.InverseShortScale,
				ReadShort(offset, sequential) * BinaryBuffer.InverseShortScale,
				ReadShort(offset, sequential) * BinaryBuffer.InverseShortScale, ReadShort(offset, sequential) * BinaryBuffer.InverseShortScale);
	}
	
	public byte ReadByte(int offset = 0, bool sequential = true) {
		offset = AdjustOffset(offset, sequential, 1);
		return Data[offset];
	}

	public byte ReadByteAt(int offset, int index) {
		return ReadByte(offset + index, false);
	}

	public void WriteByte(int value, int offset = 0, bool sequential = true) {
		offset = AdjustOffset(offset, sequential, 1);
		Data[offset] = (byte) (value);
	}

	public void WriteByteAt(int value, int offset, int index) {
		WriteByte(value, offset + index, false);
	}

	public sbyte ReadSByte(int offset = 0, bool sequential = true) {
		// Reinterprets the byte as signed, so 0xFE reads as -2. WriteSByte stores -2 as 0xFE
		// because WriteByte keeps only the low bits.
		return (sbyte) ReadByte(offset, sequential);
	}

	public sbyte ReadSByteAt(int offset, int index) {
		return (sbyte) ReadByte(offset + index, false);
	}

	public void WriteSByte(int value, int offset = 0, bool sequential = true) {
		WriteByte(value, offset, sequential);
	}

	public void WriteSByteAt(int value, int offset, int index) {
		WriteByte(value, offset + index, false);
	}

	public void WriteBool(bool value, int offset = 0, bool sequential = true) {
		WriteByte(value ? 1 : 0, offset, sequential);
	}

	public void WriteBoolAt(bool value, int offset, int index) {
		WriteByte(value ? 1 : 0, offset + index, false);
	}

	public bool ReadBool(int offset = 0, bool sequential = true) {
		// Any nonzero byte reads as true.
		return ReadByte(offset, sequential) != 0;
	}

	public bool ReadBoolAt(int offset, int index) {
		return ReadBool(offset + index, false);
	}
}
