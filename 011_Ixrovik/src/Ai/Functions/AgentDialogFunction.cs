/*
 * Sends dialog requests from agent functions to connected browser sessions or to capture workers,
 * and waits for the answer on a TaskCompletionSource kept in a static table keyed by a per-call
 * callback id. RequestDialogAsync builds the request. For automatic dialog types it may build a
 * worker job, and it registers the pending entry before offering that job. It then routes
 * delivery, waits under a timeout, and in its finally block removes the entry, ends capture
 * ownership, withdraws the job and restores the agent status. The static handlers complete,
 * acknowledge, replay or reassign those same entries when messages arrive, and each entry's
 * SyncRoot guards its ownership and counters. PendingCaptureJobOwner feeds worker outcomes into
 * the same completion source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.CaptureSidecar;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.UrlProviders;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Base class for agent functions that interact with the user via dialogs.
/// Provides infrastructure for sending dialog requests to the client and waiting for responses.
/// </summary>
public abstract class AgentDialogFunction : BaseAgentFunction
{
    /// <summary>
    /// Used when a caller passes no timeout; a headless call may still shorten it to the worker job
    /// budget plus HeadlessGrace.
    /// </summary>
    protected static readonly TimeSpan DefaultDialogTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Extra time, beyond the worker job's own budget, to let a headless call's dispatch round trip settle.</summary>
    private static readonly TimeSpan HeadlessGrace = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Passing this as the timeout makes RequestDialogAsync create no timeout token, so the wait
    /// then ends only through the caller's cancellation token or an answer.
    /// </summary>
    protected static readonly TimeSpan NoDialogTimeout = Timeout.InfiniteTimeSpan;
    /// <summary>
    /// Minimum gap between two replays of one pending dialog to the same throttle key (one session,
    /// or "broadcast"), unless the replay is forced.
    /// </summary>
    private static readonly TimeSpan DialogReplayThrottle = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Shared by every instance and every static handler. Entries are added in RequestDialogAsync
    /// right before delivery and removed in its finally block, so handlers find an entry while its
    /// caller is still waiting.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingDialogInfo> PendingDialogs = new();

    /// <summary>
    /// May be null; the WaitingForInput and Running status writes are then skipped, but the
    /// broadcasts still happen.
    /// </summary>
    private readonly IAgentRepository _agentRepository;

    protected AgentDialogFunction(ITraceLog traceLog, IAgentRepository agentRepository, Tasks.ITaskService taskService) : base(traceLog)
    {
        _agentRepository = agentRepository;
    }

    /// <summary>
    /// Resolved through the service locator on every call; yields null when there is no provider or
    /// no registration, and callers must tolerate that.
    /// </summary>
    private static IAgentPersistentLogService GetPersistentLogService()
    {
        return DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IAgentPersistentLogService)) as IAgentPersistentLogService;
    }

    /// <summary>
    /// Resolved the same way; a null result makes replay and session selection find no sessions.
    /// </summary>
    private static EditSessions GetEditSessions()
    {
        return DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(EditSessions)) as EditSessions;
    }

    /// <summary>
    /// Falls back to a completed task when no log service is registered, so every caller can await
    /// it unconditionally.
    /// </summary>
    private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
    {
        return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Sends a dialog request to the client and waits for a response.
    /// </summary>
    /// <typeparam name="T">Expected result type</typeparam>
    /// <param name="dialogType">Type of dialog to show (e.g., "question", "selection", "confirmation")</param>
    /// <param name="parameters">Parameters for the dialog</param>
    /// <param name="context">Function call context</param>
    /// <param name="title">Optional dialog title</param>
    /// <param name="description">Optional dialog description</param>
    /// <param name="timeout">Optional timeout (default 5 minutes)</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    /// <returns>The dialog result, or null if cancelled</returns>
    protected async Task<T> RequestDialogAsync<T>(
        string dialogType,
        object parameters,
        AgentFunctionCallContext context,
        string title = null,
        string description = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before anything is registered, so a thrown ArgumentException leaves no
        // pending entry behind.
        if (string.IsNullOrWhiteSpace(dialogType))
        {
            throw new ArgumentException("Dialog type is required", nameof(dialogType));
        }

        // Later steps dereference context.Session directly (its SubscribedAgents), so a missing
        // session is rejected up front.
        if (context?.Session == null)
        {
            throw new ArgumentException("Session context is required for dialog requests", nameof(context));
        }

        // A fresh GUID ties the client's response, accept acks, replays and any worker job back to
        // this one call.
        var callbackId = Guid.NewGuid().ToString();
        // Becomes true only just before a result is deserialized; the finally block uses it to
        // decide whether an interactive dialog counts as dismissed.
        var dialogFinalized = false;
        // Continuations run asynchronously, so whichever thread completes the source (a websocket
        // handler, a worker callback) does not run the rest of this method inline on its own
        // stack.
        var tcs = new TaskCompletionSource<AgentDialogResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A case-insensitive match on "questionnaire" gets its own event type in the persistent
        // log; every other dialog type is logged as "dialog".
        var eventType = string.Equals(dialogType, "questionnaire", StringComparison.OrdinalIgnoreCase)
            ? "questionnaire"
            : "dialog";

        // Create dialog request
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

        // An automatic dialog of an agent may run in a capture worker; a headless
        // call has no browser and can only run it there.
        var automaticDialog = BrowserBoundCaptureRouting.IsAutomaticDialogType(dialogType)
            && context.Agent?.Id is not null;
        // Headless is possible only for automatic dialogs of an agent; an interactive dialog never
        // takes the headless path, whatever the policy says.
        var headless = automaticDialog && context.McpPolicy?.Headless == true;

        // The capture service is looked up only for automatic dialogs and may still be null here.
        var captureService = automaticDialog ? GetCaptureService() : null;
        CaptureIdentity captureIdentity = null;
        CaptureOwnership captureOwnership = null;
        CaptureJob captureJob = null;

        if (automaticDialog)
        {
            // The account the capture runs as, resolved from the tool-call context; it is used
            // both to build the worker job and to choose a browser session.
            captureIdentity = await CaptureWorkerDispatch
                .ResolveIdentityAsync(
                    AgentToolExecutionIdentity.Resolve(context, null),
                    captureService?.Subjects,
                    cancellationToken)
                .ConfigureAwait(false);
            // Ownership is created for every automatic dialog, even when no worker job results; it
            // later decides which browser answer or worker outcome is accepted.
            captureOwnership = new CaptureOwnership(headless, null);

            // Returns null instead of throwing when no job can be built, for example with no live
            // worker, an out-of-scope target, an unresolved page or an exception.
            captureJob = await TryBuildWorkerJobAsync(
                    captureService, dialogType, parameters, captureIdentity, callbackId, headless)
                .ConfigureAwait(false);

            // A headless call has no browser at all, so without a worker job it
            // ends here instead of arming a dialog nothing will ever answer.
            if (headless && captureJob is null)
            {
                // Nothing has been registered yet and the try block starts later, so this early
                // return needs no cleanup.
                TraceLog.Info<AgentDialogFunction>("Headless capture without a capture worker: callbackId=" + callbackId + ", agentId=" + request.AgentId);
                // The failure is returned as T, deserialized from failure JSON, instead of being
                // thrown.
                return JsonConvert.DeserializeObject<T>(CaptureWorkerDispatch.FailureJson(
                    "capture-worker-unavailable",
                    "No capture worker is connected to this Ixrovik node, and a call without an open editor has no browser to capture the page in. "
                    + "An administrator connects one under Settings > Capture service."));
            }
        }

        // Headless with a job skips browser routing. A non-null routing marked as offered sends no
        // agent-dialog-request to any session, while a null routing (interactive dialogs) means
        // normal live-session delivery.
        var routing = headless
            ? new AutomaticDialogRoutingResult { OfferedToWorker = true }
            : ResolveAutomaticDialogRouting(
                dialogType, context, request, captureIdentity, captureOwnership, offeredToWorker: captureJob is not null);

        // True for every interactive dialog, and for automatic ones whose routing still waits for
        // a browser, which includes the worker-offered case. For the headless shortcut it is
        // false, so no status change happens.
        var waitForAttachedBrowser = ShouldUseWaitingForInputStatus(dialogType)
            || routing?.WaitForAttachedBrowser == true;
        if (captureJob is not null)
        {
            // Recorded on the ownership before the entry is published and the job is offered, so
            // the ownership already reflects the workers when the first claim or answer checks it.
            captureOwnership.MarkOfferedToWorkers();
        }

        // The agent's owner takes precedence over the session user; the result is kept on the
        // entry for later log events.
        var userName = context.Agent?.UserId ?? context.Session?.User?.Name;

        // Track pending dialog with context info for debugging
        var pending = new PendingDialogInfo
        {
            Request = request,
            TaskCompletionSource = tcs,
            CreatedAt = DateTime.UtcNow,
            SessionId = context.Session?.SessionId,
            UserId = userName,
            ParentAgentId = context.Agent?.ParentAgentId,
            RunId = context.RunId,
            ToolCallId = context.CurrentToolCall?.ToolCallId,
            EventType = eventType,
            CaptureOwnership = captureOwnership,
            CaptureIdentity = captureIdentity
        };
        // Registration must come before the job is offered or the request is sent; otherwise an
        // immediate answer would find no entry and be dropped.
        PendingDialogs[callbackId] = pending;

        if (captureJob is not null)
        {
            // Offered only once the pending entry and the ownership it shares both
            // exist: a worker that returns immediately must find the entry to
            // complete, and an answer must find the ownership it is compared with.
            captureService.Jobs.Offer(captureJob, new PendingCaptureJobOwner(pending));
        }

        // Everything after registration sits in this try, so the finally block removes the entry
        // on every exit path.
        try
        {
            TraceLog.Info<AgentDialogFunction>($"Sending dialog request: type={dialogType}, callbackId={callbackId}, agentId={request.AgentId}");
            // Awaited before delivery, so a slow log service delays the send.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = context.Agent?.Id ?? Guid.Empty,
                RunId = context.RunId,
                SessionId = context.Session?.SessionId,
                UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                ParentAgentId = context.Agent?.ParentAgentId,
                ToolCallId = context.CurrentToolCall?.ToolCallId,
                EventType = eventType,
                Stage = "requested",
                Status = "waiting",
                Source = "AgentDialogFunction.RequestDialogAsync",
                Summary = $"Requested {dialogType} dialog",
                Payload = request
            });

            // Determine target user for waiting status broadcast
            var targetUserForStatus = context.Session?.User?.Name ?? context.Agent?.UserId;

            // Subscription and status steps need an agent id; without one the request goes out
            // only through the delivery-target path further down.
            if (context.Agent?.Id is not null)
            {
                // Track the agent's session subscription
                if (!context.Session.SubscribedAgents.ContainsKey(context.Agent.Id))
                {
                    // The dictionary serves as a set; its value 0 is not used.
                    context.Session.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                }

                // Set agent status to WaitingForInput
                if (_agentRepository is not null)
                {
                    // A failure to persist the status is logged and ignored, so the dialog is
                    // still delivered.
                    try
                    {
                        if (waitForAttachedBrowser)
                        {
                            await _agentRepository.UpdateAgentStatusAsync(context.Agent.Id, AgentChatStatus.WaitingForInput);
                            TraceLog.Info<AgentDialogFunction>($"Persisted WaitingForInput status for agent {context.Agent.Id}");
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<AgentDialogFunction>($"Failed to persist WaitingForInput status: {ex.Message}");
                    }
                }

                // Broadcast WaitingForInput status to all connections of the agent
                if (!string.IsNullOrWhiteSpace(targetUserForStatus))
                {
                    if (waitForAttachedBrowser)
                    {
                        var waitingData = new WaitingForInputStatusData
                        {
                            State = "waitingForInput",
                            DialogType = dialogType,
                            Title = title,
                            CallbackId = callbackId
                        };
                        // Without a run id, Guid.Empty is sent; seq is fixed at 0 for this status
                        // broadcast.
                        Websockets.BroadcastAgentRunStatus(
                            context.Agent.Id,
                            context.RunId ?? Guid.Empty,
                            targetUserForStatus,
                            seq: 0,
                            waitingData);
                        TraceLog.Info<AgentDialogFunction>($"Broadcast WaitingForInput status for agent {context.Agent.Id}");
                    }

                    // Send dialog request via handled automatic routing or a normal live agent session.
                    if (routing is null)
                    {
                        // Used only for interactive dialogs, where routing is null. The direct
                        // send below can reach the same session again, and HandleDialogAccepted
                        // records the repeated acks as duplicates.
                        Websockets.SendMessageToAgentSubscribers(context.Agent.Id, targetUserForStatus, "agent-dialog-request", request);
                        TraceLog.Info<AgentDialogFunction>($"Broadcast agent-dialog-request to agent subscribers: callbackId={callbackId}, agentId={request.AgentId}, user={targetUserForStatus}");
                    }
                }
                else
                {
                    TraceLog.Warn<AgentDialogFunction>($"Skipping WaitingForInput broadcast for agent {context.Agent.Id} because no user name was available");
                }
            }

            // A session claimed by routing wins; otherwise the interactive fallback, which can
            // return the caller's session even when it is unusable.
            var deliveryTarget = routing?.TargetSession
                ?? ResolveInteractiveDialogSession(context);
            // Logged when delivery goes to a session other than the caller's.
            if (deliveryTarget?.SessionId != context.Session?.SessionId)
            {
                TraceLog.Info<AgentDialogFunction>($"Resolved fallback dialog delivery session {deliveryTarget?.SessionId} for agent {request.AgentId}, callbackId={callbackId}");
            }

            if (deliveryTarget is not null)
            {
                if (context.Agent?.Id is not null)
                {
                    // Subscribing the delivery target lets later replays, which prefer subscribed
                    // sessions, find it again.
                    deliveryTarget.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                }
            }

            // Branch order: claimed session, plain interactive delivery, no session at all, held
            // by workers, background capture, waiting for a browser claim.
            if (routing?.TargetSession is not null)
            {
                if (context.Agent?.Id is not null)
                {
                    routing.TargetSession.SubscribedAgents.TryAdd(context.Agent.Id, 0);
                }
                // TargetSessionId and AttemptId were put on the request during routing, so the
                // claimed browser receives both.
                await Websockets.SendMessageToUserSession(routing.TargetSession, "agent-dialog-request", request);
                TraceLog.Info<AgentDialogFunction>($"Sent automatic dialog request to claimed session: callbackId={callbackId}, agentId={request.AgentId}, targetSessionId={request.TargetSessionId}");
            }
            else if (routing is null && deliveryTarget is not null)
            {
                await Websockets.SendMessageToUserSession(deliveryTarget, "agent-dialog-request", request);
            }
            else if (routing is null)
            {
                // The entry stays registered, so a later replay or response can still complete it
                // before the timeout.
                TraceLog.Warn<AgentDialogFunction>($"No live session available to deliver dialog request: callbackId={callbackId}, agentId={request.AgentId}");
            }
            else if (routing.OfferedToWorker)
            {
                // The workers hold the job now: no connected browser may have one of
                // its own running beside it.
                TraceLog.Info<AgentDialogFunction>($"Offered automatic capture to a capture worker: callbackId={callbackId}, agentId={request.AgentId}, job={captureJob.JobId}");
            }
            else if (request.BackgroundCapture)
            {
                // Tries to hand this and any other waiting background capture of the owner to a
                // connected session. If none takes it, the dialog keeps waiting for a later
                // assignment or the timeout.
                await TryDeliverPendingBackgroundCaptureToConnectedOwnerAsync(pending.SessionUserName).ConfigureAwait(false);
            }
            else
            {
                TraceLog.Info<AgentDialogFunction>($"Keeping automatic dialog pending until a browser claim is attached: callbackId={callbackId}, agentId={request.AgentId}");
            }

            // Wait for response with timeout
            var effectiveTimeout = timeout ?? DefaultDialogTimeout;
            // Example: with a job budget of 60 s and a grace of 10 s, a 5-minute timeout becomes
            // 70 s; a 30 s timeout is kept.
            if (headless && captureService is not null
                && effectiveTimeout > captureService.Options.JobBudget + HeadlessGrace)
            {
                // A headless wait lasts no longer than the worker job's budget
                // plus the grace period.
                effectiveTimeout = captureService.Options.JobBudget + HeadlessGrace;
            }
            // The infinite sentinel is matched exactly; any other value arms a timeout token.
            var noTimeout = effectiveTimeout == Timeout.InfiniteTimeSpan;
            // In the no-timeout case timeoutCts stays null, and the catch below tests noTimeout
            // before touching it.
            using var timeoutCts = noTimeout ? null : new CancellationTokenSource(effectiveTimeout);
            using var linkedCts = noTimeout
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                : CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

            // Use a reasonable max wait time for the task, or no max if NoDialogTimeout
            AgentDialogResponse response;
            try
            {
                // Either the timeout or the caller's token cancels the source. The registration is
                // disposed right after the await, and a cancellation landing after completion is a
                // no-op for TrySetCanceled.
                using var registration = linkedCts.Token.Register(() => tcs.TrySetCanceled());
                // A cancelled source makes this await throw TaskCanceledException, which the catch
                // below turns into a default result.
                response = await tcs.Task.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Counts as a timeout only when the timeout token itself fired; a cancellation by
                // the caller is logged at Info and not persisted.
                if (noTimeout || !timeoutCts.IsCancellationRequested)
                {
                    TraceLog.Info<AgentDialogFunction>($"Dialog request was cancelled for callbackId={callbackId}");
                }
                else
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
                        EventType = eventType,
                        Stage = "timed-out",
                        Status = "timeout",
                        Source = "AgentDialogFunction.RequestDialogAsync",
                        Summary = $"{dialogType} dialog timed out",
                        Success = false
                    });
                }
                // Cancellation and timeout return default(T), null for reference types, instead of
                // throwing; dialogFinalized stays false.
                return default;
            }

            // Parse response
            if (response is null)
            {
                // Reached when the source was completed with a null response; it is handled like a
                // cancellation.
                TraceLog.Warn<AgentDialogFunction>($"Dialog response was null for callbackId={callbackId}");
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = context.Agent?.Id ?? Guid.Empty,
                    RunId = context.RunId,
                    SessionId = context.Session?.SessionId,
                    UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                    ParentAgentId = context.Agent?.ParentAgentId,
                    ToolCallId = context.CurrentToolCall?.ToolCallId,
                    EventType = eventType,
                    Stage = "cancelled",
                    Status = "cancelled",
                    Source = "AgentDialogFunction.RequestDialogAsync",
                    Summary = $"{dialogType} dialog completed without a response",
                    Success = false
                });
                return default;
            }

            // Cancelled is checked before Error, so a cancelled response that also carries an
            // error is logged as cancelled.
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
                    EventType = eventType,
                    Stage = "cancelled",
                    Status = "cancelled",
                    Source = "AgentDialogFunction.RequestDialogAsync",
                    Summary = $"{dialogType} dialog was cancelled by the user",
                    Success = false
                });
                return default;
            }

            // An error response returns default(T) and leaves the dialog unfinalized, so an
            // interactive dialog counts as dismissed.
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
                    EventType = eventType,
                    Stage = "error",
                    Status = "error",
                    Source = "AgentDialogFunction.RequestDialogAsync",
                    Summary = $"{dialogType} dialog returned an error",
                    Success = false,
                    Error = response.Error
                });
                return default;
            }

            // An empty result is logged as a success but still returns default(T). dialogFinalized
            // stays false, so an interactive dialog also counts as dismissed.
            if (string.IsNullOrEmpty(response.ResultJson))
            {
                TraceLog.Info<AgentDialogFunction>($"Dialog returned empty result for callbackId={callbackId}");
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = context.Agent?.Id ?? Guid.Empty,
                    RunId = context.RunId,
                    SessionId = context.Session?.SessionId,
                    UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                    ParentAgentId = context.Agent?.ParentAgentId,
                    ToolCallId = context.CurrentToolCall?.ToolCallId,
                    EventType = eventType,
                    Stage = "answered",
                    Status = "completed",
                    Source = "AgentDialogFunction.RequestDialogAsync",
                    Summary = $"{dialogType} dialog returned an empty result",
                    Success = true
                });
                return default;
            }

            // The logged result is sanitized, because capture results can carry large image or
            // HTML payloads.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = context.Agent?.Id ?? Guid.Empty,
                RunId = context.RunId,
                SessionId = context.Session?.SessionId,
                UserId = context.Agent?.UserId ?? context.Session?.User?.Name,
                ParentAgentId = context.Agent?.ParentAgentId,
                ToolCallId = context.CurrentToolCall?.ToolCallId,
                EventType = eventType,
                Stage = "answered",
                Status = "completed",
                Source = "AgentDialogFunction.RequestDialogAsync",
                Summary = $"{dialogType} dialog answered",
                Result = SanitizeDialogResultForLogging(dialogType, response.ResultJson),
                Success = true
            });
            // Set before deserializing; if deserialization throws, the catch rethrows but the
            // dialog already counts as finalized.
            dialogFinalized = true;
            return JsonConvert.DeserializeObject<T>(response.ResultJson);
        }
        catch (Exception ex)
        {
            // Logged and rethrown unchanged; the finally block still runs.
            TraceLog.Error<AgentDialogFunction>($"Error in dialog request for callbackId={callbackId}", ex);
            throw;
        }
        finally
        {
            // Removed first, so late responses, accept acks and replays find nothing for this
            // callback.
            PendingDialogs.TryRemove(callbackId, out _);

            // End the capture's ownership under its lock and withdraw any job
            // still offered to the workers.
            if (captureOwnership is not null)
            {
                // The same lock guards the ownership in HandleDialogResponse and
                // AssignPendingBackgroundCapturesToSession, so cancelling cannot interleave with a
                // claim or a completion check.
                lock (pending.SyncRoot)
                {
                    captureOwnership.Cancel("dialog-ended");
                }

                // The job was built with this callback id, so it is withdrawn by the same key;
                // nothing happens when no job was offered.
                captureService?.Jobs.Withdraw(callbackId);
            }

            // An interactive dialog that ended without an answer counts as dismissed.
            if (!dialogFinalized && ShouldUseWaitingForInputStatus(dialogType))
            {
                // Written on the shared call context for the caller to read; automatic dialogs
                // never set it.
                context.InteractiveDialogDismissed = true;
            }

            // Here the session user comes before the agent owner, matching the user chosen for the
            // WaitingForInput broadcast.
            var targetUserForStatus = context.Session?.User?.Name ?? context.Agent?.UserId;

            // Restore the agent to Running
            if (waitForAttachedBrowser && context.Agent?.Id is not null)
            {
                // Failures are caught and logged, so a status error cannot replace the method's
                // return value or its exception.
                try
                {
                    if (_agentRepository is not null)
                    {
                        // Runs under the same waitForAttachedBrowser flag as the WaitingForInput
                        // write, so status is restored only where it was changed.
                        await _agentRepository.UpdateAgentStatusAsync(context.Agent.Id, AgentChatStatus.Running);
                    }

                    if (!string.IsNullOrWhiteSpace(targetUserForStatus))
                    {
                        // Broadcast Running status to restore agent
                        var runningData = new AgentStatusUpdateData
                        {
                            State = "running"
                        };
                        Websockets.BroadcastAgentRunStatus(
                            context.Agent.Id,
                            context.RunId ?? Guid.Empty,
                            targetUserForStatus,
                            seq: 0,
                            runningData);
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
    /// Handles a dialog response from the client.
    /// Called by MessageProcessor when a dialog response is received.
    /// </summary>
    /// <param name="response">The dialog response</param>
    /// <returns>True if the response was matched to a pending dialog</returns>
    public static bool HandleDialogResponse(AgentDialogResponse response)
    {
        // A response without a callback id cannot be matched and is reported as unmatched.
        if (response is null || string.IsNullOrEmpty(response.CallbackId))
        {
            return false;
        }

        // An unknown callback (finished, timed out or never issued) returns false.
        if (PendingDialogs.TryGetValue(response.CallbackId, out var pending))
        {
            // A capture answer is accepted only from the current owner of the capture.
            if (pending.CaptureOwnership is { } ownership)
            {
                bool completed;
                string ownerDescription;
                lock (pending.SyncRoot)
                {
                    // The ownership compares the sending session and attempt id with its current
                    // owner; an answer from any other session or attempt is refused.
                    completed = ownership.TryCompleteFromBrowser(response.SessionId, response.AttemptId);
                    // Captured inside the lock so the refusal log shows the owner state that was
                    // actually compared.
                    ownerDescription = $"{ownership.Kind} session={ownership.BrowserSessionId} attempt={ownership.AttemptId}";
                }

                if (!completed)
                {
                    // This static path has no instance TraceLog, so the logger is resolved and
                    // skipped if none is available.
                    TraceLogResolver.Resolve()?.Info<AgentDialogFunction>($"Refused a capture answer that is not the current owner's: callbackId={response.CallbackId}, " +
                        $"from session={response.SessionId} attempt={response.AttemptId ?? "(none)"}; owner {ownerDescription}");
                    return false;
                }
            }

            // Logged only when the request's agent id parses as a GUID; the log call is not
            // awaited, and RunId is left null.
            if (Guid.TryParse(pending.Request?.AgentId, out var agentId))
            {
                _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = null,
                    EventType = string.Equals(pending.Request?.DialogType, "questionnaire", StringComparison.OrdinalIgnoreCase)
                        ? "questionnaire"
                        : "dialog",
                    Stage = "response-received",
                    Status = response.Cancelled ? "cancelled" : "received",
                    Source = "AgentDialogFunction.HandleDialogResponse",
                    Summary = $"Dialog response received",
                    Result = SanitizeDialogResultForLogging(pending.Request?.DialogType, response.ResultJson),
                    Success = !response.Cancelled && string.IsNullOrEmpty(response.Error),
                    Error = response.Error
                });
            }

            // TrySetResult returns false once the source has already completed, for example by
            // timeout or a worker, so only the first accepted answer wins.
            return pending.TaskCompletionSource.TrySetResult(response);
        }

        return false;
    }

    /// <summary>
    /// Records a UI acknowledgement that a dialog was shown; it returns true on every path,
    /// including malformed or unknown acks.
    /// </summary>
    public static bool HandleDialogAccepted(AgentDialogAcceptedRequest request, Guid sessionId)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.CallbackId))
        {
            return true;
        }

        if (!PendingDialogs.TryGetValue(request.CallbackId, out var pending) || pending?.Request is null)
        {
            return true;
        }

        var now = DateTime.UtcNow;
        var firstAccept = false;
        int acceptedCount;
        // The counter and the first-accept fields change under the entry's lock, so concurrent
        // acks from several sessions produce exactly one first accept.
        lock (pending.SyncRoot)
        {
            pending.AcceptedCount++;
            acceptedCount = pending.AcceptedCount;
            if (pending.FirstAcceptedAt is null)
            {
                pending.FirstAcceptedAt = now;
                // A Guid.Empty session id is stored as null.
                pending.FirstAcceptedSessionId = sessionId == Guid.Empty ? null : sessionId;
                pending.FirstAcceptedTerminalInstanceId = request.TerminalInstanceId;
                firstAccept = true;
            }
        }

        if (Guid.TryParse(pending.Request.AgentId, out var agentId))
        {
            var diagnosticMessage = $"callbackId={pending.Request.CallbackId}; dialogType={pending.Request.DialogType}; acceptedCount={acceptedCount}; terminalInstanceId={request.TerminalInstanceId}";
            // Example: a second ack gives acceptedCount 2 and records a
            // "dialog-accepted-duplicate" note with status "duplicate".
            AgentRunDiagnosticsStore.RecordNote(agentId, firstAccept ? "dialog-accepted" : "dialog-accepted-duplicate", diagnosticMessage, now);
            _ = LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = pending.RunId,
                SessionId = sessionId == Guid.Empty ? pending.SessionId : sessionId,
                UserId = pending.UserId,
                ParentAgentId = pending.ParentAgentId,
                ToolCallId = pending.ToolCallId,
                EventType = pending.EventType ?? "dialog",
                Stage = "accepted",
                Status = firstAccept ? "accepted" : "duplicate",
                Source = "AgentDialogFunction.HandleDialogAccepted",
                Summary = firstAccept ? $"{pending.Request.DialogType} dialog accepted by UI" : $"{pending.Request.DialogType} dialog duplicate accept ack",
                Metadata = new { pending.Request.CallbackId, pending.Request.DialogType, SessionId = sessionId, request.TerminalInstanceId, AcceptedCount = acceptedCount, FirstAccept = firstAccept },
                Success = true
            });
        }

        return true;
    }

    /// <summary>
    /// Resends a still-pending request and returns how many sessions it was sent to; it returns 0
    /// for unknown callbacks, throttled calls or no usable session.
    /// </summary>
    public static async Task<int> ReplayPendingDialogAsync(string callbackId, string reason, Guid? targetSessionId = null, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(callbackId) || !PendingDialogs.TryGetValue(callbackId, out var pendingInfo) || pendingInfo?.Request is null)
        {
            return 0;
        }

        var now = DateTime.UtcNow;
        // The throttle check and its timestamps are updated together under the lock, so two
        // concurrent replays to the same key within the throttle send once.
        lock (pendingInfo.SyncRoot)
        {
            var throttleKey = GetReplayThrottleKey(targetSessionId);
            // Example: a broadcast replay at 0 s is sent, and another at 0.5 s returns 0. A replay
            // targeted at one session at 0.5 s uses its own "session:" key and still goes out.
            if (!force && pendingInfo.LastReplayAtByTarget.TryGetValue(throttleKey, out var lastReplayAt) && now - lastReplayAt < DialogReplayThrottle)
            {
                return 0;
            }

            // The counters advance even when no session is found afterwards.
            pendingInfo.LastReplayAt = now;
            pendingInfo.LastReplayAtByTarget[throttleKey] = now;
            pendingInfo.ReplayCount++;
        }

        // Materialized once, so the returned count and the logged count match the sessions
        // actually sent to.
        var sessions = ResolveReplaySessions(pendingInfo, targetSessionId).ToList();
        foreach (var session in sessions)
        {
            if (Guid.TryParse(pendingInfo.Request.AgentId, out var agentId))
            {
                session.SubscribedAgents.TryAdd(agentId, 0);
            }
            // Sent one session at a time, awaiting each send.
            await Websockets.SendMessageToUserSession(session, "agent-dialog-request", pendingInfo.Request).ConfigureAwait(false);
        }

        if (Guid.TryParse(pendingInfo.Request.AgentId, out var diagnosticAgentId))
        {
            var diagnosticMessage = $"callbackId={pendingInfo.Request.CallbackId}; dialogType={pendingInfo.Request.DialogType}; reason={reason}; sessions={sessions.Count}";
            AgentRunDiagnosticsStore.RecordNote(diagnosticAgentId, "dialog-replayed", diagnosticMessage, now);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = diagnosticAgentId,
                RunId = pendingInfo.RunId,
                SessionId = targetSessionId ?? pendingInfo.SessionId,
                UserId = pendingInfo.UserId,
                ParentAgentId = pendingInfo.ParentAgentId,
                ToolCallId = pendingInfo.ToolCallId,
                EventType = pendingInfo.EventType ?? "dialog",
                Stage = "replayed",
                Status = sessions.Count > 0 ? "sent" : "no-session",
                Source = "AgentDialogFunction.ReplayPendingDialogAsync",
                Summary = $"{pendingInfo.Request.DialogType} dialog replay requested",
                Metadata = new { pendingInfo.Request.CallbackId, pendingInfo.Request.DialogType, Reason = reason, SessionCount = sessions.Count, TargetSessionId = targetSessionId },
                Success = sessions.Count > 0
            }).ConfigureAwait(false);
        }

        return sessions.Count;
    }

    /// <summary>
    /// A null or empty target shares the "broadcast" key, matching how ResolveReplaySessions treats
    /// them.
    /// </summary>
    private static string GetReplayThrottleKey(Guid? targetSessionId)
    {
        return targetSessionId.HasValue && targetSessionId.Value != Guid.Empty
            ? $"session:{targetSessionId.Value:D}"
            : "broadcast";
    }

    /// <summary>
    /// Replays every pending dialog of the given agents that routing allows for this session, and
    /// returns the total number of sends.
    /// </summary>
    public static async Task<int> ReplayPendingDialogsForSessionAsync(IEnumerable<Guid> agentIds, Guid sessionId, string reason)
    {
        if (agentIds is null || sessionId == Guid.Empty)
        {
            return 0;
        }

        // Agent ids are matched as case-insensitive strings against the id stored on each request.
        var agentIdStrings = new HashSet<string>(agentIds.Select(id => id.ToString()), StringComparer.OrdinalIgnoreCase);
        // A snapshot of matching callback ids is taken first, because replay awaits sends while
        // other calls may add or remove entries.
        var callbackIds = PendingDialogs.Values
            .Where(p => p?.Request is not null
                && !string.IsNullOrEmpty(p.Request.AgentId)
                && agentIdStrings.Contains(p.Request.AgentId)
                && BrowserBoundCaptureRouting.ShouldReplayPendingDialogToSession(p.Request, sessionId))
            .Select(p => p.Request.CallbackId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var replayed = 0;
        foreach (var callbackId in callbackIds)
        {
            // Each replay targets this session, so throttling is keyed per session.
            replayed += await ReplayPendingDialogAsync(callbackId, reason, sessionId).ConfigureAwait(false);
        }

        return replayed;
    }

    /// <summary>
    /// With a target, returns that one session if it is usable and routing allows it. Otherwise it
    /// takes the usable, allowed connected sessions, narrows them to those subscribed to the agent,
    /// and falls back to just the first one.
    /// </summary>
    private static IEnumerable<EditSession> ResolveReplaySessions(PendingDialogInfo pendingInfo, Guid? targetSessionId)
    {
        var editSessions = GetEditSessions();
        if (editSessions is null || pendingInfo?.Request is null)
        {
            return [];
        }

        if (targetSessionId.HasValue && targetSessionId.Value != Guid.Empty)
        {
            var targeted = editSessions.GetSessionIfExists(targetSessionId.Value);
            return IsUsableDialogSession(targeted, pendingInfo.SessionUserName)
                && BrowserBoundCaptureRouting.ShouldReplayPendingDialogToSession(pendingInfo.Request, targetSessionId.Value)
                ? [targeted]
                : [];
        }

        var hasAgentId = Guid.TryParse(pendingInfo.Request.AgentId, out var agentId);

        var sessions = editSessions.GetConnectedSessions()
            .Where(session => IsUsableDialogSession(session, pendingInfo.SessionUserName))
            .Where(session => BrowserBoundCaptureRouting.ShouldReplayPendingDialogToSession(pendingInfo.Request, session.SessionId))
            .ToList();

        var subscribedSessions = hasAgentId
            ? sessions
                .Where(session => session.SubscribedAgents.ContainsKey(agentId))
                .ToList()
            : new List<EditSession>();
        // Example: with three usable sessions of which one is subscribed, the replay goes to that
        // one; with none subscribed it goes to the first only.
        return subscribedSessions.Count > 0
            ? subscribedSessions
            : sessions.Take(1);
    }

    /// <summary>
    /// Gets the number of pending dialogs.
    /// </summary>
    public static int PendingDialogCount => PendingDialogs.Count;

    /// <summary>
    /// Resolves the agent id that owns the dialog for the given callback id, if any.
    /// </summary>
    public static bool TryGetAgentIdForCallback(string callbackId, out Guid agentId)
    {
        // Set before any check, so the out value is defined on every false path.
        agentId = Guid.Empty;
        if (string.IsNullOrEmpty(callbackId))
        {
            return false;
        }

        if (!PendingDialogs.TryGetValue(callbackId, out var pending) || pending?.Request is null)
        {
            return false;
        }

        // Also false when the stored agent id is not a GUID.
        return Guid.TryParse(pending.Request.AgentId, out agentId);
    }

    /// <summary>
    /// Returns the dialog requests whose AgentId is in the provided set, so that
    /// in-flight dialogs can be re-delivered to a reconnecting session.
    /// </summary>
    public static List<AgentDialogRequest> GetPendingDialogsForAgents(IEnumerable<Guid> agentIds)
    {
        // agentIds is enumerated directly, so it must not be null.
        var agentIdStrings = new HashSet<string>(
            agentIds.Select(id => id.ToString()),
            StringComparer.OrdinalIgnoreCase);

        return PendingDialogs.Values
            .Where(p => !string.IsNullOrEmpty(p.Request.AgentId) && agentIdStrings.Contains(p.Request.AgentId))
            .Select(p => p.Request)
            .ToList();
    }

    /// <summary>
    /// Same selection as GetPendingDialogsForAgents, further filtered by routing's per-session
    /// replay rule.
    /// </summary>
    public static List<AgentDialogRequest> GetPendingDialogsForSession(IEnumerable<Guid> agentIds, Guid sessionId)
    {
        var agentIdStrings = new HashSet<string>(
            agentIds.Select(id => id.ToString()),
            StringComparer.OrdinalIgnoreCase);

        return PendingDialogs.Values
            .Where(p => !string.IsNullOrEmpty(p.Request.AgentId) && agentIdStrings.Contains(p.Request.AgentId))
            .Select(p => p.Request)
            .Where(request => BrowserBoundCaptureRouting.ShouldReplayPendingDialogToSession(request, sessionId))
            .ToList();
    }

    /// <summary>
    /// Builds snapshots of every registered request with its timing and counters, and lets routing
    /// filter and shape them for the given agents and session.
    /// </summary>
    public static List<PendingDialogDiagnosticsRecord> GetPendingDialogDiagnosticsForSession(IEnumerable<Guid> agentIds, Guid sessionId)
    {
        return BrowserBoundCaptureRouting.BuildPendingDialogDiagnostics(
            PendingDialogs.Values
                .Where(p => p?.Request is not null)
                .Select(p => new PendingDialogSnapshot(p.Request, p.CreatedAt, p.AcceptedCount, p.FirstAcceptedAt, p.ReplayCount)),
            agentIds,
            sessionId);
    }

    /// <summary>
    /// Compares the agent id string case-insensitively against each registered request.
    /// </summary>
    public static int GetPendingDialogCountForAgent(Guid agentId)
    {
        var agentIdString = agentId.ToString();
        return PendingDialogs.Values.Count(p =>
            p?.Request is not null &&
            string.Equals(p.Request.AgentId, agentIdString, StringComparison.OrdinalIgnoreCase));
    }

    private static string SanitizeDialogResultForLogging(string dialogType, string resultJson)
    {
        // Null, empty or whitespace results are returned unchanged.
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return resultJson;
        }

        // A screenshot capture is both huge (decoded image pixels) and a security
        // liability in a log store. Sanitize any oversized result generically so a
        // future large-payload dialog can't reintroduce the same multi-MB log bloat.
        if (string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dialogType, "capture-page-dom", StringComparison.OrdinalIgnoreCase)
            || resultJson.Length > 4096)
        {
            // Example: a 10 KB DOM capture whose html field shrinks to the placeholder is returned
            // compacted. If it is still above 4096 characters, or is not a JSON object, it falls
            // through to truncation.
            try
            {
                var obj = Newtonsoft.Json.Linq.JToken.Parse(resultJson);
                if (obj["image"] is Newtonsoft.Json.Linq.JObject img && img["dataUrl"] is not null)
                {
                    img["dataUrl"] = "[omitted image data]";
                }

                if (obj["imageDataUrl"] is not null)
                {
                    obj["imageDataUrl"] = "[omitted image data]";
                }

                if (obj["html"] is not null)
                {
                    obj["html"] = "[omitted html payload]";
                }

                // Compact formatting may rewrite even a small screenshot result whose fields were
                // not replaced.
                var trimmed = obj.ToString(Formatting.None);
                if (trimmed.Length <= 4096)
                {
                    return trimmed;
                }
            }
            catch
            {
                // Not a JSON object (or unparseable); fall through to the hard truncation below.
            }
        }

        // Example: a 5000-character result that did not shrink is logged as its first 4096
        // characters plus "...(truncated)".
        return resultJson.Length <= 4096 ? resultJson : resultJson.Substring(0, 4096) + "...(truncated)";
    }

    private static bool ShouldUseWaitingForInputStatus(string dialogType)
    {
        // Interactive here means not an automatic dialog type; only those set WaitingForInput and
        // count as dismissed.
        return !BrowserBoundCaptureRouting.IsAutomaticDialogType(dialogType);
    }

    private static bool IsUsableDialogSession(EditSession session, string expectedUserName)
    {
        if (session is null || session.IsRevoked)
        {
            return false;
        }

        // A session without a live transport still counts while its reconnect grace lasts, so a
        // briefly disconnected browser can still receive or replay a dialog.
        if (!session.HasActiveTransport)
        {
            if (!session.ReconnectGraceExpiresUtc.HasValue || session.ReconnectGraceExpiresUtc.Value <= DateTime.UtcNow)
            {
                return false;
            }
        }

        // User names match case-insensitively; an empty expected name accepts a session of any
        // user.
        if (!string.IsNullOrWhiteSpace(expectedUserName))
        {
            return string.Equals(session.User?.Name, expectedUserName, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Tries, in order: the caller's session if usable, the first usable connected session
    /// subscribed to the agent, the first usable one, and finally the caller's session even if
    /// unusable.
    /// </summary>
    private static EditSession ResolveInteractiveDialogSession(AgentFunctionCallContext context)
    {
        if (context is null)
        {
            return null;
        }

        var expectedUserName = context.Agent?.UserId ?? context.Session?.User?.Name;
        if (IsUsableDialogSession(context.Session, expectedUserName))
        {
            return context.Session;
        }

        var editSessions = GetEditSessions();
        var connectedSessions = editSessions?.GetConnectedSessions();
        if (connectedSessions is null)
        {
            // Without EditSessions, the caller's session is returned without further checks.
            return context.Session;
        }

        var agentId = context.Agent?.Id;
        EditSession fallback = null;
        foreach (var session in connectedSessions)
        {
            if (!IsUsableDialogSession(session, expectedUserName))
            {
                continue;
            }

            if (agentId.HasValue && session.SubscribedAgents.ContainsKey(agentId.Value))
            {
                return session;
            }

            fallback ??= session;
        }

        return fallback ?? context.Session;
    }

    /// <summary>
    /// Returns null for non-automatic or agentless calls, which the caller treats as normal
    /// live-session delivery.
    /// </summary>
    private AutomaticDialogRoutingResult ResolveAutomaticDialogRouting(
        string dialogType,
        AgentFunctionCallContext context,
        AgentDialogRequest request,
        CaptureIdentity captureIdentity,
        CaptureOwnership captureOwnership,
        bool offeredToWorker)
    {
        if (!BrowserBoundCaptureRouting.IsAutomaticDialogType(dialogType) || context?.Agent?.Id is null)
        {
            return null;
        }

        // The request is prepared before any routing decision, so all three outcomes below carry
        // the prepared request.
        BrowserBoundCaptureRouting.PrepareAutomaticDialogRequest(request);

        if (offeredToWorker)
        {
            // Not a second job: while the workers own the capture, offering one
            // to a browser tab too would run it twice at once.
            return new AutomaticDialogRoutingResult { WaitForAttachedBrowser = true, OfferedToWorker = true };
        }

        // The capture identity's user is preferred when choosing the owner's browser session.
        var targetSession = TrySelectBackgroundCaptureSession(context, captureIdentity?.UserId);
        if (targetSession is not null)
        {
            // The selected browser session claims the capture through its ownership.
            var attemptId = captureOwnership?.AssignBrowser(targetSession.SessionId);
            // Proceeds when there is no ownership, or when the ownership accepted the browser and
            // issued an attempt id; a refused assignment falls through to waiting.
            if (captureOwnership is null || attemptId is not null)
            {
                BrowserBoundCaptureRouting.TryAssignAutomaticDialogToSession(request, targetSession.SessionId);
                // The attempt id travels with the request; HandleDialogResponse compares the
                // answer's attempt id with the ownership's.
                request.AttemptId = attemptId;
                return new AutomaticDialogRoutingResult { TargetSession = targetSession };
            }
        }

        // No session could claim it now; the dialog waits until
        // AssignPendingBackgroundCapturesToSession hands it to a browser that attaches later.
        return new AutomaticDialogRoutingResult { WaitForAttachedBrowser = true };
    }

    private static EditSession TrySelectBackgroundCaptureSession(AgentFunctionCallContext context, string accountUserName)
    {
        var editSessions = GetEditSessions();
        if (editSessions is null)
        {
            return null;
        }

        // Owner order: capture account, then agent owner, then session user; with no name at all
        // no session is chosen.
        var ownerName = accountUserName ?? context?.Agent?.UserId ?? context?.Session?.User?.Name;
        if (string.IsNullOrWhiteSpace(ownerName))
        {
            return null;
        }

        var candidates = editSessions.GetConnectedSessions()
            ?.Where(session => IsUsableDialogSession(session, ownerName))
            .ToList();

        // Also covers a null session list, since the null-conditional leaves candidates null.
        if (candidates is not { Count: > 0 })
        {
            return null;
        }

        // The agent's target store and item, together with the caller's session id, are passed to
        // routing's selection among the candidates.
        var target = BrowserBoundCaptureSupport.BuildTargetContext(context?.Agent, (Agent)null);
        return BrowserBoundCaptureRouting.SelectBackgroundCaptureSession(candidates, context?.Session?.SessionId, target?.Store, target?.ItemId);
    }

    /// <summary>
    /// Assigns every background capture still waiting for the user of
    /// <paramref name="session"/> to that session and returns the assigned requests.
    /// </summary>
    public static List<AgentDialogRequest> AssignPendingBackgroundCapturesToSession(EditSession session)
    {
        // Scans every registered entry, not just one agent's, and returns the requests this
        // session has claimed.
        var assigned = new List<AgentDialogRequest>();
        // Revoked sessions and sessions without a user name receive nothing.
        if (session is null || session.IsRevoked || string.IsNullOrWhiteSpace(session.User?.Name))
        {
            return assigned;
        }

        var editSessions = GetEditSessions();
        foreach (var pending in PendingDialogs.Values)
        {
            var request = pending?.Request;
            if (request is null || !request.BackgroundCapture)
            {
                continue;
            }

            var ownerName = pending.SessionUserName;
            // The session must be usable for the entry's owner; other users' captures are skipped.
            if (string.IsNullOrWhiteSpace(ownerName) || !IsUsableDialogSession(session, ownerName))
            {
                continue;
            }

            bool claimed;
            lock (pending.SyncRoot)
            {
                // A missing, unparseable or empty target id counts as no current target.
                var targetSessionId = Guid.TryParse(request.TargetSessionId, out var tid) && tid != Guid.Empty ? tid : (Guid?)null;
                // Reachability is stricter than usability: the current target needs a live
                // transport, and reconnect grace does not count.
                var targetReachable = targetSessionId != null && IsReachableOwnerSession(editSessions?.GetSessionIfExists(targetSessionId.Value), ownerName);

                if (pending.CaptureOwnership is { } ownership)
                {
                    // With ownership, routing decides the claim, given whether the current target
                    // is still reachable; a refused claim skips this entry.
                    var attemptId = BrowserBoundCaptureRouting.TryClaimForSession(ownership, session.SessionId, targetReachable);
                    claimed = attemptId is not null;
                    if (!claimed)
                    {
                        continue;
                    }
                    BrowserBoundCaptureRouting.TryAssignAutomaticDialogToSession(request, session.SessionId);
                    request.AttemptId = attemptId;
                }
                else if (targetReachable)
                {
                    claimed = false;
                    continue;
                }
                else
                {
                    BrowserBoundCaptureRouting.TryAssignAutomaticDialogToSession(request, session.SessionId);
                    claimed = true;
                }
            }

            // Subscribing and collecting happen after the lock is released.
            if (claimed)
            {
                if (Guid.TryParse(request.AgentId, out var agentId))
                {
                    session.SubscribedAgents.TryAdd(agentId, 0);
                }

                // This method sends nothing; callers must deliver the returned requests
                // themselves.
                assigned.Add(request);
            }
        }

        return assigned;
    }

    /// <summary>
    /// Unlike IsUsableDialogSession, this requires an active transport and a non-empty expected
    /// user name.
    /// </summary>
    private static bool IsReachableOwnerSession(EditSession session, string expectedUserName)
    {
        if (session is null || session.IsRevoked || !session.HasActiveTransport)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedUserName))
        {
            return false;
        }

        return string.Equals(session.User?.Name, expectedUserName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Goes through the owner's usable sessions in order and stops after the first session that was
    /// assigned any capture; it returns whether one was.
    /// </summary>
    private static async Task<bool> TryDeliverPendingBackgroundCaptureToConnectedOwnerAsync(string ownerName)
    {
        var editSessions = GetEditSessions();
        if (string.IsNullOrWhiteSpace(ownerName) || editSessions is null)
        {
            return false;
        }

        foreach (var ownerSession in editSessions.GetConnectedSessions().Where(s => IsUsableDialogSession(s, ownerName)))
        {
            // The assignment covers every pending background capture of that owner, not only the
            // one that triggered the call.
            var requests = AssignPendingBackgroundCapturesToSession(ownerSession);
            foreach (var request in requests)
            {
                await Websockets.SendMessageToUserSession(ownerSession, "agent-dialog-request", request).ConfigureAwait(false);
            }

            if (requests.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves the capture service, if one is registered.
    /// </summary>
    private static CaptureService GetCaptureService()
    {
        return DependencyInjection.ServiceLocator.ServiceProvider?
            .GetService(typeof(CaptureService)) as CaptureService;
    }

    /// <summary>
    /// Builds the worker job an automatic dialog can be run as, when it could be:
    /// its page has to resolve as the capture's own account here. Building it only
    /// reads that; offering it to the workers is a separate, later step, once the
    /// pending entry the dialog waits on exists.
    /// </summary>
    private async Task<CaptureJob> TryBuildWorkerJobAsync(
        CaptureService captureService, string dialogType, object parameters,
        CaptureIdentity identity, string callbackId, bool headless)
    {
        // Each check returns null rather than a job; any exception is also turned into null, so
        // the dialog falls back to browser routing or to the headless failure.
        try
        {
            // Requires a service, a bindable identity and a dialog type the workers handle.
            if (captureService is null || identity?.IsBindable != true || !CaptureWorkerDispatch.IsWorkerDialogType(dialogType))
            {
                return null;
            }

            // Without a live worker for "cms" there is no job to offer.
            if (!captureService.Workers.HasLiveWorker("cms"))
            {
                return null;
            }

            if (!CaptureWorkerDispatch.TryReadTarget(parameters, out var target, out var selector)
                || !CaptureWorkerDispatch.IsWorkerScope(dialogType, selector, !headless && IsTargetOpenInSessionOf(identity.UserId, target)))
            {
                return null;
            }

            // The target page is resolved as the capture identity; a null outcome means it did not
            // resolve for that account here.
            var resolveOutcome = await CaptureWorkerDispatch
                .ResolveAsAsync(DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(PageResolveService)) as PageResolveService, identity, target)
                .ConfigureAwait(false);

            if (resolveOutcome is null)
            {
                TraceLog.Info<AgentDialogFunction>($"Capture worker dispatch skipped for callbackId={callbackId}: the page did not resolve as the capture's account here.");
                return null;
            }

            // The rendering host entries, when a registry is available, go with the job.
            var manifestReference = (DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IRenderingHostRegistry)) as IRenderingHostRegistry)
                ?.GetEntries();

            return CaptureWorkerDispatch.BuildJob(
                callbackId, dialogType, parameters, identity, resolveOutcome, manifestReference);
        }
        catch (Exception ex)
        {
            TraceLog.Warn<AgentDialogFunction>($"Capture worker dispatch skipped for callbackId={callbackId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True when any usable session of the user has the target's store and item open.
    /// </summary>
    private static bool IsTargetOpenInSessionOf(string userName, CapturePageTargetContext target)
    {
        var sessions = GetEditSessions()?.GetConnectedSessions();
        return sessions is not null && sessions.Any(session => IsUsableDialogSession(session, userName)
            && BrowserBoundCaptureRouting.HasItemOpen(session, target?.Store, target?.ItemId));
    }

    /// <summary>
    /// Hands a capture the workers returned to a connected browser session of
    /// its owner, if there is one.
    /// </summary>
    private static async Task DeliverReturnedCaptureAsync(PendingDialogInfo pending, string reason)
    {
        // Runs unawaited; a diagnostics note is recorded and the owner's sessions are offered the
        // capture. Exceptions are swallowed, and an undelivered capture stays pending until a
        // browser claims it or the dialog times out.
        try
        {
            if (Guid.TryParse(pending.Request?.AgentId, out var agentId))
            {
                AgentRunDiagnosticsStore.RecordNote(
                    agentId,
                    "capture-returned-from-workers",
                    "callbackId=" + pending.Request?.CallbackId + "; reason=" + reason,
                    DateTime.UtcNow);
            }

            var delivered = await TryDeliverPendingBackgroundCaptureToConnectedOwnerAsync(pending.SessionUserName).ConfigureAwait(false);
            TraceLogResolver.Resolve()?.Info<AgentDialogFunction>(
                delivered
                    ? $"A capture the workers returned ({reason}) went to a browser session of {pending.SessionUserName}: callbackId={pending.Request?.CallbackId}"
                    : $"A capture the workers returned ({reason}) waits for a browser session of {pending.SessionUserName}: callbackId={pending.Request?.CallbackId}");
        }
        catch (Exception)
        {
            // Delivery to a browser is best effort.
        }
    }

    /// <summary>
    /// Completes the pending dialog a capture job was offered for.
    /// </summary>
    private sealed class PendingCaptureJobOwner : ICaptureJobOwner
    {
        /// <summary>
        /// The entry this job belongs to; worker outcomes complete its completion source.
        /// </summary>
        private readonly PendingDialogInfo _pending;

        public PendingCaptureJobOwner(PendingDialogInfo pending)
        {
            _pending = pending;
        }

        /// <summary>
        /// Exposes the entry's own lock and ownership, so code holding this owner locks the same
        /// object as the dialog handlers.
        /// </summary>
        public object SyncRoot => _pending.SyncRoot;
        public CaptureOwnership Ownership => _pending.CaptureOwnership;

        public void Completed(string resultJson, string error)
        {
            // An empty worker result becomes failure JSON with the given error or a default
            // message. The failure travels in ResultJson rather than Error, so RequestDialogAsync
            // deserializes it into T instead of returning default.
            _pending.TaskCompletionSource.TrySetResult(new AgentDialogResponse
            {
                CallbackId = _pending.Request?.CallbackId,
                ResultJson = !string.IsNullOrEmpty(resultJson)
                    ? resultJson
                    : CaptureWorkerDispatch.FailureJson("capture-worker-failed", error ?? "The capture worker returned no result.")
            });
        }

        public void ReturnedFromWorkers(string reason)
        {
            // A headless caller has no browser fallback, so the reason is turned into a failure
            // code and message and the wait ends.
            if (_pending.CaptureOwnership?.Headless == true)
            {
                // A headless caller has no browser to take the capture over,
                // so it ends with the failure.
                _pending.TaskCompletionSource.TrySetResult(new AgentDialogResponse
                {
                    CallbackId = _pending.Request?.CallbackId,
                    ResultJson = CaptureWorkerDispatch.FailureJson(
                        CaptureWorkerDispatch.ReturnedCode(reason),
                        CaptureWorkerDispatch.ReturnedMessage(reason))
                });
                return;
            }

            // Otherwise the completion source stays open and the capture is handed to a browser of
            // the owner, unawaited.
            _ = DeliverReturnedCaptureAsync(_pending, reason);
        }

        public void Ended(string errorCode, string message)
        {
            // Completes the wait with failure JSON built from the given code and message; it does
            // nothing if the source has already completed.
            _pending.TaskCompletionSource.TrySetResult(new AgentDialogResponse
            {
                CallbackId = _pending.Request?.CallbackId,
                ResultJson = CaptureWorkerDispatch.FailureJson(errorCode, message)
            });
        }
    }
}
