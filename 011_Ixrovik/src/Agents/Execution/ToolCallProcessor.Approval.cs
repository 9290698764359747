/*
 * Resumes tool calls that were persisted earlier and later approved by someone.
 * ValidatePersistedToolCallsForResumeAsync filters the persisted snapshot first: a call that fails
 * validation is terminalized in the repository, marked completed on the in-memory object, logged
 * and reported through the callback, and only the calls that pass come back.
 * ExecuteApprovedToolCallsAsync runs that filtered list one call at a time. It refuses to replay
 * calls that started without a result, hands calls whose approval binding no longer holds back to
 * a person, and otherwise takes an execution claim whose id is stamped on the terminal write.
 * While each call runs, the AgentFunctionCallContext's CurrentToolCall slot points at it, and it
 * is cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution
{
    public partial class ToolCallProcessor
    {
        /// <summary>
        /// Checks persisted tool calls before dispatch. Calls that fail validation are finished here
        /// as failures and kept out of the returned set.
        /// </summary>
        public async Task<IReadOnlyList<AgentToolCall>> ValidatePersistedToolCallsForResumeAsync(
            IEnumerable<AgentToolCall> pendingToolCalls,
            FunctionCallContext functionCallContext,
            Func<EditorAiResponse, Task>? callback = null)
        {
            // The result list starts empty, so a null input yields an empty list rather than null
            // and callers can iterate it without a check.
            var validCalls = new List<AgentToolCall>();
            if (pendingToolCalls == null)
            {
                return validCalls;
            }

            foreach (var toolCall in pendingToolCalls)
            {
                // Null entries and calls already marked completed are dropped without any
                // repository write, log event or callback, and they are not returned.
                if (toolCall == null || toolCall.IsCompleted)
                {
                    continue;
                }

                // Validation sees only the persisted function name and argument text, not the
                // context or the agent.
                var validationResult = PersistedToolCallResumeValidation.Validate(toolCall.FunctionName, toolCall.FunctionArguments);
                if (validationResult.IsValid)
                {
                    validCalls.Add(toolCall);
                    continue;
                }

                // One timestamp serves as the repository's completion time and as both the start
                // and the completion on the in-memory call, so a rejected call shows a zero-length
                // execution.
                var completedAt = DateTime.UtcNow;
                // The terminal write is conditional and reports false when the row could not be
                // moved to its terminal state. The source tag passed here is the same text set as
                // ExecutionSource on the object below, so the row and the snapshot name the same
                // origin.
                var finished = await _agentRepository.TryTerminalizePendingToolCallAsync(
                    toolCall.MessageId,
                    toolCall.ToolCallId,
                    toolCall.FunctionName,
                    toolCall.FunctionArguments,
                    validationResult.Error,
                    completedAt,
                    "persisted-resume-validation");
                if (!finished)
                {
                    // The row changed or completed elsewhere; the stale snapshot must not be dispatched.
                    throw new InvalidOperationException(
                        $"Failed to terminalize invalid persisted tool call '{toolCall.ToolCallId}' because the persisted row changed, completed, or could not be updated. The stale snapshot was not dispatched.");
                }

                // The in-memory snapshot changes only after the repository accepted the write, so
                // object and row agree; ResponseTimeMs and ResultBytes are zero because nothing
                // ran.
                toolCall.FunctionError = validationResult.Error;
                toolCall.IsCompleted = true;
                toolCall.ResponseTimeMs = 0;
                toolCall.ExecutionStartedAt = completedAt;
                toolCall.ExecutionCompletedAt = completedAt;
                toolCall.ExecutionSource = "persisted-resume-validation";
                toolCall.ResultBytes = 0;

                // The context may not be an agent context; every id in the log event then becomes
                // null through the null-conditional chain instead of throwing.
                var agentContext = functionCallContext as AgentFunctionCallContext;
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentContext?.Agent?.Id,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = toolCall.MessageId,
                    ToolCallId = toolCall.ToolCallId,
                    EventType = "tool-call",
                    Stage = "persisted-resume-validation-rejected",
                    Status = "error",
                    Source = "ToolCallProcessor.ValidatePersistedToolCallsForResumeAsync",
                    Summary = $"Rejected invalid persisted tool call before dispatch: {toolCall.FunctionName}",
                    Success = false,
                    Error = validationResult.Error,
                });

                // The rejection reaches the listener as a 'thinking' update shaped like a finished
                // call with an error, so it is shown like any other failed result.
                if (callback != null)
                {
                    await callback(new EditorAiResponse
                    {
                        State = "thinking",
                        ToolResult = new ToolResultInfo
                        {
                            ToolCallId = toolCall.ToolCallId,
                            MessageId = toolCall.MessageId,
                            Error = validationResult.Error,
                            FunctionArguments = toolCall.FunctionArguments,
                            DisplayName = toolCall.FunctionName,
                            FunctionName = toolCall.FunctionName,
                            ResponseTimeMs = 0,
                        },
                    });
                }
            }

            // Only calls that passed validation are returned, in their input order.
            return validCalls;
        }

        /// <summary>
        /// Resumes approved tool calls: refuses replays of calls that started without a result,
        /// returns calls whose approval no longer holds to a person, and runs the rest under their claim.
        /// </summary>
        public async Task ExecuteApprovedToolCallsAsync(
            IEnumerable<AgentToolCall> approvedToolCalls,
            EditFunctions functions,
            FunctionCallContext functionCallContext,
            Func<EditorAiResponse, Task>? callback = null)
        {
            // A null list returns at once: no validation, no log and no callback.
            if (approvedToolCalls == null)
            {
                return;
            }

            // Validation runs over the whole list before any call executes, so invalid calls are
            // terminalized first. If a terminal write is refused, the exception leaves this method
            // and no call in the batch runs.
            approvedToolCalls = await ValidatePersistedToolCallsForResumeAsync(approvedToolCalls, functionCallContext, callback);

            foreach (var approvedToolCall in approvedToolCalls)
            {
                // Null when the context is not an agent context; the log fields and the agent id
                // given to the repository tolerate that.
                var approvedContext = functionCallContext as AgentFunctionCallContext;
                // An execution that began and never finished is not replayed: repeating it could
                // repeat a non-idempotent side effect.
                if (ToolCallReplayGuard.StartedWithoutResult(approvedToolCall.IsCompleted, approvedToolCall.ExecutionStartedAt))
                {
                    // A refused replay only gets a log event; the row keeps its state and nothing
                    // goes to the callback.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = approvedContext?.Agent?.Id,
                        RunId = approvedContext?.RunId,
                        SessionId = approvedContext?.Session?.SessionId,
                        UserId = approvedContext?.Agent?.UserId,
                        ParentAgentId = approvedContext?.Agent?.ParentAgentId,
                        MessageId = approvedToolCall.MessageId,
                        ToolCallId = approvedToolCall.ToolCallId,
                        EventType = "tool-call",
                        Stage = "replay-refused",
                        Status = "skipped",
                        Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                        Summary = $"Not replayed: {approvedToolCall.FunctionName} started at {approvedToolCall.ExecutionStartedAt:o} and has no result"
                    });
                    continue;
                }

                // Both values are set inside the try. A failure in either the binding check or the
                // claim skips the call with a trace warning only, leaving its row as it was.
                string? unresolved;
                Guid? approvedClaimId;
                try
                {
                    // ValidateAsync yields null when the approval still binds and otherwise a
                    // reason text, which is later put into the log summary.
                    unresolved = await AutoApprovalBindingCheck.ValidateAsync(
                        approvedToolCall, functions as AgentFunctions, approvedContext, _agentRepository);
                    // Only after the check passes: claiming first would strand a call the check then refuses.
                    approvedClaimId = unresolved == null
                        ? await AutoResumeClaim.TryClaimAsync(_agentRepository, approvedContext, approvedToolCall)
                        : null;
                }
                catch (Exception ex)
                {
                    GetTraceLog().Warn(
                        $"Not resuming approved tool call {approvedToolCall.ToolCallId} ({approvedToolCall.FunctionName}): its approval could not be checked: {ex.Message}");
                    continue;
                }

                // A reason returns the approval to a person. The repository receives Guid.Empty as
                // the agent id when the context carries no agent.
                if (unresolved != null)
                {
                    await _agentRepository.ReturnApprovalToHumanAsync(
                        approvedContext?.Agent?.Id ?? Guid.Empty,
                        approvedToolCall.MessageId,
                        approvedToolCall.ToolCallId);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = approvedContext?.Agent?.Id,
                        RunId = approvedContext?.RunId,
                        SessionId = approvedContext?.Session?.SessionId,
                        UserId = approvedContext?.Agent?.UserId,
                        ParentAgentId = approvedContext?.Agent?.ParentAgentId,
                        MessageId = approvedToolCall.MessageId,
                        ToolCallId = approvedToolCall.ToolCallId,
                        EventType = "tool-call",
                        Stage = "approval-returned",
                        Status = "waiting",
                        Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                        Summary = $"Approval returned to a person: {approvedToolCall.FunctionName}. {unresolved}"
                    });
                    continue;
                }

                // Only Guid.Empty is treated as a refused claim here; such a call is skipped with
                // a warning and not written.
                if (approvedClaimId == Guid.Empty)
                {
                    GetTraceLog().Warn(
                        $"Not resuming approved tool call {approvedToolCall.ToolCallId} ({approvedToolCall.FunctionName}): its execution claim was refused.");
                    continue;
                }

                // The wall-clock start goes to the row and the stopwatch gives the duration.
                // ElapsedMilliseconds is a long, so it is clamped to int.MaxValue before the cast.
                var executionStartedAt = DateTime.UtcNow;
                var toolClock = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // The call is rebuilt from persisted fields, thought signature included, so
                    // the function sees what the model originally issued.
                    var calledFunction = new FunctionCall
                    {
                        Name = approvedToolCall.FunctionName,
                        Arguments = approvedToolCall.FunctionArguments,
                        ThoughtSignature = approvedToolCall.ThoughtSignature
                    };

                    // Provide tool-call context (e.g. toolCallId used by web_search for notifications).
                    if (functionCallContext is AgentFunctionCallContext toolCallContext)
                    {
                        // The persisted call object itself becomes the current call, so anything
                        // the function records on CurrentToolCall lands on it; the finally block
                        // clears the slot after each call.
                        toolCallContext.CurrentToolCall = approvedToolCall;
                    }

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = approvedContext?.Agent?.Id,
                        RunId = approvedContext?.RunId,
                        SessionId = approvedContext?.Session?.SessionId,
                        UserId = approvedContext?.Agent?.UserId,
                        ParentAgentId = approvedContext?.Agent?.ParentAgentId,
                        MessageId = approvedToolCall.MessageId,
                        ToolCallId = approvedToolCall.ToolCallId,
                        EventType = "tool-call",
                        Stage = "execution-resumed",
                        Status = "running",
                        Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                        Summary = $"Resuming approved tool call: {approvedToolCall.FunctionName}"
                    });

                    // A null return becomes an error result, so serialization, the row write and
                    // the log below always have an object to read.
                    var result = await functions.ExecuteFunction(calledFunction, approvedToolCall.ToolCallId, true, functionCallContext)
                        ?? new ToolCallResult { Error = "Function returned null result" };
                    // The result is serialized once and reused for the row, the UTF-8 byte count
                    // (zero when the text is null), the log and the callback. Rich content is
                    // stored separately, and only when it is not blank.
                    var serializedResult = ToolCallResultSerializer.Serialize(result);
                    var serializedRichContent = ToolResultContentSerializer.Serialize(result.ModelContent);

                    // Persist the result under the claim taken for this call.
                    await _agentRepository.UpdateToolCallAsync(
                        approvedToolCall.MessageId,
                        approvedToolCall.ToolCallId,
                        serializedResult,
                        result.Error,
                        true,
                        responseTimeMs: (int)Math.Min(int.MaxValue, toolClock.ElapsedMilliseconds),
                        executionStartedAt: executionStartedAt,
                        executionCompletedAt: DateTime.UtcNow,
                        executionSource: "approval-resume",
                        resultBytes: Encoding.UTF8.GetByteCount(serializedResult ?? ""),
                        executionClaimId: approvedClaimId);
                    if (!string.IsNullOrWhiteSpace(serializedRichContent))
                    {
                        await _agentRepository.SaveToolCallRichContentAsync(
                            approvedToolCall.MessageId,
                            approvedToolCall.ToolCallId,
                            serializedRichContent);
                    }

                    // Stage, status and success all hinge on result.Error being null; the
                    // serialized result is logged only on success.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = approvedContext?.Agent?.Id,
                        RunId = approvedContext?.RunId,
                        SessionId = approvedContext?.Session?.SessionId,
                        UserId = approvedContext?.Agent?.UserId,
                        ParentAgentId = approvedContext?.Agent?.ParentAgentId,
                        MessageId = approvedToolCall.MessageId,
                        ToolCallId = approvedToolCall.ToolCallId,
                        EventType = "tool-call",
                        Stage = result.Error == null ? "execution-completed" : "execution-failed",
                        Status = result.Error == null ? "completed" : "error",
                        Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                        Summary = result.Error == null
                            ? $"Approved tool call completed: {approvedToolCall.FunctionName}"
                            : $"Approved tool call failed: {approvedToolCall.FunctionName}",
                        Result = result.Error == null ? serializedResult : null,
                        DurationMs = (int)Math.Min(int.MaxValue, toolClock.ElapsedMilliseconds),
                        Success = result.Error == null,
                        Error = result.Error
                    });

                    // Notify the callback of the result.
                    if (callback != null)
                    {
                        // The listener gets the result only on success and the error otherwise,
                        // with the same clamped duration as the row.
                        var toolCompleteInfo = new EditorAiResponse
                        {
                            State = "thinking",
                            ToolResult = new ToolResultInfo
                            {
                                ToolCallId = approvedToolCall.ToolCallId,
                                MessageId = approvedToolCall.MessageId,
                                Result = result.Error == null ? serializedResult : null,
                                RichContent = serializedRichContent,
                                Error = result.Error,
                                FunctionArguments = approvedToolCall.FunctionArguments,
                                DisplayName = approvedToolCall.FunctionName ?? calledFunction.Name,
                                FunctionName = approvedToolCall.FunctionName ?? calledFunction.Name,
                                ResponseTimeMs = (int)Math.Min(int.MaxValue, toolClock.ElapsedMilliseconds)
                            }
                        };
                        await callback(toolCompleteInfo);
                    }
                }
                catch (Exception ex)
                {
                    // The failure write carries the same claim id a success would. If the write
                    // itself throws, the exception is dropped and the failure event below is still
                    // logged.
                    try
                    {
                        // Record the failure under the same claim as the success write.
                        await _agentRepository.UpdateToolCallAsync(
                            approvedToolCall.MessageId,
                            approvedToolCall.ToolCallId,
                            null,
                            ex.Message,
                            true,
                            responseTimeMs: (int)Math.Min(int.MaxValue, toolClock.ElapsedMilliseconds),
                            executionStartedAt: executionStartedAt,
                            executionCompletedAt: DateTime.UtcNow,
                            executionSource: "approval-resume",
                            resultBytes: 0,
                            executionClaimId: approvedClaimId);
                    }
                    catch
                    {
                    }

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = approvedContext?.Agent?.Id,
                        RunId = approvedContext?.RunId,
                        SessionId = approvedContext?.Session?.SessionId,
                        UserId = approvedContext?.Agent?.UserId,
                        ParentAgentId = approvedContext?.Agent?.ParentAgentId,
                        MessageId = approvedToolCall.MessageId,
                        ToolCallId = approvedToolCall.ToolCallId,
                        EventType = "tool-call",
                        Stage = "execution-failed",
                        Status = "error",
                        Source = "ToolCallProcessor.ExecuteApprovedToolCallsAsync",
                        Summary = $"Approved tool call failed: {approvedToolCall.FunctionName}",
                        Success = false,
                        Error = ex.Message
                    });
                }
                finally
                {
                    // The slot is cleared after success or failure, so the next call in the loop
                    // does not see this call's object.
                    if (functionCallContext is AgentFunctionCallContext cleanupContext)
                    {
                        cleanupContext.CurrentToolCall = null;
                    }
                }
            }
        }
    }
}
