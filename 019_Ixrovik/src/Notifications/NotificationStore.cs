using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Notifications {
/// <summary>
/// Each method opens its own SqlConnection from the stored connection string, runs one
/// parameterized statement against the notifications table and disposes the connection before
/// returning, so calls share no connection or transaction.
/// </summary>
public class NotificationStore {
	/// <summary>
	/// This value is set once in the constructor and stays unchanged, and every method builds a
	/// fresh connection from it.
	/// </summary>
	private readonly string _connectionString;

	public NotificationStore(string connectionString) {
		_connectionString = connectionString;
	}

	/// <summary>
	/// Inserts the record as given and returns the same object; the caller supplies Id, since no
	/// key is generated here. A null UserId, Type or Title is stored as an empty string and a null
	/// Priority as "normal", while a null Message, ContextJson or DeduplicationKey becomes SQL
	/// NULL.
	/// </summary>
	public async Task<NotificationRecord> CreateAsync(NotificationRecord notification) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			INSERT INTO [dbo].[Ixrovik.Notifications]
				(Id, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt)
			VALUES
				(@Id, @UserId, @Type, @Priority, @Title, @Message, @ContextJson, @DeduplicationKey, @IsRead, @CreatedAt);", connection)) {
			command.Parameters.AddWithValue("@Id", notification.Id);
			command.Parameters.AddWithValue("@UserId", notification.UserId ?? string.Empty);
			command.Parameters.AddWithValue("@Type", notification.Type ?? string.Empty);
			command.Parameters.AddWithValue("@Priority", notification.Priority ?? "normal");
			command.Parameters.AddWithValue("@Title", notification.Title ?? string.Empty);
			// The cast to object lets a string and DBNull.Value share one ?? expression, because a
			// parameter whose value is plain null is treated as not supplied.
			command.Parameters.AddWithValue("@Message", (object?)notification.Message ?? DBNull.Value);
			command.Parameters.AddWithValue("@ContextJson", (object?)notification.ContextJson ?? DBNull.Value);
			command.Parameters.AddWithValue("@DeduplicationKey", (object?)notification.DeduplicationKey ?? DBNull.Value);
			command.Parameters.AddWithValue("@IsRead", notification.IsRead);
			// An unset CreatedAt (DateTime.MinValue) is written as the current UTC time; only the
			// parameter gets that value, so the returned object keeps the default.
			command.Parameters.AddWithValue("@CreatedAt", notification.CreatedAt == default ? DateTime.UtcNow : notification.CreatedAt);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
		}

		return notification;
	}

	/// <summary>
	/// Returns the newest unread row for this user and key, or null when none matches. Read rows
	/// never match. Rows with a NULL key also never match, because a null key is searched as an
	/// empty string and NULL never equals it.
	/// </summary>
	public async Task<NotificationRecord?> FindUnreadByDeduplicationKeyAsync(string userId, string deduplicationKey) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			SELECT TOP 1 Id, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt
			FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
			WHERE UserId = @UserId
			  AND DeduplicationKey = @DeduplicationKey
			  AND IsRead = 0
			ORDER BY CreatedAt DESC;", connection)) {
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
			command.Parameters.AddWithValue("@DeduplicationKey", deduplicationKey ?? string.Empty);

			await connection.OpenAsync();
			using (var reader = await command.ExecuteReaderAsync()) {
				// TOP 1 with ORDER BY CreatedAt DESC means a single ReadAsync yields the latest
				// match even when several unread rows share the key.
				if (await reader.ReadAsync())
					return Map(reader);
			}
		}

		return null;
	}

	/// <summary>
	/// Overwrites every column except Id and UserId and returns true only if a row matching both
	/// exists, so a record whose UserId differs from the stored one changes nothing and yields
	/// false.
	/// </summary>
	public async Task<bool> UpdateAsync(NotificationRecord notification) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			UPDATE [dbo].[Ixrovik.Notifications]
			SET Type = @Type,
				Priority = @Priority,
				Title = @Title,
				Message = @Message,
				ContextJson = @ContextJson,
				DeduplicationKey = @DeduplicationKey,
				IsRead = @IsRead,
				CreatedAt = @CreatedAt
			WHERE Id = @Id AND UserId = @UserId;", connection)) {
			command.Parameters.AddWithValue("@Id", notification.Id);
			command.Parameters.AddWithValue("@UserId", notification.UserId ?? string.Empty);
			command.Parameters.AddWithValue("@Type", notification.Type ?? string.Empty);
			command.Parameters.AddWithValue("@Priority", notification.Priority ?? "normal");
			command.Parameters.AddWithValue("@Title", notification.Title ?? string.Empty);
			command.Parameters.AddWithValue("@Message", (object?)notification.Message ?? DBNull.Value);
			command.Parameters.AddWithValue("@ContextJson", (object?)notification.ContextJson ?? DBNull.Value);
			command.Parameters.AddWithValue("@DeduplicationKey", (object?)notification.DeduplicationKey ?? DBNull.Value);
			command.Parameters.AddWithValue("@IsRead", notification.IsRead);
			// As in CreateAsync, a default CreatedAt is written as the current UTC time, which
			// moves the row to the top of the CreatedAt DESC ordering used by the reads.
			command.Parameters.AddWithValue("@CreatedAt", notification.CreatedAt == default ? DateTime.UtcNow : notification.CreatedAt);

			await connection.OpenAsync();
			return await command.ExecuteNonQueryAsync() > 0;
		}
	}

	public async Task<List<NotificationRecord>> GetForUserAsync(string userId, bool unreadOnly, int skip, int take) {
		// Returned empty, not null, when no row matches or the page lies past the end.
		var result = new List<NotificationRecord>();

		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			SELECT Id, UserId, Type, Priority, Title, Message, ContextJson, DeduplicationKey, IsRead, CreatedAt
			FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
			WHERE UserId = @UserId
			  AND (@UnreadOnly = 0 OR IsRead = 0)
			ORDER BY CreatedAt DESC
			OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;", connection)) {
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
			command.Parameters.AddWithValue("@UnreadOnly", unreadOnly);
			// A negative skip is clamped to 0 and a take below 1 to 1, because OFFSET rejects
			// negatives and FETCH NEXT needs a positive count; for example, skip -5 with take 0
			// returns only the newest row.
			command.Parameters.AddWithValue("@Skip", Math.Max(0, skip));
			command.Parameters.AddWithValue("@Take", Math.Max(1, take));

			await connection.OpenAsync();
			using (var reader = await command.ExecuteReaderAsync()) {
				while (await reader.ReadAsync()) {
					result.Add(Map(reader));
				}
			}
		}

		return result;
	}

	/// <summary>
	/// COUNT always returns one row, so ExecuteScalarAsync yields an int for a user with no
	/// notifications (0) and the cast holds.
	/// </summary>
	public async Task<int> GetUnreadCountAsync(string userId) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			SELECT COUNT(1)
			FROM [dbo].[Ixrovik.Notifications] WITH (NOLOCK)
			WHERE UserId = @UserId
			  AND IsRead = 0;", connection)) {
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);

			await connection.OpenAsync();
			return (int)await command.ExecuteScalarAsync();
		}
	}

	/// <summary>
	/// Returns false when the id does not exist or belongs to another user. A row that is already
	/// read still counts as affected, so it returns true.
	/// </summary>
	public async Task<bool> MarkReadAsync(Guid notificationId, string userId) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			UPDATE [dbo].[Ixrovik.Notifications]
			SET IsRead = 1
			WHERE Id = @Id AND UserId = @UserId;", connection)) {
			command.Parameters.AddWithValue("@Id", notificationId);
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);

			await connection.OpenAsync();
			return await command.ExecuteNonQueryAsync() > 0;
		}
	}

	/// <summary>
	/// Returns how many rows changed; the IsRead = 0 filter keeps already-read rows out of that
	/// count.
	/// </summary>
	public async Task<int> MarkAllReadAsync(string userId) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			UPDATE [dbo].[Ixrovik.Notifications]
			SET IsRead = 1
			WHERE UserId = @UserId
			  AND IsRead = 0;", connection)) {
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);

			await connection.OpenAsync();
			return await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Deletes rows for every user whose CreatedAt lies before the database server's current UTC
	/// time minus days. For example, 30 removes rows older than 30 days, and 0 removes every row
	/// created before the statement runs.
	/// </summary>
	public async Task<int> DeleteOlderThanAsync(int days) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			DELETE FROM [dbo].[Ixrovik.Notifications]
			WHERE CreatedAt < DATEADD(DAY, -@Days, SYSUTCDATETIME());", connection)) {
			command.Parameters.AddWithValue("@Days", days);

			await connection.OpenAsync();
			return await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Removes all of one user's notifications, read or not, and returns the count; a null userId
	/// targets rows whose UserId is empty.
	/// </summary>
	public async Task<int> DeleteForUserAsync(string userId) {
		using (var connection = new SqlConnection(_connectionString))
		using (var command = new SqlCommand(@"
			DELETE FROM [dbo].[Ixrovik.Notifications]
			WHERE UserId = @UserId;", connection)) {
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);

			await connection.OpenAsync();
			return await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Reads columns by position, so it depends on the column order of the SELECT lists in
	/// FindUnreadByDeduplicationKeyAsync and GetForUserAsync. UserId, Type, Title, IsRead and
	/// CreatedAt are read without a NULL check, while a NULL Priority maps back to "normal".
	/// </summary>
	private static NotificationRecord Map(SqlDataReader reader) {
		return new NotificationRecord {
			Id = reader.GetGuid(0),
			UserId = reader.GetString(1),
			Type = reader.GetString(2),
			Priority = reader.IsDBNull(3) ? "normal" : reader.GetString(3),
			Title = reader.GetString(4),
			Message = reader.IsDBNull(5) ? null : reader.GetString(5),
			ContextJson = reader.IsDBNull(6) ? null : reader.GetString(6),
			DeduplicationKey = reader.IsDBNull(7) ? null : reader.GetString(7),
			IsRead = reader.GetBoolean(8),
			CreatedAt = reader.GetDateTime(9)
		};
	}
}
}
