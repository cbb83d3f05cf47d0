/*
 * Defines text style settings and the store of localized strings. TextStyle carries layout, colour
 * and sizing fields, and DefaultTextStyle fills in a full set of them. Language reads the base
 * English file into Codes, with each line going to the entry one past its index, then indexes the
 * entries by code. Translation and mod files are matched by code through that index and fill
 * Texts, while the English file fills DefaultTexts. Each LocalizedText keeps two slots, and Load
 * ends by replacing "[>code]" references once every file has been read.
 */
using UnityEngine;

/// <summary>
/// The base constructor has already run ResetDefaults, so these values override its Left alignment
/// and empty flags, while Margin, MaxWidth and AutoShrink keep their reset values.
/// </summary>
public class DefaultTextStyle : TextStyle
{
    public ErrorCode FontKind;

    public DefaultTextStyle(string pStyle)
    {
        FontKind = ErrorCode.Error00;
        TextColor = Color.white;
        BackgroundColor = Color.black;
        Alignment = TextStyle.TextAlignment.Center;
        HorizontalAlign = GuiManager.TextAlign.Start2;
        VerticalAlign = GuiManager.TextAlign.Start2;
        FontSize = 32;
        BaseSize = 32;
        // 32 × 1.05 gives a LineHeight of 33.6.
        LineHeight = BaseSize * 1.05f;
        Indent = 0;
        // Or-ing keeps any flag already set; after ResetDefaults cleared them all, Bold ends up
        // the only one.
        Flags |= TextStyle.StyleFlags.Bold;
    }
}

public class TextStyle : ListNode
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Fill = 3,
    }

    public enum OverflowMode
    {
        Clip = 0,
        Wrap = 1,
        Shrink = 2,
        Scroll = 3,
    }

    /// <summary>
    /// Each value is a single bit, so Bold, Italic and Shadow combine, and 0 means none.
    /// </summary>
    [System.Flags]
    public enum StyleFlags
    {
        Bold = 1,
        Italic = 2,
        Shadow = 4,
    }

    public TextAlignment Alignment;
    public float FontSize;
    public float BaseSize;
    public float LineHeight;
    public float Indent;
    public float Margin;
    public float MaxWidth;
    public StyleFlags Flags;
    public Color BackgroundColor;
    public Color TextColor;
    public Color ImageColor;
    public GuiManager.TextAlign HorizontalAlign;
    public GuiManager.TextAlign VerticalAlign;
    public OverflowMode Overflow;
    public float ShadowOffset;
    public bool AutoShrink;
    public bool AutoSize;

    /// <summary>
    /// Each style owns its rectangle from construction, which lets CopyFrom write into it instead
    /// of replacing it.
    /// </summary>
    public FloatRect Padding = new FloatRect();

    public TextStyle()
    {
        // Only the fields in ResetDefaults get values here; sizes, colours, the GuiManager
        // alignments, Overflow and Padding keep their type defaults until a subclass or CopyFrom
        // sets them.
        ResetDefaults();
    }

    /// <summary>
    /// Copies every field that TextStyle declares; fields added by subclasses, such as fonts, are
    /// copied by the subclass itself.
    /// </summary>
    public void CopyFrom(TextStyle pSource)
    {
        Alignment = pSource.Alignment;
        FontSize = pSource.FontSize;
        BaseSize = pSource.BaseSize;
        LineHeight = pSource.LineHeight;
        Indent = pSource.Indent;
        Margin = pSource.Margin;
        MaxWidth = pSource.MaxWidth;
        Flags = pSource.Flags;
        BackgroundColor = pSource.BackgroundColor;
        TextColor = pSource.TextColor;
        ImageColor = pSource.ImageColor;
        HorizontalAlign = pSource.HorizontalAlign;
        VerticalAlign = pSource.VerticalAlign;
        Overflow = pSource.Overflow;
        ShadowOffset = pSource.ShadowOffset;
        // Padding is copied field by field into this style's own rectangle, not shared.
        Padding.CopyFrom(pSource.Padding);
        AutoShrink = pSource.AutoShrink;
        AutoSize = pSource.AutoSize;
    }

    /// <summary>
    /// Restores only indent, alignment, flags, shadow, margin and the sizing switches; FontSize,
    /// BaseSize, LineHeight, colours, the GuiManager alignments, Overflow and Padding are left as
    /// they are.
    /// </summary>
    public void ResetDefaults()
    {
        Indent = 0f;
        Alignment = TextAlignment.Left;
        Flags = (StyleFlags)0;
        ShadowOffset = 0f;
        Margin = 2f;
        AutoShrink = true;
        AutoSize = false;
        MaxWidth = 99999f;
    }
}
/// <summary>
/// One text code with a string per slot: Texts holds the strings in use, and DefaultTexts holds the
/// English ones that Reset copies back.
/// </summary>
public class LocalizedText : ListNode
{
    /// <summary>
    /// Slot 0 is the normal text and slot 1 is the one GetText(true) returns; every array and loop
    /// in this class is sized by this count.
    /// </summary>
    public const int LanguageCount = 2;
    public string Code;
    public string[] Texts;
    public string[] DefaultTexts;
    public bool Dirty;
    /// <summary>
    /// LoadFile sets this from whether the last line naming the code carried the _F suffix.
    /// </summary>
    public bool IsForced;

