using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The actions an item runs that are not menu flow: settings changed in the ini, ini files and
/// profiles, text entry and key bindings, display and sound, the game and the system.
/// </summary>
public partial class MenuManager
{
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
    private static FrameStatus m_CaptureSlot;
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
    static bool RunAction(MenuItem item, MenuItem.ActionEntry action, FrameStatus slot, int param, MenuItem.ItemFlagBits mask)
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
                GameSystem.PlaySound((StickPosition)parameters.GetInt(0), true, 0, pan, 0, volume);
            }
            return true;
        }
        case MenuItem.ActionKind.BuzzSound:
            // Sound 3 of GameSystem.soundNames, "MenuBuzz".
            GameSystem.PlaySound(StickPosition.Level03);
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
            // As the item keyword Color: text, outline, then shadow (the text colour if none).
            TextStyle style = item.Display.DefaultState;
            style.TextColor = parameters.NodeAt(0).Value.ToColor();
            if (parameters.NodeCount > 1)
            {
                style.idx = parameters.NodeAt(1).Value.ToColor();
            }
            style.ShadowColor = parameters.NodeCount > 2 ? parameters.NodeAt(2).Value.ToColor() : style.TextColor;
            return true;
        }
        case MenuItem.ActionKind.SetColorBg:
            if (item.OwnerMenu != null && parameters.NodeCount > 0)
            {
                item.OwnerMenu.BackgroundColor = parameters.NodeAt(0).Value.ToColor();
            }
            return true;
        case MenuItem.ActionKind.SetColorImg:
            // The item's images are drawn with its font's shadow colour.
            if (parameters.NodeCount > 0)
            {
                item.Display.DefaultState.ShadowColor = parameters.NodeAt(0).Value.ToColor();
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
            if (OverlayItem != null)
            {
                OverlayItem.ClearHover();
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
        for (int slot = (int)ControllerAxisId.Step01; slot <= (int)ControllerAxisId.Step02; slot++)
        {
            string section = GameSystem.GetInputSection((ControllerAxisId)slot);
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
        ControllerAxisId slot = (ControllerAxisId)Mathf.Clamp(input, (int)ControllerAxisId.Step01, GameSystem.es_MaxAttachedInterface - 1);
        bool joystick = slot >= ControllerAxisId.Step03;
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
            return MenuEntry.GetBindingDisplayName(binding, GameSystem.m_pAttachedInput[(int)slot] != null ? (int)slot - (int)ControllerAxisId.Step03 : -1);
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
    private static bool BeginCapture(MenuItem item, MenuItem.ActionEntry action, FrameStatus slot, int param, MenuItem.ItemFlagBits mask)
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

        for (int slot = (int)ControllerAxisId.Step03; slot < GameSystem.m_pAttachedInput.Length; slot++)
        {
            CTooInterface input = GameSystem.m_pAttachedInput[slot];
            if (input == null || (m_CaptureJoystick >= 0 && slot - (int)ControllerAxisId.Step03 != m_CaptureJoystick))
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
    private static IEnumerator ResumeAfterRender(MenuItem item, int nextAction, FrameStatus slot, int param, MenuItem.ItemFlagBits mask)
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
        LastRefreshTime = GameUtils.GameTime;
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
}
