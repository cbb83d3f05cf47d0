using System.Text;

/// <summary>
/// StringBuilder that grows in place with +=, so building a key or a line allocates no new builder.
/// </summary>
public class CStringBuilder
{
	public StringBuilder m_Sb;

//----------------------------------------------------------------------------
	public CStringBuilder()
	{
		m_Sb = new StringBuilder();
	}

//----------------------------------------------------------------------------
	public CStringBuilder(int capacity)
	{
		m_Sb = new StringBuilder(capacity);
	}

//----------------------------------------------------------------------------
	public int Length
	{
		get { return m_Sb.Length; }
		set { m_Sb.Length = value; }
	}

//----------------------------------------------------------------------------
	// Appends to the builder itself and returns it, so "b += s" keeps the same instance.
	public static CStringBuilder operator +(CStringBuilder builder, string s)
	{
		builder.m_Sb.Append(s);
		return builder;
	}

//----------------------------------------------------------------------------
	public static CStringBuilder operator +(CStringBuilder builder, char c)
	{
		builder.m_Sb.Append(c);
		return builder;
	}

//----------------------------------------------------------------------------
	public override string ToString()
	{
		return m_Sb.ToString();
	}
}
