/*
 * Loads an INI-style text file, optionally layered with mod files, offers typed lookups by section
 * and key, and writes edits back while keeping the original text. Parse scans m_strContent into
 * CSection nodes, which are linked in m_SectionsHeadTail and indexed by m_sectionMap. Each section
 * holds CEntry nodes in a list and in m_Entries, and the scan records where brackets, keys and
 * values sit in the text. Lookups go through the local maps first and then the m_sCopyIni chain.
 * Setters edit entries in place or create entries that have no text offset. Save relies on the
 * offsets left by the last Parse: it copies untouched text, splices in changed values and new
 * keys, then appends the sections created in code.
 */
using System.Collections.Generic;
using UnityEngine;

public class IniFile
{
	/// <summary>
	/// Characters that end a section name: the closing bracket, or a line break when the bracket is
	/// missing.
	/// </summary>
	private static readonly char[] s_SectionEndChars = new char[] { ']', '\n', '\r' };

	/// <summary>
	/// Holds every added section in insertion order, while m_sectionMap indexes only those whose
	/// key was unique or made unique.
	/// </summary>
	public NodeList m_SectionsHeadTail;
	/// <summary>
	/// Counter handed out as m_posBracket to sections created in code, so Save can append them in
	/// creation order (1, 2, 3...).
	/// </summary>
	public int m_NewSectionCount;
	public int m_NewEntryCount;
	/// <summary>
	/// Set once any mod file is loaded; Save refuses to write while it is set.
	/// </summary>
	public bool m_bMod;
	/// <summary>
	/// Text of the most recently loaded file; the m_pos offsets recorded by Parse index into it.
	/// </summary>
	public string m_strContent;
	/// <summary>
	/// Length of m_strContent, or -1 after a failed Load, which Good reports.
	/// </summary>
	public int m_iTotalBytes;
	public string m_sFilename;
	/// <summary>
	/// Fallback ini consulted by lookups when a section or key is not found here; Clear drops the
	/// link.
	/// </summary>
	public IniFile m_sCopyIni;

	/// <summary>
	/// A key/value pair linked into its section's list, holding the raw string, a cached number and
	/// the text offsets Save uses to rewrite it.
	/// </summary>
	public class CEntry : ListNode
	{
		/// <summary>
		/// Dirty means the string is not parsed yet, StringOnly means it was parsed into m_dvalue,
		/// and DoubleOnly means only the number exists and m_strValue is null.
		/// </summary>
		public enum ValueKind
		{
			Dirty,
			StringOnly,
			DoubleOnly,
			Clean
		}
		public string m_key;
		public string m_strValue;
		/// <summary>
		/// Value text as parsed; Save uses its length to step over the old value in m_strContent.
		/// </summary>
		public string m_origStrValue;
		public double m_dvalue;
		public CSection m_section;
		/// <summary>
		/// Offset of the key in m_strContent; the constructor's -1 marks an entry created in code,
		/// which Save writes as a new line.
		/// </summary>
		public int m_posKey;
		/// <summary>
		/// Offset of the first non-blank character after '='.
		/// </summary>
		public int m_posValue;
		public ValueKind State = ValueKind.DoubleOnly;

		public CEntry()
		{
			m_posKey = -1;
		}
		public override string ToString()
		{
			return m_key;
		}

		public void Reset()
		{
			m_strValue = m_key = m_origStrValue = null;
			m_dvalue = 0;
			m_section = null;
			State = ValueKind.DoubleOnly;
		}

		public float GetValueFloat()
		{
			return (float)GetValueDouble(false);
		}
		public int GetValueInt(bool logErrors = true)
		{
			return (int)GetValueDouble(logErrors);
		}
		/// <summary>
		/// When the state holds a number this truncates the cached double. Otherwise it parses
		/// m_strValue as a decimal long, then as hex through GameUtils.TryParseHex, and returns 0
		/// if both fail; nothing is cached, so each call parses again.
		/// </summary>
		public long GetValueLong(bool logErrors = true)
		{
			if (State != ValueKind.Dirty && State != ValueKind.StringOnly)
				return (long)m_dvalue;

			if (long.TryParse(m_strValue, out long value))
				return value;

			if (GameUtils.TryParseHex(m_strValue, out value, true))
				return value;

			if (logErrors)
				Debug.LogWarningFormat("{0} isn't a number for /{1}/{2} in CEntry.GetLong()",
									   m_strValue, m_section != null ? m_section.m_key : "<NoSection>", m_key);
			return 0;
		}
		public bool GetValueBool()
		{
			return GetValueInt(true) != 0;
		}
		/// <summary>
		/// A numeric-only entry returns its formatted number and ignores the default; otherwise the
		/// stored string is returned, replaced by defaultValue only when useDefaultIfEmpty is set
		/// and the string is null or empty.
		/// </summary>
		public string GetValueString(string defaultValue = "", bool useDefaultIfEmpty = false)
		{
			if (State == ValueKind.DoubleOnly)
				return MathUtils.FormatDouble(m_dvalue);

			if (useDefaultIfEmpty)
			{
				if (m_strValue == null || m_strValue.Length == 0)
					return defaultValue;
			}

			return m_strValue;
		}

