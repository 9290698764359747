/*
 * Exposes an agent tool that lists the items referencing one or more requested items. ExecuteAsync
 * parses the arguments through ItemLinksArgumentsContract and resolves coordinates or paths with a
 * per-row read gate. It then asks the link service for projected referrer rows. For
 * limited-preview users, both the requested items and each item's referrer rows go through the
 * access service before rows are trimmed to the per-item limit. A summary message reports totals,
 * truncation and visible-only, stale or lagging answers, and the result is returned serialized as
 * JSON. DescriptorKey supplies the identity used to match authorized descriptors back to rows.
 */
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions;

public class GetItemReferrersFunction : BaseAgentFunction
{
	private readonly LinkDatabaseQueryService _linkDatabaseQueryService;
	private readonly IAgentAccessService _agentAccessService;

	public GetItemReferrersFunction(ITraceLog traceLog, LinkDatabaseQueryService linkDatabaseQueryService, IAgentAccessService agentAccessService)
		: base(traceLog)
	{
		_linkDatabaseQueryService = linkDatabaseQueryService;
		_agentAccessService = agentAccessService;
	}

	/// <summary>
	/// This name is also passed to ItemLinksArgumentsContract.TryParse when the arguments are
	/// parsed.
	/// </summary>
	public override string FunctionName => "get-item-referrers";

	/// <summary>
	/// The 200-row scan stated here matches referrerScanLimit in ExecuteAsync.
	/// </summary>
	public override string Description =>
		"Returns items that reference the specified item or items from the content store's link information. "
		+ "Accepts item coordinates (items: store, id, language, version) and/or item paths of one store (paths with store). "
		+ "The attributes projection applies only to each referencing item row; the envelope item names the requested item (id, store, language, version, name, path). "
		+ "fieldNames is always included on each row. For limited-preview users, authorization scans at most 200 candidate rows per requested item before applying the requested limit.";

	public override string DefaultFolderName => "Content";

	public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
	{
		// Schema for one entry of the items array. Store and id are described as required, while
		// language and version fall back to defaults.
		var itemSchema = new GptFunctionParameter
		{
			@type = "array",
			items = new ArrayItems
			{
				@type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["store"] = new() { @type = "string", description = "Required. Exact content store id of the item, as its rows name it under 'store'." },
					["id"] = new() { @type = "string", description = "Required. The item GUID." },
					["language"] = new() { @type = "string", description = "Optional. The item language; the store's default language when left out." },
					["version"] = new() { @type = "integer", description = "Optional. The item version; 0 or left out for the latest." }
				}
			},
			description = "Optional array of item coordinates: store and id required, language and version optional."
		};

