/*
 * Implements the agent function that creates a subproject under a given parent project.
 * GetParametersAsync publishes the JSON schema the model fills in. ExecuteAsync acts only on the
 * complete argument string. It validates scalar fields, checks that every dependency is a visible,
 * editable sibling, and turns initial properties into upsert inputs, creating item collections for
 * inline definitions. It then creates the project, records BlockedBy dependencies and starts the
 * orchestrator on it. Collections made during the call are tracked in a list, so later validation
 * errors or exceptions delete them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Uses three services: the task service for project reads and writes, the collection store for
    /// inline item collections, and the orchestrator that is started on the new subproject.
    /// </summary>
    public class CreateSubprojectFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        private readonly ItemCollectionStore _collectionStore;
        private readonly TaskOrchestratorService _taskOrchestrator;

        /// <summary>
        /// Every dependency is required, so a null argument throws ArgumentNullException at
        /// construction rather than failing later during a call.
        /// </summary>
        public CreateSubprojectFunction(ITraceLog traceLog, ITaskService taskService, ItemCollectionStore collectionStore, TaskOrchestratorService taskOrchestrator) : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
            _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
        }

        public override string FunctionName => "create-subproject";

        public override string Description => "Creates a subproject under an existing parent project in the task board.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Declared false, and ExecuteAsync also returns null for incomplete calls, so a project is
        /// only created once the full argument JSON is present.
        /// </summary>
        public override bool AllowStreamingExecution => false;

        /// <summary>
        /// The schema keys here must match the JsonProperty names on the Args classes below, or the
        /// parsed fields stay null. Only parentProjectId and title are required. The nested
        /// initialProperties schema describes the two supported value types.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["parentProjectId"] = new GptFunctionParameter { type = "string", description = "Parent project ID (GUID)" },
                    ["title"] = new GptFunctionParameter { type = "string", description = "Subproject title" },
                    ["description"] = new GptFunctionParameter { type = "string", description = "Subproject description (optional)" },
                    ["taskPrefix"] = new GptFunctionParameter { type = "string", description = "Task key prefix for the subproject (optional)" },
                    ["costLimit"] = new GptFunctionParameter { type = "number", description = "Optional cost limit, must be greater than 0 when provided" },
                    ["maxConcurrentAgents"] = new GptFunctionParameter { type = "integer", description = "Optional max concurrently running agents, must be greater than 0 when provided" },
                    ["projectTemplateId"] = new GptFunctionParameter { type = "string", description = "Optional project template ID (GUID)" },
                    ["dependencyProjectIds"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional array of sibling subproject IDs (GUIDs) that this new subproject should be blocked by.",
                        items = new ArrayItems { type = "string" }
                    },
                    ["initialProperties"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional initial project properties to create with the subproject. Each property requires propertyKey and valueType. valueType='string' requires stringValue. valueType='itemCollectionRef' accepts either itemCollectionId or itemCollection.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["propertyKey"] = new GptFunctionParameter { type = "string", description = "Project property key" },
                                ["valueType"] = new GptFunctionParameter { type = "string", description = "Value type: string or itemCollectionRef" },
                                ["stringValue"] = new GptFunctionParameter { type = "string", description = "String value when valueType is string" },
                                ["itemCollectionId"] = new GptFunctionParameter { type = "string", description = "Item collection GUID when valueType is itemCollectionRef" },
                                ["itemCollection"] = new GptFunctionParameter
                                {
                                    type = "object",
                                    description = "Inline item collection definition when valueType is itemCollectionRef.",
                                    properties = new Dictionary<string, GptFunctionParameter>
                                    {
                                        ["name"] = new GptFunctionParameter { type = "string", description = "Optional collection name" },
                                        ["items"] = new GptFunctionParameter
                                        {
                                            type = "array",
                                            description = "Collection items to include",
                                            items = new ArrayItems
                                            {
                                                type = "object",
                                                properties = new Dictionary<string, GptFunctionParameter>
                                                {
                                                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Sitecore item GUID" },
                                                    ["language"] = new GptFunctionParameter { type = "string", description = "Optional language code (default: en)" },
                                                    ["includeSubitems"] = new GptFunctionParameter { type = "boolean", description = "Optional include descendants flag (default: false)" }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                required = new List<string> { "parentProjectId", "title" }
            });
        }

        /// <summary>
        /// Checks run in stages: cheap field checks first, then service lookups for dependencies,
        /// then property handling that may create collections. Only errors after that point need
        /// CleanupAndReturnError. Returns null for partial calls, an error result for bad input, or
        /// JSON with the new project's ids and permission.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Partial streamed arguments are ignored, and nothing is validated or created until
            // isComplete is true.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);
            // Guid.TryParse returns false for null or whitespace, so a missing parentProjectId
            // fails here.
            if (!Guid.TryParse(parsed.ParentProjectId, out var parentProjectId)) return ErrorResult("parentProjectId must be a GUID", isComplete);
            if (parentProjectId == Guid.Empty) return ErrorResult("parentProjectId must not be empty", isComplete);
            if (string.IsNullOrWhiteSpace(parsed.Title)) return ErrorResult("title is required", isComplete);
            // Both limits are optional. When present, zero or negative values are rejected:
            // costLimit 0 fails, while an omitted costLimit stays null and is passed on as null.
            if (parsed.CostLimit.HasValue && parsed.CostLimit.Value <= 0m) return ErrorResult("costLimit must be greater than 0", isComplete);
            if (parsed.MaxConcurrentAgents.HasValue && parsed.MaxConcurrentAgents.Value <= 0) return ErrorResult("maxConcurrentAgents must be greater than 0", isComplete);

            // Username, display name and roles are resolved once and passed to every task-service
            // call, so lookups and writes run as the caller.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var userDisplayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
            // The list keeps first-seen order and the set drops repeats, so [A, B, A] yields [A,
            // B]. Blank, malformed or empty GUIDs end the call with an error.
            var dependencyProjectIds = new List<Guid>();
            var seenDependencyProjectIds = new HashSet<Guid>();
            foreach (var dependencyProjectIdValue in parsed.DependencyProjectIds ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(dependencyProjectIdValue))
                {
                    return ErrorResult("dependencyProjectIds must contain GUID values", isComplete);
                }

                if (!Guid.TryParse(dependencyProjectIdValue, out var dependencyProjectId))
                {
                    return ErrorResult($"dependencyProjectIds contains an invalid GUID: {dependencyProjectIdValue}", isComplete);
                }

                if (dependencyProjectId == Guid.Empty)
                {
                    return ErrorResult("dependencyProjectIds must not contain empty GUIDs", isComplete);
                }

                if (seenDependencyProjectIds.Add(dependencyProjectId))
                {
                    dependencyProjectIds.Add(dependencyProjectId);
                }
            }

            // Each dependency is checked before anything is created, so these errors return
            // directly without cleanup.
            if (dependencyProjectIds.Count > 0)
            {
                foreach (var dependencyProjectId in dependencyProjectIds)
                {
                    // A null result or a null Project is treated as not found, which also covers
                    // projects the caller cannot see.
                    var dependencyProject = await _taskService.GetProjectAsync(dependencyProjectId, username, roleNames);
                    if (dependencyProject?.Project == null)
                    {
                        return ErrorResult($"Dependency project not found or not visible: {dependencyProjectId}", isComplete);
                    }

                    // Permission is compared case-insensitively. Only Editor or Owner passes; any
                    // other value, including null, returns an error.
                    if (!string.Equals(dependencyProject.Permission, "Editor", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(dependencyProject.Permission, "Owner", StringComparison.OrdinalIgnoreCase))
                    {
                        return ErrorResult($"Editor access is required for dependency project: {dependencyProjectId}", isComplete);
                    }

                    // A dependency must share the new subproject's parent. A project with no
                    // ParentProjectId, or with a different parent, is rejected.
                    if (!dependencyProject.Project.ParentProjectId.HasValue
                        || dependencyProject.Project.ParentProjectId.Value != parentProjectId)
                    {
                        return ErrorResult($"Dependency project must be a sibling subproject under parentProjectId: {dependencyProjectId}", isComplete);
                    }
                }
            }

            // initialProperties collects the upsert inputs for CreateProjectAsync.
            // createdCollectionIds records each collection made in this call, for
            // CleanupAndReturnError and the catch block to delete on failure.
            var initialProperties = new List<ProjectPropertyUpsertInput>();
            var createdCollectionIds = new List<Guid>();
            foreach (var property in parsed.InitialProperties ?? new List<PropertyArgs>())
            {
                // From here on, errors go through CleanupAndReturnError, since earlier properties
                // may already have created collections. A null entry is rejected as well.
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey)) return await CleanupAndReturnError("Each initialProperties entry must include propertyKey");
                if (string.IsNullOrWhiteSpace(property.ValueType)) return await CleanupAndReturnError($"Property '{property.PropertyKey}' must include valueType");

                // valueType is matched case-insensitively but stored in canonical form, so
                // 'STRING' is saved as 'string'.
                if (string.Equals(property.ValueType, "string", StringComparison.OrdinalIgnoreCase))
                {
                    // Only null is rejected; an empty string is accepted as a value.
                    if (property.StringValue == null) return await CleanupAndReturnError($"Property '{property.PropertyKey}' requires stringValue");
                    initialProperties.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "string",
                        StringValue = property.StringValue,
                        ItemCollectionId = null
                    });
                    continue;
                }

                if (string.Equals(property.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                {
                    // A parsable, non-empty itemCollectionId takes precedence, and any inline
                    // itemCollection is then ignored. An invalid or empty id falls through to the
                    // inline definition instead of failing.
                    if (Guid.TryParse(property.ItemCollectionId, out var existingItemCollectionId) && existingItemCollectionId != Guid.Empty)
                    {
                        initialProperties.Add(new ProjectPropertyUpsertInput
                        {
                            PropertyKey = property.PropertyKey,
                            ValueType = "itemCollectionRef",
                            StringValue = null,
                            ItemCollectionId = existingItemCollectionId
                        });
                        continue;
                    }

                    if (property.ItemCollection == null)
                    {
                        return await CleanupAndReturnError($"Property '{property.PropertyKey}' requires either a valid itemCollectionId or itemCollection JSON");
                    }

                    // All items are validated and converted before the collection is created, so a
                    // bad item in this property leaves no collection of its own behind.
                    var collectionItems = new List<CollectionItem>();
                    foreach (var collectionItem in property.ItemCollection.Items ?? Enumerable.Empty<ItemCollectionItemArgs>())
                    {
                        if (collectionItem == null || string.IsNullOrWhiteSpace(collectionItem.ItemId))
                        {
                            return await CleanupAndReturnError($"Property '{property.PropertyKey}' has an itemCollection item with missing itemId");
                        }

                        if (!Guid.TryParse(collectionItem.ItemId, out var itemId) || itemId == Guid.Empty)
                        {
                            return await CleanupAndReturnError($"Property '{property.PropertyKey}' has invalid itemCollection itemId '{collectionItem.ItemId}'");
                        }

                        // A missing or blank language defaults to 'en', and other values are
                        // trimmed. IncludeSubitems defaults to false when omitted.
                        collectionItems.Add(new CollectionItem
                        {
                            ItemId = itemId,
                            Language = string.IsNullOrWhiteSpace(collectionItem.Language) ? "en" : collectionItem.Language.Trim(),
                            IncludeSubitems = collectionItem.IncludeSubitems ?? false
                        });
                    }

                    // A blank name is passed as null. The collection is created even when the item
                    // list is empty.
                    var collectionId = await _collectionStore.CreateCollectionAsync(
                        string.IsNullOrWhiteSpace(property.ItemCollection.Name) ? null : property.ItemCollection.Name.Trim(),
                        username
                    );
                    // The id is recorded right after creation and before items are added, so any
                    // later failure in this call can delete it.
                    createdCollectionIds.Add(collectionId);

                    if (collectionItems.Count > 0)
                    {
                        await _collectionStore.AddItemsAsync(collectionId, collectionItems);
                    }

                    initialProperties.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "itemCollectionRef",
                        StringValue = null,
                        ItemCollectionId = collectionId
                    });
                    continue;
                }

                // Any valueType other than string or itemCollectionRef ends the call and deletes
                // collections made for earlier properties.
                return await CleanupAndReturnError($"Property '{property.PropertyKey}' has unsupported valueType '{property.ValueType}'");
            }

            // projectTemplateId is optional and blank means none. A malformed or empty GUID is an
            // error that also triggers cleanup.
            Guid? projectTemplateId = null;
            if (!string.IsNullOrWhiteSpace(parsed.ProjectTemplateId))
            {
                if (!Guid.TryParse(parsed.ProjectTemplateId, out var parsedProjectTemplateId))
                {
                    return await CleanupAndReturnError($"projectTemplateId must be a GUID: {parsed.ProjectTemplateId}");
                }

                if (parsedProjectTemplateId == Guid.Empty)
                {
                    return await CleanupAndReturnError("projectTemplateId must not be empty");
                }

                projectTemplateId = parsedProjectTemplateId;
            }

            // Local function, callable above its declaration, that captures createdCollectionIds
            // and isComplete. Each delete is tried separately and its failure is swallowed, so one
            // failed delete neither stops the rest nor replaces the validation message.
            async Task<ToolCallResult> CleanupAndReturnError(string message)
            {
                foreach (var createdCollectionId in createdCollectionIds)
                {
                    try
                    {
                        await _collectionStore.DeleteCollectionAsync(createdCollectionId);
                    }
                    catch
                    {
                    }
                }

                return ErrorResult(message, isComplete);
            }

            try
            {
                // The title and optional text fields are trimmed, and blank optional text becomes
                // null. Limits, template and properties are passed as validated above.
                var created = await _taskService.CreateProjectAsync(new CreateProjectRequest
                {
                    ParentProjectId = parentProjectId,
                    Title = parsed.Title.Trim(),
                    Description = string.IsNullOrWhiteSpace(parsed.Description) ? null : parsed.Description.Trim(),
                    TaskPrefix = string.IsNullOrWhiteSpace(parsed.TaskPrefix) ? null : parsed.TaskPrefix.Trim(),
                    CostLimit = parsed.CostLimit,
                    MaxConcurrentAgents = parsed.MaxConcurrentAgents,
                    ProjectTemplateId = projectTemplateId,
                    InitialProperties = initialProperties
                }, username, userDisplayName, roleNames);

                // Dependencies are added one at a time after creation, each recording that the new
                // subproject is BlockedBy that sibling.
                foreach (var dependencyProjectId in dependencyProjectIds)
                {
                    await _taskService.AddProjectDependencyAsync(new AddProjectDependencyRequest
                    {
                        ProjectId = created.Project.ProjectId,
                        DependsOnProjectId = dependencyProjectId,
                        DependencyType = "BlockedBy"
                    }, username, roleNames);
                }

                // Starts the orchestrator on the new project, with the caller's username as both
                // user arguments. Any failure is swallowed, so the subproject is still reported as
                // created.
                if (created?.Project != null)
                {
                    try
                    {
                        await _taskOrchestrator.RunAsync(created.Project.ProjectId, username, username);
                    }
                    catch
                    {
                    }
                }

                // The response echoes the deduplicated dependency list, not the raw input.
                var response = new CreateSubprojectResult
                {
                    ProjectId = created.Project.ProjectId,
                    ParentProjectId = created.Project.ParentProjectId,
                    Title = created.Project.Title,
                    DependencyProjectIds = dependencyProjectIds,
                    Permission = created.Permission
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = $"Created subproject '{created.Project.Title}' ({created.Project.ProjectId}) under {parentProjectId}"
                };
            }
            catch (Exception ex)
            {
                // Any exception from creation, dependency recording or result building deletes the
                // collections made in this call, ignoring delete failures. The exception message
                // is returned as the error.
                foreach (var createdCollectionId in createdCollectionIds)
                {
                    try
                    {
                        await _collectionStore.DeleteCollectionAsync(createdCollectionId);
                    }
                    catch
                    {
                    }
                }

                return new ToolCallResult { Error = $"Error creating subproject: {ex.Message}" };
            }
        }

        /// <summary>
        /// Serialized into ToolCallResult.Json, with the camelCase names given by JsonProperty.
        /// </summary>
        [PreserveNames]
        private sealed class CreateSubprojectResult
        {
            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("parentProjectId")]
            public Guid? ParentProjectId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("dependencyProjectIds")]
            public List<Guid> DependencyProjectIds { get; set; }

            /// <summary>
            /// Typed as object and copied unchanged from the create result.
            /// </summary>
            [JsonProperty("permission")]
            public object Permission { get; set; }
        }

        /// <summary>
        /// Target of ParseFunctionArgs. The numeric fields are nullable, so an omitted costLimit or
        /// maxConcurrentAgents stays null rather than becoming 0.
        /// </summary>
        private class Args
        {
            [JsonProperty("initialProperties")]
            public List<PropertyArgs> InitialProperties { get; set; }

            [JsonProperty("parentProjectId")]
            public string ParentProjectId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("taskPrefix")]
            public string TaskPrefix { get; set; }

            [JsonProperty("costLimit")]
            public decimal? CostLimit { get; set; }

            [JsonProperty("maxConcurrentAgents")]
            public int? MaxConcurrentAgents { get; set; }

            [JsonProperty("projectTemplateId")]
            public string ProjectTemplateId { get; set; }

            [JsonProperty("dependencyProjectIds")]
            public List<string> DependencyProjectIds { get; set; }
        }

        /// <summary>
        /// One initialProperties entry. Which of its fields are read depends on ValueType.
        /// </summary>
        private class PropertyArgs
        {
            [JsonProperty("propertyKey")]
            public string PropertyKey { get; set; }

            [JsonProperty("valueType")]
            public string ValueType { get; set; }

            [JsonProperty("stringValue")]
            public string StringValue { get; set; }

            [JsonProperty("itemCollectionId")]
            public string ItemCollectionId { get; set; }

            [JsonProperty("itemCollection")]
            public ItemCollectionArgs ItemCollection { get; set; }
        }

        private class ItemCollectionArgs
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("items")]
            public List<ItemCollectionItemArgs> Items { get; set; }
        }

        /// <summary>
        /// IncludeSubitems is nullable so that an omitted flag can default to false.
        /// </summary>
        private class ItemCollectionItemArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }
        }
    }
}
