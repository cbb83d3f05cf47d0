using UnityEngine;
using Xunit;

// Input: keys bound in the ini ([KeysN1], [KeysN2], [JoyN1..4]) read through the game's input
// slots (0 mouse, 1-2 keyboards, 3-6 joysticks; buttons 0 Up, 1 Down, 2 Left, 3 Right,
// 4 MenuAction, 5 MenuBack, 6 MenuLower, 7 Menu), rebound as the menus rebind them, and joysticks
// plugged in through Rewired.
public class InputTests
{
	const int Up = 0, MenuAction = 4, MenuLower = 6;

	static InputSlot.ButtonState State(int slot, int button)
	{
		return GameSystem.m_pAttachedInput[slot].GetButtonState(button);
	}

	static void Press(KeyCode key)
	{
		Input.PressKey(key);
		EngineLoop.RunFrame();
	}

	[Fact]
	public void KeyBoundInIniReadsOnItsSlotAndButton()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			env.Write("MyGame.ini", "[KeysN1]\r\nUp = W\r\n", true);
			GameStart.Run();
			try
			{
				Press(KeyCode.W);
				Assert.Equal(InputSlot.ButtonState.Pressed, State(1, Up));
				Assert.Equal(InputSlot.ButtonState.Idle, State(2, Up));
				EngineLoop.RunFrame();
				Assert.Equal(InputSlot.ButtonState.Released, State(1, Up));

				// [KeysN2] has no entry: the game's default key.
				Press(KeyCode.UpArrow);
				Assert.Equal(InputSlot.ButtonState.Pressed, State(2, Up));
				Assert.Equal(InputSlot.ButtonState.Idle, State(1, Up));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// As the menus rebind (MenuManager's KeyCfg): the button that held the new key takes the old
	// one, the entry takes the new key, then the interfaces are rebuilt.
	[Fact]
	public void RebindingSwapsKeysInIniAndNextRead()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			env.Write("MyGame.ini", "[KeysN1]\r\nUp = W\r\n", true);
			GameStart.Run();
			try
			{
				Assert.True(GameSystem.SetKeyBinding("KeysN1", "Up", "LeftAlt", "W", false));
				GameUtils.IniConfig.SetValue("KeysN1", "Up", "LeftAlt");
				GameSystem.m_pCurrent.InitInputInterfaces();

				Assert.Equal("LeftAlt", GameUtils.IniConfig.GetString("KeysN1", "Up", ""));
				Assert.Equal("W", GameUtils.IniConfig.GetString("KeysN1", "MenuAction", ""));
				Press(KeyCode.LeftAlt);
				Assert.Equal(InputSlot.ButtonState.Pressed, State(1, Up));
				Assert.Equal(InputSlot.ButtonState.Idle, State(1, MenuAction));
				EngineLoop.RunFrame();
				Press(KeyCode.W);
				Assert.Equal(InputSlot.ButtonState.Pressed, State(1, MenuAction));
				Assert.Equal(InputSlot.ButtonState.Idle, State(1, Up));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A name that is no key is reported with its section and entry; the button keeps the game's
	// default key ("x").
	[Fact]
	public void UnknownKeyNameIsReportedAndDefaultKept()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			env.Write("MyGame.ini", "[KeysN1]\r\nMenuLower = Foo\r\n", true);
			GameStart.Run();
			try
			{
				Assert.Contains("Warning: 'Foo' isn't a key name (for [KeysN1]->MenuLower)", env.Log);
				Press(KeyCode.X);
				Assert.Equal(InputSlot.ButtonState.Pressed, State(1, MenuLower));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A pad plugged in after the start is bound by the connect event to the first joystick slot,
	// named in the ini, shown in the MessageGeneric menu, and its button reads through that slot
	// ([JoyN1] MenuAction = Button 1).
	[Fact]
	public void PadPluggedAfterStartIsBoundAndReads()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			GameStart.Run();
			try
			{
				// Past the trial menu: the message opens over the main menu only.
				Press(KeyCode.Return);
				EngineLoop.RunFrame();
				Rewired.Joystick pad = new Rewired.Joystick("Pad", 16, 6);
				Rewired.ReInput.AttachJoystick(pad);
				Assert.Contains("Info: the controller 'Pad' was just connected", env.Log);
				Assert.Equal("Pad", GameUtils.IniConfig.GetString("Intern", "JoyName1", ""));
				Assert.Equal("MessageGeneric", MenuManager.ActiveMenu.MenuName);

				pad.SetButton(0, true);
				EngineLoop.RunFrame();
				Assert.Equal(InputSlot.ButtonState.Pressed, State(3, MenuAction));
				EngineLoop.RunFrame();
				Assert.Equal(InputSlot.ButtonState.Held, State(3, MenuAction));
				Assert.Equal(InputSlot.ButtonState.Idle, State(1, MenuAction));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}
}
