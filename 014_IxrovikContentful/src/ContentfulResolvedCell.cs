/*
 * Reads one field's cell from an entry's fields object, which maps each field id to an object
 * keyed by locale, and sorts it into missing, null, readable links or unreadable. Resolve walks
 * the field's locale fallback chain through StateOf until a locale yields a non-missing cell,
 * recording every locale it tried and whether the value came from the field's own locale. The link
 * helpers collect entry ids either by slot shape or recursively across all locales, and Digest
 * turns a cell into a short string. Locale keys are matched exactly first, then ignoring case.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>
/// CellLocale is the locale the field should read, Locale is the one that actually supplied the
/// value, and Dependencies lists the locales consulted, in order.
/// </summary>
internal sealed record ContentfulResolvedCell(
        CdaContentTypeField Field,
        string? CellLocale,
        string? Locale,
        ContentfulCellState State,
        JsonNode? Node,
        IReadOnlyList<string> SysIds,
        FieldValueOrigin Origin,
        IReadOnlyList<string> Dependencies)
{
    internal bool IsOwn => Origin == FieldValueOrigin.Own;

    /// <summary>
    /// Set only when the value arrived through fallback; own values and misses both give null.
    /// </summary>
    internal string? OriginLocale => Origin == FieldValueOrigin.OtherLocale ? Locale : null;
}

internal static class ContentfulSlotCells
{
    /// <summary>
    /// Localized fields follow the page locale when one is given; non-localized fields, or a blank
    /// page locale, use the default locale, which may itself be null.
    /// </summary>
    internal static string? CellLocale(CdaContentTypeField field, string? pageLocale, string? defaultLocale)
    {
        ArgumentNullException.ThrowIfNull(field);
        return field.Localized && !string.IsNullOrWhiteSpace(pageLocale)
                ? pageLocale
                : defaultLocale;
    }

    internal static ContentfulCellState StateOf(JsonObject fields, CdaContentTypeField field, string? locale)
        => StateOf(fields, field, locale, out _);

    internal static ContentfulCellState StateOf(JsonObject fields, CdaContentTypeField field, string? locale, out JsonNode? node)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(field);
        node = null;

        // An absent field, a field not shaped as a locale object, or a missing locale key all
        // count as Missing.
        if (fields[field.Id] is not JsonObject byLocale
                || !TryGetCell(byLocale, locale, out var cell))
        {
            return ContentfulCellState.Missing;
        }

        var holdsOne = SlotModel.HoldsOne(field);
        if (cell is null || cell.GetValueKind() == System.Text.Json.JsonValueKind.Null)
        {
            // An explicit JSON null is a real Null only for single-link fields; for multi-slot
            // fields it is treated as absent, so fallback carries on.
            return holdsOne ? ContentfulCellState.Null : ContentfulCellState.Missing;
        }

        node = cell;
        var state = Classify(cell, holdsOne);
        // An empty slot array counts as nothing set, so it is reported as Missing with no node,
        // which lets Resolve fall back to the next locale.
        if (state == ContentfulCellState.Empty)
        {
            node = null;
            return ContentfulCellState.Missing;
        }

        return state;
    }

    internal static bool TryGetRaw(JsonObject fields, string fieldId, string? locale, out JsonNode? node)
    {
        node = null;
        return fields[fieldId] is JsonObject byLocale && TryGetCell(byLocale, locale, out node);
    }

    /// <summary>
    /// A single-link cell is Links only if it reads as a link. A list cell must be a non-empty
    /// array in which every item reads as a link, so a list holding one link and one number is
    /// Unreadable.
    /// </summary>
    internal static ContentfulCellState Classify(JsonNode? cell, bool holdsOne)
    {
        if (cell is null || cell.GetValueKind() == System.Text.Json.JsonValueKind.Null)
        {
            return ContentfulCellState.Null;
        }

        if (holdsOne)
        {
            return ContentfulItemProvider.TryReadLink(cell, out _)
                    ? ContentfulCellState.Links
                    : ContentfulCellState.Unreadable;
        }

        return cell is not JsonArray slots
                ? ContentfulCellState.Unreadable
                : slots.Count == 0
                        ? ContentfulCellState.Empty
                        : slots.Any(slot => !ContentfulItemProvider.TryReadLink(slot, out _))
                                ? ContentfulCellState.Unreadable
                                : ContentfulCellState.Links;
    }

    internal static ContentfulResolvedCell Resolve(JsonObject fields, CdaContentTypeField field, ContentfulSlotLocales locales)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(locales);

        var cellLocale = locales.CellLocale(field);
        var chain = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starts at the cell locale, and only localized fields follow FallbackOf. The seen set
        // ends the walk on a cycle, so en to de to en stops after de, and a null fallback also
        // ends it.
        for (var locale = cellLocale; locale is not null && seen.Add(locale); locale = field.Localized ? locales.Facts.FallbackOf(locale) : null)
        {
            // Each locale is added before it is checked, so the chain also lists locales that were
            // missing.
            chain.Add(locale);
            var state = StateOf(fields, field, locale, out var node);
            if (state == ContentfulCellState.Missing)
            {
                continue;
            }

            // The comparison ignores case, matching how the seen set and locale keys are compared.
            var origin = string.Equals(locale, cellLocale, StringComparison.OrdinalIgnoreCase)
                    ? FieldValueOrigin.Own
                    : FieldValueOrigin.OtherLocale;
            return new ContentfulResolvedCell(
                    field,
                    cellLocale,
                    locale,
                    state,
                    node,
                    LinksOf(node, SlotModel.HoldsOne(field)),
                    origin,
                    chain);
        }

        // No locale gave a value: the chain still lists every locale tried, and it is empty when
        // the cell locale is null.
        return new ContentfulResolvedCell(
                field,
                cellLocale,
                null,
                ContentfulCellState.Missing,
                null,
                Array.Empty<string>(),
                FieldValueOrigin.None,
                chain);
    }

    /// <summary>
    /// Applies only to localized multi-slot fields and skips the cell locale itself. The first
    /// fallback that is not Missing decides the result: Links returns that locale, while Null or
    /// Unreadable returns null.
    /// </summary>
    internal static string? ShownWithoutOwn(JsonObject fields, CdaContentTypeField field, ContentfulSlotLocales locales)
    {
        if (!field.Localized || SlotModel.HoldsOne(field))
        {
            return null;
        }

        var cellLocale = locales.CellLocale(field);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { cellLocale! };
        for (var fallback = locales.Facts.FallbackOf(cellLocale); fallback is not null && seen.Add(fallback); fallback = locales.Facts.FallbackOf(fallback))
        {
            switch (StateOf(fields, field, fallback))
            {
                case ContentfulCellState.Missing:
                    continue;
                case ContentfulCellState.Links:
                    return fallback;
                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Slots that don't read as links are dropped rather than failing the call, and a non-array
    /// list cell yields an empty list.
    /// </summary>
    internal static IReadOnlyList<string> LinksOf(JsonNode? cell, bool holdsOne)
    {
        var ids = new List<string>();
        if (holdsOne)
        {
            if (ContentfulItemProvider.TryReadLink(cell, out var id))
            {
                ids.Add(id!);
            }

            return ids;
        }

        if (cell is JsonArray slots)
        {
            foreach (var slot in slots)
            {
                if (ContentfulItemProvider.TryReadLink(slot, out var id))
                {
                    ids.Add(id!);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Ignores the page locale and yields ids lazily from the value stored under every locale key.
    /// </summary>
    internal static IEnumerable<string> LinksInAnyLocale(JsonObject fields, string fieldId)
    {
        if (fields[fieldId] is not JsonObject byLocale)
        {
            yield break;
        }

        foreach (var (_, cell) in byLocale)
        {
            foreach (var id in AllEntryLinks(cell))
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Arrays are flattened, objects that read as a link yield their id without being searched
    /// further, other objects are searched property by property, and scalars yield nothing. For
    /// example, an object holding an array of one link and an object wrapping a second link yields
    /// both ids.
    /// </summary>
    internal static IEnumerable<string> AllEntryLinks(JsonNode? value)
    {
        if (value is null)
        {
            yield break;
        }

        if (value is JsonArray array)
        {
            foreach (var item in array)
            {
                foreach (var id in AllEntryLinks(item))
                {
                    yield return id;
                }
            }

            yield break;
        }

        if (value is not JsonObject link)
        {
            yield break;
        }

        if (ContentfulItemProvider.TryReadLink(link, out var sysId))
        {
            yield return sysId!;
            yield break;
        }

        foreach (var (_, child) in link)
        {
            foreach (var id in AllEntryLinks(child))
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Links and Unreadable both serialize the node, which StateOf leaves non-null for those
    /// states.
    /// </summary>
    internal static string Digest(JsonObject fields, CdaContentTypeField field, string? locale)
    {
        var state = StateOf(fields, field, locale, out var node);
        return state switch
        {
            ContentfulCellState.Missing => "missing",
            ContentfulCellState.Null => "null",
            _ => node!.ToJsonString(),
        };
    }

    private static bool TryGetCell(JsonObject byLocale, string? locale, out JsonNode? cell)
    {
        // Exact lookup comes first; the scan runs only on a miss and returns the first key that is
        // equal ignoring case.
        if (byLocale.TryGetPropertyValue(locale!, out cell))
        {
            return true;
        }

        foreach (var (key, node) in byLocale)
        {
            if (string.Equals(key, locale, StringComparison.OrdinalIgnoreCase))
            {
                cell = node;
                return true;
            }
        }

        cell = null;
        return false;
    }
}
