/*
 * Holds the keys and axes one slot listens to, plus the masks UpdateBindings derives from them.
 * Keys are KeyCode values, absolute once SetBinding adds BaseKey. Axes are 1-based and signed so
 * axis 0 can still be inverted.
 */
using UnityEngine;

public class InputBinding
{
	public int[] Keys;

	public int[] Axes;

	public int[] KeyMask;

	public int AxisMask;

	public long KeyBits;

	public InputBinding()
	{
	}

	public InputBinding(KeyCode key)
	{
		Set(key);
	}

	public InputBinding(int key)
	{
		SetButton(key);
	}

	public InputBinding(int axis, bool invert)
	{
		SetAxis(axis, invert);
	}

	public void Set(KeyCode key)
	{
		Keys = new int[1] { (int)key };
	}

	public void SetButton(int key)
	{
		Keys = new int[1] { key };
	}

	public void SetAxis(int axis, bool invert)
	{
		// Axis 0 inverted is stored as -1.
		axis++;
		Axes = new int[1] { invert ? (-axis) : axis };
	}
}
