/*
 * Exposes an agent tool that lists the items referencing one or more requested items, as found by
 * the link database query service. Once the argument payload is complete, ExecuteAsync parses it
 * and checks that descriptors or paths were given. ResolveItems then turns them into distinct
 * Sitecore items. The per-item limit is normalized, the referrers are fetched, and the result
 * comes back as a summary message plus the referrer list serialized to JSON. Problems are reported
 * through the result's Error text, not thrown to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Data;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GetItemReferrersFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used for both steps that touch the link database: normalizing the per-item limit and
        /// querying referrers.
        /// </summary>
        private readonly LinkDatabaseQueryService _linkDatabaseQueryService;

        public GetItemReferrersFunction(ITraceLog traceLog, LinkDatabaseQueryService linkDatabaseQueryService) : base(traceLog)
        {
            _linkDatabaseQueryService = linkDatabaseQueryService;
        }

        public override string FunctionName => "get-item-referrers";

        public override string Description =>
            "Returns items that reference the specified item or items using the Sitecore link database. Accepts ItemDescriptors and/or item paths.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// The schema marks no property as required; ExecuteAsync enforces the rule that at least
        /// one of items or paths is supplied.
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
                            description = "Optional array of ItemDescriptor objects with id, language, version (0 for latest), and optional database."
                        }
                    },
                    {
                        "paths", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems { type = "string" },
                            description = "Optional array of Sitecore item paths to inspect."
                        }
                    },
                    {
                        "language", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional default language for path lookups. Defaults to 'en'."
                        }
                    },
                    {
                        "database", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional database name for path lookups. Defaults to 'master'."
                        }
                    },
                    {
                        "limitPerItem", new GptFunctionParameter
                        {
                            type = "number",
                            description = "Optional maximum number of referrers to return per item. Defaults to 50 and is capped at 200."
                        }
                    }
                }
            };

            return Task.FromResult(parameters);
        }

        public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Arguments that are still streaming in yield a null result rather than a lookup on a
            // partial payload.
            if (!isComplete)
            {
                return Task.FromResult<ToolCallResult>(null);
            }

            var functionArgs = ParseFunctionArgs<GetItemReferrersArgs>(args);
            // A payload that fails to parse and one whose items and paths are both missing or
            // empty get the same error.
            if (functionArgs == null || !HasRequestedItems(functionArgs))
            {
                return Task.FromResult(new ToolCallResult { Error = "Provide at least one item descriptor or path." });
            }

            try
            {
                var itemsToInspect = ResolveItems(functionArgs);
                // Every descriptor and path was given, but none resolved to an existing item.
                if (itemsToInspect.Count == 0)
                {
                    return Task.FromResult(new ToolCallResult { Error = "No valid items found." });
                }

                // A missing limitPerItem becomes 50 before normalization; an explicit value,
                // including 0, is passed through as sent.
                var limitPerItem = _linkDatabaseQueryService.NormalizeLimit(functionArgs.LimitPerItem ?? 50);
                var referrers = _linkDatabaseQueryService.GetItemReferrers(itemsToInspect, limitPerItem);
                // TotalReferenceCount counts every referrer of an item, while ReferencingItems
                // holds only those returned. For example, an item with 120 referrers and a limit
                // of 50 adds 120 here and 50 to the next sum, and counts as truncated.
                var totalReferrers = referrers.Sum(r => r.TotalReferenceCount);
                var returnedReferrers = referrers.Sum(r => r.ReferencingItems?.Count ?? 0);
                var truncatedItems = referrers.Count(r => (r.ReferencingItems?.Count ?? 0) < r.TotalReferenceCount);
                // The three messages are checked in order: no referrers at all, then some item cut
                // short by the limit, then everything returned.
                var message = totalReferrers == 0
                    ? $"No referrers found for {referrers.Count} item(s)."
                    : truncatedItems > 0
                        ? $"Found {totalReferrers} referrer(s) across {referrers.Count} item(s); returned {returnedReferrers} due to the limit of {limitPerItem} per item."
                        : $"Found {totalReferrers} referrer(s) across {referrers.Count} item(s).";

                return Task.FromResult(new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(referrers)
                });
            }
            catch (Exception ex)
            {
                // Any exception from resolution, the query or serialization is logged and turned
                // into an error result carrying the exception message.
                TraceLog.Error<GetItemReferrersFunction>("Error getting item referrers", ex);
                return Task.FromResult(new ToolCallResult { Error = $"Failed to get item referrers: {ex.Message}" });
            }
        }

        private static bool HasRequestedItems(GetItemReferrersArgs functionArgs)
        {
            // Null-conditional access makes a null payload or null arrays compare as false, so
            // either list needs at least one entry.
            return functionArgs?.Items?.Length > 0 || functionArgs?.Paths?.Length > 0;
        }

        private static List<Item> ResolveItems(GetItemReferrersArgs functionArgs)
        {
            var items = new List<Item>();
            // Database and language apply only to path lookups; descriptors carry their own
            // database and language.
            var databaseName = string.IsNullOrWhiteSpace(functionArgs.Database) ? "master" : functionArgs.Database;
            // A database name that does not resolve falls back to master instead of failing.
            var database = Sitecore.Configuration.Factory.GetDatabase(databaseName) ?? Sitecore.Configuration.Factory.GetDatabase("master");
            // A non-blank language string is parsed exactly as sent; only a blank or missing one
            // defaults to en.
            var language = string.IsNullOrWhiteSpace(functionArgs.Language) ? Sitecore.Globalization.Language.Parse("en") : Sitecore.Globalization.Language.Parse(functionArgs.Language);

            if (functionArgs.Items != null)
            {
                foreach (var descriptor in functionArgs.Items)
                {
                    var item = Helper.GetItem(descriptor);
                    // When a specific version was requested and not found, the lookup is retried
                    // with version 0, which the schema defines as the latest version.
                    if (item == null && descriptor != null && descriptor.Version > 0)
                    {
                        item = Helper.GetItem(new ItemDescriptor
                        {
                            Id = descriptor.Id,
                            Language = descriptor.Language,
                            Version = 0,
                            Database = descriptor.Database
                        });
                    }

                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }

            if (functionArgs.Paths != null)
            {
                // Blank path entries are skipped rather than looked up.
                foreach (var path in functionArgs.Paths.Where(path => !string.IsNullOrWhiteSpace(path)))
                {
                    var item = database.GetItem(path, language, Sitecore.Data.Version.Latest);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }

            // Items are deduplicated by database, ID, language and version, keeping the first
            // occurrence. The same item given once as a descriptor and once as a path, in the same
            // language and version, is inspected only once, with descriptor results first.
            return items
                .GroupBy(item => $"{item.Database?.Name}|{item.ID}|{item.Language?.Name}|{item.Version?.Number}")
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Maps the tool's JSON argument names onto properties for ParseFunctionArgs.
        /// </summary>
        private sealed class GetItemReferrersArgs
        {
            [JsonProperty("items")]
            public ItemDescriptor[] Items { get; set; }

            [JsonProperty("paths")]
            public string[] Paths { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("database")]
            public string Database { get; set; }

            /// <summary>
            /// Nullable so that an omitted limit can be told apart from a supplied one and given
            /// the default of 50.
            /// </summary>
            [JsonProperty("limitPerItem")]
            public int? LimitPerItem { get; set; }
        }
    }
}
