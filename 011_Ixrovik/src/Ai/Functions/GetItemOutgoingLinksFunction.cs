/*
 * Answers the get-item-outgoing-links agent tool call by listing, for each requested item, the
 * items its fields link to. The arguments and the attribute projection are parsed first.
 * Coordinates and paths are then resolved through the read gate, and for limited-preview users the
 * requested items are filtered by the access service. The link service is queried with a per-item
 * limit. For limited-preview users it may fetch up to 200 candidate rows, so that targets removed
 * by authorization can be replaced before the rows are cut to the limit. The result is serialized
 * as JSON with a summary message that reports totals, truncation, completeness and lag.
 * DescriptorKey gives the common key used to match descriptors against what the access service
 * returns.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function to get outgoing item links for one or more items from the link database.
/// </summary>
public class GetItemOutgoingLinksFunction : BaseAgentFunction
{
    /// <summary>
    /// Supplies limit normalization, the projected outgoing-reference query and the lag note
    /// appended to the message.
    /// </summary>
    private readonly LinkDatabaseQueryService _linkDatabaseQueryService;
    /// <summary>
    /// Used only for limited-preview users, once for the requested items and once per item for its
    /// link targets.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;

    public GetItemOutgoingLinksFunction(
        Ixrovik.ITraceLog traceLog,
        LinkDatabaseQueryService linkDatabaseQueryService,
        IAgentAccessService agentAccessService)
        : base(traceLog)
    {
        _linkDatabaseQueryService = linkDatabaseQueryService;
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "get-item-outgoing-links";

    public override string Description => "Returns outgoing item links for the specified item or items from the content store's link information. Accepts item coordinates (items: store, id, language, version) and/or item paths of one store (paths with store). The attributes projection applies only to each target item row; the envelope item names the requested item (id, store, language, version, name, path), while fieldName and targetExists are always included. Row keys are id/name/path (formerly targetId/targetName/targetPath). Unresolved targets emit every requested attribute, using null when unavailable. For limited-preview users, authorization scans at most 200 candidate rows per requested item before applying the requested limit.";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// No property is required here; whether items or paths with a store were supplied is checked
    /// by the arguments contract and the resolver.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["items"] = new GptFunctionParameter
                {
                    type = "array",
                    items = new ArrayItems
                    {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                            ["store"] = new GptFunctionParameter
                            {
                                type = "string",
                                description = "Required. Exact content store id of the item, as its rows name it under 'store'."
                            },
                            ["id"] = new GptFunctionParameter
                            {
                                type = "string",
                                description = "Required. The item GUID."
                            },
                            ["language"] = new GptFunctionParameter
                            {
                                type = "string",
                                description = "Optional. The item language; the store's default language when left out."
                            },
                            ["version"] = new GptFunctionParameter
                            {
                                type = "integer",
                                description = "Optional. The item version; 0 or left out for the latest."
                            }
                        }
                    },
                    description = "Optional array of item coordinates: store and id required, language and version optional."
                },
                ["paths"] = new GptFunctionParameter
                {
                    type = "array",
                    items = new ArrayItems { type = "string" },
                    description = "Optional array of item paths to inspect, spelled as the store spells them."
                },
                ["language"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional default language for path lookups. Defaults to 'en'."
                },
                ["store"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Exact content store id the paths are resolved in; required with paths, not taken without them."
                },
                ["limitPerItem"] = new GptFunctionParameter
                {
                    type = "number",
                    description = "Optional maximum number of outgoing links to return per item. Defaults to 50 and is capped at 200."
                },
                ["attributes"] = ItemStubAttributeMapper.CreateParameter(ItemStubAttributes.OutgoingLinkDefaults)
            }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
    {
        // Nothing is returned until the call is complete, so partial arguments are never parsed.
        if (!isComplete)
        {
            return null;
        }

        if (!ItemLinksArgumentsContract.TryParse(FunctionName, args, out var parsedArgs, out var parseError))
        {
            return new ToolCallResult { Error = parseError };
        }

        // The attributes are checked against the outgoing-link defaults before any lookup, so a
        // bad projection fails without touching the store.
        var attributeResult = ItemStubAttributes.Parse(parsedArgs.Attributes, ItemStubAttributes.OutgoingLinkDefaults);
        if (attributeResult.Error is not null)
        {
            return new ToolCallResult { Error = attributeResult.Error };
        }

        try
        {
            // Coordinates and/or path+store requests are resolved and read-gated here;
            // skipped requests are only reported in the diagnostics.
            var mayRead = AgentToolReadGate.RowGateFor(context, user);
            // Collects reasons for skipped requests; they are shown only when nothing at all
            // resolves.
            var diagnostics = new List<string>();
            var itemIds = ItemLinksArgumentsContract.ResolveRequestedItems(parsedArgs, mayRead, diagnostics);

            // With no readable item left the call fails, listing any reasons joined by "; ", for
            // example "No valid items found (a; b)."
            if (itemIds.Count == 0)
            {
                return new ToolCallResult
                {
                    Error = diagnostics.Count == 0 ? "No valid items found." : $"No valid items found ({string.Join("; ", diagnostics)})."
                };
            }

            // A missing limit becomes 50 before the service normalizes it.
            var limitPerItem = _linkDatabaseQueryService.NormalizeLimit(parsedArgs.LimitPerItem ?? 50);
            var limitedPreview = context?.Session?.User?.IsLimitedPreviewUser == true;
            if (limitedPreview)
            {
                // Requested items outside the user's scope are dropped before querying, so their
                // links are never read.
                itemIds = await FilterAuthorizedRequestedItems(itemIds);
            }

            // Limited-preview users fetch up to 200 candidates per item while others fetch only
            // the limit; for example with a limit of 50, if 30 of the first 200 targets are
            // denied, up to 50 rows can still be returned.
            var queryLimit = limitedPreview ? 200 : limitPerItem;
            var result = await _linkDatabaseQueryService.GetItemOutgoingReferencesProjectedAsync(itemIds, limitPerItem, attributeResult.Attributes, queryLimit, mayRead);

            foreach (var referenceInfo in result)
            {
                if (limitedPreview)
                {
                    // Only rows that carry a descriptor are sent for authorization; rows without
                    // one are kept as they are.
                    var targetDescriptors = referenceInfo.Rows
                        .Select(row => row.AuthorizationDescriptor)
                        .Where(descriptor => descriptor is not null)
                        .ToList();
                    // The access service is not called when there is nothing to check, and the
                    // requested item is passed along with the targets.
                    var authorizedTargets = targetDescriptors.Count == 0
                        ? new List<ItemDescriptor>()
                        : await _agentAccessService.FilterAuthorizedItems(targetDescriptors, referenceInfo.Item);
                    // Keys are compared case-insensitively through DescriptorKey, so a different
                    // GUID format from the access service does not drop a row.
                    var authorizedKeys = authorizedTargets
                        .Select(DescriptorKey)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Filtering before Take keeps the original row order and fills the limit with
                    // the first authorized rows.
                    referenceInfo.Rows = referenceInfo.Rows
                        .Where(row => row.AuthorizationDescriptor is null || authorizedKeys.Contains(DescriptorKey(row.AuthorizationDescriptor)))
                        .Take(limitPerItem)
                        .ToList();
                }
                else
                {
                    // Without authorization filtering, the rows are only cut to the per-item
                    // limit.
                    referenceInfo.Rows = referenceInfo.Rows.Take(limitPerItem).ToList();
                }
            }

            // Totals come from TotalReferenceCount, not from the returned rows; for example a
            // total of 80 with a limit of 50 returns 50 rows and counts that item as truncated.
            var totalReturned = result.Sum(r => r.TotalReferenceCount);
            var retrievedReturned = result.Sum(r => r.Rows.Count);
            var truncatedItemCount = result.Count(r => r.Rows.Count < r.TotalReferenceCount);
            var message = totalReturned == 0
                ? $"No outgoing links found for {result.Count} item(s)."
                : truncatedItemCount > 0
                    ? limitedPreview
                        ? $"Found {totalReturned} outgoing link(s) across {result.Count} item(s); returned {retrievedReturned} after authorization and the limit of {limitPerItem} per item."
                        : $"Found {totalReturned} outgoing link(s) across {result.Count} item(s); returned {retrievedReturned} due to the limit of {limitPerItem} per item."
                    : $"Found {totalReturned} outgoing link(s) across {result.Count} item(s).";

            // An empty sweep over an unreadable reference index must not read as clean.
            if (result.Any(r => r.Completeness == "visibleOnly"))
            {
                // The visibleOnly note takes precedence, so at most one completeness note is
                // appended even when other items are stale.
                message += " Read in your own view: a target you may not read is listed as not available.";
            }
            else if (result.Any(r => r.Completeness == "stale"))
            {
                message += " The reference index is not current; links may be missing from this list.";
            }

            // A lag note built from each result's Current and AsOf values is appended last.
            message += LinkDatabaseQueryService.LaggingAnswerNote(result.Select(r => r.Current), result.Select(r => r.AsOf));

            // The JSON holds the whole result list with the trimmed rows, while the message
            // carries the counts.
            return new ToolCallResult
            {
                Message = message,
                Json = JsonConvert.SerializeObject(result)
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged, and its message is returned to the caller as the error.
            TraceLog.Error<GetItemOutgoingLinksFunction>("Error getting item outgoing links", ex);
            return new ToolCallResult { Error = $"Failed to get item outgoing links: {ex.Message}" };
        }
    }

    /// <summary>
    /// Keeps the caller's own descriptors, in their original order, and retains only those whose
    /// key appears in the access service's answer.
    /// </summary>
    private async Task<List<ItemDescriptor>> FilterAuthorizedRequestedItems(List<ItemDescriptor> items)
    {
        var authorized = await _agentAccessService.FilterAuthorizedItems(items);
        var authorizedKeys = authorized
            .Select(DescriptorKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return items
            .Where(item => authorizedKeys.Contains(DescriptorKey(item)))
            .ToList();
    }

    /// <summary>
    /// Builds an "id|language|version" key. A parsable id is rewritten in GUID "D" form, so braced
    /// and unbraced spellings of one GUID give the same key, while any other id is only trimmed. A
    /// null descriptor gives an empty key.
    /// </summary>
    private static string DescriptorKey(ItemDescriptor descriptor)
    {
        if (descriptor is null)
        {
            return string.Empty;
        }

        var normalizedId = Guid.TryParse(descriptor.Id, out var guid)
            ? guid.ToString("D")
            : descriptor.Id?.Trim();

        return $"{normalizedId}|{descriptor.Language}|{descriptor.Version}";
    }
}
