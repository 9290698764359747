/*
 * Declares one running mount owner: its mount identity, link scope, health and store
 * registrations, async initialize and reconcile steps, and a check against a mount revision
 * number. Owners are disposable.
 */
using Ixrovik.Content;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

/// <summary>The running owner of one content mount.</summary>
public interface IMountOwner : IDisposable
{
    MountIdentity Mount { get; }

    string LinkScope { get; }

    IReadOnlyList<ContentStoreRegistration> GetStoreRegistrations();

    MountHealth Health { get; }

    Task InitializeAsync(CancellationToken cancellationToken);

    Task ReconcileAsync(CancellationToken cancellationToken);

    bool IsApplying(int mountRevision);

    void AnnounceActivation();

    bool CanRequestAuthor(ContentStoreRegistration projection, ActingSubject actor);
}
