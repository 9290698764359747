/*
 * Reads and writes one SQL Server table of per-user favorites, keyed by user, item and language.
 * Each method opens its own connection and uses parameters for every value. SaveFavoriteAsync is
 * an upsert, so the service layer can use it for both add and update. GetMissingTables checks the
 * database schema and returns readable problem messages; an empty list means the expected table
 * and columns are all there.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.UserFavorites
{
    public class UserFavoritesStore
    {
        private readonly string _connectionString;

        public UserFavoritesStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// MERGE inserts or updates the row for the (UserId, ItemId, Language) key. An update
        /// replaces Priority and Name together, so a null name clears any existing one. An insert
        /// gets a database-generated Id and uses the same timestamp for CreatedDate and
        /// UpdatedDate.
        /// </summary>
        public async Task SaveFavoriteAsync(string userId, System.Guid itemId, string language, int priority, string name = null)
        {
            const string sql = @"
                MERGE [Ixrovik.UserFavorites] AS Target
                USING (SELECT @UserId AS UserId, @ItemId AS ItemId, @Language AS Language) AS Source
                ON Target.UserId = Source.UserId AND Target.ItemId = Source.ItemId AND Target.Language = Source.Language
                WHEN MATCHED THEN
                    UPDATE SET 
                        Priority = @Priority,
                        Name = @Name,
                        UpdatedDate = @UpdatedDate
                WHEN NOT MATCHED THEN
                    INSERT (Id, UserId, ItemId, Language, Priority, Name, CreatedDate, UpdatedDate)
                    VALUES (NEWID(), @UserId, @ItemId, @Language, @Priority, @Name, @UpdatedDate, @UpdatedDate);";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);
                command.Parameters.AddWithValue("@Priority", priority);
                // A null name is sent as DBNull because AddWithValue cannot bind a null reference.
                command.Parameters.AddWithValue("@Name", (object)name ?? System.DBNull.Value);
                // Timestamps are taken from the application clock in UTC, not the database clock.
                command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Removing a favorite that does not exist affects no rows and raises no error.
        /// </summary>
        public async Task RemoveFavoriteAsync(string userId, System.Guid itemId, string language)
        {
            const string sql = @"
                DELETE FROM [Ixrovik.UserFavorites] 
                WHERE UserId = @UserId AND ItemId = @ItemId AND Language = @Language";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);

                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns an empty list for a user with no favorites. Rows are ordered by priority
        /// descending, then newest CreatedDate first.
        /// </summary>
        public async Task<List<UserFavorite>> GetUserFavoritesAsync(string userId)
        {
            const string sql = @"
                SELECT Id, UserId, ItemId, Language, Priority, Name, CreatedDate, UpdatedDate
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE UserId = @UserId
                ORDER BY Priority DESC, CreatedDate DESC";

            var favorites = new List<UserFavorite>();

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);

                await connection.OpenAsync();

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Name is the only column that is checked for NULL; every other column is
                        // read as non-null.
                        var nameOrdinal = reader.GetOrdinal("Name");
                        
                        favorites.Add(new UserFavorite
                        {
                            Id = reader.GetGuid(reader.GetOrdinal("Id")),
                            UserId = reader.GetString(reader.GetOrdinal("UserId")),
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

        /// <summary>
        /// True when at least one row matches the key; the count is cast directly from the scalar
        /// result.
        /// </summary>
        public async Task<bool> IsFavoriteAsync(string userId, System.Guid itemId, string language)
        {
            const string sql = @"
                SELECT COUNT(1) 
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE UserId = @UserId AND ItemId = @ItemId AND Language = @Language";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@ItemId", itemId);
                command.Parameters.AddWithValue("@Language", language);

                await connection.OpenAsync();
                var count = (int)await command.ExecuteScalarAsync();
                return count > 0;
            }
        }

        public async Task<int> GetFavoritesCountAsync(string userId)
        {
            const string sql = @"
                SELECT COUNT(1) 
                FROM [Ixrovik.UserFavorites] WITH (NOLOCK)
                WHERE UserId = @UserId";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@UserId", userId);

                await connection.OpenAsync();
                return (int)await command.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// Synchronous, unlike the other methods, and uses one connection for all schema queries.
        /// Example: if the table lacks Priority and Name, the result is one entry, "Table
        /// Ixrovik.UserFavorites missing columns: Priority, Name", with the columns in the order
        /// listed below.
        /// </summary>
        public List<string> GetMissingTables()
        {
            var missingTables = new List<string>();
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                
                // Expected tables and their required columns
                var expectedTables = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
                {
                    { "Ixrovik.UserFavorites", new System.Collections.Generic.List<string> { "Id", "UserId", "ItemId", "Language", "Priority", "Name", "CreatedDate", "UpdatedDate" } }
                };

                foreach (var kvp in expectedTables)
                {
                    var tableName = kvp.Key;
                    var requiredColumns = kvp.Value;
                    
                    // Check if table exists
                    var tableExists = false;
                    // The table name contains a dot and is compared as one whole name in
                    // INFORMATION_SCHEMA. No schema name is checked, so a table of that name in
                    // any schema counts.
                    using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", conn))
                    {
                        cmd.Parameters.AddWithValue("@TableName", tableName);
                        tableExists = (int)cmd.ExecuteScalar() > 0;
                    }
                    
                    if (!tableExists)
                    {
                        missingTables.Add("Table missing: " + tableName);
                        // When the table is missing, its columns are not checked, so each table
                        // adds at most one message.
                        continue;
                    }
                    
                    // Check if all required columns exist
                    var missingColumns = new System.Collections.Generic.List<string>();
                    foreach (var column in requiredColumns)
                    {
                        // One query runs per expected column, each on the same open connection.
                        using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", conn))
                        {
                            cmd.Parameters.AddWithValue("@TableName", tableName);
                            cmd.Parameters.AddWithValue("@ColumnName", column);
                            var columnExists = (int)cmd.ExecuteScalar() > 0;
                            
                            if (!columnExists)
                            {
                                missingColumns.Add(column);
                            }
                        }
                    }
                    
                    if (missingColumns.Count > 0)
                    {
                        missingTables.Add("Table " + tableName + " missing columns: " + string.Join(", ", missingColumns));
                    }
                }
            }
            return missingTables;
        }
    }
}
