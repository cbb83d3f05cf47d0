using System.Diagnostics;
using Debug = UnityEngine.Debug;

/// <summary>
/// Development check: a failed condition is logged as an error, naming the calling method, and the
/// caller goes on.
/// </summary>
public static class CAssert
{
//----------------------------------------------------------------------------
	public static void Check(bool condition, string message = "")
	{
		if(condition)
			return;
		System.Reflection.MethodBase caller = new StackFrame(1).GetMethod();
		string where = (caller != null) ? caller.DeclaringType + "." + caller.Name : "?";
		Debug.LogError(string.Format("Assert failed in {0}: {1}\n", where, message));
	}
}
