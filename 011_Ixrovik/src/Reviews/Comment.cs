using System;
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Represents a comment/annotation on a content item.
    /// Serializes to the same JSON format as the JS markdownview Annotation class.
    /// </summary>
    public class Comment
    {
        /// <summary>
        /// Property names set the JSON shape shared with the JS Annotation class, so renaming one
        /// changes the serialized field name.
        /// </summary>
        public Guid Id { get; set; }
        public Guid MainItemId { get; set; }
        /// <summary>The content store of the main item.</summary>
        public string MainItemStore { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// MainItemId, Language and Version together identify the item version that carries the
        /// comment.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// The item that this comment applies to. Can be a child of MainItemId (e.g., a rendering item).
        /// Null means the comment applies to the main item itself.
        /// </summary>
        public Guid? ItemId { get; set; }
        /// <summary>
        /// Kind, store, language and version of the item the comment is placed on.
        /// </summary>
        public string TargetKind { get; set; }
        public string TargetStore { get; set; }
        public string TargetLanguage { get; set; }
        public int? TargetVersion { get; set; }
        public Guid? FieldId { get; set; }
        /// <summary>
        /// snapshot of the field value at the time the comment is added.
        /// </summary>
        public string FieldValue { get; set; }
        /// <summary>
        /// Character offset in the field value where the commented text begins.
        /// Null means the comment applies to the entire field content.
        /// </summary>
        public int? RangeStart { get; set; }
        /// <summary>
        /// Character offset in the field value where the commented text ends.
        /// Null means the comment applies to the entire field content.
        /// </summary>
        public int? RangeEnd { get; set; }
        public string Author { get; set; }
        public DateTime Created { get; set; }
        public string Text { get; set; }
        public bool IsResolved { get; set; }
        public string ResolvedBy { get; set; }
        /// <summary>
        /// Nullable so that an unresolved comment carries no date.
        /// </summary>
        public DateTime? ResolvedDate { get; set; }

        // Enriched display fields (populated at retrieval time)
        public string FieldName { get; set; }
        /// <summary>
        /// Display-only values. They play no part in identifying the comment.
        /// </summary>
        public string ItemName { get; set; }
        public string MainItemName { get; set; }
        public string AuthorDisplayName { get; set; }

        /// <summary>
        /// Serialized as semicolon-delimited IDs of related items (rendering items) that have comment counts.
        /// Maps to JS field "Tags". Parsed from semicolon-delimited string.
        /// </summary>
        public string Tags { get; set; }

        /// <summary>
        /// Enriched at retrieval time: list of related items with badge info.
        /// Populated by queries that understand Tags.
        /// </summary>
        public List<CommentRelatedItem> RelatedItems { get; set; }

        /// <summary>
        /// Parent comment ID, or null for top-level comments.
        /// </summary>
        public Guid? ParentCommentId { get; set; }

        /// <summary>Whether a reply quotes its parent comment.</summary>
        public bool QuoteParentComment { get; set; }

        /// <summary>The suggested edit the comment belongs to, if any.</summary>
        public Guid? SuggestedEditId { get; set; }

        /// <summary>
        /// Where the comment lives: "local" in the editor's own table, or "native" in the content
        /// source, mirrored here.
        /// </summary>
        public string Residence { get; set; }
        public string Origin { get; set; }
        public string LocaleScope { get; set; }

        /// <summary>The main item of the editing context the comment was written in.</summary>
        public string ContextMainStore { get; set; }
        public Guid? ContextMainId { get; set; }
        public string ContextMainLanguage { get; set; }
        public int? ContextMainVersion { get; set; }

        /// <summary>The content source's own identity and state of a native comment.</summary>
        public string NativeId { get; set; }
        public string NativeParentId { get; set; }
        public long? NativeVersion { get; set; }
        public string NativeState { get; set; }
        public string NativeFieldKey { get; set; }
        public string CmsAuthorId { get; set; }

        /// <summary>A row without full coordinates is a legacy audit record and cannot be written.</summary>
        public bool IsReadOnly => !CommentIdentity.IsFullyQualified(this);
    }
}
