namespace Ixrovik.Contentful.Cma;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Records which credentials the preview management API has answered or refused, per space and
/// environment, so a caller can tell whether a key was confirmed recently enough to rely on.
/// </summary>
/// <remarks>
/// It is keyed on credential + space + environment, not on the mount id, because the same key is
/// commonly configured under several mounts, and each of them must see the same confirmation.
///
/// The credential is held only as a SHA-256 fingerprint, so a key sourced from the secret store and
/// the same key written inline are answered as one credential, and the plaintext is never kept here.
/// </remarks>
public sealed class ContentfulCmaAnswerLedger
{
    /// <summary>
    /// Deliberately large for a table of credential fingerprints: when it is full, the entries whose
    /// latest answer or refusal is oldest are evicted, and an evicted credential loses its confirmation.
    /// </summary>
    public const int DefaultCapacity = 4096;

    /// <summary>
    /// Supplies both the refusal stamp and the Now that callers stamp requests with, so the two are
    /// always compared on one clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Dictionary<Key, Row> _rows = [];

    public ContentfulCmaAnswerLedger(TimeProvider? timeProvider = null, int capacity = DefaultCapacity)
    {
        // A capacity of zero would leave MakeRoom unable to keep any row, so at least one entry is
        // required.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _time = timeProvider ?? TimeProvider.System;
        _capacity = capacity;
    }

    /// <summary>
    /// The current time on the clock this ledger compares answers against. The authenticator stamps
    /// requests with it, so an injected (test) clock governs the stamp, the answer, and refusal
    /// expiry together — and a skewed host clock cannot stamp behind the integration's own answers.
    /// </summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>
    /// Records that the management API answered a request presenting <paramref name="credential"/>,
    /// sent at <paramref name="sentAt"/>. Only the latest such answer is kept: an older confirmation
    /// must never outlive a refusal the API has since issued. Credentials with no space or environment
    /// identity cannot be addressed here and are ignored.
    /// </summary>
    public void Answered(string? credential, string? spaceId, string? environmentId, DateTimeOffset sentAt)
    {
        if (KeyOf(credential, spaceId, environmentId) is not { } key)
        {
            return;
        }

        lock (_gate)
        {
            // A first answer for a key has no earlier refusal to compare against, so it is stored
            // as is.
            if (!_rows.TryGetValue(key, out Row? row))
            {
                // Eviction runs before the insert, so the table never holds more than the
                // capacity.
                MakeRoom();
                _rows[key] = new Row { AnsweredSentAt = sentAt };
                return;
            }

            // Sent-time, not arrival order: concurrent requests can complete out of order, and a
            // slower authentication answered before a revocation must not resurrect the key.
            if (sentAt > row.RefusedAt && (row.AnsweredSentAt is not { } previous || sentAt > previous))
            {
                row.AnsweredSentAt = sentAt;
            }
        }
    }

    /// <summary>
    /// Records that the management API refused to authenticate <paramref name="credential"/>, clearing
    /// any earlier confirmation. A refusal is what a revoked key looks like, and it wins over every
    /// answer heard before it.
    /// </summary>
    public void Refused(string? credential, string? spaceId, string? environmentId)
    {
        if (KeyOf(credential, spaceId, environmentId) is not { } key)
        {
            return;
        }

        // The refusal is stamped on arrival, not by send time, so any answer whose request was
        // sent before this moment loses to it.
        DateTimeOffset at = Now;
        lock (_gate)
        {
            if (!_rows.TryGetValue(key, out Row? row))
            {
                MakeRoom();
                // A refusal for an unseen key still gets a row, so a slower answer sent before the
                // refusal cannot later confirm the key.
                _rows[key] = row = new Row();
            }

            row.RefusedAt = at;
            // Clearing the answer means Proves fails until a request sent after this refusal is
            // answered.
            row.AnsweredSentAt = null;
        }
    }

