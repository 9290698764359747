using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Changes;

/// <summary>
/// A mount's reading over a connected site's change log: one entry is one recorded change.
/// The shared follower does the polling; this is the TYPO3 reading of it.
/// </summary>
internal sealed class Typo3ChangeLog : IChangeLogConsumer<ChangeEntry>
{
    private readonly Typo3Mount _mount;
    private readonly Typo3ChangeFollowing _following;

    private Typo3ChangeLog(Typo3Mount mount, Typo3ChangeFollowing following)
    {
        _mount = mount;
        _following = following;
    }

    /// <summary>
    /// Takes the follower state the mount already holds, so a consumer made here and one made
    /// through Follower share it only when the caller passes that same state.
    /// </summary>
    public static Typo3ChangeLog Of(Typo3Mount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return new Typo3ChangeLog(mount, mount.Following);
    }

    /// <summary>The mount keeps the step's follower itself; nothing else should.</summary>
    public static ChangeLogFollower<ChangeEntry> Follower(
        Typo3Mount mount,
        Typo3ChangeFollowing following,
        TimeSpan interval,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(following);
        return mount.ChangeLog.Follower(new Typo3ChangeLog(mount, following), interval, time, logger);
    }

    // ---- the push instruction's source -------------------------------------

    internal static ChangeLogSource SourceOf(Typo3Mount mount)
    {
        // The connected log's state is optional: with no status log the source carries a null
        // ConnectedLog rather than a zeroed range.
        var log = mount.Installation.Status.Log;
        return new()
        {
            StoreId = mount.StoreId,
            Installation = mount.Installation.Identity.ToString("D"),
            Changes = mount.Changes,
            Positions = mount.ChangeLogPositions,
            ConnectedLog = log is null ? null : new ChangeLogState(log.OldestSeq, log.HeadSeq, log.Available),
            Cms = "TYPO3",
            SourceName = "TYPO3 connector",
            HistoryKeyPrefix = "typo3",
            ChangesPath = "changes",
            StatusPath = "status",
        };
    }

    // ---- the logic the follower runs on top of the shared shell ------------

    /// <inheritdoc />
    public long SeqOf(ChangeEntry entry) => entry.Seq;

    /// <inheritdoc />
    public bool SameRecording(ChangeEntry previous, ChangeEntry next) =>
        SameWrite(previous, next);

    /// <summary>
    /// One write: the sequence follows the previous entry and the mutations match.
    /// </summary>
    internal static bool SameWrite(ChangeEntry previous, ChangeEntry next) =>
        next.Seq == previous.Seq + 1 &&
        previous.Mutation is { Length: > 0 } mutation &&
        string.Equals(mutation, next.Mutation, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public async Task<int> FollowAsync(IReadOnlyList<ChangeEntry> batch, CancellationToken cancellationToken)
    {
        // The batch is announced to the following state first, and the count returned is that
        // announcement, whatever the inbox later keeps.
        var announced = _following.Follow(batch, announce: true);

        // With no inbox on the mount the entries are still followed; only the neutral change
        // records are skipped.
        if (_mount.ChangeLogInbox is { } inbox)
        {
            var changes = Typo3InboundChanges.Logged(_mount, batch);
            // An empty result is not kept, so the inbox never gets a call with nothing in it.
            if (changes is { Count: > 0 })
            {
                await inbox.KeepAsync(_mount.StoreId, changes, cancellationToken).ConfigureAwait(false);
            }
        }

        return announced;
    }
}
