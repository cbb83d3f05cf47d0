/*
 * Tracks the Steam overlay state, runs a self-check of an auth session ticket, and loads the
 * user's subscribed Workshop items. LoadSubscribedItems builds m_WorkshopItem with each item's
 * install state and sends a details query. OnSteamUGCQueryCompleted fills in titles and Type tags
 * and sets m_WorkshopItemInit. The lookup methods read that shared array: by tag, by ID, or as
 * download totals. Instance callbacks exist only after OnEnable runs with Steam initialized.
 */
using System.Runtime.CompilerServices;
using Steamworks;
using System.Linq;
using System;
using UnityEngine;

public class SteamWorkshopManager : MonoBehaviour
{
    public static bool m_OverlayOn = false;
    protected Callback<GameOverlayActivated_t> OverlayCallback;
    protected Callback<GetAuthSessionTicketResponse_t> AuthSessionCallback;
    /// <summary>
    /// Set when any auth ticket response arrives, whatever its result.
    /// </summary>
    public static bool m_TicketValidated = false;
    static HAuthTicket m_AuthSessionTicket;
    /// <summary>
    /// Subscribed items in the order Steam returned them; the details query results are matched to
    /// them by that same index.
    /// </summary>
    public static WorkshopItem[] m_WorkshopItem = null;
    /// <summary>
    /// True once loading has finished or there was nothing to load.
    /// </summary>
    public static bool m_WorkshopItemInit = false;
    static CallResult<SteamUGCQueryCompleted_t> m_SteamUGCQueryCompleted;

    void OnEnable()
    {
        if (SteamManager.Initialized)
        {
            OverlayCallback = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
            AuthSessionCallback = Callback<GetAuthSessionTicketResponse_t>.Create(OnGetAuthSessionTicketResponse);
        }
    }

    private void OnGameOverlayActivated(GameOverlayActivated_t pCallback)
    {
        if (pCallback.m_bActive != 0)
            m_OverlayOn = true;
        else
            m_OverlayOn = false;
    }

    /// <summary>
    /// Logs the result, and on success whether the user owns the app, then ends the session and
    /// cancels the ticket in every case.
    /// </summary>
    private void OnGetAuthSessionTicketResponse(GetAuthSessionTicketResponse_t pCallback)
    {
        CSteamID steamID = SteamUser.GetSteamID();
        m_TicketValidated = true;
        if (pCallback.m_eResult == EResult.k_EResultOK)
            Debug.LogFormat("Auth CallBack {0} => {1}", steamID, SteamUser.UserHasLicenseForApp(steamID, GameSystem.m_SteamAppID));
        else
            Debug.LogFormat("Auth NoTicket {0} => {1}", steamID, pCallback.m_eResult);
        CancelAuthTicket();
    }

    public static void RequestAuthTicket()
    {
        uint cbTicket;
        GetAuthTicket(out cbTicket);
    }

