using System.Threading;
using Ixrovik.Ai;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Triggers;

namespace Ixrovik.Agents;

/// <summary>
/// Persistence contract for agents and everything they own: execution requests, messages, tool
/// calls, approvals, prompt queues, triggers, costs, visibility, skills, memory and logs.
/// </summary>
public interface IAgentRepository
{
    // === Execution Request Methods ===

    Task<Guid> EnsureRequestAsync(Guid agentId, Guid? requestId, string origin,
        Guid? parentRequestId = null, DateTime? createdAt = null);
    /// <summary>
    /// Reconciles the agent's skill-contributed tools with the given per-skill contributions and
    /// returns tool names; the optional selection narrows which tools are kept.
    /// </summary>
    Task<List<string>> SynchronizeSkillToolsAsync(
        Guid agentId,
        Dictionary<Guid, List<string>> contributions,
        List<Guid> legacySkillIds,
        SkillToolSelection? selection = null);
    /// <summary>
    /// Usage snapshots read aggregated cost and token figures for the conversation or for one
    /// request; a null requestId leaves the choice of request to the implementation.
    /// </summary>
    Task<ConversationUsageSnapshot> GetConversationUsageAsync(Guid agentId);
    Task<AgentConversationLogSnapshot> GetConversationLogSnapshotAsync(Guid agentId);
    Task<RequestUsageSnapshot> GetRequestUsageAsync(Guid agentId, Guid? requestId = null);
    /// <summary>
    /// The terminal flag marks the request as finished, so a terminal status is the last one the
    /// request should receive.
    /// </summary>
    Task SetRequestStatusAsync(Guid agentId, Guid requestId, string status, bool terminal);
    /// <summary>
    /// The quota service is passed in so the attempt's spend can be charged against the user's
    /// quota in the same call that records it; the boolean reports whether the attempt was
    /// recorded.
    /// </summary>
    Task<bool> RecordAttemptAsync(Guid agentId, Guid requestId, AgentAttempt attempt,
        string userId, QuotaService quotaService);

    // === Agent CRUD Methods ===

    /// <summary>
    /// Creates a new Agent in the database.
    /// </summary>
    /// <param name="agentChat">The Agent to create.</param>
    /// <returns>The created Agent with updated ID and timestamps.</returns>
    Task<Agent> CreateAgentAsync(Agent agentChat);

    /// <summary>
    /// Gets an Agent by its unique identifier.
    /// </summary>
    /// <param name="agentId">The Agent's unique identifier.</param>
    /// <param name="includeMessages">If true, loads the Agent's message history.</param>
    /// <returns>The Agent, or null if not found.</returns>
    Task<Agent?> GetAgentAsync(Guid agentId, bool includeMessages = false, bool includeAssignedSkillIds = false);

    /// <summary>
    /// Lightweight projection of conversation status for the given Agent ids,
    /// used by the orchestrator sidebar where reading the full Agent (with every
    /// message) is far too heavy. Ids that do not match an Agent are simply
    /// absent from the result.
    /// </summary>
    Task<Dictionary<Guid, AgentChatStatus>> GetAgentStatusesAsync(IEnumerable<Guid> agentIds);

    /// <summary>
    /// Lightweight projection reading only <c>AgentChat.Name</c>, for resolving
    /// names to display in the orchestrator sidebar. Cheaper than fetching full
    /// Agents (with messages and deserialised tool lists) just to read a name.
    /// Ids that do not match an Agent are simply absent from the result.
    /// </summary>
    Task<Dictionary<Guid, string>> GetAgentNamesAsync(IEnumerable<Guid> agentIds);

    /// <summary>
    /// Gets the current status_message for an agent, used to derive
    /// "pending" vs "interrupted" visual modes in the UI.
    /// Returns null if the agent does not exist.
    /// </summary>
    Task<string?> GetAgentStatusMessageAsync(Guid agentId);

    /// <summary>
    /// Lightweight projection of the fields needed to authorise a worker-to-worker
    /// tool call and to derive the caller's target user. Returns null if the
    /// agent does not exist.
    /// </summary>
    Task<AgentAccessSnapshot?> GetAgentAccessSnapshotAsync(Guid agentId);

