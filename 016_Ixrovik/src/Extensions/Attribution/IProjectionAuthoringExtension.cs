using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// Whether a person may AUTHOR through the projection store, when that right is not identical to
/// what the transport decides on its own (turn-extensibility.md §7.11).
///
/// The transport already decides the two defaults and does not ask the store: reading is the raw
/// port's grant side, writing is the capability set. A store says otherwise only here — today, in
/// one case: the person holds an, unaccepted, invitation to author, and authoring through the
/// grant the invitation would issue would be their idea and their credential (§7.6). A surface
/// reading the invitation names reads its authors' authoring connection answered only this
/// question (§12.4).
///
/// The answer comes from the same liveness predicate the grant's own use runs, so an expired or
/// withdrawn invitation that does not authorise is not reported as a standing connection either.
/// </summary>
public interface IProjectionAuthoringExtension : IContentExtension
{
    /// <summary>
    /// Answers for one acting subject; the transport's read and write defaults do not call this.
    /// </summary>
    Task<ProjectionAuthoring> MayAuthorAsync(ActingSubject actor, CancellationToken cancellationToken = default);
}
