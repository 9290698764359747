using Ixrovik;
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Notifications;
using Ixrovik.Agents.Persistence;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Services;

namespace Ixrovik.Agents.Todo
{
    /// <summary>
    /// Manages execution of todo items for managed agent profiles
    /// </summary>
    public class ManagedTodoExecutor : IManagedTodoExecutor
    {
        private readonly IAgentRepository _agentRepository;
        private readonly IMessageBuilder _messageBuilder;
        private readonly IToolCallProcessor _toolCallProcessor;
        private readonly IAgentNotificationService _notificationService;
        private readonly IMessagePersistenceService _persistence;
        private readonly ITodoListService _todoListService;
        private readonly ITraceLog _traceLog;
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        private readonly IInMemoryApprovalService _inMemoryApprovalService;
        private readonly IAgentDocumentRepository _agentDocumentRepository;

        public ManagedTodoExecutor(
            IAgentRepository agentRepository,
            IMessageBuilder messageBuilder,
            IToolCallProcessor toolCallProcessor,
            IAgentNotificationService notificationService,
            IMessagePersistenceService persistence,
            ITodoListService todoListService,
            ITraceLog traceLog,
            IAgentFunctionsFactory agentFunctionsFactory,
            IInMemoryApprovalService inMemoryApprovalService,
            IAgentDocumentRepository agentDocumentRepository)
        {
            _agentRepository = agentRepository;
            _messageBuilder = messageBuilder;
            _toolCallProcessor = toolCallProcessor;
            _notificationService = notificationService;
            _persistence = persistence;
            _todoListService = todoListService;
            _traceLog = traceLog;
            _agentFunctionsFactory = agentFunctionsFactory;
            _inMemoryApprovalService = inMemoryApprovalService;
            _agentDocumentRepository = agentDocumentRepository;
        }

        public async Task ExecuteAsync(
            Agent agent,
            AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken = default)
        {
            // The id is kept separately because the agent variable is rebound to a freshly loaded
            // copy on each pass.
            var rootAgentId = agent.Id;
            
            // Set status to running
            if (!string.IsNullOrEmpty(context.UserId))
            {
                // Without a user id, no status is written or notified here, though the loop itself
                // still runs.
                await _agentRepository.UpdateAgentStatusAsync(rootAgentId, AgentChatStatus.Running);
                await _notificationService.SendAgentStatusNotificationAsync(rootAgentId, "running", context.UserId);
            }

            while (true)
            {
                // One full agent run
                agent = await _agentRepository.GetAgentAsync(rootAgentId);
                // A missing agent ends the loop.
                if (agent == null)
                {
                    break;
                }

                // Reading from the freshly loaded agent picks up list changes that the previous
                // run or its tools saved. A list that cannot be parsed comes back as null.
                var todos = GetTodoListFromContext(agent);
                // Stops when no non-null item has a status other than completed or cancelled,
                // compared ignoring case. A null list also stops the loop.
                if (!ManagedTodoMode.HasPendingItems(todos))
                {
                    break;
                }

                AgentTodoItem? nextTodo = null;
                // Items are taken in list order. The chosen item is the first whose status is
                // exactly neither "completed" nor "cancelled".
                for (var i = 0; i < todos.Items.Count; i++)
                {
                    var item = todos.Items[i];
                    if (item.Status != "completed" && item.Status != "cancelled")
                    {
                        nextTodo = item;
                        break;
                    }
                }

                // Cancellation is checked only here, between runs. A run that has already started
                // receives the token itself.
                if (nextTodo == null || cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Build follow-up prompt that explicitly instructs progressing the next todo item.
                var followUp = $"Work on next item ({nextTodo.Id}): {nextTodo.Title}";
                // For example, id t1, title "Write tests" and instructions "Use xUnit" give "Work
                // on next item (t1): Write tests Instructions: Use xUnit".
                if (!string.IsNullOrEmpty(nextTodo.Instructions))
                {
                    followUp += $" Instructions: {nextTodo.Instructions}";
                }

                // Determine profile to use for this todo item
                AgentProfile effectiveProfile = profile;
                // An item's own profile applies to that item only. If the profile cannot be
                // loaded, the caller's profile is kept and a warning is logged.
                if (nextTodo.AgentProfileId.HasValue)
                {
                    var todoProfile = AgentProfile.Load(nextTodo.AgentProfileId.Value);
                    if (todoProfile != null)
                    {
                        effectiveProfile = todoProfile;
                        _traceLog.Info<ManagedTodoExecutor>($"Switched to profile '{todoProfile.Name}' for todo item '{nextTodo.Id}'");
                    }
                    else
                    {
                        _traceLog.Warn<ManagedTodoExecutor>($"Could not load profile '{nextTodo.AgentProfileId.Value}' for todo item '{nextTodo.Id}', using default profile");
                    }
                }

                // Run normal agent execution
                var runner = new AgentRunner(
                    _agentRepository,
                    _messageBuilder,
                    _toolCallProcessor,
                    new CacheControlService(),
                    _persistence,
                    _notificationService,
                    this,
                    _todoListService,
                    _traceLog,
                    _agentFunctionsFactory,
                    _inMemoryApprovalService,
                    null,
                    null,
                    _agentDocumentRepository,
                    null);

                // A new runner is built per item, with this executor passed in as one of its
                // dependencies. The run is awaited in full before the status is checked.
                await runner.ExecuteAsync(agent, effectiveProfile, aiModel, context, followUp, callback, cancellationToken, true, true, true, true);

                // Re-fetch status after run and decide whether to continue
                var updated = await _agentRepository.GetAgentAsync(rootAgentId);
                // Returning here leaves the current item uncompleted, so a later call picks it up
                // first again, and skips the final Completed status. Any other status, including a
                // null reload, falls through to marking the item completed.
                if (updated?.Status == AgentChatStatus.WaitingForApproval || updated?.Status == AgentChatStatus.Error || updated?.Status == AgentChatStatus.CostLimitReached)
                {
                    // Approval or terminal state halts the orchestrator loop until external action.
                    return;
                }

                // After each iteration, mark the todo item complete to avoid endless loops.
                await _todoListService.UpdateTodoItemStatusAsync(rootAgentId, nextTodo.Id, "completed", context.UserId, callback);
            }

            // Set final status
            if (!string.IsNullOrEmpty(context.UserId))
            {
                // Reached when the list has no pending items, the agent is missing or cancellation
                // was requested. The status is re-read so that a waiting, error or cost-limit
                // state set by the last run is not overwritten with Completed.
                var latest = await _agentRepository.GetAgentAsync(rootAgentId);
                if (latest?.Status != AgentChatStatus.WaitingForApproval
                    && latest?.Status != AgentChatStatus.Error
                    && latest?.Status != AgentChatStatus.CostLimitReached)
                {
                    await _agentRepository.UpdateAgentStatusAsync(rootAgentId, AgentChatStatus.Completed);
                    await _notificationService.SendAgentStatusNotificationAsync(rootAgentId, "completed", context.UserId);
                }
            }
        }

        private AgentTodoList GetTodoListFromContext(Agent agent)
        {
            // Use TodoListService method - create instance to access
            var todoService = new TodoListService(_agentRepository);
            // Returns null for a missing or unparsable list, and that null makes HasPendingItems
            // false, so the loop ends.
            return todoService.GetTodoListFromContext(agent);
        }
    }
}
