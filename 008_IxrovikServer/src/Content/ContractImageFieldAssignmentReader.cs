using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Extensions.Media;
using Ixrovik.Operations;

namespace Ixrovik.Server.Content;

// Stamping a picture/gallery field after an AI image generation or edit begins from store
// state: the field read again as the provider hands it over, and the main item found through
// the page item lookup, falling back to the session item's contract read. This reader only
// builds the field's value; mutation stays with the editor.
internal sealed class ContractImageFieldAssignmentReader : IImageFieldAssignmentReader
{
    private readonly ContractImageReads _reads;
    private readonly IContentStores _stores;
    private readonly IPageItemLookup _pageItemLookup;

    public ContractImageFieldAssignmentReader(IContentStores stores, IPageItemLookup pageItemLookup)
    {
        _stores = stores;
        _reads = new ContractImageReads(stores);
        _pageItemLookup = pageItemLookup ?? throw new ArgumentNullException(nameof(pageItemLookup));
    }

    public string BuildFieldValue(ContentItemDescriptor item, Guid fieldId, Guid mediaId)
    {
        // Reads the item again from the store so the value is built on the field as the provider
        // holds it now, not on a snapshot that may be stale. An item or field that is gone gives
        // "".
        var fresh = _reads.Reread(item);
        var revision = fresh is null ? null : _reads.FieldById(fresh, fieldId);
        return revision is null
            ? ""
            : StoreMediaFields.ValueFor(item.StoreId, StoreMediaFields.FactsOf(revision), revision.Value, mediaId) ?? "";
    }

    public ItemDescriptor GetMainItem(
        ContentItemDescriptor contextItem, ContentItemDescriptor fieldItem, ItemDescriptor sessionItem)
    {
        // Order: the page item of the context (or, failing that, the field item), then the session
        // item read through the contracts, then the re-read items themselves.
        var freshContext = _reads.Reread(contextItem);
        var freshField = _reads.Reread(fieldItem);
        return ItemDescriptors.From(
            _pageItemLookup.FindPageItem(freshContext ?? freshField)
            ?? ContractServiceReads.Read(sessionItem, _stores)
            ?? freshContext ?? freshField);
    }
}
