/*
 * Lists the IDs of several reviews to delete in one request.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class DeleteReviewsRequest
    {
        public List<string> ReviewIds { get; set; }
    }
}
