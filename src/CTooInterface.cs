/*
 * Maps raw mouse, keyboard and joystick input onto numbered action slots, and settles conflicts
 * between slots that share buttons or axes. InheritFrom chooses the device arrays from Id, or
 * shares a source interface's arrays so that only the parent reads devices. UpdateBindings must
 * run after bindings change and before Evaluate. It derives a per-group claim for each button and
 * axis, plus the key masks. Each frame, Evaluate reads devices (parent only), builds masks of
 * pressed claimed inputs, then sets each slot's Value, Magnitude and Suppressed for the getters to
 * read.
 */
using Rewired;
using UnityEngine;

[System.Serializable]
public class CTooInterface
{
	/// <summary>
	/// Per-button or per-axis claim written by UpdateBindings. Order matters: Evaluate treats
	/// values from Held upward as ordinary claims and skips Unset and Exclusive with a less-than
	/// test. For axes, Negative marks an axis bound only in its positive direction, so a negative
	/// deflection stays unclaimed; Positive is the reverse.
	/// </summary>
	[System.Serializable]
	public enum ControlState
	{
		Unset,
		Exclusive,
		Held,
		Soft,
		Negative,
		Positive,
		Mixed
	}

	/// <summary>
	/// Polls one Rewired joystick into flat arrays that the owning interface and its children use
	/// directly as ButtonValues and AxisValues, so Update refills them in place.
	/// </summary>
	public class JoystickSnapshot
	{
		public Rewired.Joystick Device;

		private IGamepadLayoutMain template;

		public float[] AxisValues;

		public bool[] ButtonValues;

		/// <summary>
		/// With a gamepad template the array sizes match the entries Update fills. Without one they
		/// hold at least 12 axes and 20 buttons, the same sizes as the non-Rewired joystick layout.
		/// </summary>
		public JoystickSnapshot(Rewired.Joystick controller)
		{
			Device = controller;
			template = Device.GetTemplate<IGamepadLayoutMain>();
			if (template != null)
			{
				AxisValues = new float[8];
				ButtonValues = new bool[13];
				// This check only logs; it changes no mapping.
				if (Device.GetExtension<ControllerExtensions.IDualShock4Extension>() != null)
				{
					Debug.LogFormat("\t{0} is a PS4 compatible controller", Device.name);
				}
			}
			else
			{
				AxisValues = new float[Mathf.Max(12, Device.axisCount)];
				ButtonValues = new bool[Mathf.Max(20, Device.buttonCount)];
			}
		}

		public void Update()
		{
			if (template != null)
			{
				// Both stick vertical axes and the D-pad x are negated, and D-pad y comes before
				// x. Bindings written for this fixed 8-axis, 13-button order therefore mean the
				// same on any templated gamepad.
				AxisValues[0] = template.ThumbStick01.horizontal.value;
				AxisValues[1] = 0f - template.ThumbStick01.vertical.value;
				AxisValues[2] = template.ThumbStick02.horizontal.value;
				AxisValues[3] = 0f - template.ThumbStick02.vertical.value;
				AxisValues[4] = template.DPad01.value.y;
				AxisValues[5] = 0f - template.DPad01.value.x;
				AxisValues[6] = template.Axis02.value;
				AxisValues[7] = template.Axis04.value;
				ButtonValues[0] = template.Button01.value;
				ButtonValues[1] = template.Button03.value;
				ButtonValues[2] = template.Button07.value;
				ButtonValues[3] = template.Button09.value;
				ButtonValues[4] = template.Button14.value;
				ButtonValues[5] = template.Button16.value;
				ButtonValues[6] = template.Button17.value;
				ButtonValues[7] = template.Button19.value;
				ButtonValues[8] = template.ThumbStick01.press.value;
				ButtonValues[9] = template.ThumbStick02.press.value;
				ButtonValues[10] = template.Button05.value;
				ButtonValues[11] = template.Button11.value;
				ButtonValues[12] = template.Button21.value;
			}
			else
			{
				// Only the device's own counts are copied; padding entries past them keep their
				// initial false or zero.
				int buttonCount = Device.buttonCount;
				for (int i = 0; i < buttonCount; i++)
				{
					ButtonValues[i] = Device.GetButton(i);
				}
				int axisCount = Device.axisCount;
				for (int j = 0; j < axisCount; j++)
				{
					AxisValues[j] = Device.Axes[j].value;
				}
			}
		}
	}

