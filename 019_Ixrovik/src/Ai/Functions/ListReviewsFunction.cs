/*
 * Lists reviews for an AI agent tool call, one page at a time. The agent can filter by language
 * and content path and page with limit and offset. ExecuteAsync parses the JSON arguments into
 * ListReviewsArgs and clamps the limit and offset. It asks ReviewService for one row more than the
 * page size, so it can tell whether another page exists. It then maps each review to a flat DTO
 * and wraps the page in a response object that the agent reads as serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Registered as the "list-reviews" tool; GetParametersAsync declares all four arguments as
    /// optional, so an empty argument object yields the newest reviews.
    /// </summary>
    public class ListReviewsFunction : BaseAgentFunction
    {
        /// <summary>
        /// Page size used when the caller gives no limit or a non-positive one.
        /// </summary>
        private const int DefaultLimit = 10;
        /// <summary>
        /// Upper bound on any requested limit, so one call returns at most this many reviews.
        /// </summary>
        private const int MaxLimit = 100;
        private readonly ReviewService _reviewService;

        public ListReviewsFunction(ITraceLog traceLog, ReviewService reviewService) : base(traceLog)
        {
            _reviewService = reviewService;
        }

        public override string FunctionName => "list-reviews";
        public override string Description => "Lists the latest reviews, optionally filtered by language and/or content path. Returns 10 reviews by default and supports loading more with offset.";
        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "language", new GptFunctionParameter { type = "string", description = "Optional language code to filter reviews (e.g., 'en', 'fr')" } },
                    { "path", new GptFunctionParameter { type = "string", description = "Optional Sitecore content path to filter reviews (e.g., '/sitecore/content/Home/Products'). Only reviews containing items under this path will be returned." } },
                    { "limit", new GptFunctionParameter { type = "number", description = "Optional maximum number of reviews to return. Defaults to 10 and is capped at 100." } },
                    { "offset", new GptFunctionParameter { type = "number", description = "Optional number of matching reviews to skip before returning results. Use this to load more reviews." } }
                }
            });
        }

        /// <summary>
        /// Returns null until the streamed arguments are complete, an Error result on bad input or
        /// service failure, and otherwise a JSON page with paging hints.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial arguments are not parsed; the caller gets null rather than an error.
            if (!isComplete)
                return null;

            ListReviewsArgs parsedArgs;
            try
            {
                parsedArgs = ParseFunctionArgs<ListReviewsArgs>(args);
            }
            catch (Exception ex)
            {
                // A parse failure becomes an error result, so the agent sees the message instead
                // of an exception.
                return new ToolCallResult { Error = ex.Message };
            }

            try
            {
                // Zero, negative or missing limits fall back to 10, and large ones are capped:
                // limit 250 gives 100, limit 0 gives 10, limit 25 stays 25.
                var effectiveLimit = DefaultLimit;
                if (parsedArgs?.Limit != null && parsedArgs.Limit.Value > 0)
                    effectiveLimit = Math.Min(parsedArgs.Limit.Value, MaxLimit);

                // A negative offset is treated as 0, and a missing offset also means 0.
                var offset = Math.Max(0, parsedArgs?.Offset ?? 0);
                // Requests effectiveLimit + 1 rows. With limit 10, eleven returned rows mean there
                // is at least one more review past this page.
                var reviews = (await _reviewService.ListReviewsAsync(parsedArgs?.Language, parsedArgs?.Path, effectiveLimit + 1, offset)).ToList();
                var hasMore = reviews.Count > effectiveLimit;

                // Take drops the extra probe row, so the agent never receives more than
                // effectiveLimit reviews.
                var dtos = reviews.Take(effectiveLimit).Select(r => new ReviewListItemDto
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
                }).ToList();

                // NextOffset is only set when more rows exist. For example, offset 20 with 10
                // returned gives NextOffset 30, and on the last page it stays null.
                var response = new ListReviewsResponse
                {
                    Offset = offset,
                    Limit = effectiveLimit,
                    ReturnedCount = dtos.Count,
                    HasMore = hasMore,
                    NextOffset = hasMore ? offset + dtos.Count : (int?)null,
                    Reviews = dtos
                };

                // The text message repeats the next offset, so the agent can page onward without
                // reading the JSON.
                var message = hasMore
                    ? $"Found {dtos.Count} review(s). More reviews are available; use offset {response.NextOffset} to load more."
                    : $"Found {dtos.Count} review(s)";

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = message
                };
            }
            catch (Exception ex)
            {
                // Service and serialization failures are returned as an error result prefixed with
                // context rather than thrown.
                return new ToolCallResult { Error = $"Error listing reviews: {ex.Message}" };
            }
        }

        /// <summary>
        /// Target of argument parsing; any field the agent omits stays null, and ExecuteAsync
        /// supplies the defaults.
        /// </summary>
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
        /// Flattened review row that carries counts, decision, expiry and workflow flags, so the
        /// agent needs no further lookup to summarize a review.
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

        /// <summary>
        /// Paging envelope. Limit reports the clamped value actually used, not the one requested.
        /// </summary>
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

            [JsonProperty("nextOffset")]
            public int? NextOffset { get; set; }

            [JsonProperty("reviews")]
            public List<ReviewListItemDto> Reviews { get; set; }
        }
    }
}
