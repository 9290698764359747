using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// A session scoped exclusive applock held with a connection that stays open, for as long as the
	/// holder does work that must not interleave with another holder. A session lock survives commits
	/// made while it is held, which a transaction scoped lock would not.
	/// </summary>
	public sealed class McpGrantLock : IDisposable
	{
		private readonly SqlConnection _connection;
		private readonly string _resource;
		private bool _released;

		private McpGrantLock(SqlConnection connection, string resource)
		{
			_connection = connection;
			_resource = resource;
		}

		/// <summary>The open connection the lock lives on.</summary>
		public SqlConnection Connection
		{
			get { return _connection; }
		}

		public static string ResourceName(Guid grantId)
		{
			// The N format gives 32 hex digits, keeping the name well under the 255 character
			// parameter limit.
			return "ixrovik.mcp.grant." + grantId.ToString("N");
		}

		/// <summary>Null when the lock is not available within the deadline.</summary>
		public static async Task<McpGrantLock> TryAcquireAsync(OAuthStore store, Guid grantId, TimeSpan timeout)
		{
			SqlConnection connection = await store.OpenAsync();
			string resource = ResourceName(grantId);
			try
			{
				// The command timeout exceeds the lock wait by 15 seconds so the server reports a
				// timeout before the client cancels.
				using (var command = new SqlCommand("sp_getapplock", connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = (int)Math.Ceiling(timeout.TotalSeconds) + 15 })
				{
					command.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = resource;
					command.Parameters.Add("@LockMode", SqlDbType.VarChar, 32).Value = "Exclusive";
					command.Parameters.Add("@LockOwner", SqlDbType.VarChar, 32).Value = "Session";
					// A timeout longer than int.MaxValue milliseconds overflows this cast.
					command.Parameters.Add("@LockTimeout", SqlDbType.Int).Value = (int)timeout.TotalMilliseconds;
					SqlParameter returnValue = command.Parameters.Add("@ReturnValue", SqlDbType.Int);
					returnValue.Direction = ParameterDirection.ReturnValue;
					await command.ExecuteNonQueryAsync();
					// sp_getapplock returns 0 or 1 on success and a negative code on timeout,
					// cancel or deadlock.
					if ((int)returnValue.Value < 0)
					{
						connection.Dispose(); // Nothing acquired, nothing to hold.
						return null;
					}
				}
				// On success the connection is owned by the lock and closed only by Dispose.
				return new McpGrantLock(connection, resource);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		/// <summary>Releases the applock and closes the connection.</summary>
		public void Dispose()
		{
			// Dispose may be called more than once; only the first releases.
			if (_released) return;
			_released = true;
			try
			{
				using (var command = new SqlCommand("sp_releaseapplock", _connection) { CommandType = CommandType.StoredProcedure })
				{
					command.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = _resource;
					command.Parameters.Add("@LockOwner", SqlDbType.VarChar, 32).Value = "Session";
					command.ExecuteNonQuery();
				}
			}
			catch (SqlException)
			{
				// Swallowing: a failed release must never replace a good result or mask the real exception.
				// The session lock ends with the connection anyway.
			}
			finally
			{
				// Closing the connection also ends the session and any lock still on it.
				_connection.Dispose();
			}
		}
	}
}