		return Task.FromResult(new GptFunctionParameters
		{
			@type = "object",
			properties = new Dictionary<string, GptFunctionParameter>
			{
				["items"] = itemSchema,
				["paths"] = new GptFunctionParameter
				{
					@type = "array",
					items = new ArrayItems { @type = "string" },
					description = "Optional array of item paths to inspect, spelled as the store spells them."
				},
				["language"] = new GptFunctionParameter
				{
					@type = "string",
					description = "Optional default language for path lookups. Defaults to 'en'."
				},
				["store"] = new GptFunctionParameter
				{
					@type = "string",
					description = "Exact content store id the paths are resolved in; required with paths, not taken without them."
				},
				["limitPerItem"] = new GptFunctionParameter
				{
					@type = "number",
					description = "Optional maximum number of referrers to return per item. Defaults to 50 and is capped at 200."
				},
				["attributes"] = ItemStubAttributeMapper.CreateParameter(ItemStubAttributes.ReferrerDefaults)
			}
		});
	}

	public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
	{
		// Partial argument strings get a null result, so parsing, resolution and queries run only
		// once the call is complete.
		if (!isComplete)
		{
			return null;
		}

		var parse = ItemLinksArgumentsContract.TryParse(FunctionName, args, out var parsed, out var parseError);
		if (!parse)
		{
			return new ToolCallResult { Error = parseError };
		}

		// Projected attributes start from the referrer defaults; a parse error returns before any
		// store is touched.
		var attributeResult = ItemStubAttributes.Parse(parsed.Attributes, ItemStubAttributes.ReferrerDefaults);
		if (attributeResult.Error != null)
		{
			return new ToolCallResult { Error = attributeResult.Error };
		}

		try
		{
			// The same read gate is used to resolve the requested items and to query their
			// referrers.
			var mayRead = AgentToolReadGate.RowGateFor(context, user);

			var unresolved = new List<string>();
			// Entries that cannot be resolved are described in unresolved. That text surfaces only
			// when nothing at all resolved; otherwise the failures are silent.
			var requestedItems = ItemLinksArgumentsContract.ResolveRequestedItems(parsed, mayRead, unresolved);
			if (requestedItems.Count == 0)
			{
				return new ToolCallResult { Error = unresolved.Count == 0 ? "No valid items found." : $"No valid items found ({string.Join("; ", unresolved)})." };
			}

			// A missing limit becomes 50 before the link service normalizes it.
			var limitPerItem = _linkDatabaseQueryService.NormalizeLimit(parsed.LimitPerItem ?? 50);
			var limitedPreview = context?.Session?.User?.IsLimitedPreviewUser ?? false;

			// Authorize the requested items as a set first.
			if (limitedPreview)
			{
				// Requested items are authorized before the query, so referrers are never looked
				// up for an item the user may not read.
				requestedItems = await FilterAuthorizedRequestedItems(requestedItems);
			}

			// Limited-preview users fetch up to 200 candidates so that enough rows can survive
			// authorization. For example, with limitPerItem 50, 200 rows are scanned, 120 might
			// pass, and the Take below keeps 50. Other users fetch exactly limitPerItem.
			var referrerScanLimit = limitedPreview ? 200 : limitPerItem;
			var result = await _linkDatabaseQueryService.GetItemReferrersProjectedAsync(requestedItems, limitPerItem, attributeResult.Attributes, referrerScanLimit, mayRead);
			foreach (var referenceInfo in result)
			{
				// Filter referrer rows through the authorization check, then keep
				// only the allowed ones, up to the limit.
				if (limitedPreview)
				{
					// Rows without a descriptor cannot be authorized; the Where below drops them
					// as well.
					var candidateDescriptors = referenceInfo.Rows
						.Select(row => row.AuthorizationDescriptor)
						.Where(descriptor => descriptor != null)
						.ToList();
					// An empty candidate list skips the access-service call.
					var authorizedDescriptors = candidateDescriptors.Count == 0
						? new List<ItemDescriptor>()
						: await _agentAccessService.FilterAuthorizedItems(candidateDescriptors, referenceInfo.Item);
					// Rows are matched by key rather than by reference, because the access service
					// returns its own descriptor list.
					var authorizedKeys = new HashSet<string>(
						authorizedDescriptors.Select(DescriptorKey),
						StringComparer.OrdinalIgnoreCase);
					referenceInfo.Rows = referenceInfo.Rows
						.Where(row => row.AuthorizationDescriptor != null && authorizedKeys.Contains(DescriptorKey(row.AuthorizationDescriptor)))
						.Take(limitPerItem)
						.ToList();
				}
				else
				{
					// Rows are trimmed here too, because the service may return more than
					// limitPerItem.
					referenceInfo.Rows = referenceInfo.Rows.Take(limitPerItem).ToList();
				}
			}
			var total = result.Sum(r => r.TotalReferenceCount);
			var shown = result.Sum(r => r.Rows.Count);
			// An item counts as truncated when fewer rows are shown than its total reference
			// count. Authorization and the limit both count toward this.
			var truncAny = result.Count(r => r.Rows.Count < r.TotalReferenceCount);
			var itemsText = result.Count;
			// Example: totals of 10 and 0 with 3 rows shown give "Found 10 referrer(s) across 2
			// item(s); returned 3 …". With no truncation only the count sentence is used.
			var msg = total == 0
				? $"No referrers found for {itemsText} item(s)."
				: truncAny > 0
					? (limitedPreview
						? $"Found {total} referrer(s) across {itemsText} item(s); returned {shown} after authorization and the limit of {limitPerItem} per item."
						: $"Found {total} referrer(s) across {itemsText} item(s); returned {shown} due to the limit of {limitPerItem} per item.")
					: $"Found {total} referrer(s) across {itemsText} item(s).";

			// The visible-only note takes precedence, so a stale note is added only when no item
			// is visible-only.
			if (result.Any(r => r.Completeness == "visibleOnly"))
			{
				msg = total == 0
					? $"No referrers you can see for {itemsText} item(s); entries you may not read may still reference them."
					: $"{msg} Only referrers you can see are listed; entries you may not read may still reference these items.";
			}
			else if (result.Any(r => r.Completeness == "stale"))
			{
				msg = total == 0
					? $"No referrers are listed for {itemsText} item(s), but the reference index is not current; other entries may still reference them."
					: $"{msg} The reference index is not current; other entries may reference these items too.";
			}
			// The lagging note is appended in every branch, built from each item's Current and
			// AsOf values.
			msg += LinkDatabaseQueryService.LaggingAnswerNote(result.Select(r => r.Current), result.Select(r => r.AsOf));

			return new ToolCallResult
			{
				Message = msg,
				Json = JsonConvert.SerializeObject(result)
			};
		}
		catch (Exception ex)
		{
			// Any failure after argument parsing is logged and returned as an error carrying the
			// exception message.
			TraceLog.Error<GetItemReferrersFunction>("Error getting item referrers", ex);
			return new ToolCallResult { Error = $"Failed to get item referrers: {ex.Message}" };
		}
	}

	/// <summary>
	/// Keeps only the requested items the caller may read, preserving the order the
	/// caller gave.
	/// </summary>
	private async Task<List<ItemDescriptor>> FilterAuthorizedRequestedItems(List<ItemDescriptor> items)
	{
		// The null item context differs from the per-row check, which passes the referenced item.
		var authorized = await _agentAccessService.FilterAuthorizedItems(items, null);
		var authorizedKeys = new HashSet<string>(authorized.Select(DescriptorKey), StringComparer.OrdinalIgnoreCase);
		return items.Where(item => authorizedKeys.Contains(DescriptorKey(item))).ToList();
	}

	/// <summary>
	/// Builds a comparison key from a descriptor's normalized id, language and version.
	/// </summary>
	private static string DescriptorKey(ItemDescriptor descriptor)
	{
		// A null descriptor maps to the empty key.
		if (descriptor == null)
		{
			return string.Empty;
		}

		// A GUID is rewritten in "D" form, so a braced id and a bare id give the same key. Text
		// that is not a GUID is only trimmed.
		var normalizedId = Guid.TryParse(descriptor.Id, out var id)
			? id.ToString("D")
			: descriptor.Id?.Trim();

		// Language and version are used as they are. The sets compare keys with OrdinalIgnoreCase,
		// so "EN" and "en" match.
		return $"{normalizedId}|{descriptor.Language}|{descriptor.Version}";
	}
}
