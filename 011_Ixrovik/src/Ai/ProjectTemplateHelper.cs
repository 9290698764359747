using Ixrovik;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Settings;
using Ixrovik.Security;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Ixrovik.Ai
{

	/// <summary>
	/// Surface helper for project template management, backed by the settings-row warehouse (no HTTP hop).
	/// </summary>
	public static class ProjectTemplateHelper
	{
		private static IProjectTemplateStore Store
		{
			get
			{
				// Resolved on each access, so a missing registration fails at the first call and
				// never at class load.
				return ServiceLocator.ServiceProvider.GetService(typeof(IProjectTemplateStore)) as IProjectTemplateStore
				?? throw new InvalidOperationException("IProjectTemplateStore is not registered");
			}
		}

		/// <summary>
		/// Gets all project templates.
		/// </summary>
		/// <param name="includeDisabled">Whether disabled templates should be included.</param>
		/// <returns>All project templates.</returns>
		public static List<ProjectTemplateDefinition> GetProjectTemplates(bool includeDisabled = false)
		{
			return Store.GetAll(includeDisabled).ToList();
		}

		/// <summary>
		/// Gets a project template by ID.
		/// </summary>
		/// <param name="projectTemplateId">The project template ID.</param>
		/// <param name="includeDisabled">Whether disabled templates should be included.</param>
		/// <returns>The project template, or null when unavailable.</returns>
		public static ProjectTemplateDefinition GetProjectTemplateById(System.Guid projectTemplateId, bool includeDisabled = false)
		{
			return Store.Get(projectTemplateId, includeDisabled);
		}

		/// <summary>
		/// Saves a project template definition.
		/// </summary>
		/// <param name="request">The template request.</param>
		/// <returns>The saved template.</returns>
		public static ProjectTemplateDefinition SaveProjectTemplate(UpsertProjectTemplateRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			// A null ProjectTemplateId is passed through as-is. Whether that creates a new
			// template or updates one is decided by the store.
			return Store.Save(ToSaveRequest(request));
		}

		/// <summary>
		/// Deletes a project template.
		/// </summary>
		/// <param name="projectTemplateId">The project template ID.</param>
		public static void DeleteProjectTemplate(System.Guid projectTemplateId)
		{
			Store.Delete(projectTemplateId);
		}

		private static ProjectTemplateSaveRequest ToSaveRequest(UpsertProjectTemplateRequest request)
		{
			return new ProjectTemplateSaveRequest
			{
				Id = request.ProjectTemplateId,
				Name = request.Name,
				Description = request.Description,
				Disabled = request.Disabled,
				HideFromCreateDialog = request.HideFromCreateDialog,
				DefaultCostLimit = request.DefaultCostLimit,
				GraphLayout = request.GraphLayout == null ? null : new ProjectTemplateGraphLayoutDefinition
				{
					Orientation = request.GraphLayout.Orientation,
					Nodes = (request.GraphLayout.Nodes ?? new List<TaskGraphLayoutNode>()).ToList(),
					Viewport = request.GraphLayout.Viewport
				},
				TaskTemplates = (request.TaskTemplates ?? new List<TaskTemplateDto>())
					.Where(task => task != null)
					.Select(task => new TaskTemplateDefinition
					{
						Id = task.Id,
						Title = task.Title,
						Description = task.Description,
						Disabled = task.Disabled,
						TaskType = task.TaskType,
						DecisionMode = task.DecisionMode,
						AgentProfileId = task.AgentProfileId,
						AssigneeType = task.AssigneeType,
						AssigneeId = task.AssigneeId,
						Priority = task.Priority,
						SortOrder = task.SortOrder,
						ParentTaskId = task.ParentTaskId,
						DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList(),
						TodosManaged = task.TodosManaged,
						Todos = (task.Todos ?? new List<TaskTemplateTodoDto>())
							.Where(todo => todo != null)
							.Select(todo => new TaskTemplateTodoDefinition
							{
								Id = todo.Id,
								Title = todo.Title,
								Instructions = todo.Instructions,
								AgentProfileId = todo.AgentProfileId,
								SortOrder = todo.SortOrder
							}).ToList()
					}).ToList(),
				GoalTemplates = (request.GoalTemplates ?? new List<GoalTemplateDto>())
					.Where(goal => goal != null)
					.Select(goal => new GoalTemplateDefinition
					{
						Id = goal.Id,
						Title = goal.Title,
						Description = goal.Description,
						Disabled = goal.Disabled,
						SortOrder = goal.SortOrder,
						DefaultScopeJson = goal.DefaultScopeJson,
						DataShape = goal.DataShape,
						DisplaySpec = goal.DisplaySpec,
						Issues = goal.Issues,
						IssueActions = goal.IssueActions,
						QaChecks = goal.QaChecks
					}).ToList()
			};
		}
	}
}
