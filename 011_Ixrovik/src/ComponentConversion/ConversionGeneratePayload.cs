using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.ComponentConversion;

/// <summary>The JSON handed to the configured model</summary>
internal sealed class ConversionGeneratePayload
{
    /// <summary>ISO language of the output rendered by this installation</summary>
    [JsonProperty("language")]
    public string Language { get; set; }

    /// <summary>The approved default instructions that contain the repository-specific guidance</summary>
    [JsonProperty("instructions")]
    public List<string> Instructions { get; set; }

    /// <summary>Type of the data being converted from, for field resolution only</summary>
    [JsonProperty("sourceComponentType")]
    public string SourceComponentType { get; set; }

    /// <summary>Type of the data being converted to, for field resolution only</summary>
    [JsonProperty("targetComponentType")]
    public string TargetComponentType { get; set; }

    /// <summary>The existing parent component about to be converted</summary>
    [JsonProperty("component")]
    public string Component { get; set; }

    /// <summary>Compatible fields with complete examples</summary>
    [JsonProperty("sources")]
    public List<ConversionGenerateSource> Sources { get; set; }

    /// <summary>Compatible fields that need guidance</summary>
    [JsonProperty("targets")]
    public List<ConversionGenerateTarget> Targets { get; set; }
}
