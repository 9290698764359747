// Local stand-in for Contentful: the collection query parameters of its APIs, applied to the
// documents the store renders (content_type, sys.* and fields.* filters with the [in], [nin],
// [ne], [exists], [match], [lt]/[lte]/[gt]/[gte] operators, links_to_entry/links_to_asset, order,
// skip and limit). Field filters read the default locale, as Contentful does.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ContentfulApi;

static class Query
{
    /// <summary>
    /// include and select are skipped here, so a page has no includes section of linked items and
    /// every item keeps all its fields, unlike Contentful, which resolves links up to the include
    /// depth and trims fields to the select list.
    /// </summary>
    private static readonly HashSet<string> Unfiltered = new(StringComparer.Ordinal)
    {
        "limit", "skip", "order", "locale", "include", "select", "access_token", "content_type", "links_to_entry", "links_to_asset", "query",
    };

    /// <summary>The page answer for <paramref name="documents"/> (management shaped, every locale) after the request's query.</summary>
    public static (JsonObject? Page, string? Error) Page(IQueryCollection query, IEnumerable<JsonObject> documents, string defaultLocale, Func<JsonObject, JsonObject?> shown)
    {
        var limit = int.TryParse(query["limit"], out var l) ? l : 100;
        var skip = int.TryParse(query["skip"], out var s) ? s : 0;
        if (limit < 0 || limit > 1000 || skip < 0)
            return (null, "limit must be between 0 and 1000 and skip not negative");

        IEnumerable<JsonObject> kept = documents;
        if (query["content_type"].ToString() is { Length: > 0 } type)
            kept = kept.Where(d => (string?)d["sys"]?["contentType"]?["sys"]?["id"] == type);
        if (query["links_to_entry"].ToString() is { Length: > 0 } entry)
            kept = kept.Where(d => LinksTo(d["fields"], "Entry", entry));
        if (query["links_to_asset"].ToString() is { Length: > 0 } asset)
            kept = kept.Where(d => LinksTo(d["fields"], "Asset", asset));
        if (query["query"].ToString() is { Length: > 0 } words)
            kept = kept.Where(d => d["fields"]!.ToJsonString().Contains(words, StringComparison.OrdinalIgnoreCase));
        foreach (var (key, values) in query)
        {
            if (Unfiltered.Contains(key))
                continue;
            // Field filters pass through here even when content_type is absent, whereas Contentful
            // rejects a fields.* filter that has no content_type.
            if (!key.StartsWith("sys.", StringComparison.Ordinal) && !key.StartsWith("fields.", StringComparison.Ordinal) && !key.StartsWith("metadata.", StringComparison.Ordinal))
                return (null, "The query parameter \"" + key + "\" is not supported");
            var value = values.ToString();
            var bracket = key.IndexOf('[');
            var path = bracket < 0 ? key : key[..bracket];
            var op = bracket < 0 ? "" : key[(bracket + 1)..].TrimEnd(']');
            kept = kept.Where(d => Matches(Values(d, path, defaultLocale), op, value));
        }

        var ordered = Order(kept, query["order"].ToString(), defaultLocale).ToList();
        var items = new JsonArray();
        foreach (var document in ordered.Skip(skip).Take(limit))
        {
            if (shown(document) is { } rendered)
                items.Add(rendered);
        }
        return (new JsonObject { ["sys"] = new JsonObject { ["type"] = "Array" }, ["total"] = ordered.Count, ["skip"] = skip, ["limit"] = limit, ["items"] = items }, null);
    }

    private static IEnumerable<JsonObject> Order(IEnumerable<JsonObject> documents, string order, string defaultLocale)
    {
        var keys = order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (keys.Length == 0)
            return documents.OrderBy(d => (string?)d["sys"]?["createdAt"], StringComparer.Ordinal).ThenBy(d => (string?)d["sys"]?["id"], StringComparer.Ordinal);
        IOrderedEnumerable<JsonObject>? sorted = null;
        foreach (var key in keys)
        {
            var descending = key.StartsWith('-');
            var path = key.TrimStart('-');
            Func<JsonObject, string> by = d => Sortable(Values(d, path, defaultLocale).FirstOrDefault());
            sorted = sorted is null
                ? descending ? documents.OrderByDescending(by, StringComparer.Ordinal) : documents.OrderBy(by, StringComparer.Ordinal)
                : descending ? sorted.ThenByDescending(by, StringComparer.Ordinal) : sorted.ThenBy(by, StringComparer.Ordinal);
        }
        return sorted!.ThenBy(d => (string?)d["sys"]?["id"], StringComparer.Ordinal);
    }

    private static string Sortable(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
        ? double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture).ToString("000000000000.######", CultureInfo.InvariantCulture)
        : node is JsonValue text ? text.ToString() : "";

    /// <summary>The values at a dotted path; "fields.x" reads field x in the default locale, arrays spread.</summary>
    private static List<JsonNode?> Values(JsonObject document, string path, string defaultLocale)
    {
        var parts = path.Split('.');
        var current = new List<JsonNode?> { document };
        for (var i = 0; i < parts.Length; i++)
        {
            var next = new List<JsonNode?>();
            foreach (var node in current)
            {
                if (node is not JsonObject container || !container.TryGetPropertyValue(parts[i], out var child))
                    continue;
                if (i == 1 && parts[0] == "fields" && child is JsonObject localized)
                    child = localized[defaultLocale];
                if (child is JsonArray array)
                    next.AddRange(array);
                else
                    next.Add(child);
            }
            current = next;
        }
        return current;
    }

    private static bool Matches(List<JsonNode?> found, string op, string value)
    {
        var present = found.Where(n => n != null).ToList();
        var texts = present.Select(n => n is JsonValue v ? v.ToString() : n!.ToJsonString()).ToList();
        var list = value.Split(',');
        // An operator not listed here, such as Contentful's [near] and [within] location searches,
        // matches no document in this stub.
        return op switch
        {
            "" => texts.Contains(value),
            "in" => texts.Any(list.Contains),
            "all" => list.All(texts.Contains),
            "nin" => !texts.Any(list.Contains),
            "ne" => !texts.Contains(value),
            "exists" => (present.Count > 0) == string.Equals(value, "true", StringComparison.OrdinalIgnoreCase),
            "match" => texts.Any(t => t.Contains(value, StringComparison.OrdinalIgnoreCase)),
            "lt" or "lte" or "gt" or "gte" => present.Any(n => Compare(n!, value) is { } c && op switch
            {
                "lt" => c < 0, "lte" => c <= 0, "gt" => c > 0, _ => c >= 0,
            }),
            _ => false,
        };
    }

    private static int? Compare(JsonNode node, string value)
    {
        if (node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture).CompareTo(number);
        return string.CompareOrdinal(node.ToString(), value);
    }

    private static bool LinksTo(JsonNode? node, string linkType, string id) => node switch
    {
        JsonObject o when (string?)o["sys"]?["type"] == "Link" => (string?)o["sys"]?["linkType"] == linkType && (string?)o["sys"]?["id"] == id,
        JsonObject o => o.Any(p => LinksTo(p.Value, linkType, id)),
        JsonArray a => a.Any(n => LinksTo(n, linkType, id)),
        _ => false,
    };
}
