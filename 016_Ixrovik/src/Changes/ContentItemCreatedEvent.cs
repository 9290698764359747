/*
 * Marks an item's creation. It adds no members and forwards every argument to ContentItemEvent, so
 * a ContentEventBus subscription to that base type also receives it.
 */
namespace Ixrovik.Changes;

public sealed class ContentItemCreatedEvent : ContentItemEvent
{
    public ContentItemCreatedEvent(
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
