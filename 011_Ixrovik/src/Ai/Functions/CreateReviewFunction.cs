/*
 * Exposes a "create-review" agent tool that creates a review over concrete content items, assigns
 * the reviewers and emails their invitations in the same call. ExecuteAsync first checks the raw
 * JSON against the allowed argument names through TryValidatePersistedArguments, then deserializes
 * it and requires a title plus non-empty reviewers, languages and items. Each item is then
 * resolved to a descriptor through ContractAgentReads. The tool then asks ReviewService for the
 * invitation sender, creates the review and sends invitations for the returned assignments. Once
 * the review exists, invitation failures only change the message, and the review id is still
 * returned. GetApprovalInfo demands high-risk approval whenever the arguments are complete.
 */
using Ixrovik.Reviews;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function that creates a new review with invitations.
/// </summary>
    public class CreateReviewFunction : BaseAgentFunction
{
    /// <summary>
    /// All validation, persistence and mailing for the review go through this service.
    /// </summary>
    private readonly ReviewService _reviewService;

    public CreateReviewFunction(
        ITraceLog traceLog,
        ReviewService reviewService,
        Ixrovik.Operations.EventBroadcaster eventBroadcaster,
        IxrovikSettings settings) : base(traceLog)
    {
        _reviewService = reviewService;
    }

    public override string FunctionName => "create-review";

    public override string Description => "Creates a review with multiple reviewers and items, sending invitations immediately";

    public override string DefaultFolderName
    {
        get { return "Collaboration"; }
    }

