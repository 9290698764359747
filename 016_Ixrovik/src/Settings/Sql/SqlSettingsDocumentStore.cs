/*
 * Reads and writes settings documents keyed by area and Guid id in one SQL table, and each public
 * operation comes in two forms. The standalone form opens its own connection through the factory,
 * while the unit-of-work form runs on the caller's connection and transaction. Both forms pass a
 * connection and an optional transaction to the same private helpers, so the SQL and parameter
 * binding are shared. Standalone reads use the NOLOCK queries and return null or an empty list
 * when no factory is set, whereas standalone writes throw SettingsStoreUnavailableException before
 * touching the database. Database errors from either form are mapped the same way, to a
 * client-outdated error for retired keys and to an unavailable-store error otherwise.
 */
using System.Collections.Generic;
using System.Data.Common;
using Ixrovik.Services;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// SQL Server / Azure SQL settings store over <c>[dbo].[Ixrovik.Settings]</c><c>([Area], [Id], [Json], [Revision])</c>.
/// Reads are plain <c>SELECT</c>s, with <c>NOLOCK</c> only on the reads made outside a unit of work.
/// Writes are inserts, updates and deletes, and the revision-checked variants succeed only when the
/// row still has the revision the caller read.
/// </summary>
public class SqlSettingsDocumentStore : ISettingsDocumentStore
{
    /// <summary>
    /// The NOLOCK hint lets standalone reads skip shared locks, so they can return a row that a
    /// concurrent transaction has not yet committed.
    /// </summary>
    private const string SelectOneSql = """

        SELECT [Json], [Revision]
        FROM [dbo].[Ixrovik.Settings] WITH (NOLOCK)
        WHERE [Area] = @Area AND [Id] = @Id
        """;

    // The twin of SelectOneSql for unit-of-work reads: no NOLOCK, so a read inside a transaction
    // waits for concurrent writers rather than reading uncommitted data.
    private const string SelectOneCorrectnessSql = """

        SELECT [Json], [Revision]
        FROM [dbo].[Ixrovik.Settings]
        WHERE [Area] = @Area AND [Id] = @Id
        """;

    /// <summary>
    /// GetMany reads Id from column 0, Json from 1 and Revision from 2, so this column order must
    /// stay in step with it; rows come back in whatever order the server produces.
    /// </summary>
    private const string SelectAreaSql = """

        SELECT [Id], [Json], [Revision]
        FROM [dbo].[Ixrovik.Settings] WITH (NOLOCK)
        WHERE [Area] = @Area
        """;

    // the unit-of-work twin (see SelectOneCorrectnessSql)
    private const string SelectAreaCorrectnessSql = """

        SELECT [Id], [Json], [Revision]
        FROM [dbo].[Ixrovik.Settings]
        WHERE [Area] = @Area
        """;

    /// <summary>
    /// Revision is not supplied here, so its starting value comes from the table definition; a
    /// duplicate (Area, Id) shows up as a unique-constraint DbException, which TryInsertOn and
    /// UpsertOn catch.
    /// </summary>
    private const string InsertSql = """

        INSERT INTO [dbo].[Ixrovik.Settings] ([Area], [Id], [Json])
        VALUES (@Area, @Id, @Json)
        """;

    // bumps Revision; 0 rows means the row changed (or vanished) since it was read
    private const string UpdateWithRevisionSql = """

        UPDATE [dbo].[Ixrovik.Settings]
        SET [Json] = @Json, [Updated] = SYSUTCDATETIME(), [Revision] = [Revision] + 1
        WHERE [Area] = @Area AND [Id] = @Id AND [Revision] = @Revision
        """;

    // [Updated] is stamped here by the database
    private const string UpdateSql = """

        UPDATE [dbo].[Ixrovik.Settings]
        SET [Json] = @Json, [Updated] = SYSUTCDATETIME(), [Revision] = [Revision] + 1
        WHERE [Area] = @Area AND [Id] = @Id
        """;

    /// <summary>
    /// An unconditional delete; a missing row just affects zero rows, and DeleteOn ignores the
    /// count.
    /// </summary>
    private const string DeleteSql = """

        DELETE FROM [dbo].[Ixrovik.Settings]
        WHERE [Area] = @Area AND [Id] = @Id
        """;

    // delete only if unchanged since read; 0 rows means the row changed
    private const string DeleteWithRevisionSql = """

        DELETE FROM [dbo].[Ixrovik.Settings]
        WHERE [Area] = @Area AND [Id] = @Id AND [Revision] = @Revision
        """;

