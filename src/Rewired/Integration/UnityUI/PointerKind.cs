/*
 * Two pointer kinds in Rewired.Integration.UnityUI; Mouse is 0, so it is the default.
 */
namespace Rewired.Integration.UnityUI
{
public enum PointerKind : int
{
	Mouse = 0,
	Touch = 1,
}
}
