using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Server.Security;
using Ixrovik.Users;

namespace Ixrovik.Server.Content;

/// <summary>
/// One request's content reads: the request view opened for its subject, and the access answers
/// taken against that same view. Disposing it releases the view and the projections it holds.
/// </summary>
internal sealed class RequestContentReadOperation : IAsyncDisposable
{
	private readonly RequestContentView _view;

	private RequestContentReadOperation(RequestContentView view, ActingSubject actor, IContentStores stores, ContentSubject? subject)
	{
		_view = view;
		Subject = actor;
		Stores = stores;
		Access = new RequestContentAccess(view, actor, stores, subject);
	}

	/// <summary>The subject the view was opened for.</summary>
	public ActingSubject Subject { get; }

	public IContentStores Stores { get; }

	public RequestContentAccess Access { get; }

	public IReadOnlyList<ContentStoreRegistration> Registrations => _view.Registrations;

	/// <summary>The view's registration of the exact store; null when the view holds none.</summary>
	public ContentStoreRegistration? FindRegistration(string? storeId) => _view.Find(storeId);

	/// <summary>The registration this operation holds for the store, projected or passed through.</summary>
	public ContentStoreRegistration? HeldRegistration(string storeId) => _view.Find(storeId);

	/// <summary>Opens the operation for the ambient acting subject.</summary>
	public static ValueTask<RequestContentReadOperation> OpenAsync(
		IRequestContentViewFactory views,
		IActingSubjectAccessor subjects,
		IContentStores stores,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(subjects);
		return OpenAsync(views, subjects.Current, stores, null, cancellationToken);
	}

	/// <summary>
	/// Opens the operation for <paramref name="actor"/>; <paramref name="subject"/> is the native
	/// subject the access answers are captured for, when the caller has described one.
	/// </summary>
	public static async ValueTask<RequestContentReadOperation> OpenAsync(
		IRequestContentViewFactory views,
		ActingSubject actor,
		IContentStores stores,
		ContentSubject? subject,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(views);
		ArgumentNullException.ThrowIfNull(actor);
		ArgumentNullException.ThrowIfNull(stores);
		var view = await views.OpenAsync(actor, cancellationToken).ConfigureAwait(false);
		try
		{
			return new RequestContentReadOperation(view, actor, stores, subject);
		}
		catch
		{
			await view.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	public ValueTask DisposeAsync() => _view.DisposeAsync();
}
