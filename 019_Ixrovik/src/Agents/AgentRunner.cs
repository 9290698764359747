using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Users;
using Ixrovik.Services;
using Ixrovik.Operations;
using Ixrovik.UserFavorites;
using Ixrovik.Tasks;

namespace Ixrovik.Agents
{
    using Agents.Execution;
    using Agents.Notifications;
    using Agents.Persistence;
    using Agents.Todo;
    public partial class AgentRunner
    {
        #region Fields

        /// <summary>
        /// Storage for agents, messages, tool calls and status; the loop uses it directly for
        /// status writes, history reads, pending approved calls and pruning.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Builds tool descriptions for the model, detects progress-update tool calls and stores
        /// the desktop result for a recovered waiting tool call.
        /// </summary>
        private readonly IMessageBuilder _messageBuilder;
        /// <summary>
        /// Executes approved tool calls left pending; used when resuming before a normal-mode run.
        /// </summary>
        private readonly Ixrovik.Ai.IToolCallProcessor _toolCallProcessor;
        private readonly ICacheControlService _cacheControlService;
        /// <summary>
        /// Persists assistant chat messages; in the loop the no-tool-call save is raced against a
        /// 30-second delay so a slow save cannot hold the run.
        /// </summary>
        private readonly IMessagePersistenceService _messagePersistenceService;
        private readonly IAgentNotificationService _agentNotificationService;
        private readonly IManagedTodoExecutor _managedTodoExecutor;
        private readonly ITodoListService _todoListService;
        private readonly ITraceLog _traceLog;

        // Maximum consecutive iterations without tool calls before forcing completion
        private const int MaxConsecutiveIterationsWithoutToolCalls = 3;

        // Maximum retry attempts for transient API errors
        private const int MaxRetryAttempts = 3;
        
        // Default maximum tool calls allowed per prompt submission (configurable after load)
        private const int DefaultMaxToolCallsPerPrompt = 100;
        
        // Tool execution services
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        /// <summary>
        /// Never null after construction: the primary constructor creates a ConversationCompressor
        /// when none is passed.
        /// </summary>
        private readonly IConversationCompressor _conversationCompressor;
        private readonly IInMemoryApprovalService _inMemoryApprovalService;
        /// <summary>
        /// Optional and may be null; it is passed to the attachment check that decides whether the
        /// attachment tools are offered.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Optional store; stays null when the caller does not supply one.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;
        /// <summary>
        /// Optional; when null, the document check in GetToolsForModeAsync is skipped and the
        /// document tools stay enabled.
        /// </summary>
        private readonly IAgentDocumentRepository _agentDocumentRepository;

        #endregion

        #region Execution Status

        /// <summary>
        /// Set by InitializeExecution; when it is non-null at the end of the tool-calling loop, the
        /// agent's entry in AgentExecutionManager is ended.
        /// </summary>
        public AgentExecution Execution { get; private set; }

        #endregion

        private static bool IsManagedTodoEnabled(Ai.AgentProfile profile)
        {
            return !string.IsNullOrWhiteSpace(profile?.ManagedTodoInstructions);
        }

        #region Tool Access Control

