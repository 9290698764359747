/*
 * Writes persistent audit events for task creation, task assignment changes, and task and project
 * dependency changes, each through LogPersistentEventAsync with a fixed EventType, a stage, a
 * readable summary and an anonymous metadata object. Text inputs pass through
 * NormalizeOptionalValue before they are compared, described or stored. The static helpers
 * DescribeTask, DescribeProject and DescribeAssignee turn titles, ids and assignees into the
 * summary wording. Assignment logging compares the previous and next assignee first and writes
 * nothing when they match. The file also declares JSON-mapped shapes for decision-point data and
 * small carrier classes for status changes and assignment notifications.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        private const decimal DefaultProjectCostLimit = 25m;

        /// <summary>
        /// Records a successful "task"/"created" event. The status falls back to "created" when the
        /// normalized status is null. Any caller-supplied metadata is nested under its own
        /// "metadata" key, so it cannot overwrite the standard fields beside it.
        /// </summary>
        private async Task LogTaskCreatedAsync(
            Guid projectId,
            Guid taskId,
            string taskTitle,
            string taskType,
            string taskStatus,
            Guid? parentTaskId,
            string assigneeType,
            string assigneeId,
            string userId,
            string source,
            object metadata = null)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task",
                Stage = "created",
                Status = NormalizeOptionalValue(taskStatus) ?? "created",
                Source = source,
                Summary = $"Created {DescribeTask(taskTitle, taskId)}",
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    taskType = NormalizeOptionalValue(taskType),
                    taskStatus = NormalizeOptionalValue(taskStatus),
                    parentTaskId = parentTaskId.HasValue && parentTaskId.Value != Guid.Empty ? parentTaskId : null,
                    assigneeType = NormalizeOptionalValue(assigneeType),
                    assigneeId = NormalizeOptionalValue(assigneeId),
                    metadata = metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Logs a change of assignee as "assigned", "unassigned" or "reassigned", or returns
        /// without writing when the assignee did not actually change.
        /// </summary>
        private async Task LogTaskAssignmentChangeAsync(
            Guid projectId,
            Guid taskId,
            string taskTitle,
            string userId,
            string source,
            string previousAssigneeType,
            string previousAssigneeId,
            string nextAssigneeType,
            string nextAssigneeId,
            object metadata = null)
        {
            // The values are normalized once here, so the match check, the stage choice, the
            // summary and the metadata all see the same values.
            var normalizedPreviousAssigneeType = NormalizeOptionalValue(previousAssigneeType);
            var normalizedPreviousAssigneeId = NormalizeOptionalValue(previousAssigneeId);
            var normalizedNextAssigneeType = NormalizeOptionalValue(nextAssigneeType);
            var normalizedNextAssigneeId = NormalizeOptionalValue(nextAssigneeId);
            // The comparison ignores case. A previous "Agent"/"a1" and a next "agent"/"A1" count
            // as the same assignee, and no event is written.
            if (AssigneeMatches(
                    normalizedPreviousAssigneeType,
                    normalizedPreviousAssigneeId,
                    normalizedNextAssigneeType,
                    normalizedNextAssigneeId))
            {
                return;
            }

            var hadAssignee = HasAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId);
            var hasAssignee = HasAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId);
            // With no previous assignee and a next type "user" with id "u1", the stage is
            // "assigned". With both sides present but different, the stage is "reassigned".
            // "unassigned" applies only when the next side has neither a type nor an id.
            var stage = !hadAssignee && hasAssignee
                ? "assigned"
                : hadAssignee && !hasAssignee
                    ? "unassigned"
                    : "reassigned";
            var summary = stage == "assigned"
                ? $"Assigned {DescribeTask(taskTitle, taskId)} to {DescribeAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId)}"
                : stage == "unassigned"
                    ? $"Unassigned {DescribeTask(taskTitle, taskId)} from {DescribeAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId)}"
                    : $"Reassigned {DescribeTask(taskTitle, taskId)} from {DescribeAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId)} to {DescribeAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId)}";

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task-assignment",
                Stage = stage,
                Status = "completed",
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    previousAssigneeType = normalizedPreviousAssigneeType,
                    previousAssigneeId = normalizedPreviousAssigneeId,
                    nextAssigneeType = normalizedNextAssigneeType,
                    nextAssigneeId = normalizedNextAssigneeId,
                    metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Logs a dependency between two tasks being added or removed. The event is keyed to the
        /// dependent task, and the other task appears only in the summary and metadata.
        /// </summary>
        private async Task LogTaskDependencyChangeAsync(
            Guid projectId,
            Guid taskId,
            string taskTitle,
            Guid dependsOnTaskId,
            string dependsOnTaskTitle,
            string dependencyType,
            string userId,
            string source,
            string stage,
            object metadata = null)
        {
            // Only "removed", in any letter case, is treated as a removal. Every other value,
            // including null, is logged as "added".
            var normalizedStage = string.Equals(stage, "removed", StringComparison.OrdinalIgnoreCase)
                ? "removed"
                : "added";
            // When no dependency type is given, "BlockedBy" is used in both the summary and the
            // metadata.
            var normalizedDependencyType = NormalizeOptionalValue(dependencyType) ?? "BlockedBy";
            var summary = normalizedStage == "removed"
                ? $"Removed {normalizedDependencyType} dependency from {DescribeTask(taskTitle, taskId)} to {DescribeTask(dependsOnTaskTitle, dependsOnTaskId)}"
                : $"Added {normalizedDependencyType} dependency from {DescribeTask(taskTitle, taskId)} to {DescribeTask(dependsOnTaskTitle, dependsOnTaskId)}";

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task-dependency",
                Stage = normalizedStage,
                Status = "completed",
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    dependsOnTaskId,
                    dependsOnTaskTitle = NormalizeOptionalValue(dependsOnTaskTitle),
                    dependencyType = normalizedDependencyType,
                    metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Project-level counterpart of LogTaskDependencyChangeAsync, with the same stage and type
        /// defaults.
        /// </summary>
        private async Task LogProjectDependencyChangeAsync(
            Guid projectId,
            string projectTitle,
            Guid dependsOnProjectId,
            string dependsOnProjectTitle,
            string dependencyType,
            string userId,
            string source,
            string stage,
            object metadata = null)
        {
            var normalizedStage = string.Equals(stage, "removed", StringComparison.OrdinalIgnoreCase)
                ? "removed"
                : "added";
            var normalizedDependencyType = NormalizeOptionalValue(dependencyType) ?? "BlockedBy";
            var summary = normalizedStage == "removed"
                ? $"Removed {normalizedDependencyType} dependency from {DescribeProject(projectTitle, projectId)} to {DescribeProject(dependsOnProjectTitle, dependsOnProjectId)}"
                : $"Added {normalizedDependencyType} dependency from {DescribeProject(projectTitle, projectId)} to {DescribeProject(dependsOnProjectTitle, dependsOnProjectId)}";

            // TaskId is left unset because this event concerns projects, not a task.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                UserId = userId,
                EventType = "project-dependency",
                Stage = normalizedStage,
                Status = "completed",
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    projectTitle = NormalizeOptionalValue(projectTitle),
                    dependsOnProjectId,
                    dependsOnProjectTitle = NormalizeOptionalValue(dependsOnProjectTitle),
                    dependencyType = normalizedDependencyType,
                    metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Both the type and the id must be equal, ignoring case. Two nulls compare as equal, so a
        /// pair with no assignee on either side counts as a match.
        /// </summary>
        private static bool AssigneeMatches(string leftType, string leftId, string rightType, string rightId)
        {
            return string.Equals(NormalizeOptionalValue(leftType), NormalizeOptionalValue(rightType), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeOptionalValue(leftId), NormalizeOptionalValue(rightId), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Either part is enough. A type with no id, or an id with no type, still counts as having
        /// an assignee.
        /// </summary>
        private static bool HasAssignee(string assigneeType, string assigneeId)
        {
            return !string.IsNullOrWhiteSpace(NormalizeOptionalValue(assigneeType))
                   || !string.IsNullOrWhiteSpace(NormalizeOptionalValue(assigneeId));
        }

        /// <summary>
        /// Builds summary text for an assignee. For example, type "agent" with no id gives "agent
        /// assignee", no type with id "u1" gives "assignee 'u1'", and both give "agent 'u1'".
        /// </summary>
        private static string DescribeAssignee(string assigneeType, string assigneeId)
        {
            var normalizedType = NormalizeOptionalValue(assigneeType);
            var normalizedId = NormalizeOptionalValue(assigneeId);
            if (!HasAssignee(normalizedType, normalizedId))
            {
                return "no assignee";
            }

            if (string.IsNullOrWhiteSpace(normalizedType))
            {
                return $"assignee '{normalizedId}'";
            }

            return string.IsNullOrWhiteSpace(normalizedId)
                ? $"{normalizedType} assignee"
                : $"{normalizedType} '{normalizedId}'";
        }

        /// <summary>
        /// A null or whitespace title falls back to the raw id, for example "Task 3f2a…" instead of
        /// "Task 'Write spec'".
        /// </summary>
        private static string DescribeTask(string taskTitle, Guid taskId)
        {
            return string.IsNullOrWhiteSpace(taskTitle)
                ? $"Task {taskId}"
                : $"Task '{taskTitle}'";
        }

        /// <summary>
        /// Same fallback as DescribeTask, but labeled "Project".
        /// </summary>
        private static string DescribeProject(string projectTitle, Guid projectId)
        {
            return string.IsNullOrWhiteSpace(projectTitle)
                ? $"Project {projectId}"
                : $"Project '{projectTitle}'";
        }

        /// <summary>
        /// One selectable option in a decision point. The JsonProperty attributes fix the
        /// camel-case key names used when it is read from or written to JSON.
        /// </summary>
        [PreserveNames]
        private sealed class DecisionPointOptionRoot
        {
            [JsonProperty("templateId")]
            public Guid TemplateId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }
        }

        /// <summary>
        /// Decision-point payload: the project template, the options offered, the options chosen,
        /// and who decided it and how.
        /// </summary>
        [PreserveNames]
        private sealed class DecisionPointData
        {
            [JsonProperty("projectTemplateId")]
            public Guid ProjectTemplateId { get; set; }

            /// <summary>
            /// Both lists start empty, so a new instance, or JSON that omits these keys, leaves
            /// them non-null.
            /// </summary>
            [JsonProperty("optionRoots")]
            public List<DecisionPointOptionRoot> OptionRoots { get; set; } = new();

            [JsonProperty("selectedTemplateIds")]
            public List<Guid> SelectedTemplateIds { get; set; } = new();

            [JsonProperty("decisionMode")]
            public string DecisionMode { get; set; }

            /// <summary>
            /// Nullable, so an absent or null value deserializes as null rather than as a default
            /// date.
            /// </summary>
            [JsonProperty("decidedAt")]
            public DateTime? DecidedAt { get; set; }

            [JsonProperty("decidedBy")]
            public string DecidedBy { get; set; }
        }

        /// <summary>
        /// Carries a task's status before and after an update, together with flags derived from
        /// that comparison.
        /// </summary>
        private sealed class StatusChange
        {
            public string StatusWas { get; set; }
            public string StatusIs { get; set; }
            public bool StatusChanged { get; set; }
            public bool TransitionsToDone { get; set; }
            public bool PlanApproved { get; set; }
        }

        /// <summary>
        /// Holds the user id that an assignment notification is addressed to.
        /// </summary>
        private sealed class TaskAssignmentNotification
        {
            public string RecipientUserId { get; set; }
        }
    }
}
