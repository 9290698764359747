namespace Ixrovik.Changes;

/// <summary>
///     The item, and when IncludesDescendants is true its whole subtree, has been published for one or more
///     languages. LanguageNames is the list of languages for this publish call.
/// </summary>
public sealed class ContentItemPublishedEvent : ContentLifecycleEvent
{
    public ContentItemPublishedEvent(
        string databaseName,
        string targetName,
        Guid itemId,
        bool includesDescendants,
        IReadOnlyList<string> languageNames,
        Ixrovik.Content.ActingSubject actor,
        DateTimeOffset occurredAtUtc,
        int? version = null)
        : base(databaseName, targetName, itemId, includesDescendants, languageNames, actor, occurredAtUtc)
    {
        // Null when the publish did not name a single version.
        Version = version;
    }

    public int? Version { get; }
}
