using Microsoft.Extensions.Logging;
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// The registry of one provider's mount owners: it plans the configured mounts and the stored
/// rows once, starts an owner per mount, and from then on reconciles on the planner's rows (a new
/// row starts an owner, a gone row retires one, a standing owner follows its own revisions).
/// Readers get an immutable <see cref="MountOwnerCollection{TOwner}"/> of the owners at that
/// moment; configured mounts win over stored rows of the same key.
/// </summary>
public sealed class MountOwnerCollectionFactory<TOwner> : IMountOwnerRegistry, IDisposable
    where TOwner : class, IMountOwner
{
    private readonly IMountOwnerPlanner<TOwner> _planner;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _reconcile = new(1, 1);
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private Task<MountOwnerCollection<TOwner>>? _load;
    private bool _disposed;

    private sealed record Entry(TOwner Owner, string? StoreId, bool Configured, Task Initialization);

    public MountOwnerCollectionFactory(IMountOwnerPlanner<TOwner> planner, IServiceProvider services, ILoggerFactory loggerFactory)
    {
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        ArgumentNullException.ThrowIfNull(services);
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory))).CreateLogger(GetType());
    }

    public string Provider => _planner.Provider;

    public string CmsName => _planner.CmsName;

    public IReadOnlyList<string> RevisionTables => _planner.RevisionTables;

    /// <summary>
    /// The owners now. The first call plans and starts them (their generations load behind it);
    /// until that completes every caller shares the same task, and a failed first load is tried
    /// again by the next call.
    /// </summary>
    public Task<MountOwnerCollection<TOwner>> GetCollectionAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_load is null || _load.IsFaulted || _load.IsCanceled)
            {
                _load = LoadAsync(cancellationToken);
            }

            return _load;
        }
    }

    /// <summary>False, with a null owner, while the owners are not loaded or no owner runs for the key.</summary>
    public bool TryGetOwner(string mountKey, out TOwner? owner)
    {
        lock (_sync)
        {
            if (mountKey is not null && _entries.TryGetValue(mountKey, out var entry))
            {
                owner = entry.Owner;
                return true;
            }
        }

        owner = null;
        return false;
    }

    bool IMountOwnerRegistry.TryGetOwner(string mountKey, out IMountOwner? owner)
    {
        var found = TryGetOwner(mountKey, out var typed);
        owner = typed;
        return found;
    }

    /// <summary>Every owner's store registrations, once each owner has finished loading.</summary>
    public async Task<IReadOnlyList<ContentStoreRegistration>> GetStoresAsync(CancellationToken cancellationToken = default)
    {
        await GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        Entry[] entries;
        lock (_sync)
        {
            entries = [.. _entries.Values];
        }

        await Task.WhenAll(entries.Select(entry => entry.Initialization)).WaitAsync(cancellationToken).ConfigureAwait(false);
        return [.. entries.SelectMany(entry => entry.Owner.GetStoreRegistrations())];
    }

    /// <summary>Follows the stored rows: starts owners of new rows, retires owners of gone rows, lets the others follow their revisions.</summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        await GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        await FollowRowsAsync(null, atBoot: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Follows the stored row of one mount right after a committed write to it.</summary>
    public async Task ApplyAsync(string mountKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mountKey);
        await GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        await FollowRowsAsync(mountKey, atBoot: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True, with the owner's health, while the mount's owner is still applying <paramref name="mountRevision"/>.</summary>
    public bool TryGetApplying(string mountKey, int mountRevision, out MountHealth health)
    {
        if (TryGetOwner(mountKey, out var owner) && owner is not null && owner.IsApplying(mountRevision))
        {
            health = owner.Health;
            return true;
        }

        health = null;
        return false;
    }

    public IReadOnlyList<ConfiguredMountOwner> GetConfiguredOwners()
    {
        lock (_sync)
        {
            return [.. _entries
                .Where(entry => entry.Value.Configured && entry.Value.StoreId is not null)
                .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => new ConfiguredMountOwner(entry.Value.Owner, entry.Value.StoreId!))];
        }
    }

    public bool IsOwnershipRefusal(Exception exception) => _planner.IsOwnershipRefusal(exception);

    public void Dispose()
    {
        Entry[] entries;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            entries = [.. _entries.Values];
            _entries.Clear();
        }

        foreach (var entry in entries)
        {
            entry.Owner.Dispose();
        }
    }

    private async Task<MountOwnerCollection<TOwner>> LoadAsync(CancellationToken cancellationToken)
    {
        // Yields so the caller's lock is released before any planning runs.
        await Task.Yield();
        var configured = await _planner.PlanConfiguredAsync(cancellationToken).ConfigureAwait(false);
        foreach (var plan in configured)
        {
            bool known;
            lock (_sync) known = _entries.ContainsKey(plan.MountKey);
            if (!known)
            {
                Start(plan, configured: true, cancellationToken);
            }
        }

        await FollowRowsAsync(null, atBoot: true, cancellationToken).ConfigureAwait(false);
        return Snapshot();
    }

    private async Task FollowRowsAsync(string? onlyKey, bool atBoot, CancellationToken cancellationToken)
    {
        await _reconcile.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var rows = await _planner.ListRowsAsync(atBoot, cancellationToken).ConfigureAwait(false);
            // No database: only the configured mounts are served, and nothing stored is retired.
            if (rows is null)
            {
                return;
            }

            var listed = rows.Where(row => onlyKey is null || string.Equals(row.MountKey, onlyKey, StringComparison.Ordinal))
                .ToDictionary(row => row.MountKey, StringComparer.Ordinal);
            List<Entry> standing = [];
            List<TOwner> retired = [];
            lock (_sync)
            {
                foreach (var (key, entry) in _entries.ToArray())
                {
                    if (entry.Configured || (onlyKey is not null && !string.Equals(key, onlyKey, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    if (listed.ContainsKey(key))
                    {
                        standing.Add(entry);
                    }
                    else
                    {
                        _entries.Remove(key);
                        retired.Add(entry.Owner);
                    }
                }
            }

            foreach (var owner in retired)
            {
                _logger.LogInformation("{Cms} mount {MountKey}: its row is gone; its owner is retired on this node.", CmsName, owner.Mount.Key.Value);
                owner.Dispose();
            }

            foreach (var entry in standing)
            {
                await entry.Owner.ReconcileAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach (var row in listed.Values)
            {
                bool known;
                lock (_sync) known = _entries.ContainsKey(row.MountKey);
                if (known)
                {
                    continue;
                }

                MountOwnerPlan<TOwner> plan;
                try
                {
                    plan = await _planner.PlanRowAsync(row, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Refused(row.MountKey, exception);
                    continue;
                }

                Start(plan, configured: false, cancellationToken);
            }

            lock (_sync)
            {
                if (_load is { IsCompletedSuccessfully: true })
                {
                    _load = Task.FromResult(Snapshot());
                }
            }
        }
        finally
        {
            _reconcile.Release();
        }
    }

    // Creates the plan's owner and starts its first load; an owner that cannot be created serves
    // nothing here, and that is logged.
    private void Start(MountOwnerPlan<TOwner> plan, bool configured, CancellationToken cancellationToken)
    {
        TOwner owner;
        try
        {
            owner = plan.CreateOwner();
        }
        catch (Exception exception)
        {
            Refused(plan.MountKey, exception);
            return;
        }

        var initialization = owner.InitializeAsync(cancellationToken);
        lock (_sync)
        {
            if (_disposed)
            {
                owner.Dispose();
                return;
            }

            _entries[plan.MountKey] = new Entry(owner, plan.ExpectedStoreId, configured, initialization);
        }
    }

    private void Refused(string mountKey, Exception exception)
    {
        if (_planner.IsOwnershipRefusal(exception))
        {
            _logger.LogWarning("{Cms} mount {MountKey} is not served on this node: {Reason}", CmsName, mountKey, exception.Message);
        }
        else
        {
            _logger.LogError(exception, "{Cms} mount {MountKey} could not be started.", CmsName, mountKey);
        }
    }

    private MountOwnerCollection<TOwner> Snapshot()
    {
        lock (_sync)
        {
            return new MountOwnerCollection<TOwner>(_entries.ToDictionary(entry => entry.Key, entry => entry.Value.Owner, StringComparer.Ordinal));
        }
    }
}
