/*
 * Immediate-mode GUI helper for Unity's OnGUI. It maps a 1280x720 reference layout onto the real
 * screen through per-mode scale and offset values. It loads the HUD icon textures, cursors and
 * materials, and draws text, nine-slice boxes, tooltips, text fields, dropdowns and lines in
 * layout units. All state is static and shared: m_CurrentScreen, the active
 * m_AddX/m_AddY/m_ScaleX/m_ScaleY transform, the local mouse positions and the m_TextPos print
 * cursor. LoadResources and InitRenderState must run, and Start must set the skin and styles,
 * before anything draws. Each frame, UpdateMousePosition and BeginScreen must come before the
 * Begin/End area pairs. When a screen's IsUnscaled is false, the helpers convert coordinates
 * themselves with GUI.matrix at identity; when it is true, GUI.matrix carries the transform and
 * the IfScaled helpers pass values through unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GuiManager : MonoBehaviour
{
	/// <summary>
	/// Cached layout for one screen mode, filled by ComputeScreenLayout and reused by SelectScreen
	/// until OnPreRender clears IsInitialized after a resize.
	/// </summary>
	public class ScreenConfig
	{
		/// <summary>
		/// Pixel offset of the layout origin; for example, 240 for the 4:3 mode on a 1920x1080
		/// screen.
		/// </summary>
		public float AddX;
		public float AddY;
		/// <summary>
		/// Pixels per layout unit; ScaleX and ScaleY are always set to the same value.
		/// </summary>
		public float ScaleX;
		public float ScaleY;
		/// <summary>
		/// Left edge of ViewRect clamped at zero, so it is never negative even when the layout is
		/// inset.
		/// </summary>
		public float MinX;
		/// <summary>
		/// Screen width in layout units, e.g. 1920 / 1.5 = 1280.
		/// </summary>
		public float VirtualWidth;
		/// <summary>
		/// Translate-then-scale transform from layout units to pixels; its inverse turns the mouse
		/// position back into layout units in UpdateMousePosition.
		/// </summary>
		public Matrix4x4 Matrix;
		public Matrix4x4 InverseMatrix;
		public bool IsInitialized;
		/// <summary>
		/// True when the scale is below 0.78. In that case GUI.matrix does the scaling, and the
		/// IfScaled and Project helpers return their input unchanged.
		/// </summary>
		public bool IsUnscaled;
		/// <summary>
		/// Whole screen expressed in layout units; it can extend past 0..1280 when the screen is
		/// wider or taller than 16:9.
		/// </summary>
		public Rect ViewRect;
	}

	/// <summary>
	/// Every value up to Count indexes m_Hud and must stay in the same order as the names in
	/// m_HudFile.
	/// </summary>
	public enum HudIcon
	{
		Cell = 0,
		PadArrowTurnLeft = 1,
		PadArrowUp = 2,
		PadArrowTurnRight = 3,
		PadArrowLeft = 4,
		PadArrowDown = 5,
		PadArrowRight = 6,
		AttackStop = 7,
		Attack = 8,
		SelectAll = 9,
		HealthPotion = 10,
		ManaPotion = 11,
		Inventory = 12,
		TalentTree = 13,
		ChatLog = 14,
		Map = 15,
		Close = 16,
		MissingIcon = 17,
		Menu = 18,
		Crash = 19,
		CustomizeGUI = 20,
		InventoryIn = 21,
		InventoryOut = 22,
		InventoryDrop = 23,
		InventorySlot = 24,
		InventoryDetail = 25,
		MobFrame = 26,
		MobFrameBars = 27,
		MobFrameDetail = 28,
		MobFrameLevel = 29,
		ToonPortrait = 30,
		ToonSelected = 31,
		ToonAggro = 32,
		ToonHealth = 33,
		ToonMana = 34,
		ToonEmptyBar = 35,
		CoolDownHand = 36,
		Stun = 37,
		Interrupted = 38,
		TalentPoint = 39,
		NotFighting = 40,
		AttackIndicator = 41,
		AbilityFrame = 42,
		AbilityHilight = 43,
		AbilityCD = 44,
		DotCD = 45,
		Macro1 = 46,
		Macro2 = 47,
		Void = 48,
		MapScroll = 49,
		MapCell = 50,
		MapCellOnSide = 51,
		MapParty = 52,
		MapPitAo = 53,
		MapPitSw = 54,
		MapPlate = 55,
		MapStair = 56,
		MapWall = 57,
		MapDoor = 58,
		MapBridge = 59,
		MapNextLevel = 60,
		MapColumn = 61,
		CastBar = 62,
		CastBarDetail = 63,
		CastBarFill = 64,
		CastBarDot = 65,
		CastShackle = 66,
		Confirm = 67,
		Cancel = 68,
		TalentNeedLeft = 69,
		TalentNeedUp = 70,
		TalentReroll = 71,
		TalentTreeBg = 72,
		ArrowUp = 73,
		ArrowLeft = 74,
		ArrowDown = 75,
		ArrowRight = 76,
		LoadingBar = 77,
		LoadingBarDetail = 78,
		CharacterSheetBg = 79,
		ChatLogBg = 80,
		LoadingBg = 81,
		GameName = 82,
		White = 83,
		ChatLogEntry = 84,
		MenuButton = 85,
		MenuButtonWide = 86,
		MenuButtonSmallWide = 87,
		MainBg = 88,
		MiscBg = 89,
		Incompatible = 90,
		MainCharacter = 91,
		/// <summary>
		/// Sizes m_Hud and m_HudFile; LoadResources asserts that the two counts match.
		/// </summary>
		Count = 92
	}

	/// <summary>
	/// Indexes m_CursorList, m_CursorFile and m_CursorCentered, so all three arrays must follow
	/// this order.
	/// </summary>
	public enum CursorType
	{
		Default = 0,
		TargetToon = 1,
		TargetToonNA = 2,
		Attack = 3,
		Forbidden = 4,
		Count = 5
	}

	/// <summary>
	/// Second index into m_Hud; each state appends the matching m_ButtonStateExt suffix to the
	/// texture name.
	/// </summary>
	public enum ButtonState
	{
		Normal = 0,
		Hover = 1,
		Active = 2,
		Disabled = 3,
		Count = 4
	}

	/// <summary>
	/// StartAlias and EndAlias share the values of Start2 and End, so switches treat them the same.
	/// AlignOffset and Text only branch on Center and End; any other value counts as start.
	/// </summary>
	public enum TextAlign
	{
		Start2 = 0,
		Center = 1,
		End = 2,
		StartAlias = 0,
		EndAlias = 2
	}

	/// <summary>
	/// Primary and Tertiary use m_MyGuiSkin as the base skin and Secondary uses m_AltGuiSkin. Only
	/// Tertiary lets UseAltSkin and UseMainSkin swap GUI.skin.
	/// </summary>
	public enum SkinChoice
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2
	}

	/// <summary>
	/// Stored by SetSubTooltip together with the two objects that go with it.
	/// </summary>
	public delegate bool TooltipCallback(Vector2 lPos, object lObj, object lObj2);

	public enum TooltipPlacement
	{
		Default = 0,
		NextToCursor = 1,
		AwayFromCursor = 2
	}

	/// <summary>
	/// Entry of the three-deep stack that BeginScaledArea pushes and EndScaledArea pops: the base
	/// position and scale of the enclosing area.
	/// </summary>
	private struct SavedTransform
	{
		public Vector2 Pos;
		public float Scale;
	}

	/// <summary>
	/// Push nests an area inside the current one, Pop restores a saved one, and Default positions
	/// an area relative to the screen.
	/// </summary>
	public enum TransformMode
	{
		Default = 0,
		Push = 1,
		Pop = 2
	}

	/// <summary>
	/// User adjustment for a customizable area. Offset moves it, Scale scales it, and a disabled
	/// entry hides it. Position records where it was last drawn.
	/// </summary>
	public class CustomizeEntry
	{
		/// <summary>
		/// Position in layout units where BeginScaledArea last placed this area, with Offset
		/// already added.
		/// </summary>
		public Vector2 Position;
		public Vector2 Offset;
		public float Scale;
		/// <summary>
		/// When false, BeginScaledArea returns false and the area is skipped.
		/// </summary>
		public bool Enabled;
		/// <summary>
		/// Set each time BeginScaledArea meets this entry's id; this code never clears it.
		/// </summary>
		public bool Touched;

		/// <summary>
		/// Neutral entry that leaves the area unchanged. BeginScaledArea adds one the first time it
		/// meets an id.
		/// </summary>
		public CustomizeEntry()
		{
			Scale = 1f;
			Enabled = true;
		}

		public CustomizeEntry(Vector2 lShift, float lScale = 1f, bool lShouldUseShift = true)
		{
			Offset = lShift;
			Scale = lScale;
			Enabled = lShouldUseShift;
		}

		/// <summary>
		/// Approximate comparisons keep float noise from making a default entry count as
		/// customized; a disabled entry always counts.
		/// </summary>
		public bool IsCustomized()
		{
			return !Enabled || !Mathf.Approximately(Scale, 1f) || !Mathf.Approximately(Offset.x, 0f) || !Mathf.Approximately(Offset.y, 0f);
		}
	}

	/// <summary>
	/// ReferenceWidth and ReferenceHeight set the pixels per unit in ComputeScreenLayout.
	/// HalfReferenceWidth, 960, is also the 4:3 width at a height of 720.
	/// </summary>
	public class LayoutConstants
	{
		public const float HalfReferenceWidth = 960f;

		public const float ReferenceHeight = 720f;

		public const float SmallOffset = 27f;

		public const float MediumOffset = 40f;

		public const float LargeOffset = 60f;

		public const float TinyGap = 3f;

		public const float ReferenceWidth = 1280f;

		public const float NegativeOffset = -160f;

		public const float MicroGap = 3f;
	}

	/// <summary>
	/// Per-area user adjustments keyed by the custom id passed to BeginScaledArea.
	/// </summary>
	public static Dictionary<string, CustomizeEntry> m_Customize = new Dictionary<string, CustomizeEntry>();

	public static GUISkin m_GuiSkin = null;

	public static GuiManager m_Active = null;

	public static GUIStyle m_BoxWhite = null;

	public static GUIStyle m_Label = null;

	public static bool m_MouseDownOnGui = false;

	/// <summary>
	/// One config per ScreenMode value, so SelectScreen needs the mode cast below 3.
	/// </summary>
	public static readonly ScreenConfig[] m_ScreenConfig = ArrayExtensions.CreateScreenConfigs(3);

	/// <summary>
	/// Indexed [icon][state]; stays null until LoadResources, which uses that null as its run-once
	/// guard.
	/// </summary>
	public static Texture2D[][] m_Hud = null;

	/// <summary>
	/// Silhouette cache keyed by "type Male/Female". It also stores null results, so a texture that
	/// failed to load is not searched for again.
	/// </summary>
	private static Dictionary<string, Texture2D> m_CharSelectDic = null;

	public static Texture2D[] m_CursorList = null;

	public static CursorType m_Cursor = CursorType.Default;

	public static bool m_Show = true;

	public static bool m_ToolTipAlwaysNextToCursor = false;

	public static bool m_Customizing = false;

	public static string m_ToolTip = null;

	/// <summary>
	/// File names in HudIcon order; the array length is fixed at HudIcon.Count.
	/// </summary>
	public static string[] m_HudFile = new string[(int)HudIcon.Count]
	{
		"Cell", "PadArrowTurnLeft", "PadArrowUp", "PadArrowTurnRight", "PadArrowLeft", "PadArrowDown", "PadArrowRight", "AttackStop", "Attack", "SelectAll",
		"HealthPotion", "ManaPotion", "Inventory", "TalentTree", "ChatLog", "Map", "Close", "MissingIcon", "Menu", "Crash",
		"CustomizeGUI", "InventoryIn", "InventoryOut", "InventoryDrop", "InventorySlot", "InventoryDetail", "MobFrame", "MobFrameBars", "MobFrameDetail", "MobFrameLevel",
		"ToonPortrait", "ToonSelected", "ToonAggro", "ToonHealth", "ToonMana", "ToonEmptyBar", "CoolDownHand", "Stun", "Interrupted", "TalentPoint",
		"NotFighting", "AttackIndicator", "AbilityFrame", "AbilityHilight", "AbilityCD", "DotCD", "Macro1", "Macro2", "Void", "MapScroll",
		"MapCell", "MapCellOnSide", "MapParty", "MapPitAo", "MapPitSw", "MapPlate", "MapStair", "MapWall", "MapDoor", "MapBridge",
		"MapNextLevel", "MapColumn", "CastBar", "CastBarDetail", "CastBarFill", "CastBarDot", "CastShackle", "Confirm", "Cancel", "TalentNeedLeft",
		"TalentNeedUp", "TalentReroll", "TalentTreeBg", "ArrowUp", "ArrowLeft", "ArrowDown", "ArrowRight", "LoadingBar", "LoadingBarDetail", "CharacterSheetBg",
		"ChatLogBg", "LoadingBg", "GameName", "White", "ChatLogEntry", "MenuButton", "MenuButtonWide", "MenuButtonSmallWide", "MainBg", "MiscBg",
		"Incompatible", "MainCharacter"
	};

	public static string[] m_CursorFile = new string[(int)CursorType.Count] { "Default", "TargetToon", "TargetToonNA", "Attack", "Forbidden" };

	/// <summary>
	/// True for cursors whose hotspot is the middle of the 40-unit image rather than its top-left
	/// corner.
	/// </summary>
	public static bool[] m_CursorCentered = new bool[(int)CursorType.Count] { false, true, true, false, false };

	/// <summary>
	/// Suffixes per ButtonState; Normal has none, so "Close" and "Close_H" are the Normal and Hover
	/// textures.
	/// </summary>
	public static string[] m_ButtonStateExt = new string[(int)ButtonState.Count] { "", "_H", "_A", "_D" };

	/// <summary>
	/// Last text rectangle measured or drawn. MeasureText and Text store it in pixels; Print stores
	/// it in layout units.
	/// </summary>
	public static Rect m_TextZone = default(Rect);

	public static bool m_AutoShrinkText = true;

	/// <summary>
	/// Skin font size after screen-height scaling, written by UpdateFontSizes and copied into the
	/// dropdown item style.
	/// </summary>
	private static int m_FontSize = 15;

	public static Color es_Color_Transparent = new Color(0f, 0f, 0f, 0f);

	/// <summary>
	/// Holds at most three nested Push levels; BeginScaledArea asserts and skips the push beyond
	/// that.
	/// </summary>
	private static SavedTransform[] m_ScaleList = new SavedTransform[3];

	private static int m_ScaleListIndex = 0;

	/// <summary>
	/// User multiplier from the "Gui/FontScale" setting, applied to every computed label size.
	/// </summary>
	private static float m_FontScale = 1f;

	/// <summary>
	/// Shared GUIContent that each MeasureText call reuses, so its text is only valid until the
	/// next measure.
	/// </summary>
	public static GUIContent m_TextContent = new GUIContent();

	private static GUIContent m_TextContentWithOverflow = new GUIContent(string.Empty);

	public static bool m_CustomTextField = false;

	/// <summary>
	/// Caret index in the custom text field, shared by every field drawn with EditTextField.
	/// </summary>
	private static int m_CaretPos = 0;

	private static string m_PrevText = null;

	public static float m_TooltipFontSizeScale = 1f;

	/// <summary>
	/// Fixed key that GetControlID uses so each dropdown gets a stable control id.
	/// </summary>
	private static readonly int k_PopupListHash = "PopupList123456789".GetHashCode();

	private static GUIStyle m_ItemTextStyle = null;

	public GUISkin m_MyGuiSkin;

	public GUISkin m_AltGuiSkin;

	public Camera m_Camera;

	public bool m_MainMenu;

	public static GUIStyle m_ButtonStyle;

	public static GUIStyle m_DialogBgStyle;

	public static GUIStyle m_TooltipBgStyle;

	public static GUIStyle m_ToggleStyle;

	public static Font[] m_UnityFont;

	public static GUIStyle[] m_Style;

	public static bool m_ToolTipForGui;

	public static bool m_ToolTipNextToCursor;

	public static Color m_Orange;

	public static Color m_Pink;

	public static Color m_LightGrey;

	public static SkinChoice m_AltSkin;

	public static Material m_MatAdd;

	public static Material m_MatMultiplyAlphaCutoff;

	public static Material m_MatAdditiveAlphaCutoff;

	public static Material m_MatTransparentAlphaCutoff;

	public static Material m_MatIcoAbility;

	public static Material m_MatIcoAbilityBW;

	public static Material m_MatIcoSlot;

	public static Material m_MatToonPortrait;

	public static Material m_MatToonPortraitClip;

	public static Material m_MatMobPortrait;

	public static GuiFontSize m_ToolTipFont;

	public static int m_NbClearToolTipFrame;

	/// <summary>
	/// Active pixels per layout unit. SelectScreen resets it to the screen value, and
	/// BeginScaledArea multiplies it by the area scale.
	/// </summary>
	public static float m_ScaleX;

	public static float m_ScaleY;

	public static float m_Ratio;

	/// <summary>
	/// Active pixel position of layout origin 0; BeginScaledArea moves it to the area's origin.
	/// </summary>
	public static float m_AddX;

	public static float m_BakAddX;

	public static float m_AddY;

	public static float m_BakAddY;

	/// <summary>
	/// Combined scale of the current scaled area relative to the screen; SelectScreen resets it to
	/// 1.
	/// </summary>
	public static float m_LocalScale;

	/// <summary>
	/// Reciprocal of the value passed to SetUserScale, used only to pick the automatic font stage
	/// in SetLabelFont.
	/// </summary>
	public static float m_InvUserScale;

	public static ScreenConfig m_CurrentScreen;

	/// <summary>
	/// Raw mouse position in pixels with y counted from the top.
	/// </summary>
	public static Vector2 m_MousePos;

	/// <summary>
	/// Mouse position in the current screen's layout units. The local positions are derived from it
	/// by area offsets and scroll.
	/// </summary>
	public static Vector2 m_VirtualMousePos;

	public static Vector2 m_VirtualMouseDownPos;

	public static Vector2 m_VirtualRightMouseDownPos;

	public static Vector2 m_BasePos;

	public static int m_LastScreenWidth;

	public static int m_LastScreenHeight;

	public static Vector2 m_LocalMouseDownPos;

	public static Vector2 m_LocalMousePos;

	public static TooltipCallback m_SubTooltip;

	public static object m_SubTooltipObj;

	public static object m_SubTooltipObj2;

	public static Image m_pRectangleShader;

	public static Image m_pRectBlendShader;

	public static Image m_pCircleShader;

	/// <summary>
	/// Horizontal band that Print shrinks text into when m_AutoShrinkText is set; it is ignored
	/// unless ShrinkLx &lt; ShrinkRx.
	/// </summary>
	public static float m_ShrinkLx;

	public static float m_ShrinkRx;

	/// <summary>
	/// Wrap width in layout units for the next Print only; Print resets it to 0 after a wrapped
	/// line.
	/// </summary>
	public static float m_MaxPixelPerLine;

	/// <summary>
	/// Left and right layout x of the last printed text, before any squeeze.
	/// </summary>
	public static float m_LastPrintLx;

	public static float m_LastPrintRx;

	public static BigFontStyle m_Font;

	/// <summary>
	/// Print cursor in layout units; each Print moves it past the drawn text.
	/// </summary>
	public static Vector2 m_TextPos;

	public const string es_GoodColorTag = "<color=#60ff60ff>";

	public const string es_BadColorTag = "<color=#ff3030ff>";

	public const string es_ColorTagClose = "</color>";

	public const string es_BoldTag = "<b>";

	public const string es_BoldTagClose = "</b>";

	public const string es_ItalicTag = "<i>";

	public const string es_ItalicTagClose = "</i>";

	public const float es_DefaultFontSize = 12f;

	public static Matrix4x4 m_TextMatBak;

	public const float es_BoxBorder = 5f;

	private const int k_NbScales = 8;

	public static Texture2D m_LineTex;

	/// <summary>
	/// Applies a BigFontStyle to the shared label. For example, BaseSize 20 with a style fontSize
	/// of 800 gives 16, and a ScaleY of 1.5 gives 24 before m_FontScale and rounding.
	/// </summary>
	public static void SetFont(BigFontStyle lFont)
	{
		m_Font = lFont;
		float size = lFont.BaseSize;
		float scaledSize = size * m_LocalScale;
		m_Label.font = lFont.GuiStyle.font;
		m_Label.contentOffset = ScalePointToPixels(lFont.GuiStyle.contentOffset * scaledSize * 0.01f * m_FontScale);
		// Here a style fontSize is read in thousandths, so 1000 leaves the size unchanged; zero
		// means no adjustment.
		if (lFont.GuiStyle.fontSize != 0)
		{
			size *= lFont.GuiStyle.fontSize * 0.001f;
		}
		// With IsUnscaled set, GUI.matrix already scales the text, so multiplying by ScaleY here
		// would scale it twice.
		if (!m_CurrentScreen.IsUnscaled)
		{
			size *= m_ScaleY;
		}
		m_Label.fontSize = Mathf.RoundToInt(size * m_FontScale);
	}

	public static void ClearBuffer(bool clearDepth = false, float depth = 1f)
	{
		GL.Clear(clearDepth, true, Color.black, depth);
	}

	public static string WrapColorTag(string lString, bool lGood = true)
	{
		return (lGood ? es_GoodColorTag : es_BadColorTag) + lString + es_ColorTagClose;
	}

	public static string WrapHexColor(string lString, string lColor)
	{
		return "<color=#" + lColor + ">" + lString + es_ColorTagClose;
	}

	public static string WrapBold(string lString)
	{
		return es_BoldTag + lString + es_BoldTagClose;
	}

	public static string WrapItalic(string lString)
	{
		return es_ItalicTag + lString + es_ItalicTagClose;
	}

	/// <summary>
	/// Loads every HUD texture in all four states, the cursors and the materials once; later calls
	/// return at once because m_Hud is non-null.
	/// </summary>
	public static void LoadResources()
	{
		if (m_Hud != null)
		{
			return;
		}
		m_Hud = new Texture2D[(int)HudIcon.Count][];
		m_CharSelectDic = new Dictionary<string, Texture2D>();
		// A mismatch here would make the loop index past the end of m_HudFile or leave icons
		// unnamed.
		CAssert.Check(m_HudFile.Length == (int)HudIcon.Count, "Incorrect number of Filenames for HUD Icons");
		for (int i = 0; i < (int)HudIcon.Count; i++)
		{
			m_Hud[i] = new Texture2D[(int)ButtonState.Count];
			for (int j = 0; j < (int)ButtonState.Count; j++)
			{
				// Only the Normal state (j == 0) is loaded with mipmaps; Hover, Active and
				// Disabled variants such as "Close_A" are loaded without them.
				m_Hud[i][j] = LoadTexture("Gui/BaseUI/" + m_HudFile[i] + m_ButtonStateExt[j], j == 0);
			}
		}
		// Cursors use LoadTexture's default, which loads them with mipmaps.
		m_CursorList = new Texture2D[(int)CursorType.Count];
		for (int k = 0; k < (int)CursorType.Count; k++)
		{
			m_CursorList[k] = LoadTexture("Cursors/" + m_CursorFile[k]);
		}
		m_MatAdd = Resources.Load("Materials/Add") as Material;
		m_MatMultiplyAlphaCutoff = Resources.Load("Materials/AlphaCutoff-Multiply") as Material;
		m_MatAdditiveAlphaCutoff = Resources.Load("Materials/AlphaCutoff-Additive") as Material;
		m_MatTransparentAlphaCutoff = Resources.Load("Materials/AlphaCutoff-Transparent") as Material;
		m_MatIcoAbility = Resources.Load("Materials/IcoAbility") as Material;
		m_MatIcoAbilityBW = Resources.Load("Materials/IcoAbility-B&W") as Material;
		m_MatIcoSlot = Resources.Load("Materials/IcoSlot") as Material;
		CAssert.Check(m_MatIcoAbility != null, "Error: couldn't load 'Materials/IcoAbility'");
		CAssert.Check(m_MatIcoAbilityBW != null, "Error: couldn't load 'Materials/IcoAbility-B&W'");
		m_MatToonPortrait = Resources.Load("Materials/ToonPortrait") as Material;
		m_MatToonPortraitClip = Resources.Load("Materials/ToonPortraitClip") as Material;
		m_MatMobPortrait = Resources.Load("Materials/MobPortrait") as Material;
		m_Orange = new Color(1f, 0.65f, 0.15f);
		m_Pink = new Color(1f, 0.5f, 0.75f);
		m_LightGrey = new Color(0.85f, 0.85f, 0.85f);
		InitItemTextStyle();
	}

	/// <summary>
	/// Runs its setup once, guarded by the rectangle shader being null. It takes the skin from
	/// GameSystem and computes config 1 in ScreenMode.Mode01 so conversions work before any
	/// SelectScreen call.
	/// </summary>
	public static void InitRenderState()
	{
		if (m_pRectangleShader == null)
		{
			m_pRectangleShader = Image.GetOrCreate("Rectangle", true, false);
			m_pRectBlendShader = Image.GetOrCreate("RectangleBlend", true, false);
			m_pCircleShader = Image.GetOrCreate("Circle", true, false);
			m_GuiSkin = GameSystem.m_pCurrent.m_MyGuiSkin;
			m_Label = m_GuiSkin.GetStyle("Label");
			m_CurrentScreen = m_ScreenConfig[1];
			ComputeScreenLayout(ScreenMode.Mode01);
		}
	}

	/// <summary>
	/// Registers this component as m_Active, which ScreenToWorld, WorldToGuiPoint and the skin
	/// swaps use for the camera and skins.
	/// </summary>
	private void Start()
	{
		m_Active = this;
		if (m_MainMenu)
		{
			// The Fps setting defaults to 120, giving a fixed step of 1/120 s.
			Time.fixedDeltaTime = 1f / GameUtils.IniConfig.GetInt("Display", "Fps", 120, true);
			Application.targetFrameRate = 144;
		}
		else
		{
			GameSystem.ForceTrial(false);
		}
		if (m_MyGuiSkin != null)
		{
			// The skin choice is read from settings only when an alternate skin is assigned;
			// otherwise it stays Primary.
			m_AltSkin = (m_AltGuiSkin != null) ? ((SkinChoice)GameUtils.IniConfig.GetInt("Gui", "AltSkin", (int)SkinChoice.Primary, true)) : SkinChoice.Primary;
			m_FontScale = GameUtils.IniConfig.GetFloat("Gui", "FontScale", 1f);
			m_GuiSkin = ((m_AltSkin == SkinChoice.Secondary) ? m_AltGuiSkin : m_MyGuiSkin);
			m_BoxWhite = new GUIStyle(m_GuiSkin.box);
			m_BoxWhite.normal.background = (Resources.Load("Gui/BaseUI/BoxWhite") as Texture2D);
			m_BoxWhite.alignment = TextAnchor.MiddleRight;
			m_ButtonStyle = m_GuiSkin.GetStyle("Button");
			m_ToggleStyle = m_GuiSkin.GetStyle("Toggle");
			// Index 0 holds the small style, 1 the normal style and 2 the big style. SetLabelFont
			// reads m_UnityFont and m_Style with the same font index.
			m_UnityFont = new Font[3];
			m_Style = new GUIStyle[3];
			m_Style[1] = m_GuiSkin.GetStyle("NormalFont");
			m_Style[2] = m_GuiSkin.GetStyle("BigFont");
			m_Style[0] = m_GuiSkin.GetStyle("SmallFont");
			m_DialogBgStyle = m_GuiSkin.GetStyle("DialogBg");
			m_TooltipBgStyle = m_GuiSkin.GetStyle("TooltipBg");
			for (int i = 0; i < 3; i++)
			{
				m_UnityFont[i] = m_Style[i].font;
			}
			CAssert.Check(m_UnityFont[2] != null, "Font not found");
		}
		else
		{
			Debug.LogWarning("Need a GUI Skin - Might Not Work Without it");
		}
		// The system cursor is hidden; DrawCursor draws a textured cursor instead.
		Cursor.visible = false;
		UpdateFontSizes();
		// A height one larger than the screen makes OnPreRender see a resize on its next call and
		// mark every layout for recomputation.
		m_LastScreenHeight = Screen.height + 1;
		m_VirtualRightMouseDownPos = (m_VirtualMouseDownPos = Vector2.zero);
	}

	/// <summary>
	/// Fills m_CurrentScreen from the screen size. On 1920x1080 with Mode01, ScaleX = ScaleY = 1.5
	/// and both offsets are 0. On 2560x1080 the height rule gives 1.5, and Mode01 centres 1920 px
	/// with AddX = 320.
	/// </summary>
	public static void ComputeScreenLayout(ScreenMode lMode)
	{
		m_CurrentScreen.IsInitialized = true;
		// Integer division is avoided by casting the width to float before dividing.
		m_Ratio = (float)Screen.width / Screen.height;
		// Mode02 always scales by height and centres a 16:9 area. On a screen narrower than 16:9
		// AddX becomes negative; for example, 1024x768 gives AddX of about -170.7.
		if (lMode == ScreenMode.Mode02)
		{
			m_ScaleX = (m_ScaleY = Screen.height / LayoutConstants.ReferenceHeight);
			m_AddX = (Screen.width - Screen.height * 16f / 9f) * 0.5f;
			m_AddY = 0f;
		}
		else if (m_Ratio <= 1.7777778f)
		{
			// Screens at most as wide as 16:9 scale by width and centre the 720-unit height
			// vertically.
			m_ScaleX = (m_ScaleY = Screen.width / LayoutConstants.ReferenceWidth);
			m_AddY = (Screen.height - Screen.width * 9f / 16f) * 0.5f;
			// Only the 4:3 mode (Mode00) adds a horizontal inset of one eighth of the screen width, e.g. 160
			// px at 1280, which centres its 960 units.
			m_AddX = ((lMode != ScreenMode.Mode00) ? 0f : (Screen.width * 0.25f * 0.5f));
		}
		else
		{
			// Wider screens scale by height. Mode01 centres 16:9 content and the other modes
			// centre 4:3 content, e.g. AddX = (2560 - 1440) / 2 = 560.
			m_ScaleX = (m_ScaleY = Screen.height / LayoutConstants.ReferenceHeight);
			m_AddX = (Screen.width - ((lMode == ScreenMode.Mode01) ? (Screen.height * 16f / 9f) : (Screen.height * 4f / 3f))) * 0.5f;
			m_AddY = 0f;
		}
		// The global offset and scale are also set so that the FromVirtual calls below convert
		// with this layout.
		m_CurrentScreen.Matrix = Matrix4x4.TRS(new Vector3(m_AddX, m_AddY, 0f), Quaternion.identity, new Vector3(m_ScaleX, m_ScaleY, 1f));
		m_CurrentScreen.InverseMatrix = m_CurrentScreen.Matrix.inverse;
		// Converting the pixel edges 0 and Screen.width back to layout units gives the visible
		// range, which can be negative when the layout is inset.
		m_CurrentScreen.ViewRect.x = FromVirtualX(0f);
		m_CurrentScreen.ViewRect.xMax = FromVirtualX(Screen.width);
		m_CurrentScreen.ViewRect.y = FromVirtualY(0f);
		m_CurrentScreen.ViewRect.yMax = FromVirtualY(Screen.height);
		// Screens whose scale falls below 0.78, such as 960x540 at 0.75, switch to GUI.matrix
		// scaling.
		m_CurrentScreen.IsUnscaled = m_ScaleY < 0.78f;
		m_LastScreenWidth = Screen.width;
		m_LastScreenHeight = Screen.height;
		// Recording the size here is what stops OnPreRender from seeing a resize on later frames.
		m_CurrentScreen.VirtualWidth = FromPixelsX(Screen.width);
		m_CurrentScreen.AddY = m_AddY;
		m_CurrentScreen.AddX = m_AddX;
		m_CurrentScreen.ScaleX = m_ScaleX;
		m_CurrentScreen.ScaleY = m_ScaleY;
		m_CurrentScreen.MinX = Mathf.Max(0f, m_CurrentScreen.ViewRect.x);
	}

	/// <summary>
	/// Scales the skin's font size with screen height, never below 75%. A base of 16 becomes 18 at
	/// 1080 px (16 x 1080 / 950, about 18.2) and 12 at 600 px.
	/// </summary>
	public static void UpdateFontSizes()
	{
		if (m_GuiSkin != null && m_GuiSkin.font != null)
		{
			m_FontSize = Mathf.RoundToInt(m_GuiSkin.font.fontSize * Mathf.Max(Screen.height / 950f, 0.75f));
			m_GuiSkin.button.fontSize = m_FontSize;
			m_GuiSkin.toggle.fontSize = m_FontSize;
			m_GuiSkin.label.fontSize = m_FontSize;
			m_GuiSkin.textField.fontSize = m_FontSize;
			m_GuiSkin.textArea.fontSize = m_FontSize;
			m_GuiSkin.box.fontSize = m_FontSize;
			if (m_ItemTextStyle != null)
			{
				m_ItemTextStyle.fontSize = m_FontSize;
			}
		}
	}

	/// <summary>
	/// Only the Tertiary choice swaps GUI.skin; UseMainSkin restores it.
	/// </summary>
	public static void UseAltSkin()
	{
		if (m_AltSkin == SkinChoice.Tertiary)
		{
			GUI.skin = m_Active.m_AltGuiSkin;
		}
	}

	public static void UseMainSkin()
	{
		if (m_AltSkin == SkinChoice.Tertiary)
		{
			GUI.skin = m_Active.m_MyGuiSkin;
		}
	}

	public static Texture2D LoadTexture(string lFile, bool lMipMap = true)
	{
		return ModFile.LoadTexture(lFile, lMipMap, false, true, false);
	}

	/// <summary>
	/// Assumes LoadResources has run; m_Hud is null before that.
	/// </summary>
	public static Texture2D GetHudTexture(HudIcon lIco, ButtonState lState = ButtonState.Normal)
	{
		return m_Hud[(int)lIco][(int)lState];
	}

	/// <summary>
	/// Looks up the silhouette for a character type and sex. When the texture is missing and
	/// substitution is on, it tries the Human silhouette of the same sex once.
	/// </summary>
	public static Texture2D GetSilhouetteTexture(string sCharType, bool bIsFemale = false, bool bSubstituteForHumanIfMissing = true)
	{
		Texture2D value;
		bool triedHuman = false;
		// For example, "Elf" with bIsFemale set gives the key "Elf Female".
		string key = sCharType + " " + (bIsFemale ? "Female" : "Male");
		// A cached null also comes back here, so a failed lookup returns null without loading
		// again.
		if (m_CharSelectDic.TryGetValue(key, out value))
		{
			return value;
		}
		string file = key;
		while (true)
		{
			string path = "Gui/CharacterSheet/Silouhettes/" + file;
			value = (Resources.Load(path) as Texture2D);
			// Stores the result under the original key even when the Human substitute was loaded,
			// so later calls get the substitute directly.
			m_CharSelectDic[key] = value;
			// Returns a texture when one was found. Without substitution it returns null right
			// after the first failed load.
			if (value != null || !bSubstituteForHumanIfMissing)
			{
				return value;
			}
			if (bSubstituteForHumanIfMissing)
			{
				if (triedHuman)
				{
					Debug.LogWarning("Can't Load Texture '" + path + "'");
					return null;
				}
				// The second pass loads the Human file; if that also fails, triedHuman ends the
				// loop with a warning.
				file = "Human " + (bIsFemale ? "Female" : "Male");
				triedHuman = true;
			}
		}
	}

	public static void DrawHudIcon(Rect lPos, HudIcon lIco, ButtonState lState = ButtonState.Normal)
	{
		GUI.DrawTexture(ToGuiRect(lPos), GetHudTexture(lIco, lState));
	}

	public static void DrawTextureRect(Rect lPos, Texture2D lTexture)
	{
		GUI.DrawTexture(ToGuiRect(lPos), lTexture);
	}

	/// <summary>
	/// Draws a GUIStyle background as a 3x3 grid so corners keep their size while edges and centre
	/// stretch. Border pixels scale by style fontSize / 100 and the screen scale; with a 64 px
	/// texture, border 16, fontSize 100 and ScaleY 1.5, the top row is 24 px high and covers 0.25
	/// of the texture.
	/// </summary>
	public static void DrawNineSlice(Rect iRect, GUIStyle iStyle)
	{
		// The rectangle is first grown by the style's overflow on each side.
		iRect.x -= iStyle.overflow.left;
		iRect.width += iStyle.overflow.left + iStyle.overflow.right;
		iRect.y -= iStyle.overflow.top;
		iRect.height += iStyle.overflow.top + iStyle.overflow.bottom;
		Texture2D background = iStyle.normal.background;
		Rect position = default(Rect);
		Rect rect = default(Rect);
		// A style fontSize of 0 gives borders of zero size, so only the centre cell is drawn,
		// stretched over the whole area.
		float unit = iStyle.fontSize * 0.01f;
		float borderScaleX = ScaleXIfScaled(unit);
		float borderScaleY = ScaleYIfScaled(unit);
		// The background must be non-null, because its size converts border pixels into texture
		// coordinates.
		float texelWidth = 1f / background.width;
		float texelHeight = 1f / background.height;
		// Only x and y are converted to pixels. position.y receives the projected y, while iRect.y
		// keeps the layout value.
		iRect.x = ProjectX(iRect.x);
		iRect.width = ScaleXIfScaled(iRect.width);
		iRect.height = ScaleYIfScaled(iRect.height);
		position.y = ProjectY(iRect.y);
		// Texture v runs bottom-up while rows are drawn top-down, so the v cursor starts at 1 and
		// steps down before each row.
		rect.y = 1f;
		for (int i = 0; i < 3; i++)
		{
			switch (i)
			{
			case 0:
				position.height = iStyle.border.top * borderScaleY;
				rect.height = iStyle.border.top * texelHeight;
				break;
			case 1:
				position.height = iRect.height - (iStyle.border.top + iStyle.border.bottom) * borderScaleY;
				rect.height = 1f - (iStyle.border.top + iStyle.border.bottom) * texelHeight;
				break;
			case 2:
				position.height = iStyle.border.bottom * borderScaleY;
				rect.height = iStyle.border.bottom * texelHeight;
				break;
			}
			rect.y -= rect.height;
			// Rows or cells under 0.1 px are skipped, which hides zero borders and a middle that
			// is squeezed out.
			if (position.height > 0.1f)
			{
				position.x = iRect.x;
				rect.x = 0f;
				for (int j = 0; j < 3; j++)
				{
					switch (j)
					{
					case 0:
						position.width = iStyle.border.left * borderScaleX;
						rect.width = iStyle.border.left * texelWidth;
						break;
					case 1:
						position.width = iRect.width - (iStyle.border.left + iStyle.border.right) * borderScaleX;
						rect.width = 1f - (iStyle.border.left + iStyle.border.right) * texelWidth;
						break;
					case 2:
						position.width = iStyle.border.right * borderScaleX;
						rect.width = iStyle.border.right * texelWidth;
						break;
					}
					if (position.width > 0.1f)
					{
						GUI.DrawTextureWithTexCoords(position, background, rect);
					}
					// The cursors still advance after a skipped cell so later cells line up.
					position.x += position.width;
					rect.x += rect.width;
				}
			}
			position.y += position.height;
		}
	}

	/// <summary>
	/// Copies Unity's GUI.tooltip only when it is non-empty, so an empty frame never clears a
	/// tooltip that is already set.
	/// </summary>
	public static void CaptureTooltip()
	{
		if (GUI.tooltip.Length > 0)
		{
			m_ToolTip = GUI.tooltip;
			m_NbClearToolTipFrame = 0;
		}
	}

	/// <summary>
	/// Translates the key through Language.GetText. Passing null clears the text but still flags it
	/// as a GUI tooltip at the Stage01 size.
	/// </summary>
	public static void SetTooltip(string lTooltip = null)
	{
		m_ToolTip = ((lTooltip != null) ? Language.GetText(lTooltip, true, 0) : null);
		m_NbClearToolTipFrame = 0;
		m_ToolTipForGui = true;
		m_ToolTipFont = GuiFontSize.Stage01;
	}

	public static void ShowTooltip(string lTooltip, GuiFontSize lFont = GuiFontSize.Stage01, bool lForGui = true, TooltipPlacement lSpot = TooltipPlacement.Default)
	{
		m_ToolTip = lTooltip;
		m_NbClearToolTipFrame = 0;
		m_ToolTipForGui = lForGui;
		// NextToCursor always forces placement next to the cursor and AwayFromCursor never does.
		// Default follows m_ToolTipAlwaysNextToCursor.
		m_ToolTipNextToCursor = (lSpot == TooltipPlacement.NextToCursor || (m_ToolTipAlwaysNextToCursor && !(lSpot == TooltipPlacement.AwayFromCursor)));
		m_ToolTipFont = lFont;
	}

	public static bool HasGuiTooltip()
	{
		return m_ToolTipForGui;
	}

	/// <summary>
	/// lZone is tested against m_LocalMousePos, so it must be in the current area's local units.
	/// </summary>
	public static bool TooltipIfHovered(Rect lZone, string lTooltip = null)
	{
		if (lZone.Contains(m_LocalMousePos))
		{
			SetTooltip(lTooltip);
			return true;
		}
		return false;
	}

	public static void SetSubTooltip(TooltipCallback lDelegate, object lObj = null, object lObj2 = null)
	{
		m_SubTooltip = lDelegate;
		m_SubTooltipObj = lObj;
		m_SubTooltipObj2 = lObj2;
	}

	/// <summary>
	/// The pivot is converted to GUI pixels and through the current GUI.matrix before rotating.
	/// </summary>
	public static void RotateGui(float lAngle, Vector2 lPivot)
	{
		lPivot = GUI.matrix.MultiplyPoint3x4(ToGuiPoint(lPivot));
		GUIUtility.RotateAroundPivot(lAngle, lPivot);
	}

	/// <summary>
	/// Indexes m_ScreenConfig by mode, so the ScreenMode value must stay below 3. Layouts are
	/// computed lazily and recomputed after OnPreRender marks them uninitialized on a resize.
	/// </summary>
	public static ScreenConfig SelectScreen(ScreenMode lMode)
	{
		// Selecting a screen also discards any scaled-area transform: local mouse positions return
		// to screen values and the local and user scales return to 1.
		m_CurrentScreen = m_ScreenConfig[(int)lMode];
		if (!m_CurrentScreen.IsInitialized)
		{
			ComputeScreenLayout(lMode);
		}
		// Without matrix scaling, GUI.matrix is cleared and the helpers use the stored offsets.
		// Otherwise the config's matrix does the mapping and the offsets are left alone.
		if (!m_CurrentScreen.IsUnscaled)
		{
			GUI.matrix = Matrix4x4.identity;
			m_AddX = m_CurrentScreen.AddX;
			m_AddY = m_CurrentScreen.AddY;
			m_ScaleX = m_CurrentScreen.ScaleX;
			m_ScaleY = m_CurrentScreen.ScaleY;
		}
		else
		{
			GUI.matrix = m_CurrentScreen.Matrix;
		}
		m_LocalMousePos = m_VirtualMousePos;
		m_LocalMouseDownPos = m_VirtualMouseDownPos;
		m_LocalScale = (m_InvUserScale = 1f);
		return m_CurrentScreen;
	}

	/// <summary>
	/// Places a scaled area at lPos. In Push mode lPos and lScale are composed with the current
	/// area, e.g. local (10,0) at scale 2 inside an area at (100,50) with scale 1.5 gives (115,50)
	/// at 3. Returns false only when the custom entry is disabled; nothing is pushed then, so the
	/// caller should only call EndScaledArea after true.
	/// </summary>
	public static bool BeginScaledArea(Vector2 lPos, float lScale = 1f, string lCustomId = null, TransformMode lMode = TransformMode.Default)
	{
		if (lMode == TransformMode.Push)
		{
			lPos = lPos * m_LocalScale + m_BasePos;
			lScale *= m_LocalScale;
		}
		// Pop restores a saved transform exactly, so it bypasses customization, which was already
		// applied when that transform was pushed.
		if (lMode != TransformMode.Pop && lCustomId != null)
		{
			if (m_Customize.TryGetValue(lCustomId, out var value))
			{
				value.Touched = true;
				lPos += value.Offset;
				value.Position = lPos;
				if (!value.Enabled)
				{
					return false;
				}
				lScale *= value.Scale;
			}
			else
			{
				// The first time an id is seen a neutral entry is stored and this call draws
				// unadjusted; the entry can then be customized.
				m_Customize.Add(lCustomId, new CustomizeEntry());
			}
		}
		if (lMode == TransformMode.Push)
		{
			if (m_ScaleListIndex < m_ScaleList.Length)
			{
				m_ScaleList[m_ScaleListIndex].Pos = m_BasePos;
				m_ScaleList[m_ScaleListIndex].Scale = m_LocalScale;
				m_ScaleListIndex++;
			}
			else
			{
				CAssert.Check(m_ScaleListIndex < m_ScaleList.Length, "");
			}
		}
		// The stored values are reset to the screen's first so ToVirtualX maps lPos in screen
		// space. For ScaleX 1.5, AddX 0, lPos.x 100 and scale 2, the new origin is 150 px and
		// ScaleX is 3, so local x 10 lands at 180 px.
		if (!m_CurrentScreen.IsUnscaled)
		{
			m_AddX = m_CurrentScreen.AddX;
			m_AddY = m_CurrentScreen.AddY;
			m_ScaleX = m_CurrentScreen.ScaleX;
			m_ScaleY = m_CurrentScreen.ScaleY;
			m_AddX = ToVirtualX(lPos.x);
			m_AddY = ToVirtualY(lPos.y);
			m_ScaleX = m_CurrentScreen.ScaleX * lScale;
			m_ScaleY = m_CurrentScreen.ScaleY * lScale;
		}
		else
		{
			// In matrix mode the area transform is folded into GUI.matrix instead of the stored
			// offsets.
			GUI.matrix = m_CurrentScreen.Matrix * Matrix4x4.TRS(ToGuiPoint(lPos), Quaternion.identity, new Vector3(lScale, lScale, 1f));
		}
		m_BasePos = lPos;
		m_LocalScale = lScale;
		// Local mouse coordinates are measured from the area origin in area units, e.g. virtual
		// 140 at origin 100 and scale 2 gives 20.
		m_LocalMouseDownPos = (m_VirtualMouseDownPos - lPos) / lScale;
		m_LocalMousePos = (m_VirtualMousePos - lPos) / lScale;
		return true;
	}

	/// <summary>
	/// Pops one saved transform and reapplies it through the Pop path; with an empty stack it only
	/// asserts.
	/// </summary>
	public static void EndScaledArea()
	{
		if (m_ScaleListIndex > 0)
		{
			m_ScaleListIndex--;
			BeginScaledArea(m_ScaleList[m_ScaleListIndex].Pos, m_ScaleList[m_ScaleListIndex].Scale, null, TransformMode.Pop);
		}
		else
		{
			CAssert.Check(m_ScaleListIndex > 0, "");
		}
	}

	public static void SetUserScale(float f)
	{
		m_InvUserScale = 1f / f;
	}

	public static Color MakeColor(float r, float g, float b, float a = 1f)
	{
		Color result;
		result.r = r;
		result.g = g;
		result.b = b;
		result.a = a;
		return result;
	}

	/// <summary>
	/// Converts a layout or local coordinate into a screen pixel with the active scale and origin.
	/// FromVirtualX reverses it: with ScaleX 1.5 and AddX 240, layout 100 maps to 390 px.
	/// </summary>
	public static float ToVirtualX(float x)
	{
		return x * m_ScaleX + m_AddX;
	}

	public static float ToVirtualY(float y)
	{
		return y * m_ScaleY + m_AddY;
	}

	/// <summary>
	/// Gives a y counted from the bottom, as camera screen-point APIs expect.
	/// </summary>
	public static float ToFlippedY(float y)
	{
		return Screen.height - ToVirtualY(y);
	}

	public static float FromVirtualX(float x)
	{
		return (x - m_AddX) / m_ScaleX;
	}

	public static float FromVirtualY(float y)
	{
		return (y - m_AddY) / m_ScaleY;
	}

	/// <summary>
	/// Inverse of ToFlippedY: turns a bottom-up pixel y back into layout units.
	/// </summary>
	public static float FromFlippedY(float y)
	{
		return (Screen.height - y - m_AddY) / m_ScaleY;
	}

	public static float ToPixelsX(float x)
	{
		return x * m_ScaleX;
	}

	public static float ToPixelsY(float y)
	{
		return y * m_ScaleY;
	}

	public static float FromPixelsX(float x)
	{
		return x / m_ScaleX;
	}

	public static float FromPixelsY(float y)
	{
		return y / m_ScaleY;
	}

	/// <summary>
	/// The width is converted to pixels for the style's wrap, and the resulting height is converted
	/// back to layout units.
	/// </summary>
	public static float CalcTextHeight(GUIStyle lStyle, string lText, float lWidth)
	{
		return UnscaleY(lStyle.CalcHeight(new GUIContent(lText), ScaleXIfScaled(lWidth)));
	}

	/// <summary>
	/// ToPixelRect maps position and size into pixels; ScaleRectToPixels scales all four values
	/// without adding the origin.
	/// </summary>
	public static Rect ToPixelRect(Rect r)
	{
		Rect result = default(Rect);
		result.x = ToVirtualX(r.x);
		result.y = ToVirtualY(r.y);
		result.width = ToPixelsX(r.width);
		result.height = ToPixelsY(r.height);
		return result;
	}

	public static Rect ScaleRectToPixels(Rect r)
	{
		Rect result = default(Rect);
		result.x = ToPixelsX(r.x);
		result.y = ToPixelsY(r.y);
		result.width = ToPixelsX(r.width);
		result.height = ToPixelsY(r.height);
		return result;
	}

	public static Rect UnprojectRect(Rect r)
	{
		Rect result = default(Rect);
		result.x = FromVirtualX(r.x);
		result.y = FromVirtualY(r.y);
		result.width = FromPixelsX(r.width);
		result.height = FromPixelsY(r.height);
		return result;
	}

	/// <summary>
	/// Turns a pixel rectangle back into layout units, passing it through unchanged in matrix mode.
	/// </summary>
	public static Rect ProjectRect(Rect r)
	{
		Rect result = default(Rect);
		result.x = UnprojectX(r.x);
		result.y = UnprojectY(r.y);
		result.width = UnscaleX(r.width);
		result.height = UnscaleY(r.height);
		return result;
	}

	public static Rect ProjectRectIfScaled(Rect r)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return r;
		}
		return ProjectRect(r);
	}

	public static Vector2 UnprojectPoint(Vector2 v)
	{
		Vector2 result = default(Vector2);
		result.x = FromVirtualX(v.x);
		result.y = FromVirtualY(v.y);
		return result;
	}

	public static Vector2 UnprojectPointIfScaled(Vector2 v)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return v;
		}
		return UnprojectPoint(v);
	}

	public static Vector2 UnscalePoint(Vector2 v)
	{
		Vector2 result = default(Vector2);
		result.x = FromPixelsX(v.x);
		result.y = FromPixelsY(v.y);
		return result;
	}

	public static Vector2 UnscalePointIfScaled(Vector2 v)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return v;
		}
		return UnscalePoint(v);
	}

	/// <summary>
	/// The IfScaled, Project and Unscale helpers apply the stored transform only without matrix
	/// scaling. In matrix mode they return their input because GUI.matrix already applies it.
	/// </summary>
	public static float ScaleXIfScaled(float x)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return x * m_ScaleX;
		}
		return x;
	}

	public static float ScaleYIfScaled(float y)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return y * m_ScaleY;
		}
		return y;
	}

	public static float ProjectX(float x)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return ToVirtualX(x);
		}
		return x;
	}

	public static float ProjectY(float y)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return ToVirtualY(y);
		}
		return y;
	}

	public static Vector2 ProjectPoint(Vector2 v)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return v;
		}
		v.x = ToVirtualX(v.x);
		v.y = ToVirtualY(v.y);
		return v;
	}

	public static Vector2 ScalePointToPixels(Vector2 v)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return v;
		}
		v.x = ToPixelsX(v.x);
		v.y = ToPixelsY(v.y);
		return v;
	}

	public static float UnscaleX(float x)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return x / m_ScaleX;
		}
		return x;
	}

	public static float UnscaleY(float y)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return y / m_ScaleY;
		}
		return y;
	}

	public static float UnprojectX(float x)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return FromVirtualX(x);
		}
		return x;
	}

	public static float UnprojectY(float y)
	{
		if (!m_CurrentScreen.IsUnscaled)
		{
			return FromVirtualY(y);
		}
		return y;
	}

	public static Rect ToPixelRectIfScaled(Rect r)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return r;
		}
		return ToPixelRect(r);
	}

	public static Rect ToGuiRect(Rect r)
	{
		return ToPixelRectIfScaled(r);
	}

	public static Vector2 ToGuiPoint(Vector2 v)
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return v;
		}
		v.x = ToVirtualX(v.x);
		v.y = ToVirtualY(v.y);
		return v;
	}

	public static Vector2 ToGuiPointWrapper(Vector2 v)
	{
		return ToGuiPoint(v);
	}

	/// <summary>
	/// Strict comparisons mean rectangles that only share an edge do not overlap.
	/// </summary>
	public static bool Overlaps(Rect r1, Rect r2)
	{
		return r1.x < r2.xMax && r1.xMax > r2.x && r1.y < r2.yMax && r1.yMax > r2.y;
	}

	/// <summary>
	/// Sets the label font for a layout size, 12 by default. When no font is given, the stage comes
	/// from the effective size: 12.5 and up gives Stage02, 11 and up Stage01, otherwise Stage00, so
	/// a default 12 at scale 1 gets Stage01. The stage must index within the three loaded fonts.
	/// </summary>
	public static void SetLabelFont(float lScale = 0f, GuiFontSize lFont = GuiFontSize.Count)
	{
		if (lScale == 0f)
		{
			lScale = es_DefaultFontSize;
		}
		float size = lScale * m_LocalScale;
		if (lFont == GuiFontSize.Count)
		{
			float userSize = size * m_InvUserScale;
			if (userSize >= 12.5f)
			{
				lFont = GuiFontSize.Stage02;
			}
			else if (userSize >= 11f)
			{
				lFont = GuiFontSize.Stage01;
			}
			else
			{
				lFont = GuiFontSize.Stage00;
			}
		}
		m_Label.font = m_UnityFont[(int)lFont];
		// The content offset always takes ScaleY, even in matrix mode, unlike the font size below.
		m_Label.contentOffset = m_Style[(int)lFont].contentOffset * size * 0.01f * m_ScaleY * m_FontScale;
		if (m_Style[(int)lFont].fontSize != 0)
		{
			lScale *= m_Style[(int)lFont].fontSize * 0.01f;
		}
		// A style fontSize of 110 scales 12 to 13.2, and ScaleY 1.5 makes 19.8, which rounds to
		// 20.
		if (!m_CurrentScreen.IsUnscaled)
		{
			lScale *= m_ScaleY;
		}
		m_Label.fontSize = Mathf.RoundToInt(lScale * m_FontScale);
	}

	/// <summary>
	/// Moves an anchor back to the start of a span. At 100 with width 40, Center gives 80 and End
	/// gives 60.
	/// </summary>
	public static float AlignOffset(float v, float wh, TextAlign bind)
	{
		switch (bind)
		{
		case TextAlign.Center:
			return v - wh * 0.5f;
		case TextAlign.End:
			return v - wh;
		default:
			return v;
		}
	}

	/// <summary>
	/// Measures text with the current label and stores the aligned rectangle in m_TextZone in
	/// pixels. A box adds 2 x margin to the width and 2 x (margin - 2) to the height, i.e. 10 and 6
	/// for the default margin of 5.
	/// </summary>
	public static GUIStyle MeasureText(string lString, float lX, float lY, TextAlign lBindH = TextAlign.Center, TextAlign lBindV = TextAlign.Center, bool lBox = false, float lMargin = 5f)
	{
		m_TextContent.text = lString;
		Vector2 v = TextSize(m_Label, m_TextContent);
		if (lBox)
		{
			v.x += lMargin * 2f;
			v.y += (lMargin - 2f) * 2f;
		}
		m_TextZone.x = AlignOffset(ProjectX(lX), v.x, lBindH);
		m_TextZone.y = AlignOffset(ProjectY(lY), v.y, lBindV);
		m_TextZone.width = v.x;
		m_TextZone.height = v.y;
		return m_Label;
	}

	public static void DrawTextShadow(string iText, GUIStyle iStyle)
	{
		// The shadow offset grows with font size: 20 px text gives 0.9, shifted right by ceil(x +
		// 1.625) and down by ceil(y + 0.9).
		float offset = ((m_Label.fontSize != 0) ? (0.5f + 0.02f * m_Label.fontSize) : 1.25f);
		Color contentColor = GUI.contentColor;
		GUI.contentColor = Color.black;
		m_TextZone.x = Mathf.Round(m_TextZone.x);
		m_TextZone.y = Mathf.Round(m_TextZone.y);
		// m_TextZone is rounded in place first, so the main label drawn afterwards also lands on
		// whole pixels.
		GUI.Label(new Rect(Mathf.Ceil(m_TextZone.x + offset * 1.25f + 0.5f), Mathf.Ceil(m_TextZone.y + offset), m_TextZone.width, m_TextZone.height), iText, iStyle);
		GUI.contentColor = contentColor;
	}

	/// <summary>
	/// Draws text anchored at (lX, lY) and returns its pixel rectangle. Text wider than lMaxWidth
	/// is squeezed horizontally around the anchor and the matrix is restored afterwards. lDrawText
	/// only turns the shadow on or off; the label itself is always drawn.
	/// </summary>
	public static Rect Text(string lText, float lX, float lY, TextAlign lBindH = TextAlign.Center, TextAlign lBindV = TextAlign.Center, bool lDrawText = true, bool lBox = false, float lMaxWidth = 99999f, GUIStyle lBoxStyle = null, float lMargin = 5f)
	{
		GUIStyle textStyle = MeasureText(lText, lX, lY, lBindH, lBindV, lBox, lMargin);
		lMaxWidth = ScaleXIfScaled(lMaxWidth);
		bool squeezed = m_TextZone.width > lMaxWidth;
		if (squeezed)
		{
			m_TextMatBak = GUI.matrix;
			GUIUtility.ScaleAroundPivot(new Vector2(lMaxWidth / m_TextZone.width, 1f), new Vector2(ProjectX(lX), ProjectY(lY)));
		}
		// The box covers the full measured zone, and the zone is then shrunk by the margins so the
		// label sits inside it.
		if (lBox)
		{
			if (lBoxStyle != null)
			{
				GUI.Box(m_TextZone, string.Empty, lBoxStyle);
			}
			else
			{
				GUI.Box(m_TextZone, string.Empty);
			}
			m_TextZone.width -= lMargin * 2f;
			m_TextZone.height -= (lMargin - 2f) * 2f;
			m_TextZone.x += lMargin;
			m_TextZone.y += lMargin - 2f;
		}
		if (lDrawText)
		{
			DrawTextShadow(lText, textStyle);
		}
		GUI.Label(m_TextZone, lText, textStyle);
		if (squeezed)
		{
			GUI.matrix = m_TextMatBak;
		}
		return m_TextZone;
	}

	public static void DrawOutlinedText(string lText, float lX, float lY, Color lColor, TextAlign lBindH = TextAlign.Center, TextAlign lBindV = TextAlign.Center, float lThicknessFactor = 1f)
	{
		Color color = GUI.color;
		GUI.color = lColor;
		// Outline thickness follows the font size, e.g. 20 px text gives 1.5. The four offset
		// copies are drawn in lColor and the centre copy in the caller's colour, all without
		// shadow.
		float thickness = m_Label.fontSize * 0.075f * lThicknessFactor;
		Text(lText, lX - thickness, lY, lBindH, lBindV, lDrawText: false);
		Text(lText, lX + thickness + 1f, lY + 1f, lBindH, lBindV, lDrawText: false);
		Text(lText, lX, lY + thickness, lBindH, lBindV, lDrawText: false);
		Text(lText, lX, lY - thickness, lBindH, lBindV, lDrawText: false);
		GUI.color = color;
		Text(lText, lX, lY, lBindH, lBindV, lDrawText: false);
	}

	/// <summary>
	/// Converts the rectangle's alignment into an anchor point, e.g. Center uses the middle, and
	/// passes the zone width as the limit so longer text is squeezed to fit. lShadow becomes the
	/// shadow switch.
	/// </summary>
	public static void Text(string lText, Rect lZone, bool lShadow = false, TextAlign lBindH = TextAlign.Center, TextAlign lBindV = TextAlign.Center, GUIStyle lStyle = null, float lMargin = 5f)
	{
		float x = lZone.x;
		float y = lZone.y;
		switch (lBindH)
		{
		case TextAlign.Center:
			x += lZone.width * 0.5f;
			break;
		case TextAlign.End:
			x += lZone.width;
			break;
		}
		switch (lBindV)
		{
		case TextAlign.Center:
			y += lZone.height * 0.5f;
			break;
		case TextAlign.End:
			y += lZone.height;
			break;
		}
		Text(lText, x, y, lBindH, lBindV, lShadow, false, lZone.width, lStyle, lMargin);
	}

	/// <summary>
	/// In matrix mode the zone is compared with the local mouse; otherwise with the raw pixel
	/// mouse.
	/// </summary>
	public static bool IsTextHovered()
	{
		if (m_CurrentScreen.IsUnscaled)
		{
			return m_TextZone.Contains(m_LocalMousePos);
		}
		return m_TextZone.Contains(m_MousePos);
	}

	/// <summary>
	/// Formats with two arguments; iTranslate upper-cases the result with ToUpperCulture before
	/// measuring.
	/// </summary>
	public static string FormatWrappedText(out Vector2 pv, bool iTranslate, string iText, string iArg0, string iArg1)
	{
		iText = string.Format(iText, iArg0, iArg1);
		if (iTranslate)
		{
			iText = GameUtils.ToUpperCulture(iText);
		}
		return MeasureWrappedText(out pv, iText);
	}

	public static string WrapText(out Vector2 pv, bool iTranslate, string iText)
	{
		if (iTranslate)
		{
			iText = GameUtils.ToUpperCulture(iText);
		}
		return MeasureWrappedText(out pv, iText);
	}

	/// <summary>
	/// Measures text in layout units. The text is returned unchanged.
	/// </summary>
	public static string MeasureWrappedText(out Vector2 pv, string iText)
	{
		// With a wrap width set, height is measured at that width and width is the widest
		// unwrapped line plus 1, capped at the limit; natural 350 against a limit of 200 gives
		// 200.
		if (m_MaxPixelPerLine > 0f)
		{
			GUIContent content = new GUIContent(iText);
			pv.y = UnscaleY(m_Label.CalcHeight(content, ScaleXIfScaled(m_MaxPixelPerLine)));
			m_Label.CalcMinMaxWidth(content, out var _, out var max);
			max += 1f;
			pv.x = Mathf.Min(m_MaxPixelPerLine, UnscaleX(max));
		}
		else
		{
			// Without wrapping, the single-line size in pixels is converted back to layout units.
			m_TextContentWithOverflow.text = iText;
			pv = UnscalePointIfScaled(TextSize(m_Label, m_TextContentWithOverflow));
		}
		return iText;
	}

	/// <summary>
	/// One extra pixel of width is added to each measured size.
	/// </summary>
	private static Vector2 TextSize(GUIStyle iStyle, GUIContent iContent)
	{
		Vector2 result = iStyle.CalcSize(iContent);
		result.x += 1f;
		return result;
	}

	public static void SetTextPos(Vector2 iTextPos)
	{
		m_TextPos = iTextPos;
	}

	public static void PrintFormat(string lText, params object[] Param)
	{
		PrintFormatted(false, lText, Param);
	}

	public static void PrintFormatted(bool iTranslate, string lText, params object[] Param)
	{
		Print(string.Format(lText, Param), iTranslate, true, 0f);
	}

	/// <summary>
	/// Measures and then prints at the print cursor, upper-casing first when iTranslate is set.
	/// </summary>
	public static void Print(string lText, bool iTranslate = false, bool lDrawText = true, float lMaxWidthInPixel = 0f)
	{
		if (iTranslate)
		{
			lText = GameUtils.ToUpperCulture(lText);
		}
		Vector2 pv;
		lText = MeasureWrappedText(out pv, lText);
		Print(lText, pv, false, lDrawText, lMaxWidthInPixel);
	}

	/// <summary>
	/// Draws text at m_TextPos using m_Font and moves the cursor past it. GUI.color stays at the
	/// font's text colour after the call, and m_Label alignment returns to UpperLeft.
	/// </summary>
	public static void Print(string iText, Vector2 iTextSize, bool iTranslate = false, bool iDrawText = true, float iMaxWidthInPixel = 0f)
	{
		bool squeezed = false;
		if (iTranslate)
		{
			iText = GameUtils.ToUpperCulture(iText);
		}
		// Start2 alignment keeps the label's upper-left anchor; Center and End switch to
		// upper-centre and upper-right.
		if (m_Font.HorizontalAlign != TextAlign.Start2)
		{
			m_Label.alignment = ((m_Font.HorizontalAlign == TextAlign.Center) ? TextAnchor.UpperCenter : TextAnchor.UpperRight);
		}
		float x = m_TextPos.x;
		// Squeezing only happens for unwrapped text. An explicit pixel limit takes priority over
		// the auto-shrink band.
		if (!(m_MaxPixelPerLine > 0f))
		{
			if (iMaxWidthInPixel > 0f)
			{
				if (iTextSize.x > iMaxWidthInPixel)
				{
					m_TextMatBak = GUI.matrix;
					Vector2 pivot = ProjectPoint(new Vector2(m_TextPos.x + MenuEntry.ScaleForAlignment(iTextSize.x, m_Font.HorizontalAlign), m_TextPos.y));
					// Text is squeezed to 97% of the limit, e.g. 300 wide into 200 gives a
					// horizontal factor of about 0.647.
					GUIUtility.ScaleAroundPivot(new Vector2(iMaxWidthInPixel * 0.97f / iTextSize.x, 1f), pivot);
					MeasureWrappedText(out iTextSize, iText);
					squeezed = true;
				}
			}
			else if (m_AutoShrinkText && m_ShrinkLx < m_ShrinkRx && (x < m_ShrinkLx || x + iTextSize.x > m_ShrinkRx))
			{
				// Overflow adds up both sides outside the band, and 4 px more are removed. For
				// band 0..500, x 400, width 200 and scale 1, the overflow is 100 and the factor is
				// (200 - 100 - 4) / 200 = 0.48.
				float overflow = Mathf.Max(m_ShrinkLx - x, 0f) + Mathf.Max(x + iTextSize.x - m_ShrinkRx, 0f);
				float scaleX = (iTextSize.x - overflow - UnscaleX(4f)) / iTextSize.x;
				m_TextMatBak = GUI.matrix;
				Vector2 pivot = ProjectPoint(new Vector2(m_TextPos.x + MenuEntry.ScaleForAlignment(iTextSize.x, m_Font.HorizontalAlign), m_TextPos.y));
				GUIUtility.ScaleAroundPivot(new Vector2(scaleX, 1f), pivot);
				squeezed = true;
			}
		}
		// These are the unsqueezed layout edges of the text.
		m_LastPrintLx = x;
		m_LastPrintRx = x + iTextSize.x;
		Rect position = default(Rect);
		// A background panel needs a visible colour and any overflow mode except Scroll.
		bool hasPanel = m_Font.BackgroundColor.a > 0f && m_Font.Overflow != TextStyle.OverflowMode.Scroll;
		if (hasPanel)
		{
			Image shader;
			// The overflow mode picks the panel image: Shrink uses the font asset, Wrap uses the
			// circle shader, and otherwise a translucent colour uses the blend rectangle and an
			// opaque one uses the plain rectangle.
			if (m_Font.Overflow == TextStyle.OverflowMode.Shrink)
			{
				shader = m_Font.FontAsset;
			}
			else if (m_Font.Overflow == TextStyle.OverflowMode.Wrap)
			{
				shader = m_pCircleShader;
			}
			else if (m_Font.BackgroundColor.a < 1f)
			{
				shader = m_pRectBlendShader;
			}
			else
			{
				shader = m_pRectangleShader;
			}
			position.x = x - m_Font.Padding.Left;
			position.y = m_TextPos.y - m_Font.Padding.Bottom;
			position.width = iTextSize.x + m_Font.Padding.Left + m_Font.Padding.Right;
			position.height = iTextSize.y + m_Font.Padding.Bottom + m_Font.Padding.Top;
			shader.Draw(position, m_Font.BackgroundColor, null, false);
		}
		// m_TextZone is stored in layout units here and converted to pixels only when drawn.
		m_TextZone = new Rect(x, m_TextPos.y, iTextSize.x, iTextSize.y);
		// A positive ShadowOffset draws a black drop shadow at 70% of the text alpha,
		// offset by BaseSize * ShadowOffset.
		if (m_Font.ShadowOffset > 0f)
		{
			Color color = Color.black;
			color.a = 0.7f * m_Font.TextColor.a;
			float shadowOffset = m_Font.BaseSize * m_Font.ShadowOffset;
			Color contentColor = GUI.contentColor;
			GUI.contentColor = color;
			Rect iRect = m_TextZone;
			iRect.x += shadowOffset;
			iRect.y += shadowOffset;
			iRect = ToPixelRectIfScaled(iRect);
			iRect.x = Mathf.Round(iRect.x);
			iRect.y = Mathf.Round(iRect.y);
			GUI.Label(iRect, iText, m_Label);
			GUI.contentColor = contentColor;
		}
		GUI.color = m_Font.TextColor;
		GUI.Label(ToPixelRectIfScaled(m_TextZone), iText, m_Label);
		// After a panel, the cursor jumps to the panel's far corner. Otherwise x advances by the
		// text width, and wrapped text also moves down one block and clears the wrap width.
		if (hasPanel)
		{
			m_TextPos.x = position.xMax;
			m_TextPos.y = position.yMax;
		}
		else
		{
			m_TextPos.x += iTextSize.x;
			if (m_MaxPixelPerLine > 0f)
			{
				m_TextPos.y += iTextSize.y;
				m_MaxPixelPerLine = 0f;
			}
		}
		m_Label.alignment = TextAnchor.UpperLeft;
		if (squeezed)
		{
			GUI.matrix = m_TextMatBak;
		}
	}

	/// <summary>
	/// Returns the edited text. Unless m_CustomTextField is set, it defers to GUI.TextField, where
	/// a given style takes precedence and iMaxLength is then not passed.
	/// </summary>
	public static string EditTextField(Rect lRect, string lText, GUIStyle lStyle = null, int iMaxLength = 0)
	{
		if (!m_CustomTextField)
		{
			if (lStyle != null)
			{
				return GUI.TextField(ToGuiRect(lRect), lText, lStyle);
			}
			if (iMaxLength > 0)
			{
				return GUI.TextField(ToGuiRect(lRect), lText, iMaxLength);
			}
			return GUI.TextField(ToGuiRect(lRect), lText);
		}
		// The caret jumps to the end whenever the caller passes text different from the last
		// result, or when the caret is past the end.
		if (lText != m_PrevText || m_CaretPos > lText.Length)
		{
			m_CaretPos = lText.Length;
		}
		// Caret keys act on KeyDown, while typed characters are taken only during Repaint, so each
		// character is inserted once per frame.
		if (Event.current.type == EventType.KeyDown)
		{
			switch (Event.current.keyCode)
			{
			case KeyCode.RightArrow:
				if (m_CaretPos < lText.Length)
				{
					m_CaretPos++;
				}
				break;
			case KeyCode.LeftArrow:
				if (m_CaretPos > 0)
				{
					m_CaretPos--;
				}
				break;
			// Deleting records the new text as m_PrevText so the next call does not move the caret
			// to the end.
			case KeyCode.Delete:
				if (m_CaretPos < lText.Length)
				{
					m_PrevText = (lText = lText.Substring(0, m_CaretPos) + lText.Substring(m_CaretPos + 1, lText.Length - m_CaretPos - 1));
				}
				break;
			case KeyCode.Home:
				m_CaretPos = 0;
				break;
			case KeyCode.End:
				m_CaretPos = lText.Length;
				break;
			}
		}
		// Non-repaint events return now, before typed input is read or anything is drawn.
		if (Event.current.type != EventType.Repaint)
		{
			return lText;
		}
		// Typed characters are inserted at the caret while below iMaxLength (0 means unlimited).
		// Backspace removes the character before the caret and line breaks are dropped.
		string inputString = KeyboardInput.InputString;
		foreach (char c in inputString)
		{
			switch (c)
			{
			default:
				if (iMaxLength == 0 || lText.Length < iMaxLength)
				{
					lText = lText.Substring(0, m_CaretPos) + c + lText.Substring(m_CaretPos, lText.Length - m_CaretPos);
					m_CaretPos++;
				}
				break;
			case '\b':
				if (m_CaretPos > 0)
				{
					lText = lText.Substring(0, m_CaretPos - 1) + lText.Substring(m_CaretPos, lText.Length - m_CaretPos);
					m_CaretPos--;
				}
				break;
			case '\n':
			case '\r':
				break;
			}
		}
		// The buffer is emptied so the same keystrokes are not applied again on the next repaint.
		KeyboardInput.InputString = string.Empty;
		// A background is drawn only when no style is given, using the tooltip nine-slice.
		if (lStyle == null)
		{
			DrawNineSlice(lRect, m_TooltipBgStyle);
		}
		// The caret blinks every third of a second: (int)(t * 24) & 8 switches every 8 ticks. It
		// shows '|', then '.' when more characters fit or ':' at the length limit.
		string iText = lText.Substring(0, m_CaretPos) + ((((int)(Time.realtimeSinceStartup * 24f) & 8) == 0) ? '|' : ((iMaxLength == 0 || lText.Length < iMaxLength) ? '.' : ':')).ToString() + lText.Substring(m_CaretPos, lText.Length - m_CaretPos);
		Text(iText, lRect);
		m_PrevText = lText;
		return lText;
	}

	/// <summary>
	/// Converts a layout position to pixels and flips y to bottom-up before asking the active
	/// camera; z passes through as depth.
	/// </summary>
	public static Vector3 ScreenToWorld(Vector3 lVector)
	{
		lVector.x = ToVirtualX(lVector.x);
		lVector.y = ToFlippedY(lVector.y);
		return m_Active.m_Camera.ScreenToWorldPoint(lVector);
	}

	public static Ray ScreenPointToRay(Vector3 lVector)
	{
		lVector.x = ToVirtualX(lVector.x);
		lVector.y = ToFlippedY(lVector.y);
		return m_Active.m_Camera.ScreenPointToRay(lVector);
	}

	/// <summary>
	/// Reverses ScreenToWorld: the camera's screen point is turned into layout units with y counted
	/// from the top, and z keeps the camera depth.
	/// </summary>
	public static Vector3 WorldToGuiPoint(Vector3 lVector, Camera lCamera = null)
	{
		lVector = (lCamera ?? m_Active.m_Camera).WorldToScreenPoint(lVector);
		lVector.x = FromVirtualX(lVector.x);
		lVector.y = FromFlippedY(lVector.y);
		return lVector;
	}

	/// <summary>
	/// Inside OnGUI the event's modifier flags are used; outside it, when Event.current is null,
	/// the keyboard is polled.
	/// </summary>
	public static bool IsAltHeld()
	{
		if (Event.current != null)
		{
			return Event.current.alt;
		}
		return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
	}

	public static bool IsShiftHeld()
	{
		if (Event.current != null)
		{
			return Event.current.shift;
		}
		return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
	}

	/// <summary>
	/// Grows a rectangle by x on every side plus extra top and bottom margins. (10,10,100,50) with
	/// x 15 and top 5 gives (-5,-10,130,85).
	/// </summary>
	public static Rect InflateRect(Rect lSrc, float x = 15f, float topBonusMargin = 0f, float botBonusMargin = 0f)
	{
		Rect result = lSrc;
		result.x -= x;
		result.width += x * 2f;
		result.y -= x + topBonusMargin;
		result.height += x * 2f + botBonusMargin + topBonusMargin;
		return result;
	}

	public static void SetCursorLock(bool bLocked = true)
	{
		Cursor.lockState = (bLocked ? CursorLockMode.Locked : CursorLockMode.None);
	}

	public static bool IsCursorUnlocked()
	{
		return Cursor.lockState != CursorLockMode.Locked;
	}

	/// <summary>
	/// Returns cells of iBase split into a grid. For a 300x200 base with 3 columns and 2 rows, cell
	/// (1,1) of size 1x1 is offset by (100,100) and is 100x100.
	/// </summary>
	public static Rect GetSubRect(float x, float y, float w, float h, float iCols, float iRows, ref Rect iBase)
	{
		float cellWidth = iBase.width / iCols;
		float cellHeight = iBase.height / iRows;
		return new Rect(iBase.x + x * cellWidth, iBase.y + y * cellHeight, w * cellWidth, h * cellHeight);
	}

	/// <summary>
	/// On a resize it marks every layout for lazy recomputation and refreshes fonts and the menu
	/// background. Because only ComputeScreenLayout records the new size, this keeps firing until a
	/// screen is selected.
	/// </summary>
	public static void OnPreRender()
	{
		if (Screen.width != m_LastScreenWidth || Screen.height != m_LastScreenHeight)
		{
			try
			{
				m_Ratio = (float)Screen.width / Screen.height;
				for (int i = 0; i < m_ScreenConfig.Length; i++)
				{
					m_ScreenConfig[i].IsInitialized = false;
				}
				UpdateFontSizes();
				if (MenuManager.ActiveMenu != null)
				{
					MenuManager.ActiveMenu.UpdateBackground3D(0, true);
				}
				GameSystem.m_pCurrent.OnPostLoad();
			}
			catch (Exception exception)
			{
				Debug.LogErrorFormat("Crashed in OnPreRender : {0}", exception);
			}
		}
	}

	/// <summary>
	/// Opens a GUI group, whose contents draw relative to the group, so the stored origin is
	/// zeroed. Only one backup slot exists, so nested groups overwrite it.
	/// </summary>
	public static void BeginGroupArea(Rect iZone)
	{
		m_BakAddX = m_AddX;
		m_BakAddY = m_AddY;
		GUI.BeginGroup(ToPixelRectIfScaled(iZone));
		// The local mouse is set from the screen mouse, not the current local mouse, so any
		// scaled-area offset is dropped.
		m_LocalMousePos.x = m_VirtualMousePos.x - iZone.x;
		m_LocalMousePos.y = m_VirtualMousePos.y - iZone.y;
		m_AddX = (m_AddY = 0f);
	}

	/// <summary>
	/// Restores the saved origin, but resets the local mouse to the screen value rather than to its
	/// earlier local value.
	/// </summary>
	public static void EndGroupArea()
	{
		m_AddX = m_BakAddX;
		m_AddY = m_BakAddY;
		m_LocalMousePos = m_VirtualMousePos;
		GUI.EndGroup();
	}

	public static Vector2 BeginScrollArea(Rect iPosition, Vector2 iScrollPosition, Rect iViewRect)
	{
		iScrollPosition = GUI.BeginScrollView(ToGuiRect(iPosition), iScrollPosition, ToGuiRect(iViewRect));
		// Scroll offsets are in GUI pixels; they are converted to layout units and added so hit
		// tests match the scrolled content.
		Vector2 scrollOffset = UnscalePointIfScaled(iScrollPosition);
		m_LocalMousePos += scrollOffset;
		m_LocalMouseDownPos += scrollOffset;
		return iScrollPosition;
	}

	public static void EndScrollArea()
	{
		m_LocalMousePos = m_VirtualMousePos;
		m_LocalMouseDownPos = m_VirtualMouseDownPos;
		GUI.EndScrollView();
	}

	/// <summary>
	/// Begins GUI drawing for a screen mode: selects its layout, applies the base skin and sets the
	/// default 12-unit font.
	/// </summary>
	public static void BeginScreen(ScreenMode lMode)
	{
		SelectScreen(lMode);
		GUI.skin = m_GuiSkin;
		SetLabelFont(0f, GuiFontSize.Count);
	}

	public static void ClearTooltip()
	{
		m_ToolTip = null;
		m_ToolTipForGui = false;
		m_NbClearToolTipFrame = 0;
	}

	/// <summary>
	/// Must run after the screen is selected, since it uses that screen's inverse matrix.
	/// </summary>
	public static void UpdateMousePosition()
	{
		m_MousePos = Input.mousePosition;
		// Unity reports the mouse from the bottom; GUI code counts y from the top.
		m_MousePos.y = Screen.height - m_MousePos.y;
		m_VirtualMousePos = m_CurrentScreen.InverseMatrix.MultiplyPoint3x4(m_MousePos);
	}

	/// <summary>
	/// Draws a tooltip anchored at (lX, lY) and returns its background zone in layout units. With
	/// lDrawText false it only measures. The default End/End binding places it up and left of the
	/// anchor with an extra 8 px gap.
	/// </summary>
	public static Rect DrawTooltip(string lString, float lX, float lY, float lMinHeight = 0f, TextAlign lBindH = TextAlign.End, TextAlign lBindV = TextAlign.End, bool lDrawText = true)
	{
		Rect result = default(Rect);
		SetLabelFont(es_DefaultFontSize * m_TooltipFontSizeScale, m_ToolTipFont);
		Vector2 v = TextSize(m_Label, new GUIContent(lString));
		if (lMinHeight > 0f)
		{
			v.y = Mathf.Max(ScaleYIfScaled(lMinHeight), v.y);
		}
		result.x = AlignOffset(ProjectX(lX), v.x, lBindH);
		result.y = AlignOffset(ProjectY(lY), v.y, lBindV);
		if (lBindH == TextAlign.End)
		{
			result.x -= 8f;
		}
		if (lBindV == TextAlign.End)
		{
			result.y -= 8f;
		}
		result.width = v.x;
		result.height = v.y;
		// Next-to-cursor tooltips are kept on screen. Off the top, they flip below the anchor by
		// their height plus 50 units. If that runs past the bottom by more than 5 px, they are
		// pulled up and pushed 50 units right.
		if (m_ToolTipNextToCursor)
		{
			bool movedRight = false;
			if (result.y < 0f)
			{
				result.y += result.height + ScaleYIfScaled(50f);
				float bottom = result.y + result.height;
				if (bottom > Screen.height + 5f)
				{
					result.y -= bottom - (Screen.height + 5f);
					result.x += ScaleXIfScaled(50f);
					movedRight = true;
				}
			}
			// After a rightward push, a right overflow moves the tooltip to the left of the
			// anchor, but only if that stays at x >= 0. Otherwise it is shifted left until its
			// right edge is 8 px inside the screen.
			if (result.xMax + 8f > Screen.width)
			{
				if (movedRight)
				{
					float leftX = result.x - ScaleXIfScaled(60f) - result.width;
					if (leftX >= 0f)
					{
						result.x = leftX;
					}
				}
				else
				{
					result.x -= result.xMax + 8f - Screen.width;
				}
			}
		}
		// The background is the text rectangle grown by 8 px sideways and 4 px vertically,
		// converted to layout units because DrawNineSlice projects again.
		Rect lZone = result;
		lZone.x -= 8f;
		lZone.width += 16f;
		lZone.y -= 4f;
		lZone.height += 8f;
		lZone = ProjectRect(lZone);
		if (lDrawText)
		{
			DrawNineSlice(lZone, m_TooltipBgStyle);
			GUI.Label(result, lString, m_Label);
		}
		return lZone;
	}

	/// <summary>
	/// Draws the cursor texture as 40 layout units at the mouse, only while the cursor is not
	/// locked.
	/// </summary>
	private void DrawCursor(CursorType iCursor)
	{
		if (IsCursorUnlocked())
		{
			float x = m_VirtualMousePos.x;
			float y = m_VirtualMousePos.y;
			// Centred cursors are shifted by half their size. Others are shifted 1 unit so the
			// image's corner sits at the mouse.
			if (m_CursorCentered[(int)iCursor])
			{
				x -= 20f;
				y -= 20f;
			}
			else
			{
				x--;
				y--;
			}
			GUI.DrawTexture(ToPixelRectIfScaled(new Rect(x, y, 40f, 40f)), m_CursorList[(int)iCursor]);
		}
	}

	/// <summary>
	/// Builds the dropdown item style once: grey text normally, white on hover, a fully transparent
	/// 2x2 texture as the hover background, and 4 px padding.
	/// </summary>
	public static void InitItemTextStyle()
	{
		if (m_ItemTextStyle != null)
		{
			return;
		}
		m_ItemTextStyle = new GUIStyle();
		m_ItemTextStyle.normal.textColor = Color.white;
		Texture2D texture2D = new Texture2D(2, 2);
		Color[] array = new Color[4];
		Color color = MakeColor(1f, 1f, 1f, 0f);
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = color;
		}
		texture2D.SetPixels(array);
		texture2D.Apply();
		m_ItemTextStyle.hover.background = texture2D;
		m_ItemTextStyle.onHover.background = texture2D;
		m_ItemTextStyle.hover.textColor = Color.white;
		m_ItemTextStyle.onHover.textColor = Color.white;
		m_ItemTextStyle.normal.textColor = Color.gray;
		m_ItemTextStyle.onNormal.textColor = Color.gray;
		m_ItemTextStyle.padding.top = (m_ItemTextStyle.padding.bottom = 4);
		m_ItemTextStyle.padding.right = (m_ItemTextStyle.padding.left = 4);
		m_ItemTextStyle.fontSize = m_FontSize;
	}

	/// <summary>
	/// Uses the skin's "button" and "box" styles and the item style, so InitItemTextStyle must have
	/// run first.
	/// </summary>
	public static int DrawDropdown(Rect lPos, ref bool show, int selected, string toggleButtonLabel, string[] entries, out float height)
	{
		return DrawDropdownList(lPos, ref show, selected, toggleButtonLabel, entries, out height, "button", "box", m_ItemTextStyle);
	}

	/// <summary>
	/// Draws a dropdown and returns the selected index. A mouse down inside lPos opens it. While it
	/// is open, the next mouse up applies the clicked row and closes it. height returns the open
	/// list's height in layout units, or 0 when closed.
	/// </summary>
	public static int DrawDropdownList(Rect lPos, ref bool show, int selected, string defaultReturnText, string[] arrayContentList, out float height, GUIStyle buttonStyle, GUIStyle boxStyle, GUIStyle itemStyle)
	{
		bool released = false;
		int controlId = GUIUtility.GetControlID(k_PopupListHash, FocusType.Passive);
		switch (Event.current.GetTypeForControl(controlId))
		{
		case EventType.MouseDown:
			if (lPos.Contains(Event.current.mousePosition))
			{
				GUIUtility.hotControl = controlId;
				show = true;
			}
			break;
		case EventType.MouseUp:
			if (show)
			{
				released = true;
			}
			break;
		}
		if (show)
		{
			// The array is rotated in place so the current entry shows first, then restored below.
			// For [A,B,C,D] with selected 2, the list shows [C,A,B,D].
			string selectedEntry = arrayContentList[selected];
			for (int i = selected; i > 0; i--)
			{
				arrayContentList[i] = arrayContentList[i - 1];
			}
			arrayContentList[0] = selectedEntry;
			// Every row is assumed to be as tall as the first one.
			height = itemStyle.CalcHeight(new GUIContent(arrayContentList[0]), 1f) * arrayContentList.Length;
			Rect position = new Rect(lPos.x, lPos.y, lPos.width, height);
			height = UnscaleY(height);
			GUI.Box(position, string.Empty, boxStyle);
			// Grid rows map back to indices: rows after the selection keep their index, rows
			// before it lose one, and row 0 is the current entry. In the example, row 1 (A) gives
			// 0 and row 3 (D) gives 3.
			int clickedRow = GUI.SelectionGrid(position, selected, arrayContentList, 1, itemStyle);
			for (int j = 0; j < selected; j++)
			{
				arrayContentList[j] = arrayContentList[j + 1];
			}
			arrayContentList[selected] = selectedEntry;
			if (released && clickedRow > 0)
			{
				if (clickedRow > selected)
				{
					selected = clickedRow;
				}
				else
				{
					selected = clickedRow - 1;
				}
			}
		}
		else
		{
			height = 0f;
		}
		if (released)
		{
			show = false;
		}
		return selected;
	}

	/// <summary>
	/// Draws a line by rotating a horizontal strip about begin in raw GUI coordinates. From (0,0)
	/// to (3,4) gives length 5 at about 53.13 degrees. GUI.color stays at aColor afterwards, while
	/// the matrix is restored.
	/// </summary>
	public static void DrawLine(Vector2 begin, Vector2 end, Color aColor, float aWidth = 1f)
	{
		Matrix4x4 savedMatrix = GUI.matrix;
		if (!m_LineTex)
		{
			m_LineTex = new Texture2D(1, 1);
		}
		GUI.color = aColor;
		Vector2 delta = end - begin;
		// 57.29578 is 180 / pi, converting the Atan2 angle from radians to degrees.
		float angle = 57.29578f * Mathf.Atan2(delta.y, delta.x);
		float halfWidth = Mathf.Ceil(aWidth * 0.5f);
		GUIUtility.RotateAroundPivot(angle, begin);
		// The strip is offset upward by half the width rounded up, so a width of 3 starts 2 px
		// above the line.
		GUI.DrawTexture(new Rect(begin.x, begin.y - halfWidth, delta.magnitude, aWidth), m_LineTex);
		GUI.matrix = savedMatrix;
	}
}
