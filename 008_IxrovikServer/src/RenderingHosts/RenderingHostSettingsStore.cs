/*
 * Keeps the app's rendering heads as rows of one SQL table keyed by name, with the settings stored
 * as JSON text and the secrets as data-protected bytes. Every read goes through Read, which undoes
 * both encodings. Writes use optimistic concurrency: SaveAsync and DeleteAsync only touch a row
 * still at the caller's revision. When no row is affected, the same connection reads the row's
 * current revision and reports it in a RenderingHostRevisionConflictException, so the caller can
 * reload and retry.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Ixrovik.Server.RenderingHosts;

/// <summary>
///     The rendering heads registered in the app, one row a head in
///     <c>[dbo].[Ixrovik.RenderingHosts]</c>. The settings are kept as JSON, the secrets protected
///     with the data-protection keys, and every write names the revision it was made against.
/// </summary>
/// <remarks>
///     Constructing the store without the Ixrovik SQL connection string throws
///     <see cref="InvalidOperationException" />, which the endpoints read as "no SQL store".
/// </remarks>
internal sealed class RenderingHostSettingsStore
{
    private const string Table = "[dbo].[Ixrovik.RenderingHosts]";

    /// <summary>
    /// Read addresses these columns by position (Settings 1, Secrets 2, Revision 3, UpdatedAtUtc
    /// 4), so reordering this list breaks it.
    /// </summary>
    private const string Columns = "[Name], [Settings], [Secrets], [Revision], [UpdatedAtUtc]";

    private readonly string _connectionString;
    private readonly IDataProtector _protector;

    public RenderingHostSettingsStore(IConfiguration configuration, IDataProtectionProvider dataProtection)
    {
        // The length pattern turns both a missing and an empty connection string into the
        // InvalidOperationException that callers take to mean no SQL store.
        _connectionString = IxrovikServerServices.IxrovikConnectionString(configuration) is { Length: > 0 } connectionString
            ? connectionString
            : throw new InvalidOperationException("Rendering heads registered in the app require the Ixrovik SQL connection string.");
        // The purpose string scopes the protector; under a different purpose, secrets already
        // stored could no longer be unprotected.
        _protector = dataProtection.CreateProtector("Ixrovik.RenderingHosts.v1");
    }

    /// <summary>
    /// Blocking twin of GetAllAsync, with the same query and the same name order.
    /// </summary>
    public IReadOnlyList<StoredRenderingHost> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var command = new SqlCommand($"SELECT {Columns} FROM {Table} ORDER BY [Name];", connection);
        using var reader = command.ExecuteReader();
        var heads = new List<StoredRenderingHost>();
        while (reader.Read())
        {
            heads.Add(Read(reader));
        }
        return heads;
    }

    public async Task<IReadOnlyList<StoredRenderingHost>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand($"SELECT {Columns} FROM {Table} ORDER BY [Name];", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var heads = new List<StoredRenderingHost>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            heads.Add(Read(reader));
        }
        return heads;
    }

    public async Task<StoredRenderingHost?> GetAsync(string name, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand($"SELECT {Columns} FROM {Table} WHERE [Name] = @Name;", connection);
        command.Parameters.AddWithValue("@Name", name);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A missing name gives null rather than a conflict; only writes report conflicts.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(reader) : null;
    }

    /// <summary>
    ///     Creates the head when <paramref name="expectedRevision" /> is null and no row holds the
    ///     name, or updates the row still at <paramref name="expectedRevision" />; anything else is
    ///     a <see cref="RenderingHostRevisionConflictException" /> and nothing is written.
    /// </summary>
    public async Task<StoredRenderingHost> SaveAsync(RenderingHostSettings settings, RenderingHostSecrets secrets,
        int? expectedRevision, Guid subjectId, CancellationToken cancellationToken)
    {
        // The timestamp is taken once, so the stored row and the returned StoredRenderingHost
        // carry the same value.
        var now = DateTime.UtcNow;
        // A create writes revision 1; an update from expected revision 3 writes 4.
        var revision = (expectedRevision ?? 0) + 1;
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The insert's NOT EXISTS guard makes creating an existing name affect zero rows, so it
        // becomes a conflict instead of a duplicate row.
        await using var command = new SqlCommand(
            expectedRevision is null
                ? $"INSERT INTO {Table} ([Name], [Settings], [Secrets], [Revision], [UpdatedAtUtc], [UpdatedBy]) " +
                  $"SELECT @Name, @Settings, @Secrets, @Revision, @UpdatedAtUtc, @UpdatedBy WHERE NOT EXISTS (SELECT 1 FROM {Table} WHERE [Name] = @Name);"
                : $"UPDATE {Table} SET [Settings] = @Settings, [Secrets] = @Secrets, [Revision] = @Revision, [UpdatedAtUtc] = @UpdatedAtUtc, [UpdatedBy] = @UpdatedBy " +
                  "WHERE [Name] = @Name AND [Revision] = @ExpectedRevision;",
            connection);
        command.Parameters.AddWithValue("@Name", settings.Name);
        command.Parameters.AddWithValue("@Settings", JsonSerializer.Serialize(settings));
        // Only the protected form of the secrets reaches the database; the settings JSON never
        // includes them.
        command.Parameters.AddWithValue("@Secrets", _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(secrets)));
        command.Parameters.AddWithValue("@Revision", revision);
        command.Parameters.AddWithValue("@UpdatedAtUtc", now);
        command.Parameters.AddWithValue("@UpdatedBy", subjectId);
        // The insert text never references this parameter, so it is bound as DBNull there.
        command.Parameters.AddWithValue("@ExpectedRevision", (object?)expectedRevision ?? DBNull.Value);
        // Zero affected rows means the name exists on a create, or the row is gone or at another
        // revision on an update.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
        {
            throw new RenderingHostRevisionConflictException(await RevisionAsync(connection, settings.Name, cancellationToken).ConfigureAwait(false));
        }
        // The result is built from the caller's values and the computed revision; the row is not
        // read back.
        return new StoredRenderingHost(settings, secrets, revision, now);
    }

    /// <summary>Deletes the head still at <paramref name="expectedRevision" />; otherwise nothing is deleted.</summary>
    public async Task DeleteAsync(string name, int expectedRevision, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand($"DELETE FROM {Table} WHERE [Name] = @Name AND [Revision] = @ExpectedRevision;", connection);
        command.Parameters.AddWithValue("@Name", name);
        command.Parameters.AddWithValue("@ExpectedRevision", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
        {
            // Deleting a head that is already gone reports a conflict with a null current
            // revision, not silent success.
            throw new RenderingHostRevisionConflictException(await RevisionAsync(connection, name, cancellationToken).ConfigureAwait(false));
        }
    }

    private static async Task<int?> RevisionAsync(SqlConnection connection, string name, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand($"SELECT [Revision] FROM {Table} WHERE [Name] = @Name;", connection);
        command.Parameters.AddWithValue("@Name", name);
        // With no matching row the scalar is null, the int pattern fails, and the conflict says
        // the head no longer exists.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is int revision ? revision : null;
    }

    /// <summary>
    /// The null-forgiving operators assume every stored row holds valid JSON, and Unprotect must
    /// succeed with the current keys, or reading that row throws. SpecifyKind marks the read time
    /// as UTC because SqlClient returns it with an unspecified kind.
    /// </summary>
    private StoredRenderingHost Read(SqlDataReader reader)
        => new(
            JsonSerializer.Deserialize<RenderingHostSettings>(reader.GetString(1))!,
            JsonSerializer.Deserialize<RenderingHostSecrets>(_protector.Unprotect((byte[])reader.GetValue(2)))!,
            reader.GetInt32(3),
            DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc));
}
