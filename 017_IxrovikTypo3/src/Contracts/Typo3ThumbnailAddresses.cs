using Ixrovik.Extensions.Presentation;

namespace Ixrovik.Typo3.Contracts;

/// <summary>Resolves a thumbnail token to an absolute address under the store's base address.</summary>
/// <remarks>
///     Returns <c>null</c> for content of another store, and for a token that is empty,
///     carries a colon, query, fragment or backslash, or has an empty or dot segment.
/// </remarks>
internal sealed class Typo3ThumbnailAddresses : IThumbnailAddressExtension
{
    private readonly string _storeId;
    private readonly Uri _baseUri;

    internal Typo3ThumbnailAddresses(string storeId, Uri baseUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        _storeId = storeId;
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
    }

    public string? ThumbnailAddressOf(Ixrovik.Content.Contracts.ContentRef owner, string thumbnailToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Ordinal match, so store ids differing only in case count as another store.
        if (!string.Equals(owner.StoreId, _storeId, StringComparison.Ordinal))
        {
            return null;
        }

        // Leading slashes are dropped so the token resolves relative to the base path instead of
        // replacing it; a null token becomes null and is rejected below.
        var trimmed = thumbnailToken?.Trim().TrimStart('/');
        // Each rejected form could leave the base: a colon makes a scheme, "?" and "#" change
        // query or fragment, a backslash may act as a separator, and "." or ".." segments climb
        // out.
        if (string.IsNullOrEmpty(trimmed) ||
            trimmed.Contains(':', StringComparison.Ordinal) ||
            trimmed.Contains('?', StringComparison.Ordinal) ||
            trimmed.Contains('#', StringComparison.Ordinal) ||
            trimmed.Contains('\\', StringComparison.Ordinal) ||
            trimmed.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            return null;
        }

        return new Uri(_baseUri, trimmed).AbsoluteUri;
    }
}
