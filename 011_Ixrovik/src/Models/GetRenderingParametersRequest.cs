/*
 * Identifies a component by its page item and component id string; attributes for both JSON
 * serializers keep the camelCase keys identical.
 */
#nullable disable
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for reading a page component's rendering parameters.</summary>
[PreserveNames]
public class GetRenderingParametersRequest
{
    [JsonProperty("pageItem")]
    [JsonPropertyName("pageItem")]
    public ItemDescriptor PageItem { get; set; }

    [JsonProperty("componentId")]
    [JsonPropertyName("componentId")]
    public string ComponentId { get; set; }
}
