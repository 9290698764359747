namespace Ixrovik.Changes;

/// <summary>
///     A specific item/language version was removed without removing the whole item. ItemId is the
///     item, and the other event fields describe that removed version.
/// </summary>
public sealed class ContentItemVersionRemovedEvent : ContentItemEvent
{
    /// <summary>
    /// The removed version's fields are reported through the base members, so Version names the
    /// version that is gone.
    /// </summary>
    public ContentItemVersionRemovedEvent(
        string databaseName,
        Guid itemId,
        string languageName,
        int version,
        string name,
        string path,
        Guid templateId,
        Guid parentId,
        ContentEventOrigin origin,
        Ixrovik.Content.ActingSubject actor,
        Guid sessionId,
        bool notificationsSuppressed,
        DateTimeOffset occurredAtUtc)
        : base(databaseName, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
    }
}
