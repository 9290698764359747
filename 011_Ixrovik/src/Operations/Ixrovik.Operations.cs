/*
 * Records and reads which content items each user has visited, using one SQL Server table and a
 * short-lived in-memory cache. A write first rebuilds the item from its stored visit row with
 * ExactVisit, then resolves a path and name with DescribeItem, and upserts one row per user and
 * exact item version with a MERGE, either inline or on a background task. After the write it drops
 * every cached history list for that user. Reads load rows through UserDataCache, keyed by the
 * resolved subject key or the login, and then Readable drops entries the user can no longer read.
 * UserDataCache also holds a separate cache for preference JSON, and GetMissingTables checks that
 * the table and its columns exist.
 */
#pragma warning disable 1591
using System;
using System.Data.SqlClient;
using System.Linq;

namespace Ixrovik.Operations
{
    #region UserBrowseHistoryStore.cs
    /// <summary>
    /// Each public method that touches the database returns early or returns an empty list when the
    /// connection string is blank, but coordinate validation and Guid.Parse still run first, so a
    /// malformed item id still throws a FormatException.
    /// </summary>
    public class UserBrowseHistoryStore
    {
        /// <summary>
        /// May be null or blank; HasConnectionString is the gate each database path checks before
        /// opening a connection.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Optional, and may stay null; it is used only as the store set handed to
        /// ContractServiceReads.Read in DescribeItem.
        /// </summary>
        private readonly Ixrovik.Content.Contracts.IContentStores _stores;

        public UserBrowseHistoryStore(string connectionString, Ixrovik.Content.Contracts.IContentStores stores = null)
        {
            _connectionString = connectionString;
            _stores = stores;
        }

        /// <summary>
        /// Both recording methods treat a (null, null) result as "do not write a row", so a lookup
        /// that misses or returns a non-matching entry suppresses the visit entirely.
        /// </summary>
        internal (string Path, string Name) DescribeItem(ItemDescriptor item)
        {
            // Validate before any read is taken out for this item, so a malformed item can never fan out
            // into a database read.
            Ixrovik.UserFavorites.PersonalContentCoordinates.Validate(item.Database, Guid.Parse(item.Id), item.Language, item.Version);

            // The lookup is exact-key, so it returns the same build that was requested, never a different version;
            // anything that does not match those coordinates is ignored.
            var entry = ContractServiceReads.Read(item, _stores, false);
            if (!Ixrovik.UserFavorites.PersonalContentCoordinates.Matches(entry, item.Database, Guid.Parse(item.Id), item.Language, item.Version))
            {
                // A non-null entry that fails the coordinate match is reported exactly like a
                // missing one.
                return (null, null);
            }

            return (entry?.Path, entry?.Name);
        }

        /// <summary>
        /// Whether a persisted connection string is available for browse-history persistence.
        /// </summary>
        private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

        /// <summary>
        /// Returns null when there is no connection string or no stored visit row. Otherwise it
        /// builds a fresh descriptor whose version comes from the row, not the request, with the
        /// database copied across; both recording paths continue only with this rebuilt descriptor.
        /// </summary>
        internal ItemDescriptor ExactVisit(string userName, ItemDescriptor item)
        {
            var itemId = Guid.Parse(item.Id);
            // ValidateVisit is a separate check from the Validate call used by the read paths; it
            // runs before the connection-string gate, so it applies even when persistence is off.
            Ixrovik.UserFavorites.PersonalContentCoordinates.ValidateVisit(item.Database, itemId, item.Language, item.Version);
            if (!HasConnectionString)
            {
                return null;
            }

            var row = Ixrovik.UserFavorites.PersonalContentCoordinates.ReadVisit(userName, item.Database, itemId, item.Language, item.Version);
            // Database is not a constructor argument, so it has to be set in the initializer or
            // the rebuilt descriptor would lose it.
            return row == null
                ? null
                : new ItemDescriptor(itemId, item.Language, row.Version) { Database = item.Database };
        }


