using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Formulas and script values as the menus use them: a test menu of one item whose actions write
// formulas to the ini, a setting bound through a variable, and the evaluator's public entries.
public class ScriptTests
{
	// The repository's settings and texts with one test menu, then the start up to that menu.
	static void Start(TestEnv env, string menu)
	{
		GameStart.CopyRepoData(env);
		Directory.Delete(Path.Combine(env.Data, "Menu"), true);
		env.Write("Menu/Main.menu", "WideScreen\nBackground #none\nNoGetFullVersion\n" + menu);
		File.AppendAllText(Path.Combine(env.Data, "Text/lang_English.Txt"), "\nT_Run Run\n");
		Language.Codes = null;
		typeof(Language).GetField("CodeIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		EngineLoop.FixedFrameTime = 0.1f;
		GameStart.Run();
		for (int i = 0; i < 5; i++)
			EngineLoop.RunFrame();
	}

	static void Press(KeyCode key)
	{
		Input.PressKey(key);
		for (int i = 0; i < 3; i++)
			EngineLoop.RunFrame();
	}

	static string Ini(string section, string key)
	{
		return GameUtils.IniConfig.GetString(section, key, "");
	}

	// Text joined by ':' stays text, a function call may be an argument of another, and a group's
	// negative result may be subtracted.
	[Fact]
	public void MenuFormulasKeepTextNestedCallsAndNegativeGroups()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Def n 5-(0-3)\nItem Run\n{\nText T_Run\nPos 640 300 Center\nOnAction\n{\n"
				+ "SetCfg /Test/Cat Lvl : A\nSetCfg /Test/Fn max(1,min(2,3))\nSetCfg /Test/Def n\n}\n}\n");
			try
			{
				Press(KeyCode.Return);
				Assert.Equal("LvlA", Ini("Test", "Cat"));
				Assert.Equal("2", Ini("Test", "Fn"));
				Assert.Equal("8", Ini("Test", "Def"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// A string set on a context whose section is a variable goes to the section the variable
	// names now, as a number does.
	[Fact]
	public void StringSetFollowsSectionVariable()
	{
		using (TestEnv env = new TestEnv())
		{
			Start(env, "Def $S Alpha\nItem Run\n{\nText T_Run\nPos 640 300 Center\n}\n");
			try
			{
				ScriptContext context = new ScriptContext(new[] { "$S", "Name" }, null, true);
				context.KeyVariable.Value = "Beta";
				context.SetString("x");
				Assert.Equal("x", Ini("Beta", "Name"));
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}

	// Evaluate reads the settings file given, a variable times a negative group; a '(' at the end.
	[Fact]
	public void EvaluateUsesGivenSettingsAndNegativeOperands()
	{
		using (TestEnv env = new TestEnv())
		{
			IniFile ini = new IniFile(env.Write("Own.ini", "[Game]\r\nLives = 4\r\n"), true, false);
			try
			{
				Assert.Equal(5.0, FormulaEvaluator.Evaluate("{Game.Lives}+1", null, ini));
				Assert.Equal(-6.0, FormulaEvaluator.Evaluate("x*(0-3)", new Dictionary<string, double> { { "x", 2.0 } }));
				Assert.Equal(0.0, FormulaEvaluator.EvaluateExpression("2*("));
			}
			finally
			{
				FormulaEvaluator.Variables = null;
			}
		}
	}
}
