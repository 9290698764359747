namespace Ixrovik.Media;

/// <summary>
/// A stored blob that may be deleted once nothing refers to it any more: which provider and database hold it,
/// the item it belonged to, why it became a candidate, and where it stands (<see cref="BlobCleanupCandidateState"/>).
/// </summary>
public sealed class BlobCleanupCandidate
{
    public BlobCleanupCandidate(
        Guid candidateId,
        string databaseName,
        string providerName,
        Guid itemId,
        Guid blobId,
        string reason,
        DateTime createdUtc,
        BlobCleanupCandidateState state)
    {
        CandidateId = candidateId;
        DatabaseName = databaseName;
        ProviderName = providerName;
        ItemId = itemId;
        BlobId = blobId;
        Reason = reason;
        CreatedUtc = createdUtc;
        State = state;
    }

    public Guid CandidateId { get; }
    public string DatabaseName { get; }
    public string ProviderName { get; }
    public Guid ItemId { get; }
    public Guid BlobId { get; }
    public string Reason { get; }
    public DateTime CreatedUtc { get; }
    public BlobCleanupCandidateState State { get; }
}
