using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Umbraco.Codecs;

namespace Ixrovik.Umbraco.Contracts;

/// One block, resolved where it lives: the document it is shown by and its slot there.
internal sealed record UmbracoBlockItem(UmbracoItem Document, UmbracoCompositionSlot Slot, UmbracoSlotEntry Entry);

/// Block resolution and projections.
internal static class UmbracoBlockItems
{
    /// A block's read. `null` when its document is unknown or unreadable, the block is not shown
    /// by the page's composition, or it is hidden at the requested locale. Block decisions travel
    /// with the document; there is no independent block read decision.
    public static UmbracoBlockItem? Find(UmbracoStoreReads reads, UmbracoReader reader, Guid key, string? locale, string? member)
    {
        // Only blocks noted in exactly one document resolve; unseen and ambiguous keys both return
        // null.
        if (reads.Blocks.DocumentOf(key) is not { } document)
            return null;
        // Requesting a snapshot with true is needed because composition reads it; a trashed or
        // unreadable document hides all its blocks.
        if (reads.Point(reader, document, member, true) is not { Decision: UmbracoReadDecision.Readable, IsTrashed: false, Snapshot: not null } item)
            return null;
        var slot = UmbracoPageComposition.Of(item, locale, reads.DefaultLocale, reads.Types).SlotOf(key);
        // First cannot throw here because SlotOf found the key in this slot; a block that is
        // present but not shown returns null.
        if (slot is null || slot.Items.First(i => i.Key == key) is not { Shown: true } entry)
            return null;
        return new UmbracoBlockItem(item, slot, entry);
    }

    /// A block's stub, its key its own and its document the page that shows it.
    public static ContentStub Stub(UmbracoStoreReads reads, UmbracoBlockItem block, string? locale, string? pagePlace)
    {
        // The block's element type names the stub and its schema; an unknown type falls back to
        // "Block".
        var owner = block.Entry.ContentTypeKey;
        var name = reads.Types.Find(owner)?.Name ?? "Block";
        var document = block.Document;
        var store = reads.StoreId;
        var stub = new ContentStub(
            new ContentRef(store, block.Entry.Key, locale, VersionSelector.Unversioned, UmbracoStoreIds.NativeIdOf(block.Entry.Key)),
            name,
            name,
            new ContentSchemaSummary(owner.ToString("D"), name),
            ContentHasChildren.None,
            pagePlace is null ? null : pagePlace.TrimEnd('/') + "/" + block.Slot.Key + "/" + name,
            null,
            false,
            null,
            false,
            () => new ContentRef(store, document.Id, locale, VersionSelector.Current,
                UmbracoStoreIds.NativeIdOf(document.Id)),
            document.VariantFor(locale)?.Publication ?? ContentPublishState.Draft,
            false);
        return stub;
    }

    /// The locales a block is shown on — its document's content, narrowed to the locales where
    /// the block itself is shown (a block hidden for de lists en only).
    public static IReadOnlyList<string> LocalesOf(UmbracoStoreReads reads, UmbracoBlockItem block)
        => block.Document.LocalesWithContent(reads.Locales)
            .Where(locale =>
                UmbracoPageComposition.Of(block.Document, locale, reads.DefaultLocale, reads.Types)
                    .SlotOf(block.Entry.Key) is { } slot
                && slot.Items.Any(i => i.Key == block.Entry.Key && i.Shown))
            .ToArray();

    /// Insert options: what this block's areas admit. Empty when there is no block
    /// configuration or the block's type is not configured.
    public static IReadOnlyList<ContentBrowseInsertOption> InsertOptionsOf(UmbracoStoreReads reads, UmbracoBlockItem block)
    {
        var configuration = block.Slot.Property.Configuration;
        if (configuration is null || configuration.BlockType(block.Entry.ContentTypeKey) is not { } current)
            return [];
        // A type admitted by several areas is listed once; types the store cannot find are
        // dropped.
        return current.Areas
            .SelectMany(configuration.InArea)
            .DistinctBy(b => b.ContentElementTypeKey)
            .Select(b => (Type: b, Info: reads.Types.Find(b.ContentElementTypeKey)))
            .Where(o => o.Info is not null)
            .Select(o => new ContentBrowseInsertOption(o.Info!.Key, o.Info.Name, UmbracoIcons.OfType(o.Info), o.Type.Thumbnail, false, false, false))
            .ToArray();
    }

    /// A block placement's presentation: its element type's icon and its block type's thumbnail.
    public static ContentPresentation PresentationOf(UmbracoStoreReads reads, UmbracoBlockItem block)
        => new(false,
            UmbracoIcons.Component(reads.Types.Find(block.Entry.ContentTypeKey)?.Icon),
            block.Slot.Property.Configuration?.BlockType(block.Entry.ContentTypeKey)?.Thumbnail);
}
