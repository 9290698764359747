/*
 * Base for publish, archive and similar state changes. Unlike ContentItemEvent, it spans a list of
 * languages and may cover the whole subtree. It carries no version, path or session.
 */
namespace Ixrovik.Changes;

/// <summary>
///     An item's publish or archive state changed for one or more languages.
/// </summary>
public abstract class ContentLifecycleEvent
{
    protected ContentLifecycleEvent(
        string databaseName,
        string targetName,
        Guid itemId,
        bool includesDescendants,
        IReadOnlyList<string> languageNames,
        Ixrovik.Content.ActingSubject actor,
        DateTimeOffset occurredAtUtc)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        TargetName = targetName;
        ItemId = itemId;
        IncludesDescendants = includesDescendants;
        // A null store name or language list throws ArgumentNullException, while an empty list is
        // accepted.
        LanguageNames = languageNames ?? throw new ArgumentNullException(nameof(languageNames));
        // A null actor falls back to ActingSubject.Unknown.
        Actor = actor ?? Ixrovik.Content.ActingSubject.Unknown;
        OccurredAtUtc = occurredAtUtc;
    }

    public string DatabaseName { get; }
    public string TargetName { get; }
    public Guid ItemId { get; }
    public bool IncludesDescendants { get; }
    public IReadOnlyList<string> LanguageNames { get; }
    public Ixrovik.Content.ActingSubject Actor { get; }
    public DateTimeOffset OccurredAtUtc { get; }
}
