/*
 * Requires an app ID, and enables Steam only when the key store lists the Steam store host.
 */
using UnityEngine;

public class SteamAppIdValidator : MonoBehaviour
{
    public uint m_SteamAppIdNum;

    void Awake()
    {
        CAssert.Check(m_SteamAppIdNum != 0, "Missing Steam App ID");
        if (ModFile.ReadAllText("KeyStore.txt", true).Replace("\r\n", "\n").Contains("\nstore.steampowered.com\n"))
            GameSystem.EnableSteam(true, m_SteamAppIdNum);
    }
}
