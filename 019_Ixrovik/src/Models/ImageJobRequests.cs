using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    /// <summary>
    /// Request to start an image generation job.
    /// </summary>
    [PreserveNames]
    public class StartImageJobRequest
    {
        /// <summary>
        /// There are no JsonProperty attributes here, so the JSON keys follow the serializer's
        /// naming settings rather than fixed names.
        /// </summary>
        public string Prompt { get; set; }
        public string ItemId { get; set; }
        public string FieldId { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Non-nullable int, so an omitted version arrives as 0.
        /// </summary>
        public int Version { get; set; }
        public string VariantName { get; set; }
        public string PageItemId { get; set; }
        public string TargetFolderId { get; set; }
        public List<SourceImageData> SourceImages { get; set; }
    }

    /// <summary>
    /// Source image data for reference in image generation.
    /// </summary>
    [PreserveNames]
    public class SourceImageData
    {
        /// <summary>
        /// Base64 text is about a third larger than the raw image, so a 3 MB image becomes roughly
        /// 4 MB of text in the request.
        /// </summary>
        public string Base64 { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Response from starting an image generation job.
    /// </summary>
    [PreserveNames]
    public class StartImageJobResponse
    {
        public string JobKey { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
