using Xunit;

// The prediction-copy generator and snapshot walk on arrays of copyable members, and the node chain
// that the game's lists are built of.
public class StateCopyTests
{
	// Each copyable element is copied by its own method into Dst's element, not shared by Array.Copy.
	[Fact]
	public void CopyableArrayElementsAreCopiedNotShared()
	{
		string code = StateCopyGenerator.GenerateCopyCode(typeof(CCopyState));

		Assert.DoesNotContain("Array.Copy", code);
		Assert.Contains("\t\t\tDst.Parts[i].Copy(Src.Parts[i]);\n", code);
		Assert.Contains("\t\t\t\tMyArray[i].Copy(SrcArray[i]);\n", code);
	}

	[Fact]
	public void NullArrayFieldIsCollectedAsEmpty()
	{
		CCopyState state = new CCopyState();
		state.Grid = new CCopyPart[0][];
		Assert.Empty(StateCopyGenerator.CollectFields(state));
	}

	[Fact]
	public void NullJaggedArrayRowIsCollectedAsEmpty()
	{
		CCopyState state = new CCopyState();
		state.Parts = new CCopyPart[] { new CCopyPart() };
		state.Grid = new CCopyPart[][] { null, new CCopyPart[] { new CCopyPart() } };
		Assert.Equal(2, StateCopyGenerator.CollectFields(state).Count);
	}

	// Cleared from a middle node, the first node is unlinked too.
	[Fact]
	public void ClearListFromAnyNodeUnlinksTheWholeChain()
	{
		ListNode first = new ListNode();
		ListNode second = new ListNode();
		second.AppendToEnd(first);
		new ListNode().AppendToEnd(first);
		second.ClearList();
		Assert.Null(first.Next);
	}
}

class CCopyState
{
	public CCopyPart[] Parts;
	public CCopyPart[][] Grid;
}

class CCopyPart
{
	public int Hits;
}
