/*
 * Pairs one action's binding with its per-frame result. Evaluate writes Value, PreviousValue,
 * Magnitude, Suppressed and PendingCount, which the interface's getters read.
 */
using UnityEngine;

public class InputSlot
{
	public enum SlotGroup
	{
		Group0,
		Group1,
		Group2,
		Group3,
		Group4,
		Group5,
		Group6
	}

	/// <summary>
	/// Values equal Value * 2 + PreviousValue.
	/// </summary>
	public enum ButtonState
	{
		Released = 1,
		Idle = 0,
		Pressed = 2,
		Held = 3
	}

	[System.Flags]
	public enum BindingOptions
	{
		Toggle = 0x1,
		Analog = 0x2,
		Exclusive = 0x4,
		Option8 = 0x8,
		Combined = 0x10,
		Sequence = 0x20,
		Reset = 0x40
	}

	public int Value;

	public int PreviousValue;

	public int PendingCount;

	public int StateIndex;

	public float Magnitude;

	public bool Suppressed;

	public BindingOptions Flags;

	public InputBinding Binding;

	public bool HasFlag(BindingOptions flag)
	{
		return (Flags & flag) != 0;
	}

	public void Set(BindingOptions flag)
	{
		Flags |= flag;
		// Exclusive always brings Combined, so exclusive slots match against masks holding every
		// pressed key. Flags only accumulate until RemoveFlag.
		if ((flag & BindingOptions.Exclusive) != 0)
		{
			Flags |= BindingOptions.Combined;
		}
	}

	public void RemoveFlag(BindingOptions flag)
	{
		Flags &= ~flag;
	}

	public InputSlot(BindingOptions flag = (BindingOptions)0)
	{
		Set(flag);
	}

	public InputSlot(KeyCode key, BindingOptions flag = (BindingOptions)0)
	{
		Set(flag);
		Binding = new InputBinding(key);
	}

	public bool IsKeyBound(KeyCode key)
	{
		if (Binding.Keys != null)
		{
			for (int i = 0; i < Binding.Keys.Length; i++)
			{
				// Stored codes are absolute, so pass the full KeyCode.
				if (Binding.Keys[i] == (int)key)
				{
					return true;
				}
			}
		}
		return false;
	}
}
