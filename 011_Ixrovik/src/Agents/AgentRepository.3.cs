/*
 * Reads agent rows from SQL Server for the agent repository, and claims agents for a host
 * instance. Each method opens its own connection from _connectionString, runs one parameterized
 * command and maps rows into names, snapshots, Agent objects or AgentSummary objects. The listing
 * methods build SQL text by appending filter clauses, then add the matching parameters under the
 * same conditions, so the two must change together. Instance assignment records a first owner only
 * once. The execution lease keeps a session-owned SQL Server application lock alive on an unpooled
 * connection until the returned object is disposed. Most reads use NOLOCK, so they may see
 * uncommitted changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Agents
{
	/// <summary>
	/// SQL Server implementation of agent repository
	/// </summary>
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Returns a map from agent id to name for the ids that exist in the table. The ids go to
		/// the server as one table-valued parameter and are joined against the agents table, so any
		/// number of ids costs one round trip. Ids with no row are absent from the result. A NULL
		/// name maps to null.
		/// </summary>
		public async Task<Dictionary<Guid,string>> GetAgentNamesAsync(IEnumerable<Guid> agentIds)
		{
			var ids=SqlGuidList.Normalize(agentIds);
			var names=new Dictionary<Guid,string>();
			// An empty id set returns the empty dictionary without opening a connection.
			if(ids.Count==0)
				return names;

			using(var conn=new SqlConnection(_connectionString))
			using(var cmd=new SqlCommand(@"
				SELECT a.[Id], a.[Name]
				FROM [Ixrovik.Agents] a WITH (NOLOCK)
				INNER JOIN @AgentIds ids ON ids.[Value] = a.[Id];", conn))
			{
				// The DataTable built by SqlGuidList.ToTable must match the server's
				// [dbo].[Ixrovik.GuidList] table type, whose column is read here as [Value].
				cmd.Parameters.Add(new SqlParameter("@AgentIds", SqlDbType.Structured){ TypeName="[dbo].[Ixrovik.GuidList]", Value=SqlGuidList.ToTable(ids)});
				await conn.OpenAsync();
				using(var reader=await cmd.ExecuteReaderAsync())
				{
					while(await reader.ReadAsync())
					{
						// Assigning through the indexer means a repeated Id row overwrites the
						// earlier entry instead of throwing, as Dictionary.Add would.
						names[reader.GetGuid(0)]=reader.IsDBNull(1) ? null : reader.GetString(1);
					}
				}
			}

			return names;
		}

		public async Task<string> GetAgentStatusMessageAsync(Guid agentId)
		{
			using(var conn=new SqlConnection(_connectionString))
			using(var cmd=new SqlCommand("SELECT [StatusMessage] FROM [Ixrovik.Agents] WITH (NOLOCK) WHERE [Id] = @Id;", conn))
			{
				cmd.Parameters.AddWithValue("@Id",agentId);
				await conn.OpenAsync();
				object result=await cmd.ExecuteScalarAsync();
				// ExecuteScalar yields null when no row matches and DBNull when the column is
				// NULL, so both an unknown agent and an empty status come back as null.
				return result==null || result==DBNull.Value ? null : Convert.ToString(result);
			}
		}

		/// <summary>
		/// Loads only the ownership and visibility columns needed for access checks. It returns
		/// null when the agent does not exist. Unlike the listing queries, this read has no NOLOCK
		/// hint. Failures are logged with the agent id and rethrown with "throw;", which keeps the
		/// original stack trace.
		/// </summary>
		public async Task<AgentAccessSnapshot> GetAgentAccessSnapshotAsync(Guid agentId)
		{
			try
			{
				using(var conn=new SqlConnection(_connectionString))
				using(var cmd=new SqlCommand(@"
	SELECT [Id], [UserId], [OwnerSubjectId], [VisibilityMode], [ProjectId]
	FROM [Ixrovik.Agents]
	WHERE [Id] = @Id",conn))
				{
					cmd.Parameters.AddWithValue("@Id",agentId);
					await conn.OpenAsync();
					using(var reader=await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow))
					{
						if(!await reader.ReadAsync())
							return null;
						return new AgentAccessSnapshot {
							Id=reader.GetGuid(0),
							UserId=reader.IsDBNull(1) ? null : reader.GetString(1),
							OwnerSubjectId=reader.IsDBNull(2) ? null : reader.GetString(2),
							VisibilityMode=reader.IsDBNull(3) ? (AgentVisibilityMode?)null : ParseEnumOrDefault<AgentVisibilityMode>(reader.GetString(3)),
							ProjectId=reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4)
						};
					}
				}
			}
			catch(Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting access snapshot for agent {agentId}",ex);
				throw;
			}
		}
		/// <summary>
		/// Claims an agent's host instance when it has never been recorded as
		/// owned by another host instance. Once owned, the owner remains authoritative
		/// until ownership is explicitly released or transferred.
		/// </summary>
		public async Task<string> EnsureAgentInstanceAssignmentAsync(Guid agentId,string instanceId)
		{
			// An empty id or a blank instance id returns null without touching the database.
			if(agentId==Guid.Empty || string.IsNullOrWhiteSpace(instanceId))
				return null;

			using(var conn=new SqlConnection(_connectionString))
			{
				await conn.OpenAsync();
				// Runs as one batch. The UPDATE writes only when no instance is recorded, treating
				// a whitespace-only value as unassigned. The SELECT then reads whatever owner is
				// stored, either the caller's id or an earlier owner's. For example, an agent held
				// by "host-A" and claimed by "host-B" returns "host-A", so callers compare the
				// result with their own id.
				using(var cmd=new SqlCommand(@"
UPDATE [dbo].[Ixrovik.Agents]
SET [InstanceId] = @InstanceId,
    [InstanceAssignedUtc] = SYSUTCDATETIME(),
    [UpdatedDate] = SYSUTCDATETIME()
WHERE [Id] = @Id
  AND ([InstanceId] IS NULL OR LTRIM(RTRIM([InstanceId])) = '');

SELECT [InstanceId]
FROM [dbo].[Ixrovik.Agents] WITH (NOLOCK)
WHERE [Id] = @Id;",conn))
				{
					cmd.Parameters.AddWithValue("@Id",agentId);
					cmd.Parameters.AddWithValue("@InstanceId",instanceId);
					// The UPDATE returns no result set, so ExecuteScalar reads the first column of
					// the SELECT that follows.
					object result=await cmd.ExecuteScalarAsync();
					// A missing agent row gives a null scalar, and "as string" turns that into
					// null as well.
					return result==DBNull.Value ? null : result as string;
				}
			}
		}

		/// <summary>
		/// Attempts to claim the exclusive right to execute an agent using a SQL
		/// Server application lock. The returned lease owns a dedicated, unpooled
		/// connection; dispose the lease after prompt execution has finished.
		/// Returns null when another host instance currently holds the lease.
		/// </summary>
		public async Task<IDisposable> TryAcquireAgentExecutionLeaseAsync(Guid agentId,CancellationToken cancellationToken=default(CancellationToken))
		{
			// Unlike instance assignment, an empty id throws instead of returning null.
			if(agentId==Guid.Empty)
				throw new ArgumentException("Agent ID is required.",nameof(agentId));

			// Each agent gets its own lock name, made from the prefix plus the hyphenated GUID, so
			// leases for different agents never block each other.
			string resource=AgentExecutionLeasePrefix + agentId.ToString("D");
			// Pooling is disabled because the lock is owned by the session. Disposing an unpooled
			// connection ends that session on the server and releases the lock with it.
			var builder=new SqlConnectionStringBuilder(_connectionString) { Pooling=false };
			var connection=new SqlConnection(builder.ConnectionString);
			// The flag records whether the lease object took ownership of the connection. The
			// finally block disposes the connection on every other path, including the -1 return
			// and any exception.
			bool ownershipTransferred=false;
			try
			{
				await connection.OpenAsync(cancellationToken);
				using(var command=new SqlCommand(@"
DECLARE @result int;
EXEC @result = sys.sp_getapplock
    @Resource = @Resource,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = 0,
    @DbPrincipal = 'public';
SELECT @result;",connection))
				{
					command.Parameters.AddWithValue("@Resource",resource);
					// With @LockTimeout = 0 the call never waits. A negative result means the lock
					// was not granted.
					int result=Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
					// sp_getapplock returns 0 or 1 when the lease is acquired.
					if(result>=0)
					{
						ownershipTransferred=true;
						// The connection is handed to the lease and must stay open. Closing it
						// releases the lock.
						return new SqlAgentExecutionLease(connection,resource);
					}

					// Timeout 0 means lock acquisition is non-blocking, so -1 means a
					// different host instance owns the active execution and this
					// prompt should not be executed here.
					if(result==-1)
						return null;

					// Any negative code other than -1 becomes an exception, rather than a silent
					// "not acquired".
					throw new System.InvalidOperationException($"Could not acquire execution lease for agent {agentId}. sp_getapplock returned {result}.");
				}
			}
			finally
			{
				if(!ownershipTransferred)
					connection.Dispose();
			}
		}

		/// <summary>
		/// Lists a user's agents with full rows, newest update first. Status filtering wins over
		/// excludeClosedAndCancelled when both are given. When includeMessages is set,
		/// GetChatMessagesAsync is called once per returned agent with a cap of 10000 messages.
		/// Errors are logged with the user id and rethrown.
		/// </summary>
		public async Task<List<Agent>> GetAgentsForUserAsync(string userId,AgentChatStatus? status=null,int limit=50,bool includeMessages=false,bool excludeClosedAndCancelled=false,string searchTerm=null)
		{
			try
			{
				// Only null or empty counts as no search here. A whitespace-only term is still
				// wrapped in wildcards and searched.
				bool hasSearchTerm=!String.IsNullOrEmpty(searchTerm);
				Guid searchGuid;
				// Guid.TryParse returns false for null or text that is not a GUID, so the Id
				// clause is added only for a term that parses.
				bool hasSearchGuid=Guid.TryParse(searchTerm, out searchGuid);

				// NextRunAt is the earliest ScheduledFor among this agent's queue entries with
				// Status 0, or NULL when there are none. The ownership filter matches rows owned
				// by the user's subject, or rows with no owner subject whose UserId matches.
				var sql=@"
					SELECT TOP (@Limit) *,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
                   FROM [Ixrovik.Agents] WITH (NOLOCK)
                   WHERE ((OwnerSubjectId = @SubjectId) OR (OwnerSubjectId IS NULL AND UserId = @UserId)) ";
				if(status!=null)
				{
					sql+=" AND Status = @Status";
				}
				else if(excludeClosedAndCancelled)
				{
					sql+=" AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
				}
				if(hasSearchTerm)
				{
					sql+=" AND ((Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
					if(hasSearchGuid)
						sql+=" OR Id = @SearchGuid";
					sql+=")";
				}
				sql+=" ORDER BY UpdatedDate DESC";

				using(var conn=new SqlConnection(_connectionString))
				using(var cmd=new SqlCommand(sql,conn))
				{
					cmd.Parameters.AddWithValue("@UserId",userId);
					// When CurrentSubjectIdFor returns null, @SubjectId is NULL and
					// "OwnerSubjectId = NULL" never matches. Only unowned rows matched by UserId
					// are then returned.
					cmd.Parameters.AddWithValue("@SubjectId",(object)CurrentSubjectIdFor(userId) ?? DBNull.Value);
					cmd.Parameters.AddWithValue("@Limit",limit);
					if(status!=null)
					{
						// Status is stored as the enum name, so the parameter is the name string
						// and not the numeric value.
						cmd.Parameters.AddWithValue("@Status",status.ToString());
					}
					else if(excludeClosedAndCancelled)
					{
						cmd.Parameters.AddWithValue("@ClosedStatus",AgentChatStatus.Closed.ToString());
						// The cancelled status is passed as a literal name, while the closed
						// status comes from the enum.
						cmd.Parameters.AddWithValue("@CancelledStatus","Cancelled");
					}
					if(hasSearchTerm)
					{
						cmd.Parameters.AddWithValue("@SearchTerm","%"+searchTerm+"%");
						if(hasSearchGuid)
							cmd.Parameters.Add("@SearchGuid",SqlDbType.UniqueIdentifier).Value=searchGuid;
					}

					var chats=new List<Agent>();
					await conn.OpenAsync();
					using(var reader=await cmd.ExecuteReaderAsync())
					{
						while(await reader.ReadAsync())
						{
							var agentChat=MapAgentFromReader(reader);

							if(includeMessages)
							{
								agentChat.Messages=await GetChatMessagesAsync(agentChat.Id,10000);
							}

							chats.Add(agentChat);
						}
					}

					return chats;
				}
			}
			catch(Exception ex)
			{
				_traceLog.Error<AgentRepository>("Error getting agent chats for user "+userId,ex);
				throw;
			}
		}

		/// <summary>
		/// Gets lightweight agent summaries for a user's agents (excludes Messages)
		/// </summary>
		public async Task<List<AgentSummary>> GetAgentSummariesForUserAsync(
			string userId,
			AgentChatStatus? status,
			int limit,
			bool excludeClosedAndCancelled,
			string searchTerm)
		{
			// Selects explicit columns for lightweight summaries and cuts StatusMessage to 500
			// characters. This query filters on UserId alone, without the OwnerSubjectId rule used
			// by GetAgentsForUserAsync. For example, status=Running with
			// excludeClosedAndCancelled=true appends only the Status = @Status clause.
			var sql=@"
				SELECT TOP (@Limit) 
			a.[Id], a.[Name], a.[Description], a.[SessionId], a.[InstanceId], a.[InstanceAssignedUtc],
			a.[UserId], a.[OwnerSubjectId], a.[UserDisplayName], a.[ProfileId], a.[ProfileName], a.[OriginalProfileId],
			a.[Model], a.[Mode], a.[Status], a.[CreatedDate], a.[UpdatedDate], a.[LastMessageDate],
			a.[TotalTokensUsed], a.[TotalInputTokens], a.[TotalOutputTokens], a.[TotalCachedInputTokens],
			a.[TotalCacheWriteTokens], a.[TotalInputTokenCost], a.[TotalOutputTokenCost],
			a.[TotalCachedInputTokenCost], a.[TotalCacheWriteTokenCost], a.[TotalCost], a.[TotalImageCost],
			a.[TotalReviewCost], a.[TotalReviewTokens], a.[DescendantCost],
			a.[TotalMarkupCost], a.[TotalReportedCost], a.[TotalInputAudioTokens], a.[TotalOutputAudioTokens],
			a.[TotalOutputImageTokens], a.[TotalReasoningTokens], a.[TotalInputAudioCost],
			a.[TotalOutputAudioCost], a.[TotalOutputImageCost], a.[Currency], a.[MessageCount],
			a.[ParentAgentId], a.[ProjectId], a.[TaskId], a.[CostLimit], a.[VisibilityMode],
			LEFT(a.[StatusMessage], 500) AS [StatusMessage],
			(SELECT MIN(q.[ScheduledFor]) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK)
			 WHERE q.[TargetAgentId] = a.[Id] AND q.[Status] = 0) AS [NextRunAt]
				FROM [Ixrovik.Agents] a WITH (NOLOCK)
				WHERE a.[UserId] = @UserId";

			if(status.HasValue)
			{
				sql+=" AND a.[Status] = @Status";
			}
			else if(excludeClosedAndCancelled)
			{
				sql+=" AND a.[Status] NOT IN (@ClosedStatus, @CancelledStatus)";
			}

			// Whitespace-only terms are ignored here, unlike GetAgentsForUserAsync.
			bool hasSearchTerm=!string.IsNullOrWhiteSpace(searchTerm);
			Guid searchGuid;
			bool hasSearchGuid=Guid.TryParse(searchTerm, out searchGuid);
			if(hasSearchTerm)
			{
				sql+=" AND ((a.[Name] LIKE @SearchTerm OR a.[Description] LIKE @SearchTerm)";
				if(hasSearchGuid)
				{
					sql+=" OR a.[Id] = @SearchGuid";
				}
				sql+=")";
			}

			sql+=" ORDER BY a.[UpdatedDate] DESC";

			// The callback adds the parameters to the command before the connection opens. It
			// repeats the same conditions used to append the clauses above.
			return await QueryAgentSummariesAsync(sql,parameters =>
			{
				parameters.AddWithValue("@UserId",userId);
				parameters.AddWithValue("@Limit",limit);
				if(status.HasValue)
				{
					parameters.AddWithValue("@Status",status.Value.ToString());
				}
				else if(excludeClosedAndCancelled)
				{
					parameters.AddWithValue("@ClosedStatus",AgentChatStatus.Closed.ToString());
					parameters.AddWithValue("@CancelledStatus","Cancelled");
				}
				AddAgentSummarySearchParameters(parameters,hasSearchTerm,hasSearchGuid,searchTerm,searchGuid);
			});
		}

		/// <summary>
		/// Gets lightweight agent summaries for all agents except the supplied user (excludes Messages)
		/// </summary>
		public async Task<List<AgentSummary>> GetAgentSummariesExcludingUserAsync(
			string excludedUserId,
			int limit,
			string searchTerm,
			bool excludeClosedAndCancelled)
		{
			// Returns summaries for every user except the given one. Rows whose UserId is NULL are
			// also left out, because "<>" against NULL is not true. The result is ordered by last
			// message date, falling back to UpdatedDate.
			var sql=@"
				SELECT TOP (@Limit) 
			a.[Id], a.[Name], a.[Description], a.[SessionId], a.[InstanceId], a.[InstanceAssignedUtc],
			a.[UserId], a.[OwnerSubjectId], a.[UserDisplayName], a.[ProfileId], a.[ProfileName], a.[OriginalProfileId],
			a.[Model], a.[Mode], a.[Status], a.[CreatedDate], a.[UpdatedDate], a.[LastMessageDate],
			a.[TotalTokensUsed], a.[TotalInputTokens], a.[TotalOutputTokens], a.[TotalCachedInputTokens],
			a.[TotalCacheWriteTokens], a.[TotalInputTokenCost], a.[TotalOutputTokenCost],
			a.[TotalCachedInputTokenCost], a.[TotalCacheWriteTokenCost], a.[TotalCost], a.[TotalImageCost],
			a.[TotalReviewCost], a.[TotalReviewTokens], a.[DescendantCost],
			a.[TotalMarkupCost], a.[TotalReportedCost], a.[TotalInputAudioTokens], a.[TotalOutputAudioTokens],
			a.[TotalOutputImageTokens], a.[TotalReasoningTokens], a.[TotalInputAudioCost],
			a.[TotalOutputAudioCost], a.[TotalOutputImageCost], a.[Currency], a.[MessageCount],
			a.[ParentAgentId], a.[ProjectId], a.[TaskId], a.[CostLimit], a.[VisibilityMode],
			LEFT(a.[StatusMessage], 500) AS [StatusMessage],
			(SELECT MIN(q.[ScheduledFor]) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK)
			 WHERE q.[TargetAgentId] = a.[Id] AND q.[Status] = 0) AS [NextRunAt]
				FROM [Ixrovik.Agents] a WITH (NOLOCK)
				WHERE a.[UserId] <> @UserId";

			if(excludeClosedAndCancelled)
			{
				sql+=" AND a.[Status] NOT IN (@ClosedStatus, @CancelledStatus)";
			}

			bool hasSearchTerm=!string.IsNullOrWhiteSpace(searchTerm);
			Guid searchGuid;
			bool hasSearchGuid=Guid.TryParse(searchTerm, out searchGuid);
			if(hasSearchTerm)
			{
				sql+=" AND ((a.[Name] LIKE @SearchTerm OR a.[Description] LIKE @SearchTerm)";
				if(hasSearchGuid)
				{
					sql+=" OR a.[Id] = @SearchGuid";
				}
				sql+=")";
			}

			sql+=" ORDER BY COALESCE(a.[LastMessageDate], a.[UpdatedDate]) DESC";

			return await QueryAgentSummariesAsync(sql,parameters =>
			{
				parameters.AddWithValue("@UserId",excludedUserId);
				parameters.AddWithValue("@Limit",limit);
				if(excludeClosedAndCancelled)
				{
					parameters.AddWithValue("@ClosedStatus",AgentChatStatus.Closed.ToString());
					parameters.AddWithValue("@CancelledStatus","Cancelled");
				}
				AddAgentSummarySearchParameters(parameters,hasSearchTerm,hasSearchGuid,searchTerm,searchGuid);
			});
		}

		/// <summary>
		/// Gets lightweight agent summaries for a specific prompt profile (excludes Messages).
		/// </summary>
		public async Task<List<AgentSummary>> GetAgentSummariesByProfileIdAsync(
			Guid profileId,
			int skip,
			int limit,
			string searchTerm,
			bool excludeClosedAndCancelled)
		{
			// Has no TOP clause and no GUID search. Paging uses OFFSET/FETCH, which needs the
			// ORDER BY added below. For example, skip=20 and limit=10 returns rows 21 to 30 of
			// that order.
			var sql=@"
				SELECT 
			a.[Id], a.[Name], a.[Description], a.[SessionId], a.[InstanceId], a.[InstanceAssignedUtc],
			a.[UserId], a.[OwnerSubjectId], a.[UserDisplayName], a.[ProfileId], a.[ProfileName], a.[OriginalProfileId],
			a.[Model], a.[Mode], a.[Status], a.[CreatedDate], a.[UpdatedDate], a.[LastMessageDate],
			a.[TotalTokensUsed], a.[TotalInputTokens], a.[TotalOutputTokens], a.[TotalCachedInputTokens],
			a.[TotalCacheWriteTokens], a.[TotalInputTokenCost], a.[TotalOutputTokenCost],
			a.[TotalCachedInputTokenCost], a.[TotalCacheWriteTokenCost], a.[TotalCost], a.[TotalImageCost],
			a.[TotalReviewCost], a.[TotalReviewTokens], a.[DescendantCost],
			a.[TotalMarkupCost], a.[TotalReportedCost], a.[TotalInputAudioTokens], a.[TotalOutputAudioTokens],
			a.[TotalOutputImageTokens], a.[TotalReasoningTokens], a.[TotalInputAudioCost],
			a.[TotalOutputAudioCost], a.[TotalOutputImageCost], a.[Currency], a.[MessageCount],
			a.[ParentAgentId], a.[ProjectId], a.[TaskId], a.[CostLimit], a.[VisibilityMode],
			LEFT(a.[StatusMessage], 500) AS [StatusMessage],
			(SELECT MIN(q.[ScheduledFor]) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK)
			 WHERE q.[TargetAgentId] = a.[Id] AND q.[Status] = 0) AS [NextRunAt]
				FROM [Ixrovik.Agents] a WITH (NOLOCK)
				WHERE a.[ProfileId] = @ProfileId";

			if(excludeClosedAndCancelled)
			{
				sql+=" AND a.[Status] NOT IN (@ClosedStatus, @CancelledStatus)";
			}

			if(!string.IsNullOrWhiteSpace(searchTerm))
			{
				sql+=" AND (a.[Name] LIKE @SearchTerm OR a.[Description] LIKE @SearchTerm)";
			}

			sql+=@"
				ORDER BY COALESCE(a.[LastMessageDate], a.[UpdatedDate]) DESC
				OFFSET @Skip ROWS FETCH NEXT @Limit ROWS ONLY";

			return await QueryAgentSummariesAsync(sql,parameters =>
			{
				parameters.AddWithValue("@ProfileId",profileId);
				parameters.AddWithValue("@Skip",skip);
				parameters.AddWithValue("@Limit",limit);
				if(excludeClosedAndCancelled)
				{
					parameters.AddWithValue("@ClosedStatus",AgentChatStatus.Closed.ToString());
					parameters.AddWithValue("@CancelledStatus","Cancelled");
				}
				if(!string.IsNullOrWhiteSpace(searchTerm))
				{
					parameters.AddWithValue("@SearchTerm","%"+searchTerm+"%");
				}
			});
		}

		/// <summary>
		/// Executes an agent-summary query and materializes lightweight summaries.
		/// </summary>
		private async Task<List<AgentSummary>> QueryAgentSummariesAsync(string sql,Action<SqlParameterCollection> addParameters)
		{
			var summaries=new List<AgentSummary>();

			using(var conn=new SqlConnection(_connectionString))
			using(var cmd=new SqlCommand(sql,conn))
			{
				addParameters?.Invoke(cmd.Parameters);
				await conn.OpenAsync();

				using(var reader=await cmd.ExecuteReaderAsync())
				{
					while(await reader.ReadAsync())
					{
						summaries.Add(MapAgentSummaryFromReader(reader));
					}
				}
			}

			return summaries;
		}

		private static void AddAgentSummarySearchParameters(SqlParameterCollection parameters,bool hasSearchTerm,bool hasSearchGuid,string searchTerm,Guid searchGuid)
		{
			if(!hasSearchTerm)
				return;

			// The term is wrapped in % on both sides, so LIKE matches it anywhere in Name or
			// Description.
			parameters.AddWithValue("@SearchTerm","%"+searchTerm+"%");
			if(hasSearchGuid)
				parameters.Add("@SearchGuid",SqlDbType.UniqueIdentifier).Value=searchGuid;
		}

		/// <summary>
		/// Lists agents in one status, most recently active first, up to a default of 1000. A blank
		/// instanceId means every instance's agents are included.
		/// </summary>
		public async Task<List<Agent>> GetAgentsWithStatusAsync(AgentChatStatus status,int limit=1000,bool includeMessages=false,string instanceId=null)
		{
			try
			{
				var sql=@"
				SELECT TOP (@Limit) *,
				(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				FROM [Ixrovik.Agents] WITH (NOLOCK)
				WHERE Status = @Status";
				// The instance clause and its parameter are both guarded by the same
				// IsNullOrWhiteSpace test, so they are always added together.
				if(!string.IsNullOrWhiteSpace(instanceId))
				{
					sql+=" AND InstanceId = @InstanceId";
				}
				sql+=" ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC";

				using(var conn=new SqlConnection(_connectionString))
				using(var cmd=new SqlCommand(sql,conn))
				{
					cmd.Parameters.AddWithValue("@Status",status.ToString());
					cmd.Parameters.AddWithValue("@Limit",limit);
					if(!string.IsNullOrWhiteSpace(instanceId))
					{
						cmd.Parameters.AddWithValue("@InstanceId",instanceId);
					}

					var agents=new List<Agent>();
					await conn.OpenAsync();
					using(var reader=await cmd.ExecuteReaderAsync())
					{
						while(await reader.ReadAsync())
						{
							var agent=MapAgentFromReader(reader);

							if(includeMessages)
							{
								// Loads messages per agent while the reader is still open, costing
								// one extra call for each agent returned.
								agent.Messages=await GetChatMessagesAsync(agent.Id,10000);
							}

							agents.Add(agent);
						}
					}

					return agents;
				}
			}
			catch(Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting agents with status {status}",ex);
				throw;
			}
		}
	}
}