	/// <summary>
	/// One per binding group, indexed by a slot's StateIndex. Keyboards use the int[] masks because
	/// their 320 buttons exceed 64 bits; every other kind uses the long fields.
	/// </summary>
	public class BindingState
	{
		public ControlState[] AxisStates;

		public ControlState[] ButtonStates;

		/// <summary>
		/// ButtonMask holds pressed, claimed, non-Exclusive buttons. ButtonSoftMask also leaves out
		/// Soft buttons. ButtonHeldMask holds every claimed pressed button. The three long fields
		/// below mirror these in the same order.
		/// </summary>
		public int[] ButtonMask;

		public int[] ButtonSoftMask;

		public int[] ButtonHeldMask;

		/// <summary>
		/// Bits for axes beyond DeadZone: AxisMask skips Exclusive axes, AxisMaskAll includes them.
		/// </summary>
		public long AxisMask;

		public long AxisMaskAll;

		public long ButtonBits;

		public long ButtonBitsAll;

		public long ButtonBitsSoft;

		public int PendingCount;

		/// <summary>
		/// Buttons of Sequence slots in binding order, read by the keyboard suppression check in
		/// Evaluate.
		/// </summary>
		public int[] PendingIndices = new int[8];
	}

	[System.Serializable]
	public enum InterfaceKind
	{
		Default,
		Keyboard,
		Joystick
	}

	/// <summary>
	/// When false, joystick Ids use Unity joystick key codes and named axes instead of Rewired.
	/// </summary>
	public static bool UseJoysticks;

	/// <summary>
	/// Read only by DetectJoyType, to fall back to type 1.
	/// </summary>
	public static int JoystickCount;

	public string ControllerName;

	public string TypeTag;

	/// <summary>
	/// Slots indexed by action; null entries are skipped wherever bindings are read. Key codes in
	/// their bindings are absolute, offset by BaseKey.
	/// </summary>
	public InputSlot[] Bindings;

	/// <summary>
	/// Compared against absolute deflection, both for the per-frame axis masks and for slot values.
	/// </summary>
	public float DeadZone;

	/// <summary>
	/// KeyCode of button index 0, so ButtonValues[i] is key BaseKey + i. Keyboards leave it at
	/// zero, so the index equals the KeyCode value.
	/// </summary>
	public KeyCode BaseKey;

	public string[] AxisNames;

	/// <summary>
	/// May be shared with a parent or a JoystickSnapshot; writes reach every sharer.
	/// </summary>
	public bool[] ButtonValues;

	public float[] AxisValues;

	public JoystickSnapshot Joystick;

	public BindingState[] BindingStates;

	public InterfaceKind Kind;

	public InputInterfaceId Id;

	/// <summary>
	/// Set by Evaluate when a slot without Toggle or Exclusive passes and is not Suppressed.
	/// </summary>
	public bool NeedsRetry;

	public bool UsesJoystick;

	/// <summary>
	/// When set, Evaluate skips ReadDevices and uses the parent's arrays.
	/// </summary>
	private CTooInterface parent;

	public bool IsActive = true;

	public float Sensitivity = 0.5f;

	/// <summary>
	/// InheritFrom runs after Id is stored because it picks the device layout from Id. The default
	/// of 14 bindings matches BindDefaultKeys' table.
	/// </summary>
	public CTooInterface(InputInterfaceId id, int bindingCount = 14, int stateCount = 1, CTooInterface source = null)
	{
		Id = id;
		Bindings = new InputSlot[bindingCount];
		BindingStates = ArrayExtensions.NewArray<BindingState>(stateCount, true);
		InheritFrom(source);
	}

