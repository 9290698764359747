/*
 * Identifies the reviewer assignment to remove by its ID.
 */
namespace Ixrovik.Reviews
{
    public class RemoveReviewerRequest
    {
        public string AssignmentId { get; set; }
    }
}
