/*
 * Bundles what is needed to create a review: title, reviewers, languages and items, plus optional
 * settings.
 */
using Ixrovik.Operations;
using System;
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class CreateReviewRequest
    {
        public string Title { get; set; }
        public List<ReviewerInfo> Reviewers { get; set; }
        public List<string> Languages { get; set; }
        public List<ItemWithSubtree> Items { get; set; }

        /// <summary>
        /// The settings from here on are nullable, so null stays distinct from an explicit false,
        /// zero or empty value.
        /// </summary>
        public DateTime? ExpirationUtc { get; set; }
        public string Secret { get; set; }
        public int? RequiredApprovals { get; set; }
        public bool? UpdateWorkflowOnCompletion { get; set; }
        public bool? ShareCommentsAndSuggestions { get; set; }
    }
}
