/*
 * Keeps agent request accounting in SQL Server and pushes usage snapshots to subscribers. It also
 * stores an agent's reasoning effort, reconciles skill-granted tools and checks for an unanswered
 * user prompt. A request row is first admitted by EnsureRequestAsync. RecordAttemptAsync then
 * locks that row's AttemptsJson, lets RequestAccounting accept the attempt, adds its cost to the
 * agent, its ancestors and its project, and commits before publishing. The Revision column on each
 * request is bumped by status changes and attempt saves, and summed into the conversation
 * revision, so both snapshots change whenever the stored usage does. Recording before admission
 * throws, because the locked read finds no row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Agents;

public partial class AgentRepository : IAgentRepository
{
	/// <summary>
	/// Updates the AgentChat reasoningEffort.
	/// </summary>
	/// <param name="agentId">The agent ID.</param>
	/// <param name="reasoningEffort">The new reasoningEffort value.</param>
	/// <returns>True if the update was successful, false otherwise.</returns>
	public async Task<bool> UpdateAgentReasoningEffortAsync(Guid agentId, string reasoningEffort)
	{
		// Failures are logged and rethrown, so a false result only means no agent row matched the
		// Id.
		try
		{
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				string query = @"
					UPDATE [Ixrovik.Agents]
					SET ReasoningEffort = @ReasoningEffort, UpdatedDate = @UpdatedDate
					WHERE Id = @Id";

				using (SqlCommand command = new SqlCommand(query, connection))
				{
					command.Parameters.AddWithValue("@Id", agentId);
					// A null reasoningEffort writes NULL and clears the stored value.
					command.Parameters.AddWithValue("@ReasoningEffort", reasoningEffort ?? (object)DBNull.Value);
					command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

					int rowsAffected = await command.ExecuteNonQueryAsync();
					return rowsAffected > 0;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error updating agent chat reasoningEffort {agentId}", ex);
			throw;
		}
	}

	/// <summary>
	/// Admits a request idempotently and returns its id, generating one when requestId is null. The
	/// UPDLOCK,HOLDLOCK on the existence check keeps two concurrent calls with the same id from
	/// both inserting. A call with an existing id changes nothing in that row. If the id already
	/// belongs to another agent, THROW 50001 surfaces as a SqlException.
	/// </summary>
	public async Task<Guid> EnsureRequestAsync(Guid agentId, Guid? requestId, string origin, Guid? parentRequestId = null, DateTime? createdAt = null)
	{
		var id = requestId ?? Guid.NewGuid();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"INSERT INTO [Ixrovik.Agents.Requests]
                (RequestId, AgentId, Origin, Status, ParentRequestId, CreatedAt)
                SELECT @id, @agent, @origin, 'queued', @parent, @created
                WHERE NOT EXISTS (SELECT 1 FROM [Ixrovik.Agents.Requests] WITH (UPDLOCK,HOLDLOCK) WHERE RequestId=@id);
                IF NOT EXISTS (SELECT 1 FROM [Ixrovik.Agents.Requests] WHERE RequestId=@id AND AgentId=@agent)
                    THROW 50001, 'Request belongs to a different agent', 1;", connection);
		command.Parameters.AddWithValue("@id", id);
		command.Parameters.AddWithValue("@agent", agentId);
		// Origin defaults to "user" and the creation time to the current UTC time.
		command.Parameters.AddWithValue("@origin", origin ?? "user");
		command.Parameters.AddWithValue("@created", createdAt ?? DateTime.UtcNow);
		command.Parameters.AddWithValue("@parent", (object)parentRequestId ?? DBNull.Value);
		await connection.OpenAsync(); await command.ExecuteNonQueryAsync(); return id;
	}

	/// <summary>
	/// With requestId null, this picks the agent's most relevant request. Non-queued rows sort
	/// before queued ones, then the most recently updated comes first, with RequestId as a stable
	/// tie-break. So a running request beats a queued one even if the queued one was updated later.
	/// Tool figures cover the tool calls on messages carrying this RequestId; only calls with
	/// ExecutionStartedAt count as executions.
	/// </summary>
	public async Task<RequestUsageSnapshot> GetRequestUsageAsync(Guid agentId, Guid? requestId = null)
	{
		using var connection = new SqlConnection(_connectionString);
		// ResponseTimeMs is cast to bigint before summing, so the SUM is computed as bigint and
		// read back as long, and COALESCE turns an empty set into 0.
		using var command = new SqlCommand(@"SELECT TOP(1) r.*,
                (SELECT COUNT(*) FROM [Ixrovik.Agents.ToolCalls] t JOIN [Ixrovik.Agents.Messages] m ON m.Id=t.MessageId WHERE m.RequestId=r.RequestId AND t.ExecutionStartedAt IS NOT NULL) ToolExecutions,
                (SELECT COALESCE(SUM(CAST(t.ResponseTimeMs AS bigint)),0) FROM [Ixrovik.Agents.ToolCalls] t JOIN [Ixrovik.Agents.Messages] m ON m.Id=t.MessageId WHERE m.RequestId=r.RequestId) ToolDurationMs,
                (SELECT COALESCE(SUM(t.ResultBytes),0) FROM [Ixrovik.Agents.ToolCalls] t JOIN [Ixrovik.Agents.Messages] m ON m.Id=t.MessageId WHERE m.RequestId=r.RequestId) ToolResultBytes
                FROM [Ixrovik.Agents.Requests] r
                WHERE AgentId=@agent AND (@id IS NULL OR RequestId=@id) ORDER BY CASE WHEN Status='queued' THEN 1 ELSE 0 END, UpdatedAt DESC, RequestId", connection);
		command.Parameters.AddWithValue("@agent", agentId);
		command.Parameters.AddWithValue("@id", (object)requestId ?? DBNull.Value);
		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		// No matching request yields null rather than an empty snapshot.
		if (!await reader.ReadAsync()) return null;
		return new RequestUsageSnapshot
		{
			AgentId = agentId, RequestId = (Guid)reader["RequestId"], Revision = (long)reader["Revision"],
			ToolExecutions = (int)reader["ToolExecutions"], ToolDurationMs = (long)reader["ToolDurationMs"],
			ToolResultBytes = (long)reader["ToolResultBytes"], Origin = (string)reader["Origin"], Status = (string)reader["Status"],
			CreatedAt = (DateTime)reader["CreatedAt"], CompletedAt = reader["CompletedAt"] as DateTime?,
			Attempts = JsonConvert.DeserializeObject<List<AgentAttempt>>((string)reader["AttemptsJson"]) ?? new()
		};
	}

	/// <summary>
	/// Revision adds the agent's MessageCount to the sum of all its request revisions. It therefore
	/// moves whenever a message is added or any request is updated. Historical is set when any
	/// assistant message has no RequestId; such messages can't be attributed to a request. Returns
	/// null when the agent row is missing.
	/// </summary>
	public async Task<ConversationUsageSnapshot> GetConversationUsageAsync(Guid agentId)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"DECLARE @requestRevisions bigint =
                    COALESCE((SELECT SUM(Revision) FROM [Ixrovik.Agents.Requests] WHERE AgentId=@agent),0);
                DECLARE @historical int = CASE WHEN EXISTS(SELECT 1 FROM [Ixrovik.Agents.Messages]
                    WHERE AgentId=@agent AND Role='assistant' AND RequestId IS NULL) THEN 1 ELSE 0 END;
                SELECT a.TotalCost, a.DescendantCost, a.TotalTokensUsed, a.MessageCount + @requestRevisions Revision, @historical Historical
                FROM [Ixrovik.Agents] a WHERE a.Id=@agent", connection);
		command.Parameters.AddWithValue("@agent", agentId);
		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		if (!await reader.ReadAsync()) return null;
		return new ConversationUsageSnapshot { AgentId = agentId, TotalCost = (decimal)reader["TotalCost"],
			DescendantCost = (decimal)reader["DescendantCost"], TotalTokens = (int)reader["TotalTokensUsed"],
			Revision = (long)reader["Revision"], HistoricalAttributionUnavailable = (int)reader["Historical"] == 1 };
	}
	
	/// <summary>
	/// Runs only after data is committed and is best effort. Any failure while loading the agent or
	/// either snapshot, or while sending, is logged as a warning and never reaches the caller. The
	/// message goes to the agent's subscribers or owning user as "agent:usage", carrying the
	/// request snapshot and the conversation snapshot.
	/// </summary>
	private async Task PublishRequestUsageAsync(Guid agentId, Guid requestId)
	{
		try { var agent = await GetAgentAsync(agentId, false, false); // resolves owner
			var snapshot = await GetRequestUsageAsync(agentId, requestId);
			var console = await GetConversationUsageAsync(agentId);
			Websockets.SendMessageToUserOrAgentSubscribers(agentId, agent.UserId, "agent:usage", new { agentId, request = snapshot, console });
		} catch (Exception ex) { _traceLog.Warn<AgentRepository>("Usage committed; snapshot notification failed: " + ex.Message); }
	}

	/// <summary>
	/// A terminal status sets CompletedAt once; COALESCE keeps the first completion time across
	/// repeated terminal updates. A non-terminal status clears CompletedAt back to NULL. Revision
	/// rises on every call, even when the status is unchanged.
	/// </summary>
	public async Task SetRequestStatusAsync(Guid agentId, Guid requestId, string status, bool terminal)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"UPDATE [Ixrovik.Agents.Requests]
                SET Status=@status, UpdatedAt=SYSUTCDATETIME(), CompletedAt=CASE WHEN @terminal=1 THEN COALESCE(CompletedAt,SYSUTCDATETIME()) ELSE NULL END,
                    Revision=Revision+1 WHERE AgentId=@agent AND RequestId=@id", connection);
		command.Parameters.AddWithValue("@agent", agentId); command.Parameters.AddWithValue("@id", requestId);
		command.Parameters.AddWithValue("@status", status); command.Parameters.AddWithValue("@terminal", terminal);
		await connection.OpenAsync(); await command.ExecuteNonQueryAsync();
		// Publishes even if no row matched, since rows affected are not checked.
		await PublishRequestUsageAsync(agentId, requestId);
	}

	/// <summary>
	/// Reads the attempts under UPDLOCK,HOLDLOCK inside the caller's transaction. Concurrent
	/// writers for the same request then wait until that transaction ends, and the
	/// read-modify-write of the JSON list can't lose an update. Both a missing row and a NULL
	/// AttemptsJson make the scalar null and throw.
	/// </summary>
	private static async Task<List<AgentAttempt>> LockAttemptsAsync(Guid agentId, Guid requestId, SqlConnection connection, SqlTransaction transaction)
	{
		using var command = new SqlCommand(@"SELECT AttemptsJson FROM [Ixrovik.Agents.Requests] WITH (UPDLOCK,HOLDLOCK)
                WHERE AgentId=@agent AND RequestId=@id", connection, transaction);
		command.Parameters.AddWithValue("@agent", agentId); command.Parameters.AddWithValue("@id", requestId);
		var json = await command.ExecuteScalarAsync() as string ?? throw new InvalidOperationException("Request must be admitted before recording usage.");
		return JsonConvert.DeserializeObject<List<AgentAttempt>>(json) ?? new();
	}
	
	/// <summary>
	/// Writes the whole list back and bumps Revision. It filters by RequestId alone, relying on the
	/// caller having locked the row through LockAttemptsAsync.
	/// </summary>
	private static async Task SaveAttemptsAsync(Guid requestId, List<AgentAttempt> attempts, SqlConnection connection, SqlTransaction transaction)
	{
		using var command = new SqlCommand(@"UPDATE [Ixrovik.Agents.Requests] SET AttemptsJson=@json,
                Revision=Revision+1, UpdatedAt=SYSUTCDATETIME() WHERE RequestId=@id", connection, transaction);
		command.Parameters.AddWithValue("@id", requestId); command.Parameters.AddWithValue("@json", JsonConvert.SerializeObject(attempts));
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Lock, accept, increment totals, charge quota and save all share one transaction. Usage,
	/// ancestor costs, project cost and token quota therefore commit together or not at all. A
	/// rejected attempt returns false before Commit, so disposing the transaction rolls it back and
	/// releases the lock.
	/// </summary>
	public async Task<bool> RecordAttemptAsync(Guid agentId, Guid requestId, AgentAttempt attempt, string userId, QuotaService quotaService)
	{
		IReadOnlyList<DescendantCostChange> rollup = null;
		using var connection = new SqlConnection(_connectionString); await connection.OpenAsync();
		using var transaction = connection.BeginTransaction();
		var attempts = await LockAttemptsAsync(agentId, requestId, connection, transaction);
		// The list passed to Accept is the one saved below, so any change Accept makes to it is
		// what gets persisted.
		if (!RequestAccounting.Accept(attempts, attempt)) return false;
		if (attempt.Cost != null)
		{
			rollup = await IncrementAttemptTotalsAsync(agentId, attempt.Cost, connection, transaction);
			// Quota is charged only when a non-blank userId is given; otherwise only agent and
			// project totals change.
			if (!string.IsNullOrWhiteSpace(userId)) await quotaService.RecordAgentTokensAsync(userId, attempt.Cost.TotalTokens, connection, transaction);
		}
		await SaveAttemptsAsync(requestId, attempts, connection, transaction);
		transaction.Commit();
		// Billing degradation must not make Console usage miss a durable attempt; usage is primary.
		if (attempt.Cost != null && !string.IsNullOrWhiteSpace(userId))
		{
			try { await quotaService.RefreshUsageAsync(userId); }
			catch (Exception ex) { _traceLog.Warn<AgentRepository>("Usage committed; notification failed: " + ex.Message); }
		}
		// Publishing comes after Commit so subscribers read committed values. rollup stays null
		// when the attempt carried no cost.
		await PublishRequestUsageAsync(agentId, requestId); PublishDescendantCost(rollup);
		return true;
	}

	private static async Task<IReadOnlyList<DescendantCostChange>> IncrementAttemptTotalsAsync(Guid agentId, TokenCostBreakdown cost, SqlConnection connection, SqlTransaction transaction)
	{
		var distinct = new Dictionary<string, object> { ["TotalTokensUsed"] = cost.TotalTokens, ["TotalInputTokens"] = cost.InputTokens, ["TotalOutputTokens"] = cost.OutputTokens,
			["TotalCachedInputTokens"] = cost.CachedInputTokens, ["TotalCacheWriteTokens"] = cost.CacheWriteTokens, ["TotalInputTokenCost"] = cost.InputCost,
			["TotalOutputTokenCost"] = cost.OutputCost, ["TotalCachedInputTokenCost"] = cost.CachedInputCost, ["TotalCacheWriteTokenCost"] = cost.CacheWriteCost,
			["TotalCost"] = cost.TotalCost, ["TotalReasoningTokens"] = cost.ReasoningTokens, ["TotalMarkupCost"] = cost.MarkupCost,
			["TotalReportedCost"] = cost.ReportedCost, ["TotalInputAudioTokens"] = cost.InputAudioTokens, ["TotalOutputAudioTokens"] = cost.OutputAudioTokens,
			["TotalOutputImageTokens"] = cost.OutputImageTokens, ["TotalInputAudioCost"] = cost.InputAudioCost, ["TotalOutputAudioCost"] = cost.OutputAudioCost,
			["TotalOutputImageCost"] = cost.OutputImageCost };
		// The loop also stops on a missing ancestor (@@ROWCOUNT 0) or after @RollupMaxDepth steps,
		// which bounds it even if the parent chain loops. The final statement adds TotalCost to
		// the agent's project; an agent without a project matches no row.
		using var command = new SqlCommand("UPDATE [Ixrovik.Agents] SET " + string.Join(",", distinct.Keys.Select(k => k + "=" + k + "+@" + k)) + @" WHERE Id=@agent;
IF @RollupCost <> 0
BEGIN
	DECLARE @RollupAncestorId uniqueidentifier, @RollupNextId uniqueidentifier, @RollupNewCost decimal(18,6), @RollupDepth int = 0;
	SELECT @RollupAncestorId = ParentAgentId FROM [Ixrovik.Agents] WHERE Id = @RollupAgentId;
	WHILE @RollupAncestorId IS NOT NULL AND @RollupDepth < @RollupMaxDepth
	BEGIN
		SET @RollupNextId = NULL;
		UPDATE [Ixrovik.Agents]
		SET @RollupNewCost = DescendantCost = DescendantCost + @RollupCost,
			@RollupNextId = ParentAgentId
		WHERE Id = @RollupAncestorId;
		IF @@ROWCOUNT = 0 BREAK;
		SET @RollupAncestors = CONCAT(@RollupAncestors, @RollupAncestorId, ':', @RollupNewCost, ';');
		SET @RollupAncestorId = @RollupNextId;
		SET @RollupDepth = @RollupDepth + 1;
	END
END

                UPDATE p SET CostUsed=CostUsed+@TotalCost, UpdatedAt=SYSUTCDATETIME()
                FROM [Ixrovik.Tasks.Projects] p JOIN [Ixrovik.Agents] a ON a.ProjectId=p.ProjectId WHERE a.Id=@agent;", connection, transaction);
		command.Parameters.AddWithValue("@agent", agentId);
		foreach (var p in distinct) command.Parameters.AddWithValue("@" + p.Key, p.Value);
		// The @Rollup parameters used by the batch are not added by the loop above; this helper
		// receives the agent id and total cost for them.
		AddDescendantCostRollupParameters(command, agentId, cost.TotalCost);
		await command.ExecuteNonQueryAsync();
		// Read only after execution, because the batch builds the ancestor list while it runs.
		return ReadDescendantCostRollup(command);
	}
	/// <summary>
	/// Binds the request's attempts for this message's logical turn to the message id. It stores
	/// them as ProviderUsageJson and copies their summed tokens and costs onto the message, then
	/// saves the list so the binding persists. RequestId and LogicalTurnId must be set, since
	/// .Value throws on null. Agent totals are untouched here; they grow when each attempt is
	/// recorded.
	/// </summary>
	private static async Task AttachAttemptUsageAsync(AgentChatMessage message, SqlConnection connection, SqlTransaction transaction)
	{
		var attempts = await LockAttemptsAsync(message.AgentId, message.RequestId.Value, connection, transaction);
		var visible = RequestAccounting.Attach(attempts, message.LogicalTurnId.Value, message.Id);
		var total = RequestAccounting.Sum(visible);
		message.ProviderUsageJson = JsonConvert.SerializeObject(visible);
		message.InputTokens = total.InputTokens; message.OutputTokens = total.OutputTokens; message.CachedInputTokens = total.CachedInputTokens;
		message.CacheWriteTokens = total.CacheWriteTokens; message.ReasoningTokens = total.ReasoningTokens; message.InputTokenCost = total.InputCost;
		message.OutputTokenCost = total.OutputCost; message.CachedInputTokenCost = total.CachedInputCost; message.CacheWriteTokenCost = total.CacheWriteCost;
		message.TotalCost = total.TotalCost;
		await SaveAttemptsAsync(message.RequestId.Value, attempts, connection, transaction);
	}

	// ============================================================================
	// Skill Tool Management Methods
	// ============================================================================
	
	/// <summary>
	/// Reconciles loaded skill-granted tools while preserving independent ownership.
	/// A tool can be granted by multiple active skills, by explicit activation, or
	/// by both; it is removed only when its complete source set becomes empty.
	/// </summary>
	/// <param name="agentId">The agent ID.</param>
	/// <param name="contributions">Map of skillId to its flattened tool references.</param>
	/// <returns>Names of the tools that are not explicitly loaded, sorted by name.</returns>
	public async Task<List<string>> SynchronizeSkillToolsAsync(Guid agentId, Dictionary<Guid, List<string>> contributions, List<Guid> legacySkillIds, SkillToolSelection selection = null)
	{
		using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		using var transaction = connection.BeginTransaction();
		// Locks the agent row for the whole transaction, so concurrent synchronizations for one
		// agent run one after another. A null result means the agent row is gone.
		var version = await Exec("SELECT SkillToolLoadingVersion FROM [Ixrovik.Agents] WITH (UPDLOCK,HOLDLOCK) WHERE Id=@agent");
		if (version == null) throw new InvalidOperationException("Agent no longer exists.");
		// Version 0 copies the legacy skill ids into AssignedSkills, skipping ones already
		// assigned. Version is set to 1 before commit, so this copy runs once per agent.
		if ((int)version == 0)
			foreach (var skill in legacySkillIds ?? new List<Guid>())
				await Exec("INSERT INTO [Ixrovik.Agents.AssignedSkills](Id,AgentId,SkillId,AssignedDate)\n                                SELECT NEWID(),@agent,@skill,GETUTCDATE() WHERE NOT EXISTS(SELECT 1 FROM [Ixrovik.Agents.AssignedSkills] WHERE AgentId=@agent AND SkillId=@skill)", new SqlParameter("@skill", skill));
		// Stores the new selection only when that skill is already assigned; otherwise the UPDATE
		// matches nothing.
		if (selection != null)
			await Exec("UPDATE [Ixrovik.Agents.AssignedSkills] SET ToolSelectionJson=@json WHERE AgentId=@agent AND SkillId=@skill",
				new SqlParameter("@skill", selection.SkillId), new SqlParameter("@json", JsonConvert.SerializeObject(selection)));
		var active = new Dictionary<Guid, SkillToolSelection>();
		using (var command = new SqlCommand("SELECT SkillId, ToolSelectionJson FROM [Ixrovik.Agents.AssignedSkills] WHERE AgentId=@agent", connection, transaction))
		{
			command.Parameters.AddWithValue("@agent", agentId);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync()) active[(Guid)reader[0]] = reader[1] == DBNull.Value ? new SkillToolSelection() : JsonConvert.DeserializeObject<SkillToolSelection>((string)reader[1]);
		}
		var previousJson = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var grants = new Dictionary<string, ToolGrantSources>(StringComparer.OrdinalIgnoreCase);
		using (var command = new SqlCommand("SELECT ToolName, GrantSourcesJson FROM [Ixrovik.Agents.LoadedTools] WHERE AgentId=@agent", connection, transaction))
		{
			command.Parameters.AddWithValue("@agent", agentId);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				previousJson[(string)reader[0]] = reader[1] as string;
				// A row without GrantSourcesJson is treated as explicitly loaded. Skill ids are
				// cleared so skill grants are rebuilt from the assigned skills alone, while the
				// explicit flag is kept.
				var sources = reader[1] != DBNull.Value ? JsonConvert.DeserializeObject<ToolGrantSources>((string)reader[1]) : new ToolGrantSources { ExplicitLoad = true };
				sources.SkillIds.Clear(); grants[(string)reader[0]] = sources;
			}
		}
		// Assigned skills are the source of truth. A row SkillId is only a compatibility origin hint.
		foreach (var skill in active)
			if (contributions.TryGetValue(skill.Key, out var tools))
				foreach (var tool in skill.Value.InstructionsOnly ? new List<string>() : skill.Value.ToolNames?.Count > 0 ? tools.Where(t => skill.Value.ToolNames.Contains(t)).ToList() : tools)
				{
					// An instructions-only skill grants nothing. A non-empty ToolNames keeps only
					// contributed tools it lists; otherwise every contributed tool is granted.
					// Example: contributions [a,b,c] with ToolNames [b] adds the skill to b only.
					// Skills missing from contributions grant nothing, and tool names match
					// case-insensitively.
					if (!grants.TryGetValue(tool, out var sources)) grants[tool] = sources = new ToolGrantSources();
					sources.SkillIds.Add(skill.Key);
				}
		foreach (var grant in grants)
		{
			// A tool neither explicitly loaded nor granted by any active skill is removed, such as
			// one only an unassigned skill granted.
			if (!grant.Value.ExplicitLoad && grant.Value.SkillIds.Count == 0)
				await Exec("DELETE FROM [Ixrovik.Agents.LoadedTools] WHERE AgentId=@agent AND ToolName=@name", new SqlParameter("@name", grant.Key));
			else
			{
				var json = JsonConvert.SerializeObject(grant.Value);
				// The check is an exact string comparison with the stored JSON; a row whose JSON
				// was NULL always counts as changed.
				var unchanged = previousJson.TryGetValue(grant.Key, out var old) && old == json;
				// Update first, and insert only when no row was updated.
				if (!unchanged) await Exec(@"UPDATE [Ixrovik.Agents.LoadedTools] SET GrantSourcesJson=@json WHERE AgentId=@agent AND ToolName=@name;
                            IF @@ROWCOUNT=0 INSERT INTO [Ixrovik.Agents.LoadedTools](Id,AgentId,ToolName,LoadedDate,GrantSourcesJson) VALUES(NEWID(),@agent,@name,GETUTCDATE(),@json)", new SqlParameter("@name", grant.Key), new SqlParameter("@json", json));
			}
		}
		await Exec("UPDATE [Ixrovik.Agents] SET SkillToolLoadingVersion=1 WHERE Id=@agent AND SkillToolLoadingVersion=0");
		transaction.Commit();
		// Sorted with the same case-insensitive comparer as the grants map, filtering only on
		// ExplicitLoad.
		return grants.Where(grant => !grant.Value.ExplicitLoad).Select(grant => grant.Key).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();

		// Every statement runs on the shared connection and transaction, with @agent added each
		// time. Parameters are created fresh per call because a SqlParameter can belong to only
		// one collection.
		Task<object> Exec(string sql, params SqlParameter[] parameters)
		{
			var command = new SqlCommand(sql, connection, transaction);
			command.Parameters.AddWithValue("@agent", agentId);
			foreach (var parameter in parameters) command.Parameters.Add(parameter);
			return command.ExecuteScalarAsync();
		}
	}

	/// <summary>
	/// Checks if there's an unanswered user prompt in the current agent chat,
	/// that is, whether the last message is from the user.
	/// </summary>
	/// <param name="agentId">The agent ID.</param>
	/// <returns>True if there's an unanswered user prompt, false otherwise.</returns>
	public async Task<bool> HasUnansweredUserPromptAsync(Guid agentId)
	{
		// Unlike the update method, failures here are logged and reported as false.
		try
		{
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// Check if the last message is from the user
				string query = @"
				SELECT TOP 1
					CASE WHEN m.Role = 'user' THEN 1 ELSE 0 END
				FROM [Ixrovik.Agents.Messages] m
				WHERE m.AgentId = @AgentId
				ORDER BY m.MessageIndex DESC, m.CreatedDate DESC";

				using (SqlCommand command = new SqlCommand(query, connection))
				{
					command.Parameters.AddWithValue("@AgentId", agentId);
					// Ordering by MessageIndex, then CreatedDate, picks the last message. With no
					// messages the result is null, which reads as false.
					object result = await command.ExecuteScalarAsync();

					// true if last message is from user
					return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
				}
			}
		}
		catch (Exception ex)
		{
			_traceLog.Error<AgentRepository>($"Error checking for an unanswered user prompt for agent {agentId}", ex);
			return false;
		}
	}

	/// <summary>
	/// Computed once when the class is initialized, passing the "tc." prefix to
	/// ToolCallBindingColumns.
	/// </summary>
	private static readonly string ToolCallBindingColumnsTc = ToolCallBindingColumns("tc.");
}
