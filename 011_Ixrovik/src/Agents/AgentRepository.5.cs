/*
 * Part of AgentRepository that reads and writes rows tied to one agent: visibility members,
 * assigned skills, loaded tools, loaded memories and the agent's own name, description, model and
 * mode columns. Every method opens its own SqlConnection from _connectionString, runs one
 * parameterized SQL batch, and disposes the connection before returning, so no connection or
 * transaction spans two calls. Most methods log failures through _traceLog and rethrow, so callers
 * still see the exception. The two member methods call PublishAgentAccessInvalidation only after
 * their database write has completed, so listeners are told about a change that already exists in
 * the table.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Agents
{
	public partial class AgentRepository : IAgentRepository
	{
		/// <summary>
		/// Inserts one visibility row and returns the same instance it was given, with any blank
		/// MemberId or AddedAt filled in. Enums are stored by their names via ToString, and the
		/// nullable subject and audit columns become DBNull when absent. There is no catch here, so
		/// SQL errors reach the caller unlogged, and no invalidation is published when the insert
		/// throws.
		/// </summary>
		public async Task<AgentVisibilityMember> AddAgentMemberAsync(AgentVisibilityMember member)
		{
			if (member == null) throw new ArgumentNullException(nameof(member));
			// Defaults are written into the caller's object, so after the call the caller can read
			// the generated id and timestamp.
			if (member.MemberId == Guid.Empty) member.MemberId = Guid.NewGuid();
			if (member.AddedAt == default(DateTime)) member.AddedAt = DateTime.UtcNow;

			using (SqlConnection connection = new SqlConnection(this._connectionString))
			{
				await connection.OpenAsync();
				const string sql = @"
				INSERT INTO [Ixrovik.Agents.Members]
					(Id, AgentId, PrincipalType, PrincipalIdentifier, PrincipalSubjectId, AccessLevel, AddedBy, AddedBySubjectId, AddedAt)
				VALUES
					(@Id, @AgentId, @PrincipalType, @PrincipalIdentifier, @PrincipalSubjectId, @AccessLevel, @AddedBy, @AddedBySubjectId, @AddedAt)";
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@Id", member.MemberId);
					command.Parameters.AddWithValue("@AgentId", member.AgentId);
					command.Parameters.AddWithValue("@PrincipalType", member.PrincipalType.ToString());
					command.Parameters.AddWithValue("@PrincipalIdentifier", member.PrincipalIdentifier);
					command.Parameters.AddWithValue("@PrincipalSubjectId", (object)member.PrincipalSubjectId ?? DBNull.Value);
					command.Parameters.AddWithValue("@AccessLevel", member.AccessLevel.ToString());
					command.Parameters.AddWithValue("@AddedBy", (object)member.AddedBy ?? DBNull.Value);
					command.Parameters.AddWithValue("@AddedBySubjectId", (object)member.AddedBySubjectId ?? DBNull.Value);
					command.Parameters.AddWithValue("@AddedAt", member.AddedAt);
					await command.ExecuteNonQueryAsync();
				}
			}
			// Runs only after ExecuteNonQueryAsync finished without throwing, so access caches for
			// this agent are invalidated only once the row is stored.
			PublishAgentAccessInvalidation(member.AgentId);
			return member;
		}

		/// <summary>
		/// Deletes a member by its own id and returns true only when a row was actually removed.
		/// </summary>
		public async Task<bool> RemoveAgentMemberAsync(Guid memberId)
		{
			using (SqlConnection connection = new SqlConnection(this._connectionString))
			{
				await connection.OpenAsync();
				// OUTPUT deleted.[AgentId] returns the removed row's agent id in the same
				// statement, so the agent to invalidate is known without a separate lookup before
				// the delete.
				const string sql = @"
				DELETE FROM [Ixrovik.Agents.Members]
				OUTPUT deleted.[AgentId]
				WHERE Id = @Id";
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@Id", memberId);
					// ExecuteScalarAsync yields null when no row matched the id, so an unknown
					// memberId publishes nothing and returns false.
					object deleted = await command.ExecuteScalarAsync();
					if (deleted is Guid agentId) PublishAgentAccessInvalidation(agentId);
					return (deleted != null && deleted != DBNull.Value);
				}
			}
		}

		/// <summary>
		/// Returns the full assignment rows for one agent, oldest first; an agent with no
		/// assignments gives an empty list, not null. AssignedBy and Reason may be null, while the
		/// Guid and date columns are cast directly and would throw on a database NULL.
		/// </summary>
		public async Task<List<AgentAssignedSkill>> GetAssignedSkillsAsync(Guid agentId)
		{
			try
			{
				List<AgentAssignedSkill> result = new List<AgentAssignedSkill>();
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
				SELECT Id, AgentId, SkillId, AssignedBy, Reason, AssignedDate
				FROM [Ixrovik.Agents.AssignedSkills]
				WHERE AgentId = @AgentId
				ORDER BY AssignedDate ASC";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								result.Add(new AgentAssignedSkill
								{
									Id = (Guid)reader["Id"],
									AgentId = (Guid)reader["AgentId"],
									SkillId = (Guid)reader["SkillId"],
									AssignedBy = reader["AssignedBy"] == DBNull.Value ? null : (string)reader["AssignedBy"],
									Reason = reader["Reason"] == DBNull.Value ? null : (string)reader["Reason"],
									AssignedDate = (DateTime)reader["AssignedDate"]
								});
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error getting assigned skills for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same query order as GetAssignedSkillsAsync but returns only skill ids, dropping any NULL
		/// or empty Guid so callers never see Guid.Empty in the list.
		/// </summary>
		public async Task<List<Guid>> GetAssignedSkillIdsAsync(Guid agentId)
		{
			try
			{
				List<Guid> result = new List<Guid>();
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
				SELECT SkillId
				FROM [Ixrovik.Agents.AssignedSkills]
				WHERE AgentId = @AgentId
				ORDER BY AssignedDate ASC";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								Guid skillId = reader["SkillId"] == DBNull.Value ? Guid.Empty : (Guid)reader["SkillId"];
								if (skillId != Guid.Empty)
									result.Add(skillId);
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error getting assigned skill IDs for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Idempotent assignment: an existing (agent, skill) pair is left unchanged, including its
		/// original AssignedBy, Reason and date. Both SQL branches end in SELECT 1, so the method
		/// returns true whether it inserted or found the pair, and false only for an empty id,
		/// which is rejected before any database call.
		/// </summary>
		public async Task<bool> AssignSkillToAgentAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null)
		{
			if (agentId == Guid.Empty || skillId == Guid.Empty) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
IF EXISTS (
	SELECT 1
	FROM [Ixrovik.Agents.AssignedSkills]
	WHERE AgentId = @AgentId AND SkillId = @SkillId
)
BEGIN
	SELECT 1;
END
ELSE
BEGIN
	INSERT INTO [Ixrovik.Agents.AssignedSkills]
		(Id, AgentId, SkillId, AssignedBy, Reason, AssignedDate)
	VALUES
		(@Id, @AgentId, @SkillId, @AssignedBy, @Reason, @AssignedDate);
	SELECT 1;
END";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						// A fresh row id is generated on every call but is used only when the ELSE
						// branch inserts.
						command.Parameters.AddWithValue("@Id", Guid.NewGuid());
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@SkillId", skillId);
						command.Parameters.AddWithValue("@AssignedBy", (object)assignedBy ?? DBNull.Value);
						command.Parameters.AddWithValue("@Reason", (object)reason ?? DBNull.Value);
						command.Parameters.AddWithValue("@AssignedDate", DateTime.UtcNow);

						object result = await command.ExecuteScalarAsync();
						// ExecuteScalarAsync reads the first column of the first result set, which
						// here is always the 1 from whichever branch ran.
						return result != null;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error assigning skill {skillId} to agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Removes every row matching the pair and returns true when at least one was deleted; an
		/// empty id returns false without a query.
		/// </summary>
		public async Task<bool> RevokeSkillFromAgentAsync(Guid agentId, Guid skillId)
		{
			if (agentId == Guid.Empty || skillId == Guid.Empty) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
DELETE FROM [Ixrovik.Agents.AssignedSkills]
WHERE AgentId = @AgentId
  AND SkillId = @SkillId";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@SkillId", skillId);
						int rows = await command.ExecuteNonQueryAsync();
						return rows > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error revoking skill {skillId} from agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns the names of tools loaded for an agent in alphabetical order, skipping NULL or
		/// whitespace-only names.
		/// </summary>
		public async Task<List<string>> GetLoadedToolNamesAsync(Guid agentId)
		{
			try
			{
				List<string> result = new List<string>();
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
				SELECT ToolName
				FROM [Ixrovik.Agents.LoadedTools]
				WHERE AgentId = @AgentId
				ORDER BY ToolName ASC";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								string toolName = reader["ToolName"] == DBNull.Value ? null : (string)reader["ToolName"];
								if (!string.IsNullOrWhiteSpace(toolName))
									result.Add(toolName);
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error getting loaded tool names for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Marks a tool as loaded for an agent and returns true when the row was inserted, already
		/// existed, or a concurrent insert won the race. The name is trimmed first, so "  search "
		/// and "search" end up as the same row and match the trimmed lookup in
		/// RemoveLoadedToolAsync.
		/// </summary>
		public async Task<bool> AddLoadedToolAsync(Guid agentId, string toolName, string loadedBy = null, string reason = null)
		{
			toolName = toolName?.Trim();
			if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(toolName)) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					// The UPDLOCK, HOLDLOCK read of the agent's SkillToolLoadingVersion holds a
					// lock on that agent row until COMMIT, which makes concurrent calls for the
					// same agent wait and run the exists-check and insert one after another. With
					// XACT_ABORT ON, any runtime error rolls back the whole transaction instead of
					// leaving it open. For an existing row only GrantSourcesJson changes: a NULL
					// value is first replaced by {"SkillIds":[]} and then ExplicitLoad is set to
					// true, so LoadedBy, Reason and LoadedDate keep their first values.
					const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @lock int;
SELECT @lock=SkillToolLoadingVersion FROM [Ixrovik.Agents] WITH (UPDLOCK,HOLDLOCK) WHERE Id=@AgentId;
IF EXISTS (
	SELECT 1
	FROM [Ixrovik.Agents.LoadedTools]
	WHERE AgentId = @AgentId AND ToolName = @ToolName
)
BEGIN
    UPDATE [Ixrovik.Agents.LoadedTools] SET GrantSourcesJson=JSON_MODIFY(COALESCE(GrantSourcesJson,'{""SkillIds"":[]}'),'$.ExplicitLoad',CAST(1 AS bit)) WHERE AgentId=@AgentId AND ToolName=@ToolName;
	SELECT 1;
END
ELSE
BEGIN
	INSERT INTO [Ixrovik.Agents.LoadedTools]
		(Id, AgentId, ToolName, LoadedBy, Reason, LoadedDate)
	VALUES
		(@Id, @AgentId, @ToolName, @LoadedBy, @Reason, @LoadedDate);
	SELECT 1;
END;
COMMIT TRANSACTION;";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", Guid.NewGuid());
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@ToolName", toolName);
						command.Parameters.AddWithValue("@LoadedBy", (object)loadedBy ?? DBNull.Value);
						command.Parameters.AddWithValue("@Reason", (object)reason ?? DBNull.Value);
						command.Parameters.AddWithValue("@LoadedDate", DateTime.UtcNow);

						object result = await command.ExecuteScalarAsync();
						return result != null;
					}
				}
			}
			catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
			{
				return true;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error adding loaded tool '{toolName}' to agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Deletes the trimmed tool name for the agent; a blank name or empty agent id returns
		/// false with no query, and a name that matches no row also returns false.
		/// </summary>
		public async Task<bool> RemoveLoadedToolAsync(Guid agentId, string toolName)
		{
			toolName = toolName?.Trim();
			if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(toolName)) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
DELETE FROM [Ixrovik.Agents.LoadedTools]
WHERE AgentId = @AgentId
  AND ToolName = @ToolName";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@ToolName", toolName);
						int rows = await command.ExecuteNonQueryAsync();
						return rows > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error removing loaded tool '{toolName}' from agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns the agent's loaded memory ids with the most recently loaded first, skipping NULL
		/// ids.
		/// </summary>
		public async Task<List<Guid>> GetLoadedMemoryIdsAsync(Guid agentId)
		{
			try
			{
				List<Guid> result = new List<Guid>();
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					// Ordering by LoadedDate DESC works with AddLoadedMemoryAsync, which refreshes
					// LoadedDate on a repeat load, so reloading a memory moves it to the front of
					// this list.
					const string sql = @"
				SELECT MemoryId
				FROM [Ixrovik.Agents.LoadedMemories]
				WHERE AgentId = @AgentId
				ORDER BY LoadedDate DESC";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								if (reader["MemoryId"] != DBNull.Value)
									result.Add((Guid)reader["MemoryId"]);
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error getting loaded memory ids for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Inserts or refreshes the (agent, memory) link and returns true when the row now exists.
		/// A repeat call overwrites LoadedDate, LoadedBy and Reason with the new values, so passing
		/// null for loadedBy or reason clears the stored ones. Empty ids return false without a
		/// query.
		/// </summary>
		public async Task<bool> AddLoadedMemoryAsync(Guid agentId, Guid memoryId, string loadedBy = null, string reason = null)
		{
			if (agentId == Guid.Empty || memoryId == Guid.Empty) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
IF EXISTS (
	SELECT 1
	FROM [Ixrovik.Agents.LoadedMemories]
	WHERE AgentId = @AgentId AND MemoryId = @MemoryId
)
BEGIN
	UPDATE [Ixrovik.Agents.LoadedMemories]
	SET LoadedDate = @LoadedDate, LoadedBy = @LoadedBy, Reason = @Reason
	WHERE AgentId = @AgentId AND MemoryId = @MemoryId;
	SELECT 1;
END
ELSE
BEGIN
	INSERT INTO [Ixrovik.Agents.LoadedMemories]
		(Id, AgentId, MemoryId, LoadedBy, Reason, LoadedDate)
	VALUES
		(@Id, @AgentId, @MemoryId, @LoadedBy, @Reason, @LoadedDate);
	SELECT 1;
END";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", Guid.NewGuid());
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@MemoryId", memoryId);
						command.Parameters.AddWithValue("@LoadedBy", (object)loadedBy ?? DBNull.Value);
						command.Parameters.AddWithValue("@Reason", (object)reason ?? DBNull.Value);
						command.Parameters.AddWithValue("@LoadedDate", DateTime.UtcNow);

						object result = await command.ExecuteScalarAsync();
						return result != null;
					}
				}
			}
			catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
			{
				return true;
			}
			catch (SqlException ex) when (ex.Number == 547)
			{
				_traceLog.Warn<AgentRepository>($"Loaded memory {memoryId:D} no longer exists for agent {agentId:D}; skipping.");
				return false;
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error adding loaded memory {memoryId:D} to agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Deletes the link between an agent and a memory and reports whether any row went away;
		/// empty ids return false without touching the database.
		/// </summary>
		public async Task<bool> RemoveLoadedMemoryAsync(Guid agentId, Guid memoryId)
		{
			if (agentId == Guid.Empty || memoryId == Guid.Empty) return false;

			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
DELETE FROM [Ixrovik.Agents.LoadedMemories]
WHERE AgentId = @AgentId
  AND MemoryId = @MemoryId";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);
						command.Parameters.AddWithValue("@MemoryId", memoryId);
						int rows = await command.ExecuteNonQueryAsync();
						return rows > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error removing loaded memory {memoryId:D} from agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Sets Name without checking the current value and stamps UpdatedDate with UTC now.
		/// Returns false when no agent has this id. A null name is written as NULL.
		/// </summary>
		public async Task<bool> UpdateAgentNameAsync(Guid agentId, string name)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
                    UPDATE [Ixrovik.Agents] 
                    SET Name = @Name, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Name", (object)name ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						int result = await command.ExecuteNonQueryAsync();
						return result > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error updating agent chat name {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Compare-and-set on Name: the row is changed only if its current name still equals
		/// expectedName, so a false result means either the agent is missing or another writer
		/// changed the name first.
		/// </summary>
		public async Task<bool> UpdateAgentNameIfCurrentAsync(Guid agentId, string expectedName, string name)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
                    UPDATE [Ixrovik.Agents]
                    SET Name = @Name, UpdatedDate = @UpdatedDate
					WHERE Id = @Id
					  AND ((Name = @ExpectedName) OR (Name IS NULL AND @ExpectedName IS NULL))";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@ExpectedName", (object)expectedName ?? DBNull.Value);
						command.Parameters.AddWithValue("@Name", (object)name ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						int result = await command.ExecuteNonQueryAsync();
						return result > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error conditionally updating agent chat name {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Overwrites Description and UpdatedDate for one agent; false means no row had this id. A
		/// null description is stored as NULL.
		/// </summary>
		public async Task<bool> UpdateAgentDescriptionAsync(Guid agentId, string description)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
                    UPDATE [Ixrovik.Agents] 
                    SET Description = @Description, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						int result = await command.ExecuteNonQueryAsync();
						return result > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error updating agent chat description {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Overwrites Model and UpdatedDate for one agent; false means no row had this id.
		/// </summary>
		public async Task<bool> UpdateAgentModelAsync(Guid agentId, string model)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
					UPDATE [Ixrovik.Agents] 
					SET Model = @Model, UpdatedDate = @UpdatedDate
					WHERE Id = @Id";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Model", (object)model ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						int result = await command.ExecuteNonQueryAsync();
						return result > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error updating agent chat model {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Sets Mode and bumps ApprovalGeneration by one only when the mode value really changes.
		/// Returns false when no agent has this id.
		/// </summary>
		public async Task<bool> UpdateAgentModeAsync(Guid agentId, string mode)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					const string sql = @"
					UPDATE [Ixrovik.Agents]
					SET Mode = @Mode, UpdatedDate = @UpdatedDate,
						-- A real mode change invalidates approvals taken under the old mode (Auto, section 7).
						ApprovalGeneration = ApprovalGeneration + CASE WHEN ISNULL(Mode, N'') = ISNULL(@Mode, N'') THEN 0 ELSE 1 END
					WHERE Id = @Id";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", agentId);
						command.Parameters.AddWithValue("@Mode", (object)mode ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						int result = await command.ExecuteNonQueryAsync();
						return result > 0;
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error updating agent chat mode {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Updates the mode of every agent chat under a project.
		/// Closed and Cancelled chats are never modified.
		/// </summary>
		/// <param name="projectId">Project whose agent chats should be updated.</param>
		/// <param name="mode">New mode value.</param>
		/// <returns>Number of rows updated.</returns>
		public async Task<int> UpdateAgentModesForProjectAsync(Guid projectId, string mode)
		{
			// The count returned includes agents whose mode was already equal to the new one,
			// because SQL Server counts every row the WHERE clause matched, not just rows whose
			// values changed.
			try
			{
				using (SqlConnection connection = new SqlConnection(this._connectionString))
				{
					await connection.OpenAsync();
					// Each row compares its own old Mode, so within one call some agents may get a
					// new ApprovalGeneration and others keep theirs. Rows whose Status is NULL are
					// also left alone, since NULL NOT IN (...) does not evaluate to true.
					const string sql = @"
					UPDATE [Ixrovik.Agents]
					SET Mode = @Mode, UpdatedDate = @UpdatedDate,
						ApprovalGeneration = ApprovalGeneration + CASE WHEN ISNULL(Mode, N'') = ISNULL(@Mode, N'') THEN 0 ELSE 1 END
					WHERE ProjectId = @ProjectId
						AND Status NOT IN ('Closed', 'Cancelled')";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@ProjectId", projectId);
						command.Parameters.AddWithValue("@Mode", (object)mode ?? DBNull.Value);
						command.Parameters.AddWithValue("@UpdatedDate", DateTime.UtcNow);

						return await command.ExecuteNonQueryAsync();
					}
				}
			}
			catch (Exception ex)
			{
				this._traceLog.Error<AgentRepository>($"Error updating agent modes for project {projectId}", ex);
				throw;
			}
		}
	}
}
