/*
 * Adds no data beyond ContentItemEvent; the type itself tells a subscriber that a version was
 * added. The inherited Version holds that version's number.
 */
namespace Ixrovik.Changes;

/// <summary>
///     A new version of an existing item in one language was persisted.
/// </summary>
public sealed class ContentItemVersionAddedEvent : ContentItemEvent
{
    /// <summary>
    /// Every argument is forwarded to the base constructor in the same order.
    /// </summary>
    public ContentItemVersionAddedEvent(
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
