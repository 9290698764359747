/*
 * Reads, writes and checks per-user preference JSON in the [Ixrovik.UserPreferences] SQL table. A
 * user's row is found by the subject id the resolver returns, or else by user name on a row with
 * no subject id. Reads of the JSON go through UserDataCache with a loader delegate that runs the
 * query. Saves write the row with MERGE and then set the same cache key. With no connection
 * string, reads return "{}" or null, the schema check reports nothing, and saves touch only the
 * cache.
 */
namespace Ixrovik.Operations
{
	using Ixrovik.Users;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;

	/// <summary>
	/// Store for user preferences
	/// </summary>
	public class UserPreferencesStore
	{
		private readonly string _connectionString;

		public UserPreferencesStore(string connectionString) { _connectionString = connectionString; }
		/// <summary>
		/// A null, empty or whitespace-only connection string counts as absent and sends every
		/// public method to its no-database path.
		/// </summary>
		private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

		/// <summary>
		/// Gets user preferences by username
		/// </summary>
		public string GetUserPreferences(string userName)
		{
			if (!HasConnectionString)
				return "{}";
			// The cache key is the subject id when the resolver returns one and the user name
			// otherwise, the same key SaveUserPreferences sets.
			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			return UserDataCache.GetPreferences(subjectId ?? userName, () =>
			{
				using (var conn = new SqlConnection(_connectionString))
				{
					conn.Open();

					// With a null @SubjectId the first test is never true in SQL, so only a row
					// with no subject id and the same user name can match; when no row matches,
					// ExecuteScalar returns null, which becomes "{}".
					var sql = @"
						SELECT Preferences
						FROM [Ixrovik.UserPreferences] WITH (NOLOCK)
						WHERE (SubjectId = @SubjectId)
						   OR (SubjectId IS NULL AND UserName = @UserName)";

					var command = new SqlCommand(sql, conn);
					command.Parameters.AddWithValue("@UserName", userName);
					command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

					var result = command.ExecuteScalar();
					return result?.ToString() ?? "{}";
				}
			});
		}

		/// <summary>
		/// Saves user preferences
		/// </summary>
		public void SaveUserPreferences(string userName, string preferencesJson)
		{
			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			if (!HasConnectionString)
			{
				// On this path blank JSON is cached as "{}", while the database path stores and
				// caches the text as given.
				UserDataCache.SetPreferences(subjectId ?? userName, string.IsNullOrWhiteSpace(preferencesJson) ? "{}" : preferencesJson);
				return;
			}
			using (var conn = new SqlConnection(_connectionString))
			{
				// The MERGE matches a row with the supplied subject id, or any row whose SubjectId
				// is NULL and whose user name is the same; a matched row is overwritten including
				// SubjectId, so a row keyed by name gains the subject id on its first save once
				// the resolver returns one; otherwise a row is inserted with CreatedAt and
				// UpdatedAt both set to the same UTC time.
				conn.Open();

				// Use MERGE to insert or update
				var sql = @"
					MERGE [Ixrovik.UserPreferences] AS Target
					USING (SELECT @SubjectId AS SubjectId, @UserName AS UserName, @Preferences AS Preferences, @UpdatedAt AS UpdatedAt) AS Source
					ON (Source.SubjectId IS NOT NULL AND Target.SubjectId = Source.SubjectId)
					   OR (Target.SubjectId IS NULL AND Target.UserName = Source.UserName)
					WHEN MATCHED THEN
						UPDATE SET 
							SubjectId = Source.SubjectId,
							UserName = Source.UserName,
							Preferences = Source.Preferences,
							UpdatedAt = Source.UpdatedAt
					WHEN NOT MATCHED THEN
						INSERT (SubjectId, UserName, Preferences, CreatedAt, UpdatedAt)
						VALUES (@SubjectId, @UserName, @Preferences, @UpdatedAt, @UpdatedAt);";

				var command = new SqlCommand(sql, conn);
				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@Preferences", preferencesJson);
				command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow);

				command.ExecuteNonQuery();
				// Runs only after ExecuteNonQuery returns, so a failed write leaves the cache as
				// it was.
				UserDataCache.SetPreferences(subjectId ?? userName, preferencesJson);
			}
		}
		
		/// <summary>
		/// Gets user preferences record with metadata
		/// </summary>
		public UserPreferences? GetUserPreferencesWithMetadata(string userName)
		{
			if (!HasConnectionString)
				return null;
			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			// Reads the database directly, without UserDataCache, using the same row match as
			// GetUserPreferences; only the first returned row is read, and no row gives null.
			using (var conn = new SqlConnection(_connectionString))
			{
				conn.Open();

				var sql = @"
					SELECT Id, UserName, Preferences, CreatedAt, UpdatedAt
					FROM [Ixrovik.UserPreferences] WITH (NOLOCK)
					WHERE (SubjectId = @SubjectId)
					   OR (SubjectId IS NULL AND UserName = @UserName)";

				var command = new SqlCommand(sql, conn);
				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

				using (var reader = command.ExecuteReader())
				{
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

				return null;
			}
		}

		/// <summary>
		/// Checks if required user preferences tables exist
		/// </summary>
		public List<string> GetMissingTables()
		{
			var missingItems = new List<string>();
			
			if (!HasConnectionString)
				return missingItems;

			using (var conn = new SqlConnection(_connectionString))
			{
				conn.Open();

				// The dot is part of the table name, as the bracketed [Ixrovik.UserPreferences] in
				// the queries shows, so it is compared whole against TABLE_NAME.
				var requiredTables = new Dictionary<string, List<string>>
				{
					{ "Ixrovik.UserPreferences", new List<string> { "Id", "UserName", "Preferences", "CreatedAt", "UpdatedAt" } }
				};

				foreach (var table in requiredTables)
				{
					// Check if table exists
					var tableExistsSql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName";
					bool tableExists;
					using (var tableCmd = new SqlCommand(tableExistsSql, conn))
					{
						tableCmd.Parameters.AddWithValue("@TableName", table.Key);
						tableExists = (int)tableCmd.ExecuteScalar() > 0;
					}
					if (!tableExists)
					{
						missingItems.Add("Table missing: " + table.Key);
						// A missing table yields one entry and skips its column checks.
						continue;
					}

					// Check if columns exist
					var missingColumns = new List<string>();
					foreach (var column in table.Value)
					{
						var columnExistsSql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName";
						using (var columnCmd = new SqlCommand(columnExistsSql, conn))
						{
							columnCmd.Parameters.AddWithValue("@TableName", table.Key);
							columnCmd.Parameters.AddWithValue("@ColumnName", column);
							
							var columnExists = (int)columnCmd.ExecuteScalar() > 0;
							if (!columnExists)
							{
								missingColumns.Add(column);
							}
						}
					}

					// Each present table adds at most one entry naming all of its missing columns,
					// e.g. "Table Ixrovik.UserPreferences missing columns: CreatedAt, UpdatedAt".
					if (missingColumns.Count > 0)
					{
						missingItems.Add("Table " + table.Key + " missing columns: " + string.Join(", ", missingColumns));
					}
				}
			}

			return missingItems;
		}
	}
}
