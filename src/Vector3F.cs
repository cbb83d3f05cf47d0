/*
 * Provides two float vector types, a float 3×3 matrix, fixed-point counterparts that route all
 * arithmetic through FixedPoint and FixedMath, and a helper that asks Unity Analytics for a
 * data-privacy URL and opens it. The float matrix gets its trig either from Mathf or from a shared
 * 4096-entry sine table. Vector methods come in pairs: instance methods such as Add or ScaleBy
 * change the receiver and return it, while static ones such as Sum or Scaled build a new value.
 * Matrices keep their rows in jagged arrays, and Transform multiplies the matrix by a column
 * vector. Matrix3F's index-based rotations read SineTable.SineValues, which holds all zeros until
 * FillSineTable has run once.
 */
using System;
using UnityEngine;

/// <summary>
/// Static state shared by every caller. FetchPrivacyUrl raises FetchingPrivacyUrl and either
/// callback lowers it, so the flag reads true between the request and its callback.
/// </summary>
public static class DataPrivacyHelper
{
	/// <summary>
	/// Set once the URL has been handed to the browser; the next OnApplicationFocus call clears it.
	/// </summary>
	public static bool UrlOpened;

	public static bool FetchingPrivacyUrl;

	/// <summary>
	/// Failure callback for Unity's fetch. It clears the pending flag and logs a warning, so
	/// UrlOpened stays false and nothing is opened.
	/// </summary>
	private static void OnPrivacyUrlFailed(string error)
	{
		FetchingPrivacyUrl = false;
		Debug.LogWarning(string.Format("Failed to get data privacy url: {0}", error));
	}

	/// <summary>
	/// Success callback. It clears the pending flag, marks the URL as opened and then passes it to
	/// Application.OpenURL.
	/// </summary>
	private static void OnPrivacyUrlReceived(string url)
	{
		FetchingPrivacyUrl = false;
		UrlOpened = true;
		Application.OpenURL(url);
	}

	/// <summary>
	/// The flag is raised before the request starts, so it is already set by the time either
	/// callback lowers it, even if the callback runs at once.
	/// </summary>
	public static void FetchPrivacyUrl()
	{
		FetchingPrivacyUrl = true;
		UnityEngine.Analytics.DataPrivacy.FetchPrivacyUrl(OnPrivacyUrlReceived, OnPrivacyUrlFailed);
	}

	/// <summary>
	/// Takes no focus argument, so every call clears UrlOpened whether focus was gained or lost.
	/// </summary>
	public static void OnApplicationFocus()
	{
		if (UrlOpened)
		{
			UrlOpened = false;
		}
	}

	/// <summary>
	/// Writes straight through to the Unity Analytics device-stats switch and keeps no state of its
	/// own.
	/// </summary>
	public static void SetDeviceStatsEnabled(bool enabled)
	{
		UnityEngine.Analytics.Analytics.deviceStatsEnabled = enabled;
	}
}
/// <summary>
/// Lookup table holding one full sine period in 4096 steps, so table index i stands for the angle
/// 2π·i/4096. Matrix3F masks indices with 0xFFF to wrap them into this range.
/// </summary>
public class SineTable
{
	/// <summary>
	/// Index of the angle π. The fill loop divides by it, so i/2048 counts half-turns.
	/// </summary>
	public const int HalfTableSize = 2048;

	public const int TableSize = 4096;

	/// <summary>
	/// Index of π/2. Adding it to a sine index gives the cosine, because cos θ = sin(θ + π/2).
	/// </summary>
	public const int QuarterOffset = 1024;

	/// <summary>
	/// Static, so every instance shares it, although an instance method fills it. Until
	/// FillSineTable runs, every entry is 0, so table-based sine and cosine both read 0.
	/// </summary>
	public static float[] SineValues = new float[TableSize];

	/// <summary>
	/// Example: i = 1024 gives sin(π·1024/2048) = sin(π/2) = 1, and i = 2048 gives sin(π), which is
	/// 0 up to float rounding. Calling it again rewrites the same values.
	/// </summary>
	public void FillSineTable()
	{
		for (int i = 0; i < TableSize; i++)
		{
			SineValues[i] = Mathf.Sin(Mathf.PI * i / HalfTableSize);
		}
	}
}
/// <summary>
/// Mutable float triple with reference semantics. Assigning a Vector3F shares the object, so use
/// the copy constructor or CopyFrom when a separate value is needed.
/// </summary>
public class Vector3F
{
	public float X;

	public float Y;

	public float Z;

	/// <summary>
	/// A single shared instance. Calling an in-place method such as Add or ScaleBy on it changes
	/// the value that every later reader of Zero sees.
	/// </summary>
	public static Vector3F Zero = new Vector3F(0f, 0f, 0f);

	public override string ToString()
	{
		// Float-to-string conversion follows the current culture, with " ; " between components.
		return X + " ; " + Y + " ; " + Z;
	}

	/// <summary>
	/// Fixed at 12 bytes, the size of three 4-byte floats.
	/// </summary>
	public static int GetSerializedSize()
	{
		return 12;
	}

	public Vector3F()
	{
	}

	public void SetZero()
	{
		X = (Y = (Z = 0f));
	}

	/// <summary>
	/// Reads the fields of other directly, so a null argument throws NullReferenceException.
	/// </summary>
	public Vector3F(Vector3F other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
	}

	public Vector3F(float x, float y, float z)
	{
		X = x;
		Y = y;
		Z = z;
	}

