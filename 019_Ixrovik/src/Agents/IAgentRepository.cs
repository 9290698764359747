/*
 * Declares the persistence surface for agents and the data attached to them: chat messages and
 * tool calls, visibility members, assigned skills, queued prompts, trigger subscriptions and
 * persistent logs. Most update methods return a bool. List reads take limit, offset or skip values
 * plus flags that decide whether messages are loaded with each agent. A tool call is addressed by
 * the pair of its message ID and tool-call ID, as seen in approval, rejection, update and
 * rich-content calls.
 */
using Ixrovik.Models;
using Sitecore.Data.Items;

namespace Ixrovik.Agents;

public interface IAgentRepository
{
    Task<Agent> CreateAgentAsync(Agent agentChat);
    /// <summary>
    /// Messages and assigned skill IDs are opt-in flags that both default to false.
    /// </summary>
    Task<Agent> GetAgentAsync(Guid agentId, bool includeMessages = false, bool includeAssignedSkillIds = false);
    /// <summary>
    /// With defaults, the limit is 50, agents of every status are eligible including closed and
    /// cancelled ones, and no search term is applied.
    /// </summary>
    Task<List<Agent>> GetAgentsForUserAsync(string userId, AgentChatStatus? status = null, int limit = 50, bool includeMessages = false, bool excludeClosedAndCancelled = false, string searchTerm = null);
    Task<List<Agent>> GetAgentsWithStatusAsync(AgentChatStatus status, int limit = 1000, bool includeMessages = false);
    Task<AgentChatMessage> AddChatMessageAsync(AgentChatMessage message, List<AgentToolCall> toolCalls = null);
    Task<bool> UpdateAgentStatusAsync(Guid agentId, AgentChatStatus status, string statusMessage = null);
    Task<bool> UpdateAgentContextAsync(Guid agentId, AgentContextData metadata);
    Task<bool> UpdateAgentTaskLinkAsync(Guid agentId, Guid? projectId, Guid? taskId);
    Task<bool> UpdateAgentVisibilityAsync(Guid agentId, AgentVisibilityMode visibilityMode);
    /// <summary>
    /// Lists agents for everyone except the given user, with a larger default limit of 1000.
    /// </summary>
    Task<List<Agent>> GetAgentsExcludingUserAsync(string excludedUserId, int limit = 1000, string searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false);
    Task<List<AgentVisibilityMember>> GetAgentMembersAsync(Guid agentId);
    Task<AgentVisibilityMember> GetAgentMemberAsync(Guid memberId);
    /// <summary>
    /// Batches member lookups for many agents into one call, returning a dictionary keyed by agent
    /// ID.
    /// </summary>
    Task<Dictionary<Guid, List<AgentVisibilityMember>>> GetAgentMembersByAgentIdsAsync(IEnumerable<Guid> agentIds);
    Task<AgentVisibilityMember> AddAgentMemberAsync(AgentVisibilityMember member);
    Task<bool> RemoveAgentMemberAsync(Guid memberId);
    Task<List<AgentAssignedSkill>> GetAssignedSkillsAsync(Guid agentId);
    Task<List<Guid>> GetAssignedSkillIdsAsync(Guid agentId);
    Task<bool> AssignSkillToAgentAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null);
    Task<bool> RevokeSkillFromAgentAsync(Guid agentId, Guid skillId);
    Task<bool> UpdateAgentNameAsync(Guid agentId, string name);
    Task<bool> UpdateAgentDescriptionAsync(Guid agentId, string description);
    Task<bool> UpdateAgentModelAsync(Guid agentId, string model);
    Task<bool> UpdateAgentModeAsync(Guid agentId, string mode);
    Task<int> UpdateAgentModesForProjectAsync(Guid projectId, string mode);
    Task<bool> UpdateAgentProfileAsync(Guid agentId, Guid profileId, string profileName);
    Task<bool> UpdateAgentCostLimitAsync(Guid agentId, decimal? costLimit);
    /// <summary>
    /// The stored int is a message marker index of the same kind as the currentMarkerIndex taken by
    /// ICacheControlService.ApplyCachingToMessages.
    /// </summary>
    Task<bool> UpdateAgentCacheMarkerAsync(Guid agentId, int markerIndex);
    /// <summary>
    /// The compression marker index and the summary text are saved together in one call, for
    /// example the string returned by IConversationCompressor.CompressMessagesAsync.
    /// </summary>
    Task<bool> UpdateAgentCompressionAsync(Guid agentId, int compressionMarkerIndex, string compressedSummary);
    Task<bool> UpdateAgentContextUsedAsync(Guid agentId, int? contextUsedTokens);
    /// <summary>
    /// Both message reads page with limit and offset, defaulting to limit 100 and offset 0.
    /// </summary>
    Task<List<AgentChatMessage>> GetChatMessagesAsync(Guid agentId, int limit = 100, int offset = 0);
    Task<List<AgentChatMessage>> GetChatMessagesForAiAsync(Guid agentId, int limit = 100, int offset = 0);
    Task<List<AgentToolCall>> GetPendingApprovedToolCallsAsync(Guid agentId);
    Task<bool> ApproveToolCallAsync(Guid messageId, string toolCallId, string approvedBy);
    /// <summary>
    /// Unlike approval, rejection also records a reason alongside who acted.
    /// </summary>
    Task<bool> RejectToolCallAsync(Guid messageId, string toolCallId, string rejectedBy, string reason);
    Task<List<AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId);
    Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId);
    /// <summary>
    /// The nullable tuple lets the lookup report no match as null instead of throwing; on a match
    /// it carries both the tool-call ID and its message ID.
    /// </summary>
    Task<(string ToolCallId, Guid MessageId)?> ResolveToolCallReferenceAsync(Guid agentId, string reference);
    Task AddToolCallToMessageAsync(Guid messageId, AgentToolCall toolCall);
    /// <summary>
    /// Every argument after the tool-call ID is optional and defaults to null.
    /// </summary>
    Task<bool> UpdateToolCallAsync(Guid messageId, string toolCallId, string functionResult = null, string functionError = null, bool? isCompleted = null, int? responseTimeMs = null, string thoughtSignature = null);
    Task<bool> SaveToolCallRichContentAsync(Guid messageId, string toolCallId, string contentJson);
    Task<Dictionary<string, string>> GetToolCallRichContentAsync(Guid agentId, IEnumerable<string> toolCallIds);
    /// <summary>
    /// prunedAtUtc is optional and stays null unless the caller supplies a time.
    /// </summary>
    Task<bool> PruneToolCallAsync(Guid agentId, string toolCallId, DateTime? prunedAtUtc = null);
    Task<bool> DeleteAgentAsync(Guid agentId);
    Task<List<Agent>> GetAgentsByProfileIdAsync(Guid profileId, int skip = 0, int limit = 50, string searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false);
    Task<int> CountAgentsForUserAsync(string userId, string searchTerm = null, AgentChatStatus? status = null);
    Task<int> CountClosedAgentsByProfileIdAsync(Guid profileId, string userId, string searchTerm = null);
    Task<List<Agent>> GetClosedAgentsByProfileIdAsync(Guid profileId, string userId, int skip = 0, int limit = 10, string searchTerm = null, bool includeMessages = false);
    /// <summary>
    /// Queues a prompt for a target agent. Priority defaults to 0 and scheduledFor to null, while
    /// the source agent, user and extra data are optional.
    /// </summary>
    Task<AgentPromptQueue> AddPromptToQueueAsync(Guid targetAgentId, string prompt, Guid? sourceAgentId = null, string userId = null, string data = null, int priority = 0, DateTime? scheduledFor = null);
    /// <summary>
    /// includeFuture is off by default and pairs with the scheduledFor value that can be set when a
    /// prompt is queued.
    /// </summary>
    Task<List<AgentPromptQueue>> GetPendingPromptsAsync(Guid agentId, int limit = 100, bool includeFuture = false);
    Task<bool> MarkPromptProcessedAsync(Guid promptId);
    Task<List<Agent>> GetAgentsWithPendingPromptsAsync(int limit = 100);
    Task<Ixrovik.Triggers.AgentTriggerSubscription> AddTriggerSubscriptionAsync(Ixrovik.Triggers.AgentTriggerSubscription subscription);
    Task<bool> RemoveTriggerSubscriptionAsync(Guid subscriptionId);
    Task<List<Ixrovik.Triggers.AgentTriggerSubscription>> GetTriggerSubscriptionsAsync(Guid agentId);
    /// <summary>
    /// Returns counts for a batch of agents in one call, keyed by agent ID.
    /// </summary>
    Task<Dictionary<Guid, int>> GetActiveTriggerSubscriptionCountsAsync(IEnumerable<Guid> agentIds);
    Task<List<Ixrovik.Triggers.AgentTriggerSubscription>> GetTriggerSubscriptionsByTriggerNameAsync(string triggerName);
    Task<bool> DeactivateSubscriptionsForAgentAsync(Guid agentId);
    /// <summary>
    /// Takes the image cost as a decimal increment for one agent.
    /// </summary>
    Task<bool> IncrementAgentImageCostAsync(Guid agentId, decimal imageCost);
    Task AddAgentLogAsync(AgentPersistentLogEntry logEntry);
    Task<List<AgentPersistentLogEntry>> GetAgentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200);
    Task<List<AgentPersistentLogEntry>> GetProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200);
    Task<List<AgentPersistentLogEntry>> QueryAgentLogsAsync(AgentPersistentLogQuery query);
    /// <summary>
    /// Logs can be purged outright here, or trimmed by a UTC cutoff in the next method, which
    /// returns an int count.
    /// </summary>
    Task PurgeAgentLogsAsync();
    Task<int> DeleteAgentLogsOlderThanAsync(DateTime cutoffUtc);
}
