using System;

namespace Ixrovik.Naming;

/// <summary>
/// Tells the fields that hold an item's content from the system fields a template carries,
/// which are named with a case-sensitive "__" prefix.
/// </summary>
public static class ContentFieldNames
{
    /// <summary>Whether a named field holds content: it has a name, and the name is not a
    /// system field's.</summary>
    public static bool IsContentField(string fieldName)
        => !string.IsNullOrWhiteSpace(fieldName) && !fieldName.StartsWith("__", StringComparison.Ordinal);
}
