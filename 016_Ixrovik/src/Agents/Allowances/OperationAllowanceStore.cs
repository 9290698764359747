/*
 * Stores operation allowances on content items for agents and projects. Each row names a store, an
 * item id, an operation and the scope type 'itemSubtree'. Ownership registration writes a
 * system-sourced '*' grant. Subtree registration writes an explicit grant and, for source 'user',
 * bumps ApprovalGeneration on the agent and its project peers. Reads either test for an active row
 * or list active rows, and revocation sets RevokedAt for rows matching a source prefix. Each call
 * uses a fresh connection from the injected factory, and any method that takes a store name
 * validates it before running SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Ixrovik.Services;

namespace Ixrovik.Agents.Allowances;

public class OperationAllowanceStore : IOperationAllowanceStore
{
    /// <summary>
    /// This is the only scope type written and queried by this class. Rows read back with a NULL
    /// scope are reported as this value.
    /// </summary>
    private const string SubtreeScopeType = "itemSubtree";
    private readonly IDbConnectionFactory _connectionFactory;

    public OperationAllowanceStore(string connectionString)
        : this(new ConnectionStringDbConnectionFactory(connectionString))
    {
    }

    public OperationAllowanceStore(IDbConnectionFactory connectionFactory)
    {
        // A null factory fails at construction instead of at the first query.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Records that an agent owns an item. The grant always covers every operation ('*'), has no
    /// GrantedBy, keeps the TaskId, and its source always carries the 'system:' prefix. Unlike the
    /// subtree grant, its duplicate check ignores Source, and it never changes ApprovalGeneration.
    /// </summary>
    public async Task RegisterItemOwnershipAsync(
        Guid agentId,
        string store,
        Guid itemId,
        Guid? taskId,
        Guid? projectId,
        string source)
    {
        // An invalid store throws ArgumentException before any connection opens. Empty agent or
        // item ids are not rejected here.
        ValidateStore(store);

        using var connection = _connectionFactory.CreateConnection();
        // The ProjectId clause is a null-safe equality, because NULL = NULL is not true in SQL.
        // UPDLOCK with ROWLOCK makes the existence check take update locks on any matching rows it
        // reads.
        using var command = connection.CreateTextCommand(
            @"
				IF NOT EXISTS (
					SELECT 1
					FROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (UPDLOCK, ROWLOCK)
					WHERE AgentId = @AgentId
						AND Store = @Store AND ItemId = @ItemId
						AND ScopeType = @ScopeType
						AND OperationType = @OperationType
						AND RevokedAt IS NULL
						AND (
							(ProjectId IS NULL AND @ProjectId IS NULL) OR
							ProjectId = @ProjectId
						)
				)
				INSERT INTO [dbo].[Ixrovik.Agents.OperationAllowances]
					(Id, AgentId, ProjectId, TaskId, Store, ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, RevokedAt)
				VALUES
					(NEWID(), @AgentId, @ProjectId, @TaskId, @Store, @ItemId, @OperationType, @ScopeType, @Source, NULL, SYSUTCDATETIME(), NULL);");

        command.AddParameterWithValue("@AgentId", agentId);
        command.AddParameterWithValue("@ProjectId", projectId ?? (object)DBNull.Value);
        command.AddParameterWithValue("@TaskId", taskId ?? (object)DBNull.Value);
        command.AddParameterWithValue("@Store", store);
        command.AddParameterWithValue("@ItemId", itemId);
        command.AddParameterWithValue("@OperationType", "*");
        command.AddParameterWithValue("@ScopeType", SubtreeScopeType);
        // 'Clone' becomes 'system:clone', a blank source becomes 'system:create-item', and
        // 'System:X' becomes 'system:x' without a second prefix. Because of this prefix, revoking
        // by 'system:' removes every ownership row for the agent.
        command.AddParameterWithValue("@Source", NormalizeSystemSource(source));

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Grants an agent an operation on an item. The default source 'user' makes a plain call count
    /// as a person's grant, which bumps ApprovalGeneration whenever a new row is inserted.
    /// </summary>
    public async Task RegisterSubtreeAllowanceAsync(
        Guid agentId,
        string store,
        Guid itemId,
        Guid? projectId,
        string operationType,
        string grantedBy,
        string source = "user")
    {
        ValidateStore(store);

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				DECLARE @Inserted int = 0;
				IF NOT EXISTS (
					SELECT 1
					FROM [dbo].[Ixrovik.Agents.OperationAllowances] WITH (UPDLOCK, ROWLOCK)
					WHERE AgentId = @AgentId
						AND Store = @Store AND ItemId = @ItemId
						AND ScopeType = @ScopeType
						AND OperationType = @OperationType
						AND Source = @Source
						AND RevokedAt IS NULL
						AND (
							(ProjectId IS NULL AND @ProjectId IS NULL) OR
							ProjectId = @ProjectId
						)
				)
				BEGIN
					INSERT INTO [dbo].[Ixrovik.Agents.OperationAllowances]
						(Id, AgentId, ProjectId, TaskId, Store, ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, RevokedAt)
					VALUES
						(NEWID(), @AgentId, @ProjectId, NULL, @Store, @ItemId, @OperationType, @ScopeType, @Source, @GrantedBy, SYSUTCDATETIME(), NULL);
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
        command.AddParameterWithValue("@ProjectId", projectId ?? (object)DBNull.Value);
        command.AddParameterWithValue("@Store", store);
        command.AddParameterWithValue("@ItemId", itemId);
        // A blank operation becomes '*'. Any other value is trimmed and lowercased, so 'Delete '
        // becomes 'delete'.
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));
        command.AddParameterWithValue("@ScopeType", SubtreeScopeType);
        // A blank source falls back to 'user' here, unlike 'preconfigured' in the filesystem
        // store, so an empty source also bumps ApprovalGeneration. The value is trimmed but not
        // lowercased.
        command.AddParameterWithValue("@Source", NormalizeGrantSource(source));
        // The object cast lets ?? fall back to DBNull when the grantor is null.
        command.AddParameterWithValue("@GrantedBy", (object)grantedBy ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true when an active itemSubtree row for this agent names exactly this store and
    /// item, and allows the operation directly or through '*'. The query compares ItemId for
    /// equality only and does not look at the item's ancestors.
    /// </summary>
    public async Task<bool> HasAllowanceForAgentAsync(Guid agentId, string store, Guid itemId, string operationType)
    {
        ValidateStore(store);

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Agents.OperationAllowances]
				WHERE AgentId = @AgentId
					AND Store = @Store AND ItemId = @ItemId
					AND ScopeType = @ScopeType
					AND RevokedAt IS NULL
					AND (OperationType = '*' OR OperationType = @OperationType);");

        command.AddParameterWithValue("@AgentId", agentId);
        command.AddParameterWithValue("@Store", store);
        command.AddParameterWithValue("@ItemId", itemId);
        command.AddParameterWithValue("@ScopeType", SubtreeScopeType);
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        // No row yields a null scalar, so both null and DBNull mean there is no allowance.
        return result != null && result != DBNull.Value;
    }

    /// <summary>
    /// Project-wide variant in which any agent's active row in the project counts. Rows stored
    /// without a project never match.
    /// </summary>
    public async Task<bool> HasAllowanceInProjectAsync(Guid projectId, string store, Guid itemId, string operationType)
    {
        ValidateStore(store);

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Agents.OperationAllowances]
				WHERE ProjectId = @ProjectId
					AND Store = @Store AND ItemId = @ItemId
					AND ScopeType = @ScopeType
					AND RevokedAt IS NULL
					AND (OperationType = '*' OR OperationType = @OperationType);");

        command.AddParameterWithValue("@ProjectId", projectId);
        command.AddParameterWithValue("@Store", store);
        command.AddParameterWithValue("@ItemId", itemId);
        command.AddParameterWithValue("@ScopeType", SubtreeScopeType);
        command.AddParameterWithValue("@OperationType", NormalizeOperationType(operationType));

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        return result != null && result != DBNull.Value;
    }

    /// <summary>
    /// An empty agent id or a blank prefix returns without touching the database. Otherwise every
    /// active row whose Source starts with the trimmed prefix is stamped revoked, and that includes
    /// 'system:' ownership rows when the prefix covers them.
    /// </summary>
    public async Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix)
    {
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(sourcePrefix))
        {
            return;
        }

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(
            @"
				UPDATE [dbo].[Ixrovik.Agents.OperationAllowances]
				SET RevokedAt = SYSUTCDATETIME()
				WHERE AgentId = @AgentId
					AND RevokedAt IS NULL
					AND Source LIKE @SourcePrefixLike;");

        command.AddParameterWithValue("@AgentId", agentId);
        command.AddParameterWithValue("@SourcePrefixLike", $"{sourcePrefix.Trim()}%");

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId)
    {
        // Rows come back newest grant first, with ties ordered by operation and then by scope.
        return ReadActiveAllowancesAsync(
            @"
				SELECT ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, Store
				FROM [dbo].[Ixrovik.Agents.OperationAllowances]
				WHERE AgentId = @AgentId
					AND RevokedAt IS NULL
				ORDER BY GrantedAt DESC, OperationType ASC, ScopeType ASC;",
            command =>
            {
                command.AddParameterWithValue("@AgentId", agentId);
            });
    }

    public Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId)
    {
        return ReadActiveAllowancesAsync(
            @"
				SELECT ItemId, OperationType, ScopeType, Source, GrantedBy, GrantedAt, Store
				FROM [dbo].[Ixrovik.Agents.OperationAllowances]
				WHERE ProjectId = @ProjectId
					AND RevokedAt IS NULL
				ORDER BY GrantedAt DESC, OperationType ASC, ScopeType ASC;",
            command =>
            {
                command.AddParameterWithValue("@ProjectId", projectId);
            });
    }

    /// <summary>
    /// Ordinals follow the SELECT lists above, where Store comes last at index 6, so reordering
    /// those columns means changing these reads. ItemId and GrantedAt are read with no null check.
    /// A null operation maps to '*' and a null scope maps to SubtreeScopeType.
    /// </summary>
    private async Task<IReadOnlyList<ActiveOperationAllowance>> ReadActiveAllowancesAsync(
        string query,
        Action<DbCommand> configureCommand)
    {
        var allowances = new List<ActiveOperationAllowance>();

        using var connection = _connectionFactory.CreateConnection();
        using var command = connection.CreateTextCommand(query);
        configureCommand(command);

        await connection.OpenAsync();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            allowances.Add(new ActiveOperationAllowance
            {
                ItemId = reader.GetGuid(0),
                Store = reader.IsDBNull(6) ? null : reader.GetString(6),
                OperationType = reader.IsDBNull(1) ? "*" : reader.GetString(1),
                ScopeType = reader.IsDBNull(2) ? SubtreeScopeType : reader.GetString(2),
                Source = reader.IsDBNull(3) ? null : reader.GetString(3),
                GrantedBy = reader.IsDBNull(4) ? null : reader.GetString(4),
                GrantedAt = reader.GetDateTime(5)
            });
        }

        return allowances;
    }

    private static string NormalizeOperationType(string operationType)
        => string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();

    /// <summary>
    /// Rejects a store that is null, blank, longer than 450 characters, padded with leading or
    /// trailing whitespace, or contains a NUL. A valid name reaches SQL unchanged, so ' media' is
    /// rejected rather than trimmed.
    /// </summary>
    private static void ValidateStore(string store)
    {
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450
            || store != store.Trim() || store.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("An explicit valid content store is required.", nameof(store));
        }
    }

    private static string NormalizeSystemSource(string source)
    {
        var normalized = string.IsNullOrWhiteSpace(source) ? "create-item" : source.Trim().ToLowerInvariant();
        return normalized.StartsWith("system:", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : "system:" + normalized;
    }

    private static string NormalizeGrantSource(string source)
        => string.IsNullOrWhiteSpace(source) ? "user" : source.Trim();
}
