/*
 * Serves a GET endpoint that returns a JSON diagnostics snapshot for one agent, combining the
 * stored agent record with in-memory runtime state. The caller must pass the authorization check
 * and the agent access check. The method then gathers four things: the live execution from the
 * orchestrator, the run-diagnostics snapshot, the 200 most recent persistent logs and, for
 * administrators only, machine capacity. When a session id is supplied, it checks that session in
 * stages of ownership, browser, transport and subscription. The result is flattened into one
 * response object, and pending dialog data is added last. Any exception is logged and returned as
 * a 500 with a sanitized message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using Ixrovik.Models;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik;
using Ixrovik.Ai;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Functions;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Operations;
using Ixrovik.Security;
using System.Web.SessionState;

namespace Ixrovik.Ai
{
    public partial class AgentController : Ixrovik.BaseController
    {
        /// <summary>
        /// Status codes: 401 when unauthorized or denied access to the agent, 404 when the agent
        /// does not exist, 400 when sessionId is present but not a Guid. A null, empty or
        /// whitespace sessionId skips all session checks.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Diagnostics(Guid agentId, String sessionId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // Local alias of the session registry; later lines use both this and _sessions for
                // the same object.
                var sessions = _sessions;
                var agent = await _agentRepository.GetAgentAsync(agentId);

                // The existence check runs before the ownership check, so a missing agent yields
                // 404 for any authorized caller.
                if (agent == null) return new HttpNotFoundResult("Agent not found");

                var name = _editService.GetUser().Name;
                // This administrator flag only decides whether machine capacity is included;
                // access to the agent itself is decided by CanAccessAgent below.
                var userIsAdministrator = ContentSubjects.DescribeAmbient()?.IsAdministrator == true;
                if (!await CanAccessAgent(agent, name))
                {
                    // Logs the caller name and the owning user id before refusing, so denied
                    // attempts leave a trace.
                    _traceLog.Error($"User {name} is trying to access diagnostics for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Null means no session was requested. A malformed value returns 400 before any
                // runtime state is read.
                Guid? requestedSessionId = null;
                if (!String.IsNullOrWhiteSpace(sessionId))
                {
                    if (!Guid.TryParse(sessionId, out var parsedSessionId))
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid sessionId");

                    requestedSessionId = parsedSessionId;
                }

                // Null when the agent has no in-memory execution; the response then reports the
                // persisted status and mode instead.
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                var runDiagnostics = AgentRunDiagnosticsStore.GetSnapshot(agentId);
                var currentClusterInstanceId = _agentOrchestrator.GetCurrentClusterInstanceId();
                // Only administrators trigger the capacity query; for everyone else
                // MachineCapacity stays null in the response.
                var machineCapacity = userIsAdministrator
                    ? await BuildMachineCapacityDiagnosticsAsync(
                        _agentOrchestrator.GetMachineCapacitySnapshot(),
                        currentClusterInstanceId)
                    : null;
                // Capped at 200 entries; they are re-sorted newest first when mapped below.
                var persistentLogs = await _persistentLogService.GetRecentLogsAsync(agentId, null, 200);
                // Counts every connected session subscribed to this agent, regardless of which
                // user owns it.
                var connectedSubscriberCount = _sessions.GetConnectedSessions()
                    .Count(connected => connected.SubscribedAgents.ContainsKey(agentId));

                // These defaults are what the response reports when no sessionId was given: every
                // flag false, times and delivery null.
                EditSession session = null;
                var sessionFound = false;
                var browserMatched = false;
                var sessionConnected = false;
                var sessionSubscribed = false;
                DateTime? sessionConnectedAt = null;
                AgentSessionDeliverySnapshot sessionDelivery = null;

                if (requestedSessionId.HasValue)
                {
                    session = sessions.GetSessionIfExists(requestedSessionId.Value);
                    // Each flag builds on the previous one. Found needs an existing session owned
                    // by the same user name. Browser-matched also needs the browser check.
                    // Connected and subscribed also need a browser match. Example: another user's
                    // session gives found false, so all four flags are false. ConnectedAt needs
                    // only found. The delivery record is looked up by id in the run snapshot
                    // alone.
                    sessionFound = session != null && session.User?.Name == name;
                    browserMatched = sessionFound && sessions.IsSessionAllowedForBrowser(session, GetRequestBrowserId());
                    sessionConnected = browserMatched && session.HasActiveTransport;
                    sessionSubscribed = browserMatched && session.SubscribedAgents.ContainsKey(agentId);
                    sessionConnectedAt = sessionFound ? session.ConnectedAtUtc : null;
                    sessionDelivery = runDiagnostics?.SessionDeliveries?
                        .FirstOrDefault(delivery => delivery.SessionId == requestedSessionId.Value);
                }

                // Live values win over stored ones where both exist. Status uses the execution
                // status, otherwise the agent status. LiveMode uses the context mode unless it is
                // blank. Error uses the execution error, otherwise the agent status message. RunId
                // is null when there is no execution or the id is Guid.Empty. Transport counts
                // default to 0 without a snapshot, and RecentEvents is newest first or an empty
                // list. LastRunRequest and LastCancellation are null when the snapshot lacks them.
                var response = new AgentDiagnosticsResponse
                {
                    AgentId = agentId.ToString("D"),
                    Execution = new AgentDiagnosticsExecutionResponse
                    {
                        Status = execution != null
                            ? AgentStatusContract.ToClientStatus(execution.Status)
                            : AgentStatusContract.ToClientStatus(agent.Status),
                        PersistedStatus = AgentStatusContract.ToClientStatus(agent.Status),
                        PersistedMode = AgentModes.Normalize(agent.Mode),
                        LiveMode = AgentModes.Normalize(
                            String.IsNullOrWhiteSpace(execution?.Context?.Mode)
                                ? agent.Mode
                                : execution.Context.Mode),
                        StartedAt = execution?.StartedAt,
                        CompletedAt = execution?.CompletedAt,
                        Error = execution?.Error ?? agent.StatusMessage,
                        IsInMemoryExecution = execution != null,
                        RunId = execution?.RunId == Guid.Empty ? null : execution?.RunId.ToString("D"),
                        AssignedInstanceId = String.IsNullOrWhiteSpace(agent.InstanceId)
                            ? null
                            : agent.InstanceId,
                        AssignedInstanceAt = agent.InstanceAssignedUtc,
                        CurrentInstanceId = currentClusterInstanceId
                    },
                    Transport = new AgentDiagnosticsTransportResponse
                    {
                        LastMessageType = runDiagnostics?.LastMessageType,
                        LastDeltaType = runDiagnostics?.LastDeltaType,
                        LastStatusState = runDiagnostics?.LastStatusState,
                        LastLifecycleEventType = runDiagnostics?.LastLifecycleEventType,
                        LastSeq = runDiagnostics?.LastSeq,
                        LastProducedAt = runDiagnostics?.LastProducedAt,
                        LastBroadcastAt = runDiagnostics?.LastBroadcastAt,
                        LastFailureAt = runDiagnostics?.LastFailureAt,
                        LastFailure = runDiagnostics?.LastFailure,
                        TargetSessionCount = runDiagnostics?.LastTargetSessionCount ?? 0,
                        SuccessfulSessionCount = runDiagnostics?.LastSuccessfulSessionCount ?? 0,
                        FailedSessionCount = runDiagnostics?.LastFailedSessionCount ?? 0,
                        ConnectedSubscriberCount = connectedSubscriberCount,
                        RecentEvents = runDiagnostics?.RecentEvents?
                            .OrderByDescending(x => x.Timestamp)
                            .Select(x => new AgentDiagnosticsEventResponse
                            {
                                Timestamp = x.Timestamp,
                                Kind = x.Kind,
                                MessageType = x.MessageType,
                                Detail = x.Detail,
                                Seq = x.Seq,
                                SessionId = x.SessionId,
                                DeliveryStatus = x.DeliveryStatus
                            })
                            .ToList() ?? new List<AgentDiagnosticsEventResponse>()
                    },
                    CurrentSession = new AgentDiagnosticsSessionResponse
                    {
                        SessionId = requestedSessionId?.ToString("D"),
                        SessionFound = sessionFound,
                        BrowserMatched = browserMatched,
                        IsConnected = sessionConnected,
                        IsSubscribed = sessionSubscribed,
                        ConnectedAt = sessionConnectedAt,
                        LastDelivery = sessionDelivery == null
                            ? null
                            : new AgentDiagnosticsSessionDeliveryResponse
                            {
                                LastAttemptAt = sessionDelivery.LastAttemptAt,
                                LastSuccessAt = sessionDelivery.LastSuccessAt,
                                LastFailureAt = sessionDelivery.LastFailureAt,
                                LastFailureReason = sessionDelivery.LastFailureReason,
                                LastMessageType = sessionDelivery.LastMessageType,
                                LastSeq = sessionDelivery.LastSeq,
                                LastDeliveryStatus = sessionDelivery.LastDeliveryStatus
                            }
                    },
                    LastRunRequest = runDiagnostics?.LastRunRequest == null
                        ? null
                        : new AgentDiagnosticsRunRequestResponse
                        {
                            RequestedAt = runDiagnostics.LastRunRequest.RequestedAt,
                            Source = runDiagnostics.LastRunRequest.Source,
                            Detail = runDiagnostics.LastRunRequest.Detail
                        },
                    LastCancellation = runDiagnostics?.LastCancellation == null
                        ? null
                        : new AgentDiagnosticsCancellationResponse
                        {
                            RequestedAt = runDiagnostics.LastCancellation.RequestedAt,
                            Source = runDiagnostics.LastCancellation.Source,
                            Reason = runDiagnostics.LastCancellation.Reason,
                            RequestedBy = runDiagnostics.LastCancellation.RequestedBy,
                            Detail = runDiagnostics.LastCancellation.Detail,
                            ObservedAt = runDiagnostics.LastCancellation.ObservedAt,
                            ObservedSource = runDiagnostics.LastCancellation.ObservedSource,
                            ObservedDetail = runDiagnostics.LastCancellation.ObservedDetail
                        },
                    PersistentLogs = persistentLogs
                        .OrderByDescending(x => x.CreatedAt)
                        .Select(x => new AgentPersistentLogResponse
                        {
                            LogId = x.LogId.ToString("D"),
                            AgentId = x.AgentId?.ToString("D"),
                            ProjectId = x.ProjectId?.ToString("D"),
                            TaskId = x.TaskId?.ToString("D"),
                            RunId = x.RunId?.ToString("D"),
                            SessionId = x.SessionId?.ToString("D"),
                            UserId = x.UserId,
                            ParentAgentId = x.ParentAgentId?.ToString("D"),
                            MessageId = x.MessageId?.ToString("D"),
                            ToolCallId = x.ToolCallId,
                            EventType = x.EventType,
                            Stage = x.Stage,
                            Status = x.Status,
                            Source = x.Source,
                            Seq = x.Seq,
                            Summary = x.Summary,
                            PayloadPreview = x.PayloadPreview,
                            ResultPreview = x.ResultPreview,
                            MetadataJson = x.MetadataJson,
                            DurationMs = x.DurationMs,
                            Success = x.Success,
                            Error = x.Error,
                            CreatedAt = x.CreatedAt
                        })
                        .ToList(),
                    MachineCapacity = machineCapacity
                };

                // Pending dialog data is set after the object initializer and is keyed by agent
                // id.
                response.PendingDialogCount =
                    AgentDialogFunction.GetPendingDialogCountForAgent(agentId);
                // A real session id is passed only when the session passed the ownership and
                // browser checks; otherwise Guid.Empty is passed.
                var promptSessionId = browserMatched && requestedSessionId.HasValue
                    ? requestedSessionId.Value
                    : Guid.Empty;
                response.PendingDialogs =
                    AgentDialogFunction.GetPendingDialogDiagnosticsForSession(
                        new[] { agentId },
                        promptSessionId);

                // Serialized through the base controller's JsonResult helper.
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while the client receives only the
                // sanitized message with a 500 status.
                _traceLog.Error($"Error getting diagnostics for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}
