/*
 * Runs an hourly sweep of expired OAuth rows on a threading timer, with the first sweep five
 * minutes after Start. Start also installs two static probes on McpExecutionPolicy that read the
 * store and settings live on each call. An interlocked flag makes a tick return at once while an
 * earlier sweep is still running. Dispose stops the timer, and a later Start creates a new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Mcp.OAuth;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Periodic MCP maintenance: sweeping expired OAuth rows.
    /// </summary>
    public sealed class McpMaintenanceService : IDisposable
    {
        private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Passed to CleanupAsync with the current UTC time as the idle window for dynamically
        /// registered clients.
        /// </summary>
        private static readonly TimeSpan DynamicClientIdleWindow = TimeSpan.FromDays(30);

        private readonly OAuthStore _store;
        private readonly McpAccessSettingsProvider _settings;
        private readonly ITraceLog _traceLog;
        private Timer _timer;
        /// <summary>
        /// 0 when idle, 1 while a sweep runs.
        /// </summary>
        private int _running;

        public McpMaintenanceService(OAuthStore store, McpAccessSettingsProvider settings, ITraceLog traceLog)
        {
            this._store = store;
            this._settings = settings;
            this._traceLog = traceLog;
        }

        /// <summary>Starts the periodic sweep. Idempotent.</summary>
        /// <remarks>
        /// Also hands the agent execution policy the grant lookup and the
        /// enabled scopes, so a revoked or downgraded grant is noticed by
        /// sessions that are already running.
        /// </remarks>
        public void Start()
        {
            // The probes are static and reassigned on every Start call, so the most recently
            // started instance serves every policy.
            McpExecutionPolicy.GrantActiveProbe = this.IsGrantActiveAsync;
            McpExecutionPolicy.EnabledScopesProbe = this.GetEnabledScopes;

            if (this._timer == null)
            {
                // The timer callback discards RunAsync's task, so RunAsync catches its own
                // failures. It fires first after 5 minutes, then every hour.
                this._timer = new Timer(_ => this.RunAsync(), null, InitialDelay, Interval);
            }
        }

        private System.Collections.Generic.IReadOnlyList<string> GetEnabledScopes()
        {
            var settings = this._settings.Get();
            // A disabled server reports an empty list of enabled scopes.
            return settings.Enabled ? settings.GrantableScopes() : Array.Empty<string>();
        }

        private async Task<bool> IsGrantActiveAsync(Guid grantId)
        {
            var grant = await this._store.GetGrantAsync(grantId);
            // A grant missing from the store counts as inactive.
            return grant != null && grant.IsActive;
        }

        private async Task RunAsync()
        {
            // Exchange returns the previous value, so a tick arriving while a sweep has run for
            // over an hour skips this round.
            if (Interlocked.Exchange(ref this._running, 1) == 1)
            {
                return;
            }

            try
            {
                var removed = await this._store.CleanupAsync(DateTime.UtcNow, DynamicClientIdleWindow);
                if (removed > 0)
                {
                    this._traceLog.Info<McpMaintenanceService>($"[MCP] Removed {removed} expired OAuth rows.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the next hourly tick tries again.
                this._traceLog.Warn<McpMaintenanceService>("[MCP] OAuth cleanup failed: " + ex.Message);
            }
            finally
            {
                // Reset in finally, so a failed sweep does not block later ones.
                Interlocked.Exchange(ref this._running, 0);
            }
        }

        public void Dispose()
        {
            this._timer?.Dispose();
            this._timer = null;
        }
    }
}
