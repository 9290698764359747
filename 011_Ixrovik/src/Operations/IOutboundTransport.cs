namespace Ixrovik.Operations;

/// <summary>How a caller intends a message to be treated when it cannot go out now.</summary>
public enum OutboundDeliveryPolicy
{
    /// <summary>Failure to start the send schedules a resume, so the message is not lost.</summary>
    Lossless,

    /// <summary>Failure to start the send neither resumes nor schedules one; a later broadcast
    /// carries what this message did.</summary>
    CoalesceLatest
}

/// <summary>The kind of transport a connection runs over.</summary>
public enum TransportKind
{
    /// <summary>
    /// Adding a kind means each implementation must report it through Kind.
    /// </summary>
    WebSocket,
    Sse
}

/// <summary>
/// One send/close path over the transports the host can carry.
/// </summary>
public interface IOutboundTransport
{
    /// <summary>
    /// Callers can branch on this to treat WebSocket and SSE connections differently.
    /// </summary>
    TransportKind Kind { get; }

    /// <summary>True only while a connection is open.</summary>
    bool IsOpen { get; }

    /// <summary>
    /// Puts one composed message on the established connection.
    /// </summary>
    Task SendAsync(byte[] payload, CancellationToken ct);

    /// <summary>Closes the connection abortively.</summary>
    void Abort();
}
