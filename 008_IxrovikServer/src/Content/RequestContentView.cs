/*
 * Holds one request's fixed set of store registrations, indexed by exact store id, together with
 * the projections the view owns. Registrations and Find answer lookups until DisposeAsync is first
 * called, and after that both throw ObjectDisposedException. Disposal starts once under a lock and
 * later calls share the same task. Owned projections are released in reverse order, and every
 * failure is gathered into one AggregateException.
 */
using System.Linq;
using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

/// <summary>
/// Immutable request-scoped content overlay.  The internal constructor lets
/// a factory retain responsibility for owned projection disposal.
/// </summary>
internal sealed class RequestContentView : IAsyncDisposable
{
	private readonly IReadOnlyList<ContentStoreRegistration> _registrations;
	private readonly IReadOnlyDictionary<string, ContentStoreRegistration> _byStore;
	private readonly IReadOnlyList<RequestContentStoreProjection> _ownedProjections;
	private readonly object _sync = new();
	private Task? _disposeTask;

	internal RequestContentView(
		IReadOnlyList<ContentStoreRegistration> registrations,
		IReadOnlyList<RequestContentStoreProjection> ownedProjections)
	{
		ArgumentNullException.ThrowIfNull(registrations);
		ArgumentNullException.ThrowIfNull(ownedProjections);

		// The input is copied once, so later changes to the caller's list do not reach this view.
		var registrationArray = registrations.ToArray();
		var byStore = new Dictionary<string, ContentStoreRegistration>(StringComparer.Ordinal);
		foreach (var registration in registrationArray)
		{
			if (registration is null)
				throw new ArgumentException("A request content registration cannot be null.", nameof(registrations));
			// Ids are compared ordinally, so "a" and "A" count as different stores, while a second
			// "a" is rejected.
			if (!byStore.TryAdd(registration.Store.Id, registration))
				throw new ArgumentException(
					$"A request content view contains duplicate exact store '{registration.Store.Id}'.",
					nameof(registrations));
		}

		_registrations = Array.AsReadOnly(registrationArray);
		_byStore = byStore;
		_ownedProjections = Array.AsReadOnly(ownedProjections.ToArray());
	}

	public IReadOnlyList<ContentStoreRegistration> Registrations
	{
		get
		{
			ThrowIfDisposingOrDisposed();
			return _registrations;
		}
	}

	/// <summary>A safe lookup for an absent, inactive, or stale exact store.</summary>
	public ContentStoreRegistration? Find(string? storeId)
	{
		ThrowIfDisposingOrDisposed();
		// A null, empty or whitespace id returns null without a dictionary lookup, as does an id
		// with no match.
		return string.IsNullOrWhiteSpace(storeId) || !_byStore.TryGetValue(storeId, out var registration)
			? null
			: registration;
	}

	public ValueTask DisposeAsync()
	{
		// DisposeAndCompleteAsync holds RequestContentDisposalReentrancy.Enter(this) while it
		// releases projections. When Contains reports this view, the call returns a completed task
		// instead of the pending disposal task.
		if (RequestContentDisposalReentrancy.Contains(this))
			return ValueTask.CompletedTask;

		TaskCompletionSource completion;
		Task disposeTask;
		lock (_sync)
		{
			if (_disposeTask is not null)
				return new ValueTask(_disposeTask);

			// Continuations run asynchronously, so callers awaiting disposal do not resume inline
			// on the thread that completes it.
			completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			disposeTask = _disposeTask = completion.Task;
		}

		// The task is not awaited because the outcome is carried by the completion source.
		// DisposeAndCompleteAsync catches every exception and routes it there.
		_ = DisposeAndCompleteAsync(completion);
		return new ValueTask(disposeTask);
	}

	private async Task DisposeAndCompleteAsync(TaskCompletionSource completion)
	{
		using var reentrancy = RequestContentDisposalReentrancy.Enter(this);
		try
		{
			var errors = new List<Exception>();
			// Release runs in reverse order. With three projections the indexes are 2, 1, 0. A
			// failing projection does not stop the rest from being released.
			for (var index = _ownedProjections.Count - 1; index >= 0; index--)
			{
				try
				{
					await _ownedProjections[index].DisposeAsync().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					errors.Add(ex);
				}
			}

			if (errors.Count > 0)
			{
				completion.TrySetException(new AggregateException(
					"One or more request content projections could not be released.",
					errors));
				return;
			}

			completion.TrySetResult();
		}
		catch (Exception ex)
		{
			completion.TrySetException(ex);
		}
	}

	private void ThrowIfDisposingOrDisposed()
	{
		// The check takes the same lock that DisposeAsync uses when it sets the task, so a
		// disposal started on another thread is seen.
		lock (_sync)
		{
			if (_disposeTask is not null)
				throw new ObjectDisposedException(nameof(RequestContentView));
		}
	}
}
