/*
 * Resolves a thumbnail token to an address by passing the token alone to the provider.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;

namespace Ixrovik.Contentful.Contracts;

// Answers a thumbnail token's address for the Contentful build through the
// provider.
internal sealed class ContentfulThumbnailAddresses : IThumbnailAddressExtension
{
    private readonly ContentfulItemProvider _provider;

    public ContentfulThumbnailAddresses(ContentfulItemProvider provider) =>
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public string? ThumbnailAddressOf(ContentRef owner, string thumbnailToken)
    {
        // A null owner throws before the provider is asked.
        ArgumentNullException.ThrowIfNull(owner);
        return _provider.ThumbnailAddressOf(thumbnailToken);
    }
}
