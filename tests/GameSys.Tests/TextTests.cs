using System.Reflection;
using UnityEngine;
using Xunit;

// Text wrapping as the menus' help texts use it (breaks at the last space before the column,
// cuts a word with no space with a hyphen, keeps a space before punctuation and skips markup),
// the texts of the language files, and text drawn by the GUI helpers.
public class TextTests
{
	[Fact]
	public void WrapTextBreaksAtSpacesAndCutsLongWords()
	{
		Assert.Equal("short", "short".WrapText(10));
		Assert.Equal("the quick\nbrown fox", "the quick brown fox".WrapText(10));
		Assert.Equal("abcdefghij-\nkl", "abcdefghijkl".WrapText(10));
		Assert.Equal("<b>the</b> quick\nbrown", "<b>the</b> quick brown".WrapText(10));

		CStringBuilder builder = new CStringBuilder(16);
		Assert.Null("one two three".WrapText(8, builder));
		Assert.Equal("one two\nthree", builder.ToString());
	}

	// A reference in the alternative slot only ("[:a|b]" gives slot 0 "a", slot 1 "b") is
	// resolved too.
	[Fact]
	public void ReferenceInTheAlternativeSlotOnlyIsResolved()
	{
		Assert.Equal("Back", AlternativeText("Alt_Back [:Go|[>Opt_Back]]"));
	}

	// A text with a per-slot option and a reference keeps its own option in each slot.
	[Fact]
	public void ReferenceKeepsTheAlternativeSlotsOwnOption()
	{
		Assert.Equal("Press the A button for Back", AlternativeText("Alt_Back Press [:A|the A button] for [>Opt_Back]"));
	}

	// The alternative slot of Alt_Back, its line read with Opt_Back's. The texts are read once
	// per process: they are read again here, and the next start reads its own.
	static string AlternativeText(string line)
	{
		using (TestEnv env = new TestEnv())
		{
			env.Write("Text/lang_English.Txt", "Opt_Back Back\n" + line + "\n");
			try
			{
				ForgetTexts();
				MenuManager.SetLanguage("English", 0, "Text");
				return MenuManager.GetLocalizedText("Alt_Back", false, true);
			}
			finally
			{
				ForgetTexts();
			}
		}
	}

	static void ForgetTexts()
	{
		Language.Codes = null;
		typeof(Language).GetField("CodeIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	// Boxed text wider than its maximum width by less than the two margins is squeezed while it
	// is drawn, and the GUI matrix is as before once it is drawn.
	[Fact]
	public void SqueezedBoxedTextRestoresTheGuiMatrix()
	{
		using (TestEnv env = new TestEnv())
		{
			GameStart.CopyRepoData(env);
			GameStart.Run();
			try
			{
				float width = GuiManager.Text("Continue", 640f, 360f, lBox: true).width;
				GuiManager.Text("Continue", 640f, 360f, lBox: true, lMaxWidth: width + 5f);
				Assert.Equal(Matrix4x4.identity, GUI.matrix);
			}
			finally
			{
				GameStart.Stop();
			}
		}
	}
}
