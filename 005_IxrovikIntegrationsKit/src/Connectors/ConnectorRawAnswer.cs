using System.Net;

namespace Ixrovik.Integrations.Kit.Connectors;

// An answer kept as it arrived: its status, its content type and its raw bytes.
public sealed record ConnectorRawAnswer(HttpStatusCode Status, string ContentType, byte[] Body)
{
    /// <summary>True for a 2xx answer.</summary>
    public bool Succeeded => (int)Status is >= 200 and <= 299;
}
