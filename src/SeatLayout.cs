/*
 * A Unity component holding stadium and seat root references, helpers for side labels and
 * case-insensitive child lookup, and small holder types for seats and their bounds.
 */
using System;
using UnityEngine;

public class SeatLayout : MonoBehaviour
{
    private bool IsLeftOrRight(string side)
    {
        // Case-sensitive, so only uppercase "L" or "R" match and "l" returns false.
        return side == "L" || side == "R";
    }

    private Transform FindChildByName(Transform parent, string name)
    {
        name = name.ToLowerInvariant();
        // Searches direct children only and returns the first case-insensitive match, or null if
        // none matches.
        for (int index = 0; index < parent.childCount; index++)
        {
            Transform child = parent.GetChild(index);
            if (child.name.ToLowerInvariant() == name)
            {
                return child;
            }
        }
        return null;
    }

    private static string[] SideLabels = new string[] { "B", "F", "L", "R" };

    private class SeatEntry
    {
        internal GameObject Seat;
        internal bool IsVisible;
    }

    private class SeatBounds
    {
        internal GameObject Seats;
        internal GameObject Rail;
        internal Bounds Area;
        internal Vector3 Offset;
    }

    public Transform m_StadiumRoot;
    public GameObject m_SeatRoot;
}
