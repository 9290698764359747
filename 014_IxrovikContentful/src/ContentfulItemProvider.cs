/*
 * Reads Contentful content for an acting subject and takes it into the loaded space snapshot, and
 * checks pages and blocks during a compound add. Admission flows from Admit or EnsureAdmitted into
 * AdmitAsync. AdmitAsync records native ids, keeps only ids that are unloaded or stale, and mounts
 * a scoped read session through MountReads. It then skips ids this reader was recently told name
 * nothing, reads the rest, takes in held and archived documents, and remembers the ids that still
 * name nothing. MountReads keys a shared read cache by store identity, access mode, actor and
 * credential identity. Space-readable mounts first seed the shared models with MountModel's
 * per-snapshot parse. ProbeLinkAsync and RequireReusableBlockAsync serve the compound add: one
 * tells whether a page slot links a block after an unanswered link, the other refuses a resent
 * block that is no longer that add's own draft.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Content;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Hosting;
using Ixrovik.Media;
using Ixrovik.Users;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    Ixrovik.Contentful.Preview.IContentfulCurrentEntries
{
    /// <summary>
    /// The last snapshot together with the model parsed from it; MountModel replaces this single
    /// pair whenever it is handed another snapshot.
    /// </summary>
    private (ContentfulSpaceSnapshot Snapshot, ContentfulModel Model)? _mountModel;

    internal const string SlotPreimagePrefix = "cfslots2.";
    internal const string LegacySlotPreimagePrefix = "cfslots1.";
    internal const string LegacyPreimageReason = "This change was made before this page's slots were kept per language, so it cannot be undone or redone here. Nothing was changed; make the change again by hand instead.";
    internal const int MaxCopyEntries = 100;
    internal const string SubtreeCopyUnsupportedSentence = "Contentful copies a page with its own blocks, not with the pages below it: duplicate it without its subitems. Nothing was copied.";
    internal const string NoChildQueryCopyReason = "This Contentful connection cannot list a page's children, so a copy with its subitems could not tell what lies below the page; nothing was copied.";
    internal const string UnreadableBlockCopyReason = "The page links a block that cannot be read with your Contentful access, so the copy could not duplicate it and may not share it. Nothing was copied.";
    internal const string UnreadableSourceCopyReason = "Your Contentful access does not allow reading the entry to copy; nothing was copied.";
    internal const string VisibleOnlyUndoCopyNotice = "Entries you may not read may still link what the copy made.";
    internal const string VisibleOnlyCopyNotice = "Pages below it that you may not read are not part of the copy.";
    internal const string OnlyThisPageAsOfIndex = "only this page linked it when the reference index was last updated; a link made since may not be counted.";
    private const int SlugWindow = 20;
    private const int MaxSlugWindows = 5;

    private readonly ContentfulOptions _options;
    private readonly ILogger _logger;
    private readonly ContentfulAssetFiles _assetFiles;
    private readonly ContentfulWriteCoordinator _coordinator;
    private readonly ICdaGateway? _cdaGateway;
    /// <summary>
    /// Callers copy this into a local once, so a check and the use that follows it see the same
    /// snapshot even if it is replaced in between.
    /// </summary>
    private volatile ContentfulSpaceSnapshot? _snapshot;
    private volatile string? _lastRefreshError;
    private IContentWriteFeedback? _writeFeedback;
    private (DateTime AtUtc, string Reason)? _lastWriteFailure;
    private readonly IActingSubjectAccessor _actingSubjectAccessor;
    private readonly ILinkedCmsTokenSource _linkedTokenSource;
    private readonly ICmaTokenSelector _tokenSelector;
    private readonly IContentMaintenanceFeedback _maintenanceFeedback;
    private readonly IContentMediaSagaJournal _mediaSagaJournal;
    private long _nextChangeSubscriberId;
    private volatile bool _initialized;
    private volatile bool _disposed;
    private readonly bool _ownsCmaGateway;
    private readonly bool _ownsCdaGateway;
    private readonly ICmaGateway? _gateway;
    private readonly ContentfulPersonItems _projectionItems;
    private static long _personItemGenerations;
    private IContentfulPreviewApi? _spacePreview;
    private Func<CancellationToken, Task>? _activeBindingValidator;
    private volatile bool _followsOutsideChangesSynchronously;
    private string? _editorInterfaceState;
    private int _localeWatchStarted;
    private const int NamedAssetReferrers = 3;
    private bool _modelReloadEverything;
    private bool _modelReloadLocales;
    private Task? _modelReload;
    private const int DeliveredVersionsKept = 10000;
    private long _nextShownChangeSubscriber;
    private const int SiblingPageSize = 1000;
    internal const int MaxSubtreeEntries = 200;
    internal const string NoChildQueryReason = "This Contentful connection cannot list a page's children, so a delete could not tell what lies below the page; nothing was deleted.";
    internal const string VisibleOnlySweepNotice = "Entries you may not read may still name a deleted page as their parent.";
    internal const string DescendantDraftOnlyUndoNotice = "Undo will bring some pages below it back only as drafts: their published versions cannot be captured completely, so their publication is not restored.";

    /// <summary>
    /// Rereads the page after a link call got no answer and reports whether the given slot now
    /// holds the block, plus the page's current revision. A null result means the answer is
    /// unknown: the entry is gone, or reading it failed.
    /// </summary>
    internal async Task<ContentfulLinkProbe?> ProbeLinkAsync(ContentEditCoordinate page,
        string pageEntryId, CdaContentType pageType, CdaContentTypeField slot, Guid blockId,
        ActingSubject subject, CancellationToken cancellationToken)
    {
        try
        {
        CmaCallContext? context = null;
        // The callback returns the entry it was given without editing it; the call is used to read
        // the entry and to capture the call context, which KeepWritten needs below.
        CmaEntry? entry = await _coordinator.MutateEntryAsync(pageEntryId, subject, null, (current, call, _) =>
        {
            context = call;
            return Task.FromResult(current);
        }, null, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return null;
        }

        // The page was just read, so any note that it is gone is dropped, and the read version is
        // kept for the person items under the context that read it.
        PersonItems?.NoteGone(ContentfulResourceKind.Entry, pageEntryId);
        PersonItems?.KeepWritten(context, pageEntryId, entry, pageType.Sys.Id);
        var snapshot = Snapshot
            ?? throw new ContentWriteUnavailableException("The space is not loaded.", null);
        var fields = entry.Fields;
        var slotLocales = SlotLocalesOf(snapshot, page);
        // Asking for one slot yields one cell, and Single takes its ids; if that slot holds [A, B]
        // and blockId is B, Linked is true.
        var blockIds = ReadCells(fields, slotLocales, pageType.Sys.Id, [slot]).Single().Ids;
        return new ContentfulLinkProbe(
            Linked: blockIds.Contains(blockId),
            Revision: ContentfulRevision.TryIssue(page, pageEntryId, entry));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except out-of-memory ends here, including the missing-snapshot
            // exception above, so the caller sees null just as it does for a gone entry.
            _logger.LogWarning(
                exception,
                "Contentful compound add: the page {Page} could not be read after an unanswered link.",
                page.Item.ItemId);
            return null;
        }
    }

    /// <summary>
    /// A reusable block the resending import offers must still be this import's
    /// own draft for this page: a gone entry, another content type, a published
    /// or archived one, one owned by another page, or one changed since the
    /// original call are each refused instead.
    /// </summary>
    internal async Task RequireReusableBlockAsync(ContentfulCompoundAddRequest request,
        ContentCreationReceipt reused, CdaContentType blockType, string pageEntryId,
        ActingSubject subject, CancellationToken cancellationToken)
    {
        var snapshot = Snapshot
            ?? throw new ContentWriteUnavailableException(
                "The space is not loaded; nothing was changed.",
                innerException: null);
        // The block's entry id is its item id in the "N" format: 32 hex digits without hyphens.
        var entryId = request.Creation.ItemId.ToString("N");
        var who = $"Block entry '{entryId}'";
        var entry = await TryReadVisibleAsync(
            entryId,
            new CmaCallContext(subject),
            cancellationToken).ConfigureAwait(false)
            ?? throw Refuse(ContentOperationRefusalReason.Conflict,
                who + " made for this add is gone; nothing was placed.");

        // The content type comes from the entry's own sys first; when that is missing, it falls
        // back to the content type of the template of the snapshot's node for the item.
        var contentTypeId = entry.SourceDocument?["sys"]?["contentType"]?["sys"]?["id"]?.GetValue<string>();
        if (contentTypeId is null)
        {
            var node = snapshot.GetNode(request.Creation.ItemId);
            if (node is not null)
            {
                contentTypeId = snapshot.GetContentTypeForTemplate(node.TemplateId)?.Sys.Id;
            }
        }
        // When neither source yields a content type, the type check is skipped rather than
        // refused.
        if (contentTypeId is not null
            && !string.Equals(contentTypeId, blockType.Sys.Id, StringComparison.Ordinal))
        {
            throw Refuse(
                ContentOperationRefusalReason.ProviderUnsupported,
                $"{who} is a '{contentTypeId}' entry, not a '{blockType.Sys.Id}' one; nothing was placed.");
        }
        // A published or an archived version means the draft left this add's hands; the message
        // says archived whenever ArchivedVersion is set, and published otherwise.
        if (entry.SysState?.PublishedVersion is not null
            || entry.SysState?.ArchivedVersion is not null)
        {
            throw Refuse(ContentOperationRefusalReason.Conflict,
                $"{who} was {(entry.SysState?.ArchivedVersion is null ? "published" : "archived")} "
                + $"after this add made it, so it is not this add's draft any more; nothing was placed.");
        }
        // Ownership is checked only when the block type has an owner link field; the owner link is
        // read in the default locale and must name this page's entry id.
        if (ContentfulOwnership.OwnerLinkOf(blockType, _options.OwnerField) is not null
            && ContentfulOwnership.LinkedEntryId(entry.Fields[_options.OwnerField], snapshot.DefaultLocale) != pageEntryId)
        {
            throw Refuse(ContentOperationRefusalReason.Conflict,
                $"{who} does not belong to this page; nothing was placed.");
        }
        // The revision issued now must match, ordinally, the one recorded when the add made the
        // block; any edit in between changes it and refuses the reuse.
        var revisionNow = ContentfulRevision.TryIssue(reused.CreatedCoordinate, entryId, entry);
        if (!string.Equals(revisionNow, reused.ExpectedRevision, StringComparison.Ordinal))
        {
            throw Refuse(ContentOperationRefusalReason.Conflict,
                $"{who} was changed after this add made it, so it is not placed as this add's own; nothing was placed.");
        }
    }

    /// <summary>
    /// Builds a scoped read session for the actor. It returns null, with reads set to null, when
    /// there is no gateway, the provider is disposed, a person-only mount is asked for by a subject
    /// that is not an attributed person, or no credential identity can be derived.
    /// </summary>
    internal ContentfulPersonScopedEntries? MountReads(ActingSubject actor, out ContentfulScopedPersonReads? reads)
    {
        reads = null;
        if (_gateway is null || _disposed)
        {
            return null;
        }
        var subject = actor;
        bool personOnly = _options.RequiresLinkedUserAttribution;
        bool attributed = subject.Kind == ActingSubjectKind.Person
            && !string.IsNullOrWhiteSpace(subject.SubjectId);
        // A person-only mount is never created for a subject that is not an
        // attributed person.
        if (personOnly && !attributed)
        {
            return null;
        }
        // Outside person-only mode, an unattributed subject reads as a system subject, so
        // anonymous callers share one system identity.
        if (!attributed)
        {
            subject = new ActingSubject(
                ActingSubjectKind.System,
                subjectId: null,
                userName: "contentful mount read");
        }
        // In person-only mode the call context is marked person-only, and the transport built
        // below is told the same.
        var call = personOnly
            ? CmaCallContext.PersonOnly(subject)
            : new CmaCallContext(subject);
        // A credential identity the mount cannot derive refuses the mount
        // rather than keying a shared cache entry by guesswork.
        string? caller;
        // Any exception while deriving the credential identity counts as no identity, which
        // refuses the mount at the next check.
        try
        {
            caller = CredentialIdentityOf(call);
        }
        catch (Exception)
        {
            caller = null;
        }
        if (string.IsNullOrWhiteSpace(caller))
        {
            return null;
        }
        var identity = PersonItemsMount();
        var access = personOnly
            ? ContentfulReadAccessMode.LinkedUserLink
            : ContentfulReadAccessMode.ServiceGrant;
        // This is the SubjectId for attributed persons; every other subject, including the system
        // subject substituted above, becomes "system".
        var actorId = subject.Kind == ActingSubjectKind.Person
            && !string.IsNullOrWhiteSpace(subject.SubjectId)
                ? subject.SubjectId
                : "system";
        // Readers agreeing on all four parts share cache entries and models. Two persons behind
        // one credential still differ by actorId, and one person under two access modes differs by
        // access.
        var reader = new ContentfulReadCacheKey(identity, access, actorId, caller);
        var session = new ContentfulReadSession(
            identity, access,
            subject,
            new ContentfulReadCredential("selected-by-the-mount-gateway", caller),
            reader);
        var options = new ContentfulAuthorizedContentProjectionOptions(_options);
        var adapter = new ContentfulAuthorizedContentRegistrationAdapter
        {
            IssuedIds = IssuedIds,
            AssetFiles = _assetFiles,
            TypeThumbnails = TypeThumbnails,
        };
        // The host reads and writes the provider's shared projection cache and models, so sessions
        // mounted separately see each other's reads under the same key.
        var host = new ContentfulScopedReadHost(
            _projectionItems.Cache, _projectionItems.Models,
            knownId: ResolvableIdOf);
        if (!personOnly)
        {
            // A space-readable session holds the mounted space's own model in
            // the shared models first, so the first reader shares a complete
            // model.
            var mounted = _snapshot;
            if (mounted is not null)
            {
                _projectionItems.Models.HoldIfAbsent(reader, MountModel(mounted));
            }
        }
        // The session status callback reports Authorized for every check; access is enforced by
        // the credential and the transport.
        reads = new ContentfulScopedPersonReads(
            (_, _) => ValueTask.FromResult(ContentfulReadSessionStatus.Authorized), session, host,
            new ContentfulGatewayScopedReadTransport(_gateway, personOnly),
            adapter,
            options,
            LocalWrites,
            IssuedIds);
        return new ContentfulPersonScopedEntries(
            identity.StoreId,
            options.ToSnapshotOptions(identity),
            reads,
            new ContentfulAuthorizedContentLifetime(),
            IssuedIds);
    }

    /// <summary>
    /// The mount's model of the space's content types, locales and editor
    /// interfaces. Memoized against the snapshot it came from, so one snapshot
    /// is parsed once.
    /// </summary>
    private ContentfulModel MountModel(ContentfulSpaceSnapshot snapshot)
    {
        // Reference equality is used: a different snapshot object is parsed again even if its
        // contents are equal.
        if (_mountModel is { } cached && ReferenceEquals(cached.Snapshot, snapshot))
        {
            return cached.Model;
        }
        // Content types are serialized to JSON nodes with the admission serializer settings, so
        // ContentfulModel.Parse reads them as documents.
        var types = snapshot.ContentTypes
            .Select(type => JsonSerializer.SerializeToNode(type, AdmissionJson)!.AsObject())
            .ToList();
        var locales = snapshot.LocaleDefinitions
            .Select(locale => new JsonObject
            {
                ["code"] = locale.Code,
                ["name"] = locale.DisplayName,
                ["default"] = locale.IsDefault,
                ["fallbackCode"] = locale.FallbackCode,
            })
            .ToList();
        // One document per content type that has an editor interface.
        var editorInterfaces = snapshot.ContentTypes
            .Where(type => type.EditorInterface is not null)
            .Select(type => EditorInterfaceDocument(type.Sys.Id, type.EditorInterface!))
            .ToList();
        // An empty editor-interface list is passed as null. The model's as-of time is the snapshot
        // origin's time, or the current time when the snapshot has no origin.
        var model = ContentfulModel.Parse(
            types,
            locales,
            editorInterfaces.Count == 0 ? null : editorInterfaces,
            snapshot.Origin?.AsOfUtc ?? DateTimeOffset.UtcNow);
        _mountModel = (snapshot, model);
        return model;
    }

    private static JsonObject EditorInterfaceDocument(
        string contentTypeId, CmaEditorInterface editorInterface)
    {
        // The interface with a sys that links it to its content type.
        var document = JsonSerializer.SerializeToNode(
            editorInterface, AdmissionJson)!.AsObject();
        // Any serialized sys is replaced. For content type "article" with an unnamed interface,
        // sys gets id "default", type EditorInterface and a ContentType link to "article".
        document["sys"] = new JsonObject
        {
            ["id"] = editorInterface.Sys.Id ?? "default",
            ["type"] = "EditorInterface",
            ["contentType"] = new JsonObject
            {
                ["sys"] = new JsonObject
                {
                    ["type"] = "Link",
                    ["linkType"] = "ContentType",
                    ["id"] = contentTypeId,
                },
            },
        };
        return document;
    }

    /// <summary>
    /// The listings of a read session mounted for the given actor.
    /// </summary>
    internal IContentfulPilotEntries MountListings(ActingSubject actor)
        => MountReads(actor, out _)!;

    /// <summary>
    /// Reads the given items through a read session mounted for the actor and
    /// takes them into the space.
    /// </summary>
    internal Task AdmitAsync(
        ActingSubject actor,
        IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        // Plain ids become targets with no native id and both flags false, so the native-id loop
        // in the overload below skips them.
        ArgumentNullException.ThrowIfNull(itemIds);
        return AdmitAsync(
            actor,
            itemIds.Select(itemId => new ContentfulPrefetchTarget(itemId, null, false, false)).ToList(),
            cancellationToken);
    }

    /// <summary>
    /// Admits targets through a read session mounted for the actor. Targets that
    /// still name nothing afterwards become remembered absences for this reader.
    /// </summary>
    internal async Task AdmitAsync(
        ActingSubject actor,
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Inside boundary naming, unknown ids are not resolved, and no absence is recorded at the
        // end.
        bool resolveUnknown = !ContentfulServedReads.InBoundaryNaming;
        var snapshot = _snapshot;
        if (snapshot is null || targets.Count == 0)
        {
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // A native id is remembered only when it hashes to the target's item id as an entry, or
        // else as an asset; a native id matching neither is ignored.
        foreach (var target in targets)
        {
            if (string.IsNullOrWhiteSpace(target.NativeId))
            {
                continue;
            }
            if (ContentfulIds.Entry(target.NativeId) == target.ItemId)
            {
                _namedSysIds[target.ItemId] = (ContentfulResourceKind.Entry, target.NativeId);
            }
            else if (ContentfulIds.Asset(target.NativeId) == target.ItemId)
            {
                _namedSysIds[target.ItemId] = (ContentfulResourceKind.Asset, target.NativeId);
            }
        }

        // Candidates are non-empty ids that are not model ids and are either unloaded or stale.
        // Duplicates are collapsed by item id, keeping the first target.
        var candidates = targets
            .Where(target => target.ItemId != Guid.Empty
                && !IsModelId(snapshot, target.ItemId)
                && (snapshot.GetNode(target.ItemId) is null || IsStale(target.ItemId)))
            .DistinctBy(target => target.ItemId)
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }
        // A refused mount ends admission silently; nothing is read and no absence is noted.
        if (MountReads(actor, out var reads) is null || reads is null)
        {
            return;
        }
        var reader = reads.Reader;
        // Ids this reader was told name nothing, within the absence bound, are not asked for
        // again.
        var open = candidates.Where(target => !IsAbsentFor(reader, target.ItemId, now)).ToList();
        if (open.Count == 0)
        {
            return;
        }

        // Refused reads are logged at information level and end admission without recording
        // absences; any other exception propagates to the caller.
        try
        {
            await reads.EnsureAsync(open, resolveUnknown, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is ContentfulReadRefusedException
                or ContentOperationRefusedException
                or CmaUnauthorizedException)
        {
            _logger.LogInformation(
                "Contentful items could not be read to take them in ({Reason}).",
                exception.Message);
            return;
        }
        // Stale handling is applied to the asked-for ids before the held documents are taken in,
        // with both steps given the same documents.
        var unstaffedDocuments = reads.HeldDocuments();
        ApplyStaleReadAgain(
            open.Select(target => target.ItemId).ToList(),
            unstaffedDocuments);
        TakeIn(unstaffedDocuments, DateTimeOffset.UtcNow);
        // Archived documents are noted under the entry or asset id derived from their native id,
        // according to their kind.
        foreach (var (kind, nativeId, document) in reads.ArchivedDocuments())
        {
            NoteArchivedOnRead(
                kind == ContentfulResourceKind.Asset
                    ? ContentfulIds.Asset(nativeId)
                    : ContentfulIds.Entry(nativeId),
                kind == ContentfulResourceKind.Asset,
                nativeId,
                document);
        }
        // The snapshot is read again instead of reusing the earlier local, so ids just taken in
        // are found and not marked absent.
        var snapshotAfterReads = _snapshot;
        if (resolveUnknown)
        {
            // Only ids that were actually asked for and still have no node become absences,
            // stamped with the time taken before the read.
            foreach (var target in open)
            {
                if (snapshotAfterReads?.GetNode(target.ItemId) is null)
                {
                    NoteAbsent(reader, target.ItemId, now);
                }
            }
        }
    }

    /// <summary>
    /// True while this reader was told, within the absence bound, that the id
    /// names nothing.
    /// </summary>
    private bool IsAbsentFor(ContentfulReadCacheKey reader, Guid itemId, DateTimeOffset now)
    {
        // The bound is strict: an absence noted at time t still holds just before t plus
        // AbsentBound and lapses at that moment.
        return _absent.TryGetValue(itemId, out var readers)
            && readers.TryGetValue(reader, out var noticed)
            && (now - noticed) < AbsentBound;
    }

    /// <summary>Records that this reader was told the id names nothing, dropping expired records.</summary>
    private void NoteAbsent(ContentfulReadCacheKey reader, Guid itemId, DateTimeOffset now)
    {
        // Each id keeps its own map of readers to the time each was told it names nothing.
        var readers = _absent.GetOrAdd(
            itemId,
            static _ => new ConcurrentDictionary<ContentfulReadCacheKey, DateTimeOffset>());
        // Expired records for this id are pruned on every new note, using the same bound at which
        // IsAbsentFor stops honoring them.
        foreach (var (key, noticed) in readers)
        {
            if (now - noticed >= AbsentBound)
            {
                readers.TryRemove(key, out _);
            }
        }
        // A repeated note for the same reader moves its time forward, restarting the bound.
        readers[reader] = now;
    }

    /// <summary>Clears the remembered absences of one id.</summary>
    internal void ForgetAbsent(Guid itemId) => _absent.TryRemove(itemId, out _);

    /// <summary>
    /// Synchronous wrapper over <see cref="AdmitAsync(ActingSubject, IReadOnlyCollection{Guid}, CancellationToken)"/>
    /// for synchronous routing code. Without a loaded space, or when every id is already loaded and
    /// current, it returns immediately without a Contentful call.
    /// </summary>
    internal void Admit(ActingSubject actor, IReadOnlyCollection<Guid> itemIds)
    {
        var snapshot = _snapshot;
        // This is the same filter AdmitAsync applies to choose candidates; if every id is filtered
        // out, and also for an empty collection, no work is queued.
        if (snapshot is null
            || itemIds.All(itemId => itemId == Guid.Empty
                || IsModelId(snapshot, itemId)
                || (snapshot.GetNode(itemId) is not null && !IsStale(itemId))))
        {
            return;
        }
        // The admission runs on the thread pool while this thread blocks until it finishes, so its
        // awaits do not need the caller's synchronization context; its exceptions surface here
        // through GetResult.
        Task.Run(() => AdmitAsync(actor, itemIds)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Single-id convenience for <see cref="Admit(ActingSubject, IReadOnlyCollection{Guid})"/>,
    /// for the synchronous callers that resolve one item at a time rather than a whole route.
    /// </summary>
    internal void EnsureAdmitted(ActingSubject actor, Guid itemId)
    {
        // The single id is wrapped in a one-element collection and follows the same path as a
        // whole route.
        Admit(actor, [itemId]);
    }

    /// <summary>
    /// Admits a collection of ids; a null collection admits nothing.
    /// </summary>
    private void EnsureAdmitted(ActingSubject actor, IEnumerable<Guid>? itemIds)
    {
        // Otherwise the sequence is materialized once, because Admit enumerates it and may then
        // hand it on to AdmitAsync.
        if (itemIds is null)
        {
            return;
        }

        Admit(actor, itemIds.ToList());
    }

    /// <summary>
    /// Builds the refusal text for an item the mount cannot reach, with what naming the item at the
    /// start of the sentence.
    /// </summary>
    private static string OutsideThisMount(string what) =>
        $"{what} is outside this mount: the space holds no such item, or the acting person may not read it.";
}
