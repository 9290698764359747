/*
 * Stores goal issues, their task links and their history in SQL Server tables, mapping rows to
 * GoalIssue objects and writing them back. Each public read runs in its own transaction from
 * TransactionAsync. The internal static helpers instead take the caller's connection and
 * transaction, so several steps can share one unit of work. Reads tied to a goal's IssueRevision
 * go through ConsistentReadAsync, which compares revisions before and after the work and retries.
 * Writers lock project rows before goal rows (LockGoalAsync, LockGoalsAsync,
 * PrepareTaskMutationAsync), change issues with SaveAsync and HistoryAsync, then raise the goal's
 * revision with BumpAsync so concurrent readers can detect the change.
 */
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>
/// Persistent issue storage. Mutations lock the owning project before its goal rows. Never invert
/// that order.
/// </summary>
public sealed class IssueStore
{
    /// <summary>
    /// Every TransactionAsync call opens a new connection from this string, so each transaction
    /// runs on its own connection.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>Test-only pause between the two revision reads (snapshot-advance guard).</summary>
    internal static Func<Task> TestBetweenReads;
    /// <summary>Test-only: force the per-statement path as if the database did not support snapshots.</summary>
    internal static bool TestDisableSnapshot;
    private const string SeverityRank = "CASE i.Severity WHEN 'critical' THEN 0 WHEN 'high' THEN 1 WHEN 'medium' THEN 2 WHEN 'low' THEN 3 ELSE 4 END";
    /// <summary>
    /// Snapshot setting cached for all instances: -1 means not read yet, 0 unsupported, 1
    /// supported; only SnapshotSupportedAsync writes it.
    /// </summary>
    private static int _snapshotSupport = -1;
    public IssueStore(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Runs work in one transaction on a fresh connection and commits only after work returns; if
    /// work throws, the transaction is disposed without Commit and so rolls back. Read-only callers
    /// get SNAPSHOT isolation when the database allows it; all others get READ COMMITTED.
    /// </summary>
    internal async Task<T> TransactionAsync<T>(Func<SqlConnection, SqlTransaction, Task<T>> work, bool readOnly = false)
    {
        using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        var isolation = readOnly && await SnapshotSupportedAsync(connection)
            ? IsolationLevel.Snapshot : IsolationLevel.ReadCommitted;
        using var transaction = connection.BeginTransaction(isolation);
        var result = await work(connection, transaction);
        transaction.Commit();
        return result;
    }

    /// <summary>Read whether the database permits SNAPSHOT isolation (ALLOW_SNAPSHOT_ISOLATION).
    /// Cached for the process lifetime; a configuration change therefore needs a restart, which a
    /// deployment does anyway. Any failure reading the setting counts as unsupported.</summary>
    internal static async Task<bool> SnapshotSupportedAsync(SqlConnection db)
    {
        // Checked before the cache, so the test switch works even after the real setting was
        // cached, and it never writes the cache.
        if (TestDisableSnapshot) return false;
        if (_snapshotSupport < 0)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT snapshot_isolation_state FROM sys.databases WHERE name = DB_NAME()", db);
                // A state of 1 means snapshot isolation is on; any other value, or no row at all
                // (null becomes 0), is cached as unsupported.
                _snapshotSupport = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0) == 1 ? 1 : 0;
            }
            catch (Exception) { _snapshotSupport = 0; }
        }
        return _snapshotSupport == 1;
    }

    /// <summary>Executes a read while verifying goal revisions are unchanged, retrying briefly.
    /// requireConsistent throws instead of returning stale data.</summary>
    internal async Task<(T Value, bool Consistent, Dictionary<Guid, long> Revisions)> ConsistentReadAsync<T>(
        IReadOnlyCollection<Guid> goalIds, Func<SqlConnection, SqlTransaction, Dictionary<Guid, long>, Task<T>> work, bool requireConsistent = false)
    {
        // Each attempt is a separate transaction. After the third inconsistent attempt the result
        // is returned with Consistent false, or an exception is thrown when requireConsistent is
        // set.
        const int maxAttempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            var result = await TransactionAsync(async (db, tx) =>
            {
                // Under SNAPSHOT this transaction reads from a single committed snapshot, so equality of
                // the before/after revisions also covers the data rows. Otherwise the revisions are
                // read again after the work.
                var snapshot = await SnapshotSupportedAsync(db);
                // Goals missing from the Goals table are absent from this map, and work receives
                // it so it can leave them out.
                var before = await RevisionsAsync(db, tx, goalIds);
                var value = await work(db, tx, before);
                if (TestBetweenReads != null) await TestBetweenReads();
                // With SNAPSHOT, after is the same object as before, so the comparison below is
                // always true and the loop ends on the first attempt.
                var after = snapshot ? before : await RevisionsAsync(db, tx, goalIds);
                // Equal counts catch a goal deleted between the two reads; per-key equality
                // catches a bump. Example: before {A:5,B:2} and after {A:6,B:2} give false, so
                // another attempt follows.
                var consistent = before.Count == after.Count && before.All(p => after.TryGetValue(p.Key, out var revision) && revision == p.Value);
                // The revisions returned are the ones read before the work, which are the values
                // the work's data belongs to when the read is consistent.
                return (Value: value, Consistent: consistent, Revisions: before);
            }, readOnly: true);
            if (result.Consistent || attempt >= maxAttempts)
            {
                // Only the final attempt can reach this point with an inconsistent result.
                if (!result.Consistent && requireConsistent)
                    throw new IssueReadInconsistentException();
                return result;
            }
        }
    }

    /// <summary>
    /// Reads the current IssueRevision of each listed goal inside the caller's transaction, keyed
    /// by GoalId. Ids with no goal row are absent from the result.
    /// </summary>
    internal static async Task<Dictionary<Guid, long>> RevisionsAsync(SqlConnection db, SqlTransaction tx, IReadOnlyCollection<Guid> goalIds)
    {
        var result = new Dictionary<Guid, long>();
        // Duplicates are removed so each id gets one parameter. An empty list returns an empty map
        // without a query, since IN () is not valid SQL.
        var ids = goalIds.Distinct().ToList();
        if (ids.Count == 0) return result;
        // Builds one placeholder per id; for example, three ids give @g0,@g1,@g2. The ids are
        // bound as parameters and never spliced into the SQL text.
        var clauses = ids.Select((_, i) => "@g" + i).ToList();
        using var cmd = Command(db, tx, "SELECT GoalId, IssueRevision FROM [Ixrovik.Tasks.Goals] WHERE GoalId IN (" + string.Join(",", clauses) + ")");
        for (var i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(clauses[i], ids[i]);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) result[(Guid)r["GoalId"]] = (long)r["IssueRevision"];
        return result;
    }

    internal static SqlCommand Command(SqlConnection db, SqlTransaction tx, string sql, params object[] args)
    {
        var cmd = new SqlCommand(sql, db, tx);
        for (var i = 0; i < args.Length; i += 2) cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Returns the affected row count reported by ExecuteNonQueryAsync.
    /// </summary>
    internal static async Task<int> ExecuteAsync(SqlConnection db, SqlTransaction tx, string sql, params object[] args)
    {
        using var cmd = Command(db, tx, sql, args);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Reads the goal's project, locks the project, then locks the goal row.</summary>
    internal static async Task<Guid> LockGoalAsync(SqlConnection db, SqlTransaction tx, Guid goalId)
    {
        Guid projectId;
        // This first read takes no update lock; it only finds out which project must be locked
        // first.
        using (var cmd = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@id", "@id", goalId))
        {
            var value = await cmd.ExecuteScalarAsync();
            // A missing goal fails here, before any lock is taken.
            if (value == null) throw new ArgumentException("Goal not found");
            projectId = (Guid)value;
        }
        // ProjectId is immutable, so any task-authority operation preserves project -> goal order.
        await LockProjectAsync(db, tx, projectId);
        // Reads the goal again under UPDLOCK once the project is locked. The goal may have been
        // deleted in between, which is why it is checked a second time. Update locks are held
        // until the transaction ends.
        using var relock = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks.Goals] WITH(UPDLOCK,ROWLOCK) WHERE GoalId=@id", "@id", goalId);
        if (await relock.ExecuteScalarAsync() == null) throw new ArgumentException("Goal was deleted");
        return projectId;
    }

    /// <summary>
    /// Takes an update lock on the project row, held until the caller's transaction ends. A missing
    /// project throws ArgumentException.
    /// </summary>
    internal static async Task LockProjectAsync(SqlConnection db, SqlTransaction tx, Guid projectId)
    {
        using var cmd = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks.Projects] WITH(UPDLOCK,ROWLOCK) WHERE ProjectId=@id", "@id", projectId);
        if (await cmd.ExecuteScalarAsync() == null) throw new ArgumentException("Project was deleted");
    }

    /// <summary>
    /// Increments and reads in one statement through OUTPUT, so the value returned is this
    /// transaction's own; for example, 41 becomes 42 and 42 is returned. With no matching goal, no
    /// row is output and 0 is returned.
    /// </summary>
    internal static async Task<long> BumpAsync(SqlConnection db, SqlTransaction tx, Guid goalId)
    {
        using var cmd = Command(db, tx, "UPDATE [Ixrovik.Tasks.Goals] SET IssueRevision=IssueRevision+1 OUTPUT inserted.IssueRevision WHERE GoalId=@id", "@id", goalId);
        return (long)(await cmd.ExecuteScalarAsync() ?? 0L);
    }

    internal static async Task<GoalIssue> GetAsync(SqlConnection db, SqlTransaction tx, Guid id)
    {
        using var cmd = Command(db, tx, "SELECT * FROM [Ixrovik.Tasks.GoalIssues] WHERE IssueId=@id", "@id", id);
        using var reader = await cmd.ExecuteReaderAsync();
        // Returns null when no issue has this id.
        return await reader.ReadAsync() ? Map(reader) : null;
    }

    public Task<GoalIssue> GetAsync(Guid id) => TransactionAsync((db, tx) => GetAsync(db, tx, id), readOnly: true);

    /// <summary>Reads a set of issues by id. Missing rows are omitted.</summary>
    public Task<List<GoalIssue>> GetByIdsAsync(IEnumerable<Guid> issueIds)
    {
        // Duplicate ids are dropped. The query has no ORDER BY, so the results need not follow the
        // input order.
        var ids = issueIds.Distinct().ToList();
        return TransactionAsync(async (db, tx) =>
        {
            var result = new List<GoalIssue>();
            // Empty input returns early, which avoids an empty IN list, though a transaction is
            // still opened.
            if (ids.Count == 0) return result;
            var clauses = ids.Select((_, i) => "@i" + i).ToList();
            using var cmd = Command(db, tx, "SELECT * FROM [Ixrovik.Tasks.GoalIssues] WHERE IssueId IN (" + string.Join(",", clauses) + ")");
            for (var i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(clauses[i], ids[i]);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(Map(reader));
            return result;
        }, readOnly: true);
    }

    /// <summary>Batch issue tally for many goals. Each goal carries its own IssueRevision which is the
    /// revision for that goal's counts; the transaction revisions prove no goal changed while reading.</summary>
    public async Task<Dictionary<Guid, IssueListResponse>> SummariesAsync(IEnumerable<Guid> goalIds)
    {
        // Only distinct ids are counted. Empty input returns an empty map without touching the
        // database.
        var ids = goalIds.Distinct().ToList();
        var result = new Dictionary<Guid, IssueListResponse>();
        if (ids.Count == 0) return result;
        var fetched = await ConsistentReadAsync(ids, async (db, tx, revisions) =>
        {
            var rows = new Dictionary<Guid, List<IssueCountRow>>();
            var clauses = ids.Select((_, i) => "@g" + i).ToList();
            // Groups by goal, subgoal, subject, severity, disposition and review flag, so the
            // database returns one counted row per combination instead of one row per issue.
            using var cmd = Command(db, tx, @"SELECT GoalId,SubgoalId,SubjectType,SubjectKey,Severity,Disposition,NeedsHumanReview,COUNT(*) AS Count
                    FROM [Ixrovik.Tasks.GoalIssues] WHERE GoalId IN (" + string.Join(",", clauses) + @")
                    GROUP BY GoalId,SubgoalId,SubjectType,SubjectKey,Severity,Disposition,NeedsHumanReview");
            for (var i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(clauses[i], ids[i]);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var goalId = (Guid)r["GoalId"];
                // A goal's list is created when its first row arrives, so goals with no issues
                // never appear in rows.
                if (!rows.TryGetValue(goalId, out var list)) rows[goalId] = list = [];
                list.Add(new IssueCountRow { SubgoalId = NullableGuid(r, "SubgoalId"), SubjectType = Text(r, "SubjectType"),
                    SubjectKey = Text(r, "SubjectKey"), Severity = Text(r, "Severity"), Disposition = Text(r, "Disposition"),
                    NeedsHumanReview = (bool)r["NeedsHumanReview"], Count = (int)r["Count"] });
            }
            return rows;
        });
        foreach (var id in ids)
        {
            // Goals without a revision were not found in the Goals table and get no entry at all.
            if (fetched.Revisions.TryGetValue(id, out var revision))
            {
                // A goal that exists but has no issues gets an empty row list, so its totals are
                // computed from zero rows.
                fetched.Value.TryGetValue(id, out var rows);
                rows ??= [];
                // Issues without a subgoal count only in Totals; SubgoalSummaries groups the rest
                // by subgoal. Consistent is the flag for the whole batch, not a per-goal value.
                result[id] = new IssueListResponse
                {
                    GoalId = id, IssueRevision = revision, Consistent = fetched.Consistent,
                    Totals = IssueTally.Calculate(rows),
                    SubgoalSummaries = rows.Where(i => i.SubgoalId.HasValue)
                        .GroupBy(i => i.SubgoalId.Value).ToDictionary(g => g.Key, g => IssueTally.Calculate(g))
                };
            }
        }
        return result;
    }

    /// <summary>All issues for a goal.</summary>
    internal static async Task<List<GoalIssue>> ReadGoalAsync(SqlConnection db, SqlTransaction tx, Guid goalId)
    {
        var result = new List<GoalIssue>();
        // Returns issues in no defined order and without task links; ReadLinksAsync fills those in
        // separately.
        using var cmd = Command(db, tx, "SELECT * FROM [Ixrovik.Tasks.GoalIssues] WHERE GoalId=@goal", "@goal", goalId);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) result.Add(Map(reader));
        return result;
    }

    /// <summary>
    /// DBNull and any non-string value become null through the as cast.
    /// </summary>
    private static string Text(SqlDataReader r, string name) => r[name] as string;
    private static Guid? NullableGuid(SqlDataReader r, string name) => r[name] == DBNull.Value ? null : (Guid)r[name];
    /// <summary>
    /// Marks the stored value as UTC without converting it, so the column is taken to hold UTC
    /// already.
    /// </summary>
    private static DateTime? NullableDate(SqlDataReader r, string name) => r[name] == DBNull.Value ? null : DateTime.SpecifyKind((DateTime)r[name], DateTimeKind.Utc);
    /// <summary>
    /// Null text stays null; otherwise Json.NET parses it into an untyped object, which SaveAsync
    /// serialises back through Json.
    /// </summary>
    private static object Parsed(SqlDataReader r, string name) => Text(r, name) == null ? null : JsonConvert.DeserializeObject(Text(r, name));
    /// <summary>
    /// FirstSeenAt, LastSeenAt and UpdatedAt call .Value, so a NULL in any of them throws during
    /// mapping. Version is the row version bytes as Base64, the same form SaveAsync writes back
    /// into issue.Version.
    /// </summary>
    private static GoalIssue Map(SqlDataReader r) => new()
    {
        IssueId = (Guid)r["IssueId"], GoalId = (Guid)r["GoalId"], SubgoalId = NullableGuid(r, "SubgoalId"),
        SubjectType = Text(r, "SubjectType"), SubjectKey = Text(r, "SubjectKey"), SubjectLabel = Text(r, "SubjectLabel"),
        TargetStore = Text(r, "TargetStore"), TargetItemId = NullableGuid(r, "TargetItemId"), Language = Text(r, "Language"),
        CategoryKey = Text(r, "CategoryKey"), CategoryTitle = Text(r, "CategoryTitle"), OccurrenceKey = Text(r, "OccurrenceKey"),
        IdentityHash = Text(r, "IdentityHash"), Severity = Text(r, "Severity"), Title = Text(r, "Title"), Suggestion = Text(r, "Suggestion"),
        Location = Parsed(r, "LocationJson"), Evidence = Parsed(r, "EvidenceJson"), Disposition = Text(r, "Disposition"),
        ResolutionMode = Text(r, "ResolutionMode"), ClosureBasis = Text(r, "ClosureBasis"), ClosureReason = Text(r, "ClosureReason"),
        ClosedAt = NullableDate(r, "ClosedAt"), ClosedBy = Text(r, "ClosedBy"), NeedsHumanReview = (bool)r["NeedsHumanReview"], ReviewReason = Text(r, "ReviewReason"),
        Producer = Text(r, "Producer"), FirstSeenAt = NullableDate(r, "FirstSeenAt").Value, LastSeenAt = NullableDate(r, "LastSeenAt").Value,
        UpdatedAt = NullableDate(r, "UpdatedAt").Value, CreatedBy = Text(r, "CreatedBy"), CreatedByType = Text(r, "CreatedByType"),
        UpdatedBy = Text(r, "UpdatedBy"), UpdatedByType = Text(r, "UpdatedByType"), Version = Convert.ToBase64String((byte[])r["Version"])
    };

    public Task<IssueListResponse> ListAsync(IEnumerable<Guid> goalIds, IssueQuery query, bool export = false)
        => QueryAsync(goalIds, query, export);

    internal static async Task ReadLinksAsync(SqlConnection db, SqlTransaction tx, List<GoalIssue> issues)
    {
        // Empty input returns without running a query.
        if (issues.Count == 0) return;
        // ToDictionary throws if the list holds the same IssueId twice.
        var byId = issues.ToDictionary(i => i.IssueId);
        // One query per distinct goal loads every link of that goal's issues, and links of issues
        // not in the list are skipped through byId. Links are appended, so loading twice onto the
        // same objects duplicates them. TaskStatus comes through a LEFT JOIN and is null when the
        // link has no task row.
        foreach (var goal in issues.Select(i => i.GoalId).Distinct())
        using (var cmd = Command(db, tx, @"SELECT l.*,t.Status AS TaskStatus FROM [Ixrovik.Tasks.GoalIssueTaskLinks] l
                    JOIN [Ixrovik.Tasks.GoalIssues] i ON i.IssueId=l.IssueId
                    LEFT JOIN [Ixrovik.Tasks] t ON t.TaskId=l.TaskId WHERE i.GoalId=@goal", "@goal", goal))
        using (var reader = await cmd.ExecuteReaderAsync())
        while (await reader.ReadAsync()) if (byId.TryGetValue((Guid)reader["IssueId"], out var issue))
            issue.TaskLinks.Add(new() { LinkId=(Guid)reader["LinkId"], IssueId=(Guid)reader["IssueId"], TaskId=NullableGuid(reader,"TaskId"),
                OriginalTaskId=(Guid)reader["OriginalTaskId"], TaskTitle=Text(reader,"TaskTitle"), TaskStatus=Text(reader,"TaskStatus"),
                Active=(bool)reader["Active"], CompletedAt=NullableDate(reader,"CompletedAt") });
    }

    internal static async Task SaveAsync(SqlConnection db, SqlTransaction tx, GoalIssue issue, bool insert)
    {
        // Lists every persisted column except IssueId and Version. The same names serve as column
        // names and parameter names, so adding a column needs one entry here and one in Map.
        var fields = new Dictionary<string,object>
        { ["GoalId"]=issue.GoalId, ["SubgoalId"]=issue.SubgoalId, ["SubjectType"]=issue.SubjectType, ["SubjectKey"]=issue.SubjectKey,
          ["SubjectLabel"]=issue.SubjectLabel, ["TargetStore"]=issue.TargetStore, ["TargetItemId"]=issue.TargetItemId, ["Language"]=issue.Language,
          ["CategoryKey"]=issue.CategoryKey, ["CategoryTitle"]=issue.CategoryTitle, ["OccurrenceKey"]=issue.OccurrenceKey,
          ["IdentityHash"]=issue.IdentityHash, ["Severity"]=issue.Severity, ["Title"]=issue.Title, ["Suggestion"]=issue.Suggestion,
          ["LocationJson"]=Json(issue.Location), ["EvidenceJson"]=Json(issue.Evidence), ["Disposition"]=issue.Disposition,
          ["ResolutionMode"]=issue.ResolutionMode, ["ClosureBasis"]=issue.ClosureBasis, ["ClosureReason"]=issue.ClosureReason,
          ["ClosedAt"]=issue.ClosedAt, ["ClosedBy"]=issue.ClosedBy, ["NeedsHumanReview"]=issue.NeedsHumanReview, ["ReviewReason"]=issue.ReviewReason,
          ["Producer"]=issue.Producer, ["FirstSeenAt"]=issue.FirstSeenAt, ["LastSeenAt"]=issue.LastSeenAt, ["CreatedBy"]=issue.CreatedBy,
          ["CreatedByType"]=issue.CreatedByType, ["UpdatedBy"]=issue.UpdatedBy, ["UpdatedByType"]=issue.UpdatedByType, ["UpdatedAt"]=issue.UpdatedAt };
        var names = fields.Keys.ToList();
        // An insert lists IssueId followed by the fields; an update overwrites every field of the
        // row matched by IssueId.
        var sql = insert ? "INSERT INTO [Ixrovik.Tasks.GoalIssues] (IssueId," + string.Join(",", names) + ") VALUES (@id," + string.Join(",", names.Select(n => "@" + n)) + ");"
            : "UPDATE [Ixrovik.Tasks.GoalIssues] SET " + string.Join(",", names.Select(n => n + "=@" + n)) + " WHERE IssueId=@id;";
        // The trailing SELECT runs in the same batch, so the scalar is the row's new Version after
        // the write. If no row has this id, the scalar is null and the Base64 conversion throws.
        using var cmd = Command(db, tx, sql + " SELECT Version FROM [Ixrovik.Tasks.GoalIssues] WHERE IssueId=@id", "@id", issue.IssueId);
        // Null field values become DBNull, just as Command does for its own pairs.
        foreach (var f in fields) cmd.Parameters.AddWithValue("@" + f.Key, f.Value ?? DBNull.Value);
        issue.Version = Convert.ToBase64String((byte[])await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Appends one history row. previous is passed in, while Disposition and Basis come from the
    /// issue as it is now, so call this after changing the issue. The database generates HistoryId.
    /// </summary>
    internal static Task HistoryAsync(SqlConnection db, SqlTransaction tx, GoalIssue issue, string action, string previous, string actor, string actorType, string reason = null, Guid? taskId = null, DateTime? observedAt = null)
        => ExecuteAsync(db, tx, @"INSERT INTO [Ixrovik.Tasks.GoalIssueHistory]
                (HistoryId,IssueId,Action,PreviousDisposition,Disposition,Basis,Reason,Actor,ActorType,TaskId,Producer,ObservedAt)
                VALUES(NEWID(),@id,@action,@previous,@state,@basis,@reason,@actor,@type,@task,@producer,@observed)",
            "@id", issue.IssueId, "@action", action, "@previous", previous, "@state", issue.Disposition, "@basis", issue.ClosureBasis,
            "@reason", reason, "@actor", actor, "@type", actorType, "@task", taskId, "@producer", issue.Producer, "@observed", observedAt);

    /// <summary>
    /// Runs in a read-only transaction. Rows are sorted by CreatedAt with HistoryId as the
    /// tie-break, so rows with equal timestamps keep a stable order.
    /// </summary>
    public Task<List<IssueHistoryEntry>> HistoryAsync(Guid issueId) => TransactionAsync(async (db, tx) =>
    {
        var rows = new List<IssueHistoryEntry>();
        using var cmd = Command(db, tx, "SELECT * FROM [Ixrovik.Tasks.GoalIssueHistory] WHERE IssueId=@id ORDER BY CreatedAt,HistoryId", "@id", issueId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows.Add(new IssueHistoryEntry {
            HistoryId=(Guid)r["HistoryId"], IssueId=issueId, Action=Text(r,"Action"), PreviousDisposition=Text(r,"PreviousDisposition"),
            Disposition=Text(r,"Disposition"), Basis=Text(r,"Basis"), Reason=Text(r,"Reason"), Actor=Text(r,"Actor"), ActorType=Text(r,"ActorType"),
            TaskId=NullableGuid(r,"TaskId"), Producer=Text(r,"Producer"), ObservedAt=NullableDate(r,"ObservedAt"), CreatedAt=DateTime.SpecifyKind((DateTime)r["CreatedAt"], DateTimeKind.Utc)});
        return rows;
    }, readOnly: true);

    /// <summary>
    /// Null stays null, so SaveAsync stores DBNull rather than the JSON text null.
    /// </summary>
    internal static string Json(object value) => value == null ? null : JsonConvert.SerializeObject(value);

    /// <summary>
    /// Builds one page of issues (or every row, for export) across the given goals, plus two
    /// summaries: Totals over all scoped issues and FilteredTotals after the query's filters. It
    /// runs through ConsistentReadAsync, so a retry repeats the whole body in a new transaction.
    /// </summary>
    private async Task<IssueListResponse> QueryAsync(IEnumerable<Guid> goalIds, IssueQuery query, bool export)
    {
        var ids = goalIds.Distinct().ToList();
        var fetched = await ConsistentReadAsync(ids, async (db, tx, revisions) =>
        {
            var response = new IssueListResponse { GoalId = query.GoalId, Page = query.Page };

            // Scope the goals through a temporary table so scoping stays separate from the filters.
            await ExecuteAsync(db, tx, "CREATE TABLE #IssueGoalScope(GoalId uniqueidentifier PRIMARY KEY)");
            // Only goals found in the Goals table enter the scope. The temporary table belongs to
            // this attempt's connection, so a retry on a fresh connection can create it again.
            foreach (var id in ids.Where(revisions.ContainsKey))
                await ExecuteAsync(db, tx, "INSERT INTO #IssueGoalScope VALUES(@id)", "@id", id);
            // Totals use only the scope clause, so they ignore every filter below.
            response.Totals = await AggregateAsync(db, tx, "i.GoalId IN (SELECT GoalId FROM #IssueGoalScope)", Array.Empty<object>());
            var clauses = new List<string> { "i.GoalId IN (SELECT GoalId FROM #IssueGoalScope)" };
            var args = new List<object>();
            // Appends a name/value pair in the layout that Command expects.
            void P(string name, object value) { args.Add(name); args.Add(value); }
            // "All" skips the disposition filter, and empty or blank text means the two unresolved
            // states. Any other text is split on commas; for example, "Resolved,Dismissed" binds
            // @state0 and @state1.
            if (query.Disposition != "All")
            {
                var states = string.IsNullOrWhiteSpace(query.Disposition) ? new[] { "Open", "AwaitingConfirmation" } : query.Disposition.Split(',');
                var names = new List<string>();
                for (var i = 0; i < states.Length; i++) { var n = "@state" + i; names.Add(n); P(n, states[i]); }
                clauses.Add("i.Disposition IN (" + string.Join(",", names) + ")");
            }
            if (!string.IsNullOrWhiteSpace(query.Severity)) { clauses.Add("i.Severity=@severity"); P("@severity", query.Severity); }
            if (!string.IsNullOrWhiteSpace(query.MinSeverity))
            {
                // Keeps issues at least as severe as MinSeverity. The SQL ranks critical as 0
                // through low as 3 and anything else as 4, and compares that with MinSeverity's
                // position in IssueLifecycle.Severities, so the two orders must agree. A value
                // missing from that array gives -1, which matches no row.
                clauses.Add("CASE i.Severity WHEN 'critical' THEN 0 WHEN 'high' THEN 1 WHEN 'medium' THEN 2 WHEN 'low' THEN 3 ELSE 4 END<=@rank");
                P("@rank", Array.IndexOf(IssueLifecycle.Severities, query.MinSeverity));
            }
            if (!string.IsNullOrWhiteSpace(query.CategoryKey)) { clauses.Add("i.CategoryKey=@category"); P("@category", query.CategoryKey); }
            if (!string.IsNullOrWhiteSpace(query.SubjectKey)) { clauses.Add("i.SubjectKey=@subject"); P("@subject", query.SubjectKey); }
            if (query.SubgoalId.HasValue) { clauses.Add("i.SubgoalId=@subgoal"); P("@subgoal", query.SubgoalId.Value); }
            if (query.TaskId.HasValue) { clauses.Add("EXISTS(SELECT 1 FROM [Ixrovik.Tasks.GoalIssueTaskLinks] l WHERE l.IssueId=i.IssueId AND l.OriginalTaskId=@task)"); P("@task", query.TaskId.Value); }
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // CONCAT treats NULL parts as empty strings, so one missing column does not hide
                // the row.
                clauses.Add("CONCAT(i.Title,' ',i.SubjectLabel,' ',i.CategoryTitle,' ',i.Suggestion) LIKE @search ESCAPE '\\'");
                // Backslash is escaped first so the later escapes are not doubled; then %, _ and [
                // lose their LIKE meaning. Example: 50%_off becomes %50\%\_off%.
                P("@search", "%" + query.Search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[") + "%");
            }
            var where = string.Join(" AND ", clauses);
            // FilteredTotals applies the full filter but ignores paging, and HasMore relies on
            // that.
            response.FilteredTotals = await AggregateAsync(db, tx, where, args.ToArray());
            // With Limit 0 and no export, only the totals are filled and Issues stays empty.
            if (export || query.Limit > 0)
            {
                // Ordering ends on IssueId, so pages neither overlap nor skip rows when the other
                // sort keys tie.
                var sql = "SELECT i.* FROM [Ixrovik.Tasks.GoalIssues] i WHERE " + where + " ORDER BY CASE i.Severity WHEN 'critical' THEN 0 WHEN 'high' THEN 1 WHEN 'medium' THEN 2 WHEN 'low' THEN 3 ELSE 4 END,i.SubjectLabel,i.CategoryKey,i.IssueId";
                // Export reads every row. Otherwise Page is 1-based: Page 3 with Limit 20 skips 40
                // rows and fetches 20. The paging pairs are added after FilteredTotals has run, so
                // they never reach the aggregate.
                if (!export) { sql += " OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY"; P("@offset", (query.Page - 1) * query.Limit); P("@limit", query.Limit); }
                using (var cmd = Command(db, tx, sql, args.ToArray()))
                using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) response.Issues.Add(Map(r));
                // Links are loaded in the same transaction, so they match the issues just read.
                await ReadLinksAsync(db, tx, response.Issues);
            }
            // Example: Page 3, Limit 20 and 75 filtered issues give 60 < 75, so HasMore is true.
            response.HasMore = !export && query.Limit > 0 && query.Page * query.Limit < response.FilteredTotals.Total;
            return response;
        }, requireConsistent: export);
        // Copies the consistency outcome onto the response; for an export, an inconsistent read
        // has already thrown.
        fetched.Value.Consistent = fetched.Consistent;
        fetched.Value.Revisions = fetched.Revisions;
        // IssueRevision is reported only for the query's own goal, and only if that goal was
        // found; otherwise it is 0.
        fetched.Value.IssueRevision = query.GoalId.HasValue && fetched.Revisions.TryGetValue(query.GoalId.Value, out var revision) ? revision : 0;
        return fetched.Value;
    }

    internal static async Task<List<Guid>> LockGoalsAsync(SqlConnection db, SqlTransaction tx, IEnumerable<Guid> ids)
    {
        // Resolve every goal's project first (brief goal read locks, released at commit) so all
        // operation types lock project-then-goal in one consistent order. GoalId order within a
        // project is the single control for multi-goal operations.
        var scope = new Dictionary<Guid, Guid>();
        // Ids with no goal row are dropped silently; they are neither locked nor returned.
        foreach (var id in ids.Distinct())
        using (var cmd = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@id", "@id", id))
            if (await cmd.ExecuteScalarAsync() is Guid projectId) scope[id] = projectId;
        // Projects are locked in Guid order, so two callers with overlapping projects request them
        // in the same sequence.
        foreach (var project in scope.Values.Distinct().OrderBy(p => p)) await LockProjectAsync(db, tx, project);
        // Example: G2 and G3 in project P1 and G1 in project P2, with P1 sorting first. Projects
        // P1 and P2 are locked, then goals G2, G3 and G1, assuming G2 sorts before G3.
        var ordered = scope.OrderBy(p => p.Value).ThenBy(p => p.Key).Select(p => p.Key).ToList();
        // LockGoalAsync locks each goal's project again, a lock this transaction already holds,
        // then the goal row. It throws if a goal has vanished since the first read.
        foreach (var goal in ordered) await LockGoalAsync(db, tx, goal);
        return ordered;
    }

    /// <summary>
    /// Computes one summary row for the rows matching where, and args are the pairs that clause
    /// binds. Disposition and severity names go into the SQL as literals from fixed lists.
    /// </summary>
    private static async Task<IssueSummary> AggregateAsync(SqlConnection db, SqlTransaction tx, string where, object[] args)
    {
        var sql = new List<string> { "COUNT(*) AS Total" };
        // SUM over no rows is NULL, so COALESCE turns each count into 0 for an empty scope;
        // COUNT(*) already gives 0.
        foreach (var d in new[] { "Open", "AwaitingConfirmation", "Resolved", "Dismissed" })
            sql.Add("COALESCE(SUM(CASE WHEN i.Disposition='" + d + "' THEN 1 ELSE 0 END),0) AS [" + d + "]");
        sql.Add("COALESCE(SUM(CASE WHEN i.Disposition IN ('Open','AwaitingConfirmation') AND NeedsHumanReview=1 THEN 1 ELSE 0 END),0) AS NeedsReview");
        // Resolved and dismissed rows yield NULL here, which COUNT DISTINCT ignores. Only subjects
        // with an unresolved issue are counted, each type:key pair once.
        sql.Add("COUNT(DISTINCT CASE WHEN i.Disposition IN ('Open','AwaitingConfirmation') THEN i.SubjectType+':'+i.SubjectKey END) AS Subjects");
        // Each severity becomes a column named after it and is read back by that same name into
        // UnresolvedBySeverity.
        foreach (var severity in IssueLifecycle.Severities)
            sql.Add("COALESCE(SUM(CASE WHEN i.Disposition IN ('Open','AwaitingConfirmation') AND i.Severity='" + severity + "' THEN 1 ELSE 0 END),0) AS " + severity);
        using var cmd = Command(db, tx, "SELECT " + string.Join(",", sql) + " FROM [Ixrovik.Tasks.GoalIssues] i WHERE " + where, args);
        using var r = await cmd.ExecuteReaderAsync();
        // An aggregate without GROUP BY always returns exactly one row, so the result of ReadAsync
        // is not checked.
        await r.ReadAsync();
        return new IssueSummary { Total=(int)r["Total"], Open=(int)r["Open"], AwaitingConfirmation=(int)r["AwaitingConfirmation"],
            Resolved=(int)r["Resolved"], Dismissed=(int)r["Dismissed"], NeedsHumanReview=(int)r["NeedsReview"], SubjectsWithUnresolvedIssues=(int)r["Subjects"],
            UnresolvedBySeverity=IssueLifecycle.Severities.ToDictionary(s=>s, s=>(int)r[s]) };
    }

    /// <summary>Lock project -> goal for the task's CURRENT linked goals, preserving project ->
    /// goal order (never acquire a project lock after a goal lock within a transaction). Returns the
    /// verified-locked goal set; empty if the task is gone.</summary>
    internal static async Task<List<Guid>> PrepareTaskMutationAsync(SqlConnection db, SqlTransaction tx, Guid taskId)
    {
        Guid projectId;
        using (var cmd = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks] WHERE TaskId=@id", "@id", taskId))
        {
            var value = await cmd.ExecuteScalarAsync();
            // A missing task yields an empty list and takes no locks.
            if (value == null) return [];
            projectId = (Guid)value;
        }
        var goals = await LinkedGoalsAsync(db, tx, taskId);
        // A task with no linked goals also returns before taking any lock.
        if (goals.Count == 0) return goals;
        // Locks the task's project, then each goal in the GoalId order that LinkedGoalsAsync
        // returns; LockGoalAsync also locks each goal's own project.
        await LockProjectAsync(db, tx, projectId);
        foreach (var goal in goals) await LockGoalAsync(db, tx, goal);
        // The links are read again after locking, so the result reflects any link change committed
        // while the locks were awaited.
        return await LinkedGoalsAsync(db, tx, taskId);
    }

    /// <summary>Deactivates the issue's active links whose task was already completed and records
    /// each in the issue history.</summary>
    internal static async Task RetireCompletedLinksAsync(SqlConnection db, SqlTransaction tx, GoalIssue issue, string actor, string actorType)
    {
        // Takes only active links whose task has completed; ToList fixes that set before the loop
        // changes Active.
        foreach (var link in issue.TaskLinks.Where(l => l.Active && l.CompletedAt != null).ToList())
        {
            // Both the database row and the in-memory link are updated, keeping issue.TaskLinks in
            // step with the table for the rest of the caller's work.
            await ExecuteAsync(db, tx, "UPDATE [Ixrovik.Tasks.GoalIssueTaskLinks] SET Active=0 WHERE LinkId=@id", "@id", link.LinkId);
            link.Active = false;
            // The history row repeats the current disposition as previous, because retiring a link
            // does not change it. No revision is bumped here.
            await HistoryAsync(db, tx, issue, "LinkRetired", issue.Disposition, actor, actorType,
                "Task completed before the issue was reopened", link.OriginalTaskId);
        }
    }

    /// <summary>
    /// Lists each distinct goal that has an issue linked to the task, whether the link is active or
    /// not, in GoalId order. Links detached by a task deletion have TaskId NULL and are not found.
    /// </summary>
    private static async Task<List<Guid>> LinkedGoalsAsync(SqlConnection db, SqlTransaction tx, Guid taskId)
    {
        var goals = new List<Guid>();
        using (var cmd = Command(db, tx, @"SELECT DISTINCT i.GoalId FROM [Ixrovik.Tasks.GoalIssueTaskLinks] l
                JOIN [Ixrovik.Tasks.GoalIssues] i ON i.IssueId=l.IssueId WHERE l.TaskId=@id ORDER BY i.GoalId", "@id", taskId))
        using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) goals.Add(r.GetGuid(0));
        return goals;
    }

    /// <summary>
    /// Applies a task state transition to its linked issues. Complete records proof and awaits
    /// confirmation; reopen returns to Open; delete detaches. Each affected goal's issue revision is
    /// bumped, and the bumped revisions are returned. Unlinked tasks are unaffected.
    /// </summary>
    internal static async Task<List<IssueGoalRevision>> ApplyTaskStateAsync(SqlConnection db, SqlTransaction tx, Guid taskId, string previous, string current, string actor, IEnumerable<Guid> goals, bool deleting = false)
    {
        var bumped = new List<IssueGoalRevision>();
        if (!deleting && (previous == current || (previous != "Done" && current != "Done"))) return bumped;
        foreach (var goal in goals)
        {
            var rows = new List<GoalIssue>();
            // Loads only this goal's issues that have an active link to the task; inactive links
            // are left alone.
            using (var cmd = Command(db, tx, @"SELECT i.* FROM [Ixrovik.Tasks.GoalIssues] i
                    WHERE i.GoalId=@goal AND EXISTS(SELECT 1 FROM [Ixrovik.Tasks.GoalIssueTaskLinks] l WHERE l.IssueId=i.IssueId AND l.TaskId=@task AND l.Active=1)", "@goal", goal, "@task", taskId))
            using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) rows.Add(Map(r));
            await ReadLinksAsync(db, tx, rows);
            var changed = false;
            foreach (var issue in rows)
            {
                // The SQL already required an active link, so this finds that same link in memory.
                var link = issue.TaskLinks.FirstOrDefault(l => l.TaskId == taskId && l.Active);
                if (link == null) continue;
                var was = issue.Disposition;
                // Completion stamps CompletedAt. Only Open issues move to AwaitingConfirmation;
                // other dispositions stay as they are.
                if (!deleting && current == "Done")
                {
                    await ExecuteAsync(db, tx, "UPDATE [Ixrovik.Tasks.GoalIssueTaskLinks] SET CompletedAt=SYSUTCDATETIME() WHERE LinkId=@id", "@id", link.LinkId);
                    if (was == "Open") issue.Disposition = "AwaitingConfirmation";
                }
                else if (deleting || previous == "Done")
                {
                    // Reopening or deleting clears CompletedAt and sends AwaitingConfirmation back
                    // to Open; Resolved or Dismissed issues keep their disposition.
                    await ExecuteAsync(db, tx, "UPDATE [Ixrovik.Tasks.GoalIssueTaskLinks] SET CompletedAt=NULL WHERE LinkId=@id", "@id", link.LinkId);
                    if (was == "AwaitingConfirmation") issue.Disposition = "Open";
                }
                // Every matched issue is saved and gets a history row, even when its disposition
                // did not change.
                issue.UpdatedAt = DateTime.UtcNow; issue.UpdatedBy = actor; issue.UpdatedByType = "Task";
                await SaveAsync(db, tx, issue, false);
                // deleting takes precedence when the action is named.
                await HistoryAsync(db, tx, issue, deleting ? "TaskDeleted" : current == "Done" ? "TaskCompleted" : "TaskReopened", was, actor, "Task", null, taskId);
                changed = true;
            }
            // The goal's revision is bumped once, however many issues changed, which tells
            // ConsistentReadAsync readers that the goal moved.
            if (changed)
            {
                var revision = await BumpAsync(db, tx, goal);
                using var cmd = Command(db, tx, "SELECT ProjectId FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@id", "@id", goal);
                // The project id is read only for the returned record.
                var project = (Guid)await cmd.ExecuteScalarAsync();
                bumped.Add(new IssueGoalRevision { GoalId = goal, ProjectId = project, IssueRevision = revision });
            }
        }
        // Once all goals are handled, every link to the deleted task is detached: TaskId is
        // cleared and the link deactivated. OriginalTaskId keeps the reference that the history
        // and the TaskId filter in QueryAsync use.
        if (deleting) await ExecuteAsync(db, tx, "UPDATE [Ixrovik.Tasks.GoalIssueTaskLinks] SET TaskId=NULL,Active=0 WHERE TaskId=@id", "@id", taskId);
        return bumped;
    }
}
