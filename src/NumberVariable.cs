/// <summary>
/// TextVariable keeps its text in an IniFile entry, read and written through Value, and
/// NumberVariable holds a double. Both show their VariableBase Name, or "--null--" when it is null,
/// and ResetEntry and Reset clear each one's value.
/// </summary>
public class TextVariable : VariableBase
{
    public IniFile.CEntry Entry = new IniFile.CEntry();

    public string Value
    {
        get => Entry.GetValueString("", false);
        set => Entry.SetValue(value);
    }

    public override string ToString()
    {
        return Name ?? "--null--";
    }

    public void ResetEntry()
    {
        // Clears the entry's key, value and section; the variable's Name stays.
        Entry.Reset();
    }
}

public class NumberVariable : VariableBase
{
    public double Number;

    public override string ToString()
    {
        return Name ?? "--null--";
    }

    public void Reset()
    {
        Name = string.Empty;
        Number = 0;
    }
}

public class VariableBase
{
    public string Name;
}
