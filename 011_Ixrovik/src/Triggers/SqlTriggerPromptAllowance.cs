/*
 * Counts prompts per agent and trigger in fixed time windows held in SQL Server, and decides for
 * each incoming change whether it prompts on its own or is folded into a summary of its window.
 * AdmitAsync runs one locked batch that does several things: it replays the earlier answer for a
 * repeated admission key, picks or creates the window row, bumps either its Admitted or its
 * Coalesced counter, and records the change when needed. Window rows move through states 0, 1 and
 * 2. DueWindowsAsync finds ended windows below 2 that hold coalesced changes, CloseAsync moves one
 * from 0 to 1 and reads its summary, and MarkDoneAsync moves it from 1 to 2, so it only takes
 * effect after a close. Deciding and closing take the same application lock per agent and trigger,
 * so a close sees every admission decided before it. PruneAsync deletes old admissions and windows
 * in capped batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// <see cref="ITriggerPromptAllowance"/> on a SQL Server database. Every deciding method runs ONE transaction that takes the
    /// application lock of (agent, trigger) and answers; the lock serialises the read-modify-write. The window's length and quota
    /// are NOT stored on the trigger — the delegate supplies them at every admission.
    /// </summary>
    public sealed class SqlTriggerPromptAllowance : ITriggerPromptAllowance
    {
        /// <summary>
        /// How long sp_getapplock waits, 15 seconds; on a timeout it returns a negative code and
        /// the batch throws error 51182, which surfaces as a SqlException.
        /// </summary>
        private const int LockTimeoutMs = 15000;

        private readonly string _connectionString;
        /// <summary>
        /// Read on every admission, so a changed limit applies to the next window created; an
        /// existing window keeps the PromptLimit and end stored when it was inserted.
        /// </summary>
        private readonly Func<TriggerPromptLimit> _limit;
        /// <summary>
        /// Injectable clock; its value is only relabelled as UTC by Now, never converted.
        /// </summary>
        private readonly Func<DateTime> _utcNow;

        public SqlTriggerPromptAllowance(string connectionString, Func<TriggerPromptLimit> limit, Func<DateTime> utcNow = null)
        {
            _connectionString = !string.IsNullOrWhiteSpace(connectionString)
                ? connectionString
                : throw new ArgumentException("A connection string is required.", nameof(connectionString));
            // A null delegate means every admission uses TriggerPromptLimit.Default.
            _limit = limit ?? (() => TriggerPromptLimit.Default);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// SpecifyKind only sets the Kind flag, so a local-time clock would be stored as if it were
        /// UTC.
        /// </summary>
        private DateTime Now => DateTime.SpecifyKind(_utcNow(), DateTimeKind.Utc);

        /// <summary>
        /// Both AdmitSql and CloseSql lock on this name, which is what makes their
        /// read-modify-write steps take turns for one agent and trigger; other triggers and agents
        /// get distinct names and do not block each other.
        /// </summary>
        private static string LockOf(Guid agentId, string triggerName) => "ixrovik-trigger-allowance:" + agentId.ToString("N") + ":" + triggerName;

        public async Task<TriggerAdmission> AdmitAsync(TriggerAdmissionRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (request.AgentId == Guid.Empty)
                throw new ArgumentException("An agent is required.", nameof(request));
            if (string.IsNullOrWhiteSpace(request.TriggerName))
                throw new ArgumentException("A trigger is required.", nameof(request));

            // A delegate that returns null falls back to the default limit, just as a null
            // delegate does.
            var limit = _limit() ?? TriggerPromptLimit.Default;
            // With limiting off, nothing is counted, locked or written; a keyed request still gets
            // back any decision stored earlier for that key, else Unlimited.
            if (limit.IsOff)
                return request.AdmissionKey != null
                    ? (await KnownAsync(request).ConfigureAwait(false)) ?? TriggerAdmission.Unlimited
                    : TriggerAdmission.Unlimited;

            var now = Now;
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // AdmitSql runs as one transaction under the lock: a known key returns its stored
                // answer and touches no counter; otherwise the change lands in its window,
                // Coalesced rises once Admitted has reached the window's PromptLimit, and Admitted
                // rises before that.
                using (var command = new SqlCommand(AdmitSql, connection))
                {
                    command.Parameters.Add("@Lock", SqlDbType.NVarChar, 255).Value = LockOf(request.AgentId, request.TriggerName);
                    command.Parameters.Add("@LockTimeout", SqlDbType.Int).Value = LockTimeoutMs;
                    command.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = request.AgentId;
                    command.Parameters.Add("@TriggerName", SqlDbType.NVarChar, 100).Value = request.TriggerName;
                    // Keys are cut to 200 characters, so two keys that agree in their first 200
                    // characters count as the same delivery.
                    command.Parameters.Add("@Key", SqlDbType.NVarChar, 200).Value = (object)Truncate(request.AdmissionKey, 200) ?? DBNull.Value;
                    // Only a proposal: if the newest window in state 1 or 2 starts at or after it,
                    // the batch uses the window that begins at that window's end instead. For
                    // example, a proposal of 10:00 with 300 seconds, where the 10:00–10:05 window
                    // is already closed, is placed in 10:05–10:10.
                    command.Parameters.Add("@ProposedStart", SqlDbType.DateTime2).Value = limit.WindowStartOf(now);
                    command.Parameters.Add("@WindowSeconds", SqlDbType.Int).Value = limit.WindowSeconds;
                    // Stored only when this admission creates the window row; an existing window
                    // is judged against its own stored PromptLimit.
                    command.Parameters.Add("@Limit", SqlDbType.Int).Value = limit.Prompts;
                    command.Parameters.Add("@Now", SqlDbType.DateTime2).Value = now;
                    command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = (object)Truncate(request.Store, 450) ?? DBNull.Value;
                    // With a limit of 3, the fourth change in a window is coalesced and gets an
                    // admission row carrying these columns even without a key (a generated once:
                    // key), so CloseAsync can list it later.
                    command.Parameters.Add("@ItemId", SqlDbType.UniqueIdentifier).Value = (object)request.ItemId ?? DBNull.Value;
                    command.Parameters.Add("@TypeId", SqlDbType.UniqueIdentifier).Value = (object)request.TypeId ?? DBNull.Value;
                    command.Parameters.Add("@Line", SqlDbType.NVarChar, 1000).Value = (object)Truncate(request.Line, 1000) ?? DBNull.Value;

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // Both paths of the batch end in a single SELECT row, so an empty reader
                        // means the batch did not run to its end.
                        if (!await reader.ReadAsync().ConfigureAwait(false))
                            throw new InvalidOperationException("The trigger allowance answered nothing.");
                        return new TriggerAdmission
                        {
                            Repeated = reader.GetBoolean(0),
                            Decision = reader.GetBoolean(1) ? TriggerAdmissionDecision.Coalesced : TriggerAdmissionDecision.Individual,
                            WindowStartUtc = DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc),
                            WindowEndUtc = reader.IsDBNull(3) ? default : DateTime.SpecifyKind(reader.GetDateTime(3), DateTimeKind.Utc),
                            Limit = reader.GetInt32(4),
                            FirstCoalesced = reader.GetBoolean(5)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Takes no lock and writes nothing; it returns null when the key has no admission row, and
        /// the caller then answers Unlimited.
        /// </summary>
        private async Task<TriggerAdmission> KnownAsync(TriggerAdmissionRequest request)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = new SqlCommand(@"
SELECT a.Coalesced, a.WindowStartUtc, w.WindowEndUtc, ISNULL(w.PromptLimit, 0)
FROM dbo.[Ixrovik.Agents.TriggerAdmissions] a
LEFT JOIN dbo.[Ixrovik.Agents.TriggerWindows] w
  ON w.AgentId = a.AgentId AND w.TriggerName = a.TriggerName AND w.WindowStartUtc = a.WindowStartUtc
WHERE a.AgentId = @AgentId AND a.TriggerName = @TriggerName AND a.AdmissionKey = @Key;", connection))
                {
                    command.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = request.AgentId;
                    command.Parameters.Add("@TriggerName", SqlDbType.NVarChar, 100).Value = request.TriggerName;
                    command.Parameters.Add("@Key", SqlDbType.NVarChar, 200).Value = Truncate(request.AdmissionKey, 200);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // No row means this key was never admitted, or its admission has been
                        // pruned.
                        if (!await reader.ReadAsync().ConfigureAwait(false))
                            return null;
                        return new TriggerAdmission
                        {
                            Repeated = true,
                            Decision = reader.GetBoolean(0) ? TriggerAdmissionDecision.Coalesced : TriggerAdmissionDecision.Individual,
                            WindowStartUtc = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc),
                            WindowEndUtc = reader.IsDBNull(2) ? default : DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc),
                            Limit = reader.GetInt32(3)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Picks windows below state 2 that have at least one coalesced change and whose end is at
        /// or before now, oldest end first, as input for CloseAsync.
        /// </summary>
        public async Task<IReadOnlyList<TriggerWindowKey>> DueWindowsAsync(int max)
        {
            var due = new List<TriggerWindowKey>();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = new SqlCommand(@"
SELECT TOP (@Max) AgentId, TriggerName, WindowStartUtc
FROM dbo.[Ixrovik.Agents.TriggerWindows]
WHERE State < 2 AND Coalesced > 0 AND WindowEndUtc <= @Now
ORDER BY WindowEndUtc;", connection))
                {
                    // A zero or negative max still asks for one row.
                    command.Parameters.Add("@Max", SqlDbType.Int).Value = Math.Max(1, max);
                    command.Parameters.Add("@Now", SqlDbType.DateTime2).Value = Now;
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            due.Add(new TriggerWindowKey(reader.GetGuid(0), reader.GetString(1), reader.GetDateTime(2)));
                    }
                }
            }
            return due;
        }

        /// <summary>
        /// Returns null when the window row is missing or its state is not 1 after the close step:
        /// a window that has not ended yet stays 0 and a done one is 2. A window already in state 1
        /// from an earlier call is summarised again.
        /// </summary>
        public async Task<TriggerWindowSummary> CloseAsync(TriggerWindowKey key, int maxListed)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // CloseSql moves state 0 to 1 only for an ended window and commits, then returns
                // three result sets: the window row, the exact coalesced count, and up to
                // MaxListed coalesced admissions in Seq order.
                using (var command = new SqlCommand(CloseSql, connection))
                {
                    command.Parameters.Add("@Lock", SqlDbType.NVarChar, 255).Value = LockOf(key.AgentId, key.TriggerName);
                    command.Parameters.Add("@LockTimeout", SqlDbType.Int).Value = LockTimeoutMs;
                    command.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = key.AgentId;
                    command.Parameters.Add("@TriggerName", SqlDbType.NVarChar, 100).Value = key.TriggerName;
                    command.Parameters.Add("@Window", SqlDbType.DateTime2).Value = key.WindowStartUtc;
                    command.Parameters.Add("@Now", SqlDbType.DateTime2).Value = Now;
                    // Zero lists no changes but still returns the count; a negative value is
                    // treated as zero.
                    command.Parameters.Add("@MaxListed", SqlDbType.Int).Value = Math.Max(0, maxListed);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // First the window's status: no row means the window does not exist, and any state but closed
                        // means there is nothing to summarise.
                        if (!await reader.ReadAsync().ConfigureAwait(false))
                            return null;
                        if (reader.GetByte(0) != 1)
                            return null;

                        var summary = new TriggerWindowSummary
                        {
                            Key = key,
                            WindowEndUtc = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc),
                            Limit = reader.GetInt32(2),
                            Admitted = reader.GetInt32(3)
                        };
                        // Move on to the second result set, the COUNT_BIG of coalesced admissions,
                        // read as long and narrowed to int.
                        await reader.NextResultAsync().ConfigureAwait(false);
                        if (await reader.ReadAsync().ConfigureAwait(false))
                            summary.CoalescedCount = (int)reader.GetInt64(0);

                        // Third result set: the listed changes, which can be fewer than
                        // CoalescedCount when maxListed is smaller.
                        await reader.NextResultAsync().ConfigureAwait(false);
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            summary.Listed.Add(new TriggerCoalescedChange
                            {
                                Store = reader.IsDBNull(0) ? null : reader.GetString(0),
                                ItemId = reader.IsDBNull(1) ? (Guid?)null : reader.GetGuid(1),
                                TypeId = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2),
                                Line = reader.IsDBNull(3) ? null : reader.GetString(3)
                            });
                        return summary;
                    }
                }
            }
        }

        /// <summary>
        /// The update needs state 1, so it changes nothing for a window that was never closed or is
        /// already done, and it raises no error in those cases.
        /// </summary>
        public async Task MarkDoneAsync(TriggerWindowKey key, string outcome)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = new SqlCommand(@"
UPDATE dbo.[Ixrovik.Agents.TriggerWindows] SET State = 2, DoneAtUtc = @Now, Outcome = @Outcome
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @Window AND State = 1;", connection))
                {
                    command.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = key.AgentId;
                    command.Parameters.Add("@TriggerName", SqlDbType.NVarChar, 100).Value = key.TriggerName;
                    command.Parameters.Add("@Window", SqlDbType.DateTime2).Value = key.WindowStartUtc;
                    command.Parameters.Add("@Now", SqlDbType.DateTime2).Value = Now;
                    // Outcome is cut to 200 characters; null is stored as NULL.
                    command.Parameters.Add("@Outcome", SqlDbType.NVarChar, 200).Value = (object)Truncate(outcome, 200) ?? DBNull.Value;
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Each call deletes at most 5000 admissions and 5000 windows; it returns true when either
        /// delete hit that cap, meaning more old rows may remain for another call.
        /// </summary>
        public async Task<bool> PruneAsync(TimeSpan age)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // An old admission is kept while its window is still below state 2 with coalesced
                // changes, because the summary reads those rows. A window goes once its end is
                // past the cutoff and it is done or never coalesced anything.
                using (var command = new SqlCommand(@"
DECLARE @admissions int, @windows int;
DELETE TOP (5000) a FROM dbo.[Ixrovik.Agents.TriggerAdmissions] a
WHERE a.AdmittedAtUtc < @Cutoff
  AND NOT EXISTS (SELECT 1 FROM dbo.[Ixrovik.Agents.TriggerWindows] w
                  WHERE w.AgentId = a.AgentId AND w.TriggerName = a.TriggerName AND w.WindowStartUtc = a.WindowStartUtc
                    AND w.State < 2 AND w.Coalesced > 0);
SET @admissions = @@ROWCOUNT;
DELETE TOP (5000) FROM dbo.[Ixrovik.Agents.TriggerWindows]
WHERE WindowEndUtc < @Cutoff AND (State = 2 OR Coalesced = 0);
SET @windows = @@ROWCOUNT;
SELECT CASE WHEN @admissions = 5000 OR @windows = 5000 THEN 1 ELSE 0 END;", connection))
                {
                    // Both deletes compare against the same cutoff; for example, an age of one day
                    // at 12:00 removes rows from before 12:00 the previous day.
                    command.Parameters.Add("@Cutoff", SqlDbType.DateTime2).Value = Now - age;
                    return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false)) == 1;
                }
            }
        }

        /// <summary>
        /// Cuts a string to at most max characters so it fits its parameter size; a 1200-character
        /// line keeps its first 1000, and null stays null.
        /// </summary>
        private static string Truncate(string value, int max) => value == null ? (string)null : (value.Length <= max ? value : value.Substring(0, max));

        /*
         * The decision. One transaction under the (agent, trigger) application lock held until commit; the known-delivery
         * answer; the closed-window fence for a change belonging to an already-closed window; otherwise the window counters,
         * plus an admission record when the delivery has a key or is coalesced.
         */
        private const string AdmitSql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @granted int;
