// Stand-in for part of the Unity engine: Input and the GUI Event. There is no device here: the host program and
// the tests set the state with Input.SetKey / PressKey / mousePosition / inputString / SetAxis (members Unity does
// not have). A key pressed through Input also queues a KeyDown (or MouseDown) Event for the next OnGUI pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public static class Input
	{
		static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
		static readonly List<KeyCode> s_ReleaseAfterFrame = new List<KeyCode>();
		static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();

		// Mouse position in screen pixels, origin at the bottom left (settable: host and tests).
		public static Vector3 mousePosition { get; set; }

		// Text typed this frame (settable: host and tests); cleared at the end of each frame.
		public static string inputString { get; set; } = "";

		//---------------------------------------------------------------------------
		// Host and tests: holds or releases a key. GetKeyDown is true until the end of the next frame.
		// A key that types a character adds it to inputString ('\b' for Backspace).
		public static void SetKey(KeyCode key, bool down)
		{
			if (down == s_Held.Contains(key))
				return;
			if (down)
			{
				s_Held.Add(key);
				s_Down.Add(key);
				Event e = Event.QueueKey(key, true);
				if (e.character != '\0')
					inputString += e.character;
				else if (key == KeyCode.Backspace)
					inputString += '\b';
			}
			else
			{
				s_Held.Remove(key);
				Event.QueueKey(key, false);
			}
		}

		// Host and tests: the key goes down now and is released after the next frame.
		public static void PressKey(KeyCode key)
		{
			SetKey(key, true);
			if (!s_ReleaseAfterFrame.Contains(key))
				s_ReleaseAfterFrame.Add(key);
		}

		// Host and tests: the value of a named axis for GetAxis / GetAxisRaw.
		public static void SetAxis(string axisName, float value) { s_Axes[axisName] = value; }

		//---------------------------------------------------------------------------
		public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }

		public static float GetAxis(string axisName)
		{
			float v;
			return s_Axes.TryGetValue(axisName, out v) ? v : 0f;
		}

		public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

		// No joystick through Unity's own input here.
		public static string[] GetJoystickNames() { return new string[0]; }

		public static void ResetInputAxes()
		{
			s_Axes.Clear();
			s_Held.Clear();
			s_Down.Clear();
		}

		internal static bool IsHeld(KeyCode key) { return s_Held.Contains(key); }

		// End of a frame: down flags and the typed text are spent; pressed keys are released.
		internal static void EndFrame()
		{
			s_Down.Clear();
			inputString = "";
			KeyCode[] release = s_ReleaseAfterFrame.ToArray();
			s_ReleaseAfterFrame.Clear();
			foreach (KeyCode key in release)
				SetKey(key, false);
		}

		internal static void ResetState()
		{
			s_Held.Clear();
			s_Down.Clear();
			s_ReleaseAfterFrame.Clear();
			s_Axes.Clear();
			mousePosition = Vector3.zero;
			inputString = "";
		}
	}

	//---------------------------------------------------------------------------
	// The GUI event being handled by OnGUI. EngineLoop sends the queued key and mouse events, then a Repaint.
	public class Event
	{
		static readonly List<Event> s_Queue = new List<Event>();

		public EventType type;
		public KeyCode keyCode;
		public char character;
		public int button;
		public Vector2 mousePosition;
		public bool alt;
		public bool shift;
		public bool control;

		public static Event current { get; set; }

		public EventType GetTypeForControl(int controlID) { return type; }

		// Mouse position in GUI coordinates (origin at the top left).
		internal static Vector2 GuiMousePosition() { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }

		internal static Event QueueKey(KeyCode key, bool down)
		{
			Event e = new Event
			{
				mousePosition = GuiMousePosition(),
				alt = Input.IsHeld(KeyCode.LeftAlt) || Input.IsHeld(KeyCode.RightAlt),
				shift = Input.IsHeld(KeyCode.LeftShift) || Input.IsHeld(KeyCode.RightShift),
				control = Input.IsHeld(KeyCode.LeftControl) || Input.IsHeld(KeyCode.RightControl),
			};
			if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
			{
				e.type = down ? EventType.MouseDown : EventType.MouseUp;
				e.button = key - KeyCode.Mouse0;
			}
			else if (down)
			{
				e.type = EventType.KeyDown;
				e.keyCode = key;
				e.character = CharacterOf(key, e.shift);
			}
			else
			{
				e.type = EventType.KeyUp;
				e.keyCode = key;
			}
			s_Queue.Add(e);
			return e;
		}

		static char CharacterOf(KeyCode key, bool shift)
		{
			if (key >= KeyCode.A && key <= KeyCode.Z)
				return (char)((shift ? 'A' : 'a') + (key - KeyCode.A));
			if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
				return (char)('0' + (key - KeyCode.Alpha0));
			if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
				return (char)('0' + (key - KeyCode.Keypad0));
			switch (key)
			{
				case KeyCode.Space: return ' ';
				case KeyCode.Return:
				case KeyCode.KeypadEnter: return '\n';
				case KeyCode.Tab: return '\t';
				default: return '\0';
			}
		}

		internal static List<Event> TakeQueued()
		{
			List<Event> list = new List<Event>(s_Queue);
			s_Queue.Clear();
			return list;
		}

		internal static void ResetState()
		{
			s_Queue.Clear();
			current = null;
		}
	}

	public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7 }
}
