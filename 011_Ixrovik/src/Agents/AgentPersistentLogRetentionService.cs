/*
 * Deletes agent log rows older than a configured number of days, once a day. Start creates a timer
 * that first fires five minutes later and then every 24 hours; each tick hands the work to the
 * thread pool, where RunCleanupAsync lets only one cleanup run at a time, asks the optional
 * background work gate whether the log table may be touched, reads the retention days and asks the
 * repository to delete rows older than a UTC cutoff. Failures go to the gate when one was
 * supplied, otherwise to the trace log. Dispose stops the timer.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Services;

namespace Ixrovik.Agents {
    public sealed class AgentPersistentLogRetentionService : IDisposable {
        private const string WorkerName = nameof(AgentPersistentLogRetentionService);
        private static readonly string[] AgentLogTables = { "[dbo].[Ixrovik.Agents.Logs]" };

        private readonly IAgentRepository _agentRepository;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;
        private readonly DatabaseBackedBackgroundWorkGate _backgroundWorkGate;
        private Timer _cleanupTimer;
        /// <summary>
        /// 0 while idle and 1 while a cleanup is running; an int so Interlocked can test and set it
        /// in one step.
        /// </summary>
        private int _isRunning;
        private bool _started;
        private bool _disposed;
        private readonly object _startLock = new();
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(24);

        public AgentPersistentLogRetentionService(
            IAgentRepository agentRepository,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog,
            DatabaseBackedBackgroundWorkGate backgroundWorkGate = null) {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _ixrovikSettings = ixrovikSettings ?? throw new ArgumentNullException(nameof(ixrovikSettings));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _backgroundWorkGate = backgroundWorkGate;
        }

        public void Start() {
            if (_disposed) {
                throw new ObjectDisposedException(WorkerName);
            }

            if (_started) {
                return;
            }

            // The unlocked check above keeps repeat calls cheap; this second check inside the lock
            // stops two concurrent callers from both creating a timer.
            lock (_startLock) {
                if (_started) {
                    return;
                }

                // The timer is kept in a field so Dispose can stop it.
                _cleanupTimer = new Timer(TriggerCleanup, null, InitialDelay, CleanupInterval);
                _started = true;
                _traceLog.Info<AgentPersistentLogRetentionService>($"Started persistent log retention service (initialDelay={InitialDelay.TotalMinutes}m, interval={CleanupInterval.TotalHours}h).");
            }
        }

        private void TriggerCleanup(object state) {
            // The timer callback is synchronous, so the async cleanup is started as a task and not
            // awaited; RunCleanupAsync catches its own exceptions.
            Task.Run(async () => {
                await RunCleanupAsync();
            });
        }

        private async Task RunCleanupAsync() {
            // If a cleanup is still running when the next tick fires, that tick is skipped, not
            // queued.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0) {
                return;
            }

            try {
                if (_backgroundWorkGate is not null
                    && !_backgroundWorkGate.CanRun(WorkerName, AgentLogTables)) {
                    return;
                }

                var retentionDays = _ixrovikSettings.GetAgentTaskboardLogRetentionDays();
                // Zero or a negative setting turns cleanup off.
                if (retentionDays <= 0) {
                    return;
                }

                // With 30 retention days, rows created more than 30 days before the current UTC
                // time are removed.
                var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
                var deleted = await _agentRepository.DeleteAgentLogsOlderThanAsync(cutoffUtc);
                _traceLog.Info<AgentPersistentLogRetentionService>($"Persistent log retention removed {deleted} rows older than {retentionDays} days (cutoffUtc={cutoffUtc:O}).");
            }
            catch (Exception ex) {
                // When a gate exists it decides: exceptions it recognises as setup problems are
                // handled by it, and every other one is logged through it, so the trace log below
                // is used only without a gate.
                if (_backgroundWorkGate is not null) {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, AgentLogTables)) {
                        return;
                    }

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return;
                }

                _traceLog.Error<AgentPersistentLogRetentionService>("Persistent log retention cleanup failed.", ex);
            }
            finally {
                // Cleared in finally so a failed run does not block every later tick.
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops future ticks only; a cleanup already running is not cancelled.
        /// </summary>
        private void Dispose(bool disposing) {
            if (_disposed || !disposing) {
                return;
            }

            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
            _disposed = true;
        }
    }
}