    /// <summary>
    /// True when the management API has answered <paramref name="credential"/> within
    /// <paramref name="lifetime"/> of <paramref name="now"/>. The answer must be recent because a key
    /// may be revoked after it was confirmed, so a confirmation that grows stale no longer counts.
    /// </summary>
    public bool Proves(string? credential, string? spaceId, string? environmentId, DateTimeOffset now, TimeSpan lifetime)
    {
        if (KeyOf(credential, spaceId, environmentId) is not { } key)
        {
            return false;
        }

        lock (_gate)
        {
            // An answer stamped after now is rejected, and the lifetime bound is exclusive: with a
            // 60-second lifetime, an answer sent exactly 60 seconds ago no longer proves the key.
            return _rows.TryGetValue(key, out Row? row)
                && row.AnsweredSentAt is { } at
                && at <= now
                && now - at < lifetime;
        }
    }

    /// <summary>
    /// Interprets one preview CMA response. Only a response for the integration's configured
    /// space/environment can speak for that keyspace; a 2xx proves the key was accepted there, while a
    /// 401/403 proves a failed authentication. Any other status is inconclusive and leaves
    /// confirmation unchanged.
    /// </summary>
    public void Note(
        string? credential,
        string path,
        string? spaceId,
        string? environmentId,
        DateTimeOffset sentAt,
        int status)
    {
        if (string.IsNullOrEmpty(credential)
            || string.IsNullOrEmpty(path)
            || string.IsNullOrWhiteSpace(spaceId)
            || string.IsNullOrWhiteSpace(environmentId))
        {
            return;
        }

        // The ids are escaped the same way they appear in a request path, so for space "a b" the
        // prefix is "/spaces/a%20b/environments/{env}/"; a response for another space or
        // environment never touches this keyspace.
        string prefix = "/spaces/" + Uri.EscapeDataString(spaceId) + "/environments/"
            + Uri.EscapeDataString(environmentId) + "/";
        // Ordinal comparison, because paths are case-sensitive and culture rules must not make two
        // ids match.
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
        {
            return;
        }

        if (status is >= 200 and < 300)
        {
            Answered(credential, spaceId, environmentId, sentAt);
        }
        else if (status is 401 or 403)
        {
            Refused(credential, spaceId, environmentId);
        }
    }

    /// <summary>
    /// Makes room for a new key by evicting the entries whose latest answer, or refusal where there
    /// is no answer, is oldest.
    /// </summary>
    private void MakeRoom()
    {
        // Below capacity nothing is evicted.
        if (_rows.Count < _capacity)
        {
            return;
        }

        // A row with no answer sorts by its refusal time, so a refused key is evicted as readily
        // as an old confirmation. The array is taken before removing, because the dictionary
        // cannot change while it is enumerated.
        foreach (Key stale in _rows
            .OrderBy(pair => pair.Value.AnsweredSentAt ?? pair.Value.RefusedAt)
            .Take(_rows.Count - _capacity + 1)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _rows.Remove(stale);
        }
    }

    /// <summary>
    /// Addresses the ledger by the key's fingerprint and where it points, so a sourced key and its
    /// inline copy are one entry.
    /// </summary>
    private static Key? KeyOf(string? credential, string? spaceId, string? environmentId)
        => string.IsNullOrEmpty(credential)
            || string.IsNullOrWhiteSpace(spaceId)
            || string.IsNullOrWhiteSpace(environmentId)
            ? null
            : new Key(
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential))),
                spaceId,
                environmentId);

    private readonly record struct Key(string Fingerprint, string SpaceId, string EnvironmentId);

    private sealed class Row
    {
        /// <summary>
        /// Starts at the minimum, so until a refusal is recorded any answer passes the sent-time
        /// comparison.
        /// </summary>
        public DateTimeOffset RefusedAt { get; set; } = DateTimeOffset.MinValue;

        public DateTimeOffset? AnsweredSentAt { get; set; }
    }
}
