/*
 * Each property carries both Newtonsoft and System.Text.Json attributes with the same camelCase
 * name, so the body binds identically whichever serializer reads it.
 */
#nullable disable
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for creating a component thumbnail from a rendered canvas capture.</summary>
[PreserveNames]
public class CreateComponentThumbnailRequest
{
    [JsonProperty("pageItem")]
    [JsonPropertyName("pageItem")]
    public ItemDescriptor PageItem { get; set; }

    [JsonProperty("componentId")]
    [JsonPropertyName("componentId")]
    public string ComponentId { get; set; }

    /// <summary>
    /// The captured image travels as one data URL string, with its width and height sent
    /// separately; either int becomes 0 when absent.
    /// </summary>
    [JsonProperty("imageDataUrl")]
    [JsonPropertyName("imageDataUrl")]
    public string ImageDataUrl { get; set; }

    [JsonProperty("imageWidth")]
    [JsonPropertyName("imageWidth")]
    public int ImageWidth { get; set; }

    [JsonProperty("imageHeight")]
    [JsonPropertyName("imageHeight")]
    public int ImageHeight { get; set; }
}
