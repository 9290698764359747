using Ixrovik.Extensions.Changes;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The sealed store's journal of its own writes (spec "Two kinds of
/// editing"): participating stores are recorded before the write and
/// acknowledged after it, and what the client is told precisely is kept as
/// this revision's observation. A store that does not participate costs the
/// hot path nothing — the shared transaction is created inside the write
/// path, so membership is decided first and only then is the operation
/// opened.
/// </summary>
/// <remarks>
/// Journal and observation failures are logged and swallowed: the authored
/// value is already persisted.
/// </remarks>
internal sealed class SqlLocalWriteJournal : ILocalWriteJournal
{
    private ContentWebhookSubscriptions subscriptions;
    private IOutsideEditStore store;
    private TimeProvider time;
    private ILogger<SqlLocalWriteJournal> logger;

    public SqlLocalWriteJournal(ContentWebhookSubscriptions subscriptions, IOutsideEditStore store, TimeProvider time, ILogger<SqlLocalWriteJournal> logger)
    {
        this.subscriptions = subscriptions;
        this.store = store;
        this.time = time;
        this.logger = logger;
    }

    public bool Participates(string storeId)
    {
        // Blank store ids never participate, so they are never looked up in the subscriptions.
        return !string.IsNullOrWhiteSpace(storeId) && subscriptions.Participates(storeId);
    }

    public async Task<LocalWriteOperation> BeginAsync(string storeId, string resourceKind, string nativeId, RevisionIdentity baseRevision, string? actorNativeId, Guid operationId, CancellationToken cancellationToken = default)
    {
        bool journalled = Participates(storeId);

        // An empty operation id is replaced with a fresh one so every journalled intent has a
        // distinct key.
        LocalWriteOperation operation = new LocalWriteOperation(operationId == Guid.Empty ? Guid.NewGuid() : operationId, storeId, resourceKind, nativeId, baseRevision, actorNativeId, journalled);

        // Non-participating stores get an operation with Journalled false, which makes
        // CompleteAsync and FailAsync return without touching the store.
        if (!journalled)
        {
            return operation;
        }

        // The intent row is written before the content write so a notification arriving mid-write
        // can be matched to this operation; an insert failure propagates, unlike completion.
        await store.InsertIntentAsync(operation, time.GetUtcNow().UtcDateTime, cancellationToken).ConfigureAwait(false);

        return operation;
    }

    public async Task CompleteAsync(LocalWriteOperation operation, RevisionIdentity ackRevision, IReadOnlyList<LocalWriteDelta> deltas, IReadOnlyList<ObservedFieldValue>? written = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);

        if (!operation.Journalled)
        {
            return;
        }

        DateTime now = time.GetUtcNow().UtcDateTime;

        try
        {
            // CancellationToken.None keeps a cancelled request from leaving an intent
            // unacknowledged after the value has already been persisted.
            await store.CompleteAsync(operation.OperationId, ackRevision, deltas, now, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The write journal could not complete operation {Operation} ({Store} {Kind} {Id} revision {Revision}).", operation.OperationId, operation.StoreId, operation.ResourceKind, operation.NativeId, ackRevision.Id);

            // The observation is skipped when completion fails, so no observation is kept for a
            // revision the journal never acknowledged.
            return;
        }

        // A null list means the caller reported no written values, so there is nothing to keep as
        // this revision's observation.
        if (written != null)
        {
            await ObserveQuietlyAsync(new ObservedValues(operation.StoreId, operation.ResourceKind, operation.NativeId, ackRevision, written), now).ConfigureAwait(false);
        }
    }

    public async Task FailAsync(LocalWriteOperation operation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);

        if (!operation.Journalled)
        {
            return;
        }

        try
        {
            // Marking failure ignores the caller's token so the intent is still closed when the
            // request was cancelled.
            await store.FailAsync(operation.OperationId, time.GetUtcNow().UtcDateTime, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The write journal could not mark operation {Operation} failed.", operation.OperationId);
        }
    }

    public Task ObserveAsync(ObservedValues observed, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(observed);

        // Membership is checked here because observations can arrive without a prior BeginAsync.
        if (!Participates(observed.StoreId))
        {
            return Task.CompletedTask;
        }

        return ObserveQuietlyAsync(observed, time.GetUtcNow().UtcDateTime);
    }

    private async Task ObserveQuietlyAsync(ObservedValues observed, DateTime nowUtc)
    {
        try
        {
            await store.ObserveAsync(observed, nowUtc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "An observation of {Store} {Kind} {Id} revision {Revision} could not be kept.", observed.StoreId, observed.ResourceKind, observed.NativeId, observed.Revision.Id);
        }
    }
}
