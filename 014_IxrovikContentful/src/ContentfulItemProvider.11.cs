/*
 * Restores archived Contentful entries and assets and keeps the local projection snapshot in step.
 * It also provides the version checks, conflict retries and state mapping used around publishing,
 * plus asset creation for media uploads. Unarchive first finds the archived item, from the
 * _archivedNodes cache or by probing candidate sys ids over the management API. Entries then go
 * through the coordinator's per-entry lane, and assets go straight to the gateway. Projection
 * edits run inside MutateProjection and are announced through ReportOwnStructure. The publish
 * helpers re-read the current version after a version conflict, and asset creation parks and
 * persists its saga after each failed attempt.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content;
using Ixrovik.Media;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider :
    IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    Preview.IContentfulCurrentEntries
{
    internal async Task<PublishReceipt> UnarchiveItemAsync(ActingSubject actor, Guid itemId, CancellationToken ct)
    {
        await EnsurePublicationAllowedAsync(actor, PublishOperationKind.Unarchive, ct);
        var context = new CmaCallContext(actor);
        // Set only inside the entry lane, so for assets it stays null and the raced-write notice
        // below can never fire.
        int? unarchivedFrom = null;

        // A cached archived node wins. Otherwise ReadArchivedAsync probes the API, and a null
        // result means no candidate reported an archived version, which aborts with
        // InvalidOperationException.
        var archived = _archivedNodes.TryGetValue(itemId, out var cached)
            ? cached
            : await ReadArchivedAsync(itemId, context, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Contentful item {itemId:D} is not archived (or not readable).");

        CmaSysState state;
        if (archived.IsAsset)
        {
            var unarchived = await _gateway.UnarchiveAssetAsync(archived.SysId, archived.Version, ct, context);
            // When the acknowledgment carries no sys state only the version is known, so the
            // publication fields stay null.
            state = unarchived.SysState ?? new CmaSysState(unarchived.Version, null, null, null);
        }
        else
        {
            // The coordinator's lane serializes the unarchive against the other writers of this entry.
            var entry = await _coordinator.MutateEntryAsync(
                archived.SysId,
                actor,
                null,
                async (current, laneContext, laneToken) =>
                {
                    // The version the lane actually unarchived from. It can be newer than
                    // archived.Version if a write landed after the pre-read.
                    unarchivedFrom = current.Version;
                    return await _gateway.UnarchiveEntryAsync(archived.SysId, current.Version, laneToken, laneContext);
                },
                acceptedEntry => MutateProjection(() =>
                {
                    // The server owns what restoring put back, and the acceptance's sys is all
                    // the saved state; nothing is re-derived client-side.
                    if (archived.Node is not null)
                    {
                        _snapshot?.RestoreNode(archived.Node);
                    }
                    _archivedNodes.TryRemove(itemId, out _);
                    // The node is restored and the cache entry dropped even when no entry was
                    // accepted; only the acknowledged fields are skipped then.
                    if (acceptedEntry is null)
                    {
                        return;
                    }

                    // The fields are deep-cloned so the snapshot does not share a JsonObject with
                    // the acceptance.
                    _snapshot?.ApplyAcknowledgedEntry(
                        itemId,
                        acceptedEntry,
                        (JsonObject)acceptedEntry.Fields.DeepClone());
                }),
                ct);
            state = entry.SysState ?? new CmaSysState(entry.Version, null, null, null);
        }

        // Read _snapshot once so the branches below use one snapshot instance.
        var snapshot = _snapshot;
        // There are three outcomes. An asset with a cached node and a loaded snapshot is restored
        // locally from that node. An item with no cached node (ReadArchivedAsync stores a null
        // Node) is admitted again from the API. An entry with a node was already restored inside
        // the lane and only needs reporting.
        if (snapshot is not null && archived.Node is not null && archived.IsAsset)
        {
            MutateProjection(() =>
            {
                _archivedNodes.TryRemove(itemId, out _);
                snapshot.RestoreNode(archived.Node);
                snapshot.SetPublicationState(itemId, state);
            });

            ReportOwnStructure(ExternalContentChangeKind.Upserted, itemId, snapshot.DescribeNode(itemId), snapshot);
        }
        else if (archived.Node is null)
        {
            MutateProjection(() => _archivedNodes.TryRemove(itemId, out _));
            ForgetAbsent(itemId);
            _projectionItems.NoteChangedElsewhere(
                archived.IsAsset ? ContentfulResourceKind.Asset : ContentfulResourceKind.Entry,
                archived.SysId);
            // The publication state is set only after AdmitAsync returns. The change is reported
            // only if the snapshot then holds a node for the item.
            await AdmitAsync(actor, [new ContentfulPrefetchTarget(itemId, archived.SysId, false, false)], ct).ConfigureAwait(false);
            MutateProjection(() => _snapshot?.SetPublicationState(itemId, state));
            if (_snapshot?.DescribeNode(itemId) is { } health && _snapshot.GetNode(itemId) is not null)
            {
                ReportOwnStructure(ExternalContentChangeKind.Upserted, itemId, health, _snapshot);
            }
        }
        else if (!archived.IsAsset && snapshot is not null)
        {
            ReportOwnStructure(ExternalContentChangeKind.Upserted, itemId, snapshot.DescribeNode(itemId), snapshot);
        }

        // The receipt always reports NotPublished, whatever state the server returned.
        var receipt = new PublishReceipt(itemId, ContentPublishState.NotPublished);
        // A write that landed since the pre-read changed the entry past the state just restored — a
        // draft save a moment before, a rename, anything — and the restored published copy was
        // taken from the pre-read's snapshot, before it. Surface it so nobody trusts the restore
        // to carry a change saved alongside it.
        if (unarchivedFrom is { } fromVersion && state.Version != fromVersion + 1)
        {
            // Example: unarchiving from version 7 should yield 8, so a returned 9 attaches this
            // notice.
            receipt.Detail = RacedWriteNotice("unarchived");
        }

        return receipt;
    }

    // The caveat both lanes share. It can overstate (the write may have landed on a different
    // field) but never understate, which is the only direction trust is lost.
    // Internal for test access.
    internal static string RacedWriteNotice(string done) =>
        $"A change saved in Contentful while this was being {done} was {done} with it; nothing was lost. Review the item.";

    // A user-led structural change is known whole: name it so no member re-derives it from
    // an API read that may not have caught up yet.
    private void ReportOwnStructure(ExternalContentChangeKind kind, Guid itemId,
        ExternalContentDescriptor? described, ContentfulSpaceSnapshot snapshot)
    {
        // The content type is looked up only for a descriptor with a non-empty template id.
        var template = described is not null && described.TemplateId != Guid.Empty
            ? snapshot?.GetContentTypeForTemplate(described.TemplateId)
            : null;
        // A plain entry is one whose content type is known and is not a page type. It is reported
        // with no path and an empty parent, and the final flag is true only for page types.
        var isPlainEntry = template is not null && snapshot is not null && !snapshot.IsPageType(template);
        var descriptor = new ExternalContentDescriptor(
            described?.Name,
            isPlainEntry ? null : described?.Path,
            described?.TemplateId ?? Guid.Empty,
            isPlainEntry ? Guid.Empty : described?.ParentId ?? Guid.Empty,
            template is not null && snapshot is not null && !isPlainEntry);
        // For Created the descriptor fills the first slot and the second is null; every other kind
        // swaps them.
        var creating = kind == ExternalContentChangeKind.Created;
        PublishChanges([new ExternalContentChange(
            kind, itemId,
            creating ? descriptor : null, creating ? null : descriptor,
            snapshot?.DefaultLocale)]);
    }

    /// <summary>
    /// Probes each plausible sys id for the item and returns the first one whose document reports
    /// an archived version, caching it with a null Node.
    /// </summary>
    private async Task<ArchivedNode?> ReadArchivedAsync(Guid itemId, CmaCallContext context, CancellationToken ct)
    {
        // Without an IssuedIds store there are no issued ids, and only the other sources supply
        // candidates.
        var issued = IssuedIds is null
            ? new Dictionary<Guid, ContentfulIssuedId>()
            : await IssuedIds.FindAsync(StoreIdForIds, [itemId], ct).ConfigureAwait(false);
        // Candidates come in priority order. First the issued id record, then the id seen in the
        // projection, then the GUID in "N" format, tried as entry and as asset wherever
        // ContentfulIds maps it back to the same GUID.
        var candidates = new List<(bool IsAsset, string SysId)>();

        // An id this provider issued names its own kind.
        if (issued.TryGetValue(itemId, out var issuedId)
            && issuedId.Kind is ContentfulIssuedIdKind.Entry or ContentfulIssuedIdKind.Asset)
        {
            candidates.Add((issuedId.Kind == ContentfulIssuedIdKind.Asset, issuedId.SysId));
        }

        if (KnownIdOf(itemId) is (var witnessed, var knownSysId))
        {
            candidates.Add((witnessed == ContentfulResourceKind.Asset, knownSysId));
        }

        var key = itemId.ToString("N");
        if (ContentfulIds.Entry(key) == itemId)
        {
            candidates.Add((false, key));
        }
        if (ContentfulIds.Asset(key) == itemId)
        {
            candidates.Add((true, key));
        }

        // Distinct drops repeated (kind, sysId) pairs, such as an issued entry whose sys id equals
        // the "N" key, so each document is read once.
        foreach (var (isAsset, sysId) in candidates.Distinct())
        {
            JsonObject? document;
            try
            {
                document = isAsset
                    ? await _gateway.ReadDocumentAsync(
                        new CmaDocumentRead("assets", sysId, [], CmaOperation.AssetRead), ct, context).ConfigureAwait(false)
                    : await _gateway.ReadDocumentAsync(
                        new CmaDocumentRead("entries", sysId, [], CmaOperation.EntryRead), ct, context).ConfigureAwait(false);
            }
            catch (CmaForbiddenException)
            {
                // A forbidden read skips only that candidate, so another candidate can still
                // match.
                continue;
            }

            if (document is null)
            {
                continue;
            }

            // Only a document that reports an archived version is archived evidence.
            if (StateOf(document) is not { ArchivedVersion: not null } state)
            {
                continue;
            }

            // Node is null because only the remote document is known; UnarchiveItemAsync then
            // takes its re-admission path.
            var node = new ArchivedNode(isAsset, sysId, state.Version, null);
            _archivedNodes[itemId] = node;
            return node;
        }

        return null;
    }

    // Walk a raw document for asset link stubs: any object that declares
    // linkType "Asset" with an id.
    private static void CollectAssetLinks(JsonNode? node, HashSet<string> sysIds)
    {
        // Recurses depth-first and still descends into a matching object, so links nested inside a
        // link object are found too. Scalars are ignored, the set removes repeats, and linkType is
        // matched case-sensitively.
        switch (node)
        {
            case JsonObject obj:
            {
                if (obj["sys"] is JsonObject sys
                    && string.Equals((string?)sys["linkType"], "Asset", StringComparison.Ordinal)
                    && (string?)sys["id"] is { Length: > 0 } id)
                {
                    sysIds.Add(id);
                }

                foreach (var pair in obj)
                {
                    CollectAssetLinks(pair.Value, sysIds);
                }

                break;
            }
            case JsonArray arr:
            {
                foreach (var child in arr)
                {
                    CollectAssetLinks(child, sysIds);
                }

                break;
            }
        }
    }

    private async Task<CmaSysState> ResolveAssetStateAsync(
        ContentfulSpaceSnapshot snapshot,
        Guid itemId,
        string assetSysId,
        CmaCallContext context,
        CancellationToken ct,
        string? referencedBy = null)
    {
        // A cached snapshot state answers without an API call; for an archived item, KnownVersion
        // is used as the archived version.
        if (snapshot.GetPublicationState(itemId) is { } cached)
        {
            return new CmaSysState(
                cached.KnownVersion,
                cached.PublishedVersion,
                cached.PublishedAtUtc,
                cached.Archived ? cached.KnownVersion : null);
        }

        var state = await _gateway.GetAssetStateAsync(assetSysId, ct, context);
        if (state is null)
        {
            // A link stub only names what the linking entry saw at its own fetch.
            var reason = referencedBy is not null && referencedBy != snapshot.GetNode(itemId)?.Path
                ? $"'{referencedBy}' links Contentful asset {assetSysId}, which the space no longer holds (or does not let you read); remove the link or restore the asset before publishing."
                : $"Contentful asset {assetSysId} no longer exists.";
            throw new InvalidOperationException(reason);
        }

        // The fetched state is cached in the snapshot, so later calls for this item take the
        // cached path.
        snapshot.SetPublicationState(itemId, state);
        return state;
    }

    private async Task EnsureAssetSagaSettledAsync(Guid itemId, CancellationToken ct)
    {
        // With no saga tracked for the item, there is nothing pending to wait for.
        if (!_assetSagas.TryGetValue(itemId, out var saga))
        {
            return;
        }

        // Blocks until the saga settles; a non-null failure turns into ContentWriteException.
        var failure = await saga.WaitAsync(ct);
        if (failure is not null)
        {
            throw new ContentWriteException(
                $"Contentful asset {itemId:D} is not ready to publish: {failure.Reason}");
        }
    }

    private async Task<CmaSysState> LiveAssetAtAsync(
        string assetSysId, int expectedVersion, CmaCallContext context, CancellationToken ct)
    {
        // Always reads live, unlike ResolveAssetStateAsync, and any version mismatch is a
        // conflict, not a retry.
        var live = await _gateway.GetAssetStateAsync(assetSysId, ct, context)
            ?? throw new InvalidOperationException($"Contentful asset {assetSysId} no longer exists.");
        if (live.Version != expectedVersion)
        {
            throw new CmaVersionConflictException();
        }

        return live;
    }

    /// <summary>
    /// Checks that the remote item is still at the fenced version, throwing
    /// CmaVersionConflictException if it is not.
    /// </summary>
    internal async Task EnsureItemAtVersionAsync(
        ActingSubject actor, Guid itemId, ContentfulPublishFence expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var expectedVersion = expected.Version;

        var context = new CmaCallContext(actor);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        EnsureAdmitted(actor, itemId);
        var node = snapshot.GetNode(itemId)
            ?? throw new InvalidOperationException($"Item {itemId} is not part of the Contentful projection.");

        // Assets are checked by version only; the incarnation check below applies only to entries.
        if (node.AssetSysId is not null)
        {
            await LiveAssetAtAsync(node.AssetSysId, expectedVersion, context, ct);
            return;
        }

        if (node.EntrySysId is not { } entrySysId)
        {
            // A node with neither an asset nor an entry id is refused; the message reads "cannot
            // be published".
            throw UnsupportedNode(node, "publish");
        }

        var entry = await _gateway.GetEntryAsync(entrySysId, ct, context);

        // The version alone cannot detect that the confirmed document was deleted and re-created by someone else.
        string? storedIncarnation = expected.Incarnation;
        // A fence without an incarnation relies on the version alone.
        if (storedIncarnation is not null)
        {
            ContentfulRevision.RequireIncarnationOf(storedIncarnation, entry);
        }

        if (entry.Version != expectedVersion)
        {
            throw new CmaVersionConflictException();
        }
    }

    private async Task<(CmaAsset Asset, int PriorVersion)> PublishAssetWithRetryAsync(
        string sysId,
        CmaSysState current,
        CmaCallContext context,
        CancellationToken ct)
    {
        // Only version conflicts are retried, each after re-reading the asset's current version.
        // With WriteMaxRetries 2 there are at most three publish calls, and the third conflict
        // propagates. PriorVersion is the version the successful call was sent with.
        var attempt = 0;
        while (true)
        {
            try
            {
                return (await _gateway.PublishAssetAsync(sysId, current.Version, ct, context), current.Version);
            }
            catch (CmaVersionConflictException) when (attempt < _options.WriteMaxRetries)
            {
                current = await _gateway.GetAssetStateAsync(sysId, ct, context)
                    ?? throw new InvalidOperationException($"Contentful asset {sysId} no longer exists.");
            }

            attempt++;
        }
    }

    private async Task<(CmaEntry Entry, int PriorVersion)> PublishEntryWithRetryAsync(
        string sysId,
        CmaEntry current,
        CmaCallContext context,
        CancellationToken ct)
    {
        // Same retry rule as the asset loop, re-reading the whole entry after each conflict.
        var attempt = 0;
        while (true)
        {
            try
            {
                return (await _gateway.PublishEntryAsync(sysId, current.Version, ct, context), current.Version);
            }
            catch (CmaVersionConflictException) when (attempt < _options.WriteMaxRetries)
            {
                current = await _gateway.GetEntryAsync(sysId, ct, context);
            }

            attempt++;
        }
    }

    // Refetching sys.publishedAt after the ack would cost request budget for nothing.
    private static CmaSysState PublishedState(int version) => new(
        version,
        version,
        DateTimeOffset.UtcNow,
        null);

    internal static ContentPublishState MapPublicationState(
        ContentfulSpaceSnapshot.PublicationState publication)
    {
        // Order matters: Unknown beats Archived, which beats never-published.
        if (publication.Unknown)
        {
            return ContentPublishState.Unknown;
        }

        if (publication.Archived)
        {
            return ContentPublishState.Archived;
        }

        if (publication.PublishedVersion is null)
        {
            return ContentPublishState.NotPublished;
        }

        // Published needs no local edits and KnownVersion below PublishedVersion + 2. Example:
        // with published version 5, known 5 or 6 maps to Published and known 7 to Changed.
        if (!publication.LocallyModified && publication.KnownVersion < publication.PublishedVersion.Value + 2)
        {
            return ContentPublishState.Published;
        }

        return ContentPublishState.Changed;
    }

    /// <summary>
    /// A null publication gives Unknown and a null PublishedAtUtc.
    /// </summary>
    private static PublishReceipt Receipt(
        Guid itemId,
        ContentfulSpaceSnapshot.PublicationState? publication) =>
        new(itemId, publication is null ? ContentPublishState.Unknown : MapPublicationState(publication))
        {
            PublishedAtUtc = publication?.PublishedAtUtc,
        };

    /// <summary>
    /// The verb gets "d" appended, so "publish" reads "published".
    /// </summary>
    private static Exception UnsupportedNode(ContentfulSpaceSnapshot.Node node, string verb) =>
        new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
            $"'{node.Path}' is a structural projection item and cannot be {verb}d.");

    public async Task EnsureCanWriteMediaAsync(ActingSubject actor, MediaOperation operation, CancellationToken ct)
    {
        // Other operations need None, and (x & None) == None always holds, so they pass the
        // capability check.
        var needed = operation switch
        {
            MediaOperation.Upload => MediaCapabilities.Upload,
            MediaOperation.Replace => MediaCapabilities.Replace,
            _ => MediaCapabilities.None,
        };
        if ((Capabilities & needed) != needed)
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                $"Contentful does not support media operation {operation}.");
        }

        EnsureWritable();
        var subject = CaptureSubjectForWrite(actor);
        // Upload and Replace both select a token for CmaOperation.AssetUpload.
        await _tokenSelector.SelectAsync(subject, CmaOperation.AssetUpload, ct);
    }

    internal ContentItemHeader? HeaderOf(ActingSubject actor, Guid itemId)
    {
        EnsureAdmitted(actor, itemId);
        return _snapshot?.GetNode(itemId)?.Header;
    }

    internal ContentItemData? ItemDataOf(ActingSubject actor, Guid itemId, string languageName, int version)
    {
        // Only versions 0 and 1 are accepted, and the returned data always carries version 0.
        if (version is < 0 or > 1)
        {
            return null;
        }

        EnsureAdmitted(actor, itemId);
        var snapshot = _snapshot;
        if (snapshot is null)
        {
            return null;
        }

        var node = snapshot.GetNode(itemId);
        if (node is null)
        {
            return null;
        }

        var resolved = snapshot.DisplayValuesOf(itemId, languageName);
        if (resolved is null)
        {
            return null;
        }

        // A new dictionary is built from the resolved values, so the caller's edits do not reach
        // the snapshot.
        var values = new Dictionary<Guid, string>(resolved);

        return new ContentItemData(node.Header, languageName, 0, values);
    }

    /// <summary>
    /// Zero only while not disposed and after FollowsOutsideChangesSynchronously was called; null
    /// otherwise.
    /// </summary>
    internal TimeSpan? ChangeTrackingInterval => _disposed ? null
        : _followsOutsideChangesSynchronously ? TimeSpan.Zero : null;

    /// <summary>
    /// Nothing in this code resets the flag once set.
    /// </summary>
    public void FollowsOutsideChangesSynchronously() => _followsOutsideChangesSynchronously = true;

    /// <summary>
    /// Example: processing requested at version 3 settles at version 4.
    /// </summary>
    internal static int SettledVersionAfterProcessing(int processingRequestedAt) => processingRequestedAt + 1;

    // Observed completion — a caller that lost it (a repeated save, a later flush's
    // precheck) awaits the TCS.
    private static async Task CompleteSettlementAsync(
        Task<ContentFlushFailure> attempt, TaskCompletionSource<ContentFlushFailure> settlement, Guid itemId)
    {
        try
        {
            // TrySetResult leaves an already-completed settlement unchanged.
            settlement.TrySetResult(await attempt);
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, becomes an OutcomeUnknown failure, so waiters
            // on the completion source never see a faulted task.
            settlement.TrySetResult(new ContentFlushFailure(
                itemId, exception.Message, MediaRemoteOutcome.OutcomeUnknown));
        }
    }

    private async Task<int> CreateOrReconcileAssetAsync(
        MediaUploadSagaState saga,
        string title,
        string fileName,
        string locale,
        CmaCallContext context,
        bool reconcileBeforeFirstAttempt,
        CancellationToken ct)
    {
        var gateway = _gateway;
        Exception? last = null;
        // Negative retry settings clamp to zero. Example: MediaSagaMaxRetries 3 gives four
        // attempts, and -1 gives one.
        var maximumAttempts = Math.Max(0, _options.MediaSagaMaxRetries) + 1;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            try
            {
                if (attempt > 0)
                {
                    await Task.Delay(SagaRetryDelay(attempt), ct);
                }

                // On a retry, or on the first attempt when asked, an asset already present under
                // saga.AssetId counts as created, and its version is returned instead of creating
                // it again.
                if (reconcileBeforeFirstAttempt || attempt > 0)
                {
                    var existing = await gateway.TryGetAssetVersionAsync(saga.AssetId, ct, context);
                    if (existing is not null)
                    {
                        return existing.Value;
                    }
                }

                return await gateway.CreateAssetAsync(
                    saga.AssetId, title, fileName, saga.MimeType, saga.UploadId!, locale, ct, context);
            }
            catch (Exception exception)
            {
                last = exception;
                // Every failure parks the saga and persists it with the error before the retry
                // decision.
                saga.Phase = MediaUploadSagaPhase.Parked;
                saga.LastError = exception.Message;
                TryPersistSaga(saga);
                // Cancellation, refusal and unauthorized errors stop at once. A cancelled
                // Task.Delay also lands here through its OperationCanceledException.
                if (ct.IsCancellationRequested
                    || exception is ContentOperationRefusedException or CmaUnauthorizedException)
                {
                    break;
                }
            }
        }

        // Reached when retries run out or stop early; the last exception goes with an
        // OutcomeUnknown failure.
        throw RemoteFailure(
            saga.ItemId,
            saga.BlobId,
            MediaRemoteOutcome.OutcomeUnknown,
            $"Contentful upload {saga.UploadId} was acknowledged but asset creation exhausted its retry budget",
            last ?? new InvalidOperationException("Asset creation did not run."));
    }
}
