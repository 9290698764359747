using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Models;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Sitecore.Data.Fields;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Get diagnostics for a specific agent
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAgentDiagnostics(Guid agentId, string sessionId)
        {
            try
            {
                // The lookup is scoped to the current user, so an agent the user cannot see also
                // reports "Agent not found".
                var agent = Tools.Agent.Properties.Get(agentId, context.User.Id);

                if (agent == null)
                {
                    return Json(new AgentDiagnosticsResponse
                    {
                        Success = false,
                        Error = "Agent not found"
                    }, JsonRequestBehavior.AllowGet);
                }

                System.Nullable<Guid> requestedSessionId = null;
                // An empty or unparseable sessionId is treated as no requested session, not as an
                // error.
                if (!string.IsNullOrEmpty(sessionId) && Guid.TryParse(sessionId, out Guid parsedSessionId))
                {
                    requestedSessionId = parsedSessionId;
                }

                // Live session state comes only from the in-memory context store.
                // Subscribe if needed and fold the latest persisted tool calls into
                // that same session so callers see the current execution state.
                var session = AgentController.StudioEditService.EnsureAgentContextFromSnapshot(agentId);

                // Reload the agent in case subscribing just populated the live
                // state JSON. Then refresh persisted tool calls into the subscribed
                // in-memory session so the API can return the exact toolCalls shape
                // the UI renders.
                agent = Tools.Agent.Properties.Get(agentId, context.User.Id) ?? agent;

                // An agent can legitimately have NO in-memory session right now.
                // ClearExecutionRuntimeState / SoftHideAgent / subscription cleanup
                // evict the session and point AgentContext at the persisted
                // snapshot (path below). Such an agent may have no current run at
                // all, or have one that is still persisted as InProgress/Waiting
                // (e.g. parked awaiting user approval after a reload). The old
                // code returned NotFound("Agent session not found") here, which
                // breaks the Agent Studio on any later agent refresh that needs
                // session output. The agent exists and its state is persisted, so
                // fall through to the persisted-execution path below instead of
                // failing. Only a genuinely unknown agent stays an error.
                long delSessionStart = Environment.TickCount;
                // Delivery state exists only when an in-memory session does. It is capped at 100
                // raw deliveries and scoped to the requested session when one was parsed.
                var deliveryState = session == null
                    ? null
                    : AgentController.StudioEditService.GetSessionDeliverySnapshotForUI(
                        agentId,
                        session,
                        requestedSessionId: requestedSessionId,
                        maxRawDeliveries: 100);
                Diag.AgentHotLog("getAgentDiagnostics-deliveryStatus", agentId.ToString(), sw: delSessionStart);

                Ixrovik.Models.AgentExecution execution = null;
                Ixrovik.Agents.AgentRunDiagnosticsSnapshot snapshot = null;
                System.Collections.Generic.List<Ixrovik.Agents.AgentPersistentLogEntry> toolRuns = null;
                var current = session == null ? null : session.CurrentExecution;
                // Persisted-execution fallback: when there is NO active session
                // (current == null) OR the agent's current session is for a
                // DIFFERENT requested session than the one the caller asked
                // about, fetch the execution from the agents store rather than
                // returning Running:false / toolCalls:[] from the stale in-memory
                // session state. Without this, the agents sidebar polling for a
                // specific session reports the shared agent's current state
                // (NoRun / Idle) while a persisted background execution is still
                // running, so a worker fires a concurrent repeat /diagnostics read
                // and edit round instead of waiting for the single sequential
                // sub-agent execution to finish.
                bool sessionMismatch =
                    requestedSessionId.HasValue &&
                    current != null &&
                    current.SessionId != requestedSessionId;
                // A mismatch needs both a requested id and a live execution whose SessionId
                // differs. Without a requested id this is always false, and the live execution is
                // used whenever one exists.
                if (current == null || sessionMismatch)
                {
                    long persistedSw = Environment.TickCount;

                    // A requested session id wins over the delivery state's active id. With no
                    // request and a delivery active id set, that id is used. With neither, or with
                    // Guid.Empty, no session-specific lookup is made.
                    Guid? liveSessionId = requestedSessionId ?? deliveryState?.ActiveSessionId;
                    if (!liveSessionId.HasValue || liveSessionId.Value == Guid.Empty)
                    {
                        // Also no requested session and delivery-state confirms
                        // no live session → genuine no-run, not a mismatch.
                        liveSessionId = null;
                    }

                    // Inconsistency: delivery state predicts a live OR
                    // still-persisted active session, but we have no session
                    // in memory. This is exactly the symptom the developer
                    // hit — diagnostics say zero pending work while the
                    // Studio's session-delivery-status call still returns
                    // the PendingToolApproval session. Log loudly so this
                    // never silently masks a missing in-memory rehydration.
                    if (!liveSessionId.HasValue && deliveryState?.ActiveSessionId is Guid persistedSid && persistedSid != Guid.Empty)
                    {
                        Diag.HotLog("getAgentDiagnostics-sessionGap", agentId.ToString(), persistedSw,
                            $"deliveryState={deliveryState.CurrentState} activeSessionId={persistedSid} " +
                            $"in-memory session={(AgentController.StudioEditService.TryGetSession(agentId) != null ? "EXISTS-but-CurrentExecution==null" : "MISSING")}");
                    }

                    if (liveSessionId.HasValue)
                    {
                        // When the requested session has no stored execution, the newest execution
                        // of the agent stands in. The payload may then describe a different
                        // session than the one asked for.
                        execution = Tools.Agent.Execution.Get(agentId, context.User.Id, liveSessionId.Value)
                                 ?? Tools.Agent.Execution.GetLatest(agentId, context.User.Id);
                    }
                    else
                    {
                        // No active session id resolved and delivery state
                        // says NoRun / Closed. Skip the 69KB UserData lookups.
                        execution = null;
                    }

                    // Snapshot and tool runs are read only alongside a found execution. No
                    // execution leaves both null, which feeds the no-run check below.
                    if (execution != null)
                    {
                        snapshot = AgentController.StudioEditService.TryGetLatestPersistedDiagnostics(agentId);
                        toolRuns = BuildToolRunSummaries(
                            AgentController.StudioEditService.TryGetLatestPersistedToolRuns(agentId));
                    }
                    Diag.AgentHotLog("getAgentDiagnostics-persistedExecution", agentId.ToString(),
                        sw: persistedSw,
                        extra: $"execFound={(execution != null)} toolRuns={toolRuns?.Count ?? 0} mismatch={sessionMismatch} requested={requestedSessionId?.ToString() ?? "none"} current={current?.SessionId.ToString() ?? "null"}");
                }
                else
                {
                    long liveSw = Environment.TickCount;
                    // The live branch takes diagnostics from the in-memory session but still reads
                    // tool runs from the persisted store.
                    execution = current;
                    snapshot = AgentController.StudioEditService.TryGetDiagnostics(agentId);
                    toolRuns = BuildToolRunSummaries(
                        AgentController.StudioEditService.TryGetLatestPersistedToolRuns(agentId));
                    Diag.AgentHotLog("getAgentDiagnostics-liveExecution", agentId.ToString(), sw: liveSw);
                }

                // Hold persisted log entries so the post-action status check
                // can detect queued user messages without a second fetch.
                System.Collections.Generic.List<Ixrovik.Agents.AgentPersistentLogEntry> pendingLogEntries = null;

                // Build the response. When no run has ever been started for
                // this agent, this whole section returns Running=false and
                // CanExecute=true, even though there's no snapshot, no execution,
                // no current message, etc. The agents sidebar polls this
                // endpoint continuously for every active session and reads
                // diagExp.canExecute on every refresh, which forces a measured
                // 1-3 s full-page re-render (see notes/design/agent-studio-
                // double-tap.md). Short-circuit that case to a minimal payload
                // — just the fields the panel actually reads from a no-run
                // diag — so the round trip is sub-100 ms instead.
                AgentDiagnosticsResponse response;
                // Every source must be empty for the minimal payload. Any in-memory session
                // produces a non-null deliveryState and so always leaves this path. An execution
                // found on the persisted path likewise excludes it, because snapshot and toolRuns
                // are only loaded alongside one.
                bool noRunState =
                    execution == null &&
                    snapshot == null &&
                    (toolRuns == null || toolRuns.Count == 0) &&
                    deliveryState == null;

                // Also short-circuit when the live execution reports it is no
                // longer running (completed, failed, or cancelled) AND there is
                // no in-flight user message that might need handling.
                // ExecutionState is the source of truth for run state; CurrentDetail
                // may retain an "Error: ..." or similar string after completion.
                bool completedState =
                    !noRunState &&
                    execution != null &&
                    execution.ExecutionState != Ixrovik.Models.AgentExecutionState.Running &&
                    execution.ToolCallCount == 0 &&
                    (session == null || session.CurrentMessage == null) &&
                    !execution.AwaitingUserMessageDelivery &&
                    (snapshot == null || snapshot.PendingMessages == null || snapshot.PendingMessages.Count == 0);

                // Branch order matters: completedState already excludes noRunState. It also
                // demands zero tool calls, no current session message, no awaited delivery and no
                // pending messages. Any queued or in-flight input therefore falls through to the
                // full response, where the UI can see it.
                if (noRunState)
                {
                    // Skills are read from the store even with no run, so EnabledSkills is never
                    // null in this payload.
                    var fallbackSkills = Tools.Agent.EnabledSkills.Get(agentId, context.User.Id);
                    var latestClosure = GetLatestClosureDetails(agent);
                    response = new AgentDiagnosticsResponse
                    {
                        Success = true,
                        AgentId = agent.Id.ToString(),
                        AgentName = agent.Name,
                        SessionId = null,
                        Status = "NoRun",
                        Running = false,
                        ToolCallCount = 0,
                        CurrentDetail = agent.CurrentDetail,
                        CanExecute = true,
                        ExecutionTime = 0,
                        // ResultPreview is surfaced for the new-session banner
                        // countdown, so the completed-session close notice is
                        // available without a separate parent endpoint.
                        ResultPreview = agent.CurrentDetail,
                        LastToolCall = null,
                        Depth = 0,
                        Data = null,
                        Runs = null,
                        ToolRuns = null,
                        Logs = new List<object>(),
                        AgentLogs = new List<AgentPersistentLogResponse>(),
                        Messages = new List<string>(),
                        PendingMessages = null,
                        ToolCalls = new List<AgentToolCallDiagnosticsResponse>(),
                        CurrentApiRequest = null,
                        CurrentApiResponse = null,
                        LastApiMetric = null,
                        // Tokens for a no-run agent come from the persisted property
                        // (touched by ResetSessionTokenUsage on every session reset);
                        // the snapshot path is racy and unreliable here.
                        TotalTokens = GetTotalTokensForAgent(agent.Id, context.User.Id),
                        LastClosureTime = latestClosure.ClosedAt?.ToString("o"),
                        LastClosureDetail = latestClosure.Detail,
                        AllToolsLoaded = false,
                        AllowUnloadTools = true,
                        EnabledSkills = fallbackSkills.Select(kvp => new AgentSkillProfileDto
                        {
                            SkillId = kvp.Key,
                            SkillName = kvp.Value
                        }).ToList(),
                        Deliveries = BuildDiagnosticsDeliverySnapshots(deliveryState)
                    };
                }
                else if (completedState)
                {
                    var fallbackSkills = Tools.Agent.EnabledSkills.Get(agentId, context.User.Id);
                    var latestClosure = GetLatestClosureDetails(agent);

                    // Use the actual enabled skills from the store when available;
                    // fall back to an empty list so the client always receives a
                    // valid array (null would force the legacy "load all tools" path).
                    var completedSkillDtos = fallbackSkills.Select(kvp => new AgentSkillProfileDto
                    {
                        SkillId = kvp.Key,
                        SkillName = kvp.Value
                    }).ToList();

                    // ExecutionTime is the run length in milliseconds. A run starting at 10 s and
                    // ending at 13.5 s reports 3500. Status is Cancelled or Failed for those
                    // states, and every other non-running state reports Completed.
                    response = new AgentDiagnosticsResponse
                    {
                        Success = true,
                        AgentId = agent.Id.ToString(),
                        AgentName = agent.Name,
                        SessionId = null,
                        Status = execution.ExecutionState == Ixrovik.Models.AgentExecutionState.Cancelled
                            ? "Cancelled"
                            : execution.ExecutionState == Ixrovik.Models.AgentExecutionState.Failed
                                ? "Failed"
                                : "Completed",
                        Running = false,
                        ToolCallCount = 0,
                        CurrentDetail = execution.ExecutionState == Ixrovik.Models.AgentExecutionState.Running
                            ? agent.CurrentDetail
                            : execution.CurrentDetail,
                        CanExecute = true,
                        ExecutionTime = (long)(execution.EndTime - execution.StartTime).TotalMilliseconds,
                        // ResultPreview drives the new-session banner countdown
                        // status: surface the agent's statusComment so a
                        // just-completed session shows what the parent did
                        // instead of "Waiting for parent summary" or the
                        // resting "Autonomous Agent" label.
                        ResultPreview = execution.ExecutionState == Ixrovik.Models.AgentExecutionState.Running
                            ? agent.CurrentDetail
                            : execution.CurrentDetail,
                        LastToolCall = null,
                        Depth = execution.Depth,
                        Data = execution.ResultData,
                        Runs = JArray.FromObject(execution.AllRuns),
                        ToolRuns = toolRuns,
                        Logs = new List<object>(),
                        AgentLogs = new List<AgentPersistentLogResponse>(),
                        Messages = new List<string>(),
                        PendingMessages = null,
                        ToolCalls = new List<AgentToolCallDiagnosticsResponse>(),
                        CurrentApiRequest = null,
                        CurrentApiResponse = null,
                        LastApiMetric = null,
                        TotalTokens = GetTotalTokensForAgent(agent.Id, context.User.Id),
                        LastClosureTime = latestClosure.ClosedAt?.ToString("o"),
                        LastClosureDetail = latestClosure.Detail,
                        AllToolsLoaded = false,
                        AllowUnloadTools = true,
                        EnabledSkills = completedSkillDtos,
                        CompactionCount = 0,
                        CompactionCountResetsAt = null,
                        CompactionCountResetApproximate = false,
                        Acknowledged = false,
                        Deliveries = BuildDiagnosticsDeliverySnapshots(deliveryState)
                    };
                }
                else
                {
                    // Log run-state resolution timing
                    long diagResponseStart = Environment.TickCount;
                    Diag.AgentHotLog("getAgentDiagnostics-runningState-begin", agentId.ToString());
                    // SessionId follows the delivery state whenever one exists, even if its
                    // ActiveSessionId is null and the snapshot carries an id. Depth, ParentAgentId
                    // and ParentSessionId each prefer the execution, then the latest persisted
                    // execution, then the snapshot. Each of those fallbacks issues its own
                    // persisted read.
                    response = new AgentDiagnosticsResponse
                    {
                        Success = true,
                        AgentId = agent.Id.ToString(),
                        AgentName = snapshot?.AgentName ?? agent.Name,
                        SessionId = deliveryState == null
                            ? snapshot?.CurrentSession?.SessionId ?? snapshot?.Run?.SessionId
                            : deliveryState.ActiveSessionId?.ToString(),
                        Status = snapshot?.CurrentState.ToString() ?? "Unknown",
                        Running = snapshot?.Running ?? false,
                        ToolCallCount = snapshot?.ToolCallCount ?? 0,
                        CurrentDetail = snapshot?.CurrentDetail ?? agent.CurrentDetail,
                        CanExecute = snapshot?.CanExecute ?? true,
                        ExecutionTime = snapshot?.ExecutionTime ?? 0,
                        ResultPreview = snapshot?.ResultPreview ?? agent.CurrentDetail,
                        LastToolCall = snapshot?.LastToolCall,
                        // Parent-child attribution (see agent-launch diag in
                        // notes/design/agent-studio-performance.md). We only
                        // populate these from the persisted execution. The
                        // diagnostics endpoint is a UI status poll; the old live
                        // snapshot fallback can block behind the state operation
                        // lock and produce HTTP 500s like the General Catalog
                        // sub-agent incident.
                        Depth = execution?.Depth
                                ?? AgentController.StudioEditService
                                    .TryGetLatestPersistedExecution(agentId)?.Depth
                                ?? snapshot?.Depth ?? 0,
                        ParentAgentId = execution?.ParentAgentId?.ToString()
                                        ?? AgentController.StudioEditService
                                            .TryGetLatestPersistedExecution(agentId)?.ParentAgentId?.ToString()
                                        ?? snapshot?.ParentAgentId,
                        ParentSessionId = execution?.ParentSessionId?.ToString()
                                          ?? AgentController.StudioEditService
                                              .TryGetLatestPersistedExecution(agentId)?.ParentSessionId?.ToString()
                                          ?? snapshot?.ParentSessionId,
                        Acknowledged = execution?.Acknowledged == true,
                        Data = execution?.ResultData ?? snapshot?.ResultData,
                        Runs = snapshot?.Runs != null ? JArray.FromObject(snapshot.Runs) : null,
                        ToolRuns = toolRuns,
                        Logs = snapshot?.Logs ?? new List<object>(),
                        AgentLogs = (toolRuns != null
                            ? null
                            : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                                pendingLogEntries ?? AgentController.StudioEditService.TryGetPersistedLog(agentId),
                                BuildAgentLogResponse)))
                            ?? new List<AgentPersistentLogResponse>(),
                        Messages = snapshot?.Messages ?? new List<string>(),
                        PendingMessages = snapshot?.PendingMessages,
                        ToolCalls = snapshot != null
                            ? snapshot.ToolCalls.Select(tc => new AgentToolCallDiagnosticsResponse
                              {
                                  ToolName      = tc.ToolName,
                                  ToolNamespace = tc.ToolNamespace,
                                  ToolItemId    = tc.ToolItemId?.ToString(),
                                  Status        = tc.Status.ToString(),
                                  StartTime     = tc.StartTime,
                                  EndTime       = tc.EndTime,
                                  Arguments     = tc.Arguments,
                                  Result        = tc.Result,
                                  ResultData    = tc.ResultData,
                                  ConsoleOutput = tc.ConsoleOutput,
                                  ErrorMessage  = tc.ErrorMessage,
                                  IsNested      = tc.IsNested,
                                  ParentToolName = tc.ParentToolName
                              }).ToList()
                            : null,
                        CurrentApiRequest = snapshot?.CurrentApiRequest,
                        CurrentApiResponse = snapshot?.CurrentApiResponse,
                        LastApiMetric = snapshot?.LastApiMetric,
                        TotalTokens = GetTotalTokensForAgent(agent.Id, context.User.Id),
                        // CompactionTotalTokens returns null when compaction has
                        // never run for this agent. Serialised omitted (Newtonsoft
                        // SafeSerializer.RemoveNullProperties), so pre-compaction
                        // responses are byte-equivalent and the Studio's
                        // NaN-guarded formatter renders 0 t.
                        CompactionTotalTokens = GetCompactionTotalTokensForAgent(agent.Id, context.User.Id),
                        ClosureDetail = snapshot?.ClosureDetail,
                        AllToolsLoaded = snapshot?.AllToolsLoaded ?? false,
                        AllowUnloadTools = snapshot?.AllowUnloadTools ?? true,
                        EnabledTools = snapshot?.EnabledTools != null
                            ? snapshot.EnabledTools.ToList()
                            : null,
                        // Enabled-skill labels show in the Studio's design-mode
                        // panel. The live session keeps the same labels in its
                        // LoadedSkills map, so prefer that view when present.
                        EnabledSkills = (snapshot?.LoadedSkills ?? Tools.Agent.EnabledSkills.Get(agentId, context.User.Id))
                            .Select(kvp => new AgentSkillProfileDto
                            {
                                SkillId = kvp.Key,
                                SkillName = kvp.Value
                            }).ToList(),
                        Deliveries = BuildDiagnosticsDeliverySnapshots(deliveryState)
                    };

                    Diag.AgentHotLog("getAgentDiagnostics-runningState-end", agentId.ToString(), sw: diagResponseStart);
                }

                // Allowance diagnostics are added after all three branches, so every successful
                // shape carries them. The not-found and error responses return earlier without
                // them.
                AgentController.PopulateAllowanceDiagnostics(response, agentId, context.User.Id);

                Diag.AgentHotLog("getAgentDiagnostics-end", agentId.ToString());
                return Json(response, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Failures return a normal JSON body with Success=false and the message, so the
                // poller gets the same response shape as on success.
                Log.Error($"AgentController.GetAgentDiagnostics failed: {ex.Message}", ex, this);
                return Json(new AgentDiagnosticsResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Diagnostics event feed endpoint.
        /// Returns a typed, compact event stream suited for diagnostics UI and
        /// log tabs without mixing in the legacy rendered diagnostics log text.
        /// </summary>
        [HttpGet]
        public ActionResult GetAgentDiagnosticsEvents(Guid agentId)
        {
            try
            {
                var session = AgentController.StudioEditService.EnsureAgentContextFromSnapshot(agentId);
                // Sources in order: the live session's latest event log, then persisted events,
                // then an empty list. The array in the response is therefore never null.
                var eventLog = session?.RunDiagnostics?.LatestEventLog
                    ?? AgentController.StudioEditService.TryGetDiagnosticsEvents(agentId)
                    ?? new System.Collections.Generic.List<Ixrovik.Agents.AgentRunDiagnosticEvent>();

                // LINQ OrderBy is a stable sort, so events with equal timestamps keep their stored
                // order. Seq is not used as a tie-breaker.
                var sortedEvents = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderBy(eventLog, x => x.Timestamp));
                var events = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sortedEvents, x =>
                    new AgentDiagnosticsEventResponse
                    {
                        Timestamp = x.Timestamp,
                        Kind = x.Kind,
                        MessageType = x.MessageType,
                        Detail = x.Detail,
                        Seq = x.Seq,
                        SessionId = x.SessionId,
                        DeliveryStatus = x.DeliveryStatus
                    }));

                return Json(new
                {
                    success = true,
                    agentId = agentId.ToString(),
                    events = events
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetAgentDiagnosticsEvents failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    agentId = agentId.ToString(),
                    error = ex.Message,
                    events = new List<AgentDiagnosticsEventResponse>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Persisted log endpoint ("hier performance logs ophalen").
        /// Returns compact, normalized performance rows for the Studio Logs tab.
        /// </summary>
        [HttpGet]
        public ActionResult GetAgentPerformanceLogs(Guid agentId, int maxEntries = 300)
        {
            try
            {
                // Bound the request: the endpoint serves a table of recent rows
                // and a caller-controlled maxEntries could otherwise pull and
                // serialize the whole persisted log.
                maxEntries = System.Math.Max(1, System.Math.Min(maxEntries, 1000));
                // Only re-stitch when Current is the slim live placeholder.
                // If a real diagnostics session already exists, callers should
                // not pay for UserData re-hydration just to view logs.
                var currentForMemory = AgentController.StudioEditService.TryGetSession(agentId);
                // True only when a session already exists, carries RunDiagnostics, and its latest
                // run reports exactly zero steps and zero tool calls with at most one event. A
                // missing session leaves this false, and so does a null LatestRun or Statistics,
                // because a lifted null compared with 0 is false. Only that slim shape triggers
                // the rehydration below.
                bool memoryMissingOrSlim =
                    currentForMemory?.RunDiagnostics != null &&
                    currentForMemory.RunDiagnostics.EventCount <= 1 &&
                    currentForMemory.RunDiagnostics.LatestRun?.Statistics?.TotalSteps == 0 &&
                    currentForMemory.RunDiagnostics.LatestRun?.Statistics?.TotalToolCalls == 0;
                if (memoryMissingOrSlim)
                {
                    Diag.AgentCallLog("getAgentPerformanceLogs-rehydrate", agentId.ToString());
                    // The cached session is dropped before the rebuild from the persisted
                    // snapshot. The rebuild's return value is discarded; only its effect on the
                    // in-memory session matters here.
                    AgentController.StudioEditService.InvalidateCachedSession(agentId);
                    AgentController.StudioEditService.EnsureAgentContextFromSnapshot(agentId);
                }

                // Primary source: durable AgentPerformanceLogs items.
                var entries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.OrderByDescending(
                        Tools.Agent.Performance.GetByAgent(agentId), x => x.CreatedAt),
                    maxEntries));

                // Fallback source for resilience/debug.
                if (entries.Count == 0)
                {
                    // The fallback is sorted newest first so rows come back in the same order as
                    // the primary source.
                    entries = AgentController.StudioEditService.TryGetPersistedLog(agentId);
                    entries = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.OrderByDescending(entries, x => x.CreatedAt));
                }

                var logs = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(entries, x => new AgentPersistentLogResponse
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
                    }));

                return Json(new
                {
                    success = true,
                    agentId = agentId.ToString(),
                    logs = logs
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetAgentPerformanceLogs failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    agentId = agentId.ToString(),
                    error = ex.Message,
                    logs = new List<AgentPersistentLogResponse>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// All Agents grouped by profile endpoint.
        /// Returns all agents organized in groups, with one group per profile type.
        /// The "My Agents" group is sorted by LastSuccessfulPromptDate (recently used first),
        /// and custom agent groups are sorted by profile name.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAllAgentsGroupedByProfile(string searchTerm = null, bool includeShared = true, bool includeOwned = true)
        {
            try
            {
                // An empty or whitespace search ignores includeShared and includeOwned entirely.
                // The default panel is built without them.
                if (string.IsNullOrWhiteSpace(searchTerm))
                {
                    // Empty search: build the panel from one persisted AgentProfile
                    // scan plus one indexed Agent scan that pulls UserData. See
                    // BuildAgentGroupsWithPreviews for why this avoids the old
                    // layered lazy-evaluation shape.
                    var defaultResponse = BuildAgentGroupsWithPreviews();
                    return Json(defaultResponse, JsonRequestBehavior.AllowGet);
                }

                // Non-empty search: load shared agents asynchronously; direct
                // Sitecore manager reads would otherwise synchronously block the
                // from-state stream handler and DefaultWebView.htm.cs.
                var tokens = AgentController.SplitSearchTokens(searchTerm);
                // With no tokens the profile-match set is empty, and agent filtering rests on
                // MatchesAgentSearch alone.
                var matchingProfileIds = tokens.Count > 0
                    ? new HashSet<string>(AgentController.SearchProfiles(tokens, includeShared, includeOwned)
                                              .Select(p => p.Id),
                                          StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Only includeShared reaches the agent scan. includeOwned affects profile matching
                // alone, so owned agents can still match on their own fields when includeOwned is
                // false.
                var accessibleAgents = BuildAccessibleAgents(includeShared);

                var matchingAgents = accessibleAgents
                    .Where(a => AgentController.MatchesAgentSearch(a, tokens, matchingProfileIds))
                    .ToList();

                var response = BuildGroupedAgentsResponse(
                    matchingAgents,
                    a => a.DefinitionId,
                    def => Tools.Agent.Profiles.GetById(def),
                    a => !a.IsBuiltInTool);

                return Json(response, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetAllAgentsGroupedByProfile failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    error = ex.Message,
                    myAgentsGroup = (object)null,
                    customAgentGroups = new List<object>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Kicks off SEARCH-TERM-SENSITIVE panel work in a background loader so
        /// searches keep running and the page stays responsive while the loader
        /// process handles the sitecore data access.
        /// Two structured payloads must be pre-loaded together so the panel
        /// can be served from cache without holding the request thread on
        /// synchronous agent/execution item scans:
        ///   1. Client-agent groups (mine / by-profile) — what the left panel
        ///      renders today. Driven by the raw search term.
        ///   2. Definition-agent groups + profiles (the "Custom Agents"
        ///      browser list). Driven by the same search-token set but
        ///      shelled out through the definition profile path which
        ///      shares the same Lucene index but walks AgentDefinitions.
        /// Note: the "New Session" banner picker ranking is NOT warmed here.
        /// Definition profiles still come from the shared
        /// AgentProfileCollection.Search cache, but the picker now builds a
        /// small recency-narrowed candidate set at render time instead of
        /// paying for one OpenData + UserData read for every visible profile.
        /// </summary>
        [HttpGet]
        public ActionResult WarmSearchIndexes(string searchTerm = null)
        {
            try
            {
                // A whitespace-only term becomes null, so only the two shared warm-ups run.
                // Otherwise the trimmed term is captured by the background task.
                var normalized = string.IsNullOrWhiteSpace(searchTerm) ? null : searchTerm.Trim();

                // Fire-and-forget: the response reports queued=true before any warm-up runs. A
                // failure is only logged as a warning and never reaches the caller. The shared
                // indexes are warmed before the per-term payloads, and an exception stops the rest
                // of the sequence.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        ModelCaching.WarmAllSearchIndexes();
                        ModelCaching.WarmDefinitionAgentIndex();

                        if (!string.IsNullOrEmpty(normalized))
                        {
                            ModelCaching.GetAgentGroupsPayloadForSearch(normalized);
                            ModelCaching.GetDefinitionAgentPayloadForSearch(normalized);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"AgentController.WarmSearchIndexes: background index warm-up ABORTED early by exception: {ex}", typeof(AgentController));
                    }
                });

                return Json(new { success = true, queued = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.WarmSearchIndexes failed: {ex.Message}", ex, this);
                return Json(new { success = false, error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get closed agents grouped by profile
        /// Returns top 10 most recently closed/cancelled agents per profile
        /// </summary>
        [HttpGet]
        public ActionResult GetClosedAgentsGroupedByProfile()
        {
            // The pool is capped at Settings.Indexing.AgentsMyAgentsMax recently created agents
            // before de-duplication, access and closed filtering. A closed agent outside that
            // window never appears, even in a profile that shows fewer than 10. De-duplication by
            // Id keeps the first occurrence returned.
            try
            {
                // Filter to the same accessible scope the Custom Agents
                // tab uses: a user's own agents and agents owned by a
                // team they belong to (or the built-in system team).
                // Anyone-else's personal agent is out of scope even
                // though it has a log entry.
                var distinctAgentIds = AgentController.AgentToolApi
                    .GetLastCreatedAgents(Settings.Indexing.AgentsMyAgentsMax)
                    .GroupBy(a => a.Id)
                    .Select(group => group.First())
                    .Where(AgentAccessor.CanCurrentUserAccessAgent)
                    .Where(IsClosedOrCancelled)
                    .OrderByDescending(a => a.UpdatedDate);

                // Group by ProfileId
                var grouped = distinctAgentIds.GroupBy(a => new { a.ProfileId, ProfileName = a.ProfileName ?? "No Profile" });

                // Format response
                var profileGroups = grouped.Select(group =>
                {
                    // Try to load profile details
                    var profile = TryLoadProfile(group.Key.ProfileId);

                    // The group key pairs ProfileId with ProfileName, so one ProfileId seen under
                    // two names yields two groups. Agents holds at most the 10 newest, while
                    // TotalClosedCount counts every closed agent of the group in the capped pool.
                    // With 14 closed agents the group shows 10 and a count of 14.
                    return new ClosedAgentsByProfileGroup
                    {
                        ProfileId = group.Key.ProfileId,
                        ProfileName = profile?.Name ?? group.Key.ProfileName,
                        ProfileSvgIcon = profile?.ProfileItem?["SVG Icon"],
                        Agents = group.OrderByDescending(a => a.UpdatedDate).Take(10).ToList(),
                        TotalClosedCount = group.Count()
                    };
                }).OrderByDescending(g => g.Agents.FirstOrDefault()?.UpdatedDate ?? DateTime.MinValue)
                  .ToList();

                return Json(new
                {
                    success = true,
                    profileGroups = profileGroups
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetClosedAgentsGroupedByProfile failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get pre-configured todos for a specific profile
        /// </summary>
        [HttpGet]
        public ActionResult GetPreconfiguredTodosForProfile(Guid profileId)
        {
            try
            {
                // Guid.Empty is rejected before any store access.
                if (profileId == Guid.Empty)
                {
                    return Json(new
                    {
                        success = false,
                        error = "Invalid profile ID"
                    }, JsonRequestBehavior.AllowGet);
                }

                Diag.AgentHotLog("preconfigured-todos-ui-begin", profileId.ToString("D"));

                var todos = Tools.Agent.Todo.GetPreconfigured(profileId)
                    .Select(todo => new AiPreconfiguredTodoDto
                    {
                        Id = todo.Id.ToString("D"),
                        Content = todo.Content,
                        ActiveForm = todo.ActiveForm,
                        Status = todo.Status,
                        ParentId = todo.ParentId?.ToString("D"),
                        AllowMultiple = todo.AllowMultiple,
                        AutoCloseParent = todo.AutoCloseParent
                    })
                    .ToList();

                Diag.AgentHotLog(
                    "preconfigured-todos-ui-end",
                    profileId.ToString("D"),
                    extra: $"todos={todos.Count}");

                return Json(new
                {
                    success = true,
                    profileId = profileId.ToString(),
                    todos = todos
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Diag.HotLog("preconfigured-todos-ui-failed", profileId.ToString("D"), extra: ex.Message);
                Log.Error($"AgentController.GetPreconfiguredTodosForProfile failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    error = ex.Message,
                    todos = new List<AiPreconfiguredTodoDto>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get pre-defined task descriptions for an agent profile
        /// </summary>
        [HttpGet]
        public ActionResult GetPredefinedTasksForProfile(Guid profileId)
        {
            try
            {
                if (profileId == Guid.Empty)
                {
                    return Json(new
                    {
                        success = false,
                        error = "Invalid profile ID"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Reads inside this block ignore the current user's item access rights and always
                // use the master database.
                using (new SecurityDisabler())
                {
                    var database = Sitecore.Configuration.Factory.GetDatabase("master");
                    var profileItem = database.GetItem(new Sitecore.Data.ID(profileId));

                    if (profileItem == null)
                    {
                        return Json(new
                        {
                            success = false,
                            error = "Profile not found"
                        }, JsonRequestBehavior.AllowGet);
                    }

                    // Get predefined prompts from the multilist field
                    var promptField = profileItem.Fields["Predefined Tasks"];
                    var predefinedTasks = new List<AiPredefinedPrompt>();

                    // The last-message fallback applies only when the field is missing or blank. A
                    // field whose IDs all resolve to nothing returns an empty list instead.
                    if (promptField != null && !string.IsNullOrWhiteSpace(promptField.Value))
                    {
                        // A Multilist stores its raw value as pipe-separated item IDs. Blank
                        // entries and IDs whose item no longer exists are skipped, and the
                        // authored order is kept. A malformed ID makes the ID constructor throw,
                        // which fails the whole request through the catch below.
                        var promptItemIds = promptField.Value.Split('|');
                        foreach (var promptId in promptItemIds)
                        {
                            if (!string.IsNullOrWhiteSpace(promptId))
                            {
                                var promptItem = database.GetItem(new Sitecore.Data.ID(promptId.Trim()));
                                if (promptItem != null)
                                {
                                    // Fields[...] is null only when the template lacks the field.
                                    // An existing but empty Name field yields an empty name, not
                                    // the item name, and a missing Prompt field yields "".
                                    predefinedTasks.Add(new AiPredefinedPrompt
                                    {
                                        PromptItemId = promptItem.ID.ToString(),
                                        Name = promptItem.Fields["Name"]?.Value ?? promptItem.Name,
                                        Prompt = promptItem.Fields["Prompt"]?.Value ?? ""
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // Fallback to LastReceivedMessage from execution items
                        var agent = Tools.Agent.Properties.Get(null, profileId, context.User.Id);
                        // The most recent user message by AddedDate is used. No agent found for
                        // the profile and user means no fallback task.
                        var lastMessage = agent != null ?
                            Tools.Agent.History.FindInAgentExecutionItem(x => x.Role == "user", agent.Id).OrderByDescending(x => x.AddedDate).FirstOrDefault()?.Text : null;
                        if (!string.IsNullOrEmpty(lastMessage))
                        {
                            // HTML entities in the stored text are decoded before the text is used
                            // as the prompt.
                            var decodedText = System.Net.WebUtility.HtmlDecode(lastMessage);
                            predefinedTasks.Add(new AiPredefinedPrompt
                            {
                                PromptItemId = null,
                                Name = "Last Used Task",
                                Prompt = decodedText
                            });
                        }
                    }

                    // Fetch the profile's AllowedAtLaunch flag — the same field
                    // the historical Agent Studio gate consumes via
                    // FilterLaunchableProfileIds. Authoring-time curation:
                    // operators fill this in to say "this profile is meant to
                    // be launched from the studio UI." Server-enforced;
                    // clients receive the same predefinedTasks payload either
                    // way and the picker UI filters by this flag.
                    bool isAllowedAtLaunch = profileItem.Fields["Allowed at Launch"]?.Value == "1";

                    // Only the exact value "1" counts as allowed at launch. A missing field, an
                    // empty value or any other value gives false.
                    return Json(new
                    {
                        success = true,
                        profileId = profileId.ToString(),
                        predefinedTasks = predefinedTasks,
                        agentTemplateEndMessageTemplateKey = profileItem.Fields["Agent Template End Message Template Key"]?.Value,
                        agentTemplateEndMessageTemplateFrom = profileItem.Fields["Agent Template End Message Template From Address"]?.Value,
                        agentTemplateEndMessageTemplateAlias = profileItem.Fields["Agent Template End Message Template Alias"]?.Value,
                        agentTemplateEndMessageTemplateTo = profileItem.Fields["Agent Template End Message Template To"]?.Value,
                        agentTemplateEndMessageTemplateSubject = profileItem.Fields["Agent Template End Message Template Subject"]?.Value,
                        agentTemplateEndMessageInclude = profileItem.Fields["Agent Template End Message Include"]?.Value,
                        agentTemplateEndMessageExpectAnswer = profileItem.Fields["Agent Template End Message Expect Answer"]?.Value,
                        agentTemplateEndMessageTemplateSystemMessage = profileItem.Fields["Agent Template End Message Template System Message"]?.Value,
                        agentTemplateAllowEndMessageAnswer = profileItem.Fields["Agent Template Allow End Message Answer"]?.Value,
                        isAllowedAtLaunch = isAllowedAtLaunch
                    }, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetPredefinedTasksForProfile failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    error = ex.Message,
                    predefinedTasks = new List<AiPredefinedPrompt>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get arguments and available models for an agent profile.
        /// Includes the singular default reasoning effort used by the
        /// thinking picker plus any profile-allowed overrides.
        /// </summary>
        [HttpGet]
        public ActionResult GetAgentProfileOptions(Guid profileId)
        {
            try
            {
                // Guid.Empty is rejected before any item read. The default arguments are still
                // sent so the client has values to render.
                if (profileId == Guid.Empty)
                {
                    return Json(new
                    {
                        success = false,
                        error = "Invalid profile ID",
                        arguments = new { temperature = 0.7, maxCompletionTokens = 4000, reasoningEffort = "low" },
                        availableModels = new List<object>()
                    }, JsonRequestBehavior.AllowGet);
                }

                // Load the profile directly through AgentProfile.LoadAgentProfileById so
                // Profile.ContentType is populated. The earlier code went through
                // PopulateAvailableModels(SitecoreContext) which reads Arguments from
                // OpenType (ExecutionOptions) instead of OpenData (Properties) — it
                // produced the profile's ExecutionOptions Arguments, which can be
                // empty (null), so the UI fell back to its hardcoded defaults
                // (0.7 / 4000 / low) regardless of what the profile defines.
                var agentProfile = new AgentProfile();
                // A profile that fails to load returns the same defaults with success=false.
                if (!agentProfile.LoadAgentProfileById(profileId))
                {
                    return Json(new
                    {
                        success = false,
                        error = "Profile not found",
                        arguments = new { temperature = 0.7, maxCompletionTokens = 4000, reasoningEffort = "low" },
                        availableModels = new List<object>()
                    }, JsonRequestBehavior.AllowGet);
                }

                var properties = agentProfile.Profile.ToSitecoreContext();
                var arguments = properties.Arguments;

                // Switch-allowed AI Provider Profiles. Consumed by the
                // AI Model picker's per-message Switch + Memory UX (see
                // notes/design/ai-model-picker-per-message-switch.md).
                // Flattened here into a Sitecore-agnostic DTO; the JS
                // then gates the picker and pulls memories the same
                // way the existing thinking-picker / WebMCP gates do.
                var rawSwitchAllowed = properties.SwitchAllowed ?? new List<ValueTuple<Guid, string>>();
                // A null SwitchAllowed becomes an empty list. Item1 is the provider profile id and
                // Item2 its display name.
                var switchAllowedProfiles = rawSwitchAllowed
                    .Select(t => new AllowedSwitchProfileDto
                    {
                        ProfileId = t.Item1.ToString(),
                        ProfileName = t.Item2
                    })
                    .ToList();

                var thinkingValues = properties.ThinkingValues ?? new List<string>();
                var defaultThinkingValue = properties.DefaultThinkingValue;
                // The profile value is normalised first. "Extra High" becomes "xhigh", a blank
                // value becomes "low", and an unsupported value is logged and becomes "low".
                var reasoningEffort = ResolveDefaultReasoningEffort(arguments?.Reasoning_Effort, "low");
                var availableModels = new List<object>
                {
                    new
                    {
                        // The only model offered is the profile itself, so its key always equals
                        // currentModelKey.
                        key = agentProfile.ProfileItem.ID.ToString(),
                        name = agentProfile.ProfileItem.Name,
                        description = agentProfile.ProfileItem.Name
                    }
                };

                // A null Arguments, a missing value or a non-positive Max_Completion_Tokens falls
                // back to 4000. A temperature that NormalizeTemperature turns into null falls back
                // to 0.7.
                return Json(new
                {
                    success = true,
                    arguments = new
                    {
                        temperature = NormalizeTemperature(arguments?.Temperature) ?? 0.7,
                        maxCompletionTokens = arguments?.Max_Completion_Tokens > 0 ? arguments.Max_Completion_Tokens : 4000,
                        reasoningEffort
                    },
                    currentModelKey = agentProfile.ProfileItem.ID.ToString(),
                    availableModels,
                    allowThinkingSwitch = properties.AllowThinkingSwitch,
                    thinkingValues,
                    defaultThinkingValue,
                    defaultReasoningEffort = reasoningEffort,
                    allowStaleSkillDeprecation = properties.AllowStaleSkillDeprecation,
                    allowSwitchInAgent = properties.AllowSwitchInAgent,
                    canSwitchModel = properties.CanSwitchModel,
                    webMcpAccess = properties.WebMcpAccess,
                    webMcpDescription = properties.WebMcpDescription,
                    switchAllowedProfiles
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Error($"AgentController.GetAgentProfileOptions failed: {ex.Message}", ex, this);
                return Json(new
                {
                    success = false,
                    error = ex.Message,
                    arguments = new { temperature = 0.7, maxCompletionTokens = 4000, reasoningEffort = "low" },
                    availableModels = new List<object>()
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Sanitise a model-supplied <c>temperature</c> argument before it reaches a provider.
        ///
        /// • If the supplied value is null OR is a finite number in [0, 2] → return as-is.
        ///   Providers want temperature in that range and the model already complies.
        /// • If the supplied value is non-null but OUT OF RANGE (e.g. an LLM tried to
        ///   set 2.5 because it interpreted "more creative" as "higher number"), clamp
        ///   into [0, 2] and log a warning so we can see who is making these mistakes.
        ///   Forwarding the bogus value caused OpenAI to reject the whole request with
        ///   <c>invalid temperature: only 1 is supported</c> — silently inheriting the
        ///   parent default instead is safer and produces a coherent agent run.
        /// • Non-finite (NaN / Infinity) → return null so the child falls back to its
        ///   own profile/parent default.
        ///
        /// The valid ranges match the documented OpenAI/Anthropic spec: ChatGPT and
        /// O-family accept [0, 2]; Claude accepts [0, 1] daily but the provider layer
        /// receives the wider [0, 2] and clamps it. We pick the broader band here so
        /// the sanitiser doesn't pre-empt provider-specific narrower bounds.
        /// </summary>
        private static double? SanitizeTemperature(double? supplied, string callerNamespace, string callerToolName, string itemPath)
        {
            // A null temperature passes through as null, so the child uses its own default.
            if (!supplied.HasValue)
                return null;

            var raw = supplied.Value;

            // NaN / Infinity — never valid; let the child inherit its profile default.
            if (double.IsNaN(raw) || double.IsInfinity(raw))
            {
                Log.Warn($"[TEMP-SANITISE] Dropping non-finite temperature value '{raw}' for child agent of caller '{callerNamespace}' (tool: {callerToolName}) — child will fall back to its profile / parent default.", typeof(AgentController));
                return null;
            }

            const double Min = 0.0;
            const double Max = 2.0;
            // Both bounds are inclusive, so 0 and 2 pass through unchanged.
            if (raw < Min || raw > Max)
            {
                // Out-of-range values are clamped to the nearest bound: 2.5 becomes 2.0 and -0.3
                // becomes 0.0.
                var clamped = System.Math.Max(Min, System.Math.Min(Max, raw));
                Log.Warn(
                    $"[TEMP-SANITISE] Caller '{callerNamespace}' (tool: {callerToolName}) supplied temperature={raw} for child agent path '{itemPath}' which is outside the valid [{Min}, {Max}] range" +
                    $" — clamping to {clamped}. The agent should OMIT this argument entirely so the child uses its profile default or inherits from the parent's session if same profile.",
                    typeof(AgentController));
                return clamped;
            }

            return raw;
        }

        /// <summary>
        /// Normalise profile reasoning-effort values to the small vocabulary used by
        /// model APIs. Existing data may contain "ExtraHigh" or "Extra High";
        /// old GPT profiles may contain "Harware Default / Default", which is the
        /// documented default effort (`medium`), not the fast `low` tag.
        /// </summary>
        private static string BoundReasoningEffort(string supplied, string itemPath)
        {
            // Null, empty and whitespace-only values yield null without a warning.
            if (string.IsNullOrWhiteSpace(supplied))
            {
                return null;
            }

            // Trimming, lower-casing and removing spaces fold spelling variants together. "Extra
            // High" becomes "extrahigh" and maps to "xhigh", and "Harware Default" becomes
            // "harwaredefault" and maps to "medium".
            var normalized = supplied.Trim().ToLowerInvariant().Replace(" ", "");
            switch (normalized)
            {
                case "none":
                    return "none";
                case "low":
                    return "low";
                case "medium":
                case "default":
                case "harwaredefault":
                    return "medium";
                case "high":
                    return "high";
                case "xhigh":
                case "extrahigh":
                    return "xhigh";
                // Unknown values yield null so the caller's fallback applies. itemPath is used
                // only in this warning.
                default:
                    Log.Warn($"[REASONING-EFFORT] Ignoring unsupported reasoning-effort value '{supplied}' while creating agent '{itemPath}'.", typeof(AgentController));
                    return null;
            }
        }

        private static string ResolveDefaultReasoningEffort(string supplied, string fallback)
        {
            // The caller's fallback passes through the same vocabulary. If both the supplied value
            // and the fallback are blank or unsupported, the result is "low".
            return BoundReasoningEffort(supplied, "getAgentProfileOptions") ?? BoundReasoningEffort(fallback, "getAgentProfileOptions") ?? "low";
        }
    }
}
