/*
 * Stores and queries the tool calls attached to agent messages in SQL Server. Two probes read only
 * an agent's newest message and report whether its tool calls have all finished, or have all
 * finished with rejection errors. Reads build their column list from schema checks made on the
 * open connection, then map each row into an AgentToolCall. Writes insert a call inside a
 * transaction, patch selected columns with optional guards, complete a pending call only when its
 * name and arguments match exactly, or upsert rich content. Each public method opens its own
 * connection; the probes log errors and return false, while the write methods log and rethrow.
 */
using System.Data;
using System.Data.SqlClient;
using Ixrovik.Models;

namespace Ixrovik.Agents;

public partial class AgentRepository : IAgentRepository
{
	/// <summary>
	/// Looks only at the newest message, ordered by MessageIndex and then CreatedDate. It yields 1
	/// when that message is an assistant message with at least one completed tool call and no
	/// incomplete ones. For example, calls completed and completed give 1; completed and pending
	/// give 0; a newest user message gives 0.
	/// </summary>
	public async Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

		    const string sql =
				"""
				SELECT TOP 1
					CASE
						WHEN m.Role = 'assistant'
							AND EXISTS (
								SELECT 1
								FROM [Ixrovik.Agents.ToolCalls] tc
								WHERE tc.MessageId = m.Id
								  AND tc.IsCompleted = 1
							)
							AND NOT EXISTS (
								SELECT 1
								FROM [Ixrovik.Agents.ToolCalls] tc
								WHERE tc.MessageId = m.Id
								  AND tc.IsCompleted = 0
							)
						THEN 1
						ELSE 0
					END
				FROM [Ixrovik.Agents.Messages] m
				WHERE m.AgentId = @AgentId
				ORDER BY m.MessageIndex DESC, m.CreatedDate DESC
				""";

		    using var command = new SqlCommand(sql, connection);
		    command.Parameters.AddWithValue("@AgentId", agentId);

