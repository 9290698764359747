/*
 * Resolves the skill ids for a project's execution-setup task, preferring ids stored on the
 * project and otherwise copying them from the agent of the project's plan task, then storing that
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        private async Task<List<Guid>> GetTaskExecutionSkillIdsAsync(TaskItem task, string username)
        {
            if (task == null || !IsExecutionTaskSetup(task.Title))
                return new List<Guid>();

            var persistedProperty = await _store.GetProjectPropertyByKeyAsync(
                task.ProjectId,
                ExecutionTaskSkillIdsPropertyKey);
            var persistedSkillIds = ParseSkillIds(persistedProperty?.StringValue);
            // A non-empty stored list wins; a missing or empty property falls through to the
            // planner lookup.
            if (persistedSkillIds.Any())
                return persistedSkillIds;

            if (_agentRepository == null)
                return new List<Guid>();

            var projectTasks = await _store.GetTasksForProjectAsync(task.ProjectId)
                ?? new List<TaskItem>();
            // Only the first plan task counts, and without an assigned agent there is nothing to
            // copy.
            var plannerTask = projectTasks.FirstOrDefault(candidate =>
                IsPlanTask(candidate?.TaskType, candidate?.Title));
            if (plannerTask == null || !plannerTask.AssignedAgentId.HasValue)
                return new List<Guid>();

            var plannerAgent = await _agentRepository.GetAgentAsync(
                plannerTask.AssignedAgentId.Value,
                false,
                true);
            var plannerSkillIds = NormalizePlannerSkillIds(plannerAgent?.AssignedSkillIds);
            // An empty planner list is returned unsaved, so later calls look up the planner again.
            if (!plannerSkillIds.Any())
                return plannerSkillIds;

            await PersistExecutionTaskSkillIdsAsync(task.ProjectId, plannerSkillIds, username);
            return plannerSkillIds;
        }
    }
}
