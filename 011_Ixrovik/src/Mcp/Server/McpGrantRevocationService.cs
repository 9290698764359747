using System;
using System.Threading.Tasks;
using Ixrovik.Mcp.OAuth;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Revokes an MCP grant and stops the runs it started.
    /// </summary>
    public class McpGrantRevocationService
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(60);

        private readonly OAuthStore _store;
        private readonly McpAgentTools _agentTools;
        private readonly ITraceLog _traceLog;

        public McpGrantRevocationService(OAuthStore store, McpAgentTools agentTools, ITraceLog traceLog)
        {
            this._store = store;
            this._agentTools = agentTools;
            this._traceLog = traceLog;
        }

        /// <summary>Revokes the grant and clears its locally cached access tokens.</summary>
        public async Task<bool> RevokeAsync(Guid grantId, string reason)
        {
            bool revoked;
            // The lock's disposal waits until after revocation, so concurrent grant work sees a
            // consistent record.
            using (var grantLock = await McpGrantLock.TryAcquireAsync(this._store, grantId, LockTimeout))
            {
                if (grantLock != null)
                {
                    revoked = await this._store.RevokeGrantAsync(grantLock.Connection, grantId, reason);
                }
                else
                {
                    // After 60 seconds without the lock the grant is still revoked, so revocation
                    // never waits indefinitely on a stuck holder.
                    this._traceLog.Warn<McpGrantRevocationService>($"[MCP] Revoking grant {grantId} without its lock (lock not granted in time).");
                    revoked = await this._store.RevokeGrantAsync(grantId, reason);
                }
            }
            // Runs whichever path revoked the grant, and even when nothing was revoked, so cached
            // tokens are always dropped.
            await this.AfterRevokedAsync(grantId);
            return revoked;
        }

        /// <summary>
        /// The local half of revocation, run after the grant has been
        /// revoked: drops its cached tokens and stops its runs.
        /// </summary>
        public async Task AfterRevokedAsync(Guid grantId)
        {
            // Cached tokens are dropped first, before any await, so the grant stops authenticating
            // on this node even if stopping runs fails.
            McpBearerAuthenticator.InvalidateGrant(grantId);
            try
            {
                var revoked = await this._store.GetGrantAsync(grantId);
                if (revoked != null)
                {
                    await this._agentTools.StopRunsOfGrantAsync(revoked);
                }
            }
            catch (Exception ex)
            {
                // A failure to stop runs is logged only; the grant stays revoked.
                this._traceLog.Warn<McpGrantRevocationService>($"[MCP] Stopping the runs of revoked grant {grantId} failed: {ex.Message}");
            }
        }
    }
}