		public void SetValue(string value)
		{
			m_strValue = value;
			State = ValueKind.Dirty;
		}
		/// <summary>
		/// Clearing m_strValue makes WriteValue format m_dvalue instead of writing an outdated
		/// string.
		/// </summary>
		public void SetValue(double value)
		{
			m_dvalue = value;
			m_strValue = null;
			State = ValueKind.DoubleOnly;
		}
		public void SetValue(bool value)
		{
			SetValue(value ? 1.0 : 0);
		}
		public void WriteValue(ModFile file)
		{
			if (m_strValue == null)
			{
				file.WriteStringValue(MathUtils.FormatDouble(m_dvalue));
			}
			else
			{
				// Parse treats "//" as the start of a comment, so it is written as two U+2215
				// division slashes; otherwise the value would be cut there on the next load.
				if (m_strValue.IndexOf("//") >= 0)
				{
					file.WriteStringValue(m_strValue.Replace("//", "∕∕"));
				}
				else
				{
					file.WriteStringValue(m_strValue);
				}
			}
		}
		/// <summary>
		/// Parses the string at most once, because a Dirty entry becomes StringOnly and later calls
		/// return the cached m_dvalue. If TryParseDouble fails but the text starts with a digit,
		/// GameUtils.ParseDouble is tried; any other text only logs a warning, and only when
		/// logErrors is set.
		/// </summary>
		public double GetValueDouble(bool logErrors = false)
		{
			if (State == ValueKind.Dirty)
			{
				State = ValueKind.StringOnly;
				if (MathUtils.TryParseDouble(m_strValue, out m_dvalue))
				{
					// Done
				}
				else if (!string.IsNullOrEmpty(m_strValue))
				{
					char firstChar = m_strValue[0];
					if (firstChar >= '0' && firstChar <= '9')
					{
						m_dvalue = GameUtils.ParseDouble(m_strValue, 0);
					}
					else
					{
						if (logErrors)
							Debug.LogWarningFormat("'{0}' isn't a number for /{1}/{2} in CEntry.GetValue()\n",
												   m_strValue, m_section != null ? m_section.m_key : "<NoSection>", m_key);
					}
				}
			}
			return m_dvalue;
		}
		/// <summary>
		/// Copies the value and its state, but not the key, the section or the text offsets.
		/// </summary>
		public void CopyValue(CEntry other)
		{
			m_strValue = other.m_strValue;
			m_dvalue = other.m_dvalue;
			State = other.State;
		}
		public bool HasValueChanged()
		{
			return (int)State >= 2;
		}
	}
	/// <summary>
	/// A named group of entries: m_headEntry starts the linked list that AddEntry keeps, and
	/// m_Entries indexes that list by key.
	/// </summary>
	public class CSection : ListNode
	{
		public string m_key;
		public int m_count;
		public CEntry m_headEntry;
		/// <summary>
		/// Set for sections created in code; Save appends these after the original text.
		/// </summary>
		public bool m_IsMod;
		/// <summary>
		/// When set, Save leaves this section out of the output.
		/// </summary>
		public bool m_Erase;
		/// <summary>
		/// Matching section from m_sCopyIni that GetOrigEntry falls back to; it is reassigned by
		/// every GetOrigSection lookup of this name.
		/// </summary>
		public CSection m_oldSection;
		/// <summary>
		/// For parsed sections, the offset just past '['; for created ones, a creation sequence
		/// number.
		/// </summary>
		public int m_posBracket;
		public int m_index;

		public override string ToString()
		{
			return m_key;
		}
		public CEntry LastEntry()
		{
			if (m_headEntry == null)
				return null;
			return m_headEntry.FindLast() as CEntry;
		}
		/// <summary>
		/// Looks up the key locally, then recursively through m_oldSection unless localOnly is set.
		/// Because m_oldSection comes from the last GetOrigSection call, a section fetched with
		/// localOnly has no fallback.
		/// </summary>
		public CEntry GetOrigEntry(string key, bool localOnly = false)
		{
			if (m_Entries.TryGetValue(key, out CEntry entry))
				return entry;

			if (m_oldSection != null && !localOnly)
				return m_oldSection.GetOrigEntry(key, false);

			return null;
		}
		public string GetValue(string key, string defaultValue, bool useDefaultIfEmpty = true)
		{
			CEntry entry = GetOrigEntry(key);
			if (entry == null)
				return defaultValue;

			return entry.GetValueString(defaultValue, useDefaultIfEmpty);
		}
		public bool GetValue(string key, string defaultValue, out string value, bool useDefaultIfEmpty = true)
		{
			CEntry entry = GetOrigEntry(key);
			if (entry == null)
			{
				value = defaultValue;
				return false;
			}
			value = entry.GetValueString(defaultValue, useDefaultIfEmpty);
			return true;
		}
		public bool GetValue(string key, bool defaultValue)
		{
			return GetValueInt(key, GameUtils.ToInt(defaultValue)) != 0;
		}
		public int GetValueInt(string key, int defaultValue, bool logErrors = true)
		{
			CEntry entry = GetOrigEntry(key);
			if (entry == null)
				return defaultValue;

			return entry.GetValueInt(logErrors);
		}
		public long GetValueLong(string key, long defaultValue, bool logErrors = true)
		{
			CEntry entry = GetOrigEntry(key);
			if (entry == null)
				return defaultValue;

			return entry.GetValueLong(logErrors);
		}
		public float GetValueFloat(string key, float defaultValue, bool logErrors = true)
		{
			return (float)GetValueDouble(key, defaultValue, logErrors);
		}
		public double GetValueDouble(string key, double defaultValue, bool logErrors = true)
		{
			CEntry entry = GetOrigEntry(key);
			if (entry == null)
				return defaultValue;

			return entry.GetValueDouble(logErrors);
		}
		/// <summary>
		/// Only a local entry is edited; a missing one is created through IniFile.SetValue in this
		/// ini, even when the copy ini has the key.
		/// </summary>
		public bool SetValue(string key, string value, IniFile ini)
		{
			CAssert.Check(value != null, "Setting a NULL value");
			CEntry entry = GetOrigEntry(key, true);
			if (entry == null)
			{
				return ini.SetValue(m_key, key, value);
			}

			entry.SetValue(value);
			return true;
		}
		public bool SetValue(string key, double value, IniFile ini)
		{
			CEntry entry = GetOrigEntry(key, true);
			if (entry == null)
			{
				return ini.SetValue(m_key, key, value);
			}

			entry.SetValue(value);
			return true;
		}
		public bool SetValue(string key, bool value, IniFile ini)
		{
			return SetValue(key, value ? 1.0 : 0, ini);
		}

