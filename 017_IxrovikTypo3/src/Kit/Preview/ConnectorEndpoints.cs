namespace Ixrovik.Integrations.Kit.Preview;

/// <summary>The connector endpoints a preview reads, as paths under the connector's root.</summary>
public static class ConnectorEndpoints
{
    /// <summary>The backend user's own dashboard: who the connector answers as.</summary>
    public const string WhoAmI = "whoami";
}
