/*
 * Stores and reads agent records and their chat messages in SQL Server through ADO.NET, opening a
 * new SqlConnection per call from the connection string given at construction. Agent reads select
 * whole rows plus a computed NextRunAt, the earliest ScheduledFor among queue rows with Status 0
 * that target the agent, then map each row with MapAgentFromReader and can attach messages and
 * assigned skill ids through further queries. Most writes are single UPDATE statements that report
 * whether a row matched. AddChatMessageAsync instead allocates a message index, inserts the
 * message and its tool calls and updates agent totals inside one transaction. Most public methods
 * log failures to the trace log and rethrow the original exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Sitecore.Diagnostics;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Only the string is kept; every method opens and disposes its own connection, so no
		/// connection or transaction outlives a single call.
		/// </summary>
		private readonly string _connectionString;
		private readonly ITraceLog _traceLog;
		private readonly IAgentFunctionsFactory _agentFunctionsFactory;

		/// <summary>
		/// All three dependencies are required, so a null fails here with ArgumentNullException
		/// rather than later at the first query.
		/// </summary>
		public AgentRepository(string connectionString, ITraceLog traceLog, IAgentFunctionsFactory agentFunctionsFactory)
		{
			_connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
			_agentFunctionsFactory = agentFunctionsFactory ?? throw new ArgumentNullException(nameof(agentFunctionsFactory));
		}

		/// <summary>
		/// Fills in defaults on the caller's own instance, inserts it and returns that same
		/// instance. An empty Id gets a new Guid, a New status is promoted to Running so this path
		/// never stores New, and unset dates become the current UTC time. Each date makes its own
		/// UtcNow call, so CreatedDate and UpdatedDate can differ by a few ticks.
		/// </summary>
		public async Task<Agent> CreateAgentAsync(Agent agentChat)
		{
			try
			{
				if (agentChat.Id == Guid.Empty)
					agentChat.Id = Guid.NewGuid();

				if (agentChat.Status == AgentChatStatus.New)
					agentChat.Status = AgentChatStatus.Running;
				if (agentChat.CreatedDate == default(DateTime))
					agentChat.CreatedDate = DateTime.UtcNow;
				if (agentChat.UpdatedDate == default(DateTime))
					agentChat.UpdatedDate = DateTime.UtcNow;

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
	INSERT INTO [Ixrovik.Agents] 
	(Id, Name, Description, SessionId, UserId, UserDisplayName, 
	 ProfileId, ProfileName, OriginalProfileId, Model, Mode, Status, CreatedDate, UpdatedDate, 
	 CostLimit, AgentContext, ParentAgentId, StatusMessage, ProjectId, TaskId, VisibilityMode)
	VALUES 
	(@Id, @Name, @Description, @SessionId, @UserId, @UserDisplayName,
	 @ProfileId, @ProfileName, @OriginalProfileId, @Model, @Mode, @Status, @CreatedDate, @UpdatedDate,
	 @CostLimit, @AgentContext, @ParentAgentId, @StatusMessage, @ProjectId, @TaskId, @VisibilityMode)", connection))
					{
						// AddAgentParameters must supply a value for every @ name in the column
						// list above; a missing name makes the insert fail with a SqlException.
						AddAgentParameters(command, agentChat);
						await command.ExecuteNonQueryAsync();
					}
				}

				return agentChat;
			}
			catch (Exception ex)
			{
				// The bare throw rethrows the original exception with its stack trace after
				// logging it.
				_traceLog.Error<AgentRepository>("Error creating agent chat", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns null when no row has the id. Passing includeMessages also loads the assigned
		/// skill ids, whatever includeAssignedSkillIds says, so a caller asking for messages always
		/// gets both.
		/// </summary>
		public async Task<Agent> GetAgentAsync(Guid agentId, bool includeMessages = false, bool includeAssignedSkillIds = false)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// WITH (NOLOCK) reads uncommitted data. NextRunAt is NULL when the agent has
					// no queue row with Status 0.
					using (var command = new SqlCommand(@"
	SELECT *,
	       (SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
	FROM [Ixrovik.Agents] WITH (NOLOCK)
	WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							if (await reader.ReadAsync())
							{
								var agentChat = MapAgentFromReader(reader);
								
								// Skill ids load when either flag is set, and messages load only
								// for includeMessages.
								if (includeMessages || includeAssignedSkillIds)
								{
									agentChat.AssignedSkillIds = await GetAssignedSkillIdsAsync(agentChat.Id);
								}
								
								if (includeMessages)
								{
									agentChat.Messages = await GetChatMessagesAsync(agentId, 10000, 0); // Limit to 10000 messages for now
								}

								return agentChat;
							}
						}
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting agent chat {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Builds the SQL by appending fixed fragments, while every user-supplied value goes in as
		/// a parameter. When status is given it wins and excludeClosedAndCancelled is ignored.
		/// Results are ordered by UpdatedDate only, unlike the other list queries, which prefer
		/// LastMessageDate.
		/// </summary>
		public async Task<List<Agent>> GetAgentsForUserAsync(string userId, AgentChatStatus? status = null, int limit = 50, bool includeMessages = false,
			bool excludeClosedAndCancelled = false, string searchTerm = null)
		{
			try
			{
				var hasSearchTerm = !string.IsNullOrEmpty(searchTerm);
				// Guid.TryParse returns false for null or non-Guid text, so the Id match is added
				// only when the whole search term is a Guid.
				var hasSearchGuid = Guid.TryParse(searchTerm, out var searchGuid);
				var sql = @"
					SELECT TOP (@Limit) *,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
                   FROM [Ixrovik.Agents] WITH (NOLOCK)
                   WHERE UserId = @UserId ";

				// Filter by status if specified
				if (status.HasValue)
				{
					sql += " AND Status = @Status";
				}
				else if (excludeClosedAndCancelled)
				{
					sql += " AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
				}

				// Filter by search term if specified
				if (hasSearchTerm)
				{
					// The outer parentheses keep the OR group inside the UserId filter. For the
					// term "abc" the fragment is " AND ((Name LIKE @SearchTerm OR Description LIKE
					// @SearchTerm))", and for a Guid term " OR Id = @SearchGuid" is added before
					// the closing parenthesis.
					sql += " AND ((Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
					if (hasSearchGuid) sql += " OR Id = @SearchGuid";
					sql += ")";
				}

				sql += " ORDER BY UpdatedDate DESC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@UserId", userId);
						command.Parameters.AddWithValue("@Limit", limit);
						// Status values are stored and compared as enum names, so
						// status.ToString() yields text such as "Running" and not a number.
						if (status.HasValue)
							command.Parameters.AddWithValue("@Status", status.ToString());
						else if (excludeClosedAndCancelled)
						{
							command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
							command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
						}

						// Add search parameters if search term is provided
						if (hasSearchTerm)
						{
							// Wrapping the term in % makes LIKE match it anywhere in Name or
							// Description. "abc" becomes "%abc%".
							command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");
							if (hasSearchGuid)
							{
								// The Guid parameter is typed explicitly as UniqueIdentifier so
								// the comparison with Id uses the Guid type.
								var searchGuidParameter = command.Parameters.Add("@SearchGuid", System.Data.SqlDbType.UniqueIdentifier);
								searchGuidParameter.Value = searchGuid;
							}
						}

						var chats = new List<Agent>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								var agentChat = MapAgentFromReader(reader);
								if (includeMessages)
								{
									// When messages are requested, each returned agent costs one
									// more message query, run while this reader is still open.
									agentChat.Messages = await GetChatMessagesAsync(agentChat.Id, 10000, 0);
								}
								chats.Add(agentChat);
							}
						}

						return chats;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>("Error getting agent chats for user " + userId, ex);
				throw;
			}
		}

		/// <summary>
		/// Returns agents in a single status, most recently active first. COALESCE uses
		/// LastMessageDate when it is set and falls back to UpdatedDate, so an agent with no
		/// messages sorts by its last update.
		/// </summary>
		public async Task<List<Agent>> GetAgentsWithStatusAsync(AgentChatStatus status, int limit = 1000, bool includeMessages = false)
		{
			try
			{
				var sql = @"
				SELECT TOP (@Limit) *,
				(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				FROM [Ixrovik.Agents] WITH (NOLOCK)
				WHERE Status = @Status
				ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Status", status.ToString());
						command.Parameters.AddWithValue("@Limit", limit);

						var agents = new List<Agent>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								var agent = MapAgentFromReader(reader);
								if (includeMessages)
								{
									agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0);
								}
								agents.Add(agent);
							}
						}

						return agents;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error getting agents with status {status}", ex);
				throw;
			}
		}

		/// <summary>
		/// Saving is idempotent by Id. If the caller set an Id that already exists, the stored
		/// message comes back and nothing is inserted or added to the totals. Otherwise the message
		/// gets an Id if it lacks one, its MessageIndex is always reassigned from the database, and
		/// its CreatedDate is always overwritten.
		/// </summary>
		public async Task<AgentChatMessage> AddChatMessageAsync(AgentChatMessage message, List<AgentToolCall> toolCalls = null)
		{
			try
			{
				var messageId = message.Id == Guid.Empty ? Guid.NewGuid() : message.Id;
				if (message.Id != Guid.Empty)
				{
					// Check if message already exists with this ID
					var existingMessage = await GetMessageByIdAsync(message.Id);
					if (existingMessage != null)
					{
						_traceLog.Info<AgentRepository>($"Message {message.Id} already exists, skipping duplicate save");
						return existingMessage;
					}
				}
				
				message.Id = messageId;
				// A null MessageType is stored as "content". CreatedDate is set here regardless of
				// what the caller passed.
				message.MessageType = message.MessageType ?? "content";
				message.CreatedDate = DateTime.UtcNow;
				
				_traceLog.Debug<AgentRepository>("Inserting message: "+message.MessageIndex);

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// The index read, message insert, tool call inserts and totals update commit
					// together. A failure in any of them rolls back all four, so totals never
					// count a message that was not stored.
					using (var transaction = connection.BeginTransaction())
					{
						try
						{
							// Atomically get next MessageIndex
							using (var nextIdxCmd = new SqlCommand(@"
							SELECT ISNULL(MAX(MessageIndex), -1) + 1 
							FROM [Ixrovik.Agents.Messages] WITH (UPDLOCK, HOLDLOCK)
							WHERE AgentId = @AgentId", connection, transaction))
							{
								nextIdxCmd.Parameters.AddWithValue("@AgentId", message.AgentId);
								var nextIdxObj = await nextIdxCmd.ExecuteScalarAsync();
								// The unboxing cast requires the scalar to be an int, which holds
								// while MessageIndex is an int column.
								message.MessageIndex = (int)nextIdxObj;
							}
							using (var command = new SqlCommand(@"
                    INSERT INTO [Ixrovik.Agents.Messages] 
                    (Id, AgentId, MessageIndex, Role, Content, Name, ToolCallId, MessageType, IsCompleted,  
                     InputTokens, OutputTokens, CachedInputTokens, CacheWriteTokens, InputTokenCost, OutputTokenCost, 
                     CachedInputTokenCost, CacheWriteTokenCost, TotalCost, Currency, ResponseTimeMs, CreatedDate, EditOperations, 
                     LongRunningTaskIds, Metadata, Reasoning, ReasoningDetails)
                    VALUES 
                    (@Id, @AgentId, @MessageIndex, @Role, @Content, @Name, @ToolCallId, @MessageType, @IsCompleted, 
                     @InputTokens, @OutputTokens, @CachedInputTokens, @CacheWriteTokens, @InputTokenCost, @OutputTokenCost,
                     @CachedInputTokenCost, @CacheWriteTokenCost, @TotalCost, @Currency, @ResponseTimeMs, @CreatedDate, @EditOperations, 
                     @LongRunningTaskIds, @Metadata, @Reasoning, @ReasoningDetails)", connection, transaction))
							{
								AddMessageParameters(command, message);
								await command.ExecuteNonQueryAsync();
							}

							// Insert tool calls if any
							if (toolCalls != null && toolCalls.Any())
							{
								foreach (var toolCall in toolCalls)
								{
									// Each tool call is inserted on the same connection and
									// transaction and linked to the message's Id.
									await AddToolCallAsync(message.Id, toolCall, connection, transaction);
								}
							}

							// Update agent totals
							await UpdateAgentTotalsAsync(message.AgentId,
								message.InputTokens, message.OutputTokens,
								message.CachedInputTokens, message.CacheWriteTokens,
								message.InputTokenCost, message.OutputTokenCost,
								message.CachedInputTokenCost, message.CacheWriteTokenCost,
								message.TotalCost, connection, transaction);

							// Commit comes only after the totals update, so a rolled-back
							// duplicate never adds its tokens or cost to the agent.
							transaction.Commit();
						}
						catch (SqlException sqlEx) when (sqlEx.Number == 2601 || sqlEx.Number == 2627) // Duplicate key error codes
						{
							transaction.Rollback();
							// This is a duplicate key constraint violation - another process inserted the same message
							// Try to retrieve the existing message by agent and index
							_traceLog.Warn<AgentRepository>($"Duplicate message detected for agent {message.AgentId}, index {message.MessageIndex}. Retrieving existing message.");
							
							// Looks up whatever message now holds this agent and index. That can
							// be a different message written by another process, and it is
							// returned in place of the one passed in.
							var existing = await GetMessageByAgentAndIndexAsync(message.AgentId, message.MessageIndex);
							if (existing != null)
							{
								return existing;
							}
							
							// If we can't find it, rethrow the original exception
							throw;
						}
						catch
						{
							// Any other failure rolls back and rethrows, and the outer catch then
							// logs it.
							transaction.Rollback();
							throw;
						}
					}
				}

				// The returned instance is the caller's object, now carrying its Id, MessageIndex,
				// MessageType and CreatedDate.
				return message;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error adding message to agent chat {message.AgentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Reads the agent first, on a separate connection with no transaction spanning the read
		/// and the update, to decide StatusMessage and whether to notify. When no agent matches,
		/// statusChanged is true but the update touches no rows, so the method returns false
		/// without notifying.
		/// </summary>
		public async Task<bool> UpdateAgentStatusAsync(Guid agentId, AgentChatStatus status, string statusMessage = null)
		{
			try
			{
				// Get current agent status to handle error message preservation
				var currentAgent = await GetAgentAsync(agentId, includeMessages: false);
				var wasError = currentAgent?.Status == AgentChatStatus.Error;
				var isError = status == AgentChatStatus.Error;
				var statusChanged = currentAgent?.Status != status;
				// True only when the agent enters or leaves Running. Running to Error gives true,
				// and Error to Closed gives false.
				var runningStateChanged = (currentAgent?.Status == AgentChatStatus.Running) != (status == AgentChatStatus.Running);
				
				// Logic for StatusMessage:
				string finalStatusMessage = null;
				// StatusMessage rules: leaving Error for Running or New clears the message.
				// Leaving Error for any other status keeps the old message. Entering or staying in
				// Error uses the new message when one is given and keeps the old one otherwise.
				// Any other transition stores NULL and ignores the statusMessage argument, so
				// Running to Closed with "done" still clears it.
				if (wasError && !isError)
				{
					// Transitioning FROM error to non-error: clear the message for Running and New,
					// preserve it for other statuses
					if (status == AgentChatStatus.Running || status == AgentChatStatus.New)
					{
						finalStatusMessage = null; // Clear for Running/New
					}
					else
					{
						finalStatusMessage = currentAgent?.StatusMessage; // Preserve for other statuses
					}
				}
				else if (isError && !string.IsNullOrEmpty(statusMessage))
				{
					// Setting error status with new error message
					finalStatusMessage = statusMessage;
				}
				else if (isError && string.IsNullOrEmpty(statusMessage))
				{
					// Error status but no new error message: preserve existing
					finalStatusMessage = currentAgent?.StatusMessage;
				}

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET Status = @Status, UpdatedDate = @UpdatedDate, StatusMessage = @StatusMessage
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Status", status.ToString());
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);
						// A null message is sent as DBNull so the column becomes NULL.
						command.Parameters.AddWithValue("@StatusMessage", (object)finalStatusMessage ?? DBNull.Value);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						// The notification fires only when a row was updated and the status really
						// changed, and it receives the agent snapshot taken before the update,
						// which still holds the old status.
						if (rowsAffected > 0 && statusChanged)
						{
							await NotifyTaskStateChangedAsync(currentAgent, runningStateChanged);
						}
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat status {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Unlike the other updates, this one leaves UpdatedDate untouched. It returns false when
		/// no agent has the id.
		/// </summary>
		public async Task<bool> UpdateAgentCacheMarkerAsync(Guid agentId, int markerIndex)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET CacheMarkerMessageIndex = @MarkerIndex
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@MarkerIndex", markerIndex);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent cache marker {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Works like GetAgentsForUserAsync but returns agents owned by other users and has no
		/// single-status filter. It orders by last activity. Under SQL comparison rules, rows whose
		/// UserId is NULL fail the &lt;&gt; test and are not returned.
		/// </summary>
		public async Task<List<Agent>> GetAgentsExcludingUserAsync(string excludedUserId, int limit = 1000, 
			string searchTerm = null, bool includeMessages = false, bool excludeClosedAndCancelled = false)
		{
			try
			{
				var hasSearchTerm = !string.IsNullOrEmpty(searchTerm);
				var hasSearchGuid = Guid.TryParse(searchTerm, out var searchGuid);
				var sql = @"
					SELECT TOP (@Limit) *,
					(SELECT MIN(ScheduledFor) FROM [Ixrovik.Agents.PromptQueue] q WITH (NOLOCK) WHERE q.TargetAgentId = [Ixrovik.Agents].Id AND q.Status = 0) AS NextRunAt
				   FROM [Ixrovik.Agents] WITH (NOLOCK)
				   WHERE UserId <> @UserId ";

				if (excludeClosedAndCancelled)
				{
					// Closed and cancelled agents are excluded by comparing the stored status text
					// with the two names.
					sql += " AND Status NOT IN (@ClosedStatus, @CancelledStatus)";
				}

				// Filter by search term if specified
				if (hasSearchTerm)
				{
					sql += " AND ((Name LIKE @SearchTerm OR Description LIKE @SearchTerm)";
					if (hasSearchGuid) sql += " OR Id = @SearchGuid";
					sql += ")";
				}

				sql += " ORDER BY COALESCE(LastMessageDate, UpdatedDate) DESC";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@UserId", excludedUserId);
						command.Parameters.AddWithValue("@Limit", limit);
						if (excludeClosedAndCancelled)
						{
							command.Parameters.AddWithValue("@ClosedStatus", AgentChatStatus.Closed.ToString());
							command.Parameters.AddWithValue("@CancelledStatus", "Cancelled");
						}

						// Add search parameters if search term is provided
						if (hasSearchTerm)
						{
							command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");
							if (hasSearchGuid)
							{
								var searchGuidParameter = command.Parameters.Add("@SearchGuid", System.Data.SqlDbType.UniqueIdentifier);
								searchGuidParameter.Value = searchGuid;
							}
						}

						var agents = new List<Agent>();
						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								var agent = MapAgentFromReader(reader);
								if (includeMessages)
								{
									agent.Messages = await GetChatMessagesAsync(agent.Id, 10000, 0);
								}
								agents.Add(agent);
							}
						}

						return agents;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>("Error getting non-owned agents excluding user " + excludedUserId, ex);
				throw;
			}
		}

		/// <summary>
		/// A null count stores NULL. Either way UpdatedDate is refreshed, and the result is false
		/// when no agent has the id.
		/// </summary>
		public async Task<bool> UpdateAgentContextUsedAsync(Guid agentId, int? contextUsedTokens)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET ContextUsedTokens = @ContextUsedTokens, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@ContextUsedTokens", (object)contextUsedTokens ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent context used tokens {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Stores the compression marker and summary together in one statement, so they are never
		/// updated apart. A null summary stores NULL.
		/// </summary>
		public async Task<bool> UpdateAgentCompressionAsync(Guid agentId, int compressionMarkerIndex, string compressedSummary)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
                    UPDATE [Ixrovik.Agents] 
                    SET CompressionMarkerIndex = @CompressionMarkerIndex,
                        CompressedSummary = @CompressedSummary,
                        UpdatedDate = @UpdatedDate
                    WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@CompressionMarkerIndex", compressionMarkerIndex);
						// Explicitly set type for NVARCHAR(MAX) to ensure proper parameter type inference
						var summaryParam = new SqlParameter("@CompressedSummary", System.Data.SqlDbType.NVarChar, -1)
						{
							Value = (object)compressedSummary ?? DBNull.Value
						};
						// Size -1 maps the parameter to NVARCHAR(MAX), whereas AddWithValue would
						// size it from the length of the string.
						command.Parameters.Add(summaryParam);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent compression {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// The context is stored as camel-case JSON using Agent.CamelCaseSettings, and a null
		/// context clears the column to NULL.
		/// </summary>
		public async Task<bool> UpdateAgentContextAsync(Guid agentId, AgentContextData agentContext)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents] 
				SET AgentContext = @AgentContext, UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@AgentContext", 
							agentContext == null ? DBNull.Value : (object)JsonConvert.SerializeObject(agentContext, Agent.CamelCaseSettings));
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent chat context {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Passing null for either id stores NULL, which unlinks the agent from that project or
		/// task.
		/// </summary>
		public async Task<bool> UpdateAgentTaskLinkAsync(Guid agentId, Guid? projectId, Guid? taskId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents]
				SET ProjectId = @ProjectId,
					TaskId = @TaskId,
					UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@ProjectId", (object)projectId ?? DBNull.Value);
						command.Parameters.AddWithValue("@TaskId", (object)taskId ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent task link {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Visibility is stored as the enum name, just as status is.
		/// </summary>
		public async Task<bool> UpdateAgentVisibilityAsync(Guid agentId, AgentVisibilityMode visibilityMode)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Agents]
				SET VisibilityMode = @VisibilityMode,
					UpdatedDate = @UpdatedDate
				WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@VisibilityMode", visibilityMode.ToString());
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentRepository>($"Error updating agent visibility {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Delegates to the batch lookup with a single id. An agent with no members yields an empty
		/// list, never null.
		/// </summary>
		public async Task<List<AgentVisibilityMember>> GetAgentMembersAsync(Guid agentId)
		{
			var result = await GetAgentMembersByAgentIdsAsync(new[] { agentId });
			return result.TryGetValue(agentId, out var members) ? members : new List<AgentVisibilityMember>();
		}

		/// <summary>
		/// Returns null when no member has the id. This method has no try/catch, so a failure
		/// reaches the caller without being logged here.
		/// </summary>
		public async Task<AgentVisibilityMember> GetAgentMemberAsync(Guid memberId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				using (var command = new SqlCommand(@"
				SELECT Id, AgentId, PrincipalType, PrincipalIdentifier, AccessLevel, AddedBy, AddedAt
				FROM [Ixrovik.Agents.Members]
				WHERE Id = @Id", connection))
				{
					command.Parameters.AddWithValue("@Id", memberId);

					using (var reader = await command.ExecuteReaderAsync())
					{
						if (await reader.ReadAsync())
							return MapAgentVisibilityMember(reader);
					}
				}
			}

			return null;
		}
	}
}
