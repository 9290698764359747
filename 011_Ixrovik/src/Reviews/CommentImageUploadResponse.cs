/*
 * Plain data holder with four settable properties: a Guid id, URL, content type and long size.
 */
using System;

namespace Ixrovik.Reviews
{
    public class CommentImageUploadResponse
    {
        public Guid ImageId { get; set; }
        public string Url { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
    }
}
