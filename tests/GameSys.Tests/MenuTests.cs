using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// The menus as the game runs them: the data folder's settings and texts, small menus of the
// test's own, the start in this process, keys pressed through the engine's input and the texts
// drawn in the last frame. Keys of [KeysN1]: arrows move, Return activates, Escape goes back.
public class MenuTests
{
	//---------------------------------------------------------------------------
	// The test's text codes, added to the repository's English texts.
	const string Texts = "\nT_Apply Apply\nT_Save Save\nT_Restore Restore\nT_Key Up key: {0}\nT_Speed Speed: {0}\nT_Out Out: {0}\nT_Register Register\n";

	// The repository's settings and texts, the test's menus (if any) instead of the repository's;
	// then the start, up to the main menu, with frames of 0.1 s.
	internal static void Start(TestEnv env, params string[] menus)
	{
		GameStart.CopyRepoData(env);
		if (menus.Length > 0)
			Directory.Delete(Path.Combine(env.Data, "Menu"), true);
		for (int i = 0; i + 1 < menus.Length; i += 2)
			env.Write("Menu/" + menus[i] + ".menu", "WideScreen\nBackground #none\nNoGetFullVersion\n" + menus[i + 1]);
		File.AppendAllText(Path.Combine(env.Data, "Text/lang_English.Txt"), Texts);
		// The English texts are read once per process (a game starts once): read them again.
		Language.Codes = null;
		typeof(Language).GetField("CodeIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		EngineLoop.FixedFrameTime = 0.1f;
		GameStart.Run();
		Frames(2);
	}

	static void Frames(int count)
	{
		for (int i = 0; i < count; i++)
			EngineLoop.RunFrame();
	}

	internal static void Press(KeyCode key)
	{
		Input.PressKey(key);
		Frames(3);
	}

	// An item block: its text (code and arguments), its place, its actions.
	internal static string Item(string label, string text, int y, params string[] actions)
	{
		return "Item " + label + "\n{\nText " + text + "\nPos 640 " + y + " Center\n"
			+ (actions.Length > 0 ? "OnAction\n{\n" + string.Join("\n", actions) + "\n}\n" : "") + "}\n";
	}

	// The arrows up or down to the item, then Return (or the key given).
	static void Activate(string label, KeyCode key = KeyCode.Return)
	{
		MenuItem target = MenuManager.ActiveMenu.FindItem(label, false, false);
		for (int i = 0; i < 10 && MenuManager.CurrentItem != target; i++)
			Press(target.Index < MenuManager.CurrentItem.Index ? KeyCode.UpArrow : KeyCode.DownArrow);
		Assert.Same(target, MenuManager.CurrentItem);
		Press(key);
	}

	internal static string Ini(string section, string key)
	{
		return GameUtils.IniConfig.GetString(section, key, "");
	}

	//---------------------------------------------------------------------------
	// Navigation
	//---------------------------------------------------------------------------

	// The main menu opens with the cursor on its first item, an arrow moves the cursor, an item
	// opens a second menu, which takes the input, and its MenuBack returns; Log logs.
	[Fact]
	public void MainMenuMovesOpensSubMenuGoesBackAndLogs()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env,
				"Main", Item("Network", "Main_Network", 300, "Log @Network chosen") + Item("Options", "Main_Options", 360, "Menu Options"),
				"Options", Item("Back", "Opt_Back", 600, "MenuBack"));
			try
			{
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
				Assert.Equal("Network", MenuManager.CurrentItem.Display.Label);
				Assert.Contains("Network", GUI.DrawnTexts);

				Press(KeyCode.Return);
				Assert.Contains("Network chosen", env.Log);

				Press(KeyCode.DownArrow);
				Assert.Equal("Options", MenuManager.CurrentItem.Display.Label);
				Press(KeyCode.Return);
				Assert.Equal("Options", MenuManager.ActiveMenu.MenuName);
				Assert.Contains("Back", GUI.DrawnTexts);
				Assert.DoesNotContain("Network", GUI.DrawnTexts);

				Press(KeyCode.Return);
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
				Assert.Contains("Network", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A Menu action naming no menu: its warning names the item that ran it (not the last one
	// drawn), and the actions after it still run.
	[Fact]
	public void MissingMenuWarnsAndNextActionsRun()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Options", "Main_Options", 300, "Menu NoSuchMenu", "Log @After the missing menu") + Item("Back", "Opt_Back", 360));
			try
			{
				Press(KeyCode.Return);
				Assert.Contains("Warning: can't find menu 'NoSuchMenu'", env.Log);
				Assert.Contains("CurrentItem = 0-Options ;", env.Log);
				Assert.Contains("After the missing menu", env.Log);
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A menu going back to an item (SelectedOnEnter) whose sub-menu defines no items: the cursor
	// is on that item, and nothing fails.
	[Fact]
	public void BackToMenuSelectingSubMenuWithoutItems()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", "Item Inner\n{\nSubMenu Empty\nSelectedOnEnter\nPos 640 300 Center\n}\n" + Item("Options", "Main_Options", 400, "Menu Options"),
				"Empty", "", "Options", Item("Back", "Opt_Back", 400, "MenuBack"));
			try
			{
				Activate("Options");
				Assert.Equal("Options", MenuManager.ActiveMenu.MenuName);
				Press(KeyCode.Return);
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
				Assert.Equal("Inner", MenuManager.CurrentItem.Display.Label);
				Assert.DoesNotContain("Exception", env.Log);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A vertical slider with arrow buttons above and below it (the graph items ArrowUp and ArrowDown
	// of a menu never opened), between two items.
	static readonly string[] VerticalSlider = { "Main", Item("A", "Main_Network", 300, "Log @A")
		+ "Item Level\n{\nText Opt_Current /Game/Difficulty\nPos 640 400 Center\nVertical\nArrow\nOnAction\n{\nSlideCfg /Game/Difficulty 0 10 10\n}\n}\n"
		+ Item("B", "Main_Options", 520, "Log @B"),
		"Arrows", "Item ArrowUp\n{\nText Opt_Back\nPos 0 0 Center Center\nImage #white 200 20\n}\nItem ArrowDown\n{\nText Opt_Back\nPos 0 0 Center Center\nImage #white 200 20\n}\n" };

	// The pointer right of the bottom arrow, off every item: the selection markers stay by the
	// cursor item, the arrow is not taken as pointed at.
	[Fact]
	public void VerticalSliderBottomArrowTakesPointerOnlyWhereDrawn()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, VerticalSlider);
			try
			{
				Input.mousePosition = new Vector3(900, Screen.height - 435, 0);
				Frames(3);
				Assert.Equal("A", MenuManager.CurrentItem.Display.Label);
				Assert.Equal(GUI.DrawnPositions[GUI.DrawnTexts.IndexOf("Network")].y, GUI.DrawnPositions[GUI.DrawnTexts.IndexOf(">")].y);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// Down from the vertical slider, with the pointer on its upper half, moves to the item below:
	// its own bottom arrow is no target of the arrow keys.
	[Fact]
	public void VerticalSliderArrowsAreNoTargetsOfArrowKeys()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, VerticalSlider);
			try
			{
				Input.mousePosition = new Vector3(640, Screen.height - 400, 0);
				Frames(3);
				Assert.Equal("Level", MenuManager.CurrentItem.Display.Label);
				Press(KeyCode.DownArrow);
				Assert.Equal("B", MenuManager.CurrentItem.Display.Label);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A text running past the right edge of the screen is squeezed into it, on every frame.
	[Fact]
	public void TextPastScreenEdgeSqueezedEveryFrame()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", "Item Long\n{\nText PressButton\nPos 1000 300 Left\nOnAction\n{\nLog @Long\n}\n}\n");
			try
			{
				// Drawn from x = 1000, its centre is left of the middle of 1000..1280.
				Assert.InRange(GUI.DrawnPositions[GUI.DrawnTexts.IndexOf("Press a joystick button (Escape: keep the old one)")].x, 1000f, 1140f);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	//---------------------------------------------------------------------------
	// Actions as parsed
	//---------------------------------------------------------------------------

	// #if, #elif, #endif: only the first branch whose condition holds is read.
	[Fact]
	public void OnlyFirstTrueBranchOfIfElifIsRead()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", "#if 1\n" + Item("A", "Main_Network", 300) + "#elif 1\n" + Item("B", "Main_Options", 360) + "#endif\n");
			try
			{
				Assert.Contains("Network", GUI.DrawnTexts);
				Assert.DoesNotContain("Options", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// An OnRender block, then a plain OnActionIf block: the conditional actions run when the item
	// is activated, not while it is drawn.
	[Fact]
	public void OnActionIfAfterOnRenderRunsOnActivation()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", "Item Go\n{\nText Main_Network\nPos 640 300 Center\nOnRender\n{\nSetCfg /Test/Drawn 1\n}\nOnActionIf /Test/Drawn 1\n{\nLog @Condition met\n}\n}\n");
			try
			{
				Assert.DoesNotContain("Condition met", env.Log);
				Press(KeyCode.Return);
				Assert.Contains("Condition met", env.Log);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// SysOpen opens the path made of all its parts; with none, the menu loads with a warning.
	[Fact]
	public void SysOpenJoinsItsPartsAndWarnsWithoutAny()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Doc", "Main_Network", 300, "SysOpen @Doc/My @Page.html") + Item("None", "Main_Options", 360, "SysOpen"));
			try
			{
				Assert.Contains("Warning: no parameter specified after 'SysOpen'", env.Log);
				Press(KeyCode.Return);
				Assert.Contains("/Doc/My Page.html", env.Log);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	//---------------------------------------------------------------------------
	// Settings actions
	//---------------------------------------------------------------------------

	// SetCfg, ToggleCfg and SlideCfg change the ini, and the items show the new values.
	[Fact]
	public void SetToggleAndSlideCfgChangeIniAsShown()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Port", "Net_Port /Network/Port", 300, "SetCfg /Network/Port 4322")
				+ Item("Sound", "Main_Sound /Sound/SoundOn", 360, "ToggleCfg /Sound/SoundOn")
				+ Item("Level", "Opt_Current /Game/Difficulty", 420, "SlideCfg /Game/Difficulty 0 10 5"));
			try
			{
				Assert.Contains("Port: 4321", GUI.DrawnTexts);
				Assert.Contains("Sound effects: 1", GUI.DrawnTexts);
				Assert.Contains("Current difficulty: 0", GUI.DrawnTexts);

				Activate("Port");
				Assert.Equal("4322", Ini("Network", "Port"));
				Assert.Contains("Port: 4322", GUI.DrawnTexts);

				Activate("Sound");
				Assert.Equal("0", Ini("Sound", "SoundOn"));
				Assert.Contains("Sound effects: 0", GUI.DrawnTexts);
				Press(KeyCode.Return);
				Assert.Contains("Sound effects: 1", GUI.DrawnTexts);

				Activate("Level");
				Assert.Contains("Current difficulty: 2", GUI.DrawnTexts);
				Press(KeyCode.RightArrow);
				Assert.Equal("4", Ini("Game", "Difficulty"));
				Assert.Contains("Current difficulty: 4", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// SlideCfg: the arrows stop at the ends, a plain activation at the end wraps round; with
	// !AbsDelta the step is the value given and the range is cut to whole steps, !Cycle wraps.
	[Fact]
	public void SlideCfgClampsWrapsAndCyclesWholeSteps()
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("MyGame.ini", "[Game]\r\nDifficulty = 8\r\nSpeed = 6\r\n", true);
			Start(env, "Main", Item("Level", "Opt_Current /Game/Difficulty", 300, "SlideCfg /Game/Difficulty 0 10 5")
				+ Item("Speed", "T_Speed /Game/Speed", 360, "SlideCfg /Game/Speed 0 10 3 !AbsDelta !Cycle"));
			try
			{
				Press(KeyCode.RightArrow);
				Press(KeyCode.RightArrow);
				Assert.Equal("10", Ini("Game", "Difficulty"));
				Press(KeyCode.Return);
				Assert.Equal("0", Ini("Game", "Difficulty"));

				Press(KeyCode.DownArrow);
				Press(KeyCode.RightArrow);
				Assert.Contains("Speed: 9", GUI.DrawnTexts);
				Press(KeyCode.RightArrow);
				Assert.Equal("0", Ini("Game", "Speed"));
				Press(KeyCode.LeftArrow);
				Assert.Equal("9", Ini("Game", "Speed"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// SaveIni writes the settings file, RestoreIni reads it back; a change made with !Apply shows
	// the Apply item until Apply keeps it or RestoreIni drops it.
	[Fact]
	public void SaveIniRestoreIniAndApply()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Hard", "Opt_Hard", 300, "SetCfg /Game/Difficulty 2 !Apply")
				+ Item("Apply", "T_Apply", 360, "Apply")
				+ Item("Save", "T_Save", 420, "SaveIni")
				+ Item("Restore", "T_Restore", 480, "RestoreIni"));
			try
			{
				Assert.DoesNotContain("Apply", GUI.DrawnTexts);
				Activate("Save");
				Assert.Equal(0, new IniFile("MyGame.ini", true, false).GetInt("Game", "Difficulty", 0));

				Activate("Hard");
				Assert.Equal("2", Ini("Game", "Difficulty"));
				Assert.Contains("Apply", GUI.DrawnTexts);
				Activate("Restore");
				Assert.Equal("0", Ini("Game", "Difficulty"));
				Assert.DoesNotContain("Apply", GUI.DrawnTexts);

				Activate("Hard");
				Activate("Apply");
				Assert.DoesNotContain("Apply", GUI.DrawnTexts);
				Activate("Save");
				Assert.Equal(2, new IniFile("MyGame.ini", true, false).GetInt("Game", "Difficulty", 0));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A !Apply change is put back when its menu is left without Apply, and kept once applied.
	[Fact]
	public void ApplyChangeRevertedOnLeavingKeptWhenApplied()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Video", "Main_Options", 300, "Menu Video"),
				"Video", Item("Hard", "Opt_Hard", 300, "SetCfg /Game/Difficulty 2 !Apply") + Item("Apply", "T_Apply", 360, "Apply") + Item("Back", "Opt_Back", 420, "MenuBack"));
			try
			{
				Press(KeyCode.Return);
				Activate("Hard");
				Assert.Equal("2", Ini("Game", "Difficulty"));
				Press(KeyCode.Escape);
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
				Assert.Equal("0", Ini("Game", "Difficulty"));

				Press(KeyCode.Return);
				Activate("Hard");
				Activate("Apply");
				Press(KeyCode.Escape);
				Assert.Equal("Main", MenuManager.ActiveMenu.MenuName);
				Assert.Equal("2", Ini("Game", "Difficulty"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// TextCfg: the keys typed edit the text (Backspace deletes one), Return writes it to the ini,
	// Escape keeps the old text.
	[Fact]
	public void TextCfgTypedTextIsKeptOnReturnAndDroppedOnEscape()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Tag", "Opt_TagLine /Network/TagLine", 300, "TextCfg /Network/TagLine"));
			try
			{
				foreach (KeyCode key in new[] { KeyCode.Return, KeyCode.H, KeyCode.I, KeyCode.Backspace, KeyCode.J })
					Press(key);
				Assert.Contains("hj", GUI.DrawnTexts);
				Press(KeyCode.Return);
				Assert.Equal("hj", Ini("Network", "TagLine"));
				Assert.Contains("Tag line: hj", GUI.DrawnTexts);

				Press(KeyCode.Return);
				Press(KeyCode.X);
				Press(KeyCode.Escape);
				Assert.Equal("hj", Ini("Network", "TagLine"));
				Assert.Contains("Tag line: hj", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	//---------------------------------------------------------------------------
	// Bindings, registration, formats
	//---------------------------------------------------------------------------

	// KeyCfg: the next key pressed is bound ([KeysN1] Up); a key of another button swaps with the
	// old one; Escape gives up.
	[Fact]
	public void KeyCfgBindsPressedKeySwapsAndEscapeCancels()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Key", "T_Key /KeysN1/Up", 300, "KeyCfg /KeysN1/Up"));
			try
			{
				Press(KeyCode.Return);
				Press(KeyCode.F5);
				Assert.Equal("F5", Ini("KeysN1", "Up"));
				Assert.Contains("Up key: F5", GUI.DrawnTexts);

				// After a capture the menu takes no input for 0.25 s.
				Frames(3);
				Press(KeyCode.Return);
				Press(KeyCode.X);
				Assert.Equal("X", Ini("KeysN1", "Up"));
				Assert.Equal("F5", Ini("KeysN1", "MenuLower"));

				Frames(3);
				Press(KeyCode.Return);
				Press(KeyCode.Escape);
				Assert.Equal("X", Ini("KeysN1", "Up"));
				Assert.Contains("Up key: X", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// The shipped Options menu: its key item prompts, binds F5 as the select key, which then
	// selects; its joystick item binds the button pressed on joystick 1.
	[Fact]
	public void OptionsRebindSelectKeyAndJoystickButton()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env);
			try
			{
				Press(KeyCode.Return);
				Activate("Options");
				Assert.Contains("Select key: LeftAlt", GUI.DrawnTexts);
				Activate("MenuKey");
				Assert.Contains("Press a key (Escape: keep the old one)", GUI.DrawnTexts);
				Press(KeyCode.F5);
				Assert.Equal("F5", Ini("KeysN1", "MenuAction"));
				Assert.Contains("Select key: F5", GUI.DrawnTexts);
				Frames(3);
				Activate("Easy", KeyCode.F5);
				Assert.Equal("1", Ini("Game", "Difficulty"));

				Activate("MenuButton");
				Assert.Contains("Press a joystick button (Escape: keep the old one)", GUI.DrawnTexts);
				Press(KeyCode.Joystick1Button2);
				Assert.Equal("Button 3", Ini("JoyN1", "MenuAction"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// Register with a made-up code: refused, the trial stays (as the game and the menus see it),
	// and the actions after it run.
	[Fact]
	public void RegisterWithMadeUpCodeLeavesTrial()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Register", "T_Register", 300, "Register /Test/Registered @Someone @ABCD-1234-EFGH", "CheckTrial /Test/Trial"));
			try
			{
				Press(KeyCode.Return);
				Assert.Contains("Registration refused", env.Log);
				Assert.True(GameSystem.m_Trial);
				Assert.Equal("1", Ini("Intern", "Trial"));
				Assert.Equal("1", Ini("Test", "Trial"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// Print: a quoted literal format ("@...") and its arguments. Without '@' the format is read as
	// a formula, whose "{1" (cut off at ':') is warned about; the menus still load and run.
	[Fact]
	public void PrintFormatsLiteralFormatAndBadFormulaOnlyWarns()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Main", Item("Out", "T_Out /Test/Out", 300, "SetStringFormat /Test/Bad \"{0} + {1:0.0}\" 3 2.5", "Print /Test/Out \"@{0} + {1:0.0}\" 3 2.5"));
			try
			{
				Assert.Contains("No text within {}", env.Log);
				Press(KeyCode.Return);
				Assert.Equal("3 + 2.5", Ini("Test", "Out"));
				Assert.Contains("Out: 3 + 2.5", GUI.DrawnTexts);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}
}
