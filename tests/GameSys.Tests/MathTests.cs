using System;
using System.IO;
using UnityEngine;
using Xunit;

// The deterministic math that peers must compute alike (32.32 fixed point, its functions, vectors,
// matrices and rectangles), the float vectors and matrices on the integer-angle sine table, the
// seeded random numbers whose state travels with the game, and the small containers the code is
// built on (intrusive lists, array helpers, byte packing).
public class MathTests
{
	const double Pi = 3.14159265358979;

	static FixedPoint Fx(string value) { return new FixedPoint(value); }

	static void AssertFixed(double expected, FixedPoint actual, double tolerance)
	{
		Assert.InRange(actual.ToDouble(), expected - tolerance, expected + tolerance);
	}

	static Vector3Fixed Vfx(string x, string y, string z) { return new Vector3Fixed(Fx(x), Fx(y), Fx(z)); }

	static void AssertVector(double x, double y, double z, Vector3Fixed v)
	{
		AssertFixed(x, v.X, 1e-6);
		AssertFixed(y, v.Y, 1e-6);
		AssertFixed(z, v.Z, 1e-6);
	}

//----------------------------------------------------------------------------
	// Decimal text and hundredths read into 32.32 (1.5 is 0x1_8000_0000), exact products and
	// quotients of binary fractions, and the two roundings to integers.
	[Fact]
	public void FixedPointParsesAndComputesExactly()
	{
		Assert.Equal(0x180000000L, Fx("1.5").RawValue);
		Assert.Equal(-1.25, Fx("-1.25").ToDouble());
		Assert.Equal(FixedPoint.OneUnit, FixedPoint.FromHundredths(100).RawValue);
		Assert.Equal(-3.375, FixedPoint.Multiply(Fx("1.5"), Fx("-2.25")).ToDouble());
		Assert.Equal(3.5, FixedPoint.Divide(new FixedPoint(7), new FixedPoint(2)).ToDouble());
		Assert.Equal(-0.375, FixedPoint.Divide(Fx("1.5"), new FixedPoint(-4)).ToDouble());
		Assert.Equal(3, Fx("2.5").RoundToInt());
		Assert.Equal(-2, Fx("-2.5").RoundToInt());
		Assert.Equal(-3, Fx("-2.25").ToInt());
		Assert.Equal(3, MathUtils.CeilToInt(Fx("2.25")));
	}

	// Division rounds to the nearest raw unit whatever the signs: 5 raw units / 4 is 1.25 units,
	// so +-1.
	[Fact]
	public void FixedPointDivideRoundsAlikeForEverySign()
	{
		Assert.Equal(1L, FixedPoint.Divide(new FixedPoint(5L), new FixedPoint(4)).RawValue);
		Assert.Equal(-1L, FixedPoint.Divide(new FixedPoint(5L), new FixedPoint(-4)).RawValue);
		Assert.Equal(-1L, FixedPoint.Divide(new FixedPoint(-5L), new FixedPoint(4)).RawValue);
		Assert.Equal(1L, FixedPoint.Divide(new FixedPoint(-5L), new FixedPoint(-4)).RawValue);
	}

	// The fixed-point functions against known values: roots, the sine table (4096 steps a turn),
	// arc cosine and arc tangent, logarithm, exponential and power.
	[Fact]
	public void FixedFunctionsGiveKnownValues()
	{
		AssertFixed(1.41421356, MathUtils.SqrtFixed(new FixedPoint(2)), 1e-8);
		AssertFixed(12.0, MathUtils.SqrtFixed(new FixedPoint(144)), 1e-8);
		AssertFixed(0.5, MathUtils.ReciprocalSqrtFixed(new FixedPoint(4)), 1e-4);
		AssertFixed(10.0, MathUtils.ReciprocalSqrtFixed(Fx("0.01")), 1e-3);

		AssertFixed(1.0, MathUtils.SineLookupFixed(new FixedPoint(1024)), 1e-9);
		AssertFixed(0.70710678, MathUtils.SineLookupFixed(new FixedPoint(512)), 1e-8);
		AssertFixed(-1.0, MathUtils.SineLookupFixed(new FixedPoint(-1024)), 1e-9);
		AssertFixed(0.5, MathUtils.SineLookupFixed(Fx("341.3333333")), 1e-6);
		AssertFixed(1.0, MathUtils.CosineLookupFixed(FixedMath.Zero), 1e-9);
		AssertFixed(-1.0, FixedMath.Cos(2048), 1e-9);
		AssertFixed(Pi / 2, MathUtils.ArcCosineLookupInterpolated(FixedMath.Zero), 1e-8);
		AssertFixed(Pi / 3, MathUtils.ArcCosineLookupInterpolated(Fx("0.5")), 1e-6);
		AssertFixed(Pi, MathUtils.ArcCosineLookupNearest(new FixedPoint(-1)), 1e-8);
		AssertFixed(Pi / 4, MathUtils.ArcTangentFixed(FixedMath.One, FixedMath.One), 1e-8);
		AssertFixed(Pi, MathUtils.ArcTangentFixed(FixedMath.Zero, new FixedPoint(-1)), 1e-8);
		AssertFixed(-Pi / 2, MathUtils.ArcTangentFixed(new FixedPoint(-1), FixedMath.Zero), 0.011);

		AssertFixed(1.0, MathUtils.LogFixed(FixedMath.E), 1e-8);
		AssertFixed(2.30258509, MathUtils.LogFixed(new FixedPoint(10)), 1e-8);
		AssertFixed(-0.69314718, MathUtils.LogFixed(Fx("0.5")), 1e-8);
		AssertFixed(2.71828183, MathUtils.ExpFixed(FixedMath.One), 1e-8);
		AssertFixed(22026.4658, MathUtils.ExpFixed(new FixedPoint(10)), 1e-3);
		AssertFixed(8.0, MathUtils.PowFixed(new FixedPoint(2), new FixedPoint(3)), 1e-6);
		AssertFixed(3.0, MathUtils.PowFixed(new FixedPoint(9), Fx("0.5")), 1e-6);
	}

