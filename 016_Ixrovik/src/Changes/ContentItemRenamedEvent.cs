/*
 * Reports a rename: the inherited Name carries the new name and OldName the previous one, while
 * every other coordinate passes straight to ContentItemEvent.
 */
namespace Ixrovik.Changes;

public sealed class ContentItemRenamedEvent : ContentItemEvent
{
    public ContentItemRenamedEvent(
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
        DateTimeOffset occurredAtUtc,
        string oldName)
        : base(databaseName, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
        // Stored as given, without a null check.
        OldName = oldName;
    }

    public string OldName { get; }
}
