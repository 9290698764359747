/*
 * Stores filesystem allowances for agents and projects as rows in a SQL Server table. A row counts
 * as active while RevokedAt is NULL, and revoking a row sets that timestamp rather than deleting
 * the row. Registering inserts a row only when no matching active row exists. For source 'user',
 * registering also raises ApprovalGeneration on the agent and on the agent's project peers. The
 * checks and listings read only active rows. Every method opens its own connection from the
 * injected factory, so calls need no particular order and share no state other than that factory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Ixrovik.Services;

namespace Ixrovik.Agents.Allowances;

public class FilesystemAllowanceStore : IFilesystemAllowanceStore
{
    private readonly IDbConnectionFactory _connectionFactory;

    public FilesystemAllowanceStore(string connectionString)
        : this(new ConnectionStringDbConnectionFactory(connectionString))
    {
    }

    public FilesystemAllowanceStore(IDbConnectionFactory connectionFactory)
    {
        // A null factory fails here at construction instead of at the first query.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    public async Task RegisterPathAllowanceAsync(
        Guid agentId,
        string normalizedPath,
        Guid? projectId,
        string operationType,
        string grantedBy,
        string source)
    {
        // An empty agent id or a blank path makes the call return silently, so no row is written
        // and no generation is bumped.
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return;
        }

        using var connection = _connectionFactory.CreateConnection();
        // The duplicate check matches on agent, path, operation, source and project, but not on
        // GrantedBy. A repeat grant from a different grantor therefore keeps the first row and its
        // grantor. The ProjectId clause is written out because NULL = NULL is not true in SQL, so
        // a plain equality would never match two rows that have no project.
        using var command = connection.CreateTextCommand(
            @"
				DECLARE @Inserted int = 0;
				IF NOT EXISTS (
					SELECT 1
					FROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (UPDLOCK, ROWLOCK)
					WHERE AgentId = @AgentId
						AND NormalizedPath = @NormalizedPath
						AND OperationType = @OperationType
						AND Source = @Source
						AND RevokedAt IS NULL
						AND (
							(ProjectId IS NULL AND @ProjectId IS NULL) OR
							ProjectId = @ProjectId
						)
				)
				BEGIN
					INSERT INTO [dbo].[Ixrovik.Agents.FilesystemAllowances]
						(Id, AgentId, ProjectId, NormalizedPath, OperationType, Source, GrantedBy, GrantedAt, RevokedAt)
					VALUES
						(NEWID(), @AgentId, @ProjectId, @NormalizedPath, @OperationType, @Source, @GrantedBy, SYSUTCDATETIME(), NULL);
					SET @Inserted = @@ROWCOUNT;
				END
				-- A new allowance granted by a person or an agent (source 'user') changes what the agent
				-- (project-scoped: every agent in the project) may do without asking, so approvals taken
				-- before it are decided again (Auto mode, section 7). Profile, skill and rendering-host
				-- allowances are re-synchronised on every run and do not count as a change.
				IF @Inserted > 0 AND @Source = N'user'
				BEGIN
					UPDATE [dbo].[Ixrovik.Agents] SET ApprovalGeneration = ApprovalGeneration + 1 WHERE Id = @AgentId;
					IF @ProjectId IS NOT NULL
						UPDATE [dbo].[Ixrovik.Agents] SET ApprovalGeneration = ApprovalGeneration + 1
						WHERE ProjectId = @ProjectId AND Id <> @AgentId;
				END");

        command.AddParameterWithValue("@AgentId", agentId);
        // A null project is sent as DBNull, which makes the row agent-only; the null branch of the
        // project clause above depends on this.
        command.AddParameterWithValue("@ProjectId", projectId ?? (object)DBNull.Value);
        command.AddParameterWithValue("@NormalizedPath", normalizedPath);
        // A blank operation becomes '*', which the Has* queries treat as matching any operation.
        // Any other value is trimmed and lowercased, so ' Write ' is stored as 'write'.
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));
        // A blank source becomes 'preconfigured', so only an explicit 'user' source can raise
        // ApprovalGeneration.
        command.AddParameterWithValue("@Source", NormalizeSource(source));
        // The object cast lets ?? fall back to DBNull when the grantor is null.
        command.AddParameterWithValue("@GrantedBy", (object)grantedBy ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true when an active row exists for this agent and this exact path that allows either
    /// the same normalized operation or '*'. No parent-path matching is done, and NOLOCK means the
    /// read does not wait on concurrent writers.
    /// </summary>
    public async Task<bool> HasAllowanceForAgentAsync(Guid agentId, string normalizedPath, string operationType)
    {
        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)
				WHERE AgentId = @AgentId
					AND NormalizedPath = @NormalizedPath
					AND RevokedAt IS NULL
					AND (OperationType = '*' OR OperationType = @OperationType);");

        command.AddParameterWithValue("@AgentId", agentId);
        // A null path is sent as an empty string. That only matches rows stored with an empty
        // path, and RegisterPathAllowanceAsync never writes those.
        command.AddParameterWithValue("@NormalizedPath", normalizedPath ?? string.Empty);
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        // TOP 1 1 yields either the value 1 or no row. With no row the scalar comes back as null,
        // so both null and DBNull mean there is no allowance.
        return result != null && result != DBNull.Value;
    }

    /// <summary>
    /// Same check as the agent version, but it accepts any agent's row in the project. Rows
    /// registered without a project never match.
    /// </summary>
    public async Task<bool> HasAllowanceInProjectAsync(Guid projectId, string normalizedPath, string operationType)
    {
        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
					AND NormalizedPath = @NormalizedPath
					AND RevokedAt IS NULL
					AND (OperationType = '*' OR OperationType = @OperationType);");

        command.AddParameterWithValue("@ProjectId", projectId);
        command.AddParameterWithValue("@NormalizedPath", normalizedPath ?? string.Empty);
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        return result != null && result != DBNull.Value;
    }

    public async Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix)
    {
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(sourcePrefix))
        {
            return;
        }

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				UPDATE [dbo].[Ixrovik.Agents.FilesystemAllowances]
				SET RevokedAt = SYSUTCDATETIME()
				WHERE AgentId = @AgentId
					AND RevokedAt IS NULL
					AND Source LIKE @SourcePrefixLike;");

        command.AddParameterWithValue("@AgentId", agentId);
        // The trimmed prefix plus '%' forms a LIKE prefix match, so 'skill:' revokes both
        // 'skill:a' and 'skill:b' in one update. Rows that are already revoked keep their original
        // RevokedAt.
        command.AddParameterWithValue("@SourcePrefixLike", $"{sourcePrefix.Trim()}%");

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId)
    {
        // Rows come back newest grant first, with ties ordered by operation and then by path.
        return ReadActiveAllowancesAsync(
            @"
				SELECT NormalizedPath, OperationType, Source, GrantedBy, GrantedAt
				FROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)
				WHERE AgentId = @AgentId
					AND RevokedAt IS NULL
				ORDER BY GrantedAt DESC, OperationType ASC, NormalizedPath ASC;",
            command =>
            {
                command.AddParameterWithValue("@AgentId", agentId);
            });
    }

    public Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId)
    {
        return ReadActiveAllowancesAsync(
            @"
				SELECT NormalizedPath, OperationType, Source, GrantedBy, GrantedAt
				FROM [dbo].[Ixrovik.Agents.FilesystemAllowances] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
					AND RevokedAt IS NULL
				ORDER BY GrantedAt DESC, OperationType ASC, NormalizedPath ASC;",
            command =>
            {
                command.AddParameterWithValue("@ProjectId", projectId);
            });
    }

    /// <summary>
    /// The caller supplies the SQL and the parameters. Ordinals 0–4 must follow the SELECT order
    /// NormalizedPath, OperationType, Source, GrantedBy, GrantedAt. A null path becomes an empty
    /// string and a null operation becomes '*', while GrantedAt is read with no null check.
    /// </summary>
    private async Task<IReadOnlyList<ActiveFilesystemAllowance>> ReadActiveAllowancesAsync(
        string query,
        Action<DbCommand> configureCommand)
    {
        var allowances = new List<ActiveFilesystemAllowance>();

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(query);
        configureCommand(command);

        await connection.OpenAsync();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            allowances.Add(new ActiveFilesystemAllowance
            {
                NormalizedPath = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                OperationType = reader.IsDBNull(1) ? "*" : reader.GetString(1),
                Source = reader.IsDBNull(2) ? null : reader.GetString(2),
                GrantedBy = reader.IsDBNull(3) ? null : reader.GetString(3),
                GrantedAt = reader.GetDateTime(4)
            });
        }

        return allowances;
    }

    private static string NormalizeOperationType(string operationType)
    {
        return string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();
    }

    private static string NormalizeSource(string source)
    {
        return string.IsNullOrWhiteSpace(source) ? "preconfigured" : source.Trim();
    }
}
