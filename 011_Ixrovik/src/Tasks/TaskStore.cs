/*
 * Stores and reads projects, project members and properties, tasks, comments, project and task
 * dependencies, and attachments in SQL Server through parameterized SQL, turning each result row
 * into a model object with the private Map helpers, which read columns by position. Most public
 * methods open their own connection, run one statement and dispose it, so calls share nothing but
 * the connection string. Task creation, task updates, claim release and task deletion each run
 * inside one transaction. The last three hand that connection and transaction to
 * IssueStore.PrepareTaskMutationAsync and ApplyTaskStateAsync and collect the goal revisions it
 * reports, which BroadcastIssueGoalChangesAsync can push to project users. Agent launching reads
 * candidates with GetQueuedAgentTasksAsync, claims one with TryClaimTaskForLaunchAsync using a
 * caller token, and releases it with ReleaseTaskClaimAsync using the same token, while adding or
 * removing a member publishes an agent access invalidation.
 */
using System.Text;
using System.Data.SqlClient;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Tasks;

/// <summary>
/// Keeps no mutable state beyond the connection string, so concurrent calls on one instance share
/// no connection, command or transaction.
/// </summary>
public class TaskStore
{
    /// <summary>
    /// Read by every method that opens its own connection; the internal CreateTaskAsync overload
    /// instead works on the connection and transaction its caller passes in.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Column list shared by GetCommentsAsync and GetCommentAsync; MapComment reads these columns
    /// by position 0 to 7, so reordering or inserting a column here needs the same change there.
    /// </summary>
    private const string CommentColumns = "CommentId, TaskId, Text, Author, AuthorDisplayName, CreatedAt, AuthorType, AuthorAgentId";

    /// <summary>
    /// The string is only stored; a malformed value first fails when a method constructs a
    /// SqlConnection from it.
    /// </summary>
    public TaskStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    // Projects
    public async Task<Project> CreateProjectAsync(Project project)
    {
        // Inserts one project row. CreatedAt and UpdatedAt come from SYSUTCDATETIME on the server
        // and are not read back, so the returned object is the caller's instance with its own
        // timestamp values, not the stored ones.
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Projects]
					(ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, CreatedBySubjectId, ExecutionUserId, ExecutionSubjectId, ExecutionUserDisplayName, SourceProjectTemplateId, CreatedAt, UpdatedAt)
				VALUES
					(@ProjectId, @ParentProjectId, @Title, @Description, @Status, @TaskPrefix, @NextTaskSequence, @CostLimit, @CostUsed, @MaxConcurrentAgents, @DefaultAgentMode, @CreatedBy, @CreatedBySubjectId, @ExecutionUserId, @ExecutionSubjectId, @ExecutionUserDisplayName, @SourceProjectTemplateId, SYSUTCDATETIME(), SYSUTCDATETIME());", connection);
        command.Parameters.AddWithValue("@ProjectId", project.ProjectId);
        // Nullable values are swapped for DBNull.Value because ADO.NET treats a parameter whose
        // Value is null as not supplied and fails the command; the same pattern recurs throughout
        // the file.
        command.Parameters.AddWithValue("@ParentProjectId", (object?)project.ParentProjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("@Title", project.Title);
        command.Parameters.AddWithValue("@Description", (object?)project.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("@Status", project.Status);
        // Blank prefixes fall back to PRJ, the same default MapProject and task key allocation use
        // for a NULL prefix, so a project created with TaskPrefix "" gets keys PRJ-1, PRJ-2 and so
        // on.
        command.Parameters.AddWithValue("@TaskPrefix", string.IsNullOrWhiteSpace(project.TaskPrefix) ? "PRJ" : project.TaskPrefix);
        // The sequence is the number the next task key receives; zero or negative input becomes 1,
        // so a project passed with NextTaskSequence -3 starts its keys at 1.
        command.Parameters.AddWithValue("@NextTaskSequence", project.NextTaskSequence > 0 ? project.NextTaskSequence : 1);
        command.Parameters.AddWithValue("@CostLimit", (object?)project.CostLimit ?? DBNull.Value);
        command.Parameters.AddWithValue("@CostUsed", project.CostUsed);
        command.Parameters.AddWithValue("@MaxConcurrentAgents", project.MaxConcurrentAgents);
        // Blank mode becomes supervised, matching the value MapProject substitutes when the column
        // is NULL.
        command.Parameters.AddWithValue("@DefaultAgentMode", string.IsNullOrWhiteSpace(project.DefaultAgentMode) ? "supervised" : project.DefaultAgentMode);
        command.Parameters.AddWithValue("@CreatedBy", project.CreatedBy);
        command.Parameters.AddWithValue("@CreatedBySubjectId", (object?)project.CreatedBySubjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionUserId", (object?)project.ExecutionUserId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionSubjectId", (object?)project.ExecutionSubjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionUserDisplayName", (object?)project.ExecutionUserDisplayName ?? DBNull.Value);
        command.Parameters.AddWithValue("@SourceProjectTemplateId", (object?)project.SourceProjectTemplateId ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        return project;
    }

    public async Task<Project?> GetProjectAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // WITH (NOLOCK) reads without waiting for writers' locks and may return rows from
        // uncommitted transactions; most standalone reads in this store use it.
        await using var command = new SqlCommand(@"
				SELECT ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, ExecutionUserId, ExecutionUserDisplayName, SourceProjectTemplateId, CreatedAt, UpdatedAt, CreatedBySubjectId, ExecutionSubjectId
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        // SingleRow lets the provider stop after the first row; a missing project yields null.
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapProject(reader);
        }

        return null;
    }

    public async Task<List<Project>> GetProjectsForUserAsync(string? username, IEnumerable<string?> roleNames, string? subjectId = null)
    {
        // Roles are cleaned before becoming SQL parameters: blank or null names are dropped and
        // case-insensitive duplicates collapse to the first spelling, so ["Dev", "dev", " ", null]
        // becomes ["Dev"] and produces a single @Role0.
        var roles = (roleNames ?? Array.Empty<string?>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var projects = new List<Project>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;
        // A null username is sent as an empty string. A null subjectId becomes SQL NULL, and
        // m.MemberSubjectId = NULL never evaluates true, so without a subject only user rows whose
        // MemberSubjectId is NULL can match, and then only by MemberIdentifier.
        command.Parameters.AddWithValue("@Username", username ?? string.Empty);
        command.Parameters.AddWithValue("@SubjectId", (object?)subjectId ?? DBNull.Value);

        // Without roles the role branch is left out entirely, since an empty IN () list is not
        // valid T-SQL.
        if (roles.Count == 0)
        {
            command.CommandText = @"
						SELECT DISTINCT p.ProjectId, p.ParentProjectId, p.Title, p.Description, p.Status, p.TaskPrefix, p.NextTaskSequence, p.CostLimit, p.CostUsed, p.MaxConcurrentAgents, p.DefaultAgentMode, p.CreatedBy, p.ExecutionUserId, p.ExecutionUserDisplayName, p.SourceProjectTemplateId, p.CreatedAt, p.UpdatedAt, p.CreatedBySubjectId, p.ExecutionSubjectId
						FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
						INNER JOIN [dbo].[Ixrovik.Tasks.ProjectMembers] m WITH (NOLOCK)
							ON m.ProjectId = p.ProjectId
						WHERE (m.MemberType = 'User' AND ((m.MemberSubjectId = @SubjectId) OR (m.MemberSubjectId IS NULL AND m.MemberIdentifier = @Username)))
						ORDER BY p.CreatedAt DESC;";
        }
        else
        {
            // Each role gets its own numbered parameter and only the generated names are spliced
            // into the SQL text, so role values never become part of the statement; two roles give
            // IN (@Role0, @Role1).
            var roleParamNames = new List<string>();
            for (var i = 0; i < roles.Count; i++)
            {
                var parameterName = $"@Role{i}";
                roleParamNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, roles[i]);
            }

            // DISTINCT collapses the duplicates that arise when one project matches through
            // several member rows, for example a direct user row plus a role row.
            command.CommandText =
                $@"
				SELECT DISTINCT p.ProjectId, p.ParentProjectId, p.Title, p.Description, p.Status, p.TaskPrefix, p.NextTaskSequence, p.CostLimit, p.CostUsed, p.MaxConcurrentAgents, p.DefaultAgentMode, p.CreatedBy, p.ExecutionUserId, p.ExecutionUserDisplayName, p.SourceProjectTemplateId, p.CreatedAt, p.UpdatedAt, p.CreatedBySubjectId, p.ExecutionSubjectId
				FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Tasks.ProjectMembers] m WITH (NOLOCK)
					ON m.ProjectId = p.ProjectId
				WHERE
					(m.MemberType = 'User' AND ((m.MemberSubjectId = @SubjectId) OR (m.MemberSubjectId IS NULL AND m.MemberIdentifier = @Username)))
					OR
					(m.MemberType = 'Role' AND m.MemberIdentifier IN ({string.Join(", ", roleParamNames)}))
				ORDER BY p.CreatedAt DESC;";
        }

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // MapProject reads by ordinal, so both SELECT lists above keep the same 19 columns in
            // the same order as the other project queries.
            projects.Add(MapProject(reader));
        }

        return projects;
    }

    /// <summary>
    /// Unfiltered listing of every project, newest CreatedAt first; no membership check is applied
    /// here.
    /// </summary>
    public async Task<List<Project>> GetAllProjectsAsync()
    {
        var projects = new List<Project>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT ProjectId, ParentProjectId, Title, Description, Status, TaskPrefix, NextTaskSequence, CostLimit, CostUsed, MaxConcurrentAgents, DefaultAgentMode, CreatedBy, ExecutionUserId, ExecutionUserDisplayName, SourceProjectTemplateId, CreatedAt, UpdatedAt, CreatedBySubjectId, ExecutionSubjectId
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				ORDER BY CreatedAt DESC;", connection);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projects.Add(MapProject(reader));
        }

