using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Publishing for one Contentful Environment. It publishes or unpublishes an entry to the
/// <see cref="Delivery"/> target together with its descendants and its own blocks. It also archives and
/// unarchives the entry, and books or cancels the entry's scheduled publish and unpublish actions.
/// </summary>
/// <remarks>
/// <para>
/// A version on a publish request fences the named entry's own action. The revision is decoded to the entry's
/// Management version. A revision that does not decode for this entry of this Environment is refused as stale
/// without asking Contentful.
/// </para>
/// <para>
/// Contentful keeps no publishing restrictions on an entry, so none are ever written.
/// </para>
/// </remarks>
public sealed class ContentfulPublishing : IContentPublishing
{
    /// <summary>Why this store names no restrictions at all: Contentful has no such concept on an entry.</summary>
    public const string RestrictionsUnsupportedReason =
        "Contentful keeps no publishing restrictions on an entry: no never-publish flag, no publish or unpublish "
        + "instant, and no version to hide or give a valid-from / valid-to window. Its scheduled actions book a "
        + "publish or unpublish for an instant; they are not restrictions and this store does not take them as "
        + "such. Nothing was written.";

    /// <summary>Why a schedule scope other than every locale is refused: a Contentful action carries no entry locale.</summary>
    public const string ScheduleScopeUnsupportedReason =
        "Contentful books a scheduled publish or unpublish of the whole entry (every locale); it does not book one "
        + "locale or one version. Nothing was booked.";

    private readonly IContentfulPilotEntries _entries;
    private readonly IContentfulPublication _publisher;
    private readonly Func<Guid, IReadOnlyList<Guid>>? _descendants;
    private readonly TimeProvider _clock;

