using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;
using Ixrovik.Magnolia.Codecs;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Resolves a field's thumbnail request token against one store — the codec decides what
/// the token is (a dam asset for Magnolia), the extension holds the host to turn that
/// into an address.
/// </summary>
internal sealed class MagnoliaThumbnailAddresses
    : IThumbnailAddressExtension
{
    private readonly string _storeId;
    private readonly System.Uri _baseUri;

    internal MagnoliaThumbnailAddresses(string storeId, System.Uri baseUri)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        _storeId = storeId;
        // A null base address is rejected here, so the later Uri combination always has a base.
        _baseUri = baseUri ?? throw new System.ArgumentNullException(nameof(baseUri));
    }

    /// <inheritdoc />
    public string? ThumbnailAddressOf(ContentRef owner, string thumbnailToken)
    {
        System.ArgumentNullException.ThrowIfNull(owner);
        // A token from another store is not answered here.
        if (!System.StringComparer.Ordinal.Equals(owner.StoreId, _storeId))
        {
            return null;
        }

        // The token is trimmed before decoding. A null token or a token that is not an asset gives
        // no address.
        var asset = MagnoliaValueCodec.AssetOf(thumbnailToken?.Trim());
        // The Uri joining rules replace the base's last segment unless the base ends with '/'.
        return asset is null
            ? null
            : new System.Uri(_baseUri, "dam/jcr:" + asset.Uuid).AbsoluteUri;
    }
}
