/*
 * SQL Server data access for agents, in one part of the AgentRepository class. It covers
 * visibility members, assigned skills, single-column agent updates and reading paged chat
 * messages. Each public method opens its own SqlConnection from _connectionString and sends
 * parameterized commands. Most methods log failures through _traceLog and rethrow them. Two
 * readers share the message query but differ: GetChatMessagesAsync marks finished assistant
 * messages and attaches rich content to tool calls. GetChatMessagesForAiAsync reloads tool calls
 * and inserts synthetic tool-role messages built from their results before re-sorting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Text.Json;
using Newtonsoft.Json;
using Ixrovik.Data;
using Ixrovik.Models;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Web.Configuration;
using Ixrovik.Vanilla;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;

namespace Ixrovik.Agents
{
	public partial class AgentRepository: IAgentRepository
	{
		#region Agent Visibility Members

		/// <summary>
		/// Gets explicit visibility members for multiple agent chats in one batch.
		/// </summary>
		/// <param name="agentIds">Agent chat IDs to retrieve.</param>
		/// <returns>Agent visibility members keyed by chat ID.</returns>
		public async Task<Dictionary<Guid, List<AgentVisibilityMember>>> GetAgentMembersByAgentIdsAsync(IEnumerable<Guid> agentIds)
		{
			// A null sequence becomes an empty list, Guid.Empty is dropped and duplicates are
			// removed so each id gets one placeholder; for example {A, A, Empty} becomes [A].
			var ids = agentIds?
				.Where(x => x != Guid.Empty)
				.Distinct()
				.ToList() ?? new List<Guid>();

			// Every requested id starts with an empty list, so callers can index any requested id
			// even when the table has no rows for it.
			var result = ids.ToDictionary(x => x, _ => new List<AgentVisibilityMember>());
			// Returning here avoids running a query with an empty IN () list, which is not valid
			// SQL.
			if (ids.Count == 0)
			{
				return result;
			}

			try
			{
				// Only parameter names are spliced into the SQL text and the ids are bound as
				// values; three ids give "@AgentId0, @AgentId1, @AgentId2".
				var placeholders = string.Join(", ", ids.Select((_, index) => $"@AgentId{index}"));
				var sql = $@"
					SELECT Id, AgentId, PrincipalType, PrincipalIdentifier, AccessLevel, AddedBy, AddedAt
					FROM [Ixrovik.Agents.Members]
					WHERE AgentId IN ({placeholders})
					ORDER BY AddedAt ASC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(sql, connection))
					{
						// The index must match the one used for the placeholders, which holds
						// because both loops walk the same ids list in the same order.
						for (var index = 0; index < ids.Count; index++)
						{
							command.Parameters.AddWithValue($"@AgentId{index}", ids[index]);
						}

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								var member = MapAgentVisibilityMember(reader);
								// Guards Add against a missing key if a row's AgentId is not among
								// the pre-seeded ids.
								if (!result.ContainsKey(member.AgentId))
								{
									result[member.AgentId] = new List<AgentVisibilityMember>();
								}

								// Because of ORDER BY AddedAt ASC, each agent's list ends up
								// oldest first.
								result[member.AgentId].Add(member);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>("Error getting agent visibility members", ex);
				// The bare throw rethrows the original exception with its stack trace after
				// logging.
				throw;
			}

			return result;
		}

		/// <summary>
		/// Adds a visibility member to an agent chat.
		/// </summary>
		/// <param name="member">Agent visibility member.</param>
		/// <returns>The added member.</returns>
		public async Task<AgentVisibilityMember> AddAgentMemberAsync(AgentVisibilityMember member)
		{
			// No try/catch in this method or in RemoveAgentMemberAsync, so database errors reach
			// the caller without being logged here.
			if (member == null)
			{
				throw new ArgumentNullException(nameof(member));
			}

			// Defaults are written onto the caller's object, which is then returned, so the caller
			// sees the generated id and timestamp.
			if (member.MemberId == Guid.Empty)
			{
				member.MemberId = Guid.NewGuid();
			}

			if (member.AddedAt == default(DateTime))
			{
				member.AddedAt = DateTime.UtcNow;
			}

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.Agents.Members]
					(Id, AgentId, PrincipalType, PrincipalIdentifier, AccessLevel, AddedBy, AddedAt)
				VALUES
					(@Id, @AgentId, @PrincipalType, @PrincipalIdentifier, @AccessLevel, @AddedBy, @AddedAt)", connection))
				{
					command.Parameters.AddWithValue("@Id", member.MemberId);
					command.Parameters.AddWithValue("@AgentId", member.AgentId);
					// Enum values are stored by name through ToString, so renaming an enum member
					// changes what gets written to the table.
					command.Parameters.AddWithValue("@PrincipalType", member.PrincipalType.ToString());
					command.Parameters.AddWithValue("@PrincipalIdentifier", member.PrincipalIdentifier);
					command.Parameters.AddWithValue("@AccessLevel", member.AccessLevel.ToString());
					// A null AddedBy is sent as DBNull so the column stores NULL.
					command.Parameters.AddWithValue("@AddedBy", (object)member.AddedBy ?? DBNull.Value);
					command.Parameters.AddWithValue("@AddedAt", member.AddedAt);

					await command.ExecuteNonQueryAsync();
				}
			}

			return member;
		}

		/// <summary>
		/// Removes an agent visibility member.
		/// </summary>
		/// <param name="memberId">Visibility member ID.</param>
		/// <returns>True if removed.</returns>
		public async Task<bool> RemoveAgentMemberAsync(Guid memberId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var command = new SqlCommand(@"
				DELETE FROM [Ixrovik.Agents.Members]
				WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", memberId);
					var rowsAffected = await command.ExecuteNonQueryAsync();
					// False when no row had this Id, including for Guid.Empty, which is passed to
					// the database unchecked.
					return rowsAffected > 0;
				}
			}
		}

		#endregion

		/// <summary>
		/// Reads one agent's skill assignments oldest first; NULL AssignedBy and Reason become null
		/// and the other columns are cast directly, so a NULL in them would throw and be logged.
		/// </summary>
		public async Task<List<AgentAssignedSkill>> GetAssignedSkillsAsync(Guid agentId)
		{
			try
			{
				var result = new List<AgentAssignedSkill>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
				SELECT Id, AgentId, SkillId, AssignedBy, Reason, AssignedDate
				FROM [Ixrovik.Agents.AssignedSkills]
				WHERE AgentId = @AgentId
				ORDER BY AssignedDate ASC", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								result.Add(new AgentAssignedSkill
								{
									Id = (Guid)reader["Id"],
									AgentId = (Guid)reader["AgentId"],
									SkillId = (Guid)reader["SkillId"],
									AssignedBy = reader["AssignedBy"] == DBNull.Value ? null : (string)reader["AssignedBy"],
									Reason = reader["Reason"] == DBNull.Value ? null : (string)reader["Reason"],
									AssignedDate = (DateTime)reader["AssignedDate"]
								});
							}
						}
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting assigned skills for agent {agentId}", ex);
				throw;
			}
		}

		public async Task<List<Guid>> GetAssignedSkillIdsAsync(Guid agentId)
		{
			try
			{
				var result = new List<Guid>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
				SELECT SkillId
				FROM [Ixrovik.Agents.AssignedSkills]
				WHERE AgentId = @AgentId
				ORDER BY AssignedDate ASC", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								// NULL SkillId rows map to Guid.Empty and are then skipped along
								// with any stored Guid.Empty, so the list holds only real ids.
								var skillId = reader["SkillId"] == DBNull.Value
									? Guid.Empty
									: (Guid)reader["SkillId"];

								if (skillId != Guid.Empty)
								{
									result.Add(skillId);
								}
							}
						}
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting assigned skill IDs for agent {agentId}", ex);
				throw;
			}
		}

		public async Task<bool> AssignSkillToAgentAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null)
		{
			// Empty ids return false without touching the database.
			if (agentId == Guid.Empty || skillId == Guid.Empty)
				return false;

			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// The existence check makes assignment idempotent: if the pair already exists,
					// nothing is inserted and the original AssignedBy, Reason and AssignedDate
					// stay in place.
					using (var command = new SqlCommand(@"
IF EXISTS (
	SELECT 1
	FROM [Ixrovik.Agents.AssignedSkills]
	WHERE AgentId = @AgentId AND SkillId = @SkillId
)
BEGIN
	SELECT 1;
END
ELSE
BEGIN
	INSERT INTO [Ixrovik.Agents.AssignedSkills]
		(Id, AgentId, SkillId, AssignedBy, Reason, AssignedDate)
	VALUES
		(@Id, @AgentId, @SkillId, @AssignedBy, @Reason, @AssignedDate);
	SELECT 1;
END", connection))
					{
						// A fresh row Id is made on every call but is only used when the INSERT
						// branch runs.
						command.Parameters.AddWithValue("@Id", Guid.NewGuid());
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@SkillId", skillId);
						command.Parameters.AddWithValue("@AssignedBy", assignedBy ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@Reason", reason ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@AssignedDate", DateTime.UtcNow);

						// Both branches select 1, so the result is true for a new assignment and
						// for one that already existed; the caller cannot tell them apart.
						var result = await command.ExecuteScalarAsync();
						return result != null;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error assigning skill {skillId} to agent {agentId}", ex);
				throw;
			}
		}

		public async Task<bool> RevokeSkillFromAgentAsync(Guid agentId, Guid skillId)
		{
			// Empty ids return false; otherwise the result is true when at least one row for the
			// pair was deleted.
			if (agentId == Guid.Empty || skillId == Guid.Empty)
				return false;

			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
DELETE FROM [Ixrovik.Agents.AssignedSkills]
WHERE AgentId = @AgentId
  AND SkillId = @SkillId", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@SkillId", skillId);

						var rows = await command.ExecuteNonQueryAsync();
						return rows > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error revoking skill {skillId} from agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same pattern as the other single-field updates below: a null value writes NULL,
		/// UpdatedDate is set to UTC now, and the result is false when no agent has this Id.
		/// </summary>
		public async Task<bool> UpdateAgentNameAsync(Guid agentId, string name)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET Name = @Name, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Name", name ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat name {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same update pattern as UpdateAgentNameAsync, applied to Description.
		/// </summary>
		public async Task<bool> UpdateAgentDescriptionAsync(Guid agentId, string description)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET Description = @Description, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Description", description ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat description {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same update pattern, applied to Model.
		/// </summary>
		public async Task<bool> UpdateAgentModelAsync(Guid agentId, string model)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents] 
					SET Model = @Model, UpdatedDate = @UpdatedDate
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Model", model ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat model {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same update pattern, applied to Mode.
		/// </summary>
		public async Task<bool> UpdateAgentModeAsync(Guid agentId, string mode)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents]
					SET Mode = @Mode, UpdatedDate = @UpdatedDate
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Mode", mode ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat mode {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns the number of rows changed rather than a bool; agents whose Status is Closed or
		/// Cancelled keep their mode, and the count is 0 when nothing matches.
		/// </summary>
		public async Task<int> UpdateAgentModesForProjectAsync(Guid projectId, string mode)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents]
					SET Mode = @Mode, UpdatedDate = @UpdatedDate
					WHERE ProjectId = @ProjectId
						AND Status NOT IN ('Closed', 'Cancelled')", connection))
					{
						command.Parameters.AddWithValue("@ProjectId", projectId);
						command.Parameters.AddWithValue("@Mode", mode ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent modes for project {projectId}", ex);
				throw;
			}
		}

		public async Task<bool> UpdateAgentProfileAsync(Guid agentId, Guid profileId, string profileName)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					// In SQL Server the right side of SET reads pre-update values, so the first
					// change copies the old ProfileId into OriginalProfileId and later changes
					// leave it alone. Example: P1 with NULL original, set to P2, stores original
					// P1; setting P3 afterwards keeps P1.
					using (var command = new SqlCommand(@"
					UPDATE [Ixrovik.Agents]
					SET ProfileId = @ProfileId, 
					    ProfileName = @ProfileName, 
					    OriginalProfileId = COALESCE(OriginalProfileId, ProfileId),
					    UpdatedDate = @UpdatedDate
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@ProfileId", profileId);
						command.Parameters.AddWithValue("@ProfileName", profileName ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent profile {agentId}", ex);
				throw;
			}
		}

		public async Task<bool> UpdateAgentCostLimitAsync(Guid agentId, decimal? costLimit)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
			UPDATE [Ixrovik.Agents]
			SET CostLimit = @CostLimit, UpdatedDate = @UpdatedDate
			WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						// The cast to object lets a null decimal? become DBNull, clearing the
						// limit.
						command.Parameters.AddWithValue("@CostLimit", (object)costLimit ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent cost limit {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Pages by OFFSET/FETCH over MessageIndex, with CreatedDate as the tie-breaker; the
		/// defaults return the first 10000 rows.
		/// </summary>
		public async Task<List<AgentChatMessage>> GetChatMessagesAsync(Guid agentId, int limit = 10000, int offset = 0)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					var messages = new List<AgentChatMessage>();
					using (var command = new SqlCommand(@"
                    SELECT *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId
                    ORDER BY MessageIndex, CreatedDate
                    OFFSET @Offset ROWS
                    FETCH NEXT @Limit ROWS ONLY", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@Offset", offset);
						command.Parameters.AddWithValue("@Limit", limit);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								var message = MapMessageFromReader(reader);

								// Mark assistant messages as completed when all their tool calls have a result or an error
								if (message.Role == "assistant"
									&& message.ToolCalls != null
									&& message.ToolCalls.Count(t => t.FunctionResult != null || t.FunctionError != null) > 0
									&& message.ToolCalls.Count(t => t.FunctionResult == null && t.FunctionError == null) == 0
									&& message.IsCompleted == false)
								{
									message.IsCompleted = true;
								}

								messages.Add(message);
							};
						}
					}
					// Attach rich content to tool calls
					await AttachRichContentToToolCallsAsync(
							agentId,
							messages
									.Where(m => m.ToolCalls != null)
									.SelectMany(m => m.ToolCalls));

					return messages;
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting messages for agent chat {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Builds one tool-role message per tool call that has a non-empty result or error, taking
		/// the error when both are set. These messages are never stored and get new random ids on
		/// every call.
		/// </summary>
		private List<AgentChatMessage> ReconstructToolResultMessages(List<AgentChatMessage> messages)
		{
			var reconstructedMessages = new List<AgentChatMessage>();

			var messagesWithToolCalls = messages.Where(m =>
				m.Role == "assistant" &&
				m.ToolCalls != null &&
				m.ToolCalls.Any())
				.ToList();

			foreach (var assistantMessage in messagesWithToolCalls)
			{
				foreach (var toolCall in assistantMessage.ToolCalls.Where(tc => !string.IsNullOrEmpty(tc.FunctionResult) || !string.IsNullOrEmpty(tc.FunctionError)))
				{
					var resultContent = !string.IsNullOrEmpty(toolCall.FunctionError)
						? toolCall.FunctionError
						: toolCall.FunctionResult;

					// The message shares the assistant's MessageIndex, and its CreatedDate is 1 ms
					// later, so sorting by index then date puts it right after the assistant
					// message.
					var toolResultMessage = new AgentChatMessage
					{
						Id = Guid.NewGuid(),
						AgentId = assistantMessage.AgentId,
						MessageIndex = assistantMessage.MessageIndex,
						Role = "tool",
						Content = resultContent,
						Name = toolCall.FunctionName,
						ToolCallId = toolCall.ToolCallId,
						MessageType = "tool_result",
						IsCompleted = toolCall.IsCompleted,
						CreatedDate = assistantMessage.CreatedDate.AddMilliseconds(1),
						ToolCalls = new List<AgentToolCall>()
					};

					reconstructedMessages.Add(toolResultMessage);
				}
			}

			return reconstructedMessages;
		}


		private async Task AttachRichContentToToolCallsAsync(Guid agentId, IEnumerable<AgentToolCall> toolCalls)
		{
			if (toolCalls == null)
			{
				return;
			}

			// Tool calls without a ToolCallId cannot be matched to rich content, so they are
			// dropped before the lookup; ToList also stops the lazy source from being enumerated
			// twice.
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

			// Returns without changes when the lookup finds nothing; tool calls with no entry keep
			// their current FunctionResultRichContent.
			if (richContentByToolCallId == null || richContentByToolCallId.Count == 0)
			{
				return;
			}

			foreach (var toolCall in toolCallList)
			{
				if (richContentByToolCallId.TryGetValue(toolCall.ToolCallId, out var richContent))
				{
					toolCall.FunctionResultRichContent = richContent;
				}
			}
		}

		/// <summary>
		/// Same paging query as GetChatMessagesAsync, but it does not mark completion or attach
		/// rich content. Synthetic tool messages are added after paging, so the result can hold
		/// more than limit items.
		/// </summary>
		public async Task<List<AgentChatMessage>> GetChatMessagesForAiAsync(Guid agentId, int limit = 10000, int offset = 0)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();
					using (var command = new SqlCommand(@"
                    SELECT *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId
                    ORDER BY MessageIndex, CreatedDate
                    OFFSET @Offset ROWS
                    FETCH NEXT @Limit ROWS ONLY", connection))
					{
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

						// Always load complete tool call objects for AI messages to ensure proper reconstruction
						if (messages.Any())
						{
							var messageIds = messages.Select(m => m.Id).ToList();
							// Loads tool calls for the whole page in one call, keyed back to their
							// messages by MessageId.
							var toolCalls = await GetToolCallsForMessagesAsync(messageIds);

							var toolCallsByMessage = toolCalls.GroupBy(tc => tc.MessageId)
								.ToDictionary(g => g.Key, g => g.ToList());

							foreach (var message in messages)
							{
								if (toolCallsByMessage.ContainsKey(message.Id))
								{
									// This replaces whatever tool calls the mapper set; messages
									// with no entry keep the mapper's value.
									message.ToolCalls = toolCallsByMessage[message.Id];
								}
							}

							// Reconstruct tool result messages from FunctionResult and FunctionError
							var reconstructedMessages = ReconstructToolResultMessages(messages);
							// The synthetic messages are appended at the end, so the list must be
							// re-sorted to place them next to their assistant message.
							messages.AddRange(reconstructedMessages);

							// Re-sort after adding reconstructed messages
							messages = messages
								.OrderBy(m => m.MessageIndex)
								.ThenBy(m => m.CreatedDate)
								.ToList();
						}

						// An empty page is returned as an empty list without the extra tool-call
						// query.
						return messages;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting messages with tool results for agent chat {agentId}", ex);
				throw;
			}
		}
	}
}
