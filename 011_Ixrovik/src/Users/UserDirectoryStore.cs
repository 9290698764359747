/*
 * Stores the user directory in SQL Server, opening a new connection for each call.
 * [Ixrovik.UserDirectory] holds one row per user name: UpsertAsync writes it, SearchAsync queries
 * it, and DeleteNotSeenSinceAsync prunes it by LastSeenAt. [Ixrovik.UserDirectoryMeta] holds a
 * single row with Id 1 that records when a seed completed. GetMissingTables compares both tables
 * and their expected columns against INFORMATION_SCHEMA and returns readable problem lines. Text
 * is trimmed and cut to these column limits before it is written.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;

namespace Ixrovik.Users
{
	public class UserDirectoryStore
	{
		/// <summary>
		/// Truncate applies these limits, so longer values are cut without any error.
		/// </summary>
		private const int MaxUserNameLength = 256;
		private const int MaxFullNameLength = 450;
		private const int MaxEmailLength = 256;

		private readonly string _connectionString;

		public UserDirectoryStore( string connectionString )
		{
			_connectionString = connectionString;
		}

		public async Task UpsertAsync(
			string userName,
			string fullName,
			string email )
		{
			if( string.IsNullOrWhiteSpace( userName ) )
			{
				return;
			}

			using( var connection = new SqlConnection( _connectionString ) )
			{
				await connection.OpenAsync().ConfigureAwait( false );

				// The MERGE is keyed on UserName. A new name is inserted with all three timestamps
				// set to @Now. For an existing row, a NULL parameter keeps the stored FullName or
				// Email, UpdatedAt moves only when a non-null value differs, and LastSeenAt always
				// moves, so retention treats every upsert as a sighting. For example, a stored
				// FullName of 'A' with @FullName NULL stays 'A' and keeps its UpdatedAt.
				const string sql = @"
					MERGE [Ixrovik.UserDirectory] AS Target
					USING (SELECT @UserName AS UserName) AS Source
					ON Target.UserName = Source.UserName
					WHEN MATCHED THEN
						UPDATE SET
							FullName = COALESCE(@FullName, Target.FullName),
							Email = COALESCE(@Email, Target.Email),
							UpdatedAt = CASE WHEN
									(@FullName IS NOT NULL AND ISNULL(Target.FullName, N'') <> @FullName) OR
									(@Email IS NOT NULL AND ISNULL(Target.Email, N'') <> @Email)
								THEN @Now ELSE Target.UpdatedAt END,
							LastSeenAt = @Now
					WHEN NOT MATCHED THEN
						INSERT (UserName, FullName, Email, CreatedAt, UpdatedAt, LastSeenAt)
						VALUES (@UserName, @FullName, @Email, @Now, @Now, @Now);";

				using( var command = new SqlCommand(
					sql,
					connection ) )
				{
					// The name is trimmed before matching, so " bob" and "bob" hit the same row.
					command.Parameters.AddWithValue(
						"@UserName",
						Truncate( userName.Trim(), MaxUserNameLength ) );

					// A blank full name becomes DBNull rather than an empty string, so the MERGE
					// keeps the stored value instead of blanking it.
					command.Parameters.AddWithValue(
						"@FullName",
						Truncate(
							NullIfWhiteSpace( fullName ),
							MaxFullNameLength ) ?? (object)DBNull.Value );

					command.Parameters.AddWithValue(
						"@Email",
						Truncate(
							NullIfWhiteSpace( email ),
							MaxEmailLength ) ?? (object)DBNull.Value );

					// A single timestamp feeds every column, so on insert CreatedAt, UpdatedAt and
					// LastSeenAt are equal.
					command.Parameters.AddWithValue(
						"@Now",
						DateTime.UtcNow );

					await command
						.ExecuteNonQueryAsync()
						.ConfigureAwait( false );
				}
			}
		}

		public async Task<int> DeleteNotSeenSinceAsync(
			DateTime cutoffUtc )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				await connection.OpenAsync().ConfigureAwait( false );

				const string sql = @"
					DELETE FROM [Ixrovik.UserDirectory]
					WHERE LastSeenAt < @CutoffUtc";

				using( var command = new SqlCommand(
					sql,
					connection ) )
				{
					command.Parameters.AddWithValue(
						"@CutoffUtc",
						cutoffUtc );

					// The count of affected rows is the number of deleted directory entries.
					return await command
						.ExecuteNonQueryAsync()
						.ConfigureAwait( false );
				}
			}
		}

		public async Task<List<UserSearchResult>> SearchAsync(
			IReadOnlyList<string> tokens,
			int limit )
		{
			var results = new List<UserSearchResult>();

			if( tokens == null || tokens.Count == 0 )
			{
				return results;
			}

			// The limit is clamped to the range 1 to 50. For example, 0 becomes 1 and 200 becomes
			// 50.
			int effectiveLimit = Math.Max(
				1,
				Math.Min( limit, 50 ) );

			var where = new StringBuilder();

			// Each token gets its own parameter @T0, @T1 and so on. A token matches if any of the
			// three columns matches, and tokens are joined with AND, so ["ann","smi"] requires
			// both fragments to appear somewhere in the row.
			for( int i = 0; i < tokens.Count; i++ )
			{
				if( i > 0 )
				{
					where.Append( " AND " );
				}

				where.Append(
					$"(FullName LIKE @T{i} ESCAPE '\\' OR " +
					$"UserName LIKE @T{i} ESCAPE '\\' OR " +
					$"Email LIKE @T{i} ESCAPE '\\')" );
			}

			using( var connection = new SqlConnection( _connectionString ) )
			{
				await connection.OpenAsync().ConfigureAwait( false );

				// Only the generated parameter names are interpolated into this SQL. The token
				// text travels as parameter values.
				string sql = $@"
					SELECT TOP (@Limit) UserName, FullName, Email
					FROM [Ixrovik.UserDirectory] WITH (NOLOCK)
					WHERE {where}
					ORDER BY FullName, UserName";

				using( var command = new SqlCommand(
					sql,
					connection ) )
				{
					command.Parameters.AddWithValue(
						"@Limit",
						effectiveLimit );

					for( int i = 0; i < tokens.Count; i++ )
					{
						// The escaped token is wrapped in % so it matches anywhere inside the
						// column.
						command.Parameters.AddWithValue(
							$"@T{i}",
							"%" + EscapeLikeToken( tokens[ i ] ) + "%" );
					}

					using( var reader = await command
						.ExecuteReaderAsync()
						.ConfigureAwait( false ) )
					{
						while( await reader.ReadAsync()
							.ConfigureAwait( false ) )
						{
							results.Add( new UserSearchResult
							{
								UserName = reader.IsDBNull( 0 ) ? null : reader.GetString( 0 ),
								DisplayName = reader.IsDBNull( 1 ) ? null : reader.GetString( 1 ),
								Email = reader.IsDBNull( 2 ) ? null : reader.GetString( 2 )
							} );
						}
					}
				}
			}

			return results;
		}

		public async Task<DateTime?> GetSeedCompletedUtcAsync()
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				await connection.OpenAsync().ConfigureAwait( false );

				const string sql = @"
					SELECT SeedCompletedUtc
					FROM [Ixrovik.UserDirectoryMeta]
					WHERE Id = 1";

				using( var command = new SqlCommand(
					sql,
					connection ) )
				{
					object scalarResult = await command
						.ExecuteScalarAsync()
						.ConfigureAwait( false );

					// Null is returned both when no row with Id 1 exists and when its
					// SeedCompletedUtc is NULL.
					if( scalarResult == null ||
						scalarResult == DBNull.Value )
					{
						return null;
					}

					return (DateTime)scalarResult;
				}
			}
		}

		public async Task MarkSeedCompletedAsync(
			int processedUsers,
			int totalUsers )
		{
			using( var connection = new SqlConnection( _connectionString ) )
			{
				await connection.OpenAsync().ConfigureAwait( false );

				// The MERGE keeps exactly one meta row with Id 1, and each call overwrites its
				// time and counts.
				const string sql = @"
					MERGE [Ixrovik.UserDirectoryMeta] AS Target
					USING (SELECT 1 AS Id) AS Source
					ON Target.Id = Source.Id
					WHEN MATCHED THEN
						UPDATE SET
							SeedCompletedUtc = @SeedCompletedUtc,
							SeedProcessedUsers = @SeedProcessedUsers,
							SeedTotalUsers = @SeedTotalUsers
					WHEN NOT MATCHED THEN
						INSERT (Id, SeedCompletedUtc, SeedProcessedUsers, SeedTotalUsers)
						VALUES (1, @SeedCompletedUtc, @SeedProcessedUsers, @SeedTotalUsers);";

				using( var command = new SqlCommand(
					sql,
					connection ) )
				{
					command.Parameters.AddWithValue(
						"@SeedCompletedUtc",
						DateTime.UtcNow );

					command.Parameters.AddWithValue(
						"@SeedProcessedUsers",
						processedUsers );

					command.Parameters.AddWithValue(
						"@SeedTotalUsers",
						totalUsers );

					await command
						.ExecuteNonQueryAsync()
						.ConfigureAwait( false );
				}
			}
		}

		/// <summary>
		/// This runs synchronously, and every check shares the one open connection.
		/// </summary>
		public List<string> GetMissingTables()
		{
			var missing = new List<string>();

			using( var connection = new SqlConnection( _connectionString ) )
			{
				connection.Open();

				var requiredTables = new Dictionary<string, List<string>>
				{
					{
						"Ixrovik.UserDirectory",
						new List<string>
						{
							"Id",
							"UserName",
							"FullName",
							"Email",
							"CreatedAt",
							"UpdatedAt",
							"LastSeenAt"
						}
					},
					{
						"Ixrovik.UserDirectoryMeta",
						new List<string>
						{
							"Id",
							"SeedCompletedUtc",
							"SeedProcessedUsers",
							"SeedTotalUsers"
						}
					}
				};

				foreach( var required in requiredTables )
				{
					string table = required.Key;

					bool tableExists;

					// Only the table name is matched, without any schema filter.
					using( var command = new SqlCommand(
						@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
						  WHERE TABLE_NAME = @TableName",
						connection ) )
					{
						command.Parameters.AddWithValue(
							"@TableName",
							table );

						tableExists =
							(int)command.ExecuteScalar() > 0;
					}

					// When a table is absent, only the table is reported and its columns are not
					// checked.
					if( !tableExists )
					{
						missing.Add( "Table missing: " + table );

						continue;
					}

					var missingColumns =
						new List<string>();

					foreach( string column in required.Value )
					{
						using( var command = new SqlCommand(
							@"SELECT COUNT(*)
							  FROM INFORMATION_SCHEMA.COLUMNS
							  WHERE TABLE_NAME = @TableName
							  AND COLUMN_NAME = @ColumnName",
							connection ) )
						{
							command.Parameters.AddWithValue(
								"@TableName",
								table );

							command.Parameters.AddWithValue(
								"@ColumnName",
								column );

							if( (int)command.ExecuteScalar() == 0 )
							{
								missingColumns.Add( column );
							}
						}
					}

					if( missingColumns.Count > 0 )
					{
						missing.Add(
							"Table " +
							table +
							" missing columns: " +
							string.Join(
								", ",
								missingColumns ) );
					}
				}
			}

			return missing;
		}

		/// <summary>
		/// Backslash is escaped first, so the escapes added for %, _ and [ are not doubled again.
		/// This pairs with ESCAPE '\' in SearchAsync. For example, "50%_a" becomes "50\%\_a".
		/// </summary>
		private static string EscapeLikeToken(
			string token )
		{
			return (token ?? string.Empty)
				.Replace(
					"\\",
					"\\\\" )
				.Replace(
					"%",
					"\\%" )
				.Replace(
					"_",
					"\\_" )
				.Replace(
					"[",
					"\\[" );
		}

		private static string NullIfWhiteSpace(
			string value )
		{
			// A non-blank value is also trimmed, so padding never reaches the database.
			return string.IsNullOrWhiteSpace( value )
				? null
				: value.Trim();
		}

		private static string Truncate(
			string value,
			int maxLength )
		{
			if( value == null )
			{
				return null;
			}

			// For example, a 300-character email with a limit of 256 keeps its first 256
			// characters.
			return value.Length <= maxLength
				? value
				: value.Substring( 0, maxLength );
		}
	}
}