    /// <summary>
    /// The schema lists only the four top-level required fields. The per-item store, language and
    /// version are described as required, but that rule is enforced in ExecuteAsync, not by the
    /// schema.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["title"] = new()
                {
                    type = "string",
                    description = "Title of the review"
                },
                ["reviewers"] = new()
                {
                    type = "array",
                    description = "Array of reviewers to invite",
                    items = new ArrayItems
                    {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                            ["name"] = new()
                            {
                                type = "string",
                                description = "Name of the reviewer"
                            },
                            ["email"] = new()
                            {
                                type = "string",
                                description = "Email address of the reviewer"
                            },
                            ["userName"] = new()
                            {
                                type = "string",
                                description = "Optional username of the reviewer"
                            }
                        }
                    }
                },
                ["languages"] = new()
                {
                    type = "array",
                    description = "Array of language codes (e.g., ['en', 'fr']) or ['*'] for all languages",
                    items = new ArrayItems
                    {
                        type = "string"
                    }
                },
                ["items"] = new()
                {
                    type = "array",
                    description = "Array of items/pages to include in the review",
                    items = new ArrayItems
                    {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                            ["store"] = new()
                            {
                                type = "string",
                                description = "Required. Exact content store id of the item, as its rows name it under 'store'."
                            },
                            ["language"] = new()
                            {
                                type = "string",
                                description = "Required. Concrete locale of the selected item."
                            },
                            ["version"] = new()
                            {
                                type = "integer",
                                description = "Required. Exact version; zero is Current."
                            },
                            ["itemId"] = new()
                            {
                                type = "string",
                                description = "Item ID (GUID) or item path"
                            },
                            ["includeSubitems"] = new()
                            {
                                type = "boolean",
                                description = "Whether to include child items"
                            }
                        }
                    }
                },
                ["expirationUtc"] = new()
                {
                    type = "string",
                    description = "Optional expiration date/time in ISO 8601 format (UTC)"
                },
                ["secret"] = new()
                {
                    type = "string",
                    description = "Optional secret password for accessing the review"
                },
                ["requiredApprovals"] = new()
                {
                    type = "integer",
                    description = "Number of approvals required (default: 1)"
                }
            },
            required = [ "title", "reviewers", "languages", "items" ]
        });
    }

    public override ApprovalInfo? GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        // During streaming, approval stays Pending until the whole argument string has arrived.
        if (!isComplete)
            return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate review invitation approval." };

        CreateReviewArgs? parsed = null;
        // Parse errors are swallowed so that approval is still requested, just with the generic
        // summary below.
        try { parsed = ParseFunctionArgs<CreateReviewArgs>(args); } catch { }

        // Blank emails are dropped and the rest are de-duplicated ignoring case, so two reviewers
        // whose emails differ only in letter case appear once.
        var recipients = parsed?.Reviewers?
            .Select(r => r?.Email)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no usable recipient the summary says so; otherwise it names the review title and
        // every distinct recipient.
        var summary = recipients is null || recipients.Count == 0
            ? "This will create a review and email review invitations (recipients could not be determined)."
            : $"This will create the review '{parsed!.Title}' and email review invitations to {string.Join(", ", recipients)}.";

        // Use ApprovalRequired so the external approval logic asks for confirmation
        return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "high" };
    }

    internal static bool TryValidatePersistedArguments(string json, out string? error)
    {
        var root = AgentToolArguments.ParseObject(json);
        // The checks run in order and the first message wins: a non-object payload, then any
        // unknown top-level key, then item entries with keys outside ItemArguments. Null means the
        // JSON passed.
        error = root is null
            ? "create-review takes one argument object"
            : AgentToolArguments.UnknownArgument(root, AllowedArguments)
                ?? AgentToolArguments.EntriesRefusal(root["items"], "items", ItemArguments, required: false);
        return error is null;
    }

    /// <summary>
    /// Must match the keys declared in GetParametersAsync; a parameter added only to the schema
    /// would be refused by TryValidatePersistedArguments.
    /// </summary>
    private static readonly string[] AllowedArguments =
        ["title", "reviewers", "languages", "items", "expirationUtc", "secret", "requiredApprovals"];
    /// <summary>
    /// Same rule for the per-item object keys declared in the items schema.
    /// </summary>
    private static readonly string[] ItemArguments =
        ["store", "itemId", "language", "version", "includeSubitems"];

    /// <summary>
    /// Typed view of the arguments, deserialized only after the key check has passed.
    /// </summary>
    private class CreateReviewArgs
    {
        [JsonProperty("title")]
        public string? Title { get; set; }
        
        [JsonProperty("reviewers")]
        public List<ReviewerInfo>? Reviewers { get; set; }
        
        [JsonProperty("languages")]
        public List<string>? Languages { get; set; }
        
        [JsonProperty("items")]
        public List<ItemInfo>? Items { get; set; }
        
        [JsonProperty("expirationUtc")]
        public string? ExpirationUtc { get; set; }
        
        [JsonProperty("secret")]
        public string? Secret { get; set; }
        
        [JsonProperty("requiredApprovals")]
        public int? RequiredApprovals { get; set; }
    }
    
    private class ReviewerInfo
    {
        [JsonProperty("name")]
        public string? Name { get; set; }
        
        [JsonProperty("email")]
        public string? Email { get; set; }
        
        [JsonProperty("userName")]
        public string? UserName { get; set; }
    }
    
    /// <summary>
    /// Only Store, ItemId and IncludeSubitems carry explicit JSON names.
    /// </summary>
    private class ItemInfo
    {
        [JsonProperty("store")]
        public string? Store { get; set; }
        public string? Language { get; set; }
        public int? Version { get; set; }

        [JsonProperty("itemId")]
        public string? ItemId { get; set; }
        
        [JsonProperty("includeSubitems")]
        public bool? IncludeSubitems { get; set; }
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
    {
        if (!isComplete)
            return null;

        // The key contract is checked on the raw JSON before any typed parsing, so a misspelled
        // argument is refused by name and is never silently ignored.
        if (!TryValidatePersistedArguments(args, out var contractError))
        {
            return new ToolCallResult { Error = contractError };
        }

        CreateReviewArgs? parsed;
        try
        {
            // A deserialization exception is returned as its bare message instead of propagating.
            parsed = ParseFunctionArgs<CreateReviewArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = ex.Message };
        }

        if (parsed == null)
        {
            return new ToolCallResult { Error = "Invalid arguments" };
        }

        if (string.IsNullOrWhiteSpace(parsed.Title))
        {
            return new ToolCallResult { Error = "title is required" };
        }

        // The empty-array checks run in order, so only the first missing field is reported.
        if (parsed.Reviewers == null || !parsed.Reviewers.Any())
        {
            return new ToolCallResult { Error = "reviewers array is required and must not be empty" };
        }

        if (parsed.Languages == null || !parsed.Languages.Any())
        {
            return new ToolCallResult { Error = "languages array is required and must not be empty" };
        }

        if (parsed.Items == null || !parsed.Items.Any())
        {
            return new ToolCallResult { Error = "items array is required and must not be empty" };
        }

        try
        {
            // Parse expiration date
            DateTime? expirationUtc = null;
            if (!string.IsNullOrWhiteSpace(parsed.ExpirationUtc))
            {
                // DateTime.TryParse uses the current culture. A string with a zone or offset is
                // converted to local time, and one without is taken as local; ToUniversalTime then
                // turns either into UTC.
                if (DateTime.TryParse(parsed.ExpirationUtc, out var parsedDate))
                {
                    expirationUtc = parsedDate.ToUniversalTime();
                }
                else
                {
                    return new ToolCallResult { Error = "Invalid expirationUtc format. Use ISO 8601 format." };
                }
            }

            // Resolve items to ItemDescriptors
            var itemsWithSubtree = new List<ReviewService.ItemWithSubtree>();
            foreach (var item in parsed.Items)
            {
                // Each item must name a store and a concrete language, and carry a non-negative
                // version. Example: language "*" or version -1 is refused, while version 0 is
                // accepted as Current. The loop stops at the first bad item.
                if (item == null || string.IsNullOrWhiteSpace(item.Store)
                    || string.IsNullOrWhiteSpace(item.Language) || item.Language == "*"
                    || item.Version is null or < 0)
                {
                    return new ToolCallResult { Error = "Each item requires store, concrete language and exact version (zero is Current)." };
                }

                // Version is known to be non-null here because of the check above.
                var itemRow = ResolveByIdOrPathWithReason(
                    item.Store, item.ItemId,
                    item.Language,
                    item.Version.Value, out var refusal);

                if (itemRow == null)
                {
                    // The refusal from path resolution, if any, is passed along so the error can
                    // say why the item was not found.
                    return new ToolCallResult { Error = ContractAgentReads.NotFound("Item not found: " + item.ItemId, refusal) };
                }

                itemsWithSubtree.Add(new ReviewService.ItemWithSubtree
                {
                    Descriptor = itemRow.ToItemDescriptor(),
                    IncludeSubitems = item.IncludeSubitems ?? false
                });
            }

            // Convert reviewers
            var reviewers = parsed.Reviewers.Select(r => new ReviewService.ReviewerInfo
            {
                Name = r.Name,
                Email = r.Email,
                UserName = r.UserName
            }).ToList();

            // Create review options
            var options = new ReviewService.CreateReviewOptions
            {
                Title = parsed.Title,
                Reviewers = reviewers,
                Languages = parsed.Languages,
                Items = itemsWithSubtree,
                ExpirationUtc = expirationUtc,
                Secret = parsed.Secret,
                RequiredApprovals = parsed.RequiredApprovals
            };

            // Create review (service validates)
            var actingUserName = user?.Name ?? Ixrovik.Security.ContentSubjects.DescribeAmbient()?.UserName ?? "system";

            // Resolve sender e-mail for invitations
            _reviewService.ResolveInvitationSenderEmailOrThrow(null);

            var result = await _reviewService.CreateReviewAsync(options, actingUserName);

            // Send invitations immediately
            try
            {
                // Invitations go to every assignment the creation returned. From here on the
                // review exists, so no failure path undoes it.
                var sendResult = await _reviewService.SendInvitationsAsync(result.ReviewId, result.AssignmentIds, null, actingUserName);

                // Only a total failure (errors and no successful assignment) is reported as such;
                // the review id and assignment count are still returned so the agent can refer to
                // the review.
                if (sendResult.Errors.Any() && sendResult.SuccessfulAssignmentIds.Count == 0)
                {
                    TraceLog.Error<CreateReviewFunction>($"Failed to send invitations: {string.Join("; ", sendResult.Errors)}");
                    return new ToolCallResult
                    {
                        Json = JsonConvert.SerializeObject(new ReviewResultPayload
                        {
                            ReviewId = result.ReviewId.ToString(),
                            AssignmentsCreated = result.AssignmentIds.Count
                        }),
                        Message = $"Review created successfully, but failed to send invitations: {string.Join("; ", sendResult.Errors)}"
                    };
                }

                // A partial failure is only logged, and execution falls through to the success
                // message.
                if (sendResult.Errors.Any())
                {
                    TraceLog.Warn<CreateReviewFunction>($"Some invitations failed: {string.Join("; ", sendResult.Errors)}");
                }
            }
            catch (Exception emailEx)
            {
                // An exception while sending is logged and reported in the message, but the call
                // still returns the created review's id.
                TraceLog.Error<CreateReviewFunction>($"Failed to send invitations: {emailEx.Message}", emailEx);
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new ReviewResultPayload
                    {
                        ReviewId = result.ReviewId.ToString(),
                        AssignmentsCreated = result.AssignmentIds.Count
                    }),
                    Message = $"Review created successfully, but failed to send invitations: {emailEx.Message}"
                };
            }

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(new ReviewResultPayload
                {
                    ReviewId = result.ReviewId.ToString(),
                    AssignmentsCreated = result.AssignmentIds.Count
                }),
                Message = $"Review created successfully with {result.AssignmentIds.Count} reviewer(s) and invitations sent"
            };
        }
        catch (ArgumentException argEx)
        {
            // ArgumentException messages, such as validation errors from the service, are returned
            // unprefixed; any other exception gets the "Error creating review" prefix.
            return new ToolCallResult { Error = argEx.Message };
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = "Error creating review: " + ex.Message };
        }
    }

    /// <summary>
    /// Resolves an item by ID or path within a store. Returns null if not found.
    /// </summary>
    private static AgentItemRow? ResolveByIdOrPath(string store, string? identifier, string languageName, int? version)
        => ResolveByIdOrPathWithReason(store, identifier, languageName, version, out _);

    private static AgentItemRow? ResolveByIdOrPathWithReason(string store, string? identifier, string languageName,
        int? version, out Ixrovik.Content.Contracts.ContentPathRefusal? refusal)
    {
        // A null version returns no row and no refusal; otherwise the exact-version lookup and its
        // refusal reason come from ContractAgentReads.
        refusal = null;
        if (version is null)
        {
            return null;
        }
        return ContractAgentReads.ExactItemByIdOrPath(store, identifier, languageName, version.Value, out refusal);
    }
}
