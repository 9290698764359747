/*
 * Serves a read-only diagnostics report for one agent over HTTP GET. The action checks request
 * authorization, loads the agent and confirms the current user may access it, then optionally
 * parses a caller-supplied session id. It then gathers four sources: the orchestrator's in-memory
 * execution, the run diagnostics snapshot, recent persistent logs and the count of connected
 * sessions subscribed to the agent. These are merged into one response object. In that object,
 * live execution values take precedence over persisted agent values, and missing snapshot data
 * becomes nulls, zeros or empty lists. Any exception inside the try block is logged and returned
 * as a 500 with a sanitized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Images;
using Ixrovik.Ai.JavaScriptTools;
using Ixrovik.Ai.Metrics;
using Ixrovik.Ai.ErrorHandling;
using Ixrovik.Data.Repositories;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Sitecore.Operations;
using Sitecore.Data.Fields;
using Sitecore.Mvc.Controllers;
using Sitecore.Resources.Media;
using System.Web.Mvc;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        #region Diagnostics

        /// <summary>
        /// Gets run health diagnostics for an agent including execution status, recent run diagnostics, session information and persistent logs.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetDiagnostics(Guid agentId, string sessionId = null)
        {
            // Authorization is checked before any repository lookup, so an unauthorized caller
            // gets 401 without learning whether the agent exists.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // Verify agent exists and get metadata
                var agent = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent yields 404 before the ownership check, while an existing agent
                // the user cannot access yields 401 instead.
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                var currentUserName = _editService.GetUser().Name;
                // Access is decided by CanAccessAgent from the loaded agent and the current user's
                // name, not by comparing ids here.
                var isOwnershipAllowed = await CanAccessAgent(agent, currentUserName);
                if (!isOwnershipAllowed)
                {
                    // The log records both the requesting user and the agent's owner id, while the
                    // client only receives a bare 401.
                    _traceLog.Error<AgentController>($"User {currentUserName} is trying to access diagnostics for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Stays null when sessionId is null, empty or whitespace, which leaves every
                // session flag false in the response.
                Guid? requestedSessionId = null;
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    // A non-empty value that is not a parseable GUID is rejected with 400 rather
                    // than ignored, so "abc" fails while "   " is treated as absent.
                    if (!Guid.TryParse(sessionId, out var parsedSessionId))
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid sessionId");

                    requestedSessionId = parsedSessionId;
                }

                // Get execution state
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // The snapshot is treated as possibly null, and every later read of it goes
                // through null-conditional access.
                var diagnosticsSnapshot = AgentRunDiagnosticsStore.GetSnapshot(agentId);
                // Logs are fetched with a limit of 200 and re-sorted newest first when the
                // response is built, so the order the service returns them in does not matter.
                var persistentLogs = await _persistentLogService.GetRecentLogsAsync(agentId, limit: 200);
                // Counts connected sessions of any user whose subscriptions include this agent,
                // independent of the sessionId parameter.
                var subscriberCount = _sessions.GetConnectedSessions().Count(s => s.SubscribedAgents.ContainsKey(agentId));

                // Get session information from the explicit backend sessionId only.
                // Browser-local agentId state is intentionally not authoritative here.
                EditSession currentSession = null;
                // These flags start false and stay false when no session id was given.
                var sessionFound = false;
                var browserMatched = false;
                var isConnected = false;
                var isSubscribed = false;
                DateTime? sessionConnectedAt = null;
                AgentSessionDeliverySnapshot sessionDelivery = null;

                if (requestedSessionId.HasValue)
                {
                    // A null result for an unknown id is handled on the next line as not found.
                    currentSession = _sessions.GetSessionIfExists(requestedSessionId.Value);
                    // A session owned by a different user is reported as not found, exactly like a
                    // missing one.
                    sessionFound = currentSession != null && currentSession.User?.Name == currentUserName;
                    // Each flag requires the previous one. A session owned by this user but opened
                    // in another browser gives SessionFound true, BrowserMatched false, and
                    // IsConnected and IsSubscribed both false.
                    browserMatched = sessionFound && _sessions.IsSessionAllowedForBrowser(currentSession, GetRequestBrowserId());
                    // A null socket or any state other than Open, such as CloseReceived, counts as
                    // not connected.
                    isConnected = browserMatched && currentSession.Socket?.State == WebSocketState.Open;
                    isSubscribed = browserMatched && currentSession.SubscribedAgents.ContainsKey(agentId);
                    // The connection time needs only ownership, not a browser match.
                    sessionConnectedAt = sessionFound ? currentSession.ConnectedAtUtc : null;
                    // Delivery data is looked up in the snapshot by the requested id alone, so it
                    // does not depend on the ownership or browser flags. A null snapshot or
                    // delivery list yields null, and FirstOrDefault keeps the first entry if
                    // several share the id.
                    sessionDelivery = diagnosticsSnapshot?.SessionDeliveries?.FirstOrDefault(x => x.SessionId == requestedSessionId.Value);
                }

                // Fields prefer live state. Status and Error come from the in-memory execution
                // when present, else from the persisted agent, and LiveMode falls back to the
                // persisted mode when the execution's context mode normalizes to null. RunId is
                // null both without an execution and when its RunId is Guid.Empty. Snapshot counts
                // default to 0, RecentEvents and PersistentLogs are ordered newest first, and
                // RecentEvents becomes an empty list when the snapshot has none.
                var response = new AgentDiagnosticsResponse
                {
                    AgentId = agentId.ToString("D"),
                    Execution = new AgentDiagnosticsExecutionResponse
                    {
                        Status = execution != null
                            ? AgentStatusContract.ToClientStatus(execution.Status)
                            : AgentStatusContract.ToClientStatus(agent.Status),
                        PersistedMode = NormalizeAgentModeValue(agent.Mode, true),
                        LiveMode = NormalizeAgentModeValue(execution?.Context?.Mode, true)
                            ?? NormalizeAgentModeValue(agent.Mode, true),
                        StartedAt = execution?.StartedAt,
                        CompletedAt = execution?.CompletedAt,
                        Error = execution?.Error ?? agent.StatusMessage,
                        RunId = execution?.RunId == Guid.Empty ? null : execution?.RunId.ToString("D"),
                        IsInMemoryExecution = execution != null
                    },
                    Transport = new AgentDiagnosticsTransportResponse
                    {
                        LastMessageType = diagnosticsSnapshot?.LastMessageType,
                        LastDeltaType = diagnosticsSnapshot?.LastDeltaType,
                        LastStatusState = diagnosticsSnapshot?.LastStatusState,
                        LastLifecycleEventType = diagnosticsSnapshot?.LastLifecycleEventType,
                        LastSeq = diagnosticsSnapshot?.LastSeq,
                        LastProducedAt = diagnosticsSnapshot?.LastProducedAt,
                        LastBroadcastAt = diagnosticsSnapshot?.LastBroadcastAt,
                        LastFailureAt = diagnosticsSnapshot?.LastFailureAt,
                        LastFailure = diagnosticsSnapshot?.LastFailure,
                        TargetSessionCount = diagnosticsSnapshot?.LastTargetSessionCount ?? 0,
                        SuccessfulSessionCount = diagnosticsSnapshot?.LastSuccessfulSessionCount ?? 0,
                        FailedSessionCount = diagnosticsSnapshot?.LastFailedSessionCount ?? 0,
                        ConnectedSubscriberCount = subscriberCount,
                        RecentEvents = diagnosticsSnapshot?.RecentEvents
                            ?.OrderByDescending(x => x.Timestamp)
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
                        IsConnected = isConnected,
                        IsSubscribed = isSubscribed,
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
                    LastRunRequest = diagnosticsSnapshot?.LastRunRequest == null
                        ? null
                        : new AgentDiagnosticsRunRequestResponse
                        {
                            RequestedAt = diagnosticsSnapshot.LastRunRequest.RequestedAt,
                            Source = diagnosticsSnapshot.LastRunRequest.Source,
                            Detail = diagnosticsSnapshot.LastRunRequest.Detail
                        },
                    LastCancellation = diagnosticsSnapshot?.LastCancellation == null
                        ? null
                        : new AgentDiagnosticsCancellationResponse
                        {
                            RequestedAt = diagnosticsSnapshot.LastCancellation.RequestedAt,
                            Source = diagnosticsSnapshot.LastCancellation.Source,
                            Reason = diagnosticsSnapshot.LastCancellation.Reason,
                            RequestedBy = diagnosticsSnapshot.LastCancellation.RequestedBy,
                            Detail = diagnosticsSnapshot.LastCancellation.Detail,
                            ObservedAt = diagnosticsSnapshot.LastCancellation.ObservedAt,
                            ObservedSource = diagnosticsSnapshot.LastCancellation.ObservedSource,
                            ObservedDetail = diagnosticsSnapshot.LastCancellation.ObservedDetail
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
                        .ToList()
                };

                return JsonResult(response);
            }
            catch (System.Exception ex)
            {
                // The full exception goes to the trace log, while the client gets status 500 with
                // only the sanitized message text.
                _traceLog.Error<AgentController>($"Error getting diagnostics for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        #endregion
    }
}
