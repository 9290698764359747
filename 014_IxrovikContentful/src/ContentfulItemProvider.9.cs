using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Hosting;
using Ixrovik.Integrations;
using Ixrovik.Media;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable,
    IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement,
    IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    /// <summary>
    /// The push channel (#154): the hinted items of another actor's change batch get one read
    /// again under the actor's injected read right, applied over only the nodes it reads. A missing
    /// read right or an unreachable upstream drops the hinted nodes instead. Every change of the
    /// batch is announced afterwards.
    /// </summary>
    internal async Task FollowChangedElsewhereAsync(ActingSubject actor,
        IReadOnlyCollection<(Guid ItemId, bool Gone)> changes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (changes.Count == 0)
        {
            return;
        }

        // Every distributed change is led by its prefetch channel: the followers warm-read the
        // changed items before push-back.
        if (StoreBinding?.StoreId is { } changedStore)
        {
            // The prefetch hold is taken only when a store is bound, and it covers every change,
            // including gone items.
            ContentPrefetch.Hold(
                changedStore,
                changes.Select(static change => change.ItemId));
        }
        foreach (var (itemId, _) in changes)
        {
            ForgetAbsent(itemId);
        }

        // The person reader's held reads move BEFORE the read-surface gate: a remote change drops
        // the item's held document in every receiving process, read surface or none.
        foreach (var (itemId, gone) in changes)
        {
            // Ids that KnownIdOf cannot resolve into a kind and content id get none of the
            // held-read or version bookkeeping below. They still go through node withdrawal and
            // announcement.
            if (KnownIdOf(itemId) is not (var kind, var contentId))
            {
                continue;
            }

            if (gone)
            {
                _projectionItems.NoteGone(kind, contentId);
            }
            else
            {
                _projectionItems.NoteChangedElsewhere(kind, contentId);
            }

            // Version knowledge is tracked only for entries, never for assets.
            if (kind == ContentfulResourceKind.Entry)
            {
                // Forget only the version knowledge of the changed entry.
                NoteDeliveredVersion(contentId, null);
            }

            // A gone entry moves the space past the session with no version. Entries that still
            // exist do this with their delivered version in ApplyReadAgain instead.
            if (gone && kind == ContentfulResourceKind.Entry)
            {
                LocalWrites.NoteSpaceMovedPast(contentId);
            }
        }

        // The changed nodes are withdrawn until the read again re-admits them.
        foreach (var (itemId, _) in changes.Where(static change => !change.Gone))
        {
            MutateProjection(() => _snapshot?.RemoveNode(itemId));
        }

        // Only items whose node survived the withdrawal above are read again. A change marked
        // gone, or a changed item with no node left, stays out of the list, and Distinct keeps a
        // duplicated id from being requested twice.
        var readSurviving = changes
            .Where(change => _snapshot?.GetNode(change.ItemId) != null)
            .Select(static change => change.ItemId)
            .Distinct()
            .ToList();

        if (readSurviving.Count > 0)
        {
            // No person-read surface on this instance → fall back to the blanket hint semantics: drop
            // only the nodes; the navigation rule takes people back to the item's place.
            if (MountReads(actor, out var reader) == null || reader is null)
            {
                _logger.LogInformation(
                    "Contentful items changed elsewhere cannot be read again in this flow (no credential); dropped.");
                foreach (var itemId in readSurviving)
                {
                    MutateProjection(() => _snapshot?.RemoveNode(itemId));
                }
            }
            else
            {
                try
                {
                    await reader.EnsureAsync(readSurviving, cancellationToken).ConfigureAwait(false);

                    // On-change = read again: the receiving process's copy of a changed item (entry
                    // or media asset) is re-read under the actor's injected read right.
                    var documents = reader.HeldDocuments();
                    ApplyReadAgain(readSurviving, documents);

                    // A changed item the read again returned no document for is stale; its node is
                    // dropped.
                    var answered = documents
                        .Select(static document => document.Item1 == ContentfulResourceKind.Asset
                            ? ContentfulIds.Asset(document.Item2)
                            : ContentfulIds.Entry(document.Item2))
                        .ToHashSet();
                    // These items were withdrawn before the read but are removed again here,
                    // because ApplyReadAgain may not have re-admitted them. Anything left
                    // unanswered is treated as stale.
                    foreach (var itemId in readSurviving.Where(id => !answered.Contains(id)))
                    {
                        MutateProjection(() => _snapshot?.RemoveNode(itemId));
                    }
                }
                catch (Exception exception) when (exception is ContentfulReadRefusedException or ContentOperationRefusedException or CmaUnauthorizedException or HttpRequestException)
                {
                    // The missing right / unreachable upstream: drop the hinted items — the upstream
                    // change already happened, the nodes are merely stale — and leave the navigation
                    // rule to send people to the item's place.
                    _logger.LogInformation(
                        "Contentful items changed elsewhere could not be read again ({Reason}); dropped.",
                        exception.Message);
                    foreach (var itemId in readSurviving)
                    {
                        MutateProjection(() => _snapshot?.RemoveNode(itemId));
                    }
                }
            }
        }

        // Every change is announced, including gone ones and ones whose read failed or was
        // dropped. The tuple's Gone flag is passed on here as the shown argument.
        foreach (var (itemId, shown) in changes)
        {
            AnnounceShownChange(itemId, shown);
        }
    }

    /// <summary>
    /// Applies one read-again batch: every held document of a requested item — an entry or a media
    /// asset — is applied again to the local nodes.
    /// </summary>
    private void ApplyReadAgain(IReadOnlyCollection<Guid> itemIds,
        IReadOnlyList<(ContentfulResourceKind Kind, string ContentId, JsonObject Document)> documents)
    {
        foreach (var (kind, contentId, document) in documents)
        {
            var itemId = kind == ContentfulResourceKind.Asset
                ? ContentfulIds.Asset(contentId)
                : ContentfulIds.Entry(contentId);
            // The reader may hold documents for items outside this batch. Those are skipped so
            // that one batch never rewrites nodes it did not ask about.
            if (!itemIds.Contains(itemId))
            {
                continue;
            }

            if (kind == ContentfulResourceKind.Asset)
            {
                // The asset node is removed and then admitted again from the re-read document.
                MutateProjection(() => _snapshot?.RemoveNode(itemId));
                AdmitAssetDocument(contentId, document, DateTimeOffset.UtcNow);
                continue;
            }

            var entry = ContentfulPersonItems.EntryOf(document);

            // A changed entry moves the space past the session to the delivered version.
            LocalWrites.NoteSpaceMovedPast(contentId, entry.Version);

            // An archived entry is removed and never re-admitted, even though its version was
            // already recorded just above.
            if (entry.SysState?.ArchivedVersion is not null)
            {
                // A remote archive removes the node in every receiving process.
                MutateProjection(() => _snapshot?.RemoveNode(itemId));
                continue;
            }

            // Replace the node in this process's map with the acknowledged entry.
            MutateProjection(() => _snapshot?.ApplyAcknowledgedEntry(itemId, entry, (JsonObject)entry.Fields.DeepClone()));
        }
    }

    /// <summary>
    /// Distributes each batch of external item changes to every registered subscriber; a throwing
    /// subscriber is logged and never blocks the others.
    /// </summary>
    private void PublishChanges(IReadOnlyList<ExternalContentChange> changes)
    {
        if (changes.Count == 0)
        {
            return;
        }

        // The subscribers are copied before the fan-out. A handler that subscribes or disposes its
        // subscription during a call then changes the set only for the next batch, not for the
        // loop in progress.
        var subscribers = _changeSubscribers.Values.ToArray();
        foreach (var change in changes)
        {
            foreach (var subscriber in subscribers)
            {
                // Each handler call is isolated. One throwing subscriber is logged and the loop
                // moves on to the next subscriber and the next change.
                try
                {
                    subscriber(change);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception,
                        "Contentful external-change subscriber failed for {Kind} {ItemId}.",
                        change.Kind, change.ItemId);
                }
            }
        }
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Action<ExternalContentChange> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Ids come from Interlocked.Increment, so they are unique even when Subscribe runs on
        // several threads. Disposing one subscription removes only its own handler.
        var id = Interlocked.Increment(ref _nextChangeSubscriberId);
        _changeSubscribers[id] = handler;
        return new ChangeSubscription(this, id);
    }

    private void OnChangeSubscriptionDisposed(long id) => _changeSubscribers.TryRemove(id, out _);

    public void Dispose()
    {
        // A second Dispose returns at once, so the gates and gateways are disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Stop the locale-watch loop first so its timer never races teardown or fires onto a gone
        // backend.
        _localeWatchStop.Cancel();

        _assetFiles.Dispose();

        // No subscriber survives the backend: its subscriptions die with it and no late raise can
        // fan into a vanished publisher.
        _changeSubscribers.Clear();

        // The per-asset write gates own semaphores — release them (the process ends anyway).
        foreach (var gate in _assetWriteGates.Values)
        {
            gate.Dispose();
        }
        _assetWriteGates.Clear();

        // A gateway WE constructed owns its HttpClient; a shared (injected) one is the provider's
        // owner's to dispose.
        if (_ownsCdaGateway)
        {
            (_cdaGateway as IDisposable)?.Dispose();
        }
        if (_ownsCmaGateway)
        {
            (_gateway as IDisposable)?.Dispose();
        }
    }

    private void ReportLostWrite(CmaWriteFailure failure)
    {
        // The recorded time and message feed DescribeSpace's write-failure health. They are set
        // before feedback is sent, so the health shows the failure even if there is no feedback
        // sink.
        _lastWriteFailure = (DateTime.UtcNow, failure.Exception.Message);
        var itemId = ContentfulIds.Entry(failure.EntrySysId);
        var name = _snapshot?.GetNode(itemId)?.Name;
        _writeFeedback?.WriteFailed(new ContentWriteFailure(
            "Contentful",
            _databaseName,
            itemId,
            name,
            failure.Subject.UserName,
            failure.Exception.Message));
    }

    private void ReportLostAssetWrite(Guid itemId, ContentfulSpaceSnapshot.Node node, ActingSubject subject, Exception exception)
    {
        _lastWriteFailure = (DateTime.UtcNow, exception.Message);
        _writeFeedback?.WriteFailed(new ContentWriteFailure(
            "Contentful",
            _databaseName,
            itemId,
            node.Name,
            subject.UserName,
            exception.Message));
    }

    /// <summary>Crash-survival counterpart to <see cref="ReportLostAssetWrite"/>: reports a lost media
    /// write from the durable saga state (its item, name and subject user name).</summary>
    private void ReportLostAssetWriteFromSaga(MediaUploadSagaState saga, string reason)
    {
        _lastWriteFailure = (DateTime.UtcNow, reason);
        // A throwing feedback sink is only logged. It is kept from escaping the saga recovery path
        // that reports the loss.
        try
        {
            _writeFeedback?.WriteFailed(new ContentWriteFailure(
                "Contentful",
                _databaseName,
                saga.ItemId,
                saga.Name,
                saga.SubjectUserName,
                reason));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reporting a lost Contentful media write failed.");
        }
    }

    /// <inheritdoc />
    public ContentIntegrationDescriptor DescribeSpace()
    {
        var snapshot = _snapshot;
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = "contentful",
            Name = "Contentful",
            Kind = "cms",
            Description = "Headless CMS integrated through the Contentful Delivery" + (CanWrite ? " and Management" : "") + " APIs.",
            CanWrite = CanWrite,
            LastRefreshUtc = snapshot?.Origin?.AsOfUtc?.UtcDateTime
        };
        descriptor.Databases.Add(_databaseName);
        descriptor.Capabilities.Add("items");
        descriptor.Capabilities.Add(CanWrite ? "writes (CMA)" : "read-only");
        descriptor.Capabilities.Add("media assets");
        descriptor.Capabilities.Add("page composition");
        descriptor.Capabilities.Add("publish (CMA)");
        descriptor.Roots.Add(new ContentIntegrationRoot(
            ContentfulIds.Format(ContentfulIds.Root),
            ContentfulSpaceSnapshot.ContentRootPath(_options),
            _databaseName,
            "content", "Contentful", "collections"));

        if (!_options.IsConfigured)
        {
            descriptor.Health = ContentIntegrationHealth.NotConfigured;
            descriptor.HealthDetail = "SpaceId or the active API token is missing.";
        }
        else if (_lastRefreshError is { } error)
        {
            descriptor.Health = ContentIntegrationHealth.Unavailable;
            descriptor.HealthDetail = "Snapshot load failed: " + error;
        }
        else if (_lastWriteFailure is { } write)
        {
            descriptor.Health = ContentIntegrationHealth.Unavailable;
            descriptor.HealthDetail = $"Writes are failing: {write.Reason} (last failure {write.AtUtc:u}). " +
                "Edits made in the editor are NOT reaching Contentful.";
        }

        var endpoint = _options.UsePreview ? "preview.contentful.com" : "cdn.contentful.com";
        descriptor.Details.Add(new ContentIntegrationDetail("Space", _options.SpaceId));
        descriptor.Details.Add(new ContentIntegrationDetail("Environment", _options.Environment));
        descriptor.Details.Add(new ContentIntegrationDetail("API", _options.UsePreview ? "Preview (CPA)" : "Delivery (CDA)"));
        descriptor.Details.Add(new ContentIntegrationDetail("Endpoint", $"https://{endpoint}/spaces/{_options.SpaceId}/environments/{_options.Environment}"));
        descriptor.Details.Add(new ContentIntegrationDetail("Site root", ContentfulSpaceSnapshot.ContentRootPath(_options)));

        if (snapshot != null)
        {
            descriptor.Details.Add(new ContentIntegrationDetail("Default locale", snapshot.DefaultLocale));
            descriptor.Details.Add(new ContentIntegrationDetail("Locales", string.Join(", ", snapshot.Locales)));
            descriptor.Details.Add(new ContentIntegrationDetail("Content types", snapshot.ContentTypes.Count.ToString()));
            descriptor.Details.Add(new ContentIntegrationDetail("Items read", snapshot.HeldEntryCount.ToString()));
        }

        descriptor.Details.Add(new ContentIntegrationDetail("Field help and groups", EditorInterfaceDetail(snapshot)));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Writes",
            _options.RequiresLinkedUserAttribution
                ? "Enabled (per-user link required)"
                : "Enabled (management token configured)"));

        return descriptor;
    }

    /// <summary>Waits for every tracked media-write saga and collects the failures they report.</summary>
    public async Task<ContentFlushResult> FlushPendingWritesAsync(CancellationToken cancellationToken = default)
    {
        var pending = _assetSagas.Values.ToArray();
        var failures = new List<ContentFlushFailure>();
        if (pending.Length != 0)
        {
            // WaitAsync lets cancellation stop only this wait; the sagas keep running. Only
            // results that are ContentFlushFailure count as failures, and an empty saga list
            // returns Success.
            var results = await Task.WhenAll(pending).WaitAsync(cancellationToken);
            failures.AddRange(results.OfType<ContentFlushFailure>());
        }

        return failures.Count == 0 ? ContentFlushResult.Success : new ContentFlushResult(failures);
    }

    public MediaCapabilities Capabilities => MediaCapabilities.Upload | MediaCapabilities.Replace | MediaCapabilities.DeleteItem;

    /// <summary>Refuses a publication operation unless the provider is writable and a management
    /// token for the matching CMA operation can be selected for the actor.</summary>
    internal async Task EnsurePublicationAllowedAsync(ActingSubject actor, PublishOperationKind operation, CancellationToken ct)
    {
        EnsureWritable();
        // Publish and unpublish need the publish operation's token, while archive and unarchive
        // need the archive one. Any other kind throws before a token is selected.
        var cmaOperation = operation switch
        {
            PublishOperationKind.Publish or PublishOperationKind.Unpublish => CmaOperation.EntryPublish,
            PublishOperationKind.Archive or PublishOperationKind.Unarchive => CmaOperation.EntryArchive,
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
        // Token selection is what refuses an actor who has no matching management token. Its
        // result is not used here.
        await _tokenSelector.SelectAsync(actor, cmaOperation, ct);
    }

    /// <summary>
    /// Per-item publication state. Parked (archived) nodes report Archived; otherwise the state
    /// derived from the actor's held read wins, the committed snapshot's state is the fallback, and
    /// an item with neither contributes nothing.
    /// </summary>
    internal IReadOnlyDictionary<Guid, ContentPublishStatus> PublicationStatus(
        ActingSubject actor, IReadOnlyCollection<Guid> itemIds, string languageName)
    {
        var result = new Dictionary<Guid, ContentPublishStatus>();
        var snapshot = _snapshot;
        foreach (var itemId in itemIds)
        {
            if (_archivedNodes.ContainsKey(itemId))
            {
                result[itemId] = new ContentPublishStatus(ContentPublishState.Archived);
                continue;
            }

            // A held read that returns null falls through to the committed snapshot. If both are
            // null, the item gets no entry in the result, so the dictionary can be smaller than
            // itemIds.
            var derived = PublicationFromPersonsRead(actor, itemId)
                ?? snapshot?.GetPublicationState(itemId);
            if (derived != null)
            {
                result[itemId] = new ContentPublishStatus(MapPublicationState(derived))
                {
                    PublishedProjectedVersion = derived.PublishedVersion is not null && !derived.Archived ? 1 : null,
                    RemoteRevision = derived.PublishedVersion is int projected ? projected : null,
                    PublishedAtUtc = derived.PublishedAtUtc
                };
            }
        }

        return result;
    }

    /// <summary>The publication state of one item derived from the person reader's held document's
    /// <c>sys</c> block. Null when there is no person reader, the item is not a known id, or the held
    /// document carries no version.</summary>
    private ContentfulSpaceSnapshot.PublicationState? PublicationFromPersonsRead(ActingSubject actor, Guid itemId)
    {
        var persons = PersonItems;
        if (persons is null || KnownIdOf(itemId) is not (var kind, var contentId))
        {
            return null;
        }

        JsonObject? sysObject = (persons.DocumentFor(new CmaCallContext(actor), kind, contentId) as JsonObject)?["sys"] as JsonObject;
        // A sys block without an integer version yields null, so the snapshot state is used
        // instead. The same happens for a version of the wrong JSON type.
        if (sysObject is null || (sysObject["version"] as JsonValue)?.TryGetValue<int>(out var version) != true)
        {
            return null;
        }

        // A publishedAt string without an offset is read as UTC. A missing or unparsable value
        // gives null, never an exception.
        DateTimeOffset? publishedAt = sysObject["publishedAt"] switch
        {
            System.Text.Json.Nodes.JsonValue value
                when value.TryGetValue<string>(out var raw)
                    && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                => parsed,
            _ => null
        };

        return ToPublication(new CmaSysState(
            version,
            Int(sysObject, "publishedVersion"),
            publishedAt,
            Int(sysObject, "archivedVersion"))
        {
            PublicationUnknown = CmaSysState.MarksPublicationUnknown(sysObject)
        });

        // A missing or non-integer field becomes null instead of throwing.
        static int? Int(JsonObject sys, string name)
            => (sys[name] as JsonValue)?.TryGetValue<int>(out var value) == true ? value : null;
    }
}