        /// <summary>
        /// Gets the tools based on agent mode.
        /// All modes: Profile tools + context tools
        /// </summary>
        private async Task<Dictionary<string, (string Name, Sitecore.Data.Items.Item Template)>> GetToolsForModeAsync(Ai.AgentProfile profile, string mode, Models.Agent agent)
        {
            // Get tools from profile
            var tools = profile.GetToolsByName(mode) ?? new Dictionary<string, (string, Sitecore.Data.Items.Item)>(StringComparer.InvariantCultureIgnoreCase);

            // Selected skills can widen the tool set: each selected skill id that exists on the
            // profile contributes its AdditionalAllowedTools names, with blank names dropped and
            // duplicates removed case-insensitively. Ids that have no matching skill are skipped
            // rather than failing.
            var selectedSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent);
            if (selectedSkillIds.Any())
            {
                // Indexes the profile's skills by Id so that each selected id can be checked and
                // looked up directly below.
                var skillsById = AgentSkillHelper
                    .GetSkillsByIds(profile, selectedSkillIds)
                    .ToDictionary(x => x.Id, x => x);
                var additionalToolNames = selectedSkillIds
                    .Where(id => skillsById.ContainsKey(id))
                    .SelectMany(id => skillsById[id].AdditionalAllowedTools ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                if (additionalToolNames.Any())
                {
                    // Names are resolved against the profile's database and language. Entries
                    // already in the set are kept, so a skill can add tools but never replace one
                    // the profile defines.
                    var additionalTools = AgentSkillHelper.GetToolsByName(profile?.Database, profile?.Language, additionalToolNames);
                    foreach (var kvp in additionalTools)
                    {
                        if (!tools.ContainsKey(kvp.Key))
                        {
                            tools.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            // Task attachments decide two tools: read-task-attachment is offered only with
            // accessible attachments, and grep-agent-document is offered with attachments or with
            // uploaded documents.
            var hasTaskAttachments = await TaskFunctionUserContextHelper.HasAccessibleTaskAttachmentsAsync(agent, _taskService, _traceLog);
            var shouldExposeGrepTool = hasTaskAttachments;

            if (profile?.EnableDocumentUpload ?? false)
            {
                // Starts true, so the document tools stay available when no document repository
                // was supplied or when the lookup throws, instead of disappearing.
                var hasDocuments = true;
                if (_agentDocumentRepository != null)
                {
                    try
                    {
                        hasDocuments = await _agentDocumentRepository.HasDocumentsForAgentAsync(agent.Id);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<AgentRunner>($"Failed to check uploaded documents for agent {agent.Id}; leaving document tools enabled. {ex.Message}");
                    }
                }

                if (hasDocuments)
                {
                    // Synthetic entries carry a null template and use their key as the tool name.
                    // The guard lets a profile or skill entry with the same name win.
                    if (!tools.ContainsKey("read-agent-document")) tools.Add("read-agent-document", ("read-agent-document", null));
                }

                shouldExposeGrepTool |= hasDocuments;
            }

            // Example: attachments present and upload disabled gives grep-agent-document and
            // read-task-attachment. No attachments but stored documents gives read-agent-document
            // and grep-agent-document. Neither gives only the profile and skill tools.
            if (shouldExposeGrepTool && !tools.ContainsKey("grep-agent-document")) tools.Add("grep-agent-document", ("grep-agent-document", null));
            if (hasTaskAttachments && !tools.ContainsKey("read-task-attachment")) tools.Add("read-task-attachment", ("read-task-attachment", null));

            return tools;
        }

        /// <summary>
        /// Resolves every registered IAgentDynamicContextBuilder from the global service locator;
        /// when there is no provider an empty sequence is returned, so the builder always gets a
        /// non-null list.
        /// </summary>
        private static IEnumerable<IAgentDynamicContextBuilder> GetFallbackDynamicContextBuilders()
        {
            return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetServices<IAgentDynamicContextBuilder>()
                   ?? Enumerable.Empty<IAgentDynamicContextBuilder>();
        }

        /// <summary>
        /// Returns null when there is no service provider or no registered log service; callers
        /// must tolerate that.
        /// </summary>
        private static IAgentPersistentLogService GetPersistentLogService()
        {
            return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // When no log service resolves, the null-conditional yields null and a completed task
            // is returned. Awaiting this is always valid, and logging quietly becomes a no-op.
            return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Returns null for null or whitespace input, otherwise trims and truncates. Example: a
        /// 250-character prompt with maxLength 200 becomes its first 200 characters plus "...", 203
        /// characters in all.
        /// </summary>
        private static string BuildLogPreview(string value, int maxLength = 200)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim();
            return normalized.Length <= maxLength
                ? normalized
                : normalized.Substring(0, maxLength) + "...";
        }

        #endregion

        /// <summary>
        /// Reads the agent's stored history in compact mode and writes it to the persistent log as
        /// one event. Each message is reduced to role, content, actor and kind, and the event is
        /// tagged with the stage. Any failure, including the history read, is only logged as a
        /// warning, so a snapshot never breaks the run.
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
            try
            {
                var messages = await _agentRepository.GetAgentHistoryAsync(agentId, new AgentHistoryRequest
                {
                    AgentId = agentId,
                    CompactMode = true
                });

                var conversation = messages.Select(m => new
                {
                    role = m.Role,
                    content = m.Content,
                    actor = m.Actor.ToString(),
                    kind = m.MessageKind.ToString()
                }).ToArray();

                // RelatedMessageId points at the last message returned, or is null when the
                // history is empty.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = runId,
                    SessionId = sessionId,
                    UserId = userId,
                    ParentAgentId = parentAgentId,
                    EventType = "persisted_conversation_snapshot",
                    Source = source,
                    Severity = "info",
                    Summary = summary,
                    Content = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        stage,
                        conversation
                    }),
                    RelatedMessageId = messages.LastOrDefault()?.Id,
                    Tags = new[] { "persistence", "conversation", stage }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"Failed to log persisted conversation snapshot for agent {agentId} at {stage}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a MessageBuilder for the convenience constructor. The dynamic context builders
        /// and the task service come from the global service locator, not from the caller.
        /// </summary>
        private static MessageBuilder CreateFallbackMessageBuilder(
            IAgentRepository agentRepository,
            Ixrovik.Operations.UserBrowseHistoryStore userBrowseHistoryStore,
            Ixrovik.UserFavorites.UserFavoritesService userFavoritesService,
            Ixrovik.Services.IAgentDocumentRepository documentRepository,
            ITraceLog traceLog)
        {
            return new MessageBuilder(
                agentRepository,
                userBrowseHistoryStore,
                userFavoritesService,
                documentRepository,
                traceLog,
                GetFallbackDynamicContextBuilders(),
                Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<Ixrovik.Tasks.ITaskService>());
        }

        /// <summary>
        /// Primary constructor. The first eleven dependencies are required and throw
        /// ArgumentNullException when null. The compressor falls back to a new
        /// ConversationCompressor. The task service, document repository and collection store may
        /// stay null.
        /// </summary>
        public AgentRunner(
            IAgentRepository agentRepository,
            IMessageBuilder messageBuilder,
            Ixrovik.Ai.IToolCallProcessor toolCallProcessor,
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
            _conversationCompressor = conversationCompressor ?? new ConversationCompressor(traceLog);
            _taskService = taskService;
            _collectionStore = collectionStore;
            _agentDocumentRepository = agentDocumentRepository;
        }

        public AgentRunner(
            IAgentRepository agentRepository,
            Ixrovik.Ai.QuotaService quotaService,
            Ixrovik.Operations.UserBrowseHistoryStore userBrowseHistoryStore,
            Ixrovik.UserFavorites.UserFavoritesService userFavoritesService,
            Ixrovik.Services.IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            IInMemoryApprovalService inMemoryApprovalService,
            ItemCollectionStore collectionStore = null)
            : this(
                agentRepository,
                CreateFallbackMessageBuilder(agentRepository, userBrowseHistoryStore, userFavoritesService, documentRepository, traceLog),
                new ToolCallProcessor(
                    agentRepository,
                    new AgentNotificationService(agentRepository),
                    inMemoryApprovalService),
                new CacheControlService(),
                new MessagePersistenceService(
                    agentRepository,
                    quotaService,
                    CreateFallbackMessageBuilder(agentRepository, userBrowseHistoryStore, userFavoritesService, documentRepository, traceLog)),
                new AgentNotificationService(agentRepository),
                new ManagedTodoExecutor(
                    agentRepository,
                    CreateFallbackMessageBuilder(agentRepository, userBrowseHistoryStore, userFavoritesService, documentRepository, traceLog),
                    new ToolCallProcessor(
                        agentRepository,
                        new AgentNotificationService(agentRepository),
                        inMemoryApprovalService),
                    new AgentNotificationService(agentRepository),
                    new MessagePersistenceService(
                        agentRepository,
                        quotaService,
                        CreateFallbackMessageBuilder(agentRepository, userBrowseHistoryStore, userFavoritesService, documentRepository, traceLog)),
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
                Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<Ixrovik.Tasks.ITaskService>(),
                documentRepository,
                collectionStore)
        {
        }

        /// <summary>
        /// Initializes execution tracking for cancellation/pause support
        /// </summary>
        public void InitializeExecution(Guid agentId, AgentExecutionContext context, CancellationTokenSource cancellationTokenSource)
        {
            // Reuses the caller's RunId when it is set. A missing context or an empty id gets a
            // fresh Guid, which is written back into the context so later logging for the run
            // carries the same id.
            var runId = context?.RunId ?? Guid.Empty;
            if (runId == Guid.Empty)
                runId = Guid.NewGuid();

            if (context != null)
                context.RunId = runId;

            // Records the run as Queued with the caller's cancellation source; the tool-calling
            // loop ends this execution through AgentExecutionManager when it finishes.
            Execution = new AgentExecution
            {
                RunId = runId,
                AgentId = agentId,
                Status = AgentExecutionStatus.Queued,
                StartedAt = DateTime.UtcNow,
                CancellationTokenSource = cancellationTokenSource,
                Context = context
            };
        }

        /// <summary>
        /// Resumes tool calls already approved for this agent before a new prompt is handled. A
        /// failed load is only logged and leaves the list empty, so a repository error does not
        /// stop the run. If the agent is also not WaitingForInput, the method returns with nothing
        /// to do.
        /// </summary>
        private async Task ExecutePendingApprovedToolCallsForAgentAsync(
            Models.Agent agent,
            Ai.AgentProfile profile,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken)
        {
            // Process approved tool calls for this agent only.
            var pendingToolCalls = new List<AgentToolCall>();
            try
            {
                pendingToolCalls.AddRange(await _agentRepository.GetPendingApprovedToolCallsAsync(agent.Id));
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to load pending approved tool calls for agent {agent.Id}: {ex.Message}");
            }

            // If the agent is waiting for input, it may have an approved tool call it paused on.
            // ToolCallProcessor.ExecuteApprovedToolCallsAsync includes those waiting records.
            var recoveringWaitingForInput = agent.Status == AgentChatStatus.WaitingForInput;

            // Nothing to do
            if (!recoveringWaitingForInput && pendingToolCalls.Count == 0)
                return;
            
            // Build minimal function call context to resume execution
            var tools = await GetToolsForModeAsync(profile, context.Mode, agent);

            // The function set is built from the same mode tools a normal run would get, so a
            // resumed call can only run if its tool is still offered.
            var functions = _agentFunctionsFactory.Create(tools, _inMemoryApprovalService);
            
            // The edit session is optional: it is looked up only when EditSessions is registered,
            // and a missing session leaves the context without one.
            var editSessions = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<EditSessions>();
            var sessionForContext = editSessions?.GetSessionIfExists(context.SessionId);
            
            // Stream messages from tool execution are forwarded to the caller as EditorAiResponse
            // objects whose State is the stream message type name; with a null callback they are
            // dropped.
            var callContext = AgentFunctionCallContext.Create(
                agent,
                context,
                sessionForContext,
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
            if (profile != null)
            {
                // Tools run under the profile's impersonated user name whenever a profile is
                // present.
                callContext.ImpersonatedUserName = profile.GetImpersonatedUserName();
            }
            
            // A recovered waiting call is added only if no pending call already has the same
            // MessageId and ToolCallId, with the id compared case-insensitively, so the same call
            // is not executed twice.
            if (recoveringWaitingForInput)
            {
                var resumableWaitingToolCalls = await GetResumableWaitingForInputToolCallsAsync(agent, functions, callContext);
                foreach (var toolCall in resumableWaitingToolCalls)
                {
                    var exists = pendingToolCalls.Any(existing =>
                        existing.MessageId == toolCall.MessageId &&
                        string.Equals(existing.ToolCallId, toolCall.ToolCallId, StringComparison.OrdinalIgnoreCase));

                    if (!exists)
                    {
                        pendingToolCalls.Add(toolCall);
                    }
                }
            }
            
            // Checked again because recovery may find nothing for an agent that was only
            // WaitingForInput.
            if (pendingToolCalls.Count == 0)
                return;

            // Execute pending approved tool calls
            await _toolCallProcessor.ExecuteApprovedToolCallsAsync(
                pendingToolCalls.OrderBy(tc => tc.CreatedDate).ToList(),
                functions,
                callContext,
                callback
            );
        }

        /// <summary>
        /// Rebuilds at most one approved tool call from the newest ToolCall message still in
        /// WaitingForInput status, so that a paused call can run on resume. It returns an empty
        /// list when there is no such message, when the tool name or call id is blank, when the
        /// tool is not in the current function set, or when a result was already recorded. Any
        /// exception is logged and also yields an empty list.
        /// </summary>
        private async Task<List<AgentToolCall>> GetResumableWaitingForInputToolCallsAsync(
            Models.Agent agent,
            EditFunctions functions,
            AgentFunctionCallContext callContext)
        {
            var result = new List<AgentToolCall>();

            try
            {
                var waitingHeaders = await _agentRepository.GetMessageHeadersByStatusAsync(
                    agent.Id,
                    AgentMessageStatus.WaitingForInput);

                // Only the most recently created waiting tool-call message is considered; older
                // waiting messages are left alone.
                var waitingHeader = waitingHeaders
                    .Where(m => m.MessageKind == AgentMessageKind.ToolCall)
                    .OrderByDescending(m => m.CreatedDate)
                    .FirstOrDefault();

                if (waitingHeader == null ||
                    string.IsNullOrWhiteSpace(waitingHeader.ToolName) ||
                    string.IsNullOrWhiteSpace(waitingHeader.ToolCallId))
                {
                    return result;
                }

                if (!functions.IsValidFunction(waitingHeader.ToolName))
                {
                    _traceLog.Warn<AgentRunner>($"[EXECUTE] Agent {agent.Id} WaitingForInput message references unavailable tool '{waitingHeader.ToolName}'.");
                    return result;
                }

                var existingResult = await _agentRepository.GetToolCallResultForMessageAsync(
                    agent.Id,
                    waitingHeader.Id,
                    waitingHeader.ToolCallId);

                // A stored result means the call already finished, so it is not rebuilt for
                // another run.
                if (existingResult != null)
                {
                    _traceLog.Info<AgentRunner>($"[EXECUTE] Agent {agent.Id} WaitingForInput message {waitingHeader.Id} already has recorded tool result.");
                    return result;
                }

                var waitingContext = await _agentRepository.GetToolCallContextForMessageAsync(
                    agent.Id,
                    waitingHeader.Id);
                var argumentsJson = waitingContext?.ArgumentsJson;

                // Without stored arguments, the call is rebuilt from default arguments derived for
                // this agent and context, normalised the same way as stored arguments.
                if (string.IsNullOrWhiteSpace(argumentsJson))
                {
                    argumentsJson = AgentToolCall.NormalizeArgumentsJson(
                        await BuildDefaultToolArgumentsJsonAsync(agent, callContext, waitingHeader.ToolName));
                    _traceLog.Info<AgentRunner>($"[EXECUTE] Agent {agent.Id} WaitingForInput message {waitingHeader.Id} missing stored arguments; using derived defaults for '{waitingHeader.ToolName}'.");
                }

                // This placeholder is kept if storing the desktop result throws; the recovered
                // call is still returned.
                var resultToStore = "(Result storage failed)";
                try
                {
                    resultToStore = _messageBuilder.StoreOriginalToolCallResultInDesktop(waitingHeader.ToolName);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentRunner>($"[EXECUTE] Unable to storize result for WaitingForInput tool call '{waitingHeader.ToolName}': {ex.Message}");
                }

                // Marked approved now, but CreatedDate keeps the original message time. The
                // caller's ordering by CreatedDate therefore places it among the other pending
                // calls by when they were made.
                result.Add(new AgentToolCall
                {
                    MessageId = waitingHeader.Id,
                    AgentId = agent.Id,
                    ToolName = waitingHeader.ToolName,
                    ToolCallDetail = waitingHeader.Content ?? string.Empty,
                    Result = resultToStore,
                    ToolCallId = waitingHeader.ToolCallId,
                    ArgumentsJson = argumentsJson,
                    IsApproved = true,
                    ApprovedAt = DateTime.UtcNow,
                    CreatedDate = waitingHeader.CreatedDate
                });

                _traceLog.Info<AgentRunner>($"[EXECUTE] Recovered approved WaitingForInput tool call '{waitingHeader.ToolName}' for agent {agent.Id} from message {waitingHeader.Id}.");
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to recover WaitingForInput tool call for agent {agent.Id}: {ex.Message}");
            }

            return result;
        }

        private async Task ExecuteManagedTodoModeAsync(
            Models.Agent agent,
            Ixrovik.Ai.AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken = default)
        {
            await _managedTodoExecutor.ExecuteAsync(
                agent,
                profile,
                aiModel,
                context,
                callback,
                cancellationToken);
        }

        /// <summary>
        /// Executes a prompt through the agent.
        /// This is the main entry point for sending prompts to an agent.
        /// </summary>
        public async Task ExecuteAsync(
            Models.Agent agent,
            Ixrovik.Ai.AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            string prompt,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken = default,
            bool useManagedTodoMode = false,
            bool suppressPostRunTodoHandling = false,
            bool suppressStatusUpdates = false)
        {
            // The callback is mandatory because status changes and stream messages for the run are
            // reported through it.
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            var effectiveManagedTodo = useManagedTodoMode || IsManagedTodoEnabled(profile);
            AgentLog.Summary(_traceLog, $"ExecuteAsync START - AgentId: {agent.Id}, Mode: {context?.Mode}, ItemPath: {context?.ItemPath}, Prompt length: {prompt?.Length ?? 0}, ManagedTodoMode: {effectiveManagedTodo}");
            if (!suppressStatusUpdates)
            {
                await _agentNotificationService.SetAgentStatusAsync(agent.Id, AgentChatStatus.Running, callback);
            }
            var runStartedAt = DateTime.UtcNow;
            // A RunId is generated only when a context exists; without one, the run's events are
            // logged with a null RunId.
            var effectiveRunId = context?.RunId ?? Guid.Empty;
            if (context != null && effectiveRunId == Guid.Empty)
            {
                effectiveRunId = Guid.NewGuid();
                context.RunId = effectiveRunId;
            }

            // The session id falls back from the context to the agent's persistent session. The
            // user id falls back to the agent owner when the context has none. Empty Guids are
            // logged as null below.
            var effectiveSessionId = context?.SessionId ?? agent.PersistentSessionId ?? Guid.Empty;
            var effectiveUserId = string.IsNullOrWhiteSpace(context?.UserId) ? agent.OwnerUserId : context.UserId;

            // The requested event carries up to 4000 characters of the trimmed prompt, plus the
            // item and Android device fields for tracing.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agent.Id,
                RunId = effectiveRunId == Guid.Empty ? null : effectiveRunId,
                SessionId = effectiveSessionId == Guid.Empty ? null : effectiveSessionId,
                UserId = effectiveUserId,
                ParentAgentId = agent.ParentAgentId,
                EventType = "run_requested",
                Source = "AgentRunner.ExecuteAsync",
                Severity = "info",
                Summary = $"Run requested for agent {agent.Id}.",
                Content = BuildLogPreview(prompt, 4000),
                Metadata = new
                {
                    mode = context?.Mode,
                    itemPath = context?.ItemPath,
                    itemId = context?.SelectedItem,
                    androidDeviceId = context?.AndroidDeviceId,
                    androidPackageName = context?.AndroidPackageName
                },
                Tags = new[] { "run", "request", context?.Mode ?? "unknown" }
            });

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agent.Id,
                RunId = effectiveRunId == Guid.Empty ? null : effectiveRunId,
                SessionId = effectiveSessionId == Guid.Empty ? null : effectiveSessionId,
                UserId = effectiveUserId,
                ParentAgentId = agent.ParentAgentId,
                EventType = "run_started",
                Source = "AgentRunner.ExecuteAsync",
                Severity = "info",
                Summary = $"Run started for agent {agent.Id}.",
                Metadata = new
                {
                    mode = context?.Mode,
                    itemPath = context?.ItemPath,
                    managedTodoMode = effectiveManagedTodo
                },
                Tags = new[] { "run", "start", context?.Mode ?? "unknown" }
            });
            
            // Check if user cancelled after agent was set to Running but before processing
            bool canContinue = await _agentNotificationService.CheckForCancellationAsync(
                agent.Id, context, callback, "Execution");
            // Returning here happens before the try block, so a run cancelled at this point logs
            // run_requested and run_started but no run_finished event.
            if (!canContinue) return;
            
            try
            {
                if (effectiveManagedTodo)
                {
                    await ExecuteManagedTodoModeAsync(
                        agent,
                        profile,
                        aiModel,
                        context,
                        callback,
                        cancellationToken);
                }
                else
                {
                    await ExecutePendingApprovedToolCallsForAgentAsync(
                        agent,
                        profile,
                        context,
                        callback,
                        cancellationToken);

                    await ExecuteNormalModeAsync(
                        agent,
                        profile,
                        aiModel,
                        context,
                        prompt,
                        callback,
                        cancellationToken,
                        false,
                        suppressPostRunTodoHandling,
                        suppressStatusUpdates);
                }
            }
            catch (Exception ex)
            {
                // The error event records the exception message, its full text and the duration so
                // far; run_finished is still logged by the finally block.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agent.Id,
                    RunId = effectiveRunId == Guid.Empty ? null : effectiveRunId,
                    SessionId = effectiveSessionId == Guid.Empty ? null : effectiveSessionId,
                    UserId = effectiveUserId,
                    ParentAgentId = agent.ParentAgentId,
                    EventType = "run_error",
                    Source = "AgentRunner.ExecuteAsync",
                    Severity = "error",
                    Summary = ex.Message,
                    Content = ex.ToString(),
                    Metadata = new
                    {
                        mode = context?.Mode,
                        managedTodoMode = effectiveManagedTodo,
                        durationMs = Math.Max(0d, (DateTime.UtcNow - runStartedAt).TotalMilliseconds)
                    },
                    Tags = new[] { "run", "error", context?.Mode ?? "unknown" }
                });
                _traceLog.Error<AgentRunner>($"Error executing agent {agent.Id}: {ex.Message}", ex);
                // With status updates enabled, the agent is reset to Idle and the exception is
                // swallowed, so the caller sees a completed task. With them suppressed, no status
                // is touched and the exception is rethrown for the caller to handle.
                if (!suppressStatusUpdates)
                {
                    await _agentNotificationService.SetAgentStatusAsync(agent.Id, AgentChatStatus.Idle, callback);
                }
                if (suppressStatusUpdates)
                {
                    throw;
                }
            }
            finally
            {
                // Runs on success, on a swallowed error and on a rethrow. The recorded wall-clock
                // duration is clamped to zero or more.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agent.Id,
                    RunId = effectiveRunId == Guid.Empty ? null : effectiveRunId,
                    SessionId = effectiveSessionId == Guid.Empty ? null : effectiveSessionId,
                    UserId = effectiveUserId,
                    ParentAgentId = agent.ParentAgentId,
                    EventType = "run_finished",
                    Source = "AgentRunner.ExecuteAsync",
                    Severity = "info",
                    Summary = $"Run finished for agent {agent.Id}.",
                    Metadata = new
                    {
                        mode = context?.Mode,
                        managedTodoMode = effectiveManagedTodo,
                        durationMs = Math.Max(0d, (DateTime.UtcNow - runStartedAt).TotalMilliseconds)
                    },
                    Tags = new[] { "run", "finish", context?.Mode ?? "unknown" }
                });
            }
        }

        #region Tool Calling Loop

        /// <summary>
        /// Executes the tool calling loop until the LLM finishes
        /// </summary>
        private async Task ExecuteToolCallingLoopAsync(
            Guid agentId,
            List<ChatMessage> messages,
            EditFunctions functions,
            Func<EditorAiResponse, Task> callback,
            FunctionCallContext functionCallContext,
            ChatGptApiClient chatGptClient,
            AiModel aiModel,
            Models.Agent agent,
            Ixrovik.Ai.AgentProfile profile,
            AgentExecutionContext context,
            int? maxTokens,
            bool forceJsonResponse,
            bool stream,
            CancellationToken cancellationToken,
            string userId = null,
            string model = null,
            bool useManagedTodoMode = false,
            bool suppressStatusUpdates = false
            )
        {
            // === SPLIT TRACKING LOGIC ===
            int logicalIteration = 1;       // Loop count for step-completeness logic
            // The logical counter numbers model steps and is passed to persistence and the tool
            // flow. The physical counter counts requests against the safety cap. A stalled-stream
            // retry advances neither.
            int physicalIteration = 1;      // HTTP Request count for safety cap
            
            // Safety limit to prevent runaway api calls
            const int MAX_PHYSICAL_ITERATIONS = 50; 

            int consecutiveIterationsWithoutToolCalls = 0;
            var sessionStartAt = DateTime.UtcNow;
            AgentLog.Summary(_traceLog, $"Tool Calling Loop START - AgentId: {agentId}");

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context?.RunId == Guid.Empty ? null : context?.RunId,
                SessionId = context?.SessionId == Guid.Empty ? null : context?.SessionId,
                UserId = userId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "tool_loop_started",
                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                Severity = "info",
                Summary = $"Tool loop started for agent {agentId}.",
                Metadata = new
                {
                    mode = context?.Mode,
                    model,
                    maxPhysicalIterations = MAX_PHYSICAL_ITERATIONS,
                    useManagedTodoMode
                },
                Tags = new[] { "tool-loop", "start" }
            });
            
            // Determine tool call limit
            int maxToolCallLimit = DefaultMaxToolCallsPerPrompt;
            // The Ixrovik:MaxToolCallsPerPrompt app setting replaces the default of 100 only when
            // it parses as a positive integer. Zero, negative or unparsable values, and any error
            // reading settings, keep 100.
            try
            {
                var appSettings = Ixrovik.Settings.IxrovikSettings.AppSettings;
                if (appSettings.TryGetValue("Ixrovik:MaxToolCallsPerPrompt", out var configValue) && 
                    int.TryParse(configValue, out var configuredLimit) && configuredLimit > 0)
                {
                    maxToolCallLimit = configuredLimit;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[TOOL_LIMIT] Error reading configuration: {ex.Message}. Using default limit.");
            }
            
            // Per-agent override: 0 = unlimited, null = use global, positive = explicit
            int? agentMaxCalls = profile?.MaxToolCallsPerPrompt;
            // Example: global limit 40 with profile 0 gives int.MaxValue, which is unlimited.
            // Profile 15 gives 15. Profile -5 or null keeps 40. The limit goes to the tool flow
            // coordinator together with the running total.
            if (agentMaxCalls.HasValue)
            {
                if (agentMaxCalls.Value == 0)
                {
                    maxToolCallLimit = int.MaxValue; // Unlimited
                    _traceLog.Info<AgentRunner>($"[TOOL_LIMIT] Agent profile has unlimited tool calls (0)");
                }
                else if (agentMaxCalls.Value > 0)
                {
                    maxToolCallLimit = agentMaxCalls.Value;
                    _traceLog.Info<AgentRunner>($"[TOOL_LIMIT] Agent profile override: {maxToolCallLimit}");
                }
                // Negative values: ignore, use global default
            }
            
            _traceLog.Info<AgentRunner>($"[TOOL_LIMIT] Configured maximum tool calls per prompt: {(maxToolCallLimit == int.MaxValue ? "unlimited" : maxToolCallLimit.ToString())}");
            
            int totalToolCallsExecuted = 0;
            bool hadToolCallsOnLastIteration = false;
            // Both sets compare ids case-insensitively and are handed to the tool flow each pass.
            // The processed set is replaced by the one the coordinator returns.
            var processedToolCallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Track processed tool calls
            var prunedToolCallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Base prompt used when compressing intermediate messages; it is recomputed whenever a
            // reduction after a tool flow pass changes the message list.
            var basePromptForCompression = GetBasePromptForCompression(messages);
            var mustContinueForDeferredManagedTodo = useManagedTodoMode;
            // One coordinator serves the whole loop, so any state it keeps carries across passes.
            var toolFlow = new ToolFlowCoordinator(_traceLog);

            // Main execution logic wrapped in try/finally to ensure final logging and cleanup
            try
            {
                // Every exit from the body, whether break, return or exception, passes through the
                // finally below, which logs loop completion and ends execution tracking.
                while (physicalIteration <= MAX_PHYSICAL_ITERATIONS || mustContinueForDeferredManagedTodo)
                {
                    if (mustContinueForDeferredManagedTodo)
                    {
                        mustContinueForDeferredManagedTodo = false;
                    }

                    // Check for cancellation at start of each iteration
                    if (cancellationToken.IsCancellationRequested || context?.CancellationToken.IsCancellationRequested == true)
                    {
                        // A cancelled token, either the caller's or the context's, sets the agent
                        // Idle and notifies the caller before the loop is left.
                        _traceLog.Info<AgentRunner>($"[EXECUTE_LOOP] Cancellation requested for agent {agentId} at physical iteration {physicalIteration}");
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                        await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                        break;
                    }
                    // Also check database for cancellation request (in case of cross-request cancellation)
                    else if (await _agentNotificationService.CheckForCancellationAsync(agentId, context, callback, $"Tool-Calling-Loop-Physical-{physicalIteration}"))
                    {
                        break;
                    }
                    
                    _traceLog.Info<AgentRunner>($"[DEBUG_LOOP] Agent {agentId} - Logical Step {logicalIteration} (Request #{physicalIteration}) - CPU Timestamp: {DateTime.UtcNow.Ticks}");

                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Running);
                    AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Step {logicalIteration} (Req #{physicalIteration}) - sending {messages.Count} messages");

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = context?.RunId == Guid.Empty ? null : context?.RunId,
                        SessionId = context?.SessionId == Guid.Empty ? null : context?.SessionId,
                        UserId = userId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "conversation_iteration_started",
                        Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                        Severity = "info",
                        Summary = $"Starting LLM iteration {logicalIteration} (request #{physicalIteration}).",
                        Metadata = new
                        {
                            logicalIteration,
                            physicalIteration,
                            messageCount = messages.Count,
                            stream
                        },
                        Tags = new[] { "iteration", "llm" }
                    });

                    // The JSON object response format is requested only when forceJsonResponse is
                    // set; maxTokens and the stream flag pass straight through.
                    var request = new ChatGptRequest(
                        messages,
                        forceJsonResponse ? "json_object" : "auto",
                        maxTokens,
                        stream
                    );

                    // 4. Streaming Stall Detection (Activity-Based)
                    // We use a Heartbeat mechanism: The timer resets every time we receive a chunk.
                    // This allows 30k token responses to stream for 10+ minutes, but kills the request
                    // if it hangs for > NoActivityTimeoutSeconds (e.g. 40s) with no new data.
                    using (var activityCts = new CancellationTokenSource())
                    {
                        // Shared by the watchdog and the onActivity callback. Each activity report
                        // resets it, and the watchdog compares the time since it with the
                        // configured no-activity timeout.
                        var lastActivityTime = DateTime.UtcNow;
                        var timeoutSeconds = Ixrovik.Settings.IxrovikSettings.AiToolCallingLoopNoActivityTimeoutSeconds;
                        var timeoutDuration = TimeSpan.FromSeconds(timeoutSeconds);
                        
                        // Track the last reported model name for tool watchdog extensions
                        string lastReportedModelName = null;

                        // Background task to monitor for stalls while streaming
                        var watchdogTask = Task.Run(async () => {
                            // Once a second the watchdog checks whether the agent's status became
                            // Cancelled or Idle, then whether a tool extension applies and its
                            // longer limit was exceeded, then whether the base timeout was
                            // exceeded. Any of these cancels activityCts, the token the stream
                            // runs under, which ends the stream call.
                            try
                            {
                                while (!activityCts.Token.IsCancellationRequested)
                                {
                                    // 1 second is sufficient granularity for coarser timeouts
                                    await Task.Delay(1000, activityCts.Token);

                                    // Check for user cancellation while streaming
                                    // Use CheckForCancellationAsync to handle status reset and messaging
                                    var statusForWatchdog = await _agentNotificationService.GetAgentStatusAsync(agentId);
                                    // A status of Cancelled or Idle means the run was stopped
                                    // elsewhere; the cancellation check sends status and messaging
                                    // before the stream is cut.
                                    if (statusForWatchdog == AgentChatStatus.Cancelled || statusForWatchdog == AgentChatStatus.Idle)
                                    {
                                        await _agentNotificationService.CheckForCancellationAsync(agentId, context, callback, $"Stream-Watchdog-{physicalIteration}");
                                        _traceLog.Info<AgentRunner>($"[WATCHDOG] Cancellation detected for agent {agentId}. Stopping stream.");
                                        if (!activityCts.IsCancellationRequested)
                                            activityCts.Cancel();
                                        return;
                                    }

                                    var elapsed = DateTime.UtcNow - lastActivityTime;

                                    // Apply dynamic timeout extensions if processing a slow tool
                                    // Check if we have a dynamic timeout handler in context
                                    // This allows FetchUrlFunction (or others) to extend the watchdog timer
                                    if (context?.AdditionalProperties != null && 
                                        context.AdditionalProperties.TryGetValue("CheckToolWatchdogExtension", out var handlerObj) && 
                                        handlerObj is Func<Guid?, string, TimeSpan?> handler)
                                    {
                                        try 
                                        {
                                            // The handler comes from context.AdditionalProperties
                                            // under CheckToolWatchdogExtension and receives the
                                            // agent id and the last model name. Example: a base
                                            // timeout of 40 s and an extension of 60 s give an
                                            // effective limit of 100 s. The model name is declared
                                            // per pass and set only after StreamAsync returns, so
                                            // the handler receives null while this pass streams.
                                            var extension = handler(agentId, lastReportedModelName);
                                            if (extension.HasValue && extension.Value > TimeSpan.Zero)
                                            {
                                                var effectiveTimeout = timeoutDuration + extension.Value;
                                                _traceLog.Info<AgentRunner>($"[WATCHDOG] Model '{lastReportedModelName}' applying timeout extension of {extension.Value.TotalSeconds}s. Effective timeout: {effectiveTimeout.TotalSeconds}s. Elapsed: {elapsed.TotalSeconds:F1}s");
                                                if (elapsed > effectiveTimeout)
                                                {
                                                    _traceLog.Warn<AgentRunner>($"[WATCHDOG] STALL DETECTED (Extended). No activity for {elapsed.TotalSeconds:F1}s (Limit: {effectiveTimeout.TotalSeconds}s). Aborting stream for agent {agentId}.");
                                                    if (!activityCts.IsCancellationRequested)
                                                        activityCts.Cancel();
                                                    break;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A throwing handler is logged at debug level, and the
                                            // base timeout check below still runs.
                                            _traceLog.Debug<AgentRunner>($"[WATCHDOG] Error checking tool watchdog extension: {ex.Message}");
                                        }
                                    }

                                    if (elapsed > timeoutDuration)
                                    {
                                        _traceLog.Warn<AgentRunner>($"[WATCHDOG] STALL DETECTED. No activity for {elapsed.TotalSeconds:F1}s (Limit: {timeoutSeconds}s). Aborting stream for agent {agentId}.");
                                        if (!activityCts.IsCancellationRequested)
                                            activityCts.Cancel();
                                        break;
                                    }
                                }
                            }
                            catch (TaskCanceledException) { /* Normal exit */ }
                            catch (Exception ex)
                            {
                                // Any other error ends the watchdog without cancelling the stream;
                                // after that, only the stream's own completion ends the request.
                                _traceLog.Warn<AgentRunner>($"[WATCHDOG] Error in stream monitor: {ex.Message}");
                            }
                        }, activityCts.Token);

                        // Define activity callback for high-frequency events (Thinking, Inside Tools, etc.)
                        Action onActivity = () => {
                            // Called by the client for frequent events such as thinking or tool
                            // progress. Only the timestamp changes, which is what the watchdog
                            // treats as activity.
                            lastActivityTime = DateTime.UtcNow;
                        };

                            // The stream runs under activityCts.Token, so a watchdog cancel aborts
                            // it. The client also receives the cache-control preparer, the
                            // tool-description generator, the cached payload and tool result
                            // readers, and the functions of this call context.
                            var chatMessage = await chatGptClient.StreamAsync(
                                aiModel,
                                request,
                                context.AgentId,
                                context.SessionId,
                                callback,
                                context,
                                activityCts.Token, // Link watchdog to stream token
                                _cacheControlService.PrepareCacheControlBlocks,
                                _messageBuilder.GenerateToolDescriptionsForAI,
                                functionCallContext.Functions,
                                _agentRepository.GetCachedCachePayloadAsync,
                                _agentRepository.GetToolCallResultAsync,
                                agent.DebugMode,
                                onActivity
                            );
                            // Update lastReportedModelName for watchdog monitoring
                            lastReportedModelName = context?.CurrentlyUsingModel;

                        // --- GENERIC TIMEOUT SAFETY ---
                        // Check if we had an empty stream completion
                        if (chatMessage == null || (string.IsNullOrWhiteSpace(chatMessage.content) && chatMessage.tool_calls == null))
                        {
                            // Recovery is tried only while the time since context.StartedAt is
                            // under the profile's MaxToolTimeoutSeconds, or 600 when unset.
                            // Example: a run started 120 s ago with 600 s allowed has 480 s left,
                            // so a hidden user message asks the model to continue or summarise and
                            // the request is retried. Out of budget, the empty reply falls through
                            // to the no-tool-call handling.
                            var lastTool = context?.LastExecutedToolName ?? "none";
                            var maxTimeout = profile?.MaxToolTimeoutSeconds ?? 600; // Default to 600s if not set
                            var hasRemainingBudget = context?.StartedAt != null && (DateTime.UtcNow - context.StartedAt) < TimeSpan.FromSeconds(maxTimeout);

                            if (hasRemainingBudget)
                            {
                                _traceLog.Warn<AgentRunner>($"[STREAM] Agent {agentId} stream stalled/ended unexpectedly (after tool {lastTool}). Triggering recovery (Budget: {maxTimeout - (int)(DateTime.UtcNow - context.StartedAt).TotalSeconds}s left).");
                                
                                // Add recovery prompt
                                messages.Add(new ChatMessage
                                {
                                    Role = "user",
                                    content = $"[SYSTEM ALERT]: Your previous response stream ended unexpectedly (timeout/stall) after execution of '{lastTool}'. \r\n" +
                                              "If you were about to make another tool call, please do so now. If not, summarize your findings for the user.",
                                    display = false
                                });

                                continue; // Retry loop immediately (physicalIteration is unchanged)
                            }
                        }

                        // Valid finish - Stop Watchdog
                        if (!activityCts.IsCancellationRequested)
                        {
                            // Stops the watchdog once the stream has returned, waiting up to 100
                            // ms for it to observe the cancellation.
                            activityCts.Cancel();
                            await Task.WhenAny(watchdogTask, Task.Delay(100));
                        }
                        
                        var toolCalls = chatMessage?.tool_calls;

                        // True whenever any message came back; the conversation may then be
                        // reduced before the reply is inspected.
                        var hasActiveStreamSegment = chatMessage != null ||
                                                   (toolCalls != null && toolCalls.Count > 0) ||
                                                   !string.IsNullOrWhiteSpace(chatMessage?.content);
                        if (hasActiveStreamSegment)
                        {
                            // Applies the logged conversation reduction to the shared message list
                            // when it is needed; the result is not inspected at this point.
                            await ApplyLoggedConversationReductionIfNeededAsync(
                                agentId,
                                userId,
                                context,
                                chatGptClient,
                                aiModel,
                                messages,
                                "after final stream segment");
                        }

                        var generatedManagedTodo = false;
                        if (IsGeneratedManagedTodoMessage(chatMessage))
                        {
                            var generatedTodoItem = await _managedTodoExecutor.ExecuteGeneratedTodoPlanAsync(
                                agent,
                                profile,
                                aiModel,
                                context,
                                callback,
                                chatMessage,
                                context?.IsCurrentlyStreaming == true,
                                cancellationToken);
                            if (generatedTodoItem != null)
                            {
                                // The schedule uses the run's user name, falling back to the agent
                                // owner's name when the repository supports ad hoc agents.
                                var runUserName = context?.UserName;
                                if (string.IsNullOrWhiteSpace(runUserName) &&
                                    _agentRepository is IAdHocAgentRepository adHocRepo2)
                                {
                                    runUserName = await adHocRepo2.GetAgentOwnerUserNameAsync(agentId);
                                }
                                await _managedTodoExecutor.SetAgentTodoItemScheduleFromTimeScopeAsync(
                                    agentId,
                                    generatedTodoItem,
                                    runUserName);

                                var refreshedTodoItems = await _todoListService.GetIncompleteTodosAsync(agentId);
                                await _agentNotificationService.NotifyTodoListUpdatedAsync(agentId, refreshedTodoItems, context, callback);
                                generatedManagedTodo = true;
                            }
                        }

                        // Covers a null message, a missing tool-call list and an empty one; none
                        // of these execute tools in this pass.
                        if (chatMessage == null || toolCalls == null || toolCalls.Count == 0)
                        {
                            AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - No tool calls, message length: {chatMessage?.content?.Length ?? 0}");
                            
                            // Text that only acknowledges a prune is stripped. When something was
                            // stripped, the message is rebuilt with just its role and filtered
                            // content, and its token count is recalculated.
                            var (content, pruned) = await _agentNotificationService.FilterPrunedToolCallAcknowledgmentAsync(agentId, chatMessage?.content);

                            bool contentIsEffectivelyEmpty = string.IsNullOrWhiteSpace(content);
                            if (pruned)
                            {
                                chatMessage = new ChatMessage
                                {
                                    Role = chatMessage?.Role ?? "assistant",
                                    content = content
                                };

                                chatGptClient.CalculateMessageTokenCount(chatMessage, logicalIteration, aiModel.Name, true);
                                contentIsEffectivelyEmpty = string.IsNullOrWhiteSpace(content);

                                if (contentIsEffectivelyEmpty)
                                {
                                    _traceLog.Warn<AgentRunner>($"[ToolCallingLoop] Agent {agentId} response only contains prune acknowledgment, triggering continuation");
                                }
                            }

                            // Empty replies are retried at most twice in a row. Example: on the
                            // first empty reply the count is 0, so it is hidden and retried, and
                            // the count becomes 1. The second works the same and the count becomes
                            // 2. The third reaches persistence and the exit logic below.
                            if (contentIsEffectivelyEmpty && consecutiveIterationsWithoutToolCalls < 2)
                            {
                                _traceLog.Warn<AgentRunner>($"[ToolCallingLoop] Agent {agentId} returned empty response with no tool calls on iteration {logicalIteration}, triggering continuation");

                                if (chatMessage != null)
                                {
                                    // Hidden so that the empty reply is not shown in the chat.
                                    chatMessage.display = false;
                                }

                                consecutiveIterationsWithoutToolCalls++;
                                hadToolCallsOnLastIteration = false;
                                logicalIteration++; physicalIteration++;
                                
                                // Don't persist empty response, don't break, force continuation
                                continue;
                            }
                            
                            // Persist the response (after filtering pruned calls)
                            if (chatMessage != null)
                            {
                                _traceLog.Info<AgentRunner>($"[DEBUG_LOOP] Agent {agentId} - calling PersistChatMessageAsync (no tools)");
                                // A pruned reply is saved with no callback, so the filtered text
                                // is persisted without being streamed to the caller again.
                                var persistTask = _messagePersistenceService.PersistChatMessageAsync(agentId, chatMessage, context, aiModel.Name, model, pruned ? (Func<EditorAiResponse, Task>)null : callback, logicalIteration);
                                // On a 30-second timeout the agent is set Idle and notified, but
                                // the loop goes on to the checks below without awaiting the save.
                                if (await Task.WhenAny(persistTask, Task.Delay(TimeSpan.FromSeconds(30))) != persistTask)
                                {
                                    _traceLog.Warn<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - PersistChatMessageAsync (no tools) timed out. Continuing without persistence.");
                                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                                    await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                                }
                                else
                                {
                                    await persistTask;
                                }
                            }
                            
                            if (await _agentNotificationService.IsAgentWaitingForInputAsync(agentId))
                            {
                                _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - No tool calls but waiting for input");
                                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.WaitingForInput);
                                await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.WaitingForInput, context, callback);
                                break;
                            }
                            
                            // Managed TODO coordination logic (only when todo mode is enabled)
                            if (useManagedTodoMode)
                            {
                                var recursionTodoItem = await GetIncompleteTodoItemForExecutionAsync(agent, "exit check");
                                var hasOtherIncompleteTodoItems = await HasOtherIncompleteTodoItemsAsync(agent, recursionTodoItem);
                                var shouldExit = ShouldExitManagedTodoRecursion(recursionTodoItem, hasOtherIncompleteTodoItems);
                                _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - Managed TODO exit check: hasTodoItem={recursionTodoItem != null}, hasOtherIncompleteTodoItems={hasOtherIncompleteTodoItems}, itemMarkedComplete={recursionTodoItem?.IsComplete == true}, shouldExit={shouldExit}");

                                if (shouldExit)
                                {
                                    _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - No remaining incomplete TODO items, exiting loop");
                                    // Idle is written only when status updates are not suppressed,
                                    // so a caller that suppresses them keeps control of the final
                                    // status.
                                    if (!suppressStatusUpdates)
                                    {
                                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                                        await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                                    }
                                    break;
                                }

                                // An incomplete item still exists, so the refreshed list is sent
                                // to the caller and another pass runs without touching the
                                // no-tool-call counter.
                                if (recursionTodoItem != null)
                                {
                                    var freshTodoItems = await _todoListService.GetIncompleteTodosAsync(agentId);
                                    await _agentNotificationService.NotifyTodoListUpdatedAsync(agentId, freshTodoItems, context, callback);

                                    if (hasOtherIncompleteTodoItems)
                                    {
                                        AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - TODO item {recursionTodoItem.Id} has incomplete subtasks, continuing...");
                                    }
                                    else
                                    {
                                        AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - TODO item {recursionTodoItem.Id} NOT complete yet, continuing...");
                                    }

                                    _traceLog.Info<AgentRunner>($"[ManagedTask] TODO item {recursionTodoItem.Id} incomplete - recursing");
                                    logicalIteration++; physicalIteration++;
                                    continue;
                                }

                                // A no-tool-call reply right after a tool pass resets the counter
                                // and continues, giving the model another turn.
                                if (hadToolCallsOnLastIteration)
                                {
                                    AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - Had tool calls on last iteration, continuing given managed TODO mode");
                                    consecutiveIterationsWithoutToolCalls = 0;
                                    logicalIteration++; physicalIteration++;
                                    continue;
                                }

                                consecutiveIterationsWithoutToolCalls++;

                                if (consecutiveIterationsWithoutToolCalls >= MaxConsecutiveIterationsWithoutToolCalls)
                                {
                                    _traceLog.Warn<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - Exceeded max consecutive iterations, exiting");
                                    if (!suppressStatusUpdates)
                                    {
                                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                                        await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                                    }
                                    break;
                                }

                                // Approved tool calls still pending are counted because the
                                // coordination check below takes that count into account.
                                var pendingVerificationCalls = (await _agentRepository.GetPendingApprovedToolCallsAsync(agentId)).ToList();
                                _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - Pending approved tool calls before recursion check: {pendingVerificationCalls.Count}");
                                if (!ShouldContinueManagedTodoCoordination(
                                        recursionTodoItem,
                                        hasOtherIncompleteTodoItems,
                                        hadToolCallsOnLastIteration,
                                        pendingVerificationCalls.Count))
                                {
                                    var lastCompletedMsg = await _managedTodoExecutor.GetLastCompletedTodoMessageAsync(agentId);
                                    var lastCompletedContent = lastCompletedMsg?.Content?.Trim();
                                    var timedDisplayContent = string.IsNullOrWhiteSpace(lastCompletedContent)
                                        ? string.Empty
                                        : TimedTodoResponseFormatter.ApplyLocalStartedAtFooter(
                                              lastCompletedContent,
                                              lastCompletedMsg?.CreatedDate ?? DateTime.UtcNow,
                                              context?.LocalClockNow);

                                    if (!string.IsNullOrWhiteSpace(timedDisplayContent))
                                    {
                                        // SelectMoreRecentMessage is applied twice to pick the
                                        // newest of the three candidates.
                                        var lastPersisted = await _todoListService.GetLastTodoPersistedMessageAsync(agentId);
                                        var mostRecentTodoCoordination = await _todoListService.GetMostRecentTodoCoordinationMessageAsync(agentId);
                                        var bestMessage = ManagedTodoExecutor.SelectMoreRecentMessage(lastCompletedMsg, lastPersisted);
                                        bestMessage = ManagedTodoExecutor.SelectMoreRecentMessage(bestMessage, mostRecentTodoCoordination);

                                        // No backfill happens when no candidate exists or when the
                                        // newest one already matches the footered text.
                                        var shouldBackfillFinalAssistantMessage =
                                            bestMessage != null &&
                                            !string.Equals(
                                                NormalizeAssistantContentForComparison(bestMessage.Content),
                                                NormalizeAssistantContentForComparison(timedDisplayContent),
                                                StringComparison.Ordinal);

                                        if (!shouldBackfillFinalAssistantMessage)
                                        {
                                            _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - TODO/resume coordination exit already has matching canonical assistant message {bestMessage?.Id}; skipping backfill");
                                        }
                                        else
                                        {
                                            _traceLog.Info<AgentRunner>($"[ToolCallingLoop] Agent {agentId} - TODO/resume coordination exit missing final assistant message; backfilling as Assistant from {(bestMessage == lastCompletedMsg ? "completed TODO item" : bestMessage == lastPersisted ? "persisted TODO message" : "latest coordination message")} (displayLength={timedDisplayContent?.Length ?? 0})");
                                            await _messagePersistenceService.PersistChatMessageAsync(
                                                agentId,
                                                new ChatMessage
                                                {
                                                    Role = "assistant",
                                                    content = timedDisplayContent,
                                                    display = true
                                                },
                                                context,
                                                aiModel.Name,
                                                model,
                                                callback,
                                                logicalIteration + 1
                                            );
                                        }
                                    }

                                    if (!suppressStatusUpdates)
                                    {
                                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                                        await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                                    }
                                    break;
                                }

                                AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - resume coordination active ({pendingVerificationCalls.Count} pending approved calls), continuing without todo items");
                                consecutiveIterationsWithoutToolCalls = 0;
                                logicalIteration++; physicalIteration++;
                                continue;
                            }
                            else
                            {
                                // Managed TODO mode disabled - exit immediately when no tool calls
                                // This handles models that death spiral with empty responses when managed TODO is off
                                AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - No tool calls and managed TODO mode disabled, exiting");
                                if (!suppressStatusUpdates)
                                {
                                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                                    await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                                }
                                break;
                            }
                        }

                        AgentLog.Summary(_traceLog, $"[ToolCallingLoop] Agent {agentId} - Received {toolCalls.Count} tool calls");

                        if (!generatedManagedTodo)
                        {
                            bool postStreamCanContinue = await _agentNotificationService.CheckForCancellationAsync(agentId, context, callback, $"After-Stream-{logicalIteration}");
                            if (!postStreamCanContinue) break;
                        }

                        // The count is added before tools run, so the tool flow receives a total
                        // that includes this batch.
                        totalToolCallsExecuted += toolCalls.Count;

                        // A progress-update call whose id differs from the one the context
                        // expects, where the repeated calls can be rewrapped as choices, makes the
                        // method persist the assistant message and return at once. The finally
                        // block still logs and ends tracking.
                        if (!generatedManagedTodo &&
                            _messageBuilder.HasProgressUpdateToolCall(toolCalls, out var progressCallId))
                        {
                            var expectedProgressCallId = GetExpectedProgressUpdateToolCallId(context);
                            if (!string.Equals(progressCallId, expectedProgressCallId, StringComparison.OrdinalIgnoreCase) &&
                                TryWrapRepeatedFunctionCallsAsChoices(toolCalls))
                            {
                                await _messagePersistenceService.PersistChatMessageAsync(agentId, chatMessage, context, aiModel.Name, model, callback, logicalIteration);
                                return;
                            }
                        }

                        // When prune result cards are shown in the chat, this pass runs no tools
                        // and moves straight to compression and the next pass.
                        bool hasPruneCards = await AiTextCleaningService.DisplayPruneResultCardsInChatAsync(
                            _agentRepository,
                            _traceLog,
                            context,
                            aiModel.Name,
                            callback);

                        if (hasPruneCards)
                        {
                            _traceLog.Info<AgentRunner>("[PRUNE] Skipping tool execution for this iteration due to prune command, will follow up in next iteration");
                        }
                        else
                        {
                            // A progress-update call overwrites the last stored message with this
                            // reply's text before the tools run.
                            if (_messageBuilder.HasProgressUpdateToolCall(toolCalls, out var progressToolCallId))
                            {
                                _traceLog.Info<AgentRunner>($"[Debug] Progress update tool detected (ID: {progressToolCallId}). The last Message might disappear.");
                                await _agentRepository.UpdateLastMessageAsync(context.AgentId, chatMessage.content, false);
                            }

                            // All loop state is handed to the coordinator, which executes the tool
                            // calls and reports whether to return, break or continue.
                            var flowResult = await toolFlow.ExecuteIterationAsync(new ToolFlowCoordinator.IterationRequest(
                                agentId,
                                context,
                                profile,
                                functions,
                                functionCallContext,
                                callback,
                                cancellationToken,
                                useManagedTodoMode,
                                suppressStatusUpdates,
                                logicalIteration,
                                consecutiveIterationsWithoutToolCalls,
                                totalToolCallsExecuted,
                                maxToolCallLimit,
                                processedToolCallIds,
                                prunedToolCallIds,
                                toolCalls,
                                messages,
                                chatMessage));

                            // Flags are checked in the order return, break, continue. A result
                            // with none set logs a conversation snapshot and then, like a null
                            // result, falls through to compression and the next pass.
                            if (flowResult != null)
                            {
                                if (flowResult.ReturnControl)
                                {
                                    return;
                                }

                                if (flowResult.BreakLoop)
                                {
                                    break;
                                }

                                if (flowResult.ContinueLoop)
                                {
                                    // The counters and the processed-id set come back from the
                                    // coordinator and replace the local copies; the pruned-id set
                                    // is not replaced.
                                    consecutiveIterationsWithoutToolCalls = flowResult.ConsecutiveIterationsWithoutToolCalls;
                                    totalToolCallsExecuted = flowResult.TotalToolCallsExecuted;
                                    processedToolCallIds = flowResult.ProcessedToolCallIds;

                                    var runtimeReduction = await ApplyLoggedConversationReductionIfNeededAsync(
                                        agentId,
                                        userId,
                                        context,
                                        chatGptClient,
                                        aiModel,
                                        messages,
                                        $"after tool flow iteration {logicalIteration}");

                                    // When the reduction changed the messages, the base prompt for
                                    // later compression is rebuilt from the new list.
                                    if (runtimeReduction.changed)
                                    {
                                        basePromptForCompression = GetBasePromptForCompression(messages);
                                    }

                                    logicalIteration++; physicalIteration++;
                                    continue;
                                }

                                await LogPersistedConversationSnapshotAsync(
                                    agentId,
                                    context?.RunId == Guid.Empty ? null : context?.RunId,
                                    context?.SessionId == Guid.Empty ? null : context?.SessionId,
                                    userId,
                                    agent?.ParentAgentId,
                                    "AgentRunner.ExecuteToolCallingLoopAsync",
                                    $"pre-tool-flow-followup-iteration-{logicalIteration}",
                                    $"Conversation state after tool flow iteration {logicalIteration} and before the next LLM response.");
                            }
                        }

                        // Compress conversation to reduce token count for next iteration
                        if (Ixrovik.Settings.AgentSettings.EnableConversationCompression)
                        {
                            // Runs only when the agent setting enables compression. It then
                            // applies after every pass that reaches this point, prune passes
                            // included.
                            _conversationCompressor.CompressIntermediateMessages(messages, basePromptForCompression);
                            _conversationCompressor.LogConversationStructure(messages, logicalIteration);
                        }

                        // Both counters advance once for each pass that reaches here.
                        logicalIteration++; physicalIteration++;
                        
                        // Check for cancellation after tool execution
                        if (cancellationToken.IsCancellationRequested || context?.CancellationToken.IsCancellationRequested == true)
                        {
                            // Cancellation is checked again after tools run, so a cancel made
                            // during tool execution stops the loop before another request is sent.
                            _traceLog.Info<AgentRunner>($"[EXECUTE_LOOP] Cancellation requested after tool execution for agent {agentId} at physical iteration {physicalIteration}");
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                            await _agentNotificationService.NotifyStatusChangeAsync(agentId, AgentChatStatus.Idle, context, callback);
                            break;
                        }
                    
                        // Small delay to let PersistenceWorker process queued messages
                        // This prevents race conditions where next iteration loads stale data
                        await Task.Delay(Ixrovik.Settings.IxrovikSettings.AiToolCallingLoopIterationDelaySeconds);
                        
                    } // End of Watchdog Scope (using activityCts)
                } // End of while loop

                // Checks whether the physical counter passed the cap of 50; the agent is then set
                // Idle, without a notification to the caller.
                if (physicalIteration > MAX_PHYSICAL_ITERATIONS)
                {
                    _traceLog.Warn<AgentRunner>($"[EXECUTE_LOOP] Agent {agentId} exceeded MAX_PHYSICAL_ITERATIONS ({MAX_PHYSICAL_ITERATIONS}). Forcing stop.");
                    if (!suppressStatusUpdates)
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                    }
                }
            }
            finally
            {
                // Log loop completion and end execution tracking regardless of exit path (return, break, exception)
                AgentLog.Summary(_traceLog, $"[ToolCallingLoop] FINAL CLEANUP - AgentId: {agentId}");

                // Elapsed time is measured from the loop start and clamped to zero or more.
                var executionElapsedMs = Math.Max(0d, (DateTime.UtcNow - sessionStartAt).TotalMilliseconds);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context?.RunId == Guid.Empty ? null : context?.RunId,
                    SessionId = context?.SessionId == Guid.Empty ? null : context?.SessionId,
                    UserId = userId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "tool_loop_finished",
                    Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                    Severity = "info",
                    Summary = $"Tool loop finished for agent {agentId}.",
                    Metadata = new
                    {
                        logicalIterations = logicalIteration,
                        physicalIterations = physicalIteration,
                        consolidatedTotalElapsedMs = executionElapsedMs,
                        totalToolCallsExecuted
                    },
                    Tags = new[] { "tool-loop", "finish" }
                });
                
                // End execution tracking
                if (Execution != null)
                {
                    // Execution tracking is ended only when InitializeExecution created an
                    // Execution for this runner.
                    AgentExecutionManager.Instance.EndExecution(agentId);
                }
            }
        }
        
        #endregion
        
        #region Prune Command Processing
        
        /// <summary>
        /// Scans the agent response for inline "prune" commands and executes pruning immediately.
        /// This happens before tool calls are processed, ensuring prunes take effect first.
        /// </summary>
        /// <param name="agentId">The agent ID</param>
        /// <param name="content">The agent response content</param>
        /// <returns>Set of tool call IDs that were successfully pruned</returns>
        private async Task<HashSet<string>> ProcessPruneCommandsAsync(Guid agentId, string content)
        {
            // Returns the ids actually pruned. An unresolvable reference or a failed prune is
            // logged and skipped. Any exception returns the ids pruned so far.
            var prunedToolCallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                // Pattern to match prune commands anywhere in the response
                // Supports: "prune abc12345", "prune abc12345-...", "prune 375d090d321a7d62@{a1b2c3d4-...}"
                string prunePattern = @"^\s*prune\s+(\S+)\s*$";
                // Multiline anchors make each line that consists only of "prune" and one token a
                // command. Example: "Done.\nprune abc12345\n" gives one match with reference
                // abc12345, while "please prune abc12345 now" gives none. A null content throws
                // inside the try and yields an empty set.
                var matches = Regex.Matches(content, prunePattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);

                if (matches.Count == 0)
                    return prunedToolCallIds;

                _traceLog.Info<AgentRunner>($"[PRUNE] Found {matches.Count} prune command(s) in agent response for agent {agentId}");

                foreach (Match match in matches)
                {
                    string reference = match.Groups[1].Value.Trim();

                    // Resolve the reference (short Id, full Id, or VigilPersistedId) to actual ToolCallId
                    var resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, reference);
                    if (resolved == null)
                    {
                        _traceLog.Warn<AgentRunner>($"[PRUNE] Could not resolve tool call reference '{reference}' for agent {agentId}");
                        continue;
                    }

                    // Only the resolved ToolCallId is used; the second value of the tuple is
                    // discarded.
                    var (toolCallId, _) = resolved.Value;

                    // Execute the prune by ToolCallId
                    bool pruned = await _agentRepository.PruneToolCallAsync(agentId, toolCallId);
                    if (pruned)
                    {
                        prunedToolCallIds.Add(toolCallId);
                        _traceLog.Info<AgentRunner>($"[PRUNE] Successfully pruned tool call '{reference}' (resolved to {toolCallId}) for agent {agentId}");
                    }
                    else
                    {
                        _traceLog.Warn<AgentRunner>($"[PRUNE] Failed to prune tool call '{reference}' (resolved to {toolCallId}) for agent {agentId}");
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRunner>($"[PRUNE] Error processing prune commands for agent {agentId}: {ex.Message}", ex);
            }

            return prunedToolCallIds;
        }

        /// <summary>
        /// Removes pruned tool calls from an in-memory message list. Tool-result messages for a
        /// pruned id are deleted, and assistant messages lose their matching calls; a list left
        /// empty is set to null.
        /// </summary>
        private static void ApplyPrunedToolCalls(List<ChatMessage> messages, HashSet<string> prunedToolCallIds)
        {
            if (messages == null || prunedToolCallIds == null || prunedToolCallIds.Count == 0)
                return;

            // Walks backwards so that RemoveAt does not shift messages still to be visited.
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                var message = messages[i];
                if (message == null)
                    continue;

                if (string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(message.tool_call_id) &&
                    prunedToolCallIds.Contains(message.tool_call_id))
                {
                    messages.RemoveAt(i);
                    continue;
                }

                if (string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase) &&
                    message.tool_calls != null &&
                    message.tool_calls.Count > 0)
                {
                    // Null calls and calls without an Id are kept, since they cannot match a
                    // pruned id.
                    message.tool_calls = message.tool_calls
                        .Where(tc => tc == null || string.IsNullOrWhiteSpace(tc.Id) || !prunedToolCallIds.Contains(tc.Id))
                        .ToList();

                    // An emptied list is set to null so the message no longer appears to carry
                    // tool calls.
                    if (message.tool_calls.Count == 0)
                    {
                        message.tool_calls = null;
                    }
                }
            }
        }

        #endregion
    }
}
