using System;

/// <summary>
/// Marks an inspector action that is run by hand only (beside [ContextMenu]), never by the game itself.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ManualOnlyAttribute : Attribute
{
}
