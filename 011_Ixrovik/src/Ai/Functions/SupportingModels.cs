/*
 * Defines the JSON shapes for a component-thumbnail tool: the parameters a caller sends and the
 * result returned to it. JsonProperty attributes fix the camelCase wire names.
 */
using System.Web;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    [PreserveNames]
    public class CreateComponentThumbnailParameters
    {
        /// <summary>
        /// Nullable members stay null when the caller leaves them out.
        /// </summary>
        [JsonProperty("componentId")]
        public string? ComponentId { get; set; }

        [JsonProperty("padding")]
        public int? Padding { get; set; }

        /// <summary>
        /// Width of the browser viewport.
        /// </summary>
        [JsonProperty("viewportWidth")]
        public int? ViewportWidth { get; set; }

        /// <summary>
        /// Height of the browser viewport.
        /// </summary>
        [JsonProperty("viewportHeight")]
        public int? ViewportHeight { get; set; }

        /// <summary>
        /// Optional target context for the capture; null when not sent.
        /// </summary>
        [JsonProperty("targetContext")]
        public CapturePageTargetContext? TargetContext { get; set; }
    }

    [PreserveNames]
    public class CreateComponentThumbnailResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("componentId")]
        public string? ComponentId { get; set; }

        [JsonProperty("mediaItemId")]
        public string? MediaItemId { get; set; }

        [JsonProperty("mediaItemPath")]
        public string? MediaItemPath { get; set; }

        [JsonProperty("thumbnailUrl")]
        public string? ThumbnailUrl { get; set; }

        [JsonProperty("renderingItemId")]
        public string? RenderingItemId { get; set; }

        [JsonProperty("imageWidth")]
        public int? ImageWidth { get; set; }

        [JsonProperty("imageHeight")]
        public int? ImageHeight { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }
    }

}
