/*
 * Stores user avatar images in the Ixrovik.UserAvatars SQL Server table, checks that table's
 * schema, and declares the User, StoredAvatar and AvatarMeta data shapes. Each avatar method
 * resolves the user name to a subject key through UserSubjectKeyResolver. It then matches the row
 * holding that key, or a row with no subject key and the same user name. Each call opens and
 * disposes its own connection, so the only state the store holds is the connection string. With a
 * blank connection string the reads report no avatar, and save and delete do nothing; SaveAvatar
 * still checks its arguments first. The schema check then reports no issues.
 */
using Newtonsoft.Json;
using Ixrovik.Users;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Represents a user with their checkout status
	/// </summary>
	[PreserveNames]
	public class User
	{
		public string SubjectId { get; set; }
		public string Name { get; set; }
		public bool Ai { get; set; }
		public string AgentId { get; set; }
		public string Email { get; set; }
		public string FullName { get; set; }
		public bool IsLimitedPreviewUser { get; set; }
		public bool IsAdministrator { get; set; }
		public string AvatarUrl { get; set; }
	}

	/// <summary>
	/// Stored avatar with metadata
	/// </summary>
	public class StoredAvatar
	{
		public byte[] ImageData { get; set; }
		public string ContentType { get; set; }
		public DateTime UpdatedAt { get; set; }
	}

	/// <summary>
	/// Lightweight avatar metadata for efficient HTTP caching
	/// </summary>
	public class AvatarMeta
	{
		public bool Exists { get; set; }
		public DateTime UpdatedAt { get; set; }
	}

	/// <summary>
	/// Database operations for user avatar storage
	/// </summary>
	public class UserAvatarStore
	{
		/// <summary>
		/// The only state the store holds; each method opens a fresh connection from it.
		/// </summary>
		private readonly string _connectionString;

		public UserAvatarStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

		/// <summary>
		/// Gets avatar metadata (existence and last update time) without loading image data.
		/// Useful for setting ETags and Last-Modified headers.
		/// </summary>
		public AvatarMeta GetAvatarMeta(string userName)
		{
			if (string.IsNullOrWhiteSpace(userName))
			{
				return new AvatarMeta { Exists = false };
			}

			if (!HasConnectionString)
			{
				return new AvatarMeta { Exists = false };
			}

			// A null subject key is sent as DBNull, and SubjectId = NULL is never true in SQL, so
			// only rows without a SubjectId are then matched, by UserName.
			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// Only UpdatedAt is fetched, so existence and the last-modified time are known
				// without reading the image bytes; ExecuteScalar takes the first column of the
				// first row returned.
				var command = new SqlCommand(@"
					SELECT UpdatedAt
					FROM [Ixrovik.UserAvatars] WITH (NOLOCK)
					WHERE (SubjectId = @SubjectId)
					   OR (SubjectId IS NULL AND UserName = @UserName)", connection);

				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? DBNull.Value);

				var result = command.ExecuteScalar();
				// Both no matching row and a NULL UpdatedAt are reported as no avatar.
				if (result == null || result == DBNull.Value)
				{
					return new AvatarMeta { Exists = false };
				}

				return new AvatarMeta
				{
					Exists = true,
					UpdatedAt = (DateTime)result
				};
			}
		}

		/// <summary>
		/// Retrieves avatar image data for a user.
		/// Returns null if the user has no avatar.
		/// </summary>
		public StoredAvatar GetAvatar(string userName)
		{
			if (string.IsNullOrWhiteSpace(userName))
			{
				return null;
			}

			if (!HasConnectionString)
			{
				return null;
			}

			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var command = new SqlCommand(@"
					SELECT ContentType, ImageData, UpdatedAt
					FROM [Ixrovik.UserAvatars] WITH (NOLOCK)
					WHERE (SubjectId = @SubjectId)
					   OR (SubjectId IS NULL AND UserName = @UserName)", connection);

				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? DBNull.Value);

				using (var reader = command.ExecuteReader())
				{
					// Only the first matching row is read; any further matches are ignored.
					if (reader.Read())
					{
						return new StoredAvatar
						{
							ContentType = reader.GetString(reader.GetOrdinal("ContentType")),
							ImageData = (byte[])reader["ImageData"],
							UpdatedAt = reader.GetDateTime(reader.GetOrdinal("UpdatedAt"))
						};
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Saves or updates avatar for a user by username.
		/// </summary>
		public void SaveAvatar(string userName, byte[] imageData, string contentType)
		{
			// The argument checks run before the connection-string check, so bad input throws even
			// when storage is off.
			if (string.IsNullOrWhiteSpace(userName))
				throw new ArgumentException("User name is required", nameof(userName));
			if (imageData == null || imageData.Length == 0)
				throw new ArgumentException("Image data is required", nameof(imageData));
			if (string.IsNullOrWhiteSpace(contentType))
				throw new ArgumentException("Content type is required", nameof(contentType));

			if (!HasConnectionString)
			{
				return;
			}

			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// The MERGE matches on the subject key when one resolved, otherwise on a row with
				// no subject key and the same user name. A match is overwritten, which also writes
				// the resolved SubjectId onto such a row; no match inserts a new row with
				// CreatedAt equal to UpdatedAt.
				var command = new SqlCommand(@"
					MERGE [Ixrovik.UserAvatars] AS Target
					USING (SELECT @SubjectId AS SubjectId, @UserName AS UserName) AS Source
					ON (Source.SubjectId IS NOT NULL AND Target.SubjectId = Source.SubjectId)
					   OR (Target.SubjectId IS NULL AND Target.UserName = Source.UserName)
					WHEN MATCHED THEN
						UPDATE SET
							SubjectId = Source.SubjectId,
							UserName = Source.UserName,
							ContentType = @ContentType,
							ImageData = @ImageData,
							UpdatedAt = @UpdatedAt
					WHEN NOT MATCHED THEN
						INSERT (SubjectId, UserName, ContentType, ImageData, CreatedAt, UpdatedAt)
						VALUES (@SubjectId, @UserName, @ContentType, @ImageData, @UpdatedAt, @UpdatedAt);", connection);

				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@ContentType", contentType);
				// Size -1 declares the parameter as varbinary(max), so the image length doesn't
				// limit the parameter.
				command.Parameters.Add("@ImageData", SqlDbType.VarBinary, -1).Value = imageData;
				// The timestamp is in UTC and also serves as CreatedAt when a row is inserted.
				command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow);

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Deletes avatar for a user by username.
		/// </summary>
		public void DeleteAvatar(string userName)
		{
			if (string.IsNullOrWhiteSpace(userName))
			{
				return;
			}

			if (!HasConnectionString)
			{
				return;
			}

			var subjectId = UserSubjectKeyResolver.Resolve(userName);
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// Uses the same match rule as the reads, so one call can remove both a
				// subject-keyed row and a matching row without a key.
				var command = new SqlCommand(@"
					DELETE FROM [Ixrovik.UserAvatars]
					WHERE (SubjectId = @SubjectId)
					   OR (SubjectId IS NULL AND UserName = @UserName)", connection);

				command.Parameters.AddWithValue("@UserName", userName);
				command.Parameters.AddWithValue("@SubjectId", (object)subjectId ?? DBNull.Value);

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Checks if tables exist and have correct schema.
		/// Returns a list of issues.
		/// </summary>
		public List<string> GetMissingTables()
		{
			// Returns readable issue lines; the list is empty when the schema matches or when no
			// connection string is set.
			var missingTables = new List<string>();
			if (!HasConnectionString)
			{
				return missingTables;
			}

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var requiredTables = new Dictionary<string, List<string>>
				{
					["Ixrovik.UserAvatars"] = new List<string> { "Id", "UserName", "ContentType", "ImageData", "CreatedAt", "UpdatedAt" }
				};

				foreach (var kvp in requiredTables)
				{
					var tableName = kvp.Key;
					var requiredColumns = kvp.Value;

					// Check if table exists
					bool tableExists = false;
					// Table existence is looked up in INFORMATION_SCHEMA by table name only, so a
					// table of that name in any schema counts.
					using (var command = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection))
					{
						command.Parameters.AddWithValue("@TableName", tableName);
						tableExists = (int)command.ExecuteScalar() > 0;
					}

					// A missing table yields one line, such as "Table missing:
					// Ixrovik.UserAvatars", and its column checks are skipped.
					if (!tableExists)
					{
						missingTables.Add($"Table missing: {tableName}");
						continue;
					}

					var missingColumns = new List<string>();
					// Runs one query per column and gathers the missing ones into one line, such
					// as "Table Ixrovik.UserAvatars missing columns: CreatedAt, UpdatedAt".
					foreach (var column in requiredColumns)
					{
						using (var command = new SqlCommand(@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", connection))
						{
							command.Parameters.AddWithValue("@TableName", tableName);
							command.Parameters.AddWithValue("@ColumnName", column);
							if ((int)command.ExecuteScalar() <= 0)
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
