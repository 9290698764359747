namespace Ixrovik.PersonPreview;

/// <summary>
/// What an outcome read returns: the code that was minted, where it stands,
/// and the ticket and refusal recorded for it.
/// </summary>
public sealed record PreviewOutcomeView(
    Guid CodeId,
    string Host,
    string State,
    string Outcome,
    Guid? TicketId,
    string? TicketState,
    int? TicketExpiresIn,
    PreviewOutcomeRefusalView Refusal);

/// <summary>
/// Carries the refusal's status, code, message, the store it came from and when it happened in UTC.
/// </summary>
public sealed record PreviewOutcomeRefusalView(
    int Status,
    string Code,
    string Message,
    string Store,
    DateTime AtUtc);
