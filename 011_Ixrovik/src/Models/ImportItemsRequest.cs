#nullable disable
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for importing a YAML document.</summary>
[PreserveNames]
public class ImportItemsRequest
{
    /// <summary>Target root for the imported items.</summary>
    [JsonProperty("targetItem")]
    public ItemDescriptor TargetItem { get; set; }

    /// <summary>
    /// The raw YAML document text to import.
    /// </summary>
    [JsonProperty("yaml")]
    public string Yaml { get; set; }

    /// <summary>When true, items are restored under their original parents
    /// instead of under <see cref="TargetItem"/>.</summary>
    [JsonProperty("restoreToOriginalParents")]
    public bool RestoreToOriginalParents { get; set; }
}
