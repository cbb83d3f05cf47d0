using UnityEngine;

/// <summary>
/// Visibility of a menu 3D object (a model drawn by a menu entry, or the 3D menu camera): it stays
/// shown while SetVisible is called every frame and is hidden by the first Update after a frame
/// without a call.
/// </summary>
public class CMenuObject3d : MonoBehaviour
{
	// A newly added object counts as requested, so it is not hidden before its first draw.
	private bool	m_Requested = true;

//----------------------------------------------------------------------------
	// Shows the object; returns true for the first call since the last Update, so the caller
	// places the object (or the camera) once per frame.
	public bool SetVisible()
	{
		if(m_Requested && gameObject.activeSelf)
			return false;
		m_Requested = true;
		gameObject.SetActive(true);
		return true;
	}

//----------------------------------------------------------------------------
	// Run by the engine for the models; called by hand for the camera, whose component is disabled.
	public void Update()
	{
		if(!m_Requested)
			gameObject.SetActive(false);
		m_Requested = false;
	}
}
