/*
 * Sends periodic heartbeat stream messages while a provider request is in flight, until a response
 * is marked as observed. The constructor records the start time and launches the loop at once, and
 * every interval the loop emits a Heartbeat message with the time waited so far.
 * MarkProviderResponseObserved or DisposeAsync cancels the loop. DisposeAsync then waits for the
 * loop to end and disposes the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Agents
{
    public sealed class AgentProviderRequestHeartbeatMonitor : IAsyncDisposable
    {
        public const string DefaultMessage = "Still working on your request. This is taking a little longer than usual.";
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(20);

        private readonly Func<AgentStreamMessage, Task> _emitHeartbeatAsync;
        private readonly CancellationTokenSource _stopCts;
        private readonly Task _monitorTask;
        private readonly Func<DateTime> _utcNow;
        private readonly DateTime _startedAtUtc;
        private int _stopped;

        public AgentProviderRequestHeartbeatMonitor(
            Func<AgentStreamMessage, Task> emitHeartbeatAsync,
            TimeSpan? interval = null,
            CancellationToken cancellationToken = default,
            Func<DateTime> utcNow = null)
        {
            _emitHeartbeatAsync = emitHeartbeatAsync ?? throw new ArgumentNullException(nameof(emitHeartbeatAsync));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _startedAtUtc = _utcNow();
            // Linked so that cancelling the caller's token also stops heartbeats, while cancelling
            // this source leaves the caller's token untouched.
            _stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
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
                // Cancellation makes Task.Delay throw OperationCanceledException, which is
                // swallowed here. An exception thrown by the emit callback ends the loop and
                // surfaces from this await instead.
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
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                // Covers a stop that lands just as the delay completes normally.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var now = _utcNow();
                // Measured from construction, not from the last beat, so with the default
                // 20-second interval the third beat reports about 60000 ms. Math.Max keeps a clock
                // that moved backwards from giving a negative value.
                var waitedMs = Math.Max(0, (int)Math.Round((now - _startedAtUtc).TotalMilliseconds));
                await _emitHeartbeatAsync(new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.Heartbeat,
                    Timestamp = now,
                    Data = new AgentHeartbeatData
                    {
                        Message = DefaultMessage,
                        WaitedMs = waitedMs,
                        ProviderRequestStartedAt = _startedAtUtc,
                        ProviderRequestInFlight = true
                    }
                }).ConfigureAwait(false);
            }
        }

        private void StopHeartbeats()
        {
            // Only the first call cancels; later calls, including the one in DisposeAsync after a
            // response was marked, return at once.
            if (Interlocked.Exchange(ref _stopped, 1) == 1)
            {
                return;
            }

            try
            {
                _stopCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