        return projects;
    }

    /// <summary>
    /// Bulk-fetches project rows for the given projects plus the ancestors of each.
    /// Pass only explicitly-granted project ids; the recursion adds the parent chain.
    /// Avoids N+1 reads when precomputing an allow-list for many agents.
    /// </summary>
    public async Task<List<Project>> GetProjectsWithAncestorsAsync(IEnumerable<Guid> projectIds)
    {
        // An empty normalized list returns at once, without opening a connection.
        var granted = SqlGuidList.Normalize(projectIds);
        if (granted.Count == 0)
        {
            return new List<Project>();
        }

        var projects = new List<Project>();
        await using var connection = new SqlConnection(_connectionString);
        // ProjectClosure starts from the requested rows that exist and repeatedly joins each row's
        // ParentProjectId back to Projects, climbing one level per recursion. For a grant on C
        // whose parent is B, whose parent is A, the closure holds C, B and A. UNION ALL can repeat
        // ancestors shared by several grants, so the outer query selects from Projects with EXISTS
        // and returns each project once. MAXRECURSION 100 makes SQL Server raise an error when a
        // chain needs more than 100 recursive steps, which also stops a parent cycle from looping
        // forever.
        await using var command = new SqlCommand(@"
				WITH ProjectClosure AS
				(
					SELECT p.ProjectId, p.ParentProjectId
					FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
					INNER JOIN @ProjectIds requested ON requested.Value = p.ProjectId
					UNION ALL
					SELECT parent.ProjectId, parent.ParentProjectId
					FROM [dbo].[Ixrovik.Tasks.Projects] parent WITH (NOLOCK)
					INNER JOIN ProjectClosure child ON child.ParentProjectId = parent.ProjectId
				)
				SELECT p.ProjectId, p.ParentProjectId, p.Title, p.Description, p.Status, p.TaskPrefix,
					p.NextTaskSequence, p.CostLimit, p.CostUsed, p.MaxConcurrentAgents, p.DefaultAgentMode,
					p.CreatedBy, p.ExecutionUserId, p.ExecutionUserDisplayName, p.SourceProjectTemplateId,
					p.CreatedAt, p.UpdatedAt, p.CreatedBySubjectId, p.ExecutionSubjectId
				FROM [dbo].[Ixrovik.Tasks.Projects] p WITH (NOLOCK)
				WHERE EXISTS (SELECT 1 FROM ProjectClosure closure WHERE closure.ProjectId = p.ProjectId)
				OPTION (MAXRECURSION 100);", connection);
        // Passed as a table-valued parameter of the server type [dbo].[Ixrovik.GuidList], whose
        // Value column the CTE joins on; one parameter carries the whole set, unlike the
        // numbered-parameter lists elsewhere.
        command.Parameters.Add(new SqlParameter("@ProjectIds", System.Data.SqlDbType.Structured)
        {
            TypeName = "[dbo].[Ixrovik.GuidList]",
            Value = SqlGuidList.ToTable(granted)
        });

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projects.Add(MapProject(reader));
        }

        return projects;
    }

    public async Task DeleteProjectAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Removes only the Projects row; members, properties, tasks and dependency rows are not
        // deleted by this statement.
        await using var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks.Projects] WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task RemoveProjectDependenciesForProjectsAsync(IReadOnlyCollection<Guid> projectIds)
    {
        // A null or empty set returns early; AddGuidListParameters would produce no names and the
        // IN () lists below would not parse.
        if (projectIds == null || projectIds.Count == 0)
        {
            return;
        }

        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;

        // One parameter per distinct id, named @ProjectId0, @ProjectId1 and so on.
        var projectIdParamNames = AddGuidListParameters(command, "@ProjectId", projectIds);

        // The same parameter names serve both IN lists, so a dependency row is deleted when either
        // its dependent or its target project is in the set; for ids {A, B}, a row where A depends
        // on C and a row where C depends on B are both removed.
        command.CommandText = $@"
					DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
					WHERE ProjectId IN ({string.Join(", ", projectIdParamNames)})
					   OR DependsOnProjectId IN ({string.Join(", ", projectIdParamNames)});";

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task<bool> HasChildProjectsAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // TOP 1 1 returns a single constant when any child exists and no row otherwise;
        // ExecuteScalarAsync yields null for no row, which maps to false.
        await using var command = new SqlCommand(@"
				SELECT TOP 1 1
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ParentProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        return result != null && result != DBNull.Value;
    }

    public async Task ResetProjectForRestartAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Restarts key numbering and zeroes spent cost; existing tasks are not touched, so the
        // next CreateTaskAsync issues prefix-1 again even if a task with that key remains.
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET NextTaskSequence = 1,
					CostUsed = 0,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateProjectLimitsAsync(Guid projectId, decimal? costLimit, int? maxConcurrentAgents)
    {
        await using var connection = new SqlConnection(_connectionString);
        // CostLimit is always overwritten, so a null costLimit removes the limit, while a null
        // maxConcurrentAgents keeps the stored value through COALESCE.
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostLimit = @CostLimit,
					MaxConcurrentAgents = COALESCE(@MaxConcurrentAgents, MaxConcurrentAgents),
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@CostLimit", (object?)costLimit ?? DBNull.Value);
        command.Parameters.AddWithValue("@MaxConcurrentAgents", (object?)maxConcurrentAgents ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateProjectAsync(Guid projectId, string title, string? description, decimal? costLimit, string? status, string? defaultAgentMode = null, string? executionUserId = null, string? executionUserDisplayName = null, string? executionSubjectId = null)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Overwrites Description, CostLimit and the three execution-user columns with whatever is
        // passed, including null, whereas Status and DefaultAgentMode keep their stored values
        // when null is passed; callers that want to keep a field in the first group must send its
        // current value.
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET Title = @Title,
					Description = @Description,
					CostLimit = @CostLimit,
					Status = COALESCE(@Status, Status),
					DefaultAgentMode = COALESCE(@DefaultAgentMode, DefaultAgentMode),
					ExecutionUserId = @ExecutionUserId,
					ExecutionSubjectId = @ExecutionSubjectId,
					ExecutionUserDisplayName = @ExecutionUserDisplayName,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        // A null title is written as an empty string rather than NULL.
        command.Parameters.AddWithValue("@Title", title ?? string.Empty);
        command.Parameters.AddWithValue("@Description", (object?)description ?? DBNull.Value);
        command.Parameters.AddWithValue("@CostLimit", (object?)costLimit ?? DBNull.Value);
        command.Parameters.AddWithValue("@Status", (object?)status ?? DBNull.Value);
        command.Parameters.AddWithValue("@DefaultAgentMode", (object?)defaultAgentMode ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionUserId", (object?)executionUserId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionSubjectId", (object?)executionSubjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ExecutionUserDisplayName", (object?)executionUserDisplayName ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateProjectStatusAsync(Guid projectId, string status)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET Status = @Status,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        // A null status is written as Active.
        command.Parameters.AddWithValue("@Status", status ?? "Active");

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task AddProjectCostAsync(Guid projectId, decimal costDelta)
    {
        await using var connection = new SqlConnection(_connectionString);
        // The increment happens inside one UPDATE, so concurrent callers each add their own delta
        // instead of writing back a stale read; a negative delta lowers CostUsed, and an unknown
        // project changes nothing.
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostUsed = CostUsed + @CostDelta,
					UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@CostDelta", costDelta);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId)
    {
        var properties = new List<ProjectProperty>();
        await using var connection = new SqlConnection(_connectionString);
        // Properties come back ordered by key; MapProjectProperty reads the nine columns by
        // position.
        await using var command = new SqlCommand(@"
				SELECT PropertyId, ProjectId, PropertyKey, ValueType, StringValue, ItemCollectionId, CreatedBy, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY PropertyKey ASC;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            properties.Add(MapProjectProperty(reader));
        }

        return properties;
    }

    public async Task<ProjectProperty?> GetProjectPropertyByKeyAsync(Guid projectId, string propertyKey)
    {
        // A null or blank key returns null without a query; otherwise the key is trimmed before
        // matching, so " repo " finds the row stored as repo.
        if (string.IsNullOrWhiteSpace(propertyKey))
        {
            return null;
        }

        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT PropertyId, ProjectId, PropertyKey, ValueType, StringValue, ItemCollectionId, CreatedBy, CreatedAt, UpdatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId AND PropertyKey = @PropertyKey;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@PropertyKey", propertyKey.Trim());

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapProjectProperty(reader);
        }

        return null;
    }

    public async Task<List<Guid>> GetProjectIdsByItemCollectionIdAsync(Guid itemCollectionId)
    {
        var projectIds = new List<Guid>();
        await using var connection = new SqlConnection(_connectionString);
        // Reverse lookup from a collection to the projects whose properties reference it; only
        // rows typed itemCollectionRef are considered, and DISTINCT returns a project once even
        // when several of its keys point at the same collection.
        await using var command = new SqlCommand(@"
				SELECT DISTINCT ProjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (NOLOCK)
				WHERE ValueType = @ValueType
				  AND ItemCollectionId = @ItemCollectionId;", connection);
        command.Parameters.AddWithValue("@ValueType", "itemCollectionRef");
        command.Parameters.AddWithValue("@ItemCollectionId", itemCollectionId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projectIds.Add(reader.GetGuid(0));
        }

        return projectIds;
    }

    public async Task DeleteProjectPropertyAsync(Guid projectId, string propertyKey)
    {
        // Blank keys are ignored; the key is trimmed the same way as in
        // GetProjectPropertyByKeyAsync, and a key that matches nothing deletes nothing without
        // error.
        if (string.IsNullOrWhiteSpace(propertyKey))
        {
            return;
        }

        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectProperties]
				WHERE ProjectId = @ProjectId AND PropertyKey = @PropertyKey;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@PropertyKey", propertyKey.Trim());

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpsertProjectPropertiesAsync(Guid projectId, IReadOnlyCollection<ProjectPropertyUpsertInput> properties, string username)
    {
        // Nothing to write means no connection is opened.
        if (properties == null || properties.Count == 0)
        {
            return;
        }

        await using var connection = new SqlConnection(_connectionString);
        // The connection opens before BeginTransaction because a transaction can only start on an
        // open connection; every MERGE below joins it, so the batch applies entirely or not at
        // all.
        await connection.OpenAsync();
        await using var tx = connection.BeginTransaction();

        try
        {
            foreach (var property in properties)
            {
                // MERGE keyed on ProjectId and PropertyKey updates an existing property or inserts
                // a new one. HOLDLOCK keeps the key range locked between the match test and the
                // write, so two concurrent upserts of the same new key cannot both take the insert
                // branch. On update, CreatedBy and CreatedAt keep their first values; only
                // ValueType, StringValue, ItemCollectionId and UpdatedAt change.
                await using var command = new SqlCommand(@"
				MERGE [dbo].[Ixrovik.Tasks.ProjectProperties] WITH (HOLDLOCK) AS target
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
					VALUES (NEWID(), source.ProjectId, source.PropertyKey, source.ValueType, source.StringValue, source.ItemCollectionId, @CreatedBy, SYSUTCDATETIME(), SYSUTCDATETIME());", connection, tx);
                command.Parameters.AddWithValue("@ProjectId", projectId);
                command.Parameters.AddWithValue("@PropertyKey", property.PropertyKey);
                command.Parameters.AddWithValue("@ValueType", property.ValueType);
                command.Parameters.AddWithValue("@StringValue", (object?)property.StringValue ?? DBNull.Value);
                command.Parameters.AddWithValue("@ItemCollectionId", (object?)property.ItemCollectionId ?? DBNull.Value);
                // @CreatedBy is used only by the insert branch; a null username is stored as an
                // empty string.
                command.Parameters.AddWithValue("@CreatedBy", username ?? string.Empty);
                await command.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            // Any failing MERGE rolls back the properties already written in this batch, and the
            // exception is rethrown to the caller.
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<List<ProjectMember>> GetProjectMembersAsync(Guid projectId)
    {
        var members = new List<ProjectMember>();
        await using var connection = new SqlConnection(_connectionString);
        // Members of one project, most recently added first.
        await using var command = new SqlCommand(@"
				SELECT MemberId, ProjectId, MemberType, MemberIdentifier, Permission, AddedBy, AddedAt, MemberSubjectId, AddedBySubjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY AddedAt DESC;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            members.Add(MapProjectMember(reader));
        }

        return members;
    }

    public async Task<List<ProjectMember>> GetProjectMembersAsync(IEnumerable<Guid> projectIds)
    {
        // Batch variant over a table-valued parameter; an empty normalized id set returns an empty
        // list without a query, and rows come back in no set order because the query has no ORDER
        // BY.
        var normalized = SqlGuidList.Normalize(projectIds);
        if (normalized.Count == 0)
        {
            return new List<ProjectMember>();
        }

        var members = new List<ProjectMember>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT m.MemberId, m.ProjectId, m.MemberType, m.MemberIdentifier, m.Permission, m.AddedBy, m.AddedAt, m.MemberSubjectId, m.AddedBySubjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] m WITH (NOLOCK)
				INNER JOIN @ProjectIds ids ON ids.Value = m.ProjectId;", connection);
        command.Parameters.Add(new SqlParameter("@ProjectIds", System.Data.SqlDbType.Structured)
        {
            TypeName = "[dbo].[Ixrovik.GuidList]",
            Value = SqlGuidList.ToTable(normalized)
        });

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            members.Add(MapProjectMember(reader));
        }

        return members;
    }

    public async Task<ProjectMember?> GetProjectMemberAsync(Guid memberId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Looks up one membership row by its own id; null when absent.
        await using var command = new SqlCommand(@"
				SELECT MemberId, ProjectId, MemberType, MemberIdentifier, Permission, AddedBy, AddedAt, MemberSubjectId, AddedBySubjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE MemberId = @MemberId;", connection);
        command.Parameters.AddWithValue("@MemberId", memberId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapProjectMember(reader);
        }

        return null;
    }

    public async Task<ProjectMember> AddProjectMemberAsync(ProjectMember member)
    {
        await using var connection = new SqlConnection(_connectionString);
        // AddedAt is set on the server and not copied back to the returned member.
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.ProjectMembers]
					(MemberId, ProjectId, MemberType, MemberIdentifier, MemberSubjectId, Permission, AddedBy, AddedBySubjectId, AddedAt)
				VALUES
					(@MemberId, @ProjectId, @MemberType, @MemberIdentifier, @MemberSubjectId, @Permission, @AddedBy, @AddedBySubjectId, SYSUTCDATETIME());", connection);
        command.Parameters.AddWithValue("@MemberId", member.MemberId);
        command.Parameters.AddWithValue("@ProjectId", member.ProjectId);
        command.Parameters.AddWithValue("@MemberType", member.MemberType);
        command.Parameters.AddWithValue("@MemberIdentifier", member.MemberIdentifier);
        command.Parameters.AddWithValue("@MemberSubjectId", (object?)member.MemberSubjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("@Permission", member.Permission);
        command.Parameters.AddWithValue("@AddedBy", member.AddedBy);
        command.Parameters.AddWithValue("@AddedBySubjectId", (object?)member.AddedBySubjectId ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        // Invalidation is published only after the insert completes; a failing insert throws
        // before reaching it.
        PublishAgentAccessInvalidation();
        return member;
    }

    public async Task RemoveProjectMemberAsync(Guid memberId)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WHERE MemberId = @MemberId;", connection);
        command.Parameters.AddWithValue("@MemberId", memberId);

        await connection.OpenAsync();
        // Publishing only when a row was actually deleted means an unknown member id triggers no
        // invalidation.
        var removed = await command.ExecuteNonQueryAsync() > 0;
        if (removed)
        {
            PublishAgentAccessInvalidation();
        }
    }

    /// <summary>
    /// Project membership changed. Project membership updates are treated as a workspace-wide invalidation.
    /// Service-locator pattern is used to avoid a hard dependency between the store and the invalidation hub.
    /// </summary>
    private static void PublishAgentAccessInvalidation()
    {
        var sp = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider;
        var hub = sp?.GetService(typeof(Ixrovik.Ai.AgentAccessInvalidationHub)) as Ixrovik.Ai.AgentAccessInvalidationHub;
        // When no service provider is set or no hub is registered, the null-conditional calls skip
        // publishing without throwing.
        hub?.PublishInvalidation();
    }

    public async Task<string?> GetUserPermissionAsync(Guid projectId, string username, IEnumerable<string?> roleNames, string? subjectId = null)
    {
        // Roles go into a case-insensitive set after blank names are removed; a null roleNames is
        // treated as empty.
        var roles = new HashSet<string>((roleNames ?? Array.Empty<string?>()).Where(r => !string.IsNullOrWhiteSpace(r))!, StringComparer.OrdinalIgnoreCase);

        // Role membership compared case-insensitively.
        // Returns the highest permission match: Owner > Editor > Viewer.
        string? best = null;
        await using var connection = new SqlConnection(_connectionString);
        // Every member row of the project is fetched and matched in C#, so the case rules below
        // apply rather than the database collation.
        await using var command = new SqlCommand(@"
				SELECT MemberType, MemberIdentifier, Permission, MemberSubjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectMembers] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var memberType = reader.GetString(0);
            var memberIdentifier = reader.GetString(1);
            var permission = reader.GetString(2);
            var memberSubjectId = reader.IsDBNull(3) ? null : reader.GetString(3);

            // A User row with a subject id matches only an exactly equal subjectId, compared
            // ordinally and case-sensitively, and ignores the username; a User row without one
            // matches the username ignoring case. A Role row matches any role in the set. For
            // example, a row (User, user1, Editor, subject s-1) does not match a caller named
            // user1 whose subjectId is null.
            var isMatch =
                (string.Equals(memberType, "User", StringComparison.OrdinalIgnoreCase) &&
                 (!string.IsNullOrWhiteSpace(memberSubjectId)
                    ? string.Equals(memberSubjectId, subjectId, StringComparison.Ordinal)
                    : string.Equals(memberIdentifier, username, StringComparison.OrdinalIgnoreCase))) ||
                (string.Equals(memberType, "Role", StringComparison.OrdinalIgnoreCase) &&
                 roles.Contains(memberIdentifier));

            if (!isMatch) continue;

            best = ChooseHigherPermission(best, permission);
            // Owner is the top rank, so once reached the remaining rows cannot raise it and the
            // loop exits early.
            if (string.Equals(best, "Owner", StringComparison.OrdinalIgnoreCase))
            {
                return best;
            }
        }

        // Null when no row matched, meaning the caller has no access through membership.
        return best;
    }

    // Tasks
    public async Task<TaskItem> CreateTaskAsync(TaskItem task)
    {
        // Key allocation and insert share one transaction, so a failed insert leaves
        // NextTaskSequence unchanged when the uncommitted transaction is disposed and rolled back.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var tx = connection.BeginTransaction();
        await CreateTaskAsync(task, connection, tx);
        await tx.CommitAsync();
        return task;
    }

    /// <summary>
    /// Overload for callers that already hold an open connection and transaction; it does not
    /// commit, so the caller decides when the key and row become visible. TaskKey on the passed
    /// task is overwritten with the allocated key.
    /// </summary>
    internal async Task<TaskItem> CreateTaskAsync(
        TaskItem task,
        SqlConnection connection,
        SqlTransaction tx)
    {
        // The UPDATE increments NextTaskSequence and OUTPUT returns the pre-increment value, while
        // UPDLOCK and ROWLOCK hold the project row until the transaction ends, so concurrent
        // creations in one project wait rather than read the same number. With TaskPrefix ABC and
        // NextTaskSequence 7, the task gets ABC-7 and the row moves to 8.
        await using (var allocateCommand = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects] WITH (UPDLOCK, ROWLOCK)
				SET NextTaskSequence = NextTaskSequence + 1
				OUTPUT inserted.TaskPrefix, inserted.NextTaskSequence - 1
				WHERE ProjectId = @ProjectId;", connection, tx))
        {
            allocateCommand.Parameters.AddWithValue("@ProjectId", task.ProjectId);
            await using var reader = await allocateCommand.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
            // No output row means no project matched the id, so no key can be allocated and the
            // insert is never attempted.
            if (!await reader.ReadAsync())
            {
                throw new InvalidOperationException("Project not found while allocating task key");
            }

            // A NULL prefix falls back to PRJ, like the defaults in CreateProjectAsync and
            // MapProject.
            var prefix = reader.IsDBNull(0) ? "PRJ" : reader.GetString(0);
            var sequence = reader.GetInt32(1);
            task.TaskKey = $"{prefix}-{sequence}";
        }

        // The allocation reader is disposed at the end of the block above, which must happen
        // before this second command runs on the same connection.
        await using (var allocateCommand = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks]
					(TaskId, TaskKey, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, AssignedAgentId, Priority, DueDate, SortOrder, SourceTaskTemplateId, BatchId, DecisionData, ResultData, TemplateTodoData, CreatedBy, CreatedAt, UpdatedAt)
				VALUES
					(@TaskId, @TaskKey, @ProjectId, @ParentTaskId, @TaskType, @Title, @Description, @Status, @AssigneeType, @AssigneeId, @AssignedAgentId, @Priority, @DueDate, @SortOrder, @SourceTaskTemplateId, @BatchId, @DecisionData, @ResultData, @TemplateTodoData, @CreatedBy, SYSUTCDATETIME(), SYSUTCDATETIME());", connection, tx))
        {
            allocateCommand.Parameters.AddWithValue("@TaskId", task.TaskId);
            allocateCommand.Parameters.AddWithValue("@TaskKey", task.TaskKey);
            allocateCommand.Parameters.AddWithValue("@ProjectId", task.ProjectId);
            allocateCommand.Parameters.AddWithValue("@ParentTaskId", (object?)task.ParentTaskId ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@TaskType", (object?)task.TaskType ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@Title", task.Title);
            allocateCommand.Parameters.AddWithValue("@Description", (object?)task.Description ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@Status", task.Status);
            allocateCommand.Parameters.AddWithValue("@AssigneeType", (object?)task.AssigneeType ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@AssigneeId", (object?)task.AssigneeId ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@AssignedAgentId", (object?)task.AssignedAgentId ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@Priority", (object?)task.Priority ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@DueDate", (object?)task.DueDate ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@SortOrder", task.SortOrder);
            allocateCommand.Parameters.AddWithValue("@SourceTaskTemplateId", (object?)task.SourceTaskTemplateId ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@BatchId", (object?)task.BatchId ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@DecisionData", (object?)task.DecisionData ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@ResultData", (object?)task.ResultData ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@TemplateTodoData", (object?)task.TemplateTodoData ?? DBNull.Value);
            allocateCommand.Parameters.AddWithValue("@CreatedBy", task.CreatedBy);

            await allocateCommand.ExecuteNonQueryAsync();
        }

        return task;
    }

    public async Task<List<TaskItem>> GetTasksForProjectAsync(Guid projectId)
    {
        var tasks = new List<TaskItem>();
        await using var connection = new SqlConnection(_connectionString);
        // Tasks of one project sorted by SortOrder, then most recently updated first among equal
        // values. MapTask reads the 22 columns by position, and every task query in this file
        // repeats the same column order.
        await using var command = new SqlCommand(@"
				SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
					   SourceTaskTemplateId, DecisionData, ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey, TemplateTodoData, BatchId
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				ORDER BY SortOrder ASC, UpdatedAt DESC;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tasks.Add(MapTask(reader));
        }

        return tasks;
    }

    public async Task<List<TaskItem>> GetTasksForProjectsAsync(IReadOnlyCollection<Guid> projectIds)
    {
        // An empty or null set returns without a query, since the IN list needs at least one
        // parameter.
        if (projectIds == null || projectIds.Count == 0)
        {
            return new List<TaskItem>();
        }

        var tasks = new List<TaskItem>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;

        var projectIdParamNames = AddGuidListParameters(command, "@ProjectId", projectIds);

        // Rows are grouped by project, then ordered as in GetTasksForProjectAsync within each
        // project.
        command.CommandText = @"
					SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
						   SourceTaskTemplateId, DecisionData, ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey, TemplateTodoData, BatchId
					FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
					WHERE ProjectId IN (" + string.Join(", ", projectIdParamNames) + @")
					ORDER BY ProjectId ASC, SortOrder ASC, UpdatedAt DESC;";

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tasks.Add(MapTask(reader));
        }

        return tasks;
    }

    public async Task<List<TaskItem>> GetTasksAssignedToUserAsync(
        IReadOnlyCollection<Guid> projectIds,
        string username,
        bool excludeDone)
    {
        // A blank username or no projects returns an empty list without touching the database.
        if (projectIds == null || projectIds.Count == 0 || string.IsNullOrWhiteSpace(username))
        {
            return new List<TaskItem>();
        }

        var tasks = new List<TaskItem>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;

        var projectIdParamNames = AddGuidListParameters(command, "@ProjectId", projectIds);
        command.Parameters.AddWithValue("@AssigneeId", username);
        // Done tasks are filtered by a fixed literal appended to the text; the flag only decides
        // whether the clause is present.
        var doneClause = excludeDone ? " AND Status <> 'Done'" : string.Empty;

        // Both stored spellings of a human assignee, user and Human, are accepted, and LOWER on
        // both sides makes the username comparison case-insensitive. Results are ordered newest
        // update first across all projects.
        command.CommandText =
                $@"
					SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
						   SourceTaskTemplateId, DecisionData, ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey, TemplateTodoData, BatchId
					FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
					WHERE ProjectId IN ({string.Join(", ", projectIdParamNames)})
					  AND AssigneeType IN ('user', 'Human')
					  AND AssigneeId IS NOT NULL
					  AND LOWER(AssigneeId) = LOWER(@AssigneeId)
					  {doneClause}
					ORDER BY UpdatedAt DESC;";

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tasks.Add(MapTask(reader));
        }

        return tasks;
    }

    public async Task<TaskItem?> GetTaskAsync(Guid taskId)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT TaskId, ProjectId, ParentTaskId, TaskType, Title, Description, Status, AssigneeType, AssigneeId, Priority, DueDate, SortOrder,
					   SourceTaskTemplateId, DecisionData, ResultData, CreatedBy, CreatedAt, UpdatedAt, AssignedAgentId, TaskKey, TemplateTodoData, BatchId
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE TaskId = @TaskId;", connection);
        // Single task by id; null when absent.
        command.Parameters.AddWithValue("@TaskId", taskId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapTask(reader);
        }

        return null;
    }

    public async Task<bool> SetTemplateTodoDataIfNullAsync(Guid taskId, string templateTodoData)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Writes TemplateTodoData only while it is still NULL, so the first writer wins and later
        // calls return false; false is also returned when the task does not exist. A null input is
        // stored as the literal [].
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks]
				SET TemplateTodoData = @TemplateTodoData,
					UpdatedAt = SYSUTCDATETIME()
				WHERE TaskId = @TaskId
				  AND TemplateTodoData IS NULL;", connection);
        command.Parameters.AddWithValue("@TaskId", taskId);
        command.Parameters.AddWithValue("@TemplateTodoData", templateTodoData ?? "[]");

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync() > 0;
    }

    public async Task<Guid?> GetPlanTaskIdAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // When a project has several Plan tasks, the one updated most recently wins; null when
        // there is none.
        await using var command = new SqlCommand(@"
				SELECT TOP 1 TaskId
				FROM [dbo].[Ixrovik.Tasks] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId
				  AND TaskType = 'Plan'
				ORDER BY UpdatedAt DESC;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        return result == null || result == DBNull.Value
            ? null
            : (Guid)result;
    }

    public async Task<TaskUpdateResult?> UpdateTaskAsync(UpdateTaskRequest update, string issueActor = "Task service")
    {
        // Partial update: null request fields keep the stored value through COALESCE, except
        // priority, which uses IsPrioritySpecified so it can be set to NULL, and the assignee
        // fields, which follow clearAssignee and AssignedAgentId. Status before and after is
        // captured in the same statement and passed to IssueStore in one transaction. A task id
        // that matches no row returns null and still commits, with no issue update.
        var normalizedAssigneeType = string.IsNullOrWhiteSpace(update.AssigneeType)
            ? null
            : update.AssigneeType.Trim();
        // Blank strings are treated as absent and other values are trimmed, so an AssigneeId of "
        // bot-1 " is sent as bot-1.
        var normalizedAssigneeId = string.IsNullOrWhiteSpace(update.AssigneeId)
            ? null
            : update.AssigneeId.Trim();
        var normalizedPriority = string.IsNullOrWhiteSpace(update.Priority)
            ? null
            : update.Priority.Trim();
        // clearAssignee is true when an AssigneeId was supplied but is blank, or when an
        // AssigneeType other than Agent was supplied with no usable id. For example, AssigneeType
        // user with AssigneeId null gives true, and the SQL then sets AssigneeType, AssigneeId and
        // AssignedAgentId all to NULL; AssigneeType Agent with AssigneeId null gives false and
        // leaves the stored id in place.
        var clearAssignee = (update.AssigneeId != null && normalizedAssigneeId == null) ||
                            (update.AssigneeType != null &&
                             !string.Equals(normalizedAssigneeType, "Agent", StringComparison.OrdinalIgnoreCase) &&
                             normalizedAssigneeId == null);

        await using var connection = new SqlConnection(_connectionString);
        // An explicit AssignedAgentId wins over everything and forces AssigneeType to Agent.
        // Otherwise AssignedAgentId is cleared when the assignee is cleared, when a non-Agent type
        // is set, or when an Agent assignee is set that differs, ignoring case, from the current
        // one; sending the same agent assignee again keeps the existing claim. OUTPUT writes
        // deleted.Status and inserted.Status into @Updated, and the final SELECT returns that
        // pair, so an unknown TaskId returns no row.
        await using var command = new SqlCommand(@"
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
					Priority = CASE
						WHEN @ApplyPriority = 1 THEN @Priority
						ELSE Priority
					END,
					DueDate = COALESCE(@DueDate, DueDate),
					SortOrder = COALESCE(@SortOrder, SortOrder),
					SourceTaskTemplateId = COALESCE(@SourceTaskTemplateId, SourceTaskTemplateId),
					DecisionData = COALESCE(@DecisionData, DecisionData),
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
        command.Parameters.AddWithValue("@TaskId", update.TaskId);
        command.Parameters.AddWithValue("@TaskType", (object?)update.TaskType ?? DBNull.Value);
        command.Parameters.AddWithValue("@Title", (object?)update.Title ?? DBNull.Value);
        command.Parameters.AddWithValue("@Description", (object?)update.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("@Status", (object?)update.Status ?? DBNull.Value);
        command.Parameters.AddWithValue("@AssigneeType", (object?)normalizedAssigneeType ?? DBNull.Value);
        command.Parameters.AddWithValue("@AssigneeId", (object?)normalizedAssigneeId ?? DBNull.Value);
        command.Parameters.AddWithValue("@Priority", (object?)normalizedPriority ?? DBNull.Value);
        // IsPrioritySpecified decides whether Priority is written at all: when true and the
        // priority is blank, the column becomes NULL, and when false the stored value stays even
        // if a priority string was sent.
        command.Parameters.AddWithValue("@ApplyPriority", update.IsPrioritySpecified);
        command.Parameters.AddWithValue("@DueDate", (object?)update.DueDate ?? DBNull.Value);
        command.Parameters.AddWithValue("@SortOrder", (object?)update.SortOrder ?? DBNull.Value);
        command.Parameters.AddWithValue("@SourceTaskTemplateId", (object?)update.SourceTaskTemplateId ?? DBNull.Value);
        command.Parameters.AddWithValue("@DecisionData", (object?)update.DecisionData ?? DBNull.Value);
        command.Parameters.AddWithValue("@ResultData", (object?)update.ResultData ?? DBNull.Value);
        command.Parameters.AddWithValue("@ParentTaskId", (object?)update.ParentTaskId ?? DBNull.Value);
        command.Parameters.AddWithValue("@AssignedAgentId", (object?)update.AssignedAgentId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ClearAssignee", clearAssignee);

        await connection.OpenAsync();
        // The transaction starts only after the connection opens, and
        // IssueStore.PrepareTaskMutationAsync runs in it before the UPDATE, so whatever it reads
        // sees the task as it was before the change; its result is later passed to
        // ApplyTaskStateAsync.
        await using var tx = connection.BeginTransaction();
        var affectedGoalIssues = await IssueStore.PrepareTaskMutationAsync(connection, tx, update.TaskId);
        // A command on a connection with a pending local transaction must have that transaction
        // assigned or SqlClient refuses to execute it; the parameters were built earlier without
        // one.
        command.Transaction = tx;

        TaskUpdateResult? result = null;
        // The reader is disposed before ApplyTaskStateAsync issues its own commands on the same
        // connection.
        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                result = new TaskUpdateResult
                {
                    PreviousStatus = reader["PreviousStatus"] as string,
                    CurrentStatus = reader["CurrentStatus"] as string,
                };
            }
        }

        if (result != null)
        {
            result.AffectedIssueGoals = await IssueStore.ApplyTaskStateAsync(connection, tx, update.TaskId,
                result.PreviousStatus, result.CurrentStatus, issueActor, affectedGoalIssues, false);
        }

        // Commit happens even when no row was updated; an exception before this line leaves the
        // transaction uncommitted, and disposal rolls it back.
        await tx.CommitAsync();
        return result;
    }

    public async Task<bool> TryClaimTaskForLaunchAsync(Guid taskId, Guid claimToken)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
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
        command.Parameters.AddWithValue("@TaskId", taskId);
        command.Parameters.AddWithValue("@ClaimToken", claimToken);

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Undoes a claim only while AssignedAgentId still equals the caller's token, so a stale or
    /// different token changes nothing and returns an empty list. status defaults to Failed;
    /// passing null keeps the current status, and a null resultData keeps the stored result.
    /// </summary>
    public async Task<List<IssueGoalRevision>> ReleaseTaskClaimAsync(Guid taskId, Guid claimToken, string? status = "Failed", string? resultData = null)
    {
        var bumped = new List<IssueGoalRevision>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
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
        command.Parameters.AddWithValue("@Status", (object?)status ?? DBNull.Value);
        command.Parameters.AddWithValue("@ResultData", (object?)resultData ?? DBNull.Value);

        await connection.OpenAsync();
        await using var tx = connection.BeginTransaction();
        // Issue preparation and the status read run in the same transaction before the UPDATE, so
        // previous is the status the release starts from.
        var affectedGoalIssues = await IssueStore.PrepareTaskMutationAsync(connection, tx, taskId);
        string? previous;
        using (var read = IssueStore.Command(connection, tx, "SELECT Status FROM [Ixrovik.Tasks] WHERE TaskId=@id", "@id", taskId))
        {
            // ExecuteScalarAsync yields null when the task no longer exists, leaving previous
            // null.
            previous = (string?)await read.ExecuteScalarAsync();
        }
        command.Transaction = tx;
        if (await command.ExecuteNonQueryAsync() > 0)
        {
            // When status is null the task keeps its status, so previous is passed as both old and
            // new; with the default, an InProgress task is reported as going from InProgress to
            // Failed.
            bumped = await IssueStore.ApplyTaskStateAsync(connection, tx, taskId, previous, status ?? previous,
                "Task claim", affectedGoalIssues, false);
        }
        await tx.CommitAsync();
        return bumped;
    }

    /// <summary>
    /// Deletes the task and all its descendants in one transaction and returns the goal revisions
    /// gathered along the way, leaving any broadcast to the caller, for example through
    /// BroadcastIssueGoalChangesAsync.
    /// </summary>
    public async Task<List<IssueGoalRevision>> DeleteTaskAsync(Guid taskId)
    {
        var bumped = new List<IssueGoalRevision>();
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var tx = connection.BeginTransaction();
        await DeleteTaskAsyncInternal(taskId, connection, tx, bumped);
        await tx.CommitAsync();
        return bumped;
    }

    public async Task BroadcastIssueGoalChangesAsync(Guid projectId, IEnumerable<IssueGoalRevision>? bumped)
    {
        // The revisions are materialized once; null or empty input returns before any query.
        var revisions = bumped?.ToList();
        if (revisions == null || revisions.Count == 0)
        {
            return;
        }
        // Failures inside this try, from loading members to sending messages, are caught and
        // discarded by the empty catch, so callers never see them.
        try
        {
            var members = await GetProjectMembersAsync(projectId);
            foreach (var member in members)
            {
                // Only direct User members are notified, matched case-sensitively against User;
                // role members are skipped. Each user gets one message per revision, so 3 users
                // and 2 revisions make 6 calls.
                if (member.MemberType != "User") continue;
                foreach (var revision in revisions)
                {
                    Websockets.BroadcastGoalChanged(revision.GoalId.ToString(), revision.ProjectId.ToString(), member.MemberIdentifier, revision.IssueRevision);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Depth-first delete. For each task the issue state is applied first, with null previous and
    /// current status and the deletion flag set, while the task still exists; then children are
    /// deleted recursively, then dependency rows, agent links and the task row itself. For A with
    /// child B and grandchild C, rows are removed in the order C, B, A, and bumped receives A's
    /// revisions, then B's, then C's.
    /// </summary>
    private async Task DeleteTaskAsyncInternal(Guid taskId, SqlConnection connection, SqlTransaction transaction, List<IssueGoalRevision> bumped)
    {
        var affectedGoalIssues = await IssueStore.PrepareTaskMutationAsync(connection, transaction, taskId);
        bumped.AddRange(await IssueStore.ApplyTaskStateAsync(connection, transaction, taskId,
            null, null, "Task deletion", affectedGoalIssues, true));
        // Check for child tasks
        var childTaskIds = new List<Guid>();
        await using var cmd = new SqlCommand("SELECT TaskId FROM [dbo].[Ixrovik.Tasks] WHERE ParentTaskId = @TaskId;", connection, transaction);
        cmd.Parameters.AddWithValue("@TaskId", taskId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            childTaskIds.Add(reader.GetGuid(0));
        }
        // The reader must be closed before the recursive calls and later commands reuse the
        // connection; its using declaration alone would keep it open until the method returns.
        reader.Close();

        // Recursively delete child tasks
        foreach (var childId in childTaskIds)
        {
            // Recursing before this task's own cleanup means each descendant's dependencies, agent
            // links and row are gone before its parent's.
            await DeleteTaskAsyncInternal(childId, connection, transaction, bumped);
        }

        // Delete dependencies involving this task
        await using var cmdDep = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies] WHERE DependsOnTaskId = @TaskId OR TaskId = @TaskId;", connection, transaction);
        // Both directions go: rows where this task waits on another and rows where another task
        // waits on it.
        cmdDep.Parameters.AddWithValue("@TaskId", taskId);
        await cmdDep.ExecuteNonQueryAsync();

        // Clear task linkage on attached agents while preserving the agent transcript.
        await using var cmdAgentUpdate = new SqlCommand("UPDATE [dbo].[Ixrovik.Agents] SET TaskId = NULL WHERE TaskId = @TaskId;", connection, transaction);
        cmdAgentUpdate.Parameters.AddWithValue("@TaskId", taskId);
        await cmdAgentUpdate.ExecuteNonQueryAsync();

        // Delete the task itself
        await using var cmdTask = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks] WHERE TaskId = @TaskId;", connection, transaction);
        cmdTask.Parameters.AddWithValue("@TaskId", taskId);
        await cmdTask.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Counts in-progress agent tasks of the project whose AssignedAgentId joins to an agents row
    /// with status Running; a claim token that matches no Id in that table is not counted. COUNT
    /// always returns one int row, so the cast receives a value.
    /// </summary>
    public async Task<int> CountRunningAgentTasksAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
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
        return (int)await command.ExecuteScalarAsync();
    }

    // Comments
    public async Task<TaskComment> AddCommentAsync(TaskComment comment)
    {
        // CreatedAt is set by the server and not read back into the returned comment.
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Comments]
					(CommentId, TaskId, Text, Author, AuthorDisplayName, CreatedAt, AuthorType, AuthorAgentId)
				VALUES
					(@CommentId, @TaskId, @Text, @Author, @AuthorDisplayName, SYSUTCDATETIME(), @AuthorType, @AuthorAgentId);", connection);
        command.Parameters.AddWithValue("@CommentId", comment.CommentId);
        command.Parameters.AddWithValue("@TaskId", comment.TaskId);
        command.Parameters.AddWithValue("@Text", comment.Text);
        command.Parameters.AddWithValue("@Author", comment.Author);
        command.Parameters.AddWithValue("@AuthorDisplayName", (object?)comment.AuthorDisplayName ?? DBNull.Value);
        command.Parameters.AddWithValue("@AuthorType", (object?)comment.AuthorType ?? DBNull.Value);
        command.Parameters.AddWithValue("@AuthorAgentId", (object?)comment.AuthorAgentId ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        return comment;
    }

    public async Task<List<TaskComment>> GetCommentsAsync(Guid taskId)
    {
        var comments = new List<TaskComment>();
        await using var connection = new SqlConnection(_connectionString);
        // Newest comments first; CommentColumns supplies the column list in MapComment's order.
        await using var command = new SqlCommand($@"
				SELECT {CommentColumns}
				FROM [dbo].[Ixrovik.Tasks.Comments] WITH (NOLOCK)
				WHERE TaskId = @TaskId
				ORDER BY CreatedAt DESC;", connection);
        command.Parameters.AddWithValue("@TaskId", taskId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            comments.Add(MapComment(reader));
        }

        return comments;
    }

    public async Task<TaskComment?> GetCommentAsync(Guid commentId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Single comment by id; null when absent.
        await using var command = new SqlCommand($@"
				SELECT {CommentColumns}
				FROM [dbo].[Ixrovik.Tasks.Comments] WITH (NOLOCK)
				WHERE CommentId = @CommentId;", connection);
        command.Parameters.AddWithValue("@CommentId", commentId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapComment(reader);
        }

        return null;
    }

    public async Task DeleteCommentAsync(Guid commentId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Deleting an unknown id affects no row and raises no error.
        await using var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks.Comments] WHERE CommentId = @CommentId;", connection);
        command.Parameters.AddWithValue("@CommentId", commentId);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    // Project dependencies
    public async Task<ProjectDependency> AddProjectDependencyAsync(ProjectDependency dependency)
    {
        // CreatedAt comes from the server; a null CreatedBy is stored as an empty string.
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.ProjectDependencies]
					(ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt)
				VALUES
					(@ProjectDependencyId, @ProjectId, @DependsOnProjectId, @DependencyType, @CreatedBy, SYSUTCDATETIME());", connection);
        command.Parameters.AddWithValue("@ProjectDependencyId", dependency.ProjectDependencyId);
        command.Parameters.AddWithValue("@ProjectId", dependency.ProjectId);
        command.Parameters.AddWithValue("@DependsOnProjectId", dependency.DependsOnProjectId);
        command.Parameters.AddWithValue("@DependencyType", dependency.DependencyType);
        command.Parameters.AddWithValue("@CreatedBy", dependency.CreatedBy ?? string.Empty);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        return dependency;
    }

    public async Task<List<ProjectDependency>> GetProjectDependenciesForProjectAsync(Guid projectId)
    {
        var dependencies = new List<ProjectDependency>();
        await using var connection = new SqlConnection(_connectionString);
        // Dependencies where the given project is the dependent side; rows where it is the target
        // come from GetDependentProjectIdsAsync.
        await using var command = new SqlCommand(@"
				SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            dependencies.Add(MapProjectDependency(reader));
        }

        return dependencies;
    }

    public async Task<List<ProjectDependency>> GetProjectDependenciesForProjectsAsync(IReadOnlyCollection<Guid> projectIds)
    {
        // Null or empty input returns an empty list without a query.
        if (projectIds == null || projectIds.Count == 0)
        {
            return new List<ProjectDependency>();
        }

        var dependencies = new List<ProjectDependency>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;

        var projectIdParamNames = AddGuidListParameters(command, "@ProjectId", projectIds);

        // Filters on ProjectId only, the dependent side, matching the single-project variant.
        command.CommandText = @"
					SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
					FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
					WHERE ProjectId IN (" + string.Join(", ", projectIdParamNames) + ");";

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            dependencies.Add(MapProjectDependency(reader));
        }

        return dependencies;
    }

    public async Task<ProjectDependency?> GetProjectDependencyAsync(Guid projectDependencyId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Single project dependency by id; null when absent.
        await using var command = new SqlCommand(@"
				SELECT ProjectDependencyId, ProjectId, DependsOnProjectId, DependencyType, CreatedBy, CreatedAt
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE ProjectDependencyId = @ProjectDependencyId;", connection);
        command.Parameters.AddWithValue("@ProjectDependencyId", projectDependencyId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapProjectDependency(reader);
        }

        return null;
    }

    public async Task<int> RemoveProjectDependencyAsync(Guid projectDependencyId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Returns the deleted row count, 0 for an unknown id.
        await using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
				WHERE ProjectDependencyId = @ProjectDependencyId;", connection);
        command.Parameters.AddWithValue("@ProjectDependencyId", projectDependencyId);

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync();
    }

    public async Task<int> RemoveProjectDependencyAsync(Guid projectId, Guid dependsOnProjectId, string? dependencyType)
    {
        await using var connection = new SqlConnection(_connectionString);
        // A null dependencyType deletes every dependency between the pair whatever its type, while
        // a value limits deletion to that type; the return value is the number of rows removed.
        await using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.ProjectDependencies]
				WHERE ProjectId = @ProjectId
				  AND DependsOnProjectId = @DependsOnProjectId
				  AND (@DependencyType IS NULL OR DependencyType = @DependencyType);", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@DependsOnProjectId", dependsOnProjectId);
        command.Parameters.AddWithValue("@DependencyType", (object?)dependencyType ?? DBNull.Value);

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync();
    }

    public async Task<List<Guid>> GetDependentProjectIdsAsync(Guid dependsOnProjectId)
    {
        var projectIds = new List<Guid>();
        await using var connection = new SqlConnection(_connectionString);
        // Projects that depend on the given one; a project linked by several dependency rows
        // appears once per row, since there is no DISTINCT.
        await using var command = new SqlCommand(@"
				SELECT ProjectId
				FROM [dbo].[Ixrovik.Tasks.ProjectDependencies] WITH (NOLOCK)
				WHERE DependsOnProjectId = @DependsOnProjectId;", connection);
        command.Parameters.AddWithValue("@DependsOnProjectId", dependsOnProjectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projectIds.Add(reader.GetGuid(0));
        }

        return projectIds;
    }

    // Task dependencies
    public async Task<TaskDependency> AddDependencyAsync(TaskDependency dependency)
    {
        // DependencyType is stored as given; rows typed BlockedBy are the ones
        // TryClaimTaskForLaunchAsync, GetRunnableTasksAsync and GetQueuedAgentTasksAsync consult
        // when deciding whether a task is blocked.
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Dependencies]
					(DependencyId, TaskId, DependsOnTaskId, DependencyType)
				VALUES
					(@DependencyId, @TaskId, @DependsOnTaskId, @DependencyType);", connection);
        command.Parameters.AddWithValue("@DependencyId", dependency.DependencyId);
        command.Parameters.AddWithValue("@TaskId", dependency.TaskId);
        command.Parameters.AddWithValue("@DependsOnTaskId", dependency.DependsOnTaskId);
        command.Parameters.AddWithValue("@DependencyType", dependency.DependencyType);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        return dependency;
    }

    public async Task<List<TaskDependency>> GetDependenciesForProjectAsync(Guid projectId)
    {
        var deps = new List<TaskDependency>();
        await using var connection = new SqlConnection(_connectionString);
        // Project membership is judged by the dependent task, d.TaskId, so a dependency whose
        // blocking task lives in another project is still returned.
        await using var command = new SqlCommand(@"
				SELECT d.DependencyId, d.TaskId, d.DependsOnTaskId, d.DependencyType
				FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
				INNER JOIN [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
					ON t.TaskId = d.TaskId
				WHERE t.ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            deps.Add(MapDependency(reader));
        }

        return deps;
    }

    public async Task<List<TaskDependency>> GetDependenciesForProjectsAsync(IReadOnlyCollection<Guid> projectIds)
    {
        // Null or empty input returns an empty list without a query.
        if (projectIds == null || projectIds.Count == 0)
        {
            return new List<TaskDependency>();
        }

        var deps = new List<TaskDependency>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand();
        command.Connection = connection;

        var projectIdParamNames = AddGuidListParameters(command, "@ProjectId", projectIds);

        // Same join and filter as GetDependenciesForProjectAsync over a numbered-parameter list of
        // project ids.
        command.CommandText = @"
					SELECT d.DependencyId, d.TaskId, d.DependsOnTaskId, d.DependencyType
					FROM [dbo].[Ixrovik.Tasks.Dependencies] d WITH (NOLOCK)
					INNER JOIN [dbo].[Ixrovik.Tasks] t WITH (NOLOCK)
						ON t.TaskId = d.TaskId
					WHERE t.ProjectId IN (" + string.Join(", ", projectIdParamNames) + ");";

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            deps.Add(MapDependency(reader));
        }

        return deps;
    }

    public async Task<TaskDependency?> GetDependencyAsync(Guid dependencyId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Single task dependency by id; null when absent.
        await using var command = new SqlCommand(@"
				SELECT DependencyId, TaskId, DependsOnTaskId, DependencyType
				FROM [dbo].[Ixrovik.Tasks.Dependencies] WITH (NOLOCK)
				WHERE DependencyId = @DependencyId;", connection);
        command.Parameters.AddWithValue("@DependencyId", dependencyId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapDependency(reader);
        }

        return null;
    }

    public async Task<int> RemoveDependencyAsync(Guid dependencyId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Returns the deleted row count, 0 for an unknown id.
        await using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies]
				WHERE DependencyId = @DependencyId;", connection);
        command.Parameters.AddWithValue("@DependencyId", dependencyId);

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync();
    }

    public async Task<int> RemoveDependencyAsync(Guid taskId, Guid dependsOnTaskId, string? dependencyType)
    {
        await using var connection = new SqlConnection(_connectionString);
        // As in the project variant, a null dependencyType removes every type between the two
        // tasks, and the return value is the number of rows deleted.
        await using var command = new SqlCommand(@"
				DELETE FROM [dbo].[Ixrovik.Tasks.Dependencies]
				WHERE TaskId = @TaskId
				  AND DependsOnTaskId = @DependsOnTaskId
				  AND (@DependencyType IS NULL OR DependencyType = @DependencyType);", connection);
        command.Parameters.AddWithValue("@TaskId", taskId);
        command.Parameters.AddWithValue("@DependsOnTaskId", dependsOnTaskId);
        command.Parameters.AddWithValue("@DependencyType", (object?)dependencyType ?? DBNull.Value);

        await connection.OpenAsync();
        return await command.ExecuteNonQueryAsync();
    }

    // Attachments
    public async Task<TaskAttachment> AddAttachmentAsync(TaskAttachment attachment)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Metadata and optional binary content go into one row; a null FileContent is stored as
        // NULL, and UploadedAt comes from the server.
        await using var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Attachments]
					(AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt, FileContent)
				VALUES
					(@AttachmentId, @TaskId, @FileName, @FileType, @StoredPath, @FileSize, @UploadedBy, SYSUTCDATETIME(), @FileContent);", connection);
        command.Parameters.AddWithValue("@AttachmentId", attachment.AttachmentId);
        command.Parameters.AddWithValue("@TaskId", attachment.TaskId);
        command.Parameters.AddWithValue("@FileName", attachment.FileName);
        command.Parameters.AddWithValue("@FileType", (object?)attachment.FileType ?? DBNull.Value);
        command.Parameters.AddWithValue("@StoredPath", attachment.StoredPath);
        command.Parameters.AddWithValue("@FileSize", attachment.FileSize);
        command.Parameters.AddWithValue("@UploadedBy", attachment.UploadedBy);
        command.Parameters.AddWithValue("@FileContent", (object?)attachment.FileContent ?? DBNull.Value);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
        return attachment;
    }

    public async Task<TaskAttachment?> GetAttachmentAsync(Guid attachmentId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Metadata only: the SELECT stops at eight columns, so MapAttachment leaves FileContent
        // null; GetAttachmentWithContentAsync returns the bytes.
        await using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE AttachmentId = @AttachmentId;", connection);
        command.Parameters.AddWithValue("@AttachmentId", attachmentId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapAttachment(reader);
        }

        return null;
    }

    public async Task<List<TaskAttachment>> GetAttachmentsAsync(Guid taskId)
    {
        var attachments = new List<TaskAttachment>();
        await using var connection = new SqlConnection(_connectionString);
        // All attachments of a task, newest upload first, without content.
        await using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE TaskId = @TaskId
				ORDER BY UploadedAt DESC;", connection);
        command.Parameters.AddWithValue("@TaskId", taskId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            attachments.Add(MapAttachment(reader));
        }

        return attachments;
    }

    public async Task<TaskAttachment?> GetAttachmentWithContentAsync(Guid attachmentId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Adds FileContent as a ninth column, which MapAttachment reads as a byte array when it is
        // not NULL.
        await using var command = new SqlCommand(@"
				SELECT AttachmentId, TaskId, FileName, FileType, StoredPath, FileSize, UploadedBy, UploadedAt, FileContent
				FROM [dbo].[Ixrovik.Tasks.Attachments] WITH (NOLOCK)
				WHERE AttachmentId = @AttachmentId;", connection);
        command.Parameters.AddWithValue("@AttachmentId", attachmentId);

        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
        if (await reader.ReadAsync())
        {
            return MapAttachment(reader);
        }

        return null;
    }

    public async Task DeleteAttachmentAsync(Guid attachmentId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Removes only the database row for the attachment.
        await using var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Tasks.Attachments] WHERE AttachmentId = @AttachmentId;", connection);
        command.Parameters.AddWithValue("@AttachmentId", attachmentId);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    // Methods for agent automation
    public async Task<List<TaskItem>> GetRunnableTasksAsync(Guid projectId)
    {
        var tasks = new List<TaskItem>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT t.TaskId, t.ProjectId, t.ParentTaskId, t.TaskType, t.Title, t.Description, t.Status,
					   t.AssigneeType, t.AssigneeId, t.Priority, t.DueDate, t.SortOrder,
					   t.SourceTaskTemplateId, t.DecisionData, t.ResultData, t.CreatedBy, t.CreatedAt, t.UpdatedAt, t.AssignedAgentId, t.TaskKey, t.TemplateTodoData, t.BatchId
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
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tasks.Add(MapTask(reader));
        }

        return tasks;
    }

    public async Task<List<TaskItem>> GetQueuedAgentTasksAsync(Guid projectId)
    {
        var tasks = new List<TaskItem>();
        await using var connection = new SqlConnection(_connectionString);
        await using var command = new SqlCommand(@"
				SELECT t.TaskId, t.ProjectId, t.ParentTaskId, t.TaskType, t.Title, t.Description, t.Status,
					   t.AssigneeType, t.AssigneeId, t.Priority, t.DueDate, t.SortOrder,
					   t.SourceTaskTemplateId, t.DecisionData, t.ResultData, t.CreatedBy, t.CreatedAt, t.UpdatedAt, t.AssignedAgentId, t.TaskKey, t.TemplateTodoData, t.BatchId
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
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tasks.Add(MapTask(reader));
        }

        return tasks;
    }

    public async Task<int> GetRunningAgentCountAsync(Guid projectId)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Counts with the same join and filters as CountRunningAgentTasksAsync: in-progress agent
        // tasks whose AssignedAgentId joins to a Running agent row.
        await using var command = new SqlCommand(@"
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
        return (int)await command.ExecuteScalarAsync();
    }

    public async Task UpdateProjectCostAsync(Guid projectId, decimal costToAdd)
    {
        await using var connection = new SqlConnection(_connectionString);
        // Adds costToAdd to CostUsed in one statement, the same way AddProjectCostAsync applies
        // its delta.
        await using var command = new SqlCommand(@"
				UPDATE [dbo].[Ixrovik.Tasks.Projects]
				SET CostUsed = CostUsed + @CostToAdd,
				    UpdatedAt = SYSUTCDATETIME()
				WHERE ProjectId = @ProjectId;", connection);
        command.Parameters.AddWithValue("@ProjectId", projectId);
        command.Parameters.AddWithValue("@CostToAdd", costToAdd);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();

        await using var verify = new SqlCommand(@"
				SELECT CostUsed
				FROM [dbo].[Ixrovik.Tasks.Projects] WITH (NOLOCK)
				WHERE ProjectId = @ProjectId;", connection);
        verify.Parameters.AddWithValue("@ProjectId", projectId);
        var updated = await verify.ExecuteScalarAsync();
        var updatedCost = updated == null || updated == DBNull.Value ? 0 : Convert.ToDecimal(updated);
    }

    // Helper methods
    private static Project MapProject(SqlDataReader reader)
    {
        // Maps the 19-column project SELECT used by every project query, by ordinal:
        // CreatedBySubjectId and ExecutionSubjectId sit at 17 and 18 after the timestamps, not
        // beside CreatedBy and ExecutionUserId. A NULL TaskPrefix, NextTaskSequence or
        // DefaultAgentMode reads back as PRJ, 1 or supervised, the same defaults
        // CreateProjectAsync writes.
        return new Project
        {
            ProjectId = reader.GetGuid(0),
            ParentProjectId = reader.IsDBNull(1) ? null : reader.GetGuid(1),
            Title = reader.GetString(2),
            Description = reader.IsDBNull(3) ? null : reader.GetString(3),
            Status = reader.GetString(4),
            TaskPrefix = reader.IsDBNull(5) ? "PRJ" : reader.GetString(5),
            NextTaskSequence = reader.IsDBNull(6) ? 1 : reader.GetInt32(6),
            CostLimit = reader.IsDBNull(7) ? (decimal?)null : reader.GetDecimal(7),
            CostUsed = reader.GetDecimal(8),
            MaxConcurrentAgents = reader.GetInt32(9),
            DefaultAgentMode = reader.IsDBNull(10) ? "supervised" : reader.GetString(10),
            CreatedBy = reader.GetString(11),
            ExecutionUserId = reader.IsDBNull(12) ? null : reader.GetString(12),
            ExecutionUserDisplayName = reader.IsDBNull(13) ? null : reader.GetString(13),
            SourceProjectTemplateId = reader.IsDBNull(14) ? null : reader.GetGuid(14),
            CreatedAt = reader.GetDateTime(15),
            UpdatedAt = reader.GetDateTime(16),
            CreatedBySubjectId = reader.IsDBNull(17) ? null : reader.GetString(17),
            ExecutionSubjectId = reader.IsDBNull(18) ? null : reader.GetString(18)
        };
    }

    private static ProjectMember MapProjectMember(SqlDataReader reader)
    {
        // Ordinals follow the member SELECTs, where the two subject ids come last at 7 and 8.
        return new ProjectMember
        {
            MemberId = reader.GetGuid(0),
            ProjectId = reader.GetGuid(1),
            MemberType = reader.GetString(2),
            MemberIdentifier = reader.GetString(3),
            Permission = reader.GetString(4),
            AddedBy = reader.GetString(5),
            AddedAt = reader.GetDateTime(6),
            MemberSubjectId = reader.IsDBNull(7) ? null : reader.GetString(7),
            AddedBySubjectId = reader.IsDBNull(8) ? null : reader.GetString(8)
        };
    }

    private static ProjectDependency MapProjectDependency(SqlDataReader reader)
    {
        // CreatedBy is read with GetString, so the column must not be NULL;
        // AddProjectDependencyAsync writes an empty string instead of NULL.
        return new ProjectDependency
        {
            ProjectDependencyId = reader.GetGuid(0),
            ProjectId = reader.GetGuid(1),
            DependsOnProjectId = reader.GetGuid(2),
            DependencyType = reader.GetString(3),
            CreatedBy = reader.GetString(4),
            CreatedAt = reader.GetDateTime(5)
        };
    }

    private static ProjectProperty MapProjectProperty(SqlDataReader reader)
    {
        // StringValue and ItemCollectionId may each be NULL and map to null; the other seven
        // columns are read as required values.
        return new ProjectProperty
        {
            PropertyId = reader.GetGuid(0),
            ProjectId = reader.GetGuid(1),
            PropertyKey = reader.GetString(2),
            ValueType = reader.GetString(3),
            StringValue = reader.IsDBNull(4) ? null : reader.GetString(4),
            ItemCollectionId = reader.IsDBNull(5) ? null : reader.GetGuid(5),
            CreatedBy = reader.GetString(6),
            CreatedAt = reader.GetDateTime(7),
            UpdatedAt = reader.GetDateTime(8)
        };
    }

    private static string? NormalizeAssigneeTypeFromDb(string? raw)
    {
        // Stored assignee types are trimmed, and Human in any case becomes user, so callers see
        // one spelling for human assignees, while blank becomes null. " human " gives user and "
        // Agent " gives Agent.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = raw.Trim();
        if (string.Equals(normalized, "Human", StringComparison.OrdinalIgnoreCase))
        {
            return "user";
        }

        return normalized;
    }

    private static TaskItem MapTask(SqlDataReader reader)
    {
        // Reads the 22 task columns by ordinal in the order every task SELECT here lists them;
        // AssigneeType goes through NormalizeAssigneeTypeFromDb, and AssignedAgentId, TaskKey,
        // TemplateTodoData and BatchId sit at 18 to 21.
        var task = new TaskItem
        {
            TaskId = reader.GetGuid(0),
            ProjectId = reader.GetGuid(1),
            ParentTaskId = reader.IsDBNull(2) ? null : reader.GetGuid(2),
            TaskType = reader.IsDBNull(3) ? null : reader.GetString(3),
            Title = reader.GetString(4),
            Description = reader.IsDBNull(5) ? null : reader.GetString(5),
            Status = reader.GetString(6),
            AssigneeType = reader.IsDBNull(7) ? null : NormalizeAssigneeTypeFromDb(reader.GetString(7)),
            AssigneeId = reader.IsDBNull(8) ? null : reader.GetString(8),
            Priority = reader.IsDBNull(9) ? null : reader.GetString(9),
            DueDate = reader.IsDBNull(10) ? (DateTime?)null : reader.GetDateTime(10),
            SortOrder = reader.GetInt32(11),
            SourceTaskTemplateId = reader.IsDBNull(12) ? null : reader.GetGuid(12),
            DecisionData = reader.IsDBNull(13) ? null : reader.GetString(13),
            ResultData = reader.IsDBNull(14) ? null : reader.GetString(14),
            CreatedBy = reader.GetString(15),
            CreatedAt = reader.GetDateTime(16),
            UpdatedAt = reader.GetDateTime(17),
            AssignedAgentId = reader.IsDBNull(18) ? null : reader.GetGuid(18),
            TaskKey = reader.IsDBNull(19) ? null : reader.GetString(19),
            TemplateTodoData = reader.IsDBNull(20) ? null : reader.GetString(20),
            BatchId = reader.IsDBNull(21) ? null : reader.GetGuid(21)
        };
        return task;
    }

    private static TaskComment MapComment(SqlDataReader reader)
    {
        // Ordinals follow CommentColumns.
        return new TaskComment
        {
            CommentId = reader.GetGuid(0),
            TaskId = reader.GetGuid(1),
            Text = reader.GetString(2),
            Author = reader.GetString(3),
            AuthorDisplayName = reader.IsDBNull(4) ? null : reader.GetString(4),
            CreatedAt = reader.GetDateTime(5),
            AuthorType = reader.IsDBNull(6) ? null : reader.GetString(6),
            AuthorAgentId = reader.IsDBNull(7) ? null : reader.GetGuid(7)
        };
    }

    private static TaskDependency MapDependency(SqlDataReader reader)
    {
        return new TaskDependency
        {
            DependencyId = reader.GetGuid(0),
            TaskId = reader.GetGuid(1),
            DependsOnTaskId = reader.GetGuid(2),
            DependencyType = reader.GetString(3)
        };
    }

    private static List<string> AddGuidListParameters(SqlCommand command, string prefix, IEnumerable<Guid> ids)
    {
        var names = new List<string>();
        if (command == null || ids == null)
        {
            return names;
        }

        var index = 0;
        foreach (var id in ids.Distinct())
        {
            var name = $"{prefix}{index++}";
            command.Parameters.AddWithValue(name, id);
            names.Add(name);
        }

        return names;
    }

    private static TaskAttachment MapAttachment(SqlDataReader reader)
    {
        // FieldCount tells the two attachment queries apart: only GetAttachmentWithContentAsync
        // selects a ninth column, so metadata reads leave FileContent null instead of failing on a
        // missing ordinal.
        return new TaskAttachment
        {
            AttachmentId = reader.GetGuid(0),
            TaskId = reader.GetGuid(1),
            FileName = reader.GetString(2),
            FileType = reader.IsDBNull(3) ? null : reader.GetString(3),
            StoredPath = reader.GetString(4),
            FileSize = reader.GetInt64(5),
            UploadedBy = reader.GetString(6),
            UploadedAt = reader.GetDateTime(7),
            FileContent = reader.FieldCount > 8 && !reader.IsDBNull(8) ? (byte[])reader[8] : null
        };
    }

    /// <summary>
    /// Keeps the higher-ranked of two permission names. A blank candidate keeps current, and a
    /// blank current takes the candidate. Names outside Viewer, Editor and Owner score 0, and ties
    /// keep current. Viewer then Editor gives Editor, Viewer then an unknown name gives Viewer, an
    /// unknown current then Viewer gives Viewer, and two unknown names keep the first.
    /// </summary>
    private static string? ChooseHigherPermission(string? current, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return current;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return candidate;
        }

        // Built on each call; lookups ignore case, so owner and Owner rank the same, but the
        // returned spelling is whichever input string won.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Viewer"] = 1,
            ["Editor"] = 2,
            ["Owner"] = 3,
        };

        var currentScore = map.TryGetValue(current, out var cs) ? cs : 0;
        var candidateScore = map.TryGetValue(candidate, out var os) ? os : 0;
        return candidateScore > currentScore ? candidate : current;
    }
}
