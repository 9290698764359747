/*
 * Exposes an agent tool that creates or updates a project's properties, where each value is either
 * a plain string or a reference to an item collection. ExecuteAsync validates the arguments in
 * order and turns each entry into a ProjectPropertyUpsertInput. Collection-valued entries either
 * add to the collection the property already points at, or create a new collection through
 * ItemCollectionStore and fill it. All inputs are then sent to ITaskService in a single upsert
 * call. Collections created during the call are tracked, and they are deleted again if validation
 * or the upsert fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    public class UpsertProjectPropertiesFunction : BaseAgentFunction
    {
        /// <summary>
        /// Reads existing properties for append mode and performs the final batch upsert.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Creates, fills and deletes the item collections that collection-valued properties point
        /// at.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;

        public UpsertProjectPropertiesFunction(
            ITraceLog traceLog,
            ITaskService taskService,
            ItemCollectionStore collectionStore) : base(traceLog)
        {
            // Both dependencies are required, so a missing registration fails at construction
            // rather than on the first tool call.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
        }

        public override string FunctionName => "upsert-project-properties";

        public override string Description =>
            "Creates or updates one or more project properties. Supported value types: string and itemCollectionRef (inline itemCollection JSON).";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Builds the JSON schema the model fills in: each property entry carries either
        /// stringValue or a nested itemCollection with mode, name and items. The schema is fixed
        /// and does not depend on context, so it is wrapped with Task.FromResult instead of being
        /// awaited.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID)" },
                    ["properties"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Properties to upsert. Each property requires propertyKey and valueType. valueType='string' requires stringValue. valueType='itemCollectionRef' requires itemCollection (JSON object with name and items).",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["propertyKey"] = new GptFunctionParameter { type = "string", description = "Property key. Use human readable keys with whitespace" },
                                ["valueType"] = new GptFunctionParameter { type = "string", description = "Value type: string or itemCollectionRef" },
                                ["stringValue"] = new GptFunctionParameter { type = "string", description = "String value when valueType is string" },
                                ["itemCollection"] = new GptFunctionParameter
                                {
                                    type = "object",
                                    description = "Item collection definition when valueType is itemCollectionRef. Use mode 'append' to add items to an existing collection without replacing; default 'replace' creates or replaces the collection.",
                                    properties = new Dictionary<string, GptFunctionParameter>
                                    {
                                        ["mode"] = new GptFunctionParameter { type = "string", description = "append: add items to existing collection (keeps existing, skips duplicates). replace: create or replace collection (default)." },
                                        ["name"] = new GptFunctionParameter { type = "string", description = "Optional collection name (used when creating; append ignores)" },
                                        ["items"] = new GptFunctionParameter
                                        {
                                            type = "array",
                                            description = "Collection items to include",
                                            items = new ArrayItems
                                            {
                                                type = "object",
                                                properties = new Dictionary<string, GptFunctionParameter>
                                                {
                                                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Content item GUID" },
                                                    ["store"] = new GptFunctionParameter { type = "string", description = "Required. Exact content store id of the item, as its rows name it under 'store'" },
                                                    ["language"] = new GptFunctionParameter { type = "string", description = "Required exact locale, or '*' for all locales" },
                                                    ["version"] = new GptFunctionParameter { type = "integer", description = "Exact nonnegative version, including Current 0; omitted or null means all versions" },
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
                required = new List<string> { "projectId", "properties" }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Returns null while the call's arguments are still incomplete, and acts only once they
        /// are final. Entries are processed in order and the first invalid one stops the whole
        /// call, so nothing is upserted unless every entry is valid.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            // A null result is treated as unparseable arguments and stops the call before any
            // collection is created.
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
            {
                return ErrorResult("Invalid arguments", isComplete);
            }

            if (!Guid.TryParse(parsed.ProjectId, out var projectId))
            {
                return ErrorResult("projectId must be a GUID", isComplete);
            }

            // A missing list and an empty list are both rejected, so the service is never called
            // with zero properties.
            if (parsed.Properties == null || parsed.Properties.Count == 0)
            {
                return ErrorResult("properties must contain at least one entry", isComplete);
            }

            // Normalised inputs are gathered here and sent only after the loop, so an error in a
            // later entry means no property is written.
            var upsertInputs = new List<ProjectPropertyUpsertInput>();
            // Holds only collections created by this call. Existing collections reused in append
            // mode are never added, so cleanup cannot delete data the project already held.
            var createdCollectionIds = new List<Guid>();

            // Deletes every collection created so far, ignores delete failures so that the
            // original message is the one returned, and then builds the error result. Every
            // validation exit inside the loop goes through here.
            async Task<ToolCallResult> FailAsync(string message)
            {
                foreach (Guid createdCollectionId in createdCollectionIds)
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

            foreach (var property in parsed.Properties)
            {
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey))
                {
                    return await FailAsync("Each property must include propertyKey");
                }

                if (string.IsNullOrWhiteSpace(property.ValueType))
                {
                    return await FailAsync($"Property '{property.PropertyKey}' must include valueType");
                }

                // The match ignores case, but the stored value type is always the canonical
                // "string". For example, "STRING" is stored as "string".
                if (string.Equals(property.ValueType, "string", StringComparison.OrdinalIgnoreCase))
                {
                    // Only null is rejected, so an empty stringValue is a valid value. Entries
                    // with duplicate keys are not merged; each one becomes its own input.
                    if (property.StringValue == null)
                    {
                        return await FailAsync($"Property '{property.PropertyKey}' requires stringValue");
                    }

                    upsertInputs.Add(new ProjectPropertyUpsertInput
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
                    if (property.ItemCollection == null)
                    {
                        return await FailAsync($"Property '{property.PropertyKey}' requires itemCollection JSON");
                    }

                    // A missing items list is treated as empty, so a collection can be created
                    // with no items.
                    var items = new List<CollectionItem>();
                    foreach (var item in property.ItemCollection.Items ?? Enumerable.Empty<ItemCollectionItemArgs>())
                    {
                        // Arguments the item class does not declare end up in the
                        // JsonExtensionData dictionary. Only the first unknown key is reported,
                        // along with the list of accepted arguments.
                        if (item != null && (item.Unknown?.Count ?? 0) > 0)
                        {
                            return await FailAsync($"Property '{property.PropertyKey}' has an itemCollection item with unknown argument '{item.Unknown.Keys.First()}'. The arguments are: itemId, store, language, version, includeSubitems.");
                        }
                        if (item == null || string.IsNullOrWhiteSpace(item.ItemId))
                        {
                            return await FailAsync($"Property '{property.PropertyKey}' has an itemCollection item with missing itemId");
                        }

                        // The all-zero GUID parses successfully but is rejected as well, so only
                        // non-empty item IDs reach the store.
                        if (!Guid.TryParse(item.ItemId, out var parsedItemId) || parsedItemId == Guid.Empty)
                        {
                            return await FailAsync($"Property '{property.PropertyKey}' has invalid itemCollection itemId '{item.ItemId}'");
                        }

                        // A missing includeSubitems defaults to false. Store, language and version
                        // are passed through unchanged, and a null version is kept as null.
                        items.Add(new CollectionItem
                        {
                            ItemId = parsedItemId,
                            Store = item.Store,
                            Language = item.Language,
                            ItemVersion = item.Version,
                            IncludeSubitems = item.IncludeSubitems ?? false
                        });
                    }

                    try
                    {
                        // Only an ArgumentException is converted into a tool error that still
                        // triggers cleanup. Any other exception type is not caught here.
                        ItemCollectionStore.ValidateItems(items);
                    }
                    catch (ArgumentException ex)
                    {
                        return await FailAsync(ex.Message);
                    }

                    // The mode is trimmed and compared without regard to case, so " Append "
                    // selects append. Null, empty or any other value falls through to the
                    // create-or-replace path below.
                    bool appendMode = string.Equals(property.ItemCollection.Mode?.Trim(), "append", StringComparison.OrdinalIgnoreCase);

                    if (appendMode)
                    {
                        // The lookup uses the trimmed key, while the upsert input below keeps the
                        // key exactly as it was given.
                        var existing = await _taskService.GetProjectPropertyByKeyAsync(projectId, property.PropertyKey.Trim());
                        // A missing property passes this check; only an existing property of
                        // another type blocks append.
                        if (existing != null && !string.Equals(existing.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                        {
                            return await FailAsync($"Property '{property.PropertyKey}' exists as type '{existing.ValueType}'; cannot append to item collection");
                        }

                        // If the property is missing or holds no usable collection ID, append
                        // falls through and creates a new collection, just as replace would.
                        if (existing != null && existing.ItemCollectionId.HasValue && existing.ItemCollectionId.Value != Guid.Empty)
                        {
                            // An empty items list skips the store call but still re-upserts the
                            // property with its existing collection ID.
                            if (items.Count > 0)
                            {
                                await _collectionStore.AddItemsAsync(existing.ItemCollectionId.Value, items);
                            }

                            upsertInputs.Add(new ProjectPropertyUpsertInput
                            {
                                PropertyKey = property.PropertyKey,
                                ValueType = "itemCollectionRef",
                                StringValue = null,
                                ItemCollectionId = existing.ItemCollectionId
                            });
                            continue;
                        }
                    }

                    var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
                    // A blank name is sent as null, and any other name is trimmed. The collection
                    // is owned by the resolved username.
                    var createdCollectionId = await _collectionStore.CreateCollectionAsync(
                        string.IsNullOrWhiteSpace(property.ItemCollection.Name) ? null : property.ItemCollection.Name.Trim(),
                        username);
                    // The ID is recorded as soon as the collection exists, so a later FailAsync or
                    // a failed upsert deletes it.
                    createdCollectionIds.Add(createdCollectionId);

                    if (items.Count > 0)
                    {
                        await _collectionStore.AddItemsAsync(createdCollectionId, items);
                    }

                    upsertInputs.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "itemCollectionRef",
                        StringValue = null,
                        ItemCollectionId = createdCollectionId
                    });
                    continue;
                }

                // Reached only when valueType matches neither supported type, because both
                // matching branches end with continue.
                return await FailAsync($"Property '{property.PropertyKey}' has unsupported valueType '{property.ValueType}'");
            }

            var inputUsername = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            // Roles are derived from the resolved username and are passed to the service along
            // with it.
            var roles = TaskFunctionUserContextHelper.ResolveRoleNames(inputUsername);

            try
            {
                var upserted = await _taskService.UpsertProjectPropertiesAsync(new UpsertProjectPropertiesRequest
                {
                    ProjectId = projectId,
                    Properties = upsertInputs
                }, inputUsername, roles);

                // The count in the JSON comes from the service's returned list, and is 0 if that
                // list is null. The message instead counts the inputs that were sent. For example,
                // 1 input gives "Upserted 1 project property." and 3 inputs give "Upserted 3
                // project properties.".
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new
                    {
                        projectId,
                        count = upserted?.Count ?? 0,
                        properties = upserted?.Select(p => new
                        {
                            propertyId = p.PropertyId,
                            propertyKey = p.PropertyKey,
                            valueType = p.ValueType,
                            stringValue = p.StringValue,
                            itemCollectionId = p.ItemCollectionId
                        })
                    }),
                    Message = $"Upserted {upsertInputs.Count} project propert{(upsertInputs.Count == 1 ? "y" : "ies")}."
                };
            }
            catch (Exception ex)
            {
                // Only collections created by this call are deleted; items appended to existing
                // collections stay. This error is built directly rather than through ErrorResult.
                foreach (var createdCollectionId in createdCollectionIds)
                {
                    try
                    {
                        await _collectionStore.DeleteCollectionAsync(createdCollectionId);
                    }
                    catch
                    {
                        // best effort cleanup
                    }
                }

                return new ToolCallResult { Error = $"Error upserting project properties: {ex.Message}" };
            }
        }

        /// <summary>
        /// Deserialisation target for the tool's top-level arguments. ProjectId is kept as a string
        /// so that ExecuteAsync can report a bad GUID as its own error.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("properties")]
            public List<PropertyArgs> Properties { get; set; }
        }

        /// <summary>
        /// One requested property. Which of StringValue or ItemCollection is read depends on
        /// ValueType.
        /// </summary>
        private class PropertyArgs
        {
            [JsonProperty("propertyKey")]
            public string PropertyKey { get; set; }

            [JsonProperty("valueType")]
            public string ValueType { get; set; }

            [JsonProperty("stringValue")]
            public string StringValue { get; set; }

            [JsonProperty("itemCollection")]
            public ItemCollectionArgs ItemCollection { get; set; }
        }

        /// <summary>
        /// A null or unrecognised Mode selects create-or-replace. Name is used only when a new
        /// collection is created.
        /// </summary>
        private class ItemCollectionArgs
        {
            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("items")]
            public List<ItemCollectionItemArgs> Items { get; set; }
        }

        /// <summary>
        /// IDs stay strings so that ExecuteAsync can report a malformed ID together with its
        /// property key.
        /// </summary>
        private class ItemCollectionItemArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("store")]
            public string Store { get; set; }

            /// <summary>
            /// Nullable so that an omitted version and an explicit null both stay null, while 0
            /// remains a distinct value.
            /// </summary>
            [JsonProperty("version")]
            public int? Version { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }

            /// <summary>
            /// Collects any argument not declared above, so that ExecuteAsync can reject misspelled
            /// item arguments by name.
            /// </summary>
            [JsonExtensionData]
            public IDictionary<string, JToken> Unknown { get; set; }
        }
    }
}
