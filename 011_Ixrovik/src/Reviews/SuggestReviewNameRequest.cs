/*
 * Request and response types for suggesting a review name.
 */
using Newtonsoft.Json;
using Ixrovik.Operations;
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class SuggestReviewNameRequest
    {
        public List<ItemDescriptor> Items { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null unless a caller sets it to null.
        /// </summary>
        public List<string> Languages { get; set; } = new List<string>();
        public int ReviewerCount { get; set; }
        public bool IncludeSubitems { get; set; }
    }

    public class SuggestReviewNameResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
