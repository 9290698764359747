using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// One of Ixrovik's own writes as the journal holds it: the revision it started from, its state,
/// and once acknowledged the revision it produced with the field changes it stated.
/// </summary>
internal sealed record LocalWriteRow(
    Guid OperationId,
    RevisionIdentity BaseRevision,
    LocalWriteState State,
    RevisionIdentity? AckRevision,
    bool DeltasKnown,
    IReadOnlyList<LocalWriteDelta> Deltas)
{
    /// <summary>True when this acknowledged write produced <paramref name="revision"/>.</summary>
    public bool Made(RevisionIdentity revision)
        => State == LocalWriteState.Acked && AckRevision is not null && AckRevision.Equals(revision);
}
