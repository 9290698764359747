using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

/// <summary>
/// What a projector hands a request view for one store: the registration the request reads
/// instead of the catalogue's, or none when the store is left out of the view, and what the
/// request must release when the view ends.
/// </summary>
public sealed class RequestContentStoreProjection : IAsyncDisposable
{
	private static readonly RequestContentStoreProjection Omitted = new(null, null);

	private IAsyncDisposable? _lifetime;

	private RequestContentStoreProjection(ContentStoreRegistration? registration, IAsyncDisposable? lifetime)
	{
		Registration = registration;
		_lifetime = lifetime;
	}

	/// <summary>The projected registration; null when the store is left out of the view.</summary>
	public ContentStoreRegistration? Registration { get; }

	/// <summary>The store is left out of the request's view; nothing is held.</summary>
	public static RequestContentStoreProjection Omit() => Omitted;

	/// <summary>The request reads <paramref name="registration"/> and releases <paramref name="lifetime"/> when its view ends.</summary>
	public static RequestContentStoreProjection Include(ContentStoreRegistration registration, IAsyncDisposable? lifetime = null)
		=> new(registration ?? throw new ArgumentNullException(nameof(registration)), lifetime);

	/// <summary>Releases the held lifetime once.</summary>
	public ValueTask DisposeAsync()
		=> Interlocked.Exchange(ref _lifetime, null)?.DisposeAsync() ?? ValueTask.CompletedTask;
}
