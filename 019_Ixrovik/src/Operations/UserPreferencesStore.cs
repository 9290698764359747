/*
 * Reads and writes one JSON preferences string per user in a SQL Server table, and provides a
 * UserPreferences model for the full row. GetUserPreferences reads through UserDataCache for up to
 * 5 minutes. SaveUserPreferences runs a MERGE and then puts the saved JSON into that cache, so the
 * next read sees it at once. GetUserPreferencesWithMetadata always queries the database and
 * returns null when the user has no row, while GetMissingTables reports whether the table and its
 * five columns exist.
 */
using System;
using System.Data.SqlClient;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Represents a user preference entry with metadata
	/// </summary>
	public class UserPreferences
	{
		/// <summary>
		/// Maps one table row. By the MERGE below, CreatedAt is set only on the first save and
		/// UpdatedAt on every save, both in UTC.
		/// </summary>
		public long Id { get; set; }
		public string UserName { get; set; }
		public string Preferences { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime UpdatedAt { get; set; }
	}

	/// <summary>
	/// Persistent store for user preferences, scoped to a specific connection string.
	/// Data is stored in SQL Server table [Ixrovik.UserPreferences].
	/// </summary>
	public class UserPreferencesStore
	{
		/// <summary>
		/// Each method opens and disposes its own connection built from this string.
		/// </summary>
		private readonly string _connectionString;

		public UserPreferencesStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Retrieves the preferences JSON for a specific user.
		/// </summary>
		public string GetUserPreferences(string userName)
		{
			// The lambda runs only on a cache miss or for a blank user name; the cache keys on the
			// trimmed name, while the query uses userName as given.
			return UserDataCache.GetPreferences(userName, () =>
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					connection.Open();

					var selectCmd = new SqlCommand(@"
						SELECT Preferences
						FROM [Ixrovik.UserPreferences] WITH (NOLOCK)
						WHERE UserName = @UserName", connection);

					selectCmd.Parameters.AddWithValue("@UserName", userName);
					var result = selectCmd.ExecuteScalar();

					// When no row matches, ExecuteScalar returns null and the method returns "{}",
					// which the cache then holds for 5 minutes like any other value.
					return (result == null ? null : result.ToString()) ?? "{}";
				}
			});
		}

		/// <summary>
		/// Saves or updates preferences for a specific user.
		/// </summary>
		public void SaveUserPreferences(string userName, string preferencesJson)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// Upsert: update if exists, insert if not
				var upsertCmd = new SqlCommand(@"
					MERGE [Ixrovik.UserPreferences] AS Target
					USING (SELECT @UserName AS UserName, @Preferences AS Preferences, @UpdatedAt AS UpdatedAt) AS Source
					ON Target.UserName = Source.UserName
					WHEN MATCHED THEN
						UPDATE SET 
							Preferences = Source.Preferences,
							UpdatedAt = Source.UpdatedAt
					WHEN NOT MATCHED THEN
						INSERT (UserName, Preferences, CreatedAt, UpdatedAt)
						VALUES (@UserName, @Preferences, @UpdatedAt, @UpdatedAt);", connection);

				upsertCmd.Parameters.AddWithValue("@UserName", userName);
				upsertCmd.Parameters.AddWithValue("@Preferences", preferencesJson);
				upsertCmd.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow);

				upsertCmd.ExecuteNonQuery();
				// The cache is updated only after ExecuteNonQuery succeeds; if the write throws,
				// the previous cached value stays until it expires.
				UserDataCache.SetPreferences(userName, preferencesJson);
			}
		}

		/// <summary>
		/// Gets full user preferences with metadata (created/updated timestamps)
		/// </summary>
		public UserPreferences GetUserPreferencesWithMetadata(string userName)
		{
			// Bypasses UserDataCache, so it reflects the table even when a cached value has not
			// yet expired.
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var selectCmd = new SqlCommand(@"
					SELECT Id, UserName, Preferences, CreatedAt, UpdatedAt
					FROM [Ixrovik.UserPreferences] WITH (NOLOCK)
					WHERE UserName = @UserName", connection);

				selectCmd.Parameters.AddWithValue("@UserName", userName);

				using (var reader = selectCmd.ExecuteReader())
				{
					// Only the first row is read, which is enough because the MERGE keeps a single
					// row per user. Preferences is read with GetString, so a NULL in that column
					// throws.
					if (reader.Read())
					{
						return new UserPreferences
						{
							Id = reader.GetInt64(reader.GetOrdinal("Id")),
							UserName = reader.GetString(reader.GetOrdinal("UserName")),
							Preferences = reader.GetString(reader.GetOrdinal("Preferences")),
							CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
							UpdatedAt = reader.GetDateTime(reader.GetOrdinal("UpdatedAt"))
						};
					}
				}

				// Returns null when no row matches, unlike GetUserPreferences, which returns "{}".
				return null;
			}
		}

		/// <summary>
		/// Check for missing tables or columns in the database and return a list of issues
		/// </summary>
		public System.Collections.Generic.List<string> GetMissingTables()
		{
			var issues = new System.Collections.Generic.List<string>();

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var tablesAndColumns = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
				{
					{ 
						"Ixrovik.UserPreferences", 
						new System.Collections.Generic.List<string> { "Id", "UserName", "Preferences", "CreatedAt", "UpdatedAt" }
					}
				};

				foreach (var table in tablesAndColumns)
				{
					string tableName = table.Key;
					var requiredColumns = table.Value;

					// First, check if table exists
					bool tableExists = false;
					// As in the browse-history store, only TABLE_NAME is compared, so a table of
					// this name in any schema counts as present.
					using (var checkTableCmd = new SqlCommand(
						"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName",
						connection))
					{
						checkTableCmd.Parameters.AddWithValue("@TableName", tableName);
						tableExists = (int)checkTableCmd.ExecuteScalar() > 0;
					}

					if (!tableExists)
					{
						// Table doesn't exist, single issue for table missing
						issues.Add($"Table missing: {tableName}");
					}
					else
					{
						// Table exists, check for missing columns
						var missingColumns = new System.Collections.Generic.List<string>();
						foreach (string column in requiredColumns)
						{
							using (var checkColumnCmd = new SqlCommand(
								"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName",
								connection))
							{
								checkColumnCmd.Parameters.AddWithValue("@TableName", tableName);
								checkColumnCmd.Parameters.AddWithValue("@ColumnName", column);
								bool columnExists = (int)checkColumnCmd.ExecuteScalar() > 0;

								if (!columnExists)
								{
									missingColumns.Add(column);
								}
							}
						}

						if (missingColumns.Count > 0)
						{
							// The message format differs from the browse-history store; for
							// example, "Table Ixrovik.UserPreferences missing columns: CreatedAt,
							// UpdatedAt".
							issues.Add($"Table {tableName} missing columns: {string.Join(", ", missingColumns)}");
						}
					}
				}
			}

			return issues;
		}
	}
}
