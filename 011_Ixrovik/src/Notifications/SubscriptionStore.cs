/*
 * Stores notification subscriptions in SQL Server: one row per user and target (type, id, optional
 * store), with its event types kept in a child table. Every public method opens a fresh connection
 * through OpenConnectionAsync, which sets session options before any query runs. A user matches
 * either by the subject key resolved from the user id or, on rows with no subject key, by the raw
 * user id. Item targets compare the uniqueidentifier column TargetItemId, and other types compare
 * the text TargetId. Subscribing runs an upsert and then replaces the event types inside one
 * transaction.
 */
using Ixrovik.Users;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Notifications
{
	/// <summary>
	/// Holds no state but the connection string; each call creates and disposes its own connection
	/// and commands, and all public methods are virtual so callers can substitute them.
	/// </summary>
	public class SubscriptionStore
	{
		/// <summary>
		/// Caps how many ids go into one IN list in DeleteByTargetIdsAsync; for example, 2,500 ids
		/// run as three DELETE commands of 1,000, 1,000 and 500 parameters.
		/// </summary>
		private const int MaxSqlInClauseChunkSize = 1000;
		private readonly string _connectionString;

		public SubscriptionStore( string connectionString )
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Creates the subscription or updates an existing one, then overwrites its event types. It
		/// returns null when the upsert outputs no row. Re-subscribing clears a mute, overwrites
		/// IncludeDescendants and Language, and never clears an IsAuto flag that is already set.
		/// </summary>
		public virtual async Task<NotificationSubscription> SubscribeAsync( string userId, string targetType, string targetId, bool includeDescendants = false, bool isAuto = false, string language = null, IEnumerable<string> eventTypes = null, string targetStoreId = null )
		{
			// The identity's type and id replace the arguments, so the stored values match what
			// the other methods compute with the same Create call.
			NotificationTargetIdentity identity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
			targetType = identity.TargetType;
			targetId = identity.TargetId;
			List<string> normalizedEventTypes = NotificationEventTypes.NormalizeOrDefaultEventTypes(targetType, eventTypes);
			// The check runs before any connection opens. A subscription with no event type could
			// never be found by GetSubscribersAsync, whose query inner-joins the event-type table.
			if ( normalizedEventTypes.Count == 0 )
			{
				throw new ArgumentException("At least one event type is required.", "eventTypes");
			}

			using ( SqlConnection connection = new(_connectionString) )
			{
				await OpenConnectionAsync(connection);
				// The upsert and the event-type replacement share one transaction. If
				// ReplaceEventTypesAsync throws, the transaction is disposed without commit, and
				// neither the row change nor a half-written event list stays.
				using ( SqlTransaction transaction = connection.BeginTransaction() )
				{
					NotificationSubscription subscription = await UpsertSubscriptionAsync(connection, transaction, userId, targetType, targetId, includeDescendants, isAuto, language, targetStoreId);
					// No output row from the MERGE means nothing usable was written, so any work
					// in the transaction is rolled back before returning null.
					if ( subscription == null )
					{
						transaction.Rollback();
						return null;
					}

					await ReplaceEventTypesAsync(connection, transaction, subscription.Id, normalizedEventTypes);
					transaction.Commit();
					// Map does not fill EventTypes, so the normalized list is attached here, and
					// only once the commit has succeeded.
					subscription.EventTypes = normalizedEventTypes;
					return subscription;
				}
			}
		}

		/// <summary>
		/// Deletes the user's subscription for one target and returns true when at least one row
		/// was removed. It uses the same user and target matching as SetMutedAsync and
		/// IsSubscribedAsync.
		/// </summary>
		public virtual async Task<bool> UnsubscribeAsync( string userId, string targetType, string targetId, string targetStoreId = null )
		{
			NotificationTargetIdentity identity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
			targetType = identity.TargetType;
			targetId = identity.TargetId;
			// In the SQL, a null subject key makes SubjectId = @SubjectId never true, so only rows
			// without a subject key, matched by UserId, can be deleted.
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND TargetType = @TargetType
				  AND (TargetStore = @TargetStore OR (TargetStore IS NULL AND @TargetStore IS NULL))
				  AND ((@TargetType = N'item' AND TargetItemId = TRY_CONVERT(uniqueidentifier, @TargetId)) OR (@TargetType <> N'item' AND TargetId = @TargetId));", connection) )
			{
				// Plain strings fall back to empty strings. The subject key and store are sent as
				// DBNull instead, so the IS NULL branches in the WHERE clause can apply.
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				// The store parameter gets an explicit NVarChar(450) type because AddWithValue
				// cannot infer a type from DBNull. A null store matches only rows whose
				// TargetStore is also null.
				command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				await OpenConnectionAsync(connection);
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Sets or clears IsMuted on the user's subscription for one target and leaves its event
		/// types alone. It returns false when no row matches.
		/// </summary>
		public virtual async Task<bool> SetMutedAsync( string userId, string targetType, string targetId, bool isMuted, string targetStoreId = null )
		{
			NotificationTargetIdentity identity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
			targetType = identity.TargetType;
			targetId = identity.TargetId;
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Notifications.Subscriptions]
				SET IsMuted = @IsMuted
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND TargetType = @TargetType
				  AND (TargetStore = @TargetStore OR (TargetStore IS NULL AND @TargetStore IS NULL))
				  AND ((@TargetType = N'item' AND TargetItemId = TRY_CONVERT(uniqueidentifier, @TargetId)) OR (@TargetType <> N'item' AND TargetId = @TargetId));", connection) )
			{
				command.Parameters.AddWithValue("@IsMuted", isMuted);
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				await OpenConnectionAsync(connection);
				// SQL Server counts a matched row as affected even when IsMuted already had the
				// requested value, so muting twice still returns true.
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		/// <summary>
		/// Removes every subscription the user has, both subject-keyed rows and rows keyed only by
		/// UserId, and returns the number of rows deleted.
		/// </summary>
		public virtual async Task<int> DeleteForUserAsync( string userId )
		{
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE (SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId);", connection) )
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
				await OpenConnectionAsync(connection);
				return await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Deletes all users' subscriptions to any of the given targets of one type and store, and
		/// returns the total rows deleted. Blank ids are dropped, and ids are normalized and
		/// de-duplicated ordinally, so two inputs that normalize to the same id are sent once.
		/// </summary>
		public virtual async Task<int> DeleteByTargetIdsAsync( string targetType, IReadOnlyCollection<string> targetIds, string targetStoreId = null )
		{
			if ( targetIds == null || targetIds.Count == 0 )
			{
				return 0;
			}

			List<string> ids = targetIds
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Select(id => NotificationTargetIdentity.Create(targetType, id, targetStoreId).TargetId)
				.Distinct(StringComparer.Ordinal)
				.ToList();
			if ( ids.Count == 0 )
			{
				return 0;
			}

			int deleted = 0;
			using ( SqlConnection connection = new(_connectionString) )
			{
				await OpenConnectionAsync(connection);
				// All chunks share one connection but not a transaction. Each chunk commits on its
				// own, so an error in a later chunk leaves the earlier deletions in place.
				for ( int offset = 0; offset < ids.Count; offset += MaxSqlInClauseChunkSize )
				{
					List<string> chunk = ids.Skip(offset).Take(MaxSqlInClauseChunkSize).ToList();
					// Parameter names restart at @TargetId0 in every chunk, because each chunk
					// builds a new command.
					List<string> parameters = chunk.Select((_, i) => "@TargetId" + i.ToString()).ToList();
					// "item" in any casing selects the uniqueidentifier column. Only one of two
					// fixed column names is spliced into the SQL, while the ids themselves travel
					// as parameters.
					string idColumn = string.Equals(targetType, "item", StringComparison.OrdinalIgnoreCase) ? "TargetItemId" : "TargetId";
					string sql = $@"
				DELETE FROM [dbo].[Ixrovik.Notifications.Subscriptions]
				WHERE TargetType = @TargetType
				  AND (TargetStore = @TargetStore OR (TargetStore IS NULL AND @TargetStore IS NULL))
				  AND {idColumn} IN ({string.Join(", ", parameters)});";

					using ( SqlCommand command = new SqlCommand(sql, connection) )
					{
						command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
						command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
						for ( int i = 0; i < chunk.Count; i++ )
						{
							command.Parameters.AddWithValue(parameters[i], chunk[i]);
						}

						deleted += await command.ExecuteNonQueryAsync();
					}
				}
			}

			return deleted;
		}

		/// <summary>
		/// Returns the distinct users subscribed to exactly this target for the event type. A null
		/// language returns every match; otherwise rows with no language or a binary-equal language
		/// match, so "en" matches "en" or null but not "EN". Setting unmutedOnly to false includes
		/// muted rows.
		/// </summary>
		public virtual async Task<List<string>> GetSubscribersAsync( string targetType, string targetId, string eventType, bool unmutedOnly = true, string language = null, string targetStoreId = null )
		{
			NotificationTargetIdentity identity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
			targetType = identity.TargetType;
			targetId = identity.TargetId;
			List<string> users = new();
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(@"
				SELECT DISTINCT COALESCE(u.UserName, s.UserId)
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				LEFT JOIN [dbo].[Ixrovik.Users] u WITH (NOLOCK) ON u.SubjectId = TRY_CONVERT(uniqueidentifier, s.SubjectId)
				WHERE s.TargetType = @TargetType
				  AND (s.TargetStore = @TargetStore OR (s.TargetStore IS NULL AND @TargetStore IS NULL))
				  AND ((@TargetType = N'item' AND s.TargetItemId = TRY_CONVERT(uniqueidentifier, @TargetId)) OR (@TargetType <> N'item' AND s.TargetId = @TargetId))
				  AND et.EventType = @EventType
				  AND (@Language IS NULL OR s.Language IS NULL OR s.Language COLLATE Latin1_General_100_BIN2 = @Language)
				  AND (@UnmutedOnly = 0 OR s.IsMuted = 0);", connection) )
			{
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				command.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
				command.Parameters.AddWithValue("@Language", ( object )language ?? DBNull.Value);
				command.Parameters.AddWithValue("@UnmutedOnly", unmutedOnly);
				await OpenConnectionAsync(connection);
				using SqlDataReader reader = await command.ExecuteReaderAsync();
				while ( await reader.ReadAsync() )
				{
					// Each value is the UserName of the user row whose SubjectId equals the stored
					// subject key, or the stored UserId when no user row matches. DISTINCT
					// collapses duplicates of that final value.
					users.Add(reader.GetString(0));
				}
			}

			return users;
		}

		/// <summary>
		/// Returns users whose subscriptions to any of the given ancestor targets have
		/// IncludeDescendants set, under the same event, language and mute filters as
		/// GetSubscribersAsync. The caller supplies the ancestor ids; this method does not walk any
		/// hierarchy.
		/// </summary>
		public virtual async Task<List<string>> GetSubscribersForAncestorsAsync( string targetType, IReadOnlyCollection<string> ancestorTargetIds, string eventType, bool unmutedOnly = true, string language = null, string targetStoreId = null )
		{
			if ( ancestorTargetIds == null || ancestorTargetIds.Count == 0 )
			{
				return new List<string>();
			}

			List<string> targetIds = ancestorTargetIds
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Select(id => NotificationTargetIdentity.Create(targetType, id, targetStoreId).TargetId)
				.Distinct(StringComparer.Ordinal)
				.ToList();
			if ( targetIds.Count == 0 )
			{
				return new List<string>();
			}

			// Each distinct ancestor id gets its own parameter (@Ancestor0, @Ancestor1, …), and
			// all of them go into a single IN list in one command.
			List<string> parameterNames = targetIds.Select((_, i) => "@Ancestor" + i.ToString()).ToList();
			string idColumn = string.Equals(targetType, "item", StringComparison.OrdinalIgnoreCase) ? "s.TargetItemId" : "s.TargetId";
			string sql = $@"
				SELECT DISTINCT COALESCE(u.UserName, s.UserId)
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				LEFT JOIN [dbo].[Ixrovik.Users] u WITH (NOLOCK) ON u.SubjectId = TRY_CONVERT(uniqueidentifier, s.SubjectId)
				WHERE s.TargetType = @TargetType
				  AND (s.TargetStore = @TargetStore OR (s.TargetStore IS NULL AND @TargetStore IS NULL))
				  AND s.IncludeDescendants = 1
				  AND {idColumn} IN ({string.Join(", ", parameterNames)})
				  AND et.EventType = @EventType
				  AND (@Language IS NULL OR s.Language IS NULL OR s.Language COLLATE Latin1_General_100_BIN2 = @Language)
				  AND (@UnmutedOnly = 0 OR s.IsMuted = 0);";

			List<string> users = new();
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(sql, connection) )
			{
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
				command.Parameters.AddWithValue("@Language", ( object )language ?? DBNull.Value);
				command.Parameters.AddWithValue("@UnmutedOnly", unmutedOnly);
				for ( int i = 0; i < targetIds.Count; i++ )
				{
					command.Parameters.AddWithValue(parameterNames[i], targetIds[i]);
				}

				await OpenConnectionAsync(connection);
				using SqlDataReader reader = await command.ExecuteReaderAsync();
				while ( await reader.ReadAsync() )
				{
					users.Add(reader.GetString(0));
				}
			}

			return users;
		}

		/// <summary>
		/// Loads all of a user's subscriptions with their event types, newest first. The LEFT JOIN
		/// returns one row per subscription and event type, or a single row with a null event type
		/// for a subscription that has none.
		/// </summary>
		public virtual async Task<List<NotificationSubscription>> GetUserSubscriptionsAsync( string userId )
		{
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			List<NotificationSubscription> result = new();
			Dictionary<Guid, NotificationSubscription> subscriptionsById = new();
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new(@"
				SELECT s.Id, s.UserId, s.TargetType, s.TargetId, s.IncludeDescendants, s.Language, s.IsAuto, s.IsMuted, s.CreatedAt, s.TargetStore, et.EventType
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] s WITH (NOLOCK)
				LEFT JOIN [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] et WITH (NOLOCK)
					ON et.SubscriptionId = s.Id
				WHERE (s.SubjectId = @SubjectId) OR (s.SubjectId IS NULL AND s.UserId = @UserId)
				ORDER BY s.CreatedAt DESC, s.Id ASC, et.EventType ASC;", connection) )
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
				await OpenConnectionAsync(connection);
				using SqlDataReader reader = await command.ExecuteReaderAsync();
				while ( await reader.ReadAsync() )
				{
					Guid id = reader.GetGuid(0);
					// The first row seen for an id is mapped and added to the result, and later
					// rows only append their event type. For example, a subscription with events A
					// and B arrives as two rows and becomes one object holding [A, B].
					if ( !subscriptionsById.TryGetValue(id, out NotificationSubscription subscription) )
					{
						subscription = Map(reader);
						subscriptionsById[id] = subscription;
						result.Add(subscription);
					}

					// Column 10 is null only when the LEFT JOIN found no event type, and then no
					// entry is added.
					if ( !reader.IsDBNull(10) )
					{
						subscription.EventTypes.Add(reader.GetString(10));
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns true only when a matching subscription exists and is not muted, so a muted
		/// subscription reports false. Event types are not checked.
		/// </summary>
		public virtual async Task<bool> IsSubscribedAsync( string userId, string targetType, string targetId, string targetStoreId = null )
		{
			NotificationTargetIdentity identity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
			targetType = identity.TargetType;
			targetId = identity.TargetId;
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			using ( SqlConnection connection = new(_connectionString) )
			using ( SqlCommand command = new SqlCommand(@"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Notifications.Subscriptions] WITH (NOLOCK)
				WHERE ((SubjectId = @SubjectId) OR (SubjectId IS NULL AND UserId = @UserId))
				  AND TargetType = @TargetType
				  AND (TargetStore = @TargetStore OR (TargetStore IS NULL AND @TargetStore IS NULL))
				  AND ((@TargetType = N'item' AND TargetItemId = TRY_CONVERT(uniqueidentifier, @TargetId)) OR (@TargetType <> N'item' AND TargetId = @TargetId))
				  AND IsMuted = 0;", connection) )
			{
				command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
				command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
				command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
				command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object )targetStoreId ?? DBNull.Value;
				command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
				await OpenConnectionAsync(connection);
				object result = await command.ExecuteScalarAsync();
				// ExecuteScalarAsync returns null when the query yields no row; otherwise TOP 1 1
				// returns the value 1.
				return result != null && result != DBNull.Value;
			}
		}

		/// <summary>
		/// Opens the connection and then runs one batch of SET statements, so every later command
		/// on this connection runs under these fixed ANSI and arithmetic options whatever the
		/// connection's defaults.
		/// </summary>
		private static async Task OpenConnectionAsync( SqlConnection connection )
		{
			await connection.OpenAsync();
			using SqlCommand command = new("SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON; SET ANSI_PADDING ON; SET ANSI_WARNINGS ON; SET ARITHABORT ON; SET CONCAT_NULL_YIELDS_NULL ON; SET NUMERIC_ROUNDABORT OFF;", connection);
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Reads columns by position, so both the SELECT in GetUserSubscriptionsAsync and the MERGE
		/// OUTPUT clause must list the same first ten columns in this order. Language and
		/// TargetStore may be null, and EventTypes is left for the caller to fill.
		/// </summary>
		private static NotificationSubscription Map( SqlDataReader reader )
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
				TargetStoreId = reader.IsDBNull(9) ? null : reader.GetString(9)
			};
		}

		/// <summary>
		/// The upsert uses MERGE with HOLDLOCK, which keeps the range locked until the transaction
		/// ends, so two concurrent subscribes cannot both take the insert branch for the same
		/// target. With a subject key, the row matches either on that key or a subject-less row
		/// with the same UserId. The update then writes the current SubjectId and UserId, attaching
		/// such a subject-less row to the key. IsAuto stays 1 once set: an auto row re-subscribed
		/// with isAuto false keeps 1. New rows get NEWID() and the UTC time, and OUTPUT returns the
		/// final values in both branches.
		/// </summary>
		private static async Task<NotificationSubscription> UpsertSubscriptionAsync( SqlConnection connection, SqlTransaction transaction, string userId, string targetType, string targetId, bool includeDescendants, bool isAuto, string language, string targetStoreId )
		{
			string subjectId = UserSubjectKeyResolver.Resolve(userId);
			using SqlCommand command = new(@"
				MERGE [dbo].[Ixrovik.Notifications.Subscriptions] WITH (HOLDLOCK) AS target
				USING (
					SELECT @SubjectId AS SubjectId, @UserId AS UserId, @TargetType AS TargetType, @TargetId AS TargetId
				) AS source
				ON ((source.SubjectId IS NOT NULL AND target.SubjectId = source.SubjectId)
					OR (target.SubjectId IS NULL AND target.UserId = source.UserId))
				   AND target.TargetType = source.TargetType
				   AND ((source.TargetType = N'item' AND target.TargetItemId = TRY_CONVERT(uniqueidentifier, source.TargetId)) OR (source.TargetType <> N'item' AND target.TargetId = source.TargetId))
				   AND (target.TargetStore = @TargetStore OR (target.TargetStore IS NULL AND @TargetStore IS NULL))
				WHEN MATCHED THEN
					UPDATE SET
						SubjectId = source.SubjectId,
						UserId = source.UserId,
						IncludeDescendants = @IncludeDescendants,
						Language = @Language,
						IsAuto = CASE WHEN target.IsAuto = 1 THEN 1 ELSE @IsAuto END,
						IsMuted = 0
				WHEN NOT MATCHED THEN
					INSERT (Id, SubjectId, UserId, TargetType, TargetId, TargetStore, IncludeDescendants, Language, IsAuto, IsMuted, CreatedAt)
					VALUES (NEWID(), @SubjectId, @UserId, @TargetType, @TargetId, @TargetStore, @IncludeDescendants, @Language, @IsAuto, 0, SYSUTCDATETIME())
				OUTPUT inserted.Id, inserted.UserId, inserted.TargetType, inserted.TargetId, inserted.IncludeDescendants, inserted.Language, inserted.IsAuto, inserted.IsMuted, inserted.CreatedAt, inserted.TargetStore;", connection, transaction);
			command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
			command.Parameters.AddWithValue("@SubjectId", ( object )subjectId ?? DBNull.Value);
			command.Parameters.AddWithValue("@TargetType", targetType ?? string.Empty);
			command.Parameters.Add("@TargetStore", System.Data.SqlDbType.NVarChar, 450).Value = ( object ) targetStoreId ?? DBNull.Value;
			command.Parameters.AddWithValue("@TargetId", targetId ?? string.Empty);
			command.Parameters.AddWithValue("@IncludeDescendants", includeDescendants);
			command.Parameters.AddWithValue("@IsAuto", isAuto);
			command.Parameters.AddWithValue("@Language", ( object )language ?? DBNull.Value);
			using SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			// SingleRow reads at most one output row, which is mapped, or null when the MERGE
			// produced none.
			return await reader.ReadAsync() ? Map(reader) : null;
		}

		/// <summary>
		/// Replaces the event types by deleting every row for the subscription and then inserting
		/// one row per entry, all inside the caller's transaction. An error here propagates before
		/// commit, so the old list survives. A null entry is stored as an empty string.
		/// </summary>
		private static async Task ReplaceEventTypesAsync( SqlConnection connection, SqlTransaction transaction, Guid subscriptionId, IReadOnlyCollection<string> eventTypes )
		{
			using ( SqlCommand deleteCommand = new(@"
				DELETE FROM [dbo].[Ixrovik.Notifications.SubscriptionEventTypes]
				WHERE SubscriptionId = @SubscriptionId;", connection, transaction) )
			{
				deleteCommand.Parameters.AddWithValue("@SubscriptionId", subscriptionId);
				await deleteCommand.ExecuteNonQueryAsync();
			}

			foreach ( string eventType in eventTypes )
			{
				using SqlCommand insertCommand = new(@"
				INSERT INTO [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] (SubscriptionId, EventType)
				VALUES (@SubscriptionId, @EventType);", connection, transaction);
				insertCommand.Parameters.AddWithValue("@SubscriptionId", subscriptionId);
				insertCommand.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
				await insertCommand.ExecuteNonQueryAsync();
			}
		}
	}
}
