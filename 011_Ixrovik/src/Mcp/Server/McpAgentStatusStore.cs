/*
 * Runs two read-only SQL queries for agent status polling: the newest assistant message of one
 * agent, and the ids of a user's agents that are still open and mention a given grant id in their
 * context. Each call opens its own connection from the stored connection string and disposes it
 * when it returns. The methods are virtual, so they can be overridden.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Mcp.Server
{
	/// <summary>
	/// Narrow Agents-table queries for the status polling adapter: latest assistant message per agent
	/// and the agents of a user that are still open under a given MCP grant context.
	/// </summary>
	public class McpAgentStatusStore
	{
		private readonly string _connectionString;

		public McpAgentStatusStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		public virtual async Task<string> GetLastAssistantMessageAsync(Guid agentId)
		{
			using SqlConnection connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using SqlCommand command = new SqlCommand(@"SELECT TOP 1 Content FROM [dbo].[Ixrovik.Agents.Messages]
				WHERE AgentId = @AgentId AND Role = 'assistant' AND Content IS NOT NULL
				ORDER BY MessageIndex DESC", connection);
			command.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = agentId;
			// Ordering by MessageIndex descending with TOP 1 picks the latest assistant reply, and
			// when no row exists the scalar is null, so the method returns null.
			return await command.ExecuteScalarAsync() as string;
		}

		/// <summary>
		/// Returns an empty list when nothing matches. Agents whose Status is closed, completed or
		/// error are excluded.
		/// </summary>
		public virtual async Task<List<Guid>> GetOpenAgentsOfGrantAsync(string userName, Guid grantId)
		{
			List<Guid> result = new List<Guid>();
			using SqlConnection connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			using SqlCommand command = new SqlCommand(@"SELECT Id FROM [dbo].[Ixrovik.Agents]
				WHERE UserId = @User AND Status NOT IN ('closed', 'completed', 'error')
				  AND AgentContext LIKE @Pattern", connection);
			command.Parameters.Add("@User", SqlDbType.NVarChar, 255).Value = userName;
			// The grant id in "D" format, which is 36 characters with hyphens, is matched as a
			// substring anywhere in AgentContext rather than parsed from it.
			command.Parameters.Add("@Pattern", SqlDbType.NVarChar, 200).Value = "%" + grantId.ToString("D") + "%";
			using SqlDataReader reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				result.Add(reader.GetGuid(0));
			}
			return result;
		}
	}
}
