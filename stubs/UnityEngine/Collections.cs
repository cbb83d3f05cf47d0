// Stand-in for part of the Unity engine: Unity.Collections (NativeArray, NativeSlice and their attributes),
// Unity.Jobs (IJobParallelFor, whose Schedule runs Execute for every index at once on the calling thread, and
// JobHandle), the Unity.Burst attributes and Unity.Mathematics.math.
// A NativeArray is a view over a managed byte buffer, so that Texture2D.GetRawTextureData can hand out its own
// pixel memory, as Unity does.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
	//---------------------------------------------------------------------------
	public struct NativeArray<T> : IDisposable where T : struct
	{
		internal byte[] m_Buffer;
		internal int m_Offset;
		int m_Length;

		// A view over bytes owned by someone else (a texture's pixel data).
		internal NativeArray(byte[] buffer, int offset, int length)
		{
			m_Buffer = buffer;
			m_Offset = offset;
			m_Length = length;
		}

		public int Length { get { return m_Length; } }

		public bool IsCreated { get { return m_Buffer != null; } }

		public T this[int index]
		{
			get { return MemoryMarshal.Read<T>(Slot(index)); }
			set { MemoryMarshal.Write(Slot(index), in value); }
		}

		Span<byte> Slot(int index) { return NativeElement.Slot<T>(m_Buffer, m_Offset, m_Length, index); }

		internal Span<byte> Bytes { get { return new Span<byte>(m_Buffer, m_Offset, m_Length * Unsafe.SizeOf<T>()); } }

		public void Dispose() { m_Buffer = null; m_Length = 0; }
	}

	//---------------------------------------------------------------------------
	// The bytes of element index of a T array stored at offset in buffer (NativeArray and NativeSlice).
	static class NativeElement
	{
		public static Span<byte> Slot<T>(byte[] buffer, int offset, int length, int index) where T : struct
		{
			if ((uint)index >= (uint)length)
				throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + length + "' Length.");
			int size = Unsafe.SizeOf<T>();
			return new Span<byte>(buffer, offset + index * size, size);
		}
	}

	//---------------------------------------------------------------------------
	// A window (start, length) on a NativeArray; default has length 0.
	public struct NativeSlice<T> where T : struct
	{
		byte[] m_Buffer;
		int m_Offset;
		int m_Length;

		public NativeSlice(NativeArray<T> array, int start, int length)
		{
			if (start < 0 || length < 0 || start + length > array.Length)
				throw new ArgumentException("Slice [" + start + ", " + (start + length) + ") is out of range of a NativeArray of length " + array.Length + ".");
			m_Buffer = array.m_Buffer;
			m_Offset = array.m_Offset + start * Unsafe.SizeOf<T>();
			m_Length = length;
		}

		public static implicit operator NativeSlice<T>(NativeArray<T> array) { return new NativeSlice<T>(array, 0, array.Length); }

		public int Length { get { return m_Length; } }

		public T this[int index]
		{
			get { return MemoryMarshal.Read<T>(Slot(index)); }
			set { MemoryMarshal.Write(Slot(index), in value); }
		}

		Span<byte> Slot(int index) { return NativeElement.Slot<T>(m_Buffer, m_Offset, m_Length, index); }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class ReadOnlyAttribute : Attribute { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }
}

namespace Unity.Jobs
{
	public interface IJobParallelFor
	{
		void Execute(int index);
	}

	// Jobs run when scheduled: a handle has nothing left to wait for.
	public struct JobHandle
	{
		public void Complete() { }
	}

	public static class IJobParallelForExtensions
	{
		public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default(JobHandle)) where T : struct, IJobParallelFor
		{
			for (int i = 0; i < arrayLength; i++)
				jobData.Execute(i);
			return default(JobHandle);
		}
	}
}

namespace Unity.Burst
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
	public sealed class BurstCompileAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Struct | AttributeTargets.Method)]
	public sealed class NoAliasAttribute : Attribute { }
}

namespace Unity.Mathematics
{
	public static class math
	{
		public static int min(int x, int y) { return x < y ? x : y; }
		public static int max(int x, int y) { return x > y ? x : y; }
		public static float clamp(float x, float a, float b) { return Math.Max(a, Math.Min(b, x)); }
	}
}
