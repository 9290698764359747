/*
 * Exposes the "update-review" agent tool, which changes an existing review's title, languages,
 * reviewers, items, secret, approval count and expiry by handing a
 * ReviewService.UpdateReviewOptions to ReviewService.UpdateReviewAsync. A call first passes
 * through GetApprovalInfo, which asks for approval only when reviewers would be added.
 * ExecuteAsync then checks the raw JSON against the allowed argument names and deserializes it. It
 * validates and resolves every added item before the update is sent. Afterwards it can invite the
 * newly added reviewers. Invitation failures are logged and do not fail the call, because the
 * update has already been applied.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Holds no per-call state: both injected services are shared across calls, and each call's
    /// data lives only in the parsed arguments.
    /// </summary>
    public class UpdateReviewFunction : BaseAgentFunction
    {
        private readonly ReviewService _reviewService;
        private readonly EventBroadcaster _eventBroadcaster;

        public UpdateReviewFunction(ITraceLog traceLog, ReviewService reviewService, EventBroadcaster eventBroadcaster)
            : base(traceLog)
        {
            _reviewService = reviewService;
            _eventBroadcaster = eventBroadcaster;
        }

        /// <summary>
        /// These three properties are the tool name, the text the model sees and the folder the
        /// tool is grouped under.
        /// </summary>
        public override string FunctionName => "update-review";
        public override string Description => "Updates an existing review's title, settings, reviewers, and/or items";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Builds the JSON schema offered to the model, which is the same for every context and is
        /// returned as an already completed task. Only reviewId is listed as required, so any other
        /// property can be left out, and a left-out property reaches UpdateReviewArgs as null. The
        /// property names here must match the JsonProperty names in UpdateReviewArgs and the
        /// entries in AllowedArguments, AddedItemArguments and RemovedItemArguments.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "reviewId", new GptFunctionParameter
                    {
                        type = "string",
                        description = "ID of the review to update"
                    }},
                    { "title", new GptFunctionParameter
                    {
                        type = "string",
                        description = "New title for the review"
                    }},
                    { "languages", new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of language codes or ['*'] for all languages",
                        items = new ArrayItems { type = "string" }
                    }},
                    { "reviewersToAdd", new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of reviewers to add",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                { "name", new GptFunctionParameter { type = "string", description = "Name of the reviewer" } },
                                { "email", new GptFunctionParameter { type = "string", description = "Email address of the reviewer" } },
                                { "userName", new GptFunctionParameter { type = "string", description = "Optional username of the reviewer" } }
                            }
                        }
                    }},
                    { "reviewerEmailsToRemove", new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of reviewer email addresses to remove",
                        items = new ArrayItems { type = "string" }
                    }},
                    { "itemsToAdd", new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of items to add to the review",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                { "store", new GptFunctionParameter { type = "string", description = "Required. Exact content store id of the item, as its rows name it under 'store'." } },
                                { "language", new GptFunctionParameter { type = "string", description = "Required. Exact locale." } },
                                { "version", new GptFunctionParameter { type = "integer", description = "Required. Exact version; zero is Current, not all versions." } },
                                { "itemId", new GptFunctionParameter { type = "string", description = "Item ID (GUID) or item path" } },
                                { "includeSubitems", new GptFunctionParameter { type = "boolean", description = "Whether to include child items" } }
                            }
                        }
                    }},
                    { "itemsToRemove", new GptFunctionParameter
                    {
                        type = "array",
                        description = "Exact membership rows to remove; use the store, locale and version returned by the review. Omit version only for an all-version row.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                { "store", new GptFunctionParameter { type = "string", description = "Required. Exact content store id of the membership row, as the review names it." } },
                                { "itemId", new GptFunctionParameter { type = "string", description = "Required item GUID." } },
                                { "language", new GptFunctionParameter { type = "string", description = "Exact membership locale, including explicit * for all locales." } },
                                { "version", new GptFunctionParameter { type = "integer", description = "Exact membership version, zero included. Omit for an all-version row." } }
                            }
                        }
                    }},
                    { "secret", new GptFunctionParameter
                    {
                        type = "string",
                        description = "New secret password (empty string to remove, null to keep existing)"
                    }},
                    { "requiredApprovals", new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Number of approvals required"
                    }},
                    { "expirationUtc", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Expiration date/time in ISO 8601 format (UTC)"
                    }},
                    { "sendInvitations", new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Whether to send invitations to newly added reviewers (default: false)"
                    }}
                },
                required = new List<string> { "reviewId" }
            });
        }

        /// <summary>
        /// Decides whether a human must approve the call, based only on the reviewers being added;
        /// item, title, secret and expiry changes never trigger approval here.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Partial streamed arguments cannot be judged yet, so the answer stays Pending until
            // isComplete is true.
            if (!isComplete) return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate review update approval." };
            // Parse failures are swallowed on purpose: parsed stays null and is handled below as
            // "could not be validated" instead of throwing out of the approval check.
            UpdateReviewArgs parsed = null; try { parsed = ParseFunctionArgs<UpdateReviewArgs>(args); } catch { }
            var emails = parsed?.ReviewersToAdd?.Select(r => r?.Email).Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // When the arguments parsed and add no reviewer with an email, the update is treated
            // as low enough impact to need no approval.
            if (parsed != null && (emails == null || emails.Count == 0))
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            var mail = parsed?.SendInvitations == true ? "add reviewers and email review invitations to" : "add reviewers";
            // emails is null only when parsing failed, so the wording then warns that reviewers
            // may be added, without naming them.
            var summary = emails == null
                ? "This will update a review and may add reviewers (arguments could not be validated)."
                : $"This will {mail} {string.Join(", ", emails)}.";
            return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "high" };
        }

        /// <summary>
        /// Checks the raw argument object before it is deserialized, so unknown keys are refused
        /// rather than silently ignored by the deserializer. The ?? chain reports only the first
        /// problem found, in this order: unknown top-level argument, then bad itemsToAdd entries,
        /// then bad itemsToRemove entries. Passing required: false means either list may be absent.
        /// </summary>
        internal static bool TryValidatePersistedArguments(string json, out string error)
        {
            var root = AgentToolArguments.ParseObject(json);
            error = root != null
                ? AgentToolArguments.UnknownArgument(root, AllowedArguments) ??
                  AgentToolArguments.EntriesRefusal(root["itemsToAdd"], "itemsToAdd", AddedItemArguments, required: false) ??
                  AgentToolArguments.EntriesRefusal(root["itemsToRemove"], "itemsToRemove", RemovedItemArguments, required: false)
                : "update-review takes one argument object with reviewId";
            // This runs only when root was non-null and nothing earlier failed, so a missing or
            // blank reviewId is reported only after the key-name checks pass.
            if (error == null && string.IsNullOrWhiteSpace(PageMutationArgumentsContract.ExactString(root, "reviewId")))
                error = "reviewId is required";
            return error == null;
        }

        /// <summary>
        /// Returns null while the arguments are still streaming. After that, every outcome is a
        /// ToolCallResult: either Error is set, or Json and Message are set.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                return null;
            }
            // Runs before deserialization so that a misspelled or extra key is reported by name
            // instead of being dropped.
            if (!TryValidatePersistedArguments(args, out var contractError))
            {
                return new ToolCallResult { Error = contractError };
            }

            UpdateReviewArgs updateArgs;
            try
            {
                updateArgs = ParseFunctionArgs<UpdateReviewArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            // The reviewId check is repeated against the typed object, in case deserialization
            // yields a null object or an empty value.
            if (updateArgs == null || string.IsNullOrWhiteSpace(updateArgs.ReviewId))
            {
                return new ToolCallResult { Error = "reviewId is required" };
            }

            // Only a GUID is accepted here, and there is no lookup by title.
            if (!Guid.TryParse(updateArgs.ReviewId, out Guid reviewId))
            {
                return new ToolCallResult { Error = "Invalid reviewId format" };
            }

            try
            {
                DateTime? expirationUtc = null;
                // An empty or absent expirationUtc leaves expirationUtc as null. ToUniversalTime
                // treats a string without an offset as local time, so "2030-01-01T10:00:00" shifts
                // by the server's offset, while a trailing "Z" keeps 10:00 UTC.
                if (!string.IsNullOrWhiteSpace(updateArgs.ExpirationUtc))
                {
                    if (DateTime.TryParse(updateArgs.ExpirationUtc, out DateTime parsedDate))
                    {
                        expirationUtc = parsedDate.ToUniversalTime();
                    }
                    else
                    {
                        return new ToolCallResult { Error = "Invalid expirationUtc format. Use ISO 8601 format." };
                    }
                }

                // Every added item is checked and resolved before UpdateReviewAsync is called. The
                // first bad item returns early, so none of the requested changes are applied.
                var itemsToAdd = new List<ReviewService.ItemWithSubtree>();
                if (updateArgs.ItemsToAdd != null && updateArgs.ItemsToAdd.Any())
                {
                    foreach (var item in updateArgs.ItemsToAdd)
                    {
                        // An added item must name one concrete locale and one exact version. "*"
                        // is refused and so is a missing or negative version, while version 0 is
                        // accepted and means Current.
                        if (string.IsNullOrWhiteSpace(item.Store)
                            || string.IsNullOrWhiteSpace(item.Language)
                            || item.Language == "*"
                            || item.Version is null or < 0)
                        {
                            return new ToolCallResult { Error = "Each added item requires store, concrete language and exact version (zero is Current)." };
                        }
                        // Resolves itemId as a GUID or a path in the given store, language and
                        // version; on failure, "added" carries the refusal reason into the
                        // NotFound message.
                        var resolved = ResolveByIdOrPathWithReason(item.Store, item.ItemId, item.Language, item.Version, out var added);
                        if (resolved == null) return new ToolCallResult { Error = ContractAgentReads.NotFound("Item not found: " + item.ItemId, added) };
                        // IncludeSubitems defaults to false when omitted, so only the named item
                        // is added.
                        itemsToAdd.Add(new ReviewService.ItemWithSubtree
                        {
                            Descriptor = resolved.ToItemDescriptor(),
                            IncludeSubitems = item.IncludeSubitems ?? false
                        });
                    }
                }

                // Stays null when reviewersToAdd is absent, which also disables the invitation
                // step below.
                var reviewersToAdd = updateArgs.ReviewersToAdd?.Select(r => new ReviewService.ReviewerInfo
                {
                    Name = r.Name,
                    Email = r.Email,
                    UserName = r.UserName
                }).ToList();

                // The acting user name comes first from the passed user, then from the ambient
                // content subject, and falls back to the literal "system".
                string userName = user?.Name
                    ?? Ixrovik.Security.ContentSubjects.DescribeAmbient()?.UserName
                    ?? "system";

                // ItemsToAdd is sent as null when the list is empty, so an empty itemsToAdd array
                // is treated the same as an absent one. ItemsToRemove rows keep the exact Store,
                // Language and Version given, including a null Version. Guid.Parse throws on a
                // non-GUID itemId, and the general catch below turns that into an "Error updating
                // review" message.
                var result = await _reviewService.UpdateReviewAsync(new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    Title = updateArgs.Title,
                    Languages = updateArgs.Languages,
                    ReviewersToAdd = reviewersToAdd,
                    ReviewerEmailsToRemove = updateArgs.ReviewerEmailsToRemove,
                    ItemsToAdd = itemsToAdd.Any() ? itemsToAdd : null,
                    ItemsToRemove = updateArgs.ItemsToRemove?.Select(item => new Ixrovik.Services.CollectionItem
                    {
                        Store = item.Store, ItemId = Guid.Parse(item.ItemId),
                        Language = item.Language, ItemVersion = item.Version
                    }).ToList(),
                    Secret = updateArgs.Secret,
                    RequiredApprovals = updateArgs.RequiredApprovals,
                    ExpirationUtc = expirationUtc
                }, userName);

                // Send invitations to newly added reviewers
                if (updateArgs.SendInvitations == true && reviewersToAdd != null && reviewersToAdd.Any())
                {
                    try
                    {
                        // Assignments are read back after the update because the update result
                        // does not say which assignment belongs to which reviewer.
                        var assignments = await _reviewService.GetAssignmentsAsync(reviewId);
                        // Reviewers are matched with plain == on the email, which is
                        // case-sensitive. Any assignment whose email matches a requested reviewer
                        // is invited, even if that reviewer was already on the review.
                        var newReviewerAssignments = assignments
                            .Where(a => reviewersToAdd.Any(r => r.Email == a.ReviewerEmail))
                            .Select(a => a.AssignmentId)
                            .ToList();

                        if (newReviewerAssignments.Any())
                        {
                            // The null argument is passed through unchanged; the review and the
                            // chosen assignments are the only targets.
                            var invitationResult = await _reviewService.SendInvitationsAsync(
                                reviewId,
                                newReviewerAssignments,
                                null,
                                userName);
                            
                            // Partial invitation failures are only logged, and the tool still
                            // reports success.
                            if (invitationResult.Errors.Any())
                            {
                                TraceLog.Warn<UpdateReviewFunction>("Some invitations failed: " + string.Join("; ", invitationResult.Errors));
                            }
                        }
                    }
                    catch (Exception invEx)
                    {
                        // Any exception while inviting is logged and swallowed, because the review
                        // has already been updated at this point.
                        TraceLog.Error<UpdateReviewFunction>("Failed to send invitations: " + invEx.Message, invEx);
                    }
                }

                // AssignmentsUpdated is the count of result.AssignmentIds, as returned by
                // UpdateReviewAsync.
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new ReviewResultPayload
                    {
                        ReviewId = result.ReviewId.ToString(),
                        AssignmentsUpdated = result.AssignmentIds.Count
                    }),
                    Message = "Review updated successfully"
                };
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException and ArgumentException messages are passed back
                // unchanged, while any other exception gets the "Error updating review:" prefix.
                return new ToolCallResult { Error = ex.Message };
            }
            catch (ArgumentException ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Error updating review: {ex.Message}" };
            }
        }

        /// <summary>
        /// Typed view of the arguments. Every member is a reference or nullable type, so an omitted
        /// argument arrives as null and can be told apart from false or 0.
        /// </summary>
        private sealed class UpdateReviewArgs
        {
            [JsonProperty("reviewId")]
            public string ReviewId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("languages")]
            public List<string> Languages { get; set; }

            [JsonProperty("reviewersToAdd")]
            public List<ReviewerInfo> ReviewersToAdd { get; set; }

            [JsonProperty("reviewerEmailsToRemove")]
            public List<string> ReviewerEmailsToRemove { get; set; }

            [JsonProperty("itemsToAdd")]
            public List<ItemInfo> ItemsToAdd { get; set; }

            /// <summary>
            /// Reuses ItemInfo for removal rows; RemovedItemArguments has no includeSubitems, so
            /// the contract check does not list includeSubitems for removals, and ExecuteAsync does
            /// not read it there.
            /// </summary>
            [JsonProperty("itemsToRemove")]
            public List<ItemInfo> ItemsToRemove { get; set; }

            [JsonProperty("secret")]
            public string Secret { get; set; }

            [JsonProperty("requiredApprovals")]
            public int? RequiredApprovals { get; set; }

            [JsonProperty("expirationUtc")]
            public string ExpirationUtc { get; set; }

            [JsonProperty("sendInvitations")]
            public bool? SendInvitations { get; set; }
        }

        private sealed class ReviewerInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("userName")]
            public string UserName { get; set; }
        }

        private sealed class ItemInfo
        {
            [JsonProperty("store")] public string Store { get; set; }
            /// <summary>
            /// Language and Version have no JsonProperty attribute; Newtonsoft.Json matches
            /// property names case-insensitively by default, so "language" and "version" still
            /// bind.
            /// </summary>
            public string Language { get; set; }
            public int? Version { get; set; }
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }
        }

        /// <summary>
        /// Top-level names accepted by TryValidatePersistedArguments; keep them in step with the
        /// schema and with UpdateReviewArgs.
        /// </summary>
        private static readonly string[] AllowedArguments = [
            "reviewId", "title", "languages", "reviewersToAdd", "reviewerEmailsToRemove",
            "itemsToAdd", "itemsToRemove", "secret", "requiredApprovals", "expirationUtc", "sendInvitations"];

        /// <summary>
        /// Per-entry names accepted in itemsToAdd and itemsToRemove; the removal list leaves out
        /// includeSubitems.
        /// </summary>
        private static readonly string[] AddedItemArguments = ["store", "itemId", "language", "version", "includeSubitems"];
        private static readonly string[] RemovedItemArguments = ["store", "itemId", "language", "version"];

        /// <summary>
        /// Same lookup as ResolveByIdOrPathWithReason, but discards the refusal reason.
        /// </summary>
        private static AgentItemRow ResolveByIdOrPath(string store, string identifier, string languageName, int? version)
            => ResolveByIdOrPathWithReason(store, identifier, languageName, version, out _);

        /// <summary>
        /// A null version returns null with a null refusal, without any lookup. Otherwise the exact
        /// store, locale and version lookup is left to ContractAgentReads.ExactItemByIdOrPath,
        /// which fills refusal when it cannot resolve the item.
        /// </summary>
        private static AgentItemRow ResolveByIdOrPathWithReason(string store, string identifier, string languageName, int? version, out ContentPathRefusal refusal)
        {
            refusal = null;
            if (version is null) return null;
            return ContractAgentReads.ExactItemByIdOrPath(store, identifier, languageName, version.Value, out refusal);
        }
    }
}
