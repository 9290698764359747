/*
 * Request and response shapes for a JSON AI API, written through Newtonsoft.Json under snake_case
 * wire names. They cover a streaming image-generation request, a direct embeddings body, and the
 * batch flow. In that flow, each embedding request becomes one JSONL line: a custom_id, an HTTP
 * method and url, and a nested body with its own metadata object. The batch-creation payload then
 * points at the uploaded file by its id. Every property is a settable auto-property, so the code
 * that fills these objects decides which fields are present and what values they hold.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    // Models for OpenAI image-generation API request (streaming JSON body)
    [PreserveNames()]
    public class OpenAIImageRequestDto
    {
        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("prompt")]
        public string? Prompt { get; set; }

        /// <summary>
        /// Stream and PartialImages are non-nullable, so under default serializer settings they are
        /// always written, as false and 0 when never set.
        /// </summary>
        [JsonProperty("stream")]
        public bool Stream { get; set; }

        [JsonProperty("partial_images")]
        public int PartialImages { get; set; }

        [JsonProperty("size")]
        public string? Size { get; set; }

        [JsonProperty("moderation")]
        public string? Moderation { get; set; }
    }

    // Models for JSONL batch file creation (embeddings batch API)
    [PreserveNames()]
    public class EmbeddingBatchRequestBodyDto
    {
        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("input")]
        public string? Input { get; set; }

        [JsonProperty("encoding_format")]
        public string? EncodingFormat { get; set; }

        /// <summary>
        /// Dimensions is a plain int here, so an unset value goes out as 0 under default settings;
        /// the direct EmbeddingApiBodyDto uses int? instead and can send null.
        /// </summary>
        [JsonProperty("dimensions")]
        public int Dimensions { get; set; }

        /// <summary>
        /// Serialized as a nested object, for example "metadata": {"count": 3}.
        /// </summary>
        [JsonProperty("metadata")]
        public EmbeddingBatchMetadataDto? Metadata { get; set; }
    }

    [PreserveNames()]
    public class EmbeddingBatchMetadataDto
    {
        [JsonProperty("count")]
        public int Count { get; set; }
    }

    [PreserveNames()]
    public class EmbeddingBatchRequestDto
    {
        /// <summary>
        /// CustomId is the only per-line identifier in this shape, so the caller has to give each
        /// line of a batch file its own value to tell the lines apart.
        /// </summary>
        [JsonProperty("custom_id")]
        public string? CustomId { get; set; }

        [JsonProperty("method")]
        public string? Method { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }

        /// <summary>
        /// The embedding request itself nests here, so one JSONL line is this object with the body
        /// inside it.
        /// </summary>
        [JsonProperty("body")]
        public EmbeddingBatchRequestBodyDto? Body { get; set; }
    }

    // Representation of the body payload for the embeddings API
    [PreserveNames()]
    public class EmbeddingApiBodyDto
    {
        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("input")]
        public string? Input { get; set; }

        [JsonProperty("encoding_format")]
        public string? EncodingFormat { get; set; }

        [JsonProperty("dimensions")]
        public int? Dimensions { get; set; }
    }

    // Models for batch creation payload
    [PreserveNames()]
    public class EmbeddingBatchFileRequestDto
    {
        /// <summary>
        /// Refers to a file that was already uploaded by other means; this payload carries only its
        /// id, not the file content.
        /// </summary>
        [JsonProperty("input_file_id")]
        public string? InputFileId { get; set; }

        [JsonProperty("endpoint")]
        public string? Endpoint { get; set; }

        [JsonProperty("completion_window")]
        public string? CompletionWindow { get; set; }
    }
}
