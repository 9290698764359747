/*
 * Serves the agent tool that lists the review records for one content page. The tool acts only
 * after the call's arguments are complete and have parsed against the review argument contract. It
 * then requires a store id and checks read rights for the resolved execution identity. For a
 * limited preview session, it also asks the agent access service whether the page is in scope.
 * Only after these checks does it load reviews from the review store and return them as JSON, with
 * each review's assignments nested under it. Each refusal comes back as an error result rather
 * than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Reviews;

using System.Text.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.SuggestedEdits;
using Ixrovik.Users;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;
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

        /// <summary>
        /// The schema marks all four arguments as required, and pageVersion is typed as an integer
        /// whose description tells the model that 0 selects the latest version. ExecuteAsync reads
        /// these same names back through the argument contract.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "pageStore", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Exact content store id of the page, as its rows name it under 'store'."
                        }
                    },
                    {
                        "pageId",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Page ID."
                        }
                    },
                    {
                        "pageLanguage",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Page language."
                        }
                    },
                    {
                        "pageVersion",
                        new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Required. Version of the page (0 for latest)."
                        }
                    }
                },
                required = new List<string> { "pageStore", "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, Operations.User? user = null)
        {
            // Returns null rather than an error while the arguments are still incomplete, so
            // nothing is parsed or checked against a partial payload.
            if (!isComplete)
            {
                return null;
            }

            // Parsing and validation are delegated to the argument contract. On failure, its error
            // text goes back unchanged and no access check runs.
            if (!GetReviewsArgumentsContract.TryParse(args, out var functionArgs, out var contractError))
            {
                return new ToolCallResult
                {
                    Error = contractError
                };
            }

            var pageGuid = functionArgs.PageId;
            var pageVersion = functionArgs.PageVersion;

            // A blank store is refused with the same "Access denied" text as a failed permission
            // check, so the access call never runs without a store.
            if (string.IsNullOrWhiteSpace(functionArgs.PageStore))
            {
                return new ToolCallResult { Error = "Access denied" };
            }

            // Rights are checked for the account of the identity resolved from the call context
            // and the optional user. The check is made against the exact store, page, language and
            // version requested.
            var identity = AgentToolExecutionIdentity.Resolve(context, user);
            if (!AgentAccess.MayAs(ContentAccessRight.Read, functionArgs.PageStore, pageGuid,
                    functionArgs.PageLanguage, pageVersion, identity.AccountName, true))
            {
                return new ToolCallResult { Error = "Access denied" };
            }

            // Check if this is a limited preview user
            var session = context?.Session;
            // The extra scope check applies only when the session's user is flagged as a limited
            // preview user; other callers pass on the read check alone. The page is sent as a
            // single item descriptor, and an empty filtered result means it lies outside that
            // user's review scope.
            if (session?.User?.IsLimitedPreviewUser == true)
            {
                var limitedAgentItemAccess = await _agentAccessService.FilterAuthorizedItems(
                    new[]{ new ItemDescriptor
                    {
                        Id = pageGuid.ToString(),
                        Database = functionArgs.PageStore,
                        Language = functionArgs.PageLanguage,
                        Version = pageVersion
                    } });
                if (!limitedAgentItemAccess.Any())
                {
                    return new ToolCallResult
                    {
                        Error = "Access denied - page is not in review scope for limited preview user"
                    };
                }
            }

            // Reviews are fetched by store, page and language. The requested version takes part
            // only in the access checks above.
            var reviews = await _reviewStore.GetReviewsByItemAsync(
                functionArgs.PageStore, pageGuid, functionArgs.PageLanguage);

            // The projection is lazy and runs while the serializer walks it. Each review carries
            // its assignments as a nested list of reviewer details and dates.
            var result = reviews.Select(r => new
            {
                reviewId = r.Review.ReviewId,
                title = r.Review.Title,
                language = r.Review.Language,
                createdBy = r.Review.CreatedBy,
                createdAt = r.Review.CreatedAt,
                finalDecision = r.Review.FinalDecision,
                finalDecisionDate = r.Review.FinalDecisionDate,
                expiresAtUtc = r.Review.ExpiresAtUtc,
                requiredApprovals = r.Review.RequiredApprovals,
                assignments = r.Assignments.Select(a => new
                {
                    assignmentId = a.AssignmentId,
                    reviewerEmail = a.ReviewerEmail,
                    reviewerName = a.ReviewerName,
                    invitationSentDate = a.InvitationSentDate,
                    assignedAt = a.AssignedAt
                })
            });

            // Null-valued fields are left out of the JSON. For example, a review whose final
            // decision date is null has no finalDecisionDate key.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(result, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })
            };
        }
    }
