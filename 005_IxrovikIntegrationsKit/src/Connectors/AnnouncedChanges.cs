namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// One follower's memory of the outside changes it has already announced, so a change the log delivers twice (a
/// replayed page, a restarted follower) is announced once. Each change is remembered in a bounded, expiring
/// <see cref="RecentNotes{TKey,TValue}"/>.
/// </summary>
public sealed class AnnouncedChanges<TChange> where TChange : notnull
{
    /// <summary>The default number of changes remembered.</summary>
    public const int DefaultCapacity = 4096;
    /// <summary>The default time a change is remembered.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    private readonly RecentNotes<TChange, bool> _announced;
    private readonly object _gate = new();

    public AnnouncedChanges(TimeProvider? time = null, int capacity = DefaultCapacity, TimeSpan? lifetime = null)
        => _announced = new RecentNotes<TChange, bool>(capacity, lifetime ?? DefaultLifetime, time);

    /// <summary>True, and the change remembered, when <paramref name="change"/> was not announced yet; false for a repeat.</summary>
    public bool TryAnnounce(TChange change)
    {
        // The look and the note are one step, so two deliveries racing on one change announce it once.
        lock (_gate)
        {
            if (_announced.TryGet(change, out _)) return false;
            _announced.Note(change, true);
            return true;
        }
    }
}
