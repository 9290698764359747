/*
 * Stores and checks agent permissions over content items in a SQL Server table, opening one
 * connection per call. Two kinds of grant are written. System ownership records always carry '*'
 * and a "system:"-prefixed source; explicit grants take a caller-chosen type and source. Both use
 * the itemSubtree scope, the only scope the lookups match. Rows are never deleted: revocation by
 * source prefix sets RevokedAt, and every read skips such rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Allowances;

public class OperationAllowanceStore : IOperationAllowanceStore
{
	/// <summary>
	/// Scope value shared by every row this store writes and every lookup it runs.
	/// </summary>
	private const string SubtreeScopeType = "itemSubtree";

	/// <summary>
	/// Each method opens and disposes its own connection; this string is the only state shared
	/// between calls.
	/// </summary>
	private readonly string _connectionString;

	public OperationAllowanceStore(string connectionString)
	{
		_connectionString = connectionString;
	}

	/// <summary>
	/// Unlike the filesystem store, there is no guard for empty ids. The duplicate check ignores
	/// Source and TaskId. So if an active '*' row already exists for the same agent, item and
	/// project, even a user grant, no ownership row is added. A repeat call for another task
	/// likewise does not record the new TaskId.
	/// </summary>
	public async Task RegisterItemOwnershipAsync(Guid agentId, Guid itemId, Guid? taskId, Guid? projectId, string source)
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tIF NOT EXISTS (\r\n\t\t\t\t\tSELECT 1\r\n\t\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (UPDLOCK, ROWLOCK)\r\n\t\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\t\tAND ItemId = @ItemId\r\n\t\t\t\t\t\tAND ScopeType = @ScopeType\r\n\t\t\t\t\t\tAND OperationType = @OperationType\r\n\t\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\t\tAND (\r\n\t\t\t\t\t\t\t(ProjectId IS NULL AND @ProjectId IS NULL) OR\r\n\t\t\t\t\t\t\tProjectId = @ProjectId\r\n\t\t\t\t\t\t)\r\n\t\t\t\t)\r\n\t\t\t\tINSERT INTO [dbo].[Ixrovik.Agents.OperationAllowances]\r\n\t\t\t\t\t(Id, AgentId, ProjectId, TaskId, ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, RevokedAt)\r\n\t\t\t\tVALUES\r\n\t\t\t\t\t(NEWID(), @AgentId, @ProjectId, @TaskId, @ItemId, @OperationType, @ScopeType, @Source, NULL, SYSUTCDATETIME(), NULL);", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		// NULL project is matched by the explicit both-NULL branch in the check, since NULL = NULL
		// is not true in SQL.
		command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? ((object)DBNull.Value));
		command.Parameters.AddWithValue("@TaskId", (object?)taskId ?? ((object)DBNull.Value));
		command.Parameters.AddWithValue("@ItemId", itemId);
		// Forcing '*' means an ownership row satisfies every operation type in the lookups.
		command.Parameters.AddWithValue("@OperationType", "*");
		command.Parameters.AddWithValue("@ScopeType", "itemSubtree");
		// A blank source is stored as "system:create-item"; " Clone" is stored as "system:clone".
		command.Parameters.AddWithValue("@Source", NormalizeSystemSource(source));
		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Unlike ownership, Source is part of the duplicate key, so the same item and type granted
	/// from two sources gives two rows. TaskId is always NULL here.
	/// </summary>
	public async Task RegisterSubtreeAllowanceAsync(Guid agentId, Guid itemId, Guid? projectId, string operationType, string? grantedBy, string source = "user")
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tIF NOT EXISTS (\r\n\t\t\t\t\tSELECT 1\r\n\t\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (UPDLOCK, ROWLOCK)\r\n\t\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\t\tAND ItemId = @ItemId\r\n\t\t\t\t\t\tAND ScopeType = @ScopeType\r\n\t\t\t\t\t\tAND OperationType = @OperationType\r\n\t\t\t\t\t\tAND Source = @Source\r\n\t\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\t\tAND (\r\n\t\t\t\t\t\t\t(ProjectId IS NULL AND @ProjectId IS NULL) OR\r\n\t\t\t\t\t\t\tProjectId = @ProjectId\r\n\t\t\t\t\t\t)\r\n\t\t\t\t)\r\n\t\t\t\tINSERT INTO [dbo].[Ixrovik.Agents.OperationAllowances]\r\n\t\t\t\t\t(Id, AgentId, ProjectId, TaskId, ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, RevokedAt)\r\n\t\t\t\tVALUES\r\n\t\t\t\t\t(NEWID(), @AgentId, @ProjectId, NULL, @ItemId, @OperationType, @ScopeType, @Source, @GrantedBy, SYSUTCDATETIME(), NULL);", connection);
		// Trimmed but case kept, so "User" and "user" are separate sources in the duplicate check.
		string normalizedSource = NormalizeGrantSource(source);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? ((object)DBNull.Value));
		command.Parameters.AddWithValue("@ItemId", itemId);
		// " Delete" is stored as "delete"; a blank type becomes "*", an all-operations grant.
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		command.Parameters.AddWithValue("@ScopeType", "itemSubtree");
		command.Parameters.AddWithValue("@Source", normalizedSource);
		// DBNull is used because a plain null parameter value is not sent as SQL NULL.
		command.Parameters.AddWithValue("@GrantedBy", (object?)grantedBy ?? ((object)DBNull.Value));
		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Matches only the exact ItemId passed and does not look at ancestors or descendants. True
	/// when an active itemSubtree row for the agent carries '*' or the normalized type, which
	/// includes ownership rows. Project and source are ignored, and the hint reads without shared
	/// locks.
	/// </summary>
	public async Task<bool> HasAllowanceForAgentAsync(Guid agentId, Guid itemId, string operationType)
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tSELECT TOP 1 1\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND ItemId = @ItemId\r\n\t\t\t\t\tAND ScopeType = @ScopeType\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND (OperationType = '*' OR OperationType = @OperationType);", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@ItemId", itemId);
		command.Parameters.AddWithValue("@ScopeType", "itemSubtree");
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		await connection.OpenAsync();
		object obj = await command.ExecuteScalarAsync();
		// ExecuteScalar yields null when no row matches, otherwise the constant 1.
		return obj != null && obj != DBNull.Value;
	}

	/// <summary>
	/// Same rule keyed by ProjectId, so an active grant held by any agent in the project counts.
	/// </summary>
	public async Task<bool> HasAllowanceInProjectAsync(Guid projectId, Guid itemId, string operationType)
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tSELECT TOP 1 1\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE ProjectId = @ProjectId\r\n\t\t\t\t\tAND ItemId = @ItemId\r\n\t\t\t\t\tAND ScopeType = @ScopeType\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND (OperationType = '*' OR OperationType = @OperationType);", connection);
		command.Parameters.AddWithValue("@ProjectId", projectId);
		command.Parameters.AddWithValue("@ItemId", itemId);
		command.Parameters.AddWithValue("@ScopeType", "itemSubtree");
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		await connection.OpenAsync();
		object obj = await command.ExecuteScalarAsync();
		return obj != null && obj != DBNull.Value;
	}

	/// <summary>
	/// Does nothing for an empty agent id or a blank prefix. The prefix is trimmed and gets '%'
	/// appended. "system:" thus revokes every ownership row for the agent, and "system:create"
	/// matches "system:create-item". Any '%' or '_' in the prefix acts as a wildcard.
	/// </summary>
	public async Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix)
	{
		if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(sourcePrefix))
		{
			return;
		}
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tUPDATE [dbo].[Ixrovik.Agents.OperationAllowances]\r\n\t\t\t\tSET RevokedAt = SYSUTCDATETIME()\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND Source LIKE @SourcePrefixLike;", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@SourcePrefixLike", sourcePrefix.Trim() + "%");
		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Active grants for the agent, newest first, with ties ordered by operation type, then scope.
	/// </summary>
	public Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId)
	{
		return ReadActiveAllowancesAsync("\r\n\t\t\t\tSELECT ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\tORDER BY GrantedAt DESC, OperationType ASC, ScopeType ASC;", delegate(SqlCommand command)
		{
			command.Parameters.AddWithValue("@AgentId", agentId);
		});
	}

	public Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId)
	{
		return ReadActiveAllowancesAsync("\r\n\t\t\t\tSELECT ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE ProjectId = @ProjectId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\tORDER BY GrantedAt DESC, OperationType ASC, ScopeType ASC;", delegate(SqlCommand command)
		{
			command.Parameters.AddWithValue("@ProjectId", projectId);
		});
	}

	/// <summary>
	/// configureCommand adds the parameters before execution. Columns are read by ordinal, so the
	/// SELECT lists must keep the order item, type, scope, source, grantor, time. A null type
	/// becomes '*' and a null scope becomes "itemSubtree". ItemId and GrantedAt have no null check.
	/// </summary>
	private async Task<IReadOnlyList<ActiveOperationAllowance>> ReadActiveAllowancesAsync(string query, Action<SqlCommand> configureCommand)
	{
		List<ActiveOperationAllowance> allowances = new List<ActiveOperationAllowance>();
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand(query, connection);
		configureCommand(command);
		await connection.OpenAsync();
		using SqlDataReader reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			allowances.Add(new ActiveOperationAllowance
			{
				ItemId = reader.GetGuid(0),
				OperationType = (reader.IsDBNull(1) ? "*" : reader.GetString(1)),
				ScopeType = (reader.IsDBNull(2) ? "itemSubtree" : reader.GetString(2)),
				Source = (reader.IsDBNull(3) ? null : reader.GetString(3)),
				GrantedBy = (reader.IsDBNull(4) ? null : reader.GetString(4)),
				GrantedAt = reader.GetDateTime(5)
			});
		}
		return allowances;
	}

	private static string NormalizeOperationType(string? operationType)
	{
		// Blank or null becomes "*"; otherwise the value is trimmed and lowercased.
		return string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();
	}

	/// <summary>
	/// The value is lowercased before the prefix test, so "SYSTEM:Move" becomes "system:move" and
	/// is not prefixed twice.
	/// </summary>
	private static string NormalizeSystemSource(string? source)
	{
		string text = (string.IsNullOrWhiteSpace(source) ? "create-item" : source.Trim().ToLowerInvariant());
		return text.StartsWith("system:", StringComparison.OrdinalIgnoreCase) ? text : ("system:" + text);
	}

	/// <summary>
	/// Blank or null becomes "user"; otherwise only surrounding whitespace is removed.
	/// </summary>
	private static string NormalizeGrantSource(string? source)
	{
		return string.IsNullOrWhiteSpace(source) ? "user" : source.Trim();
	}
}