	/// <summary>
	/// Exact component-wise float comparison with no tolerance. (1, 2, 3) and (1, 2, 3.0001f)
	/// differ, and a NaN component makes a vector unequal even to itself. Null arguments throw on
	/// the first field read.
	/// </summary>
	public static bool IsEqual(Vector3F left, Vector3F right)
	{
		if (left.X == right.X && left.Y == right.Y)
		{
			return left.Z == right.Z;
		}
		return false;
	}

	/// <summary>
	/// A null or non-Vector3F argument returns false without throwing. A PositionWithOffset
	/// compares equal to a Vector3F with the same X, Y and Z, because only those three fields are
	/// checked.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (!(obj is Vector3F))
		{
			return false;
		}
		return IsEqual(this, obj as Vector3F);
	}

	/// <summary>
	/// Hashes the same three fields that Equals compares, so a vector used as a dictionary key must
	/// not be mutated while it is stored.
	/// </summary>
	public override int GetHashCode()
	{
		return HashCode.Combine(X, Y, Z);
	}

	/// <summary>
	/// Gives the exact opposite of IsEqual but is written out rather than calling it, so keep the
	/// two in step when changing either.
	/// </summary>
	public static bool IsNotEqual(Vector3F left, Vector3F right)
	{
		if (left.X == right.X && left.Y == right.Y)
		{
			return left.Z != right.Z;
		}
		return true;
	}

	/// <summary>
	/// Copies values into the existing object and returns it for chaining. The receiver keeps its
	/// identity, so every reference to it sees the new values.
	/// </summary>
	public Vector3F CopyFrom(Vector3F other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
		return this;
	}

	/// <summary>
	/// Mutates the receiver and returns it, so a.Add(b).ScaleBy(2) changes a itself. Use Sum to get
	/// a new vector instead.
	/// </summary>
	public Vector3F Add(Vector3F other)
	{
		X += other.X;
		Y += other.Y;
		Z += other.Z;
		return this;
	}

	public Vector3F Subtract(Vector3F other)
	{
		X -= other.X;
		Y -= other.Y;
		Z -= other.Z;
		return this;
	}

	/// <summary>
	/// Allocating counterpart of Add; neither argument is changed.
	/// </summary>
	public static Vector3F Sum(Vector3F left, Vector3F right)
	{
		return new Vector3F(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
	}

	public static Vector3F Difference(Vector3F left, Vector3F right)
	{
		return new Vector3F(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
	}

	public static Vector3F Negate(Vector3F vector)
	{
		// Written as 0 − component, so a zero component yields +0 rather than −0.
		return new Vector3F(0f - vector.X, 0f - vector.Y, 0f - vector.Z);
	}

	public Vector3F ScaleBy(float factor)
	{
		X *= factor;
		Y *= factor;
		Z *= factor;
		return this;
	}

	/// <summary>
	/// Has no zero check. Dividing by 0 follows IEEE float rules, so (1, 0, −2) becomes (+∞, NaN,
	/// −∞).
	/// </summary>
	public Vector3F DivideBy(float divisor)
	{
		X /= divisor;
		Y /= divisor;
		Z /= divisor;
		return this;
	}

	public static Vector3F Scaled(Vector3F vector, float factor)
	{
		return new Vector3F(vector.X * factor, vector.Y * factor, vector.Z * factor);
	}

	public static Vector3F Divided(Vector3F vector, float divisor)
	{
		return new Vector3F(vector.X / divisor, vector.Y / divisor, vector.Z / divisor);
	}

	/// <summary>
	/// Example: (1, 2, 3)·(4, 5, 6) = 4 + 10 + 18 = 32.
	/// </summary>
	public static float Dot(Vector3F left, Vector3F right)
	{
		return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
	}

	/// <summary>
	/// Example: left (1, 0, 0) and right (0, 1, 0) give (0, 0, 1). Swapping the arguments negates
	/// the result.
	/// </summary>
	public static Vector3F Cross(Vector3F left, Vector3F right)
	{
		return new Vector3F(left.Y * right.Z - left.Z * right.Y, left.Z * right.X - left.X * right.Z, left.X * right.Y - left.Y * right.X);
	}

	public float Magnitude()
	{
		return Mathf.Sqrt(X * X + Y * Y + Z * Z);
	}

	/// <summary>
	/// Skips the square root; compare it against a squared distance when only ordering matters.
	/// </summary>
	public float SqrMagnitude()
	{
		return X * X + Y * Y + Z * Z;
	}

	/// <summary>
	/// Scales to unit length and returns the length the vector had before. For (3, 0, 4) the length
	/// is 5, the vector becomes (0.6, 0, 0.8) and 5 is returned. A zero vector is left unchanged
	/// and 0 is returned, so check the result before relying on unit length.
	/// </summary>
	public float Normalize()
	{
		float length = Mathf.Sqrt(X * X + Y * Y + Z * Z);
		if (length != 0f)
		{
			ScaleBy(1f / length);
		}
		return length;
	}

	/// <summary>
	/// Maps 0, 1 and 2 to X, Y and Z. Any other index throws InvalidOperationException, not
	/// IndexOutOfRangeException, in both the getter and the setter.
	/// </summary>
	public float this[int index]
	{
		get
		{
			return index switch
			{
				0 => X, 
				1 => Y, 
				2 => Z, 
				_ => throw new InvalidOperationException("Index " + index + "for CPositionF is out of range"), 
			};
		}
		set
		{
			switch (index)
			{
			case 0:
				X = value;
				break;
			case 1:
				Y = value;
				break;
			case 2:
				Z = value;
				break;
			default:
				throw new InvalidOperationException("Index " + index + "for CPositionF is out of range");
			}
		}
	}
}
/// <summary>
/// Another mutable float triple with the same copy, equality and arithmetic members as Vector3F,
/// but without Dot, Cross, lengths, Normalize, SetZero, an indexer, ToString or a static Zero. It
/// is a separate type from Vector3F, so values pass between the two only by copying fields.
/// </summary>
public class Vector3Value
{
	public float X;

	public float Y;

	public float Z;

	public Vector3Value()
	{
	}

	public Vector3Value(Vector3Value other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
	}

	public Vector3Value(float x, float y, float z)
	{
		X = x;
		Y = y;
		Z = z;
	}

	public Vector3Value CopyFrom(Vector3Value other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
		return this;
	}

	/// <summary>
	/// Exact float comparison, as in Vector3F, with the same behaviour for NaN and for null
	/// arguments.
	/// </summary>
	public static bool IsEqual(Vector3Value left, Vector3Value right)
	{
		if (left.X == right.X && left.Y == right.Y)
		{
			return left.Z == right.Z;
		}
		return false;
	}

	public static bool IsNotEqual(Vector3Value left, Vector3Value right)
	{
		if (left.X == right.X && left.Y == right.Y)
		{
			return left.Z != right.Z;
		}
		return true;
	}

	public override bool Equals(object obj)
	{
		if (!(obj is Vector3Value))
		{
			return false;
		}
		return IsEqual(this, obj as Vector3Value);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(X, Y, Z);
	}

	public static Vector3Value Negate(Vector3Value vector)
	{
		return new Vector3Value(0f - vector.X, 0f - vector.Y, 0f - vector.Z);
	}

	public static Vector3Value Sum(Vector3Value left, Vector3Value right)
	{
		return new Vector3Value(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
	}

	public Vector3Value Add(Vector3Value other)
	{
		X += other.X;
		Y += other.Y;
		Z += other.Z;
		return this;
	}

	public static Vector3Value Difference(Vector3Value left, Vector3Value right)
	{
		return new Vector3Value(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
	}

	public Vector3Value Subtract(Vector3Value other)
	{
		X -= other.X;
		Y -= other.Y;
		Z -= other.Z;
		return this;
	}

	/// <summary>
	/// Has no zero check, so a zero divisor gives infinities or NaN, as in Vector3F.Divided.
	/// </summary>
	public static Vector3Value Divided(Vector3Value vector, float divisor)
	{
		return new Vector3Value(vector.X / divisor, vector.Y / divisor, vector.Z / divisor);
	}

	public Vector3Value DivideBy(float divisor)
	{
		X /= divisor;
		Y /= divisor;
		Z /= divisor;
		return this;
	}

	public static Vector3Value Scaled(Vector3Value vector, float factor)
	{
		return new Vector3Value(vector.X * factor, vector.Y * factor, vector.Z * factor);
	}

	/// <summary>
	/// Mutates and returns the receiver, like the other in-place members.
	/// </summary>
	public Vector3Value ScaleBy(float factor)
	{
		X *= factor;
		Y *= factor;
		Z *= factor;
		return this;
	}
}
/// <summary>
/// A Vector3F position extended with two angle fields and a separate offset vector. The inherited
/// Equals, GetHashCode and ToString use only X, Y and Z, so two instances with different Angle,
/// Tilt or Offset still compare equal.
/// </summary>
public class PositionWithOffset : Vector3F
{
	public float Angle;

	public float Tilt;

	/// <summary>
	/// Owned by each instance; the methods here write into it and never replace it, so Offset is
	/// never shared with a copy's source.
	/// </summary>
	public Vector3F Offset = new Vector3F();

	/// <summary>
	/// Zeroes the base position, the offset and both angles, keeping the same Offset object.
	/// </summary>
	public void ResetAll()
	{
		SetZero();
		Offset.SetZero();
		Angle = (Tilt = 0f);
	}

	/// <summary>
	/// Copies all extended state. The inherited CopyFrom covers only X, Y and Z, which is why
	/// Offset, Angle and Tilt are copied separately. Each object keeps its own Offset instance
	/// afterwards.
	/// </summary>
	public PositionWithOffset CopyFromExtended(PositionWithOffset other)
	{
		CopyFrom(other);
		Offset.CopyFrom(other.Offset);
		Angle = other.Angle;
		Tilt = other.Tilt;
		return this;
	}
}
/// <summary>
/// 3×3 float matrix stored row-major as a jagged array, with each row allocated by the constructor.
/// Most members change the matrix in place and return it for chaining; Transform and
/// TransformVector leave it unchanged.
/// </summary>
public class Matrix3F
{
	public float[][] Elements = new float[3][];

	/// <summary>
	/// Returns the live row array, so matrix[i][j] = v writes into the matrix. Rows are 0 to 2; any
	/// other index throws IndexOutOfRangeException.
	/// </summary>
	public float[] this[int row] => Elements[row];

	public Matrix3F()
	{
		for (int i = 0; i < 3; i++)
		{
			Elements[i] = new float[3];
		}
	}

	/// <summary>
	/// Copies element by element, so the two matrices keep separate row arrays afterwards.
	/// </summary>
	public Matrix3F CopyFrom(Matrix3F other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = other[i][j];
			}
		}
		return this;
	}

	/// <summary>
	/// Replaces this with this × other, with this on the left. Results go into a temporary first
	/// because every entry reads a full row of this. Writing in place would feed updated entries
	/// into later ones and would also break m.Multiply(m). Example: diag(2, 3, 4) times the
	/// identity stays diag(2, 3, 4).
	/// </summary>
	public Matrix3F Multiply(Matrix3F other)
	{
		Matrix3F product = new Matrix3F();
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				product[i][j] = Elements[i][0] * other[0][j] + Elements[i][1] * other[1][j] + Elements[i][2] * other[2][j];
			}
		}
		CopyFrom(product);
		return this;
	}

	public Matrix3F Add(Matrix3F other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] += other[i][j];
			}
		}
		return this;
	}

	public Matrix3F Subtract(Matrix3F other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] -= other[i][j];
			}
		}
		return this;
	}

	/// <summary>
	/// Multiplies every element by factor; ScaleValues does the same work.
	/// </summary>
	public Matrix3F Scale(float factor)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] *= factor;
			}
		}
		return this;
	}

	/// <summary>
	/// Adds the scalar to all nine elements, diagonal and off-diagonal alike, not factor times the
	/// identity. Example: identity.Add(1) gives 2 on the diagonal and 1 elsewhere.
	/// </summary>
	public Matrix3F Add(float value)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] += value;
			}
		}
		return this;
	}

	public Matrix3F ScaleValues(float factor)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] *= factor;
			}
		}
		return this;
	}

	/// <summary>
	/// Overwrites every entry, so any earlier content is discarded.
	/// </summary>
	public Matrix3F Identity()
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = ((i == j) ? 1 : 0);
			}
		}
		return this;
	}

	/// <summary>
	/// Builds a rotation from three table indices, using SetIndexedRotation when forward is true
	/// and SetIndexedRotationInverse otherwise. SineTable must already be filled, or every sine and
	/// cosine reads 0.
	/// </summary>
	public Matrix3F(int x, int y, int z, bool forward)
		: this()
	{
		if (forward)
		{
			SetIndexedRotation(x, y, z);
		}
		else
		{
			SetIndexedRotationInverse(x, y, z);
		}
	}

	/// <summary>
	/// Masking with 0xFFF keeps any int inside the 4096-entry table, and wraps negatives under
	/// two's complement. So -1 &amp; 0xFFF = 4095, one step below a full turn, and 4096 &amp; 0xFFF
	/// = 0.
	/// </summary>
	public float SinFromIndex(int index)
	{
		return SineTable.SineValues[index & 0xFFF];
	}

	public float CosFromIndex(int index)
	{
		// Addition binds tighter than &, so the quarter-turn offset is added before wrapping.
		// Example: index 0 reads entry 1024, which is sin(π/2) = 1. Index 3072 reads (3072 + 1024)
		// & 0xFFF = 0, which is sin 0 = 0.
		return SineTable.SineValues[index + SineTable.QuarterOffset & 0xFFF];
	}

	public void SetAxisRotation(Vector3F axis, int angle)
	{
		// Negates the angle before the lookup, so the matrix rotates by −angle table steps about
		// the axis. The mask in SinFromIndex and CosFromIndex handles the negative index.
		SetAxisAngleMatrix(axis, SinFromIndex(-angle), CosFromIndex(-angle));
	}

	/// <summary>
	/// Axis-angle formula cos·I + (1 − cos)·a·aᵀ + sin·[a]×, where [a]× is the cross-product matrix
	/// of the axis. It gives a pure rotation only for a unit-length axis, and the axis is not
	/// normalized here. Example: axis (0, 0, 1) with sin 1 and cos 0 gives rows (0, −1, 0), (1, 0,
	/// 0), (0, 0, 1).
	/// </summary>
	public void SetAxisAngleMatrix(Vector3F axis, float sin, float cos)
	{
		float oneMinusCos = 1f - cos;
		Elements[0][0] = oneMinusCos * axis.X * axis.X + cos;
		Elements[0][1] = oneMinusCos * axis.X * axis.Y - sin * axis.Z;
		Elements[0][2] = oneMinusCos * axis.X * axis.Z + sin * axis.Y;
		Elements[1][0] = oneMinusCos * axis.X * axis.Y + sin * axis.Z;
		Elements[1][1] = oneMinusCos * axis.Y * axis.Y + cos;
		Elements[1][2] = oneMinusCos * axis.Y * axis.Z - sin * axis.X;
		Elements[2][0] = oneMinusCos * axis.X * axis.Z - sin * axis.Y;
		Elements[2][1] = oneMinusCos * axis.Y * axis.Z + sin * axis.X;
		Elements[2][2] = oneMinusCos * axis.Z * axis.Z + cos;
	}

	/// <summary>
	/// Angles are in radians. The entries equal Rx(x)·Ry(y)·Rz(z) built from the usual axis
	/// rotations, so under Transform a vector is turned about Z first, then Y, then X. Example: y =
	/// π/2 with x = z = 0 gives rows (0, 0, 1), (0, 1, 0), (−1, 0, 0).
	/// </summary>
	public Matrix3F SetRotationXyz(float x, float y, float z)
	{
		float sinX = Mathf.Sin(x);
		float cosX = Mathf.Cos(x);
		float sinY = Mathf.Sin(y);
		float cosY = Mathf.Cos(y);
		float sinZ = Mathf.Sin(z);
		float cosZ = Mathf.Cos(z);
		Elements[0][0] = cosZ * cosY;
		Elements[0][1] = (0f - cosY) * sinZ;
		Elements[0][2] = sinY;
		Elements[1][0] = sinX * sinY * cosZ + sinZ * cosX;
		Elements[1][1] = (0f - sinX) * sinY * sinZ + cosX * cosZ;
		Elements[1][2] = (0f - sinX) * cosY;
		Elements[2][0] = (0f - cosX) * sinY * cosZ + sinX * sinZ;
		Elements[2][1] = cosX * sinY * sinZ + sinX * cosZ;
		Elements[2][2] = cosX * cosY;
		return this;
	}

	/// <summary>
	/// Same layout as SetRotationXyz, but each angle is a table index where 4096 is a full turn.
	/// Inputs are masked first, so 5120 acts like 1024, a quarter turn.
	/// </summary>
	public Matrix3F SetIndexedRotation(int x, int y, int z)
	{
		x &= 0xFFF;
		y &= 0xFFF;
		z &= 0xFFF;
		float sinX = SinFromIndex(x);
		float cosX = CosFromIndex(x);
		float sinY = SinFromIndex(y);
		float cosY = CosFromIndex(y);
		float sinZ = SinFromIndex(z);
		float cosZ = CosFromIndex(z);
		Elements[0][0] = cosZ * cosY;
		Elements[0][1] = (0f - cosY) * sinZ;
		Elements[0][2] = sinY;
		Elements[1][0] = sinX * sinY * cosZ + sinZ * cosX;
		Elements[1][1] = (0f - sinX) * sinY * sinZ + cosX * cosZ;
		Elements[1][2] = (0f - sinX) * cosY;
		Elements[2][0] = (0f - cosX) * sinY * cosZ + sinX * sinZ;
		Elements[2][1] = cosX * sinY * sinZ + sinX * cosZ;
		Elements[2][2] = cosX * cosY;
		return this;
	}

	/// <summary>
	/// Entries equal Rz(z)·Rx(−x)·Ry(−y) built from table indices, and all-zero indices give the
	/// identity. Example: z = 1024 alone gives rows (0, −1, 0), (1, 0, 0), (0, 0, 1).
	/// </summary>
	public Matrix3F SetIndexedRotationInverse(int x, int y, int z)
	{
		x &= 0xFFF;
		y &= 0xFFF;
		z &= 0xFFF;
		float sinX = SinFromIndex(x);
		float cosX = CosFromIndex(x);
		float sinY = SinFromIndex(y);
		float cosY = CosFromIndex(y);
		float sinZ = SinFromIndex(z);
		float cosZ = CosFromIndex(z);
		Elements[0][0] = cosY * cosZ - sinX * sinY * sinZ;
		Elements[0][1] = (0f - cosX) * sinZ;
		Elements[0][2] = (0f - sinX) * cosY * sinZ - sinY * cosZ;
		Elements[1][0] = cosY * sinZ + sinX * sinY * cosZ;
		Elements[1][1] = cosX * cosZ;
		Elements[1][2] = sinX * cosY * cosZ - sinY * sinZ;
		Elements[2][0] = cosX * sinY;
		Elements[2][1] = 0f - sinX;
		Elements[2][2] = cosX * cosY;
		return this;
	}

	/// <summary>
	/// Radian counterpart of SetIndexedRotationInverse, with the same entry layout.
	/// </summary>
	public Matrix3F SetRotationInverseXyz(float x, float y, float z)
	{
		float sinX = Mathf.Sin(x);
		float cosX = Mathf.Cos(x);
		float sinY = Mathf.Sin(y);
		float cosY = Mathf.Cos(y);
		float sinZ = Mathf.Sin(z);
		float cosZ = Mathf.Cos(z);
		Elements[0][0] = cosY * cosZ - sinX * sinY * sinZ;
		Elements[0][1] = (0f - cosX) * sinZ;
		Elements[0][2] = (0f - sinX) * cosY * sinZ - sinY * cosZ;
		Elements[1][0] = cosY * sinZ + sinX * sinY * cosZ;
		Elements[1][1] = cosX * cosZ;
		Elements[1][2] = sinX * cosY * cosZ - sinY * sinZ;
		Elements[2][0] = cosX * sinY;
		Elements[2][1] = 0f - sinX;
		Elements[2][2] = cosX * cosY;
		return this;
	}

	/// <summary>
	/// Returns matrix × vector as a new vector, where each result component is one row dotted with
	/// the input. TransformVector computes the same product with the arguments swapped.
	/// </summary>
	public static Vector3F Transform(Vector3F vector, Matrix3F matrix)
	{
		Vector3F result = new Vector3F();
		result.X = vector.X * matrix[0][0] + vector.Y * matrix[0][1] + vector.Z * matrix[0][2];
		result.Y = vector.X * matrix[1][0] + vector.Y * matrix[1][1] + vector.Z * matrix[1][2];
		result.Z = vector.X * matrix[2][0] + vector.Y * matrix[2][1] + vector.Z * matrix[2][2];
		return result;
	}

	public static Vector3F TransformVector(Matrix3F matrix, Vector3F vector)
	{
		Vector3F result = new Vector3F();
		result.X = vector.X * matrix[0][0] + vector.Y * matrix[0][1] + vector.Z * matrix[0][2];
		result.Y = vector.X * matrix[1][0] + vector.Y * matrix[1][1] + vector.Z * matrix[1][2];
		result.Z = vector.X * matrix[2][0] + vector.Y * matrix[2][1] + vector.Z * matrix[2][2];
		return result;
	}
}
/// <summary>
/// Value-type vector of three FixedPoint components; all arithmetic goes through FixedPoint and
/// FixedMath. Because it is a struct, the in-place methods change only the variable they are called
/// on and return a copy. In a.Add(b).ScaleBy(c), the scaling lands on a temporary copy and a
/// receives only the addition.
/// </summary>
public struct Vector3Fixed
{
	public FixedPoint X;

