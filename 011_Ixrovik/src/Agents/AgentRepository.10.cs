/*
 * Turns SQL Server result rows into Agent, AgentVisibilityMember and AgentChatMessage objects, and
 * runs a few private single-message lookups. The mappers read columns by name and use HasColumn to
 * accept queries that leave out newer columns, putting null or zero in their place. Each message
 * lookup opens its own connection, maps at most one row through MapMessageFromReader, and logs
 * then rethrows any failure. ParseEnumOrDefault and DeserializeContextBreakdown turn stored text
 * into typed values and give null instead of throwing on blank or unreadable input.
 * AddPromptToQueueAsync hands its arguments to AddPromptAsync with a trailing null.
 */
using System.Data.SqlClient;
using Newtonsoft.Json;
using Ixrovik.Models;
using Ixrovik.Providers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Maps the reader's current row, so the caller must already have called Read and got true.
		/// A column read without a HasColumn guard is required: if the query leaves it out, the
		/// indexer throws. A DBNull in a column cast straight to a non-nullable type, such as Id,
		/// SessionId, UserId, Status or the int token totals, throws InvalidCastException. Each
		/// HasColumn guard scans every field, so a row with F fields costs roughly thirty times F
		/// name comparisons.
		/// </summary>
		private static Agent MapAgentFromReader(SqlDataReader reader)
		{
			// Status goes through Enum.Parse, which is case-sensitive and throws on unknown text,
			// while VisibilityMode goes through ParseEnumOrDefault and becomes null instead. A
			// null Currency becomes "USD", and a null CacheMarkerMessageIndex becomes -1 rather
			// than null. TotalReviewTokens is read as long while the other token totals are int,
			// so the column's SQL type must match each cast exactly.
			var model = new Agent
			{
				Id = (Guid)reader["Id"],
				Name = reader["Name"] == DBNull.Value ? null : (string)reader["Name"],
				Description = reader["Description"] == DBNull.Value ? null : (string)reader["Description"],
				SessionId = (Guid)reader["SessionId"],
				InstanceId = HasColumn(reader, "InstanceId") && reader["InstanceId"] != DBNull.Value
					? (string)reader["InstanceId"] : null,
				InstanceAssignedUtc = HasColumn(reader, "InstanceAssignedUtc") && reader["InstanceAssignedUtc"] != DBNull.Value
					? (DateTime?)reader["InstanceAssignedUtc"] : null,
				// We need UserId mapping so the agent can be filtered by user ID.
				UserId = (string)reader["UserId"],

				// OwnerSubjectId (Casdoor subject id of the owner) - may be absent on
				// callers whose projection predates the column.
				OwnerSubjectId = (HasColumn(reader, "OwnerSubjectId") && reader["OwnerSubjectId"] != DBNull.Value)
					? (string)reader["OwnerSubjectId"] : null,
				UserDisplayName = reader["UserDisplayName"] == DBNull.Value ? null : (string)reader["UserDisplayName"],
				ProfileId = reader["ProfileId"] != DBNull.Value ? (Guid?)reader["ProfileId"] : null,
				ProfileName = reader["ProfileName"] == DBNull.Value ? null : (string)reader["ProfileName"],
				OriginalProfileId = reader["OriginalProfileId"] != DBNull.Value ? (Guid?)reader["OriginalProfileId"] : null,
				Model = reader["Model"] == DBNull.Value ? null : (string)reader["Model"],
				Status = (AgentChatStatus)Enum.Parse(typeof(AgentChatStatus), (string)reader["Status"]),

				CreatedDate = (DateTime)reader["CreatedDate"],
				UpdatedDate = (DateTime)reader["UpdatedDate"],
				LastMessageDate = reader["LastMessageDate"] != DBNull.Value ? (DateTime?)reader["LastMessageDate"] : null,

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
				// Older Agent SQL shapes (notably direct agent lookups) do not
				// project the review-token columns. Keep those call sites
				// compatible; dedicated subtree queries select the columns.
				TotalReviewCost = (HasColumn(reader, "TotalReviewCost") && reader["TotalReviewCost"] != DBNull.Value)
					? (decimal)reader["TotalReviewCost"]
					: 0m,
				TotalReviewTokens = (HasColumn(reader, "TotalReviewTokens") && reader["TotalReviewTokens"] != DBNull.Value)
					? (long)reader["TotalReviewTokens"]
					: 0L,
				DescendantCost = (HasColumn(reader, "DescendantCost") && reader["DescendantCost"] != DBNull.Value)
					? (decimal)reader["DescendantCost"]
					: 0m,
				TotalMarkupCost = (HasColumn(reader, "TotalMarkupCost") && reader["TotalMarkupCost"] != DBNull.Value) ? (decimal)reader["TotalMarkupCost"] : 0m,
				TotalReportedCost = (HasColumn(reader, "TotalReportedCost") && reader["TotalReportedCost"] != DBNull.Value) ? (decimal)reader["TotalReportedCost"] : 0m,
				TotalInputAudioTokens = (HasColumn(reader, "TotalInputAudioTokens") && reader["TotalInputAudioTokens"] != DBNull.Value) ? (int)reader["TotalInputAudioTokens"] : 0,
				TotalOutputAudioTokens = (HasColumn(reader, "TotalOutputAudioTokens") && reader["TotalOutputAudioTokens"] != DBNull.Value) ? (int)reader["TotalOutputAudioTokens"] : 0,
				TotalOutputImageTokens = (HasColumn(reader, "TotalOutputImageTokens") && reader["TotalOutputImageTokens"] != DBNull.Value) ? (int)reader["TotalOutputImageTokens"] : 0,
				TotalReasoningTokens = (HasColumn(reader, "TotalReasoningTokens") && reader["TotalReasoningTokens"] != DBNull.Value) ? (int)reader["TotalReasoningTokens"] : 0,
				TotalInputAudioCost = (HasColumn(reader, "TotalInputAudioCost") && reader["TotalInputAudioCost"] != DBNull.Value) ? (decimal)reader["TotalInputAudioCost"] : 0m,
				TotalOutputAudioCost = (HasColumn(reader, "TotalOutputAudioCost") && reader["TotalOutputAudioCost"] != DBNull.Value) ? (decimal)reader["TotalOutputAudioCost"] : 0m,
				TotalOutputImageCost = (HasColumn(reader, "TotalOutputImageCost") && reader["TotalOutputImageCost"] != DBNull.Value) ? (decimal)reader["TotalOutputImageCost"] : 0m,
				Currency = reader["Currency"] == DBNull.Value ? "USD" : (string)reader["Currency"],
				MessageCount = (int)reader["MessageCount"],
				CacheMarkerMessageIndex = reader["CacheMarkerMessageIndex"] == DBNull.Value ? -1 : (int)reader["CacheMarkerMessageIndex"],
				CompressionMarkerIndex = reader["CompressionMarkerIndex"] != DBNull.Value ? (int?)reader["CompressionMarkerIndex"] : null,
				CompressedSummary = reader["CompressedSummary"] == DBNull.Value ? null : (string)reader["CompressedSummary"],
				CostLimit = reader["CostLimit"] != DBNull.Value ? (decimal?)reader["CostLimit"] : null,

				// Agent-specific properties
				AgentContext = reader["AgentContext"] == DBNull.Value ? null : (string)reader["AgentContext"],
				Mode = reader["Mode"] == DBNull.Value ? null : (string)reader["Mode"],
				ReasoningEffort = (HasColumn(reader, "ReasoningEffort") && reader["ReasoningEffort"] != DBNull.Value)
					? (string)reader["ReasoningEffort"] : null,
				ParentAgentId = reader["ParentAgentId"] != DBNull.Value ? (Guid?)reader["ParentAgentId"] : null,
				ProjectId = (HasColumn(reader, "ProjectId") && reader["ProjectId"] != DBNull.Value) ? (Guid?)reader["ProjectId"] : null,
				TaskId = (HasColumn(reader, "TaskId") && reader["TaskId"] != DBNull.Value) ? (Guid?)reader["TaskId"] : null,
				VisibilityModeValue = (HasColumn(reader, "VisibilityMode") && reader["VisibilityMode"] != DBNull.Value)
									? ParseEnumOrDefault<AgentVisibilityMode>((string)reader["VisibilityMode"])
									: null,
				StatusMessage = reader["StatusMessage"] == DBNull.Value ? null : (string)reader["StatusMessage"],
				ContextUsedTokens = reader["ContextUsedTokens"] != DBNull.Value ? (int?)reader["ContextUsedTokens"] : null,
				ContextBreakdown = (HasColumn(reader, "ContextBreakdownJson") && reader["ContextBreakdownJson"] != DBNull.Value)
					? DeserializeContextBreakdown((string)reader["ContextBreakdownJson"]) : null,
				NextRunAt = (HasColumn(reader, "NextRunAt") && reader["NextRunAt"] != DBNull.Value)
					? (DateTime?)reader["NextRunAt"] : null
			};

			return model;
		}

		/// <summary>
		/// Returns null for null, empty or whitespace text; otherwise Newtonsoft parses a flat JSON
		/// object of integers. For example {"system":1200,"tools":300} yields a two-entry
		/// dictionary. The JSON literal null also yields null.
		/// </summary>
		private static Dictionary<string, int> DeserializeContextBreakdown(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}
			// The bare catch swallows every exception, including a non-numeric value or a number
			// too large for int, and leaves ContextBreakdown null while the rest of the agent
			// still maps.
			try
			{
				return JsonConvert.DeserializeObject<Dictionary<string, int>>(json);
			}
			catch
			{
				// Malformed or unexpected JSON never breaks agent hydration;
				// the breakdown is purely an observability aid.
				return null;
			}
		}

		/// <summary>
		/// The row's Id column becomes MemberId. Unknown or blank PrincipalType text falls back to
		/// the enum's default value, which is the member equal to zero. AccessLevel falls back to
		/// View. A null AddedAt becomes DateTime.MinValue. PrincipalType and AccessLevel are cast
		/// to string without a DBNull check, so a NULL in either column throws.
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
				AddedAt = reader["AddedAt"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["AddedAt"],

				// PrincipalSubjectId / AddedBySubjectId may be absent on callers whose
				// projection predates them. Defaults to null.
				PrincipalSubjectId = (HasColumn(reader, "PrincipalSubjectId") && reader["PrincipalSubjectId"] != DBNull.Value)
					? (string)reader["PrincipalSubjectId"] : null,
				AddedBySubjectId = (HasColumn(reader, "AddedBySubjectId") && reader["AddedBySubjectId"] != DBNull.Value)
					? (string)reader["AddedBySubjectId"] : null,
			};
		}

		/// <summary>
		/// Matches names without regard to case, so "edit" would parse to a member named Edit.
		/// Enum.TryParse also accepts numeric strings such as "7" and returns that value even when
		/// no member is defined for it, so the result is not always a named member.
		/// </summary>
		private static TEnum? ParseEnumOrDefault<TEnum>(string value) where TEnum : struct
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;
			if (Enum.TryParse<TEnum>(value, ignoreCase: true, out var result))
				return result;
			return null;
		}

		/// <summary>
		/// SELECT * returns every column of the message table, so the guarded optional columns are
		/// present whenever the table has them. The method returns null when no row matches. A
		/// failure is logged with the message id and rethrown with throw, which keeps the original
		/// stack trace.
		/// </summary>
		private async Task<AgentChatMessage?> GetMessageByIdAsync(Guid messageId)
		{
			try
			{
				using var connection = new SqlConnection(_connectionString);
				await connection.OpenAsync();

				using var command = new SqlCommand(@"
                    SELECT *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE Id = @Id", connection);

				command.Parameters.AddWithValue("@Id", messageId);

				// Only the first row is read and mapped; any further rows are ignored when the
				// reader is disposed.
				using var reader = await command.ExecuteReaderAsync();
				if (await reader.ReadAsync())
				{
					return MapMessageFromReader(reader);
				}

				return null;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting message {messageId}", ex);
				throw;
			}
		}

		/// <summary>
		/// The CASE around EXISTS always yields exactly one bit value, which Convert.ToBoolean
		/// turns into true or false. The NOLOCK hint reads without shared locks, so the answer can
		/// reflect rows from transactions that have not yet committed. Unlike the other lookups
		/// here, this method has no catch, so errors reach the caller without being logged.
		/// </summary>
		private async Task<bool> MessageExistsAsync(Guid messageId)
		{
			using var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT CASE WHEN EXISTS
				(
					SELECT 1 FROM [Ixrovik.Agents.Messages] WITH (NOLOCK) WHERE [Id] = @Id
				) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END;", connection);
			command.Parameters.AddWithValue("@Id", messageId);
			// The connection is opened after the command is built; it only has to be open before
			// ExecuteScalarAsync runs.
			await connection.OpenAsync();
			return Convert.ToBoolean(await command.ExecuteScalarAsync());
		}

		/// <summary>
		/// Fetches a message by agent and position rather than by id. If several rows share the
		/// same AgentId and MessageIndex, TOP 1 with ORDER BY CreatedDate ASC returns the earliest.
		/// For example, rows at index 4 created at 10:00 and 10:05 give the 10:00 row. Returns null
		/// when nothing matches, and logs then rethrows on failure.
		/// </summary>
		private async Task<AgentChatMessage?> GetMessageByAgentAndIndexAsync(Guid agentId, int messageIndex)
		{
			try
			{
				using var connection = new SqlConnection(_connectionString);
				await connection.OpenAsync();

				using var command = new SqlCommand(@"
                    SELECT TOP 1 *
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId AND MessageIndex = @MessageIndex
                    ORDER BY CreatedDate ASC", connection);

				command.Parameters.AddWithValue("@AgentId", agentId);
				command.Parameters.AddWithValue("@MessageIndex", messageIndex);

				using var reader = await command.ExecuteReaderAsync();
				if (await reader.ReadAsync())
				{
					return MapMessageFromReader(reader);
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
		/// Compares names without regard to case and stops at the first match. It returns false
		/// when the reader has no fields. The cost grows with FieldCount because no lookup table is
		/// kept between calls.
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
		/// Columns up to Metadata are read without guards and must be present; Role, IsCompleted
		/// and the token and cost columns also must not be NULL. The turn, attempt, run, provider
		/// and reasoning columns are guarded so rows from queries without them still map.
		/// ReasoningTokens stays null when absent, whereas CacheWriteTokens and CacheWriteTokenCost
		/// become 0, so callers cannot tell a missing cache-write value from a real zero.
		/// </summary>
		private static AgentChatMessage MapMessageFromReader(SqlDataReader reader)
		{
			return new AgentChatMessage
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
				ResponseTimeMs = reader["ResponseTimeMs"] != DBNull.Value ? (int?)reader["ResponseTimeMs"] : null,
				CreatedDate = (DateTime)reader["CreatedDate"],
				EditOperations = reader["EditOperations"] == DBNull.Value ? null : (string)reader["EditOperations"],
				LongRunningTaskIds = reader["LongRunningTaskIds"] == DBNull.Value ? null : (string)reader["LongRunningTaskIds"],
				Metadata = reader["Metadata"] == DBNull.Value ? null : (string)reader["Metadata"],

				// Logical turn / attempt / run identifiers (nullable for pre-migration rows)
				RequestId = (HasColumn(reader, "RequestId") && reader["RequestId"] != DBNull.Value)
					? (Guid?)reader["RequestId"] : null,
				LogicalTurnId = (HasColumn(reader, "LogicalTurnId") && reader["LogicalTurnId"] != DBNull.Value)
					? (Guid?)reader["LogicalTurnId"] : null,
				AttemptId = (HasColumn(reader, "AttemptId") && reader["AttemptId"] != DBNull.Value)
					? (Guid?)reader["AttemptId"] : null,
				RunId = (HasColumn(reader, "RunId") && reader["RunId"] != DBNull.Value)
					? (Guid?)reader["RunId"] : null,
				ModelItemId = (HasColumn(reader, "ModelItemId") && reader["ModelItemId"] != DBNull.Value)
					? (Guid?)reader["ModelItemId"] : null,
				ProviderItemId = (HasColumn(reader, "ProviderItemId") && reader["ProviderItemId"] != DBNull.Value)
					? (Guid?)reader["ProviderItemId"] : null,
				ModelName = (HasColumn(reader, "ModelName") && reader["ModelName"] != DBNull.Value)
					? (string)reader["ModelName"] : null,
				ProviderName = (HasColumn(reader, "ProviderName") && reader["ProviderName"] != DBNull.Value)
					? (string)reader["ProviderName"] : null,
				TimeToFirstChunkMs = (HasColumn(reader, "TimeToFirstChunkMs") && reader["TimeToFirstChunkMs"] != DBNull.Value)
					? (int?)reader["TimeToFirstChunkMs"] : null,
				ReasoningTokens = (HasColumn(reader, "ReasoningTokens") && reader["ReasoningTokens"] != DBNull.Value)
					? (int?)reader["ReasoningTokens"] : null,
				ProviderUsageJson = (HasColumn(reader, "ProviderUsageJson") && reader["ProviderUsageJson"] != DBNull.Value)
					? (string)reader["ProviderUsageJson"] : null,
				Reasoning = (HasColumn(reader, "Reasoning") && reader["Reasoning"] != DBNull.Value)
					? (string)reader["Reasoning"] : null,
				ReasoningDetails = (HasColumn(reader, "ReasoningDetails") && reader["ReasoningDetails"] != DBNull.Value)
					? (string)reader["ReasoningDetails"] : null,
				CacheWriteTokens = (HasColumn(reader, "CacheWriteTokens") && reader["CacheWriteTokens"] != DBNull.Value)
					? (int)reader["CacheWriteTokens"] : 0,
				CacheWriteTokenCost = (HasColumn(reader, "CacheWriteTokenCost") && reader["CacheWriteTokenCost"] != DBNull.Value)
					? (decimal)reader["CacheWriteTokenCost"] : 0m
			};
		}

		/// <summary>
		/// Passes every argument through unchanged and adds null as AddPromptAsync's final
		/// argument. With the defaults, the prompt has no source agent, user or data, priority 0,
		/// and no scheduled time. The task from AddPromptAsync is returned directly rather than
		/// awaited, so this method has no async state machine of its own.
		/// </summary>
		public Task<AgentPromptQueue> AddPromptToQueueAsync(Guid targetAgentId, string prompt,
				Guid? sourceAgentId = null,
				string? userId = null,
				string? data = null,
				int priority = 0,
				DateTime? scheduledFor = null)
		{
			return AddPromptAsync(targetAgentId, prompt,
					sourceAgentId, userId, data,
					priority, scheduledFor, null);
		}
	}
}