		/// <summary>
		/// Only the first entry with a given key is indexed here; later duplicates stay in the list
		/// only.
		/// </summary>
		public Dictionary<string, CEntry> m_Entries = new Dictionary<string, CEntry>();
	}

	/// <summary>
	/// Maps keys to sections; every section lookup goes through this map, not through the list.
	/// </summary>
	public System.Collections.Generic.Dictionary<string, CSection> m_sectionMap = new System.Collections.Generic.Dictionary<string, CSection>();
	/// <summary>
	/// Replaces a leading "Self" path component in SplitPathWithPrefix.
	/// </summary>
	public string m_sComputerName = "Self";
	/// <summary>
	/// Returns the index just past the next '\n' at or after pos, or -1 when no line break remains.
	/// </summary>
	public int NextLine(int pos)
	{
		pos = m_strContent.IndexOf('\n', pos);
		if (pos >= 0)
		{
			pos++;
		}
		return pos;
	}
	public char ReadChar(ref int pos)
	{
		if (pos >= m_strContent.Length)
		{
			pos++;
			return '\0';
		}

		char c = m_strContent[pos++];
		if (c == '/' && pos < m_strContent.Length && m_strContent[pos] == '*')
		{
			int commentEnd = m_strContent.IndexOf("*/", pos + 1);
			if (commentEnd >= 0)
			{
				pos = commentEnd;
				return ReadChar(ref pos);
			}
		}
		return c;
	}
	/// <summary>
	/// Lines before the first '[' are skipped. Each header creates a section, or reuses one in mod
	/// mode, and each following line becomes an entry until a line starts with '['. In mod mode a
	/// key already present in this ini or its copy chain keeps its node and only gets a new value.
	/// </summary>
	public void Parse(bool isMod, bool allowDuplicates)
	{
		int pos = 0;
		while (true)
		{
			char c = ReadChar(ref pos);
			if (c != '[')
			{
				// pos - 1 makes the search include the character just read, in case it was the
				// line break itself.
				pos = NextLine(pos - 1);
				if (pos < 0)
					break;
				continue;
			}

			// pos is just past '[', so the name runs up to ']' or the end of the line; with
			// neither left, parsing stops.
			int sectionEnd = m_strContent.IndexOfAny(s_SectionEndChars, pos);
			if (sectionEnd < 0)
				break;

			string name = m_strContent.Substring(pos, sectionEnd - pos);
			CSection section;
			// Outside mod mode every header makes a new section, and AddSection renames or rejects
			// a repeated name.
			if (!isMod || (section = GetOrigSection(name, false, false)) == null)
			{
				section = new CSection { m_key = name };
				AddSection(section, allowDuplicates);
			}
			section.m_posBracket = pos;
			pos = NextLine(pos);

			while (pos >= 0 && pos < m_strContent.Length)
			{
				c = m_strContent[pos];
				if (c == '[')
					break;

				// Any line that starts with a blank, tab or line break is skipped whole, so
				// indented keys are ignored.
				if (c == '\n' || c == '\r' || c == ' ' || c == '\t')
				{
					pos = NextLine(pos);
					continue;
				}

				if (c == '/' && GameUtils.CharAt(m_strContent, pos + 1) == '/')
				{
					pos = NextLine(pos);
					continue;
				}
				// OK so it's a (potential) Entry. But is it a real one ?
				int keyStart = pos++;
				do
				{
					c = ReadChar(ref pos);
				}
				while (c != ' ' && c != '\t' && c != '=' && c != '\n' && c != '\r' && c != '\0' && (c != '/' || GameUtils.CharAt(m_strContent, pos) != '/'));

				// For "speed=5" at offset 0, the key loop stops after reading '=' with pos at 6,
				// so the key is Substring(0, 5), which is "speed".
				name = m_strContent.Substring(keyStart, (pos - 1) - keyStart);
				CEntry entry;
				// In mod mode an existing key keeps its node, and only its value is replaced
				// below.
				if (!isMod || (entry = section.GetOrigEntry(name, false)) == null)
				{
					// Dirty defers number parsing to the first read. Head insertion leaves parsed
					// entries in reverse file order, which is harmless because Save orders them by
					// m_posKey.
					entry = new CEntry { m_key = name, m_posKey = keyStart, State = CEntry.ValueKind.Dirty };
					AddEntry(section, entry, true);
				}

				// Found the entry name. Is there a '=' ?
				int nextPos = pos - 1;
				// Blanks ?
				while (c == ' ' || c == '\t')
					c = ReadChar(ref pos);

				if (c == '=')
				{
					// Ok found a '='.
					// Maybe a end of line or a comment...
					do
					{
						c = ReadChar(ref pos);
					}
					while (c == ' ' || c == '\t');

					// pos - 1 is the first non-blank character after '=', or the line end when the
					// value is empty.
					entry.m_posValue = pos - 1;

					while (c != '\n' && c != '\r' && c != '\0' && (c != '/' || GameUtils.CharAt(m_strContent, pos) != '/'))
					{
						c = ReadChar(ref pos);
					}
					// Steps back so pos indexes the terminator (line break, "//" or end of text),
					// which keeps it out of the value.
					pos--;

					nextPos = NextLine(pos);
					// Trailing blanks and tabs are trimmed, so for "a = 5  // note" the stored
					// value is "5".
					if (pos > entry.m_posValue)
					{
						do
						{
							c = m_strContent[pos - 1];
							if (c != ' ' && c != '\t')
								break;

							pos--;
						}
						while (pos != entry.m_posValue);
					}

					entry.m_strValue = m_strContent.Substring(entry.m_posValue, pos - entry.m_posValue);
					pos = nextPos;
				}
				else
				{
					// A key without '=' gets an empty value. In a mod file it is also removed from
					// the lookup map, which hides the key. pos - 1 puts the character just read, which
					// may be the newline, back into the newline search.
					pos = NextLine(pos - 1);
					entry.m_strValue = string.Empty;
					if (isMod)
						section.m_Entries.Remove(entry.m_key);
				}
				// Save uses the length of this original text to skip the old value when rewriting.
				entry.m_origStrValue = entry.m_strValue;
				continue;
			}

			if (pos < 0)
				break;
		}
	}
	/// <summary>
	/// Resets the section's links and flags, appends it to the list, then registers its key. With
	/// allowDuplicates a repeated name gets a numeric suffix, so the second "[Item]" becomes
	/// "Item.000" and the third "Item.001". Without it the section stays in the list but is only
	/// warned about and kept out of m_sectionMap.
	/// </summary>
	public void AddSection(CSection section, bool allowDuplicates = false)
	{
		CAssert.Check(section != null);
		section.m_headEntry = null;
		section.m_count = 0;
		section.m_IsMod = false;
		section.m_Erase = false;
		section.m_oldSection = null;
		// The index is the list count before appending, so the first section gets 0.
		section.m_index = m_SectionsHeadTail.ItemCount;
		m_SectionsHeadTail.Add(section);
		CSection existing;
		if (m_sectionMap.TryGetValue(section.m_key, out existing))
		{
			if (allowDuplicates == true)
			{
				string baseKey = section.m_key;
				int index;
				for (index = 0; index < 100000; index++)
				{
					section.m_key = baseKey + '.' + index.ToString("D3");
					if (!m_sectionMap.TryGetValue(section.m_key, out existing))
					{
						m_sectionMap.Add(section.m_key, section);
						break;
					}
				}
				if (index == 100000)
				{
					Debug.LogWarningFormat("Section '{0}' is already duplicated {1} times in '{2}'", baseKey, 100000, m_sFilename);
					return;
				}
			}
			else
			{
				Debug.LogWarningFormat("Section '{0}' appears more than once in '{1}'", section.m_key, m_sFilename);
				return;
			}
		}
		else
		{
			m_sectionMap[section.m_key] = section;
		}
	}
	/// <summary>
	/// Clears m_origStrValue, so callers that need it must set it afterwards. A duplicate key is
	/// still linked and counted but only warned about, not indexed. Entries go at the head when
	/// atHead is set or the section is erased; otherwise they go in ordinal key order, so "b"
	/// inserted into "a","c" is linked before "c", and a key greater than all others is linked
	/// after the last.
	/// </summary>
	public void AddEntry(CSection section, CEntry entry, bool atHead = false)
	{
		CAssert.Check(section != null);
		CAssert.Check(entry != null);

		entry.m_origStrValue = null;
		section.m_count++;
		entry.m_section = section;

		if (section.m_Entries.TryGetValue(entry.m_key, out CEntry other))
		{
			Debug.LogWarningFormat("Entry '{0}' appears more than once in Section '{1}' of '{2}'\n",
								   entry.m_key, section.m_key, m_sFilename);
		}
		else
		{
			section.m_Entries[entry.m_key] = entry;
		}

		if (atHead == true || section.m_Erase)
		{
			if (section.m_headEntry != null)
			{
				entry.InsertBefore(section.m_headEntry);
			}
			section.m_headEntry = entry;
			return;
		}

		other = section.m_headEntry;
		if (other == null)
		{
			section.m_headEntry = entry;
			return;
		}

		while (string.CompareOrdinal(entry.m_key, other.m_key) > 0)
		{
			if (other.Next == null)
			{
				entry.InsertAfter(other);
				return;
			}
			other = other.Next as CEntry;
		}

		entry.InsertBefore(other);
		// Inserting before the old head makes the new entry the head.
		if (other == section.m_headEntry)
			section.m_headEntry = entry;
	}
	/// <summary>
	/// Requires the section to be empty; this does not unlink any entries.
	/// </summary>
	public void RemoveSection(CSection section)
	{
		CAssert.Check(section != null);
		CAssert.Check(section.m_count == 0);
		m_SectionsHeadTail.Remove(section);
		m_sectionMap.Remove(section.m_key);
	}
	/// <summary>
	/// Moving m_headEntry forward first keeps the section's list start valid once this node is
	/// unlinked.
	/// </summary>
	public void RemoveEntry(CEntry entry)
	{
		CAssert.Check(entry != null);
		CAssert.Check(entry.m_section != null);
		if (entry.m_section != null)
		{
			if (entry == entry.m_section.m_headEntry)
			{
				entry.m_section.m_headEntry = entry.Next as CEntry;
				if (entry.m_section.m_headEntry != null)
					entry.m_section.m_headEntry.Previous = null;
			}
			entry.m_section.m_Entries.Remove(entry.m_key);
			entry.m_section.m_count--;
			CAssert.Check(entry.m_section.m_count >= 0);
		}
		entry.Remove();
	}
	public int GetSectionCount()
	{
		if (m_SectionsHeadTail == null)
			return 0;
		return m_SectionsHeadTail.ItemCount;
	}

