/*
 * Connects the platform's change-log follower to Magnolia. Each batch of change entries is folded
 * into item changes, and the unknown nodes among them are bound to identities. The changes are
 * then handed to a MagnoliaChangeFollowing, which clears cached reads and announces outside
 * changes. Of builds a consumer on the mount's own Following, and Follower wraps a new consumer
 * around a given following for the platform's polling loop. SourceOf supplies that loop's store,
 * paths and last known log state.
 */
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Changes;

internal sealed class MagnoliaChangeLog : IChangeLogConsumer<ChangeEntry>
{
    private readonly MagnoliaMount _mount;
    private readonly MagnoliaChangeFollowing _following;
    private readonly ILogger? _logger;

    private MagnoliaChangeLog(MagnoliaMount mount, MagnoliaChangeFollowing following, ILogger? logger)
    {
        _mount = mount;
        _following = following;
        _logger = logger;
    }

    public static MagnoliaChangeLog Of(MagnoliaMount mount, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // Takes the mount's Following rather than a new one, so the recordings noted by earlier
        // batches still count when recognising echoes here.
        return new(mount, mount.Following, logger);
    }

    /// <summary>
    /// The follower this mount's catch-up owns: the platform's change-log follower with
    /// Magnolia's bookkeeping (what each entry changed in the cached views).
    /// </summary>
    public static ChangeLogFollower<ChangeEntry> Follower(
        MagnoliaMount mount, MagnoliaChangeFollowing following, TimeSpan interval, TimeProvider? time = null, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(following);
        return mount.ChangeLog.Follower(new MagnoliaChangeLog(mount, following, logger), interval, time, logger);
    }

    /// <summary>
    /// This mount's configuration of the platform's change-log follower.
    /// </summary>
    internal static ChangeLogSource SourceOf(MagnoliaMount mount)
    {
        var log = mount.Installation.Status.Log;
        return new()
        {
            StoreId = mount.StoreId,
            Installation = mount.Installation.Identity.ToString("D"),
            Changes = mount.Changes,
            Positions = mount.ChangeLogPositions,
            ConnectedLog = log is null ? null : new ChangeLogState(log.OldestSeq, log.HeadSeq, log.Available),
            Cms = "Magnolia",
            SourceName = "Magnolia author",
            HistoryKeyPrefix = "magnolia",
            ChangesPath = "changes",
            StatusPath = "status",
        };
    }

    public long SeqOf(ChangeEntry entry) => entry.Seq;

    public bool SameRecording(ChangeEntry previous, ChangeEntry next)
        => MagnoliaChangeEntries.SameRecording(previous, next);

    public async Task<int> FollowAsync(IReadOnlyList<ChangeEntry> batch, CancellationToken cancellationToken)
    {
        // IsEcho marks a whole recording as the connector's own as soon as any of its entries is
        // an echo. Recordings also lets a recording be recognised from what earlier batches noted.
        var changes = MagnoliaChangeEntries.Fold(batch, own: _following.IsEcho, recordings: _following.Recordings);
        // Binding comes before Follow because Follow takes an item's id from its known binding and
        // only falls back to the proposed one. Binding first lets the announcement carry the bound
        // id.
        await BindAsync(changes, cancellationToken).ConfigureAwait(false);
        _following.Follow(changes, announce: true);
        // This counts folded changes, not announcements; the count Follow returns is dropped.
        return changes.Count;
    }

    /// <summary>
    /// Binds the changed nodes outside the website workspace whose identity is neither
    /// known nor conflicting, before their changes are announced.
    /// </summary>
    private async Task BindAsync(IReadOnlyList<MagnoliaItemChange> changes, CancellationToken cancellationToken)
    {
        var unknown = changes
            .Select(change => change.Node)
            .Where(node => node.Workspace != "website" && _mount.Identities.Known(node) is null && !_mount.Identities.IsConflicting(node))
            .Distinct()
            .ToArray();
        if (unknown.Length == 0)
            return;

        // What cannot be bound is left to its proposed identity.
        try
        {
            await _mount.Identities.BindAsync(unknown, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed bind is only logged, so the batch is still followed under proposed ids.
            // Cancellation is not caught and propagates.
            _logger?.LogWarning(exception, "[Magnolia {Store}] Changed nodes could not be bound before they were announced.", _mount.StoreId);
        }
    }
}
