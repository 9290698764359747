/*
 * Data access over SQL Server for agents, their prompt queue, trigger subscriptions and persistent
 * logs. Each method that reaches the database opens and disposes its own SqlConnection built from
 * _connectionString, so no connection or transaction is shared between calls or kept between them.
 * Trigger-subscription reads go through ExecuteTriggerSubscriptionQueryAsync, which takes the SQL
 * and a callback that binds its parameters. Log rows are bound on insert and turned back into
 * objects by AgentPersistentLogSqlMapper. Optional filters are passed as DBNull and tested in SQL
 * with "@X IS NULL OR column = @X", so one statement serves every mix of filters.
 */
using Ixrovik.Models;
using Ixrovik.Triggers;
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
		#region Agents with Pending Prompts

		/// <summary>
		/// Gets agents that have pending prompts in their queue
		/// </summary>
		public async Task<List<Agent>> GetAgentsWithPendingPromptsAsync(int limit = 100)
		{
			// Only this method logs through _traceLog; it then rethrows, so callers still see the
			// original exception.
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// The join yields one row per pending prompt, so DISTINCT collapses an agent
					// with several due prompts into one row. NextRunAt is the earliest
					// ScheduledFor among that agent's queue rows whose Status is literally 0,
					// whether or not they are due yet. Agents are returned only if their status is
					// Idle, Completed or Error.
					var query = @"
					SELECT DISTINCT TOP (@Limit) a.*,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q2 WHERE q2.TargetAgentId = a.Id AND q2.Status = 0) AS NextRunAt
					FROM [Ixrovik.Agents] a
					INNER JOIN [Ixrovik.Agents.PromptQueue] q ON a.Id = q.TargetAgentId
					WHERE a.Status IN (@StatusIdle, @StatusCompleted, @StatusError)
					  AND q.Status = @PromptStatus
					  AND (q.ScheduledFor IS NULL OR q.ScheduledFor <= GETUTCDATE())
					ORDER BY a.UpdatedDate DESC";

					using (var command = new SqlCommand(query, connection))
					{
						command.Parameters.AddWithValue("@Limit", limit);
						// Agent statuses are stored as enum names, so they are passed as strings.
						// The prompt status below is stored as an integer and is cast instead.
						command.Parameters.AddWithValue("@StatusIdle", AgentChatStatus.Idle.ToString());
						command.Parameters.AddWithValue("@StatusCompleted", AgentChatStatus.Completed.ToString());
						command.Parameters.AddWithValue("@StatusError", AgentChatStatus.Error.ToString());
						command.Parameters.AddWithValue("@PromptStatus", (int)AgentPromptStatus.Pending);

						var agents = new List<Agent>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								// MapAgentFromReader reads the a.* columns. The extra NextRunAt
								// column sits in the same row for it to use.
								agents.Add(MapAgentFromReader(reader));
							}
						}

						return agents;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>("Error getting agents with pending prompts", ex);
				throw;
			}
		}

		/// <summary>
		/// Nullable columns are checked against DBNull before they are cast. The other columns are
		/// cast directly, so a NULL in any of them makes the cast throw. Status is read as an int
		/// and cast to AgentPromptStatus.
		/// </summary>
		private static AgentPromptQueue MapPromptQueueFromReader(SqlDataReader reader)
		{
			return new AgentPromptQueue
			{
				Id = (Guid)reader["Id"],
				TargetAgentId = (Guid)reader["TargetAgentId"],
				SourceAgentId = reader["SourceAgentId"] != DBNull.Value ? (Guid?)reader["SourceAgentId"] : null,
				UserId = reader["UserId"] == DBNull.Value ? null : (string)reader["UserId"],
				Prompt = (string)reader["Prompt"],
				Data = reader["Data"] == DBNull.Value ? null : (string)reader["Data"],
				Priority = (int)reader["Priority"],
				Status = (AgentPromptStatus)(int)reader["Status"],
				CreatedDate = (DateTime)reader["CreatedDate"],
				ScheduledFor = reader["ScheduledFor"] != DBNull.Value ? (DateTime?)reader["ScheduledFor"] : null,
				ProcessedDate = reader["ProcessedDate"] != DBNull.Value ? (DateTime?)reader["ProcessedDate"] : null
			};
		}

		#endregion

		#region Agent Trigger Subscriptions

		/// <summary>
		/// Fills in a missing Id or CreatedAtUtc on the caller's own object before the insert. It
		/// returns that same instance, so the caller sees the generated values.
		/// </summary>
		public async Task<AgentTriggerSubscription> AddTriggerSubscriptionAsync(AgentTriggerSubscription subscription)
		{
			if (subscription == null)
				throw new ArgumentNullException(nameof(subscription));

			if (subscription.Id == Guid.Empty)
				subscription.Id = Guid.NewGuid();

			if (subscription.CreatedAtUtc == default(DateTime))
				subscription.CreatedAtUtc = DateTime.UtcNow;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			INSERT INTO [Ixrovik.Agents.TriggerSubscriptions]
			(Id, AgentId, TriggerName, Filter, IsActive, CreatedAtUtc)
			VALUES
			(@Id, @AgentId, @TriggerName, @Filter, @IsActive, @CreatedAtUtc)";

				using (var command = new SqlCommand(query, connection))
				{
					command.Parameters.AddWithValue("@Id", subscription.Id);
					command.Parameters.AddWithValue("@AgentId", subscription.AgentId);
					// A null TriggerName is stored as an empty string. The reader maps only DBNull
					// back to null, so this comes back as "" and not as null.
					command.Parameters.AddWithValue("@TriggerName", subscription.TriggerName ?? string.Empty);
					// The size -1 declares nvarchar(max). The filter is sent with a fixed type and
					// no length limit, and a null Filter is sent as a typed DBNull.
					var filterParam = new SqlParameter("@Filter", SqlDbType.NVarChar, -1)
					{
						Value = (object)subscription.Filter ?? DBNull.Value
					};
					command.Parameters.Add(filterParam);
					command.Parameters.AddWithValue("@IsActive", subscription.IsActive);
					command.Parameters.AddWithValue("@CreatedAtUtc", subscription.CreatedAtUtc);

					await command.ExecuteNonQueryAsync();
				}
			}

			return subscription;
		}

		/// <summary>
		/// Removal is a soft delete that only clears IsActive. The result is true whenever a row
		/// with that Id exists, even if it was already inactive, because the UPDATE counts matched
		/// rows.
		/// </summary>
		public async Task<bool> RemoveTriggerSubscriptionAsync(Guid subscriptionId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			UPDATE [Ixrovik.Agents.TriggerSubscriptions]
			SET IsActive = 0
			WHERE Id = @Id";

				using (var command = new SqlCommand(query, connection))
				{
					command.Parameters.AddWithValue("@Id", subscriptionId);
					var rows = await command.ExecuteNonQueryAsync();
					return rows > 0;
				}
			}
		}

		/// <summary>
		/// Returns every subscription of the agent, including inactive ones, newest first.
		/// </summary>
		public async Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsAsync(Guid agentId)
		{
			return await ExecuteTriggerSubscriptionQueryAsync(@"
			SELECT Id, AgentId, TriggerName, Filter, IsActive, CreatedAtUtc
			FROM [Ixrovik.Agents.TriggerSubscriptions] WITH (NOLOCK)
			WHERE AgentId = @AgentId
			ORDER BY CreatedAtUtc DESC",
				cmd => cmd.Parameters.AddWithValue("@AgentId", agentId));
		}

		/// <summary>
		/// Counts active subscriptions per agent. Agents with none get no entry in the dictionary,
		/// so they are not listed with a count of zero.
		/// </summary>
		public async Task<Dictionary<Guid, int>> GetActiveTriggerSubscriptionCountsAsync(IEnumerable<Guid> agentIds)
		{
			// Null input, Guid.Empty entries and duplicates are dropped first. For example, {A, A,
			// Empty, B} becomes [A, B].
			var ids = agentIds?
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList() ?? new List<Guid>();

			// Returns early with an empty result, because "IN ()" would be invalid SQL.
			if (ids.Count == 0)
				return new Dictionary<Guid, int>();

			// Builds one parameter per id, so [A, B] gives "@AgentId0, @AgentId1". Only these
			// generated names are put into the SQL text, never the id values.
			var parameterNames = ids.Select((_, index) => "@AgentId" + index).ToList();
			var sql = @"
			SELECT AgentId, COUNT(*) AS SubscriptionCount
			FROM [Ixrovik.Agents.TriggerSubscriptions] WITH (NOLOCK)
			WHERE IsActive = 1
			  AND AgentId IN (" + string.Join(", ", parameterNames) + @")
			GROUP BY AgentId";

			var result = new Dictionary<Guid, int>();
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(sql, connection))
				{
					for (int i = 0; i < ids.Count; i++)
						command.Parameters.AddWithValue(parameterNames[i], ids[i]);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
							result[(Guid)reader["AgentId"]] = Convert.ToInt32(reader["SubscriptionCount"]);
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Returns only active subscriptions whose agent is not Closed, oldest first. A null
		/// triggerName is matched as an empty string, which fits how AddTriggerSubscriptionAsync
		/// stores a null name.
		/// </summary>
		public async Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsByTriggerNameAsync(string triggerName)
		{
			return await ExecuteTriggerSubscriptionQueryAsync(@"
			SELECT ts.Id, ts.AgentId, ts.TriggerName, ts.Filter, ts.IsActive, ts.CreatedAtUtc
			FROM [Ixrovik.Agents.TriggerSubscriptions] ts WITH (NOLOCK)
			INNER JOIN [Ixrovik.Agents] a WITH (NOLOCK) ON a.Id = ts.AgentId
			WHERE ts.TriggerName = @TriggerName
			  AND ts.IsActive = 1
			  AND a.Status <> @ClosedStatus
			ORDER BY ts.CreatedAtUtc ASC",
				cmd =>
				{
					cmd.Parameters.AddWithValue("@TriggerName", triggerName ?? string.Empty);
					cmd.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
				});
		}

		/// <summary>
		/// Deactivates all of an agent's active subscriptions. Because the WHERE clause also
		/// requires IsActive = 1, it returns false when the agent had none left to deactivate.
		/// </summary>
		public async Task<bool> DeactivateSubscriptionsForAgentAsync(Guid agentId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			UPDATE [Ixrovik.Agents.TriggerSubscriptions]
			SET IsActive = 0
			WHERE AgentId = @AgentId
			  AND IsActive = 1";

				using (var command = new SqlCommand(query, connection))
				{
					command.Parameters.AddWithValue("@AgentId", agentId);
					var rows = await command.ExecuteNonQueryAsync();
					return rows > 0;
				}
			}
		}

		/// <summary>
		/// Shared reader for subscription queries. The SQL must select Id, AgentId, TriggerName,
		/// Filter, IsActive and CreatedAtUtc by those names. A null addParameters callback is
		/// allowed and simply binds nothing.
		/// </summary>
		private async Task<List<AgentTriggerSubscription>> ExecuteTriggerSubscriptionQueryAsync(
			string sql,
			Action<SqlCommand> addParameters)
		{
			var result = new List<AgentTriggerSubscription>();

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand(sql, connection))
				{
					addParameters?.Invoke(command);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							result.Add(new AgentTriggerSubscription
							{
								Id = (Guid)reader["Id"],
								AgentId = (Guid)reader["AgentId"],
								TriggerName = reader["TriggerName"] == DBNull.Value ? null : (string)reader["TriggerName"],
								Filter = reader["Filter"] == DBNull.Value ? null : (string)reader["Filter"],
								IsActive = (bool)reader["IsActive"],
								CreatedAtUtc = (DateTime)reader["CreatedAtUtc"]
							});
						}
					}
				}
			}

			return result;
		}

		#endregion

		#region Persistent Agent Logs

		/// <summary>
		/// A null entry is rejected before any connection is opened.
		/// </summary>
		public async Task AddAgentLogAsync(AgentPersistentLogEntry logEntry)
		{
			if (logEntry == null)
				throw new ArgumentNullException(nameof(logEntry));

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			INSERT INTO [Ixrovik.Agents.Logs]
			(LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
			 EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
			 MetadataJson, DurationMs, Success, Error, CreatedAt)
			VALUES
			(@LogId, @AgentId, @ProjectId, @TaskId, @RunId, @SessionId, @UserId, @ParentAgentId, @MessageId, @ToolCallId,
			 @EventType, @Stage, @Status, @Source, @Seq, @Summary, @PayloadPreview, @ResultPreview,
			 @MetadataJson, @DurationMs, @Success, @Error, @CreatedAt)";

				using (var command = new SqlCommand(query, connection))
				{
					// The mapper must add every @-name used in the VALUES list; any name missing
					// from the command makes the insert fail.
					AgentPersistentLogSqlMapper.AddParameters(command, logEntry);
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Newest entries for one agent. A null runId matches every run.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> GetAgentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200)
		{
			var result = new List<AgentPersistentLogEntry>();

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			SELECT TOP (@Limit)
				LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
				EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
				MetadataJson, DurationMs, Success, Error, CreatedAt
			FROM [Ixrovik.Agents.Logs] WITH (NOLOCK)
			WHERE AgentId = @AgentId
			  AND (@RunId IS NULL OR RunId = @RunId)
			ORDER BY CreatedAt DESC";

				using (var command = new SqlCommand(query, connection))
				{
					// A limit of zero or less falls back to 200. No upper cap is applied here,
					// unlike QueryAgentLogsAsync.
					command.Parameters.AddWithValue("@Limit", limit <= 0 ? 200 : limit);
					command.Parameters.AddWithValue("@AgentId", agentId);
					command.Parameters.AddWithValue("@RunId", (object)runId ?? DBNull.Value);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							result.Add(AgentPersistentLogSqlMapper.Map(reader));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Same shape as GetAgentLogsAsync, but filtered by project. A null taskId matches every
		/// task.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> GetProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200)
		{
			var result = new List<AgentPersistentLogEntry>();

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				var query = @"
			SELECT TOP (@Limit)
				LogId, AgentId, ProjectId, TaskId, RunId, SessionId, UserId, ParentAgentId, MessageId, ToolCallId,
				EventType, Stage, Status, Source, Seq, Summary, PayloadPreview, ResultPreview,
				MetadataJson, DurationMs, Success, Error, CreatedAt
			FROM [Ixrovik.Agents.Logs] WITH (NOLOCK)
			WHERE ProjectId = @ProjectId
			  AND (@TaskId IS NULL OR TaskId = @TaskId)
			ORDER BY CreatedAt DESC";

				using (var command = new SqlCommand(query, connection))
				{
					// Here too, a limit of zero or less becomes 200.
					command.Parameters.AddWithValue("@Limit", limit <= 0 ? 200 : limit);
					command.Parameters.AddWithValue("@ProjectId", projectId);
					command.Parameters.AddWithValue("@TaskId", (object)taskId ?? DBNull.Value);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							result.Add(AgentPersistentLogSqlMapper.Map(reader));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// A null query is replaced by a default one, so every filter starts empty and only the
		/// limit fallback and the cap apply.
		/// </summary>
		public async Task<List<AgentPersistentLogEntry>> QueryAgentLogsAsync(AgentPersistentLogQuery query)
		{
			query = query ?? new AgentPersistentLogQuery();
			var result = new List<AgentPersistentLogEntry>();

			// Clamps the limit: 0 or -5 becomes 200, 5000 becomes 1000, and 50 stays 50.
			var limit = query.Limit <= 0 ? 200 : Math.Min(query.Limit, 1000);
			var searchTerm = string.IsNullOrWhiteSpace(query.SearchTerm)
				? null
				: query.SearchTerm.Trim();
			// The trimmed search term is wrapped for a contains-match, so "  err " becomes
			// "%err%". A blank term becomes null and turns the text search off.
			var searchPattern = searchTerm == null ? null : "%" + searchTerm + "%";

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// Each IS NULL test turns a filter off when its parameter is DBNull. The search
				// pattern is tried against seven text columns, and any one match is enough to keep
				// a row.
				var sql = @"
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
			ORDER BY CreatedAt DESC";

				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@Limit", limit);
					// The id and Success filters pass through as given, with null becoming DBNull.
					command.Parameters.AddWithValue("@AgentId", query.AgentId ?? (object)DBNull.Value);
					command.Parameters.AddWithValue("@ProjectId", (object)query.ProjectId ?? DBNull.Value);
					command.Parameters.AddWithValue("@TaskId", (object)query.TaskId ?? DBNull.Value);
					command.Parameters.AddWithValue("@RunId", (object)query.RunId ?? DBNull.Value);
					// Blank or whitespace-only text filters become DBNull, which disables them.
					// Other text filters are trimmed and matched exactly.
					command.Parameters.AddWithValue("@EventType", string.IsNullOrWhiteSpace(query.EventType) ? (object)DBNull.Value : query.EventType.Trim());
					command.Parameters.AddWithValue("@Stage", string.IsNullOrWhiteSpace(query.Stage) ? (object)DBNull.Value : query.Stage.Trim());
					command.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(query.Status) ? (object)DBNull.Value : query.Status.Trim());
					command.Parameters.AddWithValue("@Source", string.IsNullOrWhiteSpace(query.Source) ? (object)DBNull.Value : query.Source.Trim());
					command.Parameters.AddWithValue("@Success", (object)query.Success ?? DBNull.Value);
					command.Parameters.AddWithValue("@SearchPattern", (object)searchPattern ?? DBNull.Value);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							result.Add(AgentPersistentLogSqlMapper.Map(reader));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// TRUNCATE removes every row in the log table with no filter.
		/// </summary>
		public async Task PurgeAgentLogsAsync()
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand("TRUNCATE TABLE [Ixrovik.Agents.Logs]", connection))
				{
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Returns the number of rows deleted. The comparison is strict, so a row created exactly
		/// at cutoffUtc is kept. The cutoff is compared as given, without any DateTime.Kind
		/// conversion.
		/// </summary>
		public async Task<int> DeleteAgentLogsOlderThanAsync(DateTime cutoffUtc)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand("DELETE FROM [Ixrovik.Agents.Logs] WHERE CreatedAt < @CutoffUtc", connection))
				{
					command.Parameters.AddWithValue("@CutoffUtc", cutoffUtc);
					return await command.ExecuteNonQueryAsync();
				}
			}
		}

		#endregion
	}
}
