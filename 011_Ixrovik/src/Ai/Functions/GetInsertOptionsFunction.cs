/*
 * Answers the get-insertoptions agent tool call by returning, as JSON, the types that can be
 * created under one parent item. Arguments are parsed first, then the store is checked, then
 * Locate finds the parent and the read gate is applied, and then limited-preview users get a scope
 * check through the access service. Each of these steps returns an error result and stops the
 * call. Locate chooses its lookup from whether a GUID, a language and a version were given. Only
 * after all checks pass are the options read and projected to display name, type key, icon URL,
 * thumbnail URL and branch flag.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function to get insert options for an item - returns templates and branches that can be used to create child items.
/// Exposes typeKey and iconUrl so that callers can pass typeKey directly to create-item's templateId parameter.
/// </summary>
public class GetInsertOptionsFunction : BaseAgentFunction
{
    /// <summary>
    /// Used only for limited-preview users, to confirm the located parent is in their review scope.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;

    public GetInsertOptionsFunction(Ixrovik.ITraceLog traceLog, IAgentAccessService agentAccessService)
        : base(traceLog)
    {
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "get-insertoptions";

    public override string Description => "Returns the available insert options (templates and branches) for a specific item, each with the typeKey that create-item takes. These are the types that can be used to create child items.";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Only store and itemId are required; language and version may be left out and are then
    /// defaulted by the arguments contract and Locate.
    /// </summary>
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
                    description = "Required. Exact content store id of the item, as its rows name it under 'store'."
                },
                ["itemId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "The ID (GUID) or item path of the parent to get insert options for: the types that can be created directly under it. Pass a store root (get-items or the agent context names it) to see what can be created at the top of the store"
                },
                ["language"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional. Language of the item (defaults to the store's default language)"
                },
                ["version"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Optional. Version of the item (0 for latest, defaults to latest)"
                }
            },
            required = new List<string> { "store", "itemId" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // No result is produced until the call is complete, so partial arguments are never parsed.
        if (!isComplete)
        {
            return null;
        }

        if (!GetInsertOptionsArgumentsContract.TryParse(args, out var parsedArgs, out var error))
        {
            return new ToolCallResult { Error = error };
        }

        var store = parsedArgs.Store;

        if (!ContractAgentReads.StorePublishesBrowse(store))
        {
            return new ToolCallResult { Error = AgentToolArguments.StoreNotRegistered(store) };
        }

        var item = Locate(store, parsedArgs.ItemId, parsedArgs.Language, parsedArgs.Version, out var refusal);
        // The refusal from Locate is passed on only when no item was found, so an item hidden by
        // the read gate gives no path detail.
        if (item is null || !AgentToolReadGate.MayRead(item, context, user))
        {
            // Everything that withholds the item answers exactly as when it does not exist.
            return new ToolCallResult { Error = ContractAgentReads.NotFound("Item not found", item is null ? refusal : null) };
        }

        // This scope check runs after the general read gate, so a limited-preview user must pass
        // both; an empty filtered list means the item is denied.
        if (context?.Session?.User?.IsLimitedPreviewUser == true)
        {
            var descriptor = new ItemDescriptor
            {
                Id = ContentIdFormat.Braced(item.Id),
                Language = item.Locale,
                Version = item.Version
            };
            var authorized = await _agentAccessService.FilterAuthorizedItems(new[] { descriptor });
            if (!authorized.Any())
            {
                return new ToolCallResult { Error = "Access denied - item is not in review scope for limited preview user" };
            }
        }

        try
        {
            // A version of zero or less is sent as null; for example a located version 0 asks for
            // the options without a version.
            var options = ContractAgentReads.InsertOptionsOf(
                item.StoreId,
                item.Id,
                item.Locale,
                item.Version <= 0 ? null : item.Version);

            // Null and empty are kept apart: null means the store gives no options and is an
            // error, while an empty list is a valid answer of "[]".
            if (options is null)
            {
                return new ToolCallResult { Error = $"Insert options are not available for store '{item.StoreId}'." };
            }

            if (options.Count == 0)
            {
                return new ToolCallResult { Json = "[]" };
            }

            // The property names of this anonymous object become the JSON keys; the thumbnail URL
            // is resolved against the parent's own store.
            var insertOptions = options
                .Select(option => new
                {
                    option.DisplayName,
                    option.TypeKey,
                    IconUrl = ContractStructureReads.AppearanceIconUrl(option.Icon),
                    ThumbnailUrl = ContractStructureReads.AppearanceThumbnailUrl(item.StoreId, option.Thumbnail),
                    option.IsBranch
                })
                .ToList();

            return new ToolCallResult { Json = Newtonsoft.Json.JsonConvert.SerializeObject(insertOptions) };
        }
        catch (Exception ex)
        {
            // Any failure while reading or projecting is logged, and its message is returned to
            // the caller as the error.
            TraceLog.Error<GetInsertOptionsFunction>("Error getting insert options", ex);
            return new ToolCallResult { Error = "Failed to get insert options: " + ex.Message };
        }
    }

    /// Locates the item by id or path; described rows are accepted only when their
    /// own coordinates agree with the request.
    private static AgentItemRow Locate(string store, string identifier, string language, int version, out ContentPathRefusal refusal)
    {
        // Cleared first because the GUID branches never set it, and callers read it only when the
        // result is null.
        refusal = null;
        // Braces are trimmed so "{guid}" and "guid" both parse; the all-zero GUID is treated as
        // not a GUID and is looked up as a path.
        var hasGuid = Guid.TryParse(identifier.Trim('{', '}'), out var guid) && guid != Guid.Empty;

        // Without a language, the item is found in its default form and, if a version above zero
        // was asked for, read again in that item's own locale at that version; for example version
        // 3 becomes ExactItem(store, item.Id, item.Locale, 3).
        if (language is null)
        {
            var item = hasGuid
                ? ContractAgentReads.ItemById(store, guid)
                : ContractAgentReads.ItemByIdOrPath(store, identifier, out refusal);
            return item != null && version > 0
                ? ContractAgentReads.ExactItem(store, item.Id, item.Locale, version)
                : item;
        }

        // With both a language and a positive version, one exact lookup by GUID or by path is
        // enough.
        if (version > 0)
        {
            return hasGuid
                ? ContractAgentReads.ExactItem(store, guid, language, version)
                : ContractAgentReads.ExactItemByIdOrPath(store, identifier, language, version, out refusal);
        }

        // With a language but no version, the described row is accepted only when its id, store
        // and locale match the request ordinally; for example a row in "EN" does not satisfy a
        // request for "en" and yields null.
        var described = hasGuid
            ? ContractAgentReads.Describe(store, guid, language, 0)
            : ContractAgentReads.ResolvePath(store, identifier, language, out refusal);
        if (described is null
            || hasGuid && described.Id != guid
            || !string.Equals(described.StoreId, store, StringComparison.Ordinal)
            || !string.Equals(described.Locale, language, StringComparison.Ordinal))
        {
            return null;
        }

        return described;
    }
}
