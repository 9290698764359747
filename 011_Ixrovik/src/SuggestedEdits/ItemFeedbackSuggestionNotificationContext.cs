using Newtonsoft.Json;

namespace Ixrovik.SuggestedEdits
{
    /// <summary>
    /// Notification payload for feedback left as a suggested edit on an item; the JsonProperty names fix the camelCase keys the notification target rules read.
    /// </summary>
    public class ItemFeedbackSuggestionNotificationContext
    {
        [JsonProperty("targetType")]
        public string TargetType { get; set; }

        [JsonProperty("contextStoreId")]
        public string ContextStoreId { get; set; }

        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("itemPath")]
        public string ItemPath { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("version")]
        public int? Version { get; set; }

        [JsonProperty("feedbackType")]
        public string FeedbackType { get; set; }

        [JsonProperty("suggestedEditId")]
        public string SuggestedEditId { get; set; }
    }
}
