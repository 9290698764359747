/*
 * Declares the durable store behind local-write tracking and outside-edit bursts. A local write is
 * journaled by InsertIntentAsync and later ended by CompleteAsync or FailAsync. Observations,
 * delivered revisions and bursts are looked up per resource, which most members name by store id,
 * resource kind and native id, while deliveries are named by subscription id and delivery key.
 * Times arrive as UTC parameters from the caller.
 */
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Durable journal of local writes, observations and bursts of outside edits with their outbox.
/// </summary>
internal interface IOutsideEditStore
{
    Task InsertIntentAsync(
        LocalWriteOperation operation,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends a journaled write with the revision it was acknowledged at and its deltas; FailAsync
    /// ends it with neither.
    /// </summary>
    Task CompleteAsync(
        Guid operationId,
        RevisionIdentity ackRevision,
        IReadOnlyList<LocalWriteDelta> deltas,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    Task FailAsync(
        Guid operationId,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one resource's journal rows between fromOrdinal and toOrdinal.
    /// </summary>
    Task<IReadOnlyList<LocalWriteRow>> JournalAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        long fromOrdinal,
        long toOrdinal,
        CancellationToken cancellationToken = default);

    Task ObserveAsync(
        ObservedValues observed,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    Task ForgetResourceAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        CancellationToken cancellationToken = default);

    Task<bool> IsTrackedAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks back from beforeOrdinal for the latest observation of one resource.
    /// </summary>
    Task<ObservedState> NewestObservationBeforeAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        long beforeOrdinal,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether a delivery already has an outcome; ResolveAsync below records one under the
    /// same pair of keys.
    /// </summary>
    Task<bool> IsResolvedAsync(
        Guid subscriptionId,
        string deliveryKey,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeliveredRevision>> DeliveredAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        long from,
        long to,
        CancellationToken cancellationToken = default);

    Task ResolveAsync(
        Guid subscriptionId,
        string deliveryKey,
        string outcome,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    Task<OutsideBurst> OpenBurstAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        CancellationToken cancellationToken = default);

    Task<OutsideBurst> NewestBurstAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Links a delivery to a burst, with isNew passed alongside; the bool result reports whether
    /// the link was made.
    /// </summary>
    Task<bool> AttachAsync(
        OutsideBurst burst,
        bool isNew,
        Guid subscriptionId,
        string deliveryKey,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    Task<bool> UpdateOpenBurstAsync(
        OutsideBurst burst,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OutsideBurst>> DueBurstsAsync(
        DateTime nowUtc,
        int max,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OutsideBurst>> OpenBurstsOfStoreAsync(
        string storeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Settles a burst with a revision, a withValues flag, the outside edit as JSON text and the
    /// values read.
    /// </summary>
    Task<bool> SettleAsync(
        Guid burstId,
        RevisionIdentity settledRevision,
        bool withValues,
        string outsideEditJson,
        ObservedValues read,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends a burst in a given OutsideBurstState with a reason.
    /// </summary>
    Task<bool> EndBurstAsync(
        Guid burstId,
        OutsideBurstState state,
        string reason,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like DueBurstsAsync, takes the current time and a cap on how many rows come back.
    /// </summary>
    Task<IReadOnlyList<OutsideOutboxRow>> DueOutboxAsync(
        DateTime nowUtc,
        int max,
        CancellationToken cancellationToken = default);

    Task MarkOutboxDoneAsync(
        Guid burstId,
        string resultJson,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the result like MarkOutboxDoneAsync but takes the next attempt time instead of the
    /// current time.
    /// </summary>
    Task MarkOutboxRetryAsync(
        Guid burstId,
        string resultJson,
        DateTime nextAttemptUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Recent bursts of one native id within a store, each with three unnamed extra values; the
    /// resource kind is not a key here.
    /// </summary>
    Task<IReadOnlyList<(OutsideBurst, int?, int, string)>> RecentAsync(
        string storeId,
        string nativeId,
        int max,
        CancellationToken cancellationToken = default);

    Task<OutsideEditWaiting> WaitingAsync(
        string storeId,
        DateTime pendingOlderThanUtc,
        CancellationToken cancellationToken = default);

    Task<OutsideEditPruned> PruneAsync(
        DateTime nowUtc,
        CancellationToken cancellationToken = default);
}
