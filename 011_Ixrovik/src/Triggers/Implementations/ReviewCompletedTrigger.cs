using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers.Implementations;

/// <summary>
/// Trigger for a final review decision; the outcome and the reviewed items come from the event.
/// </summary>
public class ReviewCompletedTrigger : IAgentTrigger
{
    public string TriggerName => "review-completed";

    public string Description => "Fires when a review gets its final decision (approved or rejected).";

    public TriggerFilterSchema GetFilterSchema()
    {
        return new TriggerFilterSchema
        {
            TriggerName = TriggerName,
            Example = "{\"reviewOutcome\":\"Approved\"}",
            Fields = new List<TriggerFilterField>
            {
                new TriggerFilterField { Name = "reviewOutcome", Type = "string", Description = "Optional final decision filter (Approved or Rejected). Case-insensitive." },
                new TriggerFilterField { Name = "reviewId", Type = "Guid", Description = "Optional review ID filter. Exact match." },
                new TriggerFilterField { Name = "store", Type = "string", Description = "Optional content store filter. Matches when a reviewed item is in this store." }
            }
        };
    }

    /// <summary>
    /// An empty or whitespace filter matches every event. Each filter field that is present must
    /// match the event; absent or blank fields are not checked.
    /// </summary>
    public bool MatchesFilter(string filterJson, TriggerEventData eventData)
    {
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return true;
        }

        // Malformed filter JSON makes the trigger match nothing rather than throwing.
        try
        {
            var filter = JObject.Parse(filterJson);

            var filterOutcome = filter["reviewOutcome"]?.ToString();
            if (!string.IsNullOrWhiteSpace(filterOutcome) && !string.Equals(filterOutcome, eventData?.ReviewOutcome?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var filterReview = filter["reviewId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(filterReview)
                && (!Guid.TryParse(filterReview, out var reviewId) || eventData?.ReviewId != reviewId))
            {
                return false;
            }

            // Store ids compare ordinally, as the content stores name them; the event's own store
            // or any of its reviewed items may carry it.
            var filterStore = filter["store"]?.ToString();
            if (!string.IsNullOrWhiteSpace(filterStore)
                && !string.Equals(eventData?.Store, filterStore, StringComparison.Ordinal)
                && eventData?.Items?.Any(item => item != null && string.Equals(item.Store, filterStore, StringComparison.Ordinal)) != true)
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Names the review, its outcome and the reviewed items; items that could not be resolved are counted.
    /// </summary>
    public string BuildPrompt(TriggerEventData eventData)
    {
        var reviewId = eventData?.ReviewId?.ToString() ?? "(unknown)";
        var outcome = string.IsNullOrWhiteSpace(eventData?.ReviewOutcome) ? "(unknown)" : eventData.ReviewOutcome.Trim();
        var prompt = $"Review {reviewId} was completed with the decision '{outcome}'.";

        var items = eventData?.Items?.Where(item => item != null).ToList() ?? new List<ReviewTriggerItemCoordinate>();
        if (items.Count > 0)
        {
            prompt += " Reviewed items: " + string.Join("; ", items.Select(Describe)) + ".";
        }

        if (eventData?.Metadata != null
            && eventData.Metadata.TryGetValue("unresolvedMembershipCount", out var unresolved)
            && unresolved != "0")
        {
            prompt += $" {unresolved} reviewed item(s) could not be resolved.";
        }

        return prompt;
    }

    private static string Describe(ReviewTriggerItemCoordinate item)
    {
        var name = string.IsNullOrWhiteSpace(item.ItemPath) ? item.ItemId?.ToString() ?? "(unknown)" : item.ItemPath;
        return $"{name} (store {item.Store}, id {item.ItemId}, language {item.Language}, version {item.Version})";
    }
}
