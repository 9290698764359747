namespace Ixrovik.Contentful;

internal static class ContentfulClocks
{
    /// <summary>
    /// Tolerance is twice the follow interval; for example a 30-second interval allows a snapshot
    /// 60 seconds old. A zero or negative interval means no age limit, and no interval means no
    /// tolerance at all, so Within fails.
    /// </summary>
    internal static TimeSpan? Tolerance(TimeSpan? interval)
        => interval is { } followInterval
            ? followInterval <= TimeSpan.Zero ? TimeSpan.MaxValue : followInterval + followInterval
            : null;

    /// <summary>How far the client's own snapshot may legitimately trail the stabilised catch-up target.</summary>
    internal static TimeSpan? FollowLag(TimeSpan? interval)
        => interval is { } followInterval
            ? followInterval <= TimeSpan.Zero ? TimeSpan.Zero : followInterval + followInterval
            : null;

    /// <summary>
    /// Whether a snapshot is authoritative and recent enough to serve the operation: the client's own
    /// and still within tolerance while no refresh is failing, and caught up with the point the
    /// follower fell behind.
    /// </summary>
    internal static bool SnapshotCovers(
        ContentfulSnapshotOrigin? origin, bool followFailed, DateTimeOffset? behindSinceUtc, TimeSpan? interval, DateTimeOffset nowUtc)
    {
        // A failing refresh alone withholds the snapshot even when it is young, whereas
        // AcknowledgementCovers ignores that flag.
        if (origin?.Source == ContentfulValueSource.Management
            && origin.AsOfUtc is { } asOf
            && !followFailed
            && Within(asOf, interval, nowUtc)
            && CaughtUp(asOf, behindSinceUtc, interval, nowUtc))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The freshness claim for a snapshot origin: the current time when the follow lag is zero and
    /// the snapshot is older than now, otherwise the snapshot's own time.
    /// </summary>
    internal static DateTimeOffset VouchedThrough(DateTimeOffset asOf, TimeSpan? interval, DateTimeOffset nowUtc)
        => FollowLag(interval) == TimeSpan.Zero && nowUtc > asOf ? nowUtc : asOf;

    /// <summary>
    /// Whether a snapshot entry written by this process's own management write is still acknowledged
    /// at least as fresh as the current posture allows: within tolerance and caught up, regardless of
    /// whether a refresh is failing.
    /// </summary>
    internal static bool AcknowledgementCovers(
        ContentfulValueProvenance? values, DateTimeOffset? behindSinceUtc, TimeSpan? interval, DateTimeOffset nowUtc)
        => values?.Source == ContentfulValueSource.Management
            && values.Origin == ContentfulValueOrigin.WriteAcknowledgement
            && values.AsOfUtc is { } acknowledgedAt
            && Within(acknowledgedAt, interval, nowUtc)
            && CaughtUp(acknowledgedAt, behindSinceUtc, interval, nowUtc);

    /// <summary>
    /// The MaxValue check avoids comparing against an unbounded tolerance, so an infinite tolerance
    /// accepts any age.
    /// </summary>
    private static bool Within(DateTimeOffset asOf, TimeSpan? interval, DateTimeOffset nowUtc)
        => Tolerance(interval) is { } tolerance
            && (tolerance == TimeSpan.MaxValue || nowUtc - asOf <= tolerance);

    /// <summary>
    /// Whether a snapshot taken at <paramref name="asOf"/> has caught up: nothing was running behind,
    /// the snapshot is no older than the moment it fell behind, or it has been behind for less than
    /// a positive follow lag.
    /// </summary>
    private static bool CaughtUp(DateTimeOffset asOf, DateTimeOffset? behindSinceUtc, TimeSpan? interval, DateTimeOffset nowUtc)
        => behindSinceUtc is not { } behindSince
            || asOf >= behindSince
            || (FollowLag(interval) is { } followLag && followLag > TimeSpan.Zero && nowUtc - behindSince < followLag);
}
