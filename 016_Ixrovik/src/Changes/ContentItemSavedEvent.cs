/*
 * Reports a save of one item version. On top of the inherited coordinates, it can carry per-field
 * changes and flags for a rename or a template change, all optional and defaulting to none.
 */
namespace Ixrovik.Changes;

public sealed class ContentItemSavedEvent : ContentItemEvent
{
    public ContentItemSavedEvent(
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
        IReadOnlyList<ContentFieldChangeInfo>? fieldChanges = null,
        bool renamed = false,
        string? oldName = null,
        bool templateChanged = false)
        : base(databaseName, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
        // A null list stays null; it is not replaced by an empty one.
        FieldChanges = fieldChanges;
        Renamed = renamed;
        // OldName and Renamed are set independently; the constructor requires neither when the
        // other is given.
        OldName = oldName;
        TemplateChanged = templateChanged;
    }

    public IReadOnlyList<ContentFieldChangeInfo>? FieldChanges { get; }
    public bool Renamed { get; }
    public string? OldName { get; }
    public bool TemplateChanged { get; }
}
