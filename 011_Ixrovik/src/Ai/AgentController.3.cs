/* cSpell:ignore cips */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Ixrovik.Ai.AgentController;

namespace Ixrovik.Ai
{
	public partial class AgentController : BaseController
	{
		public partial class GuidanceActionCompletedRequest
		{
			/// <summary>
			/// SubmitGuidanceAction reads only AgentId and Title from this request; StepNumber and
			/// Timestamp are bound from the JSON body but are not read by that handler.
			/// </summary>
			public int StepNumber { get; set; }
			public string Timestamp { get; set; }
		}

		#region Agent Settings Management

		/// <summary>
		/// Updates agent settings (mode, model, reasoning effort)
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> UpdateSettings([JsonModelBinder] UpdateSettingsRequest request)
		{
			// Any exception from here on is logged and turned into a 500 with a sanitized message.
			// Settings already written by earlier steps stay written, because each field is saved
			// separately.
			try
			{
				// Authorization and AI feature access are checked before the null-request check,
				// so an unauthorized caller gets 401 even when it sends no body.
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				// EnsureAiFeatureAccess returns null when access is allowed; any other result is
				// passed straight back to the caller.
				ActionResult aiFeatureResult = EnsureAiFeatureAccess();
				if (aiFeatureResult != null)
				{
					return aiFeatureResult;
				}

				if (request == null)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
				}

				// On invalid input, TryNormalizeReasoningEffort hands back the ready-made error
				// result. A null normalizedEffort means no effort change was requested, and the
				// effort block below is then skipped.
				if (!TryNormalizeReasoningEffort(request.ReasoningEffort, out string normalizedEffort, out ActionResult effortValidationResult))
				{
					return effortValidationResult;
				}

				// The normalized value is written back so later code that reads
				// request.ReasoningEffort sees the same value that is persisted.
				request.ReasoningEffort = normalizedEffort;

				var agentId = request.AgentId;

				// Get current agent
				var agent = await _agentRepository.GetAgentAsync(agentId);
				if (agent == null)
				{
					return new HttpNotFoundResult("Agent not found");
				}

				// Owner or current-session administrator may update.
				var userName = _editService.GetUser().Name;
				if (!await CanManageAgent(agent, userName))
				{
					return new HttpUnauthorizedResult();
				}

				// These flags feed the Updates dictionary in the response. Each stays false when
				// its field was absent from the request.
				bool reasoningEffortUpdated = false;
				bool modelUpdated = false;
				bool modeUpdated = false;
				bool profileUpdated = false;
				// An empty result means no mode was requested, and the mode block is skipped.
				var normalizedRequestedMode = AgentModes.NormalizeIfPresent(request.Mode);
				// This single label is used as Source on both the "mode-requested" and the
				// "mode-updated" log events, so the two can be correlated.
				const string settingsSource = nameof(AgentController) + "." + nameof(UpdateSettings);

				// Update reasoning effort
				if (normalizedEffort != null)
				{
					// The effort is normalized once more before it is stored. Only the live
					// execution receives normalizedEffort as returned by
					// TryNormalizeReasoningEffort.
					reasoningEffortUpdated = await _agentRepository.UpdateAgentReasoningEffortAsync(agentId, ReasoningEffortLevels.Normalize(normalizedEffort));
					// A failed effort write returns before model, mode or profile are touched, so
					// those fields are left unchanged.
					if (!reasoningEffortUpdated)
					{
						return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent reasoning effort");
					}

					// Also update live execution if agent is running
					_agentOrchestrator.UpdateLiveExecutionSettings(agentId, null, null, normalizedEffort);
				}

				// Update model
				if (!string.IsNullOrWhiteSpace(request.Model))
				{
					// The model string is stored as given. Unlike effort and mode, it is not
					// pushed to a running execution here.
					modelUpdated = await _agentRepository.UpdateAgentModelAsync(agentId, request.Model);
					if (!modelUpdated)
					{
						return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent model");
					}
				}

				// Update mode
				if (!string.IsNullOrWhiteSpace(normalizedRequestedMode))
				{
					// The request is logged before the write. If UpdateAgentModeAsync then fails,
					// the log holds a "mode-requested" entry with no matching "mode-updated"
					// entry.
					await _persistentLogService.LogAsync(new AgentPersistentLogEvent
					{
						AgentId = agentId,
						SessionId = agent.SessionId,
						UserId = userName,
						EventType = "settings",
						Stage = "mode-requested",
						Status = agent.Status.ToString(),
						Source = settingsSource,
						Summary = "Agent mode switch requested: " + normalizedRequestedMode,
						Payload = new
						{
							RequestedMode = normalizedRequestedMode,
							CurrentConfigMode = AgentModes.Normalize(agent.Mode)
						}
					});

					// The mode is persisted first, and only then applied to the in-memory
					// execution. This way the stored configuration and a running agent are updated
					// in that order.
					if (!await _agentRepository.UpdateAgentModeAsync(agentId, normalizedRequestedMode))
					{
						return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent mode");
					}

					// Also update live execution if agent is running
					var liveUpdateResult = _agentOrchestrator.UpdateLiveExecutionSettings(agentId, normalizedRequestedMode);
					// RunId is taken from the current in-memory execution and is null when the
					// agent is not running. Status prefers the live execution status and falls
					// back to the stored agent status.
					await _persistentLogService.LogAsync(new AgentPersistentLogEvent
					{
						AgentId = agentId,
						RunId = _agentOrchestrator.GetAgentExecution(agentId)?.RunId,
						SessionId = agent.SessionId,
						UserId = userName,
						EventType = "settings",
						Stage = "mode-updated",
						Status = liveUpdateResult.ExecutionStatus ?? agent.Status.ToString(),
						Source = settingsSource,
						Summary = "Agent mode updated to " + normalizedRequestedMode,
						Result = new
						{
							RequestedMode = normalizedRequestedMode,
							CurrentMode = liveUpdateResult.CurrentMode,
							PreviousMode = liveUpdateResult.PreviousMode,
							HasInMemoryExecution = liveUpdateResult.HasInMemoryExecution,
							ModeUpdated = liveUpdateResult.ModeUpdated,
							ExecutionStatus = liveUpdateResult.ExecutionStatus
						},
						Success = true
					});

					modeUpdated = true;
				}

				// Update profile
				if (request.ProfileId.HasValue && request.ProfileId.Value != Guid.Empty)
				{
					// Availability is checked before the write, so a profile the current user
					// cannot use never reaches the repository.
					if (!IsProfileAvailableToCurrentUser(request.ProfileId.Value))
					{
						return ProfileNotAvailableResult();
					}

					// The profile name comes from the request as sent. It is stored alongside the
					// id without being looked up from the profile.
					if (!await _agentRepository.UpdateAgentProfileAsync(agentId, request.ProfileId.Value, request.ProfileName))
					{
						return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent profile");
					}
					profileUpdated = true;

					// Profile-scoped by-ID skill pre-load is additive workflow assistance. Live sessions and
					// future turns consult only the planner's current skill-call decisions for relevance.
					var selectedProfile = AiHelper.GetAgentProfile(request.ProfileId.Value);
					// If the profile cannot be loaded, the skill preload is skipped. The profile
					// change itself is already saved and profileUpdated stays true.
					if (selectedProfile != null)
					{
						await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, selectedProfile);
					}
				}

