using Ixrovik.Ai;
using Ixrovik.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Persistence;
using Ixrovik.Agents.Notifications;
using Ixrovik.Services;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Tasks;
using Sitecore.DependencyInjection;

namespace Ixrovik.Agents.Todo
{
	public class ManagedTodoExecutor : IManagedTodoExecutor
	{
		private readonly IAgentRepository _agentRepository;
		private readonly Ixrovik.Agents.Execution.IMessageBuilder _messageBuilder;
		private readonly Ixrovik.Ai.IToolCallProcessor _toolCallProcessor;
		private readonly Ixrovik.Agents.Notifications.IAgentNotificationService _notificationService;
		private readonly Ixrovik.Agents.Persistence.IMessagePersistenceService _persistence;
		private readonly ITodoListService _todoListService;
		private readonly ITraceLog _traceLog;
		private readonly Ixrovik.Ai.Functions.IAgentFunctionsFactory _agentFunctionsFactory;
		private readonly IInMemoryApprovalService _inMemoryApprovalService;
		private readonly Ixrovik.Services.IAgentDocumentRepository _agentDocumentRepository;
		
		public ManagedTodoExecutor(
			IAgentRepository agentRepository,
			Ixrovik.Agents.Execution.IMessageBuilder messageBuilder,
			Ixrovik.Ai.IToolCallProcessor toolCallProcessor,
			Ixrovik.Agents.Notifications.IAgentNotificationService notificationService,
			Ixrovik.Agents.Persistence.IMessagePersistenceService persistence,
			ITodoListService todoListService,
			ITraceLog traceLog,
			Ixrovik.Ai.Functions.IAgentFunctionsFactory agentFunctionsFactory,
			IInMemoryApprovalService inMemoryApprovalService,
			Ixrovik.Services.IAgentDocumentRepository agentDocumentRepository)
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

		/// <summary>
		/// Executes all pending todo items for an agent by internally sending instructions
		/// for each todo item until all are completed or cancelled.
		/// </summary>
		/// <param name="agent">The agent whose todo list should be executed</param>
		/// <param name="profile">The agent profile for tool configuration</param>
		/// <param name="aiModel">The AI model to use</param>
		/// <param name="context">The execution context</param>
		/// <param name="callback">Callback for streaming messages</param>
		/// <param name="cancellationToken">Cancellation token</param>
		public async Task ExecuteAsync(
			Agent agent,
			AgentProfile profile,
			AiModel aiModel,
			AgentExecutionContext context,
			Func<EditorAiResponse, Task> callback,
			CancellationToken cancellationToken = default)
		{
			var agentId = agent.Id;

			// Set agent status to running
			if (!string.IsNullOrEmpty(context.UserId))
			{
				// Status is set and pushed only when a user id is present. Without one, the run
				// still happens but neither Running nor Completed is ever written.
				await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Running);
				await _notificationService.SendAgentStatusNotificationAsync(agentId, "running", context.UserId);
			}

			// Loop through todo items until all are completed or cancelled
			while (true)
			{
				// Refresh agent to get latest todo list state
				agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);

				// A missing agent ends the loop and falls through to the final status block.
				if (agent == null)
				{
					break;
				}

				var todoList = GetTodoListFromContext(agent);
				// A missing, unparseable or empty list ends the loop as if all work were done.
				if (todoList?.Items == null || !todoList.Items.Any())
				{
					break;
				}

				// Find next pending todo item
				AgentTodoItem nextTodo = null;
				foreach (var item in todoList.Items)
				{
					// Any status other than exactly "completed" or "cancelled" counts as pending,
					// including null and unknown values. The comparison is case-sensitive, and the
					// first pending item in list order is taken.
					if (item.Status != "completed" && item.Status != "cancelled")
					{
						nextTodo = item;
						break;
					}
				}

				// No more pending todos, we're done
				if (nextTodo == null)
				{
					break;
				}

				// Check for cancellation
				if (cancellationToken.IsCancellationRequested)
				{
					// Cancellation is only checked between items. After this break the final block
					// can still mark the agent Completed.
					break;
				}

				// Build instruction for this todo item
				var instruction = $"Work on next item ({nextTodo.Id}): {nextTodo.Title}";
				if (!string.IsNullOrEmpty(nextTodo.Instructions))
				{
					instruction += $" Instructions: {nextTodo.Instructions}";
				}

				// Determine which profile to use for this todo item
				AgentProfile todoProfile = profile;
				if (nextTodo.AgentProfileId.HasValue)
				{
					// Load the profile specified in the todo
					var specifiedProfile = AgentProfile.Load(nextTodo.AgentProfileId.Value, profile.Database);
					// A profile that cannot be loaded falls back to the caller's profile instead
					// of stopping the run.
					if (specifiedProfile != null)
					{
						todoProfile = specifiedProfile;
						_traceLog.Info<ManagedTodoExecutor>($"Switched to profile '{specifiedProfile.Name}' for todo item '{nextTodo.Id}'");
					}
					else
					{
						_traceLog.Warn<ManagedTodoExecutor>($"Could not load profile '{nextTodo.AgentProfileId.Value}' for todo item '{nextTodo.Id}', using default profile");
					}
				}

				// Create an AgentRunner instance for this todo item execution
				var agentRunner = new AgentRunner(
					_agentRepository,
					_messageBuilder,
					_toolCallProcessor,
					new Ixrovik.Agents.Execution.CacheControlService(),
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
					null
				);

				// Execute the todo item using AgentRunner
				// Pass flags to prevent incorrect status updates and preserve tools
				// Preserve tools so AI can call function calls in subsequent iterations
				// Enable auto-approve mode so todos can execute without user approval
				await agentRunner.ExecuteAsync(
					agent,
					todoProfile,
					aiModel,
					context,
					instruction,
					callback,
					cancellationToken,
					preserveToolsInAgent: true,
					preserveProfileInAgent: true,
					autoApproveMode: true
				);

				// Refresh agent to get updated status
				agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);

				// Stop if the agent is waiting for approval, failed or reached its cost limit
				if (agent?.Status == AgentChatStatus.WaitingForApproval ||
					agent?.Status == AgentChatStatus.Error ||
					agent?.Status == AgentChatStatus.CostLimitReached)
				{
					// Returns without marking the item completed or the agent Completed, so a
					// later run resumes at this same item.
					return;
				}

				// Mark the todo item as completed
				await _todoListService.UpdateTodoItemStatusAsync(agentId, nextTodo.Id, "completed", context.UserId, callback);

				// Continue to next todo item (loop will refresh and find next pending item)
			}
			
			// Set agent status to completed
			if (!string.IsNullOrEmpty(context.UserId))
			{
				// Check if agent status is still running or waiting for approval
				var finalAgent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
				// These three states were set during the run and must not be overwritten with
				// Completed.
				if (finalAgent?.Status != AgentChatStatus.WaitingForApproval &&
					finalAgent?.Status != AgentChatStatus.Error &&
					finalAgent?.Status != AgentChatStatus.CostLimitReached)
				{
					await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
					await _notificationService.SendAgentStatusNotificationAsync(agentId, "completed", context.UserId);
				}
			}
		}

		/// <summary>
		/// Gets the todo list from agent context if available
		/// </summary>
		private AgentTodoList GetTodoListFromContext(Agent agent)
		{
			var todoListService = new TodoListService(_agentRepository);
			return todoListService.GetTodoListFromContext(agent);
		}
	}
}
