/*
 * Carries new settings for one review; every field but ReviewId is nullable, so null stays
 * distinct from a given value.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class UpdateReviewSettingsRequest
    {
        public string ReviewId { get; set; }
        public List<string> Languages { get; set; }
        public string Secret { get; set; }
        public bool? RemoveSecret { get; set; }
        public int? RequiredApprovals { get; set; }
        public bool? UpdateWorkflowOnCompletion { get; set; }
        public bool? ShareCommentsAndSuggestions { get; set; }
    }
}