				// Success is true whenever no step failed. Even a request that changed nothing
				// returns Success with all four flags false.
				return JsonResult(new AgentSettingsUpdateResponse
				{
					Success = true,
					Updates = new Dictionary<string, object>
					{
						{ "reasoningEffort", reasoningEffortUpdated },
						{ "model", modelUpdated },
						{ "mode", modeUpdated },
						{ "profile", profileUpdated }
					}
				});
			}
			catch (Exception ex)
			{
				// request may be null if the failure happened early, hence the null-conditional in
				// the log text.
				_traceLog.Error<AgentController>($"Error updating settings for agent {request?.AgentId}: {ex.Message}", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}

		/// <summary>
		/// Moves an agent that already has a profile to another profile. After the usual
		/// authorization, feature, ownership and availability checks, it hands the current,
		/// original and target profile ids to AgentProfileSwitchService and maps its result into
		/// the response.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> SwitchProfile([JsonModelBinder] SwitchProfileRequest request)
		{
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				ActionResult aiFeatureResult = EnsureAiFeatureAccess();
				if (aiFeatureResult != null)
				{
					return aiFeatureResult;
				}

				// Guid.Empty counts as missing for both ids, so a default-bound request is
				// rejected with 400.
				if (request == null || request.AgentId == Guid.Empty || request.TargetProfileId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "agentId and targetProfileId are required");
				}

				var agent = await _agentRepository.GetAgentAsync(request.AgentId);
				if (agent == null)
				{
					return new HttpNotFoundResult("Agent not found");
				}

				var userName = _editService.GetUser().Name;
				if (!await CanManageAgent(agent, userName))
				{
					return new HttpUnauthorizedResult();
				}

				// Only agents that already carry a profile can switch. Assigning a first profile
				// goes through UpdateSettings instead.
				if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent does not have a profile configured");
				}

