using Ixrovik.Contentful.Preview;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The token a CMA call is sent with and the reference it is known by; for a review guest, the
/// guest and the access that admitted it.
/// </summary>
public sealed record CmaCredential(string Token, CredentialRef Reference)
{
    public PersonPreviewReviewGuest? ReviewGuest { get; init; }

    internal ContentfulReviewGuestAccess? GuestAccess { get; init; }
}
