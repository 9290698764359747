using System;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// An image attached to comments, stored with its bytes. Scope names what the image belongs
    /// to; ScopeId, ScopeStore, ScopeLanguage and ScopeVersion pin that item when it is a content
    /// item. CommentId is null until the image is linked to a comment.
    /// </summary>
    public class CommentImage
    {
        public Guid ImageId { get; set; }
        public string Scope { get; set; }
        public Guid? ScopeId { get; set; }
        public string ScopeStore { get; set; }
        public string ScopeLanguage { get; set; }
        public int? ScopeVersion { get; set; }
        public Guid? CommentId { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public byte[] Content { get; set; }
        public string UploadedBy { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
