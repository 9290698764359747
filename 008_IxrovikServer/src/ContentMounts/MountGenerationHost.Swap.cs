/*
 * Moves a mount's served generation to each newly committed revision and keeps it in step with
 * store-wide invalidations. ReconcileAsync queues FollowCommittedAsync on the host's change queue.
 * That pass bars writes and retires the current generation by swapping in an empty slot. It then
 * builds and swaps in a generation for the row's settings, announcing both phases and dropping
 * host caches. Store notices arrive through OnStoreNotice, which marks the slot in _resyncing and
 * starts ResyncAsync, whose passes run on the same queue behind any committed change. Slot carries
 * one generation with its lease count, retirement and subscriptions, and SlotLeases hands out
 * leases bound to that one slot.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Microsoft.Extensions.Logging;
using ContentStore = Ixrovik.Content.ContentStore;

namespace Ixrovik.Server.ContentMounts;

public sealed partial class MountGenerationHost<TGeneration, TSettings>
    where TGeneration : class, IDisposable
    where TSettings : class
{
    /// <summary>Follows the committed mount row; waits for the change up to the configured wait, then lets the caller go on.</summary>
    public async Task ReconcileAsync(IMountRevisionSource<TSettings> rows, CancellationToken cancellationToken = default)
    {
        // A configuration-owned mount never follows the database row, so there is nothing to
        // reconcile.
        if (_configurationOwned || rows is null || IsDisposed) return;
        // The caller's token only bounds the wait in the queue, since FollowCommittedAsync reads
        // and builds with CancellationToken.None. A false result is logged as the change still
        // applying after the configured wait.
        if (await _changes.RunAsync(() => FollowCommittedAsync(rows), cancellationToken).ConfigureAwait(false)) return;
        _logger.LogInformation(
            "{Cms} mount {MountKey}: the committed change is still applying on this node after {Wait}; the caller goes on ({Detail}).",
            _factory.Texts.CmsName, Mount.Key.Value, _options.ChangeWait, Health.Detail);
    }

    /// <summary>True while this node is still applying a committed revision older than <paramref name="mountRevision"/>.</summary>
    public bool IsApplying(int mountRevision)
    {
        // Once the applied revision reaches the asked one, for example applied 5 and asked 5,
        // nothing is pending.
        if (_configurationOwned || IsDisposed || AppliedMountRevision >= mountRevision) return false;
        // A queued or running change, or a startup load still in flight, counts as applying.
        if (_changes.IsBusy || _initialization is { IsCompleted: false }) return true;
        // With nothing running, a node left Unavailable by a failed load is not reported as
        // applying, while any other health below the asked revision still is.
        return _health.Health != ContentIntegrationHealth.Unavailable;
    }

    private async Task FollowCommittedAsync(IMountRevisionSource<TSettings> rows)
    {
        // The pass runs to its end whoever asked for it, so a caller that stops waiting does not
        // cut a change short between its retire and settle steps.
        var cancellationToken = CancellationToken.None;
        var texts = _factory.Texts;
        try
        {
            if (IsDisposed) return;
            var row = await rows.ReadAsync(cancellationToken).ConfigureAwait(false);
            // Revisions already applied, or older ones, leave the node as it is. A failed load
            // never advances the applied revision, so the same row is tried again on the next
            // call.
            if (row.MountRevision <= AppliedMountRevision) return;

            // Writes are refused from here until the outer finally clears the barrier, including
            // the whole time the new generation builds.
            _writeBarrier = true;
            // Swapping in an empty slot retires the old generation first, so nothing is served
            // from the previous settings while the new ones load.
            var publication = Swap(null);
            // The same change keeps the retired store's identity if this replacement only fails part-way.
            if (_reconcilingMountRevision != row.MountRevision)
            {
                // Example: revision 8 retires store A, then its build fails. The retry of revision
                // 8 swaps out only the empty slot, whose id is null, yet still announces A as
                // retired.
                _reconcilingMountRevision = row.MountRevision;
                _reconcilingRetiredStoreId = publication.RetiredStoreId;
            }

            publication = publication with { RetiredStoreId = _reconcilingRetiredStoreId };
            // Clients hear of the retirement, or for a row without settings the final settled
            // state, before any build starts.
            SetHealth(ContentIntegrationHealth.Unavailable, texts.Reloading);
            Announce(row.MountRevision, row.Settings is null ? "settled" : "retired", publication);
            // An empty slot does not change CacheScope, so it still names the retired store here
            // and this drops that store's cached entries.
            DropHostCaches();
            if (row.Settings is null)
            {
                // Clearing the source makes the next row with settings count as repointed.
                _appliedSource = null;
                Volatile.Write(ref _appliedMountRevision, row.MountRevision);
                SetHealth(ContentIntegrationHealth.NotConfigured, texts.SetupRequired);
                return;
            }

            TGeneration? candidate = null;
            try
            {
                candidate = await _factory.BuildAsync(row.Settings, cancellationToken).ConfigureAwait(false);
                // Once published, the slot owns the generation, and nulling candidate keeps the
                // finally from disposing it.
                publication = Swap(candidate);
                candidate = null;
                // This Swap retired the empty slot, so the retired id is set back to the store
                // retired for this revision.
                publication = publication with { RetiredStoreId = _reconcilingRetiredStoreId };
                Volatile.Write(ref _appliedMountRevision, row.MountRevision);
                SetHealth(ContentIntegrationHealth.Ready, texts.Connected);
                Announce(row.MountRevision, "settled", publication);
                // This drops entries under the new store's scope, which Swap has just set as
                // CacheScope.
                DropHostCaches();
                var identity = _factory.SourceIdentityOf(row.Settings);
                // A source with no identity always counts as repointed. Otherwise only a changed
                // identity does, so the same identity applied twice raises no notice.
                var repointed = identity is null
                                || !string.Equals(identity, _appliedSource, StringComparison.Ordinal);
                _appliedSource = identity;
                if (repointed) InvalidateRepointedStore(row.MountRevision);
            }
            catch (Exception exception) when (IsDisposed)
            {
                // Disposal during a build ends the pass quietly at debug level and leaves health
                // as it stands.
                _logger.LogDebug(exception,
                    "{Cms} mount {MountKey} stopped while revision {MountRevision} was loading.",
                    texts.CmsName, Mount.Key.Value, row.MountRevision);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception,
                    "{Cms} mount {MountKey} revision {MountRevision} could not be loaded; this node remains unavailable.",
                    texts.CmsName, Mount.Key.Value, row.MountRevision);
                // The applied revision stays behind, so IsApplying reports false for this node
                // while it is Unavailable, and a later call retries the row.
                SetHealth(ContentIntegrationHealth.Unavailable, FailureDetail(exception, texts.ReloadFailed));
            }
            finally
            {
                // Disposes a generation that was built but never published.
                candidate?.Dispose();
            }
        }
        finally
        {
            // Cleared on every exit, including a failed read or build, so a failed change never
            // leaves writes barred.
            _writeBarrier = false;
        }
    }

    private void OnStoreNotice(Slot slot, ChangeNotice notice)
    {
        var invalidation = notice.Invalidation;
        // Only notices that carry a store-wide invalidation concern the host.
        if (invalidation is null) return;
        // Skips the notice this host raised itself in InvalidateRepointedStore, matched by its
        // key.
        if (string.Equals(invalidation.Key, Volatile.Read(ref _ownInvalidationKey), StringComparison.Ordinal)) return;
        lock (_sync)
        {
            // Only the slot now serving reacts, and a retired slot's late notices are dropped.
            if (_disposed || slot.Retired || !ReferenceEquals(_current, slot)) return;
            if (!string.Equals(notice.StoreId, slot.Registration?.Store.Id, StringComparison.Ordinal))
                return; // A store-wide notice names where it was raised; one raised elsewhere is no obligation here.
            // Health turns ResyncRequired on every accepted notice, but one pending catch-up per
            // slot is enough.
            SetHealth(ContentIntegrationHealth.ResyncRequired, _factory.Texts.ResyncRequired);
            if (ReferenceEquals(_resyncing, slot)) return;
            _resyncing = slot;
        }

        _logger.LogWarning(
            "{Cms} mount {MountKey}: the store raised a store-wide invalidation ({Reason}, {Key}); catching up.",
            _factory.Texts.CmsName, Mount.Key.Value, invalidation.Reason, invalidation.Key);
        // The catch-up runs in the background so the notifier is not held up. Its failures are
        // handled inside ResyncAsync.
        _ = Task.Run(() => ResyncAsync(slot, invalidation));
    }

    private async Task ResyncAsync(Slot slot, StoreInvalidation invalidation)
    {
        // Total tries are one more than the delays. With two delays, attempts 0 and 1 wait
        // delays[0] and delays[1] after failing, and attempt 2 is the last.
        var delays = _options.ResyncRetryDelays;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Queued behind any committed change already applying on this node.
                await _changes.RunAsync(() => ResyncOnceAsync(slot, invalidation), CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }
            catch (Exception exception)
            {
                // A retired slot or a disposed host needs no catch-up, so a failure then ends the
                // loop without retrying.
                if (IsDisposed || slot.Retired) return;
                SetHealth(ContentIntegrationHealth.ResyncRequired, FailureDetail(exception, _factory.Texts.ResyncRequired));
                _logger.LogError(exception, "{Cms} mount {MountKey}: catching up after a store-wide invalidation failed (attempt {Attempt}).",
                    _factory.Texts.CmsName, Mount.Key.Value, attempt + 1);
                // After the last try the mark is released so a later notice can start a new
                // catch-up, while health stays ResyncRequired.
                if (attempt >= delays.Count)
                {
                    lock (_sync)
                        if (ReferenceEquals(_resyncing, slot)) _resyncing = null;
                    return;
                }
                await Task.Delay(delays[attempt]).ConfigureAwait(false);
            }
        }
    }

    private async Task ResyncOnceAsync(Slot slot, StoreInvalidation invalidation)
    {
        // The mark is cleared before the work, so a notice arriving during this pass schedules a
        // fresh one instead of being absorbed.
        lock (_sync)
            if (ReferenceEquals(_resyncing, slot)) _resyncing = null;
        IDisposable read;
        try
        {
            // A read lease is not stopped by the write barrier of a committed change. It also
            // keeps the generation from disposal while the factory resyncs it.
            read = AcquireBound(slot, false);
        }
        catch (ContentOperationRefusedException)
        {
            return; // Superseded while waiting; the successor runs its own catch-up.
        }
        using (read)
            await _factory.ResyncAsync(slot.Generation!, invalidation, CancellationToken.None).ConfigureAwait(false);
        lock (_sync)
        {
            // A notice raised meanwhile scheduled a fresh pass; this one leaves the health to it.
            if (_disposed || slot.Retired || !ReferenceEquals(_current, slot) || ReferenceEquals(_resyncing, slot)) return;
            // Health that moved elsewhere in the meantime, such as Unavailable during a reload, is
            // left alone.
            if (_health.Health == ContentIntegrationHealth.ResyncRequired)
                SetHealth(ContentIntegrationHealth.Ready, _configurationOwned ? _factory.Texts.Configured : _factory.Texts.Connected);
        }
    }

    /// <summary>Raises a store-wide refresh notice for the repointed store, keyed so this node ignores its own notice.</summary>
    private void InvalidateRepointedStore(int mountRevision)
    {
        ContentStoreRegistration? registration;
        lock (_sync)
            registration = _current.Registration;
        // With no published store there is nothing to notify.
        if (registration is null) return;
        // Example: revision 12 yields a key ending in ":12", so each revision of this mount gets
        // its own key.
        var key = "mount:" + Mount.Provider + ":" + Mount.Key.Value + ":" + mountRevision.ToString(CultureInfo.InvariantCulture);
        // The key is stored before notifying, so the notice is recognised and ignored if it
        // reaches this host's own subscription.
        Volatile.Write(ref _ownInvalidationKey, key);
        registration.GetCapability<IContentChanges>()?.Notify(
            new ChangeNotice(registration.Store.Id, new StoreInvalidation(StoreInvalidationReason.StoreRefresh, key, null), null));
    }

    /// <summary>Drops the host-owned cache entries published under this mount's own cache scope.</summary>
    private void DropHostCaches()
    {
        // The scope stays empty until a generation has published a registration, and with no scope
        // there is nothing host-owned to drop.
        if (string.IsNullOrEmpty(CacheScope)) return;
        _services.GetService<Ixrovik.Changes.IContentCacheInvalidator>()?.InvalidateDatabase(CacheScope);
    }

    /// <summary>
    /// Store ids for the announce message, either of which may be null.
    /// </summary>
    private sealed record StorePublication(string? RetiredStoreId, string? ActivatedStoreId);

    /// <summary>
    /// LeaseCount, Retired and Disposed change under the host's _sync lock. The generation is
    /// disposed once the slot is retired and its lease count falls to zero.
    /// </summary>
    private sealed class Slot
    {
        public ContentStoreRegistration? Registration;
        public volatile bool ReadsAsPerson;
        public int LeaseCount;
        public bool Retired;
        public bool Disposed;
        public IReadOnlyList<IDisposable> Subscriptions = [];

        public Slot(MountGenerationHost<TGeneration, TSettings> host, TGeneration? generation)
        {
            Generation = generation;
            // PersonLeases has no person view of its own and so never refuses a person. Leases
            // refuses person requests and names PersonLeases as the view that admits them.
            PersonLeases = new SlotLeases(host, this, null);
            Leases = new SlotLeases(host, this, PersonLeases);
        }

        public TGeneration? Generation { get; }
        public SlotLeases Leases { get; }
        public SlotLeases PersonLeases { get; }
    }

    private sealed class SlotLeases : MountGenerationLeases
    {
        private readonly MountGenerationHost<TGeneration, TSettings> _host;
        private readonly Slot _slot;
        private readonly SlotLeases? _personLeases;

        public SlotLeases(MountGenerationHost<TGeneration, TSettings> host, Slot slot, SlotLeases? personLeases)
        {
            _host = host;
            _slot = slot;
            _personLeases = personLeases;
        }
        public override IDisposable Read()
        {
            // A refused person request throws before a lease is taken, so the lease count is
            // untouched.
            RefuseAPersonsRequest();
            return _host.AcquireBound(_slot, writing: false);
        }

        public override MountWriteLease Write()
        {
            RefuseAPersonsRequest();
            return new MountWriteLease(_host.AcquireBound(_slot, writing: true));
        }

        public override bool IsRetired => _slot.Retired;
        /// <summary>
        /// Reads the host's barrier live, so it follows every later committed change, not only the
        /// state when the slot was made.
        /// </summary>
        public override bool IsWriteBarred => _host._writeBarrier;

        public override string? PersonRefusal =>
            _personLeases is null ? null : _host.PersonRefusalFor(_slot);

        /// <summary>
        /// The person-admitting view returns itself.
        /// </summary>
        public override MountGenerationLeases AdmittingPersons => _personLeases ?? this;

        private void RefuseAPersonsRequest()
        {
            var refusal = PersonRefusal;
            if (refusal is not null)
                throw new Ixrovik.Content.ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported, refusal);
        }
    }

}
