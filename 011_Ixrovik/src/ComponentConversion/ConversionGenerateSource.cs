using Newtonsoft.Json;

namespace Ixrovik.ComponentConversion;

/// <summary>A compatible field that already has instructions and a value</summary>
public sealed class ConversionGenerateSource
{
    /// <summary>Name of the existing component whose field will be converted</summary>
    [JsonProperty("component")]
    public string Component { get; set; }

    /// <summary>Name of the field still on the parent component</summary>
    [JsonProperty("field")]
    public string Field { get; set; }

    /// <summary>Type of the field</summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>Exact value read on the data being converted from</summary>
    [JsonProperty("value")]
    public string Value { get; set; }
}