    /// <summary>
    /// Ensures the agent can execute in the given instance.
    /// </summary>
    /// <param name="agentId">The Agent's unique identifier.</param>
    /// <param name="instanceId">The instance requesting execution assignment.</param>
    /// <returns>The assigned instance id, or null if not found.</returns>
    Task<string?> EnsureAgentInstanceAssignmentAsync(Guid agentId, string instanceId);

    /// <summary>
    /// Attempts to acquire the execution lease for an Agent.
    /// Returns null if another instance currently owns an unexpired lease.
    /// </summary>
    Task<IDisposable?> TryAcquireAgentExecutionLeaseAsync(Guid agentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets Agents for a user with optional filtering by status.
    /// </summary>
    /// <param name="userId">The user's unique identifier.</param>
    /// <param name="status">Optional status filter.</param>
    /// <param name="limit">Maximum number of Agents to return.</param>
    /// <param name="includeMessages">If true, loads messages for each Agent (slower).</param>
    /// <param name="excludeClosedAndCancelled">If true, excludes agents with Closed or Cancelled status.</param>
    /// <param name="searchTerm">Optional search term to filter by title or message content.</param>
    /// <returns>List of Agents matching the criteria.</returns>
    Task<List<Agent>> GetAgentsForUserAsync(string userId, AgentChatStatus? status = null,
        int limit = 50, bool includeMessages = false, bool excludeClosedAndCancelled = false, string? searchTerm = null);

    /// <summary>
    /// Returns lightweight summaries of Agents for a user, ordered by most recently updated.
    /// </summary>
    Task<List<AgentSummary>> GetAgentSummariesForUserAsync(string userId, AgentChatStatus? status, int limit,
        bool excludeClosedAndCancelled, string? searchTerm);

    /// <summary>
    /// Gets Agents with a specific status across all users (used for background execution).
    /// </summary>
    /// <param name="status">The AgentChatStatus to filter by.</param>
    /// <param name="limit">Maximum number of Agents to return.</param>
    /// <param name="includeMessages">If true, loads messages for each Agent (slower).</param>
    /// <param name="instanceId">If provided, only returns Agents assigned to or unassigned to this instance.</param>
    /// <returns>List of Agents with the specified status.</returns>
    Task<List<Agent>> GetAgentsWithStatusAsync(AgentChatStatus status, int limit = 1000,
        bool includeMessages = false, string? instanceId = null);

    /// <summary>
    /// Gets the Agents whose runs were recorded under the given account.
    /// </summary>
    Task<List<(Guid AgentId, bool PrimaryActiveOwner)>> GetAgentRunsOfAccountAsync(string subjectId, string userName);

    /// <summary>
    /// Records the account a run of the Agent executes under.
    /// </summary>
    Task<bool> RecordRunAccountAsync(Guid agentId, string runSubjectId);

    /// <summary>
    /// Gets the account recorded for the Agent's runs, or null if none.
    /// </summary>
    Task<string?> GetRunAccountAsync(Guid agentId);

    /// <summary>
    /// Adds a chat message, with optional tool calls, to an Agent.
    /// </summary>
    Task<AgentChatMessage> AddChatMessageAsync(AgentChatMessage message, List<AgentToolCall>? toolCalls = null);

    /// <summary>
    /// Sets the Agent's active status.
    /// </summary>
    Task<bool> UpdateAgentStatusAsync(Guid agentId, AgentChatStatus status, string? statusMessage = null);

    /// <summary>
    /// Updates the Agent's context data.
    /// </summary>
    Task<bool> UpdateAgentContextAsync(Guid agentId, AgentContextData metadata);

    /// <summary>
    /// Updates the Agent's linked project/task ids.
    /// </summary>
    Task<bool> UpdateAgentTaskLinkAsync(Guid agentId, Guid? projectId, Guid? taskId);

    /// <summary>
    /// Updates Agent visibility mode.
    /// </summary>
    Task<bool> UpdateAgentVisibilityAsync(Guid agentId, AgentVisibilityMode visibilityMode);

    /// <summary>
    /// Lists agents the editor polling feeds may surface for <paramref name="excludedUserId"/>:
    /// every agent EXCEPT that user's personal chats. Project-task agents and friend
    /// chats (a user is a "friend" by predicate — no grant rows) are included; the
    /// forum feed and other project-task discussions rely on this.
    /// </summary>
    Task<List<Agent>> GetAgentsExcludingUserAsync(string excludedUserId, int limit = 1000,
        string? searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false);

    /// <summary>
    /// Lightweight counterpart of <see cref="GetAgentsExcludingUserAsync"/>.
    /// </summary>
    Task<List<AgentSummary>> GetAgentSummariesExcludingUserAsync(string excludedUserId, int limit,
        string? searchTerm, bool excludeClosedAndCancelled);

    /// <summary>
    /// Gets all visibility members of an agent.
    /// </summary>
    Task<List<AgentVisibilityMember>> GetAgentMembersAsync(Guid agentId);

    /// <summary>
    /// Gets a specific AgentVisibilityMember by its unique identifier.
    /// </summary>
    /// <param name="memberId">The unique identifier of the member to retrieve.</param>
    /// <returns>The AgentVisibilityMember if found, otherwise null.</returns>
    Task<AgentVisibilityMember?> GetAgentMemberAsync(Guid memberId);

    /// <summary>
    /// Gets visibility members for multiple agents in one batch.
    /// </summary>
    Task<Dictionary<Guid, List<AgentVisibilityMember>>> GetAgentMembersByAgentIdsAsync(IEnumerable<Guid> agentIds);

    /// <summary>
    /// Adds an agent-visibility user/entity member.
    /// </summary>
    Task<AgentVisibilityMember> AddAgentMemberAsync(AgentVisibilityMember member);

    /// <summary>
    /// Removes an agent-visibility user/entity member.
    /// </summary>
    Task<bool> RemoveAgentMemberAsync(Guid memberId);

    /// <summary>
    /// Gets assigned skills for an agent (includes record sets).
    /// </summary>
    Task<List<AgentAssignedSkill>> GetAssignedSkillsAsync(Guid agentId);

    /// <summary>
    /// Gets assigned skill ids for an agent (skills only).
    /// </summary>
    Task<List<Guid>> GetAssignedSkillIdsAsync(Guid agentId);

    /// <summary>
    /// Assigns a skill to an agent.
    /// </summary>
    Task<bool> AssignSkillToAgentAsync(Guid agentId, Guid skillId, string? assignedBy = null, string? reason = null);

    /// <summary>
    /// Revokes a skill assignment from an agent.
    /// </summary>
    Task<bool> RevokeSkillFromAgentAsync(Guid agentId, Guid skillId);

    /// <summary>
    /// Gets loaded tool names for an agent.
    /// </summary>
    Task<List<string>> GetLoadedToolNamesAsync(Guid agentId);

    /// <summary>
    /// Adds (loads) a tool to the given agent's loaded tools.
    /// </summary>
    Task<bool> AddLoadedToolAsync(Guid agentId, string toolName, string? loadedBy = null, string? reason = null);

    /// <summary>
    /// Removes (unloads) a tool from the given agent's loaded tools.
    /// </summary>
    Task<bool> RemoveLoadedToolAsync(Guid agentId, string toolName);

    /// <summary>
    /// Gets loaded memory ids for an agent.
    /// </summary>
    Task<List<Guid>> GetLoadedMemoryIdsAsync(Guid agentId);

    /// <summary>
    /// Adds (loads) a memory record to the given agent's loaded memory list.
    /// </summary>
    Task<bool> AddLoadedMemoryAsync(Guid agentId, Guid memoryId, string? loadedBy = null, string? reason = null);

    /// <summary>
    /// Removes (unloads) a memory record from the given agent's loaded memory list.
    /// </summary>
    Task<bool> RemoveLoadedMemoryAsync(Guid agentId, Guid memoryId);

    /// <summary>
    /// Updates Agent name.
    /// </summary>
    Task<bool> UpdateAgentNameAsync(Guid agentId, string name);

    /// <summary>
    /// Updates the agent name only if it currently matches the expected name (compare-and-set).
    /// </summary>
    Task<bool> UpdateAgentNameIfCurrentAsync(Guid agentId, string expectedName, string name);

    /// <summary>
    /// Updates Agent description.
    /// </summary>
    Task<bool> UpdateAgentDescriptionAsync(Guid agentId, string description);

    /// <summary>
    /// Updates Agent model.
    /// </summary>
    Task<bool> UpdateAgentModelAsync(Guid agentId, string model);

    /// <summary>
    /// Updates Agent mode.
    /// </summary>
    Task<bool> UpdateAgentModeAsync(Guid agentId, string mode);

    /// <summary>
    /// Updates Agent ReasoningEffort.
    /// </summary>
    Task<bool> UpdateAgentReasoningEffortAsync(Guid agentId, string reasoningEffort);

    /// <summary>
    /// Updates mode for all non-closed Agents for a specific project.
    /// </summary>
    Task<int> UpdateAgentModesForProjectAsync(Guid projectId, string mode);

    /// <summary>
    /// Updates Agent profile assignment.
    /// </summary>
    Task<bool> UpdateAgentProfileAsync(Guid agentId, Guid profileId, string profileName);

    /// <summary>
    /// Updates Agent cost limit.
    /// </summary>
    Task<bool> UpdateAgentCostLimitAsync(Guid agentId, decimal? costLimit);

    /// <summary>
    /// Updates Agent CacheMarkerIndex for prompt caching.
    /// </summary>
    Task<bool> UpdateAgentCacheMarkerAsync(Guid agentId, int markerIndex);

    /// <summary>
    /// Updates Agent CompressionMarkerIndex and CompressedSummary together.
    /// A compressed summary is valid only for one exact compression marker.
    /// </summary>
    Task<bool> UpdateAgentCompressionAsync(Guid agentId, int compressionMarkerIndex, string? compressedSummary);

    /// <summary>
    /// Updates last model input token count for context meter display.
    /// </summary>
    Task<bool> UpdateAgentContextUsedAsync(Guid agentId, int? contextUsedTokens, string? contextBreakdownJson = null);

    /// <summary>
    /// Gets chat messages for an Agent with optional pagination.
    /// </summary>
    Task<List<AgentChatMessage>> GetChatMessagesAsync(Guid agentId, int limit = 10000, int offset = 0);

    /// <summary>
    /// Gets user/model chat rows plus chronological span wrappers for the loaded pair window.
    /// Tool and mixed rows stay physically hidden but available to expanders.
    /// </summary>
    Task<List<AgentChatMessage>> GetRecentConversationWindowAsync(Guid agentId, int? pairLimit);

    /// <summary>
    /// True when the conversation has ever recorded a genuine human prompt — that is,
    /// when at least one chat message has <see cref="AgentChatMessage.IsSystemNotification"/>
    /// set to <c>false</c>. Drives transcript presentation behavior keyed on whether the
    /// operator was actually present in the exchange.
    /// </summary>
    Task<bool> HasUserPromptHistoryAsync(Guid agentId);

    /// <summary>
    /// Counts tool calls that have executed in this agent's conversation
    /// (<see cref="AgentToolCall.IsCompleted"/> true) since the last user-role
    /// message. Wait/sleep calls are excluded from the count. Returns 0 when
    /// no user-role message exists yet.
    /// </summary>
    Task<int> CountToolCallsSinceLastUserMessageAsync(Guid agentId);

    /// <summary>
    /// Returns the latest durable completion outcome for the requested function.
    /// A foreign run, unknown completed output, or terminal-only state yields Unknown.
    /// </summary>
    Task<AgentTurnOutcome> GetLatestTurnOutcomeAsync(Guid agentId, string functionName);

    /// <summary>
    /// Gets the next message index for a Agent (max MessageIndex + 1).
    /// </summary>
    Task<int> GetNextMessageIndexAsync(Guid agentId);

    /// <summary>
    /// Gets approved pending tool calls for an Agent that have not been executed yet.
    /// </summary>
    Task<List<AgentToolCall>> GetPendingApprovedToolCallsAsync(Guid agentId);

    /// <summary>
    /// Atomically approves a tool call only while it is still unresolved.
    /// Concurrent callers cannot both win; stale or resolved calls are reported explicitly.
    /// </summary>
    Task<ToolCallUpdateOutcome> ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string approvedBy);
    /// <summary>
    /// Approves the exact evidence generation a human has examined. The persisted
    /// binding is the authority: the insert and (when supplied) the generation
    /// comparison happen in one locked statement, so a switch completing between
    /// the caller's check and this write does not record a grant the caller never
    /// evaluated.
    /// </summary>
    Task<ToolCallUpdateOutcome> ApproveToolCallAsync(
        Guid agentId, Guid messageId, string toolCallId, string approvedBy,
        int? expectedBindingVersion);

