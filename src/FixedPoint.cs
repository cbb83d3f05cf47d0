/// <summary>
/// Holds a signed 32.32 fixed-point number in one long, RawValue: the high 32 bits are the integer
/// part and the low 32 bits the fraction, so 1.0 is OneUnit (2^32) and 0.5 is HalfUnit. Values come
/// in from ints, floats, decimal strings and counts of hundredths, thousandths or millionths, and
/// go out as floored or rounded ints, double, float or text. Addition, subtraction and comparisons
/// work directly on RawValue. Multiply splits its operands into parts so no product overflows 64
/// bits, and Divide pre-shifts its operands for the same reason. The Set methods change the value
/// they are called on, while the static operations return new values.
/// </summary>
public struct FixedPoint
{
    public const int FractionBits = 32;
    public const int HalfFractionBits = 16;

    /// <summary>
    /// Used by MathUtils' arc-cosine lookups as the table size: inputs from -1 to 1 map onto
    /// indices 0 to 2000, one entry per 0.001.
    /// </summary>
    public const int TableLength = 2001;
    public const long FractionMask = (1L << FractionBits) - 1;
    /// <summary>
    /// Complement of FractionMask; it keeps only the integer bits.
    /// </summary>
    public const long IntegerMask = ~((1L << FractionBits) - 1);
    public const long OneUnit = 1L << FractionBits;
    public const long HalfUnit = 1L << (FractionBits - 1);

    public long RawValue;

    public override string ToString()
    {
        // Goes through double, which holds 53 significant bits, so raw values wider than that lose
        // their lowest bits in the text.
        return (RawValue / (double)OneUnit).ToString();
    }

    public static int SizeInBytes()
    {
        // Marshalled size of the struct, whose only field is the 8-byte RawValue.
        return System.Runtime.InteropServices.Marshal.SizeOf(typeof(FixedPoint));
    }

    public int ToInt()
    {
        // The arithmetic shift floors toward negative infinity, so -1.5 gives -2, not -1.
        return (int)(RawValue >> FractionBits);
    }

    public int RoundToInt()
    {
        // Adding HalfUnit before the floor rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
        // The addition happens first because + binds tighter than >>.
        return (int)(RawValue + HalfUnit >> FractionBits);
    }

    public uint FractionalPart()
    {
        // Low 32 bits read as an unsigned count of 2^-32 steps. For negatives it pairs with
        // ToInt's floor, so -1.5 is integer -2 plus fraction 2^31 (0.5). The mask keeps the
        // checked cast from ever overflowing.
        return checked((uint)(RawValue & FractionMask));
    }

    public void SetIntegerPart(int to)
    {
        // Clears the integer bits but keeps the fraction. The long cast on the next line, before
        // the shift, keeps the sign of the new integer in the top bits.
        RawValue &= FractionMask;
        RawValue |= (long)to << FractionBits;
    }

    public void SetFractionalPart(int to)
    {
        RawValue &= IntegerMask;
        // The int is reinterpreted as uint before widening, so its 32 bits fill the fraction with
        // no sign extension into the integer part.
        RawValue |= (uint)to;
    }

    public void SetZero()
    {
        RawValue = 0;
    }

    public void AssertValid()
    {
        // Fails the CAssert check only when RawValue holds exactly this bit pattern.
        CAssert.Check(RawValue != 0x1234567812345678L, "");
    }

    public FixedPoint(int a)
    {
        // The long cast comes before the shift so the integer is not shifted out of an int.
        RawValue = ((long)a) << FractionBits;
    }

    public FixedPoint(long a)
    {
        // Takes a raw 32.32 value, not an integer: new FixedPoint(1L) is 2^-32.
        RawValue = a;
    }

