/*
 * Stores per-mount service-read grants in SQL Server and joins each one to its user row.
 * IsGrantedAsync answers true only when a grant for the mount, subject and store exists and that
 * user is neither disabled nor a limited preview user. GrantAsync validates both users, then moves
 * an existing grant to the new store or inserts a new one, all in one serializable batch that
 * reads the row back. Every method opens its own connection and shares AddMount for the mount
 * parameters. Select and Read depend on the same column order.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>One mount-wide synchronization grant after its target has been revalidated.</summary>
internal sealed record ContentServiceReadGrantRecord(
    MountIdentity Mount,
    string StoreId,
    Guid SubjectId,
    string UserName,
    string? DisplayName,
    string? Email,
    bool IsDisabled,
    bool IsLimitedPreviewUser,
    Guid GrantedBySubjectId,
    DateTime GrantedAtUtc);

/// <summary>Server-only SQL Server persistence for service-read grants.</summary>
internal sealed class ContentServiceReadGrantStore : IServiceReadGrants
{
    /// <summary>
    /// The CASE EXISTS form always returns one row holding 0 or 1. User status is checked at query
    /// time, so a user who is later disabled stops being granted while the grant row stays in
    /// place.
    /// </summary>
    internal const string IsGrantedSql = """
        SELECT CASE WHEN EXISTS
        (
            SELECT 1
            FROM [dbo].[Ixrovik.ContentServiceReadGrants] grantRow
            JOIN [dbo].[Ixrovik.Users] targetUser ON targetUser.[SubjectId] = grantRow.[SubjectId]
            WHERE grantRow.[Provider] = @Provider AND grantRow.[MountKey] = @MountKey
              AND grantRow.[SubjectId] = @SubjectId AND grantRow.[StoreId] = @StoreId
              AND targetUser.[IsDisabled] = 0 AND targetUser.[IsLimitedPreviewUser] = 0
        ) THEN 1 ELSE 0 END;
        """;
    /// <summary>
    /// Column order here must match the ordinals used in Read, so a column added here means
    /// shifting those indexes.
    /// </summary>
    private const string Select = """
        SELECT grantRow.[Provider], grantRow.[MountKey], grantRow.[StoreId], grantRow.[SubjectId],
               targetUser.[UserName], targetUser.[DisplayName], targetUser.[Email],
               targetUser.[IsDisabled], targetUser.[IsLimitedPreviewUser],
               grantRow.[GrantedBySubjectId], grantRow.[GrantedAtUtc]
        FROM [dbo].[Ixrovik.ContentServiceReadGrants] grantRow
        JOIN [dbo].[Ixrovik.Users] targetUser ON targetUser.[SubjectId] = grantRow.[SubjectId]
        """;
    private readonly string _connectionString;

    public ContentServiceReadGrantStore(string connectionString)
    {
        _connectionString = string.IsNullOrWhiteSpace(connectionString)
            ? throw new ArgumentException("The Ixrovik database is required.", nameof(connectionString))
            : connectionString;
    }

    public async Task<bool> IsGrantedAsync(
        MountIdentity mount,
        string storeId,
        string subjectId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // Because the subject arrives as a string, an unparsable or empty id returns false instead
        // of throwing. This happens before the store id is checked, so a bad subject with a bad
        // store id also returns false.
        if (!Guid.TryParse(subjectId, out var parsedSubjectId) || parsedSubjectId == Guid.Empty) return false;
        storeId = RequireStoreId(storeId);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = IsGrantedSql;
        AddMount(command, mount);
        command.Parameters.Add("@StoreId", SqlDbType.NVarChar, 450).Value = storeId;
        command.Parameters.Add("@SubjectId", SqlDbType.UniqueIdentifier).Value = parsedSubjectId;
        var grant = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(grant) == 1;
    }

    public async Task<System.Collections.Generic.IReadOnlyList<ContentServiceReadGrantRecord>> ListAsync(
        MountIdentity mount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mount);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Sorting on subject id after the normalized user name keeps the order stable when two
        // users share a name.
        command.CommandText = Select + "\n" + """
            WHERE grantRow.[Provider] = @Provider AND grantRow.[MountKey] = @MountKey
            ORDER BY targetUser.[NormalizedUserName], grantRow.[SubjectId];
            """;
        AddMount(command, mount);
        var records = new System.Collections.Generic.List<ContentServiceReadGrantRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) records.Add(Read(reader));
        return records;
    }

    public async Task<ContentServiceReadGrantRecord> GrantAsync(
        MountIdentity mount,
        string storeId,
        Guid subjectId,
        Guid grantedBySubjectId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mount);
        storeId = RequireStoreId(storeId);
        if (subjectId == Guid.Empty) throw new ArgumentException("A target subject is required.", nameof(subjectId));
        if (grantedBySubjectId == Guid.Empty) throw new ArgumentException("A granting subject is required.", nameof(grantedBySubjectId));
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation and the UPDLOCK, HOLDLOCK hints keep the checked user rows and
        // the grant key range locked until commit. Two concurrent grants for the same subject
        // therefore cannot both insert, and neither user's status can change between the check and
        // the write.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        try {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A failed THROW 51091 check ends the batch before any write. The UPDATE touches a row
            // only when its store differs, so granting the same store again keeps the original
            // grantor and time. The INSERT runs only when no row exists, which leaves one grant
            // per subject per mount: a grant on store A followed by store B replaces A with B. The
            // granting user is checked only for being disabled, not for preview status. The
            // trailing SELECT returns the stored row with its user details.
            command.CommandText = """
                IF NOT EXISTS
                   (SELECT 1 FROM [dbo].[Ixrovik.Users] WITH (UPDLOCK, HOLDLOCK)
                    WHERE [SubjectId] = @SubjectId AND [IsDisabled] = 0 AND [IsLimitedPreviewUser] = 0)
                    THROW 51091, 'The grant target must be an active non-preview user.', 1;
                IF NOT EXISTS
                   (SELECT 1 FROM [dbo].[Ixrovik.Users] WITH (UPDLOCK, HOLDLOCK)
                    WHERE [SubjectId] = @GrantedBySubjectId AND [IsDisabled] = 0)
                    THROW 51091, 'The granting administrator is no longer active.', 1;

                UPDATE [dbo].[Ixrovik.ContentServiceReadGrants] WITH (UPDLOCK, HOLDLOCK)
                   SET [StoreId] = @StoreId,
                       [GrantedBySubjectId] = @GrantedBySubjectId,
                       [GrantedAtUtc] = SYSUTCDATETIME()
                 WHERE [Provider] = @Provider AND [MountKey] = @MountKey AND [SubjectId] = @SubjectId
                   AND [StoreId] <> @StoreId;

                IF NOT EXISTS
                   (SELECT 1 FROM [dbo].[Ixrovik.ContentServiceReadGrants] WITH (UPDLOCK, HOLDLOCK)
                    WHERE [Provider] = @Provider AND [MountKey] = @MountKey AND [SubjectId] = @SubjectId)
                    INSERT INTO [dbo].[Ixrovik.ContentServiceReadGrants]
                        ([Provider], [MountKey], [StoreId], [SubjectId], [GrantedBySubjectId], [GrantedAtUtc])
                    VALUES (@Provider, @MountKey, @StoreId, @SubjectId, @GrantedBySubjectId, SYSUTCDATETIME());
                """ + "\n" + Select + "\nWHERE grantRow.[Provider] = @Provider AND grantRow.[MountKey] = @MountKey AND grantRow.[SubjectId] = @SubjectId;";
            AddMount(command, mount);
            command.Parameters.Add("@StoreId", SqlDbType.NVarChar, 450).Value = storeId;
            command.Parameters.Add("@SubjectId", SqlDbType.UniqueIdentifier).Value = subjectId;
            command.Parameters.Add("@GrantedBySubjectId", SqlDbType.UniqueIdentifier).Value = grantedBySubjectId;
            ContentServiceReadGrantRecord persisted;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) {
                // An empty result from the trailing SELECT is treated as a failure, and the catch
                // block rolls the transaction back.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
                    throw new InvalidOperationException("The service-read grant was not persisted.");
                }
                persisted = Read(reader);
            }
            // The reader block has already closed, because the connection cannot commit while a
            // data reader is still open on it.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return persisted;
        }
        catch {
            // Every failure, including the SQL THROW that arrives as a SqlException, is rolled
            // back and then rethrown unchanged.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Revoking deletes by mount and subject whatever the store is, and revoking a grant that does
    /// not exist completes without error.
    /// </summary>
    public async Task RevokeAsync(MountIdentity mount, Guid subjectId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mount);
        if (subjectId == Guid.Empty) throw new ArgumentException("A target subject is required.", nameof(subjectId));
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM [dbo].[Ixrovik.ContentServiceReadGrants]
            WHERE [Provider] = @Provider AND [MountKey] = @MountKey AND [SubjectId] = @SubjectId;
            """;
        AddMount(command, mount);
        command.Parameters.Add("@SubjectId", SqlDbType.UniqueIdentifier).Value = subjectId;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The ordinals follow Select. Only DisplayName and Email are treated as nullable.
    /// </summary>
    private static ContentServiceReadGrantRecord Read(SqlDataReader reader) => new(
        MountIdentity.Of(reader.GetString(0), reader.GetString(1)),
        reader.GetString(2),
        reader.GetGuid(3),
        reader.GetString(4),
        reader.IsDBNull(5) ? null : reader.GetString(5),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        reader.GetBoolean(7),
        reader.GetBoolean(8),
        reader.GetGuid(9),
        reader.GetDateTime(10));

    /// <summary>
    /// Rejects a store id that is null, blank, longer than the 450-character parameter size, or
    /// that has leading or trailing whitespace. For example, " s1" fails. A valid value is returned
    /// unchanged and is never trimmed.
    /// </summary>
    private static string RequireStoreId(string? storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)
            || storeId.Length > 450
            || !string.Equals(storeId, storeId.Trim(), StringComparison.Ordinal)) {
            throw new ArgumentException(
                "A canonical store id of at most 450 UTF-16 code units is required.",
                nameof(storeId));
        }
        return storeId;
    }

    private static void AddMount(SqlCommand command, MountIdentity mount)
    {
        // Both mount values are bound as NVarChar(64).
        command.Parameters.Add("@Provider", SqlDbType.NVarChar, 64).Value = mount.Provider;
        command.Parameters.Add("@MountKey", SqlDbType.NVarChar, 64).Value = mount.Key.Value;
    }
}
