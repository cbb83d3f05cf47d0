// Stand-in for part of the Unity engine: the editor attributes that the scripts carry. They have no effect here.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
}
