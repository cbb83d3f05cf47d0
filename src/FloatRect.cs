/*
 * Float rectangle with Bottom below Top. It offers containment, intersection and union both in
 * place and into a new object, index access to the edges, and exact equality. Nothing keeps the
 * edges ordered, so a disjoint intersection can leave Left past Right, and IsValid is the check
 * for that.
 */
using System;
using UnityEngine;

public class FloatRect {
	public float Left, Bottom, Right, Top;
	public FloatRect() {}

	public FloatRect(float left, float bottom = 0f,
			float right = 0f,
			float top = 0f) {
		Left = left;
		Bottom = bottom;
		Right = right;
		Top = top;
	}
	
	public FloatRect(FloatRect other) {
		CopyFrom(other);
	}

	public void CopyFrom(FloatRect other) {
		Left = other.Left;
		Bottom = other.Bottom;
		Right = other.Right;
		Top = other.Top;
	}
	
	public void SetZero() {
		Left = Bottom = Right = Top = 0f;
	}

	/// <summary>
	/// The test is half-open: points on Left or Bottom are inside and points on Right or Top are
	/// not, so two adjacent rectangles never both contain their shared edge.
	/// </summary>
	public bool Contains(float x, float y)
		{return x >= Left && x < Right && y >= Bottom && y < Top;}

	/// <summary>
	/// Changes this rectangle and returns it so calls can chain; the static Intersection leaves
	/// both inputs untouched.
	/// </summary>
	public FloatRect IntersectWith(FloatRect other) {
		if (Left < other.Left) Left = other.Left;
		if (Right > other.Right) Right = other.Right;
		if (Bottom < other.Bottom) Bottom = other.Bottom;
		if (Top > other.Top) Top = other.Top;
		return this;
	}
	
	public FloatRect UnionWith(FloatRect other) {
		if (Left > other.Left) Left = other.Left;
		if (Right < other.Right) Right = other.Right;
		if (Bottom > other.Bottom) Bottom = other.Bottom;
		if (Top < other.Top) Top = other.Top;
		return this;
	}
	
	/// <summary>
	/// Index order is Left, Bottom, Right, Top; any other index throws InvalidOperationException.
	/// </summary>
	public float this[int index] {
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
	/// Intersecting x ranges 0..2 and 3..5 gives Left 3 and Right 2, which fails this check, and
	/// Width then returns -1.
	/// </summary>
	public static bool IsValid(FloatRect rect) {
		return rect.Left <= rect.Right && rect.Bottom <= rect.Top;
	}
	
	public float Width() {return Right - Left;}
	public float Height() {return Top - Bottom;}
	
	public void Move(float x, float y) {
		Left += x;
		Right += x;
		Bottom += y;
		Top += y;
	}
	
	public static FloatRect Intersection(FloatRect first, FloatRect second) {
		return new FloatRect() {
			Left = Mathf.Max(first.Left, second.Left),
			Right = Mathf.Min(first.Right, second.Right),
			Bottom = Mathf.Max(first.Bottom, second.Bottom),
			Top = Mathf.Min(first.Top, second.Top)
		};
	}
	
	public static FloatRect Union(FloatRect first, FloatRect second) {
		return new FloatRect() {
			Left = Mathf.Min(first.Left, second.Left),
			Right = Mathf.Max(first.Right, second.Right),
			Bottom = Mathf.Min(first.Bottom, second.Bottom),
			Top = Mathf.Max(first.Top, second.Top)
		};
	}
	
	/// <summary>
	/// Edges are compared exactly, so edges that differ only by rounding make the rectangles
	/// unequal. A null argument throws NullReferenceException.
	/// </summary>
	public static bool AreEqual(FloatRect first, FloatRect second) {
		return first.Left == second.Left && first.Right == second.Right
				&& first.Bottom == second.Bottom && first.Top == second.Top;
	}
	
	public static bool AreNotEqual(FloatRect first, FloatRect second) {
		return !AreEqual(first, second);
	}
	
	/// <summary>
	/// Null or a non-FloatRect argument gives false instead of throwing.
	/// </summary>
	public override bool Equals(object obj) {
		var other = obj as FloatRect;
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
