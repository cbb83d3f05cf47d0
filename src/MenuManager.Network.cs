/// <summary>
/// The network actions of the menus: each calls into NetworkHost and writes its result into the
/// action's config entry.
/// </summary>
public partial class MenuManager
{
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
    static bool RunNetworkAction(MenuItem item, MenuItem.ActionEntry action, FrameStatus slot, int param, MenuItem.ItemFlagBits mask)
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
            // and sends it once validated.
            NetworkHost.SetChatTyping(true);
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
