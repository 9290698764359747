/*
 * Reads and writes AI usage data in SQL Server. One method inserts a usage record; the others sum
 * tokens, images and costs over a time window, per user or for all users, drawing on the usage
 * table and the agents table. Each method opens its own connection from the stored connection
 * string and disposes it before returning, so the class keeps no other state. Cost figures combine
 * agent cost (TotalCost minus TotalImageCost) with usage image and token cost. Reads carry NOLOCK
 * hints, so they do not wait on locks held by writers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    public class AiUsageStore
    {
        /// <summary>
        /// Used only to create a fresh connection on each call; no connection stays open between
        /// calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Nothing is validated here; a bad string fails only when a method first opens a
        /// connection.
        /// </summary>
        public AiUsageStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Picks one of two INSERT statements depending on whether the usage table has a TokenCost
        /// column, so the same code works against tables with or without it. The column check runs
        /// on every insert, as its own round trip before this method's connection opens.
        /// </summary>
        public async Task InsertUsageRecordAsync(AiUsageRecord record)
        {
            var supportsTokenCost = ColumnExists("TokenCost");
            var query = @"
INSERT INTO [Ixrovik.AiUsage] (UserId, Tokens, Images, ImageCost, Timestamp)
VALUES (@UserId, @Tokens, @Images, @ImageCost, @Timestamp);";

            // Replaces the whole statement rather than appending, so the column list and the
            // VALUES list stay in step.
            if (supportsTokenCost)
            {
                query = @"
INSERT INTO [Ixrovik.AiUsage] (UserId, Tokens, TokenCost, Images, ImageCost, Timestamp)
VALUES (@UserId, @Tokens, @TokenCost, @Images, @ImageCost, @Timestamp);";
            }

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@UserId", SqlDbType.NVarChar, 255) { Value = (object)record.UserId });
                cmd.Parameters.Add(new SqlParameter("@Tokens", SqlDbType.Int) { Value = (object)record.Tokens });
                // Must match the statement chosen above: the six-column INSERT refers to
                // @TokenCost and cannot run without this parameter.
                if (supportsTokenCost)
                {
                    // Precision 18 with scale 6 allows twelve integer digits and six decimal
                    // places, matching the ImageCost parameter below.
                    cmd.Parameters.Add(new SqlParameter("@TokenCost", SqlDbType.Decimal) { Value = (object)record.TokenCost, Precision = 18, Scale = 6 });
                }
                cmd.Parameters.Add(new SqlParameter("@Images", SqlDbType.Int) { Value = (object)record.Images });
                cmd.Parameters.Add(new SqlParameter("@ImageCost", SqlDbType.Decimal) { Value = (object)record.ImageCost, Precision = 18, Scale = 6 });
                cmd.Parameters.Add(new SqlParameter("@Timestamp", SqlDbType.DateTime2) { Value = (object)record.Timestamp });

                // The connection opens only after every parameter is set, and the using blocks
                // close it even if the insert throws.
                await conn.OpenAsync().ConfigureAwait(false);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sums tokens, images and image cost for one user's usage rows whose Timestamp falls in
        /// the window. BETWEEN includes both ends, so a row stamped exactly at a shared boundary is
        /// counted by both adjacent windows.
        /// </summary>
        public async Task<(int tokens, int images, decimal imageCost)> GetAggregateAsync(string userId, DateTime from, DateTime to)
        {
            // ISNULL turns the NULL that SUM returns over zero rows into 0, so the query yields
            // one row of numbers even for an empty window.
            const string query = @"
SELECT
    ISNULL(SUM(Tokens), 0) AS TotalTokens,
    ISNULL(SUM(Images), 0) AS TotalImages,
	    ISNULL(SUM(ImageCost), 0) AS TotalImageCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE UserId = @UserId
  AND Timestamp BETWEEN @From AND @To;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@UserId", SqlDbType.NVarChar, 255) { Value = (object)userId });
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                // SingleRow tells the provider that one row is expected; an aggregate without
                // GROUP BY returns exactly one.
                using (var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // Tokens and images are read as Int32, while the cost goes through
                        // Convert.ToDecimal, which accepts whatever numeric type the server's sum
                        // returns.
                        var tokens = reader.GetInt32(reader.GetOrdinal("TotalTokens"));
                        var images = reader.GetInt32(reader.GetOrdinal("TotalImages"));
                        var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                        return (tokens, images, imageCost);
                    }
                }
            }

            // Reached only if the reader returns no row; it gives the same zeros an empty window
            // would.
            return (0, 0, 0m);
        }

        /// <summary>
        /// Same sums as GetAggregateAsync, but over every user: the UserId filter and its parameter
        /// are dropped.
        /// </summary>
        public async Task<(int tokens, int images, decimal imageCost)> GetAggregateAllUsersAsync(DateTime from, DateTime to)
        {
            const string query = @"
SELECT
    ISNULL(SUM(Tokens), 0) AS TotalTokens,
    ISNULL(SUM(Images), 0) AS TotalImages,
    ISNULL(SUM(ImageCost), 0) AS TotalImageCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE Timestamp BETWEEN @From AND @To;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var tokens = reader.GetInt32(reader.GetOrdinal("TotalTokens"));
                        var images = reader.GetInt32(reader.GetOrdinal("TotalImages"));
                        var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                        return (tokens, images, imageCost);
                    }
                }
            }

            return (0, 0, 0m);
        }

        /// <summary>
        /// Returns a user's total cost for the window from one scalar query that adds two sources.
        /// Agent rows are matched by CreatedDate and contribute TotalCost minus TotalImageCost.
        /// Usage rows are matched by Timestamp and contribute ImageCost plus TokenCost. Example: an
        /// agent row of 1.50 with 0.40 image cost, plus a usage row with 0.40 image cost and 0.05
        /// token cost, gives 1.10 + 0.45 = 1.55.
        /// </summary>
        public async Task<decimal> GetCostAggregateAsync(string userId, DateTime from, DateTime to)
        {
            // The inner ISNULL keeps a NULL TokenCost from turning that row's whole term,
            // including its ImageCost, into NULL. Each outer ISNULL makes an empty side count as
            // 0. Unlike the insert, this statement names TokenCost directly, so the column must
            // exist.
            const string query = @"
SELECT 
	ISNULL((SELECT SUM(TotalCost - TotalImageCost) FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE UserId = @UserId AND CreatedDate BETWEEN @From AND @To), 0) +
	ISNULL((SELECT SUM(ImageCost + ISNULL(TokenCost, 0)) FROM [Ixrovik.AiUsage] WITH (NOLOCK) WHERE UserId = @UserId AND Timestamp BETWEEN @From AND @To), 0) AS TotalCost;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@UserId", SqlDbType.NVarChar, 255) { Value = (object)userId });
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A missing or NULL scalar becomes 0m; the ISNULL wrapping already makes the sum
                // non-null in practice.
                return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
            }
        }

        /// <summary>
        /// All-user version of GetCostAggregateAsync, with the same two-source cost formula and no
        /// UserId filter.
        /// </summary>
        public async Task<decimal> GetCostAggregateAllUsersAsync(DateTime from, DateTime to)
        {
            const string query = @"
SELECT 
	ISNULL((SELECT SUM(TotalCost - TotalImageCost) FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE CreatedDate BETWEEN @From AND @To), 0) +
	ISNULL((SELECT SUM(ImageCost + ISNULL(TokenCost, 0)) FROM [Ixrovik.AiUsage] WITH (NOLOCK) WHERE Timestamp BETWEEN @From AND @To), 0) AS TotalCost;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
            }
        }

        /// <summary>
        /// Builds one user's per-day breakdown by running two grouped queries in turn and merging
        /// them by calendar date. The first pass fills tokens, images, image cost and token cost
        /// from the usage table. The second adds each day's agent cost into TokenCost and creates
        /// entries for days that have agent rows only. Example: a day with 0.20 image cost, 0.05
        /// token cost and 1.10 agent cost ends with TokenCost 1.15 and Cost 1.35.
        /// </summary>
        public async Task<System.Collections.Generic.List<DailyUsageAggregate>> GetDailyAggregateAsync(string userId, DateTime from, DateTime to)
        {
            // Keyed by the date part only, so rows from both queries for the same day land on one
            // entry.
            var resultByDate = new System.Collections.Generic.Dictionary<DateTime, DailyUsageAggregate>();
            // Days come from a server-side CAST to date, so grouping follows the stored timestamps
            // as they are.
            const string usageQuery = @"
SELECT
	CAST([Timestamp] AS date) AS [Date],
	ISNULL(SUM(Tokens), 0) AS TotalTokens,
	ISNULL(SUM(Images), 0) AS TotalImages,
	ISNULL(SUM(ImageCost), 0) AS TotalImageCost,
	ISNULL(SUM(ISNULL(TokenCost, 0)), 0) AS TotalTokenCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE UserId = @UserId
  AND [Timestamp] BETWEEN @From AND @To
GROUP BY CAST([Timestamp] AS date);";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(usageQuery, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@UserId", SqlDbType.NVarChar, 255) { Value = (object)userId });
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // .Date removes any time part the provider returns, so keys compare equal
                        // across the two passes.
                        var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                        var tokens = reader.GetInt32(reader.GetOrdinal("TotalTokens"));
                        var images = reader.GetInt32(reader.GetOrdinal("TotalImages"));
                        var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                        var tokenCost = Convert.ToDecimal(reader["TotalTokenCost"]);

                        // GROUP BY yields one row per date, so in this pass every date is new; the
                        // lookup matters in the second pass.
                        if (!resultByDate.TryGetValue(date, out var aggregate))
                        {
                            aggregate = new DailyUsageAggregate { Date = date };
                            resultByDate[date] = aggregate;
                        }

                        // Plain assignment is enough, since the entry was just created.
                        aggregate.Tokens = tokens;
                        aggregate.Images = images;
                        aggregate.ImageCost = imageCost;
                        aggregate.TokenCost = tokenCost;
                    }
                }
            }

            // Agent costs are grouped by the agent's CreatedDate, not by usage timestamp, so an
            // agent's cost falls on the day it was created.
            const string costQuery = @"
SELECT
	CAST(CreatedDate AS date) AS [Date],
	ISNULL(SUM(TotalCost - TotalImageCost), 0) AS TotalCost
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE UserId = @UserId
  AND CreatedDate BETWEEN @From AND @To
GROUP BY CAST(CreatedDate AS date);";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(costQuery, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@UserId", SqlDbType.NVarChar, 255) { Value = (object)userId });
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                        var cost = Convert.ToDecimal(reader["TotalCost"]);

                        // A day with agent cost but no usage row gets an entry with zero tokens,
                        // images and image cost.
                        if (!resultByDate.TryGetValue(date, out var aggregate))
                        {
                            aggregate = new DailyUsageAggregate { Date = date };
                            resultByDate[date] = aggregate;
                        }

                        // Added rather than assigned, so the token cost the first pass stored for
                        // that day is kept.
                        aggregate.TokenCost += cost;
                    }
                }
            }

            // Runs only after both passes, so Cost includes the merged agent cost.
            foreach (var aggregate in resultByDate.Values)
            {
                aggregate.Cost = aggregate.TokenCost + aggregate.ImageCost;
            }

            // Dictionary enumeration order is not defined, so the list is sorted by date
            // explicitly.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(resultByDate.Values, x => x.Date));
        }

        /// <summary>
        /// Same two-pass daily merge as GetDailyAggregateAsync, summed over every user instead of
        /// one.
        /// </summary>
        public async Task<System.Collections.Generic.List<DailyUsageAggregate>> GetDailyAggregateAllUsersAsync(DateTime from, DateTime to)
        {
            var resultByDate = new System.Collections.Generic.Dictionary<DateTime, DailyUsageAggregate>();
            const string usageQuery = @"
SELECT
	CAST([Timestamp] AS date) AS [Date],
	ISNULL(SUM(Tokens), 0) AS TotalTokens,
	ISNULL(SUM(Images), 0) AS TotalImages,
	ISNULL(SUM(ImageCost), 0) AS TotalImageCost,
	ISNULL(SUM(ISNULL(TokenCost, 0)), 0) AS TotalTokenCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE [Timestamp] BETWEEN @From AND @To
GROUP BY CAST([Timestamp] AS date);";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(usageQuery, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                        var tokens = reader.GetInt32(reader.GetOrdinal("TotalTokens"));
                        var images = reader.GetInt32(reader.GetOrdinal("TotalImages"));
                        var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                        var tokenCost = Convert.ToDecimal(reader["TotalTokenCost"]);

                        if (!resultByDate.TryGetValue(date, out var aggregate))
                        {
                            aggregate = new DailyUsageAggregate { Date = date };
                            resultByDate[date] = aggregate;
                        }

                        aggregate.Tokens = tokens;
                        aggregate.Images = images;
                        aggregate.ImageCost = imageCost;
                        aggregate.TokenCost = tokenCost;
                    }
                }
            }

            const string costQuery = @"
SELECT
	CAST(CreatedDate AS date) AS [Date],
	ISNULL(SUM(TotalCost - TotalImageCost), 0) AS TotalCost
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE CreatedDate BETWEEN @From AND @To
GROUP BY CAST(CreatedDate AS date);";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(costQuery, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@From", SqlDbType.DateTime2) { Value = (object)from });
                cmd.Parameters.Add(new SqlParameter("@To", SqlDbType.DateTime2) { Value = (object)to });

                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                        var cost = Convert.ToDecimal(reader["TotalCost"]);

                        if (!resultByDate.TryGetValue(date, out var aggregate))
                        {
                            aggregate = new DailyUsageAggregate { Date = date };
                            resultByDate[date] = aggregate;
                        }

                        aggregate.TokenCost += cost;
                    }
                }
            }

            foreach (var aggregate in resultByDate.Values)
            {
                aggregate.Cost = aggregate.TokenCost + aggregate.ImageCost;
            }

            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(resultByDate.Values, x => x.Date));
        }

        /// <summary>
        /// Returns the distinct user ids found in either the usage table or the agents table,
        /// sorted. NULL ids and ids that are empty or only spaces are dropped.
        /// </summary>
        public async Task<System.Collections.Generic.List<string>> GetUsersWithUsageAsync()
        {
            var users = new System.Collections.Generic.List<string>();
            const string query = @"
SELECT DISTINCT UserId
FROM (
	SELECT UserId FROM [Ixrovik.AiUsage] WITH (NOLOCK)
	UNION
	SELECT UserId FROM [Ixrovik.Agents] WITH (NOLOCK)
) u
WHERE UserId IS NOT NULL
  AND LTRIM(RTRIM(UserId)) <> ''
ORDER BY UserId;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // Column 0 is the only column, and the WHERE clause excludes NULL, so
                        // GetString never meets a DBNull.
                        users.Add(reader.GetString(0));
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Looks only in schema dbo for a table literally named "Ixrovik.AiUsage", with the dot
        /// part of the name. Opens synchronously, blocking the calling thread even when called from
        /// async code.
        /// </summary>
        private bool ColumnExists(string columnName)
        {
            // The column name is passed as a parameter rather than built into the SQL text; for a
            // single named table, the count is 0 or 1.
            const string query = @"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = 'dbo'
  AND TABLE_NAME = 'Ixrovik.AiUsage'
  AND COLUMN_NAME = @ColumnName;";

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.Add(new SqlParameter("@ColumnName", SqlDbType.NVarChar, 128) { Value = (object)columnName });
                conn.Open();
                // Convert.ToInt32 unboxes the scalar count; any count above zero means the column
                // exists.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }
    }
}
