/// <summary>
/// Frame-time samples for a smoothed frame rate. A struct, so the default value of a field is usable.
/// </summary>
public struct SSmoothFps
{
	private float[]	m_Samples;
	private int		m_Index;
	private int		m_Count;

//----------------------------------------------------------------------------
	public void Init(int sampleCount)
	{
		m_Samples = new float[sampleCount];
		m_Index = 0;
		m_Count = 0;
	}
}
