/*
 * Reads and writes favorite rows in SQL Server with plain ADO.NET, opening a new connection per
 * call through PersonalContentSql. Each keyed method resolves a subject key from the user id and
 * matches rows either by that SubjectId or, for rows whose SubjectId is null, by UserId, so rows
 * stored without a SubjectId still match. Saving merges on that key plus store, item and language,
 * and moves a matched null-subject row onto the current subject key. A blank connection string
 * makes each method return at once, after any coordinate validation, with nothing written and an
 * empty, false or zero result. GetMissingTables checks the table and its columns through
 * INFORMATION_SCHEMA.
 */
using System.Data;
using System.Data.SqlClient;
using Ixrovik.Users;

namespace Ixrovik.UserFavorites
{
    /// <summary>
    /// SQL Server access for the Ixrovik.UserFavorites table. Rows are keyed by SubjectId when one
    /// resolves, otherwise by UserId on rows whose SubjectId is null.
    /// </summary>
    public class UserFavoritesStore
    {
        private readonly string _connectionString;

        public UserFavoritesStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Null, empty or whitespace-only strings count as missing. Writes then do nothing and
        /// reads return empty results, so callers get answers without a database configured.
        /// </summary>
        private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

        // Save or update a user favorite
        public async Task SaveFavoriteAsync(string userId, string store, Guid itemId, string language, int priority, string? name = null)
        {
            // Validation comes before the connection-string check, so it runs even when nothing
            // would be written.
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (!HasConnectionString)
            {
                return;
            }

            // Resolve may give null. In that case @SubjectId is sent as DBNull and only the UserId
            // branch of the match can apply.
            var subjectId = UserSubjectKeyResolver.Resolve(userId);
            // HOLDLOCK keeps the match and the insert in one range-locked step, so two concurrent
            // saves of the same favorite don't both insert. On a match the row takes the current
            // SubjectId and UserId: a row (SubjectId NULL, UserId u1) saved when u1 now resolves
            // to a subject key becomes keyed by that subject. CreatedDate is left alone on a
            // match; only Priority, Name and UpdatedDate change. A new row gets a NEWID() Id and
            // the same UTC time for both dates.
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
                MERGE [Ixrovik.UserFavorites] WITH (HOLDLOCK) AS Target
                USING (SELECT @SubjectId AS SubjectId, @UserId AS UserId, @Store AS Store, @ItemId AS ItemId, @Language AS Language) AS Source
                ON ((Source.SubjectId IS NOT NULL AND Target.SubjectId = Source.SubjectId)
                    OR (Target.SubjectId IS NULL AND Target.UserId = Source.UserId))
                   AND Target.Store = Source.Store AND Target.ItemId = Source.ItemId AND Target.Language = Source.Language
                WHEN MATCHED THEN
                    UPDATE SET 
                        SubjectId = Source.SubjectId,
                        UserId = Source.UserId,
                        Priority = @Priority,
                        Name = @Name,
                        UpdatedDate = @UpdatedDate
                WHEN NOT MATCHED THEN
                    INSERT (Id, SubjectId, UserId, Store, ItemId, Language, Priority, Name, CreatedDate, UpdatedDate)
                    VALUES (NEWID(), @SubjectId, @UserId, @Store, @ItemId, @Language, @Priority, @Name, @UpdatedDate, @UpdatedDate);", connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
                command.Parameters.AddWithValue("@Store", store);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);
                command.Parameters.AddWithValue("@Priority", priority);
                // A null name is written as NULL, so saving without a name clears any name already
                // on a matched row.
                command.Parameters.AddWithValue("@Name", (object?)name ?? DBNull.Value);
                // One UTC timestamp feeds both dates on insert and UpdatedDate on update.
                command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

