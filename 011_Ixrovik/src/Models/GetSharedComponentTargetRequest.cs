#nullable disable
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for resolving the component a shared rendering points at.</summary>
[PreserveNames]
public class GetSharedComponentTargetRequest
{
    /// <summary>
    /// Both attribute sets give the same name, so either serializer produces "pageItem".
    /// </summary>
    [JsonProperty("pageItem")]
    [JsonPropertyName("pageItem")]
    public ItemDescriptor PageItem { get; set; }

    /// <summary>
    /// Both serializers map this to "componentId".
    /// </summary>
    [JsonProperty("componentId")]
    [JsonPropertyName("componentId")]
    public string ComponentId { get; set; }
}
