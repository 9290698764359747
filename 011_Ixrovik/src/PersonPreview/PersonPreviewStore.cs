/*
 * Declares how preview codes and tickets are stored, the lifetimes they use, the reason strings
 * recorded on revocation, and the outcomes of spending a code. The store receives codes and
 * tickets only as hashes in byte arrays, next to separate Guid ids. A ticket is inserted from a
 * PreviewCodeRow, which ties each ticket to the code row it was issued from.
 */
namespace Ixrovik.PersonPreview;

/// <summary>
/// Persists preview codes and tickets.
/// </summary>
internal interface IPreviewTicketStore
{
    /// <summary>
    /// Takes both a lifetime and a cap in seconds, the same unit as the PreviewLifetimes constants.
    /// </summary>
    Task<PreviewIssued> InsertCodeAsync(Guid codeId, byte[] codeHash, PreviewGrant grant, int lifetimeSeconds, int capSeconds, CancellationToken cancellationToken);

    Task<PreviewCodeSpend> SpendCodeAsync(byte[] codeHash, CancellationToken cancellationToken);

    Task RecordCodeOutcomeAsync(Guid codeId, string outcome, CancellationToken cancellationToken);

    Task<PreviewIssued> InsertTicketAsync(Guid ticketId, byte[] ticketHash, PreviewCodeRow code, int slidingSeconds, int replacementGraceSeconds, CancellationToken cancellationToken);

    Task<PreviewTicketLookup> FindTicketAsync(byte[] ticketHash, CancellationToken cancellationToken);

    Task<int?> SlideTicketAsync(Guid ticketId, int slidingSeconds, CancellationToken cancellationToken);

    Task RevokeTicketAsync(Guid ticketId, string reason, CancellationToken cancellationToken);

    Task<int> RevokeSubjectAsync(Guid subjectId, string reason, CancellationToken cancellationToken);

    Task<int> RevokeEditSessionAsync(Guid editSessionId, string reason, CancellationToken cancellationToken);

    Task<int> RevokeCaptureJobAsync(Guid captureJobId, string reason, CancellationToken cancellationToken);

    Task RecordRefusalAsync(Guid ticketId, int status, string code, string message, string outcomeStore, CancellationToken cancellationToken);

    Task<PreviewOutcomeRow> FindOutcomeAsync(Guid codeId, CancellationToken cancellationToken);

    Task<int> PurgeAsync(CancellationToken cancellationToken);
}

/// <summary>Lifetimes of preview codes and tickets, in seconds.</summary>
internal static class PreviewLifetimes
{
    public const int CodeSeconds = 60;
    /// <summary>
    /// 900 seconds is 15 minutes.
    /// </summary>
    public const int TicketSlidingSeconds = 900;
    /// <summary>
    /// 28800 seconds is 8 hours (8 × 3600).
    /// </summary>
    public const int LoginCapSeconds = 28800;
    public const int ReplacementGraceSeconds = 60;
}

/// <summary>Reasons a preview ticket is revoked.</summary>
public static class PreviewRevocationReasons
{
    public const string Logout = "logout";
    /// <summary>
    /// The stored values are short strings, not the constant names. Editing a string changes what
    /// compares equal to reasons that were already recorded.
    /// </summary>
    public const string SessionEnded = "session";
    public const string StampChanged = "stamp";
    public const string EntryChanged = "entry";
    public const string CaptureEnded = "capture";
}

/// <summary>
/// Outcome of spending a preview code.
/// </summary>
internal enum PreviewSpendState
{
    Spent,
    Unknown,
    AlreadySpent
}
