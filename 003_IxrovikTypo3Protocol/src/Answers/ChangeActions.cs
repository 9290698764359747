/*
 * Defines the action names as string constants and gathers all eleven into one read-only set, so a
 * received action value can be checked for membership.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public static class ChangeActions
{
    public const string Created = "created";
    public const string Edited = "edited";
    public const string Moved = "moved";
    public const string Deleted = "deleted";
    public const string Restored = "restored";

    public const string Localized = "localized";
    public const string Published = "published";
    public const string Discarded = "discarded";
    public const string Stage = "stage";
    public const string State = "state";
    public const string Reconciled = "reconciled";

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive: "created" is found, "Created" is not.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal) {
        Created, Edited, Moved, Deleted, Restored,
        Localized, Published, Discarded,
        Stage, State, Reconciled,
    };
}