	/// <summary>
	/// A local hit also refreshes m_oldSection from the copy ini, or clears it when localOnly is
	/// set, and later GetOrigEntry calls depend on that. On a miss it returns the copy ini's own
	/// section object unless localOnly is set. With create, a new section takes the next
	/// m_NewSectionCount as its position and is marked m_IsMod after AddSection, because AddSection
	/// resets that flag.
	/// </summary>
	public CSection GetOrigSection(string sectionName, bool create = false, bool localOnly = false)
	{
		CAssert.Check(sectionName != null);
		if (m_sectionMap.TryGetValue(sectionName, out CSection section))
		{
			if (m_sCopyIni != null && !localOnly)
			{
				section.m_oldSection = m_sCopyIni.GetOrigSection(sectionName, false, false);
			}
			else
			{
				section.m_oldSection = null;
			}

			return section;
		}
		else if (m_sCopyIni != null && !localOnly)
		{
			section = m_sCopyIni.GetOrigSection(sectionName, false, false);
			if (section != null)
				return section;
		}

		if (create == true)
		{
			CSection newSection = new CSection
			{
				m_posBracket = ++m_NewSectionCount,
				m_key = sectionName
			};

			section = newSection;
			AddSection(section, false);
			section.m_IsMod = true;
			return section;
		}
		return null;
	}

