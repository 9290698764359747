using System.Text.Json;

using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// Reads a document's values as the text a review compares on each side: one value per culture and
/// property, with segment variants left out.
/// </summary>
internal static class UmbracoObservedValues
{
    public static IReadOnlyList<ObservedFieldValue> Of(IxrovikDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Culture-invariant values key on an empty culture, so they pair with the other side's
        // invariant values.
        return document.Values
            .Where(v => v.Segment is null)
            .Select(v => new ObservedFieldValue(v.Culture ?? string.Empty, v.Alias, Text(v.Value)))
            .ToArray();
    }

    /// <summary>
    /// Text as itself, the rest as its JSON value. A missing or empty value reads as none, not as "null".
    /// </summary>
    internal static string? Text(object? value) => value switch
    {
        null => null,
        JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => null,
        JsonElement { ValueKind: JsonValueKind.String } json => string.IsNullOrEmpty(json.GetString()) ? null : json.GetString(),
        JsonElement json => json.GetRawText(),
        string text => text.Length == 0 ? null : text,
        _ => JsonSerializer.Serialize(value)
    };
}
