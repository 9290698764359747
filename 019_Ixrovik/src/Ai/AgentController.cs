/*
 * Serves authorized AI agent chat requests. Start runs a fixed gate sequence: authorization, the
 * "ai" license feature, a session bound to the same user and browser, the token quota, the
 * required ids, and read access to an existing agent. After the gates it either queues the prompt
 * behind an active execution or merges the persisted and incoming context and asks the
 * orchestrator to run the agent. The helper methods resolve role names and access levels through
 * the visibility service, reconcile persisted chat statuses with live executions into status
 * payloads, fill in trigger counts, and mark ownership for display. Failures are logged in full
 * and returned with single-line messages, and a new chat with a message also starts a background
 * naming task that does not delay the response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Agents.Allowances;
using Ixrovik.Services;
using Sitecore.Security.Accounts;

namespace Ixrovik.Ai;

/// <summary>
/// Authorized AI controller.
/// </summary>
[System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
public partial class AgentController : BaseController
{
    /// <summary>
    /// Set only by SessionRevokedResult. A 403 caused by a session mismatch therefore carries this
    /// marker, while the license and agent-access 403s returned elsewhere in this controller do
    /// not.
    /// </summary>
    private const string SessionRevokedHeaderName = "X-Ixrovik-Session-Revoked";
    private readonly EditService _editService;
    private readonly EditSessions _sessions;
    private readonly Ixrovik.Agents.IAgentRepository _agentRepository;
    private readonly Ixrovik.Agents.AgentOrchestrator _agentOrchestrator;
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

    /// <summary>
    /// Every dependency is required. A null argument throws ArgumentNullException naming that
    /// parameter, so the controller is never built with a missing collaborator.
    /// </summary>
    public AgentController(
        TextCompletionService textCompletionService,
        EditService editService,
        EditSessions sessions,
        Ixrovik.Agents.IAgentRepository agentRepository,
        Ixrovik.Agents.AgentOrchestrator agentOrchestrator,
        QuotaService quotaService,
        ITraceLog traceLog,
        IAgentProfileProvider agentProfileProvider,
        IAgentVisibilityService agentVisibilityService,
        IAgentSkillAssignmentService agentSkillAssignmentService,
        IOperationAllowanceStore operationAllowanceStore,
        IFilesystemAllowanceStore filesystemAllowanceStore,
        IAgentDocumentRepository documentRepository,
        IDocumentTextExtractor textExtractor,
        Ixrovik.Agents.IAgentPersistentLogService persistentLogService)
    {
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
    }

    /// <summary>
    /// Flattens line breaks so exception text can serve as a single-line HTTP status description.
    /// "\r\n" is replaced before the lone characters, so "a\r\nb" becomes "a b" rather than "a  b".
    /// A null message short-circuits the whole chain, and the fallback text is returned instead.
    /// </summary>
    private static string SanitizeErrorMessage(string message)
    {
        return message?
            .Replace("\r\n", " ")
            .Replace("\n", " ")
            .Replace("\r", " ") ?? "An error occurred";
    }

    /// <summary>
    /// Delegates to BrowserIdentityCookie with the current HttpContext. The session store compares
    /// the resulting id against the browser recorded for the session.
    /// </summary>
    private string GetRequestBrowserId()
    {
        return BrowserIdentityCookie.Resolve(HttpContext);
    }

    /// <summary>
    /// All three conditions must hold, and they are evaluated in order. The session must exist, its
    /// user name must equal userName exactly (a case-sensitive ==), and the store must allow it for
    /// this browser. The browser lookup only runs when the first two pass.
    /// </summary>
    private bool IsValidSessionForCurrentBrowser(EditSession session, string userName)
    {
        return session != null
               && session.User?.Name == userName
               && _sessions.IsSessionAllowedForBrowser(session, GetRequestBrowserId());
    }

    /// <summary>
    /// Drops null roles and blank names, then de-duplicates ignoring case, so "Editor" and "editor"
    /// yield one entry. A missing context user or role collection gives an empty list, never null.
    /// </summary>
    private List<string> GetCurrentUserRoleNames()
    {
        return Sitecore.Context.User
            ?.Roles
            ?.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
            .Select(r => r.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// When roleNames is null, the role list is rebuilt on every call. Callers checking many agents
    /// can pass roleNames and one projectPermissionCache so these are handed unchanged to the
    /// visibility service each time. The admin flag is false when there is no context user.
    /// </summary>
    private async Task<AgentAccessLevel> GetAgentAccessLevelAsync(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames = null,
        IDictionary<Guid, string> projectPermissionCache = null)
    {
        return await _agentVisibilityService.GetAccessLevelAsync(
            agent,
            userName,
            roleNames ?? GetCurrentUserRoleNames(),
            Sitecore.Context.User?.IsAdministrator ?? false,
            projectPermissionCache);
    }

    /// <summary>
    /// Any level that compares at or above Read counts as access, so a Manage level also passes.
    /// </summary>
    private async Task<bool> CanAccessAgent(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames = null,
        IDictionary<Guid, string> projectPermissionCache = null)
    {
        var accessLevel = await GetAgentAccessLevelAsync(agent, userName, roleNames, projectPermissionCache);
        return accessLevel >= AgentAccessLevel.Read;
    }

    /// <summary>
    /// Same lookup as CanAccessAgent, but only a level at or above Manage passes.
    /// </summary>
    private async Task<bool> CanManageAgent(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames = null,
        IDictionary<Guid, string> projectPermissionCache = null)
    {
        var accessLevel = await GetAgentAccessLevelAsync(agent, userName, roleNames, projectPermissionCache);
        return accessLevel >= AgentAccessLevel.Manage;
    }

    /// <summary>
    /// Returns null when the feature is enabled, so callers can simply return any non-null result.
    /// The detailed license message goes only to the trace log, and the client sees a generic 403
    /// description.
    /// </summary>
    private ActionResult EnsureAiFeatureAccess()
    {
        if (!IsFeatureEnabled("ai", out var message))
        {
            _traceLog.Warn<AgentController>($"License validation failed: {message}");
            return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "License validation failed");
        }

        return null;
    }

    /// <summary>
    /// A live execution waiting for approval decides on its own, regardless of the chat record.
    /// Otherwise only the persisted chat statuses WaitingForApproval, WaitingForInput or
    /// CostLimitReached count, and a null chat yields false.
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
               || agentChat.Status == AgentChatStatus.WaitingForInput
               || agentChat.Status == AgentChatStatus.CostLimitReached;
    }

    /// <summary>
    /// Thin wrapper that adds the context user's administrator flag, treated as false when there is
    /// no user.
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
            Sitecore.Context.User?.IsAdministrator ?? false,
            projectPermissionCache);
    }

    /// <summary>
    /// Skips null agents and agents with an empty id, and returns without a repository call when
    /// none remain. One batched query supplies the counts, and any agent missing from the returned
    /// dictionary is set to 0, overwriting an earlier value.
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
    /// True for Closed, or for any status whose enum name reads "Cancelled" in any casing. A null
    /// agent is false.
    /// </summary>
    private static bool IsClosedOrCancelled(Agent agent)
    {
        return agent != null &&
               (agent.Status == AgentChatStatus.Closed ||
                string.Equals(agent.Status.ToString(), "Cancelled", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares UserId with the current user name ignoring culture and case. Owned agents get
    /// IsShared false and no OwnerName. Shared ones show the owner's display name, falling back to
    /// UserId when the display name is null.
    /// </summary>
    private void ApplyOwnershipPresentation(IEnumerable<Agent> agents, string currentUserName)
    {
        foreach (var agent in agents ?? Enumerable.Empty<Agent>())
        {
            var isOwned = string.Equals(agent?.UserId, currentUserName, StringComparison.InvariantCultureIgnoreCase);
            agent.IsShared = !isOwned;
            agent.OwnerName = isOwned ? null : (agent?.UserDisplayName ?? agent?.UserId);
        }
    }

    /// <summary>
    /// Decides when a persisted attention status outranks the live execution. WaitingForApproval is
    /// kept only while the execution is Queued or Running. WaitingForInput and CostLimitReached are
    /// also kept during an execution WaitingForApproval. For example, persisted WaitingForInput
    /// with execution WaitingForApproval returns true, so the chat still shows WaitingForInput.
    /// Every other persisted status returns false.
    /// </summary>
    private static bool ShouldPreservePersistedAttentionStatus(AgentChatStatus persistedStatus, AgentExecutionStatus executionStatus)
    {
        return persistedStatus switch
        {
            AgentChatStatus.WaitingForApproval => executionStatus == AgentExecutionStatus.Queued ||
                                                  executionStatus == AgentExecutionStatus.Running,
            AgentChatStatus.WaitingForInput or AgentChatStatus.CostLimitReached => executionStatus == AgentExecutionStatus.Queued ||
                                                                               executionStatus == AgentExecutionStatus.Running ||
                                                                               executionStatus == AgentExecutionStatus.WaitingForApproval,
            _ => false
        };
    }

    /// <summary>
    /// Rewrites each agent's Status in place to reflect its live execution and returns one payload
    /// entry per agent with the persisted, execution and resolved statuses. The checks run in
    /// order: no execution, then closed or cancelled, then a preserved attention status, then the
    /// mapping switch. Null and empty-id agents are skipped, so the payload can be shorter than the
    /// input.
    /// </summary>
    private List<object> ApplyLiveExecutionStatuses(IEnumerable<Agent> agents)
    {
        var payload = new List<object>();

        foreach (var agent in agents ?? Enumerable.Empty<Agent>())
        {
            if (agent == null || agent.Id == Guid.Empty)
            {
                continue;
            }

            // A null result means the orchestrator reports no execution for this agent, and the
            // persisted status is reported unchanged.
            var execution = _agentOrchestrator.GetAgentExecution(agent.Id);
            // Captured before the switch below can overwrite agent.Status, so each entry reports
            // both the stored and the resolved value.
            var persistedStatus = agent.Status;
            var persistedStatusText = persistedStatus.ToString();
            if (execution == null)
            {
                payload.Add(new
                {
                    agentId = agent.Id,
                    persistedStatus = persistedStatusText,
                    hasExecution = false,
                    executionStatus = (string)null,
                    resolvedStatus = agent.Status.ToString()
                });
                continue;
            }

            // Closed or cancelled chats keep their persisted status even while an execution is
            // still reported for them.
            if (IsClosedOrCancelled(agent))
            {
                payload.Add(new
                {
                    agentId = agent.Id,
                    persistedStatus = persistedStatusText,
                    hasExecution = true,
                    executionStatus = execution.Status.ToString(),
                    resolvedStatus = agent.Status.ToString()
                });
                continue;
            }

            if (ShouldPreservePersistedAttentionStatus(persistedStatus, execution.Status))
            {
                payload.Add(new
                {
                    agentId = agent.Id,
                    persistedStatus = persistedStatusText,
                    hasExecution = true,
                    executionStatus = execution.Status.ToString(),
                    resolvedStatus = agent.Status.ToString()
                });
                continue;
            }

            // Maps the execution status onto the chat status. For example, both Queued and Running
            // show as Running. Cancelled, and any status not listed here, leaves the persisted
            // status as it was.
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
                    // Copies the execution's error only when the chat has no message of its own,
                    // so an existing StatusMessage is never overwritten.
                    if (string.IsNullOrWhiteSpace(agent.StatusMessage) && !string.IsNullOrWhiteSpace(execution.Error))
                    {
                        agent.StatusMessage = execution.Error;
                    }
                    break;
                case AgentExecutionStatus.Cancelled:
                    break;
            }

            payload.Add(new
            {
                agentId = agent.Id,
                persistedStatus = persistedStatusText,
                hasExecution = true,
                executionStatus = execution.Status.ToString(),
                resolvedStatus = agent.Status.ToString()
            });
        }

        return payload;
    }

    /// <summary>
    /// Returns null for a missing or empty id and also for any exception thrown by Load. Callers
    /// therefore treat an absent profile and an unloadable one the same way.
    /// </summary>
    private static AgentProfile TryLoadProfile(Guid? profileId)
    {
        if (!profileId.HasValue || profileId.Value == Guid.Empty)
        {
            return null;
        }

        try
        {
            return AgentProfile.Load(profileId.Value, null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The header is only set when a Response and its Headers are available. The 403 itself carries
    /// no description.
    /// </summary>
    private ActionResult SessionRevokedResult()
    {
        Response?.Headers?.Set(SessionRevokedHeaderName, "true");
        return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
    }

    #region Start

    /// <summary>
    /// The gates run in a fixed order. The session check needs the user name, and the quota is
    /// checked before any agent lookup, so an over-quota user never reaches the orchestrator. Every
    /// exception in the flow ends in the outer catch.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Start([JsonModelBinder] AiPrompt prompt)
    {
        try
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var featureError = EnsureAiFeatureAccess();
            if (featureError != null)
                return featureError;

            if (prompt == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
            }

            // The session looked up from the client's SessionId must belong to the current user
            // and browser. Otherwise the revoked-session 403 is returned.
            var session = _sessions.GetSessionIfExists(prompt.SessionId);
            Ixrovik.Operations.User user = _editService.GetUser();
            var userName = user.Name;
            
            // Validate session AND user (ensure it's the same user)
            if (!IsValidSessionForCurrentBrowser(session, userName))
                return SessionRevokedResult();

            // Returns 429 as soon as the token quota is exceeded, before the ids are validated or
            // any agent is loaded.
            if (await _quotaService.TokenQuotaExceeded(userName))
            {
                return new HttpStatusCodeResult(429, "Token quota exceeded");
            }

            if (prompt.ProfileId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ProfileId is required");
            }

            if (prompt.SessionId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
            }

            // Check if this is a new agent
            var existingAgent = await _agentRepository.GetAgentAsync(prompt.AgentId, false, false);
            // A null agent means a new chat and passes this gate. An existing one must grant at
            // least Read to this user.
            if (existingAgent != null && !await CanAccessAgent(existingAgent, userName))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access to agent denied");
            }

            // Check if agent already has an active execution
            var existingExecution = _agentOrchestrator.GetAgentExecution(prompt.AgentId);
            // An active execution (Running, Queued or WaitingForApproval) blocks a fresh run. The
            // inner status test repeats the outer one, so only a non-blank message decides whether
            // the prompt is queued. A blank message just reports the current state with the
            // existing StartedAt.
            if (existingExecution != null &&
                (existingExecution.Status == AgentExecutionStatus.Running ||
                 existingExecution.Status == AgentExecutionStatus.Queued ||
                 existingExecution.Status == AgentExecutionStatus.WaitingForApproval))
            {
                // If there's a new prompt, queue it instead of rejecting
                if (!string.IsNullOrWhiteSpace(prompt.Message) &&
                    (existingExecution.Status == AgentExecutionStatus.Running ||
                     existingExecution.Status == AgentExecutionStatus.Queued ||
                     existingExecution.Status == AgentExecutionStatus.WaitingForApproval))
                {
                    // Queue the new prompt instead of rejecting
                    try
                    {
                        // The durable queue entry gets priority 5 and no expiry. Its UI context is
                        // serialized from the raw prompt context, not the merged context built
                        // later, because merging has not happened on this path.
                        var queueEntry = await _agentRepository.AddPromptToQueueAsync(
                            agentId: prompt.AgentId,
                            prompt: prompt.Message,
                            autonomousDirective: null, // User prompts are not autonomous
                            userName: userName,
                            uiContextJson: prompt.Context != null ? Newtonsoft.Json.JsonConvert.SerializeObject(prompt.Context) : null,
                            priority: 5,
                            expiresAt: null);

                        _traceLog.Info<AgentController>($"Queued prompt for running agent {prompt.AgentId} (queue ID: {queueEntry.Id})");

                        return JsonResult(new RunAgentResponse
                        {
                            AgentId = prompt.AgentId,
                            Status = AgentExecutionStatus.Queued,
                            Message = "Prompt queued - will be processed when agent is ready",
                            StartedAt = existingExecution.StartedAt
                        });
                    }
                    catch (Exception queueEx)
                    {
                        _traceLog.Error<AgentController>($"Failed to queue prompt for agent {prompt.AgentId}: {queueEx.Message}", queueEx);
                        // A queue failure ends the request with 500, and the exception text is
                        // flattened to one line.
                        return new HttpStatusCodeResult(
                            HttpStatusCode.InternalServerError,
                            SanitizeErrorMessage("Failed to queue prompt: " + queueEx.Message));
                    }
                }

                // Running and Queued both report as "already running". Only WaitingForApproval
                // gets its own message.
                var statusMessage = existingExecution.Status == AgentExecutionStatus.WaitingForApproval
                    ? "Agent is waiting for approval"
                    : "Agent is already running";

                return JsonResult(new RunAgentResponse
                {
                    AgentId = prompt.AgentId,
                    Status = existingExecution.Status,
                    Message = statusMessage,
                    StartedAt = existingExecution.StartedAt
                });
            }

            // New chats start with this placeholder name, and the background task further down may
            // replace it once a name is generated.
            string initialAgentName = existingAgent?.Name ?? "New Agent Chat";

            // Build context for database storage, merging persisted agent-created items with current UI context
            AgentContextData agentContext = existingAgent != null ? existingAgent.Context : prompt.Context;
            // For an existing agent, its persisted context object is mutated in place; otherwise
            // the prompt's own context is used. When both exist, incoming lists replace persisted
            // ones, but agent-created persisted entries are carried over. Null or empty incoming
            // lists leave the persisted lists untouched.
            if (agentContext != null && prompt.Context != null)
            {
                // Preserve CurrentItemId from prompt context when provided by the client.
                // If it's missing (null), fall back to whatever is already persisted so we
                // don't accidentally drop navigation context on light requests.
                if (prompt.Context.CurrentItemId != null)
                {
                    agentContext.CurrentItemId = prompt.Context.CurrentItemId;
                }

                // Merge Items, preserving CreatedByAgent flag from persisted context
                if (prompt.Context.Items != null && prompt.Context.Items.Count > 0)
                {
                    // Example: persisted items A (agent-created) and B, incoming item C, gives C
                    // then A, with B dropped. If C were A instead, the incoming A is kept and
                    // flagged CreatedByAgent. Ids are compared ignoring case, and the prompt's
                    // list itself grows by Add.
                    var persistedItems = agentContext.Items ?? new List<AgentItemDescriptor>();
                    var incomingItems = prompt.Context.Items;

                    // Preserve agent-created items from persisted context
                    foreach (var pItem in persistedItems.Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id)))
                    {
                        var match = incomingItems.FirstOrDefault(i => i != null && !string.IsNullOrEmpty(i.Id) && i.Id.Equals(pItem.Id, StringComparison.OrdinalIgnoreCase));
                        if (match == null)
                        {
                            incomingItems.Add(pItem);
                        }
                        else
                        {
                            match.CreatedByAgent = true;
                        }
                    }

                    agentContext.Items = incomingItems;
                }

                // Merge Components, preserving CreatedByAgent flag from persisted context
                if (prompt.Context.Components != null && prompt.Context.Components.Count > 0)
                {
                    // Same carry-over as for items, except component ids are compared only after
                    // both sides pass through NormalizeId.
                    var persistedComponents = agentContext.Components ?? new List<ComponentContext>();
                    var incomingComponents = prompt.Context.Components;

                    foreach (var pComp in persistedComponents.Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId)))
                    {
                        var persistedComponentId = NormalizeId(pComp.ComponentId);
                        var match = incomingComponents.FirstOrDefault(c => c != null && !string.IsNullOrEmpty(c.ComponentId) && NormalizeId(c.ComponentId) == persistedComponentId);
                        if (match == null)
                        {
                            incomingComponents.Add(pComp);
                        }
                        else
                        {
                            match.CreatedByAgent = true;
                        }
                    }

                    agentContext.Components = incomingComponents;
                }

                // Field is replaced only when the client sends one; otherwise the persisted Field
                // stays.
                if (prompt.Context.Field != null)
                {
                    agentContext.Field = prompt.Context.Field;
                }
            }
            else if (agentContext == null && prompt.Context != null)
            {
                // Reached when the existing agent has no stored context but the client sent one.
                agentContext = prompt.Context;
            }

            // Runs on the final merged context, including entries restored from persistence,
            // before it is placed on the run request.
            SanitizeClientContext(agentContext);

            // A null profile gives the name "unknown", used only in the failure log, and
            // non-deterministic settings below.
            var resolvedProfile = AiHelper.GetAgentProfile(prompt.ProfileId);
            var requestedModelId = prompt.Model?.ToString();
            var resolvedProfileName = resolvedProfile?.Name ?? "unknown";

            var promptLength = prompt.Message?.Length ?? 0;
            var hasContext = agentContext != null;
            // Deterministic profiles get Seed 1, and all others a null seed. For example, a
            // profile with Deterministic true yields Deterministic true and Seed 1. The user's
            // FullName is stored as the display name.
            var startRequest = new RunAgentRequest
            {
                AgentId = prompt.AgentId,
                Message = prompt.Message,
                SessionId = prompt.SessionId,
                ProfileId = prompt.ProfileId,
                Mode = prompt.Mode,
                ModelId = requestedModelId,
                UserId = userName,
                UserDisplayName = user.FullName, // Store actual display name from Sitecore user FullName
                Name = initialAgentName, // Use agent name if available, otherwise "New Agent Chat"
                Deterministic = resolvedProfile?.Deterministic ?? false,
                Seed = (resolvedProfile?.Deterministic ?? false) ? 1 : null,
                TriggerSource = "AgentController.Start",
                Context = agentContext // Add full context that was built above
            };

            // Passing default gives a token that can never be cancelled, so the run does not stop
            // when the HTTP request ends.
            var response = await _agentOrchestrator.RunAgentAsync(startRequest, default(CancellationToken));

            // A startup error is logged with the full request details and pushed to the user over
            // the websocket. A websocket failure is only logged, so the 500 with the flattened
            // message is still returned.
            if (response.Status == AgentExecutionStatus.Error)
            {
                var startupErrorMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? "Agent failed to start."
                    : SanitizeErrorMessage(response.Message);

                _traceLog.Error<AgentController>(
                    $"Agent startup failed: agentId={prompt.AgentId}, sessionId={prompt.SessionId}, user={userName}, profileId={prompt.ProfileId}, profileName={resolvedProfileName}, mode={prompt.Mode ?? "(null)"}, requestedModel={(string.IsNullOrWhiteSpace(requestedModelId) ? "(default)" : requestedModelId)}, promptLength={promptLength}, hasContext={hasContext}, responseMessage={startupErrorMessage}");

                try
                {
                    Websockets.SendMessageToUser("agent:run:error", new AgentRunErrorPayload
                    {
                        AgentId = prompt.AgentId.ToString(),
                        Timestamp = DateTime.UtcNow,
                        Error = startupErrorMessage
                    }, userName);
                }
                catch (Exception wsEx)
                {
                    _traceLog.Warn<AgentController>($"Failed to send agent:run:error message: {wsEx.Message}");
                }

                return ErrorResult(HttpStatusCode.InternalServerError, startupErrorMessage);
            }

            // If RunAgentAsync took an active/approval-waiting path, ensure the prompt is queued durably
            // instead of relying on the user to submit again after the current execution returns.
            var startedNewExecution = response.Status == AgentExecutionStatus.Queued &&
                                      string.Equals(response.Message, "Agent started successfully", StringComparison.OrdinalIgnoreCase);

            // A new run counts as started only when the response is Queued and its message equals
            // "Agent started successfully", ignoring case. Any other Running, Queued or
            // WaitingForApproval response with a non-blank message is treated as hitting an active
            // execution, so the prompt is queued instead of lost.
            if (!startedNewExecution && !string.IsNullOrWhiteSpace(prompt.Message) &&
                (response.Status == AgentExecutionStatus.Running ||
                 response.Status == AgentExecutionStatus.Queued ||
                 response.Status == AgentExecutionStatus.WaitingForApproval))
            {
                try
                {
                    var queueEntry = await _agentRepository.AddPromptToQueueAsync(
                        agentId: prompt.AgentId,
                        prompt: prompt.Message,
                        autonomousDirective: null,
                        userName: userName,
                        uiContextJson: prompt.Context != null ? Newtonsoft.Json.JsonConvert.SerializeObject(prompt.Context) : null,
                        priority: 5,
                        expiresAt: null);

                    _traceLog.Info<AgentController>($"Queued prompt for active agent {prompt.AgentId} after RunAgentAsync returned {response.Status} (queue ID: {queueEntry.Id})");

                    return JsonResult(new RunAgentResponse
                    {
                        AgentId = prompt.AgentId,
                        Status = AgentExecutionStatus.Queued,
                        Message = "Prompt queued - will be processed when agent is ready",
                        StartedAt = response.StartedAt
                    });
                }
                catch (Exception queueEx)
                {
                    _traceLog.Error<AgentController>($"Failed to queue prompt for active agent {prompt.AgentId} after RunAgentAsync returned {response.Status}: {queueEx.Message}", queueEx);
                    return new HttpStatusCodeResult(
                        HttpStatusCode.InternalServerError,
                        SanitizeErrorMessage("Failed to queue prompt: " + queueEx.Message));
                }
            }

            // Trigger async name generation for new agents (don't wait for completion)
            if (existingAgent == null && !string.IsNullOrWhiteSpace(prompt.Message))
            {
                // Reloads the profile for naming, and no name is generated when it is null.
                var profile = AiHelper.GetAgentProfile(prompt.ProfileId);
                if (profile != null)
                {
                    // Fire-and-forget: the discarded task runs after the response is returned,
                    // using the message, agent id and user name captured here. Its exceptions are
                    // only logged and never reach the client.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var generatedName = await GenerateAgentNameAsync(prompt.Message, profile);
                            if (!string.IsNullOrWhiteSpace(generatedName))
                            {
                                await UpdateAgentNameAsync(prompt.AgentId, generatedName, userName);
                            }
                        }
                        catch (Exception genEx)
                        {
                            _traceLog.Error<AgentController>($"Error generating chat name (background): {genEx.Message}", genEx);
                        }
                    });
                }
            }

            // Returned unchanged when a new run started or when the orchestrator's status needs no
            // queueing.
            return JsonResult(response);
        }
        catch (Exception ex)
        {
            // Catch-all for the whole action: the full exception is logged, and the client gets a
            // 500 with a single-line message.
            _traceLog.Error<AgentController>($"Error starting agent: {ex.Message}", ex);
            return ErrorResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
        }
    }
    #endregion
}
