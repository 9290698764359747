/*
 * Stores OAuth authorization-server state in SQL Server tables for clients, pending authorization
 * requests, grants, authorization codes, tokens and approval nonces. The usual path is: a request
 * is inserted and later consumed, CreateGrantWithCodeAsync replaces the user's earlier grants for
 * the client and stores a code, RedeemCodeAsync consumes that code once, InsertTokensAsync stores
 * the issued pair, and RotateRefreshTokenAsync chains each refresh token to its successor. Grant
 * revocation always goes through RevokeGrantCoreAsync, which also revokes the grant's tokens.
 * Presenting a consumed code or a revoked refresh token revokes the whole grant. Each public
 * method opens its own connection through OpenAsync, except the overloads that take a caller's
 * connection, and multi-step writes share one ReadCommitted transaction. User names on grants and
 * requests that are read back are refilled from the account directory, and CleanupAsync purges
 * expired rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.DependencyInjection;
using Ixrovik.Users;

namespace Ixrovik.Mcp.OAuth
{
	public class OAuthStore
	{
		/// <summary>
		/// OpenAsync builds a new SqlConnection from this string on every call, so the instance
		/// holds no open connection between calls.
		/// </summary>
		private readonly string _connectionString;
		// Injectable; when not given, the directory is resolved through the service locator.
		private readonly IAccountIdDirectory _accounts;
		private const string GrantColumns = "SELECT GrantId, ClientIdHash, ClientId, ClientKind, ClientName, SubjectId, UserName, Scopes, AskBeforeWrites, Resource,\n\t\t\tAgentId, CreatedAt, LastUsedAt, RevokedAt, RevokedReason";

		/// <summary>
		/// The accounts argument is optional. When it is null, the Accounts property resolves a
		/// directory at the time names are looked up.
		/// </summary>
		public OAuthStore(string connectionString, IAccountIdDirectory accounts = null)
		{
			_connectionString = connectionString;
			_accounts = accounts;
		}

		/// <summary>
		/// Without an injected directory, this is evaluated on every access. If the service locator
		/// has no provider, or the provider returns no IContentSubjectResolver, null is passed to
		/// AccountIds.For.
		/// </summary>
		private IAccountIdDirectory Accounts => _accounts ?? AccountIds.For(ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver);

		/// <summary>
		/// Cosmetic display names (v2): grants/requests carry stable position-1 AccountIds, never
		/// usernames; names come from the CURRENT security model at read time. Unresolvable ids
		/// (deleted/foreign tenant) blank rather than fail.
		/// </summary>
		private async Task<T> WithCurrentNamesAsync<T>(T records, Func<T, IEnumerable<(string, Action<string>)>> names)
		{
			if (records == null) return records;
			// The selector's (id, setter) pairs are materialised once, so the selector runs only
			// once and the setters in the final loop see the same ids that were looked up.
			var targets = names(records).ToList();
			// Blank ids are dropped, and ids that differ only by case are collapsed before the
			// lookup. For example, ["u1", "U1", " "] queries only "u1". An empty list skips the
			// directory call entirely and uses an empty dictionary.
			var ids = targets.Select(target => target.Item1).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
			var found = ids.Count == 0 ? new Dictionary<string, AccountRecord>() : await Accounts.FindAccountsAsync(ids, CancellationToken.None);
			// Every setter runs. An id found in the directory gets that account's UserName, while
			// a null id or a missing id gets null. Whatever user name the record held before is
			// therefore always replaced.
			foreach (var target in targets) target.Item2(target.Item1 != null && found.TryGetValue(target.Item1, out var account) ? account.UserName : null);
			return records;
		}

		/// <summary>
		/// Reads one client by its 32-byte hash and returns null when no row exists. The nullable
		/// columns are read with "as" so that a DBNull becomes null.
		/// </summary>
		public async Task<OAuthClientRecord> GetClientAsync(byte[] clientIdHash)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"SELECT ClientIdHash, ClientId, Kind, ClientName, RedirectUrisJson, MetadataJson, CreatedAt, LastSeenAt, MetadataFetchedAt\n" +
				"\t\t\t\tFROM [dbo].[Ixrovik.OAuthClient] WHERE ClientIdHash = @Hash", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = clientIdHash;
			using var reader = await command.ExecuteReaderAsync();
			if (!await reader.ReadAsync()) return null;
			return new OAuthClientRecord
			{
				ClientIdHash = (byte[])reader["ClientIdHash"],
				ClientId = (string)reader["ClientId"],
				Kind = (string)reader["Kind"],
				ClientName = (string)reader["ClientName"],
				RedirectUrisJson = (string)reader["RedirectUrisJson"],
				MetadataJson = reader["MetadataJson"] as string,
				CreatedAt = (DateTime)reader["CreatedAt"],
				LastSeenAt = reader["LastSeenAt"] as DateTime?,
				MetadataFetchedAt = reader["MetadataFetchedAt"] as DateTime?
			};
		}

		/// <summary>Upserts a CIMD client document (keyed by the URL hash).</summary>
		public async Task UpsertCimdClientAsync(OAuthClientRecord record)
		{
			// HOLDLOCK keeps the key range locked for the MERGE, so two concurrent upserts of the
			// same hash cannot both take the NOT MATCHED branch. An existing row of another Kind
			// matches, but neither branch fires, so that row is left unchanged with no error.
			// ClientId and CreatedAt are written only on insert.
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"\n" +
				"\t\t\t\tMERGE [dbo].[Ixrovik.OAuthClient] WITH (HOLDLOCK) AS target\n" +
				"\t\t\t\tUSING (SELECT @Hash AS ClientIdHash) AS source ON target.ClientIdHash = source.ClientIdHash\n" +
				"\t\t\t\tWHEN MATCHED AND target.Kind = 'CIMD' THEN\n" +
				"\t\t\t\t\tUPDATE SET ClientName = @Name, RedirectUrisJson = @Redirects, MetadataJson = @Metadata, MetadataFetchedAt = @Now, LastSeenAt = @Now\n" +
				"\t\t\t\tWHEN NOT MATCHED THEN\n" +
				"\t\t\t\t\tINSERT (ClientIdHash, ClientId, Kind, ClientName, RedirectUrisJson, MetadataJson, CreatedAt, LastSeenAt, MetadataFetchedAt)\n" +
				"\t\t\t\t\tVALUES (@Hash, @ClientId, 'CIMD', @Name, @Redirects, @Metadata, @Now, @Now, @Now);", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = record.ClientIdHash;
			command.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 2048).Value = record.ClientId;
			command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 200).Value = record.ClientName;
			command.Parameters.Add("@Redirects", System.Data.SqlDbType.NVarChar, -1).Value = record.RedirectUrisJson;
			// A null MetadataJson is sent as DBNull, because a parameter whose Value is null is
			// not sent to the server at all.
			command.Parameters.Add("@Metadata", System.Data.SqlDbType.NVarChar, -1).Value = (object)record.MetadataJson ?? System.DBNull.Value;
			// A single UTC timestamp feeds the created, last-seen and metadata-fetched columns, so
			// they are equal on a fresh insert.
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Inserts a Dynamic client unless the cap is already reached. The count check is in
		/// the INSERT filter so concurrent registrations cannot overshoot.
		/// </summary>
		public async Task<bool> TryInsertDynamicClientAsync(OAuthClientRecord record, int maxDynamicClients)
		{
			// The count and the insert run as one batch. With @Max = 100, a table holding 99
			// Dynamic rows gets the insert and returns true, while one holding 100 returns false
			// and writes nothing.
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"\n" +
				"\t\t\t\tIF (SELECT COUNT(*) FROM [dbo].[Ixrovik.OAuthClient] WHERE Kind = 'Dynamic') < @Max\n" +
				"\t\t\t\tBEGIN\n" +
				"\t\t\t\t\tINSERT INTO [dbo].[Ixrovik.OAuthClient] (ClientIdHash, ClientId, Kind, ClientName, RedirectUrisJson, MetadataJson, CreatedAt, LastSeenAt)\n" +
				"\t\t\t\t\tVALUES (@Hash, @ClientId, 'Dynamic', @Name, @Redirects, @Metadata, @Now, @Now);\n" +
				"\t\t\t\t\tSELECT 1;\n" +
				"\t\t\t\tEND\n" +
				"\t\t\t\tELSE SELECT 0;", connection);
			command.Parameters.Add("@Max", System.Data.SqlDbType.Int).Value = maxDynamicClients;
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = record.ClientIdHash;
			command.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 2048).Value = record.ClientId;
			command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 200).Value = record.ClientName;
			command.Parameters.Add("@Redirects", System.Data.SqlDbType.NVarChar, -1).Value = record.RedirectUrisJson;
			command.Parameters.Add("@Metadata", System.Data.SqlDbType.NVarChar, -1).Value = (object)record.MetadataJson ?? System.DBNull.Value;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;
			// ExecuteScalar reads the first column of the first result set: 1 after the insert, 0
			// when the cap was reached.
			return System.Convert.ToInt32(await command.ExecuteScalarAsync()) == 1;
		}

		/// <summary>
		/// Returns every client, newest first. MetadataJson and MetadataFetchedAt are not selected,
		/// so they keep their defaults on the returned records.
		/// </summary>
		public async Task<List<OAuthClientRecord>> ListClientsAsync()
		{
			var result = new List<OAuthClientRecord>();
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"SELECT ClientIdHash, ClientId, Kind, ClientName, RedirectUrisJson, CreatedAt, LastSeenAt\n" +
				"\t\t\t\tFROM [dbo].[Ixrovik.OAuthClient] ORDER BY CreatedAt DESC", connection);
			using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(new OAuthClientRecord
				{
					ClientIdHash = (byte[])reader["ClientIdHash"],
					ClientId = (string)reader["ClientId"],
					Kind = (string)reader["Kind"],
					ClientName = (string)reader["ClientName"],
					RedirectUrisJson = (string)reader["RedirectUrisJson"],
					CreatedAt = (DateTime)reader["CreatedAt"],
					LastSeenAt = reader["LastSeenAt"] as DateTime?
				});
			}
			return result;
		}

		/// <summary>Deletes a client and revokes all of its grants (ops/admin path).</summary>
		public async Task DeleteClientAsync(byte[] clientIdHash, string reason)
		{
			// Grants, and with them their tokens, are revoked before the client row is deleted,
			// each on its own connection. A failure in the revocation step therefore leaves the
			// client row in place.
			await RevokeGrantsForClientAsync(clientIdHash, reason);
			using var connection = await OpenAsync();
			using var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.OAuthClient] WHERE ClientIdHash = @Hash", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = clientIdHash;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Counts only requests that are unexpired and unconsumed. A request whose ExpiresAt equals
		/// nowUtc is already excluded by the strict comparison.
		/// </summary>
		public async Task<int> CountPendingRequestsAsync(string subjectId, DateTime nowUtc)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"SELECT COUNT(*) FROM [dbo].[Ixrovik.OAuthRequest]\n" +
				"\t\t\t\tWHERE SubjectId = @Subject AND ExpiresAt > @Now AND ConsumedAt IS NULL", connection);
			command.Parameters.Add("@Subject", System.Data.SqlDbType.NVarChar, 256).Value = (object)subjectId ?? System.DBNull.Value;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			return System.Convert.ToInt32(await command.ExecuteScalarAsync());
		}

		/// <summary>
		/// Writes a pending request as given. Its consumption and expiry are later checked by
		/// TryConsumeRequestAsync.
		/// </summary>
		public async Task InsertRequestAsync(OAuthRequestRecord record)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"INSERT INTO [dbo].[Ixrovik.OAuthRequest]\n" +
				"\t\t\t\t(RequestId, ClientIdHash, ClientKind, SubjectId, UserName, Scopes, RedirectUri, CodeChallenge, State, Resource, CreatedAt, ExpiresAt)\n" +
				"\t\t\t\tVALUES (@Id, @Client, @Kind, @Subject, @User, @Scopes, @Redirect, @Challenge, @State, @Resource, @Created, @Expires)", connection);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = record.RequestId;
			command.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = record.ClientIdHash;
			command.Parameters.Add("@Kind", System.Data.SqlDbType.VarChar, 16).Value = record.ClientKind;
			command.Parameters.Add("@Subject", System.Data.SqlDbType.NVarChar, 256).Value = (object)record.SubjectId ?? System.DBNull.Value;
			command.Parameters.Add("@User", System.Data.SqlDbType.NVarChar, 256).Value = record.UserName;
			// A null Scopes value is stored as an empty string rather than NULL.
			command.Parameters.Add("@Scopes", System.Data.SqlDbType.VarChar, 200).Value = record.Scopes ?? string.Empty;
			command.Parameters.Add("@Redirect", System.Data.SqlDbType.NVarChar, 2048).Value = record.RedirectUri;
			command.Parameters.Add("@Challenge", System.Data.SqlDbType.VarChar, 128).Value = record.CodeChallenge;
			command.Parameters.Add("@State", System.Data.SqlDbType.NVarChar, 1024).Value = (object)record.State ?? System.DBNull.Value;
			command.Parameters.Add("@Resource", System.Data.SqlDbType.NVarChar, 2048).Value = record.Resource;
			command.Parameters.Add("@Created", System.Data.SqlDbType.DateTime2).Value = record.CreatedAt;
			command.Parameters.Add("@Expires", System.Data.SqlDbType.DateTime2).Value = record.ExpiresAt;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Returns null when the id is unknown. The UserName column is not read: it is filled
		/// afterwards from SubjectId by WithCurrentNamesAsync.
		/// </summary>
		public async Task<OAuthRequestRecord> GetRequestAsync(Guid requestId)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"SELECT RequestId, ClientIdHash, ClientKind, SubjectId, UserName, Scopes, RedirectUri, CodeChallenge, State, Resource, CreatedAt, ExpiresAt, ConsumedAt\n" +
				"\t\t\t\tFROM [dbo].[Ixrovik.OAuthRequest] WHERE RequestId = @Id", connection);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = requestId;
			OAuthRequestRecord record;
			// The reader is scoped so that it is disposed before the name lookup runs, freeing the
			// connection.
			using (var reader = await command.ExecuteReaderAsync())
			{
				if (!await reader.ReadAsync()) return null;
				record = new OAuthRequestRecord
				{
					RequestId = (Guid)reader["RequestId"],
					ClientIdHash = (byte[])reader["ClientIdHash"],
					ClientKind = (string)reader["ClientKind"],
					SubjectId = reader["SubjectId"] as string,
					Scopes = (string)reader["Scopes"],
					RedirectUri = (string)reader["RedirectUri"],
					CodeChallenge = (string)reader["CodeChallenge"],
					State = reader["State"] as string,
					Resource = (string)reader["Resource"],
					CreatedAt = (DateTime)reader["CreatedAt"],
					ExpiresAt = (DateTime)reader["ExpiresAt"],
					ConsumedAt = reader["ConsumedAt"] as DateTime?
				};
			}
			// There is a single (id, setter) pair, so at most one directory lookup happens. A null
			// SubjectId skips the lookup and leaves UserName null.
			return await WithCurrentNamesAsync(record, value => new[] { (value.SubjectId, (Action<string>)(name => value.UserName = name)) });
		}

		/// <summary>Atomically consumes a pending request; false if already consumed/expired.</summary>
		public async Task<bool> TryConsumeRequestAsync(Guid requestId, DateTime nowUtc)
		{
			// Succeeds once per request. A second call, an expired request or an unknown id
			// updates zero rows and returns false.
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"UPDATE [dbo].[Ixrovik.OAuthRequest] SET ConsumedAt = @Now\n" +
				"\t\t\t\tWHERE RequestId = @Id AND ConsumedAt IS NULL AND ExpiresAt > @Now", connection);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = requestId;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			// Returns true only when exactly one row changed.
			return await command.ExecuteNonQueryAsync() == 1;
		}

		/// <summary>
		/// Approval outcome in one transaction: revokes the subject's existing grants for
		/// this client (which cascades and expires every prior token pair — there is at
		/// most one live pair per (user, client)), then creates the new grant and code.
		/// </summary>
		public async Task<List<Guid>> CreateGrantWithCodeAsync(OAuthGrantRecord grant, OAuthCodeRecord code)
		{
			// Collects the ids of the grants being replaced, so the caller can react to them. The
			// list is empty on a first authorization.
			var replaced = new List<Guid>();
			using var connection = await OpenAsync();
			// Every command below is bound to this transaction. If any of them throws, Commit is
			// never reached and disposing the transaction rolls back, so no grant exists without
			// its code and no old grant is left revoked on its own.
			using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				// UPDLOCK holds update locks on the matched grant rows until commit, so a second
				// approval for the same subject and client that selects the same rows waits here.
				using (var select = new SqlCommand(
					"SELECT GrantId FROM [dbo].[Ixrovik.OAuthGrant] WITH (UPDLOCK)\n" +
					"\t\t\t\t\tWHERE SubjectId = @Subject AND RevokedAt IS NULL AND ClientIdHash = @Client", connection, transaction))
				{
					select.Parameters.Add("@Subject", System.Data.SqlDbType.NVarChar, 256).Value = (object)grant.SubjectId ?? System.DBNull.Value;
					select.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = grant.ClientIdHash;
					using var reader = await select.ExecuteReaderAsync();
					while (await reader.ReadAsync()) replaced.Add((Guid)reader["GrantId"]);
				}
				foreach (var oldGrant in replaced)
				{
					// Each replaced grant is revoked together with all of its tokens, using the
					// same reason and the current UTC time.
					await RevokeGrantCoreAsync(connection, transaction, oldGrant, "Replaced by a new authorization", DateTime.UtcNow);
				}
				using (var insertGrant = new SqlCommand(
					"INSERT INTO [dbo].[Ixrovik.OAuthGrant]\n" +
					"\t\t\t\t\t(GrantId, ClientIdHash, ClientId, ClientKind, ClientName, SubjectId, UserName, Scopes, AskBeforeWrites, Resource, CreatedAt)\n" +
					"\t\t\t\t\tVALUES (@Id, @Client, @ClientId, @Kind, @Name, @Subject, @User, @Scopes, @Ask, @Resource, @Created)", connection, transaction))
				{
					insertGrant.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grant.GrantId;
					insertGrant.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = grant.ClientIdHash;
					insertGrant.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 2048).Value = grant.ClientId;
					insertGrant.Parameters.Add("@Kind", System.Data.SqlDbType.VarChar, 16).Value = grant.ClientKind;
					// The client name is cut to 200 characters to fit the parameter size, for
					// example a 250-character name keeps its first 200.
					insertGrant.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 200).Value = Truncate(grant.ClientName, 200);
					insertGrant.Parameters.Add("@Subject", System.Data.SqlDbType.NVarChar, 256).Value = (object)grant.SubjectId ?? System.DBNull.Value;
					insertGrant.Parameters.Add("@User", System.Data.SqlDbType.NVarChar, 256).Value = grant.UserName;
					insertGrant.Parameters.Add("@Scopes", System.Data.SqlDbType.VarChar, 200).Value = grant.Scopes;
					insertGrant.Parameters.Add("@Ask", System.Data.SqlDbType.Bit).Value = grant.AskBeforeWrites;
					insertGrant.Parameters.Add("@Resource", System.Data.SqlDbType.NVarChar, 2048).Value = grant.Resource;
					insertGrant.Parameters.Add("@Created", System.Data.SqlDbType.DateTime2).Value = grant.CreatedAt;
					await insertGrant.ExecuteNonQueryAsync();
				}
				using (var insertCode = new SqlCommand(
					"INSERT INTO [dbo].[Ixrovik.OAuthCode]\n" +
					"\t\t\t\t\t(CodeHash, GrantId, ClientIdHash, RedirectUri, CodeChallenge, ExpiresAt)\n" +
					"\t\t\t\t\tVALUES (@Hash, @Grant, @Client, @Redirect, @Challenge, @Expires)", connection, transaction))
				{
					insertCode.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = code.CodeHash;
					insertCode.Parameters.Add("@Grant", System.Data.SqlDbType.UniqueIdentifier).Value = code.GrantId;
					insertCode.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = code.ClientIdHash;
					insertCode.Parameters.Add("@Redirect", System.Data.SqlDbType.NVarChar, 2048).Value = code.RedirectUri;
					insertCode.Parameters.Add("@Challenge", System.Data.SqlDbType.VarChar, 128).Value = code.CodeChallenge;
					insertCode.Parameters.Add("@Expires", System.Data.SqlDbType.DateTime2).Value = code.ExpiresAt;
					await insertCode.ExecuteNonQueryAsync();
				}
				// The grant and the code become visible together only at this point.
				transaction.Commit();
			}
			return replaced;
		}

		public async Task<OAuthGrantRecord> GetGrantAsync(Guid grantId)
		{
			using var connection = await OpenAsync();
			// Runs the connection-taking overload with no transaction and disposes the connection
			// afterwards.
			return await GetGrantAsync(connection, null, grantId);
		}

		/// <summary>
		/// Lets a caller read a grant on its own connection and, optionally, inside its own
		/// transaction. A null transaction runs the command standalone. Returns null when the id is
		/// unknown.
		/// </summary>
		public async Task<OAuthGrantRecord> GetGrantAsync(SqlConnection connection, SqlTransaction transaction, Guid grantId)
		{
			using var command = new SqlCommand(
				"SELECT GrantId, ClientIdHash, ClientId, ClientKind, ClientName, SubjectId, UserName, Scopes, AskBeforeWrites, Resource,\n\t\t\t" +
				"AgentId, CreatedAt, LastUsedAt, RevokedAt, RevokedReason FROM [dbo].[Ixrovik.OAuthGrant] WHERE GrantId = @Id", connection, transaction);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
			OAuthGrantRecord record;
			using (var reader = await command.ExecuteReaderAsync())
			{
				// ReadGrant is called only when a row exists. The reader is disposed before the
				// name lookup.
				record = await reader.ReadAsync() ? ReadGrant(reader) : null;
			}
			return await WithCurrentNamesAsync(record, value => new[] { (value.SubjectId, (Action<string>)(name => value.UserName = name)) });
		}

		public async Task<List<OAuthGrantRecord>> ListGrantsAsync(string subjectId, bool includeRevoked)
		{
			// Filters are appended as fixed fragments, and only the subject is passed as a
			// parameter. "WHERE 1 = 1" lets each optional filter start with AND. For example, a
			// subject with includeRevoked false yields "WHERE 1 = 1 AND SubjectId = @Subject AND
			// RevokedAt IS NULL ORDER BY CreatedAt DESC". A null subject lists grants of all
			// subjects.
			var sql = "SELECT GrantId, ClientIdHash, ClientId, ClientKind, ClientName, SubjectId, UserName, Scopes, AskBeforeWrites, Resource,\n\t\t\t" +
				"AgentId, CreatedAt, LastUsedAt, RevokedAt, RevokedReason FROM [dbo].[Ixrovik.OAuthGrant] WHERE 1 = 1" +
				(subjectId != null ? " AND SubjectId = @Subject" : string.Empty) +
				(includeRevoked ? string.Empty : " AND RevokedAt IS NULL") +
				" ORDER BY CreatedAt DESC";
			var result = new List<OAuthGrantRecord>();
			using (var connection = await OpenAsync())
			using (var command = new SqlCommand(sql, connection))
			{
				// The parameter is added only when the matching fragment was appended, so the SQL
				// text and the parameters stay in step.
				if (subjectId != null) command.Parameters.Add("@Subject", System.Data.SqlDbType.NVarChar, 256).Value = subjectId;
				using var reader = await command.ExecuteReaderAsync();
				while (await reader.ReadAsync()) result.Add(ReadGrant(reader));
			}
			// All grants in the list share a single directory lookup of their distinct subject
			// ids.
			return await WithCurrentNamesAsync(result, grants => grants.Select(g => (g.SubjectId, (Action<string>)(name => g.UserName = name))));
		}

		/// <summary>
		/// Sets the agent without checking whether the grant is revoked. An unknown grant id
		/// updates nothing and raises no error.
		/// </summary>
		public async Task SetGrantAgentAsync(Guid grantId, Guid agentId)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand("UPDATE [dbo].[Ixrovik.OAuthGrant] SET AgentId = @Agent WHERE GrantId = @Id", connection);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
			command.Parameters.Add("@Agent", System.Data.SqlDbType.UniqueIdentifier).Value = agentId;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Updates LastUsedAt unconditionally, including on revoked grants.
		/// </summary>
		public async Task TouchGrantAsync(Guid grantId, DateTime nowUtc)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand("UPDATE [dbo].[Ixrovik.OAuthGrant] SET LastUsedAt = @Now WHERE GrantId = @Id", connection);
			command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>Revokes a grant and every token issued under it.</summary>
		public async Task<bool> RevokeGrantAsync(Guid grantId, string reason)
		{
			// The grant and its tokens are revoked in one transaction. Returns false if the grant
			// was unknown or already revoked, though any of its still-live tokens are revoked
			// either way.
			using var connection = await OpenAsync();
			using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
			var result = await RevokeGrantCoreAsync(connection, transaction, grantId, reason, DateTime.UtcNow);
			transaction.Commit();
			return result;
		}

		/// <summary>
		/// Runs without a transaction, so the grant update and the token update each commit
		/// separately. The caller owns the connection and must have it open.
		/// </summary>
		public Task<bool> RevokeGrantAsync(SqlConnection connection, Guid grantId, string reason)
		{
			return RevokeGrantCoreAsync(connection, null, grantId, reason, DateTime.UtcNow);
		}

		/// <summary>Revokes every grant of a client; returns the revoked grant ids.</summary>
		public async Task<List<Guid>> RevokeGrantsForClientAsync(byte[] clientIdHash, string reason)
		{
			// Selects the live grants and then revokes them one by one, with no surrounding
			// transaction. The returned list holds every id that was selected, whether or not its
			// update still changed a row.
			var grantIds = new List<Guid>();
			using var connection = await OpenAsync();
			using (var select = new SqlCommand(
				"SELECT GrantId FROM [dbo].[Ixrovik.OAuthGrant] WHERE ClientIdHash = @Client AND RevokedAt IS NULL", connection))
			{
				select.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = clientIdHash;
				using var reader = await select.ExecuteReaderAsync();
				while (await reader.ReadAsync()) grantIds.Add((Guid)reader["GrantId"]);
			}
			foreach (var grantId in grantIds) await RevokeGrantCoreAsync(connection, null, grantId, reason, DateTime.UtcNow);
			return grantIds;
		}

		private static async Task<bool> RevokeGrantCoreAsync(SqlConnection connection, SqlTransaction transaction, Guid grantId, string reason, DateTime nowUtc)
		{
			// The RevokedAt IS NULL filter keeps the first revocation time and reason. Revoking
			// again leaves the grant row untouched.
			using var grant = new SqlCommand(
				"UPDATE [dbo].[Ixrovik.OAuthGrant] SET RevokedAt = @Now, RevokedReason = @Reason\n" +
				"\t\t\t\tWHERE GrantId = @Id AND RevokedAt IS NULL", connection, transaction);
			grant.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
			grant.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			// A null reason becomes "Revoked", and the text is cut to 200 characters.
			grant.Parameters.Add("@Reason", System.Data.SqlDbType.NVarChar, 200).Value = Truncate(reason ?? "Revoked", 200);
			var changed = await grant.ExecuteNonQueryAsync();
			// Tokens are revoked even when the grant row did not change, so live tokens under an
			// already-revoked grant are still closed off.
			using (var tokens = new SqlCommand(
				"UPDATE [dbo].[Ixrovik.OAuthToken] SET RevokedAt = @Now\n" +
				"\t\t\t\tWHERE GrantId = @Id AND RevokedAt IS NULL", connection, transaction))
			{
				tokens.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
				tokens.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
				await tokens.ExecuteNonQueryAsync();
			}
			// The result reports only whether the grant row itself changed.
			return changed > 0;
		}

		/// <summary>
		/// Atomically redeems an authorization code: one UPDATE statement both checks and
		/// consumes it. Reuse detection is done by looking up the hash in a separate
		/// read-only pass and revoking that grant.
		/// </summary>
		public async Task<OAuthCodeRecord> RedeemCodeAsync(byte[] codeHash, DateTime nowUtc, Action<Guid> onReusedGrantRevoked)
		{
			// The UPDATE consumes the code and returns its row through OUTPUT in a single
			// statement, so two concurrent redemptions cannot both succeed: the second sees UsedAt
			// set and gets no row.
			using var connection = await OpenAsync();
			using (var redeem = new SqlCommand(
				"UPDATE [dbo].[Ixrovik.OAuthCode] SET UsedAt = @Now\n" +
				"\t\t\t\t\tOUTPUT inserted.CodeHash, inserted.GrantId, inserted.ClientIdHash, inserted.RedirectUri, inserted.CodeChallenge, inserted.ExpiresAt\n" +
				"\t\t\t\t\tWHERE CodeHash = @Hash AND UsedAt IS NULL AND ExpiresAt > @Now", connection))
			{
				redeem.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = codeHash;
				redeem.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
				using var reader = await redeem.ExecuteReaderAsync();
				if (await reader.ReadAsync())
				{
					// UsedAt is set to the same nowUtc that was written to the row.
					return new OAuthCodeRecord
					{
						CodeHash = (byte[])reader["CodeHash"],
						GrantId = (Guid)reader["GrantId"],
						ClientIdHash = (byte[])reader["ClientIdHash"],
						RedirectUri = (string)reader["RedirectUri"],
						CodeChallenge = (string)reader["CodeChallenge"],
						ExpiresAt = (DateTime)reader["ExpiresAt"],
						UsedAt = nowUtc
					};
				}
			}
			// Exchange failed: reuse of a used code is an attacker signal — revoke the grant.
			Guid? reusedGrant = null;
			// Separates the failure cases. An unknown hash or an expired but unused code has
			// UsedAt still NULL, so the method just returns null. A code that was already
			// consumed, for example redeemed once and then presented again, yields its GrantId.
			using (var lookup = new SqlCommand(
				"SELECT GrantId FROM [dbo].[Ixrovik.OAuthCode] WHERE CodeHash = @Hash AND UsedAt IS NOT NULL", connection))
			{
				lookup.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = codeHash;
				var value = await lookup.ExecuteScalarAsync();
				if (value is Guid guid) reusedGrant = guid;
			}
			if (reusedGrant != null)
			{
				// The grant and every token issued under it are revoked before the callback runs,
				// so the callback observes a revoked grant.
				await RevokeGrantCoreAsync(connection, null, reusedGrant.Value, "Authorization code reused", nowUtc);
				onReusedGrantRevoked?.Invoke(reusedGrant.Value);
			}
			return null;
		}

		/// <summary>
		/// Inserts issued tokens in one transaction so a pair is stored
		/// atomically (access+refresh exist together or not at all).
		/// </summary>
		public async Task InsertTokensAsync(params OAuthTokenRecord[] tokens)
		{
			// The tokens are written in array order under one transaction. An empty array commits
			// an empty transaction.
			using var connection = await OpenAsync();
			using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
			foreach (var token in tokens) await InsertTokenAsync(connection, transaction, token);
			transaction.Commit();
		}

		/// <summary>
		/// Returns null for an unknown hash. SuccessorTokenHash, RevokedAt and LastUsedAt are null
		/// where the columns are NULL.
		/// </summary>
		public async Task<OAuthTokenRecord> GetTokenAsync(byte[] tokenHash)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"SELECT TokenHash, GrantId, Kind, ClientIdHash, SuccessorTokenHash, IssuedAt, ExpiresAt, RevokedAt, LastUsedAt\n" +
				"\t\t\t\tFROM [dbo].[Ixrovik.OAuthToken] WHERE TokenHash = @Hash", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = tokenHash;
			using var reader = await command.ExecuteReaderAsync();
			if (!await reader.ReadAsync()) return null;
			return new OAuthTokenRecord
			{
				TokenHash = (byte[])reader["TokenHash"],
				GrantId = (Guid)reader["GrantId"],
				Kind = (string)reader["Kind"],
				ClientIdHash = (byte[])reader["ClientIdHash"],
				SuccessorTokenHash = reader["SuccessorTokenHash"] as byte[],
				IssuedAt = (DateTime)reader["IssuedAt"],
				ExpiresAt = (DateTime)reader["ExpiresAt"],
				RevokedAt = reader["RevokedAt"] as DateTime?,
				LastUsedAt = reader["LastUsedAt"] as DateTime?
			};
		}

		/// <summary>
		/// Rotates: atomically revoke the presented refresh token (recording its
		/// successor) and insert the new pair, all in one transaction. If the presented
		/// token is already revoked it is the reuse suspicion case: the whole grant is
		/// revoked and no new tokens are issued.
		/// </summary>
		public async Task<RefreshRotationOutcome> RotateRefreshTokenAsync(byte[] presentedHash, byte[] clientIdHash, OAuthTokenRecord newAccess, OAuthTokenRecord newRefresh, DateTime nowUtc)
		{
			using var connection = await OpenAsync();
			using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				int revoked;
				// The presented token is revoked only if it is a live, unexpired refresh token
				// belonging to the given client and to the grant of newRefresh. Any mismatch
				// updates zero rows.
				using (var update = new SqlCommand(
					"UPDATE [dbo].[Ixrovik.OAuthToken]\n" +
					"\t\t\t\t\t\tSET RevokedAt = @Now, SuccessorTokenHash = @Successor\n" +
					"\t\t\t\t\t\tWHERE TokenHash = @Hash AND Kind = 'refresh' AND RevokedAt IS NULL AND ExpiresAt > @Now\n" +
					"\t\t\t\t\t\t  AND ClientIdHash = @Client AND GrantId = @Grant", connection, transaction))
				{
					update.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = presentedHash;
					update.Parameters.Add("@Successor", System.Data.SqlDbType.Binary, 32).Value = newRefresh.TokenHash;
					update.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = clientIdHash;
					update.Parameters.Add("@Grant", System.Data.SqlDbType.UniqueIdentifier).Value = newRefresh.GrantId;
					update.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
					revoked = await update.ExecuteNonQueryAsync();
				}
				// Only when exactly one row was revoked are the new access and refresh tokens
				// inserted. Commit makes the revocation and the new pair visible together.
				if (revoked == 1)
				{
					await InsertTokenAsync(connection, transaction, newAccess);
					await InsertTokenAsync(connection, transaction, newRefresh);
					transaction.Commit();
					return RefreshRotationOutcome.Rotated;
				}
				// The rollback undoes nothing here, since no row changed, and ends the transaction
				// so the follow-up lookup runs outside it on the same connection.
				transaction.Rollback();
			}
			// Not rotated: is it a reused revoked refresh token?
			using (var lookup = new SqlCommand(
				"SELECT GrantId FROM [dbo].[Ixrovik.OAuthToken]\n" +
				"\t\t\t\t\tWHERE TokenHash = @Hash AND Kind = 'refresh' AND RevokedAt IS NOT NULL", connection))
			{
				// This lookup matches on hash and kind only. A refresh token that was revoked for
				// any earlier reason, including by revocation of its grant, counts as reused.
				lookup.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = presentedHash;
				var value = await lookup.ExecuteScalarAsync();
				if (value is Guid reusedGrant)
				{
					// For example, a refresh token already rotated once and presented again
					// revokes its grant and every token under it, including the successor pair.
					await RevokeGrantCoreAsync(connection, null, reusedGrant, "Refresh token reused", nowUtc);
					return RefreshRotationOutcome.Reused;
				}
			}
			// An unknown, expired-but-unrevoked or mismatched token lands here and changes
			// nothing.
			return RefreshRotationOutcome.Invalid;
		}

		/// <summary>
		/// Revokes a single token. The RevokedAt IS NULL filter keeps the first revocation time,
		/// and an unknown hash is a silent no-op.
		/// </summary>
		public async Task RevokeTokenAsync(byte[] tokenHash)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"UPDATE [dbo].[Ixrovik.OAuthToken] SET RevokedAt = @Now WHERE TokenHash = @Hash AND RevokedAt IS NULL", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = tokenHash;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Updates LastUsedAt unconditionally, without checking revocation or expiry.
		/// </summary>
		public async Task TouchTokenAsync(byte[] tokenHash, DateTime nowUtc)
		{
			using var connection = await OpenAsync();
			using var command = new SqlCommand("UPDATE [dbo].[Ixrovik.OAuthToken] SET LastUsedAt = @Now WHERE TokenHash = @Hash", connection);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = tokenHash;
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Shared by InsertTokensAsync and RotateRefreshTokenAsync, so every token insert runs
		/// inside the caller's transaction. SuccessorTokenHash, RevokedAt and LastUsedAt are left
		/// NULL.
		/// </summary>
		private static async Task InsertTokenAsync(SqlConnection connection, SqlTransaction transaction, OAuthTokenRecord token)
		{
			using var command = new SqlCommand(
				"INSERT INTO [dbo].[Ixrovik.OAuthToken]\n" +
				"\t\t\t\t(TokenHash, GrantId, Kind, ClientIdHash, IssuedAt, ExpiresAt, UserAgent)\n" +
				"\t\t\t\tVALUES (@Hash, @Grant, @Kind, @Client, @Issued, @Expires, @Agent)", connection, transaction);
			command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = token.TokenHash;
			command.Parameters.Add("@Grant", System.Data.SqlDbType.UniqueIdentifier).Value = token.GrantId;
			command.Parameters.Add("@Kind", System.Data.SqlDbType.VarChar, 8).Value = token.Kind;
			command.Parameters.Add("@Client", System.Data.SqlDbType.Binary, 32).Value = token.ClientIdHash;
			command.Parameters.Add("@Issued", System.Data.SqlDbType.DateTime2).Value = token.IssuedAt;
			command.Parameters.Add("@Expires", System.Data.SqlDbType.DateTime2).Value = token.ExpiresAt;
			// The user agent is cut to 256 characters, and a null one is stored as SQL NULL.
			command.Parameters.Add("@Agent", System.Data.SqlDbType.NVarChar, 256).Value = (object)Truncate(token.UserAgent, 256) ?? System.DBNull.Value;
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// One-time consumption of an approval nonce: the PK rejects a replayed nonce.
		/// Expired rows are swept by the background cleanup.
		/// </summary>
		public async Task<bool> TryConsumeApprovalNonceAsync(byte[] nonceHash, Guid grantId, DateTime expiresUtc)
		{
			// OpenAsync is inside the try, but only the two duplicate-key errors are caught.
			// Connection failures and all other SQL errors propagate to the caller.
			try
			{
				using var connection = await OpenAsync();
				using var command = new SqlCommand(
					"INSERT INTO [dbo].[Ixrovik.McpApprovalNonce] (NonceHash, GrantId, ExpiresAt) VALUES (@Hash, @Grant, @Expires)", connection);
				command.Parameters.Add("@Hash", System.Data.SqlDbType.Binary, 32).Value = nonceHash;
				command.Parameters.Add("@Grant", System.Data.SqlDbType.UniqueIdentifier).Value = grantId;
				command.Parameters.Add("@Expires", System.Data.SqlDbType.DateTime2).Value = expiresUtc;
				await command.ExecuteNonQueryAsync();
				return true;
			}
			catch (SqlException e) when (e.Number == 2627 || e.Number == 2601)
			{
				// SQL Server reports 2627 for a primary-key or unique-constraint violation and
				// 2601 for a duplicate in a unique index. Either one means this nonce hash was
				// already stored.
				return false;
			}
		}

		/// <summary>
		/// Purges expired short-lived rows and idle Dynamic clients (CIMD rows are kept:
		/// they cache the *stable* metadata fetch, not client state).
		/// </summary>
		public async Task<int> CleanupAsync(DateTime nowUtc, TimeSpan dynamicClientIdleWindow)
		{
			// All five deletes run as one batch. Rows whose ExpiresAt equals nowUtc survive
			// because the comparison is strict. Dynamic clients that still have any unrevoked
			// grant are kept however long they have been idle.
			using var connection = await OpenAsync();
			using var command = new SqlCommand(
				"\n" +
				"\t\t\t\tDELETE FROM [dbo].[Ixrovik.OAuthRequest] WHERE ExpiresAt < @Now;\n" +
				"\t\t\t\tDELETE FROM [dbo].[Ixrovik.OAuthCode] WHERE ExpiresAt < @Now;\n" +
				"\t\t\t\tDELETE FROM [dbo].[Ixrovik.OAuthToken] WHERE ExpiresAt < @Now;\n" +
				"\t\t\t\tDELETE FROM [dbo].[Ixrovik.McpApprovalNonce] WHERE ExpiresAt < @Now;\n" +
				"\t\t\t\tDELETE c FROM [dbo].[Ixrovik.OAuthClient] c\n" +
				"\t\t\t\tWHERE c.Kind = 'Dynamic' AND ISNULL(c.LastSeenAt, c.CreatedAt) < @IdleBefore\n" +
				"\t\t\t\t  AND NOT EXISTS (SELECT 1 FROM [dbo].[Ixrovik.OAuthGrant] g WHERE g.ClientIdHash = c.ClientIdHash AND g.RevokedAt IS NULL);", connection);
			command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = nowUtc;
			// For example, with nowUtc at noon and a 30-day window, a Dynamic client last seen
			// (or, if never seen, created) more than 30 days before that noon is eligible.
			command.Parameters.Add("@IdleBefore", System.Data.SqlDbType.DateTime2).Value = nowUtc.Subtract(dynamicClientIdleWindow);
			// For a batch, ExecuteNonQuery returns the sum of rows affected across all statements,
			// so this is the total number of deleted rows.
			return await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Returns an opened connection that the caller owns and must dispose. It is public so
		/// callers can pass it to the overloads that take a connection.
		/// </summary>
		public async Task<SqlConnection> OpenAsync()
		{
			var connection = new SqlConnection(_connectionString);
			try
			{
				await connection.OpenAsync();
				return connection;
			}
			catch
			{
				// On a failed open the new connection is disposed before rethrowing, so nothing
				// leaks when the caller never receives it.
				connection.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Expects every column of the grant SELECT except UserName, which is left for
		/// WithCurrentNamesAsync to fill. AgentId, LastUsedAt, RevokedAt and RevokedReason map
		/// DBNull to null.
		/// </summary>
		private static OAuthGrantRecord ReadGrant(SqlDataReader reader)
		{
			return new OAuthGrantRecord
			{
				GrantId = (Guid)reader["GrantId"],
				ClientIdHash = (byte[])reader["ClientIdHash"],
				ClientId = (string)reader["ClientId"],
				ClientKind = (string)reader["ClientKind"],
				ClientName = (string)reader["ClientName"],
				SubjectId = reader["SubjectId"] as string,
				Scopes = (string)reader["Scopes"],
				AskBeforeWrites = (bool)reader["AskBeforeWrites"],
				Resource = (string)reader["Resource"],
				AgentId = reader["AgentId"] as Guid?,
				CreatedAt = (DateTime)reader["CreatedAt"],
				LastUsedAt = reader["LastUsedAt"] as DateTime?,
				RevokedAt = reader["RevokedAt"] as DateTime?,
				RevokedReason = reader["RevokedReason"] as string
			};
		}

		/// <summary>
		/// Returns null for null and cuts longer strings, for example Truncate("abcdef", 3) gives
		/// "abc", while a string of max characters or fewer comes back unchanged.
		/// </summary>
		private static string Truncate(string value, int max) => value == null ? null : (value.Length <= max ? value : value.Substring(0, max));
	}
}