	// The logarithm just below 2 (where its series once needed billions of terms), and a power of
	// a negative base: negative for an odd exponent, positive for an even one.
	[Fact]
	public void LogNearTwoAndPowersOfNegativeBases()
	{
		AssertFixed(0.69314718, MathUtils.LogFixed(new FixedPoint(2L * FixedPoint.OneUnit - 1)), 1e-8);
		AssertFixed(0.69314718 - 0.000000025, MathUtils.LogFixed(Fx("1.99999995")), 1e-8);
		AssertFixed(-8.0, MathUtils.PowFixed(new FixedPoint(-2), new FixedPoint(3)), 1e-6);
		AssertFixed(4.0, MathUtils.PowFixed(new FixedPoint(-2), new FixedPoint(2)), 1e-6);
		AssertFixed(-0.5, MathUtils.PowFixed(new FixedPoint(-2), new FixedPoint(-1)), 1e-6);
	}

//----------------------------------------------------------------------------
	// Fixed-point vectors: length 5 of (3,4,0), normalized to (0.6,0.8,0); rotation matrices from
	// table angles: 1024 steps about X turns +Y into +Z, and Rx Ry Rz with 90 degrees about Y and
	// Z turns +X into +Y.
	[Fact]
	public void FixedVectorsAndRotationMatrices()
	{
		Vector3Fixed v = Vfx("3", "4", "0");
		AssertFixed(5.0, v.Magnitude(), 1e-8);
		v.Normalize();
		AssertVector(0.6, 0.8, 0.0, v);
		AssertVector(0.0, 0.0, 1.0, Vector3Fixed.Cross(Vfx("1", "0", "0"), Vfx("0", "1", "0")));

		MatrixFixed rx = new MatrixFixed(1024, 0, 0, true);
		AssertVector(0.0, 0.0, 1.0, MatrixFixed.Transform(Vfx("0", "1", "0"), rx));
		MatrixFixed ryz = new MatrixFixed(0, 1024, 1024, true);
		AssertVector(0.0, 1.0, 0.0, MatrixFixed.Transform(Vfx("1", "0", "0"), ryz.Multiply(new MatrixFixed().Identity())));
	}

	// Rotations about an axis (SetAxisRotation turns by minus the table angle): -1024 steps about
	// Z is +90 degrees, which keeps Z and turns X into Y; about the unit axis (0.6, 0.8, 0) the
	// axis stays and Z turns into axis x Z = (0.8, -0.6, 0). The float matrix does the same.
	[Fact]
	public void AxisRotationsAreRotations()
	{
		MatrixFixed m = new MatrixFixed();
		m.SetAxisRotation(Vfx("0", "0", "1"), -1024);
		AssertVector(0.0, 1.0, 0.0, MatrixFixed.Transform(Vfx("1", "0", "0"), m));
		AssertVector(0.0, 0.0, 1.0, MatrixFixed.Transform(Vfx("0", "0", "1"), m));
		m.SetAxisRotation(Vfx("0.6", "0.8", "0"), -1024);
		AssertVector(0.6, 0.8, 0.0, MatrixFixed.Transform(Vfx("0.6", "0.8", "0"), m));
		AssertVector(0.8, -0.6, 0.0, MatrixFixed.Transform(Vfx("0", "0", "1"), m));

		new SineTable().FillSineTable();
		Matrix3F f = new Matrix3F();
		f.SetAxisRotation(new Vector3F(0.6f, 0.8f, 0f), -1024);
		Vector3F axis = Matrix3F.Transform(new Vector3F(0.6f, 0.8f, 0f), f);
		Vector3F z = Matrix3F.Transform(new Vector3F(0f, 0f, 1f), f);
		Assert.Equal(new float[] { 0.6f, 0.8f, 0f, 0.8f, -0.6f, 0f }, new float[] { axis.X, axis.Y, axis.Z, z.X, z.Y, z.Z }, new FloatTolerance(1e-5f));
	}

