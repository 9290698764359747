using System;
using Ixrovik.Content;

namespace Ixrovik.Export;

/// <summary>
/// The coordinates an <see cref="IItemExportFilter"/> decides over, taken from the store's
/// current state at the moment of the call.
/// </summary>
public readonly struct ExportItemCoordinate
{
    public ExportItemCoordinate(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        string place)
    {
        StoreId = storeId;
        ItemId = itemId;
        Locale = locale;
        Version = version;
        Place = place;
    }

    public string StoreId { get; }

    public Guid ItemId { get; }

    public string Locale { get; }

    public int Version { get; }

    /// <summary>The item's current path in the store.</summary>
    public string Place { get; }
}

public static class ItemExportFilterExtensions
{
    /// <summary>
    /// Decides whether an exported store item is skipped: a null filter or a null item means
    /// export everything.
    /// </summary>
    public static bool ShouldSkipItem(this IItemExportFilter filter, ContentItemDescriptor item)
    {
        // Only a non-null filter and a non-null item can skip; the coordinate is built from the
        // item's current path and version.
        return filter != null
               && item != null
               && filter.ShouldSkipItem(new ExportItemCoordinate(item.StoreId, item.Id, item.LanguageName, item.Version, item.Path));
    }
}
