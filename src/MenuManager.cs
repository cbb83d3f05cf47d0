using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Runs the menus: the registry of loaded menus, the list of open menus (the head, Previous ==
/// null, is the active one; Next is the menu below it), the focus and the cursor, the per-frame
/// input, the drawing loop and the execution of the items' actions. Almost everything is static;
/// the instance only carries the loading/drawing entry points and the virtual hooks a game can
/// override.
/// </summary>
public class MenuManager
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
    public static MenuItem PendingEditsItem = new MenuItem(null);
    public static bool IsExitingSubMenu;
    public static bool IsMenuSwitching;
    public static bool SkipFrame;
    // Set by CMenu while the enter or exit actions of a menu's items run.
    public static bool IsRunningEnterExit;
    public static float SavedTimeScale;
    public static object[] FunctionArgs = new object[5];

    //------------------------------------------------------------------------
    // Input
    public static Vector2 LastMousePos;
    public static float AnalogInput = -1f;
    public static Rect CursorZone;
    public static bool MouseActive;
    public static int PendingScroll;
    public static bool PressChanged;
    public static bool HoverHit;
    public static Rect ClickRect;
    public static bool PressedViaLink;
    public static Rect DecreaseArrowRect;
    public static Rect IncreaseArrowRect;
    public static bool IsTopMenuRendered;
    public static double LastActionTime;
    public static bool InputLocked;
    public static double TooltipShowTime;
    public static bool MenuReloadRequested;
    public static CursorState CursorMode = CursorState.Visible;
    public static bool IsMenuPaused;
    public static bool IsHoldMode;

    //------------------------------------------------------------------------
    // Rendering
    public static ScreenMode CurrentScreenMode;
    public static bool ScreenCovered;
    public static int RetryFrames;
    public static double LifeStartTime;
    public static Image SelectedImage;
    public static BigFontStyle Font3DFont;
    public static TextStyle Font3DState = new TextStyle();
    // The selection arrows: placed by the selected entry's draw, drawn by the root menu after its items.
    public static BigFontStyle SelectionArrowFont;
    public static TextStyle SelectionArrowState = new TextStyle();
    public static GUIStyle SelectionArrowGuiStyle;
    public static SelectionArrow PrimarySelection = new SelectionArrow();
    public static SelectionArrow SecondarySelection = new SelectionArrow();
    public static bool SelectionArrowsPending;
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
    public static MenuItem HelpBoxItem;
    public static MenuItem TooltipItem;
    public static MenuItem PendingItem;
    public static GameSystem.CIniEntry HelpEntry;
    public static GameSystem.CIniEntry ItemXrEntry;
    public static GameSystem.CIniEntry ItemYdEntry;
    public static GameSystem.CIniEntry CaretXEntry;
    public static GameSystem.CIniEntry CaretYEntry;

    //------------------------------------------------------------------------
    // Script flags
    public static bool DefaultFontJustifies;
    public static bool ReservedFlagD;
    public static bool DefaultWideScreen;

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
    // The menu open when the first of the pending edits was made: leaving it puts them back.
    private static CMenu m_PendingMenu;
    private static CMenu m_DollarMenu;
    private static bool m_OpenMainMenu;
    // Arrow navigation: asked by RunMenuProcess, done during the next draw of the head menu.
    private static MenuDirection m_PendingDirection;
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
    private static ItemSlot m_ConfirmSlot;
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
            AddMenuFiles(files, ModFile.FindFilesMulti(MenuRootPath, "*.menu", true, false, null, ModFile.MultiFindSequence.Default, false, false));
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

        if (SelectedImage != null)
        {
            SelectedImage.Release();
            SelectedImage = null;
        }

        FocusMenu = CursorMenu = m_DollarMenu = null;
        CurrentItem = HelpBoxItem = TooltipItem = PendingItem = null;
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
        // Left without Apply: the !Apply changes made in it are put back.
        if (menu == m_PendingMenu && m_PendingEdits.Count > 0)
        {
            RevertPendingEdits();
        }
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
        LifeStartTime = GameUtils.GameTime;
        RetryFrames = 2;

        bool savedExiting = IsExitingSubMenu;
        IsExitingSubMenu = back;
        SetFocusMenu(menu);
        if (menu.Music != MusicCategory.Invalid && menu.Music != GameSystem.m_CurrentMusic)
        {
            GameSystem.PlayMusic(menu.Music);
        }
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
            SendMenuCommand(ItemSlot.Frame00, true, ItemSlot.Frame00, true);
        }
    }

    //------------------------------------------------------------------------
    private static void ResetMenuState()
    {
        HelpBoxItem = null;
        PendingItem = null;
        m_ClickItem = null;
        m_BoundsItem = null;
        m_PendingDirection = MenuDirection.Role00;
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
    public static bool SendMenuCommand(ItemSlot slot, bool update, ItemSlot source, bool immediate)
    {
        if (FocusMenu == null)
        {
            return false;
        }

        switch (slot)
        {
        case ItemSlot.Frame04:
            m_PressMenu = FocusMenu;
            break;
        case ItemSlot.Frame05:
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
        TooltipShowTime = GameUtils.TotalSeconds + HoverDelay;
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
    public static MenuItem GetTargetItem(ItemSlot slot, bool focus)
    {
        CMenu menu = FocusMenu;
        if (menu == null || slot == ItemSlot.Unset)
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

        if (MenuReloadRequested)
        {
            MenuReloadRequested = false;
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
        MouseActive = moved || clicked;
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
                ProcessItems(clickedItem, ItemSlot.Frame00, m_ClickParam, 0, null, 0);
                return ActiveMenu != null;
            }
        }

        SetFocusMenu(ActiveMenu);
        MenuItem item = GetTargetItem(ItemSlot.Frame00, true);
        if (action)
        {
            if (IsSelectable(item))
            {
                AnalogInput = -1f;
                ProcessItems(item, ItemSlot.Frame00, 0, 0, null, 0);
            }
            return ActiveMenu != null;
        }

        if (back)
        {
            // Slot 3 holds the menu's back handler, the first visible MenuBack item.
            SetFocusMenu(ActiveMenu);
            MenuItem handler = GetTargetItem(ItemSlot.Frame03, true);
            if (handler != null)
            {
                AnalogInput = -1f;
                ProcessItems(handler, ItemSlot.Frame03, 0, 0, null, 0);
            }
            return ActiveMenu != null;
        }

        MenuDirection direction = MenuDirection.Role00;
        if (keys)
        {
            if (IsPressed(ButtonUp, false))
            {
                direction = MenuDirection.Role01;
            }
            else if (IsPressed(ButtonRight, false))
            {
                direction = MenuDirection.Role02;
            }
            else if (IsPressed(ButtonDown, false))
            {
                direction = MenuDirection.Role03;
            }
            else if (IsPressed(ButtonLeft, false))
            {
                direction = MenuDirection.Role04;
            }
        }

        if (direction != MenuDirection.Role00)
        {
            // Left and right change a slider instead of moving the cursor.
            if ((direction == MenuDirection.Role02 || direction == MenuDirection.Role04) && IsSelectable(item) && (item.ItemFlags & MenuItem.ItemFlagBits.ButtonRequired) != 0)
            {
                AnalogInput = -1f;
                ProcessItems(item, ItemSlot.Frame00, direction == MenuDirection.Role02 ? 1 : -1, 0, null, 0);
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

        int first = mouse ? 0 : (int)InputInterfaceId.Step01;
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

        // OnGUI runs for several events per frame; the menus are drawn once, on Repaint. The text edit
        // takes its keys from the other events.
        Event current = Event.current;
        if (current != null && current.type != EventType.Repaint)
        {
            if (EditLabel != null)
            {
                DrawTextEdit();
            }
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
        ScreenCovered = false;
        AnalogInput = -1f;
        MenuEntry.HelpTextSet = false;
        DecreaseArrowRect = IncreaseArrowRect = new Rect();
        m_PressMenu = m_NavMenu = null;

        for (int i = m_DrawList.Count - 1; i >= 0; i--)
        {
            CMenu menu = m_DrawList[i];
            bool top = menu == head;
            if (top)
            {
                // The neighbour search needs the bounds of the selected item from the last draw.
                MenuEntry.Direction = (m_PendingDirection != MenuDirection.Role00 && m_BoundsItem != null && m_BoundsItem == CurrentItem) ? m_PendingDirection : MenuDirection.Role00;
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
        MenuEntry.Direction = MenuDirection.Role00;
        MouseActive = false;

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
        if (MenuEntry.Direction != MenuDirection.Role00)
        {
            m_PendingDirection = MenuDirection.Role00;
            if (MenuEntry.SelectedEntry != null && m_NavMenu != null && m_NavMenu.Slots[5] != null)
            {
                SelectItem(m_NavMenu, m_NavMenu.Slots[5]);
            }
        }

        if (MouseActive && m_PressMenu != null && m_PressMenu.Slots[4] != null)
        {
            MenuItem pressed = m_PressMenu.Slots[4];
            if (PressChanged || pressed != CurrentItem)
            {
                SelectItem(m_PressMenu, pressed);
            }

            if (m_MouseClick)
            {
                m_ClickItem = pressed;
                m_ClickAnalog = AnalogInput;
                if (DecreaseArrowRect.Contains(LastMousePos))
                {
                    m_ClickParam = -1;
                }
                else if (IncreaseArrowRect.Contains(LastMousePos))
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
        PressChanged = false;

        if (HoverHit)
        {
            HoverHit = false;
            TooltipShowTime = GameUtils.TotalSeconds + HoverDelay;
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
        ScreenMode mode = menu.GetScreenMode();
        if (!force && mode == CurrentScreenMode && GuiManager.m_CurrentScreen == GuiManager.m_ScreenConfig[(int)mode])
        {
            return;
        }

        GuiManager.SelectScreen(mode);
        CurrentScreenMode = mode;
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
        if (m_PendingEdits.Count == 0)
        {
            m_PendingMenu = ActiveMenu;
        }
        if (!m_PendingEdits.ContainsKey(entry))
        {
            IniFile.CEntry saved = new IniFile.CEntry();
            saved.CopyValue(entry);
            m_PendingEdits.Add(entry, saved);
        }
        PendingEditsItem.ItemFlags |= MenuItem.ItemFlagBits.Apply;
    }

    //------------------------------------------------------------------------
    public static void CommitPendingEdits()
    {
        m_PendingEdits.Clear();
        PendingEditsItem.ItemFlags &= ~MenuItem.ItemFlagBits.Apply;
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
        PendingEditsItem.ItemFlags &= ~MenuItem.ItemFlagBits.Apply;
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
    public static bool ProcessItems(MenuItem item, ItemSlot slot, int param, MenuItem.ItemFlagBits mask, ScriptContext args, int firstAction)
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
        MenuItem savedItem = MenuItem.CurrentItem;
        MenuItem.CurrentItem = item;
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
        MenuItem.CurrentItem = savedItem;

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
        return ProcessItems(target, ItemSlot.Unset, param, mask & ~(MenuItem.ItemFlagBits.OnEnter | MenuItem.ItemFlagBits.OnExit | MenuItem.ItemFlagBits.RenderOnly), parameters, 0);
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

    // Inputs captured by KeyCfg/JoyCfg are taken once a stick is pushed this far.
    private const float CaptureAxisThreshold = 0.5f;
    // After a capture the menu ignores its input for this long, so the captured key acts only once.
    private const double CaptureInputDelay = 0.25;
    private const string ProfileFolder = "Profiles";
    private const string DefaultProfile = "Default";

    // SaveCfg: the values of the config entries, put back by RestoreCfg.
    private static readonly List<KeyValuePair<IniFile.CEntry, IniFile.CEntry>> m_SavedCfg = new List<KeyValuePair<IniFile.CEntry, IniFile.CEntry>>();
    // KeyCfg/AnyKeyCfg/JoyCfg: the input being captured, and the actions that follow it.
    private static MenuItem m_CaptureItem;
    private static MenuItem.ActionEntry m_CaptureAction;
    private static int m_CaptureNext;
    private static ItemSlot m_CaptureSlot;
    private static int m_CaptureParam;
    private static MenuItem.ItemFlagBits m_CaptureMask;
    private static int m_CaptureCount;
    private static int m_CaptureJoystick;
    private static LocalizedText m_CaptureSavedText;
    private static string m_CaptureSavedCache;
    private static readonly List<string> m_CaptureInputs = new List<string>();
    private static readonly HashSet<string> m_CaptureIgnored = new HashSet<string>();
    private static readonly HashSet<string> m_CaptureActive = new HashSet<string>();

    //------------------------------------------------------------------------
    // Actions
    //------------------------------------------------------------------------

    /// <summary>
    /// Runs one action of the item. param is the change asked for (+1/-1 from the arrows or the
    /// half of the item clicked, 0 for a plain activation); AnalogInput, when 0..1, is where the
    /// mouse clicked along a slider. Returns false when the remaining actions must not run now.
    /// </summary>
    static bool RunAction(MenuItem item, MenuItem.ActionEntry action, ItemSlot slot, int param, MenuItem.ItemFlagBits mask)
    {
        ScriptContext parameters = action.Parameters;
        switch (action.Kind)
        {
        //--- Settings
        case MenuItem.ActionKind.SetCfg:
            if (HasCfg(action) && parameters.NodeCount > 0)
            {
                if (parameters.HasValue(0))
                {
                    SetCfgString(item, action, parameters.GetString(0));
                }
                else
                {
                    SetCfgNumber(item, action, parameters.GetDouble(0));
                }
            }
            return true;
        case MenuItem.ActionKind.CatCfg:
            if (HasCfg(action))
            {
                SetCfgString(item, action, parameters.GetString(-1) + parameters.GetString(0));
            }
            return true;
        case MenuItem.ActionKind.ToggleCfg:
            if (HasCfg(action))
            {
                RunToggleCfg(item, action);
            }
            return true;
        case MenuItem.ActionKind.SlideCfg:
            if (HasCfg(action))
            {
                RunSlideCfg(item, action, param);
            }
            return true;
        case MenuItem.ActionKind.ListCfg:
        case MenuItem.ActionKind.NumberCfg:
            if (HasCfg(action))
            {
                RunListCfg(item, action, param);
            }
            return true;
        case MenuItem.ActionKind.StringCfg:
            if (HasCfg(action))
            {
                RunStringCfg(item, action, param);
            }
            return true;
        case MenuItem.ActionKind.BoundCfg:
            if (HasCfg(action))
            {
                double value = parameters.GetDouble(-1);
                double bounded = Math.Max(parameters.GetDouble(0), Math.Min(parameters.GetDouble(1), value));
                if (bounded != value)
                {
                    SetCfgNumber(item, action, bounded);
                }
            }
            return true;
        case MenuItem.ActionKind.MulAddMulCfg:
            if (HasCfg(action))
            {
                SetCfgNumber(item, action, RoundCfg(action, (parameters.GetDouble(-1) * parameters.GetDouble(0) + parameters.GetDouble(1)) * parameters.GetDouble(2)));
            }
            return true;
        case MenuItem.ActionKind.DivCfg:
            if (HasCfg(action) && parameters.GetDouble(0) != 0.0)
            {
                SetCfgNumber(item, action, RoundCfg(action, parameters.GetDouble(-1) / parameters.GetDouble(0)));
            }
            return true;
        case MenuItem.ActionKind.ClearCfg:
            ClearEntries(parameters);
            return true;
        case MenuItem.ActionKind.NamedUsedCfg:
            if (HasCfg(action))
            {
                SetCfgNumber(item, action, ProfileExists(parameters.GetString(0)) ? 1.0 : 0.0);
            }
            return true;
        case MenuItem.ActionKind.Print:
        case MenuItem.ActionKind.SetStringFormat:
            if (HasCfg(action))
            {
                SetCfgString(item, action, FormatNodes(parameters));
            }
            return true;
        case MenuItem.ActionKind.GetStringLang:
            if (HasCfg(action))
            {
                string code = parameters.GetString(0);
                if (parameters.NodeCount > 1)
                {
                    code += parameters.GetInt(1).ToString("00");
                }
                SetCfgString(item, action, Language.GetText(code, true, Mathf.Clamp(parameters.GetInt(2), 0, LocalizedText.LanguageCount - 1)));
            }
            return true;
        case MenuItem.ActionKind.SetLangCfgRt:
            if (HasCfg(action))
            {
                SetCfgString(item, action, GetLocalizedText(parameters.GetString(0), true, false));
            }
            return true;
        case MenuItem.ActionKind.Apply:
            CommitPendingEdits();
            return true;

        //--- Ini files and profiles
        case MenuItem.ActionKind.SaveCfg:
            SaveCfgValues();
            return true;
        case MenuItem.ActionKind.RestoreCfg:
            RestoreCfgValues();
            return true;
        case MenuItem.ActionKind.SaveIni:
            KeyboardInput.SaveKeys(GameUtils.IniConfig);
            if (!GameUtils.IniConfig.Save(null))
            {
                Debug.LogWarningFormat("Warning: can't save '{0}'\n", GameUtils.IniConfig.m_sFilename);
            }
            return true;
        case MenuItem.ActionKind.RestoreIni:
            RestoreIniFromFile();
            return true;
        case MenuItem.ActionKind.MenuSave:
            SaveOpenMenus();
            return true;
        case MenuItem.ActionKind.MenuRestore:
            return !RestoreOpenMenus();
        case MenuItem.ActionKind.SaveIniSection:
        case MenuItem.ActionKind.LoadIniSection:
        case MenuItem.ActionKind.SaveAllIniSectionFromRoot:
        case MenuItem.ActionKind.LoadAllIniSectionFromRoot:
            CopyIniSections(action.Kind, parameters);
            return true;
        case MenuItem.ActionKind.GetIniInfo:
            GetIniInfo(parameters);
            return true;
        case MenuItem.ActionKind.DoNotSaveSection:
        {
            string section = parameters.GetString(0);
            if (parameters.NodeCount <= 1 || GameUtils.IniConfig.GetOrigSection(section, false, false) != null)
            {
                GameUtils.IniConfig.GetAndOverwriteSection(PassThroughKey(section), true, true);
            }
            return true;
        }
        case MenuItem.ActionKind.CycleProfile:
            if (HasCfg(action))
            {
                List<string> profiles = GetProfileNames();
                string next = StepInList(profiles, profiles.FindIndex(name => name.Equals(parameters.GetString(-1), StringComparison.OrdinalIgnoreCase)), item, action, param);
                if (next != null)
                {
                    SetCfgString(item, action, next);
                }
            }
            return true;
        case MenuItem.ActionKind.UpdateProfile:
            UpdateProfile();
            return true;
        case MenuItem.ActionKind.DeleteProfile:
            DeleteProfile(parameters.GetString(0));
            return true;

        //--- Text entry and bindings
        case MenuItem.ActionKind.TextCfg:
        case MenuItem.ActionKind.EditCfg:
        case MenuItem.ActionKind.FilenameCfg:
            if (HasCfg(action))
            {
                BeginTextEdit(item, action);
            }
            return true;
        case MenuItem.ActionKind.KeyCfg:
        case MenuItem.ActionKind.AnyKeyCfg:
        case MenuItem.ActionKind.JoyCfg:
            return !(HasCfg(action) && BeginCapture(item, action, slot, param, mask));
        case MenuItem.ActionKind.SetKeyCfg:
        case MenuItem.ActionKind.SetJoyCfg:
            if (HasCfg(action))
            {
                SetBinding(item, action, parameters.GetString(0), action.Kind == MenuItem.ActionKind.SetJoyCfg);
            }
            return true;
        case MenuItem.ActionKind.SetDefaultShortcuts:
            SetDefaultShortcuts();
            return true;
        case MenuItem.ActionKind.GetShortcutInfo:
            if (HasCfg(action))
            {
                SetCfgString(item, action, GetShortcutText(parameters.GetString(0), parameters.GetInt(1)));
            }
            return true;

        //--- Display and sound
        case MenuItem.ActionKind.UpdateVideo:
            GameSystem.m_pCurrent.ApplyScreenMode(false);
            return true;
        case MenuItem.ActionKind.UpdateDisplay:
            GameSystem.m_pCurrent.ApplyWindowMode();
            return true;
        case MenuItem.ActionKind.UpdateRenderState:
            GameSystem.m_pCurrent.ApplyQualitySettings(false);
            return true;
        case MenuItem.ActionKind.FindBestMode:
            FindBestMode(parameters.GetInt(0) != 0);
            return true;
        case MenuItem.ActionKind.EmitVideoMode:
            EmitVideoMode();
            return true;
        case MenuItem.ActionKind.EmitVideoDevice:
            if (HasCfg(action))
            {
                SetCfgString(item, action, SystemInfo.graphicsDeviceName);
            }
            return true;
        case MenuItem.ActionKind.SlideVideoHertz:
        case MenuItem.ActionKind.SlideVideoSize:
            if (HasCfg(action))
            {
                SlideVideoMode(item, action, param, action.Kind == MenuItem.ActionKind.SlideVideoSize);
            }
            return true;
        case MenuItem.ActionKind.UpdateControllers:
            GameSystem.m_pCurrent.InitInputInterfaces();
            return true;
        case MenuItem.ActionKind.UpdateMouse:
        {
            // As InitializeGame reads them: a sensitivity of 0 or less is 1, the filter is 0..2.
            float sensitivity = parameters.GetFloat(0);
            GameSystem.m_MouseSens = sensitivity <= 0f ? 1f : Mathf.Clamp(sensitivity, 0.001f, 30f);
            GameSystem.m_SmoothMouse = Mathf.Clamp(parameters.GetInt(1), 0, 2);
            return true;
        }
        case MenuItem.ActionKind.UpdateCursor:
            SetCursorState((CursorState)Mathf.Clamp(parameters.GetInt(0), (int)CursorState.Visible, (int)CursorState.Locked), true);
            return true;
        case MenuItem.ActionKind.HideMouseThisFrame:
            Cursor.visible = false;
            if (GameUtils.CoroutineRunner != null)
            {
                GameUtils.StartRoutine(ShowCursorNextFrame());
            }
            return true;
        case MenuItem.ActionKind.RestartSound:
            if (GameSystem.m_pMusicFile == null)
            {
                return true;
            }
            GameSystem.InitSound();
            if (SoundManager.Channels != null && SoundManager.SpeakerModes != null)
            {
                SoundManager.SetSpeakerMode(Mathf.Clamp(GameUtils.IniConfig.GetInt("Audio", "SpeakerMode", SoundManager.CurrentSpeakerMode, true), 0, SoundManager.SpeakerModes.Length - 1), false);
            }
            return true;
        case MenuItem.ActionKind.UpdateFxVolume:
            GameSystem.m_pCurrent.UpdateVolumes();
            return true;
        case MenuItem.ActionKind.UpdateMusicVolume:
            if (SoundManager.Channels != null)
            {
                GameSystem.ApplyMusicVolume();
            }
            return true;
        case MenuItem.ActionKind.PlaySound:
        {
            float volume = parameters.NodeCount > 1 ? parameters.GetFloat(1) : 1f;
            int pan = parameters.GetInt(2);
            if (parameters.HasValue(0))
            {
                GameSystem.PlayFxSound(parameters.GetString(0), -1, null, true, 0, pan, 0, volume);
            }
            else if (parameters.GetInt(0) >= 0 && parameters.GetInt(0) < GameSystem.soundNames.Length)
            {
                GameSystem.PlaySound((SoundId)parameters.GetInt(0), true, 0, pan, 0, volume);
            }
            return true;
        }
        case MenuItem.ActionKind.BuzzSound:
            // Sound 3 of GameSystem.soundNames, "MenuBuzz".
            GameSystem.PlaySound(SoundId.Level03);
            return true;
        case MenuItem.ActionKind.Pause:
            GameSystem.m_pCurrent.SetPaused(!GameSystem.m_Pause);
            IsMenuPaused = GameSystem.m_Pause;
            return true;
        case MenuItem.ActionKind.Render:
            // The rest of the actions runs once the menus have been drawn.
            if (GameUtils.CoroutineRunner == null)
            {
                return true;
            }
            GameUtils.StartRoutine(ResumeAfterRender(item, MenuItem.CurrentAction + 1, slot, param, mask));
            return false;
        case MenuItem.ActionKind.SetColor:
        {
            if (parameters.NodeCount == 0)
            {
                return true;
            }
            // As the item keyword Color: text, outline, then image colour (the text colour if none).
            TextStyle style = item.Display.DefaultState;
            style.TextColor = parameters.NodeAt(0).Value.ToColor();
            if (parameters.NodeCount > 1)
            {
                style.BackgroundColor = parameters.NodeAt(1).Value.ToColor();
            }
            style.ImageColor = parameters.NodeCount > 2 ? parameters.NodeAt(2).Value.ToColor() : style.TextColor;
            return true;
        }
        case MenuItem.ActionKind.SetColorBg:
            if (item.OwnerMenu != null && parameters.NodeCount > 0)
            {
                item.OwnerMenu.BackgroundColor = parameters.NodeAt(0).Value.ToColor();
            }
            return true;
        case MenuItem.ActionKind.SetColorImg:
            // The item's images are drawn with its font's image colour.
            if (parameters.NodeCount > 0)
            {
                item.Display.DefaultState.ImageColor = parameters.NodeAt(0).Value.ToColor();
            }
            return true;
        case MenuItem.ActionKind.SetImage:
        {
            Image image = (parameters.NodeAt(0).Value as FormulaEvaluator.ObjectNode).Payload as Image;
            if (image != null && item.Display.Background != image)
            {
                // The item holds its own reference, released with its images (ClearItem).
                image.Retain();
                if (item.Display.Background != null)
                {
                    item.Display.Background.Release();
                }
                item.Display.Background = image;
            }
            return true;
        }
        case MenuItem.ActionKind.ResetHelpText:
            if (HelpBoxItem != null)
            {
                HelpBoxItem.ClearHover();
            }
            UpdateSelection(true);
            return true;
        case MenuItem.ActionKind.ResetSubmenus:
            ResetSubMenus(item.OwnerMenu ?? FocusMenu);
            return true;
        case MenuItem.ActionKind.ResetTime:
            ResetTimedItems(item.OwnerMenu ?? FocusMenu);
            return true;
        case MenuItem.ActionKind.InstantRepeat:
            LastActionTime = GameUtils.TotalSeconds + parameters.GetDouble(0);
            return true;

        //--- Game and system
        case MenuItem.ActionKind.StartGame:
            return GameSystem.m_pCurrent.ShouldRun(parameters.GetString(0), parameters.NodeCount > 1 ? parameters.GetString(1) : null, true);
        case MenuItem.ActionKind.RestartGame:
            GameSystem.m_pCurrent.Stop(null);
            return GameSystem.m_pCurrent.ShouldRun(null, null, true);
        case MenuItem.ActionKind.StopGame:
            return StopGame(parameters != null && parameters.NodeCount > 0 ? parameters.GetString(0) : null);
        case MenuItem.ActionKind.GiveUp:
            return StopGame("GiveUp");
        case MenuItem.ActionKind.Restart:
            // The game's reset quits; the application is started again from outside.
            if (!GameSystem.m_pCurrent.CanQuit())
            {
                return true;
            }
            GameSystem.m_pCurrent.OnBeforeQuit();
            GameSystem.m_pCurrent.ResetGameState();
            return false;
        case MenuItem.ActionKind.Exit:
            if (!GameSystem.m_pCurrent.CanQuit())
            {
                return true;
            }
            GameSystem.m_pCurrent.OnBeforeQuit();
            Application.Quit();
            return false;
        case MenuItem.ActionKind.UpdateLastHiscore:
        {
            CMenu menu = FindMenu(parameters.GetString(0));
            if (menu == null)
            {
                Debug.LogWarningFormat("Warning: can't find menu '{0}' for 'UpdateLastHiscore'{1}\n", parameters.GetString(0), MenuItem.DescribeMenuState());
            }
            else if (IsOpen(menu))
            {
                CMenu focus = FocusMenu;
                menu.OnEnter(false);
                SetFocusMenu(focus);
            }
            return true;
        }
        case MenuItem.ActionKind.SysOpen:
            SysOpen(action);
            return true;
        case MenuItem.ActionKind.CopyToClipboard:
            GUIUtility.systemCopyBuffer = parameters.GetString(0);
            return true;
        case MenuItem.ActionKind.SetAltLanguage:
        {
            string language = parameters.GetString(0);
            SetLanguage(language.Length > 0 ? language : Language.CurrentLanguage, parameters.GetInt(1), "Text");
            return true;
        }
        case MenuItem.ActionKind.OpenDataPrivacyUrl:
            DataPrivacyHelper.FetchPrivacyUrl();
            return true;
        case MenuItem.ActionKind.UpdateAnalytics:
            DataPrivacyHelper.SetDeviceStatsEnabled(parameters.GetBool(0));
            return true;
        case MenuItem.ActionKind.Encrypt:
        case MenuItem.ActionKind.Decrypt:
            // The code has no cipher for config text: the value is left as it is.
            Debug.LogWarningFormat("Warning: '{0}' is not available; the value is left unchanged{1}\n", action.Kind, MenuItem.DescribeMenuState());
            return true;
        case MenuItem.ActionKind.Break:
            Debug.LogWarningFormat("Break in Action{0} [For Debugging]\n", MenuItem.DescribeMenuState());
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
            return true;
        case MenuItem.ActionKind.Crash:
            GameUtils.Crash();
            return true;

        //--- Registration: the trial stays in force, nothing here can lift it.
        case MenuItem.ActionKind.CheckTrial:
            if (HasCfg(action))
            {
                SetCfgNumber(item, action, GameSystem.m_Trial ? 1.0 : 0.0);
            }
            return true;
        case MenuItem.ActionKind.Register:
            Debug.LogWarningFormat("Registration refused: this copy stays a trial version{0}\n", MenuItem.DescribeMenuState());
            return true;
        case MenuItem.ActionKind.SetCdKey:
            Debug.LogWarningFormat("Key refused: this copy stays a trial version{0}\n", MenuItem.DescribeMenuState());
            return true;

        //--- Network
        case MenuItem.ActionKind.GetNbNetworkProvider:
        case MenuItem.ActionKind.HostSession:
        case MenuItem.ActionKind.CloseSession:
        case MenuItem.ActionKind.GetSessionStatus:
        case MenuItem.ActionKind.GetNbHostedGame:
        case MenuItem.ActionKind.SetNetworkPort:
        case MenuItem.ActionKind.SetNetworkLag:
        case MenuItem.ActionKind.JoinSession:
        case MenuItem.ActionKind.GetPings:
        case MenuItem.ActionKind.GetHostInfo:
        case MenuItem.ActionKind.GetServerList:
        case MenuItem.ActionKind.PingServerList:
        case MenuItem.ActionKind.GetServerInfo:
        case MenuItem.ActionKind.ConnectionTest:
        case MenuItem.ActionKind.BanClient:
        case MenuItem.ActionKind.GiveReputation:
        case MenuItem.ActionKind.SetMaxChatLine:
        case MenuItem.ActionKind.AddChatMessage:
        case MenuItem.ActionKind.CheckNewBuild:
            return RunNetworkAction(item, action, slot, param, mask);

        //--- Not actions to run: an unknown command, or the link of SelectedFromPreviousItem (drawing only).
        case MenuItem.ActionKind.None:
        case MenuItem.ActionKind.SelectedFromPreviousItem:
        case MenuItem.ActionKind.Unused:
            return true;
        }

        Debug.LogWarningFormat("Warning: Action '{0}' is not handled{1}\n", action.Kind, MenuItem.DescribeMenuState());
        return true;
    }

    //------------------------------------------------------------------------
    // Settings
    //------------------------------------------------------------------------

    private static bool HasCfg(MenuItem.ActionEntry action)
    {
        if (action.Parameters == null || action.Parameters.Entry == MenuItem.DefaultEntry)
        {
            Debug.LogWarningFormat("Warning: Action '{0}' has no Cfg{1}\n", action.Kind, MenuItem.DescribeMenuState());
            return false;
        }
        return true;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Before a change of the action's config entry: with !Apply the value it had is kept, so
    /// leaving without Apply puts it back, and the Apply items show.
    /// </summary>
    private static void BeginCfgChange(MenuItem.ActionEntry action)
    {
        ScriptContext parameters = action.Parameters;
        parameters.ResolveVariables();
        if ((action.Flags & MenuItem.ItemFlagBits.Apply) != 0)
        {
            parameters.WarnDelayedAction(action.Kind.ToString());
            KeepPendingEdit(parameters.Entry);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// After a change: with !Update the items of the menu are evaluated again at once (shown,
    /// hidden, selectable), not only at the next draw.
    /// </summary>
    private static void EndCfgChange(MenuItem item, MenuItem.ActionEntry action)
    {
        if ((action.Flags & MenuItem.ItemFlagBits.Update) == 0)
        {
            return;
        }

        CMenu menu = item.OwnerMenu ?? FocusMenu;
        for (int i = 0; menu != null && menu.Items != null && i < menu.ItemCount; i++)
        {
            menu.Items[i].EvaluateActions();
        }
    }

    //------------------------------------------------------------------------
    private static void SetCfgNumber(MenuItem item, MenuItem.ActionEntry action, double value)
    {
        BeginCfgChange(action);
        action.Parameters.SetNumber(value, -1);
        EndCfgChange(item, action);
    }

    //------------------------------------------------------------------------
    private static void SetCfgString(MenuItem item, MenuItem.ActionEntry action, string value)
    {
        BeginCfgChange(action);
        action.Parameters.SetString(value, -1, false);
        EndCfgChange(item, action);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The write of node index: a text node gives text, any other a number.
    /// </summary>
    private static void SetCfgFromNode(MenuItem item, MenuItem.ActionEntry action, int index)
    {
        if (action.Parameters.HasValue(index))
        {
            SetCfgString(item, action, action.Parameters.GetString(index));
        }
        else
        {
            SetCfgNumber(item, action, action.Parameters.GetDouble(index));
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Does the config value equal node index: as text when the node is text, else as numbers
    /// (within 1e-5, as the item's display matches them).
    /// </summary>
    private static bool CfgEquals(ScriptContext parameters, int index)
    {
        if (parameters.HasValue(index))
        {
            return parameters.GetString(-1).Equals(parameters.GetString(index), StringComparison.OrdinalIgnoreCase);
        }
        return Math.Abs(parameters.GetDouble(-1) - parameters.GetDouble(index)) < 1e-5;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// ToggleCfg &lt;cfg&gt; [a b]: b when the value is a, else a (a check button shows "on" at b).
    /// </summary>
    private static void RunToggleCfg(MenuItem item, MenuItem.ActionEntry action)
    {
        if (action.Parameters.NodeCount < 2)
        {
            return;
        }
        SetCfgFromNode(item, action, CfgEquals(action.Parameters, 0) ? 1 : 0);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The way a list or slider moves: the sign of param; a plain activation goes forward, or
    /// back with !Negative. It wraps round with !Cycle (CycleButton), and on a plain activation
    /// of an item without !Negative/!Positive.
    /// </summary>
    private static int GetStep(MenuItem item, MenuItem.ActionEntry action, int param, out bool wrap)
    {
        bool signed = (action.Flags & (MenuItem.ItemFlagBits.CopyValue | MenuItem.ItemFlagBits.CopyDelta)) != 0;
        wrap = (item.ItemFlags & MenuItem.ItemFlagBits.Cycle) != 0 || (param == 0 && !signed);
        if (param != 0)
        {
            return param > 0 ? 1 : -1;
        }
        return (action.Flags & MenuItem.ItemFlagBits.CopyValue) != 0 ? -1 : 1;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The index after current (-1 when the value is not in the list) in a list of count.
    /// </summary>
    private static int StepIndex(int current, int count, int step, bool wrap)
    {
        if (current < 0)
        {
            return step > 0 ? 0 : count - 1;
        }

        int next = current + step;
        if (next >= count)
        {
            next = wrap ? 0 : count - 1;
        }
        else if (next < 0)
        {
            next = wrap ? count - 1 : 0;
        }
        return next;
    }

    //------------------------------------------------------------------------
    private static string StepInList(List<string> list, int current, MenuItem item, MenuItem.ActionEntry action, int param)
    {
        if (list.Count == 0)
        {
            return null;
        }

        bool wrap;
        int step = GetStep(item, action, param, out wrap);
        return list[StepIndex(current, list.Count, step, wrap)];
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SlideCfg &lt;cfg&gt; &lt;min&gt; &lt;max&gt; [nbStep]: moves the value by (max - min) / nbStep, or by
    /// nbStep itself with !AbsDelta (then the range is cut to whole steps, as the slider shows
    /// it); no nbStep is one step over the whole range. A click on the slider's track sets the
    /// value where the mouse is (AnalogInput). The value is put back on the steps first, unless
    /// !NoMod.
    /// </summary>
    private static void RunSlideCfg(MenuItem item, MenuItem.ActionEntry action, int param)
    {
        ScriptContext parameters = action.Parameters;
        double min = parameters.GetDouble(0);
        double max = parameters.GetDouble(1);
        double steps = parameters.GetDouble(2);
        double range = max - min;
        bool absDelta = (action.Flags & MenuItem.ItemFlagBits.IntegerValue) != 0;
        bool snap = (action.Flags & MenuItem.ItemFlagBits.NoMod) == 0;
        double delta = absDelta ? Math.Abs(steps) * Math.Sign(range) : (steps != 0.0 ? range / steps : range);
        if (delta == 0.0)
        {
            delta = range;
        }
        if (absDelta && delta != 0.0)
        {
            range -= range % delta;
            max = min + range;
        }
        double low = Math.Min(min, max);
        double high = Math.Max(min, max);

        double value = parameters.GetDouble(-1);
        double next;
        if (AnalogInput >= 0f && item.SplitDisplays[0] != null)
        {
            next = min + AnalogInput * range;
            if (snap && delta != 0.0)
            {
                next = min + Math.Round((next - min) / delta) * delta;
            }
        }
        else
        {
            bool wrap;
            int step = GetStep(item, action, param, out wrap);
            if (delta == 0.0)
            {
                return;
            }
            next = snap ? min + (Math.Round((value - min) / delta) + step) * delta : value + step * delta;
            const double epsilon = 1e-9;
            if (next > high + epsilon)
            {
                next = (wrap && value >= high - epsilon) ? low : high;
            }
            else if (next < low - epsilon)
            {
                next = (wrap && value <= low + epsilon) ? high : low;
            }
        }
        SetCfgNumber(item, action, Math.Round(Math.Max(low, Math.Min(high, next)), 9));
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// NumberCfg &lt;cfg&gt; n1 n2 ... and ListCfg &lt;cfg&gt; v1 [v2 v3 v4]: the value after (or
    /// before) the current one in the list.
    /// </summary>
    private static void RunListCfg(MenuItem item, MenuItem.ActionEntry action, int param)
    {
        ScriptContext parameters = action.Parameters;
        int count = parameters.NodeCount;
        if (count == 0)
        {
            return;
        }

        int current = -1;
        for (int i = 0; i < count && current < 0; i++)
        {
            if (CfgEquals(parameters, i))
            {
                current = i;
            }
        }

        bool wrap;
        int step = GetStep(item, action, param, out wrap);
        SetCfgFromNode(item, action, StepIndex(current, count, step, wrap));
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// StringCfg &lt;cfg&gt; &lt;count&gt;: the config takes the next of the item's count texts
    /// &lt;Label&gt;01.. of the language file; node 1 keeps the index, which the item shows.
    /// </summary>
    private static void RunStringCfg(MenuItem item, MenuItem.ActionEntry action, int param)
    {
        ScriptContext parameters = action.Parameters;
        int count = parameters.GetInt(0);
        if (count <= 0 || parameters.NodeCount < 2)
        {
            return;
        }

        // The value may have been set elsewhere: the index follows it when it is one of the texts.
        string value = parameters.GetString(-1);
        int current = Mathf.Clamp(parameters.GetInt(1), 0, count - 1);
        for (int i = 0; i < count; i++)
        {
            string text = GetLocalizedText(IndexedLabel(item.Display.Label, i + 1), false, false);
            if (text != null && text.Equals(value, StringComparison.Ordinal))
            {
                current = i;
                break;
            }
        }

        bool wrap;
        int step = GetStep(item, action, param, out wrap);
        int next = StepIndex(current, count, step, wrap);
        parameters.SetNumber(next, 1);
        SetCfgString(item, action, GetLocalizedText(IndexedLabel(item.Display.Label, next + 1), true, false));
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The text code of choice index (from 1) of an item, as the item's display names it: a label
    /// ending in two digits counts from them ("Opt05" and 2 give "Opt07"), else two digits are
    /// added ("Opt" and 2 give "Opt02").
    /// </summary>
    private static string IndexedLabel(string label, int index)
    {
        StringBuilder name = new StringBuilder(label);
        int length = name.Length;
        if (length >= 2 && name[length - 1] >= '0' && name[length - 1] <= '9')
        {
            index += (name[length - 1] - '0') + (name[length - 2] - '0') * 10;
            name.Length -= 2;
        }
        if (index >= 100)
        {
            name.Append((char)('0' + index / 100 % 10));
        }
        name.Append((char)('0' + index / 10 % 10));
        name.Append((char)('0' + index % 10));
        return name.ToString();
    }

    //------------------------------------------------------------------------
    private static double RoundCfg(MenuItem.ActionEntry action, double value)
    {
        if ((action.Flags & MenuItem.ItemFlagBits.Floor) != 0)
        {
            return Math.Floor(value);
        }
        if ((action.Flags & MenuItem.ItemFlagBits.IntegerValue) != 0)
        {
            return Math.Truncate(value);
        }
        return value;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// ClearCfg e1 [.. e5]: each config entry given is emptied: text becomes "", a number 0.
    /// </summary>
    private static void ClearEntries(ScriptContext parameters)
    {
        for (int i = 0; i < parameters.NodeCount; i++)
        {
            FormulaEvaluator.EntryNode node = parameters.NodeAt(i).Value as FormulaEvaluator.EntryNode;
            if (node == null)
            {
                continue;
            }

            ScriptContext entry = node.Entry;
            entry.ResolveVariables();
            if (!entry.Entry.HasValueChanged())
            {
                entry.SetString(string.Empty, -1, false);
            }
            else
            {
                entry.SetNumber(0.0, -1);
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Print/SetStringFormat: node 0 is the format, the others its arguments (text or number).
    /// </summary>
    private static string FormatNodes(ScriptContext parameters)
    {
        string format = parameters.GetString(0);
        object[] args = new object[Math.Max(0, parameters.NodeCount - 1)];
        for (int i = 0; i < args.Length; i++)
        {
            if (parameters.HasValue(i + 1))
            {
                args[i] = parameters.GetString(i + 1);
            }
            else
            {
                args[i] = parameters.GetDouble(i + 1);
            }
        }

        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch (FormatException)
        {
            Debug.LogWarningFormat("Warning: '{0}' is not a format for {1:D} value(s){2}\n", format, args.Length, MenuItem.DescribeMenuState());
            return format;
        }
    }

    //------------------------------------------------------------------------
    // Ini files and profiles
    //------------------------------------------------------------------------

    /// <summary>
    /// SaveCfg: keeps the values of the config (not its internal, unsaved sections).
    /// </summary>
    private static void SaveCfgValues()
    {
        m_SavedCfg.Clear();
        for (IniFile.CSection section = GameUtils.IniConfig.FirstSection(); section != null; section = section.Next as IniFile.CSection)
        {
            if (section.m_Erase)
            {
                continue;
            }

            for (IniFile.CEntry entry = section.m_headEntry; entry != null; entry = entry.Next as IniFile.CEntry)
            {
                IniFile.CEntry saved = new IniFile.CEntry();
                saved.CopyValue(entry);
                m_SavedCfg.Add(new KeyValuePair<IniFile.CEntry, IniFile.CEntry>(entry, saved));
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// RestoreCfg: puts back the values kept by the last SaveCfg. The changes waiting for Apply
    /// are then the restored values.
    /// </summary>
    private static void RestoreCfgValues()
    {
        for (int i = 0; i < m_SavedCfg.Count; i++)
        {
            m_SavedCfg[i].Key.CopyValue(m_SavedCfg[i].Value);
        }
        CommitPendingEdits();
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Copies the values of every entry of source into the config. The config's entries stay the
    /// same objects, so the menus bound to them see the new values.
    /// </summary>
    private static void CopyIniValues(IniFile source)
    {
        for (IniFile.CSection section = source.FirstSection(); section != null; section = section.Next as IniFile.CSection)
        {
            for (IniFile.CEntry entry = section.m_headEntry; entry != null; entry = entry.Next as IniFile.CEntry)
            {
                CopyEntryValue(GameUtils.IniConfig, section.m_key, entry);
            }
        }
    }

    //------------------------------------------------------------------------
    private static void CopyEntryValue(IniFile target, string section, IniFile.CEntry entry)
    {
        if (entry.m_strValue != null)
        {
            target.SetValue(section, entry.m_key, entry.m_strValue);
        }
        else
        {
            target.SetValue(section, entry.m_key, entry.m_dvalue);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// RestoreIni: the config takes the values of its file on disk again (as SaveIni wrote it).
    /// </summary>
    private static void RestoreIniFromFile()
    {
        IniFile saved = new IniFile(GameUtils.IniConfig.m_sFilename, true, false);
        if (!saved.Good())
        {
            return;
        }

        CopyIniValues(saved);
        CommitPendingEdits();
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// MenuSave: keeps the open menus, up to the five on top, in GameSystem.m_BufferedMenu
    /// (the lowest first).
    /// </summary>
    private static void SaveOpenMenus()
    {
        List<CMenu> open = new List<CMenu>();
        for (CMenu menu = ActiveMenu; menu != null && open.Count < GameSystem.m_BufferedMenu.Length; menu = menu.Next as CMenu)
        {
            open.Add(menu);
        }

        for (int i = 0; i < GameSystem.m_BufferedMenu.Length; i++)
        {
            GameSystem.m_BufferedMenu[i] = i < open.Count ? open[open.Count - 1 - i] : null;
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// MenuRestore: opens again the menus kept by MenuSave, in their order. True when menus were
    /// opened.
    /// </summary>
    private static bool RestoreOpenMenus()
    {
        bool restored = false;
        for (int i = 0; i < GameSystem.m_BufferedMenu.Length; i++)
        {
            CMenu menu = GameSystem.m_BufferedMenu[i];
            GameSystem.m_BufferedMenu[i] = null;
            if (menu != null && Menus.Contains(menu))
            {
                SwitchToMenu(menu, MenuOpenFlags.DefaultFlags);
                restored = true;
            }
        }
        return restored;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SaveIniSection/LoadIniSection &lt;section&gt; [file] [fileSection] copy a section of the
    /// config to or from a section of another ini file; the ...AllIniSectionFromRoot forms copy
    /// every section whose name starts with &lt;section&gt; (the root), the root being replaced by
    /// [fileSection] in the file. The file is, when not given, &lt;section&gt;.ini in the profile
    /// folder.
    /// </summary>
    private static void CopyIniSections(MenuItem.ActionKind kind, ScriptContext parameters)
    {
        string root = parameters.GetString(0);
        if (root.Length == 0)
        {
            return;
        }

        string fileName = parameters.NodeCount > 1 ? parameters.GetString(1) : string.Empty;
        if (fileName.Length == 0)
        {
            fileName = GameSystem.GetProfilePath(root + ".ini");
        }
        string fileRoot = parameters.NodeCount > 2 ? parameters.GetString(2) : string.Empty;
        if (fileRoot.Length == 0)
        {
            fileRoot = root;
        }

        bool save = kind == MenuItem.ActionKind.SaveIniSection || kind == MenuItem.ActionKind.SaveAllIniSectionFromRoot;
        bool all = kind == MenuItem.ActionKind.SaveAllIniSectionFromRoot || kind == MenuItem.ActionKind.LoadAllIniSectionFromRoot;
        IniFile file = new IniFile(fileName, !save, false);
        if (!save && !file.Good())
        {
            return;
        }

        IniFile source = save ? GameUtils.IniConfig : file;
        IniFile target = save ? file : GameUtils.IniConfig;
        string sourceRoot = save ? root : fileRoot;
        string targetRoot = save ? fileRoot : root;
        int copied = 0;
        for (IniFile.CSection section = source.FirstSection(); section != null; section = section.Next as IniFile.CSection)
        {
            bool match = all ? section.m_key.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) : section.m_key.Equals(sourceRoot, StringComparison.OrdinalIgnoreCase);
            if (!match)
            {
                continue;
            }

            string targetSection = targetRoot + section.m_key.Substring(sourceRoot.Length);
            for (IniFile.CEntry entry = section.m_headEntry; entry != null; entry = entry.Next as IniFile.CEntry)
            {
                CopyEntryValue(target, targetSection, entry);
            }
            copied++;
        }

        if (copied == 0)
        {
            Debug.LogWarningFormat("Warning: no section '{0}' in '{1}'{2}\n", sourceRoot, save ? GameUtils.IniConfig.m_sFilename : fileName, MenuItem.DescribeMenuState());
        }
        else if (save && !file.Save(null))
        {
            Debug.LogWarningFormat("Warning: can't save '{0}'\n", fileName);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// GetIniInfo &lt;mask&gt; &lt;path&gt; &lt;section&gt; &lt;nbSlot&gt;: lists the ini files matching the mask
    /// ("Profiles/*.ini") into the config section: Count, then for each slot FileNN (the name
    /// without extension) and InfoNN (the value at path, "Section.Key", in that file).
    /// </summary>
    private static void GetIniInfo(ScriptContext parameters)
    {
        string mask = parameters.GetString(0);
        string path = parameters.GetString(1);
        string section = parameters.GetString(2);
        int slots = parameters.GetInt(3);
        if (section.Length == 0)
        {
            return;
        }

        int split = mask.LastIndexOf('/');
        string folder = split >= 0 ? mask.Substring(0, split) : ".";
        string filter = split >= 0 ? mask.Substring(split + 1) : mask;
        string[] files = ModFile.FindFiles(folder, filter.Length > 0 ? filter : "*.ini", true, false, false, false);
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        int count = Math.Min(files.Length, slots);
        GameUtils.IniConfig.SetValue(section, "Count", count);
        for (int i = 0; i < slots; i++)
        {
            string key = i.ToString("00");
            string info = string.Empty;
            if (i < count && path.Length > 0)
            {
                info = new IniFile(files[i], false, false).GetText(path);
            }
            GameUtils.IniConfig.SetValue(section, "File" + key, i < count ? ModFile.EnsureExtension(ModFile.GetFileNameOnly(files[i]), string.Empty) : string.Empty);
            GameUtils.IniConfig.SetValue(section, "Info" + key, info ?? string.Empty);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The profiles: Default, then the Profiles/*.ini of the persistent folder, by name.
    /// </summary>
    private static List<string> GetProfileNames()
    {
        List<string> names = new List<string>();
        names.Add(DefaultProfile);
        string[] files = ModFile.FindFiles(ProfileFolder, "*.ini", true, false, true, true);
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < files.Length; i++)
        {
            if (files[i].Length > 0 && names.FindIndex(name => name.Equals(files[i], StringComparison.OrdinalIgnoreCase)) < 0)
            {
                names.Add(files[i]);
            }
        }
        return names;
    }

    //------------------------------------------------------------------------
    private static bool ProfileExists(string name)
    {
        return name.Length > 0 && GetProfileNames().FindIndex(profile => profile.Equals(name, StringComparison.OrdinalIgnoreCase)) >= 0;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// UpdateProfile: makes the profile named in [Game] Profile the current one, as LoadSettings
    /// does at start. The settings are saved to the file of the profile left, and the start-up
    /// file names the new profile; the config takes the values of the new profile's file (when
    /// it exists) and is saved to it from now on.
    /// </summary>
    private static void UpdateProfile()
    {
        IniFile config = GameUtils.IniConfig;
        string name = ModFile.SanitizeFileName(config.GetString("Game", "Profile", DefaultProfile));
        if (name.Length == 0)
        {
            name = DefaultProfile;
        }

        string startUpIni = GameSystem.m_pIniDft ?? GameSystem.m_DefaultIni;
        string profile = ModFile.GetPersistentDataPath() + ProfileFolder + "/" + name;
        bool isDefault = name.Equals(DefaultProfile, StringComparison.OrdinalIgnoreCase);
        string iniPath = isDefault ? startUpIni : profile + ".ini";
        if (iniPath.Equals(config.m_sFilename, StringComparison.OrdinalIgnoreCase))
        {
            GameSystem.m_Profile = profile;
            return;
        }

        KeyboardInput.SaveKeys(config);
        config.Save(null);
        ModFile.EnsureDirectory(ModFile.GetPersistentDataPath() + ProfileFolder);
        if (!config.m_sFilename.Equals(startUpIni, StringComparison.OrdinalIgnoreCase))
        {
            IniFile startUp = GameSystem.CreateIni(startUpIni);
            startUp.SetValue("Game", "Profile", name);
            startUp.Save(null);
        }

        if (ModFile.FileExists(iniPath, true))
        {
            CopyIniValues(new IniFile(iniPath, true, false));
            Debug.LogFormat("\tLoading {0}\n", profile);
        }
        config.m_sFilename = iniPath;
        GameSystem.m_Profile = profile;
        config.SetValue("Game", "Profile", name);
        config.SetValue("Intern", "UserFolder", profile);
        CommitPendingEdits();
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// DeleteProfile &lt;name&gt;: deletes Profiles/&lt;name&gt;.ini and its folder. The Default
    /// profile and the current one are kept.
    /// </summary>
    private static void DeleteProfile(string name)
    {
        if (name.Length == 0 || name.Equals(DefaultProfile, StringComparison.OrdinalIgnoreCase) || name.Equals(ModFile.GetFileNameOnly(GameSystem.m_Profile ?? string.Empty), StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarningFormat("Warning: the profile '{0}' can't be deleted{1}\n", name, MenuItem.DescribeMenuState());
            return;
        }

        string profile = ModFile.GetPersistentDataPath() + ProfileFolder + "/" + ModFile.SanitizeFileName(name);
        if (File.Exists(profile + ".ini"))
        {
            ModFile.DeleteFile(profile + ".ini");
        }
        if (Directory.Exists(profile))
        {
            ModFile.DeleteDirectory(profile, true);
        }
    }

    //------------------------------------------------------------------------
    // Bindings
    //------------------------------------------------------------------------

    /// <summary>
    /// Binds the value to the action's entry. In an input section, the other buttons bound to the
    /// same value take the entry's former value (GameSystem.SetKeyBinding/SetBindingValue); an
    /// unset entry ("0") had the default of the game's key or joystick table.
    /// </summary>
    private static void SetBinding(MenuItem item, MenuItem.ActionEntry action, string value, bool joystick)
    {
        ScriptContext parameters = action.Parameters;
        parameters.ResolveVariables();
        IniFile.CEntry entry = parameters.Entry;
        string previous = parameters.GetString(-1);
        string[] table = joystick ? GameSystem.m_pJoyIniString : GameSystem.m_pKeyIniString;
        for (int i = 0; (previous.Length == 0 || previous == "0") && i + 1 < table.Length; i += 2)
        {
            if (table[i].Equals(entry.m_key, StringComparison.OrdinalIgnoreCase))
            {
                previous = table[i + 1];
            }
        }
        if (entry.m_section != null && !previous.Equals(value, StringComparison.OrdinalIgnoreCase))
        {
            if (joystick)
            {
                GameSystem.SetBindingValue(entry.m_section.m_key, entry.m_key, value, previous, null, false);
            }
            else
            {
                GameSystem.SetKeyBinding(entry.m_section.m_key, entry.m_key, value, previous, false);
            }
        }
        SetCfgString(item, action, value);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SetDefaultShortcuts: the keyboard sections take the game's default keys again.
    /// </summary>
    private static void SetDefaultShortcuts()
    {
        string[] keys = GameSystem.m_pKeyIniString;
        for (int slot = (int)InputInterfaceId.Step01; slot <= (int)InputInterfaceId.Step02; slot++)
        {
            string section = GameSystem.GetInputSection((InputInterfaceId)slot);
            for (int i = 0; i + 1 < keys.Length; i += 2)
            {
                GameUtils.IniConfig.SetValue(section, keys[i], keys[i + 1]);
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// GetShortcutInfo &lt;cfg&gt; &lt;button&gt; &lt;input&gt;: the text of what the button is bound
    /// to on the input slot (1 and 2 the keyboards, 3.. the joysticks).
    /// </summary>
    private static string GetShortcutText(string button, int input)
    {
        InputInterfaceId slot = (InputInterfaceId)Mathf.Clamp(input, (int)InputInterfaceId.Step01, GameSystem.es_MaxAttachedInterface - 1);
        bool joystick = slot >= InputInterfaceId.Step03;
        string[] table = joystick ? GameSystem.m_pJoyIniString : GameSystem.m_pKeyIniString;
        string binding = string.Empty;
        for (int i = 0; i + 1 < table.Length; i += 2)
        {
            if (table[i].Equals(button, StringComparison.OrdinalIgnoreCase))
            {
                binding = table[i + 1];
                break;
            }
        }
        binding = GameUtils.IniConfig.GetString(GameSystem.GetInputSection(slot), button, binding);
        if (joystick)
        {
            return MenuEntry.GetBindingDisplayName(binding, GameSystem.m_pAttachedInput[(int)slot] != null ? (int)slot - (int)InputInterfaceId.Step03 : -1);
        }
        return KeyboardInput.FormatKeyName(binding, 0);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// KeyCfg/AnyKeyCfg/JoyCfg &lt;cfg&gt; [count] [prompt]: waits for up to count keys (or joystick
    /// buttons and stick directions) pressed together, then binds them, joined by '+'. The item
    /// shows the prompt meanwhile and the menu takes no input. Escape gives up (except for
    /// AnyKeyCfg, which takes any key); KeyCfg refuses GameSystem.m_pKeyForbidList. The actions
    /// after it run once the input is bound.
    /// </summary>
    private static bool BeginCapture(MenuItem item, MenuItem.ActionEntry action, ItemSlot slot, int param, MenuItem.ItemFlagBits mask)
    {
        if (GameUtils.CoroutineRunner == null)
        {
            Debug.LogWarningFormat("Warning: no input to capture for '{0}'{1}\n", action.Kind, MenuItem.DescribeMenuState());
            return false;
        }
        if (m_CaptureAction != null)
        {
            EndCapture(false);
        }

        ScriptContext parameters = action.Parameters;
        parameters.ResolveVariables();
        m_CaptureItem = item;
        m_CaptureAction = action;
        m_CaptureNext = MenuItem.CurrentAction + 1;
        m_CaptureSlot = slot;
        m_CaptureParam = param;
        m_CaptureMask = mask;
        m_CaptureCount = Math.Max(1, parameters.GetInt(0));
        m_CaptureJoystick = -1;
        if (action.Kind == MenuItem.ActionKind.JoyCfg && parameters.Entry.m_section != null)
        {
            // As the item shows it: "JoyN1" is the first joystick.
            string section = parameters.Entry.m_section.m_key;
            if (section.Length > GameSystem.es_JoystickSection.Length)
            {
                m_CaptureJoystick = section[GameSystem.es_JoystickSection.Length] - '1';
            }
        }
        m_CaptureInputs.Clear();

        // What is held now (the key that started the capture) counts once released and pressed again.
        ReadCaptureInputs();
        m_CaptureIgnored.Clear();
        m_CaptureIgnored.UnionWith(m_CaptureActive);

        m_CaptureSavedText = item.Display.TextSource;
        m_CaptureSavedCache = item.Display.CachedText;
        FormulaEvaluator.TextNode prompt = parameters.NodeCount > 1 ? parameters.NodeAt(1).Value as FormulaEvaluator.TextNode : null;
        if (prompt != null)
        {
            item.Display.TextSource = GetTranslation(prompt.Key, true);
            item.Display.CachedText = null;
        }

        LastActionTime = double.MaxValue;
        GameUtils.StartRoutine(CaptureRoutine());
        return true;
    }

    //------------------------------------------------------------------------
    private static IEnumerator CaptureRoutine()
    {
        while (m_CaptureAction != null)
        {
            yield return null;
            if (m_CaptureAction == null)
            {
                yield break;
            }
            if (ActiveMenu == null)
            {
                EndCapture(false);
                yield break;
            }
            PollCapture();
        }
    }

    //------------------------------------------------------------------------
    private static void PollCapture()
    {
        ReadCaptureInputs();
        m_CaptureIgnored.IntersectWith(m_CaptureActive);
        foreach (string input in m_CaptureActive)
        {
            if (m_CaptureIgnored.Contains(input) || m_CaptureInputs.Contains(input))
            {
                continue;
            }
            if (input == "Escape" && m_CaptureAction.Kind != MenuItem.ActionKind.AnyKeyCfg)
            {
                EndCapture(false);
                return;
            }
            if (m_CaptureInputs.Count < m_CaptureCount)
            {
                m_CaptureInputs.Add(input);
            }
        }

        if (m_CaptureInputs.Count == 0)
        {
            return;
        }

        // Done once count inputs are taken, or once the ones taken are all released.
        bool held = false;
        for (int i = 0; i < m_CaptureInputs.Count; i++)
        {
            held |= m_CaptureActive.Contains(m_CaptureInputs[i]);
        }
        if (m_CaptureInputs.Count >= m_CaptureCount || !held)
        {
            EndCapture(true);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// The inputs held or pressed this frame, by binding name: key names for KeyCfg/AnyKeyCfg,
    /// "Button n" and "AnalogAxeNeg/Pos n" (from 1) of the joystick for JoyCfg, and Escape.
    /// </summary>
    private static void ReadCaptureInputs()
    {
        m_CaptureActive.Clear();
        bool joystick = m_CaptureAction.Kind == MenuItem.ActionKind.JoyCfg;
        bool anyKey = m_CaptureAction.Kind == MenuItem.ActionKind.AnyKeyCfg;
        foreach (KeyValuePair<KeyCode, string> key in KeyboardInput.KeyCodeToName)
        {
            if (key.Key == KeyCode.None || !(Input.GetKey(key.Key) || Input.GetKeyDown(key.Key)))
            {
                continue;
            }
            if (key.Key == KeyCode.Escape)
            {
                m_CaptureActive.Add(key.Value);
            }
            else if (!joystick && (anyKey || (key.Key < KeyCode.Mouse0 && !IsForbiddenKey(key.Value))))
            {
                m_CaptureActive.Add(key.Value);
            }
        }

        if (!joystick || GameSystem.m_pAttachedInput == null)
        {
            return;
        }

        for (int slot = (int)InputInterfaceId.Step03; slot < GameSystem.m_pAttachedInput.Length; slot++)
        {
            CTooInterface input = GameSystem.m_pAttachedInput[slot];
            if (input == null || (m_CaptureJoystick >= 0 && slot - (int)InputInterfaceId.Step03 != m_CaptureJoystick))
            {
                continue;
            }

            for (int i = 0; input.ButtonValues != null && i < input.ButtonValues.Length; i++)
            {
                if (input.ButtonValues[i])
                {
                    m_CaptureActive.Add("Button " + (i + 1));
                }
            }
            for (int i = 0; input.AxisValues != null && i < input.AxisValues.Length; i++)
            {
                float value = input.AxisValues[i];
                if (Mathf.Abs(value) >= CaptureAxisThreshold)
                {
                    m_CaptureActive.Add((value < 0f ? "AnalogAxeNeg " : "AnalogAxePos ") + (i + 1));
                }
            }
        }
    }

    //------------------------------------------------------------------------
    private static bool IsForbiddenKey(string name)
    {
        string[] forbidden = GameSystem.m_pKeyForbidList;
        for (int i = 0; forbidden != null && i < forbidden.Length; i++)
        {
            if (name.Equals(forbidden[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Ends the capture: with bound, the inputs taken are bound and the item's next actions run.
    /// </summary>
    private static void EndCapture(bool bound)
    {
        MenuItem item = m_CaptureItem;
        MenuItem.ActionEntry action = m_CaptureAction;
        string value = string.Join("+", m_CaptureInputs);
        m_CaptureItem = null;
        m_CaptureAction = null;
        m_CaptureInputs.Clear();
        item.Display.TextSource = m_CaptureSavedText;
        item.Display.CachedText = m_CaptureSavedCache;
        LastActionTime = GameUtils.TotalSeconds + CaptureInputDelay;
        if (!bound || ActiveMenu == null)
        {
            return;
        }

        SetBinding(item, action, value, action.Kind == MenuItem.ActionKind.JoyCfg);
        SetFocusMenu(item.OwnerMenu ?? ActiveMenu);
        ProcessItems(item, m_CaptureSlot, m_CaptureParam, m_CaptureMask, null, m_CaptureNext);
    }

    //------------------------------------------------------------------------
    // Display
    //------------------------------------------------------------------------

    /// <summary>
    /// FindBestMode [apply]: [Display] takes the largest screen mode, at its highest rate; with
    /// apply, the screen is set to it at once.
    /// </summary>
    private static void FindBestMode(bool apply)
    {
        Resolution[] modes = Screen.resolutions;
        if (modes == null || modes.Length == 0)
        {
            return;
        }

        Resolution best = modes[0];
        for (int i = 1; i < modes.Length; i++)
        {
            long area = (long)modes[i].width * modes[i].height;
            long bestArea = (long)best.width * best.height;
            if (area > bestArea || (area == bestArea && modes[i].refreshRate > best.refreshRate))
            {
                best = modes[i];
            }
        }

        GameUtils.IniConfig.SetValue("Display", "Width", best.width);
        GameUtils.IniConfig.SetValue("Display", "Height", best.height);
        GameUtils.IniConfig.SetValue("Display", "RefreshRate", best.refreshRate);
        if (apply)
        {
            GameSystem.m_pCurrent.ApplyScreenMode(false);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// EmitVideoMode: [Display] takes the mode the screen is in (as InitializeGame writes it).
    /// </summary>
    private static void EmitVideoMode()
    {
        GameUtils.IniConfig.SetValue("Display", "Width", Screen.width);
        GameUtils.IniConfig.SetValue("Display", "Height", Screen.height);
        GameUtils.IniConfig.SetValue("Display", "RefreshRate", Screen.currentResolution.refreshRate);
        GameUtils.IniConfig.SetValue("Display", "Window", Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen ? 0 : Screen.fullScreenMode == FullScreenMode.Windowed ? 1 : 2);
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SlideVideoSize &lt;cfg&gt;: the next screen size ("1920x1080" in the config, [Display] Width
    /// and Height); SlideVideoHertz &lt;cfg&gt;: the next refresh rate of the size in [Display]
    /// (the config and [Display] RefreshRate). ApplyScreenMode (UpdateVideo) sets them.
    /// </summary>
    private static void SlideVideoMode(MenuItem item, MenuItem.ActionEntry action, int param, bool size)
    {
        Resolution[] modes = Screen.resolutions;
        IniFile config = GameUtils.IniConfig;
        int width = config.GetInt("Display", "Width", Screen.width, true);
        int height = config.GetInt("Display", "Height", Screen.height, true);
        List<string> choices = new List<string>();
        List<long> keys = new List<long>();
        for (int i = 0; modes != null && i < modes.Length; i++)
        {
            long key = size ? (long)modes[i].width * modes[i].height * 100000L + modes[i].width : modes[i].refreshRate;
            string text = size ? modes[i].width + "x" + modes[i].height : modes[i].refreshRate.ToString();
            if ((size || (modes[i].width == width && modes[i].height == height)) && !choices.Contains(text))
            {
                int at = keys.BinarySearch(key);
                at = at < 0 ? ~at : at;
                keys.Insert(at, key);
                choices.Insert(at, text);
            }
        }

        string current = size ? width + "x" + height : config.GetInt("Display", "RefreshRate", Screen.currentResolution.refreshRate, true).ToString();
        string next = StepInList(choices, choices.IndexOf(current), item, action, param);
        if (next == null)
        {
            return;
        }

        if (size)
        {
            SetCfgString(item, action, next);
            string[] parts = next.Split('x');
            config.SetValue("Display", "Width", int.Parse(parts[0], CultureInfo.InvariantCulture));
            config.SetValue("Display", "Height", int.Parse(parts[1], CultureInfo.InvariantCulture));
        }
        else
        {
            SetCfgNumber(item, action, int.Parse(next, CultureInfo.InvariantCulture));
            config.SetValue("Display", "RefreshRate", int.Parse(next, CultureInfo.InvariantCulture));
        }
    }

    //------------------------------------------------------------------------
    private static IEnumerator ShowCursorNextFrame()
    {
        yield return null;
        SetCursorState(CursorMode, true);
    }

    //------------------------------------------------------------------------
    private static IEnumerator ResumeAfterRender(MenuItem item, int nextAction, ItemSlot slot, int param, MenuItem.ItemFlagBits mask)
    {
        yield return new WaitForEndOfFrame();
        if (ActiveMenu != null)
        {
            SetFocusMenu(item.OwnerMenu ?? ActiveMenu);
            ProcessItems(item, slot, param, mask, null, nextAction);
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// ResetSubmenus: the sub-menus of the menu are entered again at their next draw.
    /// </summary>
    private static void ResetSubMenus(CMenu menu)
    {
        for (int i = 0; menu != null && menu.Items != null && i < menu.ItemCount; i++)
        {
            MenuItem item = menu.Items[i];
            if (item.ButtonType == MenuItem.ButtonKind.SubMenuButton)
            {
                item.ActionList.SetNumber(0.0, 3);
            }
        }
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// ResetTime: the timed (Life) items of the menu show again for their whole life.
    /// </summary>
    private static void ResetTimedItems(CMenu menu)
    {
        LifeStartTime = GameUtils.GameTime;
        for (int i = 0; menu != null && menu.Items != null && i < menu.ItemCount; i++)
        {
            MenuItem item = menu.Items[i];
            if ((item.ItemFlags & MenuItem.ItemFlagBits.Timed) != 0)
            {
                item.ItemFlags &= ~MenuItem.ItemFlagBits.Hidden;
                item.EvaluateActions();
            }
        }
    }

    //------------------------------------------------------------------------
    // Game and system
    //------------------------------------------------------------------------

    /// <summary>
    /// StopGame [p]/GiveUp: the game's Stop hook; when it leaves the end to the menus (true), the
    /// game is resumed and the main menu is the only one open.
    /// </summary>
    private static bool StopGame(string reason)
    {
        if (!GameSystem.m_pCurrent.Stop(reason))
        {
            return true;
        }

        if (GameSystem.m_Pause)
        {
            GameSystem.m_pCurrent.SetPaused(false);
            IsMenuPaused = false;
        }
        CloseAllMenus();
        CMenu main = FindMenu(MainMenuName);
        if (main != null)
        {
            SwitchToMenu(main, MenuOpenFlags.DefaultFlags);
        }
        return false;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// SysOpen/SysOpenLang &lt;path...&gt;: opens the file or address (GameUtils.OpenPath); its
    /// parts are joined by spaces. SysOpenLang takes the text of the language code it names.
    /// </summary>
    private static void SysOpen(MenuItem.ActionEntry action)
    {
        ScriptContext parameters = action.Parameters;
        if (parameters.NodeCount == 0)
        {
            return;
        }

        string[] parts = new string[parameters.NodeCount];
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = parameters.GetString(i);
        }
        string path = string.Join(" ", parts);
        if ((action.Flags & MenuItem.ItemFlagBits.IntegerValue) != 0)
        {
            path = GetLocalizedText(path, true, false);
        }
        GameUtils.OpenPath(path, true);
    }

    //------------------------------------------------------------------------
    // Network actions
    //------------------------------------------------------------------------

    /// <summary>
    /// Runs one network action. A result known at once is written into the entry here; a later one
    /// is written by NetworkHost into the entry it was given as a display (the host count of a
    /// query, the server list count, the connection test, the reputation) or by the callbacks
    /// below (hosting, joining). Nothing runs while the network is off (refused to a modded trial).
    /// Returns false to stop the remaining actions.
    /// </summary>
    static bool RunNetworkAction(MenuItem item, MenuItem.ActionEntry action, ItemSlot slot, int param, MenuItem.ItemFlagBits mask)
    {
        if (NetworkSession.Manager == null)
        {
            return true;
        }

        ScriptContext parameters = action.Parameters;
        switch (action.Kind)
        {
        case MenuItem.ActionKind.GetNbNetworkProvider:
            parameters.SetNumber(NetworkHost.EnsureNetworkInterfaces(), -1);
            break;
        case MenuItem.ActionKind.HostSession:
            // HostSession <cfg> <name> <unlisted> <localOnly> <maxPing> ...: 1 once hosting (a listed session once registered), else 0.
            NetworkHost.StartHosting(parameters.GetString(0), parameters.GetBool(1), parameters.GetBool(2), parameters.GetInt(3), OnHostSessionResult, parameters);
            break;
        case MenuItem.ActionKind.CloseSession:
            NetworkHost.CloseSession();
            break;
        case MenuItem.ActionKind.GetSessionStatus:
            parameters.SetNumber((double)NetworkHost.GetStatus(), -1);
            break;
        case MenuItem.ActionKind.GetNbHostedGame:
            // GetNbHostedGame <cfg> <address> <port> <nameEntry>: queries address:port (an empty address broadcasts on the
            // LAN); the entry counts the hosts that answer, their names go to nameEntry and the entries numbered after it.
            parameters.SetNumber(0.0, -1);
            NetworkHost.ConnectToHost(parameters.GetString(0) + ":" + parameters.GetInt(1), parameters.GetInt(1), -1, true, parameters, GetEntry(GetEntryNode(parameters, 2)));
            break;
        case MenuItem.ActionKind.SetNetworkPort:
            NetworkHost.DefaultPort = parameters.GetInt(0);
            break;
        case MenuItem.ActionKind.SetNetworkLag:
            NetworkHost.SendDelayUpdate(parameters.GetInt(0));
            break;
        case MenuItem.ActionKind.JoinSession:
            // JoinSession <cfg> <hostIndex>: 1 once connected, 0 when the connection failed.
            NetworkHost.StartHostConnect(parameters.GetInt(0), OnJoinSessionResult, parameters);
            break;
        case MenuItem.ActionKind.GetPings:
            NetworkHost.RefreshPingDisplay(action);
            break;
        case MenuItem.ActionKind.GetHostInfo:
            NetworkHost.ShowHostInfo(action);
            break;
        case MenuItem.ActionKind.GetServerList:
            NetworkHost.StartServerList(parameters, parameters.GetBool(0), null);
            break;
        case MenuItem.ActionKind.PingServerList:
            NetworkHost.StartHostJoin(parameters, parameters.GetInt(0), parameters.GetBool(1));
            break;
        case MenuItem.ActionKind.GetServerInfo:
            NetworkHost.SaveHostInfo(parameters.GetInt(0), parameters.GetString(1), parameters.GetBool(2));
            break;
        case MenuItem.ActionKind.ConnectionTest:
            NetworkHost.ConnectionTest(parameters, GetEntryNode(parameters, 0), parameters.GetString(1), parameters.GetInt(2), parameters.GetString(3));
            break;
        case MenuItem.ActionKind.BanClient:
            NetworkHost.CollectPeerHosts();
            break;
        case MenuItem.ActionKind.GiveReputation:
            NetworkHost.StartReputationUpdate(parameters, parameters.GetInt(0), -1, false);
            break;
        case MenuItem.ActionKind.SetMaxChatLine:
            NetworkHost.ChatLineCount = parameters.GetInt(0);
            break;
        case MenuItem.ActionKind.AddChatMessage:
            // Run each frame (OnRender) while the chat is open: it edits the line in the item ChatTyping of the menu HudChat
            // and sends it once validated. An edit ended without a line (Escape) ends the chat and leaves its menu.
            bool ended = EditFinished && string.IsNullOrEmpty(EditText);
            NetworkHost.SetChatTyping(true);
            if (ended)
            {
                NetworkHost.SetChatTyping(false);
                MenuBack();
                return false;
            }
            break;
        case MenuItem.ActionKind.CheckNewBuild:
            // 1 when a host found on the network runs a later build than this one.
            bool newer = false;
            for (int i = 0; i < NetworkHost.HostSlotCount; i++)
            {
                newer |= NetworkHost.HostSlots[i].Info.GameBuild > GameSystem.m_GameBuild;
            }
            parameters.SetBool(newer, -1);
            break;
        }
        return true;
    }

    //------------------------------------------------------------------------
    private static void OnHostSessionResult(bool success, object state)
    {
        (state as ScriptContext).SetBool(success, -1);
    }

    //------------------------------------------------------------------------
    private static void OnJoinSessionResult(bool success, object connection, object state)
    {
        (state as ScriptContext).SetBool(success, -1);
    }

    //------------------------------------------------------------------------
    private static FormulaEvaluator.EntryNode GetEntryNode(ScriptContext parameters, int index)
    {
        return index < parameters.NodeCount ? parameters.NodeAt(index).Value as FormulaEvaluator.EntryNode : null;
    }

    //------------------------------------------------------------------------
    private static IniFile.CEntry GetEntry(FormulaEvaluator.EntryNode node)
    {
        return node != null ? node.Entry.Entry : null;
    }
}
