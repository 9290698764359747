/*
 * Admits, waits for capacity, parks and cancels agent runs, and keeps the background timers and
 * startup recovery that run alongside them. Before a drain starts, AdmitExecutionAsync asks each
 * admission policy and then records the account the run acts as. Any refusal is written to the
 * persistent log, the agent is moved from Running or WaitingForInput back to Idle, and an
 * InvalidOperationException carrying the reason is thrown to the caller. WaitForExecutionSlotAsync
 * polls machine capacity once a second and sends the queued notification only once per wait.
 * CancelAgentAsync advances the approval generation, then either cancels the in-memory execution's
 * token or falls back to stopping an orphaned run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents.Notifications;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Agents.Execution;
using Ixrovik.Settings;
using Ixrovik.Users;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Orchestrates agent execution and streaming
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Never null after construction: a missing argument becomes an empty sequence, so both
        /// admission entry points return at once without reading the agent.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<IAgentExecutionAdmissionPolicy> _admissionPolicies;
        private readonly EditSessions _sessions;
        private readonly Ai.QuotaService _quotaService;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly UserFavorites.UserFavoritesService _userFavoritesService;
        private readonly IAgentDocumentRepository _documentRepository;
        private readonly ITraceLog _traceLog;
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        private readonly Ai.IAgentSkillAssignmentService _agentSkillAssignmentService;
        /// <summary>
        /// This and the following nullable services are optional; each use goes through a null
        /// check or a null-conditional call, so their absence turns the related step into a no-op.
        /// </summary>
        private readonly Triggers.IAgentTriggerService? _agentTriggerService;
        private readonly Ixrovik.Notifications.INotificationService? _notificationService;
        private readonly IAgentPersistentLogService? _persistentLogService;
        private readonly ItemCollectionStore? _collectionStore;
        private readonly Ixrovik.IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// When this is null or its options are not configured, GetCurrentClusterInstanceId returns
        /// null, and admission requests carry no instance id.
        /// </summary>
        private readonly Cluster.ClusterRuntime? _clusterRuntime;
        private readonly DatabaseBackedBackgroundWorkGate? _backgroundWorkGate;
        private const string AgentRecoveryWorkerName = "AgentOrchestrator startup recovery";
        private const string AgentQueuedPromptWorkerName = "AgentOrchestrator queued prompt polling";
        /// <summary>
        /// Fires CleanupCompletedAgentsAsync with a one-hour age every five minutes, with the first
        /// run five minutes after construction.
        /// </summary>
        private readonly Timer _cleanupTimer; // Timer for periodic cleanup
        /// <summary>
        /// Fires ProcessQueuedPromptsForIdleAgentsAsync on the interval from
        /// GetQueuedPromptsPollingInterval.
        /// </summary>
        private readonly Timer _queuedPromptsTimer; // Timer for polling deferred queued prompts
        /// <summary>
        /// Static, so it is shared by every orchestrator in the process rather than held per
        /// instance; it holds 0 or 1 so it can be switched with Interlocked.
        /// </summary>
        private static int _isProcessingQueuedPrompts; // 0 = false, 1 = true (for Interlocked)
        // How many orchestrators this process has built.
        private static int _orchestratorInstanceCount;
        private bool _disposed = false;

        /// <summary>
        /// The only two statuses that ParkRefusedRunAsync and
        /// SettleStartStoppedBeforeExecutionAsync move back to Idle; any other status means the
        /// agent is already settled.
        /// </summary>
        private static bool IsRecoverableStatus(AgentChatStatus status)
        {
            return status == AgentChatStatus.Running || status == AgentChatStatus.WaitingForInput;
        }

        /// <summary>
        /// Matches a trigger source by exact, case-sensitive string equality with either recovery
        /// origin.
        /// </summary>
        private static bool IsRecoveryTriggerSource(string? triggerSource)
        {
            return triggerSource == "AgentOrchestrator.RecoverRunningAgentsAsync" ||
                   triggerSource == DeferredRecoveryTriggerSource;
        }

        private const string DeferredRecoveryTriggerSource = "AgentOrchestrator.RetryDeferredRecoveriesAsync";

        /// <summary>
        /// Summary of the persistent log entry a refused start writes when it parks the agent Idle.
        /// </summary>
        internal const string RefusedRunParkedSummary = "Agent parked Idle: its run was refused";

        /// <summary>
        /// Why a run was refused when the account it acts as could not be recorded on the agent.
        /// </summary>
        internal const string RunAccountNotRecorded = "the account its run acts as could not be recorded on the agent";

        /// <summary>
        /// Summary of the persistent log entry written when a start stopped before its execution began.
        /// </summary>
        internal const string StoppedBeforeExecutionSummary = "Agent execution stopped before it began and returned to Idle";

        /// <summary>
        /// Wording for the case where no local runner exists and the orphan check itself failed, so
        /// the caller is told to retry instead of being told the run stopped.
        /// </summary>
        internal const string OrphanCheckFailedMessage = "No execution of the agent runs here, but whether its run is still recorded as running could not be checked; try again.";

        /// <summary>
        /// Required dependencies throw ArgumentNullException when null; every parameter with a null
        /// default is stored as given.
        /// </summary>
        public AgentOrchestrator(
            IAgentRepository agentRepository,
            EditSessions sessions,
            Ai.QuotaService quotaService,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserFavorites.UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            Ai.IAgentSkillAssignmentService agentSkillAssignmentService,
            Ixrovik.IxrovikSettings ixrovikSettings,
            ItemCollectionStore collectionStore,
            Triggers.IAgentTriggerService? agentTriggerService = null,
            Ixrovik.Notifications.INotificationService? notificationService = null,
            IAgentPersistentLogService? persistentLogService = null,
            Cluster.ClusterRuntime? clusterRuntime = null,
            DatabaseBackedBackgroundWorkGate? backgroundWorkGate = null,
            System.Collections.Generic.IEnumerable<IAgentExecutionAdmissionPolicy>? admissionPolicies = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _quotaService = quotaService ?? throw new ArgumentNullException(nameof(quotaService));
            _userBrowseHistoryStore = userBrowseHistoryStore ?? throw new ArgumentNullException(nameof(userBrowseHistoryStore));
            _userFavoritesService = userFavoritesService ?? throw new ArgumentNullException(nameof(userFavoritesService));
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _agentFunctionsFactory = agentFunctionsFactory ?? throw new ArgumentNullException(nameof(agentFunctionsFactory));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _ixrovikSettings = ixrovikSettings ?? throw new ArgumentNullException(nameof(ixrovikSettings));
            _agentTriggerService = agentTriggerService;
            _notificationService = notificationService;
            _persistentLogService = persistentLogService;
            _collectionStore = collectionStore;
            _clusterRuntime = clusterRuntime;
            _backgroundWorkGate = backgroundWorkGate;
            _admissionPolicies = admissionPolicies ?? Enumerable.Empty<IAgentExecutionAdmissionPolicy>();

            // Interlocked keeps the static count correct when orchestrators are built on several
            // threads at once.
            Interlocked.Increment(ref _orchestratorInstanceCount);

            // Periodically clean up completed agents
            _cleanupTimer = new Timer(
                async _ => await CleanupCompletedAgentsAsync(TimeSpan.FromHours(1)),
                null,
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));

            // Poll for queued prompts of idle agents
            var queuedPromptsInterval = GetQueuedPromptsPollingInterval();
            // The due time equals the period, so the first poll happens one interval after
            // construction, not immediately.
            _queuedPromptsTimer = new Timer(
                async _ => await ProcessQueuedPromptsForIdleAgentsAsync(),
                null,
                queuedPromptsInterval,
                queuedPromptsInterval);

            // Recovery is started on the thread pool and not awaited, so construction returns
            // before recovery ends.
            Task.Run(async () => await EnsureRecoveryAsync());
        }

        /// <summary>
        /// Example: "  api " returns "api", while null, "" or "   " return the fallback unchanged,
        /// which may itself be null.
        /// </summary>
        private static string? NormalizeDiagnosticSource(string? source, string? fallback)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                return source.Trim();
            }

            return fallback;
        }

        private int GetMaxRunningAgents()
        {
            return _ixrovikSettings.GetMaxRunningAgents();
        }

        /// <summary>
        /// Returns null when the runtime, its options or their configuration is missing, so callers
        /// can treat a standalone process and an unconfigured cluster the same way.
        /// </summary>
        public string? GetCurrentClusterInstanceId()
        {
            if (!(_clusterRuntime?.Options?.IsConfigured ?? false))
            {
                return null;
            }

            return _clusterRuntime.Options.InstanceId;
        }

        /// <summary>
        /// Counts over a snapshot of every runner now in the runner map; the capacity policy
        /// decides which of them count as actively running.
        /// </summary>
        private int CountActivelyRunningExecutions()
        {
            return AgentExecutionCapacityPolicy.CountActivelyRunningExecutions(
                _runners.Values.Select(runner => ToExecutionSlotSnapshot(runner)));
        }

        /// <summary>
        /// Compares the configured maximum with the same runner snapshots;
        /// WaitForExecutionSlotAsync calls this while holding the slot semaphore.
        /// </summary>
        private bool IsMachineCapacityReached()
        {
            return AgentExecutionCapacityPolicy.IsMachineCapacityReached(
                GetMaxRunningAgents(),
                _runners.Values.Select(runner => ToExecutionSlotSnapshot(runner)));
        }

        /// <summary>
        /// Any one sign is enough: an unfinished task, a loop still running, or a Running, Queued
        /// or WaitingForApproval status. An execution marked Completed whose task has not finished
        /// therefore still counts as active.
        /// </summary>
        private static bool IsExecutionStillActive(AgentExecution? execution)
        {
            if (execution == null)
            {
                return false;
            }

            return (execution.ExecutionTask != null && !execution.ExecutionTask.IsCompleted) ||
                   execution.IsInExecutionLoop ||
                   execution.Status == AgentExecutionStatus.Running ||
                   execution.Status == AgentExecutionStatus.Queued ||
                   execution.Status == AgentExecutionStatus.WaitingForApproval;
        }

        /// <summary>
        /// Examples: an unset variable, "abc", "0" or "-3" all give 5 seconds, and "30" gives 30
        /// seconds.
        /// </summary>
        private static TimeSpan GetQueuedPromptsPollingInterval()
        {
            if (!int.TryParse(Environment.GetEnvironmentVariable("IXROVIK_QUEUED_PROMPTS_POLL_SECONDS"), out var seconds) || seconds <= 0)
            {
                seconds = 5;
            }

            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Resolves the issuer through the service locator at call time. Returns null when no
        /// issuer is registered or issuing throws; only exceptions other than
        /// AgentSettingsOperationException are logged, so callers must handle a run with no
        /// capability.
        /// </summary>
        private AgentSettingsCapability? IssueAgentSettingsCapability(Guid runId)
        {
            try
            {
                var issuer = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IAgentSettingsCapabilityIssuer)) as IAgentSettingsCapabilityIssuer;
                if (issuer == null)
                {
                    return null;
                }

                return issuer.Issue(runId, AgentSettingsRunCapability.Actions, null);
            }
            catch (AgentSettingsOperationException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Agent-settings capability was not issued for run {runId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// With no persistent log service this returns a completed task, so callers can await it
        /// unconditionally.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Example: a 250-character value is trimmed and becomes its first 200 characters plus
        /// "...", 203 characters in all. A blank or whitespace-only value gives null.
        /// </summary>
        private static string? BuildLogPreview(string? value, int maxLength = 200)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            if (trimmed.Length <= maxLength)
            {
                return trimmed;
            }

            return trimmed.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Trimmed and compared case-insensitively, so " closed BY test teardown " also matches.
        /// </summary>
        private static bool IsTestTeardownReason(string? reason)
        {
            return string.Equals(
                reason?.Trim(),
                "Closed by test teardown",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closures with the test-teardown reason are written at Debug and all others at Info; a
        /// null reason is printed as "None provided".
        /// </summary>
        private void LogAgentClosure(string action, Guid agentId, string? reason)
        {
            var closureReason = reason ?? "None provided";
            var message = $"{action} agent {agentId}. Reason: {closureReason}";

            if (IsTestTeardownReason(reason))
            {
                _traceLog.Debug<AgentOrchestrator>(message);
                return;
            }

            _traceLog.Info<AgentOrchestrator>(message);
        }

        /// <summary>
        /// Walks every entry and returns the first case-insensitive key match whose value is a Guid
        /// or parses as one. A matching key with a null or unparsable value is skipped and the
        /// search goes on.
        /// </summary>
        private static Guid? TryReadAdditionalDataGuid(AgentContextData? context, string key)
        {
            if (context?.AdditionalData == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            foreach (var entry in context.AdditionalData)
            {
                if (!string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) || entry.Value == null)
                {
                    continue;
                }

                if (entry.Value is Guid guid)
                {
                    return guid;
                }

                if (Guid.TryParse(entry.Value.ToString(), out var parsed))
                {
                    return parsed;
                }
            }

            return null;
        }

        /// <summary>
        /// Records only presence flags and the length of the prompt, never its text. Example:
        /// "sessionId=…; profileId=…; mode=…; hasPrompt=True; promptLength=42; hasContext=False;
        /// skipInteractive=False; userId=", with modelId appended only when set.
        /// </summary>
        private static string? BuildRunRequestDiagnosticsDetail(RunAgentRequest request)
        {
            if (request == null)
            {
                return null;
            }

            var details = new List<string>
            {
                $"sessionId={request.SessionId}",
                $"profileId={request.ProfileId}",
                $"mode={Agents.Execution.AgentModes.Normalize(request.Mode)}",
                $"hasPrompt={!string.IsNullOrWhiteSpace(request.Message)}",
                $"promptLength={request.Message?.Length ?? 0}",
                $"hasContext={request.Context != null}",
                $"skipInteractive={request.SkipInteractiveInstructions}",
                $"userId={request.UserId ?? string.Empty}"
            };

            if (!string.IsNullOrWhiteSpace(request.ModelId))
            {
                details.Add($"modelId={request.ModelId}");
            }

            return string.Join("; ", details);
        }

        /// <summary>
        /// Asks every registered admission policy to allow a drain, then records the account
        /// the run will act as.
        /// </summary>
        private async Task AdmitExecutionAsync(Guid agentId, string? userId, AdmissionKind kind)
        {
            // With no policies registered, no run account is recorded either, because recording
            // happens only after the policies are asked.
            if (!_admissionPolicies.Any())
            {
                return;
            }

            // A missing agent is still passed to the policies as null, and they decide whether to
            // refuse it.
            var agent = await _agentRepository.GetAgentAsync(agentId);

            await AskAdmissionPoliciesAsync(agentId, agent, userId, kind);

            // The run account is recorded only for an agent that exists; for a missing agent,
            // admission ends once the policies allow it.
            if (agent != null)
            {
                await RecordRunAccountAsync(agentId, userId, agent.UserId, kind);
            }
        }

        /// <summary>
        /// Asks the admission policies again for an agent, without recording the run account.
        /// </summary>
        private async Task ConfirmAdmissionAsync(Guid agentId, string? userId, AdmissionKind kind)
        {
            if (!_admissionPolicies.Any())
            {
                return;
            }

            // Re-reads the agent so the policies judge its current row; this path never writes the
            // run account.
            var agent = await _agentRepository.GetAgentAsync(agentId);

            await AskAdmissionPoliciesAsync(agentId, agent, userId, kind);
        }

        /// <summary>
        /// Asks each policy for admission and fails closed: a policy that gives no decision
        /// is refused like one that answered no.
        /// </summary>
        private async Task AskAdmissionPoliciesAsync(Guid agentId, Agent? agent, string? userId, AdmissionKind kind)
        {
            // A single request object is shared by all policies, and InstanceId is null outside a
            // configured cluster.
            var request = new AdmissionRequest
            {
                AgentId = agentId,
                Agent = agent,
                UserId = userId,
                Kind = kind,
                InstanceId = GetCurrentClusterInstanceId()
            };

            // Policies are asked in enumeration order, and the first refusal throws, so later
            // policies are never consulted.
            foreach (var policy in _admissionPolicies)
            {
                var decision = await policy.AdmitAsync(request);

                // A null decision, or one whose Allowed is false or null, counts as a refusal.
                if (decision?.Allowed != true)
                {
                    var reason = decision?.Reason ?? "Execution admission policy failed closed.";
                    // The refusal is logged with the policy's full type name as its source and the
                    // agent's owner as the fallback author for held prompts.
                    await RefuseAdmissionAsync(agentId, kind, policy.GetType().FullName!, reason, userId, agent?.UserId);
                    // This is thrown only after the refusal is logged and the agent parked, so a
                    // caller that catches it finds the agent already Idle.
                    throw new InvalidOperationException(reason);
                }
            }
        }

        /// <summary>
        /// Records an admission refusal in the persistent log and parks the agent Idle. For a
        /// refused queued trigger the author's pending prompts are held back as well.
        /// </summary>
        private async Task RefuseAdmissionAsync(Guid agentId, AdmissionKind kind, string source, string reason, string? runUserName = null, string? ownerUserName = null)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "run",
                Stage = "admission-denied",
                Status = "Error",
                Source = source,
                Summary = reason
            });

            // Parking swallows its own failures, so the code below and the caller's exception
            // still run if it fails.
            await ParkRefusedRunAsync(agentId, source, reason);

            // Only a refused queued trigger holds back prompts; other kinds of refusal stop here.
            if (kind != AdmissionKind.QueuedTrigger)
            {
                return;
            }

            // A blank run user falls back to the owner as the author whose pending prompts are
            // held.
            var author = string.IsNullOrWhiteSpace(runUserName) ? ownerUserName : runUserName;

            try
            {
                // A failure here is logged and swallowed, and the refusal still stands because the
                // calling method throws afterwards.
                await _agentRepository.HoldPendingPromptsOfAsync(agentId, author, QueuedPromptAuthor.IsRunAccount(author, null, ownerUserName));
            }
            catch (Exception holdException)
            {
                _traceLog.Warn<AgentOrchestrator>($"Could not park the pending prompts of {author} for agent {agentId} after its start was refused: {holdException.Message}");
            }
        }

        /// <summary>
        /// Moves a refused run that is still Running or WaitingForInput back to Idle.
        /// </summary>
        private async Task ParkRefusedRunAsync(Guid agentId, string source, string reason)
        {
            try
            {
                // Re-reads the agent, because a status read earlier may be stale by the time the
                // refusal is recorded.
                var current = await _agentRepository.GetAgentAsync(agentId);
                if (current == null || !IsRecoverableStatus(current.Status))
                {
                    return; // Gone or already parked: nothing here recovers it.
                }

                // A tool turn left open is closed before the run parks.
                await CloseInterruptedToolTurnAsync(agentId, reason, null);

                // A concurrent transition wins; the agent is where it should be either way.
                if (!await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle))
                {
                    return;
                }

                // Logged and notified only when this call made the change to Idle, so a concurrent
                // transition does not produce a duplicate lifecycle entry.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    SessionId = current.SessionId,
                    UserId = current.UserId,
                    ParentAgentId = current.ParentAgentId,
                    EventType = "lifecycle",
                    Stage = "status-update",
                    Status = AgentChatStatus.Idle.ToString(),
                    Source = source,
                    Summary = RefusedRunParkedSummary,
                    Success = false,
                    Error = reason
                });

                // The status notification goes to the agent's owner from the row read above.
                await new AgentNotificationService(_agentRepository).SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Idle.ToString(), current.UserId);
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so parking cannot replace the refusal
                // exception that the caller is about to throw.
                _traceLog.Warn<AgentOrchestrator>($"Could not park agent {agentId} after its run was refused ({reason}): {ex.Message}");
            }
        }

        /// <summary>
        /// Records the account a drain's run will act as on the agent, and refuses the run when one
        /// cannot be established or recorded.
        /// </summary>
        private async Task RecordRunAccountAsync(Guid agentId, string? runUserName, string? ownerUserName, AdmissionKind kind)
        {
            // Gives either an account or a refusal text; the account is used only when there is no
            // refusal.
            var (account, refusal) = await AgentOwnerAccount.RunAccountAsync(runUserName, ownerUserName).ConfigureAwait(false);

            if (refusal == null)
            {
                try
                {
                    // A false result means no agent row accepted the account, which is treated the
                    // same as a thrown write error.
                    if (!await _agentRepository.RecordRunAccountAsync(agentId, account!).ConfigureAwait(false))
                    {
                        _traceLog.Warn<AgentOrchestrator>($"The run account of agent {agentId} could not be recorded: no agent row took it.");

                        refusal = RunAccountNotRecorded;
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentOrchestrator>($"The run account of agent {agentId} could not be recorded: {ex.Message}");

                    refusal = RunAccountNotRecorded;
                }
            }

            if (refusal == null)
            {
                return;
            }

            // Example: "The agent does not run: the account its run acts as could not be recorded
            // on the agent."
            var reason = "The agent does not run: " + refusal + ".";

            // Refused with the owner-account type name as its source, so the log separates this
            // refusal from policy refusals.
            await RefuseAdmissionAsync(agentId, kind, typeof(AgentOwnerAccount).FullName!, reason, runUserName, ownerUserName);

            throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// The account an interrupted run acts as, read from the account recorded on the agent.
        /// A recorded account that cannot be read or resolved yields a refusal.
        /// </summary>
        private async Task<(UserDirectoryEntry? Entity, string? Refusal)> InterruptedRunAccountAsync(Guid agentId)
        {
            // A failed read returns a refusal rather than throwing, so recovery code can refuse
            // the run in an orderly way.
            string? recorded;

            try
            {
                recorded = await _agentRepository.GetRunAccountAsync(agentId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"The run account of agent {agentId} could not be read: {ex.Message}");

                return (null, "The agent does not run: the account of its interrupted run could not be read.");
            }

            var (entity, refusal) = await AgentOwnerAccount.RecordedRunAccountAsync(recorded).ConfigureAwait(false);
            // The shared prefix is added only to a refusal; a resolved account is returned with a
            // null refusal.
            return refusal == null ? (entity, null) : (null, "The agent does not run: " + refusal + ".");
        }

        /// <summary>
        /// Refuses an interrupted run only while this pod holds the agent's execution lease.
        /// </summary>
        private async Task<bool> RefuseInterruptedRunAsync(Guid agentId, AdmissionKind kind, string source, string reason)
        {
            // The using declaration holds the lease until the method returns, so the refusal and
            // parking happen while it is held. A null lease means another holder has the agent,
            // and the method returns false without touching it.
            using var lease = await _agentRepository.TryAcquireAgentExecutionLeaseAsync(agentId);
            if (lease == null)
            {
                return false;
            }

            await RefuseAdmissionAsync(agentId, kind, source, reason);
            return true;
        }

        /// <summary>
        /// Waits until a machine slot is free; this only checks capacity and does not take a slot.
        /// Cancellation ends the wait through ThrowIfCancellationRequested, WaitAsync or Delay,
        /// each of which throws OperationCanceledException.
        /// </summary>
        private async Task WaitForExecutionSlotAsync(AgentExecution execution, string? userId, Guid? parentAgentId, string? source, CancellationToken cancellationToken)
        {
            var notifiedCapacityWait = false;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The semaphore makes each capacity check run one at a time, and it is released in
                // the finally block so the one-second delay is spent without holding it.
                await _executionSlotSemaphore.WaitAsync(cancellationToken);
                try
                {
                    if (!IsMachineCapacityReached())
                    {
                        // A free slot clears CompletedAt before the loop ends, so the execution no
                        // longer carries a completion time left over from an earlier state.
                        execution.CompletedAt = null;
                        break;
                    }
                }
                finally
                {
                    _executionSlotSemaphore.Release();
                }

                // The log entry and broadcast are sent once per wait, not once per second of
                // polling.
                if (!notifiedCapacityWait)
                {
                    notifiedCapacityWait = true;
                    await NotifyQueuedForMachineCapacityAsync(execution, userId, parentAgentId, source, "Agent is waiting for a machine execution slot");
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        /// <summary>
        /// The metadata holds the configured maximum and the current active count, for example 4
        /// and 4 when the wait began because every slot was taken.
        /// </summary>
        private async Task NotifyQueuedForMachineCapacityAsync(AgentExecution execution, string? userId, Guid? parentAgentId, string? source, string summary)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = execution.AgentId,
                RunId = execution.RunId,
                SessionId = execution.Context?.SessionId,
                UserId = userId,
                ParentAgentId = parentAgentId,
                EventType = "run",
                Stage = "waiting-for-capacity",
                Status = AgentExecutionStatus.Queued.ToString(),
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    maxRunningAgents = GetMaxRunningAgents(),
                    runningAgents = CountActivelyRunningExecutions()
                }
            });

            await BroadcastMessageToAllClients(execution, new AgentStreamMessage
            {
                Type = AgentStreamMessageType.StatusUpdate,
                Data = new AgentStatusUpdate
                {
                    Status = AgentExecutionStatus.Queued,
                    Message = "Agent queued until a machine slot is available",
                    Reason = "machineCapacity",
                    Timestamp = DateTime.UtcNow
                }
            });
        }

        /// <summary>
        /// Moves a start that stopped before its execution began back to Idle.
        /// </summary>
        private async Task SettleStartStoppedBeforeExecutionAsync(Guid agentId, AgentExecution? execution, string? source = "AgentOrchestrator.RunAgentAsync")
        {
            try
            {
                var current = await _agentRepository.GetAgentAsync(agentId);
                if (current == null || !IsRecoverableStatus(current.Status))
                {
                    return; // Gone, or another path already settled it.
                }

                // Uses the execution's cancel reason and request id, when present, so the stop
                // marker is tied to the request that was interrupted.
                await CloseInterruptedToolTurnAsync(agentId, execution?.CancelReason, execution?.Context?.RequestId);

                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = execution?.RunId,
                    SessionId = execution?.Context?.SessionId,
                    UserId = execution?.Context?.UserId,
                    ParentAgentId = current.ParentAgentId,
                    EventType = "lifecycle",
                    Stage = "status-update",
                    Status = AgentChatStatus.Idle.ToString(),
                    Source = source,
                    Summary = StoppedBeforeExecutionSummary,
                    Success = false,
                    Error = execution?.CancelReason
                });

                // Notifies the user from the execution's context when there is one, and otherwise
                // the agent's owner.
                await new AgentNotificationService(_agentRepository).SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Idle.ToString(), execution?.Context?.UserId ?? current.UserId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Could not settle agent {agentId} after a stop ended its start: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes a tool turn whose executed tool calls still await a response by adding a
        /// completed assistant stop marker.
        /// </summary>
        private async Task CloseInterruptedToolTurnAsync(Guid agentId, string? reason, Guid? requestId)
        {
            // Returns without writing anything unless the agent has executed tool calls still
            // waiting for a response.
            if (!await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(agentId))
            {
                return;
            }

            // Without a request id, this uses the usage record the repository returns for the
            // agent, and only if that record is not completed and its status is not "queued" in
            // any letter case.
            if (!requestId.HasValue)
            {
                var usage = await _agentRepository.GetRequestUsageAsync(agentId, null);
                if (usage != null &&
                    !usage.CompletedAt.HasValue &&
                    !string.Equals(usage.Status, "queued", StringComparison.OrdinalIgnoreCase))
                {
                    requestId = usage.RequestId;
                }
            }

            // The marker is saved as a completed assistant message, which closes the open tool
            // turn before the agent parks.
            await _agentRepository.AddChatMessageAsync(new AgentChatMessage
            {
                AgentId = agentId,
                Role = "assistant",
                Content = AgentStopMarker.ForReason(reason),
                RequestId = requestId,
                Name = "assistant",
                Currency = "USD",
                IsCompleted = true
            }, null);
        }

        /// <summary>
        /// Bumps the agent's approval generation, ignoring a transient write failure.
        /// </summary>
        private async Task AdvanceApprovalGenerationAsync(Guid agentId, string reason)
        {
            try
            {
                // Failures are logged and swallowed, so a failed write never blocks the cancel or
                // other transition that called this.
                await _agentRepository.IncrementApprovalGenerationAsync(agentId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Could not advance the approval generation of agent {agentId} on {reason}: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels an agent's execution
        /// </summary>
        public async Task<bool> CancelAgentAsync(Guid agentId)
        {
            // Best-effort: a failed bump must not fail the cancellation.
            await AdvanceApprovalGenerationAsync(agentId, "cancel");

            // With no local runner, this tries to stop a run still recorded elsewhere and reports
            // success only when that stop result is Stopped.
            if (!_runners.TryGetValue(agentId, out var runner))
            {
                var orphanResult = await TryStopOrphanedRunAsync(agentId, "user", false, "AgentOrchestrator.CancelAgentAsync", null);
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    "user",
                    null,
                    $"Cancel requested but no in-memory execution was found; {DescribeOrphanedRunStop(orphanResult)}");
                return orphanResult == OrphanedRunStopResult.Stopped;
            }

            var execution = runner.Execution;
            // An execution already in a terminal status gets an orphan stop only when it is no
            // longer active; one still unwinding gets no stop attempt, and the method returns
            // false.
            if (execution.Status is AgentExecutionStatus.Completed or AgentExecutionStatus.Error or AgentExecutionStatus.Cancelled)
            {
                var finished = !IsExecutionStillActive(execution);
                var orphanStop = finished
                    ? await TryStopOrphanedRunAsync(agentId, "user", false, "AgentOrchestrator.CancelAgentAsync", null)
                    : (OrphanedRunStopResult?)null;
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    execution.Status.ToString(),
                    null,
                    $"Cancel requested but execution was already {execution.Status}" + (finished
                        ? "; " + DescribeOrphanedRunStop(orphanStop)
                        : ""));
                return orphanStop == OrphanedRunStopResult.Stopped;
            }

            try
            {
                // The reason is set before the token is cancelled, so code that responds to
                // cancellation reads "user" and not an older value.
                execution.CancelReason = "user";
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    execution.CancelReason,
                    null,
                    "Cancellation token requested");

                // Request cancellation
                execution.CancellationTokenSource.Cancel();
                // The status is set to Cancelled right away instead of waiting for the execution
                // loop to notice the token.
                execution.Status = AgentExecutionStatus.Cancelled;
                execution.CompletedAt = DateTime.UtcNow;

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = execution.RunId,
                    SessionId = execution.Context?.SessionId,
                    UserId = execution.Context?.UserId,
                    EventType = "run",
                    Stage = "cancellation-requested",
                    Status = AgentExecutionStatus.Cancelled.ToString(),
                    Source = "AgentOrchestrator.CancelAgentAsync",
                    Summary = "Cancellation requested",
                    Success = false,
                    Error = execution.CancelReason
                });

                // Notify clients
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Cancelled,
                        Message = "Agent execution cancelled",
                        Reason = execution.CancelReason ?? "user",
                        Timestamp = DateTime.UtcNow
                    }
                });

                _traceLog.Info<AgentOrchestrator>($"Cancelled agent execution {agentId}");

                // Returns true once cancellation has been requested, even if the execution is
                // still unwinding.
                return true;
            }
            catch (Exception ex)
            {
                // A failure in the log write or broadcast returns false, even though the token may
                // already be cancelled and the status already Cancelled.
                _traceLog.Error<AgentOrchestrator>($"Error cancelling agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }
    }
}
