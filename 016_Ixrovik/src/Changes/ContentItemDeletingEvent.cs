namespace Ixrovik.Changes;

/// <summary>
///     An item and its subtree are about to be deleted in one store, under one language and version scope.
///     SubtreeIds lists the descendants of ItemId that the delete removes; it excludes ItemId itself.
///     ReferrerIds is optional. A Snapshot, when given, must describe the same item, store, language and
///     version as the event.
/// </summary>
public sealed class ContentItemDeletingEvent : ContentItemEvent
{
    /// <summary>
    /// Overload without a snapshot; it forwards null so the coordinate check is skipped.
    /// </summary>
    public ContentItemDeletingEvent(
        string storeId,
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
        : this(storeId, itemId, languageName, version, name, path, templateId, parentId, origin, actor,
            sessionId, notificationsSuppressed, occurredAtUtc, subtreeIds, referrerIds, null)
    {
    }

    public ContentItemDeletingEvent(
        string storeId,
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
        IReadOnlyList<Guid>? referrerIds,
        ContentDeletionSnapshot? snapshot)
        : base(storeId, itemId, languageName, version, name, path, templateId, parentId,
            origin, actor, sessionId, notificationsSuppressed, occurredAtUtc)
    {
        SubtreeIds = subtreeIds ?? throw new ArgumentNullException(nameof(subtreeIds));
        ReferrerIds = referrerIds;
        Snapshot = snapshot;
        // The snapshot is compared with the event's own store, item id, language and version, so a
        // snapshot taken for another language or version fails here. A null snapshot is accepted.
        if (snapshot != null && (snapshot.Item.Id != ItemId ||
                                 snapshot.Item.StoreId != DatabaseName ||
                                 snapshot.Item.LanguageName != LanguageName ||
                                 snapshot.Item.Version != Version))
            throw new ArgumentException("Delete snapshot does not belong to the event coordinate.", nameof(snapshot));
    }

    public IReadOnlyList<Guid> SubtreeIds { get; }
    public IReadOnlyList<Guid>? ReferrerIds { get; }
    public ContentDeletionSnapshot? Snapshot { get; }
}
