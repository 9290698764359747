namespace Ixrovik.PersonPreview;

/// <summary>
/// What redeeming a code produced: a ticket with how long it lasts, or the
/// refusal that explains why there is none.
/// </summary>
/// <remarks>
/// A refusal is an ordinary outcome and travels as data rather than as an
/// exception.
/// </remarks>
public sealed record PreviewRedeemResult(string Ticket, Guid? TicketId, int ExpiresIn, PreviewRefusal Refusal);
