using System;
using System.Text;
using UnityEngine;

/// <summary>
/// The constructor only records the owning menu; ActionList stays null until AddActionList runs,
/// which ResetItem does, and ParseItem's submenu and checkbutton keywords rely on that list
/// existing.
/// </summary>
public class MenuItem
{
    /// <summary>
    /// Action kinds stored in ActionEntry.Kind. ParseAction maps lowercase command words onto them,
    /// and several words share a kind, such as "stopaction" and "breakaction". "setlangcfg" is
    /// rewritten to SetCfg by ParseActionParams. ActivatedByPreviousItem and
    /// SelectedFromPreviousItem are created by ParseItem keywords rather than by action commands,
    /// and OnActionIf by the OnActionIf and OnRenderIf keyword family.
    /// </summary>
    public enum ActionKind : int
    {
        None = 0,
        Menu = 1,
        StartGame = 2,
        RestartGame = 3,
        StopGame = 4,
        Exit = 5,
        ConfirmBox = 6,
        MenuBack = 7,
        MenuExit = 8,
        Apply = 9,
        SaveCfg = 10,
        RestoreCfg = 11,
        RestartSound = 12,
        UpdateFxVolume = 13,
        UpdateMusicVolume = 14,
        UpdateVideo = 15,
        UpdateDisplay = 16,
        UpdateRenderState = 17,
        UpdateControllers = 18,
        UpdateMouse = 19,
        UpdateCursor = 20,
        UpdateProfile = 21,
        FindBestMode = 22,
        Restart = 23,
        OnActionIf = 24,
        GiveUp = 25,
        SetCfg = 26,
        CatCfg = 27,
        ToggleCfg = 28,
        SlideCfg = 29,
        ListCfg = 30,
        BoundCfg = 31,
        NumberCfg = 32,
        StringCfg = 33,
        TextCfg = 34,
        EditCfg = 35,
        FilenameCfg = 36,
        UpdateLastHiscore = 37,
        CycleProfile = 38,
        KeyCfg = 39,
        AnyKeyCfg = 40,
        SetKeyCfg = 41,
        JoyCfg = 42,
        SetJoyCfg = 43,
        MulAddMulCfg = 44,
        DivCfg = 45,
        SelectNext = 46,
        SelectNextVisible = 47,
        Select = 48,
        SaveIni = 49,
        RestoreIni = 50,
        MenuSave = 51,
        MenuRestore = 52,
        SaveIniSection = 53,
        LoadIniSection = 54,
        LoadAllIniSectionFromRoot = 55,
        SaveAllIniSectionFromRoot = 56,
        GetIniInfo = 57,
        EmitVideoMode = 58,
        EmitVideoDevice = 59,
        ResetHelpText = 60,
        ResetSubmenus = 61,
        Function = 62,
        DoNotSaveSection = 63,
        ResetTime = 64,
        SysOpen = 65,
        DeleteProfile = 66,
        GetNbNetworkProvider = 67,
        HostSession = 68,
        CloseSession = 69,
        Render = 70,
        GetSessionStatus = 71,
        GetNbHostedGame = 72,
        SetNetworkPort = 73,
        JoinSession = 74,
        GetPings = 75,
        SetNetworkLag = 76,
        GetHostInfo = 77,
        CheckNewBuild = 78,
        Register = 79,
        CheckTrial = 80,
        GetServerList = 81,
        PingServerList = 82,
        GetServerInfo = 83,
        ConnectionTest = 84,
        BanClient = 85,
        GiveReputation = 86,
        StopAction = 87,
        ClearCfg = 88,
        SetMaxChatLine = 89,
        AddChatMessage = 90,
        Pause = 91,
        SetColor = 92,
        SetColorBg = 93,
        SetColorImg = 94,
        SetImage = 95,
        GetStringLang = 96,
        SetStringFormat = 97,
        Print = 98,
        SetLangCfg = 99,
        BuzzSound = 100,
        PlaySound = 101,
        SlideVideoHertz = 102,
        SlideVideoSize = 103,
        NamedUsedCfg = 104,
        InstantRepeat = 105,
        SetAltLanguage = 106,
        Break = 107,
        Crash = 108,
        Log = 109,
        SetCdKey = 110,
        HideMouseThisFrame = 111,
        ActivatedByPreviousItem = 112,
        SelectedFromPreviousItem = 113,
        Encrypt = 114,
        Decrypt = 115,
        GetShortcutInfo = 116,
        SetLangCfgRt = 117,
        SetDefaultShortcuts = 118,
        OpenDataPrivacyUrl = 119,
        UpdateAnalytics = 120,
        CopyToClipboard = 121,
        Unused = 122
    }

    /// <summary>
    /// UnsetAlias and PlainAlias carry the same values as Unset and Plain, so they compare equal to
    /// them; a test of ButtonType == Unset also matches UnsetAlias.
    /// </summary>
    public enum ButtonKind : int
    {
        Unset = 0,
        Plain = 1,
        CheckButton = 2,
        SlideBar = 3,
        PressButton = 4,
        SubMenuButton = 5,
        Unknown = 6,
        UnsetAlias = 0,
        PlainAlias = 1
    }

    /// <summary>
    /// Chosen by MenuManager.ParseItemKind from the token after a slide, cycle or press button
    /// keyword. FinishDisplay upgrades Value to ValueText when the item's text contains "{0}". Draw
    /// uses the kind to decide how the value text is built: an index into named strings or items
    /// for Value, ValueText, ImageGi and BoundValue, a percentage for Percent, only the item's text
    /// for Blank, and the raw value for the rest.
    /// </summary>
    public enum SlideType : int
    {
        Default = 0,
        Percent = 1,
        Value = 2,
        ValueText = 3,
        Indexed = 4,
        ImageGi = 5,
        BoundValue = 6,
        Blank = 7,
        Extra = 8
    }

    /// <summary>
    /// Shared by MenuItem.ItemFlags and ActionEntry.Flags, so a bit's meaning depends on where it
    /// is set: ButtonRequired on an OnActionIf entry marks the negated form, and IntegerValue on a
    /// SysOpen entry marks the language variant. IntegerValue, IntegerSlide and IntegerStep have
    /// one value, so setting any of them sets all three. AbsoluteValue is the sign bit of the int.
    /// </summary>
    [Flags]
    public enum ItemFlagBits : int
    {
        Visible = 1,
        Apply = 2,
        ButtonRequired = 4,
        OnEnter = 8,
        Hidden = 16,
        Unselectable = 32,
        HasAction = 64,
        Update = 128,
        Cycle = 256,
        Help = 512,
        Timed = 1024,
        HelpBox = 2048,
        DefaultHelp = 4096,
        SelectedFromPrevious = 8192,
        CopyValue = 16384,
        CopyDelta = 32768,
        Refresh = 65536,
        IntegerValue = 131072,
        IntegerSlide = 131072,
        IntegerStep = 131072,
        ScrollOnly = 262144,
        RealTime = 524288,
        OnExit = 1048576,
        OnExitReal = 2097152,
        NoSubmenuReset = 4194304,
        AlwaysEnter = 8388608,
        SelectedOnEnter = 16777216,
        NoMod = 33554432,
        NoFontCopy = 67108864,
        RenderOnly = 134217728,
        ScrollDown = 268435456,
        ScrollUp = 536870912,
        Floor = 1073741824,
        AbsoluteValue = -2147483648
    }
    public delegate void ActionHandler(MenuItem.ActionEntry entry);
    /// <summary>
    /// Finish and Finished share the value 3, so either name refers to the same stage.
    /// </summary>
    public enum LoadStage : int
    {
        Start = 0,
        Middle = 1,
        End = 2,
        Finish = 3,
        Finished = 3,
        Closed = 4
    }

    /// <summary>
    /// Selects what ParseText fills. Text goes to TextSource, CachedText and ValueBinding; HelpText
    /// goes to ValueSource, AlternateText and SecondaryBinding. Clear, being below Text, makes
    /// ParseTextBody skip the leading text token and read only binding arguments into ValueBinding.
    /// </summary>
    public enum TextKind : int
    {
        Clear = -1,
        Text = 0,
        HelpText = 1
    }

    /// <summary>
    /// One action in an item's chain. NextAction points to the entry added just before it, so the
    /// chain runs from newest to oldest. Parameters holds the parsed arguments and, for Cfg kinds,
    /// the Cfg target set up by ParseCfg.
    /// </summary>
    public class ActionEntry
    {
        public ActionKind Kind;
        public ScriptContext Parameters;
        public ItemFlagBits Flags;
        public ActionEntry NextAction;
    }
    /// <summary>
    /// Each list made by CreateActionList is registered here through the StackNode constructor,
    /// which takes this field by reference.
    /// </summary>
    public static StackNode ActionListBuilder = null;
    public static StackNode SecondaryListBuilder = null;
    /// <summary>
    /// Counts actions added to any item by AddAction; ClearItem and ResetItem zero only the
    /// per-item ActionCount, not this total.
    /// </summary>
    public static int TotalActionCount;
    /// <summary>
    /// Set by the checkbutton, slidebutton, cyclebutton, pressbutton, submenu and submenuif
    /// keywords. ParseItem warns when checkbutton or a slide, cycle or press keyword finds it
    /// already set.
    /// </summary>
    public ButtonKind ButtonType;
    public ButtonKind SavedButtonType;
    /// <summary>
    /// Head of a chain of ScriptContext lists. In the first list, nodes 0 to 2 are the minimum,
    /// maximum and step copied from the mirrored action, and index -1 reads the current value. For
    /// submenu buttons, node 0 is the menu name, node 3 the entered flag and nodes from 4 on the
    /// submenu's arguments. Lists after the first are ShowIf and SelectableIf conditions.
    /// </summary>
    public ScriptContext ActionList;
    public CMenu SubMenu;
    public SlideType SlideKind;
    public ItemFlagBits ItemFlags;
    /// <summary>
    /// Number of entries in the chain starting at LastAction; GetAction uses it to turn an
    /// oldest-first index into a step count.
    /// </summary>
    public int ActionCount;
    public int Index;
    public int LifeTicks;
    /// <summary>
    /// Number of lists in the ActionList chain; GetActionList rejects indexes at or above it and
    /// EvaluateActions loops from 1 up to it.
    /// </summary>
    public int ActionListCount;
    /// <summary>
    /// Oldest-first index of the action whose Cfg target the button mirrors, or -1. ParseItem sets
    /// it after resolving copyAction, and Draw and IsIntegerSlide read Actions at this index.
    /// </summary>
    public int CopiedActionIndex;
    /// <summary>
    /// Indexed by Draw (at CopiedActionIndex, and at 0 for linked items), by IsIntegerSlide and by
    /// ClearItem up to ActionCount; ResetItem sets it to null.
    /// </summary>
    public ActionEntry[] Actions;
    public ActionEntry LastAction;
    /// <summary>
    /// Item used by activatedbypreviousitem and selectedfrompreviousitem when those keywords are
    /// given no item name.
    /// </summary>
    public MenuItem PreviousItem;
    public CMenu OwnerMenu;
    /// <summary>
    /// Formula whose string value names a scene GameObject; it is set by the connectto3dobject
    /// keyword and resolved in GetConnectedObject.
    /// </summary>
    public FormulaEvaluator.Node SceneObject;
    /// <summary>
    /// Menu and item being parsed or drawn. DescribeLocation and DescribeMenuState read them so
    /// warnings can say where they arose; ParseItem sets both and Draw sets CurrentItem.
    /// </summary>
    public static CMenu CurrentMenu;
    public static MenuItem CurrentItem;
    public static int CurrentAction;
    /// <summary>
    /// New action lists start with this shared entry as their Cfg entry, since CreateActionList
    /// assigns it. A list keeps it until code such as the checkbutton section/name form or the Cfg
    /// copy in ParseItem gives the list its own entry.
    /// </summary>
    public static IniFile.CEntry DefaultEntry = new IniFile.CEntry();
    public static ScriptContext EmptyActions = new ScriptContext();
    /// <summary>
    /// Scratch copy Draw uses to save the default help item's display while borrowing it to draw a
    /// help box, and then to put it back.
    /// </summary>
    private static readonly MenuEntry HelpDisplayBackup = new MenuEntry();
    /// <summary>
    /// SavedBounds and SavedStyle hold an ImageGi target's bounds and default style while Draw
    /// draws that target with this item's look. They are restored before Draw returns.
    /// </summary>
    private static Rect SavedBounds;
    /// <summary>
    /// Reusable text buffer for the entry keys and item names Draw builds from a label or key plus
    /// a computed index. Its contents only matter within one such build.
    /// </summary>
    private static CStringBuilder NameBuilder = new CStringBuilder();
    private static readonly TextStyle SavedStyle = new TextStyle();

    /// <summary>
    /// Returns the display label, or a marker when the label is null.
    /// </summary>
    public override string ToString()
    {
        if (this.Display.Label == null)
        {
            return "--null--";
        }
        return this.Display.Label;
    }

    public MenuEntry Display = new MenuEntry();
    /// <summary>
    /// Alternate entries for check and slide buttons. For a check button, [0] is drawn when the
    /// value matches the on value and [1] otherwise; for a slider, [0] is the track and [1] the
    /// knob. When both are null, the item draws through Display alone.
    /// </summary>
    public MenuEntry[] SplitDisplays = new MenuEntry[2];

    /// <summary>
    /// Only the owner is set here; call ResetItem before ParseItem so ActionList exists.
    /// </summary>
    public MenuItem(CMenu owner)
    {
        this.OwnerMenu = owner;
    }

    /// <summary>
    /// Builds the suffix appended to parse warnings. The second field is ItemCount + 1, the
    /// one-based number of the item being parsed. For example, in menu "Options" with ItemCount 2,
    /// an item labelled "Sound" with CMenu.CurrentPath "p" gives " in Item 'Options/3/Sound (p)'".
    /// Without a current menu the name is "[Not In Menu]" and the number -1.
    /// </summary>
    public static string DescribeLocation()
    {
        return string.Format(" in Item '{0}/{1:D}/{2} ({3})'", new object[]
        {
            ((MenuItem.CurrentMenu == null) ? "[Not In Menu]" : MenuItem.CurrentMenu.MenuName),
            ((MenuItem.CurrentMenu == null) ? -1 : (MenuItem.CurrentMenu.ItemCount + 1)),
            (MenuItem.CurrentItem == null) ? "[Not In Item]" : MenuItem.CurrentItem.Display.Label,
            CMenu.CurrentPath
        });
    }

    /// <summary>
    /// Describes the global menu state for the missing-submenu warning in Draw. The item index is
    /// -1 when there is no current item, and the menus and item are passed as objects to
    /// string.Format, which formats them through ToString.
    /// </summary>
    public static string DescribeMenuState()
    {
        const string format = " TopMenu = {0} ; CurrentMenu = {1} ; CurrentItem = {2}-{3} ; CurrentAction = {4}";
        object[] args = new object[]
        {
            (MenuManager.ActiveMenu == null) ? null : MenuManager.ActiveMenu,
            (MenuManager.FocusMenu == null) ? null : MenuManager.FocusMenu,
            (MenuItem.CurrentItem == null) ? -1 : MenuItem.CurrentItem.Index,
            MenuItem.CurrentItem,
            MenuItem.CurrentAction
        };
        return string.Format(format, args);
    }

    /// <summary>
    /// Unlike DescribeLocation, this uses the focused menu and its selected index (+1 for one-based
    /// numbering) rather than the menu being parsed, so it describes runtime state. It requires
    /// MenuManager.FocusMenu to be non-null.
    /// </summary>
    public string DescribeItem()
    {
        return string.Format(" in Item '{0}/{1:D}/{2}'", new object[]
        {
            MenuManager.FocusMenu.MenuName,
            MenuManager.FocusMenu.SelectedItemIndex + 1,
            this.Display.Label
        });
    }

    /// <summary>
    /// Creates a list whose node count matches size. EnsureNodes takes the highest index to create,
    /// as the check in ParseSubMenu that EnsureNodes(3) yields four nodes shows, so size 3 gives
    /// nodes 0 to 2 and the default size 0 passes -1. The new list starts with DefaultEntry as its
    /// Cfg entry.
    /// </summary>
    public static ScriptContext CreateActionList(int size = 0)
    {
        ScriptContext context = new ScriptContext();
        new StackNode(ref MenuItem.ActionListBuilder, context);
        context.EnsureNodes(size - 1);
        context.Entry = MenuItem.DefaultEntry;
        return context;
    }

    /// <summary>
    /// The first list becomes ActionList itself, and later ones are attached after the existing
    /// lists by AppendToEnd. Index 0 therefore stays the main list, and conditions take indexes 1,
    /// 2 and so on in parse order, which is the order EvaluateActions combines them in.
    /// </summary>
    public ScriptContext AddActionList(int size = 0)
    {
        ScriptContext context = MenuItem.CreateActionList(size);
        if (this.ActionList == null)
        {
            this.ActionList = context;
        }
        else
        {
            context.AppendToEnd(this.ActionList);
        }
        this.ActionListCount++;
        return context;
    }

    /// <summary>
    /// Walks the Next links from the head. The unsigned cast rejects negative and too-large indexes
    /// in one test, since -1 becomes 4294967295; such calls fail the check and get the head list.
    /// The walk also stops early if the chain is shorter than ActionListCount.
    /// </summary>
    public ScriptContext GetActionList(int index)
    {
        if ((uint)index >= this.ActionListCount)
        {
            CAssert.Check(false, "");
            return this.ActionList;
        }
        ScriptContext context = this.ActionList;
        for (; index != 0; index--)
        {
            if (context.Next == null)
            {
                break;
            }
            context = (context.Next as ScriptContext);
            CAssert.Check(context != null, "");
        }
        return context;
    }

    /// <summary>
    /// Reads a graph name and, if the menu has such a graph, one or two padding values. A missing
    /// second value repeats the first, so "bg Frame 4" gives padding (4, 4). When no graph matches,
    /// null is returned and the padding tokens stay unread; ParseItem resumes at the next line
    /// regardless.
    /// </summary>
    public MenuEntry.Slot ParseBackground(string script, ref int pos, CMenu menu)
    {
        string token = GameUtils.ReadToken(script, ref pos, true, false);
        MenuEntry graph = CMenu.FindGraphItem(token, menu, this);
        if (graph != null)
        {
            MenuEntry.Slot slot = new MenuEntry.Slot();
            slot.Entry = graph;
            token = GameUtils.ReadToken(script, ref pos, true, false);
            slot.Padding.x = menu.ParseFloat(token);
            token = GameUtils.ReadToken(script, ref pos, true, false);
            slot.Padding.y = ((token.Length <= 0) ? slot.Padding.x : menu.ParseFloat(token));
            return slot;
        }
        return null;
    }

