namespace Ixrovik.PersonPreview;

/// <summary>
/// A ticket found by its hash, or null when none matched, and the database's own clock at the read.
/// </summary>
internal sealed record PreviewTicketLookup(PreviewTicketRow? Ticket, DateTime DbNow);
