using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Ixrovik.Ai.AiHelper;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Controller for agent chat/continuation, polling, and management.
    /// </summary>
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Releases browser-bound capture ownership for an agent so another browser can claim it.
        /// </summary>
        [HttpPost]
        /// <summary>Executes ReleaseBrowser.</summary>
        public async Task<ActionResult> ReleaseBrowser([JsonModelBinder] AgentBrowserClaimRequest request, Guid? agentId = null, Guid? sessionId = null)
        {
            // Clears the claim only when the stored claim names the caller's session. The checks
            // run in a fixed order: authorization, feature access, id merging, agent lookup,
            // manage rights, session validation, then claim comparison. Each failure therefore
            // returns its own status before any state changes.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var denied = EnsureAiFeatureAccess();
                if (denied != null) return denied;

                // A missing body becomes an empty request so that query-string values can fill in
                // the ids. Body values win, and query values are used only where the body left a
                // field at Guid.Empty. Example: body AgentId set, body SessionId empty, query
                // sessionId=X gives SessionId X.
                request = request ?? new AgentBrowserClaimRequest();
                if (request.AgentId == Guid.Empty && agentId.HasValue)
                    request.AgentId = agentId.Value;
                if (request.SessionId == Guid.Empty && sessionId.HasValue)
                    request.SessionId = sessionId.Value;

                // After merging, both ids must be non-empty. The agent id is checked first, so a
                // request missing both reports only "Missing agentId".
                if (request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Missing agentId");
                if (request.SessionId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Missing sessionId");

                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                // Manage rights are checked before the session is read, so a user who cannot
                // manage the agent gets 401 whatever session id they send.
                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                    return new HttpUnauthorizedResult();

                // The session is looked up without being created. IsValidSessionForCurrentBrowser
                // decides whether the session is accepted, and rejection here returns a plain 401
                // rather than a session-revoked result.
                var session = _sessions.GetSessionIfExists(request.SessionId);
                if (!IsValidSessionForCurrentBrowser(session, userName))
                    return new HttpUnauthorizedResult();

                var existingClaim = BrowserBoundCaptureSupport.GetBrowserClaim(agent);
                // The claim stores the session id as text, so the request Guid is formatted with
                // "D" (hyphenated, no braces) and compared ignoring case. When no claim exists or
                // another session holds it, nothing is cleared. The 200 response then has
                // busy=true and carries the existing claim.
                if (existingClaim == null || !string.Equals(existingClaim.SessionId, request.SessionId.ToString("D"), StringComparison.OrdinalIgnoreCase))
                {
                    return JsonResult(BuildBrowserClaimResponse(
                        busy: true,
                        message: "This browser does not currently control the agent.",
                        claim: existingClaim,
                        sessionId: request.SessionId));
                }

                // A null context gets a fresh AgentContextData so the clear has an object to act
                // on. The cleared context is assigned back to the loaded agent as well as written
                // to the repository below.
                var updatedContext = agent.Context ?? new Models.AgentContextData();
                BrowserBoundCaptureSupport.ClearBrowserClaim(updatedContext);
                agent.Context = updatedContext;

                // A false return from the context write is reported as 500 with a fixed message.
                var updated = await _agentRepository.UpdateAgentContextAsync(request.AgentId, updatedContext);
                if (!updated)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to clear browser claim");
                }

                // Success is also reported with busy=true, but with a null claim, since the claim
                // was just cleared.
                return JsonResult(BuildBrowserClaimResponse(
                    busy: true,
                    message: "Released browser control for this agent.",
                    claim: null,
                    sessionId: request.SessionId));
            }
            catch (Exception ex)
            {
                // request?.AgentId is null-safe because the exception may come before the fallback
                // assignment, while request can still be null. The full exception goes to the
                // trace log, but the client only sees the output of SanitizeErrorMessage.
                _traceLog.Error<AgentController>($"Error releasing browser for agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Updates agent configuration (model, mode, profile) after creation.
        /// </summary>
        [HttpPost]
        /// <summary>Executes UpdateSettings.</summary>
        public async Task<ActionResult> UpdateSettings([JsonModelBinder] UpdateSettingsRequest request)
        {
            // Applies model, mode and profile independently, in that order, and each only when its
            // field is supplied. A failed write returns 500 at once, so updates already written
            // earlier in the same call stay written and are not reported. On success, the response
            // flags show which of the three were written.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var deniedSettings = EnsureAiFeatureAccess();
                if (deniedSettings != null) return deniedSettings;

                var agentId = request.AgentId;

                // Verify agent exists
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                bool modelUpdated = false;
                bool modeUpdated = false;
                bool profileUpdated = false;
                // defaultToSupervised is false here so that an absent or unrecognised mode yields
                // null and skips the mode update, instead of forcing the agent to supervised.
                // Example: " Autonomous " becomes "autonomous", while "turbo" becomes null.
                var normalizedRequestedMode = NormalizeAgentModeValue(request.Mode, defaultToSupervised: false);
                // Shared Source value that tags both persistent log events written for one mode
                // change.
                const string settingsSource = "AgentController.UpdateSettings";

                // Update model if provided
                if (!string.IsNullOrWhiteSpace(request.Model))
                {
                    // The model string is passed through as given. Whitespace-only values count as
                    // not supplied.
                    var updated = await _agentRepository.UpdateAgentModelAsync(agentId, request.Model);
                    if (!updated)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent model");
                    }
                    modelUpdated = true;
                }

                // Update mode if provided
                if (!string.IsNullOrWhiteSpace(normalizedRequestedMode))
                {
                    // A "mode-requested" event is logged before the write, so the request is
                    // recorded even when the write then fails. Its payload pairs the requested
                    // mode with the stored mode normalized with the default, so an empty stored
                    // mode shows as "supervised".
                    await _persistentLogService.LogAsync(new Agents.AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        SessionId = agentChat.SessionId,
                        UserId = userName,
                        EventType = "settings",
                        Stage = "mode-requested",
                        Status = agentChat.Status.ToString(),
                        Source = settingsSource,
                        Summary = $"Agent mode switch requested: {normalizedRequestedMode}",
                        Payload = new
                        {
                            RequestedMode = normalizedRequestedMode,
                            PersistedModeBefore = NormalizeAgentModeValue(agentChat.Mode)
                        }
                    });

                    // The persisted mode is written first. Only after that succeeds is the
                    // in-memory execution, if there is one, told about the change.
                    var updated = await _agentRepository.UpdateAgentModeAsync(agentId, normalizedRequestedMode);
                    if (!updated)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent mode");
                    }

                    // UpdateLiveExecutionSettings returns details about the in-memory execution,
                    // and these feed the "mode-updated" event. When its ExecutionStatus is null,
                    // the agent status loaded at the start of the request is logged instead.
                    var liveUpdate = _agentOrchestrator.UpdateLiveExecutionSettings(agentId, normalizedRequestedMode);
                    await _persistentLogService.LogAsync(new Agents.AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        RunId = _agentOrchestrator.GetAgentExecution(agentId)?.RunId,
                        SessionId = agentChat.SessionId,
                        UserId = userName,
                        EventType = "settings",
                        Stage = "mode-updated",
                        Status = liveUpdate.ExecutionStatus ?? agentChat.Status.ToString(),
                        Source = settingsSource,
                        Summary = $"Agent mode updated to {normalizedRequestedMode}",
                        Result = new
                        {
                            RequestedMode = normalizedRequestedMode,
                            CurrentMode = liveUpdate.CurrentMode,
                            PreviousMode = liveUpdate.PreviousMode,
                            HasInMemoryExecution = liveUpdate.HasInMemoryExecution,
                            ModeUpdated = liveUpdate.ModeUpdated,
                            ExecutionStatus = liveUpdate.ExecutionStatus
                        },
                        Success = true
                    });

                    modeUpdated = true;
                }

                // Update profile if provided
                if (request.ProfileId.HasValue && request.ProfileId.Value != Guid.Empty)
                {
                    // A profile is applied only when ProfileId is present and not Guid.Empty.
                    // ProfileName is stored alongside it as given.
                    var updated = await _agentRepository.UpdateAgentProfileAsync(agentId, request.ProfileId.Value, request.ProfileName);
                    if (!updated)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent profile");
                    }
                    profileUpdated = true;

                    // Preload skills are applied only after the profile write succeeds. If the id
                    // does not resolve to a profile, the stored update still stands and preloading
                    // is skipped.
                    var profileForPreload = AiHelper.GetAgentProfile(request.ProfileId.Value);
                    if (profileForPreload != null)
                        await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profileForPreload);
                }

                // The three booleans are keyed "model", "mode" and "profile". A call that supplies
                // none of them still succeeds, with all three false.
                return JsonResult(new Models.AgentSettingsUpdateResponse
                {
                    Success = true,
                    Updates = new Dictionary<string, object>
                    {
                        { "model", modelUpdated },
                        { "mode", modeUpdated },
                        { "profile", profileUpdated }
                    }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error updating settings for agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Normalizes an agent mode string. Returns null if invalid.
        /// </summary>
        private static string NormalizeAgentModeValue(string mode, bool defaultToSupervised = true)
        {
            // Only "supervised", "autonomous" and "read-only" are accepted, after trimming and
            // lower-casing. Empty and unrecognised input fall back the same way: "supervised" by
            // default, or null when defaultToSupervised is false, which lets callers detect that
            // no valid mode was given.
            if (string.IsNullOrWhiteSpace(mode))
                return defaultToSupervised ? "supervised" : null;

            var normalized = mode.Trim().ToLowerInvariant();
            if (normalized == "supervised" || normalized == "autonomous" || normalized == "read-only")
                return normalized;

            return defaultToSupervised ? "supervised" : null;
        }

        private static Guid? TryReadAdditionalDataGuid(Models.AgentContextData context, string key)
        {
            // Returns a non-empty Guid stored under key in the context's AdditionalData, or null.
            // A null context, a null dictionary, a blank key, a missing or null entry and
            // Guid.Empty all give null.
            if (context?.AdditionalData == null || string.IsNullOrWhiteSpace(key))
                return null;

            if (!context.AdditionalData.TryGetValue(key, out var value) || value == null)
                return null;

            // A value that is already a Guid is used directly. Anything else is converted to a
            // string and parsed. Example: the text form of a Guid parses to that Guid, "abc" gives
            // null, and an all-zero Guid in either form also gives null.
            if (value is Guid guid && guid != Guid.Empty)
                return guid;

            if (Guid.TryParse(Convert.ToString(value), out var parsed) && parsed != Guid.Empty)
                return parsed;

            return null;
        }

        private static void EnsurePreconfiguredTodos(Models.AgentContextData context, AgentProfile profile)
        {
            if (context == null || profile == null) return;
            var todos = profile.GetPreconfiguredTodos();
            if (todos == null || todos.Count == 0) return;

            if (context.AdditionalData == null)
                context.AdditionalData = new Dictionary<string, object>();

            if (context.AdditionalData.ContainsKey("todoList"))
                return; // don't overwrite existing live todos

            context.AdditionalData["todoList"] = new Models.AgentTodoList
            {
                Title = "Preconfigured Tasks",
                Items = todos
            };
        }

        /// <summary>
        /// Updates the cost limit for an agent (paused for budget).
        /// </summary>
        [HttpPost]
        /// <summary>Executes UpdateCostLimit.</summary>
        public async Task<ActionResult> UpdateCostLimit([JsonModelBinder] UpdateCostLimitRequest request)
        {
            // Changes the stored cost limit by action "extend" or "set", then resumes the agent if
            // it had stopped on its budget. The response also returns the profile's limit as
            // InitialCostLimit.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // Verify agent exists
                var agentChat = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Get profile cost limit for UI reset button
                decimal? initialCostLimit = null;
                // InitialCostLimit comes from the agent's profile, not from the agent. It stays
                // null when the agent has no profile or the profile is not found.
                if (agentChat.ProfileId.HasValue)
                {
                    var profile = AiHelper.GetAgentProfile(agentChat.ProfileId.Value);
                    if (profile != null)
                    {
                        initialCostLimit = profile.CostLimit;
                    }
                }

                // Calculate new cost limit based on action
                decimal? costLimit = agentChat.CostLimit;
                // The action is trimmed and lower-cased, so " Extend " matches. A null action
                // becomes empty and falls to the invalid-action branch.
                var normalizedAction = (request.Action ?? "").Trim().ToLowerInvariant();

                // The amount is request.Amount, else the profile limit, else 0.01. The new limit
                // is the current limit (0 if none) plus that amount. If the result is not above
                // the total already spent, it becomes spent plus amount instead. Example: limit 5,
                // spent 7, amount 2 gives 7, which is not above 7, so the limit becomes 9.
                if (normalizedAction == "extend")
                {
                    // Extend by amount added to current cost limit
                    var delta = request.Amount ?? (initialCostLimit ?? 0.01m);
                    // Rejects an explicit zero or negative Amount, and also a profile limit of
                    // zero or below when no Amount was sent.
                    if (delta <= 0)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Extension amount must be positive");
                    }

                    var newLimit = (costLimit ?? 0m) + delta;
                    if (newLimit <= agentChat.TotalCost)
                    {
                        newLimit = agentChat.TotalCost + delta;
                    }
                    costLimit = newLimit;
                }
                else if (normalizedAction == "set")
                {
                    // Set to specific amount
                    if (!request.Amount.HasValue || request.Amount.Value < 0)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Amount must be specified and non-negative for 'set' action");
                    }
                    // "set" stores the amount as is, including 0, with no comparison against
                    // TotalCost.
                    costLimit = request.Amount.Value;
                }
                else
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid action. Supported actions: 'extend', 'set'");
                }

                // The limit is stored before the resume below. A failed write returns 500, and the
                // agent is not resumed.
                var updated = await _agentRepository.UpdateAgentCostLimitAsync(request.AgentId, costLimit);
                if (!updated) return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update cost limit");

                // If agent was paused due to budget, resume it
                if (agentChat.Status == Models.AgentChatStatus.CostLimitReached)
                {
                    // Resume is triggered only when the status loaded at the start of this request
                    // was CostLimitReached. Agents in other states only get the new limit.
                    await _agentOrchestrator.ResumeAgentAsync(request.AgentId);
                }

                return JsonResult(new Models.AgentCostLimitResponse
                {
                    Success = true,
                    CostLimit = costLimit,
                    InitialCostLimit = initialCostLimit
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error updating cost limit for agent {request?.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Updates agent name and notifies the user's frontend.
        /// </summary>
        private async Task UpdateAgentNameAsync(Guid agentId, string generatedName, string userName)
        {
            // Stores the name and, only when the write succeeds, sends "agent:info:updated" to
            // that user with a null description. No exception leaves this method: a failed send is
            // logged as a warning and anything else as an error.
            try
            {
                var updated = await _agentRepository.UpdateAgentNameAsync(agentId, generatedName);
                if (updated)
                {
                    // Notify frontend that the name has been updated
                    try
                    {
                        // The inner try keeps a socket failure from being logged as a failed name
                        // update, since the name is already stored by now.
                        Websockets.SendMessageToUser("agent:info:updated", new AgentInfoUpdatedPayload { AgentId = agentId, AgentName = generatedName, AgentDescription = null }, userName);
                        _traceLog.Info<AgentController>($"Generated chat name: {generatedName}");
                    }
                    catch (Exception sendEx)
                    {
                        _traceLog.Warn<AgentController>("Failed to send agent:info:updated message: " + sendEx.Message);
                    }
                }
                else
                {
                    _traceLog.Warn<AgentController>($"Failed to update agent name to '{generatedName}' for agent {agentId}");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error updating agent name: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Generates a short chat name from the first user message using the AI model.
        /// </summary>
        private async Task<string> GenerateAgentNameAsync(string firstMessage, AgentProfile profile)
        {
            // Asks the profile's model for a short title for the first message. Returns null when
            // the message is blank, the client cannot be created, the reply is empty, or any
            // exception occurs.
            try
            {
                // Limit the message length to avoid excessive token usage
                var messageForNaming = firstMessage?.Length > 300
                    ? firstMessage.Substring(0, 300) + "..."
                    : firstMessage;

                // Messages over 300 characters are cut to 300 plus "...", so at most 303
                // characters of user text are sent. Null or whitespace-only input returns null
                // here.
                if (string.IsNullOrWhiteSpace(messageForNaming))
                    return null;

                // The conversation sent is just this system instruction and one user message; no
                // earlier chat history is included.
                var nameGenerationMessages = new List<Clients.ChatMessage>
                {
                    new Clients.ChatMessage
                    {
                        Role = "system",
                        Content = "You are a helpful assistant that generates short, descriptive names for chat conversations. Based on the user's first message, create a concise name (3-6 words max) that captures the main topic or intent. Do not use quotes or special characters. Return only the name, nothing else. If the agent name is mentioned in the prompt stick to it exactly as requested without any appendix!",
                        Name = "System"
                    },
                    new Clients.ChatMessage
                    {
                        Role = "user",
                        Content = "Generate a short chat name for this message: " + messageForNaming,
                        Name = "User"
                    }
                };

                // The client is built for the profile's model and for the database of that model's
                // item.
                var nameGenerationModelItem = profile.GetModelItem();
                var nameGenerationModel = AiModel.FromItem(nameGenerationModelItem);
                var chatGpt = Clients.ChatGptApiClient.Create(nameGenerationModel, _traceLog, nameGenerationModelItem?.Database);

                // A null client is logged and turned into a null name rather than an exception.
                if (chatGpt == null)
                {
                    _traceLog.Error<AgentController>("Failed to create ChatGPT API client for name generation - check AI provider configuration");
                    return null;
                }

                var chatResponse = await chatGpt.GetResponse(
                    nameGenerationModel,
                    nameGenerationMessages,
                    null,
                    null,
                    50); // Short name, no streaming needed

                // Defensive null check for response
                if (chatResponse == null || string.IsNullOrWhiteSpace(chatResponse.Content))
                {
                    _traceLog.Error<AgentController>("AI API returned null or empty response for name generation");
                    return null;
                }

                // Quotes and spaces are stripped from both ends only, never from inside the name.
                var generatedName = chatResponse.Content?.Trim();

                // Clean up the generated name
                if (!string.IsNullOrWhiteSpace(generatedName))
                {
                    // Remove quotes if present
                    generatedName = generatedName.Trim(new char[] { '"', '\'', ' ' });
                    // Limit length to 50 chars
                    if (generatedName.Length > 50)
                    {
                        // Names over 50 characters become their first 47 characters plus "...",
                        // exactly 50 in total. Example: a 60-character reply becomes 47 characters
                        // followed by "...".
                        generatedName = generatedName.Substring(0, 47) + "...";
                    }
                }

                // A reply made only of quotes trims to an empty string, which is returned as is
                // rather than as null.
                return generatedName;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error generating chat name from message: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Submits a response to a pending dialog callback from an agent executor.
        /// The executor blocks waiting for this response.
        /// </summary>
        [HttpPost]
        /// <summary>Executes SubmitDialogResponse.</summary>
        public ActionResult SubmitDialogResponse(
            [JsonModelBinder] Models.AgentDialogResponse response, Guid sessionId)
        {
            // Delivers a user's answer to a waiting dialog through AgentDialogFunction's static
            // dispatcher. The request is gated by authorization and a valid session for this
            // browser. The callback id alone selects the dialog, and no agent is loaded.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                if (response == null)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");

                if (string.IsNullOrWhiteSpace(response.CallbackId))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "CallbackId is required");

                // An empty session id is rejected before the session store is consulted.
                if (sessionId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");

                // Validate session for user
                var session = _sessions.GetSessionIfExists(sessionId);
                var userName = _editService.GetUser().Name;
                // Here an invalid session returns SessionRevokedResult rather than the plain 401
                // used by the management actions.
                if (!IsValidSessionForCurrentBrowser(session, userName)) return SessionRevokedResult();

                // Route the response to the pending dialog via static dispatcher
                var success = AgentDialogFunction.HandleDialogResponse(response);

                // A callback id with no pending dialog is logged as a warning and answered with
                // status 200 and Success=false.
                if (!success)
                {
                    _traceLog.Warn<AgentController>($"No pending dialog found for callbackId={response.CallbackId}");
                }

                return JsonResult(new Models.SuccessResponse { Success = success });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error submitting dialog response", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Handles completion of an interactive guidance step triggered by guidance_action_start.
        /// Injects the user's input as an AFTER step prompt (ordered level 5) and re-invokes the agent.
        /// Follows the same lifecycle pattern as regular agent chat POST requests.
        /// </summary>
        [HttpPost]
        /// <summary>Executes SubmitGuidanceAction.</summary>
        public async Task<ActionResult> SubmitGuidanceAction([JsonModelBinder] GuidanceActionCompletedRequest request, Guid sessionId)
        {
            // Records that the user finished a guidance step: it queues a system prompt at ordered
            // level 5, then asks the orchestrator to run queued prompts. The session and agent
            // checks all come first, so a rejected request queues nothing.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                if (request == null)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");

                if (request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AgentId is required");

                if (sessionId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");

                // Validate session for user
                var session = _sessions.GetSessionIfExists(sessionId);
                var userName = _editService.GetUser().Name;
                if (!IsValidSessionForCurrentBrowser(session, userName)) return SessionRevokedResult();

                // Verify agent exists
                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                if (!await CanManageAgent(agent, userName))
                    return new HttpUnauthorizedResult();

                // Build AFTER step system message and re-invoke the agent
                var systemMessage = "[SYSTEM] The user has completed the guidance step: \"" + request.Title + "\". Please continue with the next instruction.";

                // runAsUser is taken from the validated session. No tool call or source manager is
                // attached.
                await _agentRepository.AddPromptToQueueAsync(
                    agentId: request.AgentId,
                    promptContent: systemMessage,
                    toolCallId: null,
                    runAsUser: session.User.Name,
                    sourceManager: null,
                    orderedLevel: 5);

                // Queueing comes before the trigger, so the prompt is already waiting when the
                // orchestrator looks for queued work.
                await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(request.AgentId);

                _traceLog.Info<AgentController>($"[GUIDANCE] Accepted completion for agent {request.AgentId}, title={request.Title}");
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error submitting guidance action completion", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the current execution status for an agent.
        /// Used by frontend polling to check if agent has stopped.
        /// </summary>
        [HttpGet]
        /// <summary>Executes Status.</summary>
        public ActionResult Status(Guid agentId)
        {
            // Reads only the orchestrator's in-memory execution. An agent that exists in the
            // repository but has no in-memory execution therefore gets 404.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // Query in-memory only - if agent is still processing, it's in-memory
                var agentExecution = _agentOrchestrator.GetAgentExecution(agentId);

                if (agentExecution == null)
                {
                    return new HttpNotFoundResult("Agent execution not found");
                }

                // The internal status is mapped to the client's status values by
                // AgentStatusContract. Timestamps and Error are passed through unchanged.
                var statusPayload = new AgentExecutionStatusPayload
                {
                    AgentId = agentExecution.AgentId,
                    Status = AgentStatusContract.ToClientStatus(agentExecution.Status),
                    StartedAt = agentExecution.StartedAt,
                    CompletedAt = agentExecution.CompletedAt,
                    Error = agentExecution.Error
                };

                return JsonResult(statusPayload);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting agent status {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Cancels an agent's execution using the centralized stop method.
        /// </summary>
        [HttpPost]
        /// <summary>Executes Cancel.</summary>
        public async Task<ActionResult> Cancel([JsonModelBinder] CancelAgentRequest request)
        {
            // Stops the agent through StopAgentAsync and, when that succeeds, marks its queued
            // prompts as processed. A blank Reason or Source falls back to a default, and the
            // current user is recorded as RequestedBy.
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                var agentId = request.AgentId;

                // Verify agent exists
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Use centralized stop method
                var stopped = await _agentOrchestrator.StopAgentAsync(
                    new StopAgentRequest
                    {
                        AgentId = agentId,
                        Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Cancelled by user" : request.Reason,
                        Source = string.IsNullOrWhiteSpace(request.Source) ? "AgentController.Cancel" : request.Source,
                        RequestedBy = userName
                    });

                // A null stop result counts as not stopped. The reply is then 200 with
                // Success=false, and the queue is left untouched.
                if (stopped?.Success ?? false)
                {
                    try
                    {
                        // Up to 100 pending prompts, including ones scheduled for later, are
                        // fetched and marked processed one at a time. A failure here is only
                        // logged as a warning, and the cancel still reports success because the
                        // agent is already stopped.
                        var pendingPrompts = await _agentRepository.GetPendingPromptsAsync(agentId, maxPromptsPerExecution: 100, includeFutureScheduled: true);

                        foreach (var prompt in pendingPrompts)
                        {
                            await _agentRepository.MarkPromptProcessedAsync(prompt.Id);
                        }
                    }
                    catch (Exception queueEx)
                    {
                        _traceLog.Warn<AgentController>($"Failed to clear queued prompts for cancelled agent {agentId}: {queueEx.Message}");
                    }

                    _traceLog.Info<AgentController>($"Cancelled agent {agentId} for user {userName}");
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent cancelled successfully" });
                }

                return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be cancelled (may already be completed)" });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error cancelling agent: " + ex.Message, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Registers an item-subtree allowance for one operation type through the operation
        /// allowance store. The allowance is tied to the agent, the agent's project and the current
        /// user, with sourceKind "user". All request fields are checked before any lookup, so
        /// malformed requests get 400 without reading the agent.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateOperationAllowance([JsonModelBinder] CreateOperationAllowanceRequest request)
        {
            try
            {
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                if (request == null || request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AgentId is required");

                if (string.IsNullOrWhiteSpace(request.ItemId))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ItemId is required");

                if (string.IsNullOrWhiteSpace(request.OperationType))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "OperationType is required");

                // ScopeType must equal "itemSubtree", ignoring case. A null value or any other
                // scope is rejected.
                if (!string.Equals(request.ScopeType, "itemSubtree", StringComparison.OrdinalIgnoreCase))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Only itemSubtree scope is supported");

                var agentChat = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agentChat == null)
                    return new HttpNotFoundResult("Agent not found");

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName))
                    return new HttpUnauthorizedResult();

                // The item is always looked up in the master database. An id that ID.TryParse
                // rejects returns 400, while a well-formed id with no matching item returns 404.
                var database = Factory.GetDatabase("master");
                if (!ID.TryParse(request.ItemId, out ID itemId))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ItemId must be a GUID");

                var item = database.GetItem(itemId);
                if (item == null)
                    return new HttpNotFoundResult("Item not found");

                // The allowance uses the resolved item's Guid, not the raw request text.
                // OperationType is passed on exactly as sent.
                await _operationAllowanceStore.RegisterSubtreeAllowanceAsync(
                    agentChat.Id,
                    item.ID.Guid,
                    agentChat.ProjectId,
                    request.OperationType,
                    userName,
                    sourceKind: "user");

                _traceLog.Info<AgentController>($"Created operation allowance for agent {agentChat.Id}, item {item.ID}, operation {request.OperationType}, project {agentChat.ProjectId}");

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error creating operation allowance: " + ex.Message, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}
