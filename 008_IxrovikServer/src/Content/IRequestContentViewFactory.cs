using Ixrovik.Content;

namespace Ixrovik.Server.Content;

/// <summary>Opens a request-local view over the global content catalogue.</summary>
internal interface IRequestContentViewFactory
{
	/// <summary>A view for the ambient subject.</summary>
	ValueTask<RequestContentView> OpenAsync(CancellationToken cancellationToken = default);

	/// <summary>A view projected for <paramref name="actor"/>.</summary>
	ValueTask<RequestContentView> OpenAsync(ActingSubject actor, CancellationToken cancellationToken = default);
}
