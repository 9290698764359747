/*
 * Persists page-component thumbnails in a SQL Server table and registers either that store or an
 * in-memory one with dependency injection. FindAsync batches lookups by scope and type id into
 * parameterised IN queries. SetAsync writes one change with a revision guard: it inserts when the
 * expected revision is 0 and otherwise updates only the matching revision. When the write does not
 * land, it reads the row's current revision and reports the change as stale. Each call opens its
 * own connection, so the connection string is the only state the instance holds.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Thumbnails;

namespace Ixrovik.Server.Content;

/// <summary>
/// The production page-component thumbnail store: a SQL Server table, with a compare-and-swap
/// on the row's revision so that two editors' saves landing on different replicas cannot
/// silently overwrite each other; only the database can say which replica wrote last.
/// </summary>
internal sealed class SqlComponentThumbnailStore : IComponentThumbnailStore
{
    /// <summary>A lookup's <c>IN (...)</c> list is bounded here; an unbounded parameter list is
    /// an unbounded command.</summary>
    private const int LookupChunk = 1000;

    private readonly string _connectionString;

    /// <summary>
    /// Only null or blank strings are rejected here; a malformed connection string fails on the
    /// first FindAsync or SetAsync call.
    /// </summary>
    internal SqlComponentThumbnailStore(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
    }

    public async Task<IReadOnlyDictionary<string, ComponentThumbnailRecord>> FindAsync(
        string scopeKey,
        IReadOnlyCollection<string> typeIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeKey);
        ArgumentNullException.ThrowIfNull(typeIds);

        var found = new Dictionary<string, ComponentThumbnailRecord>(StringComparer.Ordinal);

        // Blank ids and ids over 256 characters are dropped to fit the NVarChar(256) parameters,
        // and duplicates are removed ordinally; for example ["a","a"," ","b"] becomes ["a","b"].
        var distinct = typeIds.Where(id => !string.IsNullOrWhiteSpace(id) && id.Length <= 256)
            .Distinct(StringComparer.Ordinal).ToList();
        // An empty filtered list returns an empty dictionary without opening a connection.
        if (distinct.Count == 0)
        {
            return found;
        }

        // One connection serves every chunk; each reader is disposed at the end of its iteration,
        // before the next command runs.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Chunking keeps each command to at most 1000 type parameters plus @scope; 2500 ids run
        // three commands of 1000, 1000 and 500.
        foreach (var chunk in distinct.Chunk(LookupChunk))
        {
            await using var command = connection.CreateCommand();
            command.Parameters.Add("@scope", SqlDbType.NVarChar, 256).Value = scopeKey;
            var names = new List<string>(chunk.Length);
            for (var i = 0; i < chunk.Length; i++)
            {
                // Names restart at @t0 in each chunk because every chunk gets a fresh command.
                names.Add("@t" + i);
                command.Parameters.Add("@t" + i, SqlDbType.NVarChar, 256).Value = chunk[i];
            }

            // Only generated parameter names are joined into the SQL text, and the id values
            // travel as parameters.
            command.CommandText = "SELECT [TypeId], [MediumId], [AlternateText], [Revision], [ModifiedBy], [ModifiedUtc]\n"
                + "FROM [dbo].[Ixrovik.ComponentThumbnails]\n"
                + "WHERE [ScopeKey] = @scope AND [TypeId] IN (" + string.Join(',', names) + ");";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Results are keyed by the TypeId the database returns. Ids with no row are simply
                // absent from the dictionary.
                var typeId = reader.GetString(0);
                // SpecifyKind labels the stored value as UTC without converting it.
                found[typeId] = new ComponentThumbnailRecord(
                    scopeKey,
                    typeId,
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    DateTime.SpecifyKind(reader.GetDateTime(5), DateTimeKind.Utc));
            }
        }

        return found;
    }

    public async Task<ComponentThumbnailWriteResult> SetAsync(
        ComponentThumbnailChange change,
        CancellationToken cancellationToken = default)
    {
        // Only the change itself is null-checked; its fields go to the database as given.
        ArgumentNullException.ThrowIfNull(change);

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var command = connection.CreateCommand())
        {
            command.Parameters.Add("@scope", SqlDbType.NVarChar, 256).Value = change.ScopeKey;
            command.Parameters.Add("@type", SqlDbType.NVarChar, 256).Value = change.TypeId;
            // Null optional values are sent as DBNull so the columns store NULL.
            command.Parameters.Add("@medium", SqlDbType.NVarChar, 256).Value = (object)change.MediumId ?? DBNull.Value;
            // Text is clipped to the parameter width, so 1200 characters of alternate text are
            // stored as the first 1000.
            command.Parameters.Add("@alt", SqlDbType.NVarChar, 1000).Value =
                (object)Truncated(change.AlternateText, 1000) ?? DBNull.Value;
            command.Parameters.Add("@by", SqlDbType.NVarChar, 256).Value =
                (object)Truncated(change.ModifiedBy, 256) ?? DBNull.Value;
            command.Parameters.Add("@at", SqlDbType.DateTime2).Value = change.ModifiedUtc;
            command.Parameters.Add("@expected", SqlDbType.BigInt).Value = change.ExpectedRevision;

            // Insert wins only if nobody else created the row between this command and the
            // insert; otherwise the update's guard decides. Either way the new revision is
            // checked into the row, which is what lets another replica detect this write.
            command.CommandText = change.ExpectedRevision == 0
                ? "INSERT INTO [dbo].[Ixrovik.ComponentThumbnails]\n"
                  + "    ([ScopeKey], [TypeId], [MediumId], [AlternateText], [Revision], [ModifiedBy], [ModifiedUtc])\n"
                  + "OUTPUT inserted.[Revision]\n"
                  + "SELECT @scope, @type, @medium, @alt, 1, @by, @at\n"
                  + "WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Ixrovik.ComponentThumbnails] WITH (UPDLOCK, HOLDLOCK)\n"
                  + "                  WHERE [ScopeKey] = @scope AND [TypeId] = @type);"
                : "UPDATE [dbo].[Ixrovik.ComponentThumbnails]\n"
                  + "SET [MediumId] = @medium, [AlternateText] = @alt, [Revision] = [Revision] + 1, [ModifiedBy] = @by, [ModifiedUtc] = @at\n"
                  + "OUTPUT inserted.[Revision]\n"
                  + "WHERE [ScopeKey] = @scope AND [TypeId] = @type AND [Revision] = @expected;";

            try
            {
                // The OUTPUT clause makes the scalar the new revision: 1 for an insert, the old
                // revision plus one for an update. When no row qualifies, because the insert found
                // an existing row or the update found another revision or no row, the scalar is
                // null and control falls to the read below.
                var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                if (scalar is long written)
                {
                    return ComponentThumbnailWriteResult.Accepted(written);
                }
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                // Another replica got there between our guard and our insert; fall through to
                // the read below, which is now the authoritative answer.
            }

            // The read reuses the open connection. The Stale result carries the row's current
            // revision, or 0 when the row does not exist.
            var current = await CurrentRevisionAsync(connection, change, cancellationToken).ConfigureAwait(false);
            return ComponentThumbnailWriteResult.Stale(current);
        }
    }

    /// <summary>
    /// A missing row yields 0, the same value that sends SetAsync down the insert path, so a caller
    /// retrying with this value attempts a creation.
    /// </summary>
    private static async Task<long> CurrentRevisionAsync(
        SqlConnection connection,
        ComponentThumbnailChange change,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Parameters.Add("@scope", SqlDbType.NVarChar, 256).Value = change.ScopeKey;
        command.Parameters.Add("@type", SqlDbType.NVarChar, 256).Value = change.TypeId;
        command.CommandText = "SELECT [Revision] FROM [dbo].[Ixrovik.ComponentThumbnails] WHERE [ScopeKey] = @scope AND [TypeId] = @type;";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long revision ? revision : 0L;
    }

    /// <summary>
    /// Null passes through unchanged; a 300-character value with length 256 keeps its first 256
    /// characters.
    /// </summary>
    private static string Truncated(string value, int length) =>
        value is not null && value.Length > length ? value[..length] : value;
}

internal static class ComponentThumbnailComposition
{
    /// <summary>
    /// Registers the thumbnail store: an unset connection string gets the in-memory store,
    /// otherwise the SQL-backed one.
    /// </summary>
    public static IServiceCollection AddIxrovikComponentThumbnails(
        this IServiceCollection services,
        string connectionString)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // TryAddSingleton leaves any earlier IComponentThumbnailStore registration in place,
            // so a store registered first wins.
            services.TryAddSingleton<IComponentThumbnailStore, InMemoryComponentThumbnailStore>();
        }
        else
        {
            // The factory captures the connection string and builds one store on first resolution;
            // the blank case that the constructor rejects is already routed to the in-memory
            // store.
            services.TryAddSingleton<IComponentThumbnailStore>(_ => new SqlComponentThumbnailStore(connectionString));
        }

        return services;
    }
}
