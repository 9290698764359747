using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers.Implementations;

/// <summary>
/// Trigger for saved content: one item whose content fields changed, or a whole store that changed at once
/// (store-wide, with no item fields).
/// </summary>
public class ItemModifiedTrigger : IAgentTrigger
{
    private const string StoreWideKey = "storeWide";

    private const string StoreWideReasonKey = "storeWideReason";

    public string TriggerName => "item-modified";

    public string Description => "Fires when the content fields of an item are saved, or when a whole content store changes at once.";

    public TriggerFilterSchema GetFilterSchema()
    {
        return new TriggerFilterSchema
        {
            TriggerName = TriggerName,
            Example = "{\"store\":\"master\",\"itemPath\":\"/content/home/*\"}",
            Fields = new List<TriggerFilterField>
            {
                new TriggerFilterField { Name = "store", Type = "string", Description = "Optional content store filter. Exact match." },
                new TriggerFilterField { Name = "itemPath", Type = "string", Description = "Optional item path filter; '*' matches any text (for example /content/home/*). Case-insensitive." },
                new TriggerFilterField { Name = "itemId", Type = "Guid", Description = "Optional item ID filter. Exact match." },
                new TriggerFilterField { Name = "pageId", Type = "Guid", Description = "Optional page ID filter. Matches changes to the page's own items." },
                new TriggerFilterField { Name = "templateId", Type = "Guid", Description = "Optional template ID filter. Exact match." },
                new TriggerFilterField { Name = "language", Type = "string", Description = "Optional language filter. Case-insensitive." }
            }
        };
    }

    /// <summary>Whether the event is a whole-store change rather than one item's.</summary>
    public static bool IsStoreWide(TriggerEventData eventData)
    {
        return eventData?.Metadata != null
               && eventData.Metadata.TryGetValue(StoreWideKey, out var value)
               && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty or whitespace filter matches every event. Each filter field that is present must match
    /// the event; absent or blank fields are not checked. A store-wide change may have touched any item,
    /// so only its store is checked.
    /// </summary>
    public bool MatchesFilter(string filterJson, TriggerEventData eventData)
    {
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return true;
        }

        // Malformed filter JSON makes the trigger match nothing rather than throwing.
        try
        {
            var filter = JObject.Parse(filterJson);

            var filterStore = Value(filter, "store");
            if (filterStore != null && !string.Equals(filterStore, eventData?.Store, StringComparison.Ordinal))
            {
                return false;
            }

            if (IsStoreWide(eventData))
            {
                return true;
            }

            // An anchored path rule is decided by the anchored item; the written path is matched
            // only where no anchor is kept.
            var anchor = filter.GetValue(TriggerPathAnchors.AnchorField, StringComparison.OrdinalIgnoreCase);
            var anchored = TriggerPathAnchors.Matches(anchor, eventData?.ItemId, eventData?.AncestorIds);
            if (anchored.HasValue)
            {
                if (!anchored.Value)
                {
                    return false;
                }
            }
            else if (!TriggerMatchHelpers.MatchPattern(eventData?.ItemPath, Value(filter, "itemPath")))
            {
                return false;
            }

            if (!GuidMatches(Value(filter, "itemId"), eventData?.ItemId))
            {
                return false;
            }

            if (!GuidMatches(Value(filter, "pageId"), TriggerPageScope.PageIdOf(eventData)))
            {
                return false;
            }

            if (!GuidMatches(Value(filter, "templateId"), Metadata(eventData, "templateId") is { } template && Guid.TryParse(template, out var templateId) ? templateId : null))
            {
                return false;
            }

            var filterLanguage = Value(filter, "language");
            if (filterLanguage != null && !string.Equals(filterLanguage, eventData?.Language, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public string BuildPrompt(TriggerEventData eventData)
    {
        var store = eventData?.Store ?? "(unknown)";
        if (IsStoreWide(eventData))
        {
            var reason = Metadata(eventData, StoreWideReasonKey) ?? "changed";
            return $"Content store '{store}' changed as a whole ({reason}); any of its items may have been modified.";
        }

        var item = string.IsNullOrWhiteSpace(eventData?.ItemPath) ? eventData?.ItemId?.ToString() ?? "(unknown)" : eventData.ItemPath;
        var fields = Metadata(eventData, "fieldChangeCount") ?? "0";
        var prompt = $"Item {item} (id {eventData?.ItemId}, store '{store}', language {eventData?.Language}, version {eventData?.ItemVersion}) was modified: {fields} content field(s) changed.";

        var page = TriggerPageScope.PageIdOf(eventData);
        if (page.HasValue)
        {
            var pagePath = TriggerPageScope.PagePathOf(eventData);
            prompt += pagePath == null ? $" It belongs to page {page}." : $" It belongs to page {pagePath} (id {page}).";
        }

        return prompt;
    }

    /// <summary>A filter member as text; absent, null or blank reads as no value.</summary>
    private static string Value(JObject filter, string name)
    {
        var token = filter.GetValue(name, StringComparison.OrdinalIgnoreCase);
        if (token == null || token.Type == JTokenType.Null)
        {
            return null;
        }

        var text = token.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// A blank filter value matches anything; otherwise the event must carry the same GUID. A value
    /// that is not a GUID matches nothing.
    /// </summary>
    private static bool GuidMatches(string filterValue, Guid? eventValue)
    {
        if (filterValue == null)
        {
            return true;
        }

        return Guid.TryParse(filterValue, out var expected) && eventValue == expected;
    }

    private static string Metadata(TriggerEventData eventData, string key)
    {
        return eventData?.Metadata != null && eventData.Metadata.TryGetValue(key, out var value) ? value : null;
    }
}
