/*
 * Reads, counts, deletes and updates rows in the agents table and in its tool-call and
 * rich-content tables on SQL Server. Each public method opens its own SqlConnection from
 * _connectionString and runs parameterised SQL. All of them except IncrementAgentImageCostAsync
 * log through _traceLog and then rethrow on failure. The private helpers UpdateAgentTotalsAsync
 * and AddToolCallAsync run on a connection and transaction the caller supplies, so their writes
 * commit or roll back together with the caller's. Before using the rich-content table or the prune
 * columns, the code checks at run time that they exist, and it takes a fallback path on schemas
 * without them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Models;
using Sitecore.Diagnostics;
using System.Text.Json;

namespace Ixrovik.Agents;

/// <summary>
/// SQL Server implementation of IAgentRepository for AI agent persistence.
/// </summary>
public partial class AgentRepository : IAgentRepository
{
	/// <summary>
	/// Gets metadata-side rich tool content for the provided tool call ids.
	/// </summary>
	public async Task<System.Collections.Generic.Dictionary<string, string>> GetToolCallRichContentAsync(Guid agentId, System.Collections.Generic.IEnumerable<string> toolCallIds)
	{
		// A null toolCallIds gives an empty list. Blank ids are dropped and duplicates are removed
		// case-insensitively, so ["a","A"," ","b"] becomes ["a","b"] and each SQL parameter gets a
		// distinct value.
		var ids = toolCallIds?
			.Where(id => !string.IsNullOrWhiteSpace(id))
			.Distinct(System.StringComparer.OrdinalIgnoreCase)
			.ToList() ?? new System.Collections.Generic.List<string>();

		// Returning early skips the database round trip and avoids building an empty IN () clause.
		if (!ids.Any())
		{
			// Every dictionary returned here uses OrdinalIgnoreCase, so callers can look up a tool
			// call id without matching its case.
			return new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
		}

		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				// When the rich-content table is absent, the method returns an empty result
				// instead of letting the SELECT fail on a missing object.
				if (!await ToolCallRichContentTableExistsAsync(connection))
				{
					return new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
				}

				// Only placeholder names go into the SQL text, one per id. For example, three ids
				// give "@ToolCallId0,@ToolCallId1,@ToolCallId2", and the values are bound as
				// parameters below.
				var inClause = string.Join(",", ids.Select((_, index) => $"@ToolCallId{index}"));
				// The join to Messages keeps only rich content whose message belongs to this
				// agent, so a matching tool call id under another agent is not returned.
				var sql = $@"
						SELECT rc.ToolCallId, rc.ContentJson
						FROM [Ixrovik.Agents.ToolCallRichContent] rc
						INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = rc.MessageId
						WHERE m.AgentId = @AgentId
						  AND rc.ToolCallId IN ({inClause})";

				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@AgentId", agentId);
					for (var i = 0; i < ids.Count; i++)
					{
						// Index i must line up with the index used when building the placeholders,
						// so ids must keep the same order between the two loops.
						command.Parameters.AddWithValue($"@ToolCallId{i}", ids[i]);
					}

					var result = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							// DBNull is turned into null so the whitespace check below can skip
							// rows with a missing id or content.
							var toolCallId = reader["ToolCallId"] == DBNull.Value ? null : (string)reader["ToolCallId"];
							var contentJson = reader["ContentJson"] == DBNull.Value ? null : (string)reader["ContentJson"];
							if (!string.IsNullOrWhiteSpace(toolCallId) && !string.IsNullOrWhiteSpace(contentJson))
							{
								// Assigning through the indexer overwrites. If several rows share
								// an id (case-insensitively, for example on different messages),
								// the last row read wins.
								result[toolCallId] = contentJson;
							}
						}
					}

					return result;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error loading rich tool content for agent {agentId}", ex);
			// A bare throw rethrows after logging and keeps the original stack trace.
			throw;
		}
	}

	/// <summary>
	/// Deletes an agent session and its messages.
	/// </summary>
	public async Task<bool> DeleteAgentAsync(Guid agentId)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// This statement targets only the agent's own row, matched by its primary key.
				using (var command = new SqlCommand("DELETE FROM [Ixrovik.Agents] WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);

					var rowsAffected = await command.ExecuteNonQueryAsync();

					// Returns false when no row had that id, for example when the agent was
					// already deleted.
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error deleting agent chat {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Gets agents by profile id with their messages, with pagination and search support.
	/// </summary>
	public async Task<List<Models.Agent>> GetAgentsByProfileIdAsync(Guid profileId, int skip = 0, int limit = 50, string searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false)
	{
		try
		{
			// Build WHERE clause with optional search
			var whereClause = "WHERE ProfileId = @ProfileId";
			// Both status values are excluded by parameter, so the SQL text stays the same for any
			// status string.
			if (excludeClosedAndCancelled)
			{
				whereClause += " AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
			}
			if (!string.IsNullOrEmpty(searchTerm))
			{
				// The same @SearchTerm parameter is matched against both Name and Description.
				whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
			}

			// NextRunAt is the earliest ScheduledFor among queue rows that target this agent with
			// Status 0, and it is NULL when there are none. Rows are ordered newest first, using
			// LastMessageDate or UpdatedDate when that is null. OFFSET/FETCH pages the result:
			// skip 20 with limit 10 returns rows 21 to 30.
			string agentSql = $@"
				SELECT *,
				(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				FROM [Ixrovik.Agents]
				{whereClause}
				ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC
				OFFSET @Skip ROWS
				FETCH NEXT @Limit ROWS ONLY";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// Get agents
				using (var command = new SqlCommand(agentSql, connection))
				{
					command.Parameters.AddWithValue("@ProfileId", profileId);
					command.Parameters.AddWithValue("@Skip", skip);
					command.Parameters.AddWithValue("@Limit", limit);
					if (excludeClosedAndCancelled)
					{
						// Closed is written as its enum name, the same form AddAgentParameters
						// stores in Status. Cancelled is passed as a literal string.
						command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
						command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
					}
					if (!string.IsNullOrEmpty(searchTerm))
					{
						// The term is wrapped in % for a contains match. For example, "report"
						// becomes "%report%" and matches any Name or Description containing it.
						command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
					}

					var agents = new List<Models.Agent>();

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var agent = MapAgentFromReader(reader);
							// Load messages only if requested (defaults to false for performance)
							if (includeMessages)
							{
								// This runs inside the read loop, so it costs one extra call per
								// agent: a page of 50 agents with includeMessages set means 50
								// more message loads.
								agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0); // Load all messages for the chat list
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
			_traceLog.Error<AgentRepository>($"Error getting agents by profile {profileId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Counts agent sessions for a specific user with optional search and status filtering.
	/// </summary>
	public async Task<int> CountAgentsForUserAsync(string userId, string searchTerm = null, AgentChatStatus? status = null)
	{
		try
		{
			// Unlike the listing methods above, this count filters by UserId rather than
			// ProfileId.
			var whereClause = "WHERE UserId = @UserId";
			if (status.HasValue)
			{
				whereClause += " AND Status = @Status";
			}
			if (!string.IsNullOrEmpty(searchTerm))
			{
				whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
			}

			var sql = $@"
				SELECT COUNT(*)
				FROM [Ixrovik.Agents]
				{whereClause}";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@UserId", userId);
					if (status.HasValue)
					{
						// ToString on the nullable enum gives the value's name, the same form
						// stored by AddAgentParameters, for example "Closed".
						command.Parameters.AddWithValue("@Status", status.ToString());
					}
					if (!string.IsNullOrEmpty(searchTerm))
					{
						command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
					}

					// SQL Server returns COUNT(*) as int, so the boxed result unboxes straight to
					// int, and it is 0 when nothing matches.
					var count = (int)await command.ExecuteScalarAsync();
					return count;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error counting agents for user {userId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Counts closed agents (status = Closed or Cancelled) for a specific profile and user with optional search.
	/// </summary>
	public async Task<int> CountClosedAgentsByProfileIdAsync(Guid profileId, string userId, string searchTerm = null)
	{
		try
		{
			// Build WHERE clause with optional search - filter by closed or cancelled status
			var whereClause = "WHERE ProfileId = @ProfileId AND UserId = @UserId AND Status IN (@ClosedStatus, @CancelledStatus)";
			if (!string.IsNullOrEmpty(searchTerm))
			{
				whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
			}

			// Uses the same filters as GetClosedAgentsByProfileIdAsync, so the count matches the
			// total that method pages through.
			var sql = $@"
				SELECT COUNT(*)
				FROM [Ixrovik.Agents]
				{whereClause}";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@ProfileId", profileId);
					command.Parameters.AddWithValue("@UserId", userId);
					command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
					command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
					if (!string.IsNullOrEmpty(searchTerm))
					{
						command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
					}

					var count = (int)await command.ExecuteScalarAsync();
					return count;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error counting closed agents by profile {profileId} for user {userId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Gets closed agents (status = Closed or Cancelled) by profile id and user id with pagination and search support.
	/// </summary>
	public async Task<List<Models.Agent>> GetClosedAgentsByProfileIdAsync(Guid profileId, string userId, int skip = 0, int limit = 10, string searchTerm = null, bool includeMessages = false)
	{
		try
		{
			// Build WHERE clause with optional search - filter by closed or cancelled status
			var whereClause = "WHERE ProfileId = @ProfileId AND UserId = @UserId AND Status IN (@ClosedStatus, @CancelledStatus)";
			if (!string.IsNullOrEmpty(searchTerm))
			{
				whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
			}

			// Same query shape as GetAgentsByProfileIdAsync, with an added UserId filter and the
			// status limited to Closed or Cancelled.
			string agentSql = $@"
				SELECT *,
				(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				FROM [Ixrovik.Agents]
				{whereClause}
				ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC
				OFFSET @Skip ROWS
				FETCH NEXT @Limit ROWS ONLY";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// Get agents
				using (var command = new SqlCommand(agentSql, connection))
				{
					command.Parameters.AddWithValue("@ProfileId", profileId);
					command.Parameters.AddWithValue("@UserId", userId);
					command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
					command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
					command.Parameters.AddWithValue("@Skip", skip);
					command.Parameters.AddWithValue("@Limit", limit);
					if (!string.IsNullOrEmpty(searchTerm))
					{
						command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
					}

					var agents = new List<Models.Agent>();

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var agent = MapAgentFromReader(reader);
							// Load messages only if requested (defaults to false for performance)
							if (includeMessages)
							{
								agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0); // Load all messages for the chat list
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
			_traceLog.Error<AgentRepository>($"Error getting closed agents by profile {profileId} for user {userId}", ex);
			throw;
		}
	}


	/// <summary>
	/// Increments the image cost for an agent session (called after successful image generation).
	/// </summary>
	public async Task<bool> IncrementAgentImageCostAsync(Guid agentId, decimal imageCost)
	{
		// There is no try/catch here, so errors reach the caller without being logged. Both
		// TotalImageCost and TotalCost grow by the same amount: a TotalCost of 1.20 with imageCost
		// 0.04 becomes 1.24. The addition happens inside one UPDATE rather than as a read followed
		// by a write.
		using (var connection = new SqlConnection(_connectionString))
		{
			await connection.OpenAsync();

			using (var command = new SqlCommand(@"
                UPDATE [Ixrovik.Agents] 
                SET 
                    TotalImageCost = TotalImageCost + @ImageCost,
                    TotalCost = TotalCost + @ImageCost,
                    UpdatedDate = @UpdatedDate
                WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", agentId);
				command.Parameters.AddWithValue("@ImageCost", imageCost);
				command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

				var rows = await command.ExecuteNonQueryAsync();
				// False means no agent row had that id, so nothing was charged.
				return rows > 0;
			}
		}
	}

	/// <summary>
	/// Adds one response's token counts and costs to the agent's running totals, raises
	/// MessageCount by exactly one and stamps both dates. It runs on the caller's connection and
	/// transaction, so these totals commit or roll back with the caller's other writes.
	/// </summary>
	private async Task UpdateAgentTotalsAsync(Guid agentId, int inputTokens, int outputTokens, int cachedInputTokens, int cacheWriteTokens,
		decimal inputTokenCost, decimal outputTokenCost, decimal cachedInputTokenCost,
		decimal cacheWriteTokenCost, decimal totalCost, SqlConnection connection, SqlTransaction transaction)
	{
		using (var command = new SqlCommand(@"
                UPDATE [Ixrovik.Agents] 
                SET 
                    TotalInputTokens = TotalInputTokens + @InputTokens,
                    TotalOutputTokens = TotalOutputTokens + @OutputTokens,
                    TotalCachedInputTokens = TotalCachedInputTokens + @CachedInputTokens,
                    TotalCacheWriteTokens = TotalCacheWriteTokens + @CacheWriteTokens,
                    TotalInputTokenCost = TotalInputTokenCost + @InputTokenCost,
                    TotalOutputTokenCost = TotalOutputTokenCost + @OutputTokenCost,
                    TotalCachedInputTokenCost = TotalCachedInputTokenCost + @CachedInputTokenCost,
                    TotalCacheWriteTokenCost = TotalCacheWriteTokenCost + @CacheWriteTokenCost,
                    TotalCost = TotalCost + @TotalCost,
                    MessageCount = MessageCount + 1,
                    UpdatedDate = @UpdatedDate,
                    LastMessageDate = @LastMessageDate
                WHERE Id = @Id", connection, transaction))
		{
			command.Parameters.AddWithValue("@Id", agentId);
			command.Parameters.AddWithValue("@InputTokens", inputTokens);
			command.Parameters.AddWithValue("@OutputTokens", outputTokens);
			command.Parameters.AddWithValue("@CachedInputTokens", cachedInputTokens);
			command.Parameters.AddWithValue("@CacheWriteTokens", cacheWriteTokens);
			command.Parameters.AddWithValue("@InputTokenCost", inputTokenCost);
			command.Parameters.AddWithValue("@OutputTokenCost", outputTokenCost);
			command.Parameters.AddWithValue("@CachedInputTokenCost", cachedInputTokenCost);
			command.Parameters.AddWithValue("@CacheWriteTokenCost", cacheWriteTokenCost);
			command.Parameters.AddWithValue("@TotalCost", totalCost);
			command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
			command.Parameters.AddWithValue("@LastMessageDate", DateTime.UtcNow);

			await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Checks that the tool call has its two required fields, fills in missing defaults, then
	/// inserts the row unless one with the same MessageId and ToolCallId already exists.
	/// </summary>
	private async Task AddToolCallAsync(Guid messageId, AgentToolCall toolCall, SqlConnection connection, SqlTransaction transaction)
	{
		if (string.IsNullOrWhiteSpace(toolCall.ToolCallId))
			throw new ArgumentException("ToolCallId is required for persisting tool calls.", nameof(toolCall));

		if (string.IsNullOrWhiteSpace(toolCall.FunctionName))
			throw new ArgumentException("FunctionName is required for persisting tool calls.", nameof(toolCall));

		// These defaults are written onto the toolCall object passed in, so after the call the
		// caller can see the generated Id, MessageId and CreatedDate.
		if (toolCall.Id == Guid.Empty)
			toolCall.Id = Guid.NewGuid();

		// MessageId is filled only when it is empty. A tool call that already carries a MessageId
		// keeps it, and the messageId argument is not used.
		if (toolCall.MessageId == Guid.Empty)
			toolCall.MessageId = messageId;

		if (toolCall.CreatedDate == default)
			toolCall.CreatedDate = DateTime.UtcNow;

		// INSERT ... SELECT ... WHERE NOT EXISTS makes saving the same tool call again do nothing.
		// An existing row is left as it is, not updated.
		using (var command = new SqlCommand(@"
                INSERT INTO [Ixrovik.Agents.ToolCalls] 
                (Id, MessageId, ToolCallId, FunctionName, FunctionArguments, FunctionResult, FunctionError, 
                 IsCompleted, ResponseTimeMs, CreatedDate, ApprovalBy, ApprovalAt, ThoughtSignature)
                SELECT
                 @Id, @MessageId, @ToolCallId, @FunctionName, @FunctionArguments, @FunctionResult, @FunctionError, 
                 @IsCompleted, @ResponseTimeMs, @CreatedDate, @ApprovalBy, @ApprovalAt, @ThoughtSignature
                WHERE NOT EXISTS (
                    SELECT 1
                    FROM [Ixrovik.Agents.ToolCalls]
                    WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
                )", connection, transaction))
		{
			command.Parameters.AddWithValue("@Id", toolCall.Id);
			command.Parameters.AddWithValue("@MessageId", toolCall.MessageId);
			command.Parameters.AddWithValue("@ToolCallId", toolCall.ToolCallId);
			command.Parameters.AddWithValue("@FunctionName", toolCall.FunctionName);
			// Size -1 with NVarChar maps to nvarchar(max), so long argument text is not cut to a
			// length inferred from the value. A null value becomes DBNull.
			var funcArgsParam = new SqlParameter("@FunctionArguments", System.Data.SqlDbType.NVarChar, -1) 
				{ Value = (object)toolCall.FunctionArguments ?? DBNull.Value };
			command.Parameters.Add(funcArgsParam);
			var funcResultParam = new SqlParameter("@FunctionResult", System.Data.SqlDbType.NVarChar, -1)
				{ Value = (object)toolCall.FunctionResult ?? DBNull.Value };
			command.Parameters.Add(funcResultParam);
			var funcErrorParam = new SqlParameter("@FunctionError", System.Data.SqlDbType.NVarChar, -1)
				{ Value = (object)toolCall.FunctionError ?? DBNull.Value };
			command.Parameters.Add(funcErrorParam);
			command.Parameters.AddWithValue("@IsCompleted", toolCall.IsCompleted);
			// The cast to object lets ?? choose between the nullable value and DBNull, which
			// otherwise have no common type.
			command.Parameters.AddWithValue("@ResponseTimeMs", (object)toolCall.ResponseTimeMs ?? DBNull.Value);
			command.Parameters.AddWithValue("@CreatedDate", toolCall.CreatedDate);
			command.Parameters.AddWithValue("@ApprovalBy", (object)toolCall.ApprovalBy ?? DBNull.Value);
			command.Parameters.AddWithValue("@ApprovalAt", (object)toolCall.ApprovalAt ?? DBNull.Value);
			var thoughtSigParam = new SqlParameter("@ThoughtSignature", System.Data.SqlDbType.NVarChar, -1)
				{ Value = (object)toolCall.ThoughtSignature ?? DBNull.Value };
			command.Parameters.Add(thoughtSigParam);

			await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Marks a tool call as pruned for the specified agent.
	/// </summary>
	public async Task<bool> PruneToolCallAsync(Guid agentId, string toolCallId, DateTime? prunedAtUtc = null)
	{
		try
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				// Both schema probes run on the open connection before the transaction begins, and
				// they decide which statements run inside it.
				var hasPruneColumns = await ToolCallsHavePruneColumnsAsync(connection);
				var hasRichContentTable = await ToolCallRichContentTableExistsAsync(connection);
				using (var transaction = connection.BeginTransaction())
				{
					try
					{
						// With the prune columns, the update sets IsPruned and keeps any earlier
						// PrunedAt. Otherwise it uses the given time, or else the server's UTC
						// now, and it clears a 'PRUNED' marker that the fallback branch writes
						// into FunctionError. Without those columns, that 'PRUNED' text in
						// FunctionError is the only marker.
						var sql = hasPruneColumns
							? @"
					UPDATE t
					SET IsPruned = 1,
						PrunedAt = COALESCE(t.PrunedAt, @PrunedAtUtc, SYSUTCDATETIME()),
						FunctionError = CASE
							WHEN UPPER(ISNULL(t.FunctionError, '')) = 'PRUNED' THEN NULL
							ELSE t.FunctionError
						END
					FROM [Ixrovik.Agents.ToolCalls] t
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = t.MessageId
					WHERE m.AgentId = @AgentId AND t.ToolCallId = @ToolCallId"
							: @"
					UPDATE t
					SET FunctionError = 'PRUNED'
					FROM [Ixrovik.Agents.ToolCalls] t
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = t.MessageId
					WHERE m.AgentId = @AgentId AND t.ToolCallId = @ToolCallId";

						int rows;
						using (var command = new SqlCommand(sql, connection, transaction))
						{
							command.Parameters.AddWithValue("@AgentId", agentId);
							command.Parameters.AddWithValue("@ToolCallId", toolCallId);
							// Giving the parameter an explicit DateTime2 type lets a null be sent.
							// The fallback statement does not reference this parameter.
							command.Parameters.Add(new SqlParameter("@PrunedAtUtc", System.Data.SqlDbType.DateTime2) { Value = (object)prunedAtUtc ?? DBNull.Value });
							rows = await command.ExecuteNonQueryAsync();
						}

						// Rich content for the same agent and tool call is deleted in the same
						// transaction, so GetToolCallRichContentAsync no longer returns it once
						// the prune commits.
						if (hasRichContentTable)
						{
							using (var deleteCommand = new SqlCommand(@"
							DELETE rc
							FROM [Ixrovik.Agents.ToolCallRichContent] rc
							INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = rc.MessageId
							WHERE m.AgentId = @AgentId AND rc.ToolCallId = @ToolCallId", connection, transaction))
							{
								deleteCommand.Parameters.AddWithValue("@AgentId", agentId);
								deleteCommand.Parameters.AddWithValue("@ToolCallId", toolCallId);
								await deleteCommand.ExecuteNonQueryAsync();
							}
						}

						transaction.Commit();
						// The result reflects only the tool-call rows updated, not how many
						// rich-content rows were deleted.
						return rows > 0;
					}
					catch
					{
						// Rolling back undoes the UPDATE if the DELETE fails. The rethrow then
						// reaches the outer catch, which logs the error.
						transaction.Rollback();
						throw;
					}
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error pruning tool call {toolCallId} for agent {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Adds the full set of named agent parameters to a command the caller built. Nullable members
	/// become DBNull, while Status and VisibilityModeValue are stored as their string names.
	/// </summary>
	private static void AddAgentParameters(SqlCommand command, Models.Agent agent)
	{
		command.Parameters.AddWithValue("@Id", agent.Id);
		command.Parameters.AddWithValue("@Name", (object)agent.Name ?? DBNull.Value);
		command.Parameters.AddWithValue("@Description", (object)agent.Description ?? DBNull.Value);
		command.Parameters.AddWithValue("@SessionId", agent.SessionId);
		command.Parameters.AddWithValue("@UserId", agent.UserId);
		command.Parameters.AddWithValue("@UserDisplayName", (object)agent.UserDisplayName ?? DBNull.Value);
		command.Parameters.AddWithValue("@ProfileId", (object)agent.ProfileId ?? DBNull.Value);
		command.Parameters.AddWithValue("@ProfileName", (object)agent.ProfileName ?? DBNull.Value);
		command.Parameters.AddWithValue("@OriginalProfileId", (object)agent.OriginalProfileId ?? DBNull.Value);
		command.Parameters.AddWithValue("@Model", (object)agent.Model ?? DBNull.Value);
		command.Parameters.AddWithValue("@Mode", (object)agent.Mode ?? DBNull.Value);
		command.Parameters.AddWithValue("@Status", agent.Status.ToString());
		command.Parameters.AddWithValue("@CreatedDate", agent.CreatedDate);
		command.Parameters.AddWithValue("@UpdatedDate", agent.UpdatedDate);
		command.Parameters.AddWithValue("@CostLimit", (object)agent.CostLimit ?? DBNull.Value);
		command.Parameters.AddWithValue("@ParentAgentId", (object)agent.ParentAgentId ?? DBNull.Value);
		command.Parameters.AddWithValue("@StatusMessage", (object)agent.StatusMessage ?? DBNull.Value);
		// Project context parameters
		command.Parameters.AddWithValue("@ProjectId", (object)agent.ProjectId ?? DBNull.Value);
		command.Parameters.AddWithValue("@TaskId", (object)agent.TaskId ?? DBNull.Value);
		command.Parameters.AddWithValue("@VisibilityMode", (object)agent.VisibilityModeValue?.ToString() ?? DBNull.Value);
		// AgentContext is sent as nvarchar(max), so long context text is not cut to an inferred
		// parameter length.
		var cfgParam = new SqlParameter("@AgentContext", System.Data.SqlDbType.NVarChar, -1)
			{ Value = (object)agent.AgentContext ?? DBNull.Value };
		command.Parameters.Add(cfgParam);
	}
}
