/*
 * Drives MountOwnerCollectionFactory with a test planner and test owners to show how the set of
 * live owners follows both the configured plans and the stored rows. The planner returns one
 * configured plan, "alpha", and turns each row key into a plan whose factory records the new Owner
 * in Made. The key "refused" instead throws, and the factory drops that owner. ReconcileAsync
 * rebuilds against the new rows: owners whose rows are gone are disposed, and kept owners are
 * reconciled. TryLease asks the owners in collection order.
 */
using Ixrovik.Content;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Modules;

public class MountOwnerCollectionFactoryTests
{
    /// <summary>
    /// Owner counts reconcile calls and records initialization and disposal, so the tests can see
    /// what the factory did to each one.
    /// </summary>
    private sealed class Owner(string key) : IMountOwner
    {
        public MountIdentity Mount { get; } = MountIdentity.Of("test", key);
        public string LinkScope => "test:" + key;
        public int Reconciled { get; private set; }
        public bool Initialized { get; private set; }
        public bool Disposed { get; private set; }
        public MountHealth Health { get; } = new(ContentIntegrationHealth.Ready, null);
        public IReadOnlyList<ContentStoreRegistration> GetStoreRegistrations() => [];
        public Task InitializeAsync(CancellationToken cancellationToken) { Initialized = true; return Task.CompletedTask; }
        public Task ReconcileAsync(CancellationToken cancellationToken) { Reconciled++; return Task.CompletedTask; }
        /// <summary>
        /// This reports applying for any revision above 3, so TryGetApplying with 4 finds a live
        /// owner.
        /// </summary>
        public bool IsApplying(int mountRevision) => mountRevision > 3;
        public void AnnounceActivation() { }
        public bool CanRequestAuthor(ContentStoreRegistration projection, ActingSubject actor) => false;
        public void Dispose() => Disposed = true;
    }

    private sealed class Planner : IMountOwnerPlanner<Owner>
    {
        /// <summary>
        /// Rows is settable so a test can change the stored rows between GetCollectionAsync and
        /// ReconcileAsync.
        /// </summary>
        public List<string> Rows { get; set; } = [];
        /// <summary>
        /// Made is keyed by mount key, and a later owner for the same key replaces the earlier one.
        /// </summary>
        public Dictionary<string, Owner> Made { get; } = [];
        public string Provider => "test";
        public string CmsName => "Test";
        public IReadOnlyList<string> RevisionTables => [];

        public Task<IReadOnlyList<MountOwnerPlan<Owner>>> PlanConfiguredAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<MountOwnerPlan<Owner>>>([Plan("alpha", "test:alpha")]);

        public Task<IReadOnlyList<MountOwnerRow>> ListRowsAsync(bool atBoot, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<MountOwnerRow>>([.. Rows.Select(key => new MountOwnerRow(key, 1, null, key))]);

        public Task<MountOwnerPlan<Owner>> PlanRowAsync(MountOwnerRow row, CancellationToken cancellationToken)
            => Task.FromResult(row.MountKey == "refused"
                ? new MountOwnerPlan<Owner>(row.MountKey, null, () => throw new InvalidOperationException("served elsewhere"))
                : Plan(row.MountKey, null));

        /// <summary>
        /// Only InvalidOperationException is classed as an ownership refusal.
        /// </summary>
        public bool IsOwnershipRefusal(Exception exception) => exception is InvalidOperationException;

        private MountOwnerPlan<Owner> Plan(string key, string? store)
            => new(key, store, () => Made[key] = new Owner(key));
    }

    /// <summary>
    /// An empty service provider and null logging are enough, because the test owners and planner
    /// take nothing from them.
    /// </summary>
    private static MountOwnerCollectionFactory<Owner> Factory(Planner planner)
        => new(planner, new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance);

    [Fact]
    public async Task OwnersFollowTheConfiguredMountsAndTheStoredRows()
    {
        // "alpha" appears both as the configured mount and as a stored row.
        var planner = new Planner { Rows = ["alpha", "beta", "gamma", "refused"] };
        using var factory = Factory(planner);

        var collection = await factory.GetCollectionAsync();
        // The configured alpha wins over its stored row; a refused owner serves nothing here.
        Assert.Equal(["alpha", "beta", "gamma"], collection.MountKeys);
        Assert.All(planner.Made.Values, owner => Assert.True(owner.Initialized));
        var configured = Assert.Single(factory.GetConfiguredOwners());
        Assert.Equal("test:alpha", configured.StoreId);

        // "gamma" and "refused" are removed and "delta" appears, while the configured "alpha"
        // stays without any row.
        planner.Rows = ["beta", "delta"];
        await factory.ReconcileAsync();

        Assert.Equal(["alpha", "beta", "delta"], (await factory.GetCollectionAsync()).MountKeys);
        // The dropped owner is disposed. "beta", which was kept from the rows, is reconciled once,
        // and the configured "alpha" is not reconciled at all.
        Assert.True(planner.Made["gamma"].Disposed);
        Assert.Equal(1, planner.Made["beta"].Reconciled);
        Assert.Equal(0, planner.Made["alpha"].Reconciled);
        Assert.True(factory.TryGetOwner("delta", out var delta) && delta is not null);

        // TryGetApplying finds beta live and applying revision 4, and hands out its health. gamma
        // is gone, so it gives false.
        Assert.True(factory.TryGetApplying("beta", 4, out var health));
        Assert.Equal(ContentIntegrationHealth.Ready, health.Health);
        Assert.False(factory.TryGetApplying("gamma", 4, out _));
    }

    [Fact]
    public async Task ALeaseComesFromTheFirstOwnerThatAnswers()
    {
        var planner = new Planner { Rows = ["beta", "gamma"] };
        using var factory = Factory(planner);
        var collection = await factory.GetCollectionAsync();

        // The callback answers only for gamma, so the search passes alpha and beta and returns
        // gamma's lease.
        Assert.True(collection.TryLease((Owner owner, out string? lease) =>
        {
            lease = owner.Mount.Key.Value == "gamma" ? "lease:gamma" : null;
            return lease is not null;
        }, out var taken));
        Assert.Equal("lease:gamma", taken);

        // An owner that refuses but hands a lease back ends the search; the caller disposes it.
        Assert.False(collection.TryLease((Owner owner, out string? lease) =>
        {
            lease = "half:" + owner.Mount.Key.Value;
            return false;
        }, out var half));
        // alpha is first in collection order, so its lease is the one handed back.
        Assert.Equal("half:alpha", half);

        // When no owner answers and none sets a lease, the result is false with a null lease.
        Assert.False(collection.TryLease((Owner _, out string? lease) => { lease = null; return false; }, out var none));
        Assert.Null(none);
    }
}