    /// <summary>
    /// Null means unconfigured: IsConfigured tests this, and Execute dereferences it with the
    /// null-forgiving operator, relying on a prior IsConfigured or EnsureConfiguredForWrite check.
    /// </summary>
    private readonly IDbConnectionFactory? _connectionFactory;

    /// <summary>
    /// Stores the factory as given; IsConfigured then reports whether it is non-null.
    /// </summary>
    public SqlSettingsDocumentStore(IDbConnectionFactory connectionFactory) =>
        _connectionFactory = connectionFactory;

    /// <summary>
    /// Connection-string convenience constructor — null/blank yields an UNCONFIGURED store (the standard
    /// "settings store not configured" signal; <see cref="IsConfigured"/>).
    /// </summary>
    public SqlSettingsDocumentStore(string? connectionString)
        : this(string.IsNullOrWhiteSpace(connectionString) ? null : new ConnectionStringDbConnectionFactory(connectionString))
    {
    }

    /// <inheritdoc />
    public bool IsConfigured => _connectionFactory != null;

    /// <inheritdoc />
    public SettingsDocument? Get(string area, System.Guid id)
    {
        // An unconfigured store reads as "no document" instead of throwing, unlike the write
        // methods, which call EnsureConfiguredForWrite.
        if (!IsConfigured)
        {
            return null;
        }

        // The operation name is placed in the SettingsStoreUnavailableException message if the
        // database call fails.
        return Execute("read settings", connection =>
            GetOne(connection, transaction: null, SelectOneSql, area, id));
    }

    /// <inheritdoc />
    public SettingsDocument? Get(ISettingsUnitOfWork unitOfWork, string area, System.Guid id)
        => ExecuteOnSession("read settings", unitOfWork, session =>
            GetOne(session.Connection, session.Transaction, SelectOneCorrectnessSql, area, id));

    /// <inheritdoc />
    public IReadOnlyList<SettingsDocument> GetArea(string area)
    {
        // An unconfigured store yields an empty list, so a caller cannot tell "not configured"
        // from "area has no rows" without checking IsConfigured.
        if (!IsConfigured)
        {
            return new List<SettingsDocument>();
        }

        return Execute("read settings", connection =>
            GetMany(connection, transaction: null, SelectAreaSql, area));
    }

