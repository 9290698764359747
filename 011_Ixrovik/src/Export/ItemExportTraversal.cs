using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Export;

/// <summary>
/// Walks over the content tree that drop items rejected by export filters. A skipped item's
/// subtree is never visited, since a walk only continues from the rows it keeps.
/// </summary>
public static class ItemExportTraversal
{
    /// <summary>Whether one filter votes to leave the coordinate out; no filters skip nothing.</summary>
    public static bool ShouldSkipCoordinate(ExportItemCoordinate item, IEnumerable<IItemExportFilter> itemExportFilters)
    {
        var filters = itemExportFilters ?? Enumerable.Empty<IItemExportFilter>();
        return filters.Any(filter => filter != null && filter.ShouldSkipItem(item));
    }

    /// <summary>Whether a described item is left out; a missing item always is.</summary>
    public static bool ShouldSkipContentItem(ContentItemDescriptor item, IEnumerable<IItemExportFilter> itemExportFilters)
    {
        if (item == null)
            return true;

        return ShouldSkipCoordinate(
            new ExportItemCoordinate(item.StoreId, item.Id, item.LanguageName, item.Version, item.Path),
            itemExportFilters);
    }

    /// <summary>Whether a listed row is left out; a missing row always is. The row's version is
    /// the persisted number its selector names, 0 for the current version.</summary>
    public static bool ShouldSkipRow(ContentStub row, IEnumerable<IItemExportFilter> itemExportFilters)
    {
        if (row == null)
            return true;

        return ShouldSkipCoordinate(
            new ExportItemCoordinate(
                row.Reference.StoreId,
                row.Reference.ItemId,
                row.Reference.Locale,
                ContractPublishReads.PersistedVersionOf(row) ?? 0,
                row.Place),
            itemExportFilters);
    }

    /// <summary>
    /// The children of a row that <paramref name="shouldSkip"/> keeps, listed under the walk's
    /// budget. A missing parent, or a listing that could not be read whole, lists nothing; a
    /// listing past the budget refuses (<see cref="ContentSubtreeRefusedException"/>).
    /// </summary>
    public static async Task<IReadOnlyList<ContentStub>> FilteredChildRowsAsync(ContentStub parent, Func<ContentStub, bool> shouldSkip, ContentSubtreeBudget budget)
    {
        if (parent == null)
            return Array.Empty<ContentStub>();

        var children = await ContractPublishReads.ChildrenOfAsync(parent.Reference, budget).ConfigureAwait(false);
        if (children == null)
            return Array.Empty<ContentStub>();

        var skipPredicate = shouldSkip ?? (_ => false);
        return children.Where(child => child != null && !skipPredicate(child)).ToList();
    }

    /// <summary>Counts the descendants of an item an export would hold, under the store's
    /// subtree budget. 0 for a missing item.</summary>
    public static async Task<int> CountFilteredDescendantsAsync(ContentItemDescriptor item, IEnumerable<IItemExportFilter> itemExportFilters)
    {
        var root = item == null ? null : ContractPublishReads.Describe(item);
        if (root == null)
            return 0;

        var budget = ContractBrowseTree.SubtreeBudgetFor(item.StoreId);
        var pending = new Stack<ContentStub>();
        pending.Push(root);
        int count = 0;
        while (pending.Count > 0)
        {
            // Pre-order is not needed for a count; each kept row is counted once and walked.
            foreach (var child in await FilteredChildRowsAsync(pending.Pop(), row => ShouldSkipRow(row, itemExportFilters), budget).ConfigureAwait(false))
            {
                count++;
                pending.Push(child);
            }
        }

        return count;
    }
}
