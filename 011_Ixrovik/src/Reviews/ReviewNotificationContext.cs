/*
 * Holds the review ID for a notification, serialized to JSON as "reviewId".
 */
using Newtonsoft.Json;

namespace Ixrovik.Reviews
{
    public class ReviewNotificationContext
    {
        [JsonProperty("reviewId")]
        public string ReviewId { get; set; }
    }
}
