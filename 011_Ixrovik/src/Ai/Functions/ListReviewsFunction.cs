/*
 * Serves the "list-reviews" agent tool, returning one page of reviews from ReviewService as
 * compact JSON, optionally filtered by language and content path. ExecuteAsync parses the
 * arguments, clamps limit and offset, and asks the service for one more review than the page size
 * to learn whether more exist. It then maps each review into ReviewListItemDto and reports the
 * offset the next call should use. Argument-parsing errors and service errors are both caught and
 * returned as ToolCallResult errors. The private DTO classes only shape the serialized response.
 */
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai.Functions;

public class ListReviewsFunction(Ixrovik.ITraceLog traceLog, ReviewService reviewService) : BaseAgentFunction(traceLog)
{
    /// <summary>
    /// Page size used when limit is missing or not positive; larger requests are cut to MaxLimit.
    /// </summary>
    private const int DefaultLimit = 10;
    private const int MaxLimit = 100;
    private readonly ReviewService _reviewService = reviewService;

    private sealed class ListReviewsArgs
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("limit")]
        public int? Limit { get; set; }

        [JsonProperty("offset")]
        public int? Offset { get; set; }
    }

    /// <summary>
    /// Flat copy of the service's review fields; ExecuteAsync copies every property one-to-one.
    /// </summary>
    private sealed class ReviewListItemDto
    {
        [JsonProperty("reviewId")]
        public string ReviewId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("reviewersCount")]
        public int ReviewersCount { get; set; }

        [JsonProperty("pagesCount")]
        public int PagesCount { get; set; }

        [JsonProperty("commentsCount")]
        public int CommentsCount { get; set; }

        [JsonProperty("suggestionsCount")]
        public int SuggestionsCount { get; set; }

        [JsonProperty("finalDecision")]
        public string FinalDecision { get; set; }

        [JsonProperty("finalDecisionDate")]
        public DateTime? FinalDecisionDate { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }

        [JsonProperty("isExpired")]
        public bool IsExpired { get; set; }

        [JsonProperty("requiresSecret")]
        public bool RequiresSecret { get; set; }

        [JsonProperty("requiredApprovals")]
        public int RequiredApprovals { get; set; }

        [JsonProperty("updateWorkflowOnCompletion")]
        public bool UpdateWorkflowOnCompletion { get; set; }
    }

    private sealed class ListReviewsResponse
    {
        [JsonProperty("offset")]
        public int Offset { get; set; }

        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("returnedCount")]
        public int ReturnedCount { get; set; }

        [JsonProperty("hasMore")]
        public bool HasMore { get; set; }

        /// <summary>
        /// Null when hasMore is false; with no NullValueHandling set, the field is still written as
        /// null.
        /// </summary>
        [JsonProperty("nextOffset")]
        public int? NextOffset { get; set; }

        [JsonProperty("reviews")]
        public List<ReviewListItemDto> Reviews { get; set; }
    }

    public override string FunctionName => "list-reviews";

    public override string Description =>
        "Lists the latest reviews, optionally filtered by language and/or content path. Returns 10 reviews by default and supports loading more with offset.";

    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // No required list is set, so every argument is optional and an empty argument object is a
        // valid call.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                { "language", new GptFunctionParameter { type = "string", description = "Optional language code to filter reviews (e.g., 'en', 'fr')" } },
                { "path", new GptFunctionParameter { type = "string", description = "Optional content path to filter reviews, spelled as the store spells item paths (as get-items returns them). Only reviews containing items under this path will be returned." } },
                { "limit", new GptFunctionParameter { type = "number", description = "Optional maximum number of reviews to return. Defaults to 10 and is capped at 100." } },
                { "offset", new GptFunctionParameter { type = "number", description = "Optional number of matching reviews to skip before returning results. Use this to load more reviews." } }
            }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // Returns null while the arguments are still streaming; only the complete call is
        // executed.
        if (!isComplete)
            return null;

        ListReviewsArgs parsedArgs;
        try
        {
            // Parse failures are reported with the parser's own message. parsedArgs may still be
            // null afterwards, hence the null-conditional reads below.
            parsedArgs = this.ParseFunctionArgs<ListReviewsArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = ex.Message };
        }

        try
        {
            var limit = DefaultLimit;
            // Only a positive limit is honoured: 25 stays 25, 250 becomes 100, and 0, -1 or a
            // missing value fall back to 10.
            if (parsedArgs?.Limit is > 0)
                limit = Math.Min(parsedArgs.Limit.Value, MaxLimit);

            // Negative offsets are raised to 0, so -5 reads from the first matching review.
            var offset = Math.Max(0, parsedArgs?.Offset ?? 0);

            // Requests limit + 1 rows so the extra row, which is never returned, signals a further
            // page without a separate count. Omitted filters are passed as null.
            var reviewsPage = await _reviewService.ListReviewsAsync(parsedArgs?.Language, parsedArgs?.Path, limit + 1, offset);
            var reviewsPageList = reviewsPage.ToList();
            // More rows than limit can only come from the extra row requested above, so this is
            // true exactly when another page exists.
            var hasMore = reviewsPageList.Count > limit;
            var returnedReviews = reviewsPageList
                .Take(limit)
                .Select(r => new ReviewListItemDto
                {
                    ReviewId = r.ReviewId,
                    Title = r.Title,
                    Language = r.Language,
                    CreatedBy = r.CreatedBy,
                    CreatedAt = r.CreatedAt,
                    ReviewersCount = r.ReviewersCount,
                    PagesCount = r.PagesCount,
                    CommentsCount = r.CommentsCount,
                    SuggestionsCount = r.SuggestionsCount,
                    FinalDecision = r.FinalDecision,
                    FinalDecisionDate = r.FinalDecisionDate,
                    Status = r.Status,
                    ExpiresAtUtc = r.ExpiresAtUtc,
                    IsExpired = r.IsExpired,
                    RequiresSecret = r.RequiresSecret,
                    RequiredApprovals = r.RequiredApprovals,
                    UpdateWorkflowOnCompletion = r.UpdateWorkflowOnCompletion
                })
                .ToList();

            // Example: limit 10, offset 20 and 11 rows back gives hasMore true, 10 returned and
            // nextOffset 30; 7 rows back gives hasMore false and nextOffset null.
            var response = new ListReviewsResponse
            {
                Offset = offset,
                Limit = limit,
                ReturnedCount = returnedReviews.Count,
                HasMore = hasMore,
                NextOffset = hasMore ? offset + returnedReviews.Count : null,
                Reviews = returnedReviews
            };

            // The message repeats the next offset in prose, so the agent can keep paging without
            // reading the JSON.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(response),
                Message = hasMore
                    ? $"Found {returnedReviews.Count} review(s). More reviews are available; use offset {response.NextOffset} to load more."
                    : $"Found {returnedReviews.Count} review(s)"
            };
        }
        catch (Exception ex)
        {
            // Errors from the service or the mapping are returned as an error result instead of
            // being thrown.
            return new ToolCallResult { Error = $"Error listing reviews: {ex.Message}" };
        }
    }
}
