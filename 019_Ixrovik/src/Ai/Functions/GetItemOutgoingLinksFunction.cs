/*
 * Reports which items a set of Sitecore items link to, using the link database. ExecuteAsync
 * checks that at least one descriptor or path was supplied. ResolveItems turns descriptors and
 * paths into distinct Item objects. LinkDatabaseQueryService normalizes the per-item limit and
 * fetches each item's outgoing references. The totals from those results form a summary Message,
 * and the results themselves are serialized as Json. Any exception in resolution or querying is
 * logged and returned as an Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
    public class GetItemOutgoingLinksFunction : BaseAgentFunction
    {
        private readonly LinkDatabaseQueryService _linkDatabaseQueryService;

        public GetItemOutgoingLinksFunction(ITraceLog traceLog, LinkDatabaseQueryService linkDatabaseQueryService) : base(traceLog)
        {
            _linkDatabaseQueryService = linkDatabaseQueryService;
        }

        public override string FunctionName => "get-item-outgoing-links";

        public override string Description => "Returns outgoing item links for the specified item or items using the Sitecore link database. Accepts ItemDescriptors and/or item paths.";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "items", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems
                            {
                                type = "object"
                            },
                            description = "Optional array of ItemDescriptor objects with id, language, version (0 for latest), and optional database."
                        }
                    },
                    {
                        "paths", new GptFunctionParameter
                        {
                            type = "array",
                            items = new ArrayItems
                            {
                                type = "string"
                            },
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
                            description = "Optional maximum number of outgoing links to return per item. Defaults to 50 and is capped at 200."
                        }
                    }
                }
            });
        }

        public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // While the call is incomplete the result is null; after that, even blank arguments go
            // on to parsing.
            if (!isComplete)
                return Task.FromResult<ToolCallResult>(null);

            var functionArgs = ParseFunctionArgs<GetItemOutgoingLinksArgs>(args);
            // A null parse result and a request with neither items nor paths share the same error
            // message.
            if (functionArgs == null || !HasRequestedItems(functionArgs))
            {
                return Task.FromResult(new ToolCallResult
                {
                    Error = "Provide at least one item descriptor or path."
                });
            }

            try
            {
                // Requests whose entries all fail to resolve end here with "No valid items found."
                // rather than an empty result set.
                var items = ResolveItems(functionArgs);
                if (items.Count == 0)
                {
                    return Task.FromResult(new ToolCallResult
                    {
                        Error = "No valid items found."
                    });
                }

                // An omitted limitPerItem becomes 50 before the service normalizes it; the
                // normalized value is also the one quoted in the message.
                var limit = _linkDatabaseQueryService.NormalizeLimit(functionArgs.LimitPerItem ?? 50);
                var results = _linkDatabaseQueryService.GetItemOutgoingReferences(items, limit);
                // The summary compares each result's total reference count with how many
                // references it actually returned. A null ReferencedItems counts as 0 returned.
                var totalReferenceCount = results.Sum(r => r.TotalReferenceCount);
                var totalReturnedCount = results.Sum(r => r.ReferencedItems?.Count ?? 0);
                // Example: with limit 50 and two items having 80 and 10 links, 60 are returned and
                // one item is truncated. The message then reads "Found 90 outgoing link(s) across
                // 2 item(s); returned 60 due to the limit of 50 per item."
                var truncatedItems = results.Count(r => (r.ReferencedItems?.Count ?? 0) < r.TotalReferenceCount);

                var message = totalReferenceCount == 0
                    ? $"No outgoing links found for {results.Count} item(s)."
                    : truncatedItems > 0
                        ? $"Found {totalReferenceCount} outgoing link(s) across {results.Count} item(s); returned {totalReturnedCount} due to the limit of {limit} per item."
                        : $"Found {totalReferenceCount} outgoing link(s) across {results.Count} item(s).";

                return Task.FromResult(new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(results)
                });
            }
            catch (Exception ex)
            {
                TraceLog.Error<GetItemOutgoingLinksFunction>("Error getting item outgoing links", ex);
                return Task.FromResult(new ToolCallResult
                {
                    Error = "Failed to get item outgoing links: " + ex.Message
                });
            }
        }

        /// <summary>
        /// True when either array has any entries, even if those entries are null or blank; such
        /// entries are filtered later in ResolveItems.
        /// </summary>
        private static bool HasRequestedItems(GetItemOutgoingLinksArgs functionArgs)
        {
            return (functionArgs?.Items?.Length ?? 0) > 0 || (functionArgs?.Paths?.Length ?? 0) > 0;
        }

        /// <summary>
        /// Descriptors resolve through Helper.GetItem using their own database, language and
        /// version. Paths use the request-wide database and language. Duplicates are removed at the
        /// end.
        /// </summary>
        private static List<Item> ResolveItems(GetItemOutgoingLinksArgs functionArgs)
        {
            var resolvedItems = new List<Item>();

            var defaultDatabase = string.IsNullOrWhiteSpace(functionArgs.Database)
                ? "master"
                : functionArgs.Database;

            // The database name defaults to master, and if the lookup yields null, master is used
            // instead.
            var defaultDb = Factory.GetDatabase(defaultDatabase) ?? Factory.GetDatabase("master");
            var defaultLanguage = string.IsNullOrWhiteSpace(functionArgs.Language)
                ? Language.Parse("en")
                : Language.Parse(functionArgs.Language);

            if (functionArgs.Items != null)
            {
                foreach (var descriptor in functionArgs.Items)
                {
                    var resolvedItem = Helper.GetItem(descriptor);
                    // When a specific version greater than 0 is not found, the same item is
                    // retried with version 0. For example, asking for version 5 of an item that
                    // has only 3 versions still returns an item instead of dropping it.
                    if (resolvedItem == null && descriptor != null && descriptor.Version > 0)
                    {
                        resolvedItem = Helper.GetItem(new ItemDescriptor
                        {
                            Id = descriptor.Id,
                            Language = descriptor.Language,
                            Version = 0,
                            Database = descriptor.Database
                        });
                    }

                    if (resolvedItem != null)
                        resolvedItems.Add(resolvedItem);
                }
            }

            if (functionArgs.Paths != null)
            {
                // Blank paths are skipped; each remaining path is loaded in its latest version.
                foreach (var path in functionArgs.Paths.Where(path => !string.IsNullOrWhiteSpace(path)))
                {
                    var resolvedItem = defaultDb.GetItem(path, defaultLanguage, Sitecore.Data.Version.Latest);
                    if (resolvedItem != null)
                        resolvedItems.Add(resolvedItem);
                }
            }

            // Items are de-duplicated by database, ID, language and version, keeping the first
            // occurrence. An item named both by descriptor and by path therefore appears once when
            // both resolve to the same version.
            return resolvedItems
                .GroupBy(item => $"{item.Database?.Name}|{item.ID}|{item.Language?.Name}|{item.Version?.Number}")
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Private argument shape for this function; every property is optional, and the request is
        /// validated only by HasRequestedItems.
        /// </summary>
        private sealed class GetItemOutgoingLinksArgs
        {
            [JsonProperty("items")]
            public ItemDescriptor[] Items { get; set; }

            [JsonProperty("paths")]
            public string[] Paths { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("database")]
            public string Database { get; set; }

            [JsonProperty("limitPerItem")]
            public int? LimitPerItem { get; set; }
        }
    }
}
