/*
 * Implements the server side of an AI agent feature in an ASP.NET MVC controller with session
 * state disabled. It decides who may see or manage an agent through the visibility service, and
 * overlays each agent's live in-memory execution state onto its stored chat status for listings.
 * It fills in display data for agents, such as profile name, icon and ownership. It also carries
 * the PushQueuedPrompt action, which runs in a fixed order: authorization, feature licence, input
 * validation, cost quota and manage access. The action then rebuilds the request from a stored
 * pending prompt, stops and waits out any active execution, marks the prompt processed and passes
 * the rewritten request to Start. All state is held in injected services, and no per-request data
 * is cached on the controller.
 */
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents.Memory;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Ixrovik.Ai;

[SessionState(SessionStateBehavior.Disabled)]
public partial class AgentController : BaseController
{
    /// <summary>
    /// Response header that SessionRevokedResult sets to "true" on its 403 replies.
    /// </summary>
    private const string SessionRevokedHeaderName = "X-Ixrovik-Session-Revoked";
    private readonly EditService _editService;
    private readonly EditSessions _sessions;
    private readonly IAgentRepository _agentRepository;
    private readonly AgentOrchestrator _agentOrchestrator;
    private readonly QuotaService _quotaService;
    private readonly TextCompletionService _textCompletionService;
    private readonly ITraceLog _traceLog;
    private readonly IAgentProfileProvider _agentProfileProvider;
    private readonly IAgentVisibilityService _agentVisibilityService;
    private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
    private readonly IAgentDocumentRepository _documentRepository;
    private readonly IDocumentTextExtractor _textExtractor;
    private readonly IOperationAllowanceStore _operationAllowanceStore;
    private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;
    private readonly IAgentPersistentLogService _persistentLogService;
    private readonly IAgentMemoryService _agentMemoryService;
    /// <summary>
    /// Optional; when null or not authenticated, CurrentSubjectIdFor falls back to the ambient user
    /// directory.
    /// </summary>
    private readonly Users.IUserContext? _userContext;
    private readonly Users.ISharingPolicy _sharingPolicy;
    /// <summary>
    /// Optional dependency, stored as passed, including null.
    /// </summary>
    private readonly Ixrovik.Content.IEditorContentReadOperationFactory _readOperations;

    private const int ToolCallDiagnosticsLimit = 500;

    private const int AutoReviewDiagnosticsLimit = 1000;

    private const int AutoReviewRequestDiagnosticsLimit = 50;

    private const int ToolCallDiagnosticsMaxTextChars = 8000;

