/*
 * Pairs a review ID with a final decision given as text.
 */
namespace Ixrovik.Reviews
{
    public class FinalDecisionRequest
    {
        public string ReviewId { get; set; }
        public string Decision { get; set; }
    }
}
