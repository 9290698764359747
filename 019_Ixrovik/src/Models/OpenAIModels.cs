namespace Ixrovik.Models
{
    using Newtonsoft.Json;

    using Ixrovik.Core.Attributes;

    /// <summary>
    /// Request body sent to the OpenAI image generation API endpoint.
    /// </summary>
    [PreserveNames]
    public class OpenAIImageRequestDto
    {
        /// <summary>
        /// The model to use for responses generation.
        /// </summary>
        /// <value>
        /// The model to use for responses generation.
        /// </value>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// The text prompt that will be sent to the API for response generation.
        /// </summary>
        /// <value>
        /// The text prompt that will be sent to the API for response generation.
        /// </value>
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        /// <summary>
        /// A flag to specify that the request is a streaming request.
        /// </summary>
        /// <value>
        /// A flag to specify that the request is a streaming request.
        /// </value>
        [JsonProperty("stream")]
        public bool Stream { get; set; }

        /// <summary>
        /// Number of partial image chunks to return during streaming (if stream is true).
        /// </summary>
        /// <value>
        /// Number of partial image chunks to return during streaming (if stream is true).
        /// </value>
        [JsonProperty("partial_images")]
        public int PartialImages { get; set; }

        /// <summary>
        /// The size of the generated image.
        /// </summary>
        /// <value>
        /// The size of the generated image.
        /// </value>
        [JsonProperty("size")]
        public string Size { get; set; }

        /// <summary>
        /// Moderation strength (auto or low).
        /// </summary>
        /// <value>
        /// Moderation strength (auto or low).
        /// </value>
        [JsonProperty("moderation")]
        public string Moderation { get; set; }
    }

    /// <summary>
    /// One line of a batch input file carries this body inside EmbeddingBatchRequestDto.Body. Input
    /// is a single string, so each line embeds one text.
    /// </summary>
    [PreserveNames]
    public class EmbeddingBatchRequestBodyDto
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("input")]
        public string Input { get; set; }

        [JsonProperty("encoding_format")]
        public string EncodingFormat { get; set; }

        /// <summary>
        /// Dimensions is a plain int, so Newtonsoft.Json writes it even when it is 0.
        /// EmbeddingApiBodyDto makes the same field nullable instead.
        /// </summary>
        [JsonProperty("dimensions")]
        public int Dimensions { get; set; }

        [JsonProperty("metadata")]
        public EmbeddingBatchMetadataDto Metadata { get; set; }
    }

    [PreserveNames]
    public class EmbeddingBatchMetadataDto
    {
        [JsonProperty("count")]
        public int Count { get; set; }
    }

    [PreserveNames]
    public class EmbeddingBatchRequestDto
    {
        /// <summary>
        /// custom_id ties each batch result line back to its request, so values should not repeat
        /// within one input file.
        /// </summary>
        [JsonProperty("custom_id")]
        public string CustomId { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("body")]
        public EmbeddingBatchRequestBodyDto Body { get; set; }
    }

    [PreserveNames]
    public class EmbeddingApiBodyDto
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("input")]
        public string Input { get; set; }

        [JsonProperty("encoding_format")]
        public string EncodingFormat { get; set; }

        /// <summary>
        /// Nullable here, so callers can leave the size unset. Whether a null is written as
        /// "dimensions": null or left out depends on the serializer settings.
        /// </summary>
        [JsonProperty("dimensions")]
        public int? Dimensions { get; set; }
    }

    /// <summary>
    /// Starts a batch over an already uploaded file whose lines are EmbeddingBatchRequestDto
    /// records.
    /// </summary>
    [PreserveNames]
    public class EmbeddingBatchFileRequestDto
    {
        [JsonProperty("input_file_id")]
        public string InputFileId { get; set; }

        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("completion_window")]
        public string CompletionWindow { get; set; }
    }
}
