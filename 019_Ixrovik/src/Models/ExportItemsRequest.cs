/*
 * Request body naming the items to export, a version option string and an optional subitem flag.
 */
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class ExportItemsRequest
    {
        [JsonProperty("items")] public ItemDescriptor[] Items { get; set; }

        [JsonProperty("versionOption")] public string VersionOption { get; set; }

        /// <summary>
        /// Nullable, so an omitted key stays null, which differs from an explicit false.
        /// </summary>
        [JsonProperty("includeSubitems")] public bool? IncludeSubitems { get; set; }
    }
}
