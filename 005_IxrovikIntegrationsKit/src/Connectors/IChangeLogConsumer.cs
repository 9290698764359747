namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Advances an ordered change-log consumer one position at a time, each paired with a durable
/// position write, so the position written names what the consumer keeps and never runs ahead
/// of it.
/// </summary>
/// <typeparam name="TEntry">One position's recording as the producer describes it.</typeparam>
public interface IChangeLogConsumer<TEntry>
{
    /// <summary>One recording's position in the producer's order.</summary>
    long SeqOf(TEntry entry);

    /// <summary>
    /// True when the two recordings describe the same change.
    /// </summary>
    bool SameRecording(TEntry previous, TEntry next);

    /// <summary>
    /// Keeps one batch in full and reports how many of its recordings were new.
    /// </summary>
    Task<int> FollowAsync(IReadOnlyList<TEntry> batch, CancellationToken cancellationToken);
}
