/*
 * Agent function that searches one content store and locale through ISearchService and answers
 * item stubs as JSON. It first requires the store/locale scope, clamps maxResults and parses the
 * attribute projection. It then turns root item references into ids, appending typeKeys to the
 * query as a template filter. Hits are narrowed to authorized items for limited preview users,
 * described through ContractAgentReads and projected with ItemStubAttributeMapper. Any exception
 * becomes an error result carrying its message.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Mcp;
using Ixrovik.Operations;
using Ixrovik.Search;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxrovikSearchService = Ixrovik.Search.SearchService;
using Ixrovik;
using Ixrovik.Content;
using Ixrovik.ComponentProviders;

namespace Ixrovik.Ai.Functions
{
    public class SearchContentFunction : BaseAgentFunction
    {
        private readonly ISearchService _searchService;
        /// <summary>
        /// Used only when the session user is a limited preview user, to filter hits down to
        /// authorized items.
        /// </summary>
        private readonly IAgentAccessService _agentAccessService;
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Passed to NativeAdapterAccess.ResolveService for the scope check; the shorter
        /// constructors leave it null.
        /// </summary>
        private readonly IContentStores _contentStores;

        /// <summary>
        /// Both shorter constructors chain to the five-argument one, passing null for the
        /// dependencies they omit.
        /// </summary>
        public SearchContentFunction(
            ISearchService searchService,
            ITraceLog traceLog,
            IAgentAccessService agentAccessService)
            : this(searchService, traceLog, agentAccessService, null, null)
        {
        }

        public SearchContentFunction(
            ISearchService searchService,
            ITraceLog traceLog,
            IAgentAccessService agentAccessService,
            ComponentsProviderFactory componentsProviderFactory)
            : this(searchService, traceLog, agentAccessService, componentsProviderFactory, null)
        {
        }

        public SearchContentFunction(
            ISearchService searchService,
            ITraceLog traceLog,
            IAgentAccessService agentAccessService,
            ComponentsProviderFactory componentsProviderFactory,
            IContentStores contentStores)
            : base(traceLog)
        {
            _searchService = searchService;
            _agentAccessService = agentAccessService;
            _componentsProviderFactory = componentsProviderFactory;
            _contentStores = contentStores;
        }

        public override string FunctionName { get { return "search-content"; } }
        public override string Description
        {
            get
            {
                return "Search a content store for items by name and text, as the person you act for may read them. Searches the whole store (site-wide) unless rootItems names subtrees: omit rootItems to find content anywhere in a site. Can filter by type keys. Returns item stubs without field data; use attributes to choose the metadata included in each result.";
            }
        }
        public override string DefaultFolderName { get { return "Search"; } }

        /// <summary>
        /// query, store and locale are required; the attributes parameter is built from
        /// ItemStubAttributes.SearchDefaults.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object"
            };
            parameters.properties.Add("store", new GptFunctionParameter
            {
                type = "string",
                description = "Exact content store ID to search."
            });
            parameters.properties.Add("locale", new GptFunctionParameter
            {
                type = "string",
                description = "Exact provider locale code to search."
            });
            parameters.properties.Add("query", new GptFunctionParameter
            {
                type = "string",
                description = "The search query. Does NOT support boolean operators or targeting specific fields."
            });
            parameters.properties.Add("index", new GptFunctionParameter
            {
                type = "string",
                description = "Search index to use (defaults to 'master')"
            });
            parameters.properties.Add("maxResults", new GptFunctionParameter
            {
                type = "integer",
                description = "Maximum number of results to return (default 10, max 500)"
            });
            parameters.properties.Add("rootItems", new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Optional. Item IDs (GUIDs) or paths to limit the search to these subtrees. Omit it for a site-wide search of the whole store; on some stores a page given here limits the search to that page's direct children."
            });
            parameters.properties.Add("typeKeys", new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Optional. Opaque type keys (as item stubs and get-insertoptions carry them) to filter results by type."
            });
            parameters.properties.Add("nameOnly", new GptFunctionParameter
            {
                type = "boolean",
                description = "Optional. When true, search only raw item names. Uses case-insensitive substring matching against item name, requires at least 3 characters, and does not search display names or item content."
            });
            parameters.properties.Add("skipValidation", new GptFunctionParameter
            {
                type = "boolean",
                description = "Optional. Skip search query validation (default false)."
            });

            // Attribute projection (optional).
            parameters.properties.Add("attributes", ItemStubAttributeMapper.CreateParameter(ItemStubAttributes.SearchDefaults));

            parameters.required = new List<string> { "query", "store", "locale" };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// MaxResults defaults to 10 when omitted; Attributes stays a raw token until
        /// ItemStubAttributes.Parse reads it.
        /// </summary>
        public class SearchContentFunctionArgs
        {
            public string Store { get; set; }
            public string Locale { get; set; }
            public string Query { get; set; }
            public string Index { get; set; }
            public int MaxResults { get; set; } = 10;
            public string[] RootItems { get; set; }
            public string[] TypeKeys { get; set; }
            public bool NameOnly { get; set; }
            public bool SkipValidation { get; set; }
            public Newtonsoft.Json.Linq.JToken Attributes { get; set; }
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // An incomplete call, empty arguments or unparsable arguments yield null rather than
            // an error result.
            if (!isComplete)
                return null;

            try
            {
                if (string.IsNullOrWhiteSpace(args))
                    return null;

                var parsed = ParseFunctionArgs<SearchContentFunctionArgs>(args);
                if (parsed == null)
                    return null;

                // Requires the store and locale the search addresses.
                IxrovikSearchService.RequireScope(
                    NativeAdapterAccess.ResolveService(_contentStores, "Content store registry"),
                    parsed.Store,
                    parsed.Locale);

                // Out-of-range values are clamped, not rejected: 0 or -5 becomes 10, and 900
                // becomes 500.
                if (parsed.MaxResults <= 0)
                {
                    parsed.MaxResults = 10;
                }
                else if (parsed.MaxResults > 500)
                {
                    parsed.MaxResults = 500;
                }

                // A bad attribute list is reported before any root resolution or search runs.
                var attributeResult = ItemStubAttributes.Parse(parsed.Attributes, ItemStubAttributes.SearchDefaults);
                if (attributeResult.Error != null)
                {
                    return new ToolCallResult { Error = attributeResult.Error };
                }

                // Resolve root item paths to GUIDs; collect refusals for paths that don't resolve.
                string[] rootItems = null;
                // Blank entries are skipped, GUID strings are kept as given, and '/' paths are
                // resolved to braced ids. Any other reference is dropped without error. If every
                // entry is dropped, an empty array, not null, is passed on.
                if (parsed.RootItems != null && parsed.RootItems.Length > 0)
                {
                    var rootItemsList = new List<string>();
                    var unresolvedRoots = new List<string>();
                    foreach (var rootItemRef in parsed.RootItems)
                    {
                        if (string.IsNullOrWhiteSpace(rootItemRef))
                        {
                            continue;
                        }

                        // If it's already a GUID, use it directly.
                        if (Guid.TryParse(rootItemRef, out _))
                        {
                            rootItemsList.Add(rootItemRef);
                            continue;
                        }

                        // A path starting with '/' is resolved in the store.
                        if (rootItemRef.StartsWith("/"))
                        {
                            var placeAnswer = Ixrovik.Operations.ContractBrowseTree.ResolvePlaceAnswer(
                                parsed.Store, rootItemRef, parsed.Locale);
                            var reference = placeAnswer.Reference;
                            if (reference != null)
                            {
                                rootItemsList.Add(Ixrovik.Utils.ContentIdFormat.Braced(reference.ItemId));
                            }
                            else if (placeAnswer.Refusal != null)
                            {
                                // A path that resolves to neither a reference nor a refusal is
                                // dropped silently.
                                unresolvedRoots.Add(placeAnswer.Refusal.Message);
                            }
                        }
                    }

                    // One refusal fails the whole call, and the message lists every refusal,
                    // joined with "; ".
                    if (unresolvedRoots.Count > 0)
                    {
                        return new ToolCallResult { Error = "Root item not found: " + string.Join("; ", unresolvedRoots) };
                    }

                    rootItems = rootItemsList.ToArray();
                }

                // Append typeKeys as boolean filter if provided.
                var queryToUse = parsed.Query;
                // With query "hero" and typeKeys ["a","b"], the query sent is "hero|template:a,b".
                if (parsed.TypeKeys != null && parsed.TypeKeys.Length > 0)
                {
                    var joined = string.Join(",", parsed.TypeKeys);
                    queryToUse = parsed.Query + "|template:" + joined;
                }

                // The index defaults to "master"; the clamped count, the validation and name-only
                // flags, the store and the locale pass through unchanged.
                var itemDescriptors = await _searchService.SearchAsync(
                    null,
                    parsed.Index ?? "master",
                    queryToUse,
                    rootItems,
                    parsed.MaxResults,
                    parsed.SkipValidation,
                    parsed.NameOnly,
                    parsed.Store,
                    parsed.Locale
                );

                // Filter results to only include authorized items (for limited preview users).
                var isLimited = context?.Session?.User?.IsLimitedPreviewUser == true;
                // Ids on both sides pass through NormalizeId and are compared ordinally. The Where
                // keeps the hits in search order, and an empty result list skips the access call.
                if (isLimited && itemDescriptors.Count > 0)
                {
                    var authorized = await _agentAccessService.FilterAuthorizedItems(itemDescriptors, null);
                    var authorizedIds = new HashSet<string>(
                        authorized.Select(d => NormalizeId(d.Id)),
                        StringComparer.Ordinal);
                    itemDescriptors = itemDescriptors
                        .Where(d => authorizedIds.Contains(NormalizeId(d.Id)))
                        .ToList();
                }

                var results = itemDescriptors
                    .Select(descriptor =>
                    {
                        // Hits whose Id is not a GUID are skipped, as are those Describe answers
                        // with null.
                        if (!Guid.TryParse(descriptor.Id, out var tid)) return null;
                        return ContractAgentReads.Describe(
                            ContractAgentReads.StoreIdNamed(descriptor.Database),
                            tid,
                            descriptor.Language,
                            descriptor.Version);
                    })
                    .Where(item => item != null)
                    .Select(item => ItemStubAttributeMapper.Project(
                        item,
                        attributeResult.Attributes,
                        candidate => ItemStubProjectionSupport.HasLayout(
                            candidate.StoreId,
                            candidate.Id,
                            candidate.Locale,
                            null),
                        candidate => ItemStubProjectionSupport.ResolveIcon(
                            candidate.StoreId,
                            candidate.Id,
                            candidate.Locale,
                            null)))
                    .ToList();

                return new ToolCallResult { Json = JsonConvert.SerializeObject(results) };
            }
            catch (Exception ex)
            {
                TraceLog.Error<SearchContentFunction>(ex);
                // Unlike the scrape function, the exception message is returned to the caller.
                return new ToolCallResult { Error = "Error searching content: " + ex.Message };
            }
        }
    }
}
