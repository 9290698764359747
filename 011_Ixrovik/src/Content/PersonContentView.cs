using System;
using System.Threading.Tasks;

using Ixrovik.Content.Contracts;

namespace Ixrovik.Content;

/// <summary>
/// The request-scoped, read-only person surface: the read faces of each store (<see cref="FacesOf"/>)
/// plus the acting <see cref="Person"/>.
/// </summary>
public abstract class PersonContentView : IAsyncDisposable
{
	/// <summary>The read faces of one store.</summary>
	public abstract PersonStoreFaces FacesOf(string storeId);

	/// <summary>The person the content decides by.</summary>
	public abstract ActingSubject Person { get; }

	/// <summary>
	/// Disposal ends the request-scoped view; derived views decide what they release.
	/// </summary>
	public abstract ValueTask DisposeAsync();
}