    public ContentfulPublishing(
        string backendId,
        IContentfulPilotEntries entries,
        IContentfulPublication publisher,
        Func<Guid, IReadOnlyList<Guid>>? descendants = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(publisher);
        if (string.IsNullOrWhiteSpace(backendId)) throw new ArgumentException("A backend names itself.", nameof(backendId));

        _entries = entries;
        _publisher = publisher;
        _descendants = descendants;
        BackendId = backendId;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Contentful schedules the whole entry, every locale at once.</summary>
    public PublicationScheduleScopes PublishScopes => PublicationScheduleScopes.All;

    public string BackendId { get; }

    /// <summary>Contentful has no restrictions: <see cref="RestrictionsUnsupportedReason"/>, nothing written.</summary>
    public Task<MutationOutcome> SetPublishingRestrictionsAsync(
        ContentPublishingRestrictionsChange request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Applicability,
            RestrictionsUnsupportedReason + " (Named: " + request.Changed + ".)"));
    }

    /// <summary>
    /// Books the entry's own publish or unpublish with Contentful, for the whole entry.
    /// </summary>
    public async Task<MutationOutcome> SchedulePublicationAsync(
        ContentPublicationScheduleRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Ownership is checked before the lookup, so a coordinate of another store never reaches
        // this store's entries.
        var entry = Owns(request.Target) ? await _entries.FindAsync(request.Target.ItemId, cancellationToken).ConfigureAwait(false) : null;
        if (entry is null)
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                $"This coordinate is not a Contentful entry of this store; nothing was booked.");
        // Any scope other than every locale is refused, because a Contentful scheduled action
        // covers the whole entry.
        if (request.Scope != PublicationScheduleScopes.All)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, ScheduleScopeUnsupportedReason);

        return await BookAsync(request.Target, entry.EntrySysId, request.Action, request.At, ContentOperation.SchedulePublication, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The entry's own pending publish and unpublish instants, in UTC.</summary>
    public async Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
        ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var entry = Owns(item) ? await _entries.FindAsync(item.ItemId, cancellationToken).ConfigureAwait(false) : null;
        if (entry is null) return ContentPublicationSchedules.Refused("This coordinate is not a Contentful entry of this store.");

        try
        {
            var actions = await _publisher.ScheduledActionsOfAsync(entry.EntrySysId, cancellationToken).ConfigureAwait(false);
            return new ContentPublicationSchedules(
                PublicationScheduleScopes.All,
                actions.Where(action => action.IsPending).Select(action => ScheduleOf(item, action)));
        }
                catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return ContentPublicationSchedules.Refused(string.IsNullOrWhiteSpace(failure.Message)
                ? "Contentful did not answer the entry's scheduled actions."
                : failure.Message);
        }
    }

    /// <summary>
    /// Cancels the one pending scheduled action of the entry that the key names.
    /// </summary>
    public async Task<MutationOutcome> CancelPublicationScheduleAsync(
        ContentRef item, string scheduleKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var entry = Owns(item) ? await _entries.FindAsync(item.ItemId, cancellationToken).ConfigureAwait(false) : null;
        if (entry is null)
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                $"This coordinate is not a Contentful entry of this store; nothing was cancelled.");

        return await CancelAsync(item, entry.EntrySysId, scheduleKey, ContentOperation.SchedulePublication, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Undo for the two schedule receipts: a booking is undone by cancelling the instant, a cancellation by booking it.</summary>
    internal async Task<MutationOutcome> ReplayScheduleAsync(
        MutationReceipt receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (!ContentfulSchedulePayload.TryRead(receipt.ReplayPayload, out var payload))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, "This receipt's replay payload is not readable.");

        // A schedule receipt names exactly one coordinate, the booked entry.
        var target = receipt.Touched[0];
        var entry = Owns(target) ? await _entries.FindAsync(target.ItemId, cancellationToken).ConfigureAwait(false) : null;
        // The entry must still carry the same system id as when it was booked. If it was deleted
        // and made again under the same item id, the replay is refused.
        if (entry is null || !string.Equals(entry.EntrySysId, payload.EntrySysId, StringComparison.Ordinal))
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "The entry this booking names is no longer an entry of this store.");

        // A booking is undone by cancelling its action id, which ForBooking records; a
        // cancellation is undone by booking the same action and instant again.
        return payload.IsBooking
            ? await CancelAsync(target, payload.EntrySysId, payload.ActionId!, ContentOperation.ReplayLegacy, cancellationToken).ConfigureAwait(false)
            : await BookAsync(target, payload.EntrySysId, payload.Action, payload.At, ContentOperation.ReplayLegacy, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MutationOutcome> BookAsync(
        ContentRef target,
        string entrySysId,
        PublicationScheduleAction action,
        DateTime at,
        ContentOperation operation,
        CancellationToken cancellationToken)
    {
        // An instant already past is refused outright.
        if (at <= _clock.GetUtcNow().UtcDateTime)
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                $"The instant {at:o} has passed; nothing was booked.");

        CmaScheduledAction booked;
        try
        {
            // The instant is treated as UTC with zero offset; callers pass UTC times.
            booked = await _publisher.ScheduleAsync(entrySysId, KindOf(action), new DateTimeOffset(at, TimeSpan.Zero), cancellationToken).ConfigureAwait(false);
        }
                catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return ScheduleRefusal(failure, "booked");
        }

        // The receipt names the entry without a version, because the booking applies to the whole
        // entry and not to one revision.
        var affected = new ContentRef(target.StoreId, target.ItemId, target.Locale, VersionSelector.Unversioned);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            [affected],
            new UndoAvailability.Available(booked.Id),
            replayPayload: ContentfulSchedulePayload.ForBooking(booked.Id, entrySysId, action, at)));
    }

    private async Task<MutationOutcome> CancelAsync(
        ContentRef item, string entrySysId, string scheduleKey, ContentOperation operation, CancellationToken cancellationToken)
    {
        // The pending action the key names, freshly read: an id no longer returned is refused rather than
        // cancelled blind.
        CmaScheduledAction? pending;
        try
        {
            // A blank key is treated as naming no action, and Contentful is not asked.
            var actions = string.IsNullOrWhiteSpace(scheduleKey)
                ? null
                : await _publisher.ScheduledActionsOfAsync(entrySysId, cancellationToken).ConfigureAwait(false);
            pending = actions?.FirstOrDefault(action => action.IsPending && string.Equals(action.Id, scheduleKey, StringComparison.Ordinal));
        }
                catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return ScheduleRefusal(failure, "cancelled");
        }

        if (pending is null)
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                $"'{scheduleKey}' names no pending scheduled action of this entry; nothing was cancelled.");

        try
        {
            await _publisher.CancelScheduleAsync(pending.Id, cancellationToken).ConfigureAwait(false);
        }
                catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return ScheduleRefusal(failure, "cancelled");
        }

        // Any action kind other than unpublish is recorded as a publish, so a replay books a
        // publish for it.
        var action = pending.Action == CmaScheduledActionKind.Unpublish ? PublicationScheduleAction.Unpublish : PublicationScheduleAction.Publish;
        var instant = pending.ScheduledFor.UtcDateTime;
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            [new ContentRef(item.StoreId, item.ItemId, item.Locale, VersionSelector.Unversioned)],
            new UndoAvailability.Available(pending.Id),
            replayPayload: ContentfulSchedulePayload.ForCancellation(entrySysId, action, instant)));
    }

    /// <summary>
    /// A scheduling failure as a rejection: a refused operation, a write failure or a CMA permission failure is
    /// forbidden, anything else a validation refusal.
    /// </summary>
    private static MutationOutcome ScheduleRefusal(Exception exception, string participle)
    {
        var message = string.IsNullOrWhiteSpace(exception.Message) ? $"Contentful refused the scheduled action; nothing was {participle}." : exception.Message;
        // Permission and write-refusal failures are reported as forbidden; every other failure,
        // including network errors, becomes a validation refusal.
        return exception is ContentOperationRefusedException or ContentWriteException or CmaForbiddenException or CmaUnauthorizedException
            ? new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, message)
            : new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, message);
    }

    private static CmaScheduledActionKind KindOf(PublicationScheduleAction action) =>
        action == PublicationScheduleAction.Unpublish ? CmaScheduledActionKind.Unpublish : CmaScheduledActionKind.Publish;

    private static ContentPublicationSchedule ScheduleOf(ContentRef item, CmaScheduledAction action) => new(
        action.Id,
        new ContentRef(item.StoreId, item.ItemId, item.Locale, VersionSelector.Unversioned),
        action.Action == CmaScheduledActionKind.Unpublish ? PublicationScheduleAction.Unpublish : PublicationScheduleAction.Publish,
        action.ScheduledFor.UtcDateTime,
        PublicationScheduleScopes.All);

    public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // An item that is unknown or belongs to another store has no targets at all, rather than a
        // disabled one.
        if (!Owns(reference) || _entries.Find(reference.ItemId) is null) return Array.Empty<ContentPublishTarget>();

        try
        {
            // "Publish now" refuses up front when the token cannot publish at all, and the action panel reads
            // that through this seam rather than through a visible command to be refused by.
            _publisher.EnsureCanPublishAsync(PublishOperationKind.Publish, CancellationToken.None).GetAwaiter().GetResult();
            return [Delivery];
        }
        catch (Exception failure) when (failure is InvalidOperationException or ContentWriteException)
        {
            // Only InvalidOperationException and ContentWriteException turn into a disabled target
            // with the reason shown; any other failure is thrown to the caller.
            return [new ContentPublishTarget(
                Delivery.Key,
                Delivery.DisplayName,
                false,
                string.IsNullOrWhiteSpace(failure.Message) ? "Contentful publishing is not available to this subject now." : failure.Message,
                null)];
        }
    }

    public ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);
        if (!Owns(reference) || !Delivery.Equals(target)) return ContentPublishState.Unknown;

        // The status is asked for this single id in the requested locale; an id missing from the
        // answer is unknown.
        return _publisher.GetPublishStatus(new[] { reference.ItemId }, reference.Locale).TryGetValue(reference.ItemId, out var status)
            ? status.State
            : ContentPublishState.Unknown;
    }

    public Task<MutationOutcome> PublishAsync(ContentPublishRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(request, PublishOperationKind.Publish, ContentOperation.Publish, cancellationToken);

    public Task<MutationOutcome> UnpublishAsync(ContentPublishRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(request, PublishOperationKind.Unpublish, ContentOperation.Unpublish, cancellationToken);

    private async Task<MutationOutcome> RunAsync(
        ContentPublishRequest request, PublishOperationKind kind, ContentOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reference = request.Reference;
        // A request that names another store, or an id this store cannot find, is refused before
        // anything else is checked or asked of Contentful.
        if (!Owns(reference) || await _entries.FindAsync(reference.ItemId, cancellationToken).ConfigureAwait(false) is not { } entry)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, "This coordinate is not a Contentful entry on the pilot path.");
        if (!Delivery.Equals(request.Target))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, $"'{request.Target.Key}' is not a target of this store.");

        // Decode the fence before asking. A revision made for some other entry — or for this one before a delete
        // and re-create — is stale by definition, and Contentful should not be asked to publish anything on such
        // a fence's behalf.
        ContentfulPublishFence? fence = null;
        // Only a publish is fenced; an unpublish ignores any expected revision. A revision that
        // does not decode for this entry returns a stale conflict without any request to
        // Contentful.
        if (kind == PublishOperationKind.Publish && request.ExpectedRevision is { } expected)
        {
            fence = FenceOf(reference, entry.EntrySysId, expected);
            if (fence is null)
                return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }

        // The page goes together with its descendants, unless the request opts out of them, and with its own blocks.
        var expectedVersion = fence?.Version;
        try
        {
            // A refused permission is reported as forbidden before any worklist is built, so
            // nothing is read or written for a token that cannot publish.
            await _publisher.EnsureCanPublishAsync(kind, cancellationToken).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException failure)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, failure.Message);
        }

        // The named entry is always first in the worklist; descendants follow it, and an id equal
        // to the named entry is dropped so the entry is never acted on twice.
        var targets = new List<Guid> { reference.ItemId };
        if (request.IncludeDescendants && _descendants is not null)
            targets.AddRange(_descendants(reference.ItemId).Where(id => id != reference.ItemId));

        // The worklist's order is a dependency order: the page's own blocks before the page when publishing,
        // after everything else when unpublishing.
        IReadOnlyList<Guid> ownBlocks;
        try
        {
            ownBlocks = await _publisher.OwnedBlocksToAsync(reference.ItemId, kind, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                $"The page's own blocks could not be read, so nothing was "
                + $"{(kind == PublishOperationKind.Publish ? "published" : "unpublished")}: {failure.Message}");
        }
        // Blocks already in the worklist are dropped here so that each id is acted on once.
        // Example: targets [P, C], owned blocks [B, C] leaves [B]; a publish then runs [B, P, C]
        // and an unpublish runs [P, C, B].
        ownBlocks = [.. ownBlocks.Where(id => !targets.Contains(id))];
        if (kind == PublishOperationKind.Publish) targets.InsertRange(0, ownBlocks);
        else targets.AddRange(ownBlocks);

        // The version fence attaches to the named entry's own action only; the other entries are published as
        // they stand. When other actions come before the named entry's, its version is checked before the first
        // of them.
        if (fence is not null && targets[0] != reference.ItemId)
        {
            try
            {
                await _publisher.EnsureVersionAsync(reference.ItemId, fence, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception verification) when (IsVersionConflict(verification))
            {
                return new MutationOutcome.Conflict(null, ConflictKindOf(verification));
            }
            catch (Exception verification) when (verification is not OperationCanceledException)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    $"The page could not be read to check it is as you saw it, so nothing was published: {verification.Message}");
            }
        }

        // A worklist of more than one entry is validated up front, so that nothing is published when any of it
        // would be refused.
        if (kind == PublishOperationKind.Publish && targets.Count > 1)
        {
            try
            {
                await _publisher.PreparePublishAsync(targets, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                    $"{failure.Message.TrimEnd('.')}. Nothing was published.");
            }
        }

        var completed = new List<MutationStep>();
        for (var index = 0; index < targets.Count; index++)
        {
            var itemId = targets[index];
            var step = StepLabel(reference.StoreId, itemId);
            // Once some actions have gone through, a cancellation reports them together with the rest as not
            // attempted. A cancellation before the first action propagates unchanged.
            if (completed.Count > 0 && cancellationToken.IsCancellationRequested)
                return Cancelled(reference.StoreId, completed, targets.Skip(index));
            // Before the first action nothing has changed, so the cancellation is thrown as usual.
            if (completed.Count == 0)
                cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var receipt = kind == PublishOperationKind.Publish
                    ? await _publisher.PublishAsync(itemId, reference.Locale, itemId == reference.ItemId ? fence : null, cancellationToken).ConfigureAwait(false)
                    : await _publisher.UnpublishAsync(itemId, reference.Locale, cancellationToken).ConfigureAwait(false);

                var touched = new List<ContentRef>(EveryLocaleOf(reference.StoreId, itemId, reference.Locale));
                // Dependents are added only when their item id is not yet among the touched
                // coordinates, so an entry appears once with every locale it has.
                foreach (var dependent in receipt.AlsoPublishedItemIds ?? [])
                {
                    // What Contentful published along with the entry is named in the step's receipt too.
                    if (dependent != itemId && touched.All(existing => existing.ItemId != dependent))
                        touched.AddRange(EveryLocaleOf(reference.StoreId, dependent, reference.Locale));
                }
                completed.Add(new MutationStep(step, new MutationReceipt(
                    operation,
                    touched,
                    new UndoAvailability.Unavailable("Publication is reversed by unpublishing, not by replaying this receipt."),
                    replayPayload: null,
                    warnings: receipt.ResultingState == ContentPublishState.Unknown
                        ? new[] { "Contentful did not report the resulting publication state." }
                        : !string.IsNullOrEmpty(receipt.Detail) ? new[] { receipt.Detail } : null,
                    publicationMoves: MovesOf(reference, itemId, receipt).Concat(
                        (receipt.AlsoPublished ?? []).SelectMany(dependent => MovesOf(reference, dependent.ItemId, dependent))))));
            }
            catch (OperationCanceledException)
            {
                // Whether a caller cancellation or a timeout, the last action may or may not have gone through.
                var causedByCaller = cancellationToken.IsCancellationRequested;
                // With nothing completed yet, the single in-flight action is reported as uncertain
                // with a probe handle, not as a partial result.
                return completed.Count > 0
                    ? Cancelled(reference.StoreId, completed, targets.Skip(index), inFlight: true, byPerson: causedByCaller)
                    : InFlightUncertain(operation, reference, itemId, causedByCaller);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // Entries Contentful published before the failing one are reported as a completed step of
                // their own.
                var dependents = DependentsPublishedBefore(failure);
                if (dependents is not null && dependents.Count > 0)
                {
                    completed.Add(new MutationStep(
                        StepLabel(reference.StoreId, itemId) + ": what it links, published before it",
                        new MutationReceipt(
                            operation,
                            dependents.SelectMany(dependent => EveryLocaleOf(reference.StoreId, dependent.ItemId, reference.Locale)),
                            new UndoAvailability.Unavailable("Publication is reversed by unpublishing, not by replaying this receipt."),
                            publicationMoves: dependents.SelectMany(dependent => MovesOf(reference, dependent.ItemId, dependent)))));
                }

                var spaceRefusal = SpaceRefusal(failure, itemId);
                // A version conflict counts as the caller's own conflict only on the named entry's
                // action and only when a fence was given; a conflict on any other entry is
                // reported as a plain failure.
                var myConflict = expectedVersion is not null && itemId == reference.ItemId && IsVersionConflict(failure);
                // When no step has completed, nothing changed, so the failure is a single conflict
                // or refusal rather than a partial result.
                if (completed.Count == 0)
                    return myConflict
                        ? new MutationOutcome.Conflict(null, ConflictKindOf(failure))
                        : spaceRefusal is { } named
                            ? new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, named.Reason, named.Fields)
                            : new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, failure.Message);

                var reason = myConflict
                    ? (ConflictKindOf(failure) == ContentRevisionConflictKind.Replaced
                        ? "it was deleted and made again under the same id since you saw it, so it was not published"
                        : "it changed since you saw it, so it was not published")
                    : spaceRefusal?.Reason ?? failure.Message;
                // The first remaining entry is the one that failed and carries the reason; every
                // later entry is marked as not attempted.
                return new MutationOutcome.Partial(
                    completed,
                    targets.Skip(index).Select((remaining, offset) => new MutationStep(
                        offset == 0
                            ? StepLabel(reference.StoreId, remaining) + ": " + reason
                            : StepLabel(reference.StoreId, remaining) + ": not attempted")));
            }
        }

        // A worklist that is one action is that action's own receipt; a multi-step run is reported as one
        // combined receipt.
        return new MutationOutcome.Succeeded(completed.Count == 1
            ? completed[0].Receipt
            : new MutationReceipt(
                operation,
                completed.SelectMany(step => step.Receipt.Touched).Distinct(),
                new UndoAvailability.Unavailable("Publication is reversed by unpublishing, not by replaying this receipt."),
                warnings: completed.SelectMany(step => step.Receipt.Warnings),
                publicationMoves: completed.SelectMany(step => step.Receipt.PublicationMoves)));
    }

    /// <summary>
    /// A run stopped by a cancellation or a timeout, as a partial success: what succeeded stays reported, and the
    /// remainder is named, the first of it as unknown when its action was in flight.
    /// </summary>
    private MutationOutcome.Partial Cancelled(
        string storeId, IReadOnlyList<MutationStep> completed, IEnumerable<Guid> remaining, bool inFlight = false, bool byPerson = true) =>
        new(
            completed,
            remaining.Select((itemId, offset) => new MutationStep(
                StepLabel(storeId, itemId)
                + (offset == 0 && inFlight
                    ? (byPerson
                        ? ": the publish was cancelled while Contentful was answering it"
                        : ": Contentful did not answer in time")
                        + ", so whether it went through is unknown; check it in Contentful"
                    : byPerson
                        ? ": not attempted, the publish was cancelled"
                        : ": not attempted"))));

    /// <summary>
    /// The probe key is built from the operation, the store and the item id, so the same in-flight
    /// action always gives the same key.
    /// </summary>
    private static MutationOutcome.Uncertain InFlightUncertain(
        ContentOperation operation, ContentRef reference, Guid itemId, bool byPerson) =>
        new(
            new MutationReceipt(
                operation,
                new ContentRef(reference.StoreId, itemId, reference.Locale, VersionSelector.Unversioned),
                new UndoAvailability.Unavailable("There is no undo until the publication is confirmed."),
                null,
                null,
                false,
                [byPerson
                    ? "The publish was cancelled while Contentful was answering it; check the entry in Contentful."
                    : "Contentful did not answer the publish in time; check the entry in Contentful."]),
            MutationProbeHandle.From("contentful:" + operation + ":" + reference.StoreId + ":" + itemId.ToString("D")));

    /// <summary>
    /// The move from <paramref name="receipt"/>'s revision before to its revision after, for each locale of the
    /// entry, each revision narrowed to that locale. Empty when the receipt does not carry both revisions, or
    /// they are equal.
    /// </summary>
    private IEnumerable<PublicationRevisionMove> MovesOf(ContentRef reference, Guid itemId, PublishReceipt receipt)
    {
        var before = receipt.RevisionBefore;
        var after = receipt.RevisionAfter;
        // No move is reported when the publish left the revision unchanged or did not report both
        // revisions.
        if (before is null || after is null || before.Equals(after)) return [];

        return EveryLocaleOf(reference.StoreId, itemId, reference.Locale)
            .Select(coordinate => new PublicationRevisionMove(coordinate, AtLocale(before, coordinate.Locale), AtLocale(after, coordinate.Locale)));
    }

    /// <summary>
    /// When the revision cannot be narrowed to the locale, the whole revision token is kept as it
    /// is.
    /// </summary>
    private static RevisionToken AtLocale(RevisionToken revision, string locale) =>
        ContentfulRevision.AtLocale(revision.Value, locale) is { } replaced
            ? RevisionToken.From(replaced)
            : revision;

    /// <summary>The receipts of what was already published when a partial-publish failure stopped the action, when it carried any.</summary>
    private static IReadOnlyList<PublishReceipt> DependentsPublishedBefore(Exception failure)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            // The first partial-failure exception found anywhere in the chain supplies the
            // receipts.
            if (current is PublishPartialFailureException partial) return partial.Published;
        }

        return [];
    }

    /// <summary>
    /// The write token decoded to the entry's own Management version, or <c>null</c> when it is not one of this
    /// entry's revisions.
    /// </summary>
    internal static ContentfulPublishFence? FenceOf(ContentRef reference, string entrySysId, RevisionToken expected) =>
        ContentfulRevision.VersionFor(expected.Value, ContentfulRevision.CoordinateOf(reference), entrySysId) is { } version
            ? new ContentfulPublishFence(version, ContentfulRevision.IncarnationOf(expected.Value))
            : null;

    /// <summary>
    /// Whether a version conflict, from the CMA or as a revision conflict, is anywhere in the exception chain.
    /// </summary>
    private static bool IsVersionConflict(Exception failure)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is CmaVersionConflictException or ContentRevisionConflictException) return true;
        }

        return false;
    }

    private static ContentRevisionConflictKind ConflictKindOf(Exception failure)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is ContentRevisionConflictException conflict) return conflict.Kind;
        }

        return ContentRevisionConflictKind.Unreadable;
    }

    /// <summary>
    /// The item by its name and its entry system id; when the entry has no name or is no longer known, the store
    /// and item id.
    /// </summary>
    private string StepLabel(string storeId, Guid itemId)
    {
        var entry = _entries.Find(itemId);
        // An entry with an empty name, or one that can no longer be found, is labelled by store
        // and item id.
        return entry is { Name.Length: > 0 }
            ? $"'{entry.Name}' ({entry.EntrySysId})"
            : $"{storeId}/{itemId:D}";
    }

    /// <summary>Contentful's named validation errors for the entry, named by the fields' own names, or nothing when <paramref name="failure"/> is not one.</summary>
    internal (string Reason, IReadOnlyList<FieldRejection> Fields)? SpaceRefusal(Exception failure, Guid itemId)
    {
        ArgumentNullException.ThrowIfNull(failure);
        CmaValidationFailedException? validation = null;
        for (Exception? current = failure; current is not null && validation is null; current = current.InnerException)
        {
            validation = current as CmaValidationFailedException;
        }

        if (validation is null) return null;

        // The type answers the field ids with their authored names; the cache is only where that type may
        // already have been read — resolving a name is never worth a request of its own mid-publish.
        var type = _entries.Find(itemId)?.ContentType;
        string Label(string fieldId)
        {
            var field = type?.Fields.FirstOrDefault(field => string.Equals(field.Id, fieldId, StringComparison.Ordinal));
            return field is null || string.IsNullOrWhiteSpace(field.Name) ? fieldId : field.Name;
        }

        var fields = new List<FieldRejection>();
        var reasons = new List<string>();
        foreach (var error in validation.Errors)
        {
            var detail = string.IsNullOrWhiteSpace(error.Details) ? $"fails its '{error.Name}' validation" : error.Details!;
            if (error.FieldId is { } fieldId)
            {
                var place = error.Locale is null ? "" : $" ({error.Locale})";
                reasons.Add($"\"{Label(fieldId)}\"{place}: {detail}");
                // The rejection keeps the field id, not the display name, so callers can match it
                // against their own form fields.
                fields.Add(new FieldRejection(fieldId, $"{detail} [{error.Name}]"));
            }
            else
            {
                reasons.Add(detail); // an entry-level rule belongs to no one field, and its name is never invented
            }
        }

        // The sentence joins every reason with "; ". A validation failure whose error list is
        // empty still yields this sentence, with an empty reason list and no fields.
        return ("Contentful refused to publish this entry: " + string.Join("; ", reasons) + ". Nothing was published.", fields);
    }

    public Task<MutationOutcome> ArchiveAsync(ContentRef item, CancellationToken cancellationToken = default) =>
        ArchiveStateAsync(item, archive: true, cancellationToken);

    public Task<MutationOutcome> UnarchiveAsync(ContentRef item, CancellationToken cancellationToken = default) =>
        ArchiveStateAsync(item, archive: false, cancellationToken);

    /// <summary>
    /// Archives or unarchives the entry. Only an archive looks the entry up among this store's entries first.
    /// </summary>
    private async Task<MutationOutcome> ArchiveStateAsync(ContentRef item, bool archive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        var operation = archive ? ContentOperation.Archive : ContentOperation.Unarchive;
        var kind = archive ? PublishOperationKind.Archive : PublishOperationKind.Unarchive;

        if (!Owns(item))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, "This coordinate is not an item of this Contentful store.");

        // Unarchive skips this lookup, so an entry missing from this store's entries can still be
        // unarchived.
        if (archive && await _entries.FindAsync(item.ItemId, cancellationToken).ConfigureAwait(false) is null)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, "This coordinate is not a Contentful entry of this store.");

        try
        {
            await _publisher.EnsureCanPublishAsync(kind, cancellationToken).ConfigureAwait(false);
        }
        catch (ContentWriteException failure)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, failure.Message);
        }
        catch (InvalidOperationException failure)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, failure.Message);
        }

        PublishReceipt receipt;
        try
        {
            receipt = archive
                ? await _publisher.ArchiveAsync(item.ItemId, cancellationToken).ConfigureAwait(false)
                : await _publisher.UnarchiveAsync(item.ItemId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, failure.Message);
        }

        var affected = new ContentRef(item.StoreId, item.ItemId, item.Locale, VersionSelector.Unversioned);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            [affected],
            new UndoAvailability.Unavailable(archive
                ? "An archive is reversed by unarchiving, not by replaying this receipt."
                : "An unarchive is reversed by archiving, not by replaying this receipt."),
            warnings: receipt.ResultingState != (archive ? ContentPublishState.Archived : ContentPublishState.Draft)
                ? new[] { $"Contentful reported the item {receipt.ResultingState} after the {(archive ? "archive." : "unarchive.")}" }
                : !string.IsNullOrEmpty(receipt.Detail) ? new[] { receipt.Detail } : null));
    }

    /// <summary>
    /// Store ids are matched exactly, with case counted.
    /// </summary>
    private bool Owns(ContentRef reference) =>
        string.Equals(reference.StoreId, _entries.StoreId, StringComparison.Ordinal);

    /// <summary>The entry's coordinate in the requested locale, then in every other locale of the store.</summary>
    private IEnumerable<ContentRef> EveryLocaleOf(string storeId, Guid itemId, string requested)
    {
        yield return new ContentRef(storeId, itemId, requested, VersionSelector.Unversioned);
        // Locales are compared ignoring case, and blank ones are skipped, so no locale coordinate
        // is repeated. A store with no locale list yields only the requested locale.
        foreach (var locale in (_entries.Locales ?? Array.Empty<string>())
                     .Where(locale => !string.IsNullOrWhiteSpace(locale)
                                      && !string.Equals(locale, requested, StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return new ContentRef(storeId, itemId, locale, VersionSelector.Unversioned);
        }
    }

    public static ContentPublishTarget Delivery { get; } = new(
        "contentful:delivery",
        "Contentful delivery",
        true,
        null,
        null);
}
