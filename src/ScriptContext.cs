/*
 * Points menu scripts at one value or an array of values. Index -1 means the context's ini entry,
 * named directly or through $ variables whose current values ResolveVariables reads again before
 * each access. Indexes from 0 walk a chain of ScriptNode values from Root, counted by NodeCount,
 * and -2 appends a new node. ParseInto turns script text into a formula tree stored in one node.
 * The Get and Set methods read or write through either path, and a write to the entry first makes
 * it writable.
 */
using System.Text;
using UnityEngine;

public class ScriptContext : ListNode
{
    public enum ValueSource
    {
        Literal = 0,
        Variable = 1,
        Menu = 2,
        Expression = 3,
    }

    public enum ParseFlags
    {
        None = 0,
        Quoted = 4,
        Or = 8,
        Slashed = 16,
    }

    /// <summary>
    /// -2 appends a node and -1 selects the ini entry in NodeAt and the accessors.
    /// </summary>
    public enum ContextIndex
    {
        NewNode = -2,
        Current = -1,
        Root = 0,
        Depth1 = 1,
        Depth2 = 2,
        Depth3 = 3,
        Depth4 = 4,
        Depth5 = 5,
        Depth6 = 6,
    }

    /// <summary>
    /// Static and shared by every context; ParseInto sets it, so a caller must read it right after
    /// the parse.
    /// </summary>
    public static bool ParseOk;
    /// <summary>
    /// Set when the section or entry name began with '$', so ResolveVariables can name the entry
    /// again from the variables' values.
    /// </summary>
    public TextVariable KeyVariable;
    public TextVariable ValueVariable;

    /// <summary>
    /// When set, reads go through language codes: an empty Suffix uses the entry's text as the
    /// code, and a non-empty one appends the entry's number as two digits.
    /// </summary>
    public string Suffix;
    public ScriptNode Root;
    public ValueSource Source;
    public ParseFlags Flags;

    public int NodeCount;      // Number of values stored. (NodeCount == 1 means variable not being used as an array)
    /// <summary>
    /// MenuItem.DefaultEntry marks a context not yet linked, and the entry accessors assert that it
    /// has been replaced.
    /// </summary>
    public IniFile.CEntry Entry = MenuItem.DefaultEntry;

    public bool Writable = true;

    public ScriptContext()
    {
    }

    public ScriptContext(IniFile.CEntry pLink)
    {
        Entry = pLink;
    }

    public ScriptContext(string[] pParams, string pSuffix, bool pWritable)
    {
        ParseArgs(pParams, pSuffix, pWritable);
    }

    /// <summary>
    /// One parameter names a $ variable whose own entry is used, and returns false; an unknown name
    /// warns and falls back to DollarPool[0]'s entry. Two parameters give the section and entry
    /// name, either of which may be a $ variable whose value supplies the name, and return true.
    /// </summary>
    public bool ParseArgs(string[] pParams, string pSuffix = null, bool pWritable = true)
    {
        Suffix = pSuffix;
        Writable = pWritable;

        string section = pParams[0];

        if (pParams.Length == 1)
        {
            TextVariable variable = CMenu.FindDollarVariable(section, false);

            if (variable != null)
                Entry = variable.Entry;
            else
            {
                Entry = CMenu.DollarPool[0].Entry;
                UnityEngine.Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", section,
                    MenuItem.DescribeLocation());
            }

            return false;
        }

        string entryName = pParams[1];

