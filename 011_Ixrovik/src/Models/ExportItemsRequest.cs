/*
 * Lists the items to export under Newtonsoft camelCase names; the version option is a free string.
 */
#nullable disable
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for exporting items as YAML.</summary>
[PreserveNames]
public class ExportItemsRequest
{
    [JsonProperty("items")]
    public ItemDescriptor[] Items { get; set; }

    [JsonProperty("versionOption")]
    public string VersionOption { get; set; }

    /// <summary>
    /// Nullable, so an absent flag stays null rather than false.
    /// </summary>
    [JsonProperty("includeSubitems")]
    public bool? IncludeSubitems { get; set; }
}
