/*
 * Pairs a review ID with the secret used to unlock it.
 */
namespace Ixrovik.Reviews
{
    public class UnlockReviewRequest
    {
        public string ReviewId { get; set; }
        public string Secret { get; set; }
    }
}
