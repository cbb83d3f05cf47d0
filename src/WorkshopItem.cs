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

    public string FolderPath;

    public string Tags;

    public string Owner;

    public WorkshopItemState State;

    public PublishedFileId_t FileId;

    /// <summary>
    /// This uses Steam item state flags. The item is not ready while it is not installed (4), while
    /// it is downloading (0x10), or while it is installed but also needs an update (8).
    /// </summary>
    public bool IsReady()
    {
        uint state = SteamUGC.GetItemState(FileId);
        if ((state & 4u) == 0 || (state & 0x10) != 0)
        {
            return false;
        }
        if ((state & 4u) != 0 && (state & 8u) != 0)
        {
            return false;
        }
        return true;
    }

    public bool IsInstalled()
    {
        // Flag 4 is Steam's installed bit.
        return (SteamUGC.GetItemState(FileId) & 4u) != 0;
    }
}
