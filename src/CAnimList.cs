/*
 * Holds an inspector-edited list of animation entries. Each entry has text fields, three strike
 * clips, a hidden flag and two strike strings, and the asset bundle reference is kept out of
 * serialization.
 */
using System;
using OPS.Obfuscator.Attribute;
using UnityEngine;

[DoNotObfuscateClassAttribute]
public class CAnimList : MonoBehaviour
{
	[NonSerialized]
	public UnityEngine.AssetBundle m_AssetBundle;

	public CAnimInfo[] m_List;

	[Serializable]
	public class CAnimInfo
	{
		public string m_Name;

		public string m_Info = string.Empty;

		public string m_Speed = string.Empty;

		public string m_Author = string.Empty;

		public string m_Acceleration = string.Empty;

		public AnimationClip m_Strike;

		public AnimationClip m_StrikeLow;

		public AnimationClip m_StrikeHigh;

		public bool m_Hidden;

		public string m_StrikeMale;

		public string m_StrikeFemale;
	}
}
