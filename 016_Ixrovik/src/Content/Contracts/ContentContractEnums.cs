/*
 * Shared enumerations for the content contracts: operation guarantees, schedule actions and
 * scopes, publishing restriction kinds, replay direction and store invalidation reasons.
 */
namespace Ixrovik.Content.Contracts
{
    public enum OperationGuarantee
    {
        None,
        Atomic,
        BestEffort,
        MultiStep
    }

    public enum PublicationScheduleAction
    {
        Publish,
        Unpublish
    }

    [Flags]
    public enum PublicationScheduleScopes
    {
        None = 0,
        Item = 1,
        Locale = 2,
        Version = 4,
        All = Item | Locale | Version
    }

    [Flags]
    public enum PublishingRestrictionKinds
    {
        None = 0,
        NeverPublish = 1,
        PublishAt = 2,
        UnpublishAt = 4,
        HideVersion = 8,
        ValidFrom = 16,
        ValidTo = 32,
        /// <summary>
        /// Item and Version are masks over separate bits: Item = 1|2|4 = 7 and Version = 8|16|32 =
        /// 56, so All = 63, and ANDing a value with Item or Version keeps only that part.
        /// </summary>
        Item = NeverPublish | PublishAt | UnpublishAt,
        Version = HideVersion | ValidFrom | ValidTo,
        All = Item | Version
    }

    public enum ReplayDirection
    {
        Undo,
        Redo
    }

    public enum StoreInvalidationReason
    {
        HistoryLost,
        Restored,
        Repointed,
        Requested,
        StoreRefresh
    }
}
