using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Personalization;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Searches the personalization condition/action catalog of one exact content store and
/// returns actionable rule element details (parameter names, sources and types).
/// </summary>
public class GetPersonalizationElementsFunction : BaseAgentFunction
{
  /// <summary>
  /// Maximum catalog results returned when the caller does not choose a smaller limit.
  /// </summary>
  private const int DefaultCatalogLimit = 25;

  /// <summary>
  /// Maximum catalog results the function will return in one page.
  /// </summary>
  private const int MaximumCatalogLimit = 100;

  /// <summary>
  /// Initializes a new instance of the <see cref="GetPersonalizationElementsFunction"/> class.
  /// </summary>
  public GetPersonalizationElementsFunction(ITraceLog traceLog, IOperationAllowanceStore allowanceStore = null)
    : base(traceLog, allowanceStore)
  {
  }

  /// <inheritdoc />
  public override string FunctionName
  {
    get { return "get-personalization-elements"; }
  }

  /// <inheritdoc />
  public override string Description
  {
    get
    {
      return "Searches the personalization condition/action catalog of one content store (store: "
        + "the exact store id of the page being personalized) and returns full definition details, including parameter names, sources and types. To discover definitions, call "
        + "with kind and/or query and page through the results. To resolve definitions you "
        + "already know, pass ids; exact-id lookup takes precedence over search.";
    }
  }

  /// <inheritdoc />
  public override string DefaultFolderName
  {
    get { return "Components"; }
  }

  /// <inheritdoc />
  public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
  {
    return Task.FromResult(new GptFunctionParameters
    {
      type = "object",
      properties = new Dictionary<string, GptFunctionParameter>
      {
        ["store"] = new GptFunctionParameter
        {
          type = "string",
          description = "Required. Exact content store id whose catalog to search: the pageStore of the page being personalized."
        },
        ["ids"] = new GptFunctionParameter
        {
          type = "array",
          items = new ArrayItems { type = "string" },
          description = "Optional personalization definition GUIDs to resolve. Use GUIDs returned by this tool; do not invent them."
        },
        ["kind"] = new GptFunctionParameter
        {
          type = "string",
          Enum = new List<string> { "condition", "action" },
          description = "Optional catalog filter. Omit to search both conditions and actions."
        },
        ["query"] = new GptFunctionParameter
        {
          type = "string",
          description = "Optional case-insensitive search across name, display name, category and rule text."
        },
        ["offset"] = new GptFunctionParameter
        {
          type = "integer",
          default_value = 0,
          description = "Zero-based catalog offset. Ignored for exact ids lookup."
        },
        ["limit"] = new GptFunctionParameter
        {
          type = "integer",
          default_value = DefaultCatalogLimit,
          description = "Maximum catalog results to return (1-100). Ignored for exact ids lookup."
        }
      },
      required = new List<string>
      {
        "store"
      }
    });
  }

