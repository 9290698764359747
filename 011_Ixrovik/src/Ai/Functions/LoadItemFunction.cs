/*
 * Implements the "load-item" agent tool in two parts. LoadItemArgumentsContract validates the raw
 * JSON into one exact coordinate made of store, item GUID, language and version. LoadItemFunction
 * uses that coordinate to look the item up, confirms that what came back matches the request, and
 * applies the read gate plus, for limited-preview users, an extra authorization filter. It then
 * pushes a "load-item" message with an ItemDescriptor to the caller's session over websockets.
 * Each rejection returns a ToolCallResult error with a fixed short text, and the JSON reply echoes
 * the resolved coordinate.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Wire contract for load-item tool calls (`LoadItemFunction`). Coordinate version 1.
///
/// INVARIANTS
///   - Required JSON fields: `coordinateVersion`, `store`, `itemId`, `language`, `version`.
///   - `version` 0 means "latest version of this item"; any positive value is a specific version.
/// </summary>
public static class LoadItemArgumentsContract
{
    /// <summary>
    /// Same text as LoadItemFunction.FunctionName.
    /// </summary>
    public const string ToolName = "load-item";
    /// <summary>
    /// The only coordinateVersion TryParse accepts; it is also written into the LoadItemResult
    /// JSON.
    /// </summary>
    public const int CurrentCoordinateVersion = 1;

    public sealed class Arguments
    {
        [JsonProperty("coordinateVersion")]
        public int CoordinateVersion { get; set; }

        [JsonProperty("store")]
        public string Store { get; set; }

        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Parses strict JSON into <see cref="Arguments"/>. Returns false with a short reason
    /// when the payload is malformed or incomplete. Never logs the raw payload.
    /// </summary>
    public static bool TryParse(string json, out Arguments parsed, out string error)
    {
        // Both outputs are reset first, so parsed stays null on every false return and error stays
        // null on success.
        parsed = null;
        error = null;

        Newtonsoft.Json.Linq.JObject obj;
        try
        {
            // Every parse failure ends in the same generic error. That covers invalid JSON, a
            // top-level array or scalar, a null string, and a property name that appears twice;
            // DuplicatePropertyNameHandling.Error makes the repeat throw instead of letting the
            // last value win.
            obj = Newtonsoft.Json.Linq.JObject.Parse(json, new Newtonsoft.Json.Linq.JsonLoadSettings
            {
                DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error
            });
        }
        catch
        {
            error = "Load item requires one versioned coordinate object";
            return false;
        }

        // The token must be a JSON integer, so "1" as a string or 1.0 as a float is refused even
        // though its value is 1. An integer too large for long fails TryParse and is refused as
        // well.
        if (obj["coordinateVersion"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer
            || !long.TryParse((string)obj["coordinateVersion"], out var coordinateVersion)
            || coordinateVersion != CurrentCoordinateVersion)
        {
            error = "coordinateVersion 1 is required; legacy load-item arguments are inactive";
            return false;
        }

        // Non-string tokens become null and fail the check. Store must be non-blank, at most 450
        // characters, and free of leading or trailing whitespace and NUL characters. It is kept
        // exactly as sent and never trimmed, because the lookup result is later compared with it
        // ordinally.
        var store = obj["store"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)obj["store"] : null;
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
        {
            error = "An exact content store identity is required";
            return false;
        }

        // Same exactness rules for language, with a 50-character limit; the wildcard "*" is
        // refused, so a single language is always addressed.
        var language = obj["language"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)obj["language"] : null;
        if (string.IsNullOrWhiteSpace(language) || language.Length > 50
            || language == "*" || language != language.Trim() || language.IndexOf('\0') >= 0)
        {
            error = "An exact item language is required";
            return false;
        }

        // Any form Guid.TryParse accepts is allowed, but ItemId is re-emitted in lowercase
        // hyphenated "D" form, so braced and bare inputs for the same GUID yield the same ItemId.
        // Surrounding whitespace fails instead of being trimmed.
        var itemIdStr = obj["itemId"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)obj["itemId"] : null;
        if (string.IsNullOrWhiteSpace(itemIdStr) || itemIdStr != itemIdStr.Trim() ||
            !Guid.TryParse(itemIdStr, out var itemGuid) || itemGuid == Guid.Empty)
        {
            error = "A non-empty item GUID is required";
            return false;
        }

        // The range check runs on a long, so values above int.MaxValue are refused instead of
        // wrapping. 0 means latest, while 3 pins version 3.
        if (obj["version"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer
            || !long.TryParse((string)obj["version"], out var versionLong)
            || versionLong < 0
            || versionLong > int.MaxValue)
        {
            error = "Version must be a nonnegative integer (0 means latest)";
            return false;
        }

        parsed = new Arguments
        {
            CoordinateVersion = CurrentCoordinateVersion,
            Store = store,
            ItemId = itemGuid.ToString("D"),
            Language = language,
            Version = (int)versionLong
        };
        return true;
    }
}

/// <summary>
/// Tool the agent calls to put an item on the user's screen. Resolves the exact coordinate,
/// checks read access, then sends the load command to the calling user's editor session,
/// which opens the exact store at latest or a pinned version.
///
/// INVARIANTS
///   - <see cref="ExecuteAsync"/> returns null while the tool call is still streaming (ToolCallResult null means "skip").
///   - The caller's session scopes both limited-preview filtering and websocket routing.
/// </summary>
public class LoadItemFunction : BaseAgentFunction
{
    /// <summary>
    /// Used only for the limited-preview filter in ExecuteAsync.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;

    public LoadItemFunction(Ixrovik.ITraceLog traceLog, IAgentAccessService agentAccessService) : base(traceLog)
    {
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "load-item";

    public override string Description =>
        "Asks the user's editor to open one exact content coordinate. Provide coordinateVersion 1, the exact store, item ID, language and version (0 means the latest version). The editor opens it immediately when the user is following along; if the user is busy editing another item it shows a toast with an Open action instead. Not needed after create-item: that result already offers an Open button.";

    public override string DefaultFolderName => "Content";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                { "coordinateVersion", new GptFunctionParameter { type = "integer", description = "Required coordinate contract version. Must be 1." } },
                { "store", new GptFunctionParameter { type = "string", description = "Required exact content store identity. Never infer this from the current editor." } },
                { "itemId", new GptFunctionParameter { type = "string", description = "The ID (GUID) of the item to load" } },
                { "language", new GptFunctionParameter { type = "string", description = "Required exact language/locale of the item to load." } },
                { "version", new GptFunctionParameter { type = "integer", description = "Required nonnegative version of the item to load. Use 0 for latest." } }
            },
            required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
        });
    }

    /// <summary>
    /// Read gate for loading. Delegates to <see cref="AgentToolReadGate"/>.
    /// </summary>
    private static bool CanRead(AgentItemRow item, AgentFunctionCallContext context, User executionUser)
    {
        // Readers are gathered from both the call context and the executing user, and MayReadAll
        // over them decides access.
        var siblingReaders = AgentToolReadGate.SiblingReadersOf(context, executionUser);
        return AgentToolReadGate.MayReadAll(item, siblingReaders);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // Returns null while the arguments are still streaming; only the complete call is
        // executed.
        if (!isComplete)
            return null;

        // Blank args are refused here with the same text TryParse gives for unparseable JSON.
        if (string.IsNullOrWhiteSpace(args))
            return new ToolCallResult { Error = "Load item requires one versioned coordinate object" };

        if (!LoadItemArgumentsContract.TryParse(args, out var parsed, out var parseError))
            return new ToolCallResult { Error = parseError };

        // Cannot throw: TryParse already validated ItemId and rewrote it in "D" form.
        var itemId = Guid.Parse(parsed.ItemId);
        // This text form is what the message and the JSON result report; the descriptor sent to
        // the editor uses item.Id.ToString() instead.
        var itemIdText = ContentIdFormat.Braced(itemId);
        var item = ContractAgentReads.Describe(parsed.Store, itemId, parsed.Language, parsed.Version);
        // The item must match the request exactly: same id, ordinal-equal store and language, a
        // nonnegative version, and, when a version was pinned, that same version. With version 0
        // any returned version is accepted. For example, a request for 0 with the item at 7 loads
        // version 7, while a request for 5 with the item at 7 is "not found".
        if (item == null || item.Id != itemId
            || !string.Equals(item.Store, parsed.Store, StringComparison.Ordinal)
            || !string.Equals(item.Language, parsed.Language, StringComparison.Ordinal)
            || item.Version < 0 || (parsed.Version > 0 && item.Version != parsed.Version))
            return new ToolCallResult { Error = "Item not found at the exact requested coordinate" };

        // The read gate runs only after the coordinate is confirmed, so a missing item reports
        // "not found" and an unreadable one reports "Access denied".
        if (!CanRead(item, context, user))
            return new ToolCallResult { Error = "Access denied" };

        // Database carries the store identity. This one descriptor is both the input to the
        // limited-preview filter and the websocket payload.
        var itemDescriptor = new ItemDescriptor
        {
            Id = item.Id.ToString(),
            Name = item.Name,
            Path = item.Path,
            Version = item.Version,
            Language = item.Language,
            Database = item.Store
        };

        // Extra filter that applies only to limited-preview users; an empty filtered result means
        // the single item is outside their allowed set.
        if (context?.Session?.User?.IsLimitedPreviewUser == true)
        {
            var allowedItems = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);
            if (!allowedItems.Any())
                return new ToolCallResult { Error = "Access denied - item is not in review scope for limited preview user" };
        }

        // Only the send and the building of the result sit inside this try; exceptions from the
        // lookup, read gate or filter above are not caught here.
        try
        {
            // Routed to the calling user's session. Per the tool description, the editor may open
            // the item at once or offer an Open action.
            await Websockets.SendMessageToUserSession(context?.Session, "load-item", itemDescriptor);

            // The JSON reports the resolved coordinate, so a latest (0) request comes back with
            // the concrete version found in ItemVersion.
            return new ToolCallResult
            {
                Message = $"Load item command sent for item: {item.Name} ({itemIdText})",
                Json = JsonConvert.SerializeObject(new Ixrovik.Models.LoadItemResult
                {
                    CoordinateVersion = LoadItemArgumentsContract.CurrentCoordinateVersion,
                    Command = "load-item",
                    ItemId = itemIdText,
                    ItemName = item.Name,
                    ItemPath = item.Path,
                    Store = item.Store,
                    ItemLanguage = item.Language,
                    ItemVersion = item.Version
                })
            };
        }
        catch (Exception ex)
        {
            // The send failure is logged and returned with the exception message instead of
            // propagating.
            TraceLog.Error<LoadItemFunction>("Error sending load-item command via websocket", ex);

            return new ToolCallResult
            {
                Error = $"Failed to send load-item command: {ex.Message}"
            };
        }
    }
}
