/*
 * Reads and writes agent rows, their cost and token totals, and the tool calls and rich tool
 * content stored under an agent's messages, using one SQL Server connection per public call. Cost
 * increments also add the same amount to each ancestor's DescendantCost in the same batch, walking
 * ParentAgentId links up to a depth limit. The resulting ancestor changes are read back from the
 * command afterwards. Several writes check the schema first and fall back to older column or table
 * layouts when newer ones are absent. Pruning a tool call and deleting its rich content run in one
 * transaction, so both happen or neither does.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Models;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents {
    public partial class AgentRepository: IAgentRepository {

        /// <summary>
        /// Returns stored ContentJson keyed by ToolCallId, only for rows whose message belongs to
        /// the given agent. Keys compare case-insensitively, and rows with a blank id or blank
        /// content are dropped. A null, empty or all-blank id list returns an empty dictionary
        /// without opening a connection.
        /// </summary>
        public async Task<Dictionary<string, string>> GetToolCallRichContentAsync(Guid agentId, IEnumerable<string> toolCallIds) {
            // Blank ids are removed and duplicates that differ only in case are merged, so ["a",
            // "A", " "] becomes ["a"] and only one parameter is bound for it.
            var ids = toolCallIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            if (!ids.Any()) {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                // On a schema without the rich content table there is nothing to read, so callers
                // get an empty result rather than a SQL error.
                if (!await ToolCallRichContentTableExistsAsync(connection)) {
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                // Builds one placeholder per id so the values stay parameterised; three ids give
                // "@ToolCallId0,@ToolCallId1,@ToolCallId2", matching the names bound in the loop
                // below.
                var parameters = string.Join(",", ids.Select((_, index) => $"@ToolCallId{index}"));
                var commandText = $@"
						SELECT rc.ToolCallId, rc.ContentJson
						FROM [Ixrovik.Agents.ToolCallRichContent] rc
						INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = rc.MessageId
						WHERE m.AgentId = @AgentId
						  AND rc.ToolCallId IN ({parameters})";

                using var command = new SqlCommand(commandText, connection);
                command.Parameters.AddWithValue("@AgentId", agentId);
                for (var i = 0; i < ids.Count; i++) {
                    command.Parameters.AddWithValue($"@ToolCallId{i}", ids[i]);
                }

                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using var reader = await command.ExecuteReaderAsync();
                // If two rows share a ToolCallId (differing only in case, or under different
                // messages), the later row read overwrites the earlier one.
                while (await reader.ReadAsync()) {
                    var id = reader["ToolCallId"] == DBNull.Value ? null : (string)reader["ToolCallId"];
                    var contentJson = reader["ContentJson"] == DBNull.Value ? null : (string)reader["ContentJson"];
                    if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(contentJson)) {
                        result[id] = contentJson;
                    }
                }
                return result;
            } catch (Exception ex) {
                _traceLog.Error<AgentRepository>($"Error loading rich tool content for agent {agentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when a row was removed; a missing id returns false and publishes
        /// nothing.
        /// </summary>
        public async Task<bool> DeleteAgentAsync(Guid agentId) {
            try {
                const string sql = "DELETE FROM [Ixrovik.Agents] WHERE Id = @Id";

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@Id", agentId);

                var rowsAffected = await command.ExecuteNonQueryAsync();
                // Access invalidation is sent only after an actual delete, so listeners are not
                // told about agents that never existed.
                if (rowsAffected > 0) {
                    PublishAgentAccessInvalidation(agentId);
                }
                return rowsAffected > 0;
            } catch (Exception ex) {
                _traceLog.Error<AgentRepository>($"Error deleting agent chat {agentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Looks the hub up through the service locator; when there is no provider or the hub is
        /// not registered, nothing is published and no error is raised.
        /// </summary>
        private static void PublishAgentAccessInvalidation(Guid agentId) {
            var hub = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(
                typeof(Ixrovik.Ai.AgentAccessInvalidationHub)) as Ixrovik.Ai.AgentAccessInvalidationHub;
            hub?.PublishInvalidation(agentId);
        }

        /// <summary>
        /// Pages a profile's agents, most recently active first, with optional status and
        /// name/description filters, and can attach each agent's messages.
        /// </summary>
        public async Task<List<Agent>> GetAgentsByProfileIdAsync(Guid profileId, int skip = 0, int limit = 50, string searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false) {
            try {
                var whereClause = "WHERE ProfileId = @ProfileId";
                if (excludeClosedAndCancelled) {
                    // Both statuses are compared as strings: Closed comes from the enum name and
                    // Cancelled is a literal, and each placeholder is bound only under the same
                    // flag.
                    whereClause += " AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
                }
                // The same placeholder is used for both columns, so one bound value serves the OR;
                // it is bound below only when the term is non-empty.
                if (!string.IsNullOrEmpty(searchTerm)) {
                    whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
                }

                // NextRunAt is the earliest ScheduledFor among queue entries with Status 0
                // targeting this agent, or NULL when there are none. Ordering falls back to
                // UpdatedDate for agents with no LastMessageDate; OFFSET/FETCH with skip 0 and
                // limit 50 returns rows 1 to 50.
                var sql = $@"
				SELECT *,
				(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				FROM [Ixrovik.Agents]
				{whereClause}
				ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC
				OFFSET @Skip ROWS
				FETCH NEXT @Limit ROWS ONLY";

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@ProfileId", profileId);
                command.Parameters.AddWithValue("@Skip", skip);
                command.Parameters.AddWithValue("@Limit", limit);
                if (excludeClosedAndCancelled) {
                    command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
                    command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
                }
                if (!string.IsNullOrEmpty(searchTerm)) {
                    // Wraps the term for a contains-match, so "plan" matches any name or
                    // description with "plan" anywhere in it.
                    command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
                }

                var agents = new List<Agent>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync()) {
                    var agent = MapAgentFromReader(reader);

                    if (includeMessages) {
                        // Messages are loaded one agent at a time, up to 10000 each, while this
                        // reader is still open, so the cost grows with page size.
                        agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0);
                    }

                    agents.Add(agent);
                }

                return agents;
            } catch (Exception ex) {
                _traceLog.Error<AgentRepository>($"Error getting agents by profile {profileId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Counts a user's agents under the same optional name/description search, with an optional
        /// exact status match.
        /// </summary>
        public async Task<int> CountAgentsForUserAsync(string userId, string searchTerm = null, AgentChatStatus? status = null) {
            try {
                var whereClause = "WHERE UserId = @UserId";
                if (status.HasValue) {
                    whereClause += " AND Status = @Status";
                }
                if (!string.IsNullOrEmpty(searchTerm)) {
                    whereClause += " AND (Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
                }

                var sql = $@"
				SELECT COUNT(*)
				FROM [Ixrovik.Agents]
				{whereClause}";

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@UserId", userId);
                if (status.HasValue) {
                    // ToString on the nullable enum yields the status name, matching how statuses
                    // are compared elsewhere as strings.
                    command.Parameters.AddWithValue("@Status", status.ToString());
                }
                if (!string.IsNullOrEmpty(searchTerm)) {
                    command.Parameters.AddWithValue("@SearchTerm", $"%{searchTerm}%");
                }

                // ExecuteScalarAsync returns the single COUNT(*) value, converted to int.
                return Convert.ToInt32(await command.ExecuteScalarAsync());
            } catch (Exception ex) {
                _traceLog.Error<AgentRepository>($"Error counting agents for user {userId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Adds the image cost to both TotalImageCost and TotalCost, then rolls the same amount
        /// into every ancestor's DescendantCost in the same batch. Errors propagate without being
        /// logged here. If the agent does not exist, no ancestor is found, the loop never runs and
        /// the method returns false.
        /// </summary>
        public async Task<bool> IncrementAgentImageCostAsync(Guid agentId, decimal imageCost) {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(@"
                UPDATE [Ixrovik.Agents]
                SET
                    TotalImageCost = TotalImageCost + @ImageCost,
                    TotalCost = TotalCost + @ImageCost,
                    UpdatedDate = @UpdatedDate
                WHERE Id = @Id;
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
", connection);
            // The rollup variables the batch reads (@RollupCost, @RollupAgentId, @RollupMaxDepth,
            // @RollupAncestors) are not bound in this method; AddDescendantCostRollupParameters
            // supplies them.
            command.Parameters.AddWithValue("@Id", agentId);
            command.Parameters.AddWithValue("@ImageCost", imageCost);
            command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
            // Example: cost 0.25 on agent C with parent B and grandparent A adds 0.25 to B and
            // then to A, appending "B:newcost;A:newcost;" to the ancestor string, until
            // ParentAgentId is NULL, the depth limit is reached or an ancestor row is missing.
            AddDescendantCostRollupParameters(command, agentId, imageCost);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            // Ancestor changes are read from the command only after execution, because the batch
            // fills them in as it runs; they are published even when the result is false.
            PublishDescendantCost(ReadDescendantCostRollup(command));
            return rowsAffected > 0;
        }

        /// <summary>
        /// Loads the agent's budget chain and replaces each stored CostLimit with the effective
        /// limit McpExecutionPolicy computes from it and the link's AgentContext. The returned
        /// links are modified in place.
        /// </summary>
        public async Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetChainAsync(Guid agentId) {
            var links = await ReadCostBudgetChainAsync(agentId);
            foreach (var link in links) {
                link.CostLimit = Ai.McpExecutionPolicy.EffectiveCostLimit(link.CostLimit, link.AgentContext);
            }
            return links;
        }

        /// <summary>
        /// Same limit adjustment as the chain lookup, applied to the agent's descendant links.
        /// </summary>
        public async Task<IReadOnlyList<AgentCostBudgetLink>> GetCostBudgetDescendantsAsync(Guid agentId) {
            var links = await ReadCostBudgetDescendantsAsync(agentId);
            foreach (var link in links) {
                link.CostLimit = Ai.McpExecutionPolicy.EffectiveCostLimit(link.CostLimit, link.AgentContext);
            }
            return links;
        }

        /// <summary>
        /// Adds the given amounts to the extended cost and token totals of one agent. Unlike the
        /// other cost writes it neither rolls into ancestors nor touches TotalCost or MessageCount,
        /// and an unknown agent id updates nothing without any signal.
        /// </summary>
        public async Task IncrementAgentExtendedTotalsAsync(Guid agentId, decimal markupCost, decimal reportedCost, decimal inputAudioCost, decimal outputAudioCost, decimal outputImageCost, int inputAudioTokens, int outputAudioTokens, int outputImageTokens, int reasoningTokens) {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(@"
                UPDATE [Ixrovik.Agents]
                SET
                    TotalMarkupCost = TotalMarkupCost + @MarkupCost,
                    TotalReportedCost = TotalReportedCost + @ReportedCost,
                    TotalInputAudioCost = TotalInputAudioCost + @InputAudioCost,
                    TotalOutputAudioCost = TotalOutputAudioCost + @OutputAudioCost,
                    TotalOutputImageCost = TotalOutputImageCost + @OutputImageCost,
                    TotalInputAudioTokens = TotalInputAudioTokens + @InputAudioTokens,
                    TotalOutputAudioTokens = TotalOutputAudioTokens + @OutputAudioTokens,
                    TotalOutputImageTokens = TotalOutputImageTokens + @OutputImageTokens,
                    TotalReasoningTokens = TotalReasoningTokens + @ReasoningTokens,
                    UpdatedDate = @UpdatedDate
                WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", agentId);
            command.Parameters.AddWithValue("@MarkupCost", markupCost);
            command.Parameters.AddWithValue("@ReportedCost", reportedCost);
            command.Parameters.AddWithValue("@InputAudioCost", inputAudioCost);
            command.Parameters.AddWithValue("@OutputAudioCost", outputAudioCost);
            command.Parameters.AddWithValue("@OutputImageCost", outputImageCost);
            command.Parameters.AddWithValue("@InputAudioTokens", inputAudioTokens);
            command.Parameters.AddWithValue("@OutputAudioTokens", outputAudioTokens);
            command.Parameters.AddWithValue("@OutputImageTokens", outputImageTokens);
            command.Parameters.AddWithValue("@ReasoningTokens", reasoningTokens);
            command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Adds one message's token counts and costs to the agent inside the caller's connection
        /// and transaction, bumps MessageCount by one and stamps both dates. It rolls totalCost
        /// into the ancestors the same way the image-cost update does, but returns the changes
        /// instead of publishing them, leaving that to the caller.
        /// </summary>
        private async Task<IReadOnlyList<DescendantCostChange>> UpdateAgentTotalsAsync(Guid agentId, int inputTokens, int outputTokens,
            int cachedInputTokens, int cacheWriteTokens, decimal inputTokenCost, decimal outputTokenCost,
            decimal cachedInputTokenCost, decimal cacheWriteTokenCost, decimal totalCost, SqlConnection connection, SqlTransaction transaction) {
            // TotalTokensUsed grows by all four counts together: 100 input, 50 output, 20 cached
            // and 10 cache-write tokens add 180.
            using var command = new SqlCommand(@"
                UPDATE [Ixrovik.Agents] 
                SET 
                    TotalTokensUsed = TotalTokensUsed + @InputTokens + @OutputTokens + @CachedInputTokens + @CacheWriteTokens,
                    TotalInputTokens = TotalInputTokens + @InputTokens,
                    TotalOutputTokens = TotalOutputTokens + @OutputTokens,
                    TotalCachedInputTokens = TotalCachedInputTokens + @CachedInputTokens,
                    TotalCacheWriteTokens = TotalCacheWriteTokens + @CacheWriteTokens,
                    TotalInputTokenCost = TotalInputTokenCost + @InputTokenCost,
                    TotalOutputTokenCost = TotalOutputTokenCost + @OutputTokenCost,
                    TotalCachedInputTokenCost = TotalCachedInputTokenCost + @CachedInputTokenCost,
                    TotalCacheWriteTokenCost = TotalCacheWriteTokenCost + @CacheWriteTokenCost,
                    TotalCost = TotalCost + @TotalCost,
                    MessageCount = MessageCount + 1,
                    UpdatedDate = @UpdatedDate,
                    LastMessageDate = @LastMessageDate
                WHERE Id = @Id;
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
", connection, transaction);
            // Rollup parameters are added before the others; the only requirement is that every
            // name in the batch is bound before execution.
            AddDescendantCostRollupParameters(command, agentId, totalCost);
            command.Parameters.AddWithValue("@Id", agentId);
            command.Parameters.AddWithValue("@InputTokens", inputTokens);
            command.Parameters.AddWithValue("@OutputTokens", outputTokens);
            command.Parameters.AddWithValue("@CachedInputTokens", cachedInputTokens);
            command.Parameters.AddWithValue("@CacheWriteTokens", cacheWriteTokens);
            command.Parameters.AddWithValue("@InputTokenCost", inputTokenCost);
            command.Parameters.AddWithValue("@OutputTokenCost", outputTokenCost);
            command.Parameters.AddWithValue("@CachedInputTokenCost", cachedInputTokenCost);
            command.Parameters.AddWithValue("@CacheWriteTokenCost", cacheWriteTokenCost);
            command.Parameters.AddWithValue("@TotalCost", totalCost);
            command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
            command.Parameters.AddWithValue("@LastMessageDate", DateTime.UtcNow);
            await command.ExecuteNonQueryAsync();
            return ReadDescendantCostRollup(command);
        }

        /// <summary>
        /// Inserts one tool call in the caller's transaction, filling an empty Id, MessageId or
        /// CreatedDate on the passed object first, so the caller sees the values that were stored.
        /// A blank ToolCallId or FunctionName throws before any database work.
        /// </summary>
        private async Task AddToolCallAsync(Guid messageId, AgentToolCall toolCall, SqlConnection connection, SqlTransaction transaction) {
            if (string.IsNullOrWhiteSpace(toolCall.ToolCallId)) {
                throw new ArgumentException("ToolCallId is required for persisting tool calls.", nameof(toolCall));
            }

            if (string.IsNullOrWhiteSpace(toolCall.FunctionName)) {
                throw new ArgumentException("FunctionName is required for persisting tool calls.", nameof(toolCall));
            }
            
            if (toolCall.Id == Guid.Empty) {
                toolCall.Id = Guid.NewGuid();
            }
            if (toolCall.MessageId == Guid.Empty) {
                toolCall.MessageId = messageId;
            }
            if (toolCall.CreatedDate == default) {
                toolCall.CreatedDate = DateTime.UtcNow;
            }
            
            // The insert is skipped when the message already holds this ToolCallId, so repeating
            // it for the same call does nothing.
            const string sql = @"
                INSERT INTO [Ixrovik.Agents.ToolCalls] 
                (Id, MessageId, ToolCallId, FunctionName, FunctionArguments, FunctionResult, FunctionError, 
                 IsCompleted, ResponseTimeMs, CreatedDate, ApprovalBy, ApprovalAt, ThoughtSignature, CallOrdinal)
                SELECT
                 @Id, @MessageId, @ToolCallId, @FunctionName, @FunctionArguments, @FunctionResult, @FunctionError, 
                 @IsCompleted, @ResponseTimeMs, @CreatedDate, @ApprovalBy, @ApprovalAt, @ThoughtSignature,
                 -- A position already taken in this message (a reprocessed message) stays unordered rather
                 -- than failing the insert; such a message is not dispatched automatically in order.
                 CASE WHEN @CallOrdinal IS NULL OR EXISTS (
                     SELECT 1 FROM [Ixrovik.Agents.ToolCalls]
                     WHERE MessageId = @MessageId AND CallOrdinal = @CallOrdinal) THEN NULL ELSE @CallOrdinal END
                WHERE NOT EXISTS (
                    SELECT 1
                    FROM [Ixrovik.Agents.ToolCalls]
                    WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
                )";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@Id", toolCall.Id);
            command.Parameters.AddWithValue("@MessageId", toolCall.MessageId);
            command.Parameters.AddWithValue("@ToolCallId", toolCall.ToolCallId);
            command.Parameters.AddWithValue("@FunctionName", toolCall.FunctionName);
            // Size -1 declares nvarchar(max), so long arguments, results and errors are not cut to
            // a default parameter length.
            command.Parameters.Add(new SqlParameter("@FunctionArguments", SqlDbType.NVarChar, -1) { 
                Value = (object)toolCall.FunctionArguments ?? DBNull.Value 
            });
            command.Parameters.Add(new SqlParameter("@FunctionResult", SqlDbType.NVarChar, -1) { 
                Value = (object)toolCall.FunctionResult ?? DBNull.Value 
            });
            command.Parameters.Add(new SqlParameter("@FunctionError", SqlDbType.NVarChar, -1) { 
                Value = (object)toolCall.FunctionError ?? DBNull.Value 
            });
            command.Parameters.AddWithValue("@IsCompleted", toolCall.IsCompleted);
            command.Parameters.AddWithValue("@ResponseTimeMs", (object)toolCall.ResponseTimeMs ?? DBNull.Value);
            command.Parameters.AddWithValue("@CreatedDate", toolCall.CreatedDate);
            command.Parameters.AddWithValue("@ApprovalBy", (object)toolCall.ApprovalBy ?? DBNull.Value);
            command.Parameters.AddWithValue("@ApprovalAt", (object)toolCall.ApprovalAt ?? DBNull.Value);
            command.Parameters.Add(new SqlParameter("@ThoughtSignature", SqlDbType.NVarChar, -1) {
                Value = (object)toolCall.ThoughtSignature ?? DBNull.Value
            });
            // A null ordinal is sent as DBNull; the CASE in the SQL then stores NULL, just as it
            // does when the position is already taken.
            command.Parameters.Add(new SqlParameter("@CallOrdinal", SqlDbType.Int) { Value = (object)toolCall.CallOrdinal ?? DBNull.Value });

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Marks every tool call with this ToolCallId under the agent's messages as pruned and
        /// deletes its rich content. It returns true when at least one tool call row was updated;
        /// rich-content deletes do not count.
        /// </summary>
        public async Task<bool> PruneToolCallAsync(Guid agentId, string toolCallId, DateTime? prunedAtUtc = null) {
            try {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                // Both schema checks run before the transaction starts, and their answers choose
                // the update text and whether the rich-content delete runs at all.
                var hasPruneColumns = await ToolCallsHavePruneColumnsAsync(connection);
                var hasRichContentTable = await ToolCallRichContentTableExistsAsync(connection);
                using var transaction = connection.BeginTransaction();
                try {
                    var sql = hasPruneColumns
                        ? @"
					UPDATE t
					SET IsPruned = 1,
						PrunedAt = COALESCE(t.PrunedAt, @PrunedAtUtc, SYSUTCDATETIME()),
						FunctionError = CASE
							WHEN UPPER(ISNULL(t.FunctionError, '')) = 'PRUNED' THEN NULL
							ELSE t.FunctionError
						END
					FROM [Ixrovik.Agents.ToolCalls] t
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = t.MessageId
					WHERE m.AgentId = @AgentId AND t.ToolCallId = @ToolCallId"
                        : @"
					UPDATE t
					SET FunctionError = 'PRUNED'
					FROM [Ixrovik.Agents.ToolCalls] t
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = t.MessageId
					WHERE m.AgentId = @AgentId AND t.ToolCallId = @ToolCallId";

                    int rows;
                    using (var command = new SqlCommand(sql, connection, transaction)) {
                        command.Parameters.AddWithValue("@AgentId", agentId);
                        command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                        // Bound in both cases; the fallback text does not reference it.
                        command.Parameters.Add(new SqlParameter("@PrunedAtUtc", SqlDbType.DateTime2) {
                            Value = (object)prunedAtUtc ?? DBNull.Value
                        });
                        rows = await command.ExecuteNonQueryAsync();
                    }

                    if (hasRichContentTable) {
                        const string richSql = @"
							DELETE rc
							FROM [Ixrovik.Agents.ToolCallRichContent] rc
							INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = rc.MessageId
							WHERE m.AgentId = @AgentId AND rc.ToolCallId = @ToolCallId";

                        using var command = new SqlCommand(richSql, connection, transaction);
                        command.Parameters.AddWithValue("@AgentId", agentId);
                        command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                        await command.ExecuteNonQueryAsync();
                    }

                    // Committing only after both statements means a failed rich-content delete
                    // also rolls back the pruning update.
                    transaction.Commit();
                    return rows > 0;
                } catch {
                    // Rollback runs before the outer handler logs the exception and rethrows it.
                    transaction.Rollback();
                    throw;
                }
            } catch (Exception ex) {
                _traceLog.Error<AgentRepository>($"Error pruning tool call {toolCallId} for agent {agentId}", ex);
                throw;
            }
        }
    }
}
