using System;

/// <summary>
/// Constants and lookup tables for FixedPoint, in its raw 32.32 format. Each value is the real
/// number times 2^32, rounded to the nearest raw unit.
/// </summary>
public static class FixedMath
{
    public const int SineTableLength = 4096;

    public static readonly FixedPoint Zero = new FixedPoint(0L);
    public static readonly FixedPoint One = new FixedPoint(FixedPoint.OneUnit);
    public static readonly FixedPoint E = FromDouble(Math.E);
    public static readonly FixedPoint Pi = FromDouble(Math.PI);
    public static readonly FixedPoint Hundredth = FromDouble(0.01);

    /// <summary>
    /// MathUtils.ReciprocalSqrtFixed searches r = 1/(2*sqrt(x)) for x in [0.25, 1), keeping a bit
    /// while r*r*x stays within this limit, so the limit is 1/4.
    /// </summary>
    public static readonly FixedPoint ReciprocalSqrtLimit = new FixedPoint(FixedPoint.OneUnit >> 2);

    /// <summary>
    /// SineTable[i] = sin(i * 2*pi / 4096): one turn in 4096 steps, cosine is index + 1024.
    /// </summary>
    public static readonly FixedPoint[] SineTable = new FixedPoint[SineTableLength];

    /// <summary>
    /// ArcCosineTable[i] = acos(i / 1000 - 1) for i in 0..2000: [0] is pi, [1000] is pi/2, [2000] is 0.
    /// </summary>
    public static readonly FixedPoint[] ArcCosineTable = new FixedPoint[FixedPoint.TableLength];

    static FixedMath()
    {
        for (int i = 0; i < SineTableLength; i++)
        {
            SineTable[i] = FromDouble(Math.Sin(Math.PI * i / (SineTableLength / 2)));
        }
        int half = (FixedPoint.TableLength - 1) / 2;
        for (int i = 0; i < FixedPoint.TableLength; i++)
        {
            ArcCosineTable[i] = FromDouble(Math.Acos((double)(i - half) / half));
        }
    }

    private static FixedPoint FromDouble(double value)
    {
        return new FixedPoint((long)Math.Round(value * FixedPoint.OneUnit));
    }

    /// <summary>
    /// Integer to raw value. Taking a long lets int, uint, short and sbyte arguments all convert.
    /// </summary>
    public static long ToRaw(long value)
    {
        return value << FixedPoint.FractionBits;
    }

    public static FixedPoint FromMillionths(int r)
    {
        return FixedPoint.FromMillionths(r);
    }

    /// <summary>
    /// The angle is in sine-table steps and may be negative; the mask wraps it into one turn.
    /// </summary>
    public static FixedPoint Sin(int angle)
    {
        return SineTable[angle & (SineTableLength - 1)];
    }

    public static FixedPoint Cos(int angle)
    {
        return SineTable[(angle + SineTableLength / 4) & (SineTableLength - 1)];
    }
}
