/*
 * Serves the read-only GET endpoints of the agent controller. Most of them follow the same
 * sequence: check authorization, load the agent from the repository, confirm the current user may
 * access it, then return JSON built from repository, store, profile and orchestrator data.
 * GetAgent also enriches the agent with profile presentation, assistant messages sanitized when
 * quick actions are switched off, a context window taken from the model catalog, usage totals and
 * the model of a live execution. GetAvailableTools gets its list from GetAvailableToolNamesAsync,
 * which merges profile-configured tools with implicitly injected ones and then filters by
 * eligibility. RequestQuota reads no agent; it resolves a scope, and its wider scopes are limited
 * to administrators. Exceptions inside the try blocks become 500 responses carrying a sanitized
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Functions;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Ixrovik.Triggers;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Checks run in a fixed order: request authorization, AI feature access, then the agent
        /// lookup with messages, then the agent access level. A missing agent returns 404 before
        /// any ownership check.
        /// </summary>
        [HttpGet]
        public async Task<System.Web.Mvc.ActionResult> GetAgent(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A non-null result means feature access was denied, and that result is returned as
            // is. Null means the request may continue.
            var aiAccessResult = EnsureAiFeatureAccess();
            if (aiAccessResult != null)
            {
                return aiAccessResult;
            }

            try
            {
                // Get the agent with full history
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: true);

                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var user = _editService.GetUser();
                // Access here is a graded level rather than a yes/no answer, and View is the
                // lowest level that may read the agent. The level is copied onto the agent so the
                // client receives the effective permission along with the data.
                var accessLevel = await GetAgentAccessLevelAsync(agent, user.Name);
                if (accessLevel < AgentAccessLevel.View)
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }
                agent.EffectiveAccessLevelValue = accessLevel;
                // ApplyOwnershipPresentation works on a collection, so the single agent is wrapped
                // in a one-element array.
                ApplyOwnershipPresentation(new[] { agent }, user.Name);

                var profile = TryLoadProfile(agent.ProfileId);
                // When the profile cannot be loaded, the stored profile name is kept but the icon
                // becomes null, because there is no fallback for it.
                agent.ProfileName = profile?.Name ?? agent.ProfileName;
                agent.ProfileSvgIcon = profile?.SvgIcon;

                // Sanitizing runs only when the profile explicitly disables quick actions. A
                // missing profile gives null, and null == false is false, so the messages stay
                // untouched in that case.
                var sanitizeQuickActions = profile?.EnableQuickActions == false;
                if (sanitizeQuickActions && agent.Messages != null)
                {
                    foreach (var message in agent.Messages)
                    {
                        // Only assistant messages are rewritten, and the role is compared
                        // case-insensitively. A null message has a null role, so it fails the
                        // comparison before its Content is touched.
                        if (string.Equals(message?.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content = AgentMessageSanitizer.SanitizeAssistantContent(message.Content, profile);
                        }
                    }
                }

                // Look up context window from current model catalog (reflects catalog updates even for existing agents)
                if (profile != null && !string.IsNullOrWhiteSpace(agent.Model))
                {
                    try
                    {
                        var modelStore = ServiceLocator.ServiceProvider.GetRequiredService<IAiModelStore>();
                        var allModels = modelStore.GetAll();
                        // A catalog entry matches when its trimmed name equals agent.Model,
                        // ignoring case, and it defines a context window. Entries without a window
                        // are skipped, so a later entry with the same name that has one can still
                        // match.
                        var catalogModel = allModels.FirstOrDefault(m =>
                            !string.IsNullOrWhiteSpace(m.ModelName) &&
                            m.ModelName.Trim().Equals(agent.Model, StringComparison.InvariantCultureIgnoreCase) &&
                            m.MaxContextWindowTokens.HasValue);
                        
                        bool found = false;
                        if (catalogModel != null)
                        {
                            agent.ContextWindowTokens = catalogModel.MaxContextWindowTokens!.Value;
                            found = true;
                        }

                        // Fallback when the catalog gives no window: use the profile's own model,
                        // but only if its name matches the agent's model and it defines a window.
                        // If neither source supplies a value, ContextWindowTokens keeps the value
                        // loaded from the database.
                        if (!found)
                        {
                            var model = profile.GetModel();
                            if (model != null && model.Name.Equals(agent.Model, StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (model.MaxContextWindowTokens.HasValue)
                                {
                                    agent.ContextWindowTokens = model.MaxContextWindowTokens.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<AgentController>($"Failed to look up context window for agent {agentId}: {ex.Message}");
                        // Non-blocking - keep existing value from DB
                    }
                }

                // Populate credits and chat usage
                agent.RequestUsage = await _agentRepository.GetRequestUsageAsync(agentId);
                // Each usage figure comes from a separate repository call keyed by the agent id,
                // and is attached to the response only.
                agent.ConversationUsage = await _agentRepository.GetConversationUsageAsync(agentId);

                // Check if agent is actively executing and populate active model info
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // The orchestrator returns null for an agent it is not tracking. In that case the
                // active-model fields are left unset.
                if (execution != null)
                {
                    // Check if execution is still active (running or in execution loop)
                    var isActive = execution.IsInExecutionLoop || 
                                   execution.Status == AgentExecutionStatus.Running || 
                                   execution.Status == AgentExecutionStatus.WaitingForApproval;
                    
                    // An execution counts as active if it is inside its execution loop or its
                    // status is Running or WaitingForApproval. A finished or idle execution
                    // contributes nothing.
                    if (isActive)
                    {
                        agent.ActiveModelName = execution.Context?.ActiveModelName;
                        agent.ActiveModelItemId = execution.Context?.ActiveModelItemId;
                        agent.ActiveReasoningModel = execution.Context?.ActiveReasoningModel;
                    }
                }

                return JsonResult(agent);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Failed to load agent {agentId}", ex);
                // The exception is logged in full, but only the sanitized message goes into the
                // HTTP status description.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Ownership is checked with CanAccessAgent as a plain yes/no test, and there is no AI
        /// feature check here. At most 100 pending prompts are requested from the repository.
        /// </summary>
        [HttpGet]
        [ActionName("getPendingPrompts")]
        public async Task<System.Web.Mvc.ActionResult> GetPendingPrompts(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // Verify agent ownership
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Agent Management: operators can see prompts within the agent's workspace.
                var prompts = await _agentRepository.GetPendingPromptsAsync(agentId, 100);
                
                // Populate source agent names for agent-to-agent requests
                var sourceAgentIds = prompts
                    .Where(p => p.SourceAgentId.HasValue)
                    .Select(p => p.SourceAgentId!.Value);
                // Source-agent names are fetched in one batch for every prompt that has a source,
                // instead of one lookup per prompt. A prompt whose source id is absent from the
                // result keeps a null name, because TryGetValue sets the out value to null on a
                // miss.
                var sourceAgentNames = await _agentRepository.GetAgentNamesAsync(sourceAgentIds);


                // Convert to response format with enriched data
                var response = new List<object>();
                foreach (var prompt in prompts)
                {
                    string? sourceAgentName = null;
                    if (prompt.SourceAgentId.HasValue)
                    {
                        sourceAgentNames.TryGetValue(prompt.SourceAgentId.Value, out sourceAgentName);
                    }
                    
                    // Status is cast to int, so the JSON carries the numeric value of the enum.
                    response.Add(new EnrichedPromptDto
                    {
                        Id = prompt.Id,
                        TargetAgentId = prompt.TargetAgentId,
                        SourceAgentId = prompt.SourceAgentId,
                        SourceAgentName = sourceAgentName,
                        UserId = prompt.UserId,
                        Prompt = prompt.Prompt,
                        Data = prompt.Data,
                        Priority = prompt.Priority,
                        Status = (int)prompt.Status,
                        CreatedDate = prompt.CreatedDate,
                        ProcessedDate = prompt.ProcessedDate,
                        ScheduledFor = prompt.ScheduledFor
                    });
                }

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                // Unlike the other endpoints, this catch returns the 500 without writing to the
                // trace log.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Uses the same load-then-CanAccessAgent sequence as the other agent endpoints, and
        /// returns the agent's trigger subscriptions.
        /// </summary>
        [HttpGet]
        [ActionName("getTriggerSubscriptions")]
        public async Task<System.Web.Mvc.ActionResult> GetTriggerSubscriptions(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access trigger subscriptions for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var subscriptions = await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
                // A null result from the repository is treated as an empty list, both for the loop
                // and for the response. Each subscription is passed to ForViewer along with the
                // agent owner and the current user name before it is serialized.
                foreach (var sub in subscriptions ?? new List<AgentTriggerSubscription>())
                {
                    TriggerSubscriptionAnswers.ForViewer(sub, agent.UserId, user.Name);
                }
                return JsonResult(subscriptions ?? new List<AgentTriggerSubscription>());
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns two lists for the agent: content allowances and filesystem allowances, each
        /// mapped to a DTO and sorted for display.
        /// </summary>
        [HttpGet]
        [ActionName("getOperationAllowances")]
        public async Task<System.Web.Mvc.ActionResult> GetOperationAllowances(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access operation allowances for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // An agent that belongs to a project sees every active allowance in that project.
                // Otherwise only allowances granted to this agent are read. Both stores make the
                // same choice.
                var contentAllowances = agent.ProjectId.HasValue
                    ? await _operationAllowanceStore.GetActiveAllowancesInProjectAsync(agent.ProjectId.Value)
                    : await _operationAllowanceStore.GetActiveAllowancesForAgentAsync(agent.Id);
                var filesystemAllowances = agent.ProjectId.HasValue
                    ? await _filesystemAllowanceStore.GetActiveAllowancesInProjectAsync(agent.ProjectId.Value)
                    : await _filesystemAllowanceStore.GetActiveAllowancesForAgentAsync(agent.Id);

                // Both lists sort by location first (item path, or normalized path with empty as
                // the default), then by operation type with null sorted as "*", then newest grant
                // first. For example, a null-type and a "read" allowance on the same path sort
                // null first, because "*" precedes "r" in ordinal order.
                var response = new AgentOperationAllowancesResponse
                {
                    Content = contentAllowances
                        .Select(allowance => new AgentContentAllowanceDto
                        {
                            ItemId = allowance.ItemId.ToString("D"),
                            Store = allowance.Store,
                            ItemPath = ResolveAllowanceItemPath(allowance.Store, allowance.ItemId),
                            OperationType = allowance.OperationType,
                            ScopeType = allowance.ScopeType,
                            Source = allowance.Source,
                            GrantedBy = allowance.GrantedBy,
                            GrantedAt = allowance.GrantedAt
                        })
                        .OrderBy(allowance => allowance.ItemPath ?? allowance.ItemId, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(allowance => allowance.OperationType ?? "*", StringComparer.OrdinalIgnoreCase)
                        .ThenByDescending(allowance => allowance.GrantedAt)
                        .ToList(),
                    Filesystem = filesystemAllowances
                        .Select(allowance => new AgentFilesystemAllowanceDto
                        {
                            NormalizedPath = allowance.NormalizedPath,
                            OperationType = allowance.OperationType,
                            Source = allowance.Source,
                            GrantedBy = allowance.GrantedBy,
                            GrantedAt = allowance.GrantedAt
                        })
                        .OrderBy(allowance => allowance.NormalizedPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(allowance => allowance.OperationType ?? "*", StringComparer.OrdinalIgnoreCase)
                        .ThenByDescending(allowance => allowance.GrantedAt)
                        .ToList()
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting operation allowances for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Always returns a non-empty string. When no path is found, the item id in "D" format is
        /// used instead, so the display column and the sort key are never blank.
        /// </summary>
        private static string ResolveAllowanceItemPath(string store, Guid itemId)
        {
            // Identity-only lookup: this runs under the user's request, where the unscoped
            // GetItem would (correctly) return null for an item the agent may access but the
            // user cannot see, dropping the path off an allowance the agent genuinely holds.
            var path = ContractAgentReads.ItemById(store, itemId)?.Path;
            return !string.IsNullOrWhiteSpace(path) ? path : itemId.ToString("D");
        }

        /// <summary>
        /// Trims the value, removes one pair of surrounding braces and lower-cases it. For example,
        /// " {ABC-1} " becomes "abc-1". A bare "{}" is kept as is because of the length check. Null
        /// or whitespace returns null.
        /// </summary>
        private static string? NormalizeId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}") && trimmed.Length > 2)
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            }

            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// Returns a sorted, de-duplicated list of tool names. Names are gathered in a
        /// case-insensitive set, so the configured and injected sources can overlap without
        /// creating duplicates.
        /// </summary>
        private async Task<List<string>> GetAvailableToolNamesAsync(Agent agent, AgentProfile profile)
        {
            var toolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            // Without an agent or a profile, there is nothing to resolve, and the method returns
            // an empty list.
            if (agent == null || profile == null)
            {
                return toolNames.ToList();
            }

            // The availability-gating mode, resolved for functions whose availability depends on the agent's config
            // (e.g. include-source-code with no sources configured exposes map-search, not search-codebase).
            var mode = AgentModes.Normalize(agent.Mode);
            // The same eligibility object is used to build the configured tools and, at the end,
            // to filter the injected names, so both sources follow one rule.
            var eligibility = AgentToolEligibility.For(agent);
            var tools = await AgentToolSetHelper.BuildConfiguredToolsAsync(profile, mode, agent, _traceLog, eligibility, true);
            foreach (var toolName in tools.Keys)
            {
                if (!string.IsNullOrWhiteSpace(toolName))
                {
                    toolNames.Add(toolName);
                }
            }

            var taskService = ServiceLocator.ServiceProvider?.GetService<ITaskService>();
            if (await Functions.TaskFunctionUserContextHelper.IsDecisionPointTaskAgentAsync(agent, taskService, _traceLog))
            {
                // Registered since PAR-3466 (apply-decision). Listing it here keeps the get-available-tools
                // endpoint (the agent settings/tool page) consistent with what the orchestrator exposes:
                // the endpoint uses this hand-maintained reconstruction, not the profile-driven tool set.
                toolNames.Add("apply-decision");
            }

            // Tenancy: AgentDocument lives in the agent's own tenant, so tenant-scoped documents
            // are reachable without inferring tenancy from the agent UUID.
            var hasTaskAttachments = await Functions.TaskFunctionUserContextHelper.HasAccessibleTaskAttachmentsAsync(agent, taskService, _traceLog);
            var hasDocuments = ImplicitDocumentTools.HasDocuments(_documentRepository, agent);
            // Document tools are decided by ImplicitDocumentTools from the configured tools and
            // from whether the agent has documents, written documents or accessible task
            // attachments. If the document check fails, the callback only logs a warning.
            foreach (var name in await ImplicitDocumentTools.ResolveAsync(profile, tools, hasDocuments, hasTaskAttachments,
                         ex => _traceLog.Warn<AgentController>($"Failed to check documents for agent {agent.Id}; leaving document tools enabled. {ex.Message}"),
                         ImplicitDocumentTools.HasWrittenDocuments(_documentRepository, agent)))
            {
                toolNames.Add(name);
            }

            // Task attachment tools are injected as a set when the agent is bound to a task of a
            // decision-point workflow — not represented in profile.Tools, so added like clone-agent.
            if (Functions.TaskFunctionUserContextHelper.HasAssociatedTask(agent))
            {
                // The two attachment tools are added together whenever the agent has an associated
                // task.
                toolNames.Add("read-task-attachment");
                toolNames.Add("write-task-attachment");
            }

            // A name survives if it is a configured tool or eligibility allows it. Injected names
            // such as apply-decision or the attachment tools can therefore still be dropped here.
            // Sorting ignoring case keeps the output order stable.
            return toolNames
                .Where(name => tools.ContainsKey(name) || eligibility.AllowsFunction(name))
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the same tool list the helper above builds. If the agent's profile cannot be
        /// loaded, the response is an empty JSON array rather than an error.
        /// </summary>
        [HttpGet]
        [ActionName("getAvailableTools")]
        public async Task<System.Web.Mvc.ActionResult> GetAvailableTools(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // Get agent from database with full profile attached
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access available tools for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Get the agent's profile from the agent data itself. This avoids re-inferring ownership from an agent profile UUID.
                var profile = TryLoadProfile(agent.ProfileId);
                if (profile == null)
                {
                    return JsonResult(new List<string>());
                }

                var availableToolNames = await GetAvailableToolNamesAsync(agent, profile);

                return JsonResult(availableToolNames);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting available tools for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the last stored request payload and raw response for the agent. Both are read
        /// only after the ownership check passes.
        /// </summary>
        [HttpGet]
        public async Task<System.Web.Mvc.ActionResult> GetLastPayload(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // IMPORTANT: The stored diagnostic payload contains the agent's runtime instructions, so it must never
                // be cross-tenant-readable (#1341). Load the agent first and gate the payload on agent ownership.
                var agent = await _agentRepository.GetAgentAsync(agentId);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access agent payload that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var payload = PayloadDebugStore.GetLastPayload(agentId);
                var rawResponse = PayloadDebugStore.GetLastResponse(agentId);

                // 404 is returned only when both pieces are missing. If just one exists, it is
                // returned and the other field is null.
                if (payload == null && rawResponse == null)
                {
                    return new HttpNotFoundResult("No payload or response found for this agent");
                }

                return JsonResult(new GetLastPayloadResponse
                {
                    Payload = payload,
                    RawResponse = rawResponse
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting last payload for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Reads tool-call and auto-review diagnostics, bounded by the controller's count and
        /// text-length limits.
        /// </summary>
        [HttpGet]
        public async Task<System.Web.Mvc.ActionResult> GetToolCallDiagnostics(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var user = _editService.GetUser();
                if (!await CanAccessAgent(agent, user.Name))
                {
                    _traceLog.Error<AgentController>($"User {user.Name} is trying to access tool call diagnostics for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var response = await _agentRepository.GetToolCallDiagnosticsAsync(
                    agentId,
                    ToolCallDiagnosticsLimit,
                    AutoReviewDiagnosticsLimit,
                    AutoReviewRequestDiagnosticsLimit,
                    ToolCallDiagnosticsMaxTextChars);
                // The limits used for the query are echoed into the response, so the client can
                // tell when lists or text may have been cut off.
                response.ToolCallLimit = ToolCallDiagnosticsLimit;
                response.ReviewLimit = AutoReviewDiagnosticsLimit;
                response.ReviewRequestLimit = AutoReviewRequestDiagnosticsLimit;
                response.MaxTextChars = ToolCallDiagnosticsMaxTextChars;
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting tool call diagnostics for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Reports quota usage and limits. Only the caller's own data is open to everyone; the
        /// "all" and "user" scopes require an administrator.
        /// </summary>
        [HttpGet]
        public async Task<System.Web.Mvc.ActionResult> RequestQuota(string scope = "me", string? userName = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var aiAccessResult = EnsureAiFeatureAccess();
            if (aiAccessResult != null)
            {
                return aiAccessResult;
            }

            var currentUserName = _editService.GetUser().Name;
            // A null scope means "me", and the value is trimmed and lower-cased, so " ALL "
            // selects the "all" branch.
            var normalizedScope = (scope ?? "me").Trim().ToLowerInvariant();
            // When the ambient subject cannot be described, the caller is treated as a
            // non-administrator.
            var isAdministrator = ContentSubjects.DescribeAmbient()?.IsAdministrator ?? false;
            var aggregateAllUsers = false;
            var targetUserName = currentUserName;

            switch (normalizedScope)
            {
                // Aggregate mode uses a null target user. The limits become a default QuotaLimits
                // object because no single user's limits apply.
                case "all":
                    if (!isAdministrator)
                    {
                        return new HttpUnauthorizedResult();
                    }

                    aggregateAllUsers = true;
                    targetUserName = null;
                    break;
                // The userName parameter is required here and is trimmed before use. It is not
                // checked against known users at this point.
                case "user":
                    if (!isAdministrator)
                    {
                        return new HttpUnauthorizedResult();
                    }

                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "userName is required when scope=user");
                    }

                    targetUserName = userName.Trim();
                    break;
                case "me":
                    normalizedScope = "me";
                    targetUserName = currentUserName;
                    break;
                default:
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid scope. Supported values: me, all, user");
            }

            var usage = await _quotaService.GetUsageAsync(targetUserName, includeHistory: true);
            // Usage is always requested with history, and with a null user name in aggregate mode.
            var limits = aggregateAllUsers
                ? new QuotaLimits()
                : _quotaService.GetLimits(targetUserName);

            var usageAndLimits = new QuotaUsageAndLimits
            {
                Usage = usage,
                Limits = limits,
                Scope = normalizedScope,
                UserName = targetUserName
            };

            // Usage is pushed through SendUsage only when the target is the caller, comparing
            // names ignoring case. An administrator who asks about their own name through
            // scope=user triggers it too, but aggregate mode never does.
            if (!aggregateAllUsers && !string.IsNullOrWhiteSpace(targetUserName) &&
                targetUserName.Equals(currentUserName, StringComparison.InvariantCultureIgnoreCase))
            {
                _quotaService.SendUsage(currentUserName, usage);
            }

            return JsonResult(usageAndLimits);
        }
    }
}
