/*
 * Exposes an agent tool that checks a JSON list of project properties, turns each one into an
 * upsert input, and writes them all to the task service in one request. String properties pass
 * straight through. An itemCollectionRef property either adds items to the collection its existing
 * property already points at, or creates a new collection in the collection store and fills it.
 * Every collection created during the call is recorded, so that a later validation failure or an
 * exception from the final upsert deletes it again on a best-effort basis. Items added to an
 * already existing collection are not recorded and stay in place.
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
    /// Uses two stores: the task service holds property records and takes the final upsert with a
    /// username and role names, while the collection store holds item collections that properties
    /// refer to by id.
    /// </summary>
    public class UpsertProjectPropertiesFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        private readonly ItemCollectionStore _collectionStore;

        public UpsertProjectPropertiesFunction(
            ITraceLog traceLog,
            ITaskService taskService,
            ItemCollectionStore collectionStore)
            : base(traceLog)
        {
            // Both dependencies are checked here, so ExecuteAsync can use them without null
            // checks.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
        }

        /// <summary>
        /// This is the name the model uses to call the tool; the JSON arguments it sends must match
        /// the schema built in GetParametersAsync.
        /// </summary>
        public override string FunctionName => "upsert-project-properties";

        public override string Description =>
            "Creates or updates one or more project properties. " +
            "Supported value types: string and itemCollectionRef (inline itemCollection JSON).";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The schema marks only projectId and properties as required at the top level. The
        /// per-property rules, such as stringValue for 'string' and itemCollection for
        /// 'itemCollectionRef', appear only in the descriptions and are enforced in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Project ID (GUID)"
                    },
                    ["properties"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Properties to upsert. Each property requires propertyKey and valueType. valueType='string' requires stringValue. valueType='itemCollectionRef' requires itemCollection (JSON object with name and items).",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["propertyKey"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Property key. Use human readable keys with whitespace"
                                },
                                ["valueType"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Value type: string or itemCollectionRef"
                                },
                                ["stringValue"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "String value when valueType is string"
                                },
                                ["itemCollection"] = new GptFunctionParameter
                                {
                                    type = "object",
                                    description = "Item collection definition when valueType is itemCollectionRef. Use mode 'append' to add items to an existing collection without replacing; default 'replace' creates or replaces the collection.",
                                    properties = new Dictionary<string, GptFunctionParameter>
                                    {
                                        ["mode"] = new GptFunctionParameter
                                        {
                                            type = "string",
                                            description = "append: add items to existing collection (keeps existing, skips duplicates). replace: create or replace collection (default)."
                                        },
                                        ["name"] = new GptFunctionParameter
                                        {
                                            type = "string",
                                            description = "Optional collection name (used when creating; append ignores)"
                                        },
                                        ["items"] = new GptFunctionParameter
                                        {
                                            type = "array",
                                            description = "Collection items to include",
                                            items = new ArrayItems
                                            {
                                                type = "object",
                                                properties = new Dictionary<string, GptFunctionParameter>
                                                {
                                                    ["itemId"] = new GptFunctionParameter
                                                    {
                                                        type = "string",
                                                        description = "Sitecore item GUID"
                                                    },
                                                    ["language"] = new GptFunctionParameter
                                                    {
                                                        type = "string",
                                                        description = "Optional language code (default: en)"
                                                    },
                                                    ["includeSubitems"] = new GptFunctionParameter
                                                    {
                                                        type = "boolean",
                                                        description = "Optional include descendants flag (default: false)"
                                                    }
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

            // The schema is fixed and built synchronously, so it is wrapped in a completed task.
            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User user = null)
        {
            // Until the arguments are complete nothing is parsed or written, and null is returned
            // instead of a result.
            if (!isComplete)
                return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            // A projectId that is not a GUID, such as "abc", is rejected before any store is
            // touched.
            if (!Guid.TryParse(parsed.ProjectId, out var projectId))
                return ErrorResult("projectId must be a GUID", isComplete);

            // An empty or missing list is rejected at this point, so at least one property always
            // reaches the loop.
            if (parsed.Properties == null || parsed.Properties.Count == 0)
                return ErrorResult("properties must contain at least one entry", isComplete);

            // toUpsert collects one input per accepted property, in request order.
            // createdCollectionIds lists every collection this call has created so far.
            var toUpsert = new List<ProjectPropertyUpsertInput>();
            var createdCollectionIds = new List<Guid>();

            // Every failure inside the loop goes through this helper, because earlier properties
            // may already have created collections. For example, if property 1 creates a
            // collection and property 2 has no valueType, property 1's collection is deleted
            // before the error is returned.
            async Task<ToolCallResult> FailAsync(string message)
            {
                foreach (var createdCollectionId in createdCollectionIds)
                {
                    // Each delete has its own try, so one failed delete does not stop the rest,
                    // and the original error message is still returned.
                    try
                    {
                        await _collectionStore.DeleteCollectionAsync(createdCollectionId);
                    }
                    catch
                    {
                        // best-effort cleanup only
                    }
                }

                return ErrorResult(message, isComplete);
            }

            foreach (var property in parsed.Properties)
            {
                // A null entry or a blank key fails the whole call, not just that entry.
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey))
                    return await FailAsync("Each property must include propertyKey");

                if (string.IsNullOrWhiteSpace(property.ValueType))
                    return await FailAsync($"Property '{property.PropertyKey}' must include valueType");

                // The match ignores case, so "String" is accepted, but the stored ValueType is
                // always the lowercase "string".
                if (string.Equals(property.ValueType, "string", StringComparison.OrdinalIgnoreCase))
                {
                    // Only null is rejected, so an empty stringValue is a valid value.
                    if (property.StringValue == null)
                        return await FailAsync($"Property '{property.PropertyKey}' requires stringValue");

                    toUpsert.Add(new ProjectPropertyUpsertInput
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
                        return await FailAsync($"Property '{property.PropertyKey}' requires itemCollection JSON");

                    // All items for this property are checked and converted before any store call
                    // for it. A bad itemId therefore fails before this property creates a
                    // collection.
                    var collectionItems = new List<CollectionItem>();
                    // Missing items are treated as an empty list, which still creates an empty
                    // collection or re-links an existing one.
                    foreach (var item in property.ItemCollection.Items ?? Enumerable.Empty<ItemCollectionItemArgs>())
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.ItemId))
                            return await FailAsync($"Property '{property.PropertyKey}' has an itemCollection item with missing itemId");

                        // Guid.Empty is rejected as well as text that does not parse, so
                        // "00000000-0000-0000-0000-000000000000" fails.
                        if (!Guid.TryParse(item.ItemId, out var id) || id == Guid.Empty)
                            return await FailAsync($"Property '{property.PropertyKey}' has invalid itemCollection itemId '{item.ItemId}'");

                        // A blank language becomes "en" and any other value is trimmed. A missing
                        // includeSubitems becomes false.
                        collectionItems.Add(new CollectionItem
                        {
                            ItemId = id,
                            Language = string.IsNullOrWhiteSpace(item.Language) ? "en" : item.Language.Trim(),
                            IncludeSubitems = item.IncludeSubitems ?? false
                        });
                    }

                    // The mode is trimmed and compared ignoring case, so "Append " appends. Any
                    // other value, including a missing one or "merge", follows the create path
                    // below.
                    var mode = (property.ItemCollection.Mode ?? "replace").Trim();
                    var append = string.Equals(mode, "append", StringComparison.OrdinalIgnoreCase);

                    if (append)
                    {
                        // The lookup uses the trimmed key, while the upsert inputs keep the key
                        // exactly as given.
                        var existing = await _taskService.GetProjectPropertyByKeyAsync(projectId, property.PropertyKey.Trim());
                        // Appending to a key that already holds another value type, such as a
                        // string, fails instead of overwriting it.
                        if (existing != null && !string.Equals(existing.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                            return await FailAsync($"Property '{property.PropertyKey}' exists as type '{existing.ValueType}'; cannot append to item collection");
                        // When the property already points at a non-empty collection id, that
                        // collection is reused. Its id is not added to createdCollectionIds, so
                        // later failures never delete it.
                        if (existing != null && existing.ItemCollectionId.HasValue && existing.ItemCollectionId.Value != Guid.Empty)
                        {
                            // With no items, AddItemsAsync is skipped, but the property is still
                            // upserted with the same collection id.
                            if (collectionItems.Count > 0)
                            {
                                await _collectionStore.AddItemsAsync(existing.ItemCollectionId.Value, collectionItems);
                            }
                            toUpsert.Add(new ProjectPropertyUpsertInput
                            {
                                PropertyKey = property.PropertyKey,
                                ValueType = "itemCollectionRef",
                                StringValue = null,
                                ItemCollectionId = existing.ItemCollectionId
                            });
                            continue;
                        }
                        // If there is no existing property, or it has no usable collection id,
                        // append falls through to creating a new collection just like replace.
                        existing = null;
                    }

                    // The creator recorded on the new collection comes from the calling user or
                    // the call context.
                    var createdByUsername = TaskFunctionUserContextHelper.ResolveUsername(user, context);
                    // A blank name is passed as null, and any other name is trimmed.
                    var collectionId = await _collectionStore.CreateCollectionAsync(
                        string.IsNullOrWhiteSpace(property.ItemCollection.Name) ? null : property.ItemCollection.Name.Trim(),
                        createdByUsername);
                    // The id is recorded right after creation, so a later FailAsync call or an
                    // exception from the final upsert deletes it.
                    createdCollectionIds.Add(collectionId);

                    // The collection is filled before its id is added to the upsert list, so the
                    // property refers to a collection that already holds its items.
                    if (collectionItems.Count > 0)
                        await _collectionStore.AddItemsAsync(collectionId, collectionItems);

                    toUpsert.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "itemCollectionRef",
                        StringValue = null,
                        ItemCollectionId = collectionId
                    });
                    continue;
                }

                // Any other valueType, such as "number", ends the call and deletes the collections
                // created so far.
                return await FailAsync(
                    $"Property '{property.PropertyKey}' has unsupported valueType '{property.ValueType}'");
            }

            // The username and its role names go with the upsert request, leaving any permission
            // check to the task service.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roles = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            // Only the final upsert is inside this try. Store calls made in the loop run outside
            // it.
            try
            {
                var upserted = await _taskService.UpsertProjectPropertiesAsync(new UpsertProjectPropertiesRequest
                {
                    ProjectId = projectId,
                    Properties = toUpsert
                }, username, roles);

                // "count" and "properties" come from the list the service returns: a null list
                // gives count 0 and a null properties value. Message instead counts toUpsert, so 1
                // gives "Upserted 1 project property." and 3 gives "Upserted 3 project
                // properties."
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        ["projectId"] = projectId,
                        ["count"] = upserted?.Count ?? 0,
                        ["properties"] = upserted?.Select(p => new Dictionary<string, object>
                        {
                            ["propertyId"] = p.PropertyId,
                            ["propertyKey"] = p.PropertyKey,
                            ["valueType"] = p.ValueType,
                            ["stringValue"] = p.StringValue,
                            ["itemCollectionId"] = p.ItemCollectionId
                        }).ToList()
                    }),
                    Message = $"Upserted {toUpsert.Count} project propert{(toUpsert.Count == 1 ? "y" : "ies")}."
                };
            }
            catch (Exception ex)
            {
                // This is the same cleanup as FailAsync, run when the task service throws, so
                // newly created collections are not left without a property.
                foreach (var createdCollectionId in createdCollectionIds)
                {
                    try
                    {
                        await _collectionStore.DeleteCollectionAsync(createdCollectionId);
                    }
                    catch
                    {
                        // best-effort cleanup only
                    }
                }

                // The exception message is put into the tool's error text.
                return new ToolCallResult
                {
                    Error = $"Error upserting project properties: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// These private types mirror the schema's JSON names through JsonProperty and are used
        /// only to deserialize the call's arguments.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("properties")]
            public List<PropertyArgs> Properties { get; set; }
        }

        /// <summary>
        /// All fields are plain strings or nested objects, so type and GUID checks happen in
        /// ExecuteAsync rather than during deserialization.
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
        /// Mode and Name are optional: a missing Mode means replace, and Name is used only when a
        /// new collection is created.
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

        private class ItemCollectionItemArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// This is nullable so that a missing flag can be told apart from an explicit false;
            /// both end up as false.
            /// </summary>
            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }
        }
    }
}
