using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Security;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Which Ixrovik user a federated mount's read methods act as: one named person under a
/// link incarnation (<see cref="Person(string, long, string)" />), a review guest
/// (<see cref="ReviewGuest" />), or nobody (<see cref="Nobody" />).
/// <para>
/// The <see cref="Key"/> tells the kinds apart by its prefix and compares ordinally:
/// <c>person:</c> and <c>guest:</c> carry the subject id and the incarnation or review id.
/// </para>
/// </summary>
public sealed class MountReader
{
    private const string NobodyKey = "nobody";
    private const string PersonPrefix = "person:";
    private const string GuestPrefix = "guest:";

    private MountReader(string key, string? subjectId, string? user)
    {
        Key = key;
        SubjectId = subjectId;
        User = user;
    }

    /// <summary>
    /// No reader: federated reads take the <see cref="Answering()" /> path and answer none.
    /// </summary>
    public static MountReader Nobody { get; } = new(NobodyKey, null, null);

    /// <summary>
    /// One person's reader under the given link incarnation.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="subjectId"/> or <paramref name="user"/> is blank</exception>
    public static MountReader Person(string subjectId, long linkIncarnation, string user)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            throw new ArgumentException("A person's reader needs the person's stable subject id.", nameof(subjectId));
        }

        if (string.IsNullOrWhiteSpace(user))
        {
            throw new ArgumentException("A person's reader acts as a CMS user.", nameof(user));
        }

        // The incarnation follows "@" in invariant digits, so a new link incarnation yields a new
        // key while KeyPrefixOf still matches every one of the person's keys; for example subject
        // "s1" under incarnation 7 gives "person:s1@7".
        var key = PersonPrefix + subjectId + "@" + linkIncarnation.ToString(CultureInfo.InvariantCulture);
        // Only the user is trimmed; the subject id enters the key as given, so ids differing in
        // surrounding spaces give different keys.
        return new MountReader(key, subjectId, user.Trim());
    }

    /// <summary>
    /// A review guest's reader, keyed by the review rather than by a link incarnation and
    /// acting as the mount's reviewer user.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="subjectId"/> or <paramref name="reviewUser"/> is blank</exception>
    public static MountReader ReviewGuest(string subjectId, Guid reviewId, string reviewUser)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            throw new ArgumentException("A review guest's reader needs the guest's stable subject id.", nameof(subjectId));
        }

        if (string.IsNullOrWhiteSpace(reviewUser))
        {
            throw new ArgumentException("A review guest's reader acts as the mount's reviewer user.", nameof(reviewUser));
        }

        // "N" writes the review id as 32 hex digits with no hyphens, so a guest key never shares a
        // prefix with a person key and cannot match KeyPrefixOf.
        var key = GuestPrefix + subjectId + "@" + reviewId.ToString("N");
        return new MountReader(key, subjectId, reviewUser.Trim());
    }

    /// <summary>
    /// The person's reader under a linked link that names an incarnation and a user,
    /// <c>null</c> otherwise or when the person names no subject id.
    /// </summary>
    public static MountReader? Linked(ActingSubject person, MountPersonLink link)
    {
        ArgumentNullException.ThrowIfNull(person);
        ArgumentNullException.ThrowIfNull(link);
        // Every condition must hold: a link that is not Linked, has no incarnation or no user, or
        // a person with no subject id all give null rather than an exception.
        return link?.State == MountPersonLinkState.Linked
            && link.Incarnation is long incarnation
            && link.User is { } user
            && person.SubjectId is { } subjectId
            ? Person(subjectId, incarnation, user)
            : null;
    }

    /// <summary>The prefix every one of the person's readers carries, whatever incarnation it is under.</summary>
    public static string KeyPrefixOf(string subjectId) => PersonPrefix + subjectId + "@";

    /// <summary>Ordinal identity of this reader — see the type remarks.</summary>
    public string Key { get; }

    /// <summary>The subject this reader acts for, <c>null</c> for <see cref="Nobody" />.</summary>
    public string? SubjectId { get; }

    /// <summary>The one Ixrovik user the read methods act as, <c>null</c> for <see cref="Nobody" />.</summary>
    public bool Reads => User is not null;

    /// <summary>The one Ixrovik user the read methods act as, <c>null</c> for <see cref="Nobody" />.</summary>
    public string? User { get; }

    /// <summary>This reader for the subject's acting, or this reader if it reads when there is no subject.</summary>
    public MountReader? For(ContentSubject? subject) => subject is { } named ? For(named.Acting()) : Answering();

    /// <summary>
    /// This reader when the acting is a person naming this reader's own subject id
    /// (ordinal comparison), else none.
    /// </summary>
    public MountReader? For(ActingSubject? acting) =>
        acting is { Kind: ActingSubjectKind.Person, SubjectId: { } subject } && SubjectId is not null
        && StringComparer.Ordinal.Equals(subject, SubjectId) ? this : null;

    /// <summary>
    /// Only a reader with a user answers when there is no subject; Nobody gives null.
    /// </summary>
    private MountReader? Answering() => Reads ? this : null;
}

