using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// Which document holds a given block. A block's locator carries no document, and a block lives
/// inside its document's values, so the host must find the hosting document. Built by noting
/// every document as it is read; the one document is then read directly. Histories are not
/// noted (their values are too large and they are the rare path) — the index is recency-shaped.
internal sealed class UmbracoBlockIndex
{
    /// <summary>
    /// Maps each block key to its single hosting document, or to the Ambiguous marker once a second
    /// document has been seen holding it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _documentOf = new();
    /// <summary>
    /// A fixed sentinel that DocumentOf never returns; a real document with this id would be read
    /// as ambiguous.
    /// </summary>
    private static readonly Guid Ambiguous = new("ffffffff-ffff-4fff-bfff-ffffffffffff");

    /// The document whose value holds this block, when it was seen in exactly one.
    public Guid? DocumentOf(Guid blockKey)
        => _documentOf.TryGetValue(blockKey, out var document) && document != Ambiguous ? document : null;

    /// True when more than one document has been seen holding this block — a block is one item,
    /// so the host's answer would depend on traversal order. The listing refuses such a place
    /// rather than place the block wherever the enumeration happened to begin.
    public bool IsAmbiguous(Guid blockKey)
        => _documentOf.TryGetValue(blockKey, out var document) && document == Ambiguous;

    /// Record which document a read value came from, by every block it holds.
    public void Note(Guid documentId, IEnumerable<UmbracoValue> values)
    {
        foreach (var value in values)
        {
            // Values that are not block values are skipped.
            if (UmbracoBlockPlaces.BlocksOf(value.EditorAlias, value.Value) is not { } blocks)
                continue;
            // Only content keys are indexed; settings keys never resolve to a document.
            foreach (var key in ContentKeys(blocks))
                Note(documentId, key);
        }
    }

    /// Record one block as held by a document; a block seen in a second document is marked
    /// ambiguous.
    public void Note(Guid documentId, Guid blockKey)
        => _documentOf.AddOrUpdate(blockKey, documentId, (_, held) => held == documentId ? held : Ambiguous);

    /// A grid or list's `contentData` keys. Kept beside the index so block resolution is a pure
    /// read with no dependency on the editor codecs (which shape values for the property params).
    internal static IEnumerable<Guid> ContentKeys(JsonElement value)
    {
        // Any value that is not an object, or whose contentData is missing or not an array, yields
        // no keys instead of throwing.
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("contentData", out var content))
            yield break;
        if (content.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var entry in content.EnumerateArray())
        {
            // Entries whose key is absent, not a string or not a GUID are skipped silently.
            if (entry.ValueKind == JsonValueKind.Object
                && entry.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.String
                && Guid.TryParse(key.GetString(), out var block))
                yield return block;
        }
    }
}
