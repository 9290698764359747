/*
 * Records and reads per-user item visits in a SQL Server table that holds one row for each
 * combination of user, item ID, language and version. Both RecordVisit paths and the background
 * variant run the same MERGE, so a repeat visit updates VisitedAt, session, path, name and display
 * name on the existing row instead of adding a new row. After each successful write, the user's
 * cached history is dropped through UserDataCache. GetUserBrowseHistory reads through that cache,
 * while GetItemVisitors always queries the table directly. GetMissingTables checks that the table
 * and its expected columns exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.SecurityModel;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Persistent store scoped to a specific connection string, used for tracking user browse history
	/// across sessions. Data is stored in SQL Server tables [Ixrovik.UserBrowseHistory].
	/// </summary>
	public class UserBrowseHistoryStore
	{
		/// <summary>
		/// Each method opens its own SqlConnection from this string and disposes it before
		/// returning, so no connection is held between calls.
		/// </summary>
		private readonly string _connectionString;

		public UserBrowseHistoryStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Passes the user name as the display name as well, so UserFullName stores the same value
		/// as UserName.
		/// </summary>
		public void RecordVisit(string userName, ItemDescriptor item, Guid? sessionId = null)
		{
			RecordVisit(userName, userName, item, sessionId);
		}

		/// <summary>
		/// Fire-and-forget: schedules the upsert on the thread pool and returns immediately without blocking the caller.
		/// </summary>
		public void RecordVisitInBackground(string userName, string userDisplayName, ItemDescriptor item, Guid? sessionId = null)
		{
			// The item fields and the visit time are copied before the task is queued, so
			// VisitedAt records when this method was called rather than when a pool thread runs
			// the write; item itself is still used inside the task for the Sitecore lookup.
			string userNameCopy = userName;
			string displayCopy = userDisplayName;
			string itemId = item.Id;
			string itemLanguage = item.Language;
			int itemVersion = item.Version;
			DateTime visitedAt = DateTime.UtcNow;
			string connectionString = _connectionString;

			// The returned Task is not kept, so the caller gets no completion signal. Any
			// exception ends in the catch below, including a FormatException from Guid.Parse on a
			// malformed item ID and any SQL error.
			Task.Run(() =>
			{
				try
				{
					// Sitecore security checks are disabled for this scope, so the item lookup
					// does not depend on the access rights of the pool thread's context.
					using (new SecurityDisabler())
					{
						// Extract ItemPath and ItemName from the Item object (async version)
						var sitecoreItem = Helper.GetItem(item);
						// If the lookup yields no item, path and name stay null and are sent as
						// DBNull below.
						string itemPath = sitecoreItem?.Paths.Path ?? null;
						string itemName = sitecoreItem?.Name ?? null;

						using (var connection = new SqlConnection(connectionString))
						{
							connection.Open();
							var upsertCmd = new SqlCommand(@"
								MERGE [Ixrovik.UserBrowseHistory] AS Target
								USING (SELECT @UserName AS UserName, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
								ON Target.UserName = Source.UserName 
									AND Target.ItemId = Source.ItemId 
									AND Target.ItemLanguage = Source.ItemLanguage 
									AND Target.ItemVersion = Source.ItemVersion
								WHEN MATCHED THEN
									UPDATE SET 
										VisitedAt = @VisitedAt,
										SessionId = @SessionId,
										ItemPath = @ItemPath,
										ItemName = @ItemName,
										UserFullName = @UserFullName
								WHEN NOT MATCHED THEN
									INSERT (UserName, UserFullName, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName)
									VALUES (@UserName, @UserFullName, @ItemId, @ItemLanguage, @ItemVersion, @VisitedAt, @SessionId, @ItemPath, @ItemName);", connection);

							upsertCmd.Parameters.AddWithValue("@UserName", userNameCopy);
							// A null display name falls back to the user name; for example,
							// ("jdoe", null) stores "jdoe" in both columns.
							upsertCmd.Parameters.AddWithValue("@UserFullName", displayCopy ?? userNameCopy);
							upsertCmd.Parameters.AddWithValue("@ItemId", Guid.Parse(itemId));
							upsertCmd.Parameters.AddWithValue("@ItemLanguage", itemLanguage);
							upsertCmd.Parameters.AddWithValue("@ItemVersion", itemVersion);
							upsertCmd.Parameters.AddWithValue("@VisitedAt", visitedAt);
							upsertCmd.Parameters.AddWithValue("@SessionId", sessionId.HasValue ? (object)sessionId.Value : DBNull.Value);
							upsertCmd.Parameters.AddWithValue("@ItemPath", itemPath == null ? (object)DBNull.Value : itemPath);
							upsertCmd.Parameters.AddWithValue("@ItemName", itemName == null ? (object)DBNull.Value : itemName);

							upsertCmd.ExecuteNonQuery();
							// The user's cache is invalidated only after the MERGE succeeds, so a
							// failed write leaves any cached history in place until its TTL ends.
							UserDataCache.InvalidateBrowseHistory(userNameCopy);
						}
					}
				}
				catch (Exception)
				{
					// Silently ignore tracking errors
				}
			});
		}

		/// <summary>
		/// Synchronous variant: exceptions from opening the connection, from Guid.Parse on item.Id,
		/// or from the MERGE reach the caller, and the cache is cleared only when the write
		/// completes.
		/// </summary>
		public void RecordVisit(string userName, string userDisplayName, ItemDescriptor item, Guid? sessionId = null)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// Extract ItemPath and ItemName from the Item object
				var sitecoreItem = Helper.GetItem(item);
				string itemPath = sitecoreItem?.Paths.Path ?? null;
				string itemName = sitecoreItem?.Name ?? null;

				// Upsert: update if exists, insert if not
				var upsertCmd = new SqlCommand(@"
					MERGE [Ixrovik.UserBrowseHistory] AS Target
					USING (SELECT @UserName AS UserName, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
					ON Target.UserName = Source.UserName 
						AND Target.ItemId = Source.ItemId 
						AND Target.ItemLanguage = Source.ItemLanguage 
						AND Target.ItemVersion = Source.ItemVersion
					WHEN MATCHED THEN
						UPDATE SET 
							VisitedAt = @VisitedAt,
							SessionId = @SessionId,
							ItemPath = @ItemPath,
							ItemName = @ItemName,
							UserFullName = @UserFullName
					WHEN NOT MATCHED THEN
						INSERT (UserName, UserFullName, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName)
						VALUES (@UserName, @UserFullName, @ItemId, @ItemLanguage, @ItemVersion, @VisitedAt, @SessionId, @ItemPath, @ItemName);", connection);

				upsertCmd.Parameters.AddWithValue("@UserName", userName);
				upsertCmd.Parameters.AddWithValue("@UserFullName", userDisplayName ?? userName);
				upsertCmd.Parameters.AddWithValue("@ItemId", Guid.Parse(item.Id));
				upsertCmd.Parameters.AddWithValue("@ItemLanguage", item.Language);
				upsertCmd.Parameters.AddWithValue("@ItemVersion", item.Version);
				// VisitedAt is stored in UTC, and GetUserBrowseHistory orders by this value.
				upsertCmd.Parameters.AddWithValue("@VisitedAt", DateTime.UtcNow);
				// AddWithValue needs DBNull.Value rather than a C# null to send SQL NULL, so every
				// optional value is mapped this way.
				upsertCmd.Parameters.AddWithValue("@SessionId", sessionId.HasValue ? (object)sessionId.Value : DBNull.Value);
				upsertCmd.Parameters.AddWithValue("@ItemPath", itemPath == null ? (object)DBNull.Value : itemPath);
				upsertCmd.Parameters.AddWithValue("@ItemName", itemName == null ? (object)DBNull.Value : itemName);

				upsertCmd.ExecuteNonQuery();
				UserDataCache.InvalidateBrowseHistory(userName);
			}
		}

		/// <summary>
		/// Returns the users who have visited a specific item, ordered by most recent visit first.
		/// </summary>
		public IList<ItemVisitor> GetItemVisitors(ItemDescriptor item, int maxResults = 50)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				var selectCmd = new SqlCommand(@"
					SELECT TOP (@MaxResults) UserName, UserFullName, VisitedAt, SessionId
					FROM [Ixrovik.UserBrowseHistory] WITH (NOLOCK)
					WHERE ItemId = @ItemId AND ItemLanguage = @ItemLanguage AND ItemVersion = @ItemVersion
					ORDER BY VisitedAt DESC", connection);

				selectCmd.Parameters.AddWithValue("@ItemId", Guid.Parse(item.Id));
				selectCmd.Parameters.AddWithValue("@ItemLanguage", item.Language);
				selectCmd.Parameters.AddWithValue("@ItemVersion", item.Version);
				// TOP (@MaxResults) with 0 returns an empty list, and SQL Server rejects a
				// negative value with an error.
				selectCmd.Parameters.AddWithValue("@MaxResults", maxResults);

				connection.Open();
				var results = new List<ItemVisitor>();

				using (var reader = selectCmd.ExecuteReader())
				{
					while (reader.Read())
					{
						// UserName and VisitedAt are read without a NULL check, so a NULL in
						// either column makes the reader throw; UserFullName maps NULL to null.
						results.Add(new ItemVisitor
						{
							UserName = reader.GetString(reader.GetOrdinal("UserName")),
							UserFullName = reader.IsDBNull(reader.GetOrdinal("UserFullName")) 
								? null 
								: reader.GetString(reader.GetOrdinal("UserFullName")),
							VisitedAt = reader.GetDateTime(reader.GetOrdinal("VisitedAt"))
						});
					}
				}

				return results;
			}
		}

		/// <summary>
		/// Returns the complete browse history for a user, ordered by most recent visit first.
		/// </summary>
		public IList<UserBrowseHistoryEntry> GetUserBrowseHistory(string userName, int maxResults = 20)
		{
			// The cache key includes maxResults, so calls with 20 and 50 for the same user are
			// cached separately for 10 seconds each. The lambda runs only on a cache miss, or
			// every time for a blank user name.
			return UserDataCache.GetBrowseHistory(userName, maxResults, () =>
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					var selectCmd = new SqlCommand(@"
						SELECT TOP (@MaxResults) Id, UserName, UserFullName, ItemId, ItemLanguage, ItemVersion, VisitedAt, SessionId, ItemPath, ItemName
						FROM [Ixrovik.UserBrowseHistory] WITH (NOLOCK)
						WHERE UserName = @UserName
						ORDER BY VisitedAt DESC", connection);

					selectCmd.Parameters.AddWithValue("@UserName", userName);
					selectCmd.Parameters.AddWithValue("@MaxResults", maxResults);

					connection.Open();
					var results = new List<UserBrowseHistoryEntry>();

					using (var reader = selectCmd.ExecuteReader())
					{
						while (reader.Read())
						{
							results.Add(new UserBrowseHistoryEntry
							{
								Id = reader.GetInt64(reader.GetOrdinal("Id")),
								UserName = reader.GetString(reader.GetOrdinal("UserName")),
								UserFullName = reader.IsDBNull(reader.GetOrdinal("UserFullName")) 
									? null 
									: reader.GetString(reader.GetOrdinal("UserFullName")),
								ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
								ItemLanguage = reader.GetString(reader.GetOrdinal("ItemLanguage")),
								ItemVersion = reader.GetInt32(reader.GetOrdinal("ItemVersion")),
								VisitedAt = reader.GetDateTime(reader.GetOrdinal("VisitedAt")),
								SessionId = reader.IsDBNull(reader.GetOrdinal("SessionId")) 
									? (Guid?)null 
									: reader.GetGuid(reader.GetOrdinal("SessionId")),
								ItemPath = reader.IsDBNull(reader.GetOrdinal("ItemPath")) 
									? null 
									: reader.GetString(reader.GetOrdinal("ItemPath")),
								ItemName = reader.IsDBNull(reader.GetOrdinal("ItemName")) 
									? null 
									: reader.GetString(reader.GetOrdinal("ItemName"))
							});
						}
					}

					return results;
				}
			});
		}

		/// <summary>
		/// Check for missing tables or columns in the database and return a list of issues
		/// </summary>
		public List<string> GetMissingTables()
		{
			// Returns an empty list when the table and all listed columns exist; otherwise it
			// returns at most one message per table.
			var issues = new List<string>();

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var tablesAndColumns = new Dictionary<string, List<string>>
				{
					{ 
						"Ixrovik.UserBrowseHistory", 
						new List<string> { "Id", "UserName", "UserFullName", "ItemId", "ItemLanguage", "ItemVersion", "VisitedAt", "SessionId", "ItemPath", "ItemName" }
					}
				};

				foreach (var table in tablesAndColumns)
				{
					string tableName = table.Key;
					var requiredColumns = table.Value;

					// First, check if table exists
					bool tableExists = false;
					// Only TABLE_NAME is compared, with no schema filter. The bracketed identifier
					// makes the dot part of a single table name, so a table of that exact name in
					// any schema counts as present.
					using (var checkTableCmd = new SqlCommand(
						"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName",
						connection))
					{
						checkTableCmd.Parameters.AddWithValue("@TableName", tableName);
						// COUNT(*) yields an int, which makes the direct cast from ExecuteScalar
						// valid.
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
						var missingColumns = new List<string>();
						// Runs one query per column on the same open connection. For example, if
						// ItemPath and ItemName are absent, the message is "Table missing columns
						// Ixrovik.UserBrowseHistory (missing columns: ItemPath, ItemName)".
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
							issues.Add($"Table missing columns {tableName} (missing columns: {string.Join(", ", missingColumns)})");
						}
					}
				}
			}

			return issues;
		}
	}
}
