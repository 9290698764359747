/*
 * Helpers for the task service that check blocking dependencies, turn assignee ids into display
 * names, and launch agents for tasks. The two launch methods wait, read the task again from the
 * store, skip tasks that already have an agent or still have open blockers, and take a per-attempt
 * claim before spawning an agent. If a launch fails after the claim, the claim is released with
 * status "Failed". Other helpers reuse or create the execution setup task after plan approval and
 * store or parse skill id lists. The rest detect dependency cycles with a depth-first search,
 * order project deletions children-first, fire triggers, send subscriber notifications and log
 * status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Tasks;

/// <summary>
/// Service for managing tasks within projects
/// </summary>
public partial class TaskService : ITaskService
{
	/// <summary>
	/// Collects the projects that still block projectId. Only "BlockedBy" edges whose ProjectId
	/// matches are counted, and the type is matched ignoring case. A target found in projectsById
	/// with a Finished status is skipped, while a target missing from the map still counts as
	/// blocking. Distinct keeps first-seen order, so edges to A (Finished), B (Review), B again and
	/// C (not in the map) give [B, C].
	/// </summary>
	private static List<Guid> ResolveOpenProjectBlockerIds(Guid projectId, IEnumerable<ProjectDependency> projectDependencies, IReadOnlyDictionary<Guid, Project> projectsById)
	{
		var blockerIds = new List<Guid>();
		// A null dependency sequence is treated as empty, so the result is an empty list.
		foreach (var dependency in projectDependencies ?? Enumerable.Empty<ProjectDependency>())
		{
			if (dependency == null
				|| dependency.ProjectId != projectId
				|| !string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// A null project stored in the map passes a null status, and a null status counts as
			// blocking.
			if (projectsById.TryGetValue(dependency.DependsOnProjectId, out Project dependencyProject)
				&& !DoesProjectStatusBlockDependents(dependencyProject?.Status))
			{
				continue;
			}

			blockerIds.Add(dependency.DependsOnProjectId);
		}

		return blockerIds.Distinct().ToList();
	}

	private static bool DoesProjectStatusBlockDependents(string status)
	{
		// Projects count as complete once they reach Finished. Review still means the planning/validation work is in motion.
		return !string.Equals(status, "Finished", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Only forwards to AgentStatusContract, so null handling is whatever ToClientStatus does.
	/// </summary>
	private static string NormalizeAgentStatus(AgentChatStatus? status)
	{
		return AgentStatusContract.ToClientStatus(status);
	}

	/// <summary>
	/// Tries sources in a fixed order: Agent ids use the profile title and then the profile name,
	/// and Role ids use the role directory. Any other id is checked against the role directory,
	/// then the account description, then the text after the last backslash. In the account and
	/// fallback paths, the literal name "current" resolves to null.
	/// </summary>
	private static string ResolveAssigneeDisplayName(string assigneeType, string assigneeId)
	{
		if (string.IsNullOrWhiteSpace(assigneeId))
		{
			// Null, empty or whitespace ids are returned unchanged, so a caller can get whitespace
			// back.
			return assigneeId;
		}

		if (string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
		{
			try
			{
				using (SystemContentScope.Enter())
				{
					// An Agent id that is not a Guid skips the lookup and falls to the raw id
					// below.
					if (Guid.TryParse(assigneeId, out var agentProfileId))
					{
						var profile = AiHelper.GetAgentProfile(agentProfileId);
						if (!string.IsNullOrWhiteSpace(profile?.DisplayTitle))
						{
							return profile.DisplayTitle.Trim();
						}

						if (!string.IsNullOrWhiteSpace(profile?.Name))
						{
							return profile.Name.Trim();
						}
					}
				}
			}
			catch
			{
				// fall through to the raw value
			}

			// Non-Guid ids, profiles with neither a title nor a name, and lookup exceptions all
			// end with the raw id.
			return assigneeId;
		}

		if (string.Equals(assigneeType, "Role", StringComparison.OrdinalIgnoreCase))
		{
			var roleDisplayName = ResolveRoleAssigneeDisplayName(assigneeId);
			if (!string.IsNullOrWhiteSpace(roleDisplayName))
			{
				return roleDisplayName;
			}

			// A Role whose directory name is blank falls back to the raw id.
			return assigneeId;
		}

		// For any other assignee type, an id the role directory knows returns the directory's name
		// directly, without the raw-id fallback used for Role.
		if (RoleDirectory.Exists(assigneeId))
		{
			return ResolveRoleAssigneeDisplayName(assigneeId);
		}

		try
		{
			var subject = ContentSubjects.DescribeAccount(assigneeId);
			if (!string.IsNullOrWhiteSpace(subject?.DisplayName))
			{
				var resolved = subject.DisplayName.Trim();
				// An account that resolves to "current" gives null instead of a name, and the
				// fallbacks below apply the same rule.
				if (string.Equals(resolved, "current", StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				return resolved;
			}
		}
		catch
		{
			// fall through to local parsing below
		}

		var slashIndex = assigneeId.LastIndexOf('\\');
		if (slashIndex >= 0 && slashIndex < assigneeId.Length - 1)
		{
			var shortName = assigneeId.Substring(slashIndex + 1);
			if (string.Equals(shortName, "current", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			return shortName;
		}

		if (string.Equals(assigneeId, "current", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		return assigneeId;
	}

	private static string ResolveRoleAssigneeDisplayName(string assigneeId)
	{
		// Blank ids return null without querying RoleDirectory.
		if (string.IsNullOrWhiteSpace(assigneeId))
		{
			return null;
		}

		return RoleDirectory.DisplayName(assigneeId);
	}

	/// <summary>
	/// Spawns an agent for a task after a delay (gives the user time to see the created task in UI)
	/// </summary>
	private async Task DelayedSpawnAgentAsync(Guid taskId, Guid projectId, string profileId, string title, string description, string resultData, string username, TimeSpan? delay = null, IEnumerable<Guid> extraSkillIds = null)
	{
		// claimed records whether this attempt holds the launch claim, and only then does the
		// catch release it. The fresh claimToken identifies this attempt's claim in both the claim
		// call and the release call.
		var claimed = false;
		var claimToken = Guid.NewGuid();
		try
		{
			// Without an agent manager or a profile id, the method returns before any delay or
			// store access.
			if (_taskAgentManager == null || string.IsNullOrWhiteSpace(profileId)) return;

			// A null delay means 6 seconds, and a zero or negative delay skips waiting.
			var waitTime = delay ?? TimeSpan.FromSeconds(6);
			if (waitTime > TimeSpan.Zero)
			{
				await Task.Delay(waitTime);
			}

			// Re-check: task might have been assigned during the delay (e.g. by planner spawnChildAgents)
			var freshTask = await _store.GetTaskAsync(taskId);
			if (freshTask == null) return;
			if (IsPlanTask(freshTask.TaskType, freshTask.Title)) return; // Plan tasks use Start controls
			if (freshTask.AssignedAgentId.HasValue)
			{
				return;
			}
			// Tasks with unfinished blockers are left unlaunched and unclaimed.
			if (await HasIncompleteBlockersAsync(freshTask))
			{
				return;
			}

			// If the claim is refused, this attempt exits without spawning, so two launchers
			// racing for one task spawn at most one agent through this path.
			claimed = await _store.TryClaimTaskForLaunchAsync(taskId, claimToken);
			if (!claimed)
				return;

			// Skill ids passed by the caller win, and the task's execution skills are looked up
			// only when those normalize to an empty list.
			var resolvedSkillIds = NormalizePlannerSkillIds(extraSkillIds);
			if (!resolvedSkillIds.Any())
			{
				resolvedSkillIds = await GetTaskExecutionSkillIdsAsync(freshTask, username);
			}

			// Combines the caller's title, description and resultData with the key, type and
			// template data from the fresh store copy.
			var task = new TaskItem
			{
				TaskId = taskId,
				TaskKey = freshTask.TaskKey,
				ProjectId = projectId,
				TaskType = freshTask.TaskType,
				Title = title,
				Description = description,
				AssigneeType = "Agent",
				AssigneeId = profileId,
				ResultData = resultData,
				SourceTaskTemplateId = freshTask.SourceTaskTemplateId,
				TemplateTodoData = freshTask.TemplateTodoData
			};

			var agentId = await _taskAgentManager.SpawnAgentForTaskAsync(task, username, username, resolvedSkillIds);

			// Set AssignedAgentId on task so it won't be spawned again on next evaluation
			await _store.UpdateTaskAsync(new UpdateTaskRequest
			{
				TaskId = taskId,
				AssignedAgentId = agentId
			}, "Task service");

			// Notify so the manager timeline updates with the new agent assignment
			BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
		}
		catch (Exception ex)
		{
			// Failures before the claim are swallowed with no store changes. After the claim, the
			// release marks the task "Failed" with the exception message and broadcasts the
			// returned goal changes, and errors during that cleanup are swallowed too.
			if (claimed)
			{
				try
				{
					var releasedGoalChanges = await _store.ReleaseTaskClaimAsync(taskId, claimToken, "Failed", ex.Message);
					await _store.BroadcastIssueGoalChangesAsync(projectId, releasedGoalChanges);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Returns true when ResolveBlockedByTaskIds finds at least one blocker for the task within its
	/// project. A null task, or a project with no dependencies, returns false without loading the
	/// task list.
	/// </summary>
	private async Task<bool> HasIncompleteBlockersAsync(TaskItem task)
	{
		if (task == null)
		{
			return false;
		}

		var dependencies = await _store.GetDependenciesForProjectAsync(task.ProjectId);
		if (dependencies == null || dependencies.Count == 0)
		{
			return false;
		}

		var projectTasks = await _store.GetTasksForProjectAsync(task.ProjectId) ?? new List<TaskItem>();
		// ToDictionary throws if the store returns two tasks with the same TaskId.
		var taskById = projectTasks.ToDictionary(t => t.TaskId, t => t);
		var blockerIdsByTaskId = BuildBlockerIdsByTaskId(dependencies);

		return ResolveBlockedByTaskIds(task, blockerIdsByTaskId, taskById).Count > 0;
	}

	/// <summary>
	/// Runs after plan approval and keeps at most one open execution setup task in use. An open
	/// setup task is reused: its description is replaced and a launch is attempted. Otherwise a new
	/// one is created for the task-creation profile. The request's ResultData takes precedence over
	/// the plan's own ResultData as the plan text.
	/// </summary>
	private async Task CreateExecutionTaskSetupTaskAsync(TaskItem planTask, UpdateTaskRequest request, string username)
	{
		if (planTask == null)
		{
			return;
		}

		var approvedPlanMarkdown = request?.ResultData ?? planTask.ResultData;
		var projectTasks = await _store.GetTasksForProjectAsync(planTask.ProjectId) ?? new List<TaskItem>();
		// A setup task must not be a plan task, must have a title matching ExecutionTaskTitle, and
		// must not be Done. If several match, the first in store order is used.
		var existingSetupTask = projectTasks.FirstOrDefault(task =>
			!IsPlanTask(task?.TaskType, task?.Title)
			&& IsExecutionTaskSetup(task?.Title)
			&& !string.Equals(task?.Status, "Done", StringComparison.OrdinalIgnoreCase));

		if (existingSetupTask != null)
		{
			var existingSetupTaskProfileId = string.IsNullOrWhiteSpace(existingSetupTask.AssigneeId) ? null : existingSetupTask.AssigneeId;
			// An existing setup task without an assignee is left unchanged, and no new task is
			// created.
			if (string.IsNullOrWhiteSpace(existingSetupTaskProfileId))
			{
				return;
			}

			await _store.UpdateTaskAsync(new UpdateTaskRequest
			{
				TaskId = existingSetupTask.TaskId,
				Description = string.IsNullOrWhiteSpace(approvedPlanMarkdown)
					? existingSetupTask.Description
					: approvedPlanMarkdown,
				AssigneeType = "Agent",
				AssigneeId = string.IsNullOrWhiteSpace(existingSetupTask.AssigneeId) ? existingSetupTaskProfileId : existingSetupTask.AssigneeId
			}, "Task service");

			// The launch is started without awaiting it. TriggerBlockedTaskAsync catches its own
			// exceptions and re-checks assignment and blockers after its delay, so an
			// already-assigned setup task is not launched again.
			_ = TriggerBlockedTaskAsync(
				existingSetupTask.TaskId,
				existingSetupTask.ProjectId,
				existingSetupTask.AssigneeId ?? existingSetupTaskProfileId,
				existingSetupTask.Title,
				string.IsNullOrWhiteSpace(approvedPlanMarkdown) ? existingSetupTask.Description : approvedPlanMarkdown,
				existingSetupTask.ResultData,
				username);

			BroadcastTaskUpdateToProjectMembersAsync(existingSetupTask.ProjectId, existingSetupTask.TaskId, existingSetupTask.ResultData, existingSetupTask.Status, null);
			BroadcastTaskStateChangedToProjectMembersAsync(existingSetupTask.ProjectId, existingSetupTask.TaskId);
			return;
		}

		// If no profile matches TaskCreationProfileName, no setup task is created.
		var setupTaskProfileId = ResolveTaskCreationProfileId();
		if (string.IsNullOrWhiteSpace(setupTaskProfileId))
		{
			return;
		}

		// Places the new task after all others: a maximum SortOrder of 4 gives 5, and an empty
		// project gives 0.
		var sortOrder = projectTasks.Count == 0 ? 0 : projectTasks.Max(task => task.SortOrder) + 1;
		var setupTask = new TaskItem
		{
			TaskId = Guid.NewGuid(),
			ProjectId = planTask.ProjectId,
			TaskType = "Task",
			Title = ExecutionTaskTitle,
			Description = string.IsNullOrWhiteSpace(approvedPlanMarkdown)
				? "Create execution tasks from the approved plan."
				: approvedPlanMarkdown,
			Status = "Todo",
			AssigneeType = "Agent",
			AssigneeId = setupTaskProfileId,
			SortOrder = sortOrder,
			CreatedBy = username
		};

		await _store.CreateTaskAsync(setupTask);
		// The log records HandlePlanApprovalAsync as the source and links to the approved plan
		// task id through the metadata.
		await LogTaskCreatedAsync(
			setupTask.ProjectId,
			setupTask.TaskId,
			setupTask.Title,
			setupTask.TaskType,
			setupTask.Status,
			setupTask.ParentTaskId,
			setupTask.AssigneeType,
			setupTask.AssigneeId,
			username,
			"TaskService.HandlePlanApprovalAsync",
			new { origin = "setup-task", approvedPlanTaskId = planTask.TaskId });

		BroadcastTaskCreationToProjectMembersAsync(setupTask.ProjectId, setupTask.TaskId, setupTask.Status);
		BroadcastTaskStateChangedToProjectMembersAsync(setupTask.ProjectId, setupTask.TaskId);
	}

	/// <summary>
	/// Spawns an agent for an existing blocked task without creating a new task.
	/// </summary>
	private async Task TriggerBlockedTaskAsync(Guid taskId, Guid projectId, string profileId, string title, string description, string resultData, string username)
	{
		// Follows the same claim-and-release pattern as DelayedSpawnAgentAsync, with three
		// differences: a fixed 3-second delay, no plan-task check, and skills always taken from
		// GetTaskExecutionSkillIdsAsync.
		var claimed = false;
		var claimToken = Guid.NewGuid();
		try
		{
			if (_taskAgentManager == null || string.IsNullOrWhiteSpace(profileId)) return;

			// Small delay so the UI can show the task before the agent runs
			await Task.Delay(TimeSpan.FromSeconds(3));

			// Re-validate: make sure the task hasn't already been assigned or completed
			var freshTask = await _store.GetTaskAsync(taskId);
			if (freshTask == null) return;
			if (freshTask.AssignedAgentId.HasValue)
			{
				return;
			}
			if (await HasIncompleteBlockersAsync(freshTask))
			{
				return;
			}

			// A refused claim means another launcher already holds this task, so nothing is
			// spawned.
			claimed = await _store.TryClaimTaskForLaunchAsync(taskId, claimToken);
			if (!claimed)
				return;

			var resolvedSkillIds = await GetTaskExecutionSkillIdsAsync(freshTask, username);

			var task = new TaskItem
			{
				TaskId = taskId,
				TaskKey = freshTask.TaskKey,
				ProjectId = projectId,
				TaskType = freshTask.TaskType,
				Title = title,
				Description = description,
				AssigneeType = "Agent",
				AssigneeId = profileId,
				ResultData = resultData,
				SourceTaskTemplateId = freshTask.SourceTaskTemplateId,
				TemplateTodoData = freshTask.TemplateTodoData
			};

			var agentId = await _taskAgentManager.SpawnAgentForTaskAsync(task, username, username, resolvedSkillIds);

			await _store.UpdateTaskAsync(new UpdateTaskRequest
			{
				TaskId = taskId,
				AssignedAgentId = agentId
			}, "Task service");

			BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
		}
		catch (Exception ex)
		{
			// Only a claimed attempt releases the claim on failure, and errors in the release or
			// broadcast are ignored.
			if (claimed)
			{
				try
				{
					var releasedGoalChanges = await _store.ReleaseTaskClaimAsync(taskId, claimToken, "Failed", ex.Message);
					await _store.BroadcastIssueGoalChangesAsync(projectId, releasedGoalChanges);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Returns the Id of the first profile whose Name matches TaskCreationProfileName, ignoring
	/// case. A missing profile, a Guid.Empty id, a null list or any exception gives null, and a
	/// profile with a null Name throws inside the search, which also ends in null.
	/// </summary>
	private static string ResolveTaskCreationProfileId()
	{
		try
		{
			using (SystemContentScope.Enter())
			{
				var profiles = AiHelper.GetAgentProfiles();
				var profile = profiles?.FirstOrDefault(p => p.Name.Equals(TaskCreationProfileName, StringComparison.OrdinalIgnoreCase));
				if (profile != null && profile.Id != Guid.Empty)
				{
					return profile.Id.ToString();
				}
			}
		}
		catch
		{
		}

		return null;
	}

	/// <summary>
	/// Surrounding whitespace and letter case are ignored when matching the setup title.
	/// </summary>
	private static bool IsExecutionTaskSetup(string title)
	{
		return !string.IsNullOrWhiteSpace(title)
			&& title.Trim().Equals(ExecutionTaskTitle, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Saves the normalized ids as one comma-joined string property in "D" format, so two ids
	/// become "id1,id2". Empty input returns early and leaves any stored value untouched.
	/// </summary>
	private async Task PersistExecutionTaskSkillIdsAsync(Guid projectId, IEnumerable<Guid> skillIds, string username)
	{
		var normalizedIds = NormalizePlannerSkillIds(skillIds);
		if (!normalizedIds.Any())
		{
			return;
		}

		await _store.UpsertProjectPropertiesAsync(
			projectId,
			new[]
			{
				new ProjectPropertyUpsertInput
				{
					PropertyKey = ExecutionTaskSkillIdsPropertyKey,
					ValueType = "string",
					StringValue = string.Join(",", normalizedIds.Select(id => id.ToString("D")))
				}
			},
			username);
	}

	/// <summary>
	/// Accepts commas, semicolons, line breaks and spaces as separators. Parts that do not parse,
	/// Guid.Empty and repeats are dropped, so "a, a;x" with a valid Guid a gives [a], in first-seen
	/// order.
	/// </summary>
	private static List<Guid> ParseSkillIds(string rawSkillIds)
	{
		if (string.IsNullOrWhiteSpace(rawSkillIds))
		{
			return new List<Guid>();
		}

		var ids = new List<Guid>();
		foreach (var part in rawSkillIds.Split(new[] { ',', ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries))
		{
			if (Guid.TryParse(part.Trim(), out var id) && id != Guid.Empty && !ids.Contains(id))
			{
				ids.Add(id);
			}
		}

		return ids;
	}

	/// <summary>
	/// Builds the BlockedBy graph with edges from a task to its blocker and adds the proposed edge.
	/// It then asks whether dependsOnTaskId can reach taskId. With the existing edge A→B, adding
	/// B→A gives a path from A to B, so a cycle is reported. A self-dependency is reported because
	/// the search starts at its target.
	/// </summary>
	private static bool WouldCreateCycle(List<TaskDependency> existing, Guid taskId, Guid dependsOnTaskId)
	{
		var blockers = existing
			.Where(d => string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
			.ToList();

		var adjacency = new Dictionary<Guid, List<Guid>>();
		foreach (var dep in blockers)
		{
			if (!adjacency.TryGetValue(dep.TaskId, out var list))
			{
				list = new List<Guid>();
				adjacency[dep.TaskId] = list;
			}
			list.Add(dep.DependsOnTaskId);
		}

		if (!adjacency.TryGetValue(taskId, out var candidateList))
		{
			candidateList = new List<Guid>();
			adjacency[taskId] = candidateList;
		}
		candidateList.Add(dependsOnTaskId);

		// DFS from dependsOnTaskId — if we reach taskId, there's a cycle
		return HasPath(adjacency, dependsOnTaskId, taskId);
	}

	/// <summary>
	/// Works like WouldCreateCycle, but rejects self-dependency up front and skips null entries.
	/// </summary>
	private static bool WouldCreateProjectCycle(List<ProjectDependency> existing, Guid projectId, Guid dependsOnProjectId)
	{
		if (projectId == dependsOnProjectId)
		{
			return true;
		}

		var blockers = existing
			.Where(d => d != null && string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
			.ToList();

		var adjacency = new Dictionary<Guid, List<Guid>>();
		foreach (var dep in blockers)
		{
			if (!adjacency.TryGetValue(dep.ProjectId, out var list))
			{
				list = new List<Guid>();
				adjacency[dep.ProjectId] = list;
			}
			list.Add(dep.DependsOnProjectId);
		}

		if (!adjacency.TryGetValue(projectId, out var candidateList))
		{
			candidateList = new List<Guid>();
			adjacency[projectId] = candidateList;
		}
		candidateList.Add(dependsOnProjectId);

		return HasPath(adjacency, dependsOnProjectId, projectId);
	}

	/// <summary>
	/// An iterative depth-first search. The visited set stops repeat expansion on cycles and
	/// diamonds, and a start equal to target returns true at once. Nodes with no entry in adjacency
	/// have no outgoing edges.
	/// </summary>
	private static bool HasPath(Dictionary<Guid, List<Guid>> adjacency, Guid start, Guid target)
	{
		var visited = new HashSet<Guid>();
		var stack = new Stack<Guid>();
		stack.Push(start);

		while (stack.Count > 0)
		{
			var current = stack.Pop();
			if (!visited.Add(current)) continue;
			if (current == target) return true;

			if (adjacency.TryGetValue(current, out var neighbors))
			{
				foreach (var next in neighbors)
				{
					if (!visited.Contains(next))
						stack.Push(next);
				}
			}
		}
		return false;
	}

	/// <summary>
	/// A post-order walk from the root over ParentProjectId links lists children before their
	/// parents. For root R with child C and grandchild G, the result is [G, C, R]. Projects outside
	/// R's subtree are excluded, and the root is included even if it is absent from allProjects.
	/// </summary>
	private static List<Guid> BuildProjectDeletionOrder(Guid rootProjectId, IReadOnlyList<Project> allProjects)
	{
		var childrenByParent = allProjects
			.Where(project => project.ParentProjectId.HasValue)
			.GroupBy(project => project.ParentProjectId!.Value)
			.ToDictionary(group => group.Key, group => group.Select(project => project.ProjectId).ToList());

		var ordered = new List<Guid>();
		var visiting = new HashSet<Guid>();
		var visited = new HashSet<Guid>();

		void Visit(Guid projectId)
		{
			// Each project enters ordered at most once, even when it is reachable through several
			// parents.
			if (!visited.Add(projectId))
			{
				return;
			}

			if (!visiting.Add(projectId))
			{
				// Cycles should not exist, but guard anyway.
				return;
			}

			try
			{
				if (childrenByParent.TryGetValue(projectId, out var children))
				{
					foreach (var childId in children)
					{
						Visit(childId);
					}
				}
			}
			finally
			{
				visiting.Remove(projectId);
			}

			// Post-order: children are deleted before parent.
			ordered.Add(projectId);
		}

		Visit(rootProjectId);
		return ordered;
	}

	/// <summary>
	/// Does nothing without a trigger service. The trigger task is discarded, so its failures are
	/// not observed here. UserId comes from the ambient subject and may be null.
	/// </summary>
	private void FireTaskStatusChangedTrigger(Guid projectId, Guid taskId, string taskStatus, Guid? sourceAgentId = null)
	{
		if (_triggerService == null) return;

		var triggerEventData = new Triggers.TriggerEventData
		{
			TriggerName = "task-modified",
			OccurredAtUtc = DateTime.UtcNow,
			Source = "TaskService",
			UserId = ContentSubjects.DescribeAmbient()?.UserName,
			AgentId = sourceAgentId,
			TaskId = taskId,
			ProjectId = projectId,
			TaskStatus = taskStatus
		};

		_ = _triggerService.FireTriggerAsync("task-modified", triggerEventData);
	}

	/// <summary>
	/// Review maps to the high-priority attention event, Done maps to task-completed, and any other
	/// status maps to task-status-changed. The acting user is excluded from recipients.
	/// </summary>
	private async Task NotifyProjectSubscribersAsync(Guid projectId, Guid taskId, string taskTitle, string previousStatus, string currentStatus, string actorUserId)
	{
		if (_notificationService == null) return;

		try
		{
			var eventType = GetProjectNotificationEventTypeForTaskStatus(currentStatus);
			var notificationTitle = GetProjectNotificationTitle(eventType);
			var message = GetProjectNotificationMessage(eventType, taskId, taskTitle, previousStatus, currentStatus);
			var priority = string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase) ? "high" : "normal";

			await _notificationService.NotifySubscribersAsync(
				"project",
				projectId.ToString(),
				eventType,
				notificationTitle,
				message,
				new ProjectTaskStatusNotificationContext
				{
					ProjectId = projectId.ToString(),
					TaskId = taskId.ToString(),
					TaskTitle = taskTitle,
					PreviousStatus = previousStatus,
					Status = currentStatus
				},
				excludeUserId: actorUserId,
				priority: priority);
		}
		catch
		{
			// Notification failure should never break a status update
		}
	}

	/// <summary>
	/// Always sends at high priority with the reason "execution-failed". The caller supplies the
	/// message text.
	/// </summary>
	private async Task NotifyProjectAttentionRequiredAsync(Guid projectId, Guid taskId, string taskTitle, string message, string actorUserId = null)
	{
		if (_notificationService == null) return;

		try
		{
			await _notificationService.NotifySubscribersAsync(
				"project",
				projectId.ToString(),
				"project-attention-required",
				GetProjectNotificationTitle("project-attention-required"),
				message,
				new ProjectAttentionRequiredNotificationContext
				{
					ProjectId = projectId.ToString(),
					TaskId = taskId.ToString(),
					TaskTitle = taskTitle,
					Reason = "execution-failed"
				},
				excludeUserId: actorUserId,
				priority: "high");
		}
		catch
		{
			// Notification failure should never break a status update
		}
	}

	private async Task NotifyProjectFinishedAsync(Guid projectId, string projectTitle, string actorUserId)
	{
		if (_notificationService == null) return;

		try
		{
			await _notificationService.NotifySubscribersAsync(
				"project",
				projectId.ToString(),
				"project-finished",
				"Project finished",
				$"{DescribeProject(projectTitle, projectId)} is finished.",
				new ProjectFinishedNotificationContext
				{
					ProjectId = projectId.ToString(),
					ProjectTitle = projectTitle,
					Status = "Finished"
				},
				excludeUserId: actorUserId,
				priority: "normal");
		}
		catch
		{
			// Notification failure should never break a status update
		}
	}

	/// <summary>
	/// Matching ignores case, and null or unknown statuses map to "task-status-changed".
	/// </summary>
	private static string GetProjectNotificationEventTypeForTaskStatus(string currentStatus)
	{
		if (string.Equals(currentStatus, "Review", StringComparison.OrdinalIgnoreCase))
		{
			return "project-attention-required";
		}

		if (string.Equals(currentStatus, "Done", StringComparison.OrdinalIgnoreCase))
		{
			return "project-task-completed";
		}

		return "task-status-changed";
	}

	private static string GetProjectNotificationTitle(string eventType)
	{
		if (string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase))
		{
			return "Attention required";
		}

		if (string.Equals(eventType, "project-task-completed", StringComparison.OrdinalIgnoreCase))
		{
			return "Task completed";
		}

		return "Task status changed";
	}

	/// <summary>
	/// Unknown event types use the generic status-change wording below.
	/// </summary>
	private static string GetProjectNotificationMessage(string eventType, Guid taskId, string taskTitle, string previousStatus, string currentStatus)
	{
		if (string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase))
		{
			return $"{DescribeTask(taskTitle, taskId)} is ready for review.";
		}

		if (string.Equals(eventType, "project-task-completed", StringComparison.OrdinalIgnoreCase))
		{
			return $"{DescribeTask(taskTitle, taskId)} is completed.";
		}

		// A blank previous status drops the "from" part, giving "... changed status to Done."
		return string.IsNullOrWhiteSpace(previousStatus)
			? $"{DescribeTask(taskTitle, taskId)} changed status to {currentStatus}."
			: $"{DescribeTask(taskTitle, taskId)} changed status from {previousStatus} to {currentStatus}.";
	}

	/// <summary>
	/// Writes a "task-status" event only when the status really changed. Normalized values equal
	/// except for case, such as "done" and "Done", are skipped.
	/// </summary>
	private async Task LogTaskStatusChangeAsync(
		Guid projectId,
		Guid taskId,
		string taskTitle,
		string userId,
		string source,
		string previousStatus,
		string currentStatus,
		object metadata = null)
	{
		var normalizedPreviousStatus = NormalizeOptionalValue(previousStatus);
		var normalizedCurrentStatus = NormalizeOptionalValue(currentStatus);
		if (string.Equals(normalizedPreviousStatus, normalizedCurrentStatus, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		var summary = !string.IsNullOrWhiteSpace(normalizedPreviousStatus)
			? $"{DescribeTask(taskTitle, taskId)} changed status from {normalizedPreviousStatus} to {normalizedCurrentStatus}."
			: $"{DescribeTask(taskTitle, taskId)} changed status to {normalizedCurrentStatus}.";

		// The event Status falls back to "updated" when the current status normalizes to null. The
		// caller's metadata is nested under details next to both statuses.
		await LogPersistentEventAsync(new AgentPersistentLogEvent
		{
			ProjectId = projectId,
			TaskId = taskId,
			UserId = userId,
			EventType = "task-status",
			Stage = "changed",
			Status = normalizedCurrentStatus ?? "updated",
			Source = source,
			Summary = summary,
			Metadata = new
			{
				taskTitle = NormalizeOptionalValue(taskTitle),
				previousStatus = normalizedPreviousStatus,
				currentStatus = normalizedCurrentStatus,
				details = metadata
			},
			Success = true
		});
	}
}
