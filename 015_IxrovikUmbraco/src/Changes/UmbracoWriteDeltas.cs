using System.Text.Json;
using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// The plain field values one applied plan wrote, said for the local revision ledger: only
/// where BOTH sides are plain text, so the ledger's own render + diff of the pair is the
/// ledger's own truth. A block content item, or a value that is not a JSON string or null,
/// answers nothing.
/// </summary>
internal static class UmbracoWriteDeltas
{
    /// <summary>The plan's plain values, or none when any write is not plain text on both sides.</summary>
    public static IReadOnlyList<LocalWriteDelta>? Of(
        UmbracoWriteTarget target,
        UmbracoWritePlan plan,
        string locale)
    {
        // A block content item's values are not a field's values; it is given nothing
        // rather than a partial read.
        if (target.Block is not null)
        {
            // Returning null, not an empty list, tells the ledger nothing is said, distinct from a
            // plan with no writes.
            return null;
        }

        List<LocalWriteDelta> deltas = [];

        foreach (UmbracoFieldWrite write in plan.Writes)
        {
            UmbracoPropertyInfo? property = target.Type.Property(write.Name);
            // One unknown property or non-plain value voids the whole answer, so the ledger never
            // gets part of a plan.
            if (property is null
                || !PlainText(write.Before, out string? before)
                || !PlainText(write.After, out string? after))
            {
                return null;
            }

            deltas.Add(new LocalWriteDelta(
                property.VariesByCulture ? locale : string.Empty,
                property.Alias,
                before,
                after));
        }

        return deltas;
    }

    /// <summary>A stored value's written-down text: null (a value of none), or the string it is.</summary>
    private static bool PlainText(string? raw, out string? text)
    {
        text = null;
        if (raw is null)
        {
            return true;
        }

        using JsonDocument document = JsonDocument.Parse(raw);

        switch (document.RootElement.ValueKind)
        {
            case JsonValueKind.Null:
                return true;
            case JsonValueKind.String:
                string? value = document.RootElement.GetString();
                // An empty string counts as no value, so "" and null diff the same.
                text = string.IsNullOrEmpty(value) ? null : value;
                return true;
            default:
                return false;
        }
    }
}
