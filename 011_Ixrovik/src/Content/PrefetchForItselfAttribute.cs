using System;

namespace Ixrovik.Content;

/// <summary>
/// Marker only; it carries no data and one use per method.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class PrefetchForItselfAttribute : Attribute
{
    /// <summary>
    /// No arguments: presence of the attribute is the whole signal.
    /// </summary>
    public PrefetchForItselfAttribute()
    {
    }
}