	public FixedPoint Y;

	public FixedPoint Z;

	public override string ToString()
	{
		return "(" + X.ToString() + " ; " + Y.ToString() + " ; " + Z.ToString() + ")";
	}

	/// <summary>
	/// Three times the byte size of one FixedPoint, matching the three values Write emits.
	/// </summary>
	public static int GetSerializedSize()
	{
		return FixedPoint.SizeInBytes() * 3;
	}

	/// <summary>
	/// Writes X, Y and Z in that order. Load reads them back in the same order, so the two methods
	/// must change together.
	/// </summary>
	public void Write(ModFile file)
	{
		file.WriteUniqueId(X);
		file.WriteUniqueId(Y);
		file.WriteUniqueId(Z);
	}

	public void Load(ModFile file)
	{
		X = file.ReadUniqueId();
		Y = file.ReadUniqueId();
		Z = file.ReadUniqueId();
	}

	public void SetZero()
	{
		X = (Y = (Z = FixedMath.Zero));
	}

	public Vector3Fixed(Vector3Fixed other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
	}

	public Vector3Fixed(FixedPoint x, FixedPoint y, FixedPoint z)
	{
		X = x;
		Y = y;
		Z = z;
	}

	/// <summary>
	/// Compares each component with FixedPoint.AreEqual and stops at the first mismatch.
	/// </summary>
	public static bool IsEqual(Vector3Fixed left, Vector3Fixed right)
	{
		if (FixedPoint.AreEqual(left.X, right.X) && FixedPoint.AreEqual(left.Y, right.Y))
		{
			return FixedPoint.AreEqual(left.Z, right.Z);
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		// Unboxes a copy for the comparison; a null or other type returns false.
		return obj is Vector3Fixed && IsEqual(this, (Vector3Fixed)obj);
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	/// <summary>
	/// Built from FixedPoint.AreNotEqual rather than AreEqual. It returns true as soon as X or Y
	/// differ, otherwise it reports whether Z differs.
	/// </summary>
	public static bool IsNotEqual(Vector3Fixed left, Vector3Fixed right)
	{
		if (!FixedPoint.AreNotEqual(left.X, right.X) && !FixedPoint.AreNotEqual(left.Y, right.Y))
		{
			return FixedPoint.AreNotEqual(left.Z, right.Z);
		}
		return true;
	}

	public Vector3Fixed CopyFrom(Vector3Fixed other)
	{
		X = other.X;
		Y = other.Y;
		Z = other.Z;
		return this;
	}

	public Vector3Fixed Add(Vector3Fixed other)
	{
		X = FixedPoint.Add(X, other.X);
		Y = FixedPoint.Add(Y, other.Y);
		Z = FixedPoint.Add(Z, other.Z);
		return this;
	}

	public Vector3Fixed Subtract(Vector3Fixed other)
	{
		X = FixedPoint.Subtract(X, other.X);
		Y = FixedPoint.Subtract(Y, other.Y);
		Z = FixedPoint.Subtract(Z, other.Z);
		return this;
	}

	public static Vector3Fixed Sum(Vector3Fixed left, Vector3Fixed right)
	{
		return new Vector3Fixed(FixedPoint.Add(left.X, right.X), FixedPoint.Add(left.Y, right.Y), FixedPoint.Add(left.Z, right.Z));
	}

	public static Vector3Fixed Difference(Vector3Fixed left, Vector3Fixed right)
	{
		return new Vector3Fixed(FixedPoint.Subtract(left.X, right.X), FixedPoint.Subtract(left.Y, right.Y), FixedPoint.Subtract(left.Z, right.Z));
	}

	public static Vector3Fixed Negate(Vector3Fixed vector)
	{
		return new Vector3Fixed(FixedPoint.Negate(vector.X), FixedPoint.Negate(vector.Y), FixedPoint.Negate(vector.Z));
	}

	/// <summary>
	/// Multiplies each component through FixedPoint.Multiply, so rounding and range follow that
	/// type.
	/// </summary>
	public Vector3Fixed ScaleBy(FixedPoint factor)
	{
		X = FixedPoint.Multiply(X, factor);
		Y = FixedPoint.Multiply(Y, factor);
		Z = FixedPoint.Multiply(Z, factor);
		return this;
	}

	public Vector3Fixed DivideBy(FixedPoint divisor)
	{
		X = FixedPoint.Divide(X, divisor);
		Y = FixedPoint.Divide(Y, divisor);
		Z = FixedPoint.Divide(Z, divisor);
		return this;
	}

	public static Vector3Fixed Scaled(Vector3Fixed vector, FixedPoint factor)
	{
		return new Vector3Fixed(FixedPoint.Multiply(vector.X, factor), FixedPoint.Multiply(vector.Y, factor), FixedPoint.Multiply(vector.Z, factor));
	}

	public static Vector3Fixed Divided(Vector3Fixed vector, FixedPoint divisor)
	{
		return new Vector3Fixed(FixedPoint.Divide(vector.X, divisor), FixedPoint.Divide(vector.Y, divisor), FixedPoint.Divide(vector.Z, divisor));
	}

	public static FixedPoint Dot(Vector3Fixed left, Vector3Fixed right)
	{
		return FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(left.X, right.X), FixedPoint.Multiply(left.Y, right.Y)), FixedPoint.Multiply(left.Z, right.Z));
	}

