/*
 * Keeps notification subscriptions in two SQL Server tables: one row per user, target type and
 * target id, plus child rows listing the event types each subscription covers. Subscribing runs an
 * upsert and then a full replacement of the event-type rows on one connection and transaction, so
 * the subscription and its event list commit or roll back together. The lookups join the two
 * tables to find user ids for a target and event, either on the target itself or through ancestors
 * whose subscription covers descendants. Each public method opens its own connection from the
 * stored string, and null string arguments are sent as empty strings, except language, which is
 * sent as NULL.
 */
namespace Ixrovik.Notifications
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;
	using System.Threading.Tasks;

	public class SubscriptionStore
	{
		private const int MaxSqlInClauseChunkSize = 1000;

		private readonly string _connectionString;

		public SubscriptionStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Creates the subscription or updates the existing one, then makes its stored event types
		/// exactly the normalized list. The normalization comes from NotificationEventTypes, and an
		/// empty result is rejected. Returns null, with nothing committed, when the upsert yields
		/// no row.
		/// </summary>
		public async Task<NotificationSubscription> SubscribeAsync(
			string userId,
			string targetType,
			string targetId,
			bool includeDescendants = false,
			bool isAuto = false,
			string language = null,
			IEnumerable<string> eventTypes = null)
		{
			var normalizedEventTypes = NotificationEventTypes.NormalizeOrDefaultEventTypes(targetType, eventTypes);
			// The check runs before any connection is opened, so a rejected call never reaches the
			// database.
			if (normalizedEventTypes.Count == 0)
				throw new ArgumentException("At least one event type is required.", "eventTypes");

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				// Both helper calls receive this transaction. A failure in the event-type
				// replacement discards the upsert as well.
				using (var transaction = connection.BeginTransaction())
				{
					var subscription = await UpsertSubscriptionAsync(
						connection,
						transaction,
						userId,
						targetType,
						targetId,
						includeDescendants,
						isAuto,
						language);
					if (subscription == null)
					{
						// Without a subscription id there are no event-type rows to replace, so
						// the transaction is abandoned.
						transaction.Rollback();
						return null;
					}

					await ReplaceEventTypesAsync(connection, transaction, subscription.Id, normalizedEventTypes);
					transaction.Commit();
					// The returned object gets its event list here because Map never fills it. The
					// list is the one that was just written.
					subscription.EventTypes = normalizedEventTypes;
					return subscription;
				}
			}
		}

		/// <summary>
		/// Returns true when at least one matching subscription row was deleted, and false when
		/// none existed.
		/// </summary>
		public async Task<bool> UnsubscribeAsync(string userId, string targetType, string targetId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE UserId = @UserId
				  AND TargetType = @TargetType
				  AND TargetId = @TargetId;", connection))
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Only changes an existing subscription and never creates one. A false result means no row
		/// matched the user, target type and target id.
		/// </summary>
		public async Task<bool> SetMutedAsync(string userId, string targetType, string targetId, bool isMuted)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Notifications.Subscriptions]
				SET IsMuted = @IsMuted
				WHERE UserId = @UserId
				  AND TargetType = @TargetType
				  AND TargetId = @TargetId;", connection))
			{
				command.Parameters.AddWithValue("@IsMuted", isMuted);
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);

				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Returns the affected-row count from the delete. The count is zero when the user has no
		/// subscriptions.
		/// </summary>
		public async Task<int> DeleteForUserAsync(string userId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE UserId = @UserId;", connection))
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				await connection.OpenAsync();
				return await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Removes every subscription of one target type whose target id is in the list. For 2500
		/// usable ids it sends chunks of 1000, 1000 and 500 and sums the three counts. The chunks
		/// share no transaction, so if a later chunk throws, earlier chunks stay deleted.
		/// </summary>
		public async Task<int> DeleteByTargetIdsAsync(string targetType, IReadOnlyCollection<string> targetIds)
		{
			if (targetIds == null || targetIds.Count == 0)
				return 0;

			// Blank ids are dropped, and ids that differ only by case collapse to the first one
			// seen. If nothing is left, the method returns 0 without connecting.
			var ids = targetIds
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (ids.Count == 0)
				return 0;

			int deleted = 0;
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				for (int offset = 0; offset < ids.Count; offset += MaxSqlInClauseChunkSize)
				{
					var chunk = ids
						.Skip(offset)
						.Take(MaxSqlInClauseChunkSize)
						.ToList();
					// Each chunk gets its own command, so the names restart at @TargetId0 every
					// pass.
					var paramNames = chunk
						.Select((_, i) => "@TargetId" + i.ToString())
						.ToList();
					string query = @"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE TargetType = @TargetType
				  AND TargetId IN (" + string.Join(", ", paramNames) + ");";

					using (var command = new SqlCommand(query, connection))
					{
						command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
						for (int i = 0; i < chunk.Count; i++)
						{
							command.Parameters.AddWithValue(paramNames[i], chunk[i]);
						}

						deleted += await command.ExecuteNonQueryAsync();
					}
				}
			}

			return deleted;
		}

		/// <summary>
		/// Finds users whose subscription on exactly this target lists the event type. A null
		/// language applies no language filter. Otherwise the query keeps subscriptions with no
		/// language or the same language. With unmutedOnly false, muted subscriptions are included.
		/// NOLOCK reads take no shared locks and may see uncommitted rows.
		/// </summary>
		public async Task<List<string>> GetSubscribersAsync(
			string targetType,
			string targetId,
			string eventType,
			bool unmutedOnly = true,
			string language = null)
		{
			var users = new List<string>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT DISTINCT s.UserId
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				WHERE s.TargetType = @TargetType
				  AND s.TargetId = @TargetId
				  AND et.EventType = @EventType
				  AND (@Language IS NULL OR s.Language IS NULL OR s.Language = @Language)
				  AND (@UnmutedOnly = 0 OR s.IsMuted = 0);", connection))
			{
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				command.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
				// Passing DBNull rather than an empty string makes "@Language IS NULL" true, which
				// turns off the language filter.
				command.Parameters.AddWithValue("@Language", (object)language ?? DBNull.Value);
				command.Parameters.AddWithValue("@UnmutedOnly", unmutedOnly);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						users.Add(reader.GetString(0));
					}
				}
			}

			return users;
		}

		public async Task<List<string>> GetSubscribersForAncestorsAsync(
			string targetType,
			IReadOnlyCollection<string> ancestorTargetIds,
			string eventType,
			bool unmutedOnly = true,
			string language = null)
		{
			if (ancestorTargetIds == null || ancestorTargetIds.Count == 0)
				return new List<string>();

			var ids = ancestorTargetIds
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (ids.Count == 0)
				return new List<string>();

			var paramNames = ids.Select((_, i) => "@Ancestor" + i).ToList();
			string query = @"
				SELECT DISTINCT s.UserId
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				WHERE s.TargetType = @TargetType
				  AND s.IncludeDescendants = 1
				  AND s.TargetId IN (" + string.Join(", ", paramNames) + @")
				  AND et.EventType = @EventType
				  AND (@Language IS NULL OR s.Language IS NULL OR s.Language = @Language)
				  AND (@UnmutedOnly = 0 OR s.IsMuted = 0);";

			var users = new List<string>();
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(query, connection))
			{
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
				command.Parameters.AddWithValue("@Language", (object)language ?? DBNull.Value);
				command.Parameters.AddWithValue("@UnmutedOnly", unmutedOnly);

				for (int i = 0; i < ids.Count; i++)
				{
					command.Parameters.AddWithValue(paramNames[i], ids[i]);
				}

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						users.Add(reader.GetString(0));
					}
				}
			}

			return users;
		}

		/// <summary>
		/// The LEFT JOIN returns one row per event type, or one row with a NULL event type for a
		/// subscription that has none. The dictionary folds those rows into one object per Id.
		/// Result order follows first appearance, which is newest CreatedAt first.
		/// </summary>
		public async Task<List<NotificationSubscription>> GetUserSubscriptionsAsync(string userId)
		{
			var result = new List<NotificationSubscription>();
			var subscriptionsById = new Dictionary<Guid, NotificationSubscription>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT s.Id, s.UserId, s.TargetType, s.TargetId, s.IncludeDescendants, s.Language, s.IsAuto, s.IsMuted, s.CreatedAt, et.EventType
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				LEFT JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				WHERE s.UserId = @UserId
				ORDER BY s.CreatedAt DESC, s.Id ASC, et.EventType ASC;", connection))
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						var subscriptionId = reader.GetGuid(0);
						NotificationSubscription subscription;
						if (!subscriptionsById.TryGetValue(subscriptionId, out subscription))
						{
							// Only the first row of a subscription is mapped. Later rows for the
							// same Id only add their event type.
							subscription = Map(reader);
							subscriptionsById[subscriptionId] = subscription;
							result.Add(subscription);
						}

						// A NULL here comes from the LEFT JOIN and means the subscription has no
						// event-type rows.
						if (!reader.IsDBNull(9))
						{
							subscription.EventTypes.Add(reader.GetString(9));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// A muted subscription counts as not subscribed. Event types are not checked.
		/// </summary>
		public async Task<bool> IsSubscribedAsync(string userId, string targetType, string targetId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] WITH (NOLOCK)
				WHERE UserId = @UserId
				  AND TargetType = @TargetType
				  AND TargetId = @TargetId
				  AND IsMuted = 0;", connection))
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);

				await connection.OpenAsync();
				var scalar = await command.ExecuteScalarAsync();
				// ExecuteScalarAsync returns null when the query yields no row, so false means no
				// unmuted match.
				return scalar != null && scalar != DBNull.Value;
			}
		}

		/// <summary>
		/// Reads columns 0 through 8 by position. Both the SELECT in GetUserSubscriptionsAsync and
		/// the OUTPUT clause of the upsert must keep this column order. EventTypes is left for the
		/// callers to fill.
		/// </summary>
		private static NotificationSubscription Map(SqlDataReader reader)
		{
			return new NotificationSubscription
			{
				Id = reader.GetGuid(0),
				UserId = reader.GetString(1),
				TargetType = reader.GetString(2),
				TargetId = reader.GetString(3),
				IncludeDescendants = reader.GetBoolean(4),
				Language = reader.IsDBNull(5) ? null : reader.GetString(5),
				IsAuto = reader.GetBoolean(6),
				IsMuted = reader.GetBoolean(7),
				CreatedAt = reader.GetDateTime(8),
			};
		}

		/// <summary>
		/// On a match, the MERGE overwrites IncludeDescendants and Language (a null language clears
		/// it) and always unmutes. IsAuto can only rise: with a stored 1 and isAuto false it stays
		/// 1, and with a stored 0 and isAuto true it becomes 1. On no match, it inserts a new row
		/// with a NEWID and the UTC time. OUTPUT returns the resulting row in both cases, and an
		/// updated row keeps its original CreatedAt.
		/// </summary>
		private static async Task<NotificationSubscription> UpsertSubscriptionAsync(
			SqlConnection connection,
			SqlTransaction transaction,
			string userId,
			string targetType,
			string targetId,
			bool includeDescendants,
			bool isAuto,
			string language)
		{
			using (var command = new SqlCommand(@"
				MERGE [dbo].[Ixrovik.Notifications.Subscriptions] AS target
				USING (
					SELECT @UserId AS UserId, @TargetType AS TargetType, @TargetId AS TargetId
				) AS source
				ON target.UserId = source.UserId
				   AND target.TargetType = source.TargetType
				   AND target.TargetId = source.TargetId
				WHEN MATCHED THEN
					UPDATE SET
						IncludeDescendants = @IncludeDescendants,
						Language = @Language,
						IsAuto = CASE WHEN target.IsAuto = 1 THEN 1 ELSE @IsAuto END,
						IsMuted = 0
				WHEN NOT MATCHED THEN
					INSERT (Id, UserId, TargetType, TargetId, IncludeDescendants, Language, IsAuto, IsMuted, CreatedAt)
					VALUES (NEWID(), @UserId, @TargetType, @TargetId, @IncludeDescendants, @Language, @IsAuto, 0, SYSUTCDATETIME())
				OUTPUT inserted.Id, inserted.UserId, inserted.TargetType, inserted.TargetId, inserted.IncludeDescendants, inserted.Language, inserted.IsAuto, inserted.IsMuted, inserted.CreatedAt;", connection, transaction))
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				command.Parameters.AddWithValue("@IncludeDescendants", includeDescendants);
				command.Parameters.AddWithValue("@IsAuto", isAuto);
				command.Parameters.AddWithValue("@Language", (object)language ?? DBNull.Value);

				// The MERGE targets a single key, so at most one row is expected. SingleRow tells
				// the provider to read no further.
				using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
				{
					if (await reader.ReadAsync())
					{
						return Map(reader);
					}
				}
			}

			// Reached only when the OUTPUT clause produced no row. SubscribeAsync treats that as
			// failure and rolls back.
			return null;
		}

		/// <summary>
		/// Deletes every event-type row for the subscription, then inserts the given types one
		/// command at a time. All of this runs on the caller's transaction, so the old list stays
		/// in place if an insert fails and the caller rolls back.
		/// </summary>
		private static async Task ReplaceEventTypesAsync(
			SqlConnection connection,
			SqlTransaction transaction,
			Guid subscriptionId,
			IReadOnlyCollection<string> eventTypes)
		{
			using (var deleteCommand = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.SubscriptionEventTypes]
				WHERE SubscriptionId = @SubscriptionId;", connection, transaction))
			{
				deleteCommand.Parameters.AddWithValue("@SubscriptionId", subscriptionId);
				await deleteCommand.ExecuteNonQueryAsync();
			}

			foreach (var eventType in eventTypes)
			{
				using (var insertCommand = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] (SubscriptionId, EventType)
				VALUES (@SubscriptionId, @EventType);", connection, transaction))
				{
					insertCommand.Parameters.AddWithValue("@SubscriptionId", subscriptionId);
					insertCommand.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
					await insertCommand.ExecuteNonQueryAsync();
				}
			}
		}
	}
}
