namespace Ixrovik.Changes;

/// <summary>
///     The item, and when IncludesDescendants is true its whole subtree, has been archived for one or more
///     languages. LanguageNames is the list of languages for this archive call.
/// </summary>
public sealed class ContentItemArchivedEvent : ContentLifecycleEvent
{
    /// <summary>
    /// Same shape as the published event, without a version.
    /// </summary>
    public ContentItemArchivedEvent(
        string databaseName,
        string targetName,
        Guid itemId,
        bool includesDescendants,
        IReadOnlyList<string> languageNames,
        Ixrovik.Content.ActingSubject actor,
        DateTimeOffset occurredAtUtc)
        : base(databaseName, targetName, itemId, includesDescendants, languageNames, actor, occurredAtUtc)
    {
    }
}
