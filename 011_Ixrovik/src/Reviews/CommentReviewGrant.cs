using System;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// A review grant naming one exact main-page view: store, item,
    /// language and version.
    /// </summary>
    internal sealed class CommentReviewGrant
    {
        internal CommentReviewGrant(string store, Guid itemId, string language, int version)
        {
            // Negative versions are rejected, so zero is the lowest version a grant can name.
            if (!CommentIdentity.IsStore(store) || itemId == Guid.Empty
                || !CommentIdentity.IsLanguage(language) || version < 0)
            {
                throw new ArgumentException("A review grant must identify one exact main-page view.");
            }
            Store = store;
            ItemId = itemId;
            Language = language;
            Version = version;
        }

        private string Store { get; }
        private Guid ItemId { get; }
        private string Language { get; }
        private int Version { get; }

        /// <summary>
        /// Whether a thread belongs to the same main-page revision the grant
        /// names. A thread that is not fully qualified never matches.
        /// </summary>
        internal bool MatchesMain(Comment comment)
        {
            // The qualification check runs first, so the field comparisons below only see a fully
            // qualified thread.
            return CommentIdentity.IsFullyQualified(comment)
                && comment.MainItemStore == Store
                && comment.MainItemId == ItemId
                && comment.Language == Language
                && comment.Version == Version;
        }

        /// <summary>
        /// Whether the thread is writable through this grant: a component
        /// target on the granted page view, or the granted content item itself.
        /// </summary>
        internal bool CoversTarget(Comment comment)
        {
            // The target must share the grant's store, language and version; a component target
            // may be any item, but a content target must be the granted item itself.
            return MatchesMain(comment)
                && comment.TargetStore == Store
                && comment.TargetLanguage == Language
                && comment.TargetVersion == Version
                && ((comment.TargetKind == "component")
                    || (comment.TargetKind == "content" && comment.ItemId == ItemId));
        }
    }
}