    /// <summary>
    /// Reads x and y, then optional horizontal and vertical alignment words, and returns the
    /// updated alignSet so later Font, Image and Object3d keywords keep explicit alignment.
    /// alignSet becomes true once a horizontal word is present, even an unrecognized one.
    /// </summary>
    public bool ParsePosition(string script, ref int pos, CMenu menu, bool alignSet, string keyword = "Pos")
    {
        string xText = GameUtils.ReadToken(script, ref pos, true, false);
        string yText = null;
        if (xText.Length == 0)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Pos' {0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
        }
        else
        {
            // Coordinates go through ExpandPathSuffix before both the numeric parse and any later
            // binding, so the binding text matches what was parsed.
            xText = GameUtils.ExpandPathSuffix(xText);
            this.Display.Offset.x = menu.ParseFloat(xText);
            yText = GameUtils.ReadToken(script, ref pos, true, false);
            if (yText.Length == 0)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Pos x' {0}\n", new object[]
                {
                    MenuItem.DescribeLocation()
                });
            }
            else
            {
                yText = GameUtils.ExpandPathSuffix(yText);
                this.Display.Offset.y = menu.ParseFloat(yText);
                string align = GameUtils.ReadToken(script, ref pos, true, false);
                if (align.Length > 0)
                {
                    if (align.Equals("Center", StringComparison.OrdinalIgnoreCase))
                    {
                        this.Display.DefaultState.HorizontalAlign = GuiManager.TextAlign.Center;
                    }
                    else if (align.Equals("Left", StringComparison.OrdinalIgnoreCase))
                    {
                        // Left and Right map to the Start2 and End members of TextAlign, matching
                        // Up/Top and Down/Bottom for the vertical edge.
                        this.Display.DefaultState.HorizontalAlign = GuiManager.TextAlign.Start2;
                    }
                    else if (align.Equals("Right", StringComparison.OrdinalIgnoreCase))
                    {
                        this.Display.DefaultState.HorizontalAlign = GuiManager.TextAlign.End;
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a keyword for Pos in Item {1}\n", new object[]
                        {
                            align,
                            MenuItem.DescribeLocation()
                        });
                    }
                    align = GameUtils.ReadToken(script, ref pos, true, false);
                    if (align.Length > 0)
                    {
                        if (align.Equals("Center", StringComparison.OrdinalIgnoreCase))
                        {
                            this.Display.DefaultState.VerticalAlign = GuiManager.TextAlign.Center;
                        }
                        else if (align.Equals("Up", StringComparison.OrdinalIgnoreCase) || align.Equals("Top", StringComparison.OrdinalIgnoreCase))
                        {
                            this.Display.DefaultState.VerticalAlign = GuiManager.TextAlign.Start2;
                        }
                        else if (align.Equals("Down", StringComparison.OrdinalIgnoreCase) || align.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                        {
                            this.Display.DefaultState.VerticalAlign = GuiManager.TextAlign.End;
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a keyword for Pos in Item {1}\n", new object[]
                            {
                                align,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else if (!alignSet && MenuManager.DefaultFontJustifies)
                    {
                        // Only a horizontal word was given. Unless alignment was set earlier, the
                        // vertical edge comes from the menu's "Default" font when the global
                        // DefaultFontJustifies switch is on.
                        LoadedTextStyle defaultFont = menu.FindFont("Default");
                        if (defaultFont != null)
                        {
                            this.Display.DefaultState.VerticalAlign = defaultFont.VerticalAlign;
                        }
                    }
                    alignSet = true;
                }
            }
        }
        // A coordinate starting with a special prefix makes both coordinates live: two bindings
        // are evaluated from the texts, Offset takes their current numbers, and LastOffset is
        // synced to them.
        if ((xText.Length > 0 && GameUtils.IsSpecialPrefix(xText[0])) || (yText != null && yText.Length > 0 && GameUtils.IsSpecialPrefix(yText[0])))
        {
            this.Display.PositionBindings = new ScriptNode[]
            {
                ScriptNode.Create(null),
                ScriptNode.Create(null)
            };
            this.Display.PositionBindings[0].Evaluate(xText, this, menu);
            this.Display.PositionBindings[1].Evaluate(yText, this, menu);
            this.Display.Offset.x = (float)this.Display.PositionBindings[0].GetDouble();
            this.Display.Offset.y = (float)this.Display.PositionBindings[1].GetDouble();
            this.Display.LastOffset = this.Display.Offset;
        }
        return alignSet;
    }

    /// <summary>
    /// Parses one action command and returns the position after it. The new entry is pushed on the
    /// chain before the command is known, so an unrecognized command still leaves an entry of kind
    /// None. MenuManager.Instance.TryGetOptionValue gets the first chance at the command. Otherwise
    /// the branches below set the kind and either parse their own arguments or set paramCount (how
    /// many to read) and optionalCount (how many of those may be missing) for the shared loop after
    /// them.
    /// </summary>
    public int ParseAction(string script, int pos, CMenu menu, string command = null)
    {
        ActionEntry action = this.AddAction();
        int paramCount = 0;
        int optionalCount = 0;
        bool colorParams = false;
        // The entry's fields are reset here because later code ORs flags into them and tests
        // Parameters for null.
        action.Flags = (ItemFlagBits)0;
        action.Parameters = null;
        // ParseOnAction passes the command word it already read; direct callers pass null and the
        // word is read here in lower case, which is why the branches compare lowercase literals.
        if (command == null)
        {
            command = GameUtils.ReadTokenLower(script, ref pos, true, false);
        }
        // When the option hook handles the command, paramCount stays 0, so the parameter loop is
        // skipped, but the DoNotSaveSection test and the trailing !OnEnter check below still run.
        if (!MenuManager.Instance.TryGetOptionValue(this, action, command, script, ref pos, menu))
        {
            if (command == "menu")
            {
                // The menu name is taken verbatim and parsed as the first node. The loop then
                // keeps calling ParseInto until the static ScriptContext.ParseOk turns false, so
                // the remaining tokens on the line become menu arguments.
                command = GameUtils.ReadToken(script, ref pos, true, false);
                action.Parameters = MenuItem.CreateActionList(0);
                if (command.Length > 0)
                {
                    action.Kind = ActionKind.Menu;
                    action.Parameters.Parse(command, this, menu, -2);
                    while (ScriptContext.ParseOk)
                    {
                        pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: no menu name specified after Action command 'menu' {0}\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else if (command == "confirmbox")
            {
                // ConfirmBox stores the text code, then parses the next command on the same line
                // recursively. That nested action is added after this one, so in oldest-first
                // order it directly follows the ConfirmBox entry. With no text code, no nested
                // action is parsed.
                action.Parameters = MenuItem.CreateActionList(0);
                action.Kind = ActionKind.ConfirmBox;
                command = GameUtils.ReadToken(script, ref pos, true, false);
                if (command.Length > 0)
                {
                    action.Parameters.Parse(command, this, menu, -2);
                    pos = this.ParseAction(script, pos, menu, null);
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: no TextCode specified for 'ConfirmBox' command {0}\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else if (command == "exit")
            {
                action.Kind = ActionKind.Exit;
                // Required parameters are paramCount - optionalCount: Exit reads one optional
                // parameter, and StartGame two of which one is required.
                paramCount = (optionalCount = 1);
            }
            else if (command == "startgame")
            {
                action.Kind = ActionKind.StartGame;
                paramCount = 2;
                optionalCount = 1;
            }
            else if (command == "stopgame")
            {
                action.Kind = ActionKind.StopGame;
                action.Parameters = MenuItem.CreateActionList(0);
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
            }
            else if (command == "restartgame")
            {
                action.Kind = ActionKind.RestartGame;
            }
            else if (command == "menuback")
            {
                action.Kind = ActionKind.MenuBack;
                // The first MenuBack item that is neither hidden nor unselectable becomes the
                // menu's back slot (Slots[3]). Only flags from keywords earlier in the same item
                // count, since later lines have not been parsed yet.
                if (menu.Slots[3] == null && (this.ItemFlags & ItemFlagBits.Hidden) == (ItemFlagBits)0 && (this.ItemFlags & ItemFlagBits.Unselectable) == (ItemFlagBits)0)
                {
                    menu.Slots[3] = this;
                }
            }
            else if (command == "menuexit")
            {
                action.Kind = ActionKind.MenuExit;
            }
            else if (command == "setcfg" || command == "togglecfg" || command == "slidecfg" || command == "listcfg" || command == "numbercfg" || command == "stringcfg" || command == "boundcfg" || command == "keycfg" || command == "setkeycfg" || command == "joycfg" || command == "setjoycfg" || command == "textcfg" || command == "filenamecfg" || command == "editcfg" || command == "cycleprofile" || command == "cycledemo" || command == "catcfg" || command == "muladdmulcfg" || command == "divcfg" || command == "getnbnetworkprovider" || command == "hostsession" || command == "getsessionstatus" || command == "getnbhostedgame" || command == "getpings" || command == "checknewbuild" || command == "getserverlist" || command == "pingserverlist" || command == "connectiontest" || command == "getstringlang" || command == "setstringformat" || command == "print" || command == "setlangcfg" || command == "namedusedcfg" || command == "givereputation" || command == "setcdkey" || command == "register" || command == "checktrial" || command == "encrypt" || command == "decrypt" || command == "getshortcutinfo" || command == "setlangcfgrt" || command == "anykeycfg" || command == "joinsession")
            {
                // These Cfg-style commands share ParseActionParams. The kind is set from the word
                // first; "setcfg" and "cycledemo" both fall through to SetCfg. The word itself is
                // passed along for warnings.
                string keyword = command;
                if (command == "setjoycfg")
                {
                    action.Kind = ActionKind.SetJoyCfg;
                }
                else if (command == "joycfg")
                {
                    action.Kind = ActionKind.JoyCfg;
                }
                else if (command == "setkeycfg")
                {
                    action.Kind = ActionKind.SetKeyCfg;
                }
                else if (command == "keycfg")
                {
                    action.Kind = ActionKind.KeyCfg;
                }
                else if (command == "anykeycfg")
                {
                    action.Kind = ActionKind.AnyKeyCfg;
                }
                else if (command == "stringcfg")
                {
                    action.Kind = ActionKind.StringCfg;
                }
                else if (command == "textcfg")
                {
                    action.Kind = ActionKind.TextCfg;
                }
                else if (command == "filenamecfg")
                {
                    action.Kind = ActionKind.FilenameCfg;
                }
                else if (command == "editcfg")
                {
                    action.Kind = ActionKind.EditCfg;
                }
                else if (command == "numbercfg")
                {
                    action.Kind = ActionKind.NumberCfg;
                }
                else if (command == "slidecfg")
                {
                    action.Kind = ActionKind.SlideCfg;
                }
                else if (command == "listcfg")
                {
                    action.Kind = ActionKind.ListCfg;
                }
                else if (command == "boundcfg")
                {
                    action.Kind = ActionKind.BoundCfg;
                }
                else if (command == "togglecfg")
                {
                    action.Kind = ActionKind.ToggleCfg;
                }
                else if (command == "cycleprofile")
                {
                    action.Kind = ActionKind.CycleProfile;
                }
                else if (command == "catcfg")
                {
                    action.Kind = ActionKind.CatCfg;
                }
                else if (command == "muladdmulcfg")
                {
                    action.Kind = ActionKind.MulAddMulCfg;
                }
                else if (command == "divcfg")
                {
                    action.Kind = ActionKind.DivCfg;
                }
                else if (command == "getnbnetworkprovider")
                {
                    action.Kind = ActionKind.GetNbNetworkProvider;
                }
                else if (command == "hostsession")
                {
                    action.Kind = ActionKind.HostSession;
                }
                else if (command == "getsessionstatus")
                {
                    action.Kind = ActionKind.GetSessionStatus;
                }
                else if (command == "getnbhostedgame")
                {
                    action.Kind = ActionKind.GetNbHostedGame;
                }
                else if (command == "getserverlist")
                {
                    action.Kind = ActionKind.GetServerList;
                }
                else if (command == "getpings")
                {
                    action.Kind = ActionKind.GetPings;
                }
                else if (command == "checknewbuild")
                {
                    action.Kind = ActionKind.CheckNewBuild;
                }
                else if (command == "register")
                {
                    action.Kind = ActionKind.Register;
                }
                else if (command == "checktrial")
                {
                    action.Kind = ActionKind.CheckTrial;
                }
                else if (command == "pingserverlist")
                {
                    action.Kind = ActionKind.PingServerList;
                }
                else if (command == "connectiontest")
                {
                    action.Kind = ActionKind.ConnectionTest;
                }
                else if (command == "getstringlang")
                {
                    action.Kind = ActionKind.GetStringLang;
                }
                else if (command == "setstringformat")
                {
                    action.Kind = ActionKind.SetStringFormat;
                }
                else if (command == "print")
                {
                    action.Kind = ActionKind.Print;
                }
                else if (command == "setlangcfg")
                {
                    action.Kind = ActionKind.SetLangCfg;
                }
                else if (command == "namedusedcfg")
                {
                    action.Kind = ActionKind.NamedUsedCfg;
                }
                else if (command == "givereputation")
                {
                    action.Kind = ActionKind.GiveReputation;
                }
                else if (command == "setcdkey")
                {
                    action.Kind = ActionKind.SetCdKey;
                }
                else if (command == "encrypt")
                {
                    action.Kind = ActionKind.Encrypt;
                }
                else if (command == "decrypt")
                {
                    action.Kind = ActionKind.Decrypt;
                }
                else if (command == "getshortcutinfo")
                {
                    action.Kind = ActionKind.GetShortcutInfo;
                }
                else if (command == "setlangcfgrt")
                {
                    action.Kind = ActionKind.SetLangCfgRt;
                }
                else if (command == "joinsession")
                {
                    action.Kind = ActionKind.JoinSession;
                }
                else
                {
                    action.Kind = ActionKind.SetCfg;
                }
                // Passing ActionKind.None makes ParseActionParams use the kind just stored on the
                // entry.
                pos = this.ParseActionParams(action, keyword, script, pos, menu, ActionKind.None, 0, 0);
            }
            else if (command == "slidevideohertz")
            {
                // The video sliders take only a Cfg target. HasAction marks the entry as bound to
                // a Cfg, which the button copy step in ParseItem looks for.
                action.Kind = ActionKind.SlideVideoHertz;
                action.Flags |= ItemFlagBits.HasAction;
                action.Parameters = MenuItem.CreateActionList(0);
                pos = this.ParseCfg(action.Parameters, script, pos, menu);
            }
            else if (command == "slidevideosize")
            {
                action.Kind = ActionKind.SlideVideoSize;
                action.Flags |= ItemFlagBits.HasAction;
                action.Parameters = MenuItem.CreateActionList(0);
                pos = this.ParseCfg(action.Parameters, script, pos, menu);
            }
            else if (command == "restorecfg")
            {
                action.Kind = ActionKind.RestoreCfg;
            }
            else if (command == "savecfg")
            {
                action.Kind = ActionKind.SaveCfg;
            }
            else if (command == "apply")
            {
                action.Kind = ActionKind.Apply;
                // Besides the entry, the item gets the Apply flag, which EvaluateActions uses to
                // keep the item hidden until edits are pending.
                this.ItemFlags |= ItemFlagBits.Apply;
            }
            else if (command == "restartsound")
            {
                action.Kind = ActionKind.RestartSound;
            }
            else if (command == "updatefxvolume")
            {
                action.Kind = ActionKind.UpdateFxVolume;
            }
            else if (command == "updatemusicvolume")
            {
                action.Kind = ActionKind.UpdateMusicVolume;
            }
            else if (command == "updatevideo")
            {
                action.Kind = ActionKind.UpdateVideo;
            }
            else if (command == "updatedisplay")
            {
                action.Kind = ActionKind.UpdateDisplay;
            }
            else if (command == "updaterenderstate")
            {
                action.Kind = ActionKind.UpdateRenderState;
            }
            else if (command == "updatecontrollers")
            {
                action.Kind = ActionKind.UpdateControllers;
            }
            else if (command == "updatemouse")
            {
                action.Kind = ActionKind.UpdateMouse;
                // Here optionalCount stays 0, so UpdateMouse needs both parameters and
                // UpdateCursor its single one.
                paramCount = 2;
            }
            else if (command == "updatecursor")
            {
                action.Kind = ActionKind.UpdateCursor;
                paramCount = 1;
            }
            else if (command == "updateprofile")
            {
                action.Kind = ActionKind.UpdateProfile;
            }
            else if (command == "updatelasthiscore")
            {
                action.Kind = ActionKind.UpdateLastHiscore;
                // The hiscore menu is a single required argument; ParseOk being false right after
                // ParseInto means it was missing.
                action.Parameters = MenuItem.CreateActionList(0);
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                if (!ScriptContext.ParseOk)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: no menu specified after 'UpdateLastHiscore' {0}\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else if (command == "restart")
            {
                action.Kind = ActionKind.Restart;
            }
            else if (command == "findbestmode")
            {
                action.Kind = ActionKind.FindBestMode;
                paramCount = 1;
                optionalCount = 1;
            }
            else if (command == "selectnext")
            {
                action.Kind = ActionKind.SelectNext;
            }
            else if (command == "giveup")
            {
                action.Kind = ActionKind.GiveUp;
            }
            else if (command == "select" || command == "selectnextvisible")
            {
                // The target item is optional only for SelectNextVisible; Select warns when it is
                // missing.
                action.Kind = ((command == "selectnextvisible") ? ActionKind.SelectNextVisible : ActionKind.Select);
                action.Parameters = MenuItem.CreateActionList(0);
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                if (!ScriptContext.ParseOk && action.Kind != ActionKind.SelectNextVisible)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: no Item specified after '{0}' {1}\n", new object[]
                    {
                        command,
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else if (command == "saveini")
            {
                action.Kind = ActionKind.SaveIni;
            }
            else if (command == "restoreini")
            {
                action.Kind = ActionKind.RestoreIni;
            }
            else if (command == "menusave")
            {
                action.Kind = ActionKind.MenuSave;
            }
            else if (command == "menurestore")
            {
                action.Kind = ActionKind.MenuRestore;
            }
            else if (command == "saveinisection")
            {
                action.Kind = ActionKind.SaveIniSection;
                // The four ini section commands read up to three parameters, of which only the
                // first is required.
                paramCount = 3;
                optionalCount = 2;
            }
            else if (command == "loadinisection")
            {
                action.Kind = ActionKind.LoadIniSection;
                paramCount = 3;
                optionalCount = 2;
            }
            else if (command == "saveallinisectionfromroot")
            {
                action.Kind = ActionKind.SaveAllIniSectionFromRoot;
                paramCount = 3;
                optionalCount = 2;
            }
            else if (command == "loadallinisectionfromroot")
            {
                action.Kind = ActionKind.LoadAllIniSectionFromRoot;
                paramCount = 3;
                optionalCount = 2;
            }
            else if (command == "getiniinfo")
            {
                action.Kind = ActionKind.GetIniInfo;
                // Up to four arguments are read in order. The names array only labels the first
                // missing one in the warning, and reading stops there.
                action.Parameters = MenuItem.CreateActionList(0);
                string[] names = new string[]
                {
                    "IniFileMask",
                    "Ini",
                    "DstSection",
                    "NbSlot"
                };
                for (int i = 0; i < 4; i++)
                {
                    pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                    if (!ScriptContext.ParseOk)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no '{0}' specified after 'GetIniInfo' {1}\n", new object[]
                        {
                            names[i],
                            MenuItem.DescribeLocation()
                        });
                        break;
                    }
                }
            }
            else if (command == "emitvideomode")
            {
                action.Kind = ActionKind.EmitVideoMode;
                action.Parameters = MenuItem.CreateActionList(0);
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
            }
            else if (command == "emitvideodevice")
            {
                action.Kind = ActionKind.EmitVideoDevice;
                action.Parameters = MenuItem.CreateActionList(0);
                pos = this.ParseCfg(action.Parameters, script, pos, menu);
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
            }
            else if (command == "resethelptext")
            {
                action.Kind = ActionKind.ResetHelpText;
            }
            else if (command == "resetsubmenus")
            {
                action.Kind = ActionKind.ResetSubmenus;
            }
            else if (command == "function")
            {
                action.Kind = ActionKind.Function;
                action.Parameters = MenuItem.CreateActionList(0);
                // Node 0 is pre-filled with an empty object node, so the function arguments start
                // at node 1. Six ParseInto calls follow without checking ParseOk in between.
                action.Parameters.AddNode().Value = new FormulaEvaluator.ObjectNode(null);
                for (int j = 0; j <= 5; j++)
                {
                    pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                }
            }
            else if (command == "donotsavesection")
            {
                action.Kind = ActionKind.DoNotSaveSection;
                paramCount = 2;
                optionalCount = 1;
            }
            else if (command == "resettime")
            {
                action.Kind = ActionKind.ResetTime;
            }
            else if (command == "sysopen" || command == "sysopenlang")
            {
                action.Kind = ActionKind.SysOpen;
                action.Parameters = MenuItem.CreateActionList(0);
                if (command == "sysopenlang")
                {
                    // The language variant is recorded by setting IntegerValue on the entry, not
                    // by a separate kind.
                    action.Flags |= ItemFlagBits.IntegerValue;
                }
                // Arguments are read until ParseInto reports none left. The do-while makes at
                // least one call, so NodeCount afterwards tells whether any argument was given.
                do
                {
                    pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                }
                while (ScriptContext.ParseOk);
                if (action.Parameters.NodeCount == 0)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: no parameter specified after 'SysOpen' {0}\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else if (command == "deleteprofile")
            {
                action.Kind = ActionKind.DeleteProfile;
                paramCount = 1;
            }
            else if (command == "render")
            {
                action.Kind = ActionKind.Render;
            }
            else if (command == "closesession")
            {
                action.Kind = ActionKind.CloseSession;
            }
            else if (command == "setnetworkport")
            {
                action.Kind = ActionKind.SetNetworkPort;
                paramCount = 1;
            }
            else if (command == "setnetworklag")
            {
                action.Kind = ActionKind.SetNetworkLag;
                paramCount = 1;
            }
            else if (command == "gethostinfo")
            {
                action.Kind = ActionKind.GetHostInfo;
                paramCount = 2;
            }
            else if (command == "getserverinfo")
            {
                action.Kind = ActionKind.GetServerInfo;
                paramCount = 3;
            }
            else if (command == "banclient")
            {
                action.Kind = ActionKind.BanClient;
            }
            else if (command == "stopaction" || command == "breakaction")
            {
                action.Kind = ActionKind.StopAction;
            }
            else if (command == "clearcfg")
            {
                action.Kind = ActionKind.ClearCfg;
                // ClearCfg needs all five parameters, since optionalCount is 0.
                paramCount = 5;
            }
            else if (command == "setmaxchatline")
            {
                action.Kind = ActionKind.SetMaxChatLine;
                paramCount = 1;
            }
            else if (command == "addchatmessage")
            {
                action.Kind = ActionKind.AddChatMessage;
            }
            else if (command == "pause")
            {
                action.Kind = ActionKind.Pause;
            }
            else if (command == "setcolor")
            {
                action.Kind = ActionKind.SetColor;
                paramCount = 3;
                optionalCount = 2;
                // colorParams lets the shared loop store literal colors directly instead of
                // parsing them as expressions. SetColor reads up to three with one required;
                // SetColorBg and SetColorImg read one each.
                colorParams = true;
            }
            else if (command == "setcolorbg")
            {
                action.Kind = ActionKind.SetColorBg;
                paramCount = 1;
                colorParams = true;
            }
            else if (command == "setcolorimg")
            {
                action.Kind = ActionKind.SetColorImg;
                paramCount = 1;
                colorParams = true;
            }
            else if (command == "setimage")
            {
                action.Kind = ActionKind.SetImage;
                // The image name is read raw, and the image is fetched or created now; the object
                // node keeps it until ClearItem releases it.
                command = GameUtils.ReadToken(script, ref pos, true, false);
                action.Parameters = MenuItem.CreateActionList(0);
                action.Parameters.AddNode().Value = new FormulaEvaluator.ObjectNode(Image.GetOrCreate(command, true, false));
            }
            else if (command == "buzzsound")
            {
                action.Kind = ActionKind.BuzzSound;
            }
            else if (command == "playsound")
            {
                action.Kind = ActionKind.PlaySound;
                paramCount = 3;
                optionalCount = 2;
            }
            else if (command == "instantrepeat")
            {
                action.Kind = ActionKind.InstantRepeat;
                // One optional parameter.
                optionalCount = (paramCount = 1);
            }
            else if (command == "setaltlanguage")
            {
                action.Kind = ActionKind.SetAltLanguage;
                paramCount = 2;
            }
            else if (command == "break")
            {
                action.Kind = ActionKind.Break;
                // The warning is logged when the script is parsed, and the Break entry stays in
                // the chain.
                UnityEngine.Debug.LogWarningFormat("Break in Action from '{0}' {1} [For Debugging]\n", new object[]
                {
                    command,
                    MenuItem.DescribeLocation()
                });
            }
            else if (command == "crash")
            {
                action.Kind = ActionKind.Crash;
            }
            else if (command == "log")
            {
                action.Kind = ActionKind.Log;
                paramCount = 1;
            }
            else if (command == "copytoclipboard")
            {
                action.Kind = ActionKind.CopyToClipboard;
                paramCount = 1;
            }
            else if (command == "setdefaultshortcuts")
            {
                action.Kind = ActionKind.SetDefaultShortcuts;
            }
            else if (command == "opendataprivacyurl")
            {
                action.Kind = ActionKind.OpenDataPrivacyUrl;
            }
            else if (command == "updateanalytics")
            {
                action.Kind = ActionKind.UpdateAnalytics;
                paramCount = 1;
            }
            else if (command == "hidemousethisframe")
            {
                action.Kind = ActionKind.HideMouseThisFrame;
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a recognized Action command {1}\n", new object[]
                {
                    command,
                    MenuItem.DescribeLocation()
                });
                // Unknown commands are logged and kept as a None entry, so ActionCount and
                // oldest-first indexes still count them.
                action.Kind = ActionKind.None;
            }
        }
        // Shared parameter loop: it reads up to paramCount arguments, stops at the first that
        // ParseInto cannot read, and warns only if fewer than paramCount - optionalCount were
        // read. For SetColor (3 parameters, 2 optional), a line with one color reads 1, which is
        // not below 1, so no warning is logged.
        if (paramCount != 0)
        {
            if (action.Parameters == null)
            {
                action.Parameters = MenuItem.CreateActionList(0);
            }
            int read = 0;
            while (read < paramCount)
            {
                bool parsedColor = false;
                if (colorParams)
                {
                    // The look-ahead works on a copy of pos, so a token that is not a literal
                    // color stays unread for ParseInto. A literal is any non-empty token not
                    // starting with '!' or a special prefix; it becomes a ColorNode and pos moves
                    // past it.
                    int lookAhead = pos;
                    string text = GameUtils.ReadToken(script, ref lookAhead, true, false);
                    if (text.Length > 0 && text[0] != '!' && !GameUtils.IsSpecialPrefix(text[0]))
                    {
                        action.Parameters.AddNode().Value = new FormulaEvaluator.ColorNode(CMenu.ParseColorNumber(text));
                        pos = lookAhead;
                        parsedColor = true;
                    }
                }
                if (!parsedColor)
                {
                    // The final flag passed to ParseInto is true only for the last expected
                    // parameter.
                    pos = action.Parameters.ParseInto(script, pos, this, menu, -2, read == paramCount - 1);
                }
                if (!ScriptContext.ParseOk)
                {
                    break;
                }
                read++;
            }
            // The warning needs both a failed read and fewer arguments than the required count.
            if (!ScriptContext.ParseOk && read < paramCount - optionalCount)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: not enough Param specified after '{0}' {1} (needs {2:D})\n", new object[]
                {
                    command,
                    MenuItem.DescribeLocation(),
                    paramCount
                });
            }
        }
        // DoNotSaveSection takes effect at parse time. Node 0 names the section. When only that
        // argument was given, or the section exists in the original ini data,
        // GetAndOverwriteSection is called with the name passed through
        // MenuManager.PassThroughKey.
        if (action.Kind == ActionKind.DoNotSaveSection)
        {
            string section = action.Parameters.GetString(0);
            if (action.Parameters.NodeCount <= 1 || GameUtils.IniConfig.GetOrigSection(section, false, false) != null)
            {
                GameUtils.IniConfig.GetAndOverwriteSection(MenuManager.PassThroughKey(section), true, true);
            }
        }
        // One trailing token is consumed: !OnEnter marks both the entry and the item, and any
        // other token is dropped.
        command = GameUtils.ReadToken(script, ref pos, true, false);
        if (command.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
        {
            action.Flags |= ItemFlagBits.OnEnter;
            this.ItemFlags |= ItemFlagBits.OnEnter;
        }
        return pos;
    }

    /// <summary>
    /// Reads an OnAction block. The opening brace is searched from the next line, and each
    /// following line up to a closing brace goes through the menu preprocessor and, when that
    /// yields a command word, to ParseAction. Returns the start of the line after the closing
    /// brace, which ParseItem uses as its next line; when the brace is missing it returns pos
    /// unchanged.
    /// </summary>
    public int ParseOnAction(string script, int pos, CMenu menu)
    {
        int next = GameUtils.FindOpenBrace(script, GameUtils.NextLineStart(script, pos));
        if (next < 0)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no opening bracket for OnAction {0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
            return pos;
        }
        next = GameUtils.NextLineStart(script, next);
        while (true)
        {
            pos = next;
            next = GameUtils.NextLineStart(script, pos);
            // A negative line start means the script ended inside the block; that negative value
            // is returned.
            if (pos < 0)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: End of file before end of OnAction in Item {0}\n", new object[]
                {
                    MenuItem.DescribeLocation()
                });
                break;
            }
            // The block ends at a line whose character at the line start is '}'; pos then moves
            // past that line.
            if (script[pos] == '}')
            {
                pos = next;
                break;
            }
            // ParsePreprocessor may move both pos and next, and it returns null for lines that
            // carry no command, which are skipped.
            string command = menu.ParsePreprocessor(script, ref pos, ref next);
            if (command != null)
            {
                pos = this.ParseAction(script, pos, menu, command);
            }
        }
        return pos;
    }

    /// <summary>
    /// Fills SplitDisplays from graph items named on the line, falling back to the onName and
    /// offName graphs looked up for this item. When the first token starts with '!', it is consumed
    /// and only the onName graph is looked up, with no menu. Returns the position after the tokens
    /// read.
    /// </summary>
    public int ParseCheckButton(string script, int pos, string onName, string offName, CMenu menu, bool keepSelf = false)
    {
        // The off entry is set first from offName, so it has a value even if no names follow.
        this.SplitDisplays[1] = ((offName == null) ? null : CMenu.FindGraphItem(offName, menu, this));
        string text = GameUtils.ReadToken(script, ref pos, true, false);
        if (GameUtils.CharAt(text, 0) != '!')
        {
            // ItemCount is raised for the duration of the named lookups and lowered after them, so
            // it is unchanged on return.
            menu.ItemCount++;
            this.SplitDisplays[0] = CMenu.FindGraphItem(text, menu, null);
            if (this.SplitDisplays[0] == null)
            {
                this.SplitDisplays[0] = CMenu.FindGraphItem(onName, menu, this);
            }
            text = GameUtils.ReadToken(script, ref pos, true, false);
            if (GameUtils.CharAt(text, 0) != '!')
            {
                this.SplitDisplays[1] = CMenu.FindGraphItem(text, menu, null);
                if (this.SplitDisplays[1] == null)
                {
                    this.SplitDisplays[1] = CMenu.FindGraphItem(offName, menu, this);
                }
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no '{0}' specified after 'CheckButton' {1}\n", new object[]
                {
                    offName,
                    MenuItem.DescribeLocation()
                });
            }
            menu.ItemCount--;
        }
        else
        {
            this.SplitDisplays[0] = CMenu.FindGraphItem(onName, null, null);
        }
        // Missing entries fall back to Display. With keepSelf false, as slide buttons pass it, an
        // entry equal to Display clears both, so a slider lacking its track or knob graph is drawn
        // through the value-text path. Check buttons pass true and keep Display as one of their
        // states.
        if (this.SplitDisplays[0] == null)
        {
            this.SplitDisplays[0] = this.Display;
        }
        if (this.SplitDisplays[1] == null)
        {
            this.SplitDisplays[1] = this.Display;
        }
        if (!keepSelf && (this.SplitDisplays[0] == this.Display || this.SplitDisplays[1] == this.Display))
        {
            this.SplitDisplays[0] = (this.SplitDisplays[1] = null);
        }
        return pos;
    }

    /// <summary>
    /// Reads the Cfg reference an action edits and hands its one or two parts to ParseArgs. A token
    /// starting with '/' is split on '/', so "/Video/Width" gives "Video" and "Width". One starting
    /// with '{' is split by GetBracedParts, and anything else is a single part such as a variable
    /// name. More than two parts, or none, is reported and leaves the list without a target.
    /// </summary>
    public int ParseCfg(ScriptContext context, string script, int pos, CMenu menu)
    {
        // Both variables are cleared first, so a failed parse leaves no reference from an earlier
        // use of the list.
        context.KeyVariable = (context.ValueVariable = null);
        string text = GameUtils.ReadToken(script, ref pos, true, false);
        if (text.Length > 0)
        {
            string[] parts;
            if (text[0] != '{')
            {
                if (text[0] != '/')
                {
                    parts = new string[]
                    {
                        text
                    };
                }
                else
                {
                    parts = GameUtils.SplitOn(text.Substring(1), '/');
                }
            }
            else
            {
                parts = GameUtils.GetBracedParts(text);
            }
            if (parts == null || parts.Length < 1 || parts.Length > 2)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a Cfg format {1} (it should be '$<VarName>' or '/<Section>/<Entry> or {{<Section>.<Entry>}}'\n", new object[]
                {
                    text,
                    MenuItem.DescribeLocation()
                });
            }
            else
            {
                context.ParseArgs(parts, null, true);
            }
        }
        else
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no Cfg specified after Action {0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
        }
        return pos;
    }

    /// <summary>
    /// Makes the item a submenu holder: the item itself is unselectable, and the submenu name is
    /// parsed into node 0 of ActionList. The list is then grown to four nodes, so node 3 can serve
    /// as the entered flag that Draw and UpdateSubMenu keep. Up to CMenu.StackSize more arguments
    /// follow from node 4, and UpdateSubMenu copies them into the submenu's stack slot.
    /// </summary>
    public int ParseSubMenu(string script, int pos, string keyword, CMenu menu)
    {
        this.ButtonType = ButtonKind.SubMenuButton;
        this.ItemFlags |= ItemFlagBits.Unselectable;
        pos = this.ActionList.ParseInto(script, pos, this, menu, 0, false);
        ScriptNode node = this.ActionList.NodeAt(0);
        if (node.Value != null && node.Value.StringValue().Length > 0)
        {
            // The submenu name doubles as the label when none was set earlier.
            if (this.Display.Label.Length == 0)
            {
                this.Display.Label = this.ActionList.GetString(0);
            }
            this.ActionList.EnsureNodes(3);
            CAssert.Check(this.ActionList.NodeCount == 4, "");
            for (int i = 0; ScriptContext.ParseOk && i < CMenu.StackSize; i++)
            {
                pos = this.ActionList.ParseInto(script, pos, this, menu, -2, false);
            }
        }
        else
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no menu specified after '{0}' {1}\n", new object[]
            {
                keyword,
                MenuItem.DescribeLocation()
            });
        }
        return pos;
    }

    /// <summary>
    /// Parses a condition into context: the Cfg target, then a minimum into node 0 and a maximum
    /// into node 1, then an optional "!Or". A missing maximum copies the minimum, so "ShowIf $Lives
    /// 2" holds only when the value is 2, and a missing minimum is reported. A third token other
    /// than "!Or" is pushed back for the caller.
    /// </summary>
    public int ParseNumbers(string script, int pos, string keyword, CMenu menu, ScriptContext.ValueSource source, ScriptContext context, bool negate = false)
    {
        pos = this.ParseCfg(context, script, pos, menu);
        for (int i = 0; i < 3; i++)
        {
            int start = pos;
            string text = GameUtils.ReadToken(script, ref pos, true, false);
            // The token is parsed into node i before it is checked, so an empty or '!' token still
            // goes through Parse first.
            if (i < 2)
            {
                context.Parse(text, this, menu, i);
            }
            if (text.Length == 0 || text[0] == '!')
            {
                if (i < 2)
                {
                    if (i == 0)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: not enough numbers for '{0}' {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                    else
                    {
                        context.NodeAt(i).CopyValueFrom(context.NodeAt(i - 1));
                    }
                }
            }
            // !Or is recognized in any of the three positions. It makes this condition join the
            // earlier ones by OR instead of AND in EvaluateActions.
            if (text.Equals("!Or", StringComparison.OrdinalIgnoreCase))
            {
                context.Flags |= ScriptContext.ParseFlags.Or;
            }
            else if (i >= 2)
            {
                pos = start;
            }
        }
        // The negated forms (ShowIfNot, SelectableIfNot) are recorded with the Quoted flag, which
        // EvaluateActions reads as an inversion.
        if (negate)
        {
            context.Flags |= ScriptContext.ParseFlags.Quoted;
        }
        // Source tells EvaluateActions which state the condition feeds: Variable for showing, Menu
        // for selectability.
        context.Source = source;
        return pos;
    }

    public int ParseShowIf(string script, int pos, string keyword, CMenu menu, bool negate = false)
    {
        // Each condition gets its own two-node list appended after the main list.
        return this.ParseNumbers(script, pos, keyword, menu, ScriptContext.ValueSource.Variable, this.AddActionList(2), negate);
    }

    public int ParseSelectableIf(string script, int pos, string keyword, CMenu menu, bool negate = false)
    {
        return this.ParseNumbers(script, pos, keyword, menu, ScriptContext.ValueSource.Menu, this.AddActionList(2), negate);
    }

    /// <summary>
    /// Parses the arguments of a Cfg-style action. It marks the entry HasAction and reads the Cfg
    /// target, then the kind's own values, then a shared parameter loop when paramCount is set,
    /// then up to four trailing option tokens. The kind argument may override action.Kind for
    /// parsing; with None the stored kind is used. Index -2 appends a node after the existing ones.
    /// </summary>
    public int ParseActionParams(ActionEntry action, string keyword, string script, int pos, CMenu menu, ActionKind kind = ActionKind.None, int paramCount = 0, int optionalCount = 0)
    {
        action.Flags |= ItemFlagBits.HasAction;
        if (kind == ActionKind.None)
        {
            kind = action.Kind;
        }
        if (action.Parameters == null)
        {
            action.Parameters = MenuItem.CreateActionList(0);
        }
        pos = this.ParseCfg(action.Parameters, script, pos, menu);
        if (kind == ActionKind.SetCfg || kind == ActionKind.CatCfg || kind == ActionKind.SetKeyCfg || kind == ActionKind.SetJoyCfg)
        {
            bool handled = false;
            if (kind == ActionKind.CatCfg)
            {
                // CatCfg text that starts with "$ $ is rewritten before parsing: the token loses
                // its first two characters and is wrapped in " " : ( ... ).
                pos = GameUtils.SkipBlanks(script, pos);
                if (GameUtils.StartsWithAt(script, "\"$ $", pos))
                {
                    string text = "\" \" : (" + GameUtils.ReadToken(script, ref pos, true, false).Substring(2) + ")";
                    action.Parameters.Parse(text, this, menu, -2);
                    handled = true;
                }
            }
            if (!handled)
            {
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, true);
            }
            if (!ScriptContext.ParseOk)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no Value specified after '{0}' {1}\n", new object[]
                {
                    keyword,
                    MenuItem.DescribeLocation()
                });
            }
        }
        else if (kind == ActionKind.SlideCfg || kind == ActionKind.BoundCfg)
        {
            // SlideCfg reads minimum, maximum and step; BoundCfg reads only minimum and maximum. A
            // missing step is stored as 0 and ParseOk is set back to true, so a slider without a
            // step is not a failure. A missing minimum or maximum is reported by name.
            int count = (kind == ActionKind.BoundCfg) ? 2 : 3;
            string[] names = new string[]
            {
                "Min",
                "Max",
                "NbStep"
            };
            if (kind == ActionKind.SlideCfg)
            {
                // Sliders get ButtonRequired on the item; !Negative and !Positive below clear it
                // again.
                this.ItemFlags |= ItemFlagBits.ButtonRequired;
            }
            for (int j = 0; j < count; j++)
            {
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
                if (!ScriptContext.ParseOk)
                {
                    if (j == 2)
                    {
                        action.Parameters.SetNumber(0.0, -2);
                        ScriptContext.ParseOk = true;
                        break;
                    }
                    UnityEngine.Debug.LogWarningFormat("Warning: no '{0}' specified after '{1}' {2}\n", new object[]
                    {
                        names[j],
                        keyword,
                        MenuItem.DescribeLocation()
                    });
                    break;
                }
            }
        }
        else if (kind == ActionKind.NumberCfg || kind == ActionKind.ToggleCfg)
        {
            // Reads the listed values until an empty or '!' token, which is pushed back for the
            // option loop. ToggleCfg takes at most two and defaults to 0 and 1 when none are
            // given; NumberCfg takes up to 99. Fewer than two values otherwise logs a warning, so
            // "togglecfg $Snd 5" is reported. A token past the limit is consumed, reported and
            // dropped.
            int count = 0;
            int max = (kind == ActionKind.ToggleCfg) ? 2 : 99;
            while (true)
            {
                int start = pos;
                string token = GameUtils.ReadToken(script, ref pos, true, false);
                if (token.Length == 0 || token[0] == '!')
                {
                    pos = start;
                    if (count < 2)
                    {
                        if (kind == ActionKind.ToggleCfg && count == 0)
                        {
                            action.Parameters.SetNumber(0.0, -2);
                            action.Parameters.SetNumber(1.0, -2);
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: less than 2 number after '{0}' {1}\n", new object[]
                            {
                                keyword,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    break;
                }
                if (count >= max)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: too much numbers after '{0}' {1} (Max = {2:D})!\n", new object[]
                    {
                        keyword,
                        MenuItem.DescribeLocation(),
                        max
                    });
                    break;
                }
                action.Parameters.Parse(token, this, menu, -2);
                count++;
            }
        }
        else if (kind == ActionKind.StringCfg)
        {
            // StringCfg reads one value and then appends a constant 0 node after it.
            pos = action.Parameters.ParseInto(script, pos, this, menu, -2, false);
            if (!ScriptContext.ParseOk)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no Number specified after '{0}' {1}\n", new object[]
                {
                    keyword,
                    MenuItem.DescribeLocation()
                });
            }
            else
            {
                action.Parameters.Parse("0", this, menu, -2);
            }
        }
        else if (kind == ActionKind.TextCfg || kind == ActionKind.EditCfg || kind == ActionKind.FilenameCfg)
        {
            // TextCfg, EditCfg and FilenameCfg take two parameters through the shared loop, one of
            // them optional.
            paramCount = 2;
            optionalCount = 1;
        }
        else if (kind == ActionKind.CheckNewBuild)
        {
            paramCount = 4;
            optionalCount = 1;
        }
        else if (kind == ActionKind.GetNbHostedGame)
        {
            paramCount = 4;
            optionalCount = 1;
        }
        else if (kind == ActionKind.HostSession)
        {
            paramCount = 6;
            optionalCount = 1;
        }
        else if (kind == ActionKind.SetLangCfg)
        {
            // SetLangCfg stores the next token as code text and becomes a plain SetCfg entry,
            // while the local kind stays SetLangCfg for the option loop. paramCount -1 skips the
            // reads of the shared loop but still enters its block. There a false ParseOk is reset
            // to true, since 0 is not below -1.
            string code = GameUtils.ReadToken(script, ref pos, true, false);
            action.Parameters.SetCodeText(code, -2);
            paramCount = -1;
            action.Kind = ActionKind.SetCfg;
        }
        else if (kind == ActionKind.ConnectionTest)
        {
            paramCount = 4;
        }
        else if (kind == ActionKind.GetPings || kind == ActionKind.MulAddMulCfg)
        {
            paramCount = 3;
        }
        else if (kind == ActionKind.PingServerList || kind == ActionKind.Register)
        {
            paramCount = 2;
        }
        else if (kind == ActionKind.GetStringLang)
        {
            paramCount = 3;
            optionalCount = 2;
        }
        else if (kind == ActionKind.SetStringFormat)
        {
            paramCount = 10;
            optionalCount = 9;
        }
        else if (kind == ActionKind.Print)
        {
            // Print takes one required parameter plus one optional parameter per slot in
            // MenuManager.FunctionArgs.
            optionalCount = MenuManager.FunctionArgs.Length;
            paramCount = optionalCount + 1;
        }
        else if (kind == ActionKind.JoinSession)
        {
            paramCount = 2;
            optionalCount = 1;
        }
        else if (kind == ActionKind.NamedUsedCfg || kind == ActionKind.GiveReputation || kind == ActionKind.SetCdKey || kind == ActionKind.GetServerList || kind == ActionKind.DivCfg || kind == ActionKind.SetLangCfgRt)
        {
            paramCount = 1;
        }
        else if (kind == ActionKind.GetShortcutInfo || kind == ActionKind.GetNbNetworkProvider)
        {
            paramCount = 2;
        }
        else if (kind == ActionKind.ListCfg)
        {
            paramCount = 4;
            optionalCount = 3;
        }
        // Unlike the loop in ParseAction, this one stops before a token starting with '!', leaving
        // options for the loop below, and it counts a ParseInto call even when that call read
        // nothing. Afterwards, a false ParseOk is reported when fewer than paramCount -
        // optionalCount calls were made; otherwise it is reset, so missing optional values do not
        // look like a failure to callers.
        if (paramCount != 0)
        {
            int read = 0;
            while (read < paramCount)
            {
                pos = GameUtils.SkipBlanks(script, pos);
                if (GameUtils.CharAt(script, pos) == '!')
                {
                    break;
                }
                pos = action.Parameters.ParseInto(script, pos, this, menu, -2, read == paramCount - 1);
                read++;
            }
            if (!ScriptContext.ParseOk)
            {
                if (read < paramCount - optionalCount)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: not enough Param specified after '{0}' {1} (needs {2:D})\n", new object[]
                    {
                        keyword,
                        MenuItem.DescribeLocation(),
                        paramCount
                    });
                }
                else
                {
                    ScriptContext.ParseOk = true;
                }
            }
        }
        // Reads up to four trailing tokens. The counter l counts every token, recognized options
        // included, so for KeyCfg, AnyKeyCfg and JoyCfg only a token met while l is 0 is parsed as
        // an expression, and later ones are stored as code text.
        for (int l = 0; l < 4; l++)
        {
            string token = GameUtils.ReadToken(script, ref pos, true, false);
            if (token.Length == 0)
            {
                break;
            }
            if (token.Equals("!SelectIf", StringComparison.OrdinalIgnoreCase) && kind == ActionKind.SetCfg)
            {
                // !SelectIf on a SetCfg selects this item when the Cfg's current value (index -1)
                // already equals the value the action sets (node 0), ignoring case. The item
                // becomes Slots[0], and SelectedItemIndex takes ItemCount, the index of the item
                // being parsed.
                if (action.Parameters.GetString(-1).Equals(action.Parameters.GetString(0), StringComparison.OrdinalIgnoreCase))
                {
                    menu.Slots[0] = this;
                    menu.SelectedItemIndex = menu.ItemCount;
                }
            }
            else if (token.Equals("!Apply", StringComparison.OrdinalIgnoreCase))
            {
                action.Flags |= ItemFlagBits.Apply;
            }
            else if (token.Equals("!Update", StringComparison.OrdinalIgnoreCase))
            {
                action.Flags |= ItemFlagBits.Update;
            }
            else if (token.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
            {
                action.Flags |= ItemFlagBits.OnEnter;
                this.ItemFlags |= ItemFlagBits.OnEnter;
            }
            else if (token.Equals("!Cycle", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.SlideCfg || kind == ActionKind.StringCfg || kind == ActionKind.ListCfg))
            {
                // !Cycle goes on the item, not the entry, and is accepted only for SlideCfg,
                // StringCfg and ListCfg.
                this.ItemFlags |= ItemFlagBits.Cycle;
            }
            else if (token.Equals("!AbsDelta", StringComparison.OrdinalIgnoreCase) && kind == ActionKind.SlideCfg)
            {
                // !AbsDelta sets the shared integer bit on both the entry and the item;
                // IsIntegerSlide reads it from the copied action first.
                action.Flags |= ItemFlagBits.IntegerValue;
                this.ItemFlags |= ItemFlagBits.IntegerValue;
            }
            else if (token.Equals("!NoMod", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.SlideCfg || kind == ActionKind.ListCfg))
            {
                action.Flags |= ItemFlagBits.NoMod;
            }
            else if (token.Equals("!Integer", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.MulAddMulCfg || kind == ActionKind.DivCfg))
            {
                action.Flags |= ItemFlagBits.IntegerValue;
            }
            else if (token.Equals("!Floor", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.MulAddMulCfg || kind == ActionKind.DivCfg))
            {
                action.Flags |= ItemFlagBits.Floor;
            }
            else if (token.Equals("!Negative", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.SlideCfg || kind == ActionKind.ListCfg))
            {
                // !Negative and !Positive drop ButtonRequired and tag the entry with CopyValue or
                // CopyDelta. The copy step in ParseItem drops ButtonRequired again for such
                // actions, after the SlideBar rule has set it.
                this.ItemFlags &= ~ItemFlagBits.ButtonRequired;
                action.Flags |= ItemFlagBits.CopyValue;
            }
            else if (token.Equals("!Positive", StringComparison.OrdinalIgnoreCase) && (kind == ActionKind.SlideCfg || kind == ActionKind.ListCfg))
            {
                this.ItemFlags &= ~ItemFlagBits.ButtonRequired;
                action.Flags |= ItemFlagBits.CopyDelta;
            }
            else if (kind == ActionKind.KeyCfg || kind == ActionKind.AnyKeyCfg)
            {
                if (l < 1)
                {
                    action.Parameters.Parse(token, this, menu, -2);
                }
                else
                {
                    action.Parameters.SetCodeText(token, -2);
                }
            }
            else if (kind == ActionKind.JoyCfg)
            {
                if (l < 1)
                {
                    action.Parameters.Parse(token, this, menu, -2);
                }
                else
                {
                    action.Parameters.SetCodeText(token, -2);
                }
            }
            else if (!token.Equals("!StaticBuffer", StringComparison.OrdinalIgnoreCase) || (kind != ActionKind.TextCfg && kind != ActionKind.EditCfg && kind != ActionKind.FilenameCfg && kind != ActionKind.NamedUsedCfg))
            {
                // !StaticBuffer, for the text kinds and NamedUsedCfg, and !CreateStaticBuffer, for
                // the text kinds only, are accepted and set nothing here; other tokens are
                // reported.
                if (!token.Equals("!CreateStaticBuffer", StringComparison.OrdinalIgnoreCase) || (kind != ActionKind.TextCfg && kind != ActionKind.EditCfg && kind != ActionKind.FilenameCfg))
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a recognized keyword for '{1}' {2}\n", new object[]
                    {
                        token,
                        keyword,
                        MenuItem.DescribeLocation()
                    });
                }
            }
        }
        // Key and joystick bindings need a prompt code. When there is no node 1 or it is empty,
        // "PressButton" is used for JoyCfg and "PressKey" otherwise, with a 1 appended first if
        // the list has no node at all.
        if (kind == ActionKind.KeyCfg || kind == ActionKind.AnyKeyCfg || kind == ActionKind.JoyCfg)
        {
            int keyIndex = 1;
            if (action.Parameters.NodeCount == keyIndex || action.Parameters.GetString(keyIndex).Length == 0)
            {
                string prompt = (kind != ActionKind.JoyCfg) ? "PressKey" : "PressButton";
                if (action.Parameters.NodeCount < keyIndex)
                {
                    action.Parameters.SetNumber(1.0, -2);
                }
                action.Parameters.SetCodeText(prompt, (action.Parameters.NodeCount > keyIndex) ? 0 : -2);
            }
        }
        return pos;
    }

    /// <summary>
    /// Text fills TextSource and CachedText; HelpText and Clear fill ValueSource and AlternateText.
    /// ParseTextRef then picks SecondaryBinding for HelpText and ValueBinding for the rest.
    /// </summary>
    public int ParseText(string script, int pos, CMenu menu, MenuItem.TextKind kind = MenuItem.TextKind.Text)
    {
        if (kind != MenuItem.TextKind.Text)
        {
            return this.ParseTextRef(script, pos, ref this.Display.ValueSource, ref this.Display.AlternateText, menu, kind);
        }
        return this.ParseTextRef(script, pos, ref this.Display.TextSource, ref this.Display.CachedText, menu, kind);
    }

    public int ParseTextRef(string script, int pos, ref LocalizedText text, ref string format, CMenu menu, MenuItem.TextKind kind)
    {
        if (kind == MenuItem.TextKind.HelpText)
        {
            return this.ParseTextBody(script, pos, ref text, ref format, ref this.Display.SecondaryBinding, menu, kind);
        }
        return this.ParseTextBody(script, pos, ref text, ref format, ref this.Display.ValueBinding, menu, kind);
    }

    /// <summary>
    /// Reads a text token and up to two binding arguments. For Text and HelpText, the first token
    /// is one of three things. "#{...}" is kept as a format string, with a display flag bit shifted
    /// by kind so the two kinds mark different bits. A token with a special prefix turns the text
    /// into "{0}" and becomes the first binding. Anything else is a word looked up for translation.
    /// The rest of the line adds bindings until a '!' or '#' token that is not a known option,
    /// which is pushed back.
    /// </summary>
    public int ParseTextBody(string script, int pos, ref LocalizedText text, ref string format, ref ScriptNode binding, CMenu menu, MenuItem.TextKind kind)
    {
        string token = string.Empty;
        bool readNext = true;
        int start = pos;
        if (kind >= MenuItem.TextKind.Text)
        {
            // Repeating Text or HelpText is reported, but the new value still replaces the old
            // one.
            if (text != null)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: '{0}' specified more than once {1}\n", new object[]
                {
                    (kind == MenuItem.TextKind.Text) ? "Text" : "HelpText",
                    MenuItem.DescribeLocation()
                });
            }
            token = GameUtils.ReadToken(script, ref pos, true, false);
            char first = GameUtils.CharAt(token, 0);
            if (first == '#' && GameUtils.CharAt(token, 1) == '{')
            {
                this.Display.Flags |= (MenuEntry.MenuFlags)(4096 << (int)kind);
                format = MenuManager.PassThroughKey(token.Substring(1));
                text = null;
            }
            else if (GameUtils.IsSpecialPrefix(first))
            {
                format = "{0}";
                text = null;
                readNext = false;
            }
            else
            {
                text = MenuManager.GetTranslation(token, true);
            }
            // An empty label takes the raw first token.
            if (this.Display.Label.Length == 0)
            {
                this.Display.Label = token;
            }
        }
        if (readNext)
        {
            start = pos;
            token = GameUtils.ReadToken(script, ref pos, true, false);
        }
        // For example, "Text Score $Points $Lives" translates "Score" as the text and binds
        // $Points, then $Lives; a third binding is reported and ignored. Plain words after the
        // first become translated text codes rather than evaluated expressions.
        while (token.Length > 0)
        {
            bool addBinding = false;
            LocalizedText translated;
            if (GameUtils.IsSpecialPrefix(token[0]))
            {
                addBinding = true;
                translated = null;
            }
            else if (kind == MenuItem.TextKind.HelpText && token.Equals("!ShowIfUnselectable", StringComparison.OrdinalIgnoreCase))
            {
                this.Display.Flags |= MenuEntry.MenuFlags.HoverCallback;
                translated = null;
            }
            else if (token.Equals("!Uc", StringComparison.OrdinalIgnoreCase))
            {
                this.Display.Flags |= MenuEntry.MenuFlags.Wrapped;
                translated = null;
            }
            else
            {
                if (token[0] == '!' || token[0] == '#')
                {
                    pos = start;
                    break;
                }
                translated = MenuManager.GetTranslation(token, false);
                addBinding = true;
            }
            if (addBinding)
            {
                // Only two bindings fit: the head and its Next. A further argument is reported and
                // skipped, and the chain is not extended.
                if (binding != null && binding.Next != null)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: too many arguments specified after '{0} <Text>' {1}\n", new object[]
                    {
                        (kind == MenuItem.TextKind.HelpText) ? "HelpText" : "Text",
                        MenuItem.DescribeLocation()
                    });
                }
                else
                {
                    ScriptNode node = ScriptNode.Create(null);
                    if (translated != null)
                    {
                        node.Value = new FormulaEvaluator.TextNode(translated.Code);
                    }
                    else
                    {
                        node.Evaluate(token, this, menu);
                    }
                    if (binding != null)
                    {
                        binding.Next = node;
                    }
                    else
                    {
                        binding = node;
                    }
                }
            }
            start = pos;
            token = GameUtils.ReadToken(script, ref pos, true, false);
        }
        return pos;
    }

    /// <summary>
    /// Parses an image keyword: name, width and height, then options. A leading '%' sets Clickable
    /// on the width and Draggable on the height, and is stripped before parsing. The options are
    /// Rounded, "s-" with an optional hover image name (the main image when bare), and CacheSize
    /// with a count. With asModel the name becomes a model formula instead of a loaded background.
    /// Example: "Image Btn %120 40" gives a clickable 120 by 40 image with AspectRatio 3.
    /// </summary>
    public int ParseImage(string script, int pos, bool alignSet, CMenu menu, bool localized = false, bool asModel = false)
    {
        string text = GameUtils.ReadToken(script, ref pos, true, false);
        if (text.Length == 0)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no name specified after 'Image'{0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
            return pos;
        }
        // A second Image replaces the first: the old background and any hover image are released
        // before the new one is loaded.
        if (this.Display.Background != null)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: 'Image' specified more than once{0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
            this.Display.Background.Release();
            this.Display.Background = null;
            if (this.Display.HoverBackground != null)
            {
                this.Display.HoverBackground.Release();
                this.Display.HoverBackground = null;
            }
        }
        if (localized)
        {
            // The localized variant swaps only the file-name part for the translated name when a
            // translation exists, keeping the rest of the path.
            string localizedName = MenuManager.GetLocalizedText(ModFile.GetFileNameOnly(text), false, false);
            if (localizedName != null)
            {
                text = ModFile.ReplaceFileName(text, localizedName);
            }
        }
        if (this.Display.Label.Length == 0)
        {
            this.Display.Label = ModFile.GetFileNameOnly(text);
        }
        // Images default to Start2 on both axes unless Pos or Font set alignment earlier in the
        // item.
        if (!alignSet)
        {
            this.Display.DefaultState.HorizontalAlign = GuiManager.TextAlign.Start2;
            this.Display.DefaultState.VerticalAlign = GuiManager.TextAlign.Start2;
        }
        string token = GameUtils.ReadToken(script, ref pos, true, false);
        string widthText = string.Empty;
        string heightText = string.Empty;
        if (token.Length > 0)
        {
            int skip = 0;
            if (token[0] == '%')
            {
                this.Display.Flags |= MenuEntry.MenuFlags.Clickable;
                skip = 1;
            }
            widthText = token.Substring(skip);
            this.Display.Bounds.width = menu.ParseFloat(widthText);
            token = GameUtils.ReadToken(script, ref pos, true, false);
            if (token.Length > 0)
            {
                skip = 0;
                if (token[0] == '%')
                {
                    this.Display.Flags |= MenuEntry.MenuFlags.Draggable;
                    skip = 1;
                }
                heightText = token.Substring(skip);
                this.Display.Bounds.height = menu.ParseFloat(heightText);
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no height specified after 'Image {0}'{1}\n", new object[]
                {
                    text,
                    MenuItem.DescribeLocation()
                });
            }
            // Options are read only when a width was present.
            for (;;)
            {
                token = GameUtils.ReadToken(script, ref pos, true, false);
                if (token.Length == 0)
                {
                    break;
                }
                if (token.Equals("Rounded", StringComparison.OrdinalIgnoreCase))
                {
                    // Rounded after an "s-" option is reported, though the flag is still set.
                    if (this.Display.HoverBackground != null)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: 'Rounded' can't be specified after 's-' in 'Image {0}'{1}\n", new object[]
                        {
                            text,
                            MenuItem.DescribeLocation()
                        });
                    }
                    this.Display.Flags |= MenuEntry.MenuFlags.HasBackground;
                }
                else if (GameUtils.StartsWithIgnoreCase(token, "s-", 0))
                {
                    this.Display.HoverBackground = ((token.Length > 2) ? Image.GetOrCreate(token.Substring(2), true, false) : Image.GetOrCreate(text, true, false));
                    this.Display.Flags |= MenuEntry.MenuFlags.Unshrinkable;
                }
                else if (GameUtils.StartsWithIgnoreCase(token, "CacheSize", 0))
                {
                    token = GameUtils.ReadToken(script, ref pos, true, false);
                    this.Display.Loader = new ObjectCache(GameUtils.ParseIntFast(token, 0));
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: unknown parameter '{0}' specified after 'Image {1}'{2}\n", new object[]
                    {
                        token,
                        text,
                        MenuItem.DescribeLocation()
                    });
                }
            }
        }
        else
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no width specified after 'Image {0}'{1}\n", new object[]
            {
                text,
                MenuItem.DescribeLocation()
            });
        }
        if (asModel)
        {
            // ImageEx shares ModelSource with Object3d. An existing model is reported with a
            // message depending on whether the HasModel flag is already set, and the new formula
            // replaces it.
            if (this.Display.ModelSource != null)
            {
                if ((this.Display.Flags & MenuEntry.MenuFlags.HasModel) != (MenuEntry.MenuFlags)0)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: 'Image' specified more than once{0}\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: 'Object3d' can't be specified with ImageEx in the same item ({0})\n", new object[]
                    {
                        MenuItem.DescribeLocation()
                    });
                }
            }
            this.Display.ModelSource = FormulaEvaluator.BuildTree(text, null);
            this.Display.Flags |= MenuEntry.MenuFlags.HasModel;
        }
        else
        {
            this.Display.LoadBackground(text);
        }
        char widthFirst = GameUtils.CharAt(widthText, 0);
        char heightFirst = GameUtils.CharAt(heightText, 0);
        // As with Pos, a size text starting with a special prefix turns both sizes into bindings,
        // and Bounds takes their current values.
        if (GameUtils.IsSpecialPrefix(widthFirst) || GameUtils.IsSpecialPrefix(heightFirst))
        {
            this.Display.SizeBindings = new ScriptNode[]
            {
                ScriptNode.Create(null),
                ScriptNode.Create(null)
            };
            this.Display.SizeBindings[0].Evaluate(widthText, this, menu);
            this.Display.SizeBindings[1].Evaluate(heightText, this, menu);
            this.Display.Bounds.width = this.Display.SizeBindings[0].GetFloat();
            this.Display.Bounds.height = this.Display.SizeBindings[1].GetFloat();
        }
        float height = this.Display.Bounds.height;
        // A zero height gives AspectRatio 1 instead of dividing by zero.
        this.Display.AspectRatio = ((height == 0f) ? 1f : (this.Display.Bounds.width / height));
        return pos;
    }

    /// <summary>
    /// Object3d follows ParseImage without the '%' prefixes or options, and it stores the name as a
    /// ModelSource formula; the label defaults to the name text.
    /// </summary>
    public int ParseObject3d(string script, int pos, bool alignSet, CMenu menu)
    {
        string text = GameUtils.ReadToken(script, ref pos, true, false);
        if (text.Length == 0)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no name specified after 'Image'{0}\n", new object[]
            {
                MenuItem.DescribeLocation()
            });
            return pos;
        }
        if (this.Display.ModelSource != null)
        {
            if ((this.Display.Flags & MenuEntry.MenuFlags.HasModel) != (MenuEntry.MenuFlags)0)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: 'Object3d' can't be specified with ImageEx in the same item ({0})\n", new object[]
                {
                    MenuItem.DescribeLocation()
                });
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: 'Object3d' specified more than once{0}\n", new object[]
                {
                    MenuItem.DescribeLocation()
                });
            }
        }
        this.Display.ModelSource = FormulaEvaluator.BuildTree(text, null);
        if (this.Display.Label.Length == 0)
        {
            this.Display.Label = text;
        }
        if (!alignSet)
        {
            this.Display.DefaultState.HorizontalAlign = GuiManager.TextAlign.Start2;
            this.Display.DefaultState.VerticalAlign = GuiManager.TextAlign.Start2;
        }
        string token = GameUtils.ReadToken(script, ref pos, true, false);
        string widthText = string.Empty;
        string heightText = string.Empty;
        if (token.Length > 0)
        {
            this.Display.Bounds.width = menu.ParseFloat(token);
            widthText = token;
            token = GameUtils.ReadToken(script, ref pos, true, false);
            if (token.Length > 0)
            {
                this.Display.Bounds.height = menu.ParseFloat(token);
                heightText = token;
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: no height specified after 'Image {0}'{1}\n", new object[]
                {
                    text,
                    MenuItem.DescribeLocation()
                });
            }
        }
        else
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no width specified after 'Image {0}'{1}\n", new object[]
            {
                text,
                MenuItem.DescribeLocation()
            });
        }
        char widthFirst = GameUtils.CharAt(widthText, 0);
        char heightFirst = GameUtils.CharAt(heightText, 0);
        if (GameUtils.IsSpecialPrefix(widthFirst) || GameUtils.IsSpecialPrefix(heightFirst))
        {
            this.Display.SizeBindings = new ScriptNode[]
            {
                ScriptNode.Create(null),
                ScriptNode.Create(null)
            };
            this.Display.SizeBindings[0].Evaluate(widthText, this, menu);
            this.Display.SizeBindings[1].Evaluate(heightText, this, menu);
            this.Display.Bounds.width = this.Display.SizeBindings[0].GetFloat();
            this.Display.Bounds.height = this.Display.SizeBindings[1].GetFloat();
        }
        float height = this.Display.Bounds.height;
        this.Display.AspectRatio = ((height == 0f) ? 1f : (this.Display.Bounds.width / height));
        return pos;
    }

    /// <summary>
    /// Evaluates the condition lists, from index 1, into a show state and a select state, each -1
    /// when no condition of that kind exists. It then updates Hidden and Visible and returns
    /// whether the item is shown. A condition holds when the current value (index -1) lies in [node
    /// 0, node 1] inclusive, and Quoted inverts it.
    /// </summary>
    public bool EvaluateActions()
    {
        int showState = -1;
        int selectState = -1;
        for (int i = 1; i < this.ActionListCount; i++)
        {
            ScriptContext context = this.GetActionList(i);
            int inRange;
            // The first condition sets the state; each later one joins by OR when it carries the
            // Or flag, and by AND otherwise. With "ShowIf $A 1" and A = 1 (true), then "ShowIf $B
            // 2 5 !Or" and B = 0 (false), the state is 1 | 0 = 1, so the item shows.
            if (context.Source == ScriptContext.ValueSource.Variable)
            {
                context.ResolveVariables();
                float value = (float)context.GetDouble(-1);
                if (value >= context.GetDouble(0) && value <= context.GetDouble(1))
                {
                    inRange = 1;
                }
                else
                {
                    inRange = 0;
                }
                if ((context.Flags & ScriptContext.ParseFlags.Quoted) != (ScriptContext.ParseFlags)0)
                {
                    inRange = (inRange != 0) ? 0 : 1;
                }
                if (showState == -1)
                {
                    showState = inRange;
                }
                else if ((context.Flags & ScriptContext.ParseFlags.Or) != (ScriptContext.ParseFlags)0)
                {
                    showState |= inRange;
                }
                else
                {
                    showState &= inRange;
                }
            }
            else if (context.Source == ScriptContext.ValueSource.Menu)
            {
                context.ResolveVariables();
                float value = (float)context.GetDouble(-1);
                if (value >= context.GetDouble(0) && value <= context.GetDouble(1))
                {
                    inRange = 1;
                }
                else
                {
                    inRange = 0;
                }
                if ((context.Flags & ScriptContext.ParseFlags.Quoted) != (ScriptContext.ParseFlags)0)
                {
                    inRange = (inRange != 0) ? 0 : 1;
                }
                if (selectState == -1)
                {
                    selectState = inRange;
                }
                else if ((context.Flags & ScriptContext.ParseFlags.Or) != (ScriptContext.ParseFlags)0)
                {
                    selectState |= inRange;
                }
                else
                {
                    selectState &= inRange;
                }
            }
        }
        // Items holding an Apply action stay hidden until PendingEditsItem has Apply set (edits are
        // pending). If there is no other show condition, they are then shown.
        if ((this.ItemFlags & ItemFlagBits.Apply) != (ItemFlagBits)0)
        {
            if ((MenuManager.PendingEditsItem.ItemFlags & ItemFlagBits.Apply) == (ItemFlagBits)0)
            {
                showState = 0;
            }
            else if (showState == -1)
            {
                showState = 1;
            }
        }
        // A show state of 1 clears Hidden, whether it was set by Invisible or by an earlier frame,
        // and it marks the item Visible when the item has actions and is not Unselectable; -1
        // leaves the flags alone.
        if (showState != -1)
        {
            if (showState == 0)
            {
                this.ItemFlags |= ItemFlagBits.Hidden;
            }
            else
            {
                this.ItemFlags &= ~ItemFlagBits.Hidden;
                if (this.ActionCount != 0 && (this.ItemFlags & ItemFlagBits.Unselectable) == (ItemFlagBits)0)
                {
                    this.ItemFlags |= ItemFlagBits.Visible;
                }
            }
        }
        // Selectability only toggles Visible, and Hidden then overrides it below.
        if (selectState != -1)
        {
            if (selectState == 0)
            {
                this.ItemFlags &= ~ItemFlagBits.Visible;
            }
            else
            {
                this.ItemFlags |= ItemFlagBits.Visible;
            }
        }
        if ((this.ItemFlags & ItemFlagBits.Hidden) != (ItemFlagBits)0)
        {
            this.ItemFlags &= ~ItemFlagBits.Visible;
        }
        return (this.ItemFlags & ItemFlagBits.Hidden) == (ItemFlagBits)0;
    }

    /// <summary>
    /// Finds the submenu by the name in node 0 on first use, counting that as a change, then copies
    /// this item's arguments (nodes 4 on) into the submenu's stack slot. It enters the submenu when
    /// node 3 is 0, when anything changed, or when the submenu has the Unused option, which onenter
    /// !Always sets; otherwise it only gives the submenu focus. Returns whether it entered; with no
    /// menu of that name it returns true without entering.
    /// </summary>
    public bool UpdateSubMenu(bool changed = false, CMenu parentMenu = null)
    {
        bool entered = false;
        if (this.SubMenu == null)
        {
            this.SubMenu = MenuManager.FindMenu(this.ActionList.GetString(0));
            changed = true;
            if (this.SubMenu == null)
            {
                return changed;
            }
        }
        this.SubMenu.AcquireStackSlot();
        // Arguments beyond those given are reset to 0 when nonzero, so a leftover value counts as
        // a change and forces entry.
        for (int i = 0; i < this.SubMenu.EnterParam; i++)
        {
            int nodeIndex = 4 + i;
            if (nodeIndex < this.ActionList.NodeCount)
            {
                changed |= this.SubMenu.StackSlot.TrySetValue(i, this.ActionList.NodeAt(nodeIndex));
            }
            else if (this.SubMenu.StackSlot.Entries[i].GetValueDouble(false) != 0.0)
            {
                this.SubMenu.StackSlot.SetNumber(i, 0.0);
                changed = true;
            }
        }
        if (this.ActionList.GetDouble(3) == 0.0 || changed || (this.SubMenu.Options & CMenu.MenuOptions.Unused) != (CMenu.MenuOptions)0)
        {
            // OnEnter receives true only when the menu was already entered and nothing changed,
            // which here happens only through the Unused option. A false return sets
            // MenuManager.SkipFrame.
            if (!this.SubMenu.OnEnter(this.ActionList.GetDouble(3) != 0.0 && !changed))
            {
                MenuManager.SkipFrame = true;
            }
            entered = true;
        }
        else
        {
            MenuManager.SetFocusMenu(this.SubMenu);
        }
        return entered;
    }

    /// <summary>
    /// When a copied action exists, only its integer bit counts; otherwise the item's own bit
    /// decides.
    /// </summary>
    public bool IsIntegerSlide()
    {
        if (this.CopiedActionIndex >= 0)
        {
            return (this.Actions[this.CopiedActionIndex].Flags & ItemFlagBits.IntegerValue) != (ItemFlagBits)0;
        }
        return (this.ItemFlags & ItemFlagBits.IntegerValue) != (ItemFlagBits)0;
    }

    /// <summary>
    /// Pushes the new action at the head of the chain. It also bumps the global TotalActionCount
    /// shared by all items.
    /// </summary>
    public ActionEntry AddAction()
    {
        this.ActionCount++;
        MenuItem.TotalActionCount++;
        ActionEntry action = new ActionEntry();
        action.NextAction = this.LastAction;
        this.LastAction = action;
        return action;
    }

    /// <summary>
    /// Takes an oldest-first index: with ActionCount 3, index 0 walks two steps back from
    /// LastAction to the first action added. An index equal to ActionCount makes the step count -1,
    /// so LastAction is returned; the copy search in ParseItem can reach this case.
    /// </summary>
    public ActionEntry GetAction(int index)
    {
        index = this.ActionCount - 1 - index;
        ActionEntry action = this.LastAction;
        for (int i = 0; i < index; i++)
        {
            action = action.NextAction;
        }
        return action;
    }

    /// <summary>
    /// Parses one item block and returns the position after its closing brace. Each line's keyword
    /// goes first to the preprocessor, then to MenuManager.Instance.TryGetTextValue, which may also
    /// change copyAction, next and layout, and then to the branches below. After the brace it
    /// applies, in order, OnEnter and OnExit marks, button flags, the copy of an action's Cfg
    /// target and size adjustments, and FinishDisplay lays the item out.
    /// </summary>
    public int ParseItem(string script, int pos, CMenu menu)
    {
        int next = GameUtils.FindOpenBrace(script, GameUtils.NextLineStart(script, pos));
        bool alignSet = false;
        bool layout = true;
        bool hasOnEnter = false;
        bool noShrink = false;
        bool hasContent = false;
        // -1 means no copy; button keywords set 0 (the first action) and "#ActionN" sets N. The
        // copy step after the block resolves it into CopiedActionIndex.
        int copyAction = -1;
        // Counts the actions flagged RenderOnly; when they make up all of the item's actions, the
        // item becomes unselectable.
        int renderActionCount = 0;
        // 0 without OnExit, 1 for OnExit, -1 for OnExit !Real.
        int onExitMode = 0;
        MenuItem.CurrentMenu = menu;
        MenuItem.CurrentItem = this;
        // Without a brace nothing is parsed, and CurrentMenu and CurrentItem are left pointing at
        // this item.
        if (next < 0)
        {
            UnityEngine.Debug.LogWarningFormat("Warning: no opening bracket in item of menu '{0}'\n", new object[]
            {
                menu.MenuName
            });
            return pos;
        }
        next = GameUtils.NextLineStart(script, next);
        while (true)
        {
            pos = next;
            next = GameUtils.NextLineStart(script, pos);
            if (pos < 0)
            {
                UnityEngine.Debug.LogWarningFormat("Warning: End of file before end in item '{0}/{1}'\n", new object[]
                {
                    menu.MenuName,
                    this.Display.Label
                });
                // At the end of the script the item is returned unfinished: the post-processing
                // and FinishDisplay below do not run.
                return pos;
            }
            if (script[pos] == '}')
            {
                pos = next;
                break;
            }
            string keyword = menu.ParsePreprocessor(script, ref pos, ref next);
            if (keyword != null && !MenuManager.Instance.TryGetTextValue(this, ref keyword, script, ref pos, menu, ref copyAction, ref next, ref layout))
            {
                if (keyword == "onaction")
                {
                    next = this.ParseOnAction(script, pos, menu);
                }
                else if (keyword == "onactionif" || keyword == "onactionifnot" || keyword == "onrenderif" || keyword == "onrenderifnot")
                {
                    // A button's default copy target is action 0. When this condition is the
                    // item's first action it would become action 0, so the target moves to 1, the
                    // first action inside the block.
                    if (copyAction == 0 && this.ActionCount == 0)
                    {
                        copyAction++;
                    }
                    ActionEntry action = this.AddAction();
                    action.Flags = (ItemFlagBits)0;
                    action.Parameters = MenuItem.CreateActionList(0);
                    action.Kind = ActionKind.OnActionIf;
                    // The Not forms are marked by ButtonRequired on the entry, and the render
                    // forms by RenderOnly on both the entry and the item.
                    if (keyword == "onactionifnot" || keyword == "onrenderifnot")
                    {
                        action.Flags |= ItemFlagBits.ButtonRequired;
                    }
                    if (keyword == "onrenderif" || keyword == "onrenderifnot")
                    {
                        this.ItemFlags |= ItemFlagBits.RenderOnly;
                        action.Flags |= ItemFlagBits.RenderOnly;
                    }
                    pos = GameUtils.SkipBlanks(script, pos);
                    char first = GameUtils.CharAt(script, pos);
                    // With '#', the rest of the line, up to the character before the next line
                    // start, is one expression with a trailing "!OnEnter" cut off; the Slashed
                    // flag marks this form.
                    if (first == '#')
                    {
                        keyword = script.Substring(pos + 1, next - 1 - (pos + 1));
                        if (keyword.EndsWith("!OnEnter", StringComparison.OrdinalIgnoreCase))
                        {
                            keyword = keyword.Substring(0, keyword.Length - "!OnEnter".Length);
                        }
                        action.Parameters.Parse(keyword, this, menu, -2);
                        action.Parameters.Flags |= ScriptContext.ParseFlags.Slashed;
                    }
                    else
                    {
                        // Otherwise the line holds a Cfg target, a value and an optional second
                        // token, which is either !OnEnter or a second value. A quoted empty value
                        // is accepted. When no second token follows and node 0 still has no value,
                        // the first value is parsed once more.
                        pos = this.ParseCfg(action.Parameters, script, pos, menu);
                        action.Flags |= ItemFlagBits.HasAction;
                        pos = GameUtils.SkipBlanks(script, pos);
                        first = GameUtils.CharAt(script, pos);
                        keyword = GameUtils.ReadToken(script, ref pos, false, false);
                        if (keyword.Length > 0 || first == '"')
                        {
                            action.Parameters.Parse(keyword, this, menu, -2);
                            string upper = GameUtils.ReadToken(script, ref pos, true, false);
                            if (upper.Length > 0)
                            {
                                if (upper.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
                                {
                                    action.Flags |= ItemFlagBits.OnEnter;
                                    this.ItemFlags |= ItemFlagBits.OnEnter;
                                }
                                else
                                {
                                    action.Parameters.Parse(upper, this, menu, -2);
                                }
                            }
                            else if (!action.Parameters.HasValue(0))
                            {
                                action.Parameters.Parse(keyword, this, menu, -2);
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: no Value specified for 'OnActionIf' {0}\n", new object[]
                            {
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
                    {
                        action.Flags |= ItemFlagBits.OnEnter;
                        this.ItemFlags |= ItemFlagBits.OnEnter;
                    }
                    // After the nested block is parsed, the number of actions it added is appended
                    // to the condition's parameters.
                    int countBefore = this.ActionCount;
                    ActionEntry lastBefore = this.LastAction;
                    next = this.ParseOnAction(script, pos, menu);
                    action.Parameters.SetNumber(this.ActionCount - countBefore, -2);
                    // For render conditions, the block's entries get RenderOnly too, and the count
                    // adds one for the condition entry itself. One onrenderif holding two actions
                    // gives 3, matching ActionCount 3, so the item ends up unselectable.
                    if ((action.Flags & ItemFlagBits.RenderOnly) != (ItemFlagBits)0)
                    {
                        for (action = this.LastAction; action != lastBefore; action = action.NextAction)
                        {
                            action.Flags |= ItemFlagBits.RenderOnly;
                        }
                        renderActionCount += this.ActionCount - countBefore + 1;
                    }
                }
                else if (keyword == "onrender")
                {
                    // OnRender marks the actions of its block RenderOnly and counts them. It also
                    // counts as content, so the item is not hidden for lack of text.
                    hasContent = true;
                    this.ItemFlags |= ItemFlagBits.RenderOnly;
                    int countBefore = this.ActionCount;
                    ActionEntry lastBefore = this.LastAction;
                    next = this.ParseOnAction(script, pos, menu);
                    for (ActionEntry action = this.LastAction; action != lastBefore; action = action.NextAction)
                    {
                        action.Flags |= ItemFlagBits.RenderOnly;
                    }
                    renderActionCount += this.ActionCount - countBefore;
                }
                else if (keyword == "text")
                {
                    pos = this.ParseText(script, pos, menu, MenuItem.TextKind.Text);
                }
                else if (keyword == "helptext")
                {
                    pos = this.ParseText(script, pos, menu, MenuItem.TextKind.HelpText);
                }
                else if (keyword == "defaulthelpmessage")
                {
                    // The menu remembers this item as its default help source; Draw uses it to
                    // fill help boxes that have no text.
                    this.ItemFlags |= ItemFlagBits.DefaultHelp;
                    menu.DefaultHelpItem = this;
                }
                else if (keyword == "helpbox")
                {
                    hasContent = true;
                    this.ItemFlags |= ItemFlagBits.HelpBox;
                    // Only a help box whose label is already "Tooltip" when this keyword is read
                    // becomes the global tooltip item, so the line setting the label must come
                    // first.
                    if (this.Display.Label.Equals("Tooltip", StringComparison.OrdinalIgnoreCase))
                    {
                        MenuManager.TooltipItem = this;
                    }
                }
                else if (keyword == "add")
                {
                    pos = menu.ParseVariableCommand(script, pos, true);
                }
                else if (keyword == "pos")
                {
                    hasContent = true;
                    alignSet = this.ParsePosition(script, ref pos, menu, alignSet, "Pos");
                }
                else if (keyword == "pad")
                {
                    pos = menu.ParsePadding(script, pos, this.Display.DefaultState, this.Display.Label);
                }
                else if (keyword == "font")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        LoadedTextStyle font = menu.FindFont(keyword);
                        if (font != null)
                        {
                            // The names topEdge and bottomEdge hold the horizontal and vertical
                            // alignment; they are saved so a font does not undo alignment given
                            // earlier.
                            GuiManager.TextAlign topEdge = this.Display.DefaultState.HorizontalAlign;
                            GuiManager.TextAlign bottomEdge = this.Display.DefaultState.VerticalAlign;
                            this.Display.DefaultState.CopyFrom(font);
                            this.Display.CurrentState = font.Font;
                            if (alignSet)
                            {
                                this.Display.DefaultState.HorizontalAlign = topEdge;
                                this.Display.DefaultState.VerticalAlign = bottomEdge;
                            }
                            if (this.Display.DefaultBackground != null)
                            {
                                this.Display.DefaultBackground.Release();
                            }
                            // The previous default background is released, and a font with an
                            // image path replaces it; a font without a path leaves none.
                            this.Display.DefaultBackground = ((font.FontPath.Length > 0) ? Image.GetOrCreate(font.FontPath, true, false) : null);
                            keyword = GameUtils.ReadToken(script, ref pos, true, false);
                            if (keyword.Length > 0)
                            {
                                // NoChange, NoSizeChange and OnlyBgChange set the Disabled,
                                // ForceStyle and CustomStyle display flags, which Draw copies to a
                                // check button's state entry.
                                if (keyword.Equals("NoChange", StringComparison.OrdinalIgnoreCase))
                                {
                                    this.Display.Flags |= MenuEntry.MenuFlags.Disabled;
                                }
                                else if (keyword.Equals("NoSizeChange", StringComparison.OrdinalIgnoreCase))
                                {
                                    this.Display.Flags |= MenuEntry.MenuFlags.ForceStyle;
                                }
                                else if (keyword.Equals("OnlyBgChange", StringComparison.OrdinalIgnoreCase))
                                {
                                    this.Display.Flags |= MenuEntry.MenuFlags.CustomStyle;
                                }
                                else
                                {
                                    UnityEngine.Debug.LogWarningFormat("Warning: unknown command '{0}' specified after 'font' {1}\n", new object[]
                                    {
                                        keyword,
                                        MenuItem.DescribeLocation()
                                    });
                                }
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: unknown font '{0}' specified {1}\n", new object[]
                            {
                                keyword,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no name specified after 'Font' {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                    // alignSet becomes true even when the font was not found.
                    alignSet = true;
                }
                else if (keyword == "fontselected")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        LoadedTextStyle selectedFont = menu.FindFont(keyword);
                        if (selectedFont != null)
                        {
                            // The previous selected font's asset is released before a copy of the
                            // named style replaces it; Color #Selected edits this copy.
                            if (this.Display.SelectedFont != null && this.Display.SelectedFont.FontAsset != null)
                            {
                                this.Display.SelectedFont.FontAsset.Release();
                            }
                            this.Display.SelectedFont = new LoadedTextStyle(selectedFont);
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: unknown font '{0}' specified {1}\n", new object[]
                            {
                                keyword,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no name specified after 'FontSelected' {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "color")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    TextStyle style = this.Display.DefaultState;
                    // #selected redirects the colors to the selected font, or warns and keeps the
                    // default style when FontSelected has not been read yet. Example: "Color
                    // FF0000 00FF00 ." sets the text and background colors and leaves the image
                    // color as it was.
                    if (keyword.Equals("#selected", StringComparison.OrdinalIgnoreCase))
                    {
                        if (this.Display.SelectedFont != null)
                        {
                            style = this.Display.SelectedFont;
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: 'Color #Selected' must be specified after 'FontSelected'{0}\n", new object[]
                            {
                                MenuItem.DescribeLocation()
                            });
                        }
                        keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    }
                    if (keyword.Length > 0)
                    {
                        bool shadowSet = false;
                        if (keyword != ".")
                        {
                            style.TextColor = CMenu.ParseColorNumber(keyword);
                        }
                        keyword = GameUtils.ReadToken(script, ref pos, true, false);
                        if (keyword.Length > 0)
                        {
                            if (keyword != ".")
                            {
                                style.BackgroundColor = CMenu.ParseColorNumber(keyword);
                            }
                            keyword = GameUtils.ReadToken(script, ref pos, true, false);
                            if (keyword.Length > 0)
                            {
                                if (keyword != ".")
                                {
                                    style.ImageColor = CMenu.ParseColorNumber(keyword);
                                }
                                shadowSet = true;
                            }
                        }
                        // Without a third color, the image color is the text color. "." keeps a
                        // component unchanged.
                        if (!shadowSet)
                        {
                            style.ImageColor = style.TextColor;
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no color specified after 'Color'{0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "shadertime")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        this.Display.ShaderTimeOffset = menu.ParseFloat(keyword);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no Time specified after 'ShaderTime' {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "rotate")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        this.Display.Rotation = menu.ParseFloat(keyword);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: no angle specified after 'Rotate' {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "selected")
                {
                    // ItemCount is the index of the item being parsed, so the menu starts with
                    // this item selected.
                    menu.Slots[0] = this;
                    menu.SelectedItemIndex = menu.ItemCount;
                }
                else if (keyword == "selectedonenter")
                {
                    menu.EnterItem = this;
                }
                else if (keyword == "image")
                {
                    pos = this.ParseImage(script, pos, alignSet, menu, false, false);
                }
                else if (keyword == "imageex")
                {
                    pos = this.ParseImage(script, pos, alignSet, menu, false, true);
                }
                else if (keyword == "imagelang")
                {
                    pos = this.ParseImage(script, pos, alignSet, menu, true, false);
                }
                else if (keyword == "object3d")
                {
                    pos = this.ParseObject3d(script, pos, alignSet, menu);
                }
                else if (keyword == "timealpha")
                {
                    // TimeAlpha marks the entry Animated and reads two values into a fresh
                    // TimeSource list.
                    this.Display.Flags |= MenuEntry.MenuFlags.Animated;
                    this.Display.TimeSource = MenuItem.CreateActionList(0);
                    pos = this.Display.TimeSource.ParseInto(script, pos, this, menu, -2, false);
                    pos = this.Display.TimeSource.ParseInto(script, pos, this, menu, -2, false);
                }
                else if (keyword == "defaultback")
                {
                    // DefaultBack claims the back slot outright, unlike MenuBack, and the next
                    // token sets the menu's FixedHeight.
                    menu.Slots[3] = this;
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    menu.FixedHeight = menu.ParseFloat(keyword);
                }
                else if (keyword == "nodefaultback")
                {
                    // The back slot is released only when this item holds it, for example from an
                    // earlier MenuBack action.
                    if (menu.Slots[3] == this)
                    {
                        menu.Slots[3] = null;
                    }
                }
                else if (keyword == "checkbutton")
                {
                    if (this.ButtonType != ButtonKind.Unset)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: type defined more than once {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                    this.ButtonType = ButtonKind.CheckButton;
                    // copyAction 0 makes the button mirror the first action unless "#ActionN" or a
                    // section/name pair follows.
                    copyAction = 0;
                    pos = this.ParseCheckButton(script, pos, "On", "Off", menu, true);
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0 && keyword[0] != '!')
                    {
                        if (GameUtils.StartsWithIgnoreCase(keyword, "#Action", 0))
                        {
                            // int.Parse on the text after "#Action" gives an oldest-first index,
                            // so "#Action1" mirrors the second action; a non-numeric suffix throws
                            // FormatException.
                            copyAction = int.Parse(keyword.Substring(7));
                        }
                        else
                        {
                            // A section and a name bind the button directly to the entry fetched
                            // or created by GameSystem.GetOrCreateEntry, and no action is copied.
                            copyAction = -1;
                            string section = MenuManager.PassThroughKey(keyword);
                            keyword = GameUtils.ReadToken(script, ref pos, true, false);
                            if (keyword.Length == 0)
                            {
                                UnityEngine.Debug.LogWarningFormat("Warning: no Name specified for section '{0}' after 'CheckButton' {1}\n", new object[]
                                {
                                    section,
                                    MenuItem.DescribeLocation()
                                });
                            }
                            else
                            {
                                this.ActionList.Entry = GameSystem.GetOrCreateEntry(section, MenuManager.PassThroughKey(keyword), 0.0, true);
                            }
                        }
                        keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    }
                    // Only !NoFontCopy is checked here; it stops Draw from copying this item's
                    // style onto the chosen state entry.
                    if (keyword.Length > 0 && keyword[0] == '!')
                    {
                        if (keyword.Equals("!NoFontCopy", StringComparison.OrdinalIgnoreCase))
                        {
                            this.ItemFlags |= ItemFlagBits.NoFontCopy;
                        }
                    }
                }
                else if (keyword == "slidebutton" || keyword == "cyclebutton" || keyword == "pressbutton")
                {
                    if (this.ButtonType != ButtonKind.Unset)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: type defined more than once {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                    // CycleButton is a SlideBar with the Cycle flag; PressButton keeps its own
                    // type.
                    if (keyword == "cyclebutton")
                    {
                        this.ItemFlags |= ItemFlagBits.Cycle;
                    }
                    this.ButtonType = ((keyword == "pressbutton") ? ButtonKind.PressButton : ButtonKind.SlideBar);
                    copyAction = 0;
                    int kindStart = pos;
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        // A token that is not a kind name is treated as graph names: parsing
                        // restarts at that token through ParseCheckButton, with keepSelf false.
                        if (!MenuManager.Instance.ParseItemKind(ref this.SlideKind, keyword))
                        {
                            pos = this.ParseCheckButton(script, kindStart, "SlideBar", "SlideButton", menu, false);
                        }
                        // An ImageGi slider gets the Reserved flag unless the kind word was
                        // #ImageGiSize; Draw then draws the chosen item with this item's style and
                        // bounds.
                        if (this.SlideKind == SlideType.ImageGi && !keyword.Equals("#ImageGiSize", StringComparison.OrdinalIgnoreCase))
                        {
                            this.Display.Flags |= MenuEntry.MenuFlags.Reserved;
                        }
                        // BoundValue takes the next token as its binding unless Text set one
                        // earlier; Value reads bindings only, through ParseText with Clear.
                        if (this.SlideKind == SlideType.BoundValue && this.Display.ValueBinding == null)
                        {
                            keyword = GameUtils.ReadToken(script, ref pos, true, false);
                            this.Display.ValueBinding = ScriptNode.Create(null);
                            this.Display.ValueBinding.Evaluate(keyword, this, menu);
                        }
                        else if (this.SlideKind == SlideType.Value && this.Display.ValueBinding == null)
                        {
                            pos = this.ParseText(script, pos, menu, MenuItem.TextKind.Clear);
                        }
                        // The remaining tokens are scanned for "#ActionN" and "!AbsoluteValue";
                        // others are skipped silently.
                        for (; ; )
                        {
                            keyword = GameUtils.ReadToken(script, ref pos, true, false);
                            if (keyword.Length == 0)
                            {
                                break;
                            }
                            if (GameUtils.StartsWithIgnoreCase(keyword, "#Action", 0))
                            {
                                copyAction = int.Parse(keyword.Substring(7));
                            }
                            else if (GameUtils.StartsWithIgnoreCase(keyword, "!AbsoluteValue", 0))
                            {
                                this.ItemFlags |= ItemFlagBits.AbsoluteValue;
                            }
                        }
                    }
                }
                else if (keyword == "vertical")
                {
                    this.Display.Flags |= MenuEntry.MenuFlags.Vertical;
                }
                else if (keyword == "arrow")
                {
                    this.Display.Flags |= (MenuEntry.MenuFlags.Unshrinkable | MenuEntry.MenuFlags.HasLeftSlot | MenuEntry.MenuFlags.HasRightSlot);
                }
                else if (keyword == "arrowleft" || keyword == "arrowup")
                {
                    this.Display.Flags |= (MenuEntry.MenuFlags.Unshrinkable | MenuEntry.MenuFlags.HasLeftSlot);
                }
                else if (keyword == "arrowright" || keyword == "arrowdown")
                {
                    this.Display.Flags |= (MenuEntry.MenuFlags.Unshrinkable | MenuEntry.MenuFlags.HasRightSlot);
                }
                else if (keyword == "invisible")
                {
                    // Invisible sets Hidden, which a ShowIf that holds can clear again in
                    // EvaluateActions.
                    this.ItemFlags |= ItemFlagBits.Hidden;
                }
                else if (keyword.Equals("submenuif", StringComparison.OrdinalIgnoreCase))
                {
                    // SubMenuIf appends the show condition and then parses the submenu; the same
                    // keyword text names both in warnings.
                    pos = this.ParseShowIf(script, pos, keyword, menu, false);
                    pos = this.ParseSubMenu(script, pos, keyword, menu);
                }
                else if (keyword == "submenu")
                {
                    pos = this.ParseSubMenu(script, pos, keyword, menu);
                }
                else if (keyword == "showif" || keyword == "showifnot")
                {
                    hasContent = true;
                    pos = this.ParseShowIf(script, pos, keyword, menu, keyword == "showifnot");
                }
                else if (keyword == "selectableif" || keyword == "selectableifnot")
                {
                    hasContent = true;
                    pos = this.ParseSelectableIf(script, pos, keyword, menu, keyword == "selectableifnot");
                    // NoHover keeps the post-processing from adding HoverCallback to this item.
                    this.Display.Flags |= MenuEntry.MenuFlags.NoHover;
                }
                else if (keyword == "help")
                {
                    // Draw skips Help items while MenuManager.HelpEntry is 0.
                    this.ItemFlags |= ItemFlagBits.Help;
                }
                else if (keyword == "maxtextpixelperline")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    // The width may be scaled by a second factor, and padding is subtracted after
                    // the block: "MaxTextPixelPerLine 200 1.5" gives 300, and with padding of 10
                    // on both sides, 280.
                    this.Display.MaxLineWidth = menu.ParseFloat(keyword);
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        this.Display.MaxLineWidth *= menu.ParseFloat(keyword);
                    }
                }
                else if (keyword == "shrinktomaxpixel")
                {
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    // Uses the same scaling as MaxTextPixelPerLine. It also turns off auto shrink
                    // through noShrink, and padding is subtracted after the block.
                    this.Display.ShrinkWidth = menu.ParseFloat(keyword);
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Length > 0)
                    {
                        this.Display.ShrinkWidth *= menu.ParseFloat(keyword);
                    }
                    noShrink = true;
                }
                else if (keyword == "noshrink")
                {
                    noShrink = true;
                }
                else if (keyword == "noimageselected")
                {
                    this.Display.Flags |= MenuEntry.MenuFlags.AllowBackground;
                }
                else if (keyword == "nosymbolselected")
                {
                    this.Display.Flags |= MenuEntry.MenuFlags.Unshrinkable;
                }
                else if (keyword == "symbolselected")
                {
                    // Clears one display flag bit and turns off AutoSize, so the post-processing
                    // does not set Unshrinkable because of AutoSize.
                    this.Display.Flags &= (MenuEntry.MenuFlags)(-32769);
                    this.Display.DefaultState.AutoSize = false;
                }
                else if (keyword == "unselectable")
                {
                    this.ItemFlags |= ItemFlagBits.Unselectable;
                }
                else if (keyword == "life")
                {
                    this.ItemFlags |= ItemFlagBits.Timed;
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    // The lifetime is stored in thousandths: "Life 2.5" gives 2500, and Draw hides
                    // the item once GameTime passes LifeStartTime + 2.5. The value is parsed
                    // before the empty check, so a missing time is reported only after the parse.
                    this.LifeTicks = Mathf.FloorToInt(menu.ParseFloat(keyword) * 1000f);
                    if (keyword.Length == 0)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: missing time after 'life' {0}\n", new object[]
                        {
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "onenter")
                {
                    // OnEnter is applied after the block to the item's actions, wherever the
                    // keyword appears. !Always also sets the menu's Unused option, which
                    // UpdateSubMenu treats as a reason to enter again.
                    hasOnEnter = true;
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Equals("!Real", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ItemFlags |= ItemFlagBits.RealTime;
                    }
                    else if (keyword.Equals("!Always", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ItemFlags |= ItemFlagBits.AlwaysEnter;
                        menu.Options |= CMenu.MenuOptions.Unused;
                    }
                    else if (keyword.Length > 0)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: unknown param '{0}' specified after 'OnEnter' {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "onexit")
                {
                    // The mode is applied after the block, like OnEnter.
                    onExitMode = 1;
                    keyword = GameUtils.ReadToken(script, ref pos, true, false);
                    if (keyword.Equals("!Real", StringComparison.OrdinalIgnoreCase))
                    {
                        onExitMode = -1;
                    }
                    else if (keyword.Length > 0)
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: unknown param '{0}' specified after 'OnExit' {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "nosubmenureset")
                {
                    this.ItemFlags |= ItemFlagBits.NoSubmenuReset;
                }
                else if (keyword == "scrolldown")
                {
                    this.ItemFlags |= ItemFlagBits.ScrollDown;
                }
                else if (keyword == "scrollup")
                {
                    this.ItemFlags |= ItemFlagBits.ScrollUp;
                }
                else if (keyword == "break")
                {
                    UnityEngine.Debug.LogWarningFormat("Break from '{0}' {1} [For Debugging]\n", new object[]
                    {
                        keyword,
                        MenuItem.DescribeLocation()
                    });
                }
                else if (keyword == "bg")
                {
                    // Bg sets the left slot, and Bgs sets the right slot and also marks the entry
                    // Unshrinkable.
                    this.Display.LeftSlot = this.ParseBackground(script, ref pos, menu);
                }
                else if (keyword == "bgs")
                {
                    this.Display.RightSlot = this.ParseBackground(script, ref pos, menu);
                    this.Display.Flags |= MenuEntry.MenuFlags.Unshrinkable;
                }
                else if (keyword == "norenderposupdate")
                {
                    this.Display.Flags |= MenuEntry.MenuFlags.NoStats;
                }
                else if (keyword == "activatedbypreviousitem")
                {
                    // Requires an earlier item in the menu and no actions yet on this one. The
                    // target, PreviousItem or the named item, must itself have no actions. It then
                    // receives an ActivatedByPreviousItem entry pointing at this item and the
                    // SelectedOnEnter flag, which Draw reads through the target's Actions[0]. A
                    // target whose single action is already such an entry is reported as taken.
                    if (menu.ItemCount > 0)
                    {
                        if (this.ActionCount == 0)
                        {
                            string itemName = GameUtils.ReadToken(script, ref pos, true, false);
                            MenuItem previous;
                            if (itemName.Length == 0)
                            {
                                previous = this.PreviousItem;
                            }
                            else
                            {
                                previous = menu.FindItem(itemName, false, false);
                            }
                            if (previous == null)
                            {
                                UnityEngine.Debug.LogWarningFormat("Warning: couldn't find item '{0}' specified after '{1}' in item without any action {2}\n", new object[]
                                {
                                    itemName,
                                    keyword,
                                    MenuItem.DescribeLocation()
                                });
                            }
                            else if (previous.ActionCount == 0)
                            {
                                ActionEntry trigger = previous.AddAction();
                                trigger.Kind = ActionKind.ActivatedByPreviousItem;
                                trigger.Flags = (ItemFlagBits)0;
                                trigger.Parameters = MenuItem.CreateActionList(1);
                                trigger.Parameters.NodeAt(0).Value = new FormulaEvaluator.ObjectNode(this);
                                previous.ItemFlags |= ItemFlagBits.SelectedOnEnter;
                            }
                            else if (previous.ActionCount == 1 && previous.LastAction.Kind == ActionKind.ActivatedByPreviousItem)
                            {
                                UnityEngine.Debug.LogWarningFormat("Warning: the previous item has already been referenced by a '{0}' from another item{1}\n", new object[]
                                {
                                    keyword,
                                    MenuItem.DescribeLocation()
                                });
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarningFormat("Warning: '{0}' should be specified for a previous item without any action{1}\n", new object[]
                                {
                                    keyword,
                                    MenuItem.DescribeLocation()
                                });
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: '{0}' should be specified before any OnAction {1} already has some Actions\n", new object[]
                            {
                                keyword,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: '{0}' specified but there's no previous item {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "selectedfrompreviousitem")
                {
                    // Adds to this item an entry pointing at the previous item and makes this item
                    // unselectable; Draw then shows it as selected while the previous item is the
                    // current one.
                    if (menu.ItemCount > 0)
                    {
                        if (this.ActionCount == 0)
                        {
                            string itemName = GameUtils.ReadToken(script, ref pos, true, false);
                            MenuItem previous;
                            if (itemName.Length == 0)
                            {
                                previous = this.PreviousItem;
                            }
                            else
                            {
                                previous = menu.FindItem(itemName, false, false);
                            }
                            if (previous == null)
                            {
                                UnityEngine.Debug.LogWarningFormat("Warning: couldn't find item '{0}' specified after '{1}' in item without any action {2}\n", new object[]
                                {
                                    itemName,
                                    keyword,
                                    MenuItem.DescribeLocation()
                                });
                            }
                            else
                            {
                                ActionEntry link = this.AddAction();
                                link.Kind = ActionKind.SelectedFromPreviousItem;
                                link.Flags = (ItemFlagBits)0;
                                link.Parameters = MenuItem.CreateActionList(1);
                                link.Parameters.NodeAt(0).Value = new FormulaEvaluator.ObjectNode(previous);
                                this.ItemFlags |= (ItemFlagBits.Unselectable | ItemFlagBits.SelectedFromPrevious);
                                this.Display.Flags |= MenuEntry.MenuFlags.Unshrinkable;
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarningFormat("Warning: '{0}' should be specified before any OnAction {1} already has some Actions\n", new object[]
                            {
                                keyword,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: '{0}' specified but there's no previous item {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                }
                else if (keyword == "connectto3dobject")
                {
                    // The rest of the line becomes a formula whose value names the scene object.
                    this.SceneObject = FormulaEvaluator.BuildTree(GameUtils.ReadLine(script, ref pos, true, '\uffff', false), null);
                }
                else
                {
                    if (keyword == "selectblock")
                    {
                        // Direction words are read to the end of the line; each known word sets
                        // one blocking flag on the display, and unknown words are reported and
                        // skipped.
                        for (; ; )
                        {
                            string direction = GameUtils.ReadToken(script, ref pos, true, false).ToLowerInvariant();
                            if (direction.Length == 0)
                            {
                                break;
                            }
                            switch (direction)
                            {
                                case "up":
                                    this.Display.Flags |= MenuEntry.MenuFlags.LeftBlocked;
                                    continue;
                                case "down":
                                    this.Display.Flags |= MenuEntry.MenuFlags.RightBlocked;
                                    continue;
                                case "left":
                                    this.Display.Flags |= MenuEntry.MenuFlags.UpBlocked;
                                    continue;
                                case "right":
                                    this.Display.Flags |= MenuEntry.MenuFlags.DownBlocked;
                                    continue;
                            }
                            UnityEngine.Debug.LogWarningFormat("Warning: unknown specified direction '{0}' for 'SelectBlock'{1}\n", new object[]
                            {
                                direction,
                                MenuItem.DescribeLocation()
                            });
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not a recognized keyword {1}\n", new object[]
                        {
                            keyword,
                            MenuItem.DescribeLocation()
                        });
                    }
                }
            }
        }
        // Post-processing after the closing brace. CopiedActionIndex is reset, so a failed copy
        // leaves -1.
        this.CopiedActionIndex = -1;
        if (hasOnEnter)
        {
            this.ItemFlags |= ItemFlagBits.OnEnter;
            // Every action in the chain gets OnEnter, not only those parsed after the keyword, and
            // an unnamed item is labelled "OnEnter".
            for (ActionEntry entry = this.LastAction; entry != null; entry = entry.NextAction)
            {
                entry.Flags |= ItemFlagBits.OnEnter;
            }
            if (this.Display.Label.Length == 0)
            {
                this.Display.Label = "OnEnter";
            }
        }
        if (onExitMode != 0)
        {
            this.ItemFlags |= ItemFlagBits.OnExit;
            if (onExitMode == -1)
            {
                this.ItemFlags |= ItemFlagBits.OnExitReal;
            }
            for (ActionEntry entry = this.LastAction; entry != null; entry = entry.NextAction)
            {
                entry.Flags |= ItemFlagBits.OnExit;
            }
            if (this.Display.Label.Length == 0)
            {
                this.Display.Label = "OnExit";
            }
        }
        // Sliders get ButtonRequired; the copy step below can clear it again for CopyValue or
        // CopyDelta actions.
        if (this.ButtonType == ButtonKind.SlideBar)
        {
            this.ItemFlags |= ItemFlagBits.ButtonRequired;
        }
        // Resolves the mirrored action. Starting at copyAction, entries without HasAction are
        // skipped. If the search runs off the end, it falls back to the first candidate, which is
        // then reported unless it has HasAction.
        if (copyAction != -1)
        {
            if (copyAction < this.ActionCount)
            {
                int firstCopy = copyAction;
                ActionEntry copied = this.GetAction(copyAction);
                while ((copied.Flags & ItemFlagBits.HasAction) == (ItemFlagBits)0 && copyAction < this.ActionCount)
                {
                    copyAction++;
                    copied = this.GetAction(copyAction);
                }
                if (copyAction == this.ActionCount)
                {
                    copyAction = firstCopy;
                    copied = this.GetAction(copyAction);
                }
                if ((copied.Flags & ItemFlagBits.HasAction) != (ItemFlagBits)0)
                {
                    ScriptContext copiedParams = copied.Parameters;
                    if ((copied.Flags & (ItemFlagBits.CopyValue | ItemFlagBits.CopyDelta)) != (ItemFlagBits)0)
                    {
                        this.ItemFlags &= ~ItemFlagBits.ButtonRequired;
                    }
                    // The button's list takes over the action's Cfg binding (source, flags, entry
                    // and variables), so it reads the same value.
                    this.ActionList.Source = copiedParams.Source;
                    this.ActionList.Flags = copiedParams.Flags;
                    this.ActionList.Entry = copiedParams.Entry;
                    this.ActionList.KeyVariable = copiedParams.KeyVariable;
                    this.ActionList.ValueVariable = copiedParams.ValueVariable;
                    // For NumberCfg the range is the smallest and largest listed value, so values
                    // 4, 1, 9 give node 0 = 1 and node 1 = 9. Other kinds copy up to three nodes,
                    // which for sliders are the minimum, maximum and step.
                    if (copied.Kind == ActionKind.NumberCfg)
                    {
                        int count = copied.Parameters.NodeCount;
                        float number = copied.Parameters.GetFloat(0);
                        this.ActionList.SetNumber(number, 0);
                        this.ActionList.SetNumber(number, 1);
                        for (int i = 1; i < count; i++)
                        {
                            number = (float)copied.Parameters.GetDouble(i);
                            if (number < this.ActionList.GetDouble(0))
                            {
                                this.ActionList.SetNumber(number, 0);
                            }
                            else if (number > this.ActionList.GetDouble(1))
                            {
                                this.ActionList.SetNumber(number, 1);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < Mathf.Min(3, copiedParams.NodeCount); i++)
                        {
                            ScriptNode node = copiedParams.NodeAt(i);
                            this.ActionList.NodeAt(i).Value = node.Value;
                        }
                    }
                    this.CopiedActionIndex = copyAction;
                }
                else
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: can't copy Action {0:D} coz it doesn't reference a [Section/Name]; {1}\n", new object[]
                    {
                        copyAction + 1,
                        MenuItem.DescribeLocation()
                    });
                }
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Warning: can't copy Action {0:D}; only {1:D} Action(s) {2}\n", new object[]
                {
                    copyAction + 1,
                    this.ActionCount,
                    MenuItem.DescribeLocation()
                });
            }
        }
        // LineHeight is multiplied by BaseSize once, after fonts have been applied: a LineHeight
        // of 1.2 with BaseSize 20 becomes 24.
        this.Display.DefaultState.LineHeight *= this.Display.DefaultState.BaseSize;
        if (renderActionCount != 0 && renderActionCount == this.ActionCount)
        {
            this.ItemFlags |= ItemFlagBits.Unselectable;
        }
        if (this.Display.DefaultState.AutoSize)
        {
            this.Display.Flags |= MenuEntry.MenuFlags.Unshrinkable;
        }
        // An item with no content keyword, no button type, and either no actions or no text and no
        // image is hidden. An item with only "Text Hello" and no action is hidden, while adding
        // Pos counts as content.
        if (!hasContent && this.ButtonType == ButtonKind.Unset && (this.ActionCount == 0 || (this.Display.TextSource == null && this.Display.Background == null)))
        {
            this.ItemFlags |= ItemFlagBits.Hidden;
        }
        // NoShrink or ShrinkToMaxPixel turn off auto shrink and reduce an explicit width by the
        // horizontal padding, clamped at 0. Otherwise an auto-shrinking image item shrinks to its
        // right edge less the padding.
        if (noShrink)
        {
            this.Display.DefaultState.AutoShrink = false;
            if (this.Display.ShrinkWidth != 0f)
            {
                this.Display.ShrinkWidth = Mathf.Max(0f, this.Display.ShrinkWidth - (this.Display.DefaultState.Padding.Left + this.Display.DefaultState.Padding.Right));
            }
        }
        else if (this.Display.Background != null && this.Display.DefaultState.AutoShrink)
        {
            this.Display.ShrinkWidth = this.Display.Bounds.xMax - (this.Display.DefaultState.Padding.Left + this.Display.DefaultState.Padding.Right);
        }
        // Without explicit alignment, the "Default" font's edges are applied only when
        // DefaultFontJustifies is set.
        if (!alignSet && MenuManager.DefaultFontJustifies)
        {
            LoadedTextStyle defaultFont = menu.FindFont("Default");
            if (defaultFont != null)
            {
                this.Display.DefaultState.HorizontalAlign = defaultFont.HorizontalAlign;
                this.Display.DefaultState.VerticalAlign = defaultFont.VerticalAlign;
            }
        }
        // Items with a value source get HoverCallback unless SelectableIf set NoHover.
        if (this.Display.HasValueSource() && (this.Display.Flags & MenuEntry.MenuFlags.NoHover) == (MenuEntry.MenuFlags)0)
        {
            this.Display.Flags |= MenuEntry.MenuFlags.HoverCallback;
        }
        if (this.Display.MaxLineWidth != 0f)
        {
            this.Display.MaxLineWidth = Mathf.Max(0f, this.Display.MaxLineWidth - (this.Display.DefaultState.Padding.Left + this.Display.DefaultState.Padding.Right));
        }
        // layout may have been cleared by TryGetTextValue, in which case FinishDisplay skips the
        // layout pass.
        this.FinishDisplay(layout);
        return pos;
    }

    /// <summary>
    /// Releases the images the item holds, including those created by SetImage actions, empties the
    /// side slots and sets ActionCount back to 0.
    /// </summary>
    public void ClearItem()
    {
        if (this.Display.Background != null)
        {
            this.Display.Background.Release();
            this.Display.Background = null;
        }
        if (this.Display.HoverBackground != null)
        {
            this.Display.HoverBackground.Release();
            this.Display.HoverBackground = null;
        }
        if (this.Display.DefaultBackground != null)
        {
            this.Display.DefaultBackground.Release();
            this.Display.DefaultBackground = null;
        }
        for (int i = 0; i < this.ActionCount; i++)
        {
            ActionEntry action = this.Actions[i];
            if (action.Kind == ActionKind.SetImage)
            {
                FormulaEvaluator.ObjectNode node = action.Parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode;
                if (node != null)
                {
                    (node.Payload as Image).Release();
                }
            }
        }
        this.Display.LeftSlot = null;
        this.Display.RightSlot = null;
        this.SceneObject = null;
        this.ActionCount = 0;
    }

    /// <summary>
    /// Restores parse defaults before ParseItem: clears text, sizes, flags, actions and conditions,
    /// then creates a fresh ActionList with three nodes for minimum, maximum and step, so
    /// ActionListCount ends at 1.
    /// </summary>
    public void ResetItem()
    {
        this.ButtonType = ButtonKind.Unset;
        this.SavedButtonType = ButtonKind.Unset;
        this.Display.TextSource = null;
        this.Display.ValueSource = null;
        this.Display.Offset.x = (this.Display.Offset.y = 0f);
        this.Display.Bounds.width = (this.Display.Bounds.height = 0f);
        this.Display.ValueBinding = (this.Display.SecondaryBinding = null);
        this.Display.CachedText = (this.Display.AlternateText = null);
        this.Display.ShaderTimeOffset = 0f;
        this.Display.MaxLineWidth = (this.Display.ShrinkWidth = (this.Display.Rotation = 0f));
        this.Display.ContentSize = (this.Display.Bounds.position = Vector2.zero);
        this.SubMenu = null;
        this.Actions = null;
        this.ActionCount = 0;
        this.ItemFlags = (ItemFlagBits)0;
        this.LifeTicks = 0;
        this.SlideKind = SlideType.Default;
        this.Display.LeftSlot = null;
        this.Display.RightSlot = null;
        this.Display.Flags = (MenuEntry.MenuFlags)0;
        this.Display.ModelSource = null;
        this.ActionListCount = 0;
        this.ActionList = null;
        this.AddActionList(3);
    }

    /// <summary>
    /// Final setup after parsing. A slider of kind Value whose text contains "{0}" becomes
    /// ValueText. Layout runs with the item's own font set in GuiManager, and the previous font is
    /// restored afterwards. Then Visible and Unselectable are reconciled: hidden or unselectable
    /// items lose Visible, items with actions gain it, and an item left without Visible becomes
    /// Unselectable, so an item with no actions cannot be selected.
    /// </summary>
    public void FinishDisplay(bool layout)
    {
        ButtonKind kind = this.ButtonType;
        if (kind == ButtonKind.SlideBar && this.SlideKind == SlideType.Value && this.Display.TextSource != null && this.Display.TextSource.Texts[0].IndexOf("{0}") != -1)
        {
            this.SlideKind = SlideType.ValueText;
        }
        this.Display.DefaultState.Alignment = TextStyle.TextAlignment.Fill;
        BigFontStyle previousFont = GuiManager.m_Font;
        this.Display.CurrentState.CopyFrom(this.Display.DefaultState);
        GuiManager.SetFont(this.Display.CurrentState);
        // An item with a binding but no text gets "{0}" as raw text, so it shows the bound value;
        // BoundValue sliders and Value sliders build their text in Draw instead.
        if (this.Display.ValueBinding != null && this.Display.TextSource == null && this.Display.CachedText == null && this.SlideKind != SlideType.BoundValue)
        {
            if (this.ButtonType != ButtonKind.SlideBar || this.SlideKind != SlideType.Value)
            {
                this.Display.CachedText = "{0}";
                this.Display.Flags |= MenuEntry.MenuFlags.RawText;
            }
        }
        if (layout)
        {
            this.Display.Layout(null, true);
        }
        GuiManager.SetFont(previousFont);
        if ((this.ItemFlags & (ItemFlagBits.Hidden | ItemFlagBits.Unselectable)) != (ItemFlagBits)0)
        {
            this.ItemFlags &= ~ItemFlagBits.Visible;
        }
        else if (this.ActionCount != 0 && (this.ItemFlags & ItemFlagBits.Unselectable) == (ItemFlagBits)0)
        {
            this.ItemFlags |= ItemFlagBits.Visible;
        }
        if ((this.ItemFlags & ItemFlagBits.Visible) == (ItemFlagBits)0)
        {
            this.ItemFlags |= ItemFlagBits.Unselectable;
        }
        // Split displays and clickable or draggable images mark the item Refresh.
        if (this.SplitDisplays[0] != null || (this.Display.Background != null && (this.Display.Flags & (MenuEntry.MenuFlags.Clickable | MenuEntry.MenuFlags.Draggable)) != (MenuEntry.MenuFlags)0))
        {
            this.ItemFlags |= ItemFlagBits.Refresh;
        }
    }

    public string GetDisplayText(MenuEntry source, MenuItem item = null)
    {
        return this.Display.UpdateText(source, item);
    }

    /// <summary>
    /// Finds the scene object named by SceneObject's value and caches its HoverHighlight component
    /// by name in GameSystem.m_StringToSceneGameObject; the component is added when the object has
    /// none. A missing object is not cached, so later calls search again, and its warning is
    /// suppressed while menus are switching. A status other than Unset first asks MenuManager for
    /// the target item.
    /// </summary>
    public HoverHighlight GetConnectedObject(ItemSlot status = ItemSlot.Unset, bool updateTarget = true)
    {
        if (this.SceneObject == null)
        {
            return null;
        }
        if (status != ItemSlot.Unset)
        {
            MenuManager.GetTargetItem(status, true);
        }
        string objectName = this.SceneObject.StringValue();
        HoverHighlight highlight;
        if (!GameSystem.m_StringToSceneGameObject.TryGetValue(objectName, out highlight))
        {
            GameObject gameObject = GameObject.Find(objectName);
            if (gameObject != null)
            {
                highlight = gameObject.GetComponent<HoverHighlight>();
                if (highlight == null)
                {
                    highlight = gameObject.AddComponent<HoverHighlight>();
                }
                GameSystem.m_StringToSceneGameObject.Add(objectName, highlight);
            }
            else if (!MenuManager.IsMenuSwitching)
            {
                UnityEngine.Debug.LogWarningFormat("Can't find ConnectTo3dObject '{0}'", new object[]
                {
                    objectName,
                    this.DescribeItem()
                });
            }
        }
        return highlight;
    }

    /// <summary>
    /// Draws the item for one frame and handles its input hit. Returns false when drawing should
    /// stop for this menu: either the active menu changed during a submenu update, or the
    /// render-only actions failed. Otherwise it returns true, including for hidden, expired and
    /// help-suppressed items.
    /// </summary>
    public bool Draw(CMenu menu, Vector2 position, bool selected = false, bool render = true)
    {
        MenuItem.CurrentItem = this;
        // Help items are skipped while the help switch is off.
        if ((this.ItemFlags & ItemFlagBits.Help) != (ItemFlagBits)0 && MenuManager.HelpEntry.GetDouble() == 0.0)
        {
            return true;
        }
        MenuEntry entry;
        MenuEntry.MenuFlags drawFlags = (MenuEntry.MenuFlags)0;
        float ratio;
        LocalizedText savedText = this.Display.TextSource;
        string savedFormat = this.Display.CachedText;
        bool restoreStyle = false;
        string valueText = null;
        if ((this.ItemFlags & ItemFlagBits.HelpBox) != (ItemFlagBits)0)
        {
            MenuManager.HelpBoxItem = this;
            // A help box without its own text borrows the default help item's display. That
            // display is saved, overwritten with this item's, drawn with Bordered and then
            // restored, so the default help item keeps its state.
            if (this.Display.TextSource == null && menu.DefaultHelpItem != null && render)
            {
                entry = menu.DefaultHelpItem.Display;
                MenuItem.HelpDisplayBackup.CopyFrom(entry);
                entry.CopyFrom(this.Display);
                entry.Draw(menu, position, MenuEntry.MenuFlags.Bordered);
                entry.CopyFrom(MenuItem.HelpDisplayBackup);
                return true;
            }
        }
        // Values are resolved before EvaluateActions, so the conditions see this frame's values.
        this.ActionList.ResolveVariables();
        this.EvaluateActions();
        // Submenu buttons draw the submenu in place of themselves. Node 3 of ActionList is set to
        // 1 after a visible pass and to 0 while hidden, so when the item becomes visible again
        // UpdateSubMenu enters the submenu afresh.
        if (this.ButtonType == ButtonKind.SubMenuButton)
        {
            if ((this.ItemFlags & ItemFlagBits.Hidden) == (ItemFlagBits)0)
            {
                bool loaded = false;
                if (this.SubMenu == null)
                {
                    this.SubMenu = MenuManager.FindMenu(this.ActionList.GetString(0));
                    loaded = true;
                }
                if (this.SubMenu != null)
                {
                    CMenu focus = MenuManager.FocusMenu;
                    CMenu active = MenuManager.ActiveMenu;
                    this.UpdateSubMenu(loaded, menu);
                    if (!render && this == menu.Slots[0])
                    {
                        this.SubMenu.SlotOwners[0] = menu;
                    }
                    // If updating the submenu switched the active menu, this draw is abandoned
                    // with false.
                    if (MenuManager.ActiveMenu != active)
                    {
                        return false;
                    }
                    this.SubMenu.DefaultHelpItem = menu.DefaultHelpItem;
                    this.Display.UpdateBindings();
                    // The screen mode is switched to the submenu's only while rendering and only
                    // when it differs, and it is restored for the parent afterwards. Focus and the
                    // shrink margins are then restored from the focused menu.
                    bool switchScreen = render && MenuManager.CurrentScreenMode != this.SubMenu.GetScreenMode();
                    if (switchScreen)
                    {
                        MenuManager.UpdateScreenMode(this.SubMenu, false);
                    }
                    this.SubMenu.Draw(this.Display.Offset + position, selected, render, true);
                    if (switchScreen)
                    {
                        MenuManager.UpdateScreenMode(menu, false);
                    }
                    MenuManager.SetFocusMenu(focus);
                    GuiManager.m_ShrinkLx = focus.ShrinkLeft;
                    GuiManager.m_ShrinkRx = focus.ShrinkRight;
                    // A visible back item inside the submenu makes this holder the parent's back
                    // slot and forces the parent to refresh.
                    if (menu.Slots[3] == null && this.SubMenu.Slots[3] != null && (this.SubMenu.Slots[3].ItemFlags & ItemFlagBits.Hidden) == (ItemFlagBits)0)
                    {
                        menu.Slots[3] = this;
                        menu.Options |= CMenu.MenuOptions.ForceRefresh;
                    }
                }
                else if (this.ActionList.GetDouble(3) == 0.0)
                {
                    // The missing-submenu warning appears once, because node 3 is set to 1 right
                    // after; later frames skip it until the item is hidden.
                    UnityEngine.Debug.LogWarningFormat("Warning: can't find SubMenu '{0}'{1}\n", new object[]
                    {
                        this.ActionList.GetString(0),
                        MenuItem.DescribeMenuState()
                    });
                }
                this.ActionList.SetNumber(1.0, 3);
            }
            else
            {
                this.ActionList.SetNumber(0.0, 3);
                if (this == menu.Slots[0] && selected)
                {
                    MenuManager.CurrentItem = this;
                    MenuManager.CursorMenu = menu;
                    MenuManager.MoveCursor(0);
                }
            }
            return true;
        }
        // Hidden items and passes without rendering draw nothing, but a selected one still moves
        // the cursor, with focus and shrink margins restored.
        if ((this.ItemFlags & ItemFlagBits.Hidden) != (ItemFlagBits)0 || !render)
        {
            if (selected)
            {
                CMenu focus = MenuManager.FocusMenu;
                MenuManager.CurrentItem = this;
                MenuManager.CursorMenu = menu;
                MenuManager.MoveCursor(0);
                MenuManager.SetFocusMenu(focus);
                GuiManager.m_ShrinkLx = focus.ShrinkLeft;
                GuiManager.m_ShrinkRx = focus.ShrinkRight;
            }
            return true;
        }
        if ((this.ItemFlags & ItemFlagBits.Timed) != (ItemFlagBits)0)
        {
            // LifeTicks is in thousandths of a second; once GameTime passes the start time plus
            // the lifetime, the item hides itself.
            if (GameUtils.GameTime > MenuManager.LifeStartTime + this.LifeTicks * 0.001f)
            {
                this.ItemFlags |= ItemFlagBits.Hidden;
                return true;
            }
            MenuManager.SelectionArrowsPending = false;
        }
        // Render-only items run their render actions through ProcessItems first, and a failure
        // stops the draw with false.
        if ((this.ItemFlags & ItemFlagBits.RenderOnly) != (ItemFlagBits)0 && !MenuManager.ProcessItems(this, ItemSlot.Unset, 0, (ItemFlagBits.ScrollOnly | ItemFlagBits.RenderOnly), null, 0))
        {
            return false;
        }
        // The cursor hook may draw the item itself; a true result means it is done.
        if (MenuManager.Instance.TryGetCursorRect(this, position, ref drawFlags, selected, menu))
        {
            return true;
        }
        bool fromPrevious = false;
        // A SelectedFromPrevious item draws as selected while its linked item is current;
        // fromPrevious keeps it from taking MenuManager.CurrentItem when it is not selected
        // itself.
        if ((this.ItemFlags & ItemFlagBits.SelectedFromPrevious) != (ItemFlagBits)0 && ((this.Actions[0].Parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode).Payload as MenuItem) == MenuManager.CurrentItem)
        {
            fromPrevious = !selected;
            selected = true;
        }
        if (selected)
        {
            if (render && !fromPrevious)
            {
                MenuManager.CurrentItem = this;
            }
            // Selected items that need a button draw with Inverted, and others with Selectable.
            if ((this.ItemFlags & ItemFlagBits.ButtonRequired) != (ItemFlagBits)0)
            {
                drawFlags |= MenuEntry.MenuFlags.Inverted;
            }
            else
            {
                drawFlags |= MenuEntry.MenuFlags.Selectable;
            }
        }
        if ((this.ItemFlags & ItemFlagBits.Visible) != (ItemFlagBits)0)
        {
            drawFlags |= MenuEntry.MenuFlags.Interactive;
        }
        int splitResult = 0;
        int entryResult = 0;
        this.ActionList.ResolveVariables();
        bool laidOut = false;
        if (this.ButtonType == ButtonKind.CheckButton)
        {
            // The on entry is chosen when the current value equals node 1, otherwise the off
            // entry. When the chosen entry differs from Display, Display is drawn first only if it
            // has an image, and the state entry is placed after Display's offset and content size.
            entry = ((this.ActionList.GetDouble(-1) == this.ActionList.GetDouble(1)) ? this.SplitDisplays[0] : this.SplitDisplays[1]);
            if (entry != this.Display)
            {
                if (this.Display.Background != null)
                {
                    splitResult = this.Display.Draw(menu, position, drawFlags);
                }
                else
                {
                    this.Display.UpdateBindings();
                }
                position += this.Display.Offset;
                position += this.Display.ContentSize;
                // Unless NoFontCopy is set, the state entry takes this item's style and four of
                // its display flags after some of its own flags are cleared.
                if ((this.ItemFlags & ItemFlagBits.NoFontCopy) == (ItemFlagBits)0)
                {
                    entry.CurrentState = this.Display.CurrentState;
                    entry.DefaultState.CopyFrom(this.Display.DefaultState);
                    entry.Flags &= (MenuEntry.MenuFlags)(-32825);
                    entry.Flags |= (this.Display.Flags & (MenuEntry.MenuFlags.Disabled | MenuEntry.MenuFlags.ForceStyle | MenuEntry.MenuFlags.CustomStyle | MenuEntry.MenuFlags.Unshrinkable));
                }
                entry.CurrentState.CopyFrom(entry.DefaultState);
                GuiManager.SetFont(entry.CurrentState);
                entry.Layout(null, true);
                laidOut = true;
            }
        }
        else if (this.ButtonType == ButtonKind.SlideBar || this.ButtonType == ButtonKind.PressButton)
        {
            // For sliders and press buttons, valueText starts as the item's text, and the value is
            // added to it.
            if (this.Display.TextSource != null)
            {
                valueText = this.Display.TextSource.GetText(false);
            }
            // With split displays, the track [0] is drawn at the item's offset, then the position
            // steps back by its content size on the slider's axis, so the knob [1] is placed from
            // the track's start. The knob keeps its own alignment, takes the item's style and
            // draws without selection flags.
            if (this.SplitDisplays[0] != null)
            {
                CAssert.Check(this.SplitDisplays[1] != null, "");
                this.Display.UpdateBindings();
                position += this.Display.Offset;
                entry = this.SplitDisplays[0];
                entry.CurrentState = this.Display.CurrentState;
                entry.DefaultState.CopyFrom(this.Display.DefaultState);
                entry.CurrentState.CopyFrom(entry.DefaultState);
                GuiManager.SetFont(entry.CurrentState);
                entry.Layout(null, true);
                splitResult = entry.Draw(menu, position, drawFlags);
                if ((entry.Flags & MenuEntry.MenuFlags.Vertical) != (MenuEntry.MenuFlags)0)
                {
                    position.y -= entry.ContentSize.y;
                }
                else
                {
                    position.x -= entry.ContentSize.x;
                }
                entry = this.SplitDisplays[1];
                GuiManager.TextAlign topEdge = entry.DefaultState.HorizontalAlign;
                GuiManager.TextAlign bottomEdge = entry.DefaultState.VerticalAlign;
                entry.CurrentState = this.Display.CurrentState;
                entry.DefaultState.CopyFrom(this.Display.DefaultState);
                drawFlags = (MenuEntry.MenuFlags)0;
                entry.DefaultState.HorizontalAlign = topEdge;
                entry.DefaultState.VerticalAlign = bottomEdge;
                entry.CurrentState.CopyFrom(entry.DefaultState);
                GuiManager.SetFont(entry.CurrentState);
                entry.Layout(null, true);
                laidOut = true;
                // The knob ratio is (value - min) / range, clamped to 0..1. Integer sliders trim
                // the range to a multiple of the step: min 0, max 10, step 3 give range 9, so
                // value 6 gives 0.667. The knob centre is ratio times (track size - knob size)
                // plus half the knob size: track 200, knob 20 and ratio 0.5 give 100.
                ratio = (float)this.ActionList.GetDouble(-1);
                float minimum = (float)this.ActionList.GetDouble(0);
                float range = (float)this.ActionList.GetDouble(1) - minimum;
                if (this.IsIntegerSlide())
                {
                    float step = (float)this.ActionList.GetDouble(2);
                    if (step != 0f)
                    {
                        range -= range % step;
                    }
                }
                ratio = Mathf.Clamp01((ratio - minimum) / range);
                if ((entry.Flags & MenuEntry.MenuFlags.Vertical) != (MenuEntry.MenuFlags)0)
                {
                    range = this.SplitDisplays[1].Bounds.height;
                    position.y += ratio * (this.SplitDisplays[0].Bounds.height - range) + range * 0.5f;
                }
                else
                {
                    range = this.SplitDisplays[1].Bounds.width;
                    position.x += ratio * (this.SplitDisplays[0].Bounds.width - range) + range * 0.5f;
                }
                MenuEntry.ScaleFactor = ratio;
            }
            else
            {
                // Without split displays the text shows the value. For the lookup kinds an index
                // is computed first, one-based with 0 for no match, from the mirrored action:
                // StringCfg uses node 1 + 1, NumberCfg the position of the value in its list,
                // ToggleCfg 1 for the minimum and 2 otherwise, and SetCfg and CatCfg 1 for 0 and 2
                // otherwise.
                ratio = (float)this.ActionList.GetDouble(-1);
                entry = this.Display;
                bool assignText = true;
                if (this.SlideKind == SlideType.Value || this.SlideKind == SlideType.ValueText || this.SlideKind == SlideType.Indexed || this.SlideKind == SlideType.ImageGi || this.SlideKind == SlideType.BoundValue)
                {
                    int index;
                    int actionIndex = this.CopiedActionIndex;
                    if (actionIndex != -1 && this.Actions[actionIndex].Kind == ActionKind.StringCfg)
                    {
                        this.Actions[actionIndex].Parameters.ResolveVariables();
                        index = this.Actions[actionIndex].Parameters.GetInt(1) + 1;
                    }
                    else if (actionIndex != -1 && this.Actions[actionIndex].Kind == ActionKind.NumberCfg)
                    {
                        // With AbsoluteValue the rounded value itself is the index. Otherwise
                        // values within 0.00001 match, so list 4, 1, 9 with value 9 gives index 3.
                        if ((this.ItemFlags & ItemFlagBits.AbsoluteValue) != (ItemFlagBits)0)
                        {
                            index = Mathf.RoundToInt(ratio);
                        }
                        else
                        {
                            this.Actions[actionIndex].Parameters.ResolveVariables();
                            int count = this.Actions[actionIndex].Parameters.NodeCount;
                            index = 0;
                            while (index < count)
                            {
                                if (Mathf.Abs((float)this.Actions[actionIndex].Parameters.GetDouble(index) - ratio) < 1E-05f)
                                {
                                    break;
                                }
                                index++;
                            }
                            if (index >= count)
                            {
                                index = 0;
                            }
                            else
                            {
                                index++;
                            }
                        }
                    }
                    else if (actionIndex != -1 && this.Actions[actionIndex].Kind == ActionKind.ToggleCfg)
                    {
                        index = ((ratio == this.ActionList.GetDouble(0)) ? 1 : 2);
                    }
                    else if (actionIndex != -1 && (this.Actions[actionIndex].Kind == ActionKind.SetCfg || this.Actions[actionIndex].Kind == ActionKind.CatCfg))
                    {
                        index = ((ratio != 0f) ? 2 : 1);
                    }
                    else
                    {
                        // Without a mirrored list action, the index comes from the step, which
                        // defaults to the whole range when node 2 is 0. Integer sliders use
                        // floor((value - min) / step): min 0, step 10, value 35 give 3, then 4.
                        // Others round step times ScaleFactor: min 0, max 100, step 4, value 50
                        // give 2, then 3. A negative result, or one above the step for non-integer
                        // sliders, gives 0.
                        float step = this.ActionList.GetFloat(2);
                        if (step == 0f)
                        {
                            step = Mathf.Abs(this.ActionList.GetFloat(1) - this.ActionList.GetFloat(0));
                        }
                        MenuEntry.ScaleFactor = (ratio - this.ActionList.GetFloat(0)) / (this.ActionList.GetFloat(1) - this.ActionList.GetFloat(0));
                        if ((this.ItemFlags & ItemFlagBits.AbsoluteValue) != (ItemFlagBits)0)
                        {
                            index = Mathf.RoundToInt(ratio);
                        }
                        else
                        {
                            bool integer = this.IsIntegerSlide();
                            if (integer)
                            {
                                index = Mathf.FloorToInt((ratio - this.ActionList.GetFloat(0)) / Mathf.Abs(step));
                            }
                            else
                            {
                                index = Mathf.RoundToInt(step * MenuEntry.ScaleFactor);
                            }
                            if (index < 0 || (index > step && !integer))
                            {
                                index = 0;
                            }
                            else
                            {
                                index++;
                            }
                        }
                    }
                    bool handled = false;
                    // BoundValue reads the ini entry whose key is the binding's key plus index -
                    // 1, added digit by digit into its trailing characters. Key "Name00" with
                    // index 13 adds 2 to the last character and 1 to the one before, giving
                    // "Name12". A missing entry shows the number, an unchanged string entry its
                    // text, and otherwise the entry's number.
                    if (this.SlideKind == SlideType.BoundValue && this.Display.ValueBinding != null)
                    {
                        FormulaEvaluator.EntryNode entryNode = this.Display.ValueBinding.Value as FormulaEvaluator.EntryNode;
                        if (entryNode != null && entryNode.Entry.Entry.m_section != null)
                        {
                            ScriptContext source = entryNode.Entry;
                            MenuItem.NameBuilder.Length = 0;
                            MenuItem.NameBuilder += source.Entry.m_key;
                            int charIndex = MenuItem.NameBuilder.Length - 1;
                            for (index--; index > 0 && charIndex >= 0; index /= 10)
                            {
                                MenuItem.NameBuilder.m_Sb[charIndex] = (char)(MenuItem.NameBuilder.m_Sb[charIndex] + index % 10);
                                charIndex--;
                            }
                            IniFile.CEntry valueEntry = GameUtils.IniConfig.GetEntry(source.Entry.m_section.m_key, MenuItem.NameBuilder.ToString(), false);
                            if (valueEntry == null)
                            {
                                valueText += GameUtils.FormatNumber(ratio);
                            }
                            else if (!valueEntry.HasValueChanged() && valueEntry.m_strValue != null)
                            {
                                if (valueText == null || valueText.Length == 0)
                                {
                                    entry.CachedText = valueEntry.m_strValue;
                                    assignText = false;
                                }
                                else
                                {
                                    valueText += valueEntry.m_strValue;
                                }
                            }
                            else if (valueText != null)
                            {
                                valueText += GameUtils.FormatNumber(valueEntry.m_dvalue);
                            }
                            else
                            {
                                valueText = GameUtils.FormatNumber(valueEntry.m_dvalue);
                            }
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        // ImageGi draws another item instead, named from this label with index - 1
                        // added to its two trailing digits. Label "Pic07" with index 5 adds 4, and
                        // '7' + 4 carries into "Pic11". Larger indexes overwrite the two trailing
                        // digits and append more. The found item is drawn after this item's offset
                        // and content size.
                        if (this.SlideKind == SlideType.ImageGi)
                        {
                            MenuItem.NameBuilder.Length = 0;
                            index--;
                            if (index != 0)
                            {
                                MenuItem.NameBuilder += entry.Label;
                                int length = MenuItem.NameBuilder.Length;
                                StringBuilder chars = MenuItem.NameBuilder.m_Sb;
                                if (index >= 99)
                                {
                                    if (index >= 999)
                                    {
                                        index++;
                                        chars[length - 2] = (char)(index / 1000 + 48);
                                        chars[length - 1] = (char)(index / 100 % 10 + 48);
                                        MenuItem.NameBuilder += (char)(index / 10 % 10 + 48);
                                        MenuItem.NameBuilder += (char)(index % 10 + 48);
                                    }
                                    else
                                    {
                                        index++;
                                        chars[length - 2] = (char)(index / 100 + 48);
                                        chars[length - 1] = (char)(index / 10 % 10 + 48);
                                        MenuItem.NameBuilder += (char)(index % 10 + 48);
                                    }
                                }
                                else
                                {
                                    chars[length - 1] = (char)(chars[length - 1] + index % 10);
                                    if (chars[length - 1] > '9')
                                    {
                                        chars[length - 1] = (char)(chars[length - 1] - 10);
                                        chars[length - 2] = (char)(chars[length - 2] + 1);
                                    }
                                    chars[length - 2] = (char)(chars[length - 2] + index / 10);
                                }
                                MenuItem target = menu.FindItem(MenuItem.NameBuilder.ToString(), false, false);
                                if (target != null)
                                {
                                    this.Display.UpdateBindings();
                                    position += this.Display.Offset + this.Display.ContentSize;
                                    entry = target.Display;
                                    if ((this.Display.Flags & MenuEntry.MenuFlags.NoHover) != (MenuEntry.MenuFlags)0)
                                    {
                                        entry.Flags |= MenuEntry.MenuFlags.NoHover;
                                    }
                                    // With Reserved, the target temporarily takes this item's
                                    // style and bounds; the saved values are put back near the end
                                    // of Draw.
                                    if ((this.Display.Flags & MenuEntry.MenuFlags.Reserved) != (MenuEntry.MenuFlags)0)
                                    {
                                        MenuItem.SavedStyle.CopyFrom(entry.DefaultState);
                                        MenuItem.SavedBounds = entry.Bounds;
                                        restoreStyle = true;
                                        entry.DefaultState.CopyFrom(this.Display.DefaultState);
                                        entry.Bounds = this.Display.Bounds;
                                    }
                                }
                                else
                                {
                                    UnityEngine.Debug.LogWarningFormat("Warning: can't find Item '{0}' for ImageGI in Item '{1}'\n", new object[]
                                    {
                                        MenuItem.NameBuilder.ToString(),
                                        entry.Label
                                    });
                                }
                            }
                            else
                            {
                                MenuItem.NameBuilder += "00";
                            }
                        }
                        else if (this.SlideKind != SlideType.Indexed)
                        {
                            // The other lookup kinds build a localization key from the label: two
                            // trailing digits are stripped and added to the index, then two
                            // digits, or three from 100 on, are appended. Label "Mode10" with
                            // index 3 gives "Mode13". ValueText formats the item's text with the
                            // translation, or with the number when there is none; the others show
                            // the translation or the number.
                            MenuItem.NameBuilder.Length = 0;
                            MenuItem.NameBuilder += entry.Label;
                            int length = MenuItem.NameBuilder.Length;
                            if (MenuItem.NameBuilder.m_Sb[length - 1] >= '0' && MenuItem.NameBuilder.m_Sb[length - 1] <= '9')
                            {
                                index += (MenuItem.NameBuilder.m_Sb[length - 1] - '0') + (MenuItem.NameBuilder.m_Sb[length - 2] - '0') * 10;
                                MenuItem.NameBuilder.Length -= 2;
                            }
                            if (index >= 100)
                            {
                                MenuItem.NameBuilder += (char)(48 + index / 100 % 10);
                            }
                            MenuItem.NameBuilder += (char)(48 + index / 10 % 10);
                            MenuItem.NameBuilder += (char)(48 + index / 1 % 10);
                            string localized = MenuManager.GetLocalizedText(MenuItem.NameBuilder.ToString(), false, false);
                            if (this.SlideKind == SlideType.ValueText)
                            {
                                if (localized == null)
                                {
                                    if (valueText != null)
                                    {
                                        valueText += GameUtils.FormatNumber(ratio);
                                    }
                                    else
                                    {
                                        valueText = GameUtils.FormatNumber(ratio);
                                    }
                                    localized = valueText;
                                }
                                entry.CachedText = string.Format(savedText.GetText(false), localized, entry.GetBoundText(0), entry.GetBoundText(1));
                                assignText = false;
                            }
                            else if (localized == null)
                            {
                                if (valueText != null)
                                {
                                    valueText += GameUtils.FormatNumber(ratio);
                                }
                                else
                                {
                                    valueText = GameUtils.FormatNumber(ratio);
                                }
                            }
                            else if (entry.ValueBinding != null)
                            {
                                entry.CachedText = string.Format(localized, entry.GetBoundText(0), entry.GetBoundText(1));
                                assignText = false;
                            }
                            else if (valueText == null || valueText.Length == 0)
                            {
                                entry.CachedText = localized;
                                assignText = false;
                            }
                            else
                            {
                                valueText += localized;
                            }
                        }
                    }
                }
                else if (this.SlideKind == SlideType.Percent)
                {
                    // Percent shows (value - min) * 100 / (max - min) + 0.5, truncated: min 0, max
                    // 200, value 51 give 26%.
                    valueText += string.Format("{0:D}", (int)((ratio - this.ActionList.GetDouble(0)) * 100.0 / (this.ActionList.GetDouble(1) - this.ActionList.GetDouble(0)) + 0.5));
                    valueText += "%";
                }
                else if (this.SlideKind != SlideType.Blank)
                {
                    int actionIndex = this.CopiedActionIndex;
                    // A JoyCfg button shows the binding's display name. The joystick number is the
                    // character after the joystick section prefix minus '1', so the prefix
                    // followed by "2" gives 1, and it is -1 when the section is no longer than the
                    // prefix.
                    if (actionIndex != -1 && this.Actions[actionIndex].Kind == ActionKind.JoyCfg)
                    {
                        string section = this.ActionList.Entry.m_section.m_key;
                        int joystick = (section.Length > GameSystem.es_JoystickSection.Length) ? section[GameSystem.es_JoystickSection.Length] - '1' : -1;
                        valueText += MenuEntry.GetBindingDisplayName(this.ActionList.Entry.GetValueString("", false), joystick);
                    }
                    else if (actionIndex != -1 && (this.Actions[actionIndex].Kind == ActionKind.KeyCfg || this.Actions[actionIndex].Kind == ActionKind.AnyKeyCfg))
                    {
                        // Key names may end in a space and a digit from 0 to 5, taken as a
                        // modifier: "Space 2" gives key "Space" and modifier 2. A name that has a
                        // key code, but whose code has no name, shows "<KeyNotFound>". A known
                        // code shows its canonical name, and an unknown name is formatted as
                        // written.
                        string keyName = this.ActionList.GetString(-1);
                        int modifier = 0;
                        if (keyName.Length > 2 && keyName[keyName.Length - 2] == ' ')
                        {
                            char last = keyName[keyName.Length - 1];
                            if (last >= '0' && last <= '5')
                            {
                                keyName = keyName.Substring(0, keyName.Length - 2);
                                modifier = last - '0';
                            }
                        }
                        KeyCode keyCode;
                        if (global::KeyboardInput.KeyNameToCode.TryGetValue(keyName, out keyCode) && !global::KeyboardInput.KeyCodeToName.TryGetValue(keyCode, out keyName))
                        {
                            keyName = "<KeyNotFound>";
                        }
                        else
                        {
                            keyName = global::KeyboardInput.FormatKeyName(keyName, modifier);
                        }
                        valueText += keyName;
                    }
                    else
                    {
                        valueText += this.ActionList.GetString(-1);
                    }
                }
                else
                {
                    // Blank sliders show the item's text, which is assigned only when a text
                    // source exists.
                    assignText = (this.Display.TextSource != null);
                }
                if (assignText)
                {
                    entry.CachedText = valueText;
                }
                entry.CurrentState.CopyFrom(entry.DefaultState);
                GuiManager.SetFont(entry.CurrentState);
                entry.Layout(null, true);
                laidOut = true;
            }
        }
        else
        {
            // A plain item with RawText shows its label formatted with the binding's number;
            // TextSource is cleared for this draw and restored below.
            if ((this.Display.Flags & MenuEntry.MenuFlags.RawText) != (MenuEntry.MenuFlags)0)
            {
                drawFlags |= MenuEntry.MenuFlags.Bordered;
                this.Display.CachedText = string.Format(this.Display.GetLabel(), this.Display.ValueBinding.GetDouble());
                this.Display.TextSource = null;
            }
            entry = this.Display;
        }
        // A selected-state slot makes the draw bordered when no layout pass ran in this call; help
        // boxes are always bordered.
        MenuEntry.Slot slot = entry.SelectSlot(selected);
        if ((this.ItemFlags & ItemFlagBits.HelpBox) != (ItemFlagBits)0 || (!laidOut && slot != null))
        {
            drawFlags |= MenuEntry.MenuFlags.Bordered;
        }
        entryResult = entry.Draw(menu, position, drawFlags);
        // A nonzero draw result is a hit; it counts only for Visible items or SelectedOnEnter
        // items.
        if ((splitResult != 0 || entryResult != 0) && ((this.ItemFlags & ItemFlagBits.Visible) != (ItemFlagBits)0 || (this.ItemFlags & ItemFlagBits.SelectedOnEnter) != (ItemFlagBits)0))
        {
            bool activate = true;
            if ((this.ItemFlags & ItemFlagBits.SelectedOnEnter) != (ItemFlagBits)0)
            {
                // A SelectedOnEnter item forwards to its linked item. Activation is dropped when
                // the link is hidden or not Visible. It is also dropped when the link is already
                // selected in the active menu without a press through the link and the mouse is
                // still within the last click rect widened by half the cursor zone each way: rect
                // (100, 50, 80, 20) and zone 10 by 6 give (95, 47, 90, 26).
                MenuItem linked = (this.Actions[0].Parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode).Payload as MenuItem;
                if ((linked.ItemFlags & ItemFlagBits.Visible) == (ItemFlagBits)0 || (linked.ItemFlags & ItemFlagBits.Hidden) != (ItemFlagBits)0)
                {
                    activate = false;
                }
                else if (menu.IsActive && menu.Slots[0] == linked && !MenuManager.PressedViaLink)
                {
                    Rect clickRect = MenuManager.ClickRect;
                    float halfWidth = MenuManager.CursorZone.width * 0.5f;
                    float halfHeight = MenuManager.CursorZone.height * 0.5f;
                    clickRect.x -= halfWidth;
                    clickRect.width += halfWidth * 2f;
                    clickRect.y -= halfHeight;
                    clickRect.height += halfHeight * 2f;
                    if (clickRect.Contains(MenuManager.LastMousePos))
                    {
                        activate = false;
                    }
                }
                if (activate)
                {
                    menu.Slots[1] = linked;
                }
            }
            if (activate)
            {
                // Frame02 is sent on a hit; unless a draw returned -2, Frame04 follows, and when
                // that goes through, the press state and click rect are recorded. PendingScroll
                // prefers the split entry's result over the main entry's.
                MenuManager.SendMenuCommand(ItemSlot.Frame02, true, ItemSlot.Frame01, false);
                if (splitResult != -2 && entryResult != -2)
                {
                    bool sent = MenuManager.SendMenuCommand(ItemSlot.Frame04, true, ItemSlot.Frame01, false);
                    MenuManager.HoverHit = true;
                    if (sent)
                    {
                        MenuManager.PressChanged = true;
                        MenuManager.ClickRect = MenuEntry.LastHitRect;
                        MenuManager.PressedViaLink = ((this.ItemFlags & ItemFlagBits.SelectedOnEnter) != (ItemFlagBits)0);
                    }
                    if (splitResult != 0)
                    {
                        MenuManager.PendingScroll = splitResult;
                    }
                    else
                    {
                        MenuManager.PendingScroll = entryResult;
                    }
                }
                if ((this.ItemFlags & ItemFlagBits.SelectedOnEnter) != (ItemFlagBits)0)
                {
                    // After activation this item replaces the link in Slots[1].
                    menu.Slots[1] = this;
                }
            }
        }
        // Text and format changed during this draw are restored, so the next frame builds them
        // again from the parsed values.
        this.Display.TextSource = savedText;
        this.Display.CachedText = savedFormat;
        // The default help item copies its help text into a help box that has none of its own.
        if ((this.ItemFlags & ItemFlagBits.DefaultHelp) != (ItemFlagBits)0 && this.Display.HasValueSource() && MenuManager.HelpBoxItem != null && MenuManager.HelpBoxItem.Display.TextSource == null)
        {
            MenuManager.HelpBoxItem.GetDisplayText(this.Display, null);
            MenuEntry.HelpTextSet = true;
        }
        // A help box left without help text while the mouse is active is cleared.
        if ((this.ItemFlags & ItemFlagBits.HelpBox) != (ItemFlagBits)0 && MenuManager.MouseActive && !MenuEntry.HelpTextSet)
        {
            this.ClearHover();
        }
        if (restoreStyle)
        {
            entry.DefaultState.CopyFrom(MenuItem.SavedStyle);
            entry.Bounds = MenuItem.SavedBounds;
        }
        // The pending item pushes its help text into the help box when it is interactive or
        // hover-enabled.
        if (this == MenuManager.PendingItem && entry.HasValueSource() && MenuManager.HelpBoxItem != null && ((drawFlags & MenuEntry.MenuFlags.Interactive) != (MenuEntry.MenuFlags)0 || (this.Display.Flags & MenuEntry.MenuFlags.HoverCallback) != (MenuEntry.MenuFlags)0))
        {
            MenuManager.HelpBoxItem.GetDisplayText(entry, null);
            MenuEntry.HelpTextSet = true;
        }
        return true;
    }

    public void Clear()
    {
        this.ClearItem();
    }

    /// <summary>
    /// Clears the cached and source text and MenuManager.PendingItem, so the next help update
    /// starts empty.
    /// </summary>
    public void ClearHover()
    {
        this.Display.CachedText = null;
        this.Display.TextSource = null;
        MenuManager.PendingItem = null;
    }
}
