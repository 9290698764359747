using System.Collections.Concurrent;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// One session per reader key, made on first use: what a reader's reads learned stays in its own session, and no
/// other reader's reads land in it. A session not used for <see cref="IdleLimit"/> belongs to a reader that is gone
/// and is dropped the next time any session is asked for.
/// </summary>
/// <remarks>
/// A reader key scoped to a subject names its kind before a colon (<c>person:</c>, <c>guest:</c>); any other key
/// reads for no subject.
/// </remarks>
public sealed class ReaderSessions<TSession> where TSession : class
{
    /// <summary>How long an unused session is kept.</summary>
    public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<string, Entry> _sessions = new(StringComparer.Ordinal);
    private readonly Func<TSession> _create;
    private readonly TimeProvider _time;

    /// <param name="create">Makes a reader's fresh session.</param>
    /// <param name="time">The clock idleness is measured on.</param>
    public ReaderSessions(Func<TSession> create, TimeProvider? time = null)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The number of sessions held for readers scoped to no subject.</summary>
    public int Unscoped => _sessions.Keys.Count(key => !key.Contains(':'));

    /// <summary>The session of the reader <paramref name="key"/>, made when it has none.</summary>
    public TSession For(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var now = _time.GetUtcNow();
        foreach (var (held, entry) in _sessions)
        {
            if (now - entry.LastUsed > IdleLimit) _sessions.TryRemove(new KeyValuePair<string, Entry>(held, entry));
        }
        var session = _sessions.GetOrAdd(key, _ => new Entry(_create()));
        session.LastUsed = now;
        return session.Session;
    }

    /// <summary>Every session held now.</summary>
    public IReadOnlyList<TSession> All() => _sessions.Values.Select(entry => entry.Session).ToArray();

    /// <summary>The sessions held for the reader <paramref name="key"/>; none when it has not read.</summary>
    public IReadOnlyList<TSession> Of(string key) =>
        _sessions.TryGetValue(key, out var entry) ? [entry.Session] : [];

    /// <summary>Drops the sessions of every reader key <paramref name="readers"/> selects.</summary>
    public void Forget(Func<string, bool> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        foreach (var key in _sessions.Keys)
        {
            if (readers(key)) _sessions.TryRemove(key, out _);
        }
    }

    private sealed class Entry(TSession session)
    {
        public TSession Session { get; } = session;

        public DateTimeOffset LastUsed { get; set; }
    }
}
