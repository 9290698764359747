namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// A connector link the lossless-pull check refused, with the refusal's in-product code and a message meant to be shown to the requester.
/// Transports keep their own exception for their own flow; that kind converts to this at the boundary the lossless-pull check runs at, so
/// the moves an integration offers the requester answer one exception type whatever the transport.
/// </summary>
public sealed class ConnectionRefusedException : Exception
{
    /// <param name="code">The in-product refusal code.</param>
    /// <param name="message">The message meant to be shown to the requester.</param>
    /// <param name="inner">The transport exception that refused, when there was one.</param>
    public ConnectionRefusedException(string code, string message, Exception? inner = null)
        : base(code + ": " + message, inner)
    {
        // The base message is built from code before this guard runs, so a blank code is still
        // refused here; Code is therefore never empty or whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // Step stays unset here; only ConnectionTest fills it, so a transport's own conversion
        // leaves it null.
        Code = code;
    }

    /// <summary>The in-product refusal code.</summary>
    public string Code { get; }

    /// <summary>Which lossless-pull step the link refused — <c>address</c>, <c>status</c> or <c>installation</c>, naming the claim the toolkit asks of the mount; empty from transport code outside the check.</summary>
    public string? Step { get; internal set; }
}
