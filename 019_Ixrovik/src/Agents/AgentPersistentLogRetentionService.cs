/*
 * Deletes old persistent agent log rows on a timer. Start creates a timer that fires five minutes
 * later and then every 24 hours, and each tick hands the work to the thread pool. RunCleanupAsync
 * reads the retention days from settings and asks the repository to delete rows older than the
 * cutoff. An interlocked flag keeps passes from overlapping, and failures are logged so later
 * ticks still run. Dispose stops the timer, and Start after Dispose throws.
 */
using System;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
    public sealed class AgentPersistentLogRetentionService : IDisposable
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(24);

        private readonly IAgentRepository _agentRepository;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;
        private readonly object _startLock = new object();
        private System.Threading.Timer _cleanupTimer;
        private int _isRunning;
        private bool _started;
        private bool _disposed;

        public AgentPersistentLogRetentionService(
            IAgentRepository agentRepository,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _ixrovikSettings = ixrovikSettings ?? throw new ArgumentNullException(nameof(ixrovikSettings));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AgentPersistentLogRetentionService));
            }

            if (_started)
            {
                return;
            }

            // The second _started check inside the lock keeps two racing callers from creating two
            // timers.
            lock (_startLock)
            {
                if (_started)
                {
                    return;
                }

                _cleanupTimer = new System.Threading.Timer(
                    TriggerCleanup,
                    state: null,
                    dueTime: InitialDelay,
                    period: CleanupInterval);
                _started = true;

                _traceLog.Info<AgentPersistentLogRetentionService>(
                    $"Started persistent log retention service (initialDelay={InitialDelay.TotalMinutes}m, interval={CleanupInterval.TotalHours}h).");
            }
        }

        private void TriggerCleanup(object state)
        {
            // The timer callback is synchronous, so the async cleanup is started and not awaited.
            _ = Task.Run(async () => await RunCleanupAsync());
        }

        private async Task RunCleanupAsync()
        {
            // Takes the flag only if it was 0, so a tick that arrives while a slow delete still
            // runs returns at once.
            if (System.Threading.Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var retentionDays = _ixrovikSettings.GetAgentTaskboardLogRetentionDays();
                // Zero or a negative value turns cleanup off for that pass without deleting
                // anything.
                if (retentionDays <= 0)
                {
                    return;
                }

                // With 30 retention days, the cutoff is the current UTC time minus 30 days, and
                // only rows older than that are removed.
                var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
                var deletedCount = await _agentRepository.DeleteAgentLogsOlderThanAsync(cutoffUtc);

                _traceLog.Info<AgentPersistentLogRetentionService>(
                    $"Persistent log retention removed {deletedCount} rows older than {retentionDays} days (cutoffUtc={cutoffUtc:O}).");
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentPersistentLogRetentionService>(
                    "Persistent log retention cleanup failed.",
                    ex);
            }
            finally
            {
                // Cleared in finally so a failed pass does not block every later one.
                System.Threading.Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeat calls do nothing, so the timer is disposed only once.
            if (_disposed || !disposing)
            {
                return;
            }

            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
            _disposed = true;
        }
    }
}