	/// <summary>
	/// Null names return null instead of reaching the assertion in GetOrigSection.
	/// </summary>
	public CEntry GetEntry(string sectionName, string key, bool localOnly = false)
	{
		if (sectionName == null || key == null)
			return null;

		CSection section = GetOrigSection(sectionName, false, localOnly);

		if (section == null)
			return null;
		return section.GetOrigEntry(key, false);
	}

	/// <summary>
	/// Resets the content and sections and drops the copy ini link; m_sFilename and the counters
	/// are kept.
	/// </summary>
	public void Clear()
	{
		m_strContent = null;
		m_SectionsHeadTail = new NodeList();
		m_sectionMap.Clear();

		if (m_sCopyIni != null)
		{
			m_sCopyIni = null;
		}
	}

	/// <summary>
	/// Loads the base file, then each existing mod variant of it, walking the mod folder list from
	/// the last folder to the first. Later loads overwrite values from earlier ones, and every mod
	/// load sets m_bMod, which blocks Save.
	/// </summary>
	public IniFile(string filename = null, bool logMissing = true, bool allowDuplicates = false)
	{
		m_strContent = null;
		m_iTotalBytes = 0;
		m_SectionsHeadTail = new NodeList();
		m_NewSectionCount = m_NewEntryCount = 0;
		m_sCopyIni = null;

		if (filename != null)
		{
			// Load Main ini
			Load(filename, logMissing, false, allowDuplicates);

			// Load Mods
			if (ModFile.ModPaths != null)
			{
				string modFilename = ModFile.AppendModSuffix(filename);
				ModFolder folder = ModFile.ModPaths.GetLast() as ModFolder;
				while (folder != null)
				{
					string modPath = folder.FolderPath + modFilename;
					if (ModFile.FileExists(modPath, false))
					{
						Load(modPath, true, true, allowDuplicates);
					}
					folder = folder.Previous as ModFolder;
				}
			}
		}
	}
	public CSection FirstSection()
	{
		return m_SectionsHeadTail.Head as CSection;
	}
	public CSection LastSection()
	{
		return m_SectionsHeadTail.GetLast() as CSection;
	}

