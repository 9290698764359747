/*
 * Request body carrying YAML text to import under a target item.
 */
using Newtonsoft.Json;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class ImportItemsRequest
    {
        [JsonProperty("targetItem")] public ItemDescriptor TargetItem { get; set; }

        [JsonProperty("yaml")] public string Yaml { get; set; }

        /// <summary>
        /// Non-nullable, so a missing key binds as false.
        /// </summary>
        [JsonProperty("restoreToOriginalParents")]
        public bool RestoreToOriginalParents { get; set; }
    }
}