EXEC @granted = sp_getapplock @Resource = @Lock, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @LockTimeout;
IF @granted < 0 THROW 51182, 'The trigger allowance lock was not granted.', 1;

DECLARE @known bit, @knownWindow datetime2(0);
IF @Key IS NOT NULL
    SELECT @known = a.Coalesced, @knownWindow = a.WindowStartUtc
    FROM dbo.[Ixrovik.Agents.TriggerAdmissions] a
    WHERE a.AgentId = @AgentId AND a.TriggerName = @TriggerName AND a.AdmissionKey = @Key;
IF @known IS NOT NULL
BEGIN
    DECLARE @knownEnd datetime2(0), @knownLimit int;
    SELECT @knownEnd = w.WindowEndUtc, @knownLimit = w.PromptLimit FROM dbo.[Ixrovik.Agents.TriggerWindows] w
    WHERE w.AgentId = @AgentId AND w.TriggerName = @TriggerName AND w.WindowStartUtc = @knownWindow;
    COMMIT TRANSACTION;
    SELECT CAST(1 AS bit) AS Repeated, @known AS Coalesced, @knownWindow AS WindowStartUtc, @knownEnd AS WindowEndUtc,
        ISNULL(@knownLimit, 0) AS PromptLimit, CAST(0 AS bit) AS FirstCoalesced;
    RETURN;