    /// <inheritdoc />
    public IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area)
        => ExecuteOnSession("read settings", unitOfWork, session =>
            GetMany(session.Connection, session.Transaction, SelectAreaCorrectnessSql, area));

    /// <inheritdoc />
    public bool TryInsert(string area, System.Guid id, string json)
    {
        // Throws before any connection is attempted, so Execute never dereferences a null factory
        // on the write paths.
        EnsureConfiguredForWrite();
        return Execute("write settings", connection =>
            TryInsertOn(connection, transaction: null, area, id, json));
    }

    /// <inheritdoc />
    public bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, System.Guid id, string json)
        => ExecuteOnSession("write settings", unitOfWork, session =>
            TryInsertOn(session.Connection, session.Transaction, area, id, json));

    /// <inheritdoc />
    public bool TryUpdateWithRevision(string area, System.Guid id, string json, int expectedRevision)
    {
        EnsureConfiguredForWrite();
        // Returns false when zero rows matched; for example, a caller that read Revision 3 after
        // another writer moved it to 4 gets false, and the row is left untouched.
        return Execute("write settings", connection =>
            TryUpdateWithRevisionOn(connection, transaction: null, area, id, json, expectedRevision));
    }

    /// <inheritdoc />
    public bool TryUpdateWithRevision(
        ISettingsUnitOfWork unitOfWork, string area, System.Guid id, string json, int expectedRevision)
        => ExecuteOnSession("write settings", unitOfWork, session =>
            TryUpdateWithRevisionOn(session.Connection, session.Transaction, area, id, json, expectedRevision));

    /// <inheritdoc />
    public bool TryDeleteWithRevision(string area, System.Guid id, int expectedRevision)
    {
        EnsureConfiguredForWrite();
        return Execute("delete settings", connection =>
            TryDeleteWithRevisionOn(connection, transaction: null, area, id, expectedRevision));
    }

    /// <inheritdoc />
    public bool TryDeleteWithRevision(ISettingsUnitOfWork unitOfWork, string area, System.Guid id, int expectedRevision)
        => ExecuteOnSession("delete settings", unitOfWork, session =>
            TryDeleteWithRevisionOn(session.Connection, session.Transaction, area, id, expectedRevision));

    /// <inheritdoc />
    public void Upsert(string area, System.Guid id, string json)
    {
        EnsureConfiguredForWrite();
        // Execute needs a result type, so this void write returns a dummy 0.
        Execute("write settings", connection =>
        {
            UpsertOn(connection, transaction: null, area, id, json);
            return 0;
        });
    }

    /// <inheritdoc />
    public void Upsert(ISettingsUnitOfWork unitOfWork, string area, System.Guid id, string json)
        => ExecuteOnSession("write settings", unitOfWork, session =>
        {
            UpsertOn(session.Connection, session.Transaction, area, id, json);
            return 0;
        });

    /// <inheritdoc />
    public void Delete(string area, System.Guid id)
    {
        EnsureConfiguredForWrite();
        Execute("write settings", connection =>
        {
            DeleteOn(connection, transaction: null, area, id);
            return 0;
        });
    }

    /// <inheritdoc />
    public void Delete(ISettingsUnitOfWork unitOfWork, string area, System.Guid id)
        => ExecuteOnSession("delete settings", unitOfWork, session =>
        {
            DeleteOn(session.Connection, session.Transaction, area, id);
            return 0;
        });

    /// <summary>
    /// Only the first row is read, and Area is set from the argument rather than read back from the
    /// row.
    /// </summary>
    private static SettingsDocument? GetOne(
        DbConnection connection, DbTransaction? transaction, string sql, string area, System.Guid id)
    {
        using var command = connection.CreateTextCommand(sql, transaction);
        command.AddParameterWithValue("@Area", area);
        command.AddParameterWithValue("@Id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new SettingsDocument
        {
            Area = area,
            Id = id,
            Json = reader.GetString(0),
            Revision = reader.GetInt32(1),
        };
    }

    /// <summary>
    /// Builds the whole list before returning, so the reader and command are disposed before the
    /// caller sees the results; an area with no rows yields an empty list.
    /// </summary>
    private static IReadOnlyList<SettingsDocument> GetMany(
        DbConnection connection, DbTransaction? transaction, string sql, string area)
    {
        using var command = connection.CreateTextCommand(sql, transaction);
        command.AddParameterWithValue("@Area", area);
        var results = new List<SettingsDocument>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SettingsDocument
            {
                Area = area,
                Id = reader.GetGuid(0),
                Json = reader.GetString(1),
                Revision = reader.GetInt32(2),
            });
        }

        return results;
    }

    /// <summary>
    /// Only a duplicate-key failure becomes false; any other DbException propagates to Execute or
    /// ExecuteOnSession, which map it to a client-outdated or unavailable-store error.
    /// </summary>
    private static bool TryInsertOn(
        DbConnection connection, DbTransaction? transaction, string area, System.Guid id, string json)
    {
        using var command = Write(connection, transaction, InsertSql, area, id, json);
        try
        {
            command.ExecuteNonQuery();
            return true;
        }
        catch (DbException exception) when (exception.IsUniqueConstraintViolation())
        {
            // the row already exists
            return false;
        }
    }

    /// <summary>
    /// Success means exactly one row was updated, and the SQL also increments Revision, so
    /// expectedRevision 5 succeeds and leaves Revision 6; a caller must re-read before another
    /// checked update.
    /// </summary>
    private static bool TryUpdateWithRevisionOn(
        DbConnection connection, DbTransaction? transaction, string area, System.Guid id,
        string json, int expectedRevision)
    {
        using var command = Write(connection, transaction, UpdateWithRevisionSql, area, id, json);
        command.AddParameterWithValue("@Revision", expectedRevision);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// True only when exactly one row with that area, id and revision was deleted.
    /// </summary>
    private static bool TryDeleteWithRevisionOn(
        DbConnection connection, DbTransaction? transaction, string area, System.Guid id, int expectedRevision)
    {
        using var command = Write(connection, transaction, DeleteWithRevisionSql, area, id);
        command.AddParameterWithValue("@Revision", expectedRevision);
        return command.ExecuteNonQuery() == 1;
    }

    private static void DeleteOn(
        DbConnection connection, DbTransaction? transaction, string area, System.Guid id)
    {
        using var command = Write(connection, transaction, DeleteSql, area, id);
        command.ExecuteNonQuery();
    }

    // Update-then-insert. An insert that loses a race to another writer (unique key violation)
    // falls back to one more update.
    private static void UpsertOn(
        DbConnection connection, DbTransaction? transaction, string area, System.Guid id, string json)
    {
        // If the row exists, one update finishes the upsert; this update does not check Revision,
        // so it overwrites whatever a concurrent writer stored.
        using (var update = Write(connection, transaction, UpdateSql, area, id, json))
        {
            if (update.ExecuteNonQuery() == 1)
            {
                return;
            }
        }

        // Zero rows updated means no row existed at that moment, so an insert is tried.
        using (var insert = Write(connection, transaction, InsertSql, area, id, json))
        {
            try
            {
                insert.ExecuteNonQuery();
                return;
            }
            catch (DbException exception) when (exception.IsUniqueConstraintViolation())
            {
                // raced by another writer between the update and the insert — fall through to one more update
            }
        }

        // After losing the insert race the row should exist; if this second update still finds
        // nothing, for example because the row was deleted in between, the upsert throws instead
        // of looping.
        using var retry = Write(connection, transaction, UpdateSql, area, id, json);
        if (retry.ExecuteNonQuery() != 1)
        {
            throw new SettingsStoreUnavailableException(
                $"Settings upsert for ({area}, {id}) failed after an insert race.");
        }
    }

    private static DbCommand Write(
        DbConnection connection, DbTransaction? transaction, string sql, string area, System.Guid id,
        string? json = null)
    {
        var command = connection.CreateTextCommand(sql, transaction);
        command.AddParameterWithValue("@Area", area);
        command.AddParameterWithValue("@Id", id);
        if (json != null)
        {
            command.AddParameterWithValue("@Json", json);
        }
        return command;
    }

    // "not configured" and "db failed" both surface as SettingsStoreUnavailableException.
    private void EnsureConfiguredForWrite()
    {
        // The message matches the NotConfiguredRemediation text that SqlSetupStateProvider reports
        // for an unconfigured store.
        if (!IsConfigured)
        {
            throw new SettingsStoreUnavailableException(
                "Ixrovik settings database is not configured — set the 'ixrovik' connection string (or "
                + "IXROVIK_CONNECTIONSTRING) and run POST ixrovik/run-migrations.");
        }
    }

    /// <summary>
    /// Each standalone call opens and disposes its own connection with no transaction, so
    /// UpsertOn's update, insert and retry run as separate statements; exceptions that are not
    /// DbException, such as one thrown by the factory, propagate unchanged.
    /// </summary>
    private T Execute<T>(string operation, System.Func<DbConnection, T> action)
    {
        try
        {
            using var connection = _connectionFactory!.CreateConnection();
            connection.Open();
            return action(connection);
        }
        catch (SettingsStoreUnavailableException)
        {
            // Passes the unavailable-store error raised by UpsertOn through with its own message.
            throw;
        }
        catch (DbException exception)
        {
            // a write carrying a retired key is rejected by the database and surfaces as ClientOutdated
            if (SettingsWriteContract.IsRetiredKeyViolation(exception))
            {
                throw SettingsWriteContract.ClientOutdated(fieldErrors: null, exception);
            }

            // Every other DbException, including a failed Open or a missing table, is wrapped with
            // the operation name and keeps the original as the inner exception.
            throw new SettingsStoreUnavailableException(
                $"Ixrovik settings database failed to {operation}: {exception.Message} " +
                "(if the [Ixrovik.Settings] table is missing, run POST ixrovik/run-migrations).",
                exception);
        }
    }

    // a unit-of-work failure translates exactly like the standalone calls; the caller's scope owns the
    // connection and transaction
    private static T ExecuteOnSession<T>(
        string operation, ISettingsUnitOfWork unitOfWork, System.Func<SqlSettingsUnitOfWork, T> action)
    {
        // This path never reads _connectionFactory, so unit-of-work calls do not depend on whether
        // this store has a factory, and nothing here opens, commits or disposes the session.
        var session = SettingsUnitOfWorkAccess.RequireSql(unitOfWork);
        try
        {
            return action(session);
        }
        catch (SettingsStoreUnavailableException)
        {
            throw;
        }
        catch (DbException exception)
        {
            if (SettingsWriteContract.IsRetiredKeyViolation(exception))
            {
                throw SettingsWriteContract.ClientOutdated(fieldErrors: null, exception);
            }

            throw new SettingsStoreUnavailableException(
                $"Ixrovik settings database failed to {operation}: {exception.Message} " +
                "(if the [Ixrovik.Settings] table is missing, run POST ixrovik/run-migrations).",
                exception);
        }
    }
}
