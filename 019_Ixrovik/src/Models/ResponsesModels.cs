using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    /// <summary>
    /// Base response for operations that return simple operation results.
    /// </summary>
    [PreserveNames]
    public class OperationResultResponse
    {
        /// <summary>
        /// The flag is named Succeeded here but Success in the responses below, so clients must
        /// read the key that matches each type.
        /// </summary>
        public bool Succeeded { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Response for success/error status responses.
    /// </summary>
    [PreserveNames]
    public class SuccessResponse
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// Response for error responses.
    /// </summary>
    [PreserveNames]
    public class ErrorResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Response for rate-limited responses.
    /// </summary>
    [PreserveNames]
    public class RateLimitResponse
    {
        /// <summary>
        /// Keys are pinned to lowercase names. The unpinned responses in this file take whatever
        /// the serializer's naming settings produce.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Non-nullable int, so an unset value is sent as 0 seconds.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("retryAfterSeconds")]
        public int RetryAfterSeconds { get; set; }
    }

    /// <summary>
    /// Response for success with message.
    /// </summary>
    [PreserveNames]
    public class SuccessMessageResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Response for session reconnect.
    /// </summary>
    [PreserveNames]
    public class SessionReconnectResponse
    {
        [Newtonsoft.Json.JsonProperty("succeeded")]
        public bool Succeeded { get; set; }

        /// <summary>
        /// A Guid cannot be null, so an unset value is the default Guid rather than null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sessionId")]
        public Guid SessionId { get; set; }
    }

    /// <summary>
    /// DTO for item lookup options (languages, templates).
    /// </summary>
    [PreserveNames]
    public class LookupItemDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Response for source lookup.
    /// </summary>
    [PreserveNames]
    public class LookupSourcesResponse
    {
        public List<LookupItemDto> Items { get; set; }
        public string Database { get; set; }
    }

    /// <summary>
    /// DTO for rendering parameter field metadata.
    /// </summary>
    [PreserveNames]
    public class RenderingParameterFieldDto
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string SectionTitle { get; set; }
        public string Type { get; set; }
        public string InputType { get; set; }
        public List<LookupItemDto> Options { get; set; }
    }

    /// <summary>
    /// Response for rendering parameters schema.
    /// </summary>
    [PreserveNames]
    public class RenderingParametersSchemaResponse
    {
        public string ParametersTemplateId { get; set; }
        public List<RenderingParameterFieldDto> Fields { get; set; }
    }

    /// <summary>
    /// Response for image upload.
    /// </summary>
    [PreserveNames]
    public class UploadImageResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Nullable, so a reply without an uploaded item can carry no Id. IdResponse below differs:
        /// its Guid always holds a value.
        /// </summary>
        public Guid? Id { get; set; }
    }

    /// <summary>
    /// Response for ID-only responses.
    /// </summary>
    [PreserveNames]
    public class IdResponse
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Response for string ID responses.
    /// </summary>
    [PreserveNames]
    public class StringIdResponse
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Response for review ID.
    /// </summary>
    [PreserveNames]
    public class ReviewIdResponse
    {
        public string ReviewId { get; set; }
    }

    /// <summary>
    /// Response for secret validation.
    /// </summary>
    [PreserveNames]
    public class SecretValidationResponse
    {
        public bool SecretValid { get; set; }
        public bool RequiresSecret { get; set; }
        /// <summary>
        /// Expired is reported separately from SecretValid, so one reply can carry both a valid
        /// secret and an expired flag.
        /// </summary>
        public bool Expired { get; set; }
    }

    /// <summary>
    /// Response for index action.
    /// </summary>
    [PreserveNames]
    public class IndexStatusResponse
    {
        /// <summary>
        /// Typed as object, so each status is written with whatever runtime shape is assigned. The
        /// code that fills it decides the JSON.
        /// </summary>
        public object IndexStatus { get; set; }
        public object ImportStatus { get; set; }
        public object CentroidsStatus { get; set; }
        public object CollectionStatus { get; set; }
        public object QueueStatus { get; set; }
    }

    /// <summary>
    /// Response for retry failed requests.
    /// </summary>
    [PreserveNames]
    public class RetryFailedRequestsResponse
    {
        [Newtonsoft.Json.JsonProperty("retried")]
        public int Retried { get; set; }
    }

    /// <summary>
    /// DTO for index rebuild status.
    /// </summary>
    [PreserveNames]
    public class IndexRebuildStatusPayload
    {
        public string Phase { get; set; }
        public bool IsActive { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Counters are nullable, so a phase can leave a count unset (null) instead of sending 0.
        /// </summary>
        public int? ItemsProcessed { get; set; }
        public int? LanguageVersionsProcessed { get; set; }
        public int? BatchesUploaded { get; set; }
        public int? SuccessCount { get; set; }
        public int? ErrorCount { get; set; }
        public List<string> RecentErrors { get; set; }
        public string CurrentItem { get; set; }
        public int? CurrentBatch { get; set; }
        public int? TotalBatches { get; set; }
        public int? PendingCount { get; set; }
        public string SubPhase { get; set; }
    }
}