                // The connection is opened through PersonalContentSql. The using blocks dispose
                // the command and the connection even when execution throws.
                await PersonalContentSql.OpenAsync(connection);
                await command.ExecuteNonQueryAsync();
            }
        }

        // Remove a user favorite
        public async Task RemoveFavoriteAsync(string userId, string store, Guid itemId, string language)
        {
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (!HasConnectionString)
            {
                return;
            }

            // With no subject key, SubjectId = NULL never matches in SQL, so only rows with a null
            // SubjectId and this UserId are deleted. With a subject key, rows under that subject
            // are deleted whatever their UserId. Deleting a favorite that isn't stored affects no
            // rows and raises no error.
            var subjectId = UserSubjectKeyResolver.Resolve(userId);
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
                DELETE FROM [Ixrovik.UserFavorites] 
                WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
                  AND Store = @Store AND ItemId = @ItemId AND Language = @Language", connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
                command.Parameters.AddWithValue("@Store", store);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);

                await PersonalContentSql.OpenAsync(connection);
                await command.ExecuteNonQueryAsync();
            }
        }

        // Get all user favorites
        public async Task<List<UserFavorite>> GetUserFavoritesAsync(string userId)
        {
            if (!HasConnectionString)
            {
                return new List<UserFavorite>();
            }

            // The same key rule as the delete applies here: a null subject key leaves only the
            // UserId match.
            var subjectId = UserSubjectKeyResolver.Resolve(userId);
            var favorites = new List<UserFavorite>();
            // Rows come back highest Priority first, with the newest CreatedDate breaking ties,
            // and NOLOCK reads don't wait on writers' locks. SubjectId isn't selected, so callers
            // can't tell which branch matched a row.
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
                SELECT Id, UserId, Store, ItemId, Language, Priority, Name, CreatedDate, UpdatedDate
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE (SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId)
                ORDER BY Priority DESC, CreatedDate DESC", connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

                await PersonalContentSql.OpenAsync(connection);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        int nameOrdinal = reader.GetOrdinal("Name");
                        // Store may be NULL in the table, and the null-forgiving operator lets
                        // that null through to the model; the service treats such rows as legacy
                        // favorites. Name is the other column read as nullable; the rest are read
                        // as non-null.
                        favorites.Add(new UserFavorite
                        {
                            Id = reader.GetGuid(reader.GetOrdinal("Id")),
                            UserId = reader.GetString(reader.GetOrdinal("UserId")),
                            Store = reader.IsDBNull(reader.GetOrdinal("Store")) ? null! : reader.GetString(reader.GetOrdinal("Store")),
                            ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                            Language = reader.GetString(reader.GetOrdinal("Language")),
                            Priority = reader.GetInt32(reader.GetOrdinal("Priority")),
                            Name = reader.IsDBNull(nameOrdinal) ? null : reader.GetString(nameOrdinal),
                            CreatedDate = reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                            UpdatedDate = reader.GetDateTime(reader.GetOrdinal("UpdatedDate"))
                        });
                    }
                }
            }
            return favorites;
        }

        // Check if item is favorited
        public async Task<bool> IsFavoriteAsync(string userId, string store, Guid itemId, string language)
        {
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (!HasConnectionString)
            {
                return false;
            }

            // The same key rule applies; without a subject key, only rows with a null SubjectId
            // for this UserId are counted.
            var subjectId = UserSubjectKeyResolver.Resolve(userId);
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
                SELECT COUNT(1) 
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
                  AND Store = @Store AND ItemId = @ItemId AND Language = @Language", connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
                command.Parameters.AddWithValue("@Store", store);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);

                await PersonalContentSql.OpenAsync(connection);
                // COUNT(1) comes back as an int boxed in object, which the cast unboxes. Any count
                // above zero, including duplicates, reads as favorited.
                var result = (int)await command.ExecuteScalarAsync();
                return result > 0;
            }
        }

        // Get favorites count for user
        public async Task<int> GetFavoritesCountAsync(string userId)
        {
            if (!HasConnectionString)
            {
                return 0;
            }

            var subjectId = UserSubjectKeyResolver.Resolve(userId);
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
                SELECT COUNT(1) 
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE (SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId)", connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

                await PersonalContentSql.OpenAsync(connection);
                // This counts every stored row for the user, including rows the service drops from
                // GetUserFavoritesAsync because their item no longer resolves.
                var result = (int)await command.ExecuteScalarAsync();
                return result;
            }
        }

        // Check for missing database tables and schema issues
        public List<string> GetMissingTables()
        {
            // Each entry is a readable problem description, not a bare table name. An empty list
            // means the check found nothing, or there is no connection string.
            var missingTables = new List<string>();
            if (!HasConnectionString)
            {
                return missingTables;
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                // The open and the queries here are synchronous, unlike the rest of the store, and
                // one connection serves all the checks.
                PersonalContentSql.Open(connection);

                // The expected schema is one table with the nine columns the store reads. The
                // table name contains a dot and is matched as a literal TABLE_NAME, with no schema
                // qualifier.
                var requiredTables = new Dictionary<string, List<string>>
                {
                    ["Ixrovik.UserFavorites"] = new List<string>
                    {
                        "Id", "UserId", "Store", "ItemId", "Language", "Priority", "Name", "CreatedDate", "UpdatedDate"
                    }
                };

                foreach (var table in requiredTables)
                {
                    var tableName = table.Key;
                    var requiredColumns = table.Value;

                    // Check if table exists
                    bool tableExists = false;
                    using (var cmd = new SqlCommand(
                        "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection))
                    {
                        cmd.Parameters.AddWithValue("@TableName", tableName);
                        // COUNT(*) returns an int, so the cast unboxes it. A table of that name in
                        // any schema satisfies the check.
                        tableExists = ((int)cmd.ExecuteScalar()) > 0;
                    }

                    if (!tableExists)
                    {
                        missingTables.Add($"Table missing: {tableName}");
                        // A missing table yields one message and skips its column checks.
                        continue;
                    }

                    // Check required columns
                    var missingColumns = new List<string>();
                    foreach (var column in requiredColumns)
                    {
                        // Each column gets its own query, and each missing column is collected so
                        // the table gets a single message listing them all, for example "Table
                        // Ixrovik.UserFavorites missing columns: Name, Priority".
                        using (var cmd = new SqlCommand(
                            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", connection))
                        {
                            cmd.Parameters.AddWithValue("@TableName", tableName);
                            cmd.Parameters.AddWithValue("@ColumnName", column);
                            var colExists = ((int)cmd.ExecuteScalar()) > 0;
                            
                            if (!colExists)
                            {
                                missingColumns.Add(column);
                            }
                        }
                    }
                    
                    if (missingColumns.Count > 0)
                    {
                        missingTables.Add($"Table {tableName} missing columns: {string.Join(", ", missingColumns)}");
                    }
                }
            }
            return missingTables;
        }
    }
}
