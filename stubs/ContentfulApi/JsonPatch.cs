// Local stand-in for Contentful: the JSON Patch operations (add, replace, remove, test) its
// Management API accepts on an entry, applied to the entry's {"fields": ...} document.
using System.Text.Json.Nodes;

namespace ContentfulApi;

static class JsonPatch
{
    /// <summary>Applies one operation; false when its path or operation cannot be applied.</summary>
    public static bool Apply(JsonObject document, JsonObject? operation)
    {
        var op = (string?)operation?["op"];
        var path = (string?)operation?["path"];
        if (op is null || path is null || !path.StartsWith('/'))
            return false;
        var parts = path[1..].Split('/').Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToArray();
        JsonNode? parent = document;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            parent = parent switch
            {
                JsonObject o => o[parts[i]],
                JsonArray a when int.TryParse(parts[i], out var index) && index < a.Count => a[index],
                _ => null,
            };
            if (parent is null)
                return false;
        }
        var last = parts[^1];
        var value = operation!["value"]?.DeepClone();
        // Move and copy, and test against an array element, all give false here, though JSON Patch
        // defines them; an add or replace sent with no value stores null instead of failing.
        switch (op, parent)
        {
            case ("add" or "replace", JsonObject o):
                if (op == "replace" && !o.ContainsKey(last))
                    return false;
                o[last] = value;
                return true;
            case ("remove", JsonObject o):
                return o.Remove(last);
            case ("test", JsonObject o):
                return JsonNode.DeepEquals(o[last], value);
            case ("add", JsonArray a):
                if (last == "-") { a.Add(value); return true; }
                if (!int.TryParse(last, out var at) || at > a.Count) return false;
                a.Insert(at, value);
                return true;
            case ("replace", JsonArray a) when int.TryParse(last, out var index) && index < a.Count:
                a[index] = value;
                return true;
            case ("remove", JsonArray a) when int.TryParse(last, out var index) && index < a.Count:
                a.RemoveAt(index);
                return true;
        }
        return false;
    }
}