	// Float matrices on the sine table: 1024 steps about X turns +Y into +Z, as the radian form
	// does; vectors add, cross and normalize.
	[Fact]
	public void FloatMatricesOnTheSineTable()
	{
		new SineTable().FillSineTable();
		Vector3F y = new Vector3F(0f, 1f, 0f);
		Vector3F indexed = Matrix3F.Transform(y, new Matrix3F(1024, 0, 0, true));
		Vector3F radians = Matrix3F.TransformVector(new Matrix3F().SetRotationXyz((float)(Pi / 2), 0f, 0f), y);
		Assert.Equal(new float[] { 0f, 0f, 1f, 0f, 0f, 1f }, new float[] { indexed.X, indexed.Y, indexed.Z, radians.X, radians.Y, radians.Z }, new FloatTolerance(1e-6f));

		Vector3F v = new Vector3F(3f, 0f, 4f);
		Assert.Equal(5f, v.Normalize(), 5);
		Vector3F c = Vector3F.Cross(new Vector3F(1f, 0f, 0f), new Vector3F(0f, 1f, 0f)).Add(v);
		Assert.Equal(new float[] { 0.6f, 0f, 1.8f }, new float[] { c.X, c.Y, c.Z }, new FloatTolerance(1e-6f));
	}

	// Rectangles, float and fixed: intersection and union, half-open containment, and a copy
	// found as a key.
	[Fact]
	public void RectanglesIntersectUniteAndContain()
	{
		FloatRect a = new FloatRect(0f, 0f, 10f, 5f);
		FloatRect b = new FloatRect(5f, -5f, 20f, 2f);
		Assert.Equal(new FloatRect(5f, 0f, 10f, 2f), FloatRect.Intersection(a, b));
		Assert.Equal(new FloatRect(0f, -5f, 20f, 5f), FloatRect.Union(a, b));
		Assert.True(a.Contains(0f, 0f));
		Assert.False(a.Contains(10f, 0f));
		Assert.False(FloatRect.IsValid(new FloatRect(a).IntersectWith(new FloatRect(11f, 0f, 12f, 1f))));
		Assert.Contains(new FloatRect(a), new System.Collections.Generic.HashSet<FloatRect> { a });

		ValueRect f = new ValueRect(new FixedPoint(0), new FixedPoint(0), new FixedPoint(10), new FixedPoint(5));
		ValueRect g = new ValueRect(new FixedPoint(5), new FixedPoint(-5), new FixedPoint(20), new FixedPoint(2));
		Assert.True(ValueRect.AreEqual(new ValueRect(new FixedPoint(5), new FixedPoint(0), new FixedPoint(10), new FixedPoint(2)), ValueRect.Intersection(f, g)));
		Assert.True(ValueRect.AreEqual(new ValueRect(new FixedPoint(0), new FixedPoint(-5), new FixedPoint(20), new FixedPoint(5)), new ValueRect(f).UnionWith(g)));
		Assert.False(f.Contains(new FixedPoint(10), new FixedPoint(0)));
	}

//----------------------------------------------------------------------------
	// The generator is L'Ecuyer's taus88: a seed gives a known sequence, and its state written to
	// a file (as a saved game does) and read back continues it.
	[Fact]
	public void XorShiftRandomSequenceAndStateRoundTrip()
	{
		using (TestEnv env = new TestEnv())
		{
			XorShiftRandom random = new XorShiftRandom();
			random.Seed(12345678u, 613566701u, 858993401u);
			Assert.Equal(new uint[] { 3938789917u, 2012777805u, 566323776u }, new uint[] { random.NextUInt(), random.NextUInt(), random.NextUInt() });

			random.SaveState();
			string path = Path.Combine(env.Persistent, "random.bin");
			ModFile file = ModFile.CreateWriteFile(path);
			random.WriteState(file);
			ModFile.Close(ref file);
			uint fourth = random.NextUInt();
			Assert.Equal(3036431803u, fourth);
			Assert.Equal(3253371714u, random.NextUInt());

			XorShiftRandom copy = new XorShiftRandom();
			file = ModFile.OpenFile(path);
			copy.Load(file, 0);
			ModFile.Close(ref file);
			Assert.Equal(3, copy.Counter);
			Assert.Equal(fourth, copy.NextUInt());
			random.RestoreSavedState();
			Assert.Equal(fourth, random.NextUInt());
			Assert.InRange(random.NextFloat(), 0f, 1f);
			Assert.InRange(random.NextInt(10), 0, 9);
		}
	}

//----------------------------------------------------------------------------
	class Number : ListNode
	{
		public int Value;
		public Number(int value) { Value = value; }
	}