				if (!IsProfileAvailableToCurrentUser(request.TargetProfileId))
				{
					return ProfileNotAvailableResult();
				}

				// The switch service is resolved from the global service provider on each call
				// rather than held as a field.
				var switchService = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetRequiredService<AgentProfileSwitchService>();
				// OriginalProfileId is passed as stored and may be null.
				var result = await switchService.SwitchAsync(
					request.AgentId,
					agent.ProfileId.Value,
					agent.OriginalProfileId,
					request.TargetProfileId,
					request.Reason,
					userName);

				// A switch that the service declines is reported through Success, NoChange and
				// Error in the JSON body. The catch block is only reached by exceptions.
				return JsonResult(new SwitchProfileResponse
				{
					Success = result.Success,
					NoChange = result.NoChange,
					Error = result.Error,
					NewProfileId = result.NewProfileId,
					NewProfileName = result.NewProfileName,
					IsOriginalProfile = result.IsOriginalProfile
				});
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>($"Error switching profile for agent {request?.AgentId}: {ex.Message}", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}

		/// <summary>
		/// Reads a Guid from the context's AdditionalData by key. It returns null for a null
		/// context or dictionary, a blank key, a missing or null value, an unparseable value, or
		/// Guid.Empty.
		/// </summary>
		private static Guid? TryReadAdditionalDataGuid(AgentContextData context, string key)
		{
			if (context?.AdditionalData == null || string.IsNullOrWhiteSpace(key))
			{
				return null;
			}

			if (!context.AdditionalData.TryGetValue(key, out var raw) || raw == null)
			{
				return null;
			}

			// A value stored as a boxed Guid is returned directly without string conversion.
			if (raw is Guid guidValue && guidValue != Guid.Empty)
			{
				return guidValue;
			}

			// Other values go through their string form, so a stored string such as
			// "{0f8fad5b-d9cb-469f-a165-70867728950e}" parses, because Guid.TryParse also accepts
			// the braced format.
			if (Guid.TryParse(Convert.ToString(raw), out var parsedGuid) && parsedGuid != Guid.Empty)
			{
				return parsedGuid;
			}

			return null;
		}

