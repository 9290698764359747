namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     Writer-boundary metadata for one publisher.
/// </summary>
/// <param name="Journalled">
///     The journalled notifications.
/// </param>
/// <param name="ReconciledAsGap">
///     The notifications that were reconciled as gaps.
/// </param>
public sealed record IxrovikWriterBoundary(string Journalled, IReadOnlyList<string> ReconciledAsGap);
