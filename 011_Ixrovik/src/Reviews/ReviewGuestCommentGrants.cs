using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews;

/// <summary>
/// The outcome of a review reading check for a guest: the reviewed page, whether a review matched,
/// and whether the reviewed item shares comments with what is being read.
/// </summary>
internal sealed class ReviewGuestCheck
{
    internal ReviewGuestCheck(ContentRef reviewedPage, bool reviewMatched, bool sharesComments)
    {
        ReviewedPage = reviewedPage ?? throw new ArgumentNullException(nameof(reviewedPage));
        ReviewMatched = reviewMatched;
        SharesComments = sharesComments;
    }

    /// <summary>
    /// The reviewed item's page, naming exactly the (item, language, version) the review described.
    /// </summary>
    public ContentRef ReviewedPage { get; }

    /// <summary>There is one review for this account, and it covers pages that can be read.</summary>
    public bool ReviewMatched { get; }

    /// <summary>The reviewed item shares comments with what is being read.</summary>
    public bool SharesComments { get; }
}

internal static class ReviewGuestCommentGrants
{
    /// <summary>
    /// The comment grant for an entry of the reviewed page, or null when the check does not allow it.
    /// </summary>
    public static ReviewGuestCommentGrant? Mint(ReviewGuestCheck? check, CommentEntry? entry, IReadOnlyCollection<CommentEntry>? pageEntries)
    {
        // A grant needs both a matched review and shared comments; either missing yields no grant.
        if (check == null || entry == null || !check.ReviewMatched || !check.SharesComments)
            return null;
        var self = new CommentEntry(
            check.ReviewedPage.StoreId,
            check.ReviewedPage.ItemId);
        // The entry must be the reviewed item itself or one listed on its page, and always in the
        // reviewed item's store.
        if ((!entry.Equals(self) && pageEntries?.Contains(entry) != true)
            || !string.Equals(entry.Store, self.Store, StringComparison.Ordinal))
            return null;
        // The grant reads the entry in the reviewed locale at its current version, whichever
        // version was reviewed.
        var page = new ContentRef(entry.Store, entry.ItemId, check.ReviewedPage.Locale,
            VersionSelector.Current);
        return EditorReviewGuestCommentGrant.Create(check.ReviewedPage, page);
    }

    public static CommentReadAuthority? AuthorityFor(ReviewGuestCheck? check, CommentEntry? entry, IReadOnlyCollection<CommentEntry>? pageEntries)
    {
        var grant = Mint(check, entry, pageEntries);
        return grant == null ? null : CommentReadAuthority.ForReviewGuest(grant);
    }
}

/// <summary>
/// Carries the reviewed page from the check that proved it, without letting a comment producer choose
/// the page.
/// </summary>
internal sealed class EditorReviewGuestCommentGrant : ReviewGuestCommentGrant
{
    /// <summary>
    /// The constructor is private, so a grant can only come from Create, called after the checks in
    /// Mint.
    /// </summary>
    private EditorReviewGuestCommentGrant(ContentRef reviewedPage, ContentRef entry) : base(reviewedPage, entry) { }

    internal static ReviewGuestCommentGrant Create(ContentRef reviewedPage, ContentRef entry)
        => new EditorReviewGuestCommentGrant(reviewedPage, entry);
}
