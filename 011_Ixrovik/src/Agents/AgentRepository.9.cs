/*
 * Maps agent data between domain objects and SQL Server parameters and rows for this part of the
 * AgentRepository. Two static helpers put every field of an Agent or an AgentChatMessage onto a
 * SqlCommand as a named parameter. The SQL text of that command must use the same names. Null
 * values become DBNull, and long text columns are typed as nvarchar(max).
 * MapAgentSummaryFromReader does the reverse for one reader row and rebuilds an AgentSummary.
 * CurrentSubjectIdFor reads the injected user context and returns the caller's subject ID only
 * when it belongs to the requested user name.
 */
using System.Data.SqlClient;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Users;
using System.Data;

namespace Ixrovik.Agents
{
    /// <summary>
    /// SQL-based repository for agent operations
    /// </summary>
    public partial class AgentRepository : IAgentRepository
    {
        private static void AddAgentParameters(SqlCommand command, Agent agent)
        {
            command.Parameters.AddWithValue("@Id", agent.Id);
            // A parameter whose Value is null counts as not supplied in ADO.NET, so each nullable
            // reference is swapped for DBNull.Value. The (object) cast gives both sides of ?? the
            // common type object.
            command.Parameters.AddWithValue("@Name", agent.Name ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Description", agent.Description ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@SessionId", agent.SessionId);
            command.Parameters.AddWithValue("@UserId", agent.UserId);
            command.Parameters.AddWithValue("@OwnerSubjectId", agent.OwnerSubjectId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@UserDisplayName", agent.UserDisplayName ?? (object)DBNull.Value);
            // Nullable value types such as Guid? are boxed to object? first, so an empty Guid?
            // becomes a null reference and falls through to DBNull.
            command.Parameters.AddWithValue("@ProfileId", (object?)agent.ProfileId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ProfileName", agent.ProfileName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@OriginalProfileId", (object?)agent.OriginalProfileId ?? DBNull.Value);
            command.Parameters.AddWithValue("@Model", agent.Model ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Mode", agent.Mode ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ReasoningEffort", agent.ReasoningEffort ?? (object)DBNull.Value);
            // The status is stored as the enum member's name. MapAgentSummaryFromReader turns it
            // back with Enum.Parse, so renaming an AgentChatStatus member stops older rows from
            // loading.
            command.Parameters.AddWithValue("@Status", agent.Status.ToString());
            command.Parameters.AddWithValue("@CreatedDate", agent.CreatedDate);
            command.Parameters.AddWithValue("@UpdatedDate", agent.UpdatedDate);
            command.Parameters.AddWithValue("@CostLimit", agent.CostLimit ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ParentAgentId", (object?)agent.ParentAgentId ?? DBNull.Value);
            command.Parameters.AddWithValue("@StatusMessage", agent.StatusMessage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ProjectId", (object?)agent.ProjectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@TaskId", (object?)agent.TaskId ?? DBNull.Value);
            // When VisibilityModeValue is null, ?. gives null and the column gets DBNull.
            // Otherwise the enum name is stored, and the reader path turns it back with
            // ParseEnumOrDefault.
            command.Parameters.AddWithValue("@VisibilityMode", agent.VisibilityModeValue?.ToString() ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@InstanceId", agent.InstanceId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@InstanceAssignedUtc", (object?)agent.InstanceAssignedUtc ?? DBNull.Value);
            // Setting the type with size -1 makes this nvarchar(max). AddWithValue would instead
            // infer the type and length from each value.
            command.Parameters.Add(new SqlParameter("@AgentContext", SqlDbType.NVarChar, -1) { Value = (object?)agent.AgentContext ?? DBNull.Value });
        }

        /// <summary>
        /// Returns the current user's SubjectId only when the context is authenticated and its user
        /// name matches userName, ignoring case. For example, a context user "Alice" asked about
        /// "alice" returns the subject ID, while "bob" returns null.
        /// </summary>
        private string? CurrentSubjectIdFor(string userName)
        {
            // When _userContext is null, ?. yields null, and null != true is true, so a missing
            // context takes the same null path as an unauthenticated one. The name comparison is
            // ordinal and ignores case, not culture-aware.
            if (_userContext?.IsAuthenticated != true ||
                !string.Equals(_userContext.UserName, userName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Even after a match, the result can still be null if the context holds no subject ID.
            return _userContext.SubjectId;
        }

        /// <summary>
        /// Adds one parameter for each persisted AgentChatMessage field, using the same
        /// null-to-DBNull rule as AddAgentParameters.
        /// </summary>
        private static void AddMessageParameters(SqlCommand command, AgentChatMessage message)
        {
            command.Parameters.AddWithValue("@RequestId", message.RequestId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@LogicalTurnId", message.LogicalTurnId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@AttemptId", message.AttemptId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RunId", message.RunId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ModelItemId", message.ModelItemId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ProviderItemId", message.ProviderItemId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ModelName", message.ModelName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ProviderName", message.ProviderName ?? (object)DBNull.Value);
            // For nullable numbers such as int?, ?? with an object operand boxes the underlying
            // value when present and otherwise yields DBNull.
            command.Parameters.AddWithValue("@TimeToFirstChunkMs", message.TimeToFirstChunkMs ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ReasoningTokens", message.ReasoningTokens ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ProviderUsageJson", message.ProviderUsageJson ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Id", message.Id);
            command.Parameters.AddWithValue("@AgentId", message.AgentId);
            command.Parameters.AddWithValue("@MessageIndex", message.MessageIndex);
            command.Parameters.AddWithValue("@Role", message.Role);
            command.Parameters.Add(new SqlParameter("@Content", SqlDbType.NVarChar, -1) { Value = (object?)message.Content ?? DBNull.Value });
            command.Parameters.AddWithValue("@Name", message.Name ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ToolCallId", message.ToolCallId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MessageType", message.MessageType ?? (object)DBNull.Value);
            // The completion flag and the token and cost columns below are passed as they are,
            // with no DBNull substitution.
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
            // A missing currency is written as "USD", the same default MapAgentSummaryFromReader
            // applies when reading a NULL Currency.
            command.Parameters.AddWithValue("@Currency", message.Currency ?? "USD");
            command.Parameters.AddWithValue("@ResponseTimeMs", (object?)message.ResponseTimeMs ?? DBNull.Value);
            command.Parameters.AddWithValue("@CreatedDate", message.CreatedDate);
            // The edit operations, long-running task IDs, metadata and reasoning text are all
            // bound as nvarchar(max), so their length is not fixed by the first value bound.
            command.Parameters.Add(new SqlParameter("@EditOperations", SqlDbType.NVarChar, -1) { Value = (object?)message.EditOperations ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@LongRunningTaskIds", SqlDbType.NVarChar, -1) { Value = (object?)message.LongRunningTaskIds ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@Metadata", SqlDbType.NVarChar, -1) { Value = (object?)message.Metadata ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@Reasoning", SqlDbType.NVarChar, -1) { Value = (object?)message.Reasoning ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@ReasoningDetails", SqlDbType.NVarChar, -1) { Value = (object?)message.ReasoningDetails ?? DBNull.Value });
        }

        /// <summary>
        /// Builds an AgentSummary from the reader's current row, so the caller must have already
        /// called Read. Every column named here must be in the result set except TotalReviewCost,
        /// TotalReviewTokens and DescendantCost, which are checked with HasColumn.
        /// </summary>
        private static AgentSummary MapAgentSummaryFromReader(SqlDataReader reader)
        {
            // Casts are direct, so a column whose SQL type does not match the cast throws
            // InvalidCastException. For example, TotalTokensUsed must come back as int, while
            // TotalReviewTokens must come back as a bigint read as long. Nullable columns are
            // compared with DBNull before casting. Optional aggregate columns fall back to zero
            // when the query leaves them out or returns NULL: a query without DescendantCost
            // yields DescendantCost = 0m. Status uses Enum.Parse and throws on text that is not an
            // AgentChatStatus name. VisibilityMode instead goes through ParseEnumOrDefault, and a
            // NULL Currency reads as "USD".
            return new AgentSummary
            {
                Id = reader.GetGuid(reader.GetOrdinal("Id")),
                Name = reader["Name"] == DBNull.Value ? null : (string)reader["Name"],
                Description = reader["Description"] == DBNull.Value ? null : (string)reader["Description"],
                SessionId = reader.GetGuid(reader.GetOrdinal("SessionId")),
                InstanceId = reader["InstanceId"] == DBNull.Value ? null : (string)reader["InstanceId"],
                InstanceAssignedUtc = reader["InstanceAssignedUtc"] != DBNull.Value ? (DateTime)reader["InstanceAssignedUtc"] : null,
                UserId = (string)reader["UserId"],
                OwnerSubjectId = reader["OwnerSubjectId"] == DBNull.Value ? null : (string)reader["OwnerSubjectId"],
                UserDisplayName = reader["UserDisplayName"] == DBNull.Value ? null : (string)reader["UserDisplayName"],
                ProfileId = reader["ProfileId"] != DBNull.Value ? (Guid)reader["ProfileId"] : (Guid?)null,
                ProfileName = reader["ProfileName"] == DBNull.Value ? null : (string)reader["ProfileName"],
                OriginalProfileId = reader["OriginalProfileId"] != DBNull.Value ? (Guid)reader["OriginalProfileId"] : (Guid?)null,
                Model = reader["Model"] == DBNull.Value ? null : (string)reader["Model"],
                Mode = reader["Mode"] == DBNull.Value ? null : (string)reader["Mode"],
                Status = (AgentChatStatus)Enum.Parse(typeof(AgentChatStatus), (string)reader["Status"]),
                CreatedDate = (DateTime)reader["CreatedDate"],
                UpdatedDate = (DateTime)reader["UpdatedDate"],
                LastMessageDate = reader["LastMessageDate"] != DBNull.Value ? (DateTime)reader["LastMessageDate"] : null,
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
                TotalReviewCost = HasColumn(reader, "TotalReviewCost") && reader["TotalReviewCost"] != DBNull.Value ? (decimal)reader["TotalReviewCost"] : 0m,
                TotalReviewTokens = HasColumn(reader, "TotalReviewTokens") && reader["TotalReviewTokens"] != DBNull.Value ? (long)reader["TotalReviewTokens"] : 0L,
                DescendantCost = HasColumn(reader, "DescendantCost") && reader["DescendantCost"] != DBNull.Value ? (decimal)reader["DescendantCost"] : 0m,
                TotalMarkupCost = (decimal)reader["TotalMarkupCost"],
                TotalReportedCost = (decimal)reader["TotalReportedCost"],
                TotalInputAudioTokens = (int)reader["TotalInputAudioTokens"],
                TotalOutputAudioTokens = (int)reader["TotalOutputAudioTokens"],
                TotalOutputImageTokens = (int)reader["TotalOutputImageTokens"],
                TotalReasoningTokens = (int)reader["TotalReasoningTokens"],
                TotalInputAudioCost = (decimal)reader["TotalInputAudioCost"],
                TotalOutputAudioCost = (decimal)reader["TotalOutputAudioCost"],
                TotalOutputImageCost = (decimal)reader["TotalOutputImageCost"],
                Currency = reader["Currency"] == DBNull.Value ? "USD" : (string)reader["Currency"],
                MessageCount = (int)reader["MessageCount"],
                ParentAgentId = reader["ParentAgentId"] != DBNull.Value ? (Guid)reader["ParentAgentId"] : (Guid?)null,
                ProjectId = reader["ProjectId"] != DBNull.Value ? (Guid)reader["ProjectId"] : (Guid?)null,
                TaskId = reader["TaskId"] != DBNull.Value ? (Guid)reader["TaskId"] : (Guid?)null,
                CostLimit = reader["CostLimit"] != DBNull.Value ? (decimal)reader["CostLimit"] : (decimal?)null,
                VisibilityModeValue = reader["VisibilityMode"] != DBNull.Value
                    ? ParseEnumOrDefault<AgentVisibilityMode>((string)reader["VisibilityMode"])
                    : (AgentVisibilityMode?)null,
                StatusMessage = reader["StatusMessage"] == DBNull.Value ? null : (string)reader["StatusMessage"],
                NextRunAt = reader["NextRunAt"] != DBNull.Value ? (DateTime)reader["NextRunAt"] : (DateTime?)null
            };
        }
    }
}
