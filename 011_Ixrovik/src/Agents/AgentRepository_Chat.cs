/*
 * Saves an agent's profile and cost-limit changes and loads its chat history for display.
 * GetChatMessagesAsync reads one page of message rows, then loads their tool calls and attaches
 * rich content to them. If the agent and its profile can be loaded, it also builds a function set
 * and recomputes approval flags on pending tool calls. It then drops empty assistant placeholders,
 * adds "tool" result messages built from tool-call result columns, and re-sorts the list. Each
 * method opens its own connection, and failures outside the tool-set and per-call approval steps
 * are logged and rethrown.
 */
using System.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Agents.Execution;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Agents;

public partial class AgentRepository
{
	/// <summary>
	/// Returns true only when a row with agentId exists.
	/// </summary>
	public async Task<bool> UpdateAgentProfileAsync(Guid agentId, Guid profileId, string? profileName)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			// Expressions in SET read the row's pre-update values, so ApprovalGeneration rises
			// only on a real change (A to B adds 1, A to A adds 0, and a NULL old ProfileId also
			// adds 1). COALESCE keeps the first non-null previous profile in OriginalProfileId, so
			// later switches leave it alone.
			const string query = @"
					UPDATE [Ixrovik.Agents]
					SET ApprovalGeneration = ApprovalGeneration + CASE WHEN ProfileId = @ProfileId THEN 0 ELSE 1 END,
					    ProfileId = @ProfileId, 
					    ProfileName = @ProfileName, 
					    OriginalProfileId = COALESCE(OriginalProfileId, ProfileId),
					    UpdatedDate = @UpdatedDate
					WHERE Id = @Id";

			using var command = new SqlCommand(query, connection);
			command.Parameters.AddWithValue("@Id", agentId);
			command.Parameters.AddWithValue("@ProfileId", profileId);
			// A null name must become DBNull.Value, because a parameter whose value is plain null
			// is not sent and the command fails.
			command.Parameters.AddWithValue("@ProfileName", profileName ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

			var rowsAffected = await command.ExecuteNonQueryAsync();
			return rowsAffected > 0;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent profile {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Updates the cost limit for an agent
	/// </summary>
	public async Task<bool> UpdateAgentCostLimitAsync(Guid agentId, decimal? costLimit)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			const string query = @"
			UPDATE [Ixrovik.Agents]
			SET CostLimit = @CostLimit, UpdatedDate = @UpdatedDate
			WHERE Id = @Id";

			using var command = new SqlCommand(query, connection);
			command.Parameters.AddWithValue("@Id", agentId);
			// The cast to object? lets ?? pick between a boxed decimal and DBNull; a null
			// costLimit clears the limit.
			command.Parameters.AddWithValue("@CostLimit", (object?)costLimit ?? DBNull.Value);
			command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

			var rowsAffected = await command.ExecuteNonQueryAsync();
			return rowsAffected > 0;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent cost limit {agentId}", ex);
			throw;
		}
	}

	#region Chat Methods

	/// <summary>
	/// Paging applies to stored rows in MessageIndex then CreatedDate order, before filtering and
	/// result reconstruction, so the returned count can differ from limit.
	/// </summary>
	public async Task<List<AgentChatMessage>> GetChatMessagesAsync(Guid agentId, int limit = 10000, int offset = 0)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			const string query = @"
                    SELECT Id, AgentId, MessageIndex, Role, Content, Name, ToolCallId, MessageType, IsCompleted, 
                           InputTokens, OutputTokens, CachedInputTokens, InputTokenCost, OutputTokenCost,
                           CachedInputTokenCost, TotalCost, Currency, ResponseTimeMs, CreatedDate, 
                           EditOperations, LongRunningTaskIds, Metadata, Reasoning, ReasoningDetails, RequestId, LogicalTurnId, AttemptId, RunId, ModelItemId, ProviderItemId, ModelName, ProviderName, TimeToFirstChunkMs, ReasoningTokens, ProviderUsageJson,
                           CacheWriteTokens, CacheWriteTokenCost
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId
                    ORDER BY MessageIndex, CreatedDate
                    OFFSET @Offset ROWS
                    FETCH NEXT @Limit ROWS ONLY";

