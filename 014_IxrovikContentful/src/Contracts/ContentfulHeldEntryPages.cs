/*
 * Builds one page of pilot entries from the seam's held rows. It gathers rows for each type key in
 * the given order and keeps those matching the scope's owner rule. When a scope is set, it
 * reorders them newest first. It then keeps names containing the request text and hands the list
 * to ContentListings.OffsetPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Contracts;

internal static class ContentfulHeldEntryPages
{
    public static ContentPage<ContentfulPilotEntry>? Of(IContentfulPilotEntries seam, IReadOnlyList<string> typeKeys, ContentPageRequest page)
    {
        ArgumentNullException.ThrowIfNull(seam);
        ArgumentNullException.ThrowIfNull(typeKeys);
        ArgumentNullException.ThrowIfNull(page);
        var held = new List<ContentfulPilotEntry>();
        foreach (var key in typeKeys)
        {
            var rows = seam.EntriesOfType(key);
            // A null row set for any key makes the whole result null, not a partial page.
            if (rows is null) return null;
            held.AddRange(page.Scope is null
                ? rows
                : rows.Where(entry => page.Scope.Kind switch
                {
                    ContentLookupScopeKind.Shared => entry.OwnerId is null,
                    ContentLookupScopeKind.OwnedBy => entry.OwnerId == page.Scope.Owner!.ItemId,
                    _ => true
                }));
        }
        // Without a scope, the entries stay in seam order, grouped by key order.
        if (page.Scope is not null) held = Newest(held, entry => entry.UpdatedUtc).ToList();
        if (page.Text is { } text) held = held.Where(entry => entry.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        return ContentListings.OffsetPage((IReadOnlyList<ContentfulPilotEntry>)held, page);
    }

    /// <summary>
    /// Puts rows with no time last and newest first, with ties kept in input order; dates Jan 1,
    /// none, Mar 1 come out as Mar 1, Jan 1, none.
    /// </summary>
    public static IReadOnlyList<T> Newest<T>(IReadOnlyList<T> rows, Func<T, DateTimeOffset?> updated) =>
        rows.Select((row, index) => (row, index))
            .OrderBy(pair => updated(pair.row) is null ? 1 : 0)
            .ThenByDescending(pair => updated(pair.row))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.row)
            .ToList();
}
