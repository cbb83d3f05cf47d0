/*
 * Text styles that carry a font. LoadedTextStyle adds a key, a font path and a loaded font image
 * to TextStyle. BigFontStyle builds on DefaultTextStyle and adds a GUIStyle looked up by name,
 * falling back to the BigFont style.
 */
using System;

public class LoadedTextStyle : TextStyle
{
    public BigFontStyle Font;
    public Image FontAsset;
    public string Key = string.Empty;
    public string FontPath = string.Empty;

    public LoadedTextStyle()
    {
    }

    public LoadedTextStyle(LoadedTextStyle pSource)
    {
        CopyFromStyle(pSource);
        // Multiplies the copied LineHeight by BaseSize, so 1.2 with a BaseSize of 32 becomes 38.4.
        LineHeight *= BaseSize;
        Alignment = TextStyle.TextAlignment.Fill;
        // Replaces the image reference copied from the source with one fetched from FontPath; an
        // empty path leaves none.
        FontAsset = FontPath.Length > 0 ? Image.GetOrCreate(FontPath, true, false) : null;
    }

    public void ReleaseFont()
    {
        if (FontAsset != null)
        {
            FontAsset.Release();
            // Nulling the field after Release makes a second call do nothing.
            FontAsset = null;
        }
    }

    public void CopyFromStyle(LoadedTextStyle pSource)
    {
        CopyFrom(pSource);
        Key = pSource.Key;
        Font = pSource.Font;
        FontPath = pSource.FontPath;
        FontAsset = pSource.FontAsset;
    }

    public void Clear()
    {
        ResetDefaults();
        Font = null;
        // FontAsset is kept; ReleaseFont is what drops it.
        FontPath = Key = string.Empty;
    }
}

public class BigFontStyle : DefaultTextStyle
{
    public const string DefaultStyleName = "BigFont";
    public float Offset;
    public UnityEngine.GUIStyle GuiStyle;
    public Image FontAsset;

    public BigFontStyle(string pStyle = DefaultStyleName) : base(pStyle)
    {
        Offset = 0;
        Alignment = TextStyle.TextAlignment.Fill;
        Overflow = OverflowMode.Clip;
        // Clears the Bold flag that DefaultTextStyle set and keeps any other flag.
        Flags = ~StyleFlags.Bold & Flags;

        if (pStyle != null)
        {
            try
            {
                // A null lookup is turned into an exception, so the catch below handles it
                // together with the lookup's own failures.
                GuiStyle = GuiManager.m_GuiSkin.FindStyle(pStyle) ?? throw new ArgumentException(pStyle);
            }
            catch
            {
                UnityEngine.Debug.LogWarningFormat(
                    "Can't find GuiStyle '{0}' for Font, so using default style '{1}'{2}", pStyle,
                    DefaultStyleName,
                    MenuItem.DescribeLocation());
                GuiStyle = GuiManager.m_GuiSkin.GetStyle(DefaultStyleName);
            }
        }
    }

    public void ReleaseFont()
    {
        if (FontAsset != null)
        {
            FontAsset.Release();
            FontAsset = null;
        }
    }
}
