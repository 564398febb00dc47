using System;

/// <summary>
/// Marker on Slot's accessors; it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class TagAttribute : Attribute
{
}