	/// <summary>
	/// Id 0 is the mouse, 1 and 2 the keyboard, and 3 upward joystick slots (slot = Id - 3). A
	/// child built from a source shares the source's button and axis arrays, so only the parent reads
	/// devices.
	/// </summary>
	public void InheritFrom(CTooInterface source)
	{
		parent = source;
		switch ((int)Id)
		{
		case 0:
			Kind = InterfaceKind.Default;
			AxisNames = new string[2] { "Mouse X", "Mouse Y" };
			ButtonValues = new bool[7];
			BaseKey = KeyCode.Mouse0;
			break;
		case 1:
		case 2:
			Kind = InterfaceKind.Keyboard;
			if (parent == null)
			{
				ButtonValues = new bool[320];
			}
			break;
		default:
		{
			// For example, Id 4 gives joystick slot 1.
			int index = (int)Id - 3;
			Kind = InterfaceKind.Joystick;
			if (UseJoysticks && ReInput.controllers.Joysticks.Count > 0)
			{
				UsesJoystick = true;
				// A slot with a connected joystick, or one without a source, gets its own snapshot
				// and drops the parent. A parentless slot past the connected count reads joystick
				// 0: with two joysticks, Id 6 gives index 3 and uses joystick 0.
				if (index < ReInput.controllers.Joysticks.Count || parent == null)
				{
					parent = null;
					Joystick = new JoystickSnapshot(ReInput.controllers.Joysticks[(index < ReInput.controllers.Joysticks.Count) ? index : 0]);
				}
				else
				{
					Joystick = source.Joystick;
				}
				AxisValues = Joystick.AxisValues;
				ButtonValues = Joystick.ButtonValues;
				// With no names, FindAxis warns and returns 0 for any name.
				AxisNames = null;
				break;
			}
			UsesJoystick = false;
			Joystick = null;
			if (parent == null)
			{
				ButtonValues = new bool[20];
				// Unity numbers joystick buttons in blocks of 20, so slot 1 starts at
				// Joystick1Button0 + 20.
				BaseKey = (KeyCode)((int)KeyCode.Joystick1Button0 + index * 20);
			}
			AxisNames = new string[12];
			for (int j = 0; j < AxisNames.Length; j++)
			{
				AxisNames[j] = KeyboardInput.JoystickAxisName(index, j);
			}
			break;
		}
		}
		if (parent != null)
		{
			// References are copied, not contents, so parent and child read the same arrays.
			ButtonValues = source.ButtonValues;
			BaseKey = source.BaseKey;
			AxisValues = source.AxisValues;
			UsesJoystick = source.UsesJoystick;
			Joystick = source.Joystick;
		}
		else if (AxisNames != null)
		{
			AxisValues = new float[AxisNames.Length];
		}
		// InputBinding.AxisMask is a 32-bit int, so axis bits above 31 cannot be stored.
		CAssert.Check(AxisValues == null || AxisValues.Length <= 32, "Can't have more than 32 axis on a controller !");
	}

	/// <summary>
	/// With joyType 0 the controller name is matched against localized auto-detect strings from suffix
	/// 03 to 40; the first missing string ends the search. The returned type picks the TypeTag
	/// string, which gets a trailing underscore when present.
	/// </summary>
	public int DetectJoyType(int joyType, string tagPrefix = "JoyTypeTag", string autoPrefix = "JoyTypeAuto")
	{
		// A nonzero joyType skips detection and only sets TypeTag.
		if (joyType == 0)
		{
			if (ControllerName != null)
			{
				string name = ControllerName.ToLowerInvariant();
				for (int i = 2; i < 40; i++)
				{
					string autoName = MenuManager.GetLocalizedText(autoPrefix + (i + 1).ToString("D2"), false, false);
					if (autoName == null)
					{
						break;
					}
					if (name.Contains(autoName.ToLowerInvariant()))
					{
						// Suffix i + 1 gives type i: a match on JoyTypeAuto05 yields type 4.
						joyType = i;
						break;
					}
				}
			}
			// With no match but joysticks present, type 1 is used.
			if (joyType == 0 && JoystickCount > 0)
			{
				joyType = 1;
			}
		}
		// The tag uses joyType + 1, so type 4 reads JoyTypeTag05, the suffix that matched.
		TypeTag = MenuManager.GetLocalizedText(tagPrefix + (joyType + 1).ToString("D2"), false, false);
		if (TypeTag != null)
		{
			TypeTag += "_";
		}
		return joyType;
	}

