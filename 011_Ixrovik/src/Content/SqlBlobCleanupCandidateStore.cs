using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Ixrovik.Media;
using Ixrovik.Services;

namespace Ixrovik.Content;

/// <summary>SQL implementation of the staged-cleanup owner log.</summary>
public sealed class SqlBlobCleanupCandidateStore : IBlobCleanupCandidateStore
{
    private readonly IDbConnectionFactory _connections;

    public SqlBlobCleanupCandidateStore(IDbConnectionFactory connections)
    {
        _connections = connections ?? throw new ArgumentNullException(nameof(connections));
    }

    /// <summary>
    /// Every candidate starts in state 0 (prepared) and must later be armed or abandoned exactly
    /// once.
    /// </summary>
    public Guid Prepare(
        string databaseName,
        string providerName,
        Guid itemId,
        Guid blobId,
        string reason)
    {
        // The id is generated here rather than by the database so the caller gets it without a
        // read-back.
        var id = Guid.NewGuid();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """

INSERT INTO [dbo].[Ixrovik.MediaBlobCleanupCandidates]
    ([CandidateId], [DatabaseName], [ProviderName], [ItemId], [BlobId], [Reason], [State], [CreatedUtc])
VALUES
    (@id, @database, @provider, @item, @blob, @reason, 0, @created);
""";
        Add(command, "@id", DbType.Guid, id);
        Add(command, "@database", DbType.String, databaseName);
        Add(command, "@provider", DbType.String, providerName);
        Add(command, "@item", DbType.Guid, itemId);
        Add(command, "@blob", DbType.Guid, blobId);
        Add(command, "@reason", DbType.String, reason);
        // Timestamps are UTC throughout; GetArmed compares ArmedUtc against a UTC cutoff.
        Add(command, "@created", DbType.DateTime2, DateTime.UtcNow);
        command.ExecuteNonQuery();
        return id;
    }

    /// <summary>
    /// 1 is the only state GetArmed returns; 2 leaves the row out of every later query.
    /// </summary>
    public void Arm(Guid candidateId) => Transition(candidateId, 1, "ArmedUtc");

    public void Abandon(Guid candidateId) => Transition(candidateId, 2, "AbandonedUtc");

    public IReadOnlyList<BlobCleanupCandidate> GetArmed(
        DateTime notAfterUtc,
        int maximumCount)
    {
        var results = new List<BlobCleanupCandidate>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """

SELECT TOP (@maximum)
    [CandidateId], [DatabaseName], [ProviderName], [ItemId], [BlobId], [Reason], [CreatedUtc]
FROM [dbo].[Ixrovik.MediaBlobCleanupCandidates]
WHERE [State] = 1 AND [ArmedUtc] <= @cutoff
ORDER BY [ArmedUtc], [CandidateId];
""";
        // A negative maximum is clamped to zero, which returns no rows instead of failing in TOP.
        Add(command, "@maximum", DbType.Int32, Math.Max(0, maximumCount));
        Add(command, "@cutoff", DbType.DateTime2, notAfterUtc);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column ordinals follow the SELECT list order; reordering the columns there must
            // reorder these reads.
            results.Add(new BlobCleanupCandidate(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetGuid(3),
                reader.GetGuid(4),
                reader.GetString(5),
                reader.GetDateTime(6),
                BlobCleanupCandidateState.Armed));
        }
        return results;
    }

    private void Transition(Guid id, int state, string timestampColumn)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The column name is interpolated, not parameterised; only the two constant names passed
        // by Arm and Abandon reach it.
        command.CommandText = $"""

UPDATE [dbo].[Ixrovik.MediaBlobCleanupCandidates]
SET [State] = @state, [{timestampColumn}] = @now
WHERE [CandidateId] = @id AND [State] = 0;
""";
        Add(command, "@state", DbType.Byte, state);
        Add(command, "@now", DbType.DateTime2, DateTime.UtcNow);
        Add(command, "@id", DbType.Guid, id);
        // The State = 0 guard means a second Arm or Abandon, or one after the other, matches no
        // row and throws the same not-found error as an unknown id.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException($"Prepared blob cleanup candidate {id} was not found.");
    }

    private DbConnection Open()
    {
        var connection = _connections.CreateConnection();
        connection.Open();
        return connection;
    }

    private static void Add(DbCommand command, string name, DbType type, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
