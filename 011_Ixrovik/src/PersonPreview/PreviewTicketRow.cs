namespace Ixrovik.PersonPreview;

/// <summary>
/// One preview ticket row as the gateway and the outcome read see it: whose it is, which host and
/// stores it serves, and where its lifetime stands.
/// </summary>
internal sealed record PreviewTicketRow(
    Guid TicketId,
    Guid SubjectId,
    string UserName,
    Guid SecurityStamp,
    string HostName,
    byte[] Audience,
    IReadOnlyList<string> Stores,
    DateTime ExpiresUtc,
    DateTime? ReplacedUtc,
    DateTime? RevokedUtc,
    // The reviewer binding the ticket inherited from its code; null on a view ticket.
    PreviewReviewBinding? Review = null);
