using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the menus: the registry of loaded menus, the list of open menus (the head, Previous ==
/// null, is the active one; Next is the menu below it), the focus and the cursor, the per-frame
/// input, the drawing loop and the execution of the items' actions. Almost everything is static;
/// the instance only carries the loading/drawing entry points and the virtual hooks a game can
/// override.
/// </summary>
public partial class MenuManager
{
    [Flags]
    public enum MenuOpenFlags : int
    {
        DefaultFlags = 0,
    }

    public enum CursorState : int
    {
        Visible = 0,
        Hidden = 1,
        Locked = 2,
    }

    /// <summary>
    /// One of the two selection arrows drawn by the root menu after its items.
    /// </summary>
    public class SelectionArrow
    {
        public Vector2 Pos;
        public string String;
    }

    // Input slot buttons, in the order of GameSystem.DftKeyIniString / DftJoyIniString.
    private const int ButtonUp = 0;
    private const int ButtonDown = 1;
    private const int ButtonLeft = 2;
    private const int ButtonRight = 3;
    private const int ButtonAction = 4;
    private const int ButtonBack = 5;
    private const int ButtonMenu = 7;
    private const double HoverDelay = 0.5;
    private const int MaxSubMenuDepth = 8;

    private static readonly string[] SlideKindNames = { "#Default", "#Percent", "#Value", "#ValueText", "#Indexed", "#ImageGi", "#BoundValue", "#Blank", "#Extra" };

    //------------------------------------------------------------------------
    // Registry
    public static MenuManager Instance { get; private set; }
    public static List<CMenu> Menus = new List<CMenu>();
    public static string MainMenuName = "Main";
    public static string MenuRootPath = "Menu/";
    public static string ScriptMenuPath = null;

    //------------------------------------------------------------------------
    // Open menus, focus and cursor
    public static CMenu ActiveMenu;
    public static CMenu FocusMenu;
    public static CMenu CursorMenu;
    public static MenuItem CurrentItem;
    public static MenuItem RootItem = new MenuItem(null);
    public static bool IsExitingSubMenu;
    public static bool IsMenuSwitching;
    public static bool SkipFrame;
    public static bool ddx;
    public static float SavedTimeScale;
    public static object[] FunctionArgs = new object[5];

    //------------------------------------------------------------------------
    // Input
    public static Vector2 LastMousePos;
    public static float AnalogInput = -1f;
    public static Rect MenuBounds;
    public static bool RefreshLayout;
    public static int PendingScroll;
    public static bool PendingCancel;
    public static bool ResetRequested;
    public static Rect ClickRect;
    public static bool ReservedFlagT;
    public static Rect ReservedRectB;
    public static Rect ReservedRectC;
    public static bool IsTopMenuRendered;
    public static double LastActionTime;
    public static bool InputLocked;
    public static double TouchTimeout;
    public static bool DevModeRequested;
    public static CursorState CursorMode = CursorState.Visible;
    public static bool IsMenuPaused;
    public static bool IsHoldMode;

    //------------------------------------------------------------------------
    // Rendering
    public static TemplateMode CurrentScreenState;
    public static bool NeedsRedraw;
    public static int RetryFrames;
    public static double LastRefreshTime;
    public static Image SpareSprite;
    public static BigFontStyle NormalStyle;
    public static TextStyle SecondarySnapshot = new TextStyle();
    public static BigFontStyle HeaderStyle;
    public static TextStyle PrimarySnapshot = new TextStyle();
    public static GUIStyle ButtonGuiStyle;
    public static SelectionArrow PrimarySelection = new SelectionArrow();
    public static SelectionArrow SecondarySelection = new SelectionArrow();
    public static bool IsCurrentMenuDrawn;
    public static string ArrowUp = "^";
    public static string ArrowDown = "v";
    public static string ArrowLeft = "<";
    public static string ArrowRight = ">";
    public static MenuItem ArrowUpItem;
    public static MenuItem ArrowDownItem;
    public static MenuItem ArrowLeftItem;
    public static MenuItem ArrowRightItem;
    public static MenuItem DrawFpsItem;
    public static MenuItem InputTipItem;
    public static MenuItem OverlayItem;
    public static MenuItem ReserveItem;
    public static MenuItem PendingItem;
    public static GameSystem.CIniEntry HelpEntry;
    public static GameSystem.CIniEntry ItemXrEntry;
    public static GameSystem.CIniEntry ItemYdEntry;
    public static GameSystem.CIniEntry CaretXEntry;
    public static GameSystem.CIniEntry CaretYEntry;

    //------------------------------------------------------------------------
    // Script flags
    public static bool ReservedFlagC;
    public static bool ReservedFlagD;
    public static bool ReservedFlagZ;

    //------------------------------------------------------------------------
    // Text edit
    public static string EditText = string.Empty;
    public static bool EditFinished;
    public static bool EditClosing;
    public static MenuEntry EditLabel;
    public static Color EditColor;
    public static Vector2 EditOffset;

    //------------------------------------------------------------------------
    // Private state
    private static readonly Dictionary<string, BigFontStyle> m_Styles = new Dictionary<string, BigFontStyle>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<CMenu> m_DrawList = new List<CMenu>();
    private static readonly Dictionary<IniFile.CEntry, IniFile.CEntry> m_PendingEdits = new Dictionary<IniFile.CEntry, IniFile.CEntry>();
    private static CMenu m_DollarMenu;
    private static bool m_OpenMainMenu;
    // Arrow navigation: asked by RunMenuProcess, done during the next draw of the head menu.
    private static PlayerRole m_PendingDirection;
    private static MenuItem m_BoundsItem;
    private static CMenu m_NavMenu;
    // Mouse: the menu of the item under a live mouse (slot 4) in this draw, the click to run next frame.
    private static CMenu m_PressMenu;
    private static Vector3 m_LastMouse;
    private static bool m_HasMouse;
    private static bool m_MouseClick;
    private static MenuItem m_ClickItem;
    private static int m_ClickParam;
    private static float m_ClickAnalog = -1f;
    // Text edit
    private static MenuItem m_EditItem;
    private static MenuItem.ActionEntry m_EditAction;
    private static int m_EditMaxLength;
    private static bool m_EnterHeld;
    private static bool m_EscapeHeld;
    // ConfirmBox: the actions of m_ConfirmItem resume from m_ConfirmIndex once confirmed.
    private static MenuItem m_ConfirmItem;
    private static int m_ConfirmIndex;
    private static FrameStatus m_ConfirmSlot;
    private static int m_ConfirmParam;
    private static MenuItem.ItemFlagBits m_ConfirmMask;
    private static string m_ConfirmText;

    //------------------------------------------------------------------------
    public MenuManager()
    {
        Instance = this;
    }

    //------------------------------------------------------------------------
    // Lifecycle and registry
    //------------------------------------------------------------------------

    /// <summary>
    /// Loads one CMenu per .menu file of the menu folder (working folder, persistent folder and
    /// mods). The main menu is loaded first, so it is Menus[0], the menu CMenu.FindItem falls back
    /// to; the others follow in name order. The second folder, unless "None", is searched before
    /// the menu folder for every menu and include file.
    /// </summary>
    public bool LoadMenus(string menuFolder, string scriptFolder)
    {
        if (Menus.Count > 0)
        {
            DestroyMenus();
        }

        MenuRootPath = ModFile.EnsureTrailingSlash(menuFolder);
        ScriptMenuPath = (scriptFolder == null || scriptFolder.Length == 0 || scriptFolder.Equals("None", StringComparison.OrdinalIgnoreCase)) ? null : ModFile.EnsureTrailingSlash(scriptFolder);

        if (CMenu.Stack == null)
        {
            new CMenu().LoadDefaults();
        }

        List<string> files = new List<string>();
        AddMenuFiles(files, ModFile.FindFiles(MenuRootPath, "*.menu", false, false, true, false));
        if (ModFile.ModPaths != null)
        {
            AddMenuFiles(files, ModFile.FindFilesMulti(MenuRootPath, "*.menu", true, false, null, ModFile.MultiFindMode2.Default, false, false));
        }
        else
        {
            AddMenuFiles(files, ModFile.FindFiles(MenuRootPath, "*.menu", true, false, true, false));
        }
        files.Sort(StringComparer.OrdinalIgnoreCase);
        int main = files.FindIndex(file => ModFile.EnsureExtension(file, string.Empty).Equals(MainMenuName, StringComparison.OrdinalIgnoreCase));
        if (main > 0)
        {
            string mainFile = files[main];
            files.RemoveAt(main);
            files.Insert(0, mainFile);
        }

        if (files.Count == 0)
        {
            Debug.LogWarningFormat("Warning: no menu file found in '{0}'\n", MenuRootPath);
            return false;
        }

        // Entries the items read and write while they are drawn.
        if (HelpEntry == null)
        {
            HelpEntry = GameSystem.CreateTrackedEntry("Menu", "Help", 1f);
            ItemXrEntry = GameSystem.CreateTrackedEntry("Intern", "ItemXr");
            ItemYdEntry = GameSystem.CreateTrackedEntry("Intern", "ItemYd");
            CaretXEntry = GameSystem.CreateTrackedEntry("Intern", "CaretX");
            CaretYEntry = GameSystem.CreateTrackedEntry("Intern", "CaretY");
        }

        // CMenu.Load makes each menu active and focused while it parses; both are put back after.
        CMenu active = ActiveMenu;
        CMenu focus = FocusMenu;
        for (int i = 0; i < files.Count; i++)
        {
            CMenu menu = new CMenu();
            // Added before Load, so that lookups made while parsing find Menus[0].
            Menus.Add(menu);
            menu.Load(files[i]);
        }
        ActiveMenu = active;
        SetFocusMenu(focus);

        ArrowUpItem = FindMenuItemByName("ArrowUp");
        ArrowDownItem = FindMenuItemByName("ArrowDown");
        ArrowLeftItem = FindMenuItemByName("ArrowLeft");
        ArrowRightItem = FindMenuItemByName("ArrowRight");

        // The first RunMenuProcess opens the main menu if nothing was opened before it.
        m_OpenMainMenu = true;
        return true;
    }

    //------------------------------------------------------------------------
    private static void AddMenuFiles(List<string> files, string[] found)
    {
        if (found == null)
        {
            return;
        }

        for (int i = 0; i < found.Length; i++)
        {
            string name = ModFile.GetFileNameOnly(found[i]);
            if (files.FindIndex(file => file.Equals(name, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                files.Add(name);
            }
        }
    }

    //------------------------------------------------------------------------
    public void DestroyMenus()
    {
        ResetEditState();
        m_ConfirmItem = null;
        while (ActiveMenu != null)
        {
            CMenu next = ActiveMenu.Next as CMenu;
            ActiveMenu.Remove();
            ActiveMenu = next;
        }

        for (int i = 0; i < Menus.Count; i++)
        {
            Menus[i].Unload();
        }
        Menus.Clear();

        if (SpareSprite != null)
        {
            SpareSprite.Release();
            SpareSprite = null;
        }

        FocusMenu = CursorMenu = m_DollarMenu = null;
        CurrentItem = OverlayItem = ReserveItem = PendingItem = null;
        ArrowUpItem = ArrowDownItem = ArrowLeftItem = ArrowRightItem = null;
        m_ClickItem = m_BoundsItem = null;
        m_NavMenu = m_PressMenu = null;
        m_OpenMainMenu = false;
    }

    //------------------------------------------------------------------------
    public static CMenu FindMenu(string name)
    {
        if (name == null)
        {
            return null;
        }

        for (int i = 0; i < Menus.Count; i++)
        {
            if (Menus[i].MenuName != null && Menus[i].MenuName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return Menus[i];
            }
        }
        return null;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Searches the items of every menu by label. A menu still being loaded has no Items yet and
    /// is searched through its reverse item chain.
    /// </summary>
    public static MenuItem FindMenuItemByName(string label)
    {
        for (int i = 0; i < Menus.Count; i++)
        {
            CMenu menu = Menus[i];
            if (menu.Items == null)
            {
                for (MenuItem item = menu.ItemChain; item != null; item = item.PreviousItem)
                {
                    if (item.Display.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            else
            {
                for (int j = 0; j < menu.ItemCount; j++)
                {
                    if (menu.Items[j].Display.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                    {
                        return menu.Items[j];
                    }
                }
            }
        }
        return null;
    }

    //------------------------------------------------------------------------
    // Virtual hooks: a game-specific subclass overrides them. The base versions handle nothing.
    //------------------------------------------------------------------------
    public virtual NumberVariable GetCustomItem(CMenu menu, string text, ref int index)
    {
        return null;
    }

    //------------------------------------------------------------------------
    public virtual void OnMenuChanged(CMenu menu)
    {
    }

    //------------------------------------------------------------------------
    public virtual void OnEnter(CMenu menu, MenuItem item)
    {
    }

    //------------------------------------------------------------------------
    public virtual bool TryGetOptionValue(MenuItem item, MenuItem.ActionEntry action, string command, string script, ref int pos, CMenu menu)
    {
        return false;
    }

    //------------------------------------------------------------------------
    public virtual bool TryGetTextValue(MenuItem item, ref string keyword, string script, ref int pos, CMenu menu, ref int copyAction, ref int next, ref bool layout)
    {
        return false;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Maps the word after SlideButton/CycleButton/PressButton to a slide kind: '#' and the kind's
    /// name ("#Percent", "#Value"...), or "#ImageGiSize". Any other word is not a kind: the caller
    /// then reads it as the track and thumb items.
    /// </summary>
    public virtual bool ParseItemKind(ref MenuItem.SlideType kind, string keyword)
    {
        if (keyword.Equals("#ImageGiSize", StringComparison.OrdinalIgnoreCase))
        {
            kind = MenuItem.SlideType.ImageGi;
            return true;
        }

        for (int i = 0; i < SlideKindNames.Length; i++)
        {
            if (keyword.Equals(SlideKindNames[i], StringComparison.OrdinalIgnoreCase))
            {
                kind = (MenuItem.SlideType)i;
                return true;
            }
        }
        return false;
    }

    //------------------------------------------------------------------------
    public virtual bool TryGetCursorRect(MenuItem item, Vector2 position, ref MenuEntry.MenuFlags drawFlags, bool selected, CMenu menu)
    {
        return false;
    }

    //------------------------------------------------------------------------
    // Open menus
    //------------------------------------------------------------------------

    /// <summary>
    /// Opens a menu over the active one. The covered menu runs its exit actions (not the "!Real"
    /// ones), the new one takes a parameter slot ($1..$5, reset unless the caller marked it
    /// Reserved after filling it) and runs its enter actions. A menu that is already open is
    /// returned to: the menus above it are left.
    /// </summary>
    public static bool SwitchToMenu(CMenu menu, MenuOpenFlags flags)
    {
        if (menu == null)
        {
            return false;
        }

        bool savedSwitching = IsMenuSwitching;
        IsMenuSwitching = true;
        bool result;
        if (IsOpen(menu))
        {
            while (ActiveMenu != null && ActiveMenu != menu)
            {
                LeaveActiveMenu();
            }
            menu.Options &= ~CMenu.MenuOptions.Reserved;
            result = ActiveMenu == menu && EnterActiveMenu(true);
        }
        else
        {
            CMenu previous = ActiveMenu;
            if (previous != null)
            {
                previous.OnExit(false);
                menu.InsertBefore(previous);
            }
            ActiveMenu = menu;

            menu.AcquireStackSlot();
            if ((menu.Options & CMenu.MenuOptions.Reserved) == 0)
            {
                menu.StackSlot.ResetValues();
            }
            menu.Options &= ~CMenu.MenuOptions.Reserved;
            result = EnterActiveMenu(false);
        }
        IsMenuSwitching = savedSwitching;
        return result;
    }

    //------------------------------------------------------------------------
    public static bool OpenMenuWithParams(string name, float p1, float p2, float p3, float p4, float p5, MenuOpenFlags flags)
    {
        CMenu menu = FindMenu(name);
        if (menu == null)
        {
            Debug.LogWarningFormat("Warning: can't find menu '{0}'\n", name);
            return false;
        }

        menu.AcquireStackSlot();
        menu.StackSlot.SetNumber(0, p1);
        menu.StackSlot.SetNumber(1, p2);
        menu.StackSlot.SetNumber(2, p3);
        menu.StackSlot.SetNumber(3, p4);
        menu.StackSlot.SetNumber(4, p5);
        menu.Options |= CMenu.MenuOptions.Reserved;
        return SwitchToMenu(menu, flags);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Leaves the active menu for the one below it; with none below, no menu is open any more.
    /// </summary>
    public static bool MenuBack()
    {
        if (ActiveMenu == null)
        {
            return false;
        }

        bool savedSwitching = IsMenuSwitching;
        IsMenuSwitching = true;
        LeaveActiveMenu();
        if (ActiveMenu != null)
        {
            EnterActiveMenu(true);
        }
        IsMenuSwitching = savedSwitching;
        return true;
    }

    //------------------------------------------------------------------------
    public static void CloseAllMenus()
    {
        bool savedSwitching = IsMenuSwitching;
        IsMenuSwitching = true;
        ResetEditState();
        m_ConfirmItem = null;
        while (ActiveMenu != null)
        {
            LeaveActiveMenu();
        }
        IsMenuSwitching = savedSwitching;
    }

    //------------------------------------------------------------------------
    private static bool IsOpen(CMenu menu)
    {
        for (CMenu open = ActiveMenu; open != null; open = open.Next as CMenu)
        {
            if (open == menu)
            {
                return true;
            }
        }
        return false;
    }

    //------------------------------------------------------------------------
    private static void LeaveActiveMenu()
    {
        CMenu menu = ActiveMenu;
        menu.OnExit(true);
        // An exit action may have opened another menu over this one, which then stays active.
        if (ActiveMenu == menu)
        {
            ActiveMenu = menu.Next as CMenu;
        }
        menu.Remove();
        if (FocusMenu == menu)
        {
            SetFocusMenu(ActiveMenu);
        }
        ResetMenuState();
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Runs the enter actions of the active menu and puts the cursor on its selected item.
    /// </summary>
    private static bool EnterActiveMenu(bool back)
    {
        CMenu menu = ActiveMenu;
        ResetMenuState();
        LastRefreshTime = GameUtils.GameTime;
        RetryFrames = 2;

        bool savedExiting = IsExitingSubMenu;
        IsExitingSubMenu = back;
        SetFocusMenu(menu);
        bool result = menu.OnEnter(false);
        IsExitingSubMenu = savedExiting;

        // An enter action may have opened another menu, which then holds the cursor.
        if (ActiveMenu == menu)
        {
            PlaceCursor(menu);
        }
        return result;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Sets CursorMenu and CurrentItem from the menu's slot 0 (its first item when none).
    /// </summary>
    private static void PlaceCursor(CMenu menu)
    {
        SetFocusMenu(menu);
        if (menu.ItemCount > 0)
        {
            if (menu.Slots[0] == null)
            {
                menu.Slots[0] = menu.Items[0];
            }
            menu.SelectedItemIndex = menu.Slots[0].Index;
            SendMenuCommand(FrameStatus.Frame00, true, FrameStatus.Frame00, true);
        }
    }

    //------------------------------------------------------------------------
    private static void ResetMenuState()
    {
        OverlayItem = null;
        PendingItem = null;
        m_ClickItem = null;
        m_BoundsItem = null;
        m_PendingDirection = PlayerRole.Role00;
    }

    //------------------------------------------------------------------------
    public static bool IsInGameMenu()
    {
        return ActiveMenu != null && (ActiveMenu.Options & CMenu.MenuOptions.RunGame) != 0;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// True while a menu is open over another one.
    /// </summary>
    public static bool IsSubMenuActive
    {
        get { return ActiveMenu != null && ActiveMenu.Next != null; }
    }

    //------------------------------------------------------------------------
    // Focus and cursor
    //------------------------------------------------------------------------

    /// <summary>
    /// Makes the menu the focus and loads its parameter slot into $1..$5, so that everything
    /// evaluated for it reads its own parameters.
    /// </summary>
    public static void SetFocusMenu(CMenu menu)
    {
        FocusMenu = menu;
        if (menu != null && menu.StackSlot != null && menu.StackSlot.Owner == menu)
        {
            for (int i = 0; i < CMenu.DollarPool.Length; i++)
            {
                CMenu.DollarPool[i].Entry.CopyValue(menu.StackSlot.Entries[i]);
            }
            m_DollarMenu = menu;
        }
        else
        {
            m_DollarMenu = null;
        }
    }

    //------------------------------------------------------------------------
    public static bool SendMenuCommand(FrameStatus slot, bool update, FrameStatus source, bool immediate)
    {
        if (FocusMenu == null)
        {
            return false;
        }

        switch (slot)
        {
        case FrameStatus.Frame04:
            m_PressMenu = FocusMenu;
            break;
        case FrameStatus.Frame05:
            m_NavMenu = FocusMenu;
            break;
        }
        return FocusMenu.SetSlotItem(slot, update, source, null, immediate);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The selection changed: the help of the new item is shown and the tooltip waits again.
    /// </summary>
    public static void UpdateSelection(bool immediate)
    {
        PendingItem = CurrentItem;
        TouchTimeout = GameUtils.TotalSeconds + HoverDelay;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Moves the cursor of CursorMenu to the next selectable item, forward (direction 0 or more)
    /// or backward, wrapping around. Used when the selected item is hidden.
    /// </summary>
    public static void MoveCursor(int direction)
    {
        CMenu menu = CursorMenu;
        if (menu == null || menu.Items == null || menu.ItemCount == 0)
        {
            return;
        }

        int count = menu.ItemCount;
        int start = (CurrentItem != null && CurrentItem.Index < count && menu.Items[CurrentItem.Index] == CurrentItem) ? CurrentItem.Index : menu.SelectedItemIndex;
        int step = direction < 0 ? -1 : 1;
        for (int n = 1; n <= count; n++)
        {
            int index = ((start + step * n) % count + count) % count;
            MenuItem item = menu.Items[index];
            if (IsSelectable(item))
            {
                menu.Slots[0] = item;
                menu.SelectedItemIndex = index;
                CurrentItem = item;
                UpdateSelection(true);
                return;
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Resolves the slot from the focus menu down through its sub-menu items. With focus, the
    /// menu owning the result becomes the focus.
    /// </summary>
    public static MenuItem GetTargetItem(FrameStatus slot, bool focus)
    {
        CMenu menu = FocusMenu;
        if (menu == null || slot == FrameStatus.Unset)
        {
            return null;
        }

        MenuItem item = menu.Slots[(int)slot];
        for (int depth = 0; item != null && item.ButtonType == MenuItem.ButtonKind.SubMenuButton && item.SubMenu != null && depth < MaxSubMenuDepth; depth++)
        {
            if (item.SubMenu.Slots[(int)slot] == null)
            {
                break;
            }
            menu = item.SubMenu;
            item = menu.Slots[(int)slot];
        }

        if (focus)
        {
            SetFocusMenu(menu);
        }
        return item;
    }

    //------------------------------------------------------------------------
    private static bool IsSelectable(MenuItem item)
    {
        return item != null && (item.ItemFlags & MenuItem.ItemFlagBits.Visible) != 0 && (item.ItemFlags & MenuItem.ItemFlagBits.Hidden) == 0;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Puts the cursor on an item of a menu; the menus holding that menu as a sub-menu put
    /// their own cursor on the sub-menu item.
    /// </summary>
    private static void SelectItem(CMenu menu, MenuItem item)
    {
        if (menu == null || item == null)
        {
            return;
        }

        if (!LinkCursor(ActiveMenu, menu, item, 0))
        {
            menu.Slots[0] = item;
            menu.SelectedItemIndex = item.Index;
        }
        CursorMenu = menu;
        CurrentItem = item;
        UpdateSelection(false);
    }

    //------------------------------------------------------------------------
    private static bool LinkCursor(CMenu root, CMenu menu, MenuItem item, int depth)
    {
        if (root == null || depth > MaxSubMenuDepth)
        {
            return false;
        }

        if (root == menu)
        {
            root.Slots[0] = item;
            root.SelectedItemIndex = item.Index;
            return true;
        }

        for (int i = 0; i < root.ItemCount; i++)
        {
            MenuItem holder = root.Items[i];
            if (holder.ButtonType == MenuItem.ButtonKind.SubMenuButton && holder.SubMenu != null && LinkCursor(holder.SubMenu, menu, item, depth + 1))
            {
                root.Slots[0] = holder;
                root.SelectedItemIndex = holder.Index;
                return true;
            }
        }
        return false;
    }

    //------------------------------------------------------------------------
    // Per-frame logic
    //------------------------------------------------------------------------

    /// <summary>
    /// Reads the menu input of this frame and acts on it: arrows and sliders, activation, back,
    /// the click found by the last draw, the text being edited and the pending confirmation.
    /// Returns false once no menu is open.
    /// </summary>
    public static bool RunMenuProcess()
    {
        if (m_OpenMainMenu)
        {
            m_OpenMainMenu = false;
            if (ActiveMenu == null)
            {
                CMenu main = FindMenu(MainMenuName);
                if (main != null)
                {
                    SwitchToMenu(main, MenuOpenFlags.DefaultFlags);
                }
                else
                {
                    Debug.LogWarningFormat("Warning: main menu '{0}' not found\n", MainMenuName);
                }
            }
        }

        if (DevModeRequested)
        {
            DevModeRequested = false;
            if (GameSystem.m_pDevMode != null && GameSystem.m_pDevMode.GetBool())
            {
                ReloadChangedMenus();
            }
        }

        if (ActiveMenu == null)
        {
            return false;
        }

        if (SkipFrame)
        {
            SkipFrame = false;
            return true;
        }

        if (EditLabel != null)
        {
            ProcessTextEdit();
            return ActiveMenu != null;
        }

        bool moved = false;
        Vector3 mouse = Input.mousePosition;
        if (m_HasMouse)
        {
            moved = mouse.x != m_LastMouse.x || mouse.y != m_LastMouse.y;
        }
        m_LastMouse = mouse;
        m_HasMouse = true;

        if (GameUtils.TotalSeconds < LastActionTime)
        {
            m_ClickItem = null;
            return true;
        }

        bool keys = (ActiveMenu.Options & CMenu.MenuOptions.OnlyMouseInput) == 0;
        bool clicked = IsPressed(ButtonAction, true);
        bool action = keys && (IsPressed(ButtonAction, false) || IsPressed(ButtonMenu, false));
        bool back = IsPressed(ButtonBack, true) || (keys && IsPressed(ButtonBack, false));
        RefreshLayout = moved || clicked;
        m_MouseClick = clicked;

        if (m_ConfirmItem != null)
        {
            ProcessConfirm(action || clicked, back);
            return ActiveMenu != null;
        }

        // A click found by the last draw.
        if (m_ClickItem != null)
        {
            MenuItem clickedItem = m_ClickItem;
            m_ClickItem = null;
            if (IsSelectable(clickedItem))
            {
                AnalogInput = m_ClickAnalog;
                ProcessItems(clickedItem, FrameStatus.Frame00, m_ClickParam, 0, null, 0);
                return ActiveMenu != null;
            }
        }

        SetFocusMenu(ActiveMenu);
        MenuItem item = GetTargetItem(FrameStatus.Frame00, true);
        if (action)
        {
            if (IsSelectable(item))
            {
                AnalogInput = -1f;
                ProcessItems(item, FrameStatus.Frame00, 0, 0, null, 0);
            }
            return ActiveMenu != null;
        }

        if (back)
        {
            // Slot 3 holds the menu's back handler, the first visible MenuBack item.
            SetFocusMenu(ActiveMenu);
            MenuItem handler = GetTargetItem(FrameStatus.Frame03, true);
            if (handler != null)
            {
                AnalogInput = -1f;
                ProcessItems(handler, FrameStatus.Frame03, 0, 0, null, 0);
            }
            return ActiveMenu != null;
        }

        PlayerRole direction = PlayerRole.Role00;
        if (keys)
        {
            if (IsPressed(ButtonUp, false))
            {
                direction = PlayerRole.Role01;
            }
            else if (IsPressed(ButtonRight, false))
            {
                direction = PlayerRole.Role02;
            }
            else if (IsPressed(ButtonDown, false))
            {
                direction = PlayerRole.Role03;
            }
            else if (IsPressed(ButtonLeft, false))
            {
                direction = PlayerRole.Role04;
            }
        }

        if (direction != PlayerRole.Role00)
        {
            // Left and right change a slider instead of moving the cursor.
            if ((direction == PlayerRole.Role02 || direction == PlayerRole.Role04) && IsSelectable(item) && (item.ItemFlags & MenuItem.ItemFlagBits.ButtonRequired) != 0)
            {
                AnalogInput = -1f;
                ProcessItems(item, FrameStatus.Frame00, direction == PlayerRole.Role02 ? 1 : -1, 0, null, 0);
            }
            else
            {
                // Done by the next draw, which finds the neighbour in that direction.
                m_PendingDirection = direction;
            }
        }
        return ActiveMenu != null;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// A button freshly pressed on the keyboard or joystick input slots, or with mouse, on the
    /// mouse slot.
    /// </summary>
    private static bool IsPressed(int button, bool mouse)
    {
        CTooInterface[] inputs = GameSystem.m_pAttachedInput;
        if (inputs == null)
        {
            return false;
        }

        int first = mouse ? 0 : (int)ControllerAxisId.Step01;
        int last = mouse ? 1 : inputs.Length;
        for (int i = first; i < last; i++)
        {
            CTooInterface input = inputs[i];
            if (input != null && input.IsActive && input.GetButtonState(button) == InputSlot.ButtonState.Pressed)
            {
                return true;
            }
        }
        return false;
    }

    //------------------------------------------------------------------------
    private static void ReloadChangedMenus()
    {
        CMenu active = ActiveMenu;
        CMenu focus = FocusMenu;
        CMenu.LoadCounter++;
        for (int i = 0; i < Menus.Count; i++)
        {
            CMenu menu = Menus[i];
            MenuItem[] items = menu.Items;
            menu.Load(null, CMenu.MenuLoadFlags.Mask);
            if (menu.Items != items)
            {
                // Load released the parameter slot, which an open menu keeps.
                if (IsOpen(menu))
                {
                    menu.AcquireStackSlot();
                }
                // The items were rebuilt: the slots point at the new items of the same index.
                for (int slot = 0; slot < menu.Slots.Length; slot++)
                {
                    MenuItem item = menu.Slots[slot];
                    menu.Slots[slot] = (item != null && item.Index < menu.ItemCount) ? menu.Items[item.Index] : null;
                }
            }
        }
        ActiveMenu = active;
        if (active != null)
        {
            PlaceCursor(active);
        }
        SetFocusMenu(focus);
    }

    //------------------------------------------------------------------------
    // Drawing
    //------------------------------------------------------------------------

    /// <summary>
    /// Draws the open menus, from the lowest one still visible behind the others up to the active
    /// one, which alone takes the input (hover, click, arrow neighbour search). Returns false when
    /// no menu is open.
    /// </summary>
    public bool RenderMenus()
    {
        if (ActiveMenu == null)
        {
            return false;
        }

        // OnGUI runs for several events per frame; the menus are drawn once, on Repaint.
        Event current = Event.current;
        if (current != null && current.type != EventType.Repaint)
        {
            return true;
        }

        if (SkipFrame)
        {
            SkipFrame = false;
            return true;
        }

        CMenu head = ActiveMenu;
        m_DrawList.Clear();
        for (CMenu menu = head; menu != null; menu = menu.Next as CMenu)
        {
            m_DrawList.Add(menu);
            if (menu.HidesBackground || (menu.Options & CMenu.MenuOptions.GameBackgroundFlag) != 0)
            {
                break;
            }
        }

        CMenu.Background3DIndex = 0;
        NeedsRedraw = false;
        AnalogInput = -1f;
        MenuEntry.SubmenuOpened = false;
        ReservedRectB = ReservedRectC = new Rect();
        m_PressMenu = m_NavMenu = null;

        for (int i = m_DrawList.Count - 1; i >= 0; i--)
        {
            CMenu menu = m_DrawList[i];
            bool top = menu == head;
            if (top)
            {
                // The neighbour search needs the bounds of the selected item from the last draw.
                MenuEntry.Direction = (m_PendingDirection != PlayerRole.Role00 && m_BoundsItem != null && m_BoundsItem == CurrentItem) ? m_PendingDirection : PlayerRole.Role00;
                MenuEntry.SelectedEntry = null;
                MenuEntry.HasParentBounds = false;
            }
            IsTopMenuRendered = top;
            UpdateScreenMode(menu, true);
            menu.Draw(Vector2.zero, top, true, false);
            IsTopMenuRendered = false;
            if (ActiveMenu != head)
            {
                break;
            }
        }

        if (ActiveMenu == head)
        {
            AfterDraw();
        }
        MenuEntry.Direction = PlayerRole.Role00;
        RefreshLayout = false;

        if (EditLabel != null)
        {
            DrawTextEdit();
        }

        if (m_ConfirmItem != null)
        {
            GuiManager.Text(m_ConfirmText, GetMenuWidth() * 0.5f, 360f, GuiManager.TextAlign.Center, GuiManager.TextAlign.Center, true, true);
        }
        return ActiveMenu != null;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Takes the results of the draw of the active menu: the neighbour found for an arrow
    /// (slot 5), the item under a moving mouse (slot 4), and a click to run next frame.
    /// </summary>
    private static void AfterDraw()
    {
        // The item drawn as selected in this draw: its bounds serve the next neighbour search.
        m_BoundsItem = CurrentItem;
        if (MenuEntry.Direction != PlayerRole.Role00)
        {
            m_PendingDirection = PlayerRole.Role00;
            if (MenuEntry.SelectedEntry != null && m_NavMenu != null && m_NavMenu.Slots[5] != null)
            {
                SelectItem(m_NavMenu, m_NavMenu.Slots[5]);
            }
        }

        if (RefreshLayout && m_PressMenu != null && m_PressMenu.Slots[4] != null)
        {
            MenuItem pressed = m_PressMenu.Slots[4];
            if (PendingCancel || pressed != CurrentItem)
            {
                SelectItem(m_PressMenu, pressed);
            }

            if (m_MouseClick)
            {
                m_ClickItem = pressed;
                m_ClickAnalog = AnalogInput;
                if (ReservedRectB.Contains(LastMousePos))
                {
                    m_ClickParam = -1;
                }
                else if (ReservedRectC.Contains(LastMousePos))
                {
                    m_ClickParam = 1;
                }
                else
                {
                    m_ClickParam = (pressed.ItemFlags & MenuItem.ItemFlagBits.ButtonRequired) != 0 ? PendingScroll : 0;
                }
            }
        }
        m_MouseClick = false;
        PendingCancel = false;

        if (ResetRequested)
        {
            ResetRequested = false;
            TouchTimeout = GameUtils.TotalSeconds + HoverDelay;
        }

        if (RetryFrames > 0)
        {
            RetryFrames--;
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Selects the virtual screen of the menu's screen mode and the mouse position in it.
    /// </summary>
    public static void UpdateScreenMode(CMenu menu, bool force)
    {
        TemplateMode mode = menu.GetScreenMode();
        if (!force && mode == CurrentScreenState && GuiManager.m_CurrentScreen == GuiManager.m_ScreenConfig[(int)mode])
        {
            return;
        }

        GuiManager.SelectScreen(mode);
        CurrentScreenState = mode;
        GuiManager.UpdateMousePosition();
        LastMousePos = GuiManager.m_VirtualMousePos;
    }

    //------------------------------------------------------------------------
    public static float GetMenuWidth()
    {
        return GuiManager.m_CurrentScreen != null ? GuiManager.m_CurrentScreen.VirtualWidth : 1280f;
    }

    //------------------------------------------------------------------------
    public static BigFontStyle GetOrCreateStyle(string name)
    {
        BigFontStyle style;
        if (!m_Styles.TryGetValue(name, out style))
        {
            style = new BigFontStyle(name);
            m_Styles.Add(name, style);
        }
        return style;
    }

    //------------------------------------------------------------------------
    // Language
    //------------------------------------------------------------------------
    public static void SetLanguage(string language, int alternate, string folder)
    {
        Language.Load(folder, language, alternate);
    }

    //------------------------------------------------------------------------
    public static string GetLocalizedText(string code, bool returnCode, bool alternate)
    {
        return Language.GetTextByFlag(code, returnCode, alternate);
    }

    //------------------------------------------------------------------------
    public static LocalizedText GetTranslation(string code, bool warn)
    {
        return Language.FindCode(code, warn);
    }

    //------------------------------------------------------------------------
    // Text edit
    //------------------------------------------------------------------------

    /// <summary>
    /// Starts editing the text of the action's config entry, shown in place of the item's label.
    /// Return validates it (written to the entry), Escape drops it. With EditClosing set, the
    /// caller reads EditText/EditFinished and ends the edit itself with ResetEditState.
    /// </summary>
    public static void BeginTextEdit(MenuItem item, MenuItem.ActionEntry action)
    {
        m_EditItem = item;
        m_EditAction = action;
        m_EditMaxLength = action.Parameters.NodeCount > 0 ? action.Parameters.GetInt(0) : 0;
        EditLabel = item.Display;
        EditText = action.Parameters.GetString(-1);
        EditFinished = false;
        EditClosing = false;
        InputLocked = true;
        // The key that started the edit must be released before it can end it.
        m_EnterHeld = m_EscapeHeld = true;
    }

    //------------------------------------------------------------------------
    public static void ResetEditState()
    {
        EditLabel = null;
        EditText = string.Empty;
        EditFinished = false;
        EditClosing = false;
        m_EditItem = null;
        m_EditAction = null;
        InputLocked = false;
    }

    //------------------------------------------------------------------------
    private static void ProcessTextEdit()
    {
        bool enter = Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
        bool escape = Input.GetKey(KeyCode.Escape);
        bool validate = enter && !m_EnterHeld;
        bool cancel = escape && !m_EscapeHeld;
        m_EnterHeld = enter;
        m_EscapeHeld = escape;
        if (EditFinished || !(validate || cancel))
        {
            return;
        }

        if (validate)
        {
            if (m_EditAction.Kind == MenuItem.ActionKind.FilenameCfg)
            {
                EditText = ModFile.SanitizeFileName(EditText);
            }
            m_EditAction.Parameters.SetString(EditText, -1, false);
        }
        else
        {
            EditText = string.Empty;
        }

        EditFinished = true;
        InputLocked = false;
        if (!EditClosing)
        {
            ResetEditState();
        }
    }

    //------------------------------------------------------------------------
    private static void DrawTextEdit()
    {
        if (EditFinished)
        {
            return;
        }

        float height = GuiManager.m_Font != null ? GuiManager.m_Font.BaseSize : 32f;
        Rect rect = new Rect(EditOffset.x, EditOffset.y, GetMenuWidth() - EditOffset.x, height);
        Color savedColor = GUI.contentColor;
        GUI.contentColor = EditColor;
        EditText = GuiManager.EditTextField(rect, EditText ?? string.Empty, GuiManager.m_Label, m_EditMaxLength);
        GUI.contentColor = savedColor;
    }

    //------------------------------------------------------------------------
    // Cursor
    //------------------------------------------------------------------------
    public static void SetCursorState(CursorState state, bool force)
    {
        if (state == CursorMode && !force)
        {
            return;
        }

        CursorMode = state;
        Cursor.lockState = state == CursorState.Locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = state == CursorState.Visible;
    }

    //------------------------------------------------------------------------
    // Ini entries used by menus
    //------------------------------------------------------------------------
    public static string PassThroughKey(string s)
    {
        return s;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Called after a script value was written. A write to $1..$5 goes on to the parameter slot
    /// of the menu they belong to.
    /// </summary>
    public static void SetIniEntryValue(IniFile.CEntry entry, string text, float number)
    {
        if (m_DollarMenu == null || m_DollarMenu.StackSlot == null || m_DollarMenu.StackSlot.Owner != m_DollarMenu)
        {
            return;
        }

        for (int i = 0; i < CMenu.DollarPool.Length; i++)
        {
            if (CMenu.DollarPool[i].Entry == entry)
            {
                m_DollarMenu.StackSlot.Entries[i].CopyValue(entry);
                return;
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Writes the value into the entry of the base entry's section whose key is the base key with
    /// index added to its trailing digits ("Host00" and 12 give "Host12").
    /// </summary>
    public static void WriteNumberedKey(string value, IniFile.CEntry baseEntry, int index)
    {
        if (baseEntry.m_section == null)
        {
            return;
        }

        GameSystem.GetOrCreateEntry(baseEntry.m_section.m_key, NumberedKey(baseEntry.m_key, index), 0.0, true).SetValue(value);
    }

    //------------------------------------------------------------------------
    private static string NumberedKey(string key, int index)
    {
        char[] chars = key.ToCharArray();
        for (int i = chars.Length - 1; index > 0 && i >= 0; index /= 10, i--)
        {
            chars[i] = (char)(chars[i] + index % 10);
        }
        return new string(chars);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Writes a text row into the numbered entries prefix01..prefixNN of the section (prefix
    /// "Chat" when none is given). With scroll, the rows below 01 move down one entry first.
    /// </summary>
    public static void SetKeyboardRow(string section, string text, string prefix, bool scroll, int count)
    {
        if (prefix == null)
        {
            prefix = "Chat";
        }

        if (scroll)
        {
            for (int i = count - 1; i > 1; i--)
            {
                GameSystem.GetOrCreateEntry(section, prefix + i.ToString("D2"), 0.0, true).CopyValue(GameSystem.GetOrCreateEntry(section, prefix + (i - 1).ToString("D2"), 0.0, true));
            }
        }
        GameSystem.GetOrCreateEntry(section, prefix + "01", 0.0, true).SetValue(text);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Keeps the value an entry had before its first !Apply change, and shows the Apply items.
    /// </summary>
    public static void KeepPendingEdit(IniFile.CEntry entry)
    {
        if (!m_PendingEdits.ContainsKey(entry))
        {
            IniFile.CEntry saved = new IniFile.CEntry();
            saved.CopyValue(entry);
            m_PendingEdits.Add(entry, saved);
        }
        RootItem.ItemFlags |= MenuItem.ItemFlagBits.Apply;
    }

    //------------------------------------------------------------------------
    public static void CommitPendingEdits()
    {
        m_PendingEdits.Clear();
        RootItem.ItemFlags &= ~MenuItem.ItemFlagBits.Apply;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Puts back the values changed by !Apply actions since the last Apply, and drops a text edit
    /// in progress.
    /// </summary>
    public static void RevertPendingEdits()
    {
        foreach (KeyValuePair<IniFile.CEntry, IniFile.CEntry> edit in m_PendingEdits)
        {
            edit.Key.CopyValue(edit.Value);
        }
        m_PendingEdits.Clear();
        RootItem.ItemFlags &= ~MenuItem.ItemFlagBits.Apply;
        if (EditLabel != null)
        {
            ResetEditState();
        }
    }

    //------------------------------------------------------------------------
    // Actions
    //------------------------------------------------------------------------

    /// <summary>
    /// Runs the item's actions in order from firstAction. With OnEnter, OnExit or RenderOnly in
    /// the mask only the actions carrying that flag run; otherwise every action except the
    /// render-only ones. args, when given, is a Function call whose arguments are $1..$5 while
    /// the actions run. Returns false when the caller must stop: the menus changed, an action
    /// stopped the list, or a confirmation is awaited.
    /// </summary>
    public static bool ProcessItems(MenuItem item, FrameStatus slot, int param, MenuItem.ItemFlagBits mask, ScriptContext args, int firstAction)
    {
        if (item == null || item.Actions == null)
        {
            return true;
        }

        IniFile.CEntry[] savedArgs = null;
        if (args != null)
        {
            savedArgs = SetFunctionArgs(args);
        }

        MenuItem.ItemFlagBits filter = mask & (MenuItem.ItemFlagBits.OnEnter | MenuItem.ItemFlagBits.OnExit | MenuItem.ItemFlagBits.RenderOnly);
        CMenu active = ActiveMenu;
        int savedAction = MenuItem.CurrentAction;
        bool result = true;
        for (int i = firstAction; i < item.Actions.Length && result; i++)
        {
            MenuItem.ActionEntry action = item.Actions[i];
            if (filter != 0 ? (action.Flags & filter) == 0 : (action.Flags & MenuItem.ItemFlagBits.RenderOnly) != 0)
            {
                continue;
            }

            MenuItem.CurrentAction = i;
            ScriptContext parameters = action.Parameters;
            switch (action.Kind)
            {
            case MenuItem.ActionKind.Menu:
                result = RunMenuAction(item, parameters);
                break;
            case MenuItem.ActionKind.MenuBack:
                MenuBack();
                result = false;
                break;
            case MenuItem.ActionKind.MenuExit:
                CloseAllMenus();
                result = false;
                break;
            case MenuItem.ActionKind.ConfirmBox:
                // The wrapped action is the next one; it and the rest wait for the answer.
                if (m_ConfirmItem == null)
                {
                    m_ConfirmItem = item;
                    m_ConfirmIndex = i + 1;
                    m_ConfirmSlot = slot;
                    m_ConfirmParam = param;
                    m_ConfirmMask = mask;
                    m_ConfirmText = GetLocalizedText(parameters.GetString(0), true, false);
                }
                result = false;
                break;
            case MenuItem.ActionKind.Function:
                result = RunFunction(item, parameters, param, mask);
                break;
            case MenuItem.ActionKind.ActivatedByPreviousItem:
                result = ProcessItems((parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode).Payload as MenuItem, slot, param, mask & ~(MenuItem.ItemFlagBits.OnEnter | MenuItem.ItemFlagBits.OnExit | MenuItem.ItemFlagBits.RenderOnly), null, 0);
                break;
            case MenuItem.ActionKind.OnActionIf:
                if (!IsConditionMet(action))
                {
                    i += parameters.GetInt(parameters.NodeCount - 1);
                }
                break;
            case MenuItem.ActionKind.Select:
                SelectItem(item.OwnerMenu ?? FocusMenu, (item.OwnerMenu ?? FocusMenu).FindItem(parameters.GetString(0), false, false));
                break;
            case MenuItem.ActionKind.SelectNext:
                SelectNext(item.OwnerMenu ?? FocusMenu, null, false);
                break;
            case MenuItem.ActionKind.SelectNextVisible:
                SelectNext(item.OwnerMenu ?? FocusMenu, parameters.NodeCount > 0 ? parameters.GetString(0) : null, true);
                break;
            case MenuItem.ActionKind.StopAction:
                result = false;
                break;
            case MenuItem.ActionKind.Log:
                Debug.Log(parameters.GetString(0));
                break;
            default:
                result = RunAction(item, action, slot, param, mask);
                break;
            }

            // Once the menus changed, the rest of the list belongs to a menu no longer shown.
            if (ActiveMenu != active)
            {
                result = false;
            }
        }
        MenuItem.CurrentAction = savedAction;

        if (savedArgs != null)
        {
            for (int i = 0; i < savedArgs.Length; i++)
            {
                CMenu.DollarPool[i].Entry.CopyValue(savedArgs[i]);
            }
        }
        return result;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Menu &lt;name&gt; [p1..p5]: opens the menu with its parameters. False once it is open.
    /// </summary>
    private static bool RunMenuAction(MenuItem item, ScriptContext parameters)
    {
        string name = parameters.GetString(0);
        CMenu menu = FindMenu(name);
        if (menu == null)
        {
            Debug.LogWarningFormat("Warning: can't find menu '{0}'{1}\n", name, MenuItem.DescribeMenuState());
            return true;
        }

        if (parameters.NodeCount > 1)
        {
            menu.AcquireStackSlot();
            menu.StackSlot.ResetValues();
            for (int i = 1; i < parameters.NodeCount && i <= CMenu.StackSize; i++)
            {
                menu.StackSlot.SetValue(i - 1, parameters.NodeAt(i));
            }
            menu.Options |= CMenu.MenuOptions.Reserved;
        }
        SwitchToMenu(menu, MenuOpenFlags.DefaultFlags);
        return false;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Function &lt;item&gt; [a1..a5]: runs the named item's actions (node 0 caches the item).
    /// </summary>
    private static bool RunFunction(MenuItem item, ScriptContext parameters, int param, MenuItem.ItemFlagBits mask)
    {
        FormulaEvaluator.ObjectNode holder = parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode;
        MenuItem target = holder.Payload as MenuItem;
        if (target == null)
        {
            string name = parameters.GetString(1);
            CMenu menu = item.OwnerMenu ?? FocusMenu;
            target = menu != null ? menu.FindItem(name, false, true) : FindMenuItemByName(name);
            if (target == null)
            {
                Debug.LogWarningFormat("Warning: can't find Function '{0}'{1}\n", name, MenuItem.DescribeMenuState());
                return true;
            }
            holder.Payload = target;
        }
        return ProcessItems(target, FrameStatus.Unset, param, mask & ~(MenuItem.ItemFlagBits.OnEnter | MenuItem.ItemFlagBits.OnExit | MenuItem.ItemFlagBits.RenderOnly), parameters, 0);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Copies the Function arguments (nodes 2..6) into $1..$5 and returns the previous values.
    /// </summary>
    private static IniFile.CEntry[] SetFunctionArgs(ScriptContext args)
    {
        IniFile.CEntry[] saved = new IniFile.CEntry[CMenu.DollarPool.Length];
        for (int i = 0; i < saved.Length; i++)
        {
            IniFile.CEntry entry = CMenu.DollarPool[i].Entry;
            saved[i] = new IniFile.CEntry();
            saved[i].CopyValue(entry);
            int node = i + 2;
            if (node < args.NodeCount)
            {
                if (args.HasValue(node))
                {
                    entry.SetValue(args.GetString(node));
                }
                else
                {
                    entry.SetValue(args.GetDouble(node));
                }
            }
        }
        return saved;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// OnActionIf[Not]: "#formula" is true when not 0; otherwise the config value is compared
    /// with one value (text or number) or must lie in [min, max]. The last node is the number of
    /// actions of the block to skip when the condition fails.
    /// </summary>
    private static bool IsConditionMet(MenuItem.ActionEntry action)
    {
        ScriptContext parameters = action.Parameters;
        int values = parameters.NodeCount - 1;
        bool met;
        if ((parameters.Flags & ScriptContext.ParseFlags.Slashed) != 0)
        {
            met = parameters.GetDouble(0) != 0.0;
        }
        else if (values >= 2)
        {
            double value = parameters.GetDouble(-1);
            met = value >= parameters.GetDouble(0) && value <= parameters.GetDouble(1);
        }
        else if (parameters.HasValue(0))
        {
            met = parameters.GetString(-1).Equals(parameters.GetString(0), StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            met = parameters.GetDouble(-1) == parameters.GetDouble(0);
        }

        if ((action.Flags & MenuItem.ItemFlagBits.ButtonRequired) != 0)
        {
            met = !met;
        }
        return met;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SelectNext: the cursor goes to the next item. SelectNextVisible [item]: to the first
    /// selectable item from the named one, or after the cursor.
    /// </summary>
    private static void SelectNext(CMenu menu, string name, bool visibleOnly)
    {
        if (menu == null || menu.Items == null || menu.ItemCount == 0)
        {
            return;
        }

        int count = menu.ItemCount;
        int start = menu.SelectedItemIndex + 1;
        if (name != null && name.Length > 0)
        {
            MenuItem from = menu.FindItem(name, false, false);
            if (from != null && from.Index < count && menu.Items[from.Index] == from)
            {
                start = from.Index;
            }
        }

        for (int n = 0; n < count; n++)
        {
            MenuItem item = menu.Items[(start + n) % count];
            if (!visibleOnly)
            {
                SelectItem(menu, item);
                return;
            }

            item.EvaluateActions();
            if (IsSelectable(item))
            {
                SelectItem(menu, item);
                return;
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The answer to a ConfirmBox: yes runs the wrapped action and the ones after it, no drops
    /// them.
    /// </summary>
    private static void ProcessConfirm(bool yes, bool no)
    {
        if (!yes && !no)
        {
            return;
        }

        MenuItem item = m_ConfirmItem;
        m_ConfirmItem = null;
        if (yes)
        {
            SetFocusMenu(item.OwnerMenu ?? ActiveMenu);
            ProcessItems(item, m_ConfirmSlot, m_ConfirmParam, m_ConfirmMask, null, m_ConfirmIndex);
        }
    }
}
