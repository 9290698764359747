namespace Ixrovik.Preview.Protocol.Redemption;

/// <summary>
/// The outcome of redeeming preview tokens: a ticket that may be used, or the
/// reason one could not be obtained.
/// </summary>
public sealed class PreviewRedemption
{
    /// <summary>
    /// Only the factories below construct this, so exactly one of ticket and refusal is set.
    /// </summary>
    private PreviewRedemption(PreviewTicketAnswer? ticket, PreviewRefusal? refusal)
    {
        Ticket = ticket;
        Refusal = refusal;
    }

    /// <summary>The ticket to use on the weak track; <c>null</c> when redemption failed.</summary>
    public PreviewTicketAnswer? Ticket { get; }

    /// <summary>Why no ticket was returned; <c>null</c> when redemption succeeded.</summary>
    public PreviewRefusal? Refusal { get; }

    /// <summary><c>true</c> when <see cref="Ticket"/> may be used.</summary>
    public bool IsRedeemed => Ticket is not null;

    internal static PreviewRedemption Redeemed(PreviewTicketAnswer ticket) =>
        new(ticket, null);

    internal static PreviewRedemption Refused(PreviewRefusal refusal) =>
        new(null, refusal);
}
