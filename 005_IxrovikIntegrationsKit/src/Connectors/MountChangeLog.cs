using Microsoft.Extensions.Logging;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The mount-scoped wiring of the one seam a change-log follower consumes: the follower
///   reads from the mounted source this instance was built for, and a mount follows its
///   change log at most once.
/// </summary>
public sealed class MountChangeLog<TEntry>
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

    private readonly ConnectorClient _client;
    private readonly TimeProvider _time;
    private ChangeLogFollower<TEntry>? _following;

    public MountChangeLog(ConnectorClient client, ChangeLogSource source, TimeProvider? time = null)
    {
        _client = client ?? throw new System.ArgumentNullException(nameof(client));
        Source = source ?? throw new System.ArgumentNullException(nameof(source));
        _time = time ?? TimeProvider.System;
    }

    public ChangeLogSource Source { get; }

    /// <summary>
    /// A follower for this mount, not started — for a caller that owns the beat.
    /// </summary>
    public ChangeLogFollower<TEntry> Follower(
        IChangeLogConsumer<TEntry> consumer,
        TimeSpan interval,
        TimeProvider? time = null,
        ILogger? logger = null) =>
        new(_client, consumer, Source, interval, time ?? _time, logger);

    /// <summary>
    /// Starts this mount's one follower; a second call throws.
    /// </summary>
    public IDisposable Follow(
        IChangeLogConsumer<TEntry> consumer,
        TimeSpan? interval = null,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        var following = Follower(consumer, interval ?? DefaultInterval, time, logger);
        // Only the first caller's follower is stored. A losing call has still built a follower,
        // which is dropped without being started, and throws.
        if (Interlocked.CompareExchange(ref _following, following, null) is not null)
        {
            throw new InvalidOperationException(
                $"A {Source.Cms} mount follows its {Source.SourceName}'s change log once.");
        }

        // The follower is stored before it starts; if Start throws, the mount still counts as
        // followed and cannot be followed again.
        return following.Start();
    }

    /// <summary>The running follower, or <see langword="null"/> before one was started.</summary>
    public ChangeLogFollower<TEntry>? Following => Volatile.Read(ref _following);

    /// <summary>
    /// Makes a running follower read at once; does nothing before one was started.
    /// </summary>
    public void Wake() => Following?.Wake();
}
