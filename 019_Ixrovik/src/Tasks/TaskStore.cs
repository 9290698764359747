/*
 * Stores projects, project members, project properties, tasks, comments, dependencies and
 * attachments in SQL Server tables through ADO.NET. Each public method opens its own SqlConnection
 * from the stored connection string and disposes it when the method ends. A method runs one
 * parameterized command, or a short series of commands inside a local transaction. Most reads go
 * through the static Map helpers, which read columns by ordinal, so every SELECT must list its
 * columns in the order its mapper expects. Task creation takes a per-project number from the
 * project's sequence counter, and agent launches mark a task by writing a caller-chosen claim
 * token into AssignedAgentId, which a later release must match.
 */
using Ixrovik.Models;
using System;
using System.Data.SqlClient;
using System.Data;
using System.Linq;

namespace Ixrovik.Tasks
{
	/// <summary>
	/// The only instance state is the readonly connection string. Every method builds a fresh
	/// connection and fresh commands from it, so calls never share a connection or a transaction.
	/// </summary>
	public class TaskStore
	{
    /// <summary>
    /// Set once by the constructor and read by every method to open a new connection.
    /// </summary>
    private readonly string _connectionString;

		/// <summary>
		/// Stores the string as given without checking it. A malformed or unreachable string only
		/// shows up when a method first builds or opens a connection.
		/// </summary>
		public TaskStore(string connectionString)
		{
			_connectionString =	connectionString;
    }

		/// <summary>
		/// Inserts one project row and returns the same object it was given. CreatedAt and
		/// UpdatedAt are set in SQL with SYSUTCDATETIME() and are not read back. The defaults
		/// applied below to the prefix, the counter and the agent mode are also not copied onto the
		/// object, so it keeps whatever the caller put there.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.Project>	CreateProjectAsync(Ixrovik.Models.Project project)
    {
			using var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Projects]
					(ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, ExecutionUserId, ExecutionUserDisplayName, CreatedAt, UpdatedAt)
				VALUES
					(@ProjectId, @ParentProjectId, @Title, @Description, @Status, @TaskPrefix, @NextTaskSequence, @CostLimit, @CostUsed, @MaxConcurrentAgents, @DefaultAgentMode, @CreatedBy, @ExecutionUserId, @ExecutionUserDisplayName, SYSUTCDATETIME(), SYSUTCDATETIME());", connection);

			command.Parameters.AddWithValue("@ProjectId", project.ProjectId);
			// A C# null given to AddWithValue counts as a parameter that was never supplied, and
			// the command then fails. Every optional column is therefore sent as DBNull.Value, and
			// a null parent here leaves ParentProjectId NULL in the row.
			command.Parameters.AddWithValue("@ParentProjectId", project.ParentProjectId	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@Title", project.Title);
			command.Parameters.AddWithValue("@Description", (object)project.Description ?? System.DBNull.Value);
			command.Parameters.AddWithValue("@Status", project.Status);
			// A blank prefix is stored as "PRJ". MapProject and CreateTaskAsync fall back to the
			// same value for a NULL column, so keys such as "PRJ-1" come out whichever way the
			// prefix went missing.
			command.Parameters.AddWithValue("@TaskPrefix", string.IsNullOrWhiteSpace(project.TaskPrefix)	? "PRJ"	: project.TaskPrefix);
			// CreateTaskAsync hands out the counter's current value as the next task number, so
			// the counter must start at 1 or higher. A value of 0 or below is replaced by 1, which
			// makes the project's first task PREFIX-1.
			command.Parameters.AddWithValue("@NextTaskSequence", project.NextTaskSequence > 0 ? project.NextTaskSequence :	1);
			command.Parameters.AddWithValue("@CostLimit", project.CostLimit	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@CostUsed", project.CostUsed);
			command.Parameters.AddWithValue("@MaxConcurrentAgents", project.MaxConcurrentAgents);
			// A blank mode becomes "supervised", the same default MapProject uses when the column
			// is NULL.
			command.Parameters.AddWithValue("@DefaultAgentMode", string.IsNullOrWhiteSpace(project.DefaultAgentMode)	?	"supervised" : project.DefaultAgentMode);
			command.Parameters.AddWithValue("@CreatedBy", project.CreatedBy);
			command.Parameters.AddWithValue("@ExecutionUserId", (object)project.ExecutionUserId ?? System.DBNull.Value);
			command.Parameters.AddWithValue("@ExecutionUserDisplayName", (object)project.ExecutionUserDisplayName ?? System.DBNull.Value);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return project;
    }

		/// <summary>
		/// Returns the project with this id, or null when no row matches. SingleRow tells the
		/// provider that at most one row is wanted.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.Project?>	GetProjectAsync(System.Guid projectId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, ExecutionUserId, ExecutionUserDisplayName, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);

			if (await reader.ReadAsync())
      {
				return	MapProject(reader);
      }

			return	null;
    }

		/// <summary>
		/// Returns the projects this user reaches through a User membership row or through any of
		/// the given roles, newest first. DISTINCT merges the repeats that the join produces when
		/// several membership rows point at one project. For example, one User row plus two
		/// matching Role rows give three joined rows but a single project in the result.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.Project>> GetProjectsForUserAsync(string username, System.Collections.Generic.IEnumerable<string> roleNames)
    {
      // Blank role names are dropped and duplicates are removed regardless of case. For example,
      // ["Dev", "dev", " "] becomes one role and one @Role parameter, and a null list becomes an
      // empty one.
      var	roles	= roleNames?.Where(r => !string.IsNullOrWhiteSpace(r)) .Distinct(System.StringComparer.OrdinalIgnoreCase) .ToList() ?? new System.Collections.Generic.List<string>();
			var projects = new System.Collections.Generic.List<Ixrovik.Models.Project>();

			using var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand();
			command.Connection = connection;
			// A null username is sent as an empty string rather than DBNull, so the User clause
			// compares against '' instead of failing for a missing parameter.
			command.Parameters.AddWithValue("@Username", username	?? string.Empty);

			string finalQuery;
			// With no roles the IN list would be empty, and SQL Server rejects IN (). The query
			// without the Role clause is used instead.
			if (roles.Count == 0)
			{
				finalQuery = @"
						SELECT DISTINCT p.ProjectId, p.ParentProjectId, p.Title, p.Description, p.Status, p.TaskPrefix, p.NextTaskSequence, p.CostLimit, p.CostUsed, p.MaxConcurrentAgents, p.DefaultAgentMode, p.CreatedBy, p.ExecutionUserId, p.ExecutionUserDisplayName, p.CreatedAt, p.UpdatedAt
						FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
						INNER JOIN [dbo].[Ixrovik.Tasks.ProjectMembers] m WITH (NOLOCK)
							ON m.ProjectId = p.ProjectId
						WHERE (m.MemberType = 'User' AND m.MemberIdentifier = @Username)
						ORDER BY p.CreatedAt DESC;";
			}
			else
			{
				var roleParams	= new System.Collections.Generic.List<string>();
				// Each role gets its own numbered parameter (@Role0, @Role1, …). Only these
				// generated names are spliced into the SQL text, while the role strings themselves
				// travel as parameter values.
				for (int i = 0; i < roles.Count; i++)
				{
					var paramName =	"@Role" + i.ToString();
					roleParams.Add(paramName);
					command.Parameters.AddWithValue(paramName, roles[i]);
				}

				// For two roles the spliced clause reads IN (@Role0, @Role1). The names in the
				// list match the parameters added just above.
				finalQuery = $@"
				SELECT DISTINCT p.ProjectId, p.ParentProjectId, p.Title, p.Description, p.Status, p.TaskPrefix, p.NextTaskSequence, p.CostLimit, p.CostUsed, p.MaxConcurrentAgents, p.DefaultAgentMode, p.CreatedBy, p.ExecutionUserId, p.ExecutionUserDisplayName, p.CreatedAt, p.UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Tasks.ProjectMembers] m WITH (NOLOCK)
					ON m.ProjectId = p.ProjectId
				WHERE
					(m.MemberType = 'User' AND m.MemberIdentifier = @Username)
					OR
					(m.MemberType = 'Role' AND m.MemberIdentifier IN ({string.Join(", ", roleParams)}))
				ORDER BY p.CreatedAt DESC;";
			}

			command.CommandText = finalQuery;

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				projects.Add(MapProject(reader));
      }