    /// <summary>
    /// Must run before any other member touches the arrays; both start with null in every slot.
    /// </summary>
    public void AllocateTexts()
    {
        Texts = new string[LanguageCount];
        DefaultTexts = new string[LanguageCount];
    }

    /// <summary>
    /// Clears only Texts; DefaultTexts keeps the English strings, so Reset can refill the slots.
    /// </summary>
    public void ClearTexts()
    {
        for (int i = 0; i < LanguageCount; ++i)
        {
            Texts[i] = default;
        }
    }

    /// <summary>
    /// Texts is taken by reference, so both objects then share one array, and a write to a slot
    /// through either shows in both; DefaultTexts and IsForced are not copied.
    /// </summary>
    public void Set(LocalizedText pSrc)
    {
        Code = pSrc.Code;
        Texts = pSrc.Texts;
        Dirty = pSrc.Dirty;
    }

    /// <summary>
    /// Copies the English string objects back slot by slot, so afterwards Texts[i] and
    /// DefaultTexts[i] are the same object, which the dev-mode check in LoadFile relies on.
    /// </summary>
    public void Reset()
    {
        for (int i = 0; i < Texts.Length; i++)
            Texts[i] = DefaultTexts[i];
        Dirty = false;
    }

    /// <summary>
    /// Replaces each "[&gt;code]" in a slot with the same slot's text of that code, so "Hit
    /// [&gt;Gold] now" becomes "Hit ", then Gold's text, then " now".
    /// </summary>
    public void ResolveReferences()
    {
        for (int i = 0; i < LanguageCount; ++i)
        {
            string source = Texts[i];
            int codeStart = source.IndexOf("[>");

            // A slot with no reference is kept as it is, and the next slot is still resolved.
            if (codeStart < 0)
                continue;

            // result collects the output, txtIdx marks where the next run of plain text starts,
            // reference keeps the last code found, and closed turns false when a "[>" has no ']'.
            string result = string.Empty;
            int txtIdx = 0;
            LocalizedText reference = null;
            bool closed = true;

            do
            {
                // Copies the plain text between the previous ']' (or the start) and this "[>".
                result += source.Substring(txtIdx, codeStart - txtIdx);
                // A "[>" in the last two characters has no room for a code, so it counts as
                // unclosed without a search.
                txtIdx = (codeStart >= source.Length - 2) ? -1 : source.IndexOf(']', codeStart + 2);

                if (txtIdx < 0)
                {
                    UnityEngine.Debug.LogWarningFormat(
                        "Found '[>' but not ']' in '{0}' (in Language file)", source);
                    // The slot's text from the unclosed "[>" on is dropped, and the tail copy
                    // below is skipped.
                    closed = false;
                    break;
                }

                codeStart += 2;
                string code = source.Substring(codeStart, txtIdx - codeStart);
                // With pSilent true, an unknown code logs a warning and yields the placeholder
                // Codes[0], so reference is not null after this call.
                reference = Language.FindCode(code, true);
                result += reference != null ? reference.Texts[i] : code;
                // Finds the next marker past this ']', then moves txtIdx one past the ']' so the
                // next copy starts after it.
                codeStart = source.IndexOf("[>", txtIdx);
                txtIdx++;
                continue;
            } while (codeStart >= 0);

            // Appends what follows the last ']': for "[>A]x", txtIdx ends at 4 and "x" is added.
            if (closed && txtIdx < source.Length)
                result += source.Substring(txtIdx);

            // A line without a "[:" choice stores one string object in both slots, and Reset
            // copies those objects, so the next slot can be the very same object; when it is, and
            // the last reference also has one object in both slots, that slot takes this result
            // too and is stepped over.
            int first = i;
            if (reference != null)
            {
                // Make sure the next Alternative(s) is also referenced from it, when it holds the
                // same text as this slot
                while (i < (LanguageCount - 1) && ReferenceEquals(source, Texts[i + 1]) && ReferenceEquals(reference.Texts[i], reference.Texts[i + 1]))
                {
                    ++i; // Skip next Alternative
                    Texts[i] = result;
                }
            }

            Texts[first] = result;
        }
    }

