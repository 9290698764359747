namespace Ixrovik.Media;

/// <summary>
/// Values are explicit because they are stored.
/// </summary>
public enum BlobCleanupCandidateState
{
    Prepared = 0,
    Armed = 1,
    Abandoned = 2,
}

/// <summary>
/// Each candidate goes from Prepare to either Arm or Abandon; only armed candidates are returned
/// for cleanup.
/// </summary>
public interface IBlobCleanupCandidateStore
{
    /// <summary>
    /// Returns the new candidate's id.
    /// </summary>
    Guid Prepare(string databaseName, string providerName, Guid itemId, Guid blobId, string reason);
    void Arm(Guid candidateId);
    void Abandon(Guid candidateId);
    /// <summary>
    /// Returns at most maximumCount armed candidates that are not later than notAfterUtc.
    /// </summary>
    IReadOnlyList<BlobCleanupCandidate> GetArmed(DateTime notAfterUtc, int maximumCount);
}

/// <summary>The media upload's durable journal.</summary>
public interface IContentMediaSagaJournal
{
    /// <summary>
    /// Rows are keyed by provider, store and item id.
    /// </summary>
    void Upsert(MediaUploadSagaState state);
    /// <summary>
    /// Returns null when no row exists for the key.
    /// </summary>
    MediaUploadSagaState? Get(string providerName, string store, Guid itemId);

    /// <summary>One engine's rows.</summary>
    IReadOnlyList<MediaUploadSagaState> Load(string providerName, string store);
    /// <summary>
    /// Deletes the row for this key.
    /// </summary>
    void Remove(string providerName, string store, Guid itemId);
}

/// <summary>The upload phase machine — names the last committed boundary.</summary>
public enum MediaUploadSagaPhase
{
    /// <summary>
    /// Values are explicit because phases are persisted, and each one names the last committed
    /// boundary.
    /// </summary>
    Pending = 0,
    /// <summary>
    /// The Sending phases mark sends that began but are not yet confirmed.
    /// </summary>
    UploadSending = 1,
    BinaryUploaded = 2,
    AssetCreateSending = 3,
    AssetCreated = 4,
    ProcessSending = 5,
    ProcessingRequested = 6,
    /// <summary>Terminal.</summary>
    Complete = 7,
    /// <summary>Terminal: attempts stop, the row waits for repair.</summary>
    Parked = 8,
    /// <summary>Terminal acknowledgement of a send whose outcome cannot be proved.</summary>
    UploadOutcomeUnknown = 9,
}
