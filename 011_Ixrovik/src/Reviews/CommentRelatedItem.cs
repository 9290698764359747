using System;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// A lightweight representation of a related item with comment badges.
    /// </summary>
    public class CommentRelatedItem
    {
        /// <summary>
        /// The ID that appears in Comment.Tags. The remaining properties are display data for the
        /// badge.
        /// </summary>
        public Guid ItemId { get; set; }
        /// <summary>What the reference names: "content" for a content item, "setting-tag" for a configured tag.</summary>
        public string ReferenceKind { get; set; }
        /// <summary>The content store of a content reference.</summary>
        public string Store { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string TemplateName { get; set; }
    }
}
