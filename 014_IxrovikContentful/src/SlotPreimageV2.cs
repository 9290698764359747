namespace Ixrovik.Contentful;

/// <summary>
/// The recorded preimage of a layout write: the page (store, item and entry), the locale the
/// page was edited in and the cells the write altered.
/// </summary>
internal sealed record SlotPreimageV2(string Store, Guid Item, string Entry, string PageLocale,
    IReadOnlyList<SlotPreimageCell> Cells);