		/// <summary>
		/// Updates an agent's cost limit (extend or set).
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> UpdateCostLimit([JsonModelBinder] UpdateCostLimitRequest request)
		{
			// Applies an "extend" or "set" action to the agent's cost limit. It enforces any MCP
			// ceiling, persists the limit, pushes it to the running execution, and then resumes
			// budget-stopped work.
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				var agent = await _agentRepository.GetAgentAsync(request.AgentId);
				if (agent == null)
				{
					return new HttpNotFoundResult("Agent not found");
				}

				var userName = _editService.GetUser().Name;
				if (!await CanManageAgent(agent, userName))
				{
					return new HttpUnauthorizedResult();
				}

				// initialCostLimit is the limit configured on the agent's profile. It stays null
				// when the agent has no profile or the profile cannot be loaded, and it is both
				// returned to the client and used as the default extension amount.
				decimal? initialCostLimit = null;
				if (agent.ProfileId.HasValue)
				{
					var profile = AiHelper.GetAgentProfile(agent.ProfileId.Value);
					if (profile != null)
					{
						initialCostLimit = profile.CostLimit;
					}
				}

				decimal? costLimit = agent.CostLimit;
				// The action is trimmed and lower-cased, so " Extend " is treated as "extend". A
				// null action becomes "" and falls through to the 400 branch.
				var action = (request.Action ?? "").Trim().ToLowerInvariant();

				if (action == "extend")
				{
					// The extension amount is chosen in order: the request amount, then the
					// profile limit, then 0.01. For example, no Amount with a profile limit of 5
					// gives a delta of 5.
					var delta = request.Amount ?? initialCostLimit ?? 0.01m;
					// An explicit Amount of 0 or less is rejected. A zero or negative profile
					// limit used as the default is also rejected.
					if (delta <= 0)
					{
						return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Extension amount must be positive");
					}

					// A null current limit counts as 0, so extending an agent with no limit
					// produces a finite limit equal to delta. Example: limit 5 and delta 2 give 7.
					var extended = (costLimit ?? 0m) + delta;
					// The spend compared here is the agent's own cost plus its descendants' cost,
					// as combined by AgentCostBudget.Spend.
					var currentSpend = AgentCostBudget.Spend(agent.TotalCost, agent.DescendantCost);
					// If the extended limit would still be at or below the spend, the delta is
					// added to the spend instead, so the agent always gains headroom. Example:
					// limit 5, spend 9, delta 2 gives 7, which is at most 9, so the result becomes
					// 11.
					if (extended <= currentSpend)
					{
						extended = currentSpend + delta;
					}

					costLimit = extended;
				}
				else if (action == "set")
				{
					// "set" allows 0 but not a missing or negative amount.
					if (!request.Amount.HasValue || request.Amount.Value < 0)
					{
						return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Amount must be specified and non-negative for 'set' action");
					}

					costLimit = request.Amount.Value;
				}
				else
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid action. Supported actions: 'extend', 'set'");
				}

				// An unattended MCP-requested ceiling is a hard operator bound. Interactive extend/set
				// updates may move within the requested ceiling, but may not exceed it. Null means
				// unlimited, so any finite update is below the cap.
				var mcpCostCeiling = McpExecutionPolicy.GetCostCeiling(agent);
				// Both "extend" and "set" results are checked. For example, with a ceiling of 10,
				// a set to 12 is rejected and the message shows "10.00" in invariant format.
				if (mcpCostCeiling.HasValue && costLimit.HasValue && costLimit.Value > mcpCostCeiling.Value)
				{
					return new HttpStatusCodeResult(
						HttpStatusCode.BadRequest,
						"This agent was started from an MCP client; its cost limit cannot exceed "
							+ mcpCostCeiling.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
							+ ".");
				}

				// The limit is persisted before the in-memory execution is updated. A failed write
				// therefore leaves a running agent on its old limit.
				if (!await _agentRepository.UpdateAgentCostLimitAsync(request.AgentId, costLimit))
				{
					return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update cost limit");
				}

				// Update the cost limit in memory if agent is currently running
				_agentOrchestrator.UpdateExecutionCostLimit(request.AgentId, costLimit);

