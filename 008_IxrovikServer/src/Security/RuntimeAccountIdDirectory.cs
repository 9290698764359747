/*
 * Maps account ids to account records, user names to account ids, and role ids and role names to
 * each other, reading the Ixrovik.Users and Ixrovik.Roles tables in SQL Server. Every lookup first
 * cleans its input with Distinct. All database access goes through QueryAsync, which binds one
 * parameter per value and counts each query it sends. Account lookups are memoized per HTTP
 * request in HttpContext.Items, misses included, while roles are cached for the whole instance
 * until RoleTtl passes or ForgetRoles is called. Ids that do not parse as GUIDs are skipped rather
 * than looked up.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

internal sealed class RuntimeAccountIdDirectory : IAccountIdDirectory
{
    /// <summary>
    /// Largest number of values bound as parameters in one query; larger inputs are split, so 1,200
    /// account ids become three queries of 500, 500 and 200.
    /// </summary>
    internal const int MaxBatch = 500;
    /// <summary>
    /// How long a loaded role table is reused before RolesAsync reads it again.
    /// </summary>
    internal static readonly TimeSpan RoleTtl = TimeSpan.FromSeconds(30);

    private const string RequestMemoKey = "Ixrovik.Security.AccountIdMemo";

    private readonly string _connectionString;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly object _roleSync = new();

    /// <summary>
    /// Role snapshot with its load time; null before the first load and after ForgetRoles, and read
    /// or replaced only under _roleSync.
    /// </summary>
    private (DateTime LoadedUtc, IReadOnlyDictionary<string, string> ById, IReadOnlyDictionary<string, string> ByName)? _roles;

    /// <summary>
    /// Count of queries actually sent, raised atomically in QueryAsync; a call skipped for an empty
    /// IN list is not counted.
    /// </summary>
    internal int Queries;

    public RuntimeAccountIdDirectory(Microsoft.Extensions.Configuration.IConfiguration configuration, IHttpContextAccessor httpContextAccessor)
    {
        // Construction fails at once when no connection string is configured.
        _connectionString = IxrovikServerServices.IxrovikConnectionString(configuration)
            ?? throw new System.InvalidOperationException("Account ids require the Ixrovik SQL connection string.");
        _httpContextAccessor = httpContextAccessor;
    }

    public async System.Threading.Tasks.Task<IReadOnlyDictionary<string, AccountRecord>> FindAccountsAsync(
        IReadOnlyCollection<string> accountIds, System.Threading.CancellationToken cancellationToken = default)
    {
        // Null outside an HTTP request, in which case every id goes to the database.
        var memo = Memo();
        var result = new Dictionary<string, AccountRecord>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<Guid>();
        foreach (var id in Distinct(accountIds))
        {
            // A memo hit ends the work for that id; a memoized null marks an id already known to
            // have no row, so it is neither queried again nor returned.
            if (memo is not null && memo.TryGetValue(id, out var cached))
            {
                if (cached is not null) result[id] = cached;
                continue;
            }

            // Ids that are not GUIDs are dropped here and never appear in the result.
            if (Guid.TryParse(id, out var guid)) missing.Add(guid);
        }

        foreach (var batch in missing.Chunk(MaxBatch))
        {
            var rows = await QueryAsync(
                "SELECT [SubjectId], [UserName], [DisplayName], [Email] FROM [dbo].[Ixrovik.Users] WHERE [SubjectId] IN ({0});",
                batch.Cast<object>().ToArray(),
                reader => new AccountRecord(reader.GetGuid(0).ToString("D"), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)),
                cancellationToken).ConfigureAwait(false);
            // Keys are the lower-case "D" form built by the row reader; ToDictionary throws if two
            // rows share an id.
            var found = rows.ToDictionary(record => record.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var guid in batch)
            {
                var id = guid.ToString("D");
                found.TryGetValue(id, out var record);
                if (record is not null) result[id] = record;
                // Every queried id is memoized under its "D" form, with null when no row came
                // back.
                if (memo is not null) memo[id] = record;
            }
        }

        // Results so far are keyed by the "D" form, and the comparer already absorbs case
        // differences; this pass adds entries under the caller's own spelling when it differs in
        // more than case, such as a braced id, so callers can index by what they passed.
        foreach (var id in Distinct(accountIds))
        {
            if (!result.ContainsKey(id)
                && Guid.TryParse(id, out var guid)
                && result.TryGetValue(guid.ToString("D"), out var record))
            {
                result[id] = record;
            }
        }

        return result;
    }

    public async System.Threading.Tasks.Task<IReadOnlyDictionary<string, string>> ResolveAccountIdsAsync(
        IReadOnlyCollection<string> userNames, System.Threading.CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trimmed, blank-free, case-insensitively unique names; the result is keyed by these, not
        // by the raw input.
        var unique = Distinct(userNames).ToArray();
        foreach (var batch in unique.Chunk(MaxBatch))
        {
            var rows = await QueryAsync(
                "SELECT [NormalizedUserName], [SubjectId] FROM [dbo].[Ixrovik.Users] WHERE [NormalizedUserName] IN ({0});",
                batch.Select(name => (object)RuntimeUserStore.NormalizeName(name)).ToArray(),
                reader => (Name: reader.GetString(0), Id: reader.GetGuid(1).ToString("D")),
                cancellationToken).ConfigureAwait(false);
            var found = rows.ToDictionary(row => row.Name, row => row.Id, StringComparer.Ordinal);
            foreach (var name in batch)
            {
                // Names with no matching row are left out of the result.
                if (found.TryGetValue(RuntimeUserStore.NormalizeName(name), out var id)) result[name] = id;
            }
        }

        return result;
    }

    public async System.Threading.Tasks.Task<IReadOnlyDictionary<string, string>> FindRoleNamesAsync(
        IReadOnlyCollection<string> roleIds, System.Threading.CancellationToken cancellationToken = default)
    {
        // May trigger a table load when the cached roles are missing or older than RoleTtl.
        var (_, byId) = await RolesAsync(cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in Distinct(roleIds))
        {
            if (Guid.TryParse(id, out var guid) && byId.TryGetValue(guid.ToString("D"), out var name)) result[id] = name;
        }

        return result;
    }

    public async System.Threading.Tasks.Task<IReadOnlyDictionary<string, string>> ResolveRoleIdsAsync(
        IReadOnlyCollection<string> roleNames, System.Threading.CancellationToken cancellationToken = default)
    {
        var (byName, _) = await RolesAsync(cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in Distinct(roleNames))
        {
            // Role names are matched through the same normalization as the stored NormalizedName
            // column; unknown names are left out.
            if (byName.TryGetValue(RuntimeUserStore.NormalizeName(name), out var id)) result[name] = id;
        }

        return result;
    }

    internal void ForgetRoles()
    {
        // Dropping the snapshot makes the next role lookup query the table, whatever its age.
        lock (_roleSync) _roles = null;
    }

    private async System.Threading.Tasks.Task<(IReadOnlyDictionary<string, string> ByName, IReadOnlyDictionary<string, string> ById)> RolesAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        lock (_roleSync)
        {
            // A fresh snapshot returns without a query; the lock is released before querying, so
            // concurrent callers with a stale snapshot may each load the table, and the last write
            // wins.
            if (_roles is { } roles && DateTime.UtcNow - roles.LoadedUtc < RoleTtl)
            {
                return (roles.ByName, roles.ById);
            }
        }

        // With no values, {0} becomes an empty string, so the statement reads the whole table with
        // no WHERE clause.
        var rows = await QueryAsync(
            "SELECT [RoleId], [Name], [NormalizedName] FROM [dbo].[Ixrovik.Roles]{0};",
            [],
            reader => (RoleId: reader.GetGuid(0).ToString("D"), Name: reader.GetString(1), NormalizedName: reader.GetString(2)),
            cancellationToken).ConfigureAwait(false);
        // Name lookup uses the normalized name with ordinal comparison, while id lookup ignores
        // case.
        var byName = rows.ToDictionary(row => row.NormalizedName, row => row.RoleId, StringComparer.Ordinal);
        var byId = rows.ToDictionary(row => row.RoleId, row => row.Name, StringComparer.OrdinalIgnoreCase);
        lock (_roleSync) _roles = (DateTime.UtcNow, byId, byName);
        return (byName, byId);
    }

    private Dictionary<string, AccountRecord?>? Memo()
    {
        var items = _httpContextAccessor.HttpContext?.Items;
        if (items is null) return null;
        // The memo dictionary is created once per request and the same instance is returned to
        // later calls in that request.
        if (items[RequestMemoKey] is not Dictionary<string, AccountRecord?> memo)
        {
            memo = new Dictionary<string, AccountRecord?>(StringComparer.OrdinalIgnoreCase);
            items[RequestMemoKey] = memo;
        }

        return memo;
    }

    private async System.Threading.Tasks.Task<List<T>> QueryAsync<T>(
        string sqlFormat, object[] values, Func<DbDataReader, T> read, System.Threading.CancellationToken cancellationToken)
    {
        var result = new List<T>();
        // An empty "IN ()" list is not valid SQL, so such a query returns an empty list without
        // opening a connection.
        if (values.Length == 0 && sqlFormat.Contains(" IN ({0})", StringComparison.Ordinal)) return result;
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        var names = new string[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            // Names @p0, @p1 and so on are joined into the {0} slot, so two values give "IN (@p0,
            // @p1)"; values never enter the command text.
            names[index] = "@p" + index;
            var parameter = command.CreateParameter();
            parameter.ParameterName = names[index];
            parameter.Value = values[index];
            command.Parameters.Add(parameter);
        }

        command.CommandText = string.Format(CultureInfo.InvariantCulture, sqlFormat, string.Join(", ", names));
        Interlocked.Increment(ref Queries);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(read(reader));
        return result;
    }

    private static IEnumerable<string> Distinct(IReadOnlyCollection<string>? values)
    {
        // Null becomes empty, blank entries are dropped, the rest are trimmed, and duplicates
        // differing only in case keep the first: [" Ann", "ann", ""] yields ["Ann"].
        return (values ?? System.Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
