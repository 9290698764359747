/*
 * Lists item selections for which preconfigured reviewers are requested.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class GetPreconfiguredReviewersRequest
    {
        public List<ReviewerSelection> Items { get; set; }
    }
}
