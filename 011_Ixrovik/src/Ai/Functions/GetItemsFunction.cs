/*
 * Serves the agent's "get-items" tool, which reads content items named by exact store, id, locale
 * and version and returns their identities plus any requested field values. The arguments are
 * parsed by the argument contract and the field list is normalized. Each coordinate is looked up
 * and kept only if the returned item matches it exactly. Survivors then pass the sibling read gate
 * and, for limited preview users, the access service filter. Whatever remains goes to the payload
 * writer, which receives an editor payload cap of 49152 bytes (48 × 1024).
 */
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions;

public class GetItemsFunction : BaseAgentFunction
{
    /// <summary>
    /// Used only for limited preview sessions, to filter items down to those the access service
    /// authorizes.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;
    /// <summary>
    /// Built once per function instance and reused for every call; it does all the JSON shaping of
    /// the response.
    /// </summary>
    private readonly GetItemsPayloadWriter _payloadWriter;

    /// <summary>
    /// When no extensions are passed, the constructor asks the service locator for them. If the
    /// locator has no provider or no registration, the writer receives null.
    /// </summary>
    public GetItemsFunction(
        ITraceLog traceLog,
        IEditorItemModelBuilder editorItemModelBuilder,
        IAgentAccessService agentAccessService,
        ISchemaRestrictionGuard schemaRestrictionGuard,
        AgentLookupOptions lookupOptions = null,
        IContentExtensions extensions = null)
        : base(traceLog)
    {
        _agentAccessService = agentAccessService;
        _payloadWriter = new GetItemsPayloadWriter(
            editorItemModelBuilder,
            schemaRestrictionGuard,
            lookupOptions,
            extensions ?? ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions);
    }

    public override string FunctionName => "get-items";