	public static Vector3Fixed Cross(Vector3Fixed left, Vector3Fixed right)
	{
		return new Vector3Fixed(FixedPoint.Subtract(FixedPoint.Multiply(left.Y, right.Z), FixedPoint.Multiply(left.Z, right.Y)), FixedPoint.Subtract(FixedPoint.Multiply(left.Z, right.X), FixedPoint.Multiply(left.X, right.Z)), FixedPoint.Subtract(FixedPoint.Multiply(left.X, right.Y), FixedPoint.Multiply(left.Y, right.X)));
	}

	public FixedPoint Magnitude()
	{
		return MathUtils.SqrtFixed(FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(X, X), FixedPoint.Multiply(Y, Y)), FixedPoint.Multiply(Z, Z)));
	}

	public FixedPoint SqrMagnitude()
	{
		return FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(X, X), FixedPoint.Multiply(Y, Y)), FixedPoint.Multiply(Z, Z));
	}

	/// <summary>
	/// Computes the reciprocal 1/length once with FixedPoint.DivideFromInt and then multiplies,
	/// instead of making three divisions. A zero raw length leaves the vector unchanged. Either
	/// way, the length from before scaling is returned.
	/// </summary>
	public FixedPoint Normalize()
	{
		FixedPoint length = MathUtils.SqrtFixed(FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(X, X), FixedPoint.Multiply(Y, Y)), FixedPoint.Multiply(Z, Z)));
		if (length.RawValue != 0)
		{
			ScaleBy(FixedPoint.DivideFromInt(1, length));
		}
		return length;
	}

	/// <summary>
	/// Accepts indices 0 to 2 only; any other index throws InvalidOperationException. Since this is
	/// a struct, the setter can only be used on a variable, not on a value returned by a method or
	/// property.
	/// </summary>
	public FixedPoint this[int index]
	{
		get
		{
			return index switch
			{
				0 => X, 
				1 => Y, 
				2 => Z, 
				_ => throw new InvalidOperationException("Index " + index + "for CTooFloat is out of range"), 
			};
		}
		set
		{
			switch (index)
			{
			case 0:
				X = value;
				break;
			case 1:
				Y = value;
				break;
			case 2:
				Z = value;
				break;
			default:
				throw new InvalidOperationException("Index " + index + "for CTooFloat is out of range");
			}
		}
	}
}
/// <summary>
/// Fixed-point twin of Matrix3F, with the same row-major jagged storage and method layout and every
/// product and sum computed with FixedPoint operations. Its trig comes from FixedMath.Sin and
/// FixedMath.Cos on int angles rather than from SineTable.
/// </summary>
public class MatrixFixed
{
	public FixedPoint[][] Elements = new FixedPoint[3][];

