/*
 * JSON shapes for Source Path sibling overrides: an override holds a key, a source root path and a
 * source, and a match reports the key, its key type, the root path and the source.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.UrlProviders;

public class RenderingHostSourcePathOverride
{
    [JsonPropertyName("key")]
    public String? Key { get; set; }

    [JsonPropertyName("sourceRootPath")]
    public String? SourceRootPath { get; set; }

    [JsonPropertyName("source")]
    public String? Source { get; set; }

    /// <summary>
    /// Order is left out of serialization, so it is neither read from nor written to the JSON.
    /// </summary>
    [JsonIgnore]
    public Int32 Order { get; set; }
}

/// <summary>
/// Result of matching an editor location against configured Source Path sibling overrides.
/// </summary>
public class RenderingHostSourcePathMatch
{
    [JsonPropertyName("key")]
    public String? Key { get; set; }

    [JsonPropertyName("keyType")]
    public String? KeyType { get; set; }

    [JsonPropertyName("sourceRootPath")]
    public String? SourceRootPath { get; set; }

    [JsonPropertyName("source")]
    public String? Source { get; set; }
}
