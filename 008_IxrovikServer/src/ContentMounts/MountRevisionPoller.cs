/*
 * Runs one background loop that, on each timer tick, reconciles every registry's mounts in turn.
 * Each follower pairs a worker name and its revision tables with a reconcile delegate. An optional
 * gate decides per tick whether a follower may run and classifies its failures. A failure in one
 * follower never stops the loop: the next follower still runs and the failed one is retried on the
 * next tick.
 */
using Microsoft.Extensions.Hosting;
using Ixrovik.Services;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// The revision poller for every CMS: on each tick it lets each registry reconcile its mounts.
/// Each follower is gated on its own revision tables.
/// </summary>
public sealed class MountRevisionPoller : BackgroundService
{
    private readonly IReadOnlyList<Follower> _followers;
    private readonly DatabaseBackedBackgroundWorkGate? _gate;
    private readonly TimeSpan _interval;

    private sealed record Follower(string WorkerName, string[] Tables,
        Func<CancellationToken, Task> Reconcile);

    /// <summary>
    /// Builds one follower per registry and copies its revision tables into an array at
    /// construction.
    /// </summary>
    public MountRevisionPoller(IEnumerable<IMountOwnerRegistry> registries,
        DatabaseBackedBackgroundWorkGate? gate = null, TimeSpan? interval = null)
        : this([.. registries.Select(registry
            => new Follower(registry.CmsName + " mount revision poller",
                [.. registry.RevisionTables], registry.ReconcileAsync))], gate, interval) { }

    internal MountRevisionPoller(string workerName, IReadOnlyList<string> tables,
        Func<CancellationToken, Task> reconcile, DatabaseBackedBackgroundWorkGate? gate = null,
        TimeSpan? interval = null)
        : this([new Follower(workerName, [.. tables],
            reconcile ?? throw new ArgumentNullException(nameof(reconcile)))], gate, interval) { }

    private MountRevisionPoller(IReadOnlyList<Follower> followers,
        DatabaseBackedBackgroundWorkGate? gate, TimeSpan? interval)
    {
        _followers = followers;
        _gate = gate;
        // Without an interval, ticks fire every five seconds.
        _interval = interval ?? TimeSpan.FromSeconds(5);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no registries there is nothing to poll, so the worker ends at once.
        if (_followers.Count == 0)
            return;
        using var timer = new PeriodicTimer(_interval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            foreach (var follower in _followers)
            {
                // Without a gate every follower runs on every tick.
                if (_gate is not null && !_gate.CanRun(follower.WorkerName, follower.Tables))
                    continue;
                // Cancellation during shutdown ends the whole worker rather than moving on to the
                // next follower.
                try { await follower.Reconcile(stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    // The gate first gets a chance to treat the error as a setup problem with the
                    // tables; only otherwise is it logged as unexpected.
                    if (_gate?.TryHandleSetupException(follower.WorkerName, exception, follower.Tables) == true)
                        continue;
                    _gate?.LogUnexpectedException(follower.WorkerName, exception);
                }
            }
        }
    }
}