        /// <summary>
        /// Records that a user visited a content item.
        /// </summary>
        /// <param name="userName">The user who visited the item.</param>
        /// <param name="item">The typed content coordinates visited.</param>
        /// <param name="sessionId">Optional session ID for grouping visits.</param>
        public void RecordVisit(string userName, ItemDescriptor item, Guid? sessionId = null)
        {
            // Passes the login as the display name too, so the UserFullName column ends up holding
            // the login; the write runs synchronously and its exceptions reach the caller.
            RecordVisit(userName, userName, item, sessionId);
        }

        /// <summary>
        /// Records that a user visited a content item WITHOUT making the caller wait on the database write.
        /// </summary>
        /// <param name="userName">The user's login, as supplied to the current-user context.</param>
        /// <param name="userDisplayName">The user's full name.</param>
        /// <param name="item">The typed content coordinates visited. Path and name are resolved from the exact contract build that is recorded.</param>
        /// <param name="sessionId">Optional session ID for grouping visits.</param>
        /// <remarks>
        /// <para>The MERGE into the browse-history table runs on a background task that opens its own connection:
        /// after the request returns, the ambient connection may have been disposed.</para>
        /// <para>Failures are swallowed — browse history is supplementary.</para>
        /// </remarks>
        public void RecordVisitInBackground(string userName, string userDisplayName, ItemDescriptor item, Guid? sessionId = null)
        {
            // From here on item is the rebuilt descriptor, so every later read, including the
            // version written to the row, uses the stored visit's values.
            item = ExactVisit(userName, item);
            if (item == null)
            {
                return;
            }

            // The content lookup runs on the calling thread before the task starts, so only the
            // SQL write is deferred.
            var details = DescribeItem(item);
            var itemPath = details.Path;
            var itemName = details.Name;
            // A row is written only when at least one of path or name was resolved.
            if (itemPath == null && itemName == null)
            {
                return;
            }

            // These values are copied into locals so the background lambda captures plain values;
            // visitedAt is taken now, so the stored time is the visit time rather than the moment
            // the write happens to run.
            var store = item.Database;
            var itemId = item.Id;
            var itemLanguage = item.Language;
            var itemVersion = item.Version;
            var visitedAt = DateTime.UtcNow;
            var connectionString = _connectionString;
            // May be null; the MERGE and the cache key then fall back to matching by login alone.
            var subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userName);

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }

            // The task is discarded and never awaited, so the caller cannot observe completion or
            // failure. Exceptions raised before this point, such as from validation or Guid.Parse
            // in ExactVisit, still reach the caller.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using var connection = new SqlConnection(connectionString);
                    Ixrovik.UserFavorites.PersonalContentSql.Open(connection);

