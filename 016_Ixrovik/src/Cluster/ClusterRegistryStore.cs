/*
 * Keeps the cluster's current-state registry in SQL Server tables: instance heartbeats, browser
 * sessions, topic subscriptions and replay nonces. Each public method builds parameterized T-SQL
 * and hands it to one of the private runners (ExecuteNonQuery, ExecuteScalar, QueryInstances,
 * QuerySessions). Each runner opens a fresh connection from CreateRegistryConnection inside
 * ClusterRegistryRetry.Execute, so no connection or transaction outlives a call. Liveness is
 * judged in the database by comparing LastHeartbeatUtc with SYSUTCDATETIME minus a ttl in whole
 * seconds, so every server is measured against one clock. Stale-instance pruning and browser
 * ownership run on one connection in one transaction, and subscriptions are always deleted before
 * the sessions that their subqueries read. Batch heartbeats travel as table-valued parameters
 * built from DataTables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using Ixrovik.Services;

namespace Ixrovik.Cluster
{
    // SQL-backed implementation for the small current-state registry tables.
    // The table types used by the batch heartbeat statements must exist
    // before this store is used.  Runtime does not issue DDL.
    public sealed class ClusterRegistryStore : IClusterRegistryStore
    {
        /// <summary>
        /// Source of every connection this store opens, set once by the constructor; every runner
        /// disposes the connections it obtains from it.
        /// </summary>
        private readonly IDbConnectionFactory _connectionFactory;

        // Minimum age of a session heartbeat before TouchSession refreshes it
        // again, so transport liveness touches are rate limited.
        public const int TouchRefreshAfterSeconds = 15;

        /// <summary>
        /// Wraps the connection string in a ConnectionStringDbConnectionFactory and chains to the
        /// factory constructor.
        /// </summary>
        public ClusterRegistryStore(string connectionString)
            : this(new ConnectionStringDbConnectionFactory(connectionString))
        {
        }

        public ClusterRegistryStore(IDbConnectionFactory connectionFactory)
        {
            // A missing factory fails here, at construction, rather than on the first registry
            // call.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// Every registry command gets its connection here, unopened; each caller opens it itself.
        /// </summary>
        private DbConnection CreateRegistryConnection()
        {
            var connection = _connectionFactory.CreateConnection();
            // A connection whose type's full name contains SqlConnection, compared
            // case-insensitively, gets Enlist=false so it does not join an ambient
            // System.Transactions transaction. Registry writes therefore commit on their own even
            // when the caller runs inside a TransactionScope. Other provider types are returned
            // unchanged, and a null FullName makes the comparison false.
            if (connection.GetType().FullName?.IndexOf("SqlConnection", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The builder round-trips the existing keys, so only Enlist is added or
                // overwritten in the connection string.
                var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
                builder["Enlist"] = false;
                connection.ConnectionString = builder.ConnectionString;
            }
            return connection;
        }

        /// <summary>
        /// Writes one row per InstanceId: the MERGE updates the existing row or inserts a new one,
        /// and both branches stamp LastHeartbeatUtc from the database clock. A null registration or
        /// a blank InstanceId is ignored.
        /// </summary>
        public void UpsertInstanceHeartbeat(ClusterInstanceRegistration registration)
        {
            if (registration == null || string.IsNullOrWhiteSpace(registration.InstanceId)) return;
            const string sql = @"
MERGE [dbo].[Ixrovik.InstanceRegistry] AS target
USING (SELECT @InstanceId AS InstanceId) AS source
ON target.[InstanceId] = source.[InstanceId]
WHEN MATCHED THEN UPDATE SET
    [Type] = @Type,
    [BaseUrl] = @BaseUrl,
    [Status] = @Status,
    [LastHeartbeatUtc] = SYSUTCDATETIME(),
    [LastSeenMachineName] = @LastSeenMachineName,
    [PublicSigningKey] = @PublicSigningKey,
    [SigningKeyId] = @SigningKeyId,
    [CapabilitiesJson] = @CapabilitiesJson,
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    ([InstanceId], [Type], [BaseUrl], [Status], [LastHeartbeatUtc], [LastSeenMachineName], [PublicSigningKey], [SigningKeyId], [CapabilitiesJson])
VALUES
    (@InstanceId, @Type, @BaseUrl, @Status, SYSUTCDATETIME(), @LastSeenMachineName, @PublicSigningKey, @SigningKeyId, @CapabilitiesJson);";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@InstanceId", registration.InstanceId);
                // Blank Type falls back to "cm" and blank Status to "active". The status default
                // matters because GetLiveInstances and GetLiveInstance only return rows whose
                // Status is 'active'.
                Add(cmd, "@Type", string.IsNullOrWhiteSpace(registration.Type) ? "cm" : registration.Type);
                // A null BaseUrl, key or capability value is stored as SQL NULL through Add. An
                // instance with no BaseUrl is kept, but it never appears in GetLiveInstances.
                Add(cmd, "@BaseUrl", registration.BaseUrl);
                Add(cmd, "@Status", string.IsNullOrWhiteSpace(registration.Status) ? "active" : registration.Status);
                Add(cmd, "@LastSeenMachineName", registration.LastSeenMachineName);
                Add(cmd, "@PublicSigningKey", registration.PublicSigningKey);
                Add(cmd, "@SigningKeyId", registration.SigningKeyId);
                Add(cmd, "@CapabilitiesJson", registration.CapabilitiesJson);
            });
        }

        /// <summary>
        /// Flags the instance inactive without touching LastHeartbeatUtc. That makes it prunable by
        /// DeleteStaleInstance at once, regardless of ttl. An unknown id updates nothing.
        /// </summary>
        public void MarkInstanceInactive(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return;
            const string sql = @"
UPDATE [dbo].[Ixrovik.InstanceRegistry]
SET [Status] = 'inactive', [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE [InstanceId] = @InstanceId;";
            ExecuteNonQuery(sql, cmd => Add(cmd, "@InstanceId", instanceId));
        }

        /// <summary>
        /// Removes one instance and everything that hangs off it, but only after a locked check in
        /// the same transaction. The check requires that the instance is not currentInstanceId and
        /// is either not 'active' or has missed its ttl. Returns the number of InstanceRegistry
        /// rows deleted, or 0 when the id is blank or the check fails.
        /// </summary>
        public int DeleteStaleInstance(string instanceId, TimeSpan ttl, string currentInstanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return 0;
            // Rounds ttl up to whole seconds with a floor of 1. For example, 90.2 s gives 91, and
            // a zero or negative ttl gives 1, so the cutoff always lies at least one second in the
            // past.
            var thresholdSeconds = (int)Math.Max(1, Math.Ceiling(ttl.TotalSeconds));
            return ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                connection.Open();
                // ReadCommitted is enough here because the guard's UPDLOCK/HOLDLOCK hints lock the
                // instance row, or the key range where it would be, until commit. A heartbeat
                // MERGE for that instance therefore cannot revive it between the check and the
                // deletes.
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                bool shouldPrune;
                // The guard compares Status case-insensitively and treats NULL as ''. So 'Active'
                // counts as live, while a NULL status counts as prunable. A NULL
                // @CurrentInstanceId disables the self-protection clause.
                using (var guard = connection.CreateTextCommand(@"
SELECT 1
FROM [dbo].[Ixrovik.InstanceRegistry] WITH (UPDLOCK, HOLDLOCK)
WHERE [InstanceId] = @InstanceId
  AND (@CurrentInstanceId IS NULL OR [InstanceId] <> @CurrentInstanceId)
  AND (
      LOWER(ISNULL([Status], '')) <> 'active'
      OR [LastHeartbeatUtc] < DATEADD(second, -@TtlSeconds, SYSUTCDATETIME())
  );", transaction))
                {
                    Add(guard, "@InstanceId", instanceId);
                    Add(guard, "@CurrentInstanceId", currentInstanceId);
                    Add(guard, "@TtlSeconds", thresholdSeconds);
                    // ExecuteScalar yields null when no row qualifies, so any returned value means
                    // the instance may be pruned.
                    shouldPrune = guard.ExecuteScalar() != null;
                }
                if (!shouldPrune)
                {
                    // Ends the transaction explicitly on the no-op path, which releases the
                    // guard's locks straight away.
                    transaction.Rollback();
                    return 0;
                }
                // Subscriptions go first because this DELETE finds the instance's sessions through
                // SessionRegistry. It also removes subscriptions whose own InstanceId matches,
                // even when their session row names another instance.
                using (var command = connection.CreateTextCommand(@"
DELETE FROM [dbo].[Ixrovik.SubscriptionRegistry]
WHERE [InstanceId] = @InstanceId
   OR [SessionId] IN (
       SELECT [SessionId]
       FROM [dbo].[Ixrovik.SessionRegistry]
       WHERE [InstanceId] = @InstanceId
   );", transaction))
                {
                    Add(command, "@InstanceId", instanceId);
                    command.ExecuteNonQuery();
                }
                // Sessions are removed after their subscriptions and before the instance row,
                // keeping the three deletes in dependency order.
                using (var command = connection.CreateTextCommand(@"
DELETE FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [InstanceId] = @InstanceId;", transaction))
                {
                    Add(command, "@InstanceId", instanceId);
                    command.ExecuteNonQuery();
                }
                int deleted;
                using (var command = connection.CreateTextCommand(@"
DELETE FROM [dbo].[Ixrovik.InstanceRegistry]
WHERE [InstanceId] = @InstanceId;", transaction))
                {
                    Add(command, "@InstanceId", instanceId);
                    deleted = command.ExecuteNonQuery();
                }
                // Commit makes the three deletes visible together; an exception before this point
                // leaves all three tables as they were.
                transaction.Commit();
                return deleted;
            });
        }

        /// <summary>
        /// Lists every instance row regardless of status or age, most recent heartbeat first. A
        /// NULL LastHeartbeatUtc is read back as DateTime.MinValue.
        /// </summary>
        public IReadOnlyList<ClusterInstanceRoute> GetRegisteredInstances()
        {
            const string sql = @"
SELECT [InstanceId], [Type], [BaseUrl], [Status], [LastHeartbeatUtc], [LastSeenMachineName], [PublicSigningKey], [SigningKeyId], [CapabilitiesJson]
FROM [dbo].[Ixrovik.InstanceRegistry]
ORDER BY [LastHeartbeatUtc] DESC;";
            return QueryInstances(sql, null);
        }

        /// <summary>
        /// Live means Status 'active', a non-blank BaseUrl and a heartbeat no older than ttl
        /// rounded up to whole seconds. For example, ttl 89.1 s keeps heartbeats from the last 90
        /// s. The result never holds an instance without an address.
        /// </summary>
        public IReadOnlyList<ClusterInstanceRoute> GetLiveInstances(TimeSpan ttl)
        {
            const string sql = @"
SELECT [InstanceId], [Type], [BaseUrl], [Status], [LastHeartbeatUtc], [LastSeenMachineName], [PublicSigningKey], [SigningKeyId], [CapabilitiesJson]
FROM [dbo].[Ixrovik.InstanceRegistry]
WHERE [Status] = 'active'
  AND [BaseUrl] IS NOT NULL
  AND LTRIM(RTRIM([BaseUrl])) <> ''
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            return QueryInstances(sql, cmd => Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds)));
        }

        /// <summary>
        /// Same status and heartbeat test as GetLiveInstances for a single id, but BaseUrl is not
        /// checked. Returns null for a blank id or when no row qualifies; otherwise returns the
        /// first row read.
        /// </summary>
        public ClusterInstanceRoute GetLiveInstance(string instanceId, TimeSpan ttl)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return null;
            const string sql = @"
SELECT [InstanceId], [Type], [BaseUrl], [Status], [LastHeartbeatUtc], [LastSeenMachineName], [PublicSigningKey], [SigningKeyId], [CapabilitiesJson]
FROM [dbo].[Ixrovik.InstanceRegistry]
WHERE [InstanceId] = @InstanceId
  AND [Status] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            var rows = QueryInstances(sql, cmd =>
            {
                Add(cmd, "@InstanceId", instanceId);
                Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
            });
            return rows.Count == 0 ? null : rows[0];
        }

        /// <summary>
        /// Single-session heartbeat; a null registration, an empty SessionId or a blank InstanceId
        /// is ignored. An unseen id is inserted as 'active'. An existing row is rewritten only when
        /// its refresh window has passed, its ConnectionState disagrees with IsRevoked, or an
        /// identity column changed. Frequent heartbeats with unchanged data therefore leave the row
        /// as it is.
        /// </summary>
        public void UpsertSession(ClusterSessionRegistration registration)
        {
            if (registration == null || registration.SessionId == Guid.Empty || string.IsNullOrWhiteSpace(registration.InstanceId)) return;
            // Fresh session context is authoritative.  We do not reject or
            // replace merely because the browser already has a live owner;
            // invalidation is an explicit revocation/login-state concern.
            const string sql = @"
MERGE [dbo].[Ixrovik.SessionRegistry] AS target
USING (SELECT @SessionId AS SessionId) AS source
ON target.[SessionId] = source.[SessionId]
WHEN MATCHED AND (
    @RefreshAfterMs <= 0
    OR target.[LastHeartbeatUtc] < DATEADD(millisecond, -@RefreshAfterMs, SYSUTCDATETIME())
    OR target.[ConnectionState] <> CASE WHEN target.[IsRevoked] = 1 THEN N'revoked' ELSE N'active' END
    OR EXISTS (
        SELECT target.[InstanceId] COLLATE Latin1_General_BIN2, target.[SubjectId] COLLATE Latin1_General_BIN2,
               target.[UserId] COLLATE Latin1_General_BIN2, target.[BrowserId] COLLATE Latin1_General_BIN2,
               target.[ConsumesLicenseSeat], target.[LastSeenMachineName] COLLATE Latin1_General_BIN2
        EXCEPT
        SELECT @InstanceId COLLATE Latin1_General_BIN2, @SubjectId COLLATE Latin1_General_BIN2,
               @UserId COLLATE Latin1_General_BIN2, @BrowserId COLLATE Latin1_General_BIN2,
               @ConsumesLicenseSeat, @LastSeenMachineName COLLATE Latin1_General_BIN2)
) THEN UPDATE SET
	    [InstanceId] = @InstanceId,
	    [SubjectId] = @SubjectId,
	    [UserId] = @UserId,
    [BrowserId] = @BrowserId,
    [LastHeartbeatUtc] = SYSUTCDATETIME(),
    [IsRevoked] = CASE
	        WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN 0
        WHEN target.[IsRevoked] = 1 THEN 1
        ELSE 0
    END,
	    [RevokedReason] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedReason] END,
	    [RevokedAtUtc] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedAtUtc] END,
	    [RevokedBy] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedBy] END,
	    [RevocationSource] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevocationSource] END,
    [ConnectionState] = CASE
	        WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN 'active'
        WHEN target.[IsRevoked] = 1 THEN 'revoked'
        ELSE 'active'
    END,
    [ConsumesLicenseSeat] = @ConsumesLicenseSeat,
    [LastSeenMachineName] = @LastSeenMachineName,
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
	    ([SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConnectedSinceUtc], [LastHeartbeatUtc], [ConnectionState], [ConsumesLicenseSeat], [LastSeenMachineName])
	VALUES
	    (@SessionId, @InstanceId, @SubjectId, @UserId, @BrowserId, @ConnectedSinceUtc, SYSUTCDATETIME(), 'active', @ConsumesLicenseSeat, @LastSeenMachineName);";
            // The WHEN MATCHED guard uses EXCEPT because EXCEPT treats two NULLs as equal. The
            // binary collation makes the comparison case- and accent-sensitive, so 'Chrome'
            // against 'chrome' counts as a change. When the update runs, two cases clear every
            // revocation column and set 'active': a different SubjectId, or a different UserId
            // while both SubjectIds are NULL. Otherwise a revoked row stays revoked and its
            // ConnectionState is set to 'revoked'.
            ExecuteNonQuery(sql, cmd =>
            {
                // A row left 'disconnected' by MarkSessionDisconnected has IsRevoked 0 but a state
                // other than 'active'. The next heartbeat therefore always passes the guard and
                // returns the row to 'active'.
                Add(cmd, "@SessionId", registration.SessionId);
                Add(cmd, "@InstanceId", registration.InstanceId);
                // Example: a row revoked under SubjectId 's1' that receives a heartbeat with
                // SubjectId 's2' comes back with IsRevoked 0, the four revocation columns NULL,
                // and state 'active'. The same heartbeat with 's1' keeps IsRevoked 1 and writes
                // 'revoked'.
                Add(cmd, "@SubjectId", registration.SubjectId);
                Add(cmd, "@UserId", registration.UserId);
                Add(cmd, "@BrowserId", registration.BrowserId);
                // A default ConnectedSinceUtc is replaced by this server's current UTC time. The
                // value is used only by the INSERT branch, so an existing row keeps its original
                // connect time.
                Add(cmd, "@ConnectedSinceUtc", registration.ConnectedSinceUtc == default ? DateTime.UtcNow : registration.ConnectedSinceUtc);
                Add(cmd, "@ConsumesLicenseSeat", registration.ConsumesLicenseSeat);
                Add(cmd, "@LastSeenMachineName", registration.LastSeenMachineName);
                // Converted by RefreshAfterMilliseconds. A value of 0, produced by a zero or
                // negative window, makes the MERGE rewrite the matched row on every call.
                Add(cmd, "@RefreshAfterMs", RefreshAfterMilliseconds(registration.HeartbeatRefreshAfter));
            });
        }

        /// <summary>
        /// Derives the heartbeat refresh window as one third of ttl using integer tick division.
        /// For example, ttl 90 s gives 30 s and ttl 100 ms gives about 33.3 ms. A zero or negative
        /// ttl gives TimeSpan.Zero, which RefreshAfterMilliseconds turns into 0, so every heartbeat
        /// rewrites the row.
        /// </summary>
        public static TimeSpan HeartbeatRefreshWindow(TimeSpan ttl)
        {
            return ttl > TimeSpan.Zero
                ? TimeSpan.FromTicks(ttl.Ticks / 3)
                : TimeSpan.Zero;
        }

        /// <summary>
        /// Converts the window to whole milliseconds for DATEADD, truncating fractions (30.0009 s
        /// gives 30000). Anything of int.MaxValue ms or more is clamped to int.MaxValue so the cast
        /// cannot overflow, and a non-positive window gives 0.
        /// </summary>
        private static int RefreshAfterMilliseconds(TimeSpan refreshAfter)
        {
            if (refreshAfter <= TimeSpan.Zero) return 0;
            return refreshAfter.TotalMilliseconds >= int.MaxValue
                ? int.MaxValue
                : (int)refreshAfter.TotalMilliseconds;
        }

        private static int RefreshAfterMilliseconds(IEnumerable<ClusterSessionRegistration> rows)
        {
            var values = rows.Select(row => RefreshAfterMilliseconds(row.HeartbeatRefreshAfter)).ToList();
            return values.Count == 0 ? 0 : values.Min();
        }

        /// <summary>
        /// Batch form of UpsertSession, using the same validation: null rows, empty ids and blank
        /// InstanceIds are dropped. When an id repeats, Last keeps the occurrence that came latest
        /// in the input. The survivors go to a single MERGE as one table-valued parameter, and
        /// empty input returns without connecting.
        /// </summary>
        public void UpsertSessions(IEnumerable<ClusterSessionRegistration> registrations)
        {
            // Collapse a caller's repeated ID so the set-based MERGE never
            // receives an ambiguous source row.
            var rows = (registrations ?? Enumerable.Empty<ClusterSessionRegistration>())
                .Where(row => row != null && row.SessionId != Guid.Empty && !string.IsNullOrWhiteSpace(row.InstanceId))
                .GroupBy(row => row.SessionId)
                .Select(group => group.Last())
                .ToList();
            if (rows.Count == 0) return;
            // Connection and command are created inside the lambda, so any re-run of it starts
            // from a new connection.
            ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(@"
MERGE [dbo].[Ixrovik.SessionRegistry] AS target
USING @Sessions AS source
ON target.[SessionId] = source.[SessionId]
WHEN MATCHED AND (
    @RefreshAfterMs <= 0
    OR target.[LastHeartbeatUtc] < DATEADD(millisecond, -@RefreshAfterMs, SYSUTCDATETIME())
    OR target.[ConnectionState] <> CASE WHEN target.[IsRevoked] = 1 THEN N'revoked' ELSE N'active' END
    OR EXISTS (
        SELECT target.[InstanceId] COLLATE Latin1_General_BIN2, target.[SubjectId] COLLATE Latin1_General_BIN2,
               target.[UserId] COLLATE Latin1_General_BIN2, target.[BrowserId] COLLATE Latin1_General_BIN2,
               target.[ConsumesLicenseSeat], target.[LastSeenMachineName] COLLATE Latin1_General_BIN2
        EXCEPT
        SELECT source.[InstanceId] COLLATE Latin1_General_BIN2, source.[SubjectId] COLLATE Latin1_General_BIN2,
               source.[UserId] COLLATE Latin1_General_BIN2, source.[BrowserId] COLLATE Latin1_General_BIN2,
               source.[ConsumesLicenseSeat], source.[LastSeenMachineName] COLLATE Latin1_General_BIN2)
) THEN UPDATE SET
    [InstanceId] = source.[InstanceId],
	[SubjectId] = source.[SubjectId],
    [UserId] = source.[UserId],
    [BrowserId] = source.[BrowserId],
    [LastHeartbeatUtc] = SYSUTCDATETIME(),
    [IsRevoked] = CASE
		WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '')
			OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL
				AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN 0
        WHEN target.[IsRevoked] = 1 THEN 1
        ELSE 0
    END,
	[RevokedReason] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '') OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN NULL ELSE target.[RevokedReason] END,
	[RevokedAtUtc] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '') OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN NULL ELSE target.[RevokedAtUtc] END,
	[RevokedBy] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '') OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN NULL ELSE target.[RevokedBy] END,
	[RevocationSource] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '') OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN NULL ELSE target.[RevocationSource] END,
    [ConnectionState] = CASE
		WHEN ISNULL(target.[SubjectId], '') <> ISNULL(source.[SubjectId], '')
			OR (target.[SubjectId] IS NULL AND source.[SubjectId] IS NULL
				AND ISNULL(target.[UserId], '') <> ISNULL(source.[UserId], '')) THEN 'active'
        WHEN target.[IsRevoked] = 1 THEN 'revoked'
        ELSE 'active'
    END,
    [ConsumesLicenseSeat] = source.[ConsumesLicenseSeat],
    [LastSeenMachineName] = source.[LastSeenMachineName],
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
	([SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConnectedSinceUtc], [LastHeartbeatUtc], [ConnectionState], [ConsumesLicenseSeat], [LastSeenMachineName])
VALUES
	(source.[SessionId], source.[InstanceId], source.[SubjectId], source.[UserId], source.[BrowserId], source.[ConnectedSinceUtc], SYSUTCDATETIME(), 'active', source.[ConsumesLicenseSeat], source.[LastSeenMachineName]);");
                // The DataTable rows become the MERGE's source alias. The SQL otherwise mirrors
                // UpsertSession, with source columns in place of scalar parameters.
                AddStructured(command, "@Sessions", "[dbo].[Ixrovik.SessionHeartbeatList]", ToSessionHeartbeatTable(rows));
                // Every row in the batch is judged against the smallest refresh window among them.
                Add(command, "@RefreshAfterMs", RefreshAfterMilliseconds(rows));
                connection.Open();
                command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Transport liveness touch. It advances LastHeartbeatUtc only for a non-revoked row owned
        /// by instanceId whose heartbeat is older than TouchRefreshAfterSeconds. Touches arriving
        /// every second therefore write at most about once per 15 s. It changes neither
        /// ConnectionState nor any identity column, and a row owned by another instance is left
        /// alone.
        /// </summary>
        public void TouchSession(Guid sessionId, string instanceId)
        {
            if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(instanceId)) return;
            const string sql = @"
UPDATE [dbo].[Ixrovik.SessionRegistry]
SET [LastHeartbeatUtc] = SYSUTCDATETIME(), [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE [SessionId] = @SessionId
  AND [InstanceId] = @InstanceId
  AND [IsRevoked] = 0
  AND [LastHeartbeatUtc] < DATEADD(second, -@TouchRefreshSeconds, SYSUTCDATETIME());";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@SessionId", sessionId);
                Add(cmd, "@InstanceId", instanceId);
                Add(cmd, "@TouchRefreshSeconds", TouchRefreshAfterSeconds);
            });
        }

        /// <summary>
        /// Sets ConnectionState to 'disconnected' but keeps the row and its heartbeat. Live
        /// queries, which require 'active', drop the session at once, while DeleteStaleSessions
        /// removes it only after the age threshold. A null instanceId matches whatever instance
        /// owns the session; a non-null one matches only the owner.
        /// </summary>
        public void MarkSessionDisconnected(Guid sessionId, string instanceId)
        {
            if (sessionId == Guid.Empty) return;
            const string sql = @"
UPDATE [dbo].[Ixrovik.SessionRegistry]
SET [ConnectionState] = 'disconnected',
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE [SessionId] = @SessionId
  AND (@InstanceId IS NULL OR [InstanceId] = @InstanceId);";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@SessionId", sessionId);
                Add(cmd, "@InstanceId", instanceId);
            });
        }

        /// <summary>
        /// Purges sessions whose heartbeat is older than olderThan, together with their
        /// subscriptions, and returns the number of session rows deleted.
        /// </summary>
        public int DeleteStaleSessions(TimeSpan olderThan)
        {
            // olderThan is rounded up to whole seconds with a floor of 60. For example, 30 s
            // becomes 60 and 125.4 s becomes 126, so a small or zero argument cannot delete
            // sessions that heartbeated within the last minute.
            var thresholdSeconds = (int)Math.Max(60, Math.Ceiling(olderThan.TotalSeconds));
            const string subscriptionSql = @"
DELETE FROM [dbo].[Ixrovik.SubscriptionRegistry]
WHERE [SessionId] IN (
    SELECT [SessionId]
    FROM [dbo].[Ixrovik.SessionRegistry]
    WHERE [LastHeartbeatUtc] < DATEADD(second, -@ThresholdSeconds, SYSUTCDATETIME())
);";
            return ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                connection.Open();
                // The subscription DELETE must run first because it selects the stale sessions
                // from SessionRegistry. Run after the session DELETE, its subquery would no longer
                // find them.
                using (var command = connection.CreateTextCommand(subscriptionSql))
                {
                    Add(command, "@ThresholdSeconds", thresholdSeconds);
                    command.ExecuteNonQuery();
                }
                using (var command = connection.CreateTextCommand(@"
DELETE FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [LastHeartbeatUtc] < DATEADD(second, -@ThresholdSeconds, SYSUTCDATETIME());"))
                {
                    Add(command, "@ThresholdSeconds", thresholdSeconds);
                    // The returned count covers session rows only; removed subscriptions are not
                    // included.
                    return command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Clears revocation on a session and marks it 'active' with a fresh heartbeat. The WHERE
        /// clause only matches rows with something to clear, so restoring a healthy session writes
        /// nothing and leaves its heartbeat as it was. An empty id or an unknown session is a
        /// no-op.
        /// </summary>
        public void RestoreSession(Guid sessionId)
        {
            if (sessionId == Guid.Empty) return;
            const string sql = @"
UPDATE [dbo].[Ixrovik.SessionRegistry]
SET [IsRevoked] = 0,
    [RevokedReason] = NULL,
    [RevokedAtUtc] = NULL,
    [RevokedBy] = NULL,
    [RevocationSource] = NULL,
    [ConnectionState] = 'active',
    [LastHeartbeatUtc] = SYSUTCDATETIME(),
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE [SessionId] = @SessionId
  AND ([IsRevoked] = 1
    OR [ConnectionState] <> N'active'
    OR [RevokedReason] IS NOT NULL
    OR [RevokedAtUtc] IS NOT NULL
    OR [RevokedBy] IS NOT NULL
    OR [RevocationSource] IS NOT NULL);";
            ExecuteNonQuery(sql, cmd => Add(cmd, "@SessionId", sessionId));
        }

        /// <summary>
        /// Revokes unconditionally by id: sets IsRevoked, the 'revoked' state and the audit
        /// columns, and leaves LastHeartbeatUtc untouched. Earlier reason, time and CorrelationId
        /// values are overwritten. Later heartbeats for the same identity keep the row revoked. One
        /// carrying a different SubjectId, or a different UserId when both SubjectIds are NULL,
        /// clears it again.
        /// </summary>
        public void MarkSessionRevoked(Guid sessionId, string reason, string revokedBy, string source, string correlationId)
        {
            if (sessionId == Guid.Empty) return;
            const string sql = @"
UPDATE [dbo].[Ixrovik.SessionRegistry]
SET [IsRevoked] = 1,
    [RevokedReason] = @Reason,
    [RevokedAtUtc] = SYSUTCDATETIME(),
    [RevokedBy] = @RevokedBy,
    [RevocationSource] = @Source,
    [CorrelationId] = @CorrelationId,
    [ConnectionState] = 'revoked',
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE [SessionId] = @SessionId;";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@SessionId", sessionId);
                Add(cmd, "@Reason", reason);
                Add(cmd, "@RevokedBy", revokedBy);
                Add(cmd, "@Source", source);
                Add(cmd, "@CorrelationId", correlationId);
            });
        }

        /// <summary>
        /// Reads a session in any state, including revoked, disconnected or stale. Returns null for
        /// an empty id or an unknown session.
        /// </summary>
        public ClusterSessionRoute GetSession(Guid sessionId)
        {
            if (sessionId == Guid.Empty) return null;
            const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [SessionId] = @SessionId;";
            var rows = QuerySessions(sql, cmd => Add(cmd, "@SessionId", sessionId));
            return rows.Count == 0 ? null : rows[0];
        }

        /// <summary>
        /// A live session is non-revoked, 'active', and heartbeated within ttl rounded up to whole
        /// seconds. Every GetLive* session query applies these same three filters. Returns null
        /// when the id is empty or the session fails any of them.
        /// </summary>
        public ClusterSessionRoute GetLiveSession(Guid sessionId, TimeSpan ttl)
        {
            if (sessionId == Guid.Empty) return null;
            const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [SessionId] = @SessionId
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            var rows = QuerySessions(sql, cmd =>
            {
                Add(cmd, "@SessionId", sessionId);
                Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
            });
            return rows.Count == 0 ? null : rows[0];
        }

		/// <summary>
		/// Live sessions for one UserId, whatever their SubjectId. A blank userId returns an empty
		/// list without querying.
		/// </summary>
		public IReadOnlyList<ClusterSessionRoute> GetLiveSessionsForUser(string userId, TimeSpan ttl)
		{
            if (string.IsNullOrWhiteSpace(userId)) return new List<ClusterSessionRoute>();
			const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [UserId] = @UserId
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
			return QuerySessions(sql, cmd =>
			{
				Add(cmd, "@UserId", userId);
				Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
			});
		}

		/// <summary>
		/// Live sessions for one SubjectId; sessions that carry only a UserId are never returned
		/// here. A blank subjectId returns an empty list without querying.
		/// </summary>
		public IReadOnlyList<ClusterSessionRoute> GetLiveSessionsForSubject(string subjectId, TimeSpan ttl)
		{
            if (string.IsNullOrWhiteSpace(subjectId)) return new List<ClusterSessionRoute>();
			const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [SubjectId] = @SubjectId
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
			return QuerySessions(sql, cmd =>
			{
				Add(cmd, "@SubjectId", subjectId);
				Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
			});
		}

        /// <summary>
        /// All live sessions on every instance, in no particular order.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetLiveSessions(TimeSpan ttl)
        {
            const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            return QuerySessions(sql, cmd => Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds)));
        }

        /// <summary>
        /// Looks up many sessions in one round trip by joining a GuidList table-valued parameter.
        /// The ids are first stripped of Guid.Empty and duplicates, and if none remain an empty
        /// list returns without querying. Ids without a row are simply absent from the result.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetSessions(IEnumerable<Guid> sessionIds)
        {
            var ids = NormalizeSessionIds(sessionIds);
            if (ids.Count == 0) return new List<ClusterSessionRoute>();
            const string sql = @"
SELECT s.[SessionId], s.[InstanceId], s.[SubjectId], s.[UserId], s.[BrowserId], s.[ConsumesLicenseSeat], s.[LastHeartbeatUtc], s.[IsRevoked], s.[ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry] s
INNER JOIN @SessionIds ids ON s.[SessionId] = ids.[Value];";
            return QuerySessions(sql, cmd => AddStructured(cmd, "@SessionIds", "[dbo].[Ixrovik.GuidList]", ToGuidTable(ids)));
        }

        /// <summary>
        /// Same join as GetSessions, with the live-session filters added.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetLiveSessions(IEnumerable<Guid> sessionIds, TimeSpan ttl)
        {
            var ids = NormalizeSessionIds(sessionIds);
            if (ids.Count == 0) return new List<ClusterSessionRoute>();
            const string sql = @"
SELECT s.[SessionId], s.[InstanceId], s.[SubjectId], s.[UserId], s.[BrowserId], s.[ConsumesLicenseSeat], s.[LastHeartbeatUtc], s.[IsRevoked], s.[ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry] s
INNER JOIN @SessionIds ids ON s.[SessionId] = ids.[Value]
WHERE s.[IsRevoked] = 0
  AND s.[ConnectionState] = 'active'
  AND s.[LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            return QuerySessions(sql, cmd =>
            {
                AddStructured(cmd, "@SessionIds", "[dbo].[Ixrovik.GuidList]", ToGuidTable(ids));
                Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
            });
        }

        /// <summary>
        /// Returns the subset of the given sessions that are revoked, whatever their connection
        /// state or heartbeat age.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetRevokedSessions(IEnumerable<Guid> sessionIds)
        {
            var ids = NormalizeSessionIds(sessionIds);
            if (ids.Count == 0) return new List<ClusterSessionRoute>();
            const string sql = @"
SELECT s.[SessionId], s.[InstanceId], s.[SubjectId], s.[UserId], s.[BrowserId], s.[ConsumesLicenseSeat], s.[LastHeartbeatUtc], s.[IsRevoked], s.[ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry] s
INNER JOIN @SessionIds ids ON s.[SessionId] = ids.[Value]
WHERE s.[IsRevoked] = 1;";
            return QuerySessions(sql, cmd => AddStructured(cmd, "@SessionIds", "[dbo].[Ixrovik.GuidList]", ToGuidTable(ids)));
        }

        /// <summary>
        /// Makes currentSessionId the live owner for its user on browserId, within one transaction.
        /// It locks the user's live sessions, upserts the current one, and revokes every other live
        /// session of that user on a different browser. An empty session id or a blank instance,
        /// user or browser id returns a freshly constructed result without touching the database.
        /// </summary>
        public ClusterBrowserOwnershipResult ClaimBrowserOwnership(Guid currentSessionId, string instanceId, string userId, string browserId, TimeSpan ttl, bool consumesLicenseSeat, string subjectId = null)
        {
            if (currentSessionId == Guid.Empty || string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(browserId))
                return new ClusterBrowserOwnershipResult();
            return ClusterRegistryRetry.Execute(() =>
            {
                // The result is built inside the lambda, so a re-run never carries rows over from
                // an earlier attempt.
                var result = new ClusterBrowserOwnershipResult();
                using var connection = CreateRegistryConnection();
                connection.Open();
                // ReadCommitted plus the select's UPDLOCK/HOLDLOCK hints lock the matching rows
                // and key range until commit. A second concurrent claim for the same user waits
                // for this one to commit and then sees its outcome.
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

                // Explicit browser-switch path: read active rows under update locks,
                // then upsert this session and revoke any same-user rows with a different browser id.
                const string selectSql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry] WITH (UPDLOCK, HOLDLOCK)
WHERE ((@SubjectId IS NOT NULL AND [SubjectId] = @SubjectId)
    OR (@SubjectId IS NULL AND [SubjectId] IS NULL AND [UserId] = @UserId))
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
                // Identity scope: when subjectId is given, sessions match by SubjectId. Otherwise
                // only sessions with a NULL SubjectId and the same UserId match, so a user-only
                // session is never grouped with a subject-based one.
                var existing = QuerySessions(connection, transaction, selectSql, cmd =>
                {
                    Add(cmd, "@SubjectId", subjectId);
                    Add(cmd, "@UserId", userId);
                    Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
                });
                // A row is listed for revocation only when it is another session and its BrowserId
                // differs ordinally. A stored NULL BrowserId never equals the non-blank browserId,
                // so such a row is listed. Example: live sessions A (b1) and B (b2) with current
                // session C claiming b2 put only A in RevokedSessions.
                foreach (var row in existing)
                {
                    if (row.SessionId != currentSessionId && !string.Equals(row.BrowserId, browserId, StringComparison.Ordinal))
                        result.RevokedSessions.Add(row);
                }

                // The current session is written through the transaction-bound UpsertSession,
                // using this process's machine name and a refresh window of ttl/3, e.g. 30 s for a
                // 90 s ttl. The connect time is used only if the row is new. An existing row is
                // rewritten only when that window has passed or its data changed.
                UpsertSession(connection, transaction, new ClusterSessionRegistration
                {
                    SessionId = currentSessionId,
                    InstanceId = instanceId,
                    SubjectId = subjectId,
                    UserId = userId,
                    BrowserId = browserId,
                    ConnectedSinceUtc = DateTime.UtcNow,
                    ConsumesLicenseSeat = consumesLicenseSeat,
                    LastSeenMachineName = Environment.MachineName,
                    HeartbeatRefreshAfter = HeartbeatRefreshWindow(ttl)
                });

                // The UPDATE reapplies the identity, browser and liveness filters in SQL rather
                // than targeting the listed ids, and ISNULL(BrowserId, '') reproduces the
                // in-memory rule for NULL browser ids. RevokedSessions keeps the rows as read
                // before the update, so their IsRevoked is still false.
                if (result.RevokedSessions.Count > 0)
                {
                    result.ChangedOwner = true;
                    const string revokeSql = @"
UPDATE [dbo].[Ixrovik.SessionRegistry]
SET [IsRevoked] = 1,
    [RevokedReason] = @Reason,
    [RevokedAtUtc] = SYSUTCDATETIME(),
    [RevokedBy] = @RevokedBy,
    [RevocationSource] = 'browser-ownership',
    [ConnectionState] = 'revoked',
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHERE ((@SubjectId IS NOT NULL AND [SubjectId] = @SubjectId)
    OR (@SubjectId IS NULL AND [SubjectId] IS NULL AND [UserId] = @UserId))
  AND [SessionId] <> @CurrentSessionId
  AND ISNULL([BrowserId], '') <> @BrowserId
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
                    using (var command = connection.CreateTextCommand(revokeSql, transaction))
                    {
                        Add(command, "@Reason", "browser-ownership-changed");
                        Add(command, "@RevokedBy", userId);
                        Add(command, "@SubjectId", subjectId);
                        Add(command, "@UserId", userId);
                        Add(command, "@CurrentSessionId", currentSessionId);
                        Add(command, "@BrowserId", browserId);
                        Add(command, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
                        command.ExecuteNonQuery();
                    }
                }
                // Commit publishes the upsert and the revocations together and releases the locks
                // taken by the select.
                transaction.Commit();
                return result;
            });
        }

        /// <summary>
        /// Counts distinct people among live, seat-consuming sessions. The key is SubjectId or,
        /// when that is NULL, 'legacy:' plus the upper-cased UserId. Example: sessions for 'Ann'
        /// and 'ann' without a subject, plus two sessions with SubjectId 's1', count as 2. Rows
        /// lacking both ids are excluded, and no qualifying rows gives 0.
        /// </summary>
        public int CountActiveLicenseUsers(TimeSpan ttl)
        {
			const string sql = @"
SELECT COUNT(DISTINCT COALESCE([SubjectId], N'legacy:' + UPPER([UserId])))
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [ConsumesLicenseSeat] = 1
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
  AND ([SubjectId] IS NOT NULL OR [UserId] IS NOT NULL)
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
			return ExecuteScalar<int>(sql, cmd => Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds)));
        }

        /// <summary>
        /// Returns the sessions behind CountActiveLicenseUsers, one row per session. The list can
        /// hold several rows for one person that the count folds together.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetActiveLicenseSessions(TimeSpan ttl)
        {
			const string sql = @"
SELECT [SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConsumesLicenseSeat], [LastHeartbeatUtc], [IsRevoked], [ConnectionState]
FROM [dbo].[Ixrovik.SessionRegistry]
WHERE [ConsumesLicenseSeat] = 1
  AND [IsRevoked] = 0
  AND [ConnectionState] = 'active'
	  AND ([SubjectId] IS NOT NULL OR [UserId] IS NOT NULL)
  AND [LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
			return QuerySessions(sql, cmd => Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds)));
        }

        /// <summary>
        /// Upserts one subscription keyed by (SessionId, TopicType, TopicKey). An update
        /// re-activates the row, refreshes LastSeenUtc, and replaces ExpiresUtc and the owner and
        /// user columns. A null subscription, an empty session id or a blank topic part is ignored.
        /// </summary>
        public void UpsertSubscription(ClusterSubscription subscription)
        {
            if (subscription == null || subscription.SessionId == Guid.Empty || string.IsNullOrWhiteSpace(subscription.TopicType) || string.IsNullOrWhiteSpace(subscription.TopicKey)) return;
            const string sql = @"
MERGE [dbo].[Ixrovik.SubscriptionRegistry] AS target
USING (SELECT @SessionId AS SessionId, @TopicType AS TopicType, @TopicKey AS TopicKey) AS source
ON target.[SessionId] = source.[SessionId] AND target.[TopicType] = source.[TopicType] AND target.[TopicKey] = source.[TopicKey]
WHEN MATCHED THEN UPDATE SET
    [InstanceId] = @InstanceId,
    [SubjectId] = @SubjectId,
    [UserId] = @UserId,
    [SubscriptionState] = 'active',
    [LastSeenUtc] = SYSUTCDATETIME(),
    [ExpiresUtc] = @ExpiresUtc,
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    ([SessionId], [InstanceId], [SubjectId], [UserId], [TopicType], [TopicKey], [SubscriptionState], [LastSeenUtc], [ExpiresUtc])
VALUES
    (@SessionId, @InstanceId, @SubjectId, @UserId, @TopicType, @TopicKey, 'active', SYSUTCDATETIME(), @ExpiresUtc);";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@SessionId", subscription.SessionId);
                Add(cmd, "@InstanceId", subscription.InstanceId);
                Add(cmd, "@SubjectId", subscription.SubjectId);
                Add(cmd, "@UserId", subscription.UserId);
                Add(cmd, "@TopicType", subscription.TopicType);
                Add(cmd, "@TopicKey", subscription.TopicKey);
                // A null ExpiresUtc is stored as NULL, which the topic queries treat as never
                // expiring.
                Add(cmd, "@ExpiresUtc", subscription.ExpiresUtc);
            });
        }

        /// <summary>
        /// Batch subscription upsert through the SubscriptionHeartbeatList table type; rows also
        /// need a non-blank InstanceId to be kept. Duplicates collapse on
        /// SessionId|TopicType|TopicKey compared ignoring case, and the last occurrence wins. So
        /// 'Orders'/'k1' and 'orders'/'K1' for one session become a single source row.
        /// </summary>
        public void UpsertSubscriptions(IEnumerable<ClusterSubscription> subscriptions)
        {
            var rows = (subscriptions ?? Enumerable.Empty<ClusterSubscription>())
                .Where(row => row != null && row.SessionId != Guid.Empty && !string.IsNullOrWhiteSpace(row.InstanceId) && !string.IsNullOrWhiteSpace(row.TopicType) && !string.IsNullOrWhiteSpace(row.TopicKey))
                .GroupBy(row => row.SessionId + "|" + row.TopicType + "|" + row.TopicKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToList();
            // Empty or fully filtered input returns before any connection is opened.
            if (rows.Count == 0) return;
            // Connection and command are built inside the lambda, so a re-run gets a new
            // connection.
            ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(@"
MERGE [dbo].[Ixrovik.SubscriptionRegistry] AS target
USING @Subscriptions AS source
ON target.[SessionId] = source.[SessionId]
   AND target.[TopicType] = source.[TopicType]
   AND target.[TopicKey] = source.[TopicKey]
WHEN MATCHED THEN UPDATE SET
    [InstanceId] = source.[InstanceId],
	[SubjectId] = source.[SubjectId],
    [UserId] = source.[UserId],
    [SubscriptionState] = 'active',
    [LastSeenUtc] = SYSUTCDATETIME(),
    [ExpiresUtc] = source.[ExpiresUtc],
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
	([SessionId], [InstanceId], [SubjectId], [UserId], [TopicType], [TopicKey], [SubscriptionState], [LastSeenUtc], [ExpiresUtc])
VALUES
	(source.[SessionId], source.[InstanceId], source.[SubjectId], source.[UserId], source.[TopicType], source.[TopicKey], 'active', SYSUTCDATETIME(), source.[ExpiresUtc]);");
                AddStructured(command, "@Subscriptions", "[dbo].[Ixrovik.SubscriptionHeartbeatList]", ToSubscriptionHeartbeatTable(rows));
                connection.Open();
                command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Removes one subscription by its full key. Blank key parts make it a no-op, and a missing
        /// row deletes nothing.
        /// </summary>
        public void RemoveSubscription(Guid sessionId, string topicType, string topicKey)
        {
            if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(topicType) || string.IsNullOrWhiteSpace(topicKey)) return;
            const string sql = @"
DELETE FROM [dbo].[Ixrovik.SubscriptionRegistry]
WHERE [SessionId] = @SessionId AND [TopicType] = @TopicType AND [TopicKey] = @TopicKey;";
            ExecuteNonQuery(sql, cmd =>
            {
                Add(cmd, "@SessionId", sessionId);
                Add(cmd, "@TopicType", topicType);
                Add(cmd, "@TopicKey", topicKey);
            });
        }

        /// <summary>
        /// Drops every subscription of the session and leaves the session row itself in place.
        /// </summary>
        public void RemoveSubscriptionsForSession(Guid sessionId)
        {
            if (sessionId == Guid.Empty) return;
            const string sql = @"DELETE FROM [dbo].[Ixrovik.SubscriptionRegistry] WHERE [SessionId] = @SessionId;";
            ExecuteNonQuery(sql, cmd => Add(cmd, "@SessionId", sessionId));
        }

        /// <summary>
        /// Resolves a topic to the live sessions subscribed to it. The subscription must be
        /// 'active' and unexpired (a NULL ExpiresUtc never expires), and the session must pass the
        /// usual live filters. Blank topic parts return an empty list without querying.
        /// </summary>
        public IReadOnlyList<ClusterSessionRoute> GetLiveTopicSubscribers(string topicType, string topicKey, TimeSpan ttl)
        {
            if (string.IsNullOrWhiteSpace(topicType) || string.IsNullOrWhiteSpace(topicKey)) return new List<ClusterSessionRoute>();
            const string sql = @"
SELECT s.[SessionId], s.[InstanceId], s.[SubjectId], s.[UserId], s.[BrowserId], s.[ConsumesLicenseSeat], s.[LastHeartbeatUtc], s.[IsRevoked], s.[ConnectionState]
FROM [dbo].[Ixrovik.SubscriptionRegistry] sub
INNER JOIN [dbo].[Ixrovik.SessionRegistry] s ON s.[SessionId] = sub.[SessionId]
WHERE sub.[TopicType] = @TopicType
  AND sub.[TopicKey] = @TopicKey
  AND sub.[SubscriptionState] = 'active'
  AND (sub.[ExpiresUtc] IS NULL OR sub.[ExpiresUtc] > SYSUTCDATETIME())
  AND s.[IsRevoked] = 0
  AND s.[ConnectionState] = 'active'
  AND s.[LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            return QuerySessions(sql, cmd =>
            {
                Add(cmd, "@TopicType", topicType);
                Add(cmd, "@TopicKey", topicKey);
                Add(cmd, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
            });
        }

        /// <summary>
        /// Maps each live session to the key it subscribed under topicType, skipping NULL or empty
        /// keys. When one session holds several keys for the type, only the last row read survives,
        /// and the query has no ORDER BY.
        /// </summary>
        public IReadOnlyDictionary<Guid, string> GetLiveTopicKeysByTopicType(string topicType, TimeSpan ttl)
        {
            var result = new Dictionary<Guid, string>();
            if (string.IsNullOrWhiteSpace(topicType)) return result;
            const string sql = @"
SELECT sub.[SessionId], sub.[TopicKey]
FROM [dbo].[Ixrovik.SubscriptionRegistry] sub
INNER JOIN [dbo].[Ixrovik.SessionRegistry] s ON s.[SessionId] = sub.[SessionId]
WHERE sub.[TopicType] = @TopicType
  AND sub.[SubscriptionState] = 'active'
  AND (sub.[ExpiresUtc] IS NULL OR sub.[ExpiresUtc] > SYSUTCDATETIME())
  AND s.[IsRevoked] = 0
  AND s.[ConnectionState] = 'active'
  AND s.[LastHeartbeatUtc] >= DATEADD(second, -@TtlSeconds, SYSUTCDATETIME());";
            return ClusterRegistryRetry.Execute<IReadOnlyDictionary<Guid, string>>(() =>
            {
                // The dictionary lives outside the lambda, so it is cleared first; a re-run then
                // cannot return rows gathered by an earlier attempt.
                result.Clear();
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(sql);
                Add(command, "@TopicType", topicType);
                Add(command, "@TtlSeconds", (int)Math.Ceiling(ttl.TotalSeconds));
                connection.Open();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var sessionId = reader.GetGuid(0);
                    var topicKey = reader.IsDBNull(1) ? null : reader.GetString(1);
                    if (!string.IsNullOrEmpty(topicKey)) result[sessionId] = topicKey;
                }
                return result;
            });
        }

        /// <summary>
        /// Records a nonce for replay checks. Returns true when the (instance, key, nonce) insert
        /// succeeds, and false when it fails with an error that IsUniqueConstraintViolation
        /// reports, which is treated as a repeat. Blank arguments return false without touching the
        /// database, and any other database error propagates.
        /// </summary>
        public bool TryRegisterReplayNonce(string sourceInstanceId, string keyId, string nonce, DateTime issuedAtUtc)
        {
            if (string.IsNullOrWhiteSpace(sourceInstanceId) || string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(nonce)) return false;
            const string sql = @"
INSERT INTO [dbo].[Ixrovik.ReplayNonces] ([SourceInstanceId], [KeyId], [Nonce], [IssuedAtUtc])
VALUES (@SourceInstanceId, @KeyId, @Nonce, @IssuedAtUtc);";
            try
            {
                ExecuteNonQuery(sql, cmd =>
                {
                    Add(cmd, "@SourceInstanceId", sourceInstanceId);
                    Add(cmd, "@KeyId", keyId);
                    Add(cmd, "@Nonce", nonce);
                    Add(cmd, "@IssuedAtUtc", issuedAtUtc);
                });
                return true;
            }
            catch (DbException exception) when (exception.IsUniqueConstraintViolation())
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes nonces issued strictly before olderThanUtc; once a nonce is removed, the same
        /// value would be accepted again by TryRegisterReplayNonce.
        /// </summary>
        public void CleanupReplayNonces(DateTime olderThanUtc)
        {
            const string sql = @"
DELETE FROM [dbo].[Ixrovik.ReplayNonces]
WHERE [IssuedAtUtc] < @OlderThanUtc;";
            ExecuteNonQuery(sql, cmd => Add(cmd, "@OlderThanUtc", olderThanUtc));
        }

        /// <summary>
        /// Transaction-bound variant of UpsertSession used by ClaimBrowserOwnership. It runs on the
        /// caller's open connection and transaction with no retry of its own, so commit or rollback
        /// is the caller's job. When the identity is unchanged, its update branch keeps the current
        /// IsRevoked; otherwise it clears revocation.
        /// </summary>
        private void UpsertSession(DbConnection connection, DbTransaction transaction, ClusterSessionRegistration registration)
        {
            const string sql = @"
MERGE [dbo].[Ixrovik.SessionRegistry] AS target
USING (SELECT @SessionId AS SessionId) AS source
ON target.[SessionId] = source.[SessionId]
WHEN MATCHED AND (
    @RefreshAfterMs <= 0
    OR target.[LastHeartbeatUtc] < DATEADD(millisecond, -@RefreshAfterMs, SYSUTCDATETIME())
    OR target.[ConnectionState] <> CASE WHEN target.[IsRevoked] = 1 THEN N'revoked' ELSE N'active' END
    OR EXISTS (
        SELECT target.[InstanceId] COLLATE Latin1_General_BIN2, target.[SubjectId] COLLATE Latin1_General_BIN2,
               target.[UserId] COLLATE Latin1_General_BIN2, target.[BrowserId] COLLATE Latin1_General_BIN2,
               target.[ConsumesLicenseSeat], target.[LastSeenMachineName] COLLATE Latin1_General_BIN2
        EXCEPT
        SELECT @InstanceId COLLATE Latin1_General_BIN2, @SubjectId COLLATE Latin1_General_BIN2,
               @UserId COLLATE Latin1_General_BIN2, @BrowserId COLLATE Latin1_General_BIN2,
               @ConsumesLicenseSeat, @LastSeenMachineName COLLATE Latin1_General_BIN2)
) THEN UPDATE SET
    [InstanceId] = @InstanceId,
    [UserId] = @UserId,
    [BrowserId] = @BrowserId,
    [LastHeartbeatUtc] = SYSUTCDATETIME(),
    [IsRevoked] = CASE
	        WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN 0
        ELSE target.[IsRevoked]
    END,
    [RevokedReason] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedReason] END,
    [RevokedAtUtc] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedAtUtc] END,
    [RevokedBy] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevokedBy] END,
    [RevocationSource] = CASE WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN NULL ELSE target.[RevocationSource] END,
    [ConnectionState] = CASE
	        WHEN ISNULL(target.[SubjectId], '') <> ISNULL(@SubjectId, '') OR (target.[SubjectId] IS NULL AND @SubjectId IS NULL AND ISNULL(target.[UserId], '') <> ISNULL(@UserId, '')) THEN 'active'
        WHEN target.[IsRevoked] = 1 THEN 'revoked'
        ELSE 'active'
    END,
    [ConsumesLicenseSeat] = @ConsumesLicenseSeat,
    [LastSeenMachineName] = @LastSeenMachineName,
    [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    ([SessionId], [InstanceId], [SubjectId], [UserId], [BrowserId], [ConnectedSinceUtc], [LastHeartbeatUtc], [ConnectionState], [ConsumesLicenseSeat], [LastSeenMachineName])
VALUES
    (@SessionId, @InstanceId, @SubjectId, @UserId, @BrowserId, @ConnectedSinceUtc, SYSUTCDATETIME(), 'active', @ConsumesLicenseSeat, @LastSeenMachineName);";
            // The command must name the pending transaction; SqlClient rejects a command that
            // omits the transaction its connection has pending.
            using var command = connection.CreateTextCommand(sql, transaction);
            Add(command, "@SessionId", registration.SessionId);
            Add(command, "@InstanceId", registration.InstanceId);
            Add(command, "@SubjectId", registration.SubjectId);
            Add(command, "@UserId", registration.UserId);
            Add(command, "@BrowserId", registration.BrowserId);
            // A default ConnectedSinceUtc becomes the current UTC time and is only used when the
            // row is inserted.
            Add(command, "@ConnectedSinceUtc", registration.ConnectedSinceUtc == default ? DateTime.UtcNow : registration.ConnectedSinceUtc);
            Add(command, "@ConsumesLicenseSeat", registration.ConsumesLicenseSeat);
            Add(command, "@LastSeenMachineName", registration.LastSeenMachineName);
            Add(command, "@RefreshAfterMs", RefreshAfterMilliseconds(registration.HeartbeatRefreshAfter));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs an instance query on a new connection inside ClusterRegistryRetry.Execute and maps
        /// every row with ReadInstance. The list is created inside the lambda, so a re-run starts
        /// empty. configure may be null for queries without parameters.
        /// </summary>
        private List<ClusterInstanceRoute> QueryInstances(string sql, Action<DbCommand> configure)
        {
            return ClusterRegistryRetry.Execute(() =>
            {
                var rows = new List<ClusterInstanceRoute>();
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(sql);
                configure?.Invoke(command);
                connection.Open();
                using var reader = command.ExecuteReader();
                while (reader.Read()) rows.Add(ReadInstance(reader));
                return rows;
            });
        }

        /// <summary>
        /// Retry-wrapped session query: opens its own connection and delegates to the overload
        /// below with no transaction.
        /// </summary>
        private List<ClusterSessionRoute> QuerySessions(string sql, Action<DbCommand> configure)
        {
            return ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                connection.Open();
                return QuerySessions(connection, null, sql, configure);
            });
        }

        /// <summary>
        /// Shared reader loop. It expects an already open connection, plus the pending transaction
        /// when there is one, as in ClaimBrowserOwnership.
        /// </summary>
        private List<ClusterSessionRoute> QuerySessions(DbConnection connection, DbTransaction transaction, string sql, Action<DbCommand> configure)
        {
            var rows = new List<ClusterSessionRoute>();
            using var command = connection.CreateTextCommand(sql, transaction);
            configure?.Invoke(command);
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add(ReadSession(reader));
            return rows;
        }

        /// <summary>
        /// Each call opens its own connection. The affected-row count is discarded, so callers
        /// cannot tell whether any row matched.
        /// </summary>
        private void ExecuteNonQuery(string sql, Action<DbCommand> configure)
        {
            ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(sql);
                configure?.Invoke(command);
                connection.Open();
                command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// A NULL or empty result becomes default(T), e.g. 0 for int. Any other value goes through
        /// Convert.ChangeType, so an int COUNT arrives unchanged.
        /// </summary>
        private T ExecuteScalar<T>(string sql, Action<DbCommand> configure)
        {
            return ClusterRegistryRetry.Execute(() =>
            {
                using var connection = CreateRegistryConnection();
                using var command = connection.CreateTextCommand(sql);
                configure?.Invoke(command);
                connection.Open();
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? default : (T)Convert.ChangeType(value, typeof(T));
            });
        }

        /// <summary>
        /// Maps an instance row by column name, so every instance SELECT must return these names
        /// but may order them freely. NULL strings stay null, and a NULL heartbeat becomes
        /// DateTime.MinValue.
        /// </summary>
        private static ClusterInstanceRoute ReadInstance(DbDataReader reader)
        {
            return new ClusterInstanceRoute
            {
                InstanceId = ReadString(reader, "InstanceId"),
                Type = ReadString(reader, "Type"),
                BaseUrl = ReadString(reader, "BaseUrl"),
                Status = ReadString(reader, "Status"),
                LastHeartbeatUtc = ReadDateTime(reader, "LastHeartbeatUtc"),
                LastSeenMachineName = ReadString(reader, "LastSeenMachineName"),
                PublicSigningKey = ReadString(reader, "PublicSigningKey"),
                SigningKeyId = ReadString(reader, "SigningKeyId"),
                CapabilitiesJson = ReadString(reader, "CapabilitiesJson")
            };
        }

        /// <summary>
        /// Same by-name mapping for sessions. SessionId is read without a NULL check, so every
        /// session query must return a non-null id; NULL flags read as false.
        /// </summary>
        private static ClusterSessionRoute ReadSession(DbDataReader reader)
        {
            return new ClusterSessionRoute
            {
                SessionId = reader.GetGuid(reader.GetOrdinal("SessionId")),
                InstanceId = ReadString(reader, "InstanceId"),
                SubjectId = ReadString(reader, "SubjectId"),
                UserId = ReadString(reader, "UserId"),
                BrowserId = ReadString(reader, "BrowserId"),
                ConsumesLicenseSeat = ReadBoolean(reader, "ConsumesLicenseSeat"),
                LastHeartbeatUtc = ReadDateTime(reader, "LastHeartbeatUtc"),
                IsRevoked = ReadBoolean(reader, "IsRevoked"),
                ConnectionState = ReadString(reader, "ConnectionState")
            };
        }

        /// <summary>
        /// A NULL column maps to null rather than an empty string.
        /// </summary>
        private static string ReadString(DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        /// <summary>
        /// A NULL column reads as false, so a NULL IsRevoked counts as not revoked.
        /// </summary>
        private static bool ReadBoolean(DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return !reader.IsDBNull(ordinal) && reader.GetBoolean(ordinal);
        }

        /// <summary>
        /// A NULL column maps to DateTime.MinValue instead of a nullable, so MinValue stands for no
        /// recorded time.
        /// </summary>
        private static DateTime ReadDateTime(DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? DateTime.MinValue : reader.GetDateTime(ordinal);
        }

        private static void Add(DbCommand command, string name, object value)
        {
            command.AddParameterWithValue(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Builds a table-valued parameter on whatever parameter type the provider creates:
        /// reflection sets SqlDbType to Structured and TypeName to the database table type's name.
        /// A parameter type lacking either property raises InvalidOperationException, and a null
        /// table raises ArgumentNullException, before anything is added to the command.
        /// </summary>
        private static void AddStructured(DbCommand command, string name, string typeName, DataTable value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? throw new ArgumentNullException(nameof(value));
            var parameterType = parameter.GetType();
            var sqlDbType = parameterType.GetProperty("SqlDbType");
            var typeNameProperty = parameterType.GetProperty("TypeName");
            if (sqlDbType == null || typeNameProperty == null)
                throw new InvalidOperationException("SQL provider parameter '" + parameterType.FullName + "' does not support table-valued parameters.");
            // Enum.Parse resolves "Structured" on the property's own enum type, so the value
            // matches the provider's SqlDbType enum.
            sqlDbType.SetValue(parameter, Enum.Parse(sqlDbType.PropertyType, "Structured"), null);
            typeNameProperty.SetValue(parameter, typeName, null);
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Drops Guid.Empty and repeated ids while keeping first-seen order, e.g. [a, a, Empty, b]
        /// becomes [a, b]. A null sequence gives an empty list.
        /// </summary>
        private static List<Guid> NormalizeSessionIds(IEnumerable<Guid> sessionIds)
        {
            return (sessionIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        }

        /// <summary>
        /// Shapes session registrations for the SessionHeartbeatList table type. Table-valued
        /// parameters bind DataTable columns by position, so any added, removed or reordered column
        /// here must match the table type declared in the database.
        /// </summary>
        private static DataTable ToSessionHeartbeatTable(IEnumerable<ClusterSessionRegistration> registrations)
        {
            var table = new DataTable();
            table.Columns.Add("SessionId", typeof(Guid));
            table.Columns.Add("InstanceId", typeof(string));
            table.Columns.Add("SubjectId", typeof(string));
            table.Columns.Add("UserId", typeof(string));
            table.Columns.Add("BrowserId", typeof(string));
            table.Columns.Add("ConnectedSinceUtc", typeof(DateTime));
            table.Columns.Add("ConsumesLicenseSeat", typeof(bool));
            table.Columns.Add("LastSeenMachineName", typeof(string));
            foreach (var row in registrations)
            {
                // Nullable strings become DBNull.Value explicitly, and a default ConnectedSinceUtc
                // becomes the current UTC time, the same default the single-row UpsertSession
                // applies.
                table.Rows.Add(
                    row.SessionId,
                    row.InstanceId,
                    (object)row.SubjectId ?? DBNull.Value,
                    (object)row.UserId ?? DBNull.Value,
                    (object)row.BrowserId ?? DBNull.Value,
                    row.ConnectedSinceUtc == default ? DateTime.UtcNow : row.ConnectedSinceUtc,
                    row.ConsumesLicenseSeat,
                    (object)row.LastSeenMachineName ?? DBNull.Value);
            }
            return table;
        }

        /// <summary>
        /// Shapes subscriptions for the SubscriptionHeartbeatList table type, under the same
        /// positional-column rule; SubjectId, UserId and ExpiresUtc may be NULL.
        /// </summary>
        private static DataTable ToSubscriptionHeartbeatTable(IEnumerable<ClusterSubscription> subscriptions)
        {
            var table = new DataTable();
            table.Columns.Add("SessionId", typeof(Guid));
            table.Columns.Add("InstanceId", typeof(string));
            table.Columns.Add("SubjectId", typeof(string));
            table.Columns.Add("UserId", typeof(string));
            table.Columns.Add("TopicType", typeof(string));
            table.Columns.Add("TopicKey", typeof(string));
            table.Columns.Add("ExpiresUtc", typeof(DateTime));
            foreach (var row in subscriptions)
                table.Rows.Add(row.SessionId, row.InstanceId, (object)row.SubjectId ?? DBNull.Value, (object)row.UserId ?? DBNull.Value,
                    row.TopicType, row.TopicKey, (object)row.ExpiresUtc ?? DBNull.Value);
            return table;
        }

        /// <summary>
        /// Single-column table for the GuidList type, whose column the session joins read as
        /// ids.[Value]. Callers pass ids already stripped of empties and duplicates.
        /// </summary>
        private static DataTable ToGuidTable(IEnumerable<Guid> ids)
        {
            var table = new DataTable();
            table.Columns.Add("Value", typeof(Guid));
            foreach (var id in ids) table.Rows.Add(id);
            return table;
        }
    }
}
