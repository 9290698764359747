/*
 * Stores and reads agents' queued prompts and their trigger subscriptions in SQL Server, opening a
 * new connection for each query. Prompts enter through AddPromptAsync, which
 * AddPromptToQueueOnceAsync can put behind a per-agent de-duplication key. Prompts move from
 * Pending to Held or Processed and are read back ordered by priority and then age. The agent's
 * owning user gets a WebSocket notice when a prompt is queued or processed. Trigger subscriptions
 * are inserted, deactivated instead of deleted, counted per agent, and have their filter replaced
 * only while the caller's expected value still matches.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Triggers;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Queues a prompt unless one with the same key already exists for this target agent, and
		/// returns null when it is skipped. The key only counts per agent, so the same key may be
		/// queued for two different agents. These prompts never have a source agent or a schedule.
		/// </summary>
		public async Task<AgentPromptQueue> AddPromptToQueueOnceAsync(
			Guid targetAgentId,
			string prompt,
			string dedupeKey,
			string userId = null,
			string data = null,
			int priority = 0)
		{
			// A null or whitespace-only key is rejected before the database is touched, because it
			// could not identify a duplicate.
			if (string.IsNullOrWhiteSpace(dedupeKey))
				throw new ArgumentException("A de-duplication key is required.", nameof(dedupeKey));

			// The existence check uses its own connection, which is closed before AddPromptAsync
			// opens another one for the insert.
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				const string existsSql = @"SELECT CASE WHEN EXISTS (SELECT 1 FROM [Ixrovik.Agents.PromptQueue] WHERE TargetAgentId = @TargetAgentId AND DedupeKey = @DedupeKey) THEN 1 ELSE 0 END";
				using (var command = new SqlCommand(existsSql, connection))
				{
					command.Parameters.AddWithValue("@TargetAgentId", targetAgentId);
					command.Parameters.Add("@DedupeKey", System.Data.SqlDbType.NVarChar, 200).Value = dedupeKey;
					// The CASE expression returns 1 when a row exists and 0 when none does, so no
					// row data is read.
					if (Convert.ToInt32(await command.ExecuteScalarAsync()) == 1)
						return null;
				}
			}

			try
			{
				// A row with this key may still be inserted by another caller between the check
				// and this insert.
				return await AddPromptAsync(targetAgentId, prompt, null, userId, data, priority, null, dedupeKey);
			}
			catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
			{
				// SQL Server error numbers 2601 and 2627 mean a unique index or unique constraint
				// was violated, so a concurrent duplicate is treated like one found by the check.
				// Any other SqlException still reaches the caller.
				return null;
			}
		}

		/// <summary>
		/// Builds the queue entry, registers its request, writes the row and then tries to notify
		/// the agent's user. The returned object is the in-memory entry, not a row read back from
		/// the table. A null dedupeKey leaves the DedupeKey column out of the insert altogether.
		/// </summary>
		private async Task<AgentPromptQueue> AddPromptAsync(
			Guid targetAgentId,
			string prompt,
			Guid? sourceAgentId,
			string userId,
			string data,
			int priority,
			DateTime? scheduledFor,
			string dedupeKey)
		{
			try
			{
				// The RequestId is assigned here, so rows created by this method already have one
				// before GetPendingPromptsAsync backfills missing ones.
				var queueEntry = new AgentPromptQueue
				{
					Id = Guid.NewGuid(),
					TargetAgentId = targetAgentId,
					RequestId = Guid.NewGuid(),
					SourceAgentId = sourceAgentId,
					UserId = userId,
					Prompt = prompt,
					Data = data,
					Priority = priority,
					Status = AgentPromptStatus.Pending,
					CreatedDate = DateTime.UtcNow,
					ScheduledFor = scheduledFor
				};

				// The request is labelled "scheduled" when a run time is given and "queued"
				// otherwise. It is registered before the row is written.
				await EnsureRequestAsync(targetAgentId, queueEntry.RequestId, scheduledFor.HasValue ? "scheduled" : "queued");
				// The agent is assigned to this instance only when cluster options exist and
				// report being configured. A null runtime or null options skips the assignment.
				if (_clusterRuntime?.Options?.IsConfigured == true)
					await EnsureAgentInstanceAssignmentAsync(targetAgentId, _clusterRuntime.Options.InstanceId);

				// The optional DedupeKey column and its @DedupeKey placeholder are added under the
				// same condition, which keeps the column list and the value list the same length.
				var sql = @"
					INSERT INTO [Ixrovik.Agents.PromptQueue]
					(Id, TargetAgentId, SourceAgentId, UserId, Prompt, Data, Priority, Status, CreatedDate, ScheduledFor, RequestId" + (dedupeKey == null ? "" : ", DedupeKey") + @")
					VALUES
					(@Id, @TargetAgentId, @SourceAgentId, @UserId, @Prompt, @Data, @Priority, @Status, @CreatedDate, @ScheduledFor, @RequestId" + (dedupeKey == null ? "" : ", @DedupeKey") + ")";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", queueEntry.Id);
						command.Parameters.AddWithValue("@RequestId", queueEntry.RequestId.Value);
						command.Parameters.AddWithValue("@TargetAgentId", queueEntry.TargetAgentId);
						// Nullable values are sent as DBNull, because ADO.NET does not send a
						// plain null parameter value as SQL NULL.
						command.Parameters.AddWithValue("@SourceAgentId", (object)queueEntry.SourceAgentId ?? DBNull.Value);
						command.Parameters.AddWithValue("@UserId", (object)queueEntry.UserId ?? DBNull.Value);

						// Use SqlParameter with NVarChar(-1) for Prompt to handle large content (up to 1GB)
						var promptParam = new SqlParameter("@Prompt", System.Data.SqlDbType.NVarChar, -1)
						{
							Value = queueEntry.Prompt
						};
						command.Parameters.Add(promptParam);

						// Data uses an unbounded NVarChar(-1) like Prompt, but it may be null.
						var dataParam = new SqlParameter("@Data", System.Data.SqlDbType.NVarChar, -1)
						{
							Value = (object)queueEntry.Data ?? DBNull.Value
						};
						command.Parameters.Add(dataParam);

						command.Parameters.AddWithValue("@Priority", queueEntry.Priority);
						command.Parameters.AddWithValue("@Status", (int)queueEntry.Status);
						command.Parameters.AddWithValue("@CreatedDate", queueEntry.CreatedDate);
						command.Parameters.AddWithValue("@ScheduledFor", (object)queueEntry.ScheduledFor ?? DBNull.Value);
						// The parameter is added only when the SQL text contains its placeholder.
						if (dedupeKey != null)
							command.Parameters.Add("@DedupeKey", System.Data.SqlDbType.NVarChar, 200).Value = dedupeKey;

						await command.ExecuteNonQueryAsync();
					}
				}

				// Notify clients about the new queued prompt
				try
				{
					// The agent is loaded without messages only to find the user who receives the
					// notice. An agent without a UserId gets no notice.
					var agent = await GetAgentAsync(targetAgentId, includeMessages: false);
					if (agent != null && !string.IsNullOrEmpty(agent.UserId))
					{
						// Dates are sent in the round-trip "O" format, for example
						// 2024-01-01T00:00:00.0000000Z for a UTC value. ProcessedDate is still
						// null at this point, so it is sent as null.
						var queuedEntry = new Models.AgentPromptQueueEntry
						{
							Id = queueEntry.Id.ToString(),
							TargetAgentId = queueEntry.TargetAgentId.ToString(),
							SourceAgentId = queueEntry.SourceAgentId?.ToString(),
							UserId = queueEntry.UserId,
							Prompt = queueEntry.Prompt,
							Data = queueEntry.Data,
							Priority = queueEntry.Priority,
							Status = (int)queueEntry.Status,
							CreatedDate = queueEntry.CreatedDate.ToString("O"),
							ScheduledFor = queueEntry.ScheduledFor?.ToString("O"),
							ProcessedDate = queueEntry.ProcessedDate?.ToString("O")
						};

						var payload = new Models.AgentPromptQueuedPayload
						{
							AgentId = targetAgentId.ToString(),
							QueueEntry = queuedEntry
						};

						Websockets.SendMessageToUser("agent:prompt:queued", payload, agent.UserId);
					}
				}
				catch (Exception wsEx)
				{
					// A failed notification is only logged as a warning, so the prompt still
					// counts as queued and the entry is returned.
					_traceLog.Warn<AgentRepository>($"Failed to send WebSocket notification for queued prompt: {wsEx.Message}");
				}

				return queueEntry;
			}
			catch (Exception ex)
			{
				// Errors from the request registration, the assignment or the insert are logged
				// with the agent id and then rethrown unchanged.
				_traceLog.Error<AgentRepository>($"Error adding prompt to queue for agent {targetAgentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns up to limit prompts for one agent. Prompts in the Pending status are always
		/// included, and prompts in the Held status are included too unless includeHeld is false.
		/// Future-scheduled prompts are left out unless includeFuture is true. The RequestId
		/// backfill runs before the select in the same batch, for every row of the agent whatever
		/// its status or the limit.
		/// </summary>
		public async Task<List<AgentPromptQueue>> GetPendingPromptsAsync(Guid agentId, int limit = 100, bool includeFuture = false, bool includeHeld = true)
		{
			try
			{
				// Each prompt gets a request of its own the first time it is fetched, unless the prompt was already assigned to one.
				var sql = @"
					UPDATE [Ixrovik.Agents.PromptQueue] SET RequestId=NEWID() WHERE TargetAgentId=@AgentId AND RequestId IS NULL;
                    SELECT TOP (@Limit) RequestId, Id, TargetAgentId, SourceAgentId, UserId, Prompt, Data, Priority, Status, CreatedDate, ProcessedDate, ScheduledFor
					FROM [Ixrovik.Agents.PromptQueue]
					WHERE TargetAgentId = @AgentId AND (Status = @Status";

				// The status condition is opened with a parenthesis before this point and closed
				// after it, so the optional OR cannot escape the TargetAgentId filter.
				if (includeHeld)
				{
					sql += " OR Status = @HeldStatus";
				}

				sql += ")";

				if (!includeFuture)
				{
					// A prompt is due when it has no schedule or when its time is at or before the
					// database server's current UTC time.
					sql += " AND (ScheduledFor IS NULL OR ScheduledFor <= GETUTCDATE())";
				}

				// Higher priority comes first, and ties go to the oldest prompt. For example,
				// priority 5 created at 10:05 comes before priority 0 created at 09:00, and of two
				// priority-0 prompts the 09:00 one comes first.
				sql += " ORDER BY Priority DESC, CreatedDate ASC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@Status", (int)AgentPromptStatus.Pending);

						if (includeHeld)
						{
							command.Parameters.AddWithValue("@HeldStatus", (int)AgentPromptStatus.Held);
						}

						command.Parameters.AddWithValue("@Limit", limit);

						var prompts = new List<AgentPromptQueue>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								prompts.Add(MapPromptQueueFromReader(reader));
							}
						}

						return prompts;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting pending prompts for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Notifies the agent's user and then sets the prompt to Processed with the current UTC
		/// time. Returns false when no row has the given id. The notice is looked up and sent
		/// before the update, and any failure in that part is only logged, so it never stops the
		/// status change.
		/// </summary>
		public async Task<bool> MarkPromptProcessedAsync(Guid promptId)
		{
			try
			{
				// Notify clients about the processed prompt
				try
				{
					Guid? targetAgentId = null;
					using (var connection = new SqlConnection(_connectionString))
					{
						await connection.OpenAsync();
						using (var command = new SqlCommand(@"
						SELECT TargetAgentId
						FROM [Ixrovik.Agents.PromptQueue]
						WHERE Id = @Id", connection))
						{
							command.Parameters.AddWithValue("@Id", promptId);
							var result = await command.ExecuteScalarAsync();
							// An unknown prompt id gives a null scalar, and then no notice is
							// sent.
							if (result != null && result != DBNull.Value)
								targetAgentId = (Guid)result;
						}
					}

					if (targetAgentId.HasValue)
					{
						var agent = await GetAgentAsync(targetAgentId.Value, includeMessages: false);
						if (agent != null && !string.IsNullOrEmpty(agent.UserId))
						{
							var payload = new Models.AgentPromptProcessedPayload
							{
								AgentId = targetAgentId.Value.ToString(),
								PromptId = promptId.ToString()
							};

							Websockets.SendMessageToUser("agent:prompt:processed", payload, agent.UserId);
						}
					}
				}
				catch (Exception wsEx)
				{
					_traceLog.Warn<AgentRepository>($"Failed to send WebSocket notification for processed prompt: {wsEx.Message}");
				}

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents.PromptQueue]
					SET Status = @Status, ProcessedDate = @ProcessedDate
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", promptId);
						command.Parameters.AddWithValue("@Status", (int)AgentPromptStatus.Processed);
						command.Parameters.AddWithValue("@ProcessedDate", DateTime.UtcNow);

						// The return value is the number of rows matched by Id, so it is above
						// zero only for an existing prompt.
						return await command.ExecuteNonQueryAsync() > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error marking prompt {promptId} as processed", ex);
				throw;
			}
		}

		/// <summary>
		/// Moves every Pending prompt of the agent to Held and returns how many rows changed. Held
		/// prompts stay visible to GetPendingPromptsAsync by default, but
		/// GetAgentsWithPendingPromptsAsync does not count them.
		/// </summary>
		public async Task<int> HoldPendingPromptsAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents.PromptQueue]
					SET Status = @HeldStatus
					WHERE TargetAgentId = @AgentId AND Status = @PendingStatus", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@PendingStatus", (int)AgentPromptStatus.Pending);
						command.Parameters.AddWithValue("@HeldStatus", (int)AgentPromptStatus.Held);

						return await command.ExecuteNonQueryAsync();
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error holding pending prompts for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Holds the pending prompts written by the given author. A prompt without a UserId is also held when the author is the Agent's
		/// Owner.
		/// </summary>
		public async Task<int> HoldPendingPromptsOfAsync(Guid agentId, string authorUserName, bool authorIsOwner)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents.PromptQueue]
					SET Status = @HeldStatus
					WHERE TargetAgentId = @AgentId AND Status = @PendingStatus
					  AND (LOWER(LTRIM(RTRIM(UserId))) = @Author
					       OR (@AuthorIsOwner = 1 AND (UserId IS NULL OR LTRIM(RTRIM(UserId)) = N'')))", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@PendingStatus", (int)AgentPromptStatus.Pending);
						command.Parameters.AddWithValue("@HeldStatus", (int)AgentPromptStatus.Held);
						// Both sides are compared after trimming and lowercasing, so " Alice " in
						// either place matches "alice". A null author name becomes an empty
						// string, which matches rows whose UserId is empty or only spaces.
						command.Parameters.Add("@Author", System.Data.SqlDbType.NVarChar, 255).Value = (authorUserName ?? string.Empty).Trim().ToLowerInvariant();
						// Passed as a bit, so the SQL test @AuthorIsOwner = 1 is true only when
						// authorIsOwner is true.
						command.Parameters.Add("@AuthorIsOwner", System.Data.SqlDbType.Bit).Value = authorIsOwner;

						return await command.ExecuteNonQueryAsync();
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error holding the pending prompts of {authorUserName} for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Lists agents that are idle, completed or in error and that have at least one Pending
		/// prompt that is due now. The most recently updated agents come first, and the optional
		/// instanceId limits the list to one instance's agents.
		/// </summary>
		public async Task<List<Agent>> GetAgentsWithPendingPromptsAsync(int limit = 100, string instanceId = null)
		{
			try
			{
				var sql = @"
					SELECT TOP (@Limit) a.*,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q2 WHERE q2.TargetAgentId = a.Id AND q2.Status = @PromptStatus) AS NextRunAt
					FROM [Ixrovik.Agents] a
					WHERE a.Status IN (@StatusIdle, @StatusCompleted, @StatusError)
					  AND EXISTS (
						SELECT 1
						FROM [Ixrovik.Agents.PromptQueue] q
						WHERE q.TargetAgentId = a.Id
						  AND q.Status = @PromptStatus
						  AND (q.ScheduledFor IS NULL OR q.ScheduledFor <= GETUTCDATE())
					  )";

				// A null or whitespace instanceId leaves the instance filter out, and the query
				// then covers all instances.
				if (!string.IsNullOrWhiteSpace(instanceId))
					sql += " AND a.InstanceId = @InstanceId";

				sql += " ORDER BY a.UpdatedDate DESC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Limit", limit);
						// Agent status is compared as the enum's name, while prompt status below
						// is compared as its integer value.
						command.Parameters.AddWithValue("@StatusIdle", AgentChatStatus.Idle.ToString());
						command.Parameters.AddWithValue("@StatusCompleted", AgentChatStatus.Completed.ToString());
						command.Parameters.AddWithValue("@StatusError", AgentChatStatus.Error.ToString());
						command.Parameters.AddWithValue("@PromptStatus", (int)AgentPromptStatus.Pending);
						if (!string.IsNullOrWhiteSpace(instanceId))
							command.Parameters.AddWithValue("@InstanceId", instanceId);

						var agents = new List<Agent>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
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
		/// Maps one row to a queue entry. Every nullable column is checked against DBNull, and the
		/// "as Guid?" cast turns a NULL RequestId into null.
		/// </summary>
		private static AgentPromptQueue MapPromptQueueFromReader(SqlDataReader reader)
		{
			var prompt = new AgentPromptQueue
			{
				Id = (Guid)reader["Id"],
				TargetAgentId = (Guid)reader["TargetAgentId"],
				RequestId = reader["RequestId"] as Guid?,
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

			return prompt;
		}

		// ------------------------------------------------------------------
		// Agent Trigger Subscriptions
		// ------------------------------------------------------------------

		public async Task<AgentTriggerSubscription> AddTriggerSubscriptionAsync(AgentTriggerSubscription subscription)
		{
			// A null subscription is rejected before any defaults are filled in.
			if (subscription == null)
				throw new ArgumentNullException(nameof(subscription));

			// A missing Id or creation time is filled in on the object that was passed in. That
			// same object is returned after the insert.
			if (subscription.Id == Guid.Empty)
				subscription.Id = Guid.NewGuid();

			if (subscription.CreatedAtUtc == default)
				subscription.CreatedAtUtc = DateTime.UtcNow;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(
					@"
			INSERT INTO [Ixrovik.Agents.TriggerSubscriptions]
			(Id, AgentId, TriggerName, Filter, IsActive, CreatedAtUtc)
			VALUES
			(@Id, @AgentId, @TriggerName, @Filter, @IsActive, @CreatedAtUtc)", connection))
				{
					command.Parameters.AddWithValue("@Id", subscription.Id);
					command.Parameters.AddWithValue("@AgentId", subscription.AgentId);
					// A null trigger name is stored as an empty string, while a null filter is
					// stored as SQL NULL.
					command.Parameters.AddWithValue("@TriggerName", subscription.TriggerName ?? string.Empty);
					command.Parameters.Add(new SqlParameter("@Filter", System.Data.SqlDbType.NVarChar, -1)
					{
						Value = (object)subscription.Filter ?? DBNull.Value
					});
					command.Parameters.AddWithValue("@IsActive", subscription.IsActive);
					command.Parameters.AddWithValue("@CreatedAtUtc", subscription.CreatedAtUtc);

					await command.ExecuteNonQueryAsync();
				}
			}

			return subscription;
		}

		/// <summary>
		/// Deactivates the subscription instead of deleting it, so GetTriggerSubscriptionsAsync
		/// still returns it. The result is true whenever the id exists, even if the subscription
		/// was already inactive.
		/// </summary>
		public async Task<bool> RemoveTriggerSubscriptionAsync(Guid subscriptionId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(
					@"
			UPDATE [Ixrovik.Agents.TriggerSubscriptions]
			SET IsActive = 0
			WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", subscriptionId);
					return await command.ExecuteNonQueryAsync() > 0;
				}
			}
		}

		// Replaces the filter only if the stored one matches the expected filter case-sensitively, and returns whatever is stored
		// afterwards as the trigger's filter, so a concurrent edit is not overwritten.
		public async Task<string> ReplaceTriggerSubscriptionFilterAsync(Guid subscriptionId, string expectedFilter, string filter)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(
					@"
			UPDATE [Ixrovik.Agents.TriggerSubscriptions]
			SET Filter = @Filter
			WHERE Id = @Id
				AND ((@Expected IS NULL AND Filter IS NULL) OR Filter COLLATE Latin1_General_BIN2 = @Expected);
			SELECT Filter FROM [Ixrovik.Agents.TriggerSubscriptions] WHERE Id = @Id;", connection))
				{
					command.Parameters.AddWithValue("@Id", subscriptionId);
					command.Parameters.Add(new SqlParameter("@Expected", System.Data.SqlDbType.NVarChar, -1) { Value = (object)expectedFilter ?? DBNull.Value });
					command.Parameters.Add(new SqlParameter("@Filter", System.Data.SqlDbType.NVarChar, -1) { Value = (object)filter ?? DBNull.Value });

					// The returned value equals the new filter only when this caller's update took
					// effect. It is null when the stored filter is null or when no subscription
					// has this id.
					var result = await command.ExecuteScalarAsync();
					return result == null || result is DBNull ? null : (string)result;
				}
			}
		}

		/// <summary>
		/// Returns all of the agent's subscriptions, inactive ones included, with the newest first.
		/// </summary>
		public async Task<List<AgentTriggerSubscription>> GetTriggerSubscriptionsAsync(Guid agentId)
		{
			return await ExecuteTriggerSubscriptionQueryAsync(
				@"
			SELECT Id, AgentId, TriggerName, Filter, IsActive, CreatedAtUtc
			FROM [Ixrovik.Agents.TriggerSubscriptions]
			WHERE AgentId = @AgentId
			ORDER BY CreatedAtUtc DESC",
				cmd =>
				{
					cmd.Parameters.AddWithValue("@AgentId", agentId);
				});
		}

		/// <summary>
		/// Counts the active subscriptions of each agent. Empty ids and duplicate ids are dropped
		/// first. A null or empty list returns an empty dictionary without opening a connection.
		/// </summary>
		public async Task<Dictionary<Guid, int>> GetActiveTriggerSubscriptionCountsAsync(IEnumerable<Guid> agentIds)
		{
			var ids = (agentIds ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();

			if (ids.Count == 0)
				return new Dictionary<Guid, int>();

			// Each id gets its own numbered parameter, so the IN list holds only placeholders. For
			// example, three ids give @AgentId0, @AgentId1 and @AgentId2.
			var parameterNames = ids.Select((_, index) => $"@AgentId{index}").ToList();
			var sql = @"
			SELECT AgentId, COUNT(*) AS SubscriptionCount
			FROM [Ixrovik.Agents.TriggerSubscriptions]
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
					{
						command.Parameters.AddWithValue(parameterNames[i], ids[i]);
					}

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							// Only agents with at least one active subscription appear in the
							// result, so callers should treat a missing key as zero.
							result[(Guid)reader["AgentId"]] = Convert.ToInt32(reader["SubscriptionCount"]);
						}
					}
				}
			}

			return result;
		}
	}
}
