/*
 * Exposes HTTP POST actions for managing AI agents: deleting a queued prompt, starting the
 * suggestion and AI Image Edit agents, persisting a draft agent, replacing an agent's client
 * context, and assigning or revoking skills. Each action passes the same gates in the same order
 * before doing work: the user must be authorized, then the AI feature check must return null, then
 * the request is validated and, where an agent is loaded, CanManageAgent must allow the current
 * user. Client-supplied context is always passed through SanitizeClientContext before it reaches
 * the orchestrator or the repository. Failures become status-code results, and any exception is
 * caught per action, logged, and returned as a 500.
 */
using Ixrovik.Models;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Deletes a pending queued prompt for an agent.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteQueuedPrompt([JsonModelBinder] DeleteQueuedPromptRequest request)
        {
            // The whole action sits in one try so that any repository or logging exception is
            // logged and answered with a 500 whose message has gone through SanitizeErrorMessage.
            try
            {
                // Authorization runs first, so an unauthorized caller gets 401 even when the
                // request body is missing or invalid.
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                // A non-null result from the feature check is a ready-made rejection and is
                // returned unchanged; null means the AI feature may be used.
                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                // The three input checks run before any repository call, so a malformed request
                // never costs a lookup.
                if (request == null)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Request body is required");
                }

                if (request.AgentId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "AgentId is required");
                }

                if (request.QueuedPromptId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "QueuedPromptId is required");
                }

                var userName = _editService.GetUser().Name;
                // Messages are not loaded because only the agent's ownership data is needed for
                // CanManageAgent.
                var agent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                // The agent must exist and the current user must be allowed to manage it before
                // its queue is touched; a missing agent gives 404, a foreign one 401.
                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Only the first 100 pending prompts returned for the agent are searched, so a
                // prompt outside that window is answered with 404 like one that was already
                // processed.
                var queuedPrompts = await _agentRepository.GetPendingPromptsAsync(request.AgentId, 100);
                var queuedPrompt = queuedPrompts
                    .FirstOrDefault(prompt => prompt.Id == request.QueuedPromptId);
                if (queuedPrompt == null)
                {
                    return new HttpNotFoundResult("Queued prompt not found or already processed");
                }

                // Deletion is done by marking the prompt processed; a false return from the
                // repository becomes a 500 rather than a 404 because the prompt was found a moment
                // earlier.
                var deleted = await _agentRepository.MarkPromptProcessedAsync(queuedPrompt.Id);
                if (!deleted)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.InternalServerError,
                        "Queued prompt could not be deleted");
                }

                _traceLog.Info<AgentController>($"Deleted queued prompt {queuedPrompt.Id} for agent {request.AgentId}");
                return JsonResult(new SuccessMessageResponse
                {
                    Success = true,
                    Message = "Queued prompt deleted"
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error deleting queued prompt: " + ex.Message, ex);
                // The exception message is passed through SanitizeErrorMessage before reaching the
                // client, while the full exception goes to the trace log.
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Starts a suggestion agent for a field using context from the current page
        /// </summary>
        /// <param name="request">Start request containing agent ID, context, and session</param>
        [HttpPost]
        public async Task<ActionResult> StartSuggestionAgent([JsonModelBinder] StartSuggestionAgentRequest request)
        {
            // Exceptions here are logged and returned as a 500 carrying the raw exception message.
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                if (request == null)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Request cannot be null");
                }

                // The session may not exist; a null session is handed to
                // IsValidSessionForCurrentBrowser, which decides whether the request is rejected
                // with SessionRevokedResult.
                var session = _sessions.GetSessionIfExists(request.SessionId);
                var user = _editService.GetUser();
                var userName = user.Name;

                if (!IsValidSessionForCurrentBrowser(session, userName))
                {
                    return SessionRevokedResult();
                }

                // The per-user cost quota is checked before any agent lookup or run, and an
                // exceeded quota is answered with status 429.
                if (await _quotaService.CostQuotaExceeded(userName))
                {
                    return new HttpStatusCodeResult(429, "Cost quota exceeded");
                }

                var existingAgent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                // An agent id that does not exist yet is allowed, because the run can start a new
                // agent; only an existing agent is checked for ownership, and a foreign one is
                // logged and rejected with 401.
                if (existingAgent != null && !await CanManageAgent(existingAgent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to start suggestion agent that belongs to {existingAgent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Build system prompt with field context
                var aiSettings = ServiceLocator.ServiceProvider?.GetService(typeof(IAiImageEditSettingsStore)) as IAiImageEditSettingsStore;
                // The suggestion agent reuses the Agent Profile from the AI Image Edit settings;
                // if the service provider, the settings store or the profile id is missing, the
                // value has no value and the request is refused with 400.
                var suggestionProfileId = aiSettings?.Get().AgentProfileId;
                if (!suggestionProfileId.HasValue)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "AI Image Edit is not configured.");
                }

                // Missing context falls back to neutral defaults, for example a request with no
                // Field yields "image" on "current item" in the prompt below.
                var fieldName = request.Context?.Field?.FieldName ?? "image";
                var itemName = request.Context?.Field?.Item?.Name ?? "current item";
                // The comparison with true makes a null AdditionalData dictionary count as a
                // missing key, so componentName, componentType and pageName become null and later
                // print as "Unknown".
                var componentName = request.Context?.AdditionalData?.ContainsKey("componentName") == true
                    ? request.Context.AdditionalData["componentName"]?.ToString()
                    : null;
                var componentType = request.Context?.AdditionalData?.ContainsKey("componentType") == true
                    ? request.Context.AdditionalData["componentType"]?.ToString()
                    : null;
                var pageName = request.Context?.AdditionalData?.ContainsKey("pageName") == true
                    ? request.Context.AdditionalData["pageName"]?.ToString()
                    : null;

                // The context values are interpolated into the system prompt verbatim; the prompt
                // tells the model to answer only with a fenced block tagged suggestion, which is
                // the format the caller is expected to receive.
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

                // The page values for the prompt were read above, and sanitizing now removes skill
                // and reserved keys from AdditionalData before the context is attached to the run
                // request.
                SanitizeClientContext(request.Context);

                // Build agent run request
                var runRequest = new RunAgentRequest
                {
                    AgentId = request.AgentId,
                    Message = "Suggest an image description based on the field context. Use the get-page-content function to get context data. Return ONLY a ```suggestion code block containing the image description - no other text.",
                    SystemPromptOverride = systemPromptOverride,
                    SessionId = request.SessionId,
                    ProfileId = suggestionProfileId.Value,
                    Mode = "autonomous",
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    Name = "Suggestion Agent",
                    TriggerSource = "AgentController.StartSuggestionAgent",
                    MessageOrigin = "agent",
                    Context = request.Context
                };

                // CancellationToken.None means the run is not cancelled if the HTTP request is
                // aborted.
                var response = await _agentOrchestrator.RunAgentAsync(runRequest, System.Threading.CancellationToken.None);

                // Only the agent id, status and start time of the run are returned, with a fixed
                // message, rather than the full orchestrator response.
                return JsonResult(new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = response.Status,
                    Message = "Suggestion agent started",
                    StartedAt = response.StartedAt
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error starting suggestion agent: " + ex.Message, ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    ex.Message);
            }
        }

        /// <summary>
        /// Starts an AI Image Edit agent from the sidebar UI.
        /// The Agent Profile is configured via AI Image Edit Settings.
        /// </summary>
        /// <param name="request">Start request containing agent ID, message, context, and session</param>
        [HttpPost]
        public async Task<ActionResult> StartAiImageEdit([JsonModelBinder] StartAiImageEditRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                if (request == null)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Request cannot be null");
                }

                // Session lookup and validation follow the same rules as in StartSuggestionAgent:
                // a missing or foreign session ends the request with SessionRevokedResult.
                var session = _sessions.GetSessionIfExists(request.SessionId);
                var user = _editService.GetUser();
                var userName = user.Name;

                if (!IsValidSessionForCurrentBrowser(session, userName))
                {
                    return SessionRevokedResult();
                }

                // The quota check runs before the SessionId check below, so a user over quota gets
                // 429 even when the SessionId is empty.
                if (await _quotaService.CostQuotaExceeded(userName))
                {
                    return new HttpStatusCodeResult(429, "Cost quota exceeded");
                }

                // Unlike the suggestion action, this one requires a non-empty SessionId before
                // anything is loaded or run.
                if (request.SessionId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "SessionId is required");
                }

                var existingAgent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                // As with suggestions, a new agent id passes and only an existing agent owned by
                // someone else is rejected, with the attempt written to the error log.
                if (existingAgent != null && !await CanManageAgent(existingAgent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to start AI image edit on agent that belongs to {existingAgent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Read Agent Profile from server-side settings.
                var aiSettings = ServiceLocator.ServiceProvider?.GetService(typeof(IAiImageEditSettingsStore)) as IAiImageEditSettingsStore;
                // The Agent Profile comes only from server-side AI Image Edit settings, never from
                // the request; without it a warning is logged and 400 is returned.
                var profileId = aiSettings?.Get().AgentProfileId;
                if (!profileId.HasValue)
                {
                    _traceLog.Warn<AgentController>("AI Image Edit Settings does not have an Agent Profile configured");
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "AI Image Edit is not configured. Please set an Agent Profile in AI Image Edit Settings.");
                }

                // Check if agent already exists and is running
                var existingExecution = _agentOrchestrator.GetAgentExecution(request.AgentId);
                // An execution that is neither Completed nor Error is still active, so the action
                // reports its current status and start time instead of starting a second run for
                // the same agent id.
                if (existingExecution != null &&
                    existingExecution.Status != AgentExecutionStatus.Completed &&
                    existingExecution.Status != AgentExecutionStatus.Error)
                {
                    // WaitingForApproval gets its own message so the client can tell a paused
                    // agent from one that is still working.
                    var message = existingExecution.Status == AgentExecutionStatus.WaitingForApproval
                        ? "Agent is waiting for approval"
                        : "Agent is already running";

                    // This early return is a normal JSON response, not an error status, so the
                    // client reads the status field to learn that no new run began.
                    return JsonResult(new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = existingExecution.Status,
                        Message = message,
                        StartedAt = existingExecution.StartedAt
                    });
                }

                // Derive agent name from the existing agent DTO when available
                var agentName = existingAgent?.Name ?? "AI Image Edit";
                
                // Merge client-provided context:
                // - Preserve persisted fields (existingAgent.Context) and override with the latest client values.
                var effectiveContext = existingAgent != null ? existingAgent.Context : request.Context;
                // When both a base context and a client context exist, the client's values are
                // merged over the base; when the agent does not exist, both names refer to the
                // same request context and the merge mostly reapplies its own values.
                if (effectiveContext != null && request.Context != null)
                {
                    // Single-item focus
                    if (request.Context.CurrentItemId != null || request.Context.CurrentItemRef != null)
                    {
                        // Item id and item reference are replaced together whenever either is
                        // sent, so sending only an id clears a previously stored reference.
                        effectiveContext.CurrentItemId = request.Context.CurrentItemId;
                        effectiveContext.CurrentItemRef = request.Context.CurrentItemRef;
                    }
                    // An empty or missing client item list leaves the stored items unchanged;
                    // otherwise the client list becomes the result, with agent-created items kept.
                    if (request.Context.Items != null && request.Context.Items.Count > 0)
                    {
                        // Item contexts are additive except for items the server marked as
                        // created by the agent. Those must retain CreatedByAgent=true across
                        // client-created revisions.
                        var persistedItems = effectiveContext.Items ?? new List<AgentItemDescriptor>();
                        // Example: stored items A (created by agent) and B, client items B and C;
                        // A has no match in the client list and is appended, giving B, C, A, while
                        // B is dropped from the stored side and C is added.
                        var clientItems = request.Context.Items;

                        // First, sync CreatedByAgent flags on existing items belonging to this agent
                        foreach (var persistedItem in persistedItems.Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id)))
                        {
                            // Items are matched by AgentContextCoordinates.Same rather than by
                            // reference, so a client copy of a stored item counts as the same
                            // item.
                            var matchingClientItem = clientItems.FirstOrDefault(i =>
                                AgentContextCoordinates.Same(i, persistedItem));
                            // An agent-created item the client omitted is appended to the client's
                            // list, which is the list stored back below.
                            if (matchingClientItem == null)
                            {
                                // New agent-created item - add it
                                clientItems.Add(persistedItem);
                            }
                            else
                            {
                                // Ensure CreatedByAgent flag is preserved
                                matchingClientItem.CreatedByAgent = true;
                            }
                        }

                        // The client's list, now carrying every agent-created stored item,
                        // replaces the stored list.
                        effectiveContext.Items = clientItems;
                    }
                    // Components follow the same rule as items: the client list wins, but
                    // agent-created components are kept and keep their flag.
                    if (request.Context.Components != null && request.Context.Components.Count > 0)
                    {
                        // Component contexts are additive except for components the server
                        // marked as created by the agent - those must retain CreatedByAgent=true.
                        var persistedComponents = effectiveContext.Components ?? new List<ComponentContext>();
                        // Example: a stored agent-created component X on page P and a client list
                        // with Y on P; X is not found and is appended, giving Y, X.
                        var clientComponents = request.Context.Components;

                        // First, sync CreatedByAgent flags on existing components belonging to this agent
                        foreach (var persistedComponent in persistedComponents.Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId)))
                        {
                            // Ids are compared after NormalizeId on both sides, so two ids that
                            // normalize to the same value count as the same component.
                            var persistedComponentId = NormalizeId(persistedComponent.ComponentId);
                            // A component matches only when both its normalized id and its page
                            // item coordinates agree, so the same component id on another page
                            // counts as a different component.
                            var matchingClientComponent = clientComponents.FirstOrDefault(c =>
                                c != null &&
                                NormalizeId(c.ComponentId) == persistedComponentId &&
                                AgentContextCoordinates.Same(c.PageItem, persistedComponent.PageItem));
                            // A missing agent-created component is added back so that later runs
                            // still see it as created by the agent.
                            if (matchingClientComponent == null)
                            {
                                // New agent-created component - add it
                                clientComponents.Add(persistedComponent);
                            }
                            else
                            {
                                // Persisted agent-created state wins; client must not claim
                                // ownership by supplying this flag.
                                matchingClientComponent.CreatedByAgent = true;
                            }
                        }

                        // The merged client list replaces the stored component list.
                        effectiveContext.Components = clientComponents;
                    }
                    if (request.Context.Field != null)
                    {
                        // A non-null client field replaces the stored one entirely rather than
                        // being merged.
                        effectiveContext.Field = request.Context.Field;
                    }
                    if (request.Context.AdditionalData != null)
                    {
                        // A missing stored dictionary is created so that client keys can be added
                        // to it.
                        effectiveContext.AdditionalData = effectiveContext.AdditionalData ?? new Dictionary<string, object>();
                        // ToList snapshots the client entries before copying; client values
                        // overwrite equal keys, and stored keys the client did not send are kept.
                        foreach (var kvp in request.Context.AdditionalData.ToList())
                        {
                            effectiveContext.AdditionalData[kvp.Key] = kvp.Value;
                        }
                    }
                }
                else if (effectiveContext == null && request.Context != null)
                {
                    // This branch covers an existing agent whose stored context is null, in which
                    // case the client context is used as is.
                    effectiveContext = request.Context;
                }

                // Sanitizing after the merge cleans keys from both the stored and the client
                // dictionaries before the context goes to the orchestrator.
                SanitizeClientContext(effectiveContext);

                // Build agent run request using server-side profile
                var runRequest = new RunAgentRequest
                {
                    AgentId = request.AgentId,
                    Message = request.Message,
                    SessionId = request.SessionId,
                    ProfileId = profileId.Value,
                    Mode = AgentModes.Normalize(request.Mode),
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    Name = agentName,
                    TriggerSource = "AgentController.StartAiImageEdit",
                    MessageOrigin = "agent",
                    Context = effectiveContext
                };

                // The run is started without cancellation, independent of the HTTP request's
                // lifetime.
                var response = await _agentOrchestrator.RunAgentAsync(runRequest, System.Threading.CancellationToken.None);

                _traceLog.Info<AgentController>($"Started AI Image Edit agent {request.AgentId} for user {userName} with profile {profileId.Value}");

                // Unlike the suggestion action, the full orchestrator response is returned to the
                // client.
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error starting AI Image Edit agent: " + ex.Message, ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Creates an agent record without starting a run, or returns the existing one if the id is
        /// already taken, so repeating the call with the same id does not create a second agent.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> PersistDraft([JsonModelBinder] PersistDraftAgentRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                // A null request and an empty agent id share one 400 response, which is checked
                // before any lookup.
                if (request == null || request.AgentId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "agentId is required");
                }

                // Reasoning effort is validated before the existing-agent lookup, so an invalid
                // value is rejected even when the agent already exists; the error result is
                // prepared by TryNormalizeReasoningEffort and returned unchanged.
                if (!TryNormalizeReasoningEffort(request.ReasoningEffort, out var normalizedEffort, out var effortError))
                {
                    return effortError;
                }

                // The normalized value is written back onto the request so later code reads the
                // cleaned value.
                request.ReasoningEffort = normalizedEffort;

                var user = _editService.GetUser();
                var userName = user.Name;
                var existingAgent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                // For an existing agent the request's profile, model, name and context are
                // ignored; the stored agent is returned after the ownership check.
                if (existingAgent != null)
                {
                    if (!await CanManageAgent(existingAgent, userName))
                    {
                        return new HttpUnauthorizedResult();
                    }

                    // The caller has just passed CanManageAgent, so the returned agent is marked
                    // with full access before ownership fields are filled in for the current user.
                    existingAgent.EffectiveAccessLevelValue = AgentAccessLevel.FullAccess;
                    ApplyOwnershipPresentation(new[] { existingAgent }, userName);
                    return JsonResult(existingAgent);
                }

                // The profile is required only when a new agent is created, which is why this
                // check comes after the existing-agent branch.
                if (request.ProfileId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "profileId is required");
                }

                var profile = AiHelper.GetAgentProfile(request.ProfileId);
                if (profile == null)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Agent profile not found");
                }

                // A profile that exists but is not available to this user is refused through
                // ProfileNotAvailableResult rather than the not-found 400 above.
                if (!IsProfileAvailableToCurrentUser(request.ProfileId))
                {
                    return ProfileNotAvailableResult();
                }

                Guid? modelOverride = null;
                // The model field is used as an override only if it parses as a Guid; any other
                // text is ignored and the profile's own model is resolved.
                if (!string.IsNullOrWhiteSpace(request.Model) && Guid.TryParse(request.Model, out var parsedModelId))
                {
                    modelOverride = parsedModelId;
                }

                // With a null override GetModel resolves the profile's model; a null result means
                // no usable model and becomes a 400 naming the profile.
                var resolvedModel = profile.GetModel(modelOverride);
                if (resolvedModel == null)
                {
                    // The profile id stands in for the name when the profile has none, and the
                    // requested model id is added only when an override was given.
                    var profileName = profile.Name ?? profile.Id.ToString();
                    var errorMsg = $"AI model not found for profile '{profileName}'. ";
                    if (modelOverride.HasValue)
                    {
                        errorMsg += $"Requested model ID: {modelOverride.Value}. ";
                    }
                    errorMsg += "Please ensure the profile has a default model configured or set a default chat model in Ixrovik Settings.";
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        errorMsg);
                }

                var effectiveContext = request.Context ?? new AgentContextData();
                Ixrovik.Agents.Todo.PreconfiguredTodoSeeder.EnsurePreconfiguredTodos(effectiveContext, profile);
                SanitizeClientContext(effectiveContext);
                // Project and task ids are read after sanitizing, so they come only from
                // AdditionalData keys that survived the strip.
                var projectId = TryReadAdditionalDataGuid(effectiveContext, "projectId");
                var taskId = TryReadAdditionalDataGuid(effectiveContext, "taskId");

                // New agents start private, in status New, with the profile copied as both current
                // and original profile; a blank name becomes "New Agent", an empty session id gets
                // a fresh Guid, and the cost limit comes from the profile.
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
                    Model = resolvedModel.Name,
                    Mode = AgentModes.Normalize(request.Mode),
                    ReasoningEffort = ReasoningEffortLevels.Normalize(normalizedEffort),
                    Status = AgentChatStatus.New,
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    Context = effectiveContext,
                    CostLimit = profile.CostLimit,
                    ProjectId = projectId,
                    TaskId = taskId,
                    VisibilityModeValue = AgentVisibilityMode.Private
                };

                // Preload skills are applied only after the agent row exists, because the skill
                // service receives the new agent's id.
                await _agentRepository.CreateAgentAsync(createdAgent);
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(createdAgent.Id, profile);
                // The agent is read back so the response shows stored state; if the read returns
                // null, the in-memory object is returned instead.
                var persistedAgent = await _agentRepository.GetAgentAsync(createdAgent.Id, includeMessages: false) ?? createdAgent;
                persistedAgent.EffectiveAccessLevelValue = AgentAccessLevel.FullAccess;
                ApplyOwnershipPresentation(new[] { persistedAgent }, userName);
                return JsonResult(persistedAgent);
            }
            catch (Exception ex)
            {
                // The null-conditional keeps the log call from failing when the request itself was
                // null.
                _traceLog.Error<AgentController>($"Error persisting draft agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Replaces the stored client context of an existing agent with the values from the
        /// request, keeping only the server-reserved keys from the old context.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateContext([JsonModelBinder] UpdateContextRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                // Unlike the other actions, there is no request null check before the agent id is
                // read.
                var agentId = request.AgentId;
                var agentChat = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Every context field comes from the request, so a field the client leaves out is
                // cleared rather than kept, unlike the merge in StartAiImageEdit.
                var context = new AgentContextData
                {
                    SelectedText = request.SelectedText,
                    Items = request.Items,
                    CurrentItemId = request.CurrentItemId,
                    CurrentItemRef = request.CurrentItemRef,
                    Components = request.Components,
                    Field = request.Field,
                    Comment = request.Comment,
                    ActiveWorkspace = request.ActiveWorkspace,
                    HasPageLoaded = request.HasPageLoaded,
                    AdditionalData = request.AdditionalData
                };
                // Sanitizing comes first so that reserved keys sent by the client are removed
                // before the stored reserved values are copied in.
                SanitizeClientContext(context);
                // Reserved keys from the agent's stored context are carried into the new context;
                // in the other order the strip above would delete them.
                McpExecutionPolicy.CopyReservedKeys(agentChat.Context, context);

                // A false return from the repository becomes a 500 because the agent was found a
                // moment earlier.
                var updated = await _agentRepository.UpdateAgentContextAsync(agentId, context);
                if (!updated)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.InternalServerError,
                        "Failed to update agent metadata");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error updating metadata for agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Assigns a user-chosen skill to an agent the current user may manage, checked against the
        /// agent's profile.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AssignSkill([JsonModelBinder] UpdateAgentSkillRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                if (request == null || request.AgentId == Guid.Empty || request.SkillId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "agentId and skillId are required");
                }

                var agent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // The profile is loaded from the agent's stored ProfileId, not from the request,
                // so a skill is checked against the profile the agent actually uses.
                var profile = TryLoadProfile(agent.ProfileId);
                if (profile == null)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Agent profile not found");
                }

                // The assignment service checks the skill against the profile and records the user
                // and a fixed source label; false means the skill is not available to this profile
                // and becomes 400.
                if (!await _agentSkillAssignmentService.AssignUserSkillAsync(
                    request.AgentId,
                    profile,
                    request.SkillId,
                    userName,
                    "Agent settings popover"))
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Skill is not available for this agent profile");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error assigning skill {request?.SkillId} to agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Removes a skill from an agent the current user may manage; unlike assignment, no profile
        /// is loaded.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RevokeSkill([JsonModelBinder] UpdateAgentSkillRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                var featureAccessResult = EnsureAiFeatureAccess();
                if (featureAccessResult != null)
                {
                    return featureAccessResult;
                }

                if (request == null || request.AgentId == Guid.Empty || request.SkillId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "agentId and skillId are required");
                }

                var agent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // False from the service is reported as the skill not being assigned, answered
                // with 400 rather than 404.
                if (!await _agentSkillAssignmentService.RevokeSkillAsync(request.AgentId, request.SkillId))
                {
                    return new HttpStatusCodeResult(
                        System.Net.HttpStatusCode.BadRequest,
                        "Skill is not assigned to this agent");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error revoking skill {request?.SkillId} from agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(
                    System.Net.HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Removes client-supplied skill keys and reserved keys from the context's AdditionalData
        /// in place; every action that accepts client context calls it before that context is used.
        /// </summary>
        private static void SanitizeClientContext(AgentContextData context)
        {
            // A null context, a null dictionary or an empty dictionary has nothing to strip, so
            // the method returns without calling the helpers.
            if (context?.AdditionalData == null || !context.AdditionalData.Any())
            {
                return;
            }

            // Skill keys are removed first and reserved keys second; both helpers change the same
            // dictionary in place.
            AgentSkillResolver.RemoveClientSkillKeys(context.AdditionalData);
            McpExecutionPolicy.StripReservedKeys(context.AdditionalData);
        }
    }
}