  /// <inheritdoc />
  public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
  {
    extendedToolCall.DisplayName = "Read personalization elements";
    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public override async Task<ToolCallResult> ExecuteAsync(
    string args,
    string callId,
    bool isComplete,
    AgentFunctionCallContext context,
    User user = null)
  {
    // Partial streamed calls get no result; only the completed argument text is parsed and acted
    // on.
    if (!isComplete)
    {
      return null;
    }

    // Blank arguments become an empty object so parsing succeeds and the missing store is reported
    // by the store check rather than as a parse failure.
    if (string.IsNullOrWhiteSpace(args))
    {
      args = "{}";
    }

    GetPersonalizationElementsFunctionArgs functionArgs;
    try
    {
      var parsedArgs = JObject.Parse(args);

      // A single id sent as a plain string is wrapped into a one-element array, because the typed
      // args declare ids as a string array and would fail to bind a bare string.
      if (parsedArgs["ids"]?.Type == JTokenType.String)
      {
        parsedArgs["ids"] = new JArray(parsedArgs["ids"]);
      }

      // Parsing the literal null yields no object, so an empty args instance keeps the later
      // checks free of null handling.
      functionArgs = parsedArgs.ToObject<GetPersonalizationElementsFunctionArgs>()
        ?? new GetPersonalizationElementsFunctionArgs();
    }
    catch
    {
      return new ToolCallResult
      {
        Error = "Failed to parse function arguments"
      };
    }

    // Ids are normalized and deduplicated here so blank-only lists fall through to search mode;
    // for example " {ABC} " and "abc" collapse to one id "abc".
    List<string> requestedIds = (functionArgs.Ids ?? Array.Empty<string>())
      .Select(NormalizeRuleElementId)
      .Where(id => !string.IsNullOrEmpty(id))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();

    // Kind is validated before the store is touched, so a bad kind fails fast with an error naming
    // the two allowed values.
    string requestedKind = (functionArgs.Kind ?? string.Empty).Trim().ToLowerInvariant();
    if (requestedKind.Length > 0 && requestedKind != "condition" && requestedKind != "action")
    {
      return new ToolCallResult
      {
        Error = "kind must be either 'condition' or 'action'."
      };
    }

    // Offset and limit reject out-of-range values here, while BuildResult clamps them; the
    // explicit errors tell the caller what was wrong instead of silently paging.
    if (functionArgs.Offset < 0)
    {
      return new ToolCallResult
      {
        Error = "offset must be zero or greater."
      };
    }

    // A null limit passes this check (null compared with zero is false) and later takes the
    // default of 25.
    if (functionArgs.Limit <= 0)
    {
      return new ToolCallResult
      {
        Error = "limit must be greater than zero."
      };
    }

    // The personalization catalog of one exact content store is the only context the names
    // and query text are resolved against.
    string store = functionArgs.Store;
    if (!AgentToolArguments.IsExactStore(store))
    {
      return new ToolCallResult
      {
        Error = AgentToolArguments.StoreRequired("store")
      };
    }

    // Stores without personalization support are refused before the provider is built, so an empty
    // catalog never masquerades as a search with no matches.
    if (!RulesElementProvider.OffersElements(store))
    {
      return new ToolCallResult
      {
        Error = $"Store '{store}' has no personalization conditions or actions: "
          + "get-personalization-elements searches only a store that supports personalization."
      };
    }

    var provider = new RulesElementProvider();

    List<RuleElementDto> elements = await provider.GetElementsAsync(store) ?? new List<RuleElementDto>();

    // The normalized ids and lowercased kind are written back so BuildResult sees the same values
    // that were validated.
    functionArgs.Ids = requestedIds.ToArray();
    functionArgs.Kind = requestedKind;
    PersonalizationElementsResult result = BuildResult(elements, functionArgs);

    return new ToolCallResult
    {
      Json = JsonConvert.SerializeObject(result)
    };
  }

  /// <summary>
  /// Builds the function result from the resolved element catalog and validated arguments.
  /// </summary>
  /// <param name="elements">Resolved personalization elements before paging and filtering.</param>
  /// <param name="functionArgs">Validated function arguments for ids or catalog search.</param>
  /// <returns>Function output containing either exact id matches or a catalog page.</returns>
  internal static PersonalizationElementsResult BuildResult(
    IReadOnlyList<RuleElementDto> elements,
    GetPersonalizationElementsFunctionArgs functionArgs)
  {
    // BuildResult guards its own inputs because it is internal and can be called without
    // ExecuteAsync's validation.
    elements = elements ?? Array.Empty<RuleElementDto>();
    functionArgs = functionArgs ?? new GetPersonalizationElementsFunctionArgs();

    var requestedIds = (functionArgs.Ids ?? Array.Empty<string>())
      .Select(NormalizeRuleElementId)
      .Where(id => !string.IsNullOrEmpty(id))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();

    // Any usable id switches to exact lookup; kind, query, offset and limit are then ignored.
    if (requestedIds.Count > 0)
    {
      return BuildExactIdResult(elements, requestedIds);
    }

    string requestedKind = (functionArgs.Kind ?? string.Empty).Trim();
    string query = (functionArgs.Query ?? string.Empty).Trim();
    // Sorting by kind, category, then display name (falling back to name) gives a stable order, so
    // consecutive offsets page through the same sequence.
    List<RuleElementDto> matchingElements = elements
      .Where(element => element != null)
      .Where(element => requestedKind.Length == 0
        || string.Equals(element.Kind, requestedKind, StringComparison.OrdinalIgnoreCase))
      .Where(element => query.Length == 0 || MatchesQuery(element, query))
      .OrderBy(element => element.Kind ?? string.Empty, StringComparer.OrdinalIgnoreCase)
      .ThenBy(element => element.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
      .ThenBy(element => element.DisplayName ?? element.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
      .ToList();

    int offset = Math.Max(0, functionArgs.Offset ?? 0);
    // Limit is clamped to 1..100; for example 500 becomes 100 and a missing limit becomes 25.
    int limit = Math.Min(MaximumCatalogLimit, Math.Max(1, functionArgs.Limit ?? DefaultCatalogLimit));
    List<RuleElementDto> page = matchingElements
      .Skip(offset)
      .Take(limit)
      .ToList();

    return new PersonalizationElementsResult
    {
      Elements = page,
      MissingIds = new List<string>(),
      Total = matchingElements.Count,
      Offset = offset,
      Limit = limit,
      HasMore = offset + page.Count < matchingElements.Count
    };
  }

  /// <summary>
  /// Resolves exact personalization element ids while preserving caller ordering.
  /// </summary>
  /// <param name="elements">The available personalization elements.</param>
  /// <param name="requestedIds">Normalized element ids requested by the caller.</param>
  /// <returns>A result containing found elements and missing ids.</returns>
  private static PersonalizationElementsResult BuildExactIdResult(
    IReadOnlyList<RuleElementDto> elements,
    IReadOnlyList<string> requestedIds)
  {
    var elementsById = new Dictionary<string, RuleElementDto>(StringComparer.OrdinalIgnoreCase);
    // Catalog ids go through the same normalization as requested ids so braces and case never
    // prevent a match.
    foreach (RuleElementDto element in elements)
    {
      if (element == null)
      {
        continue;
      }

      string elementId = NormalizeRuleElementId(element.Id);
      // When two catalog entries share an id, the first one wins.
      if (string.IsNullOrEmpty(elementId) || elementsById.ContainsKey(elementId))
      {
        continue;
      }

      elementsById[elementId] = element;
    }

    var found = new List<RuleElementDto>();
    var missing = new List<string>();
    // Results follow the caller's id order, not catalog order; unmatched ids are reported in
    // normalized form.
    foreach (string id in requestedIds)
    {
      if (elementsById.TryGetValue(id, out RuleElementDto element))
      {
        found.Add(element);
      }
      else
      {
        missing.Add(id);
      }
    }

    return new PersonalizationElementsResult
    {
      Elements = found,
      MissingIds = missing,
      Total = found.Count,
      Offset = 0,
      Limit = requestedIds.Count,
      HasMore = false
    };
  }

  /// <summary>
  /// Normalizes personalization ids to the lower-invariant GUID format used in XML catalogs.
  /// </summary>
  /// <param name="id">The caller-supplied id.</param>
  /// <returns>The normalized id, or an empty string when the input is blank.</returns>
  private static string NormalizeRuleElementId(string id)
  {
    // Only surrounding whitespace and braces are removed; hyphens are kept, so "{A-B}" becomes
    // "a-b".
    return (id ?? string.Empty).Trim().Trim('{', '}').ToLowerInvariant();
  }

  /// <summary>
  /// Determines whether one personalization element matches a catalog search text.
  /// </summary>
  /// <param name="element">The element to test.</param>
  /// <param name="query">Trimmed case-insensitive query text.</param>
  /// <returns><c>true</c> when any searchable field contains the query.</returns>
  private static bool MatchesQuery(RuleElementDto element, string query)
  {
    // The id is searchable too, so a partial GUID in the query finds its element.
    return Contains(element.Id, query)
      || Contains(element.Name, query)
      || Contains(element.DisplayName, query)
      || Contains(element.Category, query)
      || Contains(element.Text, query);
  }

  /// <summary>
  /// Performs a null-safe case-insensitive substring test.
  /// </summary>
  /// <param name="value">Field value to search.</param>
  /// <param name="query">Query text.</param>
  /// <returns><c>true</c> when <paramref name="value"/> contains <paramref name="query"/>.</returns>
  private static bool Contains(string value, string query)
  {
    // An empty query would match every field, but callers skip this test when the query is blank.
    return (value ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Output envelope for personalization element discovery and resolution.
  /// </summary>
  [PreserveNames]
  internal class PersonalizationElementsResult
  {
    /// <summary>
    /// Gets or sets the elements returned by exact id lookup or catalog search.
    /// </summary>
    [JsonProperty("elements")]
    public List<RuleElementDto> Elements { get; set; }

    /// <summary>
    /// Gets or sets requested ids that were not found in exact id lookup mode.
    /// </summary>
    [JsonProperty("missingIds")]
    public List<string> MissingIds { get; set; }

    /// <summary>
    /// Gets or sets the number of matching catalog elements before paging.
    /// </summary>
    [JsonProperty("total")]
    public int Total { get; set; }

    /// <summary>
    /// Gets or sets the zero-based catalog offset used for this result.
    /// </summary>
    [JsonProperty("offset")]
    public int Offset { get; set; }

    /// <summary>
    /// Gets or sets the maximum catalog rows requested for this result.
    /// </summary>
    [JsonProperty("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// Gets or sets whether another catalog page is available.
    /// </summary>
    [JsonProperty("hasMore")]
    public bool HasMore { get; set; }
  }

  /// <summary>
  /// Strongly typed argument payload for personalization element discovery.
  /// </summary>
  public class GetPersonalizationElementsFunctionArgs
  {
    /// <summary>
    /// Exact content store id whose personalization catalog is searched (required).
    /// </summary>
    [JsonProperty("store")]
    public string Store { get; set; }

    /// <summary>
    /// Optional personalization definition GUIDs to resolve.
    /// </summary>
    [JsonProperty("ids")]
    public string[] Ids { get; set; }

    /// <summary>
    /// Optional catalog kind filter: condition or action.
    /// </summary>
    [JsonProperty("kind")]
    public string Kind { get; set; }

    /// <summary>
    /// Optional case-insensitive search query.
    /// </summary>
    [JsonProperty("query")]
    public string Query { get; set; }

    /// <summary>
    /// Zero-based catalog offset for search pagination.
    /// </summary>
    [JsonProperty("offset")]
    public int? Offset { get; set; }

    /// <summary>
    /// Maximum catalog rows to return during search.
    /// </summary>
    [JsonProperty("limit")]
    public int? Limit { get; set; }
  }
}