    /// <summary>
    /// From Float string, no sci
    /// </summary>
    public FixedPoint(string a)
    {
        // Reads an optional leading '-', integer digits, and then up to nine digits after a '.'.
        // The first other character ends the parse, so "12abc" gives 12. Empty text and a lone "-"
        // give zero.
        uint integerValue = 0;
        uint fractionValue = 0;
        uint fractionScale = 0;
        int i = 0;
        bool neg = false;
        RawValue = 0;
        if (a.Length <= i)
            return;

        if (a[i] == '-')
        {
            if (a.Length == 1)
                return;
            i++;
            neg = true;
        }

        do
        {
            char c = a[i];
            if (c == '.')
            {
                fractionScale = 1;
            }
            else
            {
                uint d = (uint)(c - '0');
                if (d > 9)
                    break;
                if (fractionScale != 0)
                {
                    // x*8 + x*2 is x*10. fractionScale tracks 10^(fraction digits).
                    fractionValue = fractionValue * 8 + fractionValue * 2;
                    fractionScale = fractionScale * 8 + fractionScale * 2;
                    fractionValue += d;
                    // Stops after nine fraction digits: a tenth would take fractionScale past the uint
                    // range.
                    if (fractionScale >= 1000000000)
                        break;
                }
                else
                {
                    integerValue = integerValue * 8 + integerValue * 2;
                    integerValue += d;
                }
            }

            i++;
        } while (i < a.Length);

        // The magnitude is built first and negated at the end, so the fraction is never added to a
        // negative integer part. The fraction is FixedMath.ToRaw(fractionValue) divided by
        // fractionScale, with half the scale added so it rounds. For "-2.5" that is integerValue
        // 2, fractionValue 5 and fractionScale 10, then a negation.
        SetIntegerPart((int)integerValue);
        if (fractionScale != 0)
            SetFractionalPart((int)((FixedMath.ToRaw(fractionValue) + fractionScale / 2) / fractionScale));
        if (neg)
            RawValue = -RawValue;
    }

    public void SetFromHundredths(int hundredths)
    {
        // Adding 50 raw units, half the divisor, before the truncating division rounds a
        // non-negative result to the nearest raw unit.
        RawValue = (FixedMath.ToRaw(hundredths) + 50L) / 100L;
    }

    public static FixedPoint FromFloat(float value)
    {
        // The cast truncates the double product toward zero. A float carries only 24 significant
        // bits, so the result is no more precise than that.
        return new FixedPoint() { RawValue = (long)(value * (double)OneUnit) };
    }

    public static FixedPoint FromHundredths(int r)
    {
        FixedPoint a = new FixedPoint();
        a.SetFromHundredths(r);
        return a;
    }

    public void SetFromThousandths(int thousandths)
    {
        // Same rounding as SetFromHundredths, with 500 and a divisor of 1000.
        RawValue = (FixedMath.ToRaw(thousandths) + 500L) / 1000L;
    }

    public static FixedPoint FromThousandths(int r)
    {
        FixedPoint a = new FixedPoint();
        a.SetFromThousandths(r);
        return a;
    }

    public void SetFromMillionths(int millionths)
    {
        // Same rounding as SetFromHundredths, with half of one million and a divisor of one
        // million.
        RawValue = (FixedMath.ToRaw(millionths) + 500000L) / 1000000L;
    }

    public static FixedPoint FromMillionths(int r)
    {
        FixedPoint a = new FixedPoint();
        a.SetFromMillionths(r);
        return a;
    }

    public static FixedPoint FromInt(int _value)
    {
        return new FixedPoint(_value);
    }

    public static int ToIntegerPart(FixedPoint _value)
    {
        return _value.ToInt();
    }

    public static bool IsNonZero(FixedPoint _value)
    {
        return _value.RawValue != 0;
    }

    public double ToDouble()
    {
        return RawValue / (double)OneUnit;
    }

    public float ToFloat()
    {
        return (float)(RawValue / (double)OneUnit);
    }

    public static FixedPoint Negate(FixedPoint _value)
    {
        return new FixedPoint { RawValue = -_value.RawValue };
    }

    public static FixedPoint Increment(FixedPoint _value)
    {
        // _value is a copy, so the caller's variable is unchanged; only the returned value moves
        // by 1.0.
        _value.RawValue += OneUnit;
        return _value;
    }

    public static FixedPoint Decrement(FixedPoint _value)
    {
        _value.RawValue -= OneUnit;
        return _value;
    }

    public static FixedPoint Add(FixedPoint _left, FixedPoint _right)
    {
        return new FixedPoint(_left.RawValue + _right.RawValue);
    }

    public static FixedPoint Subtract(FixedPoint _left, FixedPoint _right)
    {
        return new FixedPoint(_left.RawValue - _right.RawValue);
    }

    public static FixedPoint AddInt(FixedPoint _left, int _right)
    {
        return new FixedPoint(_left.RawValue + FixedMath.ToRaw(_right));
    }

    public static FixedPoint SubtractInt(FixedPoint _left, int _right)
    {
        return new FixedPoint(_left.RawValue - FixedMath.ToRaw(_right));
    }

    public static FixedPoint ShiftLeft(FixedPoint _value, int _amount)
    {
        return new FixedPoint(_value.RawValue << _amount);
    }

