namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The request's body is larger than the connector will read. The client refuses before sending, naming both sizes.
/// </summary>
public sealed class ConnectorBodyTooLargeException : Exception
{
    /// <param name="bodyBytes">The body's size in bytes once encoded.</param>
    /// <param name="maxBodyBytes">The largest body, in bytes, the connector reads.</param>
    public ConnectorBodyTooLargeException(long bodyBytes, int maxBodyBytes)
        : base($"The request body ({bodyBytes} bytes) is larger than the Ixrovik connector reads ({maxBodyBytes} bytes); nothing was sent.")
    {
        // BodyBytes is a long so a size past int range still reports exactly; the limit stays an
        // int.
        BodyBytes = bodyBytes;
        MaxBodyBytes = maxBodyBytes;
    }

    /// <summary>The body's size in bytes once encoded.</summary>
    public long BodyBytes { get; }

    /// <summary>The largest body, in bytes, the connector reads.</summary>
    public int MaxBodyBytes { get; }
}
