using System;
using System.Linq;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The coordinates that identify a comment: its main page, its typed target and, for a native
    /// row, where it lives in the content source. Rows that lack full coordinates are legacy audit
    /// records and stay read-only.
    /// </summary>
    public static class CommentIdentity
    {
        /// <summary>
        /// A store name fits the NVarChar(450) columns, is not blank and has no leading or trailing
        /// whitespace or control characters, so each store has exactly one spelling.
        /// </summary>
        public static bool IsStore(string store)
            => !string.IsNullOrWhiteSpace(store)
                && store.Length <= 450
                && store == store.Trim()
                && store.All(c => !char.IsControl(c));

        /// <summary>
        /// A single language name fitting the NVarChar(50) columns; the "*" wildcard is not a
        /// language.
        /// </summary>
        public static bool IsLanguage(string language)
            => !string.IsNullOrWhiteSpace(language)
                && language.Length <= 50
                && language != "*"
                && language.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

        /// <summary>A row that lives in the content source and is mirrored here.</summary>
        public static bool IsNative(Comment comment)
            => comment != null && comment.Residence == "native";

        /// <summary>A native row the content source has confirmed, so it carries its native id.</summary>
        public static bool IsConfirmedNative(Comment comment)
            => IsNative(comment) && comment.NativeState == "native";

        /// <summary>A native row that applies to its entry in every language.</summary>
        public static bool IsEntryWide(Comment comment)
            => IsNative(comment) && comment.LocaleScope == "entry";

        /// <summary>Names compare case-insensitively; a blank author or name never matches.</summary>
        public static bool IsAuthor(Comment comment, string userName)
            => comment != null
                && !string.IsNullOrWhiteSpace(userName)
                && !string.IsNullOrWhiteSpace(comment.Author)
                && string.Equals(comment.Author, userName, StringComparison.OrdinalIgnoreCase);

        /// <summary>The main page's store, id, language and a nonnegative version are all present.</summary>
        public static bool HasMainCoordinate(Comment comment)
            => comment != null
                && IsStore(comment.MainItemStore)
                && comment.MainItemId != Guid.Empty
                && IsLanguage(comment.Language)
                && comment.Version >= 0;

        /// <summary>
        /// The main coordinate and a typed target: "content" with its item, or "component", each with
        /// the target's store, language and nonnegative version.
        /// </summary>
        public static bool IsFullyQualified(Comment comment)
            => HasMainCoordinate(comment)
                && (comment.TargetKind == "component"
                    || (comment.TargetKind == "content" && comment.ItemId.HasValue && comment.ItemId.Value != Guid.Empty))
                && IsStore(comment.TargetStore)
                && IsLanguage(comment.TargetLanguage)
                && comment.TargetVersion is >= 0;

        public static void RequireWritable(Comment comment)
        {
            if (!IsFullyQualified(comment))
            {
                throw new ArgumentException(
                    "A comment requires explicit main-page and typed target coordinates. Legacy comments are read-only audit records.");
            }
        }

        /// <summary>
        /// Only rows that are not fully qualified pass. An administrator can read any of them; other
        /// users only those they wrote.
        /// </summary>
        public static bool CanReadLegacyAudit(Comment comment, string userName, bool administrator)
            => comment != null
                && !IsFullyQualified(comment)
                && (administrator || IsAuthor(comment, userName));

        /// <summary>
        /// A content reference names its store; a settings tag names none.
        /// </summary>
        public static bool IsQualifiedReference(CommentRelatedItem reference)
            => reference != null
                && reference.ItemId != Guid.Empty
                && ((reference.ReferenceKind == "content" && IsStore(reference.Store))
                    || (reference.ReferenceKind == "setting-tag" && reference.Store == null));

        /// <summary>Kind, store and id compare ordinally.</summary>
        public static bool SameReference(CommentRelatedItem a, CommentRelatedItem b)
            => a != null && b != null
                && a.ReferenceKind == b.ReferenceKind
                && a.Store == b.Store
                && a.ItemId == b.ItemId;

        /// <summary>Both rows name the same main page at the same language and version.</summary>
        public static bool SameMain(Comment a, Comment b)
            => HasMainCoordinate(a) && HasMainCoordinate(b)
                && a.MainItemStore == b.MainItemStore
                && a.MainItemId == b.MainItemId
                && a.Language == b.Language
                && a.Version == b.Version;

        /// <summary>Both rows name the same typed target at the same language and version.</summary>
        public static bool SameTarget(Comment a, Comment b)
            => a != null && b != null
                && a.TargetKind == b.TargetKind
                && a.TargetStore == b.TargetStore
                && a.ItemId == b.ItemId
                && a.TargetLanguage == b.TargetLanguage
                && a.TargetVersion == b.TargetVersion;
    }
}