    /// <summary>
    /// Each required service is checked and throws ArgumentNullException when null; only the last
    /// three parameters may be omitted.
    /// </summary>
    public AgentController(
        TextCompletionService textCompletionService,
        EditService editService,
        EditSessions sessions,
        IAgentRepository agentRepository,
        AgentOrchestrator agentOrchestrator,
        QuotaService quotaService,
        ITraceLog traceLog,
        IAgentProfileProvider agentProfileProvider,
        IAgentVisibilityService agentVisibilityService,
        IAgentSkillAssignmentService agentSkillAssignmentService,
        IOperationAllowanceStore operationAllowanceStore,
        IFilesystemAllowanceStore filesystemAllowanceStore,
        IAgentDocumentRepository documentRepository,
        IDocumentTextExtractor textExtractor,
        IAgentPersistentLogService persistentLogService,
        IAgentMemoryService agentMemoryService,
        Users.IUserContext? userContext = null,
        Users.ISharingPolicy? sharingPolicy = null,
        Ixrovik.Content.IEditorContentReadOperationFactory? readOperations = null)
    {
        _readOperations = readOperations!;
        _textCompletionService = textCompletionService ?? throw new ArgumentNullException(nameof(textCompletionService));
        _editService = editService ?? throw new ArgumentNullException(nameof(editService));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
        _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
        _quotaService = quotaService ?? throw new ArgumentNullException(nameof(quotaService));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _agentProfileProvider = agentProfileProvider ?? throw new ArgumentNullException(nameof(agentProfileProvider));
        _agentVisibilityService = agentVisibilityService ?? throw new ArgumentNullException(nameof(agentVisibilityService));
        _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
        _operationAllowanceStore = operationAllowanceStore ?? throw new ArgumentNullException(nameof(operationAllowanceStore));
        _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new ArgumentNullException(nameof(filesystemAllowanceStore));
        _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
        _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        _agentMemoryService = agentMemoryService ?? throw new ArgumentNullException(nameof(agentMemoryService));
        _userContext = userContext;
        // Resolution order is the argument, then the service locator, then a new
        // CollaborativeSharingPolicy, so _sharingPolicy ends up non-null.
        _sharingPolicy = sharingPolicy
            ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Users.ISharingPolicy)) as Ixrovik.Users.ISharingPolicy
            ?? new Ixrovik.Users.CollaborativeSharingPolicy();
    }

    /// <summary>
    /// Turns line breaks into spaces because HTTP status descriptions cannot carry CR or LF. CRLF
    /// is replaced first so the pair becomes one space: "a\r\nb" gives "a b", not "a  b". A null
    /// message yields "An error occurred".
    /// </summary>
    private static string SanitizeErrorMessage(string message)
    {
        return message?
            .Replace("\r\n", " ")
            .Replace("\n", " ")
            .Replace("\r", " ") ?? "An error occurred";
    }

    /// <summary>
    /// Browser identity comes from a cookie through BrowserIdentityCookie.Resolve, not from the
    /// edit session.
    /// </summary>
    private string GetRequestBrowserId()
    {
        return BrowserIdentityCookie.Resolve(HttpContext);
    }

    /// <summary>
    /// Valid only when the session exists, its user name equals userName exactly (ordinal,
    /// case-sensitive), and the session store allows it for this request's browser id.
    /// </summary>
    private bool IsValidSessionForCurrentBrowser(Ixrovik.Operations.EditSession session, string userName)
    {
        return session != null
            && session.User?.Name == userName
            && _sessions.IsSessionAllowedForBrowser(session, GetRequestBrowserId());
    }

    /// <summary>
    /// Rewinds the body in case earlier model binding already read it. A blank or whitespace body
    /// returns null instead of deserializing. Disposing the StreamReader also disposes
    /// Request.InputStream, so nothing can read the body after this call.
    /// </summary>
    private T ReadJsonBody<T>() where T : class
    {
        Request.InputStream.Position = 0;
        using var reader = new System.IO.StreamReader(Request.InputStream);
        var body = reader.ReadToEnd();
        return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<T>(body);
    }

    /// <summary>
    /// Roles of the ambient content subject; returns an empty list when there is no subject or it
    /// has no roles.
    /// </summary>
    private List<string> GetCurrentUserRoleNames()
    {
        return (ContentSubjects.DescribeAmbient()?.RoleNames ?? Array.Empty<string>()).ToList();
    }

    /// <summary>
    /// Returns null for a null snapshot. Otherwise it looks up every occupant's agent concurrently
    /// through Task.WhenAll, which keeps the input order. An agent that no longer exists gives a
    /// null AgentName rather than dropping the occupant. Guids use the "D" format, 36 characters
    /// with hyphens.
    /// </summary>
    private async Task<Ixrovik.Models.AgentMachineCapacityDiagnosticsResponse> BuildMachineCapacityDiagnosticsAsync(
        AgentOrchestrator.MachineCapacitySnapshot snapshot,
        string currentInstanceId)
    {
        if (snapshot == null)
        {
            return null;
        }

        // A null Occupants collection becomes an empty occupant list instead of throwing.
        var occupants = await Task.WhenAll((snapshot.Occupants ?? Enumerable.Empty<AgentOrchestrator.MachineCapacityOccupantSnapshot>())
            .Select(async occupant =>
            {
                var agent = await _agentRepository.GetAgentAsync(occupant.AgentId);
                return new Ixrovik.Models.AgentMachineCapacityOccupantResponse
                {
                    AgentId = occupant.AgentId.ToString("D"),
                    AgentName = agent?.Name,
                    RunId = occupant.RunId?.ToString("D"),
                    Status = occupant.Status,
                    StartedAt = occupant.StartedAt,
                    CompletedAt = occupant.CompletedAt,
                    UserId = occupant.UserId,
                    SessionId = occupant.SessionId?.ToString("D"),
                    Mode = occupant.Mode,
                    HasActiveExecutionTask = occupant.HasActiveExecutionTask,
                    IsInExecutionLoop = occupant.IsInExecutionLoop,
                    ExecutionTaskStatus = occupant.ExecutionTaskStatus,
                    ConsumesMachineCapacity = occupant.ConsumesMachineCapacity
                };
            }));

        return new Ixrovik.Models.AgentMachineCapacityDiagnosticsResponse
        {
            CurrentInstanceId = currentInstanceId,
            MaxRunningAgents = snapshot.MaxRunningAgents,
            RunningExecutions = snapshot.RunningExecutions,
            Occupants = occupants.ToList()
        };
    }

    /// <summary>
    /// Defaults the roles to the current user's and takes the administrator flag from the ambient
    /// subject. The optional permission cache is passed through unchanged to the visibility
    /// service.
    /// </summary>
    private async Task<AgentAccessLevel> GetAgentAccessLevelAsync(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames = null,
        IDictionary<Guid, string> projectPermissionCache = null)
    {
        return await _agentVisibilityService.GetAccessLevelAsync(agent, userName, roleNames ?? GetCurrentUserRoleNames(), ContentSubjects.DescribeAmbient()?.IsAdministrator == true, projectPermissionCache, CurrentSubjectIdFor(userName));
    }

    /// <summary>
    /// Relies on AgentAccessLevel ordering: any level at or above View counts as readable.
    /// </summary>
    private async Task<bool> CanAccessAgent(Agent agent, string userName, IEnumerable<string> roleNames = null, IDictionary<Guid, string> projectPermissionCache = null)
    {
        return await GetAgentAccessLevelAsync(agent, userName, roleNames, projectPermissionCache) >= AgentAccessLevel.View;
    }

    /// <summary>
    /// An empty id is never available. Otherwise the id must match a profile returned by
    /// GetProfiles(null), and a null profile list counts as empty.
    /// </summary>
    private bool IsProfileAvailableToCurrentUser(Guid profileId)
    {
        if (profileId == Guid.Empty)
        {
            return false;
        }

        return (_agentProfileProvider.GetProfiles(null) ?? Enumerable.Empty<AgentProfile>())
            .Any(profile => profile != null && profile.Id == profileId);
    }

    /// <summary>
    /// Fixed 403 reply used when a requested profile id fails IsProfileAvailableToCurrentUser.
    /// </summary>
    private ActionResult ProfileNotAvailableResult()
    {
        return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "The requested agent profile is not available to the current user.");
    }

    /// <summary>
    /// Managing needs FullAccess, the stricter threshold compared with CanAccessAgent's View.
    /// </summary>
    private async Task<bool> CanManageAgent(Agent agent, string userName, IEnumerable<string> roleNames = null, IDictionary<Guid, string> projectPermissionCache = null)
    {
        return await GetAgentAccessLevelAsync(agent, userName, roleNames, projectPermissionCache) >= AgentAccessLevel.FullAccess;
    }

    /// <summary>
    /// Returns null when the "ai" feature is enabled, so callers return any non-null result at
    /// once. The detailed licence error is only logged, and the client sees a generic message.
    /// </summary>
    private ActionResult EnsureAiFeatureAccess()
    {
        if (!IsFeatureEnabled("ai", out var error))
        {
            _traceLog.Warn<AgentController>($"License validation failed: {error}");
            return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
        }

        return null;
    }

    /// <summary>
    /// No-op for a null agent or any status other than Closed; only Closed agents are reopened.
    /// </summary>
    private async Task ReopenIfClosedForQueuedPromptAsync(Agent existingAgent, string userName)
    {
        if (existingAgent == null || existingAgent.Status != AgentChatStatus.Closed)
        {
            return;
        }

        _traceLog.Info<AgentController>($"[QUEUE] Reopening closed agent {existingAgent.Id} for a queued prompt");
        await _agentOrchestrator.ReopenClosedAgentAsync(existingAgent.Id, userName);
    }

    /// <summary>
    /// A live execution waiting for approval wins over everything else. Without one, the stored
    /// status decides: WaitingForApproval, WaitingForInput, CostLimitReached or Closed resume the
    /// flow. A null agent does not.
    /// </summary>
    private static bool ShouldResumeParkedApprovalFlow(Agent agentChat, AgentExecution execution)
    {
        if (execution?.Status == AgentExecutionStatus.WaitingForApproval)
        {
            return true;
        }

        if (agentChat == null)
        {
            return false;
        }

        return agentChat.Status == AgentChatStatus.WaitingForApproval
            || agentChat.Status == AgentChatStatus.WaitingForInput || agentChat.Status == AgentChatStatus.CostLimitReached
            || agentChat.Status == AgentChatStatus.Closed;
    }

    /// <summary>
    /// Same inputs as GetAgentAccessLevelAsync, but the roles are not defaulted here, so callers
    /// must pass them.
    /// </summary>
    private async Task<List<Agent>> FilterAccessibleAgentsAsync(
        IEnumerable<Agent> agents,
        string userName,
        IEnumerable<string> roleNames,
        IDictionary<Guid, string> projectPermissionCache = null)
    {
        return await _agentVisibilityService.FilterVisibleAgentsAsync(
            agents,
            userName,
            roleNames,
            ContentSubjects.DescribeAmbient()?.IsAdministrator == true,
            projectPermissionCache,
            CurrentSubjectIdFor(userName));
    }

    /// <summary>
    /// Prefers the subject id from the injected user context, but only when that context is
    /// authenticated and its name matches userName case-insensitively. Otherwise it looks the user
    /// up in the ambient directory, blocking synchronously on the async lookup. It returns null
    /// when no directory is set or the user is not found.
    /// </summary>
    private string CurrentSubjectIdFor(string userName)
    {
        var fromContext = _userContext?.IsAuthenticated == true
            && string.Equals(_userContext.UserName, userName, StringComparison.OrdinalIgnoreCase)
                ? _userContext.SubjectId
                : null;
        if (!string.IsNullOrWhiteSpace(fromContext))
        {
            return fromContext;
        }

        var directory = Ixrovik.Users.AmbientUserDirectory.Current;
        return directory?.FindByNameAsync(userName).GetAwaiter().GetResult()?.SubjectId;
    }

    /// <summary>
    /// Skips null agents and empty ids, and then makes one batched repository call for all the
    /// rest. Agents missing from the returned counts get 0, so every remaining agent's count is
    /// overwritten.
    /// </summary>
    private async Task PopulateTriggerSubscriptionCountsAsync(IEnumerable<Agent> agents)
    {
        var agentList = (agents ?? Enumerable.Empty<Agent>())
            .Where(agent => agent != null && agent.Id != Guid.Empty)
            .ToList();
        if (agentList.Count == 0)
        {
            return;
        }

        var counts = await _agentRepository.GetActiveTriggerSubscriptionCountsAsync(agentList.Select(agent => agent.Id));
        foreach (var agent in agentList)
        {
            agent.TriggerSubscriptionCount = counts.TryGetValue(agent.Id, out var count) ? count : 0;
        }
    }

    /// <summary>
    /// Closed is checked on the enum; "Cancelled" is matched by status name, case-insensitively. A
    /// null agent gives false, because its null status text never equals "Cancelled".
    /// </summary>
    private static bool IsClosedOrCancelled(Agent agent)
    {
        return agent?.Status == AgentChatStatus.Closed
            || string.Equals(agent?.Status.ToString(), "Cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any agent with a ProjectId counts as a taskboard worker, whatever its other fields.
    /// </summary>
    private static bool IsTaskboardWorkerAgent(Agent agent)
    {
        return agent != null
            && agent.ProjectId.HasValue;
    }

    /// <summary>
    /// Always returns a new list, including when workers are kept, and treats a null input as
    /// empty.
    /// </summary>
    private static List<Agent> FilterDefaultAgentListAgents(IEnumerable<Agent> agents, bool includeTaskboardWorkers)
    {
        var agentList = (agents ?? Enumerable.Empty<Agent>()).ToList();
        return includeTaskboardWorkers
            ? agentList
            : agentList
                .Where(agent => !IsTaskboardWorkerAgent(agent))
                .ToList();
    }

    /// <summary>
    /// Compares the agent's UserId with the current user name, ignoring case. Owned agents get
    /// IsShared false and no OwnerName. Others show UserDisplayName, falling back to UserId.
    /// </summary>
    private void ApplyOwnershipPresentation(IEnumerable<Agent> agents, string currentUserName)
    {
        foreach (var agent in agents ?? Enumerable.Empty<Agent>())
        {
            var isOwnedByCurrentUser = string.Equals(agent?.UserId, currentUserName, StringComparison.InvariantCultureIgnoreCase);
            agent.IsShared = !isOwnedByCurrentUser;
            agent.OwnerName = isOwnedByCurrentUser
                ? null
                : (agent?.UserDisplayName ?? agent?.UserId);
        }
    }

    /// <summary>
    /// Decides whether a stored "needs attention" status survives a live execution.
    /// WaitingForApproval is kept while the execution is Queued or Running. WaitingForInput and
    /// CostLimitReached are also kept while it waits for approval. Example: stored WaitingForInput
    /// with a Running execution keeps WaitingForInput.
    /// </summary>
    private static bool ShouldPreservePersistedAttentionStatus(AgentChatStatus persistedStatus, AgentExecutionStatus executionStatus)
    {
        return persistedStatus switch
        {
            AgentChatStatus.WaitingForApproval => executionStatus is AgentExecutionStatus.Queued or AgentExecutionStatus.Running,
            AgentChatStatus.WaitingForInput or AgentChatStatus.CostLimitReached => executionStatus is AgentExecutionStatus.Queued or AgentExecutionStatus.Running or AgentExecutionStatus.WaitingForApproval,
            _ => false
        };
    }

    /// <summary>
    /// Mutates each passed agent's Status to reflect its in-memory execution and returns one
    /// diagnostic summary per agent with a non-empty id. The checks run in order: no execution,
    /// closed or cancelled agent, preserved attention status, and only then the mapping switch. The
    /// first three leave the stored status untouched.
    /// </summary>
    private List<AgentExecutionSummaryDto> ApplyLiveExecutionStatuses(IEnumerable<Agent> agents)
    {
        var executions = new List<AgentExecutionSummaryDto>();

        foreach (var agent in agents ?? Enumerable.Empty<Agent>())
        {
            if (agent == null || agent.Id == Guid.Empty)
            {
                continue;
            }

            var execution = _agentOrchestrator.GetAgentExecution(agent.Id);
            var persistedStatus = agent.Status;
            // Captured before the switch below can overwrite agent.Status, so the summary reports
            // both values.
            var persistedStatusText = persistedStatus.ToString();

            if (execution == null)
            {
                executions.Add(new AgentExecutionSummaryDto
                {
                    Id = agent.Id,
                    PersistedStatus = persistedStatusText,
                    HasExecution = false,
                    ExecutionStatus = null,
                    FinalStatus = agent.Status.ToString()
                });
                continue;
            }

            // Comes before the mapping so a live execution never overrides a closed or cancelled
            // agent; for example, stored Closed with a Running execution stays Closed.
            if (IsClosedOrCancelled(agent))
            {
                executions.Add(new AgentExecutionSummaryDto
                {
                    Id = agent.Id,
                    PersistedStatus = persistedStatusText,
                    HasExecution = true,
                    ExecutionStatus = execution.Status.ToString(),
                    FinalStatus = agent.Status.ToString()
                });
                continue;
            }

            if (ShouldPreservePersistedAttentionStatus(persistedStatus, execution.Status))
            {
                executions.Add(new AgentExecutionSummaryDto
                {
                    Id = agent.Id,
                    PersistedStatus = persistedStatusText,
                    HasExecution = true,
                    ExecutionStatus = execution.Status.ToString(),
                    FinalStatus = agent.Status.ToString()
                });
                continue;
            }

            // Example: stored Completed with a Running execution becomes Running. A Cancelled
            // execution leaves the stored status as it was.
            switch (execution.Status)
            {
                case AgentExecutionStatus.Queued:
                case AgentExecutionStatus.Running:
                    agent.Status = AgentChatStatus.Running;
                    break;

                case AgentExecutionStatus.WaitingForApproval:
                    agent.Status = AgentChatStatus.WaitingForApproval;
                    break;

                case AgentExecutionStatus.Completed:
                    agent.Status = AgentChatStatus.Completed;
                    break;

                case AgentExecutionStatus.Error:
                    agent.Status = AgentChatStatus.Error;
                    // Copies the execution error only into an empty StatusMessage, so an existing
                    // stored message is never replaced.
                    if (string.IsNullOrWhiteSpace(agent.StatusMessage) && !string.IsNullOrWhiteSpace(execution.Error))
                    {
                        agent.StatusMessage = execution.Error;
                    }

                    break;

                case AgentExecutionStatus.Cancelled:
                    break;
            }

            executions.Add(new AgentExecutionSummaryDto
            {
                Id = agent.Id,
                PersistedStatus = persistedStatusText,
                HasExecution = true,
                ExecutionStatus = execution.Status.ToString(),
                FinalStatus = agent.Status.ToString()
            });
        }

        return executions;
    }

    /// <summary>
    /// Null or empty ids give null without loading. Any exception from AgentProfile.Load also gives
    /// null, so one unreadable profile does not fail a listing.
    /// </summary>
    private static AgentProfile TryLoadProfile(Guid? profileId)
    {
        if (!profileId.HasValue || profileId.Value == Guid.Empty)
        {
            return null;
        }

        try
        {
            return AgentProfile.Load(profileId.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Caches every lookup result, null included, so each distinct profile id is loaded at most
    /// once per call. ProfileName keeps its old value when the profile has no name, while
    /// ProfileSvgIcon is always overwritten, even with null.
    /// </summary>
    private static void PopulateAgentProfilePresentation(IEnumerable<Agent> agents)
    {
        if (agents == null)
        {
            return;
        }

        var profileCache = new Dictionary<Guid, AgentProfile>();
        foreach (var agent in agents)
        {
            if (agent?.ProfileId == null || agent.ProfileId.Value == Guid.Empty)
            {
                continue;
            }

            var profileId = agent.ProfileId.Value;
            if (!profileCache.TryGetValue(profileId, out var profile))
            {
                profile = TryLoadProfile(profileId);
                profileCache[profileId] = profile;
            }

            if (profile != null)
            {
                agent.ProfileName = profile.Name ?? agent.ProfileName;
                agent.ProfileSvgIcon = profile.SvgIcon;
            }
        }
    }

    /// <summary>
    /// The null-conditional calls skip the header when there is no response or header collection;
    /// the 403 is returned either way.
    /// </summary>
    private ActionResult SessionRevokedResult()
    {
        Response?.Headers?.Set(SessionRevokedHeaderName, "true");
        return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// A null raw value stays null and passes. When Normalize returns null the result becomes ""
    /// and also passes. Only a non-empty normalized value that ReasoningEffortLevels does not know
    /// fails, with a 400 that quotes the raw input.
    /// </summary>
    private bool TryNormalizeReasoningEffort(string raw, out string normalized, out ActionResult error)
    {
        normalized = raw != null ? ReasoningEffortLevels.Normalize(raw) ?? "" : null;
        error = null;

        if (!string.IsNullOrEmpty(normalized) && !ReasoningEffortLevels.IsKnown(normalized))
        {
            error = new HttpStatusCodeResult(HttpStatusCode.BadRequest, $"Unknown reasoning effort '{raw}'");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Polls every 100 ms until there is no execution, or its task is finished and it is out of the
    /// execution loop. It returns false once the deadline passes. A 5-second timeout allows about
    /// 50 checks, and a zero or negative timeout returns false without checking.
    /// </summary>
    private async Task<bool> WaitForActiveExecutionToFinishAsync(Guid agentId, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline)
        {
            var execution = _agentOrchestrator.GetAgentExecution(agentId);
            var hasActiveTask = execution?.ExecutionTask != null && !execution.ExecutionTask.IsCompleted;

            if (execution == null || (!hasActiveTask && !execution.IsInExecutionLoop))
            {
                return true;
            }

            await Task.Delay(100);
        }

        return false;
    }

    /// <summary>
    /// Promotes a pending queued prompt to run now, interrupting whatever the agent is doing.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> PushQueuedPrompt([JsonModelBinder] PushQueuedPromptRequest request)
    {
        try
        {
            // Authorization comes before the licence check and any body validation.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var featureError = EnsureAiFeatureAccess();
            if (featureError != null)
            {
                return featureError;
            }

            if (request == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request body is required");
            }

            // The normalized value is written back so the request handed to Start carries it.
            if (!TryNormalizeReasoningEffort(request.ReasoningEffort, out var normalizedReasoning, out var reasoningError))
            {
                return reasoningError;
            }
            request.ReasoningEffort = normalizedReasoning;

            if (request.AgentId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AgentId is required");
            }

            if (request.QueuedPromptId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "QueuedPromptId is required");
            }

            if (request.ProfileId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ProfileId is required");
            }

            if (request.SessionId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
            }

            // The cost quota is charged to the edit-service user, and exceeding it returns 429.
            var pushEditUser = _editService.GetUser();
            var userName = pushEditUser.Name;
            if (await _quotaService.CostQuotaExceeded(userName))
            {
                return new HttpStatusCodeResult(429, "Cost quota exceeded");
            }

            var agent = await _agentRepository.GetAgentAsync(request.AgentId);
            if (agent == null)
            {
                return new HttpNotFoundResult("Agent not found");
            }

            // Pushing needs FullAccess, not just View. A lack of access is answered with 401
            // rather than 403.
            var canAccessAgent = await CanManageAgent(agent, userName);
            if (!canAccessAgent)
            {
                return new HttpUnauthorizedResult();
            }

            // Only the first 100 pending prompts are searched, so a queued prompt beyond them is
            // reported as not found.
            var pendingPrompts = await _agentRepository.GetPendingPromptsAsync(request.AgentId, 100, true, true);
            var queuedPrompt = pendingPrompts.FirstOrDefault(prompt => prompt.Id == request.QueuedPromptId);
            if (queuedPrompt == null)
            {
                return new HttpNotFoundResult("Queued prompt not found or already processed");
            }

            // Malformed stored Data is logged and ignored, and the prompt is then pushed with its
            // text alone.
            QueuedPromptDataDto queuedPromptData = null;
            if (!string.IsNullOrWhiteSpace(queuedPrompt.Data))
            {
                try
                {
                    queuedPromptData = JsonConvert.DeserializeObject<QueuedPromptDataDto>(queuedPrompt.Data);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentController>($"Failed to parse queued prompt data for {queuedPrompt.Id}: {ex.Message}");
                }
            }

            // The stored prompt text always replaces any Message the client sent.
            request.Message = queuedPrompt.Prompt;

            if (queuedPromptData?.Context != null)
            {
                request.Context = queuedPromptData.Context;
            }

            // Values the client sent win here: the stored ClientMessageId and attachments fill in
            // only when the request lacks them, while a non-null stored Context always overrides.
            if (string.IsNullOrWhiteSpace(request.ClientMessageId))
            {
                if (!string.IsNullOrWhiteSpace(queuedPromptData?.ClientMessageId))
                {
                    request.ClientMessageId = queuedPromptData.ClientMessageId;
                }
            }

            if (request.Attachments == null || request.Attachments.Count == 0)
            {
                if (queuedPromptData?.Attachments != null)
                {
                    request.Attachments = queuedPromptData.Attachments;
                }
            }

            // An active task or a live execution loop counts as busy even when the status itself
            // is not Running, Queued or WaitingForApproval.
            var execution = _agentOrchestrator.GetAgentExecution(request.AgentId);
            var hasActiveTask = execution?.ExecutionTask != null && !execution.ExecutionTask.IsCompleted;
            var isRunningOrLoop = execution != null && (
                hasActiveTask
                || execution.IsInExecutionLoop
                || execution.Status == AgentExecutionStatus.Running
                || execution.Status == AgentExecutionStatus.Queued
                || execution.Status == AgentExecutionStatus.WaitingForApproval);

            if (isRunningOrLoop)
            {
                // A stop is requested only for those three statuses; a lingering task or loop is
                // just waited out below.
                if (execution.Status == AgentExecutionStatus.Running
                    || execution.Status == AgentExecutionStatus.Queued
                    || execution.Status == AgentExecutionStatus.WaitingForApproval)
                {
                    var stopResult = await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                    {
                        AgentId = request.AgentId,
                        Reason = "Queued prompt pushed by user",
                        Source = "AgentController.PushQueuedPrompt",
                        RequestedBy = userName
                    });

                    // A failed or null stop result ends the push with 409 and leaves the prompt
                    // pending.
                    if (stopResult?.Success != true)
                    {
                        var message = string.IsNullOrWhiteSpace(stopResult?.Message)
                            ? "Agent could not be stopped"
                            : stopResult.Message;
                        return new HttpStatusCodeResult(HttpStatusCode.Conflict, SanitizeErrorMessage(message));
                    }
                }

                // Waiting up to 5 seconds keeps Start from launching while the previous execution
                // is still unwinding; a timeout returns 409 and leaves the prompt queued.
                var stopped = await WaitForActiveExecutionToFinishAsync(request.AgentId, TimeSpan.FromSeconds(5));
                if (!stopped)
                {
                    return new HttpStatusCodeResult(
                        HttpStatusCode.Conflict,
                        "Agent is still stopping. Please wait a moment before steering this prompt.");
                }
            }

            // The prompt is marked processed only after any stop succeeded and the execution went
            // idle. Because this happens before Start, a failure inside Start does not put the
            // prompt back in the queue.
            await _agentRepository.MarkPromptProcessedAsync(queuedPrompt.Id);
            _traceLog.Info<AgentController>($"Pushed queued prompt {queuedPrompt.Id} for agent {request.AgentId}");

            return await Start(request);
        }
        catch (Exception ex)
        {
            // Any exception is logged in full, while the client gets a 500 with the single-line
            // message.
            _traceLog.Error<AgentController>($"Error pushing queued prompt: {ex.Message}", ex);
            return ErrorResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
        }
    }
}
