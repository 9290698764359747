using System;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Tasks;
using Sitecore.DependencyInjection;

namespace Ixrovik.Agents.Persistence
{
	/// <summary>
	/// Saves chat messages with their token counts and costs, then charges the user's quota and the
	/// linked project's cost.
	/// </summary>
	public class MessagePersistenceService : IMessagePersistenceService
	{
		private readonly IAgentRepository _agentRepository;
		private readonly QuotaService _quotaService;

		public MessagePersistenceService(IAgentRepository agentRepository, QuotaService quotaService, Ixrovik.Agents.Execution.IMessageBuilder messageBuilder)
		{
			_agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
			_quotaService = quotaService ?? throw new ArgumentNullException(nameof(quotaService));
		}

		/// <summary>
		/// User messages carry zero tokens and cost. Content that is not a string is stored as
		/// null.
		/// </summary>
		public async Task<Guid> PersistUserMessageAsync(ChatMessage userMessage, Guid agentId)
		{
			// Persist user message BEFORE making external service call
			var savedMessage = await _agentRepository.AddChatMessageAsync(new AgentChatMessage
			{
				AgentId = agentId,
				Role = "user",
				Content = userMessage.Content as string,
				Name = "user",
				InputTokens = 0,
				OutputTokens = 0,
				CachedInputTokens = 0,
				InputTokenCost = 0,
				OutputTokenCost = 0,
				CachedInputTokenCost = 0,
				TotalCost = 0,
				Currency = "USD"
				// Note: User messages don't have completion metrics (ResponseTimeMs, IsCompleted)
				// Those are only relevant for assistant messages
			});

			return savedMessage.Id;
		}

		public async Task<Guid> PersistSingleAssistantMessageAsync(
			Guid agentId,
			ChatMessage message,
			FunctionCallContext functionCallContext,
			string userId,
			string model,
			DateTime startTime,
			object costTracker,
			AiModel aiModel = null,
			Guid? preGeneratedMessageId = null)
		{
			// Returns Guid.Empty, and stores and charges nothing, for null or non-assistant
			// messages.
			if (message == null || message.Role != "assistant")
				return Guid.Empty;

			// Serialize content - keep as string if it's a string, otherwise serialize to JSON
			string contentToSave = message.Content?.ToString();

			// Calculate cost for this message
			var costBreakdown = TokenCostCalculator.CalculateCost(
				aiModel,
				message.NumInputTokens,
				message.NumOutputTokens,
				message.NumCachedTokens,
				message.NumCacheCreationTokens
			);

			var savedMessage = await _agentRepository.AddChatMessageAsync(new AgentChatMessage
			{
				Id = preGeneratedMessageId ?? Guid.Empty, // Use pre-generated ID if provided, otherwise let database generate it
				AgentId = agentId,
				Role = message.Role,
				Content = contentToSave,
				Name = message.Name,
				Reasoning = message.Reasoning,
				ReasoningDetails = message.ReasoningDetails != null ? JsonConvert.SerializeObject(message.ReasoningDetails) : null,
				InputTokens = message.NumInputTokens,
				OutputTokens = message.NumOutputTokens,
				CachedInputTokens = message.NumCachedTokens,
				CacheWriteTokens = message.NumCacheCreationTokens,
				InputTokenCost = costBreakdown.InputCost,
				OutputTokenCost = costBreakdown.OutputCost,
				CachedInputTokenCost = costBreakdown.CachedInputCost,
				CacheWriteTokenCost = costBreakdown.CacheWriteCost,
				TotalCost = costBreakdown.TotalCost,
				Currency = "USD",
				IsCompleted = true,
				ResponseTimeMs = (int)((DateTime.UtcNow - startTime).TotalMilliseconds)
			});

			// Update quota with token usage and cost for this message (real-time tracking)
			// This ensures quota is updated after each message, not just at the end
			await _quotaService.AddTokensAsync(userId, message.NumInputTokens + message.NumOutputTokens + message.NumCachedTokens + message.NumCacheCreationTokens, 0);

			// Also update project cost if agent is associated with a project
			if (costBreakdown.TotalCost > 0)
			{
				// This costs an extra agent read, so it is skipped when the message cost nothing.
				var projectId = await TryResolveProjectIdAsync(agentId);
				if (projectId.HasValue)
				{
					// Resolved at call time. If no ITaskService is registered, the project cost is
					// skipped without error.
					var taskService = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<ITaskService>();
					if (taskService != null)
					{
						await taskService.UpdateProjectCostAsync(projectId.Value, costBreakdown.TotalCost);
					}
				}
			}

			return savedMessage.Id;
		}

		/// <summary>
		/// Returns the Ixrovik project ID linked to an agent, if available.
		/// </summary>
		private async Task<Guid?> TryResolveProjectIdAsync(Guid agentId)
		{
			// A failed lookup only skips the project cost and does not fail the already-saved
			// message.
			try
			{
				var persistedAgent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
				return persistedAgent?.ProjectId;
			}
			catch
			{
				return null;
			}
		}
	}
}
