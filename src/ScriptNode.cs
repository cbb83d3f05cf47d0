//
// Holds stuff set by INI entries
//
public class ScriptNode : ListNode
{
    /// <summary>
    /// Formula tree for this value; null reads as the number 0, or "0" as text.
    /// </summary>
    public FormulaEvaluator.Node Value;

    public static ScriptNode Create(ScriptContext pParent = null)
    {
        ScriptNode node = new ScriptNode();

        // Each new node is also handed to a StackNode on MenuItem.SecondaryListBuilder.
        new StackNode(ref MenuItem.SecondaryListBuilder, node);

        if (pParent != null)
        {
            // The first node becomes the parent's Root, and later ones are appended to the end of
            // the chain from Root.
            if (pParent.NodeCount == 0)
                pParent.Root = node;
            else
                node.AppendToEnd(pParent.Root);

            pParent.NodeCount++;
        }

        return node;
    }

    public void CopyValueFrom(ScriptNode pIniVar)
    {
        // Shares the same tree object instead of copying it.
        Value = pIniVar.Value;
    }

    public FormulaEvaluator.ResultType GetKind()
    {
        if (Value == null)
            return FormulaEvaluator.ResultType.Number;

        return Value.GetResultType();
    }

    public double GetDouble()
    {
        return Value != null ? Value.Value() : 0;
    }

    public float GetFloat()
    {
        return Value != null ? (float)Value.Value() : 0;
    }

    public int GetInt()
    {
        return Value != null ? Value.ToRoundedInt() : 0;
    }

    public string GetString(ScriptContext pOwnerIni = null)
    {
        return Value != null ? (Value.IsText() ? Value.StringValue() : Value.Value().ToString()) : "0";
    }

    public virtual bool IsText()
    {
        return Value != null && Value.IsText();
    }

    public int Evaluate(string pCode, MenuItem pItem, CMenu pMenu = null)
    {
        // Borrows the shared MenuItem.EmptyActions context, makes this node its only one and
        // parses the whole code into index 0, so the tree lands in this node; the context keeps
        // pointing here afterwards.
        ScriptContext context = MenuItem.EmptyActions;
        context.Root = this;
        context.NodeCount = 1;
        return context.ParseInto(pCode, -2, pItem, pMenu, 0, false);
    }

    public void SetFloat(float pValue)
    {
        // Writes only when the value refers to an entry, going through that entry at index -1; any
        // other value is left as it is.
        FormulaEvaluator.EntryNode node = Value as FormulaEvaluator.EntryNode;
        if (node != null)
            node.Entry.SetNumber(pValue, -1);
    }

    public void SetBool(bool pValue)
    {
        SetFloat(pValue ? 1f : 0f);
    }

    public void SetString(string pValue)
    {
        FormulaEvaluator.EntryNode node = Value as FormulaEvaluator.EntryNode;
        if (node != null)
            node.Entry.SetString(pValue, -1, false);
    }
}