    /// <summary>
    /// Fills a 2048-byte buffer with a session ticket and checks it against the user's own Steam
    /// ID. The whole buffer is returned, and pcbTicket holds how many of its bytes are the ticket.
    /// Without Steam it returns null with pcbTicket 0.
    /// </summary>
    public static byte[] GetAuthTicket(out uint pcbTicket)
    {
        pcbTicket = 0;
        if (SteamManager.Initialized)
        {
            CSteamID steamID = SteamUser.GetSteamID();

            byte[] Ticket = new byte[2048];

            m_AuthSessionTicket = SteamUser.GetAuthSessionTicket(Ticket, Ticket.Length, out pcbTicket);

            if (SteamUser.BeginAuthSession(Ticket, (int)pcbTicket, steamID) != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
            {
                Debug.LogFormat("Auth Wrong Ticket {0}", steamID);
                // A refused ticket is cancelled right away; an accepted one stays open until the
                // response callback cancels it.
                CancelAuthTicket();
            }
            else
            {
                Debug.LogFormat("Auth Direct {0} => {1}", steamID, SteamUser.UserHasLicenseForApp(steamID, GameSystem.m_SteamAppID));
            }

            return Ticket;
        }
        return null;
    }

    /// <summary>
    /// Uses the handle from the latest GetAuthTicket call.
    /// </summary>
    private static void CancelAuthTicket()
    {
        SteamUser.CancelAuthTicket(m_AuthSessionTicket);
        SteamUser.EndAuthSession(SteamUser.GetSteamID());
    }

    /// <summary>
    /// Returns how many items were marked Pending. An installed item with a Desc.ini is Pending, an
    /// installed item without one is Loaded, and anything else is Idle. Example: three items, two
    /// installed and one of those with Desc.ini, returns 1.
    /// </summary>
    public static int LoadSubscribedItems()
    {
        if (!SteamManager.Initialized)
        {
            // With nothing to load the flag is set here; otherwise only the query callback sets
            // it.
            m_WorkshopItemInit = true;
            return 0;
        }
        uint itemsCount = SteamUGC.GetNumSubscribedItems();
        if (itemsCount == 0)
        {
            m_WorkshopItemInit = true;
            return 0;
        }
        PublishedFileId_t[] fileIds = new PublishedFileId_t[itemsCount];
        m_WorkshopItem = new WorkshopItem[itemsCount];
        SteamUGC.GetSubscribedItems(fileIds, (uint)fileIds.Length);
        int pendingCount = 0;
        for (int i = 0; i < itemsCount; i++)
        {
            m_WorkshopItem[i] = new WorkshopItem() { FileId = fileIds[i] };
            ulong sizeOnDisk;
            uint timeStamp;
            // The install folder is capped at 1024 characters; it may be null for
            // items not yet on disk.
            SteamUGC.GetItemInstallInfo(fileIds[i], out sizeOnDisk, out m_WorkshopItem[i].InstallFolder, 1024, out timeStamp);
            if (m_WorkshopItem[i].InstallFolder != null)
            {
                m_WorkshopItem[i].InstallFolder = m_WorkshopItem[i].InstallFolder.Replace('\\', '/');
                if (m_WorkshopItem[i].IsInstalled())
                {
                    if (ModFile.FileExists(m_WorkshopItem[i].InstallFolder + "/Desc.ini", true))
                    {
                        m_WorkshopItem[i].State = WorkshopItem.WorkshopItemState.Pending;
                        pendingCount++;
                    }
                    else
                        m_WorkshopItem[i].State = WorkshopItem.WorkshopItemState.Loaded;
                }
                else
                    m_WorkshopItem[i].State = WorkshopItem.WorkshopItemState.Idle;
            }
            else
                m_WorkshopItem[i].State = WorkshopItem.WorkshopItemState.Idle;
        }

        // Created once and reused by later loads.
        if (m_SteamUGCQueryCompleted == null)
        {
            m_SteamUGCQueryCompleted = CallResult<SteamUGCQueryCompleted_t>.Create(OnSteamUGCQueryCompleted);
        }

        // The query covers fileIds in array order, which lets the callback match result i to
        // m_WorkshopItem[i]. Key-value tags are requested so that the Type tag can be read.
        UGCQueryHandle_t handle = SteamUGC.CreateQueryUGCDetailsRequest(fileIds, itemsCount);
        SteamUGC.SetReturnKeyValueTags(handle, true);
        m_SteamUGCQueryCompleted.Set(SteamUGC.SendQueryUGCRequest(handle), null);
        return pendingCount;
    }

    private static void OnSteamUGCQueryCompleted(SteamUGCQueryCompleted_t pCallback, bool bIOFailure)
    {
        if (pCallback.m_eResult != EResult.k_EResultOK)
            return;

        SteamUGCDetails_t itemInfo;
        // Capped at the array length so that a larger result count can't index past it.
        uint storeItemLen = (uint)Mathf.Min(pCallback.m_unNumResultsReturned, m_WorkshopItem.Length);
        for (uint i = 0; i < storeItemLen; i++)
        {
            if (SteamUGC.GetQueryUGCResult(pCallback.m_handle, i, out itemInfo))
            {
                m_WorkshopItem[i].Title = itemInfo.m_rgchTitle;
                m_WorkshopItem[i].Description = itemInfo.m_rgchDescription;
                var tags = SteamUGC.GetQueryUGCNumKeyValueTags(pCallback.m_handle, i);
                for (uint tt = 0; tt < tags; tt++)
                {
                    string key, value;
                    // The key is read into at most 16 characters and the value into 32; only the
                    // first Type tag is kept.
                    SteamUGC.GetQueryUGCKeyValueTag(pCallback.m_handle, i, tt, out key, 16, out value, 32);
                    if (key == "Type")
                    {
                        m_WorkshopItem[i].Tags = value;
                        break;
                    }
                }
            }
        }
        SteamUGC.ReleaseQueryUGCRequest(pCallback.m_handle);

        m_WorkshopItemInit = true;
    }


    /// <summary>
    /// Two passes: first count the ready items with this tag, then fill an array of exactly that
    /// size. Returns an empty array when none match, and null only before any load.
    /// </summary>
    static public WorkshopItem[] GetItemsByTag(string modType)
    {
        if (m_WorkshopItem == null) return null;
        int len = 0;
        for (int i = 0; i < m_WorkshopItem.Length; i++)
            if (m_WorkshopItem[i].Tags == modType)
                if (m_WorkshopItem[i].IsReady())
                    len++;

        WorkshopItem[] resFound = new WorkshopItem[len];
        len = 0;
        for (int i = 0; i < m_WorkshopItem.Length; i++)
            if (m_WorkshopItem[i].Tags == modType)
                if (m_WorkshopItem[i].IsReady())
                    if (len < resFound.Length)
                        resFound[len++] = m_WorkshopItem[i];
        return resFound;
    }

    /// <summary>
    /// id is the decimal file ID. Text that won't parse logs a warning and returns null; no match
    /// also returns null.
    /// </summary>
    static public WorkshopItem FindItemById(string id)
    {
        if (m_WorkshopItem == null) return null;
        ulong ival;
        if (!ulong.TryParse(id, out ival))
        {
            Debug.LogWarning("CSteam.FindItem Can't parse ID to ulong : " + id);
            return null;
        }
        PublishedFileId_t fileId = new PublishedFileId_t(ival);
        for (int i = 0; i < m_WorkshopItem.Length; i++)
            if (m_WorkshopItem[i].FileId == fileId)
                return m_WorkshopItem[i];
        return null;
    }


    static public int GetPendingItemCount(string modType = null)
    {
        ulong btw, ltw;
        string name;
        return GetPendingDownloadTotals(modType, out btw, out ltw, out name);
    }

    /// <summary>
    /// Counts items that are not ready, either of modType or of every type when modType is null.
    /// bytesToDownload adds each item's first GetItemDownloadInfo value and loadedDownload its
    /// second, and mname is the title of the first item Steam reports on. Example: items reporting
    /// (40, 100) and (50, 200) give 90 and 300 and return 2.
    /// </summary>
    static public int GetPendingDownloadTotals(string modType, out ulong bytesToDownload, out ulong loadedDownload, out string mname)
    {
        bytesToDownload = loadedDownload = 0;
        mname = null;
        if (m_WorkshopItem == null) return 0;

        int res = 0;
        for (int i = 0; i < m_WorkshopItem.Length; i++)
        {
            if (modType == null || m_WorkshopItem[i].Tags == modType)
            {
                if (!m_WorkshopItem[i].IsReady())
                {
                    res++;
                    ulong dw, ltdw;
                    if (SteamUGC.GetItemDownloadInfo(m_WorkshopItem[i].FileId, out dw, out ltdw))
                    {
                        if (mname == null)
                            mname = m_WorkshopItem[i].Title;
                        bytesToDownload += dw;
                        loadedDownload += ltdw;
                    }
                }
            }
        }

        return res;
    }
}
