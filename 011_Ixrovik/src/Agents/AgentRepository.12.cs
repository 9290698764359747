/*
 * Reads and writes the SQL Server tables behind agent trigger subscriptions, persistent agent
 * logs, cost budgets and conversation state. Every method that touches the database opens its own
 * SqlConnection from _connectionString and runs one parameterized command, so no connection or
 * transaction is shared between calls. The rollup helpers work as a pair around a command built
 * elsewhere: AddDescendantCostRollupParameters adds its inputs and an output parameter, and
 * ReadDescendantCostRollup parses that output after the command has run. PublishDescendantCost
 * then pushes each parsed change to websocket subscribers. The log reads all map rows through
 * AgentPersistentLogSqlMapper and return the newest entries first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Returns the active subscriptions for one trigger whose agent is not Closed, oldest
		/// first. A null name is sent as an empty string, so it matches only rows whose TriggerName
		/// is empty, never rows where it is NULL.
		/// </summary>
		public async Task<List<Triggers.AgentTriggerSubscription>> GetTriggerSubscriptionsByTriggerNameAsync(string triggerName)
		{
			return await ExecuteTriggerSubscriptionQueryAsync(
				"""
					SELECT ts.Id, ts.AgentId, ts.TriggerName, ts.Filter, ts.IsActive, ts.CreatedAtUtc
					FROM [Ixrovik.Agents.TriggerSubscriptions] ts
					INNER JOIN [Ixrovik.Agents] a ON a.Id = ts.AgentId
					WHERE ts.TriggerName = @TriggerName
					  AND ts.IsActive = 1
					  AND a.Status <> @ClosedStatus
					ORDER BY ts.CreatedAtUtc ASC
					""",
				cmd =>
				{
					cmd.Parameters.AddWithValue("@TriggerName", triggerName ?? string.Empty);
					// Status is compared as the enum member's name, so the column must hold names
					// such as "Closed" rather than numbers.
					cmd.Parameters.AddWithValue("@ClosedStatus", Models.AgentChatStatus.Closed.ToString());
				});
		}

		/// <summary>
		/// Returns true only when at least one active row was switched off. An unknown agent, or a
		/// second call for the same agent, returns false.
		/// </summary>
		public async Task<bool> DeactivateSubscriptionsForAgentAsync(Guid agentId)
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				UPDATE [Ixrovik.Agents.TriggerSubscriptions]
				SET IsActive = 0
				WHERE AgentId = @AgentId
				  AND IsActive = 1
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@AgentId", agentId);
			var affected = await command.ExecuteNonQueryAsync();
			return affected > 0;
		}

		/// <summary>
		/// Shared row reader for subscription queries; addParameters may be null when the SQL needs
		/// no parameters. Only TriggerName and Filter tolerate NULL. The other columns are cast
		/// directly, so a NULL there throws InvalidCastException.
		/// </summary>
		private async Task<List<Triggers.AgentTriggerSubscription>> ExecuteTriggerSubscriptionQueryAsync(string sql, Action<SqlCommand>? addParameters)
		{
			var result = new List<Triggers.AgentTriggerSubscription>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using var command = new SqlCommand(sql, connection);
			addParameters?.Invoke(command);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(new Triggers.AgentTriggerSubscription
				{
					Id = (Guid)reader["Id"],
					AgentId = (Guid)reader["AgentId"],
					TriggerName = reader["TriggerName"] == DBNull.Value ? null : (string)reader["TriggerName"],
					Filter = reader["Filter"] == DBNull.Value ? null : (string)reader["Filter"],
					IsActive = (bool)reader["IsActive"],
					CreatedAtUtc = (DateTime)reader["CreatedAtUtc"],
				});
			}
			return result;
		}

		/// <summary>
		/// The null check throws before any connection is opened. The mapper must supply a value
		/// for every @ name in the INSERT, or the command fails.
		/// </summary>
		public async Task AddAgentLogAsync(AgentPersistentLogEntry logEntry)
		{
			if (logEntry == null)
				throw new ArgumentNullException(nameof(logEntry));

			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				INSERT INTO [Ixrovik.Agents.Logs]
				(LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
				 EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
				 MetadataJson, DurationMs, Success, Error, CreatedAt)
				VALUES
				(@LogId, @AgentId, @ProjectId, @TaskId, @RunId, @SessionId, @UserId, @ParentAgentId, @MessageId, @ToolCallId,
				 @EventType, @Stage, @Status, @Source, @Seq, @Summary, @PayloadPreview, @ResultPreview,
				 @MetadataJson, @DurationMs, @Success, @Error, @CreatedAt)
				""";
			using var command = new SqlCommand(sql, connection);
			AgentPersistentLogSqlMapper.AddParameters(command, logEntry);
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Returns up to limit entries for one agent, newest first. A limit of zero or less falls
		/// back to 200, and unlike QueryAgentLogsAsync there is no upper cap. NOLOCK means
		/// uncommitted rows can appear.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> GetAgentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200)
		{
			var result = new List<AgentPersistentLogEntry>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				SELECT TOP (@Limit)
					LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
					EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
					MetadataJson, DurationMs, Success, Error, CreatedAt
				FROM [Ixrovik.Agents.Logs] WITH (NOLOCK)
				WHERE AgentId = @AgentId
				  AND (@RunId IS NULL OR RunId = @RunId)
				ORDER BY CreatedAt DESC
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@Limit", limit <= 0 ? 200 : limit);
			command.Parameters.AddWithValue("@AgentId", agentId);
			// A null runId is sent as DBNull, so the "@RunId IS NULL" branch matches every run of
			// the agent.
			command.Parameters.AddWithValue("@RunId", (object?)runId ?? DBNull.Value);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(AgentPersistentLogSqlMapper.Map(reader));
			}
			return result;
		}

		/// <summary>
		/// Same shape as GetAgentLogsAsync, keyed by project. A null taskId returns the logs of
		/// every task, and a limit of zero or less becomes 200.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> GetProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200)
		{
			var result = new List<AgentPersistentLogEntry>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				SELECT TOP (@Limit)
					LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
					EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
					MetadataJson, DurationMs, Success, Error, CreatedAt
				FROM [Ixrovik.Agents.Logs] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				  AND (@TaskId IS NULL OR TaskId = @TaskId)
				ORDER BY CreatedAt DESC
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@Limit", limit <= 0 ? 200 : limit);
			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@TaskId", (object?)taskId ?? DBNull.Value);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(AgentPersistentLogSqlMapper.Map(reader));
			}
			return result;
		}

		/// <summary>
		/// A null query is treated as an empty one, so every filter is off and the call returns the
		/// 200 newest log entries.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> QueryAgentLogsAsync(AgentPersistentLogQuery query)
		{
			query ??= new AgentPersistentLogQuery();
			var result = new List<AgentPersistentLogEntry>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			// Limit 0 or -5 becomes 200, 5000 is capped to 1000, and 50 stays 50.
			var limit = query.Limit <= 0 ? 200 : Math.Min(query.Limit, 1000);
			var searchTerm = string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim();
			// "  timeout " becomes "%timeout%", which matches anywhere in any of the seven
			// searched columns. A % or _ inside the term keeps its LIKE meaning.
			var searchPattern = searchTerm is null ? null : $"%{searchTerm}%";
			const string sql = """
				SELECT TOP (@Limit)
					LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
					EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
					MetadataJson, DurationMs, Success, Error, CreatedAt
				FROM [Ixrovik.Agents.Logs] WITH (NOLOCK)
				WHERE (@AgentId IS NULL OR AgentId = @AgentId)
				  AND (@ProjectId IS NULL OR ProjectId = @ProjectId)
				  AND (@TaskId IS NULL OR TaskId = @TaskId)
				  AND (@RunId IS NULL OR RunId = @RunId)
				  AND (@EventType IS NULL OR EventType = @EventType)
				  AND (@Stage IS NULL OR Stage = @Stage)
				  AND (@Status IS NULL OR Status = @Status)
				  AND (@Source IS NULL OR Source = @Source)
				  AND (@Success IS NULL OR Success = @Success)
				  AND (
						@SearchPattern IS NULL
						OR Summary LIKE @SearchPattern
						OR PayloadPreview LIKE @SearchPattern
						OR ResultPreview LIKE @SearchPattern
						OR MetadataJson LIKE @SearchPattern
						OR Error LIKE @SearchPattern
						OR UserId LIKE @SearchPattern
						OR ToolCallId LIKE @SearchPattern
				  )
				ORDER BY CreatedAt DESC
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@Limit", limit);
			command.Parameters.AddWithValue("@AgentId", (object?)query.AgentId ?? DBNull.Value);
			command.Parameters.AddWithValue("@ProjectId", (object?)query.ProjectId ?? DBNull.Value);
			command.Parameters.AddWithValue("@TaskId", (object?)query.TaskId ?? DBNull.Value);
			command.Parameters.AddWithValue("@RunId", (object?)query.RunId ?? DBNull.Value);
			// Blank or whitespace-only strings become DBNull so they switch the filter off rather
			// than matching empty values. Other values are trimmed before the exact comparison.
			command.Parameters.AddWithValue("@EventType", string.IsNullOrWhiteSpace(query.EventType) ? DBNull.Value : query.EventType.Trim());
			command.Parameters.AddWithValue("@Stage", string.IsNullOrWhiteSpace(query.Stage) ? DBNull.Value : query.Stage.Trim());
			command.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(query.Status) ? DBNull.Value : query.Status.Trim());
			command.Parameters.AddWithValue("@Source", string.IsNullOrWhiteSpace(query.Source) ? DBNull.Value : query.Source.Trim());
			command.Parameters.AddWithValue("@Success", (object?)query.Success ?? DBNull.Value);
			command.Parameters.AddWithValue("@SearchPattern", (object?)searchPattern ?? DBNull.Value);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(AgentPersistentLogSqlMapper.Map(reader));
			}
			return result;
		}

		/// <summary>
		/// Removes every log row at once with no filter and no count returned.
		/// </summary>
		public async Task PurgeAgentLogsAsync()
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using var command = new SqlCommand("TRUNCATE TABLE [Ixrovik.Agents.Logs]", connection);
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Deletes rows strictly older than the cutoff; a row stamped exactly at cutoffUtc is kept.
		/// Returns the number of rows deleted.
		/// </summary>
		public async Task<int> DeleteAgentLogsOlderThanAsync(DateTime cutoffUtc)
		{
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using var command = new SqlCommand("DELETE FROM [Ixrovik.Agents.Logs] WHERE CreatedAt < @CutoffUtc", connection);
			command.Parameters.AddWithValue("@CutoffUtc", cutoffUtc);
			return await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Adds the rollup inputs to a command whose SQL is written by the caller. The output
		/// parameter is varchar(max) and starts as DBNull. If the SQL never assigns it,
		/// ReadDescendantCostRollup returns an empty list.
		/// </summary>
		internal static void AddDescendantCostRollupParameters(SqlCommand command, Guid agentId, decimal cost)
		{
			command.Parameters.AddWithValue("@RollupAgentId", agentId);
			command.Parameters.AddWithValue("@RollupCost", cost);
			// Same depth bound of 16 that the budget chain and descendant queries use.
			const int maxDepth = 16;
			command.Parameters.AddWithValue("@RollupMaxDepth", maxDepth);
			command.Parameters.Add(new SqlParameter("@RollupAncestors", SqlDbType.VarChar, -1)
			{
				Direction = ParameterDirection.Output,
				Value = DBNull.Value
			});
		}

		/// <summary>
		/// Parses the rollup output as ';'-separated "agentId:cost" entries, with cost read in
		/// invariant culture so '.' is the decimal point. For "A:1.5;B:2;A:3" the result is B→2
		/// then A→3. Entries lacking ':' or a valid Guid or number are skipped silently.
		/// </summary>
		internal static IReadOnlyList<DescendantCostChange> ReadDescendantCostRollup(SqlCommand command)
		{
			var result = new List<DescendantCostChange>();
			// Must run after the command has executed. While the output is still DBNull the
			// pattern fails and an empty list is returned.
			if (command.Parameters["@RollupAncestors"].Value is not string rollup)
				return result;
			foreach (var row in rollup.Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				var separator = row.IndexOf(':');
				if (separator >= 0 &&
					Guid.TryParse(row[..separator], out var agentId) &&
					decimal.TryParse(row[(separator + 1)..], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var cost))
				{
					// A later entry for the same agent replaces the earlier one, which also moves
					// it to the end of the list.
					result.RemoveAll(change => change.AgentId == agentId);
					result.Add(new DescendantCostChange { AgentId = agentId, DescendantCost = cost });
				}
			}
			return result;
		}

		/// <summary>
		/// A null list is ignored. Each change is sent on its own, and a failed send is only logged
		/// as a warning. The loop continues, so one failure neither stops the remaining
		/// notifications nor reaches the caller.
		/// </summary>
		private void PublishDescendantCost(IReadOnlyList<DescendantCostChange> changes)
		{
			if (changes == null)
				return;
			foreach (var change in changes)
			{
				try
				{
					Websockets.SendMessageToAgentSubscribers(
						change.AgentId,
						null,
						"agent:descendant-cost",
						new { agentId = change.AgentId, descendantCost = change.DescendantCost });
				}
				catch (Exception ex)
				{
					_traceLog.Warn<AgentRepository>("Sub-agent cost committed; notification failed: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Walks upward from the agent through ParentAgentId. Depth 0 is the agent itself, and up
		/// to 16 parent hops follow, so at most 17 rows come back, ordered by depth. The first link
		/// is the agent and the last is the highest ancestor reached. An unknown agent yields an
		/// empty list.
		/// </summary>
		internal async Task<List<AgentCostBudgetLink>> ReadCostBudgetChainAsync(Guid agentId)
		{
			var links = new List<AgentCostBudgetLink>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				WITH Chain AS
				(
					SELECT a.Id, a.ParentAgentId, 0 AS Depth
					FROM [Ixrovik.Agents] a WITH (NOLOCK)
					WHERE a.Id = @AgentId
					UNION ALL
					SELECT p.Id, p.ParentAgentId, c.Depth + 1
					FROM [Ixrovik.Agents] p WITH (NOLOCK)
					INNER JOIN Chain c ON p.Id = c.ParentAgentId
					WHERE c.Depth < @MaxDepth
				)
				SELECT c.Id, c.ParentAgentId, c.Depth, a.Name, a.CostLimit, a.TotalCost, a.DescendantCost, a.AgentContext
				FROM Chain c
				INNER JOIN [Ixrovik.Agents] a WITH (NOLOCK) ON a.Id = c.Id
				ORDER BY c.Depth
				OPTION (MAXRECURSION 32);
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@AgentId", agentId);
			// Depth stops the recursion at 16 hops, below the MAXRECURSION 32 limit, so the
			// statement does not hit that limit from depth alone.
			command.Parameters.AddWithValue("@MaxDepth", 16);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				links.Add(new AgentCostBudgetLink
				{
					AgentId = (Guid)reader["Id"],
					ParentAgentId = reader["ParentAgentId"] as Guid?,
					Depth = (int)reader["Depth"],
					Name = reader["Name"] as string,
					CostLimit = reader["CostLimit"] as decimal?,
					TotalCost = (decimal)reader["TotalCost"],
					DescendantCost = (decimal)reader["DescendantCost"],
					AgentContext = reader["AgentContext"] as string,
				});
			}
			return links;
		}

		/// <summary>
		/// Walks downward from the agent; direct children have depth 1 and the agent itself is not
		/// included. Results are limited to depth 16 and 500 rows. Because they are ordered by
		/// depth, a truncated result favours the shallower agents.
		/// </summary>
		internal async Task<List<AgentCostBudgetLink>> ReadCostBudgetDescendantsAsync(Guid agentId)
		{
			var links = new List<AgentCostBudgetLink>();
			using var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			const string sql = """
				WITH Tree AS
				(
					SELECT c.Id, c.ParentAgentId, 1 AS Depth
					FROM [Ixrovik.Agents] c WITH (NOLOCK)
					WHERE c.ParentAgentId = @AgentId
					UNION ALL
					SELECT c.Id, c.ParentAgentId, t.Depth + 1
					FROM [Ixrovik.Agents] c WITH (NOLOCK)
					INNER JOIN Tree t ON c.ParentAgentId = t.Id
					WHERE t.Depth < @MaxDepth
				)
				SELECT TOP (@MaxRows) t.Id, t.ParentAgentId, t.Depth, a.Name, a.Status, a.CostLimit, a.TotalCost, a.DescendantCost, a.AgentContext
				FROM Tree t
				INNER JOIN [Ixrovik.Agents] a WITH (NOLOCK) ON a.Id = t.Id
				ORDER BY t.Depth
				OPTION (MAXRECURSION 32);
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@AgentId", agentId);
			command.Parameters.AddWithValue("@MaxDepth", 16);
			// Caps the rows returned to bound the size of a very wide subtree.
			command.Parameters.AddWithValue("@MaxRows", 500);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				links.Add(new AgentCostBudgetLink
				{
					AgentId = (Guid)reader["Id"],
					ParentAgentId = reader["ParentAgentId"] as Guid?,
					Depth = (int)reader["Depth"],
					Name = reader["Name"] as string,
					Status = Enum.TryParse<Models.AgentChatStatus>(reader["Status"] as string, out var status) ? status : null,
					CostLimit = reader["CostLimit"] as decimal?,
					TotalCost = (decimal)reader["TotalCost"],
					DescendantCost = (decimal)reader["DescendantCost"],
					AgentContext = reader["AgentContext"] as string,
				});
			}
			return links;
		}

		/// <summary>
		/// Sends four SELECTs in one batch and reads their result sets in the same order. Returns
		/// null only when the agent row itself is missing. The counts and last message stay at
		/// their defaults when those sets are empty.
		/// </summary>
		public async Task<AgentConversationLogSnapshot?> GetConversationLogSnapshotAsync(Guid agentId)
		{
			using var connection = new SqlConnection(_connectionString);
			const string sql = """
				SELECT [Status], [StatusMessage] FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE Id = @agent;
				SELECT COUNT(*),
					COALESCE(SUM(CASE WHEN m.Role = 'assistant' THEN 1 ELSE 0 END), 0),
					COALESCE(SUM(CASE WHEN m.Role = 'assistant' AND m.IsCompleted = 0 THEN 1 ELSE 0 END), 0)
				FROM [Ixrovik.Agents.Messages] m WITH (NOLOCK) WHERE m.AgentId = @agent;
				SELECT TOP (10) t.ToolCallId, t.FunctionName, t.MessageId, COUNT(*) OVER ()
				FROM [Ixrovik.Agents.ToolCalls] t WITH (NOLOCK)
				JOIN [Ixrovik.Agents.Messages] m WITH (NOLOCK) ON m.Id = t.MessageId
				WHERE m.AgentId = @agent AND m.Role = 'assistant' AND t.IsCompleted = 0 AND t.IsPruned = 0
				ORDER BY m.MessageIndex, m.CreatedDate, t.CallOrdinal, t.CreatedDate;
				SELECT TOP (1) m.Id, m.MessageIndex, m.IsCompleted, COALESCE(DATALENGTH(m.Content) / 2, 0), LEFT(m.Content, @head),
					(SELECT COUNT(*) FROM [Ixrovik.Agents.ToolCalls] t WITH (NOLOCK) WHERE t.MessageId = m.Id),
					(SELECT COUNT(*) FROM [Ixrovik.Agents.ToolCalls] t WITH (NOLOCK) WHERE t.MessageId = m.Id AND t.IsCompleted = 0)
				FROM [Ixrovik.Agents.Messages] m WITH (NOLOCK)
				WHERE m.AgentId = @agent AND m.Role = 'assistant'
				ORDER BY m.MessageIndex DESC, m.CreatedDate DESC;
				""";
			using var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@agent", agentId);
			// LEFT(Content, @head) trims the message text to this many characters before it leaves
			// the database.
			command.Parameters.AddWithValue("@head", LogSnapshotContentHead);
			await connection.OpenAsync();
			using var reader = await command.ExecuteReaderAsync();
			if (!await reader.ReadAsync())
				return null;
			var snapshot = new AgentConversationLogSnapshot
			{
				Status = reader.IsDBNull(0) ? null : reader.GetString(0),
				StatusMessage = reader.IsDBNull(1) ? null : reader.GetString(1),
			};
			// Each NextResultAsync moves to the next SELECT and skips any unread rows of the
			// current one, so these calls must keep the order of the statements in the batch.
			await reader.NextResultAsync();
			if (await reader.ReadAsync())
			{
				snapshot.MessageCount = reader.GetInt32(0);
				snapshot.AssistantMessageCount = reader.GetInt32(1);
				snapshot.IncompleteAssistantMessageCount = reader.GetInt32(2);
			}
			await reader.NextResultAsync();
			while (await reader.ReadAsync())
			{
				// The tuple is stored as (FunctionName, ToolCallId, MessageId), the reverse of the
				// first two selected columns.
				snapshot.UnresolvedToolCalls.Add((
					reader.IsDBNull(1) ? null : reader.GetString(1),
					reader.IsDBNull(0) ? null : reader.GetString(0),
					reader.GetGuid(2)));
				// COUNT(*) OVER () is computed before TOP (10), so this total can exceed the ten
				// calls listed. With no unresolved calls it is never assigned.
				snapshot.UnresolvedToolCallCount = reader.GetInt32(3);
			}
			await reader.NextResultAsync();
			if (await reader.ReadAsync())
			{
				// Describes the newest assistant message by MessageIndex, then CreatedDate.
				// Halving DATALENGTH gives a character count when Content uses two bytes per
				// character. Convert.ToInt32 accepts the result whether it arrives as int or
				// bigint.
				snapshot.LastAssistantMessage = new AgentConversationLogLastMessage
				{
					Id = reader.GetGuid(0),
					MessageIndex = reader.GetInt32(1),
					IsCompleted = reader.GetBoolean(2),
					ContentLength = Convert.ToInt32(reader.GetValue(3)),
					ContentHead = reader.IsDBNull(4) ? null : reader.GetString(4),
					ToolCallCount = reader.GetInt32(5),
					UnresolvedToolCallCount = reader.GetInt32(6),
				};
			}
			return snapshot;
		}
	}
}
