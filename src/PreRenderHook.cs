/*
 * Forwards Unity's camera pre-render callback to the current GameSystem's OnPreRender.
 */
using UnityEngine;

public class PreRenderHook : MonoBehaviour
{
	private void OnPreRender()
	{
		GameSystem.m_pCurrent.OnPreRender();
	}
}
