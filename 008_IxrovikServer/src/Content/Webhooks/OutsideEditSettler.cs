using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Users;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The background work that follows the webhook inbox and moves the edits made outside Ixrovik
/// through their life: deliveries that changed an item open or join an edit, and once an edit
/// has gone quiet and the item has been read through the CMS as the person behind it, the whole
/// edit becomes one attributed event handed to a recorder; the history-pruning round belongs
/// here too.
/// </summary>
/// <remarks>
/// Every step commits what it decided through the outside-edit store: a burst's close commits
/// together with the record of the edit in the outbox, so a restart repeats no settled edit.
/// </remarks>
internal sealed class OutsideEditSettler
{
    /// <summary>Who holds this cursor: the reader that turns webhook deliveries into outside edits.</summary>
    internal const string ReaderName = "settle-owner";

    /// <summary>The reason recorded when the source reports that the edit superseded an unsettled save.</summary>
    internal const string UnconfirmedReason = "The source is unconfirmed: an interrupted Ixrovik save or an edit in the CMS.";

    /// <summary>The reason recorded when the burst was never read, so it cannot be related to the item's live state.</summary>
    internal const string UntrackedReason = "Ixrovik had not read the item before this edit.";

    /// <summary>
    /// The longest an edit may keep growing: <see cref="QuietPeriod"/> restarts on every change
    /// delivery, so a collaborator editing every few seconds would otherwise hold an edit back
    /// forever. At the cap an edit settles without values and is still recorded.
    /// </summary>
    internal static readonly TimeSpan BurstCap = TimeSpan.FromMinutes(10);

    /// <summary>A recording that keeps failing is warned about once it has been pending this long.</summary>
    internal static readonly TimeSpan PendingWarning = TimeSpan.FromHours(1);

    /// <summary>How long the CMS may keep under-reporting a settling edit before the settler stops waiting.</summary>
    internal static readonly TimeSpan LowerReadRetry = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a store with a live subscription may offer no outside-edit details, while the
    /// application does not mount it, before its deliveries are decided as not mounted any more.
    /// </summary>
    internal static readonly TimeSpan UnmountedGrace = TimeSpan.FromMinutes(5);

    private readonly IContentWebhookStore _webhooks;
    private readonly IOutsideEditStore _store;
    private readonly Func<IContentExtensions?> _extensions;
    private readonly Func<IContentStores?> _stores;
    private readonly Func<IOutsideEditRecorder?> _recorder;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// When a store with a live subscription was first seen without the details that attribute
    /// its edits, keyed by store: the disconnect grace is measured from there.
    /// </summary>
    private readonly Dictionary<string, DateTime> _unmountedSince = new(StringComparer.Ordinal);

    /// <summary>
    /// When this node learned that a connected store's storage was invalidated
    /// (<see cref="NoteStoreInvalidated"/>), per store. An edit that started no later than that
    /// never becomes a whole-edit event.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _invalidatedAt =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Remembers that a connected store's storage was invalidated while this node ran, so the
    /// settler does not turn an edit that may have covered the invalidation into a whole-edit
    /// event from a post-invalidation view of the CMS.
    /// </summary>
    public void NoteStoreInvalidated(string storeId, DateTime atUtc)
    {
        // A blank store id is ignored.
        if (string.IsNullOrWhiteSpace(storeId))
            return;
        // The later of the two times is kept, so an earlier note never moves an invalidation back.
        _invalidatedAt.AddOrUpdate(
            storeId,
            atUtc,
            (_, before) => before > atUtc ? before : atUtc);
    }

    /// <summary>True when the store's storage was invalidated at or after this edit's start.</summary>
    private bool CrossedAnInvalidation(OutsideBurst burst) =>
        _invalidatedAt.TryGetValue(burst.StoreId, out var at) && at >= burst.StartedAtUtc;

    /// <summary>Quiet time an edit needs without new changes before it settles.</summary>
    internal static TimeSpan QuietPeriod => OutsideEditTimings.QuietPeriod;

    /// <summary>The reason recorded when not every user behind the edit is linked to a person.</summary>
    internal static string UnlinkedReason(string sourceName) =>
        $"Not every {sourceName} user behind the edit is linked to a Ixrovik person.";

    /// <summary>The reason recorded when the item was changed outside the source's revision history.</summary>
    internal static string GapReason(string sourceName) =>
        $"The item was changed outside {sourceName}'s revision history: nothing records what the change was.";

    /// <summary>The reason recorded when the CMS cannot walk the item's revision history from the burst's start.</summary>
    internal static string NoChainReason(string sourceName) =>
        $"{sourceName} could not say which revisions lie between Ixrovik's last reading of the item and the edit.";

    /// <summary>The reason recorded when the store's storage was invalidated while the edit was open.</summary>
    internal static string HistoryLostReason(string sourceName) =>
        $"{sourceName} reported that changes may have been missed while the edit was open: nothing records everything the edit was.";

