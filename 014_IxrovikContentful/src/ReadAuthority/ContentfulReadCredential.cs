using Ixrovik.Contentful.Preview;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The token a read session sends, the identity its cached answers are kept under, and the
/// linked credential it came from when it is a person's; for a review guest, the guest and the
/// access that admitted it.
/// </summary>
public sealed record ContentfulReadCredential(string Token, string CacheIdentity, long? LinkedCredentialId = null)
{
    public PersonPreviewReviewGuest? ReviewGuest { get; init; }

    internal ContentfulReviewGuestAccess? GuestAccess { get; init; }

    /// <summary>Shows the cache identity, never the token.</summary>
    public override string ToString() => $"{nameof(ContentfulReadCredential)} {{ CacheIdentity = {CacheIdentity} }}";
}
