/*
 * Serves an agent tool that lists or counts the items below one root item, given exact store,
 * item, language and version coordinates. ExecuteAsync parses and checks the arguments, derives
 * depth and item caps, and resolves the root item. It then checks the root against the caller's
 * readers and walks the descendants through BoundedDescendantTraversal, keeping only children that
 * match the store and language and that the same readers may read. Sessions of limited preview
 * users get an extra filter through the access service. The surviving rows are then either
 * projected into JSON stubs carrying their coordinates, or handed to BuildGroupedResult to be
 * counted per group, with truncation flags and notes in the response.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function to get basic information about all descendant items beneath an item, including children,
/// grandchildren, and deeper items.
/// </summary>
public class GetDescendantsFunction : BaseAgentFunction
{
    /// <summary>
    /// Default item cap when maxItems is omitted in listing mode; it is also the cap for stores
    /// that list content in pages, whatever maxItems says.
    /// </summary>
    internal const int DefaultMaxItems = 100;
    /// <summary>
    /// Default item cap when groupBy is set and maxItems is omitted, and the upper cap for stores
    /// that do not list in pages.
    /// </summary>
    internal const int HardMaxItems = 10000;
    /// <summary>
    /// Upper cap applied to a requested maxDepth.
    /// </summary>
    internal const int HardMaxDepth = 100;

    private readonly ComponentsProviderFactory _componentsProviderFactory;
    /// <summary>
    /// Used only to filter traversal results for limited preview users.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="GetDescendantsFunction"/> class.
    /// </summary>
    /// <param name="traceLog">The trace log to use.</param>
    /// <param name="componentsProviderFactory">The components provider factory to use.</param>
    public GetDescendantsFunction(
        Ixrovik.ITraceLog traceLog,
        IAgentAccessService agentAccessService,
        ComponentsProviderFactory? componentsProviderFactory = null)
        : base(traceLog)
    {
        _componentsProviderFactory = componentsProviderFactory;
        _agentAccessService = agentAccessService;
    }

    #endregion

    /// <summary>
    /// Gets the name of the function.
    /// </summary>
    public override string FunctionName => "get-descendants";
    
    /// <summary>
    /// Gets the description of the function.
    /// </summary>
    public override string Description =>
        "Returns basic information about all descendant items beneath an item, including children, grandchildren, and deeper items. " +
        "Requires coordinateVersion:1 plus exact store, itemId, language, and version (0 selects latest), and returns capped item stubs without field data. Paths and legacy arguments are inactive; use attributes to choose metadata. " +
        "To count descendants (for example how many items use each template, or how many have a version per language), set groupBy: the server counts up to " +
        $"{HardMaxItems} items and returns groups sorted by count with totals instead of stubs. " +
        "Never count item stubs yourself. " +
        "Use maxDepth or a narrower root when the result is truncated. " +
        "Do not use for interacting with page content; use component functions instead.";

    /// <summary>
    /// Gets the default folder name for this tool. Typically "Content".
    /// </summary>
    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Gets the parameters of the function. Returns a JSON object schema.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // The schema requires the five coordinate arguments and leaves maxDepth, maxItems,
        // attributes, groupBy and maxGroups optional. The 50 and 500 in the maxGroups text are the
        // same literals ExecuteAsync uses for the default and cap, so a change in one place must
        // be made in the other. The groupBy enum is taken from DescendantGroupSummary.All.
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["coordinateVersion"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Required contract version: 1."
                },
                ["store"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Exact content store identity."
                },
                ["itemId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "The ID (GUID) of the root item"
                },
                ["language"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Exact root locale."
                },
                ["version"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Exact version, or 0 to select latest."
                },
                ["maxDepth"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = $"Optional. Maximum depth below the root to traverse (1 returns direct children only). Capped at {HardMaxDepth}; omitted means any depth within the item cap."
                },
                ["maxItems"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = $"Optional. Maximum descendant items to return (or to count with groupBy). Defaults to {DefaultMaxItems}, or {HardMaxItems} with groupBy, and is capped at {HardMaxItems}."
                },
                ["attributes"] = ItemStubAttributeMapper.CreateParameter(ItemStubAttributes.DescendantDefaults),
                ["groupBy"] = new GptFunctionParameter
                {
                    type = "array",
                    description =
                        "Optional. Count descendants per group instead of returning item stubs (attributes is then ignored). " +
                        "template: per template (typeKey, templateName). " +
                        "language: per language the item has at least one version in; an item counts once in each such language, " +
                        "so counts can add up to more than totalItems (language null = no version in any language). " +
                        "version: per latest version number in the requested language (0 = no version in that language). " +
                        "hasLayout: pages (true) vs data items (false). " +
                        "Combine values for cross counts, for example [\"template\", \"language\"]. " +
                        "Groups are sorted by count, largest first, and the response has totalItems and groupCount.",
                    items = new ArrayItems
                    {
                        type = "string",
                        Enum = new List<string>(DescendantGroupSummary.All)
                    }
                },
                ["maxGroups"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = $"Optional, with groupBy only. Maximum groups to return, largest first (for a top 10, pass 10). Defaults to {50} and is capped at {500}; otherGroupCount and otherCount sum up the rest."
                }
            },
            required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
        };

        // The schema does not depend on the context, so it is returned as an already completed
        // task.
        return Task.FromResult(parameters);
    }

    /// <summary>
    /// Executes the agent function to get descendants.
    /// </summary>
    /// <param name="args">The arguments for the function. Expects a JSON object with itemId string field.</param>
    /// <param name="callId">The ID of the call.</param>
    /// <param name="isComplete">Whether the function call is complete.</param>
    /// <param name="context">The context of the function call.</param>
    /// <param name="user">The user invoking the function.</param>
    /// <returns>A ToolCallResult with JSON serialized list of item stubs or an error message.</returns>
    public override async Task<ToolCallResult?> ExecuteAsync(
        string? args,
        string? callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User? user = null)
    {
        // Returns null while the call is not marked complete, so no reads run on partial
        // arguments.
        if (!isComplete)
            return null;

        if (string.IsNullOrWhiteSpace(args))
        {
            return new ToolCallResult { Error = "Arguments are required" };
        }

        // Any error text from the contract goes back to the caller unchanged.
        if (!GetDescendantsArgumentsContract.TryParse(args, out var parsed, out var argumentError))
        {
            return new ToolCallResult { Error = argumentError };
        }

        // Attributes are parsed even when groupBy will make them unused, so an invalid attributes
        // value fails the call in grouped mode too.
        var attributeResult = ItemStubAttributes.Parse(parsed.Attributes, ItemStubAttributes.DescendantDefaults);
        if (attributeResult.Error is not null)
        {
            return new ToolCallResult { Error = attributeResult.Error };
        }

        // An empty key list selects listing mode; any keys select counting mode.
        var groupByResult = DescendantGroupSummary.Parse(parsed.GroupBy);
        if (groupByResult.Error is not null)
        {
            return new ToolCallResult { Error = groupByResult.Error };
        }

        bool grouped = groupByResult.Keys.Count > 0;
        // Only the upper bound is capped: a maxDepth of 250 becomes 100, and 3 stays 3. Null
        // leaves depth unbounded, so only the item cap stops the walk.
        var maxDepth = parsed.MaxDepth is null ? (int?)null : Math.Min(parsed.MaxDepth.Value, HardMaxDepth);
        bool pagedStore = ContractAgentReads.ListsInPages(parsed.Store);
        // The first argument is the requested or default cap; the second is the ceiling for this
        // store. For example, grouped with no maxItems on a non-paged store gives min(10000,
        // 10000) = 10000, the same on a paged store gives min(10000, 100) = 100, and listing with
        // maxItems 500 on a non-paged store gives 500.
        int maxItems = Math.Min(
            parsed.MaxItems ?? (grouped ? HardMaxItems : DefaultMaxItems),
            pagedStore ? DefaultMaxItems : HardMaxItems);

        // Relies on the contract having accepted itemId as a GUID; Guid.Parse throws on any other
        // text.
        var id = Guid.Parse(parsed.ItemId);

        // The row returned must match the requested store, id and language exactly, and also the
        // version unless version 0 was asked for. A missing row and a mismatched row report the
        // same error.
        var rootItem = ContractAgentReads.Describe(parsed.Store, id, parsed.Language, parsed.Version);
        if (!IsExact(rootItem, parsed.Store, id, parsed.Language, parsed.Version))
        {
            return new ToolCallResult { Error = $"Root item not found: {parsed.ItemId}" };
        }

        // The same reader list is used to check the root, every child and, in grouped mode, each
        // language.
        var readers = AgentToolReadGate.SiblingReadersOf(context, user);
        // Existence is checked before access, so a missing root is reported as not found even to a
        // caller who could not read it.
        if (!HasAccess(rootItem, readers))
        {
            return new ToolCallResult { Error = "Access denied" };
        }

        // Children are fetched with the expanding item's own locale and version. A child is kept
        // only if it is non-null, its ParentId is the item being expanded, it matches the store
        // and requested language at any version (0), and the readers may read it. A null child
        // list counts as no children. Rejected children are not returned to the traversal, so
        // their subtrees are not walked.
        var traversal = await BoundedDescendantTraversal.TraverseAsync(
            rootItem,
            async item => (await ContractAgentReads.ChildrenAsync(parsed.Store, item.Id, item.Locale, item.Version))
                ?.Where(child => child is not null &&
                                 child.ParentId == item.Id &&
                                 IsExact(child, parsed.Store, child.Id, parsed.Language, 0) &&
                                 HasAccess(child, readers)) ?? Enumerable.Empty<AgentItemRow>(),
            item => item.Id,
            maxItems,
            maxDepth);

        // Materialised so that the preview filter can replace the list and so it can be counted
        // and projected more than once.
        var descendants = traversal.Items.ToList();

        // When set, totals report the filtered count, not the traversal's count, so hidden items
        // are not revealed through totals.
        bool limitedPreviewFiltered = false;
        // The filter runs only for limited preview sessions with at least one descendant; a null
        // context, session or user skips it.
        if (context?.Session?.User?.IsLimitedPreviewUser == true && descendants.Count > 0)
        {
            limitedPreviewFiltered = true;
            var descriptors = descendants.Select(item => item.ToItemDescriptor()).ToList();
            var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(descriptors);
            // A descendant survives only if some returned descriptor matches its id (parsed from
            // text), store, locale and version. If the service returns null, every descendant is
            // removed.
            descendants = descendants.Where(item => authorizedDescriptors?.Any(d =>
                d is not null &&
                Guid.TryParse(d.Id, out var descriptorId) &&
                descriptorId == item.Id &&
                d.Database == item.StoreId &&
                d.Language == item.Locale &&
                d.Version == item.Version) == true).ToList();
        }

        if (grouped)
        {
            // maxGroups defaults to 50 and is capped at 500, so a request for 1000 groups gets
            // 500.
            return BuildGroupedResult(rootItem, descendants, groupByResult.Keys, Math.Min(parsed.MaxGroups ?? 50, 500), maxDepth, maxItems, traversal, limitedPreviewFiltered, readers);
        }

        // Version 0 reaches the layout and icon callbacks as null through VersionOf.
        var results = descendants.Select(item =>
        {
            var stub = ItemStubAttributeMapper.Project(
                item,
                attributeResult.Attributes,
                descendant => ItemStubProjectionSupport.HasLayout(descendant.StoreId, descendant.Id, descendant.Locale, VersionOf(descendant)),
                descendant => ItemStubProjectionSupport.ResolveIcon(descendant.StoreId, descendant.Id, descendant.Locale, VersionOf(descendant)));
            // These coordinates are written after projection, so they replace any keys of the same
            // name that the projection produced.
            stub["coordinateVersion"] = 1;
            stub["store"] = item.StoreId;
            stub["id"] = item.Id;
            stub["language"] = item.Locale;
            stub["version"] = item.Version;
            return stub;
        }).ToList();
        
        // TotalFoundIsLowerBound mirrors Truncated, because a truncated walk stops counting at the
        // cap.
        var result = new GetDescendantsResponse
        {
            RootItemId = rootItem.Id,
            RootPath = rootItem.Path,
            MaxDepth = maxDepth,
            MaxItems = maxItems,
            ReturnedCount = results.Count,
            TotalFound = limitedPreviewFiltered ? results.Count : traversal.TotalFound,
            TotalFoundIsLowerBound = traversal.Truncated,
            Truncated = traversal.Truncated,
            Items = results
        };

        // The paged-store wording explains that the cap of 100 came from the store, not from the
        // request.
        var message = traversal.Truncated
            ? pagedStore
                ? $"Descendant traversal was truncated at {maxItems} items: this store lists content in pages, so at most {DefaultMaxItems} descendants are read. Use maxDepth or a narrower root item."
                : $"Descendant traversal was truncated at {maxItems} items. Use maxDepth or a narrower root item."
            : $"Found {results.Count} descendant item(s).";

        return new ToolCallResult
        {
            Message = message,
            Json = JsonConvert.SerializeObject(result)
        };
    }

    /// <summary>
    /// Returns counts per group instead of item stubs. Counting is bounded by the same traversal as
    /// listing, so results are counts of the first <paramref name="maxItems"/> descendants and the
    /// truncation flag makes that explicit.
    /// </summary>
    private static ToolCallResult BuildGroupedResult(
        AgentItemRow rootItem,
        List<AgentItemRow> descendants,
        IReadOnlyList<string> keys,
        int maxGroups,
        int? maxDepth,
        int maxItems,
        BoundedDescendantTraversalResult<AgentItemRow> traversal,
        bool limitedPreviewFiltered,
        IReadOnlyList<string> readers)
    {
        // Both lookups do a read per item, so each runs only when its key was requested; otherwise
        // HasLayout is false and Languages is null.
        bool byLanguage = keys.Contains("language");
        bool byLayout = keys.Contains("hasLayout");
        // Version is each item's own version, which is a version in the requested language because
        // the traversal kept only children with that locale.
        var summary = DescendantGroupSummary.Build(
            descendants.Select(item => new DescendantGroupFacts
            {
                TypeKey = item.TypeKey,
                TemplateName = item.TypeName,
                Version = item.Version,
                HasLayout = byLayout && ItemStubProjectionSupport.HasLayout(item.StoreId, item.Id, item.Locale, VersionOf(item)),
                Languages = byLanguage ? LanguagesWithVersions(item, readers) : null
            }),
            keys,
            maxGroups);

        // Equal to the requested language, because IsExact required the root's locale to match it.
        var requestedLanguage = rootItem.Locale;
        var notes = new List<string>();
        // Notes are added in a fixed order: truncation, then language, then version.
        if (traversal.Truncated)
        {
            notes.Add($"Only the first {maxItems} descendants were counted, so every count is a lower bound. Use maxDepth or a narrower root item for exact counts.");
        }

        if (byLanguage)
        {
            notes.Add("An item counts once in every language it has a version in, so group counts can add up to more than totalItems. language null = no version in any language you can read.");
        }

        if (keys.Contains("version"))
        {
            notes.Add($"version is the latest version number in {requestedLanguage}; 0 means the item has no version in {requestedLanguage}.");
        }

        // As in listing mode, TotalFound uses the summarised count after preview filtering and the
        // traversal count otherwise.
        var result = new GetDescendantsGroupedResponse
        {
            RootItemId = rootItem.Id,
            RootPath = rootItem.Path,
            Language = requestedLanguage,
            MaxDepth = maxDepth,
            MaxItems = maxItems,
            GroupBy = keys,
            TotalItems = summary.TotalItems,
            TotalFound = limitedPreviewFiltered ? summary.TotalItems : traversal.TotalFound,
            TotalFoundIsLowerBound = traversal.Truncated,
            Truncated = traversal.Truncated,
            GroupCount = summary.GroupCount,
            ReturnedGroupCount = summary.Groups.Count,
            OtherGroupCount = summary.OtherGroupCount,
            OtherCount = summary.OtherCount,
            Groups = summary.Groups,
            Notes = notes.Count > 0 ? notes : null
        };

        // When not truncated, the message reports the total item and group counts from the
        // summary.
        var message = traversal.Truncated
            ? $"Counted the first {maxItems} descendants only (traversal truncated); counts are lower bounds. Use maxDepth or a narrower root item."
            : $"Counted {summary.TotalItems} descendant item(s) in {summary.GroupCount} group(s).";

        return new ToolCallResult
        {
            Message = message,
            Json = JsonConvert.SerializeObject(result)
        };
    }

    /// <summary>
    /// Languages the item has at least one version in that every reader may read. A missing language
    /// inventory yields no languages.
    /// </summary>
    private static IReadOnlyList<string> LanguagesWithVersions(AgentItemRow item, IReadOnlyList<string> readers)
    {
        // A null locale list gives no languages, and blank locales are skipped. A locale is kept
        // only if every reader may read the item in it at version 0; with an empty reader list,
        // All is true, so every non-blank locale is kept.
        return (ContractAgentReads.LocalesOf(item.StoreId, item.Id) ?? Array.Empty<string>())
            .Where(locale => !string.IsNullOrWhiteSpace(locale) &&
                             readers.All(reader => AgentAccess.MayReadAs(item.StoreId, item.Id, locale, 0, reader)))
            .ToList();
    }

    /// <summary>
    /// Maps a version of 0 or less to null: 3 gives 3, 0 gives null.
    /// </summary>
    private static int? VersionOf(AgentItemRow item)
        => item.Version > 0 ? item.Version : null;

    private static bool HasAccess(AgentItemRow item, IReadOnlyList<string> readers)
        => AgentToolReadGate.MayReadAll(item, readers);

    /// <summary>
    /// Store and language compare ordinally, so case matters. A Guid.Empty id or a negative version
    /// always fails. A requested version of 0 accepts any nonnegative version: requesting 0 with
    /// item version 4 passes, while requesting 2 with item version 4 fails.
    /// </summary>
    private static bool IsExact(AgentItemRow? item, string store, Guid id, string language, int requestedVersion)
        => item is not null &&
           id != Guid.Empty &&
           item.Id == id &&
           string.Equals(item.StoreId, store, StringComparison.Ordinal) &&
           string.Equals(item.Locale, language, StringComparison.Ordinal) &&
           item.Version >= 0 &&
           (requestedVersion == 0 || item.Version == requestedVersion);

    /// <summary>
    /// Listing-mode response, serialised with the camelCase names given in JsonProperty.
    /// </summary>
    private sealed class GetDescendantsResponse
    {
        [JsonProperty("rootItemId")]
        public Guid RootItemId { get; set; }

        [JsonProperty("rootPath")]
        public string? RootPath { get; set; }

        [JsonProperty("maxDepth")]
        public int? MaxDepth { get; set; }

        [JsonProperty("maxItems")]
        public int MaxItems { get; set; }

        [JsonProperty("returnedCount")]
        public int ReturnedCount { get; set; }

        [JsonProperty("totalFound")]
        public int TotalFound { get; set; }

        [JsonProperty("totalFoundIsLowerBound")]
        public bool TotalFoundIsLowerBound { get; set; }

        [JsonProperty("truncated")]
        public bool Truncated { get; set; }

        /// <summary>
        /// Projected stubs, each carrying its own coordinate fields.
        /// </summary>
        [JsonProperty("items")]
        public List<JObject> Items { get; set; }
    }

    /// <summary>
    /// Counting-mode response; groups and the other-group totals come directly from
    /// DescendantGroupSummary.Build.
    /// </summary>
    private sealed class GetDescendantsGroupedResponse
    {
        [JsonProperty("rootItemId")]
        public Guid RootItemId { get; set; }

        [JsonProperty("rootPath")]
        public string? RootPath { get; set; }

        [JsonProperty("language")]
        public string? Language { get; set; }

        [JsonProperty("maxDepth")]
        public int? MaxDepth { get; set; }

        [JsonProperty("maxItems")]
        public int MaxItems { get; set; }

        [JsonProperty("groupBy")]
        public IReadOnlyList<string> GroupBy { get; set; }

        [JsonProperty("totalItems")]
        public int TotalItems { get; set; }

        [JsonProperty("totalFound")]
        public int TotalFound { get; set; }

        [JsonProperty("totalFoundIsLowerBound")]
        public bool TotalFoundIsLowerBound { get; set; }

        [JsonProperty("truncated")]
        public bool Truncated { get; set; }

        [JsonProperty("groupCount")]
        public int GroupCount { get; set; }

        [JsonProperty("returnedGroupCount")]
        public int ReturnedGroupCount { get; set; }

        [JsonProperty("otherGroupCount")]
        public int OtherGroupCount { get; set; }

        [JsonProperty("otherCount")]
        public int OtherCount { get; set; }

        [JsonProperty("groups")]
        public List<JObject> Groups { get; set; }

        /// <summary>
        /// Left out of the JSON when there are no notes, because the builder sets it to null in
        /// that case.
        /// </summary>
        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string>? Notes { get; set; }
    }
}
