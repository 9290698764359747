/*
 * Extends the review notification context with a decision, serialized as "decision".
 */
using Newtonsoft.Json;

namespace Ixrovik.Reviews
{
    public class ReviewDecisionNotificationContext : ReviewNotificationContext
    {
        [JsonProperty("decision")]
        public string Decision { get; set; }
    }
}
