/*
 * Implements the agent repository contract for an instance that has no SQL connection string, so
 * no agent state is stored anywhere. Reads return null, empty collections or zero. Writes and
 * updates return false, zero or an already-completed task. The six members that would have to
 * return a newly stored entity throw NotSupportedException with one shared message instead. A few
 * members hand back a value derived from their inputs: the request id, the instance id and the
 * authority snapshot. As a result, callers that branch on the returned value can keep running
 * without a database.
 */
using Ixrovik.Ai;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Triggers;

namespace Ixrovik.Agents;

public class NullAgentRepository : IAgentRepository
{
    /// <summary>
    /// Shared text for every NotSupportedException thrown here. Those members are the ones that
    /// must return a newly created agent, chat message, member, queued prompt or trigger
    /// subscription; no meaningful placeholder exists for them.
    /// </summary>
    private const string NoSqlMessage =
        "Ixrovik agents require a SQL-backed Ixrovik database; this instance runs without a SQL connection string.";

    /// <summary>
    /// Echoes the caller's request id when one is supplied. Otherwise it mints a new Guid on every
    /// call, so two calls with a null requestId give two different ids. Because nothing is
    /// recorded, origin, parentRequestId and createdAt are ignored, and the same request cannot be
    /// looked up later.
    /// </summary>
    public Task<Guid> EnsureRequestAsync(Guid agentId, Guid? requestId, string origin, Guid? parentRequestId = null, DateTime? createdAt = null)
        => Task.FromResult(requestId ?? Guid.NewGuid());

    /// <summary>
    /// Reports an empty list whatever contributions, legacy ids or selection are passed. Nothing is
    /// compared or written, so no tool names come back from synchronizing.
    /// </summary>
    public Task<List<string>> SynchronizeSkillToolsAsync(
        Guid agentId,
        Dictionary<Guid, List<string>> contributions,
        List<Guid> legacySkillIds,
        SkillToolSelection selection = null)
        => Task.FromResult(new List<string>());

    /// <summary>
    /// Null rather than an empty snapshot is returned for each of these usage and log queries.
    /// Consumers therefore need a null branch for "no data".
    /// </summary>
    public Task<ConversationUsageSnapshot> GetConversationUsageAsync(Guid agentId)
        => Task.FromResult<ConversationUsageSnapshot>(null);

    public Task<AgentConversationLogSnapshot> GetConversationLogSnapshotAsync(Guid agentId)
        => Task.FromResult<AgentConversationLogSnapshot>(null);

    public Task<RequestUsageSnapshot> GetRequestUsageAsync(Guid agentId, Guid? requestId = null)
        => Task.FromResult<RequestUsageSnapshot>(null);

    /// <summary>
    /// Status changes complete at once and are discarded, including terminal ones. A later read
    /// still reports nothing.
    /// </summary>
    public Task SetRequestStatusAsync(Guid agentId, Guid requestId, string status, bool terminal)
        => Task.CompletedTask;

    /// <summary>
    /// False signals that the attempt was not recorded. The quota service passed in is never
    /// called, so no quota is charged here.
    /// </summary>
    public Task<bool> RecordAttemptAsync(Guid agentId, Guid requestId, AgentAttempt attempt, string userId, QuotaService quotaService)
        => Task.FromResult(false);

    /// <summary>
    /// Throws synchronously from the expression body instead of returning a faulted task. The
    /// exception surfaces at the call itself, before any await.
    /// </summary>
    public Task<Models.Agent> CreateAgentAsync(Models.Agent agentChat)
        => throw new NotSupportedException(NoSqlMessage);

    /// <summary>
    /// Null for any id, whichever include flags are set. This matches the null returned by the
    /// access snapshot and the status message lookup below.
    /// </summary>
    public Task<Models.Agent> GetAgentAsync(Guid agentId, bool includeMessages = false, bool includeAssignedSkillIds = false)
        => Task.FromResult<Models.Agent>(null);

