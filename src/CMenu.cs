/*
 * Parses a line-based menu script into items, fonts, variables and background settings, then
 * draws, enters, exits and searches those items. Load clears the menu and the static font and
 * numeric-variable pools, takes a MenuSlot from the shared Stack, and runs ParseScript.
 * ParseScript reads line by line, hands '#' directives to ParsePreprocessor and ParseIfBlock, and
 * dispatches every other first word as a global keyword. Items collect in a backward-linked chain
 * while parsing and become the Items array, in file order, only afterwards. Fonts, variables,
 * slots and 3D background layers are static, so every CMenu shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CMenu : ListNode
{
    /// <summary>
    /// Capacity of NumericPool. Once VariableCount reaches it, GetOrCreateVariable warns and
    /// returns null, so at most 256 numeric variables exist between two loads.
    /// </summary>
    public const int MaxVariables = 256;
    /// <summary>
    /// Length of the Fonts array that Load creates, and the cap the 'font' keyword checks. Fonts[0]
    /// holds the Default style that Load sets up.
    /// </summary>
    public const int MaxFonts = 32;
    /// <summary>
    /// Number of predefined text variables that LoadDefaults creates and of value entries in each
    /// MenuSlot. Load also resets EnterParam to this value.
    /// </summary>
    public const int StackSize = 5;
    /// <summary>
    /// ParseScript returns this in macro mode when the text ends without 'loopend'. The 'loopmacro'
    /// handler turns it into a warning and -1, which ends parsing.
    /// </summary>
    private const int LoopEndMissing = -2;

    /// <summary>
    /// Pool of value slots shared by all menus. LoadDefaults sizes it from the Menu/MaxStacked ini
    /// entry, 35 when absent, and AcquireStackSlot scans it circularly.
    /// </summary>
    public static MenuSlot[] Stack;
    /// <summary>
    /// Counts the items parsed by every menu. Each 'item' line increments it, and nothing in this
    /// class resets it.
    /// </summary>
    public static int ItemTotal;
    /// <summary>
    /// Compared with each menu's LastLoadStamp: a Reload only runs while the two differ, so
    /// changing this counter lets every menu reload once more.
    /// </summary>
    public static int LoadCounter;
    /// <summary>
    /// Path of the script file being parsed. ParseScript saves it on entry and restores it before
    /// returning 1, so after an include it points back at the including file.
    /// </summary>
    public static string CurrentPath;
    /// <summary>
    /// True while UpdateBackground3D has a 3D layer and the background camera switched on. Draw
    /// uses it to choose between 2D drawing and the 3D layers.
    /// </summary>
    public static bool Background3DActive;
    /// <summary>
    /// Index of the next 3D background layer that Draw will use. Each menu that draws its
    /// background through a layer advances it by one, and nothing in this class resets it.
    /// </summary>
    public static int Background3DIndex;
    /// <summary>
    /// Menu that last placed each 3D layer; LoadDefaults sizes it to the scene's layer count. Draw
    /// re-places a layer above 0 only when a different menu claims it.
    /// </summary>
    public static CMenu[] Background3DOwners;

    /// <summary>
    /// Where AcquireStackSlot starts and ends its circular scan. It is left on the slot just taken,
    /// so the next search starts there.
    /// </summary>
    private static int stackCursor = 0;
    /// <summary>
    /// Number of NumericPool entries handed out. Load sets it back to 0 before parsing.
    /// </summary>
    public static int VariableCount = 0;
    /// <summary>
    /// Number of Fonts entries in use. Load sets it to 1, so only the Default style exists when
    /// parsing starts.
    /// </summary>
    public static int FontCount = 0;
    /// <summary>
    /// Counts the text variables that GetOrCreateVariable creates. Load clears neither this count
    /// nor DollarByName, so text variables persist across menus.
    /// </summary>
    public static int DollarCount = 0;
    /// <summary>
    /// Preallocated numeric variables. GetOrCreateVariable hands them out in order, and Load resets
    /// them rather than reallocating them.
    /// </summary>
    public static NumberVariable[] NumericPool = ArrayExtensions.NewArray<NumberVariable>(MaxVariables, true);
    /// <summary>
    /// Holds the StackSize predefined text variables. LoadDefaults replaces its entries with the
    /// variables it defines, and MenuSlot copies their names as entry keys.
    /// </summary>
    public static TextVariable[] DollarPool = ArrayExtensions.NewArray<TextVariable>(StackSize, true);
    /// <summary>
    /// Numeric variables by lower-cased name. Lookups lower-case the query unless exactCase is
    /// passed.
    /// </summary>
    public static Dictionary<string, NumberVariable> NumericByName = new Dictionary<string, NumberVariable>();
    /// <summary>
    /// Text variables by lower-cased name, including the leading '$'.
    /// </summary>
    public static Dictionary<string, TextVariable> DollarByName = new Dictionary<string, TextVariable>();
    /// <summary>
    /// Text styles for the menu being loaded. They are created on the first Load with MaxFonts
    /// entries and cleared on every later Load.
    /// </summary>
    public static LoadedTextStyle[] Fonts = null;

    /// <summary>
    /// Scratch array that ColorFromUInt fills with the four byte channels before building a Color.
    /// </summary>
    private static readonly float[] colorParts = new float[4];
    /// <summary>
    /// Warning labels ParseRect uses when the rectangle is given as two corners.
    /// </summary>
    private static readonly string[] cornerNames = { "left x", "up y", "right x", "down y" };
    /// <summary>
    /// Warning labels ParseRect uses when the rectangle is given as position and size.
    /// </summary>
    private static readonly string[] rectNames = { "x", "y", "width", "height" };

    /// <summary>
    /// Set by Load from the file name. A Reload rebuilds the file name from it, and warnings quote
    /// it.
    /// </summary>
    public string MenuName;
    /// <summary>
    /// File of the top-level script, recorded only at depth 0. Together with SourceTime it lets an
    /// OnlyIfChanged load skip files that were not rewritten.
    /// </summary>
    public string SourcePath;
    /// <summary>
    /// Items in file order. It is null until Load builds it after parsing, so lookups made while
    /// parsing walk ItemChain instead.
    /// </summary>
    public MenuItem[] Items;
    /// <summary>
    /// Newest parsed item. Each item's PreviousItem points to the one parsed before it.
    /// </summary>
    public MenuItem ItemChain;
    /// <summary>
    /// Item whose selection OnEnter forces before the enter actions run. Load clears it.
    /// </summary>
    public MenuItem EnterItem;
    public MenuItem DefaultHelpItem;
    /// <summary>
    /// Tint passed with the background image to every draw. The 'background' keyword resets it to
    /// white before reading an optional hex colour.
    /// </summary>
    public Color BackgroundColor;
    /// <summary>
    /// Items parsed so far. During parsing it is also the index given to the next item.
    /// </summary>
    public int ItemCount;
    /// <summary>
    /// Index of the cursor item, kept equal to Slots[0].Index; SetSlotItem asserts this.
    /// </summary>
    public int SelectedItemIndex;
    public MusicCategory Music;
    public MenuOptions Options;
    /// <summary>
    /// LoadCounter value at the last Reload. While they match, a Reload returns immediately.
    /// </summary>
    public int LastLoadStamp;
    /// <summary>
    /// Reset to StackSize at the start of each Load and overwritten by 'menuenterparam'.
    /// </summary>
    public int EnterParam;
    /// <summary>
    /// Length of the top-level script text before comments are stripped.
    /// </summary>
    public int SourceLength;
    /// <summary>
    /// Height that GetHeight reports. A negative value makes GetHeight read the first entry of the
    /// stack slot instead, so a slot must be held then. Load resets it to 0.
    /// </summary>
    public float FixedHeight;
    /// <summary>
    /// Left and right bounds applied to GuiManager while this menu's items draw. 'shrinkto' sets
    /// them.
    /// </summary>
    public float ShrinkLeft;
    public float ShrinkRight;
    /// <summary>
    /// Set by 'selectsymbolscale'; defaults to 1.
    /// </summary>
    public float SymbolScale;
    /// <summary>
    /// Slot held between AcquireStackSlot and ReleaseStackSlot. Load holds it only while loading.
    /// </summary>
    public MenuSlot StackSlot;
    public DateTime SourceTime;
    /// <summary>
    /// Copy of the font named "Selected", when the script defines one. Unload releases it.
    /// </summary>
    public LoadedTextStyle SelectedFont;
    /// <summary>
    /// Image drawn behind the items. GetActiveBackground prefers GameBackground when that is set
    /// and hold mode is off.
    /// </summary>
    public Image Background;
    public Image GameBackground;
    /// <summary>
    /// Scene named by 'background #scene'. A forced OnExit loads it.
    /// </summary>
    public string ScenePath;
    /// <summary>
    /// True for '#none' and for plain image backgrounds unless a rectangle is given. Draw then
    /// marks the screen covered unless the image has the Transparent flag.
    /// </summary>
    public bool HidesBackground;
    /// <summary>
    /// Copy of the isSelected argument from the last Draw that reached an item.
    /// </summary>
    public bool IsActive;
    /// <summary>
    /// Area the background is drawn in. The 'background' keyword reads it or falls back to the full
    /// reference screen.
    /// </summary>
    public Rect BackgroundRect;
    // Indexed by ItemSlot: 0 the cursor item, 1 the item being processed, 2 the item under the
    // mouse, 3 the back handler, 4 the item pressed with the mouse, 5 the arrow-key target.
    public MenuItem[] Slots = new MenuItem[6];
    /// <summary>
    /// Menu passed as owner when the matching Slots entry was last set by SetSlotItem with update;
    /// a submenu gets its parent here.
    /// </summary>
    public CMenu[] SlotOwners = new CMenu[6];

    /// <summary>
    /// Flags for Load, also passed through ParseScript to AddItem. Reload re-reads the file named
    /// by MenuName once per LoadCounter value. KeepItems reuses the existing MenuItem objects
    /// instead of creating new ones. ReloadParents first reloads submenus, and OnlyIfChanged skips
    /// unchanged files.
    /// </summary>
    [Flags]
    public enum MenuLoadFlags : int
    {
        Reload = 1 << 0,
        KeepItems = 1 << 1,
        ReloadParents = 1 << 2,
        OnlyIfChanged = 1 << 3,

        /// <summary>
        /// Every flag except KeepItems.
        /// </summary>
        Mask = Reload | ReloadParents | OnlyIfChanged,
    }

    /// <summary>
    /// Per-menu options set by script keywords and by Load. Load starts from WideScreen or nothing,
    /// following MenuManager.DefaultWideScreen.
    /// </summary>
    [Flags]
    public enum MenuOptions : int
    {
        BlockRant = 1 << 0,
        Reserved = 1 << 1,
        AllowPreview = 1 << 2,
        RantPrevious = 1 << 3,
        CamNoRotation = 1 << 4,
        /// <summary>
        /// Set by several 'background' forms, by 'getfullversion' and by 'nogetfullversion'. While
        /// it is clear, a top-level parse ends by calling ParseGetFullVersion.
        /// </summary>
        BackgroundSet = 1 << 5,
        ForceRefresh = 1 << 6,
        Rounded = 1 << 7,
        GameBackgroundFlag = 1 << 8,
        RunGame = 1 << 9,
        OnlyMouseInput = 1 << 10,
        /// <summary>
        /// Raised while OnEnter runs, so a nested call on the same menu returns at once; cleared
        /// when the pass ends.
        /// </summary>
        Entered = 1 << 11,
        SilentMode = 1 << 12,
        Unused = 1 << 13,
        WideScreen = 1 << 14,
        FitScreen = 1 << 15,
        /// <summary>
        /// Set by ParseScript when an encrypted script is missing or the text starts with one of
        /// two marker strings; nothing of that script is parsed.
        /// </summary>
        TrialLimited = 1 << 16,
        /// <summary>
        /// Set by 'background #3d'. UpdateBackground3D and Draw then show the background on a 3D
        /// layer.
        /// </summary>
        Background3D = 1 << 17,
        /// <summary>
        /// Set when a background image is given with no rectangle, so BackgroundRect covers the
        /// reference screen. Draw uses it to choose the full view rectangle for game backgrounds.
        /// </summary>
        BackgroundSpecified = 1 << 18,
        Extra = 1 << 19,
    }

    /// <summary>
    /// Sizes Background3DOwners, creates the predefined text variables and then the slot stack.
    /// MenuSlot copies DollarPool names in its constructor, so the variables come before the Stack
    /// array.
    /// </summary>
    public void LoadDefaults()
    {
        Background3DOwners = new CMenu[GameSystem.m_pCurrent.m_Background3D.Length];

        for (int i = 0; i < StackSize; ++i)
        {
            // Builds a definition line such as "$1 0" for i = 0, up to "$5 0" for i = 4.
            // GetOrCreateVariable then creates text variable "$1" with value "0".
            string text = $"${(char)('1' + i)} 0";
            int idx = 0;
            // idx starts at 0 for each line, since GetOrCreateVariable reads the name from there.
            DollarPool[i] = GetOrCreateVariable(text, ref idx) as TextVariable;
        }

        Stack = ArrayExtensions.NewArray<MenuSlot>(GameUtils.IniConfig.GetInt("Menu", "MaxStacked", 35, true), false);
    }

    /// <summary>
    /// Keeps the current slot while this menu still owns it. Otherwise it scans the stack
    /// circularly from stackCursor for a slot with no owner, or one whose owner has no Previous or
    /// Next, is not the active menu and was last used two or more frames ago. Example: at frame 100
    /// a slot stamped 98 can be taken, one stamped 99 cannot.
    /// </summary>
    public void AcquireStackSlot()
    {
        if (StackSlot == null || StackSlot.Owner != this)
        {
            int start = stackCursor;
            bool found = false;
            MenuSlot slot;
            do
            {
                slot = Stack[stackCursor];
                if (slot.Owner == null)
                {
                    found = true;
                    break;
                }
                if (slot.Owner.Previous == null && slot.Owner.Next == null && slot.Owner != MenuManager.ActiveMenu && slot.LastUsedFrame < GameSystem.m_NbFrame - 1L)
                {
                    found = true;
                    break;
                }
                if (++stackCursor >= Stack.Length)
                    stackCursor = 0;
            }
            while (stackCursor != start);

            // After a full lap with nothing free, slot holds the last one examined, the one just
            // before where the scan began. It is taken from its owner anyway once the error is
            // logged.
            if (!found)
            {
                Debug.LogErrorFormat("Error: not enough /Menu/MaxStacked ! (Current = {0})\n", Stack.Length);
            }
            StackSlot = slot;
        }

        // Owner and frame are stamped even when the slot was kept, so a slot in use never looks
        // old enough to reclaim.
        StackSlot.Owner = this;
        StackSlot.LastUsedFrame = GameSystem.m_NbFrame;
    }

    /// <summary>
    /// Frees the slot for other menus. StackSlot is null afterwards, so GetHeight with a negative
    /// FixedHeight needs the slot acquired again first.
    /// </summary>
    public void ReleaseStackSlot()
    {
        StackSlot.Owner = null;
        StackSlot = null;
    }

    public override string ToString()
    {
        return MenuName ?? "--null--";
    }

    /// <summary>
    /// ShrinkRight starts at the reference width. Draw treats this, together with ShrinkLeft 0, as
    /// no shrink at all.
    /// </summary>
    public CMenu()
    {
        Background = GameBackground = null;
        DefaultHelpItem = null;
        ShrinkLeft = 0f;
        ShrinkRight = GuiManager.LayoutConstants.ReferenceWidth;
        SymbolScale = 1f;

        LastLoadStamp = 0;
    }

    /// <summary>
    /// Only releases items and images; the script is not parsed again until Load runs.
    /// </summary>
    public void Refresh()
    {
        Unload();
    }

    /// <summary>
    /// FitScreen is tested first, so it wins if both bits were set. The screen keywords keep the
    /// two exclusive.
    /// </summary>
    public ScreenMode GetScreenMode()
    {
        if ((Options & MenuOptions.FitScreen) != 0)
            return ScreenMode.Mode02;

        if ((Options & MenuOptions.WideScreen) != 0)
            return ScreenMode.Mode01;

        return ScreenMode.Mode00;
    }

    /// <summary>
    /// Reads a name at index and returns the variable it names. A custom item from MenuManager
    /// comes first, then a text variable for names starting with '$', otherwise the next free
    /// NumericPool entry. Text variables also read the following token as their value, while
    /// numeric ones leave the value to the caller. Names are registered lower-cased with
    /// Dictionary.Add, so callers check FindVariable first.
    /// </summary>
    public VariableBase GetOrCreateVariable(string text, ref int index)
    {
        // index is passed by reference, so a custom item may consume text from the line.
        NumberVariable item = MenuManager.Instance.GetCustomItem(this, text, ref index);
        if (item != null)
            return item;

        string name = GameUtils.ReadToken(text, ref index, true, false);
        // An empty name gives a warning that refers to 'def', the keyword ParseVariableCommand
        // serves.
        if (name.Length == 0)
        {
            Debug.LogWarningFormat("Warning: no name specified after keyword 'def' in menu '{0}'\n", MenuName);

            return null;
        }

        // An existing text variable is reused and its value overwritten; a new one is registered
        // and counted.
        if (name[0] == '$')
        {
            TextVariable variable = FindDollarVariable(name);
            if (variable == null)
            {
                variable = new TextVariable() { Name = name };
                // Entry keeps the name as written, while the dictionary key is lower-cased.
                variable.Entry.m_key = variable.Name;

                DollarByName.Add(name.ToLowerInvariant(), variable);
                DollarCount++;
            }

            // Value and original value both take the next token, which is empty when the line ends
            // after the name.
            variable.Value = variable.Entry.m_origStrValue = GameUtils.ReadToken(text, ref index, true, false);

            return variable;
        }

        // At 256 variables the next definition warns, fails the assertion check and returns null;
        // VariableCount does not advance.
        if (VariableCount >= MaxVariables)
        {
            Debug.LogWarningFormat(
                "Warning: too much InitVariables defined in menu '{0}' (Max = {1:D})\n",
                MenuName, MaxVariables
            );
            CAssert.Check(false, "");

            return null;
        }

        // Pool entries are reused in order; Load cleared their old state with Reset.
        item = NumericPool[VariableCount++];
        item.Name = name;

        NumericByName.Add(name.ToLowerInvariant(), item);

        return item;
    }

    /// <summary>
    /// exactCase skips lower-casing. Keys are stored lower-cased, so such a lookup only matches
    /// names written in lower case.
    /// </summary>
    public static TextVariable FindDollarVariable(string text, bool exactCase = false)
    {
        if (exactCase == false)
            text = text.ToLowerInvariant();

        TextVariable variable;
        if (DollarByName.TryGetValue(text, out variable))
            return variable;

        return null;
    }

    /// <summary>
    /// Same lookup for numeric variables, with the same case rule.
    /// </summary>
    public static NumberVariable FindNumericVariable(string text, bool exactCase = false)
    {
        if (exactCase == false)
            text = text.ToLowerInvariant();

        NumberVariable variable;
        if (NumericByName.TryGetValue(text, out variable))
            return variable;

        return null;
    }

    /// <summary>
    /// Text variables are checked before numeric ones, so a name present in both dictionaries
    /// resolves to the text variable.
    /// </summary>
    public static VariableBase FindVariable(string text)
    {
        text = text.ToLowerInvariant();
        TextVariable predefined;
        if (DollarByName.TryGetValue(text, out predefined))
            return predefined;

        NumberVariable user;
        if (NumericByName.TryGetValue(text, out user))
            return user;

        return null;
    }

    /// <summary>
    /// Empty text gives 0 without evaluation. Otherwise the text goes through
    /// GameUtils.ExpandPathPlus and FormulaEvaluator, so a token can be an expression as well as a
    /// number.
    /// </summary>
    public double ParseDouble(string text)
    {
        if (text.Length == 0)
            return 0.0;

        return FormulaEvaluator.EvaluateExpression(GameUtils.ExpandPathPlus(text), null);
    }

    /// <summary>
    /// Same as ParseDouble, narrowed to float.
    /// </summary>
    public float ParseFloat(string text)
    {
        if (text.Length == 0)
            return 0.0f;

        return (float)FormulaEvaluator.EvaluateExpression(GameUtils.ExpandPathPlus(text), null);
    }

    /// <summary>
    /// Evaluates the text as an expression and unpacks the integer result with ColorFromUInt.
    /// </summary>
    public static Color ParseColorNumber(string text)
    {
        return ColorFromUInt((uint)FormulaEvaluator.EvaluateExpression(text, null));
    }

    /// <summary>
    /// Accepts hex text, or the literal "0" for transparent black; anything else logs a warning and
    /// falls back to opaque white. "0" ends up as (0, 0, 0, 0) whether or not the hex parser
    /// accepts it, because ColorFromUInt(0) gives the same.
    /// </summary>
    public static Color ParseHexColor(string text)
    {
        if (GameUtils.TryParseHexUInt(text, out uint value, true))
        {
            return ColorFromUInt(value);
        }

        if (text == "0")
        {
            return new Color(0.0f, 0.0f, 0.0f, 0.0f);
        }

        Debug.LogWarningFormat("Warning: {0} isn't a Hex color{1}", text, MenuItem.DescribeLocation());

        return Color.white;
    }

    /// <summary>
    /// Takes bytes from low to high as blue, green, red and alpha. Example: 0x80FF0000 gives parts
    /// 0, 0, 1 and 128 / 255 ≈ 0.502, so the Color is red with alpha about 0.5.
    /// </summary>
    public static Color ColorFromUInt(uint value)
    {
        for (int i = 0; i < 4; i++)
        {
            colorParts[i] = (value & 0xff) / 255f;
            value >>= 8;
        }
        return new Color(colorParts[2], colorParts[1], colorParts[0], colorParts[3]);
    }

    /// <summary>
    /// Linear search over the fonts in use, ignoring case; null when none matches.
    /// </summary>
    public LoadedTextStyle FindFont(string name)
    {
        for (int i = 0; i < FontCount; i++)
        {
            if (Fonts[i].Key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return Fonts[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Reads up to four values into rect in the order x, y, third, fourth, and returns the index
    /// after the last token read. In corner mode (sizeMode false) the third and fourth values are
    /// the right and bottom edges and are turned into a size. "10 20 110 70" gives x 10, y 20,
    /// width 100, height 50.
    /// </summary>
    public int ParseRect(string text, int index, ref Rect rect, string keyword, string source, bool sizeMode = true)
    {
        for (int i = 0; i < 4; i++)
        {
            var token = GameUtils.ReadToken(text, ref index, true, false);
            if (token.Length == 0)
            {
                Debug.LogWarningFormat(
                    "Warning: no '{0}' specified for rectangle after '{1}' in '{2}'\n",
                    (sizeMode ? rectNames : cornerNames)[i],
                    keyword,
                    source
                );
                // Reading stops at the first missing value, and the later fields keep what rect
                // held before. In corner mode the subtraction below still runs.
                break;
            }

            // Each value goes through ParseFloat, so expressions and variables are allowed.
            var value = ParseFloat(token);
            switch (i)
            {
                case 0:
                    rect.x = value;
                    break;
                case 1:
                    rect.y = value;
                    break;
                case 2:
                    rect.width = value;
                    break;
                case 3:
                    rect.height = value;
                    break;
            }
        }

        if (sizeMode == false)
        {
            rect.width -= rect.x;
            rect.height -= rect.y;
        }

        return index;
    }

    /// <summary>
    /// Def creates missing variables; Add needs an existing one. A text variable only takes a new
    /// value by Def when it already existed, which is when index was moved to valueStart.
    /// </summary>
    public int ParseVariableCommand(string text, int index = 0, bool isAdd = false)
    {
        // The name is peeked through a copy of index, so that for a new variable
        // GetOrCreateVariable can read the name again from the original position.
        int valueStart = index;
        string name = GameUtils.ReadToken(text, ref valueStart, true, false);

        // Any existing variable, text or numeric, is reused; only Def creates one.
        VariableBase variable = FindVariable(name);
        if (variable == null && isAdd == false)
        {
            variable = GetOrCreateVariable(text, ref index);
        }
        else
        {
            // For an existing variable, or for Add, parsing continues after the name.
            index = valueStart;
        }

        // Def only gets here when GetOrCreateVariable failed and has already warned. Add warns
        // here about a missing or unknown name.
        if (variable == null)
        {
            if (isAdd == true)
            {
                if (name.Length == 0)
                {
                    Debug.LogWarningFormat("Warning: no Variable specified after 'Add' {0}\n", MenuItem.DescribeLocation());
                }
                else
                {
                    Debug.LogWarningFormat("Warning: Variable '{0}' is not defined (in 'Add' {1})\n", name, MenuItem.DescribeLocation());
                }
            }
            return index;
        }

        if (variable is TextVariable textVariable)
        {
            if (isAdd == false && index == valueStart)
            {
                name = GameUtils.ReadToken(text, ref index, true, false);
                // Existing text variables are updated through Entry.SetValue, while creation wrote
                // Value and the original value directly.
                textVariable.Entry.SetValue(name);
            }

            return index;
        }

        // Numeric path: the value starts after any blanks, and valueStart marks it so an
        // expression can run from there to the end of the line.
        index = GameUtils.SkipBlanks(text, index);
        valueStart = index;
        string value = GameUtils.ReadToken(text, ref index, false, false);
        if (value.Length == 0)
        {
            Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Add {0}' {1}\n", variable.Name, MenuItem.DescribeLocation());
        }

        // A second token decides the form. If it starts with a letter, digit or '-' and more text
        // follows on the line, or starts with any other character, the whole rest of the line is
        // one expression. If it is the last token it is a factor. Examples: "speed 2 3" gives 6,
        // "speed 2 + 3" evaluates "2 + 3" to 5, and "speed 2 3 4" evaluates "2 3 4".
        string factor = GameUtils.ReadToken(text, ref index, true, false);
        bool isExpression = false;
        if (factor.Length > 0)
        {
            char first = factor[0];
            if ((first >= 'a' && first <= 'z') || (first >= 'A' && first <= 'Z') || (first >= '0' && first <= '9') || first == '-')
            {
                index = GameUtils.SkipBlanks(text, index);
                char next = GameUtils.CharAt(text, index);
                if (next != '\r' && next != '\n' && next != '\0')
                {
                    isExpression = true;
                }
            }
            else
            {
                isExpression = true;
            }
        }

        double result;
        if (isExpression == false)
        {
            result = ParseDouble(value);
            if (factor.Length > 0)
            {
                result *= ParseDouble(factor);
            }
        }
        else
        {
            // The expression ends at the line break, leaving out a preceding '\r', or at the end
            // of text when no line break follows.
            index = text.IndexOf('\n', index);
            if (index < 0)
            {
                index = text.Length;
            }
            else if (text[index - 1] == '\r')
            {
                index--;
            }

            result = FormulaEvaluator.EvaluateExpression(text.Substring(valueStart, index - valueStart), null);
        }

        // Anything that is not a TextVariable at this point is treated as a NumberVariable.
        NumberVariable number = variable as NumberVariable;
        if (isAdd == true)
        {
            // Add accumulates onto the current number; Def replaces it.
            number.Number += result;
        }
        else
        {
            number.Number = result;
        }

        return index;
    }

    /// <summary>
    /// Reads padding values until ReadToken returns nothing, in the order left, bottom, right, top.
    /// "." keeps a side but still takes its position, and values past the fourth are consumed and
    /// ignored. Missing sides copy others: one value sets all four, two give right = left and top =
    /// bottom, three give top = bottom. Example: "Pad 4 2" gives left 4, bottom 2, right 4, top 2.
    /// </summary>
    public int ParsePadding(string text, int index, TextStyle style, string fontName)
    {
        int count = 0;

        while (true)
        {
            // tokenEnd is a copy, so index only moves past tokens that exist.
            int tokenEnd = index;
            string token = GameUtils.ReadToken(text, ref tokenEnd, true, false);
            if (token.Length == 0)
                break;

            index = tokenEnd;
            count++;
            if (token != ".")
            {
                var value = ParseFloat(token);
                switch (count)
                {
                    case 1:
                        style.Padding.Left = value;
                        break;
                    case 2:
                        style.Padding.Bottom = value;
                        break;
                    case 3:
                        style.Padding.Right = value;
                        break;
                    case 4:
                        style.Padding.Top = value;
                        break;
                }
            }
        }

        if (count > 0)
        {
            if (count < 2)
            {
                style.Padding.Bottom = style.Padding.Left;
            }

            if (count < 3)
            {
                style.Padding.Right = style.Padding.Left;
            }

            if (count < 4)
            {
                style.Padding.Top = style.Padding.Bottom;
            }
        }
        else
        {
            Debug.LogWarningFormat("Warning: no padding value specified after 'Pad' for '{0}' in menu '{1}'\n", fontName, MenuName);
        }

        return index;
    }

    /// <summary>
    /// Acts only in trial mode when 'nevergetfullversion' has not been seen. It includes
    /// GetFullVersion.def from the folder of path, one level deeper and limited to 10 levels. Then,
    /// when source is given and another token follows on its line, it adds an item positioned from
    /// that text with zero content size. It returns index, unchanged outside trial mode.
    /// </summary>
    public int ParseGetFullVersion(MenuLoadFlags flags, string path, int depth = 0, string source = null, int index = 0)
    {
        if (GameSystem.m_Trial && MenuManager.ReservedFlagD == false)
        {
            if (depth < 10)
            {
                string includePath = ModFile.ReplaceFileName(path, "GetFullVersion.def");
                if (ParseScript(includePath, depth + 1, false, 0, 0) == 0)
                {
                    Debug.LogWarningFormat(
                        "Warning: can't open include file '{0}' in menu '{1}' ?!?\n",
                        includePath, MenuName
                    );
                }
            }
            else
            {
                Debug.LogWarning("Warning: too much include file depth !! (Max = 10)\n");
            }

            // The token read for this test moves index, and ParsePosition continues from after it.
            if (source != null && GameUtils.ReadToken(source, ref index, true, false).Length != 0)
            {
                // The item goes through AddItem with the caller's flags, so under KeepItems it
                // reuses the next existing item. ItemCount does not advance here.
                MenuItem item = AddItem(flags);
                item.ParsePosition(source, ref index, this, false, "GetFullVersion");
                item.Display.ContentSize = Vector2.zero;
                item.FinishDisplay(true);
            }
        }

        return index;
    }

    /// <summary>
    /// A negative FixedHeight selects the first value of the held stack slot; otherwise the fixed
    /// value is returned.
    /// </summary>
    public float GetHeight()
    {
        if (FixedHeight < 0f)
        {
            return StackSlot.Entries[0].GetValueFloat();
        }
        return FixedHeight;
    }

    /// <summary>
    /// Without KeepItems a new item is pushed onto ItemChain, newest first. With KeepItems the item
    /// at ItemCount in the existing Items array is reset and reused, so the script must define no
    /// more items than the array holds. Load asserts afterwards that the count is unchanged.
    /// </summary>
    public MenuItem AddItem(MenuLoadFlags flags)
    {
        MenuItem item;
        if ((flags & MenuLoadFlags.KeepItems) == 0)
        {
            item = new MenuItem(this)
            {
                PreviousItem = ItemChain
            };
            ItemChain = item;

            item.AddActionList(3);
        }
        else
        {
            item = Items[ItemCount];
            item.ResetItem();
        }

        return item;
    }

    /// <summary>
    /// Evaluates the condition after '#if', '#ifnot', '#elif' or '#elifnot'. With two values it
    /// holds when they are equal, with one when it is not zero, and negate inverts it. When it
    /// holds, nextLine is returned and the following lines are parsed; otherwise parsing resumes
    /// after the next line that starts with '#'. Examples: "#if 3 3" holds, "#ifnot 0" holds, "#if
    /// 1 2" skips.
    /// </summary>
    public int ParseIfBlock(string text, ref int index, int nextLine, bool negate = false)
    {
        string token = GameUtils.ReadToken(text, ref index, true, false);
        float left = ParseFloat(token);
        token = GameUtils.ReadToken(text, ref index, true, false);
        bool skip;
        if (token.Length > 0)
        {
            float right = ParseFloat(token);
            skip = (left != right) ^ negate;
        }
        else
        {
            skip = (left == 0f) ^ negate;
        }

        if (skip)
        {
            // Only the first '#' line after the condition is examined, so a skipped branch must
            // not contain other directives. Anything but '#else', '#endif', '#elif' or '#elifnot'
            // there gives a warning and -1, which ends the parse.
            int next = text.IndexOf("\n#", index);
            if (next >= 0)
            {
                index = next + 1;
                token = GameUtils.ReadTokenLower(text, ref index, true, false);
                if (token == "#endif" || token == "#else")
                {
                    // Returns the start of the line after '#else' or '#endif', so an '#else'
                    // branch gets parsed.
                    return GameUtils.NextLineStart(text, next + 1);
                }

                if (token == "#elif")
                {
                    // '#elif' and '#elifnot' evaluate their own condition, read from after the
                    // directive.
                    return ParseIfBlock(text, ref index, nextLine, false);
                }

                if (token == "#elifnot")
                {
                    return ParseIfBlock(text, ref index, nextLine, true);
                }

                Debug.LogWarningFormat("Warning: Unknown preprocessor command{0}", MenuItem.DescribeLocation());
                return -1;
            }

            // Without any later '#' line, the warning is logged and parsing continues with the
            // line after the condition.
            Debug.LogWarningFormat("No #endif found {0}", MenuItem.DescribeLocation());
        }

        return nextLine;
    }

    /// <summary>
    /// Reads the first word of a line in lower case. It returns null for a directive it handled,
    /// after moving nextLine wherever lines must be skipped. Otherwise it returns the word, empty
    /// for a blank line, for ParseScript to dispatch.
    /// </summary>
    public string ParsePreprocessor(string text, ref int index, ref int nextLine)
    {
        string token = GameUtils.ReadTokenLower(text, ref index, true, false);
        if (token == "#if")
        {
            nextLine = ParseIfBlock(text, ref index, nextLine, false);
            return null;
        }

        if (token == "#ifnot")
        {
            nextLine = ParseIfBlock(text, ref index, nextLine, true);
            return null;
        }

        if (token == "#else" || token == "#elif" || token == "#elifnot")
        {
            // Reached only when a branch before was taken: everything up to #endif is skipped, and
            // the +1 points past the newline so the #endif line itself is read next and ignored.
            nextLine = text.IndexOf("\n#endif", index);
            if (nextLine >= 0)
            {
                nextLine++;
                return null;
            }

            // nextLine stays at -1 from IndexOf, which ends the parse loop.
            Debug.LogWarningFormat("Warning: no '#endif' after '#else' in menu {0}", MenuName);
            return null;
        }

        // '#endif' closes a taken branch and needs no action.
        if (token == "#endif")
            return null;

        return token;
    }

    /// <summary>
    /// Parses one script. Unless isMacro is set, path names a file that is looked up in the script
    /// folder and then the root folder, comments are stripped, and the result is 1 when loaded or 0
    /// when the file is missing. With isMacro, path is itself the text and parsing starts at start.
    /// 'include' and 'loopmacro' call back in with depth + 1.
    /// </summary>
    public int ParseScript(string path, int depth = 0, bool isMacro = false, MenuLoadFlags flags = 0, int start = 0)
    {
        string text = null;
        string savedPath = CurrentPath;
        if (isMacro == false)
        {
            string filePath = string.Empty;

            // There are two attempts: ScriptMenuPath, or MenuRootPath when it is null, then
            // MenuRootPath. The second is skipped when ScriptMenuPath is null, because the first
            // already used the root. Only the file name of path is kept.
            for (int i = 0; i < 2; i++)
            {
                if (i != 0)
                {
                    if (MenuManager.ScriptMenuPath == null)
                        break;

                    filePath = MenuManager.MenuRootPath;
                }
                else
                {
                    filePath = MenuManager.ScriptMenuPath ?? MenuManager.MenuRootPath;
                }

                filePath += ModFile.GetFileNameOnly(path);

                text = ModFile.ReadEncryptedText(filePath, false);
                // With encrypted data, a missing file ends the search after the first attempt.
                if (ModFile.IsEncrypted && text == null)
                {
                    break;
                }

                if (text != null)
                {
                    // path becomes the file found, and 'include' later locates files relative to
                    // it.
                    path = filePath;
                    break;
                }
            }

            // A missing encrypted file, or text beginning with either of the two marker strings,
            // marks the menu TrialLimited and counts as loaded without parsing anything.
            if ((ModFile.IsEncrypted && text == null) ||
                (text != null && (GameUtils.StartsWithAt(text, "TooDc", 0) || GameUtils.StartsWithAt(text, "TooDCeX", 0))))
            {
                Options |= MenuOptions.TrialLimited;
                return 1;
            }

            if (text == null)
            {
                // 0 tells the caller the file could not be opened; callers log their own warning.
                return 0;
            }

            // Only the top-level file is recorded, for the OnlyIfChanged check in Load.
            if (depth == 0)
            {
                SourcePath = ModFile.LastLoadedPath;
                SourceTime = ModFile.LastAccessTime;
                SourceLength = text.Length;
            }

            text = GameUtils.StripComments(text, true, true, true, false);
            // A script that is empty after stripping comments counts as loaded.
            if (text.Length == 0)
            {
                return 1;
            }

            // Makes this menu current for MenuItem and clears its current item before lines are
            // parsed.
            MenuItem.CurrentMenu = this;
            MenuItem.CurrentItem = null;

            CurrentPath = path;
        }
        else
        {
            // In macro mode no file is read, and CurrentPath, CurrentMenu and the source record
            // stay unchanged.
            text = path;
        }

        // idxLine holds the start of the next line. Handlers that consume several lines or skip
        // lines move it.
        int idxLine = start;
        while (true)
        {
            int pos = idxLine;
            idxLine = GameUtils.NextLineStart(text, pos);
            // A negative line start ends the loop; handlers set -1 to stop parsing.
            if (pos < 0)
                break;

            string key = ParsePreprocessor(text, ref pos, ref idxLine);
            if (key == null)
            {
                // Directive lines are not dispatched.
                continue;
            }

            // Blank lines give an empty word and are skipped.
            if (key.Length != 0)
            {
                if (key == "include")
                {
                    if (depth < 10)
                    {
                        key = GameUtils.ReadToken(text, ref pos, true, false);
                        if (key.Length > 0)
                        {
                            // path is replaced by the included file's path, so later includes and
                            // 'getfullversion' in this file resolve against the last included
                            // file.
                            path = ModFile.ReplaceFileName(path, key);

                            // Includes share this menu and its flags; 0 means the file was not
                            // found.
                            if (ParseScript(path, depth + 1, false, flags, 0) == 0)
                            {
                                Debug.LogWarningFormat(
                                    "Warning: can't open include file '{0}' in menu '{1}' ?!?\n",
                                    path,
                                    MenuName
                                );
                            }
                        }
                        else
                        {
                            Debug.LogWarningFormat(
                                "Warning: no file name specified after Include in menu '{0}' ?!?\n",
                                MenuName
                            );
                        }
                    }
                    else
                    {
                        Debug.LogWarning("Warning: too much include file depth !! (Max = 10)\n");
                        CAssert.Check(false, "");
                    }
                }
                else if (key == "break")
                {
                    // 'break' only logs its location.
                    Debug.LogWarningFormat("Break from '{0}'{1} [For Debugging]\n", key, MenuItem.DescribeLocation());
                }
                else if (key == "def")
                {
                    // 'def' and 'add' continue the line from the index ParseVariableCommand
                    // returns.
                    pos = ParseVariableCommand(text, pos, false);
                }
                else if (key == "add")
                {
                    pos = ParseVariableCommand(text, pos, true);
                }
                else if (key == "rungame")
                {
                    Options |= MenuOptions.RunGame;
                }
                else if (key == "onlyinputfrommouse")
                {
                    Options |= MenuOptions.OnlyMouseInput;
                }
                else if (key == "defaultfontjustifies")
                {
                    MenuManager.DefaultFontJustifies = true;
                }
                else if (key == "nevergetfullversion")
                {
                    MenuManager.ReservedFlagD = true;
                }
                else if (key == "background")
                {
                    // Each 'background' line first releases both images and clears the scene,
                    // replacing what an earlier one set.
                    if (Background != null)
                    {
                        Background.Release();
                        Background = null;
                    }

                    if (GameBackground != null)
                    {
                        GameBackground.Release();
                        GameBackground = null;
                    }

                    ScenePath = null;

                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    string lowerKey = key.ToLower();
                    // The colour returns to white, so a line without a colour draws the image
                    // untinted.
                    BackgroundColor = Color.white;

                    // '#3d' and '#scene <path>' are prefixes; the token after them is then read as
                    // the background kind.
                    if (lowerKey == "#3d")
                    {
                        Options |= MenuOptions.Background3D;
                        key = GameUtils.ReadToken(text, ref pos, true, false);
                        lowerKey = key.ToLower();
                    }
                    else if (lowerKey == "#scene")
                    {
                        ScenePath = GameUtils.ReadToken(text, ref pos, true, false);
                        key = GameUtils.ReadToken(text, ref pos, true, false);
                        lowerKey = key.ToLower();
                    }

                    if (key.Length > 0)
                    {
                        bool hasImage = false;
                        bool isGame = false;
                        // '#previousmenu' keeps the menu behind visible without an image. '#game'
                        // keeps it visible and may name an image, '#none' hides it without an
                        // image, and any other word is an image name that hides it.
                        if (lowerKey == "#previousmenu")
                        {
                            HidesBackground = false;
                            Options |= MenuOptions.BackgroundSet;
                        }
                        else if (lowerKey == "#game")
                        {
                            HidesBackground = false;
                            Options |= MenuOptions.BackgroundSet | MenuOptions.GameBackgroundFlag;
                            isGame = true;
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                            hasImage = key.Length != 0;
                        }
                        else if (lowerKey == "#none")
                        {
                            HidesBackground = true;
                        }
                        else
                        {
                            HidesBackground = true;
                            hasImage = true;
                        }

                        // After an image name come an optional rectangle, hex colour and
                        // 'Rounded', then for '#game' a second image; "." skips any of them. The
                        // first token is peeked, so "." can be consumed without touching
                        // BackgroundRect.
                        if (hasImage)
                        {
                            string imageName = key;
                            int peekPos = pos;
                            key = GameUtils.ReadToken(text, ref peekPos, true, false);
                            if (key.Length > 0)
                            {
                                Options |= MenuOptions.BackgroundSet;
                                if (key != ".")
                                {
                                    // A given rectangle sets HidesBackground to false, so a
                                    // partial-screen image leaves the menu behind visible.
                                    pos = ParseRect(text, pos, ref BackgroundRect, "Background", MenuName, true);
                                    HidesBackground = false;
                                }
                                else
                                {
                                    pos = peekPos;
                                }

                                // Colour, option and game image are read only when a rectangle or
                                // "." came before them.
                                key = GameUtils.ReadToken(text, ref pos, true, false);
                                if (key.Length > 0)
                                {
                                    if (key != ".")
                                    {
                                        BackgroundColor = ParseHexColor(key);
                                    }

                                    key = GameUtils.ReadToken(text, ref pos, true, false);
                                    if (key.Length > 0)
                                    {
                                        if (key != ".")
                                        {
                                            if (key.Equals("Rounded", StringComparison.OrdinalIgnoreCase))
                                            {
                                                Options |= MenuOptions.Rounded;
                                            }
                                            else
                                            {
                                                Debug.LogWarningFormat(
                                                    "Warning: unknown parameter '{0}' specified after 'Background' in menu '{1}'\n",
                                                    key, MenuName
                                                );
                                            }
                                        }

                                        if (isGame)
                                        {
                                            key = GameUtils.ReadToken(text, ref pos, true, false);
                                            if (key.Length > 0)
                                            {
                                                // For '#game' the last token names a second image,
                                                // which GetActiveBackground prefers outside hold
                                                // mode.
                                                GameBackground = Image.GetOrCreate(key, true, false);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With no rectangle the image spans the reference screen, or is
                                // 960 wide unless WideScreen is already set. 'widescreen' must
                                // therefore come earlier in the script to affect this.
                                BackgroundRect = new Rect(
                                    0f,
                                    0f,
                                    (Options & MenuOptions.WideScreen) != 0 ? GuiManager.LayoutConstants.ReferenceWidth : 960f,
                                    GuiManager.LayoutConstants.ReferenceHeight
                                );
                                Options |= MenuOptions.BackgroundSpecified;
                                // Except for '#game', a full-screen image hides what is behind.
                                if (isGame == false)
                                {
                                    HidesBackground = true;
                                }
                            }

                            // An image name of "." sets only the other parts.
                            if (imageName != ".")
                            {
                                Background = Image.GetOrCreate(imageName, true, (Options & MenuOptions.Background3D) != 0);
                            }

                            // Images with a round size turn on Rounded even without the keyword.
                            if ((Background != null && Background.HasRoundSize()) ||
                                (GameBackground != null && GameBackground.HasRoundSize()))
                            {
                                Options |= MenuOptions.Rounded;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarningFormat(
                            "Warning: nothing specified after 'Background' in menu '{0}'\n",
                            MenuName
                        );
                    }
                }
                else if (key == "cursorzone")
                {
                    // Reads corner form into the shared MenuManager.CursorZone, which Draw also
                    // uses to offset tooltips.
                    pos = ParseRect(text, pos, ref MenuManager.CursorZone, key, MenuName, false);
                }
                else if (key == "imageselected")
                {
                    // ImageSelected is global: once set, later menus only warn.
                    if (MenuManager.SelectedImage != null)
                    {
                        Debug.LogWarningFormat(
                            "Warning: 'ImageSelected' globally specified more than 1 time (from menu '{0}')\n",
                            MenuName
                        );
                    }
                    else
                    {
                        key = GameUtils.ReadToken(text, ref pos, true, false);
                        MenuManager.SelectedImage = Image.GetOrCreate(key, true, false);
                    }
                }
                else if (key == "item")
                {
                    // Each item starts from the Default font state, that font's image when
                    // FontPath is not empty, and the label token. ParseItem then reads the rest.
                    MenuItem item = AddItem(flags);
                    item.Index = ItemCount;
                    item.Display.DefaultState.CopyFrom(Fonts[0]);
                    item.Display.CurrentState = Fonts[0].Font;

                    item.Display.DefaultBackground = Fonts[0].FontPath.Length > 0 ? Image.GetOrCreate(Fonts[0].FontPath, true, false) : null;
                    item.Display.Label = GameUtils.ReadToken(text, ref pos, true, false);

                    // ParseItem returns where the item ends, and that position also becomes the
                    // next line start, so an item may span several lines.
                    idxLine = pos = item.ParseItem(text, pos, this);

                    // The first item that has actions becomes the cursor item.
                    if ((Slots[0] == null) && (item.ActionCount != 0))
                    {
                        Slots[0] = item;
                        SelectedItemIndex = ItemCount;
                    }

                    ItemTotal++;
                    ItemCount++;
                    MenuManager.Instance.OnMenuChanged(this);
                }
                else if (key == "font")
                {
                    // 'font <name> <style> <width> <height> <colour> <background> [options...]'.
                    // Each positional value is read only when the previous one was given, and a
                    // missing one logs a warning and stops there.
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    if (key.Length > 0)
                    {
                        // An existing name is redefined in place. A new one takes the next Fonts
                        // entry while fewer than 32 are used; otherwise it warns and the rest of
                        // the line is not read.
                        LoadedTextStyle font = FindFont(key);
                        if (font == null)
                        {
                            if (FontCount < MaxFonts)
                            {
                                font = Fonts[FontCount++];
                            }
                            else
                            {
                                Debug.LogWarningFormat(
                                    "Warning: too much fonts defined in menu '{0}' (Max = {1:D})\n",
                                    MenuName, MaxFonts
                                );
                            }
                        }
                        else if (key.Equals("Default", StringComparison.OrdinalIgnoreCase) == false && key.Equals("Selected", StringComparison.OrdinalIgnoreCase) == false)
                        {
                            // Redefining "Default" or "Selected" is expected and not reported.
                            Debug.LogFormat("Info: font '{0}' defined more than once in menu '{1}'\n", font.Key, MenuName);
                        }

                        if (font != null)
                        {
                            // Every font but Default starts as a copy of Default, so unspecified
                            // fields inherit it. Default itself gets its base fields instead.
                            if (font != Fonts[0])
                            {
                                font.CopyFromStyle(Fonts[0]);
                            }
                            else
                            {
                                font.FontPath = "RectangleBlend";
                                font.Overflow = TextStyle.OverflowMode.Shrink;
                                font.LineHeight = 1.15f;
                                font.Margin = 3f;
                            }

                            // The key takes the spelling used on this line.
                            font.Key = key;
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                            if (key.Length > 0)
                            {
                                font.Font = MenuManager.GetOrCreateStyle(key);
                                key = GameUtils.ReadToken(text, ref pos, true, false);
                                if (key.Length > 0)
                                {
                                    font.FontSize = ParseFloat(key);
                                    key = GameUtils.ReadToken(text, ref pos, true, false);
                                    if (key.Length > 0)
                                    {
                                        font.BaseSize = ParseFloat(key);
                                        key = GameUtils.ReadToken(text, ref pos, true, false);
                                        if (key.Length > 0)
                                        {
                                            // One colour value sets both the text and the image
                                            // colour. 'ImgColor' or 'fontcolor' can set the image
                                            // colour separately.
                                            font.ImageColor = font.TextColor = ParseColorNumber(key);
                                            key = GameUtils.ReadToken(text, ref pos, true, false);
                                            if (key.Length > 0)
                                            {
                                                var alignSet = false;
                                                font.BackgroundColor = ParseColorNumber(key);
                                                // Options follow in any order until the line ends.
                                                // Tokens starting with 'FixedWidth', 'AS', 'LH' or
                                                // 'Shadow' carry their number right after the
                                                // prefix, as in "LH1.2".
                                                while (true)
                                                {
                                                    key = GameUtils.ReadToken(text, ref pos, true, false);
                                                    if (key.Length == 0)
                                                    {
                                                        break;
                                                    }

                                                    var unknown = false;
                                                    if (key.Equals("NoSymbolSelected", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        font.AutoSize = true;
                                                    }
                                                    else if (key.Equals("NoAutoShrink", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        font.AutoShrink = false;
                                                    }
                                                    else if (key.Equals("#NoBg", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // '#NoBg' moves the background colour to the image
                                                        // colour and removes the background image and fill.
                                                        font.ImageColor = font.BackgroundColor;
                                                        font.BackgroundColor = GuiManager.es_Color_Transparent;
                                                        font.FontPath = string.Empty;
                                                        font.Overflow = TextStyle.OverflowMode.Scroll;
                                                    }
                                                    else if (key.Equals("Pad", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        pos = ParsePadding(text, pos, font, font.Key);
                                                    }
                                                    else if (key.Equals("ImgColor", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        key = GameUtils.ReadToken(text, ref pos, true, false);
                                                        font.ImageColor = ParseColorNumber(key);
                                                    }
                                                    else if (key.Equals("PropWidth", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        font.Flags &= ~TextStyle.StyleFlags.Italic;
                                                    }
                                                    else if (GameUtils.StartsWithIgnoreCase(key, "FixedWidth", 0))
                                                    {
                                                        font.Flags |= TextStyle.StyleFlags.Italic;
                                                        // "FixedWidth24" sets MaxWidth to 24. A zero or
                                                        // missing number keeps the earlier MaxWidth but
                                                        // still sets the flag.
                                                        float width = ParseFloat(key.Substring("FixedWidth".Length));
                                                        if (width != 0f)
                                                        {
                                                            font.MaxWidth = width;
                                                        }
                                                    }
                                                    else if (GameUtils.StartsWithIgnoreCase(key, "AS", 0))
                                                    {
                                                        font.Margin = ParseFloat(key.Substring(2));
                                                    }
                                                    else if (GameUtils.StartsWithIgnoreCase(key, "LH", 0))
                                                    {
                                                        font.LineHeight = ParseFloat(key.Substring(2));
                                                    }
                                                    else if (GameUtils.StartsWithIgnoreCase(key, "Shadow", 0))
                                                    {
                                                        // "Shadow" alone gives offset 0.085, and "Shadow2"
                                                        // doubles it to 0.17.
                                                        font.ShadowOffset = 0.085f;
                                                        if (key.Length > 6)
                                                        {
                                                            font.ShadowOffset *= ParseFloat(key.Substring(6));
                                                        }
                                                    }
                                                    else if (alignSet == false)
                                                    {
                                                        // The first alignment word sets horizontal
                                                        // alignment. Until one is given, any other word, Up
                                                        // and Down included, falls through to the image-name
                                                        // case below.
                                                        if (key.Equals("Center", StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            font.HorizontalAlign = GuiManager.TextAlign.Center;
                                                        }
                                                        else if (key.Equals("Left", StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            font.HorizontalAlign = GuiManager.TextAlign.Start2;
                                                        }
                                                        else if (key.Equals("Right", StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            font.HorizontalAlign = GuiManager.TextAlign.End;
                                                        }
                                                        else
                                                        {
                                                            unknown = true;
                                                        }
                                                        if (!unknown)
                                                        {
                                                            alignSet = true;
                                                        }
                                                    }
                                                    else if (key.Equals("Center", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // After a horizontal alignment, Center, Up/Top and
                                                        // Down/Bottom set vertical alignment, so "Center
                                                        // Center" centres both ways.
                                                        font.VerticalAlign = GuiManager.TextAlign.Center;
                                                    }
                                                    else if (key.Equals("Up", StringComparison.OrdinalIgnoreCase) || key.Equals("Top", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        font.VerticalAlign = GuiManager.TextAlign.Start2;
                                                    }
                                                    else if (key.Equals("Down", StringComparison.OrdinalIgnoreCase) || key.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        font.VerticalAlign = GuiManager.TextAlign.End;
                                                    }
                                                    else
                                                    {
                                                        unknown = true;
                                                    }

                                                    if (unknown)
                                                    {
                                                        // An unrecognised word names the font's background
                                                        // image and switches overflow to Shrink.
                                                        font.FontPath = key;
                                                        font.Overflow = TextStyle.OverflowMode.Shrink;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Debug.LogWarningFormat(
                                                    "Warning: no background color specified for 'Font {0}' in menu '{1}'\n",
                                                    font.Key, MenuName
                                                );
                                            }
                                        }
                                        else
                                        {
                                            Debug.LogWarningFormat(
                                                "Warning: no color specified for 'Font {0}' in menu '{1}'\n",
                                                font.Key,
                                                MenuName
                                            );
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogWarningFormat(
                                            "Warning: no height specified for 'Font {0}' in menu '{1}'\n",
                                            font.Key,
                                            MenuName
                                        );
                                    }
                                }
                                else
                                {
                                    Debug.LogWarningFormat(
                                        "Warning: no width specified for 'Font {0}' in menu '{1}'\n",
                                        font.Key,
                                        MenuName
                                    );
                                }
                            }
                            else
                            {
                                Debug.LogWarningFormat(
                                    "Warning: no shader specified for 'Font {0}' in menu '{1}'\n",
                                    font.Key,
                                    MenuName
                                );
                            }

                            // A font named "Font3D" is also copied into MenuManager's shared 3D
                            // text state. The Shadow flag set there marks it as defined, which the
                            // warning tests.
                            if (font.Key.Equals("Font3D", StringComparison.OrdinalIgnoreCase))
                            {
                                if ((MenuManager.Font3DState.Flags & TextStyle.StyleFlags.Shadow) != 0)
                                {
                                    Debug.LogWarningFormat(
                                        "Warning: '{0}' specified more than once (in {1})\n",
                                        font.Key,
                                        MenuName
                                    );
                                }
                                MenuManager.Font3DFont = font.Font;
                                MenuManager.Font3DState.CopyFrom(font);
                                MenuManager.Font3DState.Flags |= TextStyle.StyleFlags.Shadow;
                                MenuManager.Font3DState.Alignment = TextStyle.TextAlignment.Fill;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarningFormat(
                            "Warning: no name specified after keyword 'Font' in menu '{0}'\n",
                            MenuName
                        );
                    }
                }
                else if (key == "fontsize")
                {
                    // 'fontsize <name> <width> <height>' changes only the two sizes of an existing
                    // font; the token after the height is read and not used.
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    if (key.Length <= 0)
                    {
                        Debug.LogWarningFormat(
                            "Warning: no name specified after keyword 'FontSize' in menu '{0}'\n",
                            MenuName
                        );
                    }
                    else
                    {
                        LoadedTextStyle font = FindFont(key);
                        if (font != null)
                        {
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                            if (key.Length == 0)
                            {
                                Debug.LogWarningFormat("Warning: no width specified for 'Font {0}' in menu '{1}'\n", font.Key, MenuName);
                            }
                            else
                            {
                                font.FontSize = ParseFloat(key);
                                key = GameUtils.ReadToken(text, ref pos, true, false);
                                if (key.Length == 0)
                                {
                                    Debug.LogWarningFormat("Warning: no height specified for 'Font {0}' in menu '{1}'\n", font.Key, MenuName);
                                }
                                else
                                {
                                    font.BaseSize = ParseFloat(key);
                                    key = GameUtils.ReadToken(text, ref pos, true, false);
                                }
                            }
                        }
                        else
                        {
                            Debug.LogWarningFormat(
                                "Warning: Font '{0}' specified after 'FontSize' doesn't exist in menu '{1}'\n",
                                key, MenuName
                            );
                        }
                    }
                }
                else if (key == "fontcolor")
                {
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    if (key.Length <= 0)
                    {
                        Debug.LogWarningFormat("Warning: no name specified after keyword 'FontColor' in menu '{0}'\n", MenuName);
                    }
                    else
                    {
                        LoadedTextStyle font = FindFont(key);
                        if (font != null)
                        {
                            // 'fontcolor <name> <text> [<background> [<image>]]', where "." keeps
                            // that colour unchanged.
                            bool shadowSet = false;
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                            if (key != ".")
                            {
                                font.TextColor = ParseColorNumber(key);
                            }
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                            if (key.Length > 0)
                            {
                                if (key != ".")
                                {
                                    font.BackgroundColor = ParseColorNumber(key);
                                }
                                key = GameUtils.ReadToken(text, ref pos, true, false);
                                if (key.Length > 0)
                                {
                                    if (key != ".")
                                    {
                                        font.ImageColor = ParseColorNumber(key);
                                    }
                                    shadowSet = true;
                                }
                            }
                            // With fewer than three colours given, the image colour follows the text
                            // colour.
                            if (shadowSet == false)
                            {
                                font.ImageColor = font.TextColor;
                            }
                        }
                        else
                        {
                            Debug.LogWarningFormat(
                                "Warning: Font '{0}' specified after 'FontColor' doesn't exist in menu '{1}'\n",
                                key, MenuName
                            );
                        }
                    }
                }
                else if (key == "blockrant")
                {
                    Options |= MenuOptions.BlockRant;
                }
                else if (key == "rantprevious")
                {
                    Options |= MenuOptions.RantPrevious;
                }
                else if (key == "allowpreview")
                {
                    Options |= MenuOptions.AllowPreview;
                }
                else if (key == "camnorotation")
                {
                    Options |= MenuOptions.CamNoRotation;
                }
                else if (key == "getfullversion")
                {
                    // Parses the optional item text and sets BackgroundSet, so the automatic call
                    // at the end of a top-level parse does not run it again.
                    pos = ParseGetFullVersion(flags, path, depth, text, pos);
                    Options |= MenuOptions.BackgroundSet;
                }
                else if (key == "nogetfullversion")
                {
                    // Only stops the automatic GetFullVersion at the end of the top-level parse.
                    Options |= MenuOptions.BackgroundSet;
                }
                else if (key == "selectsymbolscale")
                {
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    SymbolScale = ParseFloat(key);
                }
                else if (key == "silentmode")
                {
                    Options |= MenuOptions.SilentMode;
                }
                else if (key == "shrinkto")
                {
                    // 'shrinkto <left> <right>'. A missing right value keeps the previous right
                    // bound.
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    if (key.Length > 0)
                    {
                        ShrinkLeft = ParseFloat(key);
                        key = GameUtils.ReadToken(text, ref pos, true, false);
                        if (key.Length > 0)
                        {
                            ShrinkRight = ParseFloat(key);
                            key = GameUtils.ReadToken(text, ref pos, true, false);
                        }
                        else
                        {
                            Debug.LogWarningFormat("Warning: no RightX specified after keyword 'ShrinkTo' in menu '{0}'\n", MenuName);
                        }
                    }
                    else
                    {
                        Debug.LogWarningFormat("Warning: no LeftX specified after keyword 'ShrinkTo' in menu '{0}'\n", MenuName);
                    }
                }
                else if (key == "loopmacro")
                {
                    // Parses the lines after 'loopmacro' count times, through macro-mode calls
                    // that start at loopStart. Each run returns the line after 'loopend' or
                    // LoopEndMissing, and parsing resumes there. With a count of zero or less
                    // idxLine stays at loopStart, so the body is read once as ordinary lines.
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    int count = (int)ParseDouble(key);

                    int loopStart = idxLine;
                    for (int k = 0; k < count; ++k)
                    {
                        // Macro runs pass no flags, so items inside a loop are always new objects.
                        idxLine = ParseScript(text, depth + 1, true, 0, loopStart);
                    }

                    if (idxLine == LoopEndMissing)
                    {
                        Debug.LogWarningFormat("Warning: 'LoopEnd' not found in menu '{0}' after 'LoopMacro'\n", MenuName);
                        idxLine = -1;
                    }
                }
                else if (key == "loopend")
                {
                    // At top level a 'loopend' has no loop to close, so it is reported and
                    // skipped. Inside a macro run it returns the next line start to the
                    // 'loopmacro' handler.
                    if (start == 0)
                    {
                        Debug.LogWarningFormat("Warning: 'LoopEnd' without a starting 'LoopMacro' found in menu '{0}'\n", MenuName);
                        continue;
                    }

                    return idxLine;
                }
                else if (key == "menuenterparam")
                {
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    if (key.Length > 0)
                    {
                        // The integer is parsed directly, without expression evaluation.
                        EnterParam = GameUtils.ParseIntFast(key, 0);
                    }
                    else
                    {
                        Debug.LogWarningFormat("Warning: no number specified after keyword 'MenuEnterParam' in menu '{0}'\n", MenuName);
                    }
                }
                else if (key == "widescreen")
                {
                    // The three screen keywords keep WideScreen and FitScreen exclusive;
                    // 'fullscreen' clears both.
                    Options |= MenuOptions.WideScreen;
                    Options &= ~MenuOptions.FitScreen;
                }
                else if (key == "fullscreen")
                {
                    Options &= ~MenuOptions.WideScreen;
                    Options &= ~MenuOptions.FitScreen;
                }
                else if (key == "fitscreen")
                {
                    Options &= ~MenuOptions.WideScreen;
                    Options |= MenuOptions.FitScreen;
                }
                else if (key == "forcemusic")
                {
                    key = GameUtils.ReadToken(text, ref pos, true, false);
                    // The number is cast straight to MusicCategory.
                    Music = (MusicCategory)GameUtils.ParseIntFast(key, 0);
                }
                else
                {
                    // The rest of the line is read only for the warning text.
                    Debug.LogWarningFormat(
                        "Warning: Unknown global keyword '{0}' in menu '{1}' (line = '{2}')\n",
                        key, MenuName, GameUtils.ReadLine(text, ref pos, true, '\uFFFF', false)
                    );
                }
            }
        }

        // A top-level parse with no BackgroundSet ends by running GetFullVersion without item
        // text, which in trial mode includes GetFullVersion.def.
        if (depth == 0 && (Options & MenuOptions.BackgroundSet) == 0)
        {
            ParseGetFullVersion(flags, path, 0, null, 0);
        }

        if (isMacro == false)
        {
            // Restores the path saved on entry, so an include does not leave its own path behind.
            CurrentPath = savedPath;
            return 1;
        }

        // A macro run that reaches the end of the text never met 'loopend'.
        return LoopEndMissing;
    }

    /// <summary>
    /// Makes slot hold the item in source, by default the item being processed. When that item
    /// opens a submenu with items, the same is repeated in the submenu with this menu as owner. An
    /// empty source is first filled with Items[0]. With update false nothing else changes, and the
    /// result tells whether every level already matches; with update true it tells whether any
    /// level changed.
    /// </summary>
    public bool SetSlotItem(ItemSlot slot, bool update, ItemSlot source = ItemSlot.Frame01, CMenu owner = null, bool immediate = false)
    {
        bool changed = false;
        if (Slots[(int)source] == null)
        {
            if (Items == null)
            {
                return changed;
            }

            Slots[(int)source] = Items[0];
        }

        if (Slots[(int)slot] != Slots[(int)source])
        {
            if (update == false)
            {
                return false;
            }

            Slots[(int)slot] = Slots[(int)source];
            // Slot 0 is the cursor, so SelectedItemIndex follows it.
            if ((int)slot == 0)
            {
                SelectedItemIndex = Slots[(int)slot].Index;
            }

            changed = true;
        }

        CAssert.Check((int)slot != 0 || SelectedItemIndex == Slots[(int)slot].Index, "");
        if (update == true)
        {
            SlotOwners[(int)slot] = owner;
        }

        // The recursion ends at an item without a submenu, or with an empty one. For the cursor
        // slot that item becomes MenuManager's current item and the selection is updated.
        if (Slots[(int)slot].SubMenu == null || Slots[(int)slot].SubMenu.ItemCount == 0)
        {
            if (update == false)
            {
                return true;
            }

            if ((int)slot == 0)
            {
                MenuManager.CursorMenu = this;
                MenuManager.CurrentItem = Slots[(int)slot];
                MenuManager.UpdateSelection(immediate);
            }

            return changed;
        }

        // A change at this level is reported even when the submenu already matched.
        return changed | Slots[(int)slot].SubMenu.SetSlotItem(slot, update, source, this, false);
    }

    /// <summary>
    /// Parses the menu script into this menu. A Reload re-reads the file named by MenuName;
    /// otherwise MenuName is taken from fileName. Options, fonts, numeric variables and usually
    /// items are reset first. The script is then parsed while the menu holds a stack slot, and the
    /// parsed chains are turned into arrays.
    /// </summary>
    public void Load(string fileName, MenuLoadFlags flags = 0)
    {
        if ((flags & MenuLoadFlags.Reload) != 0)
        {
            // After a Reload for the current LoadCounter, later Reload calls return until the
            // counter changes, which also stops cycles through ReloadParents.
            if (LastLoadStamp == LoadCounter)
            {
                return;
            }

            LastLoadStamp = LoadCounter;
            fileName = ModFile.EnsureExtension(MenuName, ".menu");
        }
        else
        {
            MenuName = ModFile.EnsureExtension(fileName, string.Empty);
        }

        // The path is MenuRootPath plus fileName; ParseScript keeps only the file name and
        // searches its own folders.
        string menuPath = MenuManager.MenuRootPath + fileName;

        if ((flags & MenuLoadFlags.ReloadParents) != 0)
        {
            // Submenus are reloaded first, with the same flags. They receive null as the name,
            // which a Reload replaces with their own MenuName.
            for (int i = 0; i < ItemCount; i++)
            {
                MenuItem item = Items[i];
                if (item.ButtonType == MenuItem.ButtonKind.SubMenuButton && item.SubMenu != null && item.SubMenu.LastLoadStamp != LoadCounter)
                {
                    item.SubMenu.Load(null, flags);
                }
            }
        }

        if ((flags & MenuLoadFlags.OnlyIfChanged) != 0)
        {
            bool changed = false;
            // The file counts as changed when its write time is newer than at the last load and it
            // can still be read. A menu never loaded has no SourcePath and returns here.
            if (SourcePath != null && ModFile.GetLastWriteTime(SourcePath) > SourceTime && ModFile.ReadAllText(SourcePath, false) != null)
            {
                changed = true;
            }

            if (!changed)
            {
                return;
            }
        }

        // Used to check, under KeepItems, that the script defines the same number of items.
        int previousCount = ItemCount;

        Options = MenuManager.DefaultWideScreen ? MenuOptions.WideScreen : 0;
        EnterParam = StackSize;

        // The menu holds a stack slot while parsing; ReleaseStackSlot at the end frees it.
        AcquireStackSlot();
        if ((flags & MenuLoadFlags.Reload) != 0)
        {
            Debug.LogFormat("Reloading menu '{0}'\n", MenuName);
            // A reload clears the items' state and frees the images and the Selected font before
            // parsing again.
            Unload();
        }
        else
        {
            // A first load clears the back handler and zeroes the slot's values.
            Slots[3] = null;
            StackSlot.ResetValues();
        }

        // Without KeepItems the old items are dropped and the cursor cleared; parsing then builds
        // new ones.
        if ((flags & MenuLoadFlags.KeepItems) == 0)
        {
            Items = null;
            ItemChain = null;
            Slots[0] = null;
        }

        ItemCount = 0;
        SelectedFont = null;
        HidesBackground = false;
        FixedHeight = 0f;
        EnterItem = null;
        Music = MusicCategory.Invalid;
        // The menu becomes the active and focus menu while it is parsed.
        MenuManager.ActiveMenu = this;
        MenuManager.SetFocusMenu(this);

        if (Fonts != null)
        {
            for (int j = 0; j < Fonts.Length; j++)
            {
                Fonts[j].Clear();
            }
        }
        else
        {
            Fonts = ArrayExtensions.CreateTextStyles(MaxFonts);
        }

        // Default style, which every new font copies unless the script redefines 'Default'.
        Fonts[0].Key = "Default";
        Fonts[0].FontSize = 28f;
        Fonts[0].BaseSize = 32f;
        // BackgroundColor is first set to white by the chained assignment, then overwritten by the
        // next line with a transparent background.
        Fonts[0].TextColor = Fonts[0].ImageColor = Fonts[0].BackgroundColor = Color.white;
        Fonts[0].BackgroundColor = GuiManager.es_Color_Transparent;
        Fonts[0].HorizontalAlign = GuiManager.TextAlign.Center;
        Fonts[0].VerticalAlign = GuiManager.TextAlign.Start2;
        Fonts[0].Font = GameSystem.m_DefaultFont;
        Fonts[0].FontPath = "#white";

        // Numeric variables from the previous menu are dropped: their names are cleared and the
        // pool entries reset.
        VariableCount = 0;
        NumericByName.Clear();
        if (NumericPool != null)
        {
            for (int l = 0; l < NumericPool.Length; l++)
            {
                NumericPool[l].Reset();
            }
        }
        else
        {
            NumericPool = ArrayExtensions.NewArray<NumberVariable>(MaxVariables, true);
        }
        // Only Default exists when parsing starts, so the first new font takes Fonts[1].
        FontCount = 1;

        if (ParseScript(menuPath, 0, false, flags, 0) == 0)
        {
            Debug.LogWarningFormat(
                "Warning: can't open menu file '{0}' ?!?\n",
                menuPath
            );
        }

        if ((flags & MenuLoadFlags.KeepItems) == 0)
        {
            // ItemChain runs newest first, so filling from the end restores file order. Items A,
            // B, C give the chain C, B, A and then Items[2] = C, Items[1] = B, Items[0] = A. Each
            // item's actions are rebuilt the same way, from LastAction along NextAction.
            Items = new MenuItem[ItemCount];
            MenuItem item = ItemChain;
            int itemIndex = 0;
            while (itemIndex < ItemCount)
            {
                Items[ItemCount - 1 - itemIndex] = item;
                item.Actions = new MenuItem.ActionEntry[item.ActionCount];
                MenuItem.ActionEntry action = item.LastAction;
                int actionIndex = 0;
                while (actionIndex < item.ActionCount)
                {
                    item.Actions[item.ActionCount - 1 - actionIndex] = action;
                    actionIndex++;
                    action = action.NextAction;
                }
                itemIndex++;
                item = item.PreviousItem;
            }
        }
        else
        {
            // With KeepItems the Items array stays as it is; only the action arrays are rebuilt.
            CAssert.Check(ItemCount == previousCount, "");
            for (int i = 0; i < ItemCount; i++)
            {
                MenuItem item = Items[i];
                item.Actions = new MenuItem.ActionEntry[item.ActionCount];
                MenuItem.ActionEntry action = item.LastAction;
                int actionIndex = 0;
                while (actionIndex < item.ActionCount)
                {
                    item.Actions[item.ActionCount - 1 - actionIndex] = action;
                    actionIndex++;
                    action = action.NextAction;
                }
            }
        }

        // The first font named "Selected" is copied into SelectedFont, which Unload releases.
        for (int j = 0; j < FontCount; j++)
        {
            if (Fonts[j].Key.Equals("Selected", StringComparison.OrdinalIgnoreCase))
            {
                SelectedFont = new LoadedTextStyle(Fonts[j]);
                break;
            }
        }

        if ((flags & MenuLoadFlags.Reload) != 0)
        {
            // After a reload the cursor falls back to the first item when it is missing or past
            // the new item count, and the 3D background is placed again.
            if (Slots[0] == null || Slots[0].Index >= ItemCount)
            {
                Slots[0] = Items.Length != 0 ? Items[0] : null;
            }

            UpdateBackground3D(0, false);
        }

        // Freeing the slot here means it is held only for the load.
        ReleaseStackSlot();
    }

    /// <summary>
    /// Clears each item, frees both background images and the Selected font, and sets ItemCount to
    /// 0. The Items array and ItemChain are kept.
    /// </summary>
    public void Unload()
    {
        for (int i = 0; i < ItemCount; i++)
        {
            Items[i].ClearItem();
        }

        ItemCount = 0;
        if (Background != null)
        {
            Background.Release();
            Background = null;
        }

        if (GameBackground != null)
        {
            GameBackground.Release();
            GameBackground = null;
        }

        if (SelectedFont != null)
        {
            SelectedFont.ReleaseFont();
            SelectedFont = null;
        }
    }

    /// <summary>
    /// Places one 3D background layer as a textured quad in front of the background camera. Layer 0
    /// first hides every other layer; it clears their owners when resetOwners is set and otherwise
    /// refreshes the 3D menu camera's visibility. Without the Background3D option, a layer object,
    /// a camera or an active image, it switches the layer and camera off if they were on.
    /// </summary>
    public void UpdateBackground3D(int layer = 0, bool resetOwners = false)
    {
        GameObject layerObject = GameSystem.m_pCurrent.m_Background3D[layer];
        Camera camera = GameSystem.m_pCurrent.m_CameraBackground;
        if (layer == 0)
        {
            for (int i = 1; i < GameSystem.m_pCurrent.m_Background3D.Length; i++)
            {
                GameSystem.m_pCurrent.m_Background3D[i].SetActive(false);
                if (resetOwners)
                {
                    Background3DOwners[i] = null;
                }
            }

            if (!resetOwners && GameSystem.m_pCurrent.m_CameraMenu3D != null)
            {
                GameSystem.m_VisibilityCameraMenu3D.Update();
            }
        }

        if ((Options & MenuOptions.Background3D) != 0 && layerObject != null && camera != null)
        {
            Image image = GetActiveBackground();
            if (image != null)
            {
                // The background rectangle is converted to pixels under this menu's screen mode,
                // then to units of screen height with the origin at the screen centre.
                GuiManager.SelectScreen(GetScreenMode());
                Rect rect = GuiManager.ToPixelRect(BackgroundRect);
                float pixelScale = 1f / Screen.height;
                var v = rect.center;
                // x becomes (cx / W − 0.5) · W / H and y becomes cy / H − 0.5. Example: on a
                // 1920×1080 screen with the centre at (1440, 540), x = 0.25 · 1.778 ≈ 0.444 and y
                // = 0.
                v.x = (v.x / Screen.width - 0.5f) * Screen.width * pixelScale;
                v.y = v.y * pixelScale - 0.5f;
                rect.width *= pixelScale;
                rect.height *= pixelScale;
                Transform transform = layerObject.transform;
                // Distance at which a plane one unit tall fills the vertical field of view;
                // 0.017453292 converts degrees to radians. With a 60° field, 0.5 / tan 30° ≈
                // 0.866.
                float planeDepth = 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * 0.017453292f);
                // Each higher layer sits 0.1 closer: layer 0 at 10, layer 1 at 9.9. Position and
                // scale both use this distance, so the size on screen stays the same.
                float distance = 10f - layer * 0.1f;
                // y is negated, so a larger pixel y puts the quad lower.
                transform.position = camera.transform.position + new Vector3(v.x, -v.y, planeDepth) * distance;
                v = rect.size;
                // The scale matches the rectangle in screen-height units at that distance, times
                // 1.001.
                transform.localScale = new Vector3(v.x, v.y, 1f) * distance * 1.001f;
                Material material = layerObject.GetComponent<MeshRenderer>().material;
                Material imageMaterial = image.material;
                // Uses the image's shader, or the shader of the Menu/Materials/Blend resource when
                // the image has no material.
                material.shader = imageMaterial != null ? imageMaterial.shader : (Resources.Load("Menu/Materials/Blend") as Material).shader;
                image.DrawWithMaterial(material, BackgroundColor, null);
                Texture2D texture = image.GetTexture();
                material.SetTexture(Image.mainTexPropertyIds[0], texture);
                // Queue 1000 plus the layer index orders the layers.
                material.renderQueue = 1000 + layer;
                MeshFilter meshFilter = layerObject.GetComponent<MeshFilter>();
                // Images with rounded corners get a nine-cell mesh, so the corners keep their size
                // while the middle stretches.
                if (image.HasRoundSize())
                {
                    Mesh mesh = meshFilter.mesh;
                    Vector3[] vertices;
                    Vector2[] uvs;
                    // A mesh whose name starts with "Quad" is replaced by a new 4×4-vertex mesh
                    // for this layer; a mesh built earlier is reused and only its arrays updated.
                    if (GameUtils.StartsWithAt(mesh.name, "Quad", 0))
                    {
                        mesh = new Mesh();
                        vertices = new Vector3[16];
                        uvs = new Vector2[16];
                        // A 4×4 vertex grid makes 9 cells, each drawn as 2 triangles: 9 × 6 = 54
                        // indices. vertex skips one extra vertex at the end of each row of three
                        // cells.
                        var indices = new int[54];
                        int i = 0;
                        int index = 0;
                        int vertex = 0;
                        for (i = 0; i < 9; i++)
                        {
                            indices[index++] = vertex;
                            indices[index++] = vertex + 1;
                            indices[index++] = vertex + 4;
                            vertex++;
                            indices[index++] = vertex;
                            indices[index++] = vertex + 4;
                            indices[index++] = vertex + 3;
                            if ((i + 1) % 3 == 0)
                            {
                                vertex++;
                            }
                        }

                        index = 0;
                        for (; index < 4; index++)
                        {
                            // The first grid uses even thirds; the loop below moves the lines to
                            // the corner sizes.
                            float rowY = -0.5f + 1f * index / 3f;
                            float rowV = index / 3f;
                            i = 0;
                            for (; i < 4; i++)
                            {
                                vertices[index * 4 + i] = new Vector3(-0.5f + 1f * i / 3f, rowY, 0f);
                                uvs[index * 4 + i] = new Vector2(i / 3f, rowV);
                            }
                        }

                        mesh.vertices = vertices;
                        mesh.uv = uvs;
                        mesh.SetIndices(indices, MeshTopology.Triangles, 0);
                        mesh.name = "9-cell-" + layer;
                        meshFilter.mesh = mesh;
                    }
                    else
                    {
                        vertices = mesh.vertices;
                        uvs = mesh.uv;
                    }

                    // Corner cells take the image's scaled corner size relative to BackgroundRect,
                    // and the middle cell takes the rest; UVs do the same with the corner size
                    // relative to the texture. Example: width 400, roundSize 16, roundScale 1 and
                    // a texture 64 wide give columns at −0.5, −0.46, 0.46, 0.5 and U at 0, 0.25,
                    // 0.75, 1.
                    Rect cell = default(Rect);
                    Rect uvCell = default(Rect);
                    float cornerWidth = image.roundSize * image.roundScale;
                    float cornerHeight = image.roundSizeV * image.roundScaleV;
                    float cornerU = image.roundSize / texture.width;
                    float cornerV = image.roundSizeV / texture.height;
                    cell.y = -0.5f;
                    uvCell.y = 0f;
                    for (int j = 0; j < 4; j++)
                    {
                        switch (j)
                        {
                            case 0:
                                cell.height = cornerHeight / BackgroundRect.height;
                                uvCell.height = cornerV;
                                break;

                            case 1:
                                cell.height = 1f - 2f * cornerHeight / BackgroundRect.height;
                                uvCell.height = 1f - 2f * cornerV;
                                break;

                            case 2:
                                cell.height = cornerHeight / BackgroundRect.height;
                                uvCell.height = cornerV;
                                break;
                        }

                        cell.x = -0.5f;
                        uvCell.x = 0f;
                        for (int k = 0; k < 4; k++)
                        {
                            switch (k)
                            {
                                case 0:
                                    cell.width = cornerWidth / BackgroundRect.width;
                                    uvCell.width = cornerU;
                                    break;

                                case 1:
                                    cell.width = 1f - 2f * cornerWidth / BackgroundRect.width;
                                    uvCell.width = 1f - 2f * cornerU;
                                    break;

                                case 2:
                                    cell.width = cornerWidth / BackgroundRect.width;
                                    uvCell.width = cornerU;
                                    break;
                            }

                            // Only the start of each cell is stored, so the fourth row and column
                            // need no size of their own.
                            vertices[j * 4 + k] = cell.position;
                            uvs[j * 4 + k] = uvCell.position;
                            cell.x += cell.width;
                            uvCell.x += uvCell.width;
                        }

                        cell.y += cell.height;
                        uvCell.y += uvCell.height;
                    }

                    mesh.vertices = vertices;
                    mesh.uv = uvs;
                }
                else
                {
                    // Images without rounded corners use the shared quad.
                    meshFilter.mesh = GameSystem.m_Quad;
                }

                layerObject.SetActive(true);
                camera.gameObject.SetActive(true);
                Background3DActive = true;
                return;
            }
        }
        // Reached when nothing was placed.
        if (Background3DActive)
        {
            layerObject.SetActive(false);
            camera.gameObject.SetActive(false);
            Background3DActive = false;
        }
    }

    /// <summary>
    /// In hold mode the regular background is returned even when a game background exists.
    /// </summary>
    public Image GetActiveBackground()
    {
        if (GameBackground != null && !MenuManager.IsHoldMode)
        {
            return GameBackground;
        }

        return Background;
    }

    /// <summary>
    /// Draws the background, then the items at position, and returns true when every item drew; an
    /// item returning false stops the pass. Only a root menu (no Previous) that drew all items with
    /// fullDraw then draws the shared overlays: selection arrows, tooltip, frame rate and input
    /// tip. Shrink bounds and Slots[1] are restored before returning.
    /// </summary>
    public bool Draw(Vector2 position, bool isSelected = false, bool fullDraw = true, bool skipOverlays = false)
    {
        MenuManager.SetFocusMenu(this);
        if (fullDraw)
        {
            MenuManager.UpdateScreenMode(this, false);
        }

        float savedShrinkLeft = GuiManager.m_ShrinkLx;
        float savedShrinkRight = GuiManager.m_ShrinkRx;
        float shrinkOffset;
        // A menu drawn with a horizontal offset but without its own shrink bounds keeps the bounds
        // unshifted. Otherwise both bounds move by position.x, so bounds 100 to 500 drawn at x 50
        // become 150 to 550.
        if (position.x != 0f && ShrinkLeft == 0f && ShrinkRight == GuiManager.LayoutConstants.ReferenceWidth)
        {
            shrinkOffset = 0f;
        }
        else
        {
            shrinkOffset = position.x;
        }
        GuiManager.m_ShrinkLx = ShrinkLeft + shrinkOffset;
        GuiManager.m_ShrinkRx = ShrinkRight + shrinkOffset;

        if ((Options & MenuOptions.ForceRefresh) != 0)
        {
            // ForceRefresh clears the back handler on every draw.
            Slots[3] = null;
        }

        Image background = GetActiveBackground();
        if (background != null & fullDraw)
        {
            // 2D drawing is used unless the menu is 3D and a 3D layer is active. A game-background
            // menu with a specified rectangle fills the whole view rectangle when the image drawn
            // is not the game one, except in Mode02.
            if ((Options & MenuOptions.Background3D) == 0 || !Background3DActive)
            {
                if ((Options & MenuOptions.GameBackgroundFlag) != 0 && (Options & MenuOptions.BackgroundSpecified) != 0 && background != GameBackground && MenuManager.CurrentScreenMode != ScreenMode.Mode02)
                {
                    background.Draw(GuiManager.m_CurrentScreen.ViewRect, BackgroundColor, null, false);
                }
                else
                {
                    background.Draw(BackgroundRect, BackgroundColor, null, false);
                }
            }
            else if (Background3DIndex < GameSystem.m_pCurrent.m_Background3D.Length)
            {
                // Each 3D menu in the frame takes the next layer. A layer above 0 last placed by
                // another menu is moved and re-textured for this one; otherwise the layer is shown
                // and only its material refreshed.
                if (Background3DIndex > 0 && this != Background3DOwners[Background3DIndex])
                {
                    Background3DOwners[Background3DIndex] = this;
                    UpdateBackground3D(Background3DIndex, false);
                }
                else
                {
                    GameObject layerObject = GameSystem.m_pCurrent.m_Background3D[Background3DIndex];
                    if (!layerObject.activeSelf)
                    {
                        GameSystem.m_pCurrent.m_Background3D[Background3DIndex].SetActive(true);
                    }

                    background.DrawWithMaterial(layerObject.GetComponent<MeshRenderer>().material, BackgroundColor, null);
                }
                Background3DIndex++;
            }
        }

        // A hiding menu with no background, or one without the Transparent flag, marks the screen
        // as covered.
        if (fullDraw && HidesBackground)
        {
            if (background == null || !background.HasFlag(Image.ImageFlags.Transparent))
            {
                MenuManager.ScreenCovered = true;
            }
        }

        int itemIndex = 0;
        for (; itemIndex < ItemCount; itemIndex++)
        {
            // Slot 1 names the item being drawn for code that reads the processed item.
            Slots[1] = Items[itemIndex];
            IsActive = isSelected;
            // An item is drawn as selected only when it is the cursor item and the menu is
            // selected.
            bool selected = Items[itemIndex] == Slots[0] & isSelected;
            // While help retries are pending, a selected item that is not a submenu button takes
            // help text from the items before it.
            if ((MenuManager.RetryFrames > 0 && MenuManager.HelpBoxItem != null) & selected && Items[itemIndex].ButtonType != MenuItem.ButtonKind.SubMenuButton)
            {
                // Looks back over at most three items, one further for each hidden one, and stops
                // at a Visible item. Example: at index 5 it checks 4, 3 and 2, and if 4 is hidden
                // it checks 1 as well.
                for (int l = itemIndex - 3, m = itemIndex - 1; m >= 0 && m >= l; m--)
                {
                    var previous = Items[m];
                    if ((previous.ItemFlags & MenuItem.ItemFlagBits.Hidden) != 0)
                    {
                        l--;
                    }
                    else
                    {
                        if ((previous.ItemFlags & MenuItem.ItemFlagBits.Visible) != 0)
                        {
                            break;
                        }

                        if (previous.Display.HasValueSource())
                        {
                            MenuManager.FocusMenu = this;
                            MenuManager.HelpBoxItem.GetDisplayText(previous.Display, previous);
                            MenuEntry.HelpTextSet = true;
                        }
                    }
                }
            }

            if (!Items[itemIndex].Draw(this, position, selected, fullDraw))
            {
                break;
            }
        }

        Slots[1] = null;
        GuiManager.m_ShrinkLx = savedShrinkLeft;
        GuiManager.m_ShrinkRx = savedShrinkRight;
        float menuWidth = MenuManager.GetMenuWidth();
        // Overlays are drawn by the root menu after a complete full draw, across the whole menu
        // width.
        if ((itemIndex == ItemCount && Previous == null) & fullDraw && !skipOverlays)
        {
            GuiManager.m_ShrinkLx = 0f;
            GuiManager.m_ShrinkRx = menuWidth;
            // Selection arrows are printed with the arrow state and GUI style, and the font's
            // previous style is put back afterwards.
            if (MenuManager.SelectionArrowsPending)
            {
                GUIStyle savedStyle = MenuManager.SelectionArrowFont.GuiStyle;
                MenuManager.SelectionArrowsPending = false;
                MenuManager.SelectionArrowFont.CopyFrom(MenuManager.SelectionArrowState);
                MenuManager.SelectionArrowFont.GuiStyle = MenuManager.SelectionArrowGuiStyle;
                GuiManager.SetFont(MenuManager.SelectionArrowFont);
                GuiManager.SetTextPos(MenuManager.PrimarySelection.Pos);
                GuiManager.Print(MenuManager.PrimarySelection.String, false, false, 0f);
                GuiManager.SetTextPos(MenuManager.SecondarySelection.Pos);
                GuiManager.Print(MenuManager.SecondarySelection.String, false, false, 0f);
                MenuManager.SelectionArrowFont.GuiStyle = savedStyle;
            }

            if (MenuManager.TooltipItem != null && !MenuManager.IsMenuPaused)
            {
                // When the tooltip is the help box it is laid out beside the mouse, but only if it
                // has cached text, or a source with code or a non-empty first text.
                if (MenuManager.HelpBoxItem == MenuManager.TooltipItem)
                {
                    MenuEntry entry = MenuManager.TooltipItem.Display;
                    bool hasText = false;
                    if (entry.CachedText != null)
                    {
                        if (entry.CachedText.Length > 0)
                        {
                            hasText = true;
                        }
                    }
                    else if (entry.TextSource != null)
                    {
                        if (entry.TextSource.Code != null || (entry.TextSource.Texts[0] != null && entry.TextSource.Texts[0].Length > 0))
                        {
                            hasText = true;
                        }
                    }

                    if (hasText)
                    {
                        // The tooltip is offset from the mouse by half the cursor zone and sized
                        // by wrapping its label.
                        Vector2 halfCursor = new Vector2(MenuManager.CursorZone.width * .5f, MenuManager.CursorZone.height * .5f);
                        entry.Offset = MenuManager.LastMousePos + halfCursor;
                        entry.CurrentState.CopyFrom(entry.DefaultState);
                        entry.CurrentState.FontAsset = entry.DefaultBackground;
                        GuiManager.SetFont(entry.CurrentState);
                        GuiManager.m_MaxPixelPerLine = entry.MaxLineWidth;
                        GuiManager.WrapText(out Vector2 vecSize, (entry.Flags & MenuEntry.MenuFlags.Wrapped) != 0, entry.GetFormattedLabel());
                        if (entry.LeftSlot != null)
                        {
                            entry.LeftSlot.Size = vecSize;
                            vecSize += entry.LeftSlot.Padding;
                        }
                        else
                        {
                            vecSize.x += entry.DefaultState.Padding.Left;
                            vecSize.y += entry.DefaultState.Padding.Bottom;
                        }

                        Vector2 paddingScale = new Vector2(1f, 1f);
                        // A tooltip that would pass the menu width or the reference height flips
                        // to the other side of the cursor, and no padding is added on that axis.
                        // Example: with width 1280, x 1200 and size 150 it would pass, so x
                        // becomes 1200 − (150 + half the cursor width).
                        if (entry.Offset.x + vecSize.x > menuWidth)
                        {
                            entry.Offset.x -= vecSize.x + halfCursor.x;
                            paddingScale.x = 0f;
                        }

                        if (entry.Offset.y + vecSize.y > GuiManager.LayoutConstants.ReferenceHeight)
                        {
                            entry.Offset.y -= vecSize.y + halfCursor.y;
                            paddingScale.y = 0f;
                        }

                        if (entry.LeftSlot != null)
                        {
                            entry.Offset.x += entry.LeftSlot.Padding.x * paddingScale.x;
                            entry.Offset.y += entry.LeftSlot.Padding.y * paddingScale.y;
                        }
                        else
                        {
                            entry.Offset.x += entry.DefaultState.Padding.Left * paddingScale.x;
                            entry.Offset.y += entry.DefaultState.Padding.Bottom * paddingScale.y;
                        }

                        // The tooltip is drawn only after its show time has passed.
                        if (MenuManager.TooltipShowTime < GameUtils.TotalSeconds)
                        {
                            MenuManager.TooltipItem.Draw(this, Vector2.zero, false, true);
                        }
                        GuiManager.m_MaxPixelPerLine = 0f;
                    }
                }
                else if (MenuManager.HelpBoxItem == null)
                {
                    // If no help box is set, the tooltip becomes it, and the layout above runs on
                    // later draws.
                    MenuManager.HelpBoxItem = MenuManager.TooltipItem;
                }
            }
            // The shrink bounds are cleared so later overlays use the full width.
            GuiManager.m_ShrinkLx = GuiManager.m_ShrinkRx = 0f;
            // Frame rate and input tip items are drawn last, without shrink bounds.
            if (MenuManager.DrawFpsItem != null)
            {
                MenuManager.DrawFpsItem.Draw(this, Vector2.zero, false, true);
            }

            if (MenuManager.InputTipItem != null)
            {
                MenuManager.InputTipItem.Draw(this, Vector2.zero, false, true);
            }
        }
        return itemIndex == ItemCount;
    }

    /// <summary>
    /// Runs enter handling for every item and returns false if any OnEnter processing did. Entered
    /// blocks a nested call on this menu during the pass and is cleared afterwards.
    /// IsRunningEnterExit is restored to its earlier value, so calls can nest.
    /// </summary>
    public bool OnEnter(bool onlyForced = false)
    {
        bool result = true;
        if ((Options & MenuOptions.Entered) != 0)
        {
            return result;
        }

        Options |= MenuOptions.Entered;
        bool wasRunningEnterExit = MenuManager.IsRunningEnterExit;
        MenuManager.SetFocusMenu(this);
        // An EnterItem is first made the cursor item through a menu command, and the assertions
        // check that this took effect.
        if (EnterItem != null)
        {
            Slots[1] = EnterItem;
            MenuManager.SendMenuCommand(ItemSlot.Frame00, true, ItemSlot.Frame01, false);
            CAssert.Check(MenuManager.CurrentItem == EnterItem, "");
            CAssert.Check(Slots[0] == EnterItem, "");
            SelectedItemIndex = EnterItem.Index;
        }

        MenuManager.IsRunningEnterExit = true;
        for (int i = 0; i < ItemCount; i++)
        {
            MenuItem item = Slots[1] = Items[i];
            // RealTime items are skipped while MenuManager.IsExitingSubMenu is set and this is the
            // active menu.
            if ((item.ItemFlags & MenuItem.ItemFlagBits.RealTime) == 0 || !MenuManager.IsExitingSubMenu || this != MenuManager.ActiveMenu)
            {
                // With onlyForced, only AlwaysEnter items run.
                if (!onlyForced || (item.ItemFlags & MenuItem.ItemFlagBits.AlwaysEnter) != 0)
                {
                    MenuManager.Instance.OnEnter(this, item);
                    if ((item.ItemFlags & MenuItem.ItemFlagBits.OnEnter) != 0)
                    {
                        result &= MenuManager.ProcessItems(item, ItemSlot.Unset, 0, MenuItem.ItemFlagBits.OnEnter | MenuItem.ItemFlagBits.ScrollOnly, null, 0);
                    }

                    if (item.ButtonType == MenuItem.ButtonKind.SubMenuButton)
                    {
                        item.ActionList.SetNumber(0.0, 3);
                    }

                    // Every item that is entered re-evaluates its actions, whether or not it has
                    // the OnEnter flag.
                    item.EvaluateActions();
                }
            }
        }

        Slots[1] = null;
        MenuManager.IsRunningEnterExit = wasRunningEnterExit;
        Options &= ~MenuOptions.Entered;

        return result;
    }

    /// <summary>
    /// Runs exit handling for the items and, through visible submenu buttons, for their submenus.
    /// Items flagged OnExitReal are skipped unless force is set, and Timed items are hidden in any
    /// case. A forced exit also loads the background scene.
    /// </summary>
    public void OnExit(bool force = false)
    {
        bool wasRunningEnterExit = MenuManager.IsRunningEnterExit;
        MenuManager.SetFocusMenu(this);
        MenuManager.IsRunningEnterExit = true;
        for (int i = 0; i < ItemCount; i++)
        {
            MenuItem item = Items[i];
            Slots[1] = item;
            if ((item.ItemFlags & MenuItem.ItemFlagBits.OnExitReal) == 0 | force)
            {
                if ((item.ItemFlags & MenuItem.ItemFlagBits.OnExit) != 0)
                {
                    MenuManager.ProcessItems(item, ItemSlot.Unset, 0, MenuItem.ItemFlagBits.ScrollOnly | MenuItem.ItemFlagBits.OnExit, null, 0);
                }

                if (item.ButtonType == MenuItem.ButtonKind.SubMenuButton && item.SubMenu != null && (item.ItemFlags & MenuItem.ItemFlagBits.Hidden) == 0)
                {
                    item.SubMenu.OnExit(force);
                    // Focus returns to this menu after the submenu's exit changed it.
                    MenuManager.SetFocusMenu(this);
                }
            }

            if ((item.ItemFlags & MenuItem.ItemFlagBits.Timed) != 0)
            {
                item.ItemFlags |= MenuItem.ItemFlagBits.Hidden;
            }
        }

        Slots[1] = null;
        MenuManager.IsRunningEnterExit = wasRunningEnterExit;
        if (ScenePath != null & force)
        {
            GameSystem.m_pCurrent.OnSceneLoaded(ScenePath);
        }
    }

    /// <summary>
    /// Processes every item whose flags share a bit with flags, recursing into submenu buttons.
    /// With evaluate, actions are re-evaluated first and hidden items skipped. The result is true
    /// only if an item of this menu matched, since matches inside submenus are not counted. A false
    /// from ProcessItems stops only this menu's loop.
    /// </summary>
    public bool ApplyToItems(MenuItem.ItemFlagBits flags, int param = 0, bool recurse = true, bool evaluate = true)
    {
        bool result = false;
        // AnalogInput is set to -1 before any item is processed.
        MenuManager.AnalogInput = -1f;
        for (int i = 0; i < ItemCount; i++)
        {
            MenuItem item = Items[i];
            if (evaluate)
            {
                item.EvaluateActions();
                if ((item.ItemFlags & MenuItem.ItemFlagBits.Hidden) != 0)
                {
                    continue;
                }
            }

            if (item.ButtonType == MenuItem.ButtonKind.SubMenuButton)
            {
                if (recurse && item.SubMenu != null)
                {
                    // The submenu is brought up to date before its items are visited; submenu
                    // buttons are never processed themselves.
                    item.UpdateSubMenu(false, this);
                    item.SubMenu.ApplyToItems(flags, param, recurse, evaluate);
                    MenuManager.SetFocusMenu(this);
                }
            }
            else if ((item.ItemFlags & flags) != 0)
            {
                result = true;
                if (!MenuManager.ProcessItems(item, ItemSlot.Unset, param, 0, null, 0))
                {
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the display entry of an item by label, ignoring case. It searches menu first, walking
    /// ItemChain while Items is not built yet, then MenuManager.FindMenuItemByName. A warning is
    /// logged only when caller is given.
    /// </summary>
    public static MenuEntry FindGraphItem(string name, CMenu menu = null, MenuItem caller = null)
    {
        if (menu != null)
        {
            if (menu.Items == null)
            {
                for (MenuItem item = menu.ItemChain; item != null; item = item.PreviousItem)
                {
                    if (item.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Display;
                    }
                }
            }
            else
            {
                for (int i = 0; i < menu.ItemCount; i++)
                {
                    if (menu.Items[i].Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return menu.Items[i].Display;
                    }
                }
            }
        }

        MenuItem found = MenuManager.FindMenuItemByName(name);
        if (found != null)
        {
            return found.Display;
        }

        if (caller != null)
        {
            Debug.LogWarningFormat(
                "Warning: can't find graphItem '{0}'{1}\n",
                name,
                MenuItem.DescribeLocation()
            );
        }

        return null;
    }

    /// <summary>
    /// Searches this menu's items by label, ignoring case, then passes the search to the first menu
    /// in MenuManager.Menus. searchAll and fallbackFirst are applied only by that menu, so for any
    /// other menu the fallback gives the first menu's first item.
    /// </summary>
    public MenuItem FindItem(string name, bool fallbackFirst = false, bool searchAll = false)
    {
        if (Items == null)
        {
            for (MenuItem item = ItemChain; item != null; item = item.PreviousItem)
            {
                if (item.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
        }
        else
        {
            for (int i = 0; i < ItemCount; i++)
            {
                MenuItem item = Items[i];
                if (item.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
        }

        if (this != MenuManager.Menus[0])
        {
            return MenuManager.Menus[0].FindItem(name, fallbackFirst, searchAll);
        }

        if (searchAll)
        {
            MenuItem item = MenuManager.FindMenuItemByName(name);
            if (item != null)
            {
                return item;
            }
        }

        if (fallbackFirst)
        {
            return Items[0];
        }

        return null;
    }

    /// <summary>
    /// Holds StackSize value entries for the menu that owns it. AcquireStackSlot hands slots out,
    /// and ReleaseStackSlot returns them.
    /// </summary>
    public class MenuSlot
    {
        public CMenu Owner;

        /// <summary>
        /// Starts at -2, so from frame 0 on a new slot already counts as old enough to reclaim.
        /// </summary>
        public long LastUsedFrame = -2L;

        /// <summary>
        /// One entry per predefined text variable, keyed by that variable's name.
        /// </summary>
        public IniFile.CEntry[] Entries = ArrayExtensions.NewArray<IniFile.CEntry>(StackSize, true);

        public MenuSlot()
        {
            // Reads DollarPool, so slots built after LoadDefaults get the names "$1" to "$5".
            for (int i = 0; i < StackSize; i++)
            {
                this.Entries[i].m_key = CMenu.DollarPool[i].Name;
            }
        }

        public override string ToString()
        {
            if (this.Owner == null)
            {
                return "--null--";
            }

            return this.Owner.MenuName;
        }

        public void SetNumber(int index, double value)
        {
            this.Entries[index].SetValue(value);
        }

        public void SetString(int index, string value)
        {
            this.Entries[index].SetValue(value);
        }

        /// <summary>
        /// Text nodes store their string; all other nodes store their number.
        /// </summary>
        public void SetValue(int index, ScriptNode node)
        {
            if (node.IsText())
            {
                this.Entries[index].SetValue(node.GetString(null));
                return;
            }

            this.Entries[index].SetValue(node.GetDouble());
        }

        /// <summary>
        /// Stores the node's value only when it differs, and reports whether it stored it. A text
        /// entry is also rewritten when HasValueChanged reports a change.
        /// </summary>
        public bool TrySetValue(int index, ScriptNode node)
        {
            var entry = this.Entries[index];
            if (node.IsText())
            {
                var text = node.GetString(null);
                if (entry.HasValueChanged() || entry.m_strValue != text)
                {
                    entry.SetValue(text);
                    return true;
                }
            }
            else
            {
                var number = node.GetDouble();
                if (entry.GetValueDouble(false) != number)
                {
                    entry.SetValue(number);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets every entry to the number 0.
        /// </summary>
        public void ResetValues()
        {
            for (int i = 0; i < StackSize; i++)
            {
                this.Entries[i].SetValue(0.0);
            }
        }
    }
}