		    var scalar = await command.ExecuteScalarAsync();
		    // An agent with no messages returns no row, so ExecuteScalarAsync gives null and the
		    // result is false.
		    return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) == 1;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error checking for executed tool calls awaiting response for agent {agentId}", ex);
			// A failure also reads as false, so callers cannot tell a database error from a plain
			// "no".
			return false;
		}
	}

	/// <summary>
	/// Same newest-message rule as above, but every call must be completed and carry a
	/// FunctionError starting with REJECTED. For example, errors "REJECTED by user" and "REJECTED"
	/// give 1; one completed call with a null error gives 0.
	/// </summary>
	public async Task<bool> HasOnlyRejectedToolCallsAwaitingResponseAsync(Guid agentId)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

		    const string sql =
				"""
				SELECT TOP 1
					CASE
						WHEN m.Role = 'assistant'
							AND EXISTS (
								SELECT 1
								FROM [Ixrovik.Agents.ToolCalls] tc
								WHERE tc.MessageId = m.Id
								  AND tc.IsCompleted = 1
							)
							AND NOT EXISTS (
								SELECT 1
								FROM [Ixrovik.Agents.ToolCalls] tc
								WHERE tc.MessageId = m.Id
								  AND (tc.IsCompleted = 0
								       OR tc.FunctionError IS NULL
								       OR tc.FunctionError NOT LIKE 'REJECTED%')
							)
						THEN 1
						ELSE 0
					END
				FROM [Ixrovik.Agents.Messages] m
				WHERE m.AgentId = @AgentId
				ORDER BY m.MessageIndex DESC, m.CreatedDate DESC
				""";

		    using var command = new SqlCommand(sql, connection);
		    command.Parameters.AddWithValue("@AgentId", agentId);

		    var scalar = await command.ExecuteScalarAsync();
		    return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) == 1;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error checking for rejected tool calls awaiting response for agent {agentId}", ex);
			return false;
		}
	}

	private async Task<List<AgentToolCall>> GetToolCallsForMessagesAsync(List<Guid> messageIds)
	{
		// An empty list returns early because "IN ()" is not valid SQL.
		if (!messageIds.Any())
		{
			return new List<AgentToolCall>();
		}

		// Builds one placeholder per id. For example, three ids become
		// "@MessageId0,@MessageId1,@MessageId2", and the loop below binds them by the same index.
		var inClause = string.Join(",", messageIds.Select((_, index) => $"@MessageId{index}"));
		var toolCalls = new List<AgentToolCall>();

		using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		// The schema check runs on every call, so the same code works whether or not the prune
		// columns exist.
		var includePruneColumns = await ToolCallsHavePruneColumnsAsync(connection);

		// Rows come back ordered by CallOrdinal and CreatedDate across all requested messages, not
		// grouped by message.
		var sql = $"""
		               SELECT {GetToolCallSelectColumns("tc", includePruneColumns)}
		               FROM [Ixrovik.Agents.ToolCalls] tc
		               WHERE tc.MessageId IN ({inClause})
		               ORDER BY tc.CallOrdinal, tc.CreatedDate
		           """;

		using var command = new SqlCommand(sql, connection);
		for (var i = 0; i < messageIds.Count; i++)
		{
			command.Parameters.AddWithValue($"@MessageId{i}", messageIds[i]);
		}

		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			toolCalls.Add(MapToolCallFromReader(reader));
		}

		return toolCalls;
	}

	/// <summary>
	/// COL_LENGTH returns NULL for a missing column, so both IsPruned and PrunedAt must exist for
	/// this to return true.
	/// </summary>
	private static async Task<bool> ToolCallsHavePruneColumnsAsync(SqlConnection connection)
	{
		const string sql = """
			SELECT CASE
				WHEN COL_LENGTH(N'[dbo].[Ixrovik.Agents.ToolCalls]', N'IsPruned') IS NOT NULL
				 AND COL_LENGTH(N'[dbo].[Ixrovik.Agents.ToolCalls]', N'PrunedAt') IS NOT NULL
				THEN 1
				ELSE 0
			END
			""";

		using var command = new SqlCommand(sql, connection);
		// The CASE always produces exactly one row holding 0 or 1.
		return Convert.ToInt32(await command.ExecuteScalarAsync()) == 1;
	}

	/// <summary>
	/// The 'U' type argument makes OBJECT_ID match only a user table with this name.
	/// </summary>
	private static async Task<bool> ToolCallRichContentTableExistsAsync(SqlConnection connection)
	{
		const string sql = """
			SELECT CASE
				WHEN OBJECT_ID(N'[dbo].[Ixrovik.Agents.ToolCallRichContent]', N'U') IS NOT NULL
				THEN 1
				ELSE 0
			END
			""";

		using var command = new SqlCommand(sql, connection);
		return Convert.ToInt32(await command.ExecuteScalarAsync()) == 1;
	}

	/// <summary>
	/// A blank alias gives no prefix. With alias "tc", the list reads "tc.Id, tc.MessageId, …".
	/// </summary>
	private static string GetToolCallSelectColumns(string tableAlias, bool includePruneColumns)
	{
		var prefix = string.IsNullOrWhiteSpace(tableAlias) ? string.Empty : tableAlias + ".";
		var columns =
			$$"""
			  {{prefix}}Id, {{prefix}}MessageId, {{prefix}}ToolCallId, {{prefix}}FunctionName,
			  {{prefix}}FunctionArguments, {{prefix}}FunctionResult, {{prefix}}FunctionError,
			  {{prefix}}IsCompleted, {{prefix}}ResponseTimeMs, {{prefix}}CreatedDate,
			  {{prefix}}ApprovalBy, {{prefix}}ApprovalAt, {{prefix}}ThoughtSignature,
			  {{prefix}}ExecutionStartedAt, {{prefix}}ExecutionCompletedAt,
			  {{prefix}}ExecutionSource, {{prefix}}ResultBytes,
			  {{ToolCallBindingColumns(prefix)}}
			  """;

		// When the real prune columns exist they are selected directly.
		if (includePruneColumns)
		{
			return $"{columns}, {prefix}IsPruned, {prefix}PrunedAt";
		}

		// Otherwise both columns are synthesized under the same names, so the mapper always finds
		// IsPruned and PrunedAt. IsPruned is true when FunctionError equals PRUNED in any letter
		// case; PrunedAt is a typed NULL.
		return $"""
			{columns},
				CASE
					WHEN UPPER(ISNULL({prefix}FunctionError, '')) = 'PRUNED' THEN CAST(1 AS bit)
					ELSE CAST(0 AS bit)
				END AS IsPruned,
				CAST(NULL AS datetime2(7)) AS PrunedAt
			""";
	}

	/// <summary>
	/// These binding columns are always part of the select list; no schema check is made for them.
	/// </summary>
	private static string ToolCallBindingColumns(string prefix)
	{
		return $"""
		        {prefix}CallOrdinal, {prefix}FrozenApprovalRequirement, {prefix}ApprovalFingerprint,
		        {prefix}ApprovalGeneration, {prefix}AncestorGenerationsDigest, {prefix}ApprovalBatchId,
		        {prefix}ApprovalSource, {prefix}AutoApprovalRunId, {prefix}ExecutionClaimId,
		        {prefix}BindingVersion
		        """;
	}

	private static void MapToolCallBinding(SqlDataReader reader, AgentToolCall toolCall)
	{
		// A reader without CallOrdinal leaves every binding property at its default.
		if (!HasColumn(reader, "CallOrdinal"))
		{
			return;
		}

		// The "as" casts turn DBNull into null instead of throwing.
		toolCall.CallOrdinal = reader["CallOrdinal"] as int?;
		toolCall.FrozenApprovalRequirement = reader["FrozenApprovalRequirement"] as string;
		// The fingerprint and the digest are trimmed of surrounding whitespace before they are
		// stored on the object.
		toolCall.ApprovalFingerprint = (reader["ApprovalFingerprint"] as string)?.Trim();
		toolCall.ApprovalGeneration = reader["ApprovalGeneration"] as long?;
		toolCall.AncestorGenerationsDigest = (reader["AncestorGenerationsDigest"] as string)?.Trim();
		toolCall.ApprovalBatchId = reader["ApprovalBatchId"] as string;
		toolCall.ApprovalSource = reader["ApprovalSource"] as string;
		toolCall.AutoApprovalRunId = reader["AutoApprovalRunId"] as Guid?;
		toolCall.ExecutionClaimId = reader["ExecutionClaimId"] as Guid?;
		// A NULL BindingVersion becomes 0.
		toolCall.BindingVersion = reader["BindingVersion"] as int? ?? 0;
	}

	/// <summary>
	/// Id, MessageId, IsCompleted and CreatedDate are cast directly, so a DBNull in any of them
	/// throws; the other columns map DBNull to null.
	/// </summary>
	private static AgentToolCall MapToolCallFromReader(SqlDataReader reader)
	{
		var functionError = reader["FunctionError"] == DBNull.Value
			? null
			: (string)reader["FunctionError"];

		// IsPruned takes the column value when HasColumn reports it, mapping DBNull to null.
		// Otherwise it is derived from FunctionError equal to PRUNED, ignoring case.
		var call = new AgentToolCall
		{
			Id = (Guid)reader["Id"],
			MessageId = (Guid)reader["MessageId"],
			ToolCallId = reader["ToolCallId"] == DBNull.Value ? null : (string)reader["ToolCallId"],
			FunctionName = reader["FunctionName"] == DBNull.Value ? null : (string)reader["FunctionName"],
			FunctionArguments = reader["FunctionArguments"] == DBNull.Value ? null : (string)reader["FunctionArguments"],
			FunctionResult = reader["FunctionResult"] == DBNull.Value ? null : (string)reader["FunctionResult"],
			FunctionError = functionError,
			IsCompleted = (bool)reader["IsCompleted"],
			ResponseTimeMs = reader["ResponseTimeMs"] != DBNull.Value
				? (int?)reader["ResponseTimeMs"]
				: null,
			ExecutionStartedAt = reader["ExecutionStartedAt"] as DateTime?,
			ExecutionCompletedAt = reader["ExecutionCompletedAt"] as DateTime?,
			ExecutionSource = reader["ExecutionSource"] as string,
			ResultBytes = reader["ResultBytes"] as long?,
			CreatedDate = (DateTime)reader["CreatedDate"],
			IsPruned = HasColumn(reader, "IsPruned")
				? reader["IsPruned"] != DBNull.Value
					? (bool?)reader["IsPruned"]
					: null
				: !string.IsNullOrEmpty(functionError) &&
				  functionError.Equals("PRUNED", StringComparison.OrdinalIgnoreCase),
			PrunedAt = HasColumn(reader, "PrunedAt") && reader["PrunedAt"] != DBNull.Value
				? (DateTime?)reader["PrunedAt"]
				: null,
			ApprovalBy = reader["ApprovalBy"] == DBNull.Value ? null : (string)reader["ApprovalBy"],
			ApprovalAt = reader["ApprovalAt"] != DBNull.Value ? (DateTime?)reader["ApprovalAt"] : null,
			ThoughtSignature = HasColumn(reader, "ThoughtSignature") && reader["ThoughtSignature"] != DBNull.Value
				? (string)reader["ThoughtSignature"]
				: null
		};
		// Binding properties are filled after the core fields, on the same reader row.
		MapToolCallBinding(reader, call);
		return call;
	}

	public async Task AddToolCallToMessageAsync(Guid messageId, AgentToolCall toolCall)
	{
		// A null tool call is silently ignored.
		if (toolCall == null) return;

		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			using var transaction = connection.BeginTransaction();
			try
			{
				// Missing Id and CreatedDate are filled in on the caller's object. A MessageId
				// that is already set is kept, even if it differs from the messageId argument.
				if (toolCall.Id == Guid.Empty)
				{
					toolCall.Id = Guid.NewGuid();
				}

				if (toolCall.MessageId == Guid.Empty)
				{
					toolCall.MessageId = messageId;
				}

				if (toolCall.CreatedDate == default(DateTime))
				{
					toolCall.CreatedDate = DateTime.UtcNow;
				}

				// The insert runs on this connection and transaction, so a failure inside it is
				// rolled back below.
				await AddToolCallAsync(messageId, toolCall, connection,
					transaction);

				transaction.Commit();
			}
			catch
			{
				// Rollback is followed by a rethrow; the outer handler then logs the error and
				// rethrows again.
				transaction.Rollback();
				throw;
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error adding tool call {toolCall.ToolCallId} to message {messageId}", ex);
			throw;
		}
	}

	public async Task<bool> UpdateToolCallAsync(Guid messageId, string toolCallId,
		string? functionResult = null, string? functionError = null, bool? isCompleted = null,
		int? responseTimeMs = null, string? thoughtSignature = null,
		DateTime? executionStartedAt = null, DateTime? executionCompletedAt = null,
		string? executionSource = null, long? resultBytes = null,
		Guid? executionClaimId = null, bool requireUnstarted = false)
	{
		try
		{
			// Returns true without any query when none of result, error, completion flag, response
			// time or signature is supplied. Because of this check, the SET list built below is
			// never empty.
			if (functionResult == null && functionError == null && !isCompleted.HasValue &&
			    !responseTimeMs.HasValue && thoughtSignature == null)
			{
				return true;
			}

			// Build dynamic SQL to only update provided fields
			var setClauses = new List<string>();
			var parameters = new List<SqlParameter>();

			if (functionResult != null)
			{
				setClauses.Add("FunctionResult = @FunctionResult");
				// Size -1 sends the value as nvarchar(max).
				parameters.Add(new SqlParameter("@FunctionResult", SqlDbType.NVarChar, -1) { Value = functionResult });
			}

			if (functionError != null)
			{
				setClauses.Add("FunctionError = @FunctionError");
				parameters.Add(new SqlParameter("@FunctionError", SqlDbType.NVarChar, -1) { Value = functionError });
			}

			if (isCompleted.HasValue)
			{
				setClauses.Add("IsCompleted = @IsCompleted");
			parameters.Add(new SqlParameter("@IsCompleted", isCompleted.Value));
		}

			if (responseTimeMs.HasValue)
			{
				setClauses.Add("ResponseTimeMs = @ResponseTimeMs");
				parameters.Add(new SqlParameter("@ResponseTimeMs", responseTimeMs.Value));
			}

			// Execution fields are written only when non-null.
			var executionCandidates = new Dictionary<string, object?>
			{
				["ExecutionStartedAt"] = executionStartedAt,
				["ExecutionCompletedAt"] = executionCompletedAt,
				["ExecutionSource"] = executionSource,
				["ResultBytes"] = resultBytes
			};
			foreach (var candidate in executionCandidates.Where(candidate => candidate.Value != null))
			{
				// ExecutionStartedAt and ExecutionSource use COALESCE, so an existing value wins.
				// For example, a stored start time T1 stays T1 when T2 is passed; the other two
				// fields overwrite.
				var onlyIfUnset = candidate.Key is "ExecutionStartedAt" or "ExecutionSource";
				setClauses.Add(onlyIfUnset ? $"{candidate.Key}=COALESCE({candidate.Key}, @{candidate.Key})"
						: $"{candidate.Key}=@{candidate.Key}");
				// The null-forgiving operator is sound here because the Where filter dropped null
				// values.
				parameters.Add(new SqlParameter($"@{candidate.Key}", candidate.Value!));
			}

			var predicate = string.Empty;
			// With a claim id, only the row holding that claim is updated.
			if (executionClaimId.HasValue)
			{
				predicate += " AND ExecutionClaimId = @ExecutionClaimId";
				parameters.Add(new SqlParameter("@ExecutionClaimId", executionClaimId.Value));
			}

			// requireUnstarted updates only a row that has neither a start time nor a claim. Both
			// guards can be combined.
			if (requireUnstarted)
			{
				predicate += " AND ExecutionStartedAt IS NULL AND ExecutionClaimId IS NULL";
			}

			if (thoughtSignature != null)
			{
				setClauses.Add("ThoughtSignature = @ThoughtSignature");
				parameters.Add(new SqlParameter("@ThoughtSignature", SqlDbType.NVarChar, -1)
				{
					Value = thoughtSignature
				});
			}

			var sql = $"""
			               UPDATE [Ixrovik.Agents.ToolCalls]
			               SET {string.Join(", ", setClauses)}
			               WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId{predicate}
			           """;

			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@MessageId", messageId);
			command.Parameters.AddWithValue("@ToolCallId", toolCallId);
			command.Parameters.AddRange(parameters.ToArray());

			var rowsAffected = await command.ExecuteNonQueryAsync();
			// No matching row, including a row that a guard excluded, returns false. A warning is
			// logged only when a completion change was requested.
			if (isCompleted.HasValue && rowsAffected <= 0)
			{
				var resultLength = functionResult?.Length ?? 0;
				_traceLog.Warn<AgentRepository>(
					$"Failed to update tool call completion for {toolCallId} on message {messageId}: no rows matched. Requested IsCompleted={isCompleted.Value}, HasResult={!string.IsNullOrEmpty(functionResult)}, ResultLength={resultLength}, HasError={!string.IsNullOrEmpty(functionError)}");
			}
			return rowsAffected > 0;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error updating tool call {toolCallId} for message {messageId}", ex);
			throw;
		}
	}

	public async Task<bool> TryTerminalizePendingToolCallAsync(
		Guid messageId,
		string? toolCallId,
		string? expectedFunctionName,
		string? expectedFunctionArguments,
		string functionError,
		DateTime completedAt,
		string executionSource)
	{
		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using var command = CreatePendingToolCallTerminalizationCommand(
				connection, messageId, toolCallId, expectedFunctionName,
				expectedFunctionArguments, functionError, completedAt, executionSource);

			var rowsAffected = await command.ExecuteNonQueryAsync();
			// True only when exactly one pending row matched and was completed.
			return rowsAffected == 1;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error conditionally terminalizing tool call {toolCallId} for message {messageId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Returns an undisposed command; the caller owns it and disposes it with its using
	/// declaration.
	/// </summary>
	private static SqlCommand CreatePendingToolCallTerminalizationCommand(
		SqlConnection connection,
		Guid messageId,
		string? toolCallId,
		string? expectedFunctionName,
		string? expectedFunctionArguments,
		string functionError,
		DateTime completedAt,
		string executionSource)
	{
		// Completes only a row that is still pending, setting start and completion to the same
		// time with zero response time and zero result bytes. The binary collation together with
		// the DATALENGTH check requires an exact match, since plain "=" ignores trailing spaces. A
		// NULL expected name makes DATALENGTH NULL, so no row matches; arguments match when both
		// are NULL or both are equal.
		const string sql = """
			UPDATE [Ixrovik.Agents.ToolCalls]
			SET FunctionError = @FunctionError,
				IsCompleted = 1,
				ResponseTimeMs = 0,
				ExecutionStartedAt = @CompletedAt,
				ExecutionCompletedAt = @CompletedAt,
				ExecutionSource = @ExecutionSource,
				ResultBytes = 0
			WHERE MessageId = @MessageId
				AND ToolCallId = @ToolCallId
				AND IsCompleted = 0
				AND DATALENGTH(FunctionName) = DATALENGTH(@ExpectedFunctionName)
				AND FunctionName COLLATE Latin1_General_100_BIN2 = @ExpectedFunctionName COLLATE Latin1_General_100_BIN2
				AND (
					(FunctionArguments IS NULL AND @ExpectedFunctionArguments IS NULL)
					OR (
						FunctionArguments IS NOT NULL
						AND @ExpectedFunctionArguments IS NOT NULL
						AND DATALENGTH(FunctionArguments) = DATALENGTH(@ExpectedFunctionArguments)
						AND FunctionArguments COLLATE Latin1_General_100_BIN2 = @ExpectedFunctionArguments COLLATE Latin1_General_100_BIN2
					)
				)
			""";

		var command = new SqlCommand(sql, connection);
		command.Parameters.Add(new SqlParameter("@MessageId", SqlDbType.UniqueIdentifier) { Value = messageId });
		command.Parameters.Add(new SqlParameter("@ToolCallId", SqlDbType.NVarChar, 255) { Value = toolCallId ?? (object)DBNull.Value });
		command.Parameters.Add(new SqlParameter("@ExpectedFunctionName", SqlDbType.NVarChar, 100)
		{
			Value = expectedFunctionName ?? (object)DBNull.Value
		});
		command.Parameters.Add(new SqlParameter("@ExpectedFunctionArguments", SqlDbType.NVarChar, -1)
		{
			Value = expectedFunctionArguments ?? (object)DBNull.Value
		});
		command.Parameters.Add(new SqlParameter("@FunctionError", SqlDbType.NVarChar, -1) { Value = functionError ?? (object)DBNull.Value });
		command.Parameters.Add(new SqlParameter("@CompletedAt", SqlDbType.DateTime2) { Value = completedAt });
		command.Parameters.Add(new SqlParameter("@ExecutionSource", SqlDbType.NVarChar, 32) { Value = executionSource ?? (object)DBNull.Value });
		return command;
	}

	public async Task<bool> SaveToolCallRichContentAsync(Guid messageId, string toolCallId, string contentJson)
	{
		// Empty ids or blank content return false without touching the database.
		if (messageId == Guid.Empty || string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(contentJson))
		{
			return false;
		}

		try
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			// If the rich content table is absent, the method returns false instead of failing.
			if (!await ToolCallRichContentTableExistsAsync(connection))
			{
				return false;
			}

			// Upserts on the key (MessageId, ToolCallId). An update changes only ContentJson and
			// UpdatedDate and keeps CreatedDate; @Id is used only when a new row is inserted.
			const string sql = """
				MERGE [Ixrovik.Agents.ToolCallRichContent] AS target
				USING (SELECT @MessageId AS MessageId, @ToolCallId AS ToolCallId) AS source
				ON target.MessageId = source.MessageId AND target.ToolCallId = source.ToolCallId
				WHEN MATCHED THEN
					UPDATE SET ContentJson = @ContentJson, UpdatedDate = SYSUTCDATETIME()
				WHEN NOT MATCHED THEN
					INSERT (Id, MessageId, ToolCallId, ContentJson, CreatedDate, UpdatedDate)
					VALUES (@Id, @MessageId, @ToolCallId, @ContentJson, SYSUTCDATETIME(), SYSUTCDATETIME());
				""";

			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@Id", Guid.NewGuid());
			command.Parameters.AddWithValue("@MessageId", messageId);
			command.Parameters.AddWithValue("@ToolCallId", toolCallId);
			command.Parameters.Add(new SqlParameter("@ContentJson", SqlDbType.NVarChar, -1) { Value = contentJson });
			var rowsAffected = await command.ExecuteNonQueryAsync();
			return rowsAffected > 0;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>(
				$"Error saving rich tool content for {toolCallId} on message {messageId}", ex);
			throw;
		}
	}
}
