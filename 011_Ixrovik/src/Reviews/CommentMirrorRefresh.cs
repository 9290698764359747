/*
 * Read-only result of a comment mirror refresh. It holds a kind plus, depending on that kind,
 * whether anything changed, why the listing is unknown, a message, a dropped-listing count and
 * optionally the refreshed listing. The constructor is private, so instances come only from the
 * two shared singletons and the Unknown, Applied and Dropped factories.
 */
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Outcome returned by comment mirror refreshers.
    /// </summary>
    public sealed class CommentMirrorRefresh
    {
        /// <summary>
        /// This is a shared instance, so every NotAvailable result is the same object, with zero
        /// dropped and no listing.
        /// </summary>
        public static readonly CommentMirrorRefresh NotAvailable =
            new CommentMirrorRefresh(CommentMirrorRefreshKind.NotAvailable, changed: false, reason: null, message: null, dropped: 0);

        /// <summary>
        /// This is a shared instance like NotAvailable, so Reused results are reference-equal and
        /// carry no listing.
        /// </summary>
        public static readonly CommentMirrorRefresh Reused =
            new CommentMirrorRefresh(CommentMirrorRefreshKind.Reused, changed: false, reason: null, message: null, dropped: 0);

        private CommentMirrorRefresh(
            CommentMirrorRefreshKind kind,
            bool changed,
            CommentListingUnknownReason? reason,
            string message,
            int dropped)
        {
            Kind = kind;
            Changed = changed;
            Reason = reason;
            Message = message;
            DroppedListings = dropped;
        }

        /// <summary>
        /// Only Unknown carries a reason and a message, and its Changed stays false.
        /// </summary>
        public static CommentMirrorRefresh Unknown(CommentListingUnknownReason reason, string message, int dropped)
        {
            return new CommentMirrorRefresh(CommentMirrorRefreshKind.Unknown, changed: false, reason: reason, message: message, dropped: dropped);
        }

        /// <summary>
        /// Changed can be true only through the Applied factories; every other factory fixes it at
        /// false.
        /// </summary>
        public static CommentMirrorRefresh Applied(bool changed, int dropped)
        {
            return new CommentMirrorRefresh(CommentMirrorRefreshKind.Applied, changed: changed, reason: null, message: null, dropped: dropped);
        }

        /// <summary>
        /// Applied outcome carrying the refreshed comment listing.
        /// </summary>
        public static CommentMirrorRefresh Applied(bool changed, int dropped, IReadOnlyList<NativeComment> listing)
        {
            // The object initializer can set Listing because the setter is private to this class;
            // every other factory leaves Listing null.
            return new CommentMirrorRefresh(CommentMirrorRefreshKind.Applied, changed: changed, reason: null, message: null, dropped: dropped)
            {
                Listing = listing
            };
        }

        /// <summary>
        /// Post-refresh comment listing.
        /// </summary>
        public IReadOnlyList<NativeComment> Listing { get; private set; }

        /// <summary>
        /// Reports only the dropped count, with Changed false and Reason and Message null.
        /// </summary>
        public static CommentMirrorRefresh Dropped(int dropped)
        {
            return new CommentMirrorRefresh(CommentMirrorRefreshKind.Dropped, changed: false, reason: null, message: null, dropped: dropped);
        }

        public CommentMirrorRefreshKind Kind { get; }

        public bool Changed { get; }

        public CommentListingUnknownReason? Reason { get; }

        public string Message { get; }

        public int DroppedListings { get; }
    }
}
