// Stand-in for part of the Unity engine: the immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUIStyleState, GUISkin,
// GUIContent, RectOffset). Nothing is drawn. The texts that GUI calls draw in the Repaint pass of the current frame
// are kept in GUI.DrawnTexts, with where they were drawn in GUI.DrawnPositions (members Unity does not have), so
// that the host can print them.
// Text metrics follow a fixed rule: a line is (characters x font size x 0.5) wide and (font size x 1.2) high,
// font size 0 counting as 14.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public static class GUI
	{
		static GUISkin s_Skin;
		static GUISkin s_DefaultSkin;
		static readonly List<Vector2> s_Groups = new List<Vector2>();

		// The texts drawn in this frame's Repaint pass (cleared when the frame's OnGUI pass begins), and the
		// centre of the rect of each in GUI coordinates.
		public static List<string> DrawnTexts { get; } = new List<string>();
		public static List<Vector2> DrawnPositions { get; } = new List<Vector2>();

		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static Color color { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static string tooltip { get; set; } = "";

		// Unset: the built-in skin.
		public static GUISkin skin
		{
			get { return s_Skin ?? (s_DefaultSkin ?? (s_DefaultSkin = new GUISkin { name = "BuiltinSkin" })); }
			set { s_Skin = value; }
		}

		internal static void BeginFrame()
		{
			DrawnTexts.Clear();
			DrawnPositions.Clear();
		}

		// Before each OnGUI call, as Unity does: default matrix, colours and skin, no open group.
		internal static void BeginEvent()
		{
			matrix = Matrix4x4.identity;
			color = Color.white;
			contentColor = Color.white;
			s_Skin = null;
			s_Groups.Clear();
			GUIUtility.BeginEvent();
		}

		internal static void ResetState()
		{
			DrawnTexts.Clear();
			DrawnPositions.Clear();
			BeginEvent();
			tooltip = "";
			GUIUtility.hotControl = 0;
		}

		static bool IsRepaint { get { return Event.current == null || Event.current.type == EventType.Repaint; } }

		static void Draw(string text, Rect position = default(Rect))
		{
			if (IsRepaint && !string.IsNullOrEmpty(text))
			{
				DrawnTexts.Add(text);
				DrawnPositions.Add(matrix.MultiplyPoint3x4(position.center + GroupOffset));
			}
		}

		// The offset of the open groups (GUI coordinates are relative to the innermost group).
		internal static Vector2 GroupOffset
		{
			get
			{
				Vector2 o = Vector2.zero;
				foreach (Vector2 g in s_Groups)
					o += g;
				return o;
			}
		}

		public static void Label(Rect position, string text, GUIStyle style) { Draw(text, position); }

		public static void Box(Rect position, string text) { Draw(text, position); }
		public static void Box(Rect position, string text, GUIStyle style) { Draw(text, position); }

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

		public static string TextField(Rect position, string text) { return EditField(position, text, -1); }
		public static string TextField(Rect position, string text, int maxLength) { return EditField(position, text, maxLength); }
		public static string TextField(Rect position, string text, GUIStyle style) { return EditField(position, text, -1); }

		// A single-line field edited by the KeyDown events of the current Event, as Unity's: a typed character is
		// added (none past maxLength, -1 for no limit; no line break or tab), Backspace deletes one. No keyboard
		// focus is kept here: the one field shown takes the keys, its caret at the end of the text.
		static string EditField(Rect position, string text, int maxLength)
		{
			Draw(text, position);
			Event e = Event.current;
			if (e == null || e.type != EventType.KeyDown)
				return text;
			if (e.keyCode == KeyCode.Backspace)
				return text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
			if (e.character != '\0' && e.character != '\n' && e.character != '\t' && (maxLength < 0 || text.Length < maxLength))
				return text + e.character;
			return text;
		}

		// A mouse release over a cell selects it.
		public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style)
		{
			foreach (string t in texts)
				Draw(t);
			Event e = Event.current;
			if (e != null && e.type == EventType.MouseUp && position.Contains(e.mousePosition) && texts.Length > 0 && xCount > 0)
			{
				int rows = (texts.Length + xCount - 1) / xCount;
				int col = (int)((e.mousePosition.x - position.x) / (position.width / xCount));
				int row = (int)((e.mousePosition.y - position.y) / (position.height / rows));
				int index = row * xCount + col;
				if (index >= 0 && index < texts.Length)
					return index;
			}
			return selected;
		}

		public static void BeginGroup(Rect position) { s_Groups.Add(position.position); }

		public static void EndGroup()
		{
			if (s_Groups.Count > 0)
				s_Groups.RemoveAt(s_Groups.Count - 1);
		}

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
		{
			s_Groups.Add(position.position - scrollPosition);
			return scrollPosition;
		}

		public static void EndScrollView() { EndGroup(); }
	}

	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

	public enum FocusType { Keyboard = 1, Passive = 2 }

	//---------------------------------------------------------------------------
	public static class GUIUtility
	{
		static int s_NextControlId;

		public static int hotControl { get; set; }

		// The clipboard, kept in memory.
		public static string systemCopyBuffer { get; set; } = "";

		// Ids count up within each GUI event, so a control gets the same id in every event.
		public static int GetControlID(int hint, FocusType focus) { return ++s_NextControlId; }

		internal static void BeginEvent() { s_NextControlId = 0; }

		// Pivot points are in the current group's coordinates; the turn or scale is applied after GUI.matrix.
		public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
		{
			Vector2 p = pivotPoint + GUI.GroupOffset;
			GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.Translate(-p) * GUI.matrix;
		}

		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
		{
			Vector2 p = pivotPoint + GUI.GroupOffset;
			GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-p) * GUI.matrix;
		}
	}

	//---------------------------------------------------------------------------
	public class GUIContent
	{
		public string text;

		public GUIContent() { text = ""; }
		public GUIContent(string text) { this.text = text; }
	}

	public class RectOffset
	{
		public int left, right, top, bottom;

		internal RectOffset Copy() { return new RectOffset { left = left, right = right, top = top, bottom = bottom }; }
	}

	public class GUIStyleState
	{
		public Texture2D background;
		public Color textColor = Color.black;

		internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
	}

	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

	//---------------------------------------------------------------------------
	public class GUIStyle
	{
		static GUIStyle s_None;

		public string name = "";
		public Font font;
		public int fontSize;
		public TextAnchor alignment;
		public Vector2 contentOffset;
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState();
		public RectOffset border = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();

		public GUIStyle() { }

		public GUIStyle(GUIStyle other)
		{
			name = other.name;
			font = other.font;
			fontSize = other.fontSize;
			alignment = other.alignment;
			contentOffset = other.contentOffset;
			normal = other.normal.Copy();
			hover = other.hover.Copy();
			onNormal = other.onNormal.Copy();
			onHover = other.onHover.Copy();
			border = other.border.Copy();
			padding = other.padding.Copy();
			overflow = other.overflow.Copy();
		}

		public static GUIStyle none { get { return s_None ?? (s_None = new GUIStyle { name = "none" }); } }

		// A style named by a string is the current skin's style of that name.
		public static implicit operator GUIStyle(string str) { return GUI.skin.GetStyle(str); }

		float Size { get { return fontSize > 0 ? fontSize : 14; } }

		static string[] Lines(GUIContent content) { return (content != null && content.text != null ? content.text : "").Split('\n'); }

		float LineWidth(string line) { return line.Length * Size * 0.5f; }

		public Vector2 CalcSize(GUIContent content)
		{
			string[] lines = Lines(content);
			float w = 0f;
			foreach (string l in lines)
				w = Math.Max(w, LineWidth(l));
			return new Vector2(w, lines.Length * Size * 1.2f);
		}

		// No word wrap: the width does not change the height.
		public float CalcHeight(GUIContent content, float width) { return CalcSize(content).y; }

		// No word wrap: both are the full width.
		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
		{
			maxWidth = CalcSize(content).x;
			minWidth = maxWidth;
		}
	}

	//---------------------------------------------------------------------------
	public class GUISkin : Object
	{
		public Font font;
		public GUIStyle box = new GUIStyle { name = "box" };
		public GUIStyle button = new GUIStyle { name = "button" };
		public GUIStyle label = new GUIStyle { name = "label" };
		public GUIStyle textField = new GUIStyle { name = "textfield" };
		public GUIStyle textArea = new GUIStyle { name = "textarea" };
		public GUIStyle toggle = new GUIStyle { name = "toggle" };

		// The skin's own named styles (the host fills them as the scene's skin would hold them).
		public GUIStyle[] customStyles = new GUIStyle[0];

		// By name, case-insensitive; an unknown name gives null, as Unity does.
		public GUIStyle FindStyle(string styleName)
		{
			foreach (GUIStyle s in new[] { box, button, label, textField, textArea, toggle })
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase))
					return s;
			foreach (GUIStyle s in customStyles)
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase))
					return s;
			return null;
		}

		// As FindStyle, but an unknown name gives GUIStyle.none with a warning, as Unity does.
		public GUIStyle GetStyle(string styleName)
		{
			GUIStyle style = FindStyle(styleName);
			if (style != null)
				return style;
			Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "' " + (Event.current != null ? Event.current.type.ToString() : "<called outside OnGUI>"));
			return GUIStyle.none;
		}
	}
}