    /// <summary>
    /// pAlt true picks slot 1; AllocateTexts must have run.
    /// </summary>
    public string GetText(bool pAlt = false)
    {
        return Texts[pAlt ? 1 : 0];
    }
}

/// <summary>
/// Static store of all codes: Codes in English-file order with the placeholder at index 0, ModCodes
/// for codes that only mod files add, and CodeIndex mapping each code name to its entry.
/// </summary>
public class Language
{
    /// <summary>
    /// Entry L+1 belongs to line L of the base English file.
    /// </summary>
    internal static LocalizedText[] Codes;
    private static NodeList ModCodes;
    /// <summary>
    /// Built once by BuildIndex; FindCode and GetText need it, and English mod files add their new
    /// codes to it directly.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, LocalizedText> CodeIndex;
    public static string CurrentLanguage;
    /// <summary>
    /// The alternate number English was last loaded with, or -1 before the first Load; LoadFile
    /// compares against it to decide whether English must be read again.
    /// </summary>
    public static int Alternate = -1;

    public static void Load(string pPath, string pFilename, int pAlternate)
    {
        double dTime = GameUtils.LoadTimer.ElapsedMilliseconds();
        CurrentLanguage = pFilename;
        
        // Initialize the langauge to english in all cases
        LoadFile(pPath, pFilename, pAlternate, false, false);

        // Resolving waits until every file, mods included, has been read, so a reference can name
        // a code from any of them; each Load resolves again from the freshly reset texts.
        for (int i = 0; i < Codes.Length; i++)
            Codes[i].ResolveReferences();
        if (ModCodes != null)
            for (LocalizedText n = ModCodes.Head as LocalizedText; n != null; n = n.Next as LocalizedText)
               n.ResolveReferences();

        // Set only after LoadFile, because LoadFile compares pAlternate with the old value to see
        // whether English must be reloaded.
        Alternate = pAlternate;
        UnityEngine.Debug.LogFormat("TotalParseLang {0} codes = {1}ms (Alt = {2})\n", Codes.Length,
            (GameUtils.LoadTimer.ElapsedMilliseconds() - dTime).ToString("f1"), pAlternate);

        if (ModCodes != null && ModCodes.ItemCount > 0)
            UnityEngine.Debug.Log("Modded ParseLang : " + ModCodes.ItemCount + " new codes");
    }