				// Resume if stopped due to cost limit
				if (agent.Status == AgentChatStatus.CostLimitReached)
				{
					// The status checked here is the one loaded at the start of this request. Only
					// an agent stopped for cost is resumed; other statuses are left alone.
					await _agentOrchestrator.ResumeAgentAsync(request.AgentId);
				}

				// Resume any descendant subagents that were stopped when the shared budget ran out.
				await _agentOrchestrator.ResumeDescendantsStoppedByBudgetAsync(request.AgentId);

				// CostLimit is the value just saved. InitialCostLimit lets the client show the
				// profile default next to it.
				return JsonResult(new AgentCostLimitResponse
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

		#endregion

		/// <summary>
		/// Stores a generated name and notifies subscribers. When expectedCurrentName is given, the
		/// write happens only if the stored name still equals it, so a name the user changed in the
		/// meantime is kept. All exceptions are logged and swallowed, so the caller never sees a
		/// failure.
		/// </summary>
		private async Task UpdateAgentNameAsync(Guid agentId, string generatedName, string userName, string expectedCurrentName = null)
		{
			try
			{
				// Update in SQL
				var updated = expectedCurrentName == null
					? await _agentRepository.UpdateAgentNameAsync(agentId, generatedName)
					: await _agentRepository.UpdateAgentNameIfCurrentAsync(agentId, expectedCurrentName, generatedName);

				// Notification is sent only when the repository reports an actual change.
				if (updated)
				{
					// Send WebSocket notification
					try
					{
						// A failed WebSocket send is logged as a warning and does not undo the
						// saved name. AgentDescription is sent as null.
						Websockets.SendMessageToUserOrAgentSubscribers(agentId, userName, "agent:info:updated", new AgentInfoUpdatedPayload
						{
							AgentId = agentId,
							AgentName = generatedName,
							AgentDescription = null
						});
						_traceLog.Info<AgentController>($"Generated chat name: {generatedName}");
					}
					catch (Exception wsEx)
					{
						_traceLog.Warn<AgentController>($"Failed to send agent:info:updated message: {wsEx.Message}");
					}
				}
				else if (expectedCurrentName != null)
				{
					// This branch means the conditional update found a different current name.
					_traceLog.Info<AgentController>($"Skipped generated chat name for agent {agentId} because its name was changed explicitly.");
				}
				else
				{
					_traceLog.Info<AgentController>($"Skipped generated chat name '{generatedName}' for agent {agentId} because its name was already changed");
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>($"Error updating agent name: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Produces a chat name from the first message. An explicit "agent name:" or "agent title:"
		/// in the text is used verbatim; otherwise the profile's model is asked for a 3–6 word
		/// name. Every failure path returns null.
		/// </summary>
		private async Task<string> GenerateAgentNameAsync(string firstMessage, AgentProfile profile)
		{
			try
			{
				// Truncate the first message if too long
				var messageForNaming = firstMessage?.Length > 300
					? firstMessage.Substring(0, 300) + "..."
					: firstMessage;

				// Messages longer than 300 characters were cut to 300 plus "...". A null
				// firstMessage compares as not longer than 300 and stays null, so it returns here
				// without any model call.
				if (string.IsNullOrWhiteSpace(messageForNaming))
				{
					return null;
				}

				// The explicit-name pattern is searched in the truncated text, so a pattern that
				// starts after character 300 is not found.
				var explicitName = TryExtractExplicitAgentName(messageForNaming);
				if (!string.IsNullOrWhiteSpace(explicitName))
				{
					return explicitName;
				}

				var chatMessages = new List<ChatMessage>
				{
					new ChatMessage
					{
						Role = "system",
						Content = "You are a helpful assistant that generates short, descriptive names for chat conversations. Based on the user's first message, create a concise name (3-6 words max) that captures the main topic or intent. Do not use quotes or special characters. Return only the name, nothing else. If the agent name is mentioned in the prompt stick to it exactly as requested without any appendix!",
						Name = "System"
					},
					new ChatMessage
					{
						Role = "user",
						Content = $"Generate a short chat name for this message: {messageForNaming}",
						Name = "User"
					}
				};

				var model = profile.GetModel();
				// A null client means the model could not be served, and the method gives up
				// without a name.
				var client = ChatGptApiClient.Create(model, _traceLog);
				if (client == null)
				{
					_traceLog.Error<AgentController>("Failed to create ChatGPT API client for name generation - check AI provider configuration");
					return null;
				}

				// The request is bounded by a cancellation timeout whose length in seconds is
				// taken from AutoReviewRequestDiagnosticsLimit.
				var response = await client.GetResponse(
					model,
					chatMessages,
					null,
					null,
					cancellationToken: new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(AutoReviewRequestDiagnosticsLimit)).Token);

				if (response == null || string.IsNullOrWhiteSpace(response.Content))
				{
					_traceLog.Error<AgentController>("AI API returned null or empty response for name generation");
					return null;
				}

				// Surrounding whitespace is removed before quotes are stripped, and quotes and
				// spaces are trimmed again together below.
				var generatedName = response.Content?.Trim();
				if (!string.IsNullOrWhiteSpace(generatedName))
				{
					// Clean up the generated name (remove quotes, trim, etc.)
					generatedName = generatedName.Trim('"', '\'', ' ');

					// Ensure it's not too long
					if (generatedName.Length > 50)
					{
						// Names over 50 characters become 47 characters plus "...", so the result
						// is exactly 50. For example, a 60-character reply becomes 50 characters.
						generatedName = generatedName.Substring(0, 47) + "...";
					}
				}

				return generatedName;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>($"Error generating chat name from message: {ex.Message}", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns the quoted text after "agent name:" or "agent title:", matched
		/// case-insensitively. For example, `Use agent title: 'Weekly Report' please` yields
		/// "Weekly Report". The name must be 1–80 characters with no quote characters, and the
		/// opening and closing quotes may be of either kind.
		/// </summary>
		private static string TryExtractExplicitAgentName(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return null;
			}

			// Match patterns like: "agent title: "00: X"" or "agent name: 'X'"
			// This is case-insensitive and ignores surrounding whitespace.
			var match = Regex.Match(
				message,
				@"\bagent\s+(?:title|name)\s*:\s*[""'](?<name>[^""']{1,80})[""']",
				RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

			if (!match.Success)
			{
				return null;
			}

			// The captured text is trimmed, so a capture made only of spaces yields null rather
			// than a blank name.
			var candidate = match.Groups["name"].Value.Trim();
			if (!string.IsNullOrWhiteSpace(candidate))
			{
				return candidate;
			}

			return null;
		}

		#region Dialog Response Handling

		/// <summary>
		/// Submits a dialog response from the UI
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> SubmitDialogResponse([JsonModelBinder] AgentDialogResponse response, Guid sessionId)
		{
			// Delivers a user's answer to a pending dialog. It validates the session, resolves the
			// dialog's agent from the callback id, requires manage rights on that agent, and then
			// hands the response to AgentDialogFunction.
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				if (response == null)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
				}

				if (string.IsNullOrWhiteSpace(response.CallbackId))
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "CallbackId is required");
				}

				if (sessionId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
				}

				// The session is validated before the callback is looked up, so a revoked browser
				// session cannot answer even a valid callback.
				var session = _sessions.GetSessionIfExists(sessionId);
				var userName = _editService.GetUser().Name;
				if (!IsValidSessionForCurrentBrowser(session, userName))
				{
					return SessionRevokedResult();
				}

				// Ownership check: only the agent's owner (or a Sitecore admin in context) may answer.
				// Do not compare this to AI chat session.User; they are different model types.
				if (!Ixrovik.Ai.Functions.AgentDialogFunction.TryGetAgentIdForCallback(response.CallbackId, out var dialogAgentId))
				{
					_traceLog.Warn<AgentController>($"No pending dialog found for callbackId={response.CallbackId}");
					return new HttpNotFoundResult("No pending dialog for callback");
				}

				var dialogAgent = await _agentRepository.GetAgentAsync(dialogAgentId);
				if (dialogAgent == null)
				{
					return new HttpNotFoundResult("Agent not found");
				}

				// Answering requires CanManageAgent. The acknowledgement and replay actions below
				// only require CanAccessAgent.
				if (!await CanManageAgent(dialogAgent, userName))
				{
					_traceLog.Error<AgentController>($"User {userName} is trying to submit dialog response for agent that belongs to {dialogAgent.UserId}");
					return new HttpUnauthorizedResult();
				}

				// Associate the response with the session so the function can route to the right handler
				response.SessionId = sessionId;

				// A false result, meaning no pending dialog matched, still returns JSON, with
				// Success set to false.
				var handled = Ixrovik.Ai.Functions.AgentDialogFunction.HandleDialogResponse(response);

				if (!handled)
				{
					_traceLog.Warn<AgentController>($"No pending dialog found for callbackId={response.CallbackId}");
				}

				return JsonResult(new SuccessResponse { Success = handled });
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>("Error submitting dialog response", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}
		/// <summary>
		/// When front-end acknowledged receipt of display_dialog payload, cease periodic resends
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> SubmitDialogAccepted([JsonModelBinder] AgentDialogAcceptedRequest request, Guid sessionId)
		{
			// Records that the UI has displayed a dialog. The agent is resolved from the callback
			// when the callback is known, and from the request's AgentId otherwise.
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				if (request == null)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
				}

				if (string.IsNullOrWhiteSpace(request.CallbackId))
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "CallbackId is required");
				}

				if (sessionId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
				}

				var session = _sessions.GetSessionIfExists(sessionId);
				var userName = _editService.GetUser().Name;
				if (!IsValidSessionForCurrentBrowser(session, userName))
				{
					return SessionRevokedResult();
				}

				// Callback ownership is the authoritative binding when known (prompt/dialog shell ids match agent chat ids).
				if (Ixrovik.Ai.Functions.AgentDialogFunction.TryGetAgentIdForCallback(request.CallbackId, out var cbAgentId))
				{
					// A callback whose agent no longer exists skips the access check.
					var agent = await _agentRepository.GetAgentAsync(cbAgentId);
					if (agent != null && !await CanAccessAgent(agent, userName))
					{
						return new HttpUnauthorizedResult();
					}
				}
				else if (Guid.TryParse(request.AgentId, out var reqAgentId))
				{
					// This branch is used only when the callback id is not registered. It relies
					// on the AgentId string sent by the client.
					var agent = await _agentRepository.GetAgentAsync(reqAgentId);
					if (agent != null && !await CanAccessAgent(agent, userName))
					{
						return new HttpUnauthorizedResult();
					}
				}

				// Notify function that the dialog has been displayed
				Ixrovik.Ai.Functions.AgentDialogFunction.HandleDialogAccepted(request, sessionId);

				return JsonResult(new SuccessResponse { Success = true });
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>("Error submitting dialog accepted acknowledgement", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}

		/// <summary>
		/// Replays a pending display_dialog when the page (re)attaches shell handlers after load/navigation.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> ReplayDialog([JsonModelBinder] AgentDialogReplayRequest request, Guid sessionId)
		{
			// Re-sends a pending dialog after the page reattaches its handlers and returns how
			// many were sent. It follows the same callback-then-AgentId resolution as
			// SubmitDialogAccepted.
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				if (request == null)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
				}

				if (string.IsNullOrWhiteSpace(request.CallbackId))
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "CallbackId is required");
				}

				if (sessionId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
				}

				var session = _sessions.GetSessionIfExists(sessionId);
				var userName = _editService.GetUser().Name;
				if (!IsValidSessionForCurrentBrowser(session, userName))
				{
					return SessionRevokedResult();
				}

				if (Ixrovik.Ai.Functions.AgentDialogFunction.TryGetAgentIdForCallback(request.CallbackId, out var cbAgentId))
				{
					var agent = await _agentRepository.GetAgentAsync(cbAgentId);
					if (agent != null && !await CanAccessAgent(agent, userName))
					{
						return new HttpUnauthorizedResult();
					}
				}
				else if (Guid.TryParse(request.AgentId, out var reqAgentId))
				{
					var agent = await _agentRepository.GetAgentAsync(reqAgentId);
					if (agent != null && !await CanAccessAgent(agent, userName))
					{
						return new HttpUnauthorizedResult();
					}
				}
				else
				{
					// When neither the callback nor the request's AgentId identifies an agent,
					// nothing is replayed and the call still reports success with 0.
					return JsonResult(new AgentDialogReplayResponse { Success = true, Replayed = 0 });
				}

				// A blank Reason is replaced by "frontend-recover" before it is passed along.
				int replayed = await Ixrovik.Ai.Functions.AgentDialogFunction.ReplayPendingDialogAsync(
					request.CallbackId,
					string.IsNullOrWhiteSpace(request.Reason) ? "frontend-recover" : request.Reason,
					sessionId);

				return JsonResult(new AgentDialogReplayResponse { Success = true, Replayed = replayed });
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentController>("Error replaying dialog", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}

		/// <summary>
		/// Submits guidance action completion from the user
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> SubmitGuidanceAction([JsonModelBinder] GuidanceActionCompletedRequest request, Guid sessionId)
		{
			// Turns a completed guidance step into a system prompt for the agent and triggers
			// processing. Authorization, session validity and manage rights on the agent are
			// checked first.
			try
			{
				if (!IsAuthorized())
				{
					return new HttpUnauthorizedResult();
				}

				if (request == null)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
				}

				// Guid.Empty counts as a missing AgentId.
				if (request.AgentId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AgentId is required");
				}

				if (sessionId == Guid.Empty)
				{
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
				}

				var session = _sessions.GetSessionIfExists(sessionId);
				var userName = _editService.GetUser().Name;
				if (!IsValidSessionForCurrentBrowser(session, userName))
				{
					return SessionRevokedResult();
				}

				var guidanceAgent = await _agentRepository.GetAgentAsync(request.AgentId);
				if (guidanceAgent == null)
				{
					return new HttpNotFoundResult("Agent not found");
				}

				// Only a user who may manage the agent can report guidance progress for it.
				if (!await CanManageAgent(guidanceAgent, userName))
				{
					return new HttpUnauthorizedResult();
				}

				// Inject the completion acknowledgment as a system message in the agent's conversation
				var acknowledgmentMessage =
					$"[SYSTEM] The user has completed the guidance step: \"{request.Title}\". Please continue with the next instruction.";

				// The session passed validation above, so its user name is used as the prompt's
				// author. The Title from the request is embedded verbatim in the message text.
				await _agentRepository.AddPromptToQueueAsync(request.AgentId, acknowledgmentMessage, null, session.User.Name, null, 5, null);
				// The prompt is queued before the trigger, so the triggered run can pick it up.
				await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(request.AgentId);

				// The title is logged alongside the agent id for tracing guidance steps.
				_traceLog.Info<AgentController>($"[GUIDANCE] Accepted completion for agent {request.AgentId}, title={request.Title}");

				return JsonResult(new SuccessResponse { Success = true });
			}
			catch (Exception ex)
			{
				// Failures in queuing or triggering land here and are returned as a 500 with a
				// sanitized message.
				_traceLog.Error<AgentController>("Error submitting guidance action completion", ex);
				return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
			}
		}

		#endregion
	}
}
