/*
 * Holds the outcome of gathering source images: a success flag, raw image bytes, related item
 * descriptors, a field id and an error text. Nothing ties Success to Error or Images.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.Content.Editor
{
    // Source bytes for editor conversion.
    public sealed class ImageEditSources
    {
        public bool Success { get; set; }
        public List<byte[]>? Images { get; set; }
        public ContentItemDescriptor? SourceMediaItem { get; set; }
        public ContentItemDescriptor? ContextItem { get; set; }
        public ContentItemDescriptor? FieldItem { get; set; }
        public Guid? FieldId { get; set; }
        public string? Error { get; set; }
    }
}
