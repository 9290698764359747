using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Orchestrates agent execution and manages agent lifecycle
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {

        /// <summary>
        /// Removes finished agent executions that completed before the given age.
        /// </summary>
        public async Task<int> CleanupCompletedAgentsAsync(TimeSpan olderThan)
        {
            try
            {
                // Example: olderThan of 30 minutes run at 12:00 UTC removes only finished runs
                // whose CompletedAt is before 11:30.
                var cutoff = DateTime.UtcNow - olderThan;
                var toRemove = new List<Guid>();

                foreach (var entry in _runners)
                {
                    var execution = entry.Value.Execution;
                    // Runs waiting for approval or input are never cleaned up, however old they
                    // are.
                    if (execution.Status == AgentExecutionStatus.Completed ||
                        execution.Status == AgentExecutionStatus.Error ||
                        execution.Status == AgentExecutionStatus.Cancelled)
                    {
                        // A finished run with no CompletedAt is kept, since its age cannot be
                        // measured.
                        if (execution.CompletedAt.HasValue && execution.CompletedAt < cutoff)
                        {
                            toRemove.Add(entry.Key);
                        }
                    }
                }

                // Ids are gathered first and removed in a second pass instead of removing entries
                // during the enumeration.
                foreach (var agentId in toRemove)
                {
                    if (_runners.TryRemove(agentId, out var runner))
                    {
                        var execution = runner.Execution;
                        try
                        {
                            execution.CancellationTokenSource?.Dispose();
                        }
                        catch (Exception disposeError)
                        {
                            _traceLog.Error($"Error disposing agent {agentId}: {disposeError.Message}", disposeError);
                        }
                    }

                    // Approvals are cleared even when TryRemove found nothing because another
                    // caller had already removed the runner.
                    ClearAllInMemoryApprovalsForAgent(agentId);
                }

                if (toRemove.Count > 0)
                {
                    _traceLog.Info($"Cleaned up {toRemove.Count} completed agent executions");
                }

                return toRemove.Count;
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Error cleaning up completed agents: {ex.Message}", ex);
                return 0;
            }
        }
    }
}
