/*
 * Persists agent chat messages and updates single columns of an agent row: status, cache marker,
 * context usage, compression, context JSON, task link and visibility. It also lists agents a given
 * user does not own and reads agent visibility members. Each method opens its own short-lived
 * SqlConnection, and only AddChatMessageAsync wraps its work in a transaction. Notifications
 * (descendant cost publishing, task-state notification, access invalidation) are raised only after
 * the database work has finished. Most methods log failures through _traceLog and then rethrow
 * them.
 */
using Newtonsoft.Json;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Agents;

public partial class AgentRepository : IAgentRepository
{
	/// <summary>
	/// Saves one message and its tool calls as a single unit. The message index is assigned under
	/// lock, then the row is inserted, tool calls are added and agent totals are updated, all in
	/// one transaction, and cost changes are published after commit. A caller-supplied Id that
	/// already exists short-circuits to the stored message.
	/// </summary>
	public async Task<AgentChatMessage> AddChatMessageAsync(AgentChatMessage message, List<AgentToolCall>? toolCalls = null)
	{
		try
		{
			// Use provided ID if valid, otherwise generate new
			var messageId = message.Id == Guid.Empty ? Guid.NewGuid() : message.Id;

			// Check for duplicate message if ID was provided
			if (message.Id != Guid.Empty && await MessageExistsAsync(message.Id))
			{
				_traceLog.Info<AgentRepository>($"Message {message.Id} already exists, skipping duplicate save");
				// The stored row is returned instead of the caller's object, so the caller's
				// index, type and date are not applied on this path.
				var existingMessage = await GetMessageByIdAsync(message.Id);
				return existingMessage!;
			}

			// The Id is written back onto the caller's object, so after the call the argument
			// carries the generated or supplied Id.
			message.Id = messageId;
			// Set default values for new fields
			message.MessageType = message.MessageType ?? "content";
			// Any CreatedDate the caller set is overwritten with the current UTC time.
			message.CreatedDate = DateTime.UtcNow;

			// Debug logging to track message indexing
			_traceLog.Debug<AgentRepository>($"Inserting message: {message.MessageIndex}");

			// Declared outside the transaction so publishing can wait until after commit. It stays
			// null on the attempt-linked path and on failure.
			IReadOnlyList<DescendantCostChange>? ancestorCosts = null;
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var transaction = connection.BeginTransaction())
				{
					try
					{
						// Use server-side atomic increment to prevent race conditions
						using (var nextIdxCmd = new SqlCommand(@"
							SELECT ISNULL(MAX(MessageIndex), -1) + 1 
							FROM [Ixrovik.Agents.Messages] WITH (UPDLOCK, HOLDLOCK)
							WHERE AgentId = @AgentId", connection, transaction))
						{
							// The UPDLOCK/HOLDLOCK hints keep a range lock on this agent's rows
							// until commit, so concurrent inserts for the same agent wait instead
							// of reading the same MAX. An agent with no messages gets
							// ISNULL(NULL,-1)+1 = 0; one with indices 0..4 gets 5.
							nextIdxCmd.Parameters.AddWithValue("@AgentId", message.AgentId);
							var nextIndexObj = await nextIdxCmd.ExecuteScalarAsync();
							// Whatever MessageIndex the caller supplied is replaced by the
							// server-computed value.
							message.MessageIndex = (int)nextIndexObj;
						}

						if (message.RequestId.HasValue && message.LogicalTurnId.HasValue)
						{
							// Runs before AddMessageParameters, so any values it sets on the
							// message reach the INSERT below.
							await AttachAttemptUsageAsync(message, connection, transaction);
						}

						// The column list and the VALUES list must stay in the same order, and
						// AddMessageParameters must supply every @name used here.
						var query = @"
                    INSERT INTO [Ixrovik.Agents.Messages] 
                    (Id, AgentId, MessageIndex, Role, Content, Name, ToolCallId, MessageType, IsCompleted,  
                     InputTokens, OutputTokens, CachedInputTokens, CacheWriteTokens, InputTokenCost, OutputTokenCost, 
                     CachedInputTokenCost, CacheWriteTokenCost, TotalCost, Currency, ResponseTimeMs, CreatedDate, EditOperations, 
                     LongRunningTaskIds, Metadata, Reasoning, ReasoningDetails, RequestId, LogicalTurnId, AttemptId, RunId, ModelItemId, ProviderItemId, ModelName, ProviderName, TimeToFirstChunkMs, ReasoningTokens, ProviderUsageJson)
                    VALUES 
                    (@Id, @AgentId, @MessageIndex, @Role, @Content, @Name, @ToolCallId, @MessageType, @IsCompleted, 
                     @InputTokens, @OutputTokens, @CachedInputTokens, @CacheWriteTokens, @InputTokenCost, @OutputTokenCost,
                     @CachedInputTokenCost, @CacheWriteTokenCost, @TotalCost, @Currency, @ResponseTimeMs, @CreatedDate, @EditOperations, 
                     @LongRunningTaskIds, @Metadata, @Reasoning, @ReasoningDetails, @RequestId, @LogicalTurnId, @AttemptId, @RunId, @ModelItemId, @ProviderItemId, @ModelName, @ProviderName, @TimeToFirstChunkMs, @ReasoningTokens, @ProviderUsageJson)";

						using (var messageCommand = new SqlCommand(query, connection, transaction))
						{
							AddMessageParameters(messageCommand, message);
							await messageCommand.ExecuteNonQueryAsync();
						}

						if (toolCalls != null && toolCalls.Any())
						{
							foreach (var toolCall in toolCalls)
							{
								// Each tool call shares the transaction, so a failure on any one
								// rolls back the message as well.
								await AddToolCallAsync(message.Id, toolCall, connection, transaction);
							}
						}

						if (message.RequestId.HasValue && message.LogicalTurnId.HasValue)
						{
							// Messages carrying both RequestId and LogicalTurnId add zero tokens
							// and zero cost here, and the result is discarded. ancestorCosts
							// therefore stays null and nothing is published for them.
							await UpdateAgentTotalsAsync(message.AgentId, 0, 0, 0, 0, 0m, 0m, 0m, 0m, 0m, connection, transaction);
						}
						else
						{
							// Other messages add their own token counts and costs to the agent
							// totals. The returned ancestor changes are kept for publishing once
							// the commit succeeds.
							ancestorCosts = await UpdateAgentTotalsAsync(
								message.AgentId,
								message.InputTokens,
								message.OutputTokens,
								message.CachedInputTokens,
								message.CacheWriteTokens,
								message.InputTokenCost,
								message.OutputTokenCost,
								message.CachedInputTokenCost,
								message.CacheWriteTokenCost,
								message.TotalCost,
								connection,
								transaction);
						}

						transaction.Commit();
					}
					catch (SqlException ex)
					{
						// Rollback comes first so the index lock is released before the lookup
						// below runs. Errors 2601 and 2627 are SQL Server's duplicate-key errors
						// for unique indexes and constraints.
						transaction.Rollback();

						// Handle duplicate key exception from UNIQUE constraint
						if (ex.Number == 2601 || ex.Number == 2627)
						{ // Unique constraint violation
							_traceLog.Warn<AgentRepository>($"Duplicate message detected for agent {message.AgentId}, index {message.MessageIndex}. Retrieving existing message.");

							// Try to retrieve the existing message
							var existingMessage = await GetMessageByAgentAndIndexAsync(message.AgentId, message.MessageIndex);
							if (existingMessage != null)
							{
								return existingMessage;
							}
						}
						throw;
					}
					catch
					{
						// Any non-SQL failure, including one from AddToolCallAsync or the totals
						// update, also undoes the whole unit.
						transaction.Rollback();
						throw;
					}
				}
			}

			// Publish only after the transaction has committed
			PublishDescendantCost(ancestorCosts);

			// Returns the caller's object, now filled with Id, MessageIndex, MessageType default
			// and CreatedDate.
			return message;
		}
		catch (Exception ex)
		{
			// Also catches exceptions rethrown from the inner handlers, so every failure is logged
			// once more here before propagating.
			_traceLog.Error<AgentRepository>($"Error adding message to agent chat {message.AgentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Changes status with one UPDATE whose OUTPUT clause returns the row's previous values, so no
	/// separate read is needed. It returns false when no agent has the Id. A notification is sent
	/// only when the status actually differs from before.
	/// </summary>
	public async Task<bool> UpdateAgentStatusAsync(Guid agentId, AgentChatStatus status, string? statusMessage = null)
	{
		try
		{
			Agent? currentAgent = null;
			var statusChanged = false;
			var runningStateChanged = false;
			var updated = false;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				// StatusMessage rules: leaving Error for Running or New clears it, and leaving
				// Error for any other status keeps the old text. Setting Error with a non-empty
				// message stores that message, while setting Error with null or empty text
				// (DATALENGTH 0) keeps the existing one. Every other transition clears it.
				// Example: Error to Closed keeps the message; Idle-style non-error to non-error
				// sets NULL.
				using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents]
					SET [Status] = @Status,
						[UpdatedDate] = @UpdatedDate,
						[StatusMessage] = CASE
							WHEN [Status] = @ErrorStatus AND @Status <> @ErrorStatus THEN
								CASE WHEN @Status IN (@RunningStatus, @NewStatus)
									THEN NULL ELSE [StatusMessage] END
							WHEN @Status = @ErrorStatus AND @StatusMessage IS NOT NULL AND DATALENGTH(@StatusMessage) > 0
								THEN @StatusMessage
							WHEN @Status = @ErrorStatus THEN [StatusMessage]
							ELSE NULL
						END
					OUTPUT deleted.[Status], deleted.[StatusMessage], deleted.[ProjectId], deleted.[TaskId], inserted.[Id]
					WHERE [Id] = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					// Statuses are stored and compared as enum names, so the SQL comparisons above
					// depend on the same ToString values.
					command.Parameters.AddWithValue("@Status", status.ToString());
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
					command.Parameters.AddWithValue("@ErrorStatus", AgentChatStatus.Error.ToString());
					command.Parameters.AddWithValue("@RunningStatus", AgentChatStatus.Running.ToString());
					command.Parameters.AddWithValue("@NewStatus", AgentChatStatus.New.ToString());
					// Size -1 declares nvarchar(max), so long messages are not truncated by
					// parameter inference.
					command.Parameters.Add(new SqlParameter("@StatusMessage", SqlDbType.NVarChar, -1)
					{
						Value = (object?)statusMessage ?? DBNull.Value
					});

					using (var reader = await command.ExecuteReaderAsync())
					{
						if (await reader.ReadAsync())
						{
							// currentAgent holds the previous Status and StatusMessage taken from
							// deleted, not the new ones. If the stored status string is not a
							// valid enum name, the new status is used instead and the change
							// counts as a status change.
							var hasPreviousStatus = Enum.TryParse<AgentChatStatus>(reader.GetString(0), out var previousStatus);
							currentAgent = new Agent
							{
								Id = reader.GetGuid(4),
								Status = hasPreviousStatus ? previousStatus : status,
								StatusMessage = reader.IsDBNull(1) ? null : reader.GetString(1),
								ProjectId = reader.IsDBNull(2) ? null : reader.GetGuid(2),
								TaskId = reader.IsDBNull(3) ? null : reader.GetGuid(3)
							};
							statusChanged = !hasPreviousStatus || previousStatus != status;
							// True only when crossing into or out of Running. Running to Error
							// gives true, while Error to Closed gives false. With an unparseable
							// previous status, it is true only if the new status is Running.
							runningStateChanged = hasPreviousStatus
								? (previousStatus == AgentChatStatus.Running) != (status == AgentChatStatus.Running)
								: status == AgentChatStatus.Running;
							updated = true;
						}
					}
				}
			}
			// Runs after the connection is disposed. Re-setting the same status updates
			// UpdatedDate and possibly StatusMessage without notifying.
			if (updated && statusChanged)
			{
				await NotifyTaskStateMayHaveChangedAsync(currentAgent!, runningStateChanged);
			}
			return updated;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent chat status {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Returns false when no row matches. Unlike the other updates here, UpdatedDate is left
	/// unchanged.
	/// </summary>
	public async Task<bool> UpdateAgentCacheMarkerAsync(Guid agentId, int markerIndex)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET CacheMarkerMessageIndex = @MarkerIndex
                    WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					command.Parameters.AddWithValue("@MarkerIndex", markerIndex);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent cache marker {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Builds the SQL by appending optional clauses, with every value passed as a parameter. Rows
	/// are excluded when the current subject owns them, or when they have no owner subject and
	/// their UserId equals excludedUserId. NextRunAt is the earliest ScheduledFor among queue rows
	/// targeting the agent with Status 0, or NULL when there are none.
	/// </summary>
	public async Task<List<Agent>> GetAgentsExcludingUserAsync(string excludedUserId, int limit = 1000, string? searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false)
	{
		try
		{
			var hasSearchTerm = !string.IsNullOrEmpty(searchTerm);
			// Guid.TryParse returns false for null or non-Guid text, so the Id clause is added
			// only for a Guid-shaped search term.
			var hasSearchGuid = Guid.TryParse(searchTerm, out var searchGuid);

			var sql = @"
					SELECT TOP (@Limit) *,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				   FROM [Ixrovik.Agents] WITH (NOLOCK)
				   WHERE NOT ((OwnerSubjectId = @SubjectId) OR (OwnerSubjectId IS NULL AND UserId = @UserId)) ";

			if (excludeClosedAndCancelled)
			{
				sql += " AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
			}

			if (hasSearchTerm)
			{
				// The opening parenthesis keeps the optional "OR Id = ..." inside the search
				// group, so it cannot bypass the ownership and status filters.
				sql += " AND ((Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
				if (hasSearchGuid)
				{
					sql += " OR Id = @SearchGuid";
				}
				sql += ")";
			}

			// TOP (@Limit) applies after this ordering, so the most recently active agents are
			// kept. Agents with no last message fall back to UpdatedDate.
			sql += " ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@UserId", excludedUserId);
					// A null subject id is sent as DBNull.
					command.Parameters.AddWithValue("@SubjectId", (object?)CurrentSubjectIdFor(excludedUserId) ?? DBNull.Value);
					command.Parameters.AddWithValue("@Limit", limit);
					if (excludeClosedAndCancelled)
					{
						command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
						command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
					}

					if (hasSearchTerm)
					{
						// The term is wrapped in % for a substring match, and any % or _ the
						// caller types also act as LIKE wildcards.
						command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");
						if (hasSearchGuid)
						{
							command.Parameters.Add("@SearchGuid", SqlDbType.UniqueIdentifier).Value = searchGuid;
						}
					}

					var agents = new List<Agent>();
					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var agent = MapAgentFromReader(reader);
							if (includeMessages)
							{
								// Issues one extra query per returned agent, up to 10000 messages
								// from offset 0, while this reader is still open.
								agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0);
							}
							agents.Add(agent);
						}
					}
					return agents;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error getting non-owned agents excluding user {excludedUserId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Passing null for either value writes NULL to that column.
	/// </summary>
	public async Task<bool> UpdateAgentContextUsedAsync(Guid agentId, int? contextUsedTokens, string? contextBreakdownJson = null)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents]
                    SET ContextUsedTokens = @ContextUsedTokens, ContextBreakdownJson = @ContextBreakdownJson, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					command.Parameters.AddWithValue("@ContextUsedTokens", (object?)contextUsedTokens ?? DBNull.Value);
					command.Parameters.AddWithValue("@ContextBreakdownJson", (object?)contextBreakdownJson ?? DBNull.Value);
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent context used tokens {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// The summary is sent as nvarchar(max). A null summary is stored as NULL.
	/// </summary>
	public async Task<bool> UpdateAgentCompressionAsync(Guid agentId, int compressionMarkerIndex, string compressedSummary)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET CompressionMarkerIndex = @CompressionMarkerIndex,
                        CompressedSummary = @CompressedSummary,
                        UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					command.Parameters.AddWithValue("@CompressionMarkerIndex", compressionMarkerIndex);
					command.Parameters.Add(new SqlParameter("@CompressedSummary", SqlDbType.NVarChar, -1)
					{
						Value = (object?)compressedSummary ?? DBNull.Value
					});
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent compression {agentId}", ex);
			throw;
		}
	}

	public async Task<bool> UpdateAgentContextAsync(Guid agentId, AgentContextData? agentContext)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents] 
				SET AgentContext = @AgentContext, UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					// The context is stored as JSON using Agent.CamelCaseSettings. A null context
					// clears the column.
					command.Parameters.AddWithValue("@AgentContext", agentContext == null ? DBNull.Value : JsonConvert.SerializeObject(agentContext, Agent.CamelCaseSettings));
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent chat context {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Passing null for projectId or taskId unlinks that side. Access invalidation is published
	/// only when a row was actually updated.
	/// </summary>
	public async Task<bool> UpdateAgentTaskLinkAsync(Guid agentId, Guid? projectId, Guid? taskId)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents]
				SET ProjectId = @ProjectId,
					TaskId = @TaskId,
					UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? DBNull.Value);
					command.Parameters.AddWithValue("@TaskId", (object?)taskId ?? DBNull.Value);
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					if (rowsAffected > 0)
						PublishAgentAccessInvalidation(agentId);
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent task link {agentId}", ex);
			throw;
		}
	}

	public async Task<bool> UpdateAgentVisibilityAsync(Guid agentId, AgentVisibilityMode visibilityMode)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents]
				SET VisibilityMode = @VisibilityMode,
					UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					// The visibility mode is stored as its enum name.
					command.Parameters.AddWithValue("@VisibilityMode", visibilityMode.ToString());
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					var rowsAffected = await command.ExecuteNonQueryAsync();
					if (rowsAffected > 0)
						PublishAgentAccessInvalidation(agentId);
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent visibility {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Delegates to the batch query. It returns an empty list when nothing is found, and also for
	/// Guid.Empty, because the batch query drops that value.
	/// </summary>
	public async Task<List<AgentVisibilityMember>> GetAgentMembersAsync(Guid agentId)
	{
		var members = await GetAgentMembersByAgentIdsAsync(new[] { agentId });
		return members.TryGetValue(agentId, out var agentMembers) ? agentMembers : new List<AgentVisibilityMember>();
	}

	/// <summary>
	/// Returns null when no row matches. Unlike the other methods here, exceptions propagate
	/// without being logged.
	/// </summary>
	public async Task<AgentVisibilityMember?> GetAgentMemberAsync(Guid memberId)
	{
		using (var connection = new SqlConnection(_connectionString))
		{
			await connection.OpenAsync();
			using (var command = new SqlCommand(@"
				SELECT Id, AgentId, PrincipalType, PrincipalIdentifier, AccessLevel, AddedBy, AddedAt, PrincipalSubjectId, AddedBySubjectId
				FROM [Ixrovik.Agents.Members]
				WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", memberId);
				using (var reader = await command.ExecuteReaderAsync())
				{
					if (await reader.ReadAsync())
					{
						return MapAgentVisibilityMember(reader);
					}
				}
			}
		}

		return null;
	}

	public async Task<Dictionary<Guid, List<AgentVisibilityMember>>> GetAgentMembersByAgentIdsAsync(IEnumerable<Guid> agentIds)
	{
		var ids = (agentIds ?? Enumerable.Empty<Guid>())
			.Where(x => x != Guid.Empty)
			.Distinct()
			.ToList();

		var result = ids.ToDictionary(x => x, _ => new List<AgentVisibilityMember>());
		if (ids.Count == 0)
			return result;

		try
		{
			// Builds one numbered placeholder per id, so the IN list stays parameterised.
			var inClause = string.Join(", ", ids.Select((_, index) => $"@AgentId{index}"));
			var sql = $@"
					SELECT Id, AgentId, PrincipalType, PrincipalIdentifier, AccessLevel, AddedBy, AddedAt, PrincipalSubjectId, AddedBySubjectId
					FROM [Ixrovik.Agents.Members]
					WHERE AgentId IN ({inClause})
					ORDER BY AddedAt ASC";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using var command = new SqlCommand(sql, connection);
				for (var i = 0; i < ids.Count; i++)
				{
					command.Parameters.AddWithValue($"@AgentId{i}", ids[i]);
				}

				using var reader = await command.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					var member = MapAgentVisibilityMember(reader);
					// Guards against a returned AgentId that is not among the requested keys, so
					// indexing the dictionary cannot throw.
					if (!result.ContainsKey(member.AgentId))
					{
						result[member.AgentId] = new List<AgentVisibilityMember>();
					}
					result[member.AgentId].Add(member);
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>("Error getting agent visibility members", ex);
			throw;
		}

		return result;
	}
}
