/*
 * Each write forwards straight to Writer, and each line read comes from TextReader. Close flushes
 * and releases both before the base Close. StreamExtensions copies byte streams in chunks, with an
 * optional byte limit.
 */
using UnityEngine;

/// <summary>
/// Text-mode mod file: reads through TextReader and writes through Writer, either of which may be
/// null.
/// </summary>
public class TextFileStream : ModFile
{
	public System.IO.TextReader TextReader;
	public System.IO.TextWriter Writer;

	public TextFileStream()
	{
		TextReader = null;
		Writer = null;
	}
	~TextFileStream()
	{
		// A flush that fails here (its stream already finalized, a full disk) would end the process.
		try { Close(); } catch { }
	}

	/// <summary>
	/// Nulling each side after closing makes a second Close, such as the finalizer's, skip it.
	/// </summary>
	public override void Close()
	{
		if (Writer != null)
		{
			Writer.Flush();
			Writer.Close();
			Writer.Dispose();
			Writer = null;
		}

		if (TextReader != null)
		{
			TextReader.Close();
			TextReader.Dispose();
			TextReader = null;
		}

		base.Close();
	}

	public override void FlushWriter()
	{
		base.FlushWriter();
		if (Writer != null)
			Writer.Flush();
	}
	public override string ReadExtraString()
	{
		return TextReader.ReadLine();
	}
	public string ReadAll()
	{
		return TextReader.ReadToEnd();
	}

	/// <summary>
	/// Writes the byte's numeric value as decimal text, so 65 is written as "65", not "A".
	/// </summary>
	public override void WriteByteValue(byte _byte)
	{
		Writer.Write((int)_byte);
	}
	public override void WriteChar(char _char)
	{
		Writer.Write  (_char);
	}
	public override void WriteStringValue(string _str)
	{
		Writer.Write  (_str);
	}
	public void WriteRaw(string _str)
	{
		Writer.Write (_str);
	}
	public override void WriteExtraString(string _str)
	{
		Writer.WriteLine(_str);
	}
}


public static class StreamExtensions
{
	/// <summary>
	/// Copies until Read returns 0 or maxBytes is used up, and a negative maxBytes means no limit.
	/// With maxBytes 100000, the first 65536-byte read leaves 34464, and the next full read is cut
	/// to 65536 - 31072 = 34464 bytes. A maxBytes of 0 still reads once but writes nothing.
	/// </summary>
	public static void CopyStreamTo(this System.IO.Stream source, System.IO.Stream destination, int maxBytes = -1)
    {
        int count;
        while ((count = source.Read(Buffer, 0, Buffer.Length)) > 0)
        {
            if (maxBytes >= 0)
            {
                maxBytes -= count;
                if (maxBytes <= 0)
                {
                    destination.Write(Buffer, 0, count + maxBytes);
                    return;
                }
            }
            destination.Write(Buffer, 0, count);
        }
    }
    /// <summary>
    /// A single 64 KiB buffer reused by every call.
    /// </summary>
    public static byte[] Buffer = new byte[0x10000];

}
