/*
 * Implements an agent tool that returns item details as a JSON array, resolving items from
 * descriptors and paths. Once a complete payload is parsed, the requested field identifiers are
 * normalized. Items are collected from descriptors, with a latest-version fallback, and from paths
 * in the master database. For limited preview users the list is narrowed through the access
 * service. Inside the shell site context, each item is written with its basic, locking and access
 * attributes and a field list. That list is chosen by wildcard or by name and ID matching, then
 * passed through the schema restriction guard before serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Sites;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GetItemsFunction : BaseAgentFunction
    {
        /// <summary>
        /// Writes the attribute and field sections of each item's JSON object.
        /// </summary>
        private readonly ItemSerializer _itemSerializer;
        /// <summary>
        /// Only consulted when the session user is a limited preview user.
        /// </summary>
        private readonly IAgentAccessService _agentAccessService;
        /// <summary>
        /// Gets the final say on which selected fields are serialized for each item.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;

        public GetItemsFunction(ITraceLog traceLog, ItemSerializer itemSerializer, IAgentAccessService agentAccessService, ISchemaRestrictionGuard schemaRestrictionGuard) : base(traceLog)
        {
            _itemSerializer = itemSerializer;
            _agentAccessService = agentAccessService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
        }

        public override string FunctionName => "get-items";

        public override string Description => "Returns detailed information for specific items including all fields. Requires ItemDescriptors (id, language, version). Optionally accepts paths.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Although the schema lists items as required, ExecuteAsync also resolves paths when items
        /// is missing or empty.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "items", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems { type = "object" },
                            description = "Array of ItemDescriptor objects with id, language, and version (0 for latest)."
                        }
                    },
                    {
                        "paths", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems { type = "string" },
                            description = "Array of item paths (e.g., '/sitecore/content/home') to retrieve"
                        }
                    },
                    {
                        "fields", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems { type = "string" },
                            description = "Optional array of field names or field IDs to retrieve. Use '*' to retrieve all fields. If not specified, no fields will be returned."
                        }
                    },
                    {
                        "language", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional. Default language for items (when using paths). Defaults to 'en'."
                        }
                    },
                    {
                        "includeSystemFields", new GptFunctionParameter
                        {
                            type = "boolean",
                            description = "Optional. Whether to include system (standard) fields (fields starting with '__'). Defaults to false.",
                            default_value = false
                        }
                    }
                },
                required = new List<string> { "items" }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                // A partial, still-streaming payload produces a null result and no work.
                return null;
            }

            // Blank arguments are rejected before parsing.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Invalid arguments: expected a JSON object payload."
                };
            }

            var getItemsArgs = ParseFunctionArgs<GetItemsArgs>(args);
            if (getItemsArgs == null)
            {
                return new ToolCallResult
                {
                    Error = "Invalid arguments: expected items plus optional fields as strings or objects with name/id."
                };
            }

            // Normalizing first lets every item below share one lookup array; an empty array means
            // no fields are written.
            var requestedFields = NormalizeRequestedFields(getItemsArgs.Fields);

            var items = new List<Item>();
            // Path lookups always use master and the request language, defaulting to en; no
            // database argument is read here.
            var database = Sitecore.Configuration.Factory.GetDatabase("master");
            var lang = !string.IsNullOrWhiteSpace(getItemsArgs.Language) ? Language.Parse(getItemsArgs.Language) : Language.Parse("en");

            // Get items from ItemDescriptors (preferred method)
            if (getItemsArgs.Items != null && getItemsArgs.Items.Length > 0)
            {
                foreach (var itemDescriptor in getItemsArgs.Items)
                {
                    var item = Helper.GetItem(itemDescriptor);
                    // The retry uses version 0 for latest and fills in en when the descriptor has
                    // no language.
                    if (item == null && itemDescriptor.Version > 0)
                    {
                        // Fallback to latest version if specific version fails
                        var latestDescriptor = new ItemDescriptor
                        {
                            Id = itemDescriptor.Id,
                            Language = itemDescriptor.Language ?? "en",
                            Version = 0,
                            Database = itemDescriptor.Database
                        };
                        item = Helper.GetItem(latestDescriptor);
                    }
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }

            // Also support paths for convenience
            if (getItemsArgs.Paths != null && getItemsArgs.Paths.Length > 0)
            {
                foreach (var path in getItemsArgs.Paths)
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // Each path resolves to the latest version in the chosen language; paths
                        // that find nothing are dropped silently.
                        var item = database.GetItem(path, lang, Sitecore.Data.Version.Latest);
                        if (item != null)
                        {
                            items.Add(item);
                        }
                    }
                }
            }

            // Reached when neither descriptors nor paths produced an item.
            if (items.Count == 0)
            {
                return new ToolCallResult
                {
                    Error = "No valid items found"
                };
            }

            // Apply preview filtering for limited preview users
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // Descriptors are rebuilt from the resolved items. Filtering afterwards compares
                // IDs only, so an item is kept if any authorized descriptor has its ID, regardless
                // of language or version.
                var itemDescriptors = items.Select(item => new ItemDescriptor
                {
                    Id = item.ID.ToString(),
                    Language = item.Language.Name,
                    Version = item.Version.Number
                }).ToList();

                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(itemDescriptors, null);
                var authorizedIds = new HashSet<string>(authorizedDescriptors.Select(d => d.Id));
                items = items.Where(item => authorizedIds.Contains(item.ID.ToString())).ToList();

                // Every resolved item was filtered out for this user.
                if (items.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Error = "No items found - access denied for limited preview user"
                    };
                }
            }

            // Serialization runs under the shell site, which is what Sitecore.Context.Site reports
            // to WriteFieldsForEditor below; the switcher restores the previous site when
            // disposed.
            var shellSite = SiteContextFactory.GetSiteContext("shell");
            using (new SiteContextSwitcher(shellSite))
            {
                // A single serialization context is shared across all items in this response.
                var serializationContext = new ItemSerializationContext();
                // The session's current item, when present, is passed to the schema guard for
                // every item as the page to fall back on.
                var fallbackPageItem = context?.Session?.Item != null ? Helper.GetItem(context.Session.Item) : null;

                using (var memoryStream = new MemoryStream())
                {
                    using (var writer = new Utf8JsonWriter(memoryStream))
                    {
                        writer.WriteStartArray();

                        foreach (var item in items)
                        {
                            writer.WriteStartObject();

                            // Write basic item attributes
                            _itemSerializer.WriteBasicItemAttributes(writer, item, includeTemplateName: true, includeIcons: true);
                            _itemSerializer.WriteLockingAndAccessAttributes(writer, item);

                            // Ensure fields are loaded
                            item.Fields.ReadAll();

                            // Filter fields if specific fields are requested
                            var fieldsToSerialize = new List<Field>();

                            // With no requested fields the list stays empty, yet the guard and
                            // field writer are still called for each item.
                            if (requestedFields.Length > 0)
                            {
                                // Check if wildcard is specified
                                if (requestedFields.Any(f => f == "*"))
                                {
                                    // Include all fields
                                    foreach (Field field in item.Fields)
                                    {
                                        // Standard fields are recognized by the double-underscore
                                        // prefix and only kept when includeSystemFields is true.
                                        if (getItemsArgs.IncludeSystemFields || !field.Name.StartsWith("__"))
                                        {
                                            fieldsToSerialize.Add(field);
                                        }
                                    }
                                }
                                else
                                {
                                    // Filter to specific fields by ID or name
                                    foreach (Field field in item.Fields)
                                    {
                                        // A field matches when any requested identifier equals,
                                        // ignoring case, its name, its full ID string or its short
                                        // ID. For example, "title" matches a field named Title.
                                        var fieldMatches = requestedFields.Any(requestedField =>
                                            string.Equals(field.Name, requestedField, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(field.ID.ToString(), requestedField, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(field.ID.ToShortID().ToString(), requestedField, StringComparison.OrdinalIgnoreCase));

                                        if (fieldMatches)
                                        {
                                            // System fields are excluded even when requested
                                            // explicitly by name, unless includeSystemFields is
                                            // set.
                                            if (getItemsArgs.IncludeSystemFields || !field.Name.StartsWith("__"))
                                            {
                                                fieldsToSerialize.Add(field);
                                            }
                                        }
                                    }
                                }
                            }

                            // The guard's returned list replaces the selection, so only fields it
                            // returns are written.
                            fieldsToSerialize = _schemaRestrictionGuard.FilterAllowedFields(item, fieldsToSerialize, fallbackPageItem);

                            // Serialize fields
                            _itemSerializer.WriteFieldsForEditor(writer, fieldsToSerialize, Sitecore.Context.Site, serializationContext);

                            writer.WriteEndObject();
                        }

                        writer.WriteEndArray();
                        // The writer buffers output, so it is flushed before the stream's bytes
                        // are read.
                        writer.Flush();

                        // The whole stream is decoded as UTF-8 and returned; the using blocks
                        // dispose the writer and stream after the result is built.
                        var jsonString = Encoding.UTF8.GetString(memoryStream.ToArray());
                        return new ToolCallResult { Json = jsonString };
                    }
                }
            }
        }

        /// <summary>
        /// Accepts null, a single string or object, or an array of them, and returns distinct
        /// identifiers compared without case, keeping the first spelling. For example, ["Title",
        /// {"name":"title"}, "*"] yields ["Title", "*"].
        /// </summary>
        private static string[] NormalizeRequestedFields(JToken fieldsToken)
        {
            if (fieldsToken == null || fieldsToken.Type == JTokenType.Null)
            {
                return Array.Empty<string>();
            }

            var requestedFields = new List<string>();

            if (fieldsToken is JArray jsonArray)
            {
                foreach (var item in jsonArray)
                {
                    var fieldIdentifier = ExtractFieldIdentifier(item);
                    if (!string.IsNullOrWhiteSpace(fieldIdentifier))
                    {
                        requestedFields.Add(fieldIdentifier);
                    }
                }
            }
            else
            {
                var fieldIdentifier = ExtractFieldIdentifier(fieldsToken);
                if (!string.IsNullOrWhiteSpace(fieldIdentifier))
                {
                    requestedFields.Add(fieldIdentifier);
                }
            }

            return requestedFields
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Strings are returned as they are. Objects yield the first non-blank value among the keys
        /// name, id, field and value, in that order. Any other token type yields null and is
        /// dropped by the caller.
        /// </summary>
        private static string ExtractFieldIdentifier(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                return token.Value<string>();
            }

            if (token is JObject jsonObject)
            {
                foreach (var key in new[] { "name", "id", "field", "value" })
                {
                    var value = jsonObject[key]?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fields is kept as a raw JToken so that arrays, single strings and objects can all be
        /// accepted and normalized later.
        /// </summary>
        public class GetItemsArgs
        {
            [JsonProperty("items")]
            public ItemDescriptor[] Items { get; set; }

            [JsonProperty("paths")]
            public string[] Paths { get; set; }

            [JsonProperty("fields")]
            public JToken Fields { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// Defaults to false so that standard fields are left out unless asked for.
            /// </summary>
            [JsonProperty("includeSystemFields")]
            public bool IncludeSystemFields { get; set; } = false;
        }
    }
}
