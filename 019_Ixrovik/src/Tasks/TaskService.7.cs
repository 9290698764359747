/*
 * Builds the per-task execution view of a project and picks skill IDs for execution setup tasks.
 * GetExecutionRecordsForProjectAsync loads the project, its tasks, task and project dependencies
 * and assigned agent statuses from the store. It then turns each task into a record holding its
 * blockers and the project-wide cost and capacity flags. ResolveAgentSkillsAsync prefers skill IDs
 * saved in a project property. Otherwise it copies them from the plan task's agent and saves them,
 * so later calls read the property instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        public async Task<List<TaskExecutionRecord>> GetExecutionRecordsForProjectAsync(Guid projectId)
        {
            var project = await _store.GetProjectAsync(projectId);
            var tasks = await _store.GetTasksForProjectAsync(projectId) ?? new List<TaskItem>();
            var dependencies = await _store.GetDependenciesForProjectAsync(projectId) ?? new List<TaskDependency>();
            var projectDependencies = await _store.GetProjectDependenciesForProjectAsync(projectId) ?? new List<ProjectDependency>();
            var agentStatusesById = await GetAssignedAgentStatusesAsync(tasks);
            var tasksById = tasks.ToDictionary(task => task.TaskId, task => task);

            // The project's own ID is appended so it is loaded together with every project it
            // depends on; Distinct drops an ID listed more than once.
            var projectIdsToLoad = projectDependencies
                .Select(item => item.DependsOnProjectId)
                .Append(projectId)
                .Distinct()
                .ToList();

            var projectsById = await GetProjectsByIdAsync(projectIdsToLoad);

            // Only BlockedBy links count, matched ignoring case. Each task maps to its distinct
            // blocking task IDs, so a blocker listed twice for one task appears once.
            var blockersByTaskId = dependencies
                .Where(dependency => string.Equals(
                    dependency.DependencyType,
                    "BlockedBy",
                    StringComparison.OrdinalIgnoreCase))
                .GroupBy(dependency => dependency.TaskId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(dependency => dependency.DependsOnTaskId).Distinct().ToList());

            var blockedProjectIds = ResolveOpenProjectBlockerIds(projectId, projectDependencies, projectsById);
            var executionCount = tasks.Count(IsExecutionTask);
            // A null CostLimit means no limit. With CostUsed 10 and CostLimit 10 the limit already
            // counts as reached.
            var costLimitReached = project?.CostLimit != null && project.CostUsed >= project.CostLimit.Value;
            // If the project was not found, the flag stays false. Otherwise it compares the number
            // of execution tasks to MaxConcurrentAgents, so 3 execution tasks against a maximum of
            // 3 is reached.
            var capacityReached = project != null && executionCount >= project.MaxConcurrentAgents;

            // Project blockers and cost and capacity flags are the same in every record, except
            // that plan tasks are never marked at capacity.
            return tasks
                .OrderBy(task => task.SortOrder)
                .ThenBy(task => task.CreatedAt)
                .Select(task => new TaskExecutionRecord
                {
                    Task = task,
                    BlockedByTaskIds = blockersByTaskId.TryGetValue(task.TaskId, out var blockers)
                        ? blockers
                        : new List<Guid>(),
                    HasProjectLevelBlocker = blockedProjectIds != null && blockedProjectIds.Any(),
                    BlockedByProjectIds = blockedProjectIds,
                    CostLimitReached = costLimitReached,
                    CapacityReached = capacityReached && !IsPlanTask(task.TaskType, task.Title),
                    AssignedAgentWorkingDirectory = task.AssignedAgentId.HasValue &&
                        agentStatusesById.TryGetValue(task.AssignedAgentId.Value, out var agentWorkingDirectory)
                        ? agentWorkingDirectory
                        : null
                })
                .ToList();
        }

        private async Task<List<Guid>> ResolveAgentSkillsAsync(TaskItem task, Agent agent, string username)
        {
            if (task == null || !IsExecutionTaskSetup(task.Title))
            {
                return new List<Guid>();
            }

            // A saved project property takes priority over the planning agent's skills.
            var projectProperty = await _store.GetProjectPropertyByKeyAsync(task.ProjectId, ExecutionTaskSkillIdsPropertyKey);
            var configuredSkillIds = ParseSkillIds(projectProperty?.StringValue);
            if (configuredSkillIds.Any())
            {
                return configuredSkillIds;
            }

            if (_agentRepository == null)
            {
                return new List<Guid>();
            }

            var tasks = await _store.GetTasksForProjectAsync(task.ProjectId) ?? new List<TaskItem>();
            var planTask = tasks.FirstOrDefault(candidate => IsPlanTask(candidate?.TaskType, candidate?.Title));
            if (planTask == null || !planTask.AssignedAgentId.HasValue)
            {
                return new List<Guid>();
            }

            var planningAgent = await _agentRepository.GetAgentAsync(
                planTask.AssignedAgentId.Value,
                includeChildren: false,
                includeSkills: true);

            // An empty skill list returns early, so nothing is written to the property.
            var planAgentSkillIds = NormalizePlannerSkillIds(planningAgent?.AssignedSkillIds);
            if (!planAgentSkillIds.Any())
            {
                return planAgentSkillIds;
            }

            // Persisting the IDs lets the next call return early from the property lookup above.
            await PersistExecutionTaskSkillIdsAsync(task.ProjectId, planAgentSkillIds, username);
            return planAgentSkillIds;
        }
    }
}
