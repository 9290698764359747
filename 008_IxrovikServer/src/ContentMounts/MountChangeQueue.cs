namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Runs changes one after another. A caller waits for its change's turn only up to a set
/// time; a change it stops waiting for still runs when its turn comes.
/// </summary>
internal sealed class MountChangeQueue
{
    private readonly TimeSpan _wait;
    private readonly Action<Exception> _lateFailure;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _turn = new(1, 1);

    // The change waiting for its turn; cleared once it has its turn.
    private Change? _waiting;

    internal MountChangeQueue(TimeSpan wait, Action<Exception> lateFailure)
    {
        _wait = wait;
        _lateFailure = lateFailure
            ?? throw new ArgumentNullException(nameof(lateFailure));
    }

    /// <summary>True while a change is waiting for its turn or running.</summary>
    internal bool IsBusy
    {
        get
        {
            lock (_sync)
            {
                // A turn count of zero means a change holds the turn and is running.
                return _waiting != null || _turn.CurrentCount == 0;
            }
        }
    }

    /// <summary>
    /// Runs the change when its turn comes within the wait time — true, it has run — or
    /// stops waiting and returns false, leaving the change to run when its turn comes.
    /// </summary>
    internal async Task<bool> RunAsync(Func<Task> change, CancellationToken cancellationToken)
    {
        var task = TakeTurnAsync(change);
        var waiting = new Change(task);

        lock (_sync)
        {
            _waiting = waiting;
        }

        // The change runs to completion even when nobody waits for it any more, so a
        // failure it ends with is passed on rather than left unobserved.
        if (Interlocked.Exchange(ref waiting.LateFailureWatched, 1) == 0)
        {
            // This is attached before the wait so that a change that fails after its caller has
            // stopped waiting still reaches the late-failure callback with its base exception.
            task.ContinueWith(
                failed => LateFailure(failed),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.RunContinuationsAsynchronously,
                TaskScheduler.Default);
        }

        // Cancellation ends the wait, not the change.
        try
        {
            // The wait ends on timeout or cancellation, but the change keeps its place and still
            // runs; a cancellation surfaces to the caller as OperationCanceledException, while a
            // timeout returns false.
            await task.WaitAsync(_wait, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private async Task TakeTurnAsync(Func<Task> change)
    {
        // This hands control back to RunAsync before waiting for the turn, so the change never
        // starts inside the caller's call.
        await Task.Yield();

        try
        {
            await _turn.WaitAsync().ConfigureAwait(false);
        }
        finally
        {
            // This is cleared in a finally so that IsBusy stops counting the change as waiting
            // even if taking the turn throws.
            lock (_sync)
            {
                _waiting = null;
            }
        }

        try
        {
            await change().ConfigureAwait(false);
        }
        finally
        {
            // The turn is released even when the change throws, so one failed change does not
            // block every later one.
            _turn.Release();
        }
    }

    private void LateFailure(Task failed)
    {
        _lateFailure(failed.Exception.GetBaseException());
    }

    private sealed class Change(Task task)
    {
        public Task Task { get; } = task;
        public int LateFailureWatched;
    }
}