			using var command = new SqlCommand(query, connection);
			command.Parameters.AddWithValue("@AgentId", agentId);
			command.Parameters.AddWithValue("@Offset", offset);
			command.Parameters.AddWithValue("@Limit", limit);

			var messages = new List<AgentChatMessage>();
			using (var reader = await command.ExecuteReaderAsync())
			{
				while (await reader.ReadAsync())
				{
					messages.Add(MapMessageFromReader(reader));
				}
			}
			// Releases the connection before the follow-up lookups below run.
			connection.Close();

			// An empty page skips all enrichment and returns the empty list.
			if (messages.Any())
			{
				var messageIds = messages.Select(m => m.Id).ToList();
				var toolCalls = await GetToolCallsForMessagesAsync(messageIds);
				await AttachRichContentToToolCallsAsync(agentId, toolCalls);
				// Groups tool calls by their owning message so each message can take its list in
				// one lookup.
				var toolCallsByMessage = toolCalls.ToLookup(tc => tc.MessageId).ToDictionary(g => g.Key, g => g.ToList());

				// Compute tool approval metadata from the persisted fields.
				// Wrapped in try/catch so the conversation still loads with tool calls intact
				// when the agent's tool set can't be built.
				AgentFunctions? functions = null;
				Agent? agent = null;
				try
				{
					agent = await GetAgentAsync(agentId, includeMessages: false, includeAssignedSkillIds: true);
					if (agent != null)
					{
						if (agent.ProfileId.HasValue)
						{
							var profile = AgentProfile.Load(agent.ProfileId.Value);
							if (profile != null)
							{
								// Case-insensitive set of functions already called in this
								// history; read-only filtering below keeps them so earlier calls
								// can still be assessed.
								var existingFunctionNames = toolCalls
									.Where(tc => !string.IsNullOrEmpty(tc.FunctionName))
									.Select(tc => tc.FunctionName!)
									.Distinct(StringComparer.InvariantCultureIgnoreCase)
									.ToHashSet(StringComparer.InvariantCultureIgnoreCase);

								var allTools = profile.GetToolsByName();

								// tools refers to the same dictionary as allTools, so the merges
								// and removals below show up in it unless the read-only filter
								// replaces it.
								var tools = allTools;
								// Chat restore (non-read-only) needs the agent's persisted skill assignments
								// and loaded-file tools reflected.
								if (AgentModes.IsReadOnly(agent.Mode))
								{
									AgentToolSetHelper.MergeSkillTools(profile, agent, allTools, null);
								}
								else
								{
									var skillAssignmentService = ServiceLocator.ServiceProvider.GetRequiredService<IAgentSkillAssignmentService>();
									await skillAssignmentService.SynchronizeToolsAsync(
										agent,
										profile,
										selection: null);
								}
								if (!AgentModes.IsReadOnly(agent.Mode))
								{
									AgentToolSetHelper.MergeLoadedTools(profile, agent, allTools, _traceLog);
								}
								// Runs after every merge so merged tools are also checked for
								// eligibility.
								AgentToolEligibility.For(agent).RemoveIneligible(allTools);

								// Example: allowed list {a}, history used {b}, so a and b stay;
								// with no allowed list only b stays.
								if (AgentModes.IsReadOnly(agent.Mode))
								{
									var readOnlyFunctions = profile.GetReadOnlyModeAllowedFunctions();
									if (readOnlyFunctions != null && readOnlyFunctions.Any())
									{
										var readOnlyFunctionsSet = new HashSet<string>(readOnlyFunctions, StringComparer.InvariantCultureIgnoreCase);
										tools = allTools
											.Where(kvp => readOnlyFunctionsSet.Contains(kvp.Value.Item1) || existingFunctionNames.Contains(kvp.Value.Item1))
											.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
									}
									else
									{
										tools = allTools
											.Where(kvp => existingFunctionNames.Contains(kvp.Value.Item1))
											.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
									}
								}

								functions = _agentFunctionsFactory.Create(tools);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// functions stays null here, so the approval loop below is skipped and tool
					// calls load without approval data.
					_traceLog.Warn<AgentRepository>($"Could not build the tool set for approval metadata of agent {agentId}; tool calls load without approval info: {ex.Message}");
				}

				// Prefetch the content named in pending tool-call arguments before the
				// per-tool-call approval checks below.
				if (functions is not null && agent is not null)
				{
					// Uses the same pending filter as the approval loop and passes a default
					// cancellation token.
					await PersonReadPrefetch.PrefetchAsync(
						toolCallsByMessage.Values
							.SelectMany(calls => calls)
							.Where(tc => !tc.IsCompleted
								&& string.IsNullOrEmpty(tc.FunctionError)
								&& string.IsNullOrEmpty(tc.ApprovalBy))
							.SelectMany(tc => ContentPrefetchNames.FromJson(tc.FunctionArguments, 256, PersonReadPrefetch.EditorWireNotItemSuffixes))
							.ToList(),
						Ai.ContractAgentReads.Stores,
						default);
				}

				foreach (var message in messages)
				{
					if (toolCallsByMessage.TryGetValue(message.Id, out var calls))
					{
						message.ToolCalls = calls;

						if (functions != null && agent != null)
						{
							// Pending means not completed, no error and no recorded approver; only
							// these get approval fields.
							foreach (var toolCall in calls.Where(tc => !tc.IsCompleted && string.IsNullOrEmpty(tc.FunctionError) && string.IsNullOrEmpty(tc.ApprovalBy)))
							{
								try
								{
									var ctx = AgentFunctionCallContext.Create(
										agent: agent,
										mode: agent.Mode,
										streamMessageCallback: null);

									var fc = new Ai.Clients.FunctionCall
									{
										Name = toolCall.FunctionName,
										Arguments = toolCall.FunctionArguments,
										ThoughtSignature = toolCall.ThoughtSignature
									};

									var approval = functions.GetApprovalInfo(fc, ctx, isComplete: true);
									var approvalStatus = approval?.Status;

									// Baseline decision from the mode, the approval status and the
									// function's autonomous-mode setting.
									var requiresApproval = AgentApprovalPolicy.RequiresApproval(ctx?.Mode, approvalStatus, functions.RequiresApprovalInAutonomousMode(fc.Name));

									// In auto mode the classifier overrides the baseline: Review
									// or Human routes need approval, and only then is approval
									// replaced by the handoff description.
									if (ctx.IsAutoMode)
									{
										var autoClassification = await functions.ClassifyForAutoAsync(fc, ctx, isComplete: true);
										requiresApproval = autoClassification.Route == AutoCallRoute.Review
											|| autoClassification.Route == AutoCallRoute.Human;
										if (requiresApproval)
										{
											approval = AgentFunctions.DescribeAutoHandoff(autoClassification);
										}
									}

									// Safety net: an agent persisted in WaitingForApproval still has
									// its in-flight tool calls flagged pending so the Approval panel
									// keeps rendering them.
									if (!requiresApproval && agent.Status == AgentChatStatus.WaitingForApproval)
									{
										requiresApproval = true;
										if (approval == null || approval.Status == ApprovalStatus.Pending)
										{
											approval = new ApprovalInfo
											{
												Status = ApprovalStatus.Required,
												Summary = "This action is waiting for your approval.",
												RiskLevel = "medium",
											};
										}
									}

									if (requiresApproval)
									{
										toolCall.RequiresApproval = true;
										// Falls back to generic text and a "medium" risk level
										// when the approval gives none.
										toolCall.ApprovalSummary = !string.IsNullOrWhiteSpace(approval?.Summary) ? approval.Summary : "This action is waiting for your approval.";
										toolCall.ApprovalRiskLevel = !string.IsNullOrWhiteSpace(approval?.RiskLevel) ? approval.RiskLevel : "medium";
										toolCall.ApprovalAllowableScope = approval?.AllowableScope;
										toolCall.ApprovalDetails = approval?.Details;
										toolCall.ApprovalDecisionSource = approval?.Source;
									}
								}
								catch (Exception ex)
								{
									// A failure leaves only this call unflagged; the remaining
									// calls are still evaluated.
									_traceLog.Error<AgentRepository>("Error computing approval info for tool call " + toolCall.ToolCallId + ": " + ex.Message);
								}
							}
						}
					}
				}

				// Filter out placeholder assistant messages (empty content, no tool calls)
				// that serve only as sequencing anchors for interleaved narration messages.
				messages = messages.Where(m => m.Role != "assistant"
					|| !string.IsNullOrWhiteSpace(m.Content)
					|| (m.ToolCalls != null && m.ToolCalls.Any())).ToList();

				// Result messages are added after the placeholder filter, so the filter never
				// removes them.
				var toolResultMessages = ReconstructToolResultMessages(messages);
				messages.AddRange(toolResultMessages);
				// A result message shares its assistant message's MessageIndex, so CreatedDate
				// decides which comes first inside that index.
				messages = messages.OrderBy(m => m.MessageIndex).ThenBy(m => m.CreatedDate).ToList();
			}

			return messages;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error getting messages for agent chat {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Post-process loaded messages to reconstruct function result "tool" messages from the
	/// FunctionResult/FunctionError columns on assistant tool call rows.
	/// </summary>
	private List<AgentChatMessage> ReconstructToolResultMessages(List<AgentChatMessage> messages)
	{
		// Adds one "tool" message for each tool call that has a result or an error; the error
		// wins, so a call with both shows only the error.
		var result = new List<AgentChatMessage>();

		foreach (var msg in messages.Where(m => m.Role == "assistant" && m.ToolCalls != null && m.ToolCalls.Any()))
		{
			foreach (var tc in msg.ToolCalls!.Where(tc =>
				!string.IsNullOrEmpty(tc.FunctionResult) || !string.IsNullOrEmpty(tc.FunctionError)))
			{
				var resultContent = !string.IsNullOrEmpty(tc.FunctionError)
					? tc.FunctionError
					: tc.FunctionResult;

				// The Id is new on every load, so it is not stable between calls.
				var toolMsg = new AgentChatMessage
				{
					Id = Guid.NewGuid(),
					AgentId = msg.AgentId,
					MessageIndex = msg.MessageIndex,
					Role = "tool",
					Content = resultContent,
					Name = tc.FunctionName,
					ToolCallId = tc.ToolCallId,
					MessageType = "tool_result",
					IsCompleted = tc.IsCompleted,
					CreatedDate = tc.CreatedDate == default ? msg.CreatedDate.AddMilliseconds(1) : tc.CreatedDate,
					ToolCalls = new List<AgentToolCall>()
				};

				result.Add(toolMsg);
			}
		}

		return result;
	}

	/// <summary>
	/// Changes the given tool-call objects in place; it returns early when there are no calls or
	/// nothing is found.
	/// </summary>
	private async Task AttachRichContentToToolCallsAsync(Guid agentId, IEnumerable<AgentToolCall> toolCalls)
	{
		if (toolCalls == null)
		{
			return;
		}

		// Calls with a null or blank ToolCallId are skipped because they cannot be matched.
		var toolCallList = toolCalls
			.Where(tc => tc != null && !string.IsNullOrWhiteSpace(tc.ToolCallId))
			.ToList();
		if (!toolCallList.Any())
		{
			return;
		}

		var richContentByToolCallId = await GetToolCallRichContentAsync(
			agentId,
			toolCallList.Select(tc => tc.ToolCallId));
		if (richContentByToolCallId == null || richContentByToolCallId.Count == 0)
		{
			return;
		}

		foreach (var toolCall in toolCallList)
		{
			// Calls with no stored rich content keep their current value.
			if (richContentByToolCallId.TryGetValue(toolCall.ToolCallId, out var richContent))
			{
				toolCall.FunctionResultRichContent = richContent;
			}
		}
	}

	#endregion
}
