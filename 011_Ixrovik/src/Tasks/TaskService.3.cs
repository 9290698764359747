/*
 * Guards, decision handling and side effects for task updates, deletion and comments, all working
 * through the shared _store, the optional _notificationService and the optional
 * _agentOrchestrator. A done transition is refused while any descendant subtask is still open.
 * ApplyDecisionAsync records the chosen options of a Decision Point task, creates the template
 * tasks that the choice unlocks, wires their parents and BlockedBy dependencies, and then marks
 * the decision task Done through UpdateTaskAsync. BuildStatusChange produces a StatusChange that
 * HandleStatusChangeAsync, CloseTaskExecutionIfCompletedAsync and HandlePlanApprovalAsync read to
 * decide which follow-up work runs. Assignment and mention notifications are best-effort: their
 * failures are caught and never reach the caller.
 */
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Reviews;
using Ixrovik.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Refuses a move into a done status while any subtask at any depth below this task is not
        /// done, and reports the number of open subtasks in the message. It does nothing when the
        /// request carries no status.
        /// </summary>
        private async Task EnsureSubtasksCompleteBeforeDoneAsync(TaskItem existing, UpdateTaskRequest request)
        {
            if (existing == null || request == null || string.IsNullOrWhiteSpace(request.Status))
            {
                return;
            }

            // Only a real transition from not done to done is checked. For example, "InProgress"
            // to "Done" goes on to the walk, while "Done" to "Done" returns, so saving an
            // already-done task never re-checks its subtasks.
            if (!IsTaskDone(request.Status) || IsTaskDone(existing.Status))
            {
                return;
            }

            // A null result from the store is treated as an empty project, so no open subtasks are
            // found and the update is allowed.
            var allTasks = await _store.GetTasksForProjectAsync(existing.ProjectId) ?? new List<TaskItem>();
            var openSubtasks = GetOpenDescendantSubtasks(existing.TaskId, allTasks);
            if (openSubtasks.Count == 0)
            {
                return;
            }

            // The message reflects the count. One open subtask gives the singular text, and three
            // give "Complete 3 open subtasks before marking this task done."
            throw new ArgumentException(
                openSubtasks.Count == 1
                    ? "Complete the open subtask before marking this task done."
                    : $"Complete {openSubtasks.Count} open subtasks before marking this task done.");
        }

        /// <summary>
        /// Iterative depth-first walk over ParentTaskId links that returns every open descendant of
        /// parentTaskId, but never the task itself. The children lookup is built once, so each step
        /// of the walk is a dictionary hit and not a rescan of the whole list.
        /// </summary>
        private static List<TaskItem> GetOpenDescendantSubtasks(Guid parentTaskId, IEnumerable<TaskItem> tasks)
        {
            // Null entries and top-level tasks are dropped. Each key is a parent id, and its value
            // holds every task that names that parent.
            var tasksByParentId = (tasks ?? Enumerable.Empty<TaskItem>())
                .Where(task => task?.ParentTaskId.HasValue == true)
                .GroupBy(task => task.ParentTaskId!.Value)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToList());

            var openSubtasks = new List<TaskItem>();
            // The root is seeded as visited, so a link cycle that leads back to it is ignored.
            // Because Add returns false for an id already seen, cycles and duplicate task ids are
            // each processed only once and the loop always ends.
            var visitedTaskIds = new HashSet<Guid> { parentTaskId };
            var walkStack = new Stack<TaskItem>(
                tasksByParentId.TryGetValue(parentTaskId, out var childTasks)
                    ? childTasks
                    : Enumerable.Empty<TaskItem>());

            while (walkStack.Count > 0)
            {
                var current = walkStack.Pop();
                if (current == null || !visitedTaskIds.Add(current.TaskId))
                {
                    continue;
                }

                // A done subtask is not reported, but its children are still pushed. For A →
                // B(done) → C(open), the walk from A returns [C], so an open grandchild still
                // blocks completion.
                if (!IsTaskDone(current.Status))
                {
                    openSubtasks.Add(current);
                }

                if (tasksByParentId.TryGetValue(current.TaskId, out var descendantTasks))
                {
                    foreach (var descendant in descendantTasks)
                    {
                        walkStack.Push(descendant);
                    }
                }
            }

            return openSubtasks;
        }

        /// <summary>
        /// Resolves a Decision Point. It validates the request, checks that the decision is active,
        /// materializes the template tasks the new selection unlocks, links parents and
        /// dependencies, stores the decision metadata and marks the task Done. A repeat call with
        /// the same selection returns the task unchanged.
        /// </summary>
        public async Task<TaskItem> ApplyDecisionAsync(ApplyDecisionRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.DecisionTaskId == Guid.Empty)
            {
                throw new ArgumentException("Decision task ID is required");
            }

            var decisionTask = await _store.GetTaskAsync(request.DecisionTaskId);
            if (decisionTask == null)
            {
                throw new ArgumentException("Decision task not found");
            }

            // The Editor check runs on the task's project before any Decision Point metadata is
            // examined.
            await EnsurePermissionAsync(decisionTask.ProjectId, username, roleNames, "Editor");

            if (!IsDecisionPointTask(decisionTask.TaskType))
            {
                throw new ArgumentException("Task is not a Decision Point");
            }

            var storedDecisionData = ParseDecisionPointData(decisionTask.DecisionData);
            if (storedDecisionData == null)
            {
                throw new ArgumentException("Decision Point metadata is missing");
            }

            // A null list counts as empty, and empty GUIDs and duplicates are removed. An empty
            // selection passes the later checks unless the mode is SingleSelect.
            var requestedTemplateIds = (request.SelectedTemplateIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            // An already decided point is idempotent for the same set in any order. Stored {b, a}
            // and requested [a, b, a] both sort to [a, b] and return the task as it is, while any
            // other set throws.
            if (storedDecisionData.DecidedAt.HasValue)
            {
                var storedTemplateIds = (storedDecisionData.SelectedTemplateIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .OrderBy(id => id)
                    .ToList();

                if (storedTemplateIds.SequenceEqual(requestedTemplateIds.OrderBy(id => id)))
                {
                    return decisionTask;
                }

                throw new ArgumentException("Decision Point has already been resolved");
            }

            var projectTemplate = ProjectTemplateHelper.GetProjectTemplateById(storedDecisionData.ProjectTemplateId, true);
            if (projectTemplate == null)
            {
                throw new ArgumentException("Project template not found");
            }

            // Each definition id must be unique, because ToDictionary throws on a duplicate key.
            var definitions = GetInstantiableTaskTemplates(projectTemplate.TaskTemplates);
            var definitionsById = definitions.ToDictionary(definition => definition.Id);
            var decisionGraph = BuildDecisionPointTemplateGraph(definitions);

            // The decision task must trace back through SourceTaskTemplateId to a Decision Point
            // definition in this project template, and that definition's id keys the graph lookups
            // below.
            if (!decisionTask.SourceTaskTemplateId.HasValue ||
                !definitionsById.TryGetValue(decisionTask.SourceTaskTemplateId.Value, out var decisionDefinition) ||
                !IsDecisionPointTask(decisionDefinition.TaskType))
            {
                throw new ArgumentException("Decision Point template definition not found");
            }

            // With no option roots recorded for this decision, the list is empty, so any non-empty
            // selection fails the subset check that follows.
            var optionRootIds = decisionGraph.OptionRootsByDecisionPointId.TryGetValue(decisionDefinition.Id, out var orderedOptionRootIds)
                ? orderedOptionRootIds
                : new List<Guid>();

            var optionRootIdSet = new HashSet<Guid>(optionRootIds);
            if (requestedTemplateIds.Any(id => !optionRootIdSet.Contains(id)))
            {
                throw new ArgumentException("Selected template IDs must be direct option roots of the Decision Point");
            }

            // The normalized mode is also written back to the decision data later. For
            // SingleSelect with options [X, Y], a request of [Y] passes, while [] or [X, Y]
            // throws.
            var decisionMode = NormalizeDecisionMode(decisionDefinition.DecisionMode);
            if (string.Equals(decisionMode, "SingleSelect", StringComparison.OrdinalIgnoreCase) && requestedTemplateIds.Count != 1)
            {
                throw new ArgumentException("SingleSelect Decision Points require exactly one selected option");
            }

            var existingTasks = await _store.GetTasksForProjectAsync(decisionTask.ProjectId);
            // Only tasks created from a template take part. When several tasks share one template
            // id, the first one returned by the store represents it.
            var existingTasksByTemplateId = existingTasks
                .Where(task => task.SourceTaskTemplateId.HasValue && task.SourceTaskTemplateId.Value != Guid.Empty)
                .GroupBy(task => task.SourceTaskTemplateId!.Value)
                .ToDictionary(group => group.Key, group => group.First());

            // Maps template id to task id. It grows with each newly created task so the linking
            // pass can find parents and dependencies whether they existed already or were just
            // created.
            var allTaskIdsByTemplateId = existingTasksByTemplateId.ToDictionary(entry => entry.Key, entry => entry.Value.TaskId);
            var resolvedDecisionSelectionsByTemplateId = BuildResolvedDecisionSelectionsByTemplateId(existingTasksByTemplateId.Values, definitionsById);
            // Selections of decisions already made, derived from existing tasks, must satisfy
            // every ancestor decision in the graph. Otherwise this Decision Point is not reachable
            // yet.
            if (!decisionGraph.AreDecisionAncestorsSatisfied(decisionDefinition.Id, resolvedDecisionSelectionsByTemplateId))
            {
                throw new ArgumentException("Decision Point is not active yet");
            }

            var selectedTemplateIds = requestedTemplateIds.OrderBy(id => id).ToList();
            // The resolved selections are cloned so the new choice can be layered over them. This
            // decision's entry is replaced with the sorted requested set before materialization is
            // computed.
            var selectionsAfterDecision = CloneDecisionSelections(resolvedDecisionSelectionsByTemplateId);
            selectionsAfterDecision[decisionDefinition.Id] = new HashSet<Guid>(selectedTemplateIds);

            // The graph decides which template ids are materializable, given the templates that
            // already have tasks and the selections including this decision. Templates that
            // already have a task are skipped in the creation loop.
            var materializableTemplateIds = decisionGraph.ComputeMaterializableTemplateIds(
                new HashSet<Guid>(existingTasksByTemplateId.Keys),
                selectionsAfterDecision);

            // Existing dependencies are keyed case-insensitively so that the wiring below never
            // adds a duplicate BlockedBy row.
            var currentDependencies = await _store.GetDependenciesForProjectAsync(decisionTask.ProjectId);
            var currentDependencyKeys = new HashSet<string>(
                currentDependencies.Select(CreateDependencyKey),
                StringComparer.OrdinalIgnoreCase);

            var createdTaskIds = new List<Guid>();

            // Tasks are created in template SortOrder, with ties broken by Title ignoring case, so
            // creation order is deterministic.
            foreach (var templateId in materializableTemplateIds
                .OrderBy(id => definitionsById[id].SortOrder)
                .ThenBy(id => definitionsById[id].Title, StringComparer.InvariantCultureIgnoreCase))
            {
                if (allTaskIdsByTemplateId.ContainsKey(templateId))
                {
                    continue;
                }

                var definition = definitionsById[templateId];
                var createdTask = await CreateTaskFromTemplateDefinitionAsync(
                    decisionTask.ProjectId,
                    definition,
                    storedDecisionData.ProjectTemplateId,
                    decisionGraph,
                    username);

                // The new task is recorded in both maps so the second pass can use it as a parent
                // or a dependency target.
                allTaskIdsByTemplateId[templateId] = createdTask.TaskId;
                existingTasksByTemplateId[templateId] = createdTask;
                createdTaskIds.Add(createdTask.TaskId);
            }

            // Linking runs only after every task exists, so a parent or dependency created later
            // in sort order is still found. It also covers materializable templates whose tasks
            // existed before this call.
            foreach (var templateId in materializableTemplateIds)
            {
                var definition = definitionsById[templateId];
                if (!allTaskIdsByTemplateId.TryGetValue(templateId, out var taskId))
                {
                    continue;
                }

                // A parent update is sent whenever the parent template has a task different from
                // this one. The current parent of the task is not compared first.
                if (definition.ParentTaskId.HasValue &&
                    allTaskIdsByTemplateId.TryGetValue(definition.ParentTaskId.Value, out var parentTaskId) &&
                    parentTaskId != taskId)
                {
                    await _store.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = taskId,
                        ParentTaskId = parentTaskId
                    }, "Task service");
                }

                // Each distinct dependency template that has a task becomes a BlockedBy link from
                // this task. Missing targets and self-links are skipped.
                foreach (var dependencyTemplateId in (definition.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    if (!allTaskIdsByTemplateId.TryGetValue(dependencyTemplateId, out var dependencyTaskId) ||
                        dependencyTaskId == taskId)
                    {
                        continue;
                    }

                    var dependencyKey = CreateDependencyKey(taskId, dependencyTaskId, "BlockedBy");
                    // HashSet.Add returns false for a key already stored or already added earlier
                    // in this loop, so each task pair is inserted at most once.
                    if (!currentDependencyKeys.Add(dependencyKey))
                    {
                        continue;
                    }

                    await _store.AddDependencyAsync(new TaskDependency
                    {
                        DependencyId = Guid.NewGuid(),
                        TaskId = taskId,
                        DependsOnTaskId = dependencyTaskId,
                        DependencyType = "BlockedBy"
                    });
                }
            }

            // Only tasks created in this call are announced. Existing tasks that were merely
            // re-parented or re-linked are not included.
            if (createdTaskIds.Count > 0)
            {
                BroadcastSubtreeTaskStateChangesAsync(decisionTask.ProjectId, createdTaskIds);
            }

            storedDecisionData.DecisionMode = decisionMode;
            // A snapshot of the option roots is taken in graph order, recording their template id,
            // title and description alongside the selection, decider and UTC decision time.
            storedDecisionData.OptionRoots = optionRootIds
                .Where(definitionsById.ContainsKey)
                .Select(optionRootId =>
                {
                    var definition = definitionsById[optionRootId];
                    return new DecisionPointOptionRoot
                    {
                        TemplateId = definition.Id,
                        Title = definition.Title,
                        Description = definition.Description
                    };
                })
                .ToList();

            storedDecisionData.SelectedTemplateIds = selectedTemplateIds;
            storedDecisionData.DecidedAt = DateTime.UtcNow;
            storedDecisionData.DecidedBy = username;

            // The decision task is closed through UpdateTaskAsync with the caller's username and
            // roles, not by writing to the store directly. The returned task is re-read so it
            // includes that update.
            await UpdateTaskAsync(new UpdateTaskRequest
            {
                TaskId = decisionTask.TaskId,
                Status = "Done",
                DecisionData = SerializeDecisionPointData(storedDecisionData)
            }, username, roleNames);

            return await _store.GetTaskAsync(decisionTask.TaskId);
        }

        /// <summary>
        /// TaskType is fixed once set. A blank requested type leaves the task unchanged, and a
        /// blank existing type is compared as "Task". On a match, the request carries the
        /// normalized form onward.
        /// </summary>
        private void ValidateAndNormalizeTaskType(UpdateTaskRequest request, TaskItem existing)
        {
            if (string.IsNullOrWhiteSpace(request.TaskType))
            {
                return;
            }

            string normalized = NormalizeTaskType(request.TaskType);
            var existingType = string.IsNullOrWhiteSpace(existing.TaskType) ? "Task" : NormalizeTaskType(existing.TaskType);
            if (!string.Equals(existingType, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("TaskType cannot be changed once set");
            }

            request.TaskType = normalized;
        }

        /// <summary>
        /// A blank requested status means the status stays the same. TransitionsToDone compares
        /// with the literal "Done" ignoring case, and PlanApproved is true only when a plan task
        /// makes that transition.
        /// </summary>
        private StatusChange BuildStatusChange(TaskItem existing, UpdateTaskRequest request)
        {
            string statusBefore = existing.Status;
            string statusAfter = string.IsNullOrWhiteSpace(request.Status) ? existing.Status : request.Status;
            bool transitionsToDone = !string.Equals(statusBefore, "Done", StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(statusAfter, "Done", StringComparison.OrdinalIgnoreCase);

            return new StatusChange
            {
                StatusWas = statusBefore,
                StatusIs = statusAfter,
                StatusChanged = !string.Equals(statusBefore, statusAfter, StringComparison.OrdinalIgnoreCase),
                TransitionsToDone = transitionsToDone,
                PlanApproved = IsPlanTask(existing.TaskType, existing.Title) && transitionsToDone
            };
        }

        /// <summary>
        /// When an update result is present, its PreviousStatus and CurrentStatus win, with a
        /// fallback field by field to existing and request. Every input may be null here, while a
        /// null result defers to the two-argument overload.
        /// </summary>
        private StatusChange BuildStatusChange(TaskItem existing, UpdateTaskRequest request, TaskUpdateResult updateResult)
        {
            if (updateResult == null)
            {
                return BuildStatusChange(existing, request);
            }

            string statusBefore = updateResult.PreviousStatus ?? existing?.Status;
            string statusAfter = updateResult.CurrentStatus ?? (!string.IsNullOrWhiteSpace(request?.Status) ? request.Status : existing?.Status);
            bool transitionsToDone = !string.Equals(statusBefore, "Done", StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(statusAfter, "Done", StringComparison.OrdinalIgnoreCase);

            return new StatusChange
            {
                StatusWas = statusBefore,
                StatusIs = statusAfter,
                StatusChanged = !string.Equals(statusBefore, statusAfter, StringComparison.OrdinalIgnoreCase),
                TransitionsToDone = transitionsToDone,
                PlanApproved = IsPlanTask(existing?.TaskType, existing?.Title) && transitionsToDone
            };
        }

        /// <summary>
        /// Works out the assignee the task will have after the request is applied and compares it
        /// with the current one. It returns null when either input is missing.
        /// </summary>
        private TaskAssignmentNotification BuildTaskAssignmentNotification(TaskItem existing, UpdateTaskRequest request, string actorUserId)
        {
            if (existing == null || request == null)
            {
                return null;
            }

            var nextAssigneeType = ResolveEffectiveAssigneeType(existing, request);
            var nextAssigneeId = ResolveEffectiveAssigneeId(existing, request);

            return BuildTaskAssignmentNotification(
                existing.AssigneeType,
                existing.AssigneeId,
                nextAssigneeType,
                nextAssigneeId,
                actorUserId);
        }

        /// <summary>
        /// A notification goes only to a user-type assignee with an id who is not the actor and was
        /// not already the user assignee. For example, previous Human "u7" and next user " U7 "
        /// trim and match ignoring case, so the result is null.
        /// </summary>
        private static TaskAssignmentNotification BuildTaskAssignmentNotification(
            string previousAssigneeType,
            string previousAssigneeId,
            string nextAssigneeType,
            string nextAssigneeId,
            string actorUserId)
        {
            var normalizedNextAssigneeType = NormalizeOptionalValue(nextAssigneeType);
            var normalizedNextAssigneeId = NormalizeOptionalValue(nextAssigneeId);
            if (!IsUserAssigneeType(normalizedNextAssigneeType) || string.IsNullOrWhiteSpace(normalizedNextAssigneeId))
            {
                return null;
            }

            if (string.Equals(normalizedNextAssigneeId, NormalizeOptionalValue(actorUserId), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var normalizedPreviousAssigneeType = NormalizeOptionalValue(previousAssigneeType);
            var normalizedPreviousAssigneeId = NormalizeOptionalValue(previousAssigneeId);
            if (IsUserAssigneeType(normalizedPreviousAssigneeType) &&
                string.Equals(normalizedPreviousAssigneeId, normalizedNextAssigneeId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new TaskAssignmentNotification
            {
                RecipientUserId = normalizedNextAssigneeId
            };
        }

        /// <summary>
        /// A clear takes priority. Otherwise a non-null request value wins, even when it is
        /// whitespace, which normalizes to null, and the existing value is used only when the
        /// request omits the field.
        /// </summary>
        private static string ResolveEffectiveAssigneeType(TaskItem existing, UpdateTaskRequest request)
        {
            if (ShouldClearAssignee(request))
            {
                return null;
            }

            return request?.AssigneeType != null
                ? NormalizeOptionalValue(request.AssigneeType)
                : NormalizeOptionalValue(existing?.AssigneeType);
        }

        private static string ResolveEffectiveAssigneeId(TaskItem existing, UpdateTaskRequest request)
        {
            if (ShouldClearAssignee(request))
            {
                return null;
            }

            return request?.AssigneeId != null
                ? NormalizeOptionalValue(request.AssigneeId)
                : NormalizeOptionalValue(existing?.AssigneeId);
        }

        /// <summary>
        /// The assignee is cleared when AssigneeId is sent blank, or when a non-Agent AssigneeType
        /// is sent without a usable id. Type "Human" with a null id clears, while "Agent" with a
        /// null id does not.
        /// </summary>
        private static bool ShouldClearAssignee(UpdateTaskRequest request)
        {
            if (request == null)
            {
                return false;
            }

            var normalizedAssigneeType = NormalizeOptionalValue(request.AssigneeType);
            var normalizedAssigneeId = NormalizeOptionalValue(request.AssigneeId);

            return (request.AssigneeId != null && normalizedAssigneeId == null) ||
                   (request.AssigneeType != null && !string.Equals(normalizedAssigneeType, "Agent", StringComparison.OrdinalIgnoreCase) && normalizedAssigneeId == null);
        }

        /// <summary>
        /// Sends one high-priority task-assigned notification to the resolved recipient. Any
        /// exception is caught and ignored, so a failed notification never fails the caller.
        /// </summary>
        private async Task NotifyTaskAssignmentAsync(
            Guid projectId,
            Guid taskId,
            string taskTitle,
            string actorUserId,
            TaskAssignmentNotification assignmentNotification)
        {
            if (_notificationService == null || assignmentNotification == null)
            {
                return;
            }

            try
            {
                var recipientUserId = NormalizeOptionalValue(assignmentNotification.RecipientUserId);
                if (string.IsNullOrWhiteSpace(recipientUserId))
                {
                    return;
                }

                await _notificationService.NotifyAsync(
                    "task-assigned",
                    "Task assigned",
                    $"{DescribeTask(taskTitle, taskId)} was assigned to you.",
                    new TaskAssignmentNotificationContext
                    {
                        ProjectId = projectId.ToString(),
                        TaskId = taskId.ToString(),
                        TaskTitle = taskTitle,
                        AssignedBy = NormalizeOptionalValue(actorUserId),
                        TargetType = "project",
                        TargetId = projectId.ToString()
                    },
                    new[] { recipientUserId },
                    "high",
                    $"task-assigned:{taskId}:{recipientUserId.ToLowerInvariant()}");
            }
            catch
            {
            }
        }

        private static bool IsUserAssigneeType(string assigneeType)
        {
            // Both "user" and "Human" count as a person assignee, ignoring case, and any other
            // type such as an agent gets no assignment notification.
            return string.Equals(assigneeType, "user", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assigneeType, "Human", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeOptionalValue(string value)
        {
            // Blank or whitespace values become null and other values are trimmed, so null checks
            // and comparisons elsewhere see one canonical form.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Runs only when the status actually changed. The status trigger is skipped for plan
        /// tasks, while project subscribers are notified in every case, using the requested title
        /// when the request renames the task.
        /// </summary>
        private async Task HandleStatusChangeAsync(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            if (!statusChange.StatusChanged)
            {
                return;
            }

            if (!IsPlanTask(existing.TaskType, existing.Title))
            {
                FireTaskStatusChangedTrigger(existing.ProjectId, existing.TaskId, statusChange.StatusIs, request.SourceAgentId);
            }

            await NotifyProjectSubscribersAsync(
                existing.ProjectId,
                existing.TaskId,
                request.Title ?? existing.Title,
                statusChange.StatusWas,
                statusChange.StatusIs,
                username);
        }

        /// <summary>
        /// Status and result data come from the request when it sets them and from the existing
        /// task otherwise. The task is re-read from the store, so this is meaningful only after the
        /// update has been saved.
        /// </summary>
        private async Task BroadcastTaskUpdateAsync(TaskItem existing, UpdateTaskRequest request)
        {
            var effectiveResultData = request.ResultData ?? existing.ResultData;
            var effectiveStatus = request.Status ?? existing.Status;
            var updatedTask = await _store.GetTaskAsync(request.TaskId);

            await BroadcastTaskUpdateToProjectMembersAsync(
                existing.ProjectId,
                request.TaskId,
                effectiveResultData,
                effectiveStatus,
                updatedTask);
        }

        /// <summary>
        /// Soft-closes the agent from the request or, failing that, the task, but only on a
        /// transition into Done, with an assigned agent and an orchestrator present.
        /// </summary>
        private async Task CloseTaskExecutionIfCompletedAsync(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            if (!statusChange.TransitionsToDone)
            {
                return;
            }

            var assignedAgentId = request.AssignedAgentId ?? existing.AssignedAgentId;
            if (!assignedAgentId.HasValue)
            {
                return;
            }

            if (_agentOrchestrator == null)
            {
                return;
            }

            await _agentOrchestrator.SoftCloseAgentAsync(assignedAgentId.Value, "Task completed", username);
        }

        /// <summary>
        /// On plan approval, the project becomes Active and the change is broadcast, then an
        /// execution setup task is created. Each step has its own catch, so a failure in the first
        /// still lets the second run, and neither failure reaches the caller.
        /// </summary>
        private async Task HandlePlanApprovalAsync(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            if (!statusChange.PlanApproved)
            {
                return;
            }

            try
            {
                await _store.UpdateProjectStatusAsync(existing.ProjectId, "Active");
                BroadcastProjectUpdatedToProjectMembersAsync(existing.ProjectId);
                BroadcastDependentProjectsUpdatedAsync(existing.ProjectId);
            }
            catch
            {
            }

            try
            {
                await CreateExecutionTaskSetupTaskAsync(existing, request, username);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deleting a task that does not exist is a silent no-op. Otherwise Editor access is
        /// required, and the goal revisions returned by the store's delete are broadcast for the
        /// project.
        /// </summary>
        public async Task DeleteTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            var existing = await _store.GetTaskAsync(taskId);
            if (existing == null)
            {
                return;
            }

            await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");

            var goalRevisions = await _store.DeleteTaskAsync(taskId);

            await _store.BroadcastIssueGoalChangesAsync(existing.ProjectId, goalRevisions);
        }

        /// <summary>
        /// Validates the request and author, requires Editor access on the task's project, stores a
        /// comment whose author fields come from TaskCommentAttribution, and then notifies
        /// mentioned users. The comment is saved even if every notification fails.
        /// </summary>
        public async Task<TaskComment> AddCommentAsync(
            AddTaskCommentRequest request,
            TaskCommentAuthor author)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (author == null)
            {
                throw new ArgumentNullException(nameof(author));
            }

            if (string.IsNullOrWhiteSpace(request.Text))
            {
                throw new ArgumentException("Comment text is required");
            }

            if (string.IsNullOrWhiteSpace(author.UserName))
            {
                throw new ArgumentException("Comment author is required");
            }

            var task = await _store.GetTaskAsync(request.TaskId);
            if (task == null)
            {
                throw new ArgumentException("Task not found");
            }

            await EnsurePermissionAsync(task.ProjectId, author.UserName, author.RoleNames, "Editor");

            var attribution = TaskCommentAttribution.Resolve(author);

            var comment = new TaskComment
            {
                CommentId = Guid.NewGuid(),
                TaskId = request.TaskId,
                Text = request.Text,
                Author = attribution.Author,
                AuthorDisplayName = attribution.AuthorDisplayName,
                AuthorType = attribution.AuthorType,
                AuthorAgentId = attribution.AuthorAgentId
            };

            var createdComment = await _store.AddCommentAsync(comment);
            await NotifyTaskCommentMentionedUsersAsync(task, createdComment, author.UserName);
            return createdComment;
        }

        /// <summary>
        /// Mentions are resolved against existing accounts, and the author is excluded according to
        /// the comment's author type. Each remaining user must be able to view the project, and an
        /// exception for one user is caught so the others are still notified.
        /// </summary>
        private async Task NotifyTaskCommentMentionedUsersAsync(TaskItem task, TaskComment comment, string authorUserId)
        {
            if (_notificationService == null || task == null || comment == null)
            {
                return;
            }

            var mentionedUsers = CommentMentionParser.ResolveMentions(comment.Text, ResolveExistingUserName);
            mentionedUsers = CommentMentionParser.ExcludeUser(
                mentionedUsers,
                TaskCommentAttribution.ResolveMentionExcludedUser(comment.AuthorType, authorUserId));

            if (mentionedUsers.Count == 0)
            {
                return;
            }

            foreach (var userName in mentionedUsers)
            {
                try
                {
                    if (!await CanViewProjectAsync(task.ProjectId, userName))
                    {
                        continue;
                    }

                    await _notificationService.NotifyAsync(
                        "mention",
                        "Mentioned you in a task comment",
                        $"{comment.AuthorDisplayName ?? comment.Author ?? "Someone"} mentioned you in {DescribeTask(task.Title, task.TaskId)}.",
                        new TaskCommentMentionNotificationContext
                        {
                            TargetType = "task",
                            TargetId = task.TaskId.ToString(),
                            ProjectId = task.ProjectId.ToString(),
                            TaskId = task.TaskId.ToString(),
                            TaskTitle = task.Title,
                            CommentId = comment.CommentId.ToString()
                        },
                        new[] { userName },
                        "high",
                        CommentMentionParser.GetStableDeduplicationKey(comment.CommentId, userName));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the account's stored UserName when one exists, or the trimmed candidate when the
        /// account has no name. It returns null for unknown accounts or on any lookup exception, so
        /// unmatched mentions are dropped.
        /// </summary>
        private static string ResolveExistingUserName(string candidate)
        {
            try
            {
                if (!ContentSubjects.ExistsAccount(candidate))
                {
                    return null;
                }

                var subject = ContentSubjects.DescribeAccount(candidate);
                return string.IsNullOrWhiteSpace(subject?.UserName) ? candidate.Trim() : subject.UserName;
            }
            catch
            {
                return null;
            }
        }
    }
}
