using Xunit;

// Text wrapping as the menus' help texts use it: breaks at the last space before the column,
// cuts a word with no space with a hyphen, keeps a space before punctuation and skips markup.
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
}
