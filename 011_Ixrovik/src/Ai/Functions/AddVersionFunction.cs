/*
 * Exposes an agent tool that copies one existing content version, addressed by an exact store,
 * item GUID, language and version, into a new version. ExecuteAsync and GetApprovalInfo both parse
 * the raw arguments through AddVersionArgumentsContract and resolve the source through
 * ReadExactSource, so approval and execution judge the same coordinate. Execution creates the
 * version through EditService and records the new item in the agent's context. It reports through
 * CommittedResult, which also covers the case where the edit committed but its follow-up failed.
 * Approval is skipped outside supervised mode or when the resolved source lies in the agent's
 * write scope.
 */
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Models;
using Ixrovik.Operations;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Add version function for Ixrovik experience.
    /// Creates a new version of an item in a specified language.
    /// </summary>
    public class AddVersionFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used to record the created item in the agent's context and to refresh that context
        /// before the approval check.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Performs the version creation; the exception types it raises decide which catch branch
        /// in ExecuteAsync reports the result.
        /// </summary>
        private readonly EditService _editService;
        public AddVersionFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            IOperationAllowanceStore? allowanceStore = null) : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        /// <summary>
        /// The name the model calls, also passed when refreshing the agent context during approval.
        /// </summary>
        public override string FunctionName => "add-version";

        public override string Description => "Creates a new version from one explicitly selected item coordinate. Provide coordinateVersion 1, the exact store, item GUID, language, and source version. Version 0 explicitly selects the latest source version in that store and language. Paths and legacy incomplete arguments are inactive.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// All five members are required; a version of 0 is the documented way to ask for the
        /// latest version, which ReadExactSource resolves to a real number.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(
            AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new()
                    {
                        type = "integer",
                        description = "Required coordinate contract version. Must be 1."
                    },
                    ["store"] = new()
                    {
                        type = "string",
                        description = "Required exact owning content store identity. Never infer this from the current editor."
                    },
                    ["itemId"] = new()
                    {
                        type = "string",
                        description = "The exact non-empty item GUID. Paths are not accepted."
                    },
                    ["language"] = new()
                    {
                        type = "string",
                        description = "The exact source language/locale for the new version."
                    },
                    ["version"] = new()
                    {
                        type = "integer",
                        description = "The exact nonnegative source version. Use 0 only to explicitly select latest in the declared store and language."
                    }
                },
                required = new List<string>
                {
                    "coordinateVersion", "store", "itemId", "language", "version"
                }
            };
            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string? args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User? user = null)
        {
            TraceLog.Info<AddVersionFunction>($"[ADD VERSION EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");

            // Streamed calls arrive in pieces, and nothing is read or written until the argument
            // text is complete. A null result tells the caller there is no answer yet.
            if (!isComplete)
            {
                TraceLog.Info<AddVersionFunction>($"[ADD VERSION EXECUTE] Returning null - not complete");
                return null;
            }

            // A contract failure returns the contract's own reason as the error before any store
            // read or write.
            if (!AddVersionArgumentsContract.TryParse(
                    args,
                    out var arguments,
                    out var inactiveReason))
            {
                return new ToolCallResult { Error = inactiveReason };
            }

            // Declared outside the try so the committed-exception branch can still report the
            // source name and previous version. It stays null if the failure came before the read.
            AgentItemRow? source = null;
            try
            {
                // Rejects a language code that LanguageNameFormat cannot normalise, before the
                // store is queried.
                if (!LanguageNameFormat.TryNormalize(arguments.Language, out var normalizedLanguage))
                {
                    return new ToolCallResult { Error = $"Invalid language code: {arguments.Language}" };
                }

                // Null when the store, item or language has no versions, or when the requested
                // version does not exist there.
                source = ReadExactSource(arguments);
                if (source is null)
                {
                    // A language-specific message, when one is produced, replaces the generic
                    // not-found text.
                    var error = GetUndefinedLanguageError(arguments.Store, arguments.ItemId, arguments.Language);
                    return new ToolCallResult { Error = error ?? "No existing version was found at the exact requested store, item, and language coordinate." };
                }

                // The descriptor passed for the new version is built from the source row.
                var createdDescriptor = source.ToItemDescriptor();

                // The source coordinate is taken from the resolved row, so a version-0 request
                // reaches the edit service with the concrete latest number. The session and user
                // fall back through the call context when no user is passed.
                var createdItem = await _editService.CreateContentVersionAsync(
                    new ContentEditCoordinate(
                        new ContentItemAddress(source.StoreId, source.Id),
                        source.Locale,
                        source.Version),
                    context?.Session,
                    user ?? context?.Session?.User,
                    createdDescriptor,
                    callId,
                    context?.CurrentToolCall?.ToolCallId);

                // IMPORTANT: Add the newly created item to the agent's context for
                // future reference. A bookkeeping failure does not mean that the
                // version was not created.
                var addedToContext = await AddItemToContextAsync(
                    context,
                    createdItem,
                    _agentRepository,
                    false,
                    "create-item");
                // A warning is added only when an agent exists and bookkeeping failed. With no
                // agent, a false result from AddItemToContextAsync is not reported.
                var postCommitWarning =
                    context?.Agent is not null && !addedToContext
                        ? "The version was created, but agent context bookkeeping could not be confirmed."
                        : null;

                // The reported coordinate comes from the created item, not from the request
                // arguments.
                return CommittedResult(
                    source,
                    createdItem,
                    new ContentEditCoordinate(
                        new ContentItemAddress(createdItem.StoreId, createdItem.Id),
                        createdItem.LanguageName,
                        createdItem.Version),
                    postCommitWarning);
            }
            catch (AddVersionCommittedException committed)
            {
                // This exception means the version exists, so it is reported as a created result
                // with the exception message as the warning. That keeps the model from repeating
                // the write.
                TraceLog.Error<AddVersionFunction>(
                    "Version creation committed, but follow-up completion was unavailable",
                    committed);
                return CommittedResult(
                    source,
                    committed.CreatedItem,
                    committed.CreatedCoordinate,
                    committed.Message);
            }
            catch (AddVersionOutcomeUncertainException uncertain)
            {
                // An uncertain outcome is returned as an error with the exception's own message,
                // without the generic "Failed to add version" prefix.
                TraceLog.Error<AddVersionFunction>("Version creation outcome is uncertain and must not be retried", uncertain);
                return new ToolCallResult
                {
                    Error = uncertain.Message
                };
            }
            catch (Exception ex)
            {
                // Any other failure before or during creation is reported as a plain error
                // carrying the exception message.
                TraceLog.Error<AddVersionFunction>("Error adding version", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to add version: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Checks run in order: incomplete arguments are pending, and unparsable arguments need
        /// approval. Otherwise, unsupervised mode needs none; in supervised mode, approval is
        /// skipped only when the resolved source is in the agent's write scope.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<AddVersionFunction>($"[ADD VERSION APPROVAL] Mode: {context?.Mode}, Args: {args}");

            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }

            try
            {
                if (!AddVersionArgumentsContract.TryParse(
                        args,
                        out var arguments,
                        out var inactiveReason))
                {
                    // Inactive arguments still ask for approval rather than passing silently;
                    // ExecuteAsync refuses them with the same reason.
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = $"This add-version request is inactive: {inactiveReason}.",
                        RiskLevel = "low"
                    };
                }

                // Only supervised mode ever asks for approval of a well-formed request.
                if (context?.IsSupervisedMode != true)
                {
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                // These defaults feed the summary when the source cannot be read.
                string? targetItem = null;
                var version = arguments.Version;
                try
                {
                    // The context is refreshed first so the write-scope check sees the agent's
                    // current scope. Any failure in this block falls through to the
                    // approval-required summary.
                    RefreshAgentContextForApproval(context, _agentRepository, FunctionName);
                    var source = ReadExactSource(arguments);
                    if (source is not null)
                    {
                        // The summary shows the resolved version. For example, a request for
                        // version 0 whose highest existing version is 3 shows version 3.
                        targetItem = source.Path ?? source.Name;
                        version = source.Version;
                        if (IsInAgentWriteScope(context, source, "edit"))
                        {
                            TraceLog.Info<AddVersionFunction>($"[ADD VERSION APPROVAL] Item is in agent write scope - no approval required");
                            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                        }
                    }
                }
                catch
                {
                    // Fall back to the exact coordinate already supplied.
                }

                // The item is named by path, then name, then the GUID in D format.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will create a new version of '{targetItem ?? arguments.ItemId.ToString("D")}' from store '{arguments.Store}', language '{arguments.Language}', version {version}.",
                    RiskLevel = "low"
                };
            }
            catch
            {
                // Anything thrown while evaluating ends in approval being required, never in the
                // request being waved through.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This exact-coordinate add-version request could not be evaluated and will not be rebound to ambient editor state.",
                    RiskLevel = "low"
                };
            }
        }

        /// <summary>
        /// Builds the created result, preferring the created descriptor's values. It falls back to
        /// the coordinate when the descriptor is null, as on the committed-exception path.
        /// </summary>
        private static ToolCallResult CommittedResult(
            AgentItemRow? source,
            ContentItemDescriptor? created,
            ContentEditCoordinate createdCoordinate,
            string? warning)
        {
            var itemId = created?.Id ?? createdCoordinate.Item.ItemId;
            var storeId = created?.StoreId ?? createdCoordinate.Item.StoreId;
            var locale = created?.LanguageName ?? createdCoordinate.Locale;
            var version = created?.Version ?? createdCoordinate.Version;
            // Example: "Bookkeeping failed." becomes "Bookkeeping failed. The content mutation is
            // committed; do not retry. Refresh the item instead." A warning already containing "do
            // not retry", in any letter case, is left unchanged.
            var normalizedWarning = string.IsNullOrWhiteSpace(warning) ? null : warning.Trim();
            if (normalizedWarning is not null &&
                normalizedWarning.IndexOf("do not retry", StringComparison.OrdinalIgnoreCase) < 0)
            {
                normalizedWarning += " The content mutation is committed; do not retry. Refresh the item instead.";
            }

            // With a warning the message says "was created" plus the warning instead of "created
            // successfully". The JSON body always carries coordinate version 1 and PreviousVersion
            // 0 when no source is known, and the warning doubles as HistoryUnavailableReason.
            return new ToolCallResult
            {
                Message = normalizedWarning is null
                    ? $"Version {version} created successfully for item '{created?.Name ?? source?.Name ?? itemId.ToString("D")}' in language '{locale}'"
                    : $"Version {version} was created for item '{created?.Name ?? source?.Name ?? itemId.ToString("D")}' in language '{locale}'. {normalizedWarning}",
                Json = JsonConvert.SerializeObject(new AddVersionResult
                {
                    CoordinateVersion = 1,
                    Store = storeId,
                    Id = itemId,
                    Name = created?.Name ?? source?.Name,
                    Path = created?.Path ?? source?.Path,
                    Language = locale,
                    Version = version,
                    PreviousVersion = source?.Version ?? 0,
                    HistoryUnavailableReason = normalizedWarning
                })
            };
        }

        /// <summary>
        /// Turns the argument coordinate into a concrete source row, or null when there is nothing
        /// at that coordinate.
        /// </summary>
        private AgentItemRow? ReadExactSource(AddVersionArgumentsContract.Arguments arguments)
        {
            var sourceVersion = arguments.Version;
            // Zero selects the latest version. For example, with versions 1, 2 and 5 in that store
            // and language, the read uses 5.
            if (sourceVersion == 0)
            {
                var versions = ContractAgentReads.VersionNumbersOf(
                    arguments.Store,
                    arguments.ItemId,
                    arguments.Language);
                // No version list, or an empty one, means there is no source to copy.
                if (versions is null || versions.Count == 0)
                {
                    return null;
                }

                sourceVersion = versions.Max();
            }

            // Negative requested versions, and a computed latest of zero or below, give no source.
            if (sourceVersion <= 0)
            {
                return null;
            }

            // The final read uses the exact store, item, language and version, with no path lookup
            // or fallback.
            return ContractAgentReads.ExactItem(
                arguments.Store,
                arguments.ItemId,
                arguments.Language,
                sourceVersion);
        }
    }
}
