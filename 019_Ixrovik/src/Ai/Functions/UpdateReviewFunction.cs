/*
 * Exposes a tool the agent can call to edit an existing content review: its title, languages,
 * reviewers, items, secret, approval count and expiration. ExecuteAsync parses and validates the
 * JSON arguments and resolves each item to add from the Sitecore master database. It then hands
 * everything to ReviewService.UpdateReviewAsync in one UpdateReviewOptions object. When asked, it
 * afterwards looks up the review's assignments and sends invitations to those matching the added
 * reviewers' emails, logging invitation problems instead of failing. The result is JSON with the
 * review id and the number of assignment ids the service reported.
 */
namespace Ixrovik.Ai.Functions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Ixrovik.Ai.Clients;
    using Ixrovik.Operations;
    using Ixrovik.Reviews;

    public class UpdateReviewFunction : BaseAgentFunction {
        private readonly ReviewService _reviewService;
        private readonly EventBroadcaster _eventBroadcaster;

        public UpdateReviewFunction(
            ITraceLog traceLog, 
            ReviewService reviewService,
            EventBroadcaster eventBroadcaster
        ) : base(traceLog) {
            _reviewService = reviewService;
            _eventBroadcaster = eventBroadcaster;
        }

        public override string FunctionName => "update-review";
        public override string Description => "Updates an existing review's title, settings, reviewers, and/or items";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only reviewId is required; any omitted property deserializes to null and is passed
        /// through to UpdateReviewOptions as null.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) {
            return Task.FromResult(new GptFunctionParameters {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>() {
                    {
                        "reviewId", new GptFunctionParameter {
                            type = "string",
                            description = "ID of the review to update"
                        }
                    },
                    {
                        "title", new GptFunctionParameter {
                            type = "string",
                            description = "New title for the review"
                        }
                    },
                    {
                        "languages", new GptFunctionParameter {
                            type = "array",
                            description = "Array of language codes or ['*'] for all languages",
                            items = new ArrayItems {
                                type = "string"
                            }
                        }
                    },
                    {
                        "reviewersToAdd", new GptFunctionParameter {
                            type = "array",
                            description = "Array of reviewers to add",
                            items = new ArrayItems {
                                type = "object",
                                properties = new Dictionary<string, GptFunctionParameter>() {
                                    {
                                        "name", new GptFunctionParameter {
                                            type = "string",
                                            description = "Name of the reviewer"
                                        }
                                    },
                                    {
                                        "email", new GptFunctionParameter {
                                            type = "string",
                                            description = "Email address of the reviewer"
                                        }
                                    },
                                    {
                                        "userName", new GptFunctionParameter {
                                            type = "string",
                                            description = "Optional username of the reviewer"
                                        }
                                    }
                                }
                            }
                        }
                    },
                    {
                        "reviewerEmailsToRemove", new GptFunctionParameter {
                            type = "array",
                            description = "Array of reviewer email addresses to remove",
                            items = new ArrayItems {
                                type = "string"
                            }
                        }
                    },
                    {
                        "itemsToAdd", new GptFunctionParameter {
                            type = "array",
                            description = "Array of items to add to the review",
                            items = new ArrayItems {
                                type = "object",
                                properties = new Dictionary<string, GptFunctionParameter>() {
                                    {
                                        "itemId", new GptFunctionParameter {
                                            type = "string",
                                            description = "Sitecore item ID (GUID) or path"
                                        }
                                    },
                                    {
                                        "includeSubitems", new GptFunctionParameter {
                                            type = "boolean",
                                            description = "Whether to include child items"
                                        }
                                    }
                                }
                            }
                        }
                    },
                    {
                        "itemIdsToRemove", new GptFunctionParameter {
                            type = "array",
                            description = "Array of item IDs to remove from the review",
                            items = new ArrayItems {
                                type = "string"
                            }
                        }
                    },
                    {
                        "secret", new GptFunctionParameter {
                            type = "string",
                            description = "New secret password (empty string to remove, null to keep existing)"
                        }
                    },
                    {
                        "requiredApprovals", new GptFunctionParameter {
                            type = "integer",
                            description = "Number of approvals required"
                        }
                    },
                    {
                        "expirationUtc", new GptFunctionParameter {
                            type = "string",
                            description = "Expiration date/time in ISO 8601 format (UTC)"
                        }
                    },
                    {
                        "sendInvitations", new GptFunctionParameter {
                            type = "boolean",
                            description = "Whether to send invitations to newly added reviewers (default: false)"
                        }
                    }
                },
                required = new List<string>() { "reviewId" }
            });
        }

        /// <summary>
        /// Checks run in this order: complete arguments, parsable JSON, non-blank reviewId, GUID
        /// format, expiration format, then item lookup. Each failure returns an error result, and
        /// nothing reaches the review service until all of them pass.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(
            string? args, 
            string? callId, 
            bool isComplete, 
            AgentFunctionCallContext context,
            User? user = null
        ) {
            if (!isComplete) {
                return null; // Wait for complete arguments
            }

            UpdateReviewArgs? updateArgs;
            try {
                // Any parser exception is returned with its raw message as the error.
                updateArgs = ParseFunctionArgs<UpdateReviewArgs>(args);
            } catch (Exception ex) {
                return new ToolCallResult { Error = ex.Message };
            }

            if (updateArgs == null || string.IsNullOrWhiteSpace(updateArgs.ReviewId)) {
                return new ToolCallResult { Error = "reviewId is required" };
            }

            // reviewId must parse as a GUID here, even though the schema describes it only as a
            // string.
            if (!Guid.TryParse(updateArgs.ReviewId, out var reviewId)) {
                return new ToolCallResult { Error = "Invalid reviewId format" };
            }
            
            try {
                // Parse expiration date if provided
                DateTime? expirationUtc = null;
                // A blank value leaves expirationUtc null. DateTime.TryParse uses the current
                // culture. A value with a Z or an offset comes back as local time and
                // ToUniversalTime converts it back to UTC. A value with no offset is treated as
                // local time before the conversion.
                if (!string.IsNullOrWhiteSpace(updateArgs.ExpirationUtc)) {
                    if (DateTime.TryParse(updateArgs.ExpirationUtc, out var parsedDate)) {
                        expirationUtc = parsedDate.ToUniversalTime();
                    } else {
                        return new ToolCallResult { Error = "Invalid expirationUtc format. Use ISO 8601 format." };
                    }
                }

                // Parse items to add - look up actual items
                var itemsWithSubtree = new List<ReviewService.ItemWithSubtree>();
                // Every item to add is resolved before the update, so one id or path that cannot
                // be found aborts the whole call with an error naming it, and no change goes
                // through the service.
                if (updateArgs.ItemsToAdd != null && updateArgs.ItemsToAdd.Any()) {
                    // Items are always read from the master database in the "en" language,
                    // whatever languages the review is given.
                    var database = Sitecore.Data.Database.GetDatabase("master");
                    foreach (var itemInfo in updateArgs.ItemsToAdd) {
                        var language = Sitecore.Globalization.Language.Parse("en");
                        var item = GetItemByIdOrPath(database, itemInfo.ItemId, language);
                        if (item == null) {
                            return new ToolCallResult { Error = $"Item not found: {itemInfo.ItemId}" };
                        }
                        
                        // IncludeSubitems defaults to false when the caller omits it.
                        itemsWithSubtree.Add(new ReviewService.ItemWithSubtree {
                            Descriptor = new Operations.ItemDescriptor(item),
                            IncludeSubitems = itemInfo.IncludeSubitems ?? false
                        });
                    }
                }

                // Parse reviewers to add
                var reviewersToAdd = updateArgs.ReviewersToAdd?.Select(r => new ReviewService.ReviewerInfo {
                    Name = r.Name,
                    Email = r.Email,
                    UserName = r.UserName
                }).ToList();

                // Update the review
                var userName = user?.Name ?? Sitecore.Context.User?.Name ?? "system";
                // The acting user name comes from the explicit user, then the Sitecore context
                // user, and otherwise falls back to "system". An empty itemsToAdd list is sent as
                // null, so passing [] behaves the same as omitting it. reviewersToAdd is null only
                // when that argument was absent.
                var options = new ReviewService.UpdateReviewOptions {
                    ReviewId = reviewId,
                    Title = updateArgs.Title,
                    Languages = updateArgs.Languages,
                    ReviewersToAdd = reviewersToAdd,
                    ReviewerEmailsToRemove = updateArgs.ReviewerEmailsToRemove,
                    ItemsToAdd = itemsWithSubtree.Any() ? itemsWithSubtree : null,
                    ItemIdsToRemove = updateArgs.ItemIdsToRemove,
                    Secret = updateArgs.Secret,
                    RequiredApprovals = updateArgs.RequiredApprovals,
                    ExpirationUtc = expirationUtc
                };

                // The update is awaited before any invitation work, so the assignment lookup runs
                // after the service has applied the new reviewers.
                var result = await _reviewService.UpdateReviewAsync(options, userName);
                
                // Send invitations to newly added reviewers if requested
                if (updateArgs.SendInvitations == true && reviewersToAdd != null && reviewersToAdd.Any()) {
                    // Invitations are attempted only when sendInvitations is explicitly true and
                    // at least one reviewer was supplied; null or false skips them.
                    try {
                        // Get the newly added assignment IDs (match by email)
                        var allAssignments = await _reviewService.GetAssignmentsAsync(reviewId);
                        // Emails are compared with a case-sensitive ordinal ==, so an assignment
                        // whose email differs only in letter case is not selected. Any assignment
                        // on the review whose email equals a supplied one is included.
                        var newAssignmentIds = allAssignments
                            .Where(a => reviewersToAdd.Any(r => r.Email == a.ReviewerEmail))
                            .Select(a => a.AssignmentId)
                            .ToList();
                        
                        // SendInvitationsAsync is called only if at least one assignment matched.
                        if (newAssignmentIds.Any()) {
                            var inviteResult = await _reviewService.SendInvitationsAsync(reviewId, newAssignmentIds);
                            // Per-invitation errors reported by the service are joined with "; "
                            // into a single warning and do not change the tool's result.
                            if (inviteResult.Errors.Any()) {
                                TraceLog.Warn<UpdateReviewFunction>($"Some invitations failed: {string.Join("; ", inviteResult.Errors)}");
                            }
                        }
                    } catch (Exception inviteEx) {
                        // Any exception from fetching assignments or sending invitations is logged
                        // and swallowed, so the tool still reports success, because the review
                        // update itself has already completed.
                        TraceLog.Error<UpdateReviewFunction>($"Failed to send invitations: {inviteEx.Message}", inviteEx);
                    }
                }

                // AssignmentsUpdated is the count of AssignmentIds on the service's result, not
                // the number of invitations sent.
                return new ToolCallResult {
                    Json = JsonConvert.SerializeObject(new Models.ReviewResultPayload {
                        ReviewId = result.ReviewId.ToString(),
                        AssignmentsUpdated = result.AssignmentIds.Count
                    }),
                    Message = "Review updated successfully"
                };
            } catch (InvalidOperationException ex) {
                // InvalidOperationException and ArgumentException, including subclasses such as
                // ArgumentNullException, return their bare message; any other exception gets an
                // "Error updating review" prefix.
                return new ToolCallResult { Error = ex.Message };
            } catch (ArgumentException ex) {
                return new ToolCallResult { Error = ex.Message };
            } catch (Exception ex) {
                return new ToolCallResult { Error = $"Error updating review: {ex.Message}" };
            }
        }

        /// <summary>
        /// Deserialization target that mirrors the parameter schema. Reference properties are null
        /// when omitted, and the nullable int and bool let an absent value be told apart from 0 or
        /// false.
        /// </summary>
        private sealed class UpdateReviewArgs {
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

            [JsonProperty("itemIdsToRemove")]
            public List<string> ItemIdsToRemove { get; set; }

            /// <summary>
            /// The schema gives an empty string and null different meanings; either value is passed
            /// to the service unchanged.
            /// </summary>
            [JsonProperty("secret")]
            public string Secret { get; set; }

            [JsonProperty("requiredApprovals")]
            public int? RequiredApprovals { get; set; }

            [JsonProperty("expirationUtc")]
            public string ExpirationUtc { get; set; }

            [JsonProperty("sendInvitations")]
            public bool? SendInvitations { get; set; }
        }

        /// <summary>
        /// Reviewer entry inside reviewersToAdd, copied field by field into
        /// ReviewService.ReviewerInfo.
        /// </summary>
        private sealed class ReviewerInfo {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("userName")]
            public string UserName { get; set; }
        }

        /// <summary>
        /// Item entry inside itemsToAdd; ItemId may be a GUID or a path and is resolved through
        /// GetItemByIdOrPath.
        /// </summary>
        private sealed class ItemInfo {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }
        }
    }
}
