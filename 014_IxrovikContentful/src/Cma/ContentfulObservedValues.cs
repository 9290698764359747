/*
 * Flattens a fields object, nested as field id then locale, into one encoded value per locale and
 * field, and diffs two such objects. Diff runs Of on both sides, keys each result by locale and
 * field id, and reports every pair whose encoded value differs, sorted.
 */
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Contentful.Cma;

internal static class ContentfulObservedValues
{
    public static IReadOnlyList<ObservedFieldValue> Of(JsonObject fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        List<ObservedFieldValue> values = [];
        foreach ((string fieldId, JsonNode? value) in fields)
        {
            // Skips blank field ids and any field whose value is not an object keyed by locale,
            // such as null or a plain string.
            if (string.IsNullOrWhiteSpace(fieldId)
                || value is not JsonObject localized)
                continue;

            foreach ((string locale, _) in localized)
            {
                // The value comes from Stored, given the whole fields object; a null result leaves
                // that pair out.
                string? encoded = ContentfulOwnSaves.Stored(fields, fieldId, locale);
                if (encoded is not null)
                    values.Add(new ObservedFieldValue(locale, fieldId, encoded));
            }
        }

        return values;
    }

    public static IReadOnlyList<LocalWriteDelta> Diff(JsonObject before, JsonObject after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var was = Of(before).ToDictionary(value => (value.Locale, value.FieldId), value => value.Value);
        var now = Of(after).ToDictionary(value => (value.Locale, value.FieldId), value => value.Value);

        // A pair missing on one side reads as null there, so additions and removals count as
        // changes; a field added only in after yields a delta whose old value is null.
        return was.Keys.Union(now.Keys)
            .Where(key => !string.Equals(
                was.GetValueOrDefault(key),
                now.GetValueOrDefault(key),
                StringComparison.Ordinal))
            .OrderBy(key => key.FieldId, StringComparer.Ordinal)
            .ThenBy(key => key.Locale, StringComparer.Ordinal)
            .Select(key => new LocalWriteDelta(
                key.Locale,
                key.FieldId,
                was.GetValueOrDefault(key),
                now.GetValueOrDefault(key)))
            .ToList();
    }
}
