/*
 * Reads and writes goal and subgoal rows in two SQL Server tables through plain ADO.NET commands,
 * and maps result rows to Goal and Subgoal by column ordinal. Every public method opens its own
 * short-lived connection from CreateConnection, which runs session SET options as soon as it
 * opens. Nothing is shared between calls except the connection string. Subgoal creates, updates
 * and deletes also increment the parent goal's IssueRevision in the same command, and so do goal
 * updates that set the target scope. A subgoal delete also runs inside a transaction that first
 * looks up the parent goal and calls IssueStore.LockGoalAsync on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
	/// <summary>
	/// Database access for goals and subgoals (<c>[Ixrovik.Tasks.Goals]</c>, <c>[Ixrovik.Tasks.Subgoals]</c>).
	/// Executes exclusively against the platform database. Async end-to-end.
	/// </summary>
	public class GoalStore
	{
		/// <summary>
		/// This is the only per-instance state; each call builds a fresh connection from it, so
		/// concurrent calls never share a connection object.
		/// </summary>
		private readonly string _connectionString;

		/// <summary>
		/// Column list for the multi-goal query; its order must match the ordinals in MapGoal, from
		/// GoalId at 0 to IssueRevision at 16. The single-goal queries spell the same list out by
		/// hand, so a column change has to be made in all three places.
		/// </summary>
		private const string GoalColumns =
			"GoalId, ProjectId, Title, Description, SourceGoalTemplateId, SourceGoalTemplateName, Status, DataJson, TargetScopeJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, IssueRevision";

		/// <summary>
		/// Same contract for MapSubgoal: TargetStore is last, at ordinal 16, and the single-subgoal
		/// query repeats this list by hand.
		/// </summary>
		private const string SubgoalColumns =
			"SubgoalId, GoalId, Title, Description, TargetItemId, TargetItemLanguage, TargetItemPath, Status, DataJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, TargetStore";

		/// <summary>
		/// The connection string is stored as given without checks, so a bad value only shows up
		/// when a method opens a connection.
		/// </summary>
		public GoalStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		// ------------------------------------------------------------------------- Goals

		public async Task<Goal> CreateGoalAsync(Goal goal)
		{
			// Inserts one goal row with the caller-supplied GoalId. CreatedAt and UpdatedAt come
			// from the server clock via SYSUTCDATETIME(), and IssueRevision is not in the column
			// list, so its starting value is whatever the table assigns.
			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Tasks.Goals]
					(GoalId, ProjectId, Title, Description, SourceGoalTemplateId, SourceGoalTemplateName, Status, DataJson, TargetScopeJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt)
				VALUES
					(@GoalId, @ProjectId, @Title, @Description, @SourceGoalTemplateId, @SourceGoalTemplateName, @Status, @DataJson, @TargetScopeJson, @SortOrder, @CreatedBy, @CreatedByType, SYSUTCDATETIME(), @UpdatedBy, @UpdatedByType, SYSUTCDATETIME());", connection))
				{
					command.Parameters.AddWithValue("@GoalId", goal.GoalId);
					command.Parameters.AddWithValue("@ProjectId", goal.ProjectId);
					// A null Title or CreatedBy is stored as an empty string, whereas the optional
					// text columns map null to DBNull.
					command.Parameters.AddWithValue("@Title", goal.Title ?? string.Empty);
					command.Parameters.AddWithValue("@Description", (object)goal.Description ?? DBNull.Value);
					command.Parameters.AddWithValue("@SourceGoalTemplateId", (object)goal.SourceGoalTemplateId ?? DBNull.Value);
					command.Parameters.AddWithValue("@SourceGoalTemplateName", (object)goal.SourceGoalTemplateName ?? DBNull.Value);
					// A blank or whitespace status defaults to "Open"; for example "  " becomes
					// "Open", while "Done" is kept as is.
					command.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(goal.Status) ? "Open" : goal.Status);
					command.Parameters.AddWithValue("@DataJson", (object)goal.DataJson ?? DBNull.Value);
					command.Parameters.AddWithValue("@TargetScopeJson", (object)goal.TargetScopeJson ?? DBNull.Value);
					command.Parameters.AddWithValue("@SortOrder", goal.SortOrder);
					command.Parameters.AddWithValue("@CreatedBy", goal.CreatedBy ?? string.Empty);
					command.Parameters.AddWithValue("@CreatedByType", string.IsNullOrWhiteSpace(goal.CreatedByType) ? "User" : goal.CreatedByType);
					// Audit fields fall back to the creator: UpdatedBy uses CreatedBy when null,
					// and UpdatedByType uses UpdatedByType, else CreatedByType, else "User".
					// Example: CreatedByType "Agent" with UpdatedByType null stores "Agent" in
					// both type columns.
					command.Parameters.AddWithValue("@UpdatedBy", goal.UpdatedBy ?? goal.CreatedBy ?? string.Empty);
					command.Parameters.AddWithValue("@UpdatedByType", string.IsNullOrWhiteSpace(goal.UpdatedByType) ? (string.IsNullOrWhiteSpace(goal.CreatedByType) ? "User" : goal.CreatedByType) : goal.UpdatedByType);

					// Opening raises the StateChange handler attached in CreateConnection, so the
					// session options are applied before the insert runs.
					await connection.OpenAsync();
					await command.ExecuteNonQueryAsync();
				}
			}

			// Returns the same instance it was given; the server-set timestamps and IssueRevision
			// are not read back into it.
			return goal;
		}

		/// <summary>
		/// Returns null when no row has that id. MapGoal reads Status and IssueRevision without a
		/// null check, so a row holding NULL in either column throws during mapping.
		/// </summary>
		public async Task<Goal> GetGoalAsync(Guid goalId)
		{
			const string sql = @"
				SELECT GoalId, ProjectId, Title, Description, SourceGoalTemplateId, SourceGoalTemplateName, Status, DataJson, TargetScopeJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, IssueRevision
				FROM [dbo].[Ixrovik.Tasks.Goals]
				WHERE GoalId = @GoalId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@GoalId", goalId);

					await connection.OpenAsync();
					// SingleRow lets the provider stop after the first row, and only that row is
					// mapped.
					using (SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
					{
						if (await reader.ReadAsync())
						{
							return MapGoal(reader);
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Resolves an already-instantiated goal by (project, source template).
		/// </summary>
		public async Task<Goal> GetGoalByProjectAndTemplateAsync(Guid projectId, Guid sourceGoalTemplateId)
		{
			// If several goals in the project share the template id, TOP 1 without ORDER BY
			// returns one of them with no guaranteed choice; if none match, the method returns
			// null.
			const string sql = @"
				SELECT TOP 1 GoalId, ProjectId, Title, Description, SourceGoalTemplateId, SourceGoalTemplateName, Status, DataJson, TargetScopeJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, IssueRevision
				FROM [dbo].[Ixrovik.Tasks.Goals]
				WHERE ProjectId = @ProjectId AND SourceGoalTemplateId = @SourceGoalTemplateId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@ProjectId", projectId);
					command.Parameters.AddWithValue("@SourceGoalTemplateId", sourceGoalTemplateId);

					await connection.OpenAsync();
					using (SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
					{
						if (await reader.ReadAsync())
						{
							return MapGoal(reader);
						}
					}
				}
			}

			return null;
		}

		public async Task<List<Goal>> GetGoalsForProjectsAsync(IEnumerable<Guid> projectIds)
		{
			// Null input is treated as empty, and duplicates are removed so each id gets exactly
			// one parameter; for example [A, B, A] becomes [A, B].
			List<Guid> ids = (projectIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
			List<Goal> goals = new List<Goal>();
			// Returning before any database work also avoids building an empty IN () list, which
			// SQL Server rejects as a syntax error.
			if (ids.Count == 0)
			{
				return goals;
			}

			// Builds one named placeholder per id so the values are bound as parameters rather
			// than spliced into the SQL text; for two ids the list is "@p0,@p1".
			string parameters = string.Join(",", ids.Select((id, i) => "@p" + i));
			// Rows are sorted by SortOrder, then CreatedAt, across all requested projects
			// together, not grouped by project.
			string sql = $@"
				SELECT {GoalColumns}
				FROM [dbo].[Ixrovik.Tasks.Goals]
				WHERE ProjectId IN ({parameters})
				ORDER BY SortOrder ASC, CreatedAt ASC;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					for (int i = 0; i < ids.Count; i++)
					{
						// Parameter i must carry ids[i] so that it matches the @p{i} placeholder
						// generated above.
						command.Parameters.AddWithValue("@p" + i, ids[i]);
					}

					await connection.OpenAsync();
					using (SqlDataReader reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							goals.Add(MapGoal(reader));
						}
					}
				}
			}

			return goals;
		}

		/// <summary>
		/// Partial update with two null conventions. Title, Status, SortOrder and
		/// SourceGoalTemplateName use COALESCE, so passing null keeps the stored value and these
		/// columns cannot be cleared here. Description, DataJson and TargetScopeJson use a set
		/// flag: with the flag false the value is ignored, and with it true the value is written
		/// even when null. For example, setDescription true with description null stores NULL.
		/// </summary>
		public async Task UpdateGoalAsync(Guid goalId, string title, string status, int? sortOrder, string sourceGoalTemplateName, bool setDescription, string description, bool setDataJson, string dataJson, bool setTargetScopeJson, string targetScopeJson, string updatedBy, string updatedByType)
		{
			const string sql = @"
				UPDATE [dbo].[Ixrovik.Tasks.Goals]
				SET Title = COALESCE(@Title, Title),
					Status = COALESCE(@Status, Status),
					SortOrder = COALESCE(@SortOrder, SortOrder),
					SourceGoalTemplateName = COALESCE(@SourceGoalTemplateName, SourceGoalTemplateName),
					Description = CASE WHEN @SetDescription = 1 THEN @Description ELSE Description END,
					DataJson = CASE WHEN @SetDataJson = 1 THEN @DataJson ELSE DataJson END,
					TargetScopeJson = CASE WHEN @SetTargetScopeJson = 1 THEN @TargetScopeJson ELSE TargetScopeJson END,
					-- The scope is an input of QA check listings; changing it must invalidate issue/check caches.
					IssueRevision = CASE WHEN @SetTargetScopeJson = 1 THEN IssueRevision + 1 ELSE IssueRevision END,
					UpdatedBy = @UpdatedBy,
					UpdatedByType = @UpdatedByType,
					UpdatedAt = SYSUTCDATETIME()
				WHERE GoalId = @GoalId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@GoalId", goalId);
					command.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
					command.Parameters.AddWithValue("@Status", (object)status ?? DBNull.Value);
					command.Parameters.AddWithValue("@SortOrder", (object)sortOrder ?? DBNull.Value);
					command.Parameters.AddWithValue("@SourceGoalTemplateName", (object)sourceGoalTemplateName ?? DBNull.Value);
					// Flags are sent as 1 or 0 because the SQL tests them with = 1.
					command.Parameters.AddWithValue("@SetDescription", setDescription ? 1 : 0);
					command.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
					command.Parameters.AddWithValue("@SetDataJson", setDataJson ? 1 : 0);
					command.Parameters.AddWithValue("@DataJson", (object)dataJson ?? DBNull.Value);
					// Setting setTargetScopeJson raises IssueRevision by one even if the new scope
					// equals the old one. The audit columns and UpdatedAt are rewritten on every
					// call, whatever the flags are.
					command.Parameters.AddWithValue("@SetTargetScopeJson", setTargetScopeJson ? 1 : 0);
					command.Parameters.AddWithValue("@TargetScopeJson", (object)targetScopeJson ?? DBNull.Value);
					// A null updatedBy is stored as an empty string and a blank type as "User",
					// matching the create defaults.
					command.Parameters.AddWithValue("@UpdatedBy", updatedBy ?? string.Empty);
					command.Parameters.AddWithValue("@UpdatedByType", string.IsNullOrWhiteSpace(updatedByType) ? "User" : updatedByType);

					await connection.OpenAsync();
					// The affected-row count is discarded, so an unknown goalId completes without
					// error and changes nothing.
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Issues a single DELETE by GoalId; an unknown id affects no rows and raises no error.
		/// </summary>
		public async Task DeleteGoalAsync(Guid goalId)
		{
			const string sql = @"DELETE FROM [dbo].[Ixrovik.Tasks.Goals] WHERE GoalId = @GoalId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@GoalId", goalId);
					await connection.OpenAsync();
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Deletes every goal row of the project in one statement; a project with no goals is a
		/// no-op.
		/// </summary>
		public async Task DeleteGoalsForProjectAsync(Guid projectId)
		{
			const string sql = @"DELETE FROM [dbo].[Ixrovik.Tasks.Goals] WHERE ProjectId = @ProjectId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@ProjectId", projectId);
					await connection.OpenAsync();
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		// ------------------------------------------------------------------------- Subgoals

		public async Task<Subgoal> CreateSubgoalAsync(Subgoal subgoal)
		{
			// The target-coordinate invariant must hold for every path that writes subgoals.
			TaskContentCoordinates.ValidateOptional(subgoal.TargetStore, subgoal.TargetItemId, subgoal.TargetItemLanguage);

			// The insert and the revision bump go to the server as one batch in a single command.
			// The UPDATE finds the parent by @GoalId, so a GoalId with no goal row bumps nothing.
			const string sql = @"
				INSERT INTO [dbo].[Ixrovik.Tasks.Subgoals]
					(SubgoalId, GoalId, Title, Description, TargetItemId, TargetItemLanguage, TargetItemPath, Status, DataJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, TargetStore)
				VALUES
					(@SubgoalId, @GoalId, @Title, @Description, @TargetItemId, @TargetItemLanguage, @TargetItemPath, @Status, @DataJson, @SortOrder, @CreatedBy, @CreatedByType, SYSUTCDATETIME(), @UpdatedBy, @UpdatedByType, SYSUTCDATETIME(), @TargetStore);
				-- Scope membership is an input of QA check listings; every subgoal write bumps the goal's issue revision.
				UPDATE [dbo].[Ixrovik.Tasks.Goals] SET IssueRevision = IssueRevision + 1 WHERE GoalId = @GoalId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@SubgoalId", subgoal.SubgoalId);
					command.Parameters.AddWithValue("@GoalId", subgoal.GoalId);
					// As with goals, a null Title or CreatedBy becomes an empty string.
					command.Parameters.AddWithValue("@Title", subgoal.Title ?? string.Empty);
					command.Parameters.AddWithValue("@Description", (object)subgoal.Description ?? DBNull.Value);
					command.Parameters.AddWithValue("@TargetItemId", (object)subgoal.TargetItemId ?? DBNull.Value);
					// TargetStore is sent as a sized NVARCHAR(450) parameter.
					command.Parameters.Add("@TargetStore", SqlDbType.NVarChar, 450).Value = (object)subgoal.TargetStore ?? DBNull.Value;
					// Parameters bind by name, so adding @TargetStore ahead of the others does not
					// affect the SQL.
					command.Parameters.AddWithValue("@TargetItemLanguage", (object)subgoal.TargetItemLanguage ?? DBNull.Value);
					command.Parameters.AddWithValue("@TargetItemPath", (object)subgoal.TargetItemPath ?? DBNull.Value);
					// Subgoals default to "Pending" when the status is blank, unlike goals, which
					// default to "Open".
					command.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(subgoal.Status) ? "Pending" : subgoal.Status);
					command.Parameters.AddWithValue("@DataJson", (object)subgoal.DataJson ?? DBNull.Value);
					command.Parameters.AddWithValue("@SortOrder", subgoal.SortOrder);
					command.Parameters.AddWithValue("@CreatedBy", subgoal.CreatedBy ?? string.Empty);
					command.Parameters.AddWithValue("@CreatedByType", string.IsNullOrWhiteSpace(subgoal.CreatedByType) ? "User" : subgoal.CreatedByType);
					command.Parameters.AddWithValue("@UpdatedBy", subgoal.UpdatedBy ?? subgoal.CreatedBy ?? string.Empty);
					// Same fallback chain as for goals: UpdatedBy falls back to CreatedBy, and
					// UpdatedByType to CreatedByType, then "User".
					command.Parameters.AddWithValue("@UpdatedByType", string.IsNullOrWhiteSpace(subgoal.UpdatedByType) ? (string.IsNullOrWhiteSpace(subgoal.CreatedByType) ? "User" : subgoal.CreatedByType) : subgoal.UpdatedByType);

					await connection.OpenAsync();
					await command.ExecuteNonQueryAsync();
				}
			}

			// The passed instance is returned as is, without reading back the server timestamps.
			return subgoal;
		}

		/// <summary>
		/// Returns null when no subgoal has that id. MapSubgoal reads Status without a null check,
		/// so a NULL there throws.
		/// </summary>
		public async Task<Subgoal> GetSubgoalAsync(Guid subgoalId)
		{
			const string sql = @"
				SELECT SubgoalId, GoalId, Title, Description, TargetItemId, TargetItemLanguage, TargetItemPath, Status, DataJson, SortOrder, CreatedBy, CreatedByType, CreatedAt, UpdatedBy, UpdatedByType, UpdatedAt, TargetStore
				FROM [dbo].[Ixrovik.Tasks.Subgoals]
				WHERE SubgoalId = @SubgoalId;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@SubgoalId", subgoalId);

					await connection.OpenAsync();
					using (SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
					{
						if (await reader.ReadAsync())
						{
							return MapSubgoal(reader);
						}
					}
				}
			}

			return null;
		}

		public async Task<List<Subgoal>> GetSubgoalsForGoalsAsync(IEnumerable<Guid> goalIds)
		{
			// Same shape as GetGoalsForProjectsAsync: null or empty input returns an empty list
			// without a query, duplicates are dropped, and the placeholders are @g0, @g1 and so
			// on.
			List<Guid> ids = (goalIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
			List<Subgoal> subgoals = new List<Subgoal>();
			if (ids.Count == 0)
			{
				return subgoals;
			}

			string parameters = string.Join(",", ids.Select((id, i) => "@g" + i));
			// Rows for all requested goals come back in one list sorted by SortOrder, then
			// CreatedAt, not grouped by goal.
			string sql = $@"
				SELECT {SubgoalColumns}
				FROM [dbo].[Ixrovik.Tasks.Subgoals]
				WHERE GoalId IN ({parameters})
				ORDER BY SortOrder ASC, CreatedAt ASC;";

			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					for (int i = 0; i < ids.Count; i++)
					{
						command.Parameters.AddWithValue("@g" + i, ids[i]);
					}

					await connection.OpenAsync();
					using (SqlDataReader reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							subgoals.Add(MapSubgoal(reader));
						}
					}
				}
			}

			return subgoals;
		}

		/// <summary>
		/// Same null conventions as UpdateGoalAsync: COALESCE for Title, Status and SortOrder, and
		/// set flags for Description and DataJson. The target columns and TargetStore are not
		/// touched by this update.
		/// </summary>
		public async Task UpdateSubgoalAsync(Guid subgoalId, string title, string status, int? sortOrder, bool setDescription, string description, bool setDataJson, string dataJson, string updatedBy, string updatedByType)
		{
			const string sql = @"
				UPDATE [dbo].[Ixrovik.Tasks.Subgoals]
				SET Title = COALESCE(@Title, Title),
					Status = COALESCE(@Status, Status),
					SortOrder = COALESCE(@SortOrder, SortOrder),
					Description = CASE WHEN @SetDescription = 1 THEN @Description ELSE Description END,
					DataJson = CASE WHEN @SetDataJson = 1 THEN @DataJson ELSE DataJson END,
					UpdatedBy = @UpdatedBy,
					UpdatedByType = @UpdatedByType,
					UpdatedAt = SYSUTCDATETIME()
				WHERE SubgoalId = @SubgoalId;
				-- Status/target changes alter QA scope membership; bump the goal's issue revision in the same batch.
				UPDATE g SET IssueRevision = IssueRevision + 1 FROM [dbo].[Ixrovik.Tasks.Goals] g
				JOIN [dbo].[Ixrovik.Tasks.Subgoals] s ON s.GoalId = g.GoalId WHERE s.SubgoalId = @SubgoalId;";

			// The second statement joins from the subgoal back to its goal, so the revision is
			// bumped whenever the subgoal exists, even when no value actually changed. An unknown
			// subgoalId updates nothing in either table.
			using (SqlConnection connection = CreateConnection())
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@SubgoalId", subgoalId);
					command.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
					command.Parameters.AddWithValue("@Status", (object)status ?? DBNull.Value);
					command.Parameters.AddWithValue("@SortOrder", (object)sortOrder ?? DBNull.Value);
					command.Parameters.AddWithValue("@SetDescription", setDescription ? 1 : 0);
					command.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
					command.Parameters.AddWithValue("@SetDataJson", setDataJson ? 1 : 0);
					command.Parameters.AddWithValue("@DataJson", (object)dataJson ?? DBNull.Value);
					command.Parameters.AddWithValue("@UpdatedBy", updatedBy ?? string.Empty);
					command.Parameters.AddWithValue("@UpdatedByType", string.IsNullOrWhiteSpace(updatedByType) ? "User" : updatedByType);

					await connection.OpenAsync();
					await command.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Runs three statements in a fixed order: bump the parent goal's IssueRevision, detach
		/// GoalIssues rows from the subgoal, then delete the subgoal. The bump must come first
		/// because it finds the goal by joining through the subgoal row, which no longer exists
		/// after the DELETE.
		/// </summary>
		public async Task DeleteSubgoalAsync(Guid subgoalId)
		{
			// Issues raised by this subgoal keep their record but lose their subgoal context.
			const string sql = @"
                UPDATE g SET IssueRevision=IssueRevision+1 FROM [Ixrovik.Tasks.Goals] g
                JOIN [Ixrovik.Tasks.Subgoals] s ON s.GoalId=g.GoalId WHERE s.SubgoalId=@SubgoalId;
                UPDATE [Ixrovik.Tasks.GoalIssues] SET SubgoalId=NULL WHERE SubgoalId=@SubgoalId;
                DELETE FROM [Ixrovik.Tasks.Subgoals] WHERE SubgoalId=@SubgoalId;";

			// The batch command is created here but only joins the transaction after the lock step
			// below.
			using (SqlConnection connection = CreateConnection())
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				command.Parameters.AddWithValue("@SubgoalId", subgoalId);
				await connection.OpenAsync();
				// Inside one transaction, this looks up the subgoal's GoalId and, if a row exists,
				// calls IssueStore.LockGoalAsync for that goal, then runs the batch and commits.
				// ExecuteScalarAsync yields null for a missing subgoal, so no lock call is made
				// and the batch affects no rows. If any step throws, Commit is never reached, and
				// disposing the transaction rolls it back.
				using (SqlTransaction tx = connection.BeginTransaction()) { using (SqlCommand read = IssueStore.Command(connection, tx, "SELECT GoalId FROM [Ixrovik.Tasks.Subgoals] WHERE SubgoalId=@id", new object[]{"@id", subgoalId})) { object g = await read.ExecuteScalarAsync(); if (g is Guid id) { await IssueStore.LockGoalAsync(connection, tx, id); } } command.Transaction = tx; await command.ExecuteNonQueryAsync(); tx.Commit(); }
			}
		}

		// ------------------------------------------------------------------------- Private

		private SqlConnection CreateConnection()
		{
			// Returns an unopened connection that each caller opens itself. The handler is
			// attached to this new connection object only, so handlers never pile up across calls.
			SqlConnection connection = new SqlConnection(_connectionString);
			// Apply the session SET options every time the connection opens.
			connection.StateChange += (sender, state) =>
			{
				// StateChange also fires on close and other transitions; only the transition to
				// Open runs the options.
				if (state.CurrentState != ConnectionState.Open)
				{
					return;
				}
				using (SqlCommand options = new SqlCommand(
					"SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON; SET ANSI_PADDING ON; SET ANSI_WARNINGS ON; SET ARITHABORT ON; SET CONCAT_NULL_YIELDS_NULL ON; SET NUMERIC_ROUNDABORT OFF;", connection))
				{
					// Runs synchronously on the opening connection itself, before the caller's own
					// command is issued.
					options.ExecuteNonQuery();
				}
			};
			return connection;
		}

		/// <summary>
		/// Reads by ordinal, so it depends on the SELECT column order. IssueRevision is read at 16
		/// as a 64-bit integer; Status, SortOrder and the two timestamps are read without null
		/// checks, and every other column may be NULL.
		/// </summary>
		private static Goal MapGoal(SqlDataReader reader)
		{
			return new Goal
			{
				IssueRevision = reader.GetInt64(16),
				GoalId = reader.GetGuid(0),
				ProjectId = reader.GetGuid(1),
				Title = reader.IsDBNull(2) ? null : reader.GetString(2),
				Description = reader.IsDBNull(3) ? null : reader.GetString(3),
				SourceGoalTemplateId = reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4),
				SourceGoalTemplateName = reader.IsDBNull(5) ? null : reader.GetString(5),
				Status = reader.GetString(6),
				DataJson = reader.IsDBNull(7) ? null : reader.GetString(7),
				TargetScopeJson = reader.IsDBNull(8) ? null : reader.GetString(8),
				SortOrder = reader.GetInt32(9),
				CreatedBy = reader.IsDBNull(10) ? null : reader.GetString(10),
				CreatedByType = reader.IsDBNull(11) ? null : reader.GetString(11),
				CreatedAt = reader.GetDateTime(12),
				UpdatedBy = reader.IsDBNull(13) ? null : reader.GetString(13),
				UpdatedByType = reader.IsDBNull(14) ? null : reader.GetString(14),
				UpdatedAt = reader.GetDateTime(15)
			};
		}

		/// <summary>
		/// Same ordinal contract for subgoals. TargetStore is read from ordinal 16 even though it
		/// sits early in the initializer; initializer order only changes assignment order, not
		/// which column maps to which property.
		/// </summary>
		private static Subgoal MapSubgoal(SqlDataReader reader)
		{
			return new Subgoal
			{
				SubgoalId = reader.GetGuid(0),
				GoalId = reader.GetGuid(1),
				Title = reader.IsDBNull(2) ? null : reader.GetString(2),
				Description = reader.IsDBNull(3) ? null : reader.GetString(3),
				TargetItemId = reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4),
				TargetStore = reader.IsDBNull(16) ? null : reader.GetString(16),
				TargetItemLanguage = reader.IsDBNull(5) ? null : reader.GetString(5),
				TargetItemPath = reader.IsDBNull(6) ? null : reader.GetString(6),
				Status = reader.GetString(7),
				DataJson = reader.IsDBNull(8) ? null : reader.GetString(8),
				SortOrder = reader.GetInt32(9),
				CreatedBy = reader.IsDBNull(10) ? null : reader.GetString(10),
				CreatedByType = reader.IsDBNull(11) ? null : reader.GetString(11),
				CreatedAt = reader.GetDateTime(12),
				UpdatedBy = reader.IsDBNull(13) ? null : reader.GetString(13),
				UpdatedByType = reader.IsDBNull(14) ? null : reader.GetString(14),
				UpdatedAt = reader.GetDateTime(15)
			};
		}
	}
}
