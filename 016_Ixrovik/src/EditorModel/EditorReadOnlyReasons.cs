namespace Ixrovik.EditorModel;

/// <summary>
/// Refusal reasons shared across the read-only and locked editor states.
/// </summary>
public static class EditorReadOnlyReasons
{
    public const string LockedByAnotherUserCode = "locked-by-another-user";

    /// <summary>
    /// A blank or whitespace holder is shown as "another user".
    /// </summary>
    public static string LockedByAnotherUser(string holder) =>
        $"This version is locked by {(string.IsNullOrWhiteSpace(holder) ? "another user" : holder)}.";
}
