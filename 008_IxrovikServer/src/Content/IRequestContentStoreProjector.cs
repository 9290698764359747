using Ixrovik.Content;
using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

/// <summary>
/// Replaces one catalogue store with the request's own projection of it, for the request's
/// subject; each exact store is claimed by at most one projector.
/// </summary>
public interface IRequestContentStoreProjector
{
	bool CanProject(ContentStoreRegistration registration);

	/// <summary>Projects for the ambient subject.</summary>
	ValueTask<RequestContentStoreProjection> ProjectAsync(ContentStoreRegistration registration, CancellationToken cancellationToken = default);

	ValueTask<RequestContentStoreProjection> ProjectAsync(ContentStoreRegistration registration, ActingSubject actor, CancellationToken cancellationToken = default);
}