    /// <summary>
    /// Batch lookups return a new empty dictionary. Callers that index by agent id will find no
    /// keys and must use TryGetValue or a similar check.
    /// </summary>
    public Task<Dictionary<Guid, Models.AgentChatStatus>> GetAgentStatusesAsync(IEnumerable<Guid> agentIds)
        => Task.FromResult(new Dictionary<Guid, Models.AgentChatStatus>());

    public Task<Dictionary<Guid, string>> GetAgentNamesAsync(IEnumerable<Guid> agentIds)
        => Task.FromResult(new Dictionary<Guid, string>());

    public Task<string> GetAgentStatusMessageAsync(Guid agentId)
        => Task.FromResult<string>(null);

    public Task<AgentAccessSnapshot> GetAgentAccessSnapshotAsync(Guid agentId)
        => Task.FromResult<AgentAccessSnapshot>(null);

    /// <summary>
    /// Hands the requested instance id straight back, so the caller always appears to hold the
    /// assignment. No other instance is ever reported as the owner.
    /// </summary>
    public Task<string> EnsureAgentInstanceAssignmentAsync(Guid agentId, string instanceId)
        => Task.FromResult(instanceId);

    /// <summary>
    /// Always yields a lease, never null. Every caller, even concurrent ones for the same agent,
    /// acquires one immediately, and the cancellation token is not observed. Disposing the lease
    /// does nothing.
    /// </summary>
    public Task<IDisposable> TryAcquireAgentExecutionLeaseAsync(Guid agentId, CancellationToken cancellationToken = default)
        => Task.FromResult<IDisposable>(new NoopExecutionLease());

    /// <summary>
    /// Listing queries ignore status, limit, search term and paging arguments. They return a fresh
    /// empty list each time.
    /// </summary>
    public Task<List<Models.Agent>> GetAgentsForUserAsync(
        string userId, Models.AgentChatStatus? status = null, int limit = 50, bool includeMessages = false,
        bool excludeClosedAndCancelled = false, string searchTerm = null)
        => Task.FromResult(new List<Models.Agent>());

    public Task<List<Models.AgentSummary>> GetAgentSummariesForUserAsync(
        string userId, Models.AgentChatStatus? status, int limit, bool excludeClosedAndCancelled, string searchTerm)
        => Task.FromResult(new List<Models.AgentSummary>());

    public Task<List<Models.Agent>> GetAgentsWithStatusAsync(
        Models.AgentChatStatus status, int limit = 1000, bool includeMessages = false, string instanceId = null)
        => Task.FromResult(new List<Models.Agent>());

    /// <summary>
    /// The element names inside the tuple differ from the declared return type. Tuple element names
    /// do not affect type identity, so the empty list converts as it is.
    /// </summary>
    public Task<List<(Guid AgentId, bool PrimaryActiveOwner)>> GetAgentRunsOfAccountAsync(string subjectId, string userName)
        => Task.FromResult(new List<(Guid AgentId, bool IsCurrent)>());

    /// <summary>
    /// The run account is neither stored nor recalled: recording reports false and the lookup below
    /// returns null.
    /// </summary>
    public Task<bool> RecordRunAccountAsync(Guid agentId, string runSubjectId)
        => Task.FromResult(false);

    public Task<string> GetRunAccountAsync(Guid agentId)
        => Task.FromResult<string>(null);

    /// <summary>
    /// Chat messages cannot be appended, so any conversation turn that needs to persist a message
    /// fails here with the shared message.
    /// </summary>
    public Task<Models.AgentChatMessage> AddChatMessageAsync(Models.AgentChatMessage message, List<Models.AgentToolCall> toolCalls = null)
        => throw new NotSupportedException(NoSqlMessage);

    /// <summary>
    /// Every update in this block reports false, meaning no row was changed, even when the agent id
    /// would otherwise be valid.
    /// </summary>
    public Task<bool> UpdateAgentStatusAsync(Guid agentId, Models.AgentChatStatus status, string statusMessage = null)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentContextAsync(Guid agentId, Models.AgentContextData metadata)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentTaskLinkAsync(Guid agentId, Guid? projectId, Guid? taskId)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentVisibilityAsync(Guid agentId, Models.AgentVisibilityMode visibilityMode)
        => Task.FromResult(false);

