namespace Ixrovik.Changes;

/// <summary>
///     An item was moved from OldParentId to ParentId. ReferrerIds lists item links whose target lies in the
///     moved subtree.
/// </summary>
public sealed class ContentItemMovedEvent : ContentItemEvent
{
    /// <summary>
    /// ParentId is the new parent; OldParentId the one before the move. ReferrerIds may be null.
    /// </summary>
    public ContentItemMovedEvent(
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
        Guid oldParentId,
        IReadOnlyList<Guid>? referrerIds = null)
        : base(databaseName, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
        OldParentId = oldParentId;
        ReferrerIds = referrerIds;
    }

    public Guid OldParentId { get; }
    public IReadOnlyList<Guid>? ReferrerIds { get; }
}
