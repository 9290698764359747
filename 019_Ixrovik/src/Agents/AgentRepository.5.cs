/*
 * Maps SQL Server rows into agent, chat message and visibility-member models, binds message fields
 * to command parameters, looks up single messages, and manages a per-agent prompt queue. Each
 * database method opens its own connection, and on failure logs the error and rethrows it. Queuing
 * a prompt and marking one processed also push a WebSocket event to the target agent's user, found
 * through GetAgentAsync. A failed notification is only logged as a warning and never fails the
 * database call. HasColumn lets the row mappers return defaults for optional columns that are
 * absent from the result set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Models;
using Sitecore.Diagnostics;

namespace Ixrovik.Agents
{
    public partial class AgentRepository : IAgentRepository
    {
        /// <summary>
        /// Binds every message field to a named parameter, so the caller's SQL must use exactly
        /// these names. Null reference fields and a null ResponseTimeMs become DBNull.Value, so the
        /// column stores NULL. Currency falls back to "USD". Counts, costs, IsCompleted and
        /// CreatedDate are value types and are passed as they are.
        /// </summary>
        private static void AddMessageParameters(SqlCommand command, AgentChatMessage message)
        {
            command.Parameters.AddWithValue("@Id", message.Id);
            command.Parameters.AddWithValue("@AgentId", message.AgentId);
            command.Parameters.AddWithValue("@MessageIndex", message.MessageIndex);
            command.Parameters.AddWithValue("@Role", message.Role);
            // Declaring NVarChar with size -1 binds the text as nvarchar(max), instead of letting
            // AddWithValue infer a size from the string's current length.
            command.Parameters.Add(new SqlParameter("@Content", SqlDbType.NVarChar, -1) { Value = (object)message.Content ?? DBNull.Value });
            command.Parameters.AddWithValue("@Name", (object)message.Name ?? DBNull.Value);
            command.Parameters.AddWithValue("@ToolCallId", (object)message.ToolCallId ?? DBNull.Value);
            command.Parameters.AddWithValue("@MessageType", (object)message.MessageType ?? DBNull.Value);
            command.Parameters.AddWithValue("@IsCompleted", message.IsCompleted);
            command.Parameters.AddWithValue("@InputTokens", message.InputTokens);
            command.Parameters.AddWithValue("@OutputTokens", message.OutputTokens);
            command.Parameters.AddWithValue("@CachedInputTokens", message.CachedInputTokens);
            command.Parameters.AddWithValue("@CacheWriteTokens", message.CacheWriteTokens);
            command.Parameters.AddWithValue("@InputTokenCost", message.InputTokenCost);
            command.Parameters.AddWithValue("@OutputTokenCost", message.OutputTokenCost);
            command.Parameters.AddWithValue("@CachedInputTokenCost", message.CachedInputTokenCost);
            command.Parameters.AddWithValue("@CacheWriteTokenCost", message.CacheWriteTokenCost);
            command.Parameters.AddWithValue("@TotalCost", message.TotalCost);
            // A null currency is stored as "USD", the same default MapMessageFromReader and
            // MapAgentFromReader apply when they read a NULL currency.
            command.Parameters.AddWithValue("@Currency", message.Currency ?? "USD");
            // Boxing a null int? yields null, so the coalesce swaps in DBNull.Value and the column
            // stores NULL rather than zero.
            command.Parameters.AddWithValue("@ResponseTimeMs", (object)message.ResponseTimeMs ?? DBNull.Value);
            command.Parameters.AddWithValue("@CreatedDate", message.CreatedDate);
            // The four long text fields below are bound the same way as Content: nvarchar(max),
            // with NULL when the property is null.
            command.Parameters.Add(new SqlParameter("@EditOperations", SqlDbType.NVarChar, -1) { Value = (object)message.EditOperations ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@LongRunningTaskIds", SqlDbType.NVarChar, -1) { Value = (object)message.LongRunningTaskIds ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@Metadata", SqlDbType.NVarChar, -1) { Value = (object)message.Metadata ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@Reasoning", SqlDbType.NVarChar, -1) { Value = (object)message.Reasoning ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@ReasoningDetails", SqlDbType.NVarChar, -1) { Value = (object)message.ReasoningDetails ?? DBNull.Value });
        }

        /// <summary>
        /// The reader must already be on a row. Id, SessionId, UserId, Status, the dates and all
        /// token and cost totals are cast directly, so a NULL in any of them throws
        /// InvalidCastException. Status goes through Enum.Parse, which is case-sensitive and throws
        /// on text that names no member.
        /// </summary>
        private static Agent MapAgentFromReader(SqlDataReader reader)
        {
            // A NULL Currency reads as "USD" and a NULL CacheMarkerMessageIndex as -1, while the
            // other nullable columns map to null. ProjectId, TaskId, VisibilityMode and NextRunAt
            // are probed with HasColumn first, so a query that does not select them still maps.
            // VisibilityModeValue is also null when the stored text does not parse.
            Agent agent = new Agent
            {
                Id = (Guid)reader["Id"],
                Name = reader["Name"] == DBNull.Value ? null : (string)reader["Name"],
                Description = reader["Description"] == DBNull.Value ? null : (string)reader["Description"],
                SessionId = (Guid)reader["SessionId"],
                UserId = (string)reader["UserId"],
                UserDisplayName = reader["UserDisplayName"] == DBNull.Value ? null : (string)reader["UserDisplayName"],
                ProfileId = reader["ProfileId"] == DBNull.Value ? null : (Guid?)reader["ProfileId"],
                ProfileName = reader["ProfileName"] == DBNull.Value ? null : (string)reader["ProfileName"],
                OriginalProfileId = reader["OriginalProfileId"] == DBNull.Value ? null : (Guid?)reader["OriginalProfileId"],
                Model = reader["Model"] == DBNull.Value ? null : (string)reader["Model"],
                Status = (AgentChatStatus)Enum.Parse(typeof(AgentChatStatus), (string)reader["Status"]),
                CreatedDate = (DateTime)reader["CreatedDate"],
                UpdatedDate = (DateTime)reader["UpdatedDate"],
                LastMessageDate = reader["LastMessageDate"] == DBNull.Value ? null : (DateTime?)reader["LastMessageDate"],
                TotalTokensUsed = (int)reader["TotalTokensUsed"],
                TotalInputTokens = (int)reader["TotalInputTokens"],
                TotalOutputTokens = (int)reader["TotalOutputTokens"],
                TotalCachedInputTokens = (int)reader["TotalCachedInputTokens"],
                TotalCacheWriteTokens = (int)reader["TotalCacheWriteTokens"],
                TotalInputTokenCost = (decimal)reader["TotalInputTokenCost"],
                TotalOutputTokenCost = (decimal)reader["TotalOutputTokenCost"],
                TotalCachedInputTokenCost = (decimal)reader["TotalCachedInputTokenCost"],
                TotalCacheWriteTokenCost = (decimal)reader["TotalCacheWriteTokenCost"],
                TotalCost = (decimal)reader["TotalCost"],
                TotalImageCost = (decimal)reader["TotalImageCost"],
                Currency = reader["Currency"] == DBNull.Value ? "USD" : (string)reader["Currency"],
                MessageCount = (int)reader["MessageCount"],
                CacheMarkerMessageIndex = reader["CacheMarkerMessageIndex"] != DBNull.Value
                    ? (int)reader["CacheMarkerMessageIndex"]
                    : -1,
                CompressionMarkerIndex = reader["CompressionMarkerIndex"] != DBNull.Value
                    ? (int?)reader["CompressionMarkerIndex"]
                    : null,
                CompressedSummary = reader["CompressedSummary"] != DBNull.Value
                    ? (string)reader["CompressedSummary"]
                    : null,
                CostLimit = reader["CostLimit"] != DBNull.Value ? (decimal?)reader["CostLimit"] : null,
                AgentContext = reader["AgentContext"] != DBNull.Value
                    ? (string)reader["AgentContext"]
                    : null,
                Mode = reader["Mode"] != DBNull.Value
                    ? (string)reader["Mode"]
                    : null,
                ParentAgentId = reader["ParentAgentId"] != DBNull.Value
                    ? (Guid?)reader["ParentAgentId"]
                    : null,
                ProjectId = HasColumn(reader, "ProjectId") && reader["ProjectId"] != DBNull.Value
                    ? (Guid?)reader["ProjectId"]
                    : null,
                TaskId = HasColumn(reader, "TaskId") && reader["TaskId"] != DBNull.Value
                    ? (Guid?)reader["TaskId"]
                    : null,
                VisibilityModeValue = HasColumn(reader, "VisibilityMode") && reader["VisibilityMode"] != DBNull.Value
                    ? ParseEnumOrDefault<AgentVisibilityMode>((string)reader["VisibilityMode"])
                    : null,
                StatusMessage = reader["StatusMessage"] != DBNull.Value ? (string)reader["StatusMessage"] : null,
                ContextUsedTokens = reader["ContextUsedTokens"] != DBNull.Value ? (int?)reader["ContextUsedTokens"] : null,
                NextRunAt = HasColumn(reader, "NextRunAt") && reader["NextRunAt"] != DBNull.Value
                    ? (DateTime?)reader["NextRunAt"]
                    : null
            };


            return agent;
        }

        /// <summary>
        /// The row's Id column becomes MemberId. An unparseable PrincipalType falls back to the
        /// enum's default value, and an unparseable AccessLevel falls back to View. A NULL AddedAt
        /// becomes DateTime.MinValue. PrincipalType and AccessLevel are cast straight to string, so
        /// a NULL in either column throws instead of falling back.
        /// </summary>
        private static AgentVisibilityMember MapAgentVisibilityMember(SqlDataReader reader)
        {
            return new AgentVisibilityMember
            {
                MemberId = (Guid)reader["Id"],
                AgentId = (Guid)reader["AgentId"],
                PrincipalType = ParseEnumOrDefault<AgentMemberPrincipalType>((string)reader["PrincipalType"]) ?? default,
                PrincipalIdentifier = reader["PrincipalIdentifier"] == DBNull.Value ? null : (string)reader["PrincipalIdentifier"],
                AccessLevel = ParseEnumOrDefault<AgentAccessLevel>((string)reader["AccessLevel"]) ?? AgentAccessLevel.View,
                AddedBy = reader["AddedBy"] == DBNull.Value ? null : (string)reader["AddedBy"],
                AddedAt = reader["AddedAt"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["AddedAt"]
            };
        }

        /// <summary>
        /// Returns null for null, empty or whitespace input, or for text that does not parse.
        /// Otherwise it returns the parsed value.
        /// </summary>
        private static TEnum? ParseEnumOrDefault<TEnum>(string value) where TEnum : struct
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // ignoreCase is true, so "view" and "VIEW" both parse to the same member.
            // Enum.TryParse also accepts numeric strings, so "7" succeeds even when no member has
            // that value.
            return Enum.TryParse<TEnum>(value, true, out var parsed) ? (TEnum?)parsed : null;
        }

        /// <summary>
        /// Returns the mapped message for the id, or null when no row matches. SELECT * returns
        /// whatever columns the table has, which is why MapMessageFromReader probes its optional
        /// columns.
        /// </summary>
        private async Task<AgentChatMessage> GetMessageByIdAsync(Guid messageId)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand(@"
                    SELECT *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE Id = @Id", connection))
                    {
                        command.Parameters.AddWithValue("@Id", messageId);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Only the first row is read and mapped.
                            if (await reader.ReadAsync())
                            {
                                return MapMessageFromReader(reader);
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting message {messageId}", ex);
                // A bare throw rethrows the original exception with its stack trace after the
                // error is logged.
                throw;
            }
        }

        /// <summary>
        /// Returns null when the agent has no message at that index. If several rows share the same
        /// agent and index, TOP 1 with ORDER BY CreatedDate ASC returns the earliest-created one.
        /// </summary>
        private async Task<AgentChatMessage> GetMessageByAgentAndIndexAsync(Guid agentId, int messageIndex)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand(@"
                    SELECT TOP 1 *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId AND MessageIndex = @MessageIndex
                    ORDER BY CreatedDate ASC", connection))
                    {
                        command.Parameters.AddWithValue("@AgentId", agentId);
                        command.Parameters.AddWithValue("@MessageIndex", messageIndex);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                return MapMessageFromReader(reader);
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting message for agent {agentId} with index {messageIndex}", ex);
                throw;
            }
        }

        /// <summary>
        /// Walks every field name with an ordinal, case-insensitive match, so "reasoning" finds a
        /// column named Reasoning. The cost is linear in FieldCount for each call, and the mappers
        /// call it once or twice for every optional column on every row.
        /// </summary>
        private static bool HasColumn(SqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Id, AgentId, MessageIndex, Role, IsCompleted, the token counts, the base costs and
        /// CreatedDate are cast directly, so NULL in any of them throws. Currency defaults to
        /// "USD". Reasoning and ReasoningDetails map to null, and CacheWriteTokens and
        /// CacheWriteTokenCost map to zero, when the column is missing or NULL.
        /// </summary>
        private static AgentChatMessage MapMessageFromReader(SqlDataReader reader)
        {
            var message = new AgentChatMessage
            {
                Id = (Guid)reader["Id"],
                AgentId = (Guid)reader["AgentId"],
                MessageIndex = (int)reader["MessageIndex"],
                Role = (string)reader["Role"],
                Content = reader["Content"] == DBNull.Value ? null : (string)reader["Content"],
                Name = reader["Name"] == DBNull.Value ? null : (string)reader["Name"],
                ToolCallId = reader["ToolCallId"] == DBNull.Value ? null : (string)reader["ToolCallId"],
                MessageType = reader["MessageType"] == DBNull.Value ? null : (string)reader["MessageType"],
                IsCompleted = (bool)reader["IsCompleted"],
                InputTokens = (int)reader["InputTokens"],
                OutputTokens = (int)reader["OutputTokens"],
                CachedInputTokens = (int)reader["CachedInputTokens"],
                InputTokenCost = (decimal)reader["InputTokenCost"],
                OutputTokenCost = (decimal)reader["OutputTokenCost"],
                CachedInputTokenCost = (decimal)reader["CachedInputTokenCost"],
                TotalCost = (decimal)reader["TotalCost"],
                Currency = reader["Currency"] == DBNull.Value ? "USD" : (string)reader["Currency"],
                ResponseTimeMs = reader["ResponseTimeMs"] == DBNull.Value ? null : (int?)reader["ResponseTimeMs"],
                CreatedDate = (DateTime)reader["CreatedDate"],
                EditOperations = reader["EditOperations"] == DBNull.Value ? null : (string)reader["EditOperations"],
                LongRunningTaskIds = reader["LongRunningTaskIds"] == DBNull.Value ? null : (string)reader["LongRunningTaskIds"],
                Metadata = reader["Metadata"] == DBNull.Value ? null : (string)reader["Metadata"],
                Reasoning = HasColumn(reader, "Reasoning") && reader["Reasoning"] != DBNull.Value ? (string)reader["Reasoning"] : null,
                ReasoningDetails = HasColumn(reader, "ReasoningDetails") && reader["ReasoningDetails"] != DBNull.Value ? (string)reader["ReasoningDetails"] : null,
                // Multi-breakpoint cache columns (with fallbacks for missing columns)
                CacheWriteTokens = HasColumn(reader, "CacheWriteTokens") && reader["CacheWriteTokens"] != DBNull.Value ? (int)reader["CacheWriteTokens"] : 0,
                CacheWriteTokenCost = HasColumn(reader, "CacheWriteTokenCost") && reader["CacheWriteTokenCost"] != DBNull.Value ? (decimal)reader["CacheWriteTokenCost"] : 0m
            };


            return message;
        }



        /// <summary>
        /// Builds a Pending entry with a new Guid and a UTC creation time, inserts it, and then
        /// notifies the target agent's owner. The return value is the locally built object, not a
        /// re-read of the row. Insert errors are logged and rethrown. The notification runs only
        /// after the insert succeeds, and its errors never change the result.
        /// </summary>
        public async Task<AgentPromptQueue> AddPromptToQueueAsync(
            Guid targetAgentId,
            string prompt,
            Guid? sourceAgentId = null,
            string userId = null,
            string data = null,
            int priority = 0,
            DateTime? scheduledFor = null)
        {
            try
            {
                var queueEntry = new AgentPromptQueue
                {
                    Id = Guid.NewGuid(),
                    TargetAgentId = targetAgentId,
                    SourceAgentId = sourceAgentId,
                    UserId = userId,
                    Prompt = prompt,
                    Data = data,
                    Priority = priority,
                    Status = AgentPromptStatus.Pending,
                    CreatedDate = DateTime.UtcNow,
                    ScheduledFor = scheduledFor
                };

                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand(@"
					INSERT INTO [Ixrovik.Agents.PromptQueue]
					(Id, TargetAgentId, SourceAgentId, UserId, Prompt, Data, Priority, Status, CreatedDate, ScheduledFor)
					VALUES
					(@Id, @TargetAgentId, @SourceAgentId, @UserId, @Prompt, @Data, @Priority, @Status, @CreatedDate, @ScheduledFor)", connection))
                    {
                        command.Parameters.AddWithValue("@Id", queueEntry.Id);
                        command.Parameters.AddWithValue("@TargetAgentId", queueEntry.TargetAgentId);
                        // Optional values are coalesced to DBNull.Value so the columns store NULL.
                        // The cast to object is what lets a Guid? and DBNull meet in one ??
                        // expression.
                        command.Parameters.AddWithValue("@SourceAgentId", queueEntry.SourceAgentId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@UserId", queueEntry.UserId ?? (object)DBNull.Value);

                        var promptParam = new SqlParameter("@Prompt", SqlDbType.NVarChar, -1) { Value = queueEntry.Prompt };
                        command.Parameters.Add(promptParam);

                        // Prompt and Data are bound as nvarchar(max) so long prompt text and
                        // payloads are sent without an inferred length.
                        var dataParam = new SqlParameter("@Data", SqlDbType.NVarChar, -1) { Value = queueEntry.Data ?? (object)DBNull.Value };
                        command.Parameters.Add(dataParam);

                        command.Parameters.AddWithValue("@Priority", queueEntry.Priority);
                        // Status is stored as its integer value. GetPendingPromptsAsync filters on
                        // the same integer.
                        command.Parameters.AddWithValue("@Status", (int)queueEntry.Status);
                        command.Parameters.AddWithValue("@CreatedDate", queueEntry.CreatedDate);
                        // GetPendingPromptsAsync compares ScheduledFor against GETUTCDATE(), so
                        // the caller's scheduledFor is treated as a UTC time. A null ScheduledFor
                        // makes the entry due at once.
                        command.Parameters.AddWithValue("@ScheduledFor", queueEntry.ScheduledFor ?? (object)DBNull.Value);

                        await command.ExecuteNonQueryAsync();
                    }
                }

				// Send WebSocket notification to the agent's user
				try
				{
					// Loads the agent without context or visibility members, only to learn which
					// user owns it. No event is sent when the agent is missing or has an empty
					// UserId.
					var targetAgent = await GetAgentAsync(targetAgentId, includeContext: false, includeVisibilityMembers: false);
					if (targetAgent != null && !string.IsNullOrEmpty(targetAgent.UserId))
					{
						var messageId = "agent:prompt:queued";
						// The payload carries ids as strings and dates in the "O" round-trip ISO
						// 8601 format, so the client receives a full copy of the new entry.
						var payload = new AgentPromptQueuedPayload
						{
							AgentId = targetAgentId.ToString(),
							QueueEntry = new AgentPromptQueueEntry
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
							}
						};
						// Pushes the payload to that one user under the "agent:prompt:queued"
						// event name.
						Websockets.SendMessageToUser(messageId, payload, targetAgent.UserId);
					}
				}
				catch (Exception wsEx)
				{
					// Only the exception's message is logged, and the method goes on to return the
					// entry that was already inserted.
					_traceLog.Warn<AgentRepository>($"Failed to send WebSocket notification for queued prompt: {wsEx.Message}");
				}

				return queueEntry;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error adding prompt to queue for agent {targetAgentId}", ex);
                throw;
            }
        }


        /// <summary>
        /// Returns up to limit Pending entries for the agent, with the highest Priority first and
        /// the oldest first within equal priority. For example, entries (priority 5, 10:00), (5,
        /// 09:00) and (0, 08:00) come back as 09:00, 10:00, 08:00. With includeFuture false,
        /// entries whose ScheduledFor is still in the future are left out. The method only reads
        /// and does not claim or change any row.
        /// </summary>
        public async Task<List<AgentPromptQueue>> GetPendingPromptsAsync(Guid agentId, int limit = 100, bool includeFuture = false)
        {
            try
            {
                // TOP takes a parameter, so a limit of 0 returns an empty list.
                var sql = @"
					SELECT TOP (@Limit) Id, TargetAgentId, SourceAgentId, UserId, Prompt, Data, Priority, Status, CreatedDate, ProcessedDate, ScheduledFor
					FROM [Ixrovik.Agents.PromptQueue]
					WHERE TargetAgentId = @AgentId AND Status = @Status";

                // Only fixed SQL text is appended to the query. Every value is still passed as a
                // parameter.
                if (!includeFuture)
                {
                    // Only include prompts that are scheduled for now or in the past
                    sql += " AND (ScheduledFor IS NULL OR ScheduledFor <= GETUTCDATE())";
                }

                // ORDER BY is appended last because it must follow every WHERE condition,
                // whichever branch ran.
                sql += " ORDER BY Priority DESC, CreatedDate ASC";

                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@AgentId", agentId);
                        command.Parameters.AddWithValue("@Status", (int)AgentPromptStatus.Pending);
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
        /// First looks up the prompt's target agent and sends the "agent:prompt:processed" event,
        /// then sets Status to Processed and stamps ProcessedDate. The event is therefore sent
        /// before the row is updated. Returns true when a row was updated and false for an unknown
        /// id. The update does not check the current status, so a second call stamps a new
        /// ProcessedDate and returns true again.
        /// </summary>
        public async Task<bool> MarkPromptProcessedAsync(Guid promptId)
        {
            try
            {
                // Get target agent ID before updating for WebSocket notification
                Guid? targetAgentId = null;
                // This inner try covers both the SELECT and the send. A failed lookup is only a
                // warning, and the update below still runs.
                try
                {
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
                            // ExecuteScalarAsync returns null when no row matches and DBNull.Value
                            // when the column is NULL. Either case skips the notification.
                            if (result != null && result != DBNull.Value)
                            {
                                targetAgentId = (Guid)result;
                            }
                        }
                    }

                    // Send WebSocket notification
                    if (targetAgentId.HasValue)
                    {
                        // The owner lookup is the same one used when queuing, and again no event
                        // is sent when the agent is missing or has no UserId.
                        var targetAgent = await GetAgentAsync(targetAgentId.Value, includeContext: false, includeVisibilityMembers: false);
                        if (targetAgent != null && !string.IsNullOrEmpty(targetAgent.UserId))
                        {
                            var messageId = "agent:prompt:processed";
                            var payload = new AgentPromptProcessedPayload
                            {
                                AgentId = targetAgentId.Value.ToString(),
                                PromptId = promptId.ToString()
                            };
                            Websockets.SendMessageToUser(messageId, payload, targetAgent.UserId);
                        }
                    }
                }
                catch (Exception wsEx)
                {
                    _traceLog.Warn<AgentRepository>($"Failed to send WebSocket notification for processed prompt: {wsEx.Message}");
                }

                // A separate connection is opened for the update, so it runs whether or not the
                // lookup connection succeeded.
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
                        // ProcessedDate is written in UTC, matching the UTC CreatedDate set when
                        // the entry was queued.
                        command.Parameters.AddWithValue("@ProcessedDate", DateTime.UtcNow);

                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        // No matching row gives 0 affected rows, so the method returns false
                        // rather than throwing.
                        return rowsAffected > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error marking prompt {promptId} as processed", ex);
                throw;
            }
        }
    }
}
