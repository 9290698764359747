namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     The closed vocabulary of a revision's <c>source</c>.
/// </summary>
public static class IxrovikRevisionSources
{
    /// <summary>A revision recorded from a repository save.</summary>
    public const string Repository = "repository";

    /// <summary>The revision recorded for a delete.</summary>
    public const string Delete = "delete";

    /// <summary>
    ///     The baseline snapshot, which has no predecessor.
    /// </summary>
    public const string Baseline = "baseline";

    /// <summary>The snapshot of a reconciliation sweep.</summary>
    public const string Reconciled = "reconciled";
}
