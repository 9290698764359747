using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Services;

namespace Ixrovik.Users;

/// <summary>
/// Fills the <c>*Id</c> column of every account-referencing column in <see cref="AccountIdColumns.All"/> from its
/// <c>*Name</c> column: the distinct names still without an id are read in batches, resolved through the account
/// directory (account names for person columns, role names for role columns) and written back. Only one node runs
/// a pass at a time; it holds a session application lock for the whole pass.
/// </summary>
public sealed class AccountIdBackfill
{
    private const string LockResource = "Ixrovik.AccountIdBackfill";

    private const string AcquireSql = @"
DECLARE @result int;
EXEC @result = sys.sp_getapplock
    @Resource = @Resource,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = 0;
SELECT @result;";

    private const string ReleaseSql = @"
EXEC sys.sp_releaseapplock @Resource = @Resource, @LockOwner = 'Session';";

    private const string ColumnsSql = @"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = 'dbo'
  AND TABLE_NAME = @Table
  AND COLUMN_NAME IN (@NameColumn, @IdColumn);";

    private readonly IDbConnectionFactory _connections;
    private readonly IAccountIdDirectory _directory;

    public AccountIdBackfill(IDbConnectionFactory connections, IAccountIdDirectory directory)
    {
        _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
    }

    /// <summary>How many distinct names one batch resolves.</summary>
    public int BatchSize { get; set; } = 1000;

    /// <summary>
    /// The identity space the ids are filled from: "name", where the account name is the id, or "subject",
    /// where ids are login subjects. In the subject space an id that merely repeats its name was copied there
    /// while names were the ids, so such a row counts as still unfilled.
    /// </summary>
    public string HostIdentity { get; set; }

    /// <summary>Selects the columns a pass covers; null covers every column.</summary>
    public Func<AccountIdColumn, bool> Include { get; set; }

    /// <summary>
    /// One pass over the included columns, one report per column in <see cref="AccountIdColumns.All"/> order.
    /// A column whose table or columns do not exist reports "Missing"; a finished column reports "Done".
    /// Null when another node holds the backfill.
    /// </summary>
    public async Task<IReadOnlyList<AccountIdBackfillColumnReport>> RunAsync(CancellationToken cancellationToken = default)
    {
        using DbConnection connection = _connections.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        using (DbCommand acquire = connection.CreateTextCommand(AcquireSql))
        {
            acquire.AddParameterWithValue("@Resource", LockResource);
            // sp_getapplock answers 0 or 1 when granted and a negative number when the lock is taken.
            if (Convert.ToInt32(await acquire.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) < 0)
            {
                return null;
            }
        }

        try
        {
            var reports = new List<AccountIdBackfillColumnReport>();
            foreach (AccountIdColumn column in AccountIdColumns.All.Where(column => Include == null || Include(column)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                reports.Add(await FillAsync(connection, column, cancellationToken).ConfigureAwait(false));
            }

            return reports;
        }
        finally
        {
            using DbCommand release = connection.CreateTextCommand(ReleaseSql);
            release.AddParameterWithValue("@Resource", LockResource);
            release.ExecuteNonQuery();
        }
    }

    private async Task<AccountIdBackfillColumnReport> FillAsync(DbConnection connection, AccountIdColumn column, CancellationToken cancellationToken)
    {
        using (DbCommand exists = connection.CreateTextCommand(ColumnsSql))
        {
            exists.AddParameterWithValue("@Table", column.Table);
            exists.AddParameterWithValue("@NameColumn", column.NameColumn);
            exists.AddParameterWithValue("@IdColumn", column.IdColumn);
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) < 2)
            {
                return new AccountIdBackfillColumnReport(column.Key, "Missing", 0, 0, 0, 0, new Dictionary<string, long>());
            }
        }

        string unfilled = "([" + column.IdColumn + "] IS NULL"
                          + (string.Equals(HostIdentity, "subject", StringComparison.OrdinalIgnoreCase)
                              ? " OR [" + column.IdColumn + "] = [" + column.NameColumn + "])"
                              : ")")
                          + (string.IsNullOrWhiteSpace(column.Filter) ? string.Empty : " AND (" + column.Filter + ")");
        string batchSql = "SELECT TOP (@Batch) [" + column.NameColumn + "], COUNT(*) FROM [dbo].[" + column.Table + "]"
                          + " WHERE [" + column.NameColumn + "] > @After AND " + unfilled
                          + " GROUP BY [" + column.NameColumn + "] ORDER BY [" + column.NameColumn + "];";
        string updateSql = "UPDATE [dbo].[" + column.Table + "] SET [" + column.IdColumn + "] = @Id"
                           + " WHERE [" + column.NameColumn + "] = @Name AND " + unfilled + ";";

        long filled = 0, unresolved = 0, totalMs = 0;
        int batches = 0, maxMs = 0;
        var unresolvedNames = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Names are walked in order, so a name that stays unresolved is read once per pass and never again.
        string after = string.Empty;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Stopwatch watch = Stopwatch.StartNew();
            var rows = new List<KeyValuePair<string, long>>();
            using (DbCommand batch = connection.CreateTextCommand(batchSql))
            {
                batch.AddParameterWithValue("@Batch", Math.Max(1, BatchSize));
                batch.AddParameterWithValue("@After", after);
                using DbDataReader reader = await batch.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(new KeyValuePair<string, long>(reader.GetString(0), Convert.ToInt64(reader.GetValue(1))));
                }
            }

            if (rows.Count == 0)
            {
                break;
            }

            after = rows[rows.Count - 1].Key;
            string[] names = rows.Select(row => row.Key).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
            IReadOnlyDictionary<string, string> ids = column.Kind == AccountReferenceKind.Role
                ? await _directory.ResolveRoleIdsAsync(names, cancellationToken).ConfigureAwait(false)
                : await _directory.ResolveAccountIdsAsync(names, cancellationToken).ConfigureAwait(false);

            foreach (KeyValuePair<string, long> row in rows)
            {
                if (ids == null || !ids.TryGetValue(row.Key, out string id) || string.IsNullOrWhiteSpace(id))
                {
                    unresolved += row.Value;
                    unresolvedNames[row.Key] = unresolvedNames.TryGetValue(row.Key, out long seen) ? seen + row.Value : row.Value;
                    continue;
                }

                using DbCommand update = connection.CreateTextCommand(updateSql);
                update.AddParameterWithValue("@Id", id);
                update.AddParameterWithValue("@Name", row.Key);
                filled += await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            int elapsed = (int)watch.ElapsedMilliseconds;
            batches++;
            totalMs += elapsed;
            maxMs = Math.Max(maxMs, elapsed);
        }

        return new AccountIdBackfillColumnReport(column.Key, "Done", filled, unresolved, batches, maxMs, unresolvedNames, totalMs);
    }
}
