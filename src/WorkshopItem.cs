using Steamworks;

public class WorkshopItem
{
    public enum WorkshopItemState
    {
        Idle,
        Pending,
        Loaded
    }

    public string Title;

    public string Description;

    public string Tags;

    public string InstallFolder;

    public WorkshopItemState State;

    public PublishedFileId_t FileId;

    /// <summary>
    /// This uses Steam item state flags. The item is not ready while it is not installed, while
    /// it is downloading, or while it is installed but also needs an update.
    /// </summary>
    public bool IsReady()
    {
        uint state = SteamUGC.GetItemState(FileId);
        if ((state & (uint)EItemState.k_EItemStateInstalled) == 0 || (state & (uint)EItemState.k_EItemStateDownloading) != 0)
        {
            return false;
        }
        if ((state & (uint)EItemState.k_EItemStateInstalled) != 0 && (state & (uint)EItemState.k_EItemStateNeedsUpdate) != 0)
        {
            return false;
        }
        return true;
    }

    public bool IsInstalled()
    {
        return (SteamUGC.GetItemState(FileId) & (uint)EItemState.k_EItemStateInstalled) != 0;
    }
}
