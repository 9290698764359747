/*
 * Reads, inserts and sweeps rows of the agent-settings mutation journal, running every command on
 * the connection and transaction of the SQL unit of work the caller passes in. Get maps the row
 * for one mutation id back to a record. TryInsert adds a row and reports a unique-constraint
 * conflict as false rather than throwing. DeleteTerminalOlderThan removes finished rows resolved
 * before a cutoff. Any other database error is wrapped in SettingsStoreUnavailableException.
 */
using System;
using System.Data;
using System.Data.Common;
using Ixrovik.Services;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// One durable row in <c>dbo.Ixrovik.AgentSettingsMutations</c> — the authoritative witness of an authored
/// settings mutation. The mutation id is the primary key.
/// </summary>
public sealed class AgentSettingsMutationRecord
{
    public Guid MutationId { get; set; }
    public string Area { get; set; } = string.Empty;
    public Guid AggregateId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>The base revision the mutation was claimed against. Null only for area-scoped mutations.</summary>
    public string? BaseRevision { get; set; }
    public string IntendedAggregate { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the enum member's name and parsed back by name, and the sweep matches 'Done' and
    /// 'Failed' literally, so renaming a member would leave existing rows unreadable or unswept.
    /// </summary>
    public AgentSettingsMutationStatus Status { get; set; }
    public string? ResultEnvelope { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}

/// <summary>ADO.NET implementation of <see cref="IAgentSettingsMutationStore"/>.</summary>
public sealed class SqlAgentSettingsMutationStore : IAgentSettingsMutationStore
{
    /// <summary>
    /// Column order fixes the ordinals Get reads: 0 is Area through 9 is ResolvedAt. MutationId is
    /// not selected because the caller already supplies it.
    /// </summary>
    private const string SelectSql = @"
SELECT [Area], [AggregateId], [Action], [Fingerprint], [BaseRevision],
       [IntendedAggregate], [Status], [ResultEnvelope], [CreatedAt], [ResolvedAt]
FROM [dbo].[Ixrovik.AgentSettingsMutations]
WHERE [MutationId] = @MutationId";

    private const string InsertSql = @"
INSERT INTO [dbo].[Ixrovik.AgentSettingsMutations]
    ([MutationId], [Area], [AggregateId], [Action], [Fingerprint], [BaseRevision],
     [IntendedAggregate], [Status], [ResultEnvelope], [CreatedAt], [ResolvedAt])
VALUES
    (@MutationId, @Area, @AggregateId, @Action, @Fingerprint, @BaseRevision,
     @IntendedAggregate, @Status, @ResultEnvelope, @CreatedAt, @ResolvedAt)";

    /// <summary>
    /// Only terminal rows are deleted. A NULL ResolvedAt makes the comparison unknown, so such rows
    /// survive whatever their status.
    /// </summary>
    private const string SweepSql = @"
DELETE FROM [dbo].[Ixrovik.AgentSettingsMutations]
WHERE [Status] IN ('Done', 'Failed') AND [ResolvedAt] < @Cutoff";

    public AgentSettingsMutationRecord? Get(ISettingsUnitOfWork unitOfWork, Guid mutationId)
    {
        // Called outside the try, so an ArgumentException for a unit of work not built by the SQL
        // factory reaches the caller unwrapped.
        SqlSettingsUnitOfWork session = RequireSession(unitOfWork);
        try
        {
            using DbCommand command = session.Connection.CreateTextCommand(SelectSql, session.Transaction);
            command.AddParameterWithValue("@MutationId", mutationId);

            using DbDataReader reader = command.ExecuteReader();
            // No row means no mutation with this id is visible to this session, which is reported
            // as null rather than as an error.
            if (!reader.Read())
            {
                return null;
            }

            AgentSettingsMutationRecord record = new()
            {
                MutationId = mutationId,
                Area = reader.GetString(0),
                AggregateId = reader.GetGuid(1),
                Action = reader.GetString(2),
                Fingerprint = reader.GetString(3),
                BaseRevision = reader.IsDBNull(4) ? null : reader.GetString(4),
                IntendedAggregate = reader.GetString(5),
                Status = (AgentSettingsMutationStatus)Enum.Parse(
                    typeof(AgentSettingsMutationStatus), reader.GetString(6), ignoreCase: true),
                ResultEnvelope = reader.IsDBNull(7) ? null : reader.GetString(7),
                CreatedAt = reader.GetFieldValue<DateTimeOffset>(8),
                ResolvedAt = reader.IsDBNull(9) ? null : reader.GetFieldValue<DateTimeOffset>(9),
            };
            return record;
        }
        catch (DbException unreadable)
        {
            throw Unavailable("read", unreadable);
        }
    }

    public bool TryInsert(ISettingsUnitOfWork unitOfWork, AgentSettingsMutationRecord record)
    {
        SqlSettingsUnitOfWork session = RequireSession(unitOfWork);
        try
        {
            using DbCommand command = session.Connection.CreateTextCommand(InsertSql, session.Transaction);
            command.AddParameterWithValue("@MutationId", record.MutationId);
            command.AddParameterWithValue("@Area", record.Area);
            command.AddParameterWithValue("@AggregateId", record.AggregateId);
            command.AddParameterWithValue("@Action", record.Action);
            command.AddParameterWithValue("@Fingerprint", record.Fingerprint);
            // Null optional values are sent as DBNull.Value so that the column is stored as SQL
            // NULL.
            command.AddParameterWithValue("@BaseRevision", record.BaseRevision ?? (object)DBNull.Value);
            command.AddParameterWithValue("@IntendedAggregate", record.IntendedAggregate);
            command.AddParameterWithValue("@Status", record.Status.ToString());
            command.AddParameterWithValue("@ResultEnvelope", record.ResultEnvelope ?? (object)DBNull.Value);
            command.AddParameterWithValue("@CreatedAt", record.CreatedAt);
            command.AddParameterWithValue("@ResolvedAt", record.ResolvedAt ?? (object)DBNull.Value);
            command.ExecuteNonQuery();
            return true;
        }
        catch (DbException conflict) when (DbCommandExtensions.IsUniqueConstraintViolation(conflict))
        {
            // A unique-constraint violation, such as a mutation id that is already journaled,
            // returns false so the caller can react to the existing row. This handler must stay
            // ahead of the general DbException handler, or conflicts would be reported as an
            // unavailable store.
            return false;
        }
        catch (DbException unavailable)
        {
            throw Unavailable("write", unavailable);
        }
    }

    public int DeleteTerminalOlderThan(ISettingsUnitOfWork unitOfWork, DateTimeOffset cutoff)
    {
        SqlSettingsUnitOfWork session = RequireSession(unitOfWork);
        try
        {
            using DbCommand command = session.Connection.CreateTextCommand(SweepSql, session.Transaction);
            command.AddParameterWithValue("@Cutoff", cutoff);
            // Returns the number of journal rows deleted, which is 0 when none qualify.
            return command.ExecuteNonQuery();
        }
        catch (DbException unavailable)
        {
            throw Unavailable("sweep", unavailable);
        }
    }

    private static SqlSettingsUnitOfWork RequireSession(ISettingsUnitOfWork unitOfWork) =>
        SettingsUnitOfWorkAccess.RequireSql(unitOfWork);

    /// <summary>
    /// The operation word is spliced into the message, so Unavailable("sweep", …) reads "failed to
    /// sweep the agent-settings mutation journal". The original exception is kept as the inner
    /// exception.
    /// </summary>
    private static SettingsStoreUnavailableException Unavailable(string operation, DbException exception) =>
        new(
            $"The settings database failed to {operation} the agent-settings mutation journal: {exception.Message} "
                + "(run POST ixrovik/run-migrations if the journal table is missing).",
            exception);
}