/// <summary>
/// The marker a refused outcome carries so a log shows which mount reader it was refused for.
/// </summary>
public static class MountRefusalMarker
{
    /// <summary>Empty unless there is a key to name.</summary>
    public static string Of(string? mountKey) =>
        string.IsNullOrEmpty(mountKey) ? string.Empty : " [mount " + Uri.EscapeDataString(mountKey) + "]";
}

/// <summary>One problem found in a mount's settings: a code, the path it concerns, and a message.</summary>
public sealed record MountSettingsProblem(string Code, string Path, string Message)
{
    public override string ToString() =>
        !string.IsNullOrEmpty(Path) ? $"{Code} ({Path}): {Message}" : Code + ": " + Message;
}

/// <summary>
/// Caches proofs read per key: concurrent asks for one key share one read; failed and
/// declined reads are not kept; keys compare with the given comparer. The map is bounded
/// by a maximum entry count.
/// </summary>
public sealed class PersonReadProofs<TKey, TProof>
    where TKey : notnull
{
    private readonly Dictionary<TKey, Entry> _entries;
    private readonly Func<TKey, string> _subjectOf;
    private readonly TimeProvider _time;
    private readonly int _maximumEntries;
    private readonly object _gate = new();
    private int _reads;

    public PersonReadProofs(
        Func<TKey, string> subjectOf,
        TimeProvider? time = null,
        int maximumEntries = 1024,
        IEqualityComparer<TKey>? comparer = null)
    {
        _subjectOf = subjectOf ?? throw new ArgumentNullException(nameof(subjectOf));
        _time = time ?? TimeProvider.System;
        if (maximumEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        }

        _maximumEntries = maximumEntries;
        _entries = new Dictionary<TKey, Entry>(comparer);
    }

    /// <summary>How many reads have been started.</summary>
    public int Reads => Volatile.Read(ref _reads);

    /// <summary>
    /// The proof still kept for this key, if there is one that has not expired.
    /// </summary>
    public bool TryGetKept(TKey key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TProof proof)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            // An entry that is in flight or expired has no proof and is not returned here.
            if (_entries.TryGetValue(key, out var entry) && entry.IsKept(_time.GetUtcNow()))
            {
                proof = entry.Proof!;
                return true;
            }
        }

        proof = default;
        return false;
    }

    /// <summary>
    /// The kept proof for this key, else the result of <paramref name="read"/>. One read is
    /// in flight per key at a time: a second asker waits for the first's answer, and asks
    /// again when that read was canceled by its own caller. An answer that
    /// <paramref name="keeps"/> accepts (all, when it is <c>null</c>) is kept for
    /// <paramref name="lifetime"/> past when it was asked. The caller's
    /// <paramref name="cancellationToken"/> ends its own wait.
    /// </summary>
    public async Task<TProof> ProveAsync(
        TKey key,
        TimeSpan lifetime,
        Func<CancellationToken, Task<TProof>> read,
        Func<TProof, bool>? keeps = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(read);
        if (lifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }

        // The loop repeats only when the read being waited on was canceled by its own caller, so
        // this caller either starts a fresh read or waits again.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Entry? mine = null;
            Entry? held = null;
            lock (_gate)
            {
                var now = _time.GetUtcNow();
                if (_entries.TryGetValue(key, out var found))
                {
                    if (found.IsKept(now))
                    {
                        return found.Proof!;
                    }

                    if (found.InFlight)
                    {
                        held = found;
                    }
                }

                if (held is null)
                {
                    // Only a brand new key can grow the map, so only then is room made.
                    if (found is null)
                    {
                        MakeRoom(now);
                    }

                    mine = new Entry(now);
                    _entries[key] = mine;
                }
            }

            if (held is not null)
            {
                try
                {
                    // WaitAsync ends only this caller's wait; the shared read keeps running for
                    // the others.
                    return await held.Answer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
                    && held.Answer.Task.IsCanceled)
                {
                    continue;
                }
            }

            Interlocked.Increment(ref _reads);
            TProof proof;
            try
            {
                proof = await read(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                lock (_gate)
                {
                    // Drop removes the entry only while it is still this one, so a Forget followed
                    // by a newer read is never undone.
                    Drop(key, mine!);
                }

                // Waiters see a canceled answer only when the reader's own token caused it, which
                // makes them retry; any other failure is passed to them as is.
                if (error is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    mine!.Answer.TrySetCanceled();
                }
                else
                {
                    mine!.Answer.TrySetException(error);
                }

                // Reading Exception marks the fault as observed, so an answer nobody waits on
                // raises no unobserved task exception.
                _ = mine.Answer.Task.Exception;
                throw;
            }

            bool keep;
            try
            {
                // A null keeps accepts every proof.
                keep = keeps?.Invoke(proof) ?? true;
            }
            catch (Exception error)
            {
                lock (_gate)
                {
                    Drop(key, mine!);
                }

                mine!.Answer.TrySetException(error);
                _ = mine.Answer.Task.Exception;
                throw;
            }

            lock (_gate)
            {
                if (keep)
                {
                    // If the entry was forgotten or replaced during the read, the proof is still
                    // returned but not kept.
                    if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, mine))
                    {
                        // Expiry counts from when the read started, not from when it ended, so a
                        // slow read leaves less lifetime.
                        mine.Keep(proof, mine.AskedAt + lifetime);
                    }
                }
                else
                {
                    Drop(key, mine!);
                }
            }

            // Waiters are completed only after the map is updated, so a waiter that asks again
            // sees the kept proof.
            mine!.Answer.TrySetResult(proof);
            return proof;
        }
    }

    /// <summary>
    /// Drops this key's entry, whether kept or in flight, so the next ask reads fresh.
    /// </summary>
    public void Forget(TKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Drops every entry whose key belongs to this subject id (ordinal comparison).
    /// </summary>
    public void ForgetPerson(string subjectId) => ForgetWhere(key => StringComparer.Ordinal.Equals(_subjectOf(key), subjectId));

    /// <summary>
    /// Drops every entry whose key <paramref name="which"/> selects.
    /// </summary>
    public void ForgetWhere(Func<TKey, bool> which)
    {
        ArgumentNullException.ThrowIfNull(which);
        lock (_gate)
        {
            // Keys are copied first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var stale in _entries.Keys.Where(which).ToArray())
            {
                _entries.Remove(stale);
            }
        }
    }

    /// <summary>Removes the key's entry only while it is still this entry.</summary>
    private void Drop(TKey key, Entry entry)
    {
        if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
        {
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Bounds the map: when full, entries neither in flight nor kept go first; if it is
    /// still full, the entry expiring soonest (in-flight entries first) is evicted.
    /// </summary>
    private void MakeRoom(DateTimeOffset now)
    {
        if (_entries.Count < _maximumEntries)
        {
            return;
        }

        // First every expired, completed entry goes, so live and pending entries survive while
        // stale ones exist.
        foreach (var stale in _entries
            .Where(pair => !pair.Value.InFlight && !pair.Value.IsKept(now))
            .Select(pair => pair.Key)
            .ToArray())
        {
            _entries.Remove(stale);
        }

        if (_entries.Count >= _maximumEntries)
        {
            // In-flight entries have no expiry and sort as MinValue, so a pending read is evicted
            // before any kept proof; its waiters still get their answer.
            var oldest = _entries.OrderBy(pair => pair.Value.ExpiresAt ?? DateTimeOffset.MinValue).First().Key;
            _entries.Remove(oldest);
        }
    }

    private sealed class Entry(DateTimeOffset askedAt)
    {
        /// <summary>When the read was started; a kept proof expires relative to it.</summary>
        public DateTimeOffset AskedAt { get; } = askedAt;

        /// <summary>Completes once, with the proof, or with whatever the read failed with.</summary>
        public TaskCompletionSource<TProof> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TProof? Proof { get; private set; }

        public DateTimeOffset? ExpiresAt { get; private set; }

        /// <summary>
        /// An entry is in flight from creation until its answer completes or its proof is kept.
        /// </summary>
        public bool InFlight => !Answer.Task.IsCompleted && ExpiresAt is null;

        public bool IsKept(DateTimeOffset now) => ExpiresAt is { } expires && expires > now;

        public void Keep(TProof proof, DateTimeOffset expiresAt)
        {
            Proof = proof;
            ExpiresAt = expiresAt;
        }
    }
}
