using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Formulas and script values as the menus use them: a test menu of one item whose actions write
// formulas to the ini, a setting bound through a variable, and the evaluator's public entries.
public class ScriptTests
{
	// Text joined by ':' stays text, a function call may be an argument of another, and a group's
	// negative result may be subtracted.
	[Fact]
	public void MenuFormulasKeepTextNestedCallsAndNegativeGroups()
	{
		using (TestEnv env = new TestEnv())
		{
			MenuTests.Start(env, "Main", "Def n 5-(0-3)\n" + MenuTests.Item("Run", "T_Apply", 300,
				"SetCfg /Test/Cat Lvl : A", "SetCfg /Test/Fn max(1,min(2,3))", "SetCfg /Test/Def n"));
			try
			{
				MenuTests.Press(KeyCode.Return);
				Assert.Equal("LvlA", MenuTests.Ini("Test", "Cat"));
				Assert.Equal("2", MenuTests.Ini("Test", "Fn"));
				Assert.Equal("8", MenuTests.Ini("Test", "Def"));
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
			MenuTests.Start(env, "Main", "Def $S Alpha\n" + MenuTests.Item("Run", "T_Apply", 300));
			try
			{
				ScriptContext context = new ScriptContext(new[] { "$S", "Name" }, null, true);
				context.KeyVariable.Value = "Beta";
				context.SetString("x");
				Assert.Equal("x", MenuTests.Ini("Beta", "Name"));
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