	/// <summary>
	/// False only after a Load that found no file.
	/// </summary>
	public bool Good()
	{
		return m_iTotalBytes >= 0;
	}
	/// <summary>
	/// A base load records the filename and clears all sections first, while a mod load parses on
	/// top of the existing ones. m_strContent is replaced either way, so it holds only the latest
	/// file's text.
	/// </summary>
	public bool Load(string filename, bool logMissing = true, bool isMod = false, bool allowDuplicates = false)
	{
		CAssert.Check(filename != null);
		if (!isMod)
		{
			m_sFilename = filename;
			m_bMod = false;
			Clear();
		}
		else
		{
			m_bMod = true;
		}

		m_strContent = ModFile.ReadAllText(filename, false);
		if (m_strContent == null)
		{
			if (logMissing == true)
			{
				Debug.LogWarningFormat("Can't find Ini '{0}'\n", filename);
			}
			m_iTotalBytes = -1;
			return false;
		}

		m_iTotalBytes = m_strContent.Length;

		Parse(isMod, allowDuplicates);

		return true;
	}
	/// <summary>
	/// Writes to filename plus "-new" and moves that file onto the target at the end. pos tracks
	/// how far m_strContent has been copied. Each pass picks the parsed section with the lowest
	/// m_posBracket at or after pos, copies the text up to its name and rewrites its entries. When
	/// no parsed section is left, the rest of the text is copied and the created sections follow in
	/// creation order.
	/// </summary>
	public bool Save(string filename = null)
	{
		if (filename == null)
			filename = m_sFilename;
		if (m_bMod)
		{
			CAssert.Check(false, "Trying to save a Modded .ini => " + filename);
			return false;
		}
		if (ModFile.IsAbsolutePath(filename))
			filename = ModFile.GetPersistentDataPath() + filename;
		string tempFilename = filename + "-new";
		ModFile writer = ModFile.CreateTextWriter(tempFilename, false);
		if (writer == null)
		{
			Debug.LogWarning("Warning: can't create '" + tempFilename + "' (read only file ?)\n");
			return false;
		}

		char closeBracket = ']', openBracket = '[', tab = '\t', equals = '=';
		string newLine = "\r\n";

		int pos = 0;
		CSection current = null;
		bool skipCopy = false;
		bool modSeparatorWritten = false;

		while (true)
		{
			CSection section = m_SectionsHeadTail.Head as CSection;
			CSection next = null;
			// Parsed sections are searched only until the first created section is written; after
			// that, current stays non-null.
			if (current == null)
			{
				while (section != null)
				{
					if (section.m_posBracket >= pos && !section.m_IsMod)
					{
						if (next == null || section.m_posBracket < next.m_posBracket)
							next = section;
					}
					section = section.Next as CSection;
				}
			}

			if (next == null)
			{
				section = m_SectionsHeadTail.Head as CSection;
				if (current == null && !skipCopy)
				{
					// Copies whatever follows the last parsed section, unless an erased section
					// set skipCopy.
					int remaining = m_iTotalBytes - pos;
					CAssert.Check(remaining >= 0 || m_iTotalBytes < 0);
					if (remaining > 0)
					{
						writer.WriteStringValue(m_strContent.Substring(pos, remaining));
					}
				}

				while (section != null)
				{
					if (section.m_IsMod)
					{
						if (current == null || section.m_posBracket > current.m_posBracket)
						{
							if (next == null || section.m_posBracket < next.m_posBracket)
							{
								next = section;
							}
						}
					}
					section = section.Next as CSection;
				}

				// Two blank lines separate the original text from the first appended section,
				// unless the file was empty.
				if (next != null && modSeparatorWritten == false && next.m_Erase == false)
				{
					if (m_iTotalBytes > 0)
					{
						writer.WriteStringValue(newLine);
						writer.WriteStringValue(newLine);
					}
					modSeparatorWritten = true;
				}

				current = next;
			}

			if (next == null)
				break;

			section = next;
			// An erased section is not written. For a parsed one, the text up to just before its
			// '[' is copied and pos jumps past its name; skipCopy then drops the rest of its
			// original text, because the next section writes its own '[' instead of copying.
			if (section.m_Erase == true)
			{
				if (section.m_IsMod == false)
				{
					if (skipCopy == false)
					{
						writer.WriteStringValue(m_strContent.Substring(pos, section.m_posBracket - pos - 1));
					}

					pos = section.m_posBracket + section.m_key.Length + 1;
				}
				skipCopy = true;
				continue;
			}

			if (section.m_IsMod == true)
			{
				writer.WriteChar(openBracket);
			}
			else
			{
				if (skipCopy == false)
				{
					// Copies through the '[', since m_posBracket is the offset just past it; pos
					// then skips the name and ']' so the header is rewritten from m_key.
					writer.WriteStringValue(m_strContent.Substring(pos, section.m_posBracket - pos));
				}
				else
				{
					writer.WriteChar(openBracket);
				}

				pos = section.m_posBracket + section.m_key.Length + 1;
				skipCopy = false;
			}

			writer.WriteStringValue(section.m_key);
			writer.WriteChar(closeBracket);
			CEntry newEntry = section.m_headEntry;

			// first means no new entry has been written yet; fromHead means the search for new
			// entries still starts at the list head.
			bool first = true, fromHead = true;

			while (true)
			{
				CEntry entry;
				CEntry found = null;
				if (newEntry != null)
				{
					if (fromHead == true)
					{
						entry = section.m_headEntry;
						fromHead = false;
					}
					else
					{
						entry = newEntry.Next as CEntry;
					}

					// Created entries (m_posKey < 0) are found in list order, and each search
					// resumes after the previous one.
					for (; entry != null; entry = entry.Next as CEntry)
					{
						if (entry.m_posKey < 0)
						{
							found = entry;
							break;
						}
					}
					newEntry = found;
				}

				// When no new entries are left, or before the first one is written, this locates
				// the parsed entry with the smallest key offset not yet copied.
				if (found == null | first) // didn't find new key, or first time
				{
					entry = section.m_headEntry;
					found = null;
					while (entry != null)
					{
						if (entry.m_posKey >= pos && entry.m_posKey < (pos + m_iTotalBytes))
						{
							if (found == null || entry.m_posKey < found.m_posKey)
							{
								found = entry;
							}
						}
						entry = entry.Next as CEntry;
					}
				}

				if (newEntry != null)
				{
					// New entries go just before the section's first parsed key, after the header
					// and any text in between; a section with no parsed keys starts them on a new
					// line.
					if (first == true)
					{
						if (found != null)
						{
							writer.WriteStringValue(m_strContent.Substring(pos, found.m_posKey - pos));
							pos = found.m_posKey;
						}
						else
						{
							writer.WriteStringValue(newLine);
						}
						first = false;
					}

					entry = newEntry;
					int keyLength = entry.m_key.Length;
					writer.WriteStringValue(entry.m_key);
					// Pads with tabs toward a column: a 5-character key gets two tabs (5, then
					// 13), a 12-character key gets one, and a key of 16 or more characters gets
					// none.
					for (; keyLength < 16; keyLength += 8)
						writer.WriteChar(tab);

					writer.WriteChar(equals);
					writer.WriteChar(tab);

					entry.WriteValue(writer);

					writer.WriteStringValue(newLine);
					continue;
				}
				else
				{
					if (found == null)
						break;
					entry = found;

					if (entry.m_posKey > pos)
					{
						writer.WriteStringValue(m_strContent.Substring(pos, entry.m_posKey - pos));
						pos = entry.m_posKey;
					}
					else
					{
						CAssert.Check(entry.m_posKey == pos);
					}

					int keyLength = entry.m_key.Length;
					// The original text between key and value is kept. For "speed = 5" at offset
					// 0, m_posValue is 8, so 8 - 0 - 5 = 3 characters, " = ", are copied.
					int separatorLength = entry.m_posValue - entry.m_posKey - keyLength;
					writer.WriteStringValue(entry.m_key);
					if (separatorLength > 0)
					{
						writer.WriteStringValue(m_strContent.Substring(entry.m_posKey + keyLength, separatorLength));
					}
					else if (separatorLength < 0)
					{
						Debug.LogErrorFormat("Ini entry mismatch for entry '/{0}/{1}", entry.m_section != null ? entry.m_section.m_key : "<NoSection>", entry.m_key);
					}

					entry.WriteValue(writer);

					CAssert.Check(entry.m_origStrValue != null);

					// pos skips the old value text, or only the key when there was no '=', so a
					// trailing comment on the line is copied unchanged after the new value.
					if (entry.m_posValue > entry.m_posKey)
					{
						pos = entry.m_posValue + entry.m_origStrValue.Length;
					}
					else
					{
						pos = entry.m_posKey + entry.m_key.Length;
					}
				}
			}

			if (section.m_IsMod == true)
			{
				writer.WriteStringValue(newLine);
				writer.WriteStringValue(newLine);
			}
		}

		ModFile.Close(ref writer);
		// The target is replaced only after the complete output has been written and closed.
		ModFile.SafeRenameFile(tempFilename, filename);

		return true;
	}

