using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Users;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// Whether a person may AUTHOR through a projection store, when that right is not identical to
/// what the transport already decides (turn-extensibility.md §7.11).
///
/// The transport's own defaults are untouched: reading is the raw port's grant side, writing is
/// the capability set, neither asks this. A store says otherwise only when its provenance
/// interface asks to be asked — today, in one case, a standing invitation whose use would be the
/// inviting author's idea and credential, not the invitee's (§7.6). One owner of that question,
/// so a surface reading the invitation names (§12.4) reads it from here too and never re-derives
/// authoring from an invitation being "not standing",
/// and an interface without the ask answers allowed.
/// </summary>
public interface IProjectionAuthoringGate
{
    /// <summary>
    /// Per the summary, an interface that does not ask to be asked answers Allowed.
    /// </summary>
    Task<ProjectionAuthoring> MayAuthorAsync(
        ContentStoreRegistration projection,
        IRequestProjectionProvenanceExtension provenance,
        ActingSubject actor,
        CancellationToken cancellationToken = default);
}