    // 0 = Normal, 1 = Alternative 1 , 2 = Alternative 2
    public static void LoadFile(string pPath, string pFilename, int pAlternate, bool pForceEn,
        bool pForMod = false)
    {
        // With pForceEn the base English file fills DefaultTexts and code names; otherwise the
        // file fills Texts. pForMod marks a mod's file, which skips the English reload, the resets
        // and the mod search.
        string content;
        // Codes exists once English has been read, so later calls reuse the array and only rewrite
        // its texts.
        bool englishLoaded = Codes != null;
        // Stays -1 until a "#Alternate" line is met, and then holds the number of the current
        // alternate section.
        int iAlternate = -1;
        int iStartLineNum;
        string[] lines;
        System.Text.StringBuilder strBuilder;

        if (!pForMod)
        {
            if (!pForceEn)
            {
                // English is read before any other file, and read again when the alternate
                // changed, because every other file is laid over its strings.
                if (!englishLoaded || pAlternate != Alternate)
                    LoadFile(pPath, "English", pAlternate, true, false);
            }

            // When English itself is the language, the slots in use are just the English defaults,
            // so no second pass over the file is made.
            if (!pForceEn && string.Compare(pFilename, "English", true) == 0)
            {
                for (int i = 0; i < Codes.Length; i++)
                    Codes[i].Reset();
                // Reset all Mods as well
                if (ModCodes != null)
                    for (LocalizedText n = ModCodes.Head as LocalizedText; n != null; n = n.Next as LocalizedText)
                        n.Reset();

                // Returning here also skips the mod file search below for this call.
                return;
            }
        }

        string fullFilename = pPath + "/lang_" + pFilename + ".Txt";
        content = ModFile.ReadAllText(fullFilename, true);

        // An empty result is logged as a missing or empty file and then parsed as zero lines.
        if (content.Length == 0)
        {
            UnityEngine.Debug.LogWarning("Can't find language file '" + fullFilename +
                                            "' ! (or it's empty)");
        }
        else
            content = GameUtils.StripComments(content, true, true, true, true);

        iStartLineNum = 0;
        lines = content.Length > 0 ? content.Split('\n') : new string[0];

        int lineCount;
        if (pForceEn)
        {
            // Figure out the number of lines in the file
            lineCount = lines.Length + 1;

            // With no "#alternate" line, every line gets an entry: 10 lines give 11 Codes.
            for (int i = 0; i < lines.Length; i++)
            {
                if (GameUtils.StartsWithIgnoreCase(lines[i], "#alternate", 0))
                {
                    // The first "#alternate" line ends the main section: at lines[40] it gives 41
                    // entries, one per main line plus the placeholder, and alternate sections get
                    // no entries of their own.
                    lineCount = i + 1;
                    if (!englishLoaded || pAlternate <= 0)
                        break;

                    iStartLineNum = i;
                    break;
                }
            }

            if (!englishLoaded)
            {
                // Each entry needs AllocateTexts before its slots can be written.
                Codes = ArrayExtensions.CreateLocalizedTexts(lineCount);
                for (int i = 0; i < lineCount; ++i)
                    Codes[i].AllocateTexts();

                // Entry 0 stands for no line of the file; FindCode returns it for an unknown code
                // when pSilent is true.
                Codes[0].Code = string.Empty;
                for (int i = 0; i < LocalizedText.LanguageCount; i++)
                    Codes[0].DefaultTexts[i] = "Unknown Code!";
            }
        }

        // Refilling Texts from the English defaults before a file is read makes every code the
        // file lacks show English; a first English load skips this because DefaultTexts is not
        // filled yet.
        if ((!pForceEn || englishLoaded) && !pForMod)
        {
            // We may have some extra String-infos from Mods, so empty them before using them again..
            for (int i = 0; i < Codes.Length; i++)
                Codes[i].Reset();

            if (ModCodes != null)
                for (LocalizedText n = ModCodes.Head as LocalizedText; n != null; n = n.Next as LocalizedText)
                    n.Reset();
        }

        strBuilder = new System.Text.StringBuilder();
        for (int L = iStartLineNum; L < lines.Length; L++)
        {
            int pos = 0;
            // Splitting on '\n' alone leaves any '\r' on each line, which TrimEnd removes here.
            string line = lines[L].TrimEnd();
            string code = GameUtils.ReadToken(line, ref pos, true, false);

            // An "#Alternate" line only switches sections and is never stored as a code.
            if (string.Compare(code, "#Alternate", true) == 0)
            {
                string sAlt = GameUtils.ReadToken(line, ref pos, true, false);
                // For English, the index is built at the first section marker, so it holds the
                // main section's codes, and alternate lines then find those entries by name.
                if (pForceEn && iAlternate == -1)
                {
                    BuildIndex();
                }

                // A missing or non-numeric number is treated as section 1.
                if (!int.TryParse(sAlt, out iAlternate))
                {
                    UnityEngine.Debug.LogWarningFormat(
                        "Warning: should have a number after '#Alternate' but got '{0}'", sAlt);
                    iAlternate = 1;
                }

                continue;
            }

            // Lines of any other alternate section are skipped; lines before the first marker,
            // where iAlternate is -1, are always read.
            if (iAlternate >= 0 && iAlternate != pAlternate)
                continue;

            LocalizedText text = null;
            bool isFemaleText = false;
            // A code written with the suffix _F is stored under the code without it and sets that
            // entry's IsForced, so Hello_F updates Hello.
            if (GameUtils.EndsWithAt(code, "_F"))
            {
                isFemaleText = true;
                code = code.Substring(0, code.Length - 2);
            }

            // Only the main section of the base English file is placed by line number;
            // translations, mod files and alternate sections find their entry through CodeIndex.
            if (!pForceEn || pForMod || (iAlternate == pAlternate))
            {
                // Find matching code
                text = FindCode(code, false);
                if (text == null)
                {
                    // Only an English mod file may add codes; each new one goes into both
                    // CodeIndex and ModCodes, which the mod loop below creates before any mod file
                    // is read.
                    if (pForceEn && pForMod && code.Length > 0)
                    {
                        // new Code added to ini
                        text = new LocalizedText();
                        text.AllocateTexts();
                        text.Code = code;
                        CodeIndex.Add(text.Code, text);
                        ModCodes.Add(text);
                    }
                    else
                    {
                        // Any other unknown code is logged and its line is dropped.
                        UnityEngine.Debug.LogWarning("Cannot find code '" + code + "' on " +
                                        (iAlternate == pAlternate ? "alternate" : pFilename) +
                                        " (InAlt = " + iAlternate + ") ! (full line = " + line + ")\n");
                        continue;
                    }
                }
            }
            else
            {
                // Line L fills entry L+1, leaving the placeholder at 0 alone.
                text = Codes[L + 1];
            }

            text.IsForced = isFemaleText;

            // A line with no code writes nothing.
            if (code.Length > 0)
            {
                // Only English sets the code name, since other files already found the entry by
                // it.
                if (pForceEn)
                    text.Code = code;

                pos = GameUtils.SkipBlanks(line, pos);
                // The text is everything after the code and the blanks that follow it; a negative
                // pos counts as no text.
                string str = pos < 0 ? string.Empty : line.Substring(pos);

                int idx;
                // Escapes are decoded only when a backslash is present: \n gives a newline, a
                // doubled backslash gives one backslash, and a backslash followed by decimal
                // digits gives the char with that number, so "a\65b" becomes "aAb". Any other
                // backslash is kept as written.
                if ((idx = str.IndexOf('\\')) >= 0)
                {
                    // The builder is shared across lines, so it is emptied and seeded with the
                    // text before the first backslash.
                    strBuilder.Length = 0;
                    strBuilder.Append(str.Substring(0, idx));

                    for (; idx < str.Length; idx++)
                    {
                        bool bOk = false;
                        char cC = str[idx];
                        char cC1 = (idx < str.Length - 1) ? str[idx + 1] : '\0';
                        if (cC == '\\')
                        {
                            bOk = true;
                            if (cC1 == 'n')
                            {
                                strBuilder.Append('\n');
                                ++idx;
                            }
                            else if (cC1 == '\\')
                            {
                                strBuilder.Append('\\');
                                ++idx;
                            }
                            else if (cC1 >= '0' && cC1 <= '9')
                            {
                                // Reads every following digit as one decimal number: for "\65", k
                                // goes to 6 and then 65, and idx is left on the last digit so the
                                // for loop's step moves past it.
                                int k = 0;
                                do
                                {
                                    ++idx;
                                    k *= 10;
                                    k += (str[idx] - '0');
                                    continue;
                                } while ((idx + 1 < str.Length) &&
                                            ((str[idx + 1] >= '0') && (str[idx + 1] <= '9')));

                                // The number is cast straight to a char, so values above 65535
                                // wrap around.
                                strBuilder.Append((char)k);
                            }
                            else
                                bOk = false;
                        }

                        if (!bOk)
                            strBuilder.Append(cC);
                    }

                    str = strBuilder.ToString();
                }

                // Empty text falls back to the code name itself.
                if (str.Length == 0)
                    str = text.Code;

                // A "[:a|b]" choice gives slot n its n-th option, so "x[:one|two]y" yields "xoney"
                // in slot 0 and "xtwoy" in slot 1; with no choice, both slots get the same string
                // object.
                int compoundTag = str.IndexOf("[:");
                for (int copy = 0; copy < LocalizedText.LanguageCount; copy++)
                {
                    string writer;
                    if (compoundTag >= 0)
                    {
                        int write = 0;
                        int read = compoundTag;
                        writer = string.Empty;
                        do
                        {
                            writer += str.Substring(write, read - write);
                            read += 2;
                            int index = str.IndexOf("]", read);
                            int i;
                            // Steps past one '|' separator for each slot index; when one is
                            // missing, IndexOf gives -1, read becomes 0 and this choice adds
                            // nothing, so "[:a]" is empty in slot 1.
                            for (i = 0; i < copy && read > 0; i++)
                                read = str.IndexOf("|", read, index - read) + 1;
                            if (read > 0)
                            {
                                // The option ends at the next '|' or, for the last option, at the
                                // ']'.
                                int end = str.IndexOf("|", read, index - read);
                                if (end >= 0)
                                    writer += str.Substring(read, end - read);
                                else
                                    writer += str.Substring(read, index - read);
                            }

                            write = index + 1;
                            read = str.IndexOf("[:", write);
                        } while (read >= 0);

                        writer += str.Substring(write);
                    }
                    else
                        writer = str;

                    // English texts become the defaults that Reset restores; other files write the
                    // texts in use.
                    if (pForceEn)
                        text.DefaultTexts[copy] = writer;
                    else
                        text.Texts[copy] = writer;
                }
            }
        }

        if (pForceEn) //only for english file checks for duplicate codes
        {
            // With no "#Alternate" line the index was not built in the loop, so it is built here.
            if (iAlternate == -1)
                BuildIndex();
        }
        else if (GameSystem.m_pDevMode.GetBool())
        {
            // Codes[0] is the "Unknown Code!" placeholder, which no file holds.
            for (int code = 1; code < Codes.Length; ++code)
            {
                // Reset copied the English strings themselves, so a code that this file did not
                // set still holds the same string as DefaultTexts.
                if (ReferenceEquals(Codes[code].Texts[0], Codes[code].DefaultTexts[0]))
                    UnityEngine.Debug.Log("Info: TextCode '" + Codes[code].Code +
                                            "' is only in EnglishText\n");
            }
            if (ModCodes != null)
            {
                for (LocalizedText n = ModCodes.Head as LocalizedText; n != null; n = n.Next as LocalizedText)
                {
                    if (ReferenceEquals(n.Texts[0], n.DefaultTexts[0]))
                        UnityEngine.Debug.Log("Info: Modded TextCode '" + n.Code +
                                              "' is only in EnglishText\n");
                }
            }            
        }
        
        // Only a non-mod call looks for mod files, and each mod's file is loaded with pForMod set,
        // so the search does not repeat inside it.
        if (!pForMod && ModFile.ModPaths != null)
        {
            pFilename += "_Mod"; //needed to load lang_Eng_Mod.txt instead of lang_Eng.txt ..
            string file = pPath + "/lang_" + pFilename + ".Txt";
            // Mods are walked from last to first, so for any text that several mod files set, the
            // first folder in ModPaths is read last and its text stays.
            for (ModFolder mod = ModFile.ModPaths.GetLast() as ModFolder; mod != null; mod = mod.Previous as ModFolder)
            {
                if (ModFile.FileExists(mod.FolderPath + file, false))
                {
                    if (ModCodes == null)
                    {
                        ModCodes = new NodeList();
                    }
                    // The mod's folder goes in front of pPath, matching the path whose existence
                    // was just checked.
                    LoadFile(mod.FolderPath + pPath, pFilename, pAlternate, pForceEn, true);
                }
            }
        }
    }

