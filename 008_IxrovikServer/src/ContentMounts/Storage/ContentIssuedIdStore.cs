/*
 * Two SQL Server stores that open a fresh connection on every call and share nothing but a
 * connection string. ContentChangeLogPositionStore reads and upserts one sweep position per
 * (store, source) pair. ContentIssuedIdStore writes issued ids first-write-wins, in key-sorted
 * statements of 30 rows with deadlock retries. Its lookup sends at most 1000 item ids per
 * statement and gathers the found rows into one dictionary keyed by item id.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts.Storage;

// ============================================================================
// ContentChangeLogPositionStore (direct SQL) 
// ---------------------------------------------------
// Tracks where a provider's sweeps have reached, keyed by store and source.
// ============================================================================

    public sealed class ContentChangeLogPositionStore : IChangeLogPositions
{
    /// <summary>
    /// Only the string is kept; each method opens and disposes its own connection, so calls carry
    /// no state between them.
    /// </summary>
    private readonly string _connectionString;

    public ContentChangeLogPositionStore(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
    }

    public async Task<long?> ReadAsync(
        string storeId, string source, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT [Position] FROM [dbo].[Ixrovik.ContentChangeLogPositions] WHERE [StoreId] = @StoreId AND [Source] = @Source;
            """;
        AddKey(command, storeId, source);

        // ExecuteScalar yields null when no row matches, and a bigint column arrives as long, so a
        // missing row or a NULL position both come back as null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is long position ? position : null;
    }

    public async Task WriteAsync(
        string storeId, string source, long position,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        // Zero is a valid position; only negatives are rejected. A lower position than the stored
        // one is still written, so the last caller wins.
        ArgumentOutOfRangeException.ThrowIfNegative(position);

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        // UPDLOCK with HOLDLOCK keeps the key range locked after an UPDATE that touched no row.
        // Without it, two writers of a new key could both see zero rows and both insert.
        // XACT_ABORT rolls the whole transaction back if any statement fails.
        command.CommandText = """
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            UPDATE [dbo].[Ixrovik.ContentChangeLogPositions] WITH (UPDLOCK, HOLDLOCK)
            SET [Position] = @Position, [UpdatedAtUtc] = SYSUTCDATETIME()
            WHERE [StoreId] = @StoreId AND [Source] = @Source;
            IF @@ROWCOUNT = 0
                INSERT INTO [dbo].[Ixrovik.ContentChangeLogPositions] ([StoreId], [Source], [Position], [UpdatedAtUtc])
                VALUES (@StoreId, @Source, @Position, SYSUTCDATETIME());
            COMMIT TRANSACTION;
            """;
        AddKey(command, storeId, source);
        command.Parameters.Add("@Position", System.Data.SqlDbType.BigInt).Value = position;

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void AddKey(SqlCommand command, string storeId, string source)
    {
        command.Parameters.Add("@StoreId", System.Data.SqlDbType.NVarChar, 256).Value = storeId;
        command.Parameters.Add("@Source", System.Data.SqlDbType.NVarChar, 128).Value = source;
    }
}


// ============================================================================
// ContentIssuedIdStore (direct SQL)
// ---------------------------------------------------
//
// `Ixrovik.ContentIssuedIds` holds the native id issued for each content
// item, keyed by `(StoreId, ItemId)`.
//
// Rows are file-once: a row whose `(StoreId, ItemId)` is already held is left
// as it stands and the new one is not written.
// ============================================================================

public sealed class ContentIssuedIdStore : IIssuedIdRows
{
    /// <summary>
    /// A chunk gets at most three tries. The third deadlock escapes to the caller, because the
    /// catch filter then turns false.
    /// </summary>
    private const int MaximumAttempts = 3;

    private const int LookupChunk = 1000;

    private readonly string _connectionString;

    public ContentIssuedIdStore(string provider, string connectionString)
    {
        // The provider is checked only here; the in-memory path in ForHost never receives it.
        if (!MountIdentity.IsProviderName(provider))
            throw new ArgumentException(
                "A provider name is lower-case letters and digits, starting with a letter.",
                nameof(provider));

        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        Provider = provider;
        _connectionString = connectionString;
    }

    public string Provider { get; }

    // The content host's store when one is configured, a volatile one otherwise.
    public static IIssuedIdRows ForHost(string provider, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var connection_string = IxrovikServerServices.IxrovikConnectionString(configuration);

        return string.IsNullOrWhiteSpace(connection_string)
            ? new InMemoryIssuedIdRows()
            : new ContentIssuedIdStore(provider, connection_string);
    }

    // One statement a batch. Rows are written in key order, and a batch that
    // loses a deadlock is retried a limited number of times.
    public async Task UpsertAsync(
        IReadOnlyCollection<IssuedId> rows, CancellationToken cancellationToken = default)
    {
        // Duplicate keys within one call keep the first row in input order. Sorting by StoreId
        // then ItemId makes concurrent callers take row locks in the same order, which makes
        // deadlocks less likely. An empty collection opens no connection.
        var ordered = rows
            .GroupBy(row => (row.StoreId, row.ItemId))
            .Select(group => group.First())
            .OrderBy(row => row.StoreId)
            .ThenBy(row => row.ItemId);

        // Each chunk of 30 rows uses 121 parameters and its own statement and connection. Chunks
        // committed before a failing one stay written.
        foreach (var chunk in ordered.Chunk(30))
        {
            // The retry is immediate, with no delay. Errors other than 1205 propagate on the first
            // try.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await InsertAsync(chunk, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (SqlException ex) when (ex.Number == 1205 && attempt < MaximumAttempts)
                {
                    // A neighbouring upsert took the range's locks first.
                }
            }
        }
    }

    // One statement a chunk of item ids.
    public async Task<IReadOnlyDictionary<Guid, IssuedId>> FindAsync(
        string storeId, IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(itemIds);

        var found = new Dictionary<Guid, IssuedId>();
        // An empty id list returns an empty dictionary without touching the database; ids with no
        // row are simply absent from the result.
        if (itemIds.Count == 0) return found;

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Distinct keeps the IN list free of repeats; for example, 2500 ids run as three
        // statements of 1000, 1000 and 500 on the same connection.
        foreach (var chunk in itemIds.Distinct().Chunk(LookupChunk))
        {
            await using var command = connection.CreateCommand();
            command.Parameters.Add("@store", System.Data.SqlDbType.NVarChar, 256).Value = storeId;

            var names = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                // Names restart at @i0 for every chunk, which works because each chunk builds a
                // new command.
                names.Add("@i" + index);
                command.Parameters.Add("@i" + index, System.Data.SqlDbType.UniqueIdentifier)
                    .Value = chunk[index];
            }

            command.CommandText = $"""
                SELECT [ItemId], [Kind], [NativeId] FROM [dbo].[Ixrovik.ContentIssuedIds]
                WHERE [StoreId] = @store AND [ItemId] IN ({string.Join(',', names)});
                """;

            // The reader is disposed at the end of each chunk, before the next command runs on the
            // same connection.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var item_id = reader.GetGuid(0);
                // Kind is read as a tinyint byte, and each row carries the storeId argument. The
                // query does not filter on Provider, so a row written under any provider is
                // returned.
                found[item_id] = new IssuedId(storeId, item_id, reader.GetByte(1), reader.GetString(2));
            }
        }

        return found;
    }

    /// <summary>
    /// All rows go in one INSERT ... SELECT, so without an explicit transaction the chunk inserts
    /// atomically or not at all.
    /// </summary>
    private async Task InsertAsync(IReadOnlyList<IssuedId> rows, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.Parameters.Add("@p", System.Data.SqlDbType.NVarChar, 64).Value = Provider;

        var values = new System.Text.StringBuilder();
        for (var index = 0; index < rows.Count; index++)
        {
            if (index > 0) values.Append(',');
            // Two rows give "(@s0,@i0,@k0,@n0),(@s1,@i1,@k1,@n1)"; only parameter names enter the
            // SQL text, never the values.
            values.Append($"(@s{index},@i{index},@k{index},@n{index})");

            command.Parameters.Add($"@s{index}", System.Data.SqlDbType.NVarChar, 256)
                .Value = rows[index].StoreId;
            command.Parameters.Add($"@i{index}", System.Data.SqlDbType.UniqueIdentifier)
                .Value = rows[index].ItemId;
            command.Parameters.Add($"@k{index}", System.Data.SqlDbType.TinyInt)
                .Value = rows[index].Kind;
            command.Parameters.Add($"@n{index}", System.Data.SqlDbType.NVarChar, 128)
                .Value = rows[index].NativeId;
        }

        // Every row gets the store's Provider from @p. The locked NOT EXISTS makes a concurrent
        // insert of the same key wait instead of duplicating it. A key already held is skipped
        // silently, keeping its existing Kind and NativeId.
        command.CommandText = $"""
            INSERT INTO [dbo].[Ixrovik.ContentIssuedIds] ([Provider], [StoreId], [ItemId], [Kind], [NativeId])
            SELECT @p, v.[StoreId], v.[ItemId], v.[Kind], v.[NativeId]
            FROM (VALUES {values}) v([StoreId], [ItemId], [Kind], [NativeId])
            WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Ixrovik.ContentIssuedIds] held WITH (UPDLOCK, HOLDLOCK)
                              WHERE held.[StoreId] = v.[StoreId] AND held.[ItemId] = v.[ItemId]);
            """;

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
