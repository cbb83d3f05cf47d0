/*
 * Collects float, vector and quaternion helpers built on Unity types, number parsing and
 * formatting with the invariant culture, and fixed-point math on FixedPoint, whose Divide itself
 * calls AbsFixed and AbsLong here. The fixed-point part is built in layers: Multiply, Divide and
 * DivideByInt feed the series behind LogFixed and ExpFixed, and PowFixed combines them as
 * exp(b·ln|x|). SqrtFixed and ReciprocalSqrtFixed use integer iteration instead of a series. The
 * sine, cosine and arc-cosine helpers read FixedMath tables and blend neighbouring entries with
 * LerpFixed. Every member is static and keeps no state, and the vector and quaternion flips share
 * the FlipAxis enum.
 */
using UnityEngine;
using MathF = UnityEngine.Mathf;

public static class MathUtils
{
    /// <summary>
    /// Mirror or half-turn applied by FlipQuaternion and FlipVector3. FlipVector3 acts only on the
    /// three Flip values and returns the vector unchanged for the Rotate ones.
    /// </summary>
    public enum FlipAxis
    {
        None,
        FlipX,
        FlipY,
        FlipZ,
        RotateX180,
        RotateY180,
        RotateZ180
    }

    public const float Epsilon = 0.0001f;
    public const float TwoPi = MathF.PI * 2f;
    public const float HalfPi = MathF.PI / 2f;
    /// <summary>
    /// 2^24: above this magnitude a float can no longer represent every integer.
    /// </summary>
    public const double FloatExactLimit = 1024 * 1024 * 16;

    // MATH

    public static float Square(float a) 
    {
        return a * a;
    }

    public static int SquareInt(int a)
    {
        return a * a;
    }

    public static bool IsNearZero(float a)
    {
        return MathF.Abs(a) < Epsilon;
    }

    public static int Sign(int a)
    {
        // Each comparison contributes 0 or 1, so the result is -1, 0 or 1; -5 gives 0 - 1.
        return (a > 0 ? 1 : 0) - (a < 0 ? 1 : 0);
    }

    public static bool ApproximatelyEqual(float a, float b)
    {
        return MathF.Abs(a - b) < Epsilon;
    }

    public static bool ApproximatelyEqualDouble(double a, double b)
    {
        // The float Epsilon is widened to double, so this overload tolerates the same 0.0001
        // difference.
        const double tolerance = Epsilon;

        return System.Math.Abs(a - b) < tolerance;
    }

    public static long AbsLong(long a)
    {
        if (a < 0)
            return -a;
        else
            return a;
    }

    public static bool IsGreaterApprox(float a, float b)
    {
        return a > b + Epsilon;
    }

    public static bool IsLessApprox(float a, float b)
    {
        return a < b - Epsilon;
    }

    public static bool IsLessOrEqualApprox(float a, float b)
    {
        return a <= b + Epsilon;
    }

    public static bool IsGreaterOrEqualApprox(float a, float b)
    {
        return a >= b - Epsilon;
    }

    public static bool IsDefinitelyGreaterOrEqual(float a, float b)
    {
        // Unlike IsGreaterOrEqualApprox, a must exceed b by at least Epsilon, so a == b gives
        // false.
        return a >= b + Epsilon;
    }

    public static double Max(double a, double b)
    {
        return (a > b) ? a : b;
    }

    public static int TruncateToInt(float a)
    {
        // Rounds toward zero: -2.7 gives -2 and 2.7 gives 2.
        return (a < 0) ? MathF.CeilToInt(a) : MathF.FloorToInt(a);
    }

    public static Vector3 LerpVector3(Vector3 a, Vector3 b, float c)
    {
        // c is not clamped, so values outside 0..1 extrapolate beyond a or b.
        return a * (1 - c) + b * c;
    }

