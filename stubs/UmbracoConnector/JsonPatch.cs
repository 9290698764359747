using System.Text.Json.Nodes;

namespace UmbracoConnector;

/// <summary>
/// Umbraco's document PATCH operations (add, replace, remove) over paths whose array steps may
/// select an entry by filter, e.g. <c>/values[alias=title,culture=null,segment=null]/value</c>;
/// the word <c>null</c> in a filter matches a null or missing member, and <c>-</c> appends.
/// </summary>
internal static class JsonPatch
{
    /// <summary>Applies one operation to <paramref name="root"/>; the problem found, or null.</summary>
    public static string? Apply(JsonObject root, string op, string path, JsonNode? value)
    {
        var steps = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (!path.StartsWith('/') || steps.Length == 0) return $"The path '{path}' does not start with '/'.";
        JsonNode current = root;
        for (var i = 0; i < steps.Length - 1; i++)
        {
            if (Step(current, steps[i]) is not { } next) return $"The path '{path}' selects nothing at '{steps[i]}'.";
            current = next;
        }

        var last = steps[^1];
        var bracket = last.IndexOf('[');
        if (bracket >= 0)
        {
            // The last step picks an array entry by filter: the entry itself is replaced or removed.
            if (current is not JsonObject holder || holder[last[..bracket]] is not JsonArray array) return $"The path '{path}' selects no array.";
            var index = IndexOf(array, last[(bracket + 1)..^1]);
            if (index < 0) return $"The path '{path}' selects no entry.";
            switch (op)
            {
                case "replace": array[index] = value?.DeepClone(); return null;
                case "remove": array.RemoveAt(index); return null;
                default: return $"'{op}' cannot target the filtered entry '{path}'.";
            }
        }

        switch (current)
        {
            case JsonArray list when last == "-" && op == "add":
                list.Add(value?.DeepClone());
                return null;
            case JsonArray list when int.TryParse(last, out var at) && at >= 0 && at < list.Count:
                if (op == "remove") list.RemoveAt(at);
                else if (op == "replace") list[at] = value?.DeepClone();
                else list.Insert(at, value?.DeepClone());
                return null;
            case JsonObject holder:
                if (op != "add" && !holder.ContainsKey(last)) return $"The path '{path}' selects no member.";
                if (op == "remove") holder.Remove(last);
                else holder[last] = value?.DeepClone();
                return null;
            default:
                return $"The path '{path}' does not end on an object or array.";
        }
    }

    private static JsonNode? Step(JsonNode node, string step)
    {
        var bracket = step.IndexOf('[');
        if (bracket < 0)
            return node switch
            {
                JsonObject holder => holder[step],
                JsonArray list when int.TryParse(step, out var at) && at >= 0 && at < list.Count => list[at],
                _ => null,
            };
        if (node is not JsonObject parent || parent[step[..bracket]] is not JsonArray array || !step.EndsWith(']')) return null;
        var index = IndexOf(array, step[(bracket + 1)..^1]);
        return index < 0 ? null : array[index];
    }

    private static int IndexOf(JsonArray array, string filter)
    {
        var terms = filter.Split(',').Select(term => term.Split('=', 2)).ToArray();
        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is JsonObject entry && terms.All(term => term.Length == 2 && Matches(entry[term[0]], term[1])))
                return i;
        }
        return -1;
    }

    private static bool Matches(JsonNode? member, string wanted)
        => wanted == "null"
            ? member is null
            : member is JsonValue scalar && string.Equals(scalar.ToString(), wanted, StringComparison.OrdinalIgnoreCase);
}
