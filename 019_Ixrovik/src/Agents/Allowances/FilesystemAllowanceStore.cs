/*
 * Stores and queries per-agent filesystem path allowances in a SQL Server table, opening a fresh
 * connection for each call. A grant is inserted only when no matching active row exists, and rows
 * are never deleted: revocation stamps RevokedAt, and every read skips rows where it is set.
 * Operation types are normalized the same way on write and on lookup. A blank type therefore
 * becomes '*', which the lookups treat as a grant for every operation.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Allowances;

public class FilesystemAllowanceStore : IFilesystemAllowanceStore
{
	/// <summary>
	/// Each method opens and disposes its own connection, so this string is the only state shared
	/// between calls.
	/// </summary>
	private readonly string _connectionString;

	public FilesystemAllowanceStore(string connectionString)
	{
		_connectionString = connectionString;
	}

	/// <summary>
	/// Silently does nothing when the agent id is empty or the path is blank. The path is stored
	/// exactly as passed, with no normalization here, so callers must pass the same form they will
	/// later look up.
	/// </summary>
	public async Task RegisterPathAllowanceAsync(Guid agentId, string normalizedPath, Guid? projectId, string operationType, string? grantedBy, string source)
	{
		if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(normalizedPath))
		{
			return;
		}
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tIF NOT EXISTS (\r\n\t\t\t\t\tSELECT 1\r\n\t\t\t\t\tFROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (UPDLOCK, ROWLOCK)\r\n\t\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\t\tAND NormalizedPath = @NormalizedPath\r\n\t\t\t\t\t\tAND OperationType = @OperationType\r\n\t\t\t\t\t\tAND Source = @Source\r\n\t\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\t\tAND (\r\n\t\t\t\t\t\t\t(ProjectId IS NULL AND @ProjectId IS NULL) OR\r\n\t\t\t\t\t\t\tProjectId = @ProjectId\r\n\t\t\t\t\t\t)\r\n\t\t\t\t)\r\n\t\t\t\tINSERT INTO [dbo].[Ixrovik.Agents.FilesystemAllowances]\r\n\t\t\t\t\t(Id, AgentId, ProjectId, NormalizedPath, OperationType, Source, GrantedBy, GrantedAt, RevokedAt)\r\n\t\t\t\tVALUES\r\n\t\t\t\t\t(NEWID(), @AgentId, @ProjectId, @NormalizedPath, @OperationType, @Source, @GrantedBy, SYSUTCDATETIME(), NULL);", connection);
		// The duplicate check compares ProjectId with an explicit both-NULL branch because NULL =
		// NULL is not true in SQL; without it, project-less grants would be inserted again on
		// every call. Source is part of the key, so the same path and type granted from two
		// sources gives two rows.
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? ((object)DBNull.Value));
		command.Parameters.AddWithValue("@NormalizedPath", normalizedPath);
		// Trimmed and lowercased, so " Read" is stored as "read"; a blank value becomes "*".
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		// Trimmed but not lowercased, so "Manual" and "manual" count as different sources in the
		// duplicate check.
		command.Parameters.AddWithValue("@Source", NormalizeSource(source));
		// DBNull is used because a plain null parameter value is not sent as SQL NULL.
		command.Parameters.AddWithValue("@GrantedBy", (object?)grantedBy ?? ((object)DBNull.Value));
		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// True when any active row for the agent has exactly this path and either '*' or the
	/// normalized type; Source and ProjectId are ignored. A stored '*' row matches "write", a
	/// stored "read" row does not, and a null path is compared as an empty string. The table hint
	/// reads without taking shared locks.
	/// </summary>
	public async Task<bool> HasAllowanceForAgentAsync(Guid agentId, string normalizedPath, string operationType)
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tSELECT TOP 1 1\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND NormalizedPath = @NormalizedPath\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND (OperationType = '*' OR OperationType = @OperationType);", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@NormalizedPath", normalizedPath ?? string.Empty);
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		await connection.OpenAsync();
		object obj = await command.ExecuteScalarAsync();
		// ExecuteScalar yields null when no row matches, otherwise the constant 1 from TOP 1 1.
		return obj != null && obj != DBNull.Value;
	}

	/// <summary>
	/// Same rule keyed by ProjectId instead of agent, so an active grant held by any agent in the
	/// project counts.
	/// </summary>
	public async Task<bool> HasAllowanceInProjectAsync(Guid projectId, string normalizedPath, string operationType)
	{
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tSELECT TOP 1 1\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE ProjectId = @ProjectId\r\n\t\t\t\t\tAND NormalizedPath = @NormalizedPath\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND (OperationType = '*' OR OperationType = @OperationType);", connection);
		command.Parameters.AddWithValue("@ProjectId", projectId);
		command.Parameters.AddWithValue("@NormalizedPath", normalizedPath ?? string.Empty);
		command.Parameters.AddWithValue("@OperationType", NormalizeOperationType(operationType));
		await connection.OpenAsync();
		object obj = await command.ExecuteScalarAsync();
		return obj != null && obj != DBNull.Value;
	}

	/// <summary>
	/// Revokes by timestamp rather than delete, and does nothing for an empty agent id or a blank
	/// prefix. For example, "task:7" becomes LIKE 'task:7%', which also matches "task:70". Any '%'
	/// or '_' inside the prefix acts as a LIKE wildcard.
	/// </summary>
	public async Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix)
	{
		if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(sourcePrefix))
		{
			return;
		}
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand("\r\n\t\t\t\tUPDATE [dbo].[Ixrovik.Agents.FilesystemAllowances]\r\n\t\t\t\tSET RevokedAt = SYSUTCDATETIME()\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\t\tAND Source LIKE @SourcePrefixLike;", connection);
		command.Parameters.AddWithValue("@AgentId", agentId);
		command.Parameters.AddWithValue("@SourcePrefixLike", sourcePrefix.Trim() + "%");
		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Active grants for the agent, newest first, with ties ordered by operation type, then path.
	/// </summary>
	public Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId)
	{
		return ReadActiveAllowancesAsync("\r\n\t\t\t\tSELECT NormalizedPath, OperationType, Source, GrantedBy, GrantedAt\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE AgentId = @AgentId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\tORDER BY GrantedAt DESC, OperationType ASC, NormalizedPath ASC;", delegate(SqlCommand command)
		{
			command.Parameters.AddWithValue("@AgentId", agentId);
		});
	}

	public Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId)
	{
		return ReadActiveAllowancesAsync("\r\n\t\t\t\tSELECT NormalizedPath, OperationType, Source, GrantedBy, GrantedAt\r\n\t\t\t\tFROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)\r\n\t\t\t\tWHERE ProjectId = @ProjectId\r\n\t\t\t\t\tAND RevokedAt IS NULL\r\n\t\t\t\tORDER BY GrantedAt DESC, OperationType ASC, NormalizedPath ASC;", delegate(SqlCommand command)
		{
			command.Parameters.AddWithValue("@ProjectId", projectId);
		});
	}

	/// <summary>
	/// configureCommand adds the parameters before execution. Columns are read by ordinal, so the
	/// SELECT lists must keep the order path, type, source, grantor, time. A null path becomes an
	/// empty string and a null type becomes '*'. GrantedAt has no null check, so that column must
	/// hold a value.
	/// </summary>
	private async Task<IReadOnlyList<ActiveFilesystemAllowance>> ReadActiveAllowancesAsync(string query, Action<SqlCommand> configureCommand)
	{
		List<ActiveFilesystemAllowance> allowances = new List<ActiveFilesystemAllowance>();
		using SqlConnection connection = new SqlConnection(_connectionString);
		using SqlCommand command = new SqlCommand(query, connection);
		configureCommand(command);
		await connection.OpenAsync();
		using SqlDataReader reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			allowances.Add(new ActiveFilesystemAllowance
			{
				NormalizedPath = (reader.IsDBNull(0) ? string.Empty : reader.GetString(0)),
				OperationType = (reader.IsDBNull(1) ? "*" : reader.GetString(1)),
				Source = (reader.IsDBNull(2) ? null : reader.GetString(2)),
				GrantedBy = (reader.IsDBNull(3) ? null : reader.GetString(3)),
				GrantedAt = reader.GetDateTime(4)
			});
		}
		return allowances;
	}

	/// <summary>
	/// Blank or null becomes "*"; otherwise " WRITE " becomes "write".
	/// </summary>
	private static string NormalizeOperationType(string? operationType)
	{
		return string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();
	}

	/// <summary>
	/// Blank or null becomes "preconfigured"; otherwise only surrounding whitespace is removed.
	/// </summary>
	private static string NormalizeSource(string? source)
	{
		return string.IsNullOrWhiteSpace(source) ? "preconfigured" : source.Trim();
	}
}
