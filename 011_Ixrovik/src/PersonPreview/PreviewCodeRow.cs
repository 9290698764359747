namespace Ixrovik.PersonPreview;

/// <summary>
/// One <c>preview_code_grant</c> row (spec §3.1) as the redeemers see it: the code's
/// identity and payload plus the state the swap mutated. The code digest and the wrapped
/// audience-key bytes are not outcomes, so they are not surfaced.
/// </summary>
internal sealed record PreviewCodeRow(
    Guid CodeId,
    Guid SubjectId,
    string UserName,
    Guid SecurityStamp,
    string HostName,
    byte[] Audience,
    IReadOnlyList<string> Stores,
    Guid? EditSessionId,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    DateTime CapUtc,
    DateTime? SpentUtc,
    string? Outcome,
    Guid? TicketId,
    DateTime? RevokedUtc,
    string? RevokedReason,
    // Review-assist binding — null on a view code and on every pre-review row
    // (the row omits the key entirely). Present exactly when the code is a
    // reviewer's code, minted at an open gate; both redeemers key off it.
    PreviewReviewBinding? Review = null,
    // Who minted the code — set by the reviewer exchange on a code it mints
    // relative to the completion gate (spec §10.1). Null on every
    // pre-v7 row (the payload omits the key) and on rows minted outside a
    // review.
    string? MintAuthority = null);