END;

DECLARE @window datetime2(0) = @ProposedStart, @end datetime2(0) = DATEADD(second, @WindowSeconds, @ProposedStart);
DECLARE @closedStart datetime2(0), @closedEnd datetime2(0);
SELECT TOP (1) @closedStart = w.WindowStartUtc, @closedEnd = w.WindowEndUtc
FROM dbo.[Ixrovik.Agents.TriggerWindows] w
WHERE w.AgentId = @AgentId AND w.TriggerName = @TriggerName AND w.State >= 1
ORDER BY w.WindowStartUtc DESC;
IF @closedStart IS NOT NULL AND @closedStart >= @window
BEGIN
    -- The fence: that window was closed for its summary already (this node's clock runs behind the closer's); the change belongs to
    -- the next one.
    SET @window = @closedEnd;
    SET @end = DATEADD(second, @WindowSeconds, @closedEnd);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.[Ixrovik.Agents.TriggerWindows] WITH (UPDLOCK, HOLDLOCK)
               WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @window)
    INSERT dbo.[Ixrovik.Agents.TriggerWindows] (AgentId, TriggerName, WindowStartUtc, WindowEndUtc, PromptLimit)
    VALUES (@AgentId, @TriggerName, @window, @end, @Limit);

DECLARE @admitted int, @coalesced int, @windowLimit int;
SELECT @admitted = Admitted, @coalesced = Coalesced, @windowLimit = PromptLimit, @end = WindowEndUtc
FROM dbo.[Ixrovik.Agents.TriggerWindows]
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @window;