	public FixedPoint[] this[int row] => Elements[row];

	public MatrixFixed()
	{
		for (int i = 0; i < 3; i++)
		{
			Elements[i] = new FixedPoint[3];
		}
	}

	public MatrixFixed CopyFrom(MatrixFixed other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = other[i][j];
			}
		}
		return this;
	}

	/// <summary>
	/// Computes this × other, staging results in a temporary for the same reason as
	/// Matrix3F.Multiply.
	/// </summary>
	public MatrixFixed Multiply(MatrixFixed other)
	{
		MatrixFixed product = new MatrixFixed();
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				product[i][j] = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(Elements[i][0], other[0][j]), FixedPoint.Multiply(Elements[i][1], other[1][j])), FixedPoint.Multiply(Elements[i][2], other[2][j]));
			}
		}
		CopyFrom(product);
		return this;
	}

	public MatrixFixed Add(MatrixFixed other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = FixedPoint.Add(Elements[i][j], other[i][j]);
			}
		}
		return this;
	}

	public MatrixFixed Subtract(MatrixFixed other)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = FixedPoint.Subtract(Elements[i][j], other[i][j]);
			}
		}
		return this;
	}

	public MatrixFixed Scale(FixedPoint factor)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = FixedPoint.Multiply(Elements[i][j], factor);
			}
		}
		return this;
	}

	/// <summary>
	/// Adds the scalar to all nine entries, not to the diagonal only.
	/// </summary>
	public MatrixFixed Add(FixedPoint value)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = FixedPoint.Add(Elements[i][j], value);
			}
		}
		return this;
	}

	/// <summary>
	/// Does the same work as Scale.
	/// </summary>
	public MatrixFixed ScaleInPlace(FixedPoint factor)
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = FixedPoint.Multiply(Elements[i][j], factor);
			}
		}
		return this;
	}

	/// <summary>
	/// Sets FixedMath.One on the diagonal and FixedMath.Zero elsewhere, replacing all entries.
	/// </summary>
	public MatrixFixed Identity()
	{
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				Elements[i][j] = ((i == j) ? FixedMath.One : FixedMath.Zero);
			}
		}
		return this;
	}

	/// <summary>
	/// Uses SetRotationXyz when forward is true and SetRotationZyx otherwise. The ints go to
	/// FixedMath unmasked, so any wrapping of angles is left to FixedMath.
	/// </summary>
	public MatrixFixed(int x, int y, int z, bool forward)
		: this()
	{
		if (forward)
		{
			SetRotationXyz(x, y, z);
		}
		else
		{
			SetRotationZyx(x, y, z);
		}
	}

	public void SetAxisRotation(Vector3Fixed axis, int angle)
	{
		// Negates the angle, so the result rotates by −angle about the axis, in FixedMath's angle
		// units.
		SetAxisAngleMatrix(axis, FixedMath.Sin(-angle), FixedMath.Cos(-angle));
	}

	/// <summary>
	/// Same axis-angle formula as Matrix3F.SetAxisAngleMatrix, rounded at each FixedPoint multiply.
	/// The axis needs unit length in fixed point for a pure rotation.
	/// </summary>
	public void SetAxisAngleMatrix(Vector3Fixed axis, FixedPoint sin, FixedPoint cos)
	{
		FixedPoint oneMinusCos = FixedPoint.Subtract(FixedMath.One, cos);
		Elements[0][0] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.X), axis.X), cos);
		Elements[0][1] = FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.X), axis.Y), FixedPoint.Multiply(sin, axis.Z));
		Elements[0][2] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.X), axis.Z), FixedPoint.Multiply(sin, axis.Y));
		Elements[1][0] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.X), axis.Y), FixedPoint.Multiply(sin, axis.Z));
		Elements[1][1] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.Y), axis.Y), cos);
		Elements[1][2] = FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.Y), axis.Z), FixedPoint.Multiply(sin, axis.X));
		Elements[2][0] = FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.X), axis.Z), FixedPoint.Multiply(sin, axis.Y));
		Elements[2][1] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.Y), axis.Z), FixedPoint.Multiply(sin, axis.X));
		Elements[2][2] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(oneMinusCos, axis.Z), axis.Z), cos);
	}

	/// <summary>
	/// Same entry layout as Matrix3F.SetRotationXyz, equal to Rx(x)·Ry(y)·Rz(z).
	/// </summary>
	public MatrixFixed SetRotationXyz(int x, int y, int z)
	{
		FixedPoint sinX = FixedMath.Sin(x);
		FixedPoint cosX = FixedMath.Cos(x);
		FixedPoint sinY = FixedMath.Sin(y);
		FixedPoint cosY = FixedMath.Cos(y);
		FixedPoint sinZ = FixedMath.Sin(z);
		FixedPoint cosZ = FixedMath.Cos(z);
		Elements[0][0] = FixedPoint.Multiply(cosZ, cosY);
		Elements[0][1] = FixedPoint.Multiply(FixedPoint.Negate(cosY), sinZ);
		Elements[0][2] = sinY;
		Elements[1][0] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(sinX, sinY), cosZ), FixedPoint.Multiply(sinZ, cosX));
		Elements[1][1] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(FixedPoint.Negate(sinX), sinY), sinZ), FixedPoint.Multiply(cosX, cosZ));
		Elements[1][2] = FixedPoint.Multiply(FixedPoint.Negate(sinX), cosY);
		Elements[2][0] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(FixedPoint.Negate(cosX), sinY), cosZ), FixedPoint.Multiply(sinX, sinZ));
		Elements[2][1] = FixedPoint.Add(FixedPoint.Multiply(FixedPoint.Multiply(cosX, sinY), sinZ), FixedPoint.Multiply(sinX, cosZ));
		Elements[2][2] = FixedPoint.Multiply(cosX, cosY);
		return this;
	}

	/// <summary>
	/// Entries follow the layout of Matrix3F.SetIndexedRotationInverse, equal to
	/// Rz(z)·Rx(−x)·Ry(−y).
	/// </summary>
	public MatrixFixed SetRotationZyx(int x, int y, int z)
	{
		FixedPoint sinX = FixedMath.Sin(x);
		FixedPoint cosX = FixedMath.Cos(x);
		FixedPoint sinY = FixedMath.Sin(y);
		FixedPoint cosY = FixedMath.Cos(y);
		FixedPoint sinZ = FixedMath.Sin(z);
		FixedPoint cosZ = FixedMath.Cos(z);
		Elements[0][0] = FixedPoint.Subtract(FixedPoint.Multiply(cosY, cosZ), FixedPoint.Multiply(FixedPoint.Multiply(sinX, sinY), sinZ));
		Elements[0][1] = FixedPoint.Multiply(FixedPoint.Negate(cosX), sinZ);
		Elements[0][2] = FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(FixedPoint.Negate(sinX), cosY), sinZ), FixedPoint.Multiply(sinY, cosZ));
		Elements[1][0] = FixedPoint.Add(FixedPoint.Multiply(cosY, sinZ), FixedPoint.Multiply(FixedPoint.Multiply(sinX, sinY), cosZ));
		Elements[1][1] = FixedPoint.Multiply(cosX, cosZ);
		Elements[1][2] = FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(sinX, cosY), cosZ), FixedPoint.Multiply(sinY, sinZ));
		Elements[2][0] = FixedPoint.Multiply(cosX, sinY);
		Elements[2][1] = FixedPoint.Negate(sinX);
		Elements[2][2] = FixedPoint.Multiply(cosX, cosY);
		return this;
	}

	/// <summary>
	/// Computes matrix × vector with FixedPoint arithmetic. The result starts as
	/// default(Vector3Fixed) and every component is then overwritten. TransformVector is the same
	/// with the arguments swapped.
	/// </summary>
	public static Vector3Fixed Transform(Vector3Fixed vector, MatrixFixed matrix)
	{
		Vector3Fixed result = default(Vector3Fixed);
		result.X = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[0][0]), FixedPoint.Multiply(vector.Y, matrix[0][1])), FixedPoint.Multiply(vector.Z, matrix[0][2]));
		result.Y = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[1][0]), FixedPoint.Multiply(vector.Y, matrix[1][1])), FixedPoint.Multiply(vector.Z, matrix[1][2]));
		result.Z = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[2][0]), FixedPoint.Multiply(vector.Y, matrix[2][1])), FixedPoint.Multiply(vector.Z, matrix[2][2]));
		return result;
	}

	public static Vector3Fixed TransformVector(MatrixFixed matrix, Vector3Fixed vector)
	{
		Vector3Fixed result = default(Vector3Fixed);
		result.X = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[0][0]), FixedPoint.Multiply(vector.Y, matrix[0][1])), FixedPoint.Multiply(vector.Z, matrix[0][2]));
		result.Y = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[1][0]), FixedPoint.Multiply(vector.Y, matrix[1][1])), FixedPoint.Multiply(vector.Z, matrix[1][2]));
		result.Z = FixedPoint.Add(FixedPoint.Add(FixedPoint.Multiply(vector.X, matrix[2][0]), FixedPoint.Multiply(vector.Y, matrix[2][1])), FixedPoint.Multiply(vector.Z, matrix[2][2]));
		return result;
	}
}
