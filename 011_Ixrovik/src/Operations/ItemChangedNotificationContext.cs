using Newtonsoft.Json;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Notification payload for a change detected on a followed item; the JsonProperty names fix the camelCase keys the notification target rules read.
    /// </summary>
    public class ItemChangedNotificationContext
    {
        [JsonProperty("contextStoreId")]
        public string ContextStoreId { get; set; }

        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("itemPath")]
        public string ItemPath { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }
    }
}