    /// <param name="extensions">The content extensions of the running application, read by each step.</param>
    /// <param name="stores">Which stores the running application mounts.</param>
    /// <param name="recorder">Where a finished outside edit is recorded, if a recorder is mounted.</param>
    public OutsideEditSettler(IContentWebhookStore webhooks, IOutsideEditStore store,
        Func<IContentExtensions?> extensions, Func<IContentStores?> stores, Func<IOutsideEditRecorder?> recorder,
        TimeProvider time, ILogger logger)
    {
        _webhooks = webhooks ?? throw new ArgumentNullException(nameof(webhooks));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _extensions = extensions ?? throw new ArgumentNullException(nameof(extensions));
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        // A null time provider falls back to the system clock.
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>One pass of the step, which the background worker repeats: follow the inbox, settle, record.</summary>
    public async Task StepAsync(CancellationToken cancellationToken)
    {
        // Inbox deliveries attach to their bursts before settling runs, so a burst due this pass
        // sees every delivery read so far. Dispatch runs last, so records settled in this pass can
        // be handed over in the same pass.
        await FollowInboxAsync(cancellationToken).ConfigureAwait(false);
        await SettleDueAsync(cancellationToken).ConfigureAwait(false);
        await DispatchAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides the deliveries after the reader's cursor, in batches and in order, and returns
    /// how many deliveries this pass decided. A delivery that cannot be decided yet stops its
    /// batch and is read again on the next pass. A pass is bounded so one restart cannot walk
    /// an arbitrarily long backlog.
    /// </summary>
    public async Task<int> FollowInboxAsync(CancellationToken cancellationToken)
    {
        // A reader with no saved cursor starts from position 0, the start of the inbox.
        var cursor = await _webhooks.ReadCursorAsync(ReaderName, cancellationToken).ConfigureAwait(false) ?? 0;
        var decided = 0;
        // At most 10 rounds of BatchSize each, so one pass decides no more than 2000 deliveries.
        // The rest wait for later passes.
        for (var round = 0; round < 10; round += 1)
        {
            var batch = await _webhooks.ReadInboxAsync(cursor, BatchSize, cancellationToken).ConfigureAwait(false);
            if (batch.Rows.Count == 0)
                break;
            // Subscriptions are listed once per batch, so every delivery in a batch is judged
            // against the same list.
            var subscriptions = await _webhooks.ListAsync(cancellationToken).ConfigureAwait(false);
            var moved = cursor;
            foreach (var row in batch.Rows)
            {
                // The first delivery that cannot be decided yet stops the batch. The cursor stays
                // just before it, so later deliveries of the same item are never decided ahead of
                // it.
                if (!await DecideAsync(row, subscriptions, cancellationToken).ConfigureAwait(false))
                    break;
                moved = row.Position;
                decided++;
            }
            // When not even the first row was decided, the pass stops here rather than reading the
            // same batch again.
            if (moved == cursor)
                break;
            cursor = moved;
            // The cursor is saved after every batch. A restart repeats at most the batch in
            // progress, and its already resolved rows are skipped by the check at the start of
            // DecideAsync.
            await _webhooks.SaveCursorAsync(ReaderName, cursor, Now, cancellationToken).ConfigureAwait(false);
            // A batch shorter than BatchSize means the inbox is read to its end.
            if (batch.Rows.Count < BatchSize)
                break;
        }
        return decided;
    }

    /// <summary>
    /// Decides one inbox delivery, committing the decision together with everything the
    /// delivery made true. Returns <c>false</c> while the delivery must keep its reader behind
    /// it: its store offers no details yet and is not considered disconnected.
    /// </summary>
    private async Task<bool> DecideAsync(ContentWebhookInboxRow row,
        IReadOnlyList<ContentWebhookSubscription> subscriptions, CancellationToken cancellationToken)
    {
        var entry = row.Entry;
        // A delivery that was already resolved, for example one re-read after a restart or sent
        // twice, counts as decided and is not applied again.
        if (await _store.IsResolvedAsync(row.SubscriptionId, entry.DeliveryKey, cancellationToken).ConfigureAwait(false))
            return true;
        var details = _extensions.Invoke()?.Of<IOutsideChangeDetailsExtension>(entry.StoreId);
        if (details is null)
        {
            var storeId = entry.StoreId;
            if (!Disconnected(storeId, subscriptions))
                return false;
            await CancelOpenBurstsAsync(storeId, cancellationToken).ConfigureAwait(false);
            await ResolveAsync(row, "not-mounted", cancellationToken).ConfigureAwait(false);
            return true;
        }
        // Details are offered again, so the disconnect grace starts over if they disappear later.
        _unmountedSince.Remove(entry.StoreId);
        switch (entry.Kind)
        {
            case InboundChangeKind.Saved:
                break;
            case InboundChangeKind.Deleted:
                // Close the edit this item has, so what was delivered so far is still recorded.
                var deleted = await _store.OpenBurstAsync(entry.StoreId, entry.ResourceKind, entry.NativeId, cancellationToken).ConfigureAwait(false);
                if (deleted is not null)
                {
                    await _store.EndBurstAsync(deleted.BurstId, OutsideBurstState.Closed,
                        "The item was deleted.", Now, cancellationToken).ConfigureAwait(false);
                }
                // The item is gone, so its cached read would only grow and wrongly imply the id is known.
                await _store.ForgetResourceAsync(entry.StoreId, entry.ResourceKind, entry.NativeId, cancellationToken).ConfigureAwait(false);
                await ResolveAsync(row, "ignored:delete", cancellationToken).ConfigureAwait(false);
                return true;
            default:
                // Every other kind of delivery does not change the item's values: nothing to record.
                await ResolveAsync(row, "ignored:" + entry.Kind.ToString().ToLowerInvariant(), cancellationToken).ConfigureAwait(false);
                return true;
        }
        if (entry.Revision is not { } revision)
        {
            // No version to relate the edit to.
            await ResolveAsync(row, "unversioned", cancellationToken).ConfigureAwait(false);
            return true;
        }
        var journal = await _store.JournalAsync(entry.StoreId, entry.ResourceKind, entry.NativeId,
            revision.Ordinal, revision.Ordinal, cancellationToken).ConfigureAwait(false);
        // The journal is read for this one ordinal only, the range from revision.Ordinal to
        // revision.Ordinal.
        if (journal.Any(write => write.Made(revision)))
        {
            // Ixrovik's own save: the journal attributes it, the settler must not fold it into an edit.
            await ResolveAsync(row, "local", cancellationToken).ConfigureAwait(false);
            return true;
        }
        // The burst may change between reading and attaching; a few attempts are made before giving up.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var open = await _store.OpenBurstAsync(entry.StoreId, entry.ResourceKind, entry.NativeId, cancellationToken).ConfigureAwait(false);
            OutsideBurst burst;
            bool opening;
            if (open is not null)
            {
                opening = false;
                // A delivery no newer than the burst's latest version still attaches to the burst.
                // It leaves the actors, the latest version and the deadline as they are, so a late
                // or repeated delivery does not extend the quiet period.
                burst = revision.Ordinal <= open.LatestRevision.Ordinal
                    ? open
                    : open with
                    {
                        LatestRevision = revision,
                        Actors = WithActor(open.Actors, entry.NativeActor),
                        LastDeliveredAtUtc = row.ReceivedAtUtc,
                        // Every delivery restarts the quiet period; the cap bounds the edit's lifetime.
                        DeadlineUtc = Now + QuietPeriod,
                        TemplateId = open.TemplateId ?? entry.TemplateId,
                    };
            }
            else
            {
                // With no open burst, the newest earlier burst decides whether this version was
                // already covered. If that burst crossed a storage invalidation, its coverage is
                // not trusted, and a new burst opens even for an older ordinal.
                var newest = await _store.NewestBurstAsync(entry.StoreId, entry.ResourceKind, entry.NativeId, cancellationToken).ConfigureAwait(false);
                if (newest is not null && !CrossedAnInvalidation(newest)
                    && revision.Ordinal <= Revisions.Latest(newest.LatestRevision, newest.SettledRevision).Ordinal)
                {
                    // Already known: a redelivery of a version an earlier edit covered.
                    await ResolveAsync(row, "stale", cancellationToken).ConfigureAwait(false);
                    return true;
                }
                opening = true;
                // An item whose state was never read opens its burst as untracked. That burst
                // always settles without values, because there is no earlier state to compare
                // against.
                var tracked = await _store.IsTrackedAsync(entry.StoreId, entry.ResourceKind, entry.NativeId, cancellationToken).ConfigureAwait(false);
                burst = new OutsideBurst(Guid.NewGuid(), row.SubscriptionId, entry.StoreId, entry.ResourceKind, entry.NativeId,
                    entry.ItemId ?? details.Describe(entry.ResourceKind, entry.NativeId)?.ItemId,
                    revision, revision, null,
                    WithActor([], entry.NativeActor),
                    0,
                    row.ReceivedAtUtc,
                    Now + QuietPeriod, Now, OutsideBurstState.Open,
                    null, false, null, entry.TemplateId, !tracked);
            }
            // AttachAsync returning false makes the loop read the burst again and retry. After
            // three failed attempts the exception leaves FollowInboxAsync, and this batch's cursor
            // is not saved.
            if (await _store.AttachAsync(burst, opening, row.SubscriptionId, entry.DeliveryKey, Now, cancellationToken).ConfigureAwait(false))
                return true;
        }
        throw new InvalidOperationException(
            $"The outside burst of {entry.StoreId} {entry.ResourceKind} {entry.NativeId} kept moving.");
    }

    /// <summary>
    /// True when no live subscription names the store any more, or when the store has offered
    /// no outside-edit details for the grace period and the application does not mount it.
    /// </summary>
    private bool Disconnected(string storeId, IReadOnlyList<ContentWebhookSubscription> subscriptions)
    {
        // A store the application still mounts is never considered removed: data wrongly
        // discarded is not recoverable, history recorded once more later is.
        var legacyRemains = _stores.Invoke()?.Stores.Any(store => string.Equals(store.Id, storeId, StringComparison.Ordinal))
            ?? false;
        if (!subscriptions.Any(row => row.IsLive && string.Equals(row.StoreId, storeId, StringComparison.Ordinal)))
            return true;
        // The grace start is kept in memory only, so after a restart the grace period is measured
        // from scratch.
        if (!_unmountedSince.TryGetValue(storeId, out var since))
            _unmountedSince[storeId] = since = Now;
        // Only a store the application does not mount times out after UnmountedGrace. A store that
        // is still mounted keeps waiting and logs a warning on every check once the grace has
        // passed.
        if (!legacyRemains && Now - since >= UnmountedGrace)
            return true;
        if (Now - since >= UnmountedGrace)
            _logger.LogWarning(
                "Deliveries of {Store} wait: the store offers no outside-edit details on this node.", storeId);
        return false;
    }

    /// <summary>Cancels every live burst of a store that is not mounted any more.</summary>
    private async Task CancelOpenBurstsAsync(string storeId, CancellationToken cancellationToken)
    {
        // Each open burst of the store ends as cancelled, so none of them is ever settled or
        // recorded.
        foreach (var burst in await _store.OpenBurstsOfStoreAsync(storeId, cancellationToken).ConfigureAwait(false))
        {
            await _store.EndBurstAsync(burst.BurstId, OutsideBurstState.Cancelled,
                "The store was disconnected before the edit settled.", Now, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Records what an inbox delivery was decided as, clearing the inbox entry.</summary>
    private Task ResolveAsync(ContentWebhookInboxRow row, string outcome, CancellationToken cancellationToken) =>
        _store.ResolveAsync(row.SubscriptionId, row.Entry.DeliveryKey, outcome, Now, cancellationToken);

    /// <summary>The burst's actors with one user recorded (the first recorded occurrence counts).</summary>
    private static IReadOnlyList<string?> WithActor(IReadOnlyList<string?> actors, string? actor) =>
        actors.Contains(actor, StringComparer.Ordinal)
            ? actors
            : actors.Concat([actor]).ToArray();

    // ---- settling ---------------------------------------------------------------------------

    /// <summary>The most inbox deliveries read in one batch.</summary>
    private const int BatchSize = 200;

    /// <summary>
    /// Settles every open burst that is due and returns how many bursts settled this pass.
    /// </summary>
    public async Task<int> SettleDueAsync(CancellationToken cancellationToken)
    {
        var settled = 0;
        // At most 50 due bursts are settled per pass, and the rest come due on later passes. Due
        // bursts are those whose deadline has passed, as of Now.
        foreach (var burst in await _store.DueBurstsAsync(Now, max: 50, cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // A failure in one burst is logged and the loop moves on. The burst keeps its
                // deadline, so it is due again on the next pass.
                if (await SettleAsync(burst, cancellationToken).ConfigureAwait(false))
                    settled++;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // One burst does not fail the others; the next pass reads it again.
                _logger.LogWarning(error, "Outside burst {Burst} of {Store} {Id} could not be settled; trying again.",
                    burst.BurstId, burst.StoreId, burst.NativeId);
            }
        }
        return settled;
    }

    /// <summary>
    /// Settles one burst; returns <c>false</c> while the edit keeps waiting for a quiet period
    /// or for the CMS to show the item's true, later state.
    /// </summary>
    internal async Task<bool> SettleAsync(OutsideBurst burst, CancellationToken cancellationToken)
    {
        var details = _extensions.Invoke()?.Of<IOutsideChangeDetailsExtension>(burst.StoreId);
        if (details is null)
        {
            // Keep waiting for the extension to come back, unless the store counts as disconnected.
            var subscriptions = await _webhooks.ListAsync(cancellationToken).ConfigureAwait(false);
            if (!Disconnected(burst.StoreId, subscriptions))
            {
                // The deadline is pushed one quiet period ahead, so a waiting burst is not picked
                // up again on every pass.
                await _store.UpdateOpenBurstAsync(burst with { DeadlineUtc = Now + QuietPeriod }, cancellationToken).ConfigureAwait(false);
                return false;
            }
            return await _store.EndBurstAsync(burst.BurstId, OutsideBurstState.Cancelled,
                "The store was disconnected before the edit settled.", Now, cancellationToken).ConfigureAwait(false);
        }
        var delivered = CurrentIncarnation(await _store.DeliveredAsync(burst.StoreId, burst.ResourceKind, burst.NativeId,
            from: 1, to: long.MaxValue, cancellationToken).ConfigureAwait(false));
        // Only the item's most recent incarnation counts: deliveries before its latest creation
        // or deletion refer to an item that no longer exists.
        var mine = delivered
            .Where(row => OutsideOutcomes.BurstOf(row.Outcome) == burst.BurstId && row.Kind == InboundChangeKind.Saved)
            .ToList();
        // The known revision is the latest one across the burst and every delivery of the current
        // incarnation, not only this burst's deliveries. The item must be read at that revision
        // before the edit is treated as complete.
        var known = delivered.Aggregate(burst.Known, (latest, row) => Revisions.Latest(latest, row.Revision));
        var journal = await _store.JournalAsync(burst.StoreId, burst.ResourceKind, burst.NativeId,
            fromOrdinal: 0, toOrdinal: known.Ordinal, cancellationToken).ConfigureAwait(false);
        var effective = (await _webhooks.ListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(row => row.SubscriptionId, row => row.JournalingEffectiveAtUtc);
        // The versions are ordered by Revisions.Order, so First() is the edit's earliest outside
        // version and Last() its latest. When one revision is delivered twice, its first delivery
        // is kept.
        var outside = new SortedDictionary<RevisionIdentity, DeliveredRevision>(Revisions.Order);
        var ambiguous = false;
        foreach (var row in mine)
        {
            // A version the journal attributes to Ixrovik is not part of the outside edit.
            if (journal.Any(write => write.Made(row.Revision)))
                continue;
            if (!outside.ContainsKey(row.Revision))
                outside[row.Revision] = row;
            if (Ambiguous(row, journal, effective))
                ambiguous = true;
        }
        // If every version of the burst was Ixrovik's own save, the burst closes without an
        // event.
        if (outside.Count == 0)
            return await _store.EndBurstAsync(burst.BurstId, OutsideBurstState.Closed, "Every version was Ixrovik's own save.", Now, cancellationToken).ConfigureAwait(false);
        var actors = outside.Values.Select(row => row.NativeActor).Distinct(StringComparer.Ordinal).ToList();
        var people = new Dictionary<string, LinkedPeopleLookup>(StringComparer.Ordinal);
        var linked = await AllLinkedAsync(details, actors, people, cancellationToken).ConfigureAwait(false);
        // The cap is measured from the burst's start, not from its last delivery.
        var capped = Now - burst.StartedAtUtc >= BurstCap;
        var first = outside.Keys.First();
        var facts = details.Describe(burst.ResourceKind, burst.NativeId);
        var gap = outside.Keys.Any(revision => revision.Gap);
        var crossed = CrossedAnInvalidation(burst);
        // An edit whose values cannot be attributed reliably is still recorded, naming why.
        if (burst.Untracked || gap || crossed || !linked || ambiguous)
            return await SettleWithoutValuesAsync(burst, details, facts, outside, actors, people, known, ambiguous, ambiguous ? UnconfirmedReason : crossed ? HistoryLostReason(details.SourceName) : gap ? GapReason(details.SourceName) : burst.Untracked ? UntrackedReason : UnlinkedReason(details.SourceName), cancellationToken).ConfigureAwait(false);
        // Reaching this point means every actor is non-null and linked to exactly one person, so
        // the lookup in people always finds an entry.
        var readerActor = outside.Values.Last().NativeActor ?? actors.Last(actor => actor is not null);
        // The item is read through the CMS as the person the edit's latest change is attributed to.
        var reader = people[readerActor!].Person;
        OutsideChangeDetails? read;
        try
        {
            read = await details.ReadAsync(burst.ResourceKind, burst.NativeId, reader, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Outside burst {Burst}: the item could not be read.", burst.BurstId);
            read = null;
        }
        if (read is null)
        {
            // A failed read keeps the burst waiting one more quiet period. Only at the cap does
            // the edit settle without values.
            if (capped)
                return await SettleWithoutValuesAsync(burst, details, facts, outside, actors, people, known, unconfirmed: false, "The item could not be read.", cancellationToken).ConfigureAwait(false);
            await _store.UpdateOpenBurstAsync(burst with { DeadlineUtc = Now + QuietPeriod }, cancellationToken).ConfigureAwait(false);
            return false;
        }
        if (read.Gone || read.ObservedRevision is not { } readRevision)
            return await _store.EndBurstAsync(burst.BurstId, OutsideBurstState.Closed, "The item is gone (deleted or archived).", Now, cancellationToken).ConfigureAwait(false);
        // A read newer than every known version means changes arrived that no delivery reported
        // yet. The burst adopts that version and its user, and resets its count of lower reads.
        if (readRevision.Ordinal > known.Ordinal)
        {
            // More outside changes arrived after the edit was read; keep waiting for those.
            var extended = burst with
            {
                LastObservedRevision = readRevision,
                Actors = WithActor(burst.Actors, read.ObservedUpdatedBy),
                DeadlineUtc = Now + QuietPeriod, LowerReads = 0,
            };
            if (!capped)
            {
                await _store.UpdateOpenBurstAsync(extended, cancellationToken).ConfigureAwait(false);
                return false;
            }
            // At the cap the edit settles at the revision actually read, with that revision's user
            // added to the actors.
            return await SettleWithoutValuesAsync(extended, details, facts, outside, [.. WithActor(actors, read.ObservedUpdatedBy)], people, readRevision, unconfirmed: false, "The item kept changing for ten minutes.", cancellationToken).ConfigureAwait(false);
        }
        if (!readRevision.Equals(known))
        {
            // The CMS does not yet show the edit's version: retry briefly before recording
            // the edit without values.
            if (burst.LowerReads + 1 >= 2 || capped)
            {
                return await SettleWithoutValuesAsync(burst, details, facts, outside, actors, people, known,
                    unconfirmed: false, readRevision.Ordinal < known.Ordinal
                        ? "The CMS answered an older revision than the edit's."
                        : "The CMS answered another revision than the edit's.", cancellationToken).ConfigureAwait(false);
            }
            await _store.UpdateOpenBurstAsync(burst with
            {
                LowerReads = burst.LowerReads + 1, DeadlineUtc = Now + LowerReadRetry,
            }, cancellationToken).ConfigureAwait(false);
            return false;
        }
        // This applies only when the read version is neither an outside version of the edit nor
        // one of Ixrovik's own saves, and its user is not already an actor.
        if (!outside.ContainsKey(readRevision)
            && !journal.Any(write => write.Made(readRevision))
            && !actors.Contains(read.ObservedUpdatedBy, StringComparer.Ordinal))
        {
            // The version the item stands at names a user no delivery of the edit named:
            // they count as an actor of the edit too, and must be linked to a person as well.
            actors = [.. actors, read.ObservedUpdatedBy];
            if (!await AllLinkedAsync(details, actors, people, cancellationToken).ConfigureAwait(false))
            {
                return await SettleWithoutValuesAsync(burst, details, facts, outside, actors, people, known,
                    unconfirmed: false, UnlinkedReason(details.SourceName), cancellationToken).ConfigureAwait(false);
            }
        }
        // When a locale and field pair appears more than once in the read, the last value wins.
        var final = new ObservedState(readRevision, read.Values
            .GroupBy(value => (value.Locale, value.FieldId))
            .ToDictionary(group => group.Key, group => group.Last().Value));
        // The newest observation before the first outside version is what the edit's changes are counted against.
        var baseline = await _store.NewestObservationBeforeAsync(burst.StoreId, burst.ResourceKind, burst.NativeId,
            first.Ordinal, cancellationToken).ConfigureAwait(false);
        OutsideReconstruction reconstruction;
        // A baseline missing, or not older than the read revision, leaves no chain to walk.
        // Reconstruct then gets an empty step list.
        if (baseline is null || baseline.Revision.Ordinal >= readRevision.Ordinal)
        {
            // No revision stream to walk: the observed state is compared directly.
            reconstruction = OutsideEditReconstructor.Reconstruct(baseline, first, [], final, read.Fields);
        }
        else
        {
            IReadOnlyList<RevisionStep>? steps;
            try
            {
                // A failed chain read waits like a failed item read, and settles without values
                // only at the cap.
                steps = await details.ChainAsync(burst.ResourceKind, burst.NativeId, baseline.Revision, readRevision, reader, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "Outside burst {Burst}: the item's revision history could not be read.", burst.BurstId);
                if (capped)
                {
                    return await SettleWithoutValuesAsync(burst, details, facts, outside, actors, people, known,
                        unconfirmed: false, "The item's revision history could not be read.", cancellationToken).ConfigureAwait(false);
                }
                await _store.UpdateOpenBurstAsync(burst with { DeadlineUtc = Now + QuietPeriod }, cancellationToken).ConfigureAwait(false);
                return false;
            }
            // A null chain means the CMS could not answer, so the values are withheld with
            // NoChainReason rather than guessed.
            if (steps is null)
            {
                reconstruction = OutsideReconstruction.Withheld(NoChainReason(details.SourceName));
            }
            else
            {
                // This journal covers only the ordinals between the baseline and the read
                // revision, which is the span the chain walks.
                var chainJournal = await _store.JournalAsync(burst.StoreId, burst.ResourceKind, burst.NativeId,
                    fromOrdinal: baseline.Revision.Ordinal, toOrdinal: readRevision.Ordinal, cancellationToken).ConfigureAwait(false);
                reconstruction = OutsideEditReconstructor.Reconstruct(baseline, first,
                    Chain(steps, outside, delivered, chainJournal, details.SourceName), final, read.Fields);
            }
        }
        // The values themselves land in the same transaction as the burst's close: a restart
        // can neither record them twice nor find them missing.
        var values = new ObservedValues(burst.StoreId, burst.ResourceKind, burst.NativeId, readRevision, read.Values);
        var editRecord = Edit(burst, details, facts, outside, actors, people, readRevision,
            reconstruction.ValuesKnown, unconfirmed: false, reconstruction.WithheldReason, reconstruction.Changes, read.ItemName);

        // The whole edit settles as one event; its record is written to the outbox by the same
        // transaction as the close, so no settled burst can lose its record.
        return await _store.SettleAsync(burst.BurstId, readRevision,
            reconstruction.ValuesKnown, OutsideEditJson.Edit(editRecord), values, Now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The deliveries of the item's current incarnation.</summary>
    /// <remarks>
    /// When the item was created or deleted again, only the deliveries from the latest such
    /// delivery on count, and the deletion itself is left out. Without any, the whole history counts.
    /// </remarks>
    private static List<DeliveredRevision> CurrentIncarnation(IReadOnlyList<DeliveredRevision> delivered)
    {
        // Both a creation and a deletion start a new incarnation, and the latest one by received
        // time decides.
        var deletions = delivered.Where(row => row.Kind is InboundChangeKind.Created or InboundChangeKind.Deleted).ToList();
        if (deletions.Count == 0)
            return [.. delivered];
        var since = deletions.Max(row => row.ReceivedAtUtc);
        // Deliveries received at exactly the same time as the latest creation or deletion still
        // count. The deletion itself is dropped.
        return [.. delivered.Where(row => row.ReceivedAtUtc >= since && row.Kind != InboundChangeKind.Deleted)];
    }

    /// <summary>Looks up the people linked to every named user into <paramref name="cache"/>; true when all are linked to exactly one person.</summary>
    private static async Task<bool> AllLinkedAsync(IOutsideChangeDetailsExtension details, IReadOnlyList<string?> actors,
        Dictionary<string, LinkedPeopleLookup> cache, CancellationToken cancellationToken)
    {
        // Each user is looked up once per settle; later calls reuse the cache.
        foreach (var actor in actors.OfType<string>())
        {
            if (!cache.ContainsKey(actor))
                cache[actor] = await details.PeopleLinkedToAsync(actor, cancellationToken).ConfigureAwait(false);
        }
        // An empty actor list, or any null actor, counts as not all linked.
        return actors.Count > 0 && actors.All(actor => actor is not null && cache.TryGetValue(actor, out var people)
            && people.Status == LinkedPeopleStatus.One);
    }

    /// <summary>
    /// True when the journal cannot prove that <paramref name="row"/>'s version was not
    /// Ixrovik's: a Ixrovik save was intended on the version it follows, the subscription
    /// has no journaling time, or the delivery arrived before journaling took effect.
    /// </summary>
    private static bool Ambiguous(DeliveredRevision row, IReadOnlyList<LocalWriteRow> journal, IReadOnlyDictionary<Guid, DateTime?> effective)
    {
        // An intended Ixrovik save on the version this one follows could have produced it, so the
        // journal cannot rule it out.
        if (journal.Any(write => write.State == LocalWriteState.Intent && row.Revision.Follows(write.BaseRevision)))
            return true;
        if (effective.TryGetValue(row.SubscriptionId, out var at) && at is { } sinceUtc)
            return row.ReceivedAtUtc < sinceUtc;
        return true;
    }

    /// <summary>
    /// The measurable part of an edit: a step of the chain names its journal entry (Ixrovik)
    /// or its recorded delivery (an outside editor), a move-like delivery makes it neutral, and
    /// only what neither names stays unknown.
    /// </summary>
    private static List<ChainVersion> Chain(IReadOnlyList<RevisionStep> steps, IReadOnlyDictionary<RevisionIdentity, DeliveredRevision> outside,
        IReadOnlyList<DeliveredRevision> delivered, IReadOnlyList<LocalWriteRow> journal, string sourceName) =>
        [.. steps.Select(step =>
        {
            var revision = step.Revision;
            // A journal entry takes precedence over every delivery of the same revision.
            if (journal.FirstOrDefault(write => write.Made(revision)) is { } write)
            {
                return write.DeltasKnown
                    ? ChainVersion.Local(revision, write.Deltas)
                    : ChainVersion.Gap(revision, $"Ixrovik's save of revision {revision.Id} did not state what it changed.");
            }
            var deliveries = delivered.Where(row => row.Revision.Equals(revision)).ToList();
            // A gap on either the chain step or any of its deliveries marks the step as a gap.
            if (revision.Gap || deliveries.Any(row => row.Revision.Gap))
            {
                return ChainVersion.Gap(revision,
                    $"Revision {revision.Id} of the item was made outside {sourceName}'s revision history.");
            }
            if (outside.ContainsKey(revision))
                return ChainVersion.Outside(revision);
            // An archived step, or a move, copy, unpublish or archive delivery, changes no values.
            // Such a step counts as neutral rather than as a gap.
            if (step.Kind == RevisionStepKind.Unchanged || deliveries.Any(row => row.Kind is InboundChangeKind.Structure
                    or InboundChangeKind.Unpublished or InboundChangeKind.Archived))
            {
                return ChainVersion.Neutral(revision);
            }
            return deliveries.Count == 0
                ? ChainVersion.Gap(revision, $"No delivery names revision {revision.Id} of the item.")
                : ChainVersion.Gap(revision, $"Revision {revision.Id} of the item is an edit not recorded with values.");
        })];

    /// <summary>
    /// Settles the burst with nothing said about the values the edit made, so the event still
    /// names everyone behind the edit and records <paramref name="reason"/> as why no values are shown.
    /// </summary>
    private async Task<bool> SettleWithoutValuesAsync(OutsideBurst burst, IOutsideChangeDetailsExtension details,
        OutsideItemFacts? facts, IReadOnlyDictionary<RevisionIdentity, DeliveredRevision> outside,
        IReadOnlyList<string?> actors, IReadOnlyDictionary<string, LinkedPeopleLookup> people,
        RevisionIdentity settled, bool unconfirmed, string reason, CancellationToken cancellationToken)
    {
        // The values are always marked unknown, no changes and no item name are recorded, and no
        // observed values are stored with the close.
        var editRecord = Edit(burst, details, facts, outside, actors, people, settled, false,
            unconfirmed, reason, Array.Empty<OutsideFieldChange>(), null);
        return await _store.SettleAsync(burst.BurstId, settled, false, OutsideEditJson.Edit(editRecord), null, Now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the event record from the burst, its outside versions and the people linked to
    /// its actors; the withheld reason is kept only when the values are not known.
    /// </summary>
    private static OutsideEdit Edit(OutsideBurst burst, IOutsideChangeDetailsExtension details, OutsideItemFacts? facts,
        IReadOnlyDictionary<RevisionIdentity, DeliveredRevision> outside, IReadOnlyList<string?> actors,
        IReadOnlyDictionary<string, LinkedPeopleLookup> people, RevisionIdentity settled, bool valuesKnown,
        bool unconfirmed, string? reason, IReadOnlyList<OutsideFieldChange> changes, string? itemName) =>
        new()
        {
            BurstId = burst.BurstId,
            StoreId = burst.StoreId,
            ResourceKind = burst.ResourceKind,
            NativeId = burst.NativeId,
            ItemId = burst.ItemId ?? facts?.ItemId ?? Guid.Empty,
            Locale = facts?.DefaultLocale ?? string.Empty,
            SourceName = details.SourceName,
            ItemName = itemName,
            FirstRevision = outside.Keys.First().Id,
            SettledRevision = settled.Id,
            OccurredAtUtc = outside.Values.Max(row => row.ReceivedAtUtc),
            Actors = [.. actors.Select(actor =>
            {
                // An actor without a linked person is still listed, with no subject id and no user
                // name.
                var person = actor is not null && people.TryGetValue(actor, out var linked) ? linked.Person : null;
                return new OutsideEditActor { NativeActor = actor, SubjectId = person?.SubjectId, UserName = person?.UserName };
            })],
            ValuesKnown = valuesKnown,
            SourceUnconfirmed = unconfirmed,
            WithheldReason = valuesKnown ? null : reason,
            Changes = [.. changes],
            TemplateId = burst.TemplateId,
            Untracked = burst.Untracked,
        };

    /// <summary>
    /// Hands every due outbox record to the recorder and marks it done, or schedules a retry
    /// with a growing delay when it is not recorded completely yet. Returns how many were done.
    /// </summary>
    public async Task<int> DispatchAsync(CancellationToken cancellationToken)
    {
        var recorder = _recorder.Invoke();
        // Without a recorder, outbox rows stay due and untouched until one is mounted.
        if (recorder is null)
            return 0;
        var dispatched = 0;
        foreach (var row in await _store.DueOutboxAsync(Now, max: 20, cancellationToken).ConfigureAwait(false))
        {
            OutsideEditRecordResult result;
            try
            {
                // A recorder exception becomes a failed result, so the row is retried rather than
                // failing the other rows.
                result = await recorder.RecordAsync(OutsideEditJson.ReadEdit(row.OutsideEditJson), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                result = new OutsideEditRecordResult { History = OutsideHistoryOutcome.Failed, Detail = $"{error.GetType().Name}: {error.Message}" };
            }
            // Only a complete result marks the row done. A partial result is retried like a
            // failure.
            if (result.IsComplete())
            {
                await _store.MarkOutboxDoneAsync(row.BurstId, OutsideEditJson.Result(result), Now, cancellationToken).ConfigureAwait(false);
                dispatched++;
            }
            else
            {
                // The delay doubles per attempt from 5 seconds, then holds at 600 seconds. Attempt
                // 1 waits 5 seconds, attempt 2 waits 10, and attempt 7 waits 320. From attempt 8
                // on, where the doubling would give 640 seconds, the wait is 600.
                await _store.MarkOutboxRetryAsync(row.BurstId, OutsideEditJson.Result(result), Now + Backoff(row.Attempts + 1), cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("The outside edit {Burst} of {Store} is not recorded completely yet (attempt {Attempt}); retrying.",
                    row.BurstId, row.StoreId, row.Attempts + 1);
            }
        }
        return dispatched;
    }

    /// <summary>The delay to wait before retrying a record after its <paramref name="attempt"/>-th attempt.</summary>
    internal static TimeSpan Backoff(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(600, 5 * Math.Pow(2, Math.Clamp(attempt - 1, 0, 10))));

    /// <summary>Removes what is past the configured retention.</summary>
    public Task<OutsideEditPruned> PruneAsync(CancellationToken cancellationToken) =>
        _store.PruneAsync(Now, cancellationToken);
}
