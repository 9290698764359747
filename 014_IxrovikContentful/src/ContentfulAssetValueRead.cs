using System;
using System.Text.Json;

namespace Ixrovik.Contentful;

/// <summary>
/// The typed datasource editor value read for an Asset reference: the selected
/// asset's `sys.id` and raw CDA fields plus origin, follow state, and offline
/// clock state. TextIn is an explicit per-field, per-locale read: no merged
/// dictionary and no primary-first locale fallback.
/// </summary>
public sealed record ContentfulAssetValueRead(
    Guid ItemId,
    string? AssetSysId,
    ContentfulRawFields Fields,
    ContentfulValueProvenance Provenance,
    ContentfulSnapshotOrigin Origin,
    bool FollowFailed,
    bool OffClock,
    DateTimeOffset? BehindSinceUtc)
{
    /// <summary>
    /// A non-empty String text value at field+locale, or null when not mapped or
    /// blank.
    /// </summary>
    public string? TextIn(string fieldId, string locale)
    {
        // An empty field id or locale returns null without touching Fields.
        if (string.IsNullOrEmpty(fieldId) || string.IsNullOrEmpty(locale))
        {
            return null;
        }
        // Only a String value counts; numbers, booleans, objects, arrays and a missing
        // field+locale pair all read as null and are never converted to text.
        if (!Fields.TryGetValue(fieldId, locale, out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // Whitespace-only text is trimmed to empty and returned as null, so callers treat it the
        // same as unmapped.
        var raw = element.GetString()?.Trim();
        return string.IsNullOrEmpty(raw) ? null : raw;
    }
}