	static int[] Values(NodeList list)
	{
		int[] values = new int[list.Count];
		int i = 0;
		foreach (Number n in list)
			values[i++] = n.Value;
		return values;
	}

	// The intrusive list: Add puts in front, AddAtEnd behind, adding a list moves all its nodes to
	// the front and empties it, and nodes can be removed while the list is walked. StackNode pushes.
	[Fact]
	public void NodeListAddsMovesAndRemovesWhileWalking()
	{
		NodeList list = new NodeList();
		list.Add(new Number(1));
		list.Add(new Number(2));
		list.AddAtEnd(new Number(3));
		Assert.Equal(new int[] { 2, 1, 3 }, Values(list));

		NodeList other = new NodeList();
		other.Add(new Number(9));
		other.Add(new Number(8));
		list.Add(other);
		Assert.Equal(new int[] { 8, 9, 2, 1, 3 }, Values(list));
		Assert.Equal(0, other.Count);
		Assert.Equal(2, ((Number)list.GetAt(2)).Value);

		foreach (Number n in list)
			if (n.Value % 2 == 0)
				list.Remove(n);
		Assert.Equal(new int[] { 9, 1, 3 }, Values(list));

		StackNode head = null;
		new StackNode(ref head, "a");
		new StackNode(ref head, "b");
		Assert.Equal("b", head.Value);
		Assert.Equal("a", head.Next.Value);
	}

	// The array helpers: NewArray makes every element, jagged arrays only when asked (b false),
	// Fill takes a count, CopyInto an offset.
	[Fact]
	public void ArrayHelpersMakeFillAndCopy()
	{
		Vector3F[] made = ArrayExtensions.NewArray<Vector3F>(3, true);
		Assert.NotNull(made[2]);
		Assert.Null(ArrayExtensions.NewJaggedArray2D<Vector3F>(2, 2, true)[1][1]);
		Assert.NotNull(ArrayExtensions.NewJaggedArray2D<Vector3F>(2, 2, false)[1][1]);

		int[] numbers = new int[4];
		numbers.Fill(7, 2);
		Assert.Equal(new int[] { 7, 7, 0, 0 }, numbers);
		numbers.CopyInto(new int[] { 1, 2 }, 2);
		Assert.Equal(new int[] { 7, 7, 1, 2 }, numbers);
		numbers.Clear();
		Assert.Equal(new int[4], numbers);
	}

	// Byte packing, little-endian, with the sequential cursor shared by all buffers: shorts,
	// bytes and a quaternion written from offset 4 and read back in order.
	[Fact]
	public void BinaryBufferPacksAndReadsBackInOrder()
	{
		BinaryBuffer buffer = new BinaryBuffer(20);
		BinaryBuffer.ResetBase(4);
		buffer.WriteShort(0x1234);
		buffer.WriteShort(-2);
		buffer.WriteByte(7);
		buffer.WriteQuaternion(new Quaternion(0f, 0.70710678f, 0f, -0.70710678f), 5);
		Assert.Equal(new byte[] { 0x34, 0x12, 0xFE, 0xFF, 0x07 }, new byte[] { buffer.Data[4], buffer.Data[5], buffer.Data[6], buffer.Data[7], buffer.Data[8] });

		BinaryBuffer.ResetBase(4);
		Assert.Equal(0x1234, buffer.ReadShort());
		Assert.Equal(-2, buffer.ReadShort());
		Assert.Equal(7, buffer.ReadByte());
		Quaternion q = buffer.ReadQuaternion(5);
		Assert.Equal(0.70710678f, q.y, 4);
		Assert.Equal(-0.70710678f, q.w, 4);
	}

	// Compares floats within a tolerance, element by element.
	class FloatTolerance : System.Collections.Generic.IEqualityComparer<float>
	{
		readonly float m_Tolerance;

		public FloatTolerance(float tolerance) { m_Tolerance = tolerance; }
		public bool Equals(float a, float b) { return Math.Abs(a - b) <= m_Tolerance; }
		public int GetHashCode(float f) { return 0; }
	}
}
