/*
 * Writes user and assistant chat messages to the agent repository and returns the ids the
 * repository assigns. User messages are stored with zero tokens and zero cost. Assistant messages
 * carry token counts, a cost breakdown and accounting fields taken from the message's accounting
 * attempt, falling back to the model and the model name. When a message has no accounting attempt,
 * its tokens are added to the user's quota and, if it cost anything, the cost is added to the
 * agent's project through a task service found via the service locator.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Agents.Persistence
{
    /// <summary>
    /// Persists agent chat messages and records their token usage and cost.
    /// </summary>
    public class MessagePersistenceService : IMessagePersistenceService
    {
        private readonly IAgentRepository _agentRepository;

        private readonly Ai.QuotaService _quotaService;

        /// <summary>
        /// The message builder is accepted to match the service registration and is not used.
        /// </summary>
        public MessagePersistenceService(
            IAgentRepository agentRepository,
            Ai.QuotaService quotaService,
            Execution.IMessageBuilder messageBuilder)
        {
            // A null repository or quota service fails at construction rather than on the first
            // persist call.
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _quotaService = quotaService ?? throw new ArgumentNullException(nameof(quotaService));
        }

        /// <inheritdoc />
        public async Task<Guid> PersistUserMessageAsync(Ai.Clients.ChatMessage userMessage, Guid agentId)
        {
            // Content is stored only when it is a string; any other content type is saved as null
            // through the as-cast.
            var dbUserMessage = new Models.AgentChatMessage
            {
                AgentId = agentId,
                Role = "user",
                RequestId = userMessage.RequestId,
                Content = userMessage.Content as string,
                Name = "user",
                InputTokens = 0,
                OutputTokens = 0,
                CachedInputTokens = 0,
                InputTokenCost = 0,
                OutputTokenCost = 0,
                CachedInputTokenCost = 0,
                TotalCost = 0,
                Currency = "USD",
                Metadata = userMessage.Metadata
            };

            var savedMessage = await _agentRepository.AddChatMessageAsync(dbUserMessage);

            // Returns the id of the entity the repository hands back, not the id on the object
            // built here.
            return savedMessage.Id;
        }

        /// <inheritdoc />
        public async Task<Guid> PersistSingleAssistantMessageAsync(
            Guid agentId,
            Ai.Clients.ChatMessage message,
            Ai.Clients.FunctionCallContext functionCallContext,
            string userId,
            string model,
            DateTime startTime,
            object costTracker,
            Ai.AiModel aiModel = null,
            Guid? preGeneratedMessageId = null,
            Services.TokenCostBreakdown precomputedBreakdown = null)
        {
            // The role check is case-sensitive, so only exactly "assistant" is persisted; anything
            // else yields Guid.Empty and writes nothing.
            if (message == null || message.Role != "assistant")
            {
                return Guid.Empty;
            }

            var content = message.Content?.ToString();
            // A supplied breakdown is used as-is; otherwise cost is computed from the model and
            // the four token counts.
            var costBreakdown = precomputedBreakdown ?? Services.TokenCostCalculator.CalculateCost(
                aiModel,
                message.NumInputTokens,
                message.NumOutputTokens,
                message.NumCachedTokens,
                message.NumCacheCreationTokens);

            // Guid.Empty is stored when no id was pre-generated; each accounting field prefers the
            // attempt's value and falls back to the model or the model argument. ResponseTimeMs is
            // measured against UtcNow, so startTime has to be UTC, and the cast drops fractional
            // milliseconds.
            var dbMessage = new Models.AgentChatMessage
            {
                Id = preGeneratedMessageId ?? Guid.Empty,
                AgentId = agentId,
                Role = message.Role,
                RequestId = message.RequestId,
                LogicalTurnId = message.AccountingAttempt?.LogicalTurnId,
                AttemptId = message.AccountingAttempt?.AttemptId,
                RunId = message.AccountingAttempt?.RunId,
                ModelItemId = message.AccountingAttempt?.ModelItemId ?? aiModel?.ItemId,
                ProviderItemId = message.AccountingAttempt?.ProviderItemId ?? aiModel?.ProviderId,
                ModelName = message.AccountingAttempt?.ModelName ?? model,
                ProviderName = message.AccountingAttempt?.ProviderName ?? aiModel?.ProviderName,
                TimeToFirstChunkMs = message.AccountingAttempt?.TimeToFirstChunkMs,
                ReasoningTokens = message.AccountingAttempt?.Cost?.ReasoningTokens,
                Content = content,
                Name = message.Name,
                Reasoning = message.Reasoning,
                ReasoningDetails = message.ReasoningDetails != null
                    ? JsonConvert.SerializeObject(message.ReasoningDetails)
                    : null,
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
                ResponseTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds
            };

            var savedMessage = await _agentRepository.AddChatMessageAsync(dbMessage);

            // Quota is charged only for messages without an accounting attempt; e.g. 1000 input +
            // 200 output + 300 cached + 0 cache-write tokens adds 1500. This runs after the save,
            // so a quota failure leaves the message stored.
            if (message.AccountingAttempt == null)
            {
                await _quotaService.AddTokensAsync(
                    userId,
                    message.NumInputTokens + message.NumOutputTokens + message.NumCachedTokens + message.NumCacheCreationTokens,
                    0);
            }

            // Project cost is updated only for unaccounted messages with a positive total cost.
            if (message.AccountingAttempt == null && costBreakdown.TotalCost > 0)
            {
                var projectId = await TryResolveProjectIdAsync(agentId);
                if (projectId.HasValue)
                {
                    // If no task service is registered, the project cost update is skipped without
                    // error.
                    var taskService = DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(Tasks.ITaskService));
                    if (taskService is Tasks.ITaskService ts)
                    {
                        await ts.UpdateProjectCostAsync(projectId.Value, costBreakdown.TotalCost);

                    }
                }
            }

            return savedMessage.Id;
        }

        /// <summary>
        /// Any repository exception, like a missing agent or project, results in null, which makes
        /// the caller skip the project cost update instead of failing.
        /// </summary>
        private async Task<Guid?> TryResolveProjectIdAsync(Guid agentId)
        {
            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId);
                return agent?.ProjectId;
            }
            catch
            {
                return null;
            }
        }
    }
}
