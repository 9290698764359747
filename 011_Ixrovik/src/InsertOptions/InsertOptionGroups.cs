namespace Ixrovik.InsertOptions;

/// <summary>
/// Well-known insert-option group names. Contributors append options to these
/// named groups so the consuming UI can group entries.
/// </summary>
public static class InsertOptionGroups
{
    /// <summary>
    /// Group names are matched as exact strings by the UI.
    /// </summary>
    public const string Templates = "Templates";
    public const string Wizards = "Wizards";
}
