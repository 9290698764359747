/*
 * Maps a field's type key to the format instruction an editing surface shows beside its value, or
 * null when that type has none.
 */
namespace Ixrovik.EditorModel;

/// <summary>
/// The per-field-type format instruction an editing surface shows alongside a value. Returns null for a type that
/// needs none.
/// </summary>
public static class EditorFieldFormatInstructions
{
    /// <summary>
    /// The instruction for date and date-time fields.
    /// </summary>
    public const string CanonicalDate = "This date field takes ISO 8601 yyyy-MM-ddTHH:mm:ss, ending in Z for UTC, like 2026-09-21T00:00:00Z.";

    public static string For(string typeKey)
    {
        // Lower-casing first makes the match ignore case, so "TreeList" hits the treelist case. A
        // null key stays null through the ?. operator and falls to default.
        switch (typeKey?.ToLowerInvariant())
        {
            case "image":
                return "This image field accepts `imageId`.";
            case "picture":
                return "This picture field accepts `imageId`.";
            // Seven selection-style type keys share one instruction, so a further selection type
            // needs only one more case label here.
            case "enhanced treelist":
            case "multilist":
            case "tree list":
            case "treelist":
            case "treelistex":
            case "tag treelist":
            case "multiroot treelist":
                return "This selection field accepts a single item GUID, item GUIDs joined with `|`, or a JSON array like `[\"{GUID}\", \"{GUID}\"]`.";
            case "checkbox":
                return "This checkbox field accepts 1/0.";
            case "enhanced name value list":
                return "This name value list field accepts a JSON object like `{\"key\": \"value\"}`, a JSON array of `{\"key\", \"value\"}` entries, or `key=value` pairs joined with `&`. It is stored URL-encoded.";
            case "enhanced droplist":
                return "This choice field stores the `value` of one of its options. Read the field with full metadata to see the options.";
            // Both date kinds return the shared constant, so their text always matches
            // CanonicalDate.
            case "datetime":
            case "date":
                return CanonicalDate;
            default:
                return null;
        }
    }
}
