using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.Changes;
using Ixrovik.Hosting;
using Ixrovik.Media;
using Microsoft.Extensions.Logging;
using Ixrovik.Operations;
using Ixrovik.Users;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    // Entries and assets read on demand and kept until their next edit. The map
    // is bounded by what has ever been read — about a page's worth — so
    // losing it buys a refetch and nothing else. Absent records are a separate
    // map, because a name resolution that came back empty is not a cached
    // entry, and the decode has to stay total for anything that is.
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<ContentfulReadCacheKey, DateTimeOffset>> _absent
        = new();

    // identified ids a refused or failed write handed back under, until a later
    // write overwrites it. A space resource rejects a guid at the boundary
    // (ids are CDA-shaped), so a rejected write still returns the id
    // the caller asked for — and would be discarded by everything that resolves
    // *after* the write, because it is not in the confirmed model either. That
    // is not a lookup miss; it is a value the caller knows for certain, and
    // treating it as a miss is what blanked a page after a rejected edit. It
    // says which KIND of space resource the id is as well as where it lives: a
    // resource is not of one kind only, so an id recorded without it would only
    // locate it for the surface that recorded it and leave every later surface
    // to make its own guess about what it holds.
    private readonly ConcurrentDictionary<Guid, (ContentfulResourceKind Kind, string SysId)> _namedSysIds = new();

    // The discriminator `/features` last published, per content type — delivered
    // from a cache, because that map does not travel. What each holder has shown:
    // a holder that already carries this many of the type's keys is caught up to
    // this generation, and one that does not is told to reload rather than tell
    // its own browser that a change of this type is not one. Lost when the
    // application restarts, where there is nothing to tell until the first load.
    private readonly ConcurrentDictionary<string, int> _deliveredVersions = new(StringComparer.Ordinal);

    // Management admitted this field/entry/Asset operation, but the eventual
    // CDA refresh has not yet returned it. The complete set is the residue set
    // in `CmaAdmissionRefusal`; new values determine whether a refused item is
    // an encoding result or only a temporary visibility result.
    private readonly ConcurrentDictionary<string, string> _admissionRefusals =
        new(StringComparer.Ordinal);

    // An Asset's bytes are loaded on demand through the provider's own client,
    // once per item and space. Per-field mapping refetched the identical bytes
    // for the same asset's alt text, width and thumbnail, and would for each of
    // a page's sixty renditions besides — a redundant history, not wrong content.
    // Bounded by what has ever been read, which is about what a page loads.
    private readonly ConcurrentDictionary<Guid, byte[]> _blobCache = new();

    // The CDA addresses no space or environment itself; a Contentful store
    // binding names the database this provider serves and is absent while
    // unbound. Only one database is served per mount: a Contentful source
    // has exactly one at a time, and the management gateway is fixed when
    // the provider is constructed.
    private string _databaseName = "master";

    // An Asset's bytes, held from the moment a caller writes them until the
    // write is Management-confirmed and journalled. Binary completion and
    // Management admission are not atomic, so an achieved chunk must stay
    // recoverable until the checksum and confirmation close the comparison.
    // Keyed by the identifier they are to be read back under.
    private readonly ConcurrentDictionary<Guid, PendingAssetBinary> _pendingAssetBinaries = new();

    // at most one write mutates a given Asset at a time, and it is this layer's
    // gate — not the CDA's. The CDA declines to lock an Asset, and a processing
    // asset declines every write outright, so nothing at the service side makes
    // it safe. Keyed by the identifier, because that is all an asset sub-item
    // has; lives apart from the saga map so a supersede cannot remove it from
    // beneath a thread already waiting for it (a dictionary offers no way to
    // remove only one's own).
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _assetWriteGates = new();

    // the receipt of an Asset write the server has now confirmed, keyed by the
    // identifier the write was issued under. `_pendingAssetBinaries` cannot
    // answer for a write still waiting behind the per-item gate — its bytes are
    // dropped the moment Management confirms, and the receipt lived on the
    // thread holding the gate. One issued with the identifier not by it (which
    // is why the request carries one) is also what makes the write safe to
    // repeat: if the server applied it and the journal could not be written, the
    // repeat is recognised by identifier AND content and reports the outcome it
    // applied rather than a second upload.
    private readonly ConcurrentDictionary<Guid, MediaWriteReceipt> _acceptedAssetWrites = new();

    // the flush task of each running asset saga. A `Task`, not its `Result`:
    // `DrainAssetSagas` is called on paths that woke it exactly once, and reading
    // a faulted `Result` there would throw. Awaiting the same task is safe from
    // any number of threads; removing it on completion is guarded so a slower
    // owner cannot erase the newest registration for its item.
    private readonly ConcurrentDictionary<Guid, Task<ContentFlushFailure>> _assetSagas = new();

    // the write intents this instance has already started continuing, keyed by
    // the identifier the intent was asked. The journal keeps an intent until a
    // flush succeeds, so a triggered flush lists it again — and
    // `PrepareDurableEffectAsync` refuses to overwrite an existing active intent
    // (a duplicate accept is the server's to reject) and `ResumeJournaledSagaAsync`
    // would run a second saga under the same identifier, each deleting the other
    // when it confirms. The record is dropped when its recovery reports it has
    // no owner — a poisoned or vanished binding — so that adopting the space
    // once more can reconsider it rather than finding nothing for life. A plain
    // set rather than a `TryAdd` side effect at the call, because
    // the decision is `ConcurrentDictionary.TryAdd` and a predicate reading as
    // a command is how that decoration got lost in the first place.
    private readonly ConcurrentDictionary<Guid, byte> _resumedJournalSagas = new();

    // what each journaled cell looked like once the space no longer named it,
    // keyed by the template its JSON carries — without that key the bytes name no
    // template, and a cell whose template is gone cannot be shown. Wins over the
    // influence path for an identifier it keys, so a record of influence still
    // answers after every write that left the identifier behind.
    private readonly ConcurrentDictionary<Guid, ArchivedNode> _archivedNodes = new();

    // Write-admission and publication writers serialise here. Reads
    // remain lock-free against `_snapshot`; this is applied before a batch is
    // judged against the facts it admits.
    private readonly SemaphoreSlim _refreshWriteGate = new(1, 1);

    // Delivery preview observers for changes that become owned truth. This is
    // the sole contentfulsource component that forms the owner-neutral event;
    // thereafter hosted code still fans it out.
    private readonly ConcurrentDictionary<long, Action<ExternalContentChange>> _changeSubscribers = new();

    // a generation for this provider's own resource cache, so an engine built
    // again over the same space cannot be served an instance carrying the old budgeted object
    // — that one still answers for the store generation, which only changes on a
    // new publication. Load-bearing rather than tidiness: resuming journaled
    // Asset sagas is single-use guarded at two levels, and serving the new
    // provider the old provider's cache would drop both and run no sagas at all.
    private readonly long _personItemGeneration = Interlocked.Increment(ref _personItemGenerations);

    // Signals the locale watch to stop; disposed with the provider.
    private readonly CancellationTokenSource _localeWatchStop = new();

    internal TimeSpan LocaleCheckInterval { get; set; } = DefaultLocaleCheckInterval;

    // nodes a feed named whose record was already gone when a journal replay
    // resumed — deleted before the feed's cursor reached the delete, or disposed
    // under an abandonment whose feed test races that gc sweep. Keyed by node id,
    // value the feed's captured terminal version (null when none remained): the
    // resumed saga deletes an `inactive` record, but only throws away what that
    // recovery saw — no managed read of this mount has shown the node, and a
    // read that fetched it before recovery restored the record may already have
    // fed an unsaved render, so its confirmation answers the feed instead,
    // together with that read's own straddle (version zero), so subscribers can
    // run the repairs an applied change reports — badge, validation, link
    // tracking — for what the change's 204 would have told an open editor.
    private readonly ConcurrentDictionary<Guid, int?> _staleNodes = new();

    internal TimeSpan ModelReloadDelay { get; set; } = TimeSpan.FromSeconds(5);

    // types a feed .deleted signal named while this instance is in service — a
    // schema change the space gives no content-version signal of, and so
    // something a GraphQL holder of the model would otherwise keep serving unseen
    private readonly object _modelReloadGate = new();
    private readonly HashSet<string> _modelReloadTypes = new(StringComparer.Ordinal);

    // Local confirmations no product scope decodes into a node record — field
    // writes, Asset processing, staging, duplication — answered with what each
    // shown item was now known to be. No subscriber that depends on knowing
    // names one; one that needs more to judge its own node's record would
    // discard it as not the node.
    private readonly ConcurrentDictionary<long, Action<Guid, bool>> _shownChangeSubscribers = new();

    public ContentfulItemProvider(ContentfulOptions options, ILogger logger, ContentfulSpaceSnapshot? snapshot = null, ICmaGateway? cmaGateway = null,
        ICdaGateway? cdaGateway = null, IContentWriteFeedback? writeFeedback = null, ICmaTokenSelector? tokenSelector = null, IActingSubjectAccessor? actingSubjectAccessor = null, ILinkedCmsTokenSource? linkedTokenSource = null,
        IContentMaintenanceFeedback? maintenanceFeedback = null, IContentMediaSagaJournal? mediaSagaJournal = null,
        ILinkedCmsTokenHealthSink? linkedTokenHealth = null,
        HttpMessageHandler? assetFileHandler = null,
        ContentfulCmaAnswerLedger? cmaAnswers = null,
        ContentfulIssuedIds? issuedIds = null,
        ContentfulPersonItemCache? itemCache = null,
        ContentfulModelCache? modelCache = null,
        ILocalWriteJournal? writeJournal = null,
        Ixrovik.Thumbnails.IComponentThumbnailStore? componentThumbnails = null)
    {
        IssuedIds = issuedIds;
        // Type thumbnails need both a thumbnail store and a non-blank space id; otherwise the
        // property stays null.
        TypeThumbnails = componentThumbnails is not null && !string.IsNullOrWhiteSpace(options.SpaceId)
            ? new ContentfulTypeThumbnails(componentThumbnails, options.SpaceId) : null;
        // Options are validated before any client is built, so invalid attribution or credentials
        // throw from the constructor with nothing created.
        options.ValidateWriteAttribution();
        options.ValidateManagementCredential();
        _assetFiles = new ContentfulAssetFiles(assetFileHandler, logger);
        _options = options;
        _logger = logger;
        _snapshot = snapshot;
        // The only caller handing a snapshot in is the change-feed path, which places a
        // successor over an instance it holds — its whole reason for existing.
        HoldsWholeSpace = snapshot is not null;
        _actingSubjectAccessor = actingSubjectAccessor;
        _linkedTokenSource = linkedTokenSource;
        _maintenanceFeedback = maintenanceFeedback;
        _mediaSagaJournal = mediaSagaJournal ?? new InMemoryContentMediaSagaJournal();
        // A linked-user mount always uses the linked-user selector, ignoring any selector passed
        // in.
        _tokenSelector = options.RequiresLinkedUserAttribution
            ? new LinkedUserTokenSelector(options, linkedTokenSource, logger)
            : tokenSelector ?? new ServiceTokenSelector(options);
        LocalWrites = new ContentfulLocalWrites(
            options.RequiresLinkedUserAttribution,
            logger: logger);

        // Person-surface reads. The store mount is the whole truth of which
        // resource an identifier names, so the space answer is remembered
        // beside it, and a request with no person behind it is answered with
        // what the service credential sees. One cache and one bytes dictionary
        // behind every context this provider serves — a budget holds entry
        // records and their bodies whether the reader was a person or the
        // service — and its budget sheds on request thereafter, so a deployed
        // instance needs the `ReaderCache__*` figures set rather than the
        // library defaults.
        PersonItems = itemCache is null
            ? null
            : new ContentfulPersonItems(
                itemCache,
                PersonItemsMount,
                options.RequiresLinkedUserAttribution
                    ? ContentfulReadAccessMode.LinkedUserLink : ContentfulReadAccessMode.ServiceGrant,
                CredentialIdentityOf,
                modelCache: modelCache);

        // A field the service account may not decode neither marks the item
        // unreadable nor leaves a failed lookup cached as its answer, so one
        // write the catalog has not granted fails only its own reader instead of
        // decommissioning a resource process-wide, and the next read asks again.
        // Always present — the statement has no other back end.
        _projectionItems = PersonItems ?? new ContentfulPersonItems(
            new ContentfulPersonItemCache(), PersonItemsMount,
            options.RequiresLinkedUserAttribution
                ? ContentfulReadAccessMode.LinkedUserLink : ContentfulReadAccessMode.ServiceGrant,
            CredentialIdentityOf,
            modelCache: modelCache);

        // Bytes sent and the resource's answer recorded independently of who
        // asked — while either wrapper was absent that fact was lost outright.
        _gateway = ContentfulLocalWriteRecorder.Wrap(
            cmaGateway ?? new ContentfulManagementClient(
                options, tokenSelector: _tokenSelector, tokenHealth: linkedTokenHealth,
                answers: cmaAnswers),
            LocalWrites,
            PersonItems,
            writeJournal is null ? null
                : ContentfulLocalWriteRecorder.JournalFor(
                    writeJournal,
                    // The record's backend key. `BindStore` moves the backend
                    // itself and journal keys are immutable once written, so the
                    // key is resolved per record, not captured here.
                    () => StoreBinding?.StoreId ?? options.Database,
                    logger));
        // The journal is exposed even when null; the recorder above receives a journal only when
        // one was supplied.
        WriteJournal = writeJournal;
        if (options.RequiresLinkedUserAttribution)
        {
            // Linked-user mounts always serve review guests with a preview client built from
            // options.
            ServeReviewGuests(api: new ContentfulPreviewApiClient(options));
        }
        // The provider owns the management gateway only when it built the client itself.
        _ownsCmaGateway = cmaGateway is null && _gateway is not null;

        // Without a gateway there is no coordinator, which is what makes CanWrite false.
        _coordinator = _gateway is null
            ? null
            : new ContentfulWriteCoordinator(_gateway, logger, ReportLostWrite, ValidateActiveBindingAsync);
        _writeFeedback = writeFeedback;
        // Ownership of the delivery gateway is recorded before it is created, so only a client
        // built here is the provider's to dispose.
        _ownsCdaGateway = cdaGateway is null;
        _cdaGateway = cdaGateway ?? new ContentfulDeliveryClient(options);

    }

    internal ContentfulPersonItems? PersonItems { get; }

    public void ForgetPersonReads()
    {
        PersonItems?.ForgetReads();
    }

    public ContentfulAssetFiles AssetFiles => _assetFiles;

    public ContentfulScopedReadHost PersonReadHost
        => ContentfulScopedReadHost.Of(_projectionItems, ResolvableIdOf);

    // Resolves a guid's space resource from the climate every read and
    // every decode runs against: what the store mount names and what a feed
    // delivered — held by the person context. Concludes from the installed
    // generation alone, so one read resolves the identifier the same way for
    // every one of its renditions, no matter who fetched them.
    private (ContentfulResourceKind Kind, string SysId)? KnownIdOf(Guid itemId)
    {
        // The snapshot is read once into a local, so entry and asset lookups both see the same
        // generation even if a reload swaps it meanwhile.
        var current = _snapshot;
        // Entries are tried before assets, so an identifier known as both resolves to the entry.
        var entry = current?.ResolveEntrySysId(itemId);
        if (entry is not null)
        {
            return (ContentfulResourceKind.Entry, entry);
        }

        var asset = current?.ResolveAssetSysId(itemId);
        if (asset is not null)
        {
            return (ContentfulResourceKind.Asset, asset);
        }

        // Ids recorded after a refused or failed write answer only when the installed generation
        // knows nothing of the guid.
        return _namedSysIds.TryGetValue(itemId, out var named) ? named : null;
    }

    // As KnownIdOf, then any identifier the generation once wore over this one —
    // what a superseded rendition or a feed that has not caught up names, so a
    // place naming it still resolves it, and resolves it to the place that now
    // holds it rather than to the place it used to be.
    private (ContentfulResourceKind Kind, string SysId)? ResolvableIdOf(Guid itemId)
    {
        if (KnownIdOf(itemId) is { } known)
        {
            return known;
        }

        // Former ids are consulted last, so a current or recorded mapping always wins over what a
        // superseded rendition named.
        return _snapshot?.ResolveFormerSysId(itemId) is var (isEntry, sysId)
            ? (isEntry ? ContentfulResourceKind.Entry : ContentfulResourceKind.Asset, sysId)
            : null;
    }

    // What the store mount Ixrovik is currently serving names.
    private ContentfulMountIdentity PersonItemsMount()
    {
        // An unbound provider identifies its mount from options, using the configured environment
        // as both alias and concrete id.
        var binding = StoreBinding ?? new ContentfulStoreBinding(
            _options.SpaceId, _options.Environment, _options.Environment);
        // The mount key the method was cached under more specifically than the
        // store id: a shared key travelling many mounts, or one mount being
        // served several spaces, cannot collide as two geometrically similar
        // store ids may.
        return new ContentfulMountIdentity(
            string.IsNullOrWhiteSpace(_options.MountKey) ? binding.StoreId : _options.MountKey,
            binding.StoreId, binding, _personItemGeneration);
    }

    // Whose read a credential answers, for the cache entries its answers become.
    private string? CredentialIdentityOf(CmaCallContext? context)
    {
        // A call with no context has no identity, so its answers are not attributed to any reader.
        if (context is not { } identified)
        {
            return null;
        }

        // A pinned credential decides the identity before guests or configuration are considered.
        if (identified.PinnedCredential is { } pinned)
        {
            return ContentfulPersonItems.IdentityOf(pinned);
        }

        // A guest named by the preview token this instance was configured with is
        // a signed-out holder of that share — one credential for them and a
        // viewer of every profile that grant names. The signed-in editor whose
        // account the instance serves stays their own holder: their browser is
        // resolved by which person they are, and sharing the guests' credential
        // with them would read nothing, the token being the editor's own.
        if (ReviewGuests?.ReadCredentialFor(identified.Subject) is { } guest)
        {
            return guest.CacheIdentity;
        }

        // Without linked-user attribution every reader shares one identity derived from a
        // fingerprint of the management token, so rotating the token starts a new partition.
        return _options.RequiresLinkedUserAttribution
            ? ContentfulPersonItems.IdentityOf(
                LinkedUserCredentialResolver.Resolve(
                    _options, _linkedTokenSource, identified.Subject, _logger))
            : "service:" + ContentfulPersonItems.Fingerprint(_options.ManagementToken);
    }

    public ContentfulLocalWrites LocalWrites { get; }

    public bool CanWrite => _coordinator is not null;

    internal ContentfulSpaceSnapshot? Snapshot => _snapshot;

    internal ICmaGateway? CmaGateway => _gateway;

    internal ContentfulReviewGuestAccess? ReviewGuests { get; private set; }

    // The review guests' read credentials, as the product layer consumes them:
    // whose view becomes which cache partition, and which guest token answers a
    // request with no Contentful account sitting behind it. Null precisely when
    // nothing could have produced them — a mount that reads as the service has
    // one reader, and the argument is moot.
    public Func<ActingSubject?, ContentfulReadCredential?>? ReviewGuestReadCredentials
        => ReviewGuests is { } guests ? guests.ReadCredentialFor : null;

    internal void ServeReviewGuests(IContentfulPreviewApi api)
    {
        ArgumentNullException.ThrowIfNull(api);

        // The guard runs before any state changes, so a refused call leaves the preview api,
        // guests and recorder untouched.
        if (!_options.RequiresLinkedUserAttribution)
        {
            throw new InvalidOperationException(
                "Only a linked-user mount serves review guests; every reader of this mount reads as the service.");
        }

        _spacePreview = api;

        ReviewGuests = new ContentfulReviewGuestAccess(
            _options,
            () => StoreBinding?.StoreId,
            api);

        // One journal write is born with this mount. A late admission decides
        // production authority, not a second copy of the claim.
        (_gateway as ContentfulLocalWriteRecorder)?.ServeReviewGuests(ReviewGuests, _options);
    }

    internal ICdaGateway CdaGateway => _cdaGateway;

    internal ActingSubject MountActor
    {
        get
        {
            // Without linked attribution the current acting subject is used, falling back to
            // Unknown when no accessor or subject exists.
            if (!_options.RequiresLinkedUserAttribution)
            {
                return _actingSubjectAccessor?.Current is { } subject ? subject : ActingSubject.Unknown;
            }

            return MountService;
        }
    }

    // Whether the subject has live mount access. With a linked management
    // identity, having completed a per-subject CMS sign-in is itself the access
    // grant — the CDA key remains only this mount's shared read identity and is
    // not an elevation (MountActor sets the same bar for writes). Without that
    // identity, the CDA key is the only credential, so it gates everyone; and a
    // position that cannot be attributed gains nothing from either credential.
    internal bool HasActiveLinkFor(ActingSubject? subject)
    {
        // Only a user subject with an id can hold a link, and without a token source no link can
        // exist, so all of these deny access.
        if (subject is null || subject.Kind != ActingSubjectKind.User || string.IsNullOrWhiteSpace(subject.SubjectId)
            || _linkedTokenSource is null)
        {
            return false;
        }

        try
        {
            // The link is the grant, so namely its own production lookup, not the
            // explicit disabled transition it shares with every other provider.
            var lookup = _linkedTokenSource.TryGetToken(
                "contentful",
                ContentfulLinkScope.Of(_options.SpaceId, _options.Environment),
                _options.Database,
                subject);

            // A found status with a blank token still counts as no link.
            return lookup.Status == LinkedTokenStatus.Linked && !string.IsNullOrWhiteSpace(lookup.Token);
        }
        catch (Exception exception)
        {
            // Any lookup failure denies access rather than propagating; only the exception type is
            // logged, not its message.
            _logger.LogError(
                "Contentful account-link lookup failed ({ExceptionType}) while deciding access for subject {SubjectId} on {Space}/{Environment}/{Database}.",
                exception.GetType().Name,
                subject.SubjectId,
                _options.SpaceId,
                _options.Environment,
                _options.Database);

            return false;
        }
    }

    public ContentfulOptions Options => _options;

    // Whether a service-backed Management transport was supplied. An explicit
    // token selector may supply a production default linked-user transport
    // without providing a service credential.
    internal bool HasServiceManagementCredential
        => !string.IsNullOrWhiteSpace(_options.ManagementToken);

    // The whole space — every provider conclusion can rest on, not only this
    // instance's resources — only where the provider was constructed holding
    // one, today a change-feed successor. Everything else learns about those
    // from the installed model each generation was resolved against.
    internal bool HoldsWholeSpace { get; }

    // The concrete store this provider serves, named by the plane that resolved
    // it — `ContentfulBackendRegistry`, or a `ContentfulMountBinding` bound to
    // the plane's mount. Null for a provider serving the space's master store.
    public ContentfulStoreBinding? StoreBinding { get; private set; }

    public ContentfulIssuedIds? IssuedIds { get; }

    // Attaches the store a backend-registry server was resolved for. Only the
    // plane resolving it can attach: a publication can rebuild the server
    // process-wide, and a later anonymous resolution outliving the instance a
    // request was resolved against must not be able to walk it off the store
    // before that request finished.
    public void BindStore(
        ContentfulStoreBinding binding,
        Func<CancellationToken, Task>? activeValidator = null)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Binding is only legal for a provider already built for this exact space and concrete
        // environment in concrete binding mode; otherwise the clients would address a different
        // store.
        if (!string.Equals(_options.SpaceId, binding.SpaceId, StringComparison.Ordinal)
            || !string.Equals(_options.Environment, binding.ConcreteEnvironmentId, StringComparison.Ordinal)
            || _options.EnvironmentBindingMode is not ContentfulEnvironmentBindingMode.Concrete)
        {
            throw new InvalidOperationException(
                "The content clients must be constructed for the concrete store before binding.");
        }

        // Rebinding to an equal binding passes this check but still fails the next one, so a
        // binding, once set, can never be replaced or repeated.
        if (StoreBinding != null && StoreBinding != binding)
        {
            throw new InvalidOperationException("A Contentful provider cannot change its store binding.");
        }

        if (StoreBinding is not null)
        {
            throw new InvalidOperationException("A Contentful provider cannot replace its binding validator.");
        }

        // An alias-mounted binding must carry a validator; this is checked before anything is
        // stored, so a refused binding leaves the provider unbound.
        if (binding.RequiresActiveAliasValidation && activeValidator is null)
        {
            throw new ContentfulStoreBindingException(
                "Alias-mounted providers require active target validation.");
        }

        // Store the validator now: the initial model load is a fetch,
        // not a target confirmation, and nothing may run between supplying it
        // and returning this binding.
        _activeBindingValidator = activeValidator;
        StoreBinding = binding;
    }

    private Task ValidateActiveBindingAsync(CancellationToken cancellationToken)
        => _activeBindingValidator?.Invoke(cancellationToken) ?? Task.CompletedTask;

    // The database this instance serves — the value `Database.Name` reports —
    // set by InitializeAsync.
    public string DatabaseName => _databaseName;

    public async Task InitializeAsync(string databaseName, CancellationToken cancellationToken = default)
    {
        // The name is set before loading so it is reported even when the model load fails.
        _databaseName = databaseName;
        // A snapshot supplied at construction — the change-feed path, placing
        // this instance over one it already holds — was sound when its model was
        // fetched, so reloading it here would only duplicate the fetch, search the edition again and
        // lose whatever the feed has since learned of. Only an instance the
        // registry itself is about to serve loads — or re-loads: a backend the
        // mount had consumed and dropped is rebuilt at this point (projection
        // workers, binary cache, generation), while the snapshot stays its
        // published generation until a change lands.
        if (_snapshot is null)
        {
            await LoadModelAsync(cancellationToken);
            StartLocaleWatch();
        }

        // A binary the previous process wrote but never confirmed to Management
        // outlived it. The bytes went to the vendor, the metadata never arrived,
        // and a server that answers those pending is not serving that record.
        RecoverPendingAssetBinaries();
        // The complete saga was journaled before the management write was issued
        // (PrepareDurableEffectAsync), so a process that died part-way recovers it
        // without the editor retrying. One level only: an Asset whose call never
        // began was never journaled and needed no bytes, so the original
        // completes the upload and is the write the caller asked for — supersede
        // cancels only the FLUSH, and a cancelled save reports success.
        ResumeJournaledAssetSagas(cancellationToken);
        // Initialized is set only after recovery and resumption were started, so it never reports
        // true before the journal was consulted.
        _initialized = true;
    }

    public async Task LoadModelAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Entries and Assets are not enumerated: the locale and the content
            // model are the whole model, and everything else comes from
            // `/features` by identifier.
            await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);

            var refreshed = await _cdaGateway.GetLocalesAsync(cancellationToken).ConfigureAwait(false);
            var contentTypes = await _cdaGateway.GetContentTypesAsync(cancellationToken).ConfigureAwait(false);
            await AttachEditorInterfacesAsync(contentTypes, cancellationToken).ConfigureAwait(false);
            // Empty entry and asset lists are deliberate; the snapshot carries only the model and
            // locales.
            var snapshot = ContentfulSpaceSnapshot.Build(contentTypes, new List<CdaEntry>(), new List<CdaAsset>(), refreshed, _options, _logger,
                new ContentfulSnapshotOrigin(
                    ContentfulValueSource.Management,
                    // Zero entries; no feed watermark can exist yet. A provider
                    // constructed holding one starts under that snapshot and
                    // replaces it with the origin of its own full adoption.
                    ContentfulSnapshotScope.Service,
                    AsOfUtc: DateTimeOffset.UtcNow));
            // The snapshot is installed only after locales, types and editor interfaces all
            // loaded, so a partial load never replaces a working model.
            MutateProjection(() => _snapshot = snapshot);
            _lastRefreshError = null;
            _logger.LogInformation(
                "Contentful content model loaded: {Types} content types, {Locales} locales (no entry or asset is read before something names it); writes {Writes}.",
                contentTypes.Count, refreshed.Count, _options.RequiresLinkedUserAttribution ? "ENABLED (CMA, per-user link required)" : "ENABLED (CMA)");
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(
                exception,
                "Contentful content model load failed for space '{Space}' — provider stays empty.",
                _options.SpaceId);
            _lastRefreshError = exception.Message;
            // A failed load keeps any snapshot already installed and only installs an empty one
            // when none exists, so readers always find a snapshot afterwards.
            _snapshot ??= ContentfulSpaceSnapshot.Empty(_options);
        }
    }

    internal Task<ContentCreationOutcome> CreateBlockOwnedByAsync(
        ActingSubject actor,
        ContentTemplateRootCreateRequest request,
        string ownerPageSysId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var current = _snapshot;
        var contentType = current?.GetContentTypeForTemplate(request.TemplateId);
        return CreateEntryAsync(
            actor,
            request,
            null,
            cancellationToken,
            contentType is null
                ? null
                : ContentfulOwnership.OwnerCells(contentType, _options.OwnerField, ownerPageSysId, current!.DefaultLocale));
    }

    // Whether every property the expected value names is present in the actual
    // value with the same content; arrays and scalars must match exactly.
    private static bool ContainsExpectedJson(JsonNode? actual, JsonNode? expected, string path, out string mismatch)
    {
        // An expected object matches only an actual object; every expected key must be present and
        // match recursively, while extra keys in the actual value are allowed, so the test is
        // containment rather than equality.
        if (expected is JsonObject expectedObject)
        {
            if (actual is not JsonObject actualObject)
            {
                mismatch = path;
                return false;
            }

            // The first property that fails stops the walk, so mismatch names only the earliest
            // differing path, built as dotted keys from the starting path, for example
            // "$.fields.title".
            foreach (var (key, expectedValue) in expectedObject)
            {
                var childPath = path + "." + key;
                if (!actualObject.TryGetPropertyValue(key, out var actualValue))
                {
                    mismatch = childPath;
                    return false;
                }

                if (!ContainsExpectedJson(actualValue, expectedValue, childPath, out mismatch))
                {
                    return false;
                }
            }

            // On success the mismatch path is empty, so a caller cannot mistake a matching object
            // for one that failed at its root.
            mismatch = string.Empty;
            return true;
        }

        // Arrays are never matched by containment: the whole actual array must be a JSON array
        // that deep-equals the expected one, so an extra or reordered element is a mismatch
        // reported at the array's own path.
        if (expected is JsonArray)
        {
            mismatch = path;
            return actual is JsonArray && JsonNode.DeepEquals(actual, expected);
        }

        // Scalars and null compare by DeepEquals, so an expected null only matches an actual null
        // or a missing node passed as null; mismatch is set to the path even when they match, and
        // callers should read it only on false.
        mismatch = path;
        return JsonNode.DeepEquals(actual, expected);
    }

    // Lays the request's initial field values over the fields derived for a new
    // entry, refusing any value that has no writable counterpart or contradicts
    // the name, parent or owner the creation itself sets.
    private static JsonObject MergeInitialFields(
        ContentfulSpaceSnapshot snapshot,
        CdaContentType contentType,
        ContentTemplateRootCreateRequest request,
        CreationFields derived)
    {
        // The derived fields object is changed in place and returned; the caller's CreationFields
        // therefore carries the merged values afterwards.
        var fields = derived.Fields;
        foreach (var (fieldId, value) in request.InitialFields)
        {
            // A field is accepted only when the snapshot binds it to this same content type and it
            // is neither omitted nor disabled; an unknown guid or a field of another type refuses
            // the whole creation instead of being skipped.
            var binding = snapshot.GetFieldBinding(fieldId);
            if (binding is null
                || !string.Equals(binding.ContentTypeId, contentType.Sys.Id, StringComparison.Ordinal)
                || binding.Field.Omitted
                || binding.Field.Disabled)
            {
                throw Refuse(
                    ContentOperationRefusalReason.InvalidRequest,
                    $"Initial field {fieldId:B} has no writable persisted counterpart on content type '{contentType.Sys.Id}'.");
            }

            var field = binding.Field;
            // Localized fields take the parent's locale; unlocalized ones are always written under
            // the default locale, since that is the only locale they carry.
            var locale = field.Localized ? request.Parent.Locale : snapshot.DefaultLocale;

            var nameField = derived.NameField;
            // The name check applies only when the value lands in the default locale, so a
            // localized name field in another locale may differ from the requested name; an equal
            // value passes and simply rewrites the same text.
            if (nameField is not null
                && field.Id == nameField.Id
                && string.Equals(locale, snapshot.DefaultLocale, StringComparison.Ordinal)
                && !string.Equals(value, request.Name, StringComparison.Ordinal))
            {
                throw Refuse(
                    ContentOperationRefusalReason.InvalidRequest,
                    "The initial value for the name field '" + field.Id + "' contradicts the requested name.");
            }

            // The parent link is set by the creation itself, so any initial value for it is
            // refused, even one that would agree.
            var parentField = derived.ParentField;
            if (parentField is not null && field.Id == parentField.Id)
            {
                throw Refuse(ContentOperationRefusalReason.InvalidRequest, ContentParentLink.InitialFieldRefusal(field.Id));
            }

            // The owner link is likewise owned by the creation; the field is looked up through the
            // snapshot's configured owner field for this content type.
            if (ContentfulOwnership.OwnerLinkOf(contentType, snapshot.OwnerLinkField)?.Id == field.Id)
            {
                throw Refuse(ContentOperationRefusalReason.InvalidRequest, ContentOwnerLink.InitialFieldRefusal(field.Id));
            }

            // A conversion failure becomes an InvalidRequest refusal carrying the inner exception,
            // while cancellation passes through untouched.
            JsonNode? converted;
            try
            {
                converted = FieldMapper.ToContentfulValue(field, value, snapshot.ResolveEntrySysId, snapshot.ResolveAssetSysId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.InvalidRequest,
                    "Initial field '" + field.Id + "' cannot be represented in Contentful: " + exception.Message,
                    exception);
            }

            // A null conversion clears only this locale; the field entry itself is dropped only
            // when no locale is left, so other locales' derived values survive.
            if (converted is null)
            {
                if (fields[field.Id] is JsonObject existing && existing.Remove(locale) && existing.Count == 0)
                {
                    fields.Remove(field.Id);
                }
            }
            else
            {
                // A field with no localized object yet, or a non-object value, is replaced by a
                // fresh object holding just this locale.
                if (fields[field.Id] is not JsonObject localized)
                {
                    fields[field.Id] = localized = new JsonObject();
                }

                localized[locale] = converted;
            }
        }

        return fields;
    }

    private static ContentOperationRefusedException Refuse(ContentOperationRefusalReason reason, string message)
        => new(reason, message);
}
