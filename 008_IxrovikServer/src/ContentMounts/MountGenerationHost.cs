/*
 * Keeps one mount's served generation in a current Slot and hands out counted leases on it, so a
 * generation replaced by Swap is disposed only after its last lease is released. InitializeAsync
 * loads the generation once, either from configuration, which then owns the mount for good, or
 * from the committed row, which ReconcileAsync later follows. Swap publishes a candidate's store
 * registration, subscribes to its change notices, replaces it in the store catalog and retires the
 * outgoing slot. The _sync lock guards the current slot, each slot's lease count and retirement,
 * and disposal. Health, the applied revision and the write barrier are read without it.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;
using ContentStore = Ixrovik.Content.ContentStore;

namespace Ixrovik.Server.ContentMounts;

/// <summary>Keeps one mount's generation available, from configuration or from its committed database row, replacing it after committed revisions.</summary>
public sealed partial class MountGenerationHost<TGeneration, TSettings> : IDisposable
    where TGeneration : class, IDisposable
    where TSettings : class
{
    private readonly IMountGenerationFactory<TGeneration, TSettings> _factory;
    private readonly IServiceProvider _services;
    private readonly IContentStoreRegistry? _catalog;
    private readonly IActingSubjectAccessor? _actors;
    private readonly ILogger _logger;
    private readonly MountGenerationHostOptions _options;
    private readonly MountChangeQueue _changes;
    /// <summary>
    /// Never null: a slot without a generation serves before loading, between a retirement and its
    /// replacement, and after disposal.
    /// </summary>
    private Slot _current;
    private MountHealth _health;
    private int _appliedMountRevision;
    private string? _appliedSource;
    /// <summary>
    /// Together with _reconcilingRetiredStoreId, this remembers which store a revision retired,
    /// across retries of that same revision.
    /// </summary>
    private int _reconcilingMountRevision;
    private string? _reconcilingRetiredStoreId;
    private volatile bool _writeBarrier;
    /// <summary>
    /// Set once by a configured start, after which ReconcileAsync and IsApplying do nothing.
    /// </summary>
    private bool _configurationOwned;
    private bool _disposed;
    private Task? _initialization;
    private string? _ownInvalidationKey;
    /// <summary>
    /// The slot that already has a catch-up scheduled, so repeated notices do not start a second
    /// one.
    /// </summary>
    private Slot? _resyncing;
    private readonly object _sync = new();

    /// <summary>The cache scope of the generation now serving.</summary>
    public string CacheScope { get; private set; } = string.Empty;

    /// <summary>Creates the host; nothing runs until <see cref="InitializeAsync"/> is called.</summary>
    public MountGenerationHost(
        MountIdentity mount, IMountGenerationFactory<TGeneration, TSettings> factory,
        IServiceProvider services, ILogger logger, MountGenerationHostOptions? options = null)
    {
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? new MountGenerationHostOptions();
        // The catalog and the acting-subject accessor are optional. Without a catalog, the
        // registration checks rest on the slot alone.
        _catalog = services.GetService<IContentStoreRegistry>();
        _actors = services.GetService<IActingSubjectAccessor>();
        _current = new Slot(this, null);
        _health = new MountHealth(ContentIntegrationHealth.NotConfigured, factory.Texts.Initial);
        // Failures the queue reports through this callback are only logged. A failed change never
        // advances the applied revision, so a later ReconcileAsync tries it again.
        _changes = new MountChangeQueue(_options.ChangeWait, failure =>
            logger.LogError(failure,
                "{Cms} mount {MountKey}: the committed change that was still applying failed; the next poll retries it.",
                factory.Texts.CmsName, Mount.Key.Value));
    }

    /// <summary>The mount this host keeps available.</summary>
    public MountIdentity Mount { get; }

    /// <summary>The mount's current health and its detail.</summary>
    public MountHealth Health => _health;

    /// <summary>The committed revision that generation reflects.</summary>
    internal int AppliedMountRevision => Volatile.Read(ref _appliedMountRevision);

    /// <summary>True while writes are barred because the committed mount changed.</summary>
    public bool IsWriteBarred => _writeBarrier;

    /// <summary>Whether this host has been disposed.</summary>
    public bool IsDisposed
    {
        get { lock (_sync) return _disposed; }
    }

    /// <summary>Why the node cannot serve its own content, or null when it can.</summary>
    public string? UnavailableDetail =>
        _health.Health == ContentIntegrationHealth.Unavailable ? _health.Detail : null;

    /// <summary>True when the served store may accept writes.</summary>
    public bool CanWrite =>
        !_writeBarrier && Read(_factory.CanWrite, false);

    /// <summary>The store registration this host serves now, if any.</summary>
    public IReadOnlyList<ContentStoreRegistration> GetStoreRegistrations()
    {
        lock (_sync)
        {
            var current = _current.Registration;
            // Zero or one registration.
            return current is null ? [] : [current];
        }
    }

    /// <summary>Describes this node's generation under a read lease on it, so the description and its detail are one generation's.</summary>
    public ContentIntegrationDescriptor DescribeIntegration()
    {
        // The lease keeps this generation from disposal while it is described. The generation may
        // be null before loading.
        using var lease = Acquire();
        return _factory.Describe(lease.Generation, _health, CacheScope);
    }

    private void SetHealth(ContentIntegrationHealth health, string detail) =>
        _health = new MountHealth(health, detail);

    /// <summary>
    /// The factory's own description of the failure wins, and the fallback text is used when it
    /// gives none.
    /// </summary>
    private string FailureDetail(Exception exception, string fallback) =>
        _factory.DescribeFailure(exception) ?? fallback;

    private StorePublication Swap(TGeneration? candidate)
    {
        // A null candidate yields a slot with no registration, which retires the current store
        // without activating another.
        var incoming = new Slot(this, candidate);
        Slot outgoing;
        try
        {
            if (candidate is not null)
            {
                // The factory receives the person-refusing lease view of the incoming slot.
                var publication = _factory.Publish(candidate, incoming.Leases);
                incoming.Registration = publication.Registration;
                incoming.ReadsAsPerson = StoreReadsAsPerson(publication.Registration);
                incoming.Subscriptions = publication.Subscriptions;
                var changes = publication.Registration.GetCapability<IContentChanges>();
                if (changes is not null)
                {
                    // Store notices are routed with the incoming slot, so OnStoreNotice can ignore
                    // them once that slot is no longer current.
                    incoming.Subscriptions =
                    [
                        ..publication.Subscriptions,
                        changes.Subscribe(notice => OnStoreNotice(incoming, notice))
                    ];
                }
            }
            lock (_sync)
            {
                // Disposal wins over a late swap. The throw undoes the new subscriptions below and
                // leaves the candidate for its caller to dispose.
                if (_disposed) throw new ObjectDisposedException(GetType().Name);
                outgoing = _current;
                // Either registration may be null, as with the empty slot of a retirement.
                _catalog?.Replace(outgoing.Registration, incoming.Registration);
                _current = incoming;
                // A slot without a registration keeps the previous scope, so the next cache drop
                // still reaches the retired store.
                if (incoming.Registration is not null) CacheScope = incoming.Registration.Store.Id;
                outgoing.Retired = true;
            }
        }
        catch
        {
            // Undoes only the subscriptions; the candidate itself is not disposed here.
            DisposeAll(incoming.Subscriptions);
            throw;
        }

        try
        {
            // The outgoing generation is disposed now only if no lease holds it. Otherwise the
            // last Release disposes it.
            DisposeAll(outgoing.Subscriptions);
            DisposeIfUnleased(outgoing);
        }
        catch (Exception exception)
        {
            // The swap has already taken effect, so a disposal failure is logged rather than
            // thrown to the caller.
            _logger.LogError(exception,
                "A retired {Cms} generation of mount {MountKey} could not be disposed.",
                _factory.Texts.CmsName, Mount.Key.Value);
        }

        return new StorePublication(outgoing.Registration?.Store.Id, incoming.Registration?.Store.Id);
    }

    private static void DisposeAll(IReadOnlyList<IDisposable> subscriptions)
    {
        foreach (var subscription in subscriptions) subscription.Dispose();
    }

    private void DisposeIfUnleased(Slot slot)
    {
        TGeneration? release = null;
        lock (_sync)
        {
            // The Disposed flag makes the generation's disposal happen once, even if Release and
            // Swap both see a zero count. The Dispose call itself runs outside the lock.
            if (slot.Retired && slot.LeaseCount == 0 && !slot.Disposed)
            {
                slot.Disposed = true;
                release = slot.Generation;
            }
        }
        release?.Dispose();
    }

    private void Announce(int mountRevision, string phase, StorePublication publication)
    {
        // Without a registered broadcaster nothing is sent.
        var realtime = _services.GetService<IRealtimeBroadcaster>();
        // Each of the Retired and Activated lists holds zero or one store id.
        realtime?.BroadcastMessageToEveryone("integrations-changed",
            new
            {
                Provider = Mount.Provider,
                MountRevision = mountRevision,
                Changed = new
                {
                    MountRevision = mountRevision,
                    Phase = phase,
                    Retired = publication.RetiredStoreId is null
                        ? Array.Empty<string>()
                        : new[] { publication.RetiredStoreId },
                    Activated = publication.ActivatedStoreId is null
                        ? Array.Empty<string>()
                        : new[] { publication.ActivatedStoreId }
                }
            });
    }

    /// <summary>Announce a generation whose store appeared after the revision it serves.</summary>
    public void AnnounceActivation()
    {
        string? activated;
        lock (_sync)
        {
            activated = _current.Registration?.Store.Id;
        }
        // Nothing is announced until a store has been published.
        if (activated is not null)
            Announce(_appliedMountRevision, "settled",
                new StorePublication(null, activated));
    }

    /// <summary>Makes the store unavailable and retires the current generation.</summary>
    public void Dispose()
    {
        Slot outgoing;
        lock (_sync)
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            outgoing = _current;
            if (outgoing.Registration is not null)
                _catalog?.Unregister(outgoing.Registration.Store.Id, outgoing.Registration);
            outgoing.Retired = true;
            // Acquire, AcquireBound and Swap refuse once _disposed is set. The outgoing generation
            // is then disposed below or at its last Release.
            _current = new Slot(this, null);
        }

        DisposeAll(outgoing.Subscriptions);
        DisposeIfUnleased(outgoing);
    }

    /// <summary>
    /// Why a read over <paramref name="slot"/> is refused because its store reads as a person and the acting
    /// subject is a person, or null when it is not refused.
    /// </summary>
    private string? PersonRefusalFor(Slot slot)
    {
        // Only a store that reads as a person can refuse. Then only an acting subject of kind User
        // is refused, and no subject at all is admitted.
        if (!slot.ReadsAsPerson) return null;
        // The accessor's subject wins, and the ambient override scope is used when there is no
        // accessor or it has no subject.
        var subject = _actors?.Current ?? ActingSubjectOverrideScope.Current;
        return subject is null || subject.Kind != ActingSubjectKind.User
            ? null
            : PersonRefusalText(slot.Registration?.Store.Id ?? Mount.StoreId);
    }

    /// <summary>The refusal text for a read over a published store outside its person's own view — shared by the lease-time refusal and the barrier.</summary>
    internal static string PersonRefusalText(string storeId) =>
        "The content store '" + storeId + "' is read and written for a person only through that person's own view "
        + "of it; this request reached the mount's own service access, which never acts for a person, and was refused before anything was sent.";

    private static bool StoreReadsAsPerson(ContentStoreRegistration? registration)
    {
        if (registration is null) return false;
        try
        {
            return registration.GetCapability<IReadAttributionExtension>()?.ReadsAsPerson == true;
        }
        catch (Exception)
        {
            // A capability that will not advertise is treated as reading a person, never silently as service access.
            return true;
        }
    }

    /// <summary>
    /// Each lease calls Release when disposed, and checks its reads through WhileServing against
    /// its own slot.
    /// </summary>
    private MountGenerationLease<TGeneration> NewLease(Slot slot) => new(
        slot.Generation, slot.Registration, () => Release(slot),
        read => WhileServing(slot, read));

    /// <summary>Leases the current generation for a read; the caller must dispose the lease.</summary>
    internal MountGenerationLease<TGeneration> Acquire()
    {
        lock (_sync)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            // Leases the current slot even when it has no generation. A lease that is never
            // disposed keeps a retired generation from ever being disposed.
            _current.LeaseCount++;
            return NewLease(_current);
        }
    }

    private IDisposable AcquireBound(Slot slot, bool writing)
    {
        lock (_sync)
        {
            // A lease belongs to the slot it was asked for, so once that slot is superseded the
            // request is refused rather than moved to the successor.
            if (_disposed || slot.Retired || !ReferenceEquals(_current, slot))
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.NotPermitted,
                    _factory.Texts.Retired);
            // Reads still pass while writes are barred.
            if (writing && _writeBarrier) throw BarrierRefusal();
            slot.LeaseCount++;
            return NewLease(slot);
        }
    }

    private void Release(Slot slot)
    {
        lock (_sync) slot.LeaseCount--;
        // The count drops first, then the slot is disposed if it was retired in the meantime and
        // this was its last lease.
        DisposeIfUnleased(slot);
    }

    /// <summary>Leases the current generation only while it still publishes <paramref name="selected"/> and <paramref name="admit"/> holds there.</summary>
    public bool TryLease(
        ContentStoreRegistration selected, Func<TGeneration, bool> admit,
        out MountGenerationLease<TGeneration>? lease)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(admit);
        lock (_sync)
        {
            lease = null;
            var slot = _current;
            // Both the current slot and the catalog must still hold this exact registration.
            // Because admit runs under the lock, no swap can land between the checks and the
            // lease.
            if (_disposed || slot.Retired || slot.Disposed || slot.Generation is null ||
                !ReferenceEquals(slot.Registration, selected) ||
                (_catalog is not null && !ReferenceEquals(_catalog.Find(selected.Store.Id), selected))
                || !admit(slot.Generation))
            {
                return false;
            }

            slot.LeaseCount++;
            lease = NewLease(slot);
            return true;
        }
    }

    private bool WhileServing(Slot slot, Func<TGeneration, bool> read)
    {
        // The read runs under the host lock, so the slot cannot be retired or disposed between the
        // checks and the read.
        lock (_sync)
            return !_disposed &&
                   !slot.Retired &&
                   !slot.Disposed &&
                   ReferenceEquals(_current, slot) &&
                   slot.Generation is { } generation &&
                   slot.Registration is { } registration &&
                    (_catalog is null || ReferenceEquals(_catalog.Find(registration.Store.Id), registration)) &&
                    read(generation);
    }

    /// <summary>Runs <paramref name="check"/> over the current generation and its live registration under the host lock; refused while it is retired, disposed, or write-barred.</summary>
    public bool WhileWritable(Func<TGeneration, ContentStoreRegistration, bool> check)
    {
        ArgumentNullException.ThrowIfNull(check);
        lock (_sync)
        {
            var slot = _current;
            // Unlike WhileServing, this also requires the write barrier to be down and the
            // registration's store to accept writes. The check likewise runs under the lock.
            return !_disposed &&
                   !slot.Retired &&
                   !slot.Disposed &&
                   !_writeBarrier &&
                   slot.Generation is { } generation &&
                   slot.Registration is { Store.CanWrite: true } registration &&
                   (_catalog is null || ReferenceEquals(_catalog.Find(registration.Store.Id), registration)) &&
                   check(generation, registration);
        }
    }

    /// <summary>Reads from the current generation without exposing a disposable generation to callers.</summary>
    public T Read<T>(Func<TGeneration, T> read, T fallback)
    {
        using var lease = Acquire();
        return lease.Generation is { } generation ? read(generation) : fallback;
    }

    private Ixrovik.Content.ContentOperationRefusedException BarrierRefusal() =>
        new(ContentOperationRefusalReason.NotPermitted, _factory.Texts.Changing);

    // --------------------------------------------------------------- life cycle

    /// <summary>Starts loading the configured generation, or the committed one from the row source, once; later calls get the same task.</summary>
    public Task InitializeAsync(
        TSettings? configured, Func<IMountRevisionSource<TSettings>?> rows,
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // After disposal a faulted task is returned and no load starts.
            if (_disposed) return Task.FromException(new ObjectDisposedException(GetType().Name));
            // Only the first call's arguments are used, and later calls get its task.
            return _initialization ??= InitializeCoreAsync(configured, rows, cancellationToken);
        }
    }

    private async Task InitializeCoreAsync(
        TSettings? configured, Func<IMountRevisionSource<TSettings>?> rowSource, CancellationToken cancellationToken)
    {
        // InitializeCoreAsync is started under _sync. Yielding first means its body, including the
        // factory build, runs only after InitializeAsync has returned and released the lock.
        await Task.Yield();
        var texts = _factory.Texts;
        if (configured is not null)
        {
            _configurationOwned = true;
            TGeneration? candidate = null;
            try
            {
                SetHealth(ContentIntegrationHealth.Unavailable, texts.Loading);
                candidate = await _factory.BuildAsync(configured, cancellationToken).ConfigureAwait(false);
                // A configured load is never retried, so a failure leaves the mount Unavailable.
                Swap(candidate);
                candidate = null;
                SetHealth(ContentIntegrationHealth.Ready, texts.Configured);
            }
            catch (Exception exception)
            {
                SetHealth(ContentIntegrationHealth.Unavailable, FailureDetail(exception, texts.ConfiguredLoadFailed));
                _logger.LogError(exception,
                    "Configured {Cms} mount {MountKey} could not be loaded.",
                    texts.CmsName, Mount.Key.Value);
            }
            finally
            {
                candidate?.Dispose();
            }

            return;
        }

        var source = rowSource?.Invoke();
        if (source is null)
        {
            SetHealth(ContentIntegrationHealth.NotConfigured, texts.RequiresDatabase);
            return;
        }

        TGeneration? startup = null;
        try
        {
            SetHealth(ContentIntegrationHealth.Unavailable, texts.Loading);
            var row = await source.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (row.Settings is null)
            {
                // A row without settings still counts as applied, so ReconcileAsync passes over
                // that revision until a newer one arrives.
                Volatile.Write(ref _appliedMountRevision, row.MountRevision);
                SetHealth(ContentIntegrationHealth.NotConfigured, texts.SetupRequired);
                return;
            }

            startup = await _factory.BuildAsync(row.Settings, cancellationToken).ConfigureAwait(false);
            Swap(startup);
            startup = null;
            // Recorded so the first reconcile can tell whether the source moved.
            _appliedSource = _factory.SourceIdentityOf(row.Settings);
            Volatile.Write(ref _appliedMountRevision, row.MountRevision);
            SetHealth(ContentIntegrationHealth.Ready, texts.Connected);
        }
        catch (Exception exception)
        {
            // The applied revision is left unchanged, so a later ReconcileAsync that reads a
            // revision above it goes ahead with the load.
            SetHealth(ContentIntegrationHealth.Unavailable, FailureDetail(exception, texts.CommittedLoadFailed));
            _logger.LogError(exception,
                "The committed {Cms} mount {MountKey} could not be restored.",
                texts.CmsName, Mount.Key.Value);
        }
        finally
        {
            // Disposes a generation that was built but never published.
            startup?.Dispose();
        }
    }
}
