/*
 * Reads and updates an agent's chat messages and tool calls in SQL Server. Each public method
 * opens its own connection from _connectionString, and most log failures through _traceLog before
 * rethrowing. Reads rebuild the recent conversation window, test for user history, count tool
 * calls since the last user turn, compute the next message index and list tool calls that are
 * waiting. Tool calls are ordered by message index, call ordinal and creation date. Approval and
 * rejection first match a call by message and provider ID, then by provider ID anywhere in the
 * agent. A call changes only when exactly one row matches, and a probe then separates an unchanged
 * call that exists from one that does not.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Ixrovik.Models;
using Microsoft.Extensions.Logging;
using System.Linq;
using Newtonsoft.Json;
using System.Text.Json;
using Ixrovik;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Repository implementation for agent chat operations
    /// </summary>
    public partial class AgentRepository : IAgentRepository
    {
        /// <summary>
        /// Retrieves the recent conversation window, expanding the selected user/assistant
        /// window to include the ordered tool rows that support visible assistant turns.
        /// </summary>
        public async Task<List<AgentChatMessage>> GetRecentConversationWindowAsync(Guid agentId, int? pairLimit)
        {
            // Any failure, including one from the helper calls for tool calls and reconstructed
            // results, is logged with the agent ID and rethrown unchanged.
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // The first statement finds the boundary. It counts back @ConversationOffset
                // user/assistant rows from the newest and takes that row's MessageIndex. The
                // second statement returns every row of any role from that index onward, so tool
                // rows inside the window come along. When the offset is NULL, or larger than the
                // number of user/assistant rows, the SELECT assigns nothing and the boundary stays
                // NULL. In that case the whole history is returned.
                using var command = new SqlCommand(@"
					DECLARE @BoundaryMessageIndex int = NULL;
					IF @ConversationOffset IS NOT NULL
					BEGIN
						SELECT @BoundaryMessageIndex = [MessageIndex]
						FROM [Ixrovik.Agents.Messages] WITH (NOLOCK)
						WHERE [AgentId] = @AgentId AND [Role] IN ('user', 'assistant')
						ORDER BY [MessageIndex] DESC, [CreatedDate] DESC
						OFFSET @ConversationOffset ROWS FETCH NEXT 1 ROWS ONLY;
					END;

                    SELECT *
					FROM [Ixrovik.Agents.Messages] WITH (NOLOCK)
					WHERE [AgentId] = @AgentId
					  AND (@BoundaryMessageIndex IS NULL OR [MessageIndex] >= @BoundaryMessageIndex)
					ORDER BY [MessageIndex], [CreatedDate];", connection);

                command.Parameters.AddWithValue("@AgentId", agentId);
                // A pair is one user and one assistant row, so the offset is pairLimit * 2 - 1.
                // For pairLimit 3 the offset is 5, which lands on the sixth-newest user/assistant
                // row, the start of the last three pairs. A null or non-positive pairLimit sends
                // DBNull and disables the window.
                command.Parameters.Add(new SqlParameter("@ConversationOffset", SqlDbType.Int)
                {
                    Value = pairLimit.HasValue && pairLimit.Value > 0
                        ? (object)Math.Max(0, pairLimit.Value * 2 - 1)
                        : DBNull.Value
                });

                var messages = new List<AgentChatMessage>();

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Rows arrive in MessageIndex, then CreatedDate order, and are mapped one
                        // by one.
                        messages.Add(MapMessageFromReader(reader));
                    }
                }

                // Fetch tool calls for these messages
                if (messages.Any())
                {
                    // Tool calls are loaded in one batch for all returned message IDs, not once
                    // per message.
                    var messageIds = messages.Select(m => m.Id).ToList();
                    var toolCalls = await GetToolCallsForMessagesAsync(messageIds);

                    // Group tool calls by message ID
                    var toolCallsByMessageId = toolCalls.GroupBy(tc => tc.MessageId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    // Assign tool calls to their respective messages
                    foreach (var message in messages)
                    {
                        // Messages with no tool calls keep whatever ToolCalls value
                        // MapMessageFromReader gave them.
                        if (toolCallsByMessageId.ContainsKey(message.Id))
                        {
                            message.ToolCalls = toolCallsByMessageId[message.Id];
                        }
                    }

                    // Reconstruct tool result messages from tool calls and add them to complete the conversation
                    var toolResultMessages = ReconstructToolResultMessages(messages);
                    // The reconstructed results are appended after the stored rows. The following
                    // sort is needed to move them into place among the stored rows.
                    messages.AddRange(toolResultMessages);

                    // Sort to maintain proper sequence: user -> tool call -> tool result -> assistant
                    messages = messages.OrderBy(m => m.MessageIndex)
                                      .ThenBy(m => m.CreatedDate)
                                      .ToList();
                }

                // When the window is empty, the empty list is returned without any tool-call
                // lookups.
                return messages;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting messages with tool results for agent chat {agentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only if the agent has at least one 'user' row whose Content is not NULL and
        /// not empty once leading and trailing spaces are trimmed. Rows that hold only spaces do
        /// not count. There is no try/catch here, so errors reach the caller without being logged.
        /// </summary>
        public async Task<bool> HasUserPromptHistoryAsync(Guid agentId)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
				SELECT CASE WHEN EXISTS
				(
					SELECT 1
					FROM [Ixrovik.Agents.Messages] WITH (NOLOCK)
					WHERE [AgentId] = @AgentId
					  AND [Role] = 'user'
					  AND NULLIF(LTRIM(RTRIM([Content])), '') IS NOT NULL
				) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END;", connection);
            command.Parameters.AddWithValue("@AgentId", agentId);
            await connection.OpenAsync();
            return Convert.ToBoolean(await command.ExecuteScalarAsync());
        }

        /// <summary>
        /// Counts tool-call rows on messages whose index is above the newest 'user' message.
        /// Example: with a user row at index 4, two calls on index 5 and one call on index 6, the
        /// result is 3. When the agent has no user rows, the subquery gives NULL and ISNULL turns
        /// it into -1, so every tool call of the agent is counted.
        /// </summary>
        public async Task<int> CountToolCallsSinceLastUserMessageAsync(Guid agentId)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
				SELECT COUNT(*)
				FROM [Ixrovik.Agents.ToolCalls] tc WITH (NOLOCK)
				INNER JOIN [Ixrovik.Agents.Messages] m WITH (NOLOCK) ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND m.MessageIndex > ISNULL((
						SELECT MAX(u.MessageIndex)
						FROM [Ixrovik.Agents.Messages] u WITH (NOLOCK)
						WHERE u.AgentId = @AgentId AND u.Role = 'user'), -1)", connection);
            command.Parameters.AddWithValue("@AgentId", agentId);
            await connection.OpenAsync();
            var value = await command.ExecuteScalarAsync();
            // COUNT(*) always yields a value, but a null or DBNull result would still map to 0.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns one past the highest MessageIndex stored for the agent. For an agent whose
        /// highest index is 7 this gives 8. An agent with no rows gets MAX = NULL, ISNULL turns
        /// that into -1, and the result is 0.
        /// </summary>
        public async Task<int> GetNextMessageIndexAsync(Guid agentId)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var command = new SqlCommand(@"
					SELECT ISNULL(MAX(MessageIndex), -1) + 1
					FROM [Ixrovik.Agents.Messages]
					WHERE AgentId = @AgentId", connection);

                command.Parameters.AddWithValue("@AgentId", agentId);

                var result = await command.ExecuteScalarAsync();
                return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting next message index for agent {agentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns calls that have an approver but are not yet completed, skipping pruned calls, in
        /// conversation order. These are the calls ready to run.
        /// </summary>
        public async Task<List<AgentToolCall>> GetPendingApprovedToolCallsAsync(Guid agentId)
        {
            try
            {
                var pending = new List<AgentToolCall>();

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // The schema is checked on this connection so that the query can filter on an
                // IsPruned column when one exists.
                var hasPruneColumns = await ToolCallsHavePruneColumnsAsync(connection);

                // Both branches select the same columns and order. Where IsPruned is present, it
                // marks pruned calls. Without that column, a pruned call is one whose
                // FunctionError equals 'PRUNED' ignoring case, and NULL errors count as not
                // pruned.
                var sql = hasPruneColumns
                    ? @"
				SELECT " + GetToolCallSelectColumns("tc", hasPruneColumns) + @"
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND tc.IsCompleted = 0
				  AND tc.ApprovalBy IS NOT NULL
				  AND tc.IsPruned = 0
				ORDER BY m.MessageIndex, tc.CallOrdinal, tc.CreatedDate"
                    : @"
				SELECT " + GetToolCallSelectColumns("tc", hasPruneColumns) + @"
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId
				  AND tc.IsCompleted = 0
				  AND tc.ApprovalBy IS NOT NULL
				  AND UPPER(ISNULL(tc.FunctionError, '')) <> 'PRUNED'
				ORDER BY m.MessageIndex, tc.CallOrdinal, tc.CreatedDate";

                using var command = new SqlCommand(sql, connection);

                command.Parameters.AddWithValue("@AgentId", agentId);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The result reader, connection and command are disposed when the method
                    // returns.
                    pending.Add(MapToolCallFromReader(reader));
                }

                return pending;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting pending approved tool calls for agent {agentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves a model-facing tool-call reference into the internal provider ID used by
        /// persistence and execution. Production references are one-based indexes scoped to
        /// the current agent; raw provider IDs are still accepted as an internal/test shim.
        /// </summary>
        public async Task<(string ToolCallId, Guid MessageId)?> ResolveToolCallReferenceAsync(Guid agentId, string reference)
        {
            // A null reference fails at Trim inside the try, so it is logged and rethrown.
            try
            {
                // Surrounding spaces are ignored, so " 2 " is read as the index 2. Any text that
                // parses as an int takes the index path and is never looked up as a provider ID.
                if (int.TryParse(reference.Trim(), out var referenceIndex))
                {
                    if (referenceIndex <= 0)
                    {
                        _traceLog.Warn<AgentRepository>($"Tool call index {reference} must be 1 or greater for agent {agentId}");
                        return null;
                    }

                    // Example: reference "3" gives index 2, the third tool call of the agent.
                    var zeroBasedIndex = referenceIndex - 1;

                    using var indexedConnection = new SqlConnection(_connectionString);
                    await indexedConnection.OpenAsync();
                    // The ordering matches the one used by the pending and unapproved lists. Every
                    // call of the agent is numbered, whatever its state: completed, rejected and
                    // pruned calls hold positions too.
                    using var indexedCommand = new SqlCommand(@"
						SELECT tc.ToolCallId, tc.MessageId, tc.CreatedDate
						FROM [Ixrovik.Agents.ToolCalls] tc
						INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
						WHERE m.AgentId = @AgentId
						ORDER BY m.MessageIndex, tc.CallOrdinal, tc.CreatedDate", indexedConnection);
                    indexedCommand.Parameters.AddWithValue("@AgentId", agentId);

                    using var indexedReader = await indexedCommand.ExecuteReaderAsync();
                    var toolCalls = new List<(string ToolCallId, Guid MessageId)>();
                    // All of the agent's tool calls are read into memory before the position is
                    // picked.
                    while (await indexedReader.ReadAsync())
                    {
                        toolCalls.Add(((string)indexedReader["ToolCallId"], (Guid)indexedReader["MessageId"]));
                    }

                    if (zeroBasedIndex >= 0 && zeroBasedIndex < toolCalls.Count)
                    {
                        return toolCalls[zeroBasedIndex];
                    }

                    _traceLog.Warn<AgentRepository>($"Tool call index {reference} is out of range for agent {agentId}");
                    return null;
                }

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // A provider ID is matched only inside this agent's messages.
                using var command = new SqlCommand(@"
					SELECT tc.MessageId
					FROM [Ixrovik.Agents.ToolCalls] tc
					INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
					WHERE m.AgentId = @AgentId AND tc.ToolCallId = @ToolCallId", connection);

                command.Parameters.AddWithValue("@AgentId", agentId);
                command.Parameters.AddWithValue("@ToolCallId", reference);

                // ExecuteScalarAsync returns the first matching row's MessageId, or null when
                // nothing matches. If several messages carry the same provider ID, one of them is
                // returned.
                var result = await command.ExecuteScalarAsync();
                if (result != null)
                {
                    return (reference, (Guid)result);
                }

                _traceLog.Warn<AgentRepository>($"Tool call reference '{reference}' not found for agent {agentId}");
                return null;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error resolving tool call reference '{reference}' for agent {agentId}", ex);
                throw;
            }
        }

        private static string BuildToolCallUpdateSql(string setClause, string pendingPredicate, bool constrainToMessage)
        {
            var messageConstraint = constrainToMessage ? "\n\t\t\t\t\t  AND tc.MessageId = @MessageId" : string.Empty;

            // Updates the tool call matched within the agent's scope only when exactly one
            // row satisfies the predicates; a no-row result needs a separate probe to explain.
            return $@"
					;WITH TargetToolCall AS
					(
						SELECT tc.Id
						FROM [Ixrovik.Agents.ToolCalls] tc
						INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
						WHERE m.AgentId = @AgentId
						  AND tc.ToolCallId = @ToolCallId
						  AND {pendingPredicate}{messageConstraint}
					)
					UPDATE tc
					SET {setClause}
					FROM [Ixrovik.Agents.ToolCalls] tc
					INNER JOIN TargetToolCall target ON target.Id = tc.Id
					WHERE (SELECT COUNT(*) FROM TargetToolCall) = 1";
        }

        /// <summary>
        /// Wraps a single-row tool-call update in a transaction that advances the agent's
        /// approval generation only when exactly one row was changed.
        /// </summary>
        private static string WithGenerationIncrementOnSingleRow(string singleRowUpdateSql)
        {
            // The generation UPDATE runs only when the tool-call UPDATE changed exactly one row.
            // @@ROWCOUNT must be read straight after that update, because any statement placed
            // between them would reset it. If anything fails, an open transaction is rolled back
            // and the error is rethrown to the caller.
            return "\n\t\t\t\t\tBEGIN TRY\n\t\t\t\t\t\tBEGIN TRANSACTION;\n\t\t\t\t\t\t" + singleRowUpdateSql + @";
						IF @@ROWCOUNT = 1
							UPDATE [Ixrovik.Agents] SET ApprovalGeneration = ApprovalGeneration + 1 WHERE Id = @AgentId;
						COMMIT TRANSACTION;
					END TRY
					BEGIN CATCH
						IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
						THROW;
					END CATCH";
        }

        /// <summary>
        /// Uses the caller's open connection and expects ToolCallStateProbeSql to return one row
        /// with two integer columns. A positive first column means an approved call that is still
        /// pending. A positive second column means the call exists.
        /// </summary>
        private async Task<(bool ApprovedPending, bool Exists)> ProbeToolCallStateAsync(SqlConnection connection, Guid agentId, string toolCallId)
        {
            using var command = new SqlCommand(ToolCallStateProbeSql, connection);
            command.Parameters.AddWithValue("@AgentId", agentId);
            command.Parameters.AddWithValue("@ToolCallId", toolCallId);
            using var reader = await command.ExecuteReaderAsync();
            await reader.ReadAsync();
            return (reader.GetInt32(0) > 0, reader.GetInt32(1) > 0);
        }

        /// <summary>
        /// Approve a tool call without checking its binding version.
        /// </summary>
        public Task<ToolCallUpdateOutcome> ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string approvedBy)
        {
            // Passing null for the expected binding version removes the version check from the
            // update predicate.
            return ApproveToolCallAsync(agentId, messageId, toolCallId, approvedBy, null);
        }

        /// <summary>
        /// Only calls that are not completed, not approved, not started and not claimed can be
        /// approved. When expectedBindingVersion is given, the stored BindingVersion must also
        /// equal it, with NULL read as 0. Each successful approval raises BindingVersion by one, so
        /// a caller holding an older version gets no update.
        /// </summary>
        public async Task<ToolCallUpdateOutcome> ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string approvedBy, int? expectedBindingVersion)
        {
            try
            {
                // The snapshot is read before the updates. Its Digest is used only when the agent
                // is Eligible, and otherwise becomes NULL.
                var authority = await GetAuthoritySnapshotAsync(agentId);
                var currentDigest = authority.Eligible ? authority.Digest : null;

                // All of the CASE expressions in the SET clause read the row's values from before
                // the update. ApprovalSource, ApprovalGeneration and AncestorGenerationsDigest are
                // restamped only for calls that had a fingerprint. The fingerprint is cleared
                // whenever there is no current digest.
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Try the update constrained to the given message first, then fall back to
                // matching the provider tool-call ID anywhere within the same agent.
                var approveWithMessageSql = BuildToolCallUpdateSql(
                    @"ApprovalBy = @ApprovalBy, ApprovalAt = @ApprovalAt,
							ApprovalSource = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.ApprovalSource ELSE N'human' END,
							ApprovalGeneration = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.ApprovalGeneration ELSE @CurrentGeneration END,
							AncestorGenerationsDigest = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.AncestorGenerationsDigest ELSE @CurrentDigest END,
							ApprovalFingerprint = CASE WHEN @CurrentDigest IS NULL THEN NULL ELSE tc.ApprovalFingerprint END,
							BindingVersion = ISNULL(tc.BindingVersion, 0) + 1",
                    "tc.IsCompleted = 0 AND tc.ApprovalBy IS NULL AND tc.ExecutionStartedAt IS NULL AND tc.ExecutionClaimId IS NULL AND (@ExpectedBindingVersion IS NULL OR ISNULL(tc.BindingVersion, 0) = @ExpectedBindingVersion)",
                    true);

                using (var command = new SqlCommand(approveWithMessageSql, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@MessageId", messageId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@ApprovalBy", approvedBy);
                    command.Parameters.AddWithValue("@ApprovalAt", DateTime.UtcNow);
                    command.Parameters.AddWithValue("@CurrentGeneration", authority.Generation);
                    command.Parameters.AddWithValue("@CurrentDigest", (object)currentDigest ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExpectedBindingVersion", (object)expectedBindingVersion ?? DBNull.Value);

                    if (await command.ExecuteNonQueryAsync() > 0)
                    {
                        return ToolCallUpdateOutcome.Updated;
                    }
                }

                // This is the same update without the message constraint. It covers callers whose
                // messageId does not own the call, but it still changes nothing when the provider
                // ID matches more than one pending call in the agent.
                var approveByProviderIdSql = BuildToolCallUpdateSql(
                    @"ApprovalBy = @ApprovalBy, ApprovalAt = @ApprovalAt,
							ApprovalSource = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.ApprovalSource ELSE N'human' END,
							ApprovalGeneration = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.ApprovalGeneration ELSE @CurrentGeneration END,
							AncestorGenerationsDigest = CASE WHEN tc.ApprovalFingerprint IS NULL THEN tc.AncestorGenerationsDigest ELSE @CurrentDigest END,
							ApprovalFingerprint = CASE WHEN @CurrentDigest IS NULL THEN NULL ELSE tc.ApprovalFingerprint END,
							BindingVersion = ISNULL(tc.BindingVersion, 0) + 1",
                    "tc.IsCompleted = 0 AND tc.ApprovalBy IS NULL AND tc.ExecutionStartedAt IS NULL AND tc.ExecutionClaimId IS NULL AND (@ExpectedBindingVersion IS NULL OR ISNULL(tc.BindingVersion, 0) = @ExpectedBindingVersion)",
                    false);

                using (var command = new SqlCommand(approveByProviderIdSql, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@ApprovalBy", approvedBy);
                    command.Parameters.AddWithValue("@ApprovalAt", DateTime.UtcNow);
                    command.Parameters.AddWithValue("@CurrentGeneration", authority.Generation);
                    command.Parameters.AddWithValue("@CurrentDigest", (object)currentDigest ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExpectedBindingVersion", (object)expectedBindingVersion ?? DBNull.Value);

                    if (await command.ExecuteNonQueryAsync() > 0)
                    {
                        return ToolCallUpdateOutcome.Updated;
                    }
                }

                // Neither update changed a row, so the call's current state is probed to choose
                // the outcome.
                var probe = await ProbeToolCallStateAsync(connection, agentId, toolCallId);
                if (probe.ApprovedPending)
                {
                    // A call that is already approved and still pending is reported as Updated.
                    // Repeating an approval therefore succeeds.
                    return ToolCallUpdateOutcome.Updated;
                }

                // A call that exists but cannot be approved, for example one that is completed,
                // started, claimed or has a version mismatch, yields AlreadyResolved.
                return probe.Exists ? ToolCallUpdateOutcome.AlreadyResolved : ToolCallUpdateOutcome.NotFound;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error approving tool call {toolCallId} for message {messageId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Reject a tool call
        /// </summary>
        public async Task<ToolCallUpdateOutcome> RejectToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string rejectedBy, string reason)
        {
            // Rejection stores the reason in FunctionError and marks the call completed. Its only
            // precondition is IsCompleted = 0, so an approved call that has not finished can still
            // be rejected. Each successful rejection also advances the agent's ApprovalGeneration
            // in the same transaction.
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var rejectWithMessageSql = WithGenerationIncrementOnSingleRow(BuildToolCallUpdateSql(
                    "FunctionError = @Error, IsCompleted = 1", "tc.IsCompleted = 0", true));

                using (var command = new SqlCommand(rejectWithMessageSql, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@MessageId", messageId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@Error", reason);

                    // The affected count also includes the generation update. That update runs
                    // only after a one-row change, so a positive count still means the call was
                    // rejected.
                    if (await command.ExecuteNonQueryAsync() > 0)
                    {
                        return ToolCallUpdateOutcome.Updated;
                    }
                }

                // This fallback matches the provider ID anywhere in the agent and is bound by the
                // same exactly-one-row rule.
                var rejectByProviderIdSql = WithGenerationIncrementOnSingleRow(BuildToolCallUpdateSql(
                    "FunctionError = @Error, IsCompleted = 1", "tc.IsCompleted = 0", false));

                using (var command = new SqlCommand(rejectByProviderIdSql, connection))
                {
                    command.Parameters.AddWithValue("@AgentId", agentId);
                    command.Parameters.AddWithValue("@ToolCallId", toolCallId);
                    command.Parameters.AddWithValue("@Error", reason);

                    if (await command.ExecuteNonQueryAsync() > 0)
                    {
                        return ToolCallUpdateOutcome.Updated;
                    }
                }

                var probe = await ProbeToolCallStateAsync(connection, agentId, toolCallId);
                // Unlike approval, there is no pending-approved case here. Any existing call that
                // could not be rejected is reported as AlreadyResolved.
                return probe.Exists ? ToolCallUpdateOutcome.AlreadyResolved : ToolCallUpdateOutcome.NotFound;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error rejecting tool call {toolCallId} for message {messageId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Get unapproved tool calls for an agent
        /// </summary>
        public async Task<List<AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId)
        {
            // Returns calls awaiting a decision, in conversation order. These are calls that are
            // not completed, have no approver and have no FunctionError. Calls marked 'PRUNED'
            // through FunctionError are excluded by the error check.
            try
            {
                // The columns are listed one by one, and the binding columns come from
                // ToolCallBindingColumnsTc. The list must contain every column
                // MapToolCallFromReader reads.
                var sql = @"
				SELECT tc.Id, tc.MessageId, tc.ToolCallId, tc.FunctionName, tc.FunctionArguments, tc.FunctionResult,
					   tc.FunctionError, tc.IsCompleted, tc.ResponseTimeMs, tc.CreatedDate, tc.ApprovalBy, tc.ApprovalAt, tc.ThoughtSignature, tc.ExecutionStartedAt, tc.ExecutionCompletedAt, tc.ExecutionSource, tc.ResultBytes,
					   " + ToolCallBindingColumnsTc + @"
				FROM [Ixrovik.Agents.ToolCalls] tc
				INNER JOIN [Ixrovik.Agents.Messages] m ON m.Id = tc.MessageId
				WHERE m.AgentId = @AgentId AND tc.IsCompleted = 0 AND tc.ApprovalBy IS NULL AND tc.FunctionError IS NULL
				ORDER BY m.MessageIndex, tc.CallOrdinal, tc.CreatedDate";

                var unapproved = new List<AgentToolCall>();

                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@AgentId", agentId);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Each row becomes one AgentToolCall, in the order set by the query.
                    unapproved.Add(MapToolCallFromReader(reader));
                }

                return unapproved;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRepository>($"Error getting unapproved tool calls for agent {agentId}", ex);
                throw;
            }
        }
    }
}
