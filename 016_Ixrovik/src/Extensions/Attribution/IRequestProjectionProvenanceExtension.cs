using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// The mount a request arrived through, and which access mode it rides
/// (turn-extensibility.md §7.9).
///
/// Routing finds a projection store only by its address, so a path that happens to fall under two
/// mounts — the outer root is a prefix of the inner one — resolves by which was earlier in sort
/// order. The account then archived under a mount sharing no identity with the one it was granted
/// through, and that grant lost the turn (E-4367). Provenance carried no mount: the HTTP stream
/// had one, but it drives the lifetime of the item the store itself created, so it could not
/// demultiplex two mounts sharing an address, and the gRPC leg never had one at all. The backend
/// a projection writes to is resolved once at serve and never re-resolved, so no later dispatch
/// repairs the mistake.
///
/// The handler names the mount (<see cref="Mount"/>) or the store (<see cref="MatchesRegistration"/>)
/// and the mode each announces in its own attribute.
/// </summary>
public interface IRequestProjectionProvenanceExtension : IContentExtension
{
    /// <summary>
    /// The store the current request is for, in its identity namespace, declared by the mount
    /// (<see cref="Ixrovik.Integrations.Mounts.MountStore.Store"/>) or by the matching serving
    /// option. This is what tells two sets of grants apart when a site runs one protocol over
    /// more than one store; the binding still refuses a grant from another store on its own.
    /// </summary>
    string StoreId { get; }

    /// <summary>Acting subject, as it appears inside the content model.</summary>
    string SubjectId { get; }

    /// <summary>How this request reaches the item: through a grant, or through a credential.</summary>
    ProjectionAccessMode AccessMode { get; }

    /// <summary>The mount the current request arrived through.</summary>
    MountIdentity Mount { get; }

    /// <summary>
    /// One regulatory roster per store. The mount whose store matches answers; another store's
    /// mount does not overlap its domain and is ignored, so one request serves several stores at
    /// once — the shared TARGET address does (E-4934).
    /// </summary>
    bool MatchesRegistration(ContentStoreRegistration registration);

    /// <summary>
    /// Whether a git-free bootstrap source is adopted at this reference (design/git-free-users.md
    /// §7): no local item there, and a remote item the reference's version token overrides.
    ///
    /// A projection of a store with no sharing facility has no detached reference-side projection
    /// of its own derived from the latest stored reference (<see cref="IRemoteReferenceSourceExtension"/>)
    /// — the reference store carries the mounted projection it bootstrapped from, and what was
    /// shared to it outside the normal channel never reaches that reference.
    /// Holding it here is what lets the store's serving decode attribute an arriving reference
    /// edit to the person archived under that bootstrap namespace (§6.4, foreign transfers).
    /// </summary>
    bool Holds(ContentRef reference);
}