    /// <summary>
    /// This text and the parameter descriptions below are the only guidance the model gets. The
    /// limits they state (100 items, 48 KB, version 0 meaning latest) should stay in step with the
    /// argument contract and the payload options.
    /// </summary>
    public override string Description => "Returns exact item identities and requested fields. Requires coordinateVersion:1 and items:[{store,id,language,version}], with explicit store and locale; version 0 selects latest. At most 100 items per call: batch larger reads. Paths and legacy descriptors are inactive: resolve paths via search first. Omitted fields returns identities only. Keep compact:true for reading values or preparing edits; request only needed fields. Wildcard/system/full-metadata reads can be large. Full metadata is capped, with truncated:true on affected items. Component-tree fields are omitted; use get-page-content for components. Field values are shown in the canonical spelling edit-fields takes back (true/false, ISO 8601 dates, ixrovik:entry/... references, JSON links, images and lists).";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Only coordinateVersion and items are required. The default_value entries for
    /// includeSystemFields and compact match the defaults in GetItemsPayloadOptions.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["coordinateVersion"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Required contract version: 1."
                },
                ["items"] = new GptFunctionParameter
                {
                    type = "array",
                    items = new ArrayItems
                    {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                            ["store"] = new() { type = "string", description = "Exact store identity." },
                            ["id"] = new() { type = "string", description = "Non-empty item GUID." },
                            ["language"] = new() { type = "string", description = "Exact locale; no wildcard." },
                            ["version"] = new() { type = "integer", description = "Nonnegative version; 0 selects latest." }
                        },
                        required = new List<string> { "store", "id", "language", "version" }
                    },
                    description = "Nonempty array of at most 100 exact store-qualified coordinates; a call with more is refused and nothing is read, so ask in batches of at most 100. Mixed stores are allowed."
                },
                ["fields"] = new GptFunctionParameter
                {
                    type = "array",
                    items = new ArrayItems { type = "string" },
                    description = "Optional array of field names or field IDs to retrieve. Select only fields needed for the task; omitted fields returns identities only. '*' retrieves all fields and is reserved for tasks that require inspecting every field or discovering unknown field names. For discovery, keep compact:true and includeSystemFields:false, then narrow subsequent reads. Applying a setting to all fields does not itself require reading every field."
                },
                ["includeSystemFields"] = new GptFunctionParameter
                {
                    type = "boolean",
                    description = "Optional. Include system fields (names starting with '__') only when the task requires their values, and request those fields explicitly in fields. Defaults to false. Avoid combining true with fields:['*']; this includes many unrelated standard fields. With compact:false, system fields are returned without descriptor and formatInstructions.",
                    default_value = false
                },
                ["compact"] = new GptFunctionParameter
                {
                    type = "boolean",
                    description = "Optional. Defaults to true: returns basic item identity and requested field names/values. Keep true for reading configuration, comparing values, and preparing edits. Set false only when field editor metadata such as type, write permissions, or the options of an enhanced droplist is required, and select specific fields. Full metadata output is capped at about 48 KB per call; an item whose fields did not fit is returned with truncated:true, omittedFieldCount and guidance, so read fewer items or fewer fields in that case.",
                    default_value = true
                },
                ["includeEmptyFields"] = new GptFunctionParameter
                {
                    type = "boolean",
                    description = "Optional. When false, omits requested fields whose value is empty. Defaults to true with compact:true and to false with compact:false. Prefer false for broad compact discovery when empty fields are irrelevant; keep true when checking whether a specific field is empty or discovering all field names. Pass true explicitly with compact:false to get editor metadata for an empty field."
                }
            },
            required = new List<string> { "coordinateVersion", "items" }
        });
    }

    /// <summary>
    /// The checks run in order and each one can end the call with an Error result: arguments, then
    /// lookup, then read gate, then preview-user authorization. The first check that leaves no
    /// items decides which error message is returned.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        // Returning null while arguments are still streaming means nothing is parsed or read until
        // the whole payload has arrived.
        if (!isComplete)
            return null;

        if (string.IsNullOrWhiteSpace(args))
            return new ToolCallResult { Error = "Invalid arguments: expected a JSON object payload." };

        if (!GetItemsArgumentsContract.TryParse(args, out var getItemsArgs, out var contractError))
            return new ToolCallResult { Error = contractError };

        var requestedFields = NormalizeRequestedFields(getItemsArgs.Fields);
        // The empty-field choice depends on both the explicit flag and compact, so it is resolved
        // once here, before any item is read.
        var includeEmptyFields = GetItemsResponsePolicy.ResolveIncludeEmptyFields(
            getItemsArgs.IncludeEmptyFields,
            getItemsArgs.Compact);

        var items = new List<AgentItemRow>();
        foreach (var itemArgs in getItemsArgs.Items)
        {
            // Guid.Parse throws on a string that is not a GUID. The loop therefore relies on the
            // parsed arguments holding a well-formed id.
            var itemIdGuid = Guid.Parse(itemArgs.ItemId);
            var item = ContractAgentReads.Describe(itemArgs.Store, itemIdGuid, itemArgs.Language, itemArgs.Version);

            // A looked-up item is kept only if its id, store and locale match the request
            // ordinally. A requested version of 0 or less accepts whatever nonnegative version
            // comes back. For example, version 0 accepts a returned version 7, while version 3
            // accepts only a returned version 3. Non-matching or null lookups are dropped
            // silently.
            if (item != null
                && item.Id == itemIdGuid
                && string.Equals(item.StoreId, itemArgs.Store, StringComparison.Ordinal)
                && string.Equals(item.Locale, itemArgs.Language, StringComparison.Ordinal)
                && item.Version >= 0
                && (itemArgs.Version <= 0 || item.Version == itemArgs.Version))
                items.Add(item);
        }

        // This error means no coordinate resolved. The later messages mean items existed but were
        // filtered out by access checks.
        if (items.Count == 0)
            return new ToolCallResult { Error = "No valid items found" };

        // The readers are computed once from the context and user, then applied to every item, so
        // an item stays only if all of them may read it.
        var readers = AgentToolReadGate.SiblingReadersOf(context, user);
        items = items
            .Where(item => AgentToolReadGate.MayReadAll(item, readers))
            .ToList();

        if (items.Count == 0)
            return new ToolCallResult { Error = "No items found - access denied" };

        if (context?.Session?.User?.IsLimitedPreviewUser == true)
        {
            // Descriptors are sent for authorization and matched back by value rather than by
            // reference.
            var processedDescriptors = items.Select(item => item.ToItemDescriptor()).ToList();
            var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(processedDescriptors);
            // An item survives only if some authorized descriptor has the same GUID, store, locale
            // and version. The descriptor id is parsed as a GUID, so differences in its string
            // formatting do not matter. If the service returns null, every item is removed.
            items = items
                .Where(item => authorizedDescriptors != null && authorizedDescriptors.Any(d =>
                    d != null &&
                    Guid.TryParse(d.Id, out var itemGuid) &&
                    itemGuid == item.Id &&
                    d.Database == item.StoreId &&
                    d.Language == item.Locale &&
                    d.Version == item.Version))
                .ToList();

            if (items.Count == 0)
                return new ToolCallResult { Error = "No items found - access denied for limited preview user" };
        }

        // PreserveJsonPropertyNames keeps the writer's property names unchanged in the result.
        return new ToolCallResult
        {
            Json = await _payloadWriter.WriteAsync(items, new GetItemsPayloadOptions
            {
                Fields = requestedFields,
                IncludeSystemFields = getItemsArgs.IncludeSystemFields,
                Compact = getItemsArgs.Compact,
                IncludeEmptyFields = includeEmptyFields,
                MaxEditorPayloadBytes = 49152L
            }),
            PreserveJsonPropertyNames = true
        };
    }

    /// <summary>
    /// Accepts either an array or a single token, and a null or missing token yields an empty
    /// array. Blank entries are skipped, and duplicates are removed case-insensitively with the
    /// first spelling kept. For example, ["Title", "title", " "] becomes ["Title"].
    /// </summary>
    private static string[] NormalizeRequestedFields(JToken fieldsToken)
    {
        if (fieldsToken == null || fieldsToken.Type == JTokenType.Null)
            return Array.Empty<string>();

        var fields = new List<string>();

        if (fieldsToken is JArray fieldsArray)
        {
            foreach (var token in fieldsArray)
            {
                var fieldIdentifier = ExtractFieldIdentifier(token);
                if (!string.IsNullOrWhiteSpace(fieldIdentifier))
                    fields.Add(fieldIdentifier);
            }
        }
        else
        {
            var singleField = ExtractFieldIdentifier(fieldsToken);
            if (!string.IsNullOrWhiteSpace(singleField))
                fields.Add(singleField);
        }

        return fields
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A string token is returned as is. An object is searched for the keys name, id, field and
    /// value in that order, and the first non-blank one wins, so {"id":"x","name":" "} yields "x".
    /// Numbers, booleans and other token types yield null and are then skipped.
    /// </summary>
    private static string ExtractFieldIdentifier(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null)
            return null;

        if (token.Type == JTokenType.String)
            return token.Value<string>();

        if (token is JObject obj)
        {
            foreach (var key in new[] { "name", "id", "field", "value" })
            {
                var candidate = obj[key]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate;
            }
        }

        return null;
    }
}

/// <summary>
/// Carries one call's output settings to the payload writer. The property defaults match the schema
/// defaults, so a caller that sets nothing gets compact output with empty fields included.
/// </summary>
internal sealed class GetItemsPayloadOptions
{
    public string[] Fields { get; set; } = Array.Empty<string>();
    public bool IncludeSystemFields { get; set; }
    public bool Compact { get; set; } = true;
    public bool IncludeEmptyFields { get; set; } = true;
    public long? MaxEditorPayloadBytes { get; set; }
}
