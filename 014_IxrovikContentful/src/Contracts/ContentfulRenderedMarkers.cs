using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Contentful.Contracts;

// The Contentful build's IRenderedMarkerExtension: it answers the vocabulary
// a produced preview marks its entries and assets with
// ("contentful-live-preview"), issuing each id through the provider's
// existing Issue surface so the two never disagree about what a Contentful
// id becomes.
public sealed class ContentfulRenderedMarkers : IRenderedMarkerExtension
{
    private static readonly IReadOnlyCollection<string> Vocabulary = new[] { "contentful-live-preview" };

    private readonly string? _storeId;
    private readonly ContentfulIssuedIds? _issuedIds;

    private ContentfulRenderedMarkers(string? storeId, ContentfulIssuedIds? issuedIds)
    {
        _storeId = storeId;
        _issuedIds = issuedIds;
    }

    /// <summary>
    /// The shared instance issues nothing: it maps keys to ids without recording them with any
    /// store.
    /// </summary>
    public static ContentfulRenderedMarkers Instance { get; } = new(null, null);

    /// <summary>
    /// A blank store id or a null issued-ids object falls back to the shared instance, so Issue is
    /// never called without a store.
    /// </summary>
    public static ContentfulRenderedMarkers For(string storeId, ContentfulIssuedIds issuedIds) =>
        issuedIds is not null && !string.IsNullOrWhiteSpace(storeId)
            ? new ContentfulRenderedMarkers(storeId, issuedIds)
            : Instance;

    public IReadOnlyCollection<string> Vocabularies => Vocabulary;

    public Guid? ItemOf(string vocabulary, string entityKind, string entityKey)
    {
        // Only this vocabulary is answered, compared ordinally; any other gives null, leaving it
        // to another extension.
        if (!string.Equals(vocabulary, "contentful-live-preview", StringComparison.Ordinal))
            return null;
        if (string.IsNullOrWhiteSpace(entityKey))
            return null;
        // The key is trimmed before issuing and mapping, so " abc " and "abc" give the same item
        // id.
        var key = entityKey.Trim();
        switch (entityKind)
        {
            case "entry":
                // With the shared instance, _issuedIds is null and nothing is issued; _storeId is
                // set whenever _issuedIds is.
                _issuedIds?.Issue(_storeId!, ContentfulIssuedIdKind.Entry, key);
                return ContentfulIds.Entry(key);
            case "asset":
                _issuedIds?.Issue(_storeId!, ContentfulIssuedIdKind.Asset, key);
                return ContentfulIds.Asset(key);
            default:
                return null;
        }
    }
}
