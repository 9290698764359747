using Ixrovik.Extensions.Preview;
using Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Integrations.Kit.Preview;

/// <summary>
/// The signed review scope a review guest's reads carry to a connector: the review's pages of one store, granted to
/// the mount's reviewer user for a short while, signed with this host's review-scope key.
/// </summary>
public static class ReviewGuestScopes
{
    /// <summary>How long a signed scope is accepted; one is signed for every read, so it never needs to last.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>The host's current signing key, or null when the host holds none.</summary>
    public static ReviewScopeSigningKey? CurrentKey(Func<ReviewScopeSigningKey>? key) => key?.Invoke();

    /// <summary>The scope documents of <paramref name="guest"/>'s pages: each page by its item id, with its subitem grant and its locale.</summary>
    public static IReadOnlyList<ReviewScopeDocument> DocumentsOf(PersonPreviewReviewGuest guest)
    {
        ArgumentNullException.ThrowIfNull(guest);
        return guest.Pages
            .Select(page => new ReviewScopeDocument(page.ItemId.ToString("D"), page.IncludeSubitems, [page.Locale]))
            .ToArray();
    }

    /// <summary>
    /// The compact signed scope of <paramref name="guest"/>'s review for <paramref name="storeId"/>, under the
    /// reviewer user <paramref name="reviewer"/>, issued at <paramref name="now"/> and accepted for <see cref="Lifetime"/>.
    /// </summary>
    public static string Sign(
        PersonPreviewReviewGuest guest,
        string storeId,
        string reviewer,
        IReadOnlyList<ReviewScopeDocument> documents,
        IReadOnlyList<string> media,
        ReviewScopeSigningKey key,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(guest);
        ArgumentNullException.ThrowIfNull(key);
        var scope = new ReviewScope(guest.ReviewId.ToString("D"), storeId, reviewer, documents, media, now, now + Lifetime);
        return ReviewScopeToken.Sign(scope, key);
    }
}
