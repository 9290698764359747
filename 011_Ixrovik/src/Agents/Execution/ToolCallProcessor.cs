/*
 * Processes the tool calls of one model response. ProcessToolCallsAsync persists every discovered
 * call, then either hands the batch to the auto-mode pipeline or makes two passes: one classifies
 * each call as execute, reject or block, and the other logs discovery and then rejects, runs or
 * holds each call in order. All passes write into a BatchRun that carries the shared message
 * lists, counters, blocked calls and per-call claim ids. When any call is blocked,
 * ParkBlockedCallsAsync puts the agent into the waiting state once for the whole batch; otherwise
 * a finished-batch event closes it. In auto mode, AutoBatchCoordinator drives the calls through
 * AutoBatchHost, which reuses RunCallAsync, CompleteWithoutRunningAsync and the same parking path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Agents.Notifications;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Handles the processing of tool calls: descriptions, execution, approval classification,
    /// and message construction.
    /// </summary>
    public partial class ToolCallProcessor : IToolCallProcessor
    {
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentNotificationService _notificationService;
        /// <summary>
        /// Holds approval decisions per agent and call id while a batch is in flight. The processor
        /// reads them during classification and clears a call's entry once that call is rejected,
        /// blocked or recorded.
        /// </summary>
        private readonly IInMemoryApprovalService _inMemoryApprovalService;

        public ToolCallProcessor(
            IAgentRepository agentRepository,
            IAgentNotificationService notificationService,
            IInMemoryApprovalService inMemoryApprovalService)
        {
            // All three dependencies are required; a null one throws at construction instead of at
            // first use.
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _inMemoryApprovalService = inMemoryApprovalService ?? throw new ArgumentNullException(nameof(inMemoryApprovalService));
        }

        /// <summary>
        /// One pre-dispatch classification of an incoming call, computed once and read by both the
        /// parking pass and the execute pass.
        /// </summary>
        private sealed class PreclassifiedToolCall
        {
            /// <summary>
            /// True when a streamed result for the same message and payload is reused instead of
            /// running the tool again.
            /// </summary>
            public bool AlreadyExecuted { get; set; }

            public ApprovalInfo? ApprovalInfo { get; set; }

            public InMemoryApproval? InMemoryApproval { get; set; }

            public bool HasInMemoryDecision { get; set; }

            /// <summary>
            /// Can be rewritten to Block after the call ran, when the tool itself asks for
            /// approval.
            /// </summary>
            public ToolCallBatchDecision Decision { get; set; }

            /// <summary>
            /// Set only in that post-run case; parking then prefers its name, arguments and
            /// approval over the call's own.
            /// </summary>
            public ToolApprovalRequest? NestedApproval { get; set; }

            /// <summary>
            /// The context's record of the call, kept so parking can read its display name.
            /// </summary>
            public ExtendedToolCall? ExistingToolCall { get; set; }
        }

        /// <summary>
        /// Resolved from the service locator on every use; GetRequiredService throws when no trace
        /// log is registered.
        /// </summary>
        private static ITraceLog GetTraceLog() =>
            ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();

        private static IAgentPersistentLogService? GetPersistentLogService() =>
            ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();

        /// <summary>
        /// Persistent logging is optional. With no provider or no service the event is dropped and
        /// a completed task is returned, so callers can always await it.
        /// </summary>
        private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent) =>
            GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;

        /// <summary>
        /// Ordinal match on function name and argument text. A null on either side counts as
        /// different, so a missing record never matches.
        /// </summary>
        private static bool IsSameToolCallPayload(ExtendedToolCall? existingToolCall, ToolCall? incomingToolCall)
        {
            if (existingToolCall == null || incomingToolCall == null)
            {
                return false;
            }

            return string.Equals(existingToolCall.Function?.Name, incomingToolCall.Function?.Name, StringComparison.Ordinal) &&
                   string.Equals(existingToolCall.Function?.Arguments, incomingToolCall.Function?.Arguments, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reuses an existing record for a new payload. It adopts the incoming function, index and
        /// type and wipes the result, error, image cost, model content, approval flag, captured
        /// argument length and loop-guard flag. AssistantMessageIndex is left for the caller to
        /// set.
        /// </summary>
        private static void ResetReusedToolCall(ExtendedToolCall? existingToolCall, ToolCall incomingToolCall)
        {
            if (existingToolCall == null || incomingToolCall == null)
            {
                return;
            }

            existingToolCall.Function = incomingToolCall.Function;
            existingToolCall.Index = incomingToolCall.Index;
            existingToolCall.Type = incomingToolCall.Type;
            existingToolCall.IsCompleted = false;
            existingToolCall.Result = null;
            existingToolCall.Error = null;
            existingToolCall.ImageCost = 0m;
            existingToolCall.ModelContent = null;
            existingToolCall.RequiresApproval = false;
            existingToolCall.LastExecutedArgsLength = 0;
            existingToolCall.BlockedByLoopGuard = false;
        }

        /// <summary>
        /// Both sides become null when their object is null, and two nulls compare equal.
        /// </summary>
        private static bool IsSameAssistantMessage(ExtendedToolCall? existingToolCall, ChatMessage responseMessage)
        {
            return existingToolCall?.AssistantMessageIndex == responseMessage?.Id;
        }

        /// <summary>
        /// A non-empty result or error string counts as captured; empty strings count as nothing
        /// captured.
        /// </summary>
        private static bool HasCapturedToolResult(ExtendedToolCall? toolCall)
        {
            return toolCall != null &&
                   (!string.IsNullOrEmpty(toolCall.Result) || !string.IsNullOrEmpty(toolCall.Error));
        }

        /// <summary>
        /// A streamed result is reused only when something was captured, it belongs to this
        /// response message, and name and arguments are unchanged. Example: same id and message,
        /// but arguments changed from {"a":1} to {"a":2} → not reusable, so the call runs again.
        /// </summary>
        private static bool CanReuseCapturedStreamingResult(ExtendedToolCall? existingToolCall, ToolCall incomingToolCall, ChatMessage responseMessage)
        {
            return HasCapturedToolResult(existingToolCall) &&
                   IsSameAssistantMessage(existingToolCall, responseMessage) &&
                   IsSameToolCallPayload(existingToolCall, incomingToolCall);
        }

        /// <summary>
        /// Returns true when the batch was parked for approval and false when it finished. It
        /// changes allMessages, newMessages, longRunningTasks and the context's ToolCalls in place.
        /// </summary>
        public async Task<bool> ProcessToolCallsAsync(
            Guid agentId,
            List<ToolCall> toolCalls,
            List<ChatMessage> allMessages,
            List<ChatMessage> newMessages,
            ChatMessage responseMessage,
            EditFunctions functions,
            FunctionCallContext functionCallContext,
            Func<EditorAiResponse, Task>? callback,
            List<Task> longRunningTasks,
            CostTracker? costTracker,
            Guid? persistedMessageId = null,
            string? userId = null)
        {
            // A copy is taken, so a null list becomes empty and the caller's list is never
            // modified.
            toolCalls = (toolCalls ?? new List<ToolCall>()).ToList();

            var run = new BatchRun
            {
                AgentId = agentId,
                AllMessages = allMessages,
                NewMessages = newMessages,
                ResponseMessage = responseMessage,
                Functions = functions,
                FunctionCallContext = functionCallContext,
                Callback = callback,
                LongRunningTasks = longRunningTasks,
                CostTracker = costTracker,
                PersistedMessageId = persistedMessageId,
                UserId = userId,
                DiscoveredCount = toolCalls.Count,
            };
            // Null when the context is not an agent context; the approval policy then receives a
            // null mode.
            var runMode = (functionCallContext as AgentFunctionCallContext)?.Mode;

            // Record every discovered call before any of them can run.
            if (run.PersistsResults)
            {
                // Ordinals follow list order. A blank function name is stored as
                // 'unknown-function', and PersistedToolCallCount counts each row written. Without
                // a persisted message id and a user id, no row is written.
                for (var ordinal = 0; ordinal < toolCalls.Count; ordinal++)
                {
                    var call = toolCalls[ordinal];
                    await _agentRepository.AddToolCallToMessageAsync(
                        persistedMessageId!.Value,
                        new AgentToolCall
                        {
                            ToolCallId = call.Id,
                            FunctionName = string.IsNullOrWhiteSpace(call.Function?.Name) ? "unknown-function" : call.Function!.Name!,
                            FunctionArguments = call.Function?.Arguments,
                            FunctionResult = null,
                            FunctionError = null,
                            ThoughtSignature = call.Function?.ThoughtSignature,
                            IsCompleted = false,
                            CallOrdinal = ordinal,
                        });
                    run.PersistedToolCallCount++;
                }
            }

            // Auto mode handles the batch as its own pipeline.
            if (run.AgentContext?.IsAutoMode == true && functions is AgentFunctions autoFunctions)
            {
                // Auto mode needs both the auto flag and AgentFunctions. With the flag but other
                // functions, the batch takes the two-pass path below.
                return await ProcessAutoBatchAsync(run, toolCalls, autoFunctions);
            }

            // Keyed by call id with ordinal comparison. A duplicate id in the batch overwrites the
            // earlier entry, so both iterations for that id read the last classification.
            var preclassifiedCalls = new Dictionary<string, PreclassifiedToolCall>(StringComparer.Ordinal);
            foreach (var toolCall in toolCalls)
            {
                // Every call is classified before any call runs, so no decision sees the effects
                // of an earlier call in the same batch.
                var preclassifiedToolCall = GetOrAddContextToolCall(run, toolCall);

                var alreadyExecuted = CanReuseCapturedStreamingResult(preclassifiedToolCall, toolCall, responseMessage);
                ApprovalInfo? approvalInfo = null;
                if (!alreadyExecuted && functionCallContext is AgentFunctionCallContext ctx && functions is AgentFunctions agentFunctions)
                {
                    // Approval info is requested only for calls that will not be reused and only
                    // when both context and functions are agent types; otherwise it stays null.
                    approvalInfo = agentFunctions.GetApprovalInfo(toolCall.Function, ctx, isComplete: true);
                }

                // The autonomous-mode requirement is read by tool name even for reused calls; the
                // reuse flag in the next step overrides it.
                var requiresApprovalInAutonomousMode = functions is AgentFunctions autonomousFunctions &&
                    autonomousFunctions.RequiresApprovalInAutonomousMode(toolCall.Function?.Name);
                var requiresApproval = !alreadyExecuted &&
                    AgentApprovalPolicy.RequiresApproval(runMode, approvalInfo?.Status, requiresApprovalInAutonomousMode);
                InMemoryApproval? inMemoryApprovalForCall = null;
                // The in-memory decision is looked up only for calls that need approval; otherwise
                // the out value stays null.
                var hasInMemoryDecision = requiresApproval &&
                    _inMemoryApprovalService.TryGetInMemoryApproval(agentId, toolCall.Id, out inMemoryApprovalForCall);
                // Classify turns the four flags into a single decision. The reject branch below
                // reads the stored approval's reason, so it relies on Reject coming only together
                // with an in-memory decision.
                var decision = ToolCallBatchPlanner.Classify(new ToolCallBatchCandidate
                {
                    AlreadyExecuted = alreadyExecuted,
                    ApprovalRequired = requiresApproval,
                    HasInMemoryDecision = hasInMemoryDecision,
                    InMemoryApproved = inMemoryApprovalForCall?.IsApproved ?? false,
                });
                // The record's approval flag is set here for the classification and set again from
                // the same decision in the second pass.
                preclassifiedToolCall.RequiresApproval = decision == ToolCallBatchDecision.Block;
                preclassifiedCalls[toolCall.Id] = new PreclassifiedToolCall
                {
                    AlreadyExecuted = alreadyExecuted,
                    ApprovalInfo = approvalInfo,
                    InMemoryApproval = inMemoryApprovalForCall,
                    HasInMemoryDecision = hasInMemoryDecision,
                    Decision = decision,
                    ExistingToolCall = preclassifiedToolCall,
                };
            }

            // Second pass, in batch order: each call's discovery is logged, then it is rejected,
            // run, or set aside. A blocked call does not stop later calls from running.
            foreach (var toolCall in toolCalls)
            {
                var existingToolcall = GetOrAddContextToolCall(run, toolCall);
                // The lookup returns the same record the first pass stored, because id, message
                // and payload are unchanged since then.
                await DescribeAndLogDiscoveredAsync(run, toolCall, existingToolcall);

                var classified = preclassifiedCalls[toolCall.Id];
                var existingInMemoryApproval = classified.InMemoryApproval;
                var hasInMemoryDecision = classified.HasInMemoryDecision;
                var requiresApproval = classified.Decision == ToolCallBatchDecision.Block;
                existingToolcall.RequiresApproval = requiresApproval;

                // The model is told of the rejection through a tool message with the stored
                // reason, and the reason is recorded as the error. The in-memory entry is removed
                // so the decision is not applied again.
                if (classified.Decision == ToolCallBatchDecision.Reject)
                {
                    run.RejectedCount++;
                    await CompleteWithoutRunningAsync(
                        run,
                        toolCall,
                        existingToolcall,
                        modelMessage: $"Tool call rejected: {existingInMemoryApproval!.RejectedReason}",
                        recordedError: existingInMemoryApproval.RejectedReason,
                        stage: "approval-rejected",
                        status: "rejected",
                        summary: $"Tool call rejected: {toolCall.Function?.Name ?? "unknown-function"}");
                    _inMemoryApprovalService.ClearInMemoryApproval(agentId, toolCall.Id);
                    continue;
                }

                // If a stored in-memory approval exists and is approved, the call proceeds with the
                // approver recorded.
                if (hasInMemoryDecision &&
                    existingInMemoryApproval!.IsApproved &&
                    functionCallContext is AgentFunctionCallContext)
                {
                    // The approver is stamped on the existing current call, or on a new one that
                    // carries only this call's id. RunCallAsync keeps that object and only fills
                    // in a missing id.
                    if (functionCallContext is AgentFunctionCallContext inMemoryApprovalContext)
                    {
                        if (inMemoryApprovalContext.CurrentToolCall != null)
                        {
                            inMemoryApprovalContext.CurrentToolCall.ApprovalBy = existingInMemoryApproval.ApprovedBy;
                        }
                        else
                        {
                            inMemoryApprovalContext.CurrentToolCall = new AgentToolCall
                            {
                                ToolCallId = toolCall.Id,
                                ApprovalBy = existingInMemoryApproval.ApprovedBy,
                            };
                        }
                    }
                }
                else if (requiresApproval && functionCallContext is AgentFunctionCallContext)
                {
                    // Blocked calls are held with their classification for the parking pass;
                    // clearing the in-memory entry leaves no old decision behind for this call id.
                    run.ApprovalRequiredCount++;
                    _inMemoryApprovalService.ClearInMemoryApproval(agentId, toolCall.Id);
                    run.BlockedCalls.Add(new KeyValuePair<ToolCall, PreclassifiedToolCall>(toolCall, classified));
                    continue;
                }

                // A call that asks for approval while running adds itself to BlockedCalls inside
                // RunCallAsync, so the check below covers those calls too.
                await RunCallAsync(run, toolCall, existingToolcall, classified);
            }

            // Parking happens only after every other call in the batch was handled, and the method
            // then returns true.
            if (run.BlockedCalls.Count > 0)
            {
                return await ParkBlockedCallsAsync(run);
            }

            await LogBatchFinishedAsync(run);
            return false;
        }

        /// <summary>Finds the context's record of a call, adding it or resetting a stale one.</summary>
        private ExtendedToolCall GetOrAddContextToolCall(BatchRun run, ToolCall call)
        {
            // Lookup by call id in the context's list. A new call gets a fresh record tied to this
            // response message. A record from another message, or with another payload, is reset
            // and tied to this message. A matching record is returned unchanged, captured result
            // included.
            var toolCall = run.FunctionCallContext.ToolCalls.FirstOrDefault(item => item.Id == call.Id);
            if (toolCall == null)
            {
                toolCall = new ExtendedToolCall
                {
                    Id = call.Id,
                    Function = call.Function,
                    Index = call.Index,
                    Type = call.Type,
                    AssistantMessageIndex = run.ResponseMessage.Id,
                };
                run.FunctionCallContext.ToolCalls.Add(toolCall);
            }
            else if (!IsSameAssistantMessage(toolCall, run.ResponseMessage) || !IsSameToolCallPayload(toolCall, call))
            {
                ResetReusedToolCall(toolCall, call);
                toolCall.AssistantMessageIndex = run.ResponseMessage.Id;
            }

            return toolCall;
        }

        /// <summary>Sets the call's description and logs its discovery.</summary>
        private async Task DescribeAndLogDiscoveredAsync(BatchRun run, ToolCall call, ExtendedToolCall existingToolcall)
        {
            var agentContext = run.AgentContext;
            // The description is set on the context record before the discovery event is logged,
            // so later display names can use it.
            await run.Functions.SetToolCallDescription(existingToolcall, true, run.FunctionCallContext);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = run.AgentId,
                RunId = agentContext?.RunId,
                SessionId = agentContext?.Session?.SessionId,
                UserId = agentContext?.Agent?.UserId,
                ParentAgentId = agentContext?.Agent?.ParentAgentId,
                MessageId = run.PersistedMessageId,
                ToolCallId = call.Id,
                EventType = "tool-call",
                Stage = "discovered",
                Status = "pending",
                Source = "ToolCallProcessor.ProcessToolCallsAsync",
                Summary = $"Tool call discovered: {call.Function?.Name ?? "unknown-function"}",
                Payload = new
                {
                    toolName = call.Function?.Name,
                    arguments = call.Function?.Arguments,
                },
            });
        }

        /// <summary>Finishes a call without running it: a tool message for the model, the recorded error, the log event and the callback.</summary>
        private async Task CompleteWithoutRunningAsync(
            BatchRun run,
            ToolCall call,
            ExtendedToolCall existingToolcall,
            string modelMessage,
            string recordedError,
            string stage,
            string status,
            string summary)
        {
            var agentContext = run.AgentContext;
            // The message id is the current length of AllMessages, which is the index it takes
            // once appended; with 5 messages, the new one gets Id 5. The model sees the text
            // wrapped in a MessageResult, and Function must not be null here.
            var resultMessage = new ChatMessage
            {
                Id = run.AllMessages.Count,
                tool_call_id = call.Id,
                Role = "tool",
                Content = ToolCallResultSerializer.SerializeObject(new MessageResult { Message = modelMessage }),
                Name = call.Function!.Name
            };
            run.AllMessages.Add(resultMessage);
            run.NewMessages.Add(resultMessage);

            // The row is marked completed with the error and no result; no timings or claim id are
            // passed.
            if (run.PersistsResults)
            {
                await _agentRepository.UpdateToolCallAsync(
                    run.PersistedMessageId!.Value,
                    call.Id,
                    null,
                    recordedError,
                    true);
            }

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = run.AgentId,
                RunId = agentContext?.RunId,
                SessionId = agentContext?.Session?.SessionId,
                UserId = agentContext?.Agent?.UserId,
                ParentAgentId = agentContext?.Agent?.ParentAgentId,
                MessageId = run.PersistedMessageId,
                ToolCallId = call.Id,
                EventType = "tool-call",
                Stage = stage,
                Status = status,
                Source = "ToolCallProcessor.ProcessToolCallsAsync",
                Summary = summary,
                Success = false,
                Error = recordedError
            });

            if (run.Callback != null)
            {
                // AssistantMessageIndex ties the result to the response message for the listener.
                await run.Callback(new EditorAiResponse
                {
                    State = "thinking",
                    ToolResult = new ToolResultInfo
                    {
                        ToolCallId = call.Id,
                        MessageId = run.PersistedMessageId,
                        Result = null,
                        Error = recordedError,
                        FunctionArguments = call.Function?.Arguments,
                        DisplayName = existingToolcall?.DisplayName ?? call.Function?.Name,
                        FunctionName = call.Function?.Name,
                        AssistantMessageIndex = run.ResponseMessage.Id
                    }
                });
            }
        }

        /// <summary>Dispatches one call the batch plan allows to run.</summary>
        /// <returns><c>false</c> when the call blocked instead of completing and the batch must be parked.</returns>
        private async Task<bool> RunCallAsync(
            BatchRun run,
            ToolCall toolCall,
            ExtendedToolCall existingToolcall,
            PreclassifiedToolCall classified)
        {
            var agentId = run.AgentId;
            var agentContext = run.AgentContext;
            var functionCallContext = run.FunctionCallContext;
            var responseMessage = run.ResponseMessage;
            var persistedMessageId = run.PersistedMessageId;

            // Send callback with executingToolCalls state as a heartbeat showing which tool call is
            // being processed.
            if (run.Callback != null)
            {
                // The heartbeat goes out before either path, so a listener sees every call the
                // batch reaches, including reused ones.
                var executingToolCallInfo = new EditorAiResponse
                {
                    Messages = run.NewMessages,
                    State = "executingToolCalls",
                    AssistantMessageIndex = responseMessage.Id,
                    ToolCall = new ToolCallInfo
                    {
                        Id = toolCall.Id,
                        DisplayName = existingToolcall.DisplayName ?? toolCall.Function?.Name ?? "unknown-function",
                        Name = toolCall.Function?.Name ?? existingToolcall.DisplayName ?? "unknown-function",
                        Arguments = toolCall.Function?.Arguments ?? "{}",
                        AssistantMessageIndex = responseMessage.Id,
                        MessageId = persistedMessageId,
                        RequiresApproval = null // We don't know yet whether approval will be required
                    }
                };
                // Cost totals are attached only when a tracker exists.
                if (run.CostTracker != null)
                {
                    CostSnapshot.Apply(executingToolCallInfo, run.CostTracker);
                }

                await run.Callback(executingToolCallInfo);
            }

            // The record is fetched from the context again and reuse is decided anew here. The
            // classification's AlreadyExecuted flag does not choose the path.
            var existingToolCall = functionCallContext.ToolCalls.FirstOrDefault(
                x => x.Id == toolCall.Id);
            ToolCallResult result;
            if (existingToolCall != null && CanReuseCapturedStreamingResult(existingToolCall, toolCall, responseMessage))
            {
                // A reused record may hold a loop-guard refusal rather than a real result. The
                // event is then logged as a refusal with its error and success false, while the
                // recorded error still reaches the model.
                run.ReusedResultCount++;
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = persistedMessageId,
                    ToolCallId = toolCall.Id,
                    EventType = "tool-call",
                    Stage = existingToolCall.BlockedByLoopGuard ? "loop-guard-refused" : "execution-reused",
                    Status = existingToolCall.Error == null ? "completed" : "error",
                    Source = "ToolCallProcessor.ProcessToolCallsAsync",
                    Summary = existingToolCall.BlockedByLoopGuard
                        ? $"Refused by the repeated-turn loop guard, not executed: {toolCall.Function?.Name ?? "unknown-function"}"
                        : $"Reused previously captured tool result: {toolCall.Function?.Name ?? "unknown-function"}",
                    Success = !existingToolCall.BlockedByLoopGuard,
                    Error = existingToolCall.BlockedByLoopGuard ? existingToolCall.Error : null,
                    Payload = new
                    {
                        toolName = toolCall.Function?.Name,
                        hasResult = !string.IsNullOrEmpty(existingToolCall.Result),
                        hasError = !string.IsNullOrEmpty(existingToolCall.Error),
                        blockedByLoopGuard = existingToolCall.BlockedByLoopGuard,
                        capturedArgsLength = existingToolCall.LastExecutedArgsLength,
                        executionSource = existingToolCall.BlockedByLoopGuard ? null : "streaming-result",
                        messageId = persistedMessageId,
                        toolCallId = toolCall.Id,
                        startedAt = existingToolCall.ExecutionStartedAt,
                    },
                });
                // The result is rebuilt from the record, including image cost and model content,
                // so RecordResultAsync charges and reports it like a fresh run.
                result = new ToolCallResult
                {
                    Json = existingToolCall.Result,
                    Error = existingToolCall.Error,
                    ImageCost = existingToolCall.ImageCost,
                    ModelContent = existingToolCall.ModelContent
                };
            }
            else
            {
                // The stopwatch feeds only this log event's duration; the row's timings are read
                // later from the context record.
                run.ExecutedCount++;
                var toolClock = Stopwatch.StartNew();
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = persistedMessageId,
                    ToolCallId = toolCall.Id,
                    EventType = "tool-call",
                    Stage = "execution-started",
                    Status = "running",
                    Source = "ToolCallProcessor.ProcessToolCallsAsync",
                    Summary = $"Executing tool call: {toolCall.Function?.Name ?? "unknown-function"}"
                });

                // Provide tool-call context (e.g. toolCallId used by web_search for notifications).
                if (functionCallContext is AgentFunctionCallContext toolCallContext)
                {
                    // An existing current call, such as one carrying an in-memory approver, is
                    // kept; only a missing id is filled in.
                    if (toolCallContext.CurrentToolCall == null)
                    {
                        toolCallContext.CurrentToolCall = new AgentToolCall
                        {
                            ToolCallId = toolCall.Id
                        };
                    }
                    else if (string.IsNullOrEmpty(toolCallContext.CurrentToolCall.ToolCallId))
                    {
                        toolCallContext.CurrentToolCall.ToolCallId = toolCall.Id;
                    }
                }

                try
                {
                    // A throwing tool becomes an error result with the message prefixed, and a
                    // null return becomes an error too, so the model always gets a tool message.
                    result = await existingToolcall.MeasureExecutionAsync(
                        () => run.Functions.ExecuteFunction(toolCall.Function, toolCall.Id, true, functionCallContext),
                        source: "post-response") ?? new ToolCallResult { Error = "Function returned null result" };
                }
                catch (Exception ex)
                {
                    result = new ToolCallResult { Error = $"Unhandled error: {ex.Message}" };
                }
                finally
                {
                    // Clear tool-call context after execution
                    if (functionCallContext is AgentFunctionCallContext cleanupContext)
                    {
                        // Cleared in every case, so an approver stamped for this call does not
                        // carry over to the next one.
                        cleanupContext.CurrentToolCall = null;
                    }
                }

                // A result with ApprovalRequired means the tool wants a person before it finishes.
                // The call is marked Block with the nested request and queued for parking, and
                // nothing is recorded or sent to the model for it yet. Returning false lets
                // AutoBatchHost release its claim.
                if (result?.ApprovalRequired != null && functionCallContext is AgentFunctionCallContext postExecutionApprovalContext)
                {
                    run.ApprovalRequiredCount++;
                    existingToolcall.RequiresApproval = true;
                    _inMemoryApprovalService.ClearInMemoryApproval(agentId, toolCall.Id);
                    classified.Decision = ToolCallBatchDecision.Block;
                    classified.NestedApproval = result.ApprovalRequired;
                    // The nested approval is logged by the park pass.
                    run.BlockedCalls.Add(new KeyValuePair<ToolCall, PreclassifiedToolCall>(toolCall, classified));
                    return false;
                }

                // Serialized here only for the event; RecordResultAsync serializes the result
                // again for the message and the row.
                var serializedResult = ToolCallResultSerializer.Serialize(result);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = agentContext?.RunId,
                    SessionId = agentContext?.Session?.SessionId,
                    UserId = agentContext?.Agent?.UserId,
                    ParentAgentId = agentContext?.Agent?.ParentAgentId,
                    MessageId = persistedMessageId,
                    ToolCallId = toolCall.Id,
                    EventType = "tool-call",
                    Stage = result.Error == null ? "execution-completed" : "execution-failed",
                    Status = result.Error == null ? "completed" : "error",
                    Source = "ToolCallProcessor.ProcessToolCallsAsync",
                    Summary = result.Error == null
                        ? $"Tool call completed: {toolCall.Function?.Name ?? "unknown-function"}"
                        : $"Tool call failed: {toolCall.Function?.Name ?? "unknown-function"}",
                    Result = result.Error == null ? serializedResult : null,
                    DurationMs = (int)Math.Min(int.MaxValue, toolClock.ElapsedMilliseconds),
                    Success = result.Error == null,
                    Error = result.Error
                });
            }

            // Reused and executed results both go through the same recording step.
            await RecordResultAsync(run, toolCall, existingToolcall, result);
            return true;
        }

        /// <summary>
        /// Appends one call's tool-result message, records the completed call with its rich content
        /// and reports the result to the callback.
        /// </summary>
        private async Task RecordResultAsync(
            BatchRun run,
            ToolCall toolCall,
            ExtendedToolCall existingToolcall,
            ToolCallResult result)
        {
            var agentId = run.AgentId;
            var functionCallContext = run.FunctionCallContext;
            var persistedMessageId = run.PersistedMessageId;

            // Charge the image cost of this tool call to the run and the agent.
            if (result.ImageCost > 0m && run.CostTracker != null)
            {
                // The image cost is added to the run's tracker, counting one image per paying
                // call, and to the agent's stored total. A failed store write only warns, so the
                // result is still recorded.
                run.CostTracker.ImageCost += result.ImageCost;
                run.CostTracker.ImageCount += 1;
                run.CostTracker.TotalCost += result.ImageCost;

                try
                {
                    await _agentRepository.IncrementAgentImageCostAsync(agentId, result.ImageCost);
                }
                catch (Exception persistEx)
                {
                    GetTraceLog().Warn($"Failed to persist image cost for agent {agentId}: {persistEx.Message}");
                }
            }

            // The model gets the tool's structured content if there is any, else the serialized
            // result, and on failure just the error text. The message Id follows
            // AllMessages.Count, as for calls finished without running.
            var serializedResult = ToolCallResultSerializer.Serialize(result);
            var serializedRichContent = ToolResultContentSerializer.Serialize(result.ModelContent);
            var resultMessage = new ChatMessage
            {
                Id = run.AllMessages.Count,
                tool_call_id = toolCall.Id,
                Role = "tool",
                Content = (object)(result.Error == null ? (result.ModelContent ?? (object)serializedResult) : result.Error),
                Name = toolCall.Function!.Name
            };
            run.AllMessages.Add(resultMessage);
            run.NewMessages.Add(resultMessage);

            var existing = functionCallContext.ToolCalls.FirstOrDefault(
                x => x.Id == toolCall.Id);
            // The context record keeps the error, and the serialized result only on success. The
            // row write and the callback below read those values back from it.
            if (existing != null)
            {
                existing.Error = result.Error;
                existing.Result = result.Error == null ? serializedResult : null;
            }

            if (run.PersistsResults)
            {
                // Timings, source and byte count come from the context record and are null when
                // there is none. A claim id is stamped only when the auto host took one for this
                // call.
                await _agentRepository.UpdateToolCallAsync(
                    persistedMessageId!.Value,
                    toolCall.Id,
                    functionResult: existing?.Result,
                    functionError: existing?.Error,
                    isCompleted: true,
                    responseTimeMs: existing?.ResponseTimeMs,
                    executionStartedAt: existing?.ExecutionStartedAt,
                    executionCompletedAt: existing?.ExecutionCompletedAt,
                    executionSource: existing?.ExecutionSource,
                    resultBytes: existing?.ResultBytes,
                    executionClaimId: run.ClaimIds.TryGetValue(toolCall.Id, out var claimId) ? claimId : null);

                if (!string.IsNullOrWhiteSpace(serializedRichContent))
                {
                    await _agentRepository.SaveToolCallRichContentAsync(
                        persistedMessageId.Value,
                        toolCall.Id,
                        serializedRichContent);
                }
            }

            // The result is sent only on success, while rich content goes out either way.
            if (run.Callback != null)
            {
                var toolCompleteInfo = new EditorAiResponse
                {
                    State = "thinking",
                    ToolResult = new ToolResultInfo
                    {
                        ToolCallId = toolCall.Id,
                        MessageId = persistedMessageId,
                        Result = result.Error == null ? existing?.Result : null,
                        RichContent = serializedRichContent,
                        Error = result.Error,
                        FunctionArguments = toolCall.Function?.Arguments,
                        DisplayName = existingToolcall.DisplayName ?? toolCall.Function?.Name,
                        FunctionName = toolCall.Function?.Name,
                        AssistantMessageIndex = run.ResponseMessage.Id,
                        ResponseTimeMs = existing?.ResponseTimeMs
                    }
                };
                if (run.CostTracker != null)
                {
                    CostSnapshot.Apply(toolCompleteInfo, run.CostTracker);
                }

                await run.Callback(toolCompleteInfo);
            }

            // Long-running tasks started by the tool are handed to the caller's list rather than
            // awaited here.
            if (result.LongRunningTasks != null)
            {
                run.LongRunningTasks.AddRange(result.LongRunningTasks);
            }

            // The in-memory decision is cleared last, once the result is fully recorded.
            _inMemoryApprovalService.ClearInMemoryApproval(agentId, toolCall.Id);
        }

        /// <summary>
        /// Parks the whole batch once every ready call is handled: one "WaitingForApproval" status,
        /// one notification for the batch, the held cards, and the closing tool-call-batch event.
        /// </summary>
        private async Task<bool> ParkBlockedCallsAsync(BatchRun run)
        {
            var agentId = run.AgentId;
            var functionCallContext = run.FunctionCallContext;
            var persistedMessageId = run.PersistedMessageId;

            // Grouped by call id, keeping each id's last entry, so a call queued more than once
            // appears once with its latest classification. GroupBy keeps the order in which each
            // id first appeared.
            var pendingBlocks = run.BlockedCalls
                .GroupBy(p => p.Key.Id, StringComparer.Ordinal)
                .Select(group => group.Last())
                .ToList();

            // The agent status changes once per batch, whatever the number of blocked calls.
            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.WaitingForApproval);

            // One notification for the whole batch.
            if (!string.IsNullOrEmpty(run.UserId))
            {
                // The notification needs a user id; without one, only the status and the events
                // are written.
                await _notificationService.SendAgentStatusNotificationAsync(agentId, "WaitingForApproval", run.UserId);
            }

            foreach (var (toolCall, classified) in pendingBlocks)
            {
                // A nested request logs the nested function's name and the request itself as
                // payload; other calls log the tool's approval info.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = (functionCallContext as AgentFunctionCallContext)?.RunId,
                    SessionId = (functionCallContext as AgentFunctionCallContext)?.Session?.SessionId,
                    UserId = (functionCallContext as AgentFunctionCallContext)?.Agent?.UserId,
                    ParentAgentId = (functionCallContext as AgentFunctionCallContext)?.Agent?.ParentAgentId,
                    MessageId = persistedMessageId,
                    ToolCallId = toolCall.Id,
                    EventType = "tool-call",
                    Stage = "approval-required",
                    Status = "waiting",
                    Source = "ToolCallProcessor.ProcessToolCallsAsync",
                    Summary = classified.NestedApproval != null
                        ? $"Nested tool call requires approval: {classified.NestedApproval.FunctionName ?? toolCall.Function?.Name ?? "unknown-function"}"
                        : $"Tool call requires approval: {toolCall.Function?.Name ?? "unknown-function"}",
                    Payload = (object?)classified.NestedApproval ?? classified.ApprovalInfo
                });
            }

            // The closing event lists the batch counters and the ids still waiting.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = (functionCallContext as AgentFunctionCallContext)?.RunId,
                SessionId = (functionCallContext as AgentFunctionCallContext)?.Session?.SessionId,
                UserId = (functionCallContext as AgentFunctionCallContext)?.Agent?.UserId,
                ParentAgentId = (functionCallContext as AgentFunctionCallContext)?.Agent?.ParentAgentId,
                MessageId = persistedMessageId,
                EventType = "tool-call-batch",
                Stage = "processing-paused",
                Status = "waiting",
                Source = "ToolCallProcessor.ProcessToolCallsAsync",
                Summary = "Tool call batch parked while waiting for approval",
                Payload = new
                {
                    discoveredToolCalls = run.DiscoveredCount,
                    persistedToolCalls = run.PersistedToolCallCount,
                    approvalRequiredByToolClassification = run.ApprovalRequiredCount,
                    rejectedToolCalls = run.RejectedCount,
                    reusedCapturedResults = run.ReusedResultCount,
                    runResults = run.ExecutedCount,
                    longRunningTasksCreated = run.LongRunningTasks?.Count ?? 0,
                    waitingForApprovalToolCallIds = pendingBlocks.Select(p => p.Key.Id).ToList()
                }
            });

            // Let the callback know which calls wait for approval.
            if (run.Callback != null)
            {
                foreach (var (toolCall, classified) in pendingBlocks)
                {
                    // Card fields prefer the nested request, then the call or its context record,
                    // and finally 'unknown-function' or '{}'.
                    var nested = classified.NestedApproval;
                    var approvalCallback = new EditorAiResponse
                    {
                        Messages = run.NewMessages,
                        State = "toolApprovalsRequired",
                        AssistantMessageIndex = run.ResponseMessage.Id,
                        ToolCall = new ToolCallInfo
                        {
                            Id = toolCall.Id,
                            DisplayName = nested?.DisplayName ?? classified.ExistingToolCall?.DisplayName ?? toolCall.Function?.Name ?? "unknown-function",
                            Name = nested?.FunctionName ?? toolCall.Function?.Name ?? classified.ExistingToolCall?.DisplayName ?? "unknown-function",
                            Arguments = nested?.FunctionArguments ?? toolCall.Function?.Arguments ?? "{}",
                            AssistantMessageIndex = run.ResponseMessage.Id,
                            MessageId = persistedMessageId,
                            RequiresApproval = nested?.Approval ?? classified.ApprovalInfo,
                        }
                    };
                    if (run.CostTracker != null)
                    {
                        CostSnapshot.Apply(approvalCallback, run.CostTracker);
                    }

                    await run.Callback(approvalCallback);
                }
            }

            // True tells the caller that the batch is parked and waits for approval.
            return true;
        }

        /// <summary>The batch's closing event when it ends without parking.</summary>
        private async Task LogBatchFinishedAsync(BatchRun run)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = run.AgentId,
                RunId = run.AgentContext?.RunId,
                SessionId = run.AgentContext?.Session?.SessionId,
                UserId = run.AgentContext?.Agent?.UserId,
                ParentAgentId = run.AgentContext?.Agent?.ParentAgentId,
                MessageId = run.PersistedMessageId,
                EventType = "tool-call-batch",
                Stage = "processing-finished",
                Status = "completed",
                Source = "ToolCallProcessor.ProcessToolCallsAsync",
                Summary = "Tool call batch finished processing",
                Payload = new
                {
                    discoveredToolCalls = run.DiscoveredCount,
                    persistedToolCalls = run.PersistedToolCallCount,
                    approvalRequiredByToolClassification = run.ApprovalRequiredCount,
                    rejectedToolCalls = run.RejectedCount,
                    reusedCapturedResults = run.ReusedResultCount,
                    runResults = run.ExecutedCount,
                    longRunningTasksCreated = run.LongRunningTasks?.Count ?? 0
                }
            });
        }

        /// <summary>
        /// Classifies every call of an auto-mode batch, binds each classification to the agent's
        /// approval authority and hands the batch to the coordinator, which runs, reviews, refuses
        /// or parks the calls.
        /// </summary>
        private async Task<bool> ProcessAutoBatchAsync(BatchRun run, List<ToolCall> calls, AgentFunctions functions)
        {
            var context = run.AgentContext;
            // A new batch id ties this batch's classifications, bindings and live approvals
            // together. Without a persisted message, the message id falls back to 'assistant-'
            // plus the response message id.
            var batchId = Guid.NewGuid().ToString("N");
            var messageId = run.PersistedMessageId?.ToString() ?? $"assistant-{run.ResponseMessage?.Id}";
            var entries = new Dictionary<string, AutoBatchEntry>(StringComparer.Ordinal);
            var autoCalls = new List<AutoBatchCall>();
            AutoAuthoritySnapshot? authority = null;

            if (run.PersistsResults)
            {
                // Authority is read only when results persist. A failed read leaves it null, and
                // the checks below then send every non-refused call to a person.
                try
                {
                    authority = await _agentRepository.GetAuthoritySnapshotAsync(run.AgentId);
                }
                catch (Exception ex)
                {
                    GetTraceLog().Warn($"Could not read the approval authority of agent {run.AgentId}: {ex.Message}");
                }
            }

            foreach (var call in calls)
            {
                var toolCall = GetOrAddContextToolCall(run, call);
                await DescribeAndLogDiscoveredAsync(run, call, toolCall);

                // Calls with a captured streamed result skip classification, fingerprinting and
                // binding, and carry a null classification.
                var hasCapturedResult = CanReuseCapturedStreamingResult(toolCall, call, run.ResponseMessage);
                AutoCallClassification? classification = null;
                AutoActionIdentity? action = null;
                string? fingerprint = null;
                if (!hasCapturedResult)
                {
                    try
                    {
                        classification = await functions.ClassifyForAutoAsync(call.Function, context, true);
                        action = functions.DescribeAutoAction(call.Function, call.Id, context, messageId, batchId);
                        // A fingerprint failure downgrades only a Review or unset route to Human;
                        // other routes keep their value.
                        if (!AutoActionFingerprint.TryCompute(action, out fingerprint, out var fingerprintError) &&
                            (classification.Route == AutoCallRoute.Review || classification.Route == default))
                        {
                            classification.Route = AutoCallRoute.Human;
                            classification.Reason = "This call cannot be bound for automatic approval: " + fingerprintError;
                        }
                    }
                    catch (Exception ex)
                    {
                        GetTraceLog().Warn($"Auto classification of tool call {call.Id} ({call.Function?.Name}) failed: {ex.Message}");
                        // Any failure, whether from classification or from describing the action,
                        // sends the call to a person and drops its fingerprint; the action may
                        // stay null.
                        classification = new AutoCallClassification
                        {
                            Route = AutoCallRoute.Human,
                            Reason = "This call could not be classified, so a person decides.",
                        };
                        fingerprint = null;
                    }

                    // Example: persisted run, authority null, route Review → Human with the
                    // permissions reason. When authority was found but is not eligible, only
                    // Review is downgraded. Refuse is never changed by either branch.
                    if (run.PersistsResults && authority?.Found != true && classification.Route != AutoCallRoute.Refuse)
                    {
                        classification.Route = AutoCallRoute.Human;
                        classification.Reason = "The agent's permissions could not be read, so a person decides.";
                    }
                    else if (run.PersistsResults && authority?.Eligible != true && classification.Route == AutoCallRoute.Review)
                    {
                        classification.Route = AutoCallRoute.Human;
                        classification.Reason = authority?.Reason ?? "This agent cannot be approved automatically.";
                    }

                    // The binding is recorded only when authority was found, and its digest only
                    // for an eligible agent. A failed write only warns.
                    if (run.PersistsResults && authority?.Found == true)
                    {
                        try
                        {
                            await _agentRepository.RecordAutoBindingAsync(
                                run.PersistedMessageId!.Value,
                                call.Id,
                                classification.Route.ToString(),
                                fingerprint,
                                authority.Generation,
                                authority.Eligible ? authority.Digest : null,
                                batchId);
                        }
                        catch (Exception ex)
                        {
                            GetTraceLog().Warn($"Could not record the Auto binding of tool call {call.Id}: {ex.Message}");
                        }
                    }
                }

                // The approval flag is cleared for every auto call; in auto mode only ParkAsync
                // sets it again.
                toolCall.RequiresApproval = false;
                autoCalls.Add(new AutoBatchCall
                {
                    CallId = call.Id,
                    ToolName = call.Function?.Name ?? "unknown-function",
                    Arguments = call.Function?.Arguments,
                    Frozen = classification,
                    Fingerprint = fingerprint,
                    HasCapturedResult = hasCapturedResult,
                });
                // Maps call id to the original call, its context record and its action. The host
                // and the progress reviewer share this map.
                entries[call.Id] = new AutoBatchEntry
                {
                    Call = call,
                    ToolCall = toolCall,
                    Action = action,
                };
            }

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = run.AgentId,
                RunId = context?.RunId,
                SessionId = context?.Session?.SessionId,
                UserId = context?.Agent?.UserId,
                ParentAgentId = context?.Agent?.ParentAgentId,
                MessageId = run.PersistedMessageId,
                EventType = "tool-call-batch",
                Stage = "auto-classified",
                Status = "pending",
                Source = "ToolCallProcessor.ProcessAutoBatchAsync",
                Summary = "Auto batch classified",
                Payload = new
                {
                    batchId,
                    calls = autoCalls.Select(autoCall => new
                    {
                        callId = autoCall.CallId,
                        toolName = autoCall.ToolName,
                        route = autoCall.HasCapturedResult ? "captured" : autoCall.Frozen?.Route.ToString(),
                        category = autoCall.Frozen?.Category?.Name,
                        reason = autoCall.Frozen?.Reason,
                    }).ToList(),
                },
            });

            // Without a registered reviewer, UnavailableAutoApprovalReviewer is used.
            var reviewer = ServiceLocator.ServiceProvider?.GetService<IAutoApprovalReviewer>()
                ?? new UnavailableAutoApprovalReviewer();
            var host = new AutoBatchHost(this, run, functions, entries, messageId, batchId, authority);
            var reviewContext = new AutoReviewContext
            {
                CallContext = context,
                Functions = functions,
                Messages = run.AllMessages,
                Actions = entries
                    .Where(pair => pair.Value.Action != null)
                    .ToDictionary(pair => pair.Key, pair => pair.Value.Action!, StringComparer.Ordinal),
                Authority = authority,
                MessageId = run.PersistedMessageId,
                CostTracker = run.CostTracker,
            };

            // The coordinator runs without cancellation and calls back into the host for each
            // call. Review goes through ReviewProgressReviewer so listeners see which calls are
            // under review.
            var batchResult = await AutoBatchCoordinator.RunAsync(
                batchId,
                autoCalls,
                host,
                new ReviewProgressReviewer(reviewer, run, entries),
                CancellationToken.None,
                reviewContext);

            // Status is 'waiting' when parked, else 'stopped' when stopped, else 'completed'.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = run.AgentId,
                RunId = context?.RunId,
                SessionId = context?.Session?.SessionId,
                UserId = context?.Agent?.UserId,
                ParentAgentId = context?.Agent?.ParentAgentId,
                MessageId = run.PersistedMessageId,
                EventType = "tool-call-batch",
                Stage = "auto-dispatched",
                Status = batchResult.Parked ? "waiting" : batchResult.Stopped ? "stopped" : "completed",
                Source = "ToolCallProcessor.ProcessAutoBatchAsync",
                Summary = "Auto batch dispatched",
                Payload = new
                {
                    batchId,
                    reviewed = batchResult.Reviewed,
                    parkedCallId = batchResult.ParkedCallId,
                    executedCallIds = batchResult.ExecutedCallIds,
                },
            });

            // BlockedCalls was filled by the host during the coordinator run, so parking takes the
            // same path as in the two-pass batch.
            if (run.BlockedCalls.Count > 0)
            {
                return await ParkBlockedCallsAsync(run);
            }

            await LogBatchFinishedAsync(run);
            return false;
        }

        /// <summary>Everything one pass over a tool-call batch reads and writes.</summary>
        private sealed class BatchRun
        {
            public required Guid AgentId;
            public required List<ChatMessage> AllMessages;
            public required List<ChatMessage> NewMessages;
            public required ChatMessage ResponseMessage;
            public required EditFunctions Functions;
            public required FunctionCallContext FunctionCallContext;
            public required Func<EditorAiResponse, Task>? Callback;
            public required List<Task> LongRunningTasks;
            public required CostTracker? CostTracker;
            public required Guid? PersistedMessageId;
            public required string? UserId;
            /// <summary>
            /// Number of calls in the batch copy, taken before anything is filtered or run.
            /// </summary>
            public required int DiscoveredCount;

            /// <summary>
            /// One ownership ticket per call, taken by the claim in the repository before the call
            /// runs and stamped onto its terminal write. A call with no entry is written without a claim.
            /// </summary>
            public readonly Dictionary<string, Guid> ClaimIds = new(StringComparer.Ordinal);

            /// <summary>
            /// Calls held for approval. The same id can appear more than once, and
            /// ParkBlockedCallsAsync collapses such repeats.
            /// </summary>
            public readonly List<KeyValuePair<ToolCall, PreclassifiedToolCall>> BlockedCalls = new();
            /// <summary>
            /// The counters feed only the closing batch events.
            /// </summary>
            public int PersistedToolCallCount;
            public int ApprovalRequiredCount;
            public int RejectedCount;
            public int ReusedResultCount;
            public int ExecutedCount;

            /// <summary>
            /// Null when the context is of another type; the log fields that read it then become
            /// null.
            /// </summary>
            public AgentFunctionCallContext? AgentContext =>
                FunctionCallContext as AgentFunctionCallContext;

            /// <summary>False when the results are not saved: without a persisted message or a user
            /// nothing durable is recorded.
            /// </summary>
            public bool PersistsResults => PersistedMessageId.HasValue && !string.IsNullOrEmpty(UserId);
        }

        /// <summary>Shows which calls are under automatic review while the inner reviewer works.</summary>
        private sealed class ReviewProgressReviewer : IAutoApprovalReviewer
        {
            private readonly IAutoApprovalReviewer _inner;
            private readonly BatchRun _run;
            private readonly Dictionary<string, AutoBatchEntry> _entries;

            public ReviewProgressReviewer(IAutoApprovalReviewer inner, BatchRun run, Dictionary<string, AutoBatchEntry> entries)
            {
                _inner = inner;
                _run = run;
                _entries = entries;
            }

            /// <summary>
            /// The listener is told 'reviewing' before the inner review and 'not reviewing' in the
            /// finally, so the flag is cleared even when the review throws.
            /// </summary>
            public async Task<AutoReviewResult> ReviewAsync(AutoReviewRequest request, CancellationToken cancellationToken)
            {
                await NotifyAsync(request, true);
                try
                {
                    return await _inner.ReviewAsync(request, cancellationToken);
                }
                finally
                {
                    await NotifyAsync(request, false);
                }
            }

            private async Task NotifyAsync(AutoReviewRequest request, bool reviewing)
            {
                if (_run.Callback == null)
                {
                    return;
                }

                // A null request or call list shows nothing, and ids not in this batch are
                // skipped.
                foreach (var call in (IEnumerable<AutoBatchCall>?)request?.Calls ?? Array.Empty<AutoBatchCall>())
                {
                    if (!_entries.TryGetValue(call.CallId, out var entry))
                    {
                        continue;
                    }

                    // A failing callback only warns, so showing progress cannot fail the review.
                    try
                    {
                        await _run.Callback(new EditorAiResponse
                        {
                            Messages = _run.NewMessages,
                            State = "executingToolCalls",
                            AssistantMessageIndex = _run.ResponseMessage.Id,
                            ToolCall = new ToolCallInfo
                            {
                                Id = call.CallId,
                                DisplayName = entry.ToolCall.DisplayName ?? call.ToolName,
                                Name = call.ToolName,
                                Arguments = call.Arguments ?? "{}",
                                AssistantMessageIndex = _run.ResponseMessage.Id,
                                MessageId = _run.PersistedMessageId,
                                Reviewing = reviewing,
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        GetTraceLog().Warn($"Could not show the review state of tool call {call.CallId}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Action stays null for calls with a captured result and for calls whose classification
        /// failed before the action was described.
        /// </summary>
        private sealed class AutoBatchEntry
        {
            public ToolCall Call = null!;
            public ExtendedToolCall ToolCall = null!;
            public AutoActionIdentity? Action;
        }

        /// <summary>Carries out the coordinator's decisions for the calls of one auto-mode batch.</summary>
        private sealed class AutoBatchHost : IAutoBatchHost
        {
            private readonly ToolCallProcessor _processor;
            private readonly BatchRun _run;
            private readonly AgentFunctions _functions;
            private readonly Dictionary<string, AutoBatchEntry> _entries;
            private readonly string _messageId;
            private readonly string _batchId;
            private readonly AutoAuthoritySnapshot? _authority;

            public AutoBatchHost(
                ToolCallProcessor processor,
                BatchRun run,
                AgentFunctions functions,
                Dictionary<string, AutoBatchEntry> entries,
                string messageId,
                string batchId,
                AutoAuthoritySnapshot? authority)
            {
                _authority = authority;
                _processor = processor;
                _run = run;
                _functions = functions;
                _entries = entries;
                _messageId = messageId;
                _batchId = batchId;
            }

            /// <summary>
            /// Reuse goes through RunCallAsync with an AlreadyExecuted classification; RunCallAsync
            /// still checks the record itself before reusing.
            /// </summary>
            public async Task ReuseCapturedResultAsync(AutoBatchCall call)
            {
                var entry = _entries[call.CallId];
                await _processor.RunCallAsync(_run, entry.Call, entry.ToolCall, new PreclassifiedToolCall
                {
                    AlreadyExecuted = true,
                    ExistingToolCall = entry.ToolCall,
                });
            }

            /// <summary>
            /// Any exception from the check becomes a Human outcome instead of failing the batch.
            /// </summary>
            public async Task<AutoDispatchCheck> CheckBeforeDispatchAsync(AutoBatchCall call)
            {
                try
                {
                    return await CheckAsync(call);
                }
                catch (Exception ex)
                {
                    GetTraceLog().Warn($"Auto dispatch check of tool call {call.CallId} ({call.ToolName}) failed: {ex.Message}");
                    return new AutoDispatchCheck
                    {
                        Outcome = AutoDispatchCheckOutcome.Human,
                        Reason = "This call could not be checked before it ran, so a person decides.",
                    };
                }
            }

            private async Task<AutoDispatchCheck> CheckAsync(AutoBatchCall call)
            {
                var entry = _entries[call.CallId];
                var context = _run.AgentContext;
                // The action is described again at dispatch and matched against the fingerprint
                // and targets frozen at classification, using MatchesAllowingCreatedTargets with
                // the 'missing:' prefix.
                var currentAction = _functions.DescribeAutoAction(entry.Call.Function, call.CallId, context, _messageId, _batchId);
                if (!AutoActionFingerprint.MatchesAllowingCreatedTargets(call.Fingerprint, FrozenTargets(entry), currentAction, "missing:"))
                {
                    // On a mismatch, frozen targets that were deleted fail the call outright with
                    // their ids listed; any other change goes to a person.
                    var deletedTargets = AutoTargetResolver.DeletedTargets(entry.Action?.TargetIds);
                    if (deletedTargets.Count > 0)
                    {
                        return new AutoDispatchCheck
                        {
                            Outcome = AutoDispatchCheckOutcome.Fail,
                            Reason = "Not run: the target item no longer exists (" + string.Join(", ", deletedTargets) + ").",
                        };
                    }

                    return new AutoDispatchCheck
                    {
                        Outcome = AutoDispatchCheckOutcome.Human,
                        Reason = "The call's tool, target or identity changed after it was classified, so a person decides.",
                    };
                }

                // When authority was read at classification, it is read again here. A different
                // generation, or a digest that differs ignoring case, sends the call to a person.
                if (_authority != null)
                {
                    var currentAuthority = await _processor._agentRepository.GetAuthoritySnapshotAsync(_run.AgentId);
                    if (currentAuthority.Generation != _authority.Generation ||
                        !string.Equals(currentAuthority.Digest, _authority.Digest, StringComparison.OrdinalIgnoreCase))
                    {
                        return new AutoDispatchCheck
                        {
                            Outcome = AutoDispatchCheckOutcome.Human,
                            Reason = "The agent's permissions changed during this batch, so a person decides.",
                        };
                    }
                }

                // The call is classified again, and RouteAtDispatch combines the frozen and
                // current routes. Refuse fails the call. Human stops it only when the frozen route
                // was not already Human. Every other outcome proceeds.
                var classification = await _functions.ClassifyForAutoAsync(entry.Call.Function, context, true);
                var route = AutoApprovalPolicy.RouteAtDispatch(call.Frozen.Route, classification.Route);
                if (route == AutoCallRoute.Refuse)
                {
                    return new AutoDispatchCheck
                    {
                        Outcome = AutoDispatchCheckOutcome.Fail,
                        Reason = classification.Reason ?? call.Frozen.Reason,
                    };
                }

                if (route == AutoCallRoute.Human && call.Frozen.Route != AutoCallRoute.Human)
                {
                    return new AutoDispatchCheck
                    {
                        Outcome = AutoDispatchCheckOutcome.Human,
                        Reason = "This call now needs a person: " + (classification.Reason ?? "its approval requirement changed."),
                    };
                }

                return AutoDispatchCheck.Proceed;
            }

            public async Task<AutoExecutionOutcome> ExecuteAsync(AutoBatchCall call, bool autoApproved)
            {
                var entry = _entries[call.CallId];
                // The null-forgiving access relies on auto mode, which is entered only through an
                // agent context's IsAutoMode flag.
                var context = _run.AgentContext!;
                var classified = new PreclassifiedToolCall
                {
                    ApprovalInfo = AgentFunctions.DescribeAutoHandoff(call.Frozen, null),
                    Decision = ToolCallBatchDecision.Execute,
                    ExistingToolCall = entry.ToolCall,
                };
                if (autoApproved)
                {
                    // For an auto-approved call, the live approval carries fingerprint, message,
                    // batch and frozen targets while the call runs; the finally block clears it.
                    context.LiveAutoApproval = new AutoLiveApproval
                    {
                        CallId = call.CallId,
                        Fingerprint = call.Fingerprint,
                        MessageId = _messageId,
                        BatchId = _batchId,
                        FrozenTargetIds = FrozenTargets(entry),
                    };
                }

                try
                {
                    Guid? claimId = null;
                    // A claim is taken only for persisted runs with known authority and tools that
                    // are not dialog tools. A new Guid is the ticket, and a lost claim throws
                    // AutoExecutionClaimLostException to the coordinator. Auto-approved claims
                    // pass the run id, or a fresh one when the context has none, plus the review
                    // id.
                    if (_run.PersistsResults && _authority != null && !_functions.IsDialogTool(call.ToolName))
                    {
                        claimId = Guid.NewGuid();
                        var claimed = await _processor._agentRepository.TryClaimToolCallExecutionAsync(
                            _run.AgentId,
                            _run.PersistedMessageId!.Value,
                            call.CallId,
                            claimId.Value,
                            autoApproved ? "auto-approved" : "auto",
                            _authority.Generation,
                            autoApproved ? (context.RunId ?? Guid.NewGuid()) : (Guid?)null,
                            autoApproved ? call.ReviewId : null);
                        if (!claimed)
                        {
                            throw new AutoExecutionClaimLostException(call.CallId);
                        }

                        // Kept so RecordResultAsync stamps the terminal write with this claim.
                        _run.ClaimIds[call.CallId] = claimId.Value;
                    }

                    var completed = await _processor.RunCallAsync(_run, entry.Call, entry.ToolCall, classified);
                    // A call that parked mid-run gives its claim back, both from the run's map and
                    // in the repository, so the parked call does not keep it.
                    if (!completed && claimId.HasValue)
                    {
                        _run.ClaimIds.Remove(call.CallId);
                        await _processor._agentRepository.ReleaseExecutionClaimAsync(
                            _run.PersistedMessageId!.Value,
                            call.CallId,
                            claimId.Value);
                    }

                    return completed ? AutoExecutionOutcome.Completed : AutoExecutionOutcome.ParkedForApproval;
                }
                finally
                {
                    context.LiveAutoApproval = null;
                }
            }

            private static IReadOnlyList<string> FrozenTargets(AutoBatchEntry entry)
            {
                // A copy of the action's target ids, or an empty list when there is no action or
                // no targets.
                return (IReadOnlyList<string>?)entry.Action?.TargetIds?.ToList() ?? Array.Empty<string>();
            }

            public Task RefuseAsync(AutoBatchCall call, string reason)
            {
                var entry = _entries[call.CallId];
                // A blank reason is replaced by a fixed text, so the model and the row always get
                // a message.
                var message = string.IsNullOrWhiteSpace(reason) ? "Not run: the call could not be checked." : reason;
                return _processor.CompleteWithoutRunningAsync(
                    _run,
                    entry.Call,
                    entry.ToolCall,
                    modelMessage: message,
                    recordedError: message,
                    stage: "auto-refused",
                    status: "error",
                    summary: "Not run: " + call.ToolName);
            }

            public Task DenyAsync(AutoBatchCall call, string reason)
            {
                var entry = _entries[call.CallId];
                // Denials count as rejections in the batch counters; refusals and not-run calls do
                // not.
                _run.RejectedCount++;
                return _processor.CompleteWithoutRunningAsync(
                    _run,
                    entry.Call,
                    entry.ToolCall,
                    modelMessage: reason,
                    recordedError: reason,
                    stage: "auto-denied",
                    status: "rejected",
                    summary: "Denied by the automatic review: " + call.ToolName);
            }

            /// <summary>
            /// Parking only queues the call with a Block classification that describes the handoff;
            /// the park pass later writes the status, events and cards.
            /// </summary>
            public Task ParkAsync(AutoBatchCall call, string reason)
            {
                var entry = _entries[call.CallId];
                _run.ApprovalRequiredCount++;
                entry.ToolCall.RequiresApproval = true;
                _run.BlockedCalls.Add(new KeyValuePair<ToolCall, PreclassifiedToolCall>(entry.Call, new PreclassifiedToolCall
                {
                    ApprovalInfo = AgentFunctions.DescribeAutoHandoff(call.Frozen, reason),
                    Decision = ToolCallBatchDecision.Block,
                    ExistingToolCall = entry.ToolCall,
                }));
                return Task.CompletedTask;
            }

            public Task MarkNotRunAsync(AutoBatchCall call, string reason)
            {
                var entry = _entries[call.CallId];
                // Finished like a refusal, but with stage 'auto-not-run' and status 'skipped', and
                // the reason passed through unchanged.
                return _processor.CompleteWithoutRunningAsync(
                    _run,
                    entry.Call,
                    entry.ToolCall,
                    modelMessage: reason,
                    recordedError: reason,
                    stage: "auto-not-run",
                    status: "skipped",
                    summary: "Not run behind an earlier call: " + call.ToolName);
            }
        }
    }
}
