/*
 * Reads and writes agent rows, tool-call approval state and auto-review records in SQL Server,
 * with each public method opening its own connection and running one parameterized statement,
 * batch or transaction. Tool-call approval works as a sequence of conditional updates:
 * RecordAutoBindingAsync stores the frozen requirement and generation while a call is still
 * pending, and TryClaimToolCallExecutionAsync claims it only if the agent's ApprovalGeneration
 * still equals the expected value. IncrementApprovalGenerationAsync bumps that generation, so a
 * claim made with an older value fails. GetAuthorityChainAsync walks the parent chain to collect
 * each ancestor's generation for AutoAuthorityChain.Evaluate. Cost increments append
 * DescendantCostRollupSql so ancestors' DescendantCost changes in the same batch.
 */
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Functions;
using Ixrovik.Cluster;
using Ixrovik.Users;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
    public partial class AgentRepository : IAgentRepository
    {
        private const string AgentExecutionLeasePrefix = "Ixrovik.AgentExecution.";
        /// <summary>
        /// Column list for agent summary queries, written against the alias a, so the FROM clause
        /// that uses it must alias the agents table as a. StatusMessage is cut to its first 500
        /// characters. NextRunAt is the earliest ScheduledFor among queue rows for the agent with
        /// Status 0, read with NOLOCK, and is NULL when no such row exists.
        /// </summary>
        private const string AgentSummarySelectColumns = @"
			a.[Id], a.[Name], a.[Description], a.[SessionId], a.[InstanceId], a.[InstanceAssignedUtc],
			a.[UserId], a.[OwnerSubjectId], a.[UserDisplayName], a.[ProfileId], a.[ProfileName], a.[OriginalProfileId],
			a.[Model], a.[Mode], a.[Status], a.[CreatedDate], a.[UpdatedDate], a.[LastMessageDate],
			a.[TotalTokensUsed], a.[TotalInputTokens], a.[TotalOutputTokens], a.[TotalCachedInputTokens],
			a.[TotalCacheWriteTokens], a.[TotalInputTokenCost], a.[TotalOutputTokenCost],
			a.[TotalCachedInputTokenCost], a.[TotalCacheWriteTokenCost], a.[TotalCost], a.[TotalImageCost],
			a.[TotalReviewCost], a.[TotalReviewTokens], a.[DescendantCost],
			a.[TotalMarkupCost], a.[TotalReportedCost], a.[TotalInputAudioTokens], a.[TotalOutputAudioTokens],
			a.[TotalOutputImageTokens], a.[TotalReasoningTokens], a.[TotalInputAudioCost],
			a.[TotalOutputAudioCost], a.[TotalOutputImageCost], a.[Currency], a.[MessageCount],
			a.[ParentAgentId], a.[ProjectId], a.[TaskId], a.[CostLimit], a.[VisibilityMode],
			LEFT(a.[StatusMessage], 500) AS [StatusMessage],
			(SELECT MIN(q.[ScheduledFor]) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK)
			 WHERE q.[TargetAgentId] = a.[Id] AND q.[Status] = 0) AS [NextRunAt]";

        private readonly string _connectionString;
        private readonly ITraceLog _traceLog;
        private readonly IAgentFunctionsFactory _agentFunctionsFactory;
        private readonly ClusterRuntime _clusterRuntime;
        private readonly IUserContext _userContext;

        private const string ToolCallStateProbeSql = @"
					SELECT
						ISNULL(MAX(CASE WHEN tc.ApprovalBy IS NOT NULL AND tc.IsCompleted = 0 THEN 1 ELSE 0 END), 0),
						COUNT(1)
					FROM [Ixrovik.Agents.ToolCalls] tc
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
					WHERE m.AgentId = @AgentId
					  AND tc.ToolCallId = @ToolCallId";

        internal const string DescendantCostRollupSql = @"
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
";

        internal const int LogSnapshotContentHead = 4000;

        /// <summary>
        /// Returns the active agents of an account: agents owned by the subject, legacy agents
        /// without an owner subject that match the user name, and agents whose run account is
        /// the subject. Owned rows are flagged as primary.
        /// </summary>
        public async Task<List<(Guid AgentId, bool PrimaryActiveOwner)>> GetAgentRunsOfAccountAsync(string subjectId, string userName)
        {
            var result = new List<(Guid AgentId, bool PrimaryActiveOwner)>();
            if (string.IsNullOrWhiteSpace(subjectId) && string.IsNullOrWhiteSpace(userName)) return result;
            // Maps each agent id to its index in result, because one agent can appear in several
            // UNION branches with different Owned values.
            var seen = new Dictionary<Guid, int>();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // UNION removes only identical (Id, Owned) pairs, so an agent that is both owned
                // and run under the subject comes back twice. A NULL parameter never equals a
                // column, so a blank subject matches nothing in the first and third branches.
                const string commandText = @"
				SELECT [Id], CAST(1 AS bit) AS [Owned] FROM [Ixrovik.Agents]
				WHERE [OwnerSubjectId] = @SubjectId AND [Status] IN (N'Running', N'WaitingForInput', N'WaitingForApproval', N'CostLimitReached')
				UNION
				SELECT [Id], CAST(1 AS bit) FROM [Ixrovik.Agents]
				WHERE [OwnerSubjectId] IS NULL AND [UserId] = @UserName
					AND [Status] IN (N'Running', N'WaitingForInput', N'WaitingForApproval', N'CostLimitReached')
				UNION
				SELECT [Id], CAST(0 AS bit) FROM [Ixrovik.Agents]
				WHERE [RunSubjectId] IS NOT NULL AND [RunSubjectId] = @SubjectId
					AND [Status] IN (N'Running', N'WaitingForInput', N'WaitingForApproval', N'CostLimitReached')";

                using (var command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.Add("@SubjectId", SqlDbType.NVarChar, 256).Value =
                        !string.IsNullOrWhiteSpace(subjectId) ? (object)subjectId.Trim() : DBNull.Value;
                    command.Parameters.Add("@UserName", SqlDbType.NVarChar, 255).Value =
                        !string.IsNullOrWhiteSpace(userName) ? (object)userName.Trim() : DBNull.Value;
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var id = reader.GetGuid(0);
                            var owned = reader.GetBoolean(1);
                            int existing;
                            // Example: agent X is returned as (X, 0) and later as (X, 1). The
                            // second row overwrites the entry in place, so the list keeps its
                            // first position and ends as (X, true). If the owned row comes first,
                            // the later non-owned row is ignored.
                            if (seen.TryGetValue(id, out existing))
                            {
                                // Prefer the primary (owned) membership.
                                if (owned) result[existing] = (id, true);
                            }
                            else
                            {
                                seen[id] = result.Count;
                                result.Add((id, owned));
                            }
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Stores the account the agent runs under, or clears it to NULL when runSubjectId is
        /// blank. Returns true when a row with this id exists.
        /// </summary>
        public async Task<bool> RecordRunAccountAsync(Guid agentId, string runSubjectId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (var command = new SqlCommand("UPDATE [Ixrovik.Agents] SET [RunSubjectId] = @RunSubjectId WHERE [Id] = @Id", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = agentId;
                    command.Parameters.Add("@RunSubjectId", SqlDbType.NVarChar, 256).Value =
                        !string.IsNullOrWhiteSpace(runSubjectId) ? (object)runSubjectId.Trim() : DBNull.Value;
                    return await command.ExecuteNonQueryAsync() > 0;
                }
            }
        }

        /// <summary>
        /// Returns null both when the agent does not exist and when no run account is stored.
        /// </summary>
        public async Task<string> GetRunAccountAsync(Guid agentId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (var command = new SqlCommand("SELECT [RunSubjectId] FROM [Ixrovik.Agents] WHERE [Id] = @Id", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = agentId;
                    var value = await command.ExecuteScalarAsync();
                    return value == null || value is DBNull ? null : (string)value;
                }
            }
        }


        /// <summary>
        /// Raising ApprovalGeneration makes every later TryClaimToolCallExecutionAsync call that
        /// passes the old generation update nothing and return false. Nothing happens when the id
        /// matches no row.
        /// </summary>
        public async Task IncrementApprovalGenerationAsync(Guid agentId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                const string commandText = @"
				UPDATE [Ixrovik.Agents]
				SET ApprovalGeneration = ApprovalGeneration + 1
				WHERE Id = @Id";
                using (var command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.AddWithValue("@Id", agentId);
                    await command.ExecuteNonQueryAsync();
                }
            }
        }


        /// <summary>
        /// Returns the agent itself at Depth 0, then each ancestor with Depth increasing by one.
        /// The walk ends at a NULL parent or after maxDepth steps, so at most maxDepth + 1 rows
        /// come back.
        /// </summary>
        public async Task<IReadOnlyList<AgentGenerationLink>> GetAuthorityChainAsync(Guid agentId, int maxDepth = 16)
        {
            var links = new List<AgentGenerationLink>();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                // The Depth bound keeps the recursion finite even when parent links form a cycle.
                // MAXRECURSION 32 is a second limit: if maxDepth were above 32 and the chain that
                // long, SQL Server would stop the statement with an error.
                const string commandText = @"
				WITH Chain AS
				(
					SELECT a.Id, a.ParentAgentId, a.ApprovalGeneration, 0 AS Depth
					FROM [Ixrovik.Agents] a
					WHERE a.Id = @AgentId
					UNION ALL
					SELECT p.Id, p.ParentAgentId, p.ApprovalGeneration, c.Depth + 1
					FROM [Ixrovik.Agents] p
					INNER JOIN Chain c ON p.Id = c.ParentAgentId
					WHERE c.Depth < @MaxDepth
				)
				SELECT Id, ParentAgentId, ApprovalGeneration, Depth
				FROM Chain
				OPTION (MAXRECURSION 32);";
                using (var command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@MaxDepth", maxDepth);
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            links.Add(new AgentGenerationLink
                            {
                                AgentId = (Guid)reader["Id"],
                                ParentAgentId = reader["ParentAgentId"] as Guid?,
                                Generation = (long)reader["ApprovalGeneration"],
                                Depth = (int)reader["Depth"]
                            });
                        }
                    }
                }
            }
            return links;
        }


        public async Task<AutoAuthoritySnapshot> GetAuthoritySnapshotAsync(Guid agentId)
        {
            // The same depth of 16 is used to fetch the chain and to evaluate it, so Evaluate sees
            // no more links than it is told to expect.
            IReadOnlyList<AgentGenerationLink> links = await GetAuthorityChainAsync(agentId, 16);
            return AutoAuthorityChain.Evaluate(agentId, links, 16);
        }


        public async Task<bool> RecordAutoBindingAsync(Guid messageId, string toolCallId, string frozenRequirement,
            string fingerprint, long generation, string authorityDigest, string batchId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                // Binds approval data to a tool call only while it is still untouched: not
                // completed, not started and with no ApprovalBy set. BindingVersion starts from 0
                // when NULL and goes up by one on each successful bind.
                const string commandText = @"
				UPDATE [Ixrovik.Agents.ToolCalls]
				SET FrozenApprovalRequirement = @FrozenApprovalRequirement,
					ApprovalFingerprint = @ApprovalFingerprint,
					ApprovalGeneration = @ApprovalGeneration,
					AncestorGenerationsDigest = @AncestorGenerationsDigest,
					ApprovalBatchId = @ApprovalBatchId,
					BindingVersion = ISNULL(BindingVersion, 0) + 1
				WHERE MessageId = @MessageId AND ToolCallId = @ToolCallId
				  AND IsCompleted = 0 AND ExecutionStartedAt IS NULL AND ApprovalBy IS NULL";
                using (var command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.AddWithValue("@MessageId", messageId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@FrozenApprovalRequirement", frozenRequirement ?? (object)DBNull.Value);
                    // Fingerprint and digest are sent as fixed-length char(64) values; null stores
                    // NULL.
                    command.Parameters.Add(new SqlParameter("@ApprovalFingerprint", SqlDbType.Char, 64)
                    { Value = fingerprint ?? (object)DBNull.Value });
                    command.Parameters.AddWithValue("@ApprovalGeneration", generation);
                    command.Parameters.Add(new SqlParameter("@AncestorGenerationsDigest", SqlDbType.Char, 64)
                    { Value = authorityDigest ?? (object)DBNull.Value });
                    command.Parameters.AddWithValue("@ApprovalBatchId", batchId ?? (object)DBNull.Value);
                    // True only when exactly one pending row matched. False covers a call that was
                    // already approved, started or completed, and also a call id that does not
                    // exist.
                    return await command.ExecuteNonQueryAsync() == 1;
                }
            }
        }


        public async Task<bool> TryClaimToolCallExecutionAsync(Guid agentId, Guid messageId, string toolCallId,
            Guid claimId, string executionSource, long expectedGeneration,
            Guid? autoApprovalRunId, Guid? autoReviewId = null)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                // Compare-and-set claim on one tool call. The CTE finds rows of that message and
                // call id that belong to @AgentId, and the update runs only if exactly one row
                // matches. That row must also be uncompleted, unstarted and unclaimed, and the
                // agent's ApprovalGeneration must equal @ExpectedGeneration. When an auto-approval
                // run id is given, ApprovalSource becomes 'auto'. ISNULL keeps the stored run and
                // review ids when the arguments are null.
                const string commandText = @"
				;WITH TargetToolCall AS
				(
					SELECT tc.Id
					FROM [Ixrovik.Agents.ToolCalls] tc
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
					WHERE m.AgentId = @AgentId
					  AND tc.MessageId = @MessageId
					  AND tc.ToolCallId = @ToolCallId
				)
				UPDATE tc
				SET ExecutionClaimId = @ClaimId,
					ExecutionStartedAt = SYSUTCDATETIME(),
					ExecutionSource = @ExecutionSource,
					ApprovalSource = CASE WHEN @AutoApprovalRunId IS NULL THEN ApprovalSource ELSE N'auto' END,
					AutoApprovalRunId = ISNULL(@AutoApprovalRunId, AutoApprovalRunId),
					AutoReviewId = ISNULL(@AutoReviewId, AutoReviewId)
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN TargetToolCall target ON target.Id = tc.Id
				WHERE (SELECT COUNT(*) FROM TargetToolCall) = 1
				  AND tc.IsCompleted = 0
				  AND tc.ExecutionStartedAt IS NULL
				  AND tc.ExecutionClaimId IS NULL
				  AND EXISTS (SELECT 1 FROM [Ixrovik.Agents] a WHERE a.Id = @AgentId AND a.ApprovalGeneration = @ExpectedGeneration)";
                using (var command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@MessageId", messageId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@ClaimId", claimId);
                    command.Parameters.AddWithValue("@ExecutionSource", executionSource ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@ExpectedGeneration", expectedGeneration);
                    command.Parameters.AddWithValue("@AutoApprovalRunId", autoApprovalRunId ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@AutoReviewId", autoReviewId ?? (object)DBNull.Value);
                    // A second claim on the same call finds ExecutionStartedAt and
                    // ExecutionClaimId already set and gets false. Duplicate matches, a missing
                    // call and a changed generation return false as well.
                    return await command.ExecuteNonQueryAsync() == 1;
                }
            }
        }


        public async Task<bool> IncrementAgentReviewCostAsync(Guid agentId, decimal reviewCost, long reviewTokens)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // The review cost is added to both TotalReviewCost and TotalCost. The rollup batch
                // is appended, so ancestors' DescendantCost grows by the same amount in the same
                // round trip.
                string command = @"
				UPDATE [Ixrovik.Agents]
				SET TotalReviewCost = TotalReviewCost + @ReviewCost,
					TotalReviewTokens = TotalReviewTokens + @ReviewTokens,
					TotalCost = TotalCost + @ReviewCost,
					UpdatedDate = @UpdatedDate
				WHERE Id = @Id;" + DescendantCostRollupSql;

                using (var cmd = new SqlCommand(command, connection))
                {
                    cmd.Parameters.AddWithValue("@Id", agentId);
                    // Precision 18, scale 6 matches the decimal(18,6) variable in the rollup SQL,
                    // so the cost keeps its six decimal places.
                    cmd.Parameters.Add(new SqlParameter("@ReviewCost", SqlDbType.Decimal) { Value = reviewCost, Precision = 18, Scale = 6 });
                    cmd.Parameters.AddWithValue("@ReviewTokens", reviewTokens);
                    // UpdatedDate is taken from the application clock in UTC, not from the
                    // database server.
                    cmd.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
                    // Supplies the rollup's parameters for this agent and amount. After execution,
                    // ReadDescendantCostRollup reads the updated ancestor totals from the command
                    // and they are passed to PublishDescendantCost.
                    AddDescendantCostRollupParameters(cmd, agentId, reviewCost);

                    int result = await cmd.ExecuteNonQueryAsync();
                    PublishDescendantCost(ReadDescendantCostRollup(cmd));
                    return result > 0;
                }
            }
        }


        public async Task InsertAutoReviewsAsync(IReadOnlyList<AutoReviewRecord> records)
        {
            // A null or empty list returns without opening a connection.
            if (records == null || records.Count == 0) return;
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                // All rows go in one transaction that is committed only after every insert
                // succeeds. If an insert throws, Commit is never reached and the transaction is
                // disposed without being committed.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    const string commandText = @"
				INSERT INTO [Ixrovik.Agents.AutoReviews]
					(ReviewId, AgentId, MessageId, ToolCallId, BatchId, RunId, Fingerprint, Generation, State, Decision,
					 RecommendedOutcome, RiskLevel, UserAuthorization, ReasonCode, Rationale, Failure, PromptVersion,
					 PolicyVersion, ModelItemId, ModelName, BatchInputTokens, BatchOutputTokens, BatchCost, DurationMs)
				VALUES
					(@ReviewId, @AgentId, @MessageId, @ToolCallId, @BatchId, @RunId, @Fingerprint, @Generation, @State, @Decision,
					 @RecommendedOutcome, @RiskLevel, @UserAuthorization, @ReasonCode, @Rationale, @Failure, @PromptVersion,
					 @PolicyVersion, @ModelItemId, @ModelName, @BatchInputTokens, @BatchOutputTokens, @BatchCost, @DurationMs)";
                    foreach (AutoReviewRecord item in records)
                        using (var command = new SqlCommand(commandText, connection, transaction))
                        {
                            command.Parameters.AddWithValue("@ReviewId", item.ReviewId);
                            command.Parameters.AddWithValue("@AgentId", item.AgentId);
                            command.Parameters.AddWithValue("@MessageId", item.MessageId ?? (object)DBNull.Value);
                            // ToolCallId, BatchId, PromptVersion and PolicyVersion become empty
                            // strings rather than NULL when missing.
                            command.Parameters.AddWithValue("@ToolCallId", item.ToolCallId ?? string.Empty);
                            command.Parameters.AddWithValue("@BatchId", item.BatchId ?? string.Empty);
                            command.Parameters.AddWithValue("@RunId", item.RunId ?? (object)DBNull.Value);
                            command.Parameters.Add(new SqlParameter("@Fingerprint", SqlDbType.Char, 64) { Value = item.Fingerprint ?? (object)DBNull.Value });
                            command.Parameters.AddWithValue("@Generation", item.Generation);
                            // A record without State or Decision is stored as "failed" with
                            // "require-human".
                            command.Parameters.AddWithValue("@State", item.State ?? "failed");
                            command.Parameters.AddWithValue("@Decision", item.Decision ?? "require-human");
                            command.Parameters.AddWithValue("@RecommendedOutcome", item.RecommendedOutcome ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@RiskLevel", item.RiskLevel ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@UserAuthorization", item.UserAuthorization ?? (object)DBNull.Value);
                            // Free-text fields are clipped before insert: ReasonCode to 64
                            // characters, Rationale and Failure to 1000, ModelName to 256.
                            command.Parameters.AddWithValue("@ReasonCode", Clip(item.ReasonCode, 64) ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Rationale", Clip(item.Rationale, 1000) ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Failure", Clip(item.Failure, 1000) ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@PromptVersion", item.PromptVersion ?? string.Empty);
                            command.Parameters.AddWithValue("@PolicyVersion", item.PolicyVersion ?? string.Empty);
                            command.Parameters.AddWithValue("@ModelItemId", item.ModelItemId ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@ModelName", Clip(item.ModelName, 256) ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@BatchInputTokens", item.BatchInputTokens ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@BatchOutputTokens", item.BatchOutputTokens ?? (object)DBNull.Value);
                            command.Parameters.Add(new SqlParameter("@BatchCost", SqlDbType.Decimal)
                            { Value = item.BatchCost ?? (object)DBNull.Value, Precision = 18, Scale = 6 });
                            command.Parameters.AddWithValue("@DurationMs", item.DurationMs ?? (object)DBNull.Value);
                            await command.ExecuteNonQueryAsync();
                        }
                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// Returns null and short strings unchanged and cuts longer ones to their first maxLength
        /// characters, for example "abcdef" with 4 gives "abcd".
        /// </summary>
        private static string Clip(string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
