using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful;

/// <summary>
/// The RFC 6902 subset the CMA writes with, when the patch is computed rather than asserted
/// (ADR-0028, 2026-07-12 follow-up).
/// </summary>
public static class ContentfulJsonPatch
{
    /// <summary>
    /// The RFC 6902 operations carrying <paramref name="stored"/> into <paramref name="written"/>: the
    /// fields of one CMS object. Absent in the stored content and written as null or an empty object is
    /// one datum (ADR-0028, 2026-07-11), so such a field has no patch; everything else computes, and an
    /// empty result is the assertion that only the version moves.
    /// </summary>
    public static JsonArray Diff(JsonObject stored, JsonObject written)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(written);

        var operations = new JsonArray();
        foreach (var (key, node) in written)
        {
            // A missing key and a stored JSON null both read as null here, so either is treated as
            // absent.
            var current = stored[key];
            if (current is null)
            {
                // Absent and written as null or "{}" count as one value, so no operation is
                // emitted.
                if (node is not null and not JsonObject { Count: 0 })
                {
                    operations.Add(Operation("add", Path(key), node));
                }

                continue;
            }

            // Two objects are compared one level deep, per locale key; any other pair of shapes is
            // replaced whole.
            if (current is JsonObject currentObject && node is JsonObject writtenObject)
            {
                foreach (var (local, value) in writtenObject)
                {
                    var currentValue = currentObject[local];
                    if (!currentObject.ContainsKey(local))
                    {
                        operations.Add(Operation("add", Path(key, local), value));
                    }
                    else if (!JsonNode.DeepEquals(currentValue, value))
                    {
                        // DeepEquals means a locale whose value is unchanged produces no
                        // operation, even if it is a different node instance.
                        operations.Add(Operation("replace", Path(key, local), value));
                    }
                }

                foreach (var (local, _) in currentObject)
                {
                    if (!writtenObject.ContainsKey(local))
                    {
                        operations.Add(Operation("remove", Path(key, local), null));
                    }
                }

                continue;
            }

            if (!JsonNode.DeepEquals(current, node))
            {
                operations.Add(Operation("replace", Path(key), node));
            }
        }

        // Runs after the written pass, so removals of whole fields always come last in the array.
        foreach (var (key, _) in stored)
        {
            if (!written.ContainsKey(key))
            {
                operations.Add(Operation("remove", Path(key), null));
            }
        }

        return operations;
    }

    /// <summary>
    /// Applies <paramref name="operations"/> to a produced CMS content object's fields and returns what
    /// the CMS holds once they are applied. An operation whose path does not exist is an error, as
    /// RFC 6902 makes it.
    /// </summary>
    public static JsonObject Apply(JsonObject fields, JsonArray operations)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(operations);

        // Works on a clone so the caller's fields are never changed, even when an operation throws
        // part way.
        var content = (JsonObject)fields.DeepClone();
        // Wrapping the clone as "fields" lets patch paths resolve from their root exactly as Diff
        // writes them.
        var host = new JsonObject { ["fields"] = content };
        foreach (var operation in operations.OfType<JsonObject>())
        {
            var verb = operation["op"]?.GetValue<string>();
            var segments = (operation["path"]?.GetValue<string>() ?? string.Empty)
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Unescape).ToArray();
            // Paths like "/fields" alone or anything outside "fields" are refused before any
            // walking.
            if (segments.Length < 2 || segments[0] != "fields")
            {
                throw new InvalidOperationException("A patch writes fields only.");
            }

            JsonNode? parent = host;
            for (var at = 0; at < segments.Length - 1; at++)
            {
                // Every intermediate member must already exist; add does not create missing
                // parents.
                parent = (parent as JsonObject)?[segments[at]]
                    ?? throw new InvalidOperationException("The patch path does not exist: "
                        + operation["path"]);
            }

            if (parent is not JsonObject container)
            {
                throw new InvalidOperationException("The patch path does not name an object member: " + operation["path"]);
            }

            var member = segments[^1];
            switch (verb)
            {
                case "add":
                    // Add overwrites an existing member, as RFC 6902 does for object members.
                    container[member] = operation["value"]?.DeepClone();
                    break;
                case "replace" when container.ContainsKey(member):
                    container[member] = operation["value"]?.DeepClone();
                    break;
                case "remove" when container.ContainsKey(member):
                    container.Remove(member);
                    break;
                default:
                    // Also reached by replace or remove on a missing member, and by an unknown or
                    // null op.
                    throw new InvalidOperationException($"Not an applicable patch operation: {verb} {operation["path"]}");
            }
        }

        return content;
    }

    private static JsonObject Operation(string op, string path, JsonNode? value)
    {
        var operation = new JsonObject { ["op"] = op, ["path"] = path };
        if (op != "remove")
        {
            // The value is cloned because a JsonNode can belong to only one parent.
            operation["value"] = value?.DeepClone();
        }

        return operation;
    }

    private static string Path(string field, string? locale = null)
        => "/fields/" + Escape(field) + (locale is null ? string.Empty : "/" + Escape(locale));

    /// <summary>
    /// "~" is escaped first so a "/" turned into "~1" is not escaped again; "a/~b" becomes
    /// "a~1~0b".
    /// </summary>
    private static string Escape(string token) => token.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// The reverse order of Escape: "~01" decodes to "~1", not "/".
    /// </summary>
    private static string Unescape(string token) => token.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
}