    /// <summary>
    /// Builds the index only once, and later calls return at once, so codes added by mods enter it
    /// through LoadFile. A duplicated code is logged, and the first entry with that code stays
    /// indexed.
    /// </summary>
    public static void BuildIndex()
    {
        if (CodeIndex != null)
            return;

        CodeIndex = new System.Collections.Generic.Dictionary<string, LocalizedText>(Codes.Length);
        for (int i = 0; i < Codes.Length; ++i)
        {
            try
            {
                CodeIndex.Add(Codes[i].Code, Codes[i]);
            }
            catch (System.Exception)
            {
                UnityEngine.Debug.LogError($"Code '{Codes[i].Code}' is duplicated in Language file!");
            }
        }
    }

    /// <summary>
    /// true reads slot 1 and false reads slot 0.
    /// </summary>
    public static string GetTextByFlag(string Key, bool pSilent, bool pAlt)
    {
        return GetText(Key, pSilent, pAlt ? 1 : 0);
    }

    /// <summary>
    /// The lookup does not log; an unknown key comes back as the key itself when pSilent is true
    /// and as null otherwise.
    /// </summary>
    public static string GetText(string Key, bool pSilent = true, int pAlt = 0)
    {
        LocalizedText TexC = FindCode(Key, false);

        if (TexC != null)
            return TexC.Texts[pAlt];

        return pSilent ? Key : null;
    }

    /// <summary>
    /// Needs CodeIndex built. For an unknown key, pSilent true logs it with the current menu
    /// location and returns the placeholder Codes[0], while false returns null without logging.
    /// </summary>
    public static LocalizedText FindCode(string Key, bool pSilent = true)
    {
        LocalizedText result;
        if (CodeIndex.TryGetValue(Key, out result))
            return result;

        if (pSilent)
        {
            UnityEngine.Debug.LogWarningFormat("Unknown TextCode '{0}'{1}", Key, MenuItem.DescribeLocation());
            return Codes[0];
        }

        return null;
    }
}