			return	projects;
    }

		/// <summary>
		/// Returns every project with no membership filter, newest first. The column list matches
		/// the one MapProject expects.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.Project>> GetAllProjectsAsync()
    {
			var projects = new System.Collections.Generic.List<Ixrovik.Models.Project>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, ExecutionUserId, ExecutionUserDisplayName, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				ORDER BY CreatedAt DESC;", connection);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				projects.Add(MapProject(reader));
      }

			return	projects;
    }

		/// <summary>
		/// Deletes only the row in the projects table. Members, properties, tasks and project
		/// dependency rows are not touched by this command.
		/// RemoveProjectDependenciesForProjectsAsync clears dependency rows separately.
		/// </summary>
		public	async System.Threading.Tasks.Task DeleteProjectAsync(System.Guid projectId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new	SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks.Projects] WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Deletes every project dependency row in which any of the given projects appears on
		/// either side, so no remaining row names them as dependent or as dependency. Null or empty
		/// input returns before a connection is opened.
		/// </summary>
		public	async System.Threading.Tasks.Task RemoveProjectDependenciesForProjectsAsync(System.Collections.Generic.IReadOnlyCollection<System.Guid> projectIds)
    {
			if (projectIds == null || projectIds.Count == 0)
      {
				return;
      }

			using var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand();
			command.Connection = connection;
			// AddGuidListParameters drops repeated ids, so ids {A, B, A} produce @ProjectId0 and
			// @ProjectId1. The same name list feeds both IN clauses below, so each parameter is
			// used twice in one statement.
			var	projectParamNames	= AddGuidListParameters(command, "@ProjectId", projectIds);

			command.CommandText = $@"
					DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
					WHERE ProjectId IN ({string.Join(", ", projectParamNames)})
					   OR DependsOnProjectId IN ({string.Join(", ", projectParamNames)});";

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Reports whether any project names this one as its parent. SELECT TOP 1 1 returns a
		/// single 1 when a child exists and no row otherwise. ExecuteScalarAsync gives null for no
		/// row, which maps to false.
		/// </summary>
		public	async System.Threading.Tasks.Task<bool> HasChildProjectsAsync(System.Guid projectId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ParentProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			await connection.OpenAsync();
      var	result	= await command.ExecuteScalarAsync();
			// The DBNull check guards the scalar as well, so only a real value counts as a child.
			return	result != null && result != System.DBNull.Value;
    }

		/// <summary>
		/// Treats the two limits differently. CostLimit is always overwritten, so a null costLimit
		/// clears the limit to NULL, while a null maxConcurrentAgents keeps the stored value
		/// through COALESCE. For example, (null, 3) removes the cost limit and sets the agent cap
		/// to 3, and (50, null) sets the limit to 50 and keeps the cap.
		/// </summary>
		public	async System.Threading.Tasks.Task UpdateProjectLimitsAsync(System.Guid projectId, decimal? costLimit, int? maxConcurrentAgents)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostLimit = @CostLimit,
					MaxConcurrentAgents = COALESCE(@MaxConcurrentAgents, MaxConcurrentAgents),
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@CostLimit", (object?)costLimit ?? System.DBNull.Value);
			command.Parameters.AddWithValue("@MaxConcurrentAgents",	(object?)maxConcurrentAgents ?? System.DBNull.Value);
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Title, Description, CostLimit and both execution-user columns are written exactly as
		/// passed, so null overwrites them: Title becomes empty and the others become NULL. Only
		/// Status and DefaultAgentMode keep their stored values when null, through COALESCE. A
		/// caller changing one field must pass the current values for the overwritten ones.
		/// </summary>
		public	async System.Threading.Tasks.Task UpdateProjectAsync(System.Guid projectId, string title, string description, decimal? costLimit, string? status, string	defaultAgentMode = null, string executionUserId = null, string executionUserDisplayName = null)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET Title = @Title,
					Description = @Description,
					CostLimit = @CostLimit,
					Status = COALESCE(@Status, Status),
					DefaultAgentMode = COALESCE(@DefaultAgentMode, DefaultAgentMode),
					ExecutionUserId = @ExecutionUserId,
					ExecutionUserDisplayName = @ExecutionUserDisplayName,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId",	projectId);
			// A null title is stored as an empty string, never as NULL.
			command.Parameters.AddWithValue("@Title",	title	?? string.Empty);
			command.Parameters.AddWithValue("@Description",	description	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@CostLimit", (object?)costLimit ?? System.DBNull.Value);
			command.Parameters.AddWithValue("@Status", status	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@DefaultAgentMode", defaultAgentMode	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@ExecutionUserId", executionUserId	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@ExecutionUserDisplayName", executionUserDisplayName	?? (object)System.DBNull.Value);
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Writes the status and bumps UpdatedAt, and nothing else. Unlike UpdateProjectAsync, a
		/// null status is not skipped here: it is stored as "Active".
		/// </summary>
		public	async System.Threading.Tasks.Task UpdateProjectStatusAsync(System.Guid projectId, string status)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET Status = @Status,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId",	projectId);
			command.Parameters.AddWithValue("@Status", status	?? "Active");
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		public	async System.Threading.Tasks.Task AddProjectCostAsync(System.Guid projectId, decimal costDelta)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostUsed = CostUsed + @CostDelta,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@CostDelta",	costDelta);
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Returns all properties of one project in ascending key order. An unknown project gives
		/// an empty list.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.ProjectProperty>> GetProjectPropertiesAsync(System.Guid projectId)
    {
			var properties = new System.Collections.Generic.List<Ixrovik.Models.ProjectProperty>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT PropertyId, ProjectId, PropertyKey, ValueType, StringValue, ItemCollectionId, CreatedBy, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY PropertyKey ASC;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				properties.Add(MapProjectProperty(reader));
      }

			return	properties;
    }

		public	async System.Threading.Tasks.Task<Ixrovik.Models.ProjectProperty?> GetProjectPropertyByKeyAsync(System.Guid projectId, string propertyKey)
    {
			// A blank key returns null without opening a connection.
			if (string.IsNullOrWhiteSpace(propertyKey))
			{
				return	null;
			}

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT PropertyId, ProjectId, PropertyKey, ValueType, StringValue, ItemCollectionId, CreatedBy, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId AND PropertyKey = @PropertyKey;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			// Trim strips only outer whitespace, so " color " is looked up as "color", while inner
			// spaces stay part of the key. Whether case matters depends on the column's collation.
			command.Parameters.AddWithValue("@PropertyKey", propertyKey.	Trim());
			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapProjectProperty(reader);
      }

			return	null;
    }

		/// <summary>
		/// Applies the same blank-key guard and trimming as GetProjectPropertyByKeyAsync. Deleting
		/// a key that does not exist affects no rows and raises nothing.
		/// </summary>
		public	async System.Threading.Tasks.Task DeleteProjectPropertyAsync(System.Guid projectId, string propertyKey)
		{
			if (string.IsNullOrWhiteSpace(propertyKey))
			{
				return;
			}

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(
				@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectProperties]
				WHERE ProjectId = @ProjectId AND PropertyKey = @PropertyKey;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@PropertyKey",	propertyKey.	Trim());
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Inserts or updates each input, keyed on ProjectId plus PropertyKey, inside one
		/// transaction. Either every property in the batch is saved or, if any MERGE fails, none
		/// are. Null or empty input returns before a connection is opened.
		/// </summary>
		public	async System.Threading.Tasks.Task UpsertProjectPropertiesAsync(System.Guid projectId, System.Collections.Generic.IReadOnlyCollection<Ixrovik.Models.ProjectPropertyUpsertInput> properties, string username)
    {
			if (properties == null || properties.Count == 0)
      {
				return;
      }

			using	var connection = new SqlConnection(_connectionString);
			// The connection must be open before BeginTransaction. While the transaction is
			// pending, every command on this connection must be bound to it, which is why each
			// MERGE below receives tx.
			await connection.OpenAsync();
			using	var tx = connection.BeginTransaction();

			try
      {
				// A new command is built for each property. If the same key appears twice in one
				// batch, the first MERGE inserts the row and the second finds it within the same
				// transaction and updates it, so the later value wins.
				foreach	(var property in properties)
				{
					using	var command = new SqlCommand(
						@"
				MERGE [dbo].[Ixrovik.Tasks.ProjectProperties] AS target
				USING (
					SELECT
						@ProjectId AS ProjectId,
						@PropertyKey AS PropertyKey,
						@ValueType AS ValueType,
						@StringValue AS StringValue,
						@ItemCollectionId AS ItemCollectionId
				) AS source
				ON target.ProjectId = source.ProjectId
				   AND target.PropertyKey = source.PropertyKey
				WHEN MATCHED THEN
					UPDATE SET
						ValueType = source.ValueType,
						StringValue = source.StringValue,
						ItemCollectionId = source.ItemCollectionId,
						UpdatedAt = SYSUTCDATETIME()
				WHEN NOT MATCHED THEN
					INSERT (PropertyId, ProjectId, PropertyKey, ValueType, StringValue, ItemCollectionId, CreatedBy, CreatedAt, UpdatedAt)
					VALUES (NEWID(), source.ProjectId, source.PropertyKey, source.ValueType, source.StringValue, source.ItemCollectionId, @CreatedBy, SYSUTCDATETIME(), SYSUTCDATETIME());",
						connection,
						tx);

					command.Parameters.AddWithValue("@ProjectId", projectId);
					command.Parameters.AddWithValue("@PropertyKey", property.PropertyKey);
					command.Parameters.AddWithValue("@ValueType", property.ValueType);
					command.Parameters.AddWithValue("@StringValue", (object?)property.StringValue ?? System.DBNull.Value);
					command.Parameters.AddWithValue("@ItemCollectionId", (object?)property.ItemCollectionId ?? System.DBNull.Value);
					// @CreatedBy is used only by the INSERT branch. An existing property keeps its
					// original CreatedBy and CreatedAt, and only the value columns and UpdatedAt
					// change on a match.
					command.Parameters.AddWithValue("@CreatedBy", username	?? string.Empty);
					await command.ExecuteNonQueryAsync();
				}

				// Commit runs only after every MERGE in the loop has succeeded.
				tx.Commit();
      }
			catch
      {
				// Any failure rolls back the whole batch, and throw; rethrows the original
				// exception with its stack trace intact.
				tx.Rollback();
				throw;
      }
    }

		/// <summary>
		/// Returns both User and Role membership rows for the project, most recently added first.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.ProjectMember>>
    GetProjectMembersAsync(System.Guid projectId)
    {
			var members	= new System.Collections.Generic.List<Ixrovik.Models.ProjectMember>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT MemberId, ProjectId, MemberType, MemberIdentifier, Permission, AddedBy, AddedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY AddedAt DESC;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				members.Add(MapProjectMember(reader));
      }

			return	members;
    }

		/// <summary>
		/// Looks a membership row up by its own id rather than by project. Returns null when no row
		/// matches.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.ProjectMember?> GetProjectMemberAsync(System.Guid memberId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT MemberId, ProjectId, MemberType, MemberIdentifier, Permission, AddedBy, AddedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE MemberId = @MemberId;", connection);

			command.Parameters.AddWithValue("@MemberId", memberId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapProjectMember(reader);
      }

			return	null;
    }

		/// <summary>
		/// Inserts the membership row exactly as given. No lookup for an existing row with the same
		/// identifier is made here. AddedAt is set by SQL and is not copied back onto the returned
		/// object.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.ProjectMember>	AddProjectMemberAsync(Ixrovik.Models.ProjectMember member)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.ProjectMembers]
					(MemberId, ProjectId, MemberType, MemberIdentifier, Permission, AddedBy, AddedAt)
				VALUES
					(@MemberId, @ProjectId, @MemberType, @MemberIdentifier, @Permission, @AddedBy, SYSUTCDATETIME());", connection);

			command.Parameters.AddWithValue("@MemberId", member.MemberId);
			command.Parameters.AddWithValue("@ProjectId", member.ProjectId);
			command.Parameters.AddWithValue("@MemberType", member.MemberType);
			command.Parameters.AddWithValue("@MemberIdentifier", member.MemberIdentifier);
			command.Parameters.AddWithValue("@Permission", member.Permission);
			command.Parameters.AddWithValue("@AddedBy", member.AddedBy);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return member;
    }

		public	async System.Threading.Tasks.Task RemoveProjectMemberAsync(System.Guid memberId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new	SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WHERE MemberId = @MemberId;", connection);

			command.Parameters.AddWithValue("@MemberId", memberId);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Finds the highest permission the user holds on a project by combining the direct User
		/// row with every Role row that names one of the caller's roles. Returns null when no row
		/// applies. Matching is done in C# after reading all of the project's membership rows, so
		/// both comparisons ignore case whatever the column collation is.
		/// </summary>
		public	async System.Threading.Tasks.Task<string?>	GetUserPermissionAsync(System.Guid projectId, string username, System.Collections.Generic.IEnumerable<string> roleNames)
    {
      // Blank role names are dropped and the set ignores case, so a Role row "admins" matches a
      // caller role "Admins". A null role list behaves like an empty one, which leaves only the
      // User row able to apply.
      var	roles	= new	System.Collections.Generic.HashSet<string>((roleNames ?? System.Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)) ,	System.StringComparer.OrdinalIgnoreCase);
			string? best =	null;

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT MemberType, MemberIdentifier, Permission
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				// GetString throws on NULL, so all three columns must be non-null, the same
				// requirement MapProjectMember has.
				var memberType = reader.GetString(0);
				var memberIdentifier = reader.GetString(1);
				var permission = reader.GetString(2);

				// A row applies when it is the User row for this username or a Role row for one of
				// the caller's roles. A User row whose identifier happens to equal a role name
				// does not count as a role match.
				var applies = (string.Equals(memberType, "User", System.StringComparison.OrdinalIgnoreCase) &&	string.Equals(memberIdentifier, username, System.StringComparison.OrdinalIgnoreCase)) ||
											(string.Equals(memberType, "Role", System.StringComparison.OrdinalIgnoreCase) &&	roles.Contains(memberIdentifier));

				if (!applies)
				{
					continue;
				}

				// Each applying row can only raise the result. For example, a Viewer user row
				// followed by an Editor role row gives Viewer, then Editor. Owner is the top rank
				// in ChooseHigherPermission, so once it is reached no later row can change the
				// answer and the loop stops.
				best	= ChooseHigherPermission(best, permission);
				if	(string.Equals(best, "Owner", System.StringComparison.OrdinalIgnoreCase))
        {
					return	best;
        }
      }

			return	best;
    }

		/// <summary>
		/// Gives the task the next readable key of its project and inserts it, both in one
		/// transaction, so the counter increment and the new row commit or roll back together. The
		/// key is written onto the object passed in, which is then returned. If the project does
		/// not exist, an InvalidOperationException is thrown and nothing is saved.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskItem>	CreateTaskAsync(Ixrovik.Models.TaskItem task)
    {
			using	var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();

			using	var tx = connection.BeginTransaction();
			try
      {
				string taskPrefix;
				int sequenceNumber;

				using	var allocateCommand = new SqlCommand(
					@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects] WITH (UPDLOCK, ROWLOCK)
				SET NextTaskSequence = NextTaskSequence + 1
				OUTPUT inserted.TaskPrefix, inserted.NextTaskSequence - 1
				WHERE ProjectId = @ProjectId;",
						connection,
						tx);
				// The UPDATE increments the counter, and OUTPUT returns the value it held before.
				// A project at 5 yields sequence 5 and stores 6. The UPDLOCK and ROWLOCK hints
				// lock the project row until commit, so two creations in the same project wait for
				// each other and cannot receive the same number.
				allocateCommand.Parameters.AddWithValue("@ProjectId", task.ProjectId);

				using	(var reader = await allocateCommand.ExecuteReaderAsync(CommandBehavior.SingleRow))
				{
					// No output row means the project id matched nothing. The throw lands in the
					// catch below, which rolls back.
					if (!await reader.ReadAsync())
					{
						throw	new System.InvalidOperationException("Project not found while allocating task key");
					}

					// A NULL prefix falls back to "PRJ", the same default used by
					// CreateProjectAsync and MapProject.
					taskPrefix = reader.IsDBNull(0) ? "PRJ" : reader.GetString(0);
					sequenceNumber	= reader.GetInt32(1);
				}

				// For example, prefix "WEB" and sequence 12 give the key "WEB-12".
				task.TaskKey	= $"{taskPrefix}-{sequenceNumber}";

				using	var command = new SqlCommand(
					@"
				INSERT INTO [dbo].[Ixrovik.Tasks]
					(TaskId, TaskKey, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, AssignedAgentId, Priority, DueDate, SortOrder, ResultData, CreatedBy, CreatedAt, UpdatedAt)
				VALUES
					(@TaskId, @TaskKey, @ProjectId, @ParentTaskId, @TaskType, @Title, @Description, @Status, @AssigneeType, @AssigneeId, @AssignedAgentId, @Priority, @DueDate, @SortOrder, @ResultData, @CreatedBy, SYSUTCDATETIME(), SYSUTCDATETIME());",
						connection,
						tx);

				// This insert runs on the same connection and transaction as the counter update,
				// so the number is used up only if the insert also succeeds.
				command.Parameters.AddWithValue("@TaskId", task.TaskId);
				command.Parameters.AddWithValue("@TaskKey", task.TaskKey);
				command.Parameters.AddWithValue("@ProjectId", task.ProjectId);
				command.Parameters.AddWithValue("@ParentTaskId", task.ParentTaskId	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@TaskType", task.TaskType	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@Title",	task.Title);
				command.Parameters.AddWithValue("@Description", task.Description	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@Status", task.Status);
				command.Parameters.AddWithValue("@AssigneeType", task.AssigneeType	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@AssigneeId", task.AssigneeId	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@AssignedAgentId", task.AssignedAgentId	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@Priority", task.Priority	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@DueDate", task.DueDate	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@SortOrder", task.SortOrder);
				command.Parameters.AddWithValue("@ResultData", task.ResultData	?? (object)System.DBNull.Value);
				command.Parameters.AddWithValue("@CreatedBy", task.CreatedBy);

				await command.ExecuteNonQueryAsync();
				// Commit makes the new counter value and the task row visible at the same moment.
				tx.Commit();
      }
			catch
      {
				// Rollback also undoes the counter increment, so a failed insert does not use up a
				// number.
				tx.Rollback();
				throw;
      }

			// Only TaskKey is filled in by this method. CreatedAt and UpdatedAt on the returned
			// object are not refreshed from the row.
			return	task;
    }

		/// <summary>
		/// Returns every task of one project, including subtasks and Plan tasks. They are ordered
		/// by SortOrder, and tasks with equal SortOrder come most recently updated first.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskItem>> GetTasksForProjectAsync(System.Guid projectId)
    {
			var tasks = new System.Collections.Generic.List<Ixrovik.Models.TaskItem>();

			using	var connection = new SqlConnection(_connectionString);
			// The columns follow MapTask's ordinals, with AssignedAgentId at 16 and TaskKey at 17.
			// Reordering this list without changing MapTask would put values into the wrong
			// properties or fail on a type mismatch.
			using var command = new SqlCommand(@"
				SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
					   ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY SortOrder ASC, UpdatedAt DESC;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				tasks.Add(MapTask(reader));
      }

			return	tasks;
    }

		/// <summary>
		/// Batch form of GetTasksForProjectAsync: one query for many projects. Rows are grouped by
		/// ProjectId and then ordered as in the single-project query. Null or empty input returns
		/// an empty list without touching the database.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskItem>> GetTasksForProjectsAsync(System.Collections.Generic.IReadOnlyCollection<System.Guid> projectIds)
    {
			if (projectIds == null || projectIds.Count == 0)
      {
				return	new	System.Collections.Generic.List<Ixrovik.Models.TaskItem>();
      }

			var tasks	= new System.Collections.Generic.List<Ixrovik.Models.TaskItem>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand();
			command.Connection = connection;
			// Each distinct id becomes its own parameter. SQL Server allows at most 2100
			// parameters per request, which bounds how many distinct ids one call can pass.
			var	projectParamNames	= AddGuidListParameters(command,	"@ProjectId", projectIds);

			command.CommandText = $@"
					SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
						   ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey
					FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
					WHERE ProjectId IN ({string.Join(", ", projectParamNames)})
					ORDER BY ProjectId ASC, SortOrder ASC, UpdatedAt DESC;";

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				tasks.Add(MapTask(reader));
      }

			return	tasks;
    }

		/// <summary>
		/// Returns one task by id in the MapTask column order, or null when no row matches.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskItem?> GetTaskAsync(System.Guid taskId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
					   ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE TaskId = @TaskId;", connection);

			command.Parameters.AddWithValue("@TaskId", taskId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapTask(reader);
      }

			return	null;
    }

		/// <summary>
		/// Finds the project's Plan task; if there are several, the one updated most recently wins.
		/// ExecuteScalarAsync gives null when no row matches, and that becomes a null Guid?.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Guid?> GetPlanTaskIdAsync(System.Guid projectId)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT TOP 1 TaskId
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				  AND TaskType = 'Plan'
				ORDER BY UpdatedAt DESC;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			await connection.OpenAsync();
			var result = await command.ExecuteScalarAsync();
			if (result == null || result == System.DBNull.Value)
			{
				return	null;
			}

			return	(System.Guid)result;
		}

		/// <summary>
		/// Applies a partial update. For most fields, a null in the request keeps the stored value
		/// through COALESCE, so this path cannot set those fields to NULL. The assignee fields
		/// follow their own clearing rule, built below. Returns the status before and after the
		/// update, or null when no task has this id.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskUpdateResult?> UpdateTaskAsync(Ixrovik.Models.UpdateTaskRequest update)
		{
			// Blank assignee values become null and other values are trimmed. So "  " counts as
			// not given, and " bot-1 " is sent as "bot-1".
			var normalizedAssigneeType = string.IsNullOrWhiteSpace(update.AssigneeType)	? null	: update.AssigneeType.	Trim();
			var normalizedAssigneeId = string.IsNullOrWhiteSpace(update.AssigneeId)	? null	: update.AssigneeId.	Trim();
			// && binds tighter than ||, so the assignee is cleared in two cases. The first is an
			// AssigneeId that was supplied but blank. The second is a supplied AssigneeType that
			// is not "Agent" with no usable AssigneeId. Examples: AssigneeId "" clears; type
			// "user" with no id clears; type "Agent" with no id does not clear; type "user" with
			// id "alice" does not clear and sets both fields.
			var clearAssignee = update.AssigneeId != null && normalizedAssigneeId == null || (update.AssigneeType	!= null && !string.Equals(normalizedAssigneeType,	"Agent", StringComparison.	OrdinalIgnoreCase) && normalizedAssigneeId == null);

			using	var connection = new SqlConnection(_connectionString);
			// Inside the UPDATE, column names on the right side of SET read the stored values from
			// before this statement. An explicit @AssignedAgentId wins over @ClearAssignee for
			// both AssigneeType and AssignedAgentId. A non-Agent type drops the agent claim. An
			// Agent type with a different AssigneeId, compared through LOWER, also drops it. For
			// example, a task held by "bot-1" keeps its AssignedAgentId when the request names
			// "BOT-1" but loses it when the request names "bot-2". OUTPUT copies the old and new
			// status into @Updated for the final SELECT.
			using var command = new SqlCommand(@"
				DECLARE @NormalizedAssigneeType NVARCHAR(50) = NULLIF(LTRIM(RTRIM(@AssigneeType)), '');
				DECLARE @NormalizedAssigneeId NVARCHAR(255) = NULLIF(LTRIM(RTRIM(@AssigneeId)), '');
				DECLARE @Updated TABLE
				(
					PreviousStatus NVARCHAR(50) NULL,
					CurrentStatus NVARCHAR(50) NULL
				);

				UPDATE [dbo].[Ixrovik.Tasks]
				SET
					TaskType = COALESCE(@TaskType, TaskType),
					Title = COALESCE(@Title, Title),
					Description = COALESCE(@Description, Description),
					Status = COALESCE(@Status, Status),
					AssigneeType = CASE
						WHEN @AssignedAgentId IS NOT NULL THEN 'Agent'
						WHEN @ClearAssignee = 1 THEN NULL
						ELSE COALESCE(@NormalizedAssigneeType, AssigneeType)
					END,
					AssigneeId = CASE
						WHEN @ClearAssignee = 1 THEN NULL
						ELSE COALESCE(@NormalizedAssigneeId, AssigneeId)
					END,
					Priority = COALESCE(@Priority, Priority),
					DueDate = COALESCE(@DueDate, DueDate),
					SortOrder = COALESCE(@SortOrder, SortOrder),
					ResultData = COALESCE(@ResultData, ResultData),
					ParentTaskId = COALESCE(@ParentTaskId, ParentTaskId),
					AssignedAgentId = CASE
						WHEN @AssignedAgentId IS NOT NULL THEN @AssignedAgentId
						WHEN @ClearAssignee = 1 THEN NULL
						WHEN @NormalizedAssigneeType IS NOT NULL AND @NormalizedAssigneeType <> 'Agent' THEN NULL
						WHEN @NormalizedAssigneeType = 'Agent'
							AND @NormalizedAssigneeId IS NOT NULL
							AND (
								AssigneeType IS NULL
								OR AssigneeType <> 'Agent'
								OR LOWER(COALESCE(AssigneeId, '')) <> LOWER(@NormalizedAssigneeId)
							) THEN NULL
						ELSE AssignedAgentId
					END,
					UpdatedAt = SYSUTCDATETIME()
				OUTPUT deleted.Status, inserted.Status
					INTO @Updated (PreviousStatus, CurrentStatus)
				WHERE TaskId = @TaskId;

				SELECT TOP 1 PreviousStatus, CurrentStatus
				FROM @Updated;", connection);

			command.Parameters.AddWithValue("@TaskId",	update.TaskId);
			command.Parameters.AddWithValue("@TaskType",	update.TaskType	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@Title", update.Title	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@Description", update.Description	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@Status", update.Status	?? (object)DBNull.Value);
			// The values are already trimmed in C#. The SQL trims them again and turns '' into
			// NULL, so both layers handle blank input the same way.
			command.Parameters.AddWithValue("@AssigneeType", normalizedAssigneeType	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@AssigneeId", normalizedAssigneeId	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@Priority",	update.Priority	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@DueDate", update.DueDate	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@SortOrder",	update.SortOrder	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@ResultData",	update.ResultData	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@ParentTaskId", update.ParentTaskId	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@AssignedAgentId",	update.AssignedAgentId	?? (object)DBNull.Value);
			// Sent as a bit. It is true only in the two cases worked out for clearAssignee above.
			command.Parameters.AddWithValue("@ClearAssignee", clearAssignee);
			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			// @Updated holds one row per updated task, and TaskId matches at most one row. An
			// empty result therefore means the id matched nothing, and null is returned.
			if (await reader.ReadAsync())
			{
				return	new Ixrovik.Models.TaskUpdateResult
				{
					PreviousStatus = reader["PreviousStatus"] as string,
					CurrentStatus =	reader["CurrentStatus"] as string
				};
			}

			return	null;
		}

		public	async System.Threading.Tasks.Task<bool> TryClaimTaskForLaunchAsync(System.Guid taskId, System.Guid claimToken)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE t
				SET
					Status = 'InProgress',
					AssignedAgentId = @ClaimToken,
					UpdatedAt = SYSUTCDATETIME()
				FROM [dbo].[Ixrovik.Tasks] t
				WHERE t.TaskId = @TaskId
				  AND (t.Status = 'Todo' OR t.Status = 'InProgress')
				  AND ISNULL(t.TaskType, 'Task') <> 'Plan'
				  AND t.AssigneeType = 'Agent'
				  AND t.AssigneeId IS NOT NULL
				  AND LTRIM(RTRIM(t.AssigneeId)) <> ''
				  AND t.AssignedAgentId IS NULL
				  AND NOT EXISTS (
					  SELECT 1
					  FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
					  INNER JOIN [dbo].[Ixrovik.Tasks] blocker WITH (NOLOCK)
					      ON blocker.TaskId = d.DependsOnTaskId
					  WHERE d.TaskId = t.TaskId
					    AND d.DependencyType = 'BlockedBy'
					    AND blocker.Status <> 'Done'
				  );", connection);

			// The token can be any Guid the caller chooses. ReleaseTaskClaimAsync must be given
			// the same value, because it acts only while AssignedAgentId still equals it.
			command.Parameters.AddWithValue("@TaskId",	taskId);
			command.Parameters.AddWithValue("@ClaimToken",	claimToken);
			await connection.OpenAsync();
			var rows = await command.ExecuteNonQueryAsync();
			// Zero rows covers every refusal alike: unknown task, wrong status or assignee, an
			// existing claim, or an unfinished blocker.
			return	rows > 0;
		}

		/// <summary>
		/// Clears the claim and records an outcome only while the task still carries this token. If
		/// the token was replaced or already cleared, zero rows change and nothing reports it.
		/// Status defaults to "Failed", and passing null for status or resultData keeps the stored
		/// value through COALESCE.
		/// </summary>
		public	async System.Threading.Tasks.Task ReleaseTaskClaimAsync(System.Guid taskId, System.Guid claimToken, string status = "Failed", string resultData = null)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks]
				SET
					AssignedAgentId = NULL,
					Status = COALESCE(@Status, Status),
					ResultData = COALESCE(@ResultData, ResultData),
					UpdatedAt = SYSUTCDATETIME()
				WHERE TaskId = @TaskId
				  AND AssignedAgentId = @ClaimToken;", connection);

			command.Parameters.AddWithValue("@TaskId", taskId);
			command.Parameters.AddWithValue("@ClaimToken", claimToken);
			command.Parameters.AddWithValue("@Status", status	?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@ResultData",	resultData	?? (object)DBNull.Value);
			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Runs the recursive delete inside one transaction, so a task and its whole subtree are
		/// removed together. There is no catch block. If any step throws, the using declaration
		/// disposes the uncommitted transaction, and disposing it rolls every delete back.
		/// </summary>
		public	async System.Threading.Tasks.Task DeleteTaskAsync(System.Guid taskId)
    {
			using	var connection = new SqlConnection(_connectionString);
			await connection.OpenAsync();
			
			using	var tx = connection.BeginTransaction();
			await DeleteTaskAsyncInternal(taskId, connection, tx);
			tx.Commit();
    }

		/// <summary>
		/// Removes the task, all its descendants through ParentTaskId, their dependency rows in
		/// both directions, and their links from Ixrovik.Agents, all inside the caller's
		/// transaction.
		/// </summary>
		private	async System.Threading.Tasks.Task DeleteTaskAsyncInternal(System.Guid taskId, SqlConnection connection, SqlTransaction transaction)
    {
			// Delete child tasks first (tasks with ParentTaskId pointing to this task)
			var childTaskIds = new System.Collections.Generic.List<System.Guid>();
			using	(var cmd	= new SqlCommand(@"SELECT TaskId FROM [dbo].[Ixrovik.Tasks] WHERE ParentTaskId = @TaskId;", connection, transaction))
			{
				// The query runs inside the caller's transaction, so it sees child rows even while
				// earlier deletes in the same transaction are still uncommitted.
				cmd.Parameters.AddWithValue("@TaskId", taskId);
				using	var reader = await cmd.ExecuteReaderAsync();
				while (await reader.ReadAsync())
        {
					childTaskIds.Add((System.Guid)reader.GetGuid(0));
        }
			}

			// Recursion starts only after the reader above has been disposed. A new command on
			// this connection while a reader was still open would fail unless multiple active
			// result sets were enabled. Deletion is depth-first, so a chain A→B→C removes C, then
			// B, then A, and a row is never deleted while a child still names it as parent.
			foreach	(var childTaskId in childTaskIds)
      {
				await DeleteTaskAsyncInternal(childTaskId,	connection, transaction);
      }

			// Delete dependencies
			using	(var	cmd	= new SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies] WHERE DependsOnTaskId = @TaskId OR TaskId = @TaskId;", connection, transaction))
			{
				// Removing rows where the task is on either side leaves no dependency row that
				// names a deleted task as dependent or as blocker.
				cmd.Parameters.AddWithValue("@TaskId", taskId);
				await cmd.ExecuteNonQueryAsync();
			}

			// Unassign any agents from this task
			using	(var	cmd	= new SqlCommand(@"UPDATE [dbo].[Ixrovik.Agents] SET TaskId = NULL WHERE TaskId = @TaskId;", connection, transaction))
			{
				// Agent rows themselves stay; only their TaskId link to this task is set to NULL.
				cmd.Parameters.AddWithValue("@TaskId", taskId);
				await cmd.ExecuteNonQueryAsync();
			}

			// Delete the task itself
			using	(var	cmd	= new SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks] WHERE TaskId = @TaskId;", connection, transaction))
			{
				cmd.Parameters.AddWithValue("@TaskId", taskId);
				await	cmd.ExecuteNonQueryAsync();
			}
    }

		/// <summary>
		/// Returns the same figure as GetRunningAgentCountAsync: InProgress agent tasks of the
		/// project whose AssignedAgentId joins to an agent row with Status Running. COUNT(1) and
		/// COUNT(*) count rows the same way.
		/// </summary>
		public	async System.Threading.Tasks.Task<int>	CountRunningAgentTasksAsync(System.Guid projectId)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT COUNT(1)
				FROM [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
				INNER JOIN [Ixrovik.Agents] a WITH (NOLOCK)
					ON a.Id = t.AssignedAgentId
				WHERE t.ProjectId = @ProjectId
				  AND t.AssigneeType = 'Agent'
				  AND t.Status = 'InProgress'
				  AND a.Status = 'Running';", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			await connection.OpenAsync();
			// COUNT returns exactly one int row even when nothing matches. The ?? 0 fallback
			// applies only if the scalar is null, and a project with no running agents returns 0.
			return	(int)(await command.ExecuteScalarAsync() ?? 0);
		}

		/// <summary>
		/// Inserts the comment as given. CreatedAt is set in SQL and is not copied onto the
		/// returned object.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskComment>	AddCommentAsync(Ixrovik.Models.TaskComment comment)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Comments]
					(CommentId, TaskId, Text, Author, AuthorDisplayName, CreatedAt)
				VALUES
					(@CommentId, @TaskId, @Text, @Author, @AuthorDisplayName, SYSUTCDATETIME());", connection);

			command.Parameters.AddWithValue("@CommentId", comment.CommentId);
			command.Parameters.AddWithValue("@TaskId",	comment.TaskId);
			command.Parameters.AddWithValue("@Text", comment.Text);
			command.Parameters.AddWithValue("@Author", comment.Author);
			command.Parameters.AddWithValue("@AuthorDisplayName",	comment.AuthorDisplayName	?? (object)System.DBNull.Value);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return comment;
    }

		/// <summary>
		/// Returns all comments of a task, newest first, in the column order MapComment reads.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskComment>>
    GetCommentsAsync(System.Guid taskId)
    {
			var comments = new System.Collections.Generic.List<Ixrovik.Models.TaskComment>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT CommentId, TaskId, Text, Author, AuthorDisplayName, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.Comments] WITH (NOLOCK)
				WHERE TaskId = @TaskId
				ORDER BY CreatedAt DESC;", connection);

			command.Parameters.AddWithValue("@TaskId", taskId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				comments.Add(MapComment(reader));
      }

			return	comments;
    }

		/// <summary>
		/// Returns one comment by id, or null when no row matches.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskComment?>	GetCommentAsync(System.Guid commentId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT CommentId, TaskId, Text, Author, AuthorDisplayName, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.Comments] WITH (NOLOCK)
				WHERE CommentId = @CommentId;", connection);

			command.Parameters.AddWithValue("@CommentId", commentId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapComment(reader);
      }

			return	null;
    }

		public	async System.Threading.Tasks.Task DeleteCommentAsync(System.Guid commentId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks.Comments] WHERE CommentId = @CommentId;", connection);

			command.Parameters.AddWithValue("@CommentId", commentId);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Inserts the project link as given. The DependencyType text is stored exactly as passed.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.ProjectDependency>	AddProjectDependencyAsync(Ixrovik.Models.ProjectDependency	dependency)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.ProjectDependencies]
					(ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt)
				VALUES
					(@ProjectDependencyId, @ProjectId, @DependsOnProjectId, @DependencyType, @CreatedBy, SYSUTCDATETIME());", connection);

			command.Parameters.AddWithValue("@ProjectDependencyId", dependency.ProjectDependencyId);
			command.Parameters.AddWithValue("@ProjectId",	dependency.ProjectId);
			command.Parameters.AddWithValue("@DependsOnProjectId", dependency.DependsOnProjectId);
			command.Parameters.AddWithValue("@DependencyType", dependency.DependencyType);
			// A null CreatedBy is stored as an empty string. That matters because
			// MapProjectDependency reads the column without a NULL check.
			command.Parameters.AddWithValue("@CreatedBy",	dependency.CreatedBy	?? string.Empty);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return dependency;
    }

		/// <summary>
		/// Returns only the links in which this project is the dependent side (ProjectId). Links in
		/// which it is DependsOnProjectId come from GetDependentProjectIdsAsync.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.ProjectDependency>> GetProjectDependenciesForProjectAsync(System.Guid projectId)
    {
			var dependencies = new System.Collections.Generic.List<Ixrovik.Models.ProjectDependency>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId",	projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				dependencies.Add(MapProjectDependency(reader));
      }

			return	dependencies;
    }

		/// <summary>
		/// Batch form of the single-project read. Only rows whose ProjectId is in the list are
		/// returned. A link whose DependsOnProjectId is in the list but whose ProjectId is not is
		/// left out, whereas RemoveProjectDependenciesForProjectsAsync matches on both columns.
		/// Null or empty input returns an empty list.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.ProjectDependency>> GetProjectDependenciesForProjectsAsync(System.Collections.Generic.IReadOnlyCollection<System.Guid> projectIds)
    {
			if (projectIds == null || projectIds.Count == 0)
      {
				return	new	System.Collections.Generic.List<Ixrovik.Models.ProjectDependency>();
      }

			var dependencies = new System.Collections.Generic.List<Ixrovik.Models.ProjectDependency>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand();
			command.Connection = connection;
			var	projectParamNames	= AddGuidListParameters(command,	"@ProjectId", projectIds);

			command.CommandText = $@"
					SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
					FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
					WHERE ProjectId IN ({string.Join(", ", projectParamNames)});";

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				dependencies.Add(MapProjectDependency(reader));
      }

			return	dependencies;
    }

		/// <summary>
		/// Returns one project link by its own id, or null when no row matches.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.ProjectDependency?>	GetProjectDependencyAsync(System.Guid projectDependencyId)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE ProjectDependencyId = @ProjectDependencyId;", connection);

			command.Parameters.AddWithValue("@ProjectDependencyId", projectDependencyId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapProjectDependency(reader);
      }

			return	null;
		}

		/// <summary>
		/// Returns the number of rows deleted: 1 when the link existed and 0 when it did not, so
		/// callers can tell a missing id apart.
		/// </summary>
		public	async System.Threading.Tasks.Task<int> RemoveProjectDependencyAsync(System.Guid projectDependencyId)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
				WHERE ProjectDependencyId = @ProjectDependencyId;", connection);

			command.Parameters.AddWithValue("@ProjectDependencyId", projectDependencyId);

			await connection.OpenAsync();
			return	await	command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// A null dependencyType removes links of every type between the two projects, while a
		/// given type removes only that type. For example, with two links of different types from A
		/// to B, null deletes both and returns 2, and naming one type deletes one and returns 1.
		/// The direction matters, since a link from B to A is never touched.
		/// </summary>
		public	async System.Threading.Tasks.Task<int>	RemoveProjectDependencyAsync(System.Guid projectId, System.Guid dependsOnProjectId, string dependencyType)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
				WHERE ProjectId = @ProjectId
				  AND DependsOnProjectId = @DependsOnProjectId
				  AND (@DependencyType IS NULL OR DependencyType = @DependencyType);", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@DependsOnProjectId", dependsOnProjectId);
			command.Parameters.AddWithValue("@DependencyType", dependencyType	?? (object)System.DBNull.Value);
			await connection.OpenAsync();
			return	await	command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Follows project links in reverse and returns the projects that depend on the given one.
		/// There is no DISTINCT, so a project linked by several rows appears once per row.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Guid>>
    GetDependentProjectIdsAsync(System.Guid dependsOnProjectId)
		{
			var	projectIds = new System.Collections.Generic.List<System.Guid>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT ProjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE DependsOnProjectId = @DependsOnProjectId;", connection);

			command.Parameters.AddWithValue("@DependsOnProjectId", dependsOnProjectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				projectIds.Add(reader.GetGuid(0));
      }

			return	projectIds;
    }

		/// <summary>
		/// Inserts a task dependency as given. The DependencyType text decides how other queries
		/// treat the row: only "BlockedBy" rows hold back claims and the runnable and queued lists.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskDependency>	AddDependencyAsync(Ixrovik.Models.TaskDependency dependency)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Dependencies]
					(DependencyId, TaskId, DependsOnTaskId, DependencyType)
				VALUES
					(@DependencyId, @TaskId, @DependsOnTaskId, @DependencyType);", connection);

			command.Parameters.AddWithValue("@DependencyId", dependency.DependencyId);
			command.Parameters.AddWithValue("@TaskId", dependency.TaskId);
			command.Parameters.AddWithValue("@DependsOnTaskId",	dependency.DependsOnTaskId);
			command.Parameters.AddWithValue("@DependencyType", dependency.DependencyType);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return dependency;
    }

		/// <summary>
		/// Filters on the project of the dependent task (d.TaskId) through the join. A dependency
		/// whose blocker lies in another project is still included, because the blocker's project
		/// is not checked.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskDependency>> GetDependenciesForProjectAsync(System.Guid projectId)
    {
			var deps = new System.Collections.Generic.List<Ixrovik.Models.TaskDependency>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT d.DependencyId, d.TaskId, d.DependsOnTaskId, d.DependencyType
				FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
					ON t.TaskId = d.TaskId
				WHERE t.ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				deps.Add(MapDependency(reader));
      }

			return	deps;
    }

		/// <summary>
		/// Batch form of GetDependenciesForProjectAsync with the same filter on the dependent
		/// task's project. Null or empty input returns an empty list.
		/// </summary>
		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskDependency>> GetDependenciesForProjectsAsync(System.Collections.Generic.IReadOnlyCollection<System.Guid> projectIds)
    {
			if (projectIds == null || projectIds.Count == 0)
      {
				return	new	System.Collections.Generic.List<Ixrovik.Models.TaskDependency>();
      }

			var deps = new System.Collections.Generic.List<Ixrovik.Models.TaskDependency>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand();
			command.Connection = connection;
			var	projectParamNames	= AddGuidListParameters(command,	"@ProjectId", projectIds);

			command.CommandText = $@"
					SELECT d.DependencyId, d.TaskId, d.DependsOnTaskId, d.DependencyType
					FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
					INNER JOIN [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
						ON t.TaskId = d.TaskId
					WHERE t.ProjectId IN ({string.Join(", ", projectParamNames)});";

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				deps.Add(MapDependency(reader));
      }

			return	deps;
    }

		/// <summary>
		/// Returns one task dependency by id, or null when no row matches.
		/// </summary>
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskDependency?>	GetDependencyAsync(System.Guid dependencyId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT DependencyId, TaskId, DependsOnTaskId, DependencyType
				FROM [dbo].[Ixrovik.Tasks.Dependencies] WITH (NOLOCK)
				WHERE DependencyId = @DependencyId;", connection);

			command.Parameters.AddWithValue("@DependencyId", dependencyId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapDependency(reader);
      }

			return	null;
    }

		/// <summary>
		/// Returns the number of rows deleted, which is 0 when the id does not exist.
		/// </summary>
		public	async System.Threading.Tasks.Task<int> RemoveDependencyAsync(System.Guid dependencyId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies]
				WHERE DependencyId = @DependencyId;", connection);

			command.Parameters.AddWithValue("@DependencyId", dependencyId);

			await connection.OpenAsync();
			return	await	command.ExecuteNonQueryAsync();
    }

		/// <summary>
		/// Follows the same rule as the project overload: a null dependencyType deletes every link
		/// from taskId to dependsOnTaskId, and a given type deletes only that type.
		/// </summary>
		public	async System.Threading.Tasks.Task<int>	RemoveDependencyAsync(System.Guid taskId, System.Guid dependsOnTaskId, string dependencyType)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies]
				WHERE TaskId = @TaskId
				  AND DependsOnTaskId = @DependsOnTaskId
				  AND (@DependencyType IS NULL OR DependencyType = @DependencyType);", connection);

			command.Parameters.AddWithValue("@TaskId",	taskId);
			command.Parameters.AddWithValue("@DependsOnTaskId", dependsOnTaskId);
			command.Parameters.AddWithValue("@DependencyType", dependencyType	?? (object)System.DBNull.Value);
			await connection.OpenAsync();
			return	await	command.ExecuteNonQueryAsync();
		}

		// Attachment operations
		public async System.Threading.Tasks.Task<Ixrovik.Models.TaskAttachment> AddAttachmentAsync(Ixrovik.Models.TaskAttachment attachment)
		{
			using	var connection = new SqlConnection(_connectionString);
			// Stores both StoredPath and the optional FileContent bytes. UploadedAt is set in SQL
			// and is not copied onto the returned object.
			using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Attachments]
					(AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt, FileContent)
				VALUES
					(@AttachmentId, @TaskId, @FileName, @FileType, @StoredPath, @FileSize, @UploadedBy, SYSUTCDATETIME(), @FileContent);", connection);

			command.Parameters.AddWithValue("@AttachmentId",	attachment.AttachmentId);
			command.Parameters.AddWithValue("@TaskId",	attachment.TaskId);
			command.Parameters.AddWithValue("@FileName", attachment.FileName);
			command.Parameters.AddWithValue("@FileType", attachment.FileType	?? (object)System.DBNull.Value);
			command.Parameters.AddWithValue("@StoredPath", attachment.StoredPath);
			command.Parameters.AddWithValue("@FileSize", attachment.FileSize);
			command.Parameters.AddWithValue("@UploadedBy", attachment.UploadedBy);
			// A null byte array is sent as DBNull, which leaves the content column NULL so that
			// only the path is kept.
			command.Parameters.AddWithValue("@FileContent", attachment.FileContent	?? (object)System.DBNull.Value);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
			return attachment;
		}

		/// <summary>
		/// Leaves FileContent out of the SELECT so that reading metadata does not pull the bytes.
		/// MapAttachment sees eight columns and sets FileContent to null.
		/// </summary>
		public async System.Threading.Tasks.Task<Ixrovik.Models.TaskAttachment?> GetAttachmentAsync(System.Guid attachmentId)
		{
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE AttachmentId = @AttachmentId;", connection);

			command.Parameters.AddWithValue("@AttachmentId",	attachmentId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapAttachment(reader);
      }

			return	null;
		}

		/// <summary>
		/// Lists the task's attachments newest upload first, in the same eight-column metadata
		/// shape as GetAttachmentAsync.
		/// </summary>
		public	async System.Threading.Tasks.	Task<System.Collections.Generic.List<Ixrovik.Models.TaskAttachment>> GetAttachmentsAsync(System.Guid taskId)
    {
			var attachments = new System.Collections.Generic.List<Ixrovik.Models.TaskAttachment>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE TaskId = @TaskId
				ORDER BY UploadedAt DESC;", connection);

			command.Parameters.AddWithValue("@TaskId", taskId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				attachments.Add(MapAttachment(reader));
      }

			return	attachments;
    }

		// Get attachment WITH content (for download)
		public	async System.Threading.Tasks.Task<Ixrovik.Models.TaskAttachment?>	GetAttachmentWithContentAsync(System.Guid attachmentId)
    {
			using	var connection = new SqlConnection(_connectionString);
			// The ninth column is what makes MapAttachment fill in FileContent. A NULL content
			// column still maps to null.
			using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt, FileContent
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE AttachmentId = @AttachmentId;", connection);

			command.Parameters.AddWithValue("@AttachmentId",	attachmentId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
			if (await reader.ReadAsync())
      {
				return	MapAttachment(reader);
      }

			return	null;
    }

		public	async System.Threading.Tasks.Task DeleteAttachmentAsync(System.Guid attachmentId)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"DELETE FROM [dbo].[Ixrovik.Tasks.Attachments] WHERE AttachmentId = @AttachmentId;", connection);

			command.Parameters.AddWithValue("@AttachmentId",	attachmentId);

			await connection.OpenAsync();
			await command.ExecuteNonQueryAsync();
    }

		// ========== Scheduling & Cost Control Methods ==========

		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskItem>> GetRunnableTasksAsync(System.Guid projectId)
    {
			var tasks = new System.Collections.Generic.List<Ixrovik.Models.TaskItem>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT t.TaskId, t.ProjectId, t.ParentTaskId, t.TaskType, t.Title, t.Description, t.Status,
					   t.AssigneeType, t.AssigneeId, t.Priority, t.DueDate, t.SortOrder,
					   t.ResultData, t.CreatedBy, t.CreatedAt, t.UpdatedAt, t.AssignedAgentId, t.TaskKey
				FROM [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
				WHERE t.ProjectId = @ProjectId
				  AND t.Status = 'Todo'
				  AND ISNULL(t.TaskType, 'Task') <> 'Plan'
				  AND t.AssignedAgentId IS NULL
				  AND t.AssigneeId IS NULL
				  AND NOT EXISTS (
					  SELECT 1
					  FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
					  INNER JOIN [dbo].[Ixrovik.Tasks] blocker WITH (NOLOCK)
					      ON blocker.TaskId = d.DependsOnTaskId
					  WHERE d.TaskId = t.TaskId
					    AND d.DependencyType = 'BlockedBy'
					    AND blocker.Status <> 'Done'
				  )
				ORDER BY t.SortOrder, t.CreatedAt;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				tasks.Add(MapTask(reader));
      }

			return	tasks;
    }

		public	async System.Threading.Tasks.Task<System.Collections.Generic.List<Ixrovik.Models.TaskItem>> GetQueuedAgentTasksAsync(System.Guid projectId)
    {
			var tasks = new System.Collections.Generic.List<Ixrovik.Models.TaskItem>();

			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				SELECT t.TaskId, t.ProjectId, t.ParentTaskId, t.TaskType, t.Title, t.Description, t.Status,
					   t.AssigneeType, t.AssigneeId, t.Priority, t.DueDate, t.SortOrder,
					   t.ResultData, t.CreatedBy, t.CreatedAt, t.UpdatedAt, t.AssignedAgentId, t.TaskKey
				FROM [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
				WHERE t.ProjectId = @ProjectId
				  AND (
					  t.Status = 'Todo'
					  OR (t.Status = 'InProgress' AND t.AssignedAgentId IS NULL)
				  )
				  AND ISNULL(t.TaskType, 'Task') <> 'Plan'
				  AND t.AssigneeType = 'Agent'
				  AND t.AssigneeId IS NOT NULL
				  AND LTRIM(RTRIM(t.AssigneeId)) <> ''
				  AND NOT EXISTS (
					  SELECT 1
					  FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
					  INNER JOIN [dbo].[Ixrovik.Tasks] blocker WITH (NOLOCK)
					      ON blocker.TaskId = d.DependsOnTaskId
					  WHERE d.TaskId = t.TaskId
					    AND d.DependencyType = 'BlockedBy'
					    AND blocker.Status <> 'Done'
				  )
				ORDER BY t.SortOrder, t.CreatedAt;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			using	var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
      {
				tasks.Add(MapTask(reader));
      }

			return	tasks;
    }

		public	async System.Threading.Tasks.Task<int> GetRunningAgentCountAsync(System.Guid projectId)
    {
			using	var connection = new SqlConnection(_connectionString);
			// A task counts only while its AssignedAgentId matches a Ixrovik.Agents row whose
			// Status is Running. A claim token with no matching agent row is not counted.
			using var command = new SqlCommand(@"
				SELECT COUNT(*)
				FROM [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
				INNER JOIN [Ixrovik.Agents] a WITH (NOLOCK)
					ON a.Id = t.AssignedAgentId
				WHERE t.ProjectId = @ProjectId
				  AND t.AssigneeType = 'Agent'
				  AND t.Status = 'InProgress'
				  AND a.Status = 'Running';", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);

			await connection.OpenAsync();
			// COUNT(*) always returns one int row, so the direct cast never meets a null. A
			// project with no running agent tasks returns 0.
			return	(int)await	command.ExecuteScalarAsync();
		}

		/// <summary>
		/// Adds to CostUsed with the same in-statement arithmetic as AddProjectCostAsync. It then
		/// rereads the total on the same open connection, only to write debug output. Callers get
		/// no return value.
		/// </summary>
		public	async System.Threading.Tasks.Task UpdateProjectCostAsync(System.Guid projectId, decimal costToAdd)
    {
			using	var connection = new SqlConnection(_connectionString);
			using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostUsed = CostUsed + @CostToAdd,
				    UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);

			command.Parameters.AddWithValue("@ProjectId", projectId);
			command.Parameters.AddWithValue("@CostToAdd", costToAdd);

			await connection.OpenAsync();
			var rows = await command.ExecuteNonQueryAsync();
			// Debug.WriteLine calls are compiled only when the DEBUG symbol is defined, so release
			// builds skip both messages, although the check query below still runs. The "$" is
			// literal text and F2 rounds to two decimals, so a costToAdd of 1.5 prints as "$1.50".
			System.Diagnostics.Debug.WriteLine($"[UpdateProjectCostAsync] Project {projectId}: Added ${costToAdd:F2}, Rows affected: {rows}");
			
			// Verify the update
			using var verify = new SqlCommand(@"
				SELECT CostUsed
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);
			verify.Parameters.AddWithValue("@ProjectId", projectId);
			var scalar = await verify.ExecuteScalarAsync();
			// An unknown project returns no row, so the scalar is null and nothing is written.
			if (scalar != null && scalar != System.DBNull.Value)
			{
				var latestCost = System.Convert.ToDecimal(scalar);
				System.Diagnostics.Debug.WriteLine($"[UpdateProjectCostAsync] Project {projectId}: Cost now ${latestCost:F2}");
			}
    }

		// Helper methods for mapping
		private static Ixrovik.Models.Project MapProject(SqlDataReader reader) =>
			new()
			{
				ProjectId = reader.GetGuid(0),
				ParentProjectId = reader.IsDBNull(1)	?	null	: reader.GetGuid(1),
				Title	= reader.GetString(2),
				Description	= reader.IsDBNull(3)	?	null	: reader.GetString(3),
				Status = reader.GetString(4),
				TaskPrefix =	reader.IsDBNull(5)	?	"PRJ"	: reader.GetString(5),
				NextTaskSequence = reader.IsDBNull(6)	?	1	: reader.GetInt32(6),
				CostLimit = reader.IsDBNull(7)	?	null	: reader.GetDecimal(7),
				CostUsed = reader.GetDecimal(8),
				MaxConcurrentAgents =	reader.GetInt32(9),
				DefaultAgentMode = reader.IsDBNull(10)	?	"supervised" : reader.GetString(10),
				CreatedBy	= reader.GetString(11),
				ExecutionUserId = reader.IsDBNull(12)	?	null	: reader.GetString(12),
				ExecutionUserDisplayName = reader.IsDBNull(13)	?	null	: reader.GetString(13),
				CreatedAt	= reader.GetDateTime(14),
				UpdatedAt	= reader.GetDateTime(15)
      };

		/// <summary>
		/// Reads by ordinal in the column order of the member SELECTs. No column is checked for
		/// NULL, so a NULL in any of them makes the typed getter throw.
		/// </summary>
		private static Ixrovik.Models.ProjectMember	MapProjectMember(SqlDataReader	reader) =>
			new()
      {
				MemberId	= reader.GetGuid(0),
				ProjectId	= reader.GetGuid(1),
				MemberType = reader.GetString(2),
				MemberIdentifier = reader.GetString(3),
				Permission = reader.GetString(4),
				AddedBy = reader.GetString(5),
				AddedAt	= reader.GetDateTime(6)
			};

		/// <summary>
		/// All six columns are read without NULL checks. AddProjectDependencyAsync writes an empty
		/// string for a missing CreatedBy, so rows it inserts always satisfy this mapper.
		/// </summary>
		private	static Ixrovik.Models.ProjectDependency MapProjectDependency(SqlDataReader reader) =>
			new()
      {
				ProjectDependencyId	= reader.GetGuid(0),
				ProjectId	= reader.GetGuid(1),
				DependsOnProjectId	= reader.GetGuid(2),
				DependencyType = reader.GetString(3),
				CreatedBy	= reader.GetString(4),
				CreatedAt	= reader.GetDateTime(5)
			};

		/// <summary>
		/// StringValue and ItemCollectionId are the only nullable columns read here. They match the
		/// upsert, which sends either one as DBNull when absent.
		/// </summary>
		private	static Ixrovik.Models.ProjectProperty MapProjectProperty(SqlDataReader	reader) =>
			new()
			{
				PropertyId = reader.GetGuid(0),
				ProjectId	= reader.GetGuid(1),
				PropertyKey = reader.GetString(2),
				ValueType	= reader.GetString(3),
				StringValue	= reader.IsDBNull(4)	?	null	: reader.GetString(4),
				ItemCollectionId = reader.IsDBNull(5)	?	null	: reader.GetGuid(5),
				CreatedBy	= reader.GetString(6),
				CreatedAt	= reader.GetDateTime(7),
				UpdatedAt	= reader.GetDateTime(8)
			};

    // Normalize DB value so UI/API always receives portal-style codes.
    // Example: old data may still contain "Human" from previous model.
    private static string? NormalizeAssigneeTypeFromDb(string? raw)
    {
      // Whitespace-only values become null just like empty ones. Every other value is trimmed and
      // keeps its case, except "Human" in any casing, which becomes "user". For example, " Agent "
      // becomes "Agent" and "HUMAN" becomes "user".
      if (string.IsNullOrWhiteSpace(raw))
        return null;

      var trimmed = raw.Trim();
      return string.Equals(trimmed, "Human", StringComparison.OrdinalIgnoreCase)
        ? "user"
        : trimmed;
    }

    /// <summary>
    /// Ordinals 0 to 17 follow the SELECT lists of the task queries. AssigneeType is the only
    /// column altered on the way in, through NormalizeAssigneeTypeFromDb. TaskKey is NULL-checked,
    /// so a row without a key maps to null.
    /// </summary>
    private static Ixrovik.Models.TaskItem	MapTask(SqlDataReader	reader) =>
			new()
			{
				TaskId = reader.GetGuid(0),
				ProjectId = reader.GetGuid(1),
				ParentTaskId = reader.IsDBNull(2)	?	null	: reader.GetGuid(2),
				TaskType = reader.IsDBNull(3)	?	null	: reader.GetString(3),
				Title	= reader.GetString(4),
				Description	= reader.IsDBNull(5)	?	null	: reader.GetString(5),
				Status = reader.GetString(6),
        AssigneeType = reader.IsDBNull(7)
          ? null
          : NormalizeAssigneeTypeFromDb(reader.GetString(7)),
				AssigneeId = reader.IsDBNull(8)	?	null	: reader.GetString(8),
				Priority =	reader.IsDBNull(9)	?	null	: reader.GetString(9),
				DueDate	= reader.IsDBNull(10)	?	null	: reader.GetDateTime(10),
				SortOrder =	reader.GetInt32(11),
				ResultData = reader.IsDBNull(12)	?	null	: reader.GetString(12),
				CreatedBy	= reader.GetString(13),
				CreatedAt	= reader.GetDateTime(14),
				UpdatedAt	= reader.GetDateTime(15),
				AssignedAgentId	= reader.IsDBNull(16)	?	null	: reader.GetGuid(16),
				TaskKey = reader.IsDBNull(17)	?	null	: reader.GetString(17)
			};

		/// <summary>
		/// Reads by ordinal in the comment SELECT order. Only AuthorDisplayName may be NULL.
		/// </summary>
		private	static Ixrovik.Models.TaskComment MapComment(SqlDataReader	reader) =>
			new()
			{
				CommentId	= reader.GetGuid(0),
				TaskId = reader.GetGuid(1),
				Text = reader.GetString(2),
				Author = reader.GetString(3),
				AuthorDisplayName	= reader.IsDBNull(4)	?	null	: reader.GetString(4),
				CreatedAt	= reader.GetDateTime(5)
			};

		/// <summary>
		/// All four columns are required. The dependency SELECTs list them in exactly this order,
		/// including the joined forms that prefix them with d.
		/// </summary>
		private	static Ixrovik.Models.TaskDependency MapDependency(SqlDataReader reader) =>
			new	Ixrovik.Models.TaskDependency
			{
				DependencyId = reader.GetGuid(0),
				TaskId = reader.GetGuid(1),
				DependsOnTaskId = reader.GetGuid(2),
				DependencyType = reader.GetString(3)
			};

		private	static System.Collections.Generic.List<string> AddGuidListParameters(SqlCommand command, string prefix, System.Collections.Generic.IEnumerable<System.Guid> ids)
		{
			var paramNames = new System.Collections.Generic.List<string>();
			if (command == null	|| ids == null)
			{
				return	paramNames;
			}

			int	i	= 0;
			foreach	(var id	in ids.Distinct())
			{
				// The postfix increment uses the current index and then advances it, so the names
				// count up from 0 in step with paramNames.
				var	parameterName = $"{prefix}{i++}";
				command.Parameters.AddWithValue(parameterName, id);
				paramNames.Add(parameterName);
			}

			return	paramNames;
		}

		/// <summary>
		/// FieldCount tells the two SELECT shapes apart. Eight columns, from the metadata queries,
		/// leave FileContent null, and nine columns, from GetAttachmentWithContentAsync, read the
		/// bytes unless the column is NULL. GetInt64 performs no conversion, so the FileSize column
		/// must be a bigint.
		/// </summary>
		private	static Ixrovik.Models.TaskAttachment MapAttachment(SqlDataReader	reader) =>
			new()
			{
				AttachmentId = reader.GetGuid(0),
				TaskId = reader.GetGuid(1),
				FileName = reader.GetString(2),
				FileType = reader.IsDBNull(3)	?	null	: reader.GetString(3),
				StoredPath = reader.GetString(4),
				FileSize = reader.GetInt64(5),
				UploadedBy = reader.GetString(6),
				UploadedAt = reader.GetDateTime(7),
				FileContent = reader.FieldCount > 8	&& !reader.IsDBNull(8)	?	(System.Byte[])reader[8] : null
			};

		/// <summary>
		/// Returns whichever of two permission names ranks higher, ignoring case: Viewer is 1,
		/// Editor 2 and Owner 3. A blank candidate keeps current, and a blank current takes the
		/// candidate. Unknown names score 0, so any known name beats them. For example, ("Editor",
		/// "viewer") returns "Editor", ("Custom", "Viewer") returns "Viewer", and ("Viewer",
		/// "Custom") keeps "Viewer".
		/// </summary>
		private	static string?	ChooseHigherPermission(string? current, string? candidate)
    {
			if (string.IsNullOrWhiteSpace(candidate))
      {
				return	current;
      }

			if (string.IsNullOrWhiteSpace(current))
      {
				return	candidate;
      }

			var	order	= new	System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
      {
				["Viewer"] = 1,
				["Editor"] = 2,
				["Owner"]	=	3
      };

			var	currentScore = order.TryGetValue(current,	out var cv)	? cv : 0;
			var	candidateScore = order.TryGetValue(candidate,	out var	v) ? v : 0;
			// Only a strictly higher score replaces current, so with equal scores the value seen
			// first is kept, including its casing. For example, "Owner" followed by "owner" stays
			// "Owner".
			return	candidateScore > currentScore	? candidate	: current;
    }
  }
}
