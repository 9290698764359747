/*
 * Runs AI agents in background tasks, keeping one AgentRunner per agent id in _runners and
 * streaming each run's output to the owning user over WebSockets. RunAgentAsync registers the
 * runner and resolves the agent, profile and model, then hands off to ExecuteAgentInternalAsync,
 * whose runner chunks pass through CreateStreamingCallback and BroadcastMessageToAllClients. When
 * the runner returns, the persisted agent status is read again to tell a finished run from one
 * waiting on the user. Stop, cancel, resume after approval, the queued-prompt poller, startup
 * recovery and the periodic cleanup all act on the same runner map. A separate keyed store holds
 * tool-call approvals in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Infrastructure.TraceLogging;
using Ixrovik.Models;
using Ixrovik.Operations;
using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Services;
using Ixrovik.Ai.Services.DocumentGeneration;
using Ixrovik.Ai.Services.WebPageTools;
using Ixrovik.Services;
using Ixrovik.Triggers;
using Ixrovik.Notifications;

namespace Ixrovik.Agents
{
    /// <summary>
    /// The same instance is passed as this into every AgentRunner it creates. Its approval entries
    /// for an agent are cleared when cleanup drops that agent's runner.
    /// </summary>
    public class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        /// <summary>
        /// Holds one runner per agent id. Finished runners stay in the map so GetAgentExecution can
        /// still report them. They leave through cleanup, Dispose, a setup failure, or a later run
        /// or queue trigger that finds them no longer Running or Queued.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AgentRunner> _runners = new();
        private readonly IAgentRepository _agentRepository;
        private readonly EditSessions _sessions;
        /// <summary>
        /// The quota, browse history, favorites and document services are only forwarded to each
        /// new AgentRunner; the orchestrator never calls them itself.
        /// </summary>
        private readonly Ixrovik.Ai.QuotaService _quotaService;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly Ixrovik.UserFavorites.UserFavoritesService _userFavoritesService;
        private readonly IAgentDocumentRepository _documentRepository;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Also only forwarded to runners, alongside the services above.
        /// </summary>
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        /// <summary>
        /// GetOrCreateAgentWithConfigAsync uses this to apply a profile's preload skills and to
        /// reload the agent's active skill ids on every run.
        /// </summary>
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        /// <summary>
        /// Optional. When null, TryDeactivateAgentSubscriptionsAsync returns without touching
        /// subscriptions; nothing else in this class reads it.
        /// </summary>
        private readonly IAgentTriggerService _agentTriggerService;
        /// <summary>
        /// Optional. When null, every notification helper (subscribe, unsubscribe, notify, delete)
        /// returns at once, so runs proceed without notifications.
        /// </summary>
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Optional. When this is null, LogPersistentEventAsync turns every persistent log call
        /// into a completed task.
        /// </summary>
        private readonly IAgentPersistentLogService _persistentLogService;
        /// <summary>
        /// Assigned without the null check the other required dependencies get, and only forwarded
        /// to runners.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;
        /// <summary>
        /// Fires every five minutes, the first time five minutes after construction, and calls
        /// CleanupCompletedAgentsAsync with a one-hour age threshold.
        /// </summary>
        private readonly Timer _cleanupTimer;
        /// <summary>
        /// Polls for agents with pending queued prompts. GetQueuedPromptsPollingInterval supplies
        /// the interval, which serves as both the first delay and the period.
        /// </summary>
        private readonly Timer _queuedPromptsTimer;

        // In-memory approval storage for tool call approvals
        // Key: (agentId, toolCallId), Value: InMemoryApproval
        private readonly ConcurrentDictionary<(Guid AgentId, string ToolCallId), InMemoryApproval> _pendingApprovals = new();

        // Track agents currently being resumed to prevent duplicate executions
        // (e.g., batch approve/reject while already resuming)
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _activeResumes = new();
        /// <summary>
        /// Holds 0 when idle and 1 while ProcessQueuedPromptsForIdleAgentsAsync runs. It is
        /// switched with Interlocked, so a timer tick that fires during a slow pass exits instead
        /// of starting a second pass.
        /// </summary>
        private int _isProcessingQueuedPrompts;

        /// <summary>
        /// All fields are set before the timers are created because their callbacks read _runners,
        /// _sessions and _agentRepository. Recovery is started last and not awaited, so the
        /// constructor returns before any agent is restarted.
        /// </summary>
        public AgentOrchestrator(
            IAgentRepository agentRepository,
            EditSessions sessions,
            Ixrovik.Ai.QuotaService quotaService,
            UserBrowseHistoryStore userBrowseHistoryStore,
            Ixrovik.UserFavorites.UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            ItemCollectionStore collectionStore,
            IAgentTriggerService agentTriggerService = null,
            INotificationService notificationService = null,
            IAgentPersistentLogService persistentLogService = null)
        {
            // Required dependencies fail fast here. The three trailing optional services may stay
            // null, and every method that uses them checks for that.
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _quotaService = quotaService ?? throw new ArgumentNullException(nameof(quotaService));
            _userBrowseHistoryStore = userBrowseHistoryStore ?? throw new ArgumentNullException(nameof(userBrowseHistoryStore));
            _userFavoritesService = userFavoritesService ?? throw new ArgumentNullException(nameof(userFavoritesService));
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _agentFunctionsFactory = agentFunctionsFactory ?? throw new ArgumentNullException(nameof(agentFunctionsFactory));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _agentTriggerService = agentTriggerService;
            _notificationService = notificationService;
            _persistentLogService = persistentLogService;
            _collectionStore = collectionStore;

            _cleanupTimer = new Timer(async _ => await CleanupCompletedAgentsAsync(TimeSpan.FromHours(1)), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

            // Read once, so changing the environment variable later has no effect on this
            // instance.
            var queuedPromptsPollingInterval = GetQueuedPromptsPollingInterval();
            _queuedPromptsTimer = new Timer(async _ => await ProcessQueuedPromptsForIdleAgentsAsync(), null, queuedPromptsPollingInterval, queuedPromptsPollingInterval);

            // Run recovery automatically on application restart
            // Runs asynchronously in background to avoid blocking startup
            Task.Run(async () => await EnsureRecoveryAsync());
        }

        // Track if recovery has been attempted to avoid running multiple times
        private bool _recoveryCompleted = false;
        /// <summary>
        /// Allows one recovery pass at a time; EnsureRecoveryAsync holds it around the second check
        /// of _recoveryCompleted.
        /// </summary>
        private readonly SemaphoreSlim _recoverySemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set at the end of Dispose. RunAgentAsync throws when it is set, while the queued-prompt
        /// poller and TriggerAgentForQueuedPromptsAsync just return.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Maps any input onto one of three modes. Blank or unknown values become supervised; known
        /// values are trimmed and lowercased. So " Autonomous " yields autonomous, and "readonly"
        /// without the hyphen yields supervised.
        /// </summary>
        private static string NormalizeAgentMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                return "supervised";
            }

            var normalizedMode = mode.Trim().ToLowerInvariant();
            if (normalizedMode == "supervised" ||
                normalizedMode == "autonomous" ||
                normalizedMode == "read-only")
            {
                return normalizedMode;
            }

            return "supervised";
        }

        /// <summary>
        /// Returns the trimmed caller-supplied source, or the fallback when the source is null or
        /// whitespace, so diagnostics never record an empty source.
        /// </summary>
        private static string NormalizeDiagnosticSource(string source, string fallback)
        {
            return string.IsNullOrWhiteSpace(source) ? fallback : source.Trim();
        }

        /// <summary>
        /// Reads the poll interval in whole seconds. Unset, non-numeric, zero or negative values
        /// fall back to 5 seconds. "30" gives 30 seconds, while "2.5" gives 5 because int.TryParse
        /// rejects it.
        /// </summary>
        private static TimeSpan GetQueuedPromptsPollingInterval()
        {
            var rawValue = Environment.GetEnvironmentVariable("IXROVIK_QUEUED_PROMPTS_POLL_SECONDS");
            if (!int.TryParse(rawValue, out var seconds) || seconds <= 0)
            {
                seconds = 5;
            }

            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// The null-conditional call yields null when no persistent log service was injected, and
        /// ?? replaces that with a completed task so callers can always await.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Returns null for blank input; otherwise trims and cuts to maxLength, appending an
        /// ellipsis. A 250-character value with the default 200 becomes 200 characters plus "...",
        /// so the result can run three characters past maxLength.
        /// </summary>
        private static string BuildLogPreview(string? value, int maxLength = 200)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();
            return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Matches the teardown text exactly after trimming, ignoring case; a null reason compares
        /// as null and returns false.
        /// </summary>
        private static bool IsTestTeardownReason(string reason)
        {
            return string.Equals(reason?.Trim(), "Closed by test teardown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Teardown closures are written at Debug and every other closure at Info; a null reason is
        /// shown as "None provided".
        /// </summary>
        private void LogAgentClosure(string action, Guid agentId, string? reason)
        {
            var message = $"{action} agent {agentId}. Reason: {reason ?? "None provided"}";
            if (IsTestTeardownReason(reason))
            {
                _traceLog.Debug<AgentOrchestrator>(message);
            }
            else
            {
                _traceLog.Info<AgentOrchestrator>(message);
            }
        }

        /// <summary>
        /// Records a diagnostic event describing the persisted conversation after a run step:
        /// message counts, unfinished assistant messages and tool calls, and the newest assistant
        /// message. Any failure, including the repository read, is reduced to a warning, so the
        /// snapshot never alters the run it describes.
        /// </summary>
        private async Task LogPersistedExecutionSnapshotAsync(
            Guid agentId,
            Guid? runId,
            Guid? sessionId,
            string? userId,
            Guid? parentAgentId,
            string source,
            string stage,
            string summary)
        {
            try
            {
                // Messages are loaded here because every count in the payload is derived from
                // them.
                var persistedAgent = await _agentRepository.GetAgentAsync(agentId, includeMessages: true);
                // A missing agent yields an empty list, so all counts are zero and Status is
                // logged as null.
                var messages = persistedAgent?.Messages ?? new List<AgentChatMessage>();
                // Role is compared without case, so "Assistant" and "assistant" both count.
                var assistantMessages = messages.Where(message => string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase)).ToList();
                var incompleteAssistantMessages = assistantMessages.Where(message => !message.IsCompleted).ToList();
                // Only tool calls on assistant messages are inspected; a message with a null
                // ToolCalls list contributes nothing.
                var incompleteToolCalls = assistantMessages
                    .SelectMany(message => message.ToolCalls ?? new List<AgentToolCall>())
                    .Where(toolCall => !toolCall.IsCompleted)
                    .ToList();
                // Picks the newest message by MessageIndex, with CreatedDate breaking ties between
                // messages that share an index.
                var latestAssistantMessage = assistantMessages
                    .OrderByDescending(message => message.MessageIndex)
                    .ThenByDescending(message => message.CreatedDate)
                    .FirstOrDefault();

                // The payload is bounded: the status message preview is capped at 300 characters,
                // the list holds at most the first 10 incomplete tool calls, and the content
                // preview is capped at 200 characters by BuildLogPreview.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = runId,
                    SessionId = sessionId,
                    UserId = userId,
                    ParentAgentId = parentAgentId,
                    EventType = "diagnostic",
                    Stage = stage,
                    Status = persistedAgent?.Status.ToString(),
                    Source = source,
                    Summary = summary,
                    Payload = new
                    {
                        Status = persistedAgent?.Status.ToString(),
                        StatusMessage = BuildLogPreview(persistedAgent?.StatusMessage, 300),
                        MessageCount = messages.Count,
                        AssistantMessageCount = assistantMessages.Count,
                        IncompleteAssistantMessageCount = incompleteAssistantMessages.Count,
                        IncompleteToolCallCount = incompleteToolCalls.Count,
                        IncompleteToolCalls = incompleteToolCalls
                            .Take(10)
                            .Select(toolCall => new
                            {
                                toolCall.ToolCallId,
                                toolCall.FunctionName,
                                toolCall.MessageId
                            })
                            .ToList(),
                        LatestAssistantMessage = latestAssistantMessage == null ? null : new
                        {
                            latestAssistantMessage.Id,
                            latestAssistantMessage.MessageIndex,
                            latestAssistantMessage.IsCompleted,
                            ContentLength = latestAssistantMessage.Content?.Length ?? 0,
                            ToolCallCount = latestAssistantMessage.ToolCalls?.Count ?? 0,
                            IncompleteToolCallCount = latestAssistantMessage.ToolCalls?.Count(toolCall => !toolCall.IsCompleted) ?? 0,
                            ContentPreview = BuildLogPreview(latestAssistantMessage.Content)
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"[PERSISTENT LOG] Failed to capture execution snapshot for agent {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up a Guid in AdditionalData by walking every entry, so the key matches regardless
        /// of case. A Guid value is returned as it is; other values are parsed from ToString(). An
        /// entry that matches the key but holds an unparseable value is skipped and the search
        /// continues, so {"ProjectId": "abc"} yields null.
        /// </summary>
        private static Guid? TryReadAdditionalDataGuid(AgentContextData? context, string key)
        {
            if (context?.AdditionalData == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            foreach (var kvp in context.AdditionalData)
            {
                if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) || kvp.Value == null)
                {
                    continue;
                }

                if (kvp.Value is Guid guidValue)
                {
                    return guidValue;
                }

                if (Guid.TryParse(kvp.Value.ToString(), out var parsedGuid))
                {
                    return parsedGuid;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the one-line detail stored by AgentRunDiagnosticsStore. For a request with no
        /// prompt and no model it reads like "sessionId=…; profileId=…; mode=supervised;
        /// hasPrompt=False; promptLength=0; hasContext=False; skipInteractive=False; userId=". The
        /// "modelId=…" part is added only when a model id was given.
        /// </summary>
        private static string BuildRunRequestDiagnosticsDetail(RunAgentRequest request)
        {
            if (request == null)
            {
                return null;
            }

            var details = new List<string>
            {
                $"sessionId={request.SessionId}",
                $"profileId={request.ProfileId}",
                $"mode={NormalizeAgentMode(request.Mode)}",
                $"hasPrompt={!string.IsNullOrWhiteSpace(request.Message)}",
                $"promptLength={request.Message?.Length ?? 0}",
                $"hasContext={request.Context != null}",
                $"skipInteractive={request.SkipInteractiveInstructions}",
                $"userId={request.UserId ?? string.Empty}"
            };

            if (!string.IsNullOrWhiteSpace(request.ModelId))
            {
                details.Add("modelId=" + request.ModelId);
            }

            return string.Join("; ", details);
        }

        /// <summary>
        /// Starts a run and returns as soon as the background task is scheduled; on success the
        /// returned status is Queued. An agent already Running or Queued gets its existing
        /// execution back instead of a second run. Failures inside the setup block are logged and
        /// returned as an Error response rather than thrown.
        /// </summary>
        public async Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AgentOrchestrator));

            // Request diagnostics are written before any duplicate check, so requests that end up
            // skipped still appear in AgentRunDiagnosticsStore.
            var triggerSource = NormalizeDiagnosticSource(request?.TriggerSource, "AgentOrchestrator.RunAgentAsync");
            AgentRunDiagnosticsStore.RecordRunRequest(
                request.AgentId,
                triggerSource,
                BuildRunRequestDiagnosticsDetail(request),
                DateTime.UtcNow);
            // RunId is null because no run id exists until the execution context is built below.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = request.AgentId,
                RunId = null,
                SessionId = request.SessionId,
                UserId = request.UserId,
                EventType = "run",
                Stage = "requested",
                Status = AgentExecutionStatus.Queued.ToString(),
                Source = triggerSource,
                Summary = "Agent run requested",
                Payload = new
                {
                    request.Message,
                    request.Mode,
                    request.ModelId,
                    request.ProfileId,
                    request.TriggerSource
                }
            });

            // Create or get agent runner
            if (_runners.TryGetValue(request.AgentId, out var existingRunner))
            {
                // Only Running and Queued block a new run. WaitingForApproval, Completed, Error
                // and Cancelled fall through, and the old runner is dropped so a fresh one can be
                // registered.
                if (existingRunner.Execution.Status == AgentExecutionStatus.Running ||
                    existingRunner.Execution.Status == AgentExecutionStatus.Queued)
                {
                    AgentRunDiagnosticsStore.RecordNote(
                        request.AgentId,
                        triggerSource,
                        $"Run request returned existing execution with status={existingRunner.Execution.Status}");
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = existingRunner.Execution?.RunId,
                        SessionId = request.SessionId,
                        UserId = request.UserId,
                        EventType = "run",
                        Stage = "skipped",
                        Status = existingRunner.Execution?.Status.ToString(),
                        Source = triggerSource,
                        Summary = "Run request returned existing execution"
                    });
                    return new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = existingRunner.Execution.Status,
                        Message = "Agent is already running",
                        StartedAt = existingRunner.Execution.StartedAt
                    };
                }

                // This removal must come before the TryAdd below, which fails while any entry for
                // this agent id remains.
                _runners.TryRemove(request.AgentId, out _);
            }

            // Every step from building the context to scheduling the background task sits inside
            // this try. A failure at any of them removes the runner from the map and yields an
            // Error response.
            try
            {
                // Create execution context
                var context = new AgentExecutionContext
                {
                    RunId = Guid.NewGuid(),
                    SessionId = request.SessionId,
                    SystemPromptOverride = request.SystemPromptOverride,
                    Mode = request.Mode,
                    ModelId = request.ModelId,
                    UserId = request.UserId,
                    UserDisplayName = request.UserDisplayName,
                    Deterministic = request.Deterministic,
                    Seed = request.Seed,
                    Context = request.Context ?? new AgentContextData(),
                    SkipInteractiveInstructions = request.SkipInteractiveInstructions // Store flag in context for persistence
                };

                // Create runner and initialize execution
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A new runner is built for every run, and this orchestrator is passed in along
                // with the shared services.
                var runner = new AgentRunner(_agentRepository, _quotaService, _userBrowseHistoryStore, _userFavoritesService, _documentRepository, _traceLog, _agentFunctionsFactory, this, _collectionStore);
                // cts is linked to the caller's token, so cancelling that token also cancels the
                // run. The linked source is handed to the runner together with the context.
                runner.InitializeExecution(request.AgentId, context, cts);

                // TryAdd fails when another request registered a runner for the same agent between
                // the removal above and this point.
                if (!_runners.TryAdd(request.AgentId, runner))
                {
                    // Another concurrent startup won the race. If the winner is already
                    // executing, return its existing state.
                    if (_runners.TryGetValue(request.AgentId, out var raceWinner)
                        && (raceWinner.Execution.Status == AgentExecutionStatus.Running
                            || raceWinner.Execution.Status == AgentExecutionStatus.Queued))
                    {
                        // The winner is active, so this request reports the winner's state instead
                        // of starting its own run, and the runner built here is discarded.
                        AgentRunDiagnosticsStore.RecordNote(
                            request.AgentId,
                            triggerSource,
                            $"Run request lost startup race to execution with status={raceWinner.Execution.Status}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = raceWinner.Execution?.RunId,
                            SessionId = request.SessionId,
                            UserId = request.UserId,
                            EventType = "run",
                            Stage = "startup-race",
                            Status = raceWinner.Execution?.Status.ToString(),
                            Source = triggerSource,
                            Summary = "Run request lost startup race"
                        });
                        return new RunAgentResponse
                        {
                            AgentId = request.AgentId,
                            Status = raceWinner.Execution.Status,
                            Message = "Agent is already running",
                            StartedAt = raceWinner.Execution.StartedAt
                        };
                    }

                    // The winner exists but is not active, or vanished before TryGetValue. Either
                    // way this request starts nothing, reports Queued, and logs the RunId it had
                    // generated.
                    AgentRunDiagnosticsStore.RecordNote(
                        request.AgentId,
                        triggerSource,
                        "Run request startup skipped because another execution won the startup race");
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = context.RunId,
                        SessionId = request.SessionId,
                        UserId = request.UserId,
                        EventType = "run",
                        Stage = "startup-skipped",
                        Status = AgentExecutionStatus.Queued.ToString(),
                        Source = triggerSource,
                        Summary = "Run request startup skipped"
                    });
                    return new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = AgentExecutionStatus.Queued,
                        Message = "Agent startup skipped because another execution was already started"
                    };
                }

                var execution = runner.Execution;

                // Get session (with fallback for ephemeral connections)
                var session = _sessions.GetSessionIfExists(context.SessionId);
                // Without a live session, a minimal one is built from the context's user so the
                // lookups below still have a user to run under.
                if (session == null)
                {
                    // Fallback to minimal session for ephemeral operations (MCP, headless agents)
                    session = new EditSession
                    {
                        SessionId = context.SessionId,
                        User = new User
                        {
                            Name = context.UserId,
                            FullName = context.UserDisplayName,
                            Ai = true
                        }
                    };
                    _traceLog.Debug<AgentOrchestrator>($"Created ephemeral session for startup of agent {request.AgentId}");
                }

                // Get or create agent and profile (needed for name in notification)
                var (agent, profile, model) = await GetOrCreateAgentWithConfigAsync(
                    request.AgentId,
                    request.ProfileId,
                    context,
                    session,
                    request.Name
                );

                // Get agent name for notification
                var agentName = agent?.Name ?? (string.IsNullOrWhiteSpace(request.Name) ? "Agent" : request.Name);

                // Send initial notification that agent is starting
                AgentRunDiagnosticsStore.RecordProduced(request.AgentId, "agent:run:start", null, agentName, DateTime.UtcNow);
                // On a first run the call above has already created and stored the agent. The
                // second call inside ExecuteAgentInternalAsync therefore reads it back and only
                // reapplies preload skills and reloads skill ids.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = request.AgentId,
                    RunId = execution.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "run",
                    Stage = "started",
                    Status = AgentExecutionStatus.Queued.ToString(),
                    Source = triggerSource,
                    Summary = $"Agent run started for {agentName}"
                });
                // Sent directly through Websockets rather than BroadcastMessageToAllClients, so it
                // takes no sequence number; the display name falls back to the user id.
                Websockets.BroadcastAgentRunStart(
                    request.AgentId,
                    agentName,
                    request.UserId,
                    request.UserDisplayName ?? request.UserId,
                    DateTime.UtcNow,
                    autoSelect: request.AutoSelect,
                    startProfileId: request.StartProfileId,
                    startProfileName: request.StartProfileName);

                // Auto-subscribe the user to agent-run notifications so they receive
                // completion/error notifications. This ensures background agent runs
                // always notify the user in the notification panel.
                await TryAutoSubscribeAgentRunAsync(request.AgentId, request.UserId);

                // This Queued status is the first message routed through
                // BroadcastMessageToAllClients for the execution, so it takes the first sequence
                // number handed out.
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Queued,
                        Message = "Agent queued for execution",
                        Timestamp = DateTime.UtcNow
                    }
                });

                // Start background execution
                execution.ExecutionTask = Task.Run(async () =>
                {
                    // Task.Run receives cts.Token. If the run is cancelled before the delegate
                    // starts, the task ends cancelled without reaching any of the status updates
                    // below.
                    try
                    {
                        // The status turns Running only once the delegate runs. Until then,
                        // duplicate checks and GetRunningAgents see the status InitializeExecution
                        // set.
                        execution.Status = AgentExecutionStatus.Running;
                        execution.CompletedAt = null;

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = execution.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "run",
                            Stage = "executing",
                            Status = AgentExecutionStatus.Running.ToString(),
                            Source = "AgentOrchestrator.RunAgentAsync",
                            Summary = "Background execution started"
                        });

                        // Only the final Completed or Error message from ExecuteAgentInternalAsync
                        // goes through this onMessage; runner output is streamed by the callback
                        // that method builds. Exceptions it rethrows land in the catch blocks
                        // below.
                        await ExecuteAgentInternalAsync(request.AgentId, request.ProfileId, request.Message, execution.Context, msg => {
                            _traceLog.Debug<AgentOrchestrator>($"EXECUTION: Broadcasting message Type={msg.Type} for agent {request.AgentId}");
                            return BroadcastMessageToAllClients(execution, msg);
                        }, cts.Token, request.Name);

                        // Update execution status ONLY after ExecuteAgentInternalAsync completes
                        // Check if agent is waiting for user action (approval or input) - if so, don't mark as completed
                        var agentAfterExecution = await _agentRepository.GetAgentAsync(
                            request.AgentId, includeMessages: false, includeToolCallLogs: false);

                        // The persisted status decides the in-memory one. WaitingForApproval,
                        // WaitingForInput and CostLimitReached all map to WaitingForApproval.
                        // Error maps to Error with the stored message. Any other status, or a
                        // missing agent, counts as Completed.
                        if (agentAfterExecution?.Status == AgentChatStatus.WaitingForApproval ||
                            agentAfterExecution?.Status == AgentChatStatus.WaitingForInput)
                        {
                            _traceLog.Info<AgentOrchestrator>($"EXECUTION: Agent {request.AgentId} is waiting for user input/approval - not marking as completed");
                            execution.Status = AgentExecutionStatus.WaitingForApproval;
                        }
                        else if (agentAfterExecution?.Status == AgentChatStatus.CostLimitReached)
                        {
                            _traceLog.Info<AgentOrchestrator>($"EXECUTION: Agent {request.AgentId} reached cost limit - keeping streams open for user to extend");
                            execution.Status = AgentExecutionStatus.WaitingForApproval;
                        }
                        else if (agentAfterExecution?.Status == AgentChatStatus.Error)
                        {
                            _traceLog.Warn<AgentOrchestrator>($"EXECUTION: Agent {request.AgentId} finished with Error status - marking as Failed");
                            execution.Status = AgentExecutionStatus.Error;
                            // Falls back to a fixed text when the agent stored no status message.
                            execution.Error = agentAfterExecution.StatusMessage ?? "Agent execution failed";
                        }
                        else
                        {
                            // Mark execution as complete only if agent is not waiting for user action and not in error state
                            execution.Status = AgentExecutionStatus.Completed;
                            // Only this branch logs success, broadcasts the Completed status and
                            // notifies subscribers, passing request.UserId as excludeUserId. The
                            // waiting and error branches send nothing at this point.
                            await LogPersistentEventAsync(new AgentPersistentLogEvent
                            {
                                AgentId = request.AgentId,
                                RunId = execution.RunId,
                                SessionId = context.SessionId,
                                UserId = context.UserId,
                                ParentAgentId = agent?.ParentAgentId,
                                EventType = "run",
                                Stage = "completed",
                                Status = AgentExecutionStatus.Completed.ToString(),
                                Source = "AgentOrchestrator.RunAgentAsync",
                                Summary = "Agent execution completed successfully",
                                Success = true
                            });

                            // Send completion notification to all clients
                            await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                            {
                                Type = AgentStreamMessageType.StatusUpdate,
                                Data = new AgentStatusUpdate
                                {
                                    Status = AgentExecutionStatus.Completed,
                                    Message = "Agent execution completed successfully",
                                    Timestamp = DateTime.UtcNow
                                }
                            });

                            // Notify agent-run notification subscribers of completion
                            await NotifyAgentRunSubscribersAsync(
                                request.AgentId,
                                "agent-notification",
                                "Agent completed",
                                $"Agent '{agentName}' completed successfully.",
                                request.UserId);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when the linked token is cancelled through Stop, Cancel or the
                        // caller. The stopping call set CancelReason; when it is absent,
                        // "cancellation" is reported.
                        execution.Status = AgentExecutionStatus.Cancelled;
                        AgentRunDiagnosticsStore.RecordCancellationObserved(
                            request.AgentId,
                            "AgentOrchestrator.RunAgentAsync",
                            $"Background execution observed cancellation. cancelReason={execution.CancelReason ?? "cancellation"}");

                        await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.StatusUpdate,
                            Data = new AgentStatusUpdate
                            {
                                Status = AgentExecutionStatus.Cancelled,
                                Message = "Agent execution was cancelled",
                                Reason = execution.CancelReason ?? "cancellation",
                                Timestamp = DateTime.UtcNow
                            }
                        });

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = execution.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "run",
                            Stage = "cancelled",
                            Status = AgentExecutionStatus.Cancelled.ToString(),
                            Source = "AgentOrchestrator.RunAgentAsync",
                            Summary = "Background execution observed cancellation",
                            Success = false,
                            Error = execution.CancelReason
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any other failure marks the execution Error with the exception message,
                        // including one that ExecuteAgentInternalAsync rethrew after storing the
                        // Error status.
                        _traceLog.Error<AgentOrchestrator>($"Error executing agent {request.AgentId}: {ex.Message}", ex);
                        execution.Status = AgentExecutionStatus.Error;
                        execution.Error = ex.Message;

                        // Send error notification to all clients
                        await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.StatusUpdate,
                            Data = new AgentStatusUpdate
                            {
                                Status = AgentExecutionStatus.Error,
                                Message = $"Agent execution failed: {ex.Message}",
                                Timestamp = DateTime.UtcNow
                            }
                        });

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = execution.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "run",
                            Stage = "failed",
                            Status = AgentExecutionStatus.Error.ToString(),
                            Source = "AgentOrchestrator.RunAgentAsync",
                            Summary = "Background execution failed",
                            Success = false,
                            Error = ex.Message
                        });

                        await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.Error,
                            Error = ex.ToString()
                        });

                        // Notify agent-run notification subscribers of error
                        await NotifyAgentRunSubscribersAsync(
                            request.AgentId,
                            "agent-notification",
                            "Agent error",
                            $"Agent '{agentName}' failed: {ex.Message}",
                            request.UserId);
                    }
                }, cts.Token);

                // StartedAt comes from the execution initialized above; the caller does not wait
                // for the run.
                return new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = AgentExecutionStatus.Queued,
                    Message = "Agent started successfully",
                    StartedAt = execution.StartedAt
                };
            }
            catch (Exception ex)
            {
                // Clean up failed runner
                _runners.TryRemove(request.AgentId, out _);

                _traceLog.Error<AgentOrchestrator>($"Error starting agent {request.AgentId}: {ex.Message}", ex);

                // StartedAt is the time of failure, since no execution started.
                return new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = AgentExecutionStatus.Error,
                    Message = ex.Message,
                    StartedAt = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Cancels the running agent execution. Does not close the connection.
        /// </summary>
        public async Task<bool> CancelAgentAsync(Guid agentId)
        {
            // Returns false without any effect when no runner is registered for the agent.
            if (!_runners.TryGetValue(agentId, out var runner)) {
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    "user",
                    null,
                    "Cancel requested but no in-memory execution was found");
                return false;
            }

            var execution = runner.Execution;

            // Runs already in a terminal state are left alone; WaitingForApproval, Running and
            // Queued can all be cancelled.
            if (execution.Status == AgentExecutionStatus.Completed ||
                execution.Status == AgentExecutionStatus.Error ||
                execution.Status == AgentExecutionStatus.Cancelled)
            {
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    execution.Status.ToString(),
                    null,
                    $"Cancel requested but execution was already {execution.Status}");
                return false;
            }

            try
            {
                // CancelReason is set before the token is cancelled, so the background task's
                // cancellation handler reports "user".
                execution.CancelReason = "user";
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    agentId,
                    "AgentOrchestrator.CancelAgentAsync",
                    execution.CancelReason,
                    null,
                    "Cancellation token requested");
                // The token is cancelled and the status set without waiting for the task. If the
                // task observes the cancellation, its own handler sets Cancelled again.
                execution.CancellationTokenSource.Cancel();
                execution.Status = AgentExecutionStatus.Cancelled;
                // CompletedAt lets CleanupCompletedAgentsAsync drop this runner an hour later.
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

                // Immediately notify all clients that the agent has been stopped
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
                return true;
            }
            catch (Exception ex)
            {
                // Returns false if cancelling, logging or broadcasting throws; by then the token
                // may already have been cancelled.
                _traceLog.Error<AgentOrchestrator>($"Error cancelling agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Stops the running agent execution. Does not close the connection.
        /// </summary>
        public async Task<StopAgentResponse> StopAgentAsync(StopAgentRequest request)
        {
            // Follows the same flow as CancelAgentAsync, but takes a caller-supplied reason,
            // source and requester, and returns a response object instead of a bool.
            var stopSource = NormalizeDiagnosticSource(request?.Source, "AgentOrchestrator.StopAgentAsync");
            if (!_runners.TryGetValue(request.AgentId, out var runner))
            {
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    request.AgentId,
                    stopSource,
                    request?.Reason,
                    request?.RequestedBy,
                    "Stop requested but no in-memory execution was found");
                return new StopAgentResponse
                {
                    AgentId = request.AgentId,
                    Success = false,
                    Message = "Agent is not currently running"
                };
            }

            var execution = runner.Execution;

            if (execution.Status == AgentExecutionStatus.Completed ||
                execution.Status == AgentExecutionStatus.Error ||
                execution.Status == AgentExecutionStatus.Cancelled)
            {
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    request.AgentId,
                    stopSource,
                    request?.Reason,
                    request?.RequestedBy,
                    $"Stop requested but execution was already {execution.Status}");
                // The status name is lowercased, giving for example "Agent is already cancelled".
                return new StopAgentResponse
                {
                    AgentId = request.AgentId,
                    Success = false,
                    Message = $"Agent is already {execution.Status.ToString().ToLower()}"
                };
            }

            try
            {
                // A blank reason becomes "user", matching CancelAgentAsync.
                execution.CancelReason = string.IsNullOrWhiteSpace(request.Reason) ? "user" : request.Reason;
                AgentRunDiagnosticsStore.RecordCancellationRequest(
                    request.AgentId,
                    stopSource,
                    execution.CancelReason,
                    request.RequestedBy,
                    "Cancellation token requested");
                execution.CancellationTokenSource.Cancel();
                execution.Status = AgentExecutionStatus.Cancelled;
                execution.CompletedAt = DateTime.UtcNow;
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = request.AgentId,
                    RunId = execution.RunId,
                    SessionId = execution.Context?.SessionId,
                    UserId = execution.Context?.UserId,
                    EventType = "run",
                    Stage = "cancellation-requested",
                    Status = AgentExecutionStatus.Cancelled.ToString(),
                    Source = stopSource,
                    Summary = "Stop requested for agent execution",
                    Success = false,
                    Error = execution.CancelReason,
                    Metadata = new
                    {
                        request.RequestedBy
                    }
                });

                // Immediately notify all clients that the agent has been stopped
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Cancelled,
                        Message = $"Agent execution stopped: {request.Reason ?? "No reason provided"}",
                        Reason = execution.CancelReason,
                        Timestamp = DateTime.UtcNow
                    }
                });

                // The trace log uses the raw request reason, which may be empty even though
                // CancelReason was defaulted to "user".
                _traceLog.Info<AgentOrchestrator>($"Stopped agent execution {request.AgentId}. Reason: {request.Reason}");
                // With Reason "timeout" the message reads "Agent stopped successfully: timeout"; a
                // blank reason leaves only the first sentence.
                return new StopAgentResponse
                {
                    AgentId = request.AgentId,
                    Success = true,
                    Message = "Agent stopped successfully" + (string.IsNullOrWhiteSpace(request.Reason) ? "" : $": {request.Reason}")
                };
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error stopping agent {request.AgentId}: {ex.Message}", ex);
                return new StopAgentResponse
                {
                    AgentId = request.AgentId,
                    Success = false,
                    Message = $"Failed to stop agent: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Soft-closes an agent by setting status to Closed.
        /// The agent data is preserved and can be resumed by clicking Retry.
        /// </summary>
        public async Task<bool> SoftCloseAgentAsync(Guid agentId, string? reason = null, string? userId = null)
        {
            // Changes only the stored status; a runner still in the map is not stopped. It then
            // deactivates subscriptions, unsubscribes the user, tells that user the agent closed,
            // and returns the result of the status update.
            try
            {
                // Update agent status to Closed (data preserved)
                var updated = await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed);

                await TryDeactivateAgentSubscriptionsAsync(agentId);
                await TryUnsubscribeAgentRunAsync(agentId, userId);
                await TrySendAgentClosedNotificationAsync(agentId, userId);

                LogAgentClosure("Soft-closed", agentId, reason);
                return updated;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error soft-closing agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Closes an agent by stopping execution and setting status to Closed.
        /// </summary>
        public async Task<bool> CloseAgentAsync(Guid agentId, string? reason = null, string? userId = null)
        {
            // Stops first, then follows the same steps as SoftCloseAgentAsync. StopAgentAsync
            // reports "not running" as a response instead of throwing, so closing an idle agent
            // carries on.
            try
            {
                // First stop the agent if it's running
                await StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = reason ?? "Agent closed",
                    Source = "AgentOrchestrator.CloseAgentAsync",
                    RequestedBy = userId
                });

                // Then update status to Closed
                var updated = await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed);

                await TryDeactivateAgentSubscriptionsAsync(agentId);
                await TryUnsubscribeAgentRunAsync(agentId, userId);
                await TrySendAgentClosedNotificationAsync(agentId, userId);

                LogAgentClosure("Closed", agentId, reason);
                return updated;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error closing agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Deactivation goes through the repository, but only when a trigger service was injected.
        /// Failures become warnings so the close still completes.
        /// </summary>
        private async Task TryDeactivateAgentSubscriptionsAsync(Guid agentId)
        {
            if (_agentTriggerService == null)
            {
                return;
            }

            try
            {
                await _agentRepository.DeactivateSubscriptionsForAgentAsync(agentId);
            }
            catch (Exception deactivateEx)
            {
                _traceLog.Warn<AgentOrchestrator>($"Failed to deactivate trigger subscriptions for closed agent {agentId}: {deactivateEx.Message}");
            }
        }

        /// <summary>
        /// Sends agent:run:closed only to the given user; with no user id nothing is sent. The work
        /// is synchronous, so the returned task is already complete.
        /// </summary>
        private static Task TrySendAgentClosedNotificationAsync(Guid agentId, string? userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return Task.CompletedTask;
            }

            Websockets.SendMessageToUser("agent:run:closed", new AgentRunClosedPayload
            {
                AgentId = agentId.ToString()
            }, userId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the current execution status of an agent.
        /// </summary>
        public AgentExecution? GetAgentExecution(Guid agentId)
        {
            // Returns whatever execution is in the map, including finished ones not yet cleaned
            // up, or null when there is none.
            _runners.TryGetValue(agentId, out var runner);
            return runner?.Execution;
        }

        /// <summary>
        /// Live update for execution settings.
        /// When executing, we route through RunAgentAsync which intentionally avoids starting
        /// overlapping executions, so mutate the active context used by the running runner instead.
        /// </summary>
        public LiveExecutionSettingsUpdateResult UpdateLiveExecutionSettings(
            Guid agentId,
            string? mode = null,
            string? modelId = null)
        {
            // Every field keeps its default when no in-memory execution with a context exists,
            // which callers can detect through HasInMemoryExecution.
            var result = new LiveExecutionSettingsUpdateResult
            {
                HasInMemoryExecution = false,
                ExecutionStatus = null,
                PreviousMode = null,
                CurrentMode = null,
                PreviousModelId = null,
                CurrentModelId = null,
                ModeUpdated = false,
                ModelUpdated = false
            };

            if (!_runners.TryGetValue(agentId, out var runner))
                return result;

            var execution = runner?.Execution;
            var context = execution?.Context;

            // A runner without an execution or context is treated the same as no runner.
            if (execution == null || context == null)
            {
                return result;
            }

            result.HasInMemoryExecution = true;
            result.ExecutionStatus = execution.Status.ToString();

            // Previous values are read before any change. The mode is normalized, so a context
            // with no mode reports supervised.
            result.PreviousMode = NormalizeAgentMode(context.Mode);
            result.PreviousModelId = context.ModelId;

            if (!string.IsNullOrWhiteSpace(mode))
            {
                var normalizedMode = NormalizeAgentMode(mode);
                // Both sides are normalized and then compared without case. A context holding
                // "supervised" and a request for "Autonomous" updates to "autonomous". An unknown
                // request such as "fast" normalizes to supervised and updates only if the current
                // mode differs.
                if (!string.Equals(result.PreviousMode, normalizedMode, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The context object held by the execution is changed in place, not replaced.
                    context.Mode = normalizedMode;
                    result.ModeUpdated = true;
                }
            }

            // Only update ModelId if a non-empty value is provided that differs from current
            if (!string.IsNullOrWhiteSpace(modelId) && 
                !string.Equals(result.PreviousModelId, modelId, StringComparison.InvariantCultureIgnoreCase))
            {
                // Model ids also compare without case, so "ABC" against a current "abc" is not an
                // update, and a blank modelId never clears the current one.
                context.ModelId = modelId;
                result.ModelUpdated = true;
            }

            // Current values are read back from the context, so they equal the previous ones when
            // nothing changed.
            result.CurrentMode = NormalizeAgentMode(context.Mode);
            result.CurrentModelId = context.ModelId;

            return result;
        }

        /// <summary>
        /// Gets all currently running agent executions.
        /// </summary>
        public IReadOnlyCollection<AgentExecution> GetRunningAgents()
        {
            // Unlike the duplicate checks in RunAgentAsync, executions in WaitingForApproval count
            // as running here.
            return _runners.Values
                .Select(r => r.Execution)
                .Where(e => e.Status == AgentExecutionStatus.Running || e.Status == AgentExecutionStatus.Queued || e.Status == AgentExecutionStatus.WaitingForApproval)
                .ToList();
        }

        /// <summary>
        /// Maps the persisted agent chat status to the execution status that the UI
        /// uses to decide whether the run is still active or waiting for approval.
        /// </summary>
        private static AgentExecutionStatus MapAgentChatStatusToExecutionStatus(AgentChatStatus? status)
        {
            // A null status, and statuses not listed such as Closed or Idle, fall to the default
            // arm and count as Completed.
            return status switch
            {
                AgentChatStatus.WaitingForApproval or AgentChatStatus.CostLimitReached or AgentChatStatus.WaitingForInput
                    => AgentExecutionStatus.WaitingForApproval,
                AgentChatStatus.Error => AgentExecutionStatus.Error,
                AgentChatStatus.New or AgentChatStatus.Running => AgentExecutionStatus.Running,
                _ => AgentExecutionStatus.Completed
            };
        }

        /// <summary>
        /// Restarts an agent from database state. Used after restart when stream is not active.
        /// </summary>
        public async Task<RunAgentResponse> RestartAgentAsync(Guid agentId)
        {
            // Rebuilds a run request from the stored agent and passes it to RunAgentAsync, so an
            // execution already Running or Queued is returned rather than duplicated. Unlike
            // recovery, it needs a connected session, sends no model id, and rethrows every
            // failure after logging it.
            try
            {
                _traceLog.Info<AgentOrchestrator>($"RestartAgentAsync: Restarting agent {agentId} from persisted state");
                
                // Load agent from database (without messages to avoid deserialization issues)
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolCallLogs: true);
                // This throw, like the profile check below, reaches the caller through the rethrow
                // in the catch.
                if (agent == null)
                {
                    throw new InvalidOperationException($"Agent {agentId} not found in database");
                }

                // A missing or empty ProfileId is rejected because the request below needs a
                // profile id.
                if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
                {
                    throw new InvalidOperationException($"Agent {agentId} does not have a valid ProfileId. Cannot restart without profile information.");
                }

                // Try to get the original session first
                var session = _sessions.GetSessionIfExists(agent.SessionId);
                var sessionIdToUse = agent.SessionId;
                
                if (session == null)
                {
                    // Fallback: try to find an active session for the agent's user
                    var connectedSessions = _sessions.GetConnectedSessions();
                    // Uses the first connected session whose user name equals the agent's user id,
                    // ignoring case.
                    session = connectedSessions?.FirstOrDefault(s => 
                        string.Equals(s.User?.Name, agent.UserId, StringComparison.OrdinalIgnoreCase));
                    
                    // Unlike recovery, restart refuses to run without a connected session and
                    // throws instead.
                    if (session == null)
                    {
                        _traceLog.Warn<AgentOrchestrator>($"No active session found for user {agent.UserId}. Agent restart requires an active session.");
                        throw new InvalidOperationException($"No active session found for user {agent.UserId}. Please refresh the page to create a new session.");
                    }
                    
                    sessionIdToUse = session.SessionId;
                    _traceLog.Info<AgentOrchestrator>($"Using fallback session {sessionIdToUse} for agent {agentId} restart (original session {agent.SessionId} not found)");
                }

                // Create run request from persisted state
                // Don't send a new message - ExecuteAgentInternalAsync will automatically continue from last user message
                // when the assistant's last message is completed
                var agentContext = (agent as Agent)?.Context;
                // An empty message continues the stored conversation. The context comes from the
                // agent when it is an Agent and is null otherwise; in that case RunAgentAsync
                // supplies an empty one.
                var request = new RunAgentRequest
                {
                    AgentId = agentId,
                    Message = "", // Empty message - continue from existing conversation
                    SessionId = sessionIdToUse,
                    ProfileId = agent.ProfileId.Value,
                    Mode = agent.Mode,  // Infrastructure concern: execution mode from agent settings
                    ModelId = null,  // Uses profile's default model
                    UserId = agent.UserId,
                    UserDisplayName = agent.UserDisplayName,
                    Name = agent.Name,  // Business data: agent name
                    TriggerSource = "AgentOrchestrator.RestartAgentAsync",
                    Context = agentContext  // Context indicates whether agent was created interactively
                };

                // Use existing RunAgentAsync logic
                var response = await RunAgentAsync(request);
                _traceLog.Info<AgentOrchestrator>($"RestartAgentAsync: Successfully restarted agent {agentId}");
                return response;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"RestartAgentAsync: Failed to restart agent {agentId}: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Cleans up completed or failed agent executions older than the specified time.
        /// </summary>
        public async Task<int> CleanupCompletedAgentsAsync(TimeSpan olderThan)
        {
            // Removes finished runs older than olderThan. With the timer's one hour, a run that
            // completed 61 minutes ago is removed and one that completed 59 minutes ago stays. A
            // finished run without CompletedAt is never removed here.
            var cutoffTime = DateTime.UtcNow - olderThan;
            var toRemove = new List<Guid>();

            // Candidates are collected first and removed in a second pass, so the map is not
            // changed while it is being enumerated.
            foreach (var kvp in _runners)
            {
                var runner = kvp.Value;
                var execution = runner.Execution;
                
                if ((execution.Status == AgentExecutionStatus.Completed ||
                     execution.Status == AgentExecutionStatus.Error ||
                     execution.Status == AgentExecutionStatus.Cancelled) &&
                    execution.CompletedAt.HasValue &&
                    execution.CompletedAt.Value < cutoffTime)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var agentId in toRemove)
            {
                // TryRemove tolerates another thread having removed the entry already, and the
                // token source is disposed only for entries removed here. Approvals are still
                // cleared for every candidate.
                if (_runners.TryRemove(agentId, out var runner))
                {
                    var execution = runner.Execution;
                    try
                    {
                        execution.CancellationTokenSource?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"Error disposing agent {agentId}: {ex.Message}", ex);
                    }
                }

                // Clean up pending approvals for this agent
                ClearAllInMemoryApprovalsForAgent(agentId);
            }

            if (toRemove.Count > 0)
            {
                _traceLog.Info<AgentOrchestrator>($"Cleaned up {toRemove.Count} completed agent executions");
            }

            // Returns the number of candidates found, which can exceed the number this call
            // actually removed.
            return toRemove.Count;
        }

        /// <summary>
        /// Ensures recovery is completed before any operations.
        /// </summary>
        private async Task EnsureRecoveryAsync()
        {
            // Checked once without the lock as a fast path and again inside it, so concurrent
            // callers run recovery only once. RecoverRunningAgentsAsync catches its own errors, so
            // the flag is set even when recovery failed.
            if (_recoveryCompleted)
                return;

            await _recoverySemaphore.WaitAsync();
            try
            {
                if (_recoveryCompleted)
                    return;

                await RecoverRunningAgentsAsync();
                _recoveryCompleted = true;
            }
            finally
            {
                _recoverySemaphore.Release();
            }
        }

        /// <summary>
        /// Recovers running and waiting-for-input agents from the database on application restart.
        /// This method is called automatically on startup and can also be called manually if needed.
        /// </summary>
        public async Task<int> RecoverRunningAgentsAsync()
        {
            try
            {
                _traceLog.Info<AgentOrchestrator>("Starting automatic recovery of running agents...");
                
                // Reads up to 1000 agents for each of the two statuses.
                var runningAgents = await _agentRepository.GetAgentsWithStatusAsync(AgentChatStatus.Running, 1000, false);
                var waitingForInputAgents = await _agentRepository.GetAgentsWithStatusAsync(AgentChatStatus.WaitingForInput, 1000, false);
                
                // An agent returned under both statuses is kept once, using the first copy.
                var agentsToRecover = runningAgents.Concat(waitingForInputAgents).GroupBy(a => a.Id).Select(g => g.First()).ToList();
                
                if (!agentsToRecover.Any())
                {
                    _traceLog.Info<AgentOrchestrator>("No agents in Running or WaitingForInput status found. Recovery complete.");
                    return 0;
                }

                // The counts logged are taken before de-duplication, so their sum can exceed the
                // number of agents actually attempted.
                _traceLog.Info<AgentOrchestrator>($"Found {runningAgents.Count} agents in Running status and {waitingForInputAgents.Count} in WaitingForInput status. Attempting recovery...");

                int recoveredCount = 0;
                int failedCount = 0;

                foreach (var agent in agentsToRecover)
                {
                    try
                    {
                        // Verify profile exists
                        Guid profileId;
                        // Profile resolution order: the stored ProfileId, then a profile whose
                        // name matches ProfileName without case, then the default profile. When a
                        // lookup finds nothing, the agent is set to Idle with an explanation and
                        // counted as failed.
                        if (agent.ProfileId.HasValue)
                        {
                            profileId = agent.ProfileId.Value;
                        }
                        else if (!string.IsNullOrWhiteSpace(agent.ProfileName))
                        {
                            // GetAgentProfiles may return null, which the null-conditional turns
                            // into a failed lookup.
                            var profile = Ai.AiHelper.GetAgentProfiles()?
                                .FirstOrDefault(p => p.Name.Equals(agent.ProfileName, StringComparison.OrdinalIgnoreCase));
                            
                            if (profile != null)
                            {
                                profileId = profile.Id;
                                _traceLog.Info<AgentOrchestrator>($"Resolved profile '{agent.ProfileName}' to ID {profileId} for agent {agent.Id}");
                            }
                            else
                            {
                                await _agentRepository.UpdateAgentStatusAsync(agent.Id, AgentChatStatus.Idle,
                                    $"Agent was interrupted. Profile '{agent.ProfileName}' no longer exists.");
                                _traceLog.Warn<AgentOrchestrator>($"Cannot restart agent {agent.Id}: Profile '{agent.ProfileName}' not found. Set to Idle.");
                                failedCount++;
                                continue;
                            }
                        }
                        else
                        {
                            var defaultProfile = Ai.AiHelper.GetDefaultAgentProfile();
                            if (defaultProfile != null)
                            {
                                profileId = defaultProfile.Id;
                                _traceLog.Info<AgentOrchestrator>($"Using default profile {profileId} for agent {agent.Id}");
                            }
                            else
                            {
                                await _agentRepository.UpdateAgentStatusAsync(agent.Id, AgentChatStatus.Idle,
                                    "Agent was interrupted. Please select a profile to continue.");
                                _traceLog.Warn<AgentOrchestrator>($"Cannot restart agent {agent.Id}: No profile available. Set to Idle.");
                                failedCount++;
                                continue;
                            }
                        }

                        // Prefer the saved session if it is online.
                        var sessionIdToUse = agent.SessionId;
                        // Prefers the saved session only if it is connected, not just existing;
                        // otherwise any connected session of the same user. Failing both, the
                        // saved id is kept and RunAgentAsync builds an ephemeral session for it.
                        var connectedSession = _sessions.GetConnectedSessionIfExists(agent.SessionId);

                        if (connectedSession == null)
                        {
                            var connectedSessions = _sessions.GetConnectedSessions();
                            connectedSession = connectedSessions?.FirstOrDefault(s =>
                                string.Equals(s.User?.Name, agent.UserId, StringComparison.OrdinalIgnoreCase));

                            if (connectedSession != null)
                            {
                                sessionIdToUse = connectedSession.SessionId;
                                _traceLog.Info<AgentOrchestrator>($"Using live fallback session {sessionIdToUse} for recovered agent {agent.Id} (original session {agent.SessionId})");
                            }
                        }

                        // agent.Model holds the model name stored at creation, and
                        // GetOrCreateAgentWithConfigAsync honors ModelId only when it parses as a
                        // Guid. So unless that name is a Guid string, a recovered run resolves the
                        // profile's default model.
                        var request = new RunAgentRequest
                        {
                            AgentId = agent.Id,
                            SessionId = sessionIdToUse,
                            ProfileId = profileId,
                            Mode = NormalizeAgentMode(agent.Mode),
                            ModelId = agent.Model,
                            UserId = agent.UserId,
                            UserDisplayName = agent.UserDisplayName,
                            Message = null,
                            Deterministic = false,
                            Seed = null,
                            TriggerSource = "AgentOrchestrator.RecoverRunningAgentsAsync",
                            Context = agent.Context ?? new AgentContextData()
                        };

                        _traceLog.Info<AgentOrchestrator>($"Restarting agent {agent.Id} ({agent.Name})...");
                        // Awaited per agent, but RunAgentAsync returns once the run is scheduled,
                        // so agents restart in parallel while this loop moves on.
                        var response = await RunAgentAsync(request, CancellationToken.None);
                        
                        // An agent that already had an active execution also comes back Running or
                        // Queued and is counted as recovered.
                        if (response.Status == AgentExecutionStatus.Queued || response.Status == AgentExecutionStatus.Running)
                        {
                            recoveredCount++;
                            _traceLog.Info<AgentOrchestrator>($"Successfully restarted agent {agent.Id} ({agent.Name})");
                        }
                        else
                        {
                            failedCount++;
                            _traceLog.Warn<AgentOrchestrator>($"Failed to restart agent {agent.Id} ({agent.Name}): {response.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"Error restarting agent {agent.Id}: {ex.Message}", ex);
                        
                        try
                        {
                            // Agents that throw during restart are stored as Error, so the next
                            // recovery, which only queries Running and WaitingForInput, does not
                            // pick them up again.
                            string errorMessage = $"Cannot restart: {ex.Message}. Please try again or contact support.";
                            await _agentRepository.UpdateAgentStatusAsync(agent.Id, AgentChatStatus.Error, errorMessage);
                        }
                        catch (Exception dbEx)
                        {
                            _traceLog.Error<AgentOrchestrator>($"Failed to update agent {agent.Id} status to Error: {dbEx.Message}");
                        }
                        
                        failedCount++;
                    }
                }

                _traceLog.Info<AgentOrchestrator>($"Recovery complete. Restarted: {recoveredCount}, Failed: {failedCount}, Total: {agentsToRecover.Count}");
                return recoveredCount;
            }
            catch (Exception ex)
            {
                // Any failure outside the per-agent loop, such as in the status queries, ends
                // recovery with 0.
                _traceLog.Error<AgentOrchestrator>($"Error during agent recovery", ex);
                return 0;
            }
        }

        #region Private Methods

        /// <summary>
        /// Resolves the session, agent, profile and model again, then executes the runner that
        /// RunAgentAsync registered. Afterwards it reads the agent status again to decide whether
        /// to send Completed. On cancellation it stores Idle, on other errors it stores Error, and
        /// in both cases it rethrows.
        /// </summary>
        private async Task ExecuteAgentInternalAsync(Guid agentId, Guid profileId, string prompt, AgentExecutionContext context, Func<AgentStreamMessage, Task> onMessage, CancellationToken cancellationToken = default, string name = null)
        {
            try
            {
                // Get session (with fallback for ephemeral connections like MCP)
                var session = _sessions.GetSessionIfExists(context.SessionId);
                if (session == null)
                {
                    // Fallback to minimal session for ephemeral operations (MCP, headless agents)
                    session = new EditSession
                    {
                        SessionId = context.SessionId,
                        User = new User
                        {
                            Name = context.UserId,
                            FullName = context.UserDisplayName,
                            Ai = true // Flag as AI session
                        }
                    };
                    _traceLog.Debug<AgentOrchestrator>($"Created ephemeral session for agent {agentId}");
                }

                // Get or create agent and profile
                var (agent, profile, model) = await GetOrCreateAgentWithConfigAsync(
                    agentId, 
                    profileId, 
                    context, 
                    session,
                    name
                );

                // Get the runner and ensure execution context is set
                if (!_runners.TryGetValue(agentId, out var runner))
                {
                    // RunAgentAsync adds the runner before scheduling the task that calls here, so
                    // the runner is absent only if something removed it in the meantime.
                    throw new InvalidOperationException($"Runner not found for agent {agentId}");
                }

                // Execute using agent runner
                await runner.ExecuteAsync(
                    agent,
                    profile,
                    model,
                    context,
                    prompt,
                    CreateStreamingCallback(agentId, runner.Execution),
                    cancellationToken
                );

                // Re-read the persisted agent to tell a finished run from one waiting for the user.
                var agentAfterResume = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolCallLogs: false);
                // Taken after the status read above; a failure inside the snapshot only logs a
                // warning.
                await LogPersistedExecutionSnapshotAsync(
                    agentId,
                    context.RunId,
                    context.SessionId,
                    context.UserId,
                    agent?.ParentAgentId,
                    "AgentOrchestrator.ExecuteAgentInternalAsync",
                    "post-runner-return",
                    "Runner returned control to the orchestrator");

                // Only send completion message if agent is not waiting for user action.
                // This prevents prematurely closing streams while the agent still needs user input.
                if (agentAfterResume?.Status != AgentChatStatus.WaitingForApproval
                    && agentAfterResume?.Status != AgentChatStatus.WaitingForInput)
                {
                    // CostLimitReached is not excluded here. An agent stopped by its cost limit
                    // still gets a Completed message, while RunAgentAsync keeps its execution in
                    // WaitingForApproval.
                    await onMessage(new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Completed,
                        Data = new CompletionStatusData { Status = "completed" }
                    });
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "completion",
                        Stage = "message-sent",
                        Status = agentAfterResume?.Status.ToString(),
                        Source = "AgentOrchestrator.ExecuteAgentInternalAsync",
                        Summary = "Completed message sent to clients"
                    });
                }
                else
                {
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "completion",
                        Stage = "message-skipped",
                        Status = agentAfterResume?.Status.ToString(),
                        Source = "AgentOrchestrator.ExecuteAgentInternalAsync",
                        Summary = "Completed message skipped because the agent is still waiting for user action"
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation stores Idle and rethrows, so RunAgentAsync's handler can mark the
                // execution Cancelled; a failed status write is only logged.
                _traceLog.Info<AgentOrchestrator>($"Agent {agentId} was cancelled by user");
                try
                {
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                }
                catch (Exception updateEx)
                {
                    _traceLog.Error<AgentOrchestrator>($"Failed to update agent status to Idle: {updateEx.Message}");
                }
                throw;
            }
            catch (Exception ex)
            {
                // The stored status write and the Error stream message are guarded separately, so
                // neither secondary failure hides the original exception, which is rethrown.
                _traceLog.Error<AgentOrchestrator>($"Error executing agent {agentId}: {ex.Message}", ex);
                
                // Update agent status to Error instead of failing silently
                try
                {
                    // An exception message "timeout" stores "Execution failed: timeout. Please try
                    // again or contact support.".
                    var errorMessage = $"Execution failed: {ex.Message}. Please try again or contact support.";
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, errorMessage);
                }
                catch (Exception updateEx)
                {
                    _traceLog.Error<AgentOrchestrator>($"Failed to update agent status to Error: {updateEx.Message}");
                }

                // Send error message to stream
                try
                {
                    await onMessage(new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Error,
                        Error = ex.Message
                    });
                }
                catch (Exception streamEx)
                {
                    _traceLog.Error<AgentOrchestrator>($"Failed to send error message to stream: {streamEx.Message}");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Returns the agent, its profile and the resolved model, creating and storing the agent on
        /// first use. Profile and model lookups throw InvalidOperationException when nothing is
        /// found. Preload skills are applied on both paths, and AssignedSkillIds is reloaded on
        /// every call.
        /// </summary>
        private async Task<(Agent agent, AgentProfile profile, AiModel model)> GetOrCreateAgentWithConfigAsync(
            Guid agentId, 
            Guid profileId, 
            AgentExecutionContext context, 
            EditSession session,
            string name = null)
        {
            // Try to get existing agent
            var agent = await _agentRepository.GetAgentAsync(agentId);

            // Resolve profile (from database or session)
            AgentProfile profile;
            AiModel aiModel;
            // Profile and model lookups run with the edit session switched in and security checks
            // disabled; both scopes end when the block exits.
            using (new EditSessionContextSwitcher(session))
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                profile = Ai.AiHelper.GetAgentProfile(profileId);
                if (profile == null)
                    throw new InvalidOperationException($"AI profile not found (ID: {profileId})");

                // Resolve model: use context override or profile default
                Guid? modelIdGuid = null;
                // A model id is honored only when it parses as a Guid; any other text, including a
                // model name, passes null to GetModelItem.
                if (!string.IsNullOrWhiteSpace(context.ModelId) && Guid.TryParse(context.ModelId, out var parsedModelId))
                {
                    modelIdGuid = parsedModelId;
                }
                
                var modelItem = profile.GetModelItem(modelIdGuid);
                if (modelItem == null)
                {
                    // The error names the profile item, or the profile id when the item has no
                    // name, and adds the requested model id when one was given.
                    var profileName = profile.ProfileItem?.Name ?? profileId.ToString();
                    var errorMessage = $"AI model not found for profile '{profileName}'. ";
                    if (modelIdGuid.HasValue)
                    {
                        errorMessage += $"Requested model ID: {modelIdGuid.Value}. ";
                    }
                    errorMessage += "Please ensure the profile has a default model configured or set a default chat model in Ixrovik Settings (/sitecore/system/Ixrovik/Settings).";
                    _traceLog.Error<AgentOrchestrator>(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }
                
                aiModel = AiModel.FromItem(modelItem);
                // FromItem can also return null, which is treated as a configuration error.
                if (aiModel == null)
                    throw new InvalidOperationException("Invalid AI model configuration");
            }

            // Create agent if it doesn't exist and initialize context
            if (agent == null)
            {
                var agentContext = context.Context ?? new AgentContextData();
                
                // Prefill todos from profile if agent has no todos and profile has preconfigured todos
                var preconfiguredTodos = profile.GetPreconfiguredTodos();
                if (preconfiguredTodos != null && preconfiguredTodos.Count > 0)
                {
                    if (agentContext.AdditionalData == null)
                        agentContext.AdditionalData = new Dictionary<string, object>();
                    
                    // Prefill todos if agent doesn't already have todos in its additional data
                    if (!agentContext.AdditionalData.ContainsKey("todoList"))
                    {
                        var todoList = new AgentTodoList
                        {
                            Title = "Preconfigured Tasks",
                            Items = preconfiguredTodos
                        };
                        agentContext.AdditionalData["todoList"] = todoList;
                    }
                }

                // Project and task ids are copied from AdditionalData when present under any
                // casing of projectId or taskId.
                var projectId = TryReadAdditionalDataGuid(agentContext, "projectId");
                var taskId = TryReadAdditionalDataGuid(agentContext, "taskId");

                // New agents start Running and private, are named "New Chat" when no name was
                // given, and take the profile's cost limit and the model's name rather than its
                // id.
                agent = new Agent
                {
                    Id = agentId,
                    Name = string.IsNullOrWhiteSpace(name) ? "New Chat" : name,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    UserDisplayName = context.UserDisplayName,
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Model = aiModel.Name,
                    Mode = NormalizeAgentMode(context.Mode),
                    Status = AgentChatStatus.Running,
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    CostLimit = profile.CostLimit,
                    ProjectId = projectId,
                    TaskId = taskId,
                    VisibilityModeValue = AgentVisibilityMode.Private
                };
                
                // Attach context to agent
                agent.Context = agentContext;
                
                // The instance returned by the repository replaces the local one, so later steps
                // use whatever it stored.
                agent = await _agentRepository.CreateAgentAsync(agent);

                // Preload skills are applied only after the agent row exists.
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, profile);

                // If todos were prefilled, notify the client of the context update
                if (preconfiguredTodos != null && preconfiguredTodos.Count > 0 && agentContext.AdditionalData != null && agentContext.AdditionalData.ContainsKey("todoList"))
                {
                    // The ContextUpdate delta goes straight to Websockets with sequence 0 instead
                    // of the execution's counter, and only when a user id is known. A send failure
                    // is logged and creation continues.
                    if (!string.IsNullOrEmpty(context.UserId))
                    {
                        try
                        {
                            Websockets.BroadcastAgentRunDelta(agent.Id, context.UserId, 0, "ContextUpdate", new
                            {
                                additionalData = agentContext.AdditionalData
                            });
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentOrchestrator>($"Failed to send context update notification: {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, profile);
            }

            // Reloaded on every call, so skills assigned since the last run are picked up.
            agent.AssignedSkillIds = await _agentSkillAssignmentService.GetActiveSkillIdsAsync(agent.Id);

            return (agent, profile, aiModel);
        }

        /// <summary>
        /// Chooses the stream type by precedence: tool call, tool result, incremental content,
        /// State "finished", State "Error", any other non-empty State, then plain content. An
        /// incremental chunk with State "finished" is a ContentChunk. Comparisons are
        /// case-sensitive, so State "error" becomes a StatusUpdate.
        /// </summary>
        private AgentStreamMessageType MapChunkToMessageType(EditorAiResponse chunk)
        {
            if (chunk.ToolCall != null)
                return AgentStreamMessageType.ToolCall;

            if (chunk.ToolResult != null)
                return AgentStreamMessageType.ToolResult;

            // For incremental updates, don't use state field - only use incremental flag
            // This prevents duplication on the client side
            if (chunk.IsIncremental)
                return AgentStreamMessageType.ContentChunk;

            // For non-incremental updates, state field determines message type
            if (chunk.State == "finished")
                return AgentStreamMessageType.Completed;

            if (chunk.State == "Error")
                return AgentStreamMessageType.Error;

            // Status updates (thinking, working, etc.)
            if (!string.IsNullOrEmpty(chunk.State))
                return AgentStreamMessageType.StatusUpdate;

            return AgentStreamMessageType.ContentChunk;
        }

        /// <summary>
        /// Returns the callback the runner calls for each chunk. Chunks that already carry a
        /// StreamMessage are forwarded as they are, and finished chunks with messages become one
        /// non-incremental content chunk. All other chunks are mapped to a type and reshaped into a
        /// typed payload before broadcasting.
        /// </summary>
        private Func<EditorAiResponse, Task> CreateStreamingCallback(Guid agentId, AgentExecution execution)
        {
            return async (chunk) =>
            {
                // Agent runners already build typed delta payloads for incremental stream events.
                // Do not forward the whole orchestration chunk for those messages; otherwise every
                // token delta also carries the accumulated ChatMessage list and becomes quadratic.
                if (chunk.StreamMessage != null) {
                    await BroadcastMessageToAllClients(execution, chunk.StreamMessage, null); // Don't pass chunk to avoid sending messages
                    return;
                }

                var messageType = MapChunkToMessageType(chunk);

                // The raw chunk stays the payload only when no branch below applies. One such case
                // is a Completed message, whose broadcast does not send the payload.
                object? data = chunk;
                string? errorText = null;

                // Normalize data for specific message types
                if (chunk.State == "finished" &&
                    chunk.Messages?.Any() == true)
                {
                    // Extract final completion content from assistant message
                    var lastMessage = chunk.Messages.LastOrDefault();
                    // The finished chunk's full assistant text is sent again as one
                    // non-incremental chunk with State thinking. PreviousContentLength is 0 and
                    // TotalContentLength is the text length, for example 42 for a 42-character
                    // reply.
                    if (lastMessage?.Role == "assistant" && !string.IsNullOrEmpty(lastMessage.Content?.ToString()))
                    {
                        var completionText = lastMessage.Content.ToString();
                        var completionMessageId = GetAssistantMessageId(agentId, chunk.AssistantMessageIndex);
                        await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.ContentChunk,
                            Data = new AgentContentChunk
                            {
                                IsIncremental = false,
                                DeltaContent = completionText,
                                Reasoning = lastMessage.Reasoning,
                                ReasoningDetails = lastMessage.ReasoningDetails,
                                PreviousContentLength = 0,
                                TotalContentLength = completionText.Length,
                                State = "thinking",
                                MessageId = completionMessageId
                            },
                            Timestamp = DateTime.UtcNow
                        }, chunk); // Pass original chunk for cost info extraction
                    }
                    // A finished chunk with messages never reaches the broadcast at the end, even
                    // when it has no assistant text. The Completed message comes from
                    // ExecuteAgentInternalAsync or ResumeAgentAsync instead.
                    return;
                }

                if (messageType == AgentStreamMessageType.ContentChunk)
                {
                    // Content chunks get a message id derived from the agent id and assistant
                    // index. TotalContentLength falls back to the delta length, so a chunk
                    // reporting 0 with delta "Hello" sends 5. PreviousContentLength is forced to 0
                    // for non-incremental chunks.
                    var messageId = GetAssistantMessageId(agentId, chunk.AssistantMessageIndex);
                    data = new AgentContentChunk
                    {
                        IsIncremental = chunk.IsIncremental,
                        DeltaContent = chunk.DeltaContent,
                        Reasoning = chunk.Reasoning,
                        ReasoningDetails = chunk.ReasoningDetails,
                        PreviousContentLength = chunk.IsIncremental ? chunk.PreviousContentLength : 0,
                        TotalContentLength = chunk.TotalContentLength > 0 ? chunk.TotalContentLength : chunk.DeltaContent?.Length ?? 0,
                        State = chunk.State,
                        MessageId = messageId
                    };
                }
                else if (chunk.ToolCall != null)
                {
                    // Id precedence: the tool call's own MessageId, else its AssistantMessageIndex
                    // when above 0, else the chunk's index. A tool call with index 0 in a chunk
                    // with index 3 gets the id for index 3, so index 0 on the tool call acts as
                    // unset.
                    Guid? toolCallMessageId = chunk.ToolCall.MessageId ?? GetAssistantMessageId(agentId, chunk.ToolCall.AssistantMessageIndex > 0 ? chunk.ToolCall.AssistantMessageIndex : chunk.AssistantMessageIndex);
                    data = new ToolCallStreamData
                    {
                        Id = chunk.ToolCall.Id,
                        DisplayName = chunk.ToolCall.DisplayName,
                        Name = chunk.ToolCall.Name,
                        Arguments = chunk.ToolCall.Arguments,
                        MessageId = toolCallMessageId,
                        RequiresApproval = chunk.ToolCall.RequiresApproval
                    };
                }
                else if (chunk.ToolResult != null)
                {
                    // Uses the same id precedence as tool calls.
                    Guid? toolResultMessageId = chunk.ToolResult.MessageId ?? GetAssistantMessageId(agentId, chunk.ToolResult.AssistantMessageIndex > 0 ? chunk.ToolResult.AssistantMessageIndex : chunk.AssistantMessageIndex);
                    data = new ToolResultStreamDataPayload
                    {
                        ToolCallId = chunk.ToolResult.ToolCallId, // Must be explicit
                        MessageId = toolResultMessageId,
                        Result = chunk.ToolResult.Result,
                        RichContent = chunk.ToolResult.RichContent,
                        Error = chunk.ToolResult.Error,
                        FunctionArguments = chunk.ToolResult.FunctionArguments,
                        DisplayName = chunk.ToolResult.DisplayName,
                        FunctionName = chunk.ToolResult.FunctionName
                    };
                }
                else if (messageType == AgentStreamMessageType.StatusUpdate && !string.IsNullOrEmpty(chunk.State))
                {
                    // Only the client-normalized state and the cost and token totals are sent, not
                    // the whole chunk.
                    data = new AgentStatusUpdateData
                    {
                        State = AgentStatusContract.NormalizeClientStatus(chunk.State), // Must be explicit - clients read 'state' property
                        TotalCost = chunk.TotalCost,
                        TotalInputTokenCost = chunk.TotalInputTokenCost,
                        TotalOutputTokenCost = chunk.TotalOutputTokenCost,
                        TotalCachedTokenCost = chunk.TotalCachedTokenCost,
                        TotalCacheWriteTokenCost = chunk.TotalCacheWriteTokenCost,
                        TotalTokens = chunk.TotalTokens,
                        TotalInputTokens = chunk.TotalInputTokens,
                        TotalOutputTokens = chunk.TotalOutputTokens,
                        TotalCachedTokens = chunk.TotalCachedTokens,
                        TotalCacheWriteTokens = chunk.TotalCacheWriteTokens
                    };
                }
                else if (messageType == AgentStreamMessageType.Error)
                {
                    // The error text is the content of the last message, or null when there are no
                    // messages; the message list itself is also sent.
                    var lastMessage = chunk.Messages?.LastOrDefault();
                    errorText = lastMessage?.Content?.ToString();
                    data = new AgentErrorStatusData
                    {
                        State = AgentStatusContract.NormalizeClientStatus(chunk.State),
                        Messages = chunk.Messages
                    };
                }

                // The chunk is passed along so BroadcastMessageToAllClients can attach cost and
                // token totals to delta messages.
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = messageType,
                    Data = data,
                    Error = errorText,
                    Timestamp = DateTime.UtcNow
                }, chunk); // Pass original chunk for cost info extraction
            };
        }

        /// <summary>
        /// A null index gives null; otherwise AgentMessageIdGenerator derives the id from the agent
        /// id and index.
        /// </summary>
        private static Guid? GetAssistantMessageId(Guid agentId, int? assistantMessageIndex)
        {
            return assistantMessageIndex.HasValue
                ? AgentMessageIdGenerator.GetAssistantMessageId(agentId, assistantMessageIndex.Value)
                : null;
        }

        /// <summary>
        /// Returns null only when both TotalCost and TotalTokens are absent; a chunk with tokens
        /// but no cost still yields info with Total null. Limit is null when no agent was loaded.
        /// </summary>
        private static AgentCostInfo? ExtractCostInfo(EditorAiResponse chunk, Agent? agent = null) // Agent may not be loaded
        {
            // Always extract cost info if available, even if TotalCost is 0 or null
            // This ensures the cost display shows correctly even for new agents
            if (!chunk.TotalCost.HasValue && !chunk.TotalTokens.HasValue)
            {
                return null;
            }
            
            return new AgentCostInfo
            {
                Total = chunk.TotalCost,
                Input = chunk.TotalInputTokenCost,
                Output = chunk.TotalOutputTokenCost,
                Cached = chunk.TotalCachedTokenCost,
                CacheWrite = chunk.TotalCacheWriteTokenCost,
                ImageCost = chunk.TotalImageCost,
                Limit = agent?.CostLimit,
                Tokens = new AgentTokenInfo
                {
                    Total = chunk.TotalTokens,
                    Input = chunk.TotalInputTokens,
                    Output = chunk.TotalOutputTokens,
                    Cached = chunk.TotalCachedTokens,
                    CacheWrite = chunk.TotalCacheWriteTokens
                },
                ContextWindow = chunk.ContextWindow,
                ContextUsed = chunk.ContextUsed
            };
        }

        /// <summary>
        /// Treats cancellation, and messages containing any of three fixed fragments matched
        /// without case, as a client disconnect. The check then repeats on each inner exception, so
        /// a match two levels down still returns true.
        /// </summary>
        private static bool IsClientDisconnect(Exception ex)
        {
            if (ex == null)
                return false;

            if (ex is OperationCanceledException)
                return true;

            var message = ex.Message ?? string.Empty;
            if (message.IndexOf("The remote host closed the connection", StringComparison.InvariantCultureIgnoreCase) >= 0)
                return true;

            if (message.IndexOf("0x800704CD", StringComparison.InvariantCultureIgnoreCase) >= 0)
                return true;

            if (message.IndexOf("An existing connection was forcibly closed", StringComparison.InvariantCultureIgnoreCase) >= 0)
                return true;

            if (ex.InnerException != null)
                return IsClientDisconnect(ex.InnerException);

            return false;
        }

        /// <summary>
        /// Lets other components push a message into an agent's stream.
        /// BroadcastMessageToAllClients catches its own send errors, so true means a runner
        /// existed, not that the message was delivered.
        /// </summary>
        public async Task<bool> SendMessageToAgentStreamAsync(Guid agentId, AgentStreamMessage message)
        {
            if (!_runners.TryGetValue(agentId, out var runner))
                return false;

            var execution = runner.Execution;
            try
            {
                _traceLog.Info<AgentOrchestrator>($"BROADCASTING MESSAGE: Type={message.Type}, Agent={agentId}");
                await BroadcastMessageToAllClients(execution, message, null);
                _traceLog.Info<AgentOrchestrator>($"BROADCASTED MESSAGE: Type={message.Type}, Agent={agentId}");
                return true;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error broadcasting message to agent {agentId} stream: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Broadcasts a message over WebSockets to the user who owns the execution.
        /// </summary>
        private async Task BroadcastMessageToAllClients(AgentExecution execution, AgentStreamMessage message, EditorAiResponse chunk = null)
        {
            // Messages go only to the user in the execution context; without one, nothing is sent
            // and no sequence number is used.
            var userName = execution.Context?.UserId;

            if (string.IsNullOrEmpty(userName))
            {
                _traceLog.Warn<AgentOrchestrator>($"No user ID in execution context for agent {execution.AgentId}, skipping WebSocket broadcast");
                return;
            }

            try
            {
                // Each routed message takes the next number from the execution, including
                // completion and error, although diagnostics record those two without it.
                var seq = execution.GetNextSequenceNumber();
                var diagnosticsMessageType = GetDiagnosticsMessageType(message);
                AgentRunDiagnosticsStore.RecordProduced(
                    execution.AgentId,
                    diagnosticsMessageType,
                    message.Type == AgentStreamMessageType.Completed ||
                    message.Type == AgentStreamMessageType.Error
                        ? null
                        : seq,
                    GetDiagnosticsDetail(message),
                    message.Timestamp);

                // Status, completion and error each use a dedicated Websockets call. Completion
                // always reports "completed", and error falls back to "Unknown error".
                if (message.Type == AgentStreamMessageType.StatusUpdate)
                {
                    Websockets.BroadcastAgentRunStatus(execution.AgentId, userName, seq, message.Data);
                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent status for agent {execution.AgentId}, seq={seq}");
                }
                else if (message.Type == AgentStreamMessageType.Completed)
                {
                    var finalStatus = "completed";
                    Websockets.BroadcastAgentRunComplete(execution.AgentId, userName, message.Timestamp, finalStatus);
                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent completion for agent {execution.AgentId}");
                }
                else if (message.Type == AgentStreamMessageType.Error)
                {
                    Websockets.BroadcastAgentRunError(execution.AgentId, userName, message.Timestamp, message.Error ?? "Unknown error");
                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent error for agent {execution.AgentId}");
                }
                else
                {
                    // Regular delta messages (content chunks, tool calls, etc.)
                    var deltaType = message.Type.ToString();

                    // Fetch agent for cost limit extraction (only for non-simple messages)
                    Agent? agent = null;
                    // The agent is read for every non-heartbeat delta so cost info can carry its
                    // limit; a failed read only leaves the limit out.
                    if (message.Type != AgentStreamMessageType.Heartbeat)
                    {
                        try { agent = await _agentRepository.GetAgentAsync(execution.AgentId, includeMessages: false, includeToolCallLogs: false); }
                        catch (Exception ex) { _traceLog.Warn<AgentOrchestrator>($"Failed to load agent for cost limit: {ex.Message}"); }
                    }

                    // Cost info is built only when a chunk was passed; StreamMessage forwards and
                    // SendMessageToAgentStreamAsync pass none.
                    var costInfo = chunk != null ? ExtractCostInfo(chunk, agent) : null;

                    Websockets.BroadcastAgentRunDelta(execution.AgentId, userName, seq, deltaType, message.Data, costInfo);
                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent delta (type={deltaType}) for agent {execution.AgentId}, seq={seq}");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error broadcasting WebSocket message for agent {execution.AgentId}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Maps stream types to diagnostics event names; content, tool call, tool result and any
        /// other delta type all become agent:run:delta.
        /// </summary>
        private static string? GetDiagnosticsMessageType(AgentStreamMessage message)
        {
            if (message == null)
            {
                return null;
            }

            return message.Type switch
            {
                AgentStreamMessageType.StatusUpdate => "agent:run:status",
                AgentStreamMessageType.Heartbeat => "agent:run:heartbeat",
                AgentStreamMessageType.Completed => "agent:run:complete",
                AgentStreamMessageType.Error => "agent:run:error",
                _ => "agent:run:delta"
            };
        }

        /// <summary>
        /// Arms are tried in order. An AgentStatusUpdateData gives its State, an AgentStatusUpdate
        /// gives its Status in client form, and any other status payload gives its State or Status
        /// property read by reflection. A heartbeat gives its message or "provider-wait", and delta
        /// types give their enum name, such as ToolCall.
        /// </summary>
        private static string? GetDiagnosticsDetail(AgentStreamMessage message)
        {
            if (message == null)
            {
                return null;
            }

            return message.Type switch
            {
                AgentStreamMessageType.StatusUpdate when message.Data is AgentStatusUpdateData data && !string.IsNullOrWhiteSpace(data.State)
                    => data.State,
                AgentStreamMessageType.StatusUpdate when message.Data is AgentStatusUpdate update
                    => AgentStatusContract.ToClientStatus(update.Status),
                AgentStreamMessageType.StatusUpdate
                    => message.Data?.GetType().GetProperty("State")?.GetValue(message.Data)?.ToString()
                        ?? message.Data?.GetType().GetProperty("Status")?.GetValue(message.Data)?.ToString(),
                AgentStreamMessageType.Heartbeat when message.Data is AgentHeartbeatData heartbeat && !string.IsNullOrWhiteSpace(heartbeat.Message)
                    => heartbeat.Message,
                AgentStreamMessageType.Heartbeat
                    => "provider-wait",
                AgentStreamMessageType.Completed
                    => "completed",
                AgentStreamMessageType.Error
                    => message.Error ?? "error",
                _ => message.Type.ToString()
            };
        }

        /// <summary>
        /// Resumes an agent execution after being woken from WaitingForApproval state.
        /// This is called when an approval is granted - we DON'T interrupt the running thread,
        /// we just continue the paused execution.
        /// </summary>
        public async Task<bool> ResumeAgentAsync(Guid agentId)
        {
            // Restarts a paused run in the background after approvals. _activeResumes admits one
            // resume per agent, and a duplicate request returns true. Every early exit, and the
            // finally block of the task, releases the slot. True means the resume task was
            // scheduled, not that it succeeded.
            try
            {
                // Guard against duplicate resume attempts (e.g., batch approve/reject)
                // ADD is atomic - only succeeds if key doesn't already exist
                if (!_activeResumes.TryAdd(agentId, 0))
                {
                    _traceLog.Info<AgentOrchestrator>($"[RESUME] Resume already in progress for agent {agentId} - skipping duplicate request");
                    return true; // Return true since resume will be handled by the active one
                }

                _traceLog.Info<AgentOrchestrator>($"[RESUME] ResumeAgent called for agent {agentId}");
                
                // Get agent from database
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolCallLogs: false);
                if (agent == null)
                {
                    _traceLog.Error<AgentOrchestrator>($"[RESUME] Agent {agentId} not found in database");
                    _activeResumes.TryRemove(agentId, out _);
                    return false;
                }
                
                if (!agent.ProfileId.HasValue)
                {
                    _traceLog.Error<AgentOrchestrator>($"[RESUME] Agent {agentId} has no profile");
                    _activeResumes.TryRemove(agentId, out _);
                    return false;
                }

                // Unlike GetOrCreateAgentWithConfigAsync, this profile lookup runs without
                // switching the session or disabling security.
                var profile = Ai.AiHelper.GetAgentProfile(agent.ProfileId.Value);
                if (profile == null)
                {
                    _traceLog.Error<AgentOrchestrator>($"[RESUME] Profile not found for agent {agentId}");
                    _activeResumes.TryRemove(agentId, out _);
                    return false;
                }
                
                // Get or create execution context (reuse existing if available)
                AgentRunner runner;
                AgentExecutionContext context;
                
                // A registered runner's context is reused, keeping its RunId, model override and
                // token source. Otherwise a context is rebuilt from the stored agent with a new
                // RunId, the profile's default model and a fresh token source linked to nothing.
                if (_runners.TryGetValue(agentId, out runner))
                {
                    // Reuse existing context from paused execution
                    context = runner.Execution.Context;
                    _traceLog.Info<AgentOrchestrator>($"[RESUME] Using existing execution context for agent {agentId}");
                }
                else
                {
                    // Create new context from database (fallback)
                    _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent execution not found in memory for {agentId} - reconstructing context");
                    
                    var agentContext = agent.Context;
                    
                    context = new AgentExecutionContext
                    {
                        RunId = Guid.NewGuid(),
                        SessionId = agent.SessionId,
                        Mode = NormalizeAgentMode(agent.Mode),
                        ModelId = null, // Uses profile's default model
                        UserId = agent.UserId,
                        UserDisplayName = agent.UserDisplayName,
                        Deterministic = false, // Not stored in database
                        Seed = null, // Not stored in database
                        Context = agentContext ?? new AgentContextData()
                    };

                    runner = new AgentRunner(_agentRepository, _quotaService, _userBrowseHistoryStore, _userFavoritesService, _documentRepository, _traceLog, _agentFunctionsFactory, this, _collectionStore);
                    runner.InitializeExecution(agentId, context, new CancellationTokenSource());
                    _runners.TryAdd(agentId, runner);
                }
                
                // Update execution status for smooth UI transition
                var execution = runner.Execution;
                // Status turns Running and the error clears before the model is resolved, so
                // clients see the resume at once.
                execution.Status = AgentExecutionStatus.Running;
                execution.CompletedAt = null;
                execution.Error = null;
                
                // Notify UI that we're back in Running state
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Running,
                        Message = "Agent resumed after approval",
                        Timestamp = DateTime.UtcNow
                    },
                    Timestamp = DateTime.UtcNow
                });

                // Resolve the model: use context override or profile default
                Sitecore.Data.Items.Item modelItem;
                // Only security checks are disabled for this lookup; no edit session is switched
                // in, unlike GetOrCreateAgentWithConfigAsync.
                using (new Sitecore.SecurityModel.SecurityDisabler())
                {
                    Guid? modelIdGuid = null;
                    if (!string.IsNullOrWhiteSpace(context.ModelId) && Guid.TryParse(context.ModelId, out var parsedModelId))
                    {
                        modelIdGuid = parsedModelId;
                    }
                    modelItem = profile.GetModelItem(modelIdGuid);
                }

                if (modelItem == null)
                {
                    _traceLog.Error<AgentOrchestrator>($"[RESUME] Model not found for agent {agentId}");
                    _activeResumes.TryRemove(agentId, out _);
                    return false;
                }
                
                var model = Ai.AiModel.FromItem(modelItem);
                if (model == null)
                {
                    _traceLog.Error<AgentOrchestrator>($"[RESUME] Invalid AI model configuration for agent {agentId}");
                    _activeResumes.TryRemove(agentId, out _);
                    return false;
                }

                // Scheduled without a token, so the task always starts. Cancellation reaches
                // ResumeAsync through the execution's token source, which Stop and Cancel trigger.
                execution.ExecutionTask = Task.Run(async () =>
                {
                    try
                    {
                        _traceLog.Info<AgentOrchestrator>($"[RESUME] Starting runner.ResumeAsync for agent {agentId}");
                        await runner.ResumeAsync(agent, profile, model, context, CreateStreamingCallback(agentId, execution), execution.CancellationTokenSource.Token);
                        _traceLog.Info<AgentOrchestrator>($"[RESUME] runner.ResumeAsync completed for agent {agentId}");

                        // Check agent status after resume - don't mark as completed if waiting for more approvals
                        var agentAfterResume = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolCallLogs: false);
                        _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent {agentId} status after resume: {agentAfterResume?.Status}");
                        // Applies the same status mapping as MapAgentChatStatusToExecutionStatus.
                        // CompletedAt is set only for Completed, and Error carries the stored
                        // message or a fixed fallback.
                        execution.Status = MapAgentChatStatusToExecutionStatus(agentAfterResume?.Status);
                        execution.CompletedAt = execution.Status == AgentExecutionStatus.Completed ? DateTime.UtcNow : null;
                        execution.Error = execution.Status == AgentExecutionStatus.Error ? agentAfterResume?.StatusMessage ?? "Agent execution failed" : null;

                        if (execution.Status == AgentExecutionStatus.WaitingForApproval)
                        {
                            _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent {agentId} is waiting for more input/approval after resume");
                        }
                        else if (execution.Status == AgentExecutionStatus.Completed)
                        {
                            _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent {agentId} completed - sending Completed message");
                            // Completed is broadcast only on this branch; waiting and error
                            // outcomes send nothing from here.
                            await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                            {
                                Type = AgentStreamMessageType.Completed,
                                Data = new CompletionStatusData { Status = "completed" }
                            });
                        }
                        else if (execution.Status == AgentExecutionStatus.Error)
                        {
                            _traceLog.Warn<AgentOrchestrator>($"[RESUME] Agent {agentId} ended resume in Error state");
                        }
                        else
                        {
                            _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent {agentId} remains in {execution.Status} after resume");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _traceLog.Info<AgentOrchestrator>($"[RESUME] Agent {agentId} was cancelled during resume");
                        execution.Status = AgentExecutionStatus.Cancelled;
                        execution.CompletedAt = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"[RESUME] Error during agent resume: {ex.Message}", ex);
                        execution.Status = AgentExecutionStatus.Error;
                        execution.CompletedAt = DateTime.UtcNow;
                        execution.Error = ex.Message;

                        try
                        {
                            // Best effort: a failed error broadcast is ignored, so the handler
                            // finishes quietly.
                            await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                            {
                                Type = AgentStreamMessageType.Error,
                                Error = ex.Message
                            });
                        }
                        catch { }
                    }
                    finally
                    {
                        // Always remove from active resumes when done
                        _activeResumes.TryRemove(agentId, out _);
                    }
                });
                
                _traceLog.Info<AgentOrchestrator>($"[RESUME] Successfully started resume task for agent {agentId}");
                return true;
            }
            catch (Exception ex)
            {
                // Clean up on error
                _activeResumes.TryRemove(agentId, out _);
                _traceLog.Error<AgentOrchestrator>($"[RESUME] Error resuming agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Periodically checks for agents with pending queued prompts in an idle state
        /// and triggers them to process their queued prompts.
        /// </summary>
        private async Task ProcessQueuedPromptsForIdleAgentsAsync()
        {
            // CompareExchange sets the flag to 1 only if it was 0 and returns the old value, so a
            // pass already in progress makes this tick return at once.
            if (Interlocked.CompareExchange(ref _isProcessingQueuedPrompts, 1, 0) != 0)
            {
                return;
            }

            try
            {
                if (_disposed)
                    return;

                // Get connected sessions
                var connectedSessions = _sessions.GetConnectedSessions()?.ToList();

                // Find agents with pending queued prompts
                var agentsWithPendingPrompts = await _agentRepository.GetAgentsWithPendingPromptsAsync(100);

                // At most 100 agents are examined per tick, and an empty or null result ends the
                // pass.
                if (agentsWithPendingPrompts == null || agentsWithPendingPrompts.Count == 0)
                {
                    return;
                }

                foreach (var agent in agentsWithPendingPrompts)
                {
                    try
                    {
                        // Check if this agent has an active runner that might already be processing
                        if (_runners.TryGetValue(agent.Id, out var existingRunner))
                        {
                            // If runner is already running or queued, it might already be processing prompts
                            // The runner itself checks for queued prompts between steps
                            if (existingRunner.Execution.Status == AgentExecutionStatus.Running ||
                                existingRunner.Execution.Status == AgentExecutionStatus.Queued)
                            {
                                continue;
                            }
                            else
                            {
                                // Runner is completed/error/cancelled, remove it and check for queued prompts
                                _runners.TryRemove(agent.Id, out _);
                            }
                        }

                        // Check if agent has valid profile and session
                        if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
                        {
                            _traceLog.Warn<AgentOrchestrator>($"[QUEUE] Agent {agent.Id} does not have a valid ProfileId. Skipping queued prompt processing.");
                            continue;
                        }

                        _traceLog.Info<AgentOrchestrator>($"[QUEUE] Triggering agent {agent.Id} ({agent.Name}) to process queued prompts");

                        // Get session (with fallback for ephemeral connections)
                        var session = _sessions.GetSessionIfExists(agent.SessionId);
                        var sessionIdToUse = agent.SessionId;

                        if (session == null)
                        {
                            // Try to find an active session for the agent's user
                            session = connectedSessions?.FirstOrDefault(s =>
                                string.Equals(s.User?.Name, agent.UserId, StringComparison.OrdinalIgnoreCase));

                            // Without a connected session for the user, the agent is skipped for
                            // this tick.
                            if (session == null)
                            {
                                _traceLog.Warn<AgentOrchestrator>($"[QUEUE] No active session found for user {agent.UserId} (agent {agent.Id}). Skipping queued prompt processing. User needs to refresh the page.");
                                continue;
                            }

                            sessionIdToUse = session.SessionId;
                            _traceLog.Info<AgentOrchestrator>($"[QUEUE] Using fallback session {sessionIdToUse} for agent {agent.Id} (original session {agent.SessionId} not found)");
                        }

                        // Create a run request that triggers the agent to process queued prompts
                        // Using a minimal request - the runner will detect queued prompts
                        var context = agent.Context ?? new AgentContextData();

                        // Message is null, the mode is normalized, and the display name falls back
                        // to the user id.
                        var triggerRequest = new RunAgentRequest
                        {
                            AgentId = agent.Id,
                            Message = null, // No new prompt, just process queued ones
                            SessionId = sessionIdToUse,
                            ProfileId = agent.ProfileId.Value,
                            Mode = NormalizeAgentMode(agent.Mode),
                            ModelId = agent.Model,
                            UserId = agent.UserId,
                            UserDisplayName = agent.UserDisplayName ?? agent.UserId,
                            Name = agent.Name,
                            TriggerSource = "AgentOrchestrator.ProcessQueuedPromptsForIdleAgentsAsync",
                            Context = context,
                            SkipInteractiveInstructions = false
                        };

                        // Run the agent (don't await - fire and forget since poller is background)
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await RunAgentAsync(triggerRequest);
                            }
                            catch (Exception ex)
                            {
                                _traceLog.Error<AgentOrchestrator>($"[QUEUE] Error triggering agent {agent.Id} for queued prompts: {ex.Message}", ex);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"[QUEUE] Error checking queued prompts for agent {agent.Id}: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"[QUEUE] Error processing queued prompts for idle agents: {ex.Message}", ex);
            }
            finally
            {
                // Reset in finally, so early returns inside the try, for disposal or no pending
                // agents, also free the flag for the next tick.
                Interlocked.Exchange(ref _isProcessingQueuedPrompts, 0);
            }
        }

        /// <summary>
        /// Immediately triggers an agent to check for and process queued prompts.
        /// Called when a prompt is queued on a non-running agent.
        /// </summary>
        public async Task TriggerAgentForQueuedPromptsAsync(Guid agentId)
        {
            // Does for one agent what the poller does for many: the same skip and session rules,
            // then a fire-and-forget RunAgentAsync. Nothing is thrown to the caller; every failure
            // is logged.
            try
            {
                if (_disposed)
                    return;

                // Check if this agent has an active runner
                if (_runners.TryGetValue(agentId, out var existingRunner))
                {
                    if (existingRunner.Execution.Status == AgentExecutionStatus.Running ||
                        existingRunner.Execution.Status == AgentExecutionStatus.Queued)
                    {
                        // Already running, it will get the queued prompt at the next checkpoint
                        _traceLog.Debug<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Agent {agentId} is already running, skipping trigger");
                        return;
                    }
                    else
                    {
                        // Runner is completed/error/cancelled, remove it
                        _runners.TryRemove(agentId, out _);
                    }
                }

                // Get agent from repository
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolCallLogs: true);
                // A missing agent or profile only logs a warning and returns.
                if (agent == null)
                {
                    _traceLog.Warn<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Agent {agentId} not found");
                    return;
                }

                // Check if agent has valid profile
                if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
                {
                    _traceLog.Warn<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Agent {agentId} does not have a valid ProfileId");
                    return;
                }

                // Get session (with fallback)
                var session = _sessions.GetSessionIfExists(agent.SessionId);
                var sessionIdToUse = agent.SessionId;

                // Falls back to a connected session of the same user, and returns when there is
                // none.
                if (session == null)
                {
                    var connectedSessions = _sessions.GetConnectedSessions();
                    session = connectedSessions?.FirstOrDefault(s =>
                        string.Equals(s.User?.Name, agent.UserId, StringComparison.OrdinalIgnoreCase));

                    if (session == null)
                    {
                        _traceLog.Warn<AgentOrchestrator>($"[QUEUE-IMMEDIATE] No active session found for user {agent.UserId} (agent {agentId})");
                        return;
                    }

                    sessionIdToUse = session.SessionId;
                }

                _traceLog.Info<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Triggering agent {agentId} ({agent.Name}) to process queued prompts");

                // Create a run request
                var context = agent.Context ?? new AgentContextData();

                // Unlike the poller's request, SkipInteractiveInstructions is left at its default.
                var triggerRequest = new RunAgentRequest
                {
                    AgentId = agentId,
                    Message = null,
                    SessionId = sessionIdToUse,
                    ProfileId = agent.ProfileId.Value,
                    Mode = NormalizeAgentMode(agent.Mode),
                    ModelId = agent.Model,
                    UserId = agent.UserId,
                    UserDisplayName = agent.UserDisplayName ?? agent.UserId,
                    Name = agent.Name,
                    TriggerSource = "AgentOrchestrator.TriggerAgentForQueuedPromptsAsync",
                    Context = context
                };

                // Run the agent (fire and forget so it doesn't block the queue API)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RunAgentAsync(triggerRequest);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Error triggering agent {agentId}: {ex.Message}", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Error in TriggerAgentForQueuedPromptsAsync for agent {agentId}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes every agent-run subscription that targets this agent. Without a notification
        /// service it does nothing, and failures become warnings.
        /// </summary>
        public async Task TryDeleteAgentRunSubscriptionsAsync(Guid agentId)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.DeleteSubscriptionsByTargetIdsAsync("agent-run", new[] { agentId.ToString() });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Failed to clean agent-run notification subscriptions for {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs both the notification service and a user id, and removes only that user's
        /// agent-run subscription for the agent.
        /// </summary>
        private async Task TryUnsubscribeAgentRunAsync(Guid agentId, string? userId)
        {
            if (_notificationService == null || string.IsNullOrWhiteSpace(userId))
                return;

            try
            {
                await _notificationService.UnsubscribeAsync(userId, "agent-run", agentId.ToString());
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Failed to unsubscribe {userId} from agent-run notifications for {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscribes the starting user to all agent-run notifications for this agent, not
        /// backend-only and with no priority or tag filter. A failure is only a warning, so the run
        /// still starts.
        /// </summary>
        private async Task TryAutoSubscribeAgentRunAsync(Guid agentId, string? userId)
        {
            if (_notificationService == null || string.IsNullOrWhiteSpace(userId))
                return;

            try
            {
                await _notificationService.SubscribeAsync(
                    userId: userId,
                    medium: "agent-run",
                    targetId: agentId.ToString(),
                    isBackendOnly: false,
                    subscribeAll: true,
                    minPriority: null,
                    tagFilter: null);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Failed to auto-subscribe agent-run notifications for {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes one notification on the agent-run medium with the agent id as data, passing
        /// excludeUserId through; failures become warnings.
        /// </summary>
        private async Task NotifyAgentRunSubscribersAsync(Guid agentId, string type, string title, string message, string? excludeUserId)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.NotifySubscribersAsync(
                    medium: "agent-run",
                    targetId: agentId.ToString(),
                    type: type,
                    title: title,
                    message: message,
                    data: new { agentId = agentId.ToString() },
                    excludeUserId: excludeUserId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentOrchestrator>($"Failed to publish agent-run notification for {agentId}: {ex.Message}");
            }
        }

        #endregion

        #region IInMemoryApprovalService Implementation

        /// <summary>
        /// Registers a pending approval request in memory.
        /// Called by AgentFunctionsProvider when RequestApproval is called.
        /// </summary>
        public void RegisterPendingApprovalRequest(Guid agentId, string toolCallId)
        {
            // TryAdd keeps an existing entry, so registering the same tool call twice leaves any
            // decision already recorded in place. An empty tool call id is ignored.
            if (string.IsNullOrEmpty(toolCallId))
                return;

            var key = (agentId, toolCallId);
            _pendingApprovals.TryAdd(key, new InMemoryApproval { ToolCallId = toolCallId });
            _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Registered pending approval request for agent {agentId}, toolCall {toolCallId}");
        }

        /// <summary>
        /// Marks a pending approval as approved in memory.
        /// Called by ApproveController when user approves a tool.
        /// </summary>
        public bool ApproveInMemory(Guid agentId, string toolCallId, string approvedBy)
        {
            // Only entries registered earlier can be approved; an unknown key returns false and
            // stores nothing.
            if (string.IsNullOrEmpty(toolCallId))
                return false;

            var key = (agentId, toolCallId);
            if (_pendingApprovals.TryGetValue(key, out var approval))
            {
                // Rejection fields keep their values, so an entry rejected and then approved still
                // has RejectedAt set but reads as approved.
                approval.IsApproved = true;
                approval.ApprovedBy = approvedBy;
                approval.ApprovedAt = DateTime.UtcNow;
                _traceLog.Info<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Approved tool call {toolCallId} for agent {agentId} by {approvedBy}");
                return true;
            }

            _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Tool call {toolCallId} for agent {agentId} not found in pending approvals");
            return false;
        }

        /// <summary>
        /// Marks a pending approval as rejected in memory.
        /// Called by ApproveController when user rejects a tool.
        /// </summary>
        public bool RejectInMemory(Guid agentId, string toolCallId, string reason, string rejectedBy)
        {
            if (string.IsNullOrEmpty(toolCallId))
                return false;

            var key = (agentId, toolCallId);
            if (_pendingApprovals.TryGetValue(key, out var approval))
            {
                // IsApproved is reset, so a later rejection overrides an earlier approval, while
                // the approval fields keep their old values.
                approval.IsApproved = false;
                approval.RejectedBy = rejectedBy;
                approval.RejectedReason = reason;
                approval.RejectedAt = DateTime.UtcNow;
                _traceLog.Info<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Rejected tool call {toolCallId} for agent {agentId} by {rejectedBy}: {reason}");
                return true;
            }

            _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Tool call {toolCallId} for agent {agentId} not found in pending approvals");
            return false;
        }

        /// <summary>
        /// Gets the approval status for a tool call from memory.
        /// Called by AgentFunctionsProvider when checking if a tool needs approval.
        /// </summary>
        public bool TryGetInMemoryApproval(Guid agentId, string toolCallId, out InMemoryApproval? approval)
        {
            // Registered but undecided entries report false with a null approval, the same as
            // unknown keys. Only an approved entry or one with RejectedAt set is returned.
            approval = null;

            if (string.IsNullOrEmpty(toolCallId))
                return false;

            var key = (agentId, toolCallId);
            if (_pendingApprovals.TryGetValue(key, out var storedApproval))
            {
                // Only return if it has been explicitly approved or rejected
                if (storedApproval.IsApproved || storedApproval.RejectedAt.HasValue)
                {
                    approval = storedApproval;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears pending approval for a tool call from memory.
        /// Called after resume to clean up.
        /// </summary>
        public void ClearInMemoryApproval(Guid agentId, string toolCallId)
        {
            if (string.IsNullOrEmpty(toolCallId))
                return;

            var key = (agentId, toolCallId);
            // Removal is silent when the key is absent.
            if (_pendingApprovals.TryRemove(key, out _))
            {
                _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Cleared approval for agent {agentId}, toolCall {toolCallId}");
            }
        }

        /// <summary>
        /// Clears all pending approvals for an agent from memory.
        /// Called when agent execution completes or is cancelled.
        /// </summary>
        public void ClearAllInMemoryApprovalsForAgent(Guid agentId)
        {
            // Keys are copied to a list first, so removal does not happen while the key set is
            // being enumerated.
            var keysToRemove = _pendingApprovals.Keys.Where(k => k.AgentId == agentId).ToList();
            foreach (var key in keysToRemove)
            {
                _pendingApprovals.TryRemove(key, out _);
            }

            if (keysToRemove.Count > 0)
            {
                _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Cleared {keysToRemove.Count} pending approvals for agent {agentId}");
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops both timers, disposes the recovery semaphore, and cancels and disposes each
        /// runner's token source. It then empties the runner map and the approval store. _disposed
        /// is set last and makes repeat calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Stop timer
                _cleanupTimer?.Dispose();
                _queuedPromptsTimer?.Dispose();

                // Dispose semaphore
                _recoverySemaphore?.Dispose();

                // Cancel all running agents
                foreach (var runner in _runners.Values)
                {
                    var execution = runner.Execution;
                    try
                    {
                        AgentRunDiagnosticsStore.RecordCancellationRequest(
                            execution.AgentId,
                            "AgentOrchestrator.Dispose",
                            "Orchestrator disposing",
                            null,
                            "Cancellation token requested during orchestrator disposal");
                        // Cancel is requested before the source is disposed; a failure for one
                        // runner is logged and the loop continues with the rest.
                        execution.CancellationTokenSource?.Cancel();
                        execution.CancellationTokenSource?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentOrchestrator>($"Error disposing agent {execution.AgentId}: {ex.Message}", ex);
                    }
                }

                _runners.Clear();

                // Clear pending approvals
                _pendingApprovals.Clear();
            }

            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Returned by UpdateLiveExecutionSettings. Comparing the Previous and Current values, or
        /// reading the two flags, tells the caller what changed.
        /// </summary>
        [PreserveNames]
        public class LiveExecutionSettingsUpdateResult
        {
            /// <summary>
            /// False means no in-memory execution was found, and every other property keeps its
            /// default.
            /// </summary>
            public bool HasInMemoryExecution { get; set; }
            /// <summary>
            /// The execution status enum name, for example Running.
            /// </summary>
            public string ExecutionStatus { get; set; }
            /// <summary>
            /// Modes are stored normalized, so when set they are always supervised, autonomous or
            /// read-only.
            /// </summary>
            public string PreviousMode { get; set; }
            public string CurrentMode { get; set; }
            /// <summary>
            /// Model ids are stored as given, without normalization.
            /// </summary>
            public string PreviousModelId { get; set; }
            public string CurrentModelId { get; set; }
            /// <summary>
            /// True only when a non-blank value differed from the current one and was written to
            /// the context.
            /// </summary>
            public bool ModeUpdated { get; set; }
            public bool ModelUpdated { get; set; }
        }
    }
}
