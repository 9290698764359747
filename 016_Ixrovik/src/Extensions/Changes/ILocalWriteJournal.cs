/*
 * Journals a store's own writes. BeginAsync opens an operation on a resource at a base revision,
 * then CompleteAsync, given the acknowledged revision and deltas, or FailAsync closes it.
 * Participates reports whether a store takes part, and ObserveAsync records observed values
 * separately.
 */
namespace Ixrovik.Extensions.Changes;

public interface ILocalWriteJournal
{
    bool Participates(string storeId);

    Task<LocalWriteOperation> BeginAsync(
        string storeId,
        string resourceKind,
        string nativeId,
        RevisionIdentity baseRevision,
        string actorNativeId,
        Guid operationId,
        CancellationToken cancellationToken = default);

    Task CompleteAsync(
        LocalWriteOperation operation,
        RevisionIdentity ackRevision,
        IReadOnlyList<LocalWriteDelta> deltas,
        IReadOnlyList<ObservedFieldValue>? written = null,
        CancellationToken cancellationToken = default);

    Task FailAsync(
        LocalWriteOperation operation,
        CancellationToken cancellationToken = default);

    Task ObserveAsync(
        ObservedValues observed,
        CancellationToken cancellationToken = default);
}
