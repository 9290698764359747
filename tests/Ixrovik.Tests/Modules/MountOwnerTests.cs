/*
 * Tests the MountOwner base class through a small subclass whose build step is a delegate, so each
 * test chooses what building a generation does. InitializeAsync builds from the configured
 * settings and publishes one store registration. Health then reports Ready, a failure text, or
 * NotConfigured. Dispose releases the served generation and clears the registrations. The last
 * test checks ProjectionAuthoringGate.PersonsOwnProvenance, which finds the provenance tying a
 * projection to one person on one mount and store.
 */
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Modules;

public class MountOwnerTests
{
    /// <summary>
    /// The tests compare Health messages against this object's Configured, ConfiguredLoadFailed and
    /// RequiresDatabase texts.
    /// </summary>
    private static readonly MountLifecycleTexts Texts = MountLifecycleTexts.For("Test", "site", "Connect a test site.");

    /// <summary>
    /// Generation records its disposal so a test can see when the owner releases it.
    /// </summary>
    private sealed class Generation(string storeId) : IDisposable
    {
        public string StoreId { get; } = storeId;
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    private sealed class Settings(string storeId)
    {
        public string StoreId { get; } = storeId;
    }

    /// <summary>
    /// Owner passes the identity test/main, the texts, the optional configured settings and null to
    /// the base class, and hands building to the delegate.
    /// </summary>
    private sealed class Owner(Settings? configured, Func<Settings, Generation> build)
        : MountOwner<Generation, Settings>(
            new ServiceCollection().BuildServiceProvider(), NullLogger.Instance,
            MountIdentity.Of("test", "main"), Texts, configured, null)
    {
        protected override Task<Generation> BuildAsync(Settings settings, CancellationToken cancellationToken) =>
            Task.FromResult(build(settings));

        /// <summary>
        /// Publishes one registration for a store with the generation's StoreId, with empty lists
        /// for the other parts.
        /// </summary>
        protected override MountGenerationPublication Publish(Generation generation, MountGenerationLeases leases) =>
            new(new ContentStoreRegistration(new ContentStore(generation.StoreId, "Test", "test", true), []), []);

        protected override bool Writes(Generation generation) => true;

        /// <summary>
        /// Every state is described with DescribeUnserved; the tests here look only at Health and
        /// the registrations.
        /// </summary>
        protected override ContentIntegrationDescriptor Describe(Generation? generation, MountHealth health, string? cacheScope) =>
            DescribeUnserved("test-mount", "A test mount.", health, cacheScope);

        /// <summary>
        /// Only InvalidOperationException messages are shown. Returning null for any other
        /// exception leaves the lifecycle text in place, as the second test shows.
        /// </summary>
        protected override string? DescribeFailure(Exception exception) =>
            exception is InvalidOperationException ? exception.Message : null;
    }

    [Fact]
    public async Task A_configured_mount_serves_its_built_generation_until_disposed()
    {
        Generation? built = null;
        // The delegate keeps the built generation in a local, so its disposal can be checked after
        // owner.Dispose.
        var owner = new Owner(new Settings("s1"), settings => built = new Generation(settings.StoreId));

        await owner.InitializeAsync(CancellationToken.None);

        Assert.Equal(new MountHealth(ContentIntegrationHealth.Ready, Texts.Configured), owner.Health);
        Assert.Equal("s1", Assert.Single(owner.GetStoreRegistrations()).Store.Id);
        // A configured mount is not applying a stored revision; 5 is just a sample revision.
        Assert.False(owner.IsApplying(5));
        owner.Dispose();
        // Disposing the owner disposes its generation and leaves no registrations.
        Assert.True(built!.Disposed);
        Assert.Empty(owner.GetStoreRegistrations());
    }

    [Fact]
    public async Task A_failed_build_shows_the_owners_failure_text_or_else_the_lifecycle_text()
    {
        var described = new Owner(new Settings("s1"), _ => throw new InvalidOperationException("The site refused the key."));
        // DescribeFailure gives null for TimeoutException, so Health falls back to
        // Texts.ConfiguredLoadFailed.
        var silent = new Owner(new Settings("s1"), _ => throw new TimeoutException());

        await described.InitializeAsync(CancellationToken.None);
        await silent.InitializeAsync(CancellationToken.None);

        Assert.Equal(new MountHealth(ContentIntegrationHealth.Unavailable, "The site refused the key."), described.Health);
        Assert.Equal(new MountHealth(ContentIntegrationHealth.Unavailable, Texts.ConfiguredLoadFailed), silent.Health);
        Assert.Empty(silent.GetStoreRegistrations());
    }

    [Fact]
    public async Task A_mount_with_neither_configuration_nor_rows_needs_the_database_and_authors_nothing()
    {
        // With no configured settings, neither initializing nor reconciling builds anything, and
        // Health reports NotConfigured with RequiresDatabase.
        var owner = new Owner(null, settings => new Generation(settings.StoreId));

        await owner.InitializeAsync(CancellationToken.None);
        await owner.ReconcileAsync(CancellationToken.None);

        Assert.Equal(new MountHealth(ContentIntegrationHealth.NotConfigured, Texts.RequiresDatabase), owner.Health);
        // Such a mount has no link scope and refuses authoring, even for a person.
        Assert.Null(owner.LinkScope);
        var projection = new ContentStoreRegistration(new ContentStore("s1", "Test", "test", true), []);
        Assert.False(owner.CanRequestAuthor(projection, new ActingSubject(ActingSubjectKind.Person, "p1", "p1")));
    }

    [Fact]
    public void A_persons_own_provenance_names_the_mount_the_store_and_that_person()
    {
        var mount = MountIdentity.Of("test", "main");
        // The provenance ties source store "s1" and person "p1" on mount test/main through a
        // linked account. The projection's own store id differs from "s1".
        var provenance = new BoundProjectionProvenance(mount, "s1", "p1", ProjectionAccessMode.LinkedAccount);
        var projection = new ContentStoreRegistration(new ContentStore("s1~p1", "Test", "test", true), [provenance]);
        var person = new ActingSubject(ActingSubjectKind.Person, "p1", "p1");

        Assert.Same(provenance, ProjectionAuthoringGate.PersonsOwnProvenance(projection, person, mount, "s1"));
        // Each null case changes exactly one thing: another person, a system subject with the same
        // id, another mount, or another store.
        Assert.Null(ProjectionAuthoringGate.PersonsOwnProvenance(projection, new ActingSubject(ActingSubjectKind.Person, "p2", "p2"), mount, "s1"));
        Assert.Null(ProjectionAuthoringGate.PersonsOwnProvenance(projection, new ActingSubject(ActingSubjectKind.System, "p1", "p1"), mount, "s1"));
        Assert.Null(ProjectionAuthoringGate.PersonsOwnProvenance(projection, person, MountIdentity.Of("test", "other"), "s1"));
        Assert.Null(ProjectionAuthoringGate.PersonsOwnProvenance(projection, person, mount, "s2"));
    }
}
