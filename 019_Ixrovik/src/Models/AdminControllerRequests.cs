/*
 * Defines two request bodies that each point at one component on a page: a page item descriptor
 * plus a component id string. Both classes carry the same two fields under the same JSON keys, so
 * one JSON body fits either.
 */
using Ixrovik.Operations;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Models
{
    /// <summary>
    /// Request model for GetSharedComponentTarget endpoint.
    /// </summary>
    [PreserveNames]
    public class GetSharedComponentTargetRequest
    {
        /// <summary>
        /// Named for both Newtonsoft and System.Text.Json, so the key stays pageItem whichever
        /// serializer binds the body.
        /// </summary>
        [JsonProperty("pageItem")]
        [System.Text.Json.Serialization.JsonPropertyName("pageItem")]
        public ItemDescriptor PageItem { get; set; }

        [JsonProperty("componentId")]
        [System.Text.Json.Serialization.JsonPropertyName("componentId")]
        public string ComponentId { get; set; }
    }

    /// <summary>
    /// Request model for GetRenderingParameters endpoint.
    /// </summary>
    [PreserveNames]
    public class GetRenderingParametersRequest
    {
        [JsonProperty("pageItem")]
        [System.Text.Json.Serialization.JsonPropertyName("pageItem")]
        public ItemDescriptor PageItem { get; set; }

        [JsonProperty("componentId")]
        [System.Text.Json.Serialization.JsonPropertyName("componentId")]
        public string ComponentId { get; set; }
    }
}
