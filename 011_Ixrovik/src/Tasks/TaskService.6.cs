/*
 * Prepares project creation from a template: it resolves the cost limit, copies and prunes the
 * enabled task templates, validates their dependency and decision-point structure, and stores one
 * task per template definition. Decision-point tasks carry a compact JSON payload in DecisionData.
 * SerializeDecisionPointData and ParseDecisionPointData apply the same cleanup: the decision mode
 * is normalized, option roots are deduplicated by template id, and empty or repeated selected ids
 * are removed. That keeps the payload's shape stable across a write and read.
 * BuildResolvedDecisionSelectionsByTemplateId later parses that payload back out of stored tasks
 * to recover which options each decided decision point chose.
 */
#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// The fallback order is request value, then template default, then 25. For example, a null
        /// request cost and a template without DefaultCostLimit gives 25. A request value of zero
        /// or less is still returned here and is rejected later by ValidateCreateProjectInputs.
        /// </summary>
        private static decimal ResolveCostLimit(CreateProjectRequest request, ProjectTemplateDefinition? projectTemplate)
        {
            if (request?.CostLimit != null)
            {
                return request.CostLimit.Value;
            }

            return projectTemplate?.DefaultCostLimit ?? 25m;
        }

        /// <summary>
        /// Throws ArgumentException on the first failed rule. MaxConcurrentAgents is checked only
        /// when supplied, so null means unset and passes.
        /// </summary>
        private static void ValidateCreateProjectInputs(
            CreateProjectRequest request,
            decimal costLimit,
            IEnumerable<TaskTemplateDefinition> instantiableTaskTemplates)
        {
            if (costLimit <= 0)
            {
                throw new ArgumentException("Cost limit must be greater than 0");
            }

            if (request?.MaxConcurrentAgents != null && request.MaxConcurrentAgents.Value <= 0)
            {
                throw new ArgumentException("Max concurrent agents must be greater than 0");
            }

            ValidateTaskTemplateDefinitions(instantiableTaskTemplates);
        }

        /// <summary>
        /// Builds new definition objects instead of editing the inputs, so the pruning below never
        /// changes the caller's templates. Null and disabled entries are dropped. DecisionMode is
        /// kept only for decision-point types and is normalized; for every other type it is cleared
        /// to null.
        /// </summary>
        private static List<TaskTemplateDefinition> GetInstantiableTaskTemplates(IEnumerable<TaskTemplateDefinition>? taskTemplates)
        {
            var filteredTemplates = (taskTemplates ?? Enumerable.Empty<TaskTemplateDefinition>())
                .Where(task => task != null && !task.Disabled)
                .Select(task => new TaskTemplateDefinition
                {
                    Id = task.Id,
                    Title = task.Title,
                    Description = task.Description,
                    Disabled = false,
                    TaskType = NormalizeTaskType(task.TaskType),
                    DecisionMode = IsDecisionPointTask(task.TaskType) ? NormalizeDecisionMode(task.DecisionMode) : null,
                    AgentProfileId = task.AgentProfileId,
                    AssigneeType = task.AssigneeType,
                    AssigneeId = task.AssigneeId,
                    Priority = task.Priority,
                    SortOrder = task.SortOrder,
                    ParentTaskId = task.ParentTaskId,
                    DependencyIds = task.DependencyIds?.ToList() ?? new List<Guid>(),
                    TodosManaged = task.TodosManaged,
                    Todos = (task.Todos ?? new List<TaskTemplateTodoDefinition>()).Select(todo => new TaskTemplateTodoDefinition
                    {
                        Id = todo.Id,
                        Title = todo.Title,
                        Instructions = todo.Instructions,
                        AgentProfileId = todo.AgentProfileId,
                        SortOrder = todo.SortOrder
                    }).ToList()
                })
                .ToList();

            if (!filteredTemplates.Any())
            {
                return filteredTemplates;
            }

            // Only surviving, non-empty ids count as valid targets. A parent or dependency that
            // points at a disabled or unknown template is silently removed rather than reported.
            // Example: A depends on B and C and B is disabled, so A ends with DependencyIds [C].
            var definitionIds = filteredTemplates
                .Where(definition => definition.Id != Guid.Empty)
                .Select(definition => definition.Id)
                .ToHashSet();

            foreach (var definition in filteredTemplates)
            {
                // A definition whose parent was filtered out becomes top level instead of keeping
                // a dangling parent reference.
                if (definition.ParentTaskId != null && !definitionIds.Contains(definition.ParentTaskId.Value))
                {
                    definition.ParentTaskId = null;
                }

                // Removing Guid.Empty and unknown ids here means ValidateTaskTemplateDefinitions
                // will not raise its empty-dependency or missing-target errors for lists produced
                // by this method.
                definition.DependencyIds = (definition.DependencyIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty && definitionIds.Contains(id))
                    .Distinct()
                    .ToList();
            }

            return filteredTemplates;
        }

        /// <summary>
        /// Each input is normalized before grouping so that keys are compared in their normalized
        /// form. Keys are matched case-insensitively and the last occurrence wins as a whole item.
        /// Example: "Env"="a" followed by "ENV"="b" yields a single "ENV"="b" entry. Groups keep
        /// the order in which each key first appeared. A null input gives an empty list.
        /// </summary>
        private static List<ProjectPropertyUpsertInput> NormalizeInitialProjectProperties(IEnumerable<ProjectPropertyUpsertInput>? properties)
        {
            if (properties == null)
            {
                return new List<ProjectPropertyUpsertInput>();
            }

            return properties
                .Select(NormalizeProjectPropertyInput)
                .GroupBy(x => x.PropertyKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();
        }

        private static void ValidateTaskTemplateDefinitions(IEnumerable<TaskTemplateDefinition> taskTemplates)
        {
            // Null entries are ignored rather than rejected; an empty or null sequence passes
            // without any checks.
            var templates = (taskTemplates ?? Enumerable.Empty<TaskTemplateDefinition>()).Where(task => task != null).ToList();
            if (!templates.Any())
            {
                return;
            }

            // Definitions with an empty Id are left out of this index and skipped by the loop
            // below. Two definitions sharing a non-empty Id make ToDictionary throw
            // ArgumentException.
            var definitionsById = templates
                .Where(definition => definition.Id != Guid.Empty)
                .ToDictionary(definition => definition.Id, definition => definition);
            // Accumulates the edges accepted so far. Each new edge is tested against only these,
            // so a cycle is reported at the edge that closes it. Example: A blocked by B is
            // accepted, then B blocked by A closes the loop and throws, naming B.
            var dependencies = new List<TaskDependency>();

            foreach (var definition in templates)
            {
                if (definition.Id == Guid.Empty)
                {
                    continue;
                }

                foreach (var dependsOnDefinitionId in (definition.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    if (dependsOnDefinitionId == Guid.Empty)
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' contains an empty dependency.");
                    }

                    if (dependsOnDefinitionId == definition.Id)
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' cannot depend on itself.");
                    }

                    if (!definitionsById.ContainsKey(dependsOnDefinitionId))
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' depends on a task that does not exist.");
                    }

                    var duplicate = dependencies.Any(existing =>
                        existing.TaskId == definition.Id &&
                        existing.DependsOnTaskId == dependsOnDefinitionId &&
                        string.Equals(existing.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase));

                    if (duplicate)
                    {
                        continue;
                    }

                    // WouldCreateCycle receives the edges accepted so far plus the candidate edge,
                    // before that edge is added.
                    if (WouldCreateCycle(dependencies, definition.Id, dependsOnDefinitionId))
                    {
                        throw new ArgumentException($"Task template dependencies contain a cycle for task '{definition.Title}'.");
                    }

                    dependencies.Add(new TaskDependency
                    {
                        TaskId = definition.Id,
                        DependsOnTaskId = dependsOnDefinitionId,
                        DependencyType = "BlockedBy"
                    });
                }
            }

            // Decision-point rules run only after the whole dependency set has passed, and they
            // see only definitions with a non-empty Id.
            ValidateDecisionPointTemplateDefinitions(definitionsById);
        }

        private static void ValidateDecisionPointTemplateDefinitions(IReadOnlyDictionary<Guid, TaskTemplateDefinition> definitionsById)
        {
            if (definitionsById == null || definitionsById.Count == 0)
            {
                return;
            }

            // The graph is built and then discarded. Any exception that
            // DecisionPointBranchGraph.Build raises for these definitions therefore surfaces as a
            // validation failure.
            _ = BuildDecisionPointTemplateGraph(definitionsById.Values);

            foreach (var definition in definitionsById.Values)
            {
                // The comparison ignores case, and a null DecisionMode on a decision-point
                // template fails it.
                if (IsDecisionPointTask(definition.TaskType) &&
                    !string.Equals(definition.DecisionMode, "MultiSelect", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(definition.DecisionMode, "SingleSelect", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"Decision Point task template '{definition.Title}' must use MultiSelect or SingleSelect decision mode.");
                }
            }
        }

        private static DecisionPointBranchGraph<TaskTemplateDefinition> BuildDecisionPointTemplateGraph(IEnumerable<TaskTemplateDefinition> taskTemplates)
        {
            // The selectors give the graph each node's id, its parent, its blockers, and whether
            // it is a decision point. BuildDecisionPointData reads the graph's
            // OptionRootsByDecisionPointId and DefinitionsById.
            return DecisionPointBranchGraph.Build(
                taskTemplates,
                definition => definition.Id,
                definition => definition.ParentTaskId,
                definition => definition.DependencyIds,
                definition => IsDecisionPointTask(definition.TaskType));
        }

        /// <summary>
        /// Maps each decision-point template id to the option template ids chosen on a decided task
        /// created from it. A task is skipped when it has no known source template, the template is
        /// not a decision point, the payload is unreadable or has no DecidedAt, or no selection
        /// remains. When two tasks share a source template, the later one overwrites the earlier.
        /// </summary>
        private static Dictionary<Guid, HashSet<Guid>> BuildResolvedDecisionSelectionsByTemplateId(
            IEnumerable<TaskItem> tasks,
            IReadOnlyDictionary<Guid, TaskTemplateDefinition> definitionsById)
        {
            var result = new Dictionary<Guid, HashSet<Guid>>();

            foreach (var task in tasks ?? Enumerable.Empty<TaskItem>())
            {
                if (!task.SourceTaskTemplateId.HasValue ||
                    task.SourceTaskTemplateId.Value == Guid.Empty ||
                    !definitionsById.TryGetValue(task.SourceTaskTemplateId.Value, out var definition) ||
                    !IsDecisionPointTask(definition.TaskType))
                {
                    continue;
                }

                var decisionData = ParseDecisionPointData(task.DecisionData);
                if (decisionData?.DecidedAt == null)
                {
                    continue;
                }

                var selections = (decisionData.SelectedTemplateIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToHashSet();
                if (selections.Count == 0)
                {
                    continue;
                }

                result[definition.Id] = selections;
            }

            return result;
        }

        private static Dictionary<Guid, HashSet<Guid>> CloneDecisionSelections(IReadOnlyDictionary<Guid, HashSet<Guid>> source)
        {
            // Copies every set, so callers can change the result without touching the source. A
            // null source or a null set becomes empty.
            return (source ?? new Dictionary<Guid, HashSet<Guid>>())
                .ToDictionary(entry => entry.Key, entry => new HashSet<Guid>(entry.Value ?? new HashSet<Guid>()));
        }

        private async Task<TaskItem> CreateTaskFromTemplateDefinitionAsync(Guid projectId, TaskTemplateDefinition definition, Guid projectTemplateId, DecisionPointBranchGraph<TaskTemplateDefinition> decisionGraph, string username)
        {
            var assigneeType = ResolveTemplateAssigneeType(definition);
            // The id is resolved against the already resolved type, so this call must follow
            // ResolveTemplateAssigneeType.
            var assigneeId = ResolveTemplateAssigneeId(definition, assigneeType);
            var isDecisionPointTask = IsDecisionPointTask(definition.TaskType);

            var task = new TaskItem
            {
                TaskId = Guid.NewGuid(),
                ProjectId = projectId,
                TaskType = isDecisionPointTask ? "DecisionPoint" : "Task",
                Title = string.IsNullOrWhiteSpace(definition.Title) ? "Untitled Task" : definition.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(definition.Description) ? null : definition.Description,
                Status = "Todo",
                AssigneeType = assigneeType,
                AssigneeId = assigneeId,
                Priority = string.IsNullOrWhiteSpace(definition.Priority) ? null : definition.Priority,
                SortOrder = definition.SortOrder,
                SourceTaskTemplateId = definition.Id,
                TemplateTodoData = TaskTemplateTodoSnapshot.Serialize(definition.Todos, definition.TodosManaged),
                DecisionData = isDecisionPointTask
                    ? SerializeDecisionPointData(BuildDecisionPointData(definition, projectTemplateId, decisionGraph))
                    : null,
                CreatedBy = username
            };

            // The task is persisted before any notification is sent.
            await _store.CreateTaskAsync(task);
            // Exceptions thrown synchronously by the broadcast calls are caught and ignored, so
            // the already stored task is still returned.
            try
            {
                BroadcastTaskCreationToProjectMembersAsync(projectId, task.TaskId, task.Status);
                BroadcastTaskStateChangedToProjectMembersAsync(projectId, task.TaskId);
            }
            catch
            {
            }
            return task;
        }

        /// <summary>
        /// Returns null for blank input and for any parse failure, including JSON whose root is not
        /// an object, because JObject.Parse throws in that case. Missing fields read as Guid.Empty,
        /// empty lists or null.
        /// </summary>
        private static DecisionPointData? ParseDecisionPointData(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return null;
            }

            try
            {
                var json = JObject.Parse(rawValue);
                var data = new DecisionPointData
                {
                    ProjectTemplateId = ReadGuid(json[DecisionProjectTemplateIdJsonName]),
                    DecisionMode = json.Value<string>(DecisionDecisionModeJsonName),
                    OptionRoots = ReadDecisionPointOptionRoots(json[DecisionOptionRootsJsonName]),
                    SelectedTemplateIds = ReadGuidList(json[DecisionSelectedTemplateIdsJsonName]),
                    DecidedAt = ReadNullableDateTime(json[DecisionDecidedAtJsonName]),
                    DecidedBy = json.Value<string>(DecisionDecidedByJsonName)
                };
                data.DecisionMode = NormalizeDecisionMode(data.DecisionMode);
                // Option roots with an empty id are dropped, and for a repeated id the first
                // occurrence is kept.
                data.OptionRoots = (data.OptionRoots ?? new List<DecisionPointOptionRoot>())
                    .Where(optionRoot => optionRoot != null && optionRoot.TemplateId != Guid.Empty)
                    .GroupBy(optionRoot => optionRoot.TemplateId)
                    .Select(group => group.First())
                    .ToList();
                data.SelectedTemplateIds = (data.SelectedTemplateIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mutates the passed object in place, normalizing and deduplicating it exactly as
        /// ParseDecisionPointData does, before writing. Null input gives null.
        /// </summary>
        private static string? SerializeDecisionPointData(DecisionPointData? data)
        {
            if (data == null)
            {
                return null;
            }

            data.DecisionMode = NormalizeDecisionMode(data.DecisionMode);

            data.OptionRoots = (data.OptionRoots ?? new List<DecisionPointOptionRoot>())
                .Where(optionRoot => optionRoot != null && optionRoot.TemplateId != Guid.Empty)
                .GroupBy(optionRoot => optionRoot.TemplateId)
                .Select(group => group.First())
                .ToList();
            data.SelectedTemplateIds = (data.SelectedTemplateIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            // Template ids and selected ids are written through JToken conversion from Guid
            // values. ReadGuid parses them back from the token's text.
            var json = new JObject
            {
                [DecisionProjectTemplateIdJsonName] = data.ProjectTemplateId,
                [DecisionDecisionModeJsonName] = data.DecisionMode,
                [DecisionOptionRootsJsonName] = new JArray((data.OptionRoots ?? new List<DecisionPointOptionRoot>()).Select(optionRoot =>
                {
                    var optionJson = new JObject
                    {
                        [DecisionTemplateIdJsonName] = optionRoot.TemplateId,
                        [DecisionTitleJsonName] = optionRoot.Title
                    };
                    if (!string.IsNullOrWhiteSpace(optionRoot.Description))
                    {
                        optionJson[DecisionDescriptionJsonName] = optionRoot.Description;
                    }
                    return optionJson;
                })),
                [DecisionSelectedTemplateIdsJsonName] = new JArray(data.SelectedTemplateIds ?? new List<Guid>())
            };

            // The key is omitted when undecided. On read, DecidedAt is then null, which
            // BuildResolvedDecisionSelectionsByTemplateId treats as no decision.
            if (data.DecidedAt.HasValue)
            {
                json[DecisionDecidedAtJsonName] = data.DecidedAt.Value;
            }

            if (!string.IsNullOrWhiteSpace(data.DecidedBy))
            {
                json[DecisionDecidedByJsonName] = data.DecidedBy;
            }

            // Formatting.None produces compact single-line JSON.
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// A token that is not an array yields an empty list, and array elements that are not
        /// objects are skipped. Unparseable ids become Guid.Empty and are filtered out by
        /// ParseDecisionPointData.
        /// </summary>
        private static List<DecisionPointOptionRoot> ReadDecisionPointOptionRoots(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<DecisionPointOptionRoot>();
            }

            return array
                .OfType<JObject>()
                .Select(optionRoot => new DecisionPointOptionRoot
                {
                    TemplateId = ReadGuid(optionRoot[DecisionTemplateIdJsonName]),
                    Title = optionRoot.Value<string>(DecisionTitleJsonName),
                    Description = optionRoot.Value<string>(DecisionDescriptionJsonName)
                })
                .ToList();
        }

        /// <summary>
        /// A token that is not an array gives an empty list. Entries that do not parse as a Guid,
        /// or parse to Guid.Empty, are dropped.
        /// </summary>
        private static List<Guid> ReadGuidList(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<Guid>();
            }

            return array
                .Select(ReadGuid)
                .Where(id => id != Guid.Empty)
                .ToList();
        }

        /// <summary>
        /// A null token or text that Guid.TryParse rejects yields Guid.Empty, never an exception.
        /// </summary>
        private static Guid ReadGuid(JToken? token)
        {
            if (token == null)
            {
                return Guid.Empty;
            }

            return Guid.TryParse(token.ToString(), out var id) ? id : Guid.Empty;
        }

        /// <summary>
        /// Options come from the graph entry for this definition's id, in the graph's order. A null
        /// definition, a null graph, or an id the graph has no entry for gives no options. The
        /// null-forgiving graph accesses below run only when options is non-empty, which requires a
        /// non-null graph. Option ids missing from DefinitionsById are skipped, and a null
        /// projectTemplateId is stored as Guid.Empty.
        /// </summary>
        private static DecisionPointData BuildDecisionPointData(TaskTemplateDefinition definition, Guid? projectTemplateId, DecisionPointBranchGraph<TaskTemplateDefinition> decisionGraph)
        {
            var options = definition != null && decisionGraph?.OptionRootsByDecisionPointId.TryGetValue(definition.Id, out var graphOptions) == true
                ? graphOptions
                : new List<Guid>();

            return new DecisionPointData
            {
                ProjectTemplateId = projectTemplateId ?? Guid.Empty,
                DecisionMode = NormalizeDecisionMode(definition?.DecisionMode),
                OptionRoots = options
                    .Where(id => decisionGraph!.DefinitionsById.ContainsKey(id))
                    .Select(id =>
                    {
                        var optionDefinition = decisionGraph!.DefinitionsById[id];
                        return new DecisionPointOptionRoot
                        {
                            TemplateId = optionDefinition.Id,
                            Title = optionDefinition.Title,
                            Description = optionDefinition.Description
                        };
                    })
                    .ToList()
            };
        }
    }
}