        if (section[0] == '$')
        {
            KeyVariable = CMenu.FindDollarVariable(section, false);
            if (KeyVariable == null)
                UnityEngine.Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", section,
                    MenuItem.DescribeLocation());
        }

        if (entryName[0] == '$')
        {
            ValueVariable = CMenu.FindDollarVariable(entryName, false);
            if (ValueVariable == null)
                UnityEngine.Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", entryName,
                    MenuItem.DescribeLocation());
        }

        if (KeyVariable != null) section = KeyVariable.Value;
        if (ValueVariable != null) entryName = ValueVariable.Value;

        Entry = GameSystem.GetOrCreateEntry(section, entryName, 0, Writable);

        return true;
    }

    /// <summary>
    /// Runs before each entry access, so a change to either variable's value is picked up, and the
    /// entry is fetched as writable here. Null names are asserted against and then replaced with
    /// Intern and Bug.
    /// </summary>
    public void ResolveVariables()
    {
        if (KeyVariable != null || ValueVariable != null)
        {
            string section = KeyVariable != null ? KeyVariable.Value : Entry.m_section.m_key;
            string entryName = ValueVariable != null ? ValueVariable.Value : Entry.m_key;
            CAssert.Check(section != null, "");
            CAssert.Check(entryName != null, "");
            if (section == null)
                section = "Intern";

            if (entryName == null)
                entryName = "Bug";

            Entry = GameSystem.GetOrCreateEntry(MenuManager.PassThroughKey(section), MenuManager.PassThroughKey(entryName), 0, true);
        }
    }

    public double GetDouble(int pIdx = -1)
    {
        if (pIdx == -1)
        {
            CAssert.Check(Entry != MenuItem.DefaultEntry, "");
            ResolveVariables();
            // Suffix "Lvl" with an entry value of 7 looks up "Lvl07" and parses its text as a
            // number; an unknown code yields the code itself to the parse.
            return Suffix == null ? Entry.GetValueDouble(false) :
                Suffix.Length > 0 ? FormulaEvaluator.ParseValue(Language.GetText(Suffix + $"{Entry.GetValueInt(true):00}", true, FormulaEvaluator.Precision)) :
                FormulaEvaluator.ParseValue(Language.GetText(Entry.GetValueString("", false), true, FormulaEvaluator.Precision));
        }

        // Any other index outside 0 to NodeCount-1, -2 included, reads as 0.
        if (pIdx < 0 || pIdx >= NodeCount)
            return 0;

        return NodeAt(pIdx).GetDouble();
    }

    public int GetInt(int pIdx = -1)
    {
        if (pIdx == -1)
        {
            CAssert.Check(Entry != MenuItem.DefaultEntry, "");
            ResolveVariables();
            // The cast truncates, so 2.9 reads as 2, while a node rounds through ToRoundedInt;
            // Suffix is not applied here.
            return (int)Entry.GetValueDouble(false);
        }

        if (pIdx < 0 || pIdx >= NodeCount)
            return 0;

        return NodeAt(pIdx).GetInt();
    }

    public float GetFloat(int pIdx = -1)
    {
        return (float)GetDouble(pIdx);
    }

    public bool GetBool(int pIdx = -1)
    {
        return GetInt(pIdx) != 0;
    }

    public void WarnDelayedAction(string pAction, int pIdx = -1)
    {
        IniFile.CEntry entry = null;

        if (pIdx == -1)
            entry = Entry;
        else
        {
            FormulaEvaluator.EntryNode node = NodeAt(pIdx).Value as FormulaEvaluator.EntryNode;
            if (node != null)
                entry = node.Entry.Entry;
        }

        // An entry with no section and a two-character key is what the warning calls a Menu
        // Variable.
        if (entry != null && entry.m_section == null && entry.m_key.Length == 2)
            UnityEngine.Debug.LogWarningFormat(
                "Action '{0}' use the Menu Variable {1} for a delayed action ; it will likely not work ! Use a standard Ini Entry instead.\n",
                pAction, entry.m_key);
    }

    public string GetString(int pIdx = -1)
    {
        if (pIdx == -1)
        {
            CAssert.Check(Entry != MenuItem.DefaultEntry, "");
            ResolveVariables();

            if (Suffix == null)
                return Entry.GetValueString("", false);

            return Suffix.Length > 0 ? Language.GetText(Suffix + $"{Entry.GetValueInt(true):00}", true, FormulaEvaluator.Precision) :
                   Language.GetText(Entry.GetValueString("", false), true, FormulaEvaluator.Precision);
        }

        if (pIdx < 0 || pIdx >= NodeCount)
            return string.Empty;

        return this.NodeAt(pIdx).GetString(this);
    }

    public void SetString(string pValue, int pIdx = -1, bool pSilent = false)
    {
        if (pIdx == -1)
        {
            // EnsureWritable may swap Entry for a writable one before the variables are resolved.
            EnsureWritable();
            CAssert.Check(Entry != MenuItem.DefaultEntry, "");
            ResolveVariables();
            Entry.SetValue(pValue);
            MenuManager.SetIniEntryValue(Entry, pValue, 0f);
            return;
        }

        CAssert.Check(Writable, "Trying to write a string to a read-only CCfg !");

        // Index -2 appends a node through NodeAt; an existing StringNode is updated in place, and
        // any other value is replaced.
        ScriptNode slot = this.NodeAt(pIdx);
        FormulaEvaluator.StringNode node = slot.Value as FormulaEvaluator.StringNode;
        if (node == null) slot.Value = new FormulaEvaluator.StringNode(pValue);
        else node.Text = pValue;
    }

    public void SetCodeText(string pCode, int pIdx)
    {
        CAssert.Check(Writable, "Trying to write a CodeText to a read-only CCfg !");
        CAssert.Check(pIdx != -1, "");

        ScriptNode slot = this.NodeAt(pIdx);
        FormulaEvaluator.TextNode node = slot.Value as FormulaEvaluator.TextNode;
        if (node == null) slot.Value = new FormulaEvaluator.TextNode(pCode);
        else node.Key = pCode;
    }

    public bool HasValue(int pIdx = -1)
    {
        if (pIdx == -1)
        {
            ResolveVariables();
            // For the entry, this is true only when HasValueChanged reports false; for a node, it
            // tells whether the value is text.
            return !Entry.HasValueChanged();
        }

        return NodeAt(pIdx).IsText();
    }

    public ScriptNode NodeAt(int pIndex)
    {
        if (pIndex == -2)
            return AddNode();

        // An out-of-range index asserts and falls back to Root, which is null while the context
        // has no nodes.
        if (pIndex < 0 || pIndex >= NodeCount)
        {
            CAssert.Check(false, "");
            return Root;
        }

        ScriptNode var = Root;
        for (; pIndex != 0; --pIndex)
            var = var.Next as ScriptNode;

        return var;
    }

    public void SetNumber(double pValue, int pIdx = -1)
    {
        if (pIdx == -1)
        {
            EnsureWritable();
            CAssert.Check(Entry != MenuItem.DefaultEntry, "");
            ResolveVariables();
            Entry.SetValue(pValue);
            MenuManager.SetIniEntryValue(Entry, null, (float)pValue);
            return;
        }

        CAssert.Check(Writable, "Trying to write to a read-only CCfg !");

        ScriptNode slot = this.NodeAt(pIdx);
        FormulaEvaluator.ConstantNode node = slot.Value as FormulaEvaluator.ConstantNode;
        if (node == null) slot.Value = new FormulaEvaluator.ConstantNode(pValue);
        else node.Number = pValue;
    }

    public void SetBool(bool cBoolean, int pIdx = -1)
    {
        SetNumber(cBoolean ? 1 : 0, pIdx);
    }

    public void EnsureWritable()
    {
        // A read-only context becomes writable on its first write, and unless its section is a
        // mod's, the entry is fetched again with write access; Writable stays true after that.
        if (!Writable)
        {
            Writable = true;
            if (!Entry.m_section.m_IsMod)
                Entry = GameSystem.GetOrCreateEntry(Entry.m_section.m_key, Entry.m_key, 0, Writable);
        }
    }

    public ScriptNode AddNode()
    {
        return ScriptNode.Create(this);
    }

    // if the array isn't big enough, must add new elements until it is
    public void EnsureNodes(int pMinSize)
    {
        while (NodeCount <= pMinSize) AddNode();
    }

    /// <summary>
    /// Offset -2 makes ParseInto take the whole line as the value, and index -2 appends a node for
    /// it.
    /// </summary>
    public int Parse(string pTheLine, MenuItem pItem, CMenu pMenu = null, int pIdx = -2)
    {
        return ParseInto(pTheLine, -2, pItem, pMenu, pIdx, false);
    }

    public int ParseInto(string pCode, int pOffsRead, MenuItem pItem, CMenu pMenu = null, int pIdx = -2,
        bool pReadFilename = false)
    {
        string str;
        // An offset of -1 or more reads one token, or a line when pReadFilename is set, from that
        // place; -2 uses pCode whole and is returned unchanged.
        if (pOffsRead >= -1)
        {
            int i = pOffsRead = GameUtils.SkipBlanks(pCode, pOffsRead);

            str = pReadFilename ? GameUtils.ReadLine(pCode, ref pOffsRead, false, '!', true) :
                GameUtils.ReadToken(pCode, ref pOffsRead, false, false);

            // An empty token that does not open with a quote, or one like "!abc", is not a value:
            // ParseOk turns false and the start offset is returned, so nothing counts as read.
            if ((str.Length == 0 && GameUtils.CharAt(pCode, i) != '\"') ||
                (str.Length > 1 && str[0] == '!' && GameUtils.ToLowerAscii(str[1]) >= 'a' && GameUtils.ToLowerAscii(str[1]) <= 'z'))
            {
                ParseOk = false;
                return i;
            }
        }
        else
        {
            str = pCode;
        }

        CAssert.Check(pIdx >= -2 && pIdx < NodeCount, "");
        // A fixed index is grown into with EnsureNodes; after NodeAt(-2) appends, pIdx is moved to
        // the new last index.
        if (pIdx != -2) EnsureNodes(pIdx);
        ScriptNode slot = this.NodeAt(pIdx);
        if (pIdx == -2) pIdx = NodeCount - 1;
        ParseOk = true;

        char first = GameUtils.CharAt(str, 0);

        if (first == '{')
        {
            slot.Value = FormulaEvaluator.BuildTree(str, null);
        }
        else if (first == '/')
        {
            str = GameUtils.ExpandPathPlus(str);

            if (str[0] == '{')
            {
                slot.Value = FormulaEvaluator.BuildTree(str, null);
            }
            else
            {
                // A '/' value that does not expand into a formula must be /section/entry:
                // "/Game/Speed" becomes an entry node, and any other number of parts warns and
                // stores 0.
                string[] sParams = GameUtils.SplitOn(str.Substring(1), '/');
                if (sParams.Length != 2)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: wrong format for '{0}' {1}\n", str,
                        MenuItem.DescribeLocation());
                    ParseOk = false;
                    slot.Value = new FormulaEvaluator.ConstantNode(0);
                }
                else
                {
                    slot.Value = new FormulaEvaluator.EntryNode(sParams, null);
                }
            }
        }
        else
        {
            if (first == '$' && str.IndexOf(' ') == -1)
            {
                int firstSpaceIdx;
                // A $ value with no space and a second '$' is rewritten before parsing: "$Foo$Bar"
                // becomes "Foo : $Bar".
                if ((firstSpaceIdx = str.IndexOf('$', 1)) >= 0)
                    str = str.Substring(1, firstSpaceIdx - 1) + " : " + str.Substring(firstSpaceIdx);
            }

            slot.Value = FormulaEvaluator.BuildTree(str, null);

        }
        return (pOffsRead);
    }
}
