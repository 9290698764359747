#nullable enable

using System.Diagnostics;

namespace Ixrovik.Services;

/// <summary>
/// Instance-scoped, re-entrant admission gate for agent operations. Each new outermost call acquires
/// one slot from a dynamically sized semaphore; nested calls in the same async context pass straight
/// through. The limit is re-read before each acquisition, so a change applies to the next operation.
/// </summary>
public sealed class AgentOperationGate
{
	private const int LimitUninitialized = -1;

	/// <summary>Upper bound on one slot wait.</summary>
	private static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromMinutes(10);

	/// <summary>Waiting for a slot longer than this logs a warning.</summary>
	private static readonly TimeSpan WaitWarnThreshold = TimeSpan.FromSeconds(5);

	private readonly Func<int> _limitProvider;
	private readonly ITraceLog _traceLog;
	private readonly TimeSpan _waitTimeout;
	private readonly object _refreshLock = new();
	private readonly AsyncLocal<Slot?> _currentSlot = new();

	/// <summary>Semaphore sized to the current limit, or <c>null</c> while the gate is unlimited.</summary>
	private SemaphoreSlim? _semaphore;
	/// <summary>Last seen limit, or <see cref="LimitUninitialized"/> before the first read.</summary>
	private int _cachedLimit = LimitUninitialized;
	private int _activeCount;
	private int _waitingCount;

	public AgentOperationGate(Func<int> limitProvider, ITraceLog traceLog, TimeSpan? waitTimeout = null)
	{
		_limitProvider = limitProvider ?? throw new ArgumentNullException(nameof(limitProvider));
		_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
		_waitTimeout = waitTimeout ?? DefaultWaitTimeout;
	}

	/// <summary>The limit currently applied by the gate; 0 means unlimited.</summary>
	public int CurrentLimit
	{
		get
		{
			var limit = Volatile.Read(ref _cachedLimit);
			return limit == LimitUninitialized ? 0 : limit;
		}
	}

	/// <summary>Agent operations currently holding a slot.</summary>
	public int ActiveCount => Volatile.Read(ref _activeCount);

	/// <summary>Agent operations currently waiting for a slot.</summary>
	public int WaitingCount => Volatile.Read(ref _waitingCount);

	/// <summary>
	/// Waits for a slot unless the current async context already holds one. The returned value is
	/// disposed when the operation ends; disposing it for a nested or failed acquisition is a no-op.
	/// </summary>
	public Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
	{
		// Only a live slot counts; once the outer operation disposed its slot, a later call in the
		// same context must acquire again.
		if (_currentSlot.Value is { IsReleased: false })
		{
			// An outer operation in this async context already holds the slot: pass straight through.
			return Task.FromResult<IDisposable>(NoOpSlot.Instance);
		}

		// The limit is read on every outermost acquisition, so the provider is called once per
		// operation and should be cheap.
		RefreshLimitIfChanged();

		// The semaphore is captured once and handed to the slot, so release always goes back to
		// the semaphore the permit came from, even after a swap.
		var semaphore = Volatile.Read(ref _semaphore);
		var slot = new Slot(this, semaphore);

		// Publish the slot before waiting so that nested work in this async context sees it.
		_currentSlot.Value = slot;

		if (semaphore is null)
		{
			// Gate is unlimited: admission is immediate.
			slot.MarkAcquired();
			return Task.FromResult<IDisposable>(slot);
		}

		// A slot published above but never acquired is marked failed on timeout or cancel, which
		// clears it for the nested check.
		return AcquireSlowAsync(slot, semaphore, cancellationToken);
	}

