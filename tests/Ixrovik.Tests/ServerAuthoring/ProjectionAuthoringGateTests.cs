/*
 * Checks that the projection authoring gate allows a store whose registration carries no authoring
 * extension, and answers NotConnected when an extension asks but the gate was built with no
 * mounts.
 */
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Xunit;

namespace Ixrovik.Tests.ServerAuthoring;

public class ProjectionAuthoringGateTests
{
    /// <summary>
    /// An extension that always allows; being present in the registration is enough to make the
    /// gate require a served mount.
    /// </summary>
    private sealed class Asks : IProjectionAuthoringExtension
    {
        public Task<ProjectionAuthoring> MayAuthorAsync(ActingSubject actor, CancellationToken cancellationToken = default)
            => Task.FromResult(ProjectionAuthoring.Allowed);
    }

    private static readonly MountIdentity Mount = MountIdentity.Of("test", "main");
    private static readonly ActingSubject Person = new(ActingSubjectKind.Person, "p1", "p1");

    [Fact]
    public async Task A_projection_that_does_not_ask_is_allowed_and_one_that_asks_needs_a_served_mount()
    {
        var provenance = new BoundProjectionProvenance(Mount, "s1", "p1", ProjectionAccessMode.LinkedAccount);
        // The gate is built from an empty list and null, so it serves no mount.
        var gate = new ProjectionAuthoringGate([], null);

        var plain = new ContentStoreRegistration(new ContentStore("s1~p1", "Test", "test", true), [provenance]);
        var asking = new ContentStoreRegistration(new ContentStore("s1~p1", "Test", "test", true), [provenance, new Asks()]);

        Assert.Equal(ProjectionAuthoringStatus.Allowed, (await gate.MayAuthorAsync(plain, provenance, Person)).Status);
        // The registration that carries the extension is refused as NotConnected, because no mount
        // is served.
        Assert.Equal(ProjectionAuthoringStatus.NotConnected, (await gate.MayAuthorAsync(asking, provenance, Person)).Status);
    }
}
