/*
 * Holds the process-wide state that every AgentOrchestrator instance shares, plus two adapter
 * classes and the snapshot types the orchestrator reports. The static dictionaries track live
 * runners, pending approvals and resume requests by agent id, so every orchestrator instance in
 * the process sees the same entries. OrphanedRunStopHost lets a stop routine settle a run whose
 * lease nobody holds: it loads the agent, writes a stop marker, and then marks the agent and its
 * open request stopped. DeferredRecoveryHost answers the checks that deferred recovery makes
 * before it hands an agent back to RecoverAgentAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Media;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Notifications;
using Ixrovik.Models;
using JetBrains.Annotations;
using Newtonsoft.Json;
namespace Ixrovik.Agents
{
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        private static readonly string[] AgentTables = { "[dbo].[Ixrovik.Agents]", "[dbo].[Ixrovik.Agents.Messages]", "[dbo].[Ixrovik.Agents.PromptQueue]" };
        /// <summary>
        /// Static, so one runner per agent id is visible across all orchestrator instances in the
        /// process; DeferredRecoveryHost.IsExecutingHere reads it directly.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, AgentRunner> _runners = new();
        /// <summary>
        /// Keyed by the agent id paired with a string, so one agent can have several approvals
        /// waiting at once, as long as each has a different string.
        /// </summary>
        private static readonly ConcurrentDictionary<(Guid, string), InMemoryApproval> _pendingApprovals = new();
        /// <summary>
        /// The byte values are never read here; these two dictionaries are used only for their
        /// keys, as concurrent sets of agent ids.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> _activeResumes = new();
        private static readonly ConcurrentDictionary<Guid, byte> _pendingResumes = new();
        /// <summary>
        /// Starts and caps at one permit, so only one caller can hold the execution slot at any
        /// moment.
        /// </summary>
        private static readonly SemaphoreSlim _executionSlotSemaphore = new(1, 1);
        /// <summary>
        /// Volatile so that a thread which checks the flag without taking _recoverySemaphore still
        /// sees a value another thread has written.
        /// </summary>
        private static volatile bool _recoveryCompleted = false;
        private static readonly SemaphoreSlim _recoverySemaphore = new(1, 1);
        /// <summary>
        /// Built once per process with a 15-second interval, and shared by every orchestrator
        /// instance.
        /// </summary>
        private static readonly DeferredAgentRecoveries _deferredRecoveries = new(TimeSpan.FromSeconds(15));

        private sealed class OrphanedRunStopHost : IOrphanedRunStopHost
        {
            private readonly string _cancelReason;
            private readonly AgentOrchestrator _orchestrator;
            private readonly string _requestedBy;
            private readonly string _source;

            private Ixrovik.Models.Agent? _agent;
            private RequestUsageSnapshot? _interruptedRequest;
            private bool _interruptedRequestLoaded;

            public OrphanedRunStopHost(AgentOrchestrator orchestrator, string cancelReason, string source, string requestedBy)
            {
                _orchestrator = orchestrator;
                _cancelReason = cancelReason;
                _source = source;
                _requestedBy = requestedBy;
            }

            private IAgentRepository Repository => _orchestrator._agentRepository;

            /// <summary>
            /// Must run before MarkStoppedAsync, because it caches _agent; if it has not run, the
            /// log event and notification get null session, user and parent ids. Returns null when
            /// the agent no longer exists.
            /// </summary>
            public async Task<PersistedRunState?> LoadAsync(Guid agentId)
            {
                _agent = await Repository.GetAgentAsync(agentId).ConfigureAwait(false);
                if (_agent == null)
                {
                    return null;
                }

                return new PersistedRunState(IsRecoverableStatus(_agent.Status), _agent.InstanceId);
            }

            public Task<IDisposable?> TryAcquireLeaseAsync(Guid agentId)
            {
                return Repository.TryAcquireAgentExecutionLeaseAsync(agentId);
            }

            public Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId)
            {
                return Repository.HasExecutedToolCallsAwaitingResponseAsync(agentId);
            }

            public async Task PersistStopMarkerAsync(Guid agentId, string content)
            {
                // Returns RequestId as null when no unfinished, non-queued request exists, so the
                // marker is then saved without a request link.
                var request = await GetInterruptedRequestAsync(agentId).ConfigureAwait(false);
                await Repository.AddChatMessageAsync(new AgentChatMessage
                {
                    AgentId = agentId,
                    Role = "assistant",
                    Content = content,
                    RequestId = request?.RequestId,
                    Name = "assistant",
                    Currency = "USD",
                    IsCompleted = true
                }).ConfigureAwait(false);
            }

            public async Task MarkStoppedAsync(Guid agentId, bool close)
            {
                var status = close ? AgentChatStatus.Closed : AgentChatStatus.Idle;
                // This update sits outside the try, so a failure here propagates to the caller,
                // while failures in the steps after it only produce a warning.
                await Repository.UpdateAgentStatusAsync(agentId, status).ConfigureAwait(false);
                try
                {
                    var request = await GetInterruptedRequestAsync(agentId).ConfigureAwait(false);
                    if (request != null)
                    {
                        // Reuses the request cached by an earlier PersistStopMarkerAsync call
                        // rather than reading the repository again.
                        await Repository.SetRequestStatusAsync(agentId, request.RequestId, "cancelled", true).ConfigureAwait(false);
                    }

                    await _orchestrator.LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        SessionId = _agent?.SessionId,
                        UserId = _agent?.UserId,
                        ParentAgentId = _agent?.ParentAgentId,
                        EventType = "lifecycle",
                        Stage = "status-update",
                        Status = status.ToString(),
                        Source = _source,
                        Summary = $"Orphaned run stopped: no execution owned its lease",
                        Success = false,
                        Error = _cancelReason,
                        Metadata = new AgentStopRequestMetadata { RequestedBy = _requestedBy }
                    }).ConfigureAwait(false);

                    await new AgentNotificationService(Repository).SendAgentStatusNotificationAsync(agentId, status.ToString(), _agent?.UserId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _orchestrator._traceLog.Warn<AgentOrchestrator>($"Stopped orphaned run of agent {agentId}, but settling its request or notifying clients failed: {ex.Message}");
                }
            }

            /// <summary>
            /// Reads the repository at most once per host; a null result is cached too, so later
            /// calls do not retry.
            /// </summary>
            private async Task<RequestUsageSnapshot?> GetInterruptedRequestAsync(Guid agentId)
            {
                if (!_interruptedRequestLoaded)
                {
                    var request = await Repository.GetRequestUsageAsync(agentId).ConfigureAwait(false);
                    // A request counts as interrupted only when CompletedAt is null and its status
                    // is not "queued", compared case-insensitively. For example, status "Queued"
                    // with no CompletedAt yields null, and so does status "running" with
                    // CompletedAt set.
                    _interruptedRequest = request is { CompletedAt: null } &&
                                          !string.Equals(request.Status, "queued", StringComparison.OrdinalIgnoreCase)
                        ? request
                        : null;
                    _interruptedRequestLoaded = true;
                }

                return _interruptedRequest;
            }
        }

        [PreserveNames]
        public class MachineCapacityOccupantSnapshot
        {
            public Guid AgentId { get; set; }

            public Guid? RunId { get; set; }

            public string? Status { get; set; }

            public DateTime? StartedAt { get; set; }

            public DateTime? CompletedAt { get; set; }

            public string? UserId { get; set; }

            public Guid? SessionId { get; set; }

            public string? Mode { get; set; }

            public bool HasActiveExecutionTask { get; set; }

            public bool IsInExecutionLoop { get; set; }

            public string? ExecutionTaskStatus { get; set; }

            /// <summary>
            /// Kept separate from HasActiveExecutionTask and IsInExecutionLoop, so an occupant can
            /// be listed without counting toward MaxRunningAgents.
            /// </summary>
            public bool ConsumesMachineCapacity { get; set; }
        }

        [PreserveNames]
        public class MachineCapacitySnapshot
        {
            public int MaxRunningAgents { get; set; }
            public int RunningExecutions { get; set; }
            /// <summary>
            /// Nullable, so consumers must handle a snapshot that has no occupant list.
            /// </summary>
            public IReadOnlyList<MachineCapacityOccupantSnapshot>? Occupants { get; set; }
        }

        [PreserveNames]
        public class LiveExecutionSettingsUpdateResult
        {
            public bool HasInMemoryExecution { get; set; }
            public string? ExecutionStatus { get; set; }
            public string? PreviousMode { get; set; }
            public string? CurrentMode { get; set; }
            public string? PreviousModelId { get; set; }
            public string? CurrentModelId { get; set; }
            public bool ModeUpdated { get; set; }
            public bool ModelUpdated { get; set; }
            public bool ReasoningEffortUpdated { get; set; }
            public string? CurrentReasoningEffort { get; set; }
        }

        private sealed class DeferredRecoveryHost : IDeferredRecoveryHost<Ixrovik.Models.Agent>
        {
            private readonly AgentOrchestrator _orchestrator;

            public DeferredRecoveryHost(AgentOrchestrator orchestrator)
            {
                _orchestrator = orchestrator;
            }

            public bool IsExecutingHere(Guid agentId)
            {
                // A leftover runner entry whose execution has finished does not count, so recovery
                // can go ahead for that agent.
                return _runners.TryGetValue(agentId, out var runner) && IsExecutionStillActive(runner.Execution);
            }

            public async Task<Ixrovik.Models.Agent?> LoadIfStillRecoverableAsync(Guid agentId)
            {
                var agent = await _orchestrator._agentRepository.GetAgentAsync(agentId).ConfigureAwait(false);
                // All three conditions must hold: the agent exists, its status is recoverable, and
                // it is assigned to this cluster instance. Otherwise null tells the caller to drop
                // the agent.
                return agent != null &&
                       IsRecoverableStatus(agent.Status) &&
                       DeferredAgentRecoveries.IsAssignedToThisInstance(agent.InstanceId, _orchestrator.GetCurrentClusterInstanceId())
                    ? agent
                    : null;
            }

            public async Task<bool> IsLeaseFreeAsync(Guid agentId)
            {
                // Takes the lease only to probe it and releases it in the finally block, so the
                // lease is not held after this returns and another owner could take it before
                // RecoverAsync runs.
                var lease = await _orchestrator._agentRepository.TryAcquireAgentExecutionLeaseAsync(agentId).ConfigureAwait(false);
                try
                {
                    return lease != null;
                }
                finally
                {
                    lease?.Dispose();
                }
            }

            public Task<AgentRecoveryOutcome> RecoverAsync(Ixrovik.Models.Agent agent)
            {
                // Tags the recovery with DeferredRecoveryTriggerSource so that RecoverAgentAsync
                // can tell it apart from other triggers.
                return _orchestrator.RecoverAgentAsync(agent, DeferredRecoveryTriggerSource);
            }
        }
    }
}
