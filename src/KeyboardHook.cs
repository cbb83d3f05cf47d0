using System;
using UnityEngine;

/// <summary>
/// Operating-system keyboard hook. This platform offers no such hook, so nothing is installed.
/// </summary>
public class KeyboardHook : IDisposable
{
	public enum HookCommand
	{
		Install,
	}

//----------------------------------------------------------------------------
	public KeyboardHook(HookCommand command)
	{
		Debug.LogFormat("KeyboardHook: {0} skipped, no keyboard hook on this platform\n", command);
	}

//----------------------------------------------------------------------------
	public void Dispose()
	{
	}
}
