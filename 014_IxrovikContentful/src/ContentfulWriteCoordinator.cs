using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

/// <summary>
/// Serializes CMA writes per entry.
///
/// A CMA request needs the resource version its edit is based on. Two writes of one entry that
/// carried the same version would replace each other without a conflict, so every write of an
/// entry runs one at a time under a per-entry lock, begins by reading the entry, and fails with
/// <see cref="CmaVersionConflictException"/> when the version the request carried is no longer
/// the current one.
/// </summary>
public sealed class ContentfulWriteCoordinator
{
    private readonly ICmaGateway _gateway;
    /// <summary>
    /// Per-entry lanes. An entry's lane identity is the Contentful <c>sys.id</c>, so it does not
    /// change when a writable frontmatter field or editorial state is edited.
    /// </summary>
    private readonly ItemWriteLanes<string> _lanes = new(StringComparer.Ordinal);
    private readonly ILogger _logger;
    private readonly Action<CmaWriteFailure>? _onPermanentFailure;
    private readonly Func<CancellationToken, Task>? _beforeWrite;

    public ContentfulWriteCoordinator(
        ICmaGateway gateway,
        ILogger logger,
        Action<CmaWriteFailure>? onPermanentFailure = null,
        Func<CancellationToken, Task>? beforeWrite = null)
    {
        _gateway = gateway;
        _logger = logger;
        _onPermanentFailure = onPermanentFailure;
        _beforeWrite = beforeWrite;
    }

    /// <summary>True while any entry lane has an operation queued or running.</summary>
    public bool HasOperationInFlight => _lanes.HasWriteInFlight;

