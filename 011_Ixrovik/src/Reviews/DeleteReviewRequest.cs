/*
 * Identifies a single review by ID for deletion.
 */
namespace Ixrovik.Reviews
{
    public class DeleteReviewRequest
    {
        public string ReviewId { get; set; }
    }
}
