/*
 * Resolves a thumbnail address by passing the token to the authorized projection, which supplies
 * the answer or null.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Thumbnail addresses resolved by the authorized projection.
/// </summary>
internal sealed class ContentfulAuthorizedThumbnailAddresses : IThumbnailAddressExtension
{
    private readonly ContentfulAuthorizedProjection _projection;

    /// <summary>Wraps this authorized copy.</summary>
    public ContentfulAuthorizedThumbnailAddresses(ContentfulAuthorizedProjection projection)
    {
        // A null projection fails here at construction rather than at the first lookup.
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
    }

    /// <inheritdoc />
    public string? ThumbnailAddressOf(ContentRef owner, string thumbnailToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The owner is only null-checked; the address depends on the token alone.
        return _projection.ThumbnailAddressOf(thumbnailToken);
    }
}