	/// <summary>
	/// Evaluate indexes AxisStates and ButtonStates without null checks, so this must have run
	/// first. Arrays are reallocated only when ButtonValues or AxisValues change length; otherwise
	/// they are cleared.
	/// </summary>
	public void UpdateBindings()
	{
		for (int i = 0; i < BindingStates.Length; i++)
		{
			BindingState state = BindingStates[i];
			if (AxisValues != null)
			{
				if (state.AxisStates == null || state.AxisStates.Length != AxisValues.Length)
				{
					state.AxisStates = new ControlState[AxisValues.Length];
				}
				else
				{
					ArrayExtensions.Clear<ControlState>(state.AxisStates);
				}
			}
			if (state.ButtonMask == null || state.ButtonStates.Length != ButtonValues.Length)
			{
				// One int per 32 buttons rounded up: 320 keys give 10, and 7 mouse buttons give 1.
				state.ButtonMask = new int[(ButtonValues.Length + 31) / 32];
				state.ButtonHeldMask = new int[state.ButtonMask.Length];
				state.ButtonSoftMask = new int[state.ButtonMask.Length];
				state.ButtonStates = new ControlState[ButtonValues.Length];
			}
			else
			{
				ArrayExtensions.Clear<ControlState>(state.ButtonStates);
			}
			// Sequence buttons are recorded afresh below.
			state.PendingCount = 0;
			ArrayExtensions.Fill<int>(state.PendingIndices, -1, -1);
		}
		for (int j = 0; j < Bindings.Length; j++)
		{
			InputSlot slot = Bindings[j];
			if (slot == null)
			{
				continue;
			}
			BindingState state = BindingStates[slot.StateIndex];
			InputBinding binding = slot.Binding;
			// Reset is recomputed from scratch on every call.
			slot.RemoveFlag(InputSlot.BindingOptions.Reset);
			if (binding.Keys != null)
			{
				if (binding.KeyMask == null || binding.KeyMask.Length != state.ButtonMask.Length)
				{
					binding.KeyMask = new int[state.ButtonMask.Length];
				}
				else
				{
					ArrayExtensions.Clear<int>(binding.KeyMask);
				}
				binding.KeyBits = 0L;
				for (int k = 0; k < binding.Keys.Length; k++)
				{
					// Keys are stored absolute, so the index is relative to BaseKey; indices past
					// ButtonStates are skipped.
					int button = binding.Keys[k] - (int)BaseKey;
					bool exclusive = false;
					if (button >= state.ButtonStates.Length)
					{
						continue;
					}
					if (slot.HasFlag(InputSlot.BindingOptions.Exclusive))
					{
						// Exclusive keys are kept out of the masks, since Evaluate checks
						// exclusive slots key by key.
						state.ButtonStates[button] = ControlState.Exclusive;
						exclusive = true;
					}
					if (slot.HasFlag(InputSlot.BindingOptions.Sequence))
					{
						if (state.ButtonStates[button] != ControlState.Exclusive)
						{
							// Soft marks a key used by a Sequence slot unless an exclusive slot
							// already owns it.
							state.ButtonStates[button] = ControlState.Soft;
						}
						state.PendingIndices[state.PendingCount++] = button;
					}
					else if (state.ButtonStates[button] == ControlState.Soft)
					{
						// A non-sequence slot gets Reset only when a Sequence slot earlier in
						// Bindings took the same key. Reset makes Evaluate match it against masks
						// that still include Soft keys.
						slot.Set(InputSlot.BindingOptions.Reset);
					}
					if (state.ButtonStates[button] == ControlState.Unset)
					{
						state.ButtonStates[button] = ControlState.Held;
					}
					if (!exclusive)
					{
						// KeyMask covers every key, but KeyBits only the first 64.
						binding.KeyMask[button / 32] |= 1 << (button & 0x1F);
						if (button < 64)
						{
							binding.KeyBits |= 1L << button;
						}
					}
				}
			}
			if (binding.Axes == null || AxisValues == null)
			{
				continue;
			}
			binding.AxisMask = 0;
			for (int l = 0; l < binding.Axes.Length; l++)
			{
				// Entries are signed and 1-based, so -3 means axis 2 inverted.
				int axis = Mathf.Abs(binding.Axes[l]) - 1;
				binding.AxisMask |= 1 << axis;
				if (axis >= state.AxisStates.Length)
				{
					continue;
				}
				if (slot.HasFlag(InputSlot.BindingOptions.Exclusive))
				{
					state.AxisStates[axis] = ControlState.Exclusive;
				}
				else if (state.AxisStates[axis] != ControlState.Exclusive)
				{
					if (binding.Axes[l] > 0)
					{
						// A positive entry yields Negative, and opposite directions together yield
						// Mixed. Bindings +2 then -2 on axis 1 go Unset, Negative, Mixed.
						state.AxisStates[axis] = ((state.AxisStates[axis] != ControlState.Positive) ? ControlState.Negative : ControlState.Mixed);
					}
					else
					{
						state.AxisStates[axis] = ((state.AxisStates[axis] != ControlState.Negative) ? ControlState.Positive : ControlState.Mixed);
					}
				}
			}
		}
	}