    public static FixedPoint ShiftRight(FixedPoint _value, int _amount)
    {
        return new FixedPoint(_value.RawValue >> _amount);
    }

    public static FixedPoint Multiply(FixedPoint _left, FixedPoint _right)
    {
        // Each operand is split into a floored integer part and an unsigned 32-bit fraction, x =
        // x0 + x1/2^32, and the four partial products are summed in raw units. Example, 1.5 × 2.5:
        // a0·b0 gives 2.0, the cross terms give 0.5 + 1.0, and a1·b1 = 2^62 shifted down by 32
        // gives 0.25, for 3.75 in all. Bits below 2^-32 are dropped.
        long a0 = _left.ToInt();
        long a1 = _left.FractionalPart();
        long b0 = _right.ToInt();
        long b1 = _right.FractionalPart();

        // a1·b1 can reach nearly 2^64 and wrap to a negative long. The ulong cast below reads
        // those bits as unsigned, so the logical shift keeps the correct high half.
        var a1b1 = a1 * b1;
        var a0b1a1b0 = a0 * b1 + a1 * b0;
        return new FixedPoint(((a0 * b0) << FractionBits) + a0b1a1b0 + (long)((ulong)a1b1 >> FractionBits));
    }

    public static FixedPoint Divide(FixedPoint _left, FixedPoint _right)
    {
        // A dividend with |left| below 0.5 still fits in 64 bits after a full 32-bit shift. Its
        // quotient left·2^32 / right is computed directly, with half the divisor, signed like q,
        // added so it rounds. A zero divisor reaches a long division by zero in either branch, and
        // that division throws DivideByZeroException.
        long q = _left.RawValue;
        FixedPoint absV = MathUtils.AbsFixed(_left);
        if (absV.RawValue < HalfUnit)
        {
            q <<= FractionBits;
            if (q >= 0)
                q += MathUtils.AbsLong(_right.RawValue) >> 1;
            else
                q -= MathUtils.AbsLong(_right.RawValue) >> 1;
            return new FixedPoint(q / _right.RawValue);
        }
        // ia picks how far the dividend can be shifted left, by 32 - ia bits. Integer parts below
        // 2^6, 2^14 and 2^22 allow shifts of 24, 16 and 8 bits, keeping |q| under 2^62; larger
        // ones are not shifted. The other ia bits of the 2^32 scale come from shifting the divisor
        // right and the quotient left.
        int ia = HalfFractionBits;
        int integerPart = absV.ToInt();
        if ((integerPart & 0xFFFFFFC0) == 0)
            ia = 8;
        else if ((integerPart & 0xFFFFC000) == 0)
            ia = HalfFractionBits;
        else if ((integerPart & 0xFFC00000) == 0)
            ia = 24;
        else
            ia = FractionBits;
        q <<= FractionBits - ia;
        int i;
        // i splits the ia bits. A divisor below 1.0 keeps all its bits and the quotient is shifted
        // by ia instead. An integer part below 2^(ia/2) splits them evenly, and larger divisors
        // drop all ia bits. Example, 100 / 3: ia = 16 and i = 8, so q = 100·2^48, the divisor is
        // 3·2^24, the quotient is 100/3·2^24, and shifting it left by 8 gives 100/3·2^32.
        int divisorIntegerPart = UnityEngine.Mathf.Abs(_right.ToInt());
        if (divisorIntegerPart == 0)
            i = ia;
        else if (divisorIntegerPart < 1 << (ia >> 1))
            i = ia >> 1;
        else
            i = 0;
        ia -= i;
        // Adds half the shifted divisor, signed like q, so the quotient rounds. The shift count ia
        // + 1 is added before >> applies.
        q += (q >= 0) ? (MathUtils.AbsLong(_right.RawValue) >> ia + 1) : -(MathUtils.AbsLong(_right.RawValue) >> ia + 1);
        return new FixedPoint((q / (_right.RawValue >> ia)) << i);
    }

    public static bool AreEqual(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue == _right.RawValue;
    }

    public static bool AreNotEqual(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue != _right.RawValue;
    }