    public static float ClampWithMargin(float a, float b, float c = 1f, float d = 0f)
    {
        // b is scaled by c, and the allowed range then runs from 0 to b on whichever side b lies,
        // widened by d at both ends. Example: a = 5, b = 3, c = 1, d = 0.5 clamps to [-0.5, 3.5]
        // and gives 3.5; b = -3 would give [-3.5, 0.5].
        b = b * c;

        if (b >= 0)
            return MathF.Clamp(a, -d, b + d);
        else
            return MathF.Clamp(a, b - d, d);
    }

    public static float ClampedPow(float a, float b, float c)
    {
        // Bases up to 1 skip the power and return the larger of a and c, so c acts as a floor
        // there.
        if (a <= 1f)
            return MathF.Max(c, a);
        else
            return MathF.Pow(a, b);
    }

    public static int BitLength(int a)
    {
        // Counts right shifts until a reaches zero, so 5 (binary 101) gives 3. Zero and negative
        // input give 0 because the loop never runs.
        int n = 0;

        while (a > 0)
        {
            a >>= 1;
            n++;
        }

        return n;
    }
    
    /// <summary>
    /// Cubic spline interpolation between vector3's
    /// </summary>
    public static Vector3 CatmullRomVector3(Vector3 ip0, Vector3 i, Vector3 i1, Vector3 ip2, float los)
    {
        // Cubic Hermite blend from i to i1, with Catmull-Rom tangents taken from the neighbours
        // ip0 and ip2. los = 0 gives i; at los = 1 the weights a, b, c, d become 0, 1, 0, 0 and
        // give i1.
        float loSq = los * los;
        float loCB = loSq * los;

        Vector3 m0 = 0.5f * (i1 - ip0);

        Vector3 m1 = 0.5f * (ip2 - i);

        const float fpf = 2f;

        float a = fpf * loCB - 3f * loSq + 1f;
        float b = -fpf * loCB + 3f * loSq;
        float c = loCB - 2f * loSq + los;
        float d = loCB - loSq;
        return a * i + b * i1 + c * m0 + d * m1;
    }

    /// <summary>
    /// Cubic spline interpolation
    /// </summary>
    public static float CatmullRomFloat(float ip0, float i, float i1, float ip2, float los)
    {
        // Same weights as CatmullRomVector3, applied to scalars.
        float loSq = los * los;
        float loCB = loSq * los;

        float m0 = 0.5f * (i1 - ip0);

        float m1 = 0.5f * (ip2 - i);

        const float fpf = 2f;

        float a = fpf * loCB - 3f * loSq + 1f;
        float b = -fpf * loCB + 3f * loSq;
        float c = loCB - 2f * loSq + los;
        float d = loCB - loSq;
        return a * i + b * i1 + c * m0 + d * m1;
    }

    public static Quaternion SquadQuaternion(Quaternion ip0, Quaternion i, Quaternion i1, Quaternion ip2, float los)
    {
        // The tangents m0 and m1 come from each key's neighbours. The curve slerps between the
        // direct slerp of the keys and the slerp of the tangents, with weight 2t(1-t). That weight
        // is 0 at both ends, so the keys are hit exactly.
        Quaternion m0 = ComputeSquadTangent(ip0, i, i1);
        Quaternion m1 = ComputeSquadTangent(i, i1, ip2);

        float c = 2f * los * (1 - los);

        Quaternion end = SlerpQuaternion(i, i1, los);

        Quaternion mid = SlerpQuaternion(m0, m1, los);

        return SlerpQuaternion(end, mid, c);
    }

    public static Quaternion ComputeSquadTangent(Quaternion ip0, Quaternion i, Quaternion i1)
    {
        // The conjugate serves as the inverse, which holds only for unit quaternions. The tangent
        // is i * exp(-(log(inv*ip0) + log(inv*i1)) / 4).
        Quaternion inv = Conjugate(i);

        Quaternion ipc0 = QuaternionLog(inv * ip0);
        Quaternion ipc1 = QuaternionLog(inv * i1);
        Quaternion res = new Quaternion(-0.25f * (ipc0.x + ipc1.x), -0.25f * (ipc0.y + ipc1.y), -0.25f * (ipc0.z + ipc1.z), -0.25f * (ipc0.w + ipc1.w));

        return i * QuaternionExp(res);
    }