DECLARE @coalesce bit = CASE WHEN @admitted >= @windowLimit THEN 1 ELSE 0 END;
IF @coalesce = 1
    UPDATE dbo.[Ixrovik.Agents.TriggerWindows] SET Coalesced = Coalesced + 1
    WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @window;
ELSE
    UPDATE dbo.[Ixrovik.Agents.TriggerWindows] SET Admitted = Admitted + 1
    WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @window;

IF @Key IS NOT NULL OR @coalesce = 1
    INSERT dbo.[Ixrovik.Agents.TriggerAdmissions]
        (AgentId, TriggerName, WindowStartUtc, AdmissionKey, Coalesced, AdmittedAtUtc, Store, ItemId, TypeId, Line)
    VALUES (@AgentId, @TriggerName, @window, ISNULL(@Key, N'once:' + CONVERT(nvarchar(36), NEWID())), @coalesce, @Now,
        @Store, @ItemId, @TypeId, @Line);

COMMIT TRANSACTION;
SELECT CAST(0 AS bit) AS Repeated, @coalesce AS Coalesced, @window AS WindowStartUtc, @end AS WindowEndUtc, @windowLimit AS PromptLimit,
    CAST(CASE WHEN @coalesce = 1 AND @coalesced = 0 THEN 1 ELSE 0 END AS bit) AS FirstCoalesced;";

        /*
         * Closing. Under the same lock as deciding, so the status flip sees every admission that already decided; then the three
         * answers: the status, the exact coalesced count, and the listed rows. The admissions themselves are not touched - they
         * stay until the prune deletes them.
         */
        private const string CloseSql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @granted int;
EXEC @granted = sp_getapplock @Resource = @Lock, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @LockTimeout;
IF @granted < 0 THROW 51182, 'The trigger allowance lock was not granted.', 1;
UPDATE dbo.[Ixrovik.Agents.TriggerWindows] SET State = 1, ClosedAtUtc = @Now
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @Window AND State = 0 AND WindowEndUtc <= @Now;
COMMIT TRANSACTION;
SELECT State, WindowEndUtc, PromptLimit, Admitted, Coalesced FROM dbo.[Ixrovik.Agents.TriggerWindows]
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @Window;
SELECT COUNT_BIG(*) FROM dbo.[Ixrovik.Agents.TriggerAdmissions]
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @Window AND Coalesced = 1;
SELECT TOP (@MaxListed) Store, ItemId, TypeId, Line FROM dbo.[Ixrovik.Agents.TriggerAdmissions]
WHERE AgentId = @AgentId AND TriggerName = @TriggerName AND WindowStartUtc = @Window AND Coalesced = 1
ORDER BY Seq;";
    }
}
