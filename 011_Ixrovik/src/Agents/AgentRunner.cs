/*
 * Holds the services an agent run depends on, sets up the run's execution state, and recovers tool
 * calls left over from an earlier run before execution continues. InitializeExecution is expected
 * to come first: it sets Execution, whose context GetToolsForModeAsync falls back to and whose
 * loop flags EnterExecutionLoop and ExitExecutionLoop change. Recovery closes Auto calls with an
 * unknown outcome, loads stored approved calls, and adds resumable calls when the agent is waiting
 * for input. It then replays them oldest first through the tool call processor. Diagnostic
 * snapshots go to a persistent log service resolved from the service locator and are skipped
 * without error when that service or provider is absent.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using Ixrovik.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

using Ixrovik.Models;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Notifications;
using Ixrovik.Agents.Persistence;
using Ixrovik.Operations;
using Ixrovik.Agents.Memory;
using Ixrovik.Search;
using Ixrovik.Settings;
using Ixrovik.Tasks;
using Ixrovik.UserFavorites;
using Ixrovik.Services;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;


namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
        private readonly IAgentRepository _agentRepository;
        private readonly IMessageBuilder _messageBuilder;
        private readonly IToolCallProcessor _toolCallProcessor;
        private readonly ICacheControlService _cacheControlService;
        private readonly IMessagePersistenceService _messagePersistenceService;
        private readonly IAgentNotificationService _agentNotificationService;
        private readonly IManagedTodoExecutor _managedTodoExecutor;
        private readonly ITodoListService _todoListService;
        private readonly ITraceLog _traceLog;
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        private readonly IConversationCompressor _conversationCompressor;
        private readonly IInMemoryApprovalService _inMemoryApprovalService;
        private readonly ITaskService _taskService;
        private readonly ItemCollectionStore _collectionStore;
        private readonly IAgentDocumentRepository _agentDocumentRepository;
        private const int MaxConsecutiveIterationsWithoutToolCalls = 3;
        private const int MaxRetryAttempts = 3;
        private const int MaxEmptyResponseRetryAttempts = 2;
        private const int DefaultMaxToolCallsPerPrompt = 250;
        /// <summary>
        /// Built on first use by RequestPreparer and reused for the lifetime of this runner.
        /// </summary>
        private AgentRequestPreparer _requestPreparer;
        private const int QueuedPromptsReadForTheRunAccount = 100;

        /// <summary>
        /// Tracks the current execution state of this agent.
        /// </summary>
        public AgentExecution Execution { get; private set; }

        /// <summary>
        /// Delegates to the request preparer; when no context is passed it uses the context stored
        /// by InitializeExecution, or null if that has not run yet.
        /// </summary>
        private Task<Dictionary<string, (string Name, AgentToolConfig Config)>> GetToolsForModeAsync(
            AgentProfile profile,
            string mode,
            Agent agent,
            AgentExecutionContext execution = null)
        {
            return RequestPreparer.GetToolsForModeAsync(
                profile,
                mode,
                agent,
                execution ?? Execution?.Context);
        }

        internal AgentRequestPreparer RequestPreparer
        {
            get
            {
                // The null-coalescing assignment builds the preparer once per runner; the document
                // repository and task service handed over may be null because the main constructor
                // leaves them optional.
                return _requestPreparer ??= new AgentRequestPreparer(
                    _agentRepository,
                    _messageBuilder,
                    _agentDocumentRepository,
                    _taskService,
                    _traceLog,
                    false);
            }
        }

        /// <summary>
        /// Returns an empty sequence rather than null when no global service provider is set, so
        /// the fallback MessageBuilder always receives a usable collection.
        /// </summary>
        private static IEnumerable<IAgentDynamicContextBuilder> GetFallbackDynamicContextBuilders()
        {
            return ServiceLocator.ServiceProvider?.GetServices<IAgentDynamicContextBuilder>()
                ?? Enumerable.Empty<IAgentDynamicContextBuilder>();
        }

        /// <summary>
        /// Returns null when there is no service provider or no registered log service; callers
        /// must not assume a logger exists.
        /// </summary>
        private static IAgentPersistentLogService GetPersistentLogService()
        {
            return ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // Falls back to a completed task when no log service is available, so callers can
            // await the result unconditionally.
            return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Produces a short single-string preview for log payloads: null, empty or whitespace input
        /// gives null, and the value is trimmed before its length is checked.
        /// </summary>
        private static string BuildLogPreview(string value, int maxLength = 200)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim();
            // With the default limit of 200, a 250-character value becomes its first 200
            // characters plus "...", 203 in all; a 200-character value is returned whole.
            return normalized.Length <= maxLength
                ? normalized
                : normalized.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Records the persisted state of an agent's conversation as a "diagnostic" event, so a
        /// run's stage can be matched with counts of messages and unresolved tool calls.
        /// </summary>
        private async Task LogPersistedConversationSnapshotAsync(
            Guid agentId,
            Guid? runId,
            Guid? sessionId,
            string userId,
            Guid? parentAgentId,
            string source,
            string stage,
            string summary)
        {
            // Every failure, whether reading the snapshot or writing the log, is caught and only
            // traced, so capturing diagnostics never interrupts the caller.
            try
            {
                // The snapshot may be null; each count below then defaults to 0, and the
                // unresolved tool call list defaults to empty.
                var snapshot = await _agentRepository.GetConversationLogSnapshotAsync(agentId);
                var lastMessage = snapshot?.LastAssistantMessage;

                // Status appears both on the event and inside the payload; the status message and
                // the last message's content head are trimmed and cut short by BuildLogPreview.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = runId,
                    SessionId = sessionId,
                    UserId = userId,
                    ParentAgentId = parentAgentId,
                    EventType = "diagnostic",
                    Stage = stage,
                    Status = snapshot?.Status,
                    Source = source,
                    Summary = summary,
                    Payload = new
                    {
                        status = snapshot?.Status,
                        statusMessage = BuildLogPreview(snapshot?.StatusMessage, 300),
                        messageCount = snapshot?.MessageCount ?? 0,
                        assistantMessageCount = snapshot?.AssistantMessageCount ?? 0,
                        incompleteAssistantMessageCount = snapshot?.IncompleteAssistantMessageCount ?? 0,
                        unresolvedToolCallCount = snapshot?.UnresolvedToolCallCount ?? 0,
                        unresolvedToolCalls = (snapshot?.UnresolvedToolCalls ?? new List<(string FunctionName, string ToolCallId, Guid MessageId)>())
                            .Select(toolCall => new
                            {
                                functionName = toolCall.FunctionName,
                                toolCallId = toolCall.ToolCallId,
                                messageId = toolCall.MessageId
                            })
                            .ToList(),
                        lastMessage = lastMessage == null
                            ? null
                            : new
                            {
                                id = lastMessage.Id,
                                messageIndex = lastMessage.MessageIndex,
                                isCompleted = lastMessage.IsCompleted,
                                contentLength = lastMessage.ContentLength,
                                toolCallCount = lastMessage.ToolCallCount,
                                unresolvedToolCallCount = lastMessage.UnresolvedToolCallCount,
                                contentHead = BuildLogPreview(lastMessage.ContentHead, 200)
                            }
                    }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[PERSISTENT LOG] Failed to capture conversation snapshot for agent {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call builds a new MessageBuilder; the task and memory services come from the
        /// service locator and are null when no provider is set.
        /// </summary>
        private static MessageBuilder CreateFallbackMessageBuilder(
            IAgentRepository agentRepository,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog)
        {
            return new MessageBuilder(
                agentRepository,
                userBrowseHistoryStore,
                userFavoritesService,
                documentRepository,
                traceLog,
                GetFallbackDynamicContextBuilders(),
                ServiceLocator.ServiceProvider?.GetService<ITaskService>(),
                ServiceLocator.ServiceProvider?.GetService<IAgentMemoryService>());
        }

        /// <summary>
        /// The first eleven dependencies are required and throw ArgumentNullException when null;
        /// the last four are optional.
        /// </summary>
        public AgentRunner(
            IAgentRepository agentRepository,
            IMessageBuilder messageBuilder,
            IToolCallProcessor toolCallProcessor,
            ICacheControlService cacheControlService,
            IMessagePersistenceService messagePersistenceService,
            IAgentNotificationService agentNotificationService,
            IManagedTodoExecutor managedTodoExecutor,
            ITodoListService todoListService,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            IInMemoryApprovalService inMemoryApprovalService,
            IConversationCompressor conversationCompressor = null,
            ITaskService taskService = null,
            IAgentDocumentRepository agentDocumentRepository = null,
            ItemCollectionStore collectionStore = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _messageBuilder = messageBuilder ?? throw new ArgumentNullException(nameof(messageBuilder));
            _toolCallProcessor = toolCallProcessor ?? throw new ArgumentNullException(nameof(toolCallProcessor));
            _cacheControlService = cacheControlService ?? throw new ArgumentNullException(nameof(cacheControlService));
            _messagePersistenceService = messagePersistenceService ?? throw new ArgumentNullException(nameof(messagePersistenceService));
            _agentNotificationService = agentNotificationService ?? throw new ArgumentNullException(nameof(agentNotificationService));
            _managedTodoExecutor = managedTodoExecutor ?? throw new ArgumentNullException(nameof(managedTodoExecutor));
            _todoListService = todoListService ?? throw new ArgumentNullException(nameof(todoListService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _agentFunctionsFactory = agentFunctionsFactory ?? throw new ArgumentNullException(nameof(agentFunctionsFactory));
            _inMemoryApprovalService = inMemoryApprovalService ?? throw new ArgumentNullException(nameof(inMemoryApprovalService));
            // A missing compressor is replaced by a default ConversationCompressor, while the task
            // service, collection store and document repository are kept as given, possibly null.
            _conversationCompressor = conversationCompressor ?? new ConversationCompressor(traceLog);
            _taskService = taskService;
            _collectionStore = collectionStore;
            _agentDocumentRepository = agentDocumentRepository;
        }

        /// <summary>
        /// Backward-compatible constructor that creates default implementations for dependencies.
        /// </summary>
        public AgentRunner(
            IAgentRepository agentRepository,
            QuotaService quotaService,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            IInMemoryApprovalService inMemoryApprovalService,
            ItemCollectionStore collectionStore = null) : this(
            agentRepository,
            CreateFallbackMessageBuilder(
                agentRepository,
                userBrowseHistoryStore,
                userFavoritesService,
                documentRepository,
                traceLog),
            new ToolCallProcessor(agentRepository, new AgentNotificationService(agentRepository), inMemoryApprovalService),
            new CacheControlService(),
            new MessagePersistenceService(
                agentRepository,
                quotaService,
                CreateFallbackMessageBuilder(
                    agentRepository,
                    userBrowseHistoryStore,
                    userFavoritesService,
                    documentRepository,
                    traceLog)),
            new AgentNotificationService(agentRepository),
            new ManagedTodoExecutor(
                agentRepository,
                CreateFallbackMessageBuilder(
                    agentRepository,
                    userBrowseHistoryStore,
                    userFavoritesService,
                    documentRepository,
                    traceLog),
                new ToolCallProcessor(agentRepository, new AgentNotificationService(agentRepository), inMemoryApprovalService),
                new AgentNotificationService(agentRepository),
                new MessagePersistenceService(
                    agentRepository,
                    quotaService,
                    CreateFallbackMessageBuilder(
                        agentRepository,
                        userBrowseHistoryStore,
                        userFavoritesService,
                        documentRepository,
                        traceLog)),
                new TodoListService(agentRepository),
                traceLog,
                agentFunctionsFactory,
                inMemoryApprovalService,
                documentRepository),
            new TodoListService(agentRepository),
            traceLog,
            agentFunctionsFactory,
            inMemoryApprovalService,
            new ConversationCompressor(traceLog),
            ServiceLocator.ServiceProvider.GetService<ITaskService>(),
            documentRepository,
            collectionStore)
        {
        }

        /// <summary>
        /// Initializes the execution state for this agent run.
        /// </summary>
        public void InitializeExecution(Guid agentId, AgentExecutionContext context, CancellationTokenSource cancellationTokenSource)
        {
            // Reuses the caller's run id unless it is missing or Guid.Empty, in which case a new
            // one is generated.
            var runId = context?.RunId;
            var generatedRunId = runId == null || runId == Guid.Empty
                ? Guid.NewGuid()
                : runId.Value;

            // Writing the id back keeps the context and Execution on the same run id, for example
            // when the context arrived with an empty id.
            if (context != null)
            {
                context.RunId = generatedRunId;
            }

            // Each call replaces the previous Execution; the run starts as Queued, and
            // EnterExecutionLoop later moves it to Running.
            Execution = new AgentExecution
            {
                RunId = generatedRunId,
                AgentId = agentId,
                Status = AgentExecutionStatus.Queued,
                StartedAt = DateTime.UtcNow,
                CancellationTokenSource = cancellationTokenSource,
                Context = context
            };
        }

        /// <summary>
        /// No-op before InitializeExecution; clears CompletedAt so that a run entering the loop
        /// again does not keep an earlier completion time.
        /// </summary>
        private void EnterExecutionLoop()
        {
            if (Execution == null)
                return;

            Execution.Status = AgentExecutionStatus.Running;
            Execution.CompletedAt = null;
            Execution.IsInExecutionLoop = true;
        }

        /// <summary>
        /// Only clears the loop flag; the status and completion time are left for other code to
        /// set.
        /// </summary>
        private void ExitExecutionLoop()
        {
            if (Execution == null)
                return;

            Execution.IsInExecutionLoop = false;
        }

        /// <summary>
        /// Replays tool calls left over from an earlier run: approved calls read from storage, plus
        /// calls that can be resumed when the agent is WaitingForInput.
        /// </summary>
        private async Task ExecutePendingApprovedToolCallsForAgentAsync(
            Agent agent,
            AgentProfile profile,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken)
        {
            // Close any Auto tool call left without an outcome before loading the calls to replay.
            await CloseUnknownOutcomesAsync(agent.Id);

            // A failed load is traced and leaves this list empty, so WaitingForInput recovery can
            // still go ahead without the stored approved calls.
            var pendingToolCalls = new List<AgentToolCall>();

            try
            {
                pendingToolCalls.AddRange(await _agentRepository.GetPendingApprovedToolCallsAsync(agent.Id));
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to load pending approved tool calls for agent {agent.Id}: {ex.Message}");
            }

            // Without stored approved calls and without a waiting agent there is nothing to
            // replay, so tools and functions are never built in that case.
            var recoveringWaitingForInput = agent.Status == AgentChatStatus.WaitingForInput;
            if (!recoveringWaitingForInput && pendingToolCalls.Count == 0)
                return;

            // Tools are resolved for the context's mode, so replayed calls only see functions
            // available in that mode.
            var availableTools = await GetToolsForModeAsync(profile, context.Mode, agent, context);
            var functions = _agentFunctionsFactory.Create(availableTools, _inMemoryApprovalService);
            // The edit session is looked up only if one already exists for the session id, and it
            // may be null.
            var editSession = ServiceLocator.ServiceProvider.GetService<EditSessions>()
                ?.GetSessionIfExists(context.SessionId);
            // Stream messages raised while a replayed tool runs are wrapped as EditorAiResponse
            // with the message type name as State; with a null callback they are dropped.
            var callContext = AgentFunctionCallContext.CreateForRun(
                agent,
                profile,
                context,
                editSession,
                async streamMessage =>
                {
                    if (callback != null)
                    {
                        await callback(new EditorAiResponse
                        {
                            State = streamMessage.Type.ToString(),
                            StreamMessage = streamMessage
                        });
                    }
                });

            // Calls found by WaitingForInput recovery are merged in unless already present,
            // matched by MessageId and by a ToolCallId compared without regard to case.
            if (recoveringWaitingForInput)
            {
                var resumableToolCalls = await PrepareWaitingForInputResumeAsync(agent, functions, callContext);
                foreach (var toolCall in resumableToolCalls)
                {
                    // For example, a stored call "Call_1" on message M and a resumable call
                    // "call_1" on M count as the same call, so it is replayed once.
                    if (!pendingToolCalls.Any(existing => existing.MessageId == toolCall.MessageId
                        && string.Equals(existing.ToolCallId, toolCall.ToolCallId, StringComparison.OrdinalIgnoreCase)))
                    {
                        pendingToolCalls.Add(toolCall);
                    }
                }
            }

            // WaitingForInput recovery can find nothing to resume, which leaves the list empty
            // again.
            if (pendingToolCalls.Count == 0)
                return;

            // Calls are replayed in creation order, oldest first, whichever source they came from.
            await _toolCallProcessor.ExecuteApprovedToolCallsAsync(
                pendingToolCalls
                    .OrderBy(tc => tc.CreatedDate)
                    .ToList(),
                functions,
                callContext,
                callback);
        }

        /// <summary>
        /// Completes any Auto tool call of the agent that was left with an unknown outcome.
        /// This is a no-op when there is none, so it is called unconditionally during recovery.
        /// </summary>
        private async Task CloseUnknownOutcomesAsync(Guid agentId)
        {
            // Errors are caught and traced, so recovery always goes on to load pending calls even
            // when this step fails.
            try
            {
                var closed = await _agentRepository.CompleteUnknownOutcomesAsync(agentId);
                // Logs the count and the joined entries of what the repository reports as closed;
                // nothing is logged when none were closed.
                if (closed.Count > 0)
                {
                    _traceLog.Warn<AgentRunner>($"[EXECUTE] Closed {closed.Count} Auto tool call(s) of agent {agentId} with an unknown outcome: {string.Join(", ", closed)}");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Could not close unknown-outcome tool calls of agent {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks which unfinished tool calls of a WaitingForInput agent may run again without a new
        /// user decision.
        /// </summary>
        private async Task<List<AgentToolCall>> PrepareWaitingForInputResumeAsync(
            Agent agent,
            EditFunctions functions,
            AgentFunctionCallContext callContext)
        {
            // Returns an empty list for any other status, and for a null agent.
            if (agent?.Status != AgentChatStatus.WaitingForInput)
                return new List<AgentToolCall>();

            Agent persistedAgent;
            try
            {
                // Reads the agent again with its messages from storage instead of using the passed
                // object; a failed read gives no resumable calls.
                persistedAgent = await _agentRepository.GetAgentAsync(agent.Id, includeMessages: true);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to load persisted messages for WaitingForInput agent {agent.Id}: {ex.Message}");
                return new List<AgentToolCall>();
            }

            // Keeps only calls that are not completed, not pruned, have no recorded error, and
            // have both a call id and a function name; the result is ordered by creation date.
            var unresolvedToolCalls = (persistedAgent?.Messages ?? new List<AgentChatMessage>())
                .SelectMany(message => message.ToolCalls ?? new List<AgentToolCall>())
                .Where(toolCall => toolCall != null
                    && !toolCall.IsCompleted
                    && toolCall.IsPruned != true
                    && string.IsNullOrEmpty(toolCall.FunctionError)
                    && !string.IsNullOrWhiteSpace(toolCall.ToolCallId)
                    && !string.IsNullOrWhiteSpace(toolCall.FunctionName))
                .OrderBy(toolCall => toolCall.CreatedDate)
                .ToList();

            // The agent is then left as it is; only the warning is written.
            if (unresolvedToolCalls.Count == 0)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Agent {agent.Id} is WaitingForInput but has no unresolved tool calls to resume.");
                return new List<AgentToolCall>();
            }

            // When the functions are not AgentFunctions, only calls that already carry an
            // ApprovalBy value can be resumed.
            var agentFunctions = functions as AgentFunctions;
            var resumableToolCalls = new List<AgentToolCall>();
            foreach (var toolCall in unresolvedToolCalls)
            {
                // A call that StartedWithoutResult flags is neither replayed nor marked; it stays
                // unresolved for other handling.
                if (ToolCallReplayGuard.StartedWithoutResult(toolCall.IsCompleted, toolCall.ExecutionStartedAt))
                {
                    _traceLog.Warn<AgentRunner>($"[EXECUTE] Not replaying tool call {toolCall.ToolCallId} ({toolCall.FunctionName}) for WaitingForInput recovery: it started at {toolCall.ExecutionStartedAt:o} and has no result.");
                }
                else if (!string.IsNullOrEmpty(toolCall.ApprovalBy))
                {
                    // A call with a recorded approver is resumed without evaluating the approval
                    // rules again.
                    resumableToolCalls.Add(toolCall);
                }
                else if (agentFunctions != null)
                {
                    try
                    {
                        // Rebuilds the request from the stored name, arguments and thought
                        // signature so the approval rules judge it as first issued.
                        var functionCall = new Ixrovik.Ai.Clients.FunctionCall
                        {
                            Name = toolCall.FunctionName,
                            Arguments = toolCall.FunctionArguments,
                            ThoughtSignature = toolCall.ThoughtSignature
                        };
                        // isComplete is true because the stored arguments are final, not a partial
                        // stream.
                        var approvalInfo = agentFunctions.GetApprovalInfo(functionCall, callContext, isComplete: true);
                        // Resume only tool calls that the approval rules mark as explicitly safe.
                        var resumable = AgentApprovalPolicy.IsExplicitlySafe(approvalInfo);
                        // In Auto mode IsExplicitlySafe alone is not enough; ClassifyForAutoAsync
                        // must also return the Safe route.
                        if (resumable && callContext.IsAutoMode)
                        {
                            // In Auto mode the call must also classify as safe.
                            var classification = await agentFunctions.ClassifyForAutoAsync(functionCall, callContext, isComplete: true);
                            resumable = classification.Route == AutoCallRoute.Safe;
                        }
                        if (resumable)
                        {
                            resumableToolCalls.Add(toolCall);
                        }
                        else if (approvalInfo?.Status == ApprovalStatus.Failed)
                        {
                            _traceLog.Info<AgentRunner>($"[EXECUTE] Refusing tool call {toolCall.ToolCallId} ({toolCall.FunctionName}) during WaitingForInput recovery: {approvalInfo.Summary}");
                            await _agentRepository.UpdateToolCallAsync(
                                toolCall.MessageId,
                                toolCall.ToolCallId,
                                functionError: AgentApprovalPolicy.DescribeRefusal(approvalInfo),
                                isCompleted: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception skips only this call; the rest of the list is still
                        // evaluated.
                        _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to evaluate pending tool call {toolCall.ToolCallId} for WaitingForInput recovery: {ex.Message}");
                    }
                }
            }

            return resumableToolCalls;
        }

        private async Task ExecuteManagedTodoModeAsync(
            Agent agent,
            AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken = default)
        {
            EnterExecutionLoop();
            try
            {
                await _managedTodoExecutor.ExecuteAsync(agent, profile, aiModel, context, callback, cancellationToken);
            }
            finally
            {
                // Runs in finally so the loop flag is cleared even when the executor throws or is
                // cancelled.
                ExitExecutionLoop();
            }
        }
    }
}