                    // With a subject key, a row matches by that key or as a keyless row with the
                    // same login. Without one, only keyless rows with the same login match. On a
                    // match, SubjectId is overwritten, so a login-only row is upgraded to the
                    // subject key. HOLDLOCK holds the range lock so that concurrent visits to the
                    // same item update one row instead of each inserting one. If more than one
                    // existing row matches, SQL Server rejects the MERGE, and here that error is
                    // swallowed.
                    const string sql = @"
								MERGE [Ixrovik.UserBrowseHistory] WITH (HOLDLOCK) AS Target
								USING (SELECT @SubjectId AS SubjectId, @UserName AS UserName, @Store AS Store, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
								ON ((Source.SubjectId IS NOT NULL AND Target.SubjectId = Source.SubjectId)
									OR (Target.SubjectId IS NULL AND Target.UserName = Source.UserName))
									AND Target.Store = Source.Store AND Target.ItemId = Source.ItemId
									AND Target.ItemLanguage = Source.ItemLanguage 
									AND Target.ItemVersion = Source.ItemVersion
								WHEN MATCHED THEN
									UPDATE SET 
										SubjectId = Source.SubjectId,
										UserName = Source.UserName,
										VisitedAt = @VisitedAt,
										SessionId = @SessionId,
										ItemPath = @ItemPath,
										ItemName = @ItemName,
										UserFullName = @UserFullName
								WHEN NOT MATCHED THEN
									INSERT (SubjectId, UserName, UserFullName, Store, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName)
									VALUES (@SubjectId, @UserName, @UserFullName, @Store, @ItemId, @ItemLanguage, @ItemVersion, @VisitedAt, @SessionId, @ItemPath, @ItemName);";

                    using var command = new SqlCommand(sql, connection);
                    command.Parameters.AddWithValue("@UserName", userName);
                    command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? System.DBNull.Value);
                    // A missing display name falls back to the login rather than storing NULL.
                    command.Parameters.AddWithValue("@UserFullName", userDisplayName ?? userName);
                    command.Parameters.AddWithValue("@Store", store);
                    // Id is held as a string on the descriptor and parsed again here for the
                    // uniqueidentifier column.
                    command.Parameters.AddWithValue("@ItemId", Guid.Parse(itemId));
                    command.Parameters.AddWithValue("@ItemLanguage", itemLanguage);
                    command.Parameters.AddWithValue("@ItemVersion", itemVersion);
                    command.Parameters.AddWithValue("@VisitedAt", visitedAt);
                    command.Parameters.AddWithValue("@SessionId", sessionId.HasValue ? (object)sessionId.Value : System.DBNull.Value);
                    command.Parameters.AddWithValue("@ItemPath", (object)itemPath ?? System.DBNull.Value);
                    command.Parameters.AddWithValue("@ItemName", (object)itemName ?? System.DBNull.Value);

                    // If the statement throws, control jumps to the catch and the cache is not
                    // invalidated, so readers keep the previous list until its ten-second expiry.
                    command.ExecuteNonQuery();

