/*
 * Records AI usage rows and reads cost and volume totals from two tables, [Ixrovik.AiUsage] and
 * [Ixrovik.Agents], using connections made by one injected factory. Inserts go into AiUsage in one
 * of two ways: on a fresh connection that first checks whether the TokenCost column exists, or on
 * a caller's open connection and transaction. Reads add the agents' cost minus their image cost to
 * the usage rows' image and token cost, and return it as single totals, per-day lists or ranked
 * per-user lists. Except for the transactional insert, each public method creates, opens and
 * disposes its own connection, so calls share no state beyond the factory.
 */
using Ixrovik.Services;
using System.Data;
using System.Data.Common;

namespace Ixrovik.Ai;

public class AiUsageStore
{
    /// <summary>
    /// The only source of connections; methods ask it for a new connection per query instead of
    /// holding one open.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Wraps the connection string in a ConnectionStringDbConnectionFactory and hands it to the
    /// factory constructor.
    /// </summary>
    public AiUsageStore(string connectionString)
        : this(new ConnectionStringDbConnectionFactory(connectionString))
    {
    }

    public AiUsageStore(IDbConnectionFactory connectionFactory)
    {
        // A null factory fails here, at construction, rather than at the first query.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Inserts one record on its own connection. The column list follows the live schema: TokenCost
    /// is written only when ColumnExists finds that column, so the same call works on tables with
    /// or without it.
    /// </summary>
    public async Task InsertUsageRecordAsync(AiUsageRecord record)
    {
        // This runs a separate synchronous query on a separate connection before every insert, so
        // each insert takes two round trips.
        var hasTokenCost = ColumnExists("TokenCost");
        var sql = @"
INSERT INTO [Ixrovik.AiUsage] (UserId, Tokens, Images, ImageCost, Timestamp)
VALUES (@UserId, @Tokens, @Images, @ImageCost, @Timestamp);";

        if (hasTokenCost)
        {
            sql = @"
INSERT INTO [Ixrovik.AiUsage] (UserId, Tokens, TokenCost, Images, ImageCost, Timestamp)
VALUES (@UserId, @Tokens, @TokenCost, @Images, @ImageCost, @Timestamp);";
        }

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        // Size 255 sets the UserId parameter length; every query in this class that filters on
        // UserId uses the same size.
        cmd.AddParameterWithValue("@UserId", record.UserId).Size = 255;
        cmd.AddParameterWithValue("@Tokens", record.Tokens);
        // Must stay in step with the SQL chosen above, because the @TokenCost parameter is added
        // only when the statement names it.
        if (hasTokenCost)
        {
            SetDecimalPrecision(cmd.AddParameterWithValue("@TokenCost", record.TokenCost));
        }
        cmd.AddParameterWithValue("@Images", record.Images);

        // Ensure decimal(18,6) so small costs (e.g., 0.00001) are preserved
        SetDecimalPrecision(cmd.AddParameterWithValue("@ImageCost", record.ImageCost));

        cmd.AddParameterWithValue("@Timestamp", record.Timestamp);

        // The connection opens only after all parameters are set; the command and connection are
        // both disposed when the method returns, after the insert has run.
        await conn.OpenAsync().ConfigureAwait(false);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // Insert using an existing connection + transaction
    public async Task InsertUsageRecordAsync(AiUsageRecord record, DbConnection connection, DbTransaction transaction)
    {
        // The caller owns the connection and the transaction. This overload never opens, commits
        // or disposes them, so the connection must already be open. Unlike the other overload, it
        // always writes TokenCost without checking the schema.
        if (connection == null) throw new ArgumentNullException(nameof(connection));

        var sql = @"
INSERT INTO [Ixrovik.AiUsage] (UserId, Tokens, TokenCost, Images, ImageCost, Timestamp)
VALUES (@UserId, @Tokens, @TokenCost, @Images, @ImageCost, @Timestamp);";

        using var command = connection.CreateTextCommand(sql);
        // Binding the command to the caller's transaction makes this insert commit or roll back
        // together with the caller's other work.
        command.Transaction = transaction;

        command.AddParameterWithValue("@UserId", record.UserId).Size = 255;
        command.AddParameterWithValue("@Tokens", record.Tokens);
        SetDecimalPrecision(command.AddParameterWithValue("@TokenCost", record.TokenCost));
        command.AddParameterWithValue("@Images", record.Images);
        SetDecimalPrecision(command.AddParameterWithValue("@ImageCost", record.ImageCost));
        command.AddParameterWithValue("@Timestamp", record.Timestamp);

        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // Aggregate tokens + images + imageCost for the period and user
    public async Task<(long totalTokens, long totalImages, decimal totalImageCost)> GetAggregateAsync(string userId, DateTime from, DateTime to)
    {
        // BETWEEN includes both ends, so a row stamped exactly at to is counted. Tokens and Images
        // are cast to BIGINT before summing so that the sums come back as 64-bit values, which the
        // GetInt64 reads below need. When no rows match, the SUMs are NULL and ISNULL turns them
        // into 0.
        var sql = @"
SELECT
    ISNULL(SUM(CAST(Tokens AS BIGINT)), 0) AS TotalTokens,
    ISNULL(SUM(CAST(Images AS BIGINT)), 0) AS TotalImages,
	    ISNULL(SUM(ImageCost), 0) AS TotalImageCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE UserId = @UserId
  AND Timestamp BETWEEN @From AND @To;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@UserId", userId).Size = 255;
        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
        // An aggregate with no GROUP BY returns one row even when nothing matches, so this branch
        // is the usual path; the zero fallback below only covers a reader with no row.
        if (await reader.ReadAsync().ConfigureAwait(false))
        {
            var totalTokens = reader.GetInt64(reader.GetOrdinal("TotalTokens"));
            var totalImages = reader.GetInt64(reader.GetOrdinal("TotalImages"));
            // Convert.ToDecimal accepts whichever numeric type the provider returns for the summed
            // cost.
            var totalImageCost = Convert.ToDecimal(reader["TotalImageCost"]);
            return (totalTokens, totalImages, totalImageCost);
        }

        return (0L, 0L, 0m);
    }

    /// <summary>
    /// Returns the same totals as GetAggregateAsync, but with no user filter, over every row in the
    /// inclusive from..to range.
    /// </summary>
    public async Task<(long totalTokens, long totalImages, decimal totalImageCost)> GetAggregateAllUsersAsync(DateTime from, DateTime to)
    {
        var sql = @"
SELECT
    ISNULL(SUM(CAST(Tokens AS BIGINT)), 0) AS TotalTokens,
    ISNULL(SUM(CAST(Images AS BIGINT)), 0) AS TotalImages,
    ISNULL(SUM(ImageCost), 0) AS TotalImageCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE Timestamp BETWEEN @From AND @To;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
        if (await reader.ReadAsync().ConfigureAwait(false))
        {
            var totalTokens = reader.GetInt64(reader.GetOrdinal("TotalTokens"));
            var totalImages = reader.GetInt64(reader.GetOrdinal("TotalImages"));
            var totalImageCost = Convert.ToDecimal(reader["TotalImageCost"]);
            return (totalTokens, totalImages, totalImageCost);
        }

        return (0L, 0L, 0m);
    }

    // Total cost combining agents' TotalCost (minus ImageCost) and AiUsage ImageCost + TokenCost
    public async Task<decimal> GetCostAggregateAsync(string userId, DateTime from, DateTime to)
    {
        // The two subqueries are added together in SQL to give one scalar. Example: an agent with
        // TotalCost 1.50 and TotalImageCost 0.20 gives 1.30, and a usage row with ImageCost 0.04
        // and NULL TokenCost gives 0.04, so the result is 1.34. Each subquery has its own ISNULL,
        // so a side with no rows adds 0 instead of turning the whole sum into NULL.
        var sql = @"
SELECT
	ISNULL((SELECT SUM(TotalCost - TotalImageCost) FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE UserId = @UserId AND CreatedDate BETWEEN @From AND @To), 0) +
	ISNULL((SELECT SUM(ImageCost + ISNULL(TokenCost, 0)) FROM [Ixrovik.AiUsage] WITH (NOLOCK) WHERE UserId = @UserId AND Timestamp BETWEEN @From AND @To), 0) AS TotalCost;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@UserId", userId).Size = 255;
        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // The null and DBNull checks yield 0 if the scalar comes back empty; because of the ISNULL
        // wrappers, the query itself already returns a number.
        return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
    }

    public async Task<decimal> GetCostAggregateAllUsersAsync(DateTime from, DateTime to)
    {
        // Uses the same combination as GetCostAggregateAsync, across all users.
        var sql = @"
SELECT
	ISNULL((SELECT SUM(TotalCost - TotalImageCost) FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE CreatedDate BETWEEN @From AND @To), 0) +
	ISNULL((SELECT SUM(ImageCost + ISNULL(TokenCost, 0)) FROM [Ixrovik.AiUsage] WITH (NOLOCK) WHERE Timestamp BETWEEN @From AND @To), 0) AS TotalCost;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
    }

    // Per-day aggregates: Tokens, Images, ImageCost, TokenCost and Cost
    public async Task<List<DailyUsageAggregate>> GetDailyAggregateAsync(string userId, DateTime from, DateTime to)
    {
        // Keyed by calendar date, so that the usage rows and the agent rows for the same day merge
        // into one entry.
        var resultByDate = new Dictionary<DateTime, DailyUsageAggregate>();

        using (var conn = _connectionFactory.CreateConnection())
        using (var cmd = conn.CreateTextCommand(@"
SELECT
	CAST([Timestamp] AS date) AS [Date],
	ISNULL(SUM(CAST(Tokens AS BIGINT)), 0) AS TotalTokens,
	ISNULL(SUM(CAST(Images AS BIGINT)), 0) AS TotalImages,
	ISNULL(SUM(ImageCost), 0) AS TotalImageCost,
	ISNULL(SUM(ISNULL(TokenCost, 0)), 0) AS TotalTokenCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE UserId = @UserId
  AND [Timestamp] BETWEEN @From AND @To
GROUP BY CAST([Timestamp] AS date);"))
        {
            cmd.AddParameterWithValue("@UserId", userId).Size = 255;
            cmd.AddParameterWithValue("@From", from);
            cmd.AddParameterWithValue("@To", to);

            await conn.OpenAsync().ConfigureAwait(false);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            // GROUP BY date gives at most one row per day here, so the plain assignments below set
            // each day only once.
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // .Date removes any time part from the value read, so the keys from both queries
                // compare equal for the same day.
                var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                var tokens = reader.GetInt64(reader.GetOrdinal("TotalTokens"));
                var images = reader.GetInt64(reader.GetOrdinal("TotalImages"));
                var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                var tokenCost = Convert.ToDecimal(reader["TotalTokenCost"]);

                if (!resultByDate.TryGetValue(date, out var agg))
                {
                    agg = new DailyUsageAggregate { Date = date };
                    resultByDate[date] = agg;
                }

                // These lines assign rather than add. That is only correct because this query runs
                // first; if the agents query ran before it, the agents' cost would be overwritten
                // and lost.
                agg.Tokens = tokens;
                agg.Images = images;
                agg.ImageCost = imageCost;
                agg.TokenCost = tokenCost;
            }
        }

        // Add token cost from agents (TotalCost - TotalImageCost)
        using (var conn = _connectionFactory.CreateConnection())
        using (var cmd = conn.CreateTextCommand(@"
SELECT
	CAST(CreatedDate AS date) AS [Date],
	ISNULL(SUM(TotalCost - TotalImageCost), 0) AS TotalCost
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE UserId = @UserId
  AND CreatedDate BETWEEN @From AND @To
GROUP BY CAST(CreatedDate AS date);"))
        {
            cmd.AddParameterWithValue("@UserId", userId).Size = 255;
            cmd.AddParameterWithValue("@From", from);
            cmd.AddParameterWithValue("@To", to);

            await conn.OpenAsync().ConfigureAwait(false);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                var tokenCost = Convert.ToDecimal(reader["TotalCost"]);

                // A day that has agent rows but no usage rows gets a new entry here, with Tokens,
                // Images and ImageCost left at zero.
                if (!resultByDate.TryGetValue(date, out var agg))
                {
                    agg = new DailyUsageAggregate { Date = date };
                    resultByDate[date] = agg;
                }

                // Adding onto TokenCost folds the agents' non-image cost into the token figure.
                // Example: a day with usage ImageCost 0.10 and TokenCost 0.05, plus agents at
                // 0.30, ends with TokenCost 0.35.
                agg.TokenCost += tokenCost;
            }
        }

        foreach (var r in resultByDate.Values)
        {
            // Cost is computed only after both queries have run; for the example day above it
            // becomes 0.35 + 0.10 = 0.45.
            r.Cost = r.TokenCost + r.ImageCost;
        }

        // Dictionary order has no meaning, so the list is sorted by ascending date. Days with no
        // rows in either table are absent, not filled with zeros.
        return resultByDate.Values.OrderBy(x => x.Date).ToList();
    }

    public async Task<List<DailyUsageAggregate>> GetDailyAggregateAllUsersAsync(DateTime from, DateTime to)
    {
        // Uses the same two-pass merge as GetDailyAggregateAsync, without the user filter. The
        // usage pass must again run before the agents pass, because it assigns values instead of
        // adding them.
        var resultByDate = new Dictionary<DateTime, DailyUsageAggregate>();

        using (var conn = _connectionFactory.CreateConnection())
        using (var cmd = conn.CreateTextCommand(@"
SELECT
	CAST([Timestamp] AS date) AS [Date],
	ISNULL(SUM(CAST(Tokens AS BIGINT)), 0) AS TotalTokens,
	ISNULL(SUM(CAST(Images AS BIGINT)), 0) AS TotalImages,
	ISNULL(SUM(ImageCost), 0) AS TotalImageCost,
	ISNULL(SUM(ISNULL(TokenCost, 0)), 0) AS TotalTokenCost
FROM [Ixrovik.AiUsage] WITH (NOLOCK)
WHERE [Timestamp] BETWEEN @From AND @To
GROUP BY CAST([Timestamp] AS date);"))
        {
            cmd.AddParameterWithValue("@From", from);
            cmd.AddParameterWithValue("@To", to);

            await conn.OpenAsync().ConfigureAwait(false);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                var tokens = reader.GetInt64(reader.GetOrdinal("TotalTokens"));
                var images = reader.GetInt64(reader.GetOrdinal("TotalImages"));
                var imageCost = Convert.ToDecimal(reader["TotalImageCost"]);
                var tokenCost = Convert.ToDecimal(reader["TotalTokenCost"]);

                if (!resultByDate.TryGetValue(date, out var agg))
                {
                    agg = new DailyUsageAggregate { Date = date };
                    resultByDate[date] = agg;
                }

                agg.Tokens = tokens;
                agg.Images = images;
                agg.ImageCost = imageCost;
                agg.TokenCost = tokenCost;
            }
        }

        // Add token cost from agents (TotalCost - TotalImageCost)
        using (var conn = _connectionFactory.CreateConnection())
        using (var cmd = conn.CreateTextCommand(@"
SELECT
	CAST(CreatedDate AS date) AS [Date],
	ISNULL(SUM(TotalCost - TotalImageCost), 0) AS TotalCost
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE CreatedDate BETWEEN @From AND @To
GROUP BY CAST(CreatedDate AS date);"))
        {
            cmd.AddParameterWithValue("@From", from);
            cmd.AddParameterWithValue("@To", to);

            await conn.OpenAsync().ConfigureAwait(false);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var date = reader.GetDateTime(reader.GetOrdinal("Date")).Date;
                var tokenCost = Convert.ToDecimal(reader["TotalCost"]);

                if (!resultByDate.TryGetValue(date, out var agg))
                {
                    agg = new DailyUsageAggregate { Date = date };
                    resultByDate[date] = agg;
                }

                // The agents' cost for the day is added to whatever the usage pass assigned, or to
                // zero for a day the usage pass did not cover.
                agg.TokenCost += tokenCost;
            }
        }

        foreach (var r in resultByDate.Values)
        {
            r.Cost = r.TokenCost + r.ImageCost;
        }

        return resultByDate.Values.OrderBy(x => x.Date).ToList();
    }

    public async Task<List<string>> GetUsersWithUsageAsync()
    {
        var users = new List<string>();

        // UNION already removes duplicates across the two tables. Rows whose UserId is NULL, empty
        // or only spaces are dropped, and the list comes back sorted by UserId.
        var sql = @"
SELECT DISTINCT UserId
FROM (
	SELECT UserId FROM [Ixrovik.AiUsage] WITH (NOLOCK)
	UNION
	SELECT UserId FROM [Ixrovik.Agents] WITH (NOLOCK)
) u
WHERE UserId IS NOT NULL
  AND LTRIM(RTRIM(UserId)) <> ''
ORDER BY UserId;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        await conn.OpenAsync().ConfigureAwait(false);
        using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Column 0 is the only column, and the WHERE clause above excludes NULLs, so GetString
            // never receives one.
            users.Add(reader.GetString(0));
        }

        return users;
    }

    public async Task<List<UserUsageAggregate>> GetTopUsersByCostAsync(
        DateTime from,
        DateTime to,
        int top,
        IReadOnlyCollection<Guid>? profileIds = null)
    {
        // A non-empty profile collection switches to a query over agents only; a null or empty
        // collection means no profile filter.
        if (profileIds != null && profileIds.Count > 0)
        {
            return await GetTopUsersByProfileCostAsync(from, to, top, profileIds).ConfigureAwait(false);
        }

        // Unlike the BETWEEN queries above, this range is half-open: from is included and to is
        // not. Agent rows add their non-image cost with zero tokens and images, while usage rows
        // add image plus token cost and their token and image counts; UNION ALL keeps every row so
        // that all of them are summed. Users with equal cost are ordered by UserId, so their order
        // is fixed. The LEFT JOIN keeps users who are missing from the directory, with a NULL
        // DisplayName.
        var sql = @"
SELECT TOP (@Top)
	g.UserId,
	ud.FullName AS DisplayName,
	g.TotalCost,
	g.TotalTokens,
	g.TotalImages
FROM (
	SELECT
		c.UserId,
		ISNULL(SUM(c.Cost), 0) AS TotalCost,
		ISNULL(SUM(c.Tokens), 0) AS TotalTokens,
		ISNULL(SUM(c.Images), 0) AS TotalImages
	FROM (
		SELECT UserId, TotalCost - TotalImageCost AS Cost, CAST(0 AS BIGINT) AS Tokens, CAST(0 AS BIGINT) AS Images
		FROM [Ixrovik.Agents] WITH (NOLOCK)
		WHERE CreatedDate >= @From AND CreatedDate < @To
		UNION ALL
		SELECT UserId, ImageCost + ISNULL(TokenCost, 0), CAST(Tokens AS BIGINT), CAST(Images AS BIGINT)
		FROM [Ixrovik.AiUsage] WITH (NOLOCK)
		WHERE [Timestamp] >= @From AND [Timestamp] < @To
	) c
	WHERE c.UserId IS NOT NULL AND LTRIM(RTRIM(c.UserId)) <> ''
	GROUP BY c.UserId
) g
LEFT JOIN [Ixrovik.UserDirectory] ud WITH (NOLOCK) ON ud.UserName = g.UserId
ORDER BY g.TotalCost DESC, g.UserId ASC;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        // @Top feeds TOP (@Top), which caps how many ranked users are returned.
        cmd.AddParameterWithValue("@Top", top);
        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        return await ReadUserUsageAggregatesAsync(cmd).ConfigureAwait(false);
    }

    /// <summary>
    /// Ranks users by the agents' full TotalCost, image cost included, for agents whose ProfileId
    /// is in the given set. Tokens come from TotalTokensUsed, images are always 0, and the from..to
    /// range is half-open.
    /// </summary>
    private async Task<List<UserUsageAggregate>> GetTopUsersByProfileCostAsync(
        DateTime from,
        DateTime to,
        int top,
        IReadOnlyCollection<Guid> profileIds)
    {
        // Build parameterized IN-clause: @Profile0, @Profile1, @Profile2...
        var paramNames = profileIds.Select((_, index) => "@Profile" + index).ToList();

        // Only the generated parameter names are placed into the SQL text, never the ids
        // themselves. For three ids the clause reads IN (@Profile0, @Profile1, @Profile2).
        var sql = $@"
SELECT TOP (@Top)
	g.UserId,
	ud.FullName AS DisplayName,
	g.TotalCost,
	g.TotalTokens,
	g.TotalImages
FROM (
	SELECT
		UserId,
		ISNULL(SUM(TotalCost), 0) AS TotalCost,
		ISNULL(SUM(CAST(TotalTokensUsed AS BIGINT)), 0) AS TotalTokens,
		CAST(0 AS BIGINT) AS TotalImages
	FROM [Ixrovik.Agents] WITH (NOLOCK)
	WHERE ProfileId IS NOT NULL AND ProfileId IN ({string.Join(", ", paramNames)})
	  AND CreatedDate >= @From AND CreatedDate < @To
	  AND UserId IS NOT NULL AND LTRIM(RTRIM(UserId)) <> ''
	GROUP BY UserId
) g
LEFT JOIN [Ixrovik.UserDirectory] ud WITH (NOLOCK) ON ud.UserName = g.UserId
ORDER BY g.TotalCost DESC, g.UserId ASC;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@Top", top);
        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        var i = 0;
        // Names and values are paired by position, so this loop must enumerate profileIds in the
        // same order as the Select that built paramNames.
        foreach (var pid in profileIds)
        {
            cmd.AddParameterWithValue(paramNames[i++], pid);
        }

        await conn.OpenAsync().ConfigureAwait(false);
        return await ReadUserUsageAggregatesAsync(cmd).ConfigureAwait(false);
    }

    /// <summary>
    /// Expects a command whose connection is already open and whose result has UserId, DisplayName,
    /// TotalCost, TotalTokens and TotalImages columns, as both top-user queries produce.
    /// DisplayName becomes null when the directory join found no match.
    /// </summary>
    private static async Task<List<UserUsageAggregate>> ReadUserUsageAggregatesAsync(DbCommand cmd)
    {
        var results = new List<UserUsageAggregate>();

        using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            results.Add(new UserUsageAggregate
            {
                UserId = reader.GetString(reader.GetOrdinal("UserId")),
                DisplayName = reader.IsDBNull(reader.GetOrdinal("DisplayName")) ? null : reader.GetString(reader.GetOrdinal("DisplayName")),
                TotalCost = Convert.ToDecimal(reader["TotalCost"]),
                TotalTokens = reader.GetInt64(reader.GetOrdinal("TotalTokens")),
                TotalImages = reader.GetInt64(reader.GetOrdinal("TotalImages"))
            });
        }

        return results;
    }

    /// <summary>
    /// Lists each profile that has at least one agent created in the half-open from..to window.
    /// </summary>
    public async Task<List<ProfileUsageEntry>> GetProfilesWithAgentUsageAsync(DateTime from, DateTime to)
    {
        var results = new List<ProfileUsageEntry>();

        // For each DISTINCT ProfileId that has usage in the window, take the
        // ProfileName recorded by the most recent agent.
        var sql = @"
SELECT
	p.ProfileId,
	(SELECT TOP 1 a.ProfileName
	 FROM [Ixrovik.Agents] a WITH (NOLOCK)
	 WHERE a.ProfileId = p.ProfileId AND a.ProfileName IS NOT NULL
	 ORDER BY a.CreatedDate DESC) AS ProfileName
FROM (
	SELECT DISTINCT ProfileId
	FROM [Ixrovik.Agents] WITH (NOLOCK)
	WHERE ProfileId IS NOT NULL
	  AND CreatedDate >= @From AND CreatedDate < @To
) p;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@From", from);
        cmd.AddParameterWithValue("@To", to);

        await conn.OpenAsync().ConfigureAwait(false);
        using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // The name lookup is not limited to the window: it takes the latest non-NULL
            // ProfileName among all of that profile's agents, and it is read as null only when
            // none of them has a name.
            results.Add(new ProfileUsageEntry
            {
                ProfileId = reader.GetGuid(reader.GetOrdinal("ProfileId")),
                ProfileName = reader.IsDBNull(reader.GetOrdinal("ProfileName")) ? null : reader.GetString(reader.GetOrdinal("ProfileName"))
            });
        }

        return results;
    }

    /// <summary>
    /// Counts the rows in INFORMATION_SCHEMA.COLUMNS that match this table in the dbo schema; any
    /// count above zero means the column exists. It uses synchronous Open and ExecuteScalar, so the
    /// async insert that calls it blocks its thread for this query.
    /// </summary>
    private bool ColumnExists(string columnName)
    {
        const string sql = @"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = 'dbo'
  AND TABLE_NAME = 'Ixrovik.AiUsage'
  AND COLUMN_NAME = @ColumnName;";

        using var conn = _connectionFactory.CreateConnection();
        using var cmd = conn.CreateTextCommand(sql);

        cmd.AddParameterWithValue("@ColumnName", columnName).Size = 128;
        conn.Open();
        var result = Convert.ToInt32(cmd.ExecuteScalar());
        return result > 0;
    }

    /// <summary>
    /// Precision 18 with scale 6 gives six digits after the decimal point and twelve before it, so
    /// values up to 999999999999.999999 fit.
    /// </summary>
    private static void SetDecimalPrecision(DbParameter parameter)
    {
        parameter.Precision = 18;
        parameter.Scale = 6;
    }
}
