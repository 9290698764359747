/*
 * Builds the request objects for creating, duplicating and moving content items, either from
 * explicit store and item ids or from edit coordinates that also carry locale and version.
 * Coordinate-based constructors chain to the id-based ones, and the duplicate and move requests
 * reject a destination parent in another store.
 */
using Ixrovik.Utils;
using System;

namespace Ixrovik.Content;

public sealed class ContentCreateRequest2
{
    /// <summary>
    /// The null check sits in the first chained argument because arguments run left to right before
    /// the body, so parent is known non-null for the later arguments and the body; its item id
    /// becomes ParentId.
    /// </summary>
    public ContentCreateRequest2(
        ContentEditCoordinate parent,
        Guid rootId,
        Guid typeId,
        string name) : this(
            (parent ?? throw new ArgumentNullException(nameof(parent))).Item.StoreId,
            rootId,
            typeId,
            name,
            parent.Item.ItemId)
    {
        // The id-based constructor leaves these unset; here they come from the parent coordinate.
        Locale = parent.Locale;
        ParentVersion = parent.Version;
    }

    public ContentCreateRequest2(
        string storeId,
        Guid rootId,
        Guid typeId,
        string name,
        Guid? parentId = null)
    {
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        RootId = rootId;
        TypeId = typeId;
        Name = ContentArguments.Required(name, nameof(name));
        ParentId = parentId;
    }

    public string StoreId { get; }
    public Guid RootId { get; }
    public Guid TypeId { get; }
    public string Name { get; }
    public Guid? ParentId { get; }
    public string Locale { get; set; }
    public int? ParentVersion { get; set; }
    public string ExpectedRevision { get; set; }
}

public sealed class ContentDuplicateRequest
{
    /// <summary>
    /// Source and parent are each null-checked in their own argument before first use; the store
    /// and name checks of the chained constructor run before the cross-store check in the body.
    /// </summary>
    public ContentDuplicateRequest(
        ContentEditCoordinate source,
        ContentEditCoordinate parent,
        Guid rootId,
        string name) : this(
            (source ?? throw new ArgumentNullException(nameof(source))).Item.StoreId,
            source.Item.ItemId,
            rootId,
            name,
            (parent ?? throw new ArgumentNullException(nameof(parent))).Item.ItemId)
    {
        if (!string.Equals(parent.Item.StoreId, source.Item.StoreId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Copy/clone stay within one store; the destination parent belongs to another store.",
                nameof(parent));
        }

        // Locale and Version come from the source, ParentLocale and ParentVersion from the
        // destination parent.
        Locale = source.Locale;
        Version = source.Version;
        ParentLocale = parent.Locale;
        ParentVersion = parent.Version;
    }

    public ContentDuplicateRequest(
        string storeId,
        Guid sourceItemId,
        Guid rootId,
        string name,
        Guid? parentId = null)
    {
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        SourceItemId = sourceItemId;
        RootId = rootId;
        Name = ContentArguments.Required(name, nameof(name));
        ParentId = parentId;
    }

    public string StoreId { get; }
    public Guid SourceItemId { get; }
    public Guid RootId { get; }
    public string Name { get; }
    public Guid? ParentId { get; }
    public bool IncludeChildren { get; set; }
    public string Locale { get; set; }
    public int Version { get; set; }
    public string ParentLocale { get; set; }
    public int? ParentVersion { get; set; }
}

public sealed class ContentMoveRequest
{
    public ContentMoveRequest(
        ContentEditCoordinate source,
        ContentEditCoordinate parent)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        // Store ids compare ordinally, so ids differing only in case count as different stores and
        // are rejected.
        if (!string.Equals(parent.Item.StoreId, source.Item.StoreId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A move never changes store; the destination parent belongs to another store.",
                nameof(parent));
        }
    }

    /// <summary>
    /// Derived from Source rather than stored, so it always matches the source coordinate's store.
    /// </summary>
    public string StoreId => Source.Item.StoreId;
    public ContentEditCoordinate Source { get; }
    public ContentEditCoordinate Parent { get; }
}