                    // The user's history list embeds these item paths, so the cached list is stale from here on.
                    UserDataCache.InvalidateBrowseHistory(subjectId ?? userName);
                }
                catch (Exception)
                {
                    // Best-effort; browse history is supplementary.
                }
            });
        }

        /// <summary>
        /// Records that a user visited a content item.
        /// </summary>
        /// <param name="userName">The user's login, as supplied to the current-user context (e.g. Sitecore.Context.User.Name).</param>
        /// <param name="userDisplayName">The user's full name (e.g. Sitecore.Context.User.Profile.FullName).</param>
        /// <param name="item">The typed content coordinates visited.</param>
        /// <param name="sessionId">Optional session ID for grouping visits.</param>
        /// <remarks>Updates the existing entry's timestamps if this user has already visited this item before.</remarks>
        public void RecordVisit(string userName, string userDisplayName, ItemDescriptor item, Guid? sessionId = null)
        {
            // Same gate as the background path: a null here means nothing is written and no
            // connection is opened.
            item = ExactVisit(userName, item);
            if (item == null)
            {
                return;
            }

            var subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userName);
            using var connection = new SqlConnection(_connectionString);
            // The connection is opened before DescribeItem runs; the using declaration still
            // disposes it if the method returns early below.
            Ixrovik.UserFavorites.PersonalContentSql.Open(connection);

            // Look up the path + name of the item so downstream UI (e.g. link recommendations) can show where the visit occurred.
            var (itemPath, itemName) = DescribeItem(item);

            // Without either a path or a name, no row is written.
            if (itemPath == null && itemName == null)
            {
                return;
            }

            // This must stay identical to the statement in RecordVisitInBackground; a change to
            // the matching rule in one must be made in the other, or the two paths would create or
            // match different rows.
            const string sql = @"
					MERGE [Ixrovik.UserBrowseHistory] WITH (HOLDLOCK) AS Target
					USING (SELECT @SubjectId AS SubjectId, @UserName AS UserName, @Store AS Store, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
					ON ((Source.SubjectId IS NOT NULL AND Target.SubjectId = Source.SubjectId)
						OR (Target.SubjectId IS NULL AND Target.UserName = Source.UserName))
						AND Target.Store = Source.Store AND Target.ItemId = Source.ItemId
						AND Target.ItemLanguage = Source.ItemLanguage 
						AND Target.ItemVersion = Source.ItemVersion
					WHEN MATCHED THEN
						UPDATE SET 
							SubjectId = Source.SubjectId,
							UserName = Source.UserName,
							VisitedAt = @VisitedAt,
							SessionId = @SessionId,
							ItemPath = @ItemPath,
							ItemName = @ItemName,
							UserFullName = @UserFullName
					WHEN NOT MATCHED THEN
						INSERT (SubjectId, UserName, UserFullName, Store, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName)
						VALUES (@SubjectId, @UserName, @UserFullName, @Store, @ItemId, @ItemLanguage, @ItemVersion, @VisitedAt, @SessionId, @ItemPath, @ItemName);";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@UserName", userName);
            command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@UserFullName", userDisplayName ?? userName);
            command.Parameters.AddWithValue("@Store", item.Database);
            command.Parameters.AddWithValue("@ItemId", Guid.Parse(item.Id));
            command.Parameters.AddWithValue("@ItemLanguage", item.Language);
            command.Parameters.AddWithValue("@ItemVersion", item.Version);
            // Unlike the background path, the timestamp is taken at write time, which here is also
            // the visit time.
            command.Parameters.AddWithValue("@VisitedAt", DateTime.UtcNow);
            command.Parameters.AddWithValue("@SessionId", sessionId.HasValue ? (object)sessionId.Value : System.DBNull.Value);
            command.Parameters.AddWithValue("@ItemPath", (object)itemPath ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@ItemName", (object)itemName ?? System.DBNull.Value);

            // Any SQL error propagates to the caller from this path, and the cache is then left
            // untouched.
            command.ExecuteNonQuery();

            // The user's history list embeds these item paths, so the cached list is stale from here on.
            UserDataCache.InvalidateBrowseHistory(subjectId ?? userName);
        }

        /// <summary>
        /// Gets the list of visitors for a specific item.
        /// </summary>
        /// <param name="item">The typed content coordinates.</param>
        /// <param name="maxResults">Maximum number of results to return.</param>
        public System.Collections.Generic.IList<ItemVisitor> GetItemVisitors(ItemDescriptor item, int maxResults = 50)
        {
            // Lists visitors of one exact store, id, language and version across all users, newest
            // first; SessionId is selected but not copied into the result.
            Ixrovik.UserFavorites.PersonalContentCoordinates.Validate(item.Database, Guid.Parse(item.Id), item.Language, item.Version);
            if (!HasConnectionString)
            {
                return new System.Collections.Generic.List<ItemVisitor>();
            }

            // The connection is created here but opened only after the command is built, just
            // before it is read.
            using var connection = new SqlConnection(_connectionString);

            // NOLOCK reads without taking shared locks, so results can include rows from writes
            // that have not yet committed.
            const string sql = @"
					SELECT TOP (@MaxResults) UserName, UserFullName, VisitedAt, SessionId
					FROM [Ixrovik.UserBrowseHistory] WITH (NOLOCK)
					WHERE Store = @Store AND ItemId = @ItemId AND ItemLanguage = @ItemLanguage AND ItemVersion = @ItemVersion
					ORDER BY VisitedAt DESC";

            var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Store", item.Database);
            command.Parameters.AddWithValue("@ItemId", Guid.Parse(item.Id));
            command.Parameters.AddWithValue("@ItemLanguage", item.Language);
            command.Parameters.AddWithValue("@ItemVersion", item.Version);
            // TOP with maxResults 0 returns no rows, and SQL Server rejects a negative TOP value
            // with an error.
            command.Parameters.AddWithValue("@MaxResults", maxResults);

            Ixrovik.UserFavorites.PersonalContentSql.Open(connection);

            var visitors = new System.Collections.Generic.List<ItemVisitor>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                visitors.Add(new ItemVisitor
                {
                    UserName = reader.GetString(reader.GetOrdinal("UserName")),
                    UserFullName = reader.IsDBNull(reader.GetOrdinal("UserFullName")) ? null : reader.GetString(reader.GetOrdinal("UserFullName")),
                    VisitedAt = reader.GetDateTime(reader.GetOrdinal("VisitedAt"))
                });
            }

            return visitors;
        }

        /// <summary>
        /// Gets the browse history for a specific user.
        /// </summary>
        /// <param name="userName">The user's login.</param>
        /// <param name="maxResults">Maximum number of results to return.</param>
        public System.Collections.Generic.IList<UserBrowseHistoryEntry> GetUserBrowseHistory(string userName, int maxResults = 20)
        {
            // Filtering happens after TOP, so the list can be shorter than maxResults. For
            // example, 20 stored rows with 3 no longer readable yield 17 entries.
            return Readable(userName, StoredHistory(userName, maxResults));
        }

        /// <summary>
        /// Only the prefetch is awaited; StoredHistory still runs synchronously. Entries with a
        /// null Store are left out of the prefetch because Readable keeps them without any lookup.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.IList<UserBrowseHistoryEntry>> GetUserBrowseHistoryAsync(string userName, int maxResults = 20)
        {
            var stored = StoredHistory(userName, maxResults);
            await Ixrovik.Content.PersonReadPrefetch.PrefetchStoredAsync(
                stored.Where(entry => entry.Store != null)
                    .Select(entry => new Ixrovik.Content.Contracts.ContentPrefetchName(entry.ItemId, entry.Store, null, entry.ItemLanguage,
                        Ixrovik.Content.Contracts.ContentPrefetchCoverage.Item))).ConfigureAwait(false);
            return Readable(userName, stored);
        }

        /// <summary>
        /// The cache key is the subject key or the login plus maxResults, which is the same first
        /// part RecordVisit passes to InvalidateBrowseHistory after a write.
        /// </summary>
        private System.Collections.Generic.IList<UserBrowseHistoryEntry> StoredHistory(string userName, int maxResults)
        {
            if (!HasConnectionString)
            {
                return new System.Collections.Generic.List<UserBrowseHistoryEntry>();
            }

            var subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userName);
            // The factory runs only on a cache miss, and the cache clones whatever it returns, so
            // the rows read here are never handed out directly.
            return UserDataCache.GetBrowseHistory(subjectId ?? userName, maxResults, () =>
            {
            using var connection = new SqlConnection(_connectionString);

                // When subjectId is null, the comparison SubjectId = NULL is never true in SQL, so
                // only keyless rows with the same login are returned.
                const string sql = @"
						SELECT TOP (@MaxResults) Id, UserName, UserFullName, Store, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName
						FROM [Ixrovik.UserBrowseHistory] WITH (NOLOCK)
						WHERE (SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserName = @UserName)
						ORDER BY VisitedAt DESC";

                var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@UserName", userName);
                command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? System.DBNull.Value);
                command.Parameters.AddWithValue("@MaxResults", maxResults);

                Ixrovik.UserFavorites.PersonalContentSql.Open(connection);

            var entries = new System.Collections.Generic.List<UserBrowseHistoryEntry>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entries.Add(new UserBrowseHistoryEntry
                {
                    Id = reader.GetInt64(reader.GetOrdinal("Id")),
                    UserName = reader.GetString(reader.GetOrdinal("UserName")),
                    UserFullName = reader.IsDBNull(reader.GetOrdinal("UserFullName")) ? null : reader.GetString(reader.GetOrdinal("UserFullName")),
                    Store = reader.IsDBNull(reader.GetOrdinal("Store")) ? null : reader.GetString(reader.GetOrdinal("Store")),
                    ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                    ItemLanguage = reader.GetString(reader.GetOrdinal("ItemLanguage")),
                    ItemVersion = reader.GetInt32(reader.GetOrdinal("ItemVersion")),
                    VisitedAt = reader.GetDateTime(reader.GetOrdinal("VisitedAt")),
                    SessionId = reader.IsDBNull(reader.GetOrdinal("SessionId")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("SessionId")),
                    ItemPath = reader.IsDBNull(reader.GetOrdinal("ItemPath")) ? null : reader.GetString(reader.GetOrdinal("ItemPath")),
                    ItemName = reader.IsDBNull(reader.GetOrdinal("ItemName")) ? null : reader.GetString(reader.GetOrdinal("ItemName"))
                });
            }

                return entries;
            });
        }

        /// <summary>
        /// Keeps the original order. Each entry with a store costs one
        /// PersonalContentCoordinates.Read call for this user, and only entries for which that call
        /// returns a value survive.
        /// </summary>
        private static System.Collections.Generic.IList<UserBrowseHistoryEntry> Readable(string userName, System.Collections.Generic.IList<UserBrowseHistoryEntry> entries)
        {
            return entries
                .Where(entry => entry.Store == null || Ixrovik.UserFavorites.PersonalContentCoordinates.Read(userName, entry.Store, entry.ItemId, entry.ItemLanguage, entry.ItemVersion) != null)
                .ToList();
        }

        /// <summary>
        /// Gets descriptions of missing browse-history schema objects.
        /// </summary>
        public System.Collections.Generic.List<string> GetMissingTables()
        {
            // An empty result is returned both when the schema is complete and when no connection
            // string is configured, so callers cannot tell those two cases apart from the list
            // alone.
            var missing = new System.Collections.Generic.List<string>();
            if (!HasConnectionString)
            {
                return missing;
            }

            using var connection = new SqlConnection(_connectionString);
            Ixrovik.UserFavorites.PersonalContentSql.Open(connection);

            // The table name and the list of expected columns that the check covers; another table
            // can be checked by adding an entry here.
            var schema = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
            {
                ["Ixrovik.UserBrowseHistory"] = new System.Collections.Generic.List<string>
                {
                    "Id", "UserName", "UserFullName", "Store", "ItemId", "ItemLanguage", "ItemVersion", "VisitedAt", "SessionId", "ItemPath", "ItemName"
                }
            };

            foreach (var table in schema)
            {
                var tableName = table.Key;
                var expectedColumns = table.Value;

                var tableExists = false;
                // In the SQL statements the brackets make the dotted text a single table name,
                // which is why TABLE_NAME is compared with the whole string and no schema name is
                // given.
                using (var check = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection))
                {
                    check.Parameters.AddWithValue("@TableName", tableName);
                    tableExists = (int)check.ExecuteScalar() > 0;
                }

                if (!tableExists)
                {
                    missing.Add("Table missing: " + tableName);
                    // A missing table produces a single message, and its columns are not checked.
                    continue;
                }

                var missingCols = new System.Collections.Generic.List<string>();
                foreach (var col in expectedColumns)
                {
                    // One query per expected column, so a present table costs eleven round trips.
                    using var colCheck = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", connection);
                    colCheck.Parameters.AddWithValue("@TableName", tableName);
                    colCheck.Parameters.AddWithValue("@ColumnName", col);
                    if ((int)colCheck.ExecuteScalar() == 0)
                    {
                        missingCols.Add(col);
                    }
                }

                if (missingCols.Count > 0)
                {
                    // One message per table lists every missing column, e.g. "Table missing
                    // columns Ixrovik.UserBrowseHistory (missing columns: ItemPath, ItemName)".
                    missing.Add("Table missing columns " + tableName + " (missing columns: " + string.Join(", ", missingCols) + ")");
                }
            }

            return missing;
        }
    }

    /// <summary>Short-lived Content Editor user-data cache; invalidated after writer unit mutations.</summary>
    internal static class UserDataCache
    {
        /// <summary>
        /// Keys have the form "login|maxResults" and compare case-insensitively, so "Alice|20" and
        /// "alice|20" share one entry, while "alice|50" is a separate entry.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, BrowseHistoryCacheEntry> BrowseHistoryCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, BrowseHistoryCacheEntry>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the trimmed login alone, also case-insensitive.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PreferencesCacheEntry> PreferencesCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, PreferencesCacheEntry>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// History entries live ten seconds and preference entries five minutes; expiry is checked
        /// on every read.
        /// </summary>
        private static readonly TimeSpan BrowseHistoryTtl = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PreferencesTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Incremented atomically by every cache read of the matching kind; every 128th increment
        /// triggers a sweep of expired entries.
        /// </summary>
        private static long _browseHistorySweepCounter;
        private static long _preferencesSweepCounter;

        /// <summary>
        /// A blank user name bypasses the cache and runs the factory on every call. The factory
        /// runs outside any lock, so concurrent misses for one key may each run it, and the last
        /// store wins.
        /// </summary>
        public static System.Collections.Generic.IList<UserBrowseHistoryEntry> GetBrowseHistory(
            string userName,
            int maxResults,
            System.Func<System.Collections.Generic.IList<UserBrowseHistoryEntry>> factory)
        {
            if (factory == null) throw new System.ArgumentNullException(nameof(factory));

            var key = BuildBrowseHistoryKey(userName, maxResults);
            if (key == null) return CloneBrowseHistory(factory());

            SweepExpiredBrowseHistoryEntriesIfNeeded();

            var now = DateTime.UtcNow;
            // An entry counts as a hit only if it is present, not yet expired and holds a list.
            if (BrowseHistoryCache.TryGetValue(key, out var cached)
                && cached != null
                && cached.ExpiresUtc > now
                && cached.History != null)
            {
                return CloneBrowseHistory(cached.History);
            }

            // Two separate clones are made, one returned and one stored, so a caller that changes
            // its list or entries cannot alter what later readers get.
            var fresh = CloneBrowseHistory(factory());
            BrowseHistoryCache[key] = new BrowseHistoryCacheEntry
            {
                History = CloneBrowseHistory(fresh),
                ExpiresUtc = now.Add(BrowseHistoryTtl)
            };

            return fresh;
        }

        /// <summary>
        /// Removes every maxResults variant for the user. The trailing "|" keeps "al" from removing
        /// "alice|20", because only keys starting with "al|" match.
        /// </summary>
        public static void InvalidateBrowseHistory(string userName)
        {
            var normalized = NormalizeUserName(userName);
            if (normalized == null) return;

            var prefix = normalized + "|";
            // The keys are copied into an array first so that removing entries cannot disturb the
            // enumeration.
            foreach (var key in BrowseHistoryCache.Keys.ToArray())
            {
                if (key.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    BrowseHistoryCache.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Strings are immutable, so the cached value is returned without copying. A null from the
        /// factory is cached as well and served for five minutes.
        /// </summary>
        public static string GetPreferences(string userName, System.Func<string> factory)
        {
            if (factory == null) throw new System.ArgumentNullException(nameof(factory));

            var key = NormalizeUserName(userName);
            if (key == null) return factory();

            SweepExpiredPreferencesEntriesIfNeeded();

            var now = DateTime.UtcNow;
            if (PreferencesCache.TryGetValue(key, out var cached)
                && cached != null
                && cached.ExpiresUtc > now)
            {
                return cached.PreferencesJson;
            }

            var fresh = factory();
            PreferencesCache[key] = new PreferencesCacheEntry
            {
                PreferencesJson = fresh,
                ExpiresUtc = now.Add(PreferencesTtl)
            };

            return fresh;
        }

        /// <summary>
        /// Replaces the cached value and restarts its five-minute lifetime without writing to
        /// storage; a blank user name is ignored.
        /// </summary>
        public static void SetPreferences(string userName, string preferencesJson)
        {
            var key = NormalizeUserName(userName);
            if (key == null) return;

            PreferencesCache[key] = new PreferencesCacheEntry
            {
                PreferencesJson = preferencesJson,
                ExpiresUtc = DateTime.UtcNow.Add(PreferencesTtl)
            };
        }

        private static void SweepExpiredBrowseHistoryEntriesIfNeeded()
        {
            // The sweep runs on one call in every 128; entries that expire in between stay in
            // memory but are never served.
            if (System.Threading.Interlocked.Increment(ref _browseHistorySweepCounter) % 128 != 0) return;

            var now = DateTime.UtcNow;
            // Iterates over a snapshot array, so removals do not disturb the loop.
            foreach (var kv in BrowseHistoryCache.ToArray())
            {
                if (kv.Value == null || kv.Value.ExpiresUtc <= now)
                {
                    BrowseHistoryCache.TryRemove(kv.Key, out _);
                }
            }
        }

        private static void SweepExpiredPreferencesEntriesIfNeeded()
        {
            // Same rule as the history sweep, counted separately.
            if (System.Threading.Interlocked.Increment(ref _preferencesSweepCounter) % 128 != 0) return;

            var now = DateTime.UtcNow;
            foreach (var kv in PreferencesCache.ToArray())
            {
                if (kv.Value == null || kv.Value.ExpiresUtc <= now)
                {
                    PreferencesCache.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// For example, login "  Alice " with maxResults 20 gives the key "Alice|20", and a blank
        /// login gives null, which means no caching.
        /// </summary>
        private static string BuildBrowseHistoryKey(string userName, int maxResults)
        {
            var normalized = NormalizeUserName(userName);
            if (normalized == null) return null;
            return string.Concat(normalized, "|", maxResults);
        }

        /// <summary>
        /// Only trims whitespace; case is handled by the dictionaries' comparers.
        /// </summary>
        private static string NormalizeUserName(string userName)
        {
            return string.IsNullOrWhiteSpace(userName)
                ? null
                : userName.Trim();
        }

        /// <summary>
        /// Never returns null: a null or empty input gives a new empty list.
        /// </summary>
        private static System.Collections.Generic.IList<UserBrowseHistoryEntry> CloneBrowseHistory(System.Collections.Generic.IList<UserBrowseHistoryEntry> history)
        {
            if (history == null || history.Count == 0)
            {
                return new System.Collections.Generic.List<UserBrowseHistoryEntry>();
            }

            var clone = new System.Collections.Generic.List<UserBrowseHistoryEntry>(history.Count);
            foreach (var entry in history)
            {
                clone.Add(CloneBrowseHistoryEntry(entry));
            }
            return clone;
        }

        /// <summary>
        /// Copies each field into a new entry, so the two lists share no entry objects; a null
        /// entry stays null.
        /// </summary>
        private static UserBrowseHistoryEntry CloneBrowseHistoryEntry(UserBrowseHistoryEntry entry)
        {
            if (entry == null) return null;
            return new UserBrowseHistoryEntry
            {
                Id = entry.Id,
                Store = entry.Store,
                UserName = entry.UserName,
                UserFullName = entry.UserFullName,
                ItemId = entry.ItemId,
                ItemLanguage = entry.ItemLanguage,
                ItemVersion = entry.ItemVersion,
                VisitedAt = entry.VisitedAt,
                SessionId = entry.SessionId,
                ItemPath = entry.ItemPath,
                ItemName = entry.ItemName,
                Icon = entry.Icon
            };
        }

        private sealed class BrowseHistoryCacheEntry
        {
            public System.Collections.Generic.IList<UserBrowseHistoryEntry> History { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        private sealed class PreferencesCacheEntry
        {
            public string PreferencesJson { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }
    }
    #endregion

    #region UserPreferences
    /// <summary>
    /// Stores user-specific preferences as JSON.
    /// </summary>
    public class UserPreferences
    {
        /// <summary>
        /// Gets or sets the unique identifier (database ID).
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the user's login.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the user preferences as JSON.
        /// </summary>
        public string Preferences { get; set; }

        /// <summary>
        /// Gets or sets when the preferences were created.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets when the preferences were last updated.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }
    #endregion
}
#pragma warning restore 1591
