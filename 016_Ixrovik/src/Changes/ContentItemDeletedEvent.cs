namespace Ixrovik.Changes;

/// <summary>
///     An item and its subtree were deleted in one store, under one language and version scope.
///     SubtreeIds lists the removed descendants of ItemId; it excludes ItemId itself.
/// </summary>
public sealed class ContentItemDeletedEvent : ContentItemEvent
{
    /// <summary>
    /// A delete that removed only the item passes an empty SubtreeIds; null is rejected.
    /// ReferrerIds may be null.
    /// </summary>
    public ContentItemDeletedEvent(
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
        IReadOnlyList<Guid> subtreeIds,
        IReadOnlyList<Guid>? referrerIds = null)
        : base(databaseName, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
        SubtreeIds = subtreeIds ?? throw new ArgumentNullException(nameof(subtreeIds));
        ReferrerIds = referrerIds;
    }

    public IReadOnlyList<Guid> SubtreeIds { get; }
    public IReadOnlyList<Guid>? ReferrerIds { get; }
}
