/*
 * Opens a RequestContentView from a snapshot of the global catalog, either anonymously or for an
 * acting subject. Each registration is offered to the projectors, and at most one may claim it. An
 * unclaimed registration is kept unless RequestProjections.ReadsAsPerson matches it. A claimed
 * registration is replaced by its projection's registration, which must keep the same store id, or
 * is dropped when that registration is null. If opening fails, the projections created so far are
 * disposed in reverse order, cleanup failures are attached to the original exception, and the
 * original exception is rethrown.
 */
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

/// <summary>
/// Opens request-local views over the existing global catalog snapshot.
/// Projection disposal reverses construction order.
/// </summary>
internal sealed class RequestContentViewFactory : IRequestContentViewFactory
{
	internal const string CleanupErrorsDataKey = "Ixrovik.RequestContentView.CleanupErrors";

	private readonly IContentStoreRegistry _catalog;
	private readonly IReadOnlyList<IRequestContentStoreProjector> _projectors;

	public RequestContentViewFactory(
		IContentStoreRegistry catalog,
		IEnumerable<IRequestContentStoreProjector>? projectors = null)
	{
		_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
		// A null projector sequence is treated as empty, while a null element inside the sequence
		// is rejected.
		var projectorArray = (projectors ?? Array.Empty<IRequestContentStoreProjector>()).ToArray();
		if (projectorArray.Any(projector => projector is null))
			throw new ArgumentException("A request content projector cannot be null.", nameof(projectors));
		_projectors = Array.AsReadOnly(projectorArray);
	}

	public ValueTask<RequestContentView> OpenAsync(CancellationToken cancellationToken = default) =>
		OpenCoreAsync(null, cancellationToken);

	public ValueTask<RequestContentView> OpenAsync(ActingSubject actor, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(actor);
		// A fresh ActingSubject is built from the caller's Kind, SubjectId and UserName, so
		// projection receives a copy.
		return OpenCoreAsync(new ActingSubject(actor.Kind, actor.SubjectId, actor.UserName), cancellationToken);
	}

	private async ValueTask<RequestContentView> OpenCoreAsync(ActingSubject? actor, CancellationToken cancellationToken)
	{
		var owned = new List<RequestContentStoreProjection>();
		try
		{
			var snapshot = SnapshotRegistrations(cancellationToken);
			var selected = new List<ContentStoreRegistration>(snapshot.Count);
			foreach (var registration in snapshot)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Taking two projectors is enough to detect a conflict without asking every
				// remaining projector.
				var claimants = _projectors
					.Where(projector => projector.CanProject(registration))
					.Take(2)
					.ToArray();
				if (claimants.Length > 1)
					throw new InvalidOperationException(
						$"More than one request content projector claimed exact store '{registration.Store.Id}'.");

				if (claimants.Length == 0)
				{
					// A store nobody claims that ReadsAsPerson matches is left out of the view
					// entirely.
					if (!RequestProjections.ReadsAsPerson(registration))
						selected.Add(registration);
					continue;
				}

				// A null projection throws before anything is added to owned, so there is nothing
				// extra to dispose.
				var projection = await (actor is null
						? claimants[0].ProjectAsync(registration, cancellationToken)
						: claimants[0].ProjectAsync(registration, actor, cancellationToken))
					.ConfigureAwait(false)
					?? throw new InvalidOperationException(
						$"The request content projector for exact store '{registration.Store.Id}' returned no projection.");
				// The projection is recorded before the cancellation check, so a cancellation
				// arriving after projection still releases it.
				owned.Add(projection);
				cancellationToken.ThrowIfCancellationRequested();

				var projected = projection.Registration;
				// A null registration hides the store from the view, but the projection stays
				// owned and is disposed with the view.
				if (projected is null)
					continue;
				if (!string.Equals(projected.Store.Id, registration.Store.Id, StringComparison.Ordinal))
					throw new InvalidOperationException(
						$"The request content projector for exact store '{registration.Store.Id}' returned store '{projected.Store.Id}'.");
				selected.Add(projected);
			}

			cancellationToken.ThrowIfCancellationRequested();
			return new RequestContentView(
				Array.AsReadOnly(selected.ToArray()),
				Array.AsReadOnly(owned.ToArray()));
		}
		catch (Exception ex)
		{
			await ReleaseAfterFailureAsync(owned, ex).ConfigureAwait(false);
			throw;
		}
	}

	private IReadOnlyList<ContentStoreRegistration> SnapshotRegistrations(CancellationToken cancellationToken)
	{
		// The store list is captured once, and each id is looked up again through Find. A missing
		// or mismatched result means the catalog changed during capture.
		var stores = _catalog.Stores.ToArray();
		var registrations = new List<ContentStoreRegistration>(stores.Length);
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var store in stores)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!seen.Add(store.Id))
				throw new InvalidOperationException(
					$"The global content catalog exposed exact store '{store.Id}' more than once.");

			var registration = _catalog.Find(store.Id);
			if (registration is null || !string.Equals(registration.Store.Id, store.Id, StringComparison.Ordinal))
				throw new InvalidOperationException(
					$"The global content registration for exact store '{store.Id}' changed while the request view was captured.");
			registrations.Add(registration);
		}

		return Array.AsReadOnly(registrations.ToArray());
	}

	private static async ValueTask ReleaseAfterFailureAsync(
		IReadOnlyList<RequestContentStoreProjection> owned,
		Exception primary)
	{
		var cleanupErrors = new List<Exception>();
		for (var index = owned.Count - 1; index >= 0; index--)
		{
			try
			{
				await owned[index].DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				cleanupErrors.Add(ex);
			}
		}

		if (cleanupErrors.Count > 0)
			primary.Data[CleanupErrorsDataKey] = new AggregateException(cleanupErrors);
	}
}
