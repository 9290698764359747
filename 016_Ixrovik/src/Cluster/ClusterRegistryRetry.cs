using System;
using System.Threading;

namespace Ixrovik.Cluster;

/// <summary>
/// Bounded capped-exponential-backoff retry for the cluster routing registry's SQL operations.
/// </summary>
/// <remarks>
/// Only SQL Server deadlock victimization (error 1205) is retried, with capped exponential
/// backoff plus jitter; any other error is rethrown at once.
/// </remarks>
public static class ClusterRegistryRetry
{
    /// <summary>SQL Server error number for a chosen deadlock victim.</summary>
    public const int DeadlockVictimErrorNumber = 1205;

    /// <summary>Default total attempts (1 initial + 3 retries).</summary>
    public const int DefaultAttempts = 4;

    /// <summary>
    /// Doubling from 25 ms reaches the 400 ms cap after four doublings (25, 50, 100, 200, 400).
    /// </summary>
    private const int BaseBackoffMilliseconds = 25;
    private const int MaximumBackoffMilliseconds = 400;

    /// <summary>
    /// One Random per thread, because Random is not thread-safe and Execute may run on many threads
    /// at once.
    /// </summary>
    [ThreadStatic]
    private static Random? _jitter;

    /// <summary><c>true</c> if the exception (or any inner exception) is a SQL Server deadlock-victim (1205).</summary>
    public static bool IsDeadlockVictim(Exception? exception)
    {
        // Walks the InnerException chain, since a deadlock is often wrapped by data-layer
        // exceptions.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.Data.Common.DbException)
            {
                // Read the provider's Number property by reflection so no provider-specific reference is needed.
                var number = current.GetType().GetProperty("Number")?.GetValue(current);
                // Providers without an int Number property give null or another type here and
                // count as not deadlocked.
                if (number is int n && n == DeadlockVictimErrorNumber)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Capped exponential backoff (no jitter) for <paramref name="attempt"/> (1-based):
    /// 0 ms for zero or less, then 25, 50, 100, 200, 400, 400 ... (capped).
    /// </summary>
    public static int BackoffMilliseconds(int attempt)
    {
        if (attempt <= 0)
        {
            return 0;
        }

        var delay = BaseBackoffMilliseconds;
        // The loop stops once the cap is reached, so large attempt values cannot overflow the int.
        // For example, attempt 3 gives 25 doubled twice = 100.
        for (var i = 1; i < attempt && delay < MaximumBackoffMilliseconds; i++)
        {
            delay *= 2;
        }

        return delay > MaximumBackoffMilliseconds ? MaximumBackoffMilliseconds : delay;
    }

    /// <summary>Runs a registry operation, retrying (capped exponential backoff + jitter) on deadlock-victim.</summary>
    public static void Execute(Action operation, int attempts = DefaultAttempts, Action<int>? wait = null)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        // Wraps the void action so both overloads share a single retry loop.
        Execute<object?>(
            delegate
            {
                operation();
                return null;
            },
            attempts,
            wait);
    }

    /// <summary>
    /// Runs a registry operation, retrying (capped exponential backoff + jitter) on deadlock-victim and
    /// returning the result; rethrows any other error, and the deadlock once <paramref name="attempts"/> are exhausted.
    /// </summary>
    /// <remarks>
    /// <paramref name="wait"/>, when supplied, replaces the actual sleep. It takes the millisecond
    /// backoff, without jitter, that would have been waited.
    /// </remarks>
    public static T Execute<T>(Func<T> operation, int attempts = DefaultAttempts, Action<int>? wait = null)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        // Attempts below 1 still run the operation once.
        var total = attempts < 1 ? 1 : attempts;
        // The loop ends only by returning or by an exception the filter rejects: a non-deadlock
        // error, or the last attempt.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return operation();
            }
            catch (Exception ex) when (attempt < total && IsDeadlockVictim(ex))
            {
                // Attempt 1 waits 25 ms, so with the default of 4 attempts the waits are 25, 50
                // and 100 ms.
                var waitMilliseconds = BackoffMilliseconds(attempt);
                if (wait is not null)
                {
                    wait(waitMilliseconds);
                }
                else
                {
                    // Backoff plus a little jitter (0..backoff) so colliding writers don't retry in lockstep.
                    Thread.Sleep(waitMilliseconds + Jitter(waitMilliseconds));
                }
            }
        }
    }

    private static int Jitter(int backoff)
    {
        if (backoff <= 0)
        {
            return 0;
        }

        // The seed mixes TickCount with the thread id so threads created together still get
        // different sequences.
        var random = _jitter ?? (_jitter = new Random(Environment.TickCount ^ Thread.CurrentThread.ManagedThreadId));
        // The upper bound is exclusive, so jitter ranges from 0 to backoff-1 and the total sleep
        // is below twice the backoff.
        return random.Next(0, backoff);
    }
}
