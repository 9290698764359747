namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The connector's answer about one mutation's outcome: its state and, once committed,
///   the receipt when one was kept.
/// </summary>
public sealed record MutationOutcomeAnswer<TReceipt>(string State, TReceipt? Receipt = null)
    where TReceipt : class
{
    /// <summary>
    /// Any State string other than these four falls to the default branch of the outcome wait and
    /// reads as unknown.
    /// </summary>
    public const string InProgress = "in-progress";
    public const string Committed = "committed";
    public const string NotCommitted = "not-committed";
    public const string Unknown = "unknown";
}
