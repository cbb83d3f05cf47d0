/*
 * Keeps a local copy of Steam achievements and stats and mirrors each change to Steam. Initialize
 * builds the entry arrays, registers the Steam callbacks and asks for the current values.
 * OnUserStatsReceived then fills the entries and sets m_bStatsValid, which StoreStats waits for.
 * Setters update the local entry and push it to Steam. They store either through StoreStats, which
 * retries every half second from a coroutine when Steam refuses, or by calling Steam directly.
 * Every lookup casts an EAchievement or EAchievementStat value to an array index, so enum values
 * must follow the order of the names passed to Initialize.
 */
using System.Runtime.CompilerServices;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class SteamAchievementManager 
{
    public delegate void StatsVersionHandler(int statsVersion);

    public enum StatType { Integer, Float, Average };

    /// <summary>
    /// Optional hook that receives the stored stats version when it differs from m_StatsVersion;
    /// set by Initialize.
    /// </summary>
    static StatsVersionHandler m_StatsRepairCallback;
    /// <summary>
    /// App ID of this game; the callbacks ignore any result whose game ID differs from it.
    /// </summary>
    static CGameID m_GameID;
    static Callback<UserStatsReceived_t> m_UserStatsReceived;
    static Callback<UserStatsStored_t> m_UserStatsStored;
    static Callback<UserAchievementStored_t> m_AchievementStored;
    /// <summary>
    /// Expected value of the StatsVersion stat; 0 turns the version check in OnUserStatsReceived
    /// off.
    /// </summary>
    static int m_StatsVersion;
    /// <summary>
    /// True once an OK stats reply for this game has arrived; StoreStats does nothing until then.
    /// </summary>
    static bool m_bStatsValid;
    /// <summary>
    /// m_bRequestingStore and m_bRequestingStats are true while a retry coroutine runs, so repeated
    /// calls don't start a second loop.
    /// </summary>
    static bool m_bRequestingStore;
    static bool m_bRequestingStats;
    /// <summary>
    /// Indexed by the cast EAchievement value; stays null unless Initialize gets an achievement
    /// names array.
    /// </summary>
    static AchievementEntry[] m_Achievement;
    /// <summary>
    /// Indexed by the cast EAchievementStat value; stays null unless Initialize gets a stat names
    /// array, and every stat method then returns early.
    /// </summary>
    static StatEntry[] m_Stat;

    /// <summary>
    /// statTypes must be at least as long as statNames. The local arrays are built even without Steam so
    /// that later calls find them; callbacks and the first request need Steam.
    /// </summary>
    public static void Initialize(int statversion, string[] achievementNames, string[] statNames, StatType[] statTypes, StatsVersionHandler action = null)
    {
        m_StatsVersion = statversion;
        m_StatsRepairCallback = action;
        // A null names array leaves the matching field as it was, and the methods that use that
        // array then return early.
        if (achievementNames != null)
        {
            m_Achievement = new AchievementEntry[achievementNames.Length];
            for (int i = 0; i < achievementNames.Length; i++)
                m_Achievement[i] = new AchievementEntry(achievementNames[i]);
        }
        if (statNames != null)
        {
            m_Stat = new StatEntry[statNames.Length];
            for (int i = 0; i < statNames.Length; i++)
                m_Stat[i] = new StatEntry(statNames[i], statTypes[i]);
        }

        if (!SteamManager.Initialized)
            return;

        // Cache the GameID for use in the Callbacks
        m_GameID = new CGameID(SteamUtils.GetAppID());

        m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
        m_UserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        m_AchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
        CAssert.Check((m_UserStatsReceived != null) && (m_UserStatsStored != null) && (m_AchievementStored != null), "Wohoh!");

        // Cleared so RequestStats sends a fresh request and StoreStats holds off until the reply
        // arrives.
        m_bStatsValid = false;
        RequestStats();
    }


    public static void RequestStats()
    {
        // Are we already waiting on a response?
        if (m_bStatsValid || m_bRequestingStats)
            return;

        // Request user stats, retry later if Steam refuses the request.
        if (!SteamUserStats.RequestCurrentStats())
        {
            // The flag is set before the coroutine starts and is cleared by the coroutine once
            // Steam accepts, so only one retry loop runs.
            m_bRequestingStats = true;
            GameUtils.CoroutineRunner.StartCoroutine(RequestStatsWhenReady());
        }
    }

    /// <summary>
    /// Polls every 0.5 s until RequestCurrentStats returns true; acceptance only means the request
    /// went out, and the data still comes through OnUserStatsReceived.
    /// </summary>
    public static IEnumerator RequestStatsWhenReady()
    {
        do
        {
            yield return new WaitForSeconds(0.5f);
        }
        while (!SteamUserStats.RequestCurrentStats());
        m_bRequestingStats = false;
    }

    /// <summary>
    /// Sends pending values to Steam only after stats have been received. A refused store is
    /// retried every 0.5 s by StoreStatsWhenReady, and while that runs further calls return at
    /// once.
    /// </summary>
    public static void StoreStats()
    {
        if (!m_bStatsValid || m_bRequestingStore)
            return;

        if (!SteamUserStats.StoreStats())
        {
            m_bRequestingStore = true;
            GameUtils.CoroutineRunner.StartCoroutine(StoreStatsWhenReady());
        }
    }

    public static IEnumerator StoreStatsWhenReady()
    {
        do
        {
            yield return new WaitForSeconds(0.5f);
        }
        while (!SteamUserStats.StoreStats());
        m_bRequestingStore = false;
    }

    /// <summary>
    /// Sets the local flag and the Steam achievement, then stores. An entry that is already
    /// unlocked touches nothing, so repeat calls cost nothing. An achID beyond the array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static void UnlockAchievement(EAchievement achID)
    {
        if (!SteamManager.Initialized) return;
        if (m_Achievement == null) return;

        AchievementEntry achievement = m_Achievement[(int)achID];

        if (!achievement.Unlocked)
        {
            achievement.Unlocked = true;

            // mark it down
            SteamUserStats.SetAchievement(achievement.ApiName);

            StoreStats();
        }
    }


    /// <summary>
    /// Mirror of UnlockAchievement: clears an unlocked achievement locally and in Steam, then
    /// stores.
    /// </summary>
    public static void LockAchievement(EAchievement achID)
    {
        if (!SteamManager.Initialized) return;
        if (m_Achievement == null) return;

        AchievementEntry achievement = m_Achievement[(int)achID];

        if (achievement.Unlocked)
        {
            achievement.Unlocked = false;

            // mark it down
            SteamUserStats.ClearAchievement(achievement.ApiName);

            StoreStats();
        }
    }


    /// <summary>
    /// Sends the entry's cached local value to Steam without changing it. For Average stats it
    /// sends SessionValue and SessionLength and reads the averaged result back into FloatValue.
    /// store chooses whether StoreStats follows.
    /// </summary>
    public static void PushStat(EAchievementStat statID, bool store)
    {
        if (!SteamManager.Initialized) return;
        if (m_Stat == null) return;

        StatEntry stat = m_Stat[(int)statID];

        switch (stat.Kind)
        {
            // Set int stats
            case StatType.Integer:
                SteamUserStats.SetStat(stat.ApiName, stat.IntValue);
                break;

            // Set float stats
            case StatType.Float:
                SteamUserStats.SetStat(stat.ApiName, stat.FloatValue);
                break;

            // Set float stats using an average rate
            case StatType.Average:
                SteamUserStats.UpdateAvgRateStat(stat.ApiName, stat.SessionValue, stat.SessionLength);
                // The averaged result is calculated for us
                SteamUserStats.GetStat(stat.ApiName, out stat.FloatValue);
                break;
        }
        if (store)
            StoreStats();
    }



    /// <summary>
    /// Returns the cached IntValue, not a fresh read from Steam. It returns 0 when Steam is off, no
    /// stats are set up, or the stat is not Integer.
    /// </summary>
    public static int GetIntStat(EAchievementStat statID)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set int stats
                case StatType.Integer:
                    return stat.IntValue;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Integer!"); break;
            }
        }
        return 0;
    }

    /// <summary>
    /// Updates the cached value and Steam together. Storing calls SteamUserStats.StoreStats
    /// directly, without the m_bStatsValid check or the retry coroutine of StoreStats, and it runs
    /// even when the kind did not match.
    /// </summary>
    public static void SetIntStat(EAchievementStat statID, int value, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set int stats
                case StatType.Integer:
                    stat.IntValue = value;
                    SteamUserStats.SetStat(stat.ApiName, stat.IntValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Integer!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }

    }

    /// <summary>
    /// Float counterpart of SetIntStat, with the same direct store.
    /// </summary>
    public static void SetFloatStat(EAchievementStat statID, float value, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set float stats
                case StatType.Float:
                    stat.FloatValue = value;
                    SteamUserStats.SetStat(stat.ApiName, stat.FloatValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat" + statID + " is Float!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }

    }

    /// <summary>
    /// fnumerator and fdenominator become SessionValue and SessionLength; Steam folds them into its
    /// running rate, and the resulting average is read back into FloatValue.
    /// </summary>
    public static void SetAverageStat(EAchievementStat statID, float fnumerator, float fdenominator, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set float stats using an average rate
                case StatType.Average:
                    stat.SessionValue = fnumerator;
                    stat.SessionLength = fdenominator;
                    SteamUserStats.UpdateAvgRateStat(stat.ApiName, stat.SessionValue, stat.SessionLength);
                    // The averaged result is calculated for us
                    SteamUserStats.GetStat(stat.ApiName, out stat.FloatValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Average!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }


    }

    /// <summary>
    /// Raises an Integer stat only when value is higher. With a cached 10, a value of 7 sends
    /// nothing, and 12 sets both the cache and Steam to 12. The store step runs either way.
    /// </summary>
    public static void SetMaxIntStat(EAchievementStat statID, int value, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Keep the highest int value
                case StatType.Integer:
                    if (value > stat.IntValue)
                    {
                        stat.IntValue = value;
                        SteamUserStats.SetStat(stat.ApiName, value);
                    }
                    break;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Integer!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }
    }

    /// <summary>
    /// Adds val to an Integer stat; a negative val subtracts.
    /// </summary>
    public static void IncrementIntStat(EAchievementStat statID, int val = 1, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set int stats
                case StatType.Integer:
                    int pr = stat.IntValue;
                    stat.IntValue += val;
                    // Undoes the add when it wrapped around the int range: both operands on the
                    // same side of zero, but the result on the other side. Example: int.MaxValue -
                    // 1 plus 5 wraps negative, so the old value is kept and nothing is sent. 3
                    // plus -3 has operands on opposite sides, so 0 is set.
                    if (!((0 < pr) ^ (0 < val)) && ((0 < pr) ^ (0 < stat.IntValue)))
                        stat.IntValue -= val;
                    else
                        SteamUserStats.SetStat(stat.ApiName, stat.IntValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Integer!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }
    }

    public static void IncrementFloatStat(EAchievementStat statID, float val, bool bstore = true)
    {
        if (SteamManager.Initialized && m_Stat != null)
        {
            StatEntry stat = m_Stat[(int)statID];
            StatType eStatType = stat.Kind;
            switch (eStatType)
            {
                // Set float stats
                case StatType.Float:
                    stat.FloatValue += val;
                    SteamUserStats.SetStat(stat.ApiName, stat.FloatValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat " + statID + " is Float!"); break;
            }
            if (bstore)
                SteamUserStats.StoreStats();
        }

    }


    //-----------------------------------------------------------------------------
    // Purpose: We have stats data from Steam. It is authoritative, so update
    //			our data with those results now.
    //-----------------------------------------------------------------------------
    public static void OnUserStatsReceived(UserStatsReceived_t pCallback)
    {
        if (!SteamManager.Initialized)
            return;

        // we may get callbacks for other games' stats arriving, ignore them
        if (m_GameID == new CGameID(pCallback.m_nGameID))
        {
            // Only an OK result marks the stats valid; a failure logs and leaves m_bStatsValid as
            // it was.
            if (EResult.k_EResultOK == pCallback.m_eResult)
            {
                // The index and stored value of the "StatsVersion" stat, when that value differs
                // from m_StatsVersion.
                int statsVersionIndex = -1, storedStatsVersion = -1;
                Debug.Log("Received stats and achievements from Steam\n");

                m_bStatsValid = true;

                // load achievements
                foreach (AchievementEntry ach in m_Achievement ?? new AchievementEntry[0])
                {
                    if (SteamUserStats.GetAchievement(ach.ApiName, out ach.Unlocked))
                    {
                        ach.Name = SteamUserStats.GetAchievementDisplayAttribute(ach.ApiName, "name");
                        ach.Description = SteamUserStats.GetAchievementDisplayAttribute(ach.ApiName, "desc");
                    }
                    else
                    {
                        Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + ach.ApiName + "\nIs it registered in the Steam Partner site?");
                    }
                }

                //load stats
                for (int iStat = 0; m_Stat != null && iStat < m_Stat.Length; ++iStat)
                {
                    StatEntry stat = m_Stat[iStat];
                    switch (stat.Kind)
                    {
                        case StatType.Integer:
                            SteamUserStats.GetStat(stat.ApiName, out stat.IntValue);
                            // Only an Integer stat whose API name is StatsVersion takes part, and
                            // only when m_StatsVersion is non-zero. Example: m_StatsVersion 3 with
                            // a stored 2 records 2 and this index for the repair step below.
                            if (m_StatsVersion != 0 && stat.ApiName == "StatsVersion" && stat.IntValue != m_StatsVersion)
                            {
                                storedStatsVersion = stat.IntValue;
                                statsVersionIndex = iStat;
                            }
                            break;
                        case StatType.Float:
                        case StatType.Average:
                            SteamUserStats.GetStat(stat.ApiName, out stat.FloatValue);
                            break;
                    }
                }
                // Runs after every stat is loaded, so the repair hook sees the stored values. The
                // index is cast back to EAchievementStat for SetIntStat, which writes the expected
                // version and stores it at once.
                if (statsVersionIndex >= 0)
                {
                    if (m_StatsRepairCallback != null)
                        m_StatsRepairCallback.Invoke(storedStatsVersion);

                    SetIntStat((EAchievementStat)statsVersionIndex, m_StatsVersion, true);

                    RequestStats();
                    return;
                }
            }
            else
            {
                Debug.Log("RequestStats - failed, " + pCallback.m_eResult);
            }
        }
    }

    //-----------------------------------------------------------------------------
    // Purpose: Our stats data was stored!
    //-----------------------------------------------------------------------------
    private static void OnUserStatsStored(UserStatsStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if (m_GameID == new CGameID(pCallback.m_nGameID))
        {
            // An OK store needs no action.
            if (EResult.k_EResultOK == pCallback.m_eResult)
            {
            }
            else if (EResult.k_EResultInvalidParam == pCallback.m_eResult)
            {
                // One or more stats we set broke a constraint. They've been reverted,
                // and we should re-iterate the values now to keep in sync.
                Debug.Log("StoreStats - some failed to validate");
                // Fake up a callback here so that we re-load the values.
                UserStatsReceived_t callback = new UserStatsReceived_t();
                // Built with an OK result and this game's ID so that it passes both checks in
                // OnUserStatsReceived and reloads every entry from Steam.
                callback.m_eResult = EResult.k_EResultOK;
                callback.m_nGameID = m_GameID.m_GameID;
                OnUserStatsReceived(callback);
            }
            else
            {
                Debug.Log("StoreStats - failed, " + pCallback.m_eResult);
            }
        }
    }

    //-----------------------------------------------------------------------------
    // Purpose: An achievement was stored
    //-----------------------------------------------------------------------------
    private static void OnAchievementStored(UserAchievementStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if (m_GameID == new CGameID(pCallback.m_nGameID))
        {
            // A zero m_nMaxProgress marks a completed unlock; otherwise the callback reports
            // progress toward one.
            if (0 == pCallback.m_nMaxProgress)
            {
                Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' unlocked!");
            }
            else
            {
                Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
            }
        }
    }



    /// <summary>
    /// Local state of one achievement. ApiName is the key for every Steam call. Name and
    /// Description keep their constructor values until a stats reply fills them. Unlocked is set at
    /// once by the unlock and lock methods and overwritten from Steam on each reply.
    /// </summary>
    class AchievementEntry
    {
        public string ApiName;
        public string Name;
        public string Description;
        public bool Unlocked;

        /// <summary>
        /// Achievement item we'll read from Steam
        /// </summary>
        /// <param name="id">The "API Name" used to uniquely identify the achievement.</param>
        /// <param name="name">The "Display Name" that will be shown to players in game and on the Steam Community.</param>
        /// <param name="desc">The "Description" that will be shown to players in game and on the Steam Community.</param>
        public AchievementEntry(string id, string name = "", string desc = "")
        {
            ApiName = id;
            Name = name;
            Description = desc;
            Unlocked = false;
        }
    };


    /// <summary>
    /// Local state of one stat, where Kind decides which fields are used: IntValue for Integer and
    /// FloatValue for Float. For Average, SessionValue and SessionLength go in and FloatValue holds
    /// the average read back.
    /// </summary>
    class StatEntry
    {
        public StatType Kind;
        public string ApiName;
        public int IntValue;
        public float FloatValue;
        public float SessionValue;
        public float SessionLength;

        public StatEntry(string ID, StatType eStatType)
        {
            Kind = eStatType;
            ApiName = ID;
        }
    };

}