	/// <summary>
	/// A miss falls back to m_sCopyIni's GetString, which applies its own copy chain.
	/// </summary>
	public string GetString(string sectionName, string key, string defaultValue)
	{
		CEntry entry = GetEntry(sectionName, key, false);
		if (entry == null)
		{
			if (m_sCopyIni != null)
			{
				return m_sCopyIni.GetString(sectionName, key, defaultValue);
			}
			return defaultValue;
		}
		return entry.GetValueString(defaultValue, false);
	}
	public bool GetBool(string sectionName, string key, bool defaultValue) { return GetInt(sectionName, key, defaultValue ? 1 : 0, true) != 0; }
	/// <summary>
	/// The fallback call passes defaultValue but not logErrors.
	/// </summary>
	public int GetInt(string sectionName, string key, int defaultValue = 0, bool logErrors = true)
	{
		CEntry entry = GetEntry(sectionName, key, false);
		if (entry == null)
		{
			if (m_sCopyIni != null)
			{
				return m_sCopyIni.GetInt(sectionName, key, defaultValue);
			}
			return defaultValue;
		}
		return entry.GetValueInt(logErrors);
	}
	public long GetLong(string sectionName, string key, long defaultValue, bool logErrors = true)
	{
		CEntry entry = GetEntry(sectionName, key, false);
		if (entry == null)
		{
			if (m_sCopyIni != null)
			{
				return m_sCopyIni.GetLong(sectionName, key, defaultValue);
			}
			return defaultValue;
		}
		return entry.GetValueLong(logErrors);
	}
	public double GetDouble(string sectionName, string key, double defaultValue, bool logErrors = true)
	{
		CEntry entry = GetEntry(sectionName, key, false);
		if (entry == null)
		{
			if (m_sCopyIni != null)
			{
				return m_sCopyIni.GetDouble(sectionName, key, defaultValue);
			}
			return defaultValue;
		}
		return entry.GetValueDouble(logErrors);
	}
	public float GetFloat(string sectionName, string key, float defaultValue) { return (float)GetDouble(sectionName, key, defaultValue); }
	/// <summary>
	/// Looks only in this ini. A missing entry is created in a section found or created locally,
	/// with m_posKey -1, so Save writes it as a new line. m_origStrValue is set after AddEntry
	/// because AddEntry clears it.
	/// </summary>
	public bool SetValue(string sectionName, string key, string value)
	{
		CAssert.Check(value != null, "Naughty zeroptr in CTooIni::SetValue!\n");

		CEntry entry = GetEntry(sectionName, key, true);

		if (entry == null)
		{
			CSection section = GetOrigSection(sectionName, true, true);
			if (section == null)
				return false;

			entry = new CEntry();

			m_NewEntryCount++;
			entry.m_key = key;
			entry.SetValue(value);

			AddEntry(section, entry, false);
			entry.m_origStrValue = entry.m_strValue;
			return true;
		}
		entry.SetValue(value);
		return true;
	}
	public bool SetValue(string sectionName, string key, bool value)
	{
		return SetValue(sectionName, key, value ? 1 : 0);
	}
	public bool SetValue(string sectionName, string key, ulong value)
	{
		return SetValue(sectionName, key, value.ToString());
	}
	/// <summary>
	/// Uses the same lookup and creation as the string overload; the placeholder 0.0 is replaced by
	/// the final SetValue.
	/// </summary>
	public bool SetValue(string sectionName, string key, double value)
	{
		CEntry entry = GetEntry(sectionName, key, true);

		if (entry == null)
		{
			CSection section = GetOrigSection(sectionName, true, true);
			if (section == null)
				return false;  // Couldn't find mother section

			entry = new CEntry();

			m_NewEntryCount++;
			entry.m_key = key;
			entry.SetValue(0.0);

			AddEntry(section, entry, false);
		}
		entry.SetValue(value);
		return true;
	}

