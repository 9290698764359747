/*
 * Sends periodic heartbeat messages through a caller-supplied callback while a provider request is
 * pending, starting as soon as the monitor is constructed. A background loop waits one interval
 * and then emits a heartbeat carrying the elapsed wait. It stops on the first observed response,
 * on cancellation of the caller's token, or on disposal.
 */
using Ixrovik.Models;

namespace Ixrovik.Agents;

public sealed class AgentProviderRequestHeartbeatMonitor : IAsyncDisposable
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(20);
    public const string DefaultMessage = "Still working on your request. This is taking a little longer than usual.";

    private readonly Func<AgentStreamMessage, Task> _emitHeartbeatAsync;
    private readonly CancellationTokenSource _stopCts;
    private readonly Task _monitorTask;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly DateTime _startedAtUtc;
    /// <summary>
    /// Guards _stopped, so no heartbeat can start after StopHeartbeats has set it.
    /// </summary>
    private readonly object _emissionGate = new();
    private bool _stopped;

    public AgentProviderRequestHeartbeatMonitor(
        Func<AgentStreamMessage, Task> emitHeartbeatAsync,
        TimeSpan? interval = null,
        CancellationToken cancellationToken = default,
        Func<DateTime>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        _emitHeartbeatAsync = emitHeartbeatAsync ?? throw new ArgumentNullException(nameof(emitHeartbeatAsync));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _delayAsync = delayAsync ?? Task.Delay;
        _startedAtUtc = _utcNow();
        _stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loop starts here, so with the default interval the first heartbeat arrives about 20
        // seconds after construction.
        _monitorTask = RunAsync(interval ?? DefaultInterval, _stopCts.Token);
    }

    public void MarkProviderResponseObserved()
    {
        StopHeartbeats();
    }

    public async ValueTask DisposeAsync()
    {
        StopHeartbeats();
        try
        {
            // A delay cut short by the stop throws OperationCanceledException, which is expected
            // and swallowed; other exceptions from the loop still surface here.
            await _monitorTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _stopCts.Dispose();
        }
    }

    private async Task RunAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await _delayAsync(interval, cancellationToken).ConfigureAwait(false);

            var observedAtUtc = _utcNow();
            // For example, a start at 12:00:00.000 and an observation at 12:00:20.400 give 20400,
            // while a clock that moves backwards is clamped to 0.
            var waitedMs = Math.Max(0, (int)Math.Round((observedAtUtc - _startedAtUtc).TotalMilliseconds));
            Task emissionTask;
            lock (_emissionGate)
            {
                if (_stopped || cancellationToken.IsCancellationRequested)
                    break;

                // The emission starts inside the lock so a concurrent stop cannot slip between the
                // check and the call, but it is awaited outside so the lock is never held across
                // an await.
                emissionTask = _emitHeartbeatAsync(new AgentStreamMessage()
                {
                    Type = AgentStreamMessageType.Heartbeat,
                    Timestamp = observedAtUtc,
                    Data = new AgentHeartbeatData()
                    {
                        Message = DefaultMessage,
                        WaitedMs = waitedMs,
                        ProviderRequestStartedAt = _startedAtUtc,
                        ProviderRequestInFlight = true
                    }
                    });
            }

            await emissionTask.ConfigureAwait(false);
        }
    }

    private void StopHeartbeats()
    {
        lock (_emissionGate)
        {
            if (_stopped)
                return;

            _stopped = true;
        }

        // Cancel wakes any pending delay.
        try
        {
            _stopCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
