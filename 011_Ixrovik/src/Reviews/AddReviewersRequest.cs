/*
 * Names a review by ID and the reviewers to add to it.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class AddReviewersRequest
    {
        public string ReviewId { get; set; }
        public List<ReviewerInfo> Reviewers { get; set; }
    }
}