    public Task<List<Models.Agent>> GetAgentsExcludingUserAsync(
        string excludedUserId, int limit = 1000, string searchTerm = null, bool includeMessages = false,
        bool excludeClosedAndCancelled = false)
        => Task.FromResult(new List<Models.Agent>());

    public Task<List<Models.AgentSummary>> GetAgentSummariesExcludingUserAsync(
        string excludedUserId, int limit, string searchTerm, bool excludeClosedAndCancelled)
        => Task.FromResult(new List<Models.AgentSummary>());

    public Task<List<Models.AgentVisibilityMember>> GetAgentMembersAsync(Guid agentId)
        => Task.FromResult(new List<Models.AgentVisibilityMember>());

    public Task<Models.AgentVisibilityMember> GetAgentMemberAsync(Guid memberId)
        => Task.FromResult<Models.AgentVisibilityMember>(null);

    public Task<Dictionary<Guid, List<Models.AgentVisibilityMember>>> GetAgentMembersByAgentIdsAsync(IEnumerable<Guid> agentIds)
        => Task.FromResult(new Dictionary<Guid, List<Models.AgentVisibilityMember>>());

    /// <summary>
    /// Adding a visibility member throws, while removing one below merely reports false. This
    /// follows the rule that only entity-returning creators throw.
    /// </summary>
    public Task<Models.AgentVisibilityMember> AddAgentMemberAsync(Models.AgentVisibilityMember member)
        => throw new NotSupportedException(NoSqlMessage);

    public Task<bool> RemoveAgentMemberAsync(Guid memberId)
        => Task.FromResult(false);

    /// <summary>
    /// Skills, loaded tools and loaded memories all behave as empty sets. Assign and add report
    /// false, and revoke and remove also report false because nothing was there to remove.
    /// </summary>
    public Task<List<Models.AgentAssignedSkill>> GetAssignedSkillsAsync(Guid agentId)
        => Task.FromResult(new List<Models.AgentAssignedSkill>());

    public Task<List<Guid>> GetAssignedSkillIdsAsync(Guid agentId)
        => Task.FromResult(new List<Guid>());

