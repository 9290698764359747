/*
 * Turns store ids, item ids and field names into descriptors, field values, media facts and bytes.
 * Every read first resolves the store id to a backend through Backend, then addresses the item
 * with ReferenceOf. An unknown store, an empty id or a blank name ends the read with null before
 * any store is asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

// The item, field and media reads the image run needs, all against one given store registry
// through the store contracts. Reads only; a read that fails gives null.
internal sealed class ContractImageReads
{
    private readonly IContentStores _stores;

    public ContractImageReads(IContentStores stores) => _stores = stores;

    public ContentBackend Backend(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        // A null registry, an id the registry cannot resolve and a Resolve that throws all give
        // null, so callers check a single null.
        try { return _stores?.Resolve(storeId); }
        catch (Exception) { return null; }
    }

    /// <summary>The item at one version; zero or less reads the live row.</summary>
    public ContentItemDescriptor Item(string storeId, Guid itemId, string language, int revision)
    {
        if (Backend(storeId) is null || itemId == Guid.Empty) return null;
        // The version is clamped at zero, so revision -3 builds a descriptor at 0 and takes the
        // live read below; only a positive revision goes to ReadSelected.
        var descriptor = new ItemDescriptor(itemId, language, Math.Max(revision, 0)) { Database = storeId };
        return revision > 0
            ? ContractServiceReads.ReadSelected(descriptor, _stores)
            : ContractServiceReads.Read(descriptor, _stores);
    }

    public ContentItemDescriptor Item(string storeId, Guid itemId, string language) =>
        Item(storeId, itemId, language, 0);

    /// <summary>The item as the store holds it now.</summary>
    public ContentItemDescriptor Reread(ContentItemDescriptor item) =>
        item is null ? null : Item(item.StoreId, item.Id, item.LanguageName);

    /// <summary>
    /// An empty ParentId marks an item with no parent. The parent is read live in the child's
    /// language.
    /// </summary>
    public ContentItemDescriptor ParentOf(ContentItemDescriptor item) =>
        item is null || item.ParentId == Guid.Empty ? null : Item(item.StoreId, item.ParentId, item.LanguageName);

    /// <summary>
    /// The lambda is run by Field inside its try block, so a throwing browse read gives null here
    /// too.
    /// </summary>
    public ContentFieldDescriptor FieldById(ContentItemDescriptor item, Guid fieldId) =>
        fieldId == Guid.Empty ? null : Field(item, browse => browse.FieldValueById(ReferenceOf(item), fieldId));

    public ContentFieldDescriptor FieldByName(ContentItemDescriptor item, string fieldName) =>
        string.IsNullOrWhiteSpace(fieldName) ? null : Field(item, browse => browse.FieldValueOf(ReferenceOf(item), fieldName));

    /// <summary>A media item whose medium is a picture.</summary>
    public bool IsImage(ContentItemDescriptor item)
    {
        if (item is null || !item.IsMediaItem) return false;
        try
        {
            var facts = Backend(item.StoreId)?.Media?.FactsOf(ReferenceOf(item));
            // Matches a mime type such as "IMAGE/png" without regard to case; a backend without a
            // media contract, or without facts for the item, gives false.
            return facts?.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The store's media roots; null when the listing is unreadable or incomplete.</summary>
    public async Task<IReadOnlyList<ContentBrowseRoot>> MediaRootsOfAsync(string storeId)
    {
        var roots = await ContentModelDocument.RootsOfAsync(Backend(storeId)?.Browse, storeId).ConfigureAwait(false);
        // A null listing stays null through the conditional call rather than becoming an empty
        // list.
        return roots?.Where(root => root.Kind == ContentBrowseRootKind.Media).ToList();
    }

    /// <summary>The medium's bytes; null when the store serves none for the item.</summary>
    public byte[] BytesOf(ContentItemDescriptor item)
    {
        if (item is null) return null;
        var binary = Backend(item.StoreId)?.Media?.OpenBinary(ReferenceOf(item));
        if (binary is null) return null;
        using var stream = binary.Open();
        using var buffer = new MemoryStream();
        // The whole medium is copied into memory before it is returned.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Field and media reads always address the current version, whatever version the descriptor
    /// was read at.
    /// </summary>
    private static ContentRef ReferenceOf(ContentItemDescriptor item) =>
        new(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current);

    private ContentFieldDescriptor Field(ContentItemDescriptor item, Func<IContentBrowse, FieldValue> read)
    {
        if (item is null) return null;
        var backend = Backend(item.StoreId);
        if (backend?.Browse is null) return null;
        try
        {
            var value = read(backend.Browse);
            if (value is null) return null;
            // The value is matched to its declared field by id when the value carries one,
            // otherwise by name.
            var declared = backend.Types?.DescribeTypeOf(ReferenceOf(item))?.Fields?.FirstOrDefault(field =>
                field is not null && (value.FieldId is { } id ? field.FieldId == id : field.Name == value.Name));
            // The field id falls back from the value's id to the declared id to Guid.Empty. The
            // native value is preferred over the canonical one.
            return new ContentFieldDescriptor(value.FieldId ?? declared?.FieldId ?? Guid.Empty, value.Name,
                declared?.TypeKey, value.NativeValue ?? value.CanonicalValue, declared?.DisplayName,
                declared?.LookupSource, value.Kind, declared?.NativeType);
        }
        catch (Exception) { return null; }
    }
}
