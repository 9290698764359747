/*
 * Encodes and decodes two prefixed string formats: ForSave and TryReadSave round-trip a JSON array
 * of field objects, while ForRename and TryReadRename round-trip a single JSON object. IsLegacy
 * checks only the prefix, so a payload can pass it and still fail its reader. Both readers return
 * false instead of throwing on malformed input.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Payloads of the legacy save and rename paths, written as JSON behind a fixed prefix.
/// A save carries each field's id, written value and back value; a rename carries the
/// written and back names.
/// </summary>
internal static class ContentfulLegacyPayload
{
    private const string SavePrefix = "legacy-save:";
    private const string RenamePrefix = "legacy-rename:";

    internal sealed record Field(Guid Id, string? Write, string? Back)
    {
        /// <summary>
        /// Keeps Id and swaps the two values, so (id, "a", "b") becomes (id, "b", "a").
        /// </summary>
        public Field Reversed() => new(Id, Back, Write);
    }

    public static bool IsLegacy(string? payload)
        => payload != null && (
            payload.StartsWith(SavePrefix, StringComparison.Ordinal) ||
            payload.StartsWith(RenamePrefix, StringComparison.Ordinal));

    public static string ForSave(IEnumerable<Field> fields)
    {
        var array = new JsonArray();
        foreach (var f in fields)
            array.Add(new JsonObject { ["id"] = f.Id.ToString("N"), ["write"] = f.Write, ["back"] = f.Back });
        return SavePrefix + array.ToJsonString();
    }

    public static bool TryReadSave(string? payload, out IReadOnlyList<Field> fields)
    {
        var result = new List<Field>();
        // Because fields and result are the same list, a failure partway through the array leaves
        // the fields read so far visible to the caller.
        fields = result;
        if (payload == null || !payload.StartsWith(SavePrefix, StringComparison.Ordinal))
            return false;

        try
        {
            if (JsonNode.Parse(payload[SavePrefix.Length..]) is not JsonArray array)
                return false;

            foreach (var node in array)
            {
                // A missing id or a hyphenated Guid rejects the whole payload, not just that
                // element.
                if (node is not JsonObject o || !Guid.TryParseExact(o["id"]?.GetValue<string>(), "N", out var id))
                    return false;
                result.Add(new Field(id, o["write"]?.GetValue<string>(), o["back"]?.GetValue<string>()));
            }
            return result.Count > 0;   // a save with zero fields is not accepted
        }
        catch (Exception)
        {
            // Catches parse errors and the exception GetValue throws when a field holds a
            // non-string value.
            return false;
        }
    }

    public static string ForRename(string write, string back)
        => RenamePrefix + new JsonObject { ["write"] = write, ["back"] = back }.ToJsonString();

    public static bool TryReadRename(string? payload, out string write, out string back)
    {
        write = back = string.Empty;
        if (payload == null || !payload.StartsWith(RenamePrefix, StringComparison.Ordinal))
            return false;

        try
        {
            if (JsonNode.Parse(payload[RenamePrefix.Length..]) is not JsonObject o)
                return false;
            // Names read here stay in the out parameters even when the check below returns false.
            write = o["write"]?.GetValue<string>() ?? string.Empty;
            back = o["back"]?.GetValue<string>() ?? string.Empty;
            // both names must be non-empty
            return write.Length > 0 && back.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
