using System;
using System.Collections.Generic;
using System.Text;
using Rewired;
using UnityEngine;

/// <summary>
/// Key-name tables, key and axis polling and the typed-text buffer shared by the input interfaces
/// (CTooInterface), the key bindings of GameSystem and the menus.
/// </summary>
public static class KeyboardInput
{
	/// <summary>
	/// Entry names of the legacy [Keys0] section, one per button of the game's key table.
	/// </summary>
	public static string[] OldKeyNames = new string[0];

	/// <summary>
	/// Pairs for the legacy [Keys0] section: the default key of OldKeyNames[i] at [i * 2], the
	/// button name in the [KeysN*] sections at [i * 2 + 1].
	/// </summary>
	public static string[] KeyIniStrings = new string[0];

	/// <summary>
	/// Ini key name to KeyCode. Names are KeyCode names, matched without case, so "x" is X.
	/// </summary>
	public static Dictionary<string, KeyCode> KeyNameToCode = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// KeyCode to its ini key name.
	/// </summary>
	public static Dictionary<KeyCode, string> KeyCodeToName = new Dictionary<KeyCode, string>();

	/// <summary>
	/// Characters typed this frame ('\b' is a backspace); the edit field empties it once it has
	/// applied them.
	/// </summary>
	public static string InputString = string.Empty;

	// Modifier 1 to 5 of a key binding ("X 2" is Ctrl + X); 0 is none.
	private static readonly string[] ModifierNames = { null, "Shift", "Ctrl", "Alt", "Cmd", "AltGr" };

	//----------------------------------------------------------------------------
	static KeyboardInput()
	{
		foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
		{
			string name = Enum.GetName(typeof(KeyCode), key);
			if (!KeyNameToCode.ContainsKey(name))
				KeyNameToCode.Add(name, key);
			if (!KeyCodeToName.ContainsKey(key))
				KeyCodeToName.Add(key, name);
		}
	}

	//----------------------------------------------------------------------------
	// Called once the ini is loaded and before the input interfaces are built: takes the game's
	// key table (GameSystem.m_pKeyIniString) as the legacy [Keys0] table.
	public static void LoadDefaultIniKeys(IniFile ini)
	{
		string[] table = GameSystem.m_pKeyIniString;
		OldKeyNames = new string[table.Length / 2];
		KeyIniStrings = new string[OldKeyNames.Length * 2];
		for (int i = 0; i < OldKeyNames.Length; i++)
		{
			OldKeyNames[i] = table[i * 2];
			KeyIniStrings[i * 2] = table[i * 2 + 1];
			KeyIniStrings[i * 2 + 1] = table[i * 2];
		}
	}

	//----------------------------------------------------------------------------
	// Text shown for a key binding: the key name in words ("LeftArrow" gives "Left Arrow"), after
	// its modifier when there is one ("Ctrl + X").
	public static string FormatKeyName(string keyName, int modifier)
	{
		StringBuilder text = new StringBuilder(keyName.Length + 8);
		for (int i = 0; i < keyName.Length; i++)
		{
			char c = keyName[i];
			// A new word starts at an upper-case letter after a lower-case letter or a digit, and
			// at a digit after a lower-case letter ("Joystick1Button0", but "F12" stays whole).
			if (i > 0 && (char.IsUpper(c) && (char.IsLower(keyName[i - 1]) || char.IsDigit(keyName[i - 1])) || char.IsDigit(c) && char.IsLower(keyName[i - 1])))
				text.Append(' ');
			text.Append(c);
		}
		if (modifier > 0 && modifier < ModifierNames.Length)
			return ModifierNames[modifier] + " + " + text.ToString();
		return text.ToString();
	}

	//----------------------------------------------------------------------------
	// Is the key, mouse button or joystick button held.
	public static bool GetKey(KeyCode key)
	{
		return Input.GetKey(key);
	}

	//----------------------------------------------------------------------------
	// Value of an axis of the engine's input settings ("Mouse X", "Mouse Y" or a joystick axis),
	// unsmoothed: the interfaces apply their own dead zone.
	public static float GetAxis(string axisName)
	{
		return Input.GetAxisRaw(axisName);
	}

	//----------------------------------------------------------------------------
	// Name of axis axisIndex of joystick joystickIndex in the engine's input settings, both
	// counted from 0: joystick 0, axis 1 is "Joy1Axis2".
	public static string JoystickAxisName(int joystickIndex, int axisIndex)
	{
		return "Joy" + (joystickIndex + 1) + "Axis" + (axisIndex + 1);
	}

	//----------------------------------------------------------------------------
	// Applies the ini's Rewired options ([Controller] RewiredByUnity, RewiredX) when joysticks
	// are read through Rewired.
	public static void ApplyRewired(IniFile ini)
	{
		if (!CTooInterface.UseJoysticks)
			return;
		ReInput.configuration.alwaysUseUnityInput = ini.GetBool("Controller", "RewiredByUnity", false);
		ReInput.configuration.useXInput = ini.GetBool("Controller", "RewiredX", true);
	}

	//----------------------------------------------------------------------------
	// Start of the frame's input pass: InputString takes the characters typed this frame.
	public static void BeginCheckInput()
	{
		InputString = Input.inputString;
	}

	//----------------------------------------------------------------------------
	// Bindings are written to the ini when they change (GameSystem.SetKeyBinding), so nothing is
	// left to save here; the ini is saved by the caller.
	public static void SaveKeys(IniFile ini)
	{
	}
}
