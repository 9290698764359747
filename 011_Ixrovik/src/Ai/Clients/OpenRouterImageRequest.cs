/*
 * Request shapes serialized with Newtonsoft.Json into OpenRouter image-generation bodies. One is a
 * chat-style request with messages, modalities and an image config; the other is an images-API
 * request with a prompt, image count, aspect ratio, optional quality and optional reference
 * images. The JsonProperty attributes fix the wire names, so renaming a C# property doesn't change
 * the JSON.
 */
using Newtonsoft.Json;

namespace Ixrovik.Ai.Clients
{
    public class OpenRouterImageRequest
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("messages")]
        public OpenRouterImageMessage[] Messages { get; set; }

        [JsonProperty("modalities")]
        public string[] Modalities { get; set; }

        [JsonProperty("image_config")]
        public OpenRouterImageConfig ImageConfig { get; set; }

        /// <summary>
        /// Always serialized, including false, because no null or default handling applies.
        /// </summary>
        [JsonProperty("stream")]
        public bool Stream { get; set; }
    }

    public class OpenRouterImagesApiRequest
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("n")]
        public int NumberOfImages { get; set; }

        [JsonProperty("aspect_ratio")]
        public string AspectRatio { get; set; }

        // Omitted (null) lets the model pick its own default; the field is
        // only sent when a quality was selected explicitly.
        [JsonProperty("quality", NullValueHandling = NullValueHandling.Ignore)]
        public string Quality { get; set; }

        /// <summary>
        /// When null the field is left out; an empty array would still be sent.
        /// </summary>
        [JsonProperty("input_references", NullValueHandling = NullValueHandling.Ignore)]
        public OpenRouterImageUrlContent[] InputReferences { get; set; }

        [JsonProperty("stream")]
        public bool Stream { get; set; }
    }

    public class OpenRouterImageMessage
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        /// <summary>
        /// Typed as object so it can hold either a plain string or an array of content parts such
        /// as OpenRouterTextContent or OpenRouterImageUrlContent, serialized by runtime shape.
        /// </summary>
        [JsonProperty("content")]
        public object Content { get; set; }
    }

    public class OpenRouterImageConfig
    {
        /// <summary>
        /// This wire name is camelCase "aspectRatio", unlike the snake_case "aspect_ratio" on
        /// OpenRouterImagesApiRequest.
        /// </summary>
        [JsonProperty("aspectRatio")]
        public string AspectRatio { get; set; }
    }

    public class OpenRouterTextContent
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class OpenRouterImageUrlContent
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("image_url")]
        public OpenRouterImageUrl ImageUrl { get; set; }
    }

    public class OpenRouterImageUrl
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

}
