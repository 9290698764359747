/*
 * Stores auto-review request records, reads per-agent diagnostics for tool calls, auto-reviews and
 * review requests, settles or releases tool call execution state, and creates agents and reads
 * them back. Every database method opens its own SqlConnection from the connection string held by
 * the constructor, so no connection or transaction is shared between calls. The constructor must
 * receive a connection string, trace log and functions factory, while the cluster runtime and user
 * context are optional and only change how CreateAgentAsync fills in missing agent fields. Tool
 * call rows are reached through their message, whose AgentId scopes most queries to one agent.
 */
using System.Data.SqlClient;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Functions;
using Ixrovik.Cluster;
using Ixrovik.Models;
using Ixrovik.Users;

namespace Ixrovik.Agents;

public partial class AgentRepository : IAgentRepository
{
	/// <summary>
	/// Writes all records inside one transaction, one INSERT per record, so the batch lands
	/// together or not at all: if any insert throws, Commit is never reached and disposing the
	/// uncommitted transaction rolls it back.
	/// </summary>
	public async Task InsertAutoReviewRequestsAsync(IReadOnlyList<AutoReviewRequestRecord> records)
	{
		// A null or empty list returns at once without opening a connection.
		if (records == null || records.Count == 0)
		{
			return;
		}

		await using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		// Each command below is handed this transaction; SqlClient rejects a command on a
		// connection with a pending transaction unless the command carries that transaction.
		await using var transaction = connection.BeginTransaction();
		foreach (var record in records)
		{
			await using var command = new SqlCommand("""
				INSERT INTO [Ixrovik.Agents.AutoReviewRequests]
					(RequestId, AgentId, MessageId, BatchId, RunId, Generation, Attempt, ModelName, PromptVersion,
					 SystemPrompt, UserPrompt, Response, Error, InputTokens, OutputTokens, Cost, DurationMs)
				VALUES
					(@RequestId, @AgentId, @MessageId, @BatchId, @RunId, @Generation, @Attempt, @ModelName, @PromptVersion,
					 @SystemPrompt, @UserPrompt, @Response, @Error, @InputTokens, @OutputTokens, @Cost, @DurationMs)
				""", connection, transaction);
			command.Parameters.AddWithValue("@RequestId", record.RequestId);
			command.Parameters.AddWithValue("@AgentId", record.AgentId);
			// Nullable values are boxed to object so that ?? can swap in DBNull.Value; a parameter
			// whose value is plain null is treated as not supplied and the INSERT would fail.
			command.Parameters.AddWithValue("@MessageId", (object)record.MessageId ?? DBNull.Value);
			// BatchId and PromptVersion fall back to an empty string, while ModelName and Error
			// below fall back to NULL, so these columns differ in how a missing value is stored.
			command.Parameters.AddWithValue("@BatchId", Clip(record.BatchId, 64) ?? string.Empty);
			command.Parameters.AddWithValue("@RunId", (object)record.RunId ?? DBNull.Value);
			command.Parameters.AddWithValue("@Generation", record.Generation);
			command.Parameters.AddWithValue("@Attempt", record.Attempt);
			command.Parameters.AddWithValue("@ModelName", Clip(record.ModelName, 256) ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@PromptVersion", Clip(record.PromptVersion, 32) ?? string.Empty);
			// Size -1 binds the prompts as nvarchar(max) instead of letting the length be
			// inferred; both prompts store an empty string for null, whereas Response stores NULL.
			command.Parameters.Add(new SqlParameter("@SystemPrompt", System.Data.SqlDbType.NVarChar, -1) { Value = record.SystemPrompt ?? string.Empty });
			command.Parameters.Add(new SqlParameter("@UserPrompt", System.Data.SqlDbType.NVarChar, -1) { Value = record.UserPrompt ?? string.Empty });
			command.Parameters.Add(new SqlParameter("@Response", System.Data.SqlDbType.NVarChar, -1) { Value = (object)record.Response ?? DBNull.Value });
			command.Parameters.AddWithValue("@Error", Clip(record.Error, 1000) ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@InputTokens", (object)record.InputTokens ?? DBNull.Value);
			command.Parameters.AddWithValue("@OutputTokens", (object)record.OutputTokens ?? DBNull.Value);
			// Cost is bound explicitly as decimal(18,6) rather than leaving precision and scale to
			// inference.
			command.Parameters.Add(new SqlParameter("@Cost", System.Data.SqlDbType.Decimal) { Value = (object)record.Cost ?? DBNull.Value, Precision = 18, Scale = 6 });
			command.Parameters.AddWithValue("@DurationMs", (object)record.DurationMs ?? DBNull.Value);
			await command.ExecuteNonQueryAsync();
		}
		// Reached only after every INSERT has succeeded.
		transaction.Commit();
	}

	/// <summary>
	/// Runs three reads on one connection, each fetching the newest N rows by a descending sort,
	/// then reverses each list so callers get oldest-first order; for example, with toolCallLimit 2
	/// and calls in messages 4, 6 and 9, the query returns 9 then 6 and the result reads 6 then 9.
	/// </summary>
	public async Task<AgentToolCallDiagnosticsResponse> GetToolCallDiagnosticsAsync(Guid agentId, int toolCallLimit, int reviewLimit, int reviewRequestLimit, int maxTextChars)
	{
		var diagnostics = new AgentToolCallDiagnosticsResponse();
		await using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();

		// LEFT cuts each text column to maxTextChars while LEN reports its full length, so a
		// 5000-character result with maxTextChars 1000 comes back as 1000 characters with
		// ResultLength 5000, letting the caller see the cut; LEN ignores trailing spaces.
		await using (var command = new SqlCommand("""
			SELECT TOP (@Limit)
				tc.MessageId, m.MessageIndex, tc.ToolCallId, tc.CallOrdinal, tc.FunctionName,
				LEFT(tc.FunctionArguments, @MaxChars) AS FunctionArguments, LEN(tc.FunctionArguments) AS ArgumentsLength,
				LEFT(tc.FunctionResult, @MaxChars) AS FunctionResult, LEN(tc.FunctionResult) AS ResultLength,
				LEFT(tc.FunctionError, @MaxChars) AS FunctionError, LEN(tc.FunctionError) AS ErrorLength,
				tc.IsCompleted, tc.IsPruned, tc.ResponseTimeMs, tc.CreatedDate,
				tc.ExecutionStartedAt, tc.ExecutionCompletedAt, tc.ExecutionSource,
				tc.ApprovalBy, tc.ApprovalAt, tc.ApprovalSource, tc.FrozenApprovalRequirement,
				tc.ApprovalBatchId, tc.ApprovalGeneration, tc.AutoReviewId
			FROM [Ixrovik.Agents.ToolCalls] tc
			INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
			WHERE m.AgentId = @AgentId
			ORDER BY m.MessageIndex DESC, tc.CallOrdinal DESC, tc.CreatedDate DESC
			""", connection))
		{
			command.Parameters.AddWithValue("@AgentId", agentId);
			command.Parameters.AddWithValue("@Limit", toolCallLimit);
			command.Parameters.AddWithValue("@MaxChars", maxTextChars);
			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				// The "as" casts turn DBNull into null, but the direct casts on MessageId,
				// MessageIndex, IsCompleted and CreatedDate throw if those columns are NULL; a
				// NULL IsPruned becomes false.
				diagnostics.ToolCalls.Add(new AgentToolCallDiagnosticsEntry
				{
					MessageId = (Guid)reader["MessageId"],
					MessageIndex = Convert.ToInt32(reader["MessageIndex"]),
					ToolCallId = reader["ToolCallId"] as string,
					CallOrdinal = reader["CallOrdinal"] as int?,
					FunctionName = reader["FunctionName"] as string,
					FunctionArguments = reader["FunctionArguments"] as string,
					ArgumentsLength = LongOrNull(reader["ArgumentsLength"]),
					FunctionResult = reader["FunctionResult"] as string,
					ResultLength = LongOrNull(reader["ResultLength"]),
					FunctionError = reader["FunctionError"] as string,
					ErrorLength = LongOrNull(reader["ErrorLength"]),
					IsCompleted = (bool)reader["IsCompleted"],
					IsPruned = reader["IsPruned"] as bool? ?? false,
					ResponseTimeMs = reader["ResponseTimeMs"] as int?,
					CreatedDate = (DateTime)reader["CreatedDate"],
					ExecutionStartedAt = reader["ExecutionStartedAt"] as DateTime?,
					ExecutionCompletedAt = reader["ExecutionCompletedAt"] as DateTime?,
					ExecutionSource = reader["ExecutionSource"] as string,
					ApprovalBy = reader["ApprovalBy"] as string,
					ApprovalAt = reader["ApprovalAt"] as DateTime?,
					ApprovalSource = reader["ApprovalSource"] as string,
					FrozenApprovalRequirement = reader["FrozenApprovalRequirement"] as string,
					ApprovalBatchId = reader["ApprovalBatchId"] as string,
					ApprovalGeneration = reader["ApprovalGeneration"] as long?,
					AutoReviewId = reader["AutoReviewId"] as Guid?
				});
			}
		}

		// ReviewId breaks ties between reviews created at the same instant so the TOP cut is
		// deterministic.
		await using (var command = new SqlCommand("""
			SELECT TOP (@Limit)
				ReviewId, MessageId, ToolCallId, BatchId, Generation, State, Decision, RecommendedOutcome,
				RiskLevel, UserAuthorization, ReasonCode, Rationale, Failure, PromptVersion, PolicyVersion,
				ModelName, BatchInputTokens, BatchOutputTokens, BatchCost, DurationMs, CreatedAtUtc
			FROM [Ixrovik.Agents.AutoReviews]
			WHERE AgentId = @AgentId
			ORDER BY CreatedAtUtc DESC, ReviewId DESC
			""", connection))
		{
			command.Parameters.AddWithValue("@AgentId", agentId);
			command.Parameters.AddWithValue("@Limit", reviewLimit);
			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				diagnostics.Reviews.Add(new AgentAutoReviewDiagnosticsEntry
				{
					ReviewId = (Guid)reader["ReviewId"],
					MessageId = reader["MessageId"] as Guid?,
					ToolCallId = reader["ToolCallId"] as string,
					BatchId = reader["BatchId"] as string,
					Generation = (long)reader["Generation"],
					State = reader["State"] as string,
					Decision = reader["Decision"] as string,
					RecommendedOutcome = reader["RecommendedOutcome"] as string,
					RiskLevel = reader["RiskLevel"] as string,
					UserAuthorization = reader["UserAuthorization"] as string,
					ReasonCode = reader["ReasonCode"] as string,
					Rationale = reader["Rationale"] as string,
					Failure = reader["Failure"] as string,
					PromptVersion = reader["PromptVersion"] as string,
					PolicyVersion = reader["PolicyVersion"] as string,
					ModelName = reader["ModelName"] as string,
					BatchInputTokens = reader["BatchInputTokens"] as int?,
					BatchOutputTokens = reader["BatchOutputTokens"] as int?,
					BatchCost = reader["BatchCost"] as decimal?,
					DurationMs = reader["DurationMs"] as int?,
					CreatedAtUtc = (DateTime)reader["CreatedAtUtc"]
				});
			}
		}

		// Unlike tool call text, prompts and responses here are returned in full, not cut to
		// maxTextChars.
		await using (var command = new SqlCommand("""
			SELECT TOP (@Limit)
				RequestId, MessageId, BatchId, RunId, Generation, Attempt, ModelName, PromptVersion,
				SystemPrompt, UserPrompt, Response, Error, InputTokens, OutputTokens, Cost, DurationMs, CreatedAtUtc
			FROM [Ixrovik.Agents.AutoReviewRequests]
			WHERE AgentId = @AgentId
			ORDER BY CreatedAtUtc DESC, RequestId DESC
			""", connection))
		{
			command.Parameters.AddWithValue("@AgentId", agentId);
			command.Parameters.AddWithValue("@Limit", reviewRequestLimit);
			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				diagnostics.ReviewRequests.Add(new AgentAutoReviewRequestDiagnosticsEntry
				{
					RequestId = (Guid)reader["RequestId"],
					MessageId = reader["MessageId"] as Guid?,
					BatchId = reader["BatchId"] as string,
					RunId = reader["RunId"] as Guid?,
					Generation = (long)reader["Generation"],
					Attempt = (int)reader["Attempt"],
					ModelName = reader["ModelName"] as string,
					PromptVersion = reader["PromptVersion"] as string,
					SystemPrompt = reader["SystemPrompt"] as string,
					UserPrompt = reader["UserPrompt"] as string,
					Response = reader["Response"] as string,
					Error = reader["Error"] as string,
					InputTokens = reader["InputTokens"] as int?,
					OutputTokens = reader["OutputTokens"] as int?,
					Cost = reader["Cost"] as decimal?,
					DurationMs = reader["DurationMs"] as int?,
					CreatedAtUtc = (DateTime)reader["CreatedAtUtc"]
				});
			}
		}

