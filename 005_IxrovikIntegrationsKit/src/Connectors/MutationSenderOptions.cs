namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// What a mutation's send and its outcome wait bring with them.
/// </summary>
public sealed record MutationSenderOptions
{
    /// <summary>
    /// The CMS's human name for user-facing sentences.
    /// </summary>
    public required string Cms { get; init; }

    /// <summary>
    /// The outcome endpoint for one mutation id.
    /// </summary>
    public required Func<Guid, string> OutcomePath { get; init; }

    /// <summary>
    /// How long to keep asking while the connector says the mutation is still in progress.
    /// </summary>
    public TimeSpan InProgressPatience { get; init; } = TimeSpan.FromSeconds(6);

    // The bound on the whole outcome wait after one send.
    public TimeSpan OutcomeBudget { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The gap between two asks of the wait.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);
}
