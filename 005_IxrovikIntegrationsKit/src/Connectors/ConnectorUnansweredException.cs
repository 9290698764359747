namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The connector did not answer: the request never reached it, or the answer never came
///   back. Carries the exception that stopped it.
/// </summary>
public sealed class ConnectorUnansweredException : Exception
{
    /// <summary>
    /// sent must be true whenever any byte may have left; MutationSender takes false as proof that
    /// nothing was written and skips the outcome question.
    /// </summary>
    public ConnectorUnansweredException(string call, bool sent, Exception inner)
        : base(
            "The Ixrovik connector did not answer " +
            call +
            (sent ? " (the request may have arrived)." : " (the request never left)."),
            inner)
    {
        Call = call;
        Sent = sent;
    }

    public string Call { get; }

    /// <summary>True when the connector may have been written to before the answer was lost.</summary>
    public bool Sent { get; }
}