		// Turns each newest-first page into oldest-first order without changing which rows were
		// chosen.
		diagnostics.ToolCalls.Reverse();
		diagnostics.Reviews.Reverse();
		diagnostics.ReviewRequests.Reverse();
		return diagnostics;
	}

	/// <summary>
	/// Maps both null and DBNull to null and converts any other numeric value to long.
	/// </summary>
	private static long? LongOrNull(object value)
	{
		return value == null || value == DBNull.Value ? null : Convert.ToInt64(value);
	}

	/// <summary>
	/// Marks matching calls completed with an error text that embeds the start time in ISO 8601
	/// form (CONVERT style 126), and uses OUTPUT to return the ToolCallIds it closed; the list is
	/// empty when nothing matched.
	/// </summary>
	public async Task<IReadOnlyList<string>> CompleteUnknownOutcomesAsync(Guid agentId)
	{
		var closed = new List<string>();
		await using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		// Only calls that have demonstrably begun (persistent claim + start time) and not completed
		// are closed. Never-started calls are left alone.
		await using var command = new SqlCommand("""
			UPDATE tc
			SET FunctionError = N'Execution outcome unknown: this call started at '
						+ CONVERT(nvarchar(30), tc.ExecutionStartedAt, 126)
						+ N' UTC, but its run ended before it reported a result. It was not run again. Check whether its effect happened before calling it again.',
				IsCompleted = 1
			OUTPUT inserted.ToolCallId
			FROM [Ixrovik.Agents.ToolCalls] tc
			INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
			WHERE m.AgentId = @AgentId
			  AND tc.IsCompleted = 0
			  AND tc.ExecutionStartedAt IS NOT NULL
			  AND tc.ExecutionClaimId IS NOT NULL
			""", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		await using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			// GetString throws if a closed row has a NULL ToolCallId.
			closed.Add(reader.GetString(0));
		}
		return closed;
	}

	/// <summary>
	/// Undoes a claim only while the caller still holds it: the row must carry the same claim id
	/// and still be incomplete. Start time, source and auto-approval run are cleared, and an
	/// automatic approval is dropped while a human approval is kept. Returns true only when exactly
	/// one row changed; false means the claim was lost, the call finished, or more than one row
	/// matched.
	/// </summary>
	public async Task<bool> ReleaseExecutionClaimAsync(Guid messageId, string toolCallId, Guid claimId)
	{
		await using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		await using var command = new SqlCommand("""
			UPDATE [Ixrovik.Agents.ToolCalls]
			SET ExecutionClaimId = NULL,
				ExecutionStartedAt = NULL,
				ExecutionSource = NULL,
				ApprovalSource = CASE WHEN ApprovalSource = N'auto' THEN NULL ELSE ApprovalSource END,
				AutoApprovalRunId = NULL
			WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
			  AND ExecutionClaimId = @ClaimId AND IsCompleted = 0
			""", connection);
		command.Parameters.AddWithValue("@MessageId", messageId);
		command.Parameters.AddWithValue("@ToolCallId", toolCallId);
		command.Parameters.AddWithValue("@ClaimId", claimId);
		return await command.ExecuteNonQueryAsync() == 1;
	}

	/// <summary>
	/// Clears the approval of one approved call that has neither started nor been claimed, so that
	/// a human must approve it again. The CTE count check makes the update all-or-nothing: if the
	/// filter matches zero or several rows, nothing changes. BindingVersion is bumped, with NULL
	/// counted as 0, so a NULL version becomes 1.
	/// </summary>
	public async Task<bool> ReturnApprovalToHumanAsync(Guid agentId, Guid messageId, string toolCallId)
	{
		await using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		await using var command = new SqlCommand("""
			;WITH TargetToolCall AS
			(
				SELECT tc.Id
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND tc.MessageId = @MessageId
				  AND tc.ToolCallId = @ToolCallId
				  AND tc.IsCompleted = 0 AND tc.ApprovalBy IS NOT NULL AND tc.ExecutionStartedAt IS NULL AND tc.ExecutionClaimId IS NULL
			)
			UPDATE tc
			SET ApprovalBy = NULL, ApprovalAt = NULL, ApprovalSource = NULL, BindingVersion = ISNULL(tc.BindingVersion, 0) + 1
			FROM [Ixrovik.Agents.ToolCalls] tc
			INNER JOIN TargetToolCall target ON target.Id = tc.Id
			WHERE (SELECT COUNT(*) FROM TargetToolCall) = 1
			""", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@MessageId", messageId);
		command.Parameters.AddWithValue("@ToolCallId", toolCallId);
		// Given the single-row guard above, true means exactly one approval was reset.
		return await command.ExecuteNonQueryAsync() > 0;
	}

	/// <summary>
	/// Null for either optional dependency turns off instance assignment and owner stamping in
	/// CreateAgentAsync.
	/// </summary>
	public AgentRepository(string connectionString, ITraceLog traceLog, IAgentFunctionsFactory agentFunctionsFactory, ClusterRuntime clusterRuntime = null, IUserContext userContext = null)
	{
		_connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
		_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
		_agentFunctionsFactory = agentFunctionsFactory ?? throw new ArgumentNullException(nameof(agentFunctionsFactory));
		_clusterRuntime = clusterRuntime;
		_userContext = userContext;
	}

	// **************************** AGENT CONVERSATIONS ***************************************

	public async Task<Agent> CreateAgentAsync(Agent agentChat)
	{
		try
		{
			// Missing values are filled in on the caller's object, which is both mutated and
			// returned.
			if (agentChat.Id == Guid.Empty)
			{
				agentChat.Id = Guid.NewGuid();
			}

			if (agentChat.CreatedDate == default)
			{
				agentChat.CreatedDate = DateTime.UtcNow;
			}

			if (agentChat.UpdatedDate == default)
			{
				agentChat.UpdatedDate = DateTime.UtcNow;
			}

			// An agent without an instance gets this node's InstanceId only when the cluster
			// options are present and configured.
			if (string.IsNullOrWhiteSpace(agentChat.InstanceId) &&
				(_clusterRuntime?.Options?.IsConfigured ?? false))
			{
				agentChat.InstanceId = _clusterRuntime.Options.InstanceId;
				agentChat.InstanceAssignedUtc = DateTime.UtcNow;
			}

			// The owner is stamped only when an authenticated user's UserName matches the agent's
			// UserId ignoring case, so "Alice" and "alice" match.
			if (string.IsNullOrWhiteSpace(agentChat.OwnerSubjectId) &&
				(_userContext?.IsAuthenticated ?? false) &&
				string.Equals(_userContext.UserName, agentChat.UserId, StringComparison.OrdinalIgnoreCase))
			{
				agentChat.OwnerSubjectId = _userContext.SubjectId;
			}

			await using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			await using var command = new SqlCommand(@"
	INSERT INTO [Ixrovik.Agents] 
	(Id, Name, Description, SessionId, UserId, OwnerSubjectId, UserDisplayName,
	 ProfileId, ProfileName, OriginalProfileId, Model, Mode, ReasoningEffort, Status, CreatedDate, UpdatedDate,
	 CostLimit, AgentContext, ParentAgentId, StatusMessage, ProjectId, TaskId, VisibilityMode, InstanceId, InstanceAssignedUtc)
	VALUES 
	(@Id, @Name, @Description, @SessionId, @UserId, @OwnerSubjectId, @UserDisplayName,
	 @ProfileId, @ProfileName, @OriginalProfileId, @Model, @Mode, @ReasoningEffort, @Status, @CreatedDate, @UpdatedDate,
	 @CostLimit, @AgentContext, @ParentAgentId, @StatusMessage, @ProjectId, @TaskId, @VisibilityMode, @InstanceId, @InstanceAssignedUtc)",
				connection);

			// The helper must supply every parameter named in the INSERT, or the command fails.
			AddAgentParameters(command, agentChat);

			await command.ExecuteNonQueryAsync();
		}
		catch (Exception ex)
		{
			// Logs and rethrows; the defaults already written onto agentChat stay there.
			_traceLog.Error<AgentRepository>("Error creating agent chat", ex);
			throw;
		}

		return agentChat;
	}

	/// <summary>
	/// Reads with NOLOCK, so uncommitted data may be seen. NextRunAt is the earliest ScheduledFor
	/// among queue entries with Status 0 aimed at this agent, or NULL if none exist. Returns null
	/// when no agent row matches.
	/// </summary>
	public async Task<Agent> GetAgentAsync(Guid agentId, bool includeMessages = false, bool includeAssignedSkillIds = false)
	{
		try
		{
			Agent agentChat = null;

			await using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			await using var command = new SqlCommand(@"
	SELECT *,
	       (SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
	FROM [Ixrovik.Agents] WITH (NOLOCK)
	WHERE Id = @Id",
				connection);
			command.Parameters.AddWithValue("@Id", agentId);

			await using (var reader = await command.ExecuteReaderAsync())
			{
				if (await reader.ReadAsync())
				{
					agentChat = MapAgentFromReader(reader);
				}
			}

			if (agentChat is null)
			{
				return null;
			}

			// Skill ids and loaded tool names load when either flag is set, messages only with
			// includeMessages, fetched with arguments 10000 and 0.
			if (includeMessages || includeAssignedSkillIds)
			{
				agentChat.AssignedSkillIds = await GetAssignedSkillIdsAsync(agentChat.Id);
				agentChat.LoadedToolNames = await GetLoadedToolNamesAsync(agentChat.Id);
			}

			if (includeMessages)
			{
				agentChat.Messages = await GetChatMessagesAsync(agentId, 10000, 0);
			}

			return agentChat;
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error getting agent chat {agentId}", ex);
			throw;
		}
	}

	public async Task<Dictionary<Guid, AgentChatStatus>> GetAgentStatusesAsync(IEnumerable<Guid> agentIds)
	{
		// An empty id set short-circuits without touching the database.
		var ids = Services.SqlGuidList.Normalize(agentIds);
		var result = new Dictionary<Guid, AgentChatStatus>();
		if (ids.Count == 0)
		{
			return result;
		}
		try
		{
			await using var connection = new SqlConnection(_connectionString);
			await using var command = new SqlCommand(@"
	SELECT a.[Id], a.[Status]
	FROM [Ixrovik.Agents] a WITH (NOLOCK)
	INNER JOIN @AgentIds ids ON a.[Id] = ids.[Value]",
				connection);
			// Passes all ids as one table-valued parameter of type [dbo].[Ixrovik.GuidList], so
			// one query covers the whole set.
			command.Parameters.Add(new SqlParameter("@AgentIds", System.Data.SqlDbType.Structured)
			{
				TypeName = "[dbo].[Ixrovik.GuidList]",
				Value = Services.SqlGuidList.ToTable(ids)
			});

			await connection.OpenAsync();
			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				// Rows whose Status is NULL or does not parse to AgentChatStatus are skipped, so
				// those ids are simply absent from the result.
				if (!reader.IsDBNull(1) && Enum.TryParse<AgentChatStatus>(reader.GetString(1), out var status))
				{
					result[reader.GetGuid(0)] = status;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error getting statuses for {ids.Count} agent(s)", ex);
			throw;
		}

		return result;
	}
}