    public static Quaternion SlerpQuaternion(Quaternion i, Quaternion i1, float t)
    {
        return Quaternion.Slerp(i, i1, t);
    }

    public static Quaternion Conjugate(Quaternion i)
    {
        Quaternion res = new Quaternion(0, 0, 0, 0);

        res.x = -i.x;
        res.y = -i.y;
        res.z = -i.z;
        res.w =  i.w;

        return res;
    }

    public static Quaternion QuaternionLog(Quaternion a)
    {
        // For a unit quaternion (v·sin θ, cos θ) this returns (v·θ, 0). When |w| is not below 1,
        // or sin θ is under 0.0001, the vector part comes back unscaled with w cleared.
        Quaternion res = a;
        res.w = 0;

        if (MathF.Abs(a.w) < 1.0)
        {
            float angle = MathF.Acos(a.w);
            float sin = MathF.Sin(angle);

            if (MathF.Abs(sin) > 0.0001)
            {
                float coef = angle / sin;

                res.x = a.x * coef;
                res.y = a.y * coef;
                res.z = a.z * coef;
            }
        }

        return res;
    }

    public static Quaternion QuaternionExp(Quaternion a)
    {
        // Inverse of QuaternionLog: the length of the vector part is the angle θ, and the result
        // is (v·sin θ/θ, cos θ). When sin θ is under 0.0001 the vector part is left as given and
        // only w is set.
        Quaternion res = a;

        float angle = MathF.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z);
        float sin = MathF.Sin(angle);

        res.w = MathF.Cos(angle);

        if (MathF.Abs(sin) > 0.0001)
        {
            float coef = sin / angle;

            res.x = coef * a.x;
            res.y = coef * a.y;
            res.z = coef * a.z;
        }