    /// <summary>
    /// Waits for the entry's earlier operation and creates the entry under its lane. A create
    /// whose outcome cannot be interpreted bars the lane and throws
    /// <see cref="CmaEntryCreationUncertainException"/>.
    /// </summary>
    public async Task<CmaEntry> CreateEntryAsync(string entryId, string contentTypeId, JsonObject fields,
        CmaCallContext context,
        Action<CmaEntry> validate,
        Action<CmaEntry>? accepted = null,
        Func<CancellationToken, ValueTask>? validatePinnedAuthority = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entryId);
        ArgumentException.ThrowIfNullOrEmpty(contentTypeId);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(context.Subject);
        ArgumentNullException.ThrowIfNull(validate);
        // Cloned before waiting on the lane, so the request body is bound to the caller's fields
        // as they were at the call and not to later edits made while this create is queued.
        var captured = (JsonObject)fields.DeepClone();
        var lane = await _lanes.EnterAsync(entryId).ConfigureAwait(false);
        var attempted = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (lane.IsBarred)
                throw new ContentWriteUnavailableException(
                    "An earlier durable operation on this entry identity did not complete. Review remote content and reconnect the mount before creating it.");
            var refusal = await ValidateReservedAsync(entryId, lane, ct).ConfigureAwait(false);
            if (refusal is not null)
                throw new ContentWriteUnavailableException(
                    "The entry's write lane refused the operation before any CMA call.", refusal.Exception);
            ct.ThrowIfCancellationRequested();
            if (validatePinnedAuthority is not null)
                await validatePinnedAuthority(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The attempted flag is true only while the create request is in flight. A failure
            // outside that window is known not to have reached Contentful, so it is rethrown as is
            // and does not bar the lane.
            attempted = true;
            var done = await _gateway.CreateEntryAsync(entryId, contentTypeId, captured, ct, context)
                .ConfigureAwait(false);
            attempted = false;
            // Acknowledged but not yet recorded for progress or Git rebase. It becomes part
            // of save-owned state only after its identity matches the requested entity;
            // otherwise the lane remains barred.
            try { validate(done); }
            catch (Exception exception)
            {
                // The create was acknowledged, but its identity did not match what was requested.
                // The lane is barred in the catch below, so no later write builds on an entry that
                // may not be the requested one.
                throw new CmaEntryCreationUncertainException(exception.Message, false, exception);
            }
            NotifyAccepted(entryId, accepted is null ? null : entry => accepted(entry), done);
            return done;
        }
        catch (Exception exception)
        {
            // Already classified as uncertain. The lane is barred and the same exception
            // propagates without being wrapped again.
            if (exception is CmaEntryCreationUncertainException) { lane.Bar(); throw; }
            // A restore-step wrapper carries its own certainty verdict. Other exceptions are
            // judged by whether the request was sent and whether the error proves nothing was
            // written.
            var cause = exception is CmaRootRestoreStepException restore ? restore.InnerException : exception;
            var outcomeUnknown = exception is CmaRootRestoreStepException restoreOutcome
                ? restoreOutcome.OutcomeUnknown
                : attempted && !IsDefiniteNoWrite(cause);
            // Once the lane is barred, every later create, save, delete or restore of this entry
            // id is refused before any CMA call, until the lane is no longer barred.
            if (outcomeUnknown)
            {
                lane.Bar();
                throw new CmaEntryCreationUncertainException(
                    "The create request was dispatched but no acknowledgement was interpreted; the entry may or may not exist. " + cause.Message,
                    true, cause);
            }
            // Rethrows the unwrapped cause with its original stack trace. The plain throw after it
            // never runs; it only satisfies the compiler's flow analysis.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cause).Throw();
            throw;
        }
        finally { lane.Dispose(); }
    }

    public Task<CmaEntry> CreateEntryAsync(string entryId, string contentTypeId, JsonObject fields, ActingSubject subject,
        Action<CmaEntry> validate, Action<CmaEntry>? accepted = null, CancellationToken ct = default) =>
        CreateEntryAsync(entryId, contentTypeId, fields, new CmaCallContext(subject), validate, accepted, null, ct);

    /// <summary>
    /// Whether a failed create request certainly wrote nothing. Version conflicts, refusals,
    /// Unauthorized, Forbidden, rate limits, unsupported or invalid arguments, and client-error
    /// HTTP responses are definite no-writes; other HTTP request exceptions remain uncertain.
    /// </summary>
    private static bool IsDefiniteNoWrite(Exception error) =>
        error is CmaVersionConflictException or CmaUnauthorizedException or CmaForbiddenException
            or CmaRateLimitException or ContentOperationRefusedException or ContentWriteUnavailableException or NotSupportedException
            or ArgumentException
        || error is System.Net.Http.HttpRequestException http
            && http.StatusCode is { } status && status is >= (System.Net.HttpStatusCode)400
            and < (System.Net.HttpStatusCode)500;

    /// <summary>
    /// Refuses a write on a barred lane or when the host's pre-write check fails, and reports
    /// that refusal as a permanent failure.
    /// </summary>
    private async Task<CmaWriteFailure?> ValidateReservedAsync(
        string entrySysId, ItemWriteLane lane, CancellationToken ct)
    {
        // A barred lane is reported through the same permanent-failure path as a failed host
        // check, so the host sees why a queued write never reached CMA.
        if (lane.IsBarred)
        {
            var barred = new CmaWriteFailure(entrySysId, ActingSubject.Unknown,
                new ContentWriteUnavailableException(
                    "This entry has an incomplete restore. Review remote content and reconnect the mount before further writes."));
            ReportPermanentFailure(barred);
            return barred;
        }
        // The host's check runs before any CMA request begins.
        try { if (_beforeWrite is not null) await _beforeWrite(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            var failure = new CmaWriteFailure(entrySysId, ActingSubject.Unknown, exception);
            ReportPermanentFailure(failure);
            return failure;
        }
        return null;
    }

    private void ReportPermanentFailure(CmaWriteFailure failure)
    {
        _logger.LogError(failure.Exception,
            "CMA write for entry {Entry} and subject {SubjectId} was refused before any CMA call.",
            failure.EntrySysId, failure.Subject.SubjectId);
        if (_onPermanentFailure is null) return;
        // A throwing host callback is only logged. It must not replace the refusal that is being
        // reported.
        try { _onPermanentFailure(failure); }
        catch (Exception reporting)
        {
            _logger.LogError(reporting,
                "Reporting the CMA failure for entry {Entry} to the host failed.", failure.EntrySysId);
        }
    }

    private static void Merge(JsonObject fields,
        IReadOnlyDictionary<(string locale, string field), JsonNode?> changes)
    {
        // A null value deletes that locale's field. A locale left with no fields is dropped
        // entirely. A null for a locale that is absent is ignored rather than creating an empty
        // locale. For example, with {"en":{"a":1}}, the change (en,a)=null gives {}, and
        // (de,b)=null leaves the input unchanged.
        foreach (var ((locale, field), value) in changes)
        {
            if (fields[locale] is not JsonObject localeValues)
            {
                if (value is null) continue;
                fields[locale] = localeValues = new JsonObject();
            }
            if (value is null)
            {
                localeValues.Remove(field);
                if (localeValues.Count == 0) fields.Remove(locale);
            }
            else localeValues[field] = value.DeepClone();
        }
    }

    /// <summary>
    /// Runs one CMA entry write under that entry's per-entry lock: begins by reading the
    /// entry, fails with <see cref="CmaVersionConflictException"/> when the read version
    /// does not match <paramref name="expectedVersion"/>, and otherwise lets
    /// <paramref name="mutation"/> send the CMA request. This is ownership only: it does
    /// not parse the acknowledgement or project it into local state; callers parse and
    /// validate. When <paramref name="held"/> carries <paramref name="expectedVersion"/>,
    /// it stands in for the read. The entry's following write queues behind this one.
    /// </summary>
    public Task<CmaEntry> MutateEntryAsync(
        string entrySysId,
        ActingSubject subject,
        int? expectedVersion,
        Func<CmaEntry, CmaCallContext, CancellationToken, Task<CmaEntry>> mutation,
        Action<CmaEntry>? accepted = null,
        CancellationToken ct = default,
        // Checks the current entry before the version check and the mutation.
        Action<CmaEntry>? validateCurrent = null,
        // Held evidence from an earlier read: when it carries expectedVersion it is used
        // instead of reading the entry again.
        CmaEntry? held = null) =>
        MutateInLaneAsync(entrySysId, subject, expectedVersion, mutation, accepted, ct, validateCurrent, held,
            fencingRead: false);

    private async Task<CmaEntry> MutateInLaneAsync(string entrySysId, ActingSubject subject,
        int? expectedVersion, Func<CmaEntry, CmaCallContext, CancellationToken, Task<CmaEntry>> mutation,
        Action<CmaEntry>? accepted, CancellationToken ct, Action<CmaEntry>? validateCurrent, CmaEntry? held,
        bool fencingRead)
    {
        ArgumentException.ThrowIfNullOrEmpty(entrySysId);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(mutation);
        // A null expectedVersion skips the version check. Zero or a negative value is rejected,
        // because CMA versions start at 1.
        if (expectedVersion is <= 0) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
        var lane = await _lanes.EnterAsync(entrySysId).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // A queued write fails on its own entry failure before any CMA call.
            var refusal = await ValidateReservedAsync(entrySysId, lane, ct).ConfigureAwait(false);
            if (refusal is not null)
                throw new ContentWriteUnavailableException(
                    "The entry's write lane refused the operation before any CMA call.", refusal.Exception);
            ct.ThrowIfCancellationRequested();
            var context = new CmaCallContext(subject);
            // Held evidence that still carries expectedVersion stands in for the read;
            // otherwise the entry is read under the lane.
            var current = held is not null && held.Version == expectedVersion
                ? held
                : await _gateway.GetEntryAsync(entrySysId, ct,
                    fencingRead ? context.ForFencingRead() : context).ConfigureAwait(false);
            // This runs before the version comparison, so an identity change is reported as its
            // own failure rather than as a version conflict.
            validateCurrent?.Invoke(current);
            if (expectedVersion.HasValue && current.Version != expectedVersion.Value)
                throw new CmaVersionConflictException();
            // Only the mutation's acknowledged result is projected. Exceptions other than a
            // partial delete propagate without notifying accepted.
            var result = await mutation(current, context, ct).ConfigureAwait(false);
            NotifyAccepted(entrySysId, accepted, result);
            return result;
        }
        // A delete unpublishes the entry before removing it. If removal fails after the
        // unpublish, the unpublish is an authoritative change and must still flow to the
        // local projection.
        catch (CmaEntryDeletePartialFailureException partial)
        {
            // The lane is not barred here. The caller receives the partial exception together with
            // the unpublished entry that was projected.
            NotifyAccepted(entrySysId, accepted, partial.UnpublishedEntry);
            throw;
        }
        finally { lane.Dispose(); }
    }

    /// <summary>
    /// Reports the acknowledged result separately from the CMA operation. A projection
    /// failure must not be surfaced as though the remote save failed (and trigger a
    /// retry); the stream refreshes the entry for a repair instead.
    /// </summary>
    private void NotifyAccepted(string entrySysId, Action<CmaEntry>? accepted, CmaEntry result)
    {
        // Projection can fail after an irreversible CMA acknowledgement. Preserve that
        // distinction rather than reporting success or retrying the already-applied write.
        try { accepted?.Invoke(result); }
        catch (Exception exception)
        {
            _logger.LogError(exception,
                "CMA entry {Entry} committed, but its local projection notification failed; refresh is required.", entrySysId);
        }
    }

    /// <summary>
    /// Sends only the per-field changes an editor or Git persisted as effective
    /// changes. Passing complete state would replay a delayed Git hunk over values
    /// saved by Contentful and erase concurrent CMA edits. Callers snapshot both
    /// the <paramref name="changes"/> to send (often from the local projection)
    /// and the <paramref name="expectedVersion"/> once; success means that version
    /// was still current, not that a newer saved value remains.
    /// </summary>
    public Task<CmaEntry> SaveEntryAsync(
        string entrySysId,
        ActingSubject subject,
        int expectedVersion,
        IReadOnlyDictionary<(string locale, string field), JsonNode?> changes,
        Action<CmaEntry>? accepted = null,
        CancellationToken ct = default,
        // Rejects an accepted identity change (archived, soft-deleted, replaced)
        // between validation and the actual CMA request.
        Action<CmaEntry>? validateCurrent = null,
        // Evidence from an earlier read of the same entry: when it carries
        // expectedVersion, the entry is not read again.
        CmaEntry? held = null)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Snapshot now, outside the lane: the merge below happens while the mutation
        // runs under the lane, and must bind to the caller's changes rather than however
        // they could look by then.
        var captured = changes.ToDictionary(pair => pair.Key, pair => pair.Value?.DeepClone());
        return MutateEntryAsync(entrySysId, subject, expectedVersion, async (current, context, token) =>
        {
            // The clone keeps current.Fields unchanged, so the diff below compares the read state
            // against the merged state.
            var updated = (JsonObject)current.Fields.DeepClone();
            Merge(updated, captured);
            var patch = ContentfulJsonPatch.Diff(current.Fields, updated);
            // The save runs under the base it was checked against; disposed after the save.
            var suppressed = ContentfulWriteBase.For(entrySysId, expectedVersion, current.Fields);
            try
            {
                // An empty diff sends the merged fields as a full PUT under expectedVersion
                // instead of an empty patch.
                return patch.Count == 0
                    ? await _gateway.PutEntryAsync(entrySysId, expectedVersion, updated, token, context)
                    : await _gateway.PatchEntryAsync(entrySysId, expectedVersion, patch, token, context);
            }
            finally { suppressed?.Dispose(); }
        }, accepted, ct, validateCurrent, held);
    }

    /// <summary>
    /// Deletes an entry only while the caller still names the reviewed version.
    /// Callers reconnecting from Git use this after comparing the retained original,
    /// dirty hunks, and remote current state; declining or failing leaves it intact.
    /// Contentful could not be rolled back if its entry deletion failed after an
    /// unpublish, so that partial outcome is reported explicitly.
    /// </summary>
    public Task<CmaEntry> DeleteEntryAsync(
        string entrySysId,
        ActingSubject subject,
        int? expectedVersion,
        Action<CmaEntry>? accepted = null,
        CancellationToken ct = default,
        Action<CmaEntry>? captureBeforeMutation = null,
        Action<CmaEntry>? validateCurrent = null,
        Func<CmaEntry, CmaCallContext, CancellationToken, Task>? captureBeforeMutationAsync = null) =>
        MutateInLaneAsync(entrySysId, subject, expectedVersion, async (current, context, token) =>
            { if (captureBeforeMutation is not null) captureBeforeMutation(current); if (captureBeforeMutationAsync is not null) await captureBeforeMutationAsync(current, context, token).ConfigureAwait(false); await _gateway.DeleteEntryAsync(entrySysId, current.Version, token, context).ConfigureAwait(false); return current; },
            accepted, ct, validateCurrent, null, fencingRead: true);

    /// <summary>
    /// Restores a complete writable resource as a root entry under the entry's lane:
    /// creates it, writes the resource back, then runs the optional finishing steps
    /// (publish, draft, archive).
    /// </summary>
    public Task<CmaEntry> RestoreRootAsync(
        string entryId, string contentTypeId, JsonObject resource, ActingSubject subject,
        Action<CmaEntry> validate, Action<CmaEntry>? accepted = null, CancellationToken ct = default,
        ContentfulRestoreFinish? finish = null, Action<string>? raced = null)
        => RunRootRestoreAsync(entryId, contentTypeId, resource, subject, validate, accepted, ct,
            finish, restoredEntry: null, raced);

    /// <summary>
    /// Runs the finishing steps for a root the caller already created and restored, under
    /// this entry's lane, so a failed step leaves the entry barred under its identity.
    /// </summary>
    public Task<CmaEntry> FinishRestoredRootAsync(
        string entryId, CmaEntry restoredEntry, JsonObject resource, ContentfulRestoreFinish finish,
        ActingSubject subject, Action<CmaEntry> validate, Action<CmaEntry>? accepted = null,
        CancellationToken ct = default, Action<string>? raced = null)
        => RunRootRestoreAsync(entryId, contentTypeId: null, resource, subject, validate, accepted, ct,
            finish ?? throw new ArgumentNullException(nameof(finish)),
            restoredEntry ?? throw new ArgumentNullException(nameof(restoredEntry)), raced);

    /// <summary>
    /// Notice passed to the raced callback when the archive's acknowledgement shows that a
    /// concurrent writer changed the entry between the restore's last step and its archive:
    /// the archived entry holds that change, nothing was lost.
    /// </summary>
    public const string RacedArchiveNotice =
        "A change saved in Contentful while the entry was being restored was archived with it: the archived entry holds that change, not only the restored content. Nothing was lost; review it before unarchiving.";

    private async Task<CmaEntry> RunRootRestoreAsync(
        string entryId, string? contentTypeId, JsonObject resource, ActingSubject subject,
        Action<CmaEntry> validate, Action<CmaEntry>? accepted, CancellationToken ct,
        ContentfulRestoreFinish? finish, CmaEntry? restoredEntry, Action<string>? raced)
    {
        // The capability is checked before entering the lane, so an unsupported gateway never
        // queues or bars the entry.
        if (_gateway is not ICmaRootRestoreGateway gateway)
            throw new ContentWriteUnavailableException("The CMA gateway cannot restore complete writable resources.");
        var captured = (JsonObject)resource.DeepClone();
        var lane = await _lanes.EnterAsync(entryId).ConfigureAwait(false);
        // `restoredEntry` set: the create already ran in the caller; only the finishing
        // steps run here.
        CmaEntry? acknowledged = restoredEntry;
        // After a failure, this names where the sequence stood, so the uncertain
        // outcome is reported by meaning rather than by an exception type.
        var stage = restoredEntry is null ? "create" : "publish";
        var attempted = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            var refusal = await ValidateReservedAsync(entryId, lane, ct).ConfigureAwait(false);
            if (refusal is not null)
                throw new ContentWriteUnavailableException(
                    "The entry's write lane refused the operation before any CMA call.", refusal.Exception);
            ct.ThrowIfCancellationRequested();
            var context = new CmaCallContext(subject);
            if (restoredEntry is null)
            {
                attempted = true;
                // contentTypeId is non-null on this path, because only RestoreRootAsync leaves
                // restoredEntry null.
                var created = await gateway.CreateRootAsync(entryId, contentTypeId!, captured, ct, context).ConfigureAwait(false);
                attempted = false;
                // The create acknowledgement is checked only for identity and state, not content;
                // the PUT that follows writes the full resource.
                Validate(created, false);
                acknowledged = created;
                stage = "restore-content";
                ct.ThrowIfCancellationRequested();
                attempted = true;
                // The write-back is compared against the acknowledged base.
                var suppressed = acknowledged.Fields is { } ackFields
                    ? ContentfulWriteBase.For(entryId, acknowledged.Version, ackFields) : null;
                CmaEntry restored;
                try
                {
                    restored = await gateway.PutRootAsync(entryId, acknowledged.Version, captured, ct, context).ConfigureAwait(false);
                }
                finally { suppressed?.Dispose(); }
                attempted = false;
                Validate(restored, true);
                acknowledged = restored;
            }
            // Only state returned by CMA may be passed onward. Publish the current
            // acknowledged version rather than this method's original create result.
            Exception? finishRefusal = null;
            string? refusedStage = null;
            var publish = finish is { Publish: true };
            // Each finishing step is sent against the version acknowledged by the step before it,
            // so a concurrent write surfaces as a conflict rather than being overwritten.
            if (publish)
            {
                stage = "publish";
                ct.ThrowIfCancellationRequested();
                attempted = true;
                try
                {
                    var published = await _gateway.PublishEntryAsync(entryId, acknowledged.Version, ct, context)
                        .ConfigureAwait(false);
                    attempted = false;
                    // A successful publish must report PublishedVersion equal to the version it
                    // was sent with, with no archive state, and a higher version than before.
                    ValidateFinish(published, acknowledged, (JsonObject)captured["fields"]!, acknowledged.Version);
                    acknowledged = published;
                }
                catch (Exception exception) when (IsFinishRefusal(exception))
                {
                    // A definite refusal changed nothing in Contentful; the steps already
                    // acknowledged stay and the refusal is reported after the remaining ones.
                    attempted = false;
                    // After a refused publish, the draft step still runs, but archive is skipped.
                    // The refusal is thrown only after accepted has seen the latest acknowledged
                    // entry.
                    finishRefusal = exception;
                    refusedStage = stage;
                }
            }
            if (finish?.DraftAfterPublish is { } draft)
            {
                stage = "restore-draft";
                ct.ThrowIfCancellationRequested();
                var draftResource = new JsonObject
                {
                    ["fields"] = draft.DeepClone(),
                    ["metadata"] = captured["metadata"]?.DeepClone(),
                };
                attempted = true;
                CmaEntry draftWrite;
                var suppressed = acknowledged.Fields is { } ackFields
                    ? ContentfulWriteBase.For(entryId, acknowledged.Version, ackFields) : null;
                try
                {
                    draftWrite = await gateway.PutRootAsync(entryId, acknowledged.Version, draftResource, ct, context)
                        .ConfigureAwait(false);
                }
                finally
                {
                    suppressed?.Dispose();
                }
                attempted = false;
                // After a refused publish the draft is expected to be unpublished.
                Validate(draftWrite, true, draftResource, finishRefusal is null ? acknowledged.SysState?.PublishedVersion : null);
                acknowledged = draftWrite;
            }
            // An entry whose publish was refused is not archived, so the restore does not end in a
            // state the caller did not ask for.
            if (finish?.Archive is true && finishRefusal is null)
            {
                stage = "archive";
                ct.ThrowIfCancellationRequested();
                attempted = true;
                try
                {
                    var archived = await _gateway.ArchiveEntryAsync(entryId, acknowledged.Version, ct, context)
                        .ConfigureAwait(false);
                    attempted = false;
                    // A skipped version on an archived, unpublished entry: a concurrent writer
                    // changed the draft between the last step and the archive, and Contentful
                    // archived that change together with it. Nothing was lost; the caller is
                    // told through the raced notice.
                    if (archived.Version > acknowledged.Version + 1 &&
                        archived.SysState?.ArchivedVersion is not null &&
                        archived.SysState.PublishedVersion is null)
                    {
                        ValidateAcknowledged(archived);
                        raced?.Invoke(RacedArchiveNotice);
                    }
                    else
                    {
                        // A null publishedAt requires the entry to be archived and unpublished.
                        ValidateFinish(archived, acknowledged, (JsonObject)captured["fields"]!, null);
                    }
                    acknowledged = archived;
                }
                catch (Exception exception) when (IsFinishRefusal(exception))
                {
                    attempted = false;
                    finishRefusal = exception;
                    refusedStage = stage;
                }
            }
            NotifyAccepted(entryId, accepted, acknowledged);
            if (finishRefusal is not null)
                throw new CmaRootRestoreFinishRefusedException(refusedStage!, acknowledged, finishRefusal);
            return acknowledged;
        }
        catch (CmaRootRestoreFinishRefusedException)
        {
            throw;
        }
        catch (Exception exception)
        {
            var cause = exception is CmaRootRestoreStepException restore ? restore.InnerException : exception;
            // For steps this method sends itself, only these exception types count as certain
            // no-writes; any other failure while a request is in flight is uncertain.
            var outcomeUnknown = exception is CmaRootRestoreStepException restoreOutcome
                ? restoreOutcome.OutcomeUnknown
                : attempted && !(cause is CmaVersionConflictException or CmaUnauthorizedException
                    or CmaRateLimitException or ContentOperationRefusedException
                    or ContentWriteUnavailableException or NotSupportedException);
            // Any failure after the create was acknowledged bars the lane, even a certain one,
            // because the entry now exists in a partly restored state.
            if (acknowledged is not null || outcomeUnknown)
            {
                lane.Bar();
                // When the create had already been acknowledged, the caller still
                // has the saved context: project the acknowledged entry rather than a stale
                // snapshot. An ambiguous later step, however, invalidates that acknowledged
                // resource as the next projection or anchor, so null is reported instead.
                NotifyAccepted(entryId, accepted, outcomeUnknown ? null : acknowledged);
                throw new CmaRootRestoreIncompleteException(stage, acknowledged, outcomeUnknown, cause);
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cause).Throw();
            throw;
        }
        finally { lane.Dispose(); }

        // CMA responses cannot be discarded after Contentful may have applied a write.
        // Unsafe states keep the lane barred; advance only after validation succeeds.
        void Validate(
            CmaEntry candidate,
            bool complete,
            JsonObject? expected = null,
            int? publishedVersion = null)
        {
            try
            {
                validate(candidate);
                var checkedExpected = expected ?? captured;
                // Complete checks compare both the fields and the metadata exactly against what
                // was sent. A mismatch is treated as an uncertain outcome, not a refusal, because
                // the write may have applied.
                if (complete
                    && (!JsonNode.DeepEquals(candidate.Fields, checkedExpected["fields"])
                        || !JsonNode.DeepEquals(candidate.SourceDocument?["metadata"], checkedExpected["metadata"])))
                    throw new InvalidOperationException("The acknowledged resource does not preserve the archived writable content.");
                // A restore step must leave the entry unarchived, with exactly the expected
                // published version: null unless a publish preceded it.
                if (candidate.SysState?.PublishedVersion != publishedVersion
                    || candidate.SysState?.ArchivedVersion is not null)
                    throw new InvalidOperationException("CMA acknowledged a restore step in another publication or archive state.");
            }
            catch (Exception error)
            {
                throw new CmaRootRestoreStepException(outcomeUnknown: true, error);
            }
        }

        void ValidateAcknowledged(CmaEntry candidate)
        {
            try { validate(candidate); }
            catch (Exception error) { throw new CmaRootRestoreStepException(outcomeUnknown: true, error); }
        }

        void ValidateFinish(
            CmaEntry candidate,
            CmaEntry previous,
            JsonObject fields,
            int? publishedAt)
        {
            try
            {
                validate(candidate);
                // A finishing step must advance the version and keep the captured fields
                // unchanged, since publish and archive do not alter content.
                if (candidate.Version <= previous.Version
                    || !JsonNode.DeepEquals(candidate.Fields, fields))
                    throw new InvalidOperationException("CMA acknowledged another resource for the restore's finishing step.");
                if (publishedAt is null
                    ? candidate.SysState?.ArchivedVersion is null || candidate.SysState?.PublishedVersion is not null
                    : candidate.SysState?.PublishedVersion != publishedAt || candidate.SysState?.ArchivedVersion is not null)
                    throw new InvalidOperationException("CMA acknowledged the finishing step in another state than it was asked for.");
            }
            catch (Exception error)
            {
                throw new CmaRootRestoreStepException(outcomeUnknown: true, error);
            }
        }
    }

    // Definite refusals leave Contentful unchanged (remote state remains authoritative). Server
    // errors remain uncertain; later writes may make this response stale.
    private static bool IsFinishRefusal(Exception error) =>
        error is CmaForbiddenException or CmaUnauthorizedException or NotSupportedException
        || error is System.Net.Http.HttpRequestException http
            && http.StatusCode is { } status && status is >= (System.Net.HttpStatusCode)400
            and < (System.Net.HttpStatusCode)500
            && status != System.Net.HttpStatusCode.Conflict
            && status != System.Net.HttpStatusCode.TooManyRequests;
}
