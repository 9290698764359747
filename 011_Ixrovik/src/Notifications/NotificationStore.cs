/*
 * Persists per-user notifications in a SQL Server table through ADO.NET, opening a new connection
 * for every call, so methods share no connection or transaction. Each user-scoped method first
 * passes the user ID through UserSubjectKeyResolver. It then matches rows on the resolved subject
 * key, falling back to the raw UserId only for rows stored without one. Rows read back become
 * NotificationRecord objects through Map, which relies on every SELECT listing the same eleven
 * columns in the same order. The ContextStore column scopes deduplication lookups and updates, so
 * a row in one content store is not matched by a request for another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Notifications
{
	public class NotificationStore
	{
		private readonly string _connectionString;

		public NotificationStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Inserts the record as given, including the caller-supplied Id, and returns the same
		/// instance. A default CreatedAt is replaced by the current UTC time only in the stored
		/// row; the returned object keeps its own value.
		/// </summary>
		public virtual async Task<NotificationRecord> CreateAsync(NotificationRecord notification)
		{
			// The resolved key may be null; it is then stored as NULL, which leaves the row
			// reachable only through the UserId fallback in the other queries.
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(notification.UserId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				INSERT INTO [dbo].[Ixrovik.Notifications]
					(Id, SubjectId, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt, ContextStore)
				VALUES
					(@Id, @SubjectId, @UserId, @Type, @Priority, @Title, @Message, @ContextJson, @DeduplicationKey, @IsRead, @CreatedAt, @ContextStore);",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@Id", notification.Id);
				// Required text columns get empty strings instead of NULL, and Priority falls back
				// to "normal", the same default Map applies when reading.
				command.Parameters.AddWithValue("@UserId", notification.UserId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@Type", notification.Type ?? string.Empty);
				command.Parameters.AddWithValue("@Priority", notification.Priority ?? "normal");
				command.Parameters.AddWithValue("@Title", notification.Title ?? string.Empty);
				command.Parameters.AddWithValue("@Message", (object?)notification.Message ?? DBNull.Value);
				command.Parameters.AddWithValue("@ContextJson", (object?)notification.ContextJson ?? DBNull.Value);
				// Typed explicitly as NVarChar(450) so the parameter keeps a string type even when
				// its value is DBNull; 450 is also the longest store ID RequireStore accepts.
				command.Parameters.Add("@ContextStore", System.Data.SqlDbType.NVarChar, 450).Value =
(object?)notification.ContextStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@DeduplicationKey", (object?)notification.DeduplicationKey ?? DBNull.Value);
				command.Parameters.AddWithValue("@IsRead", notification.IsRead);
				command.Parameters.AddWithValue("@CreatedAt", notification.CreatedAt == default ? DateTime.UtcNow : notification.CreatedAt);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}

			return notification;
		}

		/// <summary>
		/// Returns the newest unread row with this deduplication key for the user within the same
		/// content store, or null when there is none.
		/// </summary>
		public virtual async Task<NotificationRecord?> FindUnreadByDeduplicationKeyAsync(string userId, string deduplicationKey, string? contextStoreId = null)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			// In SQL, NULL never equals NULL, so the ContextStore test spells out the both-NULL
			// case; without it a lookup with no store would match nothing. WITH (NOLOCK) reads
			// without shared locks, so results may include uncommitted rows.
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				SELECT TOP 1 Id, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt, ContextStore
				FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND DeduplicationKey = @DeduplicationKey
				  AND (ContextStore = @ContextStore OR (ContextStore IS NULL AND @ContextStore IS NULL))
				  AND IsRead = 0
				ORDER BY CreatedAt DESC;",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@DeduplicationKey", deduplicationKey ?? string.Empty);
				command.Parameters.Add("@ContextStore", System.Data.SqlDbType.NVarChar, 450).Value =
(object?)contextStoreId ?? DBNull.Value;

				await connection.OpenAsync();

				using (SqlDataReader reader = await command.ExecuteReaderAsync())
				{
					if (await reader.ReadAsync())
					{
						return Map(reader);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Overwrites every column except Id and ContextStore, matching by Id, by the row's
		/// existing store and by the ownership test, so only rows already owned by the record's
		/// UserId are touched and the store never changes. Returns false when no row matched.
		/// </summary>
		public virtual async Task<bool> UpdateAsync(NotificationRecord notification)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(notification.UserId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				UPDATE [dbo].[Ixrovik.Notifications]
				SET Type = @Type,
					SubjectId = @SubjectId,
					UserId = @UserId,
					Priority = @Priority,
					Title = @Title,
					Message = @Message,
					ContextJson = @ContextJson,
					DeduplicationKey = @DeduplicationKey,
					IsRead = @IsRead,
					CreatedAt = @CreatedAt
				WHERE Id = @Id
				  AND (ContextStore = @ContextStore OR (ContextStore IS NULL AND @ContextStore IS NULL))
				  AND ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId));",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@Id", notification.Id);
				command.Parameters.AddWithValue("@UserId", notification.UserId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@Type", notification.Type ?? string.Empty);
				command.Parameters.AddWithValue("@Priority", notification.Priority ?? "normal");
				command.Parameters.AddWithValue("@Title", notification.Title ?? string.Empty);
				command.Parameters.AddWithValue("@Message", (object?)notification.Message ?? DBNull.Value);
				command.Parameters.AddWithValue("@ContextJson", (object?)notification.ContextJson ?? DBNull.Value);
				command.Parameters.Add("@ContextStore", System.Data.SqlDbType.NVarChar, 450).Value =
(object?)notification.ContextStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@DeduplicationKey", (object?)notification.DeduplicationKey ?? DBNull.Value);
				command.Parameters.AddWithValue("@IsRead", notification.IsRead);
				// A default CreatedAt becomes the current UTC time here as well, so updating a
				// record without a timestamp also moves its creation time.
				command.Parameters.AddWithValue("@CreatedAt", notification.CreatedAt == default ? DateTime.UtcNow : notification.CreatedAt);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Gets notifications for a user with pagination
		/// </summary>
		public virtual async Task<List<NotificationRecord>> GetForUserAsync(
			string userId,
			bool unreadOnly,
			int skip,
			int take)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			List<NotificationRecord> result = new List<NotificationRecord>();

			// The @UnreadOnly = 0 test switches the unread filter off inside SQL. OFFSET/FETCH
			// requires the ORDER BY, which pages newest first.
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				SELECT Id, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt, ContextStore
				FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND (@UnreadOnly = 0 OR IsRead = 0)
				ORDER BY CreatedAt DESC
				OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@UnreadOnly", unreadOnly);
				// SQL Server rejects a negative OFFSET and a FETCH count of zero, so both are
				// clamped; skip -5 with take 0 returns just the first row.
				command.Parameters.AddWithValue("@Skip", Math.Max(0, skip));
				command.Parameters.AddWithValue("@Take", Math.Max(1, take));

				await connection.OpenAsync();

				using (SqlDataReader reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						result.Add(Map(reader));
					}
				}
			}

			return result;
		}

		public virtual async Task<int> GetUnreadCountAsync(string userId)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				SELECT COUNT(1)
				FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND IsRead = 0;",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

				await connection.OpenAsync();
				// COUNT yields an int in SQL Server, so the boxed scalar unboxes straight to int.
				return (int)await command.ExecuteScalarAsync();
			}
		}

		/// <summary>
		/// False means the ID is unknown or owned by someone else; a row that was already read
		/// still matches and returns true.
		/// </summary>
		public virtual async Task<bool> MarkReadAsync(Guid notificationId, string userId)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				UPDATE [dbo].[Ixrovik.Notifications]
				SET IsRead = 1
				WHERE Id = @Id
				  AND ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId));",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@Id", notificationId);
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Returns how many rows changed from unread to read; rows already read are excluded by
		/// IsRead = 0 and not counted.
		/// </summary>
		public virtual async Task<int> MarkAllReadAsync(string userId)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				UPDATE [dbo].[Ixrovik.Notifications]
				SET IsRead = 1
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND IsRead = 0;",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Purges rows of all users, measured against the server's UTC clock, the same basis as
		/// default CreatedAt values; with days = 30, every row created more than 30 days ago is
		/// removed. Returns the deleted count.
		/// </summary>
		public virtual async Task<int> DeleteOlderThanAsync(int days)
		{
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				DELETE FROM [dbo].[Ixrovik.Notifications]
				WHERE CreatedAt < DATEADD(DAY, -@Days, SYSUTCDATETIME());",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@Days", days);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Uses the same subject-or-fallback ownership test and returns how many rows were removed.
		/// </summary>
		public virtual async Task<int> DeleteForUserAsync(string userId)
		{
			string? subjectId = Ixrovik.Users.UserSubjectKeyResolver.Resolve(userId);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (
				SqlCommand command = new SqlCommand(
					@"
				DELETE FROM [dbo].[Ixrovik.Notifications]
				WHERE (SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId);",
					connection
				)
			)
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Reads by ordinal, so both SELECT column lists must stay in step with these indexes.
		/// UserId, Type and Title are read without null checks, which the empty-string defaults on
		/// write keep satisfied for rows written here.
		/// </summary>
		private static NotificationRecord Map(SqlDataReader reader)
		{
			return new NotificationRecord
			{
				Id = reader.GetGuid(0),
				UserId = reader.GetString(1),
				Type = reader.GetString(2),
				Priority = reader.IsDBNull(3) ? "normal" : reader.GetString(3),
				Title = reader.GetString(4),
				Message = reader.IsDBNull(5) ? null : reader.GetString(5),
				ContextJson = reader.IsDBNull(6) ? null : reader.GetString(6),
				DeduplicationKey = reader.IsDBNull(7) ? null : reader.GetString(7),
				IsRead = reader.GetBoolean(8),
				CreatedAt = reader.GetDateTime(9),
				ContextStoreId = reader.IsDBNull(10) ? null : reader.GetString(10)
			};
		}
	}
}
