namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The words a composition puts into the ConnectionTest's refusals — what sentence a refusal needs, and where.
/// </summary>
public sealed record ConnectionTestWords
{
    /// <summary>The sentence a connector that could not be reached refuses with — absent, misconfigured, refusing; it says so plainly.</summary>
    public required Func<string, string> ConnectorMissing { get; init; }

    /// <summary>The sentence appended where the connector's identity is not the one the key names back — what a different installation means.</summary>
    public required string InstallationHint { get; init; }
}