	/// <summary>
	/// Fetches the local section without copy-ini fallback and marks it for erasing; entries added
	/// to it later go in at the head.
	/// </summary>
	public CSection GetAndOverwriteSection(string sectionName, bool erase = true, bool create = true)
	{
		CSection section = GetOrigSection(sectionName, create, true);
		if (section != null)
		{
			section.m_Erase = erase;
		}
		return section;
	}

	/// <summary>
	/// A leading '{' also drops the last character, so "{A.B}" becomes ["A", "B"].
	/// </summary>
	public static string[] SplitPath(string path)
	{
		if (path[0] == '{')
			path = path.Substring(1, path.Length - 2);
		return path.Split('.');
	}
	/// <summary>
	/// Text before '&gt;' becomes the prefix. For "{T&gt;A.B}", start is 1 and length 5; '&gt;' at
	/// index 2 gives prefix "T", then length 3 and start 3 leave "A.B". Without '&gt;' the prefix
	/// is null.
	/// </summary>
	public string[] SplitPathWithPrefix(string path, out string prefix)
	{
		int start = 0;
		int length = path.Length;
		if (path[0] == '{')
		{
			start = 1;
			length -= 2;
		}
		int separator = path.IndexOf('>');
		if (separator >= 0)
		{
			prefix = path.Substring(start, separator - start);
			length -= separator - start + 1;
			start = separator + 1;
		}
		else
		{
			prefix = null;
		}
		if (start > 0)
			path = path.Substring(start, length);
		string[] parts = path.Split('.');
		if (parts[0] == "Self")
			parts[0] = m_sComputerName;
		return parts;
	}
	/// <summary>
	/// Assumes at least two parts; anything after a second dot is ignored.
	/// </summary>
	public CEntry GetEntryByPath(string path, bool localOnly = false)
	{
		string[] parts = SplitPath(path);
		return GetEntry(parts[0], parts[1], localOnly);
	}
	public float GetFloatByPath(string path, float defaultValue = 0f)
	{
		string[] parts = SplitPath(path);
		return GetFloat(parts[0], parts[1], defaultValue);
	}
	public double GetDoubleByPath(string path, double defaultValue = 0d)
	{
		string[] parts = SplitPath(path);
		if (parts.Length != 2)
		{
			// A malformed path returns 0, not defaultValue.
			Debug.LogWarningFormat("Warning: '{0}' isn't an Ini{1}", path, MenuItem.DescribeLocation());
			return 0d;
		}
		return GetDouble(parts[0], parts[1], defaultValue, true);
	}
	/// <summary>
	/// Without a prefix this returns the entry's string. A non-empty prefix is joined to the
	/// entry's integer written as two digits and looked up with Language.GetText, so prefix "Rank"
	/// and value 3 give "Rank03". An empty prefix, as in "{&gt;A.B}", looks up the entry's string
	/// as a text key, or the single part itself when there is no dot.
	/// </summary>
	public string GetText(string path, string defaultValue = "", int index = 0)
	{
		string prefix;
		string[] parts = SplitPathWithPrefix(path, out prefix);
		if (prefix == null)
		{
			if (parts.Length < 2)
			{
				Debug.LogWarningFormat("'{0}' isn't a {{Section.Entry}} string. You wanted to call GetString(Section, Entry, Default), right ?\n", path);
				return string.Empty;
			}
			return GetString(parts[0], parts[1], defaultValue);
		}
		if (prefix.Length > 0)
		{
			return Language.GetText(prefix + string.Format("{0:00}", GetInt(parts[0], parts[1], 0, true)), true, index);
		}
		if (parts.Length <= 1)
		{
			return Language.GetText(parts[0], true, index);
		}
		return Language.GetText(GetString(parts[0], parts[1], string.Empty), true, index);
	}
}
