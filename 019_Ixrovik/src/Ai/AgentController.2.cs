/*
 * Exposes HTTP POST actions that start AI agents, save draft agent records, rewrite an agent's
 * stored context, assign or revoke skills, and bind an agent to one browser session. Every action
 * first passes IsAuthorized and EnsureAiFeatureAccess and resolves the current user through
 * _editService. Actions that touch a stored agent then check CanManageAgent before changing
 * anything. The two start actions build a RunAgentRequest for _agentOrchestrator.RunAgentAsync,
 * while the draft, context, skill and claim actions write through _agentRepository or
 * _agentSkillAssignmentService. StartAiImageEdit, PersistDraft and UpdateContext pass client
 * context through SanitizeClientContext, and every action catches exceptions, logs them through
 * _traceLog and answers with a 500 status.
 */
using System.Linq;
using System.Text.Json;
using System.Web;
using System.Web.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Web;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using System;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Controller for managing agent-level operations beyond chat widget functionality.
    /// </summary>
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Starts a lightweight suggestion agent to gather page context and suggest an image description.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> StartSuggestionAgent([JsonModelBinder] StartSuggestionAgentRequest request)
        {
            // Authorization, feature access and the null check run in this order before the
            // session, quota or orchestrator are touched, and each failure returns at once with
            // its own status.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // A non-null result from EnsureAiFeatureAccess is handed back to the client
                // unchanged; null lets the request continue.
                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                if (request == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
                }

                // The session is looked up by the client-sent SessionId and may not exist, so
                // IsValidSessionForCurrentBrowser receives both the lookup result and the user
                // name and decides whether the request goes on.
                var session = _sessions.GetSessionIfExists(request.SessionId);
                var user = _editService.GetUser();
                var userName = user.Name;

                if (!IsValidSessionForCurrentBrowser(session, userName))
                    return SessionRevokedResult();

                // Check token quota
                if (await _quotaService.TokenQuotaExceeded(userName))
                    return new HttpStatusCodeResult(429, "Token quota exceeded");

                // Settings come from Sitecore's service locator rather than the controller's own
                // fields; the profile id is nullable, and a missing one ends the request with 400
                // before any prompt is built.
                var settings = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IxrovikSettings>();
                var profileId = settings.GetAiImageEditProfileId(); // Reusing AI Image Edit profile
                if (profileId == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AI Image Edit is not configured.");
                }

                // Extract field info
                var fieldName = request.Context?.Field?.FieldName ?? "image";
                // Each missing level of Context falls back to a default: a request with no Context
                // gives fieldName "image" and itemName "current item".
                var itemName = request.Context?.Field?.Item?.Name ?? "current item";
                // The comparison with true makes a null Context or AdditionalData count as a
                // missing key, so the value becomes null and the prompt shows "Unknown". For
                // example, AdditionalData of {"componentName": "Hero"} gives componentName "Hero"
                // while componentType stays null.
                var componentName = request.Context?.AdditionalData?.ContainsKey("componentName") == true
                    ? request.Context.AdditionalData["componentName"]?.ToString()
                    : null;
                var componentType = request.Context?.AdditionalData?.ContainsKey("componentType") == true
                    ? request.Context.AdditionalData["componentType"]?.ToString()
                    : null;
                var pageName = request.Context?.AdditionalData?.ContainsKey("pageName") == true
                    ? request.Context.AdditionalData["pageName"]?.ToString()
                    : null;

                // Optimized system prompt with explicit formatting requirements
                var systemPromptOverride = $@"You are helping suggest an image description for an AI image generator.
Analyze the context of the field and component, then provide a detailed 
image generation prompt that would create an appropriate image for this use case.

Context:
- Field: {fieldName} on item {itemName}
- Component: {componentType ?? "Unknown"} - {componentName ?? "Unknown"}
- Page: {pageName ?? "Unknown"}

If you need more information about the item, use the ReadItem tool.
Analyze sibling text fields like title, description, or CTA text to understand the subject and mood.

CRITICAL OUTPUT REQUIREMENT:
Output ONLY the image description inside a fenced code block with the language tag 'suggestion'.
Do NOT include any text outside the code block - no preamble, explanations, or commentary.

Example of CORRECT output:
```suggestion
Modern, minimalist company logo or brand mark on a clean white or transparent background, professional and contemporary design suitable for website header placement
```

Example of INCORRECT output (DO NOT DO THIS):
Based on the page context analysis, here's my suggestion:
```suggestion
Modern, minimalist company logo...
```
";

                // The run gets a fixed instruction message and the prompt built above as
                // SystemPromptOverride, runs in "autonomous" mode, and forwards request.Context as
                // received under the client's own AgentId.
                var startRequest = new RunAgentRequest
                {
                    AgentId = request.AgentId,
                    Message = "Suggest an image description based on the field context. Use the get-page-content function to get context data. Return ONLY a ```suggestion code block containing the image description - no other text.",
                    SystemPromptOverride = systemPromptOverride,
                    SessionId = request.SessionId,
                    ProfileId = profileId.Value,
                    Mode = "autonomous",
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    Name = "Suggestion Agent",
                    TriggerSource = "AgentController.StartSuggestionAgent",
                    Context = request.Context
                };

                // No check for an existing execution of this AgentId is made here before the
                // orchestrator is called.
                var response = await _agentOrchestrator.RunAgentAsync(startRequest);

                // Only Status and StartedAt come from the orchestrator's response; the message is
                // fixed text and the AgentId is the one the client sent.
                return JsonResult(new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = response.Status,
                    Message = "Suggestion agent started",
                    StartedAt = response.StartedAt
                });
            }
            catch (System.Exception ex)
            {
                // The raw exception message is both logged and returned as the 500 status
                // description.
                _traceLog.Error<AgentController>("Error starting suggestion agent: " + ex.Message, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Starts an AI Image Edit agent as a background process. Results are sent via WebSocket.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> StartAiImageEdit([JsonModelBinder] StartAiImageEditRequest request)
        {
            // The same guards as StartSuggestionAgent run first, followed by checks on SessionId,
            // the configured profile, ownership of a stored agent and any live execution, in that
            // order.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                if (request == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
                }

                var session = _sessions.GetSessionIfExists(request.SessionId);
                var user = _editService.GetUser();
                var userName = user.Name;

                if (!IsValidSessionForCurrentBrowser(session, userName))
                    return SessionRevokedResult();

                // Check token quota
                if (await _quotaService.TokenQuotaExceeded(userName))
                    return new HttpStatusCodeResult(429, "Token quota exceeded");

                // This check runs after the session validation and quota check, so a Guid.Empty
                // SessionId still reaches GetSessionIfExists before being rejected with 400.
                if (request.SessionId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
                }

                // Get the AI Image Edit profile from settings
                var settings = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IxrovikSettings>();
                // This reads the same profile setting as StartSuggestionAgent; here a missing
                // profile is also logged as a warning and the client is told where to set it.
                var profileId = settings.GetAiImageEditProfileId();

                if (profileId == null)
                {
                    _traceLog.Warn<AgentController>("AI Image Edit Settings does not have an Agent Profile configured");
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AI Image Edit is not configured. Please set an Agent Profile in AI Image Edit Settings.");
                }

                // An agent that is not yet stored skips CanManageAgent; only an existing record is
                // checked against the current user.
                var existingAgent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (existingAgent != null && !await CanManageAgent(existingAgent, userName))
                    return new HttpUnauthorizedResult();

                // An execution in any status other than Completed or Error, including
                // WaitingForApproval, blocks a second start. The client then gets a normal JSON
                // reply carrying the live status and StartedAt rather than an error code.
                var existingExecution = _agentOrchestrator.GetAgentExecution(request.AgentId);
                if (existingExecution != null &&
                    existingExecution.Status != AgentExecutionStatus.Completed &&
                    existingExecution.Status != AgentExecutionStatus.Error)
                {
                    var statusMessage = existingExecution.Status == AgentExecutionStatus.WaitingForApproval
                        ? "Agent is waiting for approval"
                        : "Agent is already running";

                    return JsonResult(new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = existingExecution.Status,
                        Message = statusMessage,
                        StartedAt = existingExecution.StartedAt
                    });
                }

                // A stored agent keeps its own name and stored context as the base; the request's
                // context becomes the base only when no agent is stored yet.
                var initialAgentName = existingAgent?.Name ?? "AI Image Edit";
                var agentContext = existingAgent != null ? existingAgent.Context : request.Context;

                // If client provided a context, update existing one; otherwise just use provided context
                if (agentContext != null && request.Context != null)
                {
                    // Update existing context with provided values
                    if (request.Context.CurrentItemId != null)
                    {
                        // Only non-null client values overwrite stored ones, so a request with a
                        // null CurrentItemId leaves the stored current item in place.
                        agentContext.CurrentItemId = request.Context.CurrentItemId;
                    }

                    // A null or empty incoming Items list leaves the stored list untouched; a
                    // non-empty one replaces it after agent-created items have been carried over.
                    if (request.Context.Items is { Count: > 0 })
                    {
                        // An empty fallback list lets the loop below run when nothing was stored.
                        var persistedItems = agentContext.Items ?? new List<AgentItemDescriptor>();
                        var incomingItems = request.Context.Items;

                        // Preserve agent-created items that client doesn't know about
                        foreach (var pItem in persistedItems.Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id)))
                        {
                            // Ids compare case-insensitively: a stored agent-created item "ABC"
                            // matches incoming "abc", so the incoming entry is kept and flagged
                            // CreatedByAgent instead of being duplicated. A stored item with no
                            // incoming match is appended to the end of the incoming list.
                            var match = incomingItems.FirstOrDefault(i => i != null && !string.IsNullOrEmpty(i.Id) && i.Id.Equals(pItem.Id, System.StringComparison.OrdinalIgnoreCase));
                            if (match == null)
                            {
                                incomingItems.Add(pItem);
                            }
                            else
                            {
                                // Ensure flag is preserved
                                match.CreatedByAgent = true;
                            }
                        }

                        // The client's list object, now extended, becomes the context's Items.
                        agentContext.Items = incomingItems;
                    }

                    // Components follow the same rule as Items, but ids are compared after
                    // NormalizeId instead of with a case-insensitive string compare.
                    if (request.Context.Components != null && request.Context.Components.Count > 0)
                    {
                        var persistedComponents = agentContext.Components ?? new List<ComponentContext>();
                        var incomingComponents = request.Context.Components;

                        // Preserve agent-created components that client doesn't know about
                        foreach (var pComp in persistedComponents.Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId)))
                        {
                            // The persisted id is normalized once outside the lambda, and each
                            // candidate id goes through NormalizeId too, so both sides are
                            // compared in the same form.
                            var persistedComponentId = NormalizeId(pComp.ComponentId);
                            var match = incomingComponents.FirstOrDefault(c => c != null && !string.IsNullOrEmpty(c.ComponentId) && NormalizeId(c.ComponentId) == persistedComponentId);
                            if (match == null)
                            {
                                incomingComponents.Add(pComp);
                            }
                            else
                            {
                                // Ensure flag is preserved
                                match.CreatedByAgent = true;
                            }
                        }

                        agentContext.Components = incomingComponents;
                    }

                    if (request.Context.Field != null)
                    {
                        // Field is replaced as a whole object, not merged member by member.
                        agentContext.Field = request.Context.Field;
                    }

                    // Merge AdditionalData
                    if (request.Context.AdditionalData != null)
                    {
                        // Keys are added or overwritten one by one, so stored keys the client did
                        // not send survive: stored {a:1, b:2} merged with incoming {b:3} gives
                        // {a:1, b:3}.
                        agentContext.AdditionalData = agentContext.AdditionalData ?? new Dictionary<string, object>();
                        // ToList copies the pairs before the loop writes, which matters because
                        // when no agent was stored agentContext and request.Context are the same
                        // object, and the loop would otherwise write into the dictionary it is
                        // reading.
                        foreach (var kvp in request.Context.AdditionalData.ToList())
                        {
                            agentContext.AdditionalData[kvp.Key] = kvp.Value;
                        }
                    }
                }
                else if (agentContext == null && request.Context != null)
                {
                    // A stored agent with a null Context takes the client's context as is, with no
                    // merge.
                    agentContext = request.Context;
                }

                // This runs on whichever context was chosen, including null, which
                // SanitizeClientContext skips.
                SanitizeClientContext(agentContext);

                // Start the agent using orchestrator
                var startRequest = new RunAgentRequest
                {
                    AgentId = request.AgentId,
                    Message = request.Message,
                    SessionId = request.SessionId,
                    ProfileId = profileId.Value,
                    Mode = NormalizeAgentModeValue(request.Mode, defaultToChat: true),
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    Name = initialAgentName,
                    TriggerSource = "AgentController.StartAiImageEdit",
                    Context = agentContext
                };

                // Unlike StartSuggestionAgent, the orchestrator's whole response is returned to
                // the client below.
                var response = await _agentOrchestrator.RunAgentAsync(startRequest);

                // The log line is written only after the orchestrator call returns without
                // throwing.
                _traceLog.Info<AgentController>($"Started AI Image Edit agent {request.AgentId} for user {userName} with profile {profileId.Value}");

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error starting AI Image Edit agent: " + ex.Message, ex);
                // The log keeps the raw message and the exception; the client only gets the output
                // of SanitizeErrorMessage.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Persists a visual-only draft agent metadata entry.
        /// Used for client-created agents before they run.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> PersistDraft([JsonModelBinder] PersistDraftAgentRequest request)
        {
            // The same authorization and feature guards as the start actions run before any
            // repository access.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                // The client chooses the new agent's id, so Guid.Empty is the only id rejected
                // here.
                if (request == null || request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "agentId is required");

                var user = _editService.GetUser();
                var userName = user.Name;

                // Idempotent: re-check if draft already persisted (race condition prevention)
                var existingAgent = await _agentRepository.GetAgentAsync(request.AgentId);
                // A repeat call with the same AgentId returns the stored agent after the ownership
                // check instead of creating a second one; ProfileId is not validated on this path.
                if (existingAgent != null)
                {
                    if (!await CanManageAgent(existingAgent, userName))
                        return new HttpUnauthorizedResult();

                    // The access level and ownership presentation are set on the returned object
                    // only; nothing on this path writes them back to the repository.
                    existingAgent.EffectiveAccessLevelValue = AgentAccessLevel.FullAccess;
                    ApplyOwnershipPresentation(new[] { existingAgent }, userName);
                    
                    return JsonResult(existingAgent);
                }

                // ProfileId is only required when a new draft is about to be created.
                if (request.ProfileId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "profileId is required");

                // Validate profile exists
                var profile = AiHelper.GetAgentProfile(request.ProfileId);
                if (profile == null)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent profile not found");

                // Resolve model (default or specific)
                Guid? requestedModelId = null;
                // A Model string that is not a GUID, such as a model name, is ignored, so
                // GetModelItem receives null exactly as if no model had been sent.
                if (!string.IsNullOrWhiteSpace(request.Model) && Guid.TryParse(request.Model, out var parsedModelId))
                {
                    requestedModelId = parsedModelId;
                }

                var modelItem = profile.GetModelItem(requestedModelId);
                if (modelItem == null)
                {
                    // The message names the profile, falling back to its Id when ProfileItem is
                    // null, and includes the requested model id only when one was parsed.
                    var profileName = profile.ProfileItem?.Name ?? profile.Id.ToString();
                    var errorMessage = $"AI model not found for profile '{profileName}'. ";
                    if (requestedModelId.HasValue)
                        errorMessage += $"Requested model ID: {requestedModelId.Value}. ";
                    errorMessage += $"Please ensure the profile has a default model configured or set a default chat model in Ixrovik Settings (/sitecore/system/Ixrovik/Settings).";
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, errorMessage);
                }

                // A model item that AiModel.FromItem cannot turn into a model is reported as 500
                // rather than the 400 used for a missing item.
                var aiModel = AiModel.FromItem(modelItem);
                if (aiModel == null)
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Invalid AI model configuration");

                var agentContext = request.Context ?? new AgentContextData();
                EnsurePreconfiguredTodos(agentContext, profile);
                SanitizeClientContext(agentContext);

                // Both ids are read from the sanitized AdditionalData, and the results go straight
                // into the new agent's ProjectId and TaskId.
                var projectId = TryReadAdditionalDataGuid(agentContext, "projectId");
                var taskId = TryReadAdditionalDataGuid(agentContext, "taskId");

                // Create draft Agent
                var createdAgent = new Agent
                {
                    Id = request.AgentId,
                    Name = string.IsNullOrWhiteSpace(request.Name) ? "New Agent" : request.Name.Trim(),
                    SessionId = request.SessionId != Guid.Empty ? request.SessionId : Guid.NewGuid(),
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    OriginalProfileId = profile.Id,
                    Model = aiModel.Name,
                    Mode = NormalizeAgentModeValue(request.Mode, defaultToChat: true),
                    Status = AgentChatStatus.New,
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    Context = agentContext,
                    CostLimit = profile.CostLimit,
                    ProjectId = projectId,
                    TaskId = taskId,
                    VisibilityModeValue = AgentVisibilityMode.Private
                };

                // Preload skills are applied only after the agent record exists, since they are
                // assigned by the new agent's id.
                await _agentRepository.CreateAgentAsync(createdAgent);
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(createdAgent.Id, profile);
                // Reading the agent back makes the reply reflect what the repository stored,
                // falling back to the in-memory object when the read returns null.
                var persistedAgent = await _agentRepository.GetAgentAsync(createdAgent.Id) ?? createdAgent;
                persistedAgent.EffectiveAccessLevelValue = AgentAccessLevel.FullAccess;
                ApplyOwnershipPresentation(new[] { persistedAgent }, userName);
                return JsonResult(persistedAgent);
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because this catch also covers failures that
                // happen while request itself is null.
                _traceLog.Error<AgentController>($"Error persisting draft agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Updates metadata context for an existing agent in DB without triggering execution.
        /// Respects transient fields (comment, hasPageLoaded, activeWorkspace) mapping.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateContext([JsonModelBinder] UpdateContextRequest request)
        {
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                // The request is not null-checked, so a null body throws here and ends in the
                // catch below as a 500.
                var agentId = request.AgentId;

                // Verify user has access — only the owner or a team member can update metadata
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before the current user is looked up, and ownership is
                // then checked against the stored agent.
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }
                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Construct metadata bag
                var metadata = new AgentContextData
                {
                    SelectedText = request.SelectedText,
                    Items = request.Items,
                    CurrentItemId = request.CurrentItemId,
                    Components = request.Components,
                    Field = request.Field,
                    Comment = request.Comment,
                    ActiveWorkspace = request.ActiveWorkspace,
                    HasPageLoaded = request.HasPageLoaded,
                    AdditionalData = request.AdditionalData
                };

                // The bag is built only from request values; nothing from the stored context is
                // merged in, unlike StartAiImageEdit, and the result is sanitized before being
                // stored.
                SanitizeClientContext(metadata);

                // Persist metadata without triggering execution
                var updated = await _agentRepository.UpdateAgentContextAsync(agentId, metadata);

                // A false result from the repository becomes a 500 with a fixed message.
                if (!updated)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent metadata");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error updating metadata for agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
        /// <summary>
        /// Assigns a skill to the agent. Used by the Agents popover UI and reusable by the add_skill tool.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AssignSkill([JsonModelBinder] UpdateAgentSkillRequest request)
        {
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                // Both ids must be non-empty GUIDs before the agent is loaded.
                if (request == null || request.AgentId == Guid.Empty || request.SkillId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "agentId and skillId are required");

                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                    return new HttpUnauthorizedResult();

                // The skill is checked against the agent's stored profile rather than anything the
                // client sends, and a profile that cannot be loaded gives 400.
                var profile = TryLoadProfile(agent.ProfileId);
                if (profile == null)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent profile not found");

                // The last two arguments are the acting user and a fixed label naming the source
                // of the change; a false result is reported as the skill not being available for
                // this profile.
                var assigned = await _agentSkillAssignmentService.AssignUserSkillAsync(
                    request.AgentId,
                    profile,
                    request.SkillId,
                    userName,
                    "Agent settings popover");

                if (!assigned)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Skill is not available for this agent profile");

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error assigning skill {request?.SkillId} to agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Revokes a skill from the agent. Used by the Agents popover UI and reusable by the remove_skill tool.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RevokeSkill([JsonModelBinder] UpdateAgentSkillRequest request)
        {
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                // The same validation, lookup and ownership checks as AssignSkill; revoking needs
                // no profile.
                if (request == null || request.AgentId == Guid.Empty || request.SkillId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "agentId and skillId are required");

                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                    return new HttpUnauthorizedResult();

                // A false result is reported as the skill not being assigned, with 400.
                var revoked = await _agentSkillAssignmentService.RevokeSkillAsync(request.AgentId, request.SkillId);
                if (!revoked)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Skill is not assigned to this agent");

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error revoking skill {request?.SkillId} from agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }


        /// <summary>
        /// Passes AdditionalData to AgentSkillResolver.RemoveClientSkillKeys, whose result is not
        /// used, so any change is made on the dictionary itself. A null context, a null dictionary
        /// or an empty one returns early.
        /// </summary>
        private static void SanitizeClientContext(AgentContextData context)
        {
            if (context?.AdditionalData == null || !context.AdditionalData.Any())
                return;

            AgentSkillResolver.RemoveClientSkillKeys(context.AdditionalData);
        }

        /// <summary>
        /// ClaimedByCurrentSession needs the claim's SessionId to parse as a GUID equal to
        /// currentSessionId. A null claim sets both flags false; a different or unparseable
        /// SessionId sets ClaimedByAnotherBrowser true.
        /// </summary>
        private static AgentBrowserClaimResponse BuildBrowserClaimResponse(bool success, string message, AgentBrowserClaimInfo claim, Guid currentSessionId)
        {
            var claimedByCurrentSession = claim != null && Guid.TryParse(claim.SessionId, out var claimedSessionId) && claimedSessionId == currentSessionId;
            return new AgentBrowserClaimResponse
            {
                Success = success,
                Message = message,
                Claim = claim,
                ClaimedByCurrentSession = claimedByCurrentSession,
                ClaimedByAnotherBrowser = claim != null && !claimedByCurrentSession
            };
        }

        /// <summary>
        /// Claims browser attachment for an agent for the current editing session.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ClaimBrowser(
            [JsonModelBinder] AgentBrowserClaimRequest request,
            Guid? agentId = null,
            Guid? sessionId = null)
        {
            // The same authorization and feature guards as the other actions run before the ids
            // are read.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null)
                    return denied;

                // A null body becomes an empty request so the query-string agentId and sessionId
                // can fill it; non-empty body values take precedence over the query string.
                request ??= new AgentBrowserClaimRequest();
                if (request.AgentId == Guid.Empty && agentId.HasValue)
                    request.AgentId = agentId.Value;
                if (request.SessionId == Guid.Empty && sessionId.HasValue)
                    request.SessionId = sessionId.Value;

                // Both ids are checked only after the body and query-string values are combined.
                if (request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Missing agentId");
                if (request.SessionId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Missing sessionId");

                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                    return new HttpUnauthorizedResult();

                // Here an invalid session gives 401 rather than the SessionRevokedResult used by
                // the start actions.
                var session = _sessions.GetSessionIfExists(request.SessionId);
                if (!IsValidSessionForCurrentBrowser(session, userName))
                    return new HttpUnauthorizedResult();

                var existingClaim = BrowserBoundCaptureSupport.GetBrowserClaim(agent);
                // Claim session ids are held as "D" format strings, so the current id is formatted
                // the same way and compared ignoring case; a claim by this same session counts as
                // no conflict.
                var hasActiveOtherClaim = existingClaim != null
                    && !string.Equals(existingClaim.SessionId, request.SessionId.ToString("D"), StringComparison.OrdinalIgnoreCase);

                // Another session's claim blocks the request unless TakeOver is set; the reply has
                // Success false and the existing claim, so the client sees ClaimedByAnotherBrowser
                // true.
                if (hasActiveOtherClaim && !request.TakeOver)
                {
                    return JsonResult(BuildBrowserClaimResponse(
                        false,
                        "This agent is already attached in another browser.",
                        existingClaim,
                        request.SessionId));
                }

                // A new claim replaces any previous one, including this session's own, which
                // refreshes ClaimedAt.
                var updatedContext = agent.Context ?? new AgentContextData();
                // BrowserId falls back to GetRequestBrowserId when the session carries none.
                var claim = new AgentBrowserClaimInfo
                {
                    SessionId = request.SessionId.ToString("D"),
                    BrowserId = session.BrowserId ?? GetRequestBrowserId(),
                    TerminalInstanceId = request.TerminalInstanceId,
                    ClaimedAt = DateTime.UtcNow
                };

                BrowserBoundCaptureSupport.SetBrowserClaim(updatedContext, claim);
                // The agent object is updated too, so it matches the context written to the
                // repository.
                agent.Context = updatedContext;

                var updated = await _agentRepository.UpdateAgentContextAsync(request.AgentId, updatedContext);
                if (!updated)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to persist browser claim");
                }

                // The subscription is added only after the claim is persisted, and TryAdd leaves
                // an existing entry as it is, so a repeat claim adds nothing.
                session.SubscribedAgents.TryAdd(request.AgentId, 0);

                // Pending automatic dialogs for the agent are assigned to this session and sent
                // one at a time, each send awaited in order.
                var pendingDialogs = Functions.AgentDialogFunction.AssignPendingAutomaticDialogsToSession(request.AgentId, request.SessionId);
                foreach (var dialogRequest in pendingDialogs)
                {
                    await Websockets.SendMessageToUserSession(session, "agent-dialog-request", dialogRequest);
                }

                // No earlier claim gives "Attached", a claim by this same session gives "already
                // controls", and any other claim, reached only through TakeOver, gives "Took
                // over".
                var message = existingClaim == null
                    ? "Attached this agent to the current browser."
                    : string.Equals(existingClaim.SessionId, request.SessionId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                        ? "This browser already controls the agent."
                        : "Took over browser control for this agent.";

                // The reply is built from the new claim, so ClaimedByCurrentSession is true and
                // ClaimedByAnotherBrowser is false.
                return JsonResult(BuildBrowserClaimResponse(true, message, claim, request.SessionId));
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error claiming browser for agent {request?.AgentId}: {ex.Message}", ex);
                // As elsewhere, the raw message is logged and the client gets
                // SanitizeErrorMessage's output.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

    }
}
