/*
 * Exposes a "get-reviews" agent tool that returns, as JSON, every review stored for a page in one
 * language, together with each review's reviewer assignments. GetParametersAsync describes the
 * three arguments to the model. ExecuteAsync parses them and checks the page ID. For a
 * limited-preview session user, it asks the injected access service whether the page is in scope
 * before anything is read. The reviews are then read from the injected ReviewStore and reduced to
 * a fixed set of fields before serialization.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GetReviewsFunction : BaseAgentFunction
    {
        private readonly ReviewStore _reviewStore;
        private readonly IAgentAccessService _agentAccessService;

        public GetReviewsFunction(ITraceLog traceLog, ReviewStore reviewStore, IAgentAccessService agentAccessService) : base(traceLog)
        {
            _reviewStore = reviewStore;
            _agentAccessService = agentAccessService;
        }

        public override string FunctionName => "get-reviews";
        public override string Description => "Get all reviews for the specified page";
        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "pageId", new GptFunctionParameter { type = "string", description = "Required. Page ID." } },
                    { "pageLanguage", new GptFunctionParameter { type = "string", description = "Required. Page language." } },
                    { "pageVersion", new GptFunctionParameter { type = "integer", description = "Required. Version of the page (0 for latest)." } }
                },
                required = new List<string> { "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // While arguments are still streaming, the call returns null, so nothing is checked or
            // read until the argument text is complete.
            if (!isComplete) return null;

            var functionArgs = ParseFunctionArgs<GetReviewsFunctionArgs>(args);
            // A failed parse and a blank pageId give the same error, so the model gets one
            // instruction either way.
            if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.PageId))
                return new ToolCallResult { Error = "pageId is required" };

            // The page ID must be GUID text; the parsed Guid is what both the access check and the
            // store query use.
            if (!Guid.TryParse(functionArgs.PageId, out Guid pageGuid))
                return new ToolCallResult { Error = "Invalid pageId format" };

            // A version of 0 or below becomes 1 (0 → 1, -2 → 1, 3 → 3); this value only feeds the
            // access-check descriptor, since the store lookup below is keyed by page and language
            // alone.
            int pageVersion = functionArgs.PageVersion > 0 ? functionArgs.PageVersion : 1;

            // Check if user has limited preview scope
            if (context?.Session?.User?.IsLimitedPreviewUser ?? false)
            {
                // The language falls back to "en" here, the same fallback as the store query, so
                // the access check and the lookup cover the same language.
                var itemDescriptor = new ItemDescriptor
                {
                    Id = pageGuid.ToString(),
                    Language = functionArgs.PageLanguage ?? "en",
                    Version = pageVersion
                };
                // Exactly one descriptor is sent. If it comes back filtered out, the call ends
                // with an error before any review is read.
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);

                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
                }
            }

            // Returns the reviews for this page and language whatever the version, each paired
            // with its assignments.
            var reviewsWithAssignments = await _reviewStore.GetReviewsByItemAsync(pageGuid, functionArgs.PageLanguage ?? "en");
            // Projects into anonymous objects so only these review and assignment fields reach the
            // JSON; the assignment sequence is lazy and is enumerated during serialization.
            var result = reviewsWithAssignments.Select(r => new
            {
                ReviewId = r.Review.ReviewId,
                Title = r.Review.Title,
                Language = r.Review.Language,
                CreatedBy = r.Review.CreatedBy,
                CreatedAt = r.Review.CreatedAt,
                FinalDecision = r.Review.FinalDecision,
                FinalDecisionDate = r.Review.FinalDecisionDate,
                ExpiresAtUtc = r.Review.ExpiresAtUtc,
                RequiredApprovals = r.Review.RequiredApprovals,
                Assignments = r.Assignments.Select(a => new
                {
                    AssignmentId = a.AssignmentId,
                    ReviewerEmail = a.ReviewerEmail,
                    ReviewerName = a.ReviewerName,
                    InvitationSentDate = a.InvitationSentDate,
                    AssignedAt = a.AssignedAt
                })
            });

            return new ToolCallResult
            {
                Json = JsonSerializer.Serialize(result)
            };
        }

        /// <summary>
        /// Argument shape bound from the model's JSON; PageVersion stays 0 when the key is absent,
        /// which the version rule above turns into 1.
        /// </summary>
        public class GetReviewsFunctionArgs
        {
            public string PageId { get; set; }
            public string PageLanguage { get; set; }
            public int PageVersion { get; set; }
        }
    }
}