	/// <summary>
	/// Codes are absolute, which fits a keyboard whose BaseKey is zero. Existing slots keep their
	/// flags, group and axes and only get a new key.
	/// </summary>
	public void BindDefaultKeys()
	{
		KeyCode[] defaultKeys = new KeyCode[14]
		{
			KeyCode.Keypad8,
			KeyCode.Keypad5,
			KeyCode.Keypad4,
			KeyCode.Keypad6,
			KeyCode.A,
			KeyCode.S,
			KeyCode.D,
			KeyCode.F,
			KeyCode.Z,
			KeyCode.X,
			KeyCode.C,
			KeyCode.V,
			KeyCode.Return,
			KeyCode.Space
		};
		for (int i = 0; i < Mathf.Min(Bindings.Length, defaultKeys.Length); i++)
		{
			if (Bindings[i] != null)
			{
				Bindings[i].Binding.Set(defaultKeys[i]);
			}
			else
			{
				Bindings[i] = new InputSlot(defaultKeys[i]);
			}
		}
	}

	public int FindAxis(string axis)
	{
		if (AxisNames == null)
		{
			Debug.LogWarningFormat("Interface {0} doesn't have any axis (asked for '{1}')\n", Id, axis);
			// 0 is also the first axis, so only the warning tells failure apart.
			return 0;
		}
		for (int i = 0; i < AxisNames.Length; i++)
		{
			if (AxisNames[i] == axis)
			{
				return i;
			}
		}
		Debug.LogWarningFormat("Interface {0} doesn't have the axis '{1}'\n", Id, axis);
		return 0;
	}

	public void SetBinding(int i, InputBinding key, InputSlot.BindingOptions flags = (InputSlot.BindingOptions)0, int bindGroup = 0)
	{
		// An out-of-range index is ignored.
		if ((uint)i >= (uint)Bindings.Length)
		{
			return;
		}
		if (Bindings[i] == null)
		{
			Bindings[i] = new InputSlot();
		}
		// Toggle implies Analog. Flags are ORed onto any already on the slot.
		if ((flags & InputSlot.BindingOptions.Toggle) != 0)
		{
			flags |= InputSlot.BindingOptions.Analog;
		}
		Bindings[i].Set(flags);
		Bindings[i].Binding = key;
		Bindings[i].StateIndex = bindGroup;
		if (key.Keys == null)
		{
			return;
		}
		for (int j = 0; j < key.Keys.Length; j++)
		{
			// The caller's array is shifted in place, so keys are passed relative. On a
			// non-Rewired joystick slot 1, key 3 becomes Joystick1Button0 + 23.
			key.Keys[j] += (int)BaseKey;
		}
	}

