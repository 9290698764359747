/*
 * Bundles a code row, optional ticket and refusal rows, and a database timestamp.
 */
namespace Ixrovik.PersonPreview;

internal sealed record PreviewOutcomeRow(
    PreviewCodeRow Code,
    PreviewTicketRow? Ticket,
    PreviewRefusalRow? Refusal,
    DateTime DbNow);
