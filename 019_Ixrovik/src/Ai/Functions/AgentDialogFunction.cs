/*
 * Lets agent functions show a dialog in a user's browser and await the answer. RequestDialogAsync
 * stores a pending entry, keyed by a new callback ID, in a static dictionary. It then sends the
 * request over websockets and awaits a TaskCompletionSource until a response arrives, a timer
 * fires or the caller cancels. Responses come in through the static HandleDialogResponse, which
 * completes the matching entry; the waiting call then logs the outcome and deserializes the JSON
 * result. Automatic dialog types go only to the session named in the agent's browser claim, or
 * stay pending with nothing sent. Other types go to a live session of the agent's user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Base function for actions that require user dialog interaction
    /// Used for functions like screenshot capture, questionnaires, and DOM capture
    /// </summary>
    public abstract class AgentDialogFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used when the caller passes no timeout, so a dialog nobody answers ends after 5 minutes
        /// and the call returns default(T).
        /// </summary>
        protected static readonly TimeSpan DefaultDialogTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Passing this as the timeout makes RequestDialogAsync create no timer, so the wait ends
        /// only on a response or on the caller's token.
        /// </summary>
        protected static readonly TimeSpan NoDialogTimeout = Timeout.InfiniteTimeSpan;
        /// <summary>
        /// May be null; every use below checks for null first, so status persistence and the
        /// stored-agent lookup are then simply skipped.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        protected AgentDialogFunction(
            ITraceLog traceLog,
            IAgentRepository agentRepository,
            ITaskService taskService)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        /// <summary>
        /// Resolved on each call through the static service locator rather than the constructor;
        /// yields null when the provider or the service is absent.
        /// </summary>
        private static IAgentPersistentLogService GetPersistentLogService()
        {
            return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
        }

        /// <summary>
        /// Same lookup pattern as the log service; callers treat a null result as "no other
        /// sessions known".
        /// </summary>
        private static EditSessions GetEditSessions()
        {
            return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<EditSessions>();
        }

        /// <summary>
        /// Returns a completed task when no log service is registered, so every caller can await it
        /// without a null check.
        /// </summary>
        private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Send a dialog request to the client and wait for a response
        /// </summary>
        /// <typeparam name="T">Type to deserialize the response to</typeparam>
        /// <param name="dialogType">Type of dialog (screenshot, questionnaire, etc.)</param>
        /// <param name="parameters">Dialog-specific parameters</param>
        /// <param name="context">Function call context</param>
        /// <param name="title">Optional custom title for the dialog</param>
        /// <param name="description">Optional description explaining what the dialog is for</param>
        /// <param name="timeout">Optional timeout (defaults to 5 minutes)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The user's response deserialized to type T</returns>
        protected async Task<T> RequestDialogAsync<T>(
            string dialogType,
            object parameters,
            AgentFunctionCallContext context,
            string title = null,
            string description = null,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            // Validation runs before any pending entry or status change, so a bad call leaves no
            // shared state behind.
            if (string.IsNullOrWhiteSpace(dialogType))
                throw new ArgumentException("Dialog type is required", nameof(dialogType));

            // A session is mandatory even though delivery may later go to a different session; the
            // same context feeds the log fields and the status updates.
            if (context?.Session == null)
                throw new ArgumentException("Session context is required for dialog requests", nameof(context));

            // Generate unique callback ID
            var callbackId = Guid.NewGuid().ToString();

            // Create TaskCompletionSource to wait for response
            var tcs = new TaskCompletionSource<AgentDialogResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The persistent log uses only two event types: "questionnaire" (case-insensitive
            // match) and "dialog" for everything else, e.g. a screenshot capture.
            var logEventType = string.Equals(dialogType, "questionnaire", StringComparison.OrdinalIgnoreCase) ? "questionnaire" : "dialog";

            // Create the request
            var request = new AgentDialogRequest
            {
                DialogType = dialogType,
                CallbackId = callbackId,
                AgentId = context.Agent?.Id.ToString(),
                ToolCallId = context.CurrentToolCall?.ToolCallId,
                Parameters = parameters,
                Title = title,
                Description = description
            };

            // Resolved before the pending entry is stored. For automatic types this may assign the
            // request to a claimed session. The result is null for non-automatic types, a
            // TargetSession when a claimed browser is live, or WaitForAttachedBrowser when none
            // is.
            var automaticRouting = await ResolveAutomaticDialogRoutingAsync(dialogType, context, request).ConfigureAwait(false);
            // True for every non-automatic type, and for an automatic type only when no claimed
            // browser is attached; an automatic dialog routed straight to a live claimed session
            // leaves the agent status alone.
            var useWaitingForInputStatus = ShouldUseWaitingForInputStatus(dialogType) || automaticRouting?.WaitForAttachedBrowser == true;

            // Store TaskCompletionSource
            PendingDialogs[callbackId] = new PendingDialogInfo
            {
                Request = request,
                TaskCompletionSource = tcs,
                CreatedAt = DateTime.UtcNow
            };

            // The pending entry is stored just above, before any message goes out, so a reply that
            // arrives at once still finds its TaskCompletionSource. The finally block removes it
            // on every exit path, including exceptions.
            try
            {
                TraceLog.Info<AgentDialogFunction>($"Sending dialog request: type={dialogType}, callbackId={callbackId}, agentId={request.AgentId}");
                // Written before delivery with the full request as payload, so the log shows the
                // dialog as waiting even if sending later fails.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = context.Agent?.Id ?? Guid.Empty,
                    RunId = context.RunId,
                    SessionId = context.Session?.SessionId,
                    UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                    ParentAgentId = context.Agent?.ParentAgentId,
                    ToolCallId = context.CurrentToolCall?.ToolCallId,
                    EventType = logEventType,
                    Stage = "shown",
                    Status = "waiting",
                    Source = "AgentDialogFunction.RequestDialogAsync",
                    Summary = $"Showing {dialogType} dialog",
                    Payload = request
                });

                // Update agent status to WaitingForInput BEFORE sending dialog request
                // This ensures the UI is in the correct state when the dialog appears
                // We also broadcast to ensure immediate update even if PersistAsync had issues
                if (context?.Agent?.Id != null && context.Session != null)
                {
                    // Here the session user name is preferred over the agent's UserId, the reverse
                    // of the order used for the log UserId and in ResolveInteractiveDialogSession.
                    var userName = context.Session?.User?.Name ?? context.Agent?.UserId;
                    // Adds the agent to the calling session's subscriptions (value 0) if missing,
                    // before the subscriber broadcast below.
                    if (!context.Session.SubscribedAgents.ContainsKey(context.Agent.Id))
                    {
                        context.Session.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                    }
                    
                    if (_agentRepository != null)
                    {
                        // A failure to persist the status is only logged as a warning; the dialog
                        // is still sent and awaited.
                        try
                        {
                            if (useWaitingForInputStatus)
                            {
                                await _agentRepository.UpdateAgentStatusAsync(context.Agent.Id, AgentChatStatus.WaitingForInput, null);
                                TraceLog.Info<AgentDialogFunction>($"Persisted WaitingForInput status for agent {context.Agent.Id}");
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceLog.Warn<AgentDialogFunction>($"Failed to persist WaitingForInput status: {ex.Message}");
                        }
                    }
                    
                    // Also broadcast immediately to ensure UI updates - send waitingForInput status
                    if (!string.IsNullOrWhiteSpace(userName))
                    {
                        // Sent even when persistence failed or the repository is null, so the UI
                        // can switch state from the broadcast alone.
                        if (useWaitingForInputStatus)
                        {
                            // Carries the dialog type and title so the UI can describe what the
                            // agent is waiting for.
                            var statusData = new WaitingForInputStatusData
                            {
                                State = "waitingForInput",
                                DialogType = dialogType,
                                Title = title
                            };
                            Websockets.BroadcastAgentRunStatus(context.Agent.Id, userName, 0, statusData);
                            TraceLog.Info<AgentDialogFunction>($"Broadcast WaitingForInput status for agent {context.Agent.Id}");
                        }

                        // Broadcast the dialog request to subscribers (not just the current session) so it reaches the UI even if
                        // the agent switched its session ID or another tab opened the page.
                        if (automaticRouting == null)
                        {
                            // Automatic dialogs are never broadcast here; they reach only the
                            // claimed session below, or nobody while unclaimed.
                            Websockets.SendMessageToAgentSubscribers(context.Agent.Id, userName, "agent-dialog-request", request);
                            TraceLog.Info<AgentDialogFunction>($"Broadcast agent-dialog-request to agent subscribers: callbackId={callbackId}, agentId={request.AgentId}, user={userName}");
                        }
                    }
                    else
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Skipping WaitingForInput broadcast for agent {context.Agent.Id} because no user name was available");
                    }
                }

                // Send the actual dialog request over websocket
                // We use the current session if available, otherwise fall back to the user's current session
                EditSession targetSession = automaticRouting?.TargetSession ?? ResolveInteractiveDialogSession(context);
                // Also true when no target session was found (null id); the message only traces
                // which session was picked.
                if (targetSession?.SessionId != context.Session?.SessionId)
                {
                    TraceLog.Info<AgentDialogFunction>(
                        $"Resolved fallback dialog delivery session {targetSession?.SessionId} for agent {request.AgentId}, callbackId={callbackId}");
                }
                // Subscribes the delivery session to the agent so later agent messages reach the
                // same tab that shows the dialog.
                if (targetSession != null && context.Agent?.Id != null)
                {
                    targetSession.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                }

                // Four cases follow. An automatic dialog with a live claimed session is sent
                // there. A non-automatic one with a target is sent to it. A non-automatic one with
                // no target is only warned about. An automatic one without a browser sends
                // nothing. In every case the code still waits for a response or timeout.
                if (automaticRouting?.TargetSession != null)
                {
                    if (context.Agent?.Id != null)
                    {
                        automaticRouting.TargetSession.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                    }

                    await Websockets.SendMessageToUserSession(automaticRouting.TargetSession, "agent-dialog-request", request);
                    TraceLog.Info<AgentDialogFunction>(
                        $"Sent automatic dialog request to claimed session: callbackId={callbackId}, agentId={request.AgentId}, targetSessionId={request.TargetSessionId}");
                }
                else if (automaticRouting == null && targetSession != null)
                {
                    // The target may be the calling session, a connected session of the same user,
                    // or the calling session even if unusable, per
                    // ResolveInteractiveDialogSession.
                    await Websockets.SendMessageToUserSession(targetSession, "agent-dialog-request", request);
                }
                else if (automaticRouting == null)
                {
                    // Nothing was sent, yet the call still waits the full timeout unless a
                    // response arrives some other way.
                    TraceLog.Warn<AgentDialogFunction>($"No live session available to deliver dialog request: callbackId={callbackId}, agentId={request.AgentId}");
                }
                else
                {
                    // The request stays in PendingDialogs, where GetPendingDialogsForSession and
                    // AssignPendingAutomaticDialogsToSession can find it for a browser that
                    // attaches later.
                    TraceLog.Info<AgentDialogFunction>($"Keeping automatic dialog pending until a browser claim is attached: callbackId={callbackId}, agentId={request.AgentId}");
                }

                // Wait for response with timeout
                var effectiveTimeout = timeout ?? DefaultDialogTimeout;
                // Compares against Timeout.InfiniteTimeSpan, the value of NoDialogTimeout; any
                // other value, including zero, creates a timer.
                var waitIndefinitely = effectiveTimeout == Timeout.InfiniteTimeSpan;
                // Null when waiting indefinitely; the timeout check in the catch below tests
                // waitIndefinitely first so it never reads this null.
                using var timeoutCts = waitIndefinitely ? null : new System.Threading.CancellationTokenSource(effectiveTimeout);
                // Either the timer or the caller's token cancels the linked token, and the handler
                // below turns that into a cancelled task.
                using var effectiveCts = waitIndefinitely
                    ? System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                    : System.Threading.CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

                try
                {
                    // Register cancellation to set result when cancelled
                    using var registration = effectiveCts.Token.Register(() =>
                    {
                        // TrySetCanceled does nothing if a response already completed the task, so
                        // a late timeout cannot override an answer.
                        tcs.TrySetCanceled();
                    });

                    // A cancelled task throws TaskCanceledException here, handled by the catch
                    // below. Otherwise the response set by HandleDialogResponse is returned.
                    var response = await tcs.Task.ConfigureAwait(false);

                    // A null response is logged as cancelled; like every non-success branch below
                    // it returns default(T). Callers therefore cannot tell null, cancel, error,
                    // empty result or timeout apart from the return value, only from the logs.
                    if (response == null)
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Dialog response was null for callbackId={callbackId}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = context.Agent?.Id ?? Guid.Empty,
                            RunId = context.RunId,
                            SessionId = context.Session?.SessionId,
                            UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                            ParentAgentId = context.Agent?.ParentAgentId,
                            ToolCallId = context.CurrentToolCall?.ToolCallId,
                            EventType = logEventType,
                            Stage = "cancelled",
                            Status = "cancelled",
                            Source = "AgentDialogFunction.RequestDialogAsync",
                            Summary = $"{dialogType} dialog completed without a response",
                            Success = false
                        });
                        return default(T);
                    }

                    // The user closed or declined the dialog; recorded with Success false and no
                    // result.
                    if (response.Cancelled)
                    {
                        TraceLog.Info<AgentDialogFunction>($"Dialog was cancelled by user for callbackId={callbackId}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = context.Agent?.Id ?? Guid.Empty,
                            RunId = context.RunId,
                            SessionId = context.Session?.SessionId,
                            UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                            ParentAgentId = context.Agent?.ParentAgentId,
                            ToolCallId = context.CurrentToolCall?.ToolCallId,
                            EventType = logEventType,
                            Stage = "cancelled",
                            Status = "cancelled",
                            Source = "AgentDialogFunction.RequestDialogAsync",
                            Summary = $"{dialogType} dialog was cancelled by the user",
                            Success = false
                        });
                        return default(T);
                    }

                    // Any non-empty Error wins over ResultJson, even if the client sent both.
                    if (!string.IsNullOrEmpty(response.Error))
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Dialog returned error for callbackId={callbackId}: {response.Error}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = context.Agent?.Id ?? Guid.Empty,
                            RunId = context.RunId,
                            SessionId = context.Session?.SessionId,
                            UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                            ParentAgentId = context.Agent?.ParentAgentId,
                            ToolCallId = context.CurrentToolCall?.ToolCallId,
                            EventType = logEventType,
                            Stage = "error",
                            Status = "error",
                            Source = "AgentDialogFunction.RequestDialogAsync",
                            Summary = $"{dialogType} dialog returned an error",
                            Success = false,
                            Error = response.Error
                        });
                        return default(T);
                    }

                    // Deserialize the result
                    if (string.IsNullOrEmpty(response.ResultJson))
                    {
                        // An empty result counts as a successful answer in the log (Success true),
                        // unlike the cancel and error branches, yet still returns default(T).
                        TraceLog.Info<AgentDialogFunction>($"Dialog returned empty result for callbackId={callbackId}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = context.Agent?.Id ?? Guid.Empty,
                            RunId = context.RunId,
                            SessionId = context.Session?.SessionId,
                            UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                            ParentAgentId = context.Agent?.ParentAgentId,
                            ToolCallId = context.CurrentToolCall?.ToolCallId,
                            EventType = logEventType,
                            Stage = "answered",
                            Status = "completed",
                            Source = "AgentDialogFunction.RequestDialogAsync",
                            Summary = $"{dialogType} dialog returned an empty result",
                            Success = true
                        });
                        return default(T);
                    }

                    // The result is logged through SanitizeDialogResultForLogging so image and
                    // HTML payloads are replaced or cut to 4096 characters. This event is written
                    // before deserialization runs.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = context.Agent?.Id ?? Guid.Empty,
                        RunId = context.RunId,
                        SessionId = context.Session?.SessionId,
                        UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                        ParentAgentId = context.Agent?.ParentAgentId,
                        ToolCallId = context.CurrentToolCall?.ToolCallId,
                        EventType = logEventType,
                        Stage = "answered",
                        Status = "completed",
                        Source = "AgentDialogFunction.RequestDialogAsync",
                        Summary = $"{dialogType} dialog answered",
                        Result = SanitizeDialogResultForLogging(dialogType, response.ResultJson),
                        Success = true
                    });
                    // Newtonsoft throws on JSON that does not fit T; that exception is not a
                    // TaskCanceledException, so it reaches the outer catch, is traced and
                    // rethrown.
                    return JsonConvert.DeserializeObject<T>(response.ResultJson);
                }
                catch (TaskCanceledException)
                {
                    // Distinguishes the timer from the caller's token. Example: default 5 minutes,
                    // no reply, so the timer fires, the task is cancelled and a "timed-out" event
                    // is written. If only the caller's token fired, just a trace line is written.
                    if (!waitIndefinitely && timeoutCts.IsCancellationRequested)
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Dialog request timed out after {effectiveTimeout.TotalSeconds}s for callbackId={callbackId}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = context.Agent?.Id ?? Guid.Empty,
                            RunId = context.RunId,
                            SessionId = context.Session?.SessionId,
                            UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                            ParentAgentId = context.Agent?.ParentAgentId,
                            ToolCallId = context.CurrentToolCall?.ToolCallId,
                            EventType = logEventType,
                            Stage = "timed-out",
                            Status = "timeout",
                            Source = "AgentDialogFunction.RequestDialogAsync",
                            Summary = $"{dialogType} dialog timed out",
                            Success = false
                        });
                    }
                    else
                    {
                        TraceLog.Info<AgentDialogFunction>($"Dialog request was cancelled for callbackId={callbackId}");
                    }
                    // Timeout and caller cancellation both end as default(T) instead of an
                    // exception.
                    return default(T);
                }
            }
            catch (Exception ex)
            {
                // Covers failures in sending, logging or deserializing; the exception is rethrown
                // after tracing, and the finally block still runs.
                TraceLog.Error<AgentDialogFunction>($"Error in dialog request for callbackId={callbackId}", ex);
                throw;
            }
            finally
            {
                // Clean up pending dialog
                PendingDialogs.TryRemove(callbackId, out _);
                
                // Restore agent status to Running after dialog completes (or is cancelled/times out)
                if (useWaitingForInputStatus && context?.Agent?.Id != null)
                {
                    // Runs on every exit path whenever WaitingForInput was used, setting Running
                    // regardless of what the status was before the dialog. Errors are only warned
                    // about so they do not replace the method's result or exception.
                    try
                    {
                        // Same name preference as when WaitingForInput was broadcast, so both
                        // broadcasts target the same user.
                        var userName = context.Session?.User?.Name ?? context.Agent?.UserId;
                        if (_agentRepository != null)
                        {
                            await _agentRepository.UpdateAgentStatusAsync(context.Agent.Id, AgentChatStatus.Running, null);
                        }
                        
                        // Broadcast Running status
                        if (!string.IsNullOrWhiteSpace(userName))
                        {
                            // Lowercase "running" state payload matching the "waitingForInput"
                            // state sent earlier, without dialog details.
                            var runningStatus = new
                            {
                                state = "running"
                            };
                            Websockets.BroadcastAgentRunStatus(context.Agent.Id, userName, 0, runningStatus);
                        }
                        else
                        {
                            TraceLog.Warn<AgentDialogFunction>($"Skipping Running status broadcast for agent {context.Agent.Id} because no user name was available");
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Failed to restore Running status: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Handle a dialog response from the client (called from controller)
        /// </summary>
        public static bool HandleDialogResponse(AgentDialogResponse response)
        {
            // A response without a callback ID cannot be matched, so it is rejected with false.
            if (response == null || string.IsNullOrEmpty(response.CallbackId))
                return false;

            // The entry is only read, not removed; removal happens in the waiting call's finally.
            // A second response for the same callback therefore reaches TrySetResult and gets
            // false.
            if (PendingDialogs.TryGetValue(response.CallbackId, out var pendingInfo))
            {
                // The response is logged only when the stored AgentId parses as a Guid. The log
                // task is discarded, so this method returns without waiting for the write.
                if (Guid.TryParse(pendingInfo.Request?.AgentId, out var agentId))
                {
                    _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        EventType = string.Equals(pendingInfo.Request?.DialogType, "questionnaire", StringComparison.OrdinalIgnoreCase) ? "questionnaire" : "dialog",
                        Stage = "response-received",
                        Status = response.Cancelled ? "cancelled" : "received",
                        Source = "AgentDialogFunction.HandleDialogResponse",
                        Summary = "Dialog response received",
                        Result = SanitizeDialogResultForLogging(pendingInfo.Request?.DialogType, response.ResultJson),
                        Success = !response.Cancelled && string.IsNullOrEmpty(response.Error),
                        Error = response.Error
                    });
                }

                // False when the task already completed, e.g. after a timeout or an earlier
                // response. RunContinuationsAsynchronously keeps the waiting method's continuation
                // off this caller's thread.
                var set = pendingInfo.TaskCompletionSource.TrySetResult(response);
                return set;
            }

            return false;
        }

        /// <summary>
        /// Number of dialogs currently waiting for a response
        /// </summary>
        public static int PendingDialogCount => PendingDialogs.Count;

        /// <summary>
        /// Get pending dialogs for the given agents (for restoring state after navigation)
        /// </summary>
        public static List<AgentDialogRequest> GetPendingDialogsForAgents(IEnumerable<Guid> agentIds)
        {
            // Case-insensitive string set so stored AgentId strings match Guid.ToString output
            // regardless of letter case.
            var agentIdStrings = new HashSet<string>(agentIds.Select(id => id.ToString()), StringComparer.OrdinalIgnoreCase);
            // Reads a point-in-time copy of the values, so dialogs added or removed during the
            // query do not disturb it.
            return PendingDialogs.Values
                .Where(p => !string.IsNullOrEmpty(p.Request.AgentId) && agentIdStrings.Contains(p.Request.AgentId))
                .Select(p => p.Request)
                .ToList();
        }

        /// <summary>
        /// Same agent filter as GetPendingDialogsForAgents, then keeps only requests that
        /// BrowserBoundCaptureRouting says should be replayed to this session.
        /// </summary>
        public static List<AgentDialogRequest> GetPendingDialogsForSession(IEnumerable<Guid> agentIds, Guid sessionId)
        {
            var agentIdStrings = new HashSet<string>(agentIds.Select(id => id.ToString()), StringComparer.OrdinalIgnoreCase);
            return PendingDialogs.Values
                .Where(p => !string.IsNullOrEmpty(p.Request.AgentId) && agentIdStrings.Contains(p.Request.AgentId))
                .Select(p => p.Request)
                .Where(request => BrowserBoundCaptureRouting.ShouldReplayPendingDialogToSession(request, sessionId))
                .ToList();
        }

        /// <summary>
        /// Walks all pending dialogs for this agent whose type is automatic and calls
        /// TryAssignAutomaticDialogToSession on each. It only returns the list and sends nothing
        /// itself.
        /// </summary>
        public static List<AgentDialogRequest> AssignPendingAutomaticDialogsToSession(Guid agentId, Guid sessionId)
        {
            var agentIdString = agentId.ToString();
            var reassigned = new List<AgentDialogRequest>();

            foreach (var pendingInfo in PendingDialogs.Values)
            {
                var request = pendingInfo?.Request;
                // Skips entries without a request, those for other agents (case-insensitive id
                // match) and non-automatic dialog types.
                if (request == null ||
                    !string.Equals(request.AgentId, agentIdString, StringComparison.OrdinalIgnoreCase) ||
                    !BrowserBoundCaptureRouting.IsAutomaticDialogType(request.DialogType))
                {
                    continue;
                }

                BrowserBoundCaptureRouting.TryAssignAutomaticDialogToSession(request, sessionId);
                // Added whatever TryAssignAutomaticDialogToSession returned.
                reassigned.Add(request);
            }

            return reassigned;
        }

        /// <summary>
        /// Keeps logged results small. Example: a screenshot result
        /// {"image":{"dataUrl":"data:..."}} is logged with dataUrl set to "[omitted image data]".
        /// Any result left over 4096 characters becomes its first 4096 characters plus
        /// "...(truncated)".
        /// </summary>
        private static string SanitizeDialogResultForLogging(string dialogType, string resultJson)
        {
            // Null, empty or whitespace results are returned unchanged.
            if (string.IsNullOrWhiteSpace(resultJson))
            {
                return resultJson;
            }

            // Screenshot and DOM capture results are always parsed, whatever their size. Other
            // types are parsed only when over 4096 characters; shorter ones are returned as is.
            var shouldSanitize = string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dialogType, "capture-page-dom", StringComparison.OrdinalIgnoreCase) ||
                resultJson.Length > 4096;

            if (shouldSanitize)
            {
                try
                {
                    // Only top-level keys are checked. JSON that is an array or a bare value
                    // throws in the string indexers and falls into the catch, ending in plain
                    // truncation.
                    var token = JToken.Parse(resultJson);
                    if (token["image"] is JObject image && image["dataUrl"] != null)
                    {
                        image["dataUrl"] = "[omitted image data]";
                    }

                    if (token["imageDataUrl"] != null)
                    {
                        token["imageDataUrl"] = "[omitted image data]";
                    }

                    if (token["html"] != null)
                    {
                        token["html"] = "[omitted html payload]";
                    }

                    // Serialized compactly; if the result is still over 4096 characters after the
                    // replacements, the original text is truncated instead, not the sanitized one.
                    var sanitized = token.ToString(Formatting.None);
                    if (sanitized.Length <= 4096)
                    {
                        return sanitized;
                    }
                }
                catch
                {
                    // Fall through to length-truncation below.
                }
            }

            return resultJson.Length <= 4096
                ? resultJson
                : resultJson.Substring(0, 4096) + "...(truncated)";
        }

        /// <summary>
        /// Automatic types do not show the agent as waiting unless routing finds no attached
        /// browser, which RequestDialogAsync checks separately.
        /// </summary>
        private static bool ShouldUseWaitingForInputStatus(string dialogType)
        {
            return !BrowserBoundCaptureRouting.IsAutomaticDialogType(dialogType);
        }

        /// <summary>
        /// A session is usable when it is not revoked and has an open socket, or its reconnect
        /// grace time is still in the future. When a user name is given, it must also belong to
        /// that user (case-insensitive). Example: socket closed, grace ending 30 seconds from now
        /// gives true; grace already passed gives false.
        /// </summary>
        private static bool IsUsableDialogSession(EditSession session, string expectedUserName)
        {
            if (session == null || session.IsRevoked)
                return false;

            if (!session.HasOpenSocket &&
                (!session.ReconnectGraceExpiresUtc.HasValue || session.ReconnectGraceExpiresUtc.Value <= DateTime.UtcNow))
                return false;

            if (!string.IsNullOrWhiteSpace(expectedUserName) &&
                !string.Equals(session.User?.Name, expectedUserName, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Tries the calling session first. Then it scans connected sessions of the same user,
        /// returning the first one subscribed to the agent, else the first usable one. As a last
        /// resort it falls back to the calling session even when that one is unusable.
        /// </summary>
        private static EditSession ResolveInteractiveDialogSession(AgentFunctionCallContext context)
        {
            if (context == null)
                return null;

            // The agent's UserId comes first here, so a session of the agent's owner is picked
            // even if the calling session belongs to someone else.
            var userId = context.Agent?.UserId ?? context.Session?.User?.Name;
            if (IsUsableDialogSession(context.Session, userId))
                return context.Session;

            var editSessions = GetEditSessions();
            var candidates = editSessions?.GetConnectedSessions();
            // Without the session registry the calling session is returned as is, without the
            // usability check having passed.
            if (candidates == null)
                return context.Session;

            Guid? agentId = context.Agent?.Id;
            EditSession fallback = null;

            foreach (var candidate in candidates)
            {
                if (!IsUsableDialogSession(candidate, userId))
                    continue;

                if (agentId.HasValue && candidate.SubscribedAgents.ContainsKey(agentId.Value))
                    return candidate;

                // Remembers only the first usable session; a later subscribed one still wins
                // through the return above.
                if (fallback == null)
                    fallback = candidate;
            }

            return fallback ?? context.Session;
        }

        /// <summary>
        /// Returns null for non-automatic types or when the context has no agent. Otherwise the
        /// result is either a live claimed session, after the request is assigned to it, or
        /// WaitForAttachedBrowser.
        /// </summary>
        private async Task<AutomaticDialogRoutingResult> ResolveAutomaticDialogRoutingAsync(
            string dialogType,
            AgentFunctionCallContext context,
            AgentDialogRequest request)
        {
            if (!BrowserBoundCaptureRouting.IsAutomaticDialogType(dialogType) ||
                context?.Agent?.Id == null)
            {
                return null;
            }

            Agent agent = null;
            if (_agentRepository != null)
            {
                // The stored agent is read first so a claim saved since the context was built is
                // used; the context's agent is the fallback below.
                agent = await _agentRepository.GetAgentAsync(context.Agent.Id).ConfigureAwait(false);
            }

            var claim = BrowserBoundCaptureSupport.GetBrowserClaim(agent) ??
                BrowserBoundCaptureSupport.GetBrowserClaim(context.Agent);

            // No claim, or a claim whose SessionId is not a Guid, means no browser is attached
            // yet.
            if (claim == null || !Guid.TryParse(claim.SessionId, out var sessionId))
            {
                return new AutomaticDialogRoutingResult
                {
                    WaitForAttachedBrowser = true
                };
            }

            var editSessions = GetEditSessions();
            var targetSession = editSessions?.GetSessionIfExists(sessionId);
            // Stricter than IsUsableDialogSession: the socket must be open right now, with no
            // reconnect grace, and the session must belong to the agent's UserId when one is set.
            if (targetSession == null ||
                targetSession.IsRevoked ||
                (context.Agent?.UserId != null &&
                 !string.Equals(targetSession.User?.Name, context.Agent.UserId, StringComparison.OrdinalIgnoreCase)) ||
                targetSession.Socket?.State != System.Net.WebSockets.WebSocketState.Open)
            {
                return new AutomaticDialogRoutingResult
                {
                    WaitForAttachedBrowser = true
                };
            }

            // Compared only when both sides have a browser id, and with ordinal (case-sensitive)
            // comparison; a mismatch means the claimed session now runs in another browser.
            if (!string.IsNullOrWhiteSpace(claim.BrowserId) &&
                !string.IsNullOrWhiteSpace(targetSession.BrowserId) &&
                !string.Equals(claim.BrowserId, targetSession.BrowserId, StringComparison.Ordinal))
            {
                return new AutomaticDialogRoutingResult
                {
                    WaitForAttachedBrowser = true
                };
            }

            // The request is assigned to the claimed session before being returned for direct
            // delivery.
            BrowserBoundCaptureRouting.TryAssignAutomaticDialogToSession(request, sessionId);
            return new AutomaticDialogRoutingResult
            {
                TargetSession = targetSession
            };
        }

        /// <summary>
        /// Static, so it is shared by every instance and subclass. Keys are callback GUID strings.
        /// Entries are added in RequestDialogAsync, removed in its finally, and read by the static
        /// response and replay methods from any thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingDialogInfo> PendingDialogs = new ConcurrentDictionary<string, PendingDialogInfo>();
    }
}