        return res;
    }

    // STRING

    public static bool TryParseDouble(string a, out double b)
    {
        // NumberStyles.Any with the invariant culture accepts '.' as the decimal point, plus
        // signs, whitespace, group separators, exponents and a currency symbol, whatever the
        // device locale. It returns false instead of throwing; ParseDouble and ParseFloat throw on
        // the same input.
        return double.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out b);
    }

    public static bool TryParseFloat(string a, out float b)
    {
        return float.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out b);
    }

    public static double ParseDouble(string a)
    {
        return double.Parse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
    }


    public static float ParseFloat(string a)
    {
        return float.Parse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string FormatDouble(double a)
    {
        // The invariant culture always writes '.' as the decimal point.
        return a.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Mod and array indexing
    public static int IntModulo(int a, int b)
    {
        // Repeated subtraction or addition brings a into [0, b), so -7 with b = 3 gives 2. The
        // loops run about |a|/b times, and a non-positive b returns 0.
        if (b <= 0) return 0;

        while (a >= b)
            a -= b;
        while (a < 0)
            a += b;
        return a;
    }

    // Returns a mod b in the range [0, b)
    public static float FloatModulo(float a, float b)
    {
        // A non-positive b gives 0. Each loop step moves a by one b, so a large ratio of |a| to b
        // takes that many iterations.
        if (b <= 0)
            return 0;

        while (a >= b)
            a -= b;
        while (a < 0)
            a += b;
        return a;
    }

    // Wraps a into the range [-b/2, b/2), used to keep numbers centered around 0
    public static float WrapSymmetric(float a, float b)
    {
        while (a >= b * 0.5f) a -= b;
        while (a < -b * 0.5f) a += b;
        // a now lies in [-b/2, b/2): 190 with b = 360 ends as -170, and 180 ends as -180.
        return a;
    }

    public static float ReplaceIfEqual(float a, float b, float c)
    {
        // Returns b in place of a only when a equals c exactly.
        return a == c ? b : a;
    }

    public static float ReplaceIfLess(float a, float b, float c)
    {
        // Returns b when a is below c, otherwise a.
        return c > a ? b : a;
    }

    public static Matrix4x4 RotationXMatrix(float angle)
    {
        // Quaternion.Euler takes degrees, so angle is in degrees; the matrix has no translation
        // and unit scale.
        return Matrix4x4.TRS(UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(angle, 0f, 0f), UnityEngine.Vector3.one);
    }

    public static Matrix4x4 RotationYMatrix(float angle)
    {
        return Matrix4x4.TRS(UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(0f, angle, 0f), UnityEngine.Vector3.one);
    }

    public static FixedPoint AbsFixed(FixedPoint z)
    {
        if (z.RawValue < 0)
            return FixedPoint.Negate(z);
        else
            return z;
    }

    public static FixedPoint Min(FixedPoint a, FixedPoint b)
    {
        // On a tie, both Min and Max return b.
        return (a.RawValue < b.RawValue) ? a : b;
    }

    public static FixedPoint Max(FixedPoint a, FixedPoint b)
    {
        return (a.RawValue > b.RawValue) ? a : b;
    }

    public static FixedPoint ClampFixed(FixedPoint a, FixedPoint min, FixedPoint max)
    {
        if (FixedPoint.Less(a, min))
            return min;
        if (FixedPoint.Greater(a, max))
            return max;

        return a;
    }

    public static FixedPoint ClampToUnit(FixedPoint a)
    {
        if (FixedPoint.Less(a, FixedMath.Zero))
            return FixedMath.Zero;
        if (FixedPoint.Greater(a, FixedMath.One))
            return FixedMath.One;

        return a;
    }

    public static bool SameSign(FixedPoint a, FixedPoint b)
    {
        // XOR leaves the top bit set only where the sign bits differ. Zero counts as non-negative,
        // so SameSign(0, -1) is false.
        return ((a.RawValue ^ b.RawValue) & long.MinValue) == 0;
    }

    public static bool OppositeSign(FixedPoint a, FixedPoint b)
    {
        return ((a.RawValue ^ b.RawValue) & long.MinValue) != 0;
    }

    public static FixedPoint SquareFixed(FixedPoint z)
    {
        return FixedPoint.Multiply(z, z);
    }

    public static int SquareOfInt(int z)
    {
        return z * z;
    }

    public static FixedPoint LogFixed(FixedPoint x) 
    {
        // Exactly 1 and every non-positive x both return zero.
        if (FixedPoint.EqualsInt(x, 1))
            return FixedMath.Zero;
        if (FixedPoint.LessOrEqualInt(x, 0))
            return FixedMath.Zero;
        int exp = 0;
        // Multiplies or divides by e until x lies in [0.607, 1.649), about e^-0.5 to e^0.5,
        // counting the steps in exp. Example: 4 becomes about 1.47 with exp=1. The ln(1+y) series
        // below needs about 1/(1-|y|) terms, so near 2 it would run for ever.
        if (FixedPoint.Less(x, FixedPoint.FromThousandths(607)))
        {
            do
            {
                exp--;
                x = FixedPoint.Multiply(x, FixedMath.E);
            } while (FixedPoint.Less(x, FixedPoint.FromThousandths(607)));
        }
        else
        {
            while (FixedPoint.GreaterOrEqual(x, FixedPoint.FromThousandths(1649)))
            {
                x = FixedPoint.Divide(x, FixedMath.E);
                exp++;
            }
        }
        // Series ln(1+y) = y - y²/2 + y³/3 - …: term holds (-1)^(k+1)·y^k, built by repeated
        // multiplication by -y, and each term divided by k is added. The loop stops once a term
        // rounds to raw zero, and adding exp then restores ln(e^exp).
        x = FixedPoint.SubtractInt(x,  1);
        FixedPoint term = x;
        FixedPoint result = x;
        FixedPoint nexp = FixedMath.One;
        int i = 1;
        while (nexp.RawValue != 0)
        {
            term = FixedPoint.Multiply(term, FixedPoint.Negate(x));
            nexp = FixedPoint.DivideByInt(term, ++i);
            result = FixedPoint.Add(result, nexp);
        }
        return FixedPoint.AddInt(result, exp);
    }

    public static FixedPoint ExpFixed(FixedPoint x)
    {
        // Inputs below -20 return zero. Otherwise this sums the Taylor series 1 + x + x²/2! + …,
        // making each term q from the one before times x/i, and stops when a term rounds to raw
        // zero. x/i is a truncating raw division, so each factor is biased slightly toward zero.
        if(FixedPoint.LessThanInt(x, -20))
            return FixedMath.Zero;
        FixedPoint q = FixedMath.One;
        FixedPoint result = FixedMath.One;
        CAssert.Check(FixedPoint.LessOrEqualInt(x, 28), "");
        FixedPoint t = new FixedPoint();
        int i = 1;
        while (q.RawValue != 0)
        {
            t.RawValue = x.RawValue / i;
            q = FixedPoint.Multiply(q, t);
            result.RawValue += q.RawValue;
            i++;
        }
        return result;
    }

    public static FixedPoint PowFixed(FixedPoint x, FixedPoint bn)
    {
        // Zero base gives 0 for any exponent, including 0. Otherwise the result is exp(bn *
        // ln|x|), negated for a negative base with an odd integer part of bn.
        if (x.RawValue == 0)
            return FixedMath.Zero;
        if (FixedPoint.LessThanInt(x, 0) && (bn.RawValue & FixedMath.ToRaw(1)) != 0)
            return FixedPoint.Negate(ExpFixed(FixedPoint.Multiply(bn, LogFixed(FixedPoint.Negate(x)))));
        else
            return ExpFixed(FixedPoint.Multiply(bn, LogFixed(AbsFixed(x))));
    }

    public static FixedPoint SqrtFixed(FixedPoint value)
    {
        if (value.RawValue == 0)
            return FixedMath.Zero;
        // Takes the integer square root of RawValue·2^32, which is the raw form of sqrt(value).
        // Integer part 0 uses shift 0; parts below 2^8, 2^16 and 2^24 use shifts 4, 8 and 12;
        // larger ones use 16. This keeps the shifted index under 2^64 but zeroes the result's
        // lowest shift bits. Example, 4.0: shift 4, index 2^58, root 2^29, which shifts back to
        // 2^33 = 2.0.
        int shift;
        int integerPart = value.ToInt();
        if (integerPart == 0)
            shift = 0;
        else if ((integerPart & 0xFFFFFF00) == 0)
            shift = 4;
        else if ((integerPart & 0xFFFF0000) == 0)
            shift = 8;
        else if ((integerPart & 0xFF000000) == 0)
            shift = 12;
        else
            shift = 16;

        ulong index = (ulong)value.RawValue << (FixedPoint.FractionBits - 2 * shift);

        // guess
        ulong guess = (index >> 1) + 1;
        // Newton steps g = (g + index/g)/2 fall from the start index/2 + 1, which is never below
        // the root. They stop at the first step that does not decrease, which leaves
        // floor(sqrt(index)).
        ulong nextGuess = (guess + index / guess) >> 1;
        while (nextGuess < guess)
        {
            guess = nextGuess;
            nextGuess = (guess + index / guess) >> 1;
        }
        return new FixedPoint((long)guess << shift);
    }

    public static FixedPoint ArcTangentFixed(FixedPoint a, FixedPoint b)
    {
        // Approximates atan2(a, b) in radians. For b ≥ 0, 0.1963r³ - 0.9817r with r = (b - |a|)/(b
        // + |a|) is added to π/4. For b < 0, r = (b + |a|)/(|a| - b) and the base is 3π/4. The
        // sign follows a. Example: a = 1, b = 0 gives r = -1 and -0.1963 + 0.9817 + 0.7854 ≈
        // 1.5708.
        FixedPoint absA = MathUtils.AbsFixed(a);

        FixedPoint absAngle;
        // When |a| is at most |b|/65536 the point is treated as lying on the b axis: 0 for b ≥ 0,
        // including a = b = 0, and π for b < 0. Past this test |a| > 0, so neither divisor below
        // can be zero.
        if (absA.RawValue <= (MathUtils.AbsFixed(b).RawValue >> 16))
        {
            if (FixedPoint.GreaterOrEqualInt(b, 0))
                return FixedMath.Zero;
            else
                return FixedMath.Pi;
        }
        else
        {
            absAngle = FixedPoint.DivideByInt(FixedMath.Pi, 4);
            if (FixedPoint.GreaterOrEqualInt(b, 0))
            {
                FixedPoint ratio = FixedPoint.Divide(FixedPoint.Subtract(b, absA), FixedPoint.Add(b, absA));
                absAngle = FixedPoint.Add(FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(FixedPoint.Multiply(FixedMath.FromMillionths(196300), ratio), ratio), ratio), FixedPoint.Multiply(FixedMath.FromMillionths(981700), ratio)), absAngle);
            }
            else
            {
                FixedPoint ratio = FixedPoint.Divide(FixedPoint.Add(b, absA), FixedPoint.Subtract(absA, b));
                absAngle = FixedPoint.Add(FixedPoint.Subtract(FixedPoint.Multiply(FixedPoint.Multiply(FixedPoint.Multiply(FixedMath.FromMillionths(196300), ratio), ratio), ratio), FixedPoint.Multiply(FixedMath.FromMillionths(981700), ratio)), FixedPoint.MultiplyInt(absAngle, 3));
            }
        }

        if (FixedPoint.LessThanInt(a, 0))
            return FixedPoint.Negate(absAngle);
        else
            return absAngle;
    }

    public static int CeilToInt(FixedPoint value)
    {
        // Adding FractionMask, just under 1.0, before the floor rounds any fraction up: 2.0 stays
        // 2, 2.1 gives 3 and -1.5 gives -1.
        value.RawValue += FixedPoint.FractionMask;
        return value.ToInt();
    }

    // TRIANGLES

    public static FixedPoint SignFixed(FixedPoint x)
    {
        // The difference is an int, so the int constructor applies and the result is -1.0, 0 or
        // 1.0, not a raw unit.
        return new FixedPoint((x.RawValue > 0 ? 1 : 0) - (x.RawValue < 0 ? 1 : 0));
    }

    public static FixedPoint LerpFixed(FixedPoint a, FixedPoint b, FixedPoint f)
    {
        // Unclamped a·(1-f) + b·f, so f outside 0..1 extrapolates.
        return FixedPoint.Add(FixedPoint.Multiply(a, FixedPoint.SubtractFromInt(1, f)), FixedPoint.Multiply(b, f));
    }

    public static FixedPoint LerpFixedByDirection(FixedPoint a, FixedPoint b, FixedPoint c, FixedPoint n)
    {
        // Non-negative n blends from a toward c, and negative n blends from a toward b by -n; n =
        // -1 gives b and n = 1 gives c.
        return FixedPoint.GreaterOrEqualInt(n, 0) ? LerpFixed(a, c, n) : LerpFixed(a, b, FixedPoint.Negate(n));
    }

    // STATIC LOOK UP
    
    public static FixedPoint ArcCosineLookupNearest(FixedPoint a)
    {
        // Maps a from [-1, 1] to an index via (a+1)/2·2000, truncated and then clamped to [0,
        // 2000]. So a = 0 reads entry 1000 and a = 0.5 reads entry 1500.
        int i = FixedPoint.MultiplyInt(FixedPoint.ShiftRight(FixedPoint.Add(a, FixedMath.One), 1), FixedPoint.TableLength - 1).ToInt();
        return FixedMath.ArcCosineTable[UnityEngine.Mathf.Clamp(i, 0, FixedPoint.TableLength - 1)];
    }

    public static FixedPoint ArcCosineLookupInterpolated(FixedPoint a)
    {
        // The ends are handled first so i stays at most 1999 and i + 1 is a valid index. Between
        // them, the fractional part of f blends the two neighbouring entries.
        if (FixedPoint.LessOrEqualInt(a, -1))
            return FixedMath.ArcCosineTable[0];
        else if (FixedPoint.GreaterOrEqualInt(a, 1))
            return FixedMath.ArcCosineTable[FixedPoint.TableLength - 1];

        FixedPoint f = FixedPoint.MultiplyInt(FixedPoint.ShiftRight(FixedPoint.Add(a, FixedMath.One), 1), FixedPoint.TableLength - 1);
        int i = f.ToInt();
        FixedPoint indV = FixedMath.ArcCosineTable[i];
        FixedPoint indV1 = FixedMath.ArcCosineTable[i + 1];
        return LerpFixed(indV, indV1, FixedPoint.SubtractInt(f, i));
    }

    public static FixedPoint SineLookupFixed(FixedPoint a)
    {
        // a is measured in table steps, not radians. Masking with 4095 wraps the index over a
        // 4096-step period and also folds negative values. The fraction of a blends entry ai with
        // entry ai + 1.
        int ai = a.ToInt();
        FixedPoint indV1 = FixedMath.SineTable[ai & 4095];
        FixedPoint indV2 = FixedMath.SineTable[(ai + 1) & 4095];
        return LerpFixed(indV1, indV2, FixedPoint.SubtractInt(a, ai));
    }

    public static FixedPoint CosineLookupFixed(FixedPoint a)
    {
        // 1024 steps, a quarter of the 4096-step period, turn the sine lookup into cosine.
        return SineLookupFixed(FixedPoint.AddInt(a, 1024));
    }

    public static FixedPoint ReciprocalSqrtFixed(FixedPoint x)
    {
        // Non-positive x returns zero. Otherwise x is scaled by powers of 4 into [0.25, 1), with
        // each step counted in exp, so the result needs only a power-of-two correction at the end.
        if (FixedPoint.LessOrEqualInt(x, 0))
            return FixedMath.Zero;
        int exp = 0;
        if ((x.RawValue & FixedPoint.IntegerMask) != 0)
        {
            do
            {
                x.RawValue >>= 2;
                exp++;
            } while ((x.RawValue & FixedPoint.IntegerMask) != 0);
        }
        else
        {
            while ((x.RawValue & FixedPoint.FractionMask) < (1L << 30))
            {
                x.RawValue <<= 2;
                exp--;
            }
        }
        // Builds y in result bit by bit from 0.5, trying each 2^-(i+1) for i = 1..15 and keeping
        // it while y²·x stays within FixedMath.ReciprocalSqrtLimit. term holds y²·x and poly holds
        // y·x, so (y + d)²·x = term + 2d·poly + d²·x takes only shifts.
        FixedPoint result = FixedPoint.FromHundredths(50);
        FixedPoint term = FixedPoint.ShiftRight(x, 2);
        FixedPoint poly = FixedPoint.ShiftRight(x, 1);
        for (int i = 1; i < 16; i++)
        {
            FixedPoint t = FixedPoint.Add(FixedPoint.Add(term, FixedPoint.ShiftRight(poly, i)), FixedPoint.ShiftRight(x, 2 * i + 2));
            if (FixedPoint.LessOrEqual(t, FixedMath.ReciprocalSqrtLimit))
            {
                result = FixedPoint.Add(result, FixedPoint.ShiftRight(FixedMath.One, i + 1));
                term = t;
                poly = FixedPoint.Add(poly, FixedPoint.ShiftRight(x, i + 1));
            }
        }

        // Both branches multiply result by 2^(1-exp): 2^-exp undoes the scaling of x, and the
        // extra factor 2 applies to the searched value.
        if (exp > 0)
            return FixedPoint.ShiftRight(result, exp - 1);
        else
            return FixedPoint.ShiftLeft(result, -exp + 1);
    }

    public static FixedPoint ClampWithStep(FixedPoint a, FixedPoint b, FixedPoint c)
    {
        // Moves a one step of c toward b when it lies more than c away, and snaps to b when it is
        // within c. Example with b = 5 and c = 2: a = 10 gives 8 and a = 6 gives 5.
        if (FixedPoint.Greater(a, FixedPoint.Add(b, c)))
            return FixedPoint.Subtract(a, c);
        else if (FixedPoint.Less(a, FixedPoint.Subtract(b, c)))
            return FixedPoint.Add(a, c);

        return b;
    }

    public static Quaternion FlipQuaternion(this Quaternion a, FlipAxis c)
    {
        // A mirror keeps its own axis's component and w and negates the other two, so FlipX
        // matches FlipVector3's negation of x. The Rotate cases apply a 180-degree turn about that
        // axis after a, and None returns a unchanged.
        switch (c)
        {
            case FlipAxis.FlipX:
                {
                    a = new Quaternion(a.x, -a.y, -a.z, a.w);
                }
                break;

            case FlipAxis.FlipY:
                {
                    a = new Quaternion(-a.x, a.y, -a.z, a.w);
                }
                break;

            case FlipAxis.FlipZ:
                {
                    a = new Quaternion(-a.x, -a.y, a.z, a.w);
                }
                break;

            case FlipAxis.RotateX180:
                {
                    a = Quaternion.Euler(180.0f, 0f, 0f) * a;
                }
                break;

            case FlipAxis.RotateY180:
                {
                    a = Quaternion.Euler(0f, 180.0f, 0f) * a;
                }
                break;

            case FlipAxis.RotateZ180:
                {
                    a = Quaternion.Euler(0f, 0f, 180f) * a;
                }
                break;
        }

        return a;
    }

    public static Vector3 FlipVector3(this Vector3 a, FlipAxis c)
    {
        switch (c)
        {
            case FlipAxis.FlipX:
                {
                    a.x = -a.x;
                }
                break;

            case FlipAxis.FlipY:
                {
                    a.y = -a.y;
                }
                break;

            case FlipAxis.FlipZ:
                {
                    a.z = -a.z;
                }
                break;
        }

        return a;
    }

    public static bool ApproximatelyEqualQuaternion(this Quaternion a, Quaternion b)
    {
        // Compares component by component, so a quaternion and its negation, which are the same
        // rotation, compare unequal.
        return (MathF.Approximately(a.x, b.x) &&
                MathF.Approximately(a.y, b.y) &&
                MathF.Approximately(a.z, b.z) &&
                MathF.Approximately(a.w, b.w));
    }

    public static bool ApproximatelyEqualVector3(this Vector3 a, Vector3 b)
    {
        return (
            MathF.Approximately(a.x, b.x) &&
            MathF.Approximately(a.y, b.y) &&
            MathF.Approximately(a.z, b.z));
    }

    public static void ApplyMatrix(this Transform a, ref Matrix4x4 b)
    {
        // Reads the translation as the image of the origin, the rotation from the forward (column
        // 2) and up (column 1) axes, and the scale as the lengths of the first three columns.
        a.localPosition = b.MultiplyPoint(UnityEngine.Vector3.zero);
        a.localRotation = UnityEngine.Quaternion.LookRotation(b.GetColumn(2), b.GetColumn(1));
        a.localScale = new UnityEngine.Vector3(b.GetColumn(0).magnitude, b.GetColumn(1).magnitude, b.GetColumn(2).magnitude);
    }

    public static Vector3 InverseComponents(this Vector3 a)
    {
        // A zero component divides to infinity under float rules.
        return new Vector3(1.0f / a.x, 1.0f / a.y, 1.0f / a.z);
    }

    public static float SignedAngle(Vector3 a, Vector3 b, Vector3 c)
    {
        // Result is in degrees, signed by which way the turn from a to b goes around axis c.
        return Vector3.SignedAngle(a, b, c);
    }
}