	private async Task<IDisposable> AcquireSlowAsync(Slot slot, SemaphoreSlim semaphore, CancellationToken cancellationToken)
	{
		Interlocked.Increment(ref _waitingCount);
		var stopwatch = Stopwatch.StartNew();

		try
		{
			bool acquired;
			try
			{
				// WaitAsync returns false on timeout and throws on cancellation; both paths mark
				// the slot failed so disposing it releases nothing.
				acquired = await semaphore.WaitAsync(_waitTimeout, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				slot.MarkFailed();
				throw;
			}

			if (!acquired)
			{
				slot.MarkFailed();
				var message = $"Timed out after {(int)_waitTimeout.TotalSeconds}s waiting for an agent operation slot " +
					$"(limit: {CurrentLimit}, active: {ActiveCount}, waiting: {WaitingCount}).";
				_traceLog.Warn<AgentOperationGate>(message);
				throw new TimeoutException(message);
			}
		}
		finally
		{
			// The waiting counter is decremented on every exit, including timeout and
			// cancellation, so WaitingCount never drifts upward.
			Interlocked.Decrement(ref _waitingCount);
		}

		// Waits over five seconds log a warning; shorter nonzero waits log at debug, and an
		// instant acquire logs nothing.
		if (stopwatch.Elapsed > WaitWarnThreshold)
			_traceLog.Warn<AgentOperationGate>($"Agent operation waited {stopwatch.Elapsed.TotalSeconds:F1}s for a slot (limit: {CurrentLimit}).");
		else if (stopwatch.ElapsedMilliseconds > 0)
			_traceLog.Debug<AgentOperationGate>($"Agent operation waited {stopwatch.ElapsedMilliseconds}ms for a slot (limit: {CurrentLimit}).");

		slot.MarkAcquired();
		return slot;
	}

	/// <summary>
	/// Swaps in a fresh semaphore when the configured limit changes, so the new value applies to the
	/// next acquisition. Permits already granted on the old semaphore keep running to completion, while
	/// new acquisitions queue against the new capacity. The decision and the swap happen under one short
	/// lock so the limit and the semaphore always describe the same generation.
	/// </summary>
	private void RefreshLimitIfChanged()
	{
		var limit = NormalizeLimit(_limitProvider());
		// Fast path without the lock; the lock is taken only when the limit seems to have changed.
		if (limit == Volatile.Read(ref _cachedLimit))
			return;

		lock (_refreshLock)
		{
			var before = _cachedLimit;
			if (limit == before)
				return; // another thread already refreshed

			// Old semaphore (if any) is left to the GC once its in-flight permits are released.
			_semaphore = limit > 0 ? new SemaphoreSlim(limit, limit) : null;
			_cachedLimit = limit;

			// The first read from the uninitialized state is not a change and is not logged.
			if (before != LimitUninitialized)
				_traceLog.Info<AgentOperationGate>($"Agent operation concurrency limit changed from {before} to {limit} (0 = unlimited).");
		}
	}

	/// <summary>
	/// Negative limits are treated as 0, i.e. unlimited.
	/// </summary>
	private static int NormalizeLimit(int limit) => limit < 0 ? 0 : limit;

	/// <summary>
	/// A held admission slot. Disposing releases the permit exactly once, even when the release comes
	/// from a different async context than the acquisition.
	/// </summary>
	private sealed class Slot : IDisposable
	{
		private const int StatePending = 0;
		private const int StateAcquired = 1;
		private const int StateReleased = 2;

		private readonly AgentOperationGate _gate;
		private readonly SemaphoreSlim? _semaphore;
		private int _state = StatePending;

		public Slot(AgentOperationGate gate, SemaphoreSlim? semaphore)
		{
			_gate = gate;
			_semaphore = semaphore;
		}

		public bool IsReleased => Volatile.Read(ref _state) == StateReleased;

		public void MarkAcquired()
		{
			// Only the pending-to-acquired transition counts as active, so a second call cannot
			// double-count.
			if (Interlocked.CompareExchange(ref _state, StateAcquired, StatePending) == StatePending)
				Interlocked.Increment(ref _gate._activeCount);
		}

		public void MarkFailed()
		{
			// Wait failed: a pending slot holds no permit, so it is simply marked released.
			Interlocked.CompareExchange(ref _state, StateReleased, StatePending);
		}

		public void Dispose()
		{
			// Exchange makes release happen once; disposing a pending or failed slot only marks it
			// released.
			if (Interlocked.Exchange(ref _state, StateReleased) != StateAcquired)
				return;

			Interlocked.Decrement(ref _gate._activeCount);
			_semaphore?.Release();
		}
	}

	/// <summary>Singleton returned for nested acquisitions, which hold no permit.</summary>
	private sealed class NoOpSlot : IDisposable
	{
		public static readonly NoOpSlot Instance = new();

		private NoOpSlot()
		{
		}

		public void Dispose()
		{
		}
	}
}
