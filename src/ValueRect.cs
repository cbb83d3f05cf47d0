/*
 * Provides the FloatRect operations over FixedPoint edges, routing every comparison and sum
 * through FixedPoint's static helpers. Edges follow the order Left, Bottom, Right, Top, with
 * Bottom below Top. Nothing keeps them ordered; IsValid reports whether Left does not exceed Right
 * and Bottom does not exceed Top.
 */
using System;
using UnityEngine;

public class ValueRect {
	public FixedPoint Left, Bottom, Right, Top;
	public ValueRect() {}
	public ValueRect(FixedPoint left, FixedPoint bottom, FixedPoint right, FixedPoint top) {
		Left = left;
		Bottom = bottom;
		Right = right;
		Top = top;
	}
	
	public ValueRect(ValueRect other) {
		CopyFrom(other);
	}

	public void CopyFrom(ValueRect other) {
		Left = other.Left;
		Bottom = other.Bottom;
		Right = other.Right;
		Top = other.Top;
	}
	
	public void SetZero() {
		Left = Bottom = Right = Top = FixedPoint.FromInt(0);
	}

	/// <summary>
	/// Half-open like FloatRect.Contains: the Left and Bottom edges are inside and the Right and
	/// Top edges are not.
	/// </summary>
	public bool Contains(FixedPoint x, FixedPoint y) {
		return FixedPoint.GreaterOrEqual(x, Left) && FixedPoint.Less(x, Right) &&
				FixedPoint.GreaterOrEqual(y, Bottom) && FixedPoint.Less(y, Top);
	}

	/// <summary>
	/// Changes this rectangle and returns it; the static Intersection builds a new rectangle
	/// instead.
	/// </summary>
	public ValueRect IntersectWith(ValueRect other) {
		if (FixedPoint.Less(Left, other.Left)) Left = other.Left;
		if (FixedPoint.Greater(Right, other.Right)) Right = other.Right;
		if (FixedPoint.Less(Bottom, other.Bottom)) Bottom = other.Bottom;
		if (FixedPoint.Greater(Top, other.Top)) Top = other.Top;
		return this;
	}
	
	public ValueRect UnionWith(ValueRect other) {
		if (FixedPoint.Greater(Left, other.Left)) Left = other.Left;
		if (FixedPoint.Less(Right, other.Right)) Right = other.Right;
		if (FixedPoint.Greater(Bottom, other.Bottom)) Bottom = other.Bottom;
		if (FixedPoint.Less(Top, other.Top)) Top = other.Top;
		return this;
	}
	
	/// <summary>
	/// Index 0..3 maps to Left, Bottom, Right, Top; any other index throws
	/// InvalidOperationException.
	/// </summary>
	public FixedPoint this[int index] {
		get{switch (index) {
			case 0: return Left;
			case 1: return Bottom;
			case 2: return Right;
			case 3: return Top;
			default: throw new System.InvalidOperationException(
				"Index " + index +
				"for Rectangle is out of range");}}
		set {switch (index) {
			case 0: Left = value; break;
			case 1: Bottom = value; break;
			case 2: Right = value; break;
			case 3: Top = value; break;
			default: throw new System.InvalidOperationException(
				"Index " + index +
				"for Rectangle is out of range");}}
	}

	/// <summary>
	/// Disjoint inputs to Intersection produce Left greater than Right or Bottom greater than Top,
	/// and such a rectangle fails this check.
	/// </summary>
	public static bool IsValid(ValueRect rect) {
		return FixedPoint.LessOrEqual(rect.Left, rect.Right) && FixedPoint.LessOrEqual(rect.Bottom, rect.Top);
	}
	
	public FixedPoint Width() {return FixedPoint.Subtract(Right, Left);}
	public FixedPoint Height() {return FixedPoint.Subtract(Top, Bottom);}
	
	public void Move(FixedPoint x, FixedPoint y) {
		Left = FixedPoint.Add(Left, x);
		Right = FixedPoint.Add(Right, x);
		Bottom = FixedPoint.Add(Bottom, y);
		Top = FixedPoint.Add(Top, y);
	}
	
	/// <summary>
	/// Takes the larger Left and Bottom and the smaller Right and Top, with the else branches
	/// choosing second's edge on ties. For example, x ranges 0..4 and 2..6 give 2..4.
	/// </summary>
	public static ValueRect Intersection(ValueRect first, ValueRect second) {
		var result = new ValueRect();
		if (FixedPoint.Greater(first.Left, second.Left)) {
			result.Left = first.Left;
		} else {
			result.Left = second.Left;
		}
		if (FixedPoint.Less(first.Right, second.Right)) {
			result.Right = first.Right;
		} else {
			result.Right = second.Right;
		}
		if (FixedPoint.Greater(first.Bottom, second.Bottom)) {
			result.Bottom = first.Bottom;
		} else {
			result.Bottom = second.Bottom;
		}
		if (FixedPoint.Less(first.Top, second.Top)) {
			result.Top = first.Top;
		} else {
			result.Top = second.Top;
		}
		return result;
	}
	
	/// <summary>
	/// Takes the smaller Left and Bottom and the larger Right and Top, preferring second on ties,
	/// so 0..4 and 2..6 give 0..6.
	/// </summary>
	public static ValueRect Union(ValueRect first, ValueRect second) {
		var result = new ValueRect();
		if (FixedPoint.Less(first.Left, second.Left)) {
			result.Left = first.Left;
		} else {
			result.Left = second.Left;
		}
		if (FixedPoint.Greater(first.Right, second.Right)) {
			result.Right = first.Right;
		} else {
			result.Right = second.Right;
		}
		if (FixedPoint.Less(first.Bottom, second.Bottom)) {
			result.Bottom = first.Bottom;
		} else {
			result.Bottom = second.Bottom;
		}
		if (FixedPoint.Greater(first.Top, second.Top)) {
			result.Top = first.Top;
		} else {
			result.Top = second.Top;
		}
		return result;
	}

	/// <summary>
	/// Compares each edge with FixedPoint.AreEqual; a null argument throws NullReferenceException.
	/// </summary>
	public static bool AreEqual(ValueRect first, ValueRect second) {
		return FixedPoint.AreEqual(first.Left, second.Left) && FixedPoint.AreEqual(first.Right, second.Right)
				&& FixedPoint.AreEqual(first.Bottom, second.Bottom) && FixedPoint.AreEqual(first.Top, second.Top);
	}
	
	public static bool AreNotEqual(ValueRect first, ValueRect second) {
		return !AreEqual(first, second);
	}
	
	/// <summary>
	/// Null or a non-ValueRect argument gives false.
	/// </summary>
	public override bool Equals(object obj) {
		ValueRect other = obj as ValueRect;
		if (ReferenceEquals(other, null)) return false;
		return AreEqual(this, other);
	}
	
	/// <summary>
	/// Hashes the edges, as Equals compares them, so equal rectangles hash alike.
	/// </summary>
	public override int GetHashCode() {
		return HashCode.Combine(Left, Bottom, Right, Top);
	}
}