	public void SetAxisBinding(int i, string key, bool invert = false, InputSlot.BindingOptions flags = (InputSlot.BindingOptions)0, int inputType = 0)
	{
		if ((uint)i < (uint)Bindings.Length)
		{
			if (Bindings[i] == null)
			{
				Bindings[i] = new InputSlot();
			}
			if ((flags & InputSlot.BindingOptions.Toggle) != 0)
			{
				flags |= InputSlot.BindingOptions.Analog;
			}
			Bindings[i].Set(flags);
			// The name is resolved once, now; later changes to AxisNames do not rebind.
			Bindings[i].Binding = new InputBinding(FindAxis(key), invert);
			Bindings[i].StateIndex = inputType;
		}
	}

	public int GetButtonValue(int key, bool held = false)
	{
		if ((uint)key < (uint)Bindings.Length && Bindings[key] != null)
		{
			// With held true, suppression is ignored.
			if (!held && Bindings[key].Suppressed)
			{
				return 0;
			}
			return Bindings[key].Value;
		}
		return 0;
	}

	public float GetAxisValue(int key)
	{
		if ((uint)key < (uint)Bindings.Length && Bindings[key] != null)
		{
			return Bindings[key].Magnitude;
		}
		return 0f;
	}

	public InputSlot.ButtonState GetButtonState(int key)
	{
		if ((uint)key >= (uint)Bindings.Length)
		{
			return InputSlot.ButtonState.Idle;
		}
		InputSlot slot = Bindings[key];
		if (slot == null)
		{
			return InputSlot.ButtonState.Idle;
		}
		CAssert.Check(slot.Value == 1 || slot.Value == 0, "");
		// Value * 2 + PreviousValue: 1,0 gives Pressed; 1,1 Held; 0,1 Released; 0,0 Idle.
		return (InputSlot.ButtonState)((slot.Value << 1) + slot.PreviousValue);
	}

