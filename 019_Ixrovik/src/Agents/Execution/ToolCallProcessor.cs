/*
 * Runs a batch of model-requested tool calls for an agent one at a time, deciding per call whether
 * to reuse an earlier result, reject it, pause for approval or execute it. ProcessToolCallsAsync
 * first stores every call as an incomplete entry on the persisted assistant message. It then walks
 * the calls against the shared FunctionCallContext.ToolCalls list, the approval info from
 * AgentFunctions and the in-memory approval store, appending tool messages to both message lists
 * and reporting progress through the callback. It returns true as soon as a call has to wait for
 * approval, leaving later calls untouched, and false when the whole batch is done.
 * ExecuteApprovedToolCallsAsync runs already approved stored calls and writes each outcome back,
 * and both methods record their stages through an optional persistent log service taken from the
 * service locator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Agents.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.DependencyInjection;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Holds no per-batch state of its own; everything a batch needs travels in the method
    /// arguments, and the three injected services are used by both methods.
    /// </summary>
    public class ToolCallProcessor : IToolCallProcessor
    {
        /// <summary>
        /// Stores the placeholder tool-call entries, their final results and rich content, agent
        /// status changes and incremental image cost.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Used only to push the WaitingForApproval status to a user, and only when a userId was
        /// supplied.
        /// </summary>
        private readonly IAgentNotificationService _notificationService;
        // In-memory approvals (tool-call level)
        private readonly IInMemoryApprovalService _inMemoryApprovalService;

        /// <summary>
        /// Every dependency is mandatory; a null argument throws ArgumentNullException here, so a
        /// missing service shows up before any batch runs.
        /// </summary>
        public ToolCallProcessor(
            IAgentRepository agentRepository,
            IAgentNotificationService notificationService,
            IInMemoryApprovalService inMemoryApprovalService)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _inMemoryApprovalService = inMemoryApprovalService ?? throw new ArgumentNullException(nameof(inMemoryApprovalService));
        }

        /// <summary>
        /// Resolved on each use from the global provider; GetRequiredService throws when no
        /// ITraceLog is registered, and this is only reached when persisting image cost fails.
        /// </summary>
        private static ITraceLog GetTraceLog()
        {
            return ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        }

        /// <summary>
        /// Unlike the trace log, this lookup tolerates both a missing provider and an unregistered
        /// service, returning null in either case.
        /// </summary>
        private static IAgentPersistentLogService GetPersistentLogService()
        {
            return ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
        }

        /// <summary>
        /// Makes persistent logging optional: with no log service, or a null task from it, the
        /// caller awaits an already completed task, so every logging step in both methods becomes a
        /// no-op when logging is not configured.
        /// </summary>
        private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        // Contract + batches -> returns true if execution is waiting (caller already handled state)
        public async Task<bool> ProcessToolCallsAsync(
            Guid agentId,
            List<ToolCall> toolCalls,
            List<ChatMessage> allMessages,
            List<ChatMessage> newMessages,
            ChatMessage responseMessage,
            EditFunctions functions,
            FunctionCallContext functionCallContext,
            Func<EditorAiResponse, Task> callback,
            List<Task> longRunningTasks,
            CostTracker costTracker,
            Guid? persistedMessageId = null,
            string userId = null)          // tab/auth context for status notifications
        {
            // Copies the incoming list so a null argument becomes an empty batch; with no calls
            // the loop is skipped and only the batch-finished event is logged before returning
            // false.
            var orderedToolCalls = toolCalls?.ToList() ?? new List<ToolCall>();
            // These six counters only feed the batch summary payloads in the log; attemptedCount
            // is fixed at the batch size, while the others grow as calls take each path.
            var attemptedCount = orderedToolCalls.Count;
            var persistedCount = 0;
            var pausedCount = 0;
            var rejectedCount = 0;
            var reusedCount = 0;
            var executedCount = 0;

            // Tool-call persistence needs both a stored message id and a user id; when either is
            // missing the batch runs against the in-memory lists and context only, and every write
            // keyed on the message is skipped.
            if (persistedMessageId.HasValue && !string.IsNullOrEmpty(userId))
            {
                // All calls are written up front, before any runs, so if the batch pauses at the
                // second of three calls the stored message still lists all three, the unreached
                // ones left with IsCompleted = false.
                foreach (var call in orderedToolCalls)
                {
                    var toolName = call.Function?.Name;
                    // A missing or whitespace-only name is stored as "unknown-function", so the
                    // persisted entry never carries an empty function name.
                    if (string.IsNullOrWhiteSpace(toolName))
                    {
                        toolName = "unknown-function";
                    }

                    // Result and Error start null; UpdateToolCallAsync fills them in later, once
                    // the call is rejected or finishes.
                    await _agentRepository.AddToolCallToMessageAsync(persistedMessageId.Value, new AgentToolCall
                    {
                        ToolCallId = call.Id,
                        FunctionName = toolName,
                        FunctionArguments = call.Function?.Arguments,
                        FunctionResult = null,
                        FunctionError = null,
                        ThoughtSignature = call.Function?.ThoughtSignature,
                        IsCompleted = false
                    });
                    persistedCount++;
                }
            }

            // Calls are handled strictly in order, each step awaited; a pause returns from inside
            // the loop, so calls after the paused one are not touched in this invocation.
            foreach (var call in orderedToolCalls)
            {
                // CRITICAL: find the extended call by Id (not index)
                ExtendedToolCall extendedCall = functionCallContext.ToolCalls.FirstOrDefault(x => x.Id == call.Id);
                // When the context has no entry for this Id, one is built from the plain ToolCall
                // and added, so the later lookups by Id for reuse and for the final result find it
                // within this iteration.
                if (extendedCall == null)
                {
                    // Create a proper ExtendedToolCall from the regular ToolCall
                    extendedCall = new ExtendedToolCall
                    {
                        Id = call.Id,
                        Function = call.Function,
                        Index = call.Index,
                        Type = call.Type
                    };
                    // Adding to the shared list is what lets a later pass with the same context
                    // see this call's stored Result or Error and reuse it.
                    functionCallContext.ToolCalls.Add(extendedCall);
                }

                // Called for every call, including ones that will be rejected, paused or reused,
                // before any notification below reads extendedCall.DisplayName.
                await functions.SetToolCallDescription(extendedCall, true, functionCallContext);

                // Respect prior execution (covers approved batches)
               var agentContext = functionCallContext as AgentFunctionCallContext;

                // The discovered event is logged for every call, whatever path it takes next; the
                // run, session and user ids are null when the context is not an
                // AgentFunctionCallContext.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = persistedMessageId,
                    ToolCallId = call.Id,
                    EventType = "tool-call",
                    Stage = "discovered",
                    Status = "pending",
                    Source = "ToolCallProcessor.ProcessToolCallsAsync",
                    Summary = $"Tool call discovered: {call.Function?.Name ?? "unknown-function"}",
                    Payload = new
                    {
                        call.Function?.Name,
                        call.Function?.Arguments
                    }
                });

                // A non-empty Result or Error on the context entry marks the call as already
                // handled; such a call skips the approval check entirely and later takes the reuse
                // branch instead of running again.
                bool hasPreviousResult = extendedCall != null &&
                    (!string.IsNullOrEmpty(extendedCall.Result) || !string.IsNullOrEmpty(extendedCall.Error));

                ApprovalInfo approvalInfo = null;
                bool requiresApproval;
                // Approval info is only looked up for an agent context paired with AgentFunctions;
                // for any other combination approvalInfo stays null and the call counts as not
                // requiring approval.
                if (!hasPreviousResult && 
                    functionCallContext is AgentFunctionCallContext agentContextApproval &&
                    functions is AgentFunctions agentFunctions)
                {
                    // Only the Status of this object is tested in this method; the whole object is
                    // forwarded to the UI and the log when the call pauses.
                    approvalInfo = agentFunctions.GetApprovalInfo(call.Function, agentContextApproval, useCachedResult: true);
                }

                // Worked cases: a previous result gives false; no previous result and a null
                // approvalInfo gives NotRequired and so false; Status Required gives true. Since
                // approvalInfo is only set for an AgentFunctionCallContext, true here also implies
                // that context type.
                requiresApproval = !hasPreviousResult ? (approvalInfo?.Status ?? ApprovalStatus.NotRequired) == ApprovalStatus.Required : false;
                // Written onto the shared entry now and overwritten just below if an in-memory
                // approval has already been granted.
                extendedCall.RequiresApproval = requiresApproval;

                // --- Determine approval requirement ---
                InMemoryApproval inMemoryApproval = null;
                // The in-memory store is consulted only for calls that need approval; for all
                // others hasInMemoryApproval stays false, so neither the rejection branch nor the
                // approver recording below can fire, and any leftover entry is cleared at the end
                // of the iteration.
                bool hasInMemoryApproval = requiresApproval && _inMemoryApprovalService.TryGetInMemoryApproval(agentId, call.Id, out inMemoryApproval);
                // A granted approval turns the call into an ordinary executable one; the stored
                // approval is kept until the end of the iteration so its ApprovedBy user can still
                // be recorded below.
                if (hasInMemoryApproval && inMemoryApproval.IsApproved)
                {
                    requiresApproval = false;
                    extendedCall.RequiresApproval = false;
                }

                // --- Handle rejections ---
               if (hasInMemoryApproval && !inMemoryApproval.IsApproved)
                {
                    // A rejected call is never executed: it is closed out with the rejection
                    // reason as its error and the loop moves on, so one rejection does not stop
                    // the rest of the batch.
                    rejectedCount++;

                    // Persist rejection as a tool message immediately so transcript shows it on resume
                    var toolMsg = new ChatMessage
                    {
                        Id = allMessages.Count,
                        tool_call_id = call.Id,
                        Role = "tool",
                        Content = JsonConvert.SerializeObject(new MessageResult
                        {
                            Message = $"Tool call rejected: {inMemoryApproval.RejectedReason}"
                        }),
                        Name = call.Function.Name
                    };
                    // The message Id is the list count taken before adding, so it equals the
                    // message's index in allMessages; adding it to newMessages too puts it among
                    // this turn's additions that the caller sees.
                    allMessages.Add(toolMsg);
                    newMessages.Add(toolMsg);

                    // Marks the stored entry completed with a null result and the reason as its
                    // error, matching what the tool message says.
                    if (persistedMessageId.HasValue && !string.IsNullOrEmpty(userId))
                    {
                        await _agentRepository.UpdateToolCallAsync(
                            persistedMessageId.Value,
                            call.Id,
                            null,
                            inMemoryApproval.RejectedReason,
                            true
                        );
                    }

                    // Rejections get their own stage, approval-rejected, with the reason in Error
                    // and Success false.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = agentContext?.RunId,
                        SessionId = agentContext?.Session?.SessionId,
                        UserId = agentContext?.Agent?.UserId,
                        ParentAgentId = agentContext?.Agent?.ParentAgentId,
                        MessageId = persistedMessageId,
                        ToolCallId = call.Id,
                        EventType = "tool-call",
                        Stage = "approval-rejected",
                        Status = "rejected",
                        Source = "ToolCallProcessor.ProcessToolCallsAsync",
                        Summary = $"Tool call rejected: {call.Function?.Name ?? "unknown-function"}",
                        Success = false,
                        Error = inMemoryApproval.RejectedReason
                    });

                    // Notify UI about processed (rejected) tool call
                    if (callback != null)
                    {
                        // Reports the rejection in the same ToolResult shape used for finished
                        // calls, with state thinking but without any cost totals.
                        await callback(new EditorAiResponse
                        {
                            State = "thinking",
                            ToolResult = new ToolResultInfo
                            {
                                ToolCallId = call.Id,
                                MessageId = persistedMessageId,
                                Result = null,
                                Error = inMemoryApproval.RejectedReason,
                                FunctionArguments = call.Function?.Arguments,
                                DisplayName = extendedCall.DisplayName ?? call.Function?.Name,
                                FunctionName = call.Function?.Name,
                                AssistantMessageIndex = responseMessage.Id
                            }
                        });
                    }

                    // Clear approvals after processing
                    _inMemoryApprovalService.ClearInMemoryApproval(agentId, call.Id);

                    // Skips execution, the image-cost step and the final persistence for this
                    // call; its approval entry was already cleared just above.
                    continue;
                }

                // --- Pause for approval if needed (only when NOT approved) ---
                
                    var statusLabel = requiresApproval
                        ? "toolApprovalsRequired"
                        : "executingToolCalls";

                    // Sent for every call that reaches this point, before it runs or pauses:
                    // toolApprovalsRequired with the approval info when it will pause,
                    // executingToolCalls otherwise, always with the running cost totals.
                    if (callback != null)
                    {
                        await callback(new EditorAiResponse
                        {
                            Messages = newMessages,
                            State = statusLabel,
                            AssistantMessageIndex = responseMessage.Id,
                            ToolCall = new ToolCallInfo
                            {
                                Id = call.Id,
                                DisplayName = extendedCall.DisplayName ?? call.Function?.Name ?? "unknown-function",
                                Name = call.Function?.Name ?? extendedCall.DisplayName ?? "unknown-function",
                                Arguments = call.Function?.Arguments ?? "{}",
                                AssistantMessageIndex = responseMessage.Id,
                                MessageId = persistedMessageId,
                                RequiresApproval = requiresApproval ? approvalInfo : null
                            },
                            TotalCost = costTracker?.TotalCost,
                            TotalInputTokenCost = costTracker?.InputCost,
                            TotalOutputTokenCost = costTracker?.OutputCost,
                            TotalCachedTokenCost = costTracker?.CachedCost,
                            TotalCacheWriteTokenCost = costTracker?.CacheWriteCost,
                            TotalImageCost = costTracker?.ImageCost,
                            TotalTokens = costTracker?.TotalTokens,
                            TotalInputTokens = costTracker?.InputTokens,
                            TotalOutputTokens = costTracker?.OutputTokens,
                            TotalCachedTokens = costTracker?.CachedTokens,
                            TotalCacheWriteTokens = costTracker?.CacheWriteTokens
                        });
                    }

                    // Proactively set WaitingForApproval and send notification
                    if (hasInMemoryApproval && inMemoryApproval.IsApproved && functionCallContext is AgentFunctionCallContext approvedContext)
                    {
                        // Record approval user for audit and display
                        if (approvedContext.CurrentToolCall == null)
                        {
                            // An approved call records who approved it on CurrentToolCall,
                            // creating a minimal entry with just the Id and approver when none is
                            // set yet.
                            approvedContext.CurrentToolCall = new AgentToolCall
                            {
                                ToolCallId = call.Id,
                                ApprovalBy = inMemoryApproval.ApprovedBy
                            };
                        }
                        else
                        {
                            // An existing CurrentToolCall keeps its other fields and only gains
                            // the approver.
                            approvedContext.CurrentToolCall.ApprovalBy = inMemoryApproval.ApprovedBy;
                        }
                    }
                    else if (requiresApproval && functionCallContext is AgentFunctionCallContext agentCtx2)
                    {
                        // Pause path: the first call that needs approval and has no stored
                        // decision ends processing here; the agent is marked WaitingForApproval
                        // and the method returns true.
                        pausedCount++;
                        _inMemoryApprovalService.ClearInMemoryApproval(agentId, call.Id);
                        // The status change is written even when no message id or user id was
                        // supplied; only the notification depends on userId.
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.WaitingForApproval);
                        if (!string.IsNullOrEmpty(userId))
                        {
                            await _notificationService.SendAgentStatusNotificationAsync(agentId, "WaitingForApproval", userId);
                        }

                        // A pause logs two events, one for the call with the approval info as
                        // payload and one for the batch with the counters so far; a batch of three
                        // where the first ran and the second paused logs executedCount 1 and
                        // pausedCount 1.
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            RunId = agentContext?.RunId,
                            SessionId = agentContext?.Session?.SessionId,
                            UserId = agentContext?.Agent?.UserId,
                            ParentAgentId = agentContext?.Agent?.ParentAgentId,
                            MessageId = persistedMessageId,
                            ToolCallId = call.Id,
                            EventType = "tool-call",
                            Stage = "approval-required",
                            Status = "waiting",
                            Source = "ToolCallProcessor.ProcessToolCallsAsync",
                            Summary = $"Tool call requires approval: {call.Function?.Name ?? "unknown-function"}",
                            Payload = approvalInfo
                        });

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            RunId = agentContext?.RunId,
                            SessionId = agentContext?.Session?.SessionId,
                            UserId = agentContext?.Agent?.UserId,
                            ParentAgentId = agentContext?.Agent?.ParentAgentId,
                            MessageId = persistedMessageId,
                            ToolCallId = call.Id,
                            EventType = "tool-call-batch",
                            Stage = "processing-paused",
                            Status = "waiting",
                            Source = "ToolCallProcessor.ProcessToolCallsAsync",
                            Summary = "Tool call batch paused while waiting for approval",
                            Payload = new
                            {
                                attemptedCount,
                                persistedCount,
                                pausedCount,
                                rejectedCount,
                                reusedCount,
                                executedCount,
                                longRunningTaskCount = longRunningTasks?.Count ?? 0,
                                call.Id,
                                FunctionName = call.Function?.Name
                            }
                        });
                        // Returning here skips the batch-finished log and leaves every later
                        // call's entry incomplete and absent from the message lists.
                        return true; // caller will persist state and stop processing the batch
                    }

                // --- Execute if not requiring approval or already approved ---

                ToolCallResult result;

                // Also check if the call already has a result (from a previous execution)
                var existingCall = functionCallContext.ToolCalls.FirstOrDefault(x => x.Id == call.Id);
                // Same test as hasPreviousResult on the same entry, so a call with a stored Result
                // or Error is not run again. With duplicate Ids in one batch, the second call
                // finds the first one's entry and reuses its outcome, unless that call left both
                // Result and Error null.
                if (existingCall != null && (!string.IsNullOrEmpty(existingCall.Result) || !string.IsNullOrEmpty(existingCall.Error)))
                {
                    reusedCount++;
                    // The payload records which of Result and Error was present, plus
                    // LastExecutedArgsLength as stored on the entry.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = agentContext?.RunId,
                        SessionId = agentContext?.Session?.SessionId,
                        UserId = agentContext?.Agent?.UserId,
                        ParentAgentId = agentContext?.Agent?.ParentAgentId,
                        MessageId = persistedMessageId,
                        ToolCallId = call.Id,
                        EventType = "tool-call",
                        Stage = "execution-reused",
                        Status = existingCall.Error == null ? "completed" : "error",
                        Source = "ToolCallProcessor.ProcessToolCallsAsync",
                        Summary = $"Reused previously captured tool result: {call.Function?.Name ?? "unknown-function"}",
                        Payload = new
                        {
                            call.Function?.Name,
                            HadResult = !string.IsNullOrEmpty(existingCall.Result),
                            HadError = !string.IsNullOrEmpty(existingCall.Error),
                            existingCall.LastExecutedArgsLength
                        }
                    });

                    // The stored fields are rebuilt into a ToolCallResult so the rest of the
                    // iteration treats reused and fresh results alike; ImageCost is carried over
                    // too, so the image-cost step below also runs for a reused result whose stored
                    // ImageCost is positive.
                    var existingResult = new ToolCallResult
                    {
                        Json = existingCall.Result,
                        Error = existingCall.Error,
                        ImageCost = existingCall.ImageCost,
                        ModelContent = existingCall.ModelContent
                    };
                    result = existingResult;
                }
                else
                {
                    // The start time is taken before the start event is logged, so DurationMs
                    // below covers that logging as well as the function itself.
                    executedCount++;
                    var toolExecutionStartedAt = DateTime.UtcNow;
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = agentContext?.RunId,
                        SessionId = agentContext?.Session?.SessionId,
                        UserId = agentContext?.Agent?.UserId,
                        ParentAgentId = agentContext?.Agent?.ParentAgentId,
                        MessageId = persistedMessageId,
                        ToolCallId = call.Id,
                        EventType = "tool-call",
                        Stage = "execution-started",
                        Status = "running",
                        Source = "ToolCallProcessor.ProcessToolCallsAsync",
                        Summary = $"Executing tool call: {call.Function?.Name ?? "unknown-function"}",
                    });

                    // Any exception from the function becomes an error result, so one failing tool
                    // does not abort the batch; the call then goes through the same transcript and
                    // persistence steps with its Error set.
                    try
                    {
                        var resultObj = await functions.ExecuteFunction(call.Function, call.Id, true, functionCallContext);
                        if (resultObj == null)
                        {
                            // A null return counts as a failure with a fixed message rather than
                            // as an empty success.
                            resultObj = new ToolCallResult { Error = "Function returned null result" };
                        }

                        result = resultObj;

                        // Clear the current tool call context
                        if (functionCallContext is AgentFunctionCallContext agentContext3)
                        {
                            // CurrentToolCall, including any approver recorded above, is reset
                            // only after the function has returned normally.
                            agentContext3.CurrentToolCall = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The prefixed error text becomes the tool message content placed in the
                        // history below.
                        result = new ToolCallResult { Error = $"Unhandled error: {ex.Message}" };
                    }

                    // Nested-approval pause
                    if (result?.ApprovalRequired != null && functionCallContext is AgentFunctionCallContext agentContext2)
                    {
                        // Nested approval: the function reported that an inner call needs
                        // approval, so the outer call pauses like a top-level one; the UI is shown
                        // the inner function's name, arguments and approval, falling back to the
                        // outer call's values where those are null. Nothing from this result is
                        // persisted or added to the transcript.
                        pausedCount++;
                        // The entry's Result stays unset, so a later pass with the same context
                        // runs this call again instead of reusing it.
                        extendedCall.RequiresApproval = true;
                        _inMemoryApprovalService.ClearInMemoryApproval(agentId, call.Id);
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.WaitingForApproval);
                        if (!string.IsNullOrEmpty(userId))
                        {
                            await _notificationService.SendAgentStatusNotificationAsync(agentId, "WaitingForApproval", userId);
                        }

                        // The call event names both the outer and inner functions; the batch
                        // event's counters already include this call in both executedCount and
                        // pausedCount.
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            RunId = agentContext?.RunId,
                            SessionId = agentContext?.Session?.SessionId,
                            UserId = agentContext?.Agent?.UserId,
                            ParentAgentId = agentContext?.Agent?.ParentAgentId,
                            MessageId = persistedMessageId,
                            ToolCallId = call.Id,
                            EventType = "tool-call",
                            Stage = "approval-required",
                            Status = "waiting",
                            Source = "ToolCallProcessor.ProcessToolCallsAsync",
                            Summary = $"Nested tool call requires approval: {result.ApprovalRequired.FunctionName ?? call.Function?.Name ?? "unknown-function"}",
                            Payload = new
                            {
                                OuterFunction = call.Function?.Name,
                                InnerFunction = result.ApprovalRequired.FunctionName,
                                InnerArguments = result.ApprovalRequired.FunctionArguments,
                                Approval = result.ApprovalRequired.Approval
                            }
                        });

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            RunId = agentContext?.RunId,
                            SessionId = agentContext?.Session?.SessionId,
                            UserId = agentContext?.Agent?.UserId,
                            ParentAgentId = agentContext?.Agent?.ParentAgentId,
                            MessageId = persistedMessageId,
                            ToolCallId = call.Id,
                            EventType = "tool-call-batch",
                            Stage = "processing-paused",
                            Status = "waiting",
                            Source = "ToolCallProcessor.ProcessToolCallsAsync",
                            Summary = "Tool call batch paused while waiting for nested approval",
                            Payload = new
                            {
                                attemptedCount,
                                persistedCount,
                                pausedCount,
                                rejectedCount,
                                reusedCount,
                                executedCount,
                                longRunningTaskCount = longRunningTasks?.Count ?? 0,
                                call.Id,
                                InnerFunction = result.ApprovalRequired.FunctionName ?? call.Function?.Name
                            }
                        });

                        if (callback != null)
                        {
                            // This is the second notification for this call; the first announced
                            // executingToolCalls before the function ran.
                            await callback(new EditorAiResponse
                            {
                                Messages = newMessages,
                                State = "toolApprovalsRequired",
                                AssistantMessageIndex = responseMessage.Id,
                                ToolCall = new ToolCallInfo
                                {
                                    Id = call.Id,
                                    DisplayName = result.ApprovalRequired.DisplayName ?? extendedCall.DisplayName ?? call.Function?.Name ?? "unknown-function",
                                    Name = result.ApprovalRequired.FunctionName ?? call.Function?.Name ?? extendedCall.DisplayName ?? "unknown-function",
                                    Arguments = result.ApprovalRequired.FunctionArguments ?? call.Function?.Arguments ?? "{}",
                                    AssistantMessageIndex = responseMessage.Id,
                                    MessageId = persistedMessageId,
                                    RequiresApproval = result.ApprovalRequired.Approval
                                },
                                TotalCost = costTracker?.TotalCost,
                                TotalInputTokenCost = costTracker?.InputCost,
                                TotalOutputTokenCost = costTracker?.OutputCost,
                                TotalCachedTokenCost = costTracker?.CachedCost,
                                TotalCacheWriteTokenCost = costTracker?.CacheWriteCost,
                                TotalImageCost = costTracker?.ImageCost,
                                TotalTokens = costTracker?.TotalTokens,
                                TotalInputTokens = costTracker?.InputTokens,
                                TotalOutputTokens = costTracker?.OutputTokens,
                                TotalCachedTokens = costTracker?.CachedTokens,
                                TotalCacheWriteTokens = costTracker?.CacheWriteTokens
                            });
                        }
                        // Same contract as the top-level pause: true means stop here and let the
                        // caller keep the state.
                        return true;
                    }

                    // An error result is logged as execution-failed with no Result; a success logs
                    // Json, or Message when Json is null. Math.Max keeps the duration at zero or
                    // above if the system clock steps back during the call.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = agentContext?.RunId,
                        SessionId = agentContext?.Session?.SessionId,
                        UserId = agentContext?.Agent?.UserId,
                        ParentAgentId = agentContext?.Agent?.ParentAgentId,
                        MessageId = persistedMessageId,
                        ToolCallId = call.Id,
                        EventType = "tool-call",
                        Stage = result?.Error == null ? "execution-completed" : "execution-failed",
                        Status = result?.Error == null ? "completed" : "error",
                        Source = "ToolCallProcessor.ProcessToolCallsAsync",
                        Summary = result?.Error == null
                            ? $"Tool call completed: {call.Function?.Name ?? "unknown-function"}"
                            : $"Tool call failed: {call.Function?.Name ?? "unknown-function"}",
                        Result = result?.Error == null ? (result?.Json ?? result?.Message) : null,
                        DurationMs = (int)Math.Max(0, (DateTime.UtcNow - toolExecutionStartedAt).TotalMilliseconds),
                        Success = result?.Error == null,
                        Error = result?.Error
                    });
                }

                // --- Image cost tracking ---
                if (result?.ImageCost > 0 && costTracker != null)
                {
                    // The in-memory tracker is raised first so the notification totals below
                    // already include it; a tracker at 0.50 with a 0.04 image result reports
                    // TotalCost 0.54 and an ImageCount one higher. Nothing is tracked when the
                    // cost is not positive or no tracker was passed.
                    costTracker.ImageCost += result.ImageCost;
                    costTracker.ImageCount++;
                    costTracker.TotalCost += result.ImageCost;

                    // Persist incrementally
                    try
                    {
                        // The stored cost is raised by each image result's cost; a failure here is
                        // only logged as a warning, and the in-memory totals stay raised.
                        await _agentRepository.IncrementAgentImageCostAsync(agentId, result.ImageCost);
                    }
                    catch (Exception imgCostEx)
                    {
                        GetTraceLog().Warn($"Failed to persist image cost for agent {agentId}: {imgCostEx.Message}");
                    }
                }

                // --- Correct persistence path: update existing assistant tool-call entry ---
                string content = result?.Json ?? (result?.Message != null ? JsonConvert.SerializeObject(new MessageResult { Message = result.Message }) : null);
                // content is the text kept as the call's Result: Json when present, else a
                // serialized MessageResult wrapping Message, else null. ModelContent is serialized
                // separately for storage and the UI.
                var serializedRichContent = Ixrovik.Ai.ToolResultContentSerializer.Serialize(result?.ModelContent);
                // On success the history message prefers ModelContent over the text content, so a
                // tool with ModelContent set puts that object rather than its Json into the
                // transcript; on failure it is just the Error string.
                var richContentForHistory = result?.Error == null ? (result?.ModelContent as object ?? content) : result.Error;
                // As with the rejection message, the Id is the count of allMessages before this
                // message is added.
                var callForTranscript = new ChatMessage
                {
                    Id = allMessages.Count,
                    tool_call_id = call.Id,
                    Role = "tool",
                    Content = richContentForHistory,
                    Name = call.Function.Name
                };
                allMessages.Add(callForTranscript);
                newMessages.Add(callForTranscript);
                // Looked up again by Id; this finds the entry found or added at the top of the
                // iteration, normally the same object as extendedCall.
                var finalExtendedCall = functionCallContext.ToolCalls.FirstOrDefault(x => x.Id == call.Id);
                if (finalExtendedCall != null)
                {
                    // Result is cleared on error, so a failed call is described by Error alone; a
                    // success with neither Json nor Message leaves both null.
                    finalExtendedCall.Error = result?.Error;
                    finalExtendedCall.Result = result?.Error == null ? content : null;
                }

                // The stored entry gets the same Result and Error as the context entry, keeping
                // the persisted and in-memory views of the call in step.
                if (persistedMessageId.HasValue && !string.IsNullOrEmpty(userId))
                {
                    await _agentRepository.UpdateToolCallAsync(
                        persistedMessageId.Value,
                        call.Id,
                        finalExtendedCall?.Result,
                        finalExtendedCall?.Error,
                        isCompleted: true
                    );

                    // Rich content is stored in a separate write, and only when the serializer
                    // produced non-blank text.
                    if (!string.IsNullOrWhiteSpace(serializedRichContent))
                    {
                        await _agentRepository.SaveToolCallRichContentAsync(
                            persistedMessageId.Value,
                            call.Id,
                            serializedRichContent
                        );
                    }
                }

                // Notify UI about processed tool call
                if (callback != null)
                {
                    // Final notification for the call, with state thinking; the result text is
                    // left out on error, and the cost totals include any image cost added above.
                    await callback(new EditorAiResponse
                    {
                        State = "thinking",
                        ToolResult = new ToolResultInfo
                        {
                            ToolCallId = call.Id,
                            MessageId = persistedMessageId,
                            Result = result?.Error == null ? finalExtendedCall?.Result : null,
                                RichContent = serializedRichContent,
                                Error = result?.Error,
                                FunctionArguments = call.Function?.Arguments,
                                DisplayName = extendedCall.DisplayName ?? call.Function?.Name,
                                FunctionName = call.Function?.Name,
                                AssistantMessageIndex = responseMessage.Id
                            },
                            TotalCost = costTracker?.TotalCost,
                            TotalInputTokenCost = costTracker?.InputCost,
                            TotalOutputTokenCost = costTracker?.OutputCost,
                            TotalCachedTokenCost = costTracker?.CachedCost,
                            TotalCacheWriteTokenCost = costTracker?.CacheWriteCost,
                            TotalImageCost = costTracker?.ImageCost,
                            TotalTokens = costTracker?.TotalTokens,
                            TotalInputTokens = costTracker?.InputTokens,
                            TotalOutputTokens = costTracker?.OutputTokens,
                            TotalCachedTokens = costTracker?.CachedTokens,
                                TotalCacheWriteTokens = costTracker?.CacheWriteTokens
                        });
                    }

                // Background tasks started by the tool are added to the caller's list; the rebuilt
                // result on the reuse path does not set LongRunningTasks.
                if (result?.LongRunningTasks != null) longRunningTasks.AddRange(result.LongRunningTasks);

                // Clear approvals after successful processing
                _inMemoryApprovalService.ClearInMemoryApproval(agentId, call.Id);
            }

            // Reached only when no call paused; three calls with one rejected and two run log
            // rejectedCount 1 and executedCount 2.
            var batchContext = functionCallContext as AgentFunctionCallContext;
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = batchContext?.RunId,
                SessionId = batchContext?.Session?.SessionId,
                UserId = batchContext?.Agent?.UserId,
                ParentAgentId = batchContext?.Agent?.ParentAgentId,
                MessageId = persistedMessageId,
                ToolCallId = null,
                EventType = "tool-call-batch",
                Stage = "processing-finished",
                Status = "completed",
                Source = "ToolCallProcessor.ProcessToolCallsAsync",
                Summary = "Tool call batch finished processing",
                Payload = new
                {
                    attemptedCount,
                    persistedCount,
                    pausedCount,
                    rejectedCount,
                    reusedCount,
                    executedCount,
                    longRunningTaskCount = longRunningTasks?.Count ?? 0
                }
            });

            // false tells the caller the batch finished and no approval is pending.
            return false; // no pause
        }

        /// <summary>
        /// Runs stored calls whose approval was already granted, apart from ProcessToolCallsAsync:
        /// there is no approval check, no in-memory store access, no transcript message and no cost
        /// tracking, and each outcome is written to the repository under the call's own MessageId
        /// without the userId condition the batch path uses.
        /// </summary>
        public async Task ExecuteApprovedToolCallsAsync(
    IEnumerable<AgentToolCall> approvedToolCalls,
    EditFunctions functions,
    FunctionCallContext functionCallContext,
    Func<EditorAiResponse, Task> callback = null)
    {
        // A null sequence returns at once without logging anything.
        if (approvedToolCalls == null) return;

        // Each call has its own try/catch, so a failure is recorded for that call and the loop
        // goes on to the next.
        foreach (var tc in approvedToolCalls)
        {
            var agentContext = functionCallContext as AgentFunctionCallContext;
            try
            {
                // The stored name, arguments and thought signature are rebuilt into a
                // FunctionCall, the same shape the batch path passes to ExecuteFunction.
                var functionCall = new FunctionCall
                {
                    Name = tc.FunctionName,
                    Arguments = tc.FunctionArguments,
                    ThoughtSignature = tc.ThoughtSignature
                };

                var agentCtx = functionCallContext as AgentFunctionCallContext;
                if (agentCtx != null)
                {
                    // The approved entry itself becomes CurrentToolCall while the function runs,
                    // so its fields, such as ApprovalBy, are reachable through the context.
                    agentCtx.CurrentToolCall = tc;
                }

                var toolExecutionStartedAt = DateTime.UtcNow;
                // AgentId comes from the context's agent, since this method takes no agentId
                // argument; it is null for a non-agent context.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentContext?.Agent?.Id,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = tc.MessageId,
                    ToolCallId = tc.ToolCallId,
                    EventType = "tool-call",
                    Stage = "execution-resumed",
                    Status = "running",
                    Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                    Summary = $"Resuming approved tool call: {tc.FunctionName}",
                });

                var result = await functions.ExecuteFunction(functionCall, tc.ToolCallId, true, functionCallContext);
                // A null return becomes an error result, as in the batch path.
                if (result == null)
                {
                    result = new ToolCallResult { Error = "Function returned null result" };
                }

                var agentCtx2 = functionCallContext as AgentFunctionCallContext;
                if (agentCtx2 != null)
                {
                    agentCtx2.CurrentToolCall = null;
                }

                // The stored result uses the same Json-then-Message fallback as the batch path; if
                // this write throws, the catch below rewrites the entry with the exception message
                // as its error.
                await _agentRepository.UpdateToolCallAsync(
                    tc.MessageId,
                    tc.ToolCallId,
                    result.Json ?? (result.Message != null ? JsonConvert.SerializeObject(new MessageResult { Message = result.Message }) : null),
                    result.Error,
                    isCompleted: true
                );

                // The duration is measured after the repository write, so it covers both the
                // function and that update.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentContext?.Agent?.Id,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = tc.MessageId,
                    ToolCallId = tc.ToolCallId,
                    EventType = "tool-call",
                    Stage = result.Error == null ? "execution-completed" : "execution-failed",
                    Status = result.Error == null ? "completed" : "error",
                    Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                    Summary = result.Error == null
                        ? $"Approved tool call completed: {tc.FunctionName}"
                        : $"Approved tool call failed: {tc.FunctionName}",
                    Result = result.Error == null ? (result.Json ?? result.Message) : null,
                    DurationMs = (int)Math.Max(0, (DateTime.UtcNow - toolExecutionStartedAt).TotalMilliseconds),
                    Success = result.Error == null,
                    Error = result.Error
                });

                // Notify frontend that this previously-paused tool call has now been processed
                if (callback != null)
                {
                    // No AssistantMessageIndex is sent, as this path has no response message, and
                    // the raw function name doubles as DisplayName.
                    await callback(new EditorAiResponse
                    {
                        State = "thinking", // short heartbeat-style status
                        ToolResult = new ToolResultInfo
                        {
                            ToolCallId = tc.ToolCallId,
                            MessageId = tc.MessageId,
                            Result = result.Error == null ? (result.Json ?? JsonConvert.SerializeObject(new MessageResult { Message = result.Message })) : null,
                            RichContent = Ixrovik.Ai.ToolResultContentSerializer.Serialize(result.ModelContent),
                            Error = result.Error,
                            FunctionArguments = tc.FunctionArguments,
                            DisplayName = tc.FunctionName,
                            FunctionName = tc.FunctionName,
                            AssistantMessageIndex = null
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Recording the failure is best effort: a second exception from the repository is
                // swallowed so the failed event is still logged and the remaining calls still run.
                try
                {
                    await _agentRepository.UpdateToolCallAsync(
                        tc.MessageId,
                        tc.ToolCallId,
                        result: null,
                        error: ex.Message,
                        isCompleted: true);
                }
                catch
                {
                    // If persisting the failure fails, we still continue processing other approved calls.
                }

                // The failed event carries the raw exception message and no duration.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentContext?.Agent?.Id,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = tc.MessageId,
                    ToolCallId = tc.ToolCallId,
                    EventType = "tool-call",
                    Stage = "execution-failed",
                    Status = "error",
                    Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                    Summary = $"Approved tool call failed: {tc.FunctionName}",
                    Success = false,
                    Error = ex.Message
                });
            }
        }
    }
    }
}