    public Task<bool> AssignSkillToAgentAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null)
        => Task.FromResult(false);

    public Task<bool> RevokeSkillFromAgentAsync(Guid agentId, Guid skillId)
        => Task.FromResult(false);

    public Task<List<string>> GetLoadedToolNamesAsync(Guid agentId)
        => Task.FromResult(new List<string>());

    public Task<bool> AddLoadedToolAsync(Guid agentId, string toolName, string loadedBy = null, string reason = null)
        => Task.FromResult(false);

    public Task<bool> RemoveLoadedToolAsync(Guid agentId, string toolName)
        => Task.FromResult(false);

    public Task<List<Guid>> GetLoadedMemoryIdsAsync(Guid agentId)
        => Task.FromResult(new List<Guid>());

    public Task<bool> AddLoadedMemoryAsync(Guid agentId, Guid memoryId, string loadedBy = null, string reason = null)
        => Task.FromResult(false);

    public Task<bool> RemoveLoadedMemoryAsync(Guid agentId, Guid memoryId)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentNameAsync(Guid agentId, string name)
        => Task.FromResult(false);

    /// <summary>
    /// The conditional rename reports false whether or not expectedName would match, so it is
    /// indistinguishable from a lost race.
    /// </summary>
    public Task<bool> UpdateAgentNameIfCurrentAsync(Guid agentId, string expectedName, string name)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentDescriptionAsync(Guid agentId, string description)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentModelAsync(Guid agentId, string model)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentReasoningEffortAsync(Guid agentId, string reasoningEffort)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentModeAsync(Guid agentId, string mode)
        => Task.FromResult(false);

    /// <summary>
    /// The bulk project update returns a count of zero rows affected instead of a boolean.
    /// </summary>
    public Task<int> UpdateAgentModesForProjectAsync(Guid projectId, string mode)
        => Task.FromResult(0);

    public Task<bool> UpdateAgentProfileAsync(Guid agentId, Guid profileId, string profileName)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentCostLimitAsync(Guid agentId, decimal? costLimit)
        => Task.FromResult(false);

    /// <summary>
    /// Cache marker, compression and context-usage updates are dropped. The agent's stored markers
    /// stay absent rather than reset.
    /// </summary>
    public Task<bool> UpdateAgentCacheMarkerAsync(Guid agentId, int markerIndex)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentCompressionAsync(Guid agentId, int compressionMarkerIndex, string compressedSummary)
        => Task.FromResult(false);

    public Task<bool> UpdateAgentContextUsedAsync(Guid agentId, int? contextUsedTokens, string contextBreakdownJson = null)
        => Task.FromResult(false);

    /// <summary>
    /// Message history is always empty regardless of limit, offset or pair limit. It agrees with
    /// HasUserPromptHistoryAsync returning false.
    /// </summary>
    public Task<List<Models.AgentChatMessage>> GetChatMessagesAsync(Guid agentId, int limit = 10000, int offset = 0)
        => Task.FromResult(new List<Models.AgentChatMessage>());

    public Task<List<Models.AgentChatMessage>> GetRecentConversationWindowAsync(Guid agentId, int? pairLimit)
        => Task.FromResult(new List<Models.AgentChatMessage>());

    public Task<bool> HasUserPromptHistoryAsync(Guid agentId) => Task.FromResult(false);

    /// <summary>
    /// Zero tool calls have been counted because no messages exist to scan.
    /// </summary>
    public Task<int> CountToolCallsSinceLastUserMessageAsync(Guid agentId) => Task.FromResult(0);

    public Task<AgentTurnOutcome> GetLatestTurnOutcomeAsync(Guid agentId, string functionName)
        => Task.FromResult<AgentTurnOutcome>(null);

    /// <summary>
    /// The next message index is 0 on every call, so repeated callers all receive the same index.
    /// </summary>
    public Task<int> GetNextMessageIndexAsync(Guid agentId)
        => Task.FromResult(0);

    public Task<List<Models.AgentToolCall>> GetPendingApprovedToolCallsAsync(Guid agentId)
        => Task.FromResult(new List<Models.AgentToolCall>());

    /// <summary>
    /// Approval and rejection report NotFound rather than false. This holds for both approval
    /// overloads, whatever expectedBindingVersion is passed.
    /// </summary>
    public Task<ToolCallUpdateOutcome> ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string approvedBy)
        => Task.FromResult(ToolCallUpdateOutcome.NotFound);

    public Task<ToolCallUpdateOutcome> ApproveToolCallAsync(
        Guid agentId,
        Guid messageId,
        string toolCallId,
        string approvedBy,
        int? expectedBindingVersion)
        => Task.FromResult(ToolCallUpdateOutcome.NotFound);

    public Task<ToolCallUpdateOutcome> RejectToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string rejectedBy, string reason)
        => Task.FromResult(ToolCallUpdateOutcome.NotFound);

    public Task<List<Models.AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId)
        => Task.FromResult(new List<Models.AgentToolCall>());

    /// <summary>
    /// Every pending-state probe reports false, so an agent never looks as if it is waiting on tool
    /// results, a user prompt or rejections.
    /// </summary>
    public Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId)
        => Task.FromResult(false);

    public Task<bool> HasUnansweredUserPromptAsync(Guid agentId) => Task.FromResult(false);

    public Task<bool> HasOnlyRejectedToolCallsAwaitingResponseAsync(Guid agentId)
        => Task.FromResult(false);

    /// <summary>
    /// A null nullable tuple means the reference could not be resolved to a tool call.
    /// </summary>
    public Task<(string ToolCallId, Guid MessageId)?> ResolveToolCallReferenceAsync(Guid agentId, string reference)
        => Task.FromResult<(string, Guid)?>(null);

    /// <summary>
    /// Adding a tool call to a message completes silently, unlike AddChatMessageAsync, because this
    /// member returns no entity.
    /// </summary>
    public Task AddToolCallToMessageAsync(Guid messageId, Models.AgentToolCall toolCall)
        => Task.CompletedTask;

    /// <summary>
    /// All optional fields and the requireUnstarted guard are ignored. False indicates that no tool
    /// call row was updated.
    /// </summary>
    public Task<bool> UpdateToolCallAsync(
        Guid messageId,
        string toolCallId,
        string functionResult = null,
        string functionError = null,
        bool? isCompleted = null,
        int? responseTimeMs = null,
        string thoughtSignature = null,
        DateTime? executionStartedAt = null,
        DateTime? executionCompletedAt = null,
        string executionSource = null,
        long? resultBytes = null,
        Guid? executionClaimId = null,
        bool requireUnstarted = false)
        => Task.FromResult(false);

    /// <summary>
    /// Terminalizing a pending call reports false, as if the expected name and arguments did not
    /// match a pending row.
    /// </summary>
    public Task<bool> TryTerminalizePendingToolCallAsync(
        Guid messageId,
        string toolCallId,
        string expectedFunctionName,
        string expectedFunctionArguments,
        string functionError,
        DateTime completedAt,
        string executionSource)
        => Task.FromResult(false);

    public Task<bool> SaveToolCallRichContentAsync(Guid messageId, string toolCallId, string contentJson)
        => Task.FromResult(false);

    /// <summary>
    /// Rich content is not kept: saving reports false and reading gives an empty map keyed by tool
    /// call id.
    /// </summary>
    public Task<Dictionary<string, string>> GetToolCallRichContentAsync(Guid agentId, IEnumerable<string> toolCallIds)
        => Task.FromResult(new Dictionary<string, string>());

    public Task<bool> PruneToolCallAsync(Guid agentId, string toolCallId, DateTime? prunedAtUtc = null)
        => Task.FromResult(false);

    /// <summary>
    /// Deletion reports false because there is no agent to delete.
    /// </summary>
    public Task<bool> DeleteAgentAsync(Guid agentId)
        => Task.FromResult(false);

    public Task<List<Models.Agent>> GetAgentsByProfileIdAsync(
        Guid profileId, int skip = 0, int limit = 50, string searchTerm = null, bool includeMessages = false,
        bool excludeClosedAndCancelled = false)
        => Task.FromResult(new List<Models.Agent>());

    public Task<List<Models.AgentSummary>> GetAgentSummariesByProfileIdAsync(
        Guid profileId, int skip, int limit, string searchTerm, bool excludeClosedAndCancelled)
        => Task.FromResult(new List<Models.AgentSummary>());

    /// <summary>
    /// The count is zero whatever the search term or status, which agrees with the empty listing
    /// queries above.
    /// </summary>
    public Task<int> CountAgentsForUserAsync(string userId, string searchTerm = null, Models.AgentChatStatus? status = null)
        => Task.FromResult(0);

    /// <summary>
    /// Both enqueue paths throw, including the deduplicating one, so a dedupeKey is never checked.
    /// </summary>
    public Task<Models.AgentPromptQueue> AddPromptToQueueAsync(
        Guid targetAgentId, string prompt, Guid? sourceAgentId = null,
        string userId = null, string data = null, int priority = 0, DateTime? scheduledFor = null)
        => throw new NotSupportedException(NoSqlMessage);

    public Task<Models.AgentPromptQueue> AddPromptToQueueOnceAsync(
        Guid targetAgentId, string prompt, string dedupeKey,
        string userId = null, string data = null, int priority = 0)
        => throw new NotSupportedException(NoSqlMessage);

    /// <summary>
    /// Queue reads are empty, marking reports false, and both hold operations report zero prompts
    /// held.
    /// </summary>
    public Task<List<Models.AgentPromptQueue>> GetPendingPromptsAsync(
        Guid agentId, int limit = 100, bool includeFuture = false, bool includeHeld = true)
        => Task.FromResult(new List<Models.AgentPromptQueue>());

    public Task<bool> MarkPromptProcessedAsync(Guid promptId)
        => Task.FromResult(false);

    public Task<int> HoldPendingPromptsAsync(Guid agentId) => Task.FromResult(0);

    public Task<int> HoldPendingPromptsOfAsync(Guid agentId, string authorUserName, bool authorIsOwner)
        => Task.FromResult(0);

    /// <summary>
    /// No agent ever has pending prompts, so anything polling this list will find no work on any
    /// instance.
    /// </summary>
    public Task<List<Models.Agent>> GetAgentsWithPendingPromptsAsync(int limit = 100, string instanceId = null)
        => Task.FromResult(new List<Models.Agent>());

    /// <summary>
    /// Subscriptions cannot be created. Removal and deactivation report false.
    /// </summary>
    public Task<AgentTriggerSubscription> AddTriggerSubscriptionAsync(AgentTriggerSubscription subscription)
        => throw new NotSupportedException(NoSqlMessage);

    public Task<bool> RemoveTriggerSubscriptionAsync(Guid subscriptionId)
        => Task.FromResult(false);

    /// <summary>
    /// Returns null instead of the new filter, as if the expected filter no longer matched.
    /// </summary>
    public Task<string> ReplaceTriggerSubscriptionFilterAsync(Guid subscriptionId, string expectedFilter, string filter)
        => Task.FromResult<string>(null);

    public Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsAsync(Guid agentId)
        => Task.FromResult(new List<AgentTriggerSubscription>());

    /// <summary>
    /// The active subscription count map is empty; agents are absent rather than present with 0.
    /// </summary>
    public Task<Dictionary<Guid, int>> GetActiveTriggerSubscriptionCountsAsync(IEnumerable<Guid> agentIds)
        => Task.FromResult(new Dictionary<Guid, int>());

    public Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsByTriggerNameAsync(string triggerName)
        => Task.FromResult(new List<AgentTriggerSubscription>());

    public Task<bool> DeactivateSubscriptionsForAgentAsync(Guid agentId)
        => Task.FromResult(false);

    public Task<bool> IncrementAgentImageCostAsync(Guid agentId, decimal imageCost)
        => Task.FromResult(false);

    /// <summary>
    /// Budget chains and descendants are empty read-only lists, so no parent or child budget is
    /// ever found.
    /// </summary>
    public Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetChainAsync(Guid agentId)
        => Task.FromResult<IReadOnlyList<AgentCostBudgetLink>>(new List<AgentCostBudgetLink>());

    public Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetDescendantsAsync(Guid agentId)
        => Task.FromResult<IReadOnlyList<AgentCostBudgetLink>>(new List<AgentCostBudgetLink>());

    /// <summary>
    /// The approval generation is not incremented or stored anywhere.
    /// </summary>
    public Task IncrementApprovalGenerationAsync(Guid agentId) => Task.CompletedTask;

    /// <summary>
    /// The maxDepth argument is unused because the chain is always empty.
    /// </summary>
    public Task<IReadOnlyList<AgentGenerationLink>> GetAuthorityChainAsync(Guid agentId, int maxDepth = 16)
        => Task.FromResult<IReadOnlyList<AgentGenerationLink>>(new List<AgentGenerationLink>());

    /// <summary>
    /// Builds the snapshot by running the real evaluator over an empty chain with a depth of 16,
    /// which matches GetAuthorityChainAsync's default. The result is the same one the evaluator
    /// would give for the empty list returned above.
    /// </summary>
    public Task<AutoAuthoritySnapshot> GetAuthoritySnapshotAsync(Guid agentId)
        => Task.FromResult(AutoAuthorityChain.Evaluate(agentId, new List<AgentGenerationLink>(), 16));

    /// <summary>
    /// Auto bindings are not recorded. Claiming execution reports false, so no claim is ever
    /// granted here.
    /// </summary>
    public Task<bool> RecordAutoBindingAsync(
        Guid messageId,
        string toolCallId,
        string frozenRequirement,
        string fingerprint,
        long generation,
        string authorityDigest,
        string batchId)
        => Task.FromResult(false);

    public Task<bool> TryClaimToolCallExecutionAsync(
        Guid agentId,
        Guid messageId,
        string toolCallId,
        Guid claimId,
        string executionSource,
        long expectedGeneration,
        Guid? autoApprovalRunId,
        Guid? autoReviewId = null)
        => Task.FromResult(false);

    /// <summary>
    /// Review cost and token increments report false. Review and review-request inserts complete
    /// without storing anything.
    /// </summary>
    public Task<bool> IncrementAgentReviewCostAsync(Guid agentId, decimal reviewCost, long reviewTokens)
        => Task.FromResult(false);

    public Task InsertAutoReviewsAsync(IReadOnlyList<AutoReviewRecord> records)
        => Task.CompletedTask;

    public Task InsertAutoReviewRequestsAsync(IReadOnlyList<AutoReviewRequestRecord> records)
        => Task.CompletedTask;

    /// <summary>
    /// Diagnostics come back as a default-constructed response rather than null. The limit and
    /// character cap arguments are ignored.
    /// </summary>
    public Task<AgentToolCallDiagnosticsResponse> GetToolCallDiagnosticsAsync(
        Guid agentId,
        int toolCallLimit,
        int reviewLimit,
        int reviewRequestLimit,
        int maxTextChars)
        => Task.FromResult(new AgentToolCallDiagnosticsResponse());

    /// <summary>
    /// No unknown outcomes exist to complete, so the list of affected ids is empty.
    /// </summary>
    public Task<IReadOnlyList<string>> CompleteUnknownOutcomesAsync(Guid agentId)
        => Task.FromResult<IReadOnlyList<string>>(new List<string>());

    /// <summary>
    /// Releasing a claim and returning an approval to a human both report false because no claim or
    /// approval exists.
    /// </summary>
    public Task<bool> ReleaseExecutionClaimAsync(Guid messageId, string toolCallId, Guid claimId)
        => Task.FromResult(false);

    public Task<bool> ReturnApprovalToHumanAsync(Guid agentId, Guid messageId, string toolCallId)
        => Task.FromResult(false);

    /// <summary>
    /// Extended cost and token totals are accepted and discarded, so no running totals accumulate.
    /// </summary>
    public Task IncrementAgentExtendedTotalsAsync(
        Guid agentId,
        decimal markupCost,
        decimal reportedCost,
        decimal inputAudioCost,
        decimal outputAudioCost,
        decimal outputImageCost,
        int inputAudioTokens,
        int outputAudioTokens,
        int outputImageTokens,
        int reasoningTokens)
        => Task.CompletedTask;

    /// <summary>
    /// Persistent log entries are dropped on write. Every log query below, by agent, project or
    /// filter, returns an empty list.
    /// </summary>
    public Task AddAgentLogAsync(AgentPersistentLogEntry logEntry) => Task.CompletedTask;

    public Task<List<AgentPersistentLogEntry>> GetAgentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200)
        => Task.FromResult(new List<AgentPersistentLogEntry>());

    public Task<List<AgentPersistentLogEntry>> GetProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200)
        => Task.FromResult(new List<AgentPersistentLogEntry>());

    public Task<List<AgentPersistentLogEntry>> QueryAgentLogsAsync(AgentPersistentLogQuery query)
        => Task.FromResult(new List<AgentPersistentLogEntry>());

    /// <summary>
    /// Purging completes at once, and age-based deletion reports zero rows removed for any cutoff.
    /// </summary>
    public Task PurgeAgentLogsAsync() => Task.CompletedTask;

    public Task<int> DeleteAgentLogsOlderThanAsync(DateTime cutoffUtc) => Task.FromResult(0);

    /// <summary>
    /// The lease object handed out by TryAcquireAgentExecutionLeaseAsync. Each acquisition gets a
    /// new instance, and disposing it any number of times has no effect.
    /// </summary>
    private sealed class NoopExecutionLease : IDisposable
    {
        public void Dispose()
        {
            // No durable execution gate exists without a SQL-backed Ixrovik database.
        }
    }
}
