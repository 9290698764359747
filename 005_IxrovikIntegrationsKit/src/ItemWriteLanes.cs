using System.Collections.Concurrent;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Serialises the writes landing on one item, across the keys of one store: the writes are awaited inside their lane, so
/// the next write on a key is only dispatched once the previous one has resolved, and barring a key marks it without
/// keeping any other key waiting (D007 §5: a write is in flight on an item — or its readback is
/// owed — from the moment it is dispatched until its outcome resolves, and writes on one item land one at a time).
/// </summary>
public sealed class ItemWriteLanes<TKey>
{
    /// <summary>
    /// Lane states are never removed, so a barred key stays barred for the life of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, ItemWriteLaneState> _lanes;

    /// <param name="comparer">how the keys compare: the spellings an addressing scheme distinguishes.</param>
    public ItemWriteLanes(IEqualityComparer<TKey>? comparer = null)
        => _lanes = new(comparer ?? EqualityComparer<TKey>.Default);

    /// <summary>whether any write has been dispatched on any key and not yet resolved: the window was entered but not yet
    /// left, which is what keeps a push announcement back until every landed write has answered and been echoed.</summary>
    public bool HasWriteInFlight => _lanes.Values.Any(lane => lane.Reservations > 0);

    /// <summary>
    /// Reserves the lane on <paramref name="item"/> for the whole write, in keyed arrival order: reservations are taken and
    /// held in the order their callers ask, and the next one takes the lane only once its predecessor's reservation has been
    /// released, so no later writer can be dispatched before an earlier one. The reservation is the caller's: every dispatch
    /// path releases it, whatever the write's outcome (this type only serialises).
    /// </summary>
    public async Task<ItemWriteLane> EnterAsync(TKey item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The reservation is taken synchronously before any await, which is what fixes the arrival
        // order: a caller that calls first is always queued first.
        var (within, held) = _lanes.GetOrAdd(item, _ => new ItemWriteLaneState()).Reserve();
        await within.ConfigureAwait(false);
        // Cancellation is checked only after the predecessor resolves; the reservation is still
        // released so a cancelled waiter never blocks writers queued behind it.
        if (cancellationToken.IsCancellationRequested)
        {
            held.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }
        return held;
    }

    /// <summary>bars <paramref name="item"/>'s lane: <paramref name="item"/> is known to have changed other than by this process.</summary>
    public void Bar(TKey item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Barring creates the lane when none exists, so an item can be barred before any write has
        // ever entered it.
        _lanes.GetOrAdd(item, _ => new ItemWriteLaneState()).Bar();
    }

    /// <summary>whether <paramref name="item"/>'s lane is barred: <paramref name="item"/> is known to have changed other than by this process.</summary>
    public bool IsBarred(TKey item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return _lanes.TryGetValue(item, out var lane) && lane.IsBarred;
    }
}

/// <summary>one item's write lane, held for the duration of one write and released on <see cref="Dispose"/>.</summary>
public sealed class ItemWriteLane : IDisposable
{
    private readonly ItemWriteLaneState _state;
    private TaskCompletionSource? _complete;

    internal ItemWriteLane(ItemWriteLaneState state, TaskCompletionSource complete)
    {
        _state = state;
        _complete = complete;
    }

    /// <summary>whether the lane's item is known to have changed other than by this process (D007 §3, §5).</summary>
    public bool IsBarred => _state.IsBarred;

    /// <summary>bars the item's lane: the item is known to have changed other than by this process.</summary>
    public void Bar() => _state.Bar();

    /// <summary>releases the lane: the next write queued on the item may be dispatched.</summary>
    public void Dispose()
    {
        // The exchange makes Dispose idempotent: a second Dispose finds null and cannot release a
        // successor twice or drive the count below its true value.
        var complete = Interlocked.Exchange(ref _complete, null);
        if (complete is not null)
            _state.Release(complete);
    }
}

/// <summary>
/// One item's write lane: a sequencer the writes queue on, and a bar an external change raises. Acquiring the lane joins
/// the tail of the queue and hands the caller its predecessor as the point it must reach; releasing releases the next
/// write.
/// </summary>
internal sealed class ItemWriteLaneState
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;
    private int _reservations;
    private bool _barred;

    /// <summary>the number of writes reserved under the lane and not yet released: dispatched, or on their way to dispatch,
    /// and not yet resolved: the window in which a write is in flight on the item (D007 §5).</summary>
    internal int Reservations
    {
        get { lock (_gate) return _reservations; }
    }

    /// <summary>whether the item is known to have changed other than by this process.</summary>
    internal bool IsBarred
    {
        get { lock (_gate) return _barred; }
    }

    /// <summary>bars the item: it is known to have changed other than by this process.</summary>
    internal void Bar()
    {
        lock (_gate) _barred = true;
    }

    /// <summary>joins the queue: the returned task is the point at which the caller may dispatch, and the returned lane is
    /// how it releases. Reservations are taken in call order, so the dispatch points are kept in that order too.</summary>
    internal (Task Within, ItemWriteLane Held) Reserve()
    {
        lock (_gate)
        {
            // Continuations run asynchronously so SetResult in Release does not run the next
            // writer inline on the releasing thread, and never inside the lock.
            var complete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each reservation waits on the previous tail and becomes the new tail, forming a
            // chain: three callers A, B, C wait on completed, A's task, B's task.
            var within = _tail;
            _tail = complete.Task;
            _reservations++;
            return (within, new(this, complete));
        }
    }

    /// <summary>releases the reservation of one write: its successor's dispatch point is reached.</summary>
    internal void Release(TaskCompletionSource complete)
    {
        // The count drops before the successor is released, so HasWriteInFlight never counts a
        // write that has already resolved while its successor starts.
        lock (_gate) _reservations--;
        complete.SetResult();
    }
}
