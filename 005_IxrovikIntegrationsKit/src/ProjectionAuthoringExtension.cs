using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Providers;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// A projection mount's authoring extension: whether an acting subject may author the
/// projection is asked of the hosting gate only for the provenance's own person once the
/// provenance is bound to its registration.
/// </summary>
public sealed class ProjectionAuthoringExtension(
    BoundProjectionProvenance provenance,
    IProjectionAuthoringGate gate) : IProjectionAuthoringExtension
{
    private readonly BoundProjectionProvenance _provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
    private readonly IProjectionAuthoringGate _gate = gate ?? throw new ArgumentNullException(nameof(gate));

    /// <summary>
    /// The gate's answer for a person whose subject id is the provenance's (ordinal
    /// comparison) under a bound registration; refused as not connected otherwise.
    /// </summary>
    public Task<ProjectionAuthoring> MayAuthorAsync(ActingSubject actor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Before the provenance is bound, every request is refused as not connected.
        return _provenance.Registration is { } registration
            && actor.Kind == ActingSubjectKind.Person && string.Equals(actor.SubjectId, _provenance.SubjectId, StringComparison.Ordinal)
            ? _gate.MayAuthorAsync(registration, _provenance, actor, cancellationToken)
            : Task.FromResult(ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotConnected));
    }
}
