using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco adapter's thumbnail address, built from the portable thumbnail token
/// (<see cref="UmbracoBlockThumbnails"/>) and delivered as the host's presentation extension.
/// </summary>
internal sealed class UmbracoThumbnailAddresses : IThumbnailAddressExtension, IContentExtension
{
    private readonly string _storeId;
    private readonly Uri _baseUri;

    internal UmbracoThumbnailAddresses(string storeId, Uri baseUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        _storeId = storeId;
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
    }

    /// <remarks>
    /// <c>owner</c> is a ContentRef, and a reference from ANOTHER provider's store answers
    /// null: this adapter translates only its own ids, and its store id is how its refs
    /// introduce themselves. A token that yields no valid address answers null as well.
    /// </remarks>
    public string? ThumbnailAddressOf(ContentRef owner, string thumbnailToken)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // Store ids compare ordinally, so ids differing only in case belong to different stores.
        if (!StringComparer.Ordinal.Equals(owner.StoreId, _storeId) || string.IsNullOrWhiteSpace(thumbnailToken))
        {
            return null;
        }

        try
        {
            // AddressOf can throw UriFormatException for a token it cannot turn into an address.
            return UmbracoBlockThumbnails.AddressOf(_baseUri, thumbnailToken);
        }
        catch (UriFormatException)
        {
            // A malformed token answers null like a foreign ref, so one bad block does not fail
            // the whole presentation.
            return null;
        }
    }
}
