/*
 * Reads and writes an agent's tool calls in SQL Server, tying each tool-call row to an agent
 * through the message row it belongs to. Read methods first check whether the prune columns exist,
 * build a matching column list, and map every row with one shared mapper, so callers get the same
 * model on either schema. Approval and rejection first update the row matched by message id plus
 * tool call id. If no row changes, they retry on the tool call id alone, and both touch only rows
 * not yet approved or completed. Each public method opens its own connection, and all but the
 * awaiting-response check log errors and rethrow them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Returns the agent's tool calls that someone has approved but that have not finished and
		/// are not pruned, oldest first, so they can be run in the order they were created.
		/// </summary>
		public async Task<List<Models.AgentToolCall>> GetPendingApprovedToolCallsAsync(Guid agentId)
		{
			try
			{
				var toolCalls = new List<Models.AgentToolCall>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					// The prune filter depends on the schema, so the column check has to run
					// before the SQL text is chosen.
					var hasPruneColumns = await ToolCallsHavePruneColumnsAsync(connection);

					// Without the prune columns, a pruned row is recognised by FunctionError
					// holding 'PRUNED' in any letter case. ISNULL turns a null error into '', so
					// rows with no error pass the <> test instead of being dropped by a NULL
					// comparison.
					var sql = hasPruneColumns
						? $@"
				SELECT {GetToolCallSelectColumns("tc", hasPruneColumns)}
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND tc.IsCompleted = 0
				  AND tc.ApprovalBy IS NOT NULL
				  AND ISNULL(tc.IsPruned, 0) = 0
				ORDER BY tc.CreatedDate"
						: $@"
				SELECT {GetToolCallSelectColumns("tc", hasPruneColumns)}
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND tc.IsCompleted = 0
				  AND tc.ApprovalBy IS NOT NULL
				  AND UPPER(ISNULL(tc.FunctionError, '')) <> 'PRUNED'
				ORDER BY tc.CreatedDate";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								toolCalls.Add(MapToolCallFromReader(reader));
							}
						}
					}
				}

				return toolCalls;
			}
			catch (Exception ex)
			{
				// The error is logged with the agent id and then rethrown, so the caller still
				// sees the failure.
				_traceLog.Error<AgentRepository>($"Error getting pending approved tool calls for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Accepts either a 1-based position or a literal tool call id. For example, " 3 " is
		/// trimmed and parses to 3, which selects index 2: the third tool call across all of the
		/// agent's messages by CreatedDate, completed and pruned ones included. Any reference that
		/// parses as an int is treated as a position and never as an id. A null reference throws on
		/// Trim, and the catch below logs and rethrows it.
		/// </summary>
		public async Task<(string ToolCallId, Guid MessageId)?> ResolveToolCallReferenceAsync(Guid agentId, string reference)
		{
			try
			{
				// Check if reference is a numeric index
				if (int.TryParse(reference.Trim(), out var index))
				{
					// Zero and negative numbers are rejected before any query runs, so position 0
					// never maps to the first tool call.
					if (index <= 0)
					{
						_traceLog.Warn<AgentRepository>($"Tool call index {reference} must be 1 or greater for agent {agentId}");
						return null;
					}

					var zeroBasedIndex = index - 1;
					using (var connection = new SqlConnection(_connectionString))
					{
						await connection.OpenAsync();

						var sql = @"
						SELECT tc.ToolCallId, tc.MessageId, tc.CreatedDate
						FROM [Ixrovik.Agents.ToolCalls] tc
						INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
						WHERE m.AgentId = @AgentId
						ORDER BY tc.CreatedDate";

						using (var command = new SqlCommand(sql, connection))
						{
							command.Parameters.AddWithValue("@AgentId", agentId);

							using (var reader = await command.ExecuteReaderAsync())
							{
								// Every tool call for the agent is loaded before indexing, so the
								// cost grows with the agent's whole tool-call history.
								var toolCalls = new List<(string, Guid)>();
								while (await reader.ReadAsync())
								{
									toolCalls.Add(((string)reader["ToolCallId"], (Guid)reader["MessageId"]));
								}

								// An index past the end skips the return and falls through to the
								// out-of-range warning below, which returns null.
								if (zeroBasedIndex >= 0 && zeroBasedIndex < toolCalls.Count)
								{
									return toolCalls[zeroBasedIndex];
								}
							}
						}
					}

					_traceLog.Warn<AgentRepository>($"Tool call index {reference} is out of range for agent {agentId}");
					return null;
				}

				// Otherwise treat it as a ToolCallId
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// The id lookup is scoped to the agent through the message join, so an id that
					// belongs to another agent's message is not found. This path uses the
					// reference untrimmed.
					var sql = @"
					SELECT tc.MessageId
					FROM [Ixrovik.Agents.ToolCalls] tc
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
					WHERE m.AgentId = @AgentId AND tc.ToolCallId = @ToolCallId";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@ToolCallId", reference);

						// ExecuteScalarAsync returns null when no row matches. If several rows
						// share the id, it returns the MessageId of whichever row comes first,
						// because the query has no ordering.
						var result = await command.ExecuteScalarAsync();
						if (result != null)
						{
							// The caller's reference string is returned as the id, paired with the
							// message it was found on.
							return (reference, (Guid)result);
						}
					}
				}

				_traceLog.Warn<AgentRepository>($"Tool call reference '{reference}' not found for agent {agentId}");
				return null;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error resolving tool call reference '{reference}' for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Stamps who approved the call and when (UTC). Returns true only if a row actually
		/// changed, so approving an already-approved call returns false.
		/// </summary>
		public async Task<bool> ApproveToolCallAsync(Guid messageId, string toolCallId, string approvedBy)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					var sql = @"
					UPDATE [Ixrovik.Agents.ToolCalls] 
					SET ApprovalBy = @ApprovalBy, ApprovalAt = @ApprovalAt 
					WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
					  AND ApprovalBy IS NULL";

					// The ApprovalBy IS NULL guard makes the first approval win: a second approver
					// cannot overwrite it.
					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@MessageId", messageId);
						command.Parameters.AddWithValue("@ToolCallId", toolCallId);
						command.Parameters.AddWithValue("@ApprovalBy", approvedBy);
						command.Parameters.AddWithValue("@ApprovalAt", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						// When the exact message/tool-call pair matched, the id-only fallback is
						// skipped.
						if (rowsAffected > 0) return true;
					}

					// Fallback: match on the tool call id alone.
					using (var fallbackCommand = new SqlCommand(@"
					UPDATE [Ixrovik.Agents.ToolCalls] 
					SET ApprovalBy = @ApprovalBy, ApprovalAt = @ApprovalAt 
					WHERE ToolCallId = @ToolCallId AND ApprovalBy IS NULL", connection))
					{
						fallbackCommand.Parameters.AddWithValue("@ToolCallId", toolCallId);
						fallbackCommand.Parameters.AddWithValue("@ApprovalBy", approvedBy);
						fallbackCommand.Parameters.AddWithValue("@ApprovalAt", DateTime.UtcNow);

						// This statement matches every unapproved row with this tool call id,
						// whatever message it is on, so it can change more than one row.
						var fallbackRowsAffected = await fallbackCommand.ExecuteNonQueryAsync();
						return fallbackRowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error approving tool call {toolCallId} for message {messageId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Rejects a call by storing the reason in FunctionError and marking it completed. After
		/// that the row no longer passes the pending-approved or unapproved filters. Only rows that
		/// are still incomplete are changed.
		/// </summary>
		public async Task<bool> RejectToolCallAsync(Guid messageId, string toolCallId, string rejectedBy, string reason)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					var sql = @"
					UPDATE [Ixrovik.Agents.ToolCalls] 
					SET FunctionError = @Error, IsCompleted = 1 
					WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
					  AND IsCompleted = 0";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@MessageId", messageId);
						command.Parameters.AddWithValue("@ToolCallId", toolCallId);
						// The reason becomes the row's error text. A reason of exactly 'PRUNED'
						// would make the row read as pruned on a schema without the prune columns.
						command.Parameters.AddWithValue("@Error", reason);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						if (rowsAffected > 0) return true;
					}

					// Fallback: match on the tool call id alone.
					using (var fallbackCommand = new SqlCommand(@"
					UPDATE [Ixrovik.Agents.ToolCalls] 
					SET FunctionError = @Error, IsCompleted = 1 
					WHERE ToolCallId = @ToolCallId AND IsCompleted = 0", connection))
					{
						fallbackCommand.Parameters.AddWithValue("@ToolCallId", toolCallId);
						fallbackCommand.Parameters.AddWithValue("@Error", reason);

						// As with approval, the fallback matches on the tool call id alone and can
						// complete rows on any message with that id.
						var fallbackRowsAffected = await fallbackCommand.ExecuteNonQueryAsync();
						return fallbackRowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error rejecting tool call {toolCallId} for message {messageId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns calls that are still waiting for a decision: not completed, not approved and
		/// with no error, oldest first.
		/// </summary>
		public async Task<List<Models.AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId)
		{
			try
			{
				var toolCalls = new List<Models.AgentToolCall>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// This column list never contains IsPruned or PrunedAt, so the mapper derives
					// IsPruned from FunctionError. Because FunctionError IS NULL is required here,
					// every row comes back with IsPruned false and PrunedAt null.
					var sql = @"
				SELECT tc.Id, tc.MessageId, tc.ToolCallId, tc.FunctionName, tc.FunctionArguments, tc.FunctionResult,
					   tc.FunctionError, tc.IsCompleted, tc.ResponseTimeMs, tc.CreatedDate, tc.ApprovalBy, tc.ApprovalAt, tc.ThoughtSignature
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId AND tc.IsCompleted = 0 AND tc.ApprovalBy IS NULL AND tc.FunctionError IS NULL
				ORDER BY tc.CreatedDate";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								toolCalls.Add(MapToolCallFromReader(reader));
							}
						}
					}
				}

				return toolCalls;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting unapproved tool calls for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Looks only at the agent's latest assistant message that has at least one tool call, the
		/// one with the highest MessageIndex. Returns true if any tool call on that message is
		/// completed.
		/// </summary>
		public async Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// The inner join in the subquery skips assistant messages with no tool calls,
					// so a later text-only reply does not reset the check.
					var sql = @"
				SELECT TOP 1 1
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId 
				  AND m.Role = 'assistant'
				  AND tc.IsCompleted = 1
				  AND m.Id = (
				      SELECT TOP 1 m2.Id 
				      FROM [Ixrovik.Agents.Messages] m2 
				      INNER JOIN [Ixrovik.Agents.ToolCalls] tc2 ON tc2.MessageId = m2.Id
				      WHERE m2.AgentId = @AgentId AND m2.Role = 'assistant'
				      ORDER BY m2.MessageIndex DESC
				  )";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						var result = await command.ExecuteScalarAsync();
						// SELECT TOP 1 1 returns no row when nothing matches, and then
						// ExecuteScalarAsync gives null.
						return result != null;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error checking for executed tool calls awaiting response for agent {agentId}", ex);
				// Unlike the other methods, a database error is logged and reported as false
				// instead of being rethrown.
				return false;
			}
		}

		/// <summary>
		/// Loads the tool calls for a set of messages in one query, oldest first. An empty list
		/// returns at once without opening a connection. Errors are not caught here, so they reach
		/// the caller.
		/// </summary>
		private async Task<List<Models.AgentToolCall>> GetToolCallsForMessagesAsync(List<Guid> messageIds)
		{
			if (!messageIds.Any()) return new List<Models.AgentToolCall>();

			// Builds one placeholder per id. With three ids this produces
			// "@MessageId0,@MessageId1,@MessageId2", so the values are passed as parameters and
			// not written into the SQL text.
			var inClause = string.Join(",", messageIds.Select((_, index) => $"@MessageId{index}"));

			var toolCalls = new List<Models.AgentToolCall>();
			
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				var hasPruneColumns = await ToolCallsHavePruneColumnsAsync(connection);

				var sql = $@"
                SELECT {GetToolCallSelectColumns("tc", hasPruneColumns)}
                FROM [Ixrovik.Agents.ToolCalls] tc
                WHERE tc.MessageId IN ({inClause})
                ORDER BY tc.CreatedDate";

				using (var command = new SqlCommand(sql, connection))
				{
					// The parameter names must use the same indexes as the placeholders above, or
					// the query fails with an undeclared variable.
					for (int i = 0; i < messageIds.Count; i++)
					{
						command.Parameters.AddWithValue($"@MessageId{i}", messageIds[i]);
					}

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							toolCalls.Add(MapToolCallFromReader(reader));
						}
					}
				}
			}

			return toolCalls;
		}

		/// <summary>
		/// Runs on the caller's already open connection. COL_LENGTH returns NULL for a missing
		/// column, and both IsPruned and PrunedAt must be present for the result to be true.
		/// </summary>
		private static async Task<bool> ToolCallsHavePruneColumnsAsync(SqlConnection connection)
		{
			using (var command = new SqlCommand(@"
				SELECT CASE
					WHEN COL_LENGTH(N'[dbo].[Ixrovik.Agents.ToolCalls]', N'IsPruned') IS NOT NULL
					 AND COL_LENGTH(N'[dbo].[Ixrovik.Agents.ToolCalls]', N'PrunedAt') IS NOT NULL
					THEN 1
					ELSE 0
				END", connection))
			{
				var result = await command.ExecuteScalarAsync();
				// The CASE always returns a single 0 or 1, so the conversion gets a value whether
				// or not the columns exist.
				return Convert.ToInt32(result) == 1;
			}
		}

		/// <summary>
		/// OBJECT_ID with type 'U' only finds a user table, so a view or other object with this
		/// name does not count.
		/// </summary>
		private static async Task<bool> ToolCallRichContentTableExistsAsync(SqlConnection connection)
		{
			using (var command = new SqlCommand(@"
				SELECT CASE
					WHEN OBJECT_ID(N'[dbo].[Ixrovik.Agents.ToolCallRichContent]', N'U') IS NOT NULL
					THEN 1
					ELSE 0
				END", connection))
			{
				var result = await command.ExecuteScalarAsync();
				return Convert.ToInt32(result) == 1;
			}
		}

		/// <summary>
		/// Builds the select list shared by the read methods. Alias "tc" gives "tc.Id,
		/// tc.MessageId, ...", and a blank alias leaves the names unqualified.
		/// </summary>
		private static string GetToolCallSelectColumns(string tableAlias, bool includePruneColumns)
		{
			var prefix = string.IsNullOrWhiteSpace(tableAlias) ? string.Empty : $"{tableAlias}.";
			var baseColumns = $"{prefix}Id, {prefix}MessageId, {prefix}ToolCallId, {prefix}FunctionName, {prefix}FunctionArguments, {prefix}FunctionResult, {prefix}FunctionError, {prefix}IsCompleted, {prefix}ResponseTimeMs, {prefix}CreatedDate, {prefix}ApprovalBy, {prefix}ApprovalAt, {prefix}ThoughtSignature";

			if (includePruneColumns)
			{
				// When the real prune columns exist, they are read as stored.
				return $"{baseColumns}, {prefix}IsPruned, {prefix}PrunedAt";
			}

			// On the older schema, IsPruned and PrunedAt are computed so the reader has the same
			// column names either way. IsPruned is true when FunctionError is 'PRUNED' in any
			// case, and PrunedAt is a typed NULL.
			return $@"{baseColumns},
				CASE
					WHEN UPPER(ISNULL({prefix}FunctionError, '')) = 'PRUNED' THEN CAST(1 AS bit)
					ELSE CAST(0 AS bit)
				END AS IsPruned,
				CAST(NULL AS datetime2(7)) AS PrunedAt";
		}

		/// <summary>
		/// Turns one row into the model and maps each DBNull to null. Id, MessageId, IsCompleted
		/// and CreatedDate are cast directly, so a NULL in any of them throws an
		/// InvalidCastException.
		/// </summary>
		private static Models.AgentToolCall MapToolCallFromReader(SqlDataReader reader)
		{
			// FunctionError is read once because the IsPruned fallback below uses it as well.
			var functionError = reader["FunctionError"] == DBNull.Value ? null : (string)reader["FunctionError"];

			// When the reader has no IsPruned column, the flag comes from the error text: "pruned"
			// gives true and null gives false. PrunedAt and ThoughtSignature become null when
			// their column is absent.
			return new Models.AgentToolCall
			{
				Id = (Guid)reader["Id"],
				MessageId = (Guid)reader["MessageId"],
				ToolCallId = reader["ToolCallId"] == DBNull.Value ? null : (string)reader["ToolCallId"],
				FunctionName = reader["FunctionName"] == DBNull.Value ? null : (string)reader["FunctionName"],
				FunctionArguments = reader["FunctionArguments"] == DBNull.Value ? null : (string)reader["FunctionArguments"],
				FunctionResult = reader["FunctionResult"] == DBNull.Value ? null : (string)reader["FunctionResult"],
				FunctionError = functionError,
				IsCompleted = (bool)reader["IsCompleted"],
				ResponseTimeMs = reader["ResponseTimeMs"] == DBNull.Value ? (int?)null : (int)reader["ResponseTimeMs"],
				CreatedDate = (DateTime)reader["CreatedDate"],
				IsPruned = !HasColumn(reader, "IsPruned")
					? (!string.IsNullOrEmpty(functionError) && functionError.Equals("PRUNED", StringComparison.OrdinalIgnoreCase))
					: (reader["IsPruned"] == DBNull.Value ? (bool?)null : (bool)reader["IsPruned"]),
				PrunedAt = !HasColumn(reader, "PrunedAt") || reader["PrunedAt"] == DBNull.Value
					? (DateTime?)null
					: (DateTime?)reader["PrunedAt"],
				ApprovalBy = reader["ApprovalBy"] == DBNull.Value ? null : (string)reader["ApprovalBy"],
				ApprovalAt = reader["ApprovalAt"] == DBNull.Value ? null : (DateTime?)reader["ApprovalAt"],
				ThoughtSignature = (HasColumn(reader, "ThoughtSignature") && reader["ThoughtSignature"] != DBNull.Value)
					? (string)reader["ThoughtSignature"]
					: null
			};
		}

        /// <summary>
        /// A null tool call is ignored without error. Missing values are filled in on the caller's
        /// own object before the insert: an empty Id gets a new Guid, an empty MessageId gets
        /// messageId, and a default CreatedDate gets the current UTC time. A MessageId that is
        /// already set is kept even if it differs from messageId.
        /// </summary>
        public async Task AddToolCallToMessageAsync(Guid messageId, Models.AgentToolCall toolCall)
        {
            if (toolCall == null) return;

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // The insert runs inside a transaction, so any write AddToolCallAsync makes on
                    // this connection is committed or rolled back as one unit.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            if (toolCall.Id == Guid.Empty) toolCall.Id = Guid.NewGuid();
                            if (toolCall.MessageId == Guid.Empty) toolCall.MessageId = messageId;
                            if (toolCall.CreatedDate == default(DateTime)) toolCall.CreatedDate = DateTime.UtcNow;

                            await AddToolCallAsync(messageId, toolCall, connection, transaction);
                            
                            transaction.Commit();
                        }
                        catch
                        {
                            // The rollback happens before the exception rethrows, so no partial
                            // rows stay behind.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // toolCall is non-null here because the null case returned before the try.
                _traceLog.Error<AgentRepository>($"Error adding tool call {toolCall.ToolCallId} to message {messageId}", ex);
                throw;
            }
        }

        public async Task<bool> UpdateToolCallAsync(Guid messageId, string toolCallId, string functionResult = null, string functionError = null, bool? isCompleted = null, int? responseTimeMs = null, string thoughtSignature = null)
        {
            try
            {
                // With nothing to change, it returns true without touching the database.
                if (functionResult == null && functionError == null && isCompleted == null && responseTimeMs == null && thoughtSignature == null) return true;

                var updates = new List<string>();
                var parameters = new List<SqlParameter>();

                if (functionResult != null)
                {
                    updates.Add("FunctionResult = @FunctionResult");
                    // A size of -1 declares nvarchar(max), so long results are not cut to a
                    // default length.
                    parameters.Add(new SqlParameter("@FunctionResult", System.Data.SqlDbType.NVarChar, -1) { Value = functionResult });
                }
                if (functionError != null)
                {
                    updates.Add("FunctionError = @FunctionError");
                    parameters.Add(new SqlParameter("@FunctionError", System.Data.SqlDbType.NVarChar, -1) { Value = functionError });
                }
                if (isCompleted != null)
                {
                    updates.Add("IsCompleted = @IsCompleted");
                    parameters.Add(new SqlParameter("@IsCompleted", isCompleted.Value));
                }
                if (responseTimeMs != null)
                {
                    updates.Add("ResponseTimeMs = @ResponseTimeMs");
                    parameters.Add(new SqlParameter("@ResponseTimeMs", responseTimeMs.Value));
                }
                if (thoughtSignature != null)
                {
                    updates.Add("ThoughtSignature = @ThoughtSignature");
                    parameters.Add(new SqlParameter("@ThoughtSignature", System.Data.SqlDbType.NVarChar, -1) { Value = thoughtSignature });
                }

                // The SET clause is built only from the fixed fragments above; all values travel
                // as parameters.
                var sql = $@"
					UPDATE [Ixrovik.Agents.ToolCalls]
					SET {string.Join(", ", updates)}
					WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId";

                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@MessageId", messageId);
                        command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                        command.Parameters.AddRange(parameters.ToArray());

						var rows = await command.ExecuteNonQueryAsync();
						// A missed update is warned about only when the call was changing the
						// completion state. The warning records sizes and flags but not the result
						// text.
						if (isCompleted.HasValue)
						{
							var resultLength = functionResult?.Length ?? 0;
							if (rows <= 0)
							{
								_traceLog.Warn<AgentRepository>($"Failed to update tool call completion for {toolCallId} on message {messageId}: no rows matched. Requested IsCompleted={isCompleted.Value}, HasResult={!string.IsNullOrEmpty(functionResult)}, ResultLength={resultLength}, HasError={!string.IsNullOrEmpty(functionError)}");
							}
						}

						// Returns false when no row matches the message and tool call id; unlike
						// approval, there is no id-only fallback.
						return rows > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error updating tool call {toolCallId} for message {messageId}", ex);
                throw;
            }
        }

		/// <summary>
		/// Stores rich content for one tool call and keeps at most one row per message and tool
		/// call pair. It returns false without touching the database when any argument is empty or
		/// blank, and also when the content table does not exist.
		/// </summary>
		public async Task<bool> SaveToolCallRichContentAsync(Guid messageId, string toolCallId, string contentJson)
		{
			if (messageId == Guid.Empty || string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(contentJson))
			{
				return false;
			}

			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					if (!await ToolCallRichContentTableExistsAsync(connection))
					{
						return false;
					}

					// MERGE updates an existing row or inserts a new one in one statement. On
					// update, only the content and UpdatedDate change and the original CreatedDate
					// stays.
					using (var command = new SqlCommand(@"
					MERGE [Ixrovik.Agents.ToolCallRichContent] AS target
					USING (SELECT @MessageId AS MessageId, @ToolCallId AS ToolCallId) AS source
					ON target.MessageId = source.MessageId AND target.ToolCallId = source.ToolCallId
					WHEN MATCHED THEN
						UPDATE SET ContentJson = @ContentJson, UpdatedDate = SYSUTCDATETIME()
					WHEN NOT MATCHED THEN
						INSERT (Id, MessageId, ToolCallId, ContentJson, CreatedDate, UpdatedDate)
						VALUES (@Id, @MessageId, @ToolCallId, @ContentJson, SYSUTCDATETIME(), SYSUTCDATETIME());", connection))
					{
						// A new Id is generated on every call but only used when the MERGE
						// inserts.
						command.Parameters.AddWithValue("@Id", Guid.NewGuid());
						command.Parameters.AddWithValue("@MessageId", messageId);
						command.Parameters.AddWithValue("@ToolCallId", toolCallId);
						command.Parameters.Add(new SqlParameter("@ContentJson", System.Data.SqlDbType.NVarChar, -1)
						{
							Value = contentJson
						});

						var rows = await command.ExecuteNonQueryAsync();
						// An insert or an update each affects one row, so a successful save
						// returns true.
						return rows > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error saving rich tool content for {toolCallId} on message {messageId}", ex);
				throw;
			}
		}
	}
}
