using UnityEngine;

/// <summary>
/// Frames per second averaged over a fixed period of real time.
/// </summary>
public class SFps
{
	private float	m_Period;
	private float	m_StartTime;
	private int		m_Frames;
	private float	m_Fps;

//----------------------------------------------------------------------------
	public SFps(float periodSeconds)
	{
		m_Period = periodSeconds;
		m_StartTime = Time.realtimeSinceStartup;
		m_Frames = 0;
		m_Fps = 0f;
	}

//----------------------------------------------------------------------------
	// Counts one frame; returns true when a period has passed and a new average is ready.
	public bool Update()
	{
		m_Frames++;
		float elapsed = Time.realtimeSinceStartup - m_StartTime;
		if(elapsed < m_Period)
			return false;
		m_Fps = m_Frames / elapsed;
		m_Frames = 0;
		m_StartTime += elapsed;
		return true;
	}

//----------------------------------------------------------------------------
	public float Get()
	{
		return m_Fps;
	}
}