	/// <summary>
	/// Needs UpdateBindings to have run for the current bindings and array sizes. Always returns
	/// true.
	/// </summary>
	public bool Evaluate()
	{
		for (int i = 0; i < BindingStates.Length; i++)
		{
			BindingState state = BindingStates[i];
			ArrayExtensions.Clear<int>(state.ButtonMask);
			ArrayExtensions.Clear<int>(state.ButtonHeldMask);
			ArrayExtensions.Clear<int>(state.ButtonSoftMask);
			state.AxisMask = state.AxisMaskAll = 0L;
			state.ButtonBits = state.ButtonBitsAll = state.ButtonBitsSoft = 0L;
		}
		NeedsRetry = false;
		bool useBits = Kind != InterfaceKind.Keyboard;
		// Children rely on the shared arrays; they see whatever the parent last read.
		if (parent == null)
		{
			ReadDevices();
		}
		int count = ButtonValues.Length;
		for (int j = 0; j < count; j++)
		{
			if (!ButtonValues[j])
			{
				continue;
			}
			for (int k = 0; k < BindingStates.Length; k++)
			{
				BindingState state = BindingStates[k];
				// Buttons no slot in this group uses add nothing.
				if (state.ButtonStates[j] == ControlState.Unset)
				{
					continue;
				}
				if (useBits)
				{
					if (state.ButtonStates[j] != ControlState.Exclusive)
					{
						state.ButtonBits |= 1L << j;
						if (state.ButtonStates[j] != ControlState.Soft)
						{
							state.ButtonBitsSoft |= 1L << j;
						}
					}
					state.ButtonBitsAll |= 1L << j;
					continue;
				}
				if (state.ButtonStates[j] != ControlState.Exclusive)
				{
					state.ButtonMask[j >> 5] |= 1 << (j & 0x1F);
					if (state.ButtonStates[j] != ControlState.Soft)
					{
						state.ButtonSoftMask[j >> 5] |= 1 << (j & 0x1F);
					}
				}
				state.ButtonHeldMask[j >> 5] |= 1 << (j & 0x1F);
			}
		}
		if (AxisValues != null)
		{
			for (int l = 0; l < AxisValues.Length; l++)
			{
				// With DeadZone 0.2, a value of -0.15 is idle here.
				if (Mathf.Abs(AxisValues[l]) <= DeadZone)
				{
					continue;
				}
				for (int m = 0; m < BindingStates.Length; m++)
				{
					BindingState state = BindingStates[m];
					if (state.AxisStates[l] != ControlState.Exclusive)
					{
						state.AxisMask |= 1L << l;
					}
					state.AxisMaskAll |= 1L << l;
				}
			}
		}
		for (int n = 0; n < Bindings.Length; n++)
		{
			InputSlot slot = Bindings[n];
			if (slot == null)
			{
				continue;
			}
			// Value is shifted before it is recomputed, so GetButtonState sees edges; every
			// continue below leaves Value 0.
			slot.PreviousValue = slot.Value;
			slot.Value = 0;
			slot.Magnitude = 0f;
			slot.Suppressed = false;
			InputBinding binding = slot.Binding;
			BindingState state = BindingStates[slot.StateIndex];
			long buttonBits = 0L;
			// Combined slots, and so every Exclusive slot, see axes claimed exclusively too.
			long axisMask = slot.HasFlag(InputSlot.BindingOptions.Combined) ? state.AxisMaskAll : state.AxisMask;
			// Without Analog, every axis of the binding must be active. Analog slots pass
			// regardless, because they report magnitude even inside the dead zone.
			if (binding.Axes != null && !((slot.HasFlag(InputSlot.BindingOptions.Analog) || (binding.AxisMask & axisMask) == binding.AxisMask) && AxisValues != null))
			{
				continue;
			}
			// True if either flag is set. Such slots need all their keys held, checked in order;
			// the first missing key drops the slot.
			if (slot.HasFlag(InputSlot.BindingOptions.Toggle | InputSlot.BindingOptions.Exclusive))
			{
				if (binding.Keys != null)
				{
					int held = 0;
					while (held < binding.Keys.Length && binding.Keys[held] - (int)BaseKey < ButtonValues.Length && ButtonValues[binding.Keys[held] - (int)BaseKey])
					{
						held++;
					}
					if (held < binding.Keys.Length)
					{
						continue;
					}
				}
			}
			else if (binding.KeyMask != null)
			{
				if (useBits)
				{
					buttonBits = (slot.HasFlag(InputSlot.BindingOptions.Combined) ? state.ButtonBitsAll : (slot.HasFlag(InputSlot.BindingOptions.Sequence | InputSlot.BindingOptions.Reset) ? state.ButtonBits : state.ButtonBitsSoft));
					// Every bound key must be down; extra keys are left to the conflict count
					// below.
					if ((binding.KeyBits & buttonBits) != binding.KeyBits)
					{
						continue;
					}
				}
				else
				{
					int[] buttonMask = (slot.HasFlag(InputSlot.BindingOptions.Combined) ? state.ButtonHeldMask : (slot.HasFlag(InputSlot.BindingOptions.Sequence | InputSlot.BindingOptions.Reset) ? state.ButtonMask : state.ButtonSoftMask));
					// The keyboard path requires the binding's mask and the chosen pressed mask to
					// compare equal through ArrayEquals.
					if (!GameUtils.ArrayEquals(binding.KeyMask, buttonMask))
					{
						continue;
					}
				}
			}
			slot.PendingCount = 0;
			if (AxisValues != null && !slot.HasFlag(InputSlot.BindingOptions.Exclusive))
			{
				// Counts active claimed axes outside this binding, ignoring deflection in a
				// direction no slot uses. More than 4 drops the slot; 1 to 4 mark it Suppressed
				// with that count.
				int others = 0;
				for (int x = 0; x < AxisValues.Length; x++)
				{
					ControlState axisState = state.AxisStates[x];
					if (axisState < ControlState.Held)
					{
						continue;
					}
					if (axisState == ControlState.Negative && AxisValues[x] < 0f)
					{
						continue;
					}
					if (axisState == ControlState.Positive && AxisValues[x] > 0f)
					{
						continue;
					}
					if ((binding.AxisMask & (1 << x)) == 0 && (axisMask & (1 << x)) != 0L)
					{
						others++;
					}
				}
				if (others > 4)
				{
					continue;
				}
				if (others > 0)
				{
					slot.Suppressed = true;
					slot.PendingCount = others;
				}
			}
			if (binding.Keys != null && !slot.HasFlag(InputSlot.BindingOptions.Toggle | InputSlot.BindingOptions.Exclusive))
			{
				if (useBits)
				{
					int others = 0;
					for (int z = 0; z < ButtonValues.Length; z++)
					{
						// The same count for pressed claimed buttons outside KeyBits; more than 6
						// drops the slot.
						if (state.ButtonStates[z] >= ControlState.Held && (binding.KeyBits & (1L << z)) == 0L && (buttonBits & (1L << z)) != 0L)
						{
							others++;
						}
					}
					if (others > 6)
					{
						continue;
					}
					if (others > 0)
					{
						slot.Suppressed = true;
						slot.PendingCount = others;
					}
				}
				else if (!slot.HasFlag(InputSlot.BindingOptions.Sequence | InputSlot.BindingOptions.Reset))
				{
					int pending = 0;
					// Counts held Sequence keys; more than 2 drops this slot, fewer suppress it.
					for (int p = 0; p < state.PendingCount; p++)
					{
						if (ButtonValues[state.PendingIndices[p]])
						{
							pending++;
						}
					}
					if (pending > 2)
					{
						continue;
					}
					if (pending > 0)
					{
						slot.Suppressed = true;
						slot.PendingCount = pending;
					}
				}
			}
			if (!slot.HasFlag(InputSlot.BindingOptions.Toggle | InputSlot.BindingOptions.Exclusive) && !slot.Suppressed)
			{
				NeedsRetry = true;
			}
			if (binding.Axes != null)
			{
				// Only the first axis sets the value; an index past AxisValues reads 0.
				int firstAxis = binding.Axes[0];
				int axisIndex = Mathf.Abs(firstAxis) - 1;
				float value = ((axisIndex < AxisValues.Length) ? AxisValues[axisIndex] : 0f);
				if (firstAxis < 0)
				{
					if (slot.HasFlag(InputSlot.BindingOptions.Analog))
					{
						// Analog Toggle slots fire regardless of deflection while m_Menu is not
						// Succeeded. Magnitude is negated, so an inverted slot at -0.5 reports
						// 0.5.
						if (value <= 0f - DeadZone || (slot.HasFlag(InputSlot.BindingOptions.Toggle) && GameSystem.m_Menu != LoadResult.Succeeded))
						{
							slot.Value = 1;
						}
						slot.Magnitude = 0f - value;
					}
					else if (value <= 0f - DeadZone)
					{
						slot.Value = 1;
						slot.Magnitude = 1f;
					}
				}
				else if (slot.HasFlag(InputSlot.BindingOptions.Analog))
				{
					if (value >= DeadZone || (slot.HasFlag(InputSlot.BindingOptions.Toggle) && GameSystem.m_Menu != LoadResult.Succeeded))
					{
						slot.Value = 1;
					}
					// Magnitude is set even under DeadZone: at 0.1 with DeadZone 0.2, Value stays
					// 0 and Magnitude is 0.1.
					slot.Magnitude = value;
				}
				else if (value >= DeadZone)
				{
					slot.Value = 1;
					slot.Magnitude = 1f;
				}
			}
			else
			{
				// A key-only slot that reached here has all its keys matched.
				slot.Value = 1;
				slot.Magnitude = 1f;
			}
		}
		return true;
	}

	public void ReadDevices()
	{
		// Rewired interfaces refill only through the snapshot.
		if (Joystick != null)
		{
			Joystick.Update();
			return;
		}
		int count = ButtonValues.Length;
		for (int i = 0; i < count; i++)
		{
			// The keyboard's AltGr key is never polled and keeps its last value.
			if (Kind != InterfaceKind.Keyboard || i != (int)KeyCode.AltGr)
			{
				// Polls key BaseKey + i, so the mouse reads Mouse0 through Mouse6.
				ButtonValues[i] = KeyboardInput.GetKey((KeyCode)((int)BaseKey + i));
			}
		}
		if (AxisValues != null)
		{
			for (int j = 0; j < AxisValues.Length; j++)
			{
				// Axes are read by name, one per AxisNames entry.
				AxisValues[j] = KeyboardInput.GetAxis(AxisNames[j]);
			}
		}
	}
}