    public override bool Equals(object obj)
    {
        return obj is FixedPoint && AreEqual(this, (FixedPoint)obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public static long XorRaw(FixedPoint _left, FixedPoint _right)
    {
        return (_left.RawValue ^ _right.RawValue);
    }

    public static bool EqualsInt(FixedPoint _left, int _right)
    {
        return _left.RawValue == FixedMath.ToRaw(_right);
    }

    public static bool NotEqualsInt(FixedPoint _left, int _right)
    {
        return _left.RawValue != FixedMath.ToRaw(_right);
    }

    public static bool GreaterOrEqual(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue >= _right.RawValue;
    }

    public static bool Greater(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue > _right.RawValue;
    }

    public static bool Less(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue < _right.RawValue;
    }

    public static bool LessOrEqual(FixedPoint _left, FixedPoint _right)
    {
        return _left.RawValue <= _right.RawValue;
    }

    public static bool IntLessThan(int _left, FixedPoint _right)
    {
        return FixedMath.ToRaw(_left) < _right.RawValue;
    }

    public static bool IntGreaterThan(int _left, FixedPoint _right)
    {
        return FixedMath.ToRaw(_left) > _right.RawValue;
    }

    public static bool IntGreaterOrEqual(int _left, FixedPoint _right)
    {
        return FixedMath.ToRaw(_left) >= _right.RawValue;
    }

    public static bool IntLessOrEqual(int _left, FixedPoint _right)
    {
        return FixedMath.ToRaw(_left) <= _right.RawValue;
    }

    public static bool LessThanInt(FixedPoint _left, int _right)
    {
        return _left.RawValue < FixedMath.ToRaw(_right);
    }

    public static bool LessOrEqualInt(FixedPoint _left, int _right)
    {
        return _left.RawValue <= FixedMath.ToRaw(_right);
    }

    public static bool GreaterThanInt(FixedPoint _left, int _right)
    {
        return _left.RawValue > FixedMath.ToRaw(_right);
    }

    public static bool GreaterOrEqualInt(FixedPoint _left, int _right)
    {
        return _left.RawValue >= FixedMath.ToRaw(_right);
    }

    public static FixedPoint ScaleByInt(int _left, FixedPoint _right)
    {
        // Integer times a raw value is already in raw units, so no rescaling or rounding is
        // needed; the same holds for the short and sbyte forms below.
        return new FixedPoint(_left * _right.RawValue);
    }

    public static FixedPoint MultiplyInt(FixedPoint _left, int _right)
    {
        return new FixedPoint(_left.RawValue * _right);
    }

    public static FixedPoint DivideFromInt(int _left, FixedPoint _right)
    {
        // Goes through Divide, so the int dividend gets the same range-based shifting and
        // rounding.
        return Divide(new FixedPoint(_left), _right);
    }

    public static FixedPoint DivideByInt(FixedPoint _left, int _right)
    {
        // Raw division by an integer truncates toward zero, and a zero divisor throws.
        return new FixedPoint(_left.RawValue / _right);
    }

    /// <summary>
    /// 左边减右边
    /// </summary>
    public static FixedPoint SubtractFromInt(int _left, FixedPoint _right)
    {
        return new FixedPoint(FixedMath.ToRaw(_left) - _right.RawValue);
    }

    /// <summary>
    /// 左右相加
    /// </summary>
    public static FixedPoint AddToInt(int _left, FixedPoint _right)
    {
        return new FixedPoint(FixedMath.ToRaw(_left) + _right.RawValue);
    }

    public static FixedPoint ScaleByShort(short _left, FixedPoint _right)
    {
        return new FixedPoint(_left * _right.RawValue);
    }

    public static FixedPoint MultiplyShort(FixedPoint _left, short _right)
    {
        return new FixedPoint(_left.RawValue * _right);
    }

    public static FixedPoint DivideFromShort(short _left, FixedPoint _right)
    {
        return Divide(new FixedPoint((int)_left), _right);
    }

    public static FixedPoint SubtractFromShort(short _left, FixedPoint _right)
    {
        return new FixedPoint(FixedMath.ToRaw(_left) - _right.RawValue);
    }

    public static FixedPoint ScaleBySByte(sbyte _left, FixedPoint _right)
    {
        return new FixedPoint(_left * _right.RawValue);
    }

    public static FixedPoint MultiplySByte(FixedPoint _left, sbyte _right)
    {
        return new FixedPoint(_left.RawValue * _right);
    }

    public static FixedPoint DivideFromSByte(sbyte _left, FixedPoint _right)
    {
        return Divide(new FixedPoint((int)_left), _right);
    }

    public static FixedPoint AddSByte(sbyte a, FixedPoint b)
    {
        return new FixedPoint(FixedMath.ToRaw(a) + b.RawValue);
    }

    public static FixedPoint SubtractFromSByte(sbyte _left, FixedPoint _right)
    {
        return new FixedPoint(FixedMath.ToRaw(_left) - _right.RawValue);
    }
}