    /// <summary>
    /// Atomically rejects a tool call only while it is still unresolved.
    /// </summary>
    Task<ToolCallUpdateOutcome> RejectToolCallAsync(
        Guid agentId, Guid messageId, string toolCallId, string rejectedBy, string reason);

    /// <summary>
    /// Gets tool calls that are awaiting approval or rejection (not yet resolved).
    /// </summary>
    Task<List<AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId);

    /// <summary>
    /// Returns true when the most recent genuine user prompt (one with
    /// <see cref="AgentChatMessage.IsSystemNotification"/> false) has no model response
    /// or model tool calls after it. A conversation with no user prompt at all returns
    /// false. System notifications do not satisfy the response criterion.
    /// </summary>
    Task<bool> HasUnansweredUserPromptAsync(Guid agentId);

    /// <summary>
    /// Returns <c>true</c> when the agent has completed tool calls that have not been
    /// followed by any model content (narrative text or tool-call round). Two sub-cases:
    /// (1) there is a genuine user prompt and the newest executed tool call's message
    /// index is greater than the latest model content's; (2) there is NO genuine user
    /// prompt at all (autonomous, event-driven operation) and the newest executed tool
    /// call has no model content yet — e.g. genuine tool work with no narrative wrap-up,
    /// or content emitted before the tools — so the agent is not actually done and must
    /// not be reported as finished. When a genuine prompt is present strictly after the
    /// newest executed tool call, <see cref="HasUnansweredUserPromptAsync"/> takes over
    /// and this returns <c>false</c>. The UI windowed loader uses this as a fallback to
    /// ensure the loaded window always includes the latest completed tool call.
    /// </summary>
    Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId);

    /// <summary>
    /// True when the conversation contains executed tool calls that have been rejected
    /// (IsFailure && FunctionError is a rejection marker) AND nothing has come after
    /// those rejections — no executed calls, no model content, no user message. This
    /// is the "agent rejected the last pending call and is paused waiting for new
    /// instructions" state. Used together with HasUnansweredUserPromptAsync to decide
    /// whether to surface a "User has rejected tool call %x earlier." system notification
    /// before the next model turn.
    /// </summary>
    Task<bool> HasOnlyRejectedToolCallsAwaitingResponseAsync(Guid agentId);

    /// <summary>
    /// Resolves a positive tool-call index in the agent's conversation order into the
    /// underlying Guid identity. Returns null when the reference does not match any
    /// tool call in the agent. Used by reject_tool_call_failure/reject_tool_call_execution
    /// to resolve the caller's %x argument to the right ToolCallId.
    /// </summary>
    Task<(string ToolCallId, Guid MessageId)?> ResolveToolCallReferenceAsync(Guid agentId, string reference);

    /// <summary>
    /// Adds a tool call to an existing Agent message.
    /// </summary>
    Task AddToolCallToMessageAsync(Guid messageId, AgentToolCall toolCall);

    /// <summary>
    /// Atomically updates a tool call's execution outcome, response time, thought signature,
    /// and execution timestamps in a single UPDATE statement, preventing torn reads where one
    /// field is updated but another still reflects the pre-execution state.
    /// </summary>
    Task<bool> UpdateToolCallAsync(
        Guid messageId,
        string toolCallId,
        string? functionResult = null,
        string? functionError = null,
        bool? isCompleted = null,
        int? responseTimeMs = null,
        string? thoughtSignature = null,
        DateTime? executionStartedAt = null,
        DateTime? executionCompletedAt = null,
        string? executionSource = null,
        long? resultBytes = null,
        Guid? executionClaimId = null,
        bool requireUnstarted = false);

    /// <summary>
    /// Terminalizes a call only if all owner, unfinished-started, identity, and
    /// claim predicates still match. Completion time is database-authored.
    /// </summary>
    Task<bool> TryTerminalizePendingToolCallAsync(
        Guid messageId,
        string toolCallId,
        string expectedFunctionName,
        string expectedFunctionArguments,
        string functionError,
        DateTime completedAt,
        string executionSource);

    /// <summary>
    /// Saves rich content JSON for a tool call, preserving the original tool output
    /// unchanged. Used to store structured content for UI display.
    /// </summary>
    Task<bool> SaveToolCallRichContentAsync(Guid messageId, string toolCallId, string contentJson);

    /// <summary>
    /// Returns rich_content JSON for the given tool calls in one query. Used by the
    /// agent message endpoint to enrich loaded tool calls without per-call queries.
    /// Keys are tool_call_id; calls without rich content are omitted.
    /// </summary>
    Task<Dictionary<string, string>> GetToolCallRichContentAsync(Guid agentId, IEnumerable<string> toolCallIds);

    /// <summary>
    /// Marks a tool call as pruned by an agent's manage_tool_calls action. The
    /// underlying FunctionResult is preserved (never deleted), so delegated-work
    /// callers and back-scrolling can still resolve the call.
    /// </summary>
    Task<bool> PruneToolCallAsync(Guid agentId, string toolCallId, DateTime? prunedAtUtc = null);

    /// <summary>
    /// Deletes an Agent by its unique identifier.
    ///
    /// Also disposes the resources the Agent owns elsewhere: every skill record its
    /// memory service created in a scope-private skill store it also created (a
    /// store a user already owned is left untouched), its scoped-memory ACL grants
    /// across every store, and the resume stamp of every one of its delegatees —
    /// which it owned as its delegator,
    /// and whose USER_ASSIGNED approval leases live on those delegatee rows too.
    /// </summary>
    Task<bool> DeleteAgentAsync(Guid agentId);

    /// <summary>
    /// Gets Agents bound to a specific profile, with optional filtering.
    /// Pass skip and limit = 0 to return all matching rows.
    /// </summary>
    Task<List<Agent>> GetAgentsByProfileIdAsync(Guid profileId, int skip = 0, int limit = 50, string? searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false);

    /// <summary>
    /// Paged summaries of Agents bound to a profile, ready to serve.
    /// </summary>
    Task<List<AgentSummary>> GetAgentSummariesByProfileIdAsync(Guid profileId, int skip, int limit, string? searchTerm, bool excludeClosedAndCancelled);

    /// <summary>
    /// Counts Agents for a user, optionally filtered by status.
    /// </summary>
    Task<int> CountAgentsForUserAsync(string userId, string? searchTerm = null, AgentChatStatus? status = null);

    /// <summary>
    /// Adds a prompt to the queue for a Agent to be processed later.
    /// </summary>
    Task<AgentPromptQueue> AddPromptToQueueAsync(Guid targetAgentId, string prompt, Guid? sourceAgentId = null, string? userId = null, string? data = null, int priority = 0, DateTime? scheduledFor = null);

    /// <summary>
    /// Queues a prompt only if <paramref name="dedupeKey"/> is not already held by one of the
    /// agent's pending entries (true atomically, backed by the pending-key unique index). Closes
    /// the read-check-then-insert race for producers that must stay idempotent.
    /// </summary>
    Task<AgentPromptQueue?> AddPromptToQueueOnceAsync(Guid targetAgentId, string prompt, string dedupeKey, string? userId = null, string? data = null, int priority = 0);

    /// <summary>
    /// Gets pending prompts from the queue for a Agent.
    /// </summary>
    /// <param name="agentId">The Agent to get prompts for.</param>
    /// <param name="limit">Maximum number of prompts to return.</param>
    /// <param name="includeFuture">If true, includes prompts with ScheduledFor in the future.</param>
    /// <param name="includeHeld">Whether held rows are listed. Passing false skips rows a
    /// HoldPendingPromptsAsync switch left pending so the follow-up runs first.</param>
    Task<List<AgentPromptQueue>> GetPendingPromptsAsync(Guid agentId, int limit = 100, bool includeFuture = false, bool includeHeld = true);

    /// <summary>
    /// Marks a prompt as processed with the current timestamp.
    /// </summary>
    /// <param name="promptId">The prompt ID to mark as processed.</param>
    /// <returns>True if updated, false if prompt not found.</returns>
    Task<bool> MarkPromptProcessedAsync(Guid promptId);

    /// <summary>
    /// Marks all unclaimed pending prompt rows of an agent held.
    /// Called on an agent switch so the follow-up runs before — and is picked up
    /// ahead of — anything already queued; the resume run's lease start releases
    /// the hold.
    /// </summary>
    Task<int> HoldPendingPromptsAsync(Guid agentId);

    /// <summary>
    /// Holds the owner-share of an agent's pending queue at an author-share switch:
    /// OwnerUserId == <paramref name="authorUserName"/>, restricted to prompts with a
    /// non-null data envelope when the author is a co-owner (the envelope marks the
    /// author's shared writes). Prompts the author never touched stay runnable under
    /// the author's lease, so queued agent work does not stall behind a waiting grant.
    /// When the author IS the owner, every pending prompt is owner-share.
    /// </summary>
    Task<int> HoldPendingPromptsOfAsync(Guid agentId, string authorUserName, bool authorIsOwner);

    /// <summary>
    /// Gets distinct Agents that have pending prompts in their queue that should be processed now.
    /// </summary>
    /// <param name="limit">Maximum number of agents to return.</param>
    /// <param name="instanceId">Optional instance ID. If provided, only returns agents where
    /// AssignedInstanceId matches (or is null/empty for backward compatibility).</param>
    Task<List<Agent>> GetAgentsWithPendingPromptsAsync(int limit = 100, string? instanceId = null);

    /// <summary>
    /// Adds a trigger subscription for an Agent.
    /// </summary>
    /// <param name="subscription">The subscription to add.</param>
    /// <returns>The persisted subscription, including repository-generated identity.</returns>
    Task<AgentTriggerSubscription> AddTriggerSubscriptionAsync(AgentTriggerSubscription subscription);

    /// <summary>
    /// Deletes an existing trigger subscription by its ID.
    /// </summary>
    Task<bool> RemoveTriggerSubscriptionAsync(Guid subscriptionId);

    /// <summary>
    /// Replaces a trigger's filter only if it still equals <paramref name="expectedFilter"/>
    /// and returns the exact filter now stored. Callers must treat the returned filter as
    /// persisted truth rather than assuming <paramref name="filter"/> won the update.
    /// </summary>
    Task<string?> ReplaceTriggerSubscriptionFilterAsync(
        Guid subscriptionId, string expectedFilter, string filter);

    /// <summary>
    /// Gets all trigger subscriptions for a Agent.
    /// </summary>
    Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsAsync(Guid agentId);

    /// <summary>
    /// Gets the number of enabled trigger subscriptions for each requested agent.
    /// </summary>
    Task<Dictionary<Guid, int>> GetActiveTriggerSubscriptionCountsAsync(
        IEnumerable<Guid> agentIds);

    /// <summary>
    /// Gets all trigger subscriptions for a trigger.
    /// </summary>
    Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsByTriggerNameAsync(string triggerName);

    /// <summary>
    /// Deactivates all trigger subscriptions for a Agent.
    /// </summary>
    Task<bool> DeactivateSubscriptionsForAgentAsync(Guid agentId);

    /// <summary>
    /// Adds an image cost to the Agent's accumulated cost.
    /// </summary>
    Task<bool> IncrementAgentImageCostAsync(Guid agentId, decimal imageCost);
    /// <summary>
    /// One hop of the autonomous cost-limit spend chain: a non-closed agent that delegated
    /// to the child agent, with its own limit and the spend to count against it.
    /// </summary>
    Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetChainAsync(Guid agentId);
    /// <summary>
    /// Finds every non-closed agent that delegated to the given child agent, recursively, with
    /// its own limit and spend. A shared delegatee is returned once per delegation edge so
    /// each upstream agent can enforce its own budget independently.
    /// </summary>
    Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetDescendantsAsync(Guid agentId);

    /// <summary>
    /// Bumps the agent's approval evidence generation, which invalidates bindings and claims made
    /// against the previous generation (see TryClaimToolCallExecutionAsync's expectedGeneration).
    /// </summary>
    Task IncrementApprovalGenerationAsync(Guid agentId);

    /// <summary>
    /// Walks the delegation chain upward from the agent by resolving each link's
    /// AccessUser back to its owning agent. The returned links have no IsOwner
    /// set; callers pair this with the run context's accessOwnerUserId to do so.
    /// </summary>
    Task<IReadOnlyList<AgentGenerationLink>> GetAuthorityChainAsync(
        Guid agentId, int maxDepth = 16);

    /// <summary>
    /// One read of the agent's evidence generation and its authority chain, so two
    /// separate lookups cannot observe different generations.
    /// </summary>
    Task<AutoAuthoritySnapshot?> GetAuthoritySnapshotAsync(Guid agentId);

    /// <summary>
    /// Records a binding that the caller FROZE up front, from inside its claim
    /// transaction. Inserting the predicted active row is what makes any later
    /// reader reject against a stale conversation: a switch that completed first
    /// installs its row itself, a switch that starts later finds this one.
    /// </summary>
    Task<bool> RecordAutoBindingAsync(Guid messageId, string toolCallId, string frozenRequirement,
        string fingerprint, long generation, string authorityDigest, string batchId);

    /// <summary>
    /// Claims a tool call for execution only while the agent's generation still equals
    /// expectedGeneration; false means another claimant won or the conversation moved on, and the
    /// call must not be dispatched.
    /// </summary>
    Task<bool> TryClaimToolCallExecutionAsync(
        Guid agentId, Guid messageId, string toolCallId, Guid claimId,
        string executionSource, long expectedGeneration, Guid? autoApprovalRunId,
        Guid? autoReviewId = null);

    /// <summary>
    /// Review and review-request records are inserted as batches so one automatic approval batch
    /// writes all its audit rows together.
    /// </summary>
    Task InsertAutoReviewsAsync(IReadOnlyList<AutoReviewRecord> records);
    Task InsertAutoReviewRequestsAsync(IReadOnlyList<AutoReviewRequestRecord> records);

    /// <summary>
    /// The limits cap how many tool calls, reviews and review requests are returned, and
    /// maxTextChars bounds each text field, keeping the diagnostics response size bounded.
    /// </summary>
    Task<AgentToolCallDiagnosticsResponse> GetToolCallDiagnosticsAsync(
        Guid agentId,
        int toolCallLimit,
        int reviewLimit,
        int reviewRequestLimit,
        int maxTextChars);

    /// <summary>
    /// Returns the tool call ids whose outcome was unknown and is now settled.
    /// </summary>
    Task<IReadOnlyList<string>> CompleteUnknownOutcomesAsync(Guid agentId);

    /// <summary>
    /// Adds reviewer spend and tokens to the agent separately from model call costs.
    /// </summary>
    Task<bool> IncrementAgentReviewCostAsync(Guid agentId, decimal reviewCost, long reviewTokens);

    /// <summary>
    /// Releases a claim only for the matching claimId, so a stale claimant cannot release a newer
    /// claim.
    /// </summary>
    Task<bool> ReleaseExecutionClaimAsync(Guid messageId, string toolCallId, Guid claimId);

    /// <summary>
    /// Converts an automatic frozen binding into a manual approval while the
    /// conversation remains exactly seen-current. Removing only the claim and
    /// incrementing the generation in the same conditional SQL statement makes
    /// the return-to-human and any newer transition mutually exclusive.
    /// </summary>
    Task<bool> ReturnApprovalToHumanAsync(Guid agentId, Guid messageId, string toolCallId);
    /// <summary>
    /// Folds one run's call-level extended totals into the agent's running sums as a
    /// single additive SQL, serialized with the call's cost increment so no lost
    /// update can drop rows from token_totals_extended.
    /// </summary>
    Task IncrementAgentExtendedTotalsAsync(
        Guid agentId, decimal markupCost, decimal reportedCost, decimal inputAudioCost,
        decimal outputAudioCost, decimal outputImageCost, int inputAudioTokens,
        int outputAudioTokens, int outputImageTokens, int reasoningTokens);

    /// <summary>
    /// Log rows are kept per agent and per project; the 200-row default limits unbounded reads.
    /// </summary>
    Task AddAgentLogAsync(AgentPersistentLogEntry logEntry);
    Task<List<AgentPersistentLogEntry>> GetAgentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200);
    Task<List<AgentPersistentLogEntry>> GetProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200);
    Task<List<AgentPersistentLogEntry>> QueryAgentLogsAsync(AgentPersistentLogQuery query);
    /// <summary>
    /// PurgeAgentLogsAsync takes no cutoff, unlike DeleteAgentLogsOlderThanAsync, which returns the
    /// number of rows removed.
    /// </summary>
    Task PurgeAgentLogsAsync();
    Task<int> DeleteAgentLogsOlderThanAsync(DateTime cutoffUtc);

}
