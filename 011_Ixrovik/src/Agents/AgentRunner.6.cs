/*
 * Runs an agent's multi-turn conversation with a model until a stop condition is reached. On each
 * pass the loop may fold old history into a summary, checks the cost limit, and either runs tool
 * calls that are already approved or stops while approvals are pending. Otherwise it sends one
 * request, records the attempt and its cost, and then either runs the returned tool calls or
 * counts a text-only answer. Counters, the cost tracker and the list of messages produced in this
 * run are local and carry across turns. After tools run, the prompt is rebuilt from the
 * repository, so stored state drives each next turn.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Services;
using Newtonsoft.Json;
using Ixrovik.Settings;

namespace Ixrovik.Agents;

public partial class AgentRunner
{
    /// <summary>
    /// Returns early, without the final callback, when approvals are pending, the cost limit is hit
    /// before a request, a terminal error is reported or tool processing pauses for approval.
    /// Breaking out of the loop always leads to the final callback. resumedAfterToolResults only
    /// matters when empty responses run out. initialToolCallCount seeds the tool-call budget, so a
    /// resumed run keeps counting against the same limit.
    /// </summary>
    protected async Task ExecuteToolCallingLoopAsync(
        Guid agentId,
        List<ChatMessage> messages,
        Ixrovik.Ai.Functions.AgentFunctions functions,
        Func<EditorAiResponse, Task>? callback,
        FunctionCallContext functionCallContext,
        ChatGptApiClient chatGptClient,
        AiModel? aiModel,
        Agent? agent,
        AgentProfile? profile,
        AgentExecutionContext context,
        int? maxTokens,
        bool forceJsonResponse,
        bool stream,
        CancellationToken cancellationToken,
        string? userId,
        string model,
        bool useManagedTodoMode,
        bool suppressStatusUpdates,
        bool resumedAfterToolResults = false,
        int initialToolCallCount = 0)
    {
        // Paired with ExitExecutionLoop in the finally block, so every early return, break and
        // thrown exception still leaves the loop state balanced.
        EnterExecutionLoop();
        try
        {
        // Counts consecutive transient provider errors and is reset to zero after any successful
        // response. Retries are allowed while it stays at three or less, so the fourth consecutive
        // failure becomes terminal.
        var retryCount = 0;
        // Incremented on each turn that returns content but no tool calls and reset on each turn
        // with tool calls. At three, the loop stops at the top of the next pass without sending
        // another request.
        var consecutiveNoToolCallIterations = 0;
        // Negative seeds are clamped, so an initialToolCallCount of -5 starts the budget at 0
        // rather than granting extra calls.
        var totalToolCallsCompleted = Math.Max(0, initialToolCallCount);
        // Holds only the messages produced during this call: assistant replies, error messages,
        // and whatever the tool processor appends. Every callback response reports this list, not
        // the full prompt.
        var updatedMessages = new List<ChatMessage>();

        var contentTracker = new ContentTracker();
        // Built with a threshold of 3. After each completed tool turn, CompleteTurn reports how
        // many identical turns have run in a row. LimitReached only logs, while LimitExceeded
        // stops the run with an error.
        var repeatedTurnGuard = new RepeatedToolCallTurnGuard(3);

        // Seeded from the agent's stored lifetime totals below, so cost-limit checks compare the
        // agent's whole spend, not just this run's.
        var costTracker = new CostTracker();
        // Filled by the tool processor with long-running work. It is only awaited after the loop
        // exits normally through the loop condition or a break.
        var pendingContinuationTasks = new List<Task>();
        var turnCount = 0; // Track iterations of the tool-calling loop
        // Counts consecutive empty responses that had no error and no tool calls. Up to two of
        // them are retried with a nudge message before the run either completes quietly or fails.
        var consecutiveEmptyAssistantAttempts = 0;
        // Shared by every attempt of one logical turn. A new id is issued only after a successful
        // response, so transient retries of the same turn keep the same id.
        var logicalTurnId = Guid.NewGuid();
        // Set only when cancellation is seen at the top of a pass. It makes the final callback
        // report "stopped" and makes the method throw OperationCanceledException after that
        // callback.
        var suppressContinuationAfterCancellation = false;
        // This is the do-while condition. A `continue` in a do-while jumps straight to the
        // condition check, so every path that uses `continue` sets this to true first, or the loop
        // would end instead of retrying.
        var shouldContinueLoop = false;
        // Ids of assistant messages already persisted in this run, so a message is never written
        // twice by the tool-call and text-only persistence paths.
        var persistedAssistantMessageIds = new HashSet<int>();

        // First candidate index for assistant messages. Each turn reserves an actual index from
        // this value and then advances it past the reserved one.
        var nextAssistantMessageIndex = await GetNextAssistantMessageIndexAsync(agentId);
        // Built from the latest user prompt. When TryCreate returns null, no tool call is filtered
        // out later in the turn.
        var explicitSingleToolCallScope = ExplicitSingleToolCallScope.TryCreate(GetLatestUserPromptText(messages));

        // Track last known cache marker index for context cache drift draining detection
        var lastCacheMarkerIndex = agent?.CacheMarkerMessageIndex ?? -1;

        // Without an agent, the tracker keeps its defaults and only this run's costs accumulate.
        if (agent != null)
        {
            costTracker.TotalCost = agent.TotalCost;
            costTracker.InputCost = agent.TotalInputTokenCost;
            costTracker.OutputCost = agent.TotalOutputTokenCost;
            costTracker.CachedCost = agent.TotalCachedInputTokenCost;
            costTracker.CacheWriteCost = agent.TotalCacheWriteTokenCost;
            costTracker.ImageCost = agent.TotalImageCost;
            costTracker.ReviewCost = agent.TotalReviewCost;
            costTracker.ReviewTokens = agent.TotalReviewTokens;
            costTracker.MarkupCost = agent.TotalMarkupCost;
            costTracker.ReportedCost = agent.TotalReportedCost;
            costTracker.InputAudioCost = agent.TotalInputAudioCost;
            costTracker.OutputAudioCost = agent.TotalOutputAudioCost;
            costTracker.OutputImageCost = agent.TotalOutputImageCost;
            costTracker.InputTokens = agent.TotalInputTokens;
            costTracker.OutputTokens = agent.TotalOutputTokens;
            costTracker.CachedTokens = agent.TotalCachedInputTokens;
            costTracker.CacheWriteTokens = agent.TotalCacheWriteTokens;
            costTracker.InputAudioTokens = agent.TotalInputAudioTokens;
            costTracker.OutputAudioTokens = agent.TotalOutputAudioTokens;
            costTracker.OutputImageTokens = agent.TotalOutputImageTokens;
            costTracker.ReasoningTokens = agent.TotalReasoningTokens;
            costTracker.TotalTokens = agent.TotalTokensUsed;
        }

        // Remembered so cost-limit and final responses can carry the last reasoning, even after
        // the loop has moved past the turn that produced it.
        GptResponse? lastResponse = null;

        // Track context usage to trigger compression when needed
        int? lastContextUsedTokens = agent?.ContextUsedTokens;
        // With a 200000-token window, 180000 used tokens gives exactly 90.0% and compression is
        // attempted, while 179999 gives about 89.9995% and it is not.
        const double CompressionThresholdPercent = 90.0; // Compress when context reaches 90% of max

        AgentTurnProfile agentTurnProfile = new();

        // The body always runs at least once. The exit is decided by shouldContinueLoop, or by
        // break and return inside the body.
        do
        {
            // Cancellation is handled with break instead of throw, so pending continuation tasks
            // are still awaited and a "stopped" final callback is still sent before the exception
            // is raised at the end.
            if (cancellationToken.IsCancellationRequested)
            {
                suppressContinuationAfterCancellation = true;
                break;
            }

            // Used only in logs and event payloads to identify the turn.
            turnCount++;

            // Stop when the model keeps answering without tool calls
            if (consecutiveNoToolCallIterations >= 3)
            {
                // This check runs before any request, so after three text-only turns in a row the
                // next pass ends the loop without contacting the model.
                _traceLog.Warn<AgentRunner>($"Agent {agentId} completed {consecutiveNoToolCallIterations} consecutive iterations without tool calls. Stopping.");
                break;
            }

            // Context Compression: Check if we need to compress conversation before this turn
            // This proactively prevents context overflow errors
            if (aiModel?.MaxContextWindowTokens != null && lastContextUsedTokens != null)
            {
                // Any failure while planning, summarizing or rebuilding is logged and swallowed.
                // The turn then proceeds with the uncompressed messages.
                try
                {
                    var maxContext = aiModel.MaxContextWindowTokens.Value;
                    // Multiplying by 100.0 first makes the division floating point. Integer
                    // arithmetic would truncate 89.9995 to 89 and shift the threshold.
                    var usagePercent = (lastContextUsedTokens.Value * 100.0) / maxContext;

                    if (usagePercent >= CompressionThresholdPercent)
                    {
                        // Get the latest agent state
                        var agentData = await _agentRepository.GetAgentAsync(agentId, false, false);
                        // The agent is read again so the marker and summary are current. When the
                        // read returns null, this pass does nothing.
                        if (agentData != null && usagePercent >= CompressionThresholdPercent)
                        {
                            _traceLog.Info<AgentRunner>($"[COMPRESSION] Context usage at {usagePercent:F1}% ({lastContextUsedTokens.Value}/{maxContext} tokens) - planning compression for agent {agentId}");

                            // Fold the previous summary (if any) with the next batch of conversation rows.
                            var existingMarker = agentData.CompressionMarkerIndex ?? 0;
                            // Together with existingMarker, this lets the new summary absorb the
                            // earlier one instead of replacing it.
                            var existingSummary = agentData.CompressedSummary;

                            // Boundaries are pure MessageIndex arithmetic, so summary and
                            // retained rows always abut.
                            var window = await _agentRepository.GetRecentConversationWindowAsync(agentId, pairLimit: null);

                            // The planner gets the whole window plus selectors for role, index and
                            // creation date. It returns null when it finds no clean boundary, or a
                            // count of rows to compress and the new marker to store.
                            var plan = ConversationCompressionPlanner.Plan(
                                window,
                                existingMarker,
                                row => row.Role,
                                row => row.MessageIndex,
                                row => row.CreatedDate);

                            // A null plan leaves everything unchanged. Because usage is only
                            // refreshed after a response, the next pass will usually try planning
                            // again.
                            if (plan == null)
                            {
                                _traceLog.Info<AgentRunner>($"[COMPRESSION] No clean compression boundary for agent {agentId} (marker={existingMarker}, rows={window.Count}) - skipping this pass");
                            }
                            else
                            {
                                // Build the condensation input: previous summary first (if
                                // any), then the new rows. Rows without a role are not messages.
                                var conversationRows = window
                                    .Where(row => !string.IsNullOrWhiteSpace(row.Role))
                                    .OrderBy(row => row.MessageIndex)
                                    .ThenBy(row => row.CreatedDate)
                                    .ToList();

                                // Input for the summary request: rows without a role are excluded,
                                // and the rest are ordered by MessageIndex with CreatedDate
                                // breaking ties. That ordering decides which rows Skip and Take
                                // select.
                                var compressionRows = new List<ChatMessage>();
                                // The earlier summary is only included when a marker was set and
                                // the summary has text. It is sent as a system message so the
                                // model folds it in instead of summarizing it as conversation.
                                if (existingMarker > 0 && !string.IsNullOrWhiteSpace(existingSummary))
                                {
                                    compressionRows.Add(new ChatMessage
                                    {
                                        Role = "system",
                                        Name = "PreviousSummary",
                                        Content = $"Summary of the first {existingMarker} conversation messages, compressed earlier. Fold it into the new summary without losing its identifiers or decisions:\n\n{existingSummary}"
                                    });
                                }

                                // Rows already covered by the previous summary are skipped by
                                // position. For example, with a marker of 40 and 30 rows to
                                // compress, positions 40 through 69 of the sorted list are
                                // summarized.
                                compressionRows.AddRange(conversationRows
                                    .Skip(existingMarker)
                                    .Take(plan.RowsToCompressCount)
                                    .Select(row => new ChatMessage
                                    {
                                        Role = row.Role!,
                                        Name = row.Name,
                                        Content = row.Content
                                    }));

                                // The returned text is the new summary. An empty or whitespace
                                // result is treated as a failed compression rather than an empty
                                // summary.
                                var compressedSummary = await _conversationCompressor.CompressMessagesAsync(
                                    agentId,
                                    compressionRows,
                                    chatGptClient,
                                    aiModel,
                                    cancellationToken);

                                // Only a non-empty summary changes stored state. Otherwise the
                                // marker stays put and the prompt is not rebuilt.
                                if (!string.IsNullOrWhiteSpace(compressedSummary))
                                {
                                    // Persist marker + summary
                                    var updateSuccess = await _agentRepository.UpdateAgentCompressionAsync(
                                        agentId,
                                        plan.NewMarkerIndex,
                                        compressedSummary);

                                    // Logs the marker move, for example from 40 to 70 after 30
                                    // rows.
                                    _traceLog.Info<AgentRunner>($"[COMPRESSION] Compressed {plan.RowsToCompressCount} rows (marker {existingMarker} -> {plan.NewMarkerIndex}) for agent {agentId}");

                                    // Reload agent and messages
                                    var reloadedAgent = await _agentRepository.GetAgentAsync(agentId, false, true);
                                    // If the reload returns null, the in-memory messages keep
                                    // their pre-compression form for this turn.
                                    if (reloadedAgent != null)
                                    {
                                        // Later steps in this turn read the agent, so it is
                                        // replaced with the row that carries the new compression
                                        // marker, and the cache marker follows the stored value.
                                        agent = reloadedAgent;
                                        lastCacheMarkerIndex = reloadedAgent.CacheMarkerMessageIndex;

                                        // Rebuild messages from compressed conversation
                                        messages = MergeEphemeralToolContent(messages, await RequestPreparer.BuildMessagesAsync(
                                            reloadedAgent,
                                            context,
                                            profile,
                                            useManagedTodoMode,
                                            context.SkipInteractiveInstructions,
                                            context.SystemPromptOverride,
                                            false,
                                            aiModel?.MaxContextWindowTokens,
                                            aiModel));

                                        // The rebuilt prompt, merged with the previous in-memory
                                        // list by MergeEphemeralToolContent, becomes the prompt
                                        // for this turn's request.
                                        _traceLog.Info<AgentRunner>($"[COMPRESSION] Rebuilt messages, new count: {messages.Count} for agent {agentId}");
                                    }
                                }
                                else
                                {
                                    _traceLog.Warn<AgentRunner>($"[COMPRESSION] Compression returned empty summary for agent {agentId}, continuing without compression");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged with the exception; the loop continues as if no
                    // compression had been needed.
                    _traceLog.Error<AgentRunner>($"[COMPRESSION] Error checking/applying compression for agent {agentId}: {ex.Message}", ex);
                }
            }

            // Each Mark records a named checkpoint in the turn profile. The profile is only
            // written to the trace log when the turn's time, excluding tool calls, reaches 750 ms.
            agentTurnProfile.Mark("compression-check");

            // LOOP OPTIMIZATION: Check cost limit BEFORE API call to prevent overspending
            // This ensures we don't exceed the limit by making additional expensive calls
            {
                // Runs before every request so a run that already reached its limit does not pay
                // for one more call. Passing true here distinguishes this pre-call check from the
                // post-call checks, which pass false.
                try
                {
                    // Get fresh agent to check cost limit
                    var freshAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                    // The total passed in includes the seeded lifetime totals plus everything
                    // accumulated in this run. A null result means there is nothing to enforce.
                    var costCheck = await CheckCostLimitAsync(freshAgent, costTracker.TotalCost, true);
                    if (costCheck is not null)
                    {
                        var currentSpend = costCheck.Spend;
                        // On reaching the limit, the status is stored, a lifecycle event is
                        // logged, the callback is told, and the method returns. Unlike a break,
                        // this return skips waiting for pending continuation tasks and skips the
                        // final callback.
                        if (costCheck.Reached)
                        {
                            _traceLog.Warn<AgentRunner>("[COST LIMIT] " + costCheck.Describe() + " - stopping before next API call");

                            var status = AgentChatStatus.CostLimitReached;
                            await _agentRepository.UpdateAgentStatusAsync(agentId, status, null);

                            await LogPersistentEventAsync(new AgentPersistentLogEvent
                            {
                                AgentId = agentId,
                                RunId = context.RunId,
                                SessionId = context.SessionId,
                                UserId = context.UserId,
                                ParentAgentId = agent?.ParentAgentId,
                                EventType = "lifecycle",
                                Stage = "cost-limit-reached",
                                Status = status.ToString(),
                                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                                Summary = "Cost limit reached before model request",
                                Success = false,
                                Error = costCheck.Describe(),
                                Metadata = new AgentCostLimitMetadata
                                {
                                    Limit = costCheck.Limit,
                                    CurrentCost = currentSpend,
                                    DescendantCost = costCheck.DescendantCost,
                                    AncestorAgentId = costCheck.Ancestor?.AgentId
                                }
                            });

                            if (callback is not null)
                            {
                                // Carries the messages produced so far and the last reasoning, so
                                // the caller can show what happened before the stop.
                                var costLimitResponse = new EditorAiResponse
                                {
                                    Messages = updatedMessages,
                                    Reasoning = lastResponse?.Reasoning,
                                    ReasoningDetails = lastResponse?.ReasoningDetails,
                                    State = "CostLimitReached",
                                };
                                // Gives the snapshot the tracker, the model and the last known
                                // context usage so the caller sees current totals alongside the
                                // stop state.
                                ApplyCostSnapshot(costLimitResponse, costTracker, aiModel, contextUsedTokens: lastContextUsedTokens);
                                await callback(costLimitResponse);
                            }

                            // Exit immediately without making the API call
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed check is logged and does not block the request, so errors here let
                    // the turn go on.
                    _traceLog.Error<AgentRunner>("Error checking cost limit before API call: " + ex.Message, ex);
                }
            }

            agentTurnProfile.Mark("cost-before-call");

            // Check if there are approved tool calls waiting to be processed
            var approvedToolCalls = await _agentRepository.GetPendingApprovedToolCallsAsync(agentId);
            // Tool calls approved while the agent waited are found here and run before the model
            // is asked anything, so the model sees their results.
            agentTurnProfile.Mark("pending-approved");

            // If approved tool calls exist, process those instead of calling the API
            if (approvedToolCalls.Any())
            {
                // After draining, the prompt is rebuilt and the pass ends without a model request.
                // The next pass repeats the cost and approval checks with the new history.
                _traceLog.Warn<AgentRunner>($"Agent {agentId} has {approvedToolCalls.Count} approved tool call(s) pending before model turn {turnCount}. Draining them before calling the model.");
                await ExecutePendingApprovedToolCallsForAgentAsync(
                    agent,
                    profile,
                    context,
                    callback,
                    cancellationToken);

                try
                {
                    // Reloaded with the third argument true, which is the same form used wherever
                    // messages are rebuilt afterwards. The function-call context is pointed at the
                    // new row so tools see current agent state.
                    var drainedAgent = await _agentRepository.GetAgentAsync(agentId, false, true);
                    if (drainedAgent != null)
                    {
                        agent = drainedAgent;
                        (functionCallContext as AgentFunctionCallContext)!.Agent = drainedAgent;

                        // Project properties are refreshed before the rebuild so the rebuilt
                        // prompt reflects them.
                        await RefreshProjectPropertiesContextAsync(agent);

                        // Rebuild messages with current context
                        messages = MergeEphemeralToolContent(messages, await BuildMessagesAsync(
                            agent,
                            context,
                            profile,
                            useManagedTodoMode,
                            context.SkipInteractiveInstructions,
                            context.SystemPromptOverride,
                            false,
                            aiModel?.MaxContextWindowTokens,
                            aiModel));
                    }
                }
                catch (Exception ex)
                {
                    // If rebuilding fails, the old prompt is kept and the loop still continues to
                    // the next pass.
                    _traceLog.Error<AgentRunner>("Error rebuilding messages after draining approved tool calls before model turn: " + ex.Message, ex);
                }

                // The history changed through the drained tool results, so earlier empty responses
                // no longer count toward the two-retry limit.
                consecutiveEmptyAssistantAttempts = 0;
                shouldContinueLoop = true;
                // shouldContinueLoop was set just above, so this `continue` starts a new pass
                // instead of ending the do-while.
                continue;
            }

            // Check if there's a tool call that requires approval and is still waiting
            var blockingApprovalCalls = await GetBlockingUnapprovedToolCallsAsync(
                agentId,
                context.Mode,
                functions,
                functionCallContext,
                callback);

            // If there's a tool call waiting for approval, return to caller
            if (blockingApprovalCalls.Any())
            {
                // The model is not called while any tool call still needs approval, because its
                // results would be missing from the prompt. The agent is left waiting until
                // someone approves or rejects the call.
                _traceLog.Warn<AgentRunner>($"Agent {agentId} has {blockingApprovalCalls.Count} tool call(s) still waiting for approval before model turn {turnCount}. Keeping the agent in WaitingForApproval.");

                // When status updates are suppressed, the caller is responsible for the status. A
                // notification is only sent when a user id is known.
                if (!suppressStatusUpdates)
                {
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.WaitingForApproval, null);

                    if (!string.IsNullOrEmpty(userId))
                    {
                        await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.WaitingForApproval.ToString(), userId);
                    }
                }

                // Returns without a final callback and without awaiting pending continuation
                // tasks.
                return;
            }

            agentTurnProfile.Mark("unapproved");

            // Rebuild the tool set per turn from the agent as it is now.
            var currentAgent = (functionCallContext as AgentFunctionCallContext)?.Agent ?? agent;
            // Tools are rebuilt every turn from the latest agent, which may have been reloaded
            // after draining or tool execution. The functions passed in are only used for the
            // approval check on the first pass; later passes use the set built the turn before.
            var currentTools = await GetToolsForModeAsync(profile, context.Mode, currentAgent, context);
            functions = _agentFunctionsFactory.Create(
                currentTools,
                _inMemoryApprovalService);

            agentTurnProfile.Mark("tools");

            // Reserves a message index starting from the candidate. If it returns 12, this turn's
            // message uses 12 and the next turn asks from 13, even when this turn ends up retried.
            var nextMessageIndex = await ReserveNextAssistantMessageIndexAsync(agentId, nextAssistantMessageIndex);
            agentTurnProfile.Mark("reserve-index");
            nextAssistantMessageIndex = nextMessageIndex + 1;

            // The id is the reserved index. Content, tokens, reasoning and tool calls are filled
            // in after the response arrives.
            var responseMessage = new ChatMessage() { Id = nextMessageIndex, Role = "assistant" };

            // The result is used as a cache marker index: after the response it is compared with
            // lastCacheMarkerIndex and persisted when it differs.
            var cachedMessages = _cacheControlService.ApplyCachingToMessages(messages, aiModel, 300, lastCacheMarkerIndex);
            agentTurnProfile.Mark("cache-markers");

            // Passed to message persistence as the start time of this turn.
            var turnStartTime = DateTime.UtcNow;
            var turnAttempt = new AgentAttempt
            {
                AttemptId = Guid.NewGuid(),
                LogicalTurnId = logicalTurnId,
                RunId = context.RunId,
                ModelItemId = aiModel?.ItemId,
                ProviderItemId = aiModel?.ProviderId,
                ModelName = model,
                ProviderName = aiModel?.ProviderName,
                StartedAt = DateTime.UtcNow,
                Clock = Stopwatch.StartNew()
            };
            // The attempt is attached to the message only when there is a request id. Later, a
            // missing AccountingAttempt is what lets per-message persistence add costs to the
            // tracker and the stored totals.
            responseMessage.AccountingAttempt = context.RequestId is not null
                ? turnAttempt
                : null;
            responseMessage.RequestId = context.RequestId;
            // GetService returns null when no QuotaService is registered; the value is passed
            // through to the attempt recording as is.
            var usageReconciler = ServiceLocator.ServiceProvider.GetService<QuotaService>();
            // The attempt is first stored as incomplete with no usage, so a row exists even if the
            // request never returns. The same attempt object is recorded again once the response
            // is known.
            if (context.RequestId is not null)
            {
                turnAttempt.Outcome = "incomplete";
                turnAttempt.UsageProvenance = "unavailable";
                await _agentRepository.RecordAttemptAsync(
                    agentId,
                    context.RequestId.Value,
                    turnAttempt,
                    userId,
                    usageReconciler);
            }
            agentTurnProfile.Mark("record-attempt");

            // Logs a summary of the request: model, counts of messages and tools, token cap and
            // JSON and streaming flags.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "model",
                Stage = "request",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                Summary = $"Sending model request to {model}",
                Payload = new
                {
                    model,
                    messageCount = messages?.Count ?? 0,
                    toolCount = currentTools?.Count ?? 0,
                    maxTokens,
                    expectsJson = forceJsonResponse,
                    stream
                }
            });
            agentTurnProfile.Mark("log-request");

            // Tool-call time is excluded, so slow tools from the previous turn, which share this
            // profile, do not trigger the log. Only bookkeeping overhead of 750 ms or more does.
            if (agentTurnProfile.ElapsedExcluding("tool-calls") >= 750L)
            {
                _traceLog.Info<AgentRunner>($"[agent-turn profile] agent={agentId} turn={turnCount} totalMs={agentTurnProfile.ElapsedMs} {agentTurnProfile.Describe()}");
            }

            // Start time and clock are reset here so the recorded duration covers only the
            // provider call, not the bookkeeping since the attempt was created.
            turnAttempt.StartedAt = DateTime.UtcNow;
            turnAttempt.Clock.Restart();
            var response = await ExecutePromptAsync(
                context,
                agentId,
                messages,
                functions,
                responseMessage,
                callback,
                context: functionCallContext,
                contentTracker: contentTracker,
                costTracker: costTracker,
                chatGptClient: chatGptClient,
                aiModel: aiModel,
                model: model,
                maxTokens: maxTokens,
                forceJsonResponse: forceJsonResponse,
                stream: stream,
                cancellationToken,
                agent: agent,
                profile: profile,
                explicitSingleToolCallScope: explicitSingleToolCallScope,
                repeatedTurnGuard: repeatedTurnGuard);
            lastResponse = response;
            // Tool calls outside the user's explicit single-call scope are removed before anything
            // runs. Calls with no index are passed as -1. For example, three returned calls with
            // one allowed leaves one call and logs two dropped.
            if (explicitSingleToolCallScope is not null &&
                response?.ToolCalls is not null)
            {
                var firstCount = response.ToolCalls.Count;
                response.ToolCalls = response.ToolCalls
                    .Where(toolCall => explicitSingleToolCallScope.Allows(toolCall?.Function?.Name, responseMessage.Id, toolCall?.Index ?? -1, toolCall?.Id))
                    .ToList();
                var dropped = firstCount - response.ToolCalls.Count;
                if (dropped > 0)
                {
                    _traceLog.Warn<AgentRunner>(
                        $"Excluded {dropped} model tool call(s) outside the user's explicit single-call scope '{explicitSingleToolCallScope.ToolName}' for agent {agentId}.");
                }
            }
            // The outcome is the provider's error text if any, otherwise "empty" for a response
            // with nothing usable, otherwise "completed".
            turnAttempt.Clock.Stop();
            turnAttempt.CompletedAt = DateTime.UtcNow;
            turnAttempt.DurationMs = turnAttempt.Clock.ElapsedMilliseconds;
            turnAttempt.Outcome = response!.Error ??
                (IsEmptyAssistantResponse(response) ? "empty" : "completed");
            turnAttempt.ProviderUsageJson = response.ProviderUsageJson;
            turnAttempt.ReportedModel = response.ReportedModel;
            turnAttempt.UpstreamProvider = response.UpstreamProvider;
            turnAttempt.RequestedServiceTier = response.RequestedServiceTier;
            turnAttempt.ServiceTier = response.ServiceTier;
            // Provenance reflects whether the provider reported usage. A cost breakdown is only
            // computed when it did.
            turnAttempt.UsageProvenance = response.ProviderUsageJson is null
                ? "unavailable"
                : "provider";
            if (response.ProviderUsageJson is not null)
            {
                turnAttempt.Cost = GetCostBreakdown(
                    response,
                    aiModel,
                    response.NumInputTokens,
                    response.NumOutputTokens,
                    response.NumCachedTokens,
                    response.NumCacheCreationTokens);
            }

            // CostKnown comes from the reconciler for every response, with or without reported
            // usage.
            turnAttempt.CostKnown = Services.ProviderCostReconciler.FromResponse(response, aiModel).CostKnown;

            // Applied after the reconciler so it overrides it: a failure before any output with no
            // usage is recorded as a known zero cost.
            if (response.ProviderUsageJson is null && response.FailedBeforeOutput)
            {
                // The provider failed before producing output and reported no usage.
                turnAttempt.UsageProvenance = "unbilled-early-error";
                turnAttempt.Cost = new TokenCostBreakdown();
                turnAttempt.CostKnown = true;
            }

            // Second recording of the same attempt, now with its outcome and cost. The tracker
            // only grows by this cost when the repository reports that stored totals changed.
            if (context.RequestId is not null)
            {
                var reconciler = ServiceLocator.ServiceProvider.GetService<QuotaService>();
                var totalsChanged = await _agentRepository.RecordAttemptAsync(
                    agentId,
                    context.RequestId.Value,
                    turnAttempt,
                    userId,
                    reconciler);
                if (totalsChanged && turnAttempt.Cost is not null)
                {
                    AccumulateCost(costTracker, turnAttempt.Cost, response);
                }
            }

            // Tool calls are reconciled before they are copied onto the message, so the stored
            // message carries the reconciled list.
            ReconcileStreamingToolCalls(response, responseMessage, functionCallContext);
            responseMessage.NumInputTokens = response.NumInputTokens;
            responseMessage.NumOutputTokens = response.NumOutputTokens;
            responseMessage.NumCachedTokens = response.NumCachedTokens;
            responseMessage.NumCacheCreationTokens = response.NumCacheCreationTokens;
            responseMessage.Reasoning = response.Reasoning;
            responseMessage.ReasoningDetails = response.ReasoningDetails;
            responseMessage.tool_calls = response.ToolCalls;
            // Context use is input plus cached plus cache-creation tokens. For example, 1000 +
            // 50000 + 2000 = 53000, which is the value the next turn's compression check divides
            // by the window size.
            lastContextUsedTokens = response.NumInputTokens + response.NumCachedTokens + response.NumCacheCreationTokens;
            // After updating the response and totals...
            await _agentRepository.UpdateAgentContextUsedAsync(
                agentId,
                lastContextUsedTokens,
                ContextBreakdownEstimator.SerializeScaled(costTracker?.ContextBreakdown, lastContextUsedTokens));

            // Keep the local cache counters in line with the token counts the provider reported.
            var cacheSyncWarning = _cacheControlService.UpdateTokenCounts(
                response.NumInputTokens + response.NumCachedTokens + response.NumCacheCreationTokens,
                response.NumCachedTokens,
                response.NumCacheCreationTokens);
            // A non-empty return from the cache counter update is only logged; it does not change
            // the turn.
            if (!string.IsNullOrEmpty(cacheSyncWarning))
            {
                _traceLog.Warn<AgentRunner>($"Agent {agentId} model '{model}': {cacheSyncWarning}");
            }

            // Persist marker changes to agent for context cache rebuilding after deserialization
            if (cachedMessages != lastCacheMarkerIndex)
            {
                // Stored only when the marker moved, so the next rebuild from stored state places
                // cache markers the same way.
                await _agentRepository.UpdateAgentCacheMarkerAsync(agentId, cachedMessages);
                lastCacheMarkerIndex = cachedMessages;
            }

            // The stage and success fields depend only on whether the response carried an error
            // text; token counts are logged either way.
            var responseEvent = new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "model",
                Stage = string.IsNullOrWhiteSpace(response?.Error) ? "response" : "failed",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                Summary = string.IsNullOrWhiteSpace(response?.Error)
                    ? "Model response received"
                    : "Model response returned an error",
                Result = new
                {
                    finishReason = response?.FinishReason,
                    hadToolCalls = response?.ToolCalls?.Any() == true,
                    hadContent = !string.IsNullOrEmpty(response?.Content),
                    inputTokens = response?.NumInputTokens,
                    outputTokens = response?.NumOutputTokens,
                    cachedTokens = response?.NumCachedTokens,
                    cacheCreationTokens = response?.NumCacheCreationTokens
                },
                Success = string.IsNullOrWhiteSpace(response?.Error),
                Error = response?.Error
            };

            await LogPersistentEventAsync(responseEvent);

            // A limit reached after this call does not discard the response. The message is still
            // persisted, any returned tool calls still run, and the run stops at the end of the
            // turn. Retries are also refused while this is set.
            var shouldStopDueToCostLimit = false;
            try
            {
                var postCallAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                var postCallCostCheck = await CheckCostLimitAsync(postCallAgent, costTracker.TotalCost, false);
                if (postCallCostCheck?.Reached == true)
                {
                    shouldStopDueToCostLimit = true;
                    _traceLog.Warn<AgentRunner>($"[COST LIMIT] {postCallCostCheck.Describe()} for agent {agentId} - will persist this message and then stop");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRunner>("Error checking cost limit after API call: " + ex.Message, ex);
            }

            // RECOVERABLE PROVIDER ERRORS — retry the same request instead of
            // surfacing the error to the user.
            if (AgentRetryPolicy.ShouldRetryResponseError(response!.Error))
            {
                // The delay grows with the retry count through the policy. The kind label is only
                // used for logging.
                retryCount++;
                var retryDelayMs = AgentRetryPolicy.GetDelayBeforeRetryMs(response.Error, retryCount);
                var retryBackoffKind = AgentRetryPolicy.IsTimeoutResponseError(response.Error)
                    ? "request timeout"
                    : AgentRetryPolicy.IsNetworkResponseError(response.Error)
                        ? "network error"
                        : AgentRetryPolicy.IsCorruptedThoughtSignatureError(response.Error)
                            ? "corrupted thought signature"
                            : AgentRetryPolicy.IsRepeatingOutputError(response.Error)
                                ? "repeating output"
                                : "server error";
                _traceLog.Warn<AgentRunner>(
                    $"Transient AI {retryBackoffKind} for agent {agentId} on turn {turnCount}");

                // The first three consecutive transient failures are retried. With retryCount at
                // 4, or once the cost limit is reached, the error falls through to the terminal
                // error path.
                if (retryCount <= 3 && !shouldStopDueToCostLimit)
                {
                    // For this error kind, replay metadata is removed from the prompt before
                    // resending, since resending it unchanged would repeat the same request.
                    if (AgentRetryPolicy.IsCorruptedThoughtSignatureError(response.Error))
                    {
                        var clearedReplayMetadata = StripThoughtSignatureReplayMetadata(messages);
                        if (clearedReplayMetadata > 0)
                        {
                            _traceLog.Warn<AgentRunner>($"Removed {clearedReplayMetadata} thought-signature replay metadata value(s) before retrying agent {agentId}.");
                        }
                    }

                    AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync",
                        $"Retrying transient AI error '{response.Error}' ({retryCount}/{3})");
                    _traceLog.Info<AgentRunner>($"Retrying transient AI error '{response.Error}' (attempt {retryCount}/{3})");

                    // Task.Delay with the token throws OperationCanceledException if cancellation
                    // happens during the wait.
                    if (retryDelayMs > 0)
                    {
                        _traceLog.Info<AgentRunner>($"Waiting {retryDelayMs}ms before retrying transient AI error '{response.Error}'");
                        await Task.Delay(retryDelayMs, cancellationToken);
                    }

                    // The failed turn's message is not added to any list. Its reserved index stays
                    // consumed, and the retry reserves a new one.
                    shouldContinueLoop = true;
                    continue; // retry — do NOT emit an ERROR event/response
                }

                // The error stays on the response and is handled as terminal below.
                _traceLog.Error<AgentRunner>(
                    "Max retry attempts reached after transient AI " + retryBackoffKind + ". Treating the last provider error as terminal.");
            }

            // A provider-side cancellation is rethrown at once, so unlike cancellation seen at the
            // top of the loop, no final callback is sent.
            if (string.Equals(response.Error, "request_cancelled", StringComparison.OrdinalIgnoreCase))
            {
                _traceLog.Info<AgentRunner>($"Agent execution cancelled for {agentId} while awaiting provider response");
                throw new OperationCanceledException("Agent execution was cancelled by user request", cancellationToken);
            }

            if (string.IsNullOrEmpty(response.Error) && IsEmptyAssistantResponse(response))
            {
                // Only reached for responses with no error text. A provider error with empty
                // output goes through the retry or terminal paths instead.
                consecutiveEmptyAssistantAttempts++;
                _traceLog.Warn<AgentRunner>(
                    $"Model returned an empty response with no tool calls for agent {agentId} on turn {turnCount} (attempt {consecutiveEmptyAssistantAttempts}/2)");
                AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync",
                    $"Retrying empty model response with no tool calls ({consecutiveEmptyAssistantAttempts}/2)");

                // The first and second consecutive empty responses are retried after a nudge. The
                // third, or any empty response once the cost limit is reached, goes on to the
                // completion check.
                if (consecutiveEmptyAssistantAttempts <= 2 && !shouldStopDueToCostLimit)
                {
                    // The nudge is appended only to the in-memory prompt for the next request.
                    messages.Add(new ChatMessage
                    {
                        Role = "system",
                        Name = "System",
                        Content = "The previous model response was empty. Produce a non-empty assistant response now. If the user explicitly requested an available tool by name, call that tool instead of answering in prose."
                    });
                    shouldContinueLoop = true;
                    continue;
                }

                // Do not convert earlier visible output in this run into a terminal
                // error merely because a later attempt returned an empty response.
                var assistantMessages = updatedMessages;
                // If this run already produced an assistant message, or the caller marked it as
                // resumed after tool results, the policy can accept the empty turn. The loop then
                // breaks and sends a normal final callback.
                if (AssistantResponseOutputPolicy.CanCompleteAfterExhaustedEmptyResponse(
                    assistantMessages.Any(m => string.Equals(m?.Role, "assistant", StringComparison.OrdinalIgnoreCase)),
                    resumedAfterToolResults))
                {
                    _traceLog.Info<AgentRunner>(
                        $"Agent {agentId} returned an empty turn after actionable output in the current run; stopping cleanly.");
                    AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync",
                        "Empty response after actionable output — stopping run without error");
                    break;
                }

                // Otherwise the empty response becomes an error and takes the terminal error path.
                response.Error = "The model returned an empty response with no tool calls.";
            }

            // The terminal error message is added to the caller's list but not to the prompt. The
            // status is set to Error unless status updates are suppressed, the caller is told, and
            // the method returns without a final callback.
            if (!string.IsNullOrEmpty(response.Error))
            {
                _traceLog.Error<AgentRunner>($"Agent execution error for {agentId}: {response.Error}");
                AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync",
                    "AI client returned response.Error=" + response.Error);

                // Update responseMessage with the error so it can be persisted
                responseMessage.Content = response.Error;
                updatedMessages.Add(responseMessage);

                // Update agent status to Error so the UI knows execution failed
                if (!suppressStatusUpdates)
                {
                    try
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, response.Error);

                        if (!string.IsNullOrEmpty(userId))
                        {
                            await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Error.ToString(), userId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentRunner>("Failed to update agent status to Error: " + ex.Message);
                    }
                }

                // Call the callback to ensure the error response is sent to the caller
                if (callback is not null)
                {
                    var errorResponse = new EditorAiResponse
                    {
                        State = "Error",
                        ErrorMessage = response.Error,
                        Messages = updatedMessages,
                        AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
                    };
                    // When a token count can be read from the error text, it replaces the last
                    // known context usage in the snapshot; otherwise the last usage is used.
                    var errorCostLimitFromMessage = TryParseRequestedTokensFromError(response.Error);
                    var errorContextOverride = errorCostLimitFromMessage ?? lastContextUsedTokens;
                    ApplyCostSnapshot(errorResponse, costTracker, aiModel, contextUsedTokens: errorContextOverride);

                    await callback(errorResponse);
                }

                return;
            }

            // Reset counters on successful response
            retryCount = 0;
            consecutiveEmptyAssistantAttempts = 0;
            logicalTurnId = Guid.NewGuid();
            var sanitizedAssistantContent = AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile);

            var pruningEnabled = profile?.EnableToolCallPruning == true;
            // The sanitized text is kept before prune commands are stripped, but only when pruning
            // is on. It feeds a second prune pass after tool execution.
            var effectiveContent = pruningEnabled ? sanitizedAssistantContent : null;

            // Ids are compared case-insensitively, here and in the rebuild check that excludes
            // pruned calls.
            var prunedThisTurn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pruningEnabled && !string.IsNullOrEmpty(sanitizedAssistantContent))
            {
                // Prune commands in the reply are applied to the prompt before tools run. The
                // returned ids are remembered so the rebuild check does not expect those calls.
                var pruneIds = await ProcessPruneCommandsAsync(agentId, sanitizedAssistantContent);
                if (pruneIds.Count > 0)
                {
                    prunedThisTurn.UnionWith(pruneIds);
                    ApplyPrunedToolCalls(messages, pruneIds);
                }
            }

            if (pruningEnabled)
            {
                // When pruning is on, the commands are removed from what is stored and shown,
                // whether or not they matched anything.
                sanitizedAssistantContent = ToolCallPruneCommands.Strip(sanitizedAssistantContent);
            }

            responseMessage.Content = sanitizedAssistantContent;

            // The reply joins the prompt for the next request and the list reported to the caller.
            messages.Add(responseMessage);
            updatedMessages.Add(responseMessage);
            contentTracker.PreviousContentLength = sanitizedAssistantContent?.Length ?? 0;
            // Check if response contains tool calls
            if (response.ToolCalls?.Any() == true)
            {
                // Counts every returned call, before any of them runs, against the profile's limit
                // or the default.
                var profileMaxToolCalls = profile?.MaxToolCalls ?? DefaultMaxToolCallsPerPrompt;
                totalToolCallsCompleted += response.ToolCalls.Count;

                // Check if we're approaching the limit (80% threshold warning)
                if (totalToolCallsCompleted >= profileMaxToolCalls * 0.8 && totalToolCallsCompleted < profileMaxToolCalls)
                {
                    _traceLog.Warn<AgentRunner>($"[LOOP] Agent {agentId} has made {totalToolCallsCompleted} tool calls, approaching limit of {profileMaxToolCalls}");
                }

                // Check if we've exceeded the hard limit
                if (totalToolCallsCompleted > profileMaxToolCalls)
                {
                    // Exceeding is strictly greater. With a limit of 50, a total of 48 plus a turn
                    // of 4 calls gives 52, and none of those 4 calls run. The reply's content is
                    // replaced by the error text.
                    var errorMsg = $"Maximum tool call limit of {profileMaxToolCalls} exceeded (current: {totalToolCallsCompleted}). Stopping execution to prevent excessive API usage.";

                    _traceLog.Warn<AgentRunner>($"[LOOP] {errorMsg} for agent {agentId}");

                    // Add error message to response
                    responseMessage.Content = errorMsg;
                    updatedMessages.Add(responseMessage);

                    // Persistence needs both a user id and a model name; without them the error is
                    // only reported through the callback.
                    if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(model))
                    {
                        try
                        {
                            var errorMessageId = GetAssistantMessageId(agentId, responseMessage.Id);
                            await PersistSingleAssistantMessageAsync(
                                agentId,
                                responseMessage,
                                functionCallContext,
                                userId,
                                model,
                                turnStartTime,
                                costTracker,
                                aiModel,
                                errorMessageId);
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentRunner>("Error persisting tool call limit error message: " + ex.Message, ex);
                        }
                    }

                    // Update status to error so UI shows failure state
                    if (!suppressStatusUpdates)
                    {
                        try
                        {
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, errorMsg);

                            if (!string.IsNullOrEmpty(userId))
                            {
                                await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Error.ToString(), userId);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentRunner>("Failed to update agent status to Error: " + ex.Message);
                        }
                    }

                    // Call callback with error state
                    if (callback is not null)
                    {
                        var errorResponse = new EditorAiResponse
                        {
                            State = "Error",
                            ErrorMessage = errorMsg,
                            Messages = updatedMessages,
                            AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
                        };
                        await callback(errorResponse);
                    }

                    // Breaking, rather than returning, means pending continuation tasks are still
                    // awaited and the final callback is still sent after this error callback.
                    break;
                }

                // A tool-calling turn resets the text-only streak that stops the loop at three.
                consecutiveNoToolCallIterations = 0;
                // Tool processing, thought-signature updates and log events all refer to this id
                // for the message that issued the calls.
                Guid? savedContentMessageId = GetAssistantMessageId(agentId, responseMessage.Id);

                // Persist the tool-calling message before executing tools
                if (!string.IsNullOrEmpty(userId) &&
                    !string.IsNullOrEmpty(model) &&
                    !persistedAssistantMessageIds.Contains(responseMessage.Id))
                {
                    // The issuing message is stored before any tool runs, so tool results have a
                    // stored message to attach to. The set check keeps it from being written
                    // twice.
                    try
                    {
                        // Build the per-message cost breakdown before persisting so it
                        // is stored with the message.
                        var savedContentCostBreakdown = GetCostBreakdown(
                            response,
                            aiModel,
                            responseMessage.NumInputTokens,
                            responseMessage.NumOutputTokens,
                            responseMessage.NumCachedTokens,
                            responseMessage.NumCacheCreationTokens);

                        await PersistSingleAssistantMessageAsync(
                            agentId,
                            responseMessage,
                            functionCallContext,
                            userId,
                            model,
                            turnStartTime,
                            costTracker,
                            aiModel,
                            savedContentMessageId,
                            savedContentCostBreakdown);

                        // Recorded only after a successful write, so a failed write can be retried
                        // by a later path in this run.
                        persistedAssistantMessageIds.Add(responseMessage.Id);

                        // With an accounting attempt, the cost already reached the tracker through
                        // attempt recording. Adding it here too would count it twice.
                        if (responseMessage.AccountingAttempt is null)
                        {
                            AccumulateCost(costTracker, savedContentCostBreakdown, response);
                        }

                        // Only persist agent-level extended totals when no attempt
                        // row accounts for this message.
                        if (responseMessage.AccountingAttempt is null)
                            await PersistExtendedTotalsAsync(agentId, savedContentCostBreakdown);

                        // Send a cumulative snapshot for streaming.
                        await SendFullContentSnapshotAsync(callback, agentId, responseMessage, functionCallContext, costTracker);
                    }
                    catch (Exception ex)
                    {
                        // A failed write is logged and the tool calls still run.
                        _traceLog.Error<AgentRunner>("Error persisting message before tool calls: " + ex.Message, ex);
                    }
                }

                // Calls that repeat earlier turns are marked as refused on the message before the
                // processor runs them.
                MarkRepeatedToolCallsRefused(agentId, repeatedTurnGuard, response.ToolCalls, functionCallContext, responseMessage);

                // A fresh profile starts here, so the "tool-calls" checkpoint measures tool
                // execution alone and later checkpoints time the turn that follows.
                agentTurnProfile = new AgentTurnProfile();
                // Runs the calls and appends results to both lists. It returns true when a call
                // needs approval and processing paused.
                var pausedForApproval = await _toolCallProcessor.ProcessToolCallsAsync(
                    agentId,
                    response.ToolCalls,
                    messages,
                    updatedMessages,
                    responseMessage,
                    functions,
                    functionCallContext,
                    callback,
                    pendingContinuationTasks,
                    costTracker,
                    savedContentMessageId,
                    userId);
                agentTurnProfile.Mark("tool-calls");

                // Approval status is only reconciled when nothing is still waiting.
                if (!pausedForApproval)
                {
                    await ReconcileDrainedApprovalStatusAsync(agentId, userId, suppressStatusUpdates, context);
                }
                agentTurnProfile.Mark("reconcile-approvals");

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    MessageId = savedContentMessageId,
                    EventType = "loop",
                    Stage = "post-tool-call-processing",
                    Status = AgentExecutionStatus.Running.ToString(),
                    Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                    Summary = pausedForApproval
                        ? "Tool call processing paused for approval"
                        : "Tool call processing completed for current turn",
                    Payload = new
                    {
                        turnCount,
                        toolCallCount = response.ToolCalls.Count,
                        pausedForApproval,
                        messageId = savedContentMessageId,
                        pendingContinuationTaskCount = pendingContinuationTasks.Count
                    }
                });
                agentTurnProfile.Mark("log-post-tools");

                // Records a snapshot of stored state under a stage name that tells a paused turn
                // from a completed one.
                await LogPersistedConversationSnapshotAsync(
                    agentId,
                    context.RunId,
                    context.SessionId,
                    context.UserId,
                    agent?.ParentAgentId,
                    "AgentRunner.ExecuteToolCallingLoopAsync",
                    pausedForApproval ? "waiting-after-tool-call-processing" : "after-tool-call-processing",
                    pausedForApproval
                        ? "Persisted state after tool call processing paused for approval"
                        : "Persisted state after tool call processing");
                agentTurnProfile.Mark("conversation-snapshot");

                // A second prune pass over the pre-strip text runs after tools, but only when the
                // first pass pruned nothing, tools did not pause, and there was content.
                if (!pausedForApproval && prunedThisTurn.Count == 0 && !string.IsNullOrWhiteSpace(effectiveContent))
                {
                    var deferredPruneIds = await ProcessPruneCommandsAsync(agentId, effectiveContent);
                    if (deferredPruneIds.Count > 0)
                    {
                        prunedThisTurn.UnionWith(deferredPruneIds);
                        ApplyPrunedToolCalls(messages, deferredPruneIds);
                    }
                }

                // Keep thought signatures of tool calls that wait for approval
                if (pausedForApproval && savedContentMessageId.HasValue && responseMessage.tool_calls != null)
                {
                    // Only calls with a non-empty thought signature are updated, and only the
                    // signature argument is supplied, so the signature is kept with a call that is
                    // waiting for approval.
                    foreach (var toolCall in responseMessage.tool_calls)
                    {
                        if (string.IsNullOrEmpty(toolCall.Function?.ThoughtSignature))
                        {
                            continue;
                        }

                        await _agentRepository.UpdateToolCallAsync(
                            savedContentMessageId.Value,
                            toolCall.Id,
                            null,
                            null,
                            null,
                            null,
                            toolCall.Function.ThoughtSignature,
                            null,
                            null,
                            null,
                            null,
                            null,
                            false);
                    }
                }

                if (pausedForApproval)
                {
                    // Returns without a final callback and without awaiting pending continuation
                    // tasks; the run resumes after approval.
                    return;
                }

                // Each turn is described by its tool name and argument pairs. The returned count
                // is how many identical turns have run in a row, including this one.
                var repeatedTurnCount = repeatedTurnGuard.CompleteTurn(
                    response.ToolCalls.Select(tc => new KeyValuePair<string, string>(tc.Function?.Name, tc.Function?.Arguments)));
                if (repeatedTurnGuard.LimitReached)
                {
                    _traceLog.Warn<AgentRunner>($"[LOOP GUARD] Agent {agentId} has issued the same tool-call turn {repeatedTurnCount} times in a row.");
                    AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync",
                        $"Identical tool-call turn repeated {repeatedTurnCount} times in a row");
                }

                // Once the guard's limit is exceeded, the run stops with an error event, an Error
                // status, an error callback and a break. The final callback still follows.
                if (repeatedTurnGuard.LimitExceeded)
                {
                    var stopMessage = repeatedTurnGuard.BuildStopMessage();
                    _traceLog.Error<AgentRunner>($"[LOOP GUARD] {stopMessage} (agent {agentId})");

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        MessageId = savedContentMessageId,
                        EventType = "lifecycle",
                        Stage = "loop-guard-stop",
                        Status = AgentChatStatus.Error.ToString(),
                        Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                        Summary = "Stopped by the repeated-turn loop guard",
                        Success = false,
                        Error = stopMessage,
                        Payload = new
                        {
                            turnCount,
                            repeatedTurns = repeatedTurnCount,
                            toolNames = response.ToolCalls.Select(tc => tc.Function?.Name).ToList()
                        }
                    });

                    if (!suppressStatusUpdates)
                    {
                        try
                        {
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, stopMessage);

                            if (!string.IsNullOrEmpty(userId))
                            {
                                await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Error.ToString(), userId);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentRunner>("Failed to update agent status to Error after loop guard stop: " + ex.Message);
                        }
                    }

                    if (callback is not null)
                    {
                        var errorResponse = new EditorAiResponse
                        {
                            State = "Error",
                            ErrorMessage = stopMessage,
                            Messages = updatedMessages,
                            AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
                        };
                        await callback(errorResponse);
                    }

                    break;
                }

                // Deliver prompts queued while an interactive dialog was open
                var queuedPromptMessages = new List<ChatMessage>();
                // The dismissed flag is cleared before queued prompts are handled, so they are
                // delivered once per dismissal. When delivery succeeds, the context's request id
                // is copied to the function-call context.
                var agentFunctionCallContext = functionCallContext as AgentFunctionCallContext;
                if (agentFunctionCallContext != null && agentFunctionCallContext.InteractiveDialogDismissed)
                {
                    agentFunctionCallContext.InteractiveDialogDismissed = false;
                    if (await ProcessQueuedPromptsAsync(agentId, context.UserId, agent!.UserId, context, queuedPromptMessages))
                    {
                        agentFunctionCallContext.RequestId = context.RequestId;
                        _traceLog.Info<AgentRunner>($"[QUEUE] Agent {agentId} delivered queued prompt(s) after a dismissed dialog");
                    }
                }

                // Stays false unless the rebuilt history passes the missing-call check; it decides
                // where queued prompts go.
                var historyRebuilt = false;
                agentTurnProfile.Mark("prune-and-queue");

                try
                {
                    // The agent is read again after tools so the next prompt reflects everything
                    // the tools stored.
                    var reloadedAgent = await _agentRepository.GetAgentAsync(agentId, false, true);
                    agentTurnProfile.Mark("reload-agent");
                    if (reloadedAgent != null)
                    {
                        agent = reloadedAgent;
                        (functionCallContext as AgentFunctionCallContext)!.Agent = reloadedAgent;

                        await RefreshProjectPropertiesContextAsync(agent);
                        agentTurnProfile.Mark("project-properties");

                        // The rebuilt list is not used until the check below confirms it contains
                        // this turn's calls.
                        var rebuiltMessages = await BuildMessagesAsync(
                            agent,
                            context,
                            profile,
                            useManagedTodoMode,
                            context.SkipInteractiveInstructions,
                            context.SystemPromptOverride,
                            false,
                            aiModel?.MaxContextWindowTokens,
                            aiModel);
                        agentTurnProfile.Mark("build-messages");

                        // The rebuilt history must contain the tool calls just executed
                        var executedToolCallIds = response.ToolCalls
                            .Select(tc => tc.Id)
                            .Where(id => !prunedThisTurn.Contains(id))
                            .ToList();
                        // Calls pruned this turn are not expected in the rebuilt history. For
                        // example, with three calls, one pruned, and one of the other two missing
                        // from the rebuild, the check reports 1 of 2 and the in-memory prompt is
                        // kept.
                        var missingToolCallIds = ConversationRebuildGuard.FindMissingToolCallIds(rebuiltMessages, executedToolCallIds);
                        if (missingToolCallIds.Count > 0)
                        {
                            var rebuildError = $"Rebuilt conversation history is missing the turn just executed ({missingToolCallIds.Count} of {executedToolCallIds.Count} tool calls); keeping the in-memory prompt.";
                            _traceLog.Error<AgentRunner>($"[REBUILD] {rebuildError} Agent {agentId}, missing: {string.Join(", ", missingToolCallIds)}");
                            AgentRunDiagnosticsStore.RecordNote(agentId, "AgentRunner.ExecuteToolCallingLoopAsync", rebuildError);

                            await LogPersistentEventAsync(new AgentPersistentLogEvent
                            {
                                AgentId = agentId,
                                RunId = context.RunId,
                                SessionId = context.SessionId,
                                UserId = context.UserId,
                                ParentAgentId = agent?.ParentAgentId,
                                MessageId = savedContentMessageId,
                                EventType = "diagnostic",
                                Stage = "rebuild-missing-turn",
                                Status = "error",
                                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                                Summary = rebuildError,
                                Success = false,
                                Error = rebuildError,
                                Payload = new
                                {
                                    turnCount,
                                    missingToolCallIds,
                                    executedToolCallIds,
                                    rebuiltMessageCount = rebuiltMessages?.Count ?? 0,
                                    inMemoryMessageCount = messages.Count
                                }
                            });
                        }
                        else
                        {
                            // Only a rebuild that passed the check replaces the prompt, so the
                            // next request never loses the turn just executed.
                            messages = MergeEphemeralToolContent(messages, rebuiltMessages);
                            historyRebuilt = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure leaves the in-memory prompt, with its tool results, in use for
                    // the next request.
                    _traceLog.Error<AgentRunner>("Error rebuilding messages after tool execution: " + ex.Message, ex);
                }

                if (!historyRebuilt)
                {
                    // Queued prompts are added to the in-memory prompt only when it is the one
                    // being kept; a rebuilt prompt is used as built.
                    messages.AddRange(queuedPromptMessages);
                }
                agentTurnProfile.Mark("merge-history");

                // Check cost limit after processing tool calls (in case we're near the limit)
                try
                {
                    // Tool execution can add cost, so the limit is checked again. Reaching it
                    // stops the run at the end of this turn.
                    var postToolsAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                    var postToolsCostCheck = await CheckCostLimitAsync(postToolsAgent, costTracker.TotalCost, false);
                    if (postToolsCostCheck?.Reached == true)
                    {
                        shouldStopDueToCostLimit = true;
                        _traceLog.Warn<AgentRunner>($"[COST LIMIT] {postToolsCostCheck.Describe()} after tool execution for agent {agentId}");
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<AgentRunner>("Error checking cost limit after tool execution: " + ex.Message, ex);
                }
                agentTurnProfile.Mark("cost-after-tools");
            }
            else
            {
                // A text-only turn adds to the streak; three in a row stop the loop at the top of
                // a later pass.
                consecutiveNoToolCallIterations++;

                // The final reply is persisted once, with its own cost breakdown, under the same
                // accounting rules as a tool-calling message.
                if (!string.IsNullOrEmpty(userId) &&
                    !string.IsNullOrEmpty(model) &&
                    responseMessage.Role == "assistant" &&
                    !persistedAssistantMessageIds.Contains(responseMessage.Id))
                {
                    var finalMessageId = GetAssistantMessageId(agentId, responseMessage.Id);
                    try
                    {
                        var finalCostBreakdown = GetCostBreakdown(
                            response,
                            aiModel,
                            responseMessage.NumInputTokens,
                            responseMessage.NumOutputTokens,
                            responseMessage.NumCachedTokens,
                            responseMessage.NumCacheCreationTokens);

                        await PersistSingleAssistantMessageAsync(
                            agentId,
                            responseMessage,
                            functionCallContext,
                            userId,
                            model,
                            turnStartTime,
                            costTracker,
                            aiModel,
                            finalMessageId,
                            finalCostBreakdown);

                        persistedAssistantMessageIds.Add(responseMessage.Id);

                        if (responseMessage.AccountingAttempt is null)
                        {
                            AccumulateCost(costTracker, finalCostBreakdown, response);
                        }

                        if (responseMessage.AccountingAttempt is null)
                            await PersistExtendedTotalsAsync(agentId, finalCostBreakdown);

                        await SendFullContentSnapshotAsync(callback, agentId, responseMessage, functionCallContext, costTracker);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentRunner>("Error persisting message: " + ex.Message, ex);
                    }
                }
            }

            // Reached from the post-call or post-tool checks. The status is stored before the
            // callback so a reload shows the stop, and the break still leads to the final
            // callback.
            if (shouldStopDueToCostLimit)
            {
                _traceLog.Info<AgentRunner>("[COST LIMIT] Stopping agent execution after exceeding cost limit");

                // Persist cost-limit status immediately so UI can recover it on reload.
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.CostLimitReached, null);

                if (callback is not null)
                {
                    var costLimitResponse = new EditorAiResponse
                    {
                        Messages = updatedMessages,
                        Reasoning = lastResponse?.Reasoning,
                        ReasoningDetails = lastResponse?.ReasoningDetails,
                        State = "CostLimitReached",
                        AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
                    };
                    ApplyCostSnapshot(costLimitResponse, costTracker, aiModel, contextUsedTokens: lastContextUsedTokens);
                    await callback(costLimitResponse);
                }
                break; // Exit the loop
            }

            // retryCount is always zero here after a success, so the decision rests on the
            // response and the text-only streak.
            shouldContinueLoop = ShouldContinueAgentLoop(response, retryCount, consecutiveNoToolCallIterations);

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "loop",
                Stage = "turn-complete",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = "AgentRunner.ExecuteToolCallingLoopAsync",
                Summary = shouldContinueLoop
                    ? "Tool-calling loop continuing to next turn"
                    : "Tool-calling loop will stop after this turn",
                Payload = new
                {
                    turnCount,
                    shouldContinueLoop,
                    suppressContinuationAfterCancellation,
                    finishReason = response?.FinishReason,
                    hadToolCalls = response?.ToolCalls?.Any() == true,
                    hadContent = !string.IsNullOrWhiteSpace(response?.Content),
                    noToolCallIterations = consecutiveNoToolCallIterations,
                    retryCount,
                    totalToolCallsCompleted,
                    updatedMessageCount = updatedMessages.Count
                }
            });
            agentTurnProfile.Mark("log-turn-complete");

            // Persist the conversation state when the loop decides to stop
            if (!shouldContinueLoop)
            {
                // When the loop is about to end, stored state is captured under "loop-exit" for
                // later inspection.
                await LogPersistedConversationSnapshotAsync(
                    agentId,
                    context.RunId,
                    context.SessionId,
                    context.UserId,
                    agent?.ParentAgentId,
                    "AgentRunner.ExecuteToolCallingLoopAsync",
                    "loop-exit",
                    "Persisted state when the tool-calling loop decided to stop");
            }

        } while (shouldContinueLoop);

        // Handle fire-and-forget tasks only
        if (pendingContinuationTasks.Any())
        {
            // Send constructing response if callback provided (tools executing)
            if (callback is not null)
            {
                // The caller is told that long-running work remains before the wait. If any task
                // faults, Task.WhenAll rethrows and the final callback below is not sent.
                await callback(new EditorAiResponse
                {
                    Messages = updatedMessages,
                    State = "completing long running tasks",
                    AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
                });
            }

            // Wait for all long running tasks to complete
            await Task.WhenAll(pendingContinuationTasks);
        }

        if (callback is not null)
        {
            // "stopped" marks a run that ended because cancellation was seen at the top of a pass;
            // every other normal exit reports "finished".
            var responseState = suppressContinuationAfterCancellation ? "stopped" : "finished";
            var finalResponse = new EditorAiResponse
            {
                Messages = updatedMessages,
                Reasoning = lastResponse?.Reasoning,
                ReasoningDetails = lastResponse?.ReasoningDetails,
                State = responseState,
                AssistantMessageIndex = GetLastAssistantMessageIndex(updatedMessages)
            };
            // The final snapshot uses the last known context usage and the tracker's running
            // totals.
            ApplyCostSnapshot(finalResponse, costTracker, aiModel, contextUsedTokens: lastContextUsedTokens);
            await callback(finalResponse);
        }

        if (suppressContinuationAfterCancellation)
        {
            // Thrown after the final callback, so the caller gets both the last state and the
            // cancellation signal.
            throw new OperationCanceledException("Agent execution was cancelled by user request");
        }
        }
        finally
        {
            // Runs on every exit path, including returns from inside the loop and exceptions.
            ExitExecutionLoop();
        }
    }
}
